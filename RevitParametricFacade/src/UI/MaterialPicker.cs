/*
 * Shows a modal dialog that lists the materials passed in and returns the one the user picks. Each
 * entry in mats is read by position: element 0 is what gets returned, element 1 is the text that
 * is shown and searched, and element 2 is a colour key for the swatch. The fill closure rebuilds
 * the list from mats every time the search text changes. The accept closure stores the selected
 * entry's element 0 and closes the dialog. Pick returns that stored value, or null if the dialog
 * closes any other way.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;
using View = System.Windows.Forms.View;

namespace RevitParametricFacade.UI
{
    public static class MaterialPicker
    {
        /// <summary>
        /// A native picker listing every material handed in. The search filters
        /// the list by name, and the picked value goes back verbatim, so apply
        /// and restore round-trip exactly.
        /// </summary>
        public static string Pick(System.Windows.Forms.IWin32Window owner, List<string[]> mats)
        {
            using (Form f = new Form())
            {
                Theme.Hook(f);
                f.Text = "Pelvatra - Revit material";
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.ShowIcon = false;
                f.MaximizeBox = f.MinimizeBox = false;
                f.Font = new Font("Segoe UI", 9);
                f.BackColor = Color.FromArgb(250, 249, 245);
                f.ClientSize = new Size(HiDpi.P(420), HiDpi.P(480));
                // KeyPreview lets the form's KeyDown handler see Escape and Enter even while the
                // search box or the list has focus.
                f.KeyPreview = true;

                Label t = new Label
                {
                    Text = Loc.T("Revit material"),
                    Font = new Font("Georgia", 13),
                    AutoSize = true,
                    Location = new Point(HiDpi.P(16), HiDpi.P(12))
                };
                TextBox search = new TextBox
                {
                    Location = new Point(HiDpi.P(16), HiDpi.P(46)),
                    Width = HiDpi.P(388),
                    BorderStyle = BorderStyle.FixedSingle
                };
                ImageList il = new ImageList
                {
                    ImageSize = new Size(HiDpi.P(28), HiDpi.P(16)),
                    ColorDepth = ColorDepth.Depth24Bit
                };
                ListView lv = new ListView
                {
                    Location = new Point(HiDpi.P(16), HiDpi.P(76)),
                    Size = new Size(HiDpi.P(388), HiDpi.P(340)),
                    View = View.Details,
                    HeaderStyle = ColumnHeaderStyle.None,
                    FullRowSelect = true,
                    MultiSelect = false,
                    SmallImageList = il,
                    BorderStyle = BorderStyle.FixedSingle
                };
                // This single column has a hidden header, so each row shows only its swatch and
                // its element-1 text.
                lv.Columns.Add("", HiDpi.P(360));
                PillButton go = new PillButton
                {
                    Text = Loc.T("Use"),
                    Size = new Size(HiDpi.P(96), HiDpi.P(34)),
                    Location = new Point(HiDpi.P(308), HiDpi.P(430)),
                    Fill = Color.FromArgb(24, 24, 22),
                    TextColor = Color.FromArgb(244, 239, 230)
                };
                PillButton cancel = new PillButton
                {
                    Text = Loc.T("Cancel"),
                    Size = new Size(HiDpi.P(96), HiDpi.P(34)),
                    Location = new Point(HiDpi.P(202), HiDpi.P(430)),
                    Fill = f.BackColor,
                    TextColor = Color.FromArgb(24, 24, 22),
                    Border = Color.FromArgb(226, 223, 214)
                };
                f.Controls.AddRange(new Control[] { t, search, lv, go, cancel });

                // One swatch per distinct colour key, shared by every material
                // with that key, drawn in the diagram's shared palette.
                // Indexing by key keeps the ImageList small.
                Dictionary<string, int> img = new Dictionary<string, int>();

                Action fill = () =>
                {
                    lv.BeginUpdate();
                    lv.Items.Clear();
                    // The query is trimmed, so a blank or whitespace-only search lists every
                    // material.
                    string q = search.Text.Trim();
                    foreach (string[] m in mats)
                    {
                        // The match is a case-insensitive substring test on element 1 using the
                        // current culture. Every entry also needs at least three elements, because
                        // element 2 is read below.
                        if (q.Length > 0 && m[1].IndexOf(q,
                            StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                        int idx;
                        // The img dictionary lives outside fill, so a swatch is drawn only once
                        // per colour key across all searches. Refilling reuses existing images,
                        // and the ImageList grows only when a new key appears.
                        if (!img.TryGetValue(m[2], out idx))
                        {
                            Bitmap sw = new Bitmap(il.ImageSize.Width,
                                                   il.ImageSize.Height);
                            using (Graphics g = Graphics.FromImage(sw))
                            {
                                g.Clear(DiagramPalette.C(m[2]));
                                g.DrawRectangle(Pens.Gray, 0, 0,
                                    sw.Width - 1, sw.Height - 1);
                            }
                            il.Images.Add(sw);
                            // The new bitmap was just appended, so its index is the last one. For
                            // example, the third distinct key gets index 2.
                            idx = il.Images.Count - 1;
                            img[m[2]] = idx;
                        }
                        // Element 0 is stored in Tag, and accept returns it, so the returned value
                        // can differ from the name the user sees.
                        lv.Items.Add(new ListViewItem(m[1], idx) { Tag = m[0] });
                    }
                    lv.EndUpdate();
                };
                // The first fill runs before TextChanged is hooked up, so the list is already
                // populated when the dialog opens.
                fill();
                search.TextChanged += (s, e) => fill();

                // pick stays null unless accept runs with a row selected. Cancel, Escape and
                // closing the window therefore all return null.
                string pick = null;
                Action accept = () =>
                {
                    // Pressing Enter or Use with no row selected does nothing, and the dialog
                    // stays open.
                    if (lv.SelectedItems.Count > 0)
                    {
                        pick = (string)lv.SelectedItems[0].Tag;
                        f.Close();
                    }
                };
                go.Click += (s, e) => accept();
                lv.DoubleClick += (s, e) => accept();
                cancel.Click += (s, e) => f.Close();
                f.KeyDown += (s, e) =>
                {
                    if (e.KeyCode == Keys.Escape) f.Close();
                    else if (e.KeyCode == Keys.Enter) accept();
                };
                // Focusing the search box once the form is shown means typing starts filtering
                // straight away.
                f.Shown += (s, e) => search.Focus();
                // ShowDialog blocks until f.Close is called. The return then happens before the
                // using block disposes the form.
                f.ShowDialog(owner);
                return pick;
            }
        }
    }
}
