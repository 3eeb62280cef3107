/*
 * Installs the launcher into the per-user folder (Paths.InstalledExe) with an uninstall entry for
 * the current user, removes what older versions left, and uninstalls the launcher with the game.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObtaFen
{
    static class Installer
    {
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EltaNia";

        static string Me { get { return typeof(Installer).Assembly.Location; } }

        /// <summary>
        /// Копирует себя в папку установки и регистрирует удаление. true — запущен не оттуда,
        /// и Main запускает установленную копию.
        /// </summary>
        public static bool EnsureInstalled()
        {
            if (string.Equals(Path.GetFullPath(Me), Path.GetFullPath(Paths.InstalledExe), StringComparison.OrdinalIgnoreCase)) return false;
            Directory.CreateDirectory(Paths.Root);
            File.Copy(Me, Paths.InstalledExe, true);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "ObtaFen");
                k.SetValue("DisplayVersion", Program.Version);
                k.SetValue("UninstallString", "\"" + Paths.InstalledExe + "\" --uninstall");
            }
            Log.Write("Установлен в " + Paths.InstalledExe);
            return true;
        }

        /// <summary>Папки bin/ других версий, .old.exe от самообновления, старый ticket.json.</summary>
        public static void CleanupOld()
        {
            try
            {
                string bin = Path.Combine(Paths.Root, "bin");
                if (Directory.Exists(bin))
                    foreach (string d in Directory.GetDirectories(bin))
                        if (Path.GetFileName(d) != Program.Version)
                            try { Directory.Delete(d, true); } catch (Exception e) { Log.Write("Старая версия: " + e.Message); }
                if (File.Exists(Paths.InstalledExe + ".old.exe")) File.Delete(Paths.InstalledExe + ".old.exe");
            }
            catch (Exception e) { Log.Write("Очистка: " + e.Message); }
            Ticket.UpgradeLegacy();
        }
    }

    static class Uninstall
    {
        /// <summary>Удаление лаунчера и игры (--uninstall).</summary>
        public static void Run()
        {
            Settings st = Settings.Load();
            bool en = st.Lang == "en";
            if (MessageBox.Show(en ? "Remove the ObtaFen launcher and the game?" : "Удалить лаунчер ObtaFen и игру?", "ObtaFen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Log.Write("Удаление: игра " + J.Str(new Updater(st).Uninstall()));
            try { Registry.CurrentUser.DeleteSubKeyTree(Installer.UninstallKey, false); } catch { }
            try { Directory.Delete(Paths.Root, true); }
            catch
            {
                // Windows keeps the running exe locked: cmd removes the rest once this process has ended.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + Paths.Root + "\"")
                    { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            }
        }
    }
}
