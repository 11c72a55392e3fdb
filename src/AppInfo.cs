/*
 * Holds the app's identity constants, web addresses, embedded icon and logo resources, local data
 * and temp folder locations, and colour palette in one static class. Resource-backed members open
 * a fresh manifest stream on each call. FileIconPath maps an archive extension to an embedded
 * icon, mirrors it into DataDir\icons on disk, and returns that path or null. DataDir and TempDir
 * create their folder on every read, so callers can write into them right away.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Net.Http;

namespace VelroMex
{
    static class AppInfo
    {
        public const string Name = "VelroMex";
        public const string KoreanName = "Iz 집";
        public const string Version = "1.0.6.0";
        public const bool Store = false;
        public const string HomeUrl = "https://apps-home.example";
        // 전용 버전 파일
        public const string VersionUrl = "https://apps-home.example/velromex/version.json";
        // 구버전 폴백 (PDF 전용 파일, 전체 앱 포함 시대)
        public const string VersionUrlFallback = "https://apps-home.example/pdftojpg/version.json";

        // 0.5.24: 신고 전송은 공용 Worker 경유 — 운영자 이메일 비공개
        public const string ReportUrlDefault = "https://report-relay.example/report";

        public const string PageUrl    = HomeUrl + "/apps/velromex/";
        // 0.5.24: 사용 방법은 Iz집 공용 화면으로 안내 (집별 페이지 없음)
        public const string HowtoUrl   = HomeUrl + "/apps/velromex/#howto";
        // 0.5.24: 질문/답변은 Iz집 문의 화면 (이 앱 탭으로 시작)
        public const string QnaUrl     = HomeUrl + "/qna/?cat=velromex";

        public static string VersionText { get { return "V" + Version; } }
        // 0.5.24: 공개 베타 전환 — 에디션 표시를 "베타판"으로.
        public static string Edition { get { return "베타판"; } }

        // 테스트용: 환경변수 IZ_UPDATE_URL 로 업데이트 확인 주소를 바꾼다
        public static string UpdateUrl
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("IZ_UPDATE_URL");
                // The variable is read on every access, so changing it takes effect without a
                // restart; only an unset (null) value falls back to VersionUrl.
                return env ?? VersionUrl;
            }
        }

        public static string ExePath
        {
            // This is the file of the assembly that contains this class.
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        // ---- 아이콘 / 로고 : 리소스 ----
        static Stream Res(string name)
        {
            // Embedded resource names carry the "VelroMex." prefix; GetManifestResourceStream
            // returns null when no resource matches.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("VelroMex." + name);
        }
        /// <summary>
        /// Each read opens a new stream and builds a new Icon, which the caller owns; the stream is
        /// disposed once the Icon is constructed.
        /// </summary>
        public static Icon AppIcon { get { using (var s = Res("app.ico")) return new Icon(s); } }
        public static Icon SmallIcon { get { using (var s = Res("app.ico")) return new Icon(s, 16, 16); } }
        /// <summary>
        /// The size is passed as both width and height.
        /// </summary>
        public static Icon IconOf(int size) { using (var s = Res("app.ico")) return new Icon(s, size, size); }
        public static string FileIconName(string ext)                // file_7z / file_zip …
        {
            // The match ignores case, so ".TGZ" gives "file_gz"; any extension not listed,
            // including an empty one, gets "file_zip".
            switch (ext.ToLowerInvariant())
            {
                case ".7z":  return "file_7z";
                case ".rar": return "file_rar";
                case ".alz": return "file_alz";
                case ".egg": return "file_egg";
                case ".tar": return "file_tar";
                case ".gz": case ".tgz": return "file_gz";
                case ".bz2": case ".tbz": case ".tbz2": return "file_bz2";
                case ".xz": case ".txz": return "file_xz";
                default:     return "file_zip";
            }
        }
        public static string FileIconPath(string ext)
        {
            try
            {
                var baseName = FileIconName(ext);
                var dir = Path.Combine(DataDir, "icons");
                Directory.CreateDirectory(dir);
                // 실제 파일 이름은 _v2 — 이전 캐시와 섞이지 않게 한다.
                var path = Path.Combine(dir, baseName + "_v2.ico");
                // The embedded resource is read without the _v2 suffix, which only the on-disk
                // copy carries.
                using (var s = Res(baseName + ".ico"))
                {
                    // A missing resource returns null before anything is written.
                    if (s == null) return null;
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    var bytes = ms.ToArray();
                    // The file is rewritten only when it is absent or its bytes differ, so
                    // repeated calls leave an up-to-date copy untouched.
                    if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(bytes))
                        File.WriteAllBytes(path, bytes);
                }
                return path;
            }
            catch { return null; }
        }
        /// <summary>
        /// The decoded image is copied into a new Bitmap so that it stays usable after the stream
        /// and the source image are disposed.
        /// </summary>
        public static Image Logo  { get { using (var s = Res("logo.png")) using (var im = Image.FromStream(s)) return new Bitmap(im); } }

        // 로컬 데이터 폴더 (최근 목록 등)
        public static string DataDir
        {
            get
            {
                // IZ_DATA_DIR: 데이터 폴더 지정 환경변수(시험/자동진단용 — 0.3.3). 기본은 로컬 앱데이터.
                var env = Environment.GetEnvironmentVariable("IZ_DATA_DIR");
                // A set IZ_DATA_DIR is used as given; otherwise the folder is
                // LocalApplicationData\TalleTo\velromex.
                string dir = env
                    ?? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "TalleTo", "velromex");
                // CreateDirectory does nothing when the folder already exists; if creation fails,
                // the exception reaches the caller.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // 임시 보기 폴더
        public static string TempDir
        {
            get
            {
                // Every process uses the same fixed folder name under the system temp path.
                var dir = Path.Combine(Path.GetTempPath(), "VelroMex_view");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // 팔레트. 읽기 전용이라 값이 바뀌지 않습니다.
        public static readonly Color Accent     = Color.FromArgb(196, 86, 18);
        public static readonly Color AccentDark = Color.FromArgb(156, 68, 14);
        public static readonly Color Navy       = Color.FromArgb(31, 58, 104);
        public static readonly Color Ok         = Color.FromArgb(29, 122, 51);
        public static readonly Color Bad        = Color.FromArgb(179, 38, 30);
        public static readonly Color Dim        = Color.FromArgb(120, 120, 120);
        public static readonly Color Gray       = Color.FromArgb(160, 160, 160);
        public static readonly Color Back       = Color.FromArgb(243, 243, 243);
    }
}
