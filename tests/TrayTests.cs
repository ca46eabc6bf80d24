using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace StreamStudioLight.Tests
{
    /// <summary>The tray as SetupTrayIcon builds it, driven in-process: J9.</summary>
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
        public void TrayIconIsTheEmbeddedFavicon()
        {
            // src/favicon.ico is one colour; the system icon is not.
            Assert.Equal(Color.FromArgb(0x1E, 0x63, 0xB4).ToArgb(), _tray.Icon.ToBitmap().GetPixel(8, 8).ToArgb());
        }
    }
}
