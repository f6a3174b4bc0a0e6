/*
 * Shows a small modal choice at command start and reports which of two buttons was clicked, with
 * cancelling reported separately through an out flag. Ask builds the form, scales every size by
 * the screen's DPI factor, and stacks a prompt, two pill buttons and an explanatory label in a
 * one-column table. The button and Escape handlers only set two locals and close the form, and
 * those locals are read after ShowDialog returns and the form is disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>Asks, when the command starts, how the bill of quantities is being made: take the model off
    /// automatically, or have the client/quantity surveyor enter the items with their own prices.</summary>
    public static class BoqMode
    {
        /// <summary>
        /// Palette for the dialog; Bg is also given to the table so the table blends into the form.
        /// </summary>
        static readonly Color Bg    = Color.FromArgb(250, 249, 245);
        static readonly Color Ink   = Color.FromArgb(24, 24, 22);
        static readonly Color Muted = Color.FromArgb(122, 118, 108);
        static readonly Color Gold  = Color.FromArgb(184, 151, 95);
        static readonly Color LineC = Color.FromArgb(226, 223, 214);

        /// <summary>True when the bill comes from the Revit model; false when the client enters the items.
        /// Sets cancelled when the dialogue is closed without choosing (e.g. the user presses Escape).</summary>
        public static bool Ask(IWin32Window owner, out bool cancelled)
        {
            // cx starts true, so closing the window from its title bar without clicking counts as
            // cancelled; result starts true, so a cancelled call still returns true and callers
            // must check cancelled first.
            bool cx = true, result = true;
            using (var f = new Form())
            {
                Theme.Hook(f);
                f.Text = "Pelvatra - Bill of Quantities";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = f.MaximizeBox = false;
                f.ShowIcon = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.BackColor = Bg;
                f.Font = new Font("Segoe UI", 9.5f);
                // Automatic scaling is off because every size below is scaled by hand through P.
                f.AutoScaleMode = AutoScaleMode.None;
                float dpi = 1f;
                // DPI factor: at 144 DPI it is 144/96 = 1.5, so P(440) gives 660; Math.Max keeps
                // it at least 1, and if CreateGraphics throws the factor stays 1.
                try { using (var g0 = f.CreateGraphics()) dpi = Math.Max(1f, g0.DpiX / 96f); } catch { }
                Func<float, int> P = v => (int)Math.Round(v * dpi);
                int W = P(440f);

                var t = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                               Location = new Point(P(26f), P(22f)), BackColor = Bg };
                var bf = new Font("Segoe UI Semibold", 10f);
                PillButton NewOption(string text)
                {
                    string txt = Loc.T(text);
                    // The caption is measured wrapped inside the button width less P(32) of
                    // padding, and the button height is that text height plus P(28), never below
                    // P(60); at scale 1 a 34-pixel caption gives max(60, 62) = 62.
                    var sz = TextRenderer.MeasureText(txt, bf, new Size(W - P(32f), int.MaxValue), TextFormatFlags.WordBreak);
                    return new PillButton { Text = txt, Font = bf, Size = new Size(W, Math.Max(P(60f), sz.Height + P(28f))), Margin = new Padding(0) };
                }

                t.Controls.Add(new Label { Text = Loc.T("How do you want to build the Bill of Quantities?"), Font = new Font("Georgia", 14f),
                                           ForeColor = Ink, AutoSize = true, MaximumSize = new Size(W, 0), Margin = new Padding(0, 0, 0, P(16f)), UseMnemonic = false });
                var fromModel = NewOption("From this Revit model");
                fromModel.Fill = Ink; fromModel.TextColor = Color.FromArgb(244, 239, 230);
                t.Controls.Add(fromModel);
                t.Controls.Add(new Label { Text = Loc.T("Take off walls, floors, roofs, doors, windows, columns, furniture, materials and rooms automatically."),
                                           ForeColor = Muted, AutoSize = true, MaximumSize = new Size(W, 0), Margin = new Padding(P(4f), P(6f), 0, P(16f)), UseMnemonic = false });
                var manual = NewOption("Enter items manually (with my prices)");
                manual.Fill = Bg; manual.TextColor = Ink; manual.Border = Gold;
                t.Controls.Add(manual);

                f.Controls.Add(t);
                // The client area is the table plus its 26-pixel left offset and a matching right
                // margin (52), and its 22-pixel top offset plus 24 below (46); the SizeChanged
                // handler keeps this true if the auto-sized table changes later.
                f.ClientSize = new Size(W + P(52f), t.PreferredSize.Height + P(46f));
                t.SizeChanged += (a, b) => f.ClientSize = new Size(t.Width + P(52f), t.Height + P(46f));
                fromModel.Click += (a, b) => { result = true; cx = false; f.Close(); };
                manual.Click += (a, b) => { result = false; cx = false; f.Close(); };
                f.KeyPreview = true;
                // KeyPreview lets the form see Escape before the focused button does, so Escape
                // closes the dialog whichever control has focus.
                f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { cx = true; f.Close(); } };
                f.ShowDialog(owner);
            }
            // The click lambdas wrote these captured locals while the dialog ran, so they are read
            // only now, after the form is disposed.
            cancelled = cx;
            return result;
        }
    }
}
