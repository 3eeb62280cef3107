/*
 * Starts the launcher through the Launcher helper and checks three things it reports: its state,
 * the UI files it serves from its own resources, and its reply to an unknown command. Each test
 * uses fresh temp folders and disposes the launcher at the end. The assembly attribute below turns
 * off parallel runs for every test class, which the shared Paths.Root, token and listener address
 * in the other tests need.
 */
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObtaFen.Tests
{
    public class StartTests
    {
        [Fact]
        public void StateAnswersFromTheStartedLauncher()
        {
            string root = Launcher.TempDir(), game = Path.Combine(root, "game");
            using (var l = new Launcher(root, gameDir: game))
            {
                // Result takes the reply's result part; with a fresh root nothing is installed
                // yet, so installed is null.
                var r = Launcher.Result(l.Ask("state"));
                Assert.Equal("1.3.0", r["launcher"]);
                Assert.Equal(false, r["hasKey"]);
                Assert.Equal(game, r["gameDir"]);
                Assert.Null(r["installed"]);
                Assert.Equal(false, r["busy"]);
                // the libraries come out of the exe into Paths.Bin
                Assert.True(File.Exists(Path.Combine(root, "bin", "1.3.0", "Microsoft.Web.WebView2.WinForms.dll")));
            }
        }

        [Fact]
        public void ThePageAndEachFileItLoadsAreServedFromTheExe()
        {
            // The page's own src and href values must be exactly app.css and app.js, so any new
            // file the page loads fails here until it is added to the checks below.
            string page = System.Text.Encoding.UTF8.GetString(Resources.Ui("index.html"));
            var files = System.Text.RegularExpressions.Regex.Matches(page, "(?:src|href)=\"([\\w./-]+)\"").Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(new[] { "app.css", "app.js" }, files.OrderBy(f => f));
            using (var l = new Launcher(Launcher.TempDir(), gameDir: Launcher.TempDir()))
            {
                foreach (var f in new[] { "app.css text/css", "app.js text/javascript", "index.html text/html" })
                {
                    string name = f.Split(' ')[0];
                    // Each served request is echoed as a # GET line with status, byte length and
                    // type, and the length must equal the resource's size.
                    l.Send("GET https://app.teldalio/" + name);
                    Assert.Matches("^# GET \\S+ 200 " + Resources.Ui(name).Length + " " + f.Split(' ')[1] + "; charset=utf-8$", l.Line(x => x.StartsWith("# GET https://app.teldalio/" + name)));
                }
                l.Send("GET https://app.teldalio/missing.js");
                Assert.Equal("# GET https://app.teldalio/missing.js 404 0 text/plain", l.Line(x => x.Contains("missing.js")));
            }
        }

        [Fact]
        public void UnknownCommandIsAnErrorReply()
        {
            using (var l = new Launcher(Launcher.TempDir(), gameDir: Launcher.TempDir()))
            {
                var r = l.Ask("nosuch");
                Assert.Equal(false, r["ok"]);
                Assert.Contains("nosuch", (string)r["error"]);
            }
        }
    }
}
