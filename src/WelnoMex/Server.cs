/*
 * Serves the scanner over HTTP on the loopback address to pages from allowed origins. A background
 * thread accepts connections and hands each one to the thread pool. Handle reads the request line
 * and headers, refuses unknown origins, answers preflight, then passes the lower-cased path to
 * Route, and Write sends the JSON reply. Everything Route returns goes out as status 200, with
 * success or failure in the body's ok field; exceptions become a 500. The Status event reports
 * connect and close actions to the tray.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OBBETIX.ScannerBridge
{
    /// <summary>
    /// A deliberately small HTTP server on the loopback address, with no framework
    /// and no dependencies.
    /// </summary>
    internal class Server
    {
        private readonly Scanner _scanner;
        private TcpListener _listener;
        private Thread _thread;
        private volatile bool _running;

        /// <summary>
        /// Raised on the pool thread that is handling the request.
        /// </summary>
        public event Action<string> Status;

        public Server(Scanner s) { _scanner = s; }

        public void Start()
        {
            // Settings.Load must run first so that Port is set. If the port is taken, Start throws
            // a SocketException.
            _listener = new TcpListener(IPAddress.Loopback, Settings.Port);
            _listener.Start();
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "bridge-http" };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            // Stopping the listener makes the blocking AcceptTcpClient throw; with _running
            // already false, the loop then exits.
            try { _listener.Stop(); } catch { }
        }

        private void Loop()
        {
            while (_running)
            {
                TcpClient client;
                // While running, a failed accept is skipped and the loop waits for the next
                // client.
                try { client = _listener.AcceptTcpClient(); }
                catch { if (!_running) break; continue; }
                // Requests run in parallel on pool threads. The scanner's own lock orders their
                // device access.
                ThreadPool.QueueUserWorkItem(_ => Handle(client));
            }
        }

        private void Handle(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // A read that waits longer than 10 s throws and ends in the 500 branch.
                    client.ReceiveTimeout = 10000;
                    NetworkStream stream = client.GetStream();
                    // Only the request line and headers are read from the stream.
                    var reader = new StreamReader(stream, Encoding.ASCII);

                    string requestLine = reader.ReadLine();
                    if (string.IsNullOrEmpty(requestLine)) return;

                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    // Headers end at the first empty line. Lines without a colon are skipped, and
                    // a repeated header name keeps its last value.
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        int i = line.IndexOf(':');
                        if (i > 0) headers[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                    }

                    // For example, "GET /capture?timeout=5000 HTTP/1.1" gives method GET, path
                    // /capture and query timeout=5000. The method is not checked beyond OPTIONS,
                    // so GET and POST reach the same routes.
                    string[] parts = requestLine.Split(' ');
                    string method = parts[0].ToUpperInvariant();
                    string full   = parts.Length > 1 ? parts[1] : "/";
                    string path   = full, query = string.Empty;
                    int qi = full.IndexOf('?');
                    if (qi >= 0) { path = full.Substring(0, qi); query = full.Substring(qi + 1); }

                    string origin;
                    headers.TryGetValue("Origin", out origin);

                    // A request with no Origin header is refused as well, because OriginAllowed
                    // rejects empty values. The check runs before preflight, so a refused page
                    // gets no CORS headers.
                    if (!Settings.OriginAllowed(origin))
                    {
                        Write(stream, 403, null, "{\"ok\":false,\"error\":\"This website is not allowed to use the scanner.\"}");
                        return;
                    }

                    // Preflight. Chrome asks permission to reach a local address from a
                    // public page - without this answer the browser never sends the real request.
                    if (method == "OPTIONS") { Write(stream, 204, origin, null); return; }

                    var q = Parse(query);
                    // Only the path is lower-cased. Query names match case-insensitively through
                    // Parse's dictionary, but their values keep their case.
                    var body = Route(method, path.ToLowerInvariant(), q);
                    Write(stream, 200, origin, Json.Obj(body));
                }
                catch (Exception ex)
                {
                    // No origin is passed here, so this reply carries no CORS headers. The inner
                    // catch covers a client that has already disconnected.
                    try { Write(client.GetStream(), 500, null, "{\"ok\":false,\"error\":" + Json.Esc(ex.Message) + "}"); }
                    catch { }
                }
            }
        }

        // ------------------------------------------------------------- routes

        private static Dictionary<string, string> Parse(string q)
        {
            // For example, a=1&b&a=2 gives a=2 and b with an empty value: a later duplicate wins,
            // and both names and values are percent-decoded.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in q.Split('&'))
            {
                if (pair.Length == 0) continue;
                int i = pair.IndexOf('=');
                if (i < 0) d[Uri.UnescapeDataString(pair)] = string.Empty;
                else d[Uri.UnescapeDataString(pair.Substring(0, i))] = Uri.UnescapeDataString(pair.Substring(i + 1));
            }
            return d;
        }

        private Dictionary<string, object> Route(string method, string path, Dictionary<string, string> q)
        {
            var r = new Dictionary<string, object>();
            // ok and bridge are set first so that every route returns them. Fail later sets ok to
            // false and adds code and error.
            r["ok"] = true;
            r["bridge"] = Program.VERSION;

            switch (path)
            {
                case "/status":
                    r["device"] = _scanner.Info();
                    return r;

                case "/open":
                    try
                    {
                        // fake=1 turns fake-finger detection on, and any other value or no value
                        // leaves it off. Fast detection stays on unless ffd=0.
                        _scanner.Open(q.ContainsKey("fake") && q["fake"] == "1",
                                      !q.ContainsKey("ffd") || q["ffd"] != "0");
                        r["device"] = _scanner.Info();
                        Fire("Scanner connected");
                    }
                    catch (ScanAPIHelper.ScanAPIException e)
                    {
                        // The scanner exception's own message is replaced by fixed advice, but its
                        // code is kept.
                        Fail(r, e.ErrorCode, "Device not connected. Check the USB cable and driver.");
                    }
                    catch (Exception e) { Fail(r, -2, "Could not open scanner: " + e.Message); }
                    return r;

                case "/close":
                    _scanner.Close();
                    Fire("Scanner closed");
                    return r;

                case "/cancel":
                    _scanner.Cancel();
                    return r;

                case "/frame":
                case "/capture":
                    if (!_scanner.IsOpen) { Fail(r, -1, "Scanner is not open"); return r; }
                    int w, h, code;
                    byte[] frame;
                    if (path == "/frame")
                    {
                        frame = _scanner.TryFrame(out w, out h, out code);
                    }
                    else
                    {
                        // /capture waits for a finger. timeout is in ms.
                        int timeout = 15000;
                        string t; int v; if (q.TryGetValue("timeout", out t) && int.TryParse(t, out v)) timeout = v;
                        // The timeout is clamped to the range 1000 to 60000 ms: 500 becomes 1000,
                        // 90000 becomes 60000, and a missing or non-numeric value keeps 15000.
                        frame = _scanner.WaitForFrame(Math.Max(1000, Math.Min(timeout, 60000)), out w, out h, out code);
                    }
                    if (frame == null)
                    {
                        // fingerPresent is false here, and the code and message come from the
                        // scanner, such as a moving finger or a cancel.
                        Fail(r, code, Scanner.Describe(code));
                        r["fingerPresent"] = false;
                        return r;
                    }
                    r["fingerPresent"] = true;
                    r["width"]  = w;
                    r["height"] = h;
                    r["coverage"] = Imaging.Coverage(frame, w, h);
                    // The frame goes out as an inline PNG data URL, so the page can show it
                    // directly in an img element.
                    r["image"] = "data:image/png;base64," + Convert.ToBase64String(Imaging.ToPng(frame, w, h));
                    return r;

                default:
                    Fail(r, 404, "Unknown command");
                    return r;
            }
        }

        private static void Fail(Dictionary<string, object> r, int code, string msg)
        {
            r["ok"] = false;
            r["code"] = code;
            r["error"] = msg;
        }

        private void Fire(string s) { if (Status != null) Status(s); }

        private static void Write(Stream s, int status, string origin, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            var sb = new StringBuilder();
            // Any status other than 200, 204 or 403 gets the reason Error, so a 500 reply reads
            // "500 Error".
            sb.Append("HTTP/1.1 ").Append(status).Append(status == 200 ? " OK" : status == 204 ? " No Content" : status == 403 ? " Forbidden" : " Error").Append("\r\n");
            // CORS headers are sent only when an origin is passed in. The origin is echoed back
            // instead of a wildcard, and Vary: Origin tells caches that the reply depends on it.
            if (origin != null)
            {
                sb.Append("Access-Control-Allow-Origin: ").Append(origin).Append("\r\n");
                sb.Append("Vary: Origin\r\n");
                sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
                sb.Append("Access-Control-Allow-Headers: Content-Type\r\n");
                sb.Append("Access-Control-Allow-Private-Network: true\r\n");
                sb.Append("Access-Control-Max-Age: 600\r\n");
            }
            sb.Append("Content-Type: application/json; charset=utf-8\r\n");
            sb.Append("Cache-Control: no-store\r\n");
            // Content-Length counts UTF-8 bytes, not characters. Connection: close matches
            // handling one request per connection.
            sb.Append("Content-Length: ").Append(bytes.Length).Append("\r\n");
            sb.Append("Connection: close\r\n\r\n");
            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
            s.Write(head, 0, head.Length);
            if (bytes.Length > 0) s.Write(bytes, 0, bytes.Length);
            s.Flush();
        }
    }
}
