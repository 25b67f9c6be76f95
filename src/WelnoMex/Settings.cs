/*
 * Holds the port, the allowed web origins and the portal address as static values. Load fills them
 * from an optional key=value file next to the program; the server and the tray then read them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OBBETIX.ScannerBridge
{
    /// <summary>Simple key=value config next to the exe. Optional - defaults work.</summary>
    internal static class Settings
    {
        public static int Port = 15896;
        public static List<string> AllowedOrigins = new List<string>();
        public static string PortalUrl = "https://dmit.portal.example/client/";

        public static void Load()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge.config");
            // The origin list is cleared first, so a second Load rereads the file instead of
            // appending. Port and portal keep their current values when the file does not set
            // them.
            AllowedOrigins.Clear();
            if (File.Exists(path))
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Comment lines and lines without = are skipped. Keys ignore case, so
                    // PORT=8080 sets Port, and a non-numeric port is ignored. allow may appear on
                    // several lines.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int i = line.IndexOf('=');
                    if (i < 0) continue;
                    string key = line.Substring(0, i).Trim().ToLowerInvariant();
                    string val = line.Substring(i + 1).Trim();
                    if      (key == "port")   { int p; if (int.TryParse(val, out p)) Port = p; }
                    else if (key == "allow")  AllowedOrigins.Add(val.TrimEnd('/').ToLowerInvariant());
                    else if (key == "portal") PortalUrl = val;
                }
            }
            // With no allow lines, one default origin is added, so the list is never empty after
            // Load.
            if (AllowedOrigins.Count == 0)
                AllowedOrigins.Add("https://dmit.portal.example");
        }

        public static bool OriginAllowed(string origin)
        {
            if (string.IsNullOrEmpty(origin)) return false;
            // Matching ignores case and a trailing slash on either side, but scheme, host and port
            // must otherwise match exactly.
            return AllowedOrigins.Contains(origin.TrimEnd('/').ToLowerInvariant());
        }
    }
}
