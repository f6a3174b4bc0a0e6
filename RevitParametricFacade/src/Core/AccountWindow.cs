using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Sign-in and account window. Signed out: Google (the browser hands the session back
    /// through LocalRelay, with polling as the second way), a sign-in link or a 6-digit code by
    /// e-mail, or an older subscription code. Signed in: the plan, credits, computers and the
    /// free trial, with the plans, the subscription portal and sign out.
    /// forTool: opened by a tool's gate, so it closes with OK once signed in.
    /// </summary>
    public class AccountWindow : Form
    {
        static readonly Color Bg = Color.FromArgb(250, 249, 245), Ink = Color.FromArgb(24, 24, 22),
            Muted = Color.FromArgb(122, 118, 108), Warn = Color.FromArgb(160, 60, 40);

        readonly bool forTool, ai;
        readonly Panel pIn, pAcct;
        readonly TextBox tEmail, tCode;
        readonly Button bSignIn, bPortal;
        readonly Label status, who, info;
        readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 3000 };
        string state;
        bool polling;
        LocalRelay relay;

        public AccountWindow(bool forTool, bool ai)
        {
            this.forTool = forTool; this.ai = ai;
            Shown += (a, b) => Loc.Apply(this);
            PelvatraCloud.Load();
            Text = "Pelvatra - Account";
            ShowIcon = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(520, 470);
            BackColor = Bg;
            Font = new Font("Segoe UI", 9.5f);

            var logo = new PictureBox { Size = new Size(300, 58), Location = new Point(24, 18), SizeMode = PictureBoxSizeMode.Zoom, Image = Brand.Lockup() };
            status = new Label { Location = new Point(28, 372), Size = new Size(448, 44), ForeColor = Muted };

            // Signed out.
            pIn = new Panel { Location = new Point(0, 84), Size = new Size(504, 288) };
            var head = new Label { Text = forTool ? "Sign in to use this tool" : "Sign in to Pelvatra", Font = new Font("Georgia", 13f), AutoSize = true, Location = new Point(26, 4) };
            var sub = new Label { Text = "Your plan, AI credits and free trial follow your account.", ForeColor = Muted, AutoSize = true, Location = new Point(28, 34) };
            var bGoogle = Btn("Sign in with Google", 28, 62, 448, true);
            var lOr = new Label { Text = "or with your e-mail", ForeColor = Muted, AutoSize = true, Location = new Point(28, 110) };
            tEmail = new TextBox { Location = new Point(28, 132), Width = 448, Text = PelvatraCloud.Email };
            var bLink = Btn("E-mail me a sign-in link", 28, 164, 220, false);
            var bCode = Btn("E-mail me a code", 256, 164, 220, false);
            tCode = new TextBox { Location = new Point(28, 212), Width = 220, Visible = false };
            bSignIn = Btn("Sign in", 256, 206, 220, true);
            bSignIn.Visible = false;
            var lKey = new LinkLabel { Text = "Subscription code...", AutoSize = true, Location = new Point(28, 256) };
            pIn.Controls.AddRange(new Control[] { head, sub, bGoogle, lOr, tEmail, bLink, bCode, tCode, bSignIn, lKey });

            // Signed in.
            pAcct = new Panel { Location = new Point(0, 84), Size = new Size(504, 288) };
            who = new Label { Font = new Font("Georgia", 13f), AutoSize = true, Location = new Point(26, 4) };
            info = new Label { Location = new Point(28, 40), Size = new Size(448, 150), ForeColor = Ink };
            var bPlans = Btn("Plans", 28, 200, 140, true);
            bPortal = Btn("Manage subscription", 176, 200, 180, false);
            var bOut = Btn("Sign out", 364, 200, 112, false);
            pAcct.Controls.AddRange(new Control[] { who, info, bPlans, bPortal, bOut });

            Controls.AddRange(new Control[] { logo, pIn, pAcct, status });
            HiDpi.Fit(this);

            bGoogle.Click += (a, b) => Google();
            bLink.Click += (a, b) =>
            {
                string email = Email();
                if (email == null) return;
                state = PelvatraCloud.NewState();
                string err = Wait(() => PelvatraCloud.SendLink(email, state));
                if (err != null) { Say(err, true); return; }
                Say("A sign-in link is on its way to " + email + ". Open it on any device: this window signs in by itself.", false);
                StartPolling();
            };
            bCode.Click += (a, b) =>
            {
                string email = Email();
                if (email == null) return;
                string err = Wait(() => PelvatraCloud.SendCode(email));
                if (err != null) { Say(err, true); return; }
                tCode.Visible = bSignIn.Visible = true;
                tCode.Focus();
                Say("A 6-digit code is on its way to " + email + ".", false);
            };
            bSignIn.Click += (a, b) =>
            {
                string email = Email();
                if (email == null) return;
                string err = Wait(() => PelvatraCloud.SignIn(email, tCode.Text.Trim()));
                if (err != null) Say(err, true); else Done();
            };
            lKey.LinkClicked += (a, b) =>
            {
                using (var d = new LicenseDialog())
                    if (d.ShowDialog(this) == DialogResult.OK)
                    {
                        if (this.forTool) { DialogResult = DialogResult.OK; Close(); return; }
                        Say("Your subscription code is active on this computer.", false);
                    }
            };
            bPlans.Click += (a, b) =>
            {
                using (var w = new PlansWindow(false, this.ai)) w.ShowDialog(this);
                ShowState();
            };
            bPortal.Click += (a, b) => Open(this, PelvatraCloud.Portal);
            bOut.Click += (a, b) =>
            {
                Wait(() => { PelvatraCloud.SignOut(); return null; });
                Say("Signed out.", false);
                ShowState();
            };
            poll.Tick += (a, b) => Poll();
            FormClosed += (a, b) => { poll.Stop(); poll.Dispose(); if (relay != null) relay.Dispose(); };
            Shown += (a, b) =>
            {
                if (!PelvatraCloud.SignedIn) return;
                // The saved state shows at once; the cloud's answer follows.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    string err = PelvatraCloud.Refresh(15000);
                    Ui(() => { ShowState(); if (err != null) Say(err, true); });
                });
            };
            ShowState();
        }

        Button Btn(string text, int x, int y, int w, bool primary)
        {
            var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 36), FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Ink : Color.White, ForeColor = primary ? Color.FromArgb(244, 239, 230) : Ink };
            return b;
        }

        void ShowState()
        {
            bool inside = PelvatraCloud.SignedIn;
            pIn.Visible = !inside;
            pAcct.Visible = inside;
            if (!inside) return;
            who.Text = PelvatraCloud.Email;
            var lines = new List<string>();
            string plan = PelvatraCloud.PlanName.Length > 0 ? PelvatraCloud.PlanName
                : FreeTrial.Active ? "Free trial" : "No plan yet";
            lines.Add("Plan: " + plan + (PelvatraCloud.Status.Length > 0 ? " (" + PelvatraCloud.Status + ")" : ""));
            if (PelvatraCloud.Lifetime) lines.Add("Lifetime - no renewal");
            else if (PelvatraCloud.Ends.Length > 0) lines.Add("Ends on " + PelvatraCloud.Ends);
            else if (PelvatraCloud.Renews.Length > 0) lines.Add("Renews on " + PelvatraCloud.Renews);
            if (PelvatraCloud.HasAi || PelvatraCloud.Credits > 0)
                lines.Add("AI credits left: " + PelvatraCloud.Left + " of " + PelvatraCloud.Credits + " this month"
                    + (PelvatraCloud.Topup > 0 ? " (+" + PelvatraCloud.Topup + " top-up)" : ""));
            if (PelvatraCloud.MaxDevices > 0)
                lines.Add("Computers: " + PelvatraCloud.Devices + " of " + PelvatraCloud.MaxDevices);
            if (FreeTrial.Active)
                lines.Add("Free trial: " + FreeTrial.CountdownText.ToLowerInvariant() + " (it ends on " + FreeTrial.EndsText + ")");
            info.Text = string.Join("\n", lines.ToArray());
            bPortal.Visible = PelvatraCloud.Portal.Length > 0;
        }

        string Email()
        {
            string e = tEmail.Text.Trim();
            if (e.Length > 3 && e.Contains("@") && e.Contains(".")) return e;
            Say("Please type your e-mail address.", true);
            return null;
        }

        // Runs a blocking cloud call with the wait cursor; the status is painted first.
        string Wait(Func<string> call)
        {
            Cursor = Cursors.WaitCursor;
            Say("Please wait...", false);
            status.Refresh();
            try { return call(); }
            finally { Cursor = Cursors.Default; }
        }

        void Say(string text, bool bad)
        {
            status.ForeColor = bad ? Warn : Muted;
            status.Text = text;
        }

        void Google()
        {
            state = PelvatraCloud.NewState();
            if (relay != null) relay.Dispose();
            relay = new LocalRelay(d => Ui(() =>
            {
                string err = PelvatraCloud.ApplyRelay(d);
                if (err == "") Done(); else Say(err, true);
            }));
            int port = relay.Start();
            if (!Open(this, PelvatraCloud.GoogleUrl(state, port))) return;
            Say("Finish the sign-in in your browser: this window signs in by itself.", false);
            StartPolling();
        }

        void StartPolling()
        {
            PelvatraCloud.PollFailures = 0;
            poll.Start();
        }

        // The cloud is asked off the UI thread; one question at a time.
        void Poll()
        {
            if (polling || state == null || PelvatraCloud.SignedIn) return;
            polling = true;
            string s = state;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string r = PelvatraCloud.Poll(s);
                Ui(() =>
                {
                    polling = false;
                    if (r == "") Done();
                    else if (r != null) { poll.Stop(); Say(r, true); }
                    else if (PelvatraCloud.PollFailures >= 3)
                        Say("Still waiting - " + PelvatraCloud.PollProblem, true);
                });
            });
        }

        void Done()
        {
            poll.Stop();
            if (relay != null) { relay.Dispose(); relay = null; }
            PelvatraCloud.TrialNewsMessage(this);
            if (forTool) { DialogResult = DialogResult.OK; Close(); return; }
            Say("Signed in.", false);
            ShowState();
        }

        void Ui(Action a)
        {
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke((MethodInvoker)(() => { if (!IsDisposed) a(); })); }
            catch { }
        }

        // Opens a page in the browser; a failure is shown with the address.
        internal static bool Open(IWin32Window owner, string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "The page could not be opened: " + ex.Message + "\n\n" + url, "Pelvatra");
                return false;
            }
        }
    }
}
