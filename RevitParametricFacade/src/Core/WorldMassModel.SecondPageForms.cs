/*
 * Builds a set of parametric building masses into the model held by a Ctx, plus two helpers that
 * group WorldOrganic values into house categories. Each form method reads four parameters through
 * Opt, scaling plan sizes by c.Sz and heights by c.Hz. It then sweeps cross-sections along a
 * parameter t from 0 to 1 and adds the resulting lofts, and in one case a revolve, to c.M. Where a
 * form draws ribs or fins when P.OSkin is set, it records its section point lists during the sweep
 * and draws from them afterwards, so that drawing must follow the loop. RingLofts, ShiftOut and
 * Plaza are shared helpers, and each form ends by setting four StageNames.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core {

public static partial class WorldMassModel {

    // The Ribbed Wave Hall: a glazed hall under a ribbed shell whose ridge rises and waves along its length.
    // params: [0] length, [1] width, [2] ridge rise, [3] ridge set-back
    private static void RibbedWaveHall(Ctx c) {
        var P = c.P; var S = c.S; double sz = c.Sz, hz = c.Hz;
        double L = Opt(P, S, 0) * sz, w = Opt(P, S, 1) * sz, rise = Opt(P, S, 2) * hz, setback = Opt(P, S, 3) * sz;
        // n + 1 stations run along the length (at least 31), and each half-arch section has nv + 1
        // = 15 points.
        int n = Math.Max(30, c.N(40)) /* spine */, nv = 14 /* vault rib stations around a half */;
        var vault = new OrgLoft { Mat = 0, Stage = 2, Roof = true };
        var glass = new OrgLoft { Mat = 1, Stage = 1 };                     // the glazed hall
        var spines = new List<List<P3>>();
        for (int j = 0; j <= n; j++) {
            double t = (double)j / n, x = -L / 2 + L * t;
            // At t = 0 the ridge is at a quarter of the rise. The sine factor adds 12% at t = 0.25
            // and removes 12% at t = 0.75, which gives the wave.
            double e = rise * (0.25 + 0.75 * Smooth01(t)) * (1 + 0.12 * Math.Sin(2 * Math.PI * t));   // the ridge's serpentine rise
            // Example with w = 40 and setback = 2: half is 17 at both ends and 22 at mid-length.
            double half = w / 2 * (0.75 + 0.25 * Math.Sin(Math.PI * t)) + setback;                     // plan-wise: pinched at ends, bellied in the middle
            var outer = new List<P3>(); var inner = new List<P3>();
            for (int i = 0; i <= nv; i++) {
                // th sweeps from 0 to pi, so yy goes from -half to +half across the section.
                double th = Math.PI * i / nv, yy = -half * Math.Cos(th);
                // The power term is 0 at both springings and reaches e at the crown (i = 7). Only
                // the two end points get the extra 1.2 * hz lift.
                double eh = e * Math.Pow(Math.Sin(th), 0.7) + (i == 0 || i == nv ? 1.2 * hz : 0);   // the rib rises from its springing
                // The inner curve sits 0.6 lower, and its width is scaled by (1 - 0.6 / half).
                // With half = 20 that factor is 0.97, so the edges come in by 0.6.
                outer.Add(V(x, yy, eh)); inner.Add(V(x, yy * (1 - 0.6 / half), eh - 0.6));
            }
            vault.Secs.Add(Band(outer, inner));
            // Each station's outer curve is kept so the rib pass below can reuse it.
            spines.Add(outer);
            // The glazed hall's section per station: an arch inside the shell.
            double cr = Math.Max(2, half - setback - 1.5 * sz), er = Math.Max(3 * hz, e * 0.8);
            // A pentagon section: two ground corners, shoulders at 45% of er, and the apex at er
            // on the centre line.
            glass.Secs.Add(Poly(new List<P3> { V(x, -cr, 0), V(x, cr, 0), V(x, cr, er * 0.45), V(x, 0, er), V(x, -cr, er * 0.45) }));
        }
        c.M.Lofts.Add(glass);
        c.M.Lofts.Add(vault);
        if (P.OSkin) {
            // Ribs across the shell, set a little proud of it.
            int nr = Math.Max(20, CountOpt(P, S));
            for (int i = 0; i < nr; i++) {
                // Takes the station at the centre of each of nr equal bins. With 41 stations and
                // nr = 20, i = 0 gives round(1.0) = 1 and i = 19 gives round(39.0) = 39. When nr
                // exceeds the station count, stations repeat.
                int j = (int)Math.Round((spines.Count - 1) * (i + 0.5) / nr);
                // The rib is the station's outer curve moved 0.25 away from the X axis. The extra
                // point passed is on the X axis at that station's x.
                Polyline(c.M, ShiftOut(spines[j], 0.25), V(spines[j][0].X, 0, 0));
            }
        }
        // Plaza receives full axis lengths and halves them itself, so the ellipse spans 1.2 L by
        // 1.6 w.
        Plaza(c, L * 1.2, w * 1.6);
        c.M.StageNames = new[] { "SITE", "THE GLASS HALL", "THE RIBBED SHELL", "THE PLAZA" };
    }

    // Lofts ring-shaped bands in a number of parts around the ring, each part a loft of its own.
    private static void RingLofts(OrgMass M, List<List<P3>> outers, List<List<P3>> inners, int mat, int stage, bool roof, int parts = 4) {
        // The point count is taken from the first outer ring. Every outer and inner ring must have
        // at least that many points, because the same indices are read from all of them.
        int cnt = outers[0].Count;
        for (int p = 0; p < parts; p++) {
            // Integer division splits the ring. For cnt = 64 and parts = 4 the ranges are 0–16,
            // 16–32, 32–48 and 48–64. For cnt = 10 the bounds are 0, 2, 5, 7 and 10.
            int i0 = p * cnt / parts, i1 = (p + 1) * cnt / parts;
            var loft = new OrgLoft { Mat = mat, Stage = stage, Roof = roof };
            for (int s = 0; s < outers.Count; s++) {
                var o = new List<P3>(); var inn = new List<P3>();
                // i1 is inclusive, so neighbouring parts share an end point. In the last part, i %
                // cnt wraps index cnt back to 0, which closes the ring.
                for (int i = i0; i <= i1; i++) { o.Add(outers[s][i % cnt]); inn.Add(inners[s][i % cnt]); }
                loft.Secs.Add(Band(o, inn));
            }
            M.Lofts.Add(loft);
        }
    }

    // Pushes each point away from the X axis by d (points on the axis stay).
    private static List<P3> ShiftOut(List<P3> pts, double d) {
        var res = new List<P3>();
        foreach (P3 p in pts) {
            // r is the point's distance from the X axis in the YZ plane. Scaling Y and Z by (1 + d
            // / r) moves the point exactly d further out. Example: Y = 3, Z = 4, r = 5, d = 0.25
            // gives (3.15, 4.2) at distance 5.25. Points within 1e-6 of the axis are kept as they
            // are, which avoids dividing by zero.
            double r = Math.Sqrt(p.Y * p.Y + p.Z * p.Z);
            res.Add(r > 1e-6 ? V(p.X, p.Y * (1 + d / r), p.Z * (1 + d / r)) : p);
        }
        return res;
    }

    // An elliptic plaza slab under the building, when the base option is on.
    private static void Plaza(Ctx c, double dx, double dy) {
        // When the base option is off, nothing is added.
        if (c.P.OBase) {
            var foot = new List<Pt2>();
            // 64 points on an ellipse centred at the origin, with semi-axes dx / 2 and dy / 2.
            for (int i = 0; i < 64; i++) { double th = 2 * Math.PI * i / 64; foot.Add(new Pt2(dx / 2 * Math.Cos(th), dy / 2 * Math.Sin(th))); }
            c.M.Lofts.Add(Prism(foot, -0.15, 0, 2, 3));
        }
    }

    // The Seashell Pavilion: nautilus growth at architecture scale.
    // params: [0] base size, [1] total turn, [2] growth, [3] height
    private static void SeashellPavilion(Ctx c) {
        var P = c.P; var S = c.S; double sz = c.Sz, hz = c.Hz;
        // turn is converted from degrees to radians and grow from percent to a fraction.
        double b = Opt(P, S, 0) * sz, turn = Opt(P, S, 1) * Math.PI / 180, grow = Opt(P, S, 2) / 100, ht = Opt(P, S, 3) * hz;
        int n = Math.Max(30, c.N(40)), nv = 14;
        var section = new OrgLoft { Mat = 0, Stage = 2, Roof = true };
        var spines = new List<List<P3>>();
        // r0 is the coil's starting radius. The stage seat below reuses it.
        double r0 = b * 0.18;
        for (int j = 0; j <= n; j++) {
            // a starts at -pi/2 and sweeps through turn. gg rises linearly from 1 to 1 + grow;
            // with grow = 0.5 it goes from 1 to 1.5.
            double tt = (double)j / n, a = -Math.PI / 2 + turn * tt, gg = 1 + grow * tt;
            // Example: b = 50 and grow = 0.5 give R = 9 at the start and 13.5 + 4 = 17.5 at the
            // end.
            double R = r0 * gg + b * 0.08 * tt;     // radius of this turn from the apex
            // ch is the section's half-chord and grows with gg. The last factor of e equals 1 at
            // tt = 1 and 0.6 + 0.4 / (1 + grow) at tt = 0.
            double ch = b * 0.16 * gg, e = ht * (0.25 + 0.75 * tt) * (0.6 + 0.4 * gg / (1 + grow));
            P3 cen = V(R * Math.Cos(a), R * Math.Sin(a), 0);
            // rad points outward in plan and up is +Z, so each section lies in the vertical plane
            // through its centre and the origin.
            P3 rad = V(Math.Cos(a), Math.Sin(a), 0), up = V(0, 0, 1);
            var outer = new List<P3>(); var inner = new List<P3>();
            for (int i = 0; i <= nv; i++) {
                // xx runs from -ch (towards the origin) to +ch. The cosine term raises the inner
                // half by up to 25% at the start, and this skew fades to none at tt = 1.
                double th = Math.PI * i / nv, xx = -ch * Math.Cos(th), zz = e * Math.Sin(th) * (1 + 0.25 * (1 - tt) * Math.Cos(th));
                P3 p = cen + rad * xx + up * zz;
                // The inner curve is 3% narrower and 0.5 * sz lower. It is clamped at 0 so it
                // never goes below the ground.
                outer.Add(p); inner.Add(cen + rad * (xx * 0.97) + up * Math.Max(0, zz - 0.5 * sz));
            }
            section.Secs.Add(Band(outer, inner)); spines.Add(outer);
        }
        c.M.Lofts.Add(section);
        if (P.OSkin) {
            // At least 12 ribs are drawn.
            int nr = Math.Max(12, CountOpt(P, S));
            for (int i = 0; i < nr; i++) {
                int j = (int)Math.Round((spines.Count - 1) * (i + 0.5) / nr);
                // Each rib copies a station's outer curve and drops it 0.6 in Z.
                var rr = new List<P3>(); foreach (var p in spines[j]) rr.Add(p + V(0, 0, -0.6));
                Polyline(c.M, rr, V(0, 0, 0));      // the exterior ribs follow the shell's own curve
            }
        }
        if (P.OBase) {                               // the stage: a low round seat at the apex
            // A 48-point circle of radius 0.9 * r0 about the origin. The first section's centre is
            // at distance r0, so the seat stays inside the start of the coil.
            var foot = new List<Pt2>(); for (int i = 0; i < 48; i++) { double th = 2 * Math.PI * i / 48; foot.Add(new Pt2(r0 * 0.9 * Math.Cos(th), r0 * 0.9 * Math.Sin(th))); }
            c.M.Lofts.Add(Prism(foot, 0, 0.9, 2, 3));
        }
        c.M.StageNames = new[] { "SITE", "THE COIL", "THE SHELL", "THE STAGE" };
    }

    // Tri-Wing Star: three spiralling wings around an axis (three-petal symmetry).
    // params: [0] arm length, [1] arm width, [2] height, [3] spiral total turn
    private static void TriWingStar(Ctx c) {
        var P = c.P; var S = c.S; double sz = c.Sz, hz = c.Hz;
        // spin is converted from degrees to radians. nr may be 0; the rib pass checks for that.
        double L = Opt(P, S, 0) * sz, w = Opt(P, S, 1) * sz, h = Opt(P, S, 2) * hz, spin = Opt(P, S, 3) * Math.PI / 180;
        int n = Math.Max(20, c.N(24)), nv = 14, nr = CountOpt(P, S); /* per-arm stations and wing rib sets */
        for (int a = 0; a < 3; a++) {
            // The three wings point at 90, 210 and 330 degrees.
            double th0 = Math.PI / 2 + 2 * Math.PI * a / 3;   // root direction
            var wing = new OrgLoft { Mat = 0, Stage = 2 };
            var stations = new List<List<P3>>();
            for (int j = 0; j <= n; j++) {
                double tt = (double)j / n, r = L * tt;
                // Because turn grows with tt squared, the root stays aligned and the tip swings
                // through the full spin. With spin = 60 degrees, mid-length has turned 15 degrees.
                double turn = spin * tt * tt;                  // trailing edges swing around
                double th = th0 + turn;
                // Width and height taper towards the tip but keep a 2% floor, so the last section
                // does not collapse to a point.
                double ww = w / 2 * Math.Max(0.02, Math.Pow(1 - tt, 0.9));
                double e = h * Math.Max(0.02, Math.Pow(1 - tt, 1.4));
                // The centre stays on the root ray and shifts sideways by sin(turn) * 0.3 * r. The
                // section plane turns separately, through norm.
                P3 cen = V(r * Math.Cos(th0) + Math.Sin(turn) * r * 0.3 * Math.Cos(th0 + Math.PI / 2),
                           r * Math.Sin(th0) + Math.Sin(turn) * r * 0.3 * Math.Sin(th0 + Math.PI / 2), 0);
                P3 norm = V(Math.Cos(th + Math.PI / 2), Math.Sin(th + Math.PI / 2), 0);
                var sec = new List<P3>();
                for (int i = 0; i <= nv; i++) {
                    double a2 = Math.PI * i / nv;
                    // The section runs from -ww to +ww along norm. The 0.6 power gives a fuller
                    // arch than a plain sine.
                    sec.Add(cen + norm * (-ww * Math.Cos(a2)) + V(0, 0, e * Math.Pow(Math.Sin(a2), 0.6)));
                }
                wing.Secs.Add(Poly(sec)); stations.Add(sec);
            }
            c.M.Lofts.Add(wing);
            if (P.OSkin && nr > 0) {
                for (int f = 1; f <= nr; f++) {
                    // Rib positions are spread over the inner section indices. With nv = 14 and nr
                    // = 3, k = round(3.5) = 4, round(7) = 7 and round(10.5) = 10, because
                    // Math.Round rounds halves to even.
                    int k = (int)Math.Round((double)nv * f / (nr + 1));
                    // Each rib takes point k from every station, lifted 0.15.
                    var rr = new List<P3>(); foreach (var sec in stations) rr.Add(sec[k] + V(0, 0, 0.15));
                    Polyline(c.M, rr, V(0, 0, -10));   // each wing's ribs run its length
                }
            }
        }
        // The central dome: rings rising and narrowing over the centre.
        var cap = new OrgLoft { Mat = 0, Stage = 1, Roof = true };
        double wCap = w * 0.5;
        // Nine rings rise to 1.04 * h. Their radius follows a cosine with a floor of 0.32 * wCap,
        // and only the top ring (j = 8) reaches that floor.
        for (int j = 0; j <= 8; j++) {
            double tt = j / 8.0;
            double e = h * 1.04 * Math.Sin(tt * Math.PI / 2);
            double r = wCap * Math.Max(0.32, Math.Cos(tt * Math.PI / 2 * 0.86));
            var ring = new List<P3>();
            for (int i = 0; i < 36; i++) { double th = 2 * Math.PI * i / 36; ring.Add(V(r * Math.Cos(th), r * Math.Sin(th), e)); }
            cap.Secs.Add(Ring(ring));
        }
        c.M.Lofts.Add(cap);
        {
            // The lantern's elliptic foot has semi-axes 0.3 and 0.2 of wCap, which fit within the
            // top ring's 0.32 * wCap radius.
            var foot = new List<Pt2>(); for (int i = 0; i < 36; i++) { double th = 2 * Math.PI * i / 36; foot.Add(new Pt2(wCap * 0.3 * Math.Cos(th), wCap * 0.2 * Math.Sin(th))); }
            // The heights 1.03 h and 1.07 h bracket the cap's top ring at 1.04 h.
            c.M.Lofts.Add(Prism(foot, h * 1.03, h * 1.07, 1, 2));      // the lantern over the centre
        }
        Plaza(c, L * 2.4, L * 2.2);
        c.M.StageNames = new[] { "SITE", "THE CENTRE", "THE ARMS", "THE PLAZA" };
    }

    // Twisted Square: a rounded square block turning as it rises, around a faster-turning inner court.
    // params: [0] side, [1] height, [2] total twist, [3] court size (percent of the side)
    private static void TwistSquare(Ctx c) {
        var P = c.P; var S = c.S; double sz = c.Sz, hz = c.Hz;
        // court is converted from percent to a fraction of the half-side.
        double side = Opt(P, S, 0) * sz, ht = Opt(P, S, 1) * hz, twist = Opt(P, S, 2) * Math.PI / 180, court = Opt(P, S, 3) / 100;
        // nv = 64 divides by 4, so the four ring lofts each get 16 spans.
        int n = Math.Max(8, c.N(12)), nv = 64;
        var outers = new List<List<P3>>(); var inners = new List<List<P3>>();
        for (int j = 0; j <= n; j++) {
            // The block bulges by up to 6% at mid-height.
            double t = (double)j / n, z = ht * t, rot = twist * Smooth01(t), bulge = 1 + 0.06 * Math.Sin(Math.PI * t);
            var outer = new List<P3>(); var inner = new List<P3>();
            for (int i = 0; i < nv; i++) {
                double th = 2 * Math.PI * i / nv;
                double rr = SuperR(th, side / 2 * bulge, side / 2 * bulge, 9.0);
                outer.Add(V(rr * Math.Cos(th + rot), rr * Math.Sin(th + rot), z));
                // The court radius grows from 0.85 to 1.15 times its base value. At every level
                // the court is turned 1.6 times as far as the block.
                double ri = side / 2 * court * (0.85 + 0.3 * t);
                inner.Add(V(ri * Math.Cos(th + rot * 1.6), ri * Math.Sin(th + rot * 1.6), z));
            }
            outers.Add(outer); inners.Add(inner);
        }
        // Outer and inner rings both have 64 points, so the shared indexing in RingLofts holds.
        RingLofts(c.M, outers, inners, 0, 1, true, 4);
        if (P.OSkin) {
            // Vertical fins following the twist, set 0.3 out from the facade.
            int nf = CountOpt(P, S);
            for (int f = 0; f < nf; f++) {
                // Fin indices are spaced evenly and wrap with % nv. For nf = 8 they are 0, 8, …,
                // 56. Max(1, nf) keeps the divisor non-zero.
                int k = (int)Math.Round((double)nv * f / Math.Max(1, nf)) % nv;
                var fin = new List<P3>();
                foreach (var ring in outers) {
                    P3 q = ring[k]; double rq = Math.Sqrt(q.X * q.X + q.Y * q.Y);
                    // Each fin point is pushed 0.3 outward in plan from the Z axis, and its height
                    // is kept.
                    fin.Add(V(q.X * (1 + 0.3 / rq), q.Y * (1 + 0.3 / rq), q.Z));
                }
                Polyline(c.M, fin, V(0, 0, ht / 2));
            }
        }
        Plaza(c, side * 1.8, side * 1.8);
        c.M.StageNames = new[] { "SITE", "THE TWISTED BLOCK", "THE FINS", "THE PLAZA" };
    }

    // Leaf Split Dome: an elliptic dome cut in two leaves along an S-curved gap, the second leaf lower.
    // params: [0] length, [1] width, [2] height, [3] gap
    private static void LeafSplitDome(Ctx c) {
        var P = c.P; var S = c.S; double sz = c.Sz, hz = c.Hz;
        double L = Opt(P, S, 0) * sz, w = Opt(P, S, 1) * sz, ht = Opt(P, S, 2) * hz, gap = Opt(P, S, 3) * sz;
        int n = Math.Max(30, c.N(40)), nv = 12, nr = CountOpt(P, S);
        // Leaf 0 is at full height; leaf 1 is scaled to 88% of it.
        for (int half = 0; half < 2; half++) {
            var leaf = new OrgLoft { Mat = 0, Stage = 2, Roof = true };
            var stations = new List<List<P3>>();
            double scale = half == 0 ? 1 : 0.88;
            for (int j = 0; j <= n; j++) {
                // x covers 98% of L, which keeps the sections away from the ellipse tips, where
                // edge reaches 0.
                double t = (double)j / n, x = -L / 2 * 0.98 + L * 0.98 * t;
                // edge is the ellipse's half-width at x. It is w / 2 at mid-length and about 0.2 *
                // w / 2 at the ends, where 2x / L = 0.98.
                double edge = w / 2 * Math.Sqrt(Math.Max(0, 1 - Math.Pow(2 * x / L, 2)));
                // vein is zero at both ends and at mid-length, and swings to opposite sides in
                // between.
                double vein = w * 0.18 * Math.Sin(2 * Math.PI * t) * Math.Sin(Math.PI * t);   // the S-curved split
                // Leaf 0 spans from the split plus half the gap out to +edge. Leaf 1 spans from
                // -edge to the split minus half the gap.
                double y0 = half == 0 ? vein + gap / 2 : -edge, y1 = half == 0 ? edge : vein - gap / 2;
                // Spans narrower than 0.5 are replaced by a 0.5-wide strip about their midpoint.
                // Example: y0 = 3, y1 = 2.8 become 2.65 and 3.15, so a section never flips over.
                if (y1 - y0 < 0.5) { double mid = (y0 + y1) / 2; y0 = mid - 0.25; y1 = mid + 0.25; }
                var outer = new List<P3>(); var inner = new List<P3>();
                for (int i = 0; i <= nv; i++) {
                    double yy = y0 + (y1 - y0) * i / nv;
                    // rho is the normalised elliptic radius. Beyond rho = 1, Max clamps z to 0.
                    double rho = Math.Sqrt(Math.Pow(2 * x / L, 2) + Math.Pow(2 * yy / w, 2));
                    double z = ht * scale * Math.Sqrt(Math.Max(0, 1 - rho * rho));
                    outer.Add(V(x, yy, z)); inner.Add(V(x, yy, z - 0.6 * sz));
                }
                leaf.Secs.Add(Band(outer, inner)); stations.Add(outer);
            }
            c.M.Lofts.Add(leaf);
            if (P.OSkin && nr > 0) {
                // nr / 2 is integer division per leaf, so nr = 1 gives no ribs. With nr = 6 and 41
                // stations, j = 10, 20 and 30.
                for (int f = 1; f <= nr / 2; f++) {
                    int j = (int)Math.Round((double)(stations.Count - 1) * f / (nr / 2 + 1));
                    var rr = new List<P3>(); foreach (var p in stations[j]) rr.Add(p + V(0, 0, 0.12));
                    Polyline(c.M, rr, V(0, 0, -20));
                }
            }
        }
        Plaza(c, L * 1.3, w * 1.3);
        c.M.StageNames = new[] { "SITE", "THE LEAF", "THE PANELS", "THE GARDEN" };
    }

    // Flower Hub: vaulted petals radiating from a revolved central hub.
    // params: [0] petal count, [1] petal length, [2] petal width, [3] height
    private static void FlowerHub(Ctx c) {
        var P = c.P; var S = c.S; double sz = c.Sz, hz = c.Hz;
        // The petal count is truncated from Opt; a count of 0 adds no petals.
        int np = (int)Opt(P, S, 0); double len = Opt(P, S, 1) * sz, w = Opt(P, S, 2) * sz, ht = Opt(P, S, 3) * hz;
        int n = Math.Max(20, c.N(26)), nv = 14, nr = CountOpt(P, S);
        // Petals start at 0.6 * hub, inside the drum, so they overlap it.
        double hub = w * 0.8;
        for (int a = 0; a < np; a++) {
            double th0 = 2 * Math.PI * a / np + Math.PI / 2;
            var petal = new OrgLoft { Mat = 0, Stage = 2, Roof = true };
            var stations = new List<List<P3>>();
            for (int j = 0; j <= n; j++) {
                double t = (double)j / n, r = hub * 0.6 + len * t;
                // Half-width starts at 0.55 * w / 2, and the Min keeps the sine argument at or
                // below pi. Past t = 0.85 it tapers linearly to a floor of 15%; at t = 1 it is
                // 0.55 * 0.15 of w / 2.
                double hw = w / 2 * (0.55 + 0.6 * Math.Sin(Math.PI * Math.Min(1, t * 1.15))) * (t > 0.85 ? Math.Max(0.15, (1 - t) / 0.15) : 1);
                // Height bulges from 0.75 to 1 of ht and tapers past t = 0.85 to a floor of 35%.
                double e = ht * (0.75 + 0.25 * Math.Sin(Math.PI * t)) * (t > 0.85 ? Math.Max(0.35, (1 - t) / 0.15) : 1);
                P3 cen = V(r * Math.Cos(th0), r * Math.Sin(th0), 0), across = V(-Math.Sin(th0), Math.Cos(th0), 0);
                var outer = new List<P3>(); var inner = new List<P3>();
                for (int i = 0; i <= nv; i++) {
                    double a2 = Math.PI * i / nv, z = e * Math.Pow(Math.Sin(a2), 0.75);
                    outer.Add(cen + across * (-hw * Math.Cos(a2)) + V(0, 0, z));
                    // The inner curve is 0.6 * sz narrower on each side and 0.6 * sz lower, and is
                    // clamped at 0.
                    inner.Add(cen + across * (-(hw - 0.6 * sz) * Math.Cos(a2)) + V(0, 0, Math.Max(0, z - 0.6 * sz)));
                }
                petal.Secs.Add(Band(outer, inner)); stations.Add(outer);
            }
            c.M.Lofts.Add(petal);
            if (P.OSkin && nr > 0) {
                for (int f = 1; f <= nr; f++) {
                    int k = (int)Math.Round((double)nv * f / (nr + 1));
                    var rr = new List<P3>(); foreach (var sec in stations) rr.Add(sec[k] + V(0, 0, 0.15));
                    Polyline(c.M, rr, V(0, 0, -10));   // each petal's ribs run its length
                }
            }
        }
        // The hub: a revolved drum with a domed top.
        var core = new OrgRevolve();
        // The profile runs in the XZ plane: base centre, drum edge, drum top at 0.7 ht, shoulder
        // at 0.4 * hub and 1.15 ht, then the crown on the axis at 1.2 ht.
        var prof = new List<P3> { V(0, 0, 0), V(hub, 0, 0), V(hub, 0, ht * 0.7), V(hub * 0.4, 0, ht * 1.15), V(0, 0, ht * 1.2) };
        core.Profile.Add(new OrgCurve(prof, false));
        // A second curve runs from the crown back down to the base centre, closing the profile.
        core.Profile.Add(new OrgCurve(new List<P3> { prof[prof.Count - 1], prof[0] }, false));
        core.Mat = 1; core.Stage = 1;
        c.M.Revolves.Add(core);
        Plaza(c, (len + hub) * 2.4, (len + hub) * 2.4);
        c.M.StageNames = new[] { "SITE", "THE HUB", "THE PETALS", "THE FORECOURT" };
    }

    // Contour Stack: shrinking, lobed contour layers around an open crater, with glazed bands between layers.
    // params: [0] size, [1] layer count, [2] layer height, [3] crater size (percent of the size)
    private static void ContourStack(Ctx c) {
        var P = c.P; var S = c.S; double sz = c.Sz, hz = c.Hz;
        double D = Opt(P, S, 0) * sz, lh = Opt(P, S, 2) * hz, crater = Opt(P, S, 3) / 100;
        // layers is truncated from Opt. lobes comes from CountOpt.
        int layers = (int)Opt(P, S, 1), lobes = CountOpt(P, S), nv = 96;
        // A seed of 0 is replaced by 7. A fixed seed gives the same phases on every run.
        var rnd = new Random(P.Seed == 0 ? 7 : P.Seed);
        var ph = new double[4]; for (int i = 0; i < 4; i++) ph[i] = rnd.NextDouble() * Math.PI * 2;
        for (int j = 0; j < layers; j++) {
            // t runs from 0 to 1 across the layers, and Max keeps a single layer at t = 0. shrink
            // goes from 1 down to 0.45, and rot reaches 0.18 radians.
            double t = (double)j / Math.Max(1, layers - 1), shrink = 1 - 0.55 * Math.Pow(t, 1.3), rot = 0.18 * t;
            var rim = new List<Pt2>(); var hole = new List<Pt2>();
            for (int i = 0; i < nv; i++) {
                double th = 2 * Math.PI * i / nv + rot;
                // The lobe term is multiplied by 0 when lobes = 0. Otherwise sin(ph[0]) would add
                // a constant offset. The 2-theta term adds an 8% oval.
                double r = D / 2 * shrink * (1 + 0.12 * Math.Sin(lobes * th + ph[0]) * (lobes > 0 ? 1 : 0) + 0.08 * Math.Sin(2 * th + ph[1]));
                rim.Add(new Pt2(r * Math.Cos(th) * 1.15, r * Math.Sin(th) * 0.9));
                // The crater radius grows from 0.6 to 1.2 times its base value going up. It has
                // three lobes and its centre is shifted 0.05 D in X.
                double rh = D / 2 * crater * (0.6 + 0.6 * t) * (1 + 0.1 * Math.Sin(3 * th + ph[2]));
                hole.Add(new Pt2(rh * Math.Cos(th) * 1.1 + D * 0.05, rh * Math.Sin(th) * 0.9));
            }
            // The solid part fills 82% of each layer; the glazed band takes the remaining 18%.
            double z0 = j * lh, z1 = z0 + lh * 0.82;
            var ob = new List<P3>(); var ib = new List<P3>(); var ot = new List<P3>(); var it = new List<P3>();
            foreach (var q in rim) { ob.Add(V(q.X, q.Y, z0)); ot.Add(V(q.X, q.Y, z1)); }
            foreach (var q in hole) { ib.Add(V(q.X, q.Y, z0)); it.Add(V(q.X, q.Y, z1)); }
            // A crater fraction of 0.02 or less, for example 1 percent, gives a solid slab with no
            // hole.
            if (crater > 0.02) RingLofts(c.M, new List<List<P3>> { ob, ot }, new List<List<P3>> { ib, it }, 0, 1, true, 4);
            else {
                var slab = new OrgLoft { Mat = 0, Stage = 1, Roof = true };
                slab.Secs.Add(Ring(ob)); slab.Secs.Add(Ring(ot));
                c.M.Lofts.Add(slab);
            }
            // The top layer gets no glazed band above it.
            if (j < layers - 1) {
                // The glazed band up to the next layer, set back from the rim.
                var gb = new List<P3>(); var gt = new List<P3>(); var gib = new List<P3>(); var git = new List<P3>();
                double inset = Math.Max(0.6, 1.2 * sz);
                foreach (var q in rim) {
                    double rq = Math.Sqrt(q.X * q.X + q.Y * q.Y);
                    // ko pulls each rim point inward by inset in plan, and ki pulls it a further
                    // 0.3. Example: rq = 20 and inset = 1.2 give ko = 0.94 and ki = 0.925. Points
                    // within 2 * inset of the origin use the fixed factors instead.
                    double ko = rq > inset * 2 ? (rq - inset) / rq : 0.5;
                    double ki = rq > inset * 2 ? (rq - inset - 0.3) / rq : 0.48;
                    // The glass runs from the top of the solid part to the base of the next layer.
                    gb.Add(V(q.X * ko, q.Y * ko, z1)); gt.Add(V(q.X * ko, q.Y * ko, z0 + lh));
                    gib.Add(V(q.X * ki, q.Y * ki, z1)); git.Add(V(q.X * ki, q.Y * ki, z0 + lh));
                }
                RingLofts(c.M, new List<List<P3>> { gb, gt }, new List<List<P3>> { gib, git }, 1, 1, false, 4);
            }
        }
        Plaza(c, D * 1.5, D * 1.3);
        c.M.StageNames = new[] { "SITE", "THE LAYERS", "THE CRATER", "THE GROUND" };
    }

    // Sail Tower Ring: a glazed tower with a sail-shaped fin, inside an open ring building.
    // params: [0] tower height, [1] tower width, [2] sail reach, [3] ring diameter
    private static void SailTowerRing(Ctx c) {
        var P = c.P; var S = c.S; double sz = c.Sz, hz = c.Hz;
        double ht = Opt(P, S, 0) * hz, tw = Opt(P, S, 1) * sz, reach = Opt(P, S, 2) * sz, dia = Opt(P, S, 3) * sz;
        int nr = CountOpt(P, S);
        var tower = new OrgLoft { Mat = 1, Stage = 2 };
        {
            int n = Math.Max(16, c.N(20));
            for (int j = 0; j <= n; j++) {
                double t = (double)j / n, z = ht * t;
                // The taper reaches 0.7025 at t = 0.85. The top section then falls linearly from
                // 0.7 towards a 0.05 floor at t = 1.
                double r = tw / 2 * (t < 0.85 ? 1 - 0.35 * t : Math.Max(0.05, (1 - t) / 0.15 * 0.7));   // tapering, then a pointed top
                var ring = new List<P3>();
                // Each ring is an ellipse, r in X and 0.6 r in Y.
                for (int i = 0; i < 32; i++) { double th = 2 * Math.PI * i / 32; ring.Add(V(r * Math.Cos(th), r * 0.6 * Math.Sin(th), z)); }
                tower.Secs.Add(Ring(ring));
            }
        }
        c.M.Lofts.Add(tower);
        var sail = new OrgLoft { Mat = 0, Stage = 2, Roof = true };
        int ns = Math.Max(20, c.N(24));
        var edges = new List<List<P3>>();
        for (int j = 0; j <= ns; j++) {
            double t = (double)j / ns, z = ht * 0.92 * t;
            // xo is the sail's outer edge. Both factors vanish at t = 0 and t = 1, so there it is
            // -tw / 2. At t = 0.5 the sail reaches about 0.32 of its reach beyond that.
            double xo = -tw / 2 - reach * Math.Pow(1 - t, 1.6) * Math.Sin(Math.PI * (0.15 + 0.85 * (1 - t)));
            // The sail is 2.4 thick (y from -1.2 to 1.2). Its inner edge is at -0.45 tw, inside
            // the tower's half-width.
            var a = new List<P3> { V(-tw * 0.45, -1.2, z), V(xo, -1.2, z) };
            var b = new List<P3> { V(-tw * 0.45, 1.2, z), V(xo, 1.2, z) };
            sail.Secs.Add(Band(a, b));
            edges.Add(a);
        }
        c.M.Lofts.Add(sail);
        var ringB = new OrgLoft { Mat = 0, Stage = 1 };
        // gap is the ring's opening in radians.
        double ri = dia / 2 * 0.78, ro = dia / 2, gap = 0.55;
        {
            int n = Math.Max(40, c.N(60));
            for (int j = 0; j <= n; j++) {
                // th skips an arc of width gap centred on -pi/2, so the opening faces -Y.
                double th = gap / 2 + (2 * Math.PI - gap) * j / n - Math.PI / 2;   // the ring opens towards the front
                // The wall height runs from 0.6 to 1 times 12 hz. It peaks at j = n / 2, which
                // lies at +pi/2, opposite the opening.
                double e = 12 * hz * (0.6 + 0.4 * Math.Sin(Math.PI * j / n));
                // A four-point section: inner and outer feet, the outer top at e, and the inner
                // top at 0.8 e, so the roof slopes down inward.
                ringB.Secs.Add(Poly(new List<P3> { V(ri * Math.Cos(th), ri * Math.Sin(th), 0), V(ro * Math.Cos(th), ro * Math.Sin(th), 0), V(ro * Math.Cos(th), ro * Math.Sin(th), e), V(ri * Math.Cos(th), ri * Math.Sin(th), e * 0.8) }));
                // Mullions are placed every n * 2 / nr stations. With n = 60 and nr = 10 that is
                // every 12th, j = 0 to 60, giving 6 mullions 1% outside the outer wall.
                if (P.OSkin && nr > 0 && j % Math.Max(1, n * 2 / Math.Max(1, nr)) == 0)
                    Seg(c.M, V(ro * 1.01 * Math.Cos(th), ro * 1.01 * Math.Sin(th), 0), V(ro * 1.01 * Math.Cos(th), ro * 1.01 * Math.Sin(th), e), V(Math.Cos(th), Math.Sin(th), 0));
            }
        }
        c.M.Lofts.Add(ringB);
        if (P.OSkin && nr > 0) {
            // One segment joins each consecutive pair of outer sail points on the y = -1.2 face,
            // lifted 0.1.
            for (int j = 0; j + 1 < edges.Count; j++)
                Seg(c.M, edges[j][1] + V(0, 0, 0.1), edges[j + 1][1] + V(0, 0, 0.1), V(0, -1, 0));
        }
        if (P.OBase) {                               // the marina basin inside the ring
            // The basin's radius is 98% of the ring's inner radius.
            var foot = new List<Pt2>(); for (int i = 0; i < 64; i++) { double th = 2 * Math.PI * i / 64; foot.Add(new Pt2(ri * 0.98 * Math.Cos(th), ri * 0.98 * Math.Sin(th))); }
            c.M.Lofts.Add(Prism(foot, -0.5, 0, 3, 3));
        }
        c.M.StageNames = new[] { "SITE", "THE RING", "THE TOWER AND THE SAIL", "THE MARINA" };
    }

    /// <summary>
    /// True only for values whose integer lies in 42..63, inclusive of both ends.
    /// </summary>
    public static bool IsHouse(WorldOrganic k) {
        return (int)k >= 42 && (int)k <= 63;
    }

    public static string HouseCategory(WorldOrganic k) {
        // Integers 42–49 and 50–57 get the first two labels. Every other value, including one for
        // which IsHouse is false, gets the last label.
        if ((int)k >= 42 && (int)k <= 49) return "American houses";
        if ((int)k >= 50 && (int)k <= 57) return "Villas";
        return "Palaces";
    }
}

}
