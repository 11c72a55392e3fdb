using System;
using System.Text;

namespace VelroMex.Engine
{
    internal enum NameMode { Auto, Utf8, Cp949 }

    // 이름이 어떻게 풀렸나
    internal enum NameKind { Ascii, Unicode, Utf8NoFlag, Cp949 }

    // 압축 항목의 이름: 글자표 풀기와 윈도우에서 쓸 수 있는 경로로 다듬기
    internal static class Names
    {
        private static Encoding cp949;
        public static Encoding Cp949
        {
            get
            {
                if (cp949 == null)
                {
                    // Code page 949 may be unavailable, in which case Encoding.Default is used.
                    try { cp949 = Encoding.GetEncoding(949); }
                    catch { cp949 = Encoding.Default; }   // 쓸 수 없으면 기본 글자표로 물러선다
                }
                return cp949;
            }
        }

        // 항목 이름 바이트를 글자로 푼다. 비트 11(UTF-8 표시)이 서 있으면 UTF-8, 모두 아스키이면 아스키.
        //   Auto — 어긋남 없이 UTF-8로 풀리면 UTF-8, 아니면 CP949
        //   Utf8 — UTF-8
        //   Cp949 — CP949
        public static string Decode(byte[] b, int index, int count, bool utf8Flag, NameMode mode, out NameKind kind)
        {
            // Order matters: the UTF-8 flag wins over the mode, and pure ASCII decodes the same
            // whatever the mode.
            if (utf8Flag)
            {
                kind = NameKind.Unicode;
                return Encoding.UTF8.GetString(b, index, count);
            }
            bool ascii = true;
            for (int i = index; i < index + count; i++)
                if (b[i] >= 0x80) { ascii = false; break; }
            if (ascii)
            {
                kind = NameKind.Ascii;
                return Encoding.ASCII.GetString(b, index, count);
            }
            if (mode == NameMode.Utf8)
            {
                kind = NameKind.Utf8NoFlag;                  // 표시 없이 적힌 UTF-8
                // Plain Encoding.UTF8 substitutes U+FFFD for invalid bytes instead of failing.
                return Encoding.UTF8.GetString(b, index, count);
            }
            if (mode == NameMode.Cp949)
            {
                kind = NameKind.Cp949;
                return Cp949.GetString(b, index, count);
            }
            try
            {
                // The strict decoder throws on any invalid sequence, which is what sends Auto on
                // to CP949.
                string s = StrictUtf8.GetString(b, index, count);
                kind = NameKind.Utf8NoFlag;                  // 비트 11이 안 선 UTF-8
                return s;
            }
            catch (DecoderFallbackException) { }
            kind = NameKind.Cp949;
            return Cp949.GetString(b, index, count);
        }

        /// <summary>
        /// No BOM, and throwOnInvalidBytes is true.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        // 이름의 한 마디를 윈도우에서 쓸 수 있는 꼴로 다듬는다(금지 글자·끝의 공백과 점·예약 이름).
        public static string SafePart(string part)
        {
            // Empty parts become "_", as do parts made only of spaces and dots, such as "..".
            if (string.IsNullOrEmpty(part)) return "_";
            var sb = new StringBuilder(part.Length);
            foreach (char c in part)
            {
                if (c < 0x20 || c == '<' || c == '>' || c == ':' || c == '"' || c == '|' || c == '?' || c == '*' || c == '\\' || c == '/')
                    sb.Append('_');
                else
                    sb.Append(c);
            }
            string t = sb.ToString().TrimEnd(' ', '.');       // 이름 끝의 공백·점
            if (t.Length == 0) t = "_";
            string u = t.ToUpperInvariant();
            // Device names are checked on the text before the first dot, ignoring case: "con.txt"
            // becomes "_con.txt".
            int cut = u.IndexOf('.');
            string stem = cut >= 0 ? u.Substring(0, cut) : u;
            switch (stem)
            {
                case "CON": case "PRN": case "AUX": case "NUL":
                case "COM1": case "LPT1": case "COM2": case "LPT2": case "COM3": case "LPT3": case "COM4": case "LPT4": case "COM5": case "LPT5":
                case "COM6": case "LPT6": case "COM7": case "LPT7": case "COM8": case "LPT8": case "COM9": case "LPT9":
                    t = "_" + t;
                    break;
            }
            return t;
        }

        // 항목의 이름 → 마디 배열(\\·/ 다 받는다)
        public static string[] SafeParts(string path)
        {
            string[] raw = (path ?? "").Replace('\\', '/').Split('/');
            var list = new System.Collections.Generic.List<string>(raw.Length);
            foreach (string p in raw)
            {
                if (p.Length == 0) continue;                  // 빈 마디는 버린다
                // Dot parts are dropped, not resolved: "a/../b" gives ["a", "b"] and "../x" gives
                // ["x"].
                if (p == "." || p == "..") continue;          // 위로 올라가는 마디는 버린다
                list.Add(SafePart(p));
            }
            return list.ToArray();
        }

        // 구분자를 /로 맞추고 앞의 ./와 양끝의 /를 떼어 낸다
        public static string Normalize(string path)
        {
            // "./a\b/" becomes "a/b". Repeated "./" prefixes are all removed, but "../" stays.
            string s = (path ?? "").Replace('\\', '/');
            while (s.StartsWith("./")) s = s.Substring(2);
            return s.Trim('/');
        }
    }
}
