/*
 * Derives every file location from one root: the per-user local application data folder, unless
 * the environment override is set. The values are fixed once, when the class loads.
 */
using System;
using System.IO;

namespace ObtaFen
{
    static class Paths
    {
        // TELDALIO_LAUNCHER_ROOT — только для dev-тестов: изолирует Launcher/, bin/
        // и webview/ от рабочей установки.
        public static readonly string Root =
            Environment.GetEnvironmentVariable("TELDALIO_LAUNCHER_ROOT") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaFen", "Launcher");
        public static readonly string InstalledExe = Path.Combine(Root, "EltaNia.exe");
        /// <summary>
        /// Each launcher version gets its own bin folder.
        /// </summary>
        public static readonly string Bin = Path.Combine(Root, "bin", Program.Version);
        public static readonly string WebData = Path.Combine(Root, "webview");
        public static readonly string SettingsFile = Path.Combine(Root, "settings.dat");     // DPAPI-зашифрованы
        public static readonly string LegacySettingsFile = Path.Combine(Root, "settings.json"); // старый открытый формат
        public static readonly string SessionFile = Path.Combine(Root, "session.bin");       // сессионный токен, DPAPI
        public static readonly string SessionPrevFile = Path.Combine(Root, "session.prev.bin"); // последний выход: кнопка «Не я?»
        public static readonly string LogFile = Path.Combine(Root, "launcher.log");          // построчно зашифрованный лог

        /// <summary>Папка с игрой по умолчанию; если её не создать — в LocalAppData.</summary>
        public static string DefaultGameDir
        {
            get
            {
                // Creating the fixed folder also tests that it can be written. On failure the game
                // goes under local application data instead, and every read of the property
                // repeats the attempt.
                string d = @"C:\Games\ObtaFen\GoneMissing";
                try { Directory.CreateDirectory(d); return d; }
                catch { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaFen", "GoneMissing"); }
            }
        }

        /// <summary>
        /// Creates only the root. The settings, session and log files are written straight into it
        /// and fail if it is missing, so this belongs before the first save.
        /// </summary>
        public static void Ensure()
        {
            Directory.CreateDirectory(Root);
        }
    }
}
