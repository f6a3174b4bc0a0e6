using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The loopback return path of the site's browser sign-in: an HTTP listener
    /// on 127.0.0.1 waits for the site's redirect to /pelvatra?d=..., decodes the
    /// base64url JSON session payload and hands it back to Pelvatra.
    /// Bound to loopback only.
    /// </summary>
    public sealed class LocalRelay : IDisposable
    {
        private TcpListener listener;
        /// <summary>
        /// Volatile because Dispose writes it while the accept thread and pool threads read it.
        /// </summary>
        private volatile bool stopped;
        /// <summary>
        /// Invoked on a thread-pool thread, only for payloads that pass the Ok check, and only
        /// after the response has been flushed.
        /// </summary>
        private readonly Action<Dictionary<string, object>> got;
        public int Port { get; private set; }

        public LocalRelay(Action<Dictionary<string, object>> got) { this.got = got; }

        /// <summary>
        /// Returns the bound port, or 0 when binding fails; Port is set to the same value.
        /// </summary>
        public int Start()
        {
            try
            {
                // Port 0 lets the operating system choose a free port.
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                new Thread(Loop) { IsBackground = true, Name = "Pelvatra sign-in hand-over" }.Start();
                return Port;
            }
            catch (Exception ex) { Log.Write("relay: " + ex.Message); Port = 0; return 0; }
        }

        private void Loop()
        {
            while (!stopped)
            {
                TcpClient c = null;
                // Once Stop is called, AcceptTcpClient throws and the stopped flag ends the loop;
                // any other failure pauses 50 ms and retries.
                try { c = listener.AcceptTcpClient(); }
                catch { if (stopped) break; Thread.Sleep(50); continue; }
                // c is declared inside the loop, so each queued lambda captures its own client.
                ThreadPool.QueueUserWorkItem(a => Serve(c));
            }
        }

        private void Serve(TcpClient c)
        {
            try
            {
                using (c)
                {
                    c.ReceiveTimeout = 5000;
                    c.SendTimeout = 5000;
                    var s = c.GetStream();
                    var buf = new byte[32768];
                    int n = 0;
                    // Reads until the blank line that ends the headers, end of stream or a full 32
                    // KB buffer; a 5 s timeout surfaces as an exception caught below.
                    while (n < buf.Length)
                    {
                        int r = s.Read(buf, n, buf.Length - n);
                        if (r <= 0) break;
                        n += r;
                        if (System.Text.Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n")) break;
                    }
                    string req = System.Text.Encoding.ASCII.GetString(buf, 0, n);
                    // For "GET /pelvatra?d=abc HTTP/1.1", sp is 3 and sp2 is the space after the
                    // target, giving "/pelvatra?d=abc"; a malformed request line gives "".
                    int sp = req.IndexOf(' ');
                    int sp2 = sp < 0 ? -1 : req.IndexOf(' ', sp + 1);
                    string target = sp > 0 && sp2 > sp ? req.Substring(sp + 1, sp2 - sp - 1) : "";

                    Dictionary<string, object> payload = null;
                    // Every d= parameter is tried, and a later one that parses overwrites the
                    // earlier result; parse failures are swallowed.
                    if (target.StartsWith("/pelvatra?"))
                        foreach (var q in target.Substring(target.IndexOf('?') + 1).Split('&'))
                            if (q.StartsWith("d="))
                                try
                                {
                                    // Percent-decoding comes first, then base64url to bytes, UTF-8
                                    // to text and JSON; JSON that is not an object becomes null
                                    // through the as cast.
                                    payload = MiniJson.Parse(System.Text.Encoding.UTF8.GetString(
                                        B64u(Uri.UnescapeDataString(q.Substring(2))))) as Dictionary<string, object>;
                                }
                                catch { }

                    bool good = payload != null && PelvatraCloud.Ok(payload);
                    // The response is always 200. A valid payload gets the success page, a
                    // /pelvatra path without one gets the retry message, and any other path gets a
                    // neutral title.
                    string html = Page(good ? "Pelvatra is signed in" :
                        target.StartsWith("/pelvatra") ? "Sign-in did not reach Revit" : "Pelvatra",
                        good ? "Go back to Revit - Pelvatra is ready. You can close this tab."
                             : "Please try again from Revit (Pelvatra tab, Account).", good);
                    byte[] body = System.Text.Encoding.UTF8.GetBytes(html);
                    byte[] head = System.Text.Encoding.ASCII.GetBytes(
                        "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\n" +
                        "Connection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
                    s.Write(head, 0, head.Length);
                    s.Write(body, 0, body.Length);
                    s.Flush();
                    // Runs after the page is written, so the browser gets its reply even if the
                    // callback throws; that exception is logged by the catch below.
                    if (good && !stopped) got(payload);
                }
            }
            catch (Exception ex) { try { Log.Write("relay serve: " + ex.Message); } catch { } }
        }

        /// <summary>
        /// Maps - and _ back to + and /, then pads: a length of 6 gives 6 % 4 = 2, so "==" is
        /// added. A remainder of 1 makes FromBase64String throw, which is caught in Serve.
        /// </summary>
        private static byte[] B64u(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// title and text are inserted as given; good selects a green check mark or a red "!".
        /// </summary>
        private static string Page(string title, string text, bool good)
        {
            return "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Pelvatra</title>" +
                "<style>body{margin:0;min-height:100vh;display:grid;place-items:center;background:#FAF9F5;font-family:Segoe UI,Arial,sans-serif;color:#181816}" +
                ".c{max-width:440px;padding:40px 32px;text-align:center}.k{font-size:12px;letter-spacing:.24em;color:#9E7638}" +
                ".i{width:64px;height:64px;border-radius:50%;margin:22px auto;display:grid;place-items:center;font-size:30px;color:#fff;background:" + (good ? "#2E8C58" : "#B43C2C") + "}" +
                "h1{font-weight:500;font-size:24px;margin:0 0 10px}p{color:#69655C;line-height:1.55}</style></head><body><div class=\"c\">" +
                "<div class=\"k\">PELVATRA</div><div class=\"i\">" + (good ? "&#10003;" : "!") + "</div><h1>" + title + "</h1><p>" + text + "</p></div></body></html>";
        }

        public void Dispose()
        {
            // The flag is set before Stop, so the accept exception is treated as shutdown and
            // in-flight requests skip the callback.
            stopped = true;
            try { if (listener != null) listener.Stop(); } catch { }
        }
    }
}
