/*
 * Checks the viewer's environment and arguments: DCV_ROOT and the leading Path entries follow
 * whether a DCV folder exists. It also covers a verbose run, which shows a box first, and an
 * install without the viewer, which fails with exit code 1.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace welvalix.Tests
{
    public class ViewerTests
    {
        [Fact]
        public void ServerIsOneCleanArgumentAndPathLeadsWithTheBundledFolders()
        {
            using (Launcher launcher = new Launcher()) {
                string dir = launcher.Dir;
                // Without a DCV folder, DCV_ROOT is the launcher's folder. Path starts with its
                // bin64 and lib64, then the viewer's folder, then the inherited value.
                Assert.Equal(new[] {
                    "arg host:1",
                    "DCV_ROOT=" + dir,
                    "Path=" + dir + "/bin64;" + dir + "/lib64;" + dir + "/RealVNC\\VNC64;inherited"
                }, launcher.Run(0, false, "host:1"));
                // A quoted server with an escaped quote and a trailing backslash still reaches the
                // viewer first as arg host:1.
                Assert.Equal("arg host:1", launcher.Run(0, false, @"""ho\""st:1\\""")[0]);
            }
        }

        [Fact]
        public void DcvFolderBecomesTheRootAndNoArgumentGivesTheViewerNone()
        {
            using (Launcher launcher = new Launcher()) {
                string dcv = Path.Combine(launcher.Dir, "DCV");
                Directory.CreateDirectory(dcv);
                // With no command-line argument, no "arg" line is printed at all.
                Assert.Equal(new[] {
                    "DCV_ROOT=" + dcv,
                    "Path=" + dcv + "/bin64;" + dcv + "/lib64;" + launcher.Dir + "/RealVNC\\VNC64;inherited"
                }, launcher.Run(0, false, ""));
            }
        }

        [Fact]
        public void VerboseShowsABoxThenStartsTheViewerWithConsoleFirst()
        {
            using (Launcher launcher = new Launcher()) {
                string[] output = launcher.Run(0, true, "--verbose host:1");
                Assert.Equal(new[] { "arg -console", "arg host:1" }, output.Take(2));
                Assert.Contains("DCV_VERBOSE=1", output);
            }
        }

        [Fact]
        public void MissingViewerShowsAnErrorAndExits1()
        {
            using (Launcher launcher = new Launcher(false)) {
                // Without the viewer folder, the box is an error and nothing is printed.
                Assert.Empty(launcher.Run(1, true, "host:1"));
            }
        }
    }
}
