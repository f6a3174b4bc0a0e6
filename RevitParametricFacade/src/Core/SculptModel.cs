/*
 * Builds free-form massing meshes for a plot, and measures plane cuts of any mesh. On a cache
 * miss, Build hands the parameters to a Ctx, which clamps them and seeds a random source. It then
 * dispatches on the sculpt kind to one builder, rotates the result about the vertical axis and
 * caches it. Builders share three mesh makers: Field lifts a grid stretched over a plan outline
 * into a height-field solid, Sweep skins section rings along a centre curve through Tube, and
 * Implicit marches a signed distance field over Kuhn tetrahedra and smooths it with Taubin passes.
 * Slice, SliceArea and Top only read the mesh they are given.
 */
namespace RevitParametricFacade.Core
{
    using System;
    using System.Collections.Generic;

    // Sculpt models: free-form massing shapes built as meshes from the plot's width, depth and height,
    // each driven by the same controls (count, flow, thickness, lift, bands) and a seed.
    public static class SculptModel
    {
        /// <summary>
        /// Face-count target: builders divide it by ring point counts, ring counts or shape counts
        /// to pick sampling densities, and Implicit coarsens its grid until the marched mesh fits
        /// it. Field grid sizes are fixed numbers chosen by each builder, not derived from it.
        /// </summary>
        public const int Budget = 8000;

        // display names, indexed by SculptKind
        public static readonly string[] Names =
        {
            "None (extruded mass)",
            "Wave hall (rising fluid surface)",
            "Dune shells (fused domes)",
            "Swirl ribbon (spiralling band)",
            "Banded pebbles (floor stripes)",
            "Tendril blade (converging arms)",
            "Lotus petals",
            "Layered shell (stepped ribs)",
            "Fluid tower (flowing sections)",
            "Möbius loop",
            "Funnel canopy (trumpet columns)",
            "Tree canopy (branching columns)",
            "Fused pods",
            "Cloud stack (stacked pebbles)",
            "Crystal rocks (faceted)",
            "Dune ridge",
            "Swoop bridge (flying ribbons)",
            "Spiral ramp",
            "Ground-touching shell",
            "Plan ribbon (zigzag / S-plan bar)",
            "Wings (Y / X plan, rising ends)",
            "Swept roof (a corner sweeps up)",
            "Folded plates (inclined fins)",
            "Stepped fins (arched layers)",
            "Sail cluster (pointed sails on a wave)",
            "Fluted shell (petal crown)",
            "Layered shells (overlapping roofs)",
        };

        /// <summary>
        /// Built meshes keyed by the Key string; after each insert at most twelve remain, evicted
        /// oldest-first through cacheOrder. A hit does not move its key to the back, so eviction
        /// follows insertion order, not recent use.
        /// </summary>
        static readonly Dictionary<string, Mesh3> cache = new Dictionary<string, Mesh3>();
        static readonly Queue<string> cacheOrder = new Queue<string>();

        /// <summary>
        /// Returns the mesh for p, already turned by p.Rotation degrees about the Z axis through
        /// the plan origin. A cache hit returns the stored Mesh3 instance itself, so editing a
        /// returned mesh changes what later calls with the same inputs receive.
        /// </summary>
        public static Mesh3 Build(MassFormParameters p)
        {
            string key = Key(p);
            lock (cache)
            {
                Mesh3 m;
                // The lock covers only the lookup and the insert; the mesh is built outside it, so
                // a slow build does not hold up other lookups.
                if (cache.TryGetValue(key, out m)) return m;
            }
            Mesh3 built = Make(p);
            // Rotation is in degrees; 90 gives cw = 0 and sw = 1, mapping a vertex (10, 0, z) to
            // (0, 10, z). Heights are untouched.
            double rad = p.Rotation * Math.PI / 180.0, cw = Math.Cos(rad), sw = Math.Sin(rad);
            // A zero angle skips the loop and leaves the vertices exactly as Make produced them.
            if (Math.Abs(rad) > 1e-9) for (int i = 0; i < built.V.Count; i++)
            {
                    P3 q = built.V[i]; built.V[i] = new P3(q.X * cw - q.Y * sw, q.X * sw + q.Y * cw, q.Z);
            }
            // Insert, then trim: keys are dequeued in insertion order and removed from the
            // dictionary until twelve remain.
            lock (cache) { cache[key] = built; cacheOrder.Enqueue(key); while (cacheOrder.Count > 12) cache.Remove(cacheOrder.Dequeue()); }
            return built;
        }

        // cache key: every input that changes the mesh
        static string Key(MassFormParameters p)
        {
            // Values are joined with "|" in a fixed order. A field that shapes the mesh but is
            // missing from this list would let a change to it return a stale cached mesh.
            return string.Join("|", SculptExt.ConvertAll(new object[] { p.Sculpt, p.Width, p.Depth, p.Height, p.Seed, p.Rotation, p.Twist,
                p.SCount, p.SFlow, p.SThick, p.SLift, p.SBands, p.FloorHeight }));
        }

        /// <summary>
        /// A fresh Ctx per build restarts the random sequence from the seed, so repeat builds with
        /// equal parameters draw equal numbers.
        /// </summary>
        static Mesh3 Make(MassFormParameters p)
        {
            var c = new Ctx(p);
            switch (p.Sculpt)
            {
                case SculptKind.WaveHall: return WaveHall(c);
                case SculptKind.DuneShells: return DuneShells(c);
                case SculptKind.SwirlRibbon: return SwirlRibbon(c);
                case SculptKind.BandedPebbles: return BandedPebbles(c);
                case SculptKind.TendrilBlade: return TendrilBlade(c);
                case SculptKind.LotusPetals: return LotusPetals(c);
                case SculptKind.LayeredShell: return LayeredShell(c);
                case SculptKind.FluidTower: return FluidTower(c);
                case SculptKind.MobiusLoop: return MobiusLoop(c);
                case SculptKind.FunnelCanopy: return FunnelCanopy(c);
                case SculptKind.TreeCanopy: return TreeCanopy(c);
                case SculptKind.FusedPods: return FusedPods(c);
                case SculptKind.CloudStack: return CloudStack(c);
                case SculptKind.CrystalRocks: return CrystalRocks(c);
                case SculptKind.DuneRidge: return DuneRidge(c);
                case SculptKind.SwoopBridge: return SwoopBridge(c);
                case SculptKind.SpiralRamp: return SpiralRamp(c);
                case SculptKind.GroundShell: return GroundShell(c);
                case SculptKind.PlanRibbon: return PlanRibbon(c);
                case SculptKind.WingsY: return WingsY(c);
                case SculptKind.SweptRoof: return SweptRoof(c);
                case SculptKind.FoldedPlates: return FoldedPlates(c);
                case SculptKind.SteppedFins: return SteppedFins(c);
                case SculptKind.SailCluster: return SailCluster(c);
                case SculptKind.PetalShell: return PetalShell(c);
                case SculptKind.ShellLayers: return ShellLayers(c);
            }
            // Any kind without a case above falls through to a new, default Mesh3.
            return new Mesh3();
        }

        /// <summary>
        /// Returns five captions in the order Count, Flow, Thick, Lift, Bands, matching SCount,
        /// SFlow, SThick, SLift and SBands. In every case listed, a blank caption sits on a control
        /// that kind's builder does not read; WaveHall, for example, reads neither Thick nor Bands.
        /// </summary>
        public static string[] Labels(SculptKind k)
        {
            switch (k)
            {
                case SculptKind.WaveHall: return new[] { "Peaks", "Curl of the crest (%)", "", "Lift of the main peak (%)", "" };
                case SculptKind.DuneShells: return new[] { "Shells", "Spread (%)", "", "Steep lips (%)", "" };
                case SculptKind.SwirlRibbon: return new[] { "Turns (x2)", "Tightening (%)", "Ribbon thickness (m)", "Lean outward (%)", "" };
                case SculptKind.BandedPebbles: return new[] { "Pebbles", "Sway (%)", "Groove depth (m)", "Bridges (%)", "Floor bands" };
                case SculptKind.TendrilBlade: return new[] { "Tendrils", "Spread (%)", "Tendril thickness (m)", "Cantilever (%)", "" };
                case SculptKind.LotusPetals: return new[] { "Petals per ring", "Opening (%)", "Shell thickness (m)", "Cupping (%)", "Rings" };
                case SculptKind.LayeredShell: return new[] { "", "Wave (%)", "", "Step size (%)", "Layers" };
                case SculptKind.FluidTower: return new[] { "Lobes", "Sway (%)", "", "Bulge (%)", "Floor bands" };
                case SculptKind.MobiusLoop: return new[] { "Half twists", "Side wave (%)", "Ribbon thickness (m)", "Ribbon width (%)", "" };
                case SculptKind.FunnelCanopy: return new[] { "Columns", "Roof waves (%)", "Roof thickness (m)", "Funnel flare (%)", "" };
                case SculptKind.TreeCanopy: return new[] { "Trees", "Branch spread (%)", "Roof thickness (m)", "Roof openings (%)", "" };
                case SculptKind.FusedPods: return new[] { "Pods", "Spread (%)", "", "Fusing (%)", "" };
                case SculptKind.CloudStack: return new[] { "Pebbles (x2)", "Sway (%)", "", "Offset (%)", "" };
                case SculptKind.CrystalRocks: return new[] { "Rocks", "Slant (%)", "", "Sharpness (%)", "" };
                case SculptKind.DuneRidge: return new[] { "Ridges", "Meander (%)", "", "Steep side (%)", "" };
                case SculptKind.SwoopBridge: return new[] { "Ribbons", "Sway (%)", "Ribbon thickness (m)", "Banking (%)", "" };
                case SculptKind.SpiralRamp: return new[] { "Turns", "Tightening (%)", "Ramp thickness (m)", "Ramp width (%)", "" };
                case SculptKind.GroundShell: return new[] { "Supports", "Waves (%)", "Shell thickness (m)", "Dome (%)", "" };
                case SculptKind.PlanRibbon: return new[] { "Bends", "Swing (%)", "Bar width (m)", "Ends rise (%)", "" };
                case SculptKind.WingsY: return new[] { "Wings", "Curve (%)", "Wing width (m)", "Tips rise (%)", "" };
                case SculptKind.SweptRoof: return new[] { "", "Roof ripples (%)", "", "Corner sweep (%)", "Roof ribs" };
                case SculptKind.FoldedPlates: return new[] { "Plates", "Lean (%)", "Plate thickness (m)", "Rise along the row (%)", "" };
                case SculptKind.SteppedFins: return new[] { "Fins", "Overlap (%)", "Fin thickness (m)", "One end higher (%)", "" };
                case SculptKind.SailCluster: return new[] { "Sails", "Lean (%)", "Sail thickness (m)", "Base wave (%)", "" };
                case SculptKind.PetalShell: return new[] { "Petals", "Fluting (%)", "", "Side lift (%)", "" };
                case SculptKind.ShellLayers: return new[] { "Shells", "Spread (%)", "Shell thickness (m)", "Step up (%)", "" };
            }
            // Kinds without a case get five blank captions.
            return new[] { "", "", "", "", "" };
        }

        // per-build controls, clamped, with a seeded random source
        class Ctx
        {
            /// <summary>
            /// Clamps the raw inputs once, so builders can divide by W, D, H, A and B without
            /// guarding. W and D are at least 2, H at least 1, Count 1 to 24, Bands 0 to 80, Flow
            /// and Lift 0 to 1, and Thick at least 0.15. A and B are the plan semi-axes: a 40 by 24
            /// plot gives A = 20 and B = 12.
            /// </summary>
            public Ctx(MassFormParameters p)
            {
                W = Math.Max(2.0, p.Width); D = Math.Max(2.0, p.Depth); H = Math.Max(1.0, p.Height);
                A = W / 2.0; B = D / 2.0;
                Count = Math.Max(1, Math.Min(24, p.SCount));
                Bands = Math.Max(0, Math.Min(80, p.SBands));
                Flow = Clamp01(p.SFlow); Lift = Clamp01(p.SLift);
                Thick = Math.Max(0.15, p.SThick); Twist = p.Twist; Seed = p.Seed;
                // The random source mixes the seed with the sculpt kind, so one seed gives
                // unrelated sequences for different kinds. Builders draw from R in code order;
                // inserting, removing or reordering any Rand call shifts every later draw and
                // reshapes the mesh for the same seed.
                R = new Random(p.Seed * 7919 + (int)p.Sculpt * 104729);
                // Only harmonics 2 to 4 are filled, with amplitudes 0.35 to 1 and phases 0 to 2π;
                // entries 0 and 1 stay zero and Blob never reads them. These draws always come
                // before any builder's draws.
                for (int k = 2; k < 5; k++) { Amp[k] = 0.35 + 0.65 * R.NextDouble(); Ph[k] = R.NextDouble() * Math.PI * 2; }
            }
            public double W, D, H, A, B, Flow, Thick, Lift, Twist;
            public int Count, Bands, Seed;
            public Random R;
            public double[] Amp = new double[5], Ph = new double[5];
            /// <summary>
            /// Uniform value in [a, b); each call consumes one draw from R.
            /// </summary>
            public double Rand(double a, double b) { return a + (b - a) * R.NextDouble(); }
            // broad radial wobble (low harmonics) that loosens outlines
            public double Blob(double th, double amount)
            {
                double b = 0;
                // Each harmonic is damped by 0.8k, so the sum's size is at most 1/1.6 + 1/2.4 +
                // 1/3.2, about 1.35.
                for (int k = 2; k < 5; k++) b += Amp[k] * Math.Cos(k * th + Ph[k]) / (k * 0.8);
                // The result stays within 1 ± 0.47·amount. With amount 0.7, as WaveHall uses, an
                // outline radius swings by up to about 33%; an amount of zero returns exactly 1.
                return 1 + amount * b * 0.35;
            }
        }

        // clamp to [0, 1] and smoothstep
        static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
        /// <summary>
        /// Cubic smoothstep: 0 at e0, 1 at e1 and 0.5 halfway, e.g. Smooth(0, 0.07, 0.035) = 0.5.
        /// With the edges swapped, as in Smooth(1, 0.93, t), it falls from 1 to 0 as t nears 1.
        /// </summary>
        static double Smooth(double e0, double e1, double x) { double t = Clamp01((x - e0) / (e1 - e0)); return t * t * (3 - 2 * t); }
        /// <summary>
        /// Right-handed cross product. Cross(Z, tangent) turns a plan tangent 90° anticlockwise,
        /// which Flat and SwoopBridge rely on.
        /// </summary>
        static P3 Cross(P3 a, P3 b) { return new P3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        static double Dot(P3 a, P3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        // distance from the centre to the ellipse edge along direction th
        static double EllipseR(double th, double a, double b)
        {
            // Polar radius of x²/a² + y²/b² = 1: th = 0 gives a and th = π/2 gives b. For a = 20,
            // b = 12 at 45° it gives about 14.55.
            double ca = Math.Cos(th) / a, sa = Math.Sin(th) / b;
            return 1.0 / Math.Sqrt(ca * ca + sa * sa);
        }

        // quadratic smooth-min/max, the classic organic-blend operator: k=0 is a hard min, larger k
        // rounds the join (the tree canopy's branches, the fused pods, the dune crests)
        static double SMin(double a, double b, double k)
        {
            // A k of zero or less falls back to the exact minimum, which also avoids dividing by k
            // below.
            if (k <= 1e-9) return Math.Min(a, b);
            // h weighs the two inputs; once |a − b| ≥ k it is 0 or 1 and the result is the plain
            // minimum.
            double h = Clamp01(0.5 + 0.5 * (b - a) / k);
            // Inside that band, the k·h·(1 − h) term digs the join down by up to k/4; for example
            // a = b = 1 and k = 0.4 give 0.9.
            return b + (a - b) * h - k * h * (1 - h);
        }
        /// <summary>
        /// Smooth maximum by negation, so the join bulges outward: SMax(1, 1, 0.4) = 1.1.
        /// </summary>
        static double SMax(double a, double b, double k) { return -SMin(-a, -b, k); }

        static P3 Bez(P3 a, P3 b, P3 c, P3 d, double t)
        {
            double s = 1 - t;
            // Bernstein form of the cubic Bézier: it passes through a at t = 0 and d at t = 1,
            // while b and c only pull the curve.
            return a * (s * s * s) + b * (3 * s * s * t) + c * (3 * s * t * t) + d * (t * t * t);
        }
        // signed distance to a tapered capsule from a (radius ra) to b (radius rb)
        static double Capsule(P3 p, P3 a, P3 b, double ra, double rb)
        {
            P3 ab = b - a, ap = p - a;
            // Projects p onto the segment and clamps to its ends. The 1e-9 floor keeps a
            // zero-length segment from dividing by zero, turning it into a sphere of radius ra.
            double t = Clamp01(Dot(ap, ab) / Math.Max(1e-9, Dot(ab, ab)));
            // The radius tapers linearly with the clamped parameter. For a = (0,0,0), b = (0,0,10)
            // and radii 2 and 1, the point (3,0,5) has t = 0.5, radius 1.5 and distance 1.5.
            return (p - (a + ab * t)).Len - (ra + (rb - ra) * t);
        }
        // approximate signed distance to an axis-aligned ellipsoid
        static double Ellipsoid(P3 p, P3 c, double rx, double ry, double rz)
        {
            P3 d = p - c;
            // Normalised radial distance minus one, rescaled by the smallest radius so values are
            // roughly lengths. It is exact for a sphere: a point 4 from the centre of a radius-2
            // sphere gives 2. Values are negative inside, as Implicit expects.
            return (Math.Sqrt(d.X * d.X / (rx * rx) + d.Y * d.Y / (ry * ry) + d.Z * d.Z / (rz * rz)) - 1) * Math.Min(rx, Math.Min(ry, rz));
        }

        // plane cuts of a mesh: segments oriented so the enclosed area comes out positive, the horizontal
        // cross-section area at a height, and the top of the mesh
        public static List<Seg3> Slice(Mesh3 m, P3 n, double d)
        {
            // One segment per triangle that the plane n·p = d passes through, in face order; the
            // segments are not chained into loops.
            var segs = new List<Seg3>();
            foreach (var f in m.F)
            {
                P3 a = m.V[f[0]], b = m.V[f[1]], c = m.V[f[2]];
                // Signed offsets of the three corners from the plane; the cut uses only their
                // signs and ratios.
                double da = Dot(a, n) - d, db = Dot(b, n) - d, dc = Dot(c, n) - d;
                var pts = new List<P3>(2);
                // An edge crosses when one end is above the plane and the other is not, and a
                // corner exactly on the plane counts as below. A triangle's edges change side an
                // even number of times, so pts ends with zero or two points.
                Action<P3, P3, double, double> cross = (p, q, dp, dq) => { if ((dp > 0) != (dq > 0)) pts.Add(p + (q - p) * (dp / (dp - dq))); };
                cross(a, b, da, db); cross(b, c, db, dc); cross(c, a, dc, da);
                if (pts.Count == 2)
                {
                    // fn is the triangle's unit normal; it sets the segment direction and is
                    // stored with the segment.
                    P3 fn = Cross(b - a, c - a).Unit;
                    P3 s0, s1;
                    // orient the segment by the face normal, whatever the triangle spin
                    if (Dot(Cross(pts[1] - pts[0], n), fn) < 0) { s0 = pts[1]; s1 = pts[0]; }
                    else { s0 = pts[0]; s1 = pts[1]; }
                    segs.Add(new Seg3(s0, s1, fn));
                }
            }
            return segs;
        }
        public static double SliceArea(Mesh3 m, double z)
        {
            double area = 0;
            // Shoelace sum over the cut at height z. Each segment adds its own cross term, so
            // segments need not be joined into loops, and a hole whose faces point into it
            // subtracts its area.
            foreach (var sg in Slice(m, new P3(0, 0, 1), z)) area += sg.A.X * sg.B.Y - sg.B.X * sg.A.Y;
            // With outward faces the sum is already positive; the absolute value also covers
            // inwardly wound meshes. A 10 by 4 rectangular cut sums to 80 and halves to 40.
            return Math.Abs(area) / 2;
        }
        /// <summary>
        /// Highest vertex Z, starting from 0, so an empty mesh or one wholly below ground reports
        /// 0.
        /// </summary>
        public static double Top(Mesh3 m) { double t = 0; foreach (var v in m.V) t = Math.Max(t, v.Z); return t; }

        /// <summary>
        /// The six axis orders of a cube. Each gives the tetrahedron from corner 0 to corner 7 that
        /// steps along the axes in that order, and together the six fill the cube. Every cube face
        /// is split along the same diagonal from both sides, so neighbouring cubes' triangles meet
        /// without cracks and no ambiguous cube cases arise.
        /// </summary>
        static readonly int[][] Kuhn = { new[] { 0, 1, 2 }, new[] { 0, 2, 1 }, new[] { 1, 0, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 }, new[] { 2, 1, 0 } };
        // Taubin smoothing (alternating shrink / inflate passes) of a marched surface; vertices lying on
        // the ground stay on the ground
        static void Taubin(Mesh3 m, double cell, int iterations)
        {
            // Neighbour lists come from face edges. Contains keeps each neighbour once, even
            // though an interior edge appears in two faces.
            int n = m.V.Count; var nbr = new List<int>[n];
            for (int i = 0; i < n; i++) nbr[i] = new List<int>(6);
            foreach (var f in m.F) for (int k = 0; k < 3; k++) { int a = f[k], b = f[(k + 1) % 3]; if (!nbr[a].Contains(b)) nbr[a].Add(b); if (!nbr[b].Contains(a)) nbr[b].Add(a); }
            var onGround = new bool[n];
            // The ground test uses 8% of the cell as tolerance, catching vertices the ground cut
            // left near z = 0 but not wall vertices a little higher.
            for (int i = 0; i < n; i++) onGround[i] = Math.Abs(m.V[i].Z) < cell * 0.08;
            var t = new P3[n];
            for (int iter = 0; iter < iterations * 2; iter++)
            {
                // Even passes pull each vertex halfway towards its neighbours' average, and odd
                // passes push it back by 0.53. The slightly larger push offsets the shrinkage that
                // plain averaging causes; iterations = 6 makes twelve passes.
                double k = iter % 2 == 0 ? 0.5 : -0.53;
                for (int i = 0; i < n; i++)
                {
                    // A vertex with no faces keeps its place instead of dividing by zero.
                    if (nbr[i].Count == 0) { t[i] = m.V[i]; continue; }
                    P3 avg = new P3(0, 0, 0); foreach (int j in nbr[i]) avg = avg + m.V[j];
                    var move = avg * (1.0 / nbr[i].Count) - m.V[i];
                    var nv = m.V[i] + move * k;
                    // Grounded vertices may still slide in plan, but their height is reset to 0 on
                    // every pass, keeping the base flat.
                    if (onGround[i]) nv = new P3(nv.X, nv.Y, 0);
                    t[i] = nv;
                }
                // New positions are collected in t and written back only after the whole pass, so
                // every vertex moves from the same snapshot whatever the index order.
                for (int i = 0; i < n; i++) m.V[i] = t[i];
            }
        }
        // mesh a signed distance field (negative inside) cut off at the ground; the cell grows until the
        // face count fits the budget
        static Mesh3 Implicit(Func<P3, double> sdf, double x0, double y0, double x1, double y1, double z1, int budget)
        {
            // Starts with about 70 cells across the largest extent; a 100 by 60 by 40 box gives
            // cells of about 1.43.
            double cell = Math.Max(x1 - x0, Math.Max(y1 - y0, z1)) / 70;
            Mesh3 m = null;
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // The marched field is positive inside: −max(sdf, −z) is positive only where sdf <
                // 0 and z > 0, which cuts the solid flat at the ground. Bounds are padded by 1.5
                // cells and start half a cell below ground, so the cut plane and every side fall
                // inside the grid and the surface closes.
                m = March(p => -Math.Max(sdf(p), -p.Z), x0 - cell * 1.5, y0 - cell * 1.5, -cell * 0.5, x1 + cell * 1.5, y1 + cell * 1.5, z1 + cell * 1.5, cell);
                if (m.F.Count <= budget) break;
                // Face count grows roughly with the inverse square of the cell size, so the cell
                // is scaled by the square root of the overshoot plus 6%; 16000 faces against a
                // budget of 8000 widen the cell about 1.5 times. After six tries the last mesh is
                // kept even if it is still over budget.
                cell *= Math.Sqrt((double)m.F.Count / budget) * 1.06;
            }
            // Smoothing runs on the final mesh only, and its ground tolerance comes from the final
            // cell size.
            Taubin(m, cell, 6);
            return m;
        }
        static Mesh3 March(System.Func<P3, double> g, double x0, double y0, double z0, double x1, double y1, double z1, double cell)
        {
            // Grid points per axis, counting both ends: a span of 10 with cell 3 gives 5 points.
            int nx = (int)Math.Ceiling((x1 - x0) / cell) + 1, ny = (int)Math.Ceiling((y1 - y0) / cell) + 1, nz = (int)Math.Ceiling((z1 - z0) / cell) + 1;
            var verts = new double[nx * ny * nz];
            // Samples every grid point once, x fastest, then y, then z, matching the index formula
            // used for cube corners and in pos.
            for (int k = 0; k < nz; k++) for (int j = 0; j < ny; j++) for (int i = 0; i < nx; i++)
                        verts[(k * ny + j) * nx + i] = g(new P3(x0 + i * cell, y0 + j * cell, z0 + k * cell));
            var m = new Mesh3();
            var edge = new Dictionary<long, int>(LongKey.Instance);
            // N is the sample count, so a·N + b with a < b gives each grid edge its own key.
            long N = (long)nx * ny * nz;
            System.Func<int, P3> pos = idx => { int i = idx % nx, j = (idx / nx) % ny, k = idx / (nx * ny); return new P3(x0 + i * cell, y0 + j * cell, z0 + k * cell); };
            System.Func<int, int, int> vertexOnEdge = (a, b) =>
            {
                // Endpoints are ordered so that every tetrahedron sharing an edge finds the same
                // cached vertex, which welds the surface.
                if (a > b) { int t = a; a = b; b = t; }
                long key = a * N + b;
                int cached;
                if (edge.TryGetValue(key, out cached)) return cached;
                double va = verts[a], vb = verts[b];
                // Linear zero crossing; one end is positive and the other is not, so the
                // denominator is never zero.
                double f = va / (va - vb);
                // The fraction is kept at least 3% away from either end, so a sample near zero
                // cannot put the vertex on a grid point, where neighbouring edges would give
                // near-zero-length triangle sides.
                if (f < 0.03) f = 0.03; else if (f > 0.97) f = 0.97;
                P3 pa = pos(a), pb = pos(b);
                cached = m.Add(pa + (pb - pa) * f);
                edge[key] = cached;
                return cached;
            };
            var c8 = new int[8];
            var tet = new int[4];
            for (int k = 0; k + 1 < nz; k++) for (int j = 0; j + 1 < ny; j++) for (int i = 0; i + 1 < nx; i++)
                    {
                        bool anyIn = false, anyOut = false;
                        for (int q = 0; q < 8; q++)
                        {
                            // The bits of q add +1 along x, y and z, so corner 0 is (i, j, k) and
                            // corner 7 is the opposite corner, as Kuhn assumes.
                            int ii = i + (q & 1), jj = j + ((q >> 1) & 1), kk = k + ((q >> 2) & 1);
                            c8[q] = (kk * ny + jj) * nx + ii;
                            // A sample of exactly 0 counts as outside, the same rule Tet uses.
                            if (verts[c8[q]] > 0) anyIn = true; else anyOut = true;
                        }
                        // Cubes wholly inside or wholly outside hold no surface and are skipped
                        // before any tetrahedron work.
                        if (!(anyIn && anyOut)) continue;
                        foreach (var kt in Kuhn)
                        {
                            // a sets the first axis bit and b2 adds the second, giving the path 0
                            // → a → b2 → 7 through the cube.
                            int a = 1 << kt[0], b2 = a | (1 << kt[1]);
                            tet[0] = c8[0]; tet[1] = c8[a]; tet[2] = c8[b2]; tet[3] = c8[7];
                            Tet(m, verts, tet, vertexOnEdge, pos);
                        }
                    }
            return m;
        }
        static void Tet(Mesh3 m, double[] v, int[] t, System.Func<int, int, int> E, System.Func<int, P3> pos)
        {
            var inIdx = new List<int>(4); var outIdx = new List<int>(4);
            // Splits the four corners by side, with 0 counting as outside, as in March.
            foreach (int q in t) { if (v[q] > 0) inIdx.Add(q); else outIdx.Add(q); }
            if (inIdx.Count == 0 || outIdx.Count == 0) return;
            P3 cIn = new P3(0, 0, 0), cOut = new P3(0, 0, 0);
            foreach (int q in inIdx) cIn = cIn + pos(q);
            foreach (int q in outIdx) cOut = cOut + pos(q);
            // Points from the inside corners' centroid to the outside corners' centroid; it is
            // used only to turn the triangles outward.
            P3 outward = cOut * (1.0 / outIdx.Count) - cIn * (1.0 / inIdx.Count);
            // One corner in, or one corner out, cuts off a single triangle; two against two cut a
            // quad, handled in the last branch.
            if (inIdx.Count == 1)
            {
                int i0 = inIdx[0];
                Tri(m, E(i0, outIdx[0]), E(i0, outIdx[1]), E(i0, outIdx[2]), outward);
            }
            else if (inIdx.Count == 3)
            {
                int o0 = outIdx[0];
                Tri(m, E(inIdx[0], o0), E(inIdx[1], o0), E(inIdx[2], o0), outward);
            }
            else
            {
                int a0 = inIdx[0], a1 = inIdx[1], b0 = outIdx[0], b1 = outIdx[1];
                // p0 to p3 run round the quad, since each pair of neighbours shares an inside or
                // an outside corner, so splitting along p0–p2 gives two non-crossing triangles.
                int p0 = E(a0, b0), p1 = E(a0, b1), p2 = E(a1, b1), p3 = E(a1, b0);
                Tri(m, p0, p1, p2, outward);
                Tri(m, p0, p2, p3, outward);
            }
        }
        static void Tri(Mesh3 m, int a, int b, int c, P3 outward)
        {
            if (a == b || b == c || a == c) return; // skip degenerate triangles
            P3 fn = Cross(m.V[b] - m.V[a], m.V[c] - m.V[a]);
            // Winding is flipped when the geometric normal points against outward, so every face
            // follows one convention whatever order the corners came in.
            if (Dot(fn, outward) >= 0) m.Tri(a, b, c); else m.Tri(a, c, b);
        }

        static List<double> Steps(int n, bool loop)
        {
            var ts = new List<double>();
            // Loop samples stop short of 1, because 1 repeats the start; open samples include both
            // ends. With n = 5, an open curve gives 0, 0.25, 0.5, 0.75, 1 and a loop gives 0, 0.2,
            // 0.4, 0.6, 0.8.
            for (int i = 0; i < n; i++) ts.Add(loop ? (double)i / n : (double)i / (n - 1));
            return ts;
        }
        // superellipse section w wide and h high, n points, rolled by `roll` radians
        static Pt2[] Super(double w, double h, int n, double power, double roll = 0)
        {
            var c = new Pt2[n]; double cr = Math.Cos(roll), sr = Math.Sin(roll);
            // Signed power 2/power on cos and sin: power 2 gives an ellipse, 4 a squircle, and 9
            // or 10 a near-rectangle with rounded corners.
            double pow = 2.0 / power;
            for (int i = 0; i < n; i++)
            {
                double a = Math.PI * 2 * i / n, cx = Math.Cos(a), cy = Math.Sin(a);
                // Point 0 sits at (w/2, 0) and the points run anticlockwise; with an even n, point
                // i + n/2 is exactly opposite point i, which the Möbius join relies on.
                double x = Math.Sign(cx) * Math.Pow(Math.Abs(cx), pow) * w / 2, y = Math.Sign(cy) * Math.Pow(Math.Abs(cy), pow) * h / 2;
                // roll turns the whole section in its own plane about the curve.
                c[i] = new Pt2(x * cr - y * sr, x * sr + y * cr);
            }
            return c;
        }
        /// <summary>
        /// Near-rectangular 16-point section, for bars and wings whose walls should read as flat.
        /// </summary>
        static Pt2[] Box(double w, double h) { return Super(w, h, 16, 9.0); }
        // thin bowed section: w wide, t thick, bowed by `bow` times the width
        static Pt2[] Curved(double w, double t, double bow)
        {
            const int n = 20;
            var pts = new Pt2[n];
            // The upper edge fills indices 0 to 9 left to right and the lower edge fills 19 down
            // to 10, so the outline runs once round without crossing.
            for (int i = 0; i < n / 2; i++)
            {
                double u = -1 + 2.0 * i / (n / 2 - 1);
                // u runs from −1 to 1, and the bow is a parabola peaking at mid-width: w = 10 with
                // bow 0.18 raises the centre by 1.8 while the ends stay at 0.
                double x = u * w / 2, y = bow * w * (1 - u * u);
                pts[i] = new Pt2(x, y + t / 2);
                pts[n - 1 - i] = new Pt2(x, y - t / 2);
            }
            return pts;
        }

        // corner-cutting rounds over a polyline, then a curve parameterised by arc length on [0, 1]
        static Func<double, P3> Path(List<P3> pts, int rounds)
        {
            // Works on a copy, so the caller's list is left unchanged.
            var p = new List<P3>(pts);
            for (int r = 0; r < rounds; r++)
            {
                // Each round keeps the end points and adds each segment's quarter and
                // three-quarter points, so n points become 2n; three points become 6, 12 and 24
                // after three rounds.
                var next = new List<P3> { p[0] };
                for (int i = 0; i + 1 < p.Count; i++)
                {
                    P3 a = p[i], b = p[i + 1];
                    next.Add(a * 0.75 + b * 0.25);
                    next.Add(a * 0.25 + b * 0.75);
                }
                next.Add(p[p.Count - 1]);
                p = next;
            }
            var acc = new double[p.Count];
            // Cumulative chord lengths, so t maps to distance along the smoothed polyline rather
            // than to point index.
            for (int i = 1; i < p.Count; i++) acc[i] = acc[i - 1] + (p[i] - p[i - 1]).Len;
            // The floor keeps a zero-length path from dividing by zero.
            double len = Math.Max(1e-9, acc[p.Count - 1]);
            return t =>
            {
                // t is clamped to [0, 1]; the segment is then found by a linear scan, so each call
                // costs time in proportion to the point count.
                double s = Math.Max(0.0, Math.Min(1.0, t)) * len;
                int i = 1;
                while (i < p.Count - 1 && acc[i] < s) i++;
                // f is the share of the found segment already covered.
                double f = (s - acc[i - 1]) / Math.Max(1e-9, acc[i] - acc[i - 1]);
                // Linear interpolation, so the result always lies on the polyline.
                return p[i - 1] * (1 - f) + p[i] * f;
            };
        }
        // smallest plan radius of a curve, from the circumcircles of neighbouring samples
        public static double MinRadius(Func<double, P3> C, int n)
        {
            // Stays at double.MaxValue when no sampled triple bends, as on a straight curve.
            double min = double.MaxValue;
            for (int i = 1; i < n; i++)
            {
                // Samples run from t = 0 to 1 in n steps, each taken with its two neighbours.
                P3 a = C((i - 1.0) / n), b = C((double)i / n), c = C((i + 1.0) / n);
                double ab = (b - a).Len, bc = (c - b).Len, ac = (c - a).Len;
                // Twice the triangle area from the plan (XY) cross product; the side lengths, by
                // contrast, are full 3D distances.
                double area2 = Math.Abs((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X));
                if (area2 < 1e-12 || ab < 1e-9 || bc < 1e-9) continue;
                // Circumradius abc / (4 × area), written with the doubled area; a right triangle
                // with legs 3 and 4 has radius 2.5.
                min = Math.Min(min, ab * bc * ac / (2 * area2));
            }
            return min;
        }
        // horizontal side direction of a curve, square to its plan tangent
        static Func<double, P3> Flat(Func<double, P3> C)
        {
            return t =>
            {
                const double e = 0.001;
                // Central difference clamped to the curve's ends; only its plan part is used.
                P3 d = C(Math.Min(1.0, t + e)) - C(Math.Max(0.0, t - e));
                // Turns the plan tangent 90° anticlockwise, giving the left-hand side when walking
                // along the curve.
                return Cross(new P3(0, 0, 1), new P3(d.X, d.Y, 0)).Unit;
            };
        }

        static void Append(Mesh3 dst, Mesh3 src)
        {
            // src's indices are shifted by dst's old vertex count, so its faces still point at its
            // own vertices after the copy.
            int offset = dst.V.Count;
            dst.V.AddRange(src.V);
            foreach (var f in src.F) dst.F.Add(new[] { f[0] + offset, f[1] + offset, f[2] + offset });
        }
        /// <summary>
        /// Modifies and returns a; b is left as it was.
        /// </summary>
        static Mesh3 Combine(Mesh3 a, Mesh3 b) { Append(a, b); return a; }

        // skin a list of rings with equal point counts; an open tube gets a fan cap at each end, a loop joins
        // the last ring to the first, offset by `shift` points
        static Mesh3 Tube(List<P3[]> rings, bool loop, int shift = 0)
        {
            var m = new Mesh3();
            // Every ring must have rings[0].Length points, and point i of ring r is joined to
            // point i of ring r + 1.
            int n = rings[0].Length, count = rings.Count;
            var idx = new int[count][];
            for (int r = 0; r < count; r++) { idx[r] = new int[n]; for (int i = 0; i < n; i++) idx[r][i] = m.Add(rings[r][i]); }
            // Quads between consecutive rings; (i + 1) % n closes each ring round on itself.
            for (int r = 0; r + 1 < count; r++)
                for (int i = 0; i < n; i++) { int j = (i + 1) % n; m.Quad(idx[r][i], idx[r][j], idx[r + 1][j], idx[r + 1][i]); }
            if (loop)
            {
                // Closing quads from the last ring to the first, offset by shift points;
                // MobiusLoop passes half the ring when its section arrives half-turned.
                for (int i = 0; i < n; i++) { int j = (i + 1) % n; m.Quad(idx[count - 1][i], idx[count - 1][j], idx[0][(j + shift) % n], idx[0][(i + shift) % n]); }
            }
            else
            {
                P3 c0 = new P3(0, 0, 0), c1 = new P3(0, 0, 0);
                foreach (var p in rings[0]) c0 = c0 + p;
                foreach (var p in rings[count - 1]) c1 = c1 + p;
                // Each open end gets a fan from its ring's centroid, which covers the end only
                // when the ring is roughly star-shaped around that point.
                int start = m.Add(c0 * (1.0 / n)), end = m.Add(c1 * (1.0 / n));
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    // The two caps are wound in opposite orders because they face opposite ways
                    // along the tube.
                    m.Tri(start, idx[0][j], idx[0][i]);
                    m.Tri(end, idx[count - 1][i], idx[count - 1][j]);
                }
            }
            OrganicModel.FixOrientation(m);
            return m;
        }
        // sweep a section along a curve; the section's x axis is `lateral` made square to the tangent
        static Mesh3 Sweep(Func<double, P3> C, IList<double> ts, Func<double, P3> lateral, Func<double, Pt2[]> section, bool loop, int shift = 0)
        {
            var rings = new List<P3[]>();
            foreach (double t in ts)
            {
                const double e = 0.001;
                // Central-difference tangent. On a loop, t ± e may leave [0, 1] because loop
                // curves repeat in t; open curves clamp to their ends.
                P3 tan = (C(loop ? t + e : Math.Min(1.0, t + e)) - C(loop ? t - e : Math.Max(0.0, t - e))).Unit;
                P3 lat = lateral(t);
                // lateral loses its tangent part and is normalised into the section's x axis u,
                // and v = tan × u completes a right-handed frame for the section's y. lateral must
                // not be parallel to the tangent.
                P3 u = (lat - tan * Dot(lat, tan)).Unit, v = Cross(tan, u);
                P3 o = C(t);
                Pt2[] sec = section(t);
                var ring = new P3[sec.Length];
                // Section point (x, y) lands at o + x·u + y·v, so a section's width lies along u.
                for (int i = 0; i < sec.Length; i++) ring[i] = o + u * sec[i].X + v * sec[i].Y;
                rings.Add(ring);
            }
            return Tube(rings, loop, shift);
        }
        // a solid over a plan outline R(θ): a square grid mapped onto the disc and stretched to the outline,
        // `top` above and `bottom` below (at least `lip` apart); a flat solid gets one fan base at bottom
        // height, otherwise the underside follows `bottom` (a roof slab)
        static Mesh3 Field(Func<double, double> R, Func<double, double, double> top, Func<double, double, double> bottom, int n, double lip, bool flat)
        {
            var m = new Mesh3();
            // up and down hold vertex indices per grid node; down is filled only for a slab (flat
            // false).
            var up = new int[n + 1, n + 1]; var down = new int[n + 1, n + 1];
            var xs = new double[n + 1, n + 1]; var ys = new double[n + 1, n + 1];
            for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++)
            {
                double u = -1 + 2.0 * i / n, v = -1 + 2.0 * j / n;
                // Square-to-disc map: the square's edges go onto the unit circle. Corner (1, 1)
                // maps to (0.707, 0.707) and (1, 0) stays (1, 0), so grid rows bend but keep their
                // order.
                double x = u * Math.Sqrt(1 - v * v / 2), y = v * Math.Sqrt(1 - u * u / 2);
                double r = Math.Sqrt(x * x + y * y);
                // The disc radius is scaled by the outline radius at that angle, so r = 1 lands on
                // R(θ). The centre node stays at the origin, and R is not called there.
                if (r > 1e-9) { double a = Math.Atan2(y, x), rr = R(a) * r; x = Math.Cos(a) * rr; y = Math.Sin(a) * rr; }
                else { x = 0; y = 0; }
                xs[i, j] = x; ys[i, j] = y;
                // The top is raised where needed to stay at least lip above the bottom, so the
                // solid never pinches to zero thickness, even where top falls to the ground at the
                // rim.
                double zb = bottom(x, y), zt = Math.Max(top(x, y), zb + lip);
                up[i, j] = m.Add(new P3(x, y, zt));
                if (!flat) down[i, j] = m.Add(new P3(x, y, zb));
            }
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
            {
                m.Quad(up[i, j], up[i + 1, j], up[i + 1, j + 1], up[i, j + 1]);
                // Underside quads list their corners in the opposite order to the top quads, since
                // they face the other way.
                if (!flat) m.Quad(down[i, j], down[i, j + 1], down[i + 1, j + 1], down[i + 1, j]);
            }
            // grid boundary, once round
            var rim = new List<int[]>();
            // Walks the grid boundary in order, along j = 0, up i = n, back along j = n and down i
            // = 0, visiting each edge node once; n = 60 gives 240 rim nodes.
            for (int i = 0; i < n; i++) rim.Add(new[] { i, 0 });
            for (int j = 0; j < n; j++) rim.Add(new[] { n, j });
            for (int i = n; i > 0; i--) rim.Add(new[] { i, n });
            for (int j = n; j > 0; j--) rim.Add(new[] { 0, j });
            int count = rim.Count;
            var low = new int[count];
            for (int k = 0; k < count; k++)
            {
                int i = rim[k][0], j = rim[k][1];
                // A flat solid gets new base vertices at bottom height under each rim node; a slab
                // reuses its underside rim.
                low[k] = flat ? m.Add(new P3(xs[i, j], ys[i, j], bottom(xs[i, j], ys[i, j]))) : down[i, j];
            }
            if (flat)
            {
                // The flat base is one fan from a centre vertex to the rim, so it follows bottom
                // only at the centre and along the rim.
                int centre = m.Add(new P3(0, 0, bottom(0, 0)));
                for (int k = 0; k < count; k++) m.Tri(centre, low[(k + 1) % count], low[k]);
            }
            for (int k = 0; k < count; k++)
            {
                int k1 = (k + 1) % count;
                // A side wall between the top rim and the low rim closes the solid.
                m.Quad(up[rim[k1][0], rim[k1][1]], up[rim[k][0], rim[k][1]], low[k], low[k1]);
            }
            OrganicModel.FixOrientation(m);
            return m;
        }

        static Mesh3 WaveHall(Ctx c)
        {
            // At most three peaks, at fixed fractions of the half-width along x; a larger Count
            // still gives three.
            int peaks = Math.Min(3, c.Count);
            double[] at = peaks == 1 ? new[] { 0.35 } : peaks == 2 ? new[] { -0.4, 0.45 } : new[] { -0.6, 0.0, 0.55 };
            var hs = new double[peaks]; var ws = new double[peaks];
            for (int k = 0; k < peaks; k++) { hs[k] = c.Rand(0.4, 0.65); ws[k] = c.Rand(0.35, 0.5); }
            // The last peak is the main one: 0.7 to 1.0 from Lift, above any random 0.4–0.65
            // height. hmax therefore always equals it, and it is normalised to 1.
            hs[peaks - 1] = 0.7 + 0.3 * c.Lift;
            double hmax = 0; foreach (double v in hs) hmax = Math.Max(hmax, v);
            // The outline is the plot ellipse, loosened by Blob.
            Func<double, double> R = th => EllipseR(th, c.A, c.B) * c.Blob(th, 0.7);
            Func<double, double, double> top = (x, y) =>
            {
                double u = x / c.A, z = 0;
                for (int k = 0; k < peaks; k++)
                {
                    double d = u - at[k];
                    // slow rise behind each crest, quick fall in front of it
                    double along = d < 0 ? Math.Pow(Math.Max(0.0, 1 + d / (ws[k] * 2.2)), 2.2) : Math.Exp(-Math.Pow(d / (ws[k] * 0.75), 2));
                    // Each crest line sways sideways with Flow by up to 0.55 of the half-depth;
                    // the seed and peak index shift its phase.
                    double mid = c.B * 0.55 * c.Flow * Math.Sin(Math.PI * (u - at[k]) * 1.2 + c.Seed + k);
                    double across = (y - mid) / c.B;
                    // Across the crest the bell narrows where along is small, so each crest tapers
                    // towards the ground at its sides.
                    double bell = Math.Exp(-across * across * (1.2 + 2.5 * (1 - along)));
                    // Peaks combine by plain maximum, so overlapping waves do not add up.
                    z = Math.Max(z, hs[k] / hmax * along * bell);
                }
                double a = Math.Atan2(y, x), r = Math.Sqrt(x * x + y * y) / Math.Max(1e-6, R(a));
                // The edge fade (1 − r⁴)^0.6 keeps the inner part near full height and drops to 0
                // at the outline; r = 0.5 keeps about 96%.
                double edge = Math.Pow(Math.Max(0.0, 1 - Math.Pow(Math.Min(1.0, r), 4)), 0.6);
                // z is floored at 0.1, so away from the crests the hall keeps 10% of H before the
                // edge fade.
                return c.H * Math.Max(0.1, z) * edge;
            };
            // 60 by 60 grid with a flat base at z = 0, at least 0.35 thick.
            return Field(R, top, (x, y) => 0.0, 60, 0.35, true);
        }

        static Mesh3 DuneShells(Ctx c)
        {
            // One to eight domes left to right along x, with a sinusoidal offset in y.
            int shells = Math.Max(1, Math.Min(8, c.Count));
            var domes = new List<double[]>(); // x, y, long radius, short radius, height, heading
            double spread = 0.55 + 0.45 * c.Flow;
            for (int k = 0; k < shells; k++)
            {
                double f = shells == 1 ? 0.5 : (double)k / (shells - 1);
                // Dome radius shrinks as more shells share the width, is capped at 0.55 of the
                // depth, and is then scaled by a random 0.8 to 1.15.
                double r = Math.Min(c.W / (shells * 0.75 + 0.5), c.D * 0.55) * c.Rand(0.8, 1.15);
                double x = (f - 0.5) * (c.W - r * 1.1) * spread;
                double y = Math.Sin(f * Math.PI * 1.6 + c.Seed) * (c.B - r * 0.8) * 0.7 * spread;
                // Fields: centre x and y, long radius, short radius (60–95% of the long one),
                // height and heading. The middle dome, index (shells − 1) / 2, is full height and
                // skips the random height draw.
                domes.Add(new[] { x, y, r, r * c.Rand(0.6, 0.95), c.H * (k == (shells - 1) / 2 ? 1.0 : c.Rand(0.5, 0.85)), c.Rand(0.0, Math.PI) });
            }
            // Dome exponent 0.75 at Lift 0 falls to 0.25 at Lift 1; smaller exponents flatten the
            // top and steepen the lip.
            double pw = 0.25 + 0.5 * (1 - c.Lift);
            Func<double, double> R = th => EllipseR(th, c.A, c.B) * c.Blob(th, 0.5);
            Func<double, double, double> top = (x, y) =>
            {
                double z = 0;
                foreach (var d in domes)
                {
                    double ca = Math.Cos(d[5]), sa = Math.Sin(d[5]);
                    double u = (x - d[0]) * ca + (y - d[1]) * sa, v = -(x - d[0]) * sa + (y - d[1]) * ca;
                    double s = Math.Sqrt(u * u / (d[2] * d[2]) + v * v / (d[3] * d[3]));
                    // Only points inside a dome's ellipse are raised. Domes join through a smooth
                    // maximum with blend 5% of H, so joins swell a little rather than meeting in a
                    // crease.
                    if (s < 1) z = SMax(z, d[4] * Math.Pow(1 - s * s, pw), c.H * 0.05);
                }
                double a = Math.Atan2(y, x), r = Math.Sqrt(x * x + y * y) / Math.Max(1e-6, R(a));
                // The eighth power keeps the fade tight against the outline.
                return z * Math.Pow(Math.Max(0.0, 1 - Math.Pow(Math.Min(1.0, r), 8)), 0.3);
            };
            return Field(R, top, (x, y) => 0.0, 60, 0.6, true);
        }

        static Mesh3 SwirlRibbon(Ctx c)
        {
            // Each Count adds half a turn: Count 4 gives three turns.
            double turns = 1 + 0.5 * c.Count;
            // Band height stacks the turns to fill the height: three turns give H / 3.4 per band.
            double band = c.H / (turns + 0.4);
            // Ribbon thickness is capped at 30% of the smaller semi-axis.
            double th = Math.Min(c.Thick, Math.Min(c.A, c.B) * 0.3);
            int nu = 20;
            // 48 rings per turn, kept between 30 and Budget / 40 = 200.
            int steps = Math.Max(30, Math.Min(Budget / (2 * nu), (int)(turns * 48)));
            Func<double, P3> C = t =>
            {
                double a = Math.PI * 2 * turns * t + c.Seed;
                // The path follows an ellipse inset by the thickness and loosened by Blob,
                // tightening inward by up to 45% at the top as Flow grows.
                double r = EllipseR(a, c.A - th, c.B - th) * c.Blob(a, 0.5) * (1 - 0.45 * c.Flow * t);
                // Height rises linearly from half a band to H minus half a band.
                return new P3(Math.Cos(a) * r, Math.Sin(a) * r, band * 0.5 + (c.H - band) * t);
            };
            // radial lateral, so the ribbon stands as an upright band
            Func<double, P3> lateral = t => { P3 q = C(t); return new P3(q.X, q.Y, 0); };
            Func<double, Pt2[]> section = t =>
            {
                // The taper e is 0.25 at both ends and 1 from 7% to 93% of the length.
                double e = 0.25 + 0.75 * Smooth(0, 0.07, t) * Smooth(1, 0.93, t);
                // Width th·e runs radially and height along the frame's second axis. The section
                // rolls in proportion to Lift and t, reaching 0.35 radians at the top with Lift 1.
                return Super(th * e, band * 0.92 * (0.4 + 0.6 * e), nu, 4, 0.35 * c.Lift * t);
            };
            return Sweep(C, Steps(steps, false), lateral, section, false);
        }

        static Mesh3 BandedPebbles(Ctx c)
        {
            // One to six pebbles; a single one sits at the centre, and more are spaced round the
            // plot ellipse, the first at full height.
            int count = Math.Max(1, Math.Min(6, c.Count));
            var m = new Mesh3();
            int nu = 32, ringsPerBand = 4;
            // Ring allowance for all pebbles together: 8000 / 256 − 4 = 27, or three per pebble if
            // that is more.
            int ringBudget = Math.Max(count * 3, Budget / (nu * 2 * ringsPerBand) - 4);
            double size = count == 1 ? Math.Min(c.A, c.B) : Math.Min(c.W, c.D * 1.6) / (count + 1.2);
            var pebbles = new List<double[]>(); // x, y, radius, height, aspect, heading
            for (int k = 0; k < count; k++)
            {
                double a = count == 1 ? 0 : Math.PI * 2 * k / count + c.Seed;
                double x = count == 1 ? 0 : Math.Cos(a) * (c.A - size);
                double y = count == 1 ? 0 : Math.Sin(a) * (c.B - size * 0.8);
                double h = c.H * (k == 0 ? 1.0 : c.Rand(0.55, 0.95));
                pebbles.Add(new[] { x, y, size * c.Rand(0.85, 1.1), h, c.Rand(0.7, 1.0), c.Rand(0.0, Math.PI) });
            }
            double totalH = 0; foreach (var pb in pebbles) totalH += pb[3];
            // The groove inset is the Thick input, capped at 12% of pebble size and at least 0.2.
            double groove = Math.Max(0.2, Math.Min(c.Thick, size * 0.12));
            for (int k = 0; k < count; k++)
            {
                double[] pb = pebbles[k];
                // Default band height is about 4.5, with at least three bands (a 30-high pebble
                // gets 7). The count is then capped by this pebble's height share of the ring
                // allowance and never drops below two.
                int bands = c.Bands > 0 ? c.Bands : Math.Max(3, (int)Math.Round(pb[3] / 4.5));
                bands = Math.Max(2, Math.Min(bands, (int)(ringBudget * pb[3] / totalH)));
                double bandH = pb[3] / bands;
                double ca = Math.Cos(pb[5]), sa = Math.Sin(pb[5]);
                // bulging belly, drawn in towards the top
                Func<double, double> prof = z =>
                {
                    double f = z / pb[3];
                    // Profile factor: 0.8 at the foot, peaking at 1.05 about 43% up, then pulled
                    // in above 75% to 0.2 at the top.
                    return 0.8 + 0.25 * Math.Sin(Math.PI * Math.Min(1.0, f * 1.15)) - (f > 0.75 ? 0.6 * Math.Pow((f - 0.75) / 0.25, 2) : 0);
                };
                var rings = new List<P3[]>();
                Action<double, double> ring = (z, inset) =>
                {
                    var pts = new P3[nu];
                    // The sideways shift in x grows with Flow and changes with height, bending the
                    // stack from side to side.
                    double sway = c.Flow * pb[2] * 0.25 * Math.Sin(z / pb[3] * Math.PI * 1.5 + k);
                    for (int i = 0; i < nu; i++)
                    {
                        double a = Math.PI * 2 * i / nu;
                        // The radius is floored at 0.5, so a deep groove near the narrow top
                        // cannot collapse the ring.
                        double r = Math.Max(0.5, pb[2] * prof(z) * c.Blob(a + k, 0.4) - inset);
                        // Aspect squeezes the local y axis, then the heading turns the ellipse
                        // into place.
                        double u = Math.Cos(a) * r, v = Math.Sin(a) * r * pb[4];
                        pts[i] = new P3(pb[0] + sway + u * ca - v * sa, pb[1] + u * sa + v * ca, z);
                    }
                    rings.Add(pts);
                };
                // each floor band: out of a groove, full width, back into the next groove
                for (int b = 0; b < bands; b++)
                {
                    double z = b * bandH;
                    // Rings at 0 and 0.86 of each band are inset by the groove, and those at 0.12
                    // and 0.62 are full width, so each band bulges between grooves.
                    ring(z, groove); ring(z + bandH * 0.12, 0); ring(z + bandH * 0.62, 0); ring(z + bandH * 0.86, groove);
                }
                // A closing ring at the top, inset further; Tube caps it with a fan.
                ring(pb[3], groove * 1.5);
                Append(m, Tube(rings, false));
            }
            // bridges between neighbouring pebbles
            if (count > 1 && c.Lift > 0.05)
            {
                // One to three bridges per neighbour pair from Lift, spread between 30% and 80% of
                // the lower pebble's height.
                int per = Math.Max(1, (int)Math.Round(c.Lift * 3));
                for (int k = 0; k < count; k++)
                {
                    double[] p0 = pebbles[k], p1 = pebbles[(k + 1) % count];
                    // With two pebbles the wrap-around pair repeats the first pair, so it is
                    // skipped.
                    if (count == 2 && k == 1) break;
                    for (int j = 0; j < per; j++)
                    {
                        double z = Math.Min(p0[3], p1[3]) * (0.3 + 0.5 * (j + 0.5) / per);
                        P3 a = new P3(p0[0], p0[1], z), b = new P3(p1[0], p1[1], z);
                        // With lateral straight up, the section's 4 runs vertically and max(3,
                        // H/30) horizontally. Each bridge is a straight beam between the two
                        // pebble centres, so its ends lie inside the pebbles.
                        Append(m, Sweep(t => a + (b - a) * t, Steps(6, false), t => new P3(0, 0, 1), t => Super(4, Math.Max(3.0, c.H / 30), 12, 4), false));
                    }
                }
            }
            return m;
        }

        static Mesh3 TendrilBlade(Ctx c)
        {
            // Two to nine tendrils; at least two are needed because f divides by count − 1.
            int count = Math.Max(2, Math.Min(9, c.Count));
            var m = new Mesh3();
            // the point the tendrils converge on
            P3 focus = new P3(c.A * (0.35 + 0.4 * c.Lift), 0, c.H * 0.82);
            // Tendril thickness is the largest of 0.6, the Thick input and 7% of the height.
            double th0 = Math.Max(Math.Max(0.6, c.Thick), c.H * 0.07);
            // Width shares the depth between tendrils but never drops below 1.6 times the
            // thickness.
            double width = Math.Max(th0 * 1.6, c.D / (count * 0.8));
            int nu = 16;
            // Rings per tendril from the budget, kept within 16 to 40.
            int steps = Math.Max(16, Math.Min(40, Budget / (2 * nu * (count + 1))));
            for (int k = 0; k < count; k++)
            {
                double f = (double)k / (count - 1);
                // Each tendril starts on the ground behind the centre, at a random 35–100% of the
                // half-width, and Flow spreads the starts across y by up to the full depth. z =
                // th0/2 puts the section's base on the ground.
                P3 s = new P3(-c.A * c.Rand(0.35, 1.0), (f - 0.5) * c.D * (0.6 + 0.4 * c.Flow), th0 / 2);
                // fan offsets each tendril's end across y and z by its place in the row, so the
                // arms arrive stacked rather than through one point.
                P3 fan = new P3(0, (f - 0.5) * width * 0.8, (f - 0.5) * th0 * 1.5);
                P3 p1 = s + new P3(c.W * 0.05, 0, c.H * 0.35);
                P3 p2 = focus + new P3(-c.W * 0.3, fan.Y * 1.5, c.H * 0.05);
                P3 p3 = focus + fan + new P3(c.W * 0.08, 0, 0);
                // Each tendril's width is scaled by a random 0.8 to 1.2, drawn after its start
                // position.
                double wi = width * c.Rand(0.8, 1.2);
                // Width narrows to 55% at the tip and starts at 60% near the ground, reaching full
                // width by 15% of the length; thickness thins to 70%.
                m = Combine(m, Sweep(u => Bez(s, p1, p2, p3, u), Steps(steps, false), u => new P3(0, 1, 0),
                    u => Super(wi * (1 - 0.45 * u) * (0.6 + 0.4 * Smooth(0, 0.15, u)), th0 * (1 - 0.3 * u), nu, 2.6), false));
            }
            // swelling head piece running through the focus
            double rh = Math.Min(c.D * 0.35, c.H * 0.28);
            P3 h0 = focus + new P3(-c.W * 0.15, 0, 0);
            P3 h1 = focus + new P3(c.W * 0.22 + c.A * 0.3 * c.Lift, 0, c.H * 0.06);
            // The head runs from behind the focus to beyond it, pushed further out by Lift, with a
            // sine hump of 0.3·rh. Its section swells by sin^0.6 and sin^0.7 and never drops below
            // 12%; u is kept within [0.02, 0.98] so the end sections are not zero.
            return Combine(m, Sweep(u => h0 + (h1 - h0) * u + new P3(0, 0, Math.Sin(Math.PI * u) * rh * 0.3), Steps(24, false), u => new P3(0, 1, 0),
                u =>
                {
                    double s = Math.Sin(Math.PI * Math.Max(0.02, Math.Min(0.98, u)));
                    return Super(rh * 2 * Math.Max(0.12, Math.Pow(s, 0.6)), rh * 1.3 * Math.Max(0.12, Math.Pow(s, 0.7)), 20, 2.2);
                }, false));
        }

        static Mesh3 LotusPetals(Ctx c)
        {
            int petals = Math.Max(3, Math.Min(12, c.Count));
            // One to three rings; a Bands of 0 means three.
            int rings = Math.Max(1, Math.Min(3, c.Bands > 0 ? c.Bands : 3));
            double r0 = Math.Min(c.A, c.B);
            double th = Math.Max(0.2, Math.Min(c.Thick, r0 * 0.06));
            // Faces per petal from the budget, at least 64. For 6 petals in 3 rings: 8000 / 36 =
            // 222, so nu = 14 (the square root rounded down to even, within 8–16) and steps = 15.
            int perPetal = Math.Max(64, Budget / (petals * rings * 2));
            int nu = Math.Max(8, Math.Min(16, (int)Math.Sqrt(perPetal))) / 2 * 2;
            int steps = Math.Max(8, Math.Min(18, perPetal / nu));
            var m = new Mesh3();
            for (int ring = 0; ring < rings; ring++)
            {
                // f runs from 0 for the outer ring to 1 for the innermost.
                double f = rings == 1 ? 0 : (double)ring / (rings - 1);
                // Inner rings stand closer in and taller: the outer foot is 0.95 r0 at 55% of H,
                // the innermost 0.5 r0 at full H.
                double foot = r0 * (0.95 - 0.45 * f);
                double h = c.H * (0.55 + 0.45 * f);
                // With more than one ring, the innermost tips close in to 4% of r0; otherwise the
                // tip sits at foot × (1 − 0.6f + 0.2·Flow·(1 − f)), which leans out with Flow.
                double tip = ring == rings - 1 && rings > 1 ? r0 * 0.04 : foot * (1 - 0.6 * f + 0.2 * c.Flow * (1 - f));
                // Petal width is a share of the ring's circumference, 105% of it on the outer
                // ring, so neighbours overlap slightly.
                double wmax = Math.PI * 2 * foot / petals * (1.05 - 0.15 * f);
                double cup = 0.15 + 0.35 * c.Lift;
                for (int k = 0; k < petals; k++)
                {
                    // Each ring is turned half a petal against the one before.
                    double a = Math.PI * 2 * (k + 0.5 * ring) / petals;
                    P3 dir = new P3(Math.Cos(a), Math.Sin(a), 0), lat = new P3(-Math.Sin(a), Math.Cos(a), 0);
                    // The Bézier runs from the foot near the ground, bulging outward, to the tip
                    // at height h.
                    P3 p0 = dir * foot + new P3(0, 0, th);
                    P3 p1 = dir * (foot * (1.15 - 0.2 * f)) + new P3(0, 0, h * 0.4);
                    P3 p2 = dir * (tip * 1.25 + r0 * 0.05) + new P3(0, 0, h * 0.85);
                    P3 p3 = dir * tip + new P3(0, 0, h);
                    // cupped section, widest at mid-height, thinning towards the tip
                    Func<double, Pt2[]> section = u =>
                    {
                        // Half-width follows sin^0.75 along the petal, widest mid-length and never
                        // below 0.3. The sine argument runs from 0.06π to 0.96π, so neither end
                        // reaches zero.
                        double half = Math.Max(0.3, wmax * Math.Pow(Math.Sin(Math.PI * (0.06 + 0.9 * u)), 0.75) * 0.5);
                        double t = Math.Max(0.12, th * (1 - 0.6 * u));
                        int side = nu / 2;
                        var pts = new Pt2[nu];
                        for (int i = 0; i < side; i++)
                        {
                            double x = -1 + 2.0 * i / (side - 1);
                            // Both faces are parabolas offset by cup·half·x², so the petal edges
                            // curl towards the section's +y side; the lower face is 4% narrower.
                            pts[i] = new Pt2(x * half, cup * half * x * x + t / 2);
                            pts[nu - 1 - i] = new Pt2(x * half * 0.96, cup * half * x * x - t / 2);
                        }
                        return pts;
                    };
                    // lat is the ring's tangential direction, so petal width runs round the
                    // flower.
                    Append(m, Sweep(u => Bez(p0, p1, p2, p3, u), Steps(steps, false), u => lat, section, false));
                }
            }
            return m;
        }

        static Mesh3 LayeredShell(Ctx c)
        {
            // Two to thirty layers, or nine when Bands is 0.
            int layers = Math.Max(2, Math.Min(30, c.Bands > 0 ? c.Bands : 9));
            // Each layer shrinks by 5% to 25%, from Lift, along its own length.
            double step = 0.05 + 0.2 * c.Lift;
            int nu = 28;
            var ts = new List<double>(); var scales = new List<double>();
            // Each layer gets per + 1 rings covering 97% of its share of t while the scale falls
            // from 1 to 1 − step. The next layer starts again at 1 just after, and that jump makes
            // the step. Nine layers give per = min(6, 8000/504 − 1 = 14) = 6.
            int per = Math.Max(3, Math.Min(6, Budget / (2 * nu * layers) - 1));
            // each layer shrinks a little along its length, the next one starts full size again
            for (int l = 0; l < layers; l++)
                for (int k = 0; k <= per; k++) { ts.Add((l + 0.97 * k / per) / layers); scales.Add(1 - step * k / per); }
            // The envelope sin^0.4 over the length is floored at 0.18, so both ends keep a small
            // arch instead of closing to a point.
            Func<double, double> env = t => Math.Max(0.18, Math.Pow(Math.Sin(Math.PI * Math.Max(0.01, Math.Min(0.99, t))), 0.4));
            var rings = new List<P3[]>();
            for (int i = 0; i < ts.Count; i++)
            {
                double t = ts[i];
                // Overall scale: envelope, layer step and a gentle Flow wave multiplied together.
                double s = env(t) * scales[i] * (1 + c.Flow * 0.25 * Math.Sin(Math.PI * 2 * t * 0.8 + c.Seed));
                double depth = c.D * s, height = c.H * s;
                // Ribs march along x from −A to +A, and Flow sways them in y.
                double x = -c.A + c.W * t;
                double y = c.Flow * c.B * 0.25 * Math.Sin(Math.PI * t * 1.3 + c.Seed);
                var ring = new P3[nu];
                // 24 arch points run from +y over the top to −y, with both ends on the ground;
                // four ground points then lead back from −0.3 to +0.3 of the depth. A depth of 10
                // puts them at offsets −3, −1, 1 and 3.
                int arc = nu - 4;
                // arched rib, closed by four points along the ground
                for (int k = 0; k < arc; k++)
                {
                    double a = Math.PI * k / (arc - 1);
                    // Height follows sin^0.75, fuller than a semicircle.
                    ring[k] = new P3(x, y + Math.Cos(a) * depth / 2, height * Math.Pow(Math.Sin(a), 0.75));
                }
                for (int k = 0; k < 4; k++) ring[arc + k] = new P3(x, y - depth / 2 + depth * (k + 1) / 5, 0);
                // The arch ends are set to z = 0 exactly, since sin(π) is not exactly zero in
                // floating point.
                ring[0] = new P3(x, y + depth / 2, 0);
                ring[arc - 1] = new P3(x, y - depth / 2, 0);
                rings.Add(ring);
            }
            // All ribs are skinned as one tube, so each step jump becomes a short, steep wall.
            return Tube(rings, false);
        }

        static Mesh3 FluidTower(Ctx c)
        {
            int nu = 48;
            // Up to 80 levels of 48 points; Budget / 96 − 2 = 81, so 80 is used.
            int levels = Math.Min(80, Budget / (2 * nu) - 2);
            // Count below 2 means no lobes; otherwise each ring gains Count lobes of ±10%.
            int lobes = c.Count >= 2 ? c.Count : 0;
            var rings = new List<P3[]>();
            for (int l = 0; l < levels; l++)
            {
                double f = (double)l / (levels - 1);
                double z = c.H * f;
                // Drift in x is a smoothstep up to 35% of A plus a sine that is zero at top and
                // bottom, both scaled by Flow; dy bows sideways and back.
                double dx = c.A * 0.35 * c.Flow * (3 * f * f - 2 * f * f * f) + c.A * 0.12 * c.Flow * Math.Sin(Math.PI * 2 * f);
                double dy = c.B * 0.2 * c.Flow * Math.Sin(Math.PI * f);
                // Scale is 0.85 at the foot and swells by up to 0.35·Lift at mid-height. The top
                // 10% pulls in by up to 0.45, ending at 0.40.
                double scale = 0.85 + 0.35 * c.Lift * Math.Pow(Math.Sin(Math.PI * f), 1.2) - (f > 0.9 ? 0.45 * Math.Pow((f - 0.9) / 0.1, 2) : 0);
                if (c.Bands > 0)
                {
                    // a slight pinch at every floor band
                    double frac = f * c.Bands - Math.Floor(f * c.Bands);
                    // frac is the position within the current floor band. The dip is zero until
                    // 0.75 of the band, reaches its 3.5% between 0.9 and 0.92, and is gone again
                    // at the band's end.
                    scale *= 1 - 0.035 * Smooth(0.75, 0.9, frac) * Smooth(1, 0.92, frac);
                }
                // Twist is given in degrees and eased by smoothstep, so it starts and ends gently
                // and reaches the full angle at the top.
                double twist = c.Twist * Math.PI / 180 * (f * f * (3 - 2 * f));
                var ring = new P3[nu];
                for (int i = 0; i < nu; i++)
                {
                    double a = Math.PI * 2 * i / nu;
                    // Blob's phase shifts with height, so the wobble drifts up the tower.
                    double r = EllipseR(a, c.A, c.B) * c.Blob(a + f * 2, 0.6) * scale * (1 + (lobes > 0 ? 0.1 * Math.Cos(lobes * a) : 0));
                    double x = Math.Cos(a) * r, y = Math.Sin(a) * r;
                    // Each ring is turned by its twist about the axis and then moved by the drift.
                    ring[i] = new P3(dx + x * Math.Cos(twist) - y * Math.Sin(twist), dy + x * Math.Sin(twist) + y * Math.Cos(twist), z);
                }
                rings.Add(ring);
            }
            return Tube(rings, false);
        }

        static Mesh3 MobiusLoop(Ctx c)
        {
            // Ctx keeps Count at least 1, so the ribbon always rolls one to five half turns. With
            // an odd count the last ring has turned an odd multiple of π, and turning the Super
            // ring by π maps point i onto point i + nu/2, hence that shift.
            int half = Math.Max(0, Math.Min(5, c.Count));
            int nu = 24;
            // Ring count: Budget / 48 = 166, capped at 160.
            int steps = Math.Max(60, Math.Min(160, Budget / (2 * nu)));
            double th = Math.Max(0.3, Math.Min(c.Thick, c.H * 0.1));
            // Ribbon width is 30% to 90% of the depth, from Lift.
            double w = c.D * (0.3 + 0.6 * c.Lift);
            // an upright loop
            Func<double, P3> C = t =>
            {
                double a = Math.PI * 2 * t;
                // x swings ±0.9 A and z runs from w/2 at the lowest point to H at the top. Against
                // x = cos a, the y = sin 2a term draws a figure-eight in plan, scaled by Flow.
                return new P3(c.A * Math.Cos(a) * 0.9, c.B * 0.5 * c.Flow * Math.Sin(2 * a), (c.H - w / 2) / 2 * (1 + Math.Sin(a)) + w / 2);
            };
            // the section rolls `half` half turns round the loop; an odd count joins with the ring shifted by half
            return Sweep(C, Steps(steps, true), t => new P3(0, 1, 0), t => Super(w, th, nu, 5, Math.PI * half * t), true, half % 2 == 1 ? nu / 2 : 0);
        }

        static Mesh3 FunnelCanopy(Ctx c)
        {
            int columns = Math.Max(1, Math.Min(12, c.Count));
            // Roof thickness from Thick, between 0.3 and 20% of H.
            double th = Math.Max(0.3, Math.Min(c.Thick, c.H * 0.2));
            double amp = c.H * 0.15 * c.Flow;
            // The underside base leaves room for the wave amplitude and the thickness, so the
            // roof's top never exceeds H.
            double hr = c.H - th - amp;
            // underside of the wavy roof slab
            Func<double, double, double> under = (x, y) => hr + amp * Math.Sin(x / c.A * 2.2 + c.Seed) * Math.Cos(y / c.B * 1.7);
            // Constant-thickness roof slab on a 28 by 28 grid; the 0.05 lip never applies, since
            // th is at least 0.3.
            var m = Field(a => EllipseR(a, c.A, c.B) * c.Blob(a, 0.5), (x, y) => under(x, y) + th, under, 28, 0.05, false);
            double r0 = Math.Max(0.6, Math.Min(c.W, c.D) / 30);
            // The flare radius shrinks with more columns and grows with Lift.
            double r1 = Math.Min(c.W, c.D) / Math.Sqrt(columns) * (0.12 + 0.2 * c.Lift);
            for (int k = 0; k < columns; k++)
            {
                double a = Math.PI * 2 * k / columns + c.Seed;
                // Columns stand round a ring at about half the semi-axes, varied by ±0.12 per
                // index; a single column stands at the centre.
                double f = columns == 1 ? 0 : 0.5 + 0.12 * Math.Sin(k * 2.3);
                double x = Math.Cos(a) * c.A * f, y = Math.Sin(a) * c.B * f;
                // Columns rise to mid-slab, so their tops end inside the roof.
                double top = under(x, y) + th * 0.5;
                // trumpet column: thin at the ground, flaring into the roof
                var rings = new List<P3[]>();
                for (int i = 0; i <= 12; i++)
                {
                    // 13 rings of 20 points. The radius grows as s^2.6, staying thin low and
                    // flaring near the roof: halfway up it has covered only about 16% of its
                    // growth.
                    double s = i / 12.0, z = top * s, r = r0 + (r1 - r0) * Math.Pow(s, 2.6);
                    var ring = new P3[20];
                    for (int j = 0; j < 20; j++) { double b = Math.PI * 2 * j / 20; ring[j] = new P3(x + Math.Cos(b) * r, y + Math.Sin(b) * r, z); }
                    rings.Add(ring);
                }
                Append(m, Tube(rings, false));
            }
            return m;
        }

        static Mesh3 TreeCanopy(Ctx c)
        {
            int trees = Math.Max(1, Math.Min(9, c.Count));
            double th = Math.Max(0.3, Math.Min(c.Thick, c.H * 0.15));
            double amp = c.H * 0.06;
            double hr = c.H - th - amp;
            // Underside waves in both x and y, with an amplitude of 6% of H.
            Func<double, double, double> under = (x, y) => hr + amp * Math.Sin(x / c.A * 2.4 + c.Seed) * Math.Sin(y / c.B * 2);
            // The roof is built first, so its face count is known when the trees are budgeted.
            var m = Field(a => EllipseR(a, c.A, c.B) * c.Blob(a, 0.6), (x, y) => under(x, y) + th, under, 28, 0.05, false);
            double r0 = Math.Max(0.6, Math.Min(c.W, c.D) / 32);
            // Branch reach shares the plot between the trees and grows with Flow.
            double reach = Math.Min(c.W, c.D) / Math.Sqrt(trees) * (0.2 + 0.25 * c.Flow);
            // Faces left after the roof, split evenly between the trees, at least 600 each.
            int budget = Math.Max(600, (Budget - m.F.Count) / trees);
            for (int k = 0; k < trees; k++)
            {
                double a = Math.PI * 2 * k / trees + c.Seed;
                // Several trees stand round a ring at half the semi-axes; a single tree stands at
                // the centre.
                double f = trees == 1 ? 0 : 0.5;
                P3 foot = new P3(Math.Cos(a) * c.A * f, Math.Sin(a) * c.B * f, 0);
                // The trunk forks at 42% of the underside base height.
                P3 fork = foot + new P3(0, 0, hr * 0.42);
                // trunk, three branches, two twigs on each reaching up to the roof underside
                var segs = new List<P3[]>(); var radii = new List<double[]>();
                // Ten tapered capsules per tree: the trunk, three branches and six twigs.
                segs.Add(new[] { foot, fork }); radii.Add(new[] { r0 * 1.25, r0 });
                const int branches = 3;
                for (int b = 0; b < branches; b++)
                {
                    // Branches spread evenly round the tree with ±0.3 rad jitter, one draw each.
                    double ba = a + Math.PI * 2 * b / branches + c.Rand(-0.3, 0.3);
                    P3 end = fork + new P3(Math.Cos(ba) * reach * 0.5, Math.Sin(ba) * reach * 0.5, hr * 0.28);
                    segs.Add(new[] { fork, end }); radii.Add(new[] { r0 * 0.9, r0 * 0.7 });
                    for (int s = -1; s <= 1; s += 2)
                    {
                        double ta = ba + s * 0.5;
                        // Twig tips end at mid-thickness of the slab above their branch end, so
                        // the trees reach into the roof.
                        P3 tip = new P3(end.X + Math.Cos(ta) * reach * 0.45, end.Y + Math.Sin(ta) * reach * 0.45, under(end.X, end.Y) + th * 0.5);
                        segs.Add(new[] { end, tip }); radii.Add(new[] { r0 * 0.65, r0 * 0.55 });
                    }
                }
                // Half-width of the marching box: twig tips reach 0.95 of reach from the foot,
                // plus a margin of 0.05 reach and 2 r0.
                double half = reach * 1.05 + r0 * 2;
                Func<P3, double> sdf = p =>
                {
                    double d = 1e9;
                    // Capsules join through a smooth minimum with blend 1.2 r0, which rounds the
                    // forks.
                    for (int i = 0; i < segs.Count; i++) d = SMin(d, Capsule(p, segs[i][0], segs[i][1], radii[i][0], radii[i][1]), r0 * 1.2);
                    return d;
                };
                // Each tree is clipped at the ground and topped at the slab top plus r0; it is
                // appended alongside the roof mesh and overlaps it.
                Append(m, Implicit(sdf, foot.X - half, foot.Y - half, foot.X + half, foot.Y + half, hr + th + r0, budget));
            }
            return m;
        }

        static Mesh3 FusedPods(Ctx c)
        {
            // One to twelve pods; the first sits at the centre.
            int pods = Math.Max(1, Math.Min(12, c.Count));
            var ells = new List<double[]>(); // centre x, y, z, radii x, y, z
            double spread = 0.4 + 0.6 * c.Flow;
            for (int k = 0; k < pods; k++)
            {
                double a = Math.PI * 2 * k / pods + c.Seed * 0.7;
                // Later pods sit on a ring at 65–100% of the free space, scaled by spread.
                double f = pods == 1 || k == 0 ? 0 : c.Rand(0.65, 1.0) * spread;
                // Radii shrink with the square root of the pod count, so the pods' total plan area
                // stays near the plot's.
                double rx = c.A / Math.Sqrt(pods) * c.Rand(0.6, 0.95);
                double ry = c.B / Math.Sqrt(pods) * c.Rand(0.6, 0.95);
                // For the first pod the height radius is H/1.4, and centres sit at 0.4 rz, so its
                // top lands at H (0.4 + 1 = 1.4) when rz is at least 1. The ground cuts off the
                // lower part; all radii are floored at 1.
                double rz = c.H * (k == 0 ? 1.0 : c.Rand(0.45, 0.8)) / 1.4;
                ells.Add(new[] { Math.Cos(a) * (c.A - rx) * f, Math.Sin(a) * (c.B - ry) * f, rz * 0.4, Math.Max(1.0, rx), Math.Max(1.0, ry), Math.Max(1.0, rz) });
            }
            // Blend width is 10% to 50% of the smaller semi-axis, from Lift; larger values merge
            // the pods into one mass.
            double blend = Math.Min(c.A, c.B) * (0.1 + 0.4 * c.Lift);
            // The marching box pads the plot by 2 on each side and reaches up to H + 2.
            return Implicit(p =>
            {
                double d = 1e9;
                foreach (var e in ells) d = SMin(d, Ellipsoid(p, new P3(e[0], e[1], e[2]), e[3], e[4], e[5]), blend);
                return d;
            }, -c.A - 2, -c.B - 2, c.A + 2, c.B + 2, c.H + 2, Budget);
        }

        static Mesh3 CloudStack(Ctx c)
        {
            // Count is doubled: Count 3 gives six stacked pebbles, kept between 2 and 24.
            int count = Math.Max(2, Math.Min(24, c.Count * 2));
            // Layer pitch: each ellipsoid is centred at dz·(k + 0.55) with a vertical radius of
            // 0.62 dz. Neighbours therefore overlap by 0.24 dz, and the top one ends at dz·(count
            // + 0.17), below H.
            double dz = c.H / (count + 0.3);
            var ells = new List<double[]>();
            for (int k = 0; k < count; k++)
            {
                double f = (double)k / Math.Max(1, count - 1);
                // The offset direction turns by 1.2 + Flow radians per layer, spiralling the
                // stack.
                double a = c.Seed + k * (1.2 + c.Flow);
                double off = Math.Min(c.A, c.B) * 0.35 * c.Lift;
                // Radii shrink by up to 25% towards the top and are scaled by a random 0.65 to 1.
                double rx = c.A * c.Rand(0.65, 1.0) * (1 - 0.25 * f);
                double ry = c.B * c.Rand(0.65, 1.0) * (1 - 0.25 * f);
                // Plan radii lose half the offset, and are floored at 1 where they are used.
                ells.Add(new[] { Math.Cos(a) * off + c.A * 0.25 * c.Flow * Math.Sin(f * Math.PI * 2), Math.Sin(a) * off, dz * (k + 0.55), rx - off * 0.5, ry - off * 0.5, dz * 0.62 });
            }
            // The marching box spans 1.5 times the semi-axes plus 2 on each side, wider than the
            // plot.
            return Implicit(p =>
            {
                double d = 1e9;
                // Blend width is 35% of the layer pitch.
                foreach (var e in ells) d = SMin(d, Ellipsoid(p, new P3(e[0], e[1], e[2]), Math.Max(1.0, e[3]), Math.Max(1.0, e[4]), e[5]), dz * 0.35);
                return d;
            }, -c.A * 1.5 - 2, -c.B * 1.5 - 2, c.A * 1.5 + 2, c.B * 1.5 + 2, c.H + 2, Budget);
        }

        static Mesh3 CrystalRocks(Ctx c)
        {
            // One to eight rocks, each a Tube through five jittered polygon rings.
            int rocks = Math.Max(1, Math.Min(8, c.Count));
            var m = new Mesh3();
            for (int k = 0; k < rocks; k++)
            {
                double a = Math.PI * 2 * k / rocks + c.Seed;
                // Extra rocks sit on a ring at 55% of the free space; a single rock stands at the
                // centre.
                double f = rocks == 1 ? 0 : 0.55;
                double rx = c.A / Math.Sqrt(rocks) * c.Rand(0.75, 1.1);
                double ry = c.B / Math.Sqrt(rocks) * c.Rand(0.75, 1.1);
                double h = c.H * (k == 0 ? 1.0 : c.Rand(0.45, 0.85));
                double cx = Math.Cos(a) * (c.A - rx) * f, cy = Math.Sin(a) * (c.B - ry) * f;
                // Rounding a draw from [5, 8.99) gives 5 to 9 sides per rock.
                int sides = (int)Math.Round(c.Rand(5, 8.99));
                double[] levels = { 0, 0.3, 0.62, 0.86, 1 };
                // Widths swell a little at 30% of the height and taper above. Lift narrows the
                // upper two rings, so at Lift 1 the top ring is 7% of the base width.
                double[] widths = { 1, 1.08, 0.92, 0.62 - 0.3 * c.Lift, 0.22 - 0.15 * c.Lift };
                // The shear moves each ring sideways in proportion to its level fraction, leaning
                // the rock with Flow.
                double sx = c.Flow * rx * 0.6 * Math.Cos(a + 1), sy = c.Flow * ry * 0.6 * Math.Sin(a + 1);
                var rings = new List<P3[]>();
                for (int l = 0; l < levels.Length; l++)
                {
                    var ring = new P3[sides];
                    // Each ring turns by up to ±0.4 rad and each corner by up to ±0.2 of a side,
                    // making the facets irregular. Every corner also draws its own width and
                    // height jitter, so a change in side count shifts all later draws.
                    double turn = c.Rand(-0.4, 0.4);
                    for (int i = 0; i < sides; i++)
                    {
                        double b = Math.PI * 2 * (i + c.Rand(-0.2, 0.2)) / sides + turn;
                        double w = Math.Max(0.05, widths[l]) * c.Rand(0.85, 1.15);
                        // The bottom ring is forced to z = 0. The top ring's height is replaced by
                        // 0.9 to 1.0 of h, highest on the side facing angle a.
                        double z = levels[l] * h * (l > 0 ? c.Rand(0.94, 1.06) : 1);
                        // the top is a slanted facet
                        if (l == levels.Length - 1) z = h * (0.9 + 0.1 * Math.Cos(b - a));
                        ring[i] = new P3(cx + sx * levels[l] + Math.Cos(b) * rx * w, cy + sy * levels[l] + Math.Sin(b) * ry * w, l == 0 ? 0 : z);
                    }
                    rings.Add(ring);
                }
                Append(m, Tube(rings, false));
            }
            return m;
        }

        static Mesh3 DuneRidge(Ctx c)
        {
            // One to five ridges across y; the middle one, index (ridges − 1) / 2, is tallest.
            int ridges = Math.Max(1, Math.Min(5, c.Count));
            // The steep factor, 1 to 3.5, compresses only the +y flank.
            double steep = 1 + 2.5 * c.Lift;
            Func<double, double> R = th => EllipseR(th, c.A, c.B) * c.Blob(th, 0.5);
            Func<double, double, double> top = (x, y) =>
            {
                double u = x / c.A, z = 0;
                for (int k = 0; k < ridges; k++)
                {
                    // Ridge centre lines spread over half the depth and meander with Flow.
                    double mid = (ridges == 1 ? 0 : ((double)k / (ridges - 1) - 0.5) * c.D * 0.5) + c.B * 0.35 * c.Flow * Math.Sin(Math.PI * u * (1 + c.Flow) + c.Seed + k);
                    // Each ridge's width varies by ±0.2 along x, so crests swell and narrow.
                    double w = c.B / ridges * (0.55 + 0.2 * Math.Sin(u * 3 + k));
                    double d = (y - mid) / w;
                    // one flank steeper than the other
                    if (d > 0) d *= steep;
                    double crest = 0.75 + 0.25 * Math.Cos(Math.PI * u * 1.5 + k);
                    // Heights are fractions of H blended by SMax at 0.06, then scaled by H below.
                    z = SMax(z, (k == (ridges - 1) / 2 ? 1.0 : 0.7) * crest * Math.Exp(-d * d), 0.06);
                }
                double a = Math.Atan2(y, x), r = Math.Sqrt(x * x + y * y) / Math.Max(1e-6, R(a));
                // Edge fade (1 − r⁴)^0.5, reaching 0 at the outline.
                return c.H * z * Math.Pow(Math.Max(0.0, 1 - Math.Pow(Math.Min(1.0, r), 4)), 0.5);
            };
            return Field(R, top, (x, y) => 0.0, 60, 0.3, true);
        }

        static Mesh3 SwoopBridge(Ctx c)
        {
            // One to five ribbons side by side in y, the first at full height.
            int count = Math.Max(1, Math.Min(5, c.Count));
            double th = Math.Max(0.25, Math.Min(c.Thick, c.H * 0.12));
            int nu = 16;
            // Rings per ribbon from the budget, within 30 to 90.
            int steps = Math.Max(30, Math.Min(90, Budget / (2 * nu * count)));
            var m = new Mesh3();
            for (int k = 0; k < count; k++)
            {
                double ph = c.Seed + k * 2.1;
                double off = count == 1 ? 0 : ((double)k / (count - 1) - 0.5) * c.D * 0.5;
                double hi = c.H * (k == 0 ? 1.0 : c.Rand(0.6, 0.95));
                // Width shares the depth between the ribbons and is scaled by a random 0.8 to 1.2.
                double w0 = c.D / (count + 1.5) * c.Rand(0.8, 1.2);
                // arch from one end of the plot to the other, swaying sideways
                Func<double, P3> C = t => new P3(-c.A + c.W * t, off + c.B * 0.55 * c.Flow * Math.Sin(Math.PI * 2 * t + ph), th / 2 + (hi - th) * Math.Pow(Math.Sin(Math.PI * t), 0.85));
                // Z × d keeps only the plan part of the tangent, so the ribbon's width stays
                // horizontal before banking.
                Func<double, P3> side = t =>
                {
                    const double e = 0.001;
                    P3 d = C(Math.Min(1.0, t + e)) - C(Math.Max(0.0, t - e));
                    return Cross(new P3(0, 0, 1), d).Unit;
                };
                // The ends, where sin(πt) = 0, sit at th/2, so they rest on the ground, and the
                // width narrows to 55% there. Banking rolls the section by up to 0.7·Lift radians,
                // following the sway phase.
                Append(m, Sweep(C, Steps(steps, false), side, t => Super(w0 * (0.55 + 0.45 * Math.Sin(Math.PI * t)), th, nu, 2.4, c.Lift * 0.7 * Math.Sin(Math.PI * 2 * t + ph)), false));
            }
            return m;
        }

        static Mesh3 SpiralRamp(Ctx c)
        {
            // One to eight turns.
            double turns = Math.Max(1, Math.Min(8, c.Count));
            // Thickness is at most 40% of the height per turn, keeping the slab well under the
            // rise of each turn.
            double th = Math.Max(0.3, Math.Min(c.Thick, c.H / turns * 0.4));
            double ww = Math.Min(c.A, c.B) * (0.2 + 0.4 * c.Lift);
            int nu = 16;
            // 64 rings per turn, within 40 and Budget / 32 − 40 = 210.
            int steps = Math.Max(40, Math.Min(Budget / (2 * nu) - 40, (int)(turns * 64)));
            Func<double, P3> C = t =>
            {
                double a = Math.PI * 2 * turns * t + c.Seed;
                // The path radius is inset by half the ramp width and tightens by up to 35%
                // towards the top as Flow grows.
                double r = EllipseR(a, c.A - ww / 2, c.B - ww / 2) * c.Blob(a, 0.4) * (1 - 0.35 * c.Flow * t);
                return new P3(Math.Cos(a) * r, Math.Sin(a) * r, th / 2 + (c.H - th) * t);
            };
            Func<double, P3> radial = t => { P3 q = C(t); return new P3(q.X, q.Y, 0); };
            // The radial lateral lays the ramp width across the radius; the width wobbles by ±15%
            // twice per turn.
            var m = Sweep(C, Steps(steps, false), radial, t => Super(ww * (1 + 0.15 * Math.Sin(Math.PI * 2 * turns * t * 2)), th, nu, 4), false);
            // central core the ramp winds round
            double core = Math.Max(1.0, Math.Min(c.A, c.B) * (1 - 0.35 * c.Flow) - ww * 0.75);
            // The core fills what the ramp leaves inside, floored at 1; when that floor applies
            // the test fails and no core is built.
            if (core > 1)
            {
                var rings = new List<P3[]>();
                for (int i = 0; i <= 10; i++)
                {
                    double z = c.H * i / 10;
                    var ring = new P3[24];
                    // The core follows the plot's aspect through c.B / c.A on y, and its radius
                    // varies between 80% and 100% over the height.
                    for (int j = 0; j < 24; j++) { double a = Math.PI * 2 * j / 24; ring[j] = new P3(Math.Cos(a) * core * (0.9 + 0.1 * Math.Sin(z / c.H * 6)), Math.Sin(a) * core * c.B / c.A, z); }
                    rings.Add(ring);
                }
                Append(m, Tube(rings, false));
            }
            return m;
        }

        static Mesh3 GroundShell(Ctx c)
        {
            // Three to eight supports, spaced evenly round the Blob-loosened outline.
            int supports = Math.Max(3, Math.Min(8, c.Count));
            double th = Math.Max(0.15, Math.Min(c.Thick, c.H * 0.1));
            Func<double, double> R = a => EllipseR(a, c.A, c.B) * c.Blob(a, 0.4);
            var feet = new List<double[]>();
            for (int k = 0; k < supports; k++)
            {
                double a = Math.PI * 2 * k / supports + c.Seed, r = R(a);
                feet.Add(new[] { Math.Cos(a) * r, Math.Sin(a) * r });
            }
            // Support reach: 22% of the smaller plot side.
            double s = Math.Min(c.W, c.D) * 0.22;
            // shell underside, pulled down to the ground at each support on the rim
            Func<double, double, double> under = (x, y) =>
            {
                double z = 1;
                foreach (var f in feet)
                {
                    double d = ((x - f[0]) * (x - f[0]) + (y - f[1]) * (y - f[1])) / (s * s);
                    // Each support multiplies the height by 1 − e^(−1.2d), which is 0 at the foot
                    // and near 1 far away; at one reach (d = 1) it keeps about 70%.
                    z *= 1 - Math.Exp(-d * 1.2);
                }
                double e = x * x / (c.A * c.A) + y * y / (c.B * c.B);
                // Lift lowers the rim against the middle: the factor is 1 − 0.6·Lift at and beyond
                // the outline and 1 at the centre.
                double dome = 1 - c.Lift * 0.6 + c.Lift * 0.6 * Math.Max(0.0, 1 - e);
                double wave = 1 + 0.15 * c.Flow * Math.Sin(x / c.A * 4 + c.Seed) * Math.Sin(y / c.B * 3);
                // Far from every support, at the crown, z is near 1 and dome is 1, so the
                // underside reaches about H − th before the wave.
                return (c.H - th) * z * dome * wave;
            };
            // The top is the underside plus th, so the shell has constant vertical thickness and
            // stands th thick on the ground at each support.
            return Field(R, (x, y) => under(x, y) + th, under, 42, 0.05, false);
        }

        static Mesh3 PlanRibbon(Ctx c)
        {
            // One to six bends; a single bend gives a straight bar, since y is multiplied by 0.
            int bends = Math.Max(1, Math.Min(6, c.Count));
            // Bar width is Thick only when Thick exceeds 1.5, otherwise 28% of the depth; it is
            // then capped at 45% of the depth and floored at 4.
            double bw = Math.Max(4.0, Math.Min(c.D * 0.45, c.Thick > 1.5 ? c.Thick : c.D * 0.28));
            var pts = new List<P3>();
            for (int i = 0; i <= bends; i++)
            {
                double x = -c.A + bw / 2 + (c.W - bw) * i / bends;
                // Control points alternate between the two long edges, inset by half a bar width.
                double y = (i % 2 != 0 ? 1 : -1) * (c.B - bw / 2) * (bends == 1 ? 0 : 1);
                pts.Add(new P3(x, y, 0));
            }
            // One to five corner-cutting rounds, from Flow.
            int rounds = 1 + (int)Math.Round(c.Flow * 4);
            var P = Path(pts, rounds);
            // The smallest turning radius, sampled at 600 points along the plan path.
            double minR = MinRadius(P, 600);
            // keep the bar from folding over itself on tight bends: round more, then narrow it
            while (minR < 0.6 * bw && rounds < 7) { rounds++; P = Path(pts, rounds); minR = MinRadius(P, 600); }
            // If seven rounds still leave a radius under 0.6 of the width, the width shrinks to
            // minR / 0.6, but not below 2.
            if (minR < 0.6 * bw) bw = Math.Max(2.0, minR / 0.6);
            // Height is 0.72 H in the middle and rises towards both ends by 0.28 H·(0.3 + Lift);
            // at Lift 1 the ends reach about 1.08 H.
            Func<double, double> h = t => c.H * (0.72 + 0.28 * Math.Pow(Math.Abs(2 * t - 1), 2) * (0.3 + c.Lift));
            // The spine sits at half height, so the Box section reaches from about the ground up
            // to h(t).
            Func<double, P3> spine = t => { P3 q = P(t); return new P3(q.X, q.Y, h(t) / 2); };
            // 30 rings per bend, within 40 to 140.
            int steps = Math.Max(40, Math.Min(140, bends * 30));
            // Flat(P) gives a horizontal lateral, so the bar's width stays level.
            return Sweep(spine, Steps(steps, false), Flat(P), t => Box(bw, h(t)), false);
        }

        static Mesh3 WingsY(Ctx c)
        {
            // Two to five wings: Count 3 makes a Y and 4 an X.
            int wings = Math.Max(2, Math.Min(5, c.Count));
            // Wing width is Thick if it exceeds 1.5, otherwise 32% of the smaller semi-axis; it is
            // capped at 50% of that axis and floored at 5.
            double bw = Math.Max(5.0, Math.Min(Math.Min(c.A, c.B) * 0.5, c.Thick > 1.5 ? c.Thick : Math.Min(c.A, c.B) * 0.32));
            var m = new Mesh3();
            for (int k = 0; k < wings; k++)
            {
                // Wings start from the +y axis, spaced evenly, each with ±0.12 rad jitter.
                double a0 = Math.PI / 2 + Math.PI * 2 * k / wings + c.Rand(-0.12, 0.12);
                // Each wing reaches 90–100% of the way to the outline in its direction.
                double len = EllipseR(a0, c.A, c.B) * c.Rand(0.9, 1.0);
                // Bend ranges over ±0.45 rad from Flow; Flow 0.5 keeps the wings straight.
                double bend = (c.Flow - 0.5) * 0.9;
                // The centreline starts 0.15 bw from the centre, so the wings overlap at the hub.
                Func<double, P3> P = t => { double a = a0 + bend * t * t, r = bw * 0.15 + (len - bw * 0.15) * t; return new P3(Math.Cos(a) * r, Math.Sin(a) * r, 0); };
                double rise = 0.25 + 0.75 * c.Lift;
                double hi = k == 0 ? 1.0 : c.Rand(0.85, 1.0);
                // Height ramps from H·(1 − rise)·0.8 + 3 at the hub to H·((1 − rise)·0.8 + rise) +
                // 3 at the tip; Lift 0 gives 0.6 H + 3 rising to 0.85 H + 3.
                Func<double, double> h = t => c.H * ((1 - rise) * 0.8 + rise * Math.Pow(t, 1.6)) + 3;
                // The spine sits at half height; hi lowers the later wings to 85–100% of the
                // first.
                Func<double, P3> spine = t => { P3 q = P(t); return new P3(q.X, q.Y, h(t) * hi / 2); };
                // Width tapers by a quarter towards the tip.
                Append(m, Sweep(spine, Steps(48, false), Flat(P), t => Box(bw * (1 - 0.25 * t), h(t) * hi), false));
            }
            return m;
        }

        static Mesh3 SweptRoof(Ctx c)
        {
            // rounded-rectangle plan
            Func<double, double> R = th =>
            {
                // Superellipse with exponent 8: nearly an A by B rectangle with rounded corners,
                // with R(0) = A.
                double x = Math.Abs(Math.Cos(th)) / c.A, y = Math.Abs(Math.Sin(th)) / c.B;
                return 1.0 / Math.Pow(Math.Pow(x, 8) + Math.Pow(y, 8), 0.125);
            };
            // Sweep share is 0.35 to 1, from Lift.
            double sweep = 0.35 + 0.65 * c.Lift;
            int ribs = c.Bands;
            Func<double, double, double> top = (x, y) =>
            {
                double u = x / c.A, v = y / c.B;
                // g is 0 where 0.75u + 0.45v ≤ −0.3 and 1 where it reaches 1, rising towards the
                // +x, +y corner.
                double g = Smooth(-0.3, 1.0, u * 0.75 + v * 0.45);
                // Height runs from (1 − sweep)·H to H; Lift 0 keeps 65% of H on the low side.
                double z = c.H * (1 - sweep + sweep * Math.Pow(g, 1.7));
                if (c.Flow > 0.01) z += c.H * 0.035 * c.Flow * Math.Sin((u * 1.4 - v * 0.6) * Math.PI);
                // Ribs add up to 1.2% of H, with Bands crests across the roof.
                if (ribs > 0) z += c.H * 0.012 * (0.5 + 0.5 * Math.Cos((u * 0.6 - v) * Math.PI * ribs));
                // The floor at 20% of H sets the low side when sweep nears 1.
                return Math.Max(c.H * 0.2, z);
            };
            return Field(R, top, (x, y) => 0.0, 56, 0.3, true);
        }

        static Mesh3 FoldedPlates(Ctx c)
        {
            // Two to twelve plates in a row along x.
            int plates = Math.Max(2, Math.Min(12, c.Count));
            double th = Math.Max(0.3, Math.Min(c.Thick, c.H * 0.1));
            // Each plate takes 88% of its slot, leaving gaps.
            double pw = c.W / plates * 0.88;
            double lean = 0.2 + 0.8 * c.Flow;
            var m = new Mesh3();
            for (int k = 0; k < plates; k++)
            {
                double x = -c.A + c.W * (k + 0.5) / plates;
                // Plate heights rise along the row: the last plate reaches H and the first (1 −
                // 0.55·Lift) of H.
                double h = c.H * (1 - c.Lift * 0.55 * (1 - (double)k / Math.Max(1, plates - 1)));
                // Three control points run from the front edge at ground level up and back to full
                // height; lean moves the top both along the row and deeper. Three corner-cutting
                // rounds give 24 path points.
                var P = Path(new List<P3> { new P3(x, -c.B, th / 2), new P3(x + pw * 0.15 * lean, -c.B + c.D * 0.35 * lean, h * 0.62), new P3(x + pw * 0.3 * lean, -c.B + c.D * (0.45 + 0.4 * lean), h) }, 3);
                // The x lateral lays the plate width along the row, and th is the plate thickness.
                Append(m, Sweep(P, Steps(24, false), t => new P3(1, 0, 0), t => Super(pw, th, 16, 10), false));
            }
            // low beam tying the plates together
            Append(m, Sweep(t => new P3(-c.A - 2 + (c.W + 4) * t, -c.B + c.D * 0.25, 0.4), Steps(2, false), t => new P3(0, 1, 0), t => Super(c.D * 0.62, 0.8, 16, 10), false));
            return m;
        }

        static Mesh3 SteppedFins(Ctx c)
        {
            // Two to twelve fins in rows along y.
            int fins = Math.Max(2, Math.Min(12, c.Count));
            double th = Math.Max(0.3, Math.Min(c.Thick, c.H * 0.12));
            // Fin depth along y is 0.7 to 1.3 times its share of D, so above Flow 0.5 neighbouring
            // fins overlap.
            double fd = c.D / fins * (0.7 + 0.6 * c.Flow);
            var m = new Mesh3();
            for (int k = 0; k < fins; k++)
            {
                double g = (double)k / Math.Max(1, fins - 1);
                double y = -c.B + fd / 2 + (c.D - fd) * g;
                // Height and span grow from the first row (55% of H, 70% of W) to the last (full).
                double hi = c.H * (0.55 + 0.45 * g);
                double span = c.W * (0.7 + 0.3 * g) / 2;
                double skew = c.Lift;
                Func<double, P3> arch = t =>
                {
                    double x = -span + 2 * span * t;
                    double a = Math.Pow(Math.Max(0.0, Math.Sin(Math.PI * t)), 0.55);
                    // The arch ends sit at th/2, on the ground. Skew lowers the −x side of the
                    // arch, by up to 45% at Lift 1 near its start, fading to nothing at +x.
                    return new P3(x, y, th / 2 + (hi - th) * a * (1 - skew * 0.45 * (1 - t)));
                };
                // Fin width fd runs across y, and th is its thickness.
                Append(m, Sweep(arch, Steps(48, false), t => new P3(0, 1, 0), t => Super(fd, th, 16, 10), false));
            }
            return m;
        }

        static Mesh3 SailCluster(Ctx c)
        {
            // One to six sails along x.
            int sails = Math.Max(1, Math.Min(6, c.Count));
            double th = Math.Max(0.4, Math.Min(c.Thick, c.H * 0.06));
            var m = new Mesh3();
            double baseH = c.H * 0.2;
            for (int k = 0; k < sails; k++)
            {
                double f = sails == 1 ? 0.5 : (double)k / (sails - 1);
                // Sail feet run from −0.6 A to 0.4 A.
                double x0 = -c.A * 0.6 + c.W * 0.5 * f;
                // The sail at f = 0.6 is full H; the first, at f = 0, is 0.79 H.
                double hi = c.H * (0.65 + 0.35 * (1 - Math.Abs(f - 0.6)));
                double sw = Math.Min(c.D * 0.7, c.W / (sails + 1) * 1.6);
                // The mast leans forward quadratically, by 15–65% of its own height at the top.
                double lean = (0.15 + 0.5 * c.Flow) * hi;
                // The mast starts at half the plinth height, inside the base.
                Func<double, P3> mast = t => new P3(x0 + lean * t * t, 0, baseH * 0.5 + (hi - baseH * 0.5) * t);
                // The lateral turns by 0.4 rad over the height, twisting the sail.
                Func<double, P3> side = t => new P3(Math.Sin(0.4 * t), Math.Cos(0.4 * t), 0);
                // Sail width tapers as (1 − t)^0.7 to 4% at the top, with a 25% bulge at
                // mid-height; Curved bows it by 18% of its width.
                Append(m, Sweep(mast, Steps(32, false), side, t => Curved(sw * Math.Max(0.04, Math.Pow(1 - t, 0.7)) * (1 + 0.25 * Math.Sin(Math.PI * t)), th, 0.18), false));
            }
            // wavy base the sails rise from
            double wave = 0.3 + 0.7 * c.Lift;
            Func<double, double> R = a => EllipseR(a, c.A, c.B * 0.7);
            // The plinth varies between 0.6 and 1.0 of baseH along a cosine in x scaled by wave,
            // faded to zero at its ellipse edge; 0.49 is the square of the 0.7 depth factor used
            // in R.
            Func<double, double, double> plinth = (x, y) => baseH * (0.6 + 0.4 * wave * Math.Cos(Math.PI * x / c.A * 1.5)) * Math.Pow(Math.Max(0.0, 1 - Math.Pow(Math.Sqrt(x * x / (c.A * c.A) + y * y / (c.B * c.B * 0.49)), 3)), 0.4);
            Append(m, Field(R, plinth, (x, y) => 0.0, 40, 0.3, true));
            return m;
        }

        static Mesh3 PetalShell(Ctx c)
        {
            // Three to twenty-four petals.
            int petals = Math.Max(3, Math.Min(24, c.Count));
            // The outline is scalloped by ±6% with Flow, one scallop per petal.
            Func<double, double> R = th => EllipseR(th, c.A, c.B) * (1 + 0.06 * c.Flow * Math.Cos(petals * th));
            Func<double, double, double> top = (x, y) =>
            {
                double a = Math.Atan2(y, x);
                double r = Math.Sqrt(x * x + y * y) / Math.Max(1e-6, R(a));
                double dome = Math.Pow(Math.Max(0.0, 1 - r * r), 0.55);
                // Fluting adds up to 18% with Flow, on the same angles as the outline scallops;
                // sin(πr) makes it zero at the centre and the rim and largest at mid-radius.
                double flute = 1 + 0.18 * c.Flow * (0.5 + 0.5 * Math.Cos(petals * a)) * Math.Sin(Math.PI * Math.Min(1.0, r));
                // Lift raises the +x side, more towards the rim.
                double lift = 1 + c.Lift * 0.9 * Smooth(-0.6, 1.0, x / c.A) * r;
                // Dividing by 1 + 0.5·Lift pulls the lifted shape back towards H.
                return c.H * dome * flute * lift / (1 + c.Lift * 0.5);
            };
            return Field(R, top, (x, y) => 0.0, 72, 0.3, true);
        }

        static Mesh3 ShellLayers(Ctx c)
        {
            // Two to six shells, each later one smaller and taller.
            int shells = Math.Max(2, Math.Min(6, c.Count));
            double th = Math.Max(0.4, Math.Min(c.Thick, c.H * 0.1));
            var m = new Mesh3();
            for (int k = 0; k < shells; k++)
            {
                double f = (double)k / (shells - 1);
                // For the last shell the semi-axes shrink to 55% in x and 75% in y.
                double sa = c.A * (1 - 0.45 * f), sb = c.B * (1 - 0.25 * f);
                // The x shift is +0.1 A for the first shell and −(0.15 + 0.5·Flow)·A for the last,
                // so the shells step towards −x.
                double shift = c.A * (0.1 - 0.5 * f * (0.5 + c.Flow));
                // Heights rise with f and Lift; the first shell is cut to 70%.
                double hi = c.H * (0.45 + 0.55 * f * (0.4 + 0.6 * c.Lift)) * (k == 0 ? 0.7 : 1.0);
                // For the solid lowest shell, subtracting 1e9 drives its bottom to the 0 floor,
                // giving a flat base. Every other shell gets bottom = top − th, clamped at the
                // ground.
                bool solid = k == 0;
                Func<double, double> R = t => EllipseR(t, sa, sb);
                Func<double, double, double> top = (x, y) =>
                {
                    double r = Math.Sqrt(x * x / (sa * sa) + y * y / (sb * sb));
                    // Dome profile with a slope: 80% of height on the −x side up to 100% at +x.
                    return hi * Math.Pow(Math.Max(0.0, 1 - Math.Pow(Math.Min(1.0, r), 2.2)), 0.5) * (0.8 + 0.2 * (x / sa + 1) / 2);
                };
                // the lowest shell is solid down to the ground, the others are roofs th thick
                var shell = Field(R, top, (x, y) => Math.Max(0.0, top(x, y) - th - (solid ? 1e9 : 0.0)), 34, 0.3, solid);
                // Field centres every shell on the origin, so the shift is applied afterwards to
                // its vertices.
                for (int i = 0; i < shell.V.Count; i++) { P3 q = shell.V[i]; shell.V[i] = new P3(q.X + shift, q.Y, q.Z); }
                Append(m, shell);
            }
            return m;
        }
    }
}
