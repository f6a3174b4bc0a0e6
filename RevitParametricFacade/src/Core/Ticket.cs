/*
 * Verifies licence tickets signed with an embedded P-256 public key and exposes their claims
 * through static fields that other code reads. A ticket is "payload.signature", both base64url;
 * the signature is checked over the payload text, then the payload is decoded as JSON and checked
 * against the machine id, expiry and issue time. Check clears the flags and dates before it
 * starts, so a rejected ticket leaves Valid false. ServerSigned applies the same key to arbitrary
 * text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Server-issued, ECDSA-signed (P-256) ticket + offline grace.
    /// Only the Pelvatra server holds the private key; the public half is baked here.
    /// A ticket is bound to one machine fingerprint and carries its own expiry, so a
    /// user who simply blocks the network keeps working until the expiry runs out.
    /// </summary>
    public static class Ticket
    {
        // Public key (P-256)
        private const string PubX = "a034e05e613ac1cae25a71a52b43fd35bcd2f16da835c38ddc571be6f9292b59";
        private const string PubY = "d90a27dc2f846723e8a3479b6eef318a9a0c4d2cd3c0da1ccf73c67a0e82d159";

        /// <summary>
        /// State left by the latest Check; Enforce and Raw are not cleared there, so they keep
        /// their last assigned values.
        /// </summary>
        public static bool Valid; public static bool Tools; public static bool Ai; public static bool Owner; public static bool Enforce = true; public static bool ClockWrong = false;
        private const double ClockSlackHours = 12; // grace beyond issue time
        public static DateTime Expiry = DateTime.MinValue; public static DateTime ConnectUntil = DateTime.MinValue; public static DateTime ConnectFree = DateTime.MinValue; public static DateTime FreeUntil = DateTime.MinValue; public static DateTime Issued = DateTime.MinValue;
        public static string Raw = "";

        /// <summary>
        /// Two hex digits per byte; with an odd length the last character is ignored.
        /// </summary>
        static byte[] Hex(string h)
        {
            var b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return b;
        }

        /// <summary>
        /// Converts base64url to standard base64 by mapping - and _ back to + and / and restoring
        /// padding, e.g. a length of 6 gets "==".
        /// </summary>
        static byte[] B64u(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }

        /// <summary>Is this text genuinely signed by the Pelvatra server's private key?
        /// (Used to accept a server-verified notice delivered over the network.)</summary>
        public static bool ServerSigned(string text, string sigB64u)
        {
            try
            {
                if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(sigB64u)) return false;
                using (var ec = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = Hex(PubX), Y = Hex(PubY) }
                }))
                {
                    return ec.VerifyData(Encoding.UTF8.GetBytes(text), B64u(sigB64u), HashAlgorithmName.SHA256);
                }
            }
            catch { return false; }
        }

        public static bool Check(string ticket, string machine)
        {
            Valid = false; Tools = false; Ai = false; Owner = false; ClockWrong = false;
            Expiry = DateTime.MinValue; Issued = DateTime.MinValue; ConnectUntil = DateTime.MinValue; ConnectFree = DateTime.MinValue; FreeUntil = DateTime.MinValue;
            if (string.IsNullOrEmpty(ticket)) return false;
            try
            {
                int dot = ticket.IndexOf('.');
                // dot <= 0 rejects tickets with no separator or an empty payload; the signature is
                // everything after the first dot.
                if (dot <= 0) return false;
                string pay = ticket.Substring(0, dot), sig = ticket.Substring(dot + 1);
                // The signature covers the base64url payload text itself, not the decoded JSON.
                byte[] payBytes = Encoding.ASCII.GetBytes(pay);
                byte[] sigBytes = B64u(sig);

                var p = new ECParameters { Curve = ECCurve.NamedCurves.nistP256,
                                           Q = new ECPoint { X = Hex(PubX), Y = Hex(PubY) } };
                using (var ec = ECDsa.Create(p))
                {
                    if (!ec.VerifyData(payBytes, sigBytes, HashAlgorithmName.SHA256)) return false;
                }

                string json = Encoding.UTF8.GetString(B64u(pay));
                var obj = MiniJson.Parse(json) as System.Collections.Generic.Dictionary<string, object>;
                if (obj == null) return false;
                string m = MiniJson.Str(obj, "m");
                // The machine id has to be non-empty on both sides and match ignoring case.
                if (string.IsNullOrEmpty(m) || string.IsNullOrEmpty(machine) ||
                    !string.Equals(m, machine, StringComparison.OrdinalIgnoreCase)) return false;
                // Expiry is in Unix seconds, and the ticket is still accepted up to five minutes
                // after it.
                long x = (long)MiniJson.Num(obj, "x");
                Expiry = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(x);
                if (DateTime.UtcNow > Expiry.AddMinutes(5)) return false;
                long iss = (long)MiniJson.Num(obj, "i");
                if (iss > 0)   // a clock set before the issue time is rejected
                {
                    // Rejected only when the clock reads more than 12 h before issue: for a ticket
                    // issued at 10:00 UTC, a clock showing 21:00 the previous day fails and sets
                    // ClockWrong.
                    if (DateTime.UtcNow < new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)
                        .AddSeconds(iss).AddHours(-ClockSlackHours))
                    { ClockWrong = true; return false; }
                }
                if (iss > 0) Issued = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(iss);
                Tools = MiniJson.Num(obj, "t") != 0;
                Ai    = MiniJson.Num(obj, "a") != 0;
                Owner = MiniJson.Num(obj, "o") != 0;
                // "n" is read with 1 passed as the fallback, so a ticket without it enforces.
                Enforce = MiniJson.Num(obj, "n", 1) != 0;
                // Optional dates are set only from positive values; otherwise they stay at
                // MinValue.
                long cu = (long)MiniJson.Num(obj, "c"); if (cu > 0) ConnectUntil = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(cu);
                long fu = (long)MiniJson.Num(obj, "f"); if (fu > 0) FreeUntil = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(fu);
                long ck = (long)MiniJson.Num(obj, "k"); if (ck > 0) ConnectFree = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(ck);

                // Raw and Valid are set only after every check has passed.
                Raw = ticket;
                Valid = true;
                return true;
            }
            catch { return false; }
        }
    }
}
