using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace StreamStudioLight.Tests
{
    /// <summary>The tray as SetupTrayIcon builds it, driven in-process: its menu, double-click and icon.</summary>
    public class TrayTests : IDisposable
    {
        private readonly AppFolder _app = new AppFolder();
        private readonly NotifyIcon _tray;

        public TrayTests()
        {
            // Main runs the launcher from its app folder; the browser paths resolve against it.
            Directory.SetCurrentDirectory(_app.Dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _app.DataHome);
            AppFolder.Call("SetupTrayIcon", _app.Dir);
            _tray = (NotifyIcon)AppFolder.Field("_trayIcon");
        }

        public void Dispose()
        {
            _tray.Dispose();
            _app.Dispose();
        }

        private void Click(int item)
        {
            _tray.ContextMenu.MenuItems[item].PerformClick();
        }

        [Fact]
        public void OpenControlPanelAndDoubleClickOpenTheAppWindow()
        {
            Click(0);
            typeof(NotifyIcon).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(_tray, new object[] { EventArgs.Empty });

            Assert.True(AppFolder.Until(() => _app.Recorded.Split('\n').Length == 3), "recorded: " + _app.Recorded);
            Assert.All(_app.Recorded.Trim().Split('\n'), line => Assert.Contains("--app=http://localhost:8088/ ", line));
        }

        // Debian's Mono cannot open a URL through the shell: it first tries the URL as a program
        // path relative to the working folder, so a recorder at <app folder>/http:/localhost:8088/...
        // catches the URL.
        [Theory]
        [InlineData(1, "http://localhost:8088/mobile")]
        [InlineData(2, "http://localhost:8088/overlay?scene=score")]
        public void MenuLinksOpenTheirPageInTheDefaultBrowser(int item, string url)
        {
            _app.Recorder(url);
            Click(item);
            Assert.True(AppFolder.Until(() => _app.Recorded.Contains(url)), "recorded: " + _app.Recorded);
        }

        [Fact]
        public void ExitKillsTheEngineAndHidesTheTray()
        {
            AppFolder.Call("StartBackendServer", _app.Dir);
            Assert.True(AppFolder.Until(AppFolder.PortOpen), "engine not started");

            Click(4);
            Assert.True(AppFolder.Until(() => !AppFolder.PortOpen(), 10), "engine still answers");
            Assert.False(_tray.Visible);
        }

        [Fact]
        public void TrayIconIsTheEmbeddedFavicon()
        {
            // src/favicon.ico is one colour; the system icon is not.
            Assert.Equal(Color.FromArgb(0x1E, 0x63, 0xB4).ToArgb(), _tray.Icon.ToBitmap().GetPixel(8, 8).ToArgb());
        }
    }
}
