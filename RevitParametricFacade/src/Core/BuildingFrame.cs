namespace RevitParametricFacade.Core;

using System;
using System.Collections.Generic;
using Clipper2Lib;

// The structure of the building, made of the shapes only (no Revit API): floors, vertical
// cores that run from the base to the top, and the columns in between.
public class BuildingFrame
{
    // ---- the frame's own part of the settings ---------------------------------------
    // What the frame is made of
    public static readonly string[] PartNames = new string[] { "The building (no base, water or roof shells)", "The main mass only", "Every part (also the base and water)" };
    // How the columns are laid out
    public static readonly string[] GridNames = new string[] { "Square grid", "Radial: rings and spokes around the middle", "Following the outline (rows along the facade)" };
    // Above this many columns the upper storeys are left without them; the cores are capped
    // the same way.
    public const int MaxColumns = 6000;
    public const int MaxCores = 40;

    public List<FrameStorey> Storeys = new List<FrameStorey>();
    public List<FrameCore> Cores = new List<FrameCore>();
    public List<FrameColumn> Columns = new List<FrameColumn>();
    public double StoreyHeight, Top, Gfa;
    public double CoveredShare = 1;            // the fraction of the floor within CoreReach of a core
    public bool ColumnsCapped;                 // the layout had more than those, and was left out
    public List<string> Notes = new List<string>();

    // -- a cached one -------------------------------------------------------------------
    // Keyed by the whole parameter set: a changed value is a miss and the frame is built again.
    static readonly object sync = new object();
    static string key;
    static BuildingFrame cached;

    public static bool Wanted(MassFormParameters p)
    {
        return p.Slabs || p.Levels || p.Columns || p.Cores;
    }

    public static BuildingFrame Of(MassFormParameters p)
    {
        string k = SettingsStore.Serialize(p);
        // The lock also covers Make, because the band cache is shared static state.
        lock (sync)
        {
            if (k == key && cached != null) return cached;
            BuildingFrame f;
            try { f = Make(p); }
            // The row bands are only needed while one frame is built.
            finally { clipRegions.Clear(); }
            key = k;
            cached = f;
            return f;
        }
    }

    static BuildingFrame Make(MassFormParameters p)
    {
        BuildingFrame f = new BuildingFrame();
        List<List<P3[]>> instances = MassFormModel.FloorSolids(p);
        double top = 0;
        foreach (List<P3[]> mem in instances)
            foreach (P3[] solid in mem)
                foreach (P3 q in solid) top = Math.Max(top, q.Z);
        // The storey height is never below 2.5 m.
        double sh = f.StoreyHeight = Math.Max(2.5, p.FloorHeight);
        f.Top = top;
        if (top <= 0)
        {
            f.Notes.Add("The mass has no parts that can hold floors.");
            return f;
        }
        // Plates are cut just above each floor level. Ceilings (next floor at the part's own
        // height) only feed the columns, which have to stand inside BOTH their own floor and the
        // one they hold up.
        List<PathsD> ceilings = new List<PathsD>();
        List<PathsD> plates = new List<PathsD>();
        int guard = 0;
        // No floor starts within 2 m of the top, and at most 300 levels are tried. Index counts
        // skipped levels too, so it can differ from the position in Storeys.
        for (double z = 0; z < top - 2 && guard < 300; guard++)
        {
            // Cutting 5 cm above the level lets a part whose base sits exactly on the level count
            // as floor.
            PathsD raw = Clean(ToPaths(WorldMassModel.PlanAt(instances, z + 0.05)),
                               p.MinPlate, p.SlabSetback);
            double ar = Area(raw);
            if (ar >= 4)
            {
                FrameStorey s = new FrameStorey { Index = guard, Z = z, Plate = ToLoops(raw), Area = ar };
                // The ceiling is cut just under the next level but never above top - 0.05, so the
                // top storey still finds a section.
                f.Storeys.Add(s); plates.Add(raw); ceilings.Add(ToPaths(WorldMassModel.PlanAt(instances, Math.Min(top - 0.05, z + sh - 0.05)))); f.Gfa += ar;
            }
            z += sh;
        }
        if (f.Storeys.Count == 0)
        {
            f.Notes.Add("No floor fits in the mass (try a lower storey height or narrower strips).");
            return f;
        }
        // A core only makes sense when the building is worth climbing: on one or two small
        // storeys a stair is enough.
        bool tall = f.Storeys.Count >= 3 || top > 10.5;
        // A plate over 800 m² makes even a low building worth a core.
        if (!tall) foreach (FrameStorey s in f.Storeys) if (s.Area > 800) tall = true;
        if (p.Cores && !tall)
        {
            f.Notes.Add("No core: one or two storeys on small plates (a stair is enough).");
        }
        else if (p.Cores && p.Engineer)
        {
            // The model sizes its own core from the height and the largest part of the floor a
            // third of the way up.
            MassFormParameters own = new MassFormParameters();
            // Each public field is copied so the core size can change without touching p.
            // Reference-type fields stay shared.
            foreach (System.Reflection.FieldInfo fi in typeof(MassFormParameters).GetFields())
                fi.SetValue(own, fi.GetValue(p));
            // A third of the way up, never past the last plate: 1 plate gives 0 and 7 plates give
            // 2.
            int k3 = Math.Min(plates.Count - 1, plates.Count / 3);
            PathD foot = null; double best = 0;
            foreach (PathD part in plates[k3])
            {
                double ar = Clipper.Area(part); if (ar > best) { best = ar; foot = part; }
            }
            double ox = 0, oy = 0, ow = 0, od = 0;
            // Bounds hands back the far corner in ow and od, so ow - ox and od - oy are the part's
            // width and depth.
            if (foot != null) Bounds(new PathsD { foot }, out ox, out oy, out ow, out od);
            double cw, cd; StructEngine.CoreSize(top, best, ow - ox, od - oy, out cw, out cd);
            own.CoreWidth = cw; own.CoreDepth = cd;
            // Above 60 m the reach is at least 45 m.
            if (top > 60) own.CoreReach = Math.Max(p.CoreReach, 45);
            int mark = f.Notes.Count;
            PlaceCores(f, own, plates);
            // When no core of that size fits, go back to the asked size.
            if (f.Cores.Count == 0) { f.Notes.RemoveRange(mark, f.Notes.Count - mark); PlaceCores(f, p, plates); }
        }
        else if (p.Cores) PlaceCores(f, p, plates);
        // With "Core over the roof" the shaft runs to the roof's surface over its footprint
        // instead of the level above.
        RoofField roof = null;
        if (p.CoreToRoof && f.Cores.Count > 0)
            try
            {
                roof = MassRoofPattern.Field(p);
                // An empty roof, or one that fails to load, counts as no roof.
                if (roof != null && roof.Empty) roof = null;
            }
            catch { roof = null; }
        foreach (FrameCore fc in f.Cores)
        {
            // Without a roof the shaft ends one storey height above its top storey, and never
            // above the mass.
            double to = Math.Min(top, f.Storeys[fc.To].Z + sh);
            bool topFloor = fc.To >= f.Storeys.Count - 1;
            if (p.CoreToRoof)
            {
                double roofZ = double.MaxValue;
                int roofN = 0;
                // The roof is read at the centre, near the corners and at the edge midpoints;
                // the median of the heights found is taken.
                if (roof != null && fc.Outline != null && fc.Outline.Count == 4)
                {
                    // The samples are pulled 8% towards the centre so they land on the roof over
                    // the shaft rather than on its outline. At most nine points are read.
                    double walk = 0.92;
                    List<double[]> pts = new List<double[]>();
                    pts.Add(new double[] { fc.X, fc.Y });
                    for (int k = 0; k < 4; k++)
                    {
                        Pt2 a = fc.Outline[k];
                        Pt2 b = fc.Outline[(k + 1) % 4];
                        pts.Add(new double[] { fc.X + (a.X - fc.X) * walk, fc.Y + (a.Y - fc.Y) * walk });
                        pts.Add(new double[] { fc.X + ((a.X + b.X) / 2 - fc.X) * walk,
                                               fc.Y + ((a.Y + b.Y) / 2 - fc.Y) * walk });
                    }
                    List<double> rs = new List<double>();
                    foreach (double[] q in pts)
                    {
                        double? r = roof.Z(q[0], q[1]);
                        if (r != null) rs.Add(r.Value);
                    }
                    roofN = rs.Count;
                    // For an even count this takes the upper of the two middle heights.
                    if (roofN > 0) { rs.Sort(); roofZ = rs[rs.Count / 2]; }
                }
                // Fewer than three hits are not trusted. The shaft then stops at the level above,
                // or at the top when it serves the top storey. With a roof it always clears its
                // own top storey by 1 m.
                if (roofN >= 3)
                    to = Math.Min(top, Math.Max(f.Storeys[fc.To].Z + 1.0, roofZ));
                else if (topFloor) to = top;
                // A shaft that reaches the roof gets the part over the roof as well.
                if (roofZ < double.MaxValue && to >= roofZ - 0.5) topFloor = true;
            }
            // A negative over-roof height adds nothing.
            fc.TopZ = to + (topFloor ? Math.Max(0, p.CoreOverRoof) : 0);
        }
        if (p.Columns) PlaceColumns(f, p, plates, ceilings);
        return f;
    }

    // A floor plate is the outline without the parts thinner than the minimum width, set back
    // from the footprint; pieces under 4 m² are dropped and the rest is merged.
    static PathsD Clean(PathsD raw, double minW, double setback)
    {
        if (raw.Count == 0) return raw;
        PathsD res = raw;
        // Shrinking by half the minimum width and growing back removes every strip narrower than
        // it: with 3 m, a 2 m neck vanishes. The intersection with the raw outline stops the
        // mitred regrowth from reaching past the original edge.
        if (minW > 0.05)
            res = Clipper.Intersect(
                Clipper.InflatePaths(Clipper.InflatePaths(raw, -minW / 2, JoinType.Miter,
                    EndType.Polygon, 4.0, 4), minW / 2, JoinType.Miter, EndType.Polygon, 4.0, 4),
                raw, FillRule.NonZero, 4);
        if (setback > 0.005)
            res = Clipper.InflatePaths(res, -setback, JoinType.Miter, EndType.Polygon, 4.0, 4);
        PathsD pieces = new PathsD();
        foreach (PathD pd in res)
        {
            double ar = Clipper.Area(pd);
            // Clipper gives holes a negative area, so every hole is kept whatever its size and
            // only outer pieces under 4 m² are dropped. The union with the positive fill rule then
            // merges what is left.
            if (ar < 0 || ar >= 4) pieces.Add(pd);
        }
        return Clipper.BooleanOp(ClipType.Union, pieces, null, FillRule.Positive, 4);
    }

    static PathsD ToPaths(List<List<Pt2>> loops)
    {
        PathsD ps = new PathsD();
        foreach (List<Pt2> lp in loops)
        {
            PathD pd = new PathD(lp.Count);
            foreach (Pt2 q in lp) pd.Add(new PointD(q.X, q.Y));
            ps.Add(pd);
        }
        return ps;
    }

    static List<List<Pt2>> ToLoops(PathsD ps)
    {
        List<List<Pt2>> loops = new List<List<Pt2>>();
        foreach (PathD pd in ps)
        {
            if (pd.Count < 3) continue;
            List<Pt2> lp = new List<Pt2>(pd.Count);
            foreach (PointD q in pd) lp.Add(new Pt2(q.x, q.y));
            loops.Add(lp);
        }
        return loops;
    }

    static double Area(PathsD ps)
    {
        double a = 0; foreach (PathD pd in ps) a += Clipper.Area(pd);
        return a;
    }

    // "Inside this shape?" is asked for every candidate core and column; it runs on the
    // region's row bands, cached per PathsD.
    static bool Inside(PathsD ps, double x, double y)
    {
        return RegionOf(ps).Inside(x, y);
    }

    static void Bounds(PathsD ps, out double x0, out double y0, out double x1, out double y1)
    {
        x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
        foreach (PathD pd in ps) foreach (PointD q in pd)
        {
            x0 = Math.Min(x0, q.x); x1 = Math.Max(x1, q.x);
            y0 = Math.Min(y0, q.y); y1 = Math.Max(y1, q.y);
        }
    }

    // The centroid of the union of closed loops, by the shoelace formula. A hole puts a
    // negative term in, so the result is the material's centre. Loops that cancel to a zero
    // net fall back to the bounding centre.
    static void Centroid(PathsD ps, out double cx, out double cy)
    {
        double ax = 0, bx = 0, by = 0;
        foreach (PathD pd in ps)
        {
            for (int i = 0; i < pd.Count; i++)
            {
                PointD a = pd[i], b = pd[(i + 1) % pd.Count];
                double cr = a.x * b.y - b.x * a.y;
                ax += cr; bx += (a.x + b.x) * cr; by += (a.y + b.y) * cr;
            }
        }
        if (Math.Abs(ax) < 1e-9)
        {
            double x0, y0, x1, y1; Bounds(ps, out x0, out y0, out x1, out y1);
            cx = (x0 + x1) / 2; cy = (y0 + y1) / 2;
            return;
        }
        cx = bx / (3 * ax); cy = by / (3 * ax);
    }

    // -- a core --------------------------------------------------------------------------

    public static List<Pt2> Rect(double x, double y, double w, double d, double ang)
    {
        double cs = Math.Cos(ang), sn = Math.Sin(ang);
        double hw = w / 2, hd = d / 2;
        List<Pt2> l = new List<Pt2>();
        foreach (double[] c in new double[][] {
            new double[] { -hw, -hd }, new double[] { hw, -hd }, new double[] { hw, hd }, new double[] { -hw, hd } })
            l.Add(new Pt2(x + c[0] * cs - c[1] * sn, y + c[0] * sn + c[1] * cs));
        return l;
    }

    static bool Fits(PathsD region, List<Pt2> rect)
    {
        for (int i = 0; i < 4; i++)
        {
            Pt2 p = rect[i], q = rect[(i + 1) % 4];
            for (int k = 0; k < 3; k++)
            {
                // There are three samples per side (a corner and the two third-points), twelve in
                // all.
                double t = k / 3.0;
                if (!Inside(region, p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t)) return false;
            }
        }
        // A non-convex floor can leave a gap between the samples on the rectangle's edges:
        // a corner of the region inside the rectangle shows it.
        return !RegionOf(region).CornerIn(rect);
    }

    static void PlaceCores(BuildingFrame f, MassFormParameters p, List<PathsD> plates)
    {
        // A core is at least 2 × 2 m, and its reach is at least 5 m.
        double w = Math.Max(2, p.CoreWidth), d = Math.Max(2, p.CoreDepth);
        double reach = Math.Max(5, p.CoreReach);
        PathsD lowest = plates[0];
        double mnx, mny, mxx, mxy; Bounds(lowest, out mnx, out mny, out mxx, out mxy);
        double cx, cy; Centroid(lowest, out cx, out cy);
        // The candidate grid is about 30 × 30 over the lowest floor's box, never finer than 1.5 m.
        // A 60 × 45 m box gives a 1.73 m step.
        double step = Math.Max(1.5, Math.Sqrt((mxx - mnx) * (mxy - mny) / 900.0));
        List<FrameCore> cands = new List<FrameCore>();
        for (double x = mnx + step / 2; x < mxx; x += step)
            for (double y = mny + step / 2; y < mxy; y += step)
            {
                if (!Inside(lowest, x, y)) continue;
                double ang = CoreAngle(p, x, y, cx, cy);
                List<Pt2> rect = Rect(x, y, w, d, ang);
                if (!Fits(lowest, rect)) continue;
                int top = 0;
                while (top + 1 < plates.Count && Fits(plates[top + 1], rect)) top++;
                cands.Add(new FrameCore { X = x, Y = y, W = w, D = d, Angle = ang, From = 0, To = top, Outline = rect });
            }
        if (cands.Count == 0)
        {
            f.Notes.Add("No core of " + w.ToString("0.#") + " × " + d.ToString("0.#") + " m fits inside the lowest floor: make it smaller.");
            return;
        }
        double gfa = 0;
        foreach (FrameStorey s in f.Storeys) gfa += s.Area;
        // This gives about 6000 sample points over all floors together, never closer than 1.5 m.
        // 24 000 m² gives a 2 m spacing.
        double stop = Math.Max(1.5, Math.Sqrt(gfa / 6000.0));
        List<double[]> pts = new List<double[]>();           // x, y, topmost level
        for (int k = 0; k < plates.Count; k++)
        {
            double px0, py0, px1, py1; Bounds(plates[k], out px0, out py0, out px1, out py1);
            for (double x = px0 + stop / 2; x < px1; x += stop)
                for (double y = py0 + stop / 2; y < py1; y += stop)
                    if (Inside(plates[k], x, y)) pts.Add(new double[] { x, y, k });
        }
        if (pts.Count == 0) return;
        List<int>[] serves = new List<int>[cands.Count];
        double r2 = reach * reach;
        for (int i = 0; i < cands.Count; i++)
        {
            serves[i] = new List<int>();
            FrameCore c = cands[i];
            for (int k = 0; k < pts.Count; k++)
            {
                double[] q = pts[k];
                if (q[2] > c.To) continue;                   // missing circulation upwards
                double ddx = q[0] - c.X, ddy = q[1] - c.Y;
                if (ddx * ddx + ddy * ddy <= r2) serves[i].Add(k);
            }
        }
        bool[] done = new bool[pts.Count];
        int count = 0;
        // Cores keep a distance from one another.
        double mind = Math.Max(Math.Max(w, d) + 4, 0.5 * reach);
        while (f.Cores.Count < MaxCores && count < pts.Count)
        {
            int best = -1, bestN = 0; double bestTo = -1, bestC = double.MaxValue;
            for (int i = 0; i < cands.Count; i++)
            {
                FrameCore c = cands[i];
                bool apart = true;
                foreach (FrameCore g in f.Cores)
                {
                    double ex = g.X - c.X, ey = g.Y - c.Y;
                    if (ex * ex + ey * ey < mind * mind) { apart = false; break; }
                }
                if (!apart) continue;
                int n = 0;
                foreach (int k in serves[i]) if (!done[k]) n++;
                // On a tie the core that runs higher wins, then the one nearer the middle.
                double d0 = (c.X - cx) * (c.X - cx) + (c.Y - cy) * (c.Y - cy);
                // n > 0 keeps a candidate that adds nothing from winning on height or position
                // alone.
                if (n > bestN || (n == bestN && n > 0 && (c.To > bestTo || (c.To == bestTo && d0 < bestC))))
                { best = i; bestN = n; bestTo = c.To; bestC = d0; }
            }
            // Placing stops when the best core adds fewer than 1% of the sample points (at least
            // one), or when no candidate is far enough from those already placed.
            if (best < 0 || bestN < Math.Max(1, pts.Count / 100)) break;
            f.Cores.Add(cands[best]);
            foreach (int k in serves[best]) if (!done[k]) { done[k] = true; count++; }
        }
        // This is the share of sample points. The points are evenly spaced, so each storey is
        // weighted by its area.
        f.CoveredShare = (double)count / pts.Count;
        if (f.CoveredShare < 0.995)
            f.Notes.Add(Math.Round(100 * (1 - f.CoveredShare)).ToString() + " % of the floor area is more than "
                        + reach.ToString("0") + " m from a core (no core fits under it, or it is too far): raise the reach or make the cores smaller.");
        if (f.Cores.Count == 1 && f.Gfa > 3000)
            f.Notes.Add("One core: it needs two separate stairs inside it.");
    }

    static double CoreAngle(MassFormParameters p, double x, double y, double cx, double cy)
    {
        // A square grid turns its cores with the grid's angle; on the other grids the core
        // runs tangent to the ring around the middle.
        if (p.GridKind == 0) return p.GridAngle * Math.PI / 180;
        // This angle is perpendicular to the direction from the centroid to the core.
        return Math.Atan2(y - cy, x - cx) + Math.PI / 2;
    }

    // -- the columns ---------------------------------------------------------------------
    // Radial: rings around the lowest floor's centre. Following the outline: offsets of the
    // largest plate inwards. Square: a grid at the grid's angle. The points are then kept on
    // every floor where both the floor and the one above hold them and no core is in the way.

    static void PlaceColumns(BuildingFrame f, MassFormParameters p, List<PathsD> plates, List<PathsD> ceilings)
    {
        double g = Math.Max(3, p.GridSpacing);
        double ang = p.GridAngle * Math.PI / 180;
        // The edge distance is measured to the column's face, which is why half its size is added.
        double edge = Math.Max(0, p.ColumnEdge) + Math.Max(0.1, p.ColumnSize) / 2;
        int top = 0;
        // This picks the largest plate; on equal areas the lower one is kept.
        for (int k = 1; k < plates.Count; k++)
            if (f.Storeys[k].Area > f.Storeys[top].Area) top = k;
        PathsD mass = plates[top];

        // The grid is centred on the lowest floor and spans the bounding box of every floor.
        double cx0, cy0; Centroid(plates[0], out cx0, out cy0);
        double mnx, mny, mxx, mxy; Bounds(mass, out mnx, out mny, out mxx, out mxy);
        foreach (PathsD q in plates)
        {
            double qx0, qy0, qx1, qy1; Bounds(q, out qx0, out qy0, out qx1, out qy1);
            mnx = Math.Min(mnx, qx0); mny = Math.Min(mny, qy0);
            mxx = Math.Max(mxx, qx1); mxy = Math.Max(mxy, qy1);
        }
        List<Pt2> pts = new List<Pt2>();
        if (p.GridKind == 1)
        {
            double reach = 0;
            foreach (double[] c in new double[][] {
                new double[] { mnx, mny }, new double[] { mxx, mny },
                new double[] { mxx, mxy }, new double[] { mnx, mxy } })
                reach = Math.Max(reach, Math.Sqrt((c[0] - cx0) * (c[0] - cx0) + (c[1] - cy0) * (c[1] - cy0)));
            // This is a spoke count: a multiple of 4, at least 8, set so the outermost ring's
            // spacing is near g / 0.6. A reach of 30 m and g of 6 m give 20.
            int rings = Math.Max(8, (int)(Math.Round(2 * Math.PI * reach * 0.6 / g / 4)) * 4);
            pts.Add(new Pt2(cx0, cy0));
            for (double r = g; r <= reach + 0.01; r += g)
            {
                int step = 1;
                while (2 * Math.PI * r / rings * step < 0.6 * g && step < rings)
                {
                    // The step always divides the spoke count, so the spacing is even round the ring.
                    do step++; while (rings % step != 0);
                }
                for (int i = 0; i < rings; i += step)
                {
                    double th = ang + 2 * Math.PI * i / rings;
                    pts.Add(new Pt2(cx0 + r * Math.Cos(th), cy0 + r * Math.Sin(th)));
                }
            }
        }
        else if (p.GridKind == 2)
        {
            PathsD ring = Clipper.InflatePaths(mass, -edge, JoinType.Round, EndType.Polygon, 2.0, 4);
            // Each pass offsets the last ring a further g inwards, for at most 60 passes or until
            // nothing is left.
            for (int pass = 0; pass < 60 && ring.Count > 0; pass++)
            {
                foreach (PathD line in ring) AlongLoop(line, g, pts);
                ring = Clipper.InflatePaths(ring, -g, JoinType.Round, EndType.Polygon, 2.0, 4);
            }
            List<Pt2> ded = new List<Pt2>();
            // Points closer than g / 2 to one already kept are dropped, so the first one found
            // wins.
            double d2 = 0.25 * g * g;
            foreach (Pt2 q in pts)
            {
                bool dup = false;
                foreach (Pt2 e in ded) if ((e.X - q.X) * (e.X - q.X) + (e.Y - q.Y) * (e.Y - q.Y) < d2) { dup = true; break; }
                if (!dup) ded.Add(q);
            }
            pts = ded;
        }
        else
        {
            double ca = Math.Cos(ang), sa = Math.Sin(ang);
            // This is half the box's diagonal plus one bay, measured around the box centre.
            double width = Math.Sqrt((mxx - mnx) * (mxx - mnx) + (mxy - mny) * (mxy - mny)) / 2 + g;
            double ox = (mnx + mxx) / 2, oy = (mny + mxy) / 2;
            // The grid is centred on the centroid, not the box, so it needs enough bays to reach
            // from the centroid past the box's far side.
            int k = (int)Math.Ceiling((width + Math.Sqrt((ox - cx0) * (ox - cx0) + (oy - cy0) * (oy - cy0))) / g) + 1;
            for (int i = -k; i <= k; i++)
                for (int j = -k; j <= k; j++)
                {
                    // The half-bay offset puts the centroid in the middle of a bay, not on a
                    // column.
                    double u = (i + 0.5) * g, v = (j + 0.5) * g;
                    double x = cx0 + u * ca - v * sa, y = cy0 + u * sa + v * ca;
                    if (Math.Abs(x - ox) > width || Math.Abs(y - oy) > width) continue;
                    pts.Add(new Pt2(x, y));
                }
        }

        // Each floor: a column stands inside its own floor and the one it holds up, both kept
        // the edge distance in, and not inside a core that passes the floor.
        for (int k = 0; k < plates.Count; k++)
        {
            // Storeys are filled from the lowest up, so reaching the cap leaves only the upper
            // ones without columns.
            if (f.ColumnsCapped) break;
            PathsD owned = Clipper.InflatePaths(plates[k], -edge, JoinType.Miter, EndType.Polygon, 4.0, 4);
            // The ceiling goes through the same cleaning as a plate, so a column must stand on the
            // floor above as that floor is built.
            PathsD held = Clipper.InflatePaths(Clean(ceilings[k], p.MinPlate, p.SlabSetback), -edge, JoinType.Miter, EndType.Polygon, 4.0, 4);
            if (owned.Count == 0 || held.Count == 0) continue;
            List<PathD> cores = new List<PathD>();
            foreach (FrameCore c in f.Cores)
                if (k >= c.From && k <= c.To)
                {
                    PathD pd = new PathD(4);
                    // Columns keep 0.75 m clear of each core on every side.
                    foreach (Pt2 q in Rect(c.X, c.Y, c.W + 1.5, c.D + 1.5, c.Angle)) pd.Add(new PointD(q.X, q.Y));
                    cores.Add(pd);
                }
            foreach (Pt2 q in pts)
            {
                if (!Inside(owned, q.X, q.Y) || !Inside(held, q.X, q.Y)) continue;
                bool cut = false;
                foreach (PathD pd in cores)
                    if (Clipper.PointInPolygon(new PointD(q.X, q.Y), pd) != PointInPolygonResult.IsOutside)
                    { cut = true; break; }
                if (cut) continue;
                if (f.Columns.Count >= MaxColumns) { f.ColumnsCapped = true; break; }
                f.Columns.Add(new FrameColumn { X = q.X, Y = q.Y, Storey = k });
            }
        }
        if (f.ColumnsCapped)
            f.Notes.Add("More than " + MaxColumns.ToString("#,0") + " columns: the upper storeys were left without them (widen the grid).");
        if (f.Columns.Count == 0)
            f.Notes.Add("No column fits the floors with this grid (a smaller spacing or edge distance).");
    }

    // Walk a loop's perimeter and drop a point every `step` metres.
    static void AlongLoop(PathD pd, double step, List<Pt2> outp)
    {
        const int maxPts = 200000;
        double per = 0;
        for (int i = 0; i < pd.Count; i++)
        {
            PointD a = pd[i], b = pd[(i + 1) % pd.Count];
            per += Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y));
        }
        // A loop shorter than half a step gets a single point at the average of its vertices.
        if (per < step * 0.5)
        {
            if (pd.Count > 0)
            {
                double sx = 0, sy = 0;
                foreach (PointD q in pd) { sx += q.x; sy += q.y; }
                outp.Add(new Pt2(sx / pd.Count, sy / pd.Count));
            }
            return;
        }
        // The spacing is stretched to divide the perimeter evenly: 50 m with a 6 m step gives 8
        // bays of 6.25 m.
        int segs = Math.Max(1, (int)Math.Round(per / step));
        double s = per / segs;
        double acc = 0, done = 0;
        for (int i = 0; i < pd.Count; i++)
        {
            // The cap counts every point in outp, including those from earlier loops.
            if (outp.Count >= maxPts) break;
            PointD a = pd[i], b = pd[(i + 1) % pd.Count];
            double d = Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y));
            // Stopping short of the full perimeter keeps a second point off the loop's start.
            while (acc <= done + d + 1e-9 && acc < per - 1e-6)
            {
                double t = d > 1e-12 ? (acc - done) / d : 0;
                outp.Add(new Pt2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t));
                acc += s;
            }
            done += d;
        }
    }

    // A floor's plate, drilled by the shafts of the cores that pass through it (not the
    // lowest floor a core stands on).
    public List<List<Pt2>> FloorAt(int i, bool coreHoles)
    {
        FrameStorey s = Storeys[i];
        if (!coreHoles || Cores.Count == 0) return s.Plate;
        PathsD plate = ToPaths(s.Plate);
        PathsD holes = new PathsD();
        foreach (FrameCore c in Cores)
        {
            // The floor a core stands on is not drilled, and neither are floors above its top.
            if (i <= c.From || i > c.To) continue;
            PathD pd = new PathD(4);
            // Each hole is 0.3 m smaller than the core on every side, and never under 0.5 m
            // across.
            foreach (Pt2 q in Rect(c.X, c.Y, Math.Max(0.5, c.W - 0.6), Math.Max(0.5, c.D - 0.6), c.Angle))
                pd.Add(new PointD(q.X, q.Y));
            holes.Add(pd);
        }
        if (holes.Count == 0) return s.Plate;
        return ToLoops(Clipper.BooleanOp(ClipType.Difference, plate, holes, FillRule.NonZero, 4));
    }

    // -- the line at the bottom of the inspector -----------------------------------------
    public string Summary()
    {
        List<string> parts = new List<string>();
        parts.Add(Storeys.Count + " storeys · " + Gfa.ToString("#,0") + " m² of floor");
        if (Cores.Count > 0) parts.Add(Cores.Count + (Cores.Count == 1 ? " core" : " cores"));
        if (Columns.Count > 0) parts.Add(Columns.Count.ToString("#,0") + " columns");
        return string.Join(" · ", parts.ToArray());
    }

    // A region's edges sorted into horizontal rows, so an inside test only looks at the edges
    // of its own row.
    sealed class RegionBands
    {
        readonly double y0, h;
        readonly int rows;
        readonly List<double[]>[] bands;       // x1,y1,x2,y2

        public RegionBands(PathsD ps)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            int n = 0;
            foreach (PathD pd in ps)
            {
                n += pd.Count;
                foreach (PointD q in pd) { lo = Math.Min(lo, q.y); hi = Math.Max(hi, q.y); }
            }
            if (n == 0) { rows = 0; return; }
            y0 = lo;
            // About one row per two vertices, at most 4000. A flat region still gets a positive
            // row height.
            rows = Math.Max(1, Math.Min(4000, n / 2));
            h = Math.Max(1e-6, (hi - lo) / rows);
            bands = new List<double[]>[rows];
            foreach (PathD pd in ps)
                for (int i = 0; i < pd.Count; i++)
                {
                    PointD p = pd[i], q = pd[(i + 1) % pd.Count];
                    double[] e = new double[] { p.x, p.y, q.x, q.y };
                    // An edge is stored in every row its y span touches, so a long steep edge
                    // appears in many rows.
                    int r0 = Row(Math.Min(p.y, q.y)), r1 = Row(Math.Max(p.y, q.y));
                    for (int r = r0; r <= r1; r++)
                        (bands[r] ?? (bands[r] = new List<double[]>())).Add(e);
                }
        }

        int Row(double y) { return Math.Max(0, Math.Min(rows - 1, (int)((y - y0) / h))); }

        // The winding number on a probe's own row: the non-zero rule, against the edges of
        // that row.
        public bool Inside(double x, double y)
        {
            if (rows == 0 || y < y0 || y > y0 + rows * h) return false;
            List<double[]> es = bands[Row(y)];
            if (es == null) return false;
            int w = 0;
            foreach (double[] e in es)
            {
                double cross = (e[2] - e[0]) * (y - e[1]) - (x - e[0]) * (e[3] - e[1]);
                // An edge counts only when y lies in its half-open span from lower to upper end,
                // so a probe level with a vertex is not counted twice.
                if (e[1] <= y) { if (e[3] > y && cross > 0) w++; }
                else if (e[3] <= y && cross < 0) w--;
            }
            return w > 0;
        }

        // Whether a vertex of the region lies strictly inside the quad; only the rows the
        // quad's own y span covers are looked at.
        public bool CornerIn(List<Pt2> q)
        {
            if (rows == 0) return false;
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (Pt2 p in q) { lo = Math.Min(lo, p.Y); hi = Math.Max(hi, p.Y); }
            for (int r = Row(lo); r <= Row(hi); r++)
            {
                List<double[]> es = bands[r];
                if (es == null) continue;
                // Every vertex is the start of exactly one edge, and that edge is stored in the
                // vertex's own row. Testing the start points in the covered rows therefore finds
                // any vertex inside the quad.
                foreach (double[] e in es) if (InQuad(q, e[0], e[1])) return true;
            }
            return false;
        }

        static bool InQuad(List<Pt2> q, double x, double y)
        {
            int sign = 0;
            for (int i = 0; i < q.Count; i++)
            {
                Pt2 a = q[i], b = q[(i + 1) % q.Count];
                double cross = (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X);
                // A point on a side counts as outside. The sign check accepts the quad in either
                // turning order.
                if (Math.Abs(cross) < 1e-9) return false;
                int s = cross > 0 ? 1 : -1;
                if (sign == 0) sign = s; else if (s != sign) return false;
            }
            return true;
        }
    }

    // A region's row bands, cached per PathsD while one frame is built.
    static Dictionary<PathsD, RegionBands> clipRegions = new Dictionary<PathsD, RegionBands>();
    static RegionBands RegionOf(PathsD ps)
    {
        RegionBands r;
        if (clipRegions.TryGetValue(ps, out r)) return r;
        r = new RegionBands(ps);
        clipRegions[ps] = r;
        return r;
    }
}
