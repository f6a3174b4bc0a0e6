using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The drawing surface for sketched outlines in metres: polylines, arcs, splines, rectangles,
    /// circles and freehand strokes over a read-only reference plan, with snapping, selection,
    /// grips and dimension readouts. Finished outlines are kept as SketchShapes.
    /// </summary>
    public class SketchCanvas : Control
    {
        /// <summary>
        /// True while points are placed or a freehand stroke is live. Host handles, the chip and
        /// the right-click menu are off then.
        /// </summary>
        public bool Busy { get { return pts.Count > 0 || stroking; } }
        public readonly List<SketchShape> Shapes = new List<SketchShape>();
        public List<List<Pt2>> Background = new List<List<Pt2>>();   // the reference plan — read-only
        public string BackgroundLabel = "";
        public int Selected = -1;
        public SketchTool Tool = SketchTool.Polyline;
        public double GridStep = 1;                                  // metres
        public bool Snap = true;                // vertices and edges of every shape and the backdrop
        public bool Ortho;
        public bool ShowDims = true;
        public bool AllowOpen = true;
        public bool PanOnEmpty;                 // a press on empty space pans
        public Func<SketchShape, int, Color> ColorFor;
        public Func<SketchShape, int, string> LabelFor;
        public Action<Graphics, Func<Pt2, PointF>> Overlay;           // paints below the shapes
        public Func<Graphics, SketchShape, int, PointF[], bool> PaintShape;   // true when the host painted the shape itself
        public Func<Pt2, List<SketchShape>> StampMaker;
        public Func<Point, bool> HandleDown;
        public Action<Point> HandleMove;
        public Action HandleUp;
        public Func<Point, bool> HandleHover;
        int gripMode;                          // 1 turning by the handle, 2 scaling from the centre, 3 stretching one axis
        double[] gripP;
        double gripR;
        Pt2 gripC;
        double gripA0;                          // 1: the angle to the handle before the drag, so turning does not jump
        double gripD0;                          // 2: the distance to the centre before, so scaling starts at exactly ratio 1
        double gripDX0, gripDY0;                // 3: the same, per axis
        string gripText;
        PointF turnGrip, sizeGrip;
        bool gripsShown;
        Rectangle chip = Rectangle.Empty;       // the action over the selection, in screen pixels; empty when not offered
        public bool ShowGrips = true;
        public Action<Graphics> OverlayTop;              // paints ABOVE every shape
        public Func<int> ReserveBottom;                  // pixels of the control to keep clear of the drawing while zooming
        public event Action ShapesChanged, SelectionChanged, BeforeEdit;
        public event Action<Pt2> EmptyClick;   // any press that lands on no shape
        public event Action<int, Point> ShapeMenu;  // right-click on a shape: the host opens the appropriate menu
        public Color Back = Color.FromArgb(28, 28, 30);
        public Color GridMinor = Color.FromArgb(40, 40, 43);
        public Color GridMajor = Color.FromArgb(58, 58, 62);
        public Color Ink = Color.FromArgb(235, 232, 225);
        public Color Accent = Color.FromArgb(214, 178, 110);
        public bool ShowGrid = true;
        public double MinScale = 0.2;     // pixels per metre — the farthest the view zooms out

        double scale = 12, ox, oy;        // pixels per metre; screen = origin + world*scale, y up
        bool fitted;
        readonly List<Pt2> pts = new List<Pt2>();
        readonly List<double> bulges = new List<double>();
        bool awaitingArcMid, closingArc;
        int dragVertex = -1;
        int snapKind;                           // what the snap found this frame: 0 none, 1 vertex, 2 edge middle, 3 on an edge, 4 grid, 5 a crossing of two edges
        int activeVertex = -1, activeShape = -1;            // the clicked vertex, kept apart from the hover
        readonly List<Pt2> stroke = new List<Pt2>();
        bool stroking;
        bool handleDrag;
        Point rightFrom;
        bool rightMoved;
        bool panning;
        Pt2 mouseW;
        Point mouseS;
        Point panFrom;
        bool dragShape;
        Pt2 dragFrom;
        public SketchCanvas()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.Selectable | ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, true);
            BackColor = Back;
            Cursor = Cursors.Cross;
            TabStop = true;   // a click must be able to give this control the keyboard
        }

        public double PixelsPerMeter { get { return scale; } }   // of the current zoom

        /// <summary>Run an edit on the selected shape — begins the undo step, applies it and marks the shapes changed.</summary>
        public void EditSelected(Action<SketchShape> edit)
        {
            if (Selected >= 0 && Selected < Shapes.Count)
            {
                if (BeforeEdit != null) BeforeEdit();
                edit(Shapes[Selected]);
                RaiseChanged(true);
            }
        }

        /// <summary>The selected part again, its copy laid beside it and selected, so the next tweak starts there.</summary>
        public void DuplicateSelected()
        {
            if (Selected >= 0 && Selected < Shapes.Count)
            {
                if (BeforeEdit != null) BeforeEdit();
                SketchShape copy = Shapes[Selected].Clone();
                // The offset is 24 screen pixels right and down. For example, at 12 px/m that is 2
                // m each way.
                copy.Move(24 / scale, -24 / scale);
                Shapes.Add(copy);
                Selected = Shapes.Count - 1;
                RaiseChanged(true);
                Raise(SelectionChanged);
            }
        }

        /// <summary>
        /// World metres to screen pixels, with y flipped. For example, with scale 12, ox 100 and oy
        /// 200, the world point (2,3) lands at (124,164). W is the exact inverse.
        /// </summary>
        private PointF S(Pt2 w) { return new PointF((float)(ox + w.X * scale), (float)(oy - w.Y * scale)); }
        private Pt2 W(Point p) { return new Pt2((p.X - ox) / scale, (oy - p.Y) / scale); }

        /// <summary>Frame everything.</summary>
        public void ZoomExtents()
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            Action<Pt2> take = delegate(Pt2 q)
            {
                minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X);
                minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y);
            };
            foreach (List<Pt2> island in Background) foreach (Pt2 q in island) take(q);
            foreach (SketchShape st in Shapes)
                foreach (Pt2 q in SketchModel.Outline(st, 1)) take(q);
            // With nothing to frame the bounds are still inverted, so a 40×30 m view round the
            // origin is shown instead.
            if (minX > maxX) { minX = -20; maxX = 20; minY = -15; maxY = 15; }
            double w = Math.Max(4, maxX - minX), h = Math.Max(4, maxY - minY);
            // A 40px margin is kept on each side, and each extent counts as at least 4 m. For
            // example, 880×480 pixels and a 40×30 m extent give min(800/40, 400/30) ≈ 13.3 px/m.
            scale = Math.Max(MinScale, Math.Min((Width - 80) / w, (ZoomHeight() - 80) / h));
            ox = Width / 2.0 - (minX + maxX) / 2 * scale;
            oy = ZoomHeight() / 2.0 + (minY + maxY) / 2 * scale;
            fitted = true;
            Invalidate();
        }

        /// <summary>
        /// The view is fitted once, at the first size wide enough to be meaningful. After that,
        /// resizing leaves the zoom alone.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); if (!fitted && Width > 50) ZoomExtents(); }

        private double ShownStep()     // the spacing the ruled grid is drawn at, in metres — the snap rounds to it too
        {
            double g = GridStep > 0 ? GridStep : 1;
            while (g * scale < 8) g *= 5;             // coarser until the lines are at least 8px apart
            return g;
        }

        /// <summary>Every edge that may steer a gesture: the reference plans and the shapes, closed when the shape is.</summary>
        private IEnumerable<List<Pt2>> SnapEdges()
        {
            foreach (List<Pt2> island in Background)
                if (island.Count >= 2)
                {
                    var loop = new List<Pt2>(island); loop.Add(island[0]); yield return loop;
                }
            // The shape whose vertex is being dragged is left out, so the vertex does not snap to
            // its own edges.
            SketchShape moving = dragVertex >= 0 && Selected >= 0 && Selected < Shapes.Count ? Shapes[Selected] : null;
            foreach (SketchShape s in Shapes)
            {
                if (s == moving) continue;
                // The curve tolerance is about 2 screen pixels, never finer than 2 cm.
                List<Pt2> o = SketchModel.Outline(s, Math.Max(0.02, 2.0 / scale));
                if (o.Count < 2) continue;
                if (s.Closed) { o = new List<Pt2>(o); o.Add(o[0]); }
                yield return o;
            }
        }

        /// <summary>Snap to a vertex of any shape, else to an edge, else to the grid; <see cref="snapKind"/> says which.
        /// Ortho locks the point to the axis of the last placed point.</summary>
        private Pt2 Snapped(Point p, bool useOrtho)
        {
            Pt2 w = W(p);
            snapKind = 0;
            if (!Snap) return OrthoOf(w, useOrtho);
            // The snap radius is 12 screen pixels turned into metres. For example, at 12 px/m it
            // is 1 m.
            double snapR = 12 / scale;

            // Vertices first.
            double best = snapR;
            Pt2? hit = null;
            Action<Pt2> probe = delegate(Pt2 q) { double d = SketchModel.Dist(q, w); if (d < best) { best = d; hit = q; } };
            SketchShape moving = dragVertex >= 0 && Selected >= 0 && Selected < Shapes.Count ? Shapes[Selected] : null;
            foreach (SketchShape s in Shapes)
                for (int i = 0; i < s.Count; i++)
                    if (s != moving || i != dragVertex) probe(s.At(i));
            foreach (List<Pt2> island in Background) foreach (Pt2 q in island) probe(q);
            // The last placed point is left out so the cursor cannot snap onto the point it is
            // drawing from.
            for (int i = 0; i + 1 < pts.Count; i++) probe(pts[i]);
            // The start is probed even though the loop above may already include it, so a closing
            // click can land exactly on it.
            if (pts.Count > 0) probe(pts[0]);           // close onto your own start
            if (hit != null) { snapKind = 1; return hit.Value; }

            // Edges — the backdrop and the shapes alike.
            best = snapR * 0.8;             // a vertex still wins over a line that merely passes by
            Pt2? onEdge = null, midEdge = null, cross = null;
            double bestCross = snapR * 0.7;
            double eT;
            var edges = new List<List<Pt2>>(SnapEdges());
            foreach (List<Pt2> list in edges)
                for (int i = 0; i + 1 < list.Count; i++)
                {
                    Pt2 a = list[i], b = list[i + 1];
                    Pt2 m = new Pt2((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                    // Only lines longer than 30px on screen offer a middle, so short edges are not
                    // crowded with markers.
                    if (SketchModel.Dist(a, b) * scale > 30 && SketchModel.Dist(m, w) < best) { best = SketchModel.Dist(m, w); midEdge = m; }   // the middle of a line
                    double d = SketchModel.SegDist(w, a, b, out eT);
                    if (d < bestCross) { bestCross = d; onEdge = new Pt2(a.X + (b.X - a.X) * eT, a.Y + (b.Y - a.Y) * eT); }
                }
            // Where two edges cross right under the cursor.
            if (onEdge != null)
            {
                var near = new List<Pt2[]>();
                foreach (List<Pt2> list in edges)
                    for (int i = 0; i + 1 < list.Count; i++)
                        if (SketchModel.SegDist(w, list[i], list[i + 1], out eT) < snapR * 2) near.Add(new Pt2[] { list[i], list[i + 1] });
                double crossTime = snapR;
                for (int i = 0; i < near.Count; i++)
                {
                    // With 400 or more candidate segments near the cursor no crossing is searched
                    // at all. This caps the pairwise loop, which would otherwise test about 80,000
                    // pairs.
                    if (near.Count >= 400) break;
                    for (int j = i + 1; j < near.Count; j++)
                    {
                        Pt2 a1 = near[i][0], a2 = near[i][1], b1 = near[j][0], b2 = near[j][1];
                        // This is the 2D cross product of the two directions. Near zero the
                        // segments are parallel and have no single crossing.
                        double den = (a2.X - a1.X) * (b2.Y - b1.Y) - (a2.Y - a1.Y) * (b2.X - b1.X);
                        if (Math.Abs(den) < 1e-12) continue;
                        // t is the position along the first segment and u the position along the
                        // second, each running from 0 to 1 between its endpoints.
                        double t = ((b1.X - a1.X) * (b2.Y - b1.Y) - (b1.Y - a1.Y) * (b2.X - b1.X)) / den;
                        double u = ((b1.X - a1.X) * (a2.Y - a1.Y) - (b1.Y - a1.Y) * (a2.X - a1.X)) / den;
                        if (t <= 1e-6 || t >= 1 - 1e-6 || u <= 1e-6 || u >= 1 - 1e-6) continue;   // shared endpoints are vertex snaps
                        Pt2 at = new Pt2(a1.X + (a2.X - a1.X) * t, a1.Y + (a2.Y - a1.Y) * t);
                        double d = SketchModel.Dist(at, w);
                        if (d < crossTime) { crossTime = d; cross = at; }
                    }
                }
            }
            // The priority is a crossing, then the middle of a line, then a point on an edge, then
            // the grid.
            if (cross != null) { snapKind = 5; return cross.Value; }
            if (midEdge != null) { snapKind = 2; return midEdge.Value; }
            // A free point on an edge is skipped under ortho, since it would pull the point off
            // the locked axis.
            if (onEdge != null && !(Ortho || useOrtho)) { snapKind = 3; return onEdge.Value; }

            // Ortho is applied before the grid rounding, so the locked coordinate is rounded too.
            // For example, with a step of 5, x 12.4 becomes 10.
            w = OrthoOf(w, useOrtho);
            double step = ShownStep();
            // A GridStep of zero or less turns the grid snap off and leaves snapKind at 0.
            if (GridStep > 0) { w = new Pt2(Math.Round(w.X / step) * step, Math.Round(w.Y / step) * step); snapKind = 4; }
            return w;
        }

        private Pt2 OrthoOf(Pt2 w, bool useOrtho)
        {
            if (!(Ortho || useOrtho) || pts.Count == 0) return w;
            Pt2 a = pts[pts.Count - 1];
            // The point locks to whichever axis the cursor has moved further along. For example,
            // from (0,0) a cursor at (3,1) gives (3,0).
            return Math.Abs(w.X - a.X) > Math.Abs(w.Y - a.Y) ? new Pt2(w.X, a.Y) : new Pt2(a.X, w.Y);
        }

        protected override bool IsInputKey(Keys keyData) { return true; }   // arrows reach OnKeyDown instead of moving focus

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            double f = e.Delta > 0 ? 1.2 : 1 / 1.2;
            Pt2 here = W(e.Location);
            // Each wheel notch zooms by 1.2, clamped to MinScale..400 px/m. The origin is then
            // moved so the world point under the cursor stays under it.
            scale = Math.Max(MinScale, Math.Min(400, scale * f));
            ox = e.X - here.X * scale;
            oy = e.Y + here.Y * scale;
            Invalidate();
            if (ViewChanged != null) ViewChanged();
        }
        public event Action ViewChanged;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            // The right button pans (the middle one too), so the left button is left to drawing.
            if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle)
            {
                // A middle press pans at once. A right press waits for 5px of movement so that a
                // still click can open the shape menu.
                panning = true; panFrom = e.Location; rightFrom = e.Location; rightMoved = (e.Button != MouseButtons.Right);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            // The host's handles first.
            if (HandleDown != null && !Busy && HandleDown(e.Location))
            {
                handleDrag = true; Capture = true; return;
            }
            // The per-shape action, before the shape underneath has a chance to claim the press;
            // the chip only exists over a selected shape, and the menu marks which one it is for.
            if (ShapeMenu != null && Selected >= 0 && Selected < Shapes.Count && !Busy && chip.Contains(e.Location))
            { ShapeMenu(Selected, new Point(chip.Left, chip.Bottom + 2)); return; }

            bool useOrtho = (Control.ModifierKeys & Keys.Shift) != 0;
            Pt2 wp = Snapped(e.Location, useOrtho);
            switch (Tool)
            {
                case SketchTool.Select:
                    StartSelect(e.Location);
                    break;
                // A stamp is one click: the host's shapes land where that click is, the last of them selected.
                case SketchTool.Stamp:
                    if (StampMaker != null)
                    {
                        // A stamp lands at the raw cursor, not the snapped point.
                        List<SketchShape> fresh = StampMaker(W(e.Location));
                        if (fresh != null && fresh.Count > 0)
                        {
                            if (BeforeEdit != null) BeforeEdit();
                            Shapes.AddRange(fresh);
                            Selected = Shapes.Count - 1;
                            RaiseChanged(true);
                            Raise(SelectionChanged);
                        }
                    }
                    break;
                case SketchTool.Freehand:
                    stroke.Clear(); stroke.Add(W(e.Location)); stroking = true;
                    break;
                case SketchTool.Rectangle:
                    if (pts.Count == 0) pts.Add(wp);
                    else
                    {
                        Pt2 a = pts[0];
                        // A rectangle with zero width or height is dropped, but the second click
                        // still ends the gesture. The corners go counter-clockwise from the first
                        // click in world terms.
                        if (Math.Abs(wp.X - a.X) > 1e-6 && Math.Abs(wp.Y - a.Y) > 1e-6)
                            Add(SketchShape.FromPoints(SketchKind.Polygon, new List<Pt2> { a, new Pt2(wp.X, a.Y), wp, new Pt2(a.X, wp.Y) }, true));
                        pts.Clear();
                    }
                    break;
                case SketchTool.Circle:
                    if (pts.Count == 0) pts.Add(wp);
                    else
                    {
                        double r = SketchModel.Dist(pts[0], wp);
                        // Radii of 1 mm or less are discarded.
                        if (r > 0.001) { SketchShape c = SketchShape.FromPoints(SketchKind.Circle, new List<Pt2> { pts[0] }, true); c.R = r; Add(c); }
                        pts.Clear();
                    }
                    break;
                case SketchTool.Arcs:
                    if (awaitingArcMid)
                    {
                        // The arc's middle point is taken unsnapped, matching the live preview in
                        // LivePoints.
                        Pt2 mid = W(e.Location);
                        // On closing, the bulge belongs to the last point's edge back to the
                        // start. Otherwise it goes to the edge just placed, whose bulge index is
                        // Count - 2.
                        if (closingArc) { bulges[pts.Count - 1] = SketchModel.BulgeThrough(pts[pts.Count - 1], pts[0], mid); awaitingArcMid = false; Finish(true); }
                        else { bulges[pts.Count - 2] = SketchModel.BulgeThrough(pts[pts.Count - 2], pts[pts.Count - 1], mid); awaitingArcMid = false; }
                    }
                    else
                    {
                        // Click on your first point (≥3 placed) to close the loop.
                        if (pts.Count >= 3 && SketchModel.Dist(wp, pts[0]) * scale < 9)
                        { closingArc = true; awaitingArcMid = true; }
                        else
                        {
                            pts.Add(wp); bulges.Add(0);
                            // Every point after the first opens an edge whose middle click comes
                            // next.
                            if (pts.Count >= 2) awaitingArcMid = true;
                        }
                    }
                    break;
                default:   // polyline, spline
                    // A click within 9px of the start, with at least 3 points placed, closes the
                    // shape.
                    if (pts.Count >= 3 && SketchModel.Dist(wp, pts[0]) * scale < 9) Finish(true);
                    else if (pts.Count == 0 || SketchModel.Dist(wp, pts[pts.Count - 1]) >= 1e-6) { pts.Add(wp); bulges.Add(0); }
                    break;
            }
            Invalidate();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            if (Tool == SketchTool.Polyline || Tool == SketchTool.Spline)
            {
                // A trailing point equal to the one before it is dropped before finishing. Three
                // or more points close the shape; fewer finish it open.
                if (pts.Count > 1 && SketchModel.Dist(pts[pts.Count - 1], pts[pts.Count - 2]) < 1e-6)
                { pts.RemoveAt(pts.Count - 1); bulges.RemoveAt(bulges.Count - 1); }
                Finish(pts.Count >= 3);
            }
            else if (Tool == SketchTool.Select && Selected >= 0)
            {
                // Double-click a vertex of the selected shape to delete it; elsewhere on an edge to add one.
                int v = VertexAt(e.Location);
                if (v >= 0) { dragVertex = -1; DeleteVertex(v); } else InsertVertex(e.Location);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            mouseS = e.Location;
            if (panning)
            {
                // A right press only starts panning once it has moved 5px, so a still click can open the menu.
                if (rightMoved || Math.Abs(e.X - rightFrom.X) + Math.Abs(e.Y - rightFrom.Y) >= 5)
                {
                    rightMoved = true;
                    ox += e.X - panFrom.X; oy += e.Y - panFrom.Y; panFrom = e.Location;
                    Invalidate(); if (ViewChanged != null) ViewChanged();
                }
                return;
            }
            if (handleDrag)
            {
                if (HandleMove != null) HandleMove(e.Location);
                return;
            }
            // Over a host handle: a hand to tell it apart from where drawing begins.
            // Only while no button is held.
            if (HandleHover != null && e.Button == MouseButtons.None)
            {
                // The cursor is only set when it changes.
                Cursor c = HandleHover(e.Location) ? Cursors.Hand : Cursors.Cross;
                if (Cursor != c) Cursor = c;
            }
            bool useOrtho = (Control.ModifierKeys & Keys.Shift) != 0;
            // Selecting without a drag never snaps or orthos: the cursor is followed exactly.
            mouseW = (Tool == SketchTool.Select && dragVertex < 0 && !dragShape)
                   ? W(e.Location) : Snapped(e.Location, useOrtho);
            if (stroking)
            {
                Pt2 wp = W(e.Location);
                // Freehand samples are kept only once the cursor has moved more than 3px, which
                // holds down the point count.
                if (SketchModel.Dist(wp, stroke[stroke.Count - 1]) * scale > 3) stroke.Add(wp);
            }
            if (gripMode > 0 && Selected >= 0 && Selected < Shapes.Count)
            {
                SketchShape t = Shapes[Selected];
                Pt2 w = W(e.Location);
                // Every move restarts from the points and radius captured at the press, so the
                // transform is absolute rather than accumulated and rounding never builds up over
                // a drag.
                t.P = (double[])gripP.Clone(); t.R = gripR;
                if (gripMode == 1)   // anchored between the centre and the cursor at the start, so turning does not jump
                {
                    double ang = (Math.Atan2(w.Y - gripC.Y, w.X - gripC.X) - gripA0);
                    // PI/12 is 15°, so Shift turns in whole 15° steps.
                    if (useOrtho) ang = Math.Round(ang / (Math.PI / 12)) * (Math.PI / 12);   // shift: in 15° steps
                    gripText = (ang * 180 / Math.PI).ToString("0.#") + "°";
                    double cs = Math.Cos(ang), sn = Math.Sin(ang);
                    for (int i = 0; i < t.Count; i++)
                    {
                        double dx = t.P[2 * i] - gripC.X, dy = t.P[2 * i + 1] - gripC.Y;
                        t.P[2 * i] = gripC.X + dx * cs - dy * sn;
                        t.P[2 * i + 1] = gripC.Y + dx * sn + dy * cs;
                    }
                }
                else if (gripMode == 2)   // scale against where the cursor was at the start, so picking it up changes nothing
                {
                    // gripD0 was floored at 1e-6 at the press, so this never divides by zero. For
                    // example, grabbed 4 m from the centre and now 6 m away gives a ratio of 1.5.
                    double ratio = SketchModel.Dist(w, gripC) / gripD0;
                    // Shift rounds the ratio to tenths, never below 0.1. Without Shift the ratio
                    // is still floored at 0.02 so the shape cannot collapse to a point.
                    if (useOrtho) { ratio = Math.Max(0.1, Math.Round(ratio * 10) / 10); }
                    ratio = Math.Max(0.02, ratio);
                    gripText = "× " + ratio.ToString("0.00");
                    for (int i = 0; i < t.Count; i++)
                    {
                        t.P[2 * i] = gripC.X + (t.P[2 * i] - gripC.X) * ratio;
                        t.P[2 * i + 1] = gripC.Y + (t.P[2 * i + 1] - gripC.Y) * ratio;
                    }
                    t.R = gripR * ratio;
                }
                else   // each axis on its own
                {
                    // An axis whose start offset from the centre was about zero cannot be measured
                    // against and stays at 1.
                    double kx = Math.Abs(gripDX0) > 1e-6 ? (w.X - gripC.X) / gripDX0 : 1;
                    double ky = Math.Abs(gripDY0) > 1e-6 ? (w.Y - gripC.Y) / gripDY0 : 1;
                    // Absolute values make dragging past the centre grow the shape again instead
                    // of mirroring it.
                    kx = Math.Max(0.02, Math.Abs(kx)); ky = Math.Max(0.02, Math.Abs(ky));
                    gripText = "× " + kx.ToString("0.00") + " / " + ky.ToString("0.00");
                    for (int i = 0; i < t.Count; i++)
                    {
                        t.P[2 * i] = gripC.X + (t.P[2 * i] - gripC.X) * kx;
                        t.P[2 * i + 1] = gripC.Y + (t.P[2 * i + 1] - gripC.Y) * ky;
                    }
                    // A circle in a two-axis stretch takes the geometric mean. For example, kx 4
                    // and ky 1 scale the radius by 2.
                    t.R = gripR * Math.Sqrt(kx * ky);
                }
                // Mid-drag changes only repaint. ShapesChanged fires once, on release.
                RaiseChanged(false);
                Invalidate();
                return;
            }
            if (dragVertex >= 0 && Selected >= 0)
            {
                SketchShape t = Shapes[Selected];
                if (t.Kind == SketchKind.Circle)
                {
                    // On a circle, vertex 0 is the centre and 1 is the radius handle. The radius
                    // never drops below 5 cm.
                    if (dragVertex == 0) { t.P[0] = mouseW.X; t.P[1] = mouseW.Y; }
                    else t.R = Math.Max(0.05, SketchModel.Dist(t.At(0), mouseW));
                }
                else { t.P[2 * dragVertex] = mouseW.X; t.P[2 * dragVertex + 1] = mouseW.Y; }
                RaiseChanged(false);
            }
            else if (dragShape && Selected >= 0)
            {
                // The move is the difference between successive snapped positions, so a grab made
                // on a snap keeps the shape on snaps.
                Pt2 wp = Snapped(e.Location, useOrtho);
                Shapes[Selected].Move(wp.X - dragFrom.X, wp.Y - dragFrom.Y);
                dragFrom = wp;
                RaiseChanged(false);
            }
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (handleDrag)
            {
                handleDrag = false; Capture = false;
                if (HandleUp != null) HandleUp();
                return;
            }
            if (panning)
            {
                panning = false;
                // A right click that did not turn into a pan asks what to do with the shape under it.
                if (e.Button == MouseButtons.Right && !rightMoved && ShapeMenu != null && !Busy)
                {
                    int i = HitShape(e.Location);
                    if (i >= 0)
                    {
                        if (Selected != i) { Selected = i; Raise(SelectionChanged); }
                        Invalidate();
                        ShapeMenu(i, e.Location);
                    }
                }
                return;
            }
            if (stroking)
            {
                stroking = false;
                if (stroke.Count > 3)
                {
                    // The simplify tolerance is about 4 screen pixels, never finer than 5 cm.
                    List<Pt2> simp = SketchModel.Simplify(stroke, Math.Max(0.05, 4 / scale));
                    // A stroke ending within 25px of its start closes, given at least 3 simplified
                    // points. The closing duplicate of the start is then dropped.
                    bool closed = SketchModel.Dist(stroke[0], stroke[stroke.Count - 1]) * scale < 25 && simp.Count >= 3;
                    if (closed && SketchModel.Dist(simp[0], simp[simp.Count - 1]) < 1e-6) simp.RemoveAt(simp.Count - 1);
                    // An open stroke is kept only when open shapes are allowed.
                    if (simp.Count >= (closed ? 3 : 2) && (closed || AllowOpen))
                        Add(SketchShape.FromPoints(SketchKind.Spline, simp, closed));
                }
                stroke.Clear(); Invalidate();
            }
            if (gripMode > 0)
            {
                gripMode = 0; gripText = null;
                RaiseChanged(true);   // the edit is done: tell the host
            }
            if (dragVertex >= 0 || dragShape)
            {
                dragVertex = -1; dragShape = false;
                RaiseChanged(true);   // the edit is done: tell the host
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            HandleKey(e.KeyCode);
            base.OnKeyDown(e);
        }

        public bool HandleKey(Keys k)
        {
            // Enter always finishes open, and needs at least 2 points.
            if (k == Keys.Enter && pts.Count >= 2) { Finish(false); return true; }
            if (k == Keys.Back && pts.Count > 0)
            {
                pts.RemoveAt(pts.Count - 1);
                if (bulges.Count > 0) bulges.RemoveAt(bulges.Count - 1);
                // Removing a point abandons any pending arc middle.
                awaitingArcMid = false; closingArc = false; Invalidate(); return true;
            }
            if (k == Keys.Escape) { if (Busy) { Cancel(); return true; } if (Selected >= 0) { Selected = -1; Raise(SelectionChanged); Invalidate(); return true; } return false; }
            // Delete removes the clicked vertex only when it belongs to the selected shape.
            // Otherwise it removes the whole selection.
            if (k == Keys.Delete && Selected >= 0 && activeShape == Selected && activeVertex >= 0)
            { DeleteVertex(activeVertex); return true; }                  // delete the clicked vertex, not the selection
            if (k == Keys.Delete && Selected >= 0) { DeleteSelected(); return true; }

            return false;
        }


        public PointF ToScreen(Pt2 w) { return S(w); }
        public Pt2 ToWorld(Point p) { return W(p); }

        /// <summary>Put a world point at the centre of the view at a fixed zoom. Clamps to the same zoom limits as the wheel.</summary>
        public void LookAt(Pt2 c, double pixelsPerMeter)
        {
            scale = Math.Max(MinScale, Math.Min(400, pixelsPerMeter));
            ox = Width / 2.0 - c.X * scale;
            oy = Height / 2.0 + c.Y * scale;
            fitted = true; Invalidate();
            if (ViewChanged != null) ViewChanged();
        }

        private static RectangleF Bounds(PointF[] q)
        {
            float x = float.MaxValue, y = float.MaxValue, X = float.MinValue, Y = float.MinValue;
            for (int i = 0; i < q.Length; i++)
            {
                x = Math.Min(x, q[i].X); X = Math.Max(X, q[i].X);
                y = Math.Min(y, q[i].Y); Y = Math.Max(Y, q[i].Y);
            }
            return new RectangleF(x, y, Math.Max(0, X - x), Math.Max(0, Y - y));
        }

        /// <summary>Print a caption within a box — shrunk until it fits, or not at all.</summary>
        public static bool FitText(Graphics g, string text, RectangleF box, PointF at, Brush brush, Color back)
        {
            return FitText(g, text, box, at, brush, back, null, 0, 1.0);
        }

        /// <summary>The same, in a given font family and style (1 bold, 2 italic) and starting size scale.
        /// A missing family falls back.</summary>
        public static bool FitText(Graphics g, string text, RectangleF box, PointF at, Brush brush, Color back,
                                   string family, int style, double scale)
        {
            if (string.IsNullOrEmpty(text) || box.Width < 8 || box.Height < 7) return false;
            string face = string.IsNullOrEmpty(family) ? "Segoe UI Semibold" : family;
            FontStyle fs = FontStyle.Regular;
            if ((style & 1) != 0) fs |= FontStyle.Bold;
            if ((style & 2) != 0) fs |= FontStyle.Italic;
            // The start size is 12px times scale, clamped to 7..48. Each step shrinks by a
            // twelfth, but at least 1px. For example, 12 → 11 → 10 → … → 7.
            for (float size = (float)Math.Max(7, Math.Min(48, 12.0 * (scale > 0 ? scale : 1.0))); size >= 7;
                 size -= Math.Max(1f, size / 12f))
            {
                using (Font f = MakeFont(face, size, fs))
                {
                    SizeF m = g.MeasureString(text, f);
                    if (m.Width > box.Width || m.Height > box.Height) continue;     // shrink to the box
                    // The text is centred on at, then pushed back inside the box.
                    float x = Math.Max(box.Left, Math.Min(box.Right - m.Width, at.X - m.Width / 2));
                    float y = Math.Max(box.Top, Math.Min(box.Bottom - m.Height, at.Y - m.Height / 2));
                    if (back.A > 0)
                        using (SolidBrush bg = new SolidBrush(back)) g.FillRectangle(bg, x - 2, y, m.Width + 4, m.Height);
                    g.DrawString(text, f, brush, x, y);
                    return true;
                }
            }
            return false;
        }

        // A family a machine lacks or a style it cannot make falls back, keeping the size.
        static Font MakeFont(string family, float px, FontStyle fs)
        {
            // The full style is tried first, then the same family in regular, then Segoe UI
            // Semibold.
            try { return new Font(family, px, fs, GraphicsUnit.Pixel); }
            catch { }
            try { return new Font(family, px, FontStyle.Regular, GraphicsUnit.Pixel); }
            catch { }
            return new Font("Segoe UI Semibold", px, GraphicsUnit.Pixel);
        }

        #region Editing
        public void Cancel()
        {
            pts.Clear(); bulges.Clear(); awaitingArcMid = false; closingArc = false; stroking = false; stroke.Clear();
            Invalidate();
        }

        public void DeleteSelected()
        {
            if (Selected >= 0 && Selected < Shapes.Count)
            {
                Raise(BeforeEdit);
                Shapes.RemoveAt(Selected);
                Selected = -1; Raise(SelectionChanged); RaiseChanged(true);
            }
        }

        private void Finish(bool closed)
        {
            // A loop closed by clicking the start stays closed even when reached through Enter.
            if (Tool == SketchTool.Arcs && closingArc) closed = true;
            if (pts.Count >= (closed ? 3 : 2))
            {
                if (closed || AllowOpen)
                {
                    List<Pt2> outPts = new List<Pt2>(pts);
                    List<double> outB = new List<double>(bulges);
                    // A last point equal to the first is dropped, so the closing edge is not a
                    // zero-length one.
                    if (closed && SketchModel.Dist(outPts[0], outPts[outPts.Count - 1]) < 1e-6)
                    { outPts.RemoveAt(outPts.Count - 1); }
                    SketchShape sh = SketchShape.FromPoints(Tool == SketchTool.Spline ? SketchKind.Spline : SketchKind.Polyline, outPts, closed);
                    // There is one bulge per point: edge i runs from point i to point i+1, and for
                    // a closed shape the last edge wraps to the start. Only the arc tool carries
                    // non-zero values.
                    double[] b = new double[outPts.Count];
                    if (Tool == SketchTool.Arcs) for (int i = 0; i < b.Length && i < outB.Count; i++) b[i] = outB[i];
                    sh.Bulge = b;
                    Add(sh);
                }
            }
            pts.Clear(); bulges.Clear(); awaitingArcMid = false; closingArc = false; Invalidate();
        }

        private void Add(SketchShape s)
        {
            // BeforeEdit runs before the list changes, so the host sees the state before the add.
            Raise(BeforeEdit);
            Shapes.Add(s);
            Selected = Shapes.Count - 1;
            Raise(SelectionChanged);
            RaiseChanged(true);
        }

        private void StartSelect(Point p)
        {
            // Grips take the press before vertices and the shape body. Their positions come from
            // the last paint.
            if (gripsShown && Selected >= 0 && Selected < Shapes.Count)
            {
                bool turn = Near(turnGrip, p), size = Near(sizeGrip, p);
                if (turn || size)
                {
                    SketchShape t = Shapes[Selected];
                    Raise(BeforeEdit);
                    gripP = (double[])t.P.Clone(); gripR = t.R;
                    // A circle turns and scales about its own centre, any other shape about its
                    // box centre.
                    gripC = t.Kind == SketchKind.Circle && t.Count > 0 ? t.At(0) : BoxCentre(t);
                    Pt2 w = W(p);
                    gripA0 = Math.Atan2(w.Y - gripC.Y, w.X - gripC.X);
                    gripD0 = Math.Max(1e-6, SketchModel.Dist(w, gripC));
                    gripDX0 = w.X - gripC.X; gripDY0 = w.Y - gripC.Y;
                    // Alt on the square grip stretches each axis on its own instead of scaling
                    // evenly.
                    gripMode = turn ? 1 : ((Control.ModifierKeys & Keys.Alt) != 0 ? 3 : 2);
                    return;
                }
            }
            // A vertex of the selected shape takes the drag before anything else; a circle has its centre and radius handles instead.
            if (Selected >= 0 && Selected < Shapes.Count)
            {
                SketchShape t = Shapes[Selected];
                if (t.Kind == SketchKind.Circle)
                {
                    PointF c = S(t.At(0)), e = S(new Pt2(t.At(0).X + t.R, t.At(0).Y));
                    if (Near(c, p)) { Raise(BeforeEdit); dragVertex = 0; return; }
                    if (Near(e, p)) { Raise(BeforeEdit); dragVertex = 1; return; }
                }
                else
                {
                    for (int i = 0; i < t.Count; i++)
                    {
                        // The grabbed vertex also becomes the active one, so Delete removes it.
                        if (Near(S(t.At(i)), p)) { Raise(BeforeEdit); dragVertex = i; activeVertex = i; activeShape = Selected; Invalidate(); return; }
                    }
                }
            }
            activeVertex = -1;
            Pt2 wp = W(p);
            int hit = HitShape(p);
            if (hit >= 0)
            {
                if (Selected != hit) { Selected = hit; Raise(SelectionChanged); }
                Raise(BeforeEdit);
                dragShape = true; dragFrom = Snapped(p, false);
                Invalidate(); return;
            }
            if (Selected != -1) { Selected = -1; Raise(SelectionChanged); }
            if (EmptyClick != null) EmptyClick(wp);
            if (PanOnEmpty) { panning = true; panFrom = p; }
            Invalidate();
        }

        public int HitShape(Point p)
        {
            Pt2 wp = W(p);
            // Shapes are tested from the last drawn to the first, so the topmost one wins.
            for (int i = Shapes.Count - 1; i >= 0; i--)
            {
                // The outline the shape is drawn and grabbed by — its arcs included, so a pressed
                // point on a bulged edge picks the shape the drawn arc belongs to.
                List<Pt2> o = SketchModel.Outline(Shapes[i], Math.Max(0.02, 2.0 / scale));
                // A circle under 8px in radius on screen is picked within 8px of its centre.
                if (Shapes[i].Kind == SketchKind.Circle && Shapes[i].R * scale < 8 && SketchModel.Dist(Shapes[i].At(0), wp) * scale < 8) return i;
                // A closed shape is picked anywhere inside. An open one, or a miss outside, is
                // picked within 6px of the outline.
                bool inside = Shapes[i].Closed && o.Count >= 3 && SketchModel.Inside(o, wp);
                if (!inside)
                    for (int j = 0; j + 1 < o.Count; j++)
                    {
                        double t;
                        if (SketchModel.SegDist(wp, o[j], o[j + 1], out t) * scale < 6) { inside = true; break; }
                    }
                if (inside) return i;
            }
            return -1;
        }

        /// <summary>The middle of a shape's own box, bulged arcs included — the grips' centre.</summary>
        private static Pt2 BoxCentre(SketchShape s)
        {
            List<Pt2> o = SketchModel.Outline(s, 0.1);
            if (o.Count == 0) return s.Centre();
            double x = double.MaxValue, y = double.MaxValue, X = double.MinValue, Y = double.MinValue;
            foreach (Pt2 q in o) { x = Math.Min(x, q.X); X = Math.Max(X, q.X); y = Math.Min(y, q.Y); Y = Math.Max(Y, q.Y); }
            return new Pt2((x + X) / 2, (y + Y) / 2);
        }

        private int VertexAt(Point p)
        {
            if (Selected < 0 || Selected >= Shapes.Count) return -1;
            SketchShape s = Shapes[Selected];
            if (s.Kind == SketchKind.Circle) return -1;
            for (int i = 0; i < s.Count; i++) if (Near(S(s.At(i)), p)) return i;
            return -1;
        }

        public void DeleteVertex(int v)
        {
            if (Selected < 0 || Selected >= Shapes.Count) return;
            SketchShape s = Shapes[Selected];
            if (s.Kind == SketchKind.Circle || v < 0 || v >= s.Count) return;
            // A closed shape keeps at least 3 points, an open one 2.
            if (s.Count <= (s.Closed ? 3 : 2)) return;
            Raise(BeforeEdit);
            List<Pt2> q = s.Points();
            q.RemoveAt(v);
            List<double> b = new List<double>(s.Bulge);
            // The removed vertex's outgoing edge loses its bulge, and the edge before it now
            // reaches the next point. Bulges are padded so there is one per point.
            if (v < b.Count) b.RemoveAt(v);
            while (b.Count < q.Count) b.Add(0);
            s.SetPoints(q); s.Bulge = b.ToArray();
            activeVertex = -1;                 // the vertex it referred to is gone
            RaiseChanged(true);
        }

        private void InsertVertex(Point p)
        {
            SketchShape s = Shapes[Selected];
            if (s.Kind == SketchKind.Circle) return;
            Pt2 wp = W(p);
            // The double-click must fall within 8 screen pixels of an edge.
            int seg = -1; double best = 8 / scale;
            // A closed shape has one more edge, from the last point back to the first.
            int segs = s.Closed ? s.Count : s.Count - 1;
            // An arc edge is tested along its drawn bow rather than its chord.
            Func<int, List<Pt2>> arcPath = delegate(int i)
            {
                List<Pt2> q = new List<Pt2>();
                Pt2 to = s.At((i + 1) % s.Count);
                SketchModel.ArcPoints(s.At(i), to, s.BulgeAt(i), Math.Max(0.01, 2.0 / scale), q);
                q.Add(to);
                return q;
            };
            for (int i = 0; i < segs; i++)
            {
                double d;
                if (Math.Abs(s.BulgeAt(i)) > 1e-6)
                {
                    List<Pt2> poly = arcPath(i);
                    d = double.MaxValue;
                    for (int k = 0; k + 1 < poly.Count; k++) d = Math.Min(d, SketchModel.SegDist(wp, poly[k], poly[k + 1], out _));
                }
                else
                    d = SketchModel.SegDist(wp, s.At(i), s.At((i + 1) % s.Count), out _);
                if (d < best) { best = d; seg = i; }
            }
            if (seg < 0) return;
            Raise(BeforeEdit);

            // A straight edge takes the point where the double-click was; an arc takes the point on its
            // bow nearest the click, and its sag is split between the two halves in the same proportion.
            Pt2 at = wp;
            double b0 = 0, b1 = 0, b = s.BulgeAt(seg);
            if (Math.Abs(b) > 1e-6)
            {
                List<Pt2> poly = arcPath(seg); int n = poly.Count - 1;
                int split = 1; double near = double.MaxValue;
                for (int k = 1; k < n; k++) { double qd = SketchModel.Dist(poly[k], wp); if (qd < near) { near = qd; split = k; } }
                // The bow's turning angle atan(b) is shared between the two new edges by the
                // fraction of bow points before the split. For example, b = 1 split at the middle
                // gives tan(atan(1) × 0.5) ≈ 0.414 on each half.
                double tsplit = (double)split / n;      // the share of the bow before the split
                double theta = Math.Atan(b);
                at = poly[split];
                b0 = Math.Tan(theta * tsplit);
                b1 = Math.Tan(theta * (1 - tsplit));
            }
            List<Pt2> q = s.Points();
            q.Insert(seg + 1, at);
            List<double> bb = new List<double>(s.Bulge);
            while (bb.Count < q.Count - 1) bb.Add(0);
            // Pads the bulges to one per edge, then gives the new vertex's outgoing edge b1; the
            // edge into it, at index seg, takes b0.
            bb.Insert(seg + 1, b1);
            if (seg < bb.Count) bb[seg] = b0;
            s.SetPoints(q); s.Bulge = bb.ToArray();
            activeVertex = seg + 1; activeShape = Selected;
            RaiseChanged(true);
        }

        /// <summary>
        /// The hit area is a 14×14 pixel square around the point.
        /// </summary>
        private static bool Near(PointF a, Point b) { return Math.Abs(a.X - b.X) < 7 && Math.Abs(a.Y - b.Y) < 7; }

        private void Raise(Action a) { if (a != null) a(); }
        /// <summary>
        /// Passing false only repaints, which is used for intermediate drag steps.
        /// </summary>
        private void RaiseChanged(bool done) { Invalidate(); if (done && ShapesChanged != null) ShapesChanged(); }
        /// <summary>A repaint without a change to the shapes.</summary>
        public void Refresh2() { Invalidate(); }
        #endregion

        #region Painting
        protected override void WndProc(ref Message m)
        {
            // A failure in a message handler is logged and swallowed rather than escaping to the host.
            try { base.WndProc(ref m); } catch (Exception ex) { try { Log.Write("sketch canvas: " + ex); } catch { } }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // A dark theme gets the studio backdrop, a light one a plain fill.
            if (Back.GetBrightness() < 0.3f) Studio.Backdrop(g, Width, Height); else g.Clear(Back);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (ShowGrid) DrawGrid(g);
            // The host's overlay runs here, before anything is drawn over it. Guarded: a throw here
            // would otherwise escape this handler.
            if (Overlay != null)
            {
                try { Overlay(g, S); } catch { }
            }

            using (Font f = new Font("Segoe UI", 8)) using (Font fb = new Font("Segoe UI Semibold", 9))
            {
                // the reference plans, behind everything
                using (Pen bg = new Pen(Color.FromArgb(170, Accent), 1.6f) { DashStyle = DashStyle.Dash })
                {
                    foreach (List<Pt2> island in Background)
                        if (island.Count >= 2) g.DrawPolygon(bg, Pts(island));
                    if (BackgroundLabel.Length > 0 && Background.Count > 0 && Background[0].Count > 0)
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(200, Accent)))
                            g.DrawString(BackgroundLabel, f, b, S(Background[0][0]).X + 4, S(Background[0][0]).Y + 2);
                }

                for (int i = 0; i < Shapes.Count; i++)
                {
                    SketchShape s = Shapes[i];
                    List<Pt2> o = SketchModel.Outline(s, Math.Max(0.02, 2.0 / scale));
                    if (o.Count < 2) continue;
                    Color col = ColorFor != null ? ColorFor(s, i) : Color.FromArgb(150, 186, 200);
                    PointF[] sp = Pts(o);
                    bool custom = false;
                    // A host painter that throws counts as not having painted, so the default
                    // drawing follows.
                    if (PaintShape != null) { try { custom = PaintShape(g, s, i, sp); } catch { } }
                    if (!custom)
                    {
                        if (s.Closed && o.Count >= 3)
                            using (SolidBrush fill = new SolidBrush(Color.FromArgb(i == Selected ? 120 : 80, col)))
                                g.FillPolygon(fill, sp);
                        using (Pen pen = new Pen(i == Selected ? Accent : col, i == Selected ? 2.2f : 1.6f))
                        { if (s.Closed) g.DrawPolygon(pen, sp); else g.DrawLines(pen, sp); }
                    }
                    else if (i == Selected)
                    {
                        using (Pen halo = new Pen(Accent, 1.4f) { DashStyle = DashStyle.Dot })
                        { if (s.Closed) g.DrawPolygon(halo, sp); else g.DrawLines(halo, sp); }
                    }
                    string lab = LabelFor != null ? LabelFor(s, i) : null;
                    if (!string.IsNullOrEmpty(lab))                 // the host's caption for the shape
                    {
                        Pt2 anchor = s.Kind == SketchKind.Circle ? s.At(0)
                               : s.Closed ? SketchModel.Centroid(o) : o[o.Count / 2];
                        PointF lp = S(anchor);
                        // An open shape gets a fixed 180×24 pixel box around its anchor.
                        RectangleF zone = s.Closed ? Bounds(sp) : new RectangleF(lp.X - 90, lp.Y - 12, 180, 24);
                        zone.Inflate(-4, -4);
                        using (SolidBrush tb = new SolidBrush(Ink))
                            FitText(g, lab, zone, lp, tb, Color.FromArgb(170, 20, 20, 22));
                    }
                    if (i == Selected)
                    {
                        if (s.Kind == SketchKind.Circle)
                        {
                            Handle(g, S(s.At(0)));
                            Handle(g, S(new Pt2(s.At(0).X + s.R, s.At(0).Y)));
                        }
                        else
                        {
                            for (int k = 0; k < s.Count; k++)
                                Handle(g, S(s.At(k)), activeShape == Selected && k == activeVertex);
                            // Dimensions on straight runs.
                            if (ShowDims && s.Kind == SketchKind.Polyline)
                            {
                                int loops = s.Closed ? s.Count : s.Count - 1;
                                for (int k = 0; k < loops; k++)
                                {
                                    Pt2 a = s.At(k), b = s.At((k + 1) % s.Count);
                                    if (Math.Abs(s.BulgeAt(k)) > 1e-6) continue;   // sagging edges — a chord label would lie
                                    DimText(g, f, a, b, SketchModel.Dist(a, b).ToString("0.00"));
                                }
                            }
                        }
                    }
                }

                // The per-shape action chip, beside the selection's box.
                chip = Rectangle.Empty;
                // The chip is laid out on every paint and only while nothing is drawn or dragged.
                // OnMouseDown hit-tests this stored rectangle.
                if (ShapeMenu != null && Selected >= 0 && Selected < Shapes.Count && !Busy && dragVertex < 0 && !dragShape)
                {
                    List<Pt2> onScreen = SketchModel.Outline(Shapes[Selected], Math.Max(0.02, 2.0 / scale));
                    if (onScreen.Count > 0)
                    {
                        RectangleF bnd = Bounds(Pts(onScreen));
                        string label = Loc.T("Change") + " ▾";
                        SizeF tw = g.MeasureString(label, fb);
                        int cw = (int)tw.Width + 14, ch = 22;
                        // The chip sits above and right of the selection's box, clamped 4px inside
                        // the control.
                        int cx = (int)Math.Min(Width - cw - 4, Math.Max(4, bnd.Right + 6)),
                            cy = (int)Math.Min(Height - ch - 4, Math.Max(4, bnd.Top - ch - 4));
                        chip = new Rectangle(cx, cy, cw, ch);
                        using (GraphicsPath gp = new GraphicsPath())
                        {
                            int r = 8;
                            gp.AddArc(chip.X, chip.Y, r, r, 180, 90); gp.AddArc(chip.Right - r, chip.Y, r, r, 270, 90);
                            gp.AddArc(chip.Right - r, chip.Bottom - r, r, r, 0, 90); gp.AddArc(chip.X, chip.Bottom - r, r, r, 90, 90);
                            gp.CloseFigure();
                            using (SolidBrush b = new SolidBrush(Color.FromArgb(235, 28, 28, 30))) g.FillPath(b, gp);
                        }
                        using (SolidBrush tb = new SolidBrush(Color.White))
                            g.DrawString(label, fb, tb, chip.X + 7, chip.Y + (ch - tw.Height) / 2);
                    }
                }

                // Direct-manipulation grips for the selection: a round one above it to turn,
                // a square one at its lower right corner to scale.
                gripsShown = false;
                // Grip positions are stored for StartSelect. gripsShown stays false when they are
                // not drawn, so no stale grip can be grabbed.
                if (ShowGrips && Tool == SketchTool.Select && Selected >= 0 && Selected < Shapes.Count && !Busy && dragVertex < 0 && !dragShape)
                {
                    List<Pt2> os2 = SketchModel.Outline(Shapes[Selected], Math.Max(0.02, 2.0 / scale));
                    if (os2.Count > 1)
                    {
                        RectangleF bnd = Bounds(Pts(os2));
                        // No grips are drawn for a selection smaller than about 12px on screen.
                        if (bnd.Width + bnd.Height > 12)
                        {
                            gripsShown = true;
                            turnGrip = new PointF(bnd.X + bnd.Width / 2, bnd.Y - 34);
                            sizeGrip = new PointF(bnd.Right + 8, bnd.Bottom + 8);
                            using (Pen stem = new Pen(Color.FromArgb(170, Accent), 1.2f) { DashStyle = DashStyle.Dot })
                                g.DrawLine(stem, turnGrip.X, turnGrip.Y + 6, bnd.X + bnd.Width / 2, bnd.Y);
                            using (SolidBrush fill = new SolidBrush(Accent))
                            using (Pen ring = new Pen(Back, 1.5f))
                            {
                                g.FillEllipse(fill, turnGrip.X - 6, turnGrip.Y - 6, 12, 12);       // round: turn
                                g.DrawEllipse(ring, turnGrip.X - 6, turnGrip.Y - 6, 12, 12);
                                g.DrawArc(ring, turnGrip.X - 3.5f, turnGrip.Y - 3.5f, 7, 7, 200, 250);
                                g.FillRectangle(fill, sizeGrip.X - 5, sizeGrip.Y - 5, 10, 10);     // square: ratio
                                g.DrawRectangle(ring, sizeGrip.X - 5, sizeGrip.Y - 5, 10, 10);
                            }
                        }
                    }
                }
                if (gripText != null)
                    using (SolidBrush b = new SolidBrush(Ink)) g.DrawString(gripText, fb, b, mouseS.X + 16, mouseS.Y - 4);

                // the preview of what is being drawn
                if (pts.Count > 0 || stroking)
                using (Pen pen = new Pen(Accent, 1.8f))
                {
                    if (stroking && stroke.Count > 1) g.DrawLines(pen, Pts(stroke));
                    List<Pt2> live = LivePoints();
                    if (live.Count >= 2) g.DrawLines(pen, Pts(live));
                    foreach (Pt2 q in pts) Handle(g, S(q));

                    if (live.Count >= 3)
                    {
                        // the ring closes back on the first point, so fill it and show its area —
                        // for 'arc' LivePoints holds the drawn arc, not the dropped vertices
                        if (Tool == SketchTool.Polyline || Tool == SketchTool.Spline || Tool == SketchTool.Arcs || Tool == SketchTool.Rectangle)
                        {
                            // A spline is filled along its closed curve through the live points,
                            // not along the open preview.
                            List<Pt2> fillPts = Tool == SketchTool.Spline ? SketchModel.SplinePoints(LiveControl(), true, 12) : live;
                            double area = Math.Abs(SketchModel.SignedArea(fillPts));
                            using (SolidBrush b = new SolidBrush(Color.FromArgb(40, Accent)))
                                g.FillPolygon(b, Pts(fillPts));
                            Pt2 c = SketchModel.Centroid(fillPts);
                            PointF cs = S(c);
                            string lab = area.ToString("#,0.0") + " m²";
                            SizeF sz = g.MeasureString(lab, fb);
                            using (SolidBrush b = new SolidBrush(Accent)) g.DrawString(lab, fb, b, cs.X - sz.Width / 2, cs.Y - sz.Height / 2);
                        }
                    }

                    // dimension readouts
                    if (pts.Count > 0 && Tool != SketchTool.Circle)
                    {
                        Pt2 last = pts[pts.Count - 1];
                        double len = SketchModel.Dist(last, mouseW);
                        string ang = (Math.Atan2(mouseW.Y - last.Y, mouseW.X - last.X) * 180 / Math.PI).ToString("0");
                        string txt = len.ToString("0.00") + " m   " + ang + "°";
                        using (SolidBrush b = new SolidBrush(Ink))
                            g.DrawString(txt, f, b, mouseS.X + 14, mouseS.Y + 12);
                    }
                    if (Tool == SketchTool.Circle && pts.Count == 1)
                    {
                        double r = SketchModel.Dist(pts[0], mouseW);
                        PointF c = S(pts[0]); float rr = (float)(r * scale);
                        g.DrawEllipse(pen, c.X - rr, c.Y - rr, 2 * rr, 2 * rr);
                        using (SolidBrush b = new SolidBrush(Ink))
                            g.DrawString("R " + r.ToString("0.00") + " m   ·   " + (Math.PI * r * r).ToString("#,0.0") + " m²", f, b, mouseS.X + 14, mouseS.Y + 12);
                    }
                    if (Tool == SketchTool.Rectangle && pts.Count == 1)
                        using (SolidBrush b = new SolidBrush(Ink))
                            g.DrawString(Math.Abs(mouseW.X - pts[0].X).ToString("0.00") + " × " + Math.Abs(mouseW.Y - pts[0].Y).ToString("0.00") + " m", f, b, mouseS.X + 14, mouseS.Y + 12);
                }

                // the cursor cross and the snap marker; none on the plain selection cursor
                if ((Tool != SketchTool.Select || dragVertex >= 0) && !panning)
                {
                    PointF c = S(mouseW);
                    using (Pen cr = new Pen(Color.FromArgb(200, Ink), 1))
                    { g.DrawLine(cr, c.X - 6, c.Y, c.X + 6, c.Y); g.DrawLine(cr, c.X, c.Y - 6, c.X, c.Y + 6); }
                    if (snapKind > 0 && snapKind != 4)   // the grid is plain enough that marking it would only be noise
                    {
                        Color mark = Color.FromArgb(120, 220, 140);
                        using (Pen m = new Pen(mark, 2))
                        {
                            if (snapKind == 1) g.DrawRectangle(m, c.X - 6, c.Y - 6, 12, 12);                         // a vertex
                            else if (snapKind == 2) g.DrawPolygon(m, new PointF[] { new PointF(c.X, c.Y - 7), new PointF(c.X + 7, c.Y + 5), new PointF(c.X - 7, c.Y + 5) });   // the middle of a line
                            else if (snapKind == 3) g.DrawEllipse(m, c.X - 6, c.Y - 6, 12, 12);                      // on an edge
                            else if (snapKind == 5) { g.DrawLine(m, c.X - 6, c.Y - 6, c.X + 6, c.Y + 6); g.DrawLine(m, c.X - 6, c.Y + 6, c.X + 6, c.Y - 6); }   // a crossing of two edges
                        }
                        // The array is indexed by snapKind.
                        string[] lbl = { "", "Point", "Middle", "On the edge", "Grid", "Crossing" };
                        using (SolidBrush b = new SolidBrush(mark)) g.DrawString(Loc.T(lbl[snapKind]), f, b, c.X + 10, c.Y - 20);
                    }
                }

                DrawScale(g, f);
                PaintOverlayTop(g);   // above every shape — the host's marks belong in front of the drawing
            }
        }

        /// <summary>The placed points plus, unless an arc's middle is awaited, the cursor as the next one.</summary>
        private System.Collections.Generic.List<Pt2> LiveControl()
        {
            System.Collections.Generic.List<Pt2> c = new System.Collections.Generic.List<Pt2>(pts);
            if (!awaitingArcMid) c.Add(mouseW);              // the next vertex follows the cursor
            return c;
        }

        private List<Pt2> LivePoints()
        {
            List<Pt2> o = new List<Pt2>();
            if (Tool == SketchTool.Rectangle && pts.Count == 1)
            {
                Pt2 a = pts[0], b = mouseW;
                o.AddRange(new[] { a, new Pt2(b.X, a.Y), b, new Pt2(a.X, b.Y), a });
                return o;
            }
            if (Tool == SketchTool.Spline)
            {
                if (pts.Count <= 0) return o;
                return SketchModel.SplinePoints(LiveControl(), false, 12);
            }
            if (Tool == SketchTool.Arcs)
            {
                // The arc preview uses the raw cursor, as the middle click does.
                Pt2 mouse = W(mouseS);
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    double b = bulges[i];
                    // Only the edge still waiting for its middle follows the cursor; placed edges
                    // keep their bulges.
                    if (awaitingArcMid && !closingArc && i == pts.Count - 2)
                        b = SketchModel.BulgeThrough(pts[i], pts[i + 1], mouse);
                    SketchModel.ArcPoints(pts[i], pts[i + 1], b, Math.Max(0.02, 2.0 / scale), o);
                }
                if (pts.Count > 0) o.Add(pts[pts.Count - 1]);
                if (closingArc && pts.Count > 0)
                {
                    List<Pt2> tail = new List<Pt2>();
                    SketchModel.ArcPoints(pts[pts.Count - 1], pts[0], SketchModel.BulgeThrough(pts[pts.Count - 1], pts[0], mouse), Math.Max(0.02, 2.0 / scale), tail);
                    o.AddRange(tail); o.Add(pts[0]);
                }
                else if (!awaitingArcMid && pts.Count > 0) o.Add(mouseW);
                return o;
            }
            o.AddRange(pts);
            if (pts.Count > 0) o.Add(mouseW);
            return o;
        }

        private void DrawGrid(Graphics g)
        {
            double minor = GridStep > 0 ? GridStep : 1;
            while (minor * scale < 8) minor *= 5;
            double major = minor * 5;
            // world extents of the view
            Pt2 a = W(new Point(0, Height)), b = W(new Point(Width, 0));
            using (Pen pm = new Pen(GridMinor))
            using (Pen pj = new Pen(GridMajor))
            {
                double x0 = Math.Floor(a.X / minor) * minor;
                for (double x = x0; x <= b.X; x += minor)
                {
                    float sx = S(new Pt2(x, 0)).X;
                    // A line counts as major when x is within 1e-6 of a multiple of the major
                    // spacing.
                    g.DrawLine(Math.Abs(x / major - Math.Round(x / major)) < 1e-6 ? pj : pm, sx, 0, sx, Height);
                }
                double y0 = Math.Floor(a.Y / minor) * minor;
                for (double y = y0; y <= b.Y; y += minor)
                {
                    float sy = S(new Pt2(0, y)).Y;
                    g.DrawLine(Math.Abs(y / major - Math.Round(y / major)) < 1e-6 ? pj : pm, 0, sy, Width, sy);
                }
            }
            // origin marks
            PointF o = S(new Pt2(0, 0));
            using (Pen x = new Pen(Color.FromArgb(120, 200, 80, 70), 1.2f)) g.DrawLine(x, o.X, o.Y, o.X + 30, o.Y);
            using (Pen y = new Pen(Color.FromArgb(120, 90, 180, 90), 1.2f)) g.DrawLine(y, o.X, o.Y, o.X, o.Y - 30);
        }

        private void DrawScale(Graphics g, Font f)
        {
            // the first round length of 1, 2 or 5 × 10^n that is at least 70px long
            double[] nice = { 1, 2, 5 };
            double pick = 1;
            // For example, at 12 px/m: 5 m is 60px, so the first length reaching 70px is 10 m at
            // 120px. pick stays 1 when nothing reaches 70px.
            for (double d = 0.1; d < 100000; d *= 10)
            {
                bool found = false;
                foreach (double n in nice) if (n * d * scale >= 70) { pick = n * d; found = true; break; }
                if (found) break;
            }
            float w = (float)(pick * scale);
            float x = 14, y = Height - 16;
            using (Pen p = new Pen(Ink, 2))
            {
                g.DrawLine(p, x, y, x + w, y);
                g.DrawLine(p, x, y - 4, x, y + 2);
                g.DrawLine(p, x + w, y - 4, x + w, y + 2);
            }
            using (SolidBrush b = new SolidBrush(Ink))
                g.DrawString(pick.ToString() + " m", f, b, x + w + 6, y - 8);
        }

        private void DimText(Graphics g, Font f, Pt2 a, Pt2 b, string t)
        {
            PointF pa = S(a), pb = S(b);
            float mx = (pa.X + pb.X) / 2, my = (pa.Y + pb.Y) / 2;
            float dx = pb.X - pa.X, dy = pb.Y - pa.Y;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // Edges under 40px on screen get no dimension.
            if (len < 40) return;
            // The label is offset 12px along the edge's screen-space normal.
            float ox = -dy / len * 12, oy = dx / len * 12;   // perpendicular label
            SizeF sz = g.MeasureString(t, f);
            using (SolidBrush b2 = new SolidBrush(Color.FromArgb(220, Ink)))
                g.DrawString(t, f, b2, mx + ox - sz.Width / 2, my + oy - sz.Height / 2);
        }

        private void Handle(Graphics g, PointF p, bool active)
        {
            if (!active) { Handle(g, p); return; }
            using (SolidBrush b = new SolidBrush(Accent)) g.FillRectangle(b, p.X - 4.5f, p.Y - 4.5f, 9, 9);
            using (Pen pp = new Pen(Ink, 1.2f)) g.DrawRectangle(pp, p.X - 4.5f, p.Y - 4.5f, 9, 9);
        }

        private void Handle(Graphics g, PointF p)
        {
            using (SolidBrush b = new SolidBrush(Back)) g.FillRectangle(b, p.X - 3.5f, p.Y - 3.5f, 7, 7);
            using (Pen pen = new Pen(Accent, 1.4f)) g.DrawRectangle(pen, p.X - 3.5f, p.Y - 3.5f, 7, 7);
        }

        /// <summary>Turn a run of world points into screen points.</summary>
        private PointF[] Pts(List<Pt2> l)
        {
            PointF[] p = new PointF[l.Count];
            for (int i = 0; i < l.Count; i++) p[i] = S(l[i]);
            return p;
        }

        // The host's top overlay. Guarded: a throw in it would otherwise escape the paint handler.
        void PaintOverlayTop(Graphics graphics)
        {
            if (OverlayTop != null) { try { OverlayTop(graphics); } catch { } }
        }

        // The height of the control the drawing may occupy when zooming — the host may keep a strip
        // along the bottom clear, at most half the control. The full height when nothing asks.
        int ZoomHeight()
        {
            int r = 0;
            // At most half the control is reserved. A host callback that throws reserves nothing.
            try { r = ReserveBottom != null ? Math.Max(0, Math.Min(Height / 2, ReserveBottom())) : 0; } catch { r = 0; }
            return Height - r;
        }
        #endregion
    }


}
