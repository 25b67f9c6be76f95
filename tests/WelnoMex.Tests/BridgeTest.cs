using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Settings is static and the scanner folder is one environment variable: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBBETIX.ScannerBridge.Tests
{
    /// <summary>A scanner folder for the stand-in, a free loopback port and a raw HTTP client.</summary>
    public abstract class BridgeTest : IDisposable
    {
        protected const string Origin = "https://dmit.portal.example";
        protected static readonly string Config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge.config");
        /// <summary>
        /// Each test gets a new, unique scanner folder under the temp directory, so no finger.pgm
        /// carries over from another test.
        /// </summary>
        protected readonly string Device = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        protected readonly int Port;

        protected BridgeTest()
        {
            Directory.CreateDirectory(Device);
            Environment.SetEnvironmentVariable("FTRSCAN_DEVICE", Device);
            // Binding to port 0 lets the system pick a free loopback port. The listener is stopped
            // at once so that the server under test can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
        }

        /// <summary>Lays a finger on the scanner: finger.pgm with these pixels, row after row.</summary>
        protected void PutFinger(int w, int h, byte[] pixels)
        {
            byte[] head = Encoding.ASCII.GetBytes("P5\n# finger\n" + w + " " + h + "\n255\n");
            var pgm = new byte[head.Length + pixels.Length];
            head.CopyTo(pgm, 0);
            pixels.CopyTo(pgm, head.Length);
            // The file is written under another name and then moved, so a server polling the
            // folder never reads a half-written finger.pgm. File.Move throws if finger.pgm already
            // exists, so call this at most once per test.
            File.WriteAllBytes(Path.Combine(Device, "finger.tmp"), pgm);
            File.Move(Path.Combine(Device, "finger.tmp"), Path.Combine(Device, "finger.pgm"));
        }

        /// <summary>The whole HTTP response, head and body.</summary>
        protected string Send(string method, string path, string origin)
        {
            using (var client = new TcpClient("127.0.0.1", Port))
            {
                NetworkStream s = client.GetStream();
                byte[] request = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\n"
                    + (origin == null ? "" : "Origin: " + origin + "\r\n") + "\r\n");
                s.Write(request, 0, request.Length);
                // ReadToEnd returns only when the server closes the connection, so every response
                // must end with a close.
                return new StreamReader(s).ReadToEnd();
            }
        }

        /// <summary>The body of a GET from the portal's origin.</summary>
        protected string Get(string path)
        {
            string r = Send("GET", path, Origin);
            // The body starts after the first blank line. Everything before it is the status line
            // and headers.
            return r.Substring(r.IndexOf("\r\n\r\n") + 4);
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("FTRSCAN_DEVICE", null);
            Directory.Delete(Device, true);
            File.Delete(Config);
        }
    }
}
