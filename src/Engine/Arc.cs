/*
 * Opens compressed files of several formats behind one abstract Arc type, which lists their
 * entries and extracts them. Arc.Open picks a subclass from the first volume's extension: ALZ, tar
 * under a gzip/bzip2/xz layer, a bare .bz2 or .xz file, and SharpCompress for everything else.
 * Each constructor fills Entries, keeping only the first of any paths that differ only in case,
 * and ends with FinishEntries, which adds parent folders the archive does not list. Extraction
 * maps library entries back to those ArcEntry objects and turns password failures into
 * PasswordException. SplitParts derives volume names from file-name patterns, and the last types
 * describe a zip compression job's input, progress and result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace VelroMex.Engine
{
    // 압축 파일 하나: 형식마다 다른 클래스가 항목을 읽고 푼다
    internal abstract class Arc : IDisposable
    {
        public string FilePath;                              // 연 파일(나눈 묶음이면 고른 조각)
        public string Format;
        public List<string> Parts = new List<string>();      // 묶음의 모든 조각, 첫 조각부터
        public List<ArcEntry> Entries = new List<ArcEntry>();
        public string NameFix;                               // 이름을 풀어 낸 글자표(CP949·UTF-8), 없으면 null

        /// <summary>
        /// Implementations pass each wanted file entry to write in archive order and dispose the
        /// stream as soon as write returns, so write must consume the stream before returning.
        /// </summary>
        public abstract void ExtractEach(Func<ArcEntry, bool> want, Action<ArcEntry, Stream> write, CancellationToken ct);
        /// <summary>
        /// Returns a stream the caller must dispose.
        /// </summary>
        public abstract Stream OpenEntry(ArcEntry a);
        public abstract void Dispose();

        // 형식에 맞는 클래스로 연다. 나눈 묶음은 첫 조각부터 읽는다.
        public static Arc Open(string path, string password, NameMode mode, OpenWatch watch)
        {
            // Maps whichever volume was chosen to the first one, so "a.7z.003" is opened as
            // "a.7z.001" while FilePath keeps the chosen name.
            string first = SplitParts.FirstPart(path);
            string low = first.ToLowerInvariant();
            if (low.EndsWith(".alz")) return new AlzArc(first, path, password, mode, watch);
            // Compound tar extensions are tested before the bare .bz2/.xz test below, otherwise
            // "x.tar.bz2" would be opened as a single compressed file.
            foreach (string ext in new[] { ".tar.gz", ".tgz", ".tar.bz2", ".tbz", ".tbz2", ".tar.xz", ".txz" })
                if (low.EndsWith(ext)) return new StreamArc(first, path, mode, watch);
            if (low.EndsWith(".bz2") || low.EndsWith(".xz")) return new SingleArc(first, path);
            // The fallback below applies only when a password was given, so an
            // InvalidDataException without a password still propagates.
            try { return new SharpArc(first, path, password, mode, watch); }
            catch (InvalidDataException) when (!string.IsNullOrEmpty(password))
            {
                // 틀린 AES 암호로는 SharpCompress가 ZIP을 알아보지 못한다 — 암호 없이 열어 두고 풀 때 다시 묻는다
                return new SharpArc(first, path, null, mode, watch);
            }
        }

        // 목록에 없는 상위 폴더를 폴더 항목으로 채운다 — 폴더째 고를 수 있게
        protected void FinishEntries()
        {
            // Seeded with every real path, so a folder the archive already lists is not added
            // twice, even if its letter case differs.
            var seen = new HashSet<string>(Entries.Select(e => e.Path), StringComparer.OrdinalIgnoreCase);
            var list = new List<ArcEntry>(Entries.Count);
            foreach (var e in Entries)
            {
                // Visits each '/' after position 0, so "a/b/c.txt" inserts "a" and then "a/b" just
                // before the file, and a leading slash yields no empty folder name.
                for (int i = e.Path.IndexOf('/'); i > 0; i = e.Path.IndexOf('/', i + 1))
                {
                    string dir = e.Path.Substring(0, i);
                    if (seen.Add(dir)) list.Add(new ArcEntry { Path = dir, IsDir = true });
                }
                list.Add(e);
            }
            // Entries is replaced, not edited, so any reference held to the old list stays as it
            // was.
            Entries = list;
        }

        // 암호가 없거나 틀려서 난 오류인가 (안쪽 예외까지 본다)
        protected static bool IsPasswordError(Exception ex)
        {
            // Walks the whole InnerException chain, because the library may wrap the password
            // error in another exception.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                // SharpCompress: CryptographicException("… no password specified", "The password did not match" …),
                // AES ZIP의 InvalidFormatException("bad password")
                if (e is PasswordException || e is CryptographicException) return true;
                if ((e.Message ?? "").IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // 항목 하나를 ExtractEach로 읽어 메모리에 담는다
        protected Stream ReadWhole(ArcEntry a)
        {
            // Buffers the entire entry in memory and rewinds it so the caller reads from the
            // start; the entry is matched by reference.
            var ms = new MemoryStream();
            ExtractEach(x => x == a, (x, s) => s.CopyTo(ms), CancellationToken.None);
            ms.Position = 0;
            return ms;
        }
    }

    /// <summary>
    /// ArcEntry does not override equality, so ReadWhole, AlzArc's map and SharpArc.OpenEntry find
    /// an entry by identity; callers must pass instances taken from Entries.
    /// </summary>
    internal sealed class ArcEntry
    {
        public string Path;                                  // / 로 나눈 경로, 폴더는 끝 / 없이
        public bool IsDir;
        public long Size;
        public long CompSize;
        public DateTime? Time;
        /// <summary>
        /// Only SharpArc and AlzArc fill this; StreamArc and SingleArc leave it false.
        /// </summary>
        public bool Encrypted;
    }

    // 암호가 필요하거나(Wrong = false) 틀렸다(Wrong = true)
    internal sealed class PasswordException : Exception
    {
        /// <summary>
        /// True when a password was supplied, so the caller can tell "wrong password" from
        /// "password needed".
        /// </summary>
        public readonly bool Wrong;
        public PasswordException(bool wrong)
            : base(wrong ? "암호가 틀렸습니다." : "암호가 필요합니다.")
        {
            Wrong = wrong;
        }
    }

    // 여는 동안 항목마다 불러 취소를 알아챈다
    internal sealed class OpenWatch
    {
        private readonly CancellationToken ct;
        public OpenWatch(CancellationToken ct) { this.ct = ct; }
        /// <summary>
        /// Throws OperationCanceledException, which the constructors pass through instead of
        /// wrapping it as a format error.
        /// </summary>
        public void Tick() { ct.ThrowIfCancellationRequested(); }
    }

    internal sealed class SharpArc : Arc
    {
        /// <summary>
        /// map serves random access by library entry object; byKey, keyed by lower-cased normalized
        /// path, matches the new entry objects that sequential readers produce.
        /// </summary>
        private readonly Dictionary<IArchiveEntry, ArcEntry> map = new Dictionary<IArchiveEntry, ArcEntry>();
        private readonly Dictionary<string, ArcEntry> byKey = new Dictionary<string, ArcEntry>();
        private IArchive arc;
        /// <summary>
        /// Set only for numbered volumes, which are read as one joined stream, and disposed
        /// together with the archive.
        /// </summary>
        private Stream concat;
        private readonly string password;
        private ReaderOptions readerOptions;

        public SharpArc(string first, string opened, string password, NameMode mode, OpenWatch watch = null)
        {
            FilePath = opened;
            this.password = password;
            // The decoder lambda updates this local while the library decodes names during
            // enumeration, so it is read only after the loop. CP949 outranks UTF-8-without-flag,
            // which outranks Ascii.
            NameKind worst = NameKind.Ascii;
            var enc = new ArchiveEncoding
            {
                CustomDecoder = (b, i, c, type) =>
                {
                    NameKind kind;
                    string s = Names.Decode(b, i, c, type == EncodingType.UTF8, mode, out kind);
                    // CP949 always overwrites; Utf8NoFlag is recorded only when CP949 has not been
                    // seen yet, so CP949 then Utf8NoFlag ends as CP949.
                    if (kind == NameKind.Cp949 || (kind == NameKind.Utf8NoFlag && worst != NameKind.Cp949)) worst = kind;
                    return s;
                }
            };
            // An empty password is passed as null.
            readerOptions = new ReaderOptions { Password = string.IsNullOrEmpty(password) ? null : password, ArchiveEncoding = enc, LookForHeader = false };
            try
            {
                Parts = SplitParts.All(first);
                // Numbered ".001" sets are read as one joined stream; other multi-volume sets are
                // handed to the library as a list of files.
                if (SplitParts.IsNumbered(first))
                {
                    concat = new ConcatStream(Parts, 0, 0);
                    arc = ArchiveFactory.OpenArchive(concat, readerOptions);
                }
                else if (Parts.Count > 1)
                {
                    var list = Parts.ToList();
                    // SplitParts.All puts the .zip last after its .z01… volumes; here it is moved
                    // to the front of the list given to the library.
                    if (first.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) { list.Remove(first); list.Insert(0, first); }
                    arc = ArchiveFactory.OpenArchive(list.Select(p => new FileInfo(p)).ToList(), readerOptions);
                }
                else arc = ArchiveFactory.OpenArchive(first, readerOptions);
                Format = FormatName(arc.Type, first);
                foreach (var e in arc.Entries)
                {
                    watch?.Tick();
                    string p = Names.Normalize(e.Key ?? "");
                    // Entries with empty names are dropped, except a gzip's single member, which
                    // is named from the file name.
                    if (p.Length == 0)
                    {
                        if (arc.Type != ArchiveType.GZip) continue;
                        p = GzInnerName(first);
                    }
                    var a = new ArcEntry { Path = p, IsDir = e.IsDirectory, Size = e.Size, CompSize = e.CompressedSize, Time = e.LastModifiedTime, Encrypted = e.IsEncrypted };
                    // When two paths differ only in case, the first wins; the later one gets no
                    // map or Entries slot.
                    if (byKey.ContainsKey(p.ToLowerInvariant())) continue;
                    byKey[p.ToLowerInvariant()] = a;
                    map[e] = a;
                    Entries.Add(a);
                }
            }
            catch (Exception ex)
            {
                // Releases whatever was already opened, because a failing constructor never hands
                // the object to a caller.
                Dispose();
                if (ex is PasswordException || ex is OperationCanceledException) throw;
                // The Wrong flag is true exactly when a non-empty password was supplied.
                if (IsPasswordError(ex)) throw new PasswordException(!string.IsNullOrEmpty(password));
                throw new InvalidDataException("압축 파일을 열 수 없습니다. 지원하지 않는 형식이거나 손상되었습니다.", ex);
            }
            // NameFix reports the strongest encoding seen: "CP949" beats "UTF-8", and it stays
            // null when all names were plain.
            if (worst == NameKind.Cp949) NameFix = "CP949";
            else if (worst == NameKind.Utf8NoFlag) NameFix = "UTF-8";
            FinishEntries();
        }

        private static string GzInnerName(string path)
        {
            // Example: "x.tgz" gives "x.tar", "x.gz" gives "x", and any other name gets ".out"
            // appended.
            string n = Path.GetFileName(path);
            if (n.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase)) return n.Substring(0, n.Length - 4) + ".tar";
            if (n.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) return n.Substring(0, n.Length - 3);
            return n + ".out";
        }

        private static string FormatName(ArchiveType t, string path)
        {
            switch (t)
            {
                case ArchiveType.Zip: return "ZIP";
                case ArchiveType.SevenZip: return "7Z";
                case ArchiveType.Rar: return "RAR";
                // The Tar type is refined by the file extension into the compound names StreamArc
                // also uses.
                case ArchiveType.Tar:
                    string p = path.ToLowerInvariant();
                    if (p.EndsWith(".gz") || p.EndsWith(".tgz")) return "TAR.GZ";
                    if (p.EndsWith(".bz2") || p.EndsWith(".tbz2") || p.EndsWith(".tbz")) return "TAR.BZ2";
                    if (p.EndsWith(".xz") || p.EndsWith(".txz")) return "TAR.XZ";
                    return "TAR";
                case ArchiveType.GZip: return "GZ";
                default: return t.ToString().ToUpperInvariant();
            }
        }

        public override void ExtractEach(Func<ArcEntry, bool> want, Action<ArcEntry, Stream> write, CancellationToken ct)
        {
            ArcEntry failed = null;
            try
            {
                // 7z and solid RAR are read in one forward pass, because in a solid archive each
                // entry's data depends on the entries before it.
                if (arc.Type == ArchiveType.SevenZip || (arc.Type == ArchiveType.Rar && arc.IsSolid))
                {
                    using (var reader = arc.ExtractAllEntries())
                    {
                        while (reader.MoveToNextEntry())
                        {
                            ct.ThrowIfCancellationRequested();
                            var a = Find(reader.Entry);
                            if (a == null || a.IsDir || !want(a)) continue;
                            // Remembers the entry being written, so an error can be blamed on that
                            // entry's encryption in the handler below.
                            failed = a;
                            using (var s = reader.OpenEntryStream()) write(a, s);
                            failed = null;
                        }
                    }
                    return;
                }
                // Random-access path: entries are opened one by one through map.
                ArcEntry retry = null;
                foreach (var e in arc.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    ArcEntry a;
                    if (!map.TryGetValue(e, out a) || a.IsDir || !want(a)) continue;
                    failed = a;
                    try
                    {
                        using (var s = e.OpenEntryStream()) write(a, s);
                    }
                    catch (Exception ex) when (arc.Type == ArchiveType.Zip && Parts.Count == 1 && IsAesAuthError(ex))
                    {
                        retry = a;
                        break;
                    }
                    failed = null;
                }
                // The filter is widened so the entry that failed is always rewritten, even if want
                // would now reject it.
                if (retry != null) ExtractZipStreaming(a => a == retry || want(a), write, ct, ref failed);
            }
            catch (OperationCanceledException) { throw; }
            catch (PasswordException) { throw; }
            catch (Exception ex)
            {
                // A non-IO error while an encrypted entry is being written is treated as a
                // password problem; IO and access errors, such as those from the write callback,
                // are rethrown unchanged.
                if (IsPasswordError(ex) || (failed != null && failed.Encrypted && !(ex is IOException) && !(ex is UnauthorizedAccessException)))
                    throw new PasswordException(!string.IsNullOrEmpty(password));
                throw;
            }
        }

        /// <summary>
        /// Walks the inner exceptions for a message containing "authentication" in any case.
        /// </summary>
        private static bool IsAesAuthError(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
                if ((e.Message ?? "").IndexOf("authentication", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private void ExtractZipStreaming(Func<ArcEntry, bool> want, Action<ArcEntry, Stream> write, CancellationToken ct, ref ArcEntry cur)
        {
            // Only Parts[0] is read; the caller starts this path only for single-volume ZIPs.
            using (var fs = new FileStream(Parts[0], FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            using (var reader = ReaderFactory.OpenReader(fs, readerOptions))
            {
                while (reader.MoveToNextEntry())
                {
                    ct.ThrowIfCancellationRequested();
                    var a = Find(reader.Entry);
                    if (a == null || a.IsDir || !want(a)) continue;
                    // cur is the caller's failed variable, so ExtractEach's handler still sees the
                    // current entry if this pass throws.
                    cur = a;
                    using (var s = reader.OpenEntryStream()) write(a, s);
                    cur = null;
                }
            }
        }

        /// <summary>
        /// Uses the constructor's normalization and gzip naming, so a reader's entry resolves to
        /// the listed ArcEntry; names not listed give null.
        /// </summary>
        private ArcEntry Find(IEntry e)
        {
            string p = Names.Normalize(e.Key ?? "");
            if (p.Length == 0 && arc.Type == ArchiveType.GZip) p = GzInnerName(FilePath);
            ArcEntry a;
            return byKey.TryGetValue(p.ToLowerInvariant(), out a) ? a : null;
        }

        public override Stream OpenEntry(ArcEntry a)
        {
            // 암호 걸린 항목은 ExtractEach로 읽는다: 읽는 중에야 드러나는 틀린 암호도 PasswordException이 되고,
            // SharpCompress가 AES 인증에서 실패하는 ZIP 항목은 스트림으로 다시 읽힌다
            if (a.Encrypted) return ReadWhole(a);
            // Linear search for the library entry owning this ArcEntry; synthesized folders and
            // foreign entries end in FileNotFoundException.
            foreach (var kv in map)
                if (kv.Value == a)
                    try { return kv.Key.OpenEntryStream(); }
                    catch (Exception ex) when (!(ex is PasswordException) && IsPasswordError(ex)) { throw new PasswordException(!string.IsNullOrEmpty(password)); }
            throw new FileNotFoundException(a.Path);
        }

        public override void Dispose()
        {
            // Errors on disposal are swallowed, and the fields are nulled so a second Dispose does
            // nothing.
            try { arc?.Dispose(); } catch { }
            try { concat?.Dispose(); } catch { }
            arc = null;
            concat = null;
        }
    }

    internal sealed class AlzArc : Arc
    {
        /// <summary>
        /// One stream spanning all ALZ volumes, shared by listing and every later read.
        /// </summary>
        private readonly ConcatStream vol;
        private readonly string password;
        /// <summary>
        /// Keyed by ArcEntry reference; folders added by FinishEntries are not in it.
        /// </summary>
        private readonly Dictionary<ArcEntry, AlzEntry> map = new Dictionary<ArcEntry, AlzEntry>();

        public AlzArc(string first, string opened, string password, NameMode mode, OpenWatch watch = null)
        {
            FilePath = opened;
            this.password = password;
            Format = "ALZ";
            Parts = Alz.Parts(first);
            vol = new ConcatStream(Parts, 8, 16);
            try
            {
                // Tick is passed as a callback only when a watch was given.
                var list = Alz.Read(vol, mode, watch == null ? (Action)null : watch.Tick);
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in list)
                {
                    // Empty names are skipped, and repeated names keep only their first entry,
                    // compared without regard to case.
                    if (e.Name.Length == 0) continue;
                    if (!seen.Add(e.Name)) continue;
                    var a = new ArcEntry { Path = e.Name, IsDir = e.IsDir, Size = e.Size, CompSize = e.CompSize, Time = e.Time, Encrypted = e.Encrypted };
                    map[a] = e;
                    Entries.Add(a);
                    // The first CP949 name sets NameFix; later names cannot change it.
                    if (e.Kind == NameKind.Cp949 && NameFix == null) NameFix = "CP949";
                }
            }
            catch { vol.Dispose(); throw; }
            FinishEntries();
        }

        public override void ExtractEach(Func<ArcEntry, bool> want, Action<ArcEntry, Stream> write, CancellationToken ct)
        {
            // Walks Entries, which includes synthesized folders; they are not in map and are
            // skipped.
            foreach (var a in Entries)
            {
                ct.ThrowIfCancellationRequested();
                AlzEntry e;
                if (a.IsDir || !map.TryGetValue(a, out e) || !want(a)) continue;
                // Each entry is opened from the shared volume stream with the stored password.
                using (var s = Alz.Open(vol, e, password))
                    write(a, s);
            }
        }

        /// <summary>
        /// Dictionary indexing throws KeyNotFoundException for a synthesized folder.
        /// </summary>
        public override Stream OpenEntry(ArcEntry a) { return Alz.Open(vol, map[a], password); }
        public override void Dispose() { vol.Dispose(); }
    }

    internal sealed class StreamArc : Arc
    {
        /// <summary>
        /// LeaveStreamOpen keeps the decompression stream alive after the listing reader is
        /// disposed, so it can still be drained below.
        /// </summary>
        private readonly ReaderOptions opt;
        private readonly Dictionary<string, ArcEntry> byKey = new Dictionary<string, ArcEntry>();

        public StreamArc(string first, string opened, NameMode mode, OpenWatch watch = null)
        {
            FilePath = opened;
            Parts = new List<string> { first };
            NameKind worst = NameKind.Ascii;
            var enc = new ArchiveEncoding
            {
                CustomDecoder = (b, i, c, type) =>
                {
                    NameKind kind;
                    string s = Names.Decode(b, i, c, type == EncodingType.UTF8, mode, out kind);
                    // Only CP949 is recorded here; no UTF-8 fix is reported for tar names.
                    if (kind == NameKind.Cp949) worst = kind;
                    return s;
                }
            };
            opt = new ReaderOptions { ArchiveEncoding = enc, LookForHeader = false, LeaveStreamOpen = true };
            string low = first.ToLowerInvariant();
            // Anything not bzip2 or xz, that is .tar.gz and .tgz, counts as gzip.
            Format = low.EndsWith(".bz2") || low.EndsWith(".tbz") || low.EndsWith(".tbz2") ? "TAR.BZ2"
                   : low.EndsWith(".xz") || low.EndsWith(".txz") ? "TAR.XZ" : "TAR.GZ";
            try
            {
                // The decompression layer is applied explicitly for listing, and the reader then
                // sees a plain tar stream.
                using (var fs = new FileStream(first, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                using (var unpacked = Unpack(fs))
                {
                    using (var reader = ReaderFactory.OpenReader(unpacked, opt))
                        while (reader.MoveToNextEntry())
                        {
                            watch?.Tick();
                            var e = reader.Entry;
                            string p = Names.Normalize(e.Key ?? "");
                            // Empty names and case-insensitive duplicates are skipped; the first
                            // occurrence wins.
                            if (p.Length == 0 || byKey.ContainsKey(p.ToLowerInvariant())) continue;
                            var a = new ArcEntry { Path = p, IsDir = e.IsDirectory, Size = e.Size, CompSize = e.CompressedSize, Time = e.LastModifiedTime };
                            byKey[p.ToLowerInvariant()] = a;
                            Entries.Add(a);
                        }
                    // 잘린 파일에서는 목록이 말없이 짧아진다 — 압축 층을 끝까지 풀어 잘림을 드러낸다(gzip 끝 검사는 닫을 때)
                    unpacked.CopyTo(Stream.Null);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("압축 파일을 열 수 없습니다. 지원하지 않는 형식이거나 손상되었습니다.", ex); }
            // A listing with no entries counts as an unreadable file, not as an empty archive.
            if (Entries.Count == 0)
                throw new InvalidDataException("압축 파일을 열 수 없습니다. 지원하지 않는 형식이거나 손상되었습니다.");
            if (worst == NameKind.Cp949) NameFix = "CP949";
            FinishEntries();
        }

        // 압축 층만 푸는 스트림: Format에 따라 bzip2, xz, 나머지는 gzip
        private Stream Unpack(Stream fs)
        {
            if (Format == "TAR.BZ2")
                return SharpCompress.Compressors.BZip2.BZip2Stream.Create(fs, SharpCompress.Compressors.CompressionMode.Decompress, true, true);
            if (Format == "TAR.XZ") return new SharpCompress.Compressors.Xz.XZStream(fs);
            return new SharpCompress.Compressors.Deflate.GZipStream(fs, SharpCompress.Compressors.CompressionMode.Decompress);
        }

        /// <summary>
        /// Every call reopens the file and reads it from the start, so each OpenEntry through
        /// ReadWhole costs a full pass.
        /// </summary>
        public override void ExtractEach(Func<ArcEntry, bool> want, Action<ArcEntry, Stream> write, CancellationToken ct)
        {
            using (var fs = new FileStream(Parts[0], FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            using (var reader = ReaderFactory.OpenReader(fs, opt))
                while (reader.MoveToNextEntry())
                {
                    ct.ThrowIfCancellationRequested();
                    // Matches the entry by the same lower-cased normalized key used at listing;
                    // unknown names are skipped.
                    string p = Names.Normalize(reader.Entry.Key ?? "").ToLowerInvariant();
                    ArcEntry a;
                    if (!byKey.TryGetValue(p, out a) || a.IsDir || !want(a)) continue;
                    using (var s = reader.OpenEntryStream()) write(a, s);
                }
        }

        public override Stream OpenEntry(ArcEntry a) { return ReadWhole(a); }

        /// <summary>
        /// Holds no open handle; each read opens its own file stream.
        /// </summary>
        public override void Dispose() { }
    }

    internal sealed class SingleArc : Arc
    {
        /// <summary>
        /// Exposes a single compressed file as an archive with one entry named after the file minus
        /// its extension.
        /// </summary>
        public SingleArc(string first, string opened)
        {
            FilePath = opened;
            Parts = new List<string> { first };
            string name = Path.GetFileName(first);
            bool bz = name.EndsWith(".bz2", StringComparison.OrdinalIgnoreCase);
            Format = bz ? "BZ2" : "XZ";
            using (var fs = File.OpenRead(first))
            {
                // Checks the stream signature up front, so a file with the wrong content fails at
                // open instead of at extraction.
                bool ok = bz ? SharpCompress.Compressors.BZip2.BZip2Stream.IsBZip2(fs)
                             : SharpCompress.Compressors.Xz.XZStream.IsXZStream(fs);
                if (!ok) throw new InvalidDataException("압축 파일을 열 수 없습니다. 지원하지 않는 형식이거나 손상되었습니다.");
            }
            // Example: "log.txt.bz2" gives "log.txt"; a file named just ".xz" leaves an empty name
            // and becomes ".xz.out".
            string inner = name.Substring(0, name.Length - (bz ? 4 : 3));
            if (inner.Length == 0) inner = name + ".out";
            Entries.Add(new ArcEntry
            {
                Path = inner,
                Size = 0,
                CompSize = new FileInfo(first).Length,
                Time = File.GetLastWriteTime(first)
            });
            // The inner name has no '/', so FinishEntries adds nothing and Entries holds exactly
            // one entry.
            FinishEntries();
        }

        private Stream Open()
        {
            var fs = new FileStream(Parts[0], FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            return Format == "BZ2" ? SharpCompress.Compressors.BZip2.BZip2Stream.Create(fs, SharpCompress.Compressors.CompressionMode.Decompress, true, false, false)
                                   : new SharpCompress.Compressors.Xz.XZStream(fs);
        }

        public override void ExtractEach(Func<ArcEntry, bool> want, Action<ArcEntry, Stream> write, CancellationToken ct)
        {
            // The single entry is always at index 0.
            var e = Entries[0];
            if (!want(e)) return;
            using (var s = Open()) write(e, s);
        }

        /// <summary>
        /// The argument is ignored, because there is only one entry.
        /// </summary>
        public override Stream OpenEntry(ArcEntry a) { return Open(); }
        public override void Dispose() { }
    }

    internal static class SplitParts
    {
        /// <summary>
        /// Any name ending in a dot and three digits, e.g. "a.7z.002".
        /// </summary>
        private static readonly Regex Numbered =
            new Regex(@"^(.*)\.(\d{3})$");
        private static readonly Regex RarPart =
            new Regex(@"^(.*)\.part(\d+)\.rar$",
                RegexOptions.IgnoreCase);
        private static readonly Regex ZipPart =
            new Regex(@"^(.*)\.z(\d\d)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// A letter and two digits, e.g. "a.b01"; ".z01" also matches, so FirstPart excludes it
        /// explicitly.
        /// </summary>
        private static readonly Regex AlzPart =
            new Regex(@"^(.*)\.([a-z])(\d\d)$", RegexOptions.IgnoreCase);

        public static bool IsNumbered(string path) { return Numbered.IsMatch(path); }

        public static string FirstPart(string path)
        {
            // Example: "movie.7z.004" gives "movie.7z.001", without checking that it exists.
            var m = Numbered.Match(path);
            if (m.Success) return m.Groups[1].Value + ".001";
            m = RarPart.Match(path);
            if (m.Success)
            {
                // Keeps the zero padding: "x.part03.rar" gives "x.part01.rar", or the given path
                // if that file is missing.
                int width = m.Groups[2].Value.Length;
                var first = m.Groups[1].Value + ".part" + 1.ToString(new string('0', width)) + ".rar";
                return File.Exists(first) ? first : path;
            }
            m = ZipPart.Match(path);
            // "data.z02" maps to "data.zip" only when that file exists.
            if (m.Success && File.Exists(m.Groups[1].Value + ".zip")) return m.Groups[1].Value + ".zip";
            m = AlzPart.Match(path);
            if (m.Success && !path.EndsWith(".z01", StringComparison.OrdinalIgnoreCase)
                && File.Exists(m.Groups[1].Value + ".alz")) return m.Groups[1].Value + ".alz";
            return path;
        }

        public static List<string> All(string first)
        {
            var list = new List<string>();
            var m = Numbered.Match(first);
            if (m.Success)
            {
                // Collects ".001", ".002"… up to the first missing number, at most 999 volumes.
                for (int i = 1; i < 1000; i++)
                {
                    string p = m.Groups[1].Value + "." + i.ToString("000");
                    if (!File.Exists(p)) break;
                    list.Add(p);
                }
                return list;
            }
            m = RarPart.Match(first);
            if (m.Success)
            {
                int width = m.Groups[2].Value.Length;
                // Uses the same digit width as the matched name, so "part01" and "part1" sets are
                // each found.
                for (int i = 1; i < 1000; i++)
                {
                    string p = m.Groups[1].Value + ".part" + i.ToString(new string('0', width)) + ".rar";
                    if (!File.Exists(p)) break;
                    list.Add(p);
                }
                return list;
            }
            // ZIP volumes come first as ".z01"… until a gap, and the .zip itself is added last.
            if (first.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                string stem = first.Substring(0, first.Length - 4);
                for (int i = 1; i < 100; i++)
                {
                    string p = stem + ".z" + i.ToString("00");
                    if (!File.Exists(p)) break;
                    list.Add(p);
                }
                list.Add(first);
                return list;
            }
            // Older RAR sets: the .rar first, then ".r00", ".r01"… until a gap.
            if (first.EndsWith(".rar", StringComparison.OrdinalIgnoreCase))
            {
                list.Add(first);
                string stem = first.Substring(0, first.Length - 4);
                for (int i = 0; i < 100; i++)
                {
                    string p = stem + ".r" + i.ToString("00");
                    if (!File.Exists(p)) break;
                    list.Add(p);
                }
                return list;
            }
            // Any other name is a single-volume archive.
            list.Add(first);
            return list;
        }

        /// <summary>다른 이름의 이전·다음 볼륨을 같은 묶음으로 찾을 때 쓰는 "파일명 그대로에서 확장자를 뗀 이름" (예 a.001→a, a.part2.rar→a, data.z01→data).</summary>
        public static string Stem(string path)
        {
            string name = Path.GetFileName(path);
            var m = Numbered.Match(name);
            // The numbered suffix is removed first, so "a.7z.001" becomes "a.7z" and then "a".
            if (m.Success) name = m.Groups[1].Value;
            m = RarPart.Match(name);
            if (m.Success) return m.Groups[1].Value;
            string low = name.ToLowerInvariant();
            foreach (string ext in new[] { ".tar.gz", ".tar.bz2", ".tar.xz", ".tgz", ".tbz2", ".tbz", ".txz", ".zip", ".7z", ".rar", ".alz", ".tar", ".gz", ".bz2", ".xz" })
                if (low.EndsWith(ext) && name.Length > ext.Length) return name.Substring(0, name.Length - ext.Length);
            int dot = name.LastIndexOf('.');
            // Falls back to the last dot; dot > 0 keeps names like ".hidden" whole.
            return dot > 0 ? name.Substring(0, dot) : name;
        }
    }

    internal enum ZipLevel { Fast, Normal, Small }

    // 기본값(0)이 AES-256
    internal enum PwMethod { Aes256 = 0, ZipCrypto = 1 }

    /// <summary>압축 작업(공용 엔진) 입력.</summary>
    internal sealed class CompressJob
    {
        public List<string> Items = new List<string>();
        /// <summary>생성할 .zip 전체 경로.</summary>
        public string ZipPath;
        /// <summary>null/빈 문자열이면 암호 없이 만든다.</summary>
        public string Password;
        /// <summary>암호화 방식.</summary>
        public PwMethod Method;
        /// <summary>압축 수준. 기본은 보통.</summary>
        public ZipLevel Level = ZipLevel.Normal;
        /// <summary>파일 단위 진행 보고. null이면 생략.</summary>
        public Action<CompressProgress> Progress;
        /// <summary>
        /// Left unset, it is CancellationToken.None and never cancels.
        /// </summary>
        public CancellationToken Cancel;
    }

    /// <summary>진행 상황.</summary>
    internal sealed class CompressProgress
    {
        public long DoneBytes;
        public long TotalBytes;
        public int DoneFiles;
        public int TotalFiles;
        public string Current = "";
    }

    /// <summary>압축 결과. Ok == !Cancelled &amp;&amp; Errors.Count == 0.</summary>
    internal sealed class CompressResult
    {
        public string ZipPath;
        public int Files;
        public long Bytes;
        public bool Cancelled;
        public List<string> Errors = new List<string>();
        public bool Ok { get { return !Cancelled && Errors.Count == 0; } }
    }
}
