/*
 * Builds roof and canopy forms as thick sheet meshes, extruded prisms, tubes and edge polylines
 * added to an OrganicResult, and moves boards and tubes out of a covering. Each form method
 * (Hypar, Sails, Waffle, Ribs, Folded, Wing) defines surface functions in closures and passes them
 * to Sheet, which samples them into a closed solid, or builds profiles that go into MainPrisms.
 * SheetEdge samples the same closures, so the outline polylines lie on the sheets' top surfaces.
 * ClearCovering works on whatever beams and tubes are already in the result, tested against a
 * CoverField built from that same result, and shifts, trims or removes them in place.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static partial class OrganicModel
    {
        /// <summary>
        /// Cr is the right-handed cross product and Dt the dot product; ClearCovering uses them to
        /// build each board's orthonormal frame.
        /// </summary>
        private static P3 Cr(P3 a, P3 b) { return new P3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        private static double Dt(P3 a, P3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        // Keeps boards and tubes out of the covering: boards are shifted clear vertically or sideways,
        // tubes are shifted or trimmed at the covering, and whatever cannot be cleared is dropped.
        private static void ClearCovering(OrganicResult r)
        {
            // The field is built from the result as it stands; with no covering, the method
            // returns and leaves every beam and tube untouched.
            var f = new CoverField(r);
            if (f.Empty) { return; }
            for (int b = 0; b < r.Beams.Count; b++)
            {
                var a = r.Beams[b];
                if (a.Slot != 2) { continue; }   // boards only: edge posts are not covered
                // Zero-length beams are skipped and kept unchanged.
                var d = a.B - a.A; double len = d.Len; if (len < 1e-6) { continue; }
                d *= 1.0 / len;
                // Removes the part of Up along the beam axis, so up is perpendicular to d; if Up
                // is parallel to the axis, world Z is used, or world X when the beam is steeper
                // than |d.Z| = 0.9.
                var up = a.Up - d * Dt(a.Up, d);
                if (up.Len < 1e-6) { up = (Math.Abs(d.Z) < 0.9) ? new P3(0, 0, 1) : new P3(1, 0, 0); }
                up *= 1.0 / up.Len;
                // d and up are unit and orthogonal, so perp is a unit vector across the board's
                // width.
                var perp = Cr(d, up);
                const double ep = 0.5;
                var pts = new List<P3>();
                // Samples 9 stations along the beam, 7 width fractions and 5 depth fractions: 315
                // points on and inside the board section, with ±0.5 reaching the faces.
                for (int s = 0; s <= 8; s++)
                {
                    var c = a.A + (a.B - a.A) * (s / 8.0);
                    foreach (var fu in new[] { -ep, -0.45, -0.25, 0, 0.25, 0.45, ep })
                    {
                        foreach (var fv in new[] { -ep, -0.45, 0.0, 0.45, ep })
                        {
                            pts.Add(c + perp * (a.W * fu) + up * (a.D * fv));
                        }
                    }
                }
                // clears(dz) tests every sample shifted vertically by dz against the covering plus
                // ClearGap.
                Func<double, bool> clears = dz =>
                {
                    foreach (var sp in pts) { if (f.Inside(new P3(sp.X, sp.Y, sp.Z + dz), ClearGap)) { return false; } }
                    return true;
                };
                if (!clears(0))
                {
                    double best = double.NaN;
                    // Tries steps of 0.005 out to 1.5. At each step the downward shift is tried
                    // first, so it wins when both work. Upward shifts are only tried up to 0.3 (60
                    // steps), and only while the A end stays above zero.
                    for (int it = 1; it <= 300 && double.IsNaN(best); it++)
                    {
                        double dz = it * 0.005;
                        if (clears(-dz)) { best = -dz; }                        // shift under the fabric
                        else if (it <= 60 && clears(dz) && a.A.Z + dz > 0) { best = dz; } // over it
                    }
                    // When no vertical shift was found, this zero delta is replaced below by a
                    // sideways jog or the beam is removed.
                    var delta = new P3(0, 0, double.IsNaN(best) ? 0 : best);
                    if (double.IsNaN(best))
                    {
                        // no purely vertical exit: jog horizontally (toward the centre) to a clear spot
                        var mid = (a.A + a.B) * 0.5;
                        // The jog goes toward the plan origin. A beam whose midpoint is at the
                        // origin has no direction, so it is removed.
                        var dirp = new P3(-mid.X, -mid.Y, 0);
                        bool okd = false;
                        if (dirp.Len > 1e-6)
                        {
                            dirp *= 1.0 / dirp.Len;
                            Func<P3, bool> clr = d2 =>
                            {
                                foreach (var sp in pts) { if (f.Inside(sp + d2, ClearGap)) { return false; } }
                                return true;
                            };
                            // Jogs grow by 0.01 up to 1.2. At each size the shift is tried with no
                            // drop first, then with drops of 0.10 and 0.20.
                            for (int k = 1; k <= 120 && !okd; k++)
                            {
                                foreach (var zb in new[] { 0.0, -0.10, -0.20 })
                                {
                                    var cand = dirp * (k * 0.01) + new P3(0, 0, zb);
                                    if (clr(cand)) { delta = cand; okd = true; break; }
                                }
                            }
                        }
                        // The b-- makes the loop revisit this index, which now holds the next
                        // beam.
                        if (!okd) { r.Beams.RemoveAt(b); b--; continue; }   // nowhere clear: drop the beam
                    }
                    // Only the endpoints move; Up, W, D and Slot carry over, so the board keeps
                    // its section and orientation.
                    r.Beams[b] = new Beam3(a.A + delta, a.B + delta, a.Up, a.W, a.D, a.Slot);
                }
            }
            for (int t = 0; t < r.Tubes.Count; t++)
            {
                var tube = r.Tubes[t];
                var d = tube.B - tube.A; double len = d.Len; if (len < 1e-6) { continue; }
                // The larger end radius is used, so a tapered tube is tested by its thickest end.
                double rad = Math.Max(tube.R0, tube.R1);
                // halo-aware sampling: a sample counts as covered within a 0.2R radial halo, and thicker
                // tubes also test four points on their radius
                var covSamples = new bool[65]; bool any = false;
                for (int s = 0; s <= 64; s++)
                {
                    // Samples 65 points at 1/64 steps along the axis. The four radial probes are
                    // offsets in ±X and ±Y, not perpendicular to the tube.
                    var c = tube.A + d * (s / 64.0); bool cv = f.Inside(c, ClearGap + rad * 0.2);
                    if (!cv && rad > 0.02)
                    {
                        foreach (var rv in new[] { new P3(rad, 0, 0), new P3(-rad, 0, 0), new P3(0, rad, 0), new P3(0, -rad, 0) })
                            if (f.Inside(c + rv, ClearGap)) { cv = true; break; }
                    }
                    covSamples[s] = cv; any |= cv;
                }
                // Tubes with no covered sample are left as they are.
                if (!any) { continue; }
                if (covSamples[0] && covSamples[64])
                {
                    // through-spanning tube: shift it clear as a whole (down, sideways or both),
                    // dropping it if no exit exists — never leaving it piercing the covering.
                    Func<P3, bool> clr = o =>
                    {
                        // The whole-shift test uses 17 axis points with the full radius added to
                        // the gap, which is stricter than the 0.2R halo used for sampling.
                        for (int p = 0; p <= 16; p++)
                        { var c = tube.A + d * (p / 16.0) + o; if (f.Inside(c, ClearGap + rad)) { return false; } }
                        return true;
                    };
                    var midT = (tube.A + tube.B) * 0.5;
                    // Sideways moves head toward the plan origin; when the midpoint is at the
                    // origin, the sideways candidate is a zero offset.
                    var dirT = new P3(-midT.X, -midT.Y, 0); dirT = dirT.Len > 1e-6 ? dirT * (1.0 / dirT.Len) : new P3(0, 0, 0);
                    var bestT = new P3(0, 0, 0); bool okT = false;
                    for (int k = 1; k <= 120 && !okT; k++)
                    {
                        // For each size k × 0.01 (up to 1.2), tries straight down, then sideways,
                        // then both. The first clear candidate is kept.
                        foreach (var cand in new[] { new P3(0, 0, -k * 0.01), dirT * (k * 0.01), dirT * (k * 0.01) + new P3(0, 0, -k * 0.01) })
                        {
                            if (clr(cand)) { bestT = cand; okT = true; break; }
                        }
                    }
                    // The radii are kept and only the endpoints move.
                    if (okT) { r.Tubes[t] = new Tube3(tube.A + bestT, tube.B + bestT, tube.R0, tube.R1); }
                    else { r.Tubes.RemoveAt(t); t--; }
                    continue;
                }
                if (!covSamples[0])
                {
                    // Stops at the last uncovered sample before the first covered one. A tube
                    // covered only in the middle also lands here and keeps just its part up to
                    // that point.
                    int firstClear = 0; while (firstClear < 64 && !covSamples[firstClear + 1]) { firstClear++; }
                    double cutF = Refine(f, tube.A, d, firstClear, rad, fromEnd: false);
                    // Remainders shorter than 0.05 are removed. The new end radius is
                    // interpolated, so with R0 0.1, R1 0.2 and cutF 0.5 it becomes 0.15.
                    if (cutF * len < 0.05) { r.Tubes.RemoveAt(t); t--; continue; }
                    r.Tubes[t] = new Tube3(tube.A, tube.A + d * cutF, tube.R0, tube.R0 + (tube.R1 - tube.R0) * cutF);
                }
                else
                {
                    // Here the start is covered and the end is clear. The scan stops at the first
                    // clear sample after the last covered one, and the kept part runs from the cut
                    // to B.
                    int lastClear = 64; while (lastClear > 0 && !covSamples[lastClear - 1]) { lastClear--; }
                    double cutF = Refine(f, tube.A, d, lastClear, rad, fromEnd: true);
                    // As at the start, a remainder under 0.05 is removed, and the new start radius
                    // is interpolated at cutF.
                    if ((1 - cutF) * len < 0.05) { r.Tubes.RemoveAt(t); t--; continue; }
                    r.Tubes[t] = new Tube3(tube.A + d * cutF, tube.B, tube.R0 + (tube.R1 - tube.R0) * cutF, tube.R1);
                }
            }
        }

        // Binary-search the fraction at which a blocked end (or a radial halo past it) leaves the keepout.
        private static double Refine(CoverField f, P3 a, P3 d, int s, double rad, bool fromEnd)
        {
            // Brackets one 1/64 interval with a clear sample on one side and a covered one on the
            // other. 24 halvings shrink the interval to about 1/64 × 2⁻²⁴ of the length.
            double lo = fromEnd ? (s - 1) / 64.0 : s / 64.0, hi = fromEnd ? s / 64.0 : (s + 1) / 64.0;
            for (int iter = 0; iter < 24; iter++)
            {
                double m = (lo + hi) / 2;
                var c = a + d * m;
                // Uses the same coverage test as the sampling in ClearCovering, so the refined cut
                // agrees with how the samples were classified.
                bool cov = f.Inside(c, ClearGap + rad * 0.2);
                if (!cov && rad > 0.02)
                {
                    foreach (var rv in new[] { new P3(rad, 0, 0), new P3(-rad, 0, 0), new P3(0, rad, 0), new P3(0, -rad, 0) })
                        if (f.Inside(c + rv, ClearGap)) { cov = true; break; }
                }
                if (fromEnd) { if (cov) { lo = m; } else { hi = m; } }
                else { if (cov) { hi = m; } else { lo = m; } }
            }
            // Returns the bracket end on the clear side: lo when keeping the start, hi when
            // keeping the end.
            return fromEnd ? hi : lo;
        }

        // Parametric sheet with solid thickness: a top surface P(u,v), a bottom surface offset down by
        // the sampled thickness T(u,v), plus the boundary walls — a closed solid.
        private static Mesh3 Sheet(Func<double, double, P3> P, int nu, int nv, Func<double, double, double> T, bool periodicU = false, bool normalOffset = false)
        {
            // normalOffset: offset along the unit surface normal instead of straight down
            // (honest thickness for steep surfaces).
            var m = new Mesh3();
            // Counts are scaled by Res with minimums of 8 (periodic) or 2. For example, nu 16 with
            // Res 0.5 gives 8.
            nu = Math.Max(periodicU ? 8 : 2, (int)Math.Round(nu * Res)); nv = Math.Max(2, (int)Math.Round(nv * Res));
            // In periodic mode the last column wraps to column 0, so u = 1 is not sampled a second
            // time.
            int cols = periodicU ? nu : nu + 1;
            var top = new int[cols, nv + 1]; var bot = new int[cols, nv + 1];
            for (int i = 0; i < cols; i++)
            {
                for (int j = 0; j <= nv; j++)
                {
                    double u = (double)i / nu, v = (double)j / nv;
                    // Thickness is clamped to at least 0.01, so top and bottom vertices never
                    // coincide.
                    var p = P(u, v); var th = Math.Max(0.01, T(u, v));
                    P3 off;
                    if (normalOffset)
                    {
                        // Central differences with the parameter clamped to [0,1] become one-sided
                        // at the borders, including at the periodic seam.
                        const double du = 0.001; // normal from the surface tangents
                        var ut = P(Math.Min(1, u + du), v) - P(Math.Max(0, u - du), v);
                        var vt = P(u, Math.Min(1, v + du)) - P(u, Math.Max(0, v - du));
                        var n = Cross(ut, vt);
                        n = n.Len > 1e-12 ? n.Unit : new P3(0, 0, 1);
                        // Flips the normal to point upward, so subtracting it always puts the
                        // bottom surface below the top.
                        if (n.Z < 0) { n *= -1; }
                        off = n * th;
                    }
                    else { off = new P3(0, 0, th); }
                    // Each grid point adds a top vertex and a bottom vertex; the two index grids
                    // share the same (i, j) layout.
                    top[i, j] = m.Add(p); bot[i, j] = m.Add(new P3(p.X - off.X, p.Y - off.Y, p.Z - off.Z));
                }
            }
            for (int i = 0; i < nu; i++)
            {
                int i2 = periodicU ? (i + 1) % nu : i + 1;
                for (int j = 0; j < nv; j++)
                {
                    // Top and bottom quads use opposite vertex order, and each column also gets
                    // walls along v = 0 and v = nv.
                    m.Quad(top[i, j], top[i2, j], top[i2, j + 1], top[i, j + 1]);
                    m.Quad(bot[i, j], bot[i, j + 1], bot[i2, j + 1], bot[i2, j]);
                }
                m.Quad(bot[i, 0], bot[i2, 0], top[i2, 0], top[i, 0]);
                m.Quad(bot[i2, nv], bot[i, nv], top[i, nv], top[i2, nv]);
            }
            // An open sheet also needs walls at u = 0 and u = nu to close the solid; a periodic
            // sheet has no seam to close.
            if (!periodicU)
            {
                for (int j = 0; j < nv; j++)
                {
                    m.Quad(bot[0, j + 1], bot[0, j], top[0, j], top[0, j + 1]);
                    m.Quad(bot[nu, j], bot[nu, j + 1], top[nu, j + 1], top[nu, j]);
                }
            }
            FixOrientation(m);
            return m;
        }

        /// <summary>
        /// Returns n + 1 points along one border. alongU varies u with v fixed at at. Unlike Sheet,
        /// n is not scaled by Res.
        /// </summary>
        private static List<P3> SheetEdge(Func<double, double, P3> P, int n, bool alongU, double at)
        {
            var l = new List<P3>();
            for (int i = 0; i <= n; i++) { l.Add(alongU ? P((double)i / n, at) : P(at, (double)i / n)); }
            return l;
        }

        /// <summary>
        /// Best-candidate sampling: each new point is the one of 50 random candidates, within ±fill
        /// of the half footprint, that lies farthest from the points already placed. The first
        /// point instead scores 10 minus its distance from the origin, which favours the centre.
        /// The results depend only on rnd's sequence.
        /// </summary>
        private static List<Pt2> Spread(int n, double W, double D, Random rnd, double fill)
        {
            var pts = new List<Pt2>();
            for (int q = 0; q < n; q++)
            {
                Pt2 best = new Pt2(0, 0); double bestScore = -1;
                for (int c = 0; c < 50; c++)
                {
                    var cand = new Pt2((rnd.NextDouble() * 2 - 1) * W / 2 * fill, (rnd.NextDouble() * 2 - 1) * D / 2 * fill);
                    double minD = double.MaxValue;
                    foreach (var pt in pts) { minD = Math.Min(minD, Math.Sqrt((cand.X - pt.X) * (cand.X - pt.X) + (cand.Y - pt.Y) * (cand.Y - pt.Y))); }
                    if (pts.Count == 0) { minD = 10 - Math.Sqrt(cand.X * cand.X + cand.Y * cand.Y); }
                    if (minD > bestScore) { bestScore = minD; best = cand; }
                }
                pts.Add(best);
            }
            return pts;
        }

        /// <summary>
        /// Triangle wave with period 1 and range [0,1]: 0 at integers, 1 at half-integers. For
        /// example, t 0.25 gives 0.5.
        /// </summary>
        private static double Tri(double t) { return 2.0 * Math.Abs(t - Math.Floor(t + 0.5)); }

        // ---------------------------------------------------------------- hypar

        // Each unit is a square funnel sheet with solid plate thickness on one column: low at the
        // centre, rising to the unit's height at the edges.
        private static void Hypar(OrganicParameters p, OrganicResult r)
        {
            int cols = Math.Max(1, p.Columns);
            // Makes the grid aspect follow the footprint. With 6 columns, W 20 and D 10: sqrt(12)
            // ≈ 3.46 rounds to 3 per row, and rows = 2. The last row can be partial.
            int colsAlong = Math.Max(1, (int)Math.Round(Math.Sqrt(cols * p.Width / Math.Max(1, p.Depth))));
            int rows = Math.Max(1, (int)Math.Ceiling((double)cols / colsAlong));
            double size = Math.Max(2, p.Size), th = Math.Max(0.04, p.Thickness);
            int made = 0;
            for (int iz = 0; iz < rows; iz++)
            {
                for (int ix = 0; ix < colsAlong && made < cols; ix++, made++)
                {
                    double cx = (ix - (colsAlong - 1) / 2.0) * size, cy = (iz - (rows - 1) / 2.0) * size;
                    // Units with odd ix + iz are raised by Waves, which gives a checkerboard of
                    // heights.
                    double H = p.Height + (((ix + iz) % 2 == 1) ? p.Waves : 0.0);
                    // The low point sits the funnel depth (at least 0.3) below H, but never under
                    // 1.5.
                    double zLow = Math.Max(1.5, H - Math.Max(0.3, p.Funnel));
                    double halfX = size / 2 * 0.996; // a hair under half so adjacent units don't overlap
                    Func<double, double, P3> f = (u, v) =>
                    {
                        double tx = 2 * u - 1, ty = 2 * v - 1;
                        double ax = Math.Abs(tx), ay = Math.Abs(ty);
                        // ax + ay − ax·ay equals 1 − (1−ax)(1−ay): 0 at the centre and 1 along the
                        // whole border. For example, ax 0.5 and ay 0 give half height.
                        return new P3(cx + tx * halfX, cy + ty * halfX, zLow + (H - zLow) * (ax + ay - ax * ay));
                    };
                    r.Main.Add(Sheet(f, 16, 16, (u, v) => th));
                    // The column stops half a thickness below the low point, and its radius grows
                    // from ColumnRadius at the foot to 1.7 times at the head.
                    r.Tubes.Add(new Tube3(new P3(cx, cy, 0), new P3(cx, cy, zLow - th * 0.5), p.ColumnRadius, p.ColumnRadius * 1.7));
                    r.Lines.Add(SheetEdge(f, 16, true, 0)); r.Lines.Add(SheetEdge(f, 16, true, 1));
                    r.Lines.Add(SheetEdge(f, 16, false, 0)); r.Lines.Add(SheetEdge(f, 16, false, 1));
                }
            }
        }

        // ---------------------------------------------------------------- sails

        // Each unit is a separate four-cornered membrane lobe with a doubly curved sag. Raised corners
        // are held by raked masts with thin cables, low corners by short posts. Round outlines arrange
        // the lobes radially around a central column; other outlines chain them along X.
        private static void Sails(OrganicParameters p, OrganicResult r)
        {
            // Uses at least 3 units. Every outline except Rectangle and WaveBand takes the radial
            // layout.
            int n = Math.Max(3, p.Columns); double H = p.Height;
            const double sag = 0.14;
            var lobes = new List<P3[]>();
            bool round = p.Outline != CanopyOutline.Rectangle && p.Outline != CanopyOutline.WaveBand;
            if (round)
            {
                // Radial sectors from an inner hole to the footprint rim, one lobe per sector: the inner
                // corner sits at half height, the side corners at full height, the rim corner low.
                double r1 = Math.Min(p.Width, p.Depth) / 2;
                double r0 = Math.Max(1.2, r1 * 0.18);                 // inner hole
                double rm = (r0 + r1) * 0.62;                          // radius of the side corners
                double half = Math.PI / n * 0.97;                      // covering sector per unit
                for (int i = 0; i < n; i++)
                {
                    // a is the sector's centre angle. The side corners sit at a ± half, so with
                    // half at 0.97 × π/n, neighbouring lobes' side corners come close but do not
                    // coincide.
                    double a = 2 * Math.PI * i / n;
                    var c0 = new P3(r0 * Math.Cos(a), r0 * Math.Sin(a), H * 0.5);
                    var c1 = new P3(rm * Math.Cos(a - half), rm * Math.Sin(a - half), H);
                    var c2 = new P3(r1 * Math.Cos(a), r1 * Math.Sin(a), H * 0.42);
                    var c3 = new P3(rm * Math.Cos(a + half), rm * Math.Sin(a + half), H);
                    lobes.Add(new[] { c0, c1, c2, c3 });
                }
                // The central column rises 1.2 above the inner corners at half height.
                r.Tubes.Add(new Tube3(new P3(0, 0, 0), new P3(0, 0, H * 0.5 + 1.2), p.ColumnRadius * 1.3, p.ColumnRadius)); // central column
            }
            else
            {
                // Lobes chained along X; corner heights alternate per unit so neighbours read apart.
                double slatW = Math.Max(3, p.Size), x0 = -n * slatW / 2, y2 = p.Depth / 2;
                for (int i = 0; i < n; i++)
                {
                    // xb reaches 2% past the next lobe's start, so chained lobes overlap slightly.
                    double xa = x0 + i * slatW, xb = xa + slatW * 1.02;
                    bool lo = (i % 2 == 0);
                    lobes.Add(new[] { new P3(xa, -y2, lo ? H * 0.45 : H), new P3(xb, -y2, lo ? H : H * 0.45),
                                      new P3(xb, y2, lo ? H * 0.45 : H), new P3(xa, y2, lo ? H : H * 0.45) });
                }
            }
            var peaks = new HashSet<string>();
            foreach (var L in lobes)
            {
                var a = L[0]; var b = L[1]; var c = L[2]; var d = L[3];
                var ctr = (a + b + c + d) * 0.25;
                Func<double, double, P3> f = (s, t) =>
                {
                    // Bilinear patch: s runs from a to b (and d to c), and t runs from the a–b
                    // edge to the d–c edge.
                    var basePt = (a * (1 - s) + b * s) * (1 - t) + (d * (1 - s) + c * s) * t;
                    // The sag is 0 at the corners and at the patch centre, and peaks at the edge
                    // midpoints. For example, s 0.5 and t 0 give w = 0.14, which pulls the edge
                    // 14% of the way toward the centre in plan.
                    double w = sag * Math.Max(Math.Sin(Math.PI * s) * Math.Pow(Math.Abs(2 * t - 1), 4),
                                              Math.Sin(Math.PI * t) * Math.Pow(Math.Abs(2 * s - 1), 4));
                    // sag inward toward the lobe centre
                    var toward = new P3(ctr.X - basePt.X, ctr.Y - basePt.Y, 0);
                    return basePt + toward * w;
                };
                // Thickness is 0.2 × Thickness but at least 0.03, offset along the normal because
                // the lobes are steep.
                r.Main.Add(Sheet(f, 18, 18, (u, v) => Math.Max(0.03, p.Thickness * 0.2), normalOffset: true)); // thin membrane
                r.Lines.Add(SheetEdge(f, 18, true, 0)); r.Lines.Add(SheetEdge(f, 18, true, 1));
                r.Lines.Add(SheetEdge(f, 18, false, 0)); r.Lines.Add(SheetEdge(f, 18, false, 1));
                foreach (var peak in L)
                {
                    // The key rounds X and Y to 0.1 and ignores Z, so corners close in plan share
                    // one rig.
                    string key = Math.Round(peak.X, 1) + "," + Math.Round(peak.Y, 1);
                    if (!peaks.Add(key)) { continue; } // a corner shared by adjacent lobes gets one rig
                    // sout is the unit direction in plan from the lobe centre out through the
                    // corner.
                    var sout = new P3(peak.X - ctr.X, peak.Y - ctr.Y, 0).Unit;
                    if (round && Math.Sqrt(peak.X * peak.X + peak.Y * peak.Y) < Math.Min(p.Width, p.Depth) * 0.12)
                    {
                        continue; // no rig at the corners next to the central column
                    }
                    // A corner counts as raised above 0.8H: the side corners in the radial layout,
                    // and the H corners in the chained one.
                    if (peak.Z > H * 0.8)
                    {
                        // raised corner: a raked mast rises outside it, with a cable to the corner and a
                        // back-stay to the ground
                        var top = new P3(peak.X + sout.X * 1.2, peak.Y + sout.Y * 1.2, 0);   // mast foot, on the ground
                        // The mast foot (named top) sits 1.2 outward on the ground and the head
                        // 0.5 outward and 1.4 above the corner, so the mast leans back over the
                        // corner. The back-stay lands 3.5 beyond the foot.
                        var mast = new P3(peak.X + sout.X * 0.5, peak.Y + sout.Y * 0.5, peak.Z + 1.4);
                        r.Tubes.Add(new Tube3(top, mast, p.ColumnRadius * 0.9, p.ColumnRadius * 0.6));
                        r.Tubes.Add(new Tube3(mast, peak, 0.025, 0.025));
                        r.Tubes.Add(new Tube3(mast, new P3(top.X + sout.X * 3.5, top.Y + sout.Y * 3.5, 0), 0.025, 0.025));
                    }
                    else
                    {
                        // low peak: slight mast stub to the floor
                        var foot = new P3(peak.X + sout.X * 0.6, peak.Y + sout.Y * 0.6, 0);
                        r.Tubes.Add(new Tube3(foot, peak, p.ColumnRadius * 0.6, p.ColumnRadius * 0.5));
                    }
                }
            }
        }

        // ---------------------------------------------------------------- waffle

        // A coffered roof: two families of crossing ribs between a wavy top surface and a soffit that
        // dips to the ground around randomly spread column points.
        private static void Waffle(OrganicParameters p, OrganicResult r)
        {
            // The random generator is seeded with p.Seed, so the same seed gives the same column
            // points.
            var rnd = new Random(p.Seed);
            var ctx = new CanopyCtx { P = p, Rf = Math.Max(2, p.BranchSpread) };
            ctx.Cols = Spread(Math.Max(1, p.Columns), p.Width, p.Depth, rnd, 0.6); // column points within the inner 60% of the footprint
            // r2 and rf are the inner and outer radii of each column's soffit dip; rf is at least
            // 1.5 beyond r2.
            double r2 = Math.Max(0.6, p.ColumnRadius * 3.0);
            double rf = Math.Max(r2 + 1.5, p.BranchSpread);
            // The wave periods along X and Y are at least 6, so the top surface stays gentle on
            // small footprints.
            Func<double, double, double> top = (x, y) => p.Height + p.Waves * Math.Sin(x * 2 * Math.PI / Math.Max(6, p.Width * 0.6) + 0.7) * Math.Cos(y * 2 * Math.PI / Math.Max(6, p.Depth * 0.8));
            Func<double, double, double> bot = (x, y) =>
            {
                double hh = top(x, y) - Math.Max(0.4, p.Funnel);
                double m = hh;
                // Takes the minimum over all columns, so where dips overlap the lower soffit wins.
                foreach (var c in ctx.Cols) { double d0 = Math.Sqrt((x - c.X) * (x - c.X) + (y - c.Y) * (y - c.Y)); m = Math.Min(m, hh * Math.Pow(Smooth((d0 - r2) / (rf - r2)), 0.6)); }
                return m;
            };
            double sp = Math.Max(0.5, p.Spacing), th = Math.Max(0.05, p.Thickness);
            var axes = new[] { true, false };
            foreach (bool alongX in axes)
            {
                double span = alongX ? p.Width : p.Depth, other = alongX ? p.Depth : p.Width;
                // Rib spacing is at least span/300, which keeps each direction to about 300 ribs.
                double rib = Math.Max(sp, span / 300.0);
                int count = (int)Math.Floor(span / rib);
                for (int ri = 0; ri <= count; ri++)
                {
                    // Centres the ribs, leaving half the leftover at each end. For example, span
                    // 10 and rib 3 give count 3 and ribs at −4.5, −1.5, 1.5 and 4.5.
                    double a = -span / 2 + (span - count * rib) / 2 + ri * rib;
                    // The sample step is at most 0.3 and at most rib/3, but at least other/400.
                    double step = Math.Max(Math.Min(0.3, rib / 3), other / 400.0);
                    var run = new List<double>();
                    for (double s = -other / 2; s <= other / 2 + 1e-9; s += step)
                    {
                        double X_ = alongX ? a : s, Y_ = alongX ? s : a;
                        // A sample is used when it is inside the footprint and the roof there is
                        // deeper than 0.08. Consecutive used samples form a run.
                        bool wide = ctx.Inside(X_, Y_) && (top(X_, Y_) - bot(X_, Y_) > 0.08);
                        if (wide) { run.Add(s); }
                        // A run is flushed at the first unused sample or at the last sample. Runs
                        // of fewer than 3 samples are discarded.
                        if (!wide || s + step > other / 2 + 1e-9)
                        {
                            if (run.Count > 0) { if (run.Count >= 3) { AddSlat(r, run, a, alongX, top, bot, th); } run = new List<double>(); }
                        }
                    }
                }
            }
        }

        // One coffer rib as a solid slat between the local roof (top) and soffit (bottom) surfaces.
        private static void AddSlat(OrganicResult r, List<double> run, double a, bool alongX, Func<double, double, double> top, Func<double, double, double> bot, double th)
        {
            // P maps (s, z) into the rib's plane, x = a or y = a.
            Func<double, double, P3> P = (s, z) => alongX ? new P3(a, s, z) : new P3(s, a, z);
            var upper = new List<P3>();
            foreach (var s in run) { upper.Add(P(s, alongX ? top(a, s) : top(s, a))); }
            // Top points go forward and soffit points backward, which closes the rib outline into
            // one polygon.
            for (int i = run.Count - 1; i >= 0; i--) { var s = run[i]; upper.Add(P(s, alongX ? bot(a, s) : bot(s, a))); }
            var off = alongX ? new P3(th / 2, 0, 0) : new P3(0, th / 2, 0);
            var aS = new List<P3>(); var bS = new List<P3>();
            // Extrudes the outline by th, centred on the rib plane, as the prism's two faces A and
            // B.
            foreach (var pt in upper) { aS.Add(pt - off); bS.Add(pt + off); }
            r.MainPrisms.Add(new Prism3 { A = aS, B = bS });
            var rule = new List<P3>();
            // The first run.Count outline points are exactly the top edge.
            for (int i = 0; i < run.Count; i++) { rule.Add(upper[i]); }
            r.Lines.Add(rule); // the rib's top edge
        }

        // ---------------------------------------------------------------- ribs

        // Arched ribs across the depth, each a solid band under an arch whose height and span vary
        // along X, tied by thin purlins; optionally a glass skin rides just outside the arches.
        private static void Ribs(OrganicParameters p, OrganicResult r)
        {
            // Pitch is at least 0.4 and at least W/300.
            double pitch = Math.Max(Math.Max(0.4, p.Spacing), p.Width / 300.0);
            double W = p.Width, half = p.Depth / 2;
            double th = Math.Max(0.04, p.Thickness);
            // Band depth is clamped between 0.1 and 40% of the half-depth.
            double depth = Math.Max(0.1, Math.Min(p.Funnel, half * 0.4));
            int count = (int)Math.Floor(W / pitch);
            Func<double, double> Hx = x => Math.Max(2, p.Height + p.Waves * Math.Sin(2 * Math.PI * (x / W) * 1.2 + 0.4));
            Func<double, double> Ax = x => half * (1 + 0.12 * Math.Sin(2 * Math.PI * (x / W) * 0.8));
            // Half-ellipse in the plane at x: phi 0 is at y = −Ax on the ground, phi π/2 at the
            // crown (0, Hx), and phi π at y = +Ax.
            Func<double, double, P3> arch = (x, phi) => new P3(x, -Ax(x) * Math.Cos(phi), Hx(x) * Math.Sin(phi));
            for (int ri = 0; ri <= count; ri++)
            {
                double xr = -W / 2 + (W - count * pitch) / 2 + ri * pitch;
                var outer = new List<P3>(); var inner = new List<P3>();
                for (int k = 0; k <= 36; k++)
                {
                    double ang = Math.PI * k / 36;
                    var o = arch(xr, ang);
                    // The band is 1.6 times deeper at the springings (|cos| = 1) than at the
                    // crown.
                    double w = depth * (1 + 0.6 * Math.Abs(Math.Cos(ang))); // deeper at the springings
                    // (ny, nz) is proportional to the ellipse's outward normal; subtracting the
                    // unit normal times w offsets the inner edge inward. The inner Z is clamped at
                    // the ground.
                    double ny = -Math.Cos(ang), nz = Math.Sin(ang) * Ax(xr) / Hx(xr);
                    double nl = Math.Sqrt(ny * ny + nz * nz);
                    outer.Add(o);
                    inner.Add(new P3(xr, o.Y - ny / nl * w, Math.Max(0, o.Z - nz / nl * w)));
                }
                var profile = new List<P3>(outer);
                // Outer points forward and inner points reversed form a closed band outline, which
                // is then extruded by th along X.
                for (int k = 36; k >= 0; k--) { profile.Add(inner[k]); }
                var aS = new List<P3>(); var bS = new List<P3>();
                foreach (var pt in profile) { aS.Add(new P3(pt.X - th / 2, pt.Y, pt.Z)); bS.Add(new P3(pt.X + th / 2, pt.Y, pt.Z)); }
                r.MainPrisms.Add(new Prism3 { A = aS, B = bS });
                r.Lines.Add(outer);
            }
            // x2 and x3 are the first and last rib positions.
            double x2 = -W / 2 + (W - count * pitch) / 2;
            double x3 = x2 + count * pitch;
            // Five purlin levels at angles jπ/6, each with one tube per bay between neighbouring
            // ribs. With count 0 there are no purlins.
            for (int j = 1; j < 6; j++)
            {
                double ang = Math.PI * j / 6;
                for (int k = 0; k < count; k++)
                {
                    double xa = x2 + k * pitch, xb = xa + pitch;
                    r.Tubes.Add(new Tube3(arch(xa, ang), arch(xb, ang), 0.04, 0.04));
                }
            }
            if (p.Glass)
            {
                Func<double, double, P3> glass = (u, v) =>
                {
                    // v maps to angles 0.04π–0.96π, so the glass stops short of the ground at both
                    // sides; u spans from the first rib to the last.
                    double ang = Math.PI * (0.04 + 0.92 * v);
                    var c = arch(x2 + (x3 - x2) * u, ang);
                    var n = new P3(0, -Math.Cos(ang), Math.Sin(ang));
                    return c + n * 0.06;
                };
                r.Second.Add(Sheet(glass, Math.Max(4, count), 30, (u, v) => 0.02, normalOffset: true));
            }
        }

        // ---------------------------------------------------------------- folded

        // A folded plate: a zig-zag roof whose folds shift across the depth, carried by V-pairs of
        // columns on two lines.
        private static void Folded(OrganicParameters p, OrganicResult r)
        {
            double W = p.Width, D = p.Depth;
            double per = Math.Max(1.5, p.Size), amp = Math.Max(0.3, p.Funnel);
            double H = p.Height, T = Math.Max(0.05, p.Thickness);
            // Shifting the x-wave by half a y-triangle-wave makes the fold lines zig-zag across
            // the depth. The fold term spans ±amp/2, and the Waves term rises from −Waves at x =
            // −W/2 to +Waves at +W/2.
            Func<double, double, double> Z = (x, y) => H + amp * (Tri(x / per + 0.5 * Tri(y / (per * 0.9))) - 0.5) + p.Waves * Math.Sin(Math.PI * x / W);
            // Takes about 12 samples per fold period, clamped to 16–160 across and 12–120 deep,
            // before Sheet applies its Res scaling.
            int nu = Math.Max(16, Math.Min(160, (int)(W / per * 12)));
            int nv = Math.Max(12, Math.Min(120, (int)(D / per * 12)));
            Func<double, double, P3> f = (u, v) =>
            {
                double x = -W / 2 + W * u, y = -D / 2 + D * v;
                return new P3(x, y, Z(x, y));
            };
            r.Main.Add(Sheet(f, nu, nv, (u, v) => T));
            r.Lines.Add(SheetEdge(f, nu, true, 0)); r.Lines.Add(SheetEdge(f, nu, true, 1));
            // Each of the two lines gets Columns/2 feet (at least 1), so an odd count loses one.
            // For example, 7 gives 3 feet per line and 12 tubes.
            int perLine = Math.Max(1, p.Columns / 2);
            foreach (var yl in new[] { -D * 0.28, D * 0.28 })
            {
                for (int i = 0; i < perLine; i++)
                {
                    // Feet sit at the centres of perLine equal bays across the width.
                    double xc = -W / 2 + W * (i + 0.5) / perLine;
                    var foot = new P3(xc, yl, 0);
                    foreach (var dx in new[] { -per * 0.45, per * 0.45 })
                    {
                        double xt = xc + dx;
                        // Each foot sends two legs to ±0.45 × per along X, stopping 0.1 under the
                        // plate's underside.
                        r.Tubes.Add(new Tube3(foot, new P3(xt, yl, Z(xt, yl) - T - 0.1), p.ColumnRadius, p.ColumnRadius * 0.75));
                    }
                }
            }
        }

        // ---------------------------------------------------------------- wing

        // A cantilevered wing: thick at the root, thinning and narrowing toward the tip, carried by a
        // row of raked columns near the root.
        private static void Wing(OrganicParameters p, OrganicResult r)
        {
            double L = p.Width, D = p.Depth, H = p.Height, T = Math.Max(0.05, p.Thickness);
            // Half-width tapers with (1 − 0.88 s³). For example, D 10 gives about 3.71 at the root
            // and 0.26 at the tip.
            Func<double, double> half = s => D / 2 * (0.35 + 0.65 * Math.Sin(Math.PI * (0.2 + 0.8 * s))) * (1 - 0.88 * s * s * s) + 0.05;
            // The span runs from −0.15L to 0.85L. The centreline sweeps sideways by 0.22D·s² and
            // rises by 0.35 × Funnel × s², and the Waves term tilts the section across its width.
            Func<double, double, P3> f = (s, t) => new P3(-L * 0.15 + L * s,
                                                         (2 * t - 1) * half(s) + D * 0.22 * s * s,
                                                         H + p.Funnel * 0.35 * s * s + p.Waves * Math.Sin(Math.PI * s) * (2 * t - 1) * 0.5);
            // Thickness falls linearly from 3.2T at the root to 0.5T at the tip.
            r.Main.Add(Sheet(f, 40, 16, (s, t) => T * (3.2 * (1 - s) + 0.5 * s)));
            r.Lines.Add(SheetEdge(f, 40, true, 0)); r.Lines.Add(SheetEdge(f, 40, true, 1));
            int cols = Math.Max(1, p.Columns);
            for (int i = 0; i < cols; i++)
            {
                // Columns are spread over t 0.2–0.8; a single column sits at 0.5.
                double tc = cols == 1 ? 0.5 : 0.2 + 0.6 * i / (cols - 1);
                var head = f(0.14, tc);
                head = new P3(head.X, head.Y, head.Z - T * 3);
                // The column heads sit at s 0.14, 3T below the top surface. The feet are set back
                // 0.25H in −X, so each column rakes toward the tip.
                var foot = new P3(head.X - H * 0.25, head.Y, 0);
                r.Tubes.Add(new Tube3(foot, head, p.ColumnRadius * 1.1, p.ColumnRadius * 0.8));
            }
        }
    }
}
