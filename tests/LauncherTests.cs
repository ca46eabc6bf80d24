/*
 * Starts the built launcher as a real process inside a throwaway AppFolder and checks it from
 * outside: the arguments it records for the control panel, what it extracts under DataHome, and
 * whether it ends. Every test shares the fixed loopback port 8088, so a listener left open by one
 * test would change the result of the next. The engine-choice test calls EnsureEngineExecutable in
 * this process through AppFolder.Call instead of starting the launcher. Message boxes are found
 * and dismissed with xdotool, so that test needs an X display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace StreamStudioLight.Tests
{
    /// <summary>The launcher as built, started as a process: start, engine choice, no engine and engine exit.</summary>
    public class LauncherTests
    {
        /// <summary>
        /// The tests look for this argument in the recorded command lines. When an engine is
        /// already running, it is the only sign that the launcher acted.
        /// </summary>
        private const string AppArgument = "--app=http://localhost:8088/";

        [Fact]
        public void StartExtractsTheEngineWaitsForItAndOpensTheControlPanel()
        {
            using (var app = new AppFolder())
            {
                app.StartLauncher();

                Assert.True(AppFolder.Until(() => app.Recorded.Contains(AppArgument)), "control panel not opened: " + app.Recorded);
                Assert.True(File.Exists(Path.Combine(app.DataHome, "StreamStudio", "stream-engine.exe")));
                // Fetching the page proves the extracted engine is really serving on 8088, not
                // only that the control panel was opened.
                Assert.Contains("Control Panel", new WebClient().DownloadString("http://localhost:8088/"));
                Assert.Contains("--user-data-dir=" + Path.Combine(app.DataHome, "StreamStudio", "LightAppProfile"), app.Recorded);
                // The launcher stays alive while its engine runs.
                // TheLauncherEndsWhenTheEngineStops checks the other side of this.
                Assert.False(app.Launcher.HasExited);
            }
        }

        [Fact]
        public void EngineIsTakenFromTheAppFolderThenEngineFolderThenEngineExeThenTheEmbeddedCopy()
        {
            using (var app = new AppFolder())
            {
                // EnsureEngineExecutable runs in this test process, so the variable is pointed
                // here for the extracted path to land under app.DataHome as asserted below.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", app.DataHome);
                string extracted = Path.Combine(app.DataHome, "StreamStudio", "stream-engine.exe");
                Assert.Equal(extracted, AppFolder.Call("EnsureEngineExecutable", app.Dir));
                long size = new FileInfo(extracted).Length;

                // A copy of equal size is reused as it is; one of another size is extracted anew.
                File.WriteAllBytes(extracted, new byte[size]);
                AppFolder.Call("EnsureEngineExecutable", app.Dir);
                Assert.Equal(new byte[size], File.ReadAllBytes(extracted));
                File.WriteAllBytes(extracted, new byte[1]);
                AppFolder.Call("EnsureEngineExecutable", app.Dir);
                Assert.Equal(size, new FileInfo(extracted).Length);

                // Each candidate is added while the earlier ones remain. So each returned path
                // shows that it outranks everything made before it: stream-engine.exe beats
                // engine/stream-engine.exe, which beats engine.exe, which beats the extracted
                // copy.
                foreach (string candidate in new[] { "engine.exe", "engine/stream-engine.exe", "stream-engine.exe" })
                {
                    string path = Path.Combine(app.Dir, candidate);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, "");
                    Assert.Equal(path, AppFolder.Call("EnsureEngineExecutable", app.Dir));
                }
            }
        }

        [Fact]
        public void AnEngineAlreadyRunningOnlyGetsTheControlPanel()
        {
            // A bare listener on 8088 is enough for the launcher to treat an engine as running. It
            // then only opens the control panel and exits without extracting anything.
            var engine = new TcpListener(IPAddress.Loopback, 8088);
            engine.Start();
            try
            {
                using (var app = new AppFolder())
                {
                    Assert.True(app.StartLauncher().WaitForExit(20000), "launcher did not end");
                    Assert.Contains(AppArgument, app.Recorded);
                    Assert.False(Directory.Exists(Path.Combine(app.DataHome, "StreamStudio")), "an engine was extracted");
                }
            }
            finally
            {
                // Stopped in finally so the port is free for the other tests even when an
                // assertion fails.
                engine.Stop();
            }
        }

        [Fact]
        public void NoEngineShowsTheWarningAndEnds()
        {
            using (var app = new AppFolder())
            {
                app.BlockExtraction();
                var started = Stopwatch.StartNew();
                app.StartLauncher();

                string box = null;
                // xdotool search prints one window id per line and nothing when no window matches,
                // so polling for non-empty output waits for the box to appear.
                Assert.True(AppFolder.Until(() => (box = XDoTool("search --name \"^Stream Studio Light$\"")) != "", 40), "no message box");
                // The warning comes only after the wait for the port, the error box at once.
                Assert.True(started.Elapsed.TotalSeconds >= 10, "a box came before the port wait ended");
                // Only the first matching window id is used. Pressing Return dismisses the box so
                // the launcher can end.
                XDoTool("key --window " + box.Split('\n')[0] + " Return");

                Assert.True(app.Launcher.WaitForExit(10000), "launcher did not end");
                // The closed port shows that no engine was left running after the launcher ended.
                Assert.False(AppFolder.PortOpen());
            }
        }

        [Fact]
        public void TheLauncherEndsWhenTheEngineStops()
        {
            using (var app = new AppFolder())
            {
                app.StartLauncher();
                Assert.True(AppFolder.Until(() => app.Recorded.Contains(AppArgument)), "control panel not opened");

                // FindProcess is given the data folder, which the extracted engine's path
                // contains. Killing that engine must make the launcher exit.
                Process.GetProcessById(AppFolder.FindProcess(app.DataHome)).Kill();
                Assert.True(app.Launcher.WaitForExit(10000), "launcher did not end");
            }
        }

        [Fact]
        public void TheLauncherEndsWhenTheNodeFallbackStops()
        {
            using (var app = new AppFolder())
            {
                app.BlockExtraction();
                app.Shell("ln -s \"$(command -v node)\" node.exe");
                File.WriteAllText(Path.Combine(app.Dir, "server.js"),
                    "require('http').createServer((q, s) => s.end('node engine')).listen(8088, '127.0.0.1');\n");
                app.StartLauncher();
                Assert.True(AppFolder.Until(() => app.Recorded.Contains(AppArgument)), "control panel not opened");

                Process.GetProcessById(AppFolder.FindProcess(Path.Combine(app.Dir, "server.js"))).Kill();
                Assert.True(app.Launcher.WaitForExit(10000), "launcher did not end");
            }
        }

        private static string XDoTool(string arguments)
        {
            var psi = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process xdotool = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot leave
                // xdotool blocked while this call waits for it.
                string output = xdotool.StandardOutput.ReadToEnd().Trim();
                xdotool.WaitForExit();
                return output;
            }
        }
    }
}
