using System;
using System.Collections.Generic;
using System.Drawing;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The plain-view vocabulary of every plan and elevation the add-in shows
    /// (iteration 25 promotion). The five-master arrangements, the future
    /// re-working of a masterplan and the regeneration after a footprint edit
    /// all answer “where do the footprints go?” with the same drawing.
    /// </summary>
    internal static class PlanPreview
    {
        /// <param name="markSize">Metres for a footprint of scale 1 — the size
        /// a decorative tree is drawn at when there is no footprint outline.</param>
        /// <param name="dot">Decorative-tree dot colour; ignored when a footprint
        /// is given (the faces carry the colour then).</param>
        /// <param name="markFirst">Picks the first placement out in red — the
        /// five-master arrangement's selection marker.</param>
        public static void Draw(Graphics g, int w, int h, List<Placement> pl,
                                List<List<Pt2>> loops, double markSize, Color dot, Color line,
                                bool markFirst)
        {
            // Passes no footprint, so this form always draws the dot-and-heading marks and never
            // splits off a front strip.
            Draw(g, w, h, pl, loops, null, markSize, dot, line, markFirst, false);
        }

        /// <param name="fp">The tree's own footprint outline (Revit's envelope);
        /// null draws the decorative dot-and-heading mark instead.</param>
        /// <param name="originalApart">Also draws the footprints in their ORIGINAL
        /// positions (dashed) — the arrangement preview, so a change of which
        /// trees seed the rows is visible at a glance (iteration 27).</param>
        public static void Draw(Graphics g, int w, int h, List<Placement> pl,
                                List<List<Pt2>> loops, Footprint fp, double markSize,
                                Color dot, Color line, bool markFirst, bool originalApart)
        {
            // A placement counts as raised only above 1e-6 in Z, so float noise on a flat
            // arrangement does not split the window.
            bool tiered = false;
            foreach (Placement p in pl)
                if (Math.Abs(p.Z) > 1e-6) { tiered = true; break; }

            // Raised placements split the window: the plan on top, the front
            // view in the strip below it.
            int planH = tiered && fp != null ? (int)(h * 0.62) : h;
            DrawPlan(g, w, planH, pl, loops, fp, markSize, dot, line, markFirst, originalApart);
            // DrawFront reads fp unguarded, which is why the split also needs fp. The strip takes
            // the rest of the height: h = 400 gives a 248 px plan and a 152 px front.
            if (planH < h) DrawFront(g, 0, planH, w, h - planH, pl, fp, dot, line, markFirst);
        }

        /// <summary>
        /// The arrangement preview (iteration 39): the GUIDE footprints — the whole
        /// collection footprint — in their original positions, over the placed ones.
        /// The rim (dashed) is the collection outline an edit redraws; the strong
        /// footprints are the arrangement's trees. Every row seeds the packing, so
        /// the guide follows the SHAPE of the composed rows, not one tree's shape.
        /// </summary>
        public static void DrawGuide(Graphics g, int w, int h, List<Placement> pl,
                                     List<List<Pt2>> guide, Footprint fp, double markSize,
                                     Color dot, Color line)
        {
            // The guide goes in as edges with no rise flags, so it draws as flat dashed lines and
            // widens the plan bounds like any edge.
            DrawPlan(g, w, h, pl, null, fp, markSize, dot, line, false, false,
                     null, -1, guide, null, null);
        }

        /// One row of the section: its span across, its elevation and the ROW's
        /// footprint — Revit's own outline where one exists, so its bushes read as
        /// bushes even flat out. The seat (the outline of the tree a mid-terrain
        /// row is rooted on) rides the row's real elevation (iteration 36).
        internal class Section
        {
            /// <summary>
            /// Each entry is {x0, x1, z, centre}. Rows are taken in left-to-right order: the stage
            /// runs from rows[0] to rows[n-1] and is traced in list order.
            /// </summary>
            public List<double[]>      Rows = new List<double[]>();   // x0, x1, z, centre
            /// <summary>
            /// Seat loops use X across and Y as height above the row's elevation. SeatCentre is the
            /// X they are mirrored about.
            /// </summary>
            public List<List<Pt2>>     Seat;
            public double              SeatCentre, SeatDepth;
            /// <summary>
            /// {originX, originY, dirX, dirY}. Distances along and off the axis come out in metres
            /// only when the direction has unit length.
            /// </summary>
            public double[]            Axis;
        }

        /// <summary>
        /// Shared by the plan tint, the section band and both sets of row tags, so the highlighted
        /// row reads as the same row in every view.
        /// </summary>
        public static readonly Color RowHi = Color.FromArgb(56, 178, 164);

        /// <summary>
        /// The sloping-ground arrangement, in two views: the PLAN above — the
        /// dot of the tree at the head of each spine, its outline — and a
        /// SECTION below, in the same brick: one mark per row, placed at its
        /// span and at its height, with the elevation change between rows
        /// called out and the highlighted row echoed in both views. The
        /// section is what “the terraces step down with the hill” means.
        /// </summary>
        internal static void DrawTiered(Graphics g, int w, int h, List<Placement> pl,
            List<List<Pt2>> loops, List<double> shade, Footprint fp,
            List<List<Pt2>> edges, bool[] edgeRise, Section sec,
            int hiRow, Color dot, Color line, bool markFirst, bool originalApart)
        {
            // The section keeps the bottom of the window: its ground rests on the
            // window's bottom edge (iteration 28).
            int planH = (int)(h * 0.60);
            // markSize 1 only matters when fp is null; then the dots are sized for a footprint of
            // scale 1.
            DrawPlan(g, w, planH, pl, loops, fp, 1, dot, line, markFirst, originalApart,
                     shade, hiRow, edges, edgeRise, sec != null ? sec.Axis : null);
            DrawSection(g, 0, planH, w, h - planH, sec, hiRow, dot, line);
        }

        private static void DrawSection(Graphics g, int left, int top, int w, int h,
                                        Section sec, int hiRow, Color dot, Color line)
        {
            // Drawn before the null check, so an empty section still shows its datum line.
            using (Pen axis = new Pen(Color.FromArgb(70, 255, 255, 255), 1))          // the datum, thin
                g.DrawLine(axis, left + 20, top, left + w - 20, top);
            if (sec == null || sec.Rows.Count == 0) return;

            List<double[]> rows = sec.Rows;
            int n = rows.Count;
            // The STAGE the terraced building steps up from (iteration 36): every
            // platform rests on a strip just below the lowest row.
            double gx0 = 0 - Math.Max(0.8, (rows[0][1] - rows[0][0]) * 1.4);
            // The stage starts left of the origin by 1.4 first-row widths, at least 0.8 (a 2 m row
            // starts it at −2.8). It ends at the last row's right edge.
            double gx1 = rows[n - 1][1];

            double minZ = double.MaxValue, maxZ = double.MinValue;
            // Starts at 0, so a seat lying wholly below its row adds no headroom.
            double aboveSeat = 0;
            if (sec.Seat != null)          // the section opens onto the seat's own top
                foreach (List<Pt2> loop in sec.Seat)
                    foreach (Pt2 pt in loop) aboveSeat = Math.Max(aboveSeat, pt.Y);
            foreach (double[] row in rows) { minZ = Math.Min(minZ, row[2]); maxZ = Math.Max(maxZ, row[2]); }
            double refZ = minZ - 0.25;                       // the ground the terraces step from
            // Vertical extent to fit is the rise across rows, plus the seat top (at least 0.5),
            // plus 0.35 of headroom. Rows at 0 and 1.2 with a 2 m seat give 3.55.
            double maxUp = maxZ - minZ + Math.Max(0.5, aboveSeat) + 0.35;

            // One factor for both axes keeps the section undistorted. The 0.5 and 0.4 floors keep
            // a single flat row from dividing by zero.
            float i = (float)Math.Min((w - 70) / Math.Max(0.5, gx1 - gx0),
                                      (h - 40) / Math.Max(0.4, maxUp));
            float ox = (float)(left + (w - (gx1 - gx0) * i) / 2 - gx0 * i);
            // Puts z = minZ − 0.02 12 px above the strip's bottom edge, whatever the row heights.
            float oy = (float)(top + h - 12 + (minZ - 0.02) * i);     // bottom-anchored
            Func<double, double, PointF> P = delegate(double x, double z)
            {
                return new PointF((float)(x * i + ox), (float)(oy - z * i));
            };

            // Restored at the end of the method, so the caller's Graphics keeps its own mode.
            System.Drawing.Drawing2D.SmoothingMode smooth = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            using (Font f = new Font("Segoe UI", 7))
                g.DrawString("SECTION  ·  the same rows as the plan", f,
                             new SolidBrush(Color.FromArgb(150, 255, 255, 255)), left + 22, top + 4);

            // Screen Y grows downward, so the top-left corner comes from the highest point (rows,
            // seat and 0.3) and the bottom-right from refZ.
            if (hiRow >= 0 && hiRow < n)               // the selected row's span, shaded
                using (SolidBrush band = new SolidBrush(Color.FromArgb(55, RowHi)))
                {
                    PointF hl = P(rows[hiRow][0], maxZ + aboveSeat + 0.3);
                    PointF hr = P(rows[hiRow][1],  refZ);
                    g.FillRectangle(band, hl.X, hl.Y, hr.X - hl.X, hr.Y - hl.Y);
                }

            // The stage — the level every row stands ON.
            List<PointF> st = new List<PointF> { P(gx0, refZ), P(gx0, rows[0][2]), P(rows[0][0], rows[0][2]) };
            // Each row adds its two top corners. A change of z between neighbours therefore
            // becomes a vertical riser between one row's x1 and the next row's x0.
            for (int ri = 0; ri < n; ri++)
            {
                st.Add(P(rows[ri][0], rows[ri][2]));
                st.Add(P(rows[ri][1], rows[ri][2]));
            }
            st.Add(P(rows[n - 1][1], refZ));
            using (SolidBrush stage = new SolidBrush(Color.FromArgb(46, line)))
                g.FillPolygon(stage, st.ToArray());            // a solid stage, breaking the zero-depth joins
            using (Pen stageLine = new Pen(Color.FromArgb(220, line), 1.4f))
                g.DrawLines(stageLine, st.GetRange(1, st.Count - 2).ToArray());
            using (Font fs = new Font("Segoe UI", 7))
            {
                // Sits at the stage's left end, 2 px below the first row's level line.
                PointF lbl = P(gx0 + 0.05, rows[0][2]);
                g.DrawString("STAGE", fs, new SolidBrush(Color.FromArgb(140, 255, 255, 255)), lbl.X, lbl.Y + 2f);
            }

            // Reference text thins out as the arrangement grows — a hundred rows'
            // worth of labels are noise, not reference (iteration 37).
            int step  = n <= 16 ? 1 : (int)Math.Ceiling(n / 16.0);
            // Up to 16 rows each get a label. Forty rows give a step of 3 (R1, R4, R7, …), and the
            // highlighted and last rows are always labelled.
            using (Font fl = new Font("Segoe UI Semibold", 7.5f))
            using (Font fs = new Font("Segoe UI", 7))
            for (int ri = 0; ri < n; ri++)
            {
                bool hi = ri == hiRow;
                // A zero-width row keeps its place in the stage polygon but gets no body, riser or
                // label.
                if (rows[ri][1] - rows[ri][0] < 1e-6) continue;   // a platform that didn't fit
                Color col = hi ? RowHi : Color.FromArgb(215, dot);

                // The row's own footprint — Revit's outline for that tree type,
                // so the section shows what the rows really ARE (iteration 34).
                if (sec.Seat != null)
                    using (SolidBrush body = new SolidBrush(col))
                    using (System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Winding))
                    {
                        // Winding fill makes overlapping seat loops fill solid. The loop X is
                        // mirrored about SeatCentre and set on this row's centre and elevation.
                        foreach (List<Pt2> loop in sec.Seat)
                        {
                            if (loop.Count < 3) continue;
                            PointF[] pts = new PointF[loop.Count];
                            for (int k = 0; k < loop.Count; k++)       // mirrored about the
                                pts[k] = P(rows[ri][3] - (loop[k].X - sec.SeatCentre),   // row's centre
                                           rows[ri][2] + loop[k].Y);
                            gp.AddPolygon(pts);
                        }
                        g.FillPath(body, gp);
                    }

                // The riser stands at this row's left edge, running from the previous row's level
                // to its own. It is amber when rising and red when dropping, and differences up to
                // 1e-4 are ignored.
                if (ri > 0 && Math.Abs(rows[ri][2] - rows[ri - 1][2]) > 1e-4)
                    using (Pen step2 = new Pen(rows[ri][2] > rows[ri - 1][2]
                                               ? Color.FromArgb(235, 232, 164, 84)
                                               : Color.FromArgb(235, 222, 92, 80), 2.4f))
                    {                                      // the elevation change, called out
                        g.DrawLine(step2, P(rows[ri][0], rows[ri - 1][2]), P(rows[ri][0], rows[ri][2]));
                    }

                if (ri % step == 0 || hi || ri == n - 1)   // reference, not noise
                {
                    // Anchored above the row by at least 0.4, or by the seat's height, so the text
                    // clears the drawn body.
                    PointF at = P((rows[ri][0] + rows[ri][1]) / 2, rows[ri][2] + Math.Max(0.4, aboveSeat));
                    string tag  = "R" + (ri + 1);
                    // Measured from the first row, not the lowest, so the first row always reads
                    // +0.00.
                    string drop = "+" + (rows[ri][2] - rows[0][2]).ToString("0.00");
                    // The tag sits above the height text: the height text's baseline is 3 px over
                    // the anchor, and the tag's is a further height-text line plus 4 px up.
                    SizeF ts = g.MeasureString(tag, fl), ds = g.MeasureString(drop, fs);
                    using (SolidBrush b = new SolidBrush(hi ? RowHi : Color.FromArgb(235, 255, 255, 255)))
                        g.DrawString(tag, fl, b, at.X - ts.Width / 2, at.Y - ts.Height - ds.Height - 4);
                    using (SolidBrush b = new SolidBrush(hi ? RowHi : Color.FromArgb(170, 255, 255, 255)))
                        g.DrawString(drop, fs, b, at.X - ds.Width / 2, at.Y - ds.Height - 3);
                }
            }
            g.SmoothingMode = smooth;
        }

        private static void DrawPlan(Graphics g, int w, int h, List<Placement> pl,
                                     List<List<Pt2>> loops, Footprint fp, double markSize,
                                     Color dot, Color line, bool markFirst, bool originalApart)
        {
            DrawPlan(g, w, h, pl, loops, fp, markSize, dot, line, markFirst, originalApart,
                     null, -1, null, null, null);
        }

        private static void DrawPlan(Graphics g, int w, int h, List<Placement> pl,
                                     List<List<Pt2>> loops, Footprint fp, double markSize,
                                     Color dot, Color line, bool markFirst, bool originalApart,
                                     List<double> shade, int hiRow,
                                     List<List<Pt2>> edges, bool[] edgeRise, double[] axis)
        {
            // Bounds start inverted. If nothing grows them, the check below returns without
            // drawing.
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            Action<double, double> grow = delegate(double x, double y)
            {
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            };
            foreach (Placement p in pl)
            {
                if (fp != null)
                {
                    double x0, x1, y0, y1;
                    // With a footprint, the rotated and scaled extent goes into the bounds, so
                    // whole outlines fit and not just their origins.
                    fp.Extent(p.Rot, p.Scale, out x0, out x1, out y0, out y1);
                    grow(p.X + x0, p.Y + y0);
                    grow(p.X + x1, p.Y + y1);
                }
                else grow(p.X, p.Y);
            }
            if (originalApart && fp != null)               // the master outlines, in original spots
            {
                // The unplaced footprint's own bounds, so the dashed original outline also stays
                // in frame.
                grow(fp.MinX, fp.MinY);
                grow(fp.MaxX, fp.MaxY);
            }
            if (loops != null)
                foreach (List<Pt2> loop in loops)
                    foreach (Pt2 pt in loop) grow(pt.X, pt.Y);
            if (edges != null)
                foreach (List<Pt2> e in edges)
                    foreach (Pt2 pt in e) grow(pt.X, pt.Y);
            if (minX > maxX) return;

            // The margin is 4% of the larger span, at least 0.1; a 20 m span gets 0.8. Without a
            // footprint it is markSize (at least 0.5), so dots at the edge are not clipped.
            double m = fp != null ? Math.Max(0.1, Math.Max(maxX - minX, maxY - minY) * 0.04) : Math.Max(markSize, 0.5);
            minX -= m; maxX += m; minY -= m; maxY += m;
            // Uniform scale with 30 px of frame each side. The 0.01 floor covers a single
            // placement.
            float scale = (float)Math.Min((w - 60) / Math.Max(0.01, maxX - minX),
                                          (h - 60) / Math.Max(0.01, maxY - minY));
            float ox = (float)(w / 2d - ((minX + maxX) / 2) * scale);
            // Model Y points up, screen Y down, so the centre is mapped with the sign flipped and
            // P negates y.
            float oy = (float)(h / 2d + ((minY + maxY) / 2) * scale);
            Func<double, double, PointF> P = delegate(double x, double y)
            {
                return new PointF((float)(x * scale + ox), (float)(oy - y * scale));
            };

            if (loops != null)
                using (Pen edge = new Pen(Color.FromArgb(160, line), 1.5f))
                    for (int li = 0; li < loops.Count; li++)
                    {
                        List<Pt2> loop = loops[li];
                        if (loop.Count < 3) continue;
                        PointF[] pts = new PointF[loop.Count];
                        for (int k = 0; k < loop.Count; k++) pts[k] = P(loop[k].X, loop[k].Y);
                        // Shade is clamped to 0..1 and maps to alpha 24..134 (0.5 gives 79). A
                        // loop without a shade entry uses 28.
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(
                                   (shade != null && li < shade.Count)
                                       ? (int)(24 + 110 * Math.Max(0, Math.Min(1, shade[li])))
                                       : 28, line)))
                            g.FillPolygon(fill, pts);
                        g.DrawPolygon(edge, pts);
                    }

            if (edges != null)                                    // the planted centre lines
            {
                using (Pen rise = new Pen(Color.FromArgb(200, 232, 164, 84), 1.4f))
                using (Pen flat = new Pen(Color.FromArgb(90, line), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    for (int ei = 0; ei < edges.Count; ei++)
                    {
                        List<Pt2> e = edges[ei];
                        if (e.Count < 2) continue;
                        PointF[] pts = new PointF[e.Count];
                        for (int k = 0; k < pts.Length; k++) pts[k] = P(e[k].X, e[k].Y);
                        // A missing or short edgeRise array draws the remaining edges flat and
                        // dashed.
                        g.DrawLines(edgeRise != null && ei < edgeRise.Length && edgeRise[ei] ? rise : flat, pts);
                    }
            }

            if (fp != null)                               // the trees' own outlines
            {
                System.Drawing.Drawing2D.SmoothingMode sm = g.SmoothingMode;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Color treeWork = Color.FromArgb(230, 120, 90);

                // Drawn before the placed footprints, so they paint over the dashed original.
                if (originalApart)
                    using (Pen dash = new Pen(Color.FromArgb(200, treeWork), 1.2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                        Outline(g, fp.Placed(new Placement()), P, null, dash);

                for (int i = 0; i < pl.Count; i++)
                {
                    Placement p = pl[i];
                    // The red first-placement marker is suppressed in the original-apart view.
                    bool first = markFirst && i == 0 && !originalApart;
                    bool tinted = hiRow >= 0 && p.Row == hiRow;
                    // Alpha is 170 at scale 1 and moves 60 per unit of scale, clamped to 110..235;
                    // scale 1.5 gives 200.
                    int a = Math.Max(110, Math.Min(235, (int)(170 + 60 * (p.Scale - 1))));
                    using (SolidBrush b = new SolidBrush(first ? Color.FromArgb(230, treeWork) : tinted ? RowHi : Color.FromArgb(a, dot)))
                    using (Pen edge = new Pen(first ? treeWork : Color.FromArgb(200, line), 1))
                        Outline(g, fp.Placed(p), P, b, edge);
                }
                if (axis != null)               // the section axis and the row tags along it
                {
                    // (nx, ny) is the left-hand normal of the axis direction.
                    double ux = axis[2], uy = axis[3], nx = -uy, ny = ux;
                    // Each row is named at the placement nearest to the axis.
                    Dictionary<int, double[]> heads = new Dictionary<int, double[]>();
                    double hi = 0;
                    foreach (Placement p2 in pl)
                    {
                        if (p2.Row < 0) continue;
                        double cr = Math.Cos(p2.Rot), sr = Math.Sin(p2.Rot);
                        // The footprint's centre is rotated by the placement and offset from the
                        // axis origin.
                        double dx = p2.X + fp.CX * cr - fp.CY * sr - axis[0];   // the outline's centre
                        double dy = p2.Y + fp.CX * sr + fp.CY * cr - axis[1];
                        double along = dx * ux + dy * uy;
                        double off = Math.Abs(dx * nx + dy * ny);
                        // Placements more than 0.5 behind the origin neither lengthen the axis nor
                        // name a row.
                        if (along < -0.5) continue;                 // back of the header line
                        hi = Math.Max(hi, along);
                        double[] b;
                        // For each row, this keeps the placement closest to the axis line. The tag
                        // is placed at that placement's foot point on the axis.
                        if (!heads.TryGetValue(p2.Row, out b) || off < b[2])
                            heads[p2.Row] = new double[] { axis[0] + ux * along, axis[1] + uy * along, off };
                    }
                    if (edges != null)
                        foreach (List<Pt2> e in edges)
                            foreach (Pt2 pt in e)
                                hi = Math.Max(hi, (pt.X - axis[0]) * ux + (pt.Y - axis[1]) * uy);
                    PointF a0 = P(axis[0] - ux * 1.2, axis[1] - uy * 1.2);
                    // The axis runs 1.2 behind its origin and 0.8 past the farthest placement or
                    // edge point, and both ends carry the A mark.
                    PointF a1 = P(axis[0] + ux * (hi + 0.8), axis[1] + uy * (hi + 0.8));
                    using (Pen axisPen = new Pen(Color.FromArgb(220, 240, 236, 226), 1.2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.DashDot })
                        g.DrawLine(axisPen, a0, a1);
                    using (Font af = new Font("Segoe UI Semibold", 8))
                    {
                        g.DrawString("A", af, Brushes.White, a0.X - 6, a0.Y - 7);
                        g.DrawString("A", af, Brushes.White, a1.X - 6, a1.Y - 7);
                    }
                    // A hundred row tags on the drawing would be noise, not reference
                    // (iteration 37) — thin them out the way the section does.
                    int step  = heads.Count <= 14 ? 1 : (int)Math.Ceiling(heads.Count / 14.0);
                    double off2 = Math.Max(0.35, fp.Width * 0.9);     // clear of the outline
                    using (Font rf = new Font("Segoe UI Semibold", 7))
                        foreach (KeyValuePair<int, double[]> kv in heads)
                            if (kv.Key % step == 0 || kv.Key == hiRow)
                            {
                                PointF at = P(kv.Value[0] + nx * off2, kv.Value[1] + ny * off2);
                                string txt = "R" + (kv.Key + 1);
                                SizeF sz = g.MeasureString(txt, rf);
                                // A dark box behind each tag keeps it readable over busy outlines.
                                using (SolidBrush halo = new SolidBrush(Color.FromArgb(170, 18, 18, 17)))
                                    g.FillRectangle(halo, at.X - sz.Width / 2, at.Y - sz.Height / 2, sz.Width, sz.Height);
                                using (SolidBrush b = new SolidBrush(kv.Key == hiRow
                                                                     ? RowHi
                                                                     : Color.FromArgb(225, 255, 255, 255)))
                                    g.DrawString(txt, rf, b, at.X - sz.Width / 2, at.Y - sz.Height / 2);
                            }
                }
                g.SmoothingMode = sm;
                // Footprint outlines and dot marks are exclusive; the dots are drawn only when
                // there is no footprint.
                return;
            }

            // The dot radius is 35% of markSize in pixels, clamped to 2.5..14 px. Each placement
            // then scales it by its own scale, clamped to 0.3..2.5.
            float r = Math.Max(2.5f, Math.Min(14f, (float)(markSize * scale * 0.35)));
            using (Pen heading = new Pen(Color.FromArgb(220, 255, 255, 255), 1.2f))
                for (int i = 0; i < pl.Count; i++)
                {
                    Placement p = pl[i];
                    PointF c = P(p.X, p.Y);
                    float rr = r * (float)Math.Max(0.3, Math.Min(2.5, p.Scale));
                    // Alpha is 150 at scale 1 and moves 80 per unit of scale, clamped to 90..255.
                    int a = Math.Max(90, Math.Min(255, (int)(150 + 80 * (p.Scale - 1))));
                    using (SolidBrush b = new SolidBrush(markFirst && i == 0 ? Color.FromArgb(255, 230, 120, 90) : Color.FromArgb(a, dot)))
                        g.FillEllipse(b, c.X - rr, c.Y - rr, rr * 2, rr * 2);
                    // The heading stroke is 1.6 radii long along Rot. Screen Y is subtracted
                    // because it grows downward.
                    g.DrawLine(heading, c, new PointF(c.X + (float)Math.Cos(p.Rot) * rr * 1.6f,
                                                       c.Y - (float)Math.Sin(p.Rot) * rr * 1.6f));
                }
        }

        private static void Outline(Graphics g, List<List<Pt2>> loops, Func<double, double, PointF> P,
                                    Brush b, Pen pen)
        {
            using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                foreach (List<Pt2> loop in loops)
                {
                    if (loop.Count < 3) continue;
                    PointF[] pts = new PointF[loop.Count];
                    for (int k = 0; k < loop.Count; k++) pts[k] = P(loop[k].X, loop[k].Y);
                    path.AddPolygon(pts);                 // holes subtract under the default alternate fill rule
                }
                // A null brush or pen skips that pass; the dashed original outline is drawn with
                // no fill.
                if (b != null) g.FillPath(b, path);
                if (pen != null) g.DrawPath(pen, path);
            }
        }

        private static void DrawFront(Graphics g, int left, int top, int w, int h,
                                      List<Placement> pl, Footprint fp, Color dot, Color line,
                                      bool markFirst)
        {
            using (Pen axis = new Pen(Color.FromArgb(70, 255, 255, 255), 1))          // the datum, thin
                g.DrawLine(axis, left + 20, top, left + w - 20, top);
            double minX = double.MaxValue, maxX = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (Placement p in pl)
            {
                double x0, x1, z0, z1;
                // Only the X range of the plan extent is used here. Heights come from fp.MinZ/MaxZ
                // scaled per placement.
                fp.Extent(p.Rot, p.Scale, out x0, out x1, out z0, out z1);
                minX = Math.Min(minX, p.X + x0);
                maxX = Math.Max(maxX, p.X + x1);
                minZ = Math.Min(minZ, p.Z + fp.MinZ * p.Scale);
                maxZ = Math.Max(maxZ, p.Z + fp.MaxZ * p.Scale);
            }
            if (minX > maxX) return;

            // Uniform scale with 60 px of width and 40 px of height for margins.
            float scale = (float)Math.Min((w - 60) / Math.Max(0.01, maxX - minX),
                                          (h - 40) / Math.Max(0.01, maxZ - minZ));
            float ox = (float)(left + w / 2d - ((minX + maxX) / 2) * scale);
            float oy = (float)(top + h / 2d + ((minZ + maxZ) / 2) * scale);
            Func<double, double, PointF> P = delegate(double x, double z)
            {
                return new PointF((float)(x * scale + ox), (float)(oy - z * scale));
            };

            using (Font f = new Font("Segoe UI", 7))
                g.DrawString("FRONT", f, new SolidBrush(Color.FromArgb(150, 255, 255, 255)), left + 22, top + 4);

            // Far rows over near ones.
            List<Placement> order = new List<Placement>(pl);
            // Sorted on a copy so pl keeps its order for the first-placement marker. Larger Y is
            // drawn first, so nearer placements paint over farther ones.
            order.Sort(delegate(Placement a, Placement b) { return b.Y.CompareTo(a.Y); });
            foreach (Placement p in order)
            {
                using (SolidBrush b = new SolidBrush(markFirst && p == pl[0] ? Color.FromArgb(230, 230, 120, 90) : Color.FromArgb(200, dot)))
                using (Pen edge = new Pen(Color.FromArgb(200, line), 1))
                if (Math.Abs(Math.Sin(p.Rot)) < 0.05 && fp.Front.Count > 0)   // no rotation: the real outline
                {
                    // A placement turned about 180° shows its front mirrored.
                    double sgn = Math.Cos(p.Rot) < 0 ? -1 : 1;
                    List<List<Pt2>> loops = new List<List<Pt2>>();
                    foreach (List<Pt2> src in fp.Front)
                    {
                        List<Pt2> l2 = new List<Pt2>();
                        foreach (Pt2 pt in src)
                            l2.Add(new Pt2(p.X + sgn * pt.X * p.Scale, p.Z + pt.Y * p.Scale));
                        loops.Add(l2);
                    }
                    Outline(g, loops, P, b, edge);
                }
                else
                {
                    double x0, x1, z0, z1;
                    fp.Extent(p.Rot, p.Scale, out x0, out x1, out z0, out z1);
                    PointF[] pts = new PointF[] {
                        P(p.X + x0, p.Z + fp.MinZ * p.Scale), P(p.X + x1, p.Z + fp.MinZ * p.Scale),
                        P(p.X + x1, p.Z + fp.MaxZ * p.Scale), P(p.X + x0, p.Z + fp.MaxZ * p.Scale) };
                    g.FillPolygon(b, pts);
                    g.DrawPolygon(edge, pts);
                }
            }
        }
    }
}
