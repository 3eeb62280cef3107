/*
 * The chunk index of one game file, as the server serves it from /api/idx/<sha>. Binary layout,
 * little-endian:
 *   "TCI1"                       4 bytes, magic
 *   FileSize                     int64
 *   Count                        int32, number of chunks
 *   pack count                   int32, then per pack: int32 byte length + UTF-8 name
 *   per chunk, in file order:    16 bytes MD5 of the raw chunk, int32 pack index, int64 Off,
 *                                int32 Stored, int32 Raw, byte Kind (0 stored, 1 Deflate)
 * At (the chunk's offset in the file) is the sum of the Raw sizes before it; the Raw sizes must add
 * up to FileSize.
 */
using System.IO;
using System.Text;

namespace ObtaFen
{
    class ChunkIndex
    {
        public const string Magic = "TCI1";
        public long FileSize;
        public int Count;
        public string[] Packs;
        /// <summary>MD5 of chunk k at 16*k.</summary>
        public byte[] Md5;
        public int[] Pack, Stored, Raw;
        public long[] Off, At;
        public byte[] Kind;

        public static ChunkIndex Parse(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != Magic) throw new InvalidDataException("индекс: не тот формат");
                var x = new ChunkIndex { FileSize = r.ReadInt64(), Count = r.ReadInt32() };
                int np = r.ReadInt32();
                if (x.Count < 0 || np < 0) throw new InvalidDataException("индекс: испорчен");
                x.Packs = new string[np];
                for (int i = 0; i < np; i++) x.Packs[i] = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                int n = x.Count;
                x.Md5 = new byte[16 * n]; x.Pack = new int[n]; x.Off = new long[n]; x.Stored = new int[n];
                x.Raw = new int[n]; x.Kind = new byte[n]; x.At = new long[n];
                long at = 0;
                for (int k = 0; k < n; k++)
                {
                    if (r.Read(x.Md5, 16 * k, 16) != 16) throw new EndOfStreamException();
                    x.Pack[k] = r.ReadInt32(); x.Off[k] = r.ReadInt64(); x.Stored[k] = r.ReadInt32();
                    x.Raw[k] = r.ReadInt32(); x.Kind[k] = r.ReadByte();
                    if (x.Pack[k] < 0 || x.Pack[k] >= np) throw new InvalidDataException("индекс: нет такой пачки");
                    x.At[k] = at; at += x.Raw[k];
                }
                if (at != x.FileSize) throw new InvalidDataException("индекс: куски не складываются в файл");
                return x;
            }
        }
    }
}
