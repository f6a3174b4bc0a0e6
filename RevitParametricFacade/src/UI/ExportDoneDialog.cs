/*
 * Shows a modal notice after something has been saved at a path, with buttons to open it, to show
 * it in Explorer, or to close. Show creates the dialog, runs it modally and disposes it. The
 * constructor treats the path as a folder only when a directory with that name exists and no file
 * does. For a folder, the open button opens the folder and the "Show in folder" button is hidden.
 * Both action buttons close the dialog once they have run.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace RevitParametricFacade.UI
{
    // After the layout has been saved: a small screen to open the file or the
    // folder it was saved into.
    public class ExportDoneDialog : Form
    {
        public static void Show(IWin32Window owner, string path, string what)
        {
            using (var d = new ExportDoneDialog(path, what)) d.ShowDialog(owner);
        }

        private ExportDoneDialog(string path, string what)
        {
            // This runs when the form is first displayed, after all the controls below have been
            // added.
            Shown += delegate { Loc.Apply(this); };
            Text = "Pelvatra";
            ShowIcon = false; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 176);
            BackColor = Color.FromArgb(250, 249, 245);
            Font = new Font("Segoe UI", 9.5f);
            // A folder here means the directory exists and no file of that name exists.
            bool isFolder = System.IO.Directory.Exists(path) && !System.IO.File.Exists(path);

            Controls.Add(new Label { Text = what + " saved", Font = new Font("Georgia", 14f), ForeColor = Color.FromArgb(24, 24, 22), AutoSize = true, Location = new Point(22, 18) });
            Controls.Add(new Label
            {
                Text = path, ForeColor = Color.FromArgb(122, 118, 108), AutoSize = false, AutoEllipsis = true,
                Size = new Size(416, 40), Location = new Point(24, 52)
            });
            var openB = new Button { Text = Loc.T(isFolder ? "Open the folder" : "Open it"), Size = new Size(130, 38), Location = new Point(24, 118), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(24, 24, 22), ForeColor = Color.FromArgb(244, 239, 230) };
            openB.FlatAppearance.BorderSize = 0;
            var folderB = new Button { Text = Loc.T("Show in folder"), Size = new Size(140, 38), Location = new Point(164, 118), FlatStyle = FlatStyle.Flat, BackColor = Color.White, Visible = !isFolder };
            var closeB = new Button { Text = Loc.T("Close"), Size = new Size(100, 38), Location = new Point(338, 118), FlatStyle = FlatStyle.Flat, BackColor = Color.White, DialogResult = DialogResult.Cancel };
            folderB.FlatAppearance.BorderColor = closeB.FlatAppearance.BorderColor = Color.FromArgb(226, 223, 214);
            Controls.AddRange(new Control[] { openB, folderB, closeB });
            // Enter runs the open button and Escape closes the dialog.
            CancelButton = closeB; AcceptButton = openB;
            HiDpi.Fit(this);

            // With shell execution the path opens in the program the shell picks for it, or as a
            // folder window. A failure is reported in a message box, and the dialog closes either
            // way.
            openB.Click += delegate { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(this, Loc.T("It could not be opened: ") + ex.Message, "Pelvatra"); } Close(); };
            folderB.Click += delegate
            {
                // The path is put in quotes so that paths with spaces still work with /select. Any
                // failure is ignored, and the dialog still closes.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
                catch { }
                Close();
            };
        }
    }
}
