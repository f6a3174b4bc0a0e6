using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The free trial's counts (1 facade, 1 floor pattern, 1 B.O.Q PDF, 1 Live Connect
    /// session...), kept by the cloud account: read with /v1/trial/quota, spent with
    /// /v1/trial/use. A plan (or the owner) is never limited. Each use asks the cloud first,
    /// so without an answer a trial tool refuses like for a user offline.
    /// </summary>
    public static class TrialQuota
    {
        // Uses left by kind ("facade", "floor", "boq", "connect", ...): the trial's allowance as
        // its messages state it until the cloud answers; the cloud's count decides every use.
        static volatile Dictionary<string, int> left = new Dictionary<string, int>
            { { "facade", 1 }, { "floor", 1 }, { "boq", 1 }, { "connect", 1 } };
        // The facade types and opening shapes the trial opens (enum names); null until known.
        static volatile HashSet<string> types, shapes;

        /// <summary>True while the tools run on the free trial (no plan, not the owner).</summary>
        public static bool Limited { get { return !PelvatraCloud.MayTools; } }

        public static int Left(string kind)
        {
            int n;
            return kind != null && left.TryGetValue(kind, out n) ? n : 0;
        }

        public static bool TypeOpen(FacadeType t) { var s = types; return s == null || s.Contains(t.ToString()); }
        public static bool ShapeOpen(ShapeType t) { var s = shapes; return s == null || s.Contains(t.ToString()); }

        /// <summary>The trial's Live Connect session: not started yet, or still within its time.</summary>
        public static bool ConnectTimeLeft
        {
            get
            {
                if (!Limited) return true;
                DateTime now = DateTime.UtcNow;
                return Left("connect") > 0 || Ticket.ConnectUntil > now || Ticket.ConnectFree > now;
            }
        }

        /// <summary>Reads the counts in the background; the ribbon repaints when they arrive.</summary>
        public static void SyncAsync()
        {
            ThreadPool.QueueUserWorkItem(_ => { try { Sync(15000); } catch { } });
        }

        /// <summary>Null once the counts are read; else what went wrong.</summary>
        static string Sync(int timeoutMs)
        {
            PelvatraCloud.Load();
            if (!PelvatraCloud.SignedIn) return "Not signed in.";
            Dictionary<string, object> d;
            try
            {
                d = PelvatraCloud.Post("/v1/trial/quota", MiniJson.Obj(
                    "license", PelvatraCloud.Token, "machine", PelvatraCloud.Machine), timeoutMs);
            }
            catch (Exception ex) { return "No connection to Pelvatra Cloud: " + ex.Message; }
            if (!PelvatraCloud.Ok(d)) return MiniJson.Str(d, "error", "The free trial could not be read.");
            Read(d);
            return null;
        }

        static void Read(Dictionary<string, object> d)
        {
            object o;
            var l = d.TryGetValue("left", out o) ? o as Dictionary<string, object> : null;
            if (l != null)
            {
                var m = new Dictionary<string, int>();
                foreach (var kv in l) m[kv.Key] = (int)MiniJson.Num(l, kv.Key, 0);
                left = m;
            }
            if (d.ContainsKey("types")) types = Names(d, "types");
            if (d.ContainsKey("shapes")) shapes = Names(d, "shapes");
            // A session started or ended comes back in a new ticket (its Live Connect times).
            string tk = MiniJson.Str(d, "ticket", "");
            if (tk.Length > 0 && Ticket.Check(tk, PelvatraCloud.Machine))
            {
                PelvatraCloud.TicketRaw = tk;
                PelvatraCloud.SaveAccount();
            }
            RibbonLook.Changed();
        }

        static HashSet<string> Names(Dictionary<string, object> d, string key)
        {
            var set = new HashSet<string>();
            foreach (object x in MiniJson.List(d, key) ?? new List<object>())
                if (x is string) set.Add((string)x);
            return set;
        }

        static string Name(string kind)
        {
            switch (kind)
            {
                case "facade": return "facade";
                case "floor": return "floor pattern";
                case "boq": return "B.O.Q PDF";
                case "connect": return "Live Connect session";
                case "text": return "facade text";
                case "cornice": return "cornice";
                case "edit": return "edit";
            }
            return kind;
        }

        /// <summary>May the trial make one more of this kind? Asks the cloud each time; a plan
        /// passes at once. When it refuses, the plans are offered.</summary>
        public static bool MayCreate(IWin32Window owner, string kind)
        {
            if (!Limited) return true;
            string error = Sync(10000);
            if (error != null)
            {
                MessageBox.Show(owner, "The free trial counts its uses with Pelvatra Cloud.\n\n" + error,
                    PelvatraCloud.Brand, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (Left(kind) > 0 || (kind == "connect" && ConnectTimeLeft)) return true;
            return Offer(owner, "Your free Pelvatra trial has no " + Name(kind) + " left.\n\n" +
                "Choose an Pelvatra plan to keep using this tool.");
        }

        /// <summary>The trial exports its B.O.Q as one PDF; Excel and CSV come with a plan.</summary>
        public static bool MayExportBoq(IWin32Window owner, string kind)
        {
            if (!Limited) return true;
            if (kind != "pdf")
                return Offer(owner, "The free trial exports the B.O.Q as a PDF.\n\n" +
                    "Excel and CSV exports come with an Pelvatra plan.");
            return MayCreate(owner, "boq");
        }

        /// <summary>Counts one use once it is made. Without a connection the count is taken off
        /// here and the cloud's own count wins at the next read.</summary>
        public static void Used1(IWin32Window owner, string kind)
        {
            if (!Limited) return;
            Dictionary<string, object> d = null;
            try
            {
                d = PelvatraCloud.Post("/v1/trial/use", MiniJson.Obj("license", PelvatraCloud.Token,
                    "machine", PelvatraCloud.Machine, "kind", kind), 15000);
            }
            catch (Exception ex) { Log.Write("trial " + kind + ": use not sent: " + ex.Message); }
            if (PelvatraCloud.Ok(d)) Read(d);
            else
            {
                if (d != null) Log.Write("trial " + kind + ": " + MiniJson.Str(d, "error", "?"));
                var m = new Dictionary<string, int>(left);
                m[kind] = Math.Max(0, Left(kind) - 1);
                left = m;
                RibbonLook.Changed();
            }
            if (kind != "connect" && Left(kind) <= 0)
                MessageBox.Show(owner, "That was the free trial's " + Name(kind) + ".\n\n" +
                    "Every Pelvatra tool stays open with a plan.", PelvatraCloud.Brand,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>The trial's Live Connect session is over (the model stays in the other program).</summary>
        public static void ConnectEnded(IWin32Window owner)
        {
            RibbonLook.Changed();
            Offer(owner, "Your free Live Connect session has ended. The model stays in SketchUp / 3ds Max.\n\n" +
                "Choose an Pelvatra plan to keep the live link.");
        }

        // The refusal, with the plans one click away. True when a plan now covers the tools.
        static bool Offer(IWin32Window owner, string text)
        {
            if (MessageBox.Show(owner, text + "\n\nSee the plans now?", PelvatraCloud.Brand,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return false;
            using (var plans = new PlansWindow(true, false))
                plans.ShowDialog(owner);
            return !Limited;
        }
    }
}
