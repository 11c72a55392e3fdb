using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelroMex.Engine;
using Xunit;

namespace VelroMex.Tests
{
    // ALZ: ../shared/fixtures/make-alz.py가 만든 자료, 내용은 그 CRC로 맞춘다
    public class AlzTests
    {
        [Fact]
        public void PlainAlzListsAndExtractsEveryMethod()
        {
            string dir = Data.Temp();
            string alz = Data.Copy(dir, "plain.alz");
            using (var arc = Arc.Open(alz, null, NameMode.Auto, null))
            {
                Assert.Equal("ALZ", arc.Format);
                Assert.Equal("CP949", arc.NameFix);
                Assert.Equal(new[] { "문서", "문서/안녕.txt", "a.txt", "b.txt" }, arc.Entries.Select(e => e.Path));
                Assert.Equal(new[] { 0L, 208, 495, 362 }, arc.Entries.Select(e => e.Size));
                Assert.Equal(new System.DateTime(2024, 1, 2, 3, 4, 6), arc.Entries[1].Time);
            }
            using (var arc = Arc.Open(alz, null, NameMode.Utf8, null))
                Assert.NotEqual("문서", arc.Entries[0].Path);
            var res = Extractor.Run(new ExtractJob { Archive = alz, Mode = DestMode.Sub });
            Assert.True(res.Ok, string.Join("; ", res.Errors));
            Assert.Equal("a.txt e8dd28f6|b.txt 3d97b5fb|문서/안녕.txt 48b33514", Data.Crcs(Path.Combine(dir, "plain")));
        }

        [Fact]
        public void SecretAlzAsksAgainAfterAWrongPassword()
        {
            string dir = Data.Temp();
            var asked = new List<bool>();
            var res = Data.Extract(Path.Combine(Data.Dir, "secret.alz"), dir, asked, "bad", "1234");
            Assert.True(res.Ok, string.Join("; ", res.Errors));
            Assert.Equal(new[] { false, true }, asked);
            Assert.Equal("deflated.txt 061beac3|stored.txt 10986344", Data.Crcs(dir));
        }

        [Fact]
        public void VolumeSetOpensFromAnyVolume()
        {
            string a = Data.Temp(), b = Data.Temp();
            using (var arc = Arc.Open(Path.Combine(Data.Dir, "vol.a01"), null, NameMode.Auto, null))
                Assert.Equal(new[] { "vol.alz", "vol.a00", "vol.a01" }, arc.Parts.Select(Path.GetFileName));
            Assert.True(Data.Extract(Path.Combine(Data.Dir, "vol.a01"), a).Ok);
            Assert.True(Data.Extract(Path.Combine(Data.Dir, "vol.alz"), b).Ok);
            Assert.Equal("big.txt 3a8b554e|c.txt f75dc935", Data.Crcs(a));
            Assert.Equal(Data.Crcs(a), Data.Crcs(b));
        }

        [Fact]
        public void BzipBlocksGiveTheBytesTheirCrcNames()
        {
            string dir = Data.Temp();
            var res = Data.Extract(Path.Combine(Data.Dir, "blocks.alz"), dir);
            Assert.True(res.Ok, string.Join("; ", res.Errors));
            Assert.Equal("blocks.txt c0b941b0", Data.Crcs(dir));
            Assert.Equal(2000000, new FileInfo(Path.Combine(dir, "blocks.txt")).Length);
        }

        [Fact]
        public void DamagedAlzIsRefused()
        {
            string dir = Data.Temp(), cut = Path.Combine(dir, "cut.alz"), crc = Path.Combine(dir, "crc.alz");
            byte[] b = File.ReadAllBytes(Path.Combine(Data.Dir, "plain.alz"));
            File.WriteAllBytes(cut, b.Take(300).ToArray());
            var ex = Assert.Throws<InvalidDataException>(() => Arc.Open(cut, null, NameMode.Auto, null));
            Assert.StartsWith("압축 파일을 열 수 없습니다.", ex.Message);
            b[b.Length - 20] ^= 1;                           // b.txt의 bzip2 데이터 끝
            File.WriteAllBytes(crc, b);
            var res = Data.Extract(crc, Path.Combine(dir, "out"));
            Assert.Equal(new[] { "b.txt: 압축 파일이 손상되었습니다." }, res.Errors);
            Assert.Empty(Directory.GetFiles(dir, "*.izpart", SearchOption.AllDirectories));
        }
    }
}
