/*
 * Keeps one launcher per mode running from its install folder, and supplies the game folder with a
 * signed launch ticket and a signed "launcher open" mark. Main takes a named mutex and a named
 * show event; a second copy only signals the event, and the watcher thread in Run turns that
 * signal into ShowFromTray on the UI thread. Ticket.Prepare asks the server for a ticket, writes
 * the ticket, the status and the group mark into the game folder, and keeps a copy through Vault
 * for offline starts. Alive, AliveReset and AliveOff share one lock and the bye flag, so marks
 * never interleave and stop after bye until a reset. Manifest, LocalState and Progress only carry
 * data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Compression;
using System.Management;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace ObtaFen
{
    static class Program
    {
        public static readonly string Version = typeof(Program).Assembly.GetName().Version.ToString(3);
        /// <summary>
        /// Held for the whole process life; it is released before any restart so the new copy can
        /// create it as owner.
        /// </summary>
        static Mutex _mutex;
        /// <summary>
        /// Auto-reset, so each Set from a second copy wakes the watcher thread exactly once.
        /// </summary>
        static EventWaitHandle _showEvent;

        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // Runs before anything else, including the first log write.
                Paths.Ensure();
                Log.Write("Запуск " + Version + ", " + Environment.OSVersion + ", " + string.Join(" ", args));

                // Uninstall returns before the mutex is taken, so it runs even while another
                // launcher copy is open.
                if (args.Contains("--uninstall")) { Uninstall.Run(); return 0; }

                // тестовая копия — отдельный mutex/канал сигнала, чтобы не мешала обычному
                // лаунчеру: можно запускать рядом и обычную, и _test-копию
                // (иначе второй экземпляр просто отдавал бы сигнал первому и заканчивался).
                string suffix = Config.TestMode ? "_test" : "";
                bool created;
                // The mutex is requested as initially owned; created is false when another process
                // already holds this name, and then this copy only signals the show event and
                // exits with code 0.
                _mutex = new Mutex(true, "EltaNia_SingleInstance" + suffix, out created);
                _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "EltaNia_Show" + suffix);
                if (!created)
                {
                    _showEvent.Set();
                    return 0;
                }

                // Если файла настроек еще нет, загружаем настройки до переноса.
                try { if (!Config.TestMode && !File.Exists(Paths.SettingsFile) && !File.Exists(Paths.LegacySettingsFile)) Settings.Load(); }
                catch { }

                // Устанавливаемся и перезапускаемся из папки установки.
                // --no-install — запуск без переноса.
                if (!args.Contains("--no-install") && !Config.TestMode && Installer.EnsureInstalled())
                {
                    // The mutex is released before the installed copy starts, so that copy gets
                    // created true and opens its window instead of just signalling this process.
                    _mutex.ReleaseMutex();
                    _mutex.Dispose();
                    Process.Start(new ProcessStartInfo(Paths.InstalledExe) { UseShellExecute = true });
                    return 0;
                }

                Installer.CleanupOld();
                Resources.ExtractAll();

                // Registered after ExtractAll, so a library that fails normal loading is looked up
                // by file name in Paths.Bin; returning null when the file is absent keeps the
                // normal load failure.
                AppDomain.CurrentDomain.AssemblyResolve += delegate (object s, ResolveEventArgs e)
                {
                    string n = new AssemblyName(e.Name).Name + ".dll";
                    string p = Path.Combine(Paths.Bin, n);
                    return File.Exists(p) ? Assembly.LoadFrom(p) : null;
                };

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // UI-thread and unhandled exceptions are only logged here; no message is shown to
                // the user.
                Application.ThreadException += delegate (object s, ThreadExceptionEventArgs e) { Log.Write("Ошибка: " + (e.Exception == null ? null : e.Exception.ToString())); };
                AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e) { Log.Write("Ошибка: " + (e.ExceptionObject == null ? null : e.ExceptionObject.ToString())); };

                Run(args.Contains("--tray"));
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure before the message loop starts ends with an error box and exit code
                // 1.
                Log.Write("Падение: " + (ex == null ? null : ex.ToString()));
                MessageBox.Show("Лаунчер не запустился:\n" + ex.Message, "ObtaFen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Показывает главное окно; сигнал от повторного запуска поднимает окно из трея.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run(bool startHidden)
        {
            // startHidden comes from the --tray argument.
            var form = new MainForm(startHidden);

            // Blocks on the show event forever; BeginInvoke moves ShowFromTray onto the UI thread,
            // and the catch ignores a call made when the form can no longer take invokes.
            var watcher = new Thread(delegate ()
            {
                while (true)
                {
                    _showEvent.WaitOne();
                    try { form.BeginInvoke((Action)form.ShowFromTray); }
                    catch { }
                }
            });
            // A background thread, so this endless loop does not keep the process alive after the
            // message loop ends.
            watcher.IsBackground = true;
            watcher.Start();

            Application.Run(form);
            // Keeps the mutex object reachable until Application.Run returns, so it cannot be
            // collected and the instance name freed while the window is open.
            GC.KeepAlive(_mutex);
        }

        /// <summary>Перезапустить лаунчер из папки установки</summary>
        public static void Restart()
        {
            // ReleaseMutex throws when this thread does not own the mutex; the error is ignored.
            // The handle is closed before the new copy starts, as after an install, so that copy
            // finds the name free and creates it as owner; Environment.Exit then ends this process.
            try { _mutex?.ReleaseMutex(); } catch { }
            _mutex?.Dispose();
            Process.Start(new ProcessStartInfo(Paths.InstalledExe) { UseShellExecute = true });
            Environment.Exit(0);
        }
    }
    /// <summary>
    /// Билет запуска и отметки лаунчера в папке игры
    /// </summary>
    static class Ticket
    {
        public const string TicketName = "th_ticket.dat";
        public const string LiveName = "th_live.dat";
        public const string AliveName = "th_alive.dat";

        /// <summary>
        /// Launcher-side copy of the last server ticket, always read and written through Vault.
        /// </summary>
        static string Store { get { return Path.Combine(Paths.Root, "ticket.dat"); } }
        static string LegacyStore { get { return Path.Combine(Paths.Root, "ticket.json"); } }

        static readonly object _aliveLock = new object();
        /// <summary>
        /// _aliveErr keeps a run of failed writes to one log line; _aliveBye blocks new marks after
        /// a bye.
        /// </summary>
        static bool _aliveErr, _aliveBye;

        /// <summary>
        /// Берет билет с сервера и записывает в папку игры. Если версия билета не совпадает
        /// с установленной, возвращает "update". Без сети берет сохраненный билет. <br/>
        /// Возвращает null, если можно запускать, и код ошибки, если нельзя.
        /// </summary>
        public static async Task<string> Prepare(Settings st, string gameDir, string installedVersion)
        {
            // Outcomes: null means start the game; "update" comes from a version mismatch;
            // "write_fail" and "offline_no_ticket" come from this method; any other code comes
            // from the server result.
            ApiResult r = await Api.Ticket(installedVersion);
            if (r.Ok && r.Data != null && !string.IsNullOrEmpty(J.Get(r.Data, "ticket", null)))
            {
                // Версия билета не совпадает с установленной — билет не пишем, сначала обновление
                string ver = J.Get(r.Data, "version", null);
                // The check runs only when both versions are present; server "1.4" against
                // installed "1.3" returns "update" before anything is saved or written.
                if (!string.IsNullOrEmpty(ver) && !string.IsNullOrEmpty(installedVersion) && ver != installedVersion)
                {
                    Log.Write("Билет на " + ver + ", стоит " + installedVersion + " — сначала обновление");
                    return "update";
                }
                Save(r.Data);
                return WriteToGame(gameDir, r.Data) ? null : "write_fail";
            }
            // Only the "offline" code falls back to the saved ticket; other codes are returned as
            // they are, and a null code becomes "error".
            if (r.Code == "offline")
            {
                // Сети нет — берем сохраненный.
                var saved = Load();
                // The saved ticket must pass IsFresh, meaning not expired, the same version and
                // both ticket and sig present.
                if (saved != null && IsFresh(saved, installedVersion)) return WriteToGame(gameDir, saved) ? null : "write_fail";
                return "offline_no_ticket";
            }
            return r.Code ?? "error";
        }

        /// <summary>
        /// Пишет игре статус лаунчера
        /// </summary>
        public static bool Live(string gameDir, string status)
        {
            // Overwrites the whole status file; on failure it logs and returns false.
            try { File.WriteAllText(Path.Combine(gameDir, LiveName), status); return true; }
            catch (Exception ex) { Log.Write("Статус игре: " + ex.Message); return false; }
        }

        /// <summary>
        /// Возвращает подпись, которая сейчас лежит в папке игры
        /// </summary>
        public static string SigOf(string gameDir)
        {
            // A missing file, bad JSON or a missing "sig" field all give null.
            try { return J.Get(J.Obj(File.ReadAllText(Path.Combine(gameDir, TicketName))), "sig", null); }
            catch { return null; }
        }

        /// <summary>
        /// Пишет отметку «лаунчер открыт» в формате «состояние|мс|подпись», где подпись —
        /// HMAC-SHA256 с ключом из подписи билета. После состояния bye новые отметки не пишутся.
        /// Ошибку записи заносим в лог один раз, пока запись снова не удастся.
        /// </summary>
        public static void Alive(string gameDir, string sig, string state)
        {
            // Without a signature or folder nothing is written, and the bye flag stays as it was.
            if (string.IsNullOrEmpty(sig) || string.IsNullOrEmpty(gameDir)) return;
            lock (_aliveLock)
            {
                // после ухода никаких новых отметок
                if (_aliveBye) return;
                // The flag is set before the write, so marks stay blocked even if writing this bye
                // fails.
                if (state == "bye") _aliveBye = true;
                try
                {
                    // The mark text is the state and the current Unix time in ms; the HMAC key is
                    // the SHA-256 of a fixed prefix plus the ticket signature, so the tag is 64
                    // lowercase hex characters and the file reads "state|ms|tag".
                    string t = state + "|" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    string tag;
                    using (SHA256 hash = SHA256.Create())
                    using (HMACSHA256 h = new HMACSHA256(hash.ComputeHash(Encoding.UTF8.GetBytes("TeldalioAlive1|" + sig))))
                        tag = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(t))).Replace("-", "").ToLowerInvariant();
                    string path = Path.Combine(gameDir, AliveName);
                    // пишем во временный файл и заменяем
                    string tmp = path + ".tmp";
                    // Writing a temp file first keeps the game from reading a half-written mark;
                    // Replace is used when the target exists because Move fails onto an existing
                    // file.
                    File.WriteAllText(tmp, t + "|" + tag);
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    // A successful write clears the flag, so the next failure is logged again.
                    _aliveErr = false;
                }
                catch (Exception ex)
                {
                    if (!_aliveErr) { _aliveErr = true; Log.Write("«Лаунчер открыт» → игре: " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Снова разрешает отметки после bye
        /// </summary>
        public static void AliveReset()
        {
            // After this, the next Alive call writes marks again, including a new bye.
            lock (_aliveLock) { _aliveBye = false; }
        }

        /// <summary>
        /// Убирает файл «лаунчер открыт» и его временную копию
        /// </summary>
        public static void AliveOff(string gameDir)
        {
            if (string.IsNullOrEmpty(gameDir)) return;
            lock (_aliveLock)
            {
                // Removes both the mark and a leftover temp file; each has its own try, so one
                // failure does not skip the other, and the lock keeps this from racing with Alive.
                foreach (var n in new string[] { AliveName, AliveName + ".tmp" })
                    try { string p = Path.Combine(gameDir, n); if (File.Exists(p)) File.Delete(p); }
                    catch (Exception ex) { Log.Write("«Лаунчер открыт»: убрать " + n + ": " + ex.Message); }
            }
        }

        static bool IsFresh(Dictionary<string, object> d, string installedVersion)
        {
            // просроченный билет или билет другой версии не годится
            long exp = J.GetLong(d, "exp");
            // exp is Unix time in ms; a value of zero or less skips the expiry check.
            if (exp > 0 && exp < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return false;
            string v = J.Get(d, "version", null);
            // The version check applies only when both versions are present.
            if (!string.IsNullOrEmpty(v) && !string.IsNullOrEmpty(installedVersion) && v != installedVersion) return false;
            // A ticket counts as fresh only when both its ticket and sig fields are present.
            return !string.IsNullOrEmpty(J.Get(d, "ticket", null)) && !string.IsNullOrEmpty(J.Get(d, "sig", null));
        }

        static bool WriteToGame(string gameDir, Dictionary<string, object> d)
        {
            try
            {
                Directory.CreateDirectory(gameDir);
                // The game gets the ticket, the sig and the version under the key v; exp is not
                // passed on.
                File.WriteAllText(Path.Combine(gameDir, TicketName), J.Str(new
                {
                    ticket = J.Get(d, "ticket", null),
                    sig = J.Get(d, "sig", null),
                    v = J.Get(d, "version", null)
                }));
                // отметка «сервер ответил» для игры
                File.WriteAllText(Path.Combine(gameDir, LiveName), "ok");
                // метка группы из билета — в папку данных игры
                WriteMark(gameDir, Tag(d));
                // WriteMark catches its own errors, so a missing mark never turns a ticket write
                // into "write_fail".
                return true;
            }
            catch (Exception ex) { Log.Write("Билет в папку игры: " + ex.Message); return false; }
        }

        /// <summary>
        /// Пишет в папку данных игры метку группы (XOR 90 + base64)
        /// </summary>
        static void WriteMark(string gameDir, string tag)
        {
            if (string.IsNullOrEmpty(tag)) return;
            try
            {
                // Without a *_Data folder in the game folder no mark is written.
                string data = FindDataDir(gameDir);
                if (data == null) return;
                string dir = Path.Combine(data, "StreamingAssets");
                Directory.CreateDirectory(dir);
                var b = Encoding.UTF8.GetBytes(tag);
                // Each UTF-8 byte is XORed with 90 and the result is base64-encoded; for example
                // byte 0x41 becomes 0x1B.
                for (int i = 0; i < b.Length; i++) b[i] = (byte)(b[i] ^ 90);
                File.WriteAllText(Path.Combine(dir, ".thx"), Convert.ToBase64String(b));
            }
            catch { }
        }

        static string FindDataDir(string gameDir)
        {
            // Returns the first match in GetDirectories order; a missing folder or an access error
            // gives null.
            try { foreach (var d in Directory.GetDirectories(gameDir, "*_Data")) return d; } catch { }
            return null;
        }

        static string Tag(Dictionary<string, object> d)
        {
            try
            {
                string t = J.Get(d, "ticket", null);
                if (string.IsNullOrEmpty(t)) return null;
                // The ticket is decoded as base64 of a JSON object and its "tag" field is read;
                // bad base64 or bad JSON gives null.
                return J.Get(J.Obj(Encoding.UTF8.GetString(Convert.FromBase64String(t))), "tag", null);
            }
            catch { return null; }
        }

        static void Save(Dictionary<string, object> d)
        {
            try
            {
                // Unlike the game copy, this copy also keeps exp, so an offline start can check
                // expiry.
                Vault.WriteText(Store, J.Str(new
                {
                    ticket = J.Get(d, "ticket", null),
                    sig = J.Get(d, "sig", null),
                    exp = J.GetLong(d, "exp"),
                    version = J.Get(d, "version", null)
                }));
                // The old plain file is deleted only after the vault write succeeded.
                try { File.Delete(LegacyStore); } catch { }
            }
            catch (Exception ex) { Log.Write("Сохранить билет: " + ex.Message); }
        }

        static Dictionary<string, object> Load()
        {
            try
            {
                string s = Vault.ReadText(Store);
                // A null read from the vault gives a null ticket, which Prepare treats as having
                // no saved ticket.
                return s == null ? null : J.Obj(s);
            }
            catch { return null; }
        }

        /// <summary>
        /// Переносит прежний открытый ticket.json в сейф
        /// </summary>
        public static void UpgradeLegacy()
        {
            try
            {
                if (!File.Exists(LegacyStore)) return;
                // An existing vault store is never overwritten, but the old file is deleted either
                // way.
                if (!File.Exists(Store)) Vault.WriteText(Store, File.ReadAllText(LegacyStore));
                File.Delete(LegacyStore);
            }
            catch { }
        }
    }
    /// <summary>
    /// Файл игры в манифесте
    /// </summary>
    class GameFile
    {
        public string p;
        public long s;
        public string h;
        public string i;
    }
    /// <summary>
    /// Файлы, какими они должны быть в этой версии
    /// </summary>
    class Manifest
    {
        public string version;
        public string exe;
        public long size;
        public List<GameFile> files;
        public int fmt;
        public long dl;
    }
    /// <summary>
    /// Что установлено в папке игры
    /// </summary>
    class LocalState
    {
        public string version;
        public string exe;                      // относительный путь к exe-файлу игры
        public Dictionary<string, LocalFile> files = new Dictionary<string, LocalFile>();
    }
    class LocalFile
    {
        public long s;
        public string h;
        public long t;                          // время файла при последней проверке хеша
    }
    class Progress
    {
        public string Stage;
        public long Done;
        public long Total;
        public double Speed;
        public int FilesLeft;
        public string Version;
        public string Error;
        public bool Waiting;
    }
}
