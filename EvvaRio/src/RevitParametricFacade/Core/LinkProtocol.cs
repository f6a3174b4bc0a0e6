/*
 * Defines the wire format for the single request and single response exchanged over the local
 * pipe, plus the per-session pipe name and the address allowlist the helper enforces. Each message
 * starts with the Version integer, and its fields follow in a fixed order that the matching Read
 * method must consume in exactly the same order. Strings use BinaryWriter's length-prefixed UTF-8
 * form, and byte arrays use an int32 length prefix in which -1 stands for null.
 */
using System;
using System.IO;
using System.Text;

namespace RevitParametricFacade.Core
{
    // One request, one answer, over the local pipe.
    public static class LinkProtocol
    {
        public const int Version = 1;
        public const string ExeName = "EvvaRio.exe";
        /// <summary>
        /// Upper limit of 64 MiB on any blob read, so a corrupt length prefix cannot trigger a huge
        /// allocation.
        /// </summary>
        const int MaxBody = 64 * 1024 * 1024;

        public static string PipeName
        {
            get
            {
                int s = 0;
                // If the session id cannot be read, 0 is used, so the name stays well formed.
                try { s = System.Diagnostics.Process.GetCurrentProcess().SessionId; } catch { }
                string u = Environment.UserName ?? "user";
                var c = new StringBuilder();
                foreach (char k in u) c.Append(char.IsLetterOrDigit(k) ? k : '_');
                // The session id and user name, with every non-alphanumeric character replaced by
                // '_', give each logon session its own pipe: user "a.b" in session 2 gets
                // "EvvaRio.2.a_b".
                return "EvvaRio." + s + "." + c;
            }
        }

        public static bool Allowed(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme != "https" || !u.IsDefaultPort) return false;
            string h = u.Host.ToLowerInvariant();
            return h == "api-worker.example"
                || h == "vendor-site.example"
                || h.EndsWith(".vendor-site.example");
        }

        public sealed class Request
        {
            public string Method = "GET";
            public string Url;
            public bool Bytes;
            public byte[] Body;
            public int TimeoutMs = 30000;
        }

        public sealed class Response
        {
            public bool Ok;
            public int Status;
            public byte[] Data;
            public string Error;
            public bool NeverArrived;
        }

        /// <summary>
        /// The writer is flushed but never disposed, because disposing a BinaryWriter would also
        /// close the pipe the answer still has to travel back on.
        /// </summary>
        public static void Write(Stream s, Request r)
        {
            var w = new BinaryWriter(s, Encoding.UTF8);
            w.Write(Version);
            w.Write(r.Bytes);
            // A null Method is sent as "GET" and a null Url as "", which Allowed then rejects.
            w.Write(r.Method ?? "GET");
            w.Write(r.Url ?? "");
            w.Write(r.TimeoutMs);
            WriteBlob(w, r.Body);
            w.Flush();
        }

        public static Request ReadRequest(Stream s)
        {
            var rd = new BinaryReader(s, Encoding.UTF8);
            // A version mismatch throws before any field is read, so out-of-step client and helper
            // builds fail at once instead of misreading fields.
            if (rd.ReadInt32() != Version) throw new InvalidDataException("version");
            return new Request { Bytes = rd.ReadBoolean(), Method = rd.ReadString(), Url = rd.ReadString(),
                                 TimeoutMs = rd.ReadInt32(), Body = ReadBlob(rd) };
        }

        public static void Write(Stream s, Response r)
        {
            var w = new BinaryWriter(s, Encoding.UTF8);
            w.Write(Version);
            w.Write(r.Ok);
            w.Write(r.Status);
            // A null Error is written as "", so the reader always gets a non-null string.
            w.Write(r.Error ?? "");
            w.Write(r.NeverArrived);
            WriteBlob(w, r.Data);
            w.Flush();
        }

        public static Response ReadResponse(Stream s)
        {
            var rd = new BinaryReader(s, Encoding.UTF8);
            if (rd.ReadInt32() != Version) throw new InvalidDataException("version");
            return new Response { Ok = rd.ReadBoolean(), Status = rd.ReadInt32(), Error = rd.ReadString(),
                                  NeverArrived = rd.ReadBoolean(), Data = ReadBlob(rd) };
        }

        static void WriteBlob(BinaryWriter w, byte[] b)
        {
            // -1 marks null, which keeps a missing body distinct from an empty one of length 0.
            if (b == null) { w.Write(-1); return; }
            w.Write(b.Length);
            w.Write(b);
        }

        static byte[] ReadBlob(BinaryReader rd)
        {
            int n = rd.ReadInt32();
            if (n < 0) return null;
            if (n > MaxBody) throw new InvalidDataException("too large");
            byte[] b = rd.ReadBytes(n);
            // ReadBytes returns fewer bytes when the stream ends early, so a short array means the
            // message was cut off.
            if (b.Length != n) throw new EndOfStreamException();
            return b;
        }
    }
}
