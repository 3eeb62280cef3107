/*
 * Drives a running launcher as its page would. Each test builds a World, starts a Launcher on it,
 * and sends commands through Ask. It then checks the replies (via R), pushed events (via Event),
 * and the files left in the World's game and data folders, the server's records or the launcher
 * log. Line and Event remove only the matching output line and keep the rest buffered, so a later
 * wait can still find an earlier event. For that reason Install calls Skip first, so that a final
 * progress event from an earlier update is never taken for the current one. Tests that start
 * several launchers on one World check what survives a restart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ObtaFen.Tests
{
    /// <summary>One test a page command (shared/JOBS.md), through the real exe, the stand-in server and game.</summary>
    public class JobTests
    {
        /// <summary>
        /// Throws KeyNotFoundException when the reply has no result key, and fails the cast when
        /// the result is not a JSON object.
        /// </summary>
        static Dictionary<string, object> R(Dictionary<string, object> reply) { return Launcher.Result(reply); }
        static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }
        /// <summary>
        /// Used as the match for progress events, so intermediate download stages stay in the
        /// buffer and only an ending stage is taken; an event without Stage throws.
        /// </summary>
        static bool Final(Dictionary<string, object> p) { return new[] { "done", "paused", "error" }.Contains((string)p["Stage"]); }

        /// <summary>
        /// Polls every 200 ms and tests done before the deadline, so a condition that turns true
        /// just as time runs out still passes; the default 30 s gives about 150 polls before
        /// TimeoutException.
        /// </summary>
        static void Wait(Func<bool> done, int sec = 30)
        {
            for (var until = DateTime.UtcNow.AddSeconds(sec); !done(); Thread.Sleep(200))
                if (DateTime.UtcNow > until) throw new TimeoutException();
        }

        static void Install(Launcher l, bool verify = false)
        {
            // Clears old output so that the final progress awaited below belongs to this update
            // and not to a done event left from an earlier run.
            l.Skip();
            // The update must be accepted with result true before any progress is awaited; verify
            // travels as the args field of the same name.
            Assert.Equal(true, l.Ask("update", new { verify })["result"]);
            var p = D(l.Event("progress", Final));
            Assert.Equal("done", p["Stage"]);
        }

        /// <summary>
        /// The tests follow this with a gameExited wait: "0" expects a clean exit that asks for a
        /// rating, while "3 lang=ru crash" expects a crashed exit followed by a lang event for ru.
        /// </summary>
        static void Quit(World w, string control) { File.WriteAllText(Path.Combine(w.Game, "stand-in.quit"), control); }

        [Fact]
        public void ActivateIsRefusedForEveryKey()
        {
            using (var w = new World())
            using (var l = new Launcher(Launcher.TempDir(), w.Url, w.Game))
            {
                // Both a plausible key and the empty string must get bad_key, and neither may
                // leave a key stored, as the state check after the loop shows.
                foreach (string key in new[] { "KEY-1", "" })
                {
                    var r = R(l.Ask("activate", new { key }));
                    Assert.Equal(false, r["ok"]);
                    Assert.Equal("bad_key", r["code"]);
                }
                Assert.Equal(false, R(l.Ask("state"))["hasKey"]);
            }
        }

        [Fact]
        public void NickIsCheckedAndChosen()
        {
            using (var w = new World())
            using (var l = w.Start())
            {
                Func<string, Dictionary<string, object>> check = n => R(l.Ask("nickCheck", new { nick = n }));
                Assert.Equal(true, check("x!")["bad"]);
                Assert.Equal(false, check("Taken1")["free"]);
                Assert.Equal(true, check("Mine_1")["free"]);
                // taken1 is refused as nick_taken after Taken1 showed as not free, so the test
                // expects taken nicks to match regardless of case; once chosen, Mine_1 reports
                // same.
                Assert.Equal("nick_taken", R(l.Ask("nick", new { nick = "taken1" }))["code"]);
                var r = R(l.Ask("nick", new { nick = "Mine_1" }));
                Assert.Equal(true, r["ok"]);
                Assert.Equal("Mine_1", r["nick"]);
                Assert.Equal(true, check("Mine_1")["same"]);
            }
        }

        [Fact]
        public void CheckGivesTheServerVersionOrItsRefusal()
        {
            using (var w = new World())
            using (var l = w.Start())
            {
                var r = R(l.Ask("check"));
                Assert.Equal(true, r["ok"]);
                Assert.Equal("KEY-1", D(r["data"])["key"]);
                Assert.Equal("1.0.0", D(D(r["data"])["version"])["version"]);
                // Convert.ToInt64 accepts either the int or the long that JavaScriptSerializer
                // gives for a number; any non-zero lastOk passes.
                Assert.NotEqual(0L, Convert.ToInt64(R(l.Ask("state"))["lastOk"]));

                // Emptying sessions.txt must turn the next check into no_session and drop the
                // stored key; this runs before StopServer, after which check can only give
                // offline.
                File.WriteAllText(Path.Combine(w.Data, "sessions.txt"), "");
                Assert.Equal("no_session", R(l.Ask("check"))["code"]);
                Assert.Equal(false, R(l.Ask("state"))["hasKey"]);
                w.StopServer();
                Assert.Equal("offline", R(l.Ask("check"))["code"]);
            }
        }

        [Fact]
        public void NewsAndOnlineComeFromTheServer()
        {
            using (var w = new World())
            using (var l = w.Start())
            {
                Assert.Single((ArrayList)R(l.Ask("news", new { lang = "en" }))["items"]);
                Assert.Equal(2, ((ArrayList)R(l.Ask("news", new { lang = "ru" }))["items"]).Count);
                Assert.Equal(0, R(l.Ask("online"))["n"]);
                // The post is awaited with Wait so that the next online count already includes it:
                // 0 before, 1 after, and -1 once the server is stopped.
                var rq = new HttpRequestMessage(HttpMethod.Post, w.Url + "/api/event") { Content = new StringContent("{\"kind\":\"game_start\"}", System.Text.Encoding.UTF8, "application/json") };
                rq.Headers.Add("Authorization", "Bearer " + World.Token);
                new HttpClient().SendAsync(rq).Wait();
                Assert.Equal(1, R(l.Ask("online"))["n"]);
                w.StopServer();
                Assert.Equal(-1, R(l.Ask("online"))["n"]);
            }
        }

        [Fact]
        public void UpdateInstallsReusesOldChunksAndRepairs()
        {
            using (var w = new World())
            using (var l = w.Start())
            {
                Install(l);
                string level = Path.Combine(w.Game, "GoneMissing_Data", "level0");
                // The installed level0 must match, byte for byte, the build 1.0.0 copy under the
                // server data folder.
                Assert.Equal(File.ReadAllBytes(Path.Combine(w.Data, "game", "1.0.0", "GoneMissing_Data", "level0")), File.ReadAllBytes(level));
                Assert.Equal("1.0.0", R(l.Ask("state"))["installed"]);

                w.AddBuild("1.1.0", true);
                Install(l);
                Assert.Equal("1.1.0", R(l.Ask("state"))["installed"]);
                Assert.True(File.Exists(Path.Combine(w.Game, "GoneMissing_Data", "extra.txt")));
                // The [1-9]\d* pattern rejects a logged count of 0, so the second Install must
                // actually have reused old data.
                Assert.Matches(@"Обновление 1\.1\.0: из старых файлов [1-9]\d* КБ", w.LauncherLog());

                // Flips the lowest bit of byte 5 in a clone, keeping good intact, so the verifying
                // Install must detect the damaged file and write the original bytes back.
                byte[] good = File.ReadAllBytes(level), bad = (byte[])good.Clone();
                bad[5] ^= 1;
                File.WriteAllBytes(level, bad);
                Install(l, verify: true);
                Assert.Equal(good, File.ReadAllBytes(level));
            }
        }

        [Fact]
        public void UpdatePausesAndResumesWhereItStopped()
        {
            using (var w = new World())
            {
                // Written before the launcher starts and deleted before the resume, so only the
                // first run works with it in place.
                File.WriteAllText(Path.Combine(w.Data, "rate.txt"), "200000");
                using (var l = w.Start())
                {
                    l.Ask("update", new { verify = false });
                    // Waits for download progress past 1,100,000 bytes so the pause lands after
                    // part of the data is stored; the update reply itself is not checked.
                    l.Event("progress", p => (string)p["Stage"] == "download" && Convert.ToInt64(p["Done"]) > 1100000);
                    l.Ask("pause");
                    Assert.Equal("paused", D(l.Event("progress", Final))["Stage"]);
                    Assert.NotEmpty(Directory.GetFiles(Path.Combine(w.Game, ".update"), "*.have"));
                    File.Delete(Path.Combine(w.Data, "rate.txt"));
                    Install(l);
                    // The first count comes from the paused run and the second from the resume;
                    // fewer than two makes need[1] throw, and the assertion message lists every
                    // count.
                    var need = Regex.Matches(w.LauncherLog(), @"Куски: нужно (\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
                    Assert.True(need[1] < need[0], string.Join(",", need));
                    Assert.False(Directory.Exists(Path.Combine(w.Game, ".update")));
                }
            }
        }

        [Fact]
        public void PlayStartsTheGameWithATicketAndReportsACrash()
        {
            using (var w = new World())
            using (var l = w.Start())
            {
                // Before any install, play answers update; after install it returns null, the game
                // event reports running, and the ticket carries version 1.0.0.
                Assert.Equal("update", l.Ask("play")["result"]);
                Install(l);
                Assert.Null(l.Ask("play")["result"]);
                Assert.Equal(true, D(l.Event("game"))["running"]);
                Assert.Contains("\"v\":\"1.0.0\"", File.ReadAllText(Path.Combine(w.Game, "th_ticket.dat")));
                string log = Path.Combine(w.LogDir, "Player.log");
                // Waits for Player.log to show alive: on before reading its args line; a second
                // play while running answers running.
                Wait(() => File.Exists(log) && File.ReadAllText(log).Contains("alive: on"));
                Assert.Contains("args: -lang", File.ReadAllText(log));
                Assert.Equal("running", l.Ask("play")["result"]);

                // The exit must be marked crashed with no rating request, a lang event for ru must
                // follow, and the server must have received game_end.
                Quit(w, "3 lang=ru crash");
                var ex = D(l.Event("gameExited"));
                Assert.Equal(true, ex["crashed"]);
                Assert.Equal(false, ex["askRating"]);
                Assert.Equal("ru", D(l.Event("lang"))["lang"]);
                Assert.Contains("\"kind\":\"game_end\"", w.Events());
                // The crash report becomes bug 1, and its zip is waited for because it need not
                // exist yet when gameExited arrives.
                string zip = Path.Combine(w.Data, "bugs", "1", "logs.zip");
                Wait(() => File.Exists(zip));
                using (var z = ZipFile.OpenRead(zip))
                    Assert.Equal(new[] { "Player.log", "crash/error.log", "launcher.log" }, z.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.False(File.Exists(Path.Combine(w.Game, Ticket.AliveName)));
            }
        }

        [Fact]
        public void KickWritesHardAndTheGameLeaves()
        {
            using (var w = new World(status: "kick"))
            using (var l = w.Start())
            {
                Install(l);
                l.Ask("play");
                // A null match takes the first gameExited, waited for up to 120 s instead of the
                // 60 s default; the exit must not count as a crash.
                Assert.Equal(false, D(l.Event("gameExited", null, 120))["crashed"]);
                Assert.Equal("hard", File.ReadAllText(Path.Combine(w.Game, Ticket.LiveName)));
                Assert.Contains("kicked", File.ReadAllText(Path.Combine(w.LogDir, "Player.log")));
            }
        }

        [Fact]
        public void ACleanGameEndAsksForARatingAndBringsTheBackgroundUpdate()
        {
            using (var w = new World())
            using (var l = w.Start())
            {
                Install(l);
                l.Ask("play");
                l.Event("game");
                // Build 1.1.0 is added while the game runs, so after the clean exit the update
                // arrives as a bgUpdate event rather than through Install.
                w.AddBuild("1.1.0", true);
                Quit(w, "0");
                Assert.Equal(true, D(l.Event("gameExited"))["askRating"]);
                Assert.Equal(true, R(l.Ask("review", new { stars = 4, text = "fine" }))["ok"]);
                Assert.Contains("\"stars\":4", File.ReadAllText(Path.Combine(w.Data, "reviews", "1.json")));

                // No Skip is needed, because Install already removed its done event from the
                // buffer; the next final progress therefore belongs to the background update.
                Assert.Equal("1.1.0", D(l.Event("bgUpdate"))["version"]);
                Assert.Equal("done", D(l.Event("progress", Final))["Stage"]);
                Assert.Equal("1.1.0", R(l.Ask("state"))["installed"]);
            }
        }

        [Fact]
        public void BugReportCarriesTheLogsWhenAsked()
        {
            using (var w = new World())
            using (var l = w.Start())
            {
                // The two reports become bugs 1 and 2; only the first, sent with logs true, may
                // have a logs.zip, and it must include launcher.log.
                Assert.Equal(true, R(l.Ask("bug", new { text = "it broke", logs = true }))["ok"]);
                Assert.Equal(true, R(l.Ask("bug", new { text = "again", logs = false }))["ok"]);
                Assert.Equal("it broke", File.ReadAllText(Path.Combine(w.Data, "bugs", "1", "text.txt")));
                using (var z = ZipFile.OpenRead(Path.Combine(w.Data, "bugs", "1", "logs.zip")))
                    Assert.Contains(z.Entries, e => e.FullName == "launcher.log");
                Assert.False(File.Exists(Path.Combine(w.Data, "bugs", "2", "logs.zip")));
            }
        }

        [Fact]
        public void LogoutAndNotYouBringTheSessionBack()
        {
            using (var w = new World())
            using (var l = w.Start())
            {
                l.Ask("check");
                l.Ask("logout");
                Assert.Equal(false, R(l.Ask("state"))["hasKey"]);
                var prev = R(l.Ask("prevKey"));
                Assert.Equal(true, prev["has"]);
                Assert.Equal("KEY-1", prev["key"]);
                // restoreKey works only once: the second call gives ok false, and the restored key
                // must then pass check again.
                Assert.Equal(true, R(l.Ask("restoreKey"))["ok"]);
                Assert.Equal(false, R(l.Ask("restoreKey"))["ok"]);
                Assert.Equal(true, R(l.Ask("state"))["hasKey"]);
                Assert.Equal(true, R(l.Ask("check"))["ok"]);
            }
        }

        [Fact]
        public void LanguageAndOptionsAreKept()
        {
            using (var w = new World())
            {
                using (var l = w.Start())
                {
                    // de is not kept, so lang stays ru; the en set next is what the restarted
                    // launcher must read back.
                    l.Ask("setLang", new { lang = "de" });
                    Assert.Equal("ru", R(l.Ask("state"))["lang"]);
                    l.Ask("setLang", new { lang = "en" });
                    // background is never set, so the second launcher must still report it true,
                    // while tray and liveBg come back false.
                    l.Ask("setOpt", new { tray = false, liveBg = false });
                }
                using (var l = w.Start())
                {
                    var s = R(l.Ask("state"));
                    Assert.Equal("en", s["lang"]);
                    Assert.Equal(false, s["tray"]);
                    Assert.Equal(true, s["background"]);
                    Assert.Equal(false, s["liveBg"]);
                    // without the tray option, closing the window ends the launcher
                    l.Send("{\"id\":\"x\",\"cmd\":\"win\",\"args\":{\"a\":\"close\"}}");
                    Assert.True(l.Exits(20));
                }
            }
        }

        [Fact]
        public void ClosingHidesToTheTrayAndQuitEnds()
        {
            // With tray never turned off, closing must leave the process running for 3 s with busy
            // false, and only quit may end it.
            using (var l = new Launcher(Launcher.TempDir(), gameDir: Launcher.TempDir()))
            {
                Assert.Equal(false, R(l.Ask("win", new { a = "close" }))["max"]);
                Assert.False(l.Exits(3));
                Assert.Equal(false, R(l.Ask("state"))["busy"]);
                l.Send("{\"id\":\"x\",\"cmd\":\"quit\"}");
                Assert.True(l.Exits(20));
            }
        }

        [Fact]
        public void DirInfoTellsTheFreeSpace()
        {
            string game = Launcher.TempDir();
            using (var l = new Launcher(Launcher.TempDir(), gameDir: game))
            {
                var r = R(l.Ask("dirInfo"));
                Assert.Equal(true, r["ok"]);
                Assert.Equal(game, r["dir"]);
                Assert.True(Convert.ToInt64(r["free"]) > 0);
            }
        }

        [Fact]
        public void UninstallRemovesTheGame()
        {
            using (var w = new World())
            using (var l = w.Start())
            {
                Install(l);
                // gameBytes is read before uninstalling, because freed must be at least that size;
                // afterwards the game folder must be gone and installed null.
                long bytes = Convert.ToInt64(R(l.Ask("state"))["gameBytes"]);
                var r = R(l.Ask("uninstall"));
                Assert.Equal(true, r["ok"]);
                Assert.True(Convert.ToInt64(r["freed"]) >= bytes);
                Assert.False(Directory.Exists(w.Game));
                Assert.Null(R(l.Ask("state"))["installed"]);
            }
        }

        [Fact]
        public void OfflinePlayNeedsASavedFreshTicket()
        {
            // The first launcher plays online and leaves a ticket. With the server stopped, the
            // second plays on that ticket, and the third, after ticket.dat is deleted from the
            // root, must answer offline_no_ticket.
            using (var w = new World())
            {
                using (var l = w.Start())
                {
                    Install(l);
                    l.Ask("play");
                    l.Event("game");
                    Quit(w, "0");
                    l.Event("gameExited");
                }
                w.StopServer();
                using (var l = w.Start())
                {
                    Assert.Null(l.Ask("play")["result"]);
                    l.Event("game");
                    Quit(w, "0");
                    l.Event("gameExited");
                }
                File.Delete(Path.Combine(w.Root, "ticket.dat"));
                using (var l = w.Start())
                    Assert.Equal("offline_no_ticket", l.Ask("play")["result"]);
            }
        }

        [Fact]
        public void SelfUpdateNeedsAValidSignature()
        {
            using (var w = new World())
            using (var l = w.Start())
            {
                string exe = Path.Combine(w.Data, "launcher", "EltaNia.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                File.Copy(typeof(JobTests).Assembly.Location, exe);   // this assembly is version 9.9.9
                Assert.Equal("9.9.9", D(D(R(l.Ask("check"))["data"])["launcher"])["version"]);
                // The log must then hold the no-signature skip note twice, once per check, and the
                // server must never have served /dl/launcher.
                File.WriteAllText(exe + ".sig", Convert.ToBase64String(new byte[384]));
                l.Ask("check");
                Wait(() => Regex.Matches(w.LauncherLog(), "нет подписи — пропускаю").Count == 2);
                Assert.False(w.ServerSaid("/dl/launcher"));
            }
        }
    }
}
