/*
 * Builds ZIP archives from files and folders, and picks output names that don't clash. Collect and
 * Walk turn the inputs into a flat, ordered list of entries that holds only a disk path, entry
 * name, size and time. Duplicate names and the archive being written are dropped. Run streams each
 * file through a ZipOutputStream into a work file, reports through one shared CompressProgress,
 * and renames the work file to the final name only after Finish. The Measure overloads count files
 * and bytes ahead of a job, and UniqueZip, FolderNameZip and EachNameZip choose the output path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;

namespace VelroMex.Engine
{
    // ZIP 만들기: ICSharpCode.SharpZipLib의 Zip64 쓰기와 WinZip AES-256을 그대로 쓴다.
    // 항목은 이름·크기·시각만 모아 두고 내용은 흘려보낸다.
    internal static class Compressor
    {
        // 넣을 항목을 모은다. 같은 이름은 첫 것만 넣고, 만들고 있는 압축 파일 자신은 뺀다.
        private static List<Item> Collect(IEnumerable<string> items, string exclude, List<string> errors,
                                          CancellationToken ct = default(CancellationToken))
        {
            // Entries come out in input order, each folder followed by its files and then its
            // subfolders; Run writes them in this order.
            var list = new List<Item>();
            // Names are compared without case, so "A.txt" from two inputs keeps only the first.
            // Folders are keyed with a trailing slash, so a file and a folder of the same name can
            // both stay.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in items)
            {
                // Trimming the separator makes GetFileName return the folder's own name for an
                // input like "C:\data\photos\".
                string p = Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar);
                string name = Path.GetFileName(p);
                if (File.Exists(p))
                {
                    // exclude is compared as a full path without case; Run passes the final
                    // archive path and Measure passes null, so Measure excludes nothing.
                    if (string.Equals(p, exclude, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!seen.Add(name)) continue;
                    list.Add(new Item { Full = p, Name = name, Size = new FileInfo(p).Length, Time = File.GetLastWriteTime(p) });
                }
                else if (Directory.Exists(p))
                {
                    Walk(p, name, list, seen, exclude, errors, ct);
                }
                else errors.Add(name + ": 찾을 수 없습니다.");
            }
            return list;
        }

        private static void Walk(string dir, string name, List<Item> list, HashSet<string> seen, string exclude, List<string> errors,
                                 CancellationToken ct)
        {
            // Cancellation is checked once per folder, before its entry is added.
            ct.ThrowIfCancellationRequested();
            if (!seen.Add(name + "/")) return;          // 같은 이름의 폴더는 첫 것만
            // The folder entry is added before its contents, so an empty folder still appears in
            // the archive.
            list.Add(new Item { Full = dir, Name = name + "/", Dir = true, Time = Directory.GetLastWriteTime(dir) });
            string[] files, subs;
            // If the folder can't be listed, its own entry stays in the list but nothing under it
            // is added.
            try { files = Directory.GetFiles(dir); subs = Directory.GetDirectories(dir); }
            catch (Exception ex) { errors.Add(name + ": " + ex.Message); return; }
            // Case-insensitive sorting keeps the entry order the same between runs, whatever order
            // the file system lists.
            foreach (var f in files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                if (string.Equals(f, exclude, StringComparison.OrdinalIgnoreCase)) continue;
                string n = name + "/" + Path.GetFileName(f);
                if (!seen.Add(n)) continue;
                // Reading size or time can fail for one file; that file is recorded as an error
                // and left out while the walk goes on.
                try { list.Add(new Item { Full = f, Name = n, Size = new FileInfo(f).Length, Time = File.GetLastWriteTime(f) }); }
                catch (Exception ex) { errors.Add(n + ": " + ex.Message); }
            }
            foreach (var d in subs.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // Junctions and folder links are skipped so the walk can't loop; if the attributes
                // can't be read, the folder is walked anyway.
                try { if ((new DirectoryInfo(d).Attributes & FileAttributes.ReparsePoint) != 0) continue; } catch { }
                Walk(d, name + "/" + Path.GetFileName(d), list, seen, exclude, errors, ct);
            }
        }

        /// <summary>
        /// Counts over the same list Run would build, with no archive excluded, no cancellation and
        /// errors discarded. Folder entries add nothing to bytes because their Size stays 0.
        /// </summary>
        public static void Measure(IEnumerable<string> items, out int files, out long bytes)
        {
            var list = Collect(items, null, new List<string>());
            files = list.Count(i => !i.Dir);
            bytes = list.Sum(i => i.Size);
        }

        // 항목 하나(파일이나 폴더)의 파일 수와 크기를 잰다. 500개마다 지금까지 모인 수를 알린다.
        public static void Measure(string item, CancellationToken ct, Action<int, long> progress, out int files, out long bytes)
        {
            files = 0; bytes = 0;
            string root = Path.GetFullPath(item).TrimEnd(Path.DirectorySeparatorChar);
            // A plain file counts as one, and its byte count stays 0 if its length can't be read;
            // a path that is neither file nor folder gives zeros.
            if (File.Exists(root)) { files = 1; try { bytes = new FileInfo(root).Length; } catch { } return; }
            if (!Directory.Exists(root)) return;
            // An explicit stack walks the tree without recursion. Unlike Walk, it doesn't sort,
            // drop duplicates or build entries; it only counts.
            var stack = new Stack<DirectoryInfo>();
            stack.Push(new DirectoryInfo(root));
            // Progress fires each time the count reaches next. With 1,200 files it is called at
            // 500 and 1,000, and the final totals arrive only through the out values.
            int next = 500;
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                DirectoryInfo d = stack.Pop();
                IEnumerable<FileSystemInfo> kids;
                try { kids = d.EnumerateFileSystemInfos(); }
                catch { continue; }
                try
                {
                    foreach (FileSystemInfo kid in kids)
                    {
                        var f = kid as FileInfo;
                        if (f != null)
                        {
                            files++;
                            try { bytes += f.Length; } catch { }
                        }
                        else
                        {
                            var sub = kid as DirectoryInfo;
                            if (sub != null && (sub.Attributes & FileAttributes.ReparsePoint) == 0)
                                stack.Push(sub);                    // 재분석 지점은 따라가지 않는다
                        }
                        if (files >= next)
                        {
                            next = files + 500;
                            if (progress != null) progress(files, bytes);
                            ct.ThrowIfCancellationRequested();
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }                                           // 읽을 수 없는 폴더는 건너뛴다
            }
        }

        // 압축 파일을 만든다. 임시 파일에 다 쓴 뒤에야 제 이름으로 옮긴다.
        public static CompressResult Run(CompressJob job)
        {
            // ZipPath keeps the caller's text, while zipPath is the full path used for exclusion
            // and for the final move.
            var res = new CompressResult { ZipPath = job.ZipPath };
            string zipPath = Path.GetFullPath(job.ZipPath);
            List<Item> list;
            try { list = Collect(job.Items, zipPath, res.Errors, job.Cancel); }
            catch (OperationCanceledException) { res.Cancelled = true; return res; }
            if (list.Count == 0) { res.Errors.Add("넣을 파일이 없습니다."); return res; }

            var p = new CompressProgress { TotalFiles = list.Count(i => !i.Dir), TotalBytes = list.Sum(i => i.Size) };
            // All writing goes to the work file; the final name appears only once the archive is
            // complete.
            string tmp = zipPath + ".izpart";
            try
            {
                // Creating the target folder first lets the archive go into a folder that doesn't
                // exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                {
                    // IsStreamOwner is false, so disposing the zip stream leaves closing fs to the
                    // using block.
                    var zip = new ZipOutputStream(fs) { IsStreamOwner = false };
                    // Fast maps to deflate level 1, Small to 9, and any other level to 6.
                    zip.SetLevel(job.Level == ZipLevel.Fast ? 1 : job.Level == ZipLevel.Small ? 9 : 6);
                    bool encrypt = !string.IsNullOrEmpty(job.Password);
                    if (encrypt) zip.Password = job.Password;
                    // Dynamic lets the library write Zip64 fields for entries that need them, such
                    // as files over 4 GiB.
                    zip.UseZip64 = UseZip64.Dynamic;
                    // One 64 KiB buffer is reused for every file.
                    var buf = new byte[1 << 16];
                    foreach (Item it in list)
                    {
                        job.Cancel.ThrowIfCancellationRequested();
                        p.Current = it.Name;
                        if (job.Progress != null) job.Progress(p);
                        // IsUnicodeText sets the UTF-8 name flag, so Names.Decode reads non-ASCII
                        // names back as UTF-8.
                        var entry = new ZipEntry(it.Name) { DateTime = it.Time, IsUnicodeText = true };
                        if (it.Dir)
                        {
                            // A folder is written as an empty stored entry. The password is put
                            // back after CloseEntry, so the files that follow are still encrypted.
                            entry.Size = 0;
                            entry.CompressedSize = 0;
                            entry.Crc = 0;
                            entry.CompressionMethod = CompressionMethod.Stored;
                            zip.Password = null;                    // 폴더 항목은 암호 없이
                            zip.PutNextEntry(entry);
                            zip.CloseEntry();
                            if (encrypt) zip.Password = job.Password;
                        }
                        else
                        {
                            // Only Aes256 asks for AES-256. With other methods AESKeySize stays
                            // 0, and the password gives the library's traditional ZIP encryption.
                            if (encrypt && job.Method == PwMethod.Aes256) entry.AESKeySize = 256;
                            // Size is set from the collected length before the entry starts.
                            entry.Size = it.Size;
                            try
                            {
                                // FileShare.ReadWrite lets the code read a file that another
                                // program holds open for writing.
                                using (var src = new FileStream(it.Full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
                                {
                                    // PutNextEntry follows the open, so a file that can't be
                                    // opened fails before any entry header is written.
                                    zip.PutNextEntry(entry);
                                    int k;
                                    while ((k = src.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        job.Cancel.ThrowIfCancellationRequested();
                                        zip.Write(buf, 0, k);
                                        p.DoneBytes += k;
                                    }
                                    zip.CloseEntry();
                                }
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                            {
                                // 읽지 못한 파일이 있으면 만들기를 멈춘다
                                res.Errors.Add(it.Name + ": " + Extractor.Friendly(ex));
                                // Throwing a cancel reuses the cleanup below. Since an error is
                                // already recorded, the result reports that error and not a
                                // cancel.
                                throw new OperationCanceledException();
                            }
                            // Only file entries add to Files and Bytes; folder entries count for
                            // neither.
                            res.Files++;
                            res.Bytes += it.Size;
                            p.DoneFiles++;
                            if (job.Progress != null) job.Progress(p);
                        }
                    }
                    // Finish writes the central directory, and it must run while fs is still open.
                    zip.Finish();
                    zip.Dispose();
                }
                // File.Move won't replace an existing file, so an older archive with the same name
                // is deleted first.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                File.Move(tmp, zipPath);
            }
            catch (OperationCanceledException)
            {
                // Cancelled is set only when no error was recorded, so a user cancel and a read
                // failure stay distinct.
                if (res.Errors.Count == 0) res.Cancelled = true;
                TryDelete(tmp);
            }
            catch (Exception ex)
            {
                // Any other failure is turned into a short message, and the work file is removed.
                res.Errors.Add(Extractor.Friendly(ex));
                TryDelete(tmp);
            }
            return res;
        }

        /// <summary>
        /// Failures while deleting are swallowed so they don't replace the error that led here.
        /// </summary>
        private static void TryDelete(string f)
        {
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        }

        // 폴더 안에서 겹치지 않는 "이름.zip" — 있으면 "이름 (2).zip"처럼
        public static string UniqueZip(string dir, string stem)
        {
            // SafePart makes the stem a valid Windows name, so a stem like "CON" becomes "_CON".
            stem = Names.SafePart(stem);
            string path = Path.Combine(dir, stem + ".zip");
            int i = 2;
            // Both files and folders count as taken. If "a.zip" exists, the result is "a (2).zip";
            // if that exists too, "a (3).zip".
            while (File.Exists(path) || Directory.Exists(path))
            {
                path = Path.Combine(dir, stem + " (" + i + ").zip");
                i++;
            }
            return path;
        }

        // 여러 항목을 하나로 묶을 때: 항목이 든 폴더의 이름으로
        public static string FolderNameZip(IList<string> items)
        {
            // A single folder is named after itself. Any other input is named after the folder
            // holding the first item and placed there.
            if (items.Count == 1 && Directory.Exists(items[0])) return EachNameZip(items[0]);
            string dir = Path.GetDirectoryName(Path.GetFullPath(items[0]).TrimEnd(Path.DirectorySeparatorChar));
            string stem = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar));
            // When no folder name comes out, a fixed fallback stem is used.
            if (string.IsNullOrEmpty(stem)) stem = "압축";
            return UniqueZip(dir, stem);
        }

        // 항목 하나를 묶을 때: 그 항목의 이름으로(파일이면 확장자를 뺀다)
        public static string EachNameZip(string item)
        {
            string full = Path.GetFullPath(item).TrimEnd(Path.DirectorySeparatorChar);
            string dir = Path.GetDirectoryName(full);
            // For example, "report.pdf" gives "report.zip" beside it, while a folder keeps its
            // full name, so "v1.2" gives "v1.2.zip".
            string stem = Directory.Exists(full) ? Path.GetFileName(full) : Path.GetFileNameWithoutExtension(full);
            // A name that is all extension, such as ".gitignore", has an empty stem and so keeps
            // its full name.
            if (string.IsNullOrEmpty(stem)) stem = Path.GetFileName(full);
            return UniqueZip(dir, stem);
        }

        /// <summary>
        /// Full is the disk path, and Name is the entry name with '/' separators and a trailing '/'
        /// for folders. Size stays 0 for folders.
        /// </summary>
        private sealed class Item
        {
            public string Full;
            public string Name;
            public bool Dir;
            public long Size;
            public DateTime Time;
        }
    }
}
