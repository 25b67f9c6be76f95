/*
 * Runs the bridge as a tray icon. The constructor loads settings, builds the menu and icon, routes
 * server status into the tooltip and starts the HTTP server. ExitThreadCore stops the server,
 * releases the scanner and removes the icon. The scanner is opened later, through the server's
 * /open request or the Reconnect menu item.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace OBBETIX.ScannerBridge
{
    internal class TrayContext : ApplicationContext
    {
        private readonly Scanner _scanner = new Scanner();
        private readonly Server _server;
        private readonly NotifyIcon _icon;

        public TrayContext()
        {
            Settings.Load();
            // Settings.Load must run before the server is built and started, because Start reads
            // Port.
            _server = new Server(_scanner);

            var menu = new ContextMenu();
            menu.MenuItems.Add("Open DMIT portal", delegate {
                try { System.Diagnostics.Process.Start(Settings.PortalUrl); } catch { }
            });
            // Reconnect closes the device, then reopens it with fake-finger detection off and fast
            // detection on.
            menu.MenuItems.Add("Reconnect scanner", delegate { _scanner.Close(); TryOpen(); });
            menu.MenuItems.Add("-");
            menu.MenuItems.Add("Exit", delegate { ExitThread(); });

            Icon icon = SystemIcons.Application;
            try
            {
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge.ico");
                // A bridge.ico next to the program replaces the default icon; a missing or
                // unreadable file leaves the default in place.
                if (File.Exists(p)) icon = new Icon(p);
            }
            catch { }

            _icon = new NotifyIcon
            {
                Icon = icon,
                ContextMenu = menu,
                Visible = true,
                Text = "OBBETIX Scanner Bridge",
            };
            // Server status messages become the tooltip text through SetText.
            _server.Status += delegate(string s) { SetText(s); };

            try
            {
                _server.Start();
                _icon.ShowBalloonTip(3000, "OBBETIX Scanner Bridge",
                    "Running. Open the DMIT portal to start scanning.", ToolTipIcon.Info);
            }
            catch (System.Net.Sockets.SocketException)
            {
                // On a port clash, only a warning is shown. The tray stays up with no server
                // listening.
                MessageBox.Show("Port " + Settings.Port + " is already in use. The bridge may already be running.",
                    "OBBETIX Scanner Bridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void TryOpen()
        {
            try { _scanner.Open(false, true); SetText("Scanner connected"); }
            catch { SetText("Scanner not found"); }
        }

        private void SetText(string s)
        {
            string t = "OBBETIX Scanner Bridge - " + s;
            _icon.Text = t.Length > 63 ? t.Substring(0, 63) : t;   // tray text has a hard 64-char limit
        }

        protected override void ExitThreadCore()
        {
            // The server is stopped before the scanner is disposed, so no new request can reach
            // the device while it is being released.
            _server.Stop();
            _scanner.Dispose();
            _icon.Visible = false;
            _icon.Dispose();
            base.ExitThreadCore();
        }
    }
}
