using Xunit;

namespace welvalix.Tests
{
    public class CommandLineTests
    {
        [Theory]
        [InlineData("-h host:1")]
        [InlineData("--help host:1")]
        public void HelpShowsTheSyntaxAndExits0WithoutViewer(string arguments)
        {
            using (Launcher launcher = new Launcher()) {
                Assert.Empty(launcher.Run(0, true, arguments));
            }
        }

        [Theory]
        [InlineData("--verbose host:1 host:2")]
        [InlineData("-x")]
        public void BadCommandLineShowsAnErrorAndExits1WithoutViewer(string arguments)
        {
            using (Launcher launcher = new Launcher()) {
                Assert.Empty(launcher.Run(1, true, arguments));
            }
        }
    }
}
