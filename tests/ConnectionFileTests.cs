/*
 * Starts the launcher with a connection file and a server, then checks the viewer's arguments and
 * the DCV_PROXY_ variables that the file's proxy settings yield. A second theory checks that
 * malformed proxy settings give an error box, exit code 1 and no viewer.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace welvalix.Tests
{
    public class ConnectionFileTests
    {
        /// <summary>
        /// A host-less ProxyServer in [Options] yields server localhost with type HTTP, although
        /// [Connection] says socks. A file without a proxy yields no DCV_PROXY_ lines, so the
        /// joined string is empty.
        /// </summary>
        [Theory]
        [InlineData("[Connection]\nProxyServer=proxy:3128\nProxyType=SOCKS\n", "DCV_PROXY_PORT=3128 DCV_PROXY_SERVER=proxy DCV_PROXY_TYPE=SOCKS5", true)]
        [InlineData("[Connection]\nProxyType=socks\n[Options]\nProxyServer=:8080\n", "DCV_PROXY_PORT=8080 DCV_PROXY_SERVER=localhost DCV_PROXY_TYPE=HTTP")]
        [InlineData("[Connection]\nHost=server\n", "")]
        public void FileAndServerReachTheViewerWithTheFilesProxy(string content, string proxy, bool relative = false)
        {
            using (Launcher launcher = new Launcher()) {
                string file = launcher.Write(content);
                // A name relative to the current folder, which Run sets to the launcher's own.
                if (relative) file = Path.GetFileName(file);
                string[] output = launcher.Run(0, false, "\"" + file + "\" host:1");
                // The file goes to the viewer after -config exactly as it was given, relative or
                // absolute, with the server after it.
                Assert.Equal(new[] { "arg -config", "arg " + file, "arg host:1" }, output.Where(line => line.StartsWith("arg ")));
                Assert.Equal(proxy, string.Join(" ", output.Where(line => line.StartsWith("DCV_PROXY_"))));
            }
        }

        /// <summary>
        /// ProxyServer set in both sections, an empty port, and no port at all.
        /// </summary>
        [Theory]
        [InlineData("[Connection]\nProxyServer=proxy:3128\n[Options]\nProxyServer=proxy:3128\n")]
        [InlineData("[Options]\nProxyServer=proxy:\n")]
        [InlineData("[Connection]\nProxyServer=proxy\n")]
        public void BadProxyShowsAnErrorAndExits1WithoutViewer(string content)
        {
            using (Launcher launcher = new Launcher()) {
                Assert.Empty(launcher.Run(1, true, "\"" + launcher.Write(content) + "\""));
            }
        }
    }
}
