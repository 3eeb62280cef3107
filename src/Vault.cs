/*
 * Seals bytes for the current Windows user through DPAPI, always with the same fixed entropy, and
 * stores text files in that form. Data sealed here opens only through Unprotect with the same
 * entropy.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObtaFen
{
    /// <summary>
    /// DPAPI (CurrentUser) с дополнительной энтропией. Запись файла — через
    /// .tmp → Move.
    /// </summary>
    static class Vault
    {
        /// <summary>
        /// Changing this value makes every existing settings file and log line unreadable.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ObtaFen|Launcher|v1");

        public static byte[] Protect(byte[] data)
        {
            return ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        }

        public static byte[] Unprotect(byte[] data)
        {
            return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Writes .tmp first, then deletes and moves, so the original is kept until the new file is
        /// completely written. Exceptions reach the caller.
        /// </summary>
        public static void WriteText(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, Protect(Encoding.UTF8.GetBytes(text)));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>null, если файла нет или он не расшифровался.</summary>
        public static string ReadText(string path)
        {
            try
            {
                // A missing file and a decryption failure both give null, so callers cannot tell
                // them apart.
                return File.Exists(path) ? Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(path))) : null;
            }
            catch { return null; }
        }
    }
}
