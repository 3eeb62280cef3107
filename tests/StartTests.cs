using System.IO;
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
