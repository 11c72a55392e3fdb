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

        public static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "vmx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // 자료를 임시 폴더에 옮겨 놓는다 (풀면 그 옆에 쓰므로)
        public static string Copy(string dir, string name)
        {
            File.Copy(Path.Combine(Dir, name), Path.Combine(dir, name));
            return Path.Combine(dir, name);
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

        // dir 아래 파일마다 "경로 CRC-32", 경로순으로 | 사이에
        public static string Crcs(string dir)
        {
            return string.Join("|", Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f =>
            {
                var c = new ICSharpCode.SharpZipLib.Checksum.Crc32();
                c.Update(File.ReadAllBytes(f));
                return f.Substring(dir.Length + 1).Replace('\\', '/') + " " + c.Value.ToString("x8");
            }).OrderBy(s => s, StringComparer.Ordinal));
        }
    }
}
