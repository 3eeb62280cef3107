/*
 * Splits a stream into content-defined chunks and hands each one to a callback, so identical runs
 * of data get identical boundaries wherever they sit in a file. A rolling sum over a 48-byte
 * window, built from the Gear table, is compared against thresholds that depend on the chunk's
 * current length. Every chunk except the last is at least MinSize long, and none is longer than
 * MaxSize.
 */
using System;
using System.IO;

namespace ObtaFen
{
    /// <summary>
    /// Контент-определённый чанкер. Граница режется, когда скользящая сумма
    /// Gear-значений по последним 48 байтам опускается ниже порога. Чанки
    /// 64 КБ–1 МБ: до AvgSize действует строгий порог, после — мягкий,
    /// на MaxSize чанк режется принудительно. От параметров зависят границы
    /// чанков.
    /// </summary>
    static class Cdc
    {
        public const int MinSize = 64 * 1024;
        public const int AvgSize = 256 * 1024;
        public const int MaxSize = 1024 * 1024;
        public const int Window = 48;            // хеш считается по этому окну
        /// <summary>
        /// Per byte, a uniformly spread sum falls below 2^44 with chance 2^-20 and below 2^48 with
        /// chance 2^-16. Before AvgSize, cuts are therefore 16 times rarer than after it.
        /// </summary>
        public const ulong StrictBelow = 0x0000100000000000UL; // 2^44
        public const ulong LooseBelow = 0x0001000000000000UL;  // 2^48

        /// <summary>
        /// Fills 256 entries with successive splitmix64 outputs. The same seed always gives the
        /// same table, which keeps chunk boundaries reproducible across runs.
        /// </summary>
        static ulong[] MakeGear(ulong seed)
        {
            ulong[] t = new ulong[256];
            ulong s = seed;
            for (int i = 0; i < 256; i++)
            {
                ulong z = s += 0x9E3779B97F4A7C15UL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                t[i] = z ^ (z >> 31);
            }
            return t;
        }

        /// <summary>Таблица из 256 псевдослучайных u64 (splitmix64) от
        /// фиксированного seed.</summary>
        public static readonly ulong[] Gear = MakeGear(0x41424F4247414D45UL); // "ABOBGAME"

        /// <summary>
        /// onChunk receives the file offset, the length, the shared buffer and the start index
        /// inside it. The buffer is reused, so the callback must consume the bytes before
        /// returning. Returns the chunk count, which is zero for an empty stream.
        /// </summary>
        public static int Split(Stream s, Action<long, int, byte[], int> onChunk,
                                Action<long> progress = null, Func<bool> cancelled = null)
        {
            // Holds the unfinished chunk (under MaxSize) plus at least MaxSize + 1 unread bytes
            // after each refill.
            int cap = 9 * 1024 * 1024;
            byte[] buf = new byte[cap];
            int end = 0, lo = 0, bp = 0;     // buf[0..end); bp — точка проверки; чанк = [lo..bp)
            long off = 0;                    // смещение buf[0] в файле
            bool eof = false;
            ulong h = 0;
            int n = 0;
            long pend = 0;
            while (true)
            {
                if (!eof && end - bp < MaxSize + 1)   // впереди меньше полного чанка — дочитываем
                {
                    // Keeps up to 48 bytes before the chunk start, so buf[bp - Window] is still
                    // present after the shift. Example: lo = 300000 gives sh = 299952, and off
                    // advances by the same amount.
                    int sh = lo - Math.Min(lo, Window);
                    if (sh > 0)
                    {
                        Buffer.BlockCopy(buf, sh, buf, 0, end - sh);
                        end -= sh; lo -= sh; bp -= sh; off += sh;
                    }
                    while (end < buf.Length)
                    {
                        int r = s.Read(buf, end, buf.Length - end);
                        // A short read does not end the loop; only a read returning zero or less
                        // sets eof.
                        if (r <= 0) { eof = true; break; }
                        end += r;
                    }
                    if (cancelled != null && cancelled()) throw new OperationCanceledException();
                }
                if (bp >= end)                        // конец файла: хвост — последний чанк
                {
                    // The tail may be shorter than MinSize. The final progress call reports the
                    // bytes not yet reported.
                    if (end > lo) { onChunk(off + lo, end - lo, buf, lo); n++; pend += end - lo; }
                    if (progress != null) progress(pend);
                    return n;
                }
                long pos = off + bp;                  // индекс проверяемого байта в файле
                h += Gear[buf[bp]];
                // Until 48 bytes of the file have been seen, nothing is subtracted and the sum
                // covers only the bytes so far.
                if (pos >= Window)                    // окно — последние 48 байт
                    h -= Gear[buf[bp - Window]];
                int len = bp - lo + 1;
                bool cut = false;
                // Example: at a chunk length of 100 KB the test is h < 2^44; from 256 KB on it is
                // h < 2^48.
                if (len >= MinSize && pos >= Window - 1)   // хеш уже по полному окну
                    cut = len < AvgSize ? h < StrictBelow : h < LooseBelow;
                // Forces a cut at exactly MaxSize bytes.
                if (len >= MaxSize) cut = true;            // однородный поток без границ: режем MaxSize
                // bp advances before the cut, so the next chunk starts right after the byte that
                // triggered it.
                bp++;
                if (cut)
                {
                    onChunk(off + lo, len, buf, lo); n++; pend += len;
                    if (pend >= 16L << 20)           // прогресс не чаще раза в 16 МБ
                    {
                        if (progress != null) progress(pend);
                        pend = 0;
                    }
                    lo = bp;
                }
            }
        }
    }
}
