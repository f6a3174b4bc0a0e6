/*
 * Draws a 2D section or elevation sketch in a WinForms control, with depth-shaded geometry, level
 * and grid annotations and dimension strings. The user zooms with the wheel, pans by dragging and
 * refits by double-clicking. Sketch coordinates (u, v), with v pointing up, go through S, which
 * applies the shared zoom and pan state. DoFit sets that state from Extent on the first paint
 * after a new sketch or a Fit call. OnPaint draws in a fixed order (crop frame, items, levels,
 * grids, dimensions, header strip) and keeps a list of label rectangles so that later labels which
 * would overlap earlier ones are dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    public class SectionCanvas : Control
    {
        /// <summary>
        /// Assigning this field directly skips SetSketch, so the view is not refitted; null shows
        /// the placeholder message instead of a drawing.
        /// </summary>
        public SectionSketch Sketch;
        /// <summary>
        /// Busy and Status only change text: the placeholder when there is no sketch, and Busy also
        /// the right-hand hint in the header.
        /// </summary>
        public bool Busy;
        public string Status = "";
        /// <summary>
        /// Dimension strings kept apart from the sketch; each segment is read as (u0, v0) for spot
        /// dims or (u0, v0, u1, v1, optional text u, text v) for linear ones, and they also widen
        /// the fitted extent and lift the grid bubbles.
        /// </summary>
        public List<SketchDim> Dims = new List<SketchDim>();
        /// <summary>
        /// Screen position in pixels of the sketch origin; v grows upward, so S subtracts v·zoom
        /// from panY.
        /// </summary>
        float panX, panY;
        /// <summary>
        /// False after a new sketch or Fit; the next paint calls DoFit, which sets it true only
        /// when the control is at least 20 px each way.
        /// </summary>
        bool fitted;
        /// <summary>
        /// Pixels per sketch unit.
        /// </summary>
        float zoom = 1f;
        Point last;
        bool dragging;

        public SectionCanvas()
        {
            DoubleBuffered = true;
            // Selectable lets Focus succeed so wheel events arrive here; ResizeRedraw repaints on
            // resize but keeps the current pan and zoom.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint, true);
            Cursor = Cursors.Hand;
        }

        public void SetSketch(SectionSketch s)
        {
            // Passing the same instance again keeps the user's pan and zoom; only a different
            // object triggers a refit.
            if (!ReferenceEquals(s, Sketch)) fitted = false;
            Sketch = s; Invalidate();
        }
        public void Fit() { fitted = false; Invalidate(); }

        // extent including geometry, dims and grid bubbles
        RectangleF Extent()
        {
            RectangleF e = Sketch.Bounds;
            float h;
            // Only the first two points of each segment count, as a 1x1 square around each; a
            // stored text position in elements 4 and 5 is ignored.
            foreach (SketchDim d in Dims)
                foreach (float[] sg in d.Segs)
                    for (int i = 0; i + 1 < Math.Min(4, sg.Length); i += 2) e = RectangleF.Union(e, new RectangleF(sg[i] - .5f, sg[i + 1] - .5f, 1f, 1f));
            foreach (KeyValuePair<float, string> g in Sketch.Grids)
            {
                // Reserves a 2 by 6 unit strip per grid beyond e.Bottom, the largest v, for the
                // bubble above the drawing.
                RectangleF r = new RectangleF(g.Key - 1f, e.Bottom, 2f, 6f);
                e = RectangleF.Union(e, r);
            }
            // Margin of 4% of the larger side on every edge: a 100 by 50 extent gets h = 4 and
            // becomes 108 by 58.
            h = Math.Max(e.Width, e.Height) * 0.04f;
            e.Inflate(h, h);
            return e;
        }

        static readonly Color Bg = Color.FromArgb(26, 26, 24);
        static readonly Color Face = Color.FromArgb(40, 40, 38);
        static readonly Color Cut = Color.FromArgb(118, 112, 100);
        static readonly Color Gold = Color.FromArgb(214, 178, 110);
        static readonly Color LevelC = Color.FromArgb(110, 170, 205);
        static readonly Color GridC = Color.FromArgb(150, 150, 140);
        static readonly Color Cream = Color.FromArgb(236, 230, 216);

        void DoFit()
        {
            // Returns with fitted still false, so a later paint retries once the control is large
            // enough.
            if (Sketch == null || Width < 20 || Height < 20) return;
            RectangleF e = Extent();
            // Leaves 40 px of width and 50 px of height free; an 840 by 450 control and a 108 by
            // 58 extent give min(800/108, 400/58) = min(7.41, 6.90), so 6.90 px per unit. The 0.01
            // floor avoids dividing by zero for a flat extent.
            zoom = Math.Min((Width - 40) / Math.Max(0.01f, e.Width), (Height - 50) / Math.Max(0.01f, e.Height));
            // Puts the extent centre at the control centre horizontally; vertically it is shifted
            // 8 px down.
            panX = Width / 2f - (e.Left + e.Width / 2f) * zoom;
            panY = Height / 2f + 8f + (e.Top + e.Height / 2f) * zoom;   // v is up the screen
            fitted = true;
        }
        /// <summary>
        /// Maps sketch (u, v) to pixels, flipping v so that larger v is higher on screen; every
        /// drawing step goes through this.
        /// </summary>
        PointF S(float u, float v) { return new PointF(u * zoom + panX, panY - v * zoom); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (Sketch == null) return;
            // One notch scales by 1.2 whatever the size of Delta.
            float f = e.Delta > 0 ? 1.2f : 1f / 1.2f;
            // Scales the pan offsets about the cursor so the sketch point under it stays put: with
            // panX = 100, cursor at 300 and f = 1.2, panX becomes 300 − 200·1.2 = 60.
            panX = e.X - (e.X - panX) * f; panY = e.Y - (e.Y - panY) * f; zoom *= f; Invalidate();
        }
        /// <summary>
        /// Takes focus on hover so the wheel zooms without a click first; any exception from Focus
        /// is ignored.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); try { Focus(); } catch { } }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); dragging = true; last = e.Location; Focus(); }
        /// <summary>
        /// Pans by the raw pixel movement since the last event.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (dragging) { panX += e.X - last.X; panY += e.Y - last.Y; last = e.Location; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; }
        protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); Fit(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(Bg);
            using (Pen bd = new Pen(Color.FromArgb(70, 70, 64))) g.DrawRectangle(bd, 0, 0, Width - 1, Height - 1);
            using (Font f = new Font("Segoe UI", 8.5f))
            using (Font bold = new Font("Segoe UI Semibold", 9f))
            {
                if (Sketch == null)
                {
                    // Busy wins over Status, and an empty Status falls back to the instruction
                    // text; the message wraps at the width less 40 px and is centred.
                    string msg = Busy ? "Drawing the view…"
                        : (Status.Length > 0 ? Status : "Choose a section or elevation on the left: it is drawn here with its dimensions.");
                    SizeF sz = g.MeasureString(msg, f, Width - 40);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(170, 164, 150)))
                        g.DrawString(msg, f, b, new RectangleF((Width - sz.Width) / 2f, (Height - sz.Height) / 2f, sz.Width + 4, sz.Height + 4));
                    return;
                }
                // Fitting happens here rather than in SetSketch so it uses the control's size at
                // paint time.
                if (!fitted) DoFit();
                // Depth range is clamped to 0.001 so a sketch with a single depth does not divide
                // by zero.
                float dmin = Sketch.DepthMin, dmax = Math.Max(0.001f, Sketch.DepthMax - Sketch.DepthMin);
                // crop region
                if (!Sketch.Crop.IsEmpty)
                {
                    // Crop.Bottom is its larger v, so c0 lands at the upper-left and c1 at the
                    // lower-right on screen, giving a positive width and height.
                    PointF c0 = S(Sketch.Crop.Left, Sketch.Crop.Bottom), c1 = S(Sketch.Crop.Right, Sketch.Crop.Top);
                    using (Pen cp = new Pen(Color.FromArgb(60, 60, 56)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                        g.DrawRectangle(cp, c0.X, c0.Y, c1.X - c0.X, c1.Y - c0.Y);
                }
                foreach (SketchItem it in Sketch.Items)
                {
                    // Pts holds interleaved u, v pairs; an odd trailing value is dropped by the
                    // integer division.
                    int n = it.Pts.Length / 2;
                    if (n < 2) continue;
                    PointF[] pts = new PointF[n];
                    for (int i = 0; i < n; i++) pts[i] = S(it.Pts[2 * i], it.Pts[2 * i + 1]);
                    float near = (it.Depth - dmin) / dmax;
                    // Nearer items are brighter: near = 0 gives grey 95 and near = 1 gives 235.
                    int grey = (int)(95 + 140f * near);
                    if (it.Kind == 2) // silhouette edge - brighter when near
                    {
                        using (Pen p = new Pen(Color.FromArgb(grey, grey, grey - 6), 1f)) g.DrawLines(p, pts);
                        continue;
                    }
                    // Kinds other than 2 are filled polygons and need at least three points.
                    if (n < 3) continue;
                    if (it.Kind == 3)
                    {   // view range band
                        // Bands stay dark, 40 to 66 grey depending on depth.
                        int a = 40 + (int)(26f * near);
                        using (SolidBrush b2 = new SolidBrush(Color.FromArgb(a, a, a - 2))) g.FillPolygon(b2, pts);
                        using (Pen p = new Pen(Color.FromArgb(a, a, a - 2), 1f)) g.DrawPolygon(p, pts);
                        continue;
                    }
                    // Kind 1 is drawn as cut material with a heavier cream outline; any other kind
                    // gets the face fill and the depth-graded outline.
                    Color fill = it.Kind == 1 ? Cut : Face;
                    using (SolidBrush b = new SolidBrush(fill)) g.FillPolygon(b, pts);
                    using (Pen p = new Pen(it.Kind == 1 ? Cream : Color.FromArgb(grey, grey, grey - 6), it.Kind == 1 ? 1.6f : 1f))
                        g.DrawPolygon(p, pts);
                }
                // levels & grids
                RectangleF bounds = Sketch.Bounds;
                // Screen rectangles of labels and bubbles drawn so far; level, spot and linear
                // dimension labels are skipped when they would overlap any of them, while grid
                // bubbles are always drawn and added.
                List<RectangleF> labRects = new List<RectangleF>();
                Extent();
                using (Pen lp = new Pen(LevelC, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.DashDot })
                using (SolidBrush lb = new SolidBrush(LevelC))
                {
                    foreach (KeyValuePair<float, string> kv in Sketch.Levels)
                    {
                        // Level lines run across the sketch bounds plus 10 px each side, with a
                        // marker triangle and label to the right.
                        PointF p0 = S(bounds.Left, kv.Key), p1 = S(bounds.Right, kv.Key);
                        g.DrawLine(lp, p0.X - 10, p0.Y, p1.X + 10, p1.Y);
                        g.FillPolygon(lb, new[] { new PointF(p1.X + 12, p1.Y), new PointF(p1.X + 18, p1.Y - 6), new PointF(p1.X + 24, p1.Y) });
                        SizeF sz = g.MeasureString(kv.Value, f);
                        RectangleF lr = new RectangleF(p1.X + 26, p1.Y - 16, sz.Width, sz.Height);
                        if (!labRects.Exists(u => u.IntersectsWith(lr))) { g.DrawString(kv.Value, f, lb, lr.X, lr.Y); labRects.Add(lr); }
                    }
                }
                using (Pen gp = new Pen(GridC, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.DashDotDot })
                using (SolidBrush gb = new SolidBrush(GridC))
                {
                    foreach (KeyValuePair<float, string> kv in Sketch.Grids)
                    {
                        float yTop = bounds.Bottom;
                        // Raises the bubble above the highest dimension point, taking v from
                        // elements 1 and 3 of every segment.
                        foreach (SketchDim d in Dims) foreach (float[] sg in d.Segs) { yTop = Math.Max(yTop, sg[1]); if (sg.Length >= 4) yTop = Math.Max(yTop, sg[3]); }
                        PointF top0 = S(kv.Key, yTop), bot = S(kv.Key, bounds.Top);
                        top0.Y -= 14f;   // clear of the dimension lines
                        g.DrawLine(gp, top0.X, top0.Y + 10, bot.X, bot.Y);
                        float rr = 11f;
                        // Circle of radius 11 px placed above the line start; its rectangle joins
                        // labRects so dimension labels avoid it.
                        RectangleF c = new RectangleF(top0.X - rr, top0.Y - 10 - 2 * rr - 2, 2 * rr, 2 * rr);
                        using (Pen cp = new Pen(GridC, 1.2f)) g.DrawEllipse(cp, c);
                        SizeF sz = g.MeasureString(kv.Value, f);
                        g.DrawString(kv.Value, f, gb, c.X + rr - sz.Width / 2f, c.Y + rr - sz.Height / 2f);
                        labRects.Add(c);
                    }
                }
                // dimensions: dimension line through the points, ticks at both ends, label above the
                // mid-point rotated along the line
                using (Pen dp = new Pen(Gold, 1.2f))
                using (SolidBrush dbr = new SolidBrush(Gold))
                using (SolidBrush bak = new SolidBrush(Color.FromArgb(200, Bg)))
                {
                    foreach (SketchDim d in Dims)
                    {
                        for (int si = 0; si < d.Segs.Count; si++)
                        {
                            float[] sg = d.Segs[si];
                            string txt = si < d.Texts.Count ? d.Texts[si] : "";
                            if (d.Spot)
                            {
                                PointF p = S(sg[0], sg[1]);
                                // Spot dimension: a downward triangle with its tip on the point, a
                                // 26 px leader to the right and the text above it.
                                g.FillPolygon(dbr, new[] { new PointF(p.X, p.Y), new PointF(p.X - 6, p.Y - 9), new PointF(p.X + 6, p.Y - 9) });
                                g.DrawLine(dp, p.X, p.Y - 9, p.X + 26, p.Y - 9);
                                SizeF sz = g.MeasureString(txt, f);
                                RectangleF rr = new RectangleF(p.X + 8, p.Y - 24, sz.Width, sz.Height);
                                // skip a label that would overlap one already drawn
                                if (!labRects.Exists(u => u.IntersectsWith(rr))) { g.DrawString(txt, f, dbr, rr.X, rr.Y); labRects.Add(rr); }
                                continue;
                            }
                            PointF q0 = S(sg[0], sg[1]), q1 = S(sg[2], sg[3]);
                            g.DrawLine(dp, q0, q1);
                            float dx = q1.X - q0.X, dy = q1.Y - q0.Y, L = (float)Math.Sqrt(dx * dx + dy * dy);
                            // Segments shorter than half a pixel on screen get the line but no
                            // ticks or text.
                            if (L < 0.5f) continue;
                            dx /= L; dy /= L;
                            // The vector (dx − dy, dy + dx) is the line direction turned 45° with
                            // length √2, so each slanted tick spans about ±5.7 px; the second mark
                            // is perpendicular, ±6 px.
                            foreach (PointF tp in new[] { q0, q1 })
                            {
                                // slanted tick and perpendicular mark at each end
                                g.DrawLine(dp, tp.X - (dx - dy) * 4, tp.Y - (dy + dx) * 4, tp.X + (dx - dy) * 4, tp.Y + (dy + dx) * 4);
                                g.DrawLine(dp, tp.X + dy * 6, tp.Y - dx * 6, tp.X - dy * 6, tp.Y + dx * 6);
                            }
                            if (string.IsNullOrEmpty(txt)) continue;
                            SizeF ts = g.MeasureString(txt, f);
                            // explicit, user-dragged text position (sg[4],sg[5]) wins
                            PointF mid = (sg.Length >= 6 && (sg[4] != 0f || sg[5] != 0f)) ? S(sg[4], sg[5]) : new PointF((q0.X + q1.X) / 2f, (q0.Y + q1.Y) / 2f);
                            // a dragged position too far from the dimension line falls back to the mid-point
                            if (sg.Length >= 6 && (sg[4] != 0f || sg[5] != 0f))
                            {
                                float mx = mid.X - q0.X, my = mid.Y - q0.Y, pos = mx * dx + my * dy, off = mx * (-dy) + my * dx;
                                // Offsets are in pixels: the position must lie within 20 px beyond
                                // either end along the line and at most 60 px across it.
                                if (pos < -20 || pos > L + 20 || Math.Abs(off) > 60) mid = new PointF((q0.X + q1.X) / 2f, (q0.Y + q1.Y) / 2f);
                            }
                            float ang = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
                            // Keeps text upright: a line drawn right to left gives 180°, which
                            // becomes 0°.
                            if (ang > 90) ang -= 180;
                            if (ang < -90) ang += 180;
                            double ar = ang * Math.PI / 180.0;
                            double cs = Math.Cos(ar), sn = Math.Sin(ar);
                            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                            // Rotates the corners of the text box, which sits 1 px above the line,
                            // to get its axis-aligned screen bounds for the overlap test.
                            foreach (PointF cr in new[] { new PointF(-ts.Width / 2, -ts.Height - 1), new PointF(ts.Width / 2, -ts.Height - 1), new PointF(ts.Width / 2, -1), new PointF(-ts.Width / 2, -1) })
                            {
                                float cx = (float)(mid.X + cr.X * cs - cr.Y * sn), cy = (float)(mid.Y + cr.X * sn + cr.Y * cs);
                                x0 = Math.Min(x0, cx); x1 = Math.Max(x1, cx); y0 = Math.Min(y0, cy); y1 = Math.Max(y1, cy);
                            }
                            // Shrinking by 1 px on each side lets labels that just touch count as
                            // not overlapping.
                            RectangleF tr = RectangleF.FromLTRB(x0 + 1, y0 + 1, x1 - 1, y1 - 1);
                            // Text wider than the line plus 8 px is dropped.
                            if (ts.Width > L + 8 || labRects.Exists(u => u.IntersectsWith(tr))) continue;
                            labRects.Add(tr);
                            // Save and Restore confine the translate and rotate to this label.
                            System.Drawing.Drawing2D.GraphicsState st = g.Save();
                            g.TranslateTransform(mid.X, mid.Y);
                            g.RotateTransform(ang);
                            // A mostly opaque background patch keeps the text readable over
                            // geometry.
                            g.FillRectangle(bak, -ts.Width / 2, -ts.Height - 1, ts.Width, ts.Height);
                            g.DrawString(txt, f, dbr, -ts.Width / 2, -ts.Height - 1);
                            g.Restore(st);
                        }
                    }
                }
                // The scale part appears only when Scale is positive.
                string lab = Sketch.Name + (Sketch.Scale > 0 ? ("   1:" + Sketch.Scale) : "") + "   ·   " + Dims.Count + " dimension strings";
                using (SolidBrush lab2 = new SolidBrush(Color.FromArgb(225, 34, 34, 32))) g.FillRectangle(lab2, 1, 1, Width - 2, 24);
                using (SolidBrush br = new SolidBrush(Cream)) g.DrawString(lab, bold, br, 8, 4);
                string hint = Busy ? "updating…" : "wheel: zoom · drag: pan · double-click: fit";
                SizeF hs = g.MeasureString(hint, f);
                using (SolidBrush hb = new SolidBrush(Color.FromArgb(150, 146, 134))) g.DrawString(hint, f, hb, Width - hs.Width - 8, 5);
                // Note is drawn in the bottom-left corner when set.
                if (!string.IsNullOrEmpty(Sketch.Note))
                    using (SolidBrush nb = new SolidBrush(Color.FromArgb(220, 150, 120))) g.DrawString(Sketch.Note, f, nb, 8, Height - 20);
            }
        }
    }
}
