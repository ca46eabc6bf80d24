/*
 * Starts a local broadcast engine on a fixed loopback port, opens its web UI in a chromeless
 * browser window, and keeps a tray icon alive while the engine runs. Main first probes the port.
 * If something already answers, it only opens the window and returns, with no tray icon and no
 * message loop. Otherwise StartBackendServer resolves an engine executable (found on disk, or
 * extracted from an embedded resource), or falls back to node with server.js, and Main polls until
 * the port opens. The static fields _engineProcess and _trayIcon are shared by the launch path,
 * the engine exit handler and CleanupAndExit, which hides the tray, kills the engine and ends the
 * message loop.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;

namespace StreamStudioLight
{
    internal static class Program
    {
        /// <summary>
        /// Set by StartBackendServer to whichever process it started; it stays null if nothing was
        /// launched, and CleanupAndExit checks for null before killing.
        /// </summary>
        private static Process _engineProcess = null;
        /// <summary>
        /// Created only in SetupTrayIcon; both the engine exit handler and CleanupAndExit check it
        /// for null before touching it.
        /// </summary>
        private static NotifyIcon _trayIcon = null;
        /// <summary>
        /// Port must match AppUrl, which the tray menu URLs build on.
        /// </summary>
        private const int Port = 8088;
        /// <summary>
        /// The trailing slash lets the tray menu append relative paths such as "mobile" directly.
        /// </summary>
        private const string AppUrl = "http://localhost:8088/";

        /// <summary>
        /// The Windows Forms tray icon and message loop run on this single-threaded apartment
        /// thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Makes relative paths used by this process resolve against the executable's
                // folder rather than the folder it was launched from.
                Directory.SetCurrentDirectory(baseDir);

                // 1. Check if the backend server is already running on the port
                if (IsPortOpen("127.0.0.1", Port))
                {
                    // The port already answers, so only a new window opens; with no tray icon and
                    // no Application.Run, this process ends right after.
                    LaunchLightApp(baseDir);
                    return;
                }

                // 2. Start the backend Node.js or executable server
                StartBackendServer(baseDir);

                // 3. Wait for the server to bind to port 8088 (up to 10 seconds)
                int retries = 0;
                // Each pass sleeps 250 ms, so 40 passes give 10 s of sleep; each failed probe can
                // add up to 200 ms more.
                while (!IsPortOpen("127.0.0.1", Port) && retries < 40)
                {
                    Thread.Sleep(250);
                    retries++;
                }

                // One last probe, so a server that bound during the final sleep is still accepted.
                if (!IsPortOpen("127.0.0.1", Port))
                {
                    MessageBox.Show("Stream Studio Broadcast Engine could not be started.\n\nPlease ensure port 8088 is free and not blocked by firewall software.",
                                    "Stream Studio Light", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Kills any engine that started but never bound the port.
                    CleanupAndExit();
                    return;
                }

                // 4. Launch standalone app window (without browser controls)
                LaunchLightApp(baseDir);

                // 5. Setup tray icon and run application context
                SetupTrayIcon(baseDir);
                
                // Runs a message loop with no form, until Application.Exit is called from the tray
                // Exit item or the engine exit handler.
                Application.Run(); 
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error launching Stream Studio Light: " + ex.Message,
                                "Stream Studio Light", MessageBoxButtons.OK, MessageBoxIcon.Error);
                CleanupAndExit();
            }
        }

        /// <summary>
        /// Starts an async connect and waits at most 200 ms; a timeout returns false and the using
        /// block disposes the pending client. A refused connection throws from EndConnect, and the
        /// catch turns that into false.
        /// </summary>
        private static bool IsPortOpen(string host, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    var result = client.BeginConnect(host, port, null, null);
                    if (!result.AsyncWaitHandle.WaitOne(200)) return false;
                    client.EndConnect(result);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first engine executable found in three fixed places under baseDir, checked
        /// in order. Otherwise it extracts the embedded "stream-engine.exe" resource into local app
        /// data, and returns null if neither works.
        /// </summary>
        private static string EnsureEngineExecutable(string baseDir)
        {
            string[] possibleExeLocations = new string[]
            {
                Path.Combine(baseDir, "stream-engine.exe"),
                Path.Combine(baseDir, "engine", "stream-engine.exe"),
                Path.Combine(baseDir, "engine.exe")
            };

            foreach (var loc in possibleExeLocations)
            {
                if (File.Exists(loc)) return loc;
            }

            // Try extracting from Embedded Resources if it exists in manifest
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string targetDir = Path.Combine(localAppData, "StreamStudio");
                if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
                
                string exePath = Path.Combine(targetDir, "stream-engine.exe");

                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("stream-engine.exe"))
                {
                    if (stream != null)
                    {
                        if (File.Exists(exePath))
                        {
                            try
                            {
                                // Only the lengths are compared: an existing file with the same
                                // byte count as the resource is reused as is, while any other size
                                // gets overwritten below.
                                if (new FileInfo(exePath).Length == stream.Length) return exePath;
                            }
                            catch { }
                        }

                        // FileMode.Create truncates an existing file; if it can't be opened, for
                        // example while it is running, the outer catch swallows the error and the
                        // method returns null.
                        using (var fs = new FileStream(exePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[65536];
                            int bytesRead;
                            // Copies in 64 KiB chunks until Read returns 0 at the end of the
                            // resource stream.
                            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fs.Write(buffer, 0, bytesRead);
                            }
                        }
                        return exePath;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Once Process.Start returns without throwing, the method returns even if it gave null.
        /// The node fallback runs only when no engine path was found or starting it threw.
        /// </summary>
        private static void StartBackendServer(string baseDir)
        {
            string exePath = EnsureEngineExecutable(baseDir);
            // Tray objects belong to the UI thread, this one. Exited fires on a worker thread, so
            // the handler posts its body here, where it runs once Application.Run pumps messages.
            WindowsFormsSynchronizationContext uiContext = new WindowsFormsSynchronizationContext();
            EventHandler engineExited = (s, e) => uiContext.Post(state => {
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    Application.Exit();
                }
            }, null);
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath),
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                try
                {
                    _engineProcess = Process.Start(psi);
                    if (_engineProcess != null)
                    {
                        // The empty handlers discard each line, while the async reads keep both
                        // redirected streams drained so the engine is not blocked by a full pipe.
                        _engineProcess.OutputDataReceived += (s, e) => { };
                        _engineProcess.ErrorDataReceived += (s, e) => { };
                        _engineProcess.BeginOutputReadLine();
                        _engineProcess.BeginErrorReadLine();
                        // Exited is raised only when EnableRaisingEvents is true.
                        _engineProcess.EnableRaisingEvents = true;
                        // An engine that stops before the port opens never reaches the message
                        // loop; the port wait in Main then times out instead.
                        _engineProcess.Exited += engineExited;
                    }
                    return;
                }
                catch
                {
                    // Fall through to fallback
                }
            }

            // Fallback to node.js server.js or node.exe bundled
            string nodeScript = Path.Combine(baseDir, "server.js");
            string nodeExe = Path.Combine(baseDir, "node.exe");

            // Both server.js and node.exe must sit in baseDir; otherwise nothing starts and the
            // port wait in Main reports the failure.
            if (File.Exists(nodeScript) && File.Exists(nodeExe))
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = nodeExe,
                    Arguments = "\"" + nodeScript + "\"",
                    WorkingDirectory = baseDir,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                try
                {
                    _engineProcess = Process.Start(psi);
                    if (_engineProcess != null)
                    {
                        // Reading the lines drains the pipes here too.
                        _engineProcess.BeginOutputReadLine();
                        _engineProcess.BeginErrorReadLine();
                        _engineProcess.EnableRaisingEvents = true;
                        _engineProcess.Exited += engineExited;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Tries the embedded "favicon.ico" resource, then a favicon.ico file in baseDir, then the
        /// stock application icon; any load error moves on to the next source.
        /// </summary>
        private static Icon GetApplicationIcon(string baseDir)
        {
            // Try extracting custom favicon from embedded resources
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("favicon.ico"))
                {
                    if (stream != null)
                    {
                        return new Icon(stream);
                    }
                }
            }
            catch { }

            // Try locating favicon.ico in folder
            try
            {
                string iconPath = Path.Combine(baseDir, "favicon.ico");
                if (File.Exists(iconPath))
                {
                    return new Icon(iconPath);
                }
            }
            catch { }

            return SystemIcons.Application;
        }

        private static void SetupTrayIcon(string baseDir)
        {
            _trayIcon = new NotifyIcon();
            _trayIcon.Text = "Stream Studio Light: Broadcast Suite (Port " + Port + ")";
            _trayIcon.Icon = GetApplicationIcon(baseDir);

            ContextMenu contextMenu = new ContextMenu();
            // Each item reopens a view of the same local server; the two URL items use the default
            // browser rather than the app window.
            contextMenu.MenuItems.Add("🚀 Open Control Panel", (s, e) => LaunchLightApp(baseDir));
            contextMenu.MenuItems.Add("📱 Open Mobile Remote Scorer", (s, e) => OpenUrl(AppUrl + "mobile"));
            contextMenu.MenuItems.Add("🎬 OBS Score Overlay Link", (s, e) => OpenUrl(AppUrl + "overlay?scene=score"));
            // A "-" caption adds a separator line between the view items and Exit.
            contextMenu.MenuItems.Add("-");
            contextMenu.MenuItems.Add("❌ Exit Stream Studio", (s, e) => CleanupAndExit());

            _trayIcon.ContextMenu = contextMenu;
            // Double-clicking the tray icon reopens the app window, the same as the first menu
            // item.
            _trayIcon.DoubleClick += (s, e) => LaunchLightApp(baseDir);
            _trayIcon.Visible = true;
        }

        /// <summary>
        /// Chooses Edge (x86 Program Files, then Program Files), then Chrome (Program Files, then
        /// x86), and finally the default browser if neither exists.
        /// </summary>
        private static void LaunchLightApp(string baseDir)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A dedicated profile folder keeps this window's settings and storage apart from the
            // user's normal browser profile.
            string userDataDir = Path.Combine(localAppData, "StreamStudio", "LightAppProfile");

            // Try locating Microsoft Edge
            string edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe");
            if (!File.Exists(edgePath))
            {
                edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe");
            }

            // Try locating Google Chrome
            string chromePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe");
            if (!File.Exists(chromePath))
            {
                chromePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe");
            }

            // Edge takes precedence when both browsers are installed.
            string browserPath = File.Exists(edgePath) ? edgePath : (File.Exists(chromePath) ? chromePath : null);

            if (browserPath != null)
            {
                // --app standalone mode: strips URL bar, navigation buttons, and toolbars for a 100% standalone app look
                string args = string.Format("--app={0} --window-size=1440,900 --user-data-dir=\"{1}\" --disable-extensions --no-first-run", AppUrl, userDataDir);
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = browserPath,
                        Arguments = args,
                        UseShellExecute = true
                    });
                }
                catch
                {
                    // Fall through to default browser
                    OpenUrl(AppUrl);
                }
            }
            else
            {
                // Fallback to default system browser
                OpenUrl(AppUrl);
            }
        }

        /// <summary>
        /// With UseShellExecute the URL is passed to the shell, which opens it in the registered
        /// default handler; failures are ignored.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Hides and disposes the tray icon, kills the tracked engine, then kills every process
        /// named stream-engine. The finally block makes sure Application.Exit runs even if cleanup
        /// throws.
        /// </summary>
        private static void CleanupAndExit()
        {
            try
            {
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                }

                // HasExited is checked first so an engine that has already stopped is not killed.
                if (_engineProcess != null && !_engineProcess.HasExited)
                {
                    try
                    {
                        _engineProcess.Kill();
                    }
                    catch { }
                }

                // Also clean up any other leftover stream-engine processes
                foreach (var proc in Process.GetProcessesByName("stream-engine"))
                {
                    try { proc.Kill(); } catch { }
                }
            }
            catch { }
            finally
            {
                Application.Exit();
            }
        }
    }
}
