/*
 * Tracks how many "Site from Map" uses the user has left on a cloud service, using a reserve, then
 * commit or release, cycle keyed by an operation id. Begin reserves a use and offers to sell a
 * pack when none remain. Commit consumes the reserved use after the work succeeds, and Release
 * hands it back. Every accepted server answer goes through ReadAnswer, which updates the shared
 * static fields Left, Unlimited, CanBuy and Price that LeftText and the purchase prompt read.
 * Commits that cannot reach the server are kept in a local file, and FlushPending sends them again
 * before the next Refresh or reserve.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace RevitParametricFacade.Core
{
    public static class SiteCredits
    {
        /// <summary>
        /// -1 means the count has not been read yet, and LeftText then returns an empty string.
        /// </summary>
        public static int Left = -1;
        public static bool Unlimited;
        public static bool CanBuy = true;
        public static double Price = 5.0;
        public const int Pack = 5;
        public const string PackPlan = "site:5";
        /// <summary>
        /// Holds pending commit op ids, one per line, under the user's application data folder.
        /// </summary>
        private static string PendingFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelvatra", "site-pending.txt"); }
        }
        /// <summary>
        /// Unlimited is checked before the count, so an unlimited user never sees a number; for
        /// example, Left = 3 gives "3 Site from Map uses left".
        /// </summary>
        public static string LeftText
        {
            get
            {
                if (Unlimited) return "Unlimited uses on this computer";
                if (Left < 0) return "";
                if (Left == 0) return "No Site from Map uses left";
                if (Left == 1) return "1 Site from Map use left";
                return Left + " Site from Map uses left";
            }
        }
        /// <summary>
        /// Keys missing from the answer leave Left, CanBuy and Price as they were. Unlimited is
        /// different: it is reset to false unless the answer holds a boolean true.
        /// </summary>
        private static void ReadAnswer(Dictionary<string, object> d)
        {
            if (d == null) return;
            if (d.ContainsKey("left")) Left = (int)MiniJson.Num(d, "left", Left);
            object u; Unlimited = d.TryGetValue("unlimited", out u) && u is bool && (bool)u;
            object cb; if (d.TryGetValue("can", out cb) && cb is bool) CanBuy = (bool)cb;
            Price = MiniJson.Num(d, "price", Price);
        }
        /// <summary>
        /// The request always carries the license credential and machine. The op key is added only
        /// when op is non-null, so a credits query sends none.
        /// </summary>
        private static Dictionary<string, object> Call(string what, string op, int timeoutMs)
        {
            PelvatraCloud.Load();
            var req = MiniJson.Obj("license", PelvatraCloud.Credential, "machine", PelvatraCloud.Machine);
            if (op != null) req["op"] = op;
            return PelvatraCloud.Post("/v1/site/" + what, req, timeoutMs);
        }
        public static string Refresh()
        {
            // If the owner check throws, the exception is swallowed and the normal server query
            // runs.
            try { if (PelvatraCloud.IsOwner) { Unlimited = true; return null; } } catch { }
            try
            {
                // Pending commits are sent first so the count read next already includes them.
                FlushPending();
                Dictionary<string, object> r = Call("credits", null, 15000);
                if (!PelvatraCloud.Ok(r)) return MiniJson.Str(r, "error", "The Site from Map uses could not be read.");
                ReadAnswer(r);
                return null;
            }
            catch (Exception ex) { return "No connection to Pelvatra Cloud: " + ex.Message; }
        }
        public static bool Begin(IWin32Window owner, out string op)
        {
            // The id is created before any other step, so the caller always receives one, even
            // when false is returned.
            op = Guid.NewGuid().ToString("N");
            // For the owner Unlimited is set, which makes the later Commit and Release return
            // without calling the server.
            try { if (PelvatraCloud.IsOwner) { Unlimited = true; return true; } } catch { }
            // A needPack refusal on the first attempt leads to the purchase offer; on later
            // attempts it leads to a Retry prompt, because payment may arrive late. After three
            // refused attempts the method returns false.
            for (int tries = 0; tries < 3; tries++)
            {
                Dictionary<string, object> r;
                try { FlushPending(); r = Call("reserve", op, 20000); }
                catch (Exception ex)
                {
                    MessageBox.Show(owner, "Site from Map needs an internet connection.\n\n" + ex.Message, PelvatraCloud.Brand + " - Site from Map", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                ReadAnswer(r);
                if (PelvatraCloud.Ok(r))
                {
                    double flag = MiniJson.Num(r, "unlimited", 0);
                    if (flag != 0) Unlimited = true;
                    return true;
                }
                object need;
                // Only a boxed int that is not zero counts as needing a pack; any other refusal
                // shows the server's error and stops.
                bool needPack = r != null && r.TryGetValue("needPack", out need) && need is int && (int)need != 0;
                if (!needPack)
                {
                    MessageBox.Show(owner, MiniJson.Str(r, "error", "Site from Map could not start."), PelvatraCloud.Brand + " - Site from Map", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                if (tries > 0)
                {
                    if (MessageBox.Show(owner, "The payment has not arrived yet.\n\nIf you have just paid, wait a few seconds and click Retry.",
                        PelvatraCloud.Brand + " - Site from Map", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) != DialogResult.Retry)
                        return false;
                }
                else if (!OfferPack(owner)) return false;
            }
            return false;
        }
        public static bool OfferPack(IWin32Window owner)
        {
            // Invariant formatting with "0.##" turns 5.0 into "$5" and 4.5 into "$4.5".
            string price = "$" + Price.ToString("0.##", CultureInfo.InvariantCulture);
            if (!CanBuy)
            {
                MessageBox.Show(owner, "You have used all your Site from Map uses.\n\nMore uses cannot be bought online yet - please contact us.",
                    PelvatraCloud.Brand + " - Site from Map", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (MessageBox.Show(owner, "You have used all your Site from Map uses.\n\nBuy " + Pack + " more uses for " + price + "?\n(one payment, not a subscription)",
                PelvatraCloud.Brand + " - Site from Map", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return false;
            return Buy(owner);
        }
        public static bool Buy(IWin32Window owner)
        {
            string why; bool noPay;
            // An empty url means no checkout page, and why may explain the reason.
            string url = PelvatraCloud.Checkout(PackPlan, false, out why, out noPay);
            if (String.IsNullOrEmpty(url))
            {
                MessageBox.Show(owner, why ?? "The payment page could not be opened.", PelvatraCloud.Brand + " - Site from Map", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // UseShellExecute hands the url to the shell, so it opens in the default browser.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "The payment page could not be opened: " + ex.Message + "\n\n" + url, PelvatraCloud.Brand + " - Site from Map");
                return false;
            }
            // OK only tells Begin to try the reserve again; whether the payment arrived is decided
            // by the server on that retry.
            return MessageBox.Show(owner, "The payment page is open in your browser.\n\nWhen you have paid, click OK: your " + Pack + " new uses are added to your account.",
                PelvatraCloud.Brand + " - Site from Map", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;
        }
        public static void Commit(string op)
        {
            // With no op, or for unlimited users, nothing is sent to the server.
            if (String.IsNullOrEmpty(op) || Unlimited) return;
            try
            {
                Dictionary<string, object> r = Call("commit", op, 20000);
                if (PelvatraCloud.Ok(r)) ReadAnswer(r);
                else Log.Write("site credits: commit refused: " + MiniJson.Str(r, "error", "?"));
            }
            catch (Exception ex)
            {
                // The op is stored so that FlushPending can send it later. Errors while writing
                // the file are ignored, so in that case the commit is lost.
                Log.Write("site credits: commit kept for later: " + ex.Message);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(PendingFile));
                    File.AppendAllText(PendingFile, op + Environment.NewLine);
                }
                catch { }
            }
        }
        public static void Release(string op)
        {
            if (String.IsNullOrEmpty(op) || Unlimited) return;
            // A failed release is only logged.
            try { Dictionary<string, object> r = Call("release", op, 10000); if (PelvatraCloud.Ok(r)) ReadAnswer(r); }
            catch (Exception fail) { Log.Write("site credits: release (the server frees it by itself later): " + fail.Message); }
        }
        /// <summary>
        /// Each stored commit is sent again. An op is kept when the call throws or when the
        /// server's error text starts with "No connection"; any other refusal or success drops it
        /// from the file.
        /// </summary>
        private static void FlushPending()
        {
            string file = PendingFile;
            if (!File.Exists(file)) return;
            List<string> keep = new List<string>();
            foreach (string line in File.ReadAllLines(file))
            {
                string op = line.Trim();
                // Blank lines are skipped.
                if (op.Length == 0) continue;
                try
                {
                    Dictionary<string, object> r = Call("commit", op, 15000);
                    if (!PelvatraCloud.Ok(r) && MiniJson.Str(r, "error", "").StartsWith("No connection")) keep.Add(op);
                }
                catch { keep.Add(op); }
            }
            // The file is deleted when nothing is left and rewritten otherwise. File errors are
            // ignored, so the old contents stay and are tried again next time.
            try { if (keep.Count == 0) File.Delete(file); else File.WriteAllLines(file, keep.ToArray()); }
            catch { }
        }
    }
}
