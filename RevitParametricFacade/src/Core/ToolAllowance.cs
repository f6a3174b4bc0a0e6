using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// How a tool counts its uses against the plan. The same three answers - nothing
    /// left, a few left, unlimited - and the same Buy window whatever the tool does.
    /// </summary>
    public class ToolAllowance
    {
        /// <summary>
        /// Offline uses allowed per month before the machine has to be online again.
        /// </summary>
        public const int OfflineGrace = 3;

        /// <summary>
        /// The tool's key in the server paths and the local files.
        /// </summary>
        private readonly string kind;

        /// <summary>
        /// Lower-case names for the messages: what one use is.
        /// </summary>
        private readonly string one;

        /// <summary>
        /// Lower-case plural of a use, for the messages.
        /// </summary>
        private readonly string many;

        /// <summary>
        /// The product name - the window titles.
        /// </summary>
        private readonly string tool;

        /// <summary>
        /// One plan up - what a big plan buys - for the offer window.
        /// </summary>
        private readonly string bigger;

        public static readonly ToolAllowance Mass = new ToolAllowance(
            "mass", "mass", "masses", "Mass", "Pro makes 30 masses a month, Studio has no limit.");

        public static readonly ToolAllowance Canopy = new ToolAllowance(
            "canopy", "canopy", "canopies", "Canopies", "Pro makes 50 canopies a month, Studio has no limit.");

        private static ToolAllowance concept;

        /// <summary>
        /// Created on first read; every later read returns that same instance.
        /// </summary>
        public static ToolAllowance Concept
        {
            get
            {
                if (concept == null)
                {
                    concept = new ToolAllowance(
                        "concept", "concept study", "concept studies", "Concept Morphology",
                        "Pro makes 30 concept studies a month, Studio has no limit.");
                }
                return concept;
            }
        }

        private ToolAllowance(string kind, string one, string many, string tool, string bigger)
        {
            this.kind = kind;
            this.one = one;
            this.many = many;
            this.tool = tool;
            this.bigger = bigger;
        }

        /// <summary>
        /// How many the plan still buys this month.
        /// </summary>
        public int Left = -1;

        /// <summary>
        /// What the plan makes a month.
        /// </summary>
        public int Monthly = -1;

        public bool Unlimited;

        /// <summary>
        /// Whether a pack of more uses can be bought.
        /// </summary>
        public bool CanBuy;

        /// <summary>
        /// How many uses one pack adds.
        /// </summary>
        public int Pack = 20;

        /// <summary>
        /// Dollars for one pack.
        /// </summary>
        public double Price = 10;

        /// <summary>
        /// The pack the Store sells for this tool.
        /// </summary>
        private string PackPlan { get { return kind + ":" + Pack.ToString(); } }

        /// <summary>
        /// The title of every window this class opens - the tool's name, not the brand.
        /// </summary>
        private string Title { get { return "Pelvatra - " + tool; } }

        /// <summary>
        /// Shared by every tool; the file names keep them apart.
        /// </summary>
        private static string Dir
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelvatra"); }
        }

        /// <summary>
        /// The outcomes not yet sent - mass-pending.txt, canopy-pending.txt.
        /// </summary>
        private string PendingFile { get { return System.IO.Path.Combine(Dir, kind + "-pending.txt"); } }

        /// <summary>
        /// This month's offline uses - mass-offline.txt, canopy-offline.txt.
        /// </summary>
        private string OfflineFile { get { return System.IO.Path.Combine(Dir, kind + "-offline.txt"); } }

        /// <summary>
        /// The owner's own uses are never counted.
        /// </summary>
        private static bool Owner
        {
            // If the owner check throws, the user counts as a normal user and uses are counted.
            get { try { return PelvatraCloud.IsOwner; } catch { return false; } }
        }

        /// <summary>
        /// How many are left this month - empty when nothing should be said.
        /// </summary>
        public string LeftText
        {
            get
            {
                // -1 means no answer has been read yet, so nothing is shown.
                if (Unlimited || Left < 0)
                {
                    return "";
                }
                // A count above the monthly amount (bought packs) drops the "OF" form. With
                // Monthly 30: Left 12 gives "12 OF 30 MASSES LEFT THIS MONTH"; Left 45 gives "45
                // MASSES LEFT".
                if (Monthly > 0 && Left <= Monthly)
                {
                    return Left + " OF " + Monthly + " " + many.ToUpperInvariant() + " LEFT THIS MONTH";
                }
                return Left == 1 ? "1 " + one.ToUpperInvariant() + " LEFT" : Left + " " + many.ToUpperInvariant() + " LEFT";
            }
        }

        private void ReadAnswer(System.Collections.Generic.Dictionary<string, object> d)
        {
            if (d == null)
            {
                return;
            }
            // Left and Monthly keep their previous values when the answer leaves them out.
            if (d.ContainsKey("left"))
            {
                Left = (int)MiniJson.Num(d, "left", Left);
            }
            if (d.ContainsKey("monthly"))
            {
                Monthly = (int)MiniJson.Num(d, "monthly", Monthly);
            }
            object v;
            // unlimited and can fall back to false whenever they are missing or not booleans.
            Unlimited = d.TryGetValue("unlimited", out v) && v is bool && (bool)v;
            CanBuy = d.TryGetValue("can", out v) && v is bool && (bool)v;
            // Price and Pack are passed their current values as the fallback.
            Price = MiniJson.Num(d, "price", Price);
            Pack = (int)MiniJson.Num(d, "pack", Pack);
        }

        private System.Collections.Generic.Dictionary<string, object> Call(string what, string op, int timeoutMs)
        {
            PelvatraCloud.Load();
            var d = MiniJson.Obj("license", PelvatraCloud.Credential, "machine", PelvatraCloud.Machine);
            if (op != null)
            {
                d["op"] = op;
            }
            return PelvatraCloud.Post("/v1/" + kind + "/" + what, d, timeoutMs);
        }

        /// <summary>
        /// Asks how many uses the plan still buys this month. Null is the answer;
        /// anything else is what went wrong.
        /// </summary>
        public string Refresh(int timeoutMs = 15000)
        {
            if (Owner)
            {
                Unlimited = true;
                return null;
            }
            try
            {
                // Queued commits go out first, so the count read next includes the ones the server
                // accepts.
                FlushPending();
                var d = Call("credits", null, timeoutMs);
                if (!PelvatraCloud.Ok(d))
                {
                    return MiniJson.Str(d, "error", "The " + many + " left could not be read.");
                }
                ReadAnswer(d);
                return null;
            }
            catch (Exception e)
            {
                return "No connection to Pelvatra Cloud: " + e.Message;
            }
        }

        /// <summary>
        /// Called before the tool builds. True when it may go on; op (if any) is what
        /// the outcome will count against. When it refuses, the offer is already shown.
        /// </summary>
        public bool Begin(IWin32Window owner, out string op)
        {
            op = null;
            if (Owner)
            {
                Unlimited = true;
                return true;
            }
            var opId = Guid.NewGuid().ToString("N");
            // The same opId is sent on every attempt, so a reserve made after paying goes out
            // under the id the first attempt used. At most three attempts are made; falling out of
            // the loop means the tool does not run.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                System.Collections.Generic.Dictionary<string, object> d;
                try
                {
                    FlushPending();
                    d = Call("reserve", opId, 12000);
                }
                catch (Exception e)
                {
                    if (OfflineUse())
                    {
                        Log.Write(kind + " credits: offline use (" + e.Message + ")");
                        // The "off" prefix marks a use counted only on this machine. Commit strips
                        // it and sends the bare id; Release gives the local count back without
                        // calling the server.
                        op = "off" + opId;
                        return true;
                    }
                    MessageBox.Show(owner,
                        "The " + tool + " tool needs an internet connection to count your " + many + ".\n\n" + e.Message,
                        Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                ReadAnswer(d);
                if (PelvatraCloud.Ok(d))
                {
                    // An unlimited plan gives no op, so Commit and Release do nothing for it.
                    op = Unlimited ? null : opId;
                    return true;
                }
                object np;
                // needPack is read only when the answer holds a boxed int there. Zero means buying
                // would not help, so the server's error is shown and nothing is offered.
                var need = d != null && d.TryGetValue("needPack", out np) && np is int ? (int)np : 0;
                if (need == 0)
                {
                    MessageBox.Show(owner, MiniJson.Str(d, "error", "The " + one + " could not be started."),
                        Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // Only the first refusal shows the offer. A refusal after that means a purchase
                // was just made, so the user is asked to retry instead of being offered it again.
                if (attempt > 0)
                {
                    if (MessageBox.Show(owner,
                            "The payment has not arrived yet.\n\n" +
                            "If you have just paid, wait a few seconds and click Retry.",
                            Title,
                            MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) == DialogResult.Retry)
                    {
                        continue;
                    }
                    return false;
                }
                // A true Offer goes round the loop and reserves again; it does not start the tool
                // by itself.
                if (!Offer(owner))
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts the use. Called once the tool has built; the account catches up
        /// later if there is no connection right now.
        /// </summary>
        public void Commit(string op)
        {
            if (string.IsNullOrEmpty(op))
            {
                return;
            }
            // An offline use is committed under its bare id, the same id a queued commit is stored
            // under.
            var send = op.StartsWith("off") ? op.Substring(3) : op;
            try
            {
                var d = Call("commit", send, 15000);
                if (PelvatraCloud.Ok(d))
                {
                    ReadAnswer(d);
                }
                else
                {
                    Log.Write(kind + " credits: commit refused: " + MiniJson.Str(d, "error", "?"));
                }
            }
            catch (Exception e)
            {
                Log.Write(kind + " credits: commit kept for later: " + e.Message);
                try
                {
                    System.IO.Directory.CreateDirectory(Dir);
                    // Queued without the "off" prefix. FlushPending sends it before the next
                    // Refresh or reserve. A failed write is ignored, and the use is then not
                    // counted.
                    System.IO.File.AppendAllText(PendingFile, send + Environment.NewLine);
                }
                catch { }
            }
        }

        /// <summary>
        /// Called when the tool fails before it built - the use is given back.
        /// </summary>
        public void Release(string op)
        {
            if (string.IsNullOrEmpty(op))
            {
                return;
            }
            if (op.StartsWith("off"))
            {
                OfflineGiveBack();
                return;
            }
            try
            {
                var d = Call("release", op, 8000);
                if (PelvatraCloud.Ok(d))
                {
                    ReadAnswer(d);
                }
            }
            catch (Exception e)
            {
                Log.Write(kind + " credits: release (the server frees it by itself later): " + e.Message);
            }
        }

        /// <summary>
        /// Sends the outcomes a past run could not send.
        /// </summary>
        private void FlushPending()
        {
            var file = PendingFile;
            if (!System.IO.File.Exists(file))
            {
                return;
            }
            var kept = new System.Collections.Generic.List<string>();
            foreach (var raw in System.IO.File.ReadAllLines(file))
            {
                var id = raw.Trim();
                if (id.Length == 0)
                {
                    continue;
                }
                try
                {
                    var d = Call("commit", id, 12000);
                    // Only a "No connection" error or an exception keeps an id. Any other refusal
                    // drops it, so a rejected commit is never retried.
                    if (!PelvatraCloud.Ok(d) && MiniJson.Str(d, "error", "").StartsWith("No connection"))
                    {
                        kept.Add(id);
                    }
                }
                catch
                {
                    kept.Add(id);
                }
            }
            try
            {
                // If the write fails, the old file stays and every id in it is sent again on the
                // next flush.
                if (kept.Count == 0)
                {
                    System.IO.File.Delete(file);
                }
                else
                {
                    System.IO.File.WriteAllLines(file, kept.ToArray());
                }
            }
            catch { }
        }

        private bool OfflineUse()
        {
            try
            {
                // The month is taken in UTC, so the grace resets at the start of a UTC month, not
                // a local one.
                var now = System.DateTime.UtcNow.ToString("yyyy-MM");
                var used = 0;
                if (System.IO.File.Exists(OfflineFile))
                {
                    var parts = System.IO.File.ReadAllText(OfflineFile).Trim().Split(' ');
                    // The file holds "<month> <count>". A count from another month, or a file that
                    // cannot be parsed, starts again at 0. With OfflineGrace 3, the fourth offline
                    // use in one month is refused.
                    if (parts.Length == 2 && parts[0] == now)
                    {
                        int.TryParse(parts[1], out used);
                    }
                }
                if (used >= OfflineGrace)
                {
                    return false;
                }
                System.IO.Directory.CreateDirectory(Dir);
                System.IO.File.WriteAllText(OfflineFile, now + " " + (used + 1));
                return true;
            }
            catch
            {
                // Any file error refuses the offline use, so the tool then asks for a connection.
                return false;
            }
        }

        private void OfflineGiveBack()
        {
            try
            {
                var now = System.DateTime.UtcNow.ToString("yyyy-MM");
                if (System.IO.File.Exists(OfflineFile))
                {
                    var parts = System.IO.File.ReadAllText(OfflineFile).Trim().Split(' ');
                    int used;
                    // It is only given back within the same month and while the count is above 0.
                    // After the month has changed, nothing is taken off the new count.
                    if (parts.Length == 2 && parts[0] == now && int.TryParse(parts[1], out used) && used > 0)
                    {
                        System.IO.File.WriteAllText(OfflineFile, now + " " + (used - 1));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The offer, in the product's own dark-gold window: a pack of more uses or
        /// the plans. True when the tool may go on.
        /// </summary>
        public bool Offer(IWin32Window owner)
        {
            // "0.##" drops trailing zeros: 10 shows as "$10", 9.5 as "$9.5".
            var p = "$" + Price.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            var head = (Monthly > 0 ? "You've made your " + Monthly + " " + many + " this month" : "No " + many + " left");
            var body = (CanBuy ? "Add " + Pack + " more " + many + " for " + p + " - one payment, they never expire.\n\n" : "") +
                       "Or move to a bigger plan: " + bigger + "\n\nYour " + many + " renew on the 1st of every month.";
            // Without a pack to buy there is no gold button, and "See plans" becomes the primary
            // one.
            var actions = Ask(owner, head, body, CanBuy ? "+" + Pack + " " + many + " · " + p : null, "See plans");
            if (actions == 1)
            {
                return Buy(owner);
            }
            if (actions == 2)
            {
                try
                {
                    using (var win = new PlansWindow(false, false))
                    {
                        win.ShowDialog(owner);
                    }
                }
                catch (Exception e)
                {
                    Log.Write(kind + " plans: " + e.Message);
                }
                // A failed refresh is ignored, so the decision then rests on the Left and
                // Unlimited read before.
                Refresh(10000);
                return Left > 0 || Unlimited;
            }
            return false;
        }

        /// <summary>
        /// Opens the checkout page and asks for OK once it is paid.
        /// </summary>
        public bool Buy(IWin32Window owner)
        {
            string detail;
            bool needsAccount;
            var url = PelvatraCloud.Checkout(PackPlan, false, out detail, out needsAccount);
            if (string.IsNullOrEmpty(url))
            {
                MessageBox.Show(owner, detail ?? "The payment page could not be opened.", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                MessageBox.Show(owner, "The payment page could not be opened: " + e.Message + "\n\n" + url, Title);
                return false;
            }
            // OK only records that the user says they paid. Begin confirms it by reserving again.
            return MessageBox.Show(owner,
                "The payment page is open in your browser.\n\n" +
                "When you have paid, click OK: your " + Pack + " new " + many + " are added to your account.",
                Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;
        }

        /// <summary>
        /// Shows the offer window. 1 is the gold button, 2 the second, 0 Not now.
        /// </summary>
        private int Ask(IWin32Window owner, string head, string body, string gold, string second)
        {
            // The same dark-gold window the plan pickers use, so an offer reads as what
            // it is: the product asking, not a Windows default popup.
            var bg = Color.FromArgb(250, 249, 245);
            var ink = Color.FromArgb(24, 24, 22);
            var muted = Color.FromArgb(110, 106, 98);
            var goldC = Color.FromArgb(184, 151, 95);
            var result = 0;
            using (var f = new Form())
            {
                f.Text = "Pelvatra";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = f.MaximizeBox = false;
                f.ShowIcon = false;
                f.ShowInTaskbar = false;
                f.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                f.BackColor = bg;
                f.Font = new Font("Segoe UI", 9.5f);
                // Scaling is switched off because the Load handler sizes everything from the DPI
                // itself.
                f.AutoScaleMode = AutoScaleMode.None;
                var pill = new Label { Text = "PELVATRA  ·  " + tool.ToUpperInvariant(), ForeColor = goldC, Font = new Font("Segoe UI Semibold", 8f), AutoSize = true, UseMnemonic = false };
                var h = new Label { Text = head, ForeColor = ink, Font = new Font("Segoe UI Semibold", 14f), AutoSize = false, UseMnemonic = false };
                var b = new Label { Text = body, ForeColor = muted, AutoSize = false, UseMnemonic = false };
                // Every button is added to the form as it is created, so the layout
                // below can read its size.
                var buttons = new System.Collections.Generic.List<Button>();
                Func<string, bool, int, Button> g = (t, primary, val) =>
                {
                    var x = new Button
                    {
                        Text = t,
                        FlatStyle = FlatStyle.Flat,
                        BackColor = primary ? goldC : bg,
                        ForeColor = primary ? Color.White : ink,
                        Font = new Font("Segoe UI Semibold", 9.5f),
                        Cursor = Cursors.Hand
                    };
                    x.FlatAppearance.BorderSize = primary ? 0 : 1;
                    x.FlatAppearance.BorderColor = Color.FromArgb(226, 223, 214);
                    // Closing with Esc or the window's X never runs this, so result stays 0, the
                    // same as Not now.
                    x.Click += delegate { result = val; f.DialogResult = DialogResult.OK; f.Close(); };
                    buttons.Add(x);
                    f.Controls.Add(x);
                    return x;
                };
                f.Controls.Add(pill);
                f.Controls.Add(h);
                f.Controls.Add(b);

                var bGold = gold != null ? g(gold, true, 1) : null;
                // The second button takes the primary colour only when there is no gold one.
                var bSecond = g(second, bGold == null, 2);
                var bNo = g("Not now", false, 0);
                f.CancelButton = bNo;
                // Enter picks the primary button, whichever one that is.
                f.AcceptButton = (IButtonControl)(bGold ?? bSecond);
                try { RevitParametricFacade.UI.Theme.Hook(f); } catch { }
                // Every size is computed from the screen's DPI, and the buttons are laid
                // out right-to-left so they end at the right margin.
                f.Load += delegate
                {
                    try
                    {
                        float dpiScale = 1f;
                        // The scale is never below 1. At 144 DPI it is 1.5, which gives a
                        // 750-pixel window with 42-pixel margins.
                        try { using (var gr = f.CreateGraphics()) { dpiScale = Math.Max(1f, gr.DpiX / 96f); } } catch { }
                        int w = (int)(500f * dpiScale), pad = (int)(28f * dpiScale), textW = w - pad * 2;
                        pill.Location = new Point(pad, (int)(22f * dpiScale));
                        // NoPrefix matches UseMnemonic false, so an "&" in the text is measured as
                        // shown.
                        var hSz = TextRenderer.MeasureText(h.Text, h.Font, new Size(textW, 10000), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                        h.SetBounds(pad - 2, pill.Bottom + (int)(6f * dpiScale), textW + 4, hSz.Height + 4);
                        var bSz = TextRenderer.MeasureText(b.Text, b.Font, new Size(textW, 10000), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                        b.SetBounds(pad, h.Bottom + (int)(10f * dpiScale), textW + 4, bSz.Height + 6);
                        int btnH = (int)(36f * dpiScale), btnY = b.Bottom + (int)(22f * dpiScale);
                        int right = w - pad;
                        // The gold button is placed first, at the right margin, and Not now ends
                        // up leftmost.
                        foreach (var bt in new[] { bGold, bSecond, bNo })
                        {
                            if (bt == null) continue;
                            // Each button is at least 96 scaled pixels wide, or as wide as its
                            // text plus 28.
                            int bw = Math.Max((int)(96f * dpiScale), TextRenderer.MeasureText(bt.Text, bt.Font).Width + (int)(28f * dpiScale));
                            right -= bw;
                            bt.SetBounds(right, btnY, bw, btnH);
                            right -= (int)(10f * dpiScale);
                        }
                        // The height follows the measured text, so a long body makes the window
                        // taller rather than clipping it.
                        f.ClientSize = new Size(w, btnY + btnH + (int)(24f * dpiScale));
                    }
                    catch (Exception le) { Log.Write(kind + " offer layout: " + le.Message); }
                };
                try { f.ShowDialog(owner); } catch (Exception e) { Log.Write(kind + " offer window: " + e.Message); }
            }
            return result;
        }
    }
}
