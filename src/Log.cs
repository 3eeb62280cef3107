/*
 * Appends timestamped lines to a per-user encrypted log. Each line is sealed with Vault,
 * base64-encoded and written as ASCII under a lock, after a format header. The first write also
 * converts a plain log left in the older format. ReadPlain reverses the encoding for bug reports
 * and tolerates lines it cannot decrypt.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ObtaFen
{
    /// <summary>
    /// Лог пишется построчно: каждая строка отдельно шифруется (Vault) и
    /// дописывается в конец файла в base64. Первая строка файла — заголовок
    /// формата. Файл больше ~1 МБ переносится в .old.
    /// </summary>
    static class Log
    {
        const string Head = "#TELDALIO-LOG-1";       // первая строка файла-v1
        static readonly object FileLock = new object();
        /// <summary>
        /// The flag is set before Upgrade runs, so a failing conversion is never retried in this
        /// process.
        /// </summary>
        static bool _upgraded;

        public static void Write(string s)
        {
            // Every failure is swallowed, so Write never throws.
            try
            {
                lock (FileLock)
                {
                    if (!_upgraded) { _upgraded = true; Upgrade(); }
                    var fi = new FileInfo(Paths.LogFile);
                    // Rotation keeps a single previous file. The existing .old is deleted first
                    // because File.Move does not overwrite.
                    if (fi.Exists && fi.Length > 1000000L)
                    {
                        File.Delete(Paths.LogFile + ".old");
                        File.Move(Paths.LogFile, Paths.LogFile + ".old");
                    }
                    string line = Convert.ToBase64String(Vault.Protect(Encoding.UTF8.GetBytes(
                        string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, s))));
                    // The header is written only when the file is being created, so a file started
                    // after rotation begins with it too.
                    File.AppendAllText(Paths.LogFile, (File.Exists(Paths.LogFile) ? "" : Head + "\r\n") + line + "\r\n", Encoding.ASCII);
                }
            }
            catch { }
        }

        /// <summary>Старый открытый лог переводится в формат v1 (последние
        /// 2000 строк), запись через .tmp + Move.</summary>
        static void Upgrade()
        {
            try
            {
                string p = Paths.LogFile;
                if (!File.Exists(p)) return;
                string[] old = File.ReadAllLines(p, Encoding.UTF8);
                // A file that already starts with the header is left alone, so the conversion
                // happens at most once per file.
                if (old.Length > 0 && old[0] == Head) return;
                var sb = new StringBuilder(Head + "\r\n");
                foreach (var raw in old.Skip(Math.Max(0, old.Length - 2000)))
                {
                    // Drops a BOM at the start of a line and skips blank lines.
                    string t = raw.TrimStart('\uFEFF');
                    if (t.Length == 0) continue;
                    sb.Append(Convert.ToBase64String(Vault.Protect(Encoding.UTF8.GetBytes(t)))).Append("\r\n");
                }
                // Writing to .tmp first leaves the old file intact if the write fails partway.
                File.WriteAllText(p + ".tmp", sb.ToString(), Encoding.ASCII);
                File.Delete(p);
                File.Move(p + ".tmp", p);
            }
            catch { }
        }

        /// <summary>Расшифрованный текст лога (для отчёта об ошибке).</summary>
        public static string ReadPlain()
        {
            try
            {
                string all;
                lock (FileLock)
                {
                    if (!File.Exists(Paths.LogFile)) return null;
                    // FileShare.ReadWrite lets this read succeed while another handle has the log
                    // open for writing.
                    using (var fs = new FileStream(Paths.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                        all = sr.ReadToEnd();
                }
                var sb = new StringBuilder();
                // Handles both CRLF and LF endings and drops blank lines.
                foreach (string raw in all.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (raw == Head) continue;            // файл-v1 — не строка лога
                    // A line that fails to decode or decrypt becomes a placeholder instead of
                    // aborting the whole read.
                    try { sb.Append(Encoding.UTF8.GetString(Vault.Unprotect(Convert.FromBase64String(raw)))); }
                    catch { sb.Append("[строка не прочитана]"); }
                    sb.Append("\r\n");
                }
                return sb.ToString();
            }
            catch { return null; }
        }
    }
}
