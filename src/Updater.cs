/*
 * Installs, updates and repairs the game in Settings.GameDir. What is installed is a LocalState kept
 * as JSON in the game folder, so it moves with the folder. Run asks the server for the manifest,
 * keeps the files that are already right and has DeltaUpdater build the others, reusing chunks of
 * the files already in the folder. Its temp folder stays inside the game folder between runs, so an
 * interrupted update resumes. Progress goes to OnProgress and ends in done, paused or error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ObtaFen
{
    /// <summary>
    /// Keeps the game folder in step with the server's manifest. Run first compares each manifest
    /// file with the folder, trusting the saved size, hash and write time unless verify is set. It
    /// then passes one file per missing hash to DeltaUpdater and copies the result to every other
    /// path with that hash. Last, it deletes the files only the old state lists and writes the new
    /// state. The busy flag, the shared token source and OnProgress tie Run to Cancel and to its
    /// caller, and the Installed properties re-read the state file on every access.
    /// </summary>
    class Updater
    {
        const string StateName = "teldalio_state.json";
        const string TmpName = ".update";

        readonly Settings _st;
        CancellationTokenSource _cts;
        volatile bool _busy;

        public Action<Progress> OnProgress;
        public bool Busy { get { return _busy; } }

        public Updater(Settings st) { _st = st; }

        string Dir { get { return _st.GameDir; } }
        string Full(string p) { return Path.Combine(Dir, p.Replace('/', Path.DirectorySeparatorChar)); }

        /// <summary>
        /// Any read or parse failure counts as no state, so a damaged state file makes the next Run
        /// hash every file instead of failing.
        /// </summary>
        LocalState State()
        {
            try
            {
                string f = Path.Combine(Dir, StateName);
                return File.Exists(f) ? J.S.Deserialize<LocalState>(File.ReadAllText(f)) : null;
            }
            catch { return null; }
        }

        public string InstalledVersion { get { LocalState s = State(); return s == null ? null : s.version; } }
        public string InstalledExe { get { LocalState s = State(); return s == null || string.IsNullOrEmpty(s.exe) ? null : Full(s.exe); } }
        /// <summary>
        /// Sums the sizes the state records, not the sizes now on disk; 0 when no state or no file
        /// list is recorded.
        /// </summary>
        public long InstalledBytes { get { LocalState s = State(); return s == null || s.files == null ? 0 : s.files.Values.Sum(f => f.s); } }

        /// <summary>
        /// Скачать или починить (verify — пересчитать хеши всех файлов). true — игра в версии
        /// сервера.
        /// </summary>
        public async Task<bool> Run(bool verify)
        {
            // A second Run while one is going returns false at once and reports no progress.
            if (_busy) return false;
            _busy = true;
            // Each run gets its own source. Cancel reaches whichever run set _cts last, and the
            // pause catch below tells this run's cancellation from other
            // OperationCanceledExceptions through the local cts.
            var cts = _cts = new CancellationTokenSource();
            var pr = new Progress { Stage = "check" };
            try
            {
                Report(pr);
                ApiResult r = await Api.Check(InstalledVersion);
                if (!r.Ok) throw new UpdateError(r.Code ?? "error");
                Manifest m = J.S.ConvertToType<Manifest>(J.GetObj(r.Data, "version"));
                if (m == null || m.files == null || string.IsNullOrEmpty(m.version)) throw new UpdateError("no_version");
                pr.Version = m.version;
                LocalState old = State() ?? new LocalState();
                var now = new LocalState { version = m.version, exe = m.exe };
                Directory.CreateDirectory(Dir);

                // Файлы, которые уже на месте, остаются; одинаковые по хешу качаются один раз.
                var need = new Dictionary<string, GameFile>();
                // Done grows by every file checked, present or not, so during the check stage it
                // climbs to Total.
                pr.Total = m.files.Sum(f => f.s); pr.Done = 0; Report(pr);
                await Task.Run(() =>
                {
                    foreach (GameFile f in m.files)
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        var fi = new FileInfo(Full(f.p));
                        LocalFile lf;
                        // && binds tighter than ||, so the file must exist with the manifest size,
                        // and then either the saved record matches size, hash and write time (only
                        // when verify is off) or the file is hashed. For example, with verify off
                        // an untouched file is never read, while a file whose write time changed
                        // is hashed once and, if it still matches, recorded with its new time.
                        bool present = fi.Exists && fi.Length == f.s && (!verify && old.files.TryGetValue(f.p, out lf)
                            && lf.s == f.s && lf.h == f.h && lf.t == fi.LastWriteTimeUtc.Ticks || HashFile(fi.FullName) == f.h);
                        if (present) now.files[f.p] = new LocalFile { s = f.s, h = f.h, t = fi.LastWriteTimeUtc.Ticks };
                        else if (!need.ContainsKey(f.h)) need[f.h] = f;
                        pr.Done += f.s;
                    }
                }, cts.Token);

                if (need.Count > 0)
                {
                    string tmp = Path.Combine(Dir, TmpName);
                    // Every file already in the folder can give chunks, including files about to
                    // be replaced or deleted, but not the partial files in the temp folder itself.
                    List<string> seeds = Directory.GetFiles(Dir, "*", SearchOption.AllDirectories)
                        .Where(p => !p.StartsWith(tmp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToList();
                    var du = new DeltaUpdater(Dir, tmp, pr, Report);
                    await du.Run(need.Values.ToList(), seeds, cts.Token);
                    foreach (GameFile f in m.files)
                    {
                        if (now.files.ContainsKey(f.p)) continue;
                        // Every file not yet recorded has its hash in need, so this lookup always
                        // finds the file that was built for that content.
                        GameFile src = need[f.h];
                        if (src != f)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(Full(f.p)));
                            File.Copy(Full(src.p), Full(f.p), true);
                        }
                        // The write time is read after the build or copy, so the next run's quick
                        // check matches without hashing.
                        now.files[f.p] = new LocalFile { s = f.s, h = f.h, t = File.GetLastWriteTimeUtc(Full(f.p)).Ticks };
                    }
                    Log.Write("Обновление " + m.version + ": из старых файлов " + (du.Reused >> 10) + " КБ, скачано " + (du.Downloaded >> 10) + " КБ");
                }

                // файлы старой версии, которых нет в новой
                foreach (string p in old.files.Keys)
                    if (!now.files.ContainsKey(p)) try { File.Delete(Full(p)); } catch (Exception e) { Log.Write("Удалить " + p + ": " + e.Message); }
                // The state is written only after all files are built and old ones deleted. An
                // interrupted run leaves the old state, and the files it had finished are then
                // found present by hashing.
                File.WriteAllText(Path.Combine(Dir, StateName), J.Str(now));
                // The temp folder is removed only on success, so a paused or failed run leaves it
                // for the next run to resume from.
                try { if (Directory.Exists(Path.Combine(Dir, TmpName))) Directory.Delete(Path.Combine(Dir, TmpName), true); } catch { }
                pr.Stage = "done"; pr.Error = null; pr.Waiting = false;
                return true;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { pr.Stage = "paused"; }
            catch (UpdateError e) { pr.Stage = "error"; pr.Error = e.Code; }
            catch (IOException e) when ((e.HResult & 0xFFFF) == 112) { pr.Stage = "error"; pr.Error = "no_space"; }
            catch (UnauthorizedAccessException) { pr.Stage = "error"; pr.Error = "access"; }
            catch (Exception e) { pr.Stage = "error"; pr.Error = e is IOException ? "io" : "error"; Log.Write("Обновление: " + e); }
            finally
            {
                // Runs on every exit, success included, so the caller always gets one last report
                // with the stage done, paused or error.
                pr.Waiting = false;
                _busy = false;
                Report(pr);
            }
            if (pr.Error != null) Log.Write("Обновление: " + pr.Error);
            return false;
        }

        public void Cancel()
        {
            // The field is read once, so the null test and Cancel act on the same source even if a
            // new Run replaces _cts meanwhile.
            CancellationTokenSource c = _cts;
            if (c != null) c.Cancel();
        }

        /// <summary>Удаляет папку игры: { ok, code, freed } — сколько байт освобождено.</summary>
        public object Uninstall()
        {
            long freed = 0;
            try
            {
                if (Directory.Exists(Dir))
                {
                    // Files go one at a time, with the read-only flag cleared first because
                    // FileInfo.Delete refuses read-only files, so freed counts only bytes actually
                    // removed; Directory.Delete then removes the emptied folders.
                    foreach (FileInfo f in new DirectoryInfo(Dir).GetFiles("*", SearchOption.AllDirectories))
                    {
                        long n = f.Length;
                        f.IsReadOnly = false;
                        f.Delete();
                        freed += n;
                    }
                    Directory.Delete(Dir, true);
                }
                return new { ok = true, code = (string)null, freed = freed };
            }
            catch (Exception e)
            {
                Log.Write("Удалить игру: " + e.Message);
                // freed still reports the bytes removed before the failure.
                return new { ok = false, code = e is UnauthorizedAccessException ? "access" : "io", freed = freed };
            }
        }

        void Report(Progress p)
        {
            if (OnProgress != null) OnProgress(p);
        }

        static string HashFile(string path)
        {
            // Streams the file through a 1 MiB buffer instead of loading it whole, and lets other
            // readers keep it open meanwhile.
            using (var h = SHA256.Create())
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                return Hash.Hex(h.ComputeHash(s));
        }
    }
}
