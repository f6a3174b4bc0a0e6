/*
 * Shows a fixed-size dialog for entering a subscription code, pre-filled from
 * PelvatraCloud.License after PelvatraCloud.Load has run. Activate passes the trimmed code to
 * PelvatraCloud.Check: a null result closes the dialog with DialogResult.OK, and any other result
 * is shown as the error text. Get a subscription opens PelvatraCloud.BuyUrl.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.UI;
namespace RevitParametricFacade.Core
{
    public class LicenseDialog : Form
    {
        readonly TextBox tKey;
        readonly Label status;

        public LicenseDialog()
        {
            // Loc.Apply runs on Shown, after the constructor has added every control.
            Shown += (a, b) => Loc.Apply(this);
            PelvatraCloud.Load();
            Text = "Pelvatra - Subscription";
            ShowIcon = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(520, 330);
            BackColor = Color.FromArgb(250, 249, 245);
            Font = new Font("Segoe UI", 9.5f);

            var logo = new PictureBox { Size = new Size(300, 58), Location = new Point(24, 18), SizeMode = PictureBoxSizeMode.Zoom };
            try
            {
                // A missing resource gives a null stream and leaves the logo empty; the catch
                // keeps a bad image from stopping the dialog.
                var s = typeof(LicenseDialog).Assembly.GetManifestResourceStream("Pelvatra.header.png");
                if (s != null) logo.Image = Image.FromStream(s);
            }
            catch { }
            var head = new Label { Text = "Enter your Pelvatra subscription code", Font = new Font("Georgia", 13f), AutoSize = true, Location = new Point(26, 90) };
            var sub = new Label { Text = "You received it after subscribing (weekly, monthly or yearly).", ForeColor = Color.FromArgb(122, 118, 108), AutoSize = true, Location = new Point(28, 120) };
            // Upper casing means the code reaches Check in capitals whatever the user typed.
            tKey = new TextBox { Location = new Point(28, 150), Width = 448, Font = new Font("Consolas", 12f), Text = PelvatraCloud.License, CharacterCasing = CharacterCasing.Upper };
            status = new Label { Location = new Point(28, 186), Size = new Size(448, 38), ForeColor = Color.FromArgb(160, 60, 40) };
            var act = new Button { Text = "Activate", Location = new Point(356, 234), Size = new Size(120, 38), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(24, 24, 22), ForeColor = Color.FromArgb(244, 239, 230) };
            // Hidden when there is no BuyUrl.
            var buy = new Button { Text = "Get a subscription", Location = new Point(28, 234), Size = new Size(170, 38), FlatStyle = FlatStyle.Flat, BackColor = Color.White, Visible = !string.IsNullOrEmpty(PelvatraCloud.BuyUrl) };
            Controls.AddRange(new Control[] { logo, head, sub, tKey, status, act, buy });
            // Pressing Enter triggers Activate.
            AcceptButton = act;
            HiDpi.Fit(this);

            act.Click += (a, b) =>
            {
                Cursor = Cursors.WaitCursor;
                status.ForeColor = Color.FromArgb(122, 118, 108);
                status.Text = "Checking...";
                // Check runs on the UI thread and blocks painting, so Refresh is needed to show
                // "Checking..." before the call starts.
                status.Refresh();
                var err = PelvatraCloud.Check(tKey.Text.Trim());
                Cursor = Cursors.Default;
                // The caller of ShowDialog reads OK as a successful activation. Any other outcome
                // keeps the dialog open so the user can retry.
                if (err == null) { DialogResult = DialogResult.OK; Close(); }
                else { status.ForeColor = Color.FromArgb(160, 60, 40); status.Text = err; }
            };
            buy.Click += (a, b) =>
            {
                // UseShellExecute opens the URL with the system's default handler; launch failures
                // are ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PelvatraCloud.BuyUrl) { UseShellExecute = true }); }
                catch { }
            };
        }
    }
}
