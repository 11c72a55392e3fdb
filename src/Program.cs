using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VelroMex.Engine;

namespace VelroMex
{
    // 명령줄 시작: list · extract · view · compress
    internal static class Program
    {
        private static readonly CancellationTokenSource Cts = new CancellationTokenSource();

        private const string Usage =
            "사용법:\n" +
            "  VelroMex list ARCHIVE [-p 암호] [-n auto|utf8|cp949]\n" +
            "  VelroMex extract ARCHIVE [-d auto|here|sub|폴더] [-o ask|skip|overwrite|rename] [-p 암호] [-n …] [항목 …]\n" +
            "  VelroMex view ARCHIVE 항목 [-p 암호] [-n …]\n" +
            "  VelroMex compress 항목… [-z ZIP] [-p 암호] [-m aes|zipcrypto] [-l fast|normal|small]";

        private static int Main(string[] args)
        {
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; Cts.Cancel(); };
            if (args.Length == 0) return Help();
            var pos = new List<string>();
            var opt = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].Length == 2 && args[i][0] == '-' && "dopnzml".IndexOf(args[i][1]) >= 0)
                {
                    if (i + 1 >= args.Length) return Help();
                    opt[args[i]] = args[++i];
                }
                else pos.Add(args[i]);
            }
            try
            {
                NameMode mode = Pick(opt, "-n", "auto", new[] { "auto", "utf8", "cp949" }, new[] { NameMode.Auto, NameMode.Utf8, NameMode.Cp949 });
                string pw;
                opt.TryGetValue("-p", out pw);
                switch (args[0])
                {
                    case "list":
                        if (pos.Count != 1 || !Only(opt, "-p", "-n")) return Help();
                        return List(pos[0], pw, mode);
                    case "extract":
                        if (pos.Count < 1 || !Only(opt, "-d", "-o", "-p", "-n")) return Help();
                        return Extract(pos[0], pos.Skip(1).ToList(), opt, pw, mode);
                    case "view":
                        if (pos.Count != 2 || !Only(opt, "-p", "-n")) return Help();
                        return View(pos[0], pos[1], pw, mode);
                    case "compress":
                        if (pos.Count < 1 || !Only(opt, "-z", "-p", "-m", "-l")) return Help();
                        return Compress(pos, opt, pw);
                    default:
                        return Help();
                }
            }
            catch (UsageError) { return Help(); }
            catch (OperationCanceledException) { Console.Error.WriteLine("취소했습니다."); return 1; }
            catch (Exception ex) { Console.Error.WriteLine(Extractor.Friendly(ex)); return 1; }
        }

        // 선택지에 없는 값
        private sealed class UsageError : Exception { }

        private static int Help()
        {
            Console.WriteLine(AppInfo.Name + " (" + AppInfo.KoreanName + ") " + AppInfo.Edition + " " + AppInfo.VersionText);
            Console.WriteLine(Usage);
            return 2;
        }

        private static bool Only(Dictionary<string, string> opt, params string[] allowed)
        {
            return opt.Keys.All(allowed.Contains);
        }

        private static T Pick<T>(Dictionary<string, string> opt, string key, string def, string[] words, T[] values)
        {
            string v;
            if (!opt.TryGetValue(key, out v)) v = def;
            int i = Array.IndexOf(words, v);
            if (i < 0) throw new UsageError();
            return values[i];
        }

        // 암호를 묻는다. 빈 답이나 입력 끝이면 null(중지).
        private static string AskPassword(string name, bool wrong)
        {
            if (wrong) Console.WriteLine("암호가 틀렸습니다.");
            Console.Write("'" + name + "'의 암호: ");
            string s = Console.ReadLine();
            return string.IsNullOrEmpty(s) ? null : s;
        }

        private static OverwriteAnswer AskOverwrite(string target)
        {
            while (true)
            {
                Console.Write("'" + target + "' 파일이 있습니다. 덮어쓸까요? (y 덮어쓰기, n 건너뛰기, r 이름 바꾸기, Y/N/R 모두, c 취소): ");
                string s = Console.ReadLine();
                if (s == null || s == "c") return new OverwriteAnswer { Cancel = true };
                int i = "ynrYNR".IndexOf(s);
                if (s.Length != 1 || i < 0) continue;
                var modes = new[] { OverwriteMode.Overwrite, OverwriteMode.Skip, OverwriteMode.Rename };
                return new OverwriteAnswer { Mode = modes[i % 3], ForAll = i >= 3 };
            }
        }

        // 여는 데 암호가 필요하면 물어서 다시 연다
        private static Arc OpenAsking(string path, ref string pw, NameMode mode)
        {
            bool asked = false;
            while (true)
            {
                try { return Arc.Open(path, pw, mode, new OpenWatch(Cts.Token)); }
                catch (PasswordException pe)
                {
                    pw = AskPassword(Path.GetFileName(path), pe.Wrong || asked);
                    asked = true;
                    if (pw == null) throw new OperationCanceledException();
                }
            }
        }

        private static int List(string path, string pw, NameMode mode)
        {
            using (var arc = OpenAsking(path, ref pw, mode))
            {
                Console.WriteLine("형식: " + arc.Format);
                Console.WriteLine("조각: " + string.Join(", ", arc.Parts.Select(Path.GetFileName)));
                if (arc.NameFix != null) Console.WriteLine("이름 글자표: " + arc.NameFix);
                foreach (var e in arc.Entries)
                    Console.WriteLine("{0} {1,12} {2,12} {3,-19} {4} {5}", e.IsDir ? "D" : "-", e.Size, e.CompSize,
                        e.Time.HasValue ? e.Time.Value.ToString("yyyy-MM-dd HH:mm:ss") : "", e.Encrypted ? "*" : " ", e.Path);
            }
            return 0;
        }

        private static int Extract(string path, List<string> entries, Dictionary<string, string> opt, string pw, NameMode mode)
        {
            string d;
            if (!opt.TryGetValue("-d", out d)) d = "auto";
            int di = Array.IndexOf(new[] { "auto", "here", "sub" }, d);
            string last = null;
            var job = new ExtractJob
            {
                Archive = path,
                Mode = di >= 0 ? (DestMode)di : DestMode.Fixed,
                FixedDir = di >= 0 ? "" : Path.GetFullPath(d),
                Names = mode,
                Overwrite = Pick(opt, "-o", "ask", new[] { "ask", "skip", "overwrite", "rename" },
                    new[] { OverwriteMode.Ask, OverwriteMode.Skip, OverwriteMode.Overwrite, OverwriteMode.Rename }),
                Selected = entries.Count > 0 ? entries : null,
                Password = pw,
                AskPassword = AskPassword,
                AskOverwrite = AskOverwrite,
                Progress = p => { if (p.Current != last) Console.WriteLine("  " + (last = p.Current)); },
                Cancel = Cts.Token,
            };
            var res = Extractor.Run(job);
            if (res.OutDir != null) Console.WriteLine("풀 곳: " + res.OutDir);
            Console.WriteLine("파일 " + res.Files + "개, 건너뜀 " + res.Skipped + "개");
            foreach (var err in res.Errors) Console.Error.WriteLine(err);
            if (res.Cancelled) Console.Error.WriteLine("취소했습니다.");
            return res.Ok ? 0 : 1;
        }

        private static int View(string path, string entry, string pw, NameMode mode)
        {
            while (true)
            {
                using (var arc = OpenAsking(path, ref pw, mode))
                {
                    string want = Names.Normalize(entry);
                    var e = arc.Entries.FirstOrDefault(x => !x.IsDir && string.Equals(x.Path, want, StringComparison.OrdinalIgnoreCase));
                    if (e == null) { Console.Error.WriteLine("항목을 찾을 수 없습니다: " + entry); return 1; }
                    string target = Path.Combine(AppInfo.TempDir, Names.SafePart(e.Path.Split('/').Last()));
                    try
                    {
                        using (var src = arc.OpenEntry(e))
                        using (var dst = File.Create(target))
                            src.CopyTo(dst);
                    }
                    catch (PasswordException pe)
                    {
                        File.Delete(target);
                        pw = AskPassword(Path.GetFileName(path), pe.Wrong || !string.IsNullOrEmpty(pw));
                        if (pw == null) throw new OperationCanceledException();
                        continue;
                    }
                    catch { File.Delete(target); throw; }
                    Console.WriteLine(target);
                    return 0;
                }
            }
        }

        private static int Compress(List<string> items, Dictionary<string, string> opt, string pw)
        {
            string zip;
            if (!opt.TryGetValue("-z", out zip))
                zip = items.Count == 1 ? Compressor.EachNameZip(items[0]) : Compressor.FolderNameZip(items);
            var job = new CompressJob
            {
                Items = items,
                ZipPath = zip,
                Password = pw,
                Method = Pick(opt, "-m", "aes", new[] { "aes", "zipcrypto" }, new[] { PwMethod.Aes256, PwMethod.ZipCrypto }),
                Level = Pick(opt, "-l", "normal", new[] { "fast", "normal", "small" }, new[] { ZipLevel.Fast, ZipLevel.Normal, ZipLevel.Small }),
                Cancel = Cts.Token,
            };
            foreach (string it in items)
            {
                int files;
                long bytes;
                Compressor.Measure(it, Cts.Token, null, out files, out bytes);
                Console.WriteLine(it + ": 파일 " + files + "개, " + bytes + "바이트");
            }
            string last = null;
            job.Progress = p => { if (p.Current != last) Console.WriteLine("  " + (last = p.Current)); };
            var res = Compressor.Run(job);
            foreach (var err in res.Errors) Console.Error.WriteLine(err);
            if (res.Cancelled) Console.Error.WriteLine("취소했습니다.");
            if (!res.Ok) return 1;
            Console.WriteLine("만든 파일: " + Path.GetFullPath(res.ZipPath));
            Console.WriteLine("파일 " + res.Files + "개, " + res.Bytes + "바이트");
            return 0;
        }
    }
}
