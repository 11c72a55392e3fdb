using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Encryption;

namespace VelroMex.Engine
{
    // ALZ 항목 하나
    internal sealed class AlzEntry
    {
        public string Name;                                  // / 로 나눈 경로, 폴더는 끝 / 없이
        public bool IsDir;
        public long Size;
        public long CompSize;                                // 암호 머리 12바이트는 빼고
        public DateTime? Time;
        public bool Encrypted;
        public NameKind Kind;
        public long DataPos;                                 // 이은 스트림에서 (암호 머리부터) 데이터가 시작하는 곳
        public int Method;                                   // 0 저장, 1 ALZ bzip2, 2 deflate
        public uint Crc;
    }

    // ALZ 읽기: 앞에서부터 항목 머리를 차례로 걷는다 (목차가 없다)
    internal static class Alz
    {
        private const uint SigAlz = 0x015A4C41, SigEntry = 0x015A4C42, SigEnd = 0x015A4C43;   // "ALZ\1" "BLZ\1" "CLZ\1"

        // 묶음의 조각: .alz, .a00 … .a99, .b00 … (있는 데까지)
        public static List<string> Parts(string first)
        {
            var list = new List<string> { first };
            string stem = first.Substring(0, first.Length - 4);
            for (int i = 0; i < 26 * 100; i++)
            {
                string p = stem + "." + (char)('a' + i / 100) + (i % 100).ToString("00");
                if (!File.Exists(p)) break;
                list.Add(p);
            }
            return list;
        }

        public static List<AlzEntry> Read(Stream vol, NameMode mode, Action tick)
        {
            var list = new List<AlzEntry>();
            var h = new byte[22];
            vol.Position = 0;
            if (!Fill(vol, h, 8) || U32(h, 0) != SigAlz) throw Bad();
            while (true)
            {
                if (!Fill(vol, h, 4)) throw Bad();
                uint sig = U32(h, 0);
                if (sig == SigEnd) return list;
                if (sig != SigEntry) throw Bad();
                if (tick != null) tick();
                if (!Fill(vol, h, 9)) throw Bad();
                int nameLen = h[0] | h[1] << 8;
                int w = h[7] >> 4;                            // 크기 칸의 바이트 수
                if (w != 0 && w != 1 && w != 2 && w != 4 && w != 8) throw Bad();
                var e = new AlzEntry { IsDir = (h[2] & 0x10) != 0, Time = DosTime(U32(h, 3)), Encrypted = (h[7] & 1) != 0 };
                if (w > 0)
                {
                    if (!Fill(vol, h, 6 + 2 * w)) throw Bad();
                    e.Method = h[0];
                    e.Crc = U32(h, 2);
                    e.CompSize = Num(h, 6, w);
                    e.Size = Num(h, 6 + w, w);
                }
                var nb = new byte[nameLen];
                if (!Fill(vol, nb, nameLen)) throw Bad();
                NameKind kind;
                e.Name = Names.Decode(nb, 0, nameLen, false, mode, out kind).Replace('\\', '/').TrimEnd('/');
                e.Kind = kind;
                e.DataPos = vol.Position;
                long next = e.DataPos + (e.Encrypted ? 12 : 0) + e.CompSize;
                if (e.CompSize < 0 || next > vol.Length) throw Bad();
                vol.Position = next;
                list.Add(e);
            }
        }

        // 항목의 내용. 다 읽으면 CRC를 맞춰 본다.
        public static Stream Open(Stream vol, AlzEntry e, string password)
        {
            ICryptoTransform key = null;
            if (e.Encrypted)
            {
                if (string.IsNullOrEmpty(password)) throw new PasswordException(false);
                key = new PkzipClassicManaged().CreateDecryptor(PkzipClassic.GenerateKeys(Names.Cp949.GetBytes(password)), null);
            }
            Stream s = new Window(vol, e.DataPos, (e.Encrypted ? 12 : 0) + e.CompSize, key);
            if (e.Encrypted)
            {
                var head = new byte[12];
                if (!Fill(s, head, 12)) throw Bad();
                // 암호 머리의 마지막 바이트는 CRC의 맨 윗 바이트여야 한다
                if (head[11] != (byte)(e.Crc >> 24)) throw new PasswordException(true);
            }
            switch (e.Method)
            {
                case 0: break;
                case 1: s = new Bzip2(s); break;
                case 2: s = new DeflateStream(s, CompressionMode.Decompress); break;
                default: throw new NotSupportedException();
            }
            return new CrcCheck(s, e.Crc, e.Size);
        }

        private static Exception Bad()
        {
            return new InvalidDataException("압축 파일을 열 수 없습니다. 지원하지 않는 형식이거나 손상되었습니다.");
        }

        private static bool Fill(Stream s, byte[] b, int n)
        {
            int got = 0, k;
            while (got < n && (k = s.Read(b, got, n - got)) > 0) got += k;
            return got == n;
        }

        private static uint U32(byte[] b, int i) { return (uint)(b[i] | b[i + 1] << 8 | b[i + 2] << 16 | b[i + 3] << 24); }

        private static long Num(byte[] b, int i, int w)
        {
            long v = 0;
            for (int k = w - 1; k >= 0; k--) v = v << 8 | b[i + k];
            return v;
        }

        private static DateTime? DosTime(uint v)
        {
            try { return new DateTime(1980 + (int)(v >> 25), (int)(v >> 21 & 15), (int)(v >> 16 & 31), (int)(v >> 11 & 31), (int)(v >> 5 & 63), (int)(v & 31) * 2); }
            catch (ArgumentException) { return null; }
        }

        // 앞으로만 읽는 스트림의 공통 부분
        private abstract class ReadOnlyStream : Stream
        {
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        // 이은 스트림의 한 구간만 읽는다. key가 있으면 ZipCrypto를 풀며 읽는다.
        private sealed class Window : ReadOnlyStream
        {
            private readonly Stream vol;
            private readonly ICryptoTransform key;
            private long pos, end;

            public Window(Stream vol, long start, long length, ICryptoTransform key)
            {
                this.vol = vol; this.key = key; pos = start; end = start + length;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                vol.Position = pos;
                int n = vol.Read(buffer, offset, (int)Math.Min(count, end - pos));
                pos += n;
                if (key != null && n > 0) key.TransformBlock(buffer, offset, n, buffer, offset);
                return n;
            }
        }

        // 끝까지 읽으면 크기와 CRC-32를 맞춰 본다
        private sealed class CrcCheck : ReadOnlyStream
        {
            private readonly Stream src;
            private readonly uint crc;
            private readonly long size;
            private readonly Crc32 sum = new Crc32();
            private long done;

            public CrcCheck(Stream src, uint crc, long size) { this.src = src; this.crc = crc; this.size = size; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = src.Read(buffer, offset, count);
                sum.Update(new ArraySegment<byte>(buffer, offset, n));
                done += n;
                if ((n == 0 && count > 0 || done > size) && ((uint)sum.Value != crc || done != size))
                    throw new InvalidDataException("CRC가 맞지 않습니다.");
                return n;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) src.Dispose();
                base.Dispose(disposing);
            }
        }

        // ALZ의 bzip2: 머리 "BZh9"가 없고, 블록은 "DLZ\1"로 시작해 블록 CRC 없이 origPtr가 오며, "DLZ\2"로 끝난다.
        // 블록 크기는 늘 900k.
        private sealed class Bzip2 : ReadOnlyStream
        {
            private const int MaxBlock = 900000;
            private readonly Stream src;
            private readonly byte[] inBuf = new byte[4096];
            private int inLen, inPos;
            private ulong bits;
            private int nBits;
            private readonly byte[] ll = new byte[MaxBlock];
            private readonly int[] tt = new int[MaxBlock];
            private byte[] outBuf = new byte[MaxBlock];
            private int outLen, outPos;
            private bool end;

            public Bzip2(Stream src) { this.src = src; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                while (outPos == outLen)
                {
                    if (end || !NextBlock()) { end = true; return 0; }
                }
                int n = Math.Min(count, outLen - outPos);
                Buffer.BlockCopy(outBuf, outPos, buffer, offset, n);
                outPos += n;
                return n;
            }

            private int Bits(int n)
            {
                while (nBits < n)
                {
                    if (inPos == inLen)
                    {
                        inLen = src.Read(inBuf, 0, inBuf.Length);
                        inPos = 0;
                        if (inLen <= 0) throw Damaged();
                    }
                    bits = bits << 8 | inBuf[inPos++];
                    nBits += 8;
                }
                nBits -= n;
                return (int)(bits >> nBits & ((1UL << n) - 1));
            }

            private static Exception Damaged() { return new InvalidDataException("bzip2 데이터가 손상되었습니다."); }

            private bool NextBlock()
            {
                int magic = Bits(16) << 16 | Bits(16);
                if (magic == 0x444C5A02) return false;       // "DLZ\2" 끝
                if (magic != 0x444C5A01) throw Damaged();    // "DLZ\1" 블록
                int origPtr = Bits(24);

                // 쓰인 바이트 표
                var seqToUnseq = new byte[256];
                int nInUse = 0;
                int used = Bits(16);
                for (int i = 0; i < 16; i++)
                    if ((used & 0x8000 >> i) != 0)
                        for (int j = 0; j < 16; j++)
                            if (Bits(1) == 1) seqToUnseq[nInUse++] = (byte)(i * 16 + j);
                if (nInUse == 0) throw Damaged();
                int alphaSize = nInUse + 2;

                // 허프만 표 고르개 (MTF로 적힘)
                int nGroups = Bits(3), nSelectors = Bits(15);
                if (nGroups < 2 || nGroups > 6 || nSelectors < 1) throw Damaged();
                var order = new byte[nGroups];
                for (int i = 0; i < nGroups; i++) order[i] = (byte)i;
                var selectors = new byte[nSelectors];
                for (int i = 0; i < nSelectors; i++)
                {
                    int j = 0;
                    while (Bits(1) == 1) if (++j >= nGroups) throw Damaged();
                    byte v = order[j];
                    for (; j > 0; j--) order[j] = order[j - 1];
                    selectors[i] = order[0] = v;
                }

                // 표마다 부호 길이 → 정준 허프만 (길이순, 같은 길이는 기호순)
                var counts = new int[nGroups][];
                var symbols = new int[nGroups][];
                for (int t = 0; t < nGroups; t++)
                {
                    var len = new int[alphaSize];
                    int cur = Bits(5);
                    for (int i = 0; i < alphaSize; i++)
                    {
                        while (true)
                        {
                            if (cur < 1 || cur > 20) throw Damaged();
                            if (Bits(1) == 0) break;
                            cur += Bits(1) == 0 ? 1 : -1;
                        }
                        len[i] = cur;
                    }
                    counts[t] = new int[21];
                    symbols[t] = new int[alphaSize];
                    foreach (int l in len) counts[t][l]++;
                    int k = 0;
                    for (int l = 1; l <= 20; l++)
                        for (int i = 0; i < alphaSize; i++)
                            if (len[i] == l) symbols[t][k++] = i;
                }

                // MTF와 RUNA/RUNB 풀기
                var mtf = new byte[256];
                for (int i = 0; i < 256; i++) mtf[i] = (byte)i;
                var byteCount = new int[256];
                int nblock = 0, group = -1, left = 0, run = 0, runBit = 1;
                int eob = nInUse + 1;
                while (true)
                {
                    if (left == 0)
                    {
                        if (++group >= nSelectors) throw Damaged();
                        left = 50;
                    }
                    left--;
                    int sym = Decode(counts[selectors[group]], symbols[selectors[group]]);
                    if (sym <= 1)
                    {
                        run += runBit << sym;                // RUNA = 1, RUNB = 2 (자리마다 두 배)
                        runBit <<= 1;
                        if (run > MaxBlock) throw Damaged();
                        continue;
                    }
                    if (run > 0)
                    {
                        byte b = seqToUnseq[mtf[0]];
                        if (nblock + run > MaxBlock) throw Damaged();
                        byteCount[b] += run;
                        while (run-- > 0) ll[nblock++] = b;
                        run = 0;
                    }
                    runBit = 1;
                    if (sym == eob) break;
                    int idx = sym - 1;
                    byte v = mtf[idx];
                    Buffer.BlockCopy(mtf, 0, mtf, 1, idx);
                    mtf[0] = v;
                    if (nblock >= MaxBlock) throw Damaged();
                    ll[nblock] = seqToUnseq[v];
                    byteCount[ll[nblock++]]++;
                }
                if (origPtr >= nblock) throw Damaged();

                // BWT 되돌리기
                var start = new int[256];
                for (int i = 1; i < 256; i++) start[i] = start[i - 1] + byteCount[i - 1];
                for (int i = 0; i < nblock; i++) tt[start[ll[i]]++] = i;

                // 처음 RLE 풀기: 같은 바이트 넷 뒤의 바이트는 더 늘일 수
                outLen = outPos = 0;
                int p = tt[origPtr], same = 0, last = -1;
                for (int i = 0; i < nblock; i++)
                {
                    byte c = ll[p];
                    p = tt[p];
                    if (same == 4)
                    {
                        Grow(c);
                        for (int r = 0; r < c; r++) outBuf[outLen++] = (byte)last;
                        same = 0;
                        continue;
                    }
                    same = c == last ? same + 1 : 1;
                    last = c;
                    Grow(1);
                    outBuf[outLen++] = c;
                }
                return true;
            }

            private void Grow(int n)
            {
                if (outLen + n > outBuf.Length) Array.Resize(ref outBuf, outBuf.Length * 2);
            }

            private int Decode(int[] count, int[] symbol)
            {
                int code = 0, first = 0, index = 0;
                for (int l = 1; l <= 20; l++)
                {
                    code |= Bits(1);
                    int n = count[l];
                    if (code - first < n) return symbol[index + code - first];
                    index += n;
                    first = (first + n) << 1;
                    code <<= 1;
                }
                throw Damaged();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) src.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
