/*
 * Launches the installed game, keeps its ticket marked alive and reports the play session to the
 * server. Start prepares the ticket, counts the existing crash-report folders, deletes the old
 * lang.txt and starts the process with two timers: an alive signal every 5 seconds and a heartbeat
 * every 60 seconds whose status may be written into the ticket. The Exited handler stops both
 * timers and judges a crash by the exit code or by a new crash-report folder. ExitCrashKnown may
 * clear that judgment for the known exit fault; the handler then sends game_end, uploads the
 * CollectLogs zip on a crash and adopts the language the game wrote. LogDir and CrashDir build
 * their paths from the company and game names in app.info.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ObtaFen
{
    /// <summary>Запуск игры + счётчик игроков: heartbeat каждую минуту, game_end при закрытии.</summary>
    class GameRunner
    {
        readonly Settings _st;
        readonly Updater _upd;
        Process _proc;
        Timer _beat;
        /// <summary>
        /// Server id of the current session; it stays 0 when game_start fails, which turns off both
        /// the heartbeat and game_end.
        /// </summary>
        long _playId;
        DateTime _started;
        string _version;
        /// <summary>
        /// Saved at launch so the alive timer and LauncherQuitting address the ticket of the game
        /// that is actually running.
        /// </summary>
        string _gameDir, _sig;
        Timer _alive;

        /// <summary>
        /// Invoked with true right after launch and with false only after all exit handling is
        /// done; the false call comes from the process exit event, not from the caller's thread.
        /// </summary>
        public Action<bool> OnRunningChanged;
        public Action<int, bool> OnExited; // минут, был ли вылет
        public Action<string> OnLang; // язык из формы вылета — лончер переключает окно
        public bool Running { get { return _proc != null && !_proc.HasExited; } }

        public GameRunner(Settings st, Updater upd) { _st = st; _upd = upd; }

        public async Task<string> Start()
        {
            // Returns null on success, otherwise a reason: "running", "not_installed" or the error
            // text from Ticket.Prepare.
            if (Running) return "running";
            string exe = _upd.InstalledExe;
            if (exe == null || !File.Exists(exe)) return "not_installed";
            _version = _upd.InstalledVersion;
            string gameDir = Path.GetDirectoryName(exe);
            // The game is launched only if the ticket is ready; on an error no process or timer is
            // created.
            string ticketErr = await Ticket.Prepare(_st, gameDir, _version);
            if (ticketErr != null) { Log.Write("Билет не готов: " + ticketErr); return ticketErr; }
            _gameDir = gameDir; _sig = Ticket.SigOf(gameDir);
            // The alive state is reset and set to "on" before the process exists, so the game
            // finds it from its first frame.
            Ticket.AliveReset();
            Ticket.Alive(gameDir, _sig, "on");
            // CrashReporter (монитор вылетов) пишет папки в TEMP/<компания>/<игра>/Crashes
            string crashDir = CrashDir();
            // Baseline for crash detection: with 3 folders now and 4 at exit, the run counts as a
            // crash even with exit code 0.
            int crashBefore = crashDir != null && Directory.Exists(crashDir) ? Directory.GetDirectories(crashDir).Length : 0;
            try // старый lang.txt стираем: если игра его не напишет — язык не менялся
            {
                // Removing the file means any lang.txt found at exit was written during this
                // session.
                string d = LogDir(); if (d != null) File.Delete(Path.Combine(d, "lang.txt"));
            }
            catch { }
            // Only the setting "en" passes "en"; any other value, including null, launches with
            // "ru".
            _proc = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = gameDir, UseShellExecute = false, Arguments = "-lang " + (_st.Lang == "en" ? "en" : "ru") });
            _alive = new Timer(delegate { if (Running) Ticket.Alive(_gameDir, _sig, "on"); }, null, Config.AliveSec * 1000, Config.AliveSec * 1000); // пока игра жива — раз в 5 с
            _started = DateTime.UtcNow;
            // If reading the id throws, pid stays 0, and ExitCrashKnown then always returns false.
            int pid = 0; try { pid = _proc.Id; } catch { }
            DateTime startedLocal = DateTime.Now;    // в quit_log время записано по локальным часам
            if (OnRunningChanged != null) OnRunningChanged(true);
            Log.Write("Игра запущена " + _version);
            // The handler is attached before game_start is awaited and waits for it, so a game that
            // leaves while game_start is pending still has its timers stopped and its game_end sent.
            var begun = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _proc.Exited += async delegate
            {
                await begun.Task;
                // Both timers are disposed before AliveOff so no late "on" can follow it.
                if (_beat != null) _beat.Dispose(); if (_alive != null) _alive.Dispose();
                Ticket.AliveOff(_gameDir);
                int code = 0; try { code = _proc.ExitCode; } catch { }
                int crashAfter = crashDir != null && Directory.Exists(crashDir) ? Directory.GetDirectories(crashDir).Length : 0;
                // Вылет — код ≠ 0 ИЛИ в папке CrashReporter новая папка-отчёт.
                bool crashed = code != 0 || crashAfter > crashBefore;
                // Известный сбой при выходе — не вылет
                if (crashed && code == ExitCrashCode && crashAfter == crashBefore && ExitCrashKnown(pid, startedLocal)) crashed = false;
                // Minutes are truncated: a session of 59 seconds reports 0, and one of 125 seconds
                // reports 2.
                int min = (int)(DateTime.UtcNow - _started).TotalMinutes;
                Log.Write(string.Format("Игра закрыта: код {0}, {1} мин{2}", code, min, crashed ? ", ВЫЛЕТ" : code == ExitCrashCode && !crashed ? " — известный вылет при выходе (игра уже вышла), не считаю вылетом" : ""));
                // game_end is sent only when game_start returned a playId, even if the game
                // crashed.
                if (_playId > 0) await Api.Event("game_end", new { playId = _playId, exitCode = code, crashed = crashed, version = _version });
                if (crashed)
                {
                    try
                    {
                        string zip = CollectLogs(_started); // логи за сессию + свежий отчёт CrashReporter
                        ApiResult br = await Api.Bug(string.Format("🔁 Автоотчёт о вылете (код {0}, {1} мин игры).", code, min), _version, SysJson(), zip);
                        Log.Write("Автоотчёт о вылете: " + (br.Ok ? "отправлен" : "не ушёл (" + br.Code + ")"));
                        // The zip is deleted whether or not the upload was accepted.
                        if (zip != null) File.Delete(zip);
                    }
                    catch (Exception e) { Log.Write("Автоотчёт о вылете: " + e.Message); }
                }
                try // язык из формы вылета: игра кладёт его в lang.txt рядом с Player.log
                {
                    string ld = LogDir(); string lf = ld == null ? null : Path.Combine(ld, "lang.txt");
                    string lg = lf != null && File.Exists(lf) ? File.ReadAllText(lf).Trim().ToLowerInvariant() : null;
                    // Only "ru" or "en" that differ from the current setting are saved and passed
                    // to OnLang; other text is ignored.
                    if ((lg == "ru" || lg == "en") && lg != _st.Lang) { _st.Lang = lg; _st.Save(); Log.Write("Язык из игры: " + lg); if (OnLang != null) OnLang(lg); }
                }
                catch { }
                // Cleared before the callbacks so Running is false and Start can be called again
                // from inside OnExited.
                _proc = null;
                if (OnRunningChanged != null) OnRunningChanged(false);
                if (OnExited != null) OnExited(min, crashed);
            };
            _proc.EnableRaisingEvents = true;
            ApiResult r = await Api.Event("game_start", new { version = _version });
            _playId = r.Ok ? J.GetLong(r.Data, "playId") : 0;
            // Timer callback is async void; the first tick comes after 60 s and is skipped until
            // game_start has produced a playId.
            _beat = new Timer(async delegate
            {
                if (_playId <= 0 || !Running) return;
                ApiResult b = await Api.Event("heartbeat", new { playId = _playId });
                if (!b.Ok) return;
                string st = J.Get(b.Data, "status", "ok");
                if (st == "kick") // выгнали: статус в билет, а не записался — «bye»
                {
                    // If the hard status cannot be written, the alive timer is stopped first so it
                    // cannot overwrite "bye" with "on" 5 s later.
                    if (!Ticket.Live(gameDir, "hard")) { if (_alive != null) _alive.Dispose(); Ticket.Alive(gameDir, _sig, "bye"); Log.Write("«Выгнать»: статус игре не записался — пишу «bye»"); }
                }
                else if (st != "ok") { Ticket.Live(gameDir, "soft"); } // иной статус — в билет
            }, null, Config.HeartbeatSec * 1000, Config.HeartbeatSec * 1000);
            begun.SetResult(true);
            return null;
        }

        /// <summary>Закрытие лончера: таймер стоп, запущенной игре — «bye».</summary>
        public void LauncherQuitting()
        {
            // The alive timer is stopped even when the game has already closed; "bye" is written
            // only to a running game.
            try { if (_alive != null) _alive.Dispose(); if (Running && _gameDir != null) Ticket.Alive(_gameDir, _sig, "bye"); } catch { }
        }

        /// <summary>
        /// With no new crash-report folder, this exit code is the only one ExitCrashKnown may
        /// clear.
        /// </summary>
        const int ExitCrashCode = -1073741819; // 0xC0000005
        /// <summary>
        /// Normal-shutdown lines, matched by prefix against the last 25 non-empty lines of
        /// Player.log.
        /// </summary>
        static readonly string[] ShutdownMarks = { "Input System module state changed to: Shutdown.", "CodeReloadManager destroyed", "PlayerConnection::Cleanup" };

        /// <summary>Известный сбой при выходе: в quit_log.txt — блок этого процесса не старше сеанса, без WATCHDOG и с «служебный объект выгружен»;
        /// Player.log той же папки свежий, без «Crash!!!» и кончается строками штатного завершения.</summary>
        bool ExitCrashKnown(int pid, DateTime since)
        {
            try
            {
                string d = LogDir();
                if (d == null || pid <= 0) return false;
                // Only the last 64 KB is read, so the block for this pid must be near the end of
                // the file.
                string q = TailText(Path.Combine(d, "quit_log.txt"), 65536);
                if (q == null) return false;
                string[] lq = q.Replace("\r", "").Split('\n');
                int i = -1;
                // Searches from the end for a header line that starts with "---- " and ends with
                // "процесс " plus the pid, e.g. "процесс 4120" for pid 4120.
                for (int k = lq.Length - 1; k >= 0 && i < 0; k--)
                    if (lq[k].StartsWith("---- ", StringComparison.Ordinal) && lq[k].TrimEnd().EndsWith("процесс " + pid, StringComparison.Ordinal)) i = k;
                if (i < 0) return false;
                // Header layout: two-digit day and month, a four-digit year, then hour, minute and
                // second, with any single non-digit between the numbers.
                Match m = Regex.Match(lq[i], @"^---- (\d{2})\D(\d{2})\D(\d{4}) (\d{2})\D(\d{2})\D(\d{2})");
                int P(int k) { return int.Parse(m.Groups[k].Value); }
                if (!m.Success) return false;
                // Local time against the local start time, with one minute of slack; an invalid
                // date throws and the catch returns false.
                if (new DateTime(P(3), P(2), P(1), P(4), P(5), P(6)) < since.AddMinutes(-1)) return false;
                bool known = false;
                // The block ends at the next header; one WATCHDOG line rejects it, and the marker
                // line must appear at least once.
                for (int k = i + 1; k < lq.Length && !lq[k].StartsWith("---- ", StringComparison.Ordinal); k++)
                {
                    if (lq[k].Contains("WATCHDOG")) return false;
                    if (lq[k].Contains("служебный объект выгружен")) known = true;
                }
                if (!known) return false;
                string p = Path.Combine(d, "Player.log");
                // Player.log must have been written no earlier than a minute before launch.
                if (!File.Exists(p) || File.GetLastWriteTime(p) < since.AddMinutes(-1)) return false;
                string pt = TailText(p, 262144);
                if (pt == null || pt.Contains("Crash!!!")) return false;        // чужой сбой в хвосте
                // True if any of the last 25 trimmed non-empty lines starts with a ShutdownMarks
                // entry.
                return pt.Replace("\r", "").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).Reverse().Take(25)
                    .Any(s => ShutdownMarks.Any(k => s.StartsWith(k, StringComparison.Ordinal)));
            }
            catch (Exception e) { Log.Write("Вылет при выходе — проверка: " + e.Message); return false; }
        }

        static string TailText(string path, int max)
        {
            if (!File.Exists(path)) return null;
            // ReadWrite and Delete sharing let the file be read while the game still has it open.
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            { f.Seek(Math.Max(0, f.Length - max), SeekOrigin.Begin); using (var sr = new StreamReader(f, new System.Text.UTF8Encoding(false))) return sr.ReadToEnd(); }
        }

        string[] AppInfo()
        {
            try
            {
                string exe = _upd.InstalledExe; if (exe == null) return null;
                // app.info sits in the folder named after the exe plus "_Data"; a missing file,
                // fewer than two lines or any error gives null, which disables LogDir and
                // CrashDir.
                string[] l = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(exe), Path.GetFileNameWithoutExtension(exe) + "_Data", "app.info"));
                return l.Length >= 2 ? new[] { l[0].Trim(), l[1].Trim() } : null; // компания, игра
            }
            catch { return null; }
        }

        string LogDir() // там Unity кладёт Player.log
        {
            string[] ai = AppInfo();
            // Per-user LocalLow folder under the company and game names.
            return ai == null ? null : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", ai[0], ai[1]);
        }
        string CrashDir() // CrashReporter (монитор вылетов): TEMP\<компания>\<игра>\Crashes
        {
            string[] ai = AppInfo();
            return ai == null ? null : Path.Combine(Path.GetTempPath(), ai[0], ai[1], "Crashes");
        }

        /// <summary>Сведения о системе для отчёта (JSON).</summary>
        public string SysJson()
        {
            return J.Str(new { os = Machine.OsName(), gpu = Machine.Gpu(), ram = Machine.Ram(), pc = Machine.Name, launcher = Program.Version, game = _upd.InstalledVersion });
        }

        /// <summary>Логи в zip: Player.log, Player-prev.log, лог лончера и свежий отчёт CrashReporter (файлы меньше 6 МБ).</summary>
        public string CollectLogs(DateTime? crashSinceUtc = null)
        {
            // The zip goes to the temp folder, and callers are expected to delete it; the name is
            // built from the local time.
            string path = Path.Combine(Path.GetTempPath(), string.Format("teldalio-bug-{0:yyyyMMdd-HHmmss}.zip", DateTime.Now));
            try
            {
                using (var z = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // Copies one file into a new entry; a missing file or one that cannot be
                    // opened is skipped without error.
                    Action<string, string> Add = delegate(string p, string name)
                    {
                        try
                        {
                            if (!File.Exists(p)) return;
                            using (var src = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var dst = z.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal).Open()) src.CopyTo(dst);
                        }
                        catch { } // игра держит логи открытыми — пропускаем
                    };
                    string dir = LogDir();
                    if (dir != null) { Add(Path.Combine(dir, "Player.log"), "Player.log"); Add(Path.Combine(dir, "Player-prev.log"), "Player-prev.log"); }
                    // The launcher log is written from the text Log.ReadPlain returns rather than
                    // copied from a file.
                    string lg = Log.ReadPlain();
                    if (lg != null)
                    {
                        var ze = z.CreateEntry("launcher.log", System.IO.Compression.CompressionLevel.Optimal);
                        using (var w = new StreamWriter(ze.Open(), new System.Text.UTF8Encoding(false))) w.Write(lg);
                    }
                    string cd = CrashDir();
                    if (cd != null && Directory.Exists(cd))
                    {
                        // Only the crash folder with the latest write time is considered.
                        DirectoryInfo di = new DirectoryInfo(cd).GetDirectories().OrderByDescending(delegate(DirectoryInfo d) { return d.LastWriteTimeUtc; }).FirstOrDefault();
                        // After a session, the folder must have been created no more than 5 s
                        // before the session started; with no time given it must have been
                        // modified in the last 3 days, and only files under 6 << 20 = 6,291,456
                        // bytes are added.
                        if (di != null && (crashSinceUtc != null ? di.CreationTimeUtc >= crashSinceUtc.Value.AddSeconds(-5) : (DateTime.UtcNow - di.LastWriteTimeUtc).TotalDays < 3))
                            foreach (FileInfo f in di.GetFiles()) if (f.Length < 6 << 20) Add(f.FullName, "crash/" + f.Name);
                    }
                }
                // An archive over Config.BugLogMaxBytes (12 MiB) is deleted, and the caller receives
                // null.
                if (new FileInfo(path).Length > Config.BugLogMaxBytes) { File.Delete(path); return null; }
                return path;
            }
            catch (Exception e) { Log.Write("Логи: " + e.Message); return null; }
        }
    }
}
