/*
 * Keeps the launcher's per-user preferences as a JSON object encrypted through Vault. Load reads
 * the encrypted file, or the older plain settings.json as a fallback, and fills in missing
 * identity, language and folder values. It then saves at once, so the encrypted copy exists before
 * the plain one is deleted. DownloadLang supplies the first-run language from the zone mark on the
 * downloaded executable.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ObtaFen
{
    class Settings
    {
        public string GameDir;
        public string Lang;
        public string InstallId;      // анонимный id установки лаунчера
        public string MachineId;      // отпечаток ПК
        /// <summary>
        /// The serializer saves public fields. The true defaults apply only to fields missing from
        /// the stored JSON, because the constructor runs before stored values are applied.
        /// </summary>
        public bool Tray = true;
        public bool Background = true;
        public bool LiveBg = true;
        public long LastOkCheck;      // когда в последний раз успешно проверялись обновления
        public long LastRateAsk;      // последнее предложение оценить игру
        public string PrevKey;        // последний введённый ключ
        public string PrevNick;

        /// <summary>
        /// Static lock, because every Settings instance writes the same file.
        /// </summary>
        static readonly object SaveLock = new object();

        public static Settings Load()
        {
            Settings st = null;
            // A corrupt file of either kind leaves st null, and Load falls through to fresh
            // defaults.
            try
            {
                string j = Vault.ReadText(Paths.SettingsFile);
                // The encrypted file wins; the plain file is read only when the encrypted one is
                // missing or fails to decrypt.
                if (j != null) { st = J.S.Deserialize<Settings>(j); }
                else if (File.Exists(Paths.LegacySettingsFile)) { st = J.S.Deserialize<Settings>(File.ReadAllText(Paths.LegacySettingsFile)); }
            }
            catch { }
            st = st ?? new Settings();
            // A new install id is generated once and then kept by the save below.
            if (string.IsNullOrEmpty(st.InstallId)) st.InstallId = Guid.NewGuid().ToString("N");
            // Language order: the stored value, then the download site's lang parameter, then ru
            // for the listed UI cultures and en for any other. Example: a uk UI with no zone mark
            // gets ru.
            if (string.IsNullOrEmpty(st.Lang)) st.Lang = DownloadLang.Get()
                ?? ((new[] { "ru", "uk", "be", "kk" }.Contains(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)) ? "ru" : "en");
            if (string.IsNullOrEmpty(st.GameDir)) st.GameDir = Paths.DefaultGameDir;
            if (string.IsNullOrEmpty(st.MachineId)) st.MachineId = Machine.Id();
            st.Save();             // пере-шифруем старый открытый settings.json
            // The plain file is removed only once the encrypted one exists, so a failed save keeps
            // the old data.
            try { if (File.Exists(Paths.SettingsFile) && File.Exists(Paths.LegacySettingsFile)) File.Delete(Paths.LegacySettingsFile); } catch { }
            return st;
        }

        public void Save()
        {
            // Errors are logged and swallowed, so callers cannot tell whether the write happened.
            try { lock (SaveLock) { Vault.WriteText(Paths.SettingsFile, J.S.Serialize(this)); } }
            catch (Exception e) { Log.Write("Настройки: " + e.Message); }
        }
    }

    /// <summary>
    /// Язык сайта, с которого скачан лаунчер: берётся из параметра ?lang= в
    /// метке зоны (Zone.Identifier) собственного exe. Используется один раз,
    /// при первом запуске; дальше решают настройки.
    /// </summary>
    static class DownloadLang
    {
        /// <summary>
        /// Used to open the executable's alternate data stream by name through Win32.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            SetLastError = true)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name,
            uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);

        /// <summary>Ищет lang=ru|en в HostUrl=, затем в ReferrerUrl=; null, если не найден.</summary>
        public static string Get()
        {
            try
            {
                // Path of the running executable; the zone mark is read from a stream attached to
                // it.
                string me = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(me)) return null;
                string txt;
                using (var h = CreateFileW(me + ":Zone.Identifier", 0x80000000u /*GENERIC_READ*/,
                    1u /*FILE_SHARE_READ*/, IntPtr.Zero, 3u /*OPEN_EXISTING*/, 0u, IntPtr.Zero))
                {
                    if (h.IsInvalid) return null;                    // метки зоны нет
                    using (var fs = new FileStream(h, FileAccess.Read))
                    using (var sr = new StreamReader(fs))
                        txt = sr.ReadToEnd();
                }
                // HostUrl is searched in full before ReferrerUrl. Only ru or en followed by & or
                // the line end matches, case-insensitively, and the result is lowercased: ?lang=EN
                // yields en, while lang=de is ignored.
                foreach (string key in new[] { "HostUrl=", "ReferrerUrl=" })
                    foreach (var ln in txt.Split('\n'))
                    {
                        string l = ln.Trim();
                        if (!l.StartsWith(key, StringComparison.OrdinalIgnoreCase)) continue;
                        var m = System.Text.RegularExpressions.Regex.Match(l, @"[?&]lang=(ru|en)(?:&|$)",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (m.Success) { string g = m.Groups[1].Value.ToLowerInvariant(); Log.Write("Язык с сайта: " + g); return g; }
                    }
            }
            catch { }
            return null;
        }
    }
}
