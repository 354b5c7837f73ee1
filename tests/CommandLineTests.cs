using Xunit;

namespace welvalix.Tests
{
    public class CommandLineTests
    {
        // Help exits 0; more than two arguments and an unknown option exit 1.
        [Theory]
        [InlineData("-h host:1", 0)]
        [InlineData("--help host:1", 0)]
        [InlineData("--verbose host:1 host:2", 1)]
        [InlineData("-x", 1)]
        public void HelpAndBadCommandLinesShowABoxAndStartNoViewer(string arguments, int exitCode)
        {
            using (Launcher launcher = new Launcher()) {
                Assert.Empty(launcher.Run(exitCode, true, arguments));
            }
        }
    }
}
