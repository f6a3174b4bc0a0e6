/*
 * Runs a single-instance, per-user helper that takes one HTTP request per named-pipe connection,
 * performs it against an allowlisted HTTPS address and writes the answer back. Main takes a
 * session-local mutex, sets TLS options, starts an idle watcher and then loops accepting
 * connections, giving each one to a background thread running Serve. Serve reads a request with
 * LinkProtocol, passes it to Handle, which validates it and sends it through HttpWebRequest, and
 * writes the Response back. Serve and the watcher share the busy counter and the lastUse
 * timestamp, so the process exits only after 15 minutes with no request in progress.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Security.Principal;
using System.Threading;
using RevitParametricFacade.Core;

namespace EvvaRio
{
    // Runs as the user, with no Revit in it.
    static class Program
    {
        static readonly TimeSpan Idle = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Ticks of the UTC time the last connection finished, or of startup; read and written only
        /// through Interlocked because a long cannot be read atomically on every platform.
        /// </summary>
        static long lastUse = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Number of connections currently inside Serve; while it is non-zero the watcher never
        /// exits.
        /// </summary>
        static int busy;

        [STAThread]
        static int Main(string[] args)
        {
            // The mutex name reuses the per-session pipe name, so only the first copy started in a
            // logon session keeps running and any later copy returns 0 at once.
            using (var one = new Mutex(true, @"Local\" + LinkProtocol.PipeName, out bool first))
            {
                if (!first) return 0;
                // Each protocol flag is added in its own try, so a runtime that rejects one value
                // still gets the other.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                try { ServicePointManager.SecurityProtocol |= (SecurityProtocolType)(0x3000); } catch { }
                // Raises the per-host connection limit so several Serve threads can have requests
                // to the same host open at once.
                ServicePointManager.DefaultConnectionLimit = 8;

                new Thread(delegate ()
                {
                    while (true)
                    {
                        // Checking every 15 seconds means the exit comes between 15 and about
                        // 15.25 minutes after the last request finished.
                        Thread.Sleep(15000);
                        if (Volatile.Read(ref busy) != 0) continue;
                        if (DateTime.UtcNow - new DateTime(Interlocked.Read(ref lastUse)) > Idle)
                            Environment.Exit(0);
                    }
                }) { IsBackground = true }.Start();

                // A server stream instance serves a single client, so each pass creates a new one;
                // if creating it fails, the loop waits 500 ms and tries again.
                while (true)
                {
                    NamedPipeServerStream p;
                    try { p = Open(); }
                    catch { Thread.Sleep(500); continue; }
                    try { p.WaitForConnection(); }
                    catch { p.Dispose(); continue; }
                    var c = p;
                    new Thread(delegate () { Serve(c); }) { IsBackground = true }.Start();
                }
            }
        }

        static NamedPipeServerStream Open()
        {
            var sec = new PipeSecurity();
            var me = WindowsIdentity.GetCurrent().User;
            sec.SetOwner(me);
            // The current user gets read, write and attribute rights plus CreateNewInstance, which
            // lets this process keep opening further instances of the same pipe name.
            sec.AddAccessRule(new PipeAccessRule(me,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes |
                PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
                System.Security.AccessControl.AccessControlType.Allow));
            // Windows applies deny entries before allow entries, so any client connecting over the
            // network is refused even if it is this same user.
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
            // -1 allows as many instances as the system permits; byte mode is enough because
            // LinkProtocol frames its own messages.
            return new NamedPipeServerStream(LinkProtocol.PipeName, PipeDirection.InOut, -1,
                PipeTransmissionMode.Byte, PipeOptions.None, 64 * 1024, 64 * 1024, sec);
        }

        static void Serve(NamedPipeServerStream pipe)
        {
            // The count goes up before any reading starts, so the watcher cannot exit while a
            // request is being handled.
            Interlocked.Increment(ref busy);
            try
            {
                using (pipe)
                {
                    var rq = LinkProtocol.ReadRequest(pipe);
                    LinkProtocol.Response a = Handle(rq);
                    LinkProtocol.Write(pipe, a);
                    // Waits until the client has read every byte before disposing closes the pipe;
                    // a client that has already gone away is ignored.
                    try { pipe.WaitForPipeDrain(); } catch { }
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref lastUse, DateTime.UtcNow.Ticks); Interlocked.Decrement(ref busy); }
        }

        /// <summary>
        /// Returns a refusal without any network traffic for a disallowed address or method; Ok =
        /// true means some HTTP status was received, not that it was a success.
        /// </summary>
        static LinkProtocol.Response Handle(LinkProtocol.Request rq)
        {
            if (!LinkProtocol.Allowed(rq.Url))
                return new LinkProtocol.Response { Ok = false, Error = "address not allowed", NeverArrived = true };
            string m = (rq.Method ?? "GET").ToUpperInvariant();
            if (m != "GET" && m != "POST" && m != "PUT" && m != "DELETE")
                return new LinkProtocol.Response { Ok = false, Error = "method not allowed", NeverArrived = true };
            // Clamps the timeout to between 1 and 300 seconds: 0 becomes 1000, 600000 becomes
            // 300000, and the default 30000 stays as it is.
            int t = Math.Max(1000, Math.Min(rq.TimeoutMs, 300000));
            bool sent = false;
            try
            {
                var w = (HttpWebRequest)WebRequest.Create(rq.Url);
                w.Method = m;
                w.Timeout = t;
                w.ReadWriteTimeout = t;
                w.UserAgent = "Pelvatra-Revit";
                w.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // Uses the system proxy with the user's default credentials; if that setup throws,
                // the request keeps the default proxy.
                try { var x = WebRequest.GetSystemWebProxy(); x.Credentials = CredentialCache.DefaultCredentials; w.Proxy = x; }
                catch { }
                if (rq.Body != null)
                {
                    w.ContentType = "application/json";
                    w.ContentLength = rq.Body.Length;
                    // Once the request stream is open, the server may have received data, so later
                    // failures are no longer reported as never having arrived.
                    using (Stream s = w.GetRequestStream()) { sent = true; s.Write(rq.Body, 0, rq.Body.Length); }
                }
                try
                {
                    using (var r = (HttpWebResponse)w.GetResponse())
                        return new LinkProtocol.Response { Ok = true, Status = (int)r.StatusCode, Data = ReadAll(r) };
                }
                catch (WebException em) when (em.Response is HttpWebResponse)
                {
                    // Error statuses such as 404 throw a WebException that still carries the
                    // response, and these are returned with their status and body like a success.
                    using (var r = (HttpWebResponse)em.Response)
                        return new LinkProtocol.Response { Ok = true, Status = (int)r.StatusCode, Data = ReadAll(r) };
                }
            }
            catch (Exception e)
            {
                WebException em = e as WebException;
                // NeverArrived is true only for connect, DNS, proxy DNS and TLS failures with no
                // body stream opened; a timeout or a dropped connection stays false.
                bool never = !sent && em != null && (em.Status == WebExceptionStatus.ConnectFailure
                    || em.Status == WebExceptionStatus.NameResolutionFailure
                    || em.Status == WebExceptionStatus.ProxyNameResolutionFailure
                    || em.Status == WebExceptionStatus.SecureChannelFailure
                    || em.Status == WebExceptionStatus.TrustFailure);
                return new LinkProtocol.Response { Ok = false, Error = e.Message, NeverArrived = never };
            }
        }

        static byte[] ReadAll(HttpWebResponse r)
        {
            // Buffers the whole response body in memory before returning it.
            using (Stream s = r.GetResponseStream())
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }
    }
}
