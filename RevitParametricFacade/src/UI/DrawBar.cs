/*
 * A strip of toolbar buttons for a sketch canvas: drawing tools first, then actions on the
 * selected shape, and a zoom button at the end. Each button is an Item whose key chooses its icon
 * in Glyph and its action in OnMouseClick. LayoutItems fixes the button rectangles once, in the
 * constructor. Mouse handlers and painting find the button under the cursor by checking those
 * rectangles. The bar redraws whenever the canvas reports a change to its selection or its shapes,
 * so the selected-tool highlight and the enabled state of the shape actions follow the canvas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RevitParametricFacade.Core;
namespace RevitParametricFacade.UI
{
    // The drawing toolbar for the sketchbook: the drawing tools and the shape
    // actions in one strip. Icons are drawn with the built-in graphics, and the
    // state (active tool, a selected shape) is shown right away.
    public class DrawBar : Panel
    {
        private readonly SketchCanvas canvas;
        private readonly List<Item> items = new List<Item>();
        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Index into items of the button under the cursor, or -1 when there is none; separators
        /// are never stored here.
        /// </summary>
        private int hover = -1;

        public DrawBar(SketchCanvas c, SketchTool[] tools)
        {
            canvas = c;
            Dock = DockStyle.Top;
            Height = 36;
            BackColor = Bar;
            DoubleBuffered = true;

            // Each tool's key is its enum name in lower case, so it must match a case in Glyph; a
            // tool with no matching case gets an empty button.
            foreach (SketchTool t in tools)
                Add(t.ToString().ToLowerInvariant(), TipOf(t), true, false, t);
            // The actions on the selected shape, after a separator.
            Add("|", null, false, false, SketchTool.Select);
            Add("turn", "Turn the selected shape 90° (or drag its round grip to any angle; Shift: steps of 15°)", false, true, SketchTool.Select);
            Add("mirror", "Mirror the selected shape left - right", false, true, SketchTool.Select);
            Add("copy", "Copy the selected shape", false, true, SketchTool.Select);
            Add("delete", "Delete the selected shape", false, true, SketchTool.Select);
            Add("|", null, false, false, SketchTool.Select);
            Add("zoom", "Zoom to all", false, false, SketchTool.Select);
            LayoutItems();
            // Without these redraws the shape buttons would keep their old enabled or dimmed look
            // after the selection changes.
            canvas.SelectionChanged += () => Invalidate();
            canvas.ShapesChanged += () => Invalidate();
        }

        // The drawing tools sometimes need an explanation in text. Keep them in one place;
        // they are translated when the tooltip is shown.
        private static string TipOf(SketchTool t)
        {
            switch (t)
            {
                case SketchTool.Select: return "Select: click a shape, drag it to move it, drag its points (nodes) to reshape it, the round grip turns it, the square grip sizes it (Ctrl: stretch). Double-click an edge adds a point, right-click a shape for more";
                case SketchTool.Polyline: return "Lines: click points (click the first point to close the shape)";
                case SketchTool.Spline: return "Smooth curve (spline): click points (click the first point to close)";
                case SketchTool.Arcs: return "Arcs: lines and arcs (click start, middle, end)";
                case SketchTool.Freehand: return "Freehand: hold and draw";
                case SketchTool.Rectangle: return "Rectangle: two corners";
                case SketchTool.Circle: return "Circle: centre, then radius";
            }
            // Tools without their own text fall back to their enum name as the tooltip.
            return t.ToString();
        }

        private void Add(string key, string tipText, bool isTool, bool needsShape, SketchTool t)
        {
            items.Add(new Item { Key = key, Tip = tipText, IsTool = isTool, NeedsShape = needsShape, Tool = t });
        }

        /// <summary>
        /// Lays the items out left to right from x = 8: a button is 32×28 and moves x on by 34, and
        /// a separator is a 1 px line moved in by 3 that moves x on by 8. For example, two tools
        /// and a separator give buttons at x = 8 and 42 and a line at 79. The layout uses the
        /// height set in the constructor and is not redone on resize.
        /// </summary>
        private void LayoutItems()
        {
            int x = 8;
            foreach (Item a in items)
            {
                if (a.Key == "|") { a.R = new Rectangle(x + 3, 8, 1, Height - 16); x += 8; }
                else { a.R = new Rectangle(x, 4, 32, 28); x += 34; }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int prev = hover;
            hover = -1;
            // Button rectangles never overlap, so at most one item matches.
            for (int i = 0; i < items.Count; i++)
                if (items[i].Key != "|" && items[i].R.Contains(e.Location))
                    hover = i;
            // The tooltip and the repaint are updated only when the hovered button changes, not on
            // every mouse move.
            if (hover != prev)
            {
                Invalidate();
                tip.SetToolTip(this, hover >= 0 ? Loc.T(items[hover].Tip) : "");
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the hover so no button stays highlighted after the cursor leaves the bar.
            hover = -1;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            foreach (Item a in items)
            {
                if (a.Key == "|" || !a.R.Contains(e.Location)) continue;
                if (a.IsTool)
                {
                    // If anything has subscribed to Picked, that subscriber decides how the tool
                    // changes; only when nobody has is the canvas tool set here.
                    if (Picked != null) Picked(a.Tool); else canvas.Tool = a.Tool;
                    Invalidate();
                    return;
                }
                // Shape actions do nothing at all when no valid shape is selected, which matches
                // the dimmed look they get in OnPaint.
                if (a.NeedsShape && !HasShape) return;
                switch (a.Key)
                {
                    case "turn":
                        // π/2 radians, which is the 90° turn the tooltip promises.
                        canvas.EditSelected(x => { x.Rotate(1.5707963267948966); });
                        break;
                    case "mirror":
                        canvas.EditSelected(x => { x.Mirror(true); });
                        break;
                    case "copy": canvas.DuplicateSelected(); break;
                    case "delete": canvas.DeleteSelected(); break;
                    // Zooming does not change any shape, so it returns before ShapeChanged is
                    // raised.
                    case "zoom": canvas.ZoomExtents(); return;
                }
                // Turn, mirror, copy and delete all raise ShapeChanged and then redraw both the
                // bar and the canvas.
                if (ShapeChanged != null) ShapeChanged();
                Invalidate(); canvas.Invalidate();
                return;
            }
        }

        private static readonly Color Bar = Color.FromArgb(34, 34, 37);
        private static readonly Color Ink = Color.FromArgb(226, 224, 218);
        private static readonly Color Dim = Color.FromArgb(120, 120, 124);
        private static readonly Color Accent = Color.FromArgb(214, 178, 110);
        private static readonly Color Hover = Color.FromArgb(54, 54, 58);
        private static readonly Color Sep = Color.FromArgb(64, 64, 68);

        private class Item
        {
            public string Key; public string Tip; public bool IsTool;
            public bool NeedsShape; public SketchTool Tool; public Rectangle R;
        }
        /// <summary>
        /// A selection counts only when its index falls inside the shape list; -1 or a stale index
        /// both mean there is no shape.
        /// </summary>
        private bool HasShape { get { return canvas.Selected >= 0 && canvas.Selected < canvas.Shapes.Count; } }

        public event Action<SketchTool> Picked;
        public event Action ShapeChanged;

        #region icons (drawn with the built-in graphics; a glyph is one icon, colour c)
        /// <summary>
        /// Each icon is drawn in a 16×16 design box centred in r. P maps design coordinates to the
        /// screen: for r = (8, 4, 32, 28), the centre is (24, 18), so P(0, 0) is (16, 10) and P(16,
        /// 16) is (32, 26). node draws a 3.6 px filled square centred on a design point. Keys with
        /// no case, including "|", draw nothing.
        /// </summary>
        public static void Glyph(Graphics g, string key, Rectangle r, Color c)
        {
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            Func<float, float, PointF> P = (x, y) => new PointF(cx - 8 + x, cy - 8 + y);
            using (var pen = new Pen(c, 1.6f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var fill = new SolidBrush(c))
            {
                Action<float, float> node = (x, y) => { var p = P(x, y); g.FillRectangle(fill, p.X - 1.8f, p.Y - 1.8f, 3.6f, 3.6f); };
                switch (key)
                {
                    case "rectangle":
                        g.DrawRectangle(pen, cx - 7, cy - 5, 14, 10);
                        node(1, 3); node(15, 13);
                        break;
                    case "circle":
                        g.DrawEllipse(pen, cx - 7, cy - 7, 14, 14);
                        g.FillEllipse(fill, cx - 1.5f, cy - 1.5f, 3, 3);
                        break;
                    case "polyline":
                        g.DrawLines(pen, new[] { P(1, 13), P(5, 4), P(10, 11), P(15, 3) });
                        node(1, 13); node(5, 4); node(10, 11); node(15, 3);
                        break;
                    case "spline":
                        g.DrawBezier(pen, P(1, 13), P(4, -2), P(11, 18), P(15, 3));
                        node(1, 13); node(15, 3);
                        // The dotted lines are drawn with a partly transparent pen and run from
                        // each end of the curve towards its control points, so they read as
                        // control handles.
                        using (var dash = new Pen(Color.FromArgb(150, c), 1f) { DashStyle = DashStyle.Dot })
                        {
                            g.DrawLine(dash, P(1, 13), P(4, -1));
                            g.DrawLine(dash, P(15, 3), P(11, 17));
                        }
                        break;
                    case "arcs":
                        // The ellipse box runs from cy − 4 to cy + 10, so an arc from 180° through
                        // 360° is its upper half; the nodes mark the two ends, at design y 11, and
                        // the top of the arc at (8, 4).
                        g.DrawArc(pen, cx - 7, cy - 4, 14, 14, 180, 180);
                        node(1, 11); node(15, 11); node(8, 4);
                        break;
                    case "freehand":
                        g.DrawCurve(pen, new[] { P(1, 12), P(4, 6), P(7, 11), P(10, 4), P(13, 9), P(15, 5) }, 0.6f);
                        break;
                    case "select":
                        {
                            var tip = new[] { P(3, 1), P(3, 14), P(6.5f, 10.5f), P(9, 15.5f), P(11, 14.5f), P(8.6f, 9.6f), P(13.5f, 9.6f) };
                            g.FillPolygon(fill, tip);
                        }
                        break;
                    case "turn":
                        // The arc starts at −60° and sweeps 280° clockwise, leaving a gap at the
                        // upper right where the triangle arrowhead is drawn at design point (13.5,
                        // 3.5).
                        g.DrawArc(pen, cx - 6, cy - 6, 12, 12, 300 - 360, 280);
                        var tp = P(13.5f, 3.5f);
                        g.FillPolygon(fill, new[] { new PointF(tp.X - 4, tp.Y - 1), new PointF(tp.X + 1.5f, tp.Y - 3), new PointF(tp.X + 0.5f, tp.Y + 3) });
                        break;
                    case "mirror":
                        using (var dash = new Pen(c, 1f) { DashStyle = DashStyle.Dash })
                            g.DrawLine(dash, P(8, 0), P(8, 16));
                        g.DrawPolygon(pen, new[] { P(6, 3), P(6, 13), P(1, 13) });
                        g.FillPolygon(fill, new[] { P(10, 3), P(10, 13), P(15, 13) });
                        break;
                    case "copy":
                        g.DrawRectangle(pen, cx - 7, cy - 7, 9, 9);
                        g.FillRectangle(fill, cx - 2, cy - 2, 9, 9);
                        break;
                    case "delete":
                        g.DrawLine(pen, P(2, 4), P(14, 4));
                        g.DrawLine(pen, P(6, 4), P(6.5f, 1.5f)); g.DrawLine(pen, P(6.5f, 1.5f), P(9.5f, 1.5f)); g.DrawLine(pen, P(9.5f, 1.5f), P(10, 4));
                        g.DrawPolygon(pen, new[] { P(3.5f, 4), P(4.5f, 15), P(11.5f, 15), P(12.5f, 4) });
                        g.DrawLine(pen, P(6.5f, 7), P(6.8f, 12.5f));
                        g.DrawLine(pen, P(9.5f, 7), P(9.2f, 12.5f));
                        break;
                    case "zoom":
                        g.DrawLines(pen, new[] { P(1, 5), P(1, 1), P(5, 1) });
                        g.DrawLines(pen, new[] { P(11, 1), P(15, 1), P(15, 5) });
                        g.DrawLines(pen, new[] { P(15, 11), P(15, 15), P(11, 15) });
                        g.DrawLines(pen, new[] { P(5, 15), P(1, 15), P(1, 11) });
                        g.DrawRectangle(pen, cx - 3, cy - 3, 6, 6);
                        break;
                }
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            // The tooltip is created by this panel and is disposed together with it.
            if (disposing) tip.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(Bar); g.SmoothingMode = SmoothingMode.AntiAlias;
            // A one-pixel line along the bottom edge separates the bar from the canvas below.
            using (var p = new Pen(Sep)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            for (int i = 0; i < items.Count; i++)
            {
                Item a = items[i];
                if (a.Key == "|")
                {
                    using (var b = new SolidBrush(Sep)) g.FillRectangle(b, a.R);
                    continue;
                }
                // Only tool buttons can be selected, and only shape actions can be disabled. A
                // selected tool gets an accent fill at alpha 64 and an accent underline 2 px high.
                // Hover shading applies only to buttons that are neither selected nor disabled.
                // The icon colour is Dim when disabled, Accent when selected and Ink otherwise.
                bool selected = a.IsTool && canvas.Tool == a.Tool, disabled = a.NeedsShape && !HasShape;
                if (selected) using (var b = new SolidBrush(Color.FromArgb(64, Accent))) g.FillRectangle(b, a.R);
                else if (i == hover && !disabled) using (var b = new SolidBrush(Hover)) g.FillRectangle(b, a.R);
                if (selected) using (var b = new SolidBrush(Accent)) g.FillRectangle(b, a.R.X + 4, a.R.Bottom - 2, a.R.Width - 8, 2);
                Glyph(g, a.Key, new Rectangle(a.R.X, a.R.Y, a.R.Width, a.R.Height), disabled ? Dim : (selected ? Accent : Ink));
            }
        }
    }
}
