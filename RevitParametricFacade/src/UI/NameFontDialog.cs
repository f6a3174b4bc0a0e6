/*
 * Shows a modal dialog for picking a label's name, font family, bold/italic bits and size scale,
 * with a live preview. It also defines a feed notice row with clickable pill buttons. The dialog
 * constructor builds every control and collects the installed families into `all`: the default
 * entry first, then curated groups under header rows, then every remaining family. `Fill` copies
 * the rows that match the search text into the list box, `DrawFontItem` renders each row in its
 * own face through the `FontOf` cache, and `PaintPreview` redraws whenever a control changes.
 * After the dialog closes with OK, the caller reads the public properties. `NoticeItem` lays out
 * its buttons while painting and keeps their rectangles for the mouse handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// A name field and a <b>searchable font list</b> (filter as you type, grouped families,
    /// Enter = OK) beside a live preview on the point's own colour — each family is shown
    /// with a Latin and Arabic sample set in itself.
    /// </summary>
    public class NameFontDialog : Form
    {
        public string NameText { get { return tName.Text; } }
        /// <summary>
        /// An empty result stands for the project's default text font, because choosing the Default
        /// row stores "" in `picked`.
        /// </summary>
        public string FontFamilyName { get { return picked ?? ""; } }
        /// <summary>Bold | Italic — bit 1 for bold, bit 2 for italic.</summary>
        public int FontStyleBits
        {
            // Bold alone gives 1, italic alone gives 2, and both give 3; the constructor decodes
            // the incoming style with the same masks.
            get { return (tBold.Checked ? 1 : 0) | (tItalic.Checked ? 2 : 0); }
        }
        /// <summary>
        /// The slider handler rounds this to tenths, but until the slider moves it holds the
        /// constructor's value unrounded.
        /// </summary>
        public double FontScale { get { return scale; } }

        private readonly TextBox tName;
        private readonly TextBox tFind;
        private readonly ListBox list;
        private readonly ToggleSwitch tBold;
        private readonly ToggleSwitch tItalic;
        private readonly SlimSlider sSize;
        private readonly Label lSize;
        private readonly Panel preview;
        /// <summary>The point's colour — a filled disc behind the lettering in the preview.</summary>
        private readonly Color sample;
        private double scale = 1;
        /// <summary>
        /// Empty means the default font; after construction it is never null, since it is set from
        /// the font argument.
        /// </summary>
        private string picked;

        /// <summary>
        /// The full, unfiltered row list in display order, header rows included; `Fill` copies a
        /// filtered subset of it into the list box.
        /// </summary>
        private readonly List<Item> all = new List<Item>();
        /// <summary>
        /// Fonts keyed by family, pixel size and style. The dialog owns them and disposes them when
        /// the cache grows past 600 entries or the form is disposed.
        /// </summary>
        private readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();

        public NameFontDialog(string name, string font, int style, double fontScale, Color sampleColor)
        {
            sample = sampleColor;
            Text = "Pelvatra  ·  " + Loc.T("Name and font");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 560);
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9.5f);
            // Lets the form's KeyDown handler see Enter and Escape before the focused child
            // control handles them.
            KeyPreview = true;

            var head = new Label
            {
                Text = Loc.T("Name and font"), Font = new Font("Segoe UI Semibold", 13f),
                ForeColor = Theme.Text, AutoSize = true, Location = new Point(20, 16),
            };
            var rule = new Panel
            {
                BackColor = Studio.Gold, Location = new Point(22, 46),
                Size = new Size(42, 3),
            };

            var lName = new Label { Text = Loc.T("Name"), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(20, 62) };
            tName = new TextBox { Text = name ?? "", Location = new Point(20, 82), Width = 340, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Input, ForeColor = Theme.Text, Font = new Font("Segoe UI", 11f) };
            // This handler is attached after the Text initializer has run, so it only fires on
            // later edits, by which time `preview` has been assigned.
            tName.TextChanged += delegate
            {
                // Switches the box to right-to-left whenever `TextModel.IsArabic` reports Arabic
                // text, so the name is typed and shown in its reading direction.
                tName.RightToLeft = TextModel.IsArabic(tName.Text) ? RightToLeft.Yes : RightToLeft.No;
                preview.Invalidate();
            };

            var lFont = new Label { Text = Loc.T("Font"), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(20, 120) };
            tFind = new TextBox { Location = new Point(20, 140), Width = 340, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Input, ForeColor = Theme.Text };
            // Placeholder label laid over the empty search box; clicking it focuses the box, and
            // it hides as soon as any text is typed.
            var hint = new Label
            {
                Text = Loc.T("Search fonts..."), ForeColor = Theme.Dim, AutoSize = true,
                BackColor = Theme.Input, Location = new Point(24, 143), Cursor = Cursors.IBeam,
            };
            hint.Click += delegate { tFind.Focus(); };
            // Every keystroke rebuilds the list from `all` through `Fill`.
            tFind.TextChanged += delegate { hint.Visible = tFind.Text.Length == 0; Fill(); };
            list = new ListBox
            {
                Location = new Point(20, 170), Size = new Size(340, 320),
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 30,
                BorderStyle = BorderStyle.None, BackColor = Theme.Card,
                ForeColor = Theme.Text, IntegralHeight = false,
            };
            list.DrawItem += DrawFontItem;
            list.SelectedIndexChanged += delegate
            {
                Item it = list.SelectedItem as Item;
                if (it != null)
                {
                    // Moving the selection one row down raises this event again and picks the
                    // first family under the header. If the header is the last row, the selection
                    // stays on it and `picked` is left unchanged.
                    if (it.Head) // a group header — skip past it, never a pick
                    {
                        if (list.SelectedIndex + 1 < list.Items.Count) list.SelectedIndex = list.SelectedIndex + 1;
                        return;
                    }
                    // The Default row is recognised by its localized text and stored as "".
                    picked = it.Name == Loc.T("Default (the project's text)") ? "" : it.Name;
                    preview.Invalidate();
                }
            };
            list.DoubleClick += delegate
            {
                Item it = list.SelectedItem as Item;
                // A double-click on a family row accepts at once; a double-click on a header is
                // ignored.
                if (it != null && !it.Head) { DialogResult = DialogResult.OK; Close(); }
            };

            tBold = new ToggleSwitch { Text = Loc.T("Bold"), Location = new Point(384, 82), Width = 110, Checked = (style & 1) != 0 };
            tItalic = new ToggleSwitch { Text = Loc.T("Italic"), Location = new Point(500, 82), Width = 110, Checked = (style & 2) != 0 };
            tBold.CheckedChanged += delegate { preview.Invalidate(); };
            tItalic.CheckedChanged += delegate { preview.Invalidate(); };

            var lSz = new Label { Text = Loc.T("Size"), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(384, 120) };
            // A zero or negative incoming scale falls back to 1, which also becomes the slider's
            // start value within its 0.5 to 3 range.
            scale = fontScale > 0 ? fontScale : 1;
            sSize = new SlimSlider { Location = new Point(384, 142), Size = new Size(290, 24), Min = 0.5, Max = 3 };
            sSize.Value = scale;
            lSize = new Label { Text = "× " + scale.ToString("0.0"), ForeColor = Theme.Text, AutoSize = true, Location = new Point(684, 144) };
            sSize.ValueChanged += delegate
            {
                // Rounds to tenths; for example, a slider value of 1.234 becomes 12.34, rounds to
                // 12, and gives 1.2.
                scale = Math.Round(sSize.Value * 10) / 10;
                lSize.Text = "× " + scale.ToString("0.0");
                preview.Invalidate();
            };

            // Assigned only here, after the earlier handlers that invalidate it were wired; those
            // handlers run only after construction.
            preview = new DoubleBufferedPanel { Location = new Point(384, 182), Size = new Size(356, 308) };
            preview.Paint += PaintPreview;

            var ok = new PillButton { Text = Loc.T("Apply"), Fill = Studio.Gold, TextColor = Theme.GoldInk, Location = new Point(620, 508), Size = new Size(120, 36) };
            var cancel = new PillButton { Text = Loc.T("Cancel"), Fill = Color.White, TextColor = Color.FromArgb(28, 28, 30), Border = Theme.Line, Location = new Point(490, 508), Size = new Size(120, 36) };
            // Apply closes with OK, and the caller then reads `NameText`, `FontFamilyName`,
            // `FontStyleBits` and `FontScale`.
            ok.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            var stat = new Label { ForeColor = Theme.Dim, AutoSize = true, Location = new Point(20, 518) };

            Controls.AddRange(new Control[] { head, rule, lName, tName, lFont, hint, tFind, list, tBold, tItalic, lSz, sSize, lSize, preview, ok, cancel, stat });
            // Keeps the placeholder drawn above the search text box it overlaps.
            hint.BringToFront();

            // The list: the curated families that exist on THIS computer first (prose, serif,
            // Arabic, technical), then every other installed family as "All fonts on this computer".
            var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If enumerating the installed fonts throws, `installed` stays empty, and the list
            // holds only the Default row and an "All fonts" header showing a count of 0.
            try
            {
                using (var ic = new System.Drawing.Text.InstalledFontCollection())
                    foreach (FontFamily f in ic.Families) installed.Add(f.Name);
            }
            catch { }
            // Makes sure a family appears once only, even if it is listed in two groups, and keeps
            // curated families out of the remainder list.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            all.Add(new Item { Name = Loc.T("Default (the project's text)") });
            foreach (string[] grp in Groups)
            {
                var live = new List<Item>();
                // Index 0 of each group row is its title, so the families start at index 1.
                for (int i = 1; i < grp.Length; i++)
                    if (installed.Contains(grp[i]) && used.Add(grp[i])) live.Add(new Item { Name = grp[i] });
                // A group with none of its families installed gets no header row.
                if (live.Count == 0) continue;
                all.Add(new Item { Name = Loc.T(grp[0]), Head = true });
                all.AddRange(live);
            }
            var rest = new List<string>();
            foreach (string f in installed) if (!used.Contains(f)) rest.Add(f);
            rest.Sort(StringComparer.OrdinalIgnoreCase);
            // The number in this header counts all installed families, curated ones included, not
            // just the rows below it.
            all.Add(new Item { Name = Loc.T("All fonts on this computer") + " (" + installed.Count + ")", Head = true });
            foreach (string f in rest) all.Add(new Item { Name = f });
            // The footer counts the families installed on this computer.
            stat.Text = installed.Count + " " + Loc.T("fonts");

            // `Fill` then selects this family's row, or the Default row when it is empty.
            picked = font ?? "";
            Fill();

            // With no accept button, Enter typed in the search box does not close the dialog; the
            // KeyDown handler accepts only when the search box lacks focus.
            AcceptButton = null;
            KeyDown += delegate(object o, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
                else if (e.KeyCode == Keys.Enter && !tFind.Focused) { DialogResult = DialogResult.OK; Close(); }
            };

            Theme.Hook(this);
        }

        /// <summary>Filter the list by the search text, keeping the current font selected.</summary>
        private void Fill()
        {
            // The search text is trimmed, so text that is only spaces shows the full list with its
            // headers.
            string f = (tFind.Text ?? "").Trim();
            list.BeginUpdate();
            // Clearing the items raises SelectedIndexChanged with no selected item, which the
            // handler ignores, so `picked` survives the rebuild.
            list.Items.Clear();
            int keep = -1;
            foreach (Item it in all)
            {
                // While a search is active, header rows are always skipped; family rows stay only
                // if their name contains the text, ignoring case.
                if (f.Length > 0 && !(it.Head ? false : it.Name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                list.Items.Add(it);
                // An empty `picked` matches the Default row. Only the first matching row is kept;
                // if the picked family is filtered out, nothing is selected, but `picked` keeps
                // its value.
                if (!it.Head && (it.Name == picked || (string.IsNullOrEmpty(picked) && it.Name == Loc.T("Default (the project's text)"))))
                    if (keep < 0) keep = list.Items.Count - 1;
            }
            list.EndUpdate();
            // Scrolls so the selection sits about four rows below the top; for example, keep = 10
            // gives TopIndex 6, and keep = 2 gives 0.
            if (keep >= 0) { list.SelectedIndex = keep; list.TopIndex = Math.Max(0, keep - 4); }
        }

        private Font FontOf(string fam, float px, FontStyle st)
        {
            // The key joins family, pixel size and style number, so each size and style of a face
            // is cached separately.
            string key = fam + "|" + px + "|" + (int)st;
            Font f;
            if (cache.TryGetValue(key, out f)) return f;
            // If the family lacks the requested style it falls back to Regular, and if it cannot
            // be created at all, to Segoe UI at the same pixel size.
            try { f = new Font(fam, px, st, GraphicsUnit.Pixel); }
            catch
            {
                try { f = new Font(fam, px, FontStyle.Regular, GraphicsUnit.Pixel); }
                catch { f = new Font("Segoe UI", px, GraphicsUnit.Pixel); }
            }
            // Past 600 entries, every cached font is disposed and the cache emptied before the new
            // font is stored.
            if (cache.Count > 600)
            {
                foreach (Font old in cache.Values) old.Dispose();
                cache.Clear();
            }
            cache[key] = f;
            return f;
        }

        private void DrawFontItem(object sender, DrawItemEventArgs e)
        {
            // Guards against the index of -1 that an empty list can pass.
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            Item it = (Item)list.Items[e.Index];
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Header rows never draw as selected, even while the list briefly selects one.
            bool sel = (e.State & DrawItemState.Selected) != 0 && !it.Head;
            using (var b = new SolidBrush(sel ? Color.FromArgb(70, Studio.Gold) : it.Head ? Theme.Bg : Theme.Card))
                g.FillRectangle(b, e.Bounds);

            if (it.Head)
            {
                using (var b = new SolidBrush(Studio.Gold))
                using (var f = new Font("Segoe UI Semibold", 8.5f))
                    g.DrawString(it.Name.ToUpperInvariant(), f, b, e.Bounds.X + 8, e.Bounds.Y + 9);
                return;
            }

            // A 3-pixel gold bar on the left edge, inset 4 pixels top and bottom, marks the
            // selected row.
            if (sel)
                using (var b = new SolidBrush(Studio.Gold))
                    g.FillRectangle(b, e.Bounds.X, e.Bounds.Y + 4, 3, e.Bounds.Height - 8);

            bool def = it.Name == Loc.T("Default (the project's text)");
            // The Default row is shown in Segoe UI, and every other row is set in the family it
            // names.
            Font font = def ? FontOf("Segoe UI", 14f, FontStyle.Regular) : FontOf(it.Name, 15f, FontStyle.Regular);

            using (var b = new SolidBrush(Theme.Text))
            using (var fmt = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(it.Name, font, b, new RectangleF(e.Bounds.X + 12, e.Bounds.Y, e.Bounds.Width - 70, e.Bounds.Height), fmt);

            // A short Arabic+Latin tag set in the family itself — so a face with an Arabic cut
            // proves it on site, and every face proves its Latin.
            Font tag = def ? FontOf("Segoe UI", 12f, FontStyle.Regular) : FontOf(it.Name, 12f, FontStyle.Regular);
            // The tag is right-aligned in a 62-pixel box, 8 pixels in from the row's right edge.
            using (var b = new SolidBrush(Theme.Muted))
            using (var fmt = new StringFormat { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Far })
                g.DrawString("Aa أب", tag, b, new RectangleF(e.Bounds.Right - 70, e.Bounds.Y, 62, e.Bounds.Height), fmt);
        }

        /// <summary>A live sample of the label on its own mark: the point's colour disc, the
        /// name set in the family, with the size and weight chosen here.</summary>
        private void PaintPreview(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            int w = preview.Width, h = preview.Height;
            Studio.Backdrop(g, w, h);

            // The disc's radius is 0.38 of the panel's shorter side; at 356 by 308 that gives r ≈
            // 117, with its centre at (178, 148).
            float r = Math.Min(w, h) * 0.38f;
            var c = new PointF(w / 2f, h / 2f - 6);
            using (var fill = new SolidBrush(Color.FromArgb(110, sample)))
                g.FillEllipse(fill, c.X - r, c.Y - r, 2 * r, 2 * r);
            using (var pen = new Pen(sample, 2))
                g.DrawEllipse(pen, c.X - r, c.Y - r, 2 * r, 2 * r);

            string txt = string.IsNullOrEmpty(tName.Text) ? Loc.T("Name") : tName.Text;
            FontStyle st = FontStyle.Regular;
            if (tBold.Checked) st |= FontStyle.Bold;
            if (tItalic.Checked) st |= FontStyle.Italic;
            // The text is fitted into a box 1.6r wide and 1.2r high inside the disc; an empty
            // `picked` passes null for the family, and the chosen scale is enlarged 1.6 times for
            // the preview.
            using (var b = new SolidBrush(Color.White))
                SketchCanvas.FitText(g, txt, new RectangleF(c.X - r * 0.8f, c.Y - r * 0.6f, r * 1.6f, r * 1.2f), c, b, Color.Transparent,
                    string.IsNullOrEmpty(picked) ? null : picked, FontStyleBits, scale * 1.6);

            // A caption 24 pixels above the bottom edge repeats the family, weight and scale in
            // words.
            using (var b = new SolidBrush(Theme.Muted))
            using (var f = new Font("Segoe UI", 8.5f))
                g.DrawString((string.IsNullOrEmpty(picked) ? Loc.T("Default font") : picked)
                    + (tBold.Checked ? " · " + Loc.T("Bold") : "") + (tItalic.Checked ? " · " + Loc.T("Italic") : "") + "  · × " + scale.ToString("0.0"),
                    f, b, 10, h - 24);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The name box gets focus with its text selected, so typing replaces the current name
            // at once.
            tName.Focus();
            tName.SelectAll();
        }

        /// <summary>The curated families, by group; the first entry of each row is the group's
        /// title. Only those installed are listed, the rest of the installed families follow.</summary>
        private static readonly string[][] Groups = {
            new[] { "Professional · Sans", "Segoe UI", "Helvetica Neue", "Helvetica", "Arial", "Avenir Next", "Avenir", "Futura", "Gill Sans MT", "Gill Sans", "Franklin Gothic Medium", "Century Gothic", "Bahnschrift", "Calibri", "Candara", "Corbel", "Tahoma", "Verdana", "Trebuchet MS", "Montserrat", "Roboto", "Open Sans", "Lato", "Inter", "Poppins", "Source Sans Pro", "Source Sans 3", "Noto Sans", "DIN", "DIN Alternate", "Univers", "Frutiger", "Myriad Pro", "Segoe UI Semibold", "Segoe UI Light" },
            new[] { "Professional · Serif", "Garamond", "EB Garamond", "Georgia", "Times New Roman", "Cambria", "Palatino Linotype", "Book Antiqua", "Baskerville Old Face", "Bodoni MT", "Didot", "Constantia", "Perpetua", "Rockwell", "Playfair Display", "Sitka Text", "Bookman Old Style" },
            new[] { "Arabic", "Dubai", "Sakkal Majalla", "Traditional Arabic", "Simplified Arabic", "Arabic Typesetting", "Aldhabi", "Andalus", "Urdu Typesetting", "Cairo", "Tajawal", "Amiri", "Almarai", "Noto Naskh Arabic", "Noto Kufi Arabic", "Noto Sans Arabic", "IBM Plex Sans Arabic", "Lateef", "Scheherazade New" },
            new[] { "Technical", "Consolas", "Cascadia Code", "Cascadia Mono", "JetBrains Mono", "Lucida Console", "Courier New", "OCR A Extended" },
        };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes every cached font along with the form; each Dispose is guarded so that
                // one failure does not stop the rest.
                foreach (Font f in cache.Values) { try { f.Dispose(); } catch { } }
                cache.Clear();
            }
            base.Dispose(disposing);
        }

        private class Item
        {
            public string Name;
            /// <summary>A group header row — shown, but never selected/applied.</summary>
            public bool Head;
            /// <summary>
            /// The list box uses this text for its items, such as the value of SelectedItem's
            /// display name.
            /// </summary>
            public override string ToString() { return Name; }
        }

        /// <summary>A double-buffered panel for the flicker-free preview.</summary>
        private class DoubleBufferedPanel : Panel
        {
            /// <summary>
            /// ResizeRedraw repaints the whole preview on resize, since its layout depends on the
            /// panel's size.
            /// </summary>
            public DoubleBufferedPanel() { DoubleBuffered = true; ResizeRedraw = true; }
        }
    }

    /// <summary>The feed's notice row — an explanation with pill actions, the last one
    /// highlighted.</summary>
    internal class NoticeItem : FeedItem
    {
        private readonly string text;
        /// <summary>
        /// `labels` and `actions` are parallel: the button showing labels[i] runs actions[i], and a
        /// null action makes that button do nothing.
        /// </summary>
        private readonly string[] labels;
        private readonly Action[] actions;
        /// <summary>
        /// Button rectangles from the last paint, in label order; the list is empty until the first
        /// paint, so clicks before then do nothing.
        /// </summary>
        private readonly List<Rectangle> hits = new List<Rectangle>();

        public NoticeItem(string text, string[] labels, Action[] actions)
        {
            this.text = text;
            this.labels = labels;
            this.actions = actions;
            Cursor = Cursors.Default;
        }

        public override int Measure(int width)
        {
            // The height is the wrapped text, measured 28 pixels narrower than the row for
            // padding, plus 62 pixels for margins and the button row.
            Size s = Ch.Measure(text, Ch.Small, width - Ch.P(28), false);
            return s.Height + Ch.P(62);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ch.Bg);
            Ch.Fill(g, new Rectangle(0, 0, Width - 1, Height - 1), Ch.P(12f), Ch.Card, Ch.Line);
            Ch.Draw(g, text, Ch.Small, new Rectangle(Ch.P(14), Ch.P(12), Width - Ch.P(28), Height), Ch.Muted, false);
            hits.Clear();
            // Buttons are laid out from the right edge leftward, 42 pixels up from the bottom, so
            // the last label sits rightmost and is the one drawn in gold.
            int x = Width - Ch.P(14), y = Height - Ch.P(42);
            for (int i = labels.Length - 1; i >= 0; i--)
            {
                int ww = TextRenderer.MeasureText(labels[i], Ch.Semi).Width + Ch.P(26);
                var r = new Rectangle(x - ww, y, ww, Ch.P(30));
                bool over = i == labels.Length - 1;
                Ch.Fill(g, r, Ch.P(8f), over ? Ch.Gold : Ch.Card2, over ? Color.Empty : Ch.Line);
                TextRenderer.DrawText(g, labels[i], Ch.Semi, r, over ? Color.FromArgb(24, 22, 18) : Ch.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                // Inserting at the front undoes the right-to-left loop order, so hits[i] lines up
                // with labels[i] and actions[i].
                hits.Insert(0, r);
                x -= ww + Ch.P(8);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            bool any = false;
            // Shows the hand cursor only while the pointer is over a button rectangle.
            foreach (Rectangle r in hits) if (r.Contains(e.Location)) any = true;
            Cursor = any ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            for (int i = 0; i < hits.Count; i++)
                if (hits[i].Contains(e.Location) && actions[i] != null)
                {
                    Action a = actions[i];
                    // The row is disabled before its action runs, so it stops taking mouse input
                    // and the action cannot fire twice.
                    Enabled = false;
                    a();
                    break;
                }
            base.OnMouseClick(e);
        }
    }
}
