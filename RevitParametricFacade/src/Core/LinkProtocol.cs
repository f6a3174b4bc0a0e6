using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The wire format between the plugin and the companion.
    /// Versioned, length-prefixed blobs, one request per connection.
    /// </summary>
    public static class LinkProtocol
    {
        /// <summary>Bump when a request or response changes shape.</summary>
        public const int Version = 1;

        /// <summary>
        /// Used for both install locations ExePath checks.
        /// </summary>
        public const string ExeName = "EvvaRio.exe";

        /// <summary>One pipe per user on the machine - so users under Remote
        /// Desktop / Services each get their own pipe.</summary>
        public static string PipeName
        {
            get
            {
                // Stays 0 if the session cannot be read, so the name is still built.
                int session = 0;
                try { session = Process.GetCurrentProcess().SessionId; } catch { }
                var user = new StringBuilder();
                // Anything other than a letter or digit becomes '_': "a.b" gives "a_b". This keeps
                // the pipe name to plain characters.
                foreach (var ch in Environment.UserName ?? "user")
                    user.Append(char.IsLetterOrDigit(ch) ? ch : '_');
                // For example, "EvvaRio.1.a_b". Both sides must build the same string to meet.
                return "EvvaRio." + session + "." + user;
            }
        }

        // The cloud's addresses, and only them: this is not a free proxy for
        // arbitrary https requests.
        /// <summary>True for the cloud's own web roots: https on the default port, on one of the known hosts.</summary>
        public static bool Allowed(string url)
        {
            Uri u;
            // An explicit non-default port, even with https, is refused.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https" || !u.IsDefaultPort) return false;
            // Match exactly or by DNS-label boundary: the naive EndsWith also
            // admits "facade-tools.example.evil.example", and a check passed on
            // string shape is one a future change can walk past unnoticed.
            var h = u.Host.ToLowerInvariant();
            // The dot before the suffix is required. A host that merely ends in the same letters
            // without that dot fails.
            return h == "panel-service.example" || h == "pelvatra-cloud.wellator.workers.dev"
                   || h == "facade-tools.example" || h.EndsWith(".facade-tools.example");
        }

        public static void Write(Stream s, Request r)
        {
            // The writer is not disposed: disposing it would close the pipe before the reply is
            // read.
            var w = new BinaryWriter(s, Encoding.UTF8);
            // Fields must go out in exactly the order ReadRequest reads them.
            w.Write(Version);
            w.Write(r.Bytes);
            w.Write(r.Method ?? "GET");
            w.Write(r.Url ?? "");
            w.Write(r.TimeoutMs);
            WriteBlob(w, r.Body);
            w.Flush();
        }

        public static Request ReadRequest(Stream s)
        {
            var r = new BinaryReader(s, Encoding.UTF8);
            // The version is read before any field, so a mismatched peer fails here and not on
            // garbled data.
            if (r.ReadInt32() != Version) throw new InvalidDataException("version");
            return new Request
            {
                Bytes = r.ReadBoolean(), Method = r.ReadString(), Url = r.ReadString(),
                TimeoutMs = r.ReadInt32(), Body = ReadBlob(r)
            };
        }

        public static void Write(Stream s, Response r)
        {
            var w = new BinaryWriter(s, Encoding.UTF8);
            w.Write(Version);
            w.Write(r.Ok);
            w.Write(r.Status);
            // A null Error is sent as "", so the reader always gets a string, never null.
            w.Write(r.Error ?? "");
            w.Write(r.NeverArrived);
            WriteBlob(w, r.Data);
            w.Flush();
        }

        public static Response ReadResponse(Stream s)
        {
            var r = new BinaryReader(s, Encoding.UTF8);
            if (r.ReadInt32() != Version) throw new InvalidDataException("version");
            return new Response
            {
                Ok = r.ReadBoolean(), Status = r.ReadInt32(), Error = r.ReadString(),
                NeverArrived = r.ReadBoolean(), Data = ReadBlob(r)
            };
        }

        static void WriteBlob(BinaryWriter w, byte[] b)
        {
            // -1 marks null, which keeps it distinct from an empty array of length 0.
            if (b == null) { w.Write(-1); return; }
            w.Write(b.Length);
            w.Write(b);
        }

        /// <summary>
        /// 64 &lt;&lt; 20 = 67,108,864 bytes (64 MiB).
        /// </summary>
        const int MaxBody = 64 << 20; // generous
        static byte[] ReadBlob(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0) return null;
            // The length is checked before allocating, so a bad prefix cannot force a huge buffer.
            if (n > MaxBody) throw new InvalidDataException("too large");
            var b = r.ReadBytes(n);
            // ReadBytes returns fewer bytes at end of stream rather than throwing, so a short read
            // is turned into an error here.
            if (b.Length != n) throw new EndOfStreamException();
            return b;
        }

        public sealed class Request
        {
            public string Method = "GET";
            public string Url;
            public byte[] Body;
            public bool Bytes;
            /// <summary>
            /// The client waits this long plus 15000 ms for the reply.
            /// </summary>
            public int TimeoutMs = 30000;
        }

        public sealed class Response
        {
            public bool Ok;
            public int Status;
            public byte[] Data;
            public string Error;
            /// <summary>True only when the request provably never left the
            /// machine.</summary>
            public bool NeverArrived;
        }
    }
}
