/*
 * Runs the four jobs (list, extract, view, compress) on ZIPs, mostly ones the compress job itself
 * makes, so each test covers Compressor.Run and then Arc.Open or Extractor.Run. MakeZip is the
 * shared setup: it writes a fixed two-file tree under dir/src and returns the zip path the job
 * reports. The tests vary the destination mode, overwrite policy, password method and name
 * decoding.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using VelroMex.Engine;
using Xunit;

namespace VelroMex.Tests
{
    // 네 일(list, extract, view, compress)을 ZIP으로, 시작이 엔진을 잇는 대로
    public class ZipJobsTests
    {
        /// <summary>
        /// Both contents are 6 bytes long, which the Size check in ListShowsFormatPartsAndEntries
        /// relies on; keys use '/' and are passed to Path.Combine as they stand.
        /// </summary>
        private static readonly Dictionary<string, string> Made = new Dictionary<string, string> { { "a.txt", "alpha\n" }, { "docs/b.txt", "bravo\n" } };

        // dir에 a.txt와 docs/b.txt를 두고 compress 일로 dir/t.zip을 만든다
        private static string MakeZip(string dir, string password = null, PwMethod method = PwMethod.Aes256, params string[] items)
        {
            Directory.CreateDirectory(Path.Combine(dir, "src", "docs"));
            foreach (var kv in Made) File.WriteAllText(Path.Combine(dir, "src", kv.Key), kv.Value);
            // Passing only "docs" gives the zip a single folder at its root, which the DestMode
            // rows depend on.
            if (items.Length == 0) items = new[] { "a.txt", "docs" };
            var res = Compressor.Run(new CompressJob
            {
                Items = items.Select(i => Path.Combine(dir, "src", i)).ToList(),
                ZipPath = Path.Combine(dir, "t.zip"),
                Password = password,
                Method = method,
            });
            Assert.True(res.Ok, string.Join("; ", res.Errors));
            // Returns the path the job reports rather than the requested one.
            return res.ZipPath;
        }

        [Fact]
        public void ListShowsFormatPartsAndEntries()
        {
            string dir = Data.Temp();
            // The default token is never cancelled, so the watch only exercises the overload.
            using (var arc = Arc.Open(MakeZip(dir), null, NameMode.Auto, new OpenWatch(default(System.Threading.CancellationToken))))
            {
                Assert.Equal("ZIP", arc.Format);
                Assert.Equal(new[] { Path.Combine(dir, "t.zip") }, arc.Parts);
                // The docs folder gets its own entry, placed between a.txt and docs/b.txt.
                Assert.Equal(new[] { "a.txt", "docs", "docs/b.txt" }, arc.Entries.Select(e => e.Path));
                Assert.Equal(new[] { false, true, false }, arc.Entries.Select(e => e.IsDir));
                Assert.Equal(6, arc.Entries[0].Size);
            }
        }

        [Fact]
        public void ListDecodesCp949NamesUnlessUtf8IsAsked()
        {
            string zip = Path.Combine(Data.Dir, "cp949.zip");
            using (var arc = Arc.Open(zip, null, NameMode.Auto, null))
            {
                // Under Auto, cp949.zip reports CP949 as the fix it applied; forcing Utf8 must
                // give different text.
                Assert.Equal("CP949", arc.NameFix);
                Assert.Equal("한글.txt", arc.Entries.Single().Path);
            }
            using (var arc = Arc.Open(zip, null, NameMode.Utf8, null))
                Assert.NotEqual("한글.txt", arc.Entries.Single().Path);
        }

        /// <summary>
        /// Auto with two top-level items goes into a folder named after the zip, "t", while Auto
        /// with a single root folder extracts straight into dir. Here always uses dir, Sub always
        /// uses "t", and Fixed uses FixedDir.
        /// </summary>
        [Theory]
        [InlineData((int)DestMode.Auto, "a.txt,docs", "t")]
        [InlineData((int)DestMode.Auto, "docs", "")]
        [InlineData((int)DestMode.Here, "a.txt,docs", "")]
        [InlineData((int)DestMode.Sub, "docs", "t")]
        [InlineData((int)DestMode.Fixed, "a.txt,docs", "fixed")]
        public void ExtractPlacesFilesByDestMode(int mode, string items, string outDir)
        {
            string dir = Data.Temp();
            string zip = MakeZip(dir, null, PwMethod.Aes256, items.Split(','));
            var res = Extractor.Run(new ExtractJob { Archive = zip, Mode = (DestMode)mode, FixedDir = Path.Combine(dir, "fixed") });
            Assert.True(res.Ok, string.Join("; ", res.Errors));
            string root = Path.Combine(dir, outDir);
            Assert.Equal("bravo\n", File.ReadAllText(Path.Combine(root, "docs", "b.txt")));
            // a.txt must appear exactly when it was among the compressed items.
            Assert.Equal(items.Contains("a.txt"), File.Exists(Path.Combine(root, "a.txt")));
        }

        /// <summary>
        /// Each row gives the policy, the answer AskOverwrite returns (-1 where it is never
        /// called), the expected a.txt content and the content of "a (2).txt", or null.
        /// </summary>
        [Theory]
        [InlineData((int)OverwriteMode.Skip, -1, "old", null)]
        [InlineData((int)OverwriteMode.Overwrite, -1, "alpha\n", null)]
        [InlineData((int)OverwriteMode.Rename, -1, "old", "alpha\n")]
        [InlineData((int)OverwriteMode.Ask, (int)OverwriteMode.Rename, "old", "alpha\n")]
        [InlineData((int)OverwriteMode.Ask, (int)OverwriteMode.Skip, "old", null)]
        public void ExtractOverAnExistingFile(int policy, int answer, string kept, string renamed)
        {
            string dir = Data.Temp(), dest = Path.Combine(dir, "out");
            string zip = MakeZip(dir);
            Directory.CreateDirectory(dest);
            File.WriteAllText(Path.Combine(dest, "a.txt"), "old");
            var asked = new List<string>();
            var res = Extractor.Run(new ExtractJob
            {
                Archive = zip, Mode = DestMode.Fixed, FixedDir = dest, Overwrite = (OverwriteMode)policy,
                AskOverwrite = t => { asked.Add(t); return new OverwriteAnswer { Mode = (OverwriteMode)answer }; },
            });
            Assert.True(res.Ok, string.Join("; ", res.Errors));
            // AskOverwrite is called only under Ask, once, with the full target path.
            Assert.Equal(policy == (int)OverwriteMode.Ask ? new[] { Path.Combine(dest, "a.txt") } : new string[0], asked);
            Assert.Equal(kept, File.ReadAllText(Path.Combine(dest, "a.txt")));
            Assert.Equal(renamed, File.Exists(Path.Combine(dest, "a (2).txt")) ? File.ReadAllText(Path.Combine(dest, "a (2).txt")) : null);
            // Skipped is 1 only when the old file was kept and no renamed copy was written.
            Assert.Equal(renamed == null && kept == "old" ? 1 : 0, res.Skipped);
        }

        [Fact]
        public void EntryClimbingOutStaysInside()
        {
            // dest is nested in dir/a/out, so "../x.txt" would land in dir/a if it escaped.
            string dir = Data.Temp(), zip = Path.Combine(dir, "evil.zip"), dest = Path.Combine(dir, "a", "out");
            using (var zs = new ZipOutputStream(File.Create(zip)))
            {
                zs.PutNextEntry(new ZipEntry("../x.txt"));
                zs.Write(new byte[] { 65 }, 0, 1);
            }
            var res = Data.Extract(zip, dest);
            Assert.False(File.Exists(Path.Combine(dir, "a", "x.txt")));
            // Either the entry was kept inside dest or it was reported as an error.
            Assert.True(File.Exists(Path.Combine(dest, "x.txt")) || res.Errors.Count > 0);
        }

        [Fact]
        public void ViewOpensOneEntry()
        {
            // compress가 만든 AES 항목: SharpCompress가 인증에서 실패해도 보기는 된다
            using (var arc = Arc.Open(MakeZip(Data.Temp(), "1234"), "1234", NameMode.Auto, null))
            using (var s = arc.OpenEntry(arc.Entries.Single(e => e.Path == "docs/b.txt")))
                Assert.Equal("bravo\n", new StreamReader(s).ReadToEnd());
        }

        [Theory]
        [InlineData((int)PwMethod.Aes256)]
        [InlineData((int)PwMethod.ZipCrypto)]
        public void CompressWithPasswordThenExtractAskingAgainWhenWrong(int method)
        {
            string dir = Data.Temp();
            string zip = MakeZip(dir, "1234", (PwMethod)method);
            // The docs folder entry is the only one not flagged Encrypted.
            using (var arc = Arc.Open(zip, null, NameMode.Auto, null))
                Assert.Equal(new[] { true, false, true }, arc.Entries.Select(e => e.Encrypted));
            var asked = new List<bool>();
            var res = Data.Extract(zip, Path.Combine(dir, "out"), asked, "bad", "1234");
            Assert.True(res.Ok, string.Join("; ", res.Errors));
            // The first prompt is not marked wrong; the retry after "bad" is.
            Assert.Equal(new[] { false, true }, asked);
            Assert.Equal("a.txt 9f606eec|docs/b.txt a6baa6af", Data.Crcs(Path.Combine(dir, "out")));
        }
    }
}
