/*
 * Starts a bundled VNC viewer with an environment built for it. Main sorts at most two arguments
 * into a verbose flag, an existing config file and a server string. The constructor resolves
 * folders next to the running executable, picks 64-bit or 32-bit subfolders, checks that the
 * viewer exists, builds a search Path and reads proxy settings from the config file through the
 * Windows profile API. Launch turns those fields into environment variables and command-line
 * arguments, starts the viewer and returns without waiting for it.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;

namespace welvalix
{
    public class WelvaLix
    {
        const string AppName          = "Remote Display Launcher";
        /// <summary>
        /// The non-breaking spaces stop the message box from breaking the syntax line at those
        /// points.
        /// </summary>
        const string syntax           = "Syntax:\nwelvalix\u00A0[-h|--help]\u00A0[--verbose]\u00A0[configfile|server[:display|::port]]";

        /// <summary>
        /// Null when no existing file was given on the command line, and then no proxy settings are
        /// read.
        /// </summary>
        private string VNC_FILE;
        private string DCV_SERVER;
        private bool   DCV_VERBOSE;
        private string DCV_ROOT;
        private string DCV_PATH;
        /// <summary>
        /// The three proxy fields stay null unless the config file names a proxy server.
        /// </summary>
        private string DCV_PROXY_TYPE;
        private string DCV_PROXY_SERVER;
        private string DCV_PROXY_PORT;
        private string VNC_VIEWER;

        [DllImport("kernel32.dll")]
        static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, System.Text.StringBuilder lpReturnedstring, uint nSize, string lpFileName);

        private WelvaLix(string file, string server, bool verbose)
        {
            VNC_FILE = file;
            DCV_SERVER = server;
            DCV_VERBOSE = verbose;
            DCV_ROOT = null;
            DCV_PATH = null;
            DCV_PROXY_TYPE = null;
            DCV_PROXY_SERVER = null;
            DCV_PROXY_PORT = null;

            string ARCH;
            // An 8-byte pointer means a 64-bit process, so the suffix "64" selects bin64, lib64
            // and RealVNC\VNC64; a 32-bit process uses bin, lib and RealVNC\VNC.
            if (Marshal.SizeOf(typeof(IntPtr)) == 8) {
                ARCH = "64";
            } else {
                ARCH = "";
            }

            string MODULEDIR = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            string DCVDIR = Path.Combine(MODULEDIR, "DCV");
            // When a DCV subfolder sits beside the executable it becomes DCV_ROOT; otherwise the
            // executable's own folder serves as the root.
            bool DCVMODE = Directory.Exists(DCVDIR);

            if (DCVMODE) {
                DCV_ROOT = DCVDIR;
            } else {
                DCV_ROOT = MODULEDIR;
            }

            VNC_VIEWER = Path.Combine(MODULEDIR, @"RealVNC\VNC" + ARCH + @"\vncviewer.exe");

            if (!File.Exists(VNC_VIEWER)) {
                BoxError("Missing VNC Viewer:\n" + VNC_VIEWER);
                throw new FileNotFoundException(VNC_VIEWER);
            }

            // The bundled folders come before the inherited Path so the child process searches
            // them first. For a 64-bit process this gives root\bin64;root\lib64;exe\RealVNC\VNC64
            // followed by the old Path.
            DCV_PATH =   Path.Combine(DCV_ROOT, "bin" + ARCH) + ";" +
                         Path.Combine(DCV_ROOT, "lib" + ARCH) + ";" +
                         Path.Combine(MODULEDIR, @"RealVNC\VNC" + ARCH) + ";" +
                         Environment.GetEnvironmentVariable("Path");

            if (file != null) {
                string ProxyConnection, ProxyTypeConnection, ProxyOptions, ProxyTypeOptions;
                bool   ConnectionProxy, OptionsProxy, ConnectionProxyType, OptionsProxyType;
                string[] ProxyServer;
                string ProxyType;

                // A proxy may be set in the Connection or the Options section but not in both, and
                // its type is taken only from the same section as the server.
                ProxyConnection = GetParam("Connection", "ProxyServer");
                ProxyTypeConnection = GetParam("Connection", "ProxyType");
                ProxyOptions = GetParam("Options", "ProxyServer");
                ProxyTypeOptions = GetParam("Options", "ProxyType");
                ConnectionProxy = !String.IsNullOrEmpty(ProxyConnection);
                OptionsProxy = !String.IsNullOrEmpty(ProxyOptions);
                ConnectionProxyType = !String.IsNullOrEmpty(ProxyTypeConnection);
                OptionsProxyType = !String.IsNullOrEmpty(ProxyTypeOptions);
                ProxyServer = null;
                ProxyType = null;

                if (ConnectionProxy && OptionsProxy) {
                    BoxError("Ambiguous configuration:\nproxy parameters defined in two places");
                    throw new ArgumentException(file);
                }
                
                if (ConnectionProxy) {
                    // Splitting on ':' must give exactly two parts. "proxy:8080" gives host
                    // "proxy" and port "8080". ":8080" gives an empty host, which becomes
                    // localhost. "proxy" alone, or any value with two colons, is rejected as
                    // invalid.
                    ProxyServer = ProxyConnection.Trim().Split(':');
                    if (ConnectionProxyType) {
                        ProxyType = ProxyTypeConnection.Trim();
                    }
                } else if (OptionsProxy) {
                    ProxyServer = ProxyOptions.Trim().Split(':');
                    if (OptionsProxyType) {
                        ProxyType = ProxyTypeOptions.Trim();
                    }
                }
                
                if (ProxyServer != null) {
                    if (ProxyServer.Length == 2) {
                        if (String.IsNullOrEmpty(ProxyServer[0])) {
                            DCV_PROXY_SERVER = "localhost";
                        } else {
                            DCV_PROXY_SERVER = ProxyServer[0];
                        }
                        if (String.IsNullOrEmpty(ProxyServer[1])) {
                            BoxError("Ambiguous configuration:\nproxy server port is missing");
                            throw new ArgumentException(file);
                        }
                        DCV_PROXY_PORT = ProxyServer[1];

                        // Only a type of "socks", in any letter case, gives SOCKS5; a missing or
                        // different type falls back to HTTP.
                        if (ProxyType != null && ProxyType.Equals("socks", StringComparison.InvariantCultureIgnoreCase)) {
                            DCV_PROXY_TYPE = "SOCKS5";
                        } else {
                            DCV_PROXY_TYPE = "HTTP";
                        }
                    } else {
                        BoxError("Ambiguous configuration:\ninvalid proxy server");
                        throw new ArgumentException(file);
                    }
                }
            }

            if (verbose) {
                // Unset fields are null here and show as empty values in the box.
                BoxInfo("\nDCV_ROOT\t" + DCV_ROOT + "\nDCV_SERVER\t" + DCV_SERVER + "\nPROXY_TYPE\t" + DCV_PROXY_TYPE + "\nPROXY_SERVER\t" + DCV_PROXY_SERVER + "\nPROXY_PORT\t" + DCV_PROXY_PORT + "\nVNC_VIEWER\t" + VNC_VIEWER);
            }
        }

        private static void BoxInfo(string message)
        {
            MessageBox.Show(message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        private static void BoxError(string message)
        {
            MessageBox.Show(message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        /// <summary>
        /// Reads one key from the config file, so it is only called when VNC_FILE is not null.
        /// </summary>
        private string GetParam(string Section, string Key)
        {
            StringBuilder buffer = new StringBuilder(255);
            // An absent key or section returns the empty default, so callers test with
            // IsNullOrEmpty rather than null. Values longer than 254 characters are truncated.
            // The full path keeps the profile API from looking for a relative name in the Windows folder.
            GetPrivateProfileString(Section, Key, "", buffer, 255, Path.GetFullPath(VNC_FILE));
            return buffer.ToString();
        }

        private void Launch()
        {
            ProcessStartInfo ProcessInfo = new ProcessStartInfo();

            // EnvironmentVariables starts as a copy of this process's environment, so these
            // assignments change only the child's variables.
            if (!String.IsNullOrEmpty(DCV_PATH)) {
                ProcessInfo.EnvironmentVariables["Path"] = DCV_PATH;
            }

            if (!String.IsNullOrEmpty(DCV_ROOT)) {
                ProcessInfo.EnvironmentVariables["DCV_ROOT"] = DCV_ROOT;
            }

            if (!String.IsNullOrEmpty(DCV_PROXY_TYPE)) {
                ProcessInfo.EnvironmentVariables["DCV_PROXY_TYPE"] = DCV_PROXY_TYPE;
            }

            if (!String.IsNullOrEmpty(DCV_PROXY_SERVER)) {
                ProcessInfo.EnvironmentVariables["DCV_PROXY_SERVER"] = DCV_PROXY_SERVER;
            }

            if (!String.IsNullOrEmpty(DCV_PROXY_PORT)) {
                ProcessInfo.EnvironmentVariables["DCV_PROXY_PORT"] = DCV_PROXY_PORT;
            }

            // UseShellExecute must be false for the custom environment to reach the child.
            ProcessInfo.UseShellExecute = false;
            ProcessInfo.FileName = VNC_VIEWER;
            ProcessInfo.CreateNoWindow = true;
            ProcessInfo.WindowStyle = ProcessWindowStyle.Hidden;

            if (DCV_VERBOSE) {
                ProcessInfo.EnvironmentVariables["DCV_VERBOSE"] = "1";
                // This assignment runs before the appends below; without verbose, Arguments starts
                // empty and the appends still work.
                ProcessInfo.Arguments = " -console";
            }

            if (VNC_FILE != null) {
                ProcessInfo.Arguments += " -config \"" + VNC_FILE + '\"';
            }

            if (DCV_SERVER != null) {
                // Embedded quotes and trailing backslashes are removed so the value cannot end the
                // quoted argument early, and a final backslash cannot escape the closing quote.
                // For example, host\ becomes "host".
                ProcessInfo.Arguments += " \"" + DCV_SERVER.Replace("\"", "").TrimEnd('\\') + "\"";
            }

            try {
                // The viewer runs on its own, and the launcher exits as soon as it has started.
                Process.Start(ProcessInfo);
            } catch (Exception e) {
                BoxError("Cannot start VNC Viewer:\n" + VNC_VIEWER + "\n\n" + e.Message);
                throw;
            }
        }

        public static void Main(string[] args)
        {
            bool DCV_VERBOSE = false;
            string VNC_FILE = null;
            string DCV_SERVER = null;

            Application.EnableVisualStyles();
            
            // More than two arguments cannot fit the syntax, so they are rejected before any
            // parsing.
            if (args.Length>2) {
                BoxError(syntax);
                Environment.Exit(1);
            }
            
            // The order of the tests matters. Help wins at its position. An argument naming an
            // existing file is taken as the config file even if it looks like a server. Anything
            // else that starts with '-' is an error. A repeated file or server argument replaces
            // the earlier one.
            for (int i=0; i<args.Length; i++) {
                if (args[i]=="-h" || args[i]=="--help") {
                    BoxInfo(syntax);
                    Environment.Exit(0);
                } else if (args[i]=="--verbose") {
                    DCV_VERBOSE = true;
                } else if (File.Exists(args[i])) {
                        VNC_FILE = args[i];
                } else if (args[i].StartsWith("-")) {
                    BoxError("Unkown option:\n" + args[i] + "\n\n" + syntax);
                    Environment.Exit(1);
                } else {
                    DCV_SERVER = args[i];
                }
            }

            // The constructor and Launch have already shown their own message box before throwing, so
            // the catch only sets exit code 1.
            try {
                // A config file and a server can be given together; both are passed to the viewer.
                WelvaLix viewer = new WelvaLix(VNC_FILE, DCV_SERVER, DCV_VERBOSE);
                viewer.Launch();
                Environment.Exit(0);
            }
            catch (Exception)
            {
                Environment.Exit(1);
            }
        }
    }
}
