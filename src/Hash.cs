/*
 * Hashes bytes with SHA-256 and writes digests as lowercase hex, the form the server's manifest and
 * the launcher's signed texts use.
 */
using System.Security.Cryptography;
using System.Text;

namespace ObtaFen
{
    static class Hash
    {
        public static string Sha256Hex(byte[] data)
        {
            using (var h = SHA256.Create()) return Hex(h.ComputeHash(data));
        }

        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Ошибка обновления, после которой повтор не поможет; Code уходит игроку
    /// (denied, no_file, bad_hash, no_space, access).
    /// </summary>
    class UpdateError : System.Exception
    {
        public readonly string Code;
        public UpdateError(string code) : base(code) { Code = code; }
    }
}
