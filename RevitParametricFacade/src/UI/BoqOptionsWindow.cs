/*
 * Builds a modal window that edits a BoqSettings object in place and calls a callback after each
 * user change. Edit takes a themed form and two-column table from Window, then local helpers
 * append headings, notes, numeric spinners and check boxes whose handlers write straight into s
 * through setter lambdas. The model-measurement section is added only for bills taken from the
 * model. Fit sizes the window to the table, capped to the screen height with scrolling, and runs
 * again whenever the table resizes. There is no cancel path: edits take effect as they are made
 * and closing only ends the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>The options that shape a bill of quantities: the summary parameters and the
    /// model measurement.</summary>
    public static class BoqOptionsWindow
    {
        /// <summary>
        /// Palette; Cream is the text colour on the dark Done button.
        /// </summary>
        static readonly Color Bg = Color.FromArgb(250, 249, 245), Ink = Color.FromArgb(24, 24, 22),
                              Muted = Color.FromArgb(122, 118, 108), Gold = Color.FromArgb(184, 151, 95),
                              LineC = Color.FromArgb(226, 223, 214), Cream = Color.FromArgb(244, 239, 230);

        public static void Edit(IWin32Window owner, BoqSettings s, bool fromModel, Action changed)
        {
            // fire does nothing while loading is true, so building the controls never calls
            // changed; it is cleared just before the dialog is shown.
            bool loading = true;
            Func<float, int> P;
            TableLayoutPanel t;
            using (var f = Window(Loc.T("Summary and measurement"), 400f, out P, out t))
            {
                Action fire = () => { if (!loading) changed?.Invoke(); };

                Action<string> Heading = txt =>
                {
                    t.Controls.Add(new Label { Text = Loc.T(txt), Font = new Font("Georgia", 13f), AutoSize = true,
                                               Margin = new Padding(0, P(12f), 0, P(6f)), UseMnemonic = false });
                    // Headings span both columns; the control just added is the last one in the
                    // collection.
                    t.SetColumnSpan(t.Controls[t.Controls.Count - 1], 2);
                };
                Action<string> Note = txt =>
                {
                    t.Controls.Add(new Label { Text = Loc.T(txt), ForeColor = Muted, AutoSize = true,
                                               MaximumSize = new Size(P(490f), 0), Margin = new Padding(0, 0, 0, P(6f)), UseMnemonic = false });
                    t.SetColumnSpan(t.Controls[t.Controls.Count - 1], 2);
                };
                // Each call adds a label in column one and a spinner in column two, keeping the
                // table's rows paired.
                Func<string, double, decimal, Action<double>, NumericUpDown> Num = (label, v, max, set) =>
                {
                    var lab = new Label { Text = Loc.T(label), ForeColor = Muted, AutoSize = true, Anchor = AnchorStyles.Left,
                                          Margin = new Padding(0, P(7f), P(18f), P(3f)), UseMnemonic = false };
                    var n = new NumericUpDown { Minimum = 0, Maximum = max, DecimalPlaces = 1, Increment = 0.5m, Width = P(90f),
                                                Margin = new Padding(0, P(3f), 0, P(3f)) };
                    // The stored value is clamped into 0..max before being shown, because a
                    // NumericUpDown rejects a value outside its range; a stored 120 for a
                    // 100-limited percentage shows as 100.
                    n.Value = Math.Max(0, Math.Min(max, (decimal)v));
                    n.ValueChanged += (a, b) => { set((double)n.Value); fire(); };
                    t.Controls.Add(lab); t.Controls.Add(n);
                    return n;
                };
                Func<string, bool, Action<bool>, CheckBox> Chk = (label, v, set) =>
                {
                    string txt = Loc.T(label);
                    // AutoSize is off so the text can wrap inside a fixed width: its height is
                    // measured in P(470), 24 narrower than the box, leaving room for the check
                    // mark, plus P(8).
                    var sz = TextRenderer.MeasureText(txt, f.Font, new Size(P(470f), int.MaxValue), TextFormatFlags.WordBreak);
                    var c = new CheckBox { Text = txt, Checked = v, AutoSize = false,
                                           Size = new Size(P(494f), sz.Height + P(8f)), CheckAlign = ContentAlignment.TopLeft,
                                           TextAlign = ContentAlignment.TopLeft,
                                           Margin = new Padding(0, P(4f), 0, P(4f)), UseMnemonic = false };
                    c.CheckedChanged += (a, b) => { set(c.Checked); fire(); };
                    t.Controls.Add(c); t.SetColumnSpan(c, 2);
                    return c;
                };

                Heading("Summary (added after the bills)");
                // The summary percentages are each limited to 0–100 and step by 0.5.
                Num("Preliminaries / general requirements (%)", s.Prelims, 100, v => s.Prelims = v);
                Num("Contingency (%)", s.Contingency, 100, v => s.Contingency = v);
                Num("Overheads and profit (%)", s.Overheads, 100, v => s.Overheads = v);
                var tlab = new Label { Text = Loc.T("Tax name"), ForeColor = Muted, AutoSize = true, Anchor = AnchorStyles.Left,
                                       Margin = new Padding(0, P(7f), P(18f), P(3f)), UseMnemonic = false };
                var tname = new TextBox { Text = s.TaxName, Width = P(90f), Margin = new Padding(0, P(3f), 0, P(3f)) };
                // The tax name is stored trimmed, so an entry of only spaces is stored as an empty
                // string.
                tname.TextChanged += (a, b) => { s.TaxName = tname.Text.Trim(); fire(); };
                t.Controls.Add(tlab); t.Controls.Add(tname);
                Num("Tax (%)", s.Tax, 100, v => s.Tax = v);

                // Manual bills see only the summary and waste sections; the measurement options
                // apply only when quantities come from the model.
                if (fromModel)
                {
                    Heading("Measured from the model");
                    Note("Items a quantity surveyor adds to a bill: they are estimated from the model and grouped in the right bills. Check them before tender.");
                    Chk("Steel reinforcement (tonnes, from the concrete volumes)", s.Rebar, v => s.Rebar = v);
                    Chk("Formwork (m², from the faces of the concrete)", s.Formwork, v => s.Formwork = v);
                    Chk("Earthworks for foundations (excavation, blinding, backfill, disposal)", s.Earthworks, v => s.Earthworks = v);
                    Chk("Room finishes (floors, skirting, walls, ceilings, from the rooms)", s.Finishes, v => s.Finishes = v);
                    Heading("Reinforcement (kg per m³ of concrete)");
                    // Reinforcement rates are in kg per m³ and range from 0 to 400.
                    Num("Foundations", s.RebarFoundations, 400, v => s.RebarFoundations = v);
                    Num("Columns", s.RebarColumns, 400, v => s.RebarColumns = v);
                    Num("Beams", s.RebarBeams, 400, v => s.RebarBeams = v);
                    Num("Slabs, roofs and ramps", s.RebarSlabs, 400, v => s.RebarSlabs = v);
                    Num("Walls", s.RebarWalls, 400, v => s.RebarWalls = v);
                    Num("Stairs", s.RebarStairs, 400, v => s.RebarStairs = v);
                }
                Heading("Waste");
                Chk("Add the usual waste allowance to each item (otherwise net quantities, as NRM2 and POMI measure)", s.TypicalWaste,
                    v => s.TypicalWaste = v);

                var done = new PillButton { Text = Loc.T("Done"), Size = new Size(P(120f), P(40f)), Fill = Ink, TextColor = Cream,
                                            Margin = new Padding(0, P(16f), 0, 0) };
                // An empty label fills the first column so Done lands in the second column, under
                // the fields.
                t.Controls.Add(new Label { AutoSize = true, Text = "" });
                t.Controls.Add(done);
                done.Click += (a, b) => f.Close();
                // Enter and Escape both just close the window; every change is already written to
                // s, so neither undoes anything. KeyPreview, set in Window, lets the form see
                // these keys first.
                f.KeyDown += (o, e) => { if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Enter) f.Close(); };

                Fit(f, t, P);
                t.SizeChanged += (a, b) => Fit(f, t, P);
                loading = false;
                f.ShowDialog(owner);
            }
        }

        /// <summary>The fixed dialog both bill windows open: its font and colours, the screen's
        /// scale P, and the two-column table whose first column is firstColumn wide.</summary>
        internal static Form Window(string title, float firstColumn, out Func<float, int> P, out TableLayoutPanel t)
        {
            // The form is returned unshown; the caller shows it and must dispose it.
            var f = new Form();
            Theme.Hook(f);
            f.Text = "Pelvatra - " + title;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MinimizeBox = f.MaximizeBox = false;
            f.ShowIcon = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.BackColor = Bg; f.ForeColor = Ink;
            f.Font = new Font("Segoe UI", 9.5f);
            f.AutoScaleMode = AutoScaleMode.None;
            f.KeyPreview = true;
            float dpi = 1f;
            // Same DPI factor as the start dialog: DpiX / 96, at least 1, and 1 if the graphics
            // cannot be created.
            try { using (var g0 = f.CreateGraphics()) dpi = Math.Max(1f, g0.DpiX / 96f); } catch { }
            Func<float, int> p = v => (int)Math.Round(v * dpi);
            P = p;

            t = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                       Location = new Point(p(24f), p(16f)), BackColor = Bg };
            // The first column's width is scaled like every other size: 400 at 1.5 scale becomes
            // 600; the second column sizes itself to its widest control.
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, p(firstColumn)));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            f.Controls.Add(t);
            return f;
        }

        /// <summary>Sizes the window to its table.</summary>
        internal static void Fit(Form f, TableLayoutPanel t, Func<float, int> P)
        {
            // The height limit is the screen's working height less P(90), but never below P(360).
            int maxH = Math.Max(P(360f), Screen.FromControl(f).WorkingArea.Height - P(90f));
            // Worked case at scale 1: a 1040-pixel working area gives maxH 950; a 1000-pixel table
            // plus 36 is 1036, which is over the limit, so the window scrolls, is 950 high, and
            // widens by the scroll bar.
            f.AutoScroll = t.PreferredSize.Height + P(36f) > maxH;
            // P(48) is the table's 24-pixel left offset plus a matching right margin; P(36) is its
            // 16-pixel top offset plus 20 below.
            f.ClientSize = new Size(t.PreferredSize.Width + P(48f) + (f.AutoScroll ? SystemInformation.VerticalScrollBarWidth : 0),
                                    Math.Min(maxH, t.PreferredSize.Height + P(36f)));
        }
    }
}
