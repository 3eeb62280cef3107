// Test helper: the stand-in server with a data folder of its own (game build 1.0.0, news, two sessions written
// here, behind the licence check), and launchers started against it with session.bin written the same way.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ObtaFen.Tests
{
    sealed class World : IDisposable
    {
        /// <summary>
        /// Repo is four folders above the folder of Launcher.Exe; the built server and game exes
        /// are taken from under it.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Launcher.Exe), "..", "..", "..", ".."));
        public const string Token = "tok-1";
        public readonly string Dir, Data, Root, Game, Title;
        public readonly int Port;
        readonly List<string> _out = new List<string>();
        Process _srv;

        public World(string status = "ok", string nick = "-")
        {
            Dir = Launcher.TempDir();
            // Data holds the server's files, Root the launcher's own folder and Game the install
            // target. Title is unique per world, so each world's game logs get their own LocalLow
            // folder.
            Data = Path.Combine(Dir, "data"); Root = Path.Combine(Dir, "launcher"); Game = Path.Combine(Dir, "game");
            Title = "GM-" + Path.GetFileName(Dir);
            AddBuild("1.0.0", false);
            // Each sessions.txt line is token, key, nick, 0 and status. The second session is
            // always ok with nick Taken1, whatever this world was given.
            File.WriteAllText(Path.Combine(Data, "sessions.txt"), Token + " KEY-1 " + nick + " 0 " + status + "\ntok-2 KEY-2 Taken1 0 ok\n");
            File.WriteAllText(Path.Combine(Data, "news.en.json"), "[{\"title\":\"Hello\",\"url\":\"https://example.org/1\"}]");
            File.WriteAllText(Path.Combine(Data, "news.ru.json"), "[{\"title\":\"Привет\"},{\"title\":\"Ещё\"}]");
            Directory.CreateDirectory(Root);
            // session.bin holds the token sealed with DPAPI for the current user, so a launcher
            // started on Root finds a saved token.
            File.WriteAllBytes(Path.Combine(Root, "session.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes(Token), null, DataProtectionScope.CurrentUser));
            // Binding port 0 lets the system pick a free port, which is released again so the
            // server can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            StartServer();
        }

        public string Url { get { return "http://127.0.0.1:" + Port; } }
        public string LogDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "ObtaFen", Title); } }

        public Launcher Start(string server = null) { return new Launcher(Root, server ?? Url, Game); }

        public void StartServer()
        {
            // The server runs under mono with the port and the data folder as arguments;
            // ServerSaid searches its stdout lines, which are collected under a lock.
            var si = new ProcessStartInfo("mono", "\"" + Path.Combine(Repo, "stubs", "Server", "bin", "Release", "net48", "Server.exe") + "\" " + Port + " \"" + Data + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            _srv = Process.Start(si);
            _srv.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.Add(e.Data); };
            _srv.BeginOutputReadLine();
            // Waits at most 100 × 100 ms for the server's start-up line.
            for (int i = 0; i < 100 && !ServerSaid("# stand-in server"); i++) Thread.Sleep(100);
        }

        /// <summary>
        /// Kill errors and a slow exit are ignored, so Dispose does not throw.
        /// </summary>
        public void StopServer() { try { _srv.Kill(); _srv.WaitForExit(5000); } catch { } }

        public bool ServerSaid(string part) { lock (_out) return _out.Any(l => l.Contains(part)); }

        /// <summary>A build of the stand-in game: 1.5 MB of level data, and with changed a few bytes changed and a new file.</summary>
        public void AddBuild(string version, bool changed)
        {
            string b = Path.Combine(Data, "game", version), d = Path.Combine(b, "GoneMissing_Data");
            Directory.CreateDirectory(d);
            File.Copy(Path.Combine(Repo, "stubs", "Game", "bin", "Release", "net48", "GoneMissing.exe"), Path.Combine(b, "GoneMissing.exe"));
            File.WriteAllText(Path.Combine(d, "app.info"), "ObtaFen\n" + Title + "\n");
            // Random seeded with 1 gives every build the same 1,500,000 level bytes. When changed
            // is true, the low bit of byte 700,000 is flipped and extra.txt is added holding the
            // version.
            var level = new byte[1500000];
            new Random(1).NextBytes(level);
            if (changed) { level[700000] ^= 1; File.WriteAllText(Path.Combine(d, "extra.txt"), version); }
            File.WriteAllBytes(Path.Combine(d, "level0"), level);
            // level0.copy repeats the same bytes under a second name.
            File.WriteAllBytes(Path.Combine(d, "level0.copy"), level);
        }

        /// <summary>The launcher's log, unsealed.</summary>
        public string LauncherLog()
        {
            // Skips the header line and unseals each later line from Base64 through Vault.
            return string.Join("\n", File.ReadAllLines(Path.Combine(Root, "launcher.log")).Skip(1)
                .Select(l => Encoding.UTF8.GetString(Vault.Unprotect(Convert.FromBase64String(l)))));
        }

        /// <summary>
        /// Returns an empty string until the server has written events.txt.
        /// </summary>
        public string Events() { string f = Path.Combine(Data, "events.txt"); return File.Exists(f) ? File.ReadAllText(f) : ""; }

        public void Dispose() { StopServer(); }
    }
}
