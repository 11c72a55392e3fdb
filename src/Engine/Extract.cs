/*
 * Extracts an archive to disk. Run opens the archive through Arc and keeps asking AskPassword
 * until it opens or the caller returns null. It then narrows the entries with Choose, picks the
 * folder with PlanDir, and creates folder entries first. Files are written in an ExtractEach pass
 * whose callback maps each name through Target, settles clashes by policy or AskOverwrite, and
 * writes to a work file that is renamed only when complete. A password request mid-pass reopens
 * the archive and runs another pass, skipping entries already written, which are tracked in done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelroMex.Engine
{
    // Auto: 맨 위 이름이 하나면 그 자리에, 여럿이면 새 폴더에 (PlanDir)
    internal enum DestMode { Auto, Here, Sub, Fixed }

    internal enum OverwriteMode { Ask, Skip, Overwrite, Rename }

    /// <summary>
    /// The answer from AskOverwrite. A null answer is taken as Skip for that file only, and ForAll
    /// makes Mode the policy for every later clash in the run.
    /// </summary>
    internal sealed class OverwriteAnswer
    {
        public OverwriteMode Mode = OverwriteMode.Skip;
        public bool ForAll;
        public bool Cancel;
    }

    /// <summary>
    /// One instance is updated in place and passed to every Progress call, so the receiver sees
    /// live values, not snapshots.
    /// </summary>
    internal sealed class ExtractProgress
    {
        public long DoneBytes;
        public long TotalBytes;
        public int DoneFiles;
        public int TotalFiles;
        public string Current = "";
    }

    /// <summary>
    /// Options for one Run. AskOverwrite and AskPassword are called synchronously from inside the
    /// run.
    /// </summary>
    internal sealed class ExtractJob
    {
        public string Archive;
        public DestMode Mode;
        public NameMode Names;
        public OverwriteMode Overwrite;
        public ICollection<string> Selected;                 // null이면 전부
        public string Password;
        public string FixedDir = "";
        public Func<string, OverwriteAnswer> AskOverwrite;   // 같은 이름이 있을 때
        public Func<string, bool, string> AskPassword;       // 틀림·첫 물음; null 반환이면 중지
        public Action<ExtractProgress> Progress;
        public System.Threading.CancellationToken Cancel;
    }

    internal sealed class ExtractResult
    {
        public string OutDir;
        public int Files;
        public int Skipped;
        public List<string> Errors = new List<string>();
        public bool Cancelled;
        /// <summary>
        /// Skipped files don't make a result fail; any recorded error or a cancel does.
        /// </summary>
        public bool Ok { get { return !Cancelled && Errors.Count == 0; } }
        /// <summary>
        /// The archive's part files, with the opened file put first when Arc doesn't list it.
        /// </summary>
        public List<string> Parts = new List<string>();
        /// <summary>
        /// The last password used in the run; it is null when the run ended by declining a password
        /// prompt.
        /// </summary>
        public string Password;
    }

    // 압축 풀기: 풀 곳을 정하고, 덮어쓰기·암호 물음을 거쳐 항목을 임시 파일에 적은 뒤 제 이름으로 옮긴다.
    internal static class Extractor
    {
        // 풀 곳을 정한다. openDir은 다 푼 뒤 열어 보일 폴더다.
        public static string PlanDir(ExtractJob job, IList<ArcEntry> chosen, out string openDir)
        {
            // FixedDir counts only in Fixed mode and only when set; otherwise the archive's own
            // folder is the base, so Fixed with an empty FixedDir acts like Here.
            string baseDir = job.Mode == DestMode.Fixed && !string.IsNullOrEmpty(job.FixedDir)
                ? job.FixedDir : Path.GetDirectoryName(Path.GetFullPath(job.Archive));
            string stem = Names.SafePart(SplitParts.Stem(job.Archive));
            // tops are the distinct first path segments, compared without case, so "docs/a.txt"
            // and "Docs/b.txt" give one top.
            var tops = chosen.Select(e => e.Path.Split('/')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            switch (job.Mode)
            {
                case DestMode.Here:
                case DestMode.Fixed:
                    openDir = baseDir;
                    return baseDir;
                case DestMode.Sub:
                    // Sub always extracts into a new folder named after the archive, numbered if
                    // that name is taken.
                    openDir = Unique(Path.Combine(baseDir, stem));
                    return openDir;
                default:
                    // 맨 위 이름이 하나뿐이면 그 자리에 풀고, 여럿이면 압축 파일 이름의 새 폴더에 푼다
                    if (tops.Count == 1)
                    {
                        // For example, entries "docs" and "docs/a.txt" share one top, so they go
                        // straight into the base folder, and docs is the folder opened afterwards.
                        // A lone "a.txt" has nothing nested, so the base folder itself is opened.
                        string single = Path.Combine(baseDir, Names.SafePart(tops[0]));
                        bool nested = chosen.Any(e => e.Path.Contains("/") || e.IsDir);
                        openDir = nested ? single : baseDir;
                        return baseDir;
                    }
                    // Several tops would scatter across the base folder, so they go into a new
                    // folder named after the archive.
                    openDir = Unique(Path.Combine(baseDir, stem));
                    return openDir;
            }
        }

        // 이미 있으면 "이름 (2)"처럼 겹치지 않는 이름을 찾는다
        public static string Unique(string dir)
        {
            // For example, with "out" and "out (2)" taken, "out (3)" comes back. If every number
            // up to 9999 is taken, the original name is returned unchanged.
            if (!Directory.Exists(dir) && !File.Exists(dir)) return dir;
            for (int i = 2; i < 10000; i++)
            {
                string c = dir + " (" + i + ")";
                if (!Directory.Exists(c) && !File.Exists(c)) return c;
            }
            return dir;
        }

        /// <summary>
        /// Like Unique, but the number goes before the extension, so "a.txt" becomes "a (2).txt".
        /// </summary>
        private static string UniqueFile(string file)
        {
            if (!File.Exists(file) && !Directory.Exists(file)) return file;
            string dir = Path.GetDirectoryName(file);
            string stem = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file);
            for (int i = 2; i < 10000; i++)
            {
                string c = Path.Combine(dir, stem + " (" + i + ")" + ext);
                if (!File.Exists(c) && !Directory.Exists(c)) return c;
            }
            return file;
        }

        // 항목이 풀릴 경로 — 풀 곳 밖을 가리키면 null
        public static string Target(string root, string entryPath)
        {
            // SafeParts drops empty, "." and ".." segments and cleans each one, so "../x/a.txt"
            // maps to root\x\a.txt; a name with no segment left gives null.
            string[] parts = Names.SafeParts(entryPath);
            if (parts.Length == 0) return null;
            string full = Path.GetFullPath(Path.Combine(new[] { root }.Concat(parts).ToArray()));
            // The trailing separator keeps a sibling such as "C:\out2" from passing a check
            // against "C:\out"; the comparison ignores case.
            string baseDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        public static ExtractResult Run(ExtractJob job)
        {
            var res = new ExtractResult();
            string password = job.Password;
            Arc arc = null;
            bool asked = false;
            // 여는 데 암호가 필요하면 물어서 다시 연다
            while (true)
            {
                // The second argument to AskPassword is true when Arc reports the password as
                // wrong, or when the user has already been asked once.
                try { arc = Arc.Open(job.Archive, password, job.Names, null); }
                catch (PasswordException pe)
                {
                    password = job.AskPassword != null ? job.AskPassword(Path.GetFileName(job.Archive), pe.Wrong || asked) : null;
                    asked = true;
                    // Declining the prompt ends the run as cancelled before anything is written.
                    if (password == null) { res.Cancelled = true; return res; }
                    continue;
                }
                break;
            }

            HashSet<ArcEntry> wantSet;
            HashSet<ArcEntry> done;                          // 풀어 적힌 항목 — 다시 돌 때 건너뛴다
            bool stop;
            ExtractProgress p;
            string root;
            OverwriteMode policy;
            try
            {
                res.Parts = arc.Parts.ToList();
                if (!res.Parts.Contains(arc.FilePath, StringComparer.OrdinalIgnoreCase)) res.Parts.Insert(0, arc.FilePath);
                var chosen = Choose(arc, job.Selected);
                // If no entry matches, the run returns an error before any folder is created.
                if (chosen.Count == 0) { res.Errors.Add("풀 항목이 없습니다."); return res; }

                // PlanDir writes the folder to show into res.OutDir, which can differ from root,
                // the folder all names are joined to.
                root = PlanDir(job, chosen, out res.OutDir);
                Directory.CreateDirectory(root);

                // 빈 폴더는 먼저
                foreach (var d in chosen.Where(e => e.IsDir))
                {
                    // Folder entries are created up front because the pass below only takes file
                    // entries. A folder name that resolves outside root is skipped here with no
                    // error.
                    var dir = Target(root, d.Path);
                    if (dir != null)
                        try { Directory.CreateDirectory(dir); }
                        catch (Exception ex) { res.Errors.Add(d.Path + ": " + ex.Message); }
                }

                // wantSet and done hold entry objects, so both are rebuilt after a reopen.
                var want = chosen.Where(e => !e.IsDir).ToList();
                wantSet = new HashSet<ArcEntry>(want);
                done = new HashSet<ArcEntry>();
                p = new ExtractProgress { TotalFiles = want.Count, TotalBytes = want.Sum(e => e.Size) };
                // policy starts from the job and can change mid-run through ForAll.
                policy = job.Overwrite;
                stop = false;

                // Each turn of this loop is one pass. A new pass starts only after a password
                // request; every other outcome breaks out.
                while (true)
                {
                    try
                    {
                        // stop is part of the filter, so once a cancel answer sets it, the filter
                        // rejects every remaining entry.
                        arc.ExtractEach(e => wantSet.Contains(e) && !done.Contains(e) && !stop, (e, src) =>
                        {
                            job.Cancel.ThrowIfCancellationRequested();
                            // The entry is marked done before writing; a failure while writing unmarks it.
                            done.Add(e);
                            p.Current = e.Path;
                            // Progress is reported before the write, naming the entry being
                            // written.
                            if (job.Progress != null) job.Progress(p);

                            string target = Target(root, e.Path);
                            // A rejected name counts as an error but stays in done, so a later
                            // pass doesn't try it again.
                            if (target == null)
                            {
                                res.Errors.Add(e.Path + ": 풀 곳 밖을 가리키는 이름이라 건너뜀");
                                return;
                            }
                            if (File.Exists(target) || Directory.Exists(target))
                            {
                                // Under Ask, each clash goes to AskOverwrite; a cancel answer sets
                                // stop and leaves this entry unwritten.
                                OverwriteMode m = policy;
                                if (m == OverwriteMode.Ask)
                                {
                                    OverwriteAnswer a = job.AskOverwrite != null ? job.AskOverwrite(target) : null;
                                    if (a == null) a = new OverwriteAnswer { Mode = OverwriteMode.Skip };
                                    if (a.Cancel) { stop = true; res.Cancelled = true; return; }
                                    m = a.Mode;
                                    if (a.ForAll) policy = a.Mode;
                                }
                                // A skip still advances the counts, so progress reaches its
                                // totals.
                                if (m == OverwriteMode.Skip) { res.Skipped++; p.DoneFiles++; p.DoneBytes += e.Size; return; }
                                // Rename picks a free name beside the existing one. Overwrite onto
                                // a folder is refused, because a file can't replace it.
                                if (m == OverwriteMode.Rename) target = UniqueFile(target);
                                else if (Directory.Exists(target)) { res.Errors.Add(e.Path + ": 같은 이름의 폴더가 있어 건너뜀"); return; }
                            }
                            // Parent folders are created for each file, since a file's folder may
                            // have no entry of its own.
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // 받는 곳에 바로 쓰지 않는다 — 중간에 멈춰도 덜 쓴 파일이 남지 않게
                            string tmp = target + ".izpart";
                            try
                            {
                                long got = 0;
                                using (var outFs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                                {
                                    var buf = new byte[1 << 16];
                                    int k;
                                    while ((k = src.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        job.Cancel.ThrowIfCancellationRequested();
                                        outFs.Write(buf, 0, k);
                                        p.DoneBytes += k;
                                        got += k;
                                    }
                                }
                                // 잘린 압축 파일은 라이브러리가 말없이 덜 내줄 수 있다. GZ의 크기는 2^32로 나눈 나머지다.
                                if (e.Size > 0 && got != e.Size && (got & 0xFFFFFFFFL) != e.Size)
                                    throw new InvalidDataException("압축 파일이 손상되었습니다.");
                                // The old file is removed only once the new data is complete,
                                // because File.Move won't replace a file.
                                if (File.Exists(target)) File.Delete(target);
                                File.Move(tmp, target);
                                // The entry's time is applied after the move; a failure here is
                                // ignored because the file is already in place.
                                if (e.Time.HasValue) try { File.SetLastWriteTime(target, e.Time.Value); } catch { }
                                res.Files++;
                            }
                            catch
                            {
                                // Any failure removes the partial work file, unmarks the entry so that a
                                // retry writes it again, and rethrows, which ends the pass or leads to a retry.
                                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                                done.Remove(e);
                                throw;
                            }
                            // Counts advance only after a successful write.
                            p.DoneFiles++;
                            if (job.Progress != null) job.Progress(p);
                        }, job.Cancel);
                        // A pass that returns normally ends the run.
                        break;
                    }
                    catch (PasswordException pe)
                    {
                        // 푸는 중 나온 암호 물음: 다시 열고, 이미 푼 항목은 건너뛰며 이어서 푼다
                        // A prompt that comes while a password was already set is shown as wrong.
                        password = job.AskPassword != null ? job.AskPassword(Path.GetFileName(job.Archive), pe.Wrong || !string.IsNullOrEmpty(password)) : null;
                        // Declining ends the run as cancelled, and the files already written stay
                        // on disk.
                        if (password == null) { res.Cancelled = true; break; }
                        arc.Dispose();
                        arc = null;
                        // done holds entries of the archive being closed, so the written set is
                        // carried over by path.
                        var paths = new HashSet<string>(done.Select(x => x.Path));
                        // 다시 열지 못하면(머리까지 잠긴 압축 파일에 틀린 암호 등) 오류로 끝낸다
                        try { arc = Arc.Open(job.Archive, password, job.Names, null); }
                        catch (Exception ex) { res.Errors.Add(Friendly(ex)); break; }
                        // The selection is worked out again against the reopened archive.
                        chosen = Choose(arc, job.Selected);
                        want = chosen.Where(e => !e.IsDir).ToList();
                        wantSet = new HashSet<ArcEntry>(want);
                        done = new HashSet<ArcEntry>(want.Where(x => paths.Contains(x.Path)));
                    }
                    catch (OperationCanceledException) { res.Cancelled = true; break; }
                    catch (Exception ex)
                    {
                        // Any other error ends the run, prefixed with the entry being written when
                        // there is one.
                        res.Errors.Add((p.Current.Length > 0 ? p.Current + ": " : "") + Friendly(ex));
                        break;
                    }
                }
                res.Password = password;
            }
            finally
            {
                // arc may have been replaced by a reopen, and whichever one is current is disposed
                // on every way out, including the early returns.
                if (arc != null) arc.Dispose();
            }
            return res;
        }

        // 고른 항목이 비면 전부. 폴더를 고르면 그 안도 따라 옮긴다
        public static List<ArcEntry> Choose(Arc arc, ICollection<string> selected)
        {
            // A null or empty selection means every entry.
            if (selected == null || selected.Count == 0) return arc.Entries.ToList();
            var sel = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
            // For example, selecting "docs" when the archive has a folder entry "docs" also takes
            // "docs/a.txt" and "docs/sub/b.txt". A selected path with no folder entry matches only
            // itself.
            var dirs = arc.Entries.Where(e => e.IsDir && sel.Contains(e.Path)).Select(e => e.Path + "/").ToList();
            return arc.Entries.Where(e => sel.Contains(e.Path) || dirs.Any(d => e.Path.StartsWith(d, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        public static string Friendly(Exception ex)
        {
            // Exceptions are checked from most specific to least, and anything unmatched shows its
            // own message.
            if (ex is UnauthorizedAccessException) return "쓸 권한이 없습니다.";
            if (ex is PathTooLongException) return "경로가 너무 깁니다.";
            var io = ex as IOException;
            if (io != null && (io.HResult & 0xFFFF) == 112) return "디스크 공간이 모자랍니다.";     // ERROR_DISK_FULL
            // Messages raised by this code's own size check are kept; any other
            // InvalidDataException gets the fixed corrupt-archive text.
            if (ex is InvalidDataException) return ex.Message.StartsWith("압축") ? ex.Message : "압축 파일이 손상되었습니다.";
            if (ex is NotSupportedException) return "이 압축 방식은 풀 수 없습니다.";
            // SharpCompress가 손상되거나 잘린 데이터에서 던지는 예외
            if (ex is SharpCompress.Common.SharpCompressException || ex is EndOfStreamException) return "압축 파일이 손상되었습니다.";
            return ex.Message;
        }
    }
}
