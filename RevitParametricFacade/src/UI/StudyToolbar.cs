using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // The bar over a study drawing: the drawing tools, the text label, the designer's symbols
    // (arrows, access, climate, views and noise, lines) and the colour the next drawing takes.
    // The host decides what each tool does: picking one raises ToolPicked with its key.
    public class StudyToolbar : Panel
    {
        private readonly SketchCanvas canvas;
        private readonly List<Item> items = new List<Item>();
        private readonly ToolTip tip = new ToolTip();
        private int hover = -1;
        private string current = "select";

        /// <summary>
        /// Raised with the picked tool's key: select, rect, circle, poly, line, spline, free, text,
        /// or the name of a symbol.
        /// </summary>
        public event Action<string> ToolPicked;

        /// <summary>The key of the tool that is on. Setting it does not raise ToolPicked.</summary>
        public string Current
        {
            get { return current; }
            set { current = value ?? "select"; if (CurrentStamp != null && current != CurrentStamp.Name) CurrentStamp = null; Invalidate(); }
        }

        /// <summary>
        /// The colour of the next drawing: a palette index of ZoningModel.Palette, or a packed
        /// custom colour.
        /// </summary>
        public int CurrentColor;

        /// <summary>The symbol picked from the symbols menu; null while a drawing tool is on.</summary>
        public ZoningStamps.Stamp CurrentStamp { get; private set; }

        /// <summary>
        /// symbols: offer the designer's symbols as well as the drawing tools.
        /// </summary>
        public StudyToolbar(SketchCanvas c, bool symbols)
        {
            canvas = c;
            Dock = DockStyle.Top;
            Height = 36;
            BackColor = Bar;
            DoubleBuffered = true;

            Add("select", "Select: click a drawing to move, turn, size, recolour or delete it");
            Add("|", null);
            Add("rect", "Rectangle: two corners");
            Add("circle", "Circle: centre, then radius");
            Add("poly", "Zone by points: click the corners, click the first one again to close");
            Add("line", "Line: click its points, Enter to finish");
            Add("spline", "Smooth curve: click points");
            Add("free", "Freehand: hold and draw");
            Add("text", "Label: click where the words go, then type them");
            Add("|", null);
            if (symbols) Add("symbols", "Symbols: arrows (entrance, wind, sun...), access, climate, views and noise, site lines");
            Add("color", "The colour of the next drawing");
            int x = 8;
            foreach (Item a in items)
            {
                if (a.Key == "|") { a.R = new Rectangle(x + 3, 8, 1, Height - 16); x += 8; }
                else { a.R = new Rectangle(x, 4, a.Key == "symbols" ? 44 : 32, 28); x += a.R.Width + 2; }
            }
            canvas.SelectionChanged += () => Invalidate();
        }

        private void Add(string key, string tipText) { items.Add(new Item { Key = key, Tip = tipText }); }

        /// <summary>
        /// A menu made for one showing is disposed once it has closed and its click has run.
        /// </summary>
        public static void DisposeAfter(ContextMenuStrip m)
        {
            m.Closed += (o, e) =>
            {
                // The item's Click comes after Closed, so the dispose waits for the next idle.
                EventHandler idle = null;
                idle = (a, b) => { Application.Idle -= idle; m.Dispose(); };
                Application.Idle += idle;
            };
        }

        private void Pick(string key, ZoningStamps.Stamp stamp)
        {
            current = key;
            CurrentStamp = stamp;
            Invalidate();
            if (ToolPicked != null) ToolPicked(key);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int prev = hover;
            hover = -1;
            for (int i = 0; i < items.Count; i++)
                if (items[i].Key != "|" && items[i].R.Contains(e.Location)) hover = i;
            if (hover != prev)
            {
                Invalidate();
                tip.SetToolTip(this, hover >= 0 ? Loc.T(items[hover].Tip) : "");
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = -1;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            foreach (Item a in items)
            {
                if (a.Key == "|" || !a.R.Contains(e.Location)) continue;
                if (a.Key == "symbols") { SymbolMenu().Show(this, new Point(a.R.Left, a.R.Bottom)); return; }
                if (a.Key == "color") { ColorMenu().Show(this, new Point(a.R.Left, a.R.Bottom)); return; }
                Pick(a.Key, null);
                return;
            }
        }

        /// <summary>The symbols by their group, each picked as the tool for the next click.</summary>
        private ContextMenuStrip SymbolMenu()
        {
            var m = new ContextMenuStrip { ShowImageMargin = false, Font = new Font("Segoe UI", 9f) };
            var groups = new Dictionary<string, ToolStripMenuItem>();
            foreach (ZoningStamps.Stamp s in ZoningStamps.All)
            {
                ToolStripMenuItem g;
                if (!groups.TryGetValue(s.Group ?? "", out g))
                {
                    g = new ToolStripMenuItem(Loc.T(s.Group ?? ""));
                    groups[s.Group ?? ""] = g;
                    m.Items.Add(g);
                }
                ZoningStamps.Stamp st = s;
                var item = new ToolStripMenuItem(Loc.T(s.Name)) { Checked = CurrentStamp == s };
                item.Click += (_, __) => Pick(st.Name, st);
                g.DropDownItems.Add(item);
            }
            DisposeAfter(m);
            return m;
        }

        private ContextMenuStrip ColorMenu()
        {
            var m = new ContextMenuStrip { Font = new Font("Segoe UI", 9f) };
            for (int i = 0; i < ZoningModel.Palette.Length; i++)
            {
                int k = i;
                int[] rgb = ZoningModel.RgbOf(i);
                var sw = new Bitmap(16, 16);
                using (var g = Graphics.FromImage(sw))
                using (var b = new SolidBrush(Color.FromArgb(rgb[0], rgb[1], rgb[2])))
                    g.FillRectangle(b, 1, 1, 14, 14);
                var item = new ToolStripMenuItem(Loc.T(ZoningModel.ColorName(i)), sw) { Checked = CurrentColor == i };
                item.Click += (_, __) => { CurrentColor = k; Invalidate(); };
                m.Items.Add(item);
            }
            DisposeAfter(m);
            return m;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(Bar); g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = new Pen(Sep)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            for (int i = 0; i < items.Count; i++)
            {
                Item a = items[i];
                if (a.Key == "|") { using (var b = new SolidBrush(Sep)) g.FillRectangle(b, a.R); continue; }
                bool on = a.Key == current || (a.Key == "symbols" && CurrentStamp != null);
                if (on) using (var b = new SolidBrush(Color.FromArgb(64, Accent))) g.FillRectangle(b, a.R);
                else if (i == hover) using (var b = new SolidBrush(Hover)) g.FillRectangle(b, a.R);
                if (on) using (var b = new SolidBrush(Accent)) g.FillRectangle(b, a.R.X + 4, a.R.Bottom - 2, a.R.Width - 8, 2);
                Glyph(g, a.Key, a.R, on ? Accent : Ink);
            }
        }

        /// <summary>The drawing tools borrow the sketch bar's icons; the rest are drawn here.</summary>
        private void Glyph(Graphics g, string key, Rectangle r, Color c)
        {
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            switch (key)
            {
                case "rect": DrawBar.Glyph(g, "rectangle", r, c); return;
                case "poly": DrawBar.Glyph(g, "polyline", r, c); return;
                case "free": DrawBar.Glyph(g, "freehand", r, c); return;
                case "select": case "circle": case "spline": DrawBar.Glyph(g, key, r, c); return;
            }
            using (var pen = new Pen(c, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var fill = new SolidBrush(c))
            {
                switch (key)
                {
                    case "line":
                        g.DrawLine(pen, cx - 7, cy + 6, cx + 7, cy - 6);
                        break;
                    case "text":
                        using (var f = new Font("Segoe UI Semibold", 11f))
                        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            g.DrawString("T", f, fill, new RectangleF(r.X, r.Y, r.Width, r.Height), sf);
                        break;
                    case "symbols":
                        // An arrow with the menu's small triangle beside it.
                        g.DrawLine(pen, cx - 14, cy + 4, cx, cy - 4);
                        g.FillPolygon(fill, new[] { new PointF(cx + 2, cy - 5), new PointF(cx - 5, cy - 6), new PointF(cx - 2, cy + 1) });
                        g.FillPolygon(fill, new[] { new PointF(cx + 8, cy - 1), new PointF(cx + 14, cy - 1), new PointF(cx + 11, cy + 3) });
                        break;
                    case "color":
                        int[] rgb = ZoningModel.RgbOf(CurrentColor);
                        using (var b = new SolidBrush(Color.FromArgb(rgb[0], rgb[1], rgb[2])))
                            g.FillEllipse(b, cx - 7, cy - 7, 14, 14);
                        g.DrawEllipse(pen, cx - 7, cy - 7, 14, 14);
                        break;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) tip.Dispose();
            base.Dispose(disposing);
        }

        private static readonly Color Bar = Color.FromArgb(34, 34, 37);
        private static readonly Color Ink = Color.FromArgb(226, 224, 218);
        private static readonly Color Accent = Color.FromArgb(214, 178, 110);
        private static readonly Color Hover = Color.FromArgb(54, 54, 58);
        private static readonly Color Sep = Color.FromArgb(64, 64, 68);

        private class Item { public string Key; public string Tip; public Rectangle R; }
    }
}
