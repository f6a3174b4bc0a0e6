/*
 * Shows the plans on offer as cards and lets the user buy one. The constructor lays out the fixed
 * controls. Once the form is shown, a thread-pool job fetches the plan list and posts it back to
 * the UI thread. There Fill builds one card per plan, with the founder offer first while it can
 * still be bought. Each buy button runs Checkout, which asks for sign-in if needed, opens the
 * payment page and waits for the user to confirm. It then refreshes the account and closes the
 * dialog with OK only when the ticket now covers what ai asks for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The plans the cloud offers (and the Founder deal while it lasts), each bought through its
    /// checkout page; the plans page (BuyUrl) when there is one. It closes with OK once a payment
    /// covers what was asked for (the AI tools when ai is set, the design tools otherwise).
    /// forTool: opened by a gate, so the plans that cover it are marked. note replaces the headline.
    /// </summary>
    public class PlansWindow : Form
    {
        /// <summary>
        /// The palette shared by the headings, the shaded cards and the gold buy buttons.
        /// </summary>
        static readonly Color Bg = Color.FromArgb(250, 249, 245), Ink = Color.FromArgb(24, 24, 22),
            Muted = Color.FromArgb(110, 106, 98), Gold = Color.FromArgb(184, 151, 95);

        /// <summary>
        /// Both are fixed at construction. ai decides whether "fits" means the AI tools or the
        /// design tools, in the headline, the cards and the final ticket check. forTool only shades
        /// the cards that fit.
        /// </summary>
        readonly bool forTool, ai;
        readonly FlowLayoutPanel cards;
        readonly Label status;

        public PlansWindow(bool forTool, bool ai) : this(forTool, ai, null) { }

        public PlansWindow(bool forTool, bool ai, string note)
        {
            this.forTool = forTool; this.ai = ai;
            // Registered first but runs on Shown, after every control below has been added, so
            // Loc.Apply sees the whole form.
            Shown += (a, b) => Loc.Apply(this);
            // Loaded before BuyUrl and the founder offer are read below and in Fill.
            PelvatraCloud.Load();
            Text = "Pelvatra - Plans";
            ShowIcon = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(780, 500);
            BackColor = Bg;
            Font = new Font("Segoe UI", 9.5f);

            var pill = new Label { Text = "PELVATRA  ·  PLANS", ForeColor = Gold, Font = new Font("Segoe UI Semibold", 8f), AutoSize = true, Location = new Point(26, 20) };
            // A caller's note wins. Otherwise ai takes precedence over forTool in choosing the
            // headline.
            var head = new Label
            {
                Text = note ?? (ai ? "The AI tools come with a plan with AI credits."
                    : forTool ? "Choose an Pelvatra plan to use the tools." : "Pelvatra plans"),
                Font = new Font("Georgia", 13f), AutoSize = true, Location = new Point(24, 40)
            };
            cards = new FlowLayoutPanel { Location = new Point(24, 80), Size = new Size(716, 300), AutoScroll = true, WrapContents = false };
            status = new Label { Text = "Reading the plans...", Location = new Point(26, 388), Size = new Size(560, 40), ForeColor = Muted };
            // The link is shown only when the plans page address is non-empty.
            var page = new LinkLabel { Text = "Open the plans page", AutoSize = true, Location = new Point(600, 390), Visible = PelvatraCloud.BuyUrl.Length > 0 };
            var close = new Button { Text = "Close", Location = new Point(640, 416), Size = new Size(100, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.White, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { pill, head, cards, status, page, close });
            // Pressing Escape acts as Close, which ends the dialog with Cancel.
            CancelButton = close;
            HiDpi.Fit(this);

            page.LinkClicked += (a, b) => AccountWindow.Open(this, PelvatraCloud.BuyUrl);
            // The plan request runs off the UI thread so the window paints at once. Any exception
            // leaves list null, which Fill reports as the cloud not answering.
            Shown += (a, b) => ThreadPool.QueueUserWorkItem(_ =>
            {
                double topup; bool canTopup;
                List<PelvatraCloud.PlanInfo> list = null;
                try { list = PelvatraCloud.Plans(out topup, out canTopup); } catch { }
                // The form can close while the request runs. The checks skip posting to a closed
                // form, and the catch covers the form closing between the check and BeginInvoke.
                try { if (!IsDisposed && IsHandleCreated) BeginInvoke((MethodInvoker)(() => { if (!IsDisposed) Fill(list); })); }
                catch { }
            });
        }

        void Fill(List<PelvatraCloud.PlanInfo> list)
        {
            // Cleared first, so a second Fill replaces the cards instead of adding to them.
            cards.Controls.Clear();
            if (list == null)
            {
                status.ForeColor = Color.FromArgb(160, 60, 40);
                status.Text = "The plans could not be read: Pelvatra Cloud did not answer" +
                    (CloudHttp.LastProblem != null ? " (" + CloudHttp.LastProblem + ")" : "") + ".";
                return;
            }
            // An empty list still gets the founder card below when that offer applies. The status
            // line is blanked whenever plans exist.
            status.Text = list.Count == 0 ? "No plan is offered right now." : "";
            var f = PelvatraCloud.Founder;
            // The founder card is created first because cards flow left to right in creation
            // order.
            if (f != null && f.Can)
            {
                var c = Card(true);
                Line_(c, f.Name, Ink, 12f, true);
                Line_(c, Usd(f.Price) + " once" + (f.Later > 0 ? " (later " + Usd(f.Later) + ")" : ""), Ink, 10f, false);
                Line_(c, f.Left + " of " + f.Seats + " places left, until " + f.Deadline, Muted, 9f, false);
                if (f.Gift > 0) Line_(c, f.Gift + " AI credits as a gift", Muted, 9f, false);
                Buy(c, "Become a founder", f.Key, false);
            }
            foreach (var p in list)
            {
                // Whether this plan covers what the window was opened for.
                bool fits = ai ? p.Ai : p.Tools;
                // Popular plans are always shaded. Plans that fit are shaded only when a tool's
                // gate opened the window.
                var c = Card(p.Popular || (forTool && fits));
                if (p.Popular) Line_(c, "MOST POPULAR", Gold, 8f, true);
                if (p.Key == PelvatraCloud.PlanKey) Line_(c, "YOUR PLAN", Gold, 8f, true);
                Line_(c, p.Name, Ink, 12f, true);
                if (p.Monthly > 0) Line_(c, Usd(p.Monthly) + " a month", Ink, 10f, false);
                if (p.Yearly > 0) Line_(c, Usd(p.Yearly) + " a year", Ink, 10f, false);
                if (p.Tools) Line_(c, "Every design tool", Muted, 9f, false);
                if (p.Ai) Line_(c, "AI tools, " + p.Credits + " AI credits a month" + (p.Rollover ? " (they roll over)" : ""), Muted, 9f, false);
                if (p.Renders > 0) Line_(c, p.Renders + " AI renders", Muted, 9f, false);
                if (p.Meshes > 0) Line_(c, p.Meshes + " sculpted meshes", Muted, 9f, false);
                Line_(c, "On " + p.Devices + " computers", Muted, 9f, false);
                // One button per billing period the plan allows, Monthly before Yearly; both buy
                // the same plan key.
                if (p.CanMonthly) Buy(c, "Monthly", p.Key, false);
                if (p.CanYearly) Buy(c, "Yearly", p.Key, true);
            }
        }

        /// <summary>
        /// The card is added to the strip at once, so creation order is display order.
        /// </summary>
        FlowLayoutPanel Card(bool marked)
        {
            var c = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Size = new Size(220, 280),
                Padding = new Padding(12), Margin = new Padding(0, 0, 12, 0), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            if (marked) c.BackColor = Color.FromArgb(248, 242, 230);
            cards.Controls.Add(c);
            return c;
        }

        static void Line_(Control c, string text, Color color, float size, bool bold)
        {
            // The 194-pixel width cap makes long text wrap inside the 220-wide card with its 12
            // padding. Turning UseMnemonic off keeps an ampersand in a plan name visible.
            c.Controls.Add(new Label { Text = text, ForeColor = color, AutoSize = true, MaximumSize = new Size(194, 0), UseMnemonic = false,
                Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", size), Margin = new Padding(0, 2, 0, 2) });
        }

        void Buy(Control c, string text, string key, bool yearly)
        {
            var b = new Button { Text = text, Size = new Size(194, 32), FlatStyle = FlatStyle.Flat, BackColor = Gold, ForeColor = Color.White, Margin = new Padding(0, 8, 0, 0) };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (a, e) => Checkout(key, yearly);
            c.Controls.Add(b);
        }

        static string Usd(double v)
        {
            // Uses invariant culture and up to two decimals: 19 gives "$19", 19.5 gives "$19.5",
            // 9.999 gives "$10".
            return "$" + v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // The checkout belongs to the account: sign in first.
        void Checkout(string key, bool yearly)
        {
            if (!PelvatraCloud.SignedIn)
            {
                // The sign-in dialog is modal. The check after it stops the checkout when the user
                // closed it without signing in.
                using (var w = new AccountWindow(true, ai)) w.ShowDialog(this);
                if (!PelvatraCloud.SignedIn) return;
            }
            string error; bool portal;
            Cursor = Cursors.WaitCursor;
            string url;
            // The finally restores the cursor even when the checkout request throws.
            try { url = PelvatraCloud.Checkout(key, yearly, out error, out portal); }
            finally { Cursor = Cursors.Default; }
            // An empty address means there is no page. The cloud's message is shown, or a default
            // one when it gave none.
            if (string.IsNullOrEmpty(url))
            {
                MessageBox.Show(this, error ?? "The payment page could not be opened.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Stops here when the browser could not be opened.
            if (!AccountWindow.Open(this, url)) return;
            // Payment happens outside the add-in, so the user confirms before the account is read
            // again.
            if (MessageBox.Show(this, "The payment page is open in your browser.\n\nWhen you have paid, click OK.",
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                return;
            Cursor = Cursors.WaitCursor;
            string err;
            // 15000 is passed to Refresh as its limit. A non-null result is a message to show.
            try { err = PelvatraCloud.Refresh(15000); }
            finally { Cursor = Cursors.Default; }
            if (err != null) { status.Text = err; return; }
            // Only a valid ticket that now carries the asked-for tools closes the window with OK.
            // Otherwise the window stays open with the note below.
            if (Ticket.Valid && (ai ? Ticket.Ai : Ticket.Tools)) { DialogResult = DialogResult.OK; Close(); return; }
            status.Text = "The payment has not arrived yet: it shows in your account within a minute.";
        }
    }
}
