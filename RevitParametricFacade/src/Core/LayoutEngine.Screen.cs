/*
 * Builds a perforated screen: a grid of panels sized over an L by H wall, each panel a Clipper2
 * boolean of its outline less the openings of a motif, plus an optional backing plate. BuildScreen
 * sizes the grid and sets the static motifBudget and pictureCap, which RegionHoles reads. It gets
 * each panel from one of three sources: PanelsAtOnce (parallel, when panels vary with position),
 * Panel called serially, or Move copying the first uniform panel. Panel cuts the frame inset,
 * border band, medallion, main motif, rounding and slats, and ToPieces turns the remaining rings
 * into Pieces with holes. Outline and Ell supply the panel shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Clipper2Lib;

namespace RevitParametricFacade.Core;

public static partial class LayoutEngine
{
/// <summary>
/// A perforated screen: panels tiled over the wall rectangle (or one panel filling it), each cut
/// with its motif, and an optional backing plate behind every panel.
/// </summary>
private static void BuildScreen(FacadeParameters p, double L, double H, FacadeLayout lay)
{
    // The plate thickness is floored at 0.003 whatever PanelDepth holds.
    lay.Thickness = Math.Max(0.003, p.PanelDepth);
    lay.CutPlates = true;
    // With OneScreen the gaps are zero and the single panel is the whole wall; otherwise negative
    // gaps are clamped to zero.
    double gx = p.OneScreen ? 0 : Math.Max(0, p.GapX), gy = p.OneScreen ? 0 : Math.Max(0, p.GapY);
    double pw = p.OneScreen ? L : Math.Max(0.1, p.CellWidth);
    double ph = p.OneScreen ? H : Math.Max(0.1, p.CellHeight);
    int nx, ny; double x0, y0;
    // There are three sizing modes. FitToWall rounds the panel count, then stretches the panels so
    // the grid spans the wall exactly. The fixed mode floors the count and centres the leftover
    // margin. Example: L=3, pw=0.6, gx=0.1 gives 3.1/0.7=4.43. FitToWall makes 4 panels with
    // pw=(3-0.3)/4=0.675. The fixed mode also makes 4, spanning 2.7 with x0=0.15. The 1e-6 keeps
    // an exact fit from flooring one short.
    if (p.OneScreen) { nx = ny = 1; x0 = y0 = 0; }
    else if (p.FitToWall) { nx = Math.Max(1, (int)Math.Round((L + gx) / (pw + gx))); ny = Math.Max(1, (int)Math.Round((H + gy) / (ph + gy))); pw = (L - (nx - 1) * gx) / nx; ph = (H - (ny - 1) * gy) / ny; x0 = y0 = 0; }
    else { nx = Math.Max(1, (int)Math.Floor((L + gx) / (pw + gx) + 1e-6)); ny = Math.Max(1, (int)Math.Floor((H + gy) / (ph + gy) + 1e-6)); x0 = (L - (nx * pw + (nx - 1) * gx)) / 2; y0 = (H - (ny * ph + (ny - 1) * gy)) / 2; }
    // Caps the grid at 500 panels by halving the count; the panels widen so the grid keeps its
    // overall size. Example: 40 x 20 = 800 becomes 20 x 20 = 400, with pw' = 2pw + gx.
    while ((long)nx * ny > 500)
    {
        // tw is the current row width, which the widened panels must reproduce.
        double tw = nx * pw + (nx - 1) * gx;
        nx = Math.Max(1, nx / 2); pw = (tw - (nx - 1) * gx) / nx;
        // The rows are halved only if halving the columns was not enough, so both directions
        // shrink in turn until the count fits.
        if ((long)nx * ny > 500) { double th = ny * ph + (ny - 1) * gy; ny = Math.Max(1, ny / 2); ph = (th - (ny - 1) * gy) / ny; }
    }
    if (pw < 0.05 || ph < 0.05) return;        // the gaps left no panel
    // One seeded Random serves every panel built serially, so the same Seed repeats the layout.
    var rnd = new Random(p.Seed);
    // The panels are built one by one only when their result depends on position: a continuous
    // motif, a non-uniform pattern or a curve.
    bool shared = p.Continuous || p.Pattern != PatternType.Uniform || p.CurveOn;
    // Position-dependent panels share a total motif budget of about 40000 cells, clamped to
    // 150..2500 per panel; for example 100 panels get 400 each. A uniform panel is built once, so
    // it gets the full 2500.
    motifBudget = shared ? Math.Max(150, Math.Min(2500, 40000 / Math.Max(1, nx * ny))) : 2500;
    pictureCap = Math.Max(MaxTrees, Math.Min(6000, 40000 / Math.Max(1, nx * ny)));
    List<Piece>? shareFit = null;                // a uniform panel derives nothing from its position:
    // With a backing, the cut pieces are lifted by the backing depth plus 0.01 through W0, so they
    // sit in front of the plate at W0=0.
    double bkz = p.Backing ? Math.Max(0.003, p.BackingDepth) + 0.01 : 0;   // build one and move it (memo)
    // The result may be null as a whole, or it may hold null entries; either case falls back to
    // Panel below.
    var simultaneous = shared ? PanelsAtOnce(p, nx, ny, pw, ph, gx, gy, x0, y0, L, H) : null;
    for (int j = 0; j < ny; j++)
        for (int i = 0; i < nx; i++)
        {
            // (cx, cy) is the lower-left corner of panel (i, j) on the wall.
            double cx = x0 + i * (pw + gx), cy = y0 + j * (ph + gy);
            List<Piece> fit;
            // For a uniform screen the first panel built is kept at the origin, and every later
            // panel is a fresh translated copy, so no Piece object is shared between panels.
            if (!shared && shareFit != null) fit = Move(shareFit, cx, cy);
            else
            {
                // Index j*nx+i matches the row-major order PanelsAtOnce uses.
                var panel = simultaneous != null && simultaneous[j * nx + i] != null
                    ? simultaneous[j * nx + i] : Panel(p, pw, ph, cx, cy, L, H, rnd);
                if (!shared) shareFit = panel;
                fit = Move(panel, cx, cy);
            }
            // W0 is set on the copies only, so the memo in shareFit keeps its own values.
            foreach (var pc in fit) { pc.W0 = bkz; lay.Pieces.Add(pc); }
            if (p.Backing)
            {
                // The backing plate is the bare panel outline without openings, translated into
                // place.
                var ob = Outline(p.Outline, pw, ph);
                for (int k = 0; k < ob.Count; k++) ob[k] = new Pt2(ob[k].X + cx, ob[k].Y + cy);
                lay.Pieces.Add(new Piece { Outer = Orient(ob, true), F = 1, Depth = Math.Max(0.003, p.BackingDepth), W0 = 0 });
            }
        }
    // Resets the shared statics so later calls start from zero; RegionHoles then treats the budget
    // as 2500.
    motifBudget = 0; pictureCap = 0;
}

/// <summary>Builds the panels of a regular grid on several threads. Returns null when there is too little
/// work or too few cores, or when the pattern (Random, Image, WorldMap) keeps panels from being built apart;
/// the host loop then builds them.</summary>
private static List<Piece>[]? PanelsAtOnce(FacadeParameters p, int nx, int ny, double pw, double ph,
                                           double gx, double gy, double x0, double y0, double L, double H)
{
    // At most eight threads take part, counting the calling thread.
    int n = nx * ny, cores = Math.Min(8, Environment.ProcessorCount);
    if (n < 4 || cores < 2) return null;
    // These patterns exclude the parallel build, so the method returns null and the host loop
    // builds every panel.
    if (Uses(p, PatternType.Random) || Uses(p, PatternType.Image) || Uses(p, PatternType.WorldMap)) return null;
    var res = new List<Piece>[n];
    // Each worker is a fresh thread reading the per-thread layout state, so it is set explicitly.
    double asp = aspectNow, hgt = heightNow; var shape = customShape;
    // The values are captured on the calling thread and copied into each worker by the closure
    // below.
    int budget = motifBudget, pcap = pictureCap;
    // All workers share the counter; starting at -1 makes the first Increment hand out index 0,
    // and each index goes to exactly one worker.
    int next = -1;
    Action work = () => { aspectNow = asp; heightNow = hgt; customShape = shape; motifBudget = budget; pictureCap = pcap;
        while (true) { int idx = Interlocked.Increment(ref next); if (idx >= n) break;
            // Row-major: i is the column, j the row.
            int i = idx % nx, j = idx / nx;
            // Each panel gets its own Random(p.Seed), so its geometry does not depend on which
            // thread built it or in what order.
            try { res[idx] = Panel(p, pw, ph, x0 + i * (pw + gx), y0 + j * (ph + gy), L, H, new Random(p.Seed)); }
            catch { res[idx] = null; } } };             // a panel that cannot build stays null: host rebuilds it serially
    var ts = new List<Thread>();
    // Starts cores-1 extra threads with 1<<26-byte stacks; the calling thread runs as the last
    // worker.
    try { for (int k = 1; k < Math.Min(cores, n); k++)
          { var tt = new Thread(() => work(), 1 << 26) { IsBackground = true, Name = "Pelvatra screen panels" };
            tt.Start(); ts.Add(tt); } }
    catch { }                                       // a refused thread just leaves its panels to the calling thread
    // The calling thread works until no indices remain, then waits for every started thread before
    // res is read.
    work(); foreach (var tt in ts) tt.Join();
    return res;
}

/// <summary>
/// Pattern2 counts only when it lies in 0..31 and equals the enum value of t.
/// </summary>
private static bool Uses(FacadeParameters p, PatternType t) =>
    p.Pattern == t || (p.Pattern2 >= 0 && p.Pattern2 <= 31 && p.Pattern2 == (int)t);

/// <summary>A deep copy of the panel translated in plan, holes included.</summary>
private static List<Piece> Move(List<Piece> pcs, double dx, double dy) =>
    [.. pcs.Select(p => new Piece { Outer = p.Outer.Select(q => new Pt2(q.X + dx, q.Y + dy)).ToList(),
        F = p.F, Depth = p.Depth, W0 = p.W0, Mat = p.Mat, Tag = p.Tag,
        Holes = p.Holes?.Select(h => h.Select(q => new Pt2(q.X + dx, q.Y + dy)).ToList()).ToList() })];

/// <summary>One panel with its lower-left corner at the origin: the outline less an optional frame,
/// with border band, medallion, main motif, rounded openings and slats cut out of it.</summary>
private static List<Piece> Panel(FacadeParameters p, double w, double h, double ox, double oy,
                                 double L, double H, Random rnd)
{
    // rect is the full panel outline with its lower-left corner at the origin; the final cut
    // subtracts from it.
    var rect = new PathsD { ToPath(Outline(p.Outline, w, h)) };

    // The bar width is at least the frame width and at least 0.004.
    double fw = Math.Max(0, p.FrameWidth), bw = Math.Max(fw, Math.Max(0.004, p.BarWidth));
    // A negative inflate shrinks the outline by the frame width, and openings are confined to this
    // inset, so a frame of width fw stays solid.
    var inner = fw > 1e-4 ? Clipper.InflatePaths(rect, -fw, JoinType.Miter, EndType.Polygon, 4, 4) : rect;

    var region = inner;
    var difs = new PathsD();
    // Border band: a rim of BorderWidth inside the frame, cut with its own motif.
    double fm = Math.Max(0, p.BorderWidth);
    // Band widths of 0.02 or less are ignored.
    if (fm > 0.02)
    {
        // The rim is the ring between the inset and the inset shrunk by fm; shrinking it by half a
        // bar leaves solid bar on both of its edges.
        var rim = Clipper.Difference(inner, Clipper.InflatePaths(inner, -fm, JoinType.Miter, EndType.Polygon, 4, 4), FillRule.NonZero, 4);
        rim = Clipper.InflatePaths(rim, -bw / 2, JoinType.Miter, EndType.Polygon, 4, 4);
        // The band motif's cell is 0.95 of the band width.
        var rimp = Sub(p, p.BorderMotif, fm * 0.95);
        difs.AddRange(RegionHoles(rimp, rim, w, h, ox, oy, L, H, rnd, w / 2, h / 2));
        // The main motif region starts inside the band plus half a bar, so a full bar separates
        // band and field.
        region = Clipper.InflatePaths(inner, -(fm + bw / 2), JoinType.Miter, EndType.Polygon, 4, 4);
    }

    // Medallion: an eight-point star of two squares at the centre, cut with its own motif.
    if (p.Medallion)
    {
        // The star radius is MedallionSize, clamped to 0.15..0.95, times half the shorter side;
        // for w=1, h=2 and size 0.5 that gives R=0.25.
        double R = Clamp(p.MedallionSize, 0.15, 0.95) * Math.Min(w, h) / 2;
        // Two four-point polygons, one turned 45 degrees, unite into an eight-point star.
        var med = Clipper.BooleanOp(ClipType.Union, new PathsD { EllP(w / 2, h / 2, R, R, 4, Math.PI / 4), EllP(w / 2, h / 2, R, R, 4, 0) }, null, FillRule.NonZero, 4);
        // The medallion openings are confined to the star shrunk by half a bar, and only where the
        // main region still is.
        var mbar = Clipper.Intersect(Clipper.InflatePaths(med, -bw / 2, JoinType.Miter, EndType.Polygon, 4, 4), region, FillRule.NonZero, 4);
        var medm = Sub(p, p.MedallionMotif, R * 0.75);
        difs.AddRange(RegionHoles(medm, mbar, w, h, ox, oy, L, H, rnd, w / 2, h / 2));
        // The field loses the star grown by half a bar, which leaves a solid outline of width bw
        // around the medallion.
        region = Clipper.Difference(region, Clipper.InflatePaths(med, bw / 2, JoinType.Miter, EndType.Polygon, 4, 4), FillRule.NonZero, 4);
    }

    difs.AddRange(RegionHoles(p, region, w, h, ox, oy, L, H, rnd,
        p.Continuous ? -ox : w / 2, p.Continuous ? -oy : h / 2));     // rotation centre: panel centre

    // Rounded corners: shrink the openings by the radius, then grow them back.
    double r = Math.Max(0, p.CornerRound);
    if (r > 1e-4)
    {
        // An inward then outward round offset rounds convex corners by r and removes any opening
        // narrower than 2r.
        difs = Clipper.InflatePaths(difs, -r, JoinType.Round, EndType.Polygon, 2, 4, 0.0015);
        difs = Clipper.InflatePaths(difs, r, JoinType.Round, EndType.Polygon, 2, 4, 0.0015);
    }
    // Drop openings smaller than half the rounding circle (or a minimum area).
    double sweepArea = Math.Max(4e-5, Math.PI * r * r * 0.5);
    var swept = new PathsD();
    // The absolute area is used, so the test does not depend on ring orientation.
    foreach (var s in difs)
        if (Math.Abs(Clipper.Area(s)) > sweepArea) swept.Add(s);

    // Slats: vertical gaps of SlatGap every SlatWidth, centred across the panel.
    if (p.SlatWidth > 0.03 && p.SlatGap > 0.002)
    {
        double period = p.SlatWidth + p.SlatGap;
        // This centres whole slats. Example: w=1, SlatWidth=0.1, SlatGap=0.02 (period 0.12) fits 8
        // slats. The margin is (1-0.96+0.02)/2=0.03, so the first gap starts at 0.13. The loop
        // makes 7 gaps, the last ending at 0.87, which leaves 0.03 plus a slat on each side.
        double x = p.SlatWidth + (w - Math.Floor((w + p.SlatGap) / period) * period + p.SlatGap) / 2;
        while (x + period <= w + 1e-9)
        {
            // The gap rectangles overshoot top and bottom by 0.01, so the cut runs cleanly through
            // the panel's edges.
            swept.Add(RectP(x, -0.01, x + p.SlatGap, h + 0.01));
            x += period;
        }
    }

    // F=1 marks every piece of the cut panel; the openings become holes of the solid rings.
    return ToPieces(Clipper.Difference(rect, swept, FillRule.NonZero, 4), 1);
}

/// <summary>A parameter set pointed at a screen band's motif (border/medallion).</summary>
private static FacadeParameters Sub(FacadeParameters p, ScreenMotif m, double size)
{
    // The clone leaves the caller's parameters unchanged while the band motif is set up.
    var q = p.Clone();
    q.Motif = m; q.MotifSize = Math.Max(0.03, size); q.Continuous = false; q.MotifAngle = 0;
    q.ImageRepeat = false;                               // one whole arrangement in a small central panel
    // The listed six-fold motifs get a contact angle of 60; every other Islamic motif gets 67.5.
    if (IslamicMotif(m)) q.ContactAngle = m == ScreenMotif.IslamicStar6 || m == ScreenMotif.IslamicRosette12 || m == ScreenMotif.IslamicGirih || m == ScreenMotif.RosettesCircles ? 60 : 67.5;
    // A bar wider than 18% of the band size is cut to 12% of it, floored at 0.004.
    if (q.BarWidth > size * 0.18) q.BarWidth = Math.Max(0.004, size * 0.12);
    return q;
}

/// <summary>The openings of the motif inside a region: the motif is generated over the region's reach
/// (its cell grown to stay within the motif budget), rotated and placed, its strokes and solids become bars,
/// and the openings are the region less the bars (or the motif's own holes within the region).</summary>
private static PathsD RegionHoles(FacadeParameters p, PathsD region, double w, double h, double ox, double oy,
                                  double L, double H, Random rnd, double cx, double cy)
{
    // A null or empty region yields no openings.
    if (region == null || region.Count == 0) return new PathsD();
    double cell = Math.Max(0.02, p.MotifSize), bar = Math.Max(0.002, p.BarWidth);
    double ang = p.MotifAngle * Math.PI / 180, ca = Math.Cos(ang), sa = Math.Sin(ang);
    // Half the panel diagonal plus two cells covers the panel at any motif rotation about its
    // centre.
    double reach = Math.Sqrt(w * w + h * h) / 2 + 2 * cell;
    double x0, y0, x1, y1;
    // The motif window depends on the mode. Continuous uses wall coordinates covering this panel
    // plus a margin, so neighbouring panels line up. Unrotated MondrianBlocks (outside repeating
    // pictures) uses exactly the panel, centred. All other cases use a square of plus or minus
    // reach around the centre.
    if (p.Continuous)
    { x0 = ox - (reach - w / 2); y0 = oy - (reach - h / 2); x1 = ox + w + (reach - w / 2); y1 = oy + h + (reach - h / 2); }
    else if (p.Motif == ScreenMotif.MondrianBlocks && (p.Type != FacadeType.Picture || !p.ImageRepeat) && Math.Abs(p.MotifAngle) < 1e-6)
    { x0 = -w / 2; y0 = -h / 2; x1 = w / 2; y1 = h / 2; }
    else { x0 = y0 = -reach; x1 = y1 = reach; }

    // Outside BuildScreen the budget is zero, and 2500 cells are used instead.
    if (motifBudget <= 0) motifBudget = 2500;
    // Example: a 1 by 1 window with a 0.02 cell holds 50*50=2500 cells.
    double cells = (x1 - x0) / cell * ((y1 - y0) / cell);
    double cap = motifBudget;
    if (p.Type == FacadeType.Picture && p.ImageRepeat)
    {
        var tile = PictureTileOf(p.PatternImage, p.ImageSwap);
        // For a repeating picture, the cap scales with tile.By and inversely with the tile's
        // opening count, and is never below 2.
        if (tile != null)
            cap = Math.Max(2, (pictureCap > 0 ? pictureCap : 6000) * Math.Max(0.02, tile.By) / Math.Max(1, tile.Openings.Count));
    }
    // The cell grows by the square root of the overshoot, so the cell count lands near the cap.
    // Example: 10000 cells against a cap of 2500 doubles the cell. The bar grows at most in
    // proportion and never past 15% of the new cell, but never shrinks.
    if (cells > cap)
    {
        double grow = Math.Sqrt(cells / cap);
        cell *= grow;
        bar = Math.Max(bar, Math.Min(bar * grow, cell * 0.15));
    }

    bool uniform = p.Pattern == PatternType.Uniform && !p.CurveOn;
    // The density maps a motif-space point into the wall as fractions of L and H and evaluates the
    // pattern there, clamped to 0..1; a uniform screen always returns 1.
    Func<double, double, double> density = (xm, ym) =>
    {
        if (uniform) return 1;
        double rx = xm * ca - ym * sa, ry = xm * sa + ym * ca;
        // Outside continuous mode, the rotated point plus the rotation centre and the panel origin
        // gives its wall position.
        double wx = p.Continuous ? rx : rx + cx + ox;
        double wy = p.Continuous ? ry : ry + cy + oy;
        return Clamp(PatternValue(p, wx / Math.Max(1e-9, L), wy / Math.Max(1e-9, H), rnd), 0, 1);
    };

    var mo = new MotifOut();
    // With mirroring only the left half (up to half a cell past x=0) is generated, and Mirror
    // reflects it across x=0.
    bool mirror = p.Mirror && !p.Continuous && MirrorMotif(p.Motif) && (p.Type != FacadeType.Picture || !p.ImageRepeat);
    // The motif's Random is derived from Seed alone and not from rnd, so each panel gets the same
    // motif geometry for a given seed.
    Motif(p, x0, y0, mirror ? cell * 0.5 : x1, y1, cell, bar, density, new Random(p.Seed * 31 + 7), mo);
    if (mirror) Mirror(mo);

    // This rotates by MotifAngle, then moves into panel coordinates, or into wall coordinates less
    // the panel origin when continuous.
    Func<Pt2, Pt2> place = q =>
    {
        double rx = q.X * ca - q.Y * sa, ry = q.X * sa + q.Y * ca;
        return p.Continuous ? new Pt2(rx - ox, ry - oy) : new Pt2(rx + cx, ry + cy);
    };
    PathD Placed(PathD src)
    {
        var path = new PathD();
        foreach (var pt in src) { var t = place(new Pt2(pt.x, pt.y)); path.Add(new PointD(t.X, t.Y)); }
        return path;
    }

    var rb = Clipper.GetBounds(region);
    // A cheap bounding-box cull: a path is kept only if its box, widened by the margin, overlaps
    // the region's box.
    Func<PathD, double, bool> near = (path, margin) =>
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var pt in path)
        {
            if (pt.x < minX) minX = pt.x;
            if (pt.x > maxX) maxX = pt.x;
            if (pt.y < minY) minY = pt.y;
            if (pt.y > maxY) maxY = pt.y;
        }
        return maxX + margin >= rb.left && minX - margin <= rb.right && maxY + margin >= rb.top && minY - margin <= rb.bottom;
    };

    var bars = new PathsD();
    foreach (var st in mo.Strokes)
    {
        // A stroke with fewer than two points has no segment to thicken.
        if (st.Pts.Count < 2) continue;
        var path = new PathD();
        foreach (var q in st.Pts) { var t = place(q); path.Add(new PointD(t.X, t.Y)); }
        double half = Math.Max(0.001, st.W / 2);
        // The margin of three half-widths covers miter joins, which the miter limit of 3 lets
        // extend up to three half-widths.
        if (near(path, 3 * half + 0.002))
            bars.AddRange(Clipper.InflatePaths(new PathsD { path }, half,
                st.Round ? JoinType.Round : JoinType.Miter,
                st.Closed ? EndType.Joined : st.Round ? EndType.Round : EndType.Square, 3, 4, 0.0015));
    }
    foreach (var solid in mo.Solids)
    {
        var path = Placed(solid);
        if (near(path, 0.002)) bars.Add(path);
    }

    // In hole mode the openings are the motif's own holes inside the region, less any bars; a hole
    // motif that produced no holes leaves the region uncut.
    if (mo.Holes.Count > 0 || mo.HoleMotif)
    {
        if (mo.Holes.Count == 0) return new PathsD();
        var open = new PathsD();
        foreach (var hole in mo.Holes)
        {
            var path = Placed(hole);
            if (near(path, 0.002)) open.Add(path);
        }
        var cut = Clipper.BooleanOp(ClipType.Intersection, open, region, FillRule.NonZero, 4);
        if (bars.Count > 0) cut = Clipper.BooleanOp(ClipType.Difference, cut, bars, FillRule.NonZero, 4);
        return cut;
    }
    // Otherwise the openings are whatever part of the region the bars do not cover.
    return Clipper.BooleanOp(ClipType.Difference, region, bars, FillRule.NonZero, 4);
}

/// <summary>Clipper output as pieces: positive rings are outers, negative rings become holes of the
/// smallest outer that contains them; slivers are dropped.</summary>
private static List<Piece> ToPieces(PathsD res, double f)
{
    var pieces = new List<Piece>();
    var outers = new List<PathD>();
    var holes = new List<PathD>();
    foreach (var ring in res)
    {
        // Rings are simplified with a tolerance of 0.0012; rings left with under three points or
        // with area below 2e-5 are dropped.
        var s = Clipper.SimplifyPath(ring, 0.0012, true);
        if (s.Count < 3) continue;
        double area = Clipper.Area(s);
        if (Math.Abs(area) < 2e-5) continue;
        (area > 0 ? outers : holes).Add(s);
    }
    // Outers are sorted by ascending area, so the first outer found to contain a hole is the
    // smallest one.
    outers.Sort((x, y) => Clipper.Area(x).CompareTo(Clipper.Area(y)));
    var holesOf = new List<List<Pt2>>[outers.Count];
    foreach (var hole in holes)
        for (int i = 0; i < outers.Count; i++)
        {
            // A hole outside every outer is dropped.
            if (!Inside(hole, outers[i])) continue;
            var pts = ToPts(hole);
            if (pts.Count >= 3) (holesOf[i] ??= new List<List<Pt2>>()).Add(Orient(pts, false));
            break;
        }
    for (int i = 0; i < outers.Count; i++)
    {
        var pts = ToPts(outers[i]);
        if (pts.Count >= 3) pieces.Add(new Piece { Outer = Orient(pts, true), Holes = holesOf[i], F = f });
    }
    return pieces;
}

/// <summary>Whether the ring lies inside the outline, judged by its first point not on the outline.</summary>
private static bool Inside(PathD ring, PathD outline)
{
    // Points lying on the outline are skipped; a ring with all points on it counts as outside.
    foreach (var pt in ring)
    {
        var where = Clipper.PointInPolygon(pt, outline, 2);
        if (where != PointInPolygonResult.IsOn) return where == PointInPolygonResult.IsInside;
    }
    return false;
}

private static PathD ToPath(List<Pt2> l)
{
    var path = new PathD(l.Count);
    foreach (var q in l) path.Add(new PointD(q.X, q.Y));
    return path;
}

/// <summary>Ring points with near-duplicate neighbours (and a closing repeat of the first point) dropped.</summary>
private static List<Pt2> ToPts(PathD p)
{
    var pts = new List<Pt2>(p.Count);
    foreach (var c in p)
    {
        // A point within Manhattan distance 0.0016 of the last kept point is skipped.
        if (pts.Count > 0 && Math.Abs(pts[pts.Count - 1].X - c.x) + Math.Abs(pts[pts.Count - 1].Y - c.y) < 0.0016) continue;
        pts.Add(new Pt2(c.x, c.y));
    }
    // Trailing points that repeat the first point are removed, but at least three points always
    // remain.
    while (pts.Count > 3 && Math.Abs(pts[0].X - pts[pts.Count - 1].X) + Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 0.0016)
        pts.RemoveAt(pts.Count - 1);
    return pts;
}

private static void Mirror(MotifOut m)
{
    // The counts are taken before appending, so only the original items are reflected (x to -x)
    // and added.
    int n = m.Strokes.Count;
    for (int i = 0; i < n; i++)
    {
        var s = m.Strokes[i];
        var pts = new List<Pt2>(s.Pts.Count);
        foreach (var q in s.Pts) pts.Add(new Pt2(-q.X, q.Y));
        m.Strokes.Add(new Stroke { Pts = pts, W = s.W, Closed = s.Closed, Round = s.Round });
    }
    foreach (var list in new[] { m.Holes, m.Solids })
    {
        int hn = list.Count;
        for (int i = 0; i < hn; i++)
        {
            var p = new PathD();
            foreach (var q in list[i]) p.Add(new PointD(-q.x, q.y));
            list.Add(p);
        }
    }
}

/// <summary>Cover outline path (origin at lower-left), traced counterclockwise.</summary>
public static List<Pt2> Outline(ScreenOutline o, double w, double h)
{
    var q = new List<Pt2>();
    switch (o)
    {
        case ScreenOutline.RoundArch:
        {
            // RoundArch is a half circle of radius w/2 on a rectangle of height h-w/2. When h is
            // below w/2, by is 0 and the arc is flattened to height h.
            double rr = w / 2, by = Math.Max(0, h - rr);
            q.Add(new Pt2(0, 0)); q.Add(new Pt2(w, 0)); q.Add(new Pt2(w, by));
            // The interior points run i=1..27; the arc ends coincide with the side points added
            // around it.
            for (int i = 1; i < 28; i++) { double a = Math.PI * i / 28; q.Add(new Pt2(w / 2 + rr * Math.Cos(a), by + Math.Min(rr, h) * Math.Sin(a))); }
            q.Add(new Pt2(0, by));
            return q;
        }
        case ScreenOutline.PointedArch:
        {
            // Two arcs of radius 0.8w meet at the apex above w/2, and yc is the apex height.
            // Example: w=1 gives R=0.8 and yc=sqrt(0.64-0.09), about 0.742. When h is below yc, s
            // squashes the arcs to fit.
            double R = 0.8 * w, yc = Math.Sqrt(R * R - (w / 2 - R) * (w / 2 - R));
            double by = Math.Max(0, h - yc), s = Math.Min(1, h / yc);
            q.Add(new Pt2(0, 0)); q.Add(new Pt2(w, 0)); q.Add(new Pt2(w, by));
            double ph = Math.Acos((R - w / 2) / R);
            for (int i = 1; i <= 14; i++) { double a = ph * i / 14; q.Add(new Pt2(w - R + R * Math.Cos(a), by + s * R * Math.Sin(a))); }
            // The left arc runs back from i=13, so the apex point is not repeated.
            for (int i = 13; i >= 1; i--) { double a = ph * i / 14; q.Add(new Pt2(R - R * Math.Cos(a), by + s * R * Math.Sin(a))); }
            q.Add(new Pt2(0, by));
            return q;
        }
        case ScreenOutline.OgeeArch:
        {
            // The curved top is at most 0.6h and 0.9w tall. Its half-width w/2*(1-t)^1.5*(1+1.5t)
            // falls from w/2 at t=0 to 0 at the apex.
            double d = Math.Min(h * 0.6, 0.9 * w), by = h - d;
            q.Add(new Pt2(0, 0)); q.Add(new Pt2(w, 0)); q.Add(new Pt2(w, by));
            for (int i = 1; i < 28; i++)
            { double tt = (double)i / 28; q.Add(new Pt2(w / 2 + (w / 2 * Math.Pow(1 - tt, 1.5) * (1 + 1.5 * tt)), by + d * tt)); }
            q.Add(new Pt2(w / 2, h));
            for (int i = 27; i >= 1; i--)
            { double tt = (double)i / 28; q.Add(new Pt2(w / 2 - (w / 2 * Math.Pow(1 - tt, 1.5) * (1 + 1.5 * tt)), by + d * tt)); }
            q.Add(new Pt2(0, by));
            return q;
        }
        case ScreenOutline.HorseshoeArch:
        {
            // The circle's centre sits at tip. Starting the arc at asin(-0.4) puts its ends 0.4
            // radius below the centre, wider than the base at 0.06w..0.94w. tip is at least 0.4
            // radius, so those ends stay above y=0.
            double rr = w / 2, tip = Math.Max(rr * 0.4, h - rr);
            double a0 = -Math.Asin(0.4);
            q.Add(new Pt2(w * 0.06, 0)); q.Add(new Pt2(w * 0.94, 0)); q.Add(new Pt2(w * 0.94, tip - 0.4 * rr));
            for (int i = 0; i <= 28; i++) { double a = a0 + (Math.PI - 2 * a0) * i / 28; q.Add(new Pt2(w / 2 + rr * Math.Cos(a), tip + rr * Math.Sin(a))); }
            q.Add(new Pt2(w * 0.06, tip - 0.4 * rr));
            return q;
        }
        case ScreenOutline.LobedArch:
        {
            double rr = w / 2, by = Math.Max(0, h - rr);
            int lo = 7;
            q.Add(new Pt2(0, 0)); q.Add(new Pt2(w, 0)); q.Add(new Pt2(w, by));
            // Seven lobes over 56 segments: the radius dips by up to 9% where sin(7a) peaks.
            int segs = lo * 8;
            for (int k = 1; k < segs; k++)
            { double a = Math.PI * k / segs; double rs = rr * (1 - 0.09 * Math.Abs(Math.Sin(lo * a))); q.Add(new Pt2(w / 2 + rs * Math.Cos(a), by + rs * Math.Sin(a))); }
            q.Add(new Pt2(0, by));
            return q;
        }
        case ScreenOutline.Quatrefoil:
        {
            // The quatrefoil is the union of a central four-point polygon and four ellipses set
            // against the edges. Only the largest ring of the union is kept.
            double rx = w * 0.27, ry = h * 0.27;
            var clusSeed = new PathsD { ToPath(Ell(w / 2, h / 2, w * 0.3, h * 0.3, 4, Math.PI / 4)) };
            foreach ((double ex, double ey) in new[] { (w / 2, h - ry), (w / 2, ry), (rx, h / 2), (w - rx, h / 2) })
                clusSeed.Add(ToPath(Ell(ex, ey, rx, ry, 40, 0)));
            clusSeed = Clipper.BooleanOp(ClipType.Union, clusSeed, null, FillRule.NonZero, 4);
            // keep only the largest mass
            var best = clusSeed[0];
            foreach (var c in clusSeed) if (Clipper.Area(c) > Clipper.Area(best)) best = c;
            return ToPts(best);
        }
        case ScreenOutline.Circle:
        {
            // A 64-point ellipse inscribed in the panel.
            return Ell(w / 2, h / 2, w / 2, h / 2, 64, 0);
        }
        case ScreenOutline.Octagon:
        {
            // The corners are chamfered by 0.29 of the shorter side.
            double bv = Math.Min(w, h) * 0.29;
            return [new(bv, 0), new(w - bv, 0), new(w, bv), new(w, h - bv),
                    new(w - bv, h), new(bv, h), new(0, h - bv), new(0, bv)];
        }
        // Any other outline is the plain rectangle.
        default: return [new(0, 0), new(w, 0), new(w, h), new(0, h)];
    }
}

/// <summary>
/// Makes n points evenly spaced counterclockwise from angle a0, with no closing repeat.
/// </summary>
private static List<Pt2> Ell(double cx, double cy, double rx, double ry, int n, double a0 = 0)
{
    var q = new List<Pt2>(n);
    for (int i = 0; i < n; i++) { double a = a0 + 2 * Math.PI * i / n; q.Add(new Pt2(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a))); }
    return q;
}

private static PathD EllP(double cx, double cy, double rx, double ry, int n, double a0 = 0) =>
    ToPath(Ell(cx, cy, rx, ry, n, a0));
}
