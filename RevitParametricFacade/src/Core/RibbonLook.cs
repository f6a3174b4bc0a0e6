/*
 * Fades ribbon buttons and swaps their icons according to the account's plan, AI access, ownership
 * and free-trial state. Register records each ribbon item with its kind and icon resource names,
 * and Changed marks the state dirty. Apply then works out a faded flag per button from a snapshot
 * of the list, updates the Account label and sets new images only where the flag differs from the
 * one last applied. Images come from embedded PNG resources, are optionally greyed, turned into
 * WPF bitmaps through reflection and cached per resource and look. The button list and image cache
 * are locked because Register and Apply may run on different threads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace RevitParametricFacade.Core
{
    // Fades the ribbon buttons that the plan or the trial in use does not cover.
    public static class RibbonLook
    {
        /// <summary>
        /// Written by Register and read by Apply; every access is under a lock on the list itself.
        /// </summary>
        static readonly List<Btn> buttons = new List<Btn>();
        /// <summary>
        /// Volatile so a write from Changed or Register is seen by Apply; it starts true so the
        /// first Apply does a full pass.
        /// </summary>
        static volatile bool dirty = true;
        /// <summary>
        /// Holds finished WPF image objects keyed by resource name plus look suffixes; guarded by
        /// its own lock.
        /// </summary>
        static readonly Dictionary<string, object> cache = new Dictionary<string, object>();
        sealed class Btn
        {
            public object Item;
            public string Name;
            public string Large, Small;
            public Kind Kind;
            public int Faded = -1;   // what the picture is now, so none is remade every tick
        }
        enum Kind { Free, Trial, Plan, Ai, Soon }

        // What a button is, the one rule for what gets faded.
        static Kind KindOf(string name)
        {
            switch (name)
            {
                case "Pelvatra_Older":
                case "Pelvatra_Diagram":
                    return Kind.Soon;
                case "Pelvatra_Plan3D":
                case "Pelvatra_AIChat":
                case "Pelvatra_Render":
                case "Pelvatra_Image3D":
                    return Kind.Ai;
                case "Pelvatra_Generate":
                case "Pelvatra_Floor":
                case "Pelvatra_Text":
                case "Pelvatra_Cornices":
                case "Pelvatra_Edit":
                case "Pelvatra_BOQ":
                case "Pelvatra_ConnectStart":
                case "Pelvatra_ConnectStop":
                case "Pelvatra_ConnectPush":
                case "Pelvatra_ConnectSync":
                case "Pelvatra_ConnectReceive":
                    return Kind.Trial;
                case "Pelvatra_Account":
                    return Kind.Free;
            }
            // Any other name with the prefix is a paid tool, anything else (including null, which
            // matches no case) is free.
            return name != null && name.StartsWith("Pelvatra_") ? Kind.Plan : Kind.Free;
        }
        // The trial count a button spends.
        static string QuotaOf(string name)
        {
            // The four Connect buttons share one count; Connect Stop has no case and so spends
            // none.
            switch (name)
            {
                case "Pelvatra_Generate": return "facade";
                case "Pelvatra_Floor": return "floor";
                case "Pelvatra_Text": return "text";
                case "Pelvatra_Cornices": return "cornice";
                case "Pelvatra_Edit": return "edit";
                case "Pelvatra_BOQ": return "boq";
                case "Pelvatra_ConnectStart":
                case "Pelvatra_ConnectPush":
                case "Pelvatra_ConnectSync":
                case "Pelvatra_ConnectReceive": return "connect";
            }
            return null;
        }
        // A tool locks while its one count is spent.
        static bool TrialToolLocked(string name)
        {
            try
            {
                // Without a limited quota no tool is ever locked here.
                if (!UI.TrialQuota.Limited) return false;
                // The flag is set before the call, so the sync is started once per session even if
                // it throws; its return is discarded and this check uses the counts held now.
                if (!syncedOnce) { syncedOnce = true; UI.TrialQuota.SyncAsync(); }
                string k = QuotaOf(name);
                // Connect stays open while it still has time left.
                if (k == "connect") return UI.TrialQuota.Left(k) <= 0 &&
                                            !UI.TrialQuota.ConnectTimeLeft;
                // A name with no count (null key) never locks.
                return k != null && UI.TrialQuota.Left(k) <= 0;
            }
            catch { return false; }
        }
        static bool syncedOnce;

        public static void Register(object item, string icon)
        {
            if (item == null || string.IsNullOrEmpty(icon)) return;
            string name = null;
            try
            {
                // The name is read by reflection; if there is no such property or reading fails,
                // name stays null and KindOf makes the button Free.
                PropertyInfo p = item.GetType().GetProperty("Name");
                if (p != null) name = p.GetValue(item, null) as string;
            }
            catch { }
            // For icon "X" the resources are the prefix plus "X32.png" and "X16.png".
            lock (buttons) buttons.Add(new Btn
            {
                Item = item, Name = name,
                Large = "Pelvatra." + icon + "32.png", Small = "Pelvatra." + icon + "16.png",
                Kind = KindOf(name)
            });
            // A new button has Faded -1, which matches neither 0 nor 1, so the next full pass
            // always sets its images.
            dirty = true;
        }
        public static void Changed() { dirty = true; }

        // The Account button shows the days left of the trial. When nothing else has
        // changed, the days are read at most once a minute.
        static int trialShown = -1;
        /// <summary>
        /// int.MinValue means the days have not been read yet.
        /// </summary>
        static int lastTrialCheck = int.MinValue;
        static int TrialDaysNow()
        {
            // Zero when the trial is not counting or reading fails, which makes the Account label
            // fall back to its plain text.
            try { return FreeTrial.Counting ? FreeTrial.DaysLeft : 0; }
            catch { return 0; }
        }

        public static void Apply()
        {
            if (!dirty)
            {
                int tick = Environment.TickCount;            // wraps and that is fine
                // Int subtraction wraps too, so the gap stays right across a wrap: from
                // int.MaxValue - 10 to int.MinValue + 20 it comes to 31.
                if (lastTrialCheck != int.MinValue && tick - lastTrialCheck < 60000) return;
                lastTrialCheck = tick;
                // Only a changed day count turns a quiet tick into a full pass.
                if (TrialDaysNow() == trialShown) return;
            }
            // Cleared before the work, so a Changed call during the pass still triggers another
            // one.
            dirty = false;
            try
            {
                PelvatraCloud.Load();
                bool owner = false; try { owner = PelvatraCloud.IsOwner; } catch { }
                // A valid Ticket decides on its own; only without one does the cloud sign-in and
                // plan count.
                bool pay = owner ||
                    (Ticket.Valid ? Ticket.Tools : (PelvatraCloud.SignedIn && PelvatraCloud.HasTools));
                bool ai = owner ||
                    (Ticket.Valid ? Ticket.Ai : (PelvatraCloud.SignedIn && PelvatraCloud.HasAi));
                // Only an account without tools whose trial has started and ended reads as unused.
                bool unused = !pay && Ticket.Valid && FreeTrial.Started && !FreeTrial.Active;
                List<Btn> snapshot;
                // The lock is held only for the copy, so Register can add buttons while the images
                // are being set.
                lock (buttons) snapshot = new List<Btn>(buttons);
                foreach (Btn b in snapshot)
                {
                    bool faded;
                    switch (b.Kind)
                    {
                        case Kind.Plan: faded = !pay; break;
                        case Kind.Ai: faded = !ai; break;
                        // A trial tool fades once the trial is over or its count is spent;
                        // Connect Stop never does.
                        case Kind.Trial:
                            // && binds tighter than ||, so the test is unused, or a valid ticket
                            // with the trial not active, or a spent count.
                            faded = b.Name != "Pelvatra_ConnectStop" && !pay && !owner &&
                                    (unused || Ticket.Valid && !FreeTrial.Active ||
                                     TrialToolLocked(b.Name));
                            break;
                        case Kind.Soon: faded = !owner; break;
                        default: faded = false; break;
                    }
                    // The label is checked on every full pass, before the image check, so it can
                    // change while the picture stays.
                    if (b.Name == "Pelvatra_Account") AccountLabel(b);
                    int want = faded ? 1 : 0;
                    // Unchanged buttons are skipped, so images are only rebuilt when the look
                    // flips.
                    if (b.Faded == want) continue;
                    // The padlock flag is false for Soon buttons and only changes the cache key of
                    // a faded image.
                    Set(b.Item, "LargeImage", Image(b.Large, faded, b.Kind != Kind.Soon));
                    Set(b.Item, "Image", Image(b.Small, faded, b.Kind != Kind.Soon));
                    b.Faded = want;
                }
            }
            catch (Exception ex) { try { Log.Write("ribbon look: " + ex.Message); } catch { } }
        }

        static void AccountLabel(Btn b)
        {
            int days = TrialDaysNow();
            // Reading here also restarts the one-minute wait in Apply.
            lastTrialCheck = Environment.TickCount;   // just read it, however old the clock was
            if (days == trialShown) return;
            trialShown = days;
            if (days > 0)
            {
                // For 5 days this gives "5 Days" and "Remaining" on two lines; 1 gives "1 Day".
                Set(b.Item, "ItemText", (days == 1 ? "1 Day" : days + " Days") + "\nRemaining");
                Set(b.Item, "ToolTip", "Your Pelvatra free trial: " +
                    FreeTrial.CountdownText.ToLowerInvariant() + " (it ends on " +
                    FreeTrial.EndsText + "). Click for your account and the plans.");
            }
            else
            {
                Set(b.Item, "ItemText", UI.Loc.T("Account"));
                Set(b.Item, "ToolTip", UI.Loc.T(
                    "Your plan, AI credits, computers and subscription."));
            }
        }

        // Sets a property by name, if the item has one that can be written.
        static void Set(object target, string prop, object value)
        {
            // A null value, such as an image that failed to load, leaves the property as it was.
            if (value == null) return;
            try
            {
                PropertyInfo p = target.GetType().GetProperty(prop);
                // Missing or read-only properties and any exception are ignored.
                if (p != null && p.CanWrite) p.SetValue(target, value, null);
            }
            catch { }
        }

        // Faded is greyed and thinned to about a third of its opacity.
        static object Image(string resource, bool faded, bool padlock)
        {
            // For "a32.png" the keys are "a32.png" plain, "a32.png|f" faded, and "a32.png|f|l"
            // faded with padlock.
            string key = resource + (faded ? "|f" : "") + (faded && padlock ? "|l" : "");
            lock (cache) { object hit; if (cache.TryGetValue(key, out hit)) return hit; }
            object img = null;
            try
            {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                // A missing resource returns null and is not cached, so it is looked up again next
                // time.
                if (s == null) return null;
                MemoryStream ms = new MemoryStream();
                // An unfaded icon is passed on as its original PNG bytes.
                if (!faded) s.CopyTo(ms);
                else using (s) using (Bitmap src = new Bitmap(s))
                {
                    using (Bitmap b = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb))
                    {
                        // Keeps the brightness of a pixel and a third of its opacity,
                        // drops its colour.
                        for (int y = 0; y < src.Height; y++)
                            for (int x = 0; x < src.Width; x++)
                            {
                                Color p = src.GetPixel(x, y);
                                // Standard luma weights: pure red (255, 0, 0) becomes grey 76.
                                int v = (int)Math.Round(0.299 * p.R + 0.587 * p.G + 0.114 * p.B);
                                // 0.36 keeps about a third: alpha 255 becomes 92, alpha 128
                                // becomes 46.
                                b.SetPixel(x, y, Color.FromArgb((int)Math.Round(p.A * 0.36), v, v, v));
                            }
                        b.Save(ms, ImageFormat.Png);
                    }
                }
                // Rewound so the decoder reads from the start of the bytes just written.
                ms.Position = 0;
                img = Wpf(ms);
            }
            catch (Exception ex) { try { Log.Write("ribbon icon " + resource + ": " + ex.Message); } catch { } }
            // Only a successful image is cached; failures are retried on the next call.
            if (img != null) lock (cache) cache[key] = img;
            return img;
        }

        // A padlock drawn into the corner of an icon, on a white halo.
        static void DrawLock(Bitmap b)
        {
            try
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // A 32-pixel icon gets a 15-pixel badge, a 16-pixel icon a 9-pixel one.
                    float s = b.Width >= 24 ? 15f : 9f;   // sits over the icon's own edge
                    // The badge box sits in the bottom-right corner.
                    float ox = b.Width - s, oy = b.Height - s;
                    // The body is 62% of the badge wide and half of it high, centred across it.
                    float w = s * 0.62f, h = s * 0.5f, bx = ox + (s - w) / 2;
                    float by = oy + s - h - 0.5f, sw = w * 0.62f, sx = ox + (s - sw) / 2;
                    // The shackle starts half a pixel below the badge top; r spans down past the
                    // body top by half the shackle width.
                    float sy = oy + 0.5f, r = by - sy + sw * 0.5f;
                    using (SolidBrush halo = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
                        g.FillEllipse(halo, ox - 1, oy - 1, s + 1, s + 1);
                    using (Pen line = new Pen(Color.FromArgb(255, 150, 112, 48),
                                              s >= 12 ? 1.8f : 1.2f))
                    {
                        // Sweeping 180 degrees from 180 draws the upper half of the ellipse, the
                        // shackle's bow.
                        g.DrawArc(line, sx, sy, sw, r, 180, 180);
                        // The two legs run from the middle of the bow down to the body.
                        g.DrawLine(line, sx, sy + r / 2, sx, by);
                        g.DrawLine(line, sx + sw, sy + r / 2, sx + sw, by);
                    }
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(255, 200, 161, 90)))
                        g.FillRectangle(fill, bx, by, w, h);
                }
            }
            catch { }
        }

        // PresentationCore is not referenced, so it is found among the loaded assemblies.
        static object Wpf(Stream ms)
        {
            Assembly pc = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "PresentationCore") { pc = a; break; }
            // Without PresentationCore loaded the result is null and Image caches nothing.
            if (pc == null) return null;
            Type bf = pc.GetType("System.Windows.Media.Imaging.BitmapFrame");
            Type opt = pc.GetType("System.Windows.Media.Imaging.BitmapCreateOptions");
            Type cache = pc.GetType("System.Windows.Media.Imaging.BitmapCacheOption");
            // BitmapCacheOption.OnLoad reads the whole stream when the frame is created, so the
            // frame does not keep reading from the stream afterwards.
            return bf.GetMethod("Create", new Type[] { typeof(Stream), opt, cache })
                     .Invoke(null, new object[] { ms, Enum.Parse(opt, "None"),
                                                  Enum.Parse(cache, "OnLoad") });
        }
    }
}
