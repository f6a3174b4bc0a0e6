/*
 * Computes a cross-section through the landscape cells and draws it twice: as a dashed A–A line
 * over the plan and as a scaled band at the bottom of the canvas. SectionHook chains the plan
 * overlay and registers the band painter, and both painters call SecReady first. SecReady reruns
 * SecCompute only when cellKey or the cell count changes. SecCompute picks the cut height secY,
 * the plan's x extent secX0..secX1, the coloured span rectangles secRects and the per-group size
 * rows secLegend, which the two draw methods then read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The designer's landscape sketch.
    /// </summary>
    public partial class LandscapeDialog : DialogBase
    {
        // Ground / Height / Height line / Pattern lines, in that order (LandscapeMode).
        private static readonly int[] UseOfMode = { 0, 2, 3, 1 };
        private static readonly string[] UseNames =
        {
            "The ground (dividing lines, islands)",
            "Height spot or area (raise / dip)",
            "Height line (ridge, valley, stream)",
            "Pattern lines and shapes"
        };
        /// <summary>
        /// Seven tools; ToolNames below holds one label for each entry, in the same order.
        /// </summary>
        private static readonly SketchTool[] Tools =
            { SketchTool.Polyline, SketchTool.Spline, SketchTool.Arcs, SketchTool.Freehand, SketchTool.Rectangle, SketchTool.Circle, SketchTool.Select };
        private static readonly string[] ToolNames =
        {
            "Lines (Enter = divide · close = island)",
            "Smooth curve (spline)",
            "Arcs (point, point, middle)",
            "Freehand",
            "Rectangle island",
            "Circle island",
            "Select (a zone or an island)"
        };

        private static readonly Color Gold3 = Color.FromArgb(214, 178, 110);

        // The band reserved below the canvas for the section and its legend, in canvas client coords.
        private int SectionReserve() { return chkSection != null && chkSection.Checked ? SecBandHeight() + 20 : 0; }

        // Hooks the section into the canvas's overlay painting.
        private void SectionHook()
        {
            // The previous overlay must be saved before the canvas overlay is replaced. Saved
            // afterwards, secPrevOverlay would be SectionOverlay itself, and painting would
            // recurse without end.
            secPrevOverlay = canvas.Overlay;
            canvas.Overlay = SectionOverlay;
            canvas.OverlayTop = DrawSection;
        }

        // The cut line shown in plan, over whatever overlay was there before.
        private void SectionOverlay(Graphics g, Func<Pt2, PointF> S)
        {
            // The earlier plan overlay is painted first, so the cut line lands on top of it.
            if (secPrevOverlay != null) secPrevOverlay(g, S);
            DrawSectionLine(g, S);
        }
        /// <summary>
        /// Sorts in descending order of group key, so the legend lists group 11 first and pattern
        /// cells (group 0) last.
        /// </summary>
        private int SecLegendOrder(KeyValuePair<int, double[]> a, KeyValuePair<int, double[]> b)
        {
            return b.Key.CompareTo(a.Key);
        }

        // Fixed element groups for the legend and colouring: pits, planters, soil, benches, paving,
        // second paving, joints, lamps, light, rising benches and pattern cells.
        private static int SecGroup(LandCell c) { return c.Mat >= 3 ? c.Mat : (c.Kind == 2 ? 1 : 0); }
        /// <summary>
        /// SecGroup never returns 2, because any Mat of 3 or more is returned as is. Group 0 and
        /// any Mat above 11 fall to the default label.
        /// </summary>
        private static string SecName(int g)
        {
            switch (g)
            {
                case 1: return "Pits";
                case 3: return "Planters";
                case 4: return "Planting soil";
                case 5: return "Benches";
                case 6: return "Paving";
                case 7: return "Paving (second)";
                case 8: return "Paving joints";
                case 9: return "Lamps";
                case 10: return "Light";
                case 11: return "Rising benches";
                default: return "Pattern cells";
            }
        }
        /// <summary>
        /// Each group hands MatColorOf a material from the parameters together with its own
        /// built-in colour. Group 10 ignores the parameters and is always the same pale yellow.
        /// </summary>
        private Color SecColor(int g, LandscapeParameters lp)
        {
            switch (g)
            {
                case 1: return MatColorOf(lp.VoidMaterial, Color.FromArgb(70, 130, 160));
                case 3: return MatColorOf(lp.TreeMaterial, Color.FromArgb(176, 174, 168));
                case 4: return MatColorOf(lp.SoilMaterial, Color.FromArgb(122, 96, 70));
                case 5: return MatColorOf(lp.BenchMaterial, Color.FromArgb(172, 124, 80));
                case 6: return MatColorOf(lp.PaveMaterial, Color.FromArgb(222, 216, 204));
                case 7: return MatColorOf(lp.PaveMaterial2, Color.FromArgb(70, 70, 74));
                case 8: return MatColorOf(lp.PaveJointMaterial, Color.FromArgb(108, 150, 80));
                case 9: return MatColorOf(lp.LampMaterial, Color.FromArgb(58, 60, 62));
                case 10: return Color.FromArgb(255, 236, 170);
                case 11: return MatColorOf(lp.RiseMaterial, Color.FromArgb(186, 182, 172));
                default: return MatColorOf(lp.CellMaterial, Color.FromArgb(200, 196, 188));
            }
        }

        // Where a ring's edges cross a plan line: the crossings, sorted along it.
        private static List<double> SecCuts(List<Pt2> loop, double y)
        {
            List<double> xs = new List<double>();
            // A null ring or one with fewer than 3 points gives no crossings, so callers can pass
            // a cell's Inner without checking it.
            if (loop == null || loop.Count < 3) return xs;
            for (int i = 0; i < loop.Count; i++)
            {
                Pt2 a = loop[i], b = loop[(i + 1) % loop.Count];
                // Half-open test: a vertex exactly on y counts for only one of its two edges, so
                // the count stays even. Horizontal edges never pass, so b.Y - a.Y is never zero
                // below. Example: the square (0,0),(2,0),(2,2),(0,2) at y = 1 gives [0, 2], one
                // span.
                if ((a.Y <= y && b.Y > y) || (b.Y <= y && a.Y > y))
                    xs.Add(a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X));
            }
            xs.Sort();
            return xs;
        }

        // How thick a rim really is: the shortest distance from its inner line to the outer line.
        private static double SecWall(List<Pt2> outer, List<Pt2> inner)
        {
            // An empty inner ring leaves MaxValue, which SecCompute's w < 1000 check rejects.
            double m = double.MaxValue;
            foreach (Pt2 p in inner)
                for (int i = 0; i < outer.Count; i++)
                {
                    Pt2 a = outer[i], b = outer[(i + 1) % outer.Count];
                    double dx = b.X - a.X, dy = b.Y - a.Y, ds = dx * dx + dy * dy;
                    // Projects the inner point onto the segment and clamps t to 0..1, so the
                    // nearest point stays on the edge. A segment with near-zero length uses its
                    // start point. Example: outer square 0..10, inner vertex (1,5) gives 1 to the
                    // left edge.
                    double t = ds > 1e-18 ? Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / ds)) : 0;
                    double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
                    m = Math.Min(m, Math.Sqrt(ex * ex + ey * ey));
                }
            return m;
        }
        private static double SecPerimeter(List<Pt2> l)
        {
            double s = 0;
            for (int i = 0; i < l.Count; i++)
            {
                Pt2 a = l[i], b = l[(i + 1) % l.Count];
                s += Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
            }
            return s;
        }

        private static string SecSize(double m)
        {
            // Example: 0.45 prints "450 mm", 0.994 prints "994 mm", 1.2 prints "1.20 m".
            return m < 0.995 ? Math.Round(m * 1000).ToString("0") + " mm" : m.ToString("0.00") + " m";
        }

        // One cut through every element the section line crosses — its spans along the line and their
        // heights —, plus per group the range of heights and, for islands with an inner ring, the rim width.
        private void SecCompute(List<LandCell> cells)
        {
            // The previous results are dropped first, so an early return leaves an empty legend
            // and SecReady reports false.
            secRects = new List<double[]>();
            secLegend = new List<KeyValuePair<int, double[]>>();
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            Dictionary<int, double[]> leg = new Dictionary<int, double[]>();
            Dictionary<int, List<double>> hedge = new Dictionary<int, List<double>>();
            foreach (LandCell c in cells)
            {
                if (c.Outer == null) continue;
                foreach (Pt2 p in c.Outer) { minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X); minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y); }
                int cg = SecGroup(c);
                // For a pit, the thickness is its depth, the size of a negative PitZ (a positive
                // PitZ counts as 0). Other cells use Z1 - Z0 with at least 5 cm. Example: PitZ =
                // -0.4 gives 0.4.
                double th = c.Kind == 2 ? Math.Abs(Math.Min(0, c.PitZ)) : Math.Max(0.05, c.Z1 - c.Z0);
                // A pit shallower than 5 mm falls back to its full height from the floor up, with
                // at least 2 cm. Example: PitZ 0, Z1 0.01 gives 0.02.
                if (c.Kind == 2 && th < 0.005) th = Math.Max(0.02, c.Z1 - Math.Min(0, c.PitZ));
                double[] L;
                // Legend row layout: [0] smallest thickness, [1] largest, [2] rim flag, [3] and
                // [4] rim range. L is the array stored in the dictionary, so the updates below
                // change the row in place.
                if (!leg.TryGetValue(cg, out L)) leg[cg] = L = new double[] { th, th, 0, double.MaxValue, 0 };
                else { L[0] = Math.Min(L[0], th); L[1] = Math.Max(L[1], th); }
                // Rims are measured only for group 0 cells of Kind 0 that have an inner ring of at
                // least three points.
                if (cg == 0 && c.Kind == 0 && c.Inner != null && c.Inner.Count >= 3)
                {
                    double w = SecWall(c.Outer, c.Inner);
                    if (w > 0 && w < 1000) { L[2] = 1; List<double> hw; if (!hedge.TryGetValue(cg, out hw)) hw = hedge[cg] = new List<double>(); hw.Add(w); }
                }
            }
            foreach (KeyValuePair<int, double[]> e in leg)
            {
                List<double> hw;
                // The rim shown is the median width; for an even count it is the upper middle.
                // Example: [0.2, 0.3, 0.5, 0.6] gives index 2, so 0.5, written to both [3] and
                // [4].
                if (hedge.TryGetValue(e.Key, out hw) && hw.Count > 0) { hw.Sort(); e.Value[3] = hw[hw.Count / 2]; e.Value[4] = e.Value[3]; }
                secLegend.Add(e);
            }
            secLegend.Sort(SecLegendOrder);
            // No cell had an outer ring, so the bounds were never set and there is nothing to cut.
            if (minX > maxX) return;
            double cy = (minY + maxY) / 2, span = maxY - minY;
            // Of the lines stepped out from just off the middle, the one crossing clearly the most shapes.
            double best = -1;
            secY = cy + span * 0.00037;
            for (int k = 0; k <= 24; k++)
            {
                // k = 0, 1, 2, 3, … gives step offsets 0, -1, +1, -2, … +12, each 1.25 % of the
                // plan depth. That is 25 lines covering ±15 % around a point slightly above the
                // middle.
                double y = cy + span * 0.00037 + (k % 2 == 0 ? k / 2 : -(k + 1) / 2) * span * 0.0125;
                double flow = 0;
                // Each cell adds its number of inside spans, half its crossing count, using
                // integer division.
                foreach (LandCell c in cells) if (c.Outer != null) flow += SecCuts(c.Outer, y).Count / 2;
                // A later line wins only if it crosses more than 15 % more spans, so ties stay
                // with lines nearer the middle. best starts at -1, so k = 0 is always taken.
                // Example: 10 spans at the middle needs 12 to be replaced.
                if (flow > best * 1.15) { best = flow; secY = y; }
            }
            // The cut runs over the full x extent of the plan, not only over the cells it crosses.
            secX0 = minX; secX1 = maxX;
            // Every cell crossing the line cuts it; its spans minus its inner ring's spans are drawn.
            foreach (LandCell c in cells)
            {
                if (c.Outer == null) continue;
                List<double> xs = SecCuts(c.Outer, secY);
                if (xs.Count < 2) continue;
                List<double> minus = SecCuts(c.Inner, secY);
                int g = SecGroup(c);
                // Consecutive crossing pairs are the stretches inside the outer ring (even–odd
                // rule).
                for (int i = 0; i + 1 < xs.Count; i += 2)
                {
                    double xa = xs[i], xb = xs[i + 1];
                    List<double[]> piece = new List<double[]> { new double[] { xa, xb } };
                    // Each inner-ring span is cut out of the pieces in turn. Example: outer [0,10]
                    // minus inner [3,5] leaves [0,3] and [5,10].
                    for (int j = 0; j + 1 < minus.Count; j += 2)
                    {
                        List<double[]> next = new List<double[]>();
                        foreach (double[] s in piece)
                        {
                            if (minus[j + 1] <= s[0] || minus[j] >= s[1]) next.Add(s);
                            else { if (minus[j] > s[0]) next.Add(new double[] { s[0], minus[j] }); if (minus[j + 1] < s[1]) next.Add(new double[] { minus[j + 1], s[1] }); }
                        }
                        piece = next;
                    }
                    double z0, z1;
                    // A pit spans from its floor (PitZ, or 0 if positive) up to Z1 and is at least
                    // 2 cm tall. Other cells rise from Z0 with the same 5 cm minimum the legend
                    // uses.
                    if (c.Kind == 2) { z0 = Math.Min(0, c.PitZ); z1 = Math.Max(z0 + 0.02, c.Z1); }
                    else { z0 = c.Z0; z1 = c.Z0 + Math.Max(0.05, c.Z1 - c.Z0); }
                    // Rectangle layout is [x0, x1, z0, z1, group]. The group is stored as a double
                    // and cast back when drawn.
                    foreach (double[] s in piece) secRects.Add(new double[] { s[0], s[1], z0, z1, g });
                    // A pit's floor under its opening: a thin strip at its depth, in the pit colour.
                    if (c.Kind == 2 && minus.Count >= 2)
                    {
                        // The strip is 2 cm thick just below min(PitZ, 0) and is limited to the
                        // current outer span.
                        double lo = c.PitZ;
                        for (int j = 0; j + 1 < minus.Count; j += 2)
                            secRects.Add(new double[] { Math.Max(xa, minus[j]), Math.Min(xb, minus[j + 1]), Math.Min(lo, 0) - 0.02, Math.Min(lo, 0), 1 });
                    }
                }
            }
        }

        // The band under the canvas the section and its legend are drawn into.
        private int SecBandHeight()
        {
            // 30 % of the canvas height, kept between 110 and 190 px. Example: 500 px gives 150,
            // 300 px gives 110.
            return Math.Max(110, Math.Min(190, (int)(canvas.ClientSize.Height * 0.3)));
        }

        // True when the cut has been made and the band can be drawn.
        private bool SecReady()
        {
            if (chkSection == null || !chkSection.Checked) return false;
            List<LandCell> cells = cellCache;
            if (cells == null || cells.Count == 0) return false;
            // The cut is cached under this key. Any change to cellKey or to the cell count makes
            // the next paint recompute it.
            string k = cellKey + "|" + cells.Count;
            if (k != secKey || secRects == null)
            {
                try { SecCompute(cells); }
                catch (Exception ex) { Log.Write("landscape section: " + ex.Message); secRects = new List<double[]>(); secLegend = new List<KeyValuePair<int, double[]>>(); }
                secKey = k;
            }
            return secLegend != null && secLegend.Count > 0 && secX1 > secX0;
        }

        // The dashed cut line in plan, with its A/A heads.
        private void DrawSectionLine(Graphics g, Func<Pt2, PointF> S)
        {
            if (!SecReady()) return;
            using (Font bold = new Font(Font.FontFamily, Math.Max(7.5f, Font.Size * 0.92f), FontStyle.Bold))
            {
                // The line extends 2 % of the cut length past each end, and the A labels sit just
                // outside both ends.
                PointF a = S(new Pt2(secX0 - (secX1 - secX0) * 0.02, secY));
                PointF b = S(new Pt2(secX1 + (secX1 - secX0) * 0.02, secY));
                using (Pen p = new Pen(Color.FromArgb(200, 196, 64, 48), 1.4f)) { p.DashStyle = DashStyle.DashDot; g.DrawLine(p, a, b); }
                using (SolidBrush hb = new SolidBrush(Color.FromArgb(220, 196, 64, 48)))
                {
                    g.DrawString("A", bold, hb, a.X - 14, a.Y - 8);
                    g.DrawString("A", bold, hb, b.X + 3, b.Y - 8);
                }
            }
        }

        // The band: the section drawn to scale, with an element legend, plus a title and the cut length.
        private void DrawSection(Graphics g)
        {
            if (!SecReady()) return;
            LandscapeParameters lp = Read();
            Size sz = canvas.ClientSize;
            // On a canvas under 260 × 220 px the band is skipped entirely.
            if (sz.Width < 260 || sz.Height < 220) return;
            // The caller's smoothing mode is saved; it is restored on the early return and at the
            // end.
            SmoothingMode sm = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
            Font f = Font;
            using (Font bold = new Font(f.FontFamily, Math.Max(7.5f, f.Size * 0.92f), FontStyle.Bold))
            using (Font small = new Font(f.FontFamily, Math.Max(7.5f, f.Size * 0.92f)))
            {
                // The legend column takes a third of the width, kept between 150 and 230 px, on
                // the right of the band.
                int h = SecBandHeight(), pad = 10, legendW = Math.Max(150, Math.Min(230, sz.Width / 3));
                Rectangle band = new Rectangle(pad, sz.Height - h - pad, sz.Width - 2 * pad, h);
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(252, 251, 248))) g.FillRectangle(bg, band);
                using (Pen frame = new Pen(Color.FromArgb(150, 160, 152, 138))) g.DrawRectangle(frame, band);
                using (SolidBrush dk = new SolidBrush(Color.FromArgb(40, 38, 34)))
                using (SolidBrush mu = new SolidBrush(Color.FromArgb(110, 104, 94)))
                {
                    g.DrawString(Loc.T("Section A-A"), bold, dk, band.Left + 8, band.Top + 5);
                    int lx = band.Right - legendW, ly = band.Top + 6;
                    g.DrawString(Loc.T("Sizes"), bold, dk, lx, ly); ly += (int)bold.GetHeight(g) + 3;
                    int rowH = (int)small.GetHeight(g) + 3;
                    foreach (KeyValuePair<int, double[]> e in secLegend)
                    {
                        // Rows that would run past the bottom of the band are dropped.
                        if (ly + rowH > band.Bottom - 4) break;
                        using (SolidBrush sw = new SolidBrush(SecColor(e.Key, lp))) g.FillRectangle(sw, lx, ly + 2, 11, rowH - 6);
                        using (Pen sp = new Pen(Color.FromArgb(120, 40, 38, 34), 0.8f)) g.DrawRectangle(sp, lx, ly + 2, 11, rowH - 6);
                        // sizes as measured: height spread, plus the rim width where there is one
                        string hs = Math.Abs(e.Value[1] - e.Value[0]) < 0.0005 ? SecSize(e.Value[0]) : SecSize(e.Value[0]) + " – " + SecSize(e.Value[1]);
                        // Paving groups 6–8 read "thick", pits read "deep", all others "high".
                        hs += e.Key >= 6 && e.Key <= 8 ? " " + Loc.T("thick") : (e.Key == 1 ? " " + Loc.T("deep") : " " + Loc.T("high"));
                        if (e.Value.Length > 4 && e.Value[2] > 0.5)
                            hs += " · " + Loc.T("rim") + " " + (e.Value[4] - e.Value[3] < 0.0015 ? SecSize(e.Value[4]) : SecSize(e.Value[3]) + " – " + SecSize(e.Value[4]));
                        string txt = Loc.T(SecName(e.Key)) + "   " + hs;
                        // Text wraps to the column width, and the row grows to the measured
                        // height.
                        float wMax = band.Right - 6 - (lx + 16);
                        SizeF sz2 = g.MeasureString(txt, small, (int)wMax);
                        g.DrawString(txt, small, dk, new RectangleF(lx + 16, ly, wMax, sz2.Height + 2));
                        ly += Math.Max(rowH, (int)Math.Ceiling(sz2.Height) + 2);
                    }
                    // Plot rectangle: x along plan, z up; ground at the bottom of the plot.
                    RectangleF plot = new RectangleF(band.Left + 10, band.Top + 8 + bold.GetHeight(g), lx - band.Left - 26, band.Height - 22 - bold.GetHeight(g));
                    if (plot.Width < 60 || plot.Height < 30) { g.SmoothingMode = sm; return; }
                    // Starting at 0 and 0.05 keeps ground level inside the range and the height
                    // range above zero.
                    double zMin = 0, zMax = 0.05;
                    foreach (double[] r in secRects) { zMin = Math.Min(zMin, r[2]); zMax = Math.Max(zMax, r[3]); }
                    // hpx fits the cut length to the plot width. vpx fits the height range into 78
                    // % of the plot height.
                    double hpx = plot.Width / (secX1 - secX0), vpx = plot.Height * 0.78f / Math.Max(0.01, zMax - zMin);
                    // a long, flat cut: the heights are drawn exaggerated by a round factor that still fits
                    double m = Math.Min(hpx, vpx), vexag = 1;
                    // Heights are exaggerated only when the width limits the scale and true-scale
                    // heights would fill under 35 % of the plot height.
                    if (m < vpx && hpx * (zMax - zMin) < plot.Height * 0.35)
                    {
                        double want = vpx / hpx; vexag = 1;
                        // Picks the largest of 2, 5, 10, 20, 50 … 1000, 2000 that does not exceed
                        // want. Example: want 37 gives 20. If want is below 2, the factor stays 1.
                        for (double dec = 1; dec <= 1000; dec *= 10)
                        {
                            if (2 * dec <= want) vexag = 2 * dec;
                            if (5 * dec <= want && dec < 1000) vexag = 5 * dec;
                            if (10 * dec <= want && dec < 1000) vexag = 10 * dec;
                        }
                    }
                    // With exaggeration, the width is filled and heights are scaled by the factor.
                    // Otherwise one scale m is used both ways. Example: hpx 10 px/m and factor 20
                    // give 200 px/m up.
                    double h1 = vexag > 1 ? hpx : m, v1 = h1 * vexag;
                    // Centres the cut horizontally when the shared scale leaves spare width.
                    float x0 = (float)((plot.Width - (secX1 - secX0) * h1) / 2);
                    // Ground sits high enough that the deepest level fits, with a 10 % margin at
                    // the bottom.
                    float gy = plot.Bottom - (float)((0 - zMin) * v1) - plot.Height * 0.1f;
                    using (HatchBrush soil = new HatchBrush(HatchStyle.WideUpwardDiagonal, Color.FromArgb(120, 150, 140, 120), Color.FromArgb(40, 214, 206, 188)))
                        g.FillRectangle(soil, plot.Left, gy, plot.Width, Math.Max(2, plot.Bottom - gy));
                    using (Pen gp = new Pen(Color.FromArgb(150, 90, 84, 72))) g.DrawLine(gp, plot.Left, gy, plot.Right, gy);
                    using (Pen edge = new Pen(Color.FromArgb(150, 30, 28, 24), 0.7f))
                        foreach (double[] r in secRects)
                        {
                            float x = plot.Left + x0 + (float)((r[0] - secX0) * h1), x1 = plot.Left + x0 + (float)((r[1] - secX0) * h1);
                            float top = gy - (float)(r[3] * v1), bot = gy - (float)(r[2] * v1);
                            // Widths and heights are kept at 0.8 px or more, so thin joints and
                            // strips still show.
                            float w = Math.Max(0.8f, x1 - x), hh = Math.Max(0.8f, bot - top);
                            using (SolidBrush body = new SolidBrush(SecColor((int)r[4], lp))) g.FillRectangle(body, x, top, w, hh);
                            // Outlines are drawn only on rectangles larger than 3 px, and only
                            // while there are fewer than 1500 of them.
                            if (w > 3 && hh > 3 && secRects.Count < 1500) g.DrawRectangle(edge, x, top, w, hh);
                        }
                    g.DrawString("±0.00", small, mu, plot.Left, gy + 1);
                    // The length is the full plan x extent to one decimal, followed by the height
                    // factor when one is used.
                    string scaleNote = Loc.T("Length") + " " + (secX1 - secX0).ToString("0.0") + " m" + (vexag > 1 ? "   ·   " + Loc.T("heights drawn") + " ×" + vexag.ToString("0") : "");
                    SizeF sn = g.MeasureString(scaleNote, small);
                    g.DrawString(scaleNote, small, mu, plot.Right - sn.Width, band.Top + 6);
                }
            }
            g.SmoothingMode = sm;
        }
    }
}
