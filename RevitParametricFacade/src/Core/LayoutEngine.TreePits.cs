/*
 * Places tree pits or planters on a rectangle of size L by H and turns each centre into an outline
 * polygon. TreeSpots picks centres using one of several layouts, and PitShape draws one shape
 * around a centre. TreePits widens the spacing until the count fits MaxTrees, then gives each pit
 * a size, a turn and a height factor. It cuts the grown pit outlines out of the layout's pieces
 * using a Clipper difference, then appends kerb tiers, an optional seat ring and a soil piece for
 * each pit. The Planter methods expose the same geometry for standalone use, and PictureTileOf
 * keeps the last decoded picture tile under a lock.
 */
namespace RevitParametricFacade.Core
{
    using System;
    using System.Collections.Generic;
    using Clipper2Lib;

    public static partial class LayoutEngine
    {
        /// <summary>
        /// Returns pit centres that fall inside the rectangle inset by edgeX and edgeY. Every point
        /// goes through add, which silently drops anything outside the inset area, so edge patterns
        /// may come out partial.
        /// </summary>
        private static List<Pit> TreeSpots(FacadeParameters p, double L, double H, double sp, double edgeX, double edgeY, Random rnd)
        {
            var s = new List<Pit>();
            // The 1e-9 slack keeps points computed exactly on the inset border from being lost to
            // rounding.
            Func<double, double, bool> inside = (x, y) =>
                x >= edgeX - 1e-9 && x <= L - edgeX + 1e-9 && y >= edgeY - 1e-9 && y <= H - edgeY + 1e-9;
            Action<double, double> add = (x, y) => { if (inside(x, y)) s.Add(new Pit { X = x, Y = y }); };
            double aw = L - 2 * edgeX; double ah = H - 2 * edgeY;
            // Margins larger than the rectangle give an empty list. Tiny negative widths are
            // clamped to zero, so a collapsed area still yields one row or one column.
            if (aw < -1e-9 || ah < -1e-9) return s;
            aw = Math.Max(0, aw); ah = Math.Max(0, ah);
            // The layout index is clamped into the name table, so unknown values fall through to
            // the square grid.
            int layout = Math.Max(0, Math.Min(TreeLayoutNames.Length - 1, p.TreeLayout));
            switch (layout)
            {
                case 1: // hexagonal
                {
                    // Row pitch of a triangular lattice, about sp·√3/2. For sp=4 it is 3.464, and
                    // with ah=10 that gives rows=floor(2.887)+1=3, with y0 = edgeY+(10−6.928)/2 =
                    // edgeY+1.536, which centres the rows.
                    double rv = sp * 0.866;
                    int rows = (int)Math.Floor(ah / rv) + 1;
                    double y0 = edgeY + (ah - (rows - 1) * rv) / 2;
                    for (int r = 0; r < rows; r++)
                    {
                        // Odd rows shift by half a pitch. When aw is less than that shift, floor
                        // goes negative and the row gets zero columns.
                        double off = r % 2 == 0 ? 0 : sp / 2;
                        int cols = (int)Math.Floor((aw - off) / sp) + 1;
                        // Centres the row's columns within the width left after the shift.
                        double x0 = edgeX + off + (aw - off - (cols - 1) * sp) / 2;
                        for (int c = 0; c < cols; c++) add(x0 + c * sp, y0 + r * rv);
                    }
                    return s;
                }
                case 2:
                case 3:
                {
                    int cols = (int)Math.Floor(aw / sp) + 1;
                    double x0 = edgeX + (aw - (cols - 1) * sp) / 2;
                    var ys = new List<double>();
                    // Layout 3, or an area shorter than 0.6·sp, gives a single row at mid-height.
                    // Otherwise two rows run along the top and bottom inset edges. The choice
                    // reads p.TreeLayout, not the clamped value.
                    if (p.TreeLayout == 3 || ah < sp * 0.6) ys.Add(H / 2); else { ys.Add(edgeY); ys.Add(H - edgeY); }
                    foreach (double y in ys) for (int c = 0; c < cols; c++) add(x0 + c * sp, y);
                    return s;
                }
                case 4: // random free (Poisson-ish dart throwing)
                case 8: // scatter: free random, thinned by the pattern weight
                {
                    // Layout 8 thins darts by pattern weight and packs them slightly closer
                    // (0.75·sp against 0.85·sp).
                    bool weighted = p.TreeLayout == 8;
                    double minDist = sp * (weighted ? 0.75 : 0.85);
                    // Target count is the area padded by sp on each axis, divided by sp², times
                    // 1.3, plus one. For aw=10, ah=6, sp=2: 12·8/4·1.3=31.2 rounds up to 32, plus
                    // 1 gives 33, and attempts=min(20000, 1320)=1320.
                    int target = (int)Math.Ceiling((aw + sp) * (ah + sp) / (sp * sp) * 1.3) + 1;
                    int attempts = Math.Min(20000, target * 40);
                    double ax0 = edgeX; double ay0 = edgeY;
                    // threshold from the pattern's weight distribution
                    var rnd2 = new Random(p.Seed * 31 + 7);
                    double thresh = double.MaxValue; double wmin = 0, wmax = 0;
                    if (weighted)
                    {
                        var samples = new List<double>();
                        // 400 pattern samples at random normalised positions (0 when L or H is
                        // zero). These draws use rnd, so they move every later dart position.
                        for (int i = 0; i < 400; i++)
                            samples.Add(PatternValue(p, L > 0 ? (ax0 + rnd.NextDouble() * aw) / L : 0,
                                H > 0 ? (ay0 + rnd.NextDouble() * ah) / H : 0, rnd2));
                        samples.Sort();
                        wmin = samples[0]; wmax = samples[(int)(samples.Count * 0.4)];
                        thresh = wmax;
                        if (thresh - wmin < 1e-6) thresh = double.MaxValue;
                    }
                    for (int a = 0; a < attempts && s.Count < target; a++)
                    {
                        double x = ax0 + rnd.NextDouble() * aw;
                        double y = ay0 + rnd.NextDouble() * ah;
                        if (weighted && thresh < double.MaxValue)
                        {
                            double v = PatternValue(p, L > 0 ? x / L : 0, H > 0 ? y / H : 0, rnd2);
                            // Darts above thresh are dropped. The rest are dropped with a chance
                            // rising linearly from 0 at wmin to 0.6 at thresh. For wmin=0.1,
                            // thresh=0.5, v=0.3 the chance is 0.2/0.4·0.6=0.3.
                            if (v > thresh || rnd.NextDouble() < (v - wmin) / Math.Max(1e-6, thresh - wmin) * 0.6) continue;
                        }
                        bool ok = true;
                        // Squared-distance check against every accepted pit, so the cost grows
                        // with the count. Rejected darts still use up an attempt.
                        foreach (Pit q in s) { if ((q.X - x) * (q.X - x) + (q.Y - y) * (q.Y - y) < minDist * minDist) { ok = false; break; } }
                        if (ok) add(x, y);
                    }
                    return s;
                }
                case 5: // clusters
                {
                    // Cluster cells are 3.2·sp wide, with at least one cell per axis even when the
                    // area is narrower.
                    double cw = sp * 3.2;
                    int cols = Math.Max(1, (int)Math.Floor(aw / cw) + 1);
                    int rows = Math.Max(1, (int)Math.Floor(ah / cw) + 1);
                    double x0 = edgeX + (aw - (cols - 1) * cw) / 2; double y0 = edgeY + (ah - (rows - 1) * cw) / 2;
                    for (int cx = 0; cx < cols; cx++) for (int cy = 0; cy < rows; cy++)
                    {
                        // Each cluster centre is jittered by up to ±15% of the cell size on each
                        // axis.
                        double ccx = x0 + cx * cw + (rnd.NextDouble() - 0.5) * cw * 0.3; double ccy = y0 + cy * cw + (rnd.NextDouble() - 0.5) * cw * 0.3;
                        // Between 3 and 6 pits: the centre plus n−1 spread evenly on a ring of
                        // radius 0.85–1.1·sp, starting at a random phase.
                        int n = 3 + rnd.Next(4); double phase = rnd.NextDouble() * Math.PI * 2;
                        add(ccx, ccy);
                        for (int i = 1; i < n; i++)
                        {
                            double a = phase + Math.PI * 2 * i / (n - 1); double rad2 = sp * (0.85 + 0.25 * rnd.NextDouble());
                            add(ccx + rad2 * Math.Cos(a), ccy + rad2 * Math.Sin(a));
                        }
                    }
                    return s;
                }
                case 6: // ring
                {
                    // Perimeter of the inset rectangle. A zero-size area puts one pit at the
                    // middle.
                    double perim = 2 * (aw + ah);
                    if (perim < 1e-6) { add(L / 2, H / 2); return s; }
                    // count=floor(perim/sp), so the actual step perim/count is at least sp. For
                    // aw=10, ah=6, sp=3: perim=32, count=10, step 3.2.
                    int count = Math.Max(1, (int)Math.Floor(perim / sp));
                    for (int i = 0; i < count; i++)
                    {
                        double t = perim * i / count; double x, y;
                        // t walks from the corner (edgeX, edgeY): along the bottom edge, up the
                        // right edge, back along the top, then down the left edge.
                        if (t < aw) { x = edgeX + t; y = edgeY; }
                        else if (t < aw + ah) { x = L - edgeX; y = edgeY + (t - aw); }
                        else if (t < 2 * aw + ah) { x = L - edgeX - (t - aw - ah); y = H - edgeY; }
                        else { x = edgeX; y = H - edgeY - (t - 2 * aw - ah); }
                        add(x, y);
                    }
                    return s;
                }
                case 7: // spiral (Fibonacci)
                {
                    // Concentric rings at multiples of sp out to half the smaller inset side. Each
                    // ring holds floor(2πr/sp) pits (at least 3), so the arc spacing stays near
                    // sp. Each ring is turned 0.5 rad further than the one inside it.
                    double cx = L / 2, cy = H / 2;
                    double rmax = Math.Min(aw, ah) / 2;
                    add(cx, cy);
                    for (double r = sp; r <= rmax + 1e-9; r += sp)
                    {
                        int n = Math.Max(3, (int)Math.Floor(2 * Math.PI * r / sp));
                        double rot = (r / sp) * 0.5;
                        for (int i = 0; i < n; i++)
                        {
                            double a = rot + 2 * Math.PI * i / n;
                            add(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
                        }
                    }
                    return s;
                }
                case 9: // checkerboard grid
                {
                    // Row pitch sp/√2 and column pitch sp·√2, with odd rows shifted by vr, so
                    // diagonal neighbours sit exactly sp apart. For sp=2: vr≈1.414 and the column
                    // pitch is ≈2.828.
                    double vr = sp / Math.Sqrt(2);
                    int rows = (int)Math.Floor(ah / vr) + 1;
                    double y0 = edgeY + (ah - (rows - 1) * vr) / 2;
                    for (int r = 0; r < rows; r++)
                    {
                        double off = r % 2 == 0 ? 0 : vr;
                        int cols = (int)Math.Floor((aw - off) / (2 * vr)) + 1;
                        double x0 = edgeX + off + (aw - off - (cols - 1) * 2 * vr) / 2;
                        for (int c = 0; c < cols; c++) add(x0 + c * 2 * vr, y0 + r * vr);
                    }
                    return s;
                }
                default: // regular square grid
                {
                    // Square grid, centred in both directions. It is used for layout 0 and any
                    // index without its own case.
                    int cols = (int)Math.Floor(aw / sp) + 1;
                    int rows = (int)Math.Floor(ah / sp) + 1;
                    double x0 = edgeX + (aw - (cols - 1) * sp) / 2; double y0 = edgeY + (ah - (rows - 1) * sp) / 2;
                    for (int c = 0; c < cols; c++) for (int r = 0; r < rows; r++) add(x0 + c * sp, y0 + r * sp);
                    return s;
                }
            }
        }

        /// <summary>Outline of one pit of the given shape around its centre, rotated by its angle.</summary>
        private static List<Pt2> PitShape(int shape, Pit q, double rx, double ry)
        {
            // Points are built in the pit's local frame, with rx along local x and ry along local
            // y.
            var l = new List<Pt2>();
            double cs = Math.Cos(q.Rot), sn = Math.Sin(q.Rot);
            // Each local point is rotated by q.Rot and then moved to the pit centre.
            Action<double, double> add = (x, y) => l.Add(new Pt2(q.X + x * cs - y * sn, q.Y + x * sn + y * cs));
            switch (shape)
            {
                case 1: // rectangle
                    add(-rx, -ry); add(rx, -ry); add(rx, ry); add(-rx, ry);
                    break;
                case 2: // rounded rectangle
                {
                    // Corner radius is 35% of the smaller half-axis. Each corner is a 90° arc of 7
                    // points, starting with the arc centred near (+rx, −ry) at −90°, for 28 points
                    // in total.
                    double cr = Math.Min(rx, ry) * 0.35;
                    var corners = new[]
                    {
                        new[] { rx - cr, -ry + cr, -Math.PI / 2 }, new[] { rx - cr, ry - cr, 0.0 },
                        new[] { -rx + cr, ry - cr, Math.PI / 2 }, new[] { -rx + cr, -ry + cr, Math.PI },
                    };
                    foreach (double[] k in corners)
                        for (int j = 0; j <= 6; j++)
                        {
                            double a = k[2] + Math.PI / 2 * j / 6;
                            add(k[0] + cr * Math.Cos(a), k[1] + cr * Math.Sin(a));
                        }
                    break;
                }
                case 3: // hexagon
                case 4: // octagon
                {
                    int n = shape == 4 ? 8 : 6;
                    for (int i = 0; i < n; i++)
                    {
                        // Vertices lie on the ellipse with half-axes rx and ry, the first at angle
                        // π/n.
                        double a = Math.PI / n + 2 * Math.PI * i / n;
                        add(rx * Math.Cos(a), ry * Math.Sin(a));
                    }
                    break;
                }
                case 5: // wavy (organic)
                    for (int i = 0; i < 40; i++)
                    {
                        double a = 2 * Math.PI * i / 40;
                        // Three harmonics use the phases in q.Ph, so it needs at least three
                        // entries. Their amplitudes add up to 0.30, so the outline can reach 1.3
                        // times the nominal radii.
                        double f = 1 + 0.16 * Math.Sin(2 * a + q.Ph[0]) + 0.09 * Math.Sin(3 * a + q.Ph[1]) + 0.05 * Math.Sin(5 * a + q.Ph[2]);
                        add(rx * f * Math.Cos(a), ry * f * Math.Sin(a));
                    }
                    break;
                case 7: // capsule
                {
                    // Two half circles of radius ry centred at ±o, where o=rx−ry. Their ends join
                    // into straight sides, so the total length is 2·rx. When ry≥rx, o is 0 and the
                    // shape becomes a circle of radius ry.
                    double o = Math.Max(0, rx - ry);
                    for (int i = 0; i <= 12; i++)
                    {
                        double a = -Math.PI / 2 + Math.PI * i / 12;
                        add(o + ry * Math.Cos(a), ry * Math.Sin(a));
                    }
                    for (int i = 0; i <= 12; i++)
                    {
                        double a = Math.PI / 2 + Math.PI * i / 12;
                        add(-o + ry * Math.Cos(a), ry * Math.Sin(a));
                    }
                    break;
                }
                case 8:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                    for (int i = 0; i < 72; i++)
                    {
                        // 72 samples of a polar curve scaling rx and ry by k(a). Case 8 gives six
                        // lobes with k from 0.6 to 1.0. Case 9 gives five peaked lobes, one at the
                        // top. Case 10 gives three lobes. Case 11 gives one bulge toward +x.
                        double a = 2 * Math.PI * i / 72, k;
                        switch (shape)
                        {
                            case 8: k = 0.8 + 0.2 * Math.Cos(6 * a); break;
                            case 9: k = 0.68 + 0.32 * Math.Pow(0.5 + 0.5 * Math.Cos(5 * (a - Math.PI / 2)), 1.6); break;
                            case 10: k = 0.86 + 0.14 * Math.Cos(3 * (a - Math.PI / 2)); break;
                            case 11: k = 0.72 + 0.28 * Math.Pow(0.5 + 0.5 * Math.Cos(a), 2.2); break;
                            case 12: k = 0.86 + 0.16 * Math.Cos(2 * a) - 0.14 * Math.Sin(a) * Math.Abs(Math.Sin(a)); break;
                            // Superellipse with exponent 4 scaled by 0.92. On the axes k=0.92; at
                            // 45° the sum is 0.5, so k=0.5^−0.25·0.92≈1.094.
                            default: k = Math.Pow(Math.Pow(Math.Abs(Math.Cos(a)), 4) + Math.Pow(Math.Abs(Math.Sin(a)), 4), -0.25) * 0.92; break;
                        }
                        add(rx * k * Math.Cos(a), ry * k * Math.Sin(a));
                    }
                    break;
                case 14: // lens
                    // Two parabolic arcs y=∓ry(1−t²). The lower arc has 19 points including both
                    // tips, and the upper arc adds 17 interior points so the tips are not
                    // repeated: 36 points in all.
                    for (int i = 0; i <= 18; i++)
                    {
                        double t = -1 + 2.0 * i / 18;
                        add(rx * t, -ry * (1 - t * t));
                    }
                    for (int i = 17; i >= 1; i--)
                    {
                        double t = -1 + 2.0 * i / 18;
                        add(rx * t, ry * (1 - t * t));
                    }
                    break;
                case 15: // cross
                {
                    // Arm half-width is 42% of the smaller half-axis, giving a 12-vertex plus
                    // sign.
                    double w = Math.Min(rx, ry) * 0.42;
                    add(-w, -ry); add(w, -ry); add(w, -w); add(rx, -w);
                    add(rx, w); add(w, w); add(w, ry); add(-w, ry);
                    add(-w, w); add(-rx, w); add(-rx, -w); add(-w, -w);
                    break;
                }
                default: // ellipse
                    // 40-point ellipse. Shape 0, shape 6 and any unlisted shape end up here.
                    for (int i = 0; i < 40; i++)
                    {
                        double a = 2 * Math.PI * i / 40;
                        add(rx * Math.Cos(a), ry * Math.Sin(a));
                    }
                    break;
            }
            return l;
        }

        // =================== standalone planter layout / shape ===================

        /// <summary>Planter centres for a standalone plaza/court inside the rectangle [0,L]x[0,H] inset by
        /// the edge margins.</summary>
        public static List<Pt2> PlanterSpots(int layout, int seed, double L, double H, double sp, double edgeX, double edgeY)
        {
            // Builds throwaway parameters so TreeSpots can run without a facade. The sp given is
            // used as is, with no growth loop and no MaxTrees cap.
            var p = new FacadeParameters
            {
                TreeLayout = Math.Max(0, Math.Min(TreeLayoutNames.Length - 1, layout)),
                Seed = seed,
                Pattern = PatternType.Uniform, // pattern weighting is meaningless outside a facade
            };
            // Same random seed formula as the first pass in TreePits, so equal inputs give the
            // same centres.
            var spots = TreeSpots(p, L, H, sp, edgeX, edgeY, new Random(seed * 7919 + 13));
            var r = new List<Pt2>(spots.Count);
            foreach (var q in spots) r.Add(new Pt2(q.X, q.Y));
            return r;
        }

        public static List<Pt2> PlanterOutline(int shape, double cx, double cy, double rx, double ry, double rot, double[] phases)
        {
            // Without phases, fixed values stand in so the wavy shape still has its three entries.
            // The shape index is clamped before drawing.
            var q = new Pit { X = cx, Y = cy, Rot = rot, Ph = phases ?? new[] { 0.7, 2.1, 4.0 } };
            return PitShape(Math.Max(0, Math.Min(TreePitShapeNames.Length - 1, shape)), q, rx, ry);
        }

        /// <summary>Reference radii (unrotated) a planter of this shape/size is built inside of.</summary>
        public static void PlanterRadii(int shape, double size, out double rx, out double ry)
        {
            // TreePits uses the same radii inline (its rx0/ry0 switch), so the two tables describe
            // one footprint.
            switch (shape)
            {
                case 7: rx = size * 1.6; ry = size * 0.42; break;
                case 14: rx = size * 0.8; ry = size * 0.42; break;
                // PitShape has no case for shape 6, so these radii feed the default ellipse.
                case 6: rx = size * 0.8; ry = size * 0.38; break; // капля
                default: rx = size / 2; ry = size / 2; break;
            }
        }

        /// <summary>Convex/simple polygon overlap test.</summary>
        public static bool PolysOverlap(List<Pt2> a, List<Pt2> b)
        {
            // Checks vertex containment both ways first, which catches one polygon lying wholly
            // inside the other, where no edges cross.
            foreach (var v in a) if (PointInPoly(b, v)) return true;
            foreach (var v in b) if (PointInPoly(a, v)) return true;
            for (int i = 0; i < a.Count; i++)
            {
                var a1 = a[i]; var a2 = a[(i + 1) % a.Count];
                for (int j = 0; j < b.Count; j++)
                {
                    var b1 = b[j]; var b2 = b[(j + 1) % b.Count];
                    double d1 = Cross3(b1, b2, a1), d2 = Cross3(b1, b2, a2);
                    double d3 = Cross3(a1, a2, b1), d4 = Cross3(a1, a2, b2);
                    // A proper crossing needs each segment's endpoints on opposite sides of the
                    // other. The cost is the product of both vertex counts.
                    if (((d1 > 0) != (d2 > 0)) && ((d3 > 0) != (d4 > 0))) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for a crossing between any two non-adjacent edges of the closed ring, with cost
        /// quadratic in the vertex count.
        /// </summary>
        private static bool CrossesItself(List<Pt2> l)
        {
            int n = l.Count;
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                {
                    // The first and last edges share vertex 0, so they are adjacent and skipped.
                    if (i == 0 && j == n - 1) continue;
                    var p1 = l[i]; var p2 = l[(i + 1) % n]; var p3 = l[j]; var p4 = l[(j + 1) % n];
                    double d1 = Cross3(p3, p4, p1), d2 = Cross3(p3, p4, p2);
                    double d3 = Cross3(p1, p2, p3), d4 = Cross3(p1, p2, p4);
                    // The 1e-12 bands count only strict side changes, so touching or collinear
                    // edges are not reported.
                    if (((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12)) &&
                        ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12))) return true;
                }
            return false;
        }

        /// <summary>
        /// Z part of (a−o)×(b−o). It is positive when b lies left of the direction from o to a.
        /// </summary>
        private static double Cross3(Pt2 o, Pt2 a, Pt2 b) { return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X); }

        private static void TreePits(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            // A spacing of 0.5 or less turns pits off and leaves the layout untouched.
            if (p.TreePitSpacing <= 0.5) return;
            int shape = Math.Max(0, Math.Min(TreePitShapeNames.Length - 1, p.TreePitShape));
            double size = Math.Max(0.4, p.TreePitSize);
            double kerb = Clamp(p.TreeKerbWidth, 0.02, 1.0);
            double vary = Clamp(p.TreePitVary / 100.0, 0.0, 0.6);
            int tiers = Math.Max(1, Math.Min(5, p.TreeTiers));
            double step = tiers > 1 ? Clamp(p.TreeTierStep, 0.1, 3.0) : 0;
            double seat = p.TreeSeat ? Clamp(p.TreeSeatWidth, 0.2, 1.5) : 0;
            double rx0, ry0;
            switch (shape)
            {
                case 7: rx0 = size * 1.6; ry0 = size * 0.42; break;
                case 14: rx0 = size * 0.8; ry0 = size * 0.42; break;
                case 6: rx0 = size * 0.8; ry0 = size * 0.38; break; // капля
                default: rx0 = size / 2; ry0 = size / 2; break;
            }
            // Worked case: size 1.2 gives rx0=ry0=0.6. With vary 20%, kerb 0.15, 2 tiers of step
            // 0.3 and seat 0.4: extra=0.85, maxFoot=0.72+0.85=1.57, so sp≥3.44.
            double extra = kerb + (tiers - 1) * step + seat;          // tiers + seating widening the footprint
            double maxFoot = Math.Max(rx0, ry0) * (1 + vary) + extra;  // worst-case footprint of one pit
            // Spacing is raised so two worst-case footprints placed sp apart keep a 0.3 gap.
            double sp = Math.Max(p.TreePitSpacing, 2 * maxFoot + 0.3);
            double edgeX = Math.Max(0, p.TreeEdge), edgeY = Math.Max(0, p.TreeEdge);
            // A turned pit can point its long axis any way, so both margins then use the larger
            // radius.
            double rx = p.TreeTurnRandom || Math.Abs(p.TreeAngle) > 1e-6 ? Math.Max(rx0, ry0) : rx0;
            double ry = p.TreeTurnRandom || Math.Abs(p.TreeAngle) > 1e-6 ? Math.Max(rx0, ry0) : ry0;
            // dense requests coarsen themselves so the count stays within MaxTrees:
            List<Pit> pits = null;
            // Up to 40 passes with the same seed, growing sp by 12% each time until the count is
            // at most MaxTrees. After the 40th pass the last list is kept whatever its size.
            for (int up = 0; up < 40; up++)
            {
                Random q = new Random(p.Seed * 7919 + 13);
                // Margins grow by the grown radius plus extra, so a whole footprint with its kerb
                // and seat stays within TreeEdge.
                pits = TreeSpots(p, L, H, sp, edgeX + rx * (1 + vary) + extra, edgeY + ry * (1 + vary) + extra, q);
                if (pits.Count <= MaxTrees) break;
                sp *= 1.12;
            }
            if (pits == null || pits.Count == 0) return;
            // r drives sizes, turns, phases and random heights. rnd is passed only to
            // PatternValue.
            var r = new Random(p.Seed * 104729 + 3);
            var rnd = new Random(p.Seed * 31 + 9);
            double fcx = L / 2, fcy = H / 2;
            double rmax = Math.Sqrt(fcx * fcx + fcy * fcy);
            foreach (Pit q in pits)
            {
                // Scale factor lies in [1−vary, 1+vary]. For vary 0.2, a draw of 0.75 gives 1.1.
                double f = 1 + (r.NextDouble() * 2 - 1) * vary;
                q.Rx = rx0 * f; q.Ry = ry0 * f;
                // Shape 5 always gets a random full turn added to the fixed angle.
                q.Rot = p.TreeAngle * Math.PI / 180 + (p.TreeTurnRandom || shape == 5 ? r.NextDouble() * Math.PI * 2 : 0);
                q.Ph = new[] { r.NextDouble() * 6.283, r.NextDouble() * 6.283, r.NextDouble() * 6.283 };
                switch (p.TreeHeightBy)   // 0..1 depth band across the height range
                {
                    case 1: q.F = Clamp(PatternValue(p, L > 0 ? q.X / L : 0, H > 0 ? q.Y / H : 0, rnd), 0, 1); break;
                    case 2: q.F = L > 0 ? q.X / L : 0; break;
                    case 3: q.F = 1 - Math.Sqrt((q.X - fcx) * (q.X - fcx) + (q.Y - fcy) * (q.Y - fcy)) / Math.Max(1e-6, rmax); break;
                    case 4: q.F = 0; break;
                    default: q.F = r.NextDouble(); break;
                }
            }
            // Spatial hash with cells the size of the final spacing, at least 0.5.
            double cell = Math.Max(0.5, sp);
            var grid = new Dictionary<long, List<Pit>>();
            // ix goes in the high 32 bits and iy as unsigned in the low 32 bits, so a negative iy
            // cannot sign-extend over ix.
            Func<int, int, long> key = (ix, iy) => ((long)ix << 32) ^ (uint)iy;
            foreach (Pit q in pits)
            {
                int ix = (int)Math.Floor(q.X / cell), iy = (int)Math.Floor(q.Y / cell);
                List<Pit> l;
                if (!grid.TryGetValue(key(ix, iy), out l)) l = grid[key(ix, iy)] = new List<Pit>();
                l.Add(q);
            }
            var shapeCache = new Dictionary<Pit, List<Pt2>>();
            // Cutters are grown by extra plus 0.01, so floor is removed under the kerb tiers and
            // seat as well, with a small gap.
            foreach (Pit q in pits) shapeCache[q] = PitShape(shape, q, q.Rx + extra + 0.01, q.Ry + extra + 0.01);
            // knock the pits out of the floors
            var newPieces = new List<Piece>();
            foreach (Piece pc in lay.Pieces)
            {
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (Pt2 v in pc.Outer) { minX = Math.Min(minX, v.X); maxX = Math.Max(maxX, v.X); minY = Math.Min(minY, v.Y); maxY = Math.Max(maxY, v.Y); }
                // Cell range covers the piece's bounding box grown by maxFoot, plus one cell each
                // side.
                int gx0 = (int)Math.Floor((minX - maxFoot) / cell) - 1, gx1 = (int)Math.Floor((maxX + maxFoot) / cell) + 1;
                int gy0 = (int)Math.Floor((minY - maxFoot) / cell) - 1, gy1 = (int)Math.Floor((maxY + maxFoot) / cell) + 1;
                IEnumerable<Pit> cand;
                // Above 4000 cells, walking the hash costs more than scanning every pit.
                if ((long)(gx1 - gx0 + 1) * (gy1 - gy0 + 1) > 4000)
                    cand = pits;
                else
                {
                    var near = new List<Pit>();
                    for (int gx = gx0; gx <= gx1; gx++)
                        for (int gy = gy0; gy <= gy1; gy++)
                        {
                            List<Pit> found;
                            if (grid.TryGetValue(key(gx, gy), out found)) near.AddRange(found);
                        }
                    cand = near;
                }
                List<Pit> hit = null;
                foreach (Pit q in cand)
                {
                    // A cheap bounding-box reject comes before the exact polygon test.
                    if (q.X + maxFoot < minX || q.X - maxFoot > maxX || q.Y + maxFoot < minY || q.Y - maxFoot > maxY) continue;
                    if (!PolysOverlap(pc.Outer, shapeCache[q])) continue;
                    if (hit == null) hit = new List<Pit>();
                    hit.Add(q);
                }
                // Pieces no pit touches are kept as the same object.
                if (hit == null) { newPieces.Add(pc); continue; }
                try
                {
                    var holes = new PathsD();
                    foreach (Pit q in hit) holes.Add(ToPath(shapeCache[q]));
                    // the piece's own aperture made into a hole too
                    Piece backdrop = pc;
                    // A piece's single Hole is copied into a Holes list so its opening carries
                    // through the clip.
                    if (pc.Hole != null)
                        backdrop = new Piece { Outer = pc.Outer, Holes = new List<List<Pt2>> { pc.Hole }, F = pc.F, Depth = pc.Depth, W0 = pc.W0, Mat = pc.Mat, Tag = pc.Tag };
                    foreach (var sp2 in ClipPlate(backdrop, holes, ClipType.Difference))
                    {
                        // Fragments with fewer than 3 points, an area under 0.003 or a
                        // self-crossing outline are dropped. The crossing check runs only up to
                        // 400 points, because it is quadratic.
                        if (sp2.Outer == null || sp2.Outer.Count < 3 || Math.Abs(SignedArea(sp2.Outer)) < 0.003) continue;
                        if (sp2.Outer.Count <= 400 && CrossesItself(sp2.Outer)) continue;
                        if (sp2.Holes != null && sp2.Holes.Count == 0) sp2.Holes = null;
                        // An empty Holes becomes null. When the source had a Hole and exactly one
                        // hole remains, it moves back into Hole.
                        if (sp2.Holes != null && sp2.Holes.Count == 1 && pc.Hole != null) { sp2.Hole = sp2.Holes[0]; sp2.Holes = null; }
                        newPieces.Add(sp2);
                    }
                }
                catch { }
            }
            lay.Pieces = newPieces;
            // This reduces to TreeKerbHeight floored at zero, and kh1 to the larger of the two
            // heights (at least kh0). For 0.3 and 0.1, both are 0.3.
            double kh0 = Math.Max(0, Math.Min(p.TreeKerbHeight, Math.Max(p.TreeKerbHeight, p.TreeKerbHeightMax)));
            double kh1 = Math.Max(kh0, Math.Max(p.TreeKerbHeight, p.TreeKerbHeightMax));
            // Kerbs, seats and soil stand on a base 1.6 times the layout thickness.
            double baseZ = lay.Thickness * 1.6;
            foreach (Pit q in pits)
            {
                double h = kh0 + (kh1 - kh0) * Clamp(q.F, 0, 1);
                bool hasSoil = h > 0.005;
                double topZ = baseZ + h;
                var inner = PitShape(shape, q, q.Rx, q.Ry);
                double lastW = 0;
                // Tier 0 fills from the pit outline to the kerb at the top height. Each later tier
                // is a ring one step wider and lower. For 3 tiers and h=0.6 the tops sit at
                // base+0.6, base+0.4 and base+0.2.
                for (int t = 0; t < tiers; t++)
                {
                    double wOuter = t == 0 ? 0 : kerb + (t - 1) * step; // outer width (0 = solid for the innermost)
                    double wInner = kerb + t * step;  // inner width (the aperture for the outermost slab)
                    // Without soil height, outer tiers step down from a nominal 0.15.
                    double d = t == 0 ? topZ : baseZ + (hasSoil ? h : 0.15) * (1 - (double)t / tiers);
                    var outerLine = PitShape(shape, q, q.Rx + wInner, q.Ry + wInner);
                    var innerLine = t == 0 ? inner : PitShape(shape, q, q.Rx + wOuter, q.Ry + wOuter);
                    lay.Pieces.Add(new Piece { Outer = Orient(outerLine, true), Hole = Orient(innerLine, false),
                        F = 1, Depth = Math.Max(baseZ, d), Tag = -1 });
                    lastW = wInner;
                }
                // Seat ring sits just outside the last tier, 0.2–1.2 above the base.
                if (seat > 0)
                {
                    var outerLine = PitShape(shape, q, q.Rx + lastW + seat, q.Ry + lastW + seat);
                    var innerLine = PitShape(shape, q, q.Rx + lastW, q.Ry + lastW);
                    lay.Pieces.Add(new Piece { Outer = Orient(outerLine, true), Hole = Orient(innerLine, false),
                        F = 1, Depth = baseZ + Clamp(p.TreeSeatHeight, 0.2, 1.2), Tag = -4 });
                }
                // Soil sits TreeSoilDrop below the kerb top, or at 0.6 of the thickness when there
                // is no kerb height. It is never lower than 0.004.
                double soilZ = hasSoil ? Math.Max(0.004, topZ - Math.Max(0, p.TreeSoilDrop)) : Math.Max(0.004, lay.Thickness * 0.6);
                // Soil outline is shrunk 0.005 inside the pit, with a radius of at least 0.05, and
                // has no hole.
                lay.Pieces.Add(new Piece { Outer = Orient(PitShape(shape, q, Math.Max(0.05, q.Rx - 0.005), Math.Max(0.05, q.Ry - 0.005)), true),
                    F = 1, Mat = 2, Depth = soilZ, Tag = -2 });
            }
        }


        // ---- user-drawn picture tiling ("Просчитать") --------------------
        public static PictureTile PictureTileOf(string data, bool swap)
        {
            // Empty data gives null without touching the cache.
            if (string.IsNullOrEmpty(data)) return null;
            // Single-entry cache key built from the swap flag, the data length and the string
            // hash.
            string key = (swap ? "1" : "0") + data.Length + ":" + data.GetHashCode();
            lock (tileLock)
            {
                // Only a non-null result is reused, so failed data is decoded again on each call.
                if (key == tileKey && tileLast != null) return tileLast;
                PictureTile pt = null;
                // Any decode or read failure becomes null, which is stored and returned.
                try { pt = ReadPicturePattern(ImagePattern.Decode(data), swap); }
                catch { pt = null; }
                tileKey = key; tileLast = pt;
                return pt;
            }
        }
    }
}
