/*
 * Stand-in for the game server, which is not rebuilt here: an HttpListener on 127.0.0.1 that answers
 * the launcher's requests from a data folder. Usage: mono Server.exe <port> <data folder>.
 * Data folder:
 *   sessions.txt         a line a session: token key nick(or -) tester(0/1) heartbeat-status; read on
 *                        every request. Activation (a licence check) refuses every key, so tests and
 *                        tries write this file, and the launcher's session.bin, themselves.
 *   game/<version>/      the game builds; the newest version is current, its exe the .exe at the top
 *   news.<lang>.json     the news items for a language (a JSON array)
 *   launcher/EltaNia.exe a launcher build offered to older launchers (EltaNia.exe.sig beside it: its
 *                        signature, if any; this stand-in cannot sign)
 *   rate.txt             if present, packs are sent at this many bytes per second
 * Written by the server: cache/ (packs and chunk indexes of each build, made with the launcher's own
 * Cdc and Hash), events.txt, installs.txt, reviews/, bugs/<n>/. Each request is printed as "# <method> <path> <status>".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using ObtaFen;

namespace StandIn
{
    static class Server
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly object Lock = new object();
        static readonly Dictionary<string, Dictionary<string, object>> Builds = new Dictionary<string, Dictionary<string, object>>();
        static readonly Dictionary<long, DateTime> Plays = new Dictionary<long, DateTime>();
        static string Data;
        static long _lastPlay;

        static int Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Data = Path.GetFullPath(args[1]);
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            Console.WriteLine("# stand-in server on http://127.0.0.1:" + port + "/ with data in " + Data);
            while (true)
            {
                HttpListenerContext c = l.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }

        static void Serve(HttpListenerContext c)
        {
            int status = 200;
            try
            {
                object reply = Answer(c.Request, c.Response);
                status = c.Response.StatusCode;
                if (reply != null) Send(c.Response, Encoding.UTF8.GetBytes(Json.Serialize(reply)), "application/json");
            }
            catch (Exception e)
            {
                status = 500;
                Console.WriteLine("# " + e);
                try { c.Response.StatusCode = 500; Send(c.Response, Encoding.UTF8.GetBytes("{\"ok\":false,\"code\":\"server\"}"), "application/json"); } catch { }
            }
            Console.WriteLine("# " + c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " " + status);
            try { c.Response.Close(); } catch { }
        }

        static void Send(HttpListenerResponse r, byte[] body, string type)
        {
            r.ContentType = type;
            r.ContentLength64 = body.Length;
            r.OutputStream.Write(body, 0, body.Length);
        }

        static object Refuse(HttpListenerResponse r, int status, string code)
        {
            r.StatusCode = status;
            return new { ok = false, code };
        }

        static object Answer(HttpListenerRequest q, HttpListenerResponse r)
        {
            string path = q.Url.AbsolutePath;
            byte[] raw;
            using (var ms = new MemoryStream()) { q.InputStream.CopyTo(ms); raw = ms.ToArray(); }
            Dictionary<string, object> body = q.ContentType != null && q.ContentType.StartsWith("application/json")
                ? Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw)) ?? new Dictionary<string, object>()
                : new Dictionary<string, object>();

            if (path == "/api/activate") return Refuse(r, 403, "bad_key");   // the licence check: no key passes here
            if (path == "/dl/launcher")
            {
                string exe = Path.Combine(Data, "launcher", "EltaNia.exe");
                if (!File.Exists(exe)) return Refuse(r, 404, "no_file");
                Send(r, File.ReadAllBytes(exe), "application/octet-stream");
                return null;
            }
            if (!path.StartsWith("/api/")) return Refuse(r, 404, "not_found");

            string auth = q.Headers["Authorization"] ?? "";
            string[] me = auth.StartsWith("Bearer ") ? Sessions().FirstOrDefault(s => s[0] == auth.Substring(7)) : null;
            if (me == null) return path.StartsWith("/api/idx/") || path.StartsWith("/api/pack/") ? Refuse(r, 403, "denied") : Refuse(r, 401, "no_session");

            switch (path)
            {
                case "/api/check":
                    return new { ok = true, key = me[1], nick = Nick(me), tester = me[3] == "1", version = Current(), launcher = Launcher(Get(body, "launcherVersion")) };
                case "/api/hello":
                    if (Get(body, "installId") != null) lock (Lock) File.AppendAllText(Path.Combine(Data, "installs.txt"), Get(body, "installId") + "\n");
                    string v = Current() == null ? null : (string)Current()["version"];
                    return new { ok = true, launcher = Launcher(Get(body, "launcherVersion")), game = new { all = v, testers = v } };
                case "/api/ticket":
                {
                    var cur = Current();
                    if (cur == null) return Refuse(r, 404, "no_game");
                    string ticket = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(new { tag = me[3] == "1" ? "testers" : "all", nick = Nick(me) })));
                    string sig;
                    using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(me[0]))) sig = Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(ticket)));
                    return new { ok = true, ticket, sig, exp = DateTimeOffset.UtcNow.AddHours(48).ToUnixTimeMilliseconds(), version = cur["version"] };
                }
                case "/api/nick":
                {
                    string nick = Get(body, "nick"), why = NickRule(me, nick);
                    if (why == "bad") return Refuse(r, 400, "bad_nick");
                    if (why == "taken") return Refuse(r, 409, "nick_taken");
                    lock (Lock)
                    {
                        var all = Sessions();
                        foreach (var s in all) if (s[0] == me[0]) s[2] = nick;
                        File.WriteAllLines(Path.Combine(Data, "sessions.txt"), all.Select(s => string.Join(" ", s)));
                    }
                    return new { ok = true, nick };
                }
                case "/api/nick/check":
                {
                    string why = NickRule(me, q.QueryString["nick"]);
                    return new { ok = true, free = why == null, bad = why == "bad", same = why == "same" };
                }
                case "/api/news":
                {
                    string f = Path.Combine(Data, "news." + Regex.Replace(q.QueryString["lang"] ?? "", "[^a-z]", "") + ".json");
                    return new { ok = true, items = File.Exists(f) ? Json.DeserializeObject(File.ReadAllText(f)) : new object[0] };
                }
                case "/api/online":
                    lock (Lock) return new { ok = true, online = Plays.Count(p => (DateTime.UtcNow - p.Value).TotalMinutes < 3) };
                case "/api/event":
                    return Event(me, body);
                case "/api/review":
                    Save("reviews", me, raw, ".json");
                    return new { ok = true };
                case "/api/bug":
                {
                    string dir = Save("bugs", me, null, "");
                    foreach (var part in Multipart(q.ContentType, raw))
                        File.WriteAllBytes(Path.Combine(dir, part.Key == "log" ? "logs.zip" : part.Key + ".txt"), part.Value);
                    return new { ok = true };
                }
            }
            if (path.StartsWith("/api/idx/") || path.StartsWith("/api/pack/"))
            {
                string f = Path.Combine(Data, "cache", path.StartsWith("/api/idx/") ? "idx" : "packs", Path.GetFileName(Uri.UnescapeDataString(path)));
                if (!File.Exists(f)) return Refuse(r, 404, "no_file");
                byte[] all = File.ReadAllBytes(f);
                Match m = Regex.Match(q.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d+)$");
                if (!m.Success) { Send(r, all, "application/octet-stream"); return null; }
                long a = long.Parse(m.Groups[1].Value), b = Math.Min(long.Parse(m.Groups[2].Value), all.Length - 1);
                if (a > b) return Refuse(r, 416, "range");
                r.StatusCode = 206;
                r.AddHeader("Content-Range", "bytes " + a + "-" + b + "/" + all.Length);
                Console.WriteLine("# range " + Path.GetFileName(f) + " " + a + "-" + b);
                string rate = Path.Combine(Data, "rate.txt");
                if (!File.Exists(rate)) { Send(r, all.Skip((int)a).Take((int)(b - a + 1)).ToArray(), "application/octet-stream"); return null; }
                // rate.txt: bytes per second, to see a download's progress and pause it
                int bps = int.Parse(File.ReadAllText(rate).Trim());
                r.ContentLength64 = b - a + 1;
                for (long at = a; at <= b; at += bps / 10)
                {
                    r.OutputStream.Write(all, (int)at, (int)Math.Min(bps / 10, b + 1 - at));
                    Thread.Sleep(100);
                }
                return null;
            }
            return Refuse(r, 404, "not_found");
        }

        static object Event(string[] me, Dictionary<string, object> body)
        {
            string kind = Get(body, "kind");
            lock (Lock) File.AppendAllText(Path.Combine(Data, "events.txt"), Json.Serialize(new { time = DateTime.UtcNow.ToString("o"), nick = Nick(me), kind, data = body.ContainsKey("data") ? body["data"] : null }) + "\n");
            var d = body.ContainsKey("data") ? body["data"] as Dictionary<string, object> : null;
            lock (Lock)
            {
                if (kind == "game_start") { Plays[++_lastPlay] = DateTime.UtcNow; return new { ok = true, playId = _lastPlay }; }
                long id = d != null && d.ContainsKey("playId") ? Convert.ToInt64(d["playId"]) : 0;
                if (kind == "heartbeat" && Plays.ContainsKey(id)) Plays[id] = DateTime.UtcNow;
                if (kind == "game_end") Plays.Remove(id);
            }
            return kind == "heartbeat" ? (object)new { ok = true, status = me[4] } : new { ok = true };
        }

        static List<string[]> Sessions()
        {
            string f = Path.Combine(Data, "sessions.txt");
            return !File.Exists(f) ? new List<string[]>() : File.ReadAllLines(f).Select(l => l.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(s => s.Length >= 5).ToList();
        }

        static string Nick(string[] s) { return s[2] == "-" ? null : s[2]; }

        /// <summary>null when the nick is free for this session; bad, same or taken otherwise.</summary>
        static string NickRule(string[] me, string nick)
        {
            if (nick == null || !Regex.IsMatch(nick, "^[A-Za-z0-9_]{3,16}$")) return "bad";
            if (string.Equals(Nick(me), nick, StringComparison.OrdinalIgnoreCase)) return "same";
            return Sessions().Any(s => s[0] != me[0] && string.Equals(Nick(s), nick, StringComparison.OrdinalIgnoreCase)) ? "taken" : null;
        }

        static string Get(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null;
        }

        /// <summary>Saves under <data>/<folder>/<n><ext> (a folder when ext is empty); returns the path.</summary>
        static string Save(string folder, string[] me, byte[] content, string ext)
        {
            lock (Lock)
            {
                string dir = Path.Combine(Data, folder);
                Directory.CreateDirectory(dir);
                int n = Directory.GetFileSystemEntries(dir).Length + 1;
                string p = Path.Combine(dir, n + ext);
                if (content != null) File.WriteAllBytes(p, content);
                else { Directory.CreateDirectory(p); File.WriteAllText(Path.Combine(p, "from.txt"), me[1] + " " + me[2]); }
                return p;
            }
        }

        static IEnumerable<KeyValuePair<string, byte[]>> Multipart(string type, byte[] raw)
        {
            string boundary = "--" + Regex.Match(type ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(raw);   // one char a byte
            foreach (string part in text.Split(new[] { boundary }, StringSplitOptions.None))
            {
                int head = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                Match name = Regex.Match(part, "name=\"?([^\";\r\n]+)");
                if (head < 0 || !name.Success) continue;
                string content = part.Substring(head + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                yield return new KeyValuePair<string, byte[]>(name.Groups[1].Value, Encoding.GetEncoding("ISO-8859-1").GetBytes(content));
            }
        }

        static object Launcher(string callerVersion)
        {
            string exe = Path.Combine(Data, "launcher", "EltaNia.exe");
            Version mine, theirs;
            if (!File.Exists(exe) || !Version.TryParse(callerVersion ?? "", out theirs)) return null;
            mine = AssemblyName.GetAssemblyName(exe).Version;
            string v = mine.ToString(3);
            if (Version.Parse(v) <= theirs) return null;
            byte[] b = File.ReadAllBytes(exe);
            string sig = File.Exists(exe + ".sig") ? File.ReadAllText(exe + ".sig").Trim() : null;
            return new { version = v, sha256 = Hash.Sha256Hex(b), sig };
        }

        /// <summary>The manifest of the newest build, made on first use.</summary>
        static Dictionary<string, object> Current()
        {
            string games = Path.Combine(Data, "game");
            string newest = !Directory.Exists(games) ? null : Directory.GetDirectories(games).Select(Path.GetFileName)
                .Where(n => { Version x; return Version.TryParse(n, out x); }).OrderByDescending(Version.Parse).FirstOrDefault();
            if (newest == null) return null;
            lock (Lock)
            {
                if (!Builds.ContainsKey(newest)) Builds[newest] = Build(newest);
                return Builds[newest];
            }
        }

        /// <summary>
        /// Splits every file of a build with Cdc, stores each distinct chunk once in the build's pack
        /// (Deflate where that is smaller) and writes each file's index in ChunkIndex's layout.
        /// </summary>
        static Dictionary<string, object> Build(string version)
        {
            string dir = Path.Combine(Data, "game", version), cache = Path.Combine(Data, "cache");
            Directory.CreateDirectory(Path.Combine(cache, "idx"));
            Directory.CreateDirectory(Path.Combine(cache, "packs"));
            string packName = version + ".pack";
            var seen = new Dictionary<string, long[]>();   // md5 → off, stored, raw, kind
            var files = new List<object>();
            long size = 0;
            using (var pack = File.Create(Path.Combine(cache, "packs", packName)))
            using (var md5 = MD5.Create())
            {
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                {
                    byte[] all = File.ReadAllBytes(f);
                    var chunks = new List<KeyValuePair<byte[], long[]>>();
                    Cdc.Split(new MemoryStream(all), (off, len, buf, at) =>
                    {
                        byte[] h = md5.ComputeHash(buf, at, len);
                        string key = Hash.Hex(h);
                        long[] e;
                        if (!seen.TryGetValue(key, out e))
                        {
                            byte[] z;
                            using (var ms = new MemoryStream())
                            {
                                using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, true)) ds.Write(buf, at, len);
                                z = ms.ToArray();
                            }
                            bool deflate = z.Length < len;
                            e = seen[key] = new long[] { pack.Position, deflate ? z.Length : len, len, deflate ? 1 : 0 };
                            if (deflate) pack.Write(z, 0, z.Length); else pack.Write(buf, at, len);
                        }
                        chunks.Add(new KeyValuePair<byte[], long[]>(h, e));
                    });
                    var ix = new MemoryStream();
                    using (var w = new BinaryWriter(ix))
                    {
                        w.Write(Encoding.ASCII.GetBytes("TCI1")); w.Write((long)all.Length); w.Write(chunks.Count);
                        w.Write(1); w.Write(Encoding.UTF8.GetByteCount(packName)); w.Write(Encoding.UTF8.GetBytes(packName));
                        foreach (var c in chunks) { w.Write(c.Key); w.Write(0); w.Write(c.Value[0]); w.Write((int)c.Value[1]); w.Write((int)c.Value[2]); w.Write((byte)c.Value[3]); }
                    }
                    byte[] idx = ix.ToArray();
                    string isha = Hash.Sha256Hex(idx);
                    File.WriteAllBytes(Path.Combine(cache, "idx", isha), idx);
                    files.Add(new Dictionary<string, object> { { "p", f.Substring(dir.Length + 1).Replace('\\', '/') }, { "s", all.Length }, { "h", Hash.Sha256Hex(all) }, { "i", isha } });
                    size += all.Length;
                }
                string exe = Directory.GetFiles(dir, "*.exe").Select(Path.GetFileName).FirstOrDefault();
                Console.WriteLine("# built " + version + ": " + files.Count + " files, " + seen.Count + " chunks, pack " + pack.Length + " bytes");
                return new Dictionary<string, object> { { "version", version }, { "exe", exe }, { "size", size }, { "files", files }, { "fmt", 1 }, { "dl", pack.Length } };
            }
        }
    }
}
