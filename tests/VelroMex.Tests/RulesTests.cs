/*
 * Pins down the helper rules the jobs rely on. Names.Decode picks a code page for entry names and
 * reports which kind it found, and Names.SafePart rewrites name parts Windows rejects. SplitParts
 * finds a volume set's first part, its members and its stem, and Compressor picks zip names that
 * don't clash and counts files and bytes. AppInfo must load its icons and logo, and write
 * file-type icons under the folder named by IZ_DATA_DIR.
 */
using System;
using System.IO;
using System.Linq;
using VelroMex.Engine;
using Xunit;

namespace VelroMex.Tests
{
    // 일들이 기대는 규칙: 이름 풀기·다듬기, 나눈 조각, 압축 파일 이름, 재기, 아이콘
    public class RulesTests
    {
        /// <summary>
        /// A set flag yields Unicode even when Cp949 is asked for. Under Auto, c7d1 is not valid
        /// UTF-8 and falls back to CP949, while valid UTF-8 bytes without the flag give Utf8NoFlag.
        /// Forcing Utf8 on CP949 bytes yields two replacement characters.
        /// </summary>
        [Theory]
        [InlineData("ed959c", true, (int)NameMode.Cp949, "한", (int)NameKind.Unicode)]
        [InlineData("612e74", false, (int)NameMode.Utf8, "a.t", (int)NameKind.Ascii)]
        [InlineData("c7d1", false, (int)NameMode.Auto, "한", (int)NameKind.Cp949)]
        [InlineData("ed959c", false, (int)NameMode.Auto, "한", (int)NameKind.Utf8NoFlag)]
        [InlineData("c7d1", false, (int)NameMode.Cp949, "한", (int)NameKind.Cp949)]
        [InlineData("c7d1", false, (int)NameMode.Utf8, "\uFFFD\uFFFD", (int)NameKind.Utf8NoFlag)]
        public void DecodePicksTheCodePage(string hex, bool flag, int mode, string text, int kind)
        {
            // Parses the hex string two characters per byte.
            byte[] b = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            NameKind k;
            string s = Names.Decode(b, 0, b.Length, flag, (NameMode)mode, out k);
            Assert.Equal(text, s);
            Assert.Equal((NameKind)kind, k);
        }

        /// <summary>
        /// A reserved device name gets a leading underscore, ':' and '?' become '_' and the
        /// trailing dot is dropped, and ".." or an empty part becomes "_".
        /// </summary>
        [Theory]
        [InlineData("con.txt", "_con.txt")]
        [InlineData("a:b?.", "a_b_")]
        [InlineData("..", "_")]
        [InlineData("", "_")]
        public void SafePartMendsWindowsNames(string part, string safe)
        {
            Assert.Equal(safe, Names.SafePart(part));
        }

        [Fact]
        public void SplitPartsFindTheWholeSet()
        {
            string d = Data.Dir;
            Func<string, string> P = n => Path.Combine(d, n);
            // FirstPart maps .002 to .001, part2 to part1, .z01 to .zip and .a01 to .alz.
            Assert.Equal(P("x.zip.001"), SplitParts.FirstPart(P("x.zip.002")));
            Assert.Equal(P("set.part1.rar"), SplitParts.FirstPart(P("set.part2.rar")));
            Assert.Equal(P("sp.zip"), SplitParts.FirstPart(P("sp.z01")));
            Assert.Equal(P("vol.alz"), SplitParts.FirstPart(P("vol.a01")));
            // All lists numbered parts in ascending order, puts the .zip after its .zNN parts, and
            // puts the old-style .rar before .r00.
            Assert.Equal(new[] { "x.zip.001", "x.zip.002" }.Select(P), SplitParts.All(P("x.zip.001")));
            Assert.Equal(new[] { "sp.z01", "sp.zip" }.Select(P), SplitParts.All(P("sp.zip")));
            Assert.Equal(new[] { "old.rar", "old.r00" }.Select(P), SplitParts.All(P("old.rar")));
            // Stem strips both the numbering and every extension.
            Assert.Equal("x", SplitParts.Stem("x.tar.gz.001"));
            Assert.Equal("set", SplitParts.Stem("set.part2.rar"));
        }

        [Fact]
        public void ZipNamesDoNotClash()
        {
            string dir = Data.Temp();
            Directory.CreateDirectory(Path.Combine(dir, "docs"));
            File.WriteAllText(Path.Combine(dir, "r.txt"), "x");
            // The empty r.zip already exists, so both UniqueZip and EachNameZip for r.txt, whose
            // stem is also r, move on to "r (2).zip".
            File.WriteAllText(Path.Combine(dir, "r.zip"), "");
            Assert.Equal(Path.Combine(dir, "r (2).zip"), Compressor.UniqueZip(dir, "r"));
            Assert.Equal(Path.Combine(dir, "r (2).zip"), Compressor.EachNameZip(Path.Combine(dir, "r.txt")));
            // A trailing separator on a folder path is ignored when the name is taken.
            Assert.Equal(Path.Combine(dir, "docs.zip"), Compressor.EachNameZip(Path.Combine(dir, "docs") + Path.DirectorySeparatorChar));
            Assert.Equal(Path.Combine(dir, "docs.zip"), Compressor.FolderNameZip(new[] { Path.Combine(dir, "docs") }));
            // A single folder names the zip after itself, while mixed items take the name of their
            // parent folder.
            Assert.Equal(Path.Combine(dir, Path.GetFileName(dir) + ".zip"),
                Compressor.FolderNameZip(new[] { Path.Combine(dir, "r.txt"), Path.Combine(dir, "docs") }));
        }

        [Fact]
        public void MeasureCountsFilesAndBytes()
        {
            string dir = Data.Temp();
            Directory.CreateDirectory(Path.Combine(dir, "d", "e"));
            File.WriteAllText(Path.Combine(dir, "d", "a"), "12345");
            File.WriteAllText(Path.Combine(dir, "d", "e", "b"), "123");
            int files;
            long bytes;
            // d holds a (5 bytes) and e/b (3 bytes), giving 2 files and 8 bytes.
            Compressor.Measure(Path.Combine(dir, "d"), default(System.Threading.CancellationToken), null, out files, out bytes);
            Assert.Equal(2, files);
            Assert.Equal(8, bytes);
            // The list overload counts a twice, once inside d and once on its own, giving 3 files
            // and 5 + 3 + 5 = 13 bytes.
            Compressor.Measure(new[] { Path.Combine(dir, "d"), Path.Combine(dir, "d", "a") }, out files, out bytes);
            Assert.Equal(3, files);
            Assert.Equal(13, bytes);
        }

        [Fact]
        public void IconsAndLogoComeFromResources()
        {
            string dir = Data.Temp();
            // Points the data folder at a temp folder so FileIconPath writes there; the finally
            // block clears it again so other tests get the default.
            Environment.SetEnvironmentVariable("IZ_DATA_DIR", dir);
            try
            {
                using (var i = AppInfo.AppIcon) Assert.True(i.Width > 0);
                using (var i = AppInfo.SmallIcon) Assert.Equal(16, i.Width);
                using (var i = AppInfo.IconOf(48)) Assert.True(i.Width > 0);
                using (var im = AppInfo.Logo) Assert.True(im.Width > 0);
                // The upper-case ".TGZ" must resolve to the gz icon file, which has to exist and
                // be non-empty.
                string p = AppInfo.FileIconPath(".TGZ");
                Assert.Equal(Path.Combine(dir, "icons", "file_gz_v2.ico"), p);
                Assert.True(new FileInfo(p).Length > 0);
            }
            finally { Environment.SetEnvironmentVariable("IZ_DATA_DIR", null); }
        }
    }
}
