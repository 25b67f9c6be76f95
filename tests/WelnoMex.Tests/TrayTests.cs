/*
 * Builds a TrayContext from a bridge.config that names the free port and drives it as a user
 * would. It clicks tray menu items by their text and reads the icon's visibility and text. The
 * icon is read by reflection from the private field _icon, so renaming that field breaks these
 * tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace OBBETIX.ScannerBridge.Tests
{
    public class TrayTests : BridgeTest
    {
        private TrayContext _tray;

        private void Start(string config)
        {
            // The port line comes first so the tray's server listens where Send and Get connect.
            File.WriteAllText(Config, "port=" + Port + "\n" + config);
            _tray = new TrayContext();
        }

        private NotifyIcon Icon()
        {
            return (NotifyIcon)typeof(TrayContext).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_tray);
        }

        /// <summary>Clicks an item of the tray menu, as the user would.</summary>
        private void Click(string item)
        {
            foreach (MenuItem m in Icon().ContextMenu.MenuItems)
                if (m.Text == item) m.PerformClick();
        }

        public override void Dispose()
        {
            _tray.ExitThread();
            base.Dispose();
        }

        [Fact]
        public void Start_reads_bridge_config_shows_the_icon_and_serves()
        {
            Start("allow=http://localhost:8080\n");
            Assert.True(Icon().Visible);
            Assert.StartsWith("HTTP/1.1 200", Send("GET", "/status", "http://localhost:8080"));
        }

        [Fact]
        public void Reconnect_opens_the_scanner_and_the_tray_text_follows_it()
        {
            Start("");
            Environment.SetEnvironmentVariable("FTRSCAN_DEVICE", null);
            Click("Reconnect scanner");
            // With no folder the scanner fails to open, and the tray text says so.
            Assert.Equal("OBBETIX Scanner Bridge - Scanner not found", Icon().Text);
            Environment.SetEnvironmentVariable("FTRSCAN_DEVICE", Device);
            Click("Reconnect scanner");
            Assert.Equal("OBBETIX Scanner Bridge - Scanner connected", Icon().Text);
            Assert.Contains("\"connected\":true", Get("/status"));
            Get("/close");
            // A /close over HTTP updates the tray text as well, not only the menu.
            Assert.Equal("OBBETIX Scanner Bridge - Scanner closed", Icon().Text);
        }

        [Fact]
        public void Open_portal_starts_the_configured_program()
        {
            string program = Path.Combine(Device, "portal.sh");
            // The script leaves a marker file next to itself. The shebang and chmod make this test
            // need a Unix-like system.
            File.WriteAllText(program, "#!/bin/sh\ntouch \"$0.ran\"\n");
            Process.Start("chmod", "+x " + program).WaitForExit();
            Start("portal=" + program + "\n");
            Click("Open DMIT portal");
            // Polls up to 50 times at 100 ms each, five seconds in all, for the marker.
            for (int i = 0; i < 50 && !File.Exists(program + ".ran"); i++) Thread.Sleep(100);
            Assert.True(File.Exists(program + ".ran"));
        }

        [Fact]
        public void Exit_closes_the_port_and_removes_the_icon()
        {
            Start("");
            Click("Exit");
            Assert.False(Icon().Visible);
            // After Exit nothing listens on the port, so connecting throws SocketException.
            Assert.Throws<SocketException>(delegate { Get("/status"); });
        }
    }
}
