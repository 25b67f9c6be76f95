/*
 * Runs a Server over a Scanner on the loopback port BridgeTest found free and checks its answers
 * as raw HTTP: status lines, CORS headers, JSON bodies and the Status events. The scanner is
 * driven only through its folder: /open succeeds while the folder exists, and a finger lies on it
 * once PutFinger has written finger.pgm.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace OBBETIX.ScannerBridge.Tests
{
    public class ServerTests : BridgeTest
    {
        private readonly Server _server;
        private readonly List<string> _status = new List<string>();

        public ServerTests()
        {
            // No test here writes bridge.config and every Dispose deletes it, so Load finds none,
            // and these tests rely on its defaults allowing Origin.
            Settings.Load();
            // Set after Load so the server listens on the free port, whatever Load left in Port.
            Settings.Port = Port;
            _server = new Server(new Scanner());
            // Subscribed before Start so no message is missed, since tests compare the whole list.
            _server.Status += delegate(string s) { _status.Add(s); };
            _server.Start();
        }

        public override void Dispose()
        {
            _server.Stop();
            base.Dispose();
        }

        [Fact]
        public void Status_answers_the_portal()
        {
            Assert.Equal("{\"ok\":true,\"bridge\":\"1.0.0\",\"device\":{\"connected\":false}}", Get("/status"));
        }

        [Fact]
        public void Page_with_no_or_another_origin_is_refused()
        {
            Assert.StartsWith("HTTP/1.1 403", Send("GET", "/status", null));
            string r = Send("GET", "/open", "https://other.example");
            Assert.StartsWith("HTTP/1.1 403", r);
            Assert.DoesNotContain("Access-Control-Allow-Origin", r);
            Assert.EndsWith("{\"ok\":false,\"error\":\"This website is not allowed to use the scanner.\"}", r);
            // A refused request never reaches the scanner, so no Status event fires.
            Assert.Empty(_status);
        }

        [Fact]
        public void Preflight_gets_the_cors_and_private_network_headers_only()
        {
            string r = Send("OPTIONS", "/open", Origin);
            Assert.StartsWith("HTTP/1.1 204", r);
            Assert.Contains("\r\nAccess-Control-Allow-Origin: " + Origin + "\r\n", r);
            Assert.Contains("\r\nAccess-Control-Allow-Private-Network: true\r\n", r);
            Assert.EndsWith("\r\n\r\n", r);
            Assert.Empty(_status);
        }

        [Fact]
        public void Open_reports_the_scanner_and_close_releases_it()
        {
            // No finger.pgm exists yet, so the size is the 320 by 480 that Device.ImageSize falls
            // back to, and fake=1 comes back as detectFake true.
            string r = Get("/open?fake=1&ffd=0");
            Assert.StartsWith("{\"ok\":true,\"bridge\":\"1.0.0\",\"device\":{\"connected\":true,\"apiVersion\":", r);
            Assert.Contains("\"width\":320,\"height\":480,\"usb\":\"USB 2.0\",\"detectFake\":true}", r);
            Assert.Equal("{\"ok\":true,\"bridge\":\"1.0.0\"}", Get("/close"));
            Assert.Contains("\"connected\":false", Get("/status"));
            Assert.Equal(new[] { "Scanner connected", "Scanner closed" }, _status);
        }

        [Fact]
        public void Open_without_a_scanner_says_what_to_check()
        {
            // Cleared after the constructor set it, so Device.Open finds no folder and throws
            // error 1167, which is expected back as this hint.
            System.Environment.SetEnvironmentVariable("FTRSCAN_DEVICE", null);
            string r = Get("/open");
            Assert.StartsWith("{\"ok\":false,", r);
            Assert.EndsWith("\"error\":\"Device not connected. Check the USB cable and driver.\"}", r);
            Assert.Empty(_status);
        }

        [Fact]
        public void Frame_gives_the_finger_as_a_png_of_its_size_and_pixels()
        {
            var pixels = new byte[5 * 3];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i * 17);
            PutFinger(5, 3, pixels);
            Get("/open");
            string r = Get("/frame");
            // Every fourth byte counts for coverage: 0, 68, 136 are dark, 204 is not.
            Assert.Contains("\"fingerPresent\":true,\"width\":5,\"height\":3,\"coverage\":75,\"image\":\"data:image/png;base64,", r);
            string png = Regex.Match(r, "base64,([^\"]+)").Groups[1].Value;
            using (var bmp = new Bitmap(new MemoryStream(System.Convert.FromBase64String(png))))
            {
                Assert.Equal(new Size(5, 3), bmp.Size);
                // Pixel i lies at column i % 5 and row i / 5, and a grey pixel's R equals its
                // source byte.
                for (int i = 0; i < pixels.Length; i++) Assert.Equal(pixels[i], bmp.GetPixel(i % 5, i / 5).R);
            }
        }

        [Fact]
        public void Frame_without_an_open_scanner_or_a_finger_says_so()
        {
            Assert.EndsWith("\"code\":-1,\"error\":\"Scanner is not open\"}", Get("/frame"));
            Get("/open");
            // With the scanner open but no finger.pgm, GetFrame throws 4306, and that code is
            // passed on in the answer.
            Assert.EndsWith("\"code\":4306,\"error\":\"Put finger on the scanner\",\"fingerPresent\":false}", Get("/frame"));
        }

        [Fact]
        public void Capture_answers_once_a_finger_lies_on_the_scanner()
        {
            Get("/open");
            // The finger appears 300 ms after the request is sent, so /capture must keep looking
            // for it. Of these four pixels only byte 0 counts for coverage, and its value is 0,
            // hence 100.
            var put = new Thread(delegate() { Thread.Sleep(300); PutFinger(2, 2, new byte[] { 0, 255, 255, 0 }); });
            put.Start();
            Assert.Contains("\"fingerPresent\":true,\"width\":2,\"height\":2,\"coverage\":100,", Get("/capture?timeout=5000"));
        }

        [Fact]
        public void Capture_times_out_after_at_least_a_second()
        {
            Get("/open");
            var sw = Stopwatch.StartNew();
            // The 10 ms asked for is raised to about a second, hence the 950 ms floor below. The
            // code is 1460.
            Assert.EndsWith("\"code\":1460,\"error\":\"Timed out waiting for a finger\",\"fingerPresent\":false}", Get("/capture?timeout=10"));
            Assert.InRange(sw.ElapsedMilliseconds, 950, 5000);
        }

        [Fact]
        public void Capture_with_a_timeout_that_is_not_a_number_waits_the_default_until_cancelled()
        {
            Get("/open");
            string r = null;
            var capture = new Thread(delegate() { r = Get("/capture?timeout=abc"); });
            capture.Start();
            // Still waiting after 1.5 s: a timeout that does not parse falls back to a default
            // longer than that, not to zero.
            Assert.False(capture.Join(1500));
            // The cancel comes on a second connection while the capture is pending, so the server
            // must serve requests concurrently.
            Assert.Equal("{\"ok\":true,\"bridge\":\"1.0.0\"}", Get("/cancel"));
            Assert.True(capture.Join(2000));
            Assert.Contains("\"error\":\"Cancelled\"", r);
        }

        [Fact]
        public void Unknown_command_is_a_404()
        {
            Assert.Equal("{\"ok\":false,\"bridge\":\"1.0.0\",\"code\":404,\"error\":\"Unknown command\"}", Get("/print"));
        }

        [Fact]
        public void Handler_that_throws_gives_a_500_json_error()
        {
            // GetFrame copies Math.Min(16, 3) = 3 bytes for a 4 by 4 image, so turning that frame
            // into a picture fails in the handler, and that failure must come back as a 500 with a
            // JSON error.
            PutFinger(4, 4, new byte[3]); // the file ends before the pixels do
            Get("/open");
            string r = Send("GET", "/frame", Origin);
            Assert.StartsWith("HTTP/1.1 500", r);
            Assert.Contains("\r\n\r\n{\"ok\":false,\"error\":\"", r);
        }
    }
}
