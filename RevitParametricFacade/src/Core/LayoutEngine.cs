/*
 * Turns a set of facade parameters and a wall size into a FacadeLayout of pieces, fins, sculpted
 * blades and plates. Build runs BuildRaw first. BuildRaw sets the per-thread aspect and height,
 * may coarsen the cells to stay within a count budget, dispatches to a type-specific builder and
 * then runs PostPieces. Build then cuts opening rectangles out of every element list and finally
 * clips the result to a region outline. FieldValue evaluates the same pattern at a single point,
 * seeding its Random from the position and temporarily overriding the per-thread aspect and
 * height. The rest are geometry helpers: range cutting, half-plane rectangle subtraction, bounds,
 * convexity, and Voronoi cell clipping.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    public static partial class LayoutEngine
    {
        /// <summary>
        /// Per-thread aspect ratio (length over height) and wall height. BuildRaw sets them for a
        /// whole build, and FieldValue overrides them only for the length of its call.
        /// </summary>
        [ThreadStatic] static double aspectNow, heightNow;
        /// <summary>
        /// ThreadStatic gives each thread its own copy of these cached values. BuildRaw resets
        /// closeFor to null at the start of every build.
        /// </summary>
        [ThreadStatic] static FacadeParameters closeFor;
        [ThreadStatic] static double closeL, closeH;
        [ThreadStatic] static ClosingLines.Field closeField;
        [ThreadStatic] static FacadeParameters secondOf, secondP;
        [ThreadStatic] static string secondKey;
        [ThreadStatic] static List<double[]> shapedOf, shapedPts;
        [ThreadStatic] static double[] shapedKey;
        const int Prec = 4;

        [ThreadStatic] static int motifBudget, pictureCap;
        public const int MaxTrees = 300;
        static string tileKey;
        static PictureTile tileLast;
        [ThreadStatic] static List<long[]> compSums;

        /// <summary>
        /// Builds a paving layout directly. Unlike Build, it skips the cell budget, PostPieces,
        /// openings and region clipping.
        /// </summary>
        public static FacadeLayout Paving(FacadeParameters p, double L, double H)
        {
            var lay = new FacadeLayout { Type = FacadeType.Paving, WallLength = L, WallHeight = H };
            BuildPaving(p, L, H, lay);
            return lay;
        }

        // Build a layout, honouring user rectangles if provided
        public static FacadeLayout Build(FacadeParameters p, double L, double H) => Build(p, L, H, null);
        public static FacadeLayout Build(FacadeParameters p, double L, double H, List<Rect2> openings) { return Build(p, L, H, openings, null); }
        /// <summary>
        /// The order matters: openings are cut from the raw layout before the region clip, so the
        /// region sees the layout with its openings already removed.
        /// </summary>
        public static FacadeLayout Build(FacadeParameters p, double L, double H, List<Rect2> openings, List<List<Pt2>> region)
        {
            var lay = BuildRaw(p, L, H);
            if (openings != null && openings.Count > 0) ApplyOpenings(lay, openings);
            // clip the assembled facade to the region outline
            if (region != null && region.Count > 0) ApplyRegion(lay, region);
            return lay;
        }
        // value at facade-surface parameters (u,v) as a 0..1 pattern value, seeded by the
        // position so it doesn't depend on build order. The caller's aspect and height apply
        // during the call and are restored afterwards.
        public static double FieldValue(FacadeParameters p, double u, double v, double aspect, double height)
        {
            // The previous values are saved so that a call made in the middle of a build leaves
            // that build's aspect and height intact once the finally block restores them.
            double a0 = aspectNow, h0 = heightNow;
            aspectNow = aspect > 1e-9 ? aspect : 1.0;
            heightNow = height > 1e-9 ? height : 1.0;
            try
            {
                // Multiplication binds tighter than XOR, so this is (floorU*73856093) ^
                // (floorV*19349663) ^ (Seed*83492791), which wraps on overflow in the default
                // unchecked context. For example, u = 0.5 gives floor(50001.5) = 50001. The same
                // u, v and Seed always give the same Random, so the value does not depend on call
                // order.
                int sd = (int)Math.Floor(u * 100003.0) * 73856093 ^ (int)Math.Floor(v * 100019.0) * 19349663 ^ (p.Seed * 83492791);
                return Clamp(PatternValueRaw(p, u, v, new Random(sd)), 0.0, 1.0);
            }
            finally { aspectNow = a0; heightNow = h0; }
        }

        static FacadeLayout BuildRaw(FacadeParameters p, double L, double H)
        {
            // Zero or negative heights fall back to an aspect of 1, so no division by zero occurs.
            // These fields are set before the size check, so even an empty layout leaves them
            // updated.
            aspectNow = H > 1e-9 ? L / H : 1.0; heightNow = H; closeFor = null;
            // A custom shape is loaded from ShapePts once per build; every other shape clears it.
            customShape = p.Shape == ShapeType.Custom ? ImagePattern.Points(p.ShapePts) : null;
            var lay = new FacadeLayout { Type = p.Type, WallLength = L, WallHeight = H };
            // A wall with a non-positive or NaN size yields an empty layout of the requested type.
            if (L <= 0 || H <= 0 || double.IsNaN(L) || double.IsNaN(H)) return lay;
            // cap the number of generated cells: beyond the budget, cells and gaps are scaled up
            bool micro = p.Type == FacadeType.VerticalFins || p.Type == FacadeType.HorizontalLouvers
                || p.Type == FacadeType.SculptedFins || p.Type == FacadeType.RibbonLouvers
                || LaserLike(p);
            // Fin, louver, sculpted and laser-like types skip the cell budget because their
            // element counts are bounded elsewhere.
            if (!micro)
            {
                // Pitch per cell is the clamped cell size plus the gap, floored at 0.01 so that a
                // negative gap cannot make the pitch zero or negative.
                double spX = Math.Max(0.01, Math.Max(0.02, p.CellWidth) + p.GapX);
                double spY = Math.Max(0.01, Math.Max(0.02, p.CellHeight) + p.GapY);
                // These two types use square cells based on the width pitch, so the count uses the
                // same spacing on both axes.
                if (p.Type == FacadeType.IslamicLattice || p.Type == FacadeType.Diagrid) spY = spX;
                double cells = L / spX * (H / spY);
                // With an explicit, non-fitted grid, the estimate is capped by Columns × Rows,
                // because no more cells than that will be built.
                if (!p.FitToWall && p.Columns > 0 && p.Rows > 0) cells = Math.Min(cells, (double)p.Columns * p.Rows);
                double budget = p.Type == FacadeType.IslamicLattice ? 250 : p.Type == FacadeType.Kinetic ? 1200 : p.Type == FacadeType.Drape ? 1800 : p.Type == FacadeType.BrickWave ? 7000 : 6000;
                if (cells > budget)
                {
                    // Scaling both axes by sqrt(cells/budget) brings the count down to the budget.
                    // For example, 24000 cells against a budget of 6000 gives f = 2, so sizes and
                    // gaps double and the count falls to about 24000/4 = 6000.
                    double f = Math.Sqrt(cells / budget);
                    // The scaled values are written to p.Clone(), not to the caller's parameter
                    // object.
                    p = p.Clone();
                    p.CellWidth *= f; p.CellHeight *= f; p.GapX *= f; p.GapY *= f;
                    // Bar width grows with the scale but at most threefold, so heavily coarsened
                    // layouts do not get oversized bars.
                    p.BarWidth *= Math.Min(f, 3.0);
                }
            }
            switch (p.Type)
            {
                case FacadeType.VerticalFins:
                case FacadeType.HorizontalLouvers:
                    BuildFins(p, L, H, lay); break;
                case FacadeType.VoronoiCells:
                case FacadeType.VoronoiScreen:
                    BuildVoronoi(p, L, H, lay); break;
                case FacadeType.OrganicTriangles:
                    BuildOrganicTriangles(p, L, H, lay); break;
                case FacadeType.OrganicCells:
                    BuildOrganicCells(p, L, H, lay); break;
                case FacadeType.Paving:
                    BuildPaving(p, L, H, lay); break;
                case FacadeType.Diagrid:
                    BuildDiagrid(p, L, H, lay); break;
                case FacadeType.SculptedFins:
                case FacadeType.RibbonLouvers:
                    BuildSculpted(p, L, H, lay); break;
                case FacadeType.Kinetic:
                    BuildKinetic(p, L, H, lay); break;
                case FacadeType.IslamicLattice:
                    BuildIslamic(p, L, H, lay); break;
                case FacadeType.Drape:
                    BuildDrape(p, L, H, lay); break;
                case FacadeType.BrickWave:
                    BuildBrickWave(p, L, H, lay); break;
                case FacadeType.LaserScreen:
                    BuildScreen(p, L, H, lay); break;
                case FacadeType.Rhombille:
                    BuildRhombille(p, L, H, lay); break;
                case FacadeType.Picture:
                    // Picture mode has three views: repeated image as a laser screen, exact image
                    // pieces, or otherwise a plain cell grid.
                    if (p.ImageRepeat) { BuildScreen(p, L, H, lay); break; }
                    if (p.ImageExact) { BuildPictureExact(p, L, H, lay); break; }
                    BuildGrid(p, L, H, lay); break; // cells view: a plain grid
                default:
                    BuildGrid(p, L, H, lay); break;
            }
            // PostPieces runs after every builder, including the default grid.
            PostPieces(p, L, H, lay);
            return lay;
        }

        // Cut the opening rectangles out of pieces, fins, sculpted blades and plates.
        static void ApplyOpenings(FacadeLayout lay, List<Rect2> openings)
        {
            var newPieces = new List<Piece>();
            // The opening rectangles are also kept as Clipper paths. They are used only by the
            // Clipper difference branch below.
            var paint = new PathsD();
            foreach (var r in openings)
            {
                paint.Add(new PathD { new PointD(r.U0, r.V0), new PointD(r.U1, r.V0), new PointD(r.U1, r.V1), new PointD(r.U0, r.V1) });
            }
            foreach (var pc in lay.Pieces)
            {
                // This branch handles pieces with no exact Holes list, outside laser screens and
                // cut plates. It subtracts the rectangles one at a time, and each rectangle is
                // applied to every fragment left by the previous ones.
                if (pc.Holes == null && lay.Type != FacadeType.LaserScreen && !lay.CutPlates)
                {
                    var rem = new List<Piece> { pc };
                    foreach (var r in openings)
                    {
                        var next = new List<Piece>();
                        foreach (var cur in rem)
                        {
                            Bounds(cur.Outer, out double x0, out double x1, out double y0, out double y1);
                            // Bounding-box rejection: fragments whose bounds miss the rectangle
                            // pass through unchanged.
                            if (!r.Overlaps(x0, x1, y0, y1)) { next.Add(cur); continue; }
                            foreach (var res in PolyClip.SubtractRect(PolyClip.ToP3(cur.Outer), r.U0, r.U1, r.V0, r.V1))
                            {
                                // Degenerate results and slivers under 0.0015 in area are dropped.
                                if (res.Count < 3 || Math.Abs(PolyClip.Area(res)) < 0.0015) continue;
                                var outer = Orient(PolyClip.ToPt2(res), true);
                                List<Pt2> hole2 = null;
                                // A single painted Hole survives only if its bounds sit at least
                                // 0.005 inside the fragment's bounds on every side and clear of
                                // the rectangle. Otherwise the fragment is kept as a solid piece.
                                if (cur.Hole != null)
                                {
                                    Bounds(cur.Hole, out double hx0, out double hx1, out double hy0, out double hy1);
                                    Bounds(outer, out double ox0, out double ox1, out double oy0, out double oy1);
                                    // keep the hole painted — but only where it's interior to the piece AND not in a gap
                                    if (hx0 > ox0 + 0.005 && hx1 < ox1 - 0.005 && hy0 > oy0 + 0.005 && hy1 < oy1 - 0.005 &&
                                        !r.Overlaps(hx0, hx1, hy0, hy1)) hole2 = cur.Hole;
                                }
                                // The fragment keeps the source piece's pattern value, depth, W0,
                                // material and tag.
                                next.Add(new Piece { Outer = outer, Hole = hole2, F = cur.F, Depth = cur.Depth, W0 = cur.W0, Mat = cur.Mat, Tag = cur.Tag });
                            }
                        }
                        rem = next;
                    }
                    newPieces.AddRange(rem);
                }
                else
                {
                    // exact polygon holes or cut plates: pieces touched by an opening are clipped
                    // against the rectangles with a Clipper difference, the rest stay unchanged
                    Bounds(pc.Outer, out double px0, out double px1, out double py0, out double py1);
                    bool hit = false;
                    // Any overlap with any rectangle sends the whole piece through the Clipper
                    // difference against all rectangles at once.
                    foreach (var r in openings) if (r.Overlaps(px0, px1, py0, py1)) hit = true;
                    if (!hit) newPieces.Add(pc);
                    else newPieces.AddRange(ClipPlate(pc, paint, ClipType.Difference));
                }
            }
            lay.Pieces = newPieces;
            // fins: split each fin's range where an opening crosses it
            bool vert = lay.Type == FacadeType.VerticalFins;
            var newFins = new List<Fin>();
            foreach (var f in lay.Fins)
            {
                // A vertical fin runs along the wall height; a horizontal louver runs along the
                // wall length. Each fin's range starts from the full span, not from its own
                // A0..A1.
                double maxAlong = vert ? lay.WallHeight : lay.WallLength;
                var ranges = new List<double[]> { new[] { 0.0, maxAlong } };
                // An opening affects a fin if it comes within half the fin's larger cross
                // dimension, plus a 0.02 margin, of the fin's position. For example, depth 0.3 and
                // thickness 0.01 give hs = 0.17, so a fin at 2.0 is cut by a rectangle starting at
                // U0 = 2.1.
                double hs = Math.Max(f.Depth, lay.Thickness) / 2.0 + 0.02;
                foreach (var r in openings)
                {
                    bool within;
                    if (vert) within = f.Pos + hs > r.U0 && f.Pos - hs < r.U1;
                    else within = f.Pos + hs > r.V0 && f.Pos - hs < r.V1;
                    if (!within) continue;
                    double c0 = vert ? r.V0 : r.U0, c1 = vert ? r.V1 : r.U1;
                    ranges = CutRanges(ranges, c0, c1);
                }
                foreach (var rr in ranges)
                    if (rr[1] - rr[0] > 0.05) newFins.Add(new Fin { Pos = f.Pos, Angle = f.Angle, Depth = f.Depth, A0 = rr[0], A1 = rr[1] });
            }
            lay.Fins = newFins;
            // sculpted blades: split each blade's profile along its axis where an opening crosses it
            bool sv = lay.Type == FacadeType.SculptedFins;
            var newSculpt = new List<SculptFin>();
            foreach (var f in lay.Sculpt)
            {
                double maxAlong = sv ? lay.WallHeight : lay.WallLength;
                var ranges = new List<double[]> { new[] { 0.0, maxAlong } };
                // Blades use only the layout thickness for the proximity test, not a per-blade
                // depth.
                double hs = lay.Thickness / 2.0 + 0.02;
                foreach (var r in openings)
                {
                    bool within = sv ? f.Pos + hs > r.U0 && f.Pos - hs < r.U1 : f.Pos + hs > r.V0 && f.Pos - hs < r.V1;
                    if (!within) continue;
                    ranges = CutRanges(ranges, sv ? r.V0 : r.U0, sv ? r.V1 : r.U1);
                }
                // the common case: nothing of the rectangle reaches this blade - keep it untouched
                if (ranges.Count == 1 && ranges[0][0] <= 0 && ranges[0][1] >= maxAlong) { newSculpt.Add(f); continue; }
                foreach (var rr in ranges)
                {
                    if (rr[1] - rr[0] < 0.05) continue;
                    // ClipHalfPlane keeps the side where a·x + b·y ≤ c. So the first call keeps X
                    // ≥ rr[0], the second keeps X ≤ rr[1], and the profile's X is treated as the
                    // position along the blade axis.
                    var prof = ClipHalfPlane(ClipHalfPlane(f.Profile, -1, 0, -rr[0]), 1, 0, rr[1]);
                    if (prof.Count >= 3) newSculpt.Add(new SculptFin { Pos = f.Pos, Profile = prof });
                }
            }
            lay.Sculpt = newSculpt;
            // plates: subtract the rectangles from each plate outline
            var newPlates = new List<Plate>();
            foreach (var pl in lay.Plates)
            {
                var rem = new List<Plate> { pl };
                foreach (var r in openings)
                {
                    var next = new List<Plate>();
                    foreach (var cur in rem)
                    {
                        // Plates carry their own point list, so their bounds are computed inline
                        // rather than through Bounds.
                        double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
                        foreach (var q in cur.Pts) { if (q.X < x0) x0 = q.X; if (q.X > x1) x1 = q.X; if (q.Y < y0) y0 = q.Y; if (q.Y > y1) y1 = q.Y; }
                        if (!r.Overlaps(x0, x1, y0, y1)) { next.Add(cur); continue; }
                        // An overlapping plate with near-zero area is removed entirely instead of
                        // being clipped.
                        if (Math.Abs(PolyClip.Area(cur.Pts)) < 1e-4) continue;
                        foreach (var res in PolyClip.SubtractRect(cur.Pts, r.U0, r.U1, r.V0, r.V1))
                        {
                            // Result fragments with an area of 0.0008 or less are discarded.
                            // Survivors keep the plate's T and F values.
                            if (res.Count < 3 || Math.Abs(PolyClip.Area(res)) <= 0.0008) continue;
                            next.Add(new Plate { Pts = res, T = cur.T, F = cur.F });
                        }
                    }
                    rem = next;
                }
                newPlates.AddRange(rem);
            }
            lay.Plates = newPlates;
        }

        /// <summary>
        /// Removes the interval [c0, c1] from each range. For example, [[0,10]] cut by 3..5 gives
        /// [[0,3],[5,10]]. Touching endpoints count as no overlap, and a cut covering a whole range
        /// removes it.
        /// </summary>
        static List<double[]> CutRanges(List<double[]> ranges, double c0, double c1)
        {
            var res = new List<double[]>();
            foreach (var rr in ranges)
            {
                if (c1 <= rr[0] || c0 >= rr[1]) { res.Add(rr); continue; }
                if (c0 > rr[0]) res.Add(new[] { rr[0], c0 });
                if (c1 < rr[1]) res.Add(new[] { c1, rr[1] });
            }
            return res;
        }

        // ---- shape clipping ----
        public static List<List<Pt2>> SubtractRect(List<Pt2> poly, Rect2 r)
        {
            var pieces = new List<List<Pt2>>();
            pieces.Add(ClipHalfPlane(poly, 1, 0, r.U0));   // left
            pieces.Add(ClipHalfPlane(poly, -1, 0, -r.U1));  // right
            var mid = ClipHalfPlane(ClipHalfPlane(poly, -1, 0, -r.U0), 1, 0, r.U1);
            if (mid.Count >= 3)
            {
                pieces.Add(ClipHalfPlane(mid, 0, 1, r.V0));  // bottom
                pieces.Add(ClipHalfPlane(mid, 0, -1, -r.V1)); // top
            }
            return pieces;
        }

        public static void Bounds(List<Pt2> pts, out double x0, out double x1, out double y0, out double y1)
        {
            // An empty list leaves the minimums at MaxValue and the maximums at MinValue, so x0 >
            // x1 in that case.
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            foreach (var p in pts) { if (p.X < x0) x0 = p.X; if (p.X > x1) x1 = p.X; if (p.Y < y0) y0 = p.Y; if (p.Y > y1) y1 = p.Y; }
        }

        /// <summary>
        /// Compares the sign of the cross product at each consecutive vertex triple, wrapping
        /// around. Nearly collinear triples are ignored, and polygons with three or fewer points
        /// count as convex.
        /// </summary>
        static bool IsConvex(List<Pt2> pts)
        {
            int n = pts.Count; if (n < 4) return true;
            int sign = 0;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n]; var c = pts[(i + 2) % n];
                double z = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                if (Math.Abs(z) < 1e-12) continue;
                int s = z > 0 ? 1 : -1;
                if (sign == 0) sign = s;
                else if (s != sign) return false;
            }
            return true;
        }

        // ---- grid ----
        static void BuildGrid(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            // A perforated screen emits a full rectangular plate per cell with a shaped hole.
            // Every other type emits the shape itself as a solid piece.
            bool screen = p.Type == FacadeType.PerforatedScreen;
            lay.Thickness = Math.Max(0.005, p.PanelDepth);
            double cw0 = Math.Max(0.02, p.CellWidth);
            double ch0 = Math.Max(0.02, p.CellHeight);
            double sx = cw0 + p.GapX;
            double sy = ch0 + p.GapY;
            bool triShape = p.Shape == ShapeType.Triangle && !screen;
            bool hexShape = p.Shape == ShapeType.Hexagon && p.Stagger && !screen;
            // Triangles use a half-width pitch so that up and down triangles pair into squares.
            // Staggered hexagons use a 0.75 row pitch so their rows interlock.
            if (triShape) sx = cw0 / 2.0 + p.GapX; // paired triangles form squares
            if (hexShape) sy = ch0 * 0.75 + p.GapY; // hex rows interlock
            sx = Math.Max(0.01, sx); sy = Math.Max(0.01, sy);

            int cols = p.Columns, rows = p.Rows;
            if (p.FitToWall)
            {
                // +1e-9: so an exact multiple doesn't lose its last panel to rounding
                cols = L >= cw0 ? (int)Math.Floor((L - cw0) / sx + 1e-9) + 1 : 1;
                rows = H >= ch0 ? (int)Math.Floor((H - ch0) / sy + 1e-9) + 1 : 1;
            }
            else { int byW = L >= cw0 ? (int)Math.Floor((L - cw0) / sx + 1e-9) + 1 : 1; int byH = H >= ch0 ? (int)Math.Floor((H - ch0) / sy + 1e-9) + 1 : 1; cols = Math.Min(cols, byW); rows = Math.Min(rows, byH); }
            cols = Math.Max(1, Math.Min(cols, 2000)); rows = Math.Max(1, Math.Min(rows, 2000));
            // density cap: trim the longer axis until the total is in budget
            while ((long)cols * rows > 20000)
            {
                // Each pass trims the larger axis to 70%. For example, 200×150 = 30000 becomes
                // 140×150 = 21000 and then 140×105 = 14700.
                if (cols >= rows) cols = Math.Max(1, cols * 7 / 10);
                else rows = Math.Max(1, rows * 7 / 10);
            }

            double usedW = (cols - 1) * sx + cw0;
            double usedH = (rows - 1) * sy + ch0;
            // The used block is centred on the wall. The origin goes negative when a single cell
            // is wider than the wall.
            double x0 = (L - usedW) / 2.0;
            double y0 = (H - usedH) / 2.0;

            // One Random is shared across all cells in row-major order, so pattern values here
            // follow build order, unlike FieldValue.
            var rand = new Random(p.Seed);
            for (int j = 0; j < rows; j++)
            {
                double offX = (p.Stagger && j % 2 == 1) ? sx / 2.0 : 0.0;
                int rowCols = cols;
                // A shifted odd row drops its last cell if that cell would run past the wall end.
                if (offX > 0 && x0 + offX + (cols - 1) * sx + cw0 > L + 1e-6) rowCols = cols - 1;
                for (int i = 0; i < rowCols; i++)
                {
                    double cx = x0 + offX + i * sx + cw0 / 2.0;
                    double cy = y0 + j * sy + ch0 / 2.0;
                    // The curve factor scales both the pattern value that drives rotation and
                    // shape (fc) and the size (ec).
                    double cc = CurveFactor(p, cx / L, cy / H);
                    double f = PatternValueRaw(p, cx / L, cy / H, rand);
                    double fc = f * cc;
                    double ec = Lerp(p.MinSize, p.MaxSize, f) * cc;
                    double rot = Lerp(p.MinRotation, p.MaxRotation, fc);
                    bool triDown = triShape && ((j + i) % 2 == 1); // rows alternate orientation
                    if (!screen)
                    {
                        // a cell vanished from the figure leaves no panel
                        if (p.CurveOn && ec < 0.04) continue;
                        ec = Clamp(ec, 0.02, 1.0);
                        var poly = ShapePolygon(p.Shape, cw0 * ec, ch0 * ec, triDown, fc);
                        Transform(poly, rot, cx, cy);
                        lay.Pieces.Add(new Piece { Outer = Orient(poly, true), F = fc });
                    }
                    else
                    {
                        var outer = ShapePolygon(ShapeType.Rectangle, cw0, ch0, false, 0);
                        Transform(outer, 0, cx, cy);
                        if (p.CurveOn && ec < 0.05)
                        {
                            // vanished cell: solid plate, aligned with the grid
                            lay.Pieces.Add(new Piece { Outer = Orient(outer, true), F = fc });
                            continue;
                        }
                        // The hole scale is kept between 0.05 and 0.92 of the cell so that a frame
                        // of plate always remains around it.
                        ec = Clamp(ec, 0.05, 0.92);
                        // Hole assembled in local space, fitted inside the cell, then translated
                        var hole = ShapePolygon(p.Shape, cw0 * ec, ch0 * ec, false, fc);
                        Transform(hole, rot, 0, 0);
                        // After rotation the hole is fitted into 92% of the cell, so rotated
                        // shapes cannot break through the cell edge.
                        FitInside(hole, cw0 * 0.92, ch0 * 0.92);
                        Transform(hole, 0, cx, cy);
                        lay.Pieces.Add(new Piece { Outer = Orient(outer, true), Hole = Orient(hole, false), F = fc });
                    }
                }
            }
        }

        // ---- fins (vertical / horizontal) ----
        static void BuildFins(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            bool vert = p.Type == FacadeType.VerticalFins;
            double along = vert ? L : H;
            double th = lay.Thickness = Math.Max(0.005, p.FinThickness);
            // Spacing is at least 1.5 times the fin thickness.
            double spacing = Math.Max(th * 1.5, p.FinSpacing);
            // At least two and at most 5000 fins are built. The actual spacing then spreads them
            // evenly from th/2 to along - th/2. For example, along = 10, th = 0.05 and spacing = 1
            // give n = 10 and a pitch of 9.95/9 ≈ 1.106.
            int n = Math.Max(2, (int)Math.Floor((along - th) / spacing + 1e-9) + 1);
            n = Math.Min(n, 5000);
            double actual = (along - th) / (n - 1);

            var rand = new Random(p.Seed);
            for (int i = 0; i < n; i++)
            {
                double pos = th / 2.0 + i * actual;
                // The pattern is sampled along the fin axis only, with the other coordinate fixed
                // at 0.5.
                double f = PatternValue(p, vert ? pos / L : 0.5, vert ? 0.5 : pos / H, rand);
                lay.Fins.Add(new Fin
                {
                    Pos = pos,
                    Angle = Lerp(p.FinMinAngle, p.FinMaxAngle, f),
                    Depth = Math.Max(0.01, Lerp(p.FinMinDepth, p.FinMaxDepth, f))
                });
            }
        }

        // ---- voronoi ----
        static void BuildVoronoi(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            bool screen = p.Type == FacadeType.VoronoiScreen;
            lay.Thickness = Math.Max(0.005, p.PanelDepth);
            double cw = Math.Max(0.1, p.CellWidth);
            double ch = Math.Max(0.1, p.CellHeight);
            // Two extra seed columns and rows (one beyond each wall edge) give border cells real
            // neighbours, so they are bounded by bisectors rather than only by the wall.
            int cols = (int)Math.Ceiling(L / cw) + 2;
            int rows = (int)Math.Ceiling(H / ch) + 2;
            // Over 6000 seeds, the cell size grows by sqrt(count/6000) and the grid is recounted.
            if ((long)cols * rows > 6000) { double f = Math.Sqrt(6000.0 / (cols * (double)rows)); cw /= f; ch /= f; cols = (int)Math.Ceiling(L / cw) + 2; rows = (int)Math.Ceiling(H / ch) + 2; }
            var rand = new Random(p.Seed);
            if (p.DensityByField) { BuildVoronoiDense(p, L, H, lay, screen, rand); return; }
            // Jitter uses a separate Random, so seed placement does not shift the pattern sequence
            // drawn from rand.
            var jRand = new Random(p.Seed * 7919 + 13);
            var seeds = new Pt2[cols, rows];
            double jit = Clamp(p.Jitter, 0, 1);
            for (int i = 0; i < cols; i++)
                for (int j = 0; j < rows; j++)
                {
                    double stag = (j % 2 == 1) ? 0.5 * cw : 0;
                    // Seed i sits at (i - 0.5)·cw, so column 0 lies half a cell outside the wall.
                    // Jitter moves a seed by up to ±jit/2 of a cell on each axis.
                    seeds[i, j] = new Pt2((i - 1 + 0.5) * cw + stag + (jRand.NextDouble() - 0.5) * jit * cw, (j - 1 + 0.5) * ch + (jRand.NextDouble() - 0.5) * jit * ch);
                }
            var rect = new List<Pt2> { new Pt2(0, 0), new Pt2(L, 0), new Pt2(L, H), new Pt2(0, H) };
            double halfGap = Math.Max(0, p.GapX);
            for (int i = 0; i < cols; i++)
                for (int j = 0; j < rows; j++)
                {
                    var s0 = seeds[i, j];
                    var poly = new List<Pt2>(rect);
                    // Each cell starts as the wall rectangle and is clipped by the bisectors of up
                    // to 24 neighbouring seeds within two grid steps. The loop stops once the
                    // polygon collapses.
                    for (int a = -2; a <= 2 && poly.Count >= 3; a++)
                        for (int b = -2; b <= 2 && poly.Count >= 3; b++)
                        {
                            if (a == 0 && b == 0) continue;
                            int ni = i + a, nj = j + b;
                            if (ni < 0 || nj < 0 || ni >= cols || nj >= rows) continue;
                            var o = seeds[ni, nj]; double dx = o.X - s0.X, dy = o.Y - s0.Y;
                            // The bisector satisfies dx·x + dy·y = (|o|² - |s0|²)/2, and d equals
                            // |o|² - |s0|². Keeping the ≤ side keeps the points nearer s0.
                            double d = (s0.X + o.X) * dx + (s0.Y + o.Y) * dy;
                            poly = ClipHalfPlane(poly, dx, dy, d / 2.0);
                        }
                    if (poly.Count < 3 || Math.Abs(SignedArea(poly)) < 1e-4) continue;
                    // Each cell is inset by GapX/2.
                    var cell = halfGap > 0 ? Inset(poly, halfGap / 2.0) : poly;
                    if (cell.Count < 3 || Math.Abs(SignedArea(cell)) < 1e-4) continue;
                    var c = Centroid(cell);
                    double f = PatternValue(p, c.X / L, c.Y / H, rand);
                    double shrink = Lerp(p.MinSize, p.MaxSize, f);
                    if (!screen)
                    {
                        lay.Pieces.Add(new Piece { Outer = Orient(ScaleAbout(cell, c, Clamp(shrink, 0.05, 1.0)), true), F = f });
                    }
                    else
                    {
                        // hole = the cell scaled down, or a uniform frame of FrameWidth wherever the cell is wide enough
                        if (p.FrameWidth > 0.001)
                        {
                            // The frame thickens as the size value falls. Shrink = 1 gives 0.5 ×
                            // FrameWidth, shrink = 0.2 gives 1.3 ×, and the factor is capped at
                            // 1.6 ×.
                            double fw = p.FrameWidth * Clamp(1.5 - shrink, 0.4, 1.6);
                            var inner = Inset(cell, fw);
                            if (inner.Count >= 3 && Math.Abs(SignedArea(inner)) >= 2e-4)
                            { lay.Pieces.Add(new Piece { Outer = Orient(cell, true), Hole = Orient(inner, false), F = f }); continue; }
                            // If the inset collapses, the cell is too narrow for a frame and is
                            // emitted as a solid plate.
                            lay.Pieces.Add(new Piece { Outer = Orient(cell, true), F = f });
                            continue;
                        }
                        // Without a frame width, the hole is the cell scaled about its centroid,
                        // between 5% and 88%.
                        var small = ScaleAbout(cell, c, Clamp(shrink, 0.05, 0.88));
                        lay.Pieces.Add(new Piece { Outer = Orient(cell, true), Hole = Orient(small, false), F = f });
                    }
                }
        }

        // one organic cell as a piece: a scaled solid, or in screen mode a framed or scaled
        // hole; solid wherever the cell isn't wide enough to carry a frame
        static void OrganicPiece(FacadeParameters p, FacadeLayout lay, List<Pt2> outer, bool screen, double f)
        {
            var c = Centroid(outer);
            // The size value is mapped and clamped the same way as in BuildVoronoi's solid and
            // screen branches.
            double shrink = Lerp(p.MinSize, p.MaxSize, f);
            if (!screen)
            {
                lay.Pieces.Add(new Piece { Outer = Orient(ScaleAbout(outer, c, Clamp(shrink, 0.05, 1.0)), true), F = f });
                return;
            }
            List<Pt2> inner;
            if (p.FrameWidth > 0.001)
            {
                double fw = p.FrameWidth * Clamp(1.5 - shrink, 0.4, 1.6);
                inner = Inset(outer, fw);
                if (inner.Count < 3 || Math.Abs(SignedArea(inner)) < 2e-4)
                { lay.Pieces.Add(new Piece { Outer = Orient(outer, true), F = f }); return; }
            }
            else { inner = ScaleAbout(outer, c, Clamp(shrink, 0.05, 0.88)); }
            lay.Pieces.Add(new Piece { Outer = Orient(outer, true), Hole = Orient(inner, false), F = f });
        }

        // Voronoi cell of seed i: clips the rectangle by the bisectors of the seeds found in
        // the surrounding bucket rings within radius, nearest first, using at most maxUse of them
        static List<Pt2> ClipCell(List<Pt2> seeds, int i, Dictionary<long, List<int>> grid, double cell, double radius, int ring, int maxUse, List<Pt2> rect)
        {
            var s0 = seeds[i];
            // The seed's bucket index. The caller's grid must be built with the same cell size and
            // the same key formula as the lookup below.
            int ci = (int)Math.Floor(s0.X / cell), cj = (int)Math.Floor(s0.Y / cell);
            var cand = new List<KeyValuePair<double, int>>();
            for (int a = -ring; a <= ring; a++)
                for (int b = -ring; b <= ring; b++)
                {
                    // The key offsets bucket indices by 100000 so that negative indices pack into
                    // a single long.
                    if (!grid.TryGetValue((ci + a + 100000L) * 1000003L + (cj + b + 100000L), out var ids)) continue;
                    foreach (var id in ids)
                    {
                        if (id == i) continue;
                        var o = seeds[id]; double dx0 = o.X - s0.X, dy0 = o.Y - s0.Y;
                        double d2 = dx0 * dx0 + dy0 * dy0;
                        if (d2 < radius * radius) cand.Add(new KeyValuePair<double, int>(d2, id));
                    }
                }
            // Nearest seeds are applied first, because their bisectors cut the most. Farther
            // candidates then often leave the polygon unchanged.
            cand.Sort((u, v) => u.Key.CompareTo(v.Key));
            var poly = new List<Pt2>(rect);
            int used = 0;
            foreach (var kv in cand)
            {
                if (poly.Count < 3) break;
                // The post-increment compares before adding, so up to maxUse + 1 bisectors are
                // applied before the early return.
                if (used++ > maxUse) return poly; // residual gap, acceptable for a wall texture
                var o = seeds[kv.Value];
                double dx = o.X - s0.X, dy = o.Y - s0.Y;
                double d = (s0.X + o.X) * dx + (s0.Y + o.Y) * dy;
                poly = ClipHalfPlane(poly, dx, dy, d / 2.0);
            }
            return poly;
        }

        /// <summary>
        /// Returns the largest distance from a to any vertex, taking one square root of the largest
        /// squared distance. An empty polygon returns 0.
        /// </summary>
        static double FarFrom(List<Pt2> poly, Pt2 a)
        {
            double m = 0;
            foreach (var q in poly) m = Math.Max(m, (q.X - a.X) * (q.X - a.X) + (q.Y - a.Y) * (q.Y - a.Y));
            return Math.Sqrt(m);
        }
    }
}
