/*
 * Starts the tray application only if it can create the named mutex. A second copy finds the mutex
 * already held and exits, while the first copy keeps it until the tray message loop ends.
 */
using System;
using System.Windows.Forms;

namespace OBBETIX.ScannerBridge
{
    internal static class Program
    {
        public const string VERSION = "1.0.0";

        [STAThread]
        static void Main(string[] args)
        {
            bool created;
            using (new System.Threading.Mutex(true, "OBBETIX.ScannerBridge.SingleInstance", out created))
            {
                if (!created) return; // already running
                Application.EnableVisualStyles();
                Application.Run(new TrayContext());
            }
        }
    }
}
