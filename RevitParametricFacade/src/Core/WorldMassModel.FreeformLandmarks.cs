/*
 * Builds a set of freeform landmark masses into the mass held by the context. Every builder reads
 * its values through Opt and CountOpt and scales plan sizes by c.Sz and heights by c.Hz. It
 * appends revolved profiles to c.M.Revolves and lofted sections to c.M.Lofts, tagging each piece
 * with Stage and Mat integers, and sets StageNames last. Shared helpers build a hex frame from a
 * subdivided icosahedron, a frustum profile, a resampled half of a cut plan and a pebble-shaped
 * section ring. Quads then tessellates all lofts of a mass, followed by all revolves, into one
 * quad list.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static partial class WorldMassModel
    {
        #region EDEN

        /// <summary>EDEN-PELVATRA: a field of interlocking spherical-cap
        /// domes, an optional lower ring of second domes, and a raised hex
        /// frame on each dome.</summary>
        private static void Eden(Ctx c)
        {
            var p = c.P; var s = c.S;
            double S = c.Sz;
            double top = Opt(p, s, 0) * c.Hz;
            // Hex frame cell size.
            double hex = Opt(p, s, 1);
            // At least two domes are asked for, but only the first Math.Min(count, 6) rows of main
            // are used.
            int count = Math.Max(2, CountOpt(p, s));
            // Each row holds a plan offset x and y (scaled by k), a radius factor and a
            // centre-height factor.
            double[][] main = new double[][]
            {
                new double[] { -78,  6, 0.48, 0.02 }, new double[] { -36, -4, 0.76, 0.24 },
                new double[] {  12,  0, 0.62, 0.15 }, new double[] {  52, 10, 0.42, 0.00 },
                new double[] {  84, 22, 0.34, 0.00 }, new double[] {-110, 18, 0.34, 0.00 },
            };
            // The lower ring of second domes, added with the base option.
            double[][] aux = new double[][]
            {
                new double[] { -44, -112, 0.34, 0.03 }, new double[] { -8, -108, 0.52, 0.11 },
                new double[] {  26, -104, 0.40, 0.02 },
            };
            // The fifth element is added only to aux domes; HexFrame reads only the first four.
            var domes = new List<double[]>();   // cx, cy, radius (ft), cap at ft
            // Plan offsets grow with dome height, so the layout spreads as the domes rise; at top
            // = 55, k equals S.
            double k = top / 55.0 * S;
            Func<double[], double[]> mk = d =>
            {
                // The crown of each sphere sits at zc + R = R(1 + d[3]) = d[2] / 0.76 * top * S.
                // For the row {-36, -4, 0.76, 0.24}, R = top*S/1.24, the centre is 0.24R up and
                // the crown reaches exactly top*S.
                double R = d[2] / 0.76 * top * S / (1 + d[3]);
                return new double[] { d[0] * k, d[1] * k, R, d[3] * R };
            };
            for (int i = 0; i < Math.Min(count, main.Length); i++) domes.Add(mk(main[i]));
            if (p.OBase)
                foreach (var d in aux) { var q = mk(d); domes.Add(new double[] { q[0], q[1], q[2], q[3], 1 }); }
            // self is the index of the current dome in domes, so HexFrame can skip its own sphere
            // when testing overlap.
            int self = 0;
            foreach (var d in domes)
            {
                double cx = d[0], cy = d[1], R = d[2], zc = d[3];
                c.M.Revolves.Add(SphereCap(cx, cy, R, zc, c.N(16), 0, d.Length > 4 ? 2 : 1));
                // The frame radius is 0.45 ft beyond the dome, and the full list is passed,
                // including domes added after this one.
                if (p.OSkin) HexFrame(c.M, cx, cy, R + 0.45, zc, hex, domes, self);
                self++;
            }
            c.M.StageNames = new[] { "S" + "ITE", "MAIN DOMES", "SEC" + "OND DOMES" };
        }

        /// <summary>Hex frame on a dome: the dual of an icosphere, segments
        /// joining the centroids of neighbouring triangles, kept above the
        /// ground and outside the other domes.</summary>
        private static void HexFrame(OrgMass m, double cx, double cy, double r,
            double zc, double hex, List<double[]> domes, int self)
        {
            // The subdivision level follows the ratio of radius to cell size, with the cell size
            // held to at least 1. For r = 40 and hex = 12, 48/12 = 4 and log2 gives level 2. The
            // clamp keeps the level within 1..4, which is at most 5120 triangles.
            int lv = (int)Math.Round(Math.Log(Math.Max(1, r * 1.2 / Math.Max(1.0, hex)), 2));
            lv = Math.Max(1, Math.Min(4, lv));
            Icosphere(lv, out var v, out var f);
            // centroid direction of each triangle
            var dirs = new P3[f.Count];
            // Averaging the three unit corners and renormalising gives the direction of each
            // triangle's centroid on the unit sphere.
            for (int i = 0; i < f.Count; i++)
                dirs[i] = ((v[f[i][0]] + v[f[i][1]] + v[f[i][2]]) * (1.0 / 3.0)).Unit;
            // shared edges join neighbouring centroids -> frame segments
            var seen = new Dictionary<long, int>(LongKey.Instance);   // undirected edge -> first tri
            P3 ctr = V(cx, cy, zc);
            // A frame point is rejected below z = 0.2, or when it lies more than 0.3 inside any
            // other dome's sphere, measured from that dome's centre (o[0], o[1], o[3]).
            Func<P3, bool> inCap = q =>
            {
                if (q.Z < 0.2) return false;
                for (int d = 0; d < domes.Count; d++) if (d != self)
                {
                    var o = domes[d];
                    if ((q - V(o[0], o[1], o[3])).Len < o[2] - 0.3) return false;
                }
                return true;
            };
            for (int i = 0; i < f.Count; i++)
                for (int e = 0; e < 3; e++)
                {
                    int a0 = f[i][e], b0 = f[i][(e + 1) % 3];
                    // The smaller vertex index goes in the high 32 bits, so (a, b) and (b, a) give
                    // the same key.
                    long ek = a0 < b0 ? ((long)a0 << 32) | (uint)b0 : ((long)b0 << 32) | (uint)a0;
                    if (seen.TryGetValue(ek, out int other))
                    {
                        P3 pa = ctr + dirs[i] * r, pb = ctr + dirs[other] * r;
                        // Both ends must pass inCap. The third argument is the vector from the
                        // dome centre to the segment midpoint.
                        if (inCap(pa) && inCap(pb)) Seg(m, pa, pb, (pa + pb) * 0.5 - ctr);
                    }
                    else seen[ek] = i;
                }
        }

        private static void Icosphere(int level, out List<P3> v, out List<int[]> f)
        {
            // The golden ratio places the 12 icosahedron vertices on three orthogonal golden
            // rectangles; each is normalised onto the unit sphere.
            double t = (1 + Math.Sqrt(5.0)) / 2.0;
            v = new List<P3>();
            foreach (var q in new[] {
                new double[]{-1,t,0},new double[]{1,t,0},new double[]{-1,-t,0},new double[]{1,-t,0},
                new double[]{0,-1,t},new double[]{0,1,t},new double[]{0,-1,-t},new double[]{0,1,-t},
                new double[]{t,0,-1},new double[]{t,0,1},new double[]{-t,0,-1},new double[]{-t,0,1}})
                v.Add(V(q[0], q[1], q[2]).Unit);
            // These are the 20 triangles of the icosahedron.
            f = new List<int[]> {
                new[]{0,11,5},new[]{0,5,1},new[]{0,1,7},new[]{0,7,10},new[]{0,10,11},
                new[]{1,5,9},new[]{5,11,4},new[]{11,10,2},new[]{10,7,6},new[]{7,1,8},
                new[]{3,9,4},new[]{3,4,2},new[]{3,2,6},new[]{3,6,8},new[]{3,8,9},
                new[]{4,9,5},new[]{2,4,11},new[]{6,2,10},new[]{8,6,7},new[]{9,8,1} };
            // Each level splits every triangle into four, so the face count after level l is 20 *
            // 4^l.
            for (int l = 0; l < level; l++)
            {
                // The cache gives one midpoint per undirected edge per level. Both triangles
                // sharing an edge then reuse the same vertex index, which HexFrame's edge keys
                // depend on.
                var mid = new Dictionary<long, int>(LongKey.Instance);
                // A C# lambda cannot capture an out parameter, so the list is reached through this
                // local.
                var vv = v;
                Func<int, int, int> around = (a, b) =>
                {
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (mid.TryGetValue(key, out int m1)) return m1;
                    // The midpoint is pushed back out onto the unit sphere.
                    vv.Add(((vv[a] + vv[b]) * 0.5).Unit);
                    mid[key] = vv.Count - 1;
                    return vv.Count - 1;
                };
                var nf = new List<int[]>();
                foreach (var tri in f)
                {
                    int A = around(tri[0], tri[1]), B = around(tri[1], tri[2]), C = around(tri[2], tri[0]);
                    // Three corner triangles and one centre triangle replace the parent, keeping
                    // its winding order.
                    nf.Add(new[] { tri[0], A, C });
                    nf.Add(new[] { tri[1], B, A });
                    nf.Add(new[] { tri[2], C, B });
                    nf.Add(new[] { A, B, C });
                }
                f = nf;
            }
        }

        #endregion

        #region GUGGENHEIM

        /// <summary>GUGGENHEIM-PELVATRA: a small rotunda and tower, a core
        /// drum, a spiral of stepped cylindrical bands, crowned by a glass
        /// dome.</summary>
        private static void Guggenheim(Ctx c)
        {
            var p = c.P; var s = c.S;
            // At least two spiral bands are built.
            int floors = Math.Max(2, CountOpt(p, s));
            double band = Opt(p, s, 0) * c.Sz;       // ramp width (ft)
            double rise = Opt(p, s, 1) * c.Hz;       // floor-to-floor rise (ft)
            double grade = Opt(p, s, 2) * c.Sz;      // drum diameter (ft)
            double z0 = 3.6 * c.Hz;                  // drum top
            double fh = 4.1 * c.Hz;                  // band pitch

            // small rotunda + tower, rising to the dome base
            c.M.Revolves.Add(Frustum(0, 0, 0, z0 + floors * fh, grade - 0.9, grade - 0.9 + band * (floors - 1), 1, 1));
            // the core: the drum below the spiral
            c.M.Revolves.Add(Frustum(0, 0, 0, z0, grade - 0.4, grade - 0.4, 0, 0));
            // the spiral: a cylindrical band per floor, stepped one band
            // ring OUTWARD per floor.
            for (int i = 0; i < floors; i++)
            {
                // Each band fills one pitch fh, trimmed by rise/2 at both ends, so successive
                // bands are separated by a gap of rise.
                double zb = z0 + i * fh + rise * 0.5;
                double zt = z0 + (i + 1) * fh - rise * 0.5;
                // The base radius steps out by one band per floor, and the top flares to r0 +
                // 0.85*band + 0.25. For grade 30, band 10 and i = 2, that is 50 at the bottom and
                // 58.75 at the top.
                double r0 = grade + i * band;
                double r1 = r0 + band * 0.85;
                c.M.Revolves.Add(Frustum(0, 0, zb, zt, r0, r1 + 0.25, 0, 2));
            }
            // the dome: a quarter-arc profile closed at the crown, along the
            // axis and across the base.
            double domeBase = z0 + floors * fh;
            // The rim equals the base radius of the last band, and the arc starts at 0.62 of it.
            double domeRim = grade + (floors - 1) * band;
            var dome = new OrgRevolve { Stage = 3, Mat = 1 };
            var dp = new List<P3>();
            int pn = c.N(10);
            for (int i = 0; i <= pn; i++)
            {
                double t = (Math.PI / 2) * i / pn;
                // A quarter ellipse runs from radius 0.62*domeRim at the base to the axis,
                // 3.4*c.Hz higher.
                dp.Add(V(domeRim * 0.62 * Math.Cos(t), 0, domeBase + 3.4 * c.Hz * Math.Sin(t)));
            }
            // Math.Cos(PI/2) is not exactly zero in floating point, so the crown point is forced
            // onto the axis.
            dp[pn] = V(0, 0, domeBase + 3.4 * c.Hz);
            // The arc, a line down the axis and a line across the base form a closed profile.
            dome.Profile.Add(new OrgCurve(dp, true));
            dome.Profile.Add(new OrgCurve(new List<P3> { dp[pn], V(0, 0, domeBase) }, false));
            dome.Profile.Add(new OrgCurve(new List<P3> { V(0, 0, domeBase), dp[0] }, false));
            c.M.Revolves.Add(dome);
            // annex, only with the base option
            if (p.OBase)
            {
                double bx = -36 * c.Sz, by = -2 * c.Sz;
                // base drum, four rings around it, a block and a looped
                // canopy band.
                c.M.Revolves.Add(Frustum(bx, by, 0, 13.6 * c.Hz, 8.6 * c.Sz, 8.6 * c.Sz, 1, 0));
                // The gap trims each ring at top and bottom and is capped at 0.35 ft.
                double gap = 0.35 * Math.Min(1.0, c.Hz);
                // Four stacked rings, each 3.4*c.Hz tall, sit 0.8 to 1.0 ft outside the 8.6*c.Sz
                // drum.
                for (int i = 0; i < 4; i++)
                    c.M.Revolves.Add(Frustum(bx, by, i * 3.4 * c.Hz + gap, (i + 1) * 3.4 * c.Hz - gap,
                        9.4 * c.Sz, 9.6 * c.Sz, 0, 0));
                c.M.Lofts.Add(Prism(Rect(-26 * c.Sz, 21 * c.Sz, 36 * c.Sz, 14 * c.Sz, 0), 0, 46 * c.Hz, 2, 0));
                // The same ring is built at two heights and lofted into a band from 3.2*c.Hz to
                // 6.4*c.Hz.
                var mLow = SuperRing(-18 * c.Sz, -7 * c.Sz, 3.2 * c.Hz, 34 * c.Sz, 7.5 * c.Sz, 6.0, c.N(48));
                var mHigh = SuperRing(-18 * c.Sz, -7 * c.Sz, 6.4 * c.Hz, 34 * c.Sz, 7.5 * c.Sz, 6.0, c.N(48));
                c.M.Lofts.Add(RingLoft(new List<List<P3>> { mLow, mHigh }, 0, 0));
            }
            c.M.StageNames = new[] { "S" + "MALL ROTUNDA AND TOWER", "THE C" + "ORE", "THE SPIR" + "AL BANDS", "THE GL" + "ASS DOME" };
        }

        private static OrgRevolve Frustum(double cx, double cy, double z0, double z1,
            double r0, double r1, int mat, int stage)
        {
            var rv = new OrgRevolve { Cx = cx, Cy = cy, Mat = mat, Stage = stage };
            // Both radii are held to at least 0.1, so the sloped side never meets the axis.
            var a = V(0, 0, z0); var b = V(Math.Max(0.1, r0), 0, z0);
            var d2 = V(Math.Max(0.1, r1), 0, z1); var e = V(0, 0, z1);
            // Four open segments form a closed quadrilateral in the x-z half plane: axis to r0 at
            // z0, up to r1 at z1, back to the axis, then down it.
            rv.Profile.Add(new OrgCurve(new List<P3> { a, b }, false));
            rv.Profile.Add(new OrgCurve(new List<P3> { b, d2 }, false));
            rv.Profile.Add(new OrgCurve(new List<P3> { d2, e }, false));
            rv.Profile.Add(new OrgCurve(new List<P3> { e, a }, false));
            return rv;
        }

        #endregion

        #region HEYDAR

        /// <summary>HEYDAR-PELVATRA: a flowing monolith whose three bulges
        /// ride one height surface.</summary>
        private static void Heydar(Ctx c)
        {
            var p = c.P; var s = c.S;
            double S = c.Sz;
            double h1 = Opt(p, s, 0) * c.Hz, h2 = Opt(p, s, 1) * c.Hz;
            double h3 = Opt(p, s, 2) * c.Hz, spread = Opt(p, s, 3) * S;
            double west = -105 * S, east = 100 * S;
            int nSec = c.N(26), nA = c.N(22);
            // Gaussian bump: 1 at x = m and about 0.61 one width w away.
            Func<double, double, double, double> bump = (x, m, w) =>
                Math.Exp(-(x - m) * (x - m) / (2 * w * w));
            var loft = new OrgLoft { Stage = 1 };
            for (int i = 0; i < nSec; i++)
            {
                // Sections are evenly spaced from west at t = 0 to east at t = 1.
                double t = (double)i / (nSec - 1);
                double x = west + (east - west) * t;
                double a = h1 * bump(x, -50 * S, 36 * S);
                double b = h2 * bump(x, 8 * S, 38 * S);
                double d = h3 * bump(x, 62 * S, 32 * S);
                // A 4-norm of the three bumps acts as a soft maximum: the tallest bulge dominates
                // near its peak, and the ridge stays smooth between peaks. For a = b = 10 and d =
                // 0, H = (2*10^4)^0.25, about 11.9.
                double H = Math.Pow(Math.Pow(a, 4) + Math.Pow(b, 4) + Math.Pow(d, 4), 0.25);
                // Math.Min(t, 1 - t)/0.12 reaches 1 at 12% of the length in from each end.
                double damp = Smooth01(Math.Min(t, 1 - t) / 0.12);   // level out at the ends
                // Every section keeps a height of at least 1.2.
                H = Math.Max(1.2, H * damp);
                // width rides the humps (40 ft deeper at the west bulge)
                double depth = Math.Max(10 * S,
                    (62 + 40 * bump(x, -50 * S, 45 * S)
                         + 18 * bump(x, 40 * S, 40 * S)) * S * (0.8 + 0.2 * damp));
                double yShift = -6 * S * bump(x, 20 * S, 60 * S);   // southward ridge bias
                double bow = spread * bump(x, -62 * S, 26 * S) * damp;
                var pts = new List<P3>(nA + 1);
                for (int j = 0; j <= nA; j++)
                {
                    double th = Math.PI * j / nA;
                    double cos = Math.Cos(th), sin = Math.Sin(th);
                    // The half with cos > 0 uses exponent 0.55, which gives a fuller slope than
                    // the 1.15 used on the other half.
                    double zz = cos > 0 ? H * Math.Pow(sin, 0.55) : H * Math.Pow(sin, 1.15);
                    // The bow term acts only on the cos > 0 half and pushes it further toward -y.
                    double y = yShift - depth / 2 * cos - bow * Math.Max(0, cos) * Math.Pow(sin, 3) * 1.6;
                    // The first and last points are pinned to the ground at exactly ±depth/2, so
                    // every section closes on the ground line.
                    if (j == 0) { zz = 0; y = yShift - depth / 2; }
                    if (j == nA) { zz = 0; y = yShift + depth / 2; }
                    pts.Add(V(x, y, zz));
                }
                // The profile points plus a closing run from the last point back to the first make
                // up one section.
                loft.Secs.Add(Runs(pts, true, new List<P3> { pts[nA], pts[0] }, false));
            }
            c.M.Lofts.Add(loft);
            c.M.StageNames = new[] { "PLAZA", "THE FLOWING SURFACE" };
        }

        #endregion

        #region JEWEL

        /// <summary>JEWEL-PELVATRA: a glass doughnut on an elliptical plan,
        /// its profile swept around a central opening; splayed mullions
        /// optionally ride the roof.</summary>
        private static void Jewel(Ctx c)
        {
            var pp = c.P; var s = c.S;
            double S = c.Sz;
            double hx = 100 * S, hy = 78 * S, rise = 40 * c.Hz;
            // The hole radius is half of option 0 times sqrt(c.Sz). It is then capped at 0.3 of
            // the smaller semi-axis, which is 23.4*S for hy = 78*S.
            double S2 = Opt(pp, s, 0) / 2 * Math.Sqrt(c.Sz);
            double deep = Opt(pp, s, 1) / 100.0;
            S2 = Math.Min(S2, Math.Min(hx, hy) * 0.3);
            int nW = c.N(56), nP = c.N(22);
            var loft = new OrgLoft { Wrap = true, Stage = 1 };
            var start = new List<List<P3>>();
            for (int i = 0; i < nW; i++)
            {
                double th = i * (2 * Math.PI) / nW;
                double cos = Math.Cos(th), sin = Math.Sin(th);
                // This is the polar radius of an ellipse with semi-axes hx and hy; at th = 0 it
                // gives hx, and at th = PI/2 it gives hy.
                double rb = hx * hy / Math.Sqrt(Math.Pow(hy * cos, 2) + Math.Pow(hx * sin, 2));
                var prof = new List<P3>(nP + 1);
                for (int j = 0; j <= nP; j++)
                {
                    double t = (double)j / nP;
                    // j = 0 lies on the elliptical rim and j = nP at the hole radius.
                    double r = S2 + (rb - S2) * (1 - t);
                    // w runs from 1 at the rim to 0 at the hole, and the divisor is held to at
                    // least 1.
                    double w = (r - S2) / Math.Max(1, rb - S2);
                    double tStep = 0.62;
                    // On the outer 38% (w >= 0.62) a sine ramp climbs from 0 at the rim to rise.
                    // The exponent 0.35 + 0.5*(1 - deep) grows as deep shrinks. Inside that, the
                    // roof falls from rise to 0.62*rise at the hole edge, so both branches meet at
                    // rise.
                    double z = w >= tStep
                        ? rise * Math.Pow(Math.Max(0, Math.Sin((Math.PI / 2) * (1 - w) / (1 - tStep))), 0.35 + 0.5 * (1 - deep))
                        : rise * (0.62 + 0.38 * Math.Pow(w / tStep, 0.8));
                    // The rim point is forced exactly onto the ground.
                    if (j == 0) z = 0;
                    prof.Add(V(cos * r, sin * r, z));
                }
                var outer = prof[nP];
                var hole = V(cos * S2, sin * S2, 0);
                // Each section is closed by a run from the innermost profile point down to the
                // ground at the hole radius, then along the ground back to the rim.
                loft.Secs.Add(Runs(prof, true, new List<P3> { outer, hole }, false, new List<P3> { hole, prof[0] }, false));
                start.Add(prof);
            }
            c.M.Lofts.Add(loft);
            if (pp.OSkin)   // structure members: splayed radial mullions above the site
            {
                // Two families of at least four mullions each give 2*m polylines.
                int m = Math.Max(4, CountOpt(pp, s));
                int np = start[0].Count;
                for (int dir = -1; dir <= 1; dir += 2)
                    for (int k = 0; k < m; k++)
                    {
                        var pl = new List<P3>();
                        // j starts at 1, so the ground-level rim point is left out.
                        for (int j = 1; j < np; j++)
                        {
                            // A mullion starts at fraction k/m of the way around and drifts 0.22
                            // of a turn across the profile, in opposite senses for the two
                            // families. For m = 8, k = 1 and dir = 1, the last point lies at
                            // 0.345.
                            double frac = ((double)k / m + dir * 0.22 * j / (np - 1)) % 1.0;
                            // C# % keeps the sign of the dividend, so negative fractions are
                            // wrapped into [0, 1).
                            if (frac < 0) frac += 1;
                            double fi = frac * nW;
                            int i0 = (int)Math.Floor(fi) % nW, i1 = (i0 + 1) % nW;
                            double f = fi - Math.Floor(fi);
                            // The point is interpolated between the two neighbouring sections at
                            // the same profile index, wrapping past the last section, then raised
                            // 0.35 ft.
                            var pt = start[i0][j] + (start[i1][j] - start[i0][j]) * f;
                            pl.Add(pt + V(0, 0, 0.35));
                        }
                        Polyline(c.M, pl, V(0, 0, -rise));
                    }
            }
            c.M.StageNames = new[] { "S" + "ITE", "THE G" + "LASS DOUGHNUT" };
        }

        #endregion

        #region LEEZA

        /// <summary>LEEZA-PELVATRA: two half-towers cut from the same
        /// super-ellipse plan on opposite sides, twisting with height,
        /// joined by four sky bridges.</summary>
        private static void Leeza(Ctx c)
        {
            var pp = c.P; var s = c.S;
            double S = c.Sz;
            double H = 207 * c.Hz;
            double hx = 42 * S, hy = 25 * S;
            double hp = Opt(pp, s, 0), tilt = Opt(pp, s, 1) * Math.PI / 180;
            // Option 2 maps 100 to power 2 and 0 to power 4.5.
            double power = 2 + 2.5 * (1 - Opt(pp, s, 2) / 100.0);
            // The cut offset is limited to 1.2 times the short semi-axis.
            hp = Math.Min(hp, 1.2 * hy);
            int ctrls = Math.Max(1, CountOpt(pp, s));
            int nF = c.N(18), nH = c.N(28);
            // rise is the level spacing used by the sky bridges and the skin rings.
            double rise = H / ctrls;
            // one source plan: a super-ellipse (sign-preserving powers)
            int ns = 720;
            var ox = new double[ns]; var oy = new double[ns];
            for (int k = 0; k < ns; k++)
            {
                double th = 2 * Math.PI * k / ns;
                // An exponent of 2/power gives an ellipse at power 2 and squarer corners as the
                // power grows.
                ox[k] = SPow(Math.Cos(th), 2.0 / power) * hx;
                oy[k] = SPow(Math.Sin(th), 2.0 / power) * hy;
            }
            for (int dir = -1; dir <= 1; dir += 2)
            {
                var leg = new OrgLoft { Stage = dir < 0 ? 1 : 2 };
                for (int f = 0; f <= nF; f++)
                {
                    double z = H * f / nF;
                    double a = tilt * z / H;
                    double cs = Math.Cos(a), sn = Math.Sin(a);
                    // The cut normal starts as (0, dir) and turns by angle a, so the cut twists
                    // through tilt over the full height. Each leg keeps the part more than hp/2
                    // beyond the centre, leaving a gap of hp between the legs.
                    var pts = HalfArc(ox, oy, -sn * dir, cs * dir, hp / 2, nH, z);
                    // If any level's cut misses the plan, the whole leg is dropped.
                    if (pts == null) { leg = null; break; }
                    leg.Secs.Add(Runs(pts, true, new List<P3> { pts[pts.Count - 1], pts[0] }, false));
                }
                if (leg != null) c.M.Lofts.Add(leg);
            }
            if (pp.OBase)    // four sky bridges threading both legs
            {
                foreach (double bi in new[] { 0.2, 0.42, 0.64, 0.86 })
                {
                    // The bridge base snaps to the nearest multiple of rise. For H = 207 and ctrls
                    // = 9, rise is 23, and bi = 0.2 gives 41.4/23 = 1.8, which rounds to 2, so the
                    // base is 46.
                    double zb = Math.Round(H * bi / rise) * rise;
                    double a = tilt * zb / H;
                    c.M.Lofts.Add(Prism(Rect(0, 0, 8 * S, hp + 4, a), zb, zb + rise, 0, 3));
                }
            }
            if (pp.OSkin)    // skin: offset plan rings at each level
            {
                // Only interior levels get rings; i = 0 and i = ctrls are skipped.
                for (int i = 1; i < ctrls; i++)
                {
                    double z = i * rise, a = tilt * z / H;
                    for (int dir = -1; dir <= 1; dir += 2)
                    {
                        var pl = HalfArc(ox, oy, -Math.Sin(a) * dir, Math.Cos(a) * dir, hp / 2, 24, z);
                        if (pl == null) continue;
                        for (int k = 0; k < pl.Count; k++)
                        {
                            // Each point is pushed 0.45 ft along its horizontal direction from the
                            // plan origin.
                            var pn = V(pl[k].X, pl[k].Y, 0).Unit;
                            pl[k] = pl[k] + pn * 0.45;
                        }
                        Polyline(c.M, pl, V(0, 0, z - 4));
                    }
                }
            }
            c.M.StageNames = new[] { "S" + "ITE", "WEST HALF", "EAST HALF", "SKY BR" + "IDGES" };
        }

        /// <summary>The half of a convex source plan beyond the cut line,
        /// resampled between the two crossings of the cut.</summary>
        private static List<P3> HalfArc(double[] ox, double[] oy, double nx, double ny, double d, int m, double z)
        {
            int ns = ox.Length;
            var df = new double[ns];
            // df is the distance along (nx, ny) minus d; callers pass a unit normal, so the kept
            // side is where df >= 0.
            for (int k = 0; k < ns; k++) df[k] = ox[k] * nx + oy[k] * ny - d;
            int a = -1, b = -1;
            for (int k = 0; k < ns; k++)
            {
                int k2 = (k + 1) % ns;
                // a records where the outline enters the kept side and b where it leaves. If
                // either is missing, the line misses the plan and null is returned.
                if (df[k] < 0 && df[k2] >= 0) a = k;
                if (df[k] >= 0 && df[k2] < 0) b = k;
            }
            if (a < 0 || b < 0) return null;
            // Linear interpolation gives a fractional index for each crossing. For df[a] = -1 and
            // df[a+1] = 3, ta = a + 0.25.
            double ta = a + df[a] / (df[a] - df[(a + 1) % ns]);
            double tb = b + df[b] / (df[b] - df[(b + 1) % ns]);
            // Unwrapping makes sampling run forward from ta through the kept side to tb.
            if (tb < ta) tb += ns;
            Func<double, P3> at = t =>
            {
                // t is wrapped back into [0, ns) before indexing.
                t = ((t % ns) + ns) % ns;
                int i = (int)Math.Floor(t); double f = t - i;
                int j = (i + 1) % ns;
                return V(ox[i] + (ox[j] - ox[i]) * f, oy[i] + (oy[j] - oy[i]) * f, z);
            };
            var pts = new List<P3>(m);
            // m evenly spaced samples are taken, including both crossing points.
            for (int i = 0; i < m; i++) pts.Add(at(ta + (tb - ta) * i / (m - 1)));
            return pts;
        }

        #endregion

        #region WANGJING

        /// <summary>WANGJING-PELVATRA: three pebble towers, each lofted from
        /// rings that narrow, shift and bend toward the crown; optional skin
        /// rings per floor and retail pebbles at the base.</summary>
        private static void Wangjing(Ctx c)
        {
            var pp = c.P; var s = c.S;
            double S = c.Sz;
            // Each row holds centre x and y, semi-axes hx and hy, a height factor and a plan
            // rotation in radians.
            var towers = new[] {
                new[] { 0.0, 8, 34, 17, 1.000, -0.12 },
                new[] { 78.0, -14, 28, 14, 0.635, -0.55 },
                new[] { -76.0, -20, 27, 13.5, 0.590, 0.42 },
            };
            double step = 4.4 * c.Hz;   // floor step
            // Between one and three towers are built.
            for (int ti = 0; ti < Math.Min(Math.Max(1, CountOpt(pp, s)), 3); ti++)
            {
                var t = towers[ti];
                double cx = t[0] * S, cy = t[1] * S;
                double hx = t[2] * S, hy = t[3] * S, H = Opt(pp, s, 0) * c.Hz * t[4];
                double rot = t[5];
                double bend = Opt(pp, s, 2) / 100.0, sharp = Opt(pp, s, 1) / 100.0;
                var rings = new List<List<P3>>();
                // m + 1 rings run from the ground to H.
                int m = c.N(20), npx = c.N(48);
                for (int i = 0; i <= m; i++)
                {
                    double frac = (double)i / m;
                    double z = H * frac;
                    rings.Add(PebbleRing(cx, cy, z, hx, hy, rot, bend, sharp, frac, npx));
                }
                // The stage ti + 1 lines up with tower entries 1..3 of StageNames.
                c.M.Lofts.Add(RingLoft(rings, 0, ti + 1));
                if (pp.OSkin)    // skin: one ring per floor step,
                                 // offset 0.5 ft outward
                {
                    // Floor rings stop once they come within 2 ft of the crown.
                    for (int k = 1; k * step < H - 2; k++)
                    {
                        double z = k * step;
                        // Passing z/H keeps each skin ring narrowing in step with the tower,
                        // offset 0.5 ft outward.
                        var hp = PebbleRing(cx, cy, z, hx + 0.5, hy + 0.5, rot, bend, sharp, z / H, 40);
                        // The first point is repeated to close the polyline.
                        hp.Add(hp[0]);
                        Polyline(c.M, hp, V(cx, cy, z - 5));
                    }
                }
            }
            if (pp.OBase)    // retail pebbles
            {
                foreach (var r in new[] { new[] { 38.0, -40, 20, 11, 0.4 }, new[] { -38.0, -48, 18, 10, -0.3 }, new[] { 10.0, -52, 14, 8, 0.1 } })
                {
                    var rings = new List<List<P3>>();
                    for (int i = 0; i <= 5; i++)
                    {
                        // sw traces a quarter ellipse from 1 at the ground down to 0.25 at the
                        // top; frac = 0.6 gives sqrt(0.64) = 0.8, so sw = 0.85.
                        double frac = i / 5.0, sw = 0.25 + 0.75 * Math.Sqrt(Math.Max(0, 1 - frac * frac));
                        rings.Add(SuperRing(r[0] * S, r[1] * S, 9 * c.Hz * frac, r[2] * S * sw, r[3] * S * sw, 2.2, c.N(40), r[4]));
                    }
                    c.M.Lofts.Add(RingLoft(rings, 0, 0));
                }
            }
            c.M.StageNames = new[] { "R" + "ETAIL PEBBLES", "TOWER 1 (200 M)", "TOWER 2", "TOWER 3" };
        }

        /// <summary>One horizontal section of a pebble tower at height z: an
        /// oval that narrows and shifts toward the crown above 40% of the
        /// height, bent sideways by bend and rotated by rot.</summary>
        private static List<P3> PebbleRing(double cx, double cy, double z, double a, double b,
            double rot, double bend, double sharp, double t, int m)
        {
            // lift is 0 below 40% of the height and rises linearly to 1 at the crown.
            double lift = Math.Max(0.0, (t - 0.4) / 0.6);
            // At the crown the x scale is 1 - (0.35 + 0.55*sharp), and the y scale falls by 0.45 +
            // 0.47*sharp. With sharp = 1 these are 0.1 and 0.08.
            double sx = 1 - (0.35 + 0.55 * sharp) * Math.Pow(lift, 2);
            double sy = 1 - (0.45 + 0.47 * sharp) * Math.Pow(lift, 1.5);
            // The ring slides toward local +x by up to 0.3*a*(0.4 + 0.6*sharp), growing with lift
            // squared.
            double shift = 0.3 * a * (0.4 + 0.6 * sharp) * lift * lift;
            double cr = Math.Cos(rot), sr = Math.Sin(rot);
            var ring = new List<P3>(m);
            for (int j = 0; j < m; j++)
            {
                double theta = 2 * Math.PI * j / m;
                double c0 = Math.Cos(theta), s0 = Math.Sin(theta);
                double x = a * sx * c0;
                // The (1 - 0.18*c0) factor makes the section 18% narrower at the +x end and 18%
                // wider at the -x end, giving an egg shape.
                double y = b * sy * s0 * (1 - 0.18 * c0);
                double u = x / Math.Max(1e-6, a);
                // The bend peaks at x = 0 and fades toward the ends. It applies at every height,
                // independent of lift.
                y += bend * b * 0.9 * (1 - u * u);
                x += shift;
                // Local x and y are rotated by rot, then moved to the tower centre.
                ring.Add(V(cx + x * cr - y * sr, cy + x * sr + y * cr, z));
            }
            return ring;
        }

        #endregion

        #region RIVERSIDE

        /// <summary>RIVERSIDE-PELVATRA: a pleated shed swept along an S-shaped
        /// path of straights and arcs, with optional glass gables just inside
        /// both ends.</summary>
        private static void Riverside(Ctx c)
        {
            var p = c.P; var s = c.S;
            double S = c.Sz;
            double width = Opt(p, s, 0) * S;
            double height = Opt(p, s, 1) * c.Hz;
            double turnAngle = Opt(p, s, 2) * Math.PI / 180;
            double valley = Opt(p, s, 3) / 100.0;
            int peaks = Math.Max(1, CountOpt(p, s));
            // The bend radius is never below 50*S or 0.9 of the width.
            double radius = Math.Max(width * 0.9, 50 * S);
            double leg1 = 45 * S, leg2 = 40 * S, leg3 = 45 * S;
            var path = new List<double[]>();   // x, y, heading
            double px = 0, py = 0, hd = 0;
            // walk moves the pen (px, py, hd) in n equal steps no longer than step. On arcs each
            // step turns the heading by da about a centre rr = dl/da to the side; a negative turn
            // gives a negative rr, which puts the centre on the other side.
            Action<double, double, double> walk = (len, turn, step) =>
            {
                if (len < 1e-6) return;
                int n = Math.Max(1, (int)Math.Ceiling(len / step));
                for (int i = 1; i <= n; i++)
                {
                    double dl = len / n;
                    if (Math.Abs(turn) < 1e-9)
                    {
                        px += Math.Cos(hd) * dl;
                        py += Math.Sin(hd) * dl;
                    }
                    else
                    {
                        double da = turn / n;
                        double rr = dl / da;
                        double ox = px - Math.Sin(hd) * rr, oy = py + Math.Cos(hd) * rr;
                        hd += da;
                        px = ox + Math.Sin(hd) * rr;
                        py = oy - Math.Cos(hd) * rr;
                    }
                    path.Add(new[] { px, py, hd });
                }
            };
            // The path starts at the origin with heading 0.
            path.Add(new double[3]);
            // For c.Det = 2 the pitch is 6.
            double pitch = 6.0 / c.Det * 2.0;
            walk(leg1, 0, pitch);
            walk(radius * turnAngle, turnAngle, pitch);
            walk(leg2, 0, pitch);
            // Equal and opposite turns form an S and bring the heading back to 0.
            walk(radius * turnAngle, -turnAngle, pitch);
            walk(leg3, 0, pitch);
            // centre the path on the origin
            double mx = 0, my = 0;
            // The path is centred on the mean of its sample points.
            foreach (var q in path) { mx += q[0]; my += q[1]; }
            mx /= path.Count;
            my /= path.Count;
            // pleated cross-section: eaves, then alternating ridges and valleys
            double low = height * valley;
            double eave = low * 0.85;
            var prof = new List<double[]> { new[] { -width / 2, 0.0 }, new[] { -width / 2, eave } };
            // 2*peaks + 1 points sit at the centres of equal cells: ridges at even indices and
            // valleys at odd ones, so the profile starts and ends on a ridge. For peaks = 2, x is
            // -0.4w, -0.2w, 0, 0.2w and 0.4w.
            for (int i = 0; i < 2 * peaks + 1; i++)
            {
                double x = -width / 2 + width * (i + 0.5) / (2 * peaks + 1);
                prof.Add(new[] { x, i % 2 == 0 ? height : low });
            }
            prof.Add(new[] { width / 2, eave });
            prof.Add(new[] { width / 2, 0.0 });
            var loft = new OrgLoft { Stage = 1 };
            var secs = new List<List<P3>>();
            foreach (var q in path)
            {
                // The profile's x is laid along the left normal of the heading.
                double nx = -Math.Sin(q[2]), ny = Math.Cos(q[2]);
                var sec = new List<P3>();
                foreach (var pr in prof)
                    sec.Add(V(q[0] - mx + nx * pr[0], q[1] - my + ny * pr[0], pr[1]));
                loft.Secs.Add(Poly(sec));
                secs.Add(sec);
            }
            c.M.Lofts.Add(loft);
            if (p.OSkin)    // glass gables just inside both ends
            {
                foreach (int end in new[] { 0, secs.Count - 1 })
                {
                    int next = end == 0 ? 1 : secs.Count - 2;
                    var gable = new OrgLoft { Mat = 1, Stage = 2 };
                    for (int g = 0; g < 2; g++)
                    {
                        // Two rings are taken at 8% and 12% of the way toward the neighbouring
                        // section. Their heights are scaled by 0.97, so the gable sits just under
                        // the roof.
                        double f = g == 0 ? 0.08 : 0.12;
                        var ring = new List<P3>();
                        for (int k = 0; k < secs[end].Count; k++)
                        {
                            P3 a = secs[end][k], b = secs[next][k];
                            P3 pt = a + (b - a) * f;
                            ring.Add(V(pt.X, pt.Y, pt.Z * 0.97));
                        }
                        gable.Secs.Add(Poly(ring));
                    }
                    c.M.Lofts.Add(gable);
                }
            }
            c.M.StageNames = new[] { "SITE", "THE PLEATED SHED", "GLASS GABLES" };
        }

        #endregion

        /// <summary>Tessellates every loft and revolve of the mass into
        /// quads.</summary>
        public static List<P3[]> Quads(OrgMass m, int around = 40)
        {
            var quads = new List<P3[]>();
            // Lofts are added first and revolves after them, with around passed only to the
            // revolve tessellation.
            foreach (var loft in m.Lofts) LoftQuads(loft, quads, true);
            foreach (var rv in m.Revolves) RevolveQuads(rv, quads, around);
            return quads;
        }
    }
}
