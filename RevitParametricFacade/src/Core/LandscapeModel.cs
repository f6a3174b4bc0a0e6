/*
 * Builds a landscape in plan. The floor loops are cut into pieces along drawn ground lines and
 * closed ground shapes, and each piece gets a height function from its zone profile plus any drawn
 * sculpts. The floor is then filled with extruded LandCell prisms. Pieces runs first: it grows
 * p.Zones so every piece between the lines has a zone, and it attaches nearby sculpts. Cells then
 * runs PatternCells, AddExtras, AddPaving and AddFurniture in that order, and each later stage
 * reads the cells already placed to clear them or keep away from them. Ground and PieceMesh build
 * each piece's soil from the cached Surface, with the pattern's voids cut out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Landscape: a floor in any shape, cut into pieces by the drawn lines and shapes. Each
    /// piece has its own ground (flat, mound, hill, plateau, ridge, ...), and the floor is then
    /// filled with a cell pattern, paving, planters, seats and lamps.
    /// </summary>
    public static class LandscapeModel
    {
        /// <summary>Default cap on the number of pattern cells.</summary>
        public const int MaxCells = 5000;
        /// <summary>
        /// These are the values of SketchShape.Use. Ground shapes cut the floor into pieces
        /// (IsGround also counts a null shape as ground), guides steer the pattern through
        /// GuidesOf, and spots and lines become sculpts in Sculpts.
        /// </summary>
        public const int UseGround = 0;
        public const int UseGuide = 1;
        public const int UseSpot = 2;
        public const int UseLine = 3;

        /// <summary>
        /// Each index is a TreeWhere value tested in WhereOk: 0 anywhere, 1 flat zones or outside
        /// every piece, 2 islands only, 3 pieces between the lines only. WhereOk also reads
        /// PaveWhere with the same meaning.
        /// </summary>
        public static readonly string[] TreeWhereNames = { "Everywhere on the floor", "Only on flat zones (paving, lawn)", "Only in the shapes you drew", "Only in the zones between the lines" };

        /// <summary>
        /// Each index is a BenchMode handled in AddExtras. Mode 0 adds no benches, 1 softens the
        /// pattern cells themselves, 2 follows contour lines of the pattern field, and 3 wraps arcs
        /// round the planters placed in the same call.
        /// </summary>
        public static readonly string[] BenchNames = { "None", "Seats on the pattern's cells (softened)", "Seat ribbons along the pattern's flow", "Curved seats around the tree spots" };

        /// <summary>
        /// Each index is a RiseMode read in AddFurniture. Mode 3 uses the drawn lines and the inset
        /// floor edge together, as the union of modes 1 and 2.
        /// </summary>
        public static readonly string[] RiseNames = { "None", "Along the lines you drew", "Round the edge of the floor", "Along the lines and the edge" };

        /// <summary>
        /// Each index is a RiseShape clamped into this array's range in AddFurniture. Shape 1
        /// scales the seat height along its length, shape 4 doubles the base path, and shapes 2, 3
        /// and 5 split the seat across its width into strips of different heights.
        /// </summary>
        public static readonly string[] RiseShapeNames = { "Straight seat", "Wave (rises and dips along it)", "With a backrest rising behind",
            "Lounger (sloping back)", "Two benches facing each other", "Stepped seats (two tiers)" };

        /// <summary>
        /// Each index is a LampType passed to Lamp. Index 0 turns lamps off, and index 6 has no
        /// case of its own, so it takes Lamp's default branch, as any other unlisted number does.
        /// </summary>
        public static readonly string[] LampNames = { "None", "Slim pole", "Bollards (low)", "Arc lamp (curved arm)", "Twin-arm pole",
            "Light column (glowing)", "Garden lantern", "Pole with a light disc", "Tall mast (four heads)",
            "Ground uplights (flush)", "Cube bollards", "Lantern on a curved stem", "Light ring on a pole" };

        /// <summary>
        /// Each index is a LampWhere value. For 0 and 1 the lamps are spaced along the paths; for 2
        /// they sit on a square grid over the floor's bounding box at the lamp spacing.
        /// </summary>
        public static readonly string[] LampWhereNames = { "Along the lines you drew", "Round the edge of the floor", "On a grid over the floor" };

        /// <summary>
        /// These nine names match the clamp to 0..8 applied when an island's Profile is cast to
        /// LandProfile in Pieces.
        /// </summary>
        public static readonly string[] ProfileNames = { "Flat (paving, lawn)", "Mound (soft hill)", "Hill (rounded)", "Plateau (flat top)",
            "Ridge (along the zone)", "Ramp (rises one way)", "Terraces (steps)", "Bowl (dips in the middle)", "Waves" };

        /// <summary>
        /// This caps the bench ribbons collected in AddExtras (counted per mode, before clipping)
        /// and the count of raised seats placed in AddFurniture.
        /// </summary>
        public const int MaxBenches = 400;
        /// <summary>Spacing [m] of the cells in the material pattern when it was raised to keep
        /// the cell count near the cap; 0 if it kept the asked size.</summary>
        [System.ThreadStaticAttribute]
        public static double LastScaledTo;

        /// <summary>Tree planters and benches on the floor; the pattern cells under them are cleared.</summary>
        private static void AddExtras(LandscapeParameters p, List<LandPiece> pieces, List<LandCell> cells)
        {
            // Trees need a spacing over half a metre and benches a nonzero mode. With both off, or
            // with no pieces, the method returns before touching cells.
            bool trees = p.TreeSpacing > 0.5, benches = p.BenchMode > 0;
            if (!trees && !benches || pieces == null || pieces.Count == 0) return;
            var surf = new List<Func<double, double, double>>();
            // There is one ground function per piece, with null for untouched pieces. The ground
            // lambda reads null as height 0, so no Surface is built for plain flat floor.
            foreach (var pc in pieces) surf.Add(Untouched(pc) ? null : Surface(pc, p.Smooth));
            // This returns the index of the first piece whose loops hold the point, reading a
            // positive signed distance as inside. It returns -1 where no piece holds the point,
            // such as the band cut along ground lines.
            Func<double, double, int> pieceAt = (x, y) =>
            {
                for (int q = 0; q < pieces.Count; q++)
                    if (HeightField.SignedDistance(pieces[q].Loops, x, y) > 0) return q;
                return -1;
            };
            Func<double, double, double> ground = (x, y) =>
            {
                int k = pieceAt(x, y);
                return k < 0 || surf[k] == null ? 0 : surf[k](x, y);
            };
            // The floor's bounding box. PlanterSpots works in box-local coordinates from (0,0), so
            // every spot is shifted by (x0, y0) before use.
            var floor = FloorLoops(p);
            if (floor.Count == 0) return;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var l in floor) foreach (var q in l)
            { x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X); y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y); }
            // The pattern field is null when fewer than three pattern cells exist. Height mode 1,
            // tree layout 8 and bench mode 2 each test it before use.
            var pattern = PatternField(p, cells, x0, y0, x1, y1);
            var added = new List<LandCell>();
            // Outlines in clear make every cell present at the start of this call that they
            // overlap get removed at the end. The cells added here are appended afterwards, so
            // they are never cleared.
            var clear = new List<List<Pt2>>();
            // sp gathers the planter footprints. Later, in the bench stage, they join the void
            // cells as keep-out areas inflated by 0.3 m.
            var sp = new List<List<Pt2>>();
            // For each placed planter this holds its centre and the radius of its outermost ring.
            // Bench mode 3 builds its arcs from these.
            var seatAt = new List<KeyValuePair<Pt2, double>>();
            // The generator is seeded from CellSeed, so the same seed and inputs give the same
            // planters, turns and bench jitter; seed 0 gives 17. Each spot draws its random values
            // before the fit tests, so the sequence also depends on how many spots come before it.
            var rnd = new Random(p.CellSeed * 131 + 17);
            if (trees)
            {
                // The shape is clamped to the known pit shapes, the size to at least 0.4, the wall
                // to 0.03..1 m and the variation to 0..60 %. Tiers are held to 1..5, and the tier
                // step is used only when there is more than one tier.
                int shape = Math.Max(0, Math.Min(LayoutEngine.TreePitShapeNames.Length - 1, p.TreeShape));
                double size = Math.Max(0.4, p.TreeSize), wall = Math.Max(0.03, Math.Min(1, p.TreeWall));
                double vary = Math.Max(0, Math.Min(0.6, p.TreeVary / 100.0));
                int tiers = Math.Max(1, Math.Min(5, p.TreeTiers));
                double tierStep = tiers > 1 ? Math.Max(0.1, Math.Min(3, p.TreeTierStep)) : 0;
                double seatW = p.TreeSeat ? Math.Max(0.2, Math.Min(1.5, p.TreeSeatWidth)) : 0;
                double r0x, r0y; LayoutEngine.PlanterRadii(shape, size, out r0x, out r0y);
                // grow is how far the outermost ring reaches past the soil outline: the wall, each
                // extra tier and the seat ring. For example, wall 0.2, three tiers of 0.5 and a
                // 0.4 seat give 0.2 + 1.0 + 0.4 = 1.6 m.
                double grow = wall + (tiers - 1) * tierStep + seatW;
                // A planter that may turn is given its larger radius both ways, so a rotated oval
                // still gets enough room.
                bool turns = p.TreeTurnRandom || Math.Abs(p.TreeAngle) > 1e-6;
                // rr is the largest radius a planter can reach. The spacing is raised to at least
                // 2·rr + 0.3 so neighbours cannot touch; for example, r 1, vary 20 % and grow 1.6
                // give rr 2.8 and a minimum spacing of 5.9 m.
                double rr = Math.Max(r0x, r0y) * (1 + vary) + grow;
                double spBase = Math.Max(p.TreeSpacing, 2 * rr + 0.3);
                double wd = x1 - x0, hd = y1 - y0;
                List<Pt2> placed = null;
                // Layout 8 is laid out as layout 4 at 0.8 of the spacing with three times the spot
                // allowance, then thinned below by the pattern value.
                int planMul = p.TreeLayout == 8 ? 4 : p.TreeLayout;
                // Each retry widens the spacing by 12 % until the spot count fits the allowance.
                // After 40 tries the last list is kept whatever its size.
                for (int tries = 0; tries < 40; tries++)
                {
                    placed = LayoutEngine.PlanterSpots(planMul, p.CellSeed,
                        wd, hd, p.TreeLayout == 8 ? spBase * 0.8 : spBase,
                        (turns ? Math.Max(r0x, r0y) : r0x) * (1 + vary) + grow,
                        (turns ? Math.Max(r0x, r0y) : r0y) * (1 + vary) + grow);
                    if (placed.Count <= 300 * (p.TreeLayout != 8 ? 1 : 3)) break;
                    spBase *= 1.12;
                }
                // Layout 8 keeps the spots where the pattern is lowest. The cut is the value at 40
                // % of the sorted list, so of 10 spots the 5th smallest value is the cut and at
                // least five stay, more if values tie.
                if (p.TreeLayout == 8 && pattern != null && placed.Count > 0)
                {
                    var gv = new List<double>();
                    foreach (var q in placed) gv.Add(pattern(x0 + q.X, y0 + q.Y));
                    var srt = new List<double>(gv); srt.Sort();
                    double cut = srt[(int)(srt.Count * 0.4)];
                    var keepG = new List<Pt2>();
                    for (int ip = 0; ip < placed.Count; ip++) if (gv[ip] <= cut + 1e-9) keepG.Add(placed[ip]);
                    placed = keepG;
                }
                // The two heights are put in order whichever way they were entered, and negatives
                // become 0.
                double hMin = Math.Max(0, Math.Min(p.TreeHMin, p.TreeHMax)),
                       hMax = Math.Max(hMin, Math.Max(p.TreeHMin, p.TreeHMax));
                // These are the box centre and its half diagonal, which height mode 3 uses to run
                // from 1 at the centre to 0 at the corners.
                double gcx = (x0 + x1) / 2, gcy = (y0 + y1) / 2,
                       gMax = Math.Sqrt(wd * wd + hd * hd) / 2;
                int placedN = 0;
                foreach (var pt in placed)
                {
                    // No more than 300 planters are placed, however many spots pass the tests.
                    if (placedN >= 300) break;
                    double gx = x0 + pt.X, gy = y0 + pt.Y;
                    // gs scales this planter's radii by a factor in 1 ± vary.
                    double gs = 1 + (rnd.NextDouble() * 2 - 1) * vary;
                    double grx = r0x * gs, gry = r0y * gs;
                    // Shape 5 always takes a random turn on top of TreeAngle; other shapes turn
                    // randomly only when TreeTurnRandom is set.
                    double gang = p.TreeAngle * Math.PI / 180 + (p.TreeTurnRandom || shape == 5 ? rnd.NextDouble() * Math.PI * 2 : 0);
                    var gph = new double[] { rnd.NextDouble() * 6.283, rnd.NextDouble() * 6.283, rnd.NextDouble() * 6.283 };
                    // plan is the outermost outline including grow. It is used for the fit tests
                    // and, once placed, for clearing, for bench keep-outs and for the overlap
                    // test.
                    var plan = LayoutEngine.PlanterOutline(shape, gx, gy, grx + grow, gry + grow, gang, gph);
                    bool okG = true;
                    // Only the plan's vertices are tested against the floor, using the even-odd
                    // test, so a vertex inside a floor hole rejects the spot.
                    foreach (var q in plan) if (!InFloor(floor, q.X, q.Y)) { okG = false; break; }
                    int k = pieceAt(gx, gy);
                    // The placement rule is checked against the piece under the planter's centre.
                    // Outside every piece (k < 0), only TreeWhere 0 and 1 pass.
                    if (okG) { if (!WhereOk(p.TreeWhere, k < 0 ? null : pieces[k])) okG = false; }
                    // A planter may not overlap a void pattern cell (Kind 2, Mat 0).
                    if (okG)
                        foreach (var c in cells)
                            if (c.Kind == 2 && c.Mat == 0 && LayoutEngine.PolysOverlap(c.Outer, plan))
                            { okG = false; break; }
                    if (okG)
                    {
                        double v;
                        // TreeHeightBy sets v as follows: 1 is the pattern value (random without a
                        // pattern), 2 runs from 0 at the box's left edge to 1 at its right, 3 is 1
                        // at the box centre falling to 0 at the corners, 4 gives every planter the
                        // minimum height, and any other value is random.
                        switch (p.TreeHeightBy)
                        {
                            case 1: v = pattern != null ? pattern(gx, gy) : rnd.NextDouble(); break;
                            case 2: v = wd > 0 ? (gx - x0) / wd : 0; break;
                            case 3: v = 1 - Math.Sqrt((gx - gcx) * (gx - gcx) + (gy - gcy) * (gy - gcy)) / Math.Max(1e-6, gMax); break;
                            case 4: v = 0; break;
                            default: v = rnd.NextDouble(); break;
                        }
                        double f = v;
                        // Rim height is top = hMin + (hMax − hMin)·clamp(f, 0, 1); for example,
                        // 0.2 and 1.0 with f 0.5 give 0.6.
                        double top = hMin + (hMax - hMin) * Math.Max(0, Math.Min(1, f));
                        // The planter's bottom z0 is 5 cm below the lowest ground under the plan's
                        // vertices and under its centre, so on a slope every part still reaches
                        // into the ground.
                        double gz = ground(gx, gy), gmin = gz;
                        foreach (var q in plan) gmin = Math.Min(gmin, ground(q.X, q.Y));
                        double z0 = gmin - 0.05;
                        // A top under 5 mm counts as not raised: the soil then sits 5 cm over the
                        // ground and the outer tiers fall back to 0.15 m.
                        bool raised = top > 0.005;
                        double soilZ = gz + (raised ? top : 0.05);
                        var outerProf = LayoutEngine.PlanterOutline(shape, gx, gy, grx, gry, gang, gph);
                        double pz0 = 0;
                        // Tier 0 runs from the soil outline out to the wall. Each later tier is a
                        // band tierStep wide outside the previous one, and its top lowers with the
                        // tier number.
                        for (int tier = 0; tier < tiers; tier++)
                        {
                            double inner = tier == 0 ? 0 : wall + (tier - 1) * tierStep;
                            double outer = wall + tier * tierStep;
                            // For tier t ≥ 1 the top is gz + max(0.05, top·(1 − t/tiers)). With
                            // top 0.9 and three tiers, tier 1 stands 0.6 and tier 2 stands 0.3
                            // above the ground.
                            double tz1 = tier == 0 ? soilZ : gz + Math.Max(0.05, (raised ? top : 0.15) * (1 - (double)tier / tiers));
                            var outLoop = LayoutEngine.PlanterOutline(shape, gx, gy, grx + outer, gry + outer, gang, gph);
                            var inLoop = tier == 0 ? outerProf : LayoutEngine.PlanterOutline(shape, gx, gy, grx + inner, gry + inner, gang, gph);
                            added.Add(new LandCell { Outer = Ccw(outLoop), Inner = Ccw(inLoop), Kind = 0, Z0 = z0, Z1 = tz1, F = f, Piece = k, Mat = 3 });
                            // After the loop, pz0 holds the outer offset of the last tier, where
                            // the seat ring begins.
                            pz0 = outer;
                        }
                        // The seat ring spans seatW outside the last tier, at a height clamped to
                        // 0.2..1.2 m above the ground at the centre.
                        if (seatW > 0)
                        {
                            var ringOut = LayoutEngine.PlanterOutline(shape, gx, gy, grx + pz0 + seatW, gry + pz0 + seatW, gang, gph);
                            var ringIn = LayoutEngine.PlanterOutline(shape, gx, gy, grx + pz0, gry + pz0, gang, gph);
                            added.Add(new LandCell { Outer = Ccw(ringOut), Inner = Ccw(ringIn), Kind = 0, Z0 = z0,
                                Z1 = gz + Math.Max(0.2, Math.Min(1.2, p.TreeSeatHeight)), F = f, Piece = k, Mat = 5 });
                        }
                        // The soil top sits TreeSoilDrop below the rim but never below 2 cm over
                        // the ground. The soil outline is 5 mm inside the first ring, with radii
                        // of at least 5 cm, so the soil block does not share the ring's inner
                        // face.
                        double soilTop = raised ? Math.Max(gz + 0.02, soilZ - Math.Max(0, p.TreeSoilDrop)) : gz + 0.02;
                        added.Add(new LandCell { Outer = Ccw(LayoutEngine.PlanterOutline(shape, gx, gy,
                            Math.Max(0.05, grx - 0.005), Math.Max(0.05, gry - 0.005), gang, gph)),
                            Kind = 1, Z0 = z0, Z1 = soilTop, F = f, Piece = k, Mat = 4 });
                        // The full footprint clears the pattern under the planter and keeps
                        // benches away from it.
                        clear.Add(plan);
                        sp.Add(plan);
                        // Bench mode 3 arcs are built round this radius: the largest base radius
                        // plus grow.
                        seatAt.Add(new KeyValuePair<Pt2, double>(new Pt2(gx, gy), Math.Max(grx, gry) + grow));
                        placedN++;
                    }
                }
            }
            if (benches)
            {
                // Seat height is clamped to 0.25..1.2 and width to 0.25..2.5. The backrest rises
                // at least 10 cm over the seat and at most 2 m, and its thickness is the smaller
                // of 12 cm and a quarter of the width.
                double barH = Math.Max(0.25, Math.Min(1.2, p.BenchHeight));
                double barW = Math.Max(0.25, Math.Min(2.5, p.BenchWidth));
                double backH = Math.Max(barH + 0.1, Math.Min(2, p.BenchBackHeight));
                double backT = Math.Min(0.12, barW * 0.25);
                var ribbons = new List<List<Pt2>>(); var backs = new List<List<Pt2>>();
                // Mode 1 turns pattern cells (Mat 0, not voids) whose value lies in
                // BenchFrom..BenchTo percent into rounded seats, and clears the source cells.
                if (p.BenchMode == 1)
                {
                    double lo = Math.Min(p.BenchFrom, p.BenchTo) / 100.0, hi = Math.Max(p.BenchFrom, p.BenchTo) / 100.0;
                    foreach (var c in cells)
                    {
                        if (ribbons.Count >= MaxBenches) break;
                        // F is compared with small tolerances, so a cell exactly on either bound
                        // is taken; for example, 20..60 % takes F from 0.2 to 0.6.
                        if (c.Mat != 0 || c.Kind == 2 || c.F < lo - 1e-9 || c.F > hi + 1e-9) continue;
                        // BenchRound is a percent clamped to 0..100 and passed as 0..1. A null
                        // return, for a cell too thin or too small once softened, adds no seat.
                        var pill = Soften(c.Outer, Math.Max(0, Math.Min(100, p.BenchRound)) / 100.0);
                        if (pill == null) continue;
                        ribbons.Add(pill); clear.Add(c.Outer);
                    }
                }
                else if (p.BenchMode == 2 && pattern != null)
                {
                    int levels = Math.Max(1, Math.Min(6, p.BenchLevels));
                    // The contour grid step is half the cell size, clamped to 0.25..2 m. It grows
                    // by 25 % until the grid holds at most 60 000 samples.
                    double step = Math.Min(2, Math.Max(0.25, Math.Max(0.3, p.CellSize) * 0.5));
                    while ((x1 - x0) / step * (y1 - y0) / step > 60000) step *= 1.25;
                    var lines = new List<List<Pt2>>();
                    // The levels are spread evenly between 0 and 1; for example, three levels give
                    // 0.25, 0.5 and 0.75.
                    for (int i = 1; i <= levels; i++)
                        lines.AddRange(Contours(pattern, x0, y0, x1, y1, step, (double)i / (levels + 1)));
                    double len = Math.Max(0.8, p.BenchLength), gap = Math.Max(0.2, p.BenchGap);
                    // Each contour is smoothed twice with Chaikin, then cut into pieces
                    // BenchLength long (at least 0.8) with BenchGap spaces (at least 0.2).
                    foreach (var raw in lines)
                        foreach (var seg in Split(Chaikin(Chaikin(raw)), len, gap))
                        {
                            if (ribbons.Count >= MaxBenches) break;
                            // Pieces shorter than the lesser of half the bench length and 1 m are
                            // skipped, which drops most end scraps.
                            if (Length(seg) < Math.Min(len * 0.5, 1.0)) continue;
                            var rib = Sausage(seg, barW / 2);
                            if (rib == null) continue;
                            ribbons.Add(rib);
                            if (p.BenchBack)
                            {
                                // The backrest's centre line is shifted left by half the seat
                                // width less half its own thickness. Its outer edge then runs
                                // along the seat's left edge.
                                var bk = Sausage(Shift(seg, barW / 2 - backT / 2), backT / 2);
                                if (bk != null) backs.Add(bk);
                            }
                        }
                }
                else if (p.BenchMode == 3)
                {
                    // The arc is clamped to 30..330 degrees. Each arc is centred on the direction
                    // from the box centre to the planter, turned by up to ±0.3 rad at random.
                    double arc = Math.Max(30, Math.Min(330, p.BenchArc)) * Math.PI / 180;
                    double cx2 = (x0 + x1) / 2, cy2 = (y0 + y1) / 2;
                    foreach (var kv in seatAt)
                    {
                        if (ribbons.Count >= MaxBenches) break;
                        // The seat's centre line runs 0.6 m outside the planter's outermost ring
                        // plus half the seat width, so the seat clears the ring.
                        double rad = kv.Value + 0.6 + barW / 2;
                        double mid = Math.Atan2(kv.Key.Y - cy2, kv.Key.X - cx2) + (rnd.NextDouble() - 0.5) * 0.6;
                        var pl = new List<Pt2>();
                        // The arc gets about one vertex per 25 cm, and at least 8 segments; a half
                        // circle of radius 2 gets 25.
                        int n = Math.Max(8, (int)(arc * rad / 0.25));
                        for (int j = 0; j <= n; j++)
                        {
                            double ang = mid - arc / 2 + arc * j / n;
                            pl.Add(new Pt2(kv.Key.X + rad * Math.Cos(ang), kv.Key.Y + rad * Math.Sin(ang)));
                        }
                        var rib = Sausage(pl, barW / 2);
                        if (rib != null) ribbons.Add(rib);
                        if (p.BenchBack)
                        {
                            var back = new List<Pt2>();
                            // The backrest arc's radius puts its outer edge on the seat's outer
                            // edge.
                            double br = rad + barW / 2 - backT / 2;
                            for (int j = 0; j <= n; j++)
                            {
                                double ang = mid - arc / 2 + arc * j / n;
                                back.Add(new Pt2(kv.Key.X + br * Math.Cos(ang), kv.Key.Y + br * Math.Sin(ang)));
                            }
                            var bk = Sausage(back, backT / 2);
                            if (bk != null) backs.Add(bk);
                        }
                    }
                }
                // The keep-out areas are the planter footprints and the void pattern cells. Seats
                // are later held 0.3 m clear of them.
                var keepOut = new PathsD();
                foreach (var c in sp) keepOut.Add(ToPathD(c));
                foreach (var c in cells) if (c.Kind == 2 && c.Mat == 0) keepOut.Add(ToPathD(c.Outer));
                var floorP = new PathsD();
                foreach (var l in floor) floorP.Add(ToPathD(l));
                // The floor loops are united with even-odd, so a loop inside another counts as a
                // hole that seats are clipped out of.
                floorP = Clipper.Union(floorP, FillRule.EvenOdd);
                // emit clips an outline to the floor, subtracts the inflated keep-outs, and turns
                // each remaining part above a minimum area into a solid Mat 5 block. The block
                // runs from 5 cm below the lowest ground under it up to the ground at its centroid
                // plus the seat or back height.
                Action<List<Pt2>, bool> emit = (outline, back) =>
                {
                    PathsD pn = Clipper.Intersect(new PathsD { ToPathD(outline) }, floorP, FillRule.NonZero);
                    if (keepOut.Count > 0) pn = Clipper.Difference(pn, Clipper.InflatePaths(keepOut, 0.3, JoinType.Round, EndType.Polygon), FillRule.NonZero);
                    foreach (var b in pn)
                    {
                        var poly = new List<Pt2>();
                        foreach (var q in b) poly.Add(new Pt2(q.x, q.y));
                        // Parts with under three points are dropped. So are seat parts under
                        // max(0.08, 0.9·width) m² (0.45 m² for a 0.5 m seat) and back parts under
                        // 0.8·thickness m².
                        if (poly.Count < 3 || Math.Abs(SketchModel.SignedArea(poly)) < (back ? backT * 0.8 : Math.Max(0.08, barW * 0.9))) continue;
                        poly = Ccw(poly);
                        var cn = SketchModel.Centroid(poly);
                        // The top follows the ground at the centroid, and the bottom follows the
                        // lowest vertex, so the block reaches into sloping ground.
                        double z1 = ground(cn.X, cn.Y), z0 = z1;
                        foreach (var q in poly) z0 = Math.Min(z0, ground(q.X, q.Y));
                        added.Add(new LandCell { Outer = poly, Kind = 1, Z0 = z0 - 0.05,
                            Z1 = z1 + (back ? backH : barH), F = back ? 0 : 1, Piece = pieceAt(cn.X, cn.Y), Mat = 5 });
                        // In modes 2 and 3 the seat also clears the pattern cells beneath it. Mode
                        // 1 already cleared its source cells, and backs clear nothing.
                        if (!back && p.BenchMode != 1) clear.Add(poly);
                    }
                };
                // Seats are emitted before backs, so in the added list each backrest follows the
                // seats.
                foreach (var r in ribbons) emit(r, false);
                foreach (var b in backs) emit(b, true);
            }
            // Every cell present at the start (the pattern cells, since Cells runs this stage
            // first after PatternCells) that overlaps any clear outline is removed. Then the new
            // cells are appended.
            if (clear.Count > 0)
            {
                var kept = new List<LandCell>();
                foreach (var c in cells)
                {
                    bool hit = false;
                    foreach (var g in clear) if (LayoutEngine.PolysOverlap(c.Outer, g)) { hit = true; break; }
                    if (!hit) kept.Add(c);
                }
                cells.Clear(); cells.AddRange(kept);
            }
            cells.AddRange(added);
        }

        private static bool WhereOk(int where, LandPiece pc)
        {
            // With a null piece (outside all pieces), modes 0 and 1 pass and modes 2 and 3 fail.
            // Mode 1 also passes a piece with no zone.
            switch (where)
            {
                case 1: return pc == null || pc.Zone == null || pc.Zone.Profile == LandProfile.Flat;
                case 2: return pc != null && pc.Island;
                case 3: return pc != null && !pc.Island;
                default: return true;
            }
        }

        private static bool InFloor(List<List<Pt2>> floor, double x, double y)
        {
            // This is an even-odd ray crossing over all loops together. A point inside a loop that
            // lies inside another loop crosses twice and counts as outside, which is how floor
            // holes work.
            bool inside = false;
            foreach (var l in floor)
                for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                    if (((l[i].Y > y) != (l[j].Y > y))
                        && (x < (l[j].X - l[i].X) * (y - l[i].Y) / (l[j].Y - l[i].Y) + l[i].X))
                        inside = !inside;
            return inside;
        }

        private static List<Pt2> Ccw(List<Pt2> l)
        {
            // A clockwise list is copied before it is reversed, so the caller's list is never
            // changed. A counter-clockwise one is returned as the same instance.
            if (SketchModel.SignedArea(l) < 0) { l = new List<Pt2>(l); l.Reverse(); }
            return l;
        }

        private static PathD ToPathD(List<Pt2> l)
        {
            var p = new PathD(l.Count);
            foreach (var q in l) p.Add(new PointD(q.X, q.Y));
            return p;
        }

        // The pattern cells' values blended into a smooth field over the plan.
        private static Func<double, double, double> PatternField(LandscapeParameters p,
            List<LandCell> cells, double x0, double y0, double x1, double y1)
        {
            // Only cells with Mat 0 and at least three points feed the field, and under three such
            // cells there is no field.
            var src = new List<LandCell>();
            foreach (var c in cells)
                if (c.Mat == 0 && c.Outer != null && c.Outer.Count >= 3) src.Add(c);
            if (src.Count < 3) return null;
            Func<double, double, double> field;
            {
                // sig is 0.9 of the asked cell size (at least 0.3), and the bucket size is 3·sig;
                // for example, cells of 1 m give sig 0.9 and buckets of 2.7 m.
                double cs = Math.Max(0.3, p.CellSize), sig = cs * 0.9;
                double cellS = sig * 3;
                var hash = new Dictionary<long, List<double[]>>();
                // The bucket key puts i in the high 32 bits and j's bits in the low 32, so
                // negative indices keep distinct keys.
                Func<int, int, long> key = (i, j) => ((long)i << 32) ^ (uint)j;
                foreach (var c in src)
                {
                    var cn = SketchModel.Centroid(c.Outer);
                    int i = (int)Math.Floor(cn.X / cellS), j = (int)Math.Floor(cn.Y / cellS);
                    List<double[]> b;
                    if (!hash.TryGetValue(key(i, j), out b)) hash[key(i, j)] = b = new List<double[]>();
                    b.Add(new[] { cn.X, cn.Y, c.F });
                }
                // The field is the Gaussian-weighted mean of F over the centroids in the 3×3
                // buckets around the point. Every centroid within 3·sig is counted, and some
                // farther ones are too.
                field = (x, y) =>
                {
                    int ci = (int)Math.Floor(x / cellS), cj = (int)Math.Floor(y / cellS);
                    double sw = 0, svw = 0;
                    for (int n = ci - 1; n <= ci + 1; n++)
                        for (int m = cj - 1; m <= cj + 1; m++)
                        {
                            List<double[]> b;
                            if (!hash.TryGetValue(key(n, m), out b)) continue;
                            foreach (var q in b)
                            {
                                // The weight is exp(−d²/2σ²), so a centroid one sig away counts
                                // about 0.61 of one sitting on the point.
                                double w = Math.Exp(-((q[0] - x) * (q[0] - x) + (q[1] - y) * (q[1] - y)) / (2 * sig * sig));
                                sw += w; svw += w * q[2];
                            }
                        }
                    // Where no centroid is near, the field gives the neutral 0.5 rather than
                    // dividing by almost zero.
                    return sw > 1e-9 ? svw / sw : 0.5;
                };
            }
            return field;
        }

        private static List<List<Pt2>> Contours(Func<double, double, double> f,
            double x0, double y0, double x1, double y1, double g, double level)
        {
            // The grid has at least 2×2 samples and covers the box with a step of g, so the last
            // row or column may lie past x1 or y1.
            int nx = Math.Max(2, (int)Math.Ceiling((x1 - x0) / g) + 1);
            int ny = Math.Max(2, (int)Math.Ceiling((y1 - y0) / g) + 1);
            var v = new double[nx, ny];
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++) v[i, j] = f(x0 + i * g, y0 + j * g) - level;
            var segs = new List<Pt2[]>();
            // lerp finds where the field crosses the level along an edge; a = 0.2 and b = −0.6
            // give t = 0.25 from the first corner. Equal values meet in the middle.
            Func<int, int, int, int, Pt2> lerp = (ia, ja, ib, jb) =>
            {
                double a = v[ia, ja], b = v[ib, jb];
                double tf = Math.Abs(a - b) < 1e-12 ? 0.5 : a / (a - b);
                return new Pt2(x0 + (ia + (ib - ia) * tf) * g, y0 + (ja + (jb - ja) * tf) * g);
            };
            // Marching squares: each cell's four edges are tested in order bottom, right, top,
            // left. Two crossings make one segment; four (a saddle) are paired in edge order.
            for (int i = 0; i + 1 < nx; i++)
                for (int j = 0; j + 1 < ny; j++)
                {
                    var pts = new List<Pt2>();
                    if ((v[i, j] > 0) != (v[i + 1, j] > 0)) pts.Add(lerp(i, j, i + 1, j));
                    if ((v[i + 1, j] > 0) != (v[i + 1, j + 1] > 0)) pts.Add(lerp(i + 1, j, i + 1, j + 1));
                    if ((v[i + 1, j + 1] > 0) != (v[i, j + 1] > 0)) pts.Add(lerp(i + 1, j + 1, i, j + 1));
                    if ((v[i, j + 1] > 0) != (v[i, j] > 0)) pts.Add(lerp(i, j + 1, i, j));
                    // A cell with no crossings adds nothing. One lying wholly above or below the
                    // level never yields exactly one or three crossings, since a closed loop of
                    // edges changes sign an even number of times.
                    if (pts.Count == 2) segs.Add(new[] { pts[0], pts[1] });
                    else if (pts.Count == 4)
                    {
                        segs.Add(new[] { pts[0], pts[1] });
                        segs.Add(new[] { pts[2], pts[3] });
                    }
                }
            // Endpoints are keyed by their coordinates rounded to millimetres, so neighbouring
            // cells' shared edge points, computed the same way, land on the same key.
            Func<Pt2, long> h = q => ((long)Math.Round(q.X * 1000) * 1000003) ^ (long)Math.Round(q.Y * 1000);
            var at = new Dictionary<long, List<int>>();
            for (int s = 0; s < segs.Count; s++)
                foreach (var q in segs[s])
                {
                    List<int> b2;
                    if (!at.TryGetValue(h(q), out b2)) at[h(q)] = b2 = new List<int>();
                    b2.Add(s);
                }
            var used = new bool[segs.Count];
            var lines = new List<List<Pt2>>();
            // Each unused segment starts a line that is grown at its tail, then at its head, by
            // taking any unused segment that shares the end key.
            for (int start = 0; start < segs.Count; start++)
            {
                if (used[start]) continue;
                used[start] = true;
                var line = new LinkedList<Pt2>(segs[start]);
                for (int dir = 0; dir < 2; dir++)
                {
                    while (true)
                    {
                        var end = dir == 0 ? line.Last.Value : line.First.Value;
                        int next = -1;
                        List<int> c;
                        // Only the first unused segment at the joint is taken, so a joint where
                        // three or more segments meet continues one branch and leaves the others
                        // to start lines of their own.
                        if (at.TryGetValue(h(end), out c)) foreach (var s in c) if (!used[s]) { next = s; break; }
                        if (next < 0) break;
                        used[next] = true;
                        // The segment is added by its far end, the one whose key differs from the
                        // current end.
                        var other = h(segs[next][0]) == h(end) ? segs[next][1] : segs[next][0];
                        if (dir == 0) line.AddLast(other); else line.AddFirst(other);
                    }
                }
                // A line of a single segment (two points) is dropped, so every returned contour
                // has at least three points.
                if (line.Count >= 3) lines.Add(new List<Pt2>(line));
            }
            return lines;
        }

        private static List<Pt2> Chaikin(List<Pt2> l)
        {
            // Lists under three points come back unchanged, as the same instance.
            if (l.Count < 3) return l;
            var o = new List<Pt2> { l[0] };
            // Chaikin corner cutting keeps both ends and replaces each segment with its 1/4 and
            // 3/4 points, so n points become 2n and corners round off.
            for (int i = 0; i + 1 < l.Count; i++)
            {
                var a = l[i]; var b = l[i + 1];
                o.Add(new Pt2(a.X * 0.75 + b.X * 0.25, a.Y * 0.75 + b.Y * 0.25));
                o.Add(new Pt2(a.X * 0.25 + b.X * 0.75, a.Y * 0.25 + b.Y * 0.75));
            }
            o.Add(l[l.Count - 1]);
            return o;
        }

        private static double Length(List<Pt2> l)
        {
            double s = 0;
            for (int i = 0; i + 1 < l.Count; i++) s += SketchModel.Dist(l[i], l[i + 1]);
            return s;
        }

        private static IEnumerable<List<Pt2>> Split(List<Pt2> l, double len, double gap)
        {
            // The walk alternates pieces len long with skipped gaps gap long. A piece is yielded
            // when its length is reached; for example, a 10 m line with len 3 and gap 1 yields
            // 0–3, 4–7 and 8–10.
            var cur = new List<Pt2> { l[0] };
            // seg is the length covered in the current piece or gap, and nextD is the length it
            // must reach before switching.
            double seg = 0; bool gapNow = false; double nextD = len;
            for (int i = 0; i + 1 < l.Count; i++)
            {
                var a = l[i]; var b = l[i + 1];
                double d = SketchModel.Dist(a, b), t0 = 0;
                while (d - t0 > 1e-9)
                {
                    double t = Math.Min(d - t0, nextD - seg);
                    double t1 = t0 + t;
                    var q = new Pt2(a.X + (b.X - a.X) * t1 / d, a.Y + (b.Y - a.Y) * t1 / d);
                    seg += t; t0 = t1;
                    if (!gapNow) cur.Add(q);
                    // When a piece ends it is yielded and a gap begins. When a gap ends, a new
                    // piece starts at exactly the point where the gap stopped.
                    if (seg >= nextD - 1e-9)
                    {
                        if (!gapNow) { yield return cur; cur = null; }
                        gapNow = !gapNow; seg = 0; nextD = gapNow ? gap : len;
                        if (!gapNow) cur = new List<Pt2> { q };
                    }
                }
            }
            // The tail is yielded only if it lies in a piece and has at least two points. It may
            // be shorter than len, so callers filter short pieces.
            if (!gapNow && cur != null && cur.Count >= 2) yield return cur;
        }

        private static List<Pt2> Sausage(List<Pt2> l, double w)
        {
            // Null or single-point input gives null, which the callers skip.
            if (l == null || l.Count < 2) return null;
            // The line is buffered by w with round joins and round ends, making a ribbon 2w wide
            // with half-disc caps.
            var infl = Clipper.InflatePaths(new PathsD { ToPathD(l) }, w, JoinType.Round, EndType.Round);
            // Only the largest-area ring is kept, so any inner loop the buffer makes where the
            // line crosses itself is dropped.
            List<Pt2> best = null; double bestA = 0;
            foreach (var path in infl)
            {
                var poly = new List<Pt2>();
                foreach (var q in path) poly.Add(new Pt2(q.x, q.y));
                double ar = Math.Abs(SketchModel.SignedArea(poly));
                if (ar > bestA) { bestA = ar; best = poly; }
            }
            return best;
        }

        private static List<Pt2> Shift(List<Pt2> l, double d)
        {
            // Each point moves d along the left normal of its local direction, which is taken from
            // its two neighbours, or one-sidedly at the ends. A positive d on a counter-clockwise
            // loop moves the point inward.
            var o = new List<Pt2>(l.Count);
            for (int i = 0; i < l.Count; i++)
            {
                // The neighbour indices are clamped at the ends, so the first and last points use
                // only their single neighbour.
                var p = l[Math.Max(0, i - 1)]; var q = l[Math.Min(l.Count - 1, i + 1)];
                double tx = q.X - p.X, ty = q.Y - p.Y, len = Math.Sqrt(tx * tx + ty * ty);
                if (len < 1e-9) { o.Add(l[i]); continue; }
                // The left normal of the direction (tx, ty) is (−ty, tx); a direction of +x moves
                // the point by +d in y.
                o.Add(new Pt2(l[i].X - ty / len * d, l[i].Y + tx / len * d));
            }
            return o;
        }

        private static List<Pt2> Soften(List<Pt2> o, double round)
        {
            // w = 2·area/perimeter measures how thick the cell is; a 1 m square gives 0.5.
            double area = Math.Abs(SketchModel.SignedArea(o)), per = 0;
            for (int i = 0; i < o.Count; i++) per += SketchModel.Dist(o[i], o[(i + 1) % o.Count]);
            // A degenerate ring with no perimeter gets w 0 and is dropped by the next test.
            double w = per > 1e-9 ? 2 * area / per : 0;
            if (w < 0.12) return null;
            // The corner radius r is round·0.8·w, at least 2 cm; for that 1 m square with round 1,
            // r is 0.4.
            double r = Math.Max(0.02, round * w * 0.8);
            var first = new PathsD { ToPathD(o) };
            // Shrinking by 0.04 + r and growing back by r leaves the shape inset 4 cm with corners
            // rounded to r. The 1 m square becomes a 0.92 m rounded square.
            var m1 = Clipper.InflatePaths(Clipper.InflatePaths(first, -(0.04 + r), JoinType.Round, EndType.Polygon), r, JoinType.Round, EndType.Polygon);
            List<Pt2> best = null; double bestA = 0;
            foreach (var path in m1)
            {
                var poly = new List<Pt2>();
                foreach (var q in path) poly.Add(new Pt2(q.x, q.y));
                double ar = Math.Abs(SketchModel.SignedArea(poly));
                if (ar > bestA) { bestA = ar; best = poly; }
            }
            // Of the pieces the shrink leaves, only the largest is kept. It is dropped when its
            // area is 0.08 m² or less, and otherwise returned counter-clockwise.
            if (best == null || bestA <= 0.08) return null;
            return Ccw(best);
        }
        //  FURNITURE ON THE PATTERN - seats and lamps: every bar and every plan is a
        // closed ring extruded to its own heights.
        private static void AddFurniture(LandscapeParameters p, List<LandPiece> pieces, List<LandCell> cells)
        {
            // Raised seats need a RiseMode and lamps a LampType. The method does nothing without
            // either, or with no pieces, or when the floor has no loops.
            bool rises = p.RiseMode > 0, lamps = p.LampType > 0;
            if (!rises && !lamps || pieces == null || pieces.Count == 0) return;
            var floor = FloorLoops(p);
            if (floor.Count == 0) return;
            // The seat and lamp bases read the ground through GroundAt, so untouched pieces and
            // points outside all pieces read as height 0.
            double sm = p.Smooth;
            Func<double, double, double> gAt = (x, y) => GroundAt(pieces, sm, x, y);
            Func<double, double, int> pieceAt = (x, y) =>
            {
                for (int q = 0; q < pieces.Count; q++)
                    if (HeightField.SignedDistance(pieces[q].Loops, x, y) > 0) return q;
                return -1;
            };
            // With paving on, its thickness is added to every seat top and lamp base so they stand
            // on the paving.
            double pave = p.Pave > 0 ? Math.Max(0.01, p.PaveThickness) : 0;
            var paths = new List<List<Pt2>>();
            var backs = new List<List<Pt2>>();
            // Both ground lines and guide lines serve as paths for seats and lamps, sampled at
            // 0.25 m. A closed shape repeats its first point so the walk goes all the way round.
            foreach (var shp in p.Shapes)
                if (shp.Use == 0 || shp.Use == 1)
                {
                    var order = SketchModel.Outline(shp, 0.25);
                    if (order.Count >= 2) { if (shp.Closed) order.Add(order[0]); paths.Add(order); }
                }
            // Floor loops are made counter-clockwise and closed. A positive Shift then moves them
            // into the floor.
            var floorLoops = new List<List<Pt2>>();
            foreach (var l in floor)
            {
                var lp = new List<Pt2>(l);
                if (SketchModel.SignedArea(lp) < 0) lp.Reverse();
                lp.Add(lp[0]);
                floorLoops.Add(lp);
            }
            // planters, seat rings, benches, pattern cells and voids already placed count as obstacles
            var keep = new List<List<Pt2>>();
            // Obstacles include planters, soil, benches, pattern cells and voids. Paving (Mat 6–8)
            // is left out, so seats and lamps may stand on it.
            foreach (var c in cells)
                if (c.Mat == 3 || c.Mat == 4 || c.Mat == 5 || c.Mat == 0 || c.Kind == 2) keep.Add(c.Outer);
            // An outline fits when it overlaps no obstacle and all of its vertices lie inside the
            // floor by the even-odd test.
            Func<List<Pt2>, bool> fits = o =>
            {
                foreach (var k in keep) if (LayoutEngine.PolysOverlap(o, k)) return false;
                foreach (var q in o) if (!InFloor(floor, q.X, q.Y)) return false;
                return true;
            };
            var added = new List<LandCell>();
            // ------- the raised seats -------
            if (rises)
            {
                // The seat base paths are the drawn lines for modes 1 and 3, and for modes 2 and 3
                // also each floor loop moved inward by RiseEdge (at least 0.3 m).
                var basePaths = new List<List<Pt2>>();
                if (p.RiseMode == 1 || p.RiseMode == 3) basePaths.AddRange(paths);
                if (p.RiseMode == 2 || p.RiseMode == 3)
                    foreach (var l in floorLoops) basePaths.Add(Shift(l, Math.Max(0.3, p.RiseEdge)));
                // Length is at least 1 m, height 0.2..1.2, width 0.25..2.5, the end ramp 0.1 m to
                // half the length, and the gap at least 0.2 m.
                double len = Math.Max(1, p.RiseLength), height = Math.Max(0.2, Math.Min(1.2, p.RiseHeight));
                double width = Math.Max(0.25, Math.Min(2.5, p.RiseWidth));
                double ramp = Math.Max(0.1, Math.Min(len / 2, p.RiseRamp));
                double gap = Math.Max(0.2, p.RiseGap), off = p.RiseOffset;
                int count = 0;
                int shape = Math.Max(0, Math.Min(RiseShapeNames.Length - 1, p.RiseShape));
                var seatBases = new List<List<Pt2>>();
                foreach (var path in basePaths)
                {
                    // Shape 4 sets two base paths on either side of the line, apart by twice
                    // |offset|, or twice the width when the offset is under 1 mm. The second is
                    // reversed, so it runs back the other way.
                    if (shape == 4)
                    {
                        seatBases.Add(Shift(path, Math.Abs(off) > 1e-3 ? Math.Abs(off) : width));
                        seatBases.Add(Reverse(Shift(path, -(Math.Abs(off) > 1e-3 ? Math.Abs(off) : width))));
                    }
                    else seatBases.Add(Math.Abs(off) > 1e-3 ? Shift(path, off) : path);
                }
                // The backrest for shape 2 rises at least 10 cm over the seat height and at most 2
                // m.
                double back = Math.Max(height + 0.1, Math.Min(2, p.RiseBack));
                foreach (var path in seatBases)
                {
                    double total = Length(path);
                    // Seats start gap/2 along the path and repeat every len + gap while a whole
                    // seat still fits. A 10 m path with len 3 and gap 1 takes seats at 0.5–3.5 and
                    // 4.5–7.5.
                    double s = gap / 2;
                    while (s + len <= total + 1e-6)
                    {
                        if (count >= MaxBenches) break;
                        var bars = new List<LandCell>();
                        bool ok = true;
                        // A seat is cut into at least four slices along the path, each about 12
                        // cm; a 3 m seat gets 25 slices, so it follows curves.
                        int steps = Math.Max(4, (int)Math.Ceiling(len / 0.12));
                        for (int st = 0; st < steps && ok; st++)
                        {
                            double a = s + len * st / steps, b = s + len * (st + 1) / steps, mid = (a + b) / 2;
                            var pa = At(path, a); var pb = At(path, b);
                            var dir = Dir(path, mid);
                            var side = new Pt2(-dir.Y, dir.X);
                            double u = mid - s;
                            // tn rises from 0 at either end to 1 once a ramp length in, and the
                            // smoothstep eases the seat height up from the ground at both ends.
                            double tn = Math.Min(1, Math.Min(u, len - u) / ramp);
                            double sm2 = tn * tn * (3 - 2 * tn);
                            double sec = height * sm2;
                            // The wave shape scales the height between 0.56 and 1.0 of itself,
                            // with a period of len/3 but at least 1.5 m.
                            if (shape == 1) sec *= 0.78 + 0.22 * Math.Sin(2 * Math.PI * u / Math.Max(1.5, len / 3));
                            var pm = new Pt2((pa.X + pb.X) / 2, (pa.Y + pb.Y) / 2);
                            double gz = gAt(pm.X, pm.Y);
                            int piece = pieceAt(pm.X, pm.Y);
                            var sections = new List<double[]>();
                            // Sections are strips across the width, given as from/to offsets along
                            // the left normal plus a top height. Shape 2 adds a 12 cm back strip
                            // on the left side, shape 3 has four strips at 0.55, 0.85, 1.15 and
                            // 1.45 of the height, shape 5 has two halves at 0.55 and 1.0, and the
                            // rest have one full strip.
                            switch (shape)
                            {
                                case 2: sections.Add(new[] { -width / 2, width / 2 - 0.12, sec }); sections.Add(new[] { width / 2 - 0.12, width / 2, Math.Max(sec, back * sm2) }); break;
                                case 3: for (int si = 0; si < 4; si++) sections.Add(new[] { -width / 2 + width * si / 4, -width / 2 + width * (si + 1) / 4, sec * (0.55 + 0.3 * si) }); break;
                                case 5: sections.Add(new[] { -width / 2, 0, sec * 0.55 }); sections.Add(new[] { 0, width / 2, sec }); break;
                                default: sections.Add(new[] { -width / 2, width / 2, sec }); break;
                            }
                            foreach (var se in sections)
                            {
                                var loop = new List<Pt2>
                                {
                                    new Pt2(pa.X + side.X * se[0], pa.Y + side.Y * se[0]),
                                    new Pt2(pb.X + side.X * se[0], pb.Y + side.Y * se[0]),
                                    new Pt2(pb.X + side.X * se[1], pb.Y + side.Y * se[1]),
                                    new Pt2(pa.X + side.X * se[1], pa.Y + side.Y * se[1])
                                };
                                loop = Ccw(loop);
                                // One strip that does not fit rejects the whole seat, so no
                                // partial seats are placed; the walk then moves on by len + gap.
                                if (!fits(loop)) { ok = false; break; }
                                // Each strip runs from 3 cm below the ground at its slice midpoint
                                // to at least 2 cm above the paving. F holds the ramp factor.
                                bars.Add(new LandCell { Outer = loop, Kind = 1, Z0 = gz - 0.03,
                                    Z1 = gz + pave + Math.Max(0.02, se[2]), F = tn, Piece = piece, Mat = 11 });
                            }
                        }
                        // Accepted strips become obstacles, so later seats and lamps keep clear of
                        // them.
                        if (ok && bars.Count > 0)
                        {
                            added.AddRange(bars);
                            count++;
                            foreach (var b in bars) keep.Add(b.Outer);
                        }
                        s += len + gap;
                    }
                }
            }
            // ------- the lamps -------
            if (lamps)
            {
                // pts and dirs are parallel lists: each lamp spot and the direction along its
                // path, which orients the arms.
                var pts = new List<Pt2>(); var dirs = new List<Pt2>();
                double sp = Math.Max(1.5, p.LampSpacing); double off2 = p.LampOffset;
                // The grid starts half a spacing inside the box's lower corner and uses +x as each
                // post's direction. Points outside the floor are left for the fit test to reject.
                if (p.LampWhere == 2)
                {
                    // a regular grid of posts over the floor, at the lamp spacing
                    double gx0 = double.MaxValue, gy0 = double.MaxValue, gx1 = double.MinValue, gy1 = double.MinValue;
                    foreach (var l in floor) foreach (var q in l)
                        { gx0 = Math.Min(gx0, q.X); gx1 = Math.Max(gx1, q.X); gy0 = Math.Min(gy0, q.Y); gy1 = Math.Max(gy1, q.Y); }
                    for (double ux = gx0 + sp / 2; ux < gx1; ux += sp)
                        for (double uy = gy0 + sp / 2; uy < gy1; uy += sp)
                        { pts.Add(new Pt2(ux, uy)); dirs.Add(new Pt2(1, 0)); }
                }
                else
                {
                    // For LampWhere 0 the drawn paths are used, moved sideways by LampOffset when
                    // it is over 1 mm.
                    var basePaths = p.LampWhere == 0 ? paths : new List<List<Pt2>>();
                    // For LampWhere 1 the floor loops are moved inward by |LampOffset|, or by 0.6
                    // m when the offset is under 1 mm, and by at least 0.3 m.
                    if (p.LampWhere == 1) foreach (var l in floorLoops) basePaths.Add(Shift(l, Math.Max(0.3, Math.Abs(off2) > 1e-3 ? Math.Abs(off2) : 0.6)));
                    foreach (var path in basePaths)
                    {
                        var pth = p.LampWhere == 0 && Math.Abs(off2) > 1e-3 ? Shift(path, off2) : path;
                        double total = Length(pth);
                        // starting half a spacing in
                        for (double s = sp / 2; s <= total; s += sp)
                        {
                            // At most 600 spots are gathered; once reached, every later path adds
                            // none.
                            if (pts.Count >= 600) break;
                            pts.Add(At(pth, s)); dirs.Add(Dir(pth, s));
                        }
                    }
                }
                double H = Math.Max(0.4, p.LampHeight); int type = p.LampType;
                // At most 600 lamps stand; spots that do not fit use none of them.
                for (int n = 0, placed = 0; n < pts.Count && placed < 600; n++)
                {
                    var c = pts[n]; var dir = dirs[n];
                    double gz = gAt(c.X, c.Y) + pave;
                    // Uplights are 6 cm tall and bollards (types 2 and 10) at most 1.1 m. Every
                    // other lamp takes the asked height, which is at least 0.4 m.
                    double H2 = (type == 9 ? 0.06 : (type == 2 || type == 10 ? Math.Min(H, 1.1) : H));
                    var lamp = Lamp(type, c, dir, gz, H2, pieceAt(c.X, c.Y));
                    // Only a 0.4 m square round the post is tested for fit and kept as an
                    // obstacle, so arms and heads may reach past it.
                    var hole = Square(c, 0.4);
                    if (!fits(hole)) continue;
                    added.AddRange(lamp);
                    // The post's square becomes an obstacle, so no two posts' squares overlap.
                    keep.Add(hole); placed++;
                }
            }
            cells.AddRange(added);
        }

        /// <summary>
        /// This gives an axis-aligned square of side s centred on c, listed counter-clockwise.
        /// </summary>
        private static List<Pt2> Square(Pt2 c, double s)
        {
            double h = s / 2;
            return new List<Pt2> { new Pt2(c.X - h, c.Y - h), new Pt2(c.X + h, c.Y - h), new Pt2(c.X + h, c.Y + h), new Pt2(c.X - h, c.Y + h) };
        }
        /// <summary>
        /// This gives a regular n-gon of radius r round c, counter-clockwise from angle 0.
        /// </summary>
        private static List<Pt2> Disc(Pt2 c, double r, int n)
        {
            var o = new List<Pt2>();
            for (int i = 0; i < n; i++) { double a = 2 * Math.PI * i / n; o.Add(new Pt2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a))); }
            return o;
        }

        /// <summary>One lamp at its spot: each part is a closed ring laid over [Z0..Z1].</summary>
        private static List<LandCell> Lamp(int type, Pt2 c, Pt2 d, double z, double H, int piece)
        {
            var o = new List<LandCell>();
            // ring adds one solid part (Kind 1) of outline pl spanning z + a0 to z + a1. Most
            // parts start 5 cm under the base so they sink into the paving or ground.
            Action<List<Pt2>, double, double, int> ring = (pl, a0, a1, mat) =>
                o.Add(new LandCell { Outer = Ccw(pl), Kind = 1, Z0 = z + a0, Z1 = z + a1, F = 1, Piece = piece, Mat = mat });
            switch (type)
            {
                // Type 1 has a 7 cm pole, with a Mat 10 disc 8 cm thick under a slightly wider Mat
                // 9 cap at the top.
                case 1:  // slim pole
                    ring(Disc(c, 0.07, 12), -0.05, H - 0.12, 9);
                    ring(Disc(c, 0.22, 16), H - 0.12, H - 0.04, 10);
                    ring(Disc(c, 0.24, 16), H - 0.04, H, 9); break;
                // A bollard is a post whose band from 78 % to 94 % of its height is Mat 10, under
                // a slightly wider cap.
                case 2:  // bollards
                    ring(Disc(c, 0.11, 14), -0.05, H * 0.78, 9);
                    ring(Disc(c, 0.11, 14), H * 0.78, H * 0.94, 10);
                    ring(Disc(c, 0.12, 14), H * 0.94, H, 9); break;
                // Type 3 has a pole to 70 % of the height, then an arm bending sideways across the
                // path direction along a quarter arc of radius R = min(2.2, 0.35·H), with the head
                // at the arc's end. At H 4, R is 1.4 and the head top is 2.8 + 1.26 = 4.06 m.
                case 3:  // arc lamp
                    {
                        var px = new Pt2(-d.Y, d.X);
                        ring(Disc(c, 0.08, 12), -0.05, H * 0.7, 9);
                        double R = Math.Min(2.2, H * 0.35);
                        for (int i = 0; i < 8; i++)
                        {
                            double a0 = i / 8.0, a1 = (i + 1) / 8.0;
                            double t0 = a0 * Math.PI / 2, t1 = a1 * Math.PI / 2;
                            // Each of the eight arm pieces is a small disc at the slice's
                            // midpoint, R·(1 − cos t) out. Its height band overlaps the next piece
                            // so the arm stays continuous.
                            var m = new Pt2(c.X + px.X * R * (1 - Math.Cos((t0 + t1) / 2)), c.Y + px.Y * R * (1 - Math.Cos((t0 + t1) / 2)));
                            double z0 = H * 0.7 + R * Math.Sin(t0) * 0.9;
                            double z1 = H * 0.7 + R * Math.Sin(t1) * 0.9;
                            ring(Disc(m, 0.065, 10), z0 - 0.03, Math.Max(z0 + 0.05, z1 + 0.03), 9);
                        }
                        var head = new Pt2(c.X + px.X * R, c.Y + px.Y * R);
                        double zh = H * 0.7 + R * 0.9;
                        ring(Disc(head, 0.2, 16), zh - 0.25, zh - 0.15, 10);
                        ring(Disc(head, 0.22, 16), zh - 0.15, zh, 9);
                        break;
                    }
                // Type 4 has a pole with two flat arms, one to each side across the path
                // direction, reaching min(1.4, 0.18·H), each with a Mat 10 disc hanging just under
                // the arm.
                case 4:  // twin arm
                    {
                        var px = new Pt2(-d.Y, d.X);
                        ring(Disc(c, 0.09, 12), -0.05, H, 9);
                        for (int sgn = -1; sgn <= 1; sgn += 2)
                        {
                            // Each arm is a bar 8 cm wide (±0.04 along the path direction) from
                            // the pole to the head, 8 cm deep just under the top.
                            double reach = Math.Min(1.4, H * 0.18);
                            var head = new Pt2(c.X + sgn * px.X * reach, c.Y + sgn * px.Y * reach);
                            ring(new List<Pt2> {
                                new Pt2(c.X - d.X * 0.04, c.Y - d.Y * 0.04),
                                new Pt2(c.X + d.X * 0.04, c.Y + d.Y * 0.04),
                                new Pt2(head.X + d.X * 0.04, head.Y + d.Y * 0.04),
                                new Pt2(head.X - d.X * 0.04, head.Y - d.Y * 0.04) }, H - 0.12, H - 0.04, 9);
                            ring(Disc(head, 0.18, 14), H - 0.2, H - 0.12, 10);
                        }
                        break;
                    }
                // Type 5 is a square column: a 0.22 m base to 0.3 m, a narrower Mat 10 shaft to 10
                // cm under the top, and a wider cap.
                case 5:  // column lamp
                    ring(Square(c, 0.22), -0.05, 0.3, 9);
                    ring(Square(c, 0.18), 0.3, H - 0.1, 10);
                    ring(Square(c, 0.24), H - 0.1, H, 9); break;
                // Type 7 has a slim post and a 1.1 m wide Mat 10 disc, 6 cm thick, on top.
                case 7:  // light post in a disc
                    ring(Disc(c, 0.07, 12), -0.05, H - 0.06, 9);
                    ring(Disc(c, 0.55, 28), H - 0.06, H, 10); break;
                // Type 8 has a 0.14 m mast with four diagonal arms 0.75 m long, each ending in a
                // 0.36 m Mat 10 square hung just under its arm.
                case 8:  // tall mast
                    ring(Disc(c, 0.14, 14), -0.05, H, 9);
                    for (int i = 0; i < 4; i++)
                    {
                        double a = Math.PI / 4 + i * Math.PI / 2;
                        var hd = new Pt2(c.X + 0.75 * Math.Cos(a), c.Y + 0.75 * Math.Sin(a));
                        var tn = new Pt2(Math.Cos(a), Math.Sin(a));
                        var sd = new Pt2(-tn.Y * 0.05, tn.X * 0.05);
                        ring(new List<Pt2> {
                            new Pt2(c.X - sd.X, c.Y - sd.Y), new Pt2(hd.X - sd.X, hd.Y - sd.Y),
                            new Pt2(hd.X + sd.X, hd.Y + sd.Y), new Pt2(c.X + sd.X, c.Y + sd.Y) }, H - 0.25, H - 0.15, 9);
                        ring(Square(hd, 0.36), H - 0.32, H - 0.22, 10);
                    }
                    break;
                // Type 9 is a Mat 9 ring between radii 0.12 and 0.16 round a Mat 10 disc. Both
                // stand only a few centimetres round the base level.
                case 9:  // ground up-light: a glowing ring flush with the paving
                    o.Add(new LandCell { Outer = Ccw(Disc(c, 0.16, 16)), Inner = Ccw(Disc(c, 0.12, 16)), Kind = 0,
                        Z0 = z - 0.02, Z1 = z + 0.03, F = 1, Piece = piece, Mat = 9 });
                    ring(Disc(c, 0.12, 16), -0.02, 0.025, 10);
                    break;
                // Type 10 is a 0.3 m square post whose top 18 % is Mat 10.
                case 10: // cube bollards
                    ring(Square(c, 0.3), -0.05, H * 0.82, 9);
                    ring(Square(c, 0.3), H * 0.82, H, 10); break;
                // Type 11 has a thin stem to 62 % of H, bending over a quarter arc of radius
                // min(0.9, 0.22·H). The lantern hangs below the end: a 0.3 m Mat 10 box from 0.5
                // to 0.12 m under the arm, with a wider base plate.
                case 11: // a curved stem, like a garden lamp with a bent arm
                    {
                        var px = new Pt2(-d.Y, d.X);
                        ring(Disc(c, 0.06, 10), -0.05, H * 0.62, 9);
                        // The six arm pieces cover the quarter arc in steps of π/12.
                        double R = Math.Min(0.9, H * 0.22);
                        for (int i = 0; i < 6; i++)
                        {
                            double a0 = i * Math.PI / 12, a1 = (i + 1) * Math.PI / 12;
                            var m = new Pt2(c.X + px.X * R * (1 - Math.Cos((a0 + a1) / 2)), c.Y + px.Y * R * (1 - Math.Cos((a0 + a1) / 2)));
                            double zz0 = H * 0.62 + R * Math.Sin(a0), zz1 = H * 0.62 + R * Math.Sin(a1);
                            ring(Disc(m, 0.05, 8), zz0 - 0.02, Math.Max(zz0 + 0.04, zz1 + 0.02), 9);
                        }
                        // The head lies a full R out across the path direction, since 1 − cos(π/2)
                        // = 1.
                        var head = new Pt2(c.X + px.X * R * (1 - Math.Cos(Math.PI / 2)), c.Y + px.Y * R * (1 - Math.Cos(Math.PI / 2)));
                        double zh = H * 0.62 + R;
                        ring(Square(head, 0.08), zh - 0.12, zh, 9);
                        ring(Square(head, 0.3), zh - 0.5, zh - 0.12, 10);
                        ring(Square(head, 0.38), zh - 0.56, zh - 0.5, 9);
                        break;
                    }
                // Type 12 has a post ending 0.5 m under the top, carrying a Mat 10 ring between
                // radii 0.5 and 0.6, 8 cm deep, with a hub at its centre.
                case 12: // disc on a post
                    ring(Disc(c, 0.07, 12), -0.05, H - 0.5, 9);
                    o.Add(new LandCell { Outer = Ccw(Disc(c, 0.6, 32)), Inner = Ccw(Disc(c, 0.5, 32)), Kind = 0,
                        Z0 = z + H - 0.5, Z1 = z + H - 0.42, F = 1, Piece = piece, Mat = 10 });
                    ring(Disc(c, 0.07, 12), H - 0.5, H - 0.42, 9); break;
                // Types 6 and every number without a case of its own get the garden lantern: a
                // thin post, then a square Mat 10 box from 75 % to 94 % of the height, then a
                // wider cap.
                default: // garden lantern
                    ring(Disc(c, 0.06, 10), -0.05, H * 0.75, 9);
                    ring(Square(c, 0.26), H * 0.75, H * 0.94, 10);
                    ring(Square(c, 0.34), H * 0.94, H, 9); break;
            }
            return o;
        }

        private static List<Pt2> Reverse(List<Pt2> l) { var o = new List<Pt2>(l); o.Reverse(); return o; }
        /// <summary>
        /// Returns the point at arc length s along the polyline. s ≤ 0 gives the first point, and s
        /// past the end stays at the last point. A single-point list returns that point.
        /// </summary>
        private static Pt2 At(List<Pt2> l, double s)
        {
            for (int i = 0; i + 1 < l.Count; i++)
            {
                double d = SketchModel.Dist(l[i], l[i + 1]);
                // The last segment is always taken when it is reached, and t is clamped to 0..1,
                // so s past the end does not extrapolate.
                if (s <= d || i + 2 == l.Count)
                {
                    double t = d > 1e-9 ? Math.Max(0, Math.Min(1, s / d)) : 0;
                    return new Pt2(l[i].X + (l[i + 1].X - l[i].X) * t, l[i].Y + (l[i + 1].Y - l[i].Y) * t);
                }
                s -= d;
            }
            return l[l.Count - 1];
        }
        /// <summary>
        /// The direction is the unit chord from 0.3 m before s (not before the start) to 0.3 m
        /// after, which smooths corners. It falls back to +x where the two points meet.
        /// </summary>
        private static Pt2 Dir(List<Pt2> l, double s)
        {
            var a = At(l, Math.Max(0, s - 0.3)); var b = At(l, s + 0.3);
            double tx = b.X - a.X, ty = b.Y - a.Y, len = Math.Sqrt(tx * tx + ty * ty);
            return len > 1e-9 ? new Pt2(tx / len, ty / len) : new Pt2(1, 0);
        }

        // ------------------------------------------------------------- FLOOR
        /// <summary>All the floor loops from the parameters (pairs of coordinates).</summary>
        public static List<List<Pt2>> FloorLoops(LandscapeParameters p)
        {
            // Each floor entry is a flat array of x, y pairs. A trailing odd value is ignored, and
            // loops with fewer than three points are dropped.
            var loops = new List<List<Pt2>>();
            foreach (var f in p.Floor)
            {
                var l = new List<Pt2>();
                // Stepping by two keeps x at even indices and y at odd ones.
                for (int i = 0; i + 1 < f.Length; i += 2) l.Add(new Pt2(f[i], f[i + 1]));
                if (l.Count >= 3) loops.Add(l);
            }
            return loops;
        }

        private static PathD Path(List<Pt2> l)
        {
            var p = new PathD(l.Count);
            foreach (var q in l) p.Add(new PointD(q.X, q.Y));
            return p;
        }

        private static List<Pt2> Pts(PathD p)
        {
            var o = new List<Pt2>(p.Count);
            foreach (var q in p) o.Add(new Pt2(q.x, q.y));
            return o;
        }

        /// <summary>The floor cut into one piece per flat patch, each with the ground under it.
        /// Islands (closed ground shapes) are cut as their own pieces on top of whatever they
        /// sit on, and the piece under keeps its own ground (its zone) around them.</summary>
        public static List<LandPiece> Pieces(LandscapeParameters p)
        {
            // With no floor loops there are no pieces, and neither zones nor sculpts are touched.
            var res = new List<LandPiece>();
            var floor = FloorLoops(p);
            if (floor.Count == 0) return res;

            // Floor loops are united with even-odd, so a loop inside another becomes a hole in the
            // floor.
            var raw = new PathsD();
            foreach (var l in floor) raw.Add(Path(l));
            raw = Clipper.Union(raw, FillRule.EvenOdd);

            // Open ground lines cut the floor along a band of the gap's width; closed ground
            // shapes are cut out of it and come back as islands below.
            var barrier = new PathsD();
            var lines = new PathsD();
            // Only ground shapes (Use 0) cut the floor. Each is sampled at 0.3 m; a closed one
            // with three or more points is cut out whole, and any other becomes a cut line.
            foreach (var shp in p.Shapes)
                if (IsGround(shp))
                {
                    var tr = SketchModel.Outline(shp, 0.3);
                    if (tr.Count < 2) continue;
                    if (shp.Closed && tr.Count >= 3) barrier.Add(Path(tr));
                    else lines.Add(Path(tr));
                }
            var band = new PathsD();
            if (lines.Count > 0)
                band = Clipper.InflatePaths(lines, Math.Max(0.01, p.Gap / 2), JoinType.Round, EndType.Butt);
            var barrierUnion = barrier.Count > 0 ? Clipper.Union(barrier, FillRule.NonZero) : new PathsD();
            // The pieces between the lines are the floor minus the bands and minus every closed
            // ground shape.
            var flat = Clipper.Difference(raw, Clipper.Union(band, barrierUnion, FillRule.NonZero), FillRule.NonZero);

            // the pieces in a steady order, so each keeps its zone
            var groups = Group(flat);
            // The sort key is the centroid's x rounded to 2 m columns, then y. Small edits that
            // keep a piece in its column keep its index, and with it its zone; centroids at x 3.1
            // and 4.9 share column 2.
            groups.Sort((a, b) =>
            {
                var ca = SketchModel.Centroid(a[0]); var cb = SketchModel.Centroid(b[0]);
                int c = Math.Round(ca.X / 2.0).CompareTo(Math.Round(cb.X / 2.0));
                return c != 0 ? c : ca.Y.CompareTo(cb.Y);
            });
            for (int i = 0; i < groups.Count; i++)
            {
                // Zones are matched to pieces by index, and p.Zones is grown with flat zones at
                // height 0 and a default grass material until every piece has one. This changes
                // the parameters passed in.
                while (p.Zones.Count <= i)
                    p.Zones.Add(new LandZone { Profile = LandProfile.Flat, Peak = 0, Edge = 0, Material = "Pelvatra - Grass" });
                res.Add(new LandPiece { Loops = groups[i], Zone = p.Zones[i], Index = i });
            }
            // k counts every closed ground shape, even ones skipped for too few points, so an
            // island's Index stays tied to the shape's place in the list.
            int k = 0;
            foreach (var s in p.Shapes)
                if (s.Closed && IsGround(s))
                {
                    var line = SketchModel.Outline(s, 0.3);
                    if (line.Count < 3) { k++; continue; }
                    var sub = new PathsD { Path(line) };
                    // An island is its shape clipped to the floor; a shape split by the floor edge
                    // gives several pieces sharing one zone and Index.
                    var part = Clipper.Intersect(sub, raw, FillRule.NonZero);
                    foreach (var grp in Group(part))
                        res.Add(new LandPiece { Loops = grp,
                            Zone = new LandZone { Profile = (LandProfile)Math.Max(0, Math.Min(8, s.Profile)),
                                Peak = s.Peak, Edge = s.Base, Material = string.IsNullOrEmpty(s.Material) ? "Pelvatra - Grass" : s.Material,
                                Pattern = Math.Max(0, Math.Min(2, s.Style)) },
                            Island = true, Index = k });
                    k++;
                }

            // Sculpts are attached last, by bounding-box overlap with each piece.
            AttachSculpts(p, res);
            return res;
        }

        // Nesting depth parity: outer loops -> floor pieces, loops inside of those -> holes.
        private static List<List<List<Pt2>>> Group(PathsD paths)
        {
            // Loops with under three points or under 0.05 m² are dropped before grouping.
            var loops = new List<List<Pt2>>();
            foreach (var pa in paths)
            {
                if (pa.Count < 3) continue;
                var p = Pts(pa);
                if (Math.Abs(SketchModel.SignedArea(p)) < 0.05) continue;
                loops.Add(p);
            }
            // Sorting by area, largest first, means any loop that can contain another is processed
            // before it.
            loops.Sort((a, b) => Math.Abs(SketchModel.SignedArea(b)).CompareTo(Math.Abs(SketchModel.SignedArea(a))));
            var pieces = new List<List<List<Pt2>>>();
            for (int i = 0; i < loops.Count; i++)
            {
                // d counts the larger loops that hold an interior point of this loop, and parent
                // ends as the last, and so smallest, of them.
                int d = 0, parent = -1;
                var c = InteriorPoint(loops[i]);
                for (int j = 0; j < i; j++)
                    if (SketchModel.Inside(loops[j], c)) { d++; parent = j; }
                var l = loops[i];
                // An even depth starts a new piece, with its outer loop made counter-clockwise. An
                // odd depth is a hole, made clockwise and added to the piece whose outer loop is
                // its parent, found by reference.
                if (d % 2 == 0)
                {
                    if (SketchModel.SignedArea(l) < 0) l.Reverse();
                    pieces.Add(new List<List<Pt2>> { l });
                }
                else
                {
                    // A hole's parent sits one level shallower, at an even depth, so it is the
                    // outer loop of a piece already listed.
                    if (SketchModel.SignedArea(l) > 0) l.Reverse();
                    foreach (var pc in pieces)
                        if (pc[0] == loops[parent]) { pc.Add(l); break; }
                }
            }
            return pieces;
        }

        private static Pt2 InteriorPoint(List<Pt2> l)
        {
            // The centroid is used when it falls inside the loop, which it may not do for C or L
            // shapes.
            var c = SketchModel.Centroid(l);
            if (SketchModel.Inside(l, c)) return c;
            // Otherwise each edge's midpoint is pushed inward by min(1 cm, a tenth of the edge),
            // with the inward side chosen by the winding, and the first such point inside is used.
            bool ccw = SketchModel.SignedArea(l) > 0;
            for (int i = 0; i < l.Count; i++)
            {
                var a = l[i]; var b = l[(i + 1) % l.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y, ln = Math.Sqrt(dx * dx + dy * dy);
                if (ln < 0.001) continue;
                double nx = -dy / ln, ny = dx / ln;
                if (!ccw) { nx = -nx; ny = -ny; }
                var q = new Pt2((a.X + b.X) / 2 + nx * Math.Min(0.01, ln / 10),
                                 (a.Y + b.Y) / 2 + ny * Math.Min(0.01, ln / 10));
                if (SketchModel.Inside(l, q)) return q;
            }
            return c;
        }

        /// <summary>Height of the ground (world Z) over a piece at plan position.</summary>
        public static Func<double, double, double> Surface(LandPiece pc, double smooth)
        {
            // Surfaces are cached per piece object and smoothing value. The lock on the piece's
            // own dictionary makes concurrent callers build one function and share it.
            var per = surfCache.GetOrCreateValue(pc);
            lock (per)
            {
                Func<double, double, double> f;
                if (per.TryGetValue(smooth, out f)) return f;
                return per[smooth] = SurfaceBuild(pc, smooth);
            }
        }
        /// <summary>
        /// The weak table keys by piece identity and does not keep a piece alive, so the cache goes
        /// with its piece.
        /// </summary>
        private static readonly ConditionalWeakTable<LandPiece, Dictionary<double, Func<double, double, double>>> surfCache = new ConditionalWeakTable<LandPiece, Dictionary<double, Func<double, double, double>>>();
        /// <summary>
        /// Builds a height function: a smooth depth-into-the-piece value t from 0 at the edges to 1
        /// at the deepest point is shaped by the zone's profile between Edge and Peak, then sculpts
        /// are added.
        /// </summary>
        private static Func<double, double, double> SurfaceBuild(LandPiece pc, double smooth)
        {
            var outer = pc.Loops[0];
            var loops = pc.Loops;
            // ks is the softness of the distance blend in metres. It starts at 0.6 for the first
            // measuring pass only.
            double ks = 0.6;
            // This is a soft minimum of the distances to all edges, −ks·ln Σ exp(−d/ks). It is
            // never above the true nearest-edge distance, is lower where several edges are close,
            // and is clamped at 0.
            Func<double, double, double> dist = (x, y) =>
            {
                double sum = 0;
                var pt = new Pt2(x, y);
                foreach (var l in loops)
                    for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                    {
                        double dd;
                        double di = SketchModel.SegDist(pt, l[j], l[i], out dd);
                        sum += Math.Exp(-di / ks);
                    }
                return Math.Max(0, -ks * Math.Log(Math.Max(1e-300, sum)));
            };
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var pt in outer) { x0 = Math.Min(x0, pt.X); x1 = Math.Max(x1, pt.X); y0 = Math.Min(y0, pt.Y); y1 = Math.Max(y1, pt.Y); }
            // dmax is the largest soft distance over a 19×19 grid of interior points, at least
            // 0.2. It scales t so the deepest sample reads 1.
            double dmax = 0.2;
            const int K = 20;
            for (int i = 1; i < K; i++)
                for (int j = 1; j < K; j++)
                {
                    double x = x0 + (x1 - x0) * i / K, y = y0 + (y1 - y0) * j / K;
                    if (HeightField.SignedDistance(loops, x, y) > 0) dmax = Math.Max(dmax, dist(x, y));
                }
            // ks is reset to 0.35 of dmax, at least 0.3, and dmax is measured again, since the
            // soft distance changes with ks. A piece 10 m deep gets ks 3.5.
            ks = Math.Max(0.3, dmax * 0.35);
            // re-measure once k changed
            dmax = 0.2;
            for (int i = 1; i < K; i++)
                for (int j = 1; j < K; j++)
                {
                    double x = x0 + (x1 - x0) * i / K, y = y0 + (y1 - y0) * j / K;
                    if (HeightField.SignedDistance(loops, x, y) > 0) dmax = Math.Max(dmax, dist(x, y));
                }
            int segsN = 0;
            foreach (var l in loops) segsN += l.Count;
            // Over 24 vertices in all, the soft distance is sampled once on a grid of about 120
            // steps across the longer side, and each call then interpolates bilinearly between the
            // four nearest samples.
            if (segsN > 24)
            {
                // many edges: sample the distance once on a grid over the shape and
                // interpolate after
                double wx = Math.Max(0.1, x1 - x0), wy = Math.Max(0.1, y1 - y0);
                // The grid reaches one step past each side of the box. Lookups outside it are
                // clamped to its edge.
                double gs = Math.Max(wx, wy) / 120;
                double gx0 = x0 - gs, gy0 = y0 - gs;
                int gnx = (int)Math.Ceiling(wx / gs) + 3, gny = (int)Math.Ceiling(wy / gs) + 3;
                var g = new double[gnx, gny];
                var inner = dist;
                for (int ix = 0; ix < gnx; ix++)
                    for (int iy = 0; iy < gny; iy++)
                        g[ix, iy] = inner(gx0 + ix * gs, gy0 + iy * gs);
                // The first dist is kept as inner to fill the grid, then dist is replaced by the
                // interpolated lookup. own and the last measuring use whichever dist is current.
                dist = (x, y) =>
                {
                    double fx = (x - gx0) / gs, fy = (y - gy0) / gs;
                    if (fx < 0) fx = 0; if (fy < 0) fy = 0;
                    if (fx > gnx - 1.001) fx = gnx - 1.001; if (fy > gny - 1.001) fy = gny - 1.001;
                    int ix = (int)fx, iy = (int)fy; double px = fx - ix, py = fy - iy;
                    return (g[ix, iy] * (1 - px) + g[ix + 1, iy] * px) * (1 - py) + (g[ix, iy + 1] * (1 - px) + g[ix + 1, iy + 1] * px) * py;
                };
            }

            // Profiles that run one way (ridge, ramp, waves) use the outer loop's main direction
            // turned by the zone's Direction in degrees. u and v are plan coordinates in that
            // frame, and xn and yn scale them to 0..1 over the piece.
            double ang = HeightField.MainDirection(outer) + pc.Zone.Direction * Math.PI / 180;
            double ca = Math.Cos(ang), sa = Math.Sin(ang);
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            foreach (var pt in outer)
            {
                double u = pt.X * ca + pt.Y * sa, v = -pt.X * sa + pt.Y * ca;
                u0 = Math.Min(u0, u); u1 = Math.Max(u1, u); v0 = Math.Min(v0, v); v1 = Math.Max(v1, v);
            }
            var z = pc.Zone;
            double base_ = z.Edge, top = z.Peak;
            // The smoothing value is clamped to 0.3..2.5 and applied as the power 1/pw to s. Above
            // 1 it fills the profile out, and below 1 it sharpens it.
            double pw = Math.Max(0.3, Math.Min(2.5, smooth));
            Func<double, double, double> own = (x, y) =>
            {
                double dn = dist(x, y);
                // t is 0 on the edge and reaches 1 at the depth of the deepest sample; points
                // deeper than that stay at 1.
                double t = Math.Min(1, dn / dmax);
                double u = x * ca + y * sa, v = -x * sa + y * ca;
                double xn = (u - u0) / Math.Max(0.1, u1 - u0), yn = (v - v0) / Math.Max(0.1, v1 - v0);
                double s;
                switch (z.Profile)
                {
                    // Flat has no shape and is caught after the switch, giving the Peak height
                    // everywhere.
                    case LandProfile.Flat: s = 1; break;
                    // Mound uses a smoothstep: t 0.5 gives s 0.5, so with Edge 0, Peak 2 and pw 1
                    // the height there is 1 m.
                    case LandProfile.Mound: s = t * t * (3 - 2 * t); break;
                    // Hill is a quarter circle, steep at the edge and level at the top.
                    case LandProfile.Hill: s = Math.Sqrt(Math.Max(0, 1 - (1 - t) * (1 - t))); break;
                    // Plateau reaches full height at t = 1/2.6, about 0.38, and stays flat over
                    // the rest.
                    case LandProfile.Plateau: { double r = Math.Min(1, t * 2.6); s = r * r * (3 - 2 * r); break; }
                    // Ridge peaks along the centre line yn = 0.5 and falls to 0 at both sides. It
                    // is pulled down to the edge level within a quarter of the full depth.
                    case LandProfile.Ridge: { double dy = Math.Abs(2 * yn - 1); s = Math.Pow(Math.Max(0, 1 - dy), 1.2) * Math.Min(1, t * 4); break; }
                    // Ramp rises from 0 to 1 along the main direction and fades to the edge level
                    // only in a thin rim (t under 1/6).
                    case LandProfile.Ramp: s = xn * Math.Min(1, t * 6); break;
                    // Terraces gives four steps of a quarter each; the 0.15 shifts the step edges
                    // so the top step begins just before t reaches 1.
                    case LandProfile.Terraces: { double tr = Math.Min(1, t * 1.15); s = Math.Floor(tr * 4 + 0.15) / 4; break; }
                    // Bowl is the mound turned over: full height at the rim, the Edge level in the
                    // deepest part.
                    case LandProfile.Bowl: s = 1 - t * t * (3 - 2 * t); break;
                    // Waves runs three full sine periods along the main direction, faded out near
                    // the edges.
                    case LandProfile.Waves: s = (0.5 + 0.5 * Math.Sin(2 * Math.PI * xn * 3)) * Math.Min(1, t * 3); break;
                    default: s = t; break;
                }
                // The smoothing power is not applied to flat, terraces or bowl, so terrace steps
                // stay level and the bowl's rim stays sharp.
                if (z.Profile != LandProfile.Flat && z.Profile != LandProfile.Terraces && z.Profile != LandProfile.Bowl)
                    s = Math.Pow(Math.Max(0, s), 1.0 / pw);
                // Every result is held at least 2 cm above the floor level.
                if (z.Profile == LandProfile.Flat) return Math.Max(0.02, top);
                return Math.Max(0.02, base_ + (top - base_) * s);
            };
            // drawn sculpts raise (or lower) the ground on top of whatever it is
            if (pc.Sculpt == null || pc.Sculpt.Count == 0) return own;
            var ss = pc.Sculpt;
            // On a piece between the lines that is flat at the floor level, the sculpts alone set
            // the height; on any other piece they are added to its own ground.
            bool flat2 = FlatBase(pc);
            return (x, y) =>
            {
                double h = (flat2 ? 0 : own(x, y)) + SculptAt(ss, x, y);
                // A sum below −5 mm is kept as a dip; any other result is lifted to at least 2 cm.
                return h < -0.005 ? h : Math.Max(0.02, h);
            };
        }

        /// <summary>True when the piece needs no ground at all - flat at the floor level with
        /// nothing drawn on it - so nothing is added under it (the paving or lawn already is
        /// that ground and runs to its edge).</summary>
        public static bool Untouched(LandPiece pc)
        {
            // A piece is untouched when it is FlatBase and has no sculpts. GroundAt, Ground and
            // the stages in Cells then treat it as the floor level, height 0.
            return FlatBase(pc) && (pc.Sculpt == null || pc.Sculpt.Count == 0);
        }

        /// <summary>Ground-only geometry for a piece (its ground tiles merged).</summary>
        public static Mesh3 PieceMesh(LandPiece pc, double smooth, int maxCells = 3000,
            List<List<Pt2>> holes = null)
        {
            // A null ground (untouched piece or empty region) gives an empty mesh. Otherwise each
            // tile's mesh is built and merged into one.
            var g = Ground(pc, smooth, maxCells, holes);
            if (g == null) return new Mesh3();
            var all = new List<Mesh3>();
            foreach (var t in g.Tiles())
            {
                var tile = g.Tile(t[0], t[1], t[2], t[3]);
                if (tile != null) all.Add(tile);
            }
            return MeshFix.Merge(all);
        }

        public static LandGround Ground(LandPiece pc, double smooth, int maxCells = 3000,
            List<List<Pt2>> holes = null)
        {
            // Untouched pieces get no soil; the paving or lawn already is that ground and runs to
            // its edge.
            if (Untouched(pc)) return null;    // paving/lawn is already the whole ground
            var src = new PathsD();
            foreach (var l in pc.Loops) src.Add(Path(l));
            // The piece's loops are united with even-odd, so its hole loops become holes.
            src = Clipper.Union(src, FillRule.EvenOdd);
            // a sculpt on an otherwise flat piece stands on its own footprint: no soil block
            // wider than what was drawn
            if (FlatBase(pc))
                src = Clipper.Intersect(src, Footprints(pc.Sculpt), FillRule.NonZero);
            // the holes (the pattern's voids) are cut out of the ground
            if (holes != null && holes.Count > 0)
            {
                var hp = new PathsD();
                foreach (var h in holes) if (h.Count >= 3) hp.Add(Path(h));
                // The holes are grown by 4 mm and simplified to 3 mm, so each void sits slightly
                // inside its cut and near-touching holes merge.
                hp = Clipper.SimplifyPaths(Clipper.InflatePaths(Clipper.Union(hp, FillRule.NonZero),
                    0.004, JoinType.Round, EndType.Polygon), 0.003, true);
                src = Clipper.Difference(src, hp, FillRule.NonZero);
            }
            // shrink a little and grow back, so slivers thinner than that drop away
            {
                // The region is shrunk then grown by 6 mm, an opening that removes strips thinner
                // than about 12 mm and leaves the rest as it was, up to rounding.
                var thin = Clipper.InflatePaths(src, -0.006, JoinType.Round, EndType.Polygon);
                src = Clipper.InflatePaths(thin, 0.006, JoinType.Round, EndType.Polygon);
            }
            // The outline is simplified to 3 mm, and paths under 0.004 m² are dropped; with
            // nothing left there is no ground.
            var paths = Clipper.SimplifyPaths(src, 0.003, true);
            var region = new PathsD();
            foreach (var path in paths)
                if (path.Count >= 3 && Math.Abs(Clipper.Area(path)) > 0.004) region.Add(path);
            if (region.Count == 0) return null;

            var g = new LandGround { Region = region };
            g.Top = Surface(pc, smooth);
            // a piece with dips gets a soil block that runs down past the lowest point of its
            // own ground
            var topF = g.Top;
            // On a piece with dips the soil's bottom follows the top down, 5 cm under it wherever
            // the top is below 5 cm, and is 0 elsewhere. Without dips the bottom is the floor
            // level, 0.
            g.Bottom = HasDips(pc) ? (Func<double, double, double>)(
                (x, y) => Math.Min(0, topF(x, y) - 0.05)) : ((x, y) => 0);
            // The grid frame is aligned with the outer loop's main direction.
            g.Angle = HeightField.MainDirection(pc.Loops[0]);

            // The signed areas are summed so the hole paths, wound the other way, subtract.
            double area = 0;
            foreach (var pa in region)
            {
                double ar = Clipper.Area(pa);
                area += ar;
            }
            area = Math.Abs(area);

            double ca = Math.Cos(g.Angle), sa = Math.Sin(g.Angle);
            double u0 = double.MaxValue, v0 = double.MaxValue, u1 = double.MinValue, v1 = double.MinValue;
            foreach (var pa in region)
                foreach (var q in pa)
                {
                    double u = q.x * ca + q.y * sa, v = -q.x * sa + q.y * ca;
                    u0 = Math.Min(u0, u); u1 = Math.Max(u1, u); v0 = Math.Min(v0, v); v1 = Math.Max(v1, v);
                }
            // The cell size aims at about 1500 cells over the area, at least 0.15 m, and grows by
            // 15 % until the grid box holds at most maxCells. 600 m² gives 0.63 m.
            double cell = Math.Max(0.15, Math.Sqrt(area / 1500.0));
            while (((u1 - u0) / cell + 1) * ((v1 - v0) / cell + 1) > maxCells) cell *= 1.15;
            g.Cell = cell;
            g.U0 = u0; g.V0 = v0; g.U1 = u1; g.V1 = v1;
            // fewer cells per tile where the holes are dense
            double perTile = (holes?.Count ?? 0) / Math.Max(1.0, area) * cell * cell * 576;
            // perTile estimates how many holes fall in a 24×24-cell tile: 0.2 holes per m² at 0.6
            // m cells gives 41.5, so tiles shrink to 16 cells a side. Over 60 gives 12, and 25 or
            // fewer keeps 24.
            g.TileN = perTile > 60 ? 12 : perTile > 25 ? 16 : 24;
            return g;
        }

        /// <summary>
        /// This overload lays the pattern with its centre at the origin of the pattern frame.
        /// </summary>
        private static IEnumerable<List<Pt2>> Tiles(LandscapeParameters p, double s,
            double x0, double y0, double x1, double y1)
        { return Tiles(p, s, x0, y0, x1, y1, 0, 0); }
        /// <summary>
        /// Yields tile polygons in the pattern's own rotated frame, covering the given box with
        /// some spill past it. ox and oy centre the radial patterns, and the caller rotates each
        /// tile into the plan.
        /// </summary>
        private static IEnumerable<List<Pt2>> Tiles(LandscapeParameters p, double s,
            double x0, double y0, double x1, double y1, double ox, double oy)
        {
            // Modes 12 and up are handled by Tiles2. Mode 1 and any number without a case of its
            // own get the hexagons of the default branch.
            int mode = p.CellMode;
            if (mode >= 12)
            { foreach (var q in Tiles2(p, s, x0, y0, x1, y1, ox, oy)) yield return q; yield break; }
            switch (mode)
            {
                // Squares are s on a side, laid from the box's lower corner.
                case 2: // squares - uniform scale
                    for (double x = x0; x < x1; x += s)
                        for (double y = y0; y < y1; y += s)
                            yield return R(x, y, x + s, y + s);
                    break;
                case 3: // brick bond triangles
                    {
                        // Rows are an equilateral triangle's height apart, and odd rows shift half
                        // a side. Each step yields an up triangle and the down triangle beside it.
                        double r = s * Math.Sqrt(3) / 2;
                        int row = 0;
                        for (double y = y0; y < y1; y += r, row++)
                            for (double x = x0 - (row % 2) * s / 2; x < x1; x += s)
                            {
                                yield return new List<Pt2> { new Pt2(x, y), new Pt2(x + s, y), new Pt2(x + s / 2, y + r) };
                                yield return new List<Pt2> { new Pt2(x + s / 2, y + r), new Pt2(x + s, y), new Pt2(x + 1.5 * s, y + r) };
                            }
                        break;
                    }
                case 4: // Voronoi: a jittered grid, one convex cell per point
                    foreach (var c in Voronoi(p, s, x0, y0, x1, y1)) yield return c;
                    break;
                case 5: // diamonds
                    {
                        // Diamonds are s across with their centres half a cell apart in rows, and
                        // odd rows shift half a diamond so they interlock.
                        double hs = s / 2;
                        int row = 0;
                        for (double y = y0; y < y1 + hs; y += hs, row++)
                            for (double x = x0 + (row % 2) * hs; x < x1 + s; x += s)
                                yield return new List<Pt2> { new Pt2(x, y - hs), new Pt2(x + hs, y), new Pt2(x, y + hs), new Pt2(x - hs, y) };
                        break;
                    }
                case 6: // circles on a hex grid
                    {
                        // Circles of radius 0.47·s sit on a hex grid of pitch s, leaving gaps
                        // between them; each is a 20-gon.
                        double hs = s * 0.47;
                        double row = s * Math.Sqrt(3) / 2;
                        int k = 0;
                        for (double y = y0; y < y1 + s; y += row, k++)
                            for (double x = x0 + (k % 2) * s / 2; x < x1 + s; x += s)
                            {
                                var o = new List<Pt2>();
                                for (int i = 0; i < 20; i++) { double a = 2 * Math.PI * i / 20; o.Add(new Pt2(x + hs * Math.Cos(a), y + hs * Math.Sin(a))); }
                                yield return o;
                            }
                        break;
                    }
                case 7: // brick bond rectangles (2:1, half bond)
                    {
                        // Bricks are s by s/2, and every other row shifts half a brick.
                        double hh = s / 2;
                        int row = 0;
                        for (double y = y0; y < y1; y += hh, row++)
                            for (double x = x0 - (row % 2) * s / 2; x < x1; x += s)
                                yield return R(x, y, x + s, y + hh);
                        break;
                    }
                case 8: // stripes across the whole floor
                    {
                        // Strips are s/2 deep and span the whole box width, so each is clipped to
                        // each piece.
                        double hh = s / 2;
                        for (double y = y0; y < y1; y += hh)
                            yield return R(x0, y, x1, y + hh);
                        break;
                    }
                case 9: // wavy stripes
                    {
                        // Strips are s/2 deep and wave with an amplitude of 0.4·s over a
                        // wavelength of 4·s or a third of the box width, whichever is larger. The
                        // top edge runs forward and the bottom edge back to close each strip.
                        double hh = s / 2, amp = s * 0.4;
                        double len = Math.Max(s * 4, (x1 - x0) / 3);
                        for (double c = y0 - amp; c < y1 + amp; c += hh)
                        {
                            var top = new List<Pt2>(); var bot = new List<Pt2>();
                            for (double x = x0; x <= x1 + 1e-6; x += s / 3)
                            {
                                double wy = amp * Math.Sin(2 * Math.PI * (x - x0) / len);
                                top.Add(new Pt2(x, c + wy));
                                bot.Add(new Pt2(x, c + hh + wy));
                            }
                            bot.Reverse();
                            top.AddRange(bot);
                            yield return top;
                        }
                        break;
                    }
                case 10: // cube tops: three rhombuses per hexagon
                    {
                        // Hexagons of pitch s are each split into three rhombi from the centre to
                        // alternate vertices, making the cube pattern.
                        double rad = s / Math.Sqrt(3);      // pitch s between hex centres
                        double wd = s, dy = 1.5 * rad;
                        int row = 0;
                        for (double y = y0; y < y1 + rad; y += dy, row++)
                            for (double x = x0 + (row % 2) * wd / 2; x < x1 + wd; x += wd)
                            {
                                var v = new Pt2[6];
                                // The vertices start at the top (π/2) and step 60°; rhombus k uses
                                // the centre and vertices 2k, 2k+1 and 2k+2.
                                for (int i = 0; i < 6; i++) { double a = Math.PI / 2 + i * Math.PI / 3; v[i] = new Pt2(x + rad * Math.Cos(a), y + rad * Math.Sin(a)); }
                                for (int k = 0; k < 3; k++)
                                    yield return new List<Pt2> { new Pt2(x, y), v[2 * k], v[2 * k + 1], v[(2 * k + 2) % 6] };
                            }
                        break;
                    }
                case 11: // herringbone strips
                    {
                        // Each lattice point yields one horizontal strip s by s/2 and one vertical
                        // strip s/2 by s, meeting at a corner to form the zigzag.
                        double w = s / 2, L = s;      // one strip each way per step
                        // The lattice range reaches the box's width plus height in strip widths
                        // plus a margin, so the box is covered. A 20×20 m box with s 1 gives 86,
                        // so 173² points are tested.
                        int maxQuadsN = (int)((x1 - x0 + y1 - y0) / w) + 6;
                        // Above 2000 lattice steps a side, no herringbone tiles are yielded at
                        // all.
                        if ((long)maxQuadsN * maxQuadsN > 4000000) break;
                        for (int n = -maxQuadsN; n <= maxQuadsN; n++)
                            for (int t = -maxQuadsN; t <= maxQuadsN; t++)
                            {
                                // Stepping n moves the strips diagonally by one width, and
                                // stepping t moves them by two widths the other way, which lays
                                // the herringbone bond.
                                double cx = x0 + (n + 2 * t) * w, cy = y0 + (n - 2 * t) * w;
                                if (cx < x0 - s || cx > x1 + s || cy < y0 - s || cy > y1 + s) continue;
                                yield return R(cx, cy, cx + L, cy + w);          // along u
                                yield return R(cx - w, cy, cx, cy + L);          // along v
                            }
                        break;
                    }
                default: // hexagons
                    {
                        // Hexagons are pointy-topped with a circumradius of s/√3, so they are s
                        // wide, and rows are 1.5 radii apart with odd rows shifted half a width.
                        double rad = s / Math.Sqrt(3);
                        double wd = s, dy = 1.5 * rad;
                        int row = 0;
                        for (double y = y0; y < y1 + rad; y += dy, row++)
                            for (double x = x0 + (row % 2) * wd / 2; x < x1 + wd; x += wd)
                            {
                                var o = new List<Pt2>();
                                for (int i = 0; i < 6; i++)
                                {
                                    double a = Math.PI / 6 + i * Math.PI / 3;       // pointy top
                                    o.Add(new Pt2(x + rad * Math.Cos(a), y + rad * Math.Sin(a)));
                                }
                                yield return o;
                            }
                        break;
                    }
            }
        }

        /// <summary>The later patterns: eight-point stars, rings, sectors, sunflower seeds,
        /// fish scales, basketweave and a traced motif. The radial ones are centred on the
        /// given point (ox, oy).</summary>
        private static IEnumerable<List<Pt2>> Tiles2(LandscapeParameters p, double s,
            double x0, double y0, double x1, double y1, double ox, double oy)
        {
            // Modes 13, 14 and 15 are centred on (ox, oy), which the caller sets to the attractor
            // point.
            int mode = p.CellMode;
            switch (mode)
            {
                // eight-point stars on a square grid
                case 12:
                    {
                        // Each 8-point star is a 16-gon alternating between radius 0.5·s and
                        // 0.31·s, one per grid point, turned π/8.
                        double rr = s * 0.5;
                        for (double x = x0; x < x1 + s; x += s)
                            for (double y = y0; y < y1 + s; y += s)
                            {
                                var pl = new List<Pt2>();
                                for (int i = 0; i < 16; i++)
                                {
                                    double a = Math.PI * i / 8 + Math.PI / 8;
                                    double rd = i % 2 == 0 ? rr : rr * 0.62;
                                    pl.Add(new Pt2(x + rd * Math.Cos(a), y + rd * Math.Sin(a)));
                                }
                                yield return pl;
                            }
                        break;
                    }
                // rings of sectors out to the farthest corner
                case 13:
                case 14:
                    {
                        // r is the distance from the centre to the farthest box corner, so the
                        // rings cover the whole box.
                        double r = 0;
                        foreach (var q in new[]{new double[]{x0,y0},new double[]{x1,y0},new double[]{x0,y1},new double[]{x1,y1}})
                            r = Math.Max(r, Math.Sqrt((q[0]-ox)*(q[0]-ox)+(q[1]-oy)*(q[1]-oy)));
                        // Mode 14 uses one even sector count for all rings, about the
                        // circumference at radius min(r, 8s) divided by 2s. For large r that is
                        // 2π·8/2 ≈ 25, doubled to 50, and at least 6.
                        int sec0 = Math.Max(6, (int)Math.Round(2*Math.PI*Math.Min(r,s*8)/s / 2)*2);
                        for (double ring = 0; ring < r; ring += s)
                        {
                            double sq = ring + s;
                            // Mode 13 gives each ring about one sector per 1.6·s of its middle
                            // circumference, so outer rings hold more sectors.
                            int sec = mode == 13 ? Math.Max(1, (int)Math.Round(2*Math.PI*(ring+s/2)/(s*1.6))) : sec0;
                            // The first ring is the centre: one whole disc for mode 13, and a
                            // quarter of the sector count as wedges (12 of 50) for mode 14.
                            if (ring < 1e-9) sec = mode == 13 ? 1 : Math.Max(1, sec0 / 4);
                            for (int q = 0; q < sec; q++)
                            {
                                double a0 = 2*Math.PI*q/sec, a1 = 2*Math.PI*(q+1)/sec;
                                // Each arc has about four vertices per s of length, and at least
                                // two segments.
                                int segs = Math.Max(2, (int)Math.Ceiling((a1-a0)*sq/(s*0.25)));
                                var pl = new List<Pt2>();
                                for (int v = 0; v <= segs; v++)
                                {
                                    double a = a0 + (a1-a0)*v/segs;
                                    pl.Add(new Pt2(ox+sq*Math.Cos(a), oy+sq*Math.Sin(a)));
                                }
                                // A centre wedge is closed at the centre point. A single centre
                                // disc drops its last arc point, which repeats the first.
                                if (ring < 1e-9)
                                {
                                    if (sec > 1) pl.Add(new Pt2(ox, oy)); else pl.RemoveAt(pl.Count-1);
                                }
                                else
                                    for (int v = segs; v >= 0; v--)
                                    {
                                        double a = a0 + (a1-a0)*v/segs;
                                        pl.Add(new Pt2(ox+ring*Math.Cos(a), oy+ring*Math.Sin(a)));
                                    }
                                yield return pl;
                            }
                        }
                        break;
                    }
                // sunflower: round seeds on a golden-angle spiral
                case 15:
                    {
                        // The golden angle is π(3 − √5), about 2.4 rad, which spreads the seeds
                        // evenly.
                        double golden = Math.PI * (3 - Math.Sqrt(5));
                        double rseed = s * 0.55;
                        double r = 0;
                        foreach (var q in new[]{new double[]{x0,y0},new double[]{x1,y0},new double[]{x0,y1},new double[]{x1,y1}})
                            r = Math.Max(r, Math.Sqrt((q[0]-ox)*(q[0]-ox)+(q[1]-oy)*(q[1]-oy)));
                        // the spiral is endless: stop once the seeds are clear of every corner
                        int n = (int)Math.Min(20000, (r / rseed) * (r / rseed) + 1);
                        // The seed count, (r/rseed)² + 1 capped at 20 000, covers the farthest
                        // corner, since seed i lies at radius rseed·√(i + 0.5).
                        for (var i2 = 0; i2 < n; i2++)
                        {
                            double rr = rseed * Math.Sqrt(i2 + 0.5), th = i2 * golden;
                            double px = ox + rr * Math.Cos(th), py = oy + rr * Math.Sin(th);
                            // Seeds more than one cell outside the box are skipped, but they still
                            // count towards the seed count.
                            if (px < x0 - s || px > x1 + s || py < y0 - s || py > y1 + s) continue;
                            var pl = new List<Pt2>();
                            double rd = rseed * 0.48;
                            for (int q = 0; q < 14; q++) { double a = 2 * Math.PI * q / 14; pl.Add(new Pt2(px + rd * Math.Cos(a), py + rd * Math.Sin(a))); }
                            yield return pl;
                        }
                        break;
                    }
                // fish scales: rows of rounded tops bonded onto the rows below
                case 16:
                    {
                        // Each scale is a half-disc of radius s/2 at its bottom, squared off at
                        // 0.75·s above its base. Rows are s/2 apart, so each row overlaps the next
                        // by a quarter cell, and odd rows shift half a cell.
                        double dx0 = s / 2;
                        int row = 0;
                        for (double y = y0; y < y1 + s; y += dx0, row++)
                            for (double x = x0 + (row % 2) * dx0; x < x1 + s; x += s)
                            {
                                var pl = new List<Pt2>();
                                // The arc runs from π to 2π, the lower half: from the left rim
                                // down to the base point (x, y) and up to the right rim.
                                for (int q = 0; q <= 16; q++)
                                {
                                    double a = Math.PI + Math.PI * q / 16;
                                    pl.Add(new Pt2(x + dx0 * Math.Cos(a), y + dx0 + dx0 * Math.Sin(a)));
                                }
                                // Two top corners, half a radius above the rim, close the scale
                                // square at the top.
                                pl.Add(new Pt2(x + dx0, y + dx0 * 1.5));
                                pl.Add(new Pt2(x - dx0, y + dx0 * 1.5));
                                yield return pl;
                            }
                        break;
                    }
                // basketweave: two strips per cell, turned a quarter from cell to cell
                case 17:
                    {
                        // Each s-square holds two s/2 strips, laid across in cells where column +
                        // row is even and lengthwise where it is odd.
                        double w = s / 2;
                        int col = 0;
                        for (double x = x0; x < x1 + s; x += s, col++)
                        {
                            int row = 0;
                            for (double y = y0; y < y1 + s; y += s, row++)
                            {
                                // This checker of orientations is what makes the woven look.
                                if ((col + row) % 2 == 0)
                                { yield return R(x, y, x + s, y + w); yield return R(x, y + w, x + s, y + s); }
                                else { yield return R(x, y, x + w, y + s); yield return R(x + w, y, x + s, y + s); }
                            }
                        }
                        break;
                    }
                default: // a traced motif at every cell, every other row shifted half a cell
                    {
                        // The motif's points are in cell units round the origin and are scaled by
                        // 0.96·s, leaving a thin gap between neighbours.
                        var motif = ImagePattern.Points(p.ShapePts);
                        // With fewer than three traced points, a 16-point star of radii 0.5 and
                        // 0.3 is added to the list and used instead.
                        if (motif.Count < 3)
                        {
                            // nothing traced yet: a star stands in
                            for (int i = 0; i < 16; i++)
                            {
                                double a = Math.PI * i / 8;
                                double rr = i % 2 == 0 ? 0.5 : 0.3;
                                motif.Add(new Pt2(rr * Math.Cos(a), rr * Math.Sin(a)));
                            }
                        }
                        int row2 = 0;
                        for (double y = y0; y < y1 + s; y += s, row2++)
                            for (double x = x0 + (row2 % 2) * s / 2; x < x1 + s; x += s)
                            {
                                var mv = new List<Pt2>(motif.Count);
                                // The same point list is translated to every grid point, and odd
                                // rows shift half a cell.
                                foreach (var q in motif) mv.Add(new Pt2(x + q.X * s * 0.96, y + q.Y * s * 0.96));
                                yield return mv;
                            }
                        break;
                    }
            }
        }

        /// <summary>
        /// This gives an axis-aligned rectangle, counter-clockwise when x1 &gt; x0 and y1 &gt; y0.
        /// </summary>
        private static List<Pt2> R(double x0, double y0, double x1, double y1)
        {
            return new List<Pt2> { new Pt2(x0, y0), new Pt2(x1, y0), new Pt2(x1, y1), new Pt2(x0, y1) };
        }

        /// <summary>Cells from a jittered grid of points clipped to half-planes between
        /// neighbours - convex, watertight, and the points are what the gradient reads.</summary>
        private static IEnumerable<List<Pt2>> Voronoi(LandscapeParameters p,
            double s, double x0, double y0, double x1, double y1)
        {
            // The seed grid spans the box plus two extra rows and columns so cells along its edge
            // still have neighbours.
            int nx = (int)Math.Ceiling((x1 - x0) / s) + 2, ny = (int)Math.Ceiling((y1 - y0) / s) + 2;
            // Above 20 000 seeds nothing is yielded at all, so a very fine Voronoi over a large
            // floor gives no cells.
            if ((long)nx * ny > 20000) yield break;
            // Seeded from CellSeed, so the same seed gives the same cells; seed 1 gives 38.
            var rnd = new Random(p.CellSeed * 31 + 7);
            var seeds = new Pt2[nx, ny];
            // Each seed lies in its grid square shifted by −0.5..+0.35 of a step, so seeds stay
            // apart while irregular.
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                    seeds[i, j] = new Pt2(x0 + (i - 0.5 + 0.85 * rnd.NextDouble()) * s,
                        y0 + (j - 0.5 + 0.85 * rnd.NextDouble()) * s);
            // Every cell starts as the box grown by one step, so edge cells are bounded.
            var box = R(x0 - s, y0 - s, x1 + s, y1 + s);
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                {
                    var q = seeds[i, j];
                    var cell = new List<Pt2>(box);
                    // The cell is cut by the bisector against each of the up to 24 neighbours
                    // within two grid steps. It stops early once a cut leaves fewer than three
                    // points.
                    for (int di = -2; di <= 2 && cell.Count >= 3; di++)
                        for (int dj = -2; dj <= 2 && cell.Count >= 3; dj++)
                        {
                            if (di == 0 && dj == 0) continue;
                            int a = i + di, b = j + dj;
                            if (a < 0 || b < 0 || a >= nx || b >= ny) continue;
                            var o = seeds[a, b];
                            // The bisector between seeds q and o has normal o − q and offset (|o|²
                            // − |q|²)/2, the set of points equally far from both.
                            cell = LayoutEngine.ClipHalfPlane(cell, o.X - q.X, o.Y - q.Y,
                                ((q.X + o.X) * (o.X - q.X) + (q.Y + o.Y) * (o.Y - q.Y)) / 2);
                        }
                    if (cell.Count >= 3) yield return cell;
                }
        }

        // ----------------------------------------------- value noise for the organic driver
        private static double Hash(int x, int y, int seed)
        {
            // Coordinates and seed are mixed with wrapping int multiplies and xor-shifts; int
            // arithmetic here is unchecked, so overflow wraps.
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            h = (h ^ (h >> 13)) * 1274126177;
            // The sign bit is masked off and the rest divided by int.MaxValue, giving a value in
            // 0..1.
            return ((h ^ (h >> 16)) & 0x7fffffff) / 2147483647.0;
        }
        /// <summary>
        /// Value noise: the four corner hashes of the unit square round (x, y) are blended with
        /// smoothstep weights, giving a smooth value in 0..1 that repeats for the same seed.
        /// </summary>
        private static double Noise(double x, double y, int seed)
        {
            int i = (int)Math.Floor(x), j = (int)Math.Floor(y);
            double fx = x - i, fy = y - j;
            // The smoothstep weights make the slope zero at each grid line, so the noise has no
            // visible creases there.
            double sx = fx * fx * (3 - 2 * fx), sy = fy * fy * (3 - 2 * fy);
            double a = Hash(i, j, seed), b = Hash(i + 1, j, seed), c = Hash(i, j + 1, seed), d2 = Hash(i + 1, j + 1, seed);
            return (a + (b - a) * sx) * (1 - sy) + (c + (d2 - c) * sx) * sy;
        }

        /// <summary>
        /// The pattern runs first, and each later stage reads the cells before it. The planter,
        /// paving and furniture stages each catch their own errors, log them and keep the cells
        /// built so far; an error in PatternCells is not caught here.
        /// </summary>
        public static List<LandCell> Cells(LandscapeParameters p, List<LandPiece> pieces, int max = MaxCells)
        {
            // max caps the pattern cells only; planters, paving and furniture add to it.
            var cells = PatternCells(p, pieces, max);
            try { AddExtras(p, pieces, cells); } catch (Exception ex) { Log.Write("landscape planters / benches: " + ex.Message); }
            try { AddPaving(p, pieces, cells); } catch (Exception ex) { Log.Write("landscape paving: " + ex.Message); }
            try { AddFurniture(p, pieces, cells); return cells; }
            catch (Exception ex) { Log.Write("landscape furniture: " + ex.Message); return cells; }
        }

        /// <summary>The cells the material pattern puts down: walls, blocks or voids sunk into
        /// the ground. Size in metres; raised on its own when the floor is large enough to
        /// exceed the cell cap.</summary>
        private static List<LandCell> PatternCells(LandscapeParameters p, List<LandPiece> pieces, int max)
        {
            var outc = new List<LandCell>();
            // Mode 0 or below means no pattern, and so does an empty piece list; the result is
            // then empty and LastScaledTo is left as it was.
            if (p.CellMode <= 0 || pieces == null || pieces.Count == 0) return outc;
            double s = Math.Max(0.3, p.CellSize);
            // Voids and mixed output are held to 1500 cells, a lower cap than walls and blocks
            // get.
            if (p.CellOutput >= 2) max = Math.Min(max, 1500);
            // the performance guard: the cell count is held to ~max by rescaling the cell
            // uniformly over the areas that get the pattern
            {
                double area = 0;
                foreach (var pc in pieces)
                    if (Gets(p, pc, pieces))
                        foreach (var l in pc.Loops) area += SketchModel.SignedArea(l);
                area = Math.Abs(area);
                // per approximates how many cells the mode makes per s² of floor: 2.2 for
                // triangles, cubes, herringbone and basketweave (two or more cells per step), 2.0
                // for bricks and diamonds, 0.6 for stripes, and 1 otherwise.
                double per = p.CellMode == 3 || p.CellMode == 10 || p.CellMode == 11 || p.CellMode == 17 ? 2.2
                    : p.CellMode == 7 || p.CellMode == 5 ? 2.0 : p.CellMode == 8 || p.CellMode == 9 ? 0.6 : 1.0;
                // If the area needs more cells than about 90 % of the cap, s is raised so it does
                // not; for example, 10 000 m² of hexagons with a cap of 5000 gives √(10000/4500) ≈
                // 1.49 m.
                double need = Math.Sqrt(area * per / Math.Max(50, max * 0.9));
                // LastScaledTo reports the raised size, or 0 when the asked size was kept. It is
                // per thread.
                if (need > s) { LastScaledTo = need; s = need; } else LastScaledTo = 0;
            }
            // The box of all pieces' outer loops sets the pattern's centre and the unit box used
            // by the attractor, gradient and image drivers.
            double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
            foreach (var pc in pieces)
                foreach (var pt in pc.Loops[0])
                { bx0 = Math.Min(bx0, pt.X); bx1 = Math.Max(bx1, pt.X); by0 = Math.Min(by0, pt.Y); by1 = Math.Max(by1, pt.Y); }
            double bw = Math.Max(0.1, bx1 - bx0), bd = Math.Max(0.1, by1 - by0);
            double diag = Math.Sqrt(bw * bw + bd * bd);
            // the closing lines, as on the facades
            var close = p.CloseOn ? ClosingLines.Prepare(p.CloseLines, bw, bd) : null;

            // The pattern frame is turned by CellAngle about the box centre; a tile point (u, v)
            // maps to (cx + u·cos − v·sin, cy + u·sin + v·cos).
            double a = p.CellAngle * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
            double cx = (bx0 + bx1) / 2, cy = (by0 + by1) / 2;
            // A single generator serves the random driver for all cells in order, so the same seed
            // gives the same values.
            var rnd = new Random(p.CellSeed);
            var ht = new List<double>();
            var rim = new List<double>();
            for (int k = 0; k < pieces.Count; k++)
            {
                var pc = pieces[k];
                if (!Gets(p, pc, pieces)) continue;
                var surf = Surface(pc, p.Smooth);
                // the piece shrunk by the wall, to clip the cells to
                var cut = new PathsD();
                // Each piece is shrunk by CellWall + 0.05 m, at least 5 cm, so the cells stay off
                // the piece's edge. A piece that vanishes at that inset gets no cells.
                foreach (var ch in HeightField.Offset(pc.Loops, -Math.Max(0.05, p.CellWall + 0.05)))
                { var o = new PathD(); foreach (var q in ch) o.Add(new PointD(q.X, q.Y)); cut.Add(o); }
                if (cut.Count == 0) continue;
                // The piece's outer loop is measured in the pattern frame to find where to tile.
                double loopU0 = double.MaxValue, loopU1 = double.MinValue, loopV0 = double.MaxValue, loopV1 = double.MinValue;
                foreach (var q in pc.Loops[0])
                {
                    double ru = (q.X - cx) * ca + (q.Y - cy) * sa, rv = -(q.X - cx) * sa + (q.Y - cy) * ca;
                    loopU0 = Math.Min(loopU0, ru); loopU1 = Math.Max(loopU1, ru);
                    loopV0 = Math.Min(loopV0, rv); loopV1 = Math.Max(loopV1, rv);
                }
                // The tiling start is snapped down to a multiple of s, one step back, so every
                // piece is tiled on the same grid anchored at the box centre; 3.7 with s 1.4
                // starts at 1.4.
                loopU0 = Math.Floor(loopU0 / s) * s - s; loopV0 = Math.Floor(loopV0 / s) * s - s;
                // AttX and AttY are fractions of the box. The point is moved into the pattern
                // frame and passed to Tiles as the centre of the radial modes.
                double attU = (bx0 + p.AttX * bw - cx), attV = (by0 + p.AttY * bd - cy);
                double attRU = attU * ca + attV * sa, attRV = -attU * sa + attV * ca;
                // This is the bounding box of the inset piece in plan, used to reject tiles that
                // cannot meet it.
                double ru0 = double.MaxValue, ru1 = double.MinValue, rv0 = double.MaxValue, rv1 = double.MinValue;
                foreach (var pcA in cut)
                    foreach (var q in pcA)
                    {
                        ru0 = Math.Min(ru0, q.x); ru1 = Math.Max(ru1, q.x);
                        rv0 = Math.Min(rv0, q.y); rv1 = Math.Max(rv1, q.y);
                    }
                // caps the work before the clipping, not only the cells after it
                int budget = 0;
                foreach (var rect in Tiles(p, s, loopU0, loopV0, loopU1 + s, loopV1 + s, attRU, attRV))
                {
                    if (outc.Count >= max) break;
                    // No more than 40 tiles per allowed cell are examined per piece, which bounds
                    // the work when most tiles fall outside the piece.
                    if (++budget > max * 40) break;
                    var poly = new PathD(rect.Count);
                    double u0x = double.MaxValue, v0y = double.MaxValue, u1x = double.MinValue, v1y = double.MinValue;
                    foreach (var q in rect)
                    {
                        // Tile points are rotated from the pattern frame into plan coordinates.
                        double gu = cx + q.X * ca - q.Y * sa, gv = cy + q.X * sa + q.Y * ca;
                        poly.Add(new PointD(gu, gv));
                        u0x = Math.Min(u0x, gu); u1x = Math.Max(u1x, gu); v0y = Math.Min(v0y, gv); v1y = Math.Max(v1y, gv);
                    }
                    // Tiles whose box misses the inset piece's box are skipped before any
                    // clipping.
                    if (u1x < ru0 || u0x > ru1 || v1y < rv0 || v0y > rv1) continue;
                    double area0 = Math.Abs(Clipper.Area(poly));
                    if (area0 < 1e-4) continue;
                    var subj = new PathsD(); subj.Add(poly);
                    foreach (var piece in Clipper.Intersect(subj, cut, FillRule.NonZero))
                    {
                        double ar = Math.Abs(Clipper.Area(piece));
                        // A clipped part is dropped only when it is both under 35 % of its tile
                        // and under a quarter of s². With s 1, 0.2 m² of a 1 m² tile is dropped
                        // and 0.3 m² is kept.
                        if (ar < area0 * 0.35 && ar < s * s * 0.25) continue;   // edge sliver
                        var r = new List<Pt2>();
                        foreach (var q in piece) r.Add(new Pt2(q.x, q.y));
                        if (SketchModel.SignedArea(r) < 0) r.Reverse();
                        var co = SketchModel.Centroid(r);
                        // The ground height at the centroid drives the height driver and sets the
                        // base of blocks.
                        double surfZ = surf(co.X, co.Y);
                        outc.Add(new LandCell { Outer = r, Piece = k, Z1 = surfZ });
                        ht.Add(surfZ);
                        // ht and rim are filled in step with outc, so index i refers to the same
                        // cell in all three lists.
                        rim.Add(HeightField.SignedDistance(pc.Loops, co.X, co.Y));
                    }
                }
            }
            // With no cells there is nothing to drive, and the driver pass is skipped.
            if (outc.Count == 0) return outc;
            double minH = double.MaxValue, maxH = double.MinValue;
            foreach (var v in ht) { minH = Math.Min(minH, v); maxH = Math.Max(maxH, v); }
            // The largest depth into its piece among the cells, at least 0.1, normalises the
            // edge-distance driver.
            double maxRim = 0.1;
            foreach (var v in rim) maxRim = Math.Max(maxRim, v);
            double drv = p.DriverAngle * Math.PI / 180, dca = Math.Cos(drv), dsa = Math.Sin(drv);
            double freq = Math.Max(0.1, p.Frequency);
            var guide = GuidesOf(p);
            // Cells within half of GuidePath of a guide line are dropped, and GuideReach (at least
            // 0.1) is the fall-off distance of the guide driver.
            double gReach = Math.Max(0.1, p.GuideReach), gPath = Math.Max(0, p.GuidePath) / 2;
            var result = new List<LandCell>();
            for (int i = 0; i < outc.Count; i++)
            {
                var c = outc[i];
                var pc = pieces[c.Piece];
                var ce = SketchModel.Centroid(c.Outer);
                double u = (ce.X - bx0) / bw, v = (ce.Y - by0) / bd;
                // cells on a guide path (or inside a cleared guide shape) are left out
                bool gOn = false; double gd = double.MaxValue, glin = double.MaxValue;
                // Guides are measured only when any exist; without them the distances stay at
                // their maximum and nothing is dropped.
                if (guide.Any)
                {
                    gd = GuideDistance(guide, ce.X, ce.Y, out gOn, out glin);
                    // A cell is dropped when it lies on a guide path, or inside a guide shape when
                    // GuideClear is set. Dropped cells take no random value.
                    if (gPath > 0 && glin < gPath || p.GuideClear && gOn) continue;
                }
                double f;
                switch (p.CellDriver)
                {
                    // The height driver maps the lowest ground under any cell to 0 and the highest
                    // to 1. Where the ground is level everywhere, all cells get 1.
                    case 0: f = maxH - minH > 1e-3 ? (ht[i] - minH) / (maxH - minH) : 1; break;
                    // The attractor falls off linearly to 0 at AttR times the box diagonal (at
                    // least 0.5 m). Each extra point in CellPoints, as fractions of the box with
                    // an optional radius factor, may raise the value; the strongest wins and a
                    // smoothstep eases the result.
                    case 1:
                        {
                            double dxp = ce.X - (bx0 + p.AttX * bw), dyp = ce.Y - (by0 + p.AttY * bd);
                            double ap = Math.Max(0, Math.Min(1, 1 - Math.Sqrt(dxp * dxp + dyp * dyp) / Math.Max(0.5, p.AttR * diag)));
                            if (p.CellPoints != null)
                                foreach (var q in p.CellPoints)
                                {
                                    double rr = q.Length > 2 && q[2] > 0 ? q[2] : 1;
                                    double ex = ce.X - (bx0 + q[0] * bw), ey = ce.Y - (by0 + q[1] * bd);
                                    double R = Math.Max(0.5, p.AttR * diag * rr);
                                    ap = Math.Max(ap, Math.Max(0, Math.Min(1, 1 - Math.Sqrt(ex * ex + ey * ey) / R)));
                                }
                            f = ap * ap * (3 - 2 * ap);
                            break;
                        }
                    // The gradient is 0 at one corner and 1 at the opposite one along DriverAngle.
                    // At 0° it equals u across the box, and at 45° it is (u + v)/2.
                    case 2:
                        {
                            double prog = (u - 0.5) * dca + (v - 0.5) * dsa;
                            f = Math.Max(0, Math.Min(1, prog / (Math.Abs(dca) * 0.5 + Math.Abs(dsa) * 0.5 + 1e-6) * 0.5 + 0.5));
                            break;
                        }
                    // Two layers of noise, one at 6·s/freq and one at 2.5·s/freq, are mixed 0.65
                    // to 0.35. The contrast about 0.5 is doubled and the result clamped to 0..1.
                    case 3: f = Math.Max(0, Math.Min(1, 0.5 + 2 * (Noise(ce.X / (s * 6 / freq), ce.Y / (s * 6 / freq), p.CellSeed) * 0.65
                        + Noise(ce.X / (s * 2.5 / freq), ce.Y / (s * 2.5 / freq), p.CellSeed + 9) * 0.35 - 0.5))); break;
                    // Random values are drawn in cell order from the CellSeed generator.
                    case 4: f = rnd.NextDouble(); break;
                    // Waves run 3·freq full periods per box diagonal along DriverAngle.
                    case 5: { double prog = (ce.X * dca + ce.Y * dsa) / Math.Max(1, diag); f = 0.5 + 0.5 * Math.Sin(2 * Math.PI * freq * 3 * prog); break; }
                    // Edge distance: 0 on the piece's edge, 1 at the deepest cell.
                    case 6: f = Math.Max(0, Math.Min(1, rim[i] / maxRim)); break;
                    // The picture driver inverts the brightness, so dark areas give high values.
                    case 8: f = 1 - ImagePattern.Value(p.PatternImage, u, v, bw / bd, p.ImageFit, p.ImageTiles, p.ImageContrast); break;
                    // Ripples are cos rings at 4·freq per diagonal round the attractor. The spiral
                    // mode adds twice the angle to the phase, which makes two arms.
                    case 9:
                    case 10:
                        {
                            double dxp = ce.X - (bx0 + p.AttX * bw), dyp = ce.Y - (by0 + p.AttY * bd);
                            double rr = Math.Sqrt(dxp * dxp + dyp * dyp) / Math.Max(1, diag);
                            f = p.CellDriver == 9 ? 0.5 + 0.5 * Math.Cos(2 * Math.PI * freq * 4 * rr)
                                : 0.5 + 0.5 * Math.Sin(Math.Atan2(dyp, dxp) * 2 + 2 * Math.PI * freq * 3 * rr);
                            break;
                        }
                    // The guide driver is 1 on a guide, falling by smoothstep to 0 at GuideReach.
                    // With no guides every cell gets 1.
                    case 11: // your lines and shapes - the map is the distance to them
                        if (!guide.Any) f = 1;
                        else
                        {
                            double fg = Math.Min(1, gd / gReach);
                            f = 1 - fg * fg * (3 - 2 * fg);
                        }
                        break;
                    // Driver 7 (uniform) and any number without a case of its own give 1.
                    default: f = 1; break;
                }
                // The inversion is applied before the value is stored, so benches and planters see
                // the inverted value too.
                if (p.CellInvert) f = 1 - f;
                c.F = f;
                // The scale maps the value between ScaleMin and ScaleMax and is clamped to 0.05..1
                // of the cell.
                double scale = Math.Max(0.05, Math.Min(1, p.ScaleMin + (p.ScaleMax - p.ScaleMin) * f));
                // The closing lines multiply the scale at this spot. A factor under 0.05 drops the
                // cell altogether.
                if (close != null)
                {
                    double cf = close.Factor(ce.X - bx0, ce.Y - by0);
                    if (cf < 0.05) continue;
                    scale *= cf;
                }
                // innerArea and the perimeter give the cell's thickness, width = 2·area/perimeter,
                // which limits the wall ring below.
                double innerArea = Math.Abs(SketchModel.SignedArea(c.Outer));
                double persM = 0;
                for (int g = 0; g < c.Outer.Count; g++)
                    persM += SketchModel.Dist(c.Outer[g], c.Outer[(g + 1) % c.Outer.Count]);
                double width = persM > 1e-6 ? 2 * innerArea / persM : 0;
                // The inset that shrinks the area to about scale² of it is area·(1 −
                // scale²)/perimeter, plus half the gap. A 1 m square at scale 0.8 with a 5 cm gap
                // is inset by 0.09 + 0.025 = 0.115 m.
                double wall = (persM > 1e-6 ? innerArea * (1 - scale * scale) / persM : 0) + Math.Max(0, p.CellGap) / 2;
                List<Pt2> outer = c.Outer;
                // Under 1 mm no inset is made, and the clipped outline is used as it is.
                if (wall > 0.001)
                {
                    var sub = HeightField.Offset(new List<List<Pt2>> { c.Outer }, -wall);
                    outer = null; double best = 0;
                    foreach (var s2 in sub)
                    {
                        double ar = Math.Abs(SketchModel.SignedArea(s2));
                        if (ar > best) { best = ar; outer = s2; }
                    }
                    // Of the inset's parts the largest is kept; under 0.02 m² the cell is dropped.
                    if (outer == null || best < 0.02) continue;
                    if (SketchModel.SignedArea(outer) < 0) outer.Reverse();
                }
                c.Outer = outer;
                var surf2 = Surface(pc, p.Smooth);
                // minZ is the lowest ground under the final outline's vertices, so a block's foot
                // reaches into the slope.
                double minZ = double.MaxValue;
                foreach (var q in outer)
                    minZ = Math.Min(minZ, surf2(q.X, q.Y));
                double surfZ = ht[i];
                // the output: walls, solid blocks, voids, or mixed by the value
                int kind = p.CellOutput == 3 ? (f >= p.MixThreshold ? 1 : 2) : Math.Max(0, Math.Min(2, p.CellOutput));
                // For CellOutput 3, values at or above MixThreshold become blocks and the rest
                // voids; other outputs are clamped to 0..2.
                c.Kind = kind;
                // The wall ring is at most 40 % of the cell's thickness, so an inset of rimW
                // leaves room.
                double rimW = Math.Max(0, Math.Min(width * 0.4, p.CellWall));
                if (kind == 2)
                {
                    // Void depth runs from VoidMin at value 0 to VoidMax at 1, and is at least 2
                    // cm.
                    double depth = Math.Max(0.02, p.VoidMin + (p.VoidMax - p.VoidMin) * f);
                    // a void on untouched flat ground starts at the floor level, elsewhere at
                    // the lowest ground under it
                    {
                        var mySt = pc.Sculpt;
                        // A void on untouched ground, or where a floor-level piece has no sculpt
                        // height under it, opens at the floor level, 0. Elsewhere it opens at the
                        // lowest ground under its outline.
                        bool onFlat = Untouched(pc) || (FlatBase(pc) && Math.Abs(SculptAt(mySt, ce.X, ce.Y)) < 0.01);
                        c.Z0 = 0;
                        // Z1 is the void's rim level and PitZ its bottom, depth below the rim.
                        c.Z1 = onFlat ? 0 : minZ;
                        c.PitZ = c.Z1 - depth;
                        // A void gets an inner outline inset by the wall width only when the wall
                        // is over 1.5 cm and the inset keeps over 0.01 m².
                        if (rimW > 0.015)
                        {
                            var iw = LayoutEngine.Inset(outer, rimW);
                            if (iw.Count >= 3 && Math.Abs(SketchModel.SignedArea(iw)) > 0.01) c.Inner = iw;
                        }
                    }
                }
                else
                {
                    // Blocks and walls start 5 cm below the lowest ground under them and rise to
                    // the ground at the centroid plus CellMin..CellMax by value.
                    c.Z0 = minZ - 0.05;
                    c.Z1 = surfZ + p.CellMin + (p.CellMax - p.CellMin) * f;
                    // walls: the cell inset to a ring; too thin to ring, it stays a block
                    if (kind == 0)
                    {
                        // The wall's inner outline is inset by the wall width, at least 2 cm.
                        // Under three points or 0.01 m² the cell stays a solid block.
                        var iw = LayoutEngine.Inset(outer, Math.Max(0.02, rimW));
                        if (iw.Count < 3 || Math.Abs(SketchModel.SignedArea(iw)) < 0.01) { c.Kind = 1; }
                        else c.Inner = iw;
                    }
                }
                result.Add(c);
            }
            return result;
        }

        /// <summary>Which pieces get the material pattern, per the scope and what the pieces are.</summary>
        public static bool Gets(LandscapeParameters p, LandPiece pc, List<LandPiece> pieces)
        {
            // A zone's own Pattern setting, 1 on or 2 off, overrides the scope.
            if (pc.Zone != null && pc.Zone.Pattern == 1) return true;     // pattern always on here
            if (pc.Zone != null && pc.Zone.Pattern == 2) return false;    // pattern always off here
            // anyIsland applies to the whole list, so whether the scope "islands only" applies
            // depends on the other pieces.
            bool anyIsland = false;
            foreach (var q in pieces) if (q.Island) { anyIsland = true; break; }
            // PatternOn 1 limits the pattern to islands, but only when any island exists;
            // otherwise it falls through to the default rule.
            if (p.PatternOn == 1 && anyIsland) return pc.Island;
            // PatternOn 2 keeps the pattern off islands.
            if (p.PatternOn == 2 && pc.Island) return false;
            // By default the pattern goes on shaped ground, and on flat zones too when CellsOnFlat
            // is set.
            return pc.Zone.Profile != LandProfile.Flat || p.CellsOnFlat;
        }
        public static List<List<Pt2>> HolesOf(List<LandCell> cells, int piece)
        {
            // The void cells of one piece, which Ground cuts out of that piece's soil.
            var holes = new List<List<Pt2>>();
            foreach (var c in cells)
                if (c.Kind == 2 && c.Piece == piece) holes.Add(c.Outer);
            return holes;
        }

        /// <summary>The built-in pattern examples: resets the pattern settings, then sets
        /// those of example i.</summary>
        public static void ApplyExample(LandscapeParameters p, int i)
        {
            // the common starting values
            p.CellOutput = 0; p.CellDriver = 0; p.CellSize = 1.4; p.CellAngle = 0; p.CellGap = 0.05;
            // The shared starting values are set first, so each example only changes what differs
            // and no value from an earlier example lingers.
            p.ScaleMin = 0.55; p.ScaleMax = 1.0; p.CellMin = 0.15; p.CellMax = 1.6;
            p.VoidMin = 0.3; p.VoidMax = 1.2; p.MixThreshold = 0.5; p.CellWall = 0.08;
            p.AttX = 0.5; p.AttY = 0.5; p.AttR = 0.6; p.DriverAngle = 0; p.Frequency = 1.5; p.CellInvert = false;
            p.CellsOnFlat = true;
            p.CellMaterial = "Pelvatra - Fair-faced Concrete"; p.VoidMaterial = "Pelvatra - Water";
            // Each case number matches the entry of the same index in PatternExampleNames.
            switch (i)
            {
                // Cases 0 to 22 and 24 to 30 have their own settings. Number 23 and any other
                // number take the default branch, a Voronoi mix driven by height.
                case 0: p.CellMode = 1; p.CellSize = 1.6; p.CellMin = 0.2; p.CellMax = 1.8; break;               // hex planters follow the hill
                case 1: p.CellMode = 4; p.CellOutput = 2; p.CellSize = 2.2; p.ScaleMin = 0.45; p.ScaleMax = 0.8;
                    p.CellDriver = 3; p.VoidMin = 0.4; p.VoidMax = 1.0; p.VoidMaterial = "Pelvatra - Grass";
                    p.CellWall = 0.10; break;
                case 2: p.CellMode = 2; p.CellOutput = 1; p.CellSize = 0.9; p.CellGap = 0.08; p.CellDriver = 2;
                    p.CellMin = 0.05; p.CellMax = 0.9; p.ScaleMin = 0.3; p.ScaleMax = 1.0; break;                // pixel plinths
                case 3: p.CellMode = 6; p.CellOutput = 2; p.CellSize = 2.4; p.CellDriver = 1; p.AttR = 0.45;
                    p.ScaleMin = 0.2; p.ScaleMax = 0.95; p.VoidMin = 0.1; p.VoidMax = 1.5; p.VoidMaterial = "Pelvatra - Gravel";
                    p.CellWall = 0; break;
                case 4: p.CellMode = 1; p.CellOutput = 2; p.CellSize = 1.8; p.CellDriver = 6; p.CellInvert = true;
                    p.ScaleMin = 0.15; p.ScaleMax = 0.9; p.VoidMin = 0.2; p.VoidMax = 0.6; break;                // water along the edge
                // This example uses driver 7, which gives every cell the value 1, so all stripes
                // share one scale and height.
                case 5: p.CellMode = 9; p.CellOutput = 1; p.CellSize = 2.4; p.ScaleMin = 0.35; p.ScaleMax = 0.6;
                    p.CellMin = 0.45; p.CellMax = 0.45; p.CellDriver = 7; p.CellMaterial = "Pelvatra - Warm Timber"; break;
                case 6: p.CellMode = 5; p.CellOutput = 1; p.CellSize = 2.4; p.CellGap = 0.04; p.ScaleMin = 1.0;
                    p.CellDriver = 0; p.CellMin = 0; p.CellMax = 1.2; p.CellMaterial = "Pelvatra - Limestone"; break;
                case 7: p.CellMode = 6; p.CellOutput = 2; p.CellSize = 2.2; p.CellDriver = 4; p.ScaleMin = 0.5; p.ScaleMax = 0.9;
                    p.VoidMin = 0.25; p.VoidMax = 0.45; p.CellWall = 0.12; p.CellMaterial = "Pelvatra - Limestone"; break;
                case 8: p.CellMode = 7; p.CellOutput = 1; p.CellSize = 2; p.CellGap = 0.25; p.CellDriver = 4;
                    p.ScaleMin = 0.6; p.ScaleMax = 1; p.CellMin = 0.4; p.CellMax = 0.5; p.CellMaterial = "Pelvatra - GRC Stone"; break;
                case 9: p.CellMode = 4; p.CellOutput = 0; p.CellSize = 2; p.CellDriver = 3; p.Frequency = 1.2;
                    p.CellMin = 0.2; p.CellMax = 1.4; p.ScaleMin = 0.75; p.ScaleMax = 1; break;                  // organic noise slabs
                case 10: p.CellMode = 2; p.CellOutput = 3; p.CellSize = 1.6; p.CellDriver = 3; p.CellGap = 0.12;
                    p.MixThreshold = 0.55; p.CellMin = 0.2; p.CellMax = 1.0; p.VoidMin = 0.3; p.VoidMax = 0.6; break; // mix: plinths + pools
                case 11: p.CellMode = 10; p.CellOutput = 1; p.CellSize = 1.2; p.CellGap = 0.02; p.ScaleMin = 1;
                    p.CellDriver = 4; p.CellMin = 0.02; p.CellMax = 0.25; p.CellMaterial = "Pelvatra - White Marble"; break;  // cubes
                case 12: p.CellMode = 11; p.CellOutput = 1; p.CellSize = 1.6; p.CellGap = 0.10; p.CellDriver = 0;
                    p.CellMin = 0.05; p.CellMax = 0.60; p.CellMaterial = "Pelvatra - Warm Timber"; break;         // herringbone steps
                case 13: p.CellMode = 3; p.CellOutput = 2; p.CellSize = 2.6; p.CellDriver = 1; p.ScaleMin = 0.3; p.ScaleMax = 0.85;
                    p.VoidMaterial = "Pelvatra - Grass"; break;                                                    // triangle pits around the point
                case 14: p.CellMode = 6; p.CellOutput = 0; p.CellSize = 1.8; p.CellDriver = 5; p.Frequency = 2;
                    p.CellMin = 0.1; p.CellMax = 1.2; p.ScaleMin = 0.6; p.ScaleMax = 1; break;                    // waved circles
                case 15: p.CellMode = 2; p.CellOutput = 2; p.CellSize = 3.0; p.CellGap = 0.3; p.CellDriver = 2;
                    p.DriverAngle = 30; p.ScaleMin = 0.25; p.ScaleMax = 0.9; p.VoidMaterial = "Pelvatra - Sand"; break; // steps of planting
                case 16: p.CellMode = 1; p.CellOutput = 3; p.CellSize = 1.6; p.CellDriver = 1; p.MixThreshold = 0.45; p.AttR = 0.5; break; // blended relief around the point
                case 17: p.CellMode = 6; p.CellOutput = 2; p.CellSize = 5; p.ScaleMin = 0.35; p.ScaleMax = 0.35;
                    p.CellDriver = 7; p.VoidMin = 0.6; p.VoidMax = 0.6; p.VoidMaterial = "Pelvatra - Soil"; p.CellWall = 0.15; break; // wells
                case 18: p.CellMode = 8; p.CellOutput = 2; p.CellSize = 2.4; p.CellAngle = 20; p.ScaleMin = 0.25; p.ScaleMax = 0.7;
                    p.CellDriver = 5; p.VoidMaterial = "Pelvatra - Grass"; break;                                  // waves across
                case 19: p.CellMode = 2; p.CellOutput = 1; p.CellSize = 0.6; p.CellGap = 0.03; p.CellDriver = 4;
                    p.CellMin = 0; p.CellMax = 0.35; p.ScaleMin = 1; break;                                       // micro squares
                case 20: p.CellMode = 9; p.CellOutput = 2; p.CellSize = 3; p.ScaleMin = 0.5; p.ScaleMax = 0.85;
                    p.CellDriver = 3; p.VoidMaterial = "Pelvatra - Sand"; p.CellWall = 0; break;                   // organic stripes of planting
                case 21: p.CellMode = 2; p.CellOutput = 1; p.CellSize = 1.2; p.CellGap = 0.1; p.CellDriver = 1;
                    p.AttR = 0.5; p.CellMin = 0.02; p.CellMax = 2.4; p.ScaleMin = 0.4; p.ScaleMax = 1; break;      // rising to the point
                case 22: p.CellMode = 1; p.CellOutput = 0; p.CellSize = 1.4; p.CellDriver = 6; p.CellInvert = true;
                    p.CellMin = 0.1; p.CellMax = 1.5; break;                                                      // hex walls rising at the edge
                case 24: p.CellMode = 12; p.CellOutput = 1; p.CellSize = 2.0; p.CellGap = 0.06; p.CellDriver = 1;
                    p.AttR = 0.6; p.ScaleMin = 0.75; p.ScaleMax = 1; p.CellMin = 0.03; p.CellMax = 0.9;
                    p.CellMaterial = "Pelvatra - White Marble"; break;                                             // stars rising to the point
                case 25: p.CellMode = 13; p.CellOutput = 1; p.CellSize = 1.2; p.CellGap = 0.05; p.CellDriver = 9; p.Frequency = 1.5;
                    p.ScaleMin = 1; p.CellMin = 0.02; p.CellMax = 0.45; p.CellMaterial = "Pelvatra - Limestone"; break; // rings rippling from the point
                case 26: p.CellMode = 14; p.CellOutput = 1; p.CellSize = 2.2; p.CellGap = 0.08; p.CellDriver = 10; p.Frequency = 1;
                    p.ScaleMin = 0.9; p.ScaleMax = 1; p.CellMin = 0.02; p.CellMax = 0.6; p.CellMaterial = "Pelvatra - GRC Stone"; break; // sunburst
                case 27: p.CellMode = 15; p.CellOutput = 2; p.CellSize = 1.6; p.CellDriver = 9; p.Frequency = 1.2;
                    p.ScaleMin = 0.4; p.ScaleMax = 0.95; p.VoidMin = 0.15; p.VoidMax = 0.6; p.VoidMaterial = "Pelvatra - Water";
                    p.CellWall = 0.06; break;                                                                      // sunflower pools of water
                case 28: p.CellMode = 16; p.CellOutput = 1; p.CellSize = 2.0; p.CellGap = 0.06; p.CellDriver = 2;
                    p.DriverAngle = 90; p.ScaleMin = 1; p.CellMin = 0.05; p.CellMax = 1.4; p.CellMaterial = "Pelvatra - Terracotta"; break; // fish-scale terraces
                case 29: p.CellMode = 17; p.CellOutput = 1; p.CellSize = 1.2; p.CellGap = 0.02; p.CellDriver = 7;
                    p.ScaleMin = 1; p.CellMin = 0.12; p.CellMax = 0.12; p.CellMaterial = "Pelvatra - Warm Timber"; break; // timber basket deck
                case 30: p.CellMode = 2; p.CellOutput = 1; p.CellSize = 1.3; p.CellGap = 0.10; p.CellDriver = 10; p.Frequency = 1.4;
                    p.ScaleMin = 0.5; p.ScaleMax = 1; p.CellMin = 0.02; p.CellMax = 1.8; p.CellMaterial = "Pelvatra - Fair-faced Concrete"; break; // spiral plinths
                // The mixed Voronoi height blend, which is example 23, and any other number.
                default: p.CellMode = 4; p.CellOutput = 3; p.CellSize = 2.6; p.CellDriver = 0; p.MixThreshold = 0.5;
                    p.CellMin = 0.3; p.CellMax = 1.2; p.VoidMin = 0.3; p.VoidMax = 0.9; p.VoidMaterial = "Pelvatra - Grass"; break; // height blend
            }
        }

        /// <summary>
        /// True when the paving is driven by points: driver 2, or the design's own driver for
        /// designs 3 and 4, which start from an attractor.
        /// </summary>
        public static bool PavePointed(int design, int driver)
        { return driver == 2 || (driver == 0 && (design == 3 || design == 4)); }
        /// <summary>
        /// Also true for the drivers centred on a point: radial, ripples, spiral, sunburst (9–12)
        /// and fade (14).
        /// </summary>
        public static bool PaveCentred(int design, int driver)
        { return PavePointed(design, driver) || (driver >= 9 && driver <= 12) || driver == 14; }
        /// <summary>
        /// True for the drivers that use a frequency or noise scale, and for design 6 on its own
        /// driver, which starts from a wave.
        /// </summary>
        public static bool PaveWavy(int design, int driver)
        { return driver == 3 || driver == 4 || driver == 10 || driver == 11
            || driver == 15 || driver == 16 || driver == 17 || driver == 18 || driver == 19
            || (driver == 0 && design == 6); }

        /// <summary>The facade settings each pavement design starts from.</summary>
        public static FacadeParameters PaveDefaults(int design)
        {
            // Each design number matches PaveNames. Design 0 and any other number get default
            // facade parameters.
            switch (design)
            {
                case 1: return new FacadeParameters { Pattern = PatternType.Uniform, CellWidth = 0.6, GapX = 0.003, Roundness = 1,
                    Material = "Pelvatra - White Marble", Material2 = "Pelvatra - Black Marble", JointMaterial = "Pelvatra - Grey Granite" };
                case 2: return new FacadeParameters { Pattern = PatternType.Uniform, CellWidth = 3, BarWidth = 0.18, GapX = 0.01,
                    Material = "Pelvatra - Limestone", Material2 = "Pelvatra - Grey Granite", JointMaterial = "Pelvatra - Grey Granite" };
                case 3: return new FacadeParameters { Pattern = PatternType.Attractor, AttractorRadius = 0.45, CellWidth = 0.6, GapX = 0.04,
                    MinSize = 0.45, MaxSize = 0.98, Roundness = 0.1, JointFill = true, TreePitSpacing = 0,
                    Material = "Pelvatra - Limestone", Material2 = "Pelvatra - Sandstone", JointMaterial = "Pelvatra - Grass" };
                case 4: return new FacadeParameters { Pattern = PatternType.Attractor, AttractorRadius = 0.5, CellWidth = 0.6, GapX = 0.012,
                    Jitter = 1, Roundness = 0, JointFill = true,
                    Material = "Pelvatra - White Marble", Material2 = "Pelvatra - Limestone", JointMaterial = "Pelvatra - Grass" };
                case 5: return new FacadeParameters { Pattern = PatternType.Random, CellWidth = 1.5, GapX = 0.08, MixShare = 0.5, JointFill = true,
                    Material = "Pelvatra - Limestone", Material2 = "Pelvatra - Sandstone", JointMaterial = "Pelvatra - Grass" };
                case 6: return new FacadeParameters { Pattern = PatternType.Wave, Frequency = 1.2, CellWidth = 0.9, GapX = 0.008,
                    VoidThreshold = 0.55, MixShare = 0, JointFill = true,
                    Material = "Pelvatra - Limestone", Material2 = "Pelvatra - Sandstone", JointMaterial = "Pelvatra - Grass" };
                case 7: return new FacadeParameters { Pattern = PatternType.Uniform, CellWidth = 0.32, GapX = 0, MixShare = 0.3, JointFill = true,
                    Material = "Pelvatra - Limestone", Material2 = "Pelvatra - Sandstone", JointMaterial = "Pelvatra - Grass" };
                case 8: return new FacadeParameters { Pattern = PatternType.GradientHorizontal, CellWidth = 1, GapX = 0.006, Seed = 21,
                    Material = "Pelvatra - Limestone", Material2 = "Pelvatra - Grey Granite", JointMaterial = "Pelvatra - Grass" };
                default: return new FacadeParameters();
            }
        }

        /// <summary>Resets the pavement settings to the chosen design's own.</summary>
        public static void ApplyPaveDefaults(LandscapeParameters p)
        {
            // The fractions in the design's defaults are stored as percents, the driver is reset
            // to the design's own and the scale to 100 %.
            var d = PaveDefaults(p.Pave);
            p.PaveSize = d.CellWidth;
            p.PaveJoint = d.GapX;
            p.PaveVary = d.Jitter * 100;
            p.PaveMix = d.MixShare * 100;
            p.PaveDriver = 0;
            p.PaveFreq = d.Frequency;
            p.PaveAttR = d.AttractorRadius;
            p.PaveRound = d.Roundness * 100;
            p.PaveBar = d.BarWidth;
            p.PaveMinSize = d.MinSize * 100;
            p.PaveMaxSize = d.MaxSize * 100;
            p.PaveRot0 = d.MinRotation;
            p.PaveRot1 = d.MaxRotation;
            p.PaveThreshold = d.VoidThreshold * 100;
            p.PaveScale = 100;
            p.PaveInvert = false;
            p.PaveMaterial = d.Material;
            p.PaveMaterial2 = d.Material2;
            p.PaveJointMaterial = d.JointMaterial;
            p.PaveSeed = d.Seed;
        }

        private static PatternType PaveField(int driver, PatternType own)
        {
            // Driver 0, and any number outside the table, keep the design's own pattern; any other
            // driver replaces it. Driver 1 maps to Uniform.
            if (driver > 0 && driver < PaveDriverTypes.Length) return PaveDriverTypes[driver];
            return own;
        }

        /// <summary>The pavement laid out over the floor's box, cut to the pieces it goes on
        /// and set on their ground.</summary>
        private static List<LandCell> PavingCells(LandscapeParameters p, List<LandPiece> pieces)
        {
            // Pavement numbers outside 1..8 give no paving.
            var res = new List<LandCell>();
            // With no pieces, or no floor loops, the result is empty.
            if (p.Pave <= 0 || p.Pave >= PaveEngine.Length || pieces == null || pieces.Count == 0) return res;
            var floor = FloorLoops(p);
            if (floor.Count == 0) return res;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var l in floor) foreach (var q in l)
            { x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X); y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y); }
            // The paving is laid out over the floor's box from (0,0), at least 0.5 m each way,
            // then shifted to the box corner.
            double w = Math.Max(0.5, x1 - x0), h = Math.Max(0.5, y1 - y0);
            var fp = PaveDefaults(p.Pave);
            // The facade paving engine does the layout. The pavement's settings are copied in,
            // with percents turned into fractions and clamped.
            fp.Type = FacadeType.Paving;
            fp.PaveStyle = PaveEngine[p.Pave];
            fp.CellWidth = Math.Max(0.1, p.PaveSize);
            fp.CellHeight = fp.CellWidth;
            fp.GapX = Math.Max(0, p.PaveJoint);
            fp.GapY = fp.GapX;
            fp.PanelDepth = Math.Max(0.01, p.PaveThickness);
            fp.Offset = 0;
            // Percents are divided by 100 and clamped; for example, PaveVary 30 becomes a jitter
            // of 0.3.
            fp.Jitter = Math.Max(0, Math.Min(1, p.PaveVary / 100.0));
            fp.MixShare = Math.Max(0, Math.Min(1, p.PaveMix / 100.0));
            fp.Seed = p.PaveSeed;
            fp.PatAngle = p.PaveAngle;
            // A nonzero driver replaces the design's own field.
            fp.Pattern = PaveField(p.PaveDriver, fp.Pattern);
            fp.AttractorX = p.PaveAttX;
            fp.AttractorY = p.PaveAttY;
            fp.AttractorRadius = Math.Max(0.05, p.PaveAttR);
            fp.Frequency = Math.Max(0.1, p.PaveFreq);
            fp.Roundness = Math.Max(0, Math.Min(1, p.PaveRound / 100.0));
            fp.BarWidth = Math.Max(0.02, p.PaveBar);
            fp.MinSize = Math.Max(0, Math.Min(1, p.PaveMinSize / 100.0));
            fp.MaxSize = Math.Max(0, Math.Min(1, p.PaveMaxSize / 100.0));
            fp.MinRotation = p.PaveRot0;
            fp.MaxRotation = p.PaveRot1;
            fp.VoidThreshold = Math.Max(0.05, Math.Min(0.95, p.PaveThreshold / 100.0));
            fp.PatScale = Math.Max(0.05, p.PaveScale / 100.0);
            fp.Invert = p.PaveInvert;
            fp.PlanterSize = Math.Max(0.5, Math.Min(6, p.PavePlanter));
            if (p.PavePoints != null && p.PavePoints.Count > 0) fp.MorePoints = p.PavePoints;
            // The layout is in box-local coordinates; an empty or null layout gives no paving.
            var layout = LayoutEngine.Paving(fp, w, h);
            if (layout == null || layout.Pieces.Count == 0) return res;
            double thick = Math.Max(0.01, p.PaveThickness);

            // per piece: its ground, its outline to clip to (empty when it gets no paving) and its box
            var surfs = new List<Func<double, double, double>>();
            var clips = new List<PathsD>();
            var boxes = new List<double[]>();
            // Per piece this holds its ground function (null on untouched ground, which reads as
            // 0), its outline to clip to (empty where PaveWhere excludes it) and its box.
            for (int k = 0; k < pieces.Count; k++)
            {
                var pc = pieces[k];
                // The PaveWhere rule is the same as TreeWhere in WhereOk.
                bool on = WhereOk(p.PaveWhere, pc);
                surfs.Add(on && !Untouched(pc) ? Surface(pc, p.Smooth) : null);
                var clip = new PathsD();
                double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
                if (on)
                    foreach (var l in pc.Loops)
                    {
                        var path = new PathD();
                        foreach (var q in l)
                        {
                            path.Add(new PointD(q.X, q.Y));
                            bx0 = Math.Min(bx0, q.X); bx1 = Math.Max(bx1, q.X); by0 = Math.Min(by0, q.Y); by1 = Math.Max(by1, q.Y);
                        }
                        clip.Add(path);
                    }
                clips.Add(clip);
                boxes.Add(new[] { bx0, by0, bx1, by1 });
            }

            // Each layout piece is shifted into plan coordinates, has its own hole cut out, and is
            // clipped to every piece it meets.
            foreach (var pz in layout.Pieces)
            {
                if (pz.Outer == null || pz.Outer.Count < 3) continue;
                var outline = new PathD(pz.Outer.Count);
                double ux0 = double.MaxValue, uy0 = double.MaxValue, ux1 = double.MinValue, uy1 = double.MinValue;
                foreach (var q in pz.Outer)
                {
                    double gx = x0 + q.X, gy = y0 + q.Y;
                    outline.Add(new PointD(gx, gy));
                    ux0 = Math.Min(ux0, gx); ux1 = Math.Max(ux1, gx); uy0 = Math.Min(uy0, gy); uy1 = Math.Max(uy1, gy);
                }
                var shape = new PathsD { outline };
                // A layout piece with a hole is turned into a ring before clipping.
                if (pz.Hole != null && pz.Hole.Count >= 3)
                {
                    var hole = new PathD(pz.Hole.Count);
                    foreach (var q in pz.Hole) hole.Add(new PointD(x0 + q.X, y0 + q.Y));
                    shape = Clipper.Difference(shape, new PathsD { hole }, FillRule.NonZero);
                }
                double area = Math.Abs(Clipper.Area(shape));
                if (area < 1e-5) continue;
                // W0 lifts the paving piece, and its own depth, when set, replaces the paving
                // thickness.
                double lift = pz.W0;
                double depth = pz.Depth > 0 ? pz.Depth : thick;
                // Layout material 1 gives Mat 7, material 2 gives Mat 8, and anything else gives
                // Mat 6.
                int mat = pz.Mat == 1 ? 7 : pz.Mat == 2 ? 8 : 6;
                for (int k = 0; k < pieces.Count; k++)
                {
                    if (clips[k].Count == 0) continue;
                    var bb = boxes[k];
                    // Pieces whose box misses this paving piece's box are skipped before clipping.
                    if (ux1 < bb[0] || ux0 > bb[2] || uy1 < bb[1] || uy0 > bb[3]) continue;
                    var cut = Clipper.Intersect(shape, clips[k], FillRule.NonZero);
                    if (cut.Count == 0) continue;
                    var outs = new List<List<Pt2>>();
                    var ins = new List<List<Pt2>>();
                    // Counter-clockwise parts of the clip are outlines and clockwise ones holes
                    // (reversed to counter-clockwise); parts under 1e-4 m² are dropped.
                    foreach (var path in cut)
                    {
                        var poly = new List<Pt2>(path.Count);
                        foreach (var q in path) poly.Add(new Pt2(q.x, q.y));
                        double sa = SketchModel.SignedArea(poly);
                        if (Math.Abs(sa) < 1e-4) continue;
                        if (sa > 0) outs.Add(poly);
                        else { poly.Reverse(); ins.Add(poly); }
                    }
                    var surf = surfs[k];
                    foreach (var o in outs)
                    {
                        double oa = Math.Abs(SketchModel.SignedArea(o));
                        // Scraps are dropped only when under 2 % of the paving piece and under
                        // 0.004 m².
                        if (oa < area * 0.02 && oa < 0.004) continue;
                        double zMin = 0, zMax = 0;
                        // On shaped ground each piece spans the lowest to the highest ground under
                        // its vertices. On untouched ground both stay 0.
                        if (surf != null)
                        {
                            zMin = double.MaxValue; zMax = double.MinValue;
                            foreach (var q in o)
                            {
                                double z = surf(q.X, q.Y);
                                zMin = Math.Min(zMin, z); zMax = Math.Max(zMax, z);
                            }
                        }
                        var cell = new LandCell { Outer = o, Kind = 1, Piece = k, F = pz.F, Mat = mat };
                        // On shaped ground the bottom sits 2 cm under the lowest point; the top is
                        // the highest ground plus lift plus depth, so a tilted stone stays level
                        // on top.
                        cell.Z0 = (surf != null ? zMin - 0.02 : 0) + lift;
                        cell.Z1 = zMax + lift + depth;
                        // Exactly one outline with exactly one hole becomes a ring (Kind 0).
                        if (outs.Count == 1 && ins.Count == 1) { cell.Inner = ins[0]; cell.Kind = 0; }
                        res.Add(cell);
                    }
                }
            }
            return res;
        }

        /// <summary>Adds the pavement, leaving out what meets a planter or a void.</summary>
        private static void AddPaving(LandscapeParameters p, List<LandPiece> pieces, List<LandCell> cells)
        {
            // The paving is built whole and then filtered against what is already on the floor.
            var pave = PavingCells(p, pieces);
            if (pave.Count == 0) return;
            var keepOut = new List<List<Pt2>>();
            // Paving is dropped where it meets planter walls, soil or voids. Seats and benches
            // (Mat 5) are not included, so paving runs under them.
            foreach (var c in cells)
                if (c.Mat == 3 || c.Mat == 4 || c.Kind == 2) keepOut.Add(c.Outer);
            if (keepOut.Count > 0)
            {
                var kept = new List<LandCell>(pave.Count);
                foreach (var c in pave)
                {
                    bool hit = false;
                    foreach (var k in keepOut) if (LayoutEngine.PolysOverlap(c.Outer, k)) { hit = true; break; }
                    if (!hit) kept.Add(c);
                }
                pave = kept;
            }
            cells.AddRange(pave);
            // The count is logged after filtering.
            Log.Write("landscape paving: " + pave.Count + " pieces");
        }

        public static bool IsGround(SketchShape s)
        {
            // A null shape counts as ground.
            return s == null || s.Use == UseGround;
        }

        /// <summary>The drawn sculpts: spots (closed shapes raised or sunk inside) and lines
        /// (banks along a stroke, from one height to another).</summary>
        public static List<LandSculpt> Sculpts(LandscapeParameters p)
        {
            // Spots (Use 2) and lines (Use 3) become sculpts; other shapes are skipped.
            var res = new List<LandSculpt>();
            foreach (var s in p.Shapes)
            {
                // Shapes with other uses are left to Pieces and GuidesOf.
                if (s.Use != UseSpot && s.Use != UseLine) continue;
                var pts = SketchModel.Outline(s, 0.25);
                // A spot drawn as an open shape is treated as a line.
                bool line = s.Use == UseLine || !s.Closed;
                // Lines need two points and spots three, after sampling at 0.25 m.
                if (pts.Count < 2 || !line && pts.Count < 3) continue;
                // A spot rises to Peak. A line runs from Peak at its start to Base at its end, and
                // BumpNames' range clamps the style.
                var k = new LandSculpt { Line = line, Closed = s.Closed, Pts = pts, H0 = s.Peak, H1 = line ? s.Base : s.Peak,
                    Style = Math.Max(0, Math.Min(BumpNames.Length - 1, s.Style)) };
                // A line's bank reaches R either side: the shape's R when positive, otherwise 3 m,
                // and at least 0.2. Spots have R 0.
                k.R = line ? Math.Max(0.2, s.R > 0 ? s.R : 3) : 0;
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (var q in pts) { x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X); y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y); }
                // The box, grown by R, lets SculptAt skip far sculpts quickly.
                k.X0 = x0 - k.R; k.X1 = x1 + k.R; k.Y0 = y0 - k.R; k.Y1 = y1 + k.R;
                // Along holds the running length at each vertex, including the closing segment for
                // a closed line, so SculptAt can place a point along the line.
                if (line)
                {
                    // A closed line's last segment returns to the first point, through the modulo
                    // index.
                    int n = pts.Count + (s.Closed ? 1 : 0);
                    k.Along = new double[n];
                    for (int i = 1; i < n; i++) k.Along[i] = k.Along[i - 1] + SketchModel.Dist(pts[i - 1], pts[i % pts.Count]);
                    k.Length = Math.Max(1e-6, k.Along[n - 1]);
                }
                else
                {
                    // the deepest point inside, to scale the bump to
                    double inner = 0.1;
                    // For a drawn circle the depth is its radius. For any other spot it is the
                    // largest edge distance among the 23×23 grid points inside, at least 0.1.
                    if (s.Kind == SketchKind.Circle) inner = Math.Max(0.1, s.R);
                    else
                        for (int i = 1; i < 24; i++)
                            for (int j = 1; j < 24; j++)
                            {
                                double x = x0 + (x1 - x0) * i / 24.0, y = y0 + (y1 - y0) * j / 24.0;
                                // Inner scales the spot's bump so that its deepest sampled point
                                // reaches the full height.
                                if (Inside(pts, x, y)) inner = Math.Max(inner, EdgeDist(pts, x, y, true));
                            }
                    k.Inner = inner;
                }
                res.Add(k);
            }
            return res;
        }

        private static bool Inside(List<Pt2> l, double x, double y)
        {
            // This is the even-odd ray crossing test for one polygon.
            bool inside = false;
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                if (((l[i].Y > y) != (l[j].Y > y))
                    && (x < (l[j].X - l[i].X) * (y - l[i].Y) / (l[j].Y - l[i].Y) + l[i].X))
                    inside = !inside;
            return inside;
        }

        private static double EdgeDist(List<Pt2> l, double x, double y, bool closed)
        {
            double best = double.MaxValue;
            var pt = new Pt2(x, y);
            // Closed lists include the segment from the last point back to the first.
            int n = closed ? l.Count : l.Count - 1;
            for (int i = 0; i < n; i++)
            {
                double t;
                best = Math.Min(best, SketchModel.SegDist(pt, l[i], l[(i + 1) % l.Count], out t));
            }
            return best;
        }

        /// <summary>Height share of a bump at t (0 = its top, 1 = its foot).</summary>
        public static double Bump(int style, double t)
        {
            // The bump is 0 at t 1 and beyond, and t below 0 counts as the top.
            if (t >= 1) return 0;
            if (t < 0) t = 0;
            switch (style)
            {
                // Sharp peak: (1 − t)^1.6, steepest at the top.
                case 1: return Math.Pow(1 - t, 1.6);
                case 2:
                    {
                        // Mesa: full height over the inner half, then a smoothstep down to 0 at
                        // the foot.
                        if (t < 0.5) return 1;
                        double u = (t - 0.5) / 0.5;
                        return 1 - u * u * (3 - 2 * u);
                    }
                case 3:
                    {
                        // Ring: a cosine bump centred at t 0.62 and 0.38 wide each side. It is 0
                        // at the top (t up to 0.24) and 1 at 0.62.
                        double u = Math.Abs(t - 0.62) / 0.38;
                        return u >= 1 ? 0 : 0.5 * (1 + Math.Cos(Math.PI * u));
                    }
                // Terraces: the dome rounded to quarters. At t 0.3 the dome is 0.79, which becomes
                // 0.75.
                case 4: return Math.Round(0.5 * (1 + Math.Cos(Math.PI * t)) * 4) / 4;
                // Smooth dome: a half cosine, 1 at the top, 0.5 at t 0.5 and 0 at the foot.
                default: return 0.5 * (1 + Math.Cos(Math.PI * t));
            }
        }

        /// <summary>The sculpts' added height at a plan position.</summary>
        public static double SculptAt(List<LandSculpt> ss, double x, double y)
        {
            // With no sculpts the added height is 0.
            if (ss == null || ss.Count == 0) return 0;
            double h = 0;
            foreach (var k in ss)
            {
                // Sculpts whose grown box misses the point are skipped; all others are summed.
                if (x < k.X0 || x > k.X1 || y < k.Y0 || y > k.Y1) continue;
                if (!k.Line)
                {
                    // Inside a spot, t is 1 minus the edge distance over Inner, so the deepest
                    // point is the top of the bump and the edge is its foot.
                    if (Inside(k.Pts, x, y))
                        h += k.H0 * Bump(k.Style, 1 - Math.Min(1, EdgeDist(k.Pts, x, y, true) / k.Inner));
                }
                else
                {
                    double best = double.MaxValue, along = 0;
                    var pt = new Pt2(x, y);
                    // An open line has one fewer segment than points; a closed one includes the
                    // closing segment.
                    int n = k.Pts.Count - (k.Closed ? 0 : 1);
                    for (int i = 0; i < n; i++)
                    {
                        double t;
                        double d = SketchModel.SegDist(pt, k.Pts[i], k.Pts[(i + 1) % k.Pts.Count], out t);
                        // The nearest segment gives both the distance and the position along the
                        // line, interpolated within the segment.
                        if (d < best) { best = d; along = k.Along[i] + t * (k.Along[i + 1] - k.Along[i]); }
                    }
                    // Within R the bank height moves from H0 to H1 along the line and is shaped
                    // across it. For example, H0 1 and H1 3 at the middle, 1 m from a line with R
                    // 2, gives 2 × Bump(0.5) = 1 for a dome.
                    if (best < k.R)
                        h += (k.H0 + (k.H1 - k.H0) * (along / k.Length)) * Bump(k.Style, best / k.R);
                }
            }
            return h;
        }

        /// <summary>The plan area a sculpt touches.</summary>
        public static PathsD Footprint(LandSculpt k)
        {
            // The sculpt's points become one Clipper path.
            var path = new PathD(k.Pts.Count);
            foreach (var q in k.Pts) path.Add(new PointD(q.X, q.Y));
            // A spot's footprint is its own outline, united with non-zero fill so any crossing is
            // resolved.
            if (!k.Line) return Clipper.Union(new PathsD { path }, FillRule.NonZero);
            if (k.Closed) path.Add(path[0]);
            // A line's footprint is the line buffered by R with round ends; a closed line is
            // closed first so the buffer goes all the way round.
            return Clipper.InflatePaths(new PathsD { path }, k.R, JoinType.Round, EndType.Round, 2.0, 3);
        }

        public static PathsD Footprints(List<LandSculpt> ss)
        {
            var all = new PathsD();
            if (ss != null)
                foreach (var k in ss) all.AddRange(Footprint(k));
            // With no sculpts the result is an empty set; otherwise the footprints are united.
            return all.Count > 0 ? Clipper.Union(all, FillRule.NonZero) : all;
        }

        /// <summary>True for a piece between the lines that is flat at the floor level.</summary>
        public static bool FlatBase(LandPiece pc)
        {
            // A piece between the lines with a flat zone no more than 5 mm above the floor level.
            return pc != null && !pc.Island && pc.Zone != null && pc.Zone.Profile == LandProfile.Flat
                && pc.Zone.Peak <= 0.005 && pc.Zone.Edge <= 0.005;
        }

        private static void AttachSculpts(LandscapeParameters p, List<LandPiece> pieces)
        {
            // Without sculpts the pieces are left with no sculpt list.
            var all = Sculpts(p);
            if (all.Count == 0) return;
            foreach (var pc in pieces)
            {
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (var q in pc.Loops[0]) { x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X); y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y); }
                var mine = new List<LandSculpt>();
                // A sculpt goes to every piece whose outer box its grown box overlaps, so one
                // sculpt may go to several pieces; SculptAt still measures by distance.
                foreach (var k in all)
                    if (k.X1 >= x0 && k.X0 <= x1 && k.Y1 >= y0 && k.Y0 <= y1) mine.Add(k);
                // Pieces with no nearby sculpt keep their Sculpt as it was.
                if (mine.Count > 0) pc.Sculpt = mine;
            }
        }

        public static bool HasDips(LandPiece pc)
        {
            // A piece without sculpts has no dips.
            if (pc == null || pc.Sculpt == null) return false;
            foreach (var k in pc.Sculpt)
                if (k.Lowest < -0.005) return true;
            return false;
        }

        /// <summary>Height of the ground at a plan position, over whichever piece holds it.</summary>
        public static double GroundAt(List<LandPiece> pieces, double smooth, double x, double y)
        {
            // The first shaped piece holding the point gives the height. Untouched pieces and
            // points outside all pieces read 0.
            foreach (var pc in pieces)
                if (!Untouched(pc) && HeightField.SignedDistance(pc.Loops, x, y) > 0)
                    return Surface(pc, smooth)(x, y);
            // 0 is the floor level.
            return 0;
        }

        /// <summary>The footprints of the sculpts that dip below the floor level, each with the
        /// lowest ground found over it.</summary>
        public static List<KeyValuePair<List<List<Pt2>>, double>> DipCuts(LandscapeParameters p, List<LandPiece> pieces)
        {
            var res = new List<KeyValuePair<List<List<Pt2>>, double>>();
            // Only sculpts whose Lowest is below −5 mm are considered.
            foreach (var k in Sculpts(p))
            {
                if (k.Lowest >= -0.005) continue;
                var fp = Footprint(k);
                if (fp.Count == 0) continue;
                double low = 0;
                // The footprint's box is sampled on a 29×29 grid to find the lowest ground under
                // it.
                const int N = 28;
                for (int i = 0; i <= N; i++)
                    for (int j = 0; j <= N; j++)
                    {
                        double x = k.X0 + (k.X1 - k.X0) * i / (double)N, y = k.Y0 + (k.Y1 - k.Y0) * j / (double)N;
                        bool inside = false;
                        // The even-odd toggle over the footprint's paths puts points inside a
                        // footprint hole outside, and counts points on a boundary as inside.
                        foreach (var path in fp)
                            if (Clipper.PointInPolygon(new PointD(x, y), path, 2) != PointInPolygonResult.IsOutside) inside = !inside;
                        if (inside) low = Math.Min(low, GroundAt(pieces, p.Smooth, x, y));
                    }
                // A sculpt whose sampled ground never drops below −5 mm adds no cut.
                if (low >= -0.005) continue;
                // Each footprint part, with its holes, is returned with the same lowest level.
                foreach (var grp in Group(fp))
                    res.Add(new KeyValuePair<List<List<Pt2>>, double>(grp, low));
            }
            return res;
        }

        /// <summary>The floor with the given holes cut out.</summary>
        public static List<List<Pt2>> FloorLess(LandscapeParameters p, List<List<Pt2>> holes)
        {
            // The floor loops are united with even-odd, as in Pieces.
            var src = new PathsD();
            foreach (var l in FloorLoops(p)) src.Add(Path(l));
            src = Clipper.Union(src, FillRule.EvenOdd);
            // Any holes are united and cut out; without holes this returns the floor alone.
            if (holes != null && holes.Count > 0)
            {
                var hp = new PathsD();
                foreach (var h in holes) hp.Add(Path(h));
                src = Clipper.Difference(src, Clipper.Union(hp, FillRule.NonZero), FillRule.NonZero);
            }
            var res = new List<List<Pt2>>();
            // Outlines and hole paths are returned together as Clipper gives them, not grouped
            // into pieces.
            foreach (var path in src)
            {
                if (path.Count < 3) continue;
                var l = new List<Pt2>(path.Count);
                foreach (var q in path) l.Add(new Pt2(q.x, q.y));
                res.Add(l);
            }
            return res;
        }

        public static Guides GuidesOf(LandscapeParameters p)
        {
            // Only guide shapes (Use 1) are read, sampled at 0.25 m.
            var g = new Guides();
            foreach (var s in p.Shapes)
            {
                if (s.Use != UseGuide) continue;
                var pts = SketchModel.Outline(s, 0.25);
                // Closed guides with three or more points are shapes; anything else with two or
                // more points is a line.
                if (s.Closed && pts.Count >= 3) g.Shapes.Add(pts);
                else if (pts.Count >= 2) g.Lines.Add(pts);
            }
            return g;
        }

        /// <summary>Distance to the nearest guide (0 inside a guide shape), whether the point
        /// is inside a guide shape, and the distance to the nearest guide line.</summary>
        public static double GuideDistance(Guides g, double x, double y, out bool insideShape, out double toLine)
        {
            // Without any guides, both distances stay at double.MaxValue.
            insideShape = false;
            toLine = double.MaxValue;
            double best = double.MaxValue;
            foreach (var sh in g.Shapes)
            {
                // Inside a shape the distance is 0; outside, it is the distance to its edge.
                if (Inside(sh, x, y)) { insideShape = true; best = 0; }
                else best = Math.Min(best, EdgeDist(sh, x, y, true));
            }
            // Lines set both the overall distance and toLine, which PatternCells compares with the
            // path width.
            foreach (var l in g.Lines)
            {
                double d = EdgeDist(l, x, y, false);
                toLine = Math.Min(toLine, d);
                best = Math.Min(best, d);
            }
            return best;
        }

        /// <summary>
        /// Each index is a Pave value. PaveEngine maps the same index to the layout engine's paving
        /// style, and entry 0, "None", never reaches the engine.
        /// </summary>
        public static readonly string[] PaveNames = { "None", "Marble cabochon (rounded squares, dark stars)",
            "Ring joints (interlocking circles)", "Grass grid (pavers shrink towards the tree)",
            "Voronoi bloom (squares break into cells)", "Slabs and grass strips (with lawn squares)",
            "Pixel edge (planks stepping into the lawn)", "Circle and bone pavers (grass between)",
            "Plank gradient (light to dark)" };
        /// <summary>Pavement design -> the layout engine's paving style.</summary>
        private static readonly int[] PaveEngine = { -1, 0, 2, 3, 4, 5, 6, 7, 9 };
        /// <summary>
        /// These names and PaveDriverTypes are parallel, 20 entries each, indexed by PaveDriver.
        /// </summary>
        public static readonly string[] PaveDriverNames = { "As the design is made", "Even (no change)", "Around the points (trees)", "Noise (organic)",
            "Waves", "Gradient - across", "Random", "Gradient - up", "Diagonal", "Radial (from the point)",
            "Ripples (from the point)", "Spiral (from the point)", "Sunburst (from the point)", "Checker",
            "Fade from the point", "Concentric squares", "Cells (scattered points)", "Several peaks",
            "Chevron stripes", "Contour lines (terrain)" };
        /// <summary>Driver index -> the facades' own driver; driver 0 is the design's own
        /// and driver 1 holds the size still without changing the design.</summary>
        private static readonly PatternType[] PaveDriverTypes = { PatternType.Uniform, PatternType.Uniform, PatternType.Attractor,
            PatternType.Noise, PatternType.Wave, PatternType.GradientHorizontal, PatternType.Random, PatternType.GradientVertical, PatternType.Diagonal,
            PatternType.Radial, PatternType.Ripple, PatternType.Spiral, PatternType.Sunburst, PatternType.Checker, PatternType.FadeCenter,
            PatternType.Concentric, PatternType.Cellular, PatternType.Peaks, PatternType.Chevron, PatternType.Contours };

        /// <summary>
        /// Each index is a sculpt Style read by Bump.
        /// </summary>
        public static readonly string[] BumpNames = { "Smooth dome", "Sharp peak", "Flat top (mesa)", "Ring / banks (a rim around, banks along)", "Terraced steps" };

        /// <summary>
        /// These are the guide strokes from GuidesOf. Lines steer the guide driver and can clear
        /// paths, and shapes can clear whole areas.
        /// </summary>
        public class Guides
        {
            /// <summary>Lines to follow (a path, a colonnade) and closed shapes to ring
            /// (a plaza around a house), in the site's real world coordinates.</summary>
            public List<List<Pt2>> Lines = new List<List<Pt2>>();
            public List<List<Pt2>> Shapes = new List<List<Pt2>>();
            /// <summary>
            /// Any is false only when there are no guide lines and no guide shapes; PatternCells
            /// then skips all guide measuring.
            /// </summary>
            public bool Any { get { return Lines.Count + Shapes.Count > 0; } }
        }

        /// <summary>
        /// Each index is a CellMode. Index 1 and any unlisted number are hexagons in Tiles, and 18
        /// is the traced motif in Tiles2's default branch.
        /// </summary>
        public static readonly string[] CellNames = { "None", "Hexagons", "Squares", "Triangles", "Voronoi (organic)", "Diamonds",
            "Circles", "Brick bond", "Stripes", "Wavy stripes", "Rhombille (cubes)", "Herringbone", "Islamic 8-point stars",
            "Concentric rings (ripples)", "Radial sectors (sunburst)", "Phyllotaxis (sunflower seeds)",
            "Fish scales", "Basketweave", "Your motif (traced from a picture)" };
        /// <summary>
        /// Each index is a CellOutput, clamped to 0..2, with 3 splitting by MixThreshold.
        /// </summary>
        public static readonly string[] OutputNames = { "Walls (open cells, planters)", "Solid blocks (plinths, pixels)",
            "Voids (sunken into the ground)", "Mixed: solid on high values, void on low" };
        /// <summary>
        /// Each index is a CellDriver in PatternCells. Index 7 has no case, so it takes the default
        /// value of 1.
        /// </summary>
        public static readonly string[] DriverNames = { "Ground height", "Attractor point", "Gradient", "Noise (organic)",
            "Random", "Waves", "Distance from the edge", "Uniform", "Your picture (its brightness)",
            "Ripples from the point", "Spiral from the point", "Your lines and shapes (draw them)" };

        /// <summary>The built-in examples, in the order of <see cref="ApplyExample"/>.</summary>
        public static readonly string[] PatternExampleNames =
        {
            "Hexagon planters rising with the hill",
            "Voronoi sunken gardens",
            "Pixel plinths (gradient)",
            "Crater field (attractor voids)",
            "Water pockets along the edge",
            "Wavy stripe benches",
            "Diamond terraces",
            "Stepping pools (circles)",
            "Brick-bond seating blocks",
            "Organic Voronoi planters (noise)",
            "Mixed: plinths and pools",
            "Rhombille cubes (3D floor)",
            "Herringbone lawn steps",
            "Triangular sunken garden",
            "Ripple rings (wave walls)",
            "Square courts (voids, gradient)",
            "Honeycomb water garden",
            "Circular tree pits",
            "Stripes of planting (voids)",
            "Random pixel garden",
            "Dune ribbons (wavy voids)",
            "Attractor plaza (blocks grow to a point)",
            "Edge-rising hex walls",
            "Terraced Voronoi (mixed)",
            "Islamic star courtyard (stars rise to the centre)",
            "Ripple rings of stone (concentric)",
            "Sunburst plaza (radial sectors, waves)",
            "Sunflower seed garden (phyllotaxis pools)",
            "Fish-scale terraces",
            "Basketweave timber deck",
            "Spiral plinths (rising in a spiral)"
        };
    }
}
