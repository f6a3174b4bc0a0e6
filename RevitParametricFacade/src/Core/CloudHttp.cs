using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Cloud calls via .NET HttpClient, with a mirror host and the EvvaRio
    /// messenger as fallbacks. Failures say WHAT went wrong at a human level.
    /// </summary>
    public static class CloudHttp
    {
        /// <summary>
        /// Guards the one-time creation of the shared client.
        /// </summary>
        static readonly object gate = new object();
        const string HostWorkers = "cloud-worker.service.example";
        const string HostApi = "api.service.example";
        /// <summary>
        /// Host that last answered; Mirrors puts it first. It is read and written without the lock,
        /// hence volatile.
        /// </summary>
        static volatile string hostFirst;

        /// <summary>The last failure, explained for the user; cleared on success.</summary>
        public static string LastProblem;

        /// <summary>TEST-ONLY: makes only the HttpClient paths behave as if a security
        /// program had blocked internet access to Revit.exe.</summary>
        internal static bool TestBlockDirect;

        static HttpClient client;
        static HttpClient Client
        {
            get
            {
                // Fast path without the lock. The lock only covers creation, so all callers share
                // one HttpClient.
                if (client != null) return client;
                lock (gate)
                {
                    if (client == null)
                    {
                        // The three-minute pooled lifetime makes new connections pick up DNS
                        // changes. Connect replaces the handler's own dialling.
#if NET
                        var f = new HttpClient(new SocketsHttpHandler {
                            ConnectTimeout = TimeSpan.FromSeconds(20),
                            PooledConnectionLifetime = TimeSpan.FromMinutes(3),
#else
                        var f = new HttpClient(new HttpClientHandler {
#endif
                            UseProxy = true,
                            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
                            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
#if NET
                            ConnectCallback = Connect
#endif
                        });
                        // Per-request timeout via a CancellationTokenSource below.
                        f.Timeout = Timeout.InfiniteTimeSpan;
                        client = f;
                    }
                }
                return client;
            }
        }

        /// <summary>
        /// A SocketException, so NeverArrived counts the simulated block as never reaching the
        /// server.
        /// </summary>
        sealed class HttpTestBlocked : SocketException { public HttpTestBlocked() : base(10013) { } }

        /// <summary>POST/GET/DELETE JSON that must reach the cloud. Pass null body for GET.
        /// Returns the response body. Throws a WebException whose Message is
        /// human-readable when the network itself is at fault.</summary>
        public static string Send(string method, string url, byte[] body, int timeoutMs, out int status)
        {
            NetTls.Setup();
            Exception first = null;
            bool mayHaveArrived = false;
            bool resendSafe = SafeToRepeat(method, url);
            var urls = Mirrors(url);
            // EvvaRio - usable when the endpoint is allowed and the messenger is available.
            bool canLink = LinkProtocol.Allowed(url) && LinkClient.Available;

            // The link goes first only after it has rescued a call before (Prefer below).
            if (canLink && LinkClient.Preferred)
            {
                try
                {
                    return SendLink(method, url, resendSafe && body == null ? null : body, timeoutMs, out status);
                }
                catch (LinkException lex)
                {
                    // Drop the preference and fall through to direct HTTP.
                    LinkClient.Forget();
                    Log.Write("cloud " + method + " " + Path(url) + " (EvvaRio): " + lex.Message);
                    // A non-repeatable call that may have reached the server is not retried
                    // anywhere, so a cloud action cannot run twice.
                    if (!resendSafe && !lex.NeverArrived)
                    {
                        LastProblem = Explain(lex);
                        throw new WebException(LastProblem, lex);
                    }
                }
            }

            // Overall deadline for the mirror attempts: twice the timeout, but at most 20 s extra.
            // 15000 ms gives 30000; 30000 ms gives 50000.
            var givingUp = DateTime.UtcNow.AddMilliseconds(Math.Min(timeoutMs * 2.0, timeoutMs + 20000));
            foreach (string u in urls)
            {
                // The first host gets the full timeout. Later ones get only what is left before
                // givingUp, never more than timeoutMs.
                int budget = first == null ? timeoutMs
                    : (int)Math.Min(timeoutMs, (givingUp - DateTime.UtcNow).TotalMilliseconds);
                // Under 2.5 s left is too short for a useful mirror attempt.
                if (first != null && budget < 2500) break;
                try
                {
                    if (TestBlockDirect) throw new HttpTestBlocked();
                    string answer = SendCore(method, u, body, budget, out status);
                    if (first != null) Log.Write("cloud " + method + " " + Path(u) + ": answered" + (Host(u) != Host(url) ? " at " + Host(u) : ""));
                    hostFirst = Host(u);   // this route works - try it first from now on
                    LastProblem = null;
                    return answer;
                }
                catch (Exception ex)
                {
                    // Keep the first failure; it is the one explained and thrown at the end.
                    if (first == null) first = ex;
                    try { Log.Write("cloud " + method + " " + Path(u) + " (" + Host(u) + "): " + Explain(ex) + " | " + Flat(ex)); } catch { }
                    // Same rule as the link: stop once a non-repeatable call may have been
                    // delivered.
                    if (!resendSafe && !NeverArrived(ex)) { mayHaveArrived = true; break; }
                }
            }
            // The link may resend a non-repeatable call only when no direct attempt may have reached the server.
            if (canLink && first != null &&
                (resendSafe || !mayHaveArrived))
            {
                try
                {
                    string answer = SendLink(method, url, resendSafe && body == null ? null : body, timeoutMs, out status);
                    LinkClient.Prefer();
                    Log.Write("cloud " + method + " " + Path(url) + ": answered through EvvaRio");
                    LastProblem = null;
                    return answer;
                }
                catch (LinkException lex)
                {
                    try { Log.Write("cloud " + method + " " + Path(url) + " (EvvaRio): " + lex.Message); } catch { }
                }
            }
            LastProblem = Explain(first ?? new WebException("no connection"));
            // first is the original host's failure, not a mirror's.
            throw new WebException(LastProblem, first);
        }

        /// <summary>Messenger transport.</summary>
        static string SendLink(string method, string url, byte[] body, int timeoutMs, out int status)
        {
            var r = LinkClient.Send(new LinkProtocol.Request
            {
                Bytes = false, Method = method, Url = url, TimeoutMs = timeoutMs, Body = body
            });
            // The link's own NeverArrived flag travels with the exception for the retry decisions.
            if (!r.Ok) throw new LinkException(r.Error, r.NeverArrived);
            status = r.Status;
            return r.Data != null ? System.Text.Encoding.UTF8.GetString(r.Data) : "";
        }

        static byte[] GetBytesLink(string url, int timeoutMs)
        {
            var r = LinkClient.Send(new LinkProtocol.Request
            {
                Bytes = true, Method = "GET", Url = url, TimeoutMs = timeoutMs
            });
            if (!r.Ok) throw new LinkException(r.Error, r.NeverArrived);
            // Link downloads must check the status here; the HTTP path does it with
            // EnsureSuccessStatusCode.
            if (r.Status < 200 || r.Status > 299)
                throw new WebException("the server answered " + r.Status.ToString());
            return r.Data ?? new byte[0];
        }

        /// <summary>Downloads.</summary>
        public static byte[] GetBytes(string url, int timeoutMs)
        {
            NetTls.Setup();
            Exception first = null;
            var urls = Mirrors(url);
            bool canLink = LinkProtocol.Allowed(url) && LinkClient.Available;
            // Downloads are GET, so after any failure every route is tried; none is skipped as
            // unsafe to repeat.
            if (canLink && LinkClient.Preferred)
            {
                try { return GetBytesLink(url, timeoutMs); }
                catch (LinkException lex)
                {
                    LinkClient.Forget();
                    Log.Write("cloud GET " + Path(url) + " (EvvaRio): " + lex.Message);
                }
            }
            var givingUp = DateTime.UtcNow.AddMilliseconds(Math.Min(timeoutMs * 2.0, timeoutMs + 20000));
            foreach (string u in urls)
            {
                int budget = first == null ? timeoutMs
                    : (int)Math.Min(timeoutMs, (givingUp - DateTime.UtcNow).TotalMilliseconds);
                if (first != null && budget < 2500) break;
                try
                {
                    if (TestBlockDirect) throw new HttpTestBlocked();
                    byte[] b = GetBytesCore(u, budget);
                    hostFirst = Host(u);
                    return b;
                }
                catch (Exception ex)
                {
                    if (first == null) first = ex;
                    try { Log.Write("cloud GET " + Path(u) + " (" + Host(u) + "): " + Explain(ex) + " | " + Flat(ex)); } catch { }
                }
            }
            if (canLink && first != null)
            {
                try { byte[] b = GetBytesLink(url, timeoutMs); LinkClient.Prefer(); LastProblem = null; return b; }
                catch (LinkException lex)
                {
                    try { Log.Write("cloud GET " + Path(url) + " (EvvaRio): " + lex.Message); } catch { }
                }
            }
            LastProblem = Explain(first ?? new WebException("no connection"));
            throw new WebException(LastProblem, first);
        }

        static string Host(string url)
        {
            // An unparseable URL yields "", which gets no mirror.
            try { return new Uri(url).Host.ToLowerInvariant(); } catch { return ""; }
        }

        /// <summary>The two interchangeable hosts a call can reach the cloud on; the
        /// host that last answered is tried first.</summary>
        static List<string> Mirrors(string url)
        {
            var urls = new List<string> { url };
            string host = Host(url);
            // Only URLs on the two known hosts get a mirror; any other URL is tried once.
            string other = host == HostWorkers ? HostApi : host == HostApi ? HostWorkers : null;
            if (other == null) return urls;
            // Host is lowercased, so a URL spelling the host in other case is missed by Replace
            // and goes through UriBuilder.
            string swapped = url.Replace("://" + host, "://" + other);
            if (swapped == url)
            {
                try { swapped = new UriBuilder(url) { Host = other }.Uri.ToString(); }
                catch { return urls; }
            }
            // The mirror goes first only when it answered last time.
            if (hostFirst == other) urls.Insert(0, swapped); else urls.Add(swapped);
            return urls;
        }

        /// <summary>True when repeating the request cannot duplicate a cloud action.</summary>
        static bool SafeToRepeat(string method, string url)
        {
            if (method == "GET") return true;
            string p = Path(url);
            foreach (string s in new[] { "/v1/me", "/v1/plans", "/v1/version", "/v1/update",
                "/v1/policy", "/v1/referral", "/v1/license/check", "/v1/checkout",
                "/v1/auth/poll", "/v1/translate", "/v1/trial/start",
                "/v1/mesh/status" })
                if (p == s || p.StartsWith(s + "/")) return true;
            return false;
        }

        /// <summary>True when what came back proves the server was NOT contacted.</summary>
        static bool NeverArrived(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                // Socket and TLS handshake failures happen before any request is sent.
                if (e is SocketException || e is AuthenticationException) return true;
                if (e is NotConnectedException) return true;
                var lex = e as LinkException;
                // A link failure's own flag is final; the rest of the chain is not examined.
                if (lex != null) return lex.NeverArrived;
                var we = e as WebException;
                if (we != null)
                {
                    if (we.Status == WebExceptionStatus.ConnectFailure ||
                        we.Status == WebExceptionStatus.NameResolutionFailure ||
                        we.Status == WebExceptionStatus.ProxyNameResolutionFailure ||
                        we.Status == WebExceptionStatus.SecureChannelFailure ||
                        we.Status == WebExceptionStatus.TrustFailure) return true;
                }
                // Proxy rejected our credentials - the cloud never saw the request.
                if (e.Message == "proxy-auth") return true;
            }
            // Anything else, timeouts included, may have reached the server.
            return false;
        }

        static byte[] GetBytesCore(string url, int timeoutMs)
        {
            using (var cts = new CancellationTokenSource(timeoutMs))
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                req.Headers.UserAgent.ParseAdd("Pelvatra-Revit");
                // Blocking wait. ConfigureAwait(false) keeps continuations off the caller's
                // context, so a UI thread waiting here does not deadlock.
                using (var resp = Client.SendAsync(req, cts.Token).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // Downloads throw on any non-2xx status.
                    resp.EnsureSuccessStatusCode();
#if NET
                    return resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false).GetAwaiter().GetResult();
#else
                    return resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false).GetAwaiter().GetResult();
#endif
                }
            }
        }

        static string SendCore(string method, string url, byte[] body, int timeoutMs, out int status)
        {
            using (var cts = new CancellationTokenSource(timeoutMs))
            using (var req = new HttpRequestMessage(new HttpMethod(method), url))
            {
                req.Headers.UserAgent.ParseAdd("Pelvatra-Revit");
                if (body != null)
                {
                    req.Content = new ByteArrayContent(body);
                    req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                }
                try
                {
                    using (var resp = Client.SendAsync(req, cts.Token).ConfigureAwait(false).GetAwaiter().GetResult())
                    {
                        // Non-2xx statuses are returned, not thrown, and the caller reads status.
                        // Only 407 is treated as an error here.
                        status = (int)resp.StatusCode;
                        // "proxy-auth" is the marker NeverArrived and Explain look for.
                        if (status == 407) throw new WebException("proxy-auth");
#if NET
                        return resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false).GetAwaiter().GetResult();
#else
                        return resp.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
#endif
                    }
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    throw new TimeoutException("timeout");
                }
            }
        }

        sealed class NotConnectedException : Exception
        {
            public NotConnectedException(WebException inner) : base(inner.Message, inner) { }
        }

#if NET
        static async ValueTask<System.IO.Stream> Connect(SocketsHttpConnectionContext ctx, CancellationToken ct)
        {
            // IPv4 addresses first, then IPv6, each with its own short connect timeout.
            var ep = ctx.DnsEndPoint;
            // Resolved here because the ConnectCallback replaces the handler's own connect.
            IPAddress[] all = await System.Net.Dns.GetHostAddressesAsync(ep.Host, ct).ConfigureAwait(false);
            var list = new List<IPAddress>();
            foreach (var a in all) if (a.AddressFamily == AddressFamily.InterNetwork) list.Add(a);
            foreach (var a in all) if (a.AddressFamily == AddressFamily.InterNetworkV6) list.Add(a);
            // No usable address. A SocketException keeps NeverArrived true.
            if (list.Count == 0) throw new SocketException(11001);
            Exception last = null;
            foreach (var ip in list)
            {
                var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                using (var one = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // 7 s per IPv4 address and 5 s per IPv6, all within the handler's 20 s
                    // ConnectTimeout. One address of each takes at most 12 s.
                    one.CancelAfter(TimeSpan.FromSeconds(ip.AddressFamily == AddressFamily.InterNetwork ? 7 : 5));
                    try
                    {
                        await s.ConnectAsync(new System.Net.IPEndPoint(ip, ep.Port), one.Token).ConfigureAwait(false);
                        // The stream owns the socket, so disposing the connection closes it.
                        return new NetworkStream(s, ownsSocket: true);
                    }
                    catch (Exception ex)
                    {
                        s.Dispose();
                        // Cancellation by the caller or the connect timeout ends the whole
                        // attempt. Only a per-address timeout moves on to the next address.
                        if (ct.IsCancellationRequested) throw;
                        // A per-address timeout is recorded as a SocketException, so NeverArrived
                        // still counts it as not delivered.
                        last = ex is OperationCanceledException ? (Exception)new SocketException(10060) : ex;
                    }
                }
            }
            // Only the last address's error is reported.
            throw last ?? new SocketException(10065);
        }
#endif

        /// <summary>Messages a non-technical person can act on. An unmatched failure
        /// keeps the exception's own message.</summary>
        public static string Explain(Exception ex)
        {
            // Flat covers the inner exceptions. Checks run in order and the first match wins, so a
            // 407 is never reported as a timeout.
            string f = Flat(ex).ToLowerInvariant();
            if (f.Contains("proxy-auth") || f.Contains("407"))
                return "the network's proxy asks for a sign-in that Revit cannot give (ask the IT team to allow cloud-worker.service.example)";
            if (f.Contains("timeout") || f.Contains("timed out") || f.Contains("canceled") || f.Contains("cancelled"))
                return "the server did not answer in time - this network may be blocking Revit from the internet";
            if (f.Contains("no such host") || f.Contains("host not found") || f.Contains("name or service") ||
                f.Contains("hostnotfound") || f.Contains("nameresolution") || f.Contains("not known"))
                return "the server's name could not be looked up - this network may block it, or the computer is offline";
            if (f.Contains("refused") || f.Contains("forbidden") || f.Contains("actively"))
                return "the connection was refused - a firewall or security program may be blocking Revit from the internet (allow Revit.exe to go online, or ask the IT team to allow cloud-worker.service.example)";
            if (f.Contains("ssl") || f.Contains("tls") || f.Contains("certificate") || f.Contains("authentication failed"))
                return "the secure connection was refused - check the computer's date and time, or a security program that inspects the internet";
            if (f.Contains("unreachable") || f.Contains("network is") || f.Contains("no route"))
                return "the internet is not reachable from this computer";
            return ex.Message;
        }

        /// <summary>The exception chain as "Type: message > Type: message", capped near 600 characters.</summary>
        static string Flat(Exception ex)
        {
            var sb = new StringBuilder();
            // The cap is checked before each entry, so the result can run past 600 by one message.
            for (Exception e = ex; e != null && sb.Length < 600; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" > ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            return sb.ToString();
        }

        static string Path(string url)
        {
            // Falls back to the whole URL for logs when it cannot be parsed.
            try { return new Uri(url).AbsolutePath; } catch { return url; }
        }
    }
}
