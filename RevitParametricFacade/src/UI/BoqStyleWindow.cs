/*
 * Builds a modal table-style editor for the bill inside the frame BoqOptionsWindow.Window returns,
 * adding each heading and label-and-control row to that window's table in order. Each edit writes
 * into the shared BoqStyle at once and goes through fire, which refreshes a money sample and calls
 * the caller's changed action. One loading flag silences every handler while the controls are
 * being built or refilled. Refilling runs the Action each combo and swatch keeps in its Tag, which
 * lets a chosen preset repaint the whole form from the style. Apply, Enter, Cancel, Escape or
 * closing the window ends the dialog, and only Apply or Enter make Edit return true.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>The table style of the bill: a preset, the font, the colours, the rules and how
    /// money is shown. One style dresses the table, the Excel workbook and the PDF.</summary>
    public static class BoqStyleWindow
    {
        /// <summary>
        /// Window colours: Ink and Cream paint the Apply button, Bg and LineC the Cancel button and
        /// swatch borders, Muted the row labels.
        /// </summary>
        static readonly Color Bg = Color.FromArgb(250, 249, 245), Ink = Color.FromArgb(24, 24, 22),
                              Muted = Color.FromArgb(122, 118, 108), Gold = Color.FromArgb(184, 151, 95),
                              LineC = Color.FromArgb(226, 223, 214), Cream = Color.FromArgb(244, 239, 230);

        /// <summary>
        /// If s.Font is not in this list, IndexOf gives -1 and Pick shows the first entry, Segoe
        /// UI, without writing it to s.
        /// </summary>
        static readonly string[] Fonts = { "Segoe UI", "Arial", "Calibri", "Georgia", "Tahoma", "Verdana", "Times New Roman" };

        /// <summary>
        /// Edits s in place: each change is written to s and raises changed at once, so the table
        /// follows. Returns true for Apply; false for Cancel or a close, and the caller puts its
        /// copy of the style back. The currency box gives the code the money sample is shown in.
        /// </summary>
        public static bool Edit(IWin32Window owner, BoqStyle s, Control currency, Action changed)
        {
            // loading starts true, so no handler writes to s or calls changed while the form is
            // built; ok turns true only through Apply or Enter.
            bool loading = true, ok = false;
            Func<float, int> P;
            TableLayoutPanel t;
            using (var f = BoqOptionsWindow.Window(Loc.T("Table style"), 240f, out P, out t))
            {
                // Only the first word of the currency box is the code, as the bill reads it.
                Func<string> code = () =>
                {
                    // Examples: "EUR Euro" gives "EUR"; "EUR" with no space is kept whole; no
                    // currency box gives an empty code. After Trim, a space can never be at index
                    // 0.
                    string c = currency != null ? currency.Text.Trim() : "";
                    int sp = c.IndexOf(' ');
                    return sp > 0 ? c.Substring(0, sp) : c;
                };
                var sample = new Label { AutoSize = true, Margin = new Padding(0, P(10f), 0, P(4f)), UseMnemonic = false };
                Action showSample = () =>
                {
                    // A fixed amount with three decimals lets the sample show rounding, grouping
                    // and where the currency goes.
                    sample.Text = Loc.T("Amount") + ":  " + s.Money(1234567.891, code());
                    sample.Font = new Font(s.Font, s.Size + 1f);
                };
                Action fire = () => { if (loading) return; showSample(); changed?.Invoke(); };
                // reload is declared here so the preset handler can capture it; the body is
                // assigned further down, before any call.
                Action reload = null;

                Action<string> Heading = txt =>
                {
                    t.Controls.Add(new Label { Text = Loc.T(txt), Font = new Font("Georgia", 13f), AutoSize = true,
                                               Margin = new Padding(0, P(12f), 0, P(6f)), UseMnemonic = false });
                    // The heading just added is the last control, and it spans both columns.
                    t.SetColumnSpan(t.Controls[t.Controls.Count - 1], 2);
                };
                Action<string, Control> Row = (label, c) =>
                {
                    t.Controls.Add(new Label { Text = Loc.T(label), ForeColor = Muted, AutoSize = true, Anchor = AnchorStyles.Left,
                                               Margin = new Padding(0, P(7f), P(18f), P(3f)), UseMnemonic = false });
                    c.Margin = new Padding(0, P(3f), 0, P(3f));
                    t.Controls.Add(c);
                };
                Func<string, string[], Func<string>, Action<string>, ComboBox> Pick = (label, items, get, set) =>
                {
                    var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = P(190f), FlatStyle = FlatStyle.Flat };
                    foreach (string i in items) cb.Items.Add(Loc.T(i));
                    // The Tag action is what reload runs. It maps the style's raw value back to an
                    // index and falls back to 0 when the value is not listed.
                    cb.Tag = (Action)(() => cb.SelectedIndex = Math.Max(0, Array.IndexOf(items, get())));
                    // items holds the untranslated values, so s gets the raw value and not the
                    // Loc.T text shown in the list.
                    cb.SelectedIndexChanged += (a, b) => { if (!loading && cb.SelectedIndex >= 0) { set(items[cb.SelectedIndex]); fire(); } };
                    Row(label, cb);
                    return cb;
                };
                // A colour swatch: the Windows colour dialog sets it, as hex without '#'.
                Func<string, Func<string>, Action<string>, PillButton> Swatch = (label, get, set) =>
                {
                    var b = new PillButton { Size = new Size(P(90f), P(28f)), Border = LineC };
                    b.Tag = (Action)(() => { b.Fill = Hex(get()); b.Invalidate(); });
                    b.Click += (a, e) =>
                    {
                        // The dialog opens on the current colour; a null result means it was
                        // cancelled, and s is left as it was.
                        int? c = ColorPick.Dialog(f, ColorPick.CodeOf(Hex(get())));
                        if (c == null) return;
                        Color col = ColorPick.ColorOf(c.Value);
                        set(col.R.ToString("X2") + col.G.ToString("X2") + col.B.ToString("X2"));
                        b.Fill = col; b.Invalidate();
                        fire();
                    };
                    Row(label, b);
                    return b;
                };

                Heading("Preset");
                var preset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = P(240f), FlatStyle = FlatStyle.Flat };
                foreach (string n in BoqStyle.PresetNames) preset.Items.Add(Loc.T(n));
                preset.SelectedIndexChanged += (a, b) =>
                {
                    if (loading || preset.SelectedIndex < 0) return;
                    // The preset's values are copied into s, since the bill holds s itself.
                    BoqStyle p = BoqStyle.Preset(BoqStyle.PresetNames[preset.SelectedIndex]);
                    // Only public instance fields are copied, so every field of the preset
                    // overwrites the matching field of s.
                    foreach (FieldInfo fi in typeof(BoqStyle).GetFields(BindingFlags.Public | BindingFlags.Instance))
                        fi.SetValue(s, fi.GetValue(p));
                    // reload moves the controls onto the new values silently, then fire reports
                    // the preset as one change.
                    reload();
                    fire();
                };
                // The preset combo has no Tag, so reload leaves its selection alone.
                Row("Start from", preset);

                Heading("Text");
                Pick("Font", Fonts, () => s.Font, v => s.Font = v);
                var size = new NumericUpDown { Minimum = 6, Maximum = 24, DecimalPlaces = 1, Increment = 0.5m, Width = P(90f) };
                size.ValueChanged += (a, b) => { if (!loading) { s.Size = (float)size.Value; fire(); } };
                Row("Size (pt)", size);

                Heading("Colours");
                Swatch("Text", () => s.Text, v => s.Text = v);
                Swatch("Header band", () => s.HeadBack, v => s.HeadBack = v);
                Swatch("Header text", () => s.HeadText, v => s.HeadText = v);
                Swatch("Bill headings band", () => s.SecBack, v => s.SecBack = v);
                Swatch("Bill headings text", () => s.SecText, v => s.SecText = v);
                Swatch("Rows", () => s.RowBack, v => s.RowBack = v);
                Swatch("Alternate rows", () => s.AltBack, v => s.AltBack = v);
                Swatch("Lines", () => s.LineColor, v => s.LineColor = v);

                Heading("Lines");
                Pick("Borders", BoqStyle.LineModes, () => s.Lines, v => s.Lines = v);
                Pick("Line style", BoqStyle.LineStyles, () => s.LineStyle, v => s.LineStyle = v);
                var zebra = new CheckBox { Text = Loc.T("Every second row on a tint"), AutoSize = true, UseMnemonic = false };
                zebra.CheckedChanged += (a, b) => { if (!loading) { s.Zebra = zebra.Checked; fire(); } };
                Row("Zebra rows", zebra);

                Heading("Money");
                Pick("Currency shown as", BoqStyle.CurShows, () => s.CurShow, v => s.CurShow = v);
                Pick("Currency goes", new[] { "After", "Before" }, () => s.CurPos, v => s.CurPos = v);
                var dec = new NumericUpDown { Minimum = 0, Maximum = 4, Width = P(90f) };
                dec.ValueChanged += (a, b) => { if (!loading) { s.Decimals = (int)dec.Value; fire(); } };
                Row("Decimals", dec);
                // The sample spans both columns under the money rows and is refreshed by fire and
                // reload.
                t.Controls.Add(sample); t.SetColumnSpan(sample, 2);

                // Puts every control back on the values of s, without raising changed.
                reload = () =>
                {
                    // The earlier value of loading is restored at the end. The first call
                    // therefore leaves loading true, and a call from the preset handler leaves it
                    // false.
                    bool was = loading; loading = true;
                    foreach (Control c in t.Controls) { Action a = c.Tag as Action; if (a != null) a(); }
                    // NumericUpDown throws when Value is outside Minimum to Maximum, so the size
                    // is clamped first. For example, 30 becomes 24 and 4 becomes 6.
                    size.Value = (decimal)Math.Max(6f, Math.Min(24f, s.Size));
                    // Same clamp for decimals: 7 shows as 4, and -1 shows as 0.
                    dec.Value = Math.Max(0, Math.Min(4, s.Decimals));
                    zebra.Checked = s.Zebra;
                    loading = was;
                    showSample();
                };
                // This first call fills every control from s while loading is still true.
                reload();

                var apply = new PillButton { Text = Loc.T("Apply"), Size = new Size(P(120f), P(40f)), Fill = Ink, TextColor = Cream };
                var cancel = new PillButton { Text = Loc.T("Cancel"), Size = new Size(P(100f), P(40f)), Fill = Bg, TextColor = Ink, Border = LineC,
                                              Margin = new Padding(P(10f), 0, 0, 0) };
                var btns = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Bg, Margin = new Padding(0, P(16f), 0, 0) };
                btns.Controls.Add(apply); btns.Controls.Add(cancel);
                // The empty label takes the first column, so the button row sits under the
                // controls.
                t.Controls.Add(new Label { AutoSize = true, Text = "" });
                t.Controls.Add(btns);
                apply.Click += (a, b) => { ok = true; f.Close(); };
                cancel.Click += (a, b) => f.Close();
                // Escape counts as Cancel and Enter as Apply.
                f.KeyDown += (o, e) => { if (e.KeyCode == Keys.Escape) f.Close(); else if (e.KeyCode == Keys.Enter) { ok = true; f.Close(); } };

                BoqOptionsWindow.Fit(f, t, P);
                // loading is cleared only now, so only the user's own edits raise changed.
                loading = false;
                f.ShowDialog(owner);
            }
            // s has already been edited in place; on false the caller restores its own copy.
            return ok;
        }

        /// <summary>
        /// Takes hex with or without a leading '#'. For example, "1A2B3C" and "#1A2B3C" give the
        /// same colour, and null gives black.
        /// </summary>
        static Color Hex(string hex)
        {
            // Unreadable text shows as black, as the table draws it.
            try { return ColorTranslator.FromHtml("#" + (hex ?? "000000").TrimStart('#')); }
            catch { return Color.Black; }
        }
    }
}
