/*
 * Builds plan outlines and MassBlock lists for several tower and podium forms, plus helpers for
 * slabs, hidden-point tests and copies. Outlines are made as 2D point lists, often by unioning
 * Clipper paths and keeping the largest piece, and are then turned counter-clockwise. Tower block
 * builders pass points through Place and pair a Bottom ring with a Top ring of the same count and
 * order. Hidden depends on that pairing, since it interpolates between matched vertices to cut a
 * section at a given height. Podium geometry uses its own rotate-and-offset transform. CopyOffsets
 * and ForCopies then repeat finished segments along a row yawed with the body, turning every
 * second copy when mirroring is set.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    // MassFormModel: given a Mass Form and its parameters, return a block list
    //    Each block: a bottom ring and a top ring (counter-clockwise, world coordinates)
    public static partial class MassFormModel
    {
        // Outer minus plan -> slabs: CCW outer ring + CW holes, islands inside holes walked recursively
        private static List<List<List<Pt2>>> Slabs(PathsD outer, PathsD plan)
        {
            // Each result entry is one slab: its outer ring first (counter-clockwise), then its
            // hole rings (clockwise).
            var result = new List<List<List<Pt2>>>();
            var t = new PolyTreeD();
            // The tree form keeps nesting, so holes sit under their outer polygon and islands sit
            // under their holes; the last argument is Clipper's decimal precision for double
            // coordinates.
            Clipper.BooleanOp(ClipType.Difference, outer, plan, t, FillRule.NonZero, 4);
            Action<PolyPathD> walk = null!;
            // The recursion through holes is what picks up islands: a hole's own children are
            // outer polygons again and become separate slabs.
            walk = node =>
            {
                for (int i = 0; i < node.Count; i++)
                {
                    var ch = node[i];
                    // Children with fewer than three points are skipped together with everything
                    // nested under them.
                    if (ch.Polygon == null || ch.Polygon.Count < 3) continue;
                    var rings = new List<List<Pt2>> { Pts(ch.Polygon, true) };
                    for (int j = 0; j < ch.Count; j++)
                    {
                        var hole = ch[j];
                        if (hole.Polygon != null && hole.Polygon.Count >= 3) rings.Add(Pts(hole.Polygon, false));
                        // This recursion happens even for holes too small to be added, so islands
                        // inside them are still found.
                        walk(hole);
                    }
                    // The area test runs after the holes have been walked, so a sliver outer ring
                    // is dropped but islands below it are already collected.
                    if (Math.Abs(Clipper.Area(ch.Polygon)) > 1e-4) result.Add(rings);
                }
            };
            walk(t);
            return result;
        }

        /// <summary>
        /// Merges consecutive points whose summed |dx|+|dy| is 0.005 or less, drops trailing points
        /// that repeat the first while more than three remain, then sets the requested winding.
        /// Orientation is read from the unsimplified path: with Clipper.Area -50 and ccw true,
        /// (false != true) holds and the list is reversed.
        /// </summary>
        private static List<Pt2> Pts(PathD q, bool ccw)
        {
            var simple = new List<Pt2>();
            foreach (var pt in q)
            {
                var v = new Pt2(pt.x, pt.y);
                if (simple.Count == 0 || Math.Abs(simple[simple.Count - 1].X - v.X) + Math.Abs(simple[simple.Count - 1].Y - v.Y) > 0.005) simple.Add(v);
            }
            while (simple.Count > 3 && Math.Abs(simple[simple.Count - 1].X - simple[0].X) + Math.Abs(simple[simple.Count - 1].Y - simple[0].Y) <= 0.005) simple.RemoveAt(simple.Count - 1);
            if ((Clipper.Area(q) > 0) != ccw) simple.Reverse();
            return simple;
        }

        private static double Dist2(P3 a, P3 b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Closed-ring perimeter: the modulo adds the edge from the last point back to the first,
        /// and an empty ring gives 0.
        /// </summary>
        private static double Perim(List<P3> r)
        {
            double s = 0;
            for (int i = 0; i < r.Count; i++) s += Dist2(r[i], r[(i + 1) % r.Count]);
            return s;
        }

        /// <summary>
        /// Tells whether q lies strictly inside any block other than index self. Each block is
        /// treated as a loft between matching Bottom and Top vertices, with its z range taken from
        /// the first vertex of each ring.
        /// </summary>
        private static bool Hidden(List<MassBlock> blocks, int self, P3 q)
        {
            for (int k = 0; k < blocks.Count; k++)
            {
                if (k == self) continue;
                var b = blocks[k];
                int n = Math.Min(b.Bottom.Count, b.Top.Count);
                double z0 = b.Bottom[0].Z, z1 = b.Top[0].Z;
                // Blocks with fewer than three vertices are skipped, as are blocks whose z range,
                // shrunk by 0.01 at each end, does not hold q.Z. A point on a shared floor or roof
                // therefore never counts as hidden.
                if (n < 3 || q.Z <= z0 + 0.01 || q.Z >= z1 - 0.01) continue;
                // t is q's fraction of the block height: z0 0, z1 10 and q.Z 5 give 0.5, so each
                // section vertex lies halfway between its bottom and top counterparts. The 1e-9
                // floor keeps a flat block from dividing by zero.
                double t = (q.Z - z0) / Math.Max(1e-9, z1 - z0);
                bool inside = false;
                // Even-odd ray cast toward +X on the interpolated section. The division runs only
                // when the edge straddles q.Y, so by - ay is never zero there.
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    double ax = b.Bottom[i].X + (b.Top[i].X - b.Bottom[i].X) * t, ay = b.Bottom[i].Y + (b.Top[i].Y - b.Bottom[i].Y) * t;
                    double bx = b.Bottom[j].X + (b.Top[j].X - b.Bottom[j].X) * t, by = b.Bottom[j].Y + (b.Top[j].Y - b.Bottom[j].Y) * t;
                    if ((ay > q.Y) != (by > q.Y) && q.X < (bx - ax) * (q.Y - ay) / (by - ay + 0.0) + ax) inside = !inside;
                }
                if (inside) return true;
            }
            return false;
        }

        // Burj-like plan: hexagonal core plus up to three rounded wings at 120°, each wing's length set by its fraction
        private static List<Pt2> BurjPlan(double scale, double fa, double fb, double fc)
        {
            var paths = new PathsD();
            var core = new PathD();
            // Core hexagon of circumradius BkCore, with vertices at 30° plus multiples of 60°.
            for (int i = 0; i < 6; i++)
            {
                double a = Math.PI / 6 + i * Math.PI / 3;
                core.Add(new PointD(Math.Cos(a) * BkCore, Math.Sin(a) * BkCore));
            }
            paths.Add(core);
            double[] f = { fa, fb, fc };
            for (int i = 0; i < 3; i++)
            {
                if (f[i] <= 1e-6) continue; // wing fully set back
                // Wing reach grows linearly with its fraction before scaling: f 1 gives 16.9 +
                // 43.1 = 60, and f 0.5 gives about 38.45.
                double winger = 16.900000000000002 + 43.099999999999994 * Math.Min(1.0, f[i]);
                double a = Math.PI / 2 - i * 2 * Math.PI / 3; // wing pushes straight away from that side of the core
                // Wings 0, 1 and 2 point at 90°, -30° and -150°; u points outward and p is its
                // left perpendicular.
                double ux = Math.Cos(a), uy = Math.Sin(a);
                double px = -uy, py = ux;
                double hw = BkHalfW, sw = 11.48;
                // Straight length before the rounded tip. Since winger is at least 16.9 and sw is
                // 11.48, len stays positive, at about 48.52 for a full wing.
                double len = Math.Max(0, winger - sw);
                // The outline starts at half width BkHalfW beside the core and widens to sw where
                // the tip begins. The loop adds 15 points of a half-ellipse cap, sw across and
                // 0.9·sw outward, which reaches len + 0.9·sw on the axis at s = 8.
                var w = new PathD { new PointD(px * hw, py * hw), new PointD(ux * len + px * sw, uy * len + py * sw) };
                for (int s = 1; s < 16; s++)
                {
                    double aa = Math.PI / 2 - Math.PI * s / 16;
                    w.Add(new PointD(ux * (len + Math.Cos(aa) * sw * 0.9) + px * Math.Sin(aa) * sw, uy * (len + Math.Cos(aa) * sw * 0.9) + py * Math.Sin(aa) * sw));
                }
                w.Add(new PointD(ux * len - px * sw, uy * len - py * sw));
                w.Add(new PointD(-px * hw, -py * hw));
                paths.Add(w);
            }
            // Every path is made positive before the NonZero union, so where core and wings
            // overlap their windings add instead of cancelling.
            for (int i = 0; i < paths.Count; i++) if (Clipper.Area(paths[i]) < 0) paths[i].Reverse();
            var u = Clipper.Union(paths, FillRule.NonZero);
            PathD biggest = null!;
            double big = 0;
            // Only the largest union piece is kept, so a detached fragment is dropped; an empty
            // union yields an empty list.
            foreach (var c in u)
            {
                double a = Math.Abs(Clipper.Area(c));
                if (a > big) { big = a; biggest = c; }
            }
            var res = new List<Pt2>();
            if (biggest != null)
            {
                foreach (var p in biggest) res.Add(new Pt2(p.x * scale, p.y * scale));
            }
            if (res.Count >= 3 && LayoutEngine.SignedArea(res) < 0) res.Reverse();
            return res;
        }

        private static List<MassBlock> BurjBlocks(MassFormParameters p)
        {
            var blocks = new List<MassBlock>();
            // Plan scale follows the width over 96, and every height scales by mk, the tower
            // height over 585.4. A height of 585.4 gives mk 1 and a podium top of 80.
            double scale = Math.Max(0.1, p.Width / 96.0);
            double tower = Math.Max(50, p.Height);
            double mk = tower / 585.4;
            double podium = 80 * mk;
            double[] f = { 1, 1, 1 };
            double z = 0;
            // Straight extrusion: the top ring reuses the placed bottom XY at z1, so walls are
            // vertical and the rings match vertex for vertex.
            Func<List<Pt2>, double, double, MassBlock> add = (o, z0, z1) =>
            {
                var blk = new MassBlock { Bottom = new List<P3>(), Top = new List<P3>() };
                foreach (var q in o)
                {
                    var b = Place(p, q, 0, z0);
                    blk.Bottom.Add(b);
                    blk.Top.Add(new P3(b.X, b.Y, z1));
                }
                return blk;
            };
            // 27 storeys above the podium, one wing stepping back per storey in turn
            const int STOREYS = 27;
            for (int i = 0; i <= STOREYS; i++)
            {
                // i = 0 gives the podium top, so the first block runs from 0 to there with all
                // wings full. Later tops follow a 0.9 power curve, so the steps shrink going up:
                // with mk 1, step one ends near 106 and the last step is about 17 tall.
                var nz = i < STOREYS
                    ? podium + (tower - podium) * Math.Pow(i / (double)STOREYS, 0.9)
                    : tower;
                // Steps of 0.5 or less make no block, yet z still advances to nz.
                if (nz - z > 0.5) blocks.Add(add(BurjPlan(scale, f[0], f[1], f[2]), z, nz));
                z = nz;
                if (i < STOREYS)
                {
                    // Wings retreat in turn (0, 1, 2, 0, ...), so each is cut nine times over the
                    // 27 storeys and ends near zero, under the 1e-6 skip. The final block is then
                    // the bare core.
                    int bw = i % 3;
                    f[bw] = Math.Max(0, f[bw] - 1.0 / 9.0); // wing finishes its retreat by the top
                }
            }
            // top: shrinking hexagonal core blocks, then the spire
            double tipH = 739.4 * mk, overlapTop = 828 * mk;
            var mir = new List<Pt2>();
            for (int i = 0; i < 6; i++)
            {
                double a = Math.PI / 6 + i * Math.PI / 3;
                mir.Add(new Pt2(Math.Cos(a) * BkCore * scale, Math.Sin(a) * BkCore * scale));
            }
            int topN = 6;
            // The six tiers interpolate height and core scale linearly. Tier 0 has scale 1.0 at
            // its bottom and 1 - 0.72/6 = 0.88 at its top, and the sixth tier ends at 0.28 at
            // tipH.
            double za = z, zb = tipH;
            double ka = 1.0, kb = 0.28;
            for (int L = 0; L < topN; L++)
            {
                double z0 = za + (zb - za) * L / topN, z1 = za + (zb - za) * (L + 1) / topN;
                double k0 = ka + (kb - ka) * L / topN, k1 = ka + (kb - ka) * (L + 1) / topN;
                var blk = new MassBlock { Bottom = new List<P3>(), Top = new List<P3>() };
                foreach (var pt in mir)
                {
                    // Bottom and top are placed separately at different scales, so these walls
                    // taper, unlike the storey blocks.
                    var b = Place(p, new Pt2(pt.X * k0, pt.Y * k0), 0, z0);
                    blk.Bottom.Add(b);
                    var t = Place(p, new Pt2(pt.X * k1, pt.Y * k1), 0, z1);
                    blk.Top.Add(t);
                }
                blocks.Add(blk);
            }
            // The spire starts at tipH with the last tier's 0.28 scale, so it sits flush on it,
            // and narrows to 0.04 at overlapTop.
            var upper = new MassBlock { Bottom = new List<P3>(), Top = new List<P3>() };
            foreach (var pt in mir)
            {
                var b = Place(p, new Pt2(pt.X * kb, pt.Y * kb), 0, zb);
                upper.Bottom.Add(b);
                var t = Place(p, new Pt2(pt.X * 0.04, pt.Y * 0.04), 0, overlapTop);
                upper.Top.Add(t);
            }
            blocks.Add(upper);
            return blocks;
        }

        // YOutline: three wings at 120° around the center, unioned, scaled by W x D
        private static List<Pt2> YOutline(double W, double D, double wing)
        {
            const double coreR = 0.5;
            // Each arm is a rectangle of half-width uLen running from 0.7·uLen behind the centre
            // out to coreR, so the three arms overlap at the centre. For wing 1, uLen is 0.3, each
            // arm spans -0.21 to 0.5 lengthwise and 0.6 across.
            double uLen = wing * coreR * 0.6;
            var paths = new PathsD();
            for (int i = 0; i < 3; i++)
            {
                // Arm directions are 90°, 210° and 330°.
                double a = Math.PI / 2 + i * 2 * Math.PI / 3;
                double ux = Math.Cos(a), uy = Math.Sin(a);
                double px = -uy, py = ux;
                double inner = -uLen * 0.7;
                paths.Add(new PathD { new PointD(ux * inner + px * uLen, uy * inner + py * uLen), new PointD(ux * inner - px * uLen, uy * inner - py * uLen), new PointD(ux * coreR - px * uLen, uy * coreR - py * uLen), new PointD(ux * coreR + px * uLen, uy * coreR + py * uLen) });
            }
            // The largest union piece is stretched by W and D, so the Y is distorted when they
            // differ. Its winding is whatever the union returns.
            var u = Clipper.Union(paths, FillRule.NonZero);
            PathD biggest = null!;
            double big = 0;
            foreach (var c in u)
            {
                double a = Math.Abs(Clipper.Area(c));
                if (a > big) { big = a; biggest = c; }
            }
            var res = new List<Pt2>();
            if (biggest != null)
            {
                foreach (var p in biggest) res.Add(new Pt2(p.x * W, p.y * D));
                return res;
            }
            return res;
        }

        // Wing setback: points outside the core radius are pulled toward it, by the wing's progress at height fraction t
        private static void WingAt(MassFormParameters p, ref double x, ref double y, double t)
        {
            // wa is the angle of arm 0: +Y for three-armed and polygonal bases, +X for the cross.
            double wa = Math.PI / 2;
            int arms;
            switch (p.Base)
            {
                case MassBase.Triangle: case MassBase.YShape: case MassBase.Trefoil: arms = 3; break;
                case MassBase.Cross: arms = 4; wa = 0; break;
                case MassBase.Polygon: case MassBase.Star: arms = Math.Max(3, Math.Min(16, p.Sides)); break;
                // Other bases have no wings, and the point is left unchanged.
                default: return;
            }
            // Coordinates are normalized by the half width and half depth (at least 0.25 each), so
            // the 0.3 core radius is relative to the footprint; points within it are never moved.
            double hw = Math.Max(0.25, p.Width / 2), hd = Math.Max(0.25, p.Depth / 2);
            double nx = x / hw, ny = y / hd, nr = Math.Sqrt(nx * nx + ny * ny);
            if (nr > 0.3)
            {
                double step = 2 * Math.PI / arms;
                int si = (int)Math.Round((Math.Atan2(ny, nx) - wa) / step); // nearest wing direction
                // Wraps the rounded index into 0..arms-1. With three arms, wa 90° and a point at
                // 0°, (0 - 90°)/120° = -0.75 rounds to -1, which wraps to arm 2.
                si = ((si % arms) + arms) % arms;
                double amount;
                // Stepped mode: the height is split into Blocks bands, and arm si gets a turn at
                // band si and again every arms bands. Each turn adds 1/per, where per is
                // Blocks/arms rounded up. With 3 arms, 6 blocks and t 0.5 (band 3, per 2), arm 0
                // has had two turns (amount 1) and arms 1 and 2 one each (0.5).
                if (p.Blocks > 0)
                {
                    int bi = p.Blocks;
                    int myBlk = Math.Min(bi - 1, (int)Math.Floor(t * bi));
                    int wingIdx = myBlk >= si ? (myBlk - si) / arms + 1 : 0;
                    int per = Math.Max(1, (bi + arms - 1) / arms);
                    amount = Math.Min(1.0, wingIdx / (double)per);
                }
                else
                {
                    double td = si / (3.0 * arms);
                    amount = Math.Max(0, Math.Min(1.0, (t - td) / Math.Max(0.05, 1.0 - td)));
                }
                // WingSetback is capped at 0.95, so k stays at least 0.05 and an arm never shrinks
                // all the way into the core.
                double k = 1.0 - Math.Min(0.95, p.WingSetback) * amount;
                // Only the part of the normalized radius beyond 0.3 is scaled by k, and the
                // direction is kept: nr 1 and k 0.5 give s 0.65, which multiplies both x and y.
                double s = (0.3 + (nr - 0.3) * k) / nr;
                x *= s;
                y *= s;
            }
        }

        // relative heights of the 3x3 tube bundle, by style
        private static double[] TubeHeights(MassFormParameters p)
        {
            // Each array holds nine height fractions indexed gy·3 + gx, the same order Tubes reads
            // them in.
            switch (p.TubeStyle)
            {
                case 1: // rising around the perimeter, center tallest
                    {
                        var h = new double[9];
                        // Perimeter cells in walking order rise from 0.35 at cell 0 in steps of
                        // 0.6/7, ending with 0.95 at cell 3.
                        var ring = new[] { 0, 1, 2, 5, 8, 7, 6, 3 };
                        for (int i = 0; i < 8; i++) h[ring[i]] = 0.35 + 0.6 * i / 7.0;
                        h[4] = 1.0;
                        return h;
                    }
                case 2: return new[] { 0.45, 0.7, 0.45, 0.7, 1.0, 0.7, 0.45, 0.7, 0.45 };
                case 3: // seeded random heights, then one tube at full height
                    {
                        // A seeded Random repeats the heights for the same Seed. Heights range
                        // from 0.35 to 1.0, and setting one random cell to 1.0 ensures at least
                        // one tube reaches full height.
                        var rnd = new Random(p.Seed * 13 + 1);
                        var h = new double[9];
                        for (int i = 0; i < 9; i++) h[i] = 0.35 + 0.65 * rnd.NextDouble();
                        h[rnd.Next(9)] = 1.0;
                        return h;
                    }
                default: return new[] { 0.46, 0.61, 0.83, 0.61, 1.0, 0.83, 0.83, 1.0, 0.46 };
            }
        }

        private static List<MassBlock> Tubes(MassFormParameters p)
        {
            var blocks = new List<MassBlock>();
            // Sizes are floored at 1 and floor height at 1.5, so cells and height rounding never
            // degenerate.
            double W = Math.Max(1, p.Width), D = Math.Max(1, p.Depth), H = Math.Max(1, p.Height);
            double floor = Math.Max(1.5, p.FloorHeight);
            double[] hgt = TubeHeights(p);
            for (int gy = 0; gy < 3; gy++)
                for (int gx = 0; gx < 3; gx++)
                {
                    // Cell (gx, gy) covers a third of W and a third of D, counted from the -W/2,
                    // -D/2 corner.
                    double x0 = -W / 2 + gx * W / 3, y0 = -D / 2 + gy * D / 3;
                    // Tube height snaps to whole floors, at least one: H 100, floor 3.5 and
                    // fraction 0.46 give 46/3.5 ≈ 13.14, which rounds to 13 floors, or 45.5.
                    double tz = Math.Max(floor, Math.Round(hgt[gy * 3 + gx] * H / floor) * floor);
                    var plan = new List<Pt2> { new Pt2(x0, y0), new Pt2(x0 + W / 3, y0), new Pt2(x0 + W / 3, y0 + D / 3), new Pt2(x0, y0 + D / 3) };
                    var blk = new MassBlock { Bottom = new List<P3>(), Top = new List<P3>() };
                    // Every tube rises from z 0, and the top ring reuses the placed bottom XY.
                    foreach (var q in plan)
                    {
                        var b = Place(p, q, 0, 0);
                        blk.Bottom.Add(b);
                        blk.Top.Add(new P3(b.X, b.Y, tz));
                    }
                    blocks.Add(blk);
                }
            return blocks;
        }

        // ---- Podium ----

        private static List<Pt2> PodiumOutline(MassFormParameters p, double W, double D, out bool sharp)
        {
            // sharp reports whether the outline still has real corners; PodiumRound is applied
            // below only then. Curved shapes set it false.
            sharp = true;
            const int N = 64;
            var pts = new List<Pt2>();
            switch (p.Podium)
            {
                case MassPodium.SameShape:
                    bool ok;
                    // SameShape starts from the body outline rather than W and D and applies
                    // PodiumScale itself. When BaseOutline reports ok false, the outline is
                    // resampled to 48 points and left unrounded.
                    pts = BaseOutline(p, out ok);
                    if (!ok) pts = Resample(pts, 48);
                    double pk = Math.Max(1, p.PodiumScale);
                    for (int i = 0; i < pts.Count; i++) pts[i] = new Pt2(pts[i].X * pk, pts[i].Y * pk);
                    sharp = ok;
                    break;
                case MassPodium.Rounded:
                    // Corner radius is 18% of the shorter side.
                    pts = Resample(Rounded(Rect(W, D), Math.Min(W, D) * 0.18), 48);
                    sharp = false;
                    break;
                case MassPodium.Circle:
                    for (int i = 0; i < N; i++)
                    {
                        double a = 2 * Math.PI * i / N;
                        pts.Add(new Pt2(Math.Cos(a) * W / 2, Math.Sin(a) * W / 2));
                    }
                    sharp = false;
                    break;
                case MassPodium.Ellipse:
                    for (int i = 0; i < N; i++)
                    {
                        double a = 2 * Math.PI * i / N;
                        pts.Add(new Pt2(Math.Cos(a) * W / 2, Math.Sin(a) * D / 2));
                    }
                    sharp = false;
                    break;
                case MassPodium.Triangle:
                    // Only the triangle is enlarged, by 1.25, so its footprint is comparable.
                    pts = RegularPolygon(3, W * 1.25, D * 1.25);
                    break;
                case MassPodium.Hexagon:
                    pts = RegularPolygon(6, W, D);
                    break;
                case MassPodium.Octagon:
                    pts = RegularPolygon(8, W, D);
                    break;
                case MassPodium.LShape:
                    // The shape tables are alternating x, y values in the -0.5..0.5 range,
                    // stretched by W and D through Scale.
                    pts = Scale(new[] { -0.5, -0.5, 0.5, -0.5, 0.5, -0.05, 0.12, -0.05, 0.12, 0.5, -0.5, 0.5 }, W, D);
                    break;
                case MassPodium.UShape:
                    pts = Scale(new[] { -0.5, -0.5, 0.5, -0.5, 0.5, 0.5, 0.2, 0.5, 0.2, -0.05, -0.2, -0.05, -0.2, 0.5, -0.5, 0.5 }, W, D);
                    break;
                case MassPodium.TShape:
                    pts = Scale(new[] { -0.2, -0.5, 0.2, -0.5, 0.2, 0.1, 0.5, 0.1, 0.5, 0.5, -0.5, 0.5, -0.5, 0.1, -0.2, 0.1 }, W, D);
                    break;
                case MassPodium.Cross:
                    pts = Scale(new[] { -0.2, -0.5, 0.2, -0.5, 0.2, -0.2, 0.5, -0.2, 0.5, 0.2, 0.2, 0.2, 0.2, 0.5, -0.2, 0.5, -0.2, 0.2, -0.5, 0.2, -0.5, -0.2, -0.2, -0.2 }, W, D);
                    break;
                case MassPodium.Crescent:
                    {
                        int half = N / 2;
                        // An outer elliptical arc from -0.8π to 0.8π through +X (33 points), then
                        // back along a smaller arc centred at -0.22·W without its end points. The
                        // band between them is thickest on the +X side, about 0.42·W.
                        for (int i = 0; i <= half; i++)
                        {
                            double a = -Math.PI * 0.8 + Math.PI * 1.6 * i / half;
                            pts.Add(new Pt2(Math.Cos(a) * W / 2, Math.Sin(a) * D / 2));
                        }
                        for (int i = half - 1; i >= 1; i--)
                        {
                            double a = -Math.PI * 0.8 + Math.PI * 1.6 * i / half;
                            pts.Add(new Pt2(Math.Cos(a) * W * 0.3 - W * 0.22, Math.Sin(a) * D * 0.34));
                        }
                        sharp = false;
                        break;
                    }
                case MassPodium.Wave:
                    {
                        // Bottom and top edges are sine waves of amplitude 0.1·D over one and a
                        // half periods. The top is shifted by 1.2 radians, so the band's thickness
                        // varies along X.
                        int half = 32;
                        double amp = D * 0.1;
                        for (int i = 0; i <= half; i++)
                        {
                            double x = -W / 2 + W * i / half;
                            pts.Add(new Pt2(x, -D / 2 + amp * Math.Sin(3 * Math.PI * i / half)));
                        }
                        for (int i = half; i >= 0; i--)
                        {
                            double x = -W / 2 + W * i / half;
                            pts.Add(new Pt2(x, D / 2 + amp * Math.Sin(3 * Math.PI * i / half + 1.2)));
                        }
                        sharp = false;
                        break;
                    }
                case MassPodium.Trapezoid:
                    pts = Scale(new[] { -0.5, -0.5, 0.5, -0.5, 0.32, 0.5, -0.32, 0.5 }, W, D);
                    break;
                case MassPodium.Star:
                    // Sixteen points alternating radius 1.0 and 0.78, starting at +Y, make an
                    // eight-pointed star; sharp stays true, so it can be rounded.
                    for (int i = 0; i < 16; i++)
                    {
                        double a = Math.PI / 2 + Math.PI * i / 8;
                        double r = (i % 2 == 0) ? 1.0 : 0.78;
                        pts.Add(new Pt2(Math.Cos(a) * W / 2 * r, Math.Sin(a) * D / 2 * r));
                    }
                    break;
                case MassPodium.Organic:
                    {
                        // Four seeded harmonics of orders 2 to 5 perturb the radius. Their largest
                        // possible total is 0.18 + 0.09 + 0.06 + 0.045 = 0.375, so r stays between
                        // 0.625 and 1.375 and never reaches the centre.
                        var rnd = new Random(p.Seed + 101);
                        var amp = new double[4];
                        var phase = new double[4];
                        for (int k = 0; k < 4; k++)
                        {
                            amp[k] = 0.12 / (k + 1) * (0.5 + rnd.NextDouble());
                            phase[k] = rnd.NextDouble() * Math.PI * 2;
                        }
                        for (int i = 0; i < N; i++)
                        {
                            double a = 2 * Math.PI * i / N;
                            double r = 1.0;
                            for (int k = 0; k < 4; k++) r += amp[k] * Math.Sin((k + 2) * a + phase[k]);
                            pts.Add(new Pt2(Math.Cos(a) * W / 2 * r, Math.Sin(a) * D / 2 * r));
                        }
                        sharp = false;
                        break;
                    }
                default:
                    pts = Rect(W, D);
                    break;
            }
            // The fillet radius is at most 0.45 of the shortest edge, under half, so fillets at
            // the two ends of an edge cannot overlap. A 40 by 20 rectangle with PodiumRound 1 gets
            // radius 9.
            if (sharp && p.PodiumRound > 0.001)
            {
                double minEdge = double.MaxValue;
                for (int i = 0; i < pts.Count; i++)
                {
                    var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                    minEdge = Math.Min(minEdge, Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)));
                }
                pts = Rounded(pts, Math.Min(1.0, p.PodiumRound) * minEdge * 0.45);
                sharp = false;
            }
            // Outlines are returned counter-clockwise whatever their source winding.
            if (LayoutEngine.SignedArea(pts) < 0) pts.Reverse();
            return pts;
        }

        public static List<MassBlock> PodiumBlocks(MassFormParameters p)
        {
            var blocks = new List<MassBlock>();
            // None, or a height of 0.5 or less, yields an empty list.
            if (p.Podium == MassPodium.None || p.PodiumHeight <= 0.5) return blocks;
            double H = BodyTop(p);
            // Podium height is capped at 60% of BodyTop: PodiumHeight 50 with BodyTop 60 gives 36.
            double ph = Math.Min(p.PodiumHeight, H * 0.6);
            double pk = Math.Max(1, p.PodiumScale);
            double W = p.Width * pk, D = p.Depth * pk;
            // Offsets are negated. U and crescent shapes get an extra shift of 0.3·D or 0.3·W,
            // applied after the podium rotation and before the body rotation.
            double ox = -p.PodiumOffsetX, oy = -p.PodiumOffsetY;
            if (p.Podium == MassPodium.UShape) oy += D * 0.3;
            if (p.Podium == MassPodium.Crescent) ox -= W * 0.3;
            double rot = p.Rotation * Math.PI / 180.0, cr = Math.Cos(rot), sr = Math.Sin(rot);
            double pr = p.PodiumRotation * Math.PI / 180.0, cp = Math.Cos(pr), sp = Math.Sin(pr);
            // Local points are turned by PodiumRotation, shifted by the offset, then turned by the
            // body Rotation about the origin; this transform does not go through Place.
            Func<Pt2, Pt2> place = q =>
            {
                double px = q.X * cp - q.Y * sp + ox, py = q.X * sp + q.Y * cp + oy;
                return new Pt2(px * cr - py * sr, px * sr + py * cr);
            };
            Action<List<Pt2>, double, double> add = (o, z0, z1) =>
            {
                var blk = new MassBlock { Bottom = new List<P3>(), Top = new List<P3>() };
                foreach (var q in o)
                {
                    var b = place(q);
                    blk.Bottom.Add(new P3(b.X, b.Y, z0));
                    blk.Top.Add(new P3(b.X, b.Y, z1));
                }
                blocks.Add(blk);
            };
            if (p.Podium == MassPodium.Courtyard)
            {
                // Courtyard: four bars of thickness max(4, 0.2·min(W, D)). The long bars span the
                // full width and the side bars fit between them, so none overlap; W 60 and D 40
                // give thickness 8. PodiumTiers has no effect here.
                double th = Math.Max(4, Math.Min(W, D) * 0.2);
                add(RectXY(-W / 2, W / 2, -D / 2, -D / 2 + th), 0, ph);
                add(RectXY(-W / 2, W / 2, D / 2 - th, D / 2), 0, ph);
                add(RectXY(-W / 2, -W / 2 + th, -D / 2 + th, D / 2 - th), 0, ph);
                add(RectXY(W / 2 - th, W / 2, -D / 2 + th, D / 2 - th), 0, ph);
                return blocks;
            }
            var outline = PodiumOutline(p, W, D, out bool sharp);
            // Tiers are clamped to 1..6 and share ph equally. Tier i is the outline offset inward
            // by i·max(0.5, PodiumSetback), keeping the largest remaining piece, turned
            // counter-clockwise.
            int wings = Math.Max(1, Math.Min(6, p.PodiumTiers));
            double tierH = ph / wings;
            for (int i = 0; i < wings; i++)
            {
                var o = outline;
                if (i > 0)
                {
                    var shrunk = HeightField.Offset(new List<List<Pt2>> { outline }, -i * Math.Max(0.5, p.PodiumSetback));
                    o = null;
                    double best = 0;
                    foreach (var c in shrunk)
                    {
                        double a = Math.Abs(LayoutEngine.SignedArea(c));
                        if (a > best) { best = a; o = c; }
                    }
                    // When the inset leaves nothing, or under 4 square units, tiering stops and
                    // the podium ends below ph. Three tiers over 12 give bands 0-4, 4-8 and 8-12
                    // only if both insets survive.
                    if (o == null || best < 4) break;
                    if (LayoutEngine.SignedArea(o) < 0) o.Reverse();
                }
                add(o, i * tierH, (i + 1) * tierH);
            }
            return blocks;
        }

        /// <summary>
        /// Counter-clockwise rectangle when x0 &lt; x1 and y0 &lt; y1.
        /// </summary>
        private static List<Pt2> RectXY(double x0, double x1, double y0, double y1) =>
            new List<Pt2> { new Pt2(x0, y0), new Pt2(x1, y0), new Pt2(x1, y1), new Pt2(x0, y1) };

        // ---- Copies ----

        // every second copy is turned when MirrorCopies is set
        public static bool Flipped(MassFormParameters p, int k) => p.MirrorCopies && (k % 2 == 1);

        /// <summary>
        /// A half turn about the vertical axis through the origin: X and Y are negated and Z is
        /// kept.
        /// </summary>
        private static P3 Turn(P3 v, bool flip) => flip ? new P3(-v.X, -v.Y, v.Z) : v;

        // geometry for every copy: flip first about the block center, then move to the copy position
        public static List<Seg3> ForCopies(MassFormParameters p, List<Seg3> one)
        {
            // Copy 0 is never flipped, so with a single copy, or a null list, the input list
            // itself is returned rather than a new one.
            var offsets = CopyOffsets(p);
            if (one == null || (offsets.Count == 1 && !Flipped(p, 0))) return one;
            var all = new List<Seg3>(one.Count * offsets.Count);
            for (int k = 0; k < offsets.Count; k++)
            {
                var o = offsets[k];
                bool flip = Flipped(p, k);
                foreach (var raw in one)
                {
                    var s = raw;
                    var a = Turn(s.A, flip); var b = Turn(s.B, flip);
                    var up = flip ? new P3(-s.Up.X, -s.Up.Y, s.Up.Z) : s.Up; // normal turned with the points, else walls read inside-out
                    // Each copy gets every segment, first turned about the origin, then moved by
                    // the offset in X and Y; the offset's Z is not used.
                    all.Add(new Seg3(new P3(a.X + o.X, a.Y + o.Y, a.Z), new P3(b.X + o.X, b.Y + o.Y, b.Z), up));
                }
            }
            return all;
        }

        public static List<P3> CopyOffsets(MassFormParameters p)
        {
            // Copies are clamped to 1..4.
            int n = Math.Max(1, Math.Min(4, p.Copies));
            double rot = p.Rotation * Math.PI / 180.0;
            double cr = Math.Cos(rot), sr = Math.Sin(rot);
            var list = new List<P3>();
            for (int i = 0; i < n; i++)
            {
                // centered row along local +X, then the same yaw as the body
                double lx = (i - (n - 1) / 2.0) * p.CopyGap;
                // Positions are centred on the origin: 3 copies with gap 20 give -20, 0 and 20,
                // and 2 copies give -10 and 10. They are then turned by Rotation in plan, with Z
                // 0.
                list.Add(new P3(lx * cr, lx * sr, 0));
            }
            return list;
        }
    }
}
