/*
 * Keeps the account and license state in static fields, reads it once from JSON and INI files, and
 * talks to a cloud worker through JSON POST requests. The three sign-in paths all end in Apply:
 * the e-mailed code, the e-mailed link that the window polls, and the browser relay. Apply copies
 * the worker's answer into the fields, accepts a signed ticket only if it checks against this
 * machine's id, and writes account.ini. The AI, mesh, render, bill and AR calls send the
 * credential and machine id through Post and Must, so a refusal becomes an exception carrying the
 * server's text. The gate methods at the end combine the local ticket, a refresh and the account
 * or plans windows to decide whether a tool may run. Most members call Load first, so the saved
 * state is in place before any field is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Forms = System.Windows.Forms;

namespace RevitParametricFacade.Core
{
    // Connection to the Pelvatra Cloud backend.
    //
    // Every request goes to the worker with the customer's credential; the
    // worker checks the subscription and counts the customer's credits.
    public static class PelvatraCloud
    {
        /// <summary>
        /// Set on the first Load call and never cleared here, so the files are read at most once
        /// per process; after that, only the methods that assign the fields change them.
        /// </summary>
        private static bool loaded;

        // Overridden from cloud.json next to the plugin or in the profile
        // (the endpoint only when it is a trusted host):
        //   { "endpoint": "https://...", "buyUrl": "...", "enforce": true }
        public static string Endpoint = "https://pelvatra-cloud.wellator.workers.dev";
        /// <summary>
        /// Read by the gates only while no valid ticket exists; once a ticket passes its check, the
        /// ticket's own Enforce flag decides instead.
        /// </summary>
        public static bool Enforce = true;
        /// <summary>
        /// Starts empty, may come from cloud.json, and is replaced by any non-empty "buy" field in
        /// an account answer (see Apply).
        /// </summary>
        public static string BuyUrl = "";
        // The product name in window titles.
        public const string Brand = "Pelvatra";

        // The Google sign-in always starts on the official worker.
        private const string BrowserBase = "https://pelvatra-cloud.wellator.workers.dev";

        /// <summary>
        /// The legacy key path: these four values round-trip through license.ini in Save and Load,
        /// and Check overwrites them on success.
        /// </summary>
        public static string License = "";
        public static string Plan = "";
        public static string Expires = "";
        public static string LastOk = "";
        /// <summary>
        /// -1 means no balance is known yet; the paid calls pass the current value as the default,
        /// so an answer without "remaining" leaves it unchanged.
        /// </summary>
        public static int Remaining = -1;

        // The account (subscription) customer: sign in once with the e-mail
        // and every tool opens by itself - no key to paste.
        public static string Email = "";
        /// <summary>
        /// Any value starting with "ses_" counts as signed in (see SignedIn); SignOut clears it,
        /// and so does a Refresh answer flagged signedOut.
        /// </summary>
        public static string Token = "";
        public static string PlanName = "";
        public static string Status = "";
        public static string Portal = "";
        public static string Renews = "";
        public static string Ends = "";
        public static string AcctOk = "";
        /// <summary>
        /// The last ticket string that passed Ticket.Check for this machine; it is stored in
        /// account.ini and checked again on every first Load.
        /// </summary>
        public static string TicketRaw = "";

        // The account's entitlements and counters.
        public static bool HasTools;
        public static bool HasAi;
        /// <summary>
        /// These counters come straight from account.ini or from the latest account answer; nothing
        /// here adds to them or subtracts from them locally.
        /// </summary>
        public static int Credits;
        public static int CreditsUsed;
        public static int Devices;
        public static int MaxDevices;

        // Credit economy the workers keep server-side: Left is the balance,
        // Topup the rollover goods, PlanKey the current tier (used to know
        // which way a plan change goes), Period monthly|yearly. Lifetime
        // marks the Founder tier (no renewal date).
        public static int Left;
        /// <summary>
        /// Written with "topup" in account.ini and taken from the "topup" field of each account
        /// answer.
        /// </summary>
        public static int Topup;
        public static bool Lifetime;
        public static string PlanKey = "";
        /// <summary>
        /// Plain text as the worker sends it; SignOut clears it together with PlanKey.
        /// </summary>
        public static string Period = "";

        // What the last sign-in meant for the free trial.
        public static bool TrialStartedNow;
        /// <summary>
        /// Both trial fields are filled by SignInNews and cleared by TrialNewsMessage, so a
        /// sign-in's news is shown at most once.
        /// </summary>
        public static string TrialNote = "";

        // The Founder Pelvatra block shown with the plans, or null when the
        // deal is gone.
        public class FounderInfo
        {
            /// <summary>
            /// The key and the defaults below are the values kept when the plans answer omits the
            /// matching founder fields.
            /// </summary>
            public string Key = "lifetime:founder";
            public string Name = "";
            public double Price, Later, Value;
            public int Seats, Left, Gift, ShowAfter = 30;
            public string Deadline = "2026-12-31";
            public bool Can;
        }
        /// <summary>
        /// Set to null on every successful Plans call, then filled only when the answer carries a
        /// founder object.
        /// </summary>
        public static FounderInfo Founder;

        // True only when this PC signed in as the owner, on the owner's
        // station.
        public static bool IsOwner
        {
            get
            {
                Load();
                // All four must hold: a session token, a ticket that passed its check, the
                // ticket's owner flag, and the local e-mail and station match; any one false keeps
                // owner rights off.
                return SignedIn && Ticket.Valid && Ticket.Owner && LooksLikeOwner;
            }
        }
        // The owner's e-mail alone never opens the gate: the station must
        // match as well.
        private static readonly string[] OwnerEmails = new string[]
            { "wellator@gmail.com" };
        // The station the owner works from (hash of the machine id).
        private static readonly string[] OwnerMachines = new string[]
            { "7b16e11e65593b5b230319ebf47c64a98f27b41d2144c229eb5b17f960c185cb" };

        /// <summary>
        /// The station list holds SHA-256 hex digests of the Machine id, so the 20-digit id itself
        /// is never compared; the e-mail is trimmed and lower-cased first, so case and stray spaces
        /// don't matter.
        /// </summary>
        private static bool LooksLikeOwner
        {
            get
            {
                // A null e-mail becomes an empty string, which matches no listed entry.
                bool email = Array.IndexOf(OwnerEmails,
                    (Email ?? "").Trim().ToLowerInvariant()) >= 0;
                bool station = Array.IndexOf(OwnerMachines, Sha(Machine)) >= 0;
                return email && station;
            }
        }

        // Whether the tools may run right now, answered locally (owner
        // promotion / validated ticket). false (no dialog) when nothing is
        // validated - the caller decides whether to block.
        public static bool MayTools
        {
            // Answered without any network call, so it is cheap enough for ribbon state; any
            // exception, including one thrown from Load or Ticket, reads as false.
            get
            {
                try
                {
                    Load();
                    return IsOwner
                        || (Ticket.Valid && (Ticket.Tools || !Ticket.Enforce));
                }
                catch { return false; }
            }
        }

        // Whether the free-trial tools may run right now: everything the
        // tools gate allows, plus a signed-in customer with an active trial.
        public static bool MayTrial
        {
            get
            {
                try
                {
                    // Falls back to the trial only for a signed-in customer; a key-only customer
                    // gets no trial here.
                    return MayTools || (SignedIn && FreeTrial.Active);
                }
                catch { return false; }
            }
        }

        // The quiet-check exception: a recent quiet refresh keeps the tools
        // open for a short while.
        private static DateTime lastQuiet = DateTime.MinValue;
        /// <summary>
        /// True for two minutes after RefreshQuietly last queued a refresh, whether or not that
        /// refresh succeeded, because lastQuiet is stamped before the work is queued.
        /// </summary>
        public static bool QuietGrace
        {
            get
            {
                return (DateTime.UtcNow - lastQuiet).TotalMinutes < 2.0;
            }
        }

        // The logged-in customer: a session token in the user's profile.
        private static string AcctFile
        {
            get { return System.IO.Path.Combine(AppDir, "account.ini"); }
        }
        public static bool SignedIn
        {
            // Only the token's prefix is checked locally; whether the session is still live is
            // decided by the worker on the next call.
            get { Load(); return !string.IsNullOrEmpty(Token) && Token.StartsWith("ses_"); }
        }

        // The credential the worker expects: the account session token first,
        // the legacy key second.
        public static string Credential
        {
            get
            {
                Load();
                // Without a session this falls back to the legacy key, which may be an empty
                // string; every paid call sends whatever this returns.
                return SignedIn ? Token : License;
            }
        }

        private static string AppDir
        {
            get
            {
                // The roaming application-data folder plus a product subfolder; Save and
                // SaveAccount create it before writing.
                return System.IO.Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "Pelvatra");
            }
        }

        private static string LicFile
        {
            get { return System.IO.Path.Combine(AppDir, "license.ini"); }
        }

        public static bool Configured
        {
            get
            {
                Load();
                // The endpoint starts as the built-in worker, so this is true unless the endpoint
                // lacks an http prefix or contains "YOUR-".
                return Endpoint.StartsWith("http") && !Endpoint.Contains("YOUR-");
            }
        }

        // Short, stable id of this PC and Windows user.
        public static string Machine
        {
            get
            {
                try
                {
                    // Hashes "machine|user|processor count" with SHA-256 and keeps the first 10
                    // bytes as 20 upper-case hex digits. The same PC and Windows user always get
                    // the same id; another user on that PC, or a different processor count, gets
                    // another.
                    using (SHA256 sha = SHA256.Create())
                        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                            Environment.MachineName + "|" + Environment.UserName + "|" +
                            Environment.ProcessorCount)), 0, 10).Replace("-", "");
                }
                catch { return "unknown"; }
            }
        }

        // Owner check that may ask the worker once when the local ticket has
        // not caught up yet.
        public static bool OwnerNow()
        {
            // Fast path: when the local ticket already grants owner rights, no call is made.
            Load();
            if (IsOwner) return true;
            // The worker is asked only when the e-mail and station already match but the ticket
            // has not yet caught up; a valid ticket that says "not owner" is taken as final
            // without a call.
            if (!SignedIn || !LooksLikeOwner || (Ticket.Valid && Ticket.Owner)) return false;
            // Runs on the calling thread with a 10-second limit; its error text is ignored, and
            // only the refreshed ticket counts.
            Refresh(10000);
            return IsOwner;
        }

        // Refreshes the account in the background, at most every 10 minutes.
        public static bool RefreshQuietly()
        {
            try
            {
                Load();
                // Throttled through lastQuiet to one queued refresh per 10 minutes; returns true
                // only when a refresh was actually queued.
                if (!SignedIn || (DateTime.UtcNow - lastQuiet).TotalMinutes < 10.0) return false;
                lastQuiet = DateTime.UtcNow;
                // The refresh runs on a thread-pool thread and writes the same static fields the
                // UI reads; its exceptions are swallowed, so a failed background check changes
                // nothing.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Refresh(15000); }
                    catch { }
                });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true, after warning the user, only when Ticket reports the clock as wrong; the
        /// gates then stop without opening any plans window.
        /// </summary>
        private static bool ClockMessage(Forms.IWin32Window owner)
        {
            if (!Ticket.ClockWrong) return false;
            Forms.MessageBox.Show(owner,
                "The date and time of this computer are behind the real time.\n\nTurn on \"Set time automatically\" in the Windows settings (Time & language), then try again.",
                "Pelvatra", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning);
            return true;
        }

        /// <summary>
        /// Unlike Machine, this returns the full 64 lower-case hex digits, and returns an empty
        /// string if hashing throws; a null input is hashed as an empty string.
        /// </summary>
        private static string Sha(string value)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")))
                        .Replace("-", "").ToLowerInvariant();
            }
            catch { return ""; }
        }

        // Only the official hosts may replace the endpoint.
        private static bool TrustedHost(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out uri) || uri.Scheme != "https")
                return false;
            string host = uri.Host.ToLowerInvariant();
            // The dotted suffix test means "a.facade-tools.example" passes, while
            // "xfacade-tools.example" fails.
            return host == "pelvatra-cloud.wellator.workers.dev"
                || host == "facade-tools.example"
                || host.EndsWith(".facade-tools.example");
        }

        public static void Load()
        {
            if (loaded) return;
            // The flag is set before anything is read, so a failure in any later step still counts
            // as loaded and is not retried in this process.
            loaded = true;
            try
            {
                string dir = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".";
                // The install folder's cloud.json wins because the loop stops after the first file
                // that parses to a JSON object. A parse that throws leaves both files unread,
                // because the catch sits outside the loop.
                foreach (string path in new[] { System.IO.Path.Combine(dir, "cloud.json"),
                                                System.IO.Path.Combine(AppDir, "cloud.json") })
                {
                    if (!File.Exists(path)) continue;
                    var cfg = MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                    if (cfg == null) continue;
                    // Trailing slashes are trimmed so that paths like "/v1/me" append cleanly. An
                    // untrusted address is ignored and the earlier endpoint is kept.
                    string ep = MiniJson.Str(cfg, "endpoint", Endpoint).TrimEnd('/');
                    if (TrustedHost(ep)) Endpoint = ep;
                    BuyUrl = MiniJson.Str(cfg, "buyUrl", BuyUrl);
                    object en;
                    // Only a literal JSON true is applied; false or a missing key leaves Enforce
                    // as it was.
                    if (cfg.TryGetValue("enforce", out en) && en is bool && (bool)en) Enforce = true;
                    break;
                }
            }
            catch { }
            try
            {
                // Each line is split at its first '=', so a value may itself contain '='. Lines
                // without a key are skipped, unknown keys are ignored, and numbers that fail to
                // parse become 0 through TryParse.
                if (File.Exists(AcctFile))
                    foreach (string line in File.ReadAllLines(AcctFile))
                    {
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = line.Substring(0, eq);
                        string v = line.Substring(eq + 1);
                        switch (k)
                        {
                            case "email": Email = v; break;
                            case "token": Token = v; break;
                            case "plan": PlanName = v; break;
                            case "status": Status = v; break;
                            case "portal": Portal = v; break;
                            case "renews": Renews = v; break;
                            case "ends": Ends = v; break;
                            case "ok": AcctOk = v; break;
                            case "tools": HasTools = v == "1"; break;
                            case "ai": HasAi = v == "1"; break;
                            case "credits": int.TryParse(v, out Credits); break;
                            case "used": int.TryParse(v, out CreditsUsed); break;
                            case "devices": int.TryParse(v, out Devices); break;
                            case "maxdevices": int.TryParse(v, out MaxDevices); break;
                            case "left": int.TryParse(v, out Left); break;
                            case "topup": int.TryParse(v, out Topup); break;
                            case "plankey": PlanKey = v; break;
                            case "period": Period = v; break;
                            case "ticket": TicketRaw = v; break;
                        }
                    }
                // Runs the saved ticket through Ticket.Check with this machine's id, so the Ticket
                // flags are ready before any gate reads them.
                if (!string.IsNullOrEmpty(TicketRaw)) Ticket.Check(TicketRaw, Machine);
            }
            catch { }
            try
            {
                // Last of the three steps, so returning early when license.ini is missing skips
                // nothing else.
                if (!File.Exists(LicFile)) return;
                foreach (string line in File.ReadAllLines(LicFile))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = line.Substring(0, eq);
                    string v = line.Substring(eq + 1);
                    switch (k)
                    {
                        case "key": License = v; break;
                        case "plan": Plan = v; break;
                        case "expires": Expires = v; break;
                        case "ok": LastOk = v; break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Overwrites license.ini with the four legacy fields; write errors are swallowed, so a
        /// failed write only loses persistence for the next start.
        /// </summary>
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(AppDir);
                File.WriteAllLines(LicFile, new[]
                {
                    "key=" + License, "plan=" + Plan, "expires=" + Expires, "ok=" + LastOk
                });
            }
            catch { }
        }

        // Remember the account locally, so the next (headless) Revit load
        // already shows the right state while the one check in the background
        // confirms or withdraws it. Safe to call any time.
        public static void SaveAccount()
        {
            // Writes every account field in the key=value form that Load parses. Each key here
            // must match a case in Load's switch, or that value is lost on the next start.
            try
            {
                Directory.CreateDirectory(AppDir);
                File.WriteAllLines(AcctFile, new[]
                {
                    "email=" + Email, "token=" + Token, "plan=" + PlanName,
                    "status=" + Status, "portal=" + Portal, "renews=" + Renews,
                    "ends=" + Ends, "ok=" + AcctOk,
                    "tools=" + (HasTools ? "1" : "0"),
                    "ai=" + (HasAi ? "1" : "0"),
                    "credits=" + Credits, "used=" + CreditsUsed,
                    "devices=" + Devices, "maxdevices=" + MaxDevices,
                    "left=" + Left, "topup=" + Topup,
                    "plankey=" + PlanKey, "period=" + Period,
                    "ticket=" + TicketRaw
                });
            }
            catch { }
        }

        // Step 1: the e-mail gets a 6-digit code. Returns null on success or
        // the error text. Step 2: SignIn turns the code into a session token.
        public static string SendCode(string email)
        {
            Load();
            // Checked before any request, so a missing setup returns this text instead of a
            // network error.
            if (!Configured) return "Pelvatra Cloud is not connected yet (cloud.json).";
            try
            {
                // A worker refusal comes back as its "error" text. A thrown network or parse
                // failure gets the "No connection" prefix, the same prefix the gates test on
                // Refresh results.
                var d = Post("/v1/auth/start", MiniJson.Obj("email", email), 30000);
                // A failed call always comes back as a message, never as an
                // exception.
                return Ok(d) ? null : MiniJson.Str(d, "error", "The code could not be sent.");
            }
            catch (Exception ex) { return "No connection to Pelvatra Cloud: " + ex.Message; }
        }

        /// <summary>
        /// Unlike SendCode, this doesn't test Configured. The machine id and hardware ids are sent
        /// with the code. The returned token is stored as given; if it lacks the "ses_" prefix,
        /// SignedIn stays false.
        /// </summary>
        public static string SignIn(string email, string code)
        {
            Load();
            Dictionary<string, object> d;
            try
            {
                d = Post("/v1/auth/verify", MiniJson.Obj(
                    "email", email, "code", code, "machine", Machine,
                    "hw", FreeTrial.HardwareIds()), 30000);
            }
            catch (Exception ex) { return "No connection to Pelvatra Cloud: " + ex.Message; }
            if (!Ok(d)) return MiniJson.Str(d, "error", "Sign-in failed.");
            Token = MiniJson.Str(d, "token", "");
            Email = MiniJson.Str(d, "email", email);
            // Captures the trial news before Apply, so TrialNewsMessage can show it later even
            // after Apply has saved and repainted.
            SignInNews(d);
            Apply(d);
            return null;
        }

        // One-click sign-in link for the login window: state token for the
        // browser round trip (see AccountWindow).
        public static string NewState()
        {
            // 16 bytes from the cryptographic generator, written as 32 lower-case hex digits; this
            // keeps the value usable unescaped in GoogleUrl's query string.
            byte[] b = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        // Google button address. With a local relay port the worker also
        // gets the port, the machine and the hardware ids, so the finished
        // login can be handed back locally.
        public static string GoogleUrl(string state, int relayPort)
        {
            Load();
            // Always built on BrowserBase rather than Endpoint, so an endpoint from cloud.json
            // never moves the browser step.
            string url = BrowserBase + "/auth/google?s=" + state;
            // Only a positive relay port adds lp, m and hw; with port 0 the address ends at "?s="
            // plus the state.
            if (relayPort > 0)
            {
                string hardware = "";
                // The hardware ids are joined with commas and appended unescaped; if reading them
                // throws, the hw parameter is simply left out.
                try { foreach (object h in FreeTrial.HardwareIds())
                          hardware += (hardware.Length > 0 ? "," : "") + h; }
                catch { }
                url += "&lp=" + relayPort + "&m=" + Uri.EscapeDataString(Machine)
                    + (hardware.Length > 0 ? "&hw=" + hardware : "");
            }
            return url;
        }

        static void SignInNews(Dictionary<string, object> d)
        {
            // trialStarted counts only when it is a JSON true; anything else leaves
            // TrialStartedNow false.
            object ts; TrialStartedNow = d.TryGetValue("trialStarted", out ts) && ts is bool && (bool)ts;
            TrialNote = MiniJson.Str(d, "trialNote", "");
        }

        // What a sign-in meant for the trial (shown once after the sign-in).
        public static void TrialNewsMessage(Forms.IWin32Window owner)
        {
            bool started = TrialStartedNow;
            string note = TrialNote ?? "";
            // The news is cleared before any dialog appears, so each sign-in's result is shown
            // once even if this is called again.
            TrialStartedNow = false; TrialNote = "";
            // The "ready" text needs both the worker's trialStarted flag and a locally active
            // trial. A note is shown only when the ticket doesn't already grant the tools.
            if (started && FreeTrial.Active)
                Forms.MessageBox.Show(owner,
                    "Your free Pelvatra trial is ready: 1 facade, 1 floor pattern, 1 B.O.Q PDF and 1 Live Connect session.\n\nEditing, facade text, cornices and every other tool come with a plan.",
                    "Pelvatra", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
            else if (note.Length > 0 && !(Ticket.Valid && Ticket.Tools))
                Forms.MessageBox.Show(owner, note + "\n\nChoose an Pelvatra plan to use the tools.",
                    "Pelvatra", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
        }

        // The worker answered: "" on success, else the message.
        public static string ApplyRelay(Dictionary<string, object> d)
        {
            // Returns "" rather than null on success, which differs from SignIn.
            Load();
            if (!Ok(d)) return MiniJson.Str(d, "error", "Sign-in failed.");
            string tok = MiniJson.Str(d, "token", "");
            // A token without the "ses_" prefix is refused before any field changes, so a
            // malformed relay answer leaves the old session intact.
            if (!tok.StartsWith("ses_")) return "Sign-in failed.";
            Token = tok;
            Email = MiniJson.Str(d, "email", Email);
            SignInNews(d);
            Apply(d);
            return "";
        }

        // Step 1 of the one-click sign-in: the customer gets a link by e-mail.
        public static string SendLink(string email, string state)
        {
            // Same flow and error texts as SendCode, but the state token goes along so Poll can
            // later match the opened link.
            Load();
            if (!Configured) return "Pelvatra Cloud is not connected yet (cloud.json).";
            try
            {
                var d = Post("/v1/auth/link", MiniJson.Obj("email", email, "s", state), 30000);
                return Ok(d) ? null : MiniJson.Str(d, "error", "The e-mail could not be sent.");
            }
            catch (Exception ex) { return "No connection to Pelvatra Cloud: " + ex.Message; }
        }

        // Step 2 (the window polls): "" once the link was opened, null while
        // still waiting, else the error message.
        public static string PollProblem = null;
        /// <summary>
        /// Counts consecutive failed calls. It resets to 0 on any answer Post could parse,
        /// including a refusal, because the reset comes before the Ok test.
        /// </summary>
        public static int PollFailures = 0;

        public static string Poll(string state)
        {
            Load();
            Dictionary<string, object> d;
            try
            {
                d = Post("/v1/auth/poll", MiniJson.Obj(
                        "s", state, "machine", Machine,
                        "hw", FreeTrial.HardwareIds()), 20000);
                PollProblem = null;
                PollFailures = 0;
            }
            catch (Exception ex)
            {
                // CloudHttp.LastProblem is preferred over the bare exception message; Post fills
                // it when the body isn't JSON.
                PollProblem = CloudHttp.LastProblem ?? ex.Message;
                PollFailures++;
                // Returning null here makes a network failure look the same as "still waiting", so
                // only a refusal ends the polling.
                return null;          // transient - the caller polls again
            }
            if (!Ok(d))
            {
                object p;
                // A refusal marked pending means the link hasn't been opened yet; any other
                // refusal ends the wait with its message.
                if (d != null && d.TryGetValue("pending", out p) && p is bool && (bool)p) return null;
                return MiniJson.Str(d, "error", "Sign-in failed.");
            }
            // Success stores the session the same way SignIn does, then returns "" so the window
            // can tell it apart from null.
            Token = MiniJson.Str(d, "token", "");
            Email = MiniJson.Str(d, "email", Email);
            SignInNews(d);
            Apply(d);
            return "";
        }

        // Referral program: the code, invitation link, clicks and what it
        // earns. Null (with error) when the cloud refuses.
        public class ReferralInfo
        {
            public string Code = "", Link = "", ReferredBy = "";
            public int Clicks, Pending, Rewarded, Earned;
            /// <summary>
            /// These are only the initial values. Referral replaces each field with the worker's
            /// number, or with this same default when the field is absent.
            /// </summary>
            public int FriendOff = 20, Reward = 500, BonusEvery = 5, Bonus = 1000, WaitDays = 14;
        }
        public static ReferralInfo Referral(out string error)
        {
            Load(); error = null;
            Dictionary<string, object> d;
            // Sends the session Token, not Credential, so a customer who has only a legacy key
            // sends an empty value.
            try { d = Post("/v1/referral", MiniJson.Obj("license", Token, "machine", Machine), 20000); }
            catch (Exception ex) { error = "No connection to Pelvatra Cloud: " + ex.Message; return null; }
            if (!Ok(d)) { error = MiniJson.Str(d, "error", "The invitation could not be read."); return null; }
            // Numbers arrive from MiniJson as doubles and are cast to int, so any fraction is
            // dropped.
            return new ReferralInfo
            {
                Code = MiniJson.Str(d, "code", ""), Link = MiniJson.Str(d, "link", ""),
                ReferredBy = MiniJson.Str(d, "referredBy", ""),
                Clicks = (int)MiniJson.Num(d, "clicks", 0), Pending = (int)MiniJson.Num(d, "pending", 0),
                Rewarded = (int)MiniJson.Num(d, "rewarded", 0), Earned = (int)MiniJson.Num(d, "earned", 0),
                FriendOff = (int)MiniJson.Num(d, "friendOff", 20), Reward = (int)MiniJson.Num(d, "reward", 500),
                BonusEvery = (int)MiniJson.Num(d, "bonusEvery", 5), Bonus = (int)MiniJson.Num(d, "bonus", 1000),
                WaitDays = (int)MiniJson.Num(d, "waitDays", 14)
            };
        }

        // null = accepted; otherwise a message to show.
        public static string ClaimReferral(string code)
        {
            Load();
            Dictionary<string, object> d;
            // A null code is sent as an empty string; whether it is accepted is up to the worker.
            try { d = Post("/v1/referral/claim", MiniJson.Obj("license", Token, "machine", Machine, "code", code ?? ""), 20000); }
            catch (Exception ex) { return "No connection to Pelvatra Cloud: " + ex.Message; }
            if (!Ok(d)) return MiniJson.Str(d, "error", "The code could not be used.");
            return null;
        }

        // The live plan list from the worker (prices in USD) - null when the
        // cloud is unreachable, so the page keeps its built-in defaults.
        public class PlanInfo
        {
            public string Key, Name;
            public bool Tools, Ai, CanMonthly, CanYearly, Popular, Rollover;
            public int Credits, Devices, Renders, Meshes;
            public double Monthly, Yearly, List;
        }
        public static List<PlanInfo> Plans(out double topupPrice, out bool canTopup)
        {
            // topupPrice and canTopup start at 0 and false and keep those values if the answer has
            // no topup object. A refusal or exception returns null and leaves Founder untouched.
            Load(); topupPrice = 0; canTopup = false;
            Dictionary<string, object> d;
            try { d = Post("/v1/plans", new Dictionary<string, object>(), 20000); }
            catch { return null; }
            if (!Ok(d)) return null;
            List<PlanInfo> list = new List<PlanInfo>();
            object arr, fo, tu;
            // Entries that aren't JSON objects are skipped. Missing fields take defaults: devices
            // 2, the other numbers 0, every flag false.
            if (d.TryGetValue("plans", out arr) && arr is List<object>)
                foreach (object x in (List<object>)arr)
                {
                    Dictionary<string, object> p = x as Dictionary<string, object>; if (p == null) continue;
                    object b;
                    list.Add(new PlanInfo
                    {
                        Key = MiniJson.Str(p, "key", ""),
                        Name = MiniJson.Str(p, "name", ""),
                        Credits = (int)MiniJson.Num(p, "credits", 0),
                        Devices = (int)MiniJson.Num(p, "devices", 2),
                        Monthly = MiniJson.Num(p, "monthly", 0),
                        Yearly = MiniJson.Num(p, "yearly", 0),
                        Tools = p.TryGetValue("tools", out b) && b is bool && (bool)b,
                        Ai = p.TryGetValue("ai", out b) && b is bool && (bool)b,
                        CanMonthly = p.TryGetValue("canMonthly", out b) && b is bool && (bool)b,
                        CanYearly = p.TryGetValue("canYearly", out b) && b is bool && (bool)b,
                        List = MiniJson.Num(p, "list", 0),
                        Popular = p.TryGetValue("popular", out b) && b is bool && (bool)b,
                        Rollover = p.TryGetValue("rollover", out b) && b is bool && (bool)b,
                        Renders = (int)MiniJson.Num(p, "renders", 0),
                        Meshes = (int)MiniJson.Num(p, "meshes", 0)
                    });
                }
            // Cleared before reading, so a successful plan list without a founder object removes a
            // deal shown earlier.
            Founder = null;
            if (d.TryGetValue("founder", out fo) && fo is Dictionary<string, object>)
            {
                Dictionary<string, object> f = (Dictionary<string, object>)fo;
                object b2;
                Founder = new FounderInfo
                {
                    Name = MiniJson.Str(f, "name", "Founder lifetime"),
                    Price = MiniJson.Num(f, "price", 0),
                    Later = MiniJson.Num(f, "later", 0),
                    Value = MiniJson.Num(f, "value", 0),
                    Seats = (int)MiniJson.Num(f, "seats", 0),
                    Left = (int)MiniJson.Num(f, "left", 0),
                    Gift = (int)MiniJson.Num(f, "gift", 0),
                    Can = f.TryGetValue("can", out b2) && b2 is bool && (bool)b2,
                    ShowAfter = (int)MiniJson.Num(f, "showAfter", 30),
                    Deadline = MiniJson.Str(f, "deadline", "2026-12-31")
                };
            }
            // Only the price and the "can" flag are read from the topup object.
            if (d.TryGetValue("topup", out tu) && tu is Dictionary<string, object>)
            {
                Dictionary<string, object> t = (Dictionary<string, object>)tu;
                topupPrice = MiniJson.Num(t, "price", 0);
                object b;
                canTopup = t.TryGetValue("can", out b) && b is bool && (bool)b;
            }
            return list;
        }

        // Creates / opens the customer's checkout for a plan and period (or
        // the portal to manage the current period). Returns the URL to open;
        // null with the error on failure.
        public static string Checkout(string plan, bool yearly, out string error, out bool portal)
        {
            // Sends the session Token, the plan key and "yearly" or "monthly". portal is true only
            // when the worker flags its answer as the management page.
            Load(); error = null; portal = false;
            Dictionary<string, object> d;
            try
            {
                d = Post("/v1/checkout", MiniJson.Obj("license", Token, "machine", Machine,
                         "plan", plan, "period", yearly ? "yearly" : "monthly"), 20000);
            }
            catch (Exception ex) { error = "No connection to Pelvatra Cloud: " + ex.Message; return null; }
            if (!Ok(d)) { error = MiniJson.Str(d, "error", "The payment page could not be opened."); return null; }
            object f;
            portal = d.TryGetValue("portal", out f) && f is bool && (bool)f;
            // An answer that is ok but has no "url" returns null with error left null, so callers
            // can't rely on error alone.
            return MiniJson.Str(d, "url", null);
        }

        // Public wrapper for the plans window (keeps Apply private).
        public static void ApplyAccount(Dictionary<string, object> d) { Apply(d); }

        /// <summary>
        /// Every account field is overwritten from the answer. A key missing from the answer resets
        /// its field to empty, false or 0 instead of keeping the old value.
        /// </summary>
        private static void Apply(Dictionary<string, object> d)
        {
            PlanName = MiniJson.Str(d, "plan", "");
            Status = MiniJson.Str(d, "status", "");
            Portal = MiniJson.Str(d, "portal", "");
            Renews = MiniJson.Str(d, "renews", "");
            Ends = MiniJson.Str(d, "ends", "");
            // A round-trip UTC stamp, which HoursSinceOk parses back.
            AcctOk = DateTime.UtcNow.ToString("o");
            object tools, ai; 
            HasTools = d.TryGetValue("tools", out tools) && tools is bool && (bool)tools;
            HasAi = d.TryGetValue("ai", out ai) && ai is bool && (bool)ai;
            Credits = (int)MiniJson.Num(d, "credits", 0);
            CreditsUsed = (int)MiniJson.Num(d, "used", 0);
            Devices = (int)MiniJson.Num(d, "devices", 0);
            MaxDevices = (int)MiniJson.Num(d, "maxDevices", 0);
            // When "remaining" is absent the balance is derived: 500 credits with 120 used gives
            // Left 380, and 120 credits with 500 used gives 0 through Math.Max.
            Left = (int)MiniJson.Num(d, "remaining", Math.Max(0, Credits - CreditsUsed));
            Topup = (int)MiniJson.Num(d, "topup", 0);
            // SiteCredits.Left changes only when siteLeft is present, and its current value is
            // passed as the default.
            if (d.ContainsKey("siteLeft")) SiteCredits.Left = (int)MiniJson.Num(d, "siteLeft", SiteCredits.Left);
            PlanKey = MiniJson.Str(d, "planKey", "");
            Period = MiniJson.Str(d, "period", "");
            object life;
            Lifetime = d.TryGetValue("lifetime", out life) && life is bool && (bool)life;
            string bo = MiniJson.Str(d, "buy", "");
            // An empty "buy" field keeps the previous address.
            if (!string.IsNullOrEmpty(bo)) BuyUrl = bo;
            string tk = MiniJson.Str(d, "ticket", "");
            // A new ticket replaces TicketRaw only if it passes Ticket.Check for this machine;
            // otherwise the stored ticket stays.
            if (!string.IsNullOrEmpty(tk) && Ticket.Check(tk, Machine)) TicketRaw = tk;
            // Saved before the repaint is signalled, so anything reacting to the change can read
            // the new state from disk.
            SaveAccount();
            // Entitlements may have just changed (sign-in / new ticket):
            // let an open Plans page repaint its cards.
            RibbonLook.Changed();
        }
        /// <summary>
        /// The parameterless form uses a 20-second limit; the gates call the other overload with 10
        /// seconds.
        /// </summary>
        public static string Refresh() { return Refresh(20000); }

        public static string Refresh(int timeoutMs)
        {
            Load();
            // Returns null on success or a message to show; the "No connection" prefix marks a
            // thrown failure, which the gates treat differently from a refusal.
            if (!SignedIn) return "Not signed in.";
            Dictionary<string, object> d;
            try { d = Post("/v1/me", MiniJson.Obj(
                    "license", Token, "machine", Machine), timeoutMs); }
            catch (Exception ex) { return "No connection to Pelvatra Cloud: " + ex.Message; }
            if (!Ok(d))
            {
                object so;
                // Only an answer with signedOut set to true drops the session locally: the token
                // is cleared, both entitlements go off, and the file is saved.
                if (d != null && d.TryGetValue("signedOut", out so) && so is bool && (bool)so) { Token = ""; HasTools = HasAi = false; SaveAccount(); }
                return MiniJson.Str(d, "error", "The account could not be read.");
            }
            Apply(d);
            return null;
        }

        public static void SignOut()
        {
            Load();
            // Revoke the session on the worker too. The local wipe below
            // stays whatever the answer is.
            try
            {
                // The logout request is skipped when not signed in or not configured, and its
                // failures are ignored, so signing out also works offline.
                if (SignedIn && Configured)
                    Post("/v1/auth/logout", MiniJson.Obj("license", Token), 10000);
            }
            catch { }
            // The account fields are wiped, but Email is kept.
            Token = ""; TicketRaw = ""; Period = "";
            PlanKey = ""; AcctOk = ""; Ends = ""; Renews = ""; Portal = "";
            Status = ""; PlanName = ""; HasTools = HasAi = false;
            Topup = Left = MaxDevices = Devices = CreditsUsed = Credits = 0;
            // The Ticket flags are switched off directly, so the gates refuse immediately without
            // another Load. License and license.ini are left alone, so the legacy key path stays
            // open.
            Ticket.Valid = Ticket.Tools = Ticket.Ai = false;
            SaveAccount();
            RibbonLook.Changed();
        }

        // Hours since the last good account check.
        private static double HoursSinceOk()
        {
            // An empty or unparsable stamp yields 1e9 hours, so it reads as very old; a stamp from
            // 90 minutes ago gives 1.5.
            DateTime ok;
            if (!DateTime.TryParse(AcctOk, null, DateTimeStyles.RoundtripKind, out ok))
                return 1e9;
            return (DateTime.UtcNow - ok.ToUniversalTime()).TotalHours;
        }

        // ---------------- network ----------------
        internal static Dictionary<string, object> Post(string path,
            Dictionary<string, object> body, int timeoutMs)
        {
            // The body is serialised with MiniJson and sent as UTF-8 to Endpoint plus the path;
            // code receives the HTTP status.
            byte[] payload = Encoding.UTF8.GetBytes(MiniJson.Write(body));
            int code;
            string answer = CloudHttp.Send("POST", Endpoint + path, payload, timeoutMs, out code);
            // A body that isn't a JSON object counts as a failure, even when it fails to parse. An
            // error status with a JSON body is returned as a normal answer for Ok to judge.
            Dictionary<string, object> d = null;
            try { d = MiniJson.Parse(answer) as Dictionary<string, object>; } catch { }
            if (d == null)
            {
                // HTTP 200 with something else inside = an intermediary (a
                // proxy or firewall login page, a mail scanner redirect),
                // never Pelvatra - looking "officially offline" then is wrong.
                CloudHttp.LastProblem = code == 200
                    ? "something on this network answered instead of Pelvatra Cloud (a firewall or proxy page)"
                    : "Pelvatra Cloud answered with an error (" + code + ") - please try again in a minute";
                // Logs at most the first 120 characters of the body with line breaks flattened;
                // the logging is wrapped so a log failure can't replace the exception below.
                try { Log.Write("cloud POST " + path + ": " + code + " " +
                    (answer ?? "").Substring(0, Math.Min(120, (answer ?? "").Length)).Replace("\n", " ")); }
                catch { }
                // Thrown with only a message, so its Status is not one of the connection statuses
                // Chat retries, and Chat passes it on.
                throw new WebException(CloudHttp.LastProblem);   // keeps the caller fail-open
            }
            return d;
        }

        /// <summary>
        /// Only a JSON true under "ok" counts; a missing key, the string "true", or a null
        /// dictionary all read as failure.
        /// </summary>
        internal static bool Ok(Dictionary<string, object> d)
        {
            object v;
            return d != null && d.TryGetValue("ok", out v) && v is bool && (bool)v;
        }

        // Remote path: ask the worker. Returns null on success, else the
        // error message to show the customer.
        public static string Check(string key)
        {
            // The legacy key path: unlike Refresh, this doesn't require a session, and it needs
            // Configured.
            Load();
            if (!Configured) return "Pelvatra Cloud is not set up yet (cloud.json).";
            Dictionary<string, object> d;
            try
            {
                d = Post("/v1/license/check",
                    MiniJson.Obj("license", key, "machine", Machine), 20000);
            }
            catch (Exception ex) { return "No connection to Pelvatra Cloud: " + ex.Message; }

            // A refusal returns the worker's error text, or "Not valid." when the answer has none.
            if (!Ok(d)) return d == null ? "Not valid." : MiniJson.Str(d, "error", "Not valid.");

            // On success the key is adopted and the plan and expiry are overwritten; an answer
            // without "remaining" resets Remaining to -1.
            License = key;
            Plan = MiniJson.Str(d, "plan", "");
            Expires = MiniJson.Str(d, "expires", "");
            Remaining = (int)MiniJson.Num(d, "remaining", -1);
            string tk = MiniJson.Str(d, "ticket", "");
            // A ticket that passes its check for this machine is stored and written to account.ini
            // straight away; any other ticket is ignored.
            if (!string.IsNullOrEmpty(tk) && Ticket.Check(tk, Machine))
            {
                TicketRaw = tk;
                SaveAccount();
            }
            // LastOk holds a date only, while AcctOk holds a full stamp; both license.ini fields
            // are then saved.
            LastOk = DateTime.UtcNow.ToString("yyyy-MM-dd");
            Save();
            return null;
        }

        // Image to 3D: posts the photo, returns the model spec.
        // Throws with the server's reason on failure.
        public static ModelSpec ImageTo3D(byte[] jpeg, string category,
            double w, double d, double h, int detail, string notes)
        {
            // Must turns a refusal into InvalidOperationException carrying the worker's error; a
            // network failure arrives as whatever Post or CloudHttp throws. The limit is 180
            // seconds.
            Load();
            var resp = Must(Post("/v1/image-to-3d", MiniJson.Obj(
                "license", Credential, "machine", Machine,
                "image", Convert.ToBase64String(jpeg),
                "category", category ?? "",
                "width", w, "depth", d, "height", h,
                "detail", detail, "notes", notes ?? ""), 180000));
            // The balance is updated before the model is parsed, so it stays current even if the
            // checks below throw.
            Remaining = (int)MiniJson.Num(resp, "remaining", Remaining);
            var spec = ModelSpec.FromJson(resp["model"] as Dictionary<string, object>);
            // An answer with no parts is treated as a failed read, with a message the user can act
            // on.
            if (spec.Parts.Count == 0)
                throw new InvalidOperationException("No model came back - try a clearer photo.");
            return spec;
        }

        // Plan to 3D reader: a plan image -> walls, openings and rooms.
        // Throws with the server's reason.
        public static PlanReading PlanTo3D(byte[] jpeg, int w, int h, string notes)
        {
            // The longest limit in this class, 600 seconds; the credential, machine id, image and
            // its pixel size are sent together.
            Load();
            var resp = Must(Post("/v1/plan-to-3d", MiniJson.Obj(
                "license", Credential, "machine", Machine,
                "image", Convert.ToBase64String(jpeg),
                "width", w, "height", h, "notes", notes ?? ""), 600000));
            Remaining = (int)MiniJson.Num(resp, "remaining", Remaining);
            PlanReading reading = PlanReading.FromJson(
                resp["plan"] as Dictionary<string, object>, w, h);
            // Fewer than three walls counts as a failed read; two walls throws, three pass.
            if (reading.Walls.Count < 3)
                throw new InvalidOperationException(
                    "The walls could not be read - try a clearer, larger plan image.");
            return reading;
        }

        // Focused plan pass for one mode (e.g. 'windows', 'doors', 'unit');
        // returns null when the server found nothing.
        public static Dictionary<string, object> PlanDetail(byte[] jpeg, int w, int h,
            string mode)
        {
            // Uses a 300-second limit; the mode string is sent unchanged.
            Load();
            var resp = Must(Post("/v1/plan-detail", MiniJson.Obj(
                "license", Credential, "machine", Machine,
                "image", Convert.ToBase64String(jpeg),
                "width", w, "height", h, "mode", mode), 300000));
            // Returns null both when "data" is missing and when it isn't a JSON object.
            return resp.ContainsKey("data")
                ? resp["data"] as Dictionary<string, object> : null;
        }

        // Furniture pass: images = the zone crops (base64), items = the
        // boxes to identify. Returns the worker's items; throws with the
        // server's reason.
        public static List<object> PlanFurniture(List<string> imagesB64,
            List<object> items)
        {
            // The zone crops are sent as the given list of base64 strings, with a 400-second
            // limit.
            Load();
            var resp = Must(Post("/v1/plan-furniture", MiniJson.Obj(
                "license", Credential, "machine", Machine,
                "images", imagesB64, "items", items), 400000));
            // A missing items list becomes an empty one, so callers need not test for null.
            return MiniJson.List(resp, "items") ?? new List<object>();
        }

        // Async mesh generation: starts a generation from a reference image
        // with a chosen face budget and returns the task id; the caller
        // polls MeshStatus and downloads.
        public static string MeshStart(byte[] jpeg, int polycount)
        {
            // The short form always asks for an untextured mesh.
            return MeshStart(jpeg, polycount, false);
        }
        // texture: true asks for a textured mesh.
        public static string MeshStart(byte[] jpeg, int polycount, bool texture)
        {
            // Only the start is awaited here, with a 60-second limit; it updates the balance and
            // returns "" when the answer has no task id.
            Load();
            var resp = Must(Post("/v1/mesh/start", MiniJson.Obj(
                "license", Credential, "machine", Machine,
                "image", Convert.ToBase64String(jpeg),
                "polycount", polycount, "texture", texture), 60000));
            Remaining = (int)MiniJson.Num(resp, "remaining", Remaining);
            return MiniJson.Str(resp, "task", "");
        }

        /// <summary>
        /// The short form drops the texture address.
        /// </summary>
        public static string MeshStatus(string task, out int progress, out string obj)
        {
            string textureUrl;
            return MeshStatus(task, out progress, out obj, out textureUrl);
        }

        // The task's status (PENDING until the worker says otherwise), its
        // progress and, when done, the OBJ and texture addresses.
        public static string MeshStatus(string task, out int progress, out string obj,
            out string textureUrl)
        {
            // The outputs are preset so that fields missing from an ok answer come back as
            // progress 0 and null addresses.
            Load();
            obj = null;
            progress = 0;
            textureUrl = null;
            var resp = Must(Post("/v1/mesh/status", MiniJson.Obj(
                "license", Credential, "machine", Machine, "task", task), 120000));
            progress = (int)MiniJson.Num(resp, "progress", 0);
            obj = MiniJson.Str(resp, "obj", null);
            textureUrl = MiniJson.Str(resp, "texture", null);
            // An answer without "status" reads as PENDING, so a caller that polls keeps waiting
            // instead of stopping.
            return MiniJson.Str(resp, "status", "PENDING");
        }

        // Bill of quantities from a text description and optional rows.
        public static Dictionary<string, object> BoqFromText(string text, string standard, string currency,
            string tableCurrency, string location,
            List<object> rows, out int remaining)
        {
            // Throws rather than returning a message when not configured, matching the other paid
            // calls.
            Load();
            if (!Configured) throw new InvalidOperationException(
                "Pelvatra Cloud is not set up yet (cloud.json).");
            // table_currency falls back to the main currency when null; a null location is sent as
            // an empty string and null rows as an empty list.
            var resp = Must(Post("/v1/boq", MiniJson.Obj(
                "license", Credential, "machine", Machine,
                "text", text, "standard", standard, "currency", currency,
                "table_currency", tableCurrency ?? currency,
                "location", location ?? "",
                "rows", rows ?? new List<object>()), 300000));
            // Reported as -1 when the answer has no balance; this doesn't touch the Remaining
            // field.
            remaining = (int)MiniJson.Num(resp, "remaining", -1);
            return resp.ContainsKey("bill") ? resp["bill"] as Dictionary<string, object> : null;
        }

        // Render: sends the 3D view plus style options. Returns the image
        // URLs, or throws with a message.
        public static List<string> Render(byte[] image, string mime,
            Dictionary<string, object> options, out int remaining)
        {
            Load();
            if (!Configured) throw new InvalidOperationException(
                "Pelvatra Cloud is not set up yet (cloud.json) - rendering needs it.");
            // The image travels as base64 together with its MIME type.
            var o = MiniJson.Obj("license", Credential, "machine", Machine,
                "image", Convert.ToBase64String(image), "mime", mime);
            // Options are copied over the base fields, so an option named "license", "machine" or
            // "image" replaces them.
            foreach (var kv in options) o[kv.Key] = kv.Value;
            var resp = Must(Post("/v1/render", o, 300000));
            remaining = (int)MiniJson.Num(resp, "remaining", -1);
            var urls = new List<string>();
            object arr;
            // Entries of the url list that aren't strings are skipped; a missing list gives an
            // empty result.
            if (resp.TryGetValue("urls", out arr) && arr is List<object>)
                foreach (object x in (List<object>)arr) if (x is string) urls.Add((string)x);
            return urls;
        }

        // The exact Midjourney prompt for these options, without rendering
        // (for pasting into Midjourney manually).
        public static string RenderPrompt(Dictionary<string, object> options)
        {
            Load();
            if (!Configured) throw new InvalidOperationException(
                "Pelvatra Cloud is not set up yet (cloud.json).");
            // The "dry" flag is sent with a 60-second limit.
            var o = MiniJson.Obj("license", Credential, "machine", Machine, "dry", true);
            // The "reference" option is dropped from this request; every other option is copied as
            // in Render.
            foreach (var kv in options) if (kv.Key != "reference") o[kv.Key] = kv.Value;
            var resp = Must(Post("/v1/render", o, 60000));
            // Prefers the first named field, then "prompt", then an empty string.
            return MiniJson.Str(resp, "midjourney", MiniJson.Str(resp, "prompt", ""));
        }

        /// <summary>
        /// Returns null on a refusal, an empty list, or a missing setup. There's no catch, so a
        /// failure inside Post still throws to the caller.
        /// </summary>
        public static Dictionary<string, string> Translate(string lang, List<string> texts)
        {
            if (!Configured || texts == null || texts.Count == 0) return null;
            var body = new Dictionary<string, object>();
            body["license"] = Credential;
            body["machine"] = Machine;
            body["lang"] = lang;
            var arr = new List<object>();
            foreach (string t in texts) arr.Add(t);
            body["strings"] = arr;
            var resp = Post("/v1/translate", body, 90000);
            if (!Ok(resp)) return null;
            var map = new Dictionary<string, string>();
            object m;
            if (resp.TryGetValue("map", out m) && m is Dictionary<string, object>)
                foreach (var kv in (Dictionary<string, object>)m)
                    if (kv.Value is string) map[kv.Key] = (string)kv.Value;
            return map;
        }

        public static byte[] Download(string url)
        {
            // A plain GET through CloudHttp with a 120-second limit; the credential is not sent.
            return CloudHttp.GetBytes(url, 120000);
        }

        public static Bitmap DownloadImage(string url)
        {
            // The decoded image is copied into a new Bitmap, so the result stays usable after the
            // using blocks dispose the stream and the source image.
            using (var ms = new System.IO.MemoryStream(CloudHttp.GetBytes(url, 120000)))
            using (var img = System.Drawing.Image.FromStream(ms))
                return new Bitmap(img);
        }

        // AR model share: the worker hosts the .glb and returns its public
        // AR link and how many days it stays up.
        public static string PublishAr(string name, byte[] glb, double w, double d, double h,
            out int days)
        {
            Load();
            // days is set to 0 first; the answer's "days" value replaces it only if the call
            // succeeds.
            days = 0;
            if (!Configured) throw new InvalidOperationException(
                "Pelvatra Cloud is not connected yet (cloud.json).");
            // The .glb is sent as base64 with its width, depth and height, with a 300-second
            // limit.
            var resp = Must(Post("/v1/ar/publish", MiniJson.Obj(
                "license", Credential, "machine", Machine,
                "name", name, "glb", Convert.ToBase64String(glb),
                "w", w, "d", d, "h", h), 300000));
            days = (int)MiniJson.Num(resp, "days", 0);
            return MiniJson.Str(resp, "url", "");
        }

        // Whether an error answer is worth a retry (busy or failing
        // upstream), as opposed to a fact about the customer.
        static bool Transient(string error)
        {
            // Matching is plain substring search on the lower-cased text, so "500" also matches
            // inside "1500".
            string l = (error ?? "").ToLowerInvariant();
            // Customer facts are tested first and win. "subscription ended (503)" is not retried,
            // while "upstream 503" is.
            if (l.Contains("used all") || l.Contains("subscription") ||
                l.Contains("too long") || l.Contains("not supported") || l.Contains("invalid"))
                return false;        // a customer fact, never a gateway slap
            return l.Contains("overload") || l.Contains("rate limit") || l.Contains("rate_limit") ||
                   l.Contains("529") || l.Contains("503") || l.Contains("502") || l.Contains("504") ||
                   l.Contains("524") || l.Contains("500") || l.Contains("internal server") ||
                   l.Contains("temporarily") || l.Contains("timeout") || l.Contains("timed out") ||
                   l.Contains("no answer");
        }

        static Dictionary<string, object> Must(Dictionary<string, object> resp)
        {
            // Turns any answer that isn't ok into an exception carrying the worker's error, so the
            // callers above need no Ok test of their own.
            if (!Ok(resp)) throw new InvalidOperationException(
                resp == null ? "No answer from the server."
                             : MiniJson.Str(resp, "error", "The server refused the request."));
            return resp;
        }

        // The in-product AI chat. Busy answers and dropped connections are
        // retried up to three times with a growing pause.
        public static List<object> Chat(List<object> messages, List<object> tools,
            Dictionary<string, object> context, out string stopReason, out int remaining)
        {
            Load();
            if (!Configured) throw new InvalidOperationException(
                "Pelvatra Cloud is not set up yet (cloud.json) - the AI chat needs it.");
            Dictionary<string, object> resp = null;
            // Counts retries made so far; it also indexes the pause table below.
            int delay = 0;
            while (true)
            {
                try
                {
                    resp = Post("/v1/chat", MiniJson.Obj("license", Credential,
                        "machine", Machine, "messages", messages, "tools", tools, "context", context), 600000);
                    // Leaves the loop on success, after three retries, or on a refusal that
                    // Transient treats as a customer fact; otherwise it falls through to the
                    // pause.
                    if (Ok(resp) || delay >= 3 || !Transient(resp != null ? MiniJson.Str(resp, "error", "") : "no answer")) break;
                }
                catch (WebException wx)
                {
                    // a refused or dropped connection is worth another try
                    if ((wx.Status == WebExceptionStatus.ConnectFailure ||
                         wx.Status == WebExceptionStatus.NameResolutionFailure ||
                         wx.Status == WebExceptionStatus.ConnectionClosed ||
                         wx.Status == WebExceptionStatus.ReceiveFailure ||
                         wx.Status == WebExceptionStatus.SendFailure ||
                         wx.Status == WebExceptionStatus.KeepAliveFailure) && delay < 3) { }
                    else throw;
                }
                Log.Write("AI chat: busy, retry " + (delay + 1));
                // Pauses 3, 8 and then 15 seconds on the calling thread. In the worst case that is
                // four requests and 26 seconds of waiting, on top of each request's 600-second
                // limit.
                Thread.Sleep(new[] { 3000, 8000, 15000 }[Math.Min(2, delay)]);
                delay++;
            }
            // After the last attempt, a refusal still left in resp is thrown with its message.
            Must(resp);
            stopReason = MiniJson.Str(resp, "stop_reason", "");
            remaining = (int)MiniJson.Num(resp, "remaining", -1);
            if (!resp.ContainsKey("content")) return new List<object>();
            // A "content" value that isn't a list gives an empty list.
            return resp["content"] as List<object> ?? new List<object>();
        }

        // ---------------- gates ----------------

        // Gate for the free-trial tools; logs when the check is slow.
        public static bool EnsureTrial(Forms.IWin32Window owner)
        {
            // The logged time includes any dialogs shown during the check, so a slow entry may
            // just be a user reading a message.
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                return EnsureTrialCore(owner);
            }
            finally
            {
                if (watch.ElapsedMilliseconds > 300)
                    Log.Write("timing tool check: " + watch.ElapsedMilliseconds + " ms");
            }
        }

        private static bool EnsureTrialCore(Forms.IWin32Window owner)
        {
            Load();
            if (IsOwner) return true;
            // With a valid ticket, its Enforce flag decides; otherwise the local Enforce does.
            // Enforcement off, or no endpoint, lets every tool run.
            if (!(Ticket.Valid ? Ticket.Enforce : Enforce) || !Configured) return true;
            // No network call when a signed-in ticket already grants the tools or the trial is
            // active.
            if (SignedIn && Ticket.Valid && (Ticket.Tools || FreeTrial.Active)) return true;
            if (!SignedIn)
            {
                // A legacy key holder without a session goes through the paid gate instead of the
                // trial.
                if (!string.IsNullOrEmpty(License)) return Ensure(owner);
                Forms.MessageBox.Show(owner,
                    "Your free Pelvatra trial: 1 facade, 1 floor pattern, 1 B.O.Q PDF and 1 Live Connect session.\n\nSign in with your e-mail or Google account to start it.",
                    "Pelvatra", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
                // The account window signs in through the methods above, which update the fields
                // this gate reads next.
                using (AccountWindow account = new AccountWindow(false, false))
                    account.ShowDialog(owner);
                Load();
                if (!SignedIn) return false;
                if (Ticket.Valid && (Ticket.Tools || FreeTrial.Active))
                {
                    RibbonLook.Changed();
                    return true;
                }
            }
            // A 10-second refresh on the UI thread runs for every signed-in case not settled
            // above.
            string error = Refresh(10000);
            if (Ticket.Valid && (Ticket.Tools || FreeTrial.Active)) return true;
            if (ClockMessage(owner)) return false;
            // When offline, the user gets the connection text and no plans window.
            if (error != null && error.StartsWith("No connection"))
            {
                Forms.MessageBox.Show(owner, error, "Pelvatra",
                    Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning);
                return false;
            }
            // Start's answer: null or a "!"-prefixed text is not an error; any other text is shown
            // as a warning and blocks.
            if (!FreeTrial.Started)
            {
                string started = FreeTrial.Start();
                if (started != null && !started.StartsWith("!"))
                {
                    Forms.MessageBox.Show(owner, started, "Pelvatra",
                        Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning);
                    return false;
                }
                // After the start, a ticket with the tools opens the tool first, then an active
                // trial does.
                if (Ticket.Valid && Ticket.Tools) return true;
                if (FreeTrial.Active)
                {
                    Forms.MessageBox.Show(owner,
                        "Your free Pelvatra trial is ready: 1 facade, 1 floor pattern, 1 B.O.Q PDF and 1 Live Connect session.\n\nEditing, facade text, cornices and every other tool come with a plan.",
                        "Pelvatra", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
                    return true;
                }
                // A "!" text is shown without its first character, as information, before the
                // plans window.
                if (started != null)
                    Forms.MessageBox.Show(owner,
                        started.Substring(1) + "\n\nChoose an Pelvatra plan to keep using the tools.",
                        "Pelvatra", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
            }
            else
            {
                Forms.MessageBox.Show(owner,
                    "Your free Pelvatra trial has been used.\n\nChoose an Pelvatra plan to keep using the design tools.",
                    "Pelvatra", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
            }
            // The plans window is the last resort; afterwards only a ticket granting the tools
            // opens the tool, not the trial.
            using (PlansWindow plans = new PlansWindow(true, false))
                plans.ShowDialog(owner);
            Load();
            return SignedIn && Ticket.Valid && Ticket.Tools;
        }

        // Gate for the AI tools.
        public static bool EnsureAi(Forms.IWin32Window owner)
        {
            Load();
            // Unlike the tool gates, there is no Enforce test; a missing endpoint, the owner, or a
            // key holder without a session all pass.
            if (!Configured) return true;
            if (IsOwner) return true;
            if (!SignedIn && !string.IsNullOrEmpty(License)) return true;
            if (SignedIn)
            {
                if (Ticket.Valid && Ticket.Ai) return true;
                // The refresh runs only when the local ticket lacks AI.
                string error = Refresh(10000);
                if (Ticket.Valid && Ticket.Ai) return true;
                // withoutAi marks a valid ticket that lacks AI; such a customer goes to the plans
                // window even when offline, instead of seeing the connection message.
                bool withoutAi = Ticket.Valid && !Ticket.Ai;
                if (error != null && error.StartsWith("No connection") && !withoutAi)
                {
                    Forms.MessageBox.Show(owner,
                        "The AI tools need an internet connection.\n\n" + error, "Pelvatra");
                    return false;
                }
                if (SignedIn)
                {
                    // Signed-in customers see the AI plans window, and the result is read from the
                    // fields the window updated.
                    using (PlansWindow signedPlans = new PlansWindow(true, true))
                        signedPlans.ShowDialog(owner);
                    return SignedIn && Ticket.Valid && Ticket.Ai;
                }
            }
            // Reached only by a customer with neither a session nor a key.
            using (PlansWindow plans = new PlansWindow(true, true))
                plans.ShowDialog(owner);
            Load();
            return SignedIn && Ticket.Valid && Ticket.Ai;
        }

        // Gate for the paid tools.
        public static bool Ensure(Forms.IWin32Window owner)
        {
            Load();
            if (IsOwner) return true;
            // Same enforcement test as the trial gate.
            if (!(Ticket.Valid ? Ticket.Enforce : Enforce) || !Configured) return true;
            if (SignedIn)
            {
                // Answers without a network call when the ticket already grants the tools.
                if (Ticket.Valid && Ticket.Tools) return true;
                string error = Refresh(10000);
                if (Ticket.Valid && Ticket.Tools) return true;
                if (ClockMessage(owner)) return false;
                if (error != null && error.StartsWith("No connection") && Ticket.Valid && Ticket.Tools)
                    return true;
            }
            else if (string.IsNullOrEmpty(License))
            {
                // With neither a session nor a key, the plans window comes first, and ToolsNow
                // then checks what it produced.
                using (PlansWindow plans = new PlansWindow(true, false))
                    plans.ShowDialog(owner);
                Load();
                return SignedIn && ToolsNow();
            }
            // Expires is compared as yyyy-MM-dd text, where ordinal order equals date order: a key
            // is expired from the day after its expiry date, and the expiry day itself still
            // counts as valid.
            bool expired = !string.IsNullOrEmpty(Expires)
                && string.CompareOrdinal(Expires, DateTime.UtcNow.ToString("yyyy-MM-dd")) < 0;
            if (!string.IsNullOrEmpty(License) && !expired && Ticket.Valid && Ticket.Tools) return true;
            if (!string.IsNullOrEmpty(License))
            {
                // Check is a network call and may replace the ticket; when offline, an unexpired
                // key whose ticket grants the tools still passes.
                string check = Check(License);
                if (check == null && Ticket.Valid && Ticket.Tools) return true;
                if (check != null && check.StartsWith("No connection") && !expired
                    && Ticket.Valid && Ticket.Tools)
                    return true;
            }
            if (SignedIn)
            {
                // A signed-in customer without the tools is offered the plans, with the reason
                // passed to the window.
                using (PlansWindow offer = new PlansWindow(true, false, "This tool comes with a plan."))
                    offer.ShowDialog(owner);
                return ToolsNow();
            }
            // Without a session, the account window offers a sign-in or key entry before a final
            // ToolsNow.
            using (AccountWindow account = new AccountWindow(true, false))
                account.ShowDialog(owner);
            return ToolsNow();
        }

        private static bool ToolsNow()
        {
            Load();
            // Trusts the ticket first, then a 10-second account refresh for a session, then a
            // license check for a key; with neither, it returns false.
            if (Ticket.Valid && Ticket.Tools) return true;
            if (SignedIn)
            {
                Refresh(10000);
                return Ticket.Valid && Ticket.Tools;
            }
            return !string.IsNullOrEmpty(License)
                && Check(License) == null && Ticket.Valid && Ticket.Tools;
        }
    }
}
