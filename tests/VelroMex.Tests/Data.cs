using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelroMex.Engine;
using Xunit;

namespace VelroMex.Tests
{
    // 시험 자료(tests/data)와 임시 폴더, 엔진을 시작처럼 잇는 도우미
    internal static class Data
    {
        public static readonly string Dir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Data).Assembly.CodeBase).LocalPath), "data");

        // 7z·tar·zip 자료의 내용
        public static readonly Dictionary<string, string> Tree = new Dictionary<string, string>
        {
            { "a.txt", "alpha file\n" }, { "폴더/b.txt", "bravo\n" }, { "폴더/한글.txt", "한글 내용\n" },
        };

        public static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "vmx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // 자료를 임시 폴더에 옮겨 놓는다 (풀면 그 옆에 쓰므로)
        public static string Copy(string dir, params string[] names)
        {
            foreach (var n in names) File.Copy(Path.Combine(Dir, n), Path.Combine(dir, n));
            return Path.Combine(dir, names[0]);
        }

        // 고정 폴더로 푼다. AskPassword는 answers를 차례로 답하고, 물을 때의 wrong을 asked에 적는다.
        public static ExtractResult Extract(string archive, string dest, List<bool> asked = null, params string[] answers)
        {
            var queue = new Queue<string>(answers);
            return Extractor.Run(new ExtractJob
            {
                Archive = archive,
                Mode = DestMode.Fixed,
                FixedDir = dest,
                Overwrite = OverwriteMode.Skip,
                AskPassword = (name, wrong) => { asked?.Add(wrong); return queue.Count > 0 ? queue.Dequeue() : null; },
            });
        }

        // dir 아래 파일이 expected와 같고 그 밖에는 없다
        public static void SameFiles(IDictionary<string, string> expected, string dir)
        {
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length + 1).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal);
            Assert.Equal(expected.Keys.OrderBy(f => f, StringComparer.Ordinal), files);
            foreach (var kv in expected) Assert.Equal(kv.Value, File.ReadAllText(Path.Combine(dir, kv.Key)));
        }

        public static string Crc(string file)
        {
            var c = new ICSharpCode.SharpZipLib.Checksum.Crc32();
            c.Update(File.ReadAllBytes(file));
            return c.Value.ToString("x8");
        }
    }
}
