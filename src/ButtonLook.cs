/*
 * Four button styles, each with a fixed integer value.
 */
namespace VelroMex
{
    internal enum ButtonLook
    {
        Native = 0,
        Accent = 1,
        Outline = 2,
        Soft = 3,
    }
}
