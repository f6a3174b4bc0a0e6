/*
 * Lays out the colour cells once in the constructor, then paints and hit-tests against that
 * layout. Sections stack downward: optional theme palette indexes at 7 per row, basic colours
 * offset by 0x1000000, at most eight recent codes, then a custom-colour bar. The control sizes
 * itself to fit. Clicks raise Picked with a cell's code, or More for the bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // A colour picker grid: theme colours, basic colours, recent colours and a custom colour button.
    // A picked colour is a palette index for a theme colour, else 16777216 + the colour's code.
    public class ColorGrid : Control
    {
        public static readonly Color Back = Color.FromArgb(38, 38, 41);
        static readonly Color Text = Color.FromArgb(214, 212, 206);
        static readonly Color Line = Color.FromArgb(70, 70, 74);
        static readonly Color Accent = Color.FromArgb(214, 178, 110);

        /// <summary>
        /// Cell size, spacing and outer margin, in pixels.
        /// </summary>
        const int Cell = 22, Gap = 4, Pad = 10;

        /// <summary>
        /// Each cell rectangle is paired with its code; list order gives the hover index.
        /// </summary>
        readonly List<KeyValuePair<Rectangle, int>> cells = new List<KeyValuePair<Rectangle, int>>();
        readonly List<KeyValuePair<Point, string>> titles = new List<KeyValuePair<Point, string>>();
        Rectangle moreR;
        readonly int current;
        /// <summary>
        /// hover is -2 for nothing, -1 for the custom bar, or otherwise a cell index.
        /// </summary>
        int hover = -2;

        public event Action<int> Picked;      // palette INDEX for a theme colour, or 16777216 + the colour's code
        public event Action More;

        // withNamed: adds the theme colours section.
        // `current` is stated the same two ways the result is.
        public ColorGrid(int current, bool withNamed)
        {
            this.current = current;
            DoubleBuffered = true;
            BackColor = Back;
            Font = new Font("Segoe UI", 8.5f);

            int y = Pad, perRow = 8;
            int x0 = Pad;
            // Skips empty lists, then adds a title and wraps cells per row, moving y down by the
            // rounded-up row count: 10 codes at 8 per row make 2 rows, so y grows by 18 + 2*26 +
            // 6.
            Action<string, List<int>, int> section = (title, codes, per) =>
            {
                if (codes.Count == 0) return;
                titles.Add(new KeyValuePair<Point, string>(new Point(x0, y), Loc.T(title)));
                y += 18;
                for (int i = 0; i < codes.Count; i++)
                {
                    int c = x0 + (i % per) * (Cell + Gap), r = y + (i / per) * (Cell + Gap);
                    cells.Add(new KeyValuePair<Rectangle, int>(new Rectangle(c, r, Cell, Cell), codes[i]));
                }
                y += ((codes.Count + per - 1) / per) * (Cell + Gap) + 6;
            };

            if (withNamed) { var named = new List<int>(); for (int i = 0; i < ZoningModel.Palette.Length; i++) named.Add(i); section("Theme colours (follow the theme)", named, 7); }
            var basic = new List<int>(); foreach (int c in ColorPick.Basic48) basic.Add(0x1000000 + c);
            section("Basic colours", basic, perRow);
            // Only the first eight recent colours are shown.
            var recent = new List<int>(ColorPick.Recent); if (recent.Count > perRow) recent = recent.GetRange(0, perRow);
            section("Recent colours", recent, perRow);

            // The bar spans the full grid width: 8*26 - 4 = 204 px.
            moreR = new Rectangle(x0, y, perRow * (Cell + Gap) - Gap, 28);
            y += 38;
            // Width is the margins plus the grid: 2*10 + 204 = 224.
            Size = new Size(Pad * 2 + perRow * (Cell + Gap) - Gap, y);
        }


        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.Clear(Back);
            using (var b = new SolidBrush(Text))
                foreach (var t in titles) g.DrawString(t.Value, Font, b, t.Key);
            for (int i = 0; i < cells.Count; i++)
            {
                Rectangle r = cells[i].Key;
                int code = cells[i].Value;
                using (var b = new SolidBrush(ColorPick.ColorOf(code))) g.FillRectangle(b, r);
                using (var p = new Pen(Line)) g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
                // The ring for the current colour takes priority over the hover ring.
                if (code == current) using (var p = new Pen(Accent, 2f)) g.DrawRectangle(p, r.X - 2, r.Y - 2, r.Width + 3, r.Height + 3);
                else if (i == hover) using (var p = new Pen(Color.White, 1.5f)) g.DrawRectangle(p, r.X - 1, r.Y - 1, r.Width + 1, r.Height + 1);
            }
            // The rainbow icon sits left of the bar; the bar is filled from 28 px in and lightens
            // while hovered.
            using (Bitmap rb = ColorPick.Rainbow(18, 18)) g.DrawImage(rb, new Rectangle(moreR.X + 6, moreR.Y + 5, 18, 18));
            using (var b = new SolidBrush(hover == -1 ? Color.FromArgb(62, 62, 66) : Color.FromArgb(50, 50, 54)))
                g.FillRectangle(b, moreR.X + 28, moreR.Y, moreR.Width - 28, moreR.Height);
            using (var b = new SolidBrush(Text)) g.DrawString(Loc.T("Custom colour... (spectrum, RGB)"), Font, b, moreR.X + 34, moreR.Y + 7);

        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = -2;
            // The last matching cell wins, and the bar, checked afterwards, overrides any cell.
            for (int i = 0; i < cells.Count; i++) if (cells[i].Key.Contains(e.Location)) h = i;
            if (moreR.Contains(e.Location)) h = -1;
            if (h != hover) { hover = h; Invalidate(); }
            Cursor = h != -2 ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (moreR.Contains(e.Location)) { if (More != null) More(); return; }
            foreach (var c in cells) if (c.Key.Contains(e.Location)) { if (Picked != null) Picked(c.Value); return; }
        }
    }
}
