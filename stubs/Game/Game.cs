/*
 * Stand-in for the game, which is not rebuilt here: a console exe that the launcher starts. It checks
 * th_ticket.dat in its folder and writes what it sees (its arguments, the ticket, the .thx mark as it
 * lies, th_live.dat and the state of th_alive.dat) to Player.log in the folder that the launcher
 * derives from <exe>_Data/app.info. It never reads standard input. It ends when th_live.dat says
 * hard, or when the control file stand-in.quit appears in its folder: "<exit code> [lang=xx] [crash]",
 * where lang goes to lang.txt beside Player.log and crash adds a report folder under
 * <temp>/<company>/<game>/Crashes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

static class Game
{
    static int Main(string[] args)
    {
        string exe = typeof(Game).Assembly.Location, dir = Path.GetDirectoryName(exe);
        string[] ai = File.ReadAllLines(Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + "_Data", "app.info")).Select(l => l.Trim()).ToArray();
        string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", ai[0], ai[1]);
        Directory.CreateDirectory(logDir);
        string log = Path.Combine(logDir, "Player.log");
        if (File.Exists(log)) File.Copy(log, Path.Combine(logDir, "Player-prev.log"), true);
        using (var w = new StreamWriter(log, false) { AutoFlush = true })
        {
            w.WriteLine("args: " + string.Join(" ", args));
            string ticket = Read(Path.Combine(dir, "th_ticket.dat"));
            if (ticket == null) { w.WriteLine("no ticket"); return 2; }
            w.WriteLine("ticket: " + ticket);
            string thx = Directory.GetDirectories(dir, "*_Data").Select(d => Path.Combine(d, "StreamingAssets", ".thx")).FirstOrDefault(File.Exists);
            w.WriteLine(".thx: " + (thx == null ? "none" : File.ReadAllText(thx)));
            string live = null, alive = null;
            while (true)
            {
                string l = Read(Path.Combine(dir, "th_live.dat")), a = Read(Path.Combine(dir, "th_alive.dat"));
                a = a == null ? "none" : a.Split('|')[0];
                if (l != live) w.WriteLine("live: " + (live = l));
                if (a != alive) w.WriteLine("alive: " + (alive = a));
                if (l == "hard") { w.WriteLine("kicked"); w.WriteLine("PlayerConnection::Cleanup"); return 0; }
                string ctl = Path.Combine(dir, "stand-in.quit");
                if (File.Exists(ctl))
                {
                    string[] words = File.ReadAllText(ctl).Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    File.Delete(ctl);
                    foreach (string x in words.Where(x => x.StartsWith("lang="))) File.WriteAllText(Path.Combine(logDir, "lang.txt"), x.Substring(5));
                    if (words.Contains("crash"))
                    {
                        string report = Path.Combine(Path.GetTempPath(), ai[0], ai[1], "Crashes", "Crash_" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
                        Directory.CreateDirectory(report);
                        File.WriteAllText(Path.Combine(report, "error.log"), "stand-in crash, code " + words[0]);
                        w.WriteLine("Crash!!!");
                    }
                    else w.WriteLine("PlayerConnection::Cleanup");
                    return int.Parse(words[0]);
                }
                Thread.Sleep(200);
            }
        }
    }

    static string Read(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch (IOException) { return null; }
    }
}
