/*
 * Checks every non-ZIP format that Arc.Open handles, plus split ZIP sets, against fixture archives
 * in Data.Dir. For each one it checks the class and format name Arc.Open picks, the part files it
 * gathers and the entries it lists. It also checks the name and CRC pairs of the extracted files,
 * how 7Z archives ask for a password, and how truncated archives fail. Every check goes through
 * Arc.Open, Data.Extract or Extractor.Run, so format detection and the extraction pipeline are
 * covered together.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelroMex.Engine;
using Xunit;

namespace VelroMex.Tests
{
    // ZIP 밖의 형식과 나눈 묶음: Arc.Open이 고르는 클래스마다
    public class FormatTests
    {
        /// <summary>
        /// Expected Data.Crcs output for the shared fixture tree: "path crc" pairs joined by '|',
        /// files only, with one name in Hangul so that name decoding is exercised as well.
        /// </summary>
        private const string Tree = "a.txt 0108588a|폴더/b.txt a6baa6af|폴더/한글.txt 8a450011";
        /// <summary>
        /// Entry order for the tar-based fixtures; unlike Tree it includes the folder entry itself.
        /// </summary>
        private const string Listed = "a.txt|폴더|폴더/b.txt|폴더/한글.txt";
        /// <summary>
        /// Both multi-volume RAR fixtures, the .partN style and the old .rar/.r00 style, hold these
        /// same three files.
        /// </summary>
        private const string RarSet = "readme.txt 9b24120d|split.txt 05e6a7ca|tail.txt c0834e15";

        /// <summary>
        /// Each row gives the fixture, Format, concrete class name, part file names in Parts order,
        /// and entry paths in listing order. Opening a later part (set.part2.rar, x.zip.002,
        /// sp.z01) must still resolve the whole set from its first part.
        /// </summary>
        [Theory]
        [InlineData("x.7z", "7Z", "SharpArc", "x.7z", "폴더|a.txt|폴더/b.txt|폴더/한글.txt")]
        [InlineData("x.rar", "RAR", "SharpArc", "x.rar", "docs|docs/a.txt|b.txt")]
        [InlineData("solid.rar", "RAR", "SharpArc", "solid.rar", "docs|docs/a.txt|b.txt")]
        [InlineData("set.part2.rar", "RAR", "SharpArc", "set.part1.rar|set.part2.rar", "readme.txt|split.txt|tail.txt")]
        [InlineData("old.rar", "RAR", "SharpArc", "old.rar|old.r00", "readme.txt|split.txt|tail.txt")]
        [InlineData("x.tar", "TAR", "SharpArc", "x.tar", Listed)]
        [InlineData("x.tar.gz", "TAR.GZ", "StreamArc", "x.tar.gz", Listed)]
        [InlineData("x.tgz", "TAR.GZ", "StreamArc", "x.tgz", Listed)]
        [InlineData("x.tar.bz2", "TAR.BZ2", "StreamArc", "x.tar.bz2", Listed)]
        [InlineData("x.tar.xz", "TAR.XZ", "StreamArc", "x.tar.xz", Listed)]
        [InlineData("stored.gz", "GZ", "SharpArc", "stored.gz", "a.txt")]
        [InlineData("noname.txt.gz", "GZ", "SharpArc", "noname.txt.gz", "noname.txt")]
        [InlineData("x.txt.bz2", "BZ2", "SingleArc", "x.txt.bz2", "x.txt")]
        [InlineData("x.txt.xz", "XZ", "SingleArc", "x.txt.xz", "x.txt")]
        [InlineData("x.zip.002", "ZIP", "SharpArc", "x.zip.001|x.zip.002", Listed)]
        [InlineData("sp.z01", "ZIP", "SharpArc", "sp.z01|sp.zip", "a.txt|big.bin|폴더|폴더/b.txt|폴더/한글.txt")]
        public void ListsEveryArchive(string file, string format, string type, string parts, string entries)
        {
            // No password and no watch object; NameMode.Auto lets name decoding pick the code
            // page.
            using (var arc = Arc.Open(Path.Combine(Data.Dir, file), null, NameMode.Auto, null))
            {
                Assert.Equal(format, arc.Format);
                // Matching on the class name ties these rows to the names SharpArc, StreamArc and
                // SingleArc, so renaming a class breaks them.
                Assert.Equal(type, arc.GetType().Name);
                // Parts holds full paths, so only the file names are compared.
                Assert.Equal(parts, string.Join("|", arc.Parts.Select(Path.GetFileName)));
                Assert.Equal(entries, string.Join("|", arc.Entries.Select(e => e.Path)));
            }
        }

        /// <summary>
        /// Rows that share Tree show that every format carrying the fixture tree extracts to
        /// identical bytes.
        /// </summary>
        [Theory]
        [InlineData("x.7z", Tree)]
        [InlineData("x.rar", "b.txt e0120b8d|docs/a.txt 74579bd8")]
        [InlineData("solid.rar", "b.txt e0120b8d|docs/a.txt 74579bd8")]
        [InlineData("set.part2.rar", RarSet)]
        [InlineData("old.rar", RarSet)]
        [InlineData("x.tar", Tree)]
        [InlineData("stored.gz", "a.txt 0108588a")]
        [InlineData("noname.txt.gz", "noname.txt 0108588a")]
        [InlineData("x.zip.002", Tree)]
        [InlineData("sp.z01", "a.txt 0108588a|big.bin 4f2312a9|폴더/b.txt a6baa6af|폴더/한글.txt 8a450011")]
        [InlineData("x.tgz", Tree)]
        [InlineData("x.tar.bz2", Tree)]
        [InlineData("x.tar.xz", Tree)]
        [InlineData("x.txt.bz2", "x.txt 0108588a")]
        [InlineData("x.txt.xz", "x.txt 0108588a")]
        public void ExtractsTheSameBytesAsTheToolThatMadeIt(string file, string crcs)
        {
            string dir = Data.Temp();
            var res = Data.Extract(Path.Combine(Data.Dir, file), dir);
            // The joined errors become the assertion message, so a failure shows why the
            // extraction stopped.
            Assert.True(res.Ok, string.Join("; ", res.Errors));
            Assert.Equal(crcs, Data.Crcs(dir));
        }

        [Fact]
        public void SevenZipAsksForItsPassword()
        {
            string xp = Path.Combine(Data.Dir, "xp.7z"), xh = Path.Combine(Data.Dir, "xh.7z");
            // xp.7z opens without a password and only flags its file entries as Encrypted;
            // directories carry no data and are left out of the check.
            using (var arc = Arc.Open(xp, null, NameMode.Auto, null))
                Assert.All(arc.Entries.Where(e => !e.IsDir), e => Assert.True(e.Encrypted));
            // With a wrong password the open still succeeds, and the failure only surfaces when an
            // entry's data is read; Wrong is true because a password was supplied.
            using (var arc = Arc.Open(xp, "bad", NameMode.Auto, null))
                Assert.True(Assert.Throws<PasswordException>(() => arc.OpenEntry(arc.Entries.Last())).Wrong);
            // xh.7z cannot even be listed without a password; Wrong is false when none was given
            // and true when one was rejected.
            Assert.False(Assert.Throws<PasswordException>(() => Arc.Open(xh, null, NameMode.Auto, null)).Wrong);
            Assert.True(Assert.Throws<PasswordException>(() => Arc.Open(xh, "bad", NameMode.Auto, null)).Wrong);
            foreach (var file in new[] { xp, xh })
            {
                string dir = Data.Temp();
                var asked = new List<bool>();
                // Two prompts are expected for each file: the first is not marked wrong, and the
                // retry after the rejected "bad" is.
                var res = Data.Extract(file, dir, asked, "bad", "1234");
                Assert.True(res.Ok, string.Join("; ", res.Errors));
                Assert.Equal(new[] { false, true }, asked);
                Assert.Equal(Tree, Data.Crcs(dir));
            }
            // 틀린 암호에 멈춘 덮어쓰기도 다시 푼다
            string again = Data.Temp();
            // The existing a.txt must be replaced even though the first attempt fails on the wrong
            // starting password and AskPassword supplies the right one afterwards.
            File.WriteAllText(Path.Combine(again, "a.txt"), "old");
            var res2 = Extractor.Run(new ExtractJob { Archive = xp, Mode = DestMode.Fixed, FixedDir = again, Overwrite = OverwriteMode.Overwrite, Password = "bad", AskPassword = (n, w) => "1234" });
            Assert.True(res2.Ok, string.Join("; ", res2.Errors));
            Assert.Equal(Tree, Data.Crcs(again));
            // 머리까지 잠긴 7Z의 데이터가 상하면 암호를 다시 묻고, 틀린 답으로 다시 열지 못하면 오류로 끝난다
            string cut = Data.Copy(Data.Temp(), "xh.7z");
            byte[] b = File.ReadAllBytes(cut);
            // Flipping one byte of the copy damages the data. The correct password then looks
            // wrong, the retry gets "bad", and the job must end with exactly one wrong-password
            // error.
            b[40] ^= 0xFF;
            File.WriteAllBytes(cut, b);
            Assert.Equal(new[] { "암호가 틀렸습니다." }, Data.Extract(cut, Data.Temp(), null, "1234", "bad").Errors);
        }

        /// <summary>
        /// Each row keeps only the first keep bytes of the fixture; x.txt.bz2 is cut at two
        /// lengths, one of which leaves almost nothing beyond the start of the file.
        /// </summary>
        [Theory]
        [InlineData("x.7z", 110)]
        [InlineData("x.rar", 102)]
        [InlineData("x.tar", 520)]
        [InlineData("x.tar.xz", 134)]
        [InlineData("stored.gz", 33)]
        [InlineData("x.txt.bz2", 25)]
        [InlineData("x.txt.bz2", 2)]
        [InlineData("x.txt.xz", 34)]
        public void ArchiveCutShortEndsInAnError(string file, int keep)
        {
            string dir = Data.Temp(), cut = Path.Combine(dir, file);
            // The cut copy keeps the fixture's file name, so detection by extension still applies.
            File.WriteAllBytes(cut, File.ReadAllBytes(Path.Combine(Data.Dir, file)).Take(keep).ToArray());
            string msg;
            // Failure may come back as a result with Ok false or as an InvalidDataException;
            // either one is accepted.
            try
            {
                var res = Data.Extract(cut, Path.Combine(dir, "out"));
                Assert.False(res.Ok);
                msg = string.Join("; ", res.Errors);
            }
            catch (InvalidDataException ex) { msg = ex.Message; }
            // The message must either end with the damaged-archive text or start with the
            // cannot-open text followed by a space.
            Assert.Matches("압축 파일이 손상되었습니다\\.$|^압축 파일을 열 수 없습니다\\. ", msg);
            // No *.izpart file may be left anywhere under dir, including the output folder, after
            // the failure.
            Assert.Empty(Directory.GetFiles(dir, "*.izpart", SearchOption.AllDirectories));
        }
    }
}
