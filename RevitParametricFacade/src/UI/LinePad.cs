/*
 * A WinForms control for drawing and editing one polyline over a rectangle measured in metres,
 * with the room's other lines drawn faintly behind it. Nodes are kept in pts as fractions from 0
 * to 1 of Editor.Metres and converted to metres, then to pixels, by Shown and P after Layout_ has
 * computed box and sc. A shown placement from ClosingLines can sit between the stored and the
 * shown shape: Shown applies it and FromMouse or MoveSelected undo it with Back. Mouse handlers
 * switch between drawing, adding, dragging a node, dragging or turning the whole line and panning.
 * Each finished edit reaches the editor as a fresh copy of pts through Editor.PointsChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI {
    public sealed class LinePad : Control {
        /// <summary>
        /// Owner of the shape; while it is null, painting only clears the surface and every mouse
        /// handler returns at once.
        /// </summary>
        internal ClosingLinesEditor Editor;
        /// <summary>
        /// Node positions as fractions of the room's width and height, each clamped to 0..1
        /// wherever this class writes them.
        /// </summary>
        private readonly List<Pt2> pts = new List<Pt2>();
        /// <summary>
        /// Index of the node following the pointer, or -1; it is set on mouse down and cleared on
        /// mouse up.
        /// </summary>
        private int drag = -1;
        private bool drawing;
        private bool freeDown;
        /// <summary>
        /// True while the whole line is dragged from a press on it; lineTurn picks turning over
        /// offsetting.
        /// </summary>
        private bool lineDrag;
        private bool lineTurn;
        /// <summary>
        /// Pointer position at the press, as fractions, and dragOrig holds the nodes as they were
        /// then; every move rebuilds pts from this snapshot, so errors do not pile up.
        /// </summary>
        private Pt2 dragFrom;
        private List<Pt2> dragOrig;
        public string Axes = "";
        /// <summary>
        /// Called with unit coordinates, X right and Y up, and expected to return a value that
        /// painting clamps to 0..1 as a gray level.
        /// </summary>
        public Func<double, double, double> Field;
        /// <summary>
        /// Paints extra drawings in the large view only, given a map from metres to pixels; an
        /// exception from it is logged and the paint carries on.
        /// </summary>
        public Action<Graphics, Func<double, double, PointF>> Backdrop;
        /// <summary>
        /// Snap marks in metres for each axis, read fresh on every snap.
        /// </summary>
        public Func<double[]> SnapX;
        public Func<double[]> SnapY;
        /// <summary>
        /// A cached low-resolution picture of Field, rebuilt only when shadeKey, the box size in
        /// whole pixels, changes or FieldChanged clears it.
        /// </summary>
        private Bitmap shade;
        private string shadeKey;
        /// <summary>
        /// Pixel rectangle of the room and the scale in pixels per metre, both recomputed by
        /// Layout_ before any paint or mouse math.
        /// </summary>
        private RectangleF box;
        private double sc;
        private bool big;
        /// <summary>
        /// Pixel offset of the large view, applied on top of zoom about the control's centre.
        /// </summary>
        private PointF pan;
        private bool panning;
        private Point panLast;
        internal bool Drawing { get { return drawing; } }
        internal bool Big {
            get { return big; }
            set {
                if (big == value) return;
                big = value;                       // the drawing surface grows and shrinks in place
                zoom = 1; pan = PointF.Empty;      // the view starts over
                Cursor = Cursors.Cross;
                Invalidate();
            }
        }
        internal double ZoomLevel { get { return big ? zoom : 1; } }
        private int sel = -1;                      // the node that gets the keyboard
        /// <summary>
        /// Bounds-checked, because sel can outlive a change to pts.
        /// </summary>
        internal int Selected { get { return (sel >= 0 && sel < pts.Count) ? sel : -1; } }
        internal int Count { get { return pts.Count; } }
        private double zoom = 1;                   // the large view, a shape kept as it is
        public LinePad() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                ControlStyles.Selectable, true);
            TabStop = true;                        // arrows and Delete reach the node
            Cursor = Cursors.Cross;
        }
        /// <summary>
        /// Zooms the large view by factor f while keeping the room point under the pointer (or the
        /// centre) fixed on screen. bx, by are that point with the old zoom and pan undone; the new
        /// pan puts it back under o. Example: at zoom 1 with no pan, a pointer 100 px right of
        /// centre gives bx = cx + 100; at zoom 2 the pan becomes 100 - 200 = -100, so the point
        /// stays 100 px right of centre.
        /// </summary>
        internal void ZoomBy(double f, Point? at) {
            if (!big) return;                      // the little pad does not toy
            Layout_();
            double before = zoom;
            // Zoom stays between 0.5 and 40.
            double now = Math.Max(0.5, Math.Min(40, before * f));
            float cx = Width / 2f, cy = Height / 2f;
            PointF o = at.HasValue ? (PointF)at.Value : new PointF(cx, cy);
            double bx = cx + (o.X - cx - pan.X) / before, by = cy + (o.Y - cy - pan.Y) / before;
            pan = new PointF((float)(o.X - cx - (bx - cx) * now),
                             (float)(o.Y - cy - (by - cy) * now));
            zoom = now;
            Invalidate();
        }
        internal void ZoomFit() { zoom = 1; pan = PointF.Empty; Invalidate(); }
        /// <summary>
        /// Node i in metres as shown, placement applied.
        /// </summary>
        internal Pt2 NodeMetres(int i) { return Shown(pts[i], Placement()); }
        /// <summary>
        /// Sets the selected node from metres typed in the shown frame; the result is clamped into
        /// the room as a fraction and reported at once.
        /// </summary>
        internal void MoveSelected(double xm, double ym) {
            if (Editor == null || Selected < 0) return;
            SizeF s = Editor.Metres;
            Pt2 w = new Pt2(xm, ym);
            var pl = Placement();
            if (pl != null) w = pl.Back(w);        // typed in what is on screen, kept as it was
            pts[sel] = new Pt2(Math.Max(0, Math.Min(1, w.X / s.Width)),
                               Math.Max(0, Math.Min(1, w.Y / s.Height)));
            Invalidate();
            Editor.PointsChanged(new List<Pt2>(pts));
        }
        /// <summary>
        /// Refuses while drawing, with no selection, or when only two nodes would be left, so a
        /// line keeps at least two nodes.
        /// </summary>
        internal bool DeleteSelected() {
            if (Editor == null || drawing || Selected < 0 || pts.Count <= 2) return false;
            pts.RemoveAt(sel);
            sel = -1;
            Editor.PointsChanged(new List<Pt2>(pts));
            Editor.UpdateNodeBoxes(true);
            Invalidate();
            return true;
        }
        /// <summary>
        /// Adds a node at the pointer and returns its index, or -1. The nearest segment is found by
        /// projecting the pointer onto each one in pixels; t clamped to 0..1 keeps the foot on the
        /// segment. Inserting at i puts the node between i - 1 and i.
        /// </summary>
        private int Insert(Point m, bool anywhere) {
            if (Editor == null || pts.Count < 2) return -1;
            var pl = Placement();
            int at = -1;
            double best = double.MaxValue;
            for (int i = 1; i < pts.Count; i++) {
                Pt2 a = Shown(pts[i - 1], pl), b = Shown(pts[i], pl);
                PointF p = P(a.X, a.Y), q = P(b.X, b.Y);
                double dx = q.X - p.X, dy = q.Y - p.Y;
                double len2 = dx * dx + dy * dy;
                double t = len2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((m.X - p.X) * dx + (m.Y - p.Y) * dy) / len2));
                double ex = p.X + dx * t - m.X, ey = p.Y + dy * t - m.Y;
                double d = ex * ex + ey * ey;
                if (d < best) { best = d; at = i; }
            }
            if (at < 0) return -1;
            // More than 12 px from every segment and not within the 7 px of NearLine: with
            // anywhere it extends the line at whichever end is nearer, index 0 or Count; otherwise
            // nothing is added.
            if (Math.Sqrt(best) > 12 && !NearLine(m)) {     // beside the line, not on it
                if (!anywhere) return -1;
                Pt2 first = Shown(pts[0], pl), last = Shown(pts[pts.Count - 1], pl);
                PointF p0 = P(first.X, first.Y), p1 = P(last.X, last.Y);
                double d0 = (p0.X - m.X) * (p0.X - m.X) + (p0.Y - m.Y) * (p0.Y - m.Y);
                double d1 = (p1.X - m.X) * (p1.X - m.X) + (p1.Y - m.Y) * (p1.Y - m.Y);
                at = d0 < d1 ? 0 : pts.Count;
            }
            Editor.NodeAddedToShape();
            // The new node sits at the pointer, snapped, not at the projected foot.
            pts.Insert(at, FromMouse(m, pl, true));
            Editor.PointsChanged(new List<Pt2>(pts));
            return at;
        }
        /// <summary>
        /// Clears the nodes and the placement so that clicks build a new shape; Finish ends it.
        /// </summary>
        internal void StartDrawing() {
            if (Editor == null) return;
            Editor.ResetPlacement();
            pts.Clear();
            drawing = true;
            freeDown = false;                  // the drawing does not run away
            sel = -1;                          // a node of the old shape is not kept
            Editor.UpdateHint();
            Invalidate();
        }
        internal void CancelDrawing() { drawing = false; freeDown = false; drag = -1; lineDrag = false; lineTurn = false; }
        /// <summary>
        /// Reloads the nodes from the stored text of the current line, dropping any selection.
        /// </summary>
        internal void LineShown() {
            pts.Clear();
            if (Editor != null) pts.AddRange(ClosingLines.Points(Editor.All[Editor.Current].Pts));
            sel = -1;
            Invalidate();
        }
        public void FieldChanged() { shadeKey = null; Invalidate(); }

        /// <summary>
        /// For example a 3.5 by 4 room gives "3.5 × 4 m", with Axes appended after a dot when set.
        /// </summary>
        private string Caption(SizeF m) { return m.Width.ToString("0.#") + " × " + m.Height.ToString("0.#") + " m" + (Axes.Length > 0 ? "  ·  " + Axes : ""); }
        /// <summary>
        /// 16 px for one line, 30 when the caption is wider than the control and will wrap; a
        /// failed measure counts as one line.
        /// </summary>
        private int CaptionHeight(string txt) {
            try { Size cs = TextRenderer.MeasureText(txt, Font); return cs.Width <= Width - 8 ? 16 : 30; } catch { return 16; }
        }
        private bool fitting;
        /// <summary>
        /// Resizes the small pad, and its parent by the same amount, so that the box fills the
        /// width with the room's proportions. Example: 300 px wide, a 10 by 5 m room and a 16 px
        /// caption give 280 × 0.5 + 20 + 14 = 174 px, inside the 110..220 clamp.
        /// </summary>
        private void FitHeight(SizeF m, int cap) {                 // same area as the surface, so it scales evenly
            if (big || fitting || Parent == null || m.Width <= 0 || m.Height <= 0 || !IsHandleCreated) return;
            float mm = 10;
            float fw = Width - 2 * mm;
            int want = (int)Math.Round(Math.Max(110, Math.Min(220, fw * m.Height / m.Width + 2 * mm + cap - 2)));
            // Within 3 px is close enough, which keeps rounding from resizing on every paint.
            if (Math.Abs(want - Height) <= 3) return;
            // The flag blocks a second request until the deferred one has run; BeginInvoke moves
            // the resize out of the paint that asked for it.
            fitting = true;
            BeginInvoke(new Action(delegate {
                try {
                    if (Parent != null) { int frame = Parent.Height - Height; Height = want; Parent.Height = want + frame; }
                } catch {
                } finally { fitting = false; Invalidate(); }   // release on this pass, or it never refits
            }));
        }
        /// <summary>
        /// Fits the room inside the control, less a margin and the caption, at one scale for both
        /// axes so shapes are not stretched, and centres it horizontally.
        /// </summary>
        private void Layout_() {
            SizeF m = Editor != null ? Editor.Metres : new SizeF(1, 1);
            int ch = CaptionHeight(Caption(m));
            float mm = big ? 46 : 10;                          // the large view, the meter on top of it
            float fw = Width - 2 * mm, fh = Height - 2 * mm - (ch - 2);
            // The tighter of the two axes sets the scale, leaving a gap on the other.
            sc = Math.Min(fw / m.Width, fh / m.Height);
            float w = (float)(m.Width * sc), h = (float)(m.Height * sc);
            box = new RectangleF((Width - w) / 2, mm + (fh - h) / 2, w, h);
            if (big && (zoom != 1 || pan != PointF.Empty)) {   // the large view, a shape kept as it is
                float cx = Width / 2f, cy = Height / 2f;
                // Zoom is about the control's centre and pan is added after, the same transform
                // ZoomBy inverts.
                box = new RectangleF((float)(cx + (box.X - cx) * zoom + pan.X),
                                     (float)(cy + (box.Y - cy) * zoom + pan.Y),
                                     (float)(box.Width * zoom), (float)(box.Height * zoom));
                sc *= zoom;
            }
        }
        // metres to pixels: X right, Y up
        private PointF P(double xm, double ym) {
            return new PointF((float)(box.X + xm * sc), (float)(box.Bottom - ym * sc));
        }
        /// <summary>
        /// Paints in layers: background field or plain fill, frame, backdrop, other lines, the
        /// current line, node markers, caption and, in the large view, the help text.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Theme.Card);
            if (Editor == null) return;             // nothing rendered with nothing chosen
            Layout_();
            SizeF m = Editor.Metres;
            string head = Caption(m);
            int ch = CaptionHeight(head);
            FitHeight(m, ch);
            if (Field != null) {                    // the rendered field behind the line
                string key = (int)box.Width + "x" + (int)box.Height;
                if (shade == null || shadeKey != key) {
                    if (shade != null) shade.Dispose();
                    // 72 samples across and enough rows to keep the box's aspect, at least 8.
                    int cw = 72, chh = Math.Max(8, (int)Math.Round(72f * box.Height / Math.Max(1, box.Width)));
                    shade = new Bitmap(cw, chh);          // a coarse sample of the field, stretched over the box
                    for (int yy = 0; yy < chh; yy++) {
                        for (int xx = 0; xx < cw; xx++) {
                            double v = 0.5;
                            // Samples cell centres; row 0 is the top, so Y is flipped to make Y
                            // point up. A throwing Field leaves mid gray.
                            try { v = Math.Max(0, Math.Min(1, Field((xx + 0.5) / cw, 1 - (yy + 0.5) / chh))); } catch { }
                            // Maps 0..1 to gray 48..168.
                            int gray = (int)(48 + 120 * v);
                            shade.SetPixel(xx, yy, Color.FromArgb(gray, gray, gray));
                        }
                    }
                    shadeKey = key;
                }
                g.InterpolationMode = InterpolationMode.Bilinear;
                g.DrawImage(shade, box);
            } else { using (SolidBrush b = new SolidBrush(Theme.Card2)) g.FillRectangle(b, box); }
            using (Pen f = new Pen(Theme.Line)) g.DrawRectangle(f, box.X, box.Y, box.Width, box.Height);
            if (big && Backdrop != null) {          // the other drawings of the room, under ours
                try { Backdrop(g, (x, y) => P(x, y)); } catch (Exception ex) { Log.Write("lines view: " + ex.Message); }
            }
            var all = Editor.All;
            // Lines that are on are drawn in translucent gold, the others gray and dashed.
            for (int i = 0; i < all.Count; i++) if (i != Editor.Current) {
                    var pts = ClosingLines.Placed(all[i], m.Width, m.Height);
                    if (pts.Count >= 2) using (Pen pen = new Pen(all[i].On ? Color.FromArgb(190, Theme.Gold) : Color.FromArgb(150, 160, 160, 160), 1.4f)) {
                            if (!all[i].On) pen.DashStyle = DashStyle.Dash;
                            g.DrawLines(pen, Map(pts));
                        }
                }
            ClosingLine line = all[Editor.Current];                 // the line under edit, over the others
            // While drawing, the current nodes are serialized with the chosen kind and placed like
            // a stored line, so the preview matches what Finish will save.
            List<Pt2> shown = drawing ? ClosingLines.Placed(new ClosingLine { Kind = Editor.Kind, Pts = ClosingLines.Text(pts) }, m.Width, m.Height)
                                      : ClosingLines.Placed(line, m.Width, m.Height);
            if (shown.Count >= 2) {
                PointF[] pp = Map(shown);
                // A wide dark stroke under the colored one keeps the line readable over the field.
                using (Pen pen = new Pen(Color.FromArgb(120, 0, 0, 0), 4))
                    g.DrawLines(pen, pp);
                using (Pen pen = new Pen(line.On || drawing ? Theme.Gold : Color.FromArgb(170, 170, 170), 2f)) {
                    if (!line.On && !drawing) pen.DashStyle = DashStyle.Dash;
                    g.DrawLines(pen, pp);
                }
            }
            var pl = Placement();
            // Above 40 nodes only every step-th marker is drawn, plus the last. Example: 100 nodes
            // give step 3 and markers at 0, 3, …, 99, which is 34 markers.
            int step = pts.Count <= 40 ? 1 : (int)Math.Ceiling(pts.Count / 40.0);
            for (int i = 0; i < pts.Count; i++) {
                if (i % step != 0 && i != pts.Count - 1) continue;   // the thin sample: the important ones kept
                Pt2 c = Shown(pts[i], pl);
                PointF v = P(c.X, c.Y);
                float r = big ? 5f : 3.5f;
                float hr = big ? 10f : 7f;
                if (i == sel) using (Pen selRing = new Pen(Color.White, 2)) g.DrawEllipse(selRing, v.X - hr, v.Y - hr, 2 * hr, 2 * hr);
                using (SolidBrush white = new SolidBrush(Color.White)) g.FillEllipse(white, v.X - r, v.Y - r, 2 * r, 2 * r);
                using (Pen gold = new Pen(Theme.Gold, 1.5f)) g.DrawEllipse(gold, v.X - r, v.Y - r, 2 * r, 2 * r);
            }
            TextRenderer.DrawText(g, head, Font, new Rectangle(4, Height - ch - 2, Width - 8, ch),
                Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            if (big) TextRenderer.DrawText(g, Loc.T("Wheel: zoom · middle button: move the view · nodes snap to the marks (Alt: free) · Ctrl + drag the line: turn it · Delete: the selected node · click another line to edit it"),
                Font, new Rectangle(10, 8, Width - 20, 34), Theme.Muted, TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
        private PointF[] Map(List<Pt2> l) {
            PointF[] r = new PointF[l.Count];
            for (int i = 0; i < l.Count; i++) r[i] = P(l[i].X, l[i].Y);
            return r;
        }
        /// <summary>
        /// Returns null while drawing or when the current line has not been moved, so fractions map
        /// straight to metres; otherwise the placement is derived from the line and the nodes in
        /// metres.
        /// </summary>
        private ClosingLines.Placement Placement() {          // how the shown shape sits: nothing when untouched
            if (Editor == null || drawing) return null;
            ClosingLine line = Editor.All[Editor.Current];
            if (!ClosingLines.Moved(line)) return null;
            SizeF m = Editor.Metres;
            List<Pt2> us = new List<Pt2>(pts.Count);
            foreach (Pt2 q in pts) us.Add(new Pt2(q.X * m.Width, q.Y * m.Height));
            return ClosingLines.PlacementOf(line, us);
        }
        private Pt2 Shown(Pt2 frac, ClosingLines.Placement pl) {
            SizeF m = Editor.Metres;
            Pt2 w = new Pt2(frac.X * m.Width, frac.Y * m.Height);
            return pl != null ? pl.Apply(w) : w;
        }
        /// <summary>
        /// Pixels to metres with Y flipped, optionally snapped in shown metres, then taken back
        /// through the placement and clamped into the room as fractions.
        /// </summary>
        private Pt2 FromMouse(Point p, ClosingLines.Placement pl, bool snap = false) {
            SizeF m = Editor.Metres;
            Pt2 w = new Pt2((p.X - box.X) / sc, (box.Bottom - p.Y) / sc);
            if (snap) w = Snap(w);
            if (pl != null) w = pl.Back(w);
            return new Pt2(Math.Max(0, Math.Min(1, w.X / m.Width)), Math.Max(0, Math.Min(1, w.Y / m.Height)));
        }
        private Pt2 Snap(Pt2 w) {                       // the nearest mark within a few pixels, in the large view only; Alt keeps it free
            if (!big || (ModifierKeys & Keys.Alt) != 0 || sc <= 0) return w;
            // The 8 px reach converted to metres; each axis snaps on its own to the nearest mark
            // inside it, so a node can snap on X only.
            double reach = 8 / sc;
            double x = w.X, y = w.Y;
            try {
                if (SnapX != null) {
                    double bx = reach;
                    foreach (double s in SnapX() ?? new double[0])
                        if (Math.Abs(s - w.X) < bx) { bx = Math.Abs(s - w.X); x = s; }
                }
                if (SnapY != null) {
                    double by = reach;
                    foreach (double s in SnapY() ?? new double[0])
                        if (Math.Abs(s - w.Y) < by) { by = Math.Abs(s - w.Y); y = s; }
                }
            } catch { }
            return new Pt2(x, y);
        }
        /// <summary>
        /// Nearest node within 12 px in the large view or 9 px in the small one, by squared
        /// distance; -1 when none.
        /// </summary>
        private int NodeAt(Point p) {
            ClosingLines.Placement pl = Placement();
            int best = -1; double bd = big ? 144 : 81;
            for (int i = 0; i < pts.Count; i++) {
                PointF v = P(Shown(pts[i], pl).X, Shown(pts[i], pl).Y);     // grabbed where it is shown
                double d = (v.X - p.X) * (v.X - p.X) + (v.Y - p.Y) * (v.Y - p.Y);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }
        /// <summary>
        /// First other line within 7 px, in list order.
        /// </summary>
        private int OtherLineAt(Point p) {                       // a line drawn before, to pick it up again
            var all = Editor.All;
            for (int i = 0; i < all.Count; i++)
                if (i != Editor.Current && NearLine(p, i)) return i;
            return -1;
        }
        /// <summary>
        /// True when the point is within 7 px (49 squared) of any segment of the line at index, the
        /// current one by default, as placed for display.
        /// </summary>
        private bool NearLine(Point p, int index = -1) {
            SizeF m = Editor.Metres;
            var all = Editor.All;
            if (index < 0) index = Editor.Current;
            if (index >= all.Count) return false;
            List<Pt2> v;
            try { v = ClosingLines.Placed(all[index], m.Width, m.Height); } catch { return false; }   // one broken line, not the screen
            for (int i = 1; i < v.Count; i++) {
                PointF a = P(v[i - 1].X, v[i - 1].Y), b = P(v[i].X, v[i].Y);
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                double t = len2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
                double ex = a.X + dx * t - p.X, ey = a.Y + dy * t - p.Y;
                if (ex * ex + ey * ey <= 49) return true;
            }
            return false;
        }
        /// <summary>
        /// Appends a node unless it lies within minStep of the last one on both axes, in fractions.
        /// </summary>
        private void Add(Point p, double minStep, bool snap = false) {
            Pt2 q = FromMouse(p, null, snap);
            if (pts.Count > 0) {
                Pt2 last = pts[pts.Count - 1];
                if (Math.Abs(last.X - q.X) < minStep && Math.Abs(last.Y - q.Y) < minStep) return;
            }
            pts.Add(q);
            // Keeps the first, the last and every even index, roughly halving the count: 401 nodes
            // become 201.
            if (pts.Count > 400) {                     // a long drag cannot flood the saved shape
                List<Pt2> thin = new List<Pt2>();
                for (int i = 0; i < pts.Count; i++) if (i == 0 || i == pts.Count - 1 || i % 2 == 0) thin.Add(pts[i]);
                pts.Clear();
                pts.AddRange(thin);
            }
            Invalidate();
        }
        /// <summary>
        /// Ends drawing, tells the window first, then saves the nodes; the kind and text were fixed
        /// by the preview path.
        /// </summary>
        private void Finish() {
            drawing = false; freeDown = false;
            if (Editor.StateChanged != null) Editor.StateChanged();   // the window tells what it shows now
            // A double-click adds a node almost on top of the previous one; 0.002 of the room on
            // both axes counts as the same spot.
            if (pts.Count > 2) {                       // drop a mistake point set right before finishing
                Pt2 last = pts[pts.Count - 1], prev = pts[pts.Count - 2];
                if (Math.Abs(last.X - prev.X) < 0.002 && Math.Abs(last.Y - prev.Y) < 0.002) pts.RemoveAt(pts.Count - 1);
            }
            Editor.PointsChanged(new List<Pt2>(pts));   // saved and shown at once
            Invalidate();
        }
        /// <summary>
        /// Middle press starts panning; while drawing, left adds and right finishes; in add mode a
        /// node is grabbed or inserted; otherwise a node is grabbed or removed, another line is
        /// picked, or a drag of the whole line starts.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (Editor == null) return;
            Layout_();                              // the click places it, not the last paint
            if (e.Button == MouseButtons.Middle) {   // the view moves: with the wheel under the pointer
                if (big) { panning = true; panLast = e.Location; Cursor = Cursors.SizeAll; }
                return;
            }
            if (drawing) {
                int k = Editor.Kind;
                if (e.Button == MouseButtons.Right) { Finish(); return; }
                if (e.Button != MouseButtons.Left) return;
                // Kind 4 draws freehand: the press starts over, moves add points, release
                // finishes.
                if (k == 4) { pts.Clear(); freeDown = true; Add(e.Location, 0, false); }     // a fresh line, nothing kept from a drawn shape
                else {
                    Add(e.Location, 0.001, true); // nodes meet the room's dimensions
                    // Kind 0 ends itself after two clicks and kind 3 after three; other kinds wait
                    // for a right click or double-click.
                    if ((k == 0 && pts.Count >= 2) || (k == 3 && pts.Count >= 3)) Finish();
                }
                return;
            }
            try { Focus(); } catch { }                // the arrows go to it once it is used
            if (Editor.Adding) {                    // adding nodes
                if (e.Button == MouseButtons.Right) { Editor.SetAdding(false); return; }
                if (e.Button == MouseButtons.Left) {
                    int hit0 = NodeAt(e.Location);
                    if (hit0 < 0) hit0 = Insert(e.Location, true);   // onto the line, or at the nearer end when none is near
                    if (hit0 >= 0) { drag = hit0; sel = hit0; Editor.UpdateNodeBoxes(true); Invalidate(); }
                }
                return;
            }
            int hit = NodeAt(e.Location);
            // Right-click removes the node only when more than two remain.
            if (hit >= 0 && e.Button == MouseButtons.Right) {          // remove a node, keep at least 2
                if (pts.Count > 2) { pts.RemoveAt(hit); sel = -1; Editor.PointsChanged(new List<Pt2>(pts)); Editor.UpdateNodeBoxes(true); }
                return;
            }
            if (hit >= 0 && e.Button == MouseButtons.Left) { drag = hit; sel = hit; Editor.UpdateNodeBoxes(true); Invalidate(); return; }  // draggable, selected and keyboarded
            if (sel >= 0) { sel = -1; Editor.UpdateNodeBoxes(true); }                                   // a click beside a node only leaves it
            if (e.Button == MouseButtons.Left && e.Clicks < 2) {
                // A click off the current line hands editing to another line under the pointer, if
                // any.
                if (pts.Count < 2 || !NearLine(e.Location)) {
                    int other = OtherLineAt(e.Location);
                    if (other >= 0) Editor.Pick(other);
                }
            }
            // A press on the current line starts an offset drag, or a turn with Ctrl held, from a
            // snapshot of the nodes.
            if (e.Button == MouseButtons.Left && e.Clicks < 2 && pts.Count >= 2 && NearLine(e.Location)) {   // turn or offset the line: on it only
                lineDrag = true;
                lineTurn = (ModifierKeys & Keys.Control) != 0;     // Ctrl turns it about its middle
                dragFrom = FromMouse(e.Location, null, false);
                dragOrig = new List<Pt2>(pts);
            }
            Invalidate();
        }
        /// <summary>
        /// Moves only change pts and repaint; the editor hears about drags on mouse up.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (Editor == null) return;
            Layout_();                              // the latest paint is not trusted while dragging
            if (drawing) { if (freeDown) Add(e.Location, 0.006, false); return; }  // a steady hand does not pile up points at the same spot
            if (panning) {
                pan = new PointF(pan.X + e.X - panLast.X, pan.Y + e.Y - panLast.Y);
                panLast = e.Location;
                Invalidate();
                return;
            }
            // Snapped and taken back through the placement, so the shown node stays under the
            // pointer.
            if (drag >= 0 && drag < pts.Count) { pts[drag] = FromMouse(e.Location, Placement(), true); Invalidate(); return; }   // the shown node follows the pointer
            if (lineDrag && dragOrig != null) {     // the whole line: moved on itself, turned about its middle with Ctrl
                Pt2 now = FromMouse(e.Location, null, false);
                pts.Clear();
                if (!lineTurn) {                    // offset: every node alike
                    double dx = now.X - dragFrom.X, dy = now.Y - dragFrom.Y;
                    // Each node is clamped on its own, so pushing against the room's edge flattens
                    // the part that reaches it.
                    foreach (Pt2 q in dragOrig) pts.Add(new Pt2(Math.Max(0, Math.Min(1, q.X + dx)), Math.Max(0, Math.Min(1, q.Y + dy))));
                } else {                            // turn: in metres, the middle the pivot
                    SizeF s = Editor.Metres;
                    double w = s.Width, h = s.Height;
                    double cx = 0, cy = 0;
                    foreach (Pt2 o in dragOrig) { cx += o.X * w; cy += o.Y * h; }
                    cx /= dragOrig.Count; cy /= dragOrig.Count;
                    double ang = Math.Atan2(now.Y * h - cy, now.X * w - cx) - Math.Atan2(dragFrom.Y * h - cy, dragFrom.X * w - cx);
                    if ((ModifierKeys & Keys.Shift) != 0) ang = Math.Round(ang / (Math.PI / 12)) * (Math.PI / 12);   // steps of 15 degrees
                    double ca = Math.Cos(ang), sb = Math.Sin(ang);
                    foreach (Pt2 o in dragOrig) {
                        double ux = o.X * w - cx, uy = o.Y * h - cy;
                        pts.Add(new Pt2(Math.Max(0, Math.Min(1, (cx + ux * ca - uy * sb) / w)),
                                        Math.Max(0, Math.Min(1, (cy + ux * sb + uy * ca) / h))));
                    }
                }
                Invalidate();
                return;
            }
            // Hover cursor: move over a node, hand over the line, cross elsewhere.
            Cursor = NodeAt(e.Location) >= 0 ? Cursors.SizeAll : (pts.Count >= 2 && NearLine(e.Location) ? Cursors.Hand : Cursors.Cross);
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (Editor == null) return;
            if (e.Button == MouseButtons.Middle) {
                if (panning) { panning = false; Cursor = Cursors.Cross; }
                return;
            }
            // Releasing ends a freehand stroke; a node or line drag reports its final nodes once,
            // here.
            if (drawing && freeDown) { freeDown = false; Finish(); return; }
            if (drag >= 0 || lineDrag) { drag = -1; lineDrag = false; lineTurn = false; dragOrig = null; Editor.PointsChanged(new List<Pt2>(pts)); Editor.UpdateNodeBoxes(true); }
        }
        /// <summary>
        /// Middle double-click resets the view; while drawing a double-click finishes; otherwise a
        /// left double-click on the line inserts a node there.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            base.OnMouseDoubleClick(e);
            if (Editor == null) return;
            if (e.Button == MouseButtons.Middle) { ZoomFit(); return; }   // Revit: fit all in view
            if (drawing) { Finish(); return; }
            if (e.Button == MouseButtons.Left && !Editor.Adding && NodeAt(e.Location) < 0) {   // on the line: a node in between
                Layout_();                  // the click points with the current size, not the last paint
                lineDrag = false; dragOrig = null;
                int at = Insert(e.Location, false);
                if (at >= 0) { sel = at; Editor.UpdateNodeBoxes(true); Invalidate(); }
            }
        }
        /// <summary>
        /// Frees the cached field picture with the control.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && shade != null) shade.Dispose(); base.Dispose(disposing); }
    }
}
