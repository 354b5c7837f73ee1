/*
 * Gives each test its own temporary folder laid out like an install, runs the launcher there under
 * mono, and collects the viewer's printed lines. Tests run one at a time, so a name search by
 * xdotool finds only the current test's box.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace welvalix.Tests
{
    /// <summary>
    /// A folder of the test's own holding the built welvalix.exe and, where asked, the stand-in viewer
    /// beside it; Run starts the exe with mono as a user does, closes its message box with xdotool and
    /// returns the lines that the stand-in viewer printed.
    /// </summary>
    public sealed class Launcher : IDisposable
    {
        static readonly string Build = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four levels up from the test build output, where vncviewer.exe and kernel32.so are kept.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Build, "../../../../stubs"));
        /// <summary>
        /// The Guid in "N" format gives every instance a separate folder, so files and a DCV folder
        /// from one test never reach another.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "welvalix-" + Guid.NewGuid().ToString("N"));

        public Launcher(bool viewer = true)
        {
            Directory.CreateDirectory(Dir);
            File.Copy(Path.Combine(Build, "welvalix.exe"), Path.Combine(Dir, "welvalix.exe"));
            if (viewer) {
                Directory.CreateDirectory(Path.Combine(Dir, "RealVNC/VNC64"));
                File.Copy(Path.Combine(Stubs, "vncviewer.exe"), Path.Combine(Dir, "RealVNC/VNC64/vncviewer.exe"));
            }
        }

        public string Write(string content)
        {
            string file = Path.Combine(Dir, "connection.vnc");
            File.WriteAllText(file, content);
            return file;
        }

        public string[] Run(int exitCode, bool box, string arguments)
        {
            // The quotes keep a temp path containing spaces as one argument to mono.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "welvalix.exe") + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // Relative connection-file names resolve against Dir.
            info.WorkingDirectory = Dir;
            // The expected Path contains "RealVNC\VNC64", so MONO_IOMAP lets mono resolve the
            // launcher's backslash paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Stubs, "kernel32.so");
            // The fixed value shows up as the ";inherited" tail of the expected Path.
            info.EnvironmentVariables["Path"] = "inherited";

            using (Process process = Process.Start(info)) {
                // The viewer inherits the launcher's stdout, so this ends once both have exited.
                var output = process.StandardOutput.ReadToEndAsync();
                if (box) {
                    // --sync waits until a window with exactly this title appears. If none
                    // appears, timeout ends xdotool after 20 s with empty output.
                    string window = Xdotool("search --sync --name \"^Remote Display Launcher$\"");
                    Assert.True(window != "", "no message box within 20 s");
                    Xdotool("key --window " + window + " Return");
                }
                bool exited = process.WaitForExit(30000);
                if (!exited) {
                    // Killing stops a hung launcher from outliving the test and holding Dir.
                    process.Kill();
                }
                Assert.True(exited, "no exit within 30 s: a message box that nobody closed?");
                Assert.Equal(exitCode, process.ExitCode);
                Assert.True(output.Wait(30000), "the viewer did not end within 30 s");
                // RemoveEmptyEntries drops the trailing newline, so a viewer that never ran gives
                // an empty array.
                return output.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        static string Xdotool(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("timeout", "20 xdotool " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info)) {
                // Trim strips the newline after the window id before it is put into the key
                // command.
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
