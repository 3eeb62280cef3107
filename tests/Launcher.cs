// Test harness: runs the real EltaNia.exe under Mono with its WebView2 stand-in and talks to it as the page would.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace ObtaFen.Tests
{
    sealed class Launcher : IDisposable
    {
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public static string Exe { get { return typeof(ObtaFen.Program).Assembly.Location; } }
        public readonly string Root;
        readonly Process _p;
        readonly List<string> _lines = new List<string>();   // output lines not yet taken
        int _id;

        /// <summary>Root: the launcher's data folder; settings.json there (the plain legacy form) sets its game folder.</summary>
        public Launcher(string root, string server = null, string gameDir = null, string args = "--no-install")
        {
            Root = root;
            Directory.CreateDirectory(root);
            if (gameDir != null && !File.Exists(Path.Combine(root, "settings.dat")))
                File.WriteAllText(Path.Combine(root, "settings.json"), Json.Serialize(new { GameDir = gameDir }));
            var si = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = root
            };
            si.EnvironmentVariables["TELDALIO_LAUNCHER_ROOT"] = root;
            if (server != null) si.EnvironmentVariables["TELDALIO_LAUNCHER_SERVER"] = server;
            _p = Process.Start(si);
            _p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _p.BeginOutputReadLine();
            Line(l => l.StartsWith("# GET https://app.teldalio/index.html"));
        }

        public void Send(string line) { _p.StandardInput.WriteLine(line); _p.StandardInput.Flush(); }

        /// <summary>Takes the first output line not yet taken that matches, waiting up to the time given.</summary>
        public string Line(Func<string, bool> match, int sec = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(sec);
            lock (_lines)
                while (true)
                {
                    int i = _lines.FindIndex(l => match(l));
                    if (i >= 0) { string l = _lines[i]; _lines.RemoveAt(i); return l; }
                    if (!Monitor.Wait(_lines, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds))) break;
                }
            throw new TimeoutException("no such line from the launcher");
        }

        /// <summary>Forgets the output so far.</summary>
        public void Skip() { lock (_lines) _lines.Clear(); }

        /// <summary>Sends a page command and returns its reply {id, ok, result, error}.</summary>
        public Dictionary<string, object> Ask(string cmd, object args = null, int sec = 30)
        {
            string id = "t" + (++_id);
            Send(Json.Serialize(new { id, cmd, args }));
            return Json.Deserialize<Dictionary<string, object>>(Line(l => l.StartsWith("{\"id\":\"" + id + "\""), sec));
        }

        public static Dictionary<string, object> Result(Dictionary<string, object> reply) { return (Dictionary<string, object>)reply["result"]; }

        /// <summary>Waits for an event pushed by the launcher and returns its data.</summary>
        public object Event(string name, Func<Dictionary<string, object>, bool> match = null, int sec = 60)
        {
            var e = Json.Deserialize<Dictionary<string, object>>(Line(l => l.StartsWith("{\"event\":\"" + name + "\"")
                && (match == null || match(Json.Deserialize<Dictionary<string, object>>(l)["data"] as Dictionary<string, object>)), sec));
            return e["data"];
        }

        public bool Exits(int sec) { return _p.WaitForExit(sec * 1000); }

        public void Dispose()
        {
            try { if (!_p.HasExited) _p.Kill(); _p.WaitForExit(5000); } catch { }
        }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "eltania-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
