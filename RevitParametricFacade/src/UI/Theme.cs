/*
 * Recolours WinForms windows from a light palette to a dark one with a gold accent, and draws a
 * toggle switch in the same palette. Hook waits for a form's Load event. Apply then walks the
 * control tree and themes each control once, remembering visited controls in a weak table and
 * subscribing to ControlAdded so that children added later are themed too. One picks a treatment
 * for each control type. Back, Fore and Border map a colour by its average brightness, and only
 * greyish colours (a channel spread under 34) are remapped, so accent and status colours pass
 * through. ToggleSwitch paints itself with the palette fields and grows its height to fit its
 * wrapped text.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    public static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(20, 20, 20);
        public static readonly Color Area = Color.FromArgb(25, 25, 25);
        public static readonly Color Card = Color.FromArgb(30, 30, 30);
        public static readonly Color Card2 = Color.FromArgb(40, 40, 40);
        public static readonly Color Input = Color.FromArgb(36, 36, 36);
        public static readonly Color Line = Color.FromArgb(54, 54, 54);
        public static readonly Color Track = Color.FromArgb(66, 66, 66);

        public static readonly Color Text = Color.FromArgb(236, 234, 228);
        public static readonly Color Muted = Color.FromArgb(146, 142, 134);
        public static readonly Color Dim = Color.FromArgb(104, 102, 98);

        public static readonly Color Gold = Color.FromArgb(207, 174, 114);
        public static readonly Color GoldInk = Color.FromArgb(24, 22, 18);

        public static readonly Color Green = Color.FromArgb(76, 195, 138);
        public static readonly Color Red = Color.FromArgb(229, 83, 75);

        /// <summary>
        /// Marks controls that are already themed, so that Walk styles and subscribes each control
        /// at most once. The weak keys let disposed controls be collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> done = new ConditionalWeakTable<Control, object>();
        /// <summary>
        /// Maps a source image to its rewritten copy, so the pixel pass runs once per image. Images
        /// that LightLogo rejects are not stored, so they are checked again on every call.
        /// </summary>
        private static readonly ConditionalWeakTable<Image, Image> lightened = new ConditionalWeakTable<Image, Image>();

        /// <summary>
        /// Integer mean of the three channels, from 0 to 255, ignoring alpha; for example,
        /// (207,174,114) gives 165.
        /// </summary>
        private static int Lum(Color c) { return (c.R + c.G + c.B) / 3; }
        /// <summary>
        /// Spread between the largest and smallest channel. Gold gives 207-114=93, so it is not
        /// greyish, while (200,200,210) gives 10.
        /// </summary>
        private static int Chroma(Color c) { return Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)); }
        private static bool Greyish(Color c) { return Chroma(c) < 34; }

        // Dark surface for a light or grey surface.
        public static Color Back(Color c)
        {
            // Empty or translucent colours are returned unchanged by every mapping method, so
            // transparent backgrounds stay transparent.
            if (c.IsEmpty || c.A < 255) return c;
            int l = Lum(c);
            // A coloured surface is only replaced when it is near white (mean over 215); other
            // coloured surfaces are kept.
            if (!Greyish(c)) return l > 215 ? Card2 : c;
            // Thresholds run from brightest to darkest and the first match wins: 255 becomes Card,
            // 250 becomes Bg, 240 becomes Area, 210 becomes Card2 and 160 becomes Track. Greys
            // under 150 are kept.
            if (l >= 253) return Card;
            if (l >= 246) return Bg;
            if (l >= 236) return Area;
            if (l >= 200) return Card2;
            if (l >= 150) return Track;
            return c;
        }

        public static Color Fore(Color c)
        {
            if (c.IsEmpty || c.A < 255) return c;
            if (!Greyish(c)) return c;             // keep accent / status colours
            int l = Lum(c);
            // Dark grey text becomes light, and the order of emphasis is inverted: black (mean 0)
            // becomes Text, 128 becomes Muted, 180 becomes Dim, and anything above 195 is kept.
            if (l <= 75) return Text;
            if (l <= 150) return Muted;
            if (l <= 195) return Dim;
            return c;
        }

        public static Color Border(Color c)
        {
            if (c.IsEmpty || c.A < 255) return c;
            if (!Greyish(c)) return c;
            // Light grey borders (mean 150 or more) become Line, while darker grey borders are
            // kept as they are.
            return Lum(c) < 150 ? c : Line;
        }

        // Status pill colours: a dark solid fill becomes gold, a light grey fill
        // becomes the card surface, and the text is kept readable on the result.
        public static void Pill(Color fill, Color text, Color border, out Color f, out Color t, out Color b)
        {
            // In the gold case the border is set to Empty, and the caller's border colour is
            // ignored.
            if (DarkSolid(fill)) { f = Gold; t = GoldInk; b = Color.Empty; return; }
            // An empty fill also becomes Card2, while a coloured or dark grey fill is kept.
            if (!fill.IsEmpty && fill.A == 255 && Greyish(fill) && Lum(fill) >= 150) f = Card2;
            else f = fill.IsEmpty ? Card2 : fill;
            // Text colour follows the resulting fill. On a light fill (mean over 150), light text
            // is kept and anything else becomes GoldInk. On a dark fill, grey text up to mean 200
            // goes through Fore, and brighter grey or coloured text is kept.
            bool blackText = Lum(f) > 150;
            if (blackText) t = Lum(text) > 150 ? text : GoldInk;
            else t = Greyish(text) ? (Lum(text) > 200 ? text : Fore(text)) : text;
            b = Border(border);
        }

        // A logo drawn with dark ink for a white page turns into a black silhouette on
        // a dark surface. Rewrite the ink rather than redraw it: coloured pixels stay
        // untouched.
        public static Image LightLogo(Image img)
        {
            Image done;
            if (lightened.TryGetValue(img, out done)) return done;
            Bitmap src = img as Bitmap;
            // Images that are not bitmaps, and bitmaps over 1,440,000 pixels, return null; the
            // caller then keeps the original image.
            if (src == null || src.Width * src.Height > 1200 * 1200) return null;

            int faint = 0, ink = 0, dark = 0;
            // Samples about 40,000 pixels. A 1000x800 image gives a step of 20, visiting every
            // 20th pixel in row-major order through i % Width and i / Width.
            int step = Math.Max(1, src.Width * src.Height / 40000);
            for (int i = 0; i < src.Width * src.Height; i += step)
            {
                Color c = src.GetPixel(i % src.Width, i / src.Width);
                // Alpha under 20 counts as transparent background. Every other pixel counts as
                // ink, and dark grey ink (mean under 110) is also counted separately.
                if (c.A < 20) { faint++; continue; }
                ink++;
                if (Greyish(c) && Lum(c) < 110) dark++;
            }
            // Only a mostly-transparent graphic with dark grey ink is rewritten.
            if (faint < (faint + ink) / 5 || ink == 0 || dark < ink / 3) return null;

            // Writes into a new 32-bit ARGB bitmap, so the source stays untouched and each pixel
            // keeps its alpha. Thresholds are wider than in the sampling: grey under 140 takes the
            // Text colour, while greys from 140 to 200 and coloured pixels are copied unchanged.
            Bitmap dst = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int y = 0; y < src.Height; y++)
                for (int x = 0; x < src.Width; x++)
                {
                    Color c = src.GetPixel(x, y);
                    if (c.A > 0 && Greyish(c) && Lum(c) < 140)
                        dst.SetPixel(x, y, Color.FromArgb(c.A, Text.R, Text.G, Text.B));
                    else if (c.A > 0 && Greyish(c) && Lum(c) > 200)
                        // Light grey pixels become the surface itself.
                        dst.SetPixel(x, y, Color.FromArgb(c.A, Card2.R, Card2.G, Card2.B));
                    else dst.SetPixel(x, y, c);
                }
            lightened.Add(img, dst);
            return dst;
        }

        public static bool DarkSolid(Color c)
        {
            // True for an opaque grey with mean under 60, such as (30,30,30) or black. Pill and
            // the button branch of One use it to spot dark filled buttons.
            return !c.IsEmpty && c.A == 255 && Greyish(c) && Lum(c) < 60;
        }

        // Nothing is recoloured until a window's Load event.
        public static void Hook(Form f)
        {
            if (f == null) return;
            // Called for every non-null form, including the chat window that is skipped below.
            RoundFrame.Hook(f);
            // The chat window is not recoloured here.
            if (f is AiChatWindow) return;
            // Because Apply runs at Load, colours assigned while the form is built are already in
            // place when they are mapped.
            f.Load += delegate { Apply(f); };
        }

        public static void Apply(Control root)
        {
            if (root == null) return;
            // Any exception stops the walk silently, so the window still opens but may be only
            // partly themed.
            try { Walk(root); } catch { }
        }

        private static void Walk(Control c)
        {
            object marked;
            if (!done.TryGetValue(c, out marked))
            {
                // The mark is set before One runs and before the subscription, so a later Walk of
                // the same control does not style it twice or add a second handler.
                done.Add(c, null);
                One(c);
                c.ControlAdded += delegate(object s, ControlEventArgs e)
                {
                    try { Walk(e.Control); } catch { }
                };
            }
            // Children are visited even when the parent was already marked, so an already themed
            // tree still reaches any unmarked descendants.
            foreach (Control k in c.Controls) Walk(k);
        }

        private static void One(Control c)
        {
            Color bg = c.BackColor, fg = c.ForeColor;

            // Pill buttons keep their colours and are only repainted.
            if (c is PillButton) { c.Invalidate(); return; }

            Button btn = c as Button;
            if (btn != null)
            {
                // A dark filled button with light text (mean over 180) turns gold with dark ink.
                // Otherwise, light grey backs (mean 200 or more) go straight to Card2 instead of
                // through the finer tiers of Back.
                if (DarkSolid(bg) && Lum(fg) > 180)
                { btn.BackColor = Gold; btn.ForeColor = GoldInk; }
                else
                { btn.BackColor = (Lum(bg) >= 200 && Greyish(bg)) ? Card2 : Back(bg); btn.ForeColor = Fore(fg); }
                if (btn.FlatStyle == FlatStyle.Flat)
                {
                    btn.FlatAppearance.BorderColor = Border(btn.FlatAppearance.BorderColor);
                    // The hover colour is fixed to Track for every flat button.
                    btn.FlatAppearance.MouseOverBackColor = Track;
                }
                // Standard and System buttons switch to Flat with a Line border, while Popup
                // buttons keep their style.
                if (btn.FlatStyle == FlatStyle.Standard || btn.FlatStyle == FlatStyle.System)
                { btn.FlatStyle = FlatStyle.Flat; btn.FlatAppearance.BorderColor = Line; }
                return;
            }

            if (c is TextBoxBase || c is ComboBox || c is NumericUpDown || c is ListBox || c is DomainUpDown
                || c is ListView || c is TreeView)
            {
                // Input and list controls get fixed colours whatever their original ones were.
                c.BackColor = Input; c.ForeColor = Text;
                TextBox tb = c as TextBox;
                if (tb != null && tb.BorderStyle == BorderStyle.Fixed3D) tb.BorderStyle = BorderStyle.FixedSingle;
                ComboBox cb = c as ComboBox;
                if (cb != null && cb.FlatStyle == FlatStyle.Standard) cb.FlatStyle = FlatStyle.Flat;
                return;
            }

            DataGridView grid = c as DataGridView;
            if (grid != null)
            {
                grid.EnableHeadersVisualStyles = false;
                grid.BackgroundColor = Card;
                grid.GridColor = Line;
                grid.BorderStyle = BorderStyle.None;
                // An empty cell colour is treated as white background and black text before
                // mapping, so a default grid ends up with Card cells and Text foreground.
                grid.DefaultCellStyle.BackColor = Back(grid.DefaultCellStyle.BackColor.IsEmpty ? Color.White : grid.DefaultCellStyle.BackColor);
                grid.DefaultCellStyle.ForeColor = Fore(grid.DefaultCellStyle.ForeColor.IsEmpty ? Color.Black : grid.DefaultCellStyle.ForeColor);
                grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 62, 46);
                grid.DefaultCellStyle.SelectionForeColor = Text;
                grid.AlternatingRowsDefaultCellStyle.BackColor = Back(grid.AlternatingRowsDefaultCellStyle.BackColor.IsEmpty ? Color.White : grid.AlternatingRowsDefaultCellStyle.BackColor);
                grid.ColumnHeadersDefaultCellStyle.BackColor = Card2;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = Text;
                grid.RowHeadersDefaultCellStyle.BackColor = Card2;
                grid.RowHeadersDefaultCellStyle.ForeColor = Muted;
                grid.ForeColor = Text;
                return;
            }

            PictureBox pic = c as PictureBox;
            if (pic != null && pic.Image != null)
            {
                // After any logo swap, a picture box falls through to the generic background
                // handling below.
                Image alt = LightLogo(pic.Image);
                if (alt != null) pic.Image = alt;
            }

            LinkLabel link = c as LinkLabel;
            if (link != null) { link.LinkColor = Gold; link.ActiveLinkColor = Text; link.VisitedLinkColor = Gold; }

            // A picture box with a coloured background keeps it, while every other control's
            // background goes through Back. Foreground always goes through Fore.
            if (!(c is PictureBox) || Greyish(bg)) c.BackColor = Back(bg);
            c.ForeColor = Fore(fg);
        }
    }

    // A toggle drawn as a pill with the knob sliding across.
    public class ToggleSwitch : CheckBox
    {
        /// <summary>
        /// True while FitHeight is running.
        /// </summary>
        private bool fitting;

        public ToggleSwitch()
        {
            // With UserPaint, OnPaint draws the whole control, and ResizeRedraw repaints it on
            // every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            AutoSize = false;
            Height = 26;
            Cursor = Cursors.Hand;
        }

        // Grows the height to fit wrapped text; the flag guards against re-entry
        // while the text is measured.
        private void FitHeight()
        {
            // Widths under 60 are left alone, which leaves a small wrap width.
            if (fitting || Width < 60) return;
            fitting = true;
            try
            {
                // Reserves 44 px for the track (right edge at 35) and the gap before the text. For
                // example, Width 300 gives a wrap width of 256, and text measuring 40 high gives a
                // Height of 48.
                int w = Width - 44;
                int fit = System.Windows.Forms.TextRenderer.MeasureText(
                    Text ?? "", Font, new Size(Math.Max(10, w), 100000),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Height + 8;
                int h = Math.Max(26, fit);
                // Setting Height raises OnSizeChanged, which calls FitHeight again. The fitting
                // flag makes that inner call return at once.
                if (Height != h) Height = h;
            }
            catch { }
            finally { fitting = false; }
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); FitHeight(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitHeight(); }
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            FitHeight();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Clears to the parent's back colour so the corners around the rounded track match it,
            // or to white when there is no parent.
            g.Clear(Parent != null ? Parent.BackColor : Color.White);

            // At heights up to 30, the 18 px track is centred, for example (26-18)/2=4. Taller,
            // wrapped toggles pin it 4 px from the top to line up with the first line of text.
            Rectangle track = new Rectangle(1, Height > 30 ? 4 : (Height - 18) / 2, 34, 18);
            Color onCol = Enabled ? Theme.Gold : Theme.Dim;
            using (System.Drawing.Drawing2D.GraphicsPath p = CardPanel.RoundRect(track, 9))
            using (SolidBrush b = new SolidBrush(Checked ? onCol : Theme.Track))
                g.FillPath(b, p);

            // The 14 px knob sits 2 px inside the track: at x=19 when checked (ending 2 px before
            // the track's right edge at 35), and at x=3 when unchecked.
            int kx = Checked ? track.Right - 16 : track.X + 2;
            using (SolidBrush k = new SolidBrush(Checked ? Theme.GoldInk : Theme.Text))
                g.FillEllipse(k, kx, track.Y + 2, 14, 14);

            // Text starts 8 px right of the track. At single-line height it is centred vertically;
            // taller toggles start it at y=3 and let it wrap.
            TextRenderer.DrawText(g, Text, Font,
                new Rectangle(track.Right + 8, Height > 30 ? 3 : 0, Width - track.Right - 8,
                              Height > 30 ? Height - 3 : Height),
                Enabled ? Theme.Text : Theme.Dim,
                (Height <= 30 ? TextFormatFlags.VerticalCenter : 0)
                | TextFormatFlags.WordBreak | TextFormatFlags.Left | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }
    }
}
