/*
 * Shows a modal dialog where each family type can be given its own colour or material; it writes
 * into the palette and calls the changed callback after each edit. Each entry of types is read as
 * an id, a display name whose text before the first "  ·  " is its category, and a third field
 * shown in brackets. The search box and category list filter the rows, and fill rebuilds them
 * whenever either changes. The Auto colours and Clear buttons act only on the rows the current
 * filter shows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;
namespace RevitParametricFacade.UI
{
    public static class TypeColorsWindow
    {
        // One colour per family type, so each instance of it draws in that
        // shade. A type left without a colour keeps its category colour.
        public static void Run(IWin32Window owner, List<string[]> types, DiagramPalette p, Action changed)
        {
            using (var f = new Form())
            {
                Theme.Hook(f);
                f.Text = "Pelvatra - Colour by type";
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.ShowIcon = false; f.MaximizeBox = false; f.MinimizeBox = false;
                f.Font = new Font("Segoe UI", 9.0f);
                // KeyPreview lets the form see Escape even while the search box or list has focus.
                f.BackColor = Color.FromArgb(250, 249, 245); f.KeyPreview = true;
                f.ClientSize = new Size(HiDpi.P(560), HiDpi.P(520));
                var small = new Font("Segoe UI", 8.5f);

                var head = new Label { Text = Loc.T("Colour by type"),
                    Font = new Font("Georgia", 13f), AutoSize = true, Location = new Point(HiDpi.P(18), HiDpi.P(12)) };
                var hint = new Label { Text = Loc.T("Each floor type, wall type or any family type in its own colour. Empty = its category colour."),
                    AutoSize = true, MaximumSize = new Size(HiDpi.P(520), 0),
                    ForeColor = Color.FromArgb(122, 118, 108),
                    Font = small, Location = new Point(HiDpi.P(18), HiDpi.P(42)) };

                var search = new TextBox { Location = new Point(HiDpi.P(18), HiDpi.P(78)), Width = HiDpi.P(200), BorderStyle = BorderStyle.FixedSingle };
                var cat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
                    Location = new Point(HiDpi.P(228), HiDpi.P(77)), Width = HiDpi.P(150), FlatStyle = FlatStyle.Flat, Font = small };
                var auto = new PillButton { Text = Loc.T("Auto colours"), Location = new Point(HiDpi.P(386), HiDpi.P(74)), Size = new Size(HiDpi.P(100), HiDpi.P(28)), Fill = f.BackColor, TextColor = Color.FromArgb(24,24,22), Border = Color.FromArgb(184,151,95) };
                var clear = new PillButton { Text = Loc.T("Clear"), Location = new Point(HiDpi.P(492), HiDpi.P(74)), Size = new Size(HiDpi.P(52), HiDpi.P(28)), Fill = f.BackColor, TextColor = Color.FromArgb(24,24,22), Border = Color.FromArgb(226,223,214) };
                var list = new Panel { Location = new Point(HiDpi.P(18), HiDpi.P(112)),
                    Size = new Size(HiDpi.P(526), HiDpi.P(350)), AutoScroll = true, BorderStyle = BorderStyle.FixedSingle };
                var done = new PillButton { Text = Loc.T("Done"), Location = new Point(HiDpi.P(444), HiDpi.P(474)), Size = new Size(HiDpi.P(100), HiDpi.P(34)),
                    Fill = Color.FromArgb(24, 24, 22), TextColor = Color.FromArgb(244, 239, 230) };
                f.Controls.AddRange(new Control[] { head, hint, search, cat, auto, clear, list, done });
                done.Click += (a, b) => f.Close();
                f.KeyDown += (o, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };

                var cats = new List<string>();
                // The category is the text before the first separator, or the whole name if there
                // is none; repeated categories are added once.
                foreach (var t in types) { var c = t[1].Split(new string[] { "  ·  " }, StringSplitOptions.None)[0];
                    if (!cats.Contains(c)) cats.Add(c); }
                cats.Sort();
                cat.Items.Add(Loc.T("All categories"));
                foreach (var c in cats) cat.Items.Add(c);
                // Opens on Floors when that category exists; otherwise index 0, which is All
                // categories.
                cat.SelectedIndex = cats.Contains("Floors") ? cat.Items.IndexOf("Floors") : 0;

                var swatches = new List<Panel>();
                Action fill = null;
                Func<string[], bool> shown = (t) =>
                {
                    var c = t[1].Split(new string[] { "  ·  " }, StringSplitOptions.None)[0];
                    // Index 0 is All categories, so only a real category choice filters.
                    if (cat.SelectedIndex > 0 && c != (string)cat.SelectedItem) return false;
                    var q = search.Text.Trim();
                    // An empty search keeps every row; otherwise the search matches anywhere in
                    // the name, category prefix included, ignoring case.
                    return q.Length == 0 || t[1].IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;
                };
                fill = () =>
                {
                    list.SuspendLayout();
                    // The controls are copied before clearing because Clear removes them without
                    // disposing them, and disposing while enumerating list.Controls would change
                    // the collection being walked.
                    var old = new List<Control>(); foreach (Control oc in list.Controls) old.Add(oc);
                    list.Controls.Clear(); foreach (var oc in old) oc.Dispose(); swatches.Clear();
                    // y starts at 4 and grows by one row per type shown, so it is still 4
                    // afterwards only when the filter matched nothing.
                    int y = 4, row = HiDpi.P(28);
                    foreach (var t in types)
                    {
                        if (!shown(t)) continue;
                        // Each row's handlers capture their own uid, so a click always acts on the
                        // type in that row.
                        var uid = t[0];
                        var sw = new Panel { Location = new Point(6, y + 3), Size = new Size(HiDpi.P(34), HiDpi.P(20)),
                            BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand,
                            BackColor = p.TypeColor(uid) != null ? DiagramPalette.C(p.TypeColor(uid)) : Color.Transparent };
                        sw.Paint += (o, e) =>
                        {
                            // An empty swatch gets a grey diagonal stroke, which marks it as using
                            // its category colour.
                            if (p.TypeColor(uid) == null)
                                using (var pen = new Pen(Color.FromArgb(150, 150, 150)))
                                    e.Graphics.DrawLine(pen, 0, sw.Height - 1, sw.Width - 1, 0);
                        };
                        // When the owner is not a DiagramWindow, design is null and a click goes
                        // straight to the colour dialog.
                        var design = owner as DiagramWindow;
                        Action pick = () =>
                        {
                            // The dialog opens on the type's current colour, or on gold when it
                            // has none.
                            using (var cd = new ColorDialog { Color = p.TypeColor(uid) != null ? DiagramPalette.C(p.TypeColor(uid)) : Color.Gold, FullOpen = true })
                                if (cd.ShowDialog(f) == DialogResult.OK)
                                {
                                    p.SetTypeColor(uid, DiagramPalette.H(cd.Color));
                                    // A newly picked colour clears any material on this type's
                                    // slot.
                                    p.SetMaterial("type:" + uid, null);
                                    sw.BackColor = cd.Color; sw.Invalidate(); changed();
                                }
                        };
                        sw.MouseUp += (a, b) =>
                        {
                            if (design == null) { pick(); return; }
                            // Besides pick, the menu gets a callback that re-reads the material
                            // stored for this slot and updates the swatch to match.
                            var m = design.SlotMenu("type:" + uid, pick, () =>
                            {
                                // A type without a colour takes the colour of
                                // the material it was given.
                                var mat = p.MaterialOf("type:" + uid);
                                // The material id is looked up in the first field of
                                // design.RevitMaterials; the third field holds the colour used
                                // below.
                                var rm = mat != null ? design.RevitMaterials.Find(z => z[0] == mat) : null;
                                if (rm != null)
                                {
                                    sw.BackColor = DiagramPalette.C(rm[2]);
                                    // The material's colour becomes the type colour only if the
                                    // type has none, though the swatch shows the material colour
                                    // either way.
                                    if (p.TypeColor(uid) == null) p.SetTypeColor(uid, rm[2]);
                                }
                                sw.Invalidate();
                                changed();
                            });
                            m.Show(sw, new Point(0, sw.Height));
                        };
                        // This second Paint handler runs after the diagonal one, so the material
                        // mark is drawn on top of it.
                        sw.Paint += (o, e) => DiagramWindow.SwatchMark(e.Graphics, sw, p.MaterialOf("type:" + uid));
                        // UseMnemonic is off so an ampersand in a type name shows as written.
                        var lab = new Label { Text = t[1] + "   (" + t[2] + ")", AutoSize = false, AutoEllipsis = true, Location = new Point(HiDpi.P(48), y + 5),
                            Size = new Size(HiDpi.P(420), HiDpi.P(18)), Font = small, UseMnemonic = false };
                        var clr = new Label { Text = "×", AutoSize = true, Location = new Point(HiDpi.P(480), y + 2), Cursor = Cursors.Hand,
                            Font = new Font("Segoe UI", 11f), ForeColor = Color.FromArgb(150, 146, 136) };
                        clr.Click += (a, b) =>
                        {
                            // Clicking the cross calls changed only if the type actually had a
                            // colour or material to remove.
                            if (p.TypeColor(uid) != null || p.MaterialOf("type:" + uid) != null)
                            {
                                p.SetTypeColor(uid, null); p.SetMaterial("type:" + uid, null);
                                sw.BackColor = Color.Transparent; sw.Invalidate(); changed();
                            }
                        };
                        list.Controls.Add(sw); list.Controls.Add(lab); list.Controls.Add(clr);
                        swatches.Add(sw); y += row;
                    }
                    // The empty-list label appears only when no row was added.
                    if (y == 4) list.Controls.Add(new Label { Text = Loc.T("No family types match."), AutoSize = true, Location = new Point(8, 8), ForeColor = Color.FromArgb(122, 118, 108) });
                    list.ResumeLayout();
                };

                search.TextChanged += (a, b) => fill();
                cat.SelectedIndexChanged += (a, b) => fill();
                // k counts only the shown types, so colours are handed out in list order and wrap
                // after twelve: with 14 rows, the 13th and 14th reuse the first two colours.
                // Materials are left as they were.
                auto.Click += (a, b) => { int k = 0; foreach (var t in types) if (shown(t)) p.SetTypeColor(t[0], Auto[k++ % Auto.Length]); fill(); changed(); };
                // Clear removes both colour and material, but only for the rows the filter shows.
                clear.Click += (a, b) => { foreach (var t in types) if (shown(t)) { p.SetTypeColor(t[0], null); p.SetMaterial("type:" + t[0], null); } fill(); changed(); };
                // The first fill runs before ShowDialog so the list is built when the form
                // appears.
                fill();
                f.ShowDialog(owner);
            }
        }

        /// <summary>
        /// The twelve colours Auto colours cycles through, stored through SetTypeColor as they are.
        /// </summary>
        private static readonly string[] Auto = new string[] { "DFC67B","7FB3D5","E59866","82C99B","C39BD3","F1948A","76D7C4","F7DC6F","AAB7B8","D98880","85C1E9","BB8FCE" };
    }
}
