using System.IO;
using VelroMex.Engine;
using Xunit;

namespace VelroMex.Tests
{
    public class RulesTests
    {
        [Fact]
        public void SafePartMendsWindowsNames()
        {
            Assert.Equal("_con.txt", Names.SafePart("con.txt"));
        }
    }
}
