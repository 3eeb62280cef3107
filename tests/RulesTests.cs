/*
 * Checks the launcher's rules one unit at a time. Each test builds its own input, and where the
 * code under test talks to the server, a Listener at Config.Server answers it. RulesTests covers
 * the chunk index format, the updater's trust in its saved state, self-install and cleanup, the
 * move of legacy settings and the sealed log. RunRulesTests covers ticket preparation, a retried
 * pack download, a session whose game exits before game_start is answered, and the exit crash
 * check. The tests share Paths.Root, the API token and the Listener's fixed address, so they rely
 * on running one at a time, as the assembly attribute in StartTests sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace ObtaFen.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Builds a chunk index blob in this order: the ASCII magic, the total size as a long, the
        /// chunk count, and a one-entry pack list (count 1, name length 4, name "p000"). Then, per
        /// chunk, it writes 16 zero hash bytes, a zero int, the chunk's offset in the pack as a
        /// long, a stored length of raw minus one, the raw length and a flag byte of 1. Offsets run
        /// back to back over the stored lengths, so raws 100 and 200 get offsets 0 and 99.
        /// </summary>
        static byte[] Index(long size, params int[] raws)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("TCI1")); w.Write(size); w.Write(raws.Length);
                w.Write(1); w.Write(4); w.Write(Encoding.UTF8.GetBytes("p000"));
                long off = 0;
                // BinaryWriter writes ints and longs little-endian at fixed widths, so each chunk
                // record is 16 + 4 + 8 + 4 + 4 + 1 = 37 bytes.
                foreach (int r in raws) { w.Write(new byte[16]); w.Write(0); w.Write(off); w.Write(r - 1); w.Write(r); w.Write((byte)1); off += r - 1; }
            }
            return ms.ToArray();
        }

        [Fact]
        public void ChunkIndexParsesItsLayoutAndRefusesBrokenOnes()
        {
            // Raws 100 and 200 add up to the declared 300, so this parses. At holds each chunk's
            // start in the whole file (0, 100), Off its start in the pack (0, 99), Stored[1] is
            // 200 − 1 = 199, and Md5 is two 16-byte hashes laid end to end, 32 bytes.
            ChunkIndex x = ChunkIndex.Parse(Index(300, 100, 200));
            Assert.Equal(2, x.Count);
            Assert.Equal(new[] { "p000" }, x.Packs);
            Assert.Equal(new long[] { 0, 100 }, x.At);
            Assert.Equal(new long[] { 0, 99 }, x.Off);
            // Only the second stored length, 199, is compared; Take(1) cuts the literal down to
            // that single value.
            Assert.Equal(new[] { 199, 0 }.Take(1), x.Stored.Skip(1));
            Assert.Equal(32, x.Md5.Length);
            // The declared 301 is one more than 100 + 200, and Parse must refuse the mismatch.
            Assert.ThrowsAny<Exception>(() => ChunkIndex.Parse(Index(301, 100, 200)));          // pieces don't add up
            // 40 bytes keep the 16-byte header and the 12-byte pack list but only 12 bytes of the
            // first 37-byte chunk record.
            Assert.ThrowsAny<Exception>(() => ChunkIndex.Parse(Index(300, 100, 200).Take(40).ToArray())); // cut short
            // Changing the first magic byte must fail even though every length still fits.
            var bad = Index(300, 100, 200); bad[0] = (byte)'X';
            Assert.ThrowsAny<Exception>(() => ChunkIndex.Parse(bad));
        }

        [Fact]
        public async System.Threading.Tasks.Task UpdaterTrustsItsStateUnlessVerifyingAndReportsOffline()
        {
            // The same Settings and Updater serve every run below, so each later run starts from
            // what the earlier ones recorded.
            string dir = Launcher.TempDir(), file = Path.Combine(dir, "Game.exe");
            var st = new Settings { GameDir = dir };
            var stages = new List<string>();
            // Each progress report is kept as stage:error, so the last entry shows how a run
            // ended.
            var upd = new Updater(st) { OnProgress = p => stages.Add(p.Stage + ":" + p.Error) };

            // nothing listens: the check's code ends the run
            Assert.False(await upd.Run(false));
            Assert.Equal("error:offline", stages.Last());

            byte[] good = Encoding.UTF8.GetBytes("game v1");
            File.WriteAllBytes(file, good);
            // A fixed UTC write time lets the later rewrite put back exactly the timestamp the
            // first run saw.
            var t = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(file, t);
            // The Listener serializes anonymous objects to JSON, so these member names are the
            // names sent on the wire; s is the byte count and h the SHA-256 hex of the good
            // content.
            var manifest = new { ok = true, version = new { version = "1.0.0", exe = "Game.exe", files = new[] { new { p = "Game.exe", s = good.Length, h = Hash.Sha256Hex(good), i = "00" } } } };
            // Only /api/check gets a real answer. Every other path gets 403, and that is what
            // makes the download in the verify run end as denied.
            using (new Listener(rq => rq.Url.AbsolutePath == "/api/check" ? Listener.Reply(200, manifest) : Listener.Reply(403, new { ok = false })))
            {
                // no state yet: the file is hashed and found right
                bool ok = await upd.Run(false);
                Assert.True(ok, string.Join(",", stages));
                Assert.Equal("1.0.0", upd.InstalledVersion);
                Assert.Equal(file, upd.InstalledExe);
                Assert.Equal(good.Length, upd.InstalledBytes);

                // same size and write time as its entry: taken as present without hashing
                File.WriteAllBytes(file, Encoding.UTF8.GetBytes("game v2"));
                File.SetLastWriteTimeUtc(file, t);
                Assert.True(await upd.Run(false), string.Join(",", stages));

                // verify hashes it, and the damaged file goes to DeltaUpdater (refused here)
                Assert.False(await upd.Run(true));
                Assert.Equal("error:denied", stages.Last());
                // Busy must drop back to false even when a run ends in an error.
                Assert.False(upd.Busy);
            }
        }

        [Fact]
        public void InstallerCopiesItselfAndCleansOldVersions()
        {
            Paths.Ensure();
            // Deleting the installed copy first means EnsureInstalled has to put it in place; the
            // byte comparison with the running exe then checks that copy.
            if (File.Exists(Paths.InstalledExe)) File.Delete(Paths.InstalledExe);
            Assert.True(Installer.EnsureInstalled());
            Assert.Equal(File.ReadAllBytes(Launcher.Exe), File.ReadAllBytes(Paths.InstalledExe));
            // The uninstall entry under the current user's hive must run the installed exe, quoted
            // so spaces in the path survive, with --uninstall.
            using (var k = Registry.CurrentUser.OpenSubKey(Installer.UninstallKey))
                Assert.Equal("\"" + Paths.InstalledExe + "\" --uninstall", k.GetValue("UninstallString"));

            // Sets up a folder for an older version and one for Program.Version, a leftover
            // .old.exe copy and a plain ticket.json. CleanupOld then shows each rule: other
            // version folders go, the current one stays, the leftover goes, and the plain ticket
            // moves into the sealed ticket.dat.
            string bin = Path.Combine(Paths.Root, "bin");
            Directory.CreateDirectory(Path.Combine(bin, "0.9.0"));
            Directory.CreateDirectory(Path.Combine(bin, Program.Version));
            File.WriteAllText(Paths.InstalledExe + ".old.exe", "old");
            // ticket.dat is removed first, so whatever it holds afterwards can only have come from
            // ticket.json.
            File.Delete(Path.Combine(Paths.Root, "ticket.dat"));
            File.WriteAllText(Path.Combine(Paths.Root, "ticket.json"), "{\"ticket\":\"t\"}");
            Installer.CleanupOld();
            Assert.False(Directory.Exists(Path.Combine(bin, "0.9.0")));
            Assert.True(Directory.Exists(Path.Combine(bin, Program.Version)));
            Assert.False(File.Exists(Paths.InstalledExe + ".old.exe"));
            Assert.False(File.Exists(Path.Combine(Paths.Root, "ticket.json")));
            // Vault.ReadText unseals the file, so this proves the JSON text came through the move
            // unchanged.
            Assert.Equal("{\"ticket\":\"t\"}", Vault.ReadText(Path.Combine(Paths.Root, "ticket.dat")));
        }

        [Fact]
        public void SettingsTakeTheLegacyFileAndSealIt()
        {
            Paths.Ensure();
            // With no current settings file, Load has to fall back to the legacy JSON.
            File.Delete(Paths.SettingsFile);
            // The legacy JSON sets Lang, GameDir and Tray but not Background, so Background being
            // true shows that defaults fill the keys the old file lacks.
            File.WriteAllText(Paths.LegacySettingsFile, "{\"Lang\":\"en\",\"GameDir\":\"/tmp/g\",\"Tray\":false}");
            Settings st = Settings.Load();
            Assert.Equal("en", st.Lang);
            Assert.False(st.Tray);
            Assert.True(st.Background);
            // InstallId is not in the legacy file, so Load has to make one. A second Load
            // returning the same value shows it was saved to the new file, since the legacy one is
            // gone by then.
            Assert.False(string.IsNullOrEmpty(st.InstallId));
            Assert.False(File.Exists(Paths.LegacySettingsFile));
            Assert.Equal(st.InstallId, Settings.Load().InstallId);
        }

        [Fact]
        public void LogUpgradesAPlainLogAndReadsItBack()
        {
            Paths.Ensure();
            // _upgraded is static and is set once per process. Resetting it makes the next Write
            // upgrade the plain file again, whatever earlier tests have already logged.
            typeof(Log).GetField("_upgraded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // The plain log starts with a UTF-8 byte-order mark and has an empty line; neither may
            // come back as text.
            File.WriteAllText(Paths.LogFile, "\uFEFFold line one\r\n\r\nold line two\r\n");
            Log.Write("new line");
            string[] raw = File.ReadAllLines(Paths.LogFile);
            // After the upgrade the first line is the format header, and the old lines are no
            // longer stored in readable form.
            Assert.Equal("#TELDALIO-LOG-1", raw[0]);
            Assert.DoesNotContain(raw, l => l.Contains("old line"));
            // A raw line that was never sealed must not break reading; ReadPlain puts its fixed
            // marker line in its place.
            File.AppendAllText(Paths.LogFile, "not-a-sealed-line\r\n");
            string plain = Log.ReadPlain();
            // The byte-order mark and the blank line are dropped, the two old lines come first in
            // their order, and the new entry follows after a prefix that ends in a space.
            Assert.StartsWith("old line one\r\nold line two\r\n", plain);
            Assert.Contains(" new line\r\n", plain);
            Assert.EndsWith("[строка не прочитана]\r\n", plain);
        }
    }
}

namespace ObtaFen.Tests
{
    public class RunRulesTests
    {
        /// <summary>
        /// Builds a server ticket reply. The ticket is the Base64 of a small JSON object and sig a
        /// fixed Base64 text; exp is the expiry in Unix milliseconds, which the freshness checks
        /// below rely on, and version is the game version the ticket is for.
        /// </summary>
        static Dictionary<string, object> TicketReply(string version, long exp)
        {
            string t = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"tag\":\"all\"}"));
            return new Dictionary<string, object> { { "ok", true }, { "ticket", t }, { "sig", "c2ln" }, { "exp", exp }, { "version", version } };
        }

        [Fact]
        public async System.Threading.Tasks.Task TicketPrepareTakesTheServersOrAFreshSavedOne()
        {
            // The game folder gets a G_Data folder, which the .thx file is later found under;
            // store is the launcher's sealed saved ticket under Paths.Root.
            string game = Launcher.TempDir(), store = Path.Combine(Paths.Root, "ticket.dat");
            Directory.CreateDirectory(Path.Combine(game, "G_Data"));
            var st = new Settings();
            // later is an hour ahead, so a ticket with this exp counts as fresh for the whole
            // test.
            long later = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
            Paths.Ensure();
            // Removing any saved ticket keeps an earlier run's copy from answering the offline
            // checks.
            File.Delete(store);
            Api.UseToken("t");
            Dictionary<string, object> answer = TicketReply("1.1", later);
            // The lambda reads answer on every request, so setting it to null below turns later
            // replies into a 403 with code banned.
            using (new Listener(rq => answer == null ? Listener.Reply(403, new { ok = false, code = "banned" }) : Listener.Reply(200, answer)))
            {
                // The server offers 1.1 while the game is at 1.0, so Prepare asks for an update
                // and writes no ticket file.
                Assert.Equal("update", await Ticket.Prepare(st, game, "1.0"));
                Assert.False(File.Exists(Path.Combine(game, Ticket.TicketName)));
                // With matching versions, Prepare returns null for success and writes three files:
                // the ticket file carrying the version as v, the live file holding ok, and .thx
                // under G_Data/StreamingAssets.
                Assert.Null(await Ticket.Prepare(st, game, "1.1"));
                Assert.Contains("\"v\":\"1.1\"", File.ReadAllText(Path.Combine(game, Ticket.TicketName)));
                Assert.Equal("ok", File.ReadAllText(Path.Combine(game, Ticket.LiveName)));
                Assert.True(File.Exists(Path.Combine(game, "G_Data", "StreamingAssets", ".thx")));
                answer = null;
                // A refusal comes back as the server's code string.
                Assert.Equal("banned", await Ticket.Prepare(st, game, "1.1"));
            }
            // offline: the saved ticket, while it is fresh and of this version
            File.Delete(Path.Combine(game, Ticket.TicketName));
            Assert.Null(await Ticket.Prepare(st, game, "1.1"));
            Assert.True(File.Exists(Path.Combine(game, Ticket.TicketName)));
            // The saved ticket is for 1.1, so asking for 1.2 offline finds nothing usable.
            Assert.Equal("offline_no_ticket", await Ticket.Prepare(st, game, "1.2"));
            // later − 7,200,000 ms is one hour in the past, so this saved 1.1 ticket is stale and
            // refused.
            Vault.WriteText(store, Launcher.Json.Serialize(TicketReply("1.1", later - 7200000)));
            Assert.Equal("offline_no_ticket", await Ticket.Prepare(st, game, "1.1"));
            Api.UseToken(null);
        }

        [Fact]
        public async System.Threading.Tasks.Task DeltaUpdaterRetriesAFailedRange()
        {
            // The whole file is a single chunk. The hand-built index declares the content length
            // as the total, one chunk, one pack named "p", the content's real MD5, offset 0,
            // stored and raw lengths both equal to the content length, and a last byte of 0,
            // unlike Index above.
            byte[] content = Encoding.UTF8.GetBytes("the whole file, one chunk");
            byte[] md5;
            using (var m = MD5.Create()) md5 = m.ComputeHash(content);
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("TCI1")); w.Write((long)content.Length); w.Write(1);
                w.Write(1); w.Write(1); w.Write(Encoding.UTF8.GetBytes("p"));
                w.Write(md5); w.Write(0); w.Write(0L); w.Write(content.Length); w.Write(content.Length); w.Write((byte)0);
            }
            byte[] idx = ms.ToArray();
            // packs counts every request that isn't for the index; the first one gets a 500 and
            // later ones a 206 carrying the whole content.
            int packs = 0;
            string dir = Launcher.TempDir();
            using (new Listener(rq => rq.Url.AbsolutePath.StartsWith("/api/idx/") ? Listener.Reply(200, idx)
                : ++packs == 1 ? Listener.Reply(500, new { ok = false }) : Listener.Reply(206, content)))
            {
                var du = new DeltaUpdater(dir, Path.Combine(dir, ".tmp"), new Progress(), p => { });
                // h and i are the SHA-256 hex of the content and of the index bytes exactly as the
                // Listener serves them.
                var f = new GameFile { p = "a/f.bin", s = content.Length, h = Hash.Sha256Hex(content), i = Hash.Sha256Hex(idx) };
                await du.Run(new List<GameFile> { f }, new List<string>(), System.Threading.CancellationToken.None);
            }
            // Exactly two pack requests means one failure and one retry, after which the file is
            // written at its relative path under dir.
            Assert.Equal(2, packs);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(dir, "a", "f.bin")));
        }

        [Fact]
        public async System.Threading.Tasks.Task GameRunnerEndsASessionWhoseGameLeftBeforeGameStartAnswered()
        {
            // The title includes the temp folder's name, so this run's Player.log folder under
            // LocalLow belongs to it alone.
            string game = Launcher.TempDir(), title = "GM-" + Path.GetFileName(game);
            Directory.CreateDirectory(Path.Combine(game, "GoneMissing_Data"));
            // The two lines of app.info match the LocalLow folder pair used for the log path built
            // below.
            File.WriteAllText(Path.Combine(game, "GoneMissing_Data", "app.info"), "ObtaFen\n" + title + "\n");
            // The game that runs is the built GoneMissing.exe from the repository's stubs folder.
            File.Copy(Path.Combine(World.Repo, "stubs", "Game", "bin", "Release", "net48", "GoneMissing.exe"), Path.Combine(game, "GoneMissing.exe"));
            // The saved state names version 1.1 and the exe, the same version TicketReply gives,
            // so Start goes on to launch.
            File.WriteAllText(Path.Combine(game, "teldalio_state.json"), "{\"version\":\"1.1\",\"exe\":\"GoneMissing.exe\",\"files\":{}}");
            File.WriteAllText(Path.Combine(game, "stand-in.quit"), "0");
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "ObtaFen", title, "Player.log");
            // gone turns true once Player.log has a Cleanup line; any read error counts as not
            // yet.
            Func<bool> gone = () => { try { return File.ReadAllText(log).Contains("Cleanup"); } catch { return false; } };
            var st = new Settings { GameDir = game };
            var runner = new GameRunner(st, new Updater(st));
            var ended = new System.Threading.ManualResetEventSlim();
            // ended is set on the change to not running, by which point the session should already
            // have been closed.
            runner.OnRunningChanged = running => { if (!running) ended.Set(); };
            var events = new List<string>();
            Api.UseToken("t");
            using (new Listener(rq =>
            {
                // The ticket request is answered directly; every other request is an event post,
                // and its body is recorded.
                if (rq.Url.AbsolutePath == "/api/ticket") return Listener.Reply(200, TicketReply("1.1", 0));
                string body = new StreamReader(rq.InputStream).ReadToEnd();
                lock (events) events.Add(body);
                // game_start answers only once the game has already left
                if (body.Contains("game_start")) { for (int i = 0; i < 100 && !gone(); i++) System.Threading.Thread.Sleep(100); System.Threading.Thread.Sleep(1000); }
                return Listener.Reply(200, new { ok = true, playId = 7 });
            }))
            {
                Assert.Null(await runner.Start());
                Assert.True(ended.Wait(20000));
                // game_end has to carry playId 7, the id that only arrived after the game had
                // gone.
                lock (events) Assert.Contains(events, e => e.Contains("\"kind\":\"game_end\",\"data\":{\"playId\":7"));
            }
            Api.UseToken(null);
        }

        [Fact]
        public void ExitCrashKnownNeedsTheQuitBlockAndACleanPlayerLog()
        {
            string game = Launcher.TempDir(), title = "GM-" + Path.GetFileName(game);
            Directory.CreateDirectory(Path.Combine(game, "G_Data"));
            File.WriteAllText(Path.Combine(game, "G_Data", "app.info"), "ObtaFen\n" + title + "\n");
            File.WriteAllText(Path.Combine(game, "teldalio_state.json"), "{\"version\":\"1\",\"exe\":\"G.exe\",\"files\":{}}");
            // The log folder follows the two app.info lines, and check writes both quit_log.txt
            // and Player.log into it.
            string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "ObtaFen", title);
            Directory.CreateDirectory(logs);
            var runner = new GameRunner(new Settings { GameDir = game }, new Updater(new Settings { GameDir = game }));
            // ExitCrashKnown is private and takes a process id and a start time.
            var known = typeof(GameRunner).GetMethod("ExitCrashKnown", BindingFlags.NonPublic | BindingFlags.Instance);
            // since is 30 seconds back in local time, matching the local-time header below.
            DateTime since = DateTime.Now.AddSeconds(-30);
            Func<string, string, bool> check = (quit, player) =>
            {
                File.WriteAllText(Path.Combine(logs, "quit_log.txt"), quit);
                File.WriteAllText(Path.Combine(logs, "Player.log"), player);
                return (bool)known.Invoke(runner, new object[] { 4120, since });
            };
            // head opens a quit_log block stamped with the current local time and process 4120.
            string head = "---- " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " процесс 4120\n";
            string clean = "loading\nPlayerConnection::Cleanup\n";
            // An older block for another process holds WATCHDOG, but only the current block
            // counts. That block holds the expected closing line and Player.log is clean, so the
            // exit is known.
            Assert.True(check("---- 01.01.2020 00:00:00 процесс 1\nWATCHDOG\n" + head + "служебный объект выгружен\n", clean));
            // A WATCHDOG line after the expected line in the current block makes the exit unknown.
            Assert.False(check(head + "служебный объект выгружен\nWATCHDOG\n", clean));
            // A block without the expected line does not qualify.
            Assert.False(check(head + "выход\n", clean));
            // A Crash!!! line in Player.log rules the exit out even with Cleanup present.
            Assert.False(check(head + "служебный объект выгружен\n", "Crash!!!\n" + clean));
            // A Player.log without the Cleanup line rules the exit out.
            Assert.False(check(head + "служебный объект выгружен\n", "loading\n"));
            // A block for process 4121 does not match 4120.
            Assert.False(check(head.Replace("4120", "4121") + "служебный объект выгружен\n", clean));
            // A block for 4120 stamped long before since does not count.
            Assert.False(check("---- 01.01.2020 00:00:00 процесс 4120\nслужебный объект выгружен\n", clean));
        }
    }
}
