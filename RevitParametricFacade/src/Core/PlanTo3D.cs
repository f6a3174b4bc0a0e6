/*
 * Turns a pixel-based plan reading into metric build data and 3D parts. Build scales and flips
 * every coordinate, then cleans the walls in order: thickness snapping, axis snapping, merging of
 * collinear pieces (Unify), end joining (Join), sliver removal, a second merge, arc re-attachment
 * and a shift to the building's own origin. After that it hosts openings on walls by index and
 * converts rooms, voids, furniture and stairs. FloorRegions works on the walls and voids Build
 * produces, using Clipper2 offsets and boolean operations. Layout feeds StairParts, and Parts
 * turns one furniture item into extrusions. Walls are changed in place throughout, and an
 * opening's Wall index only holds while b.Walls keeps its order.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>Turns a plan reading (pixels) into real geometry — metric coordinates, centerline chains,
    /// thicknesses snapped to a standard set — plus stair and furniture models as extruded parts.</summary>
    public static class PlanTo3D
    {
        /// <summary>
        /// Works on copies and never changes the reading's walls. When cleaning leaves no wall, it
        /// returns early with only MetersPerPixel and a note set, so offsets, size and openings
        /// stay at their defaults.
        /// </summary>
        public static PlanBuild Build(PlanReading r, double metersPerPixel)
        {
            var b = new PlanBuild { MetersPerPixel = metersPerPixel };
            // s converts pixels to metres and multiplies every pixel length and position below.
            double s = metersPerPixel;
            int H = r.ImageH;
            // Only x is scaled: with s = 0.01, px = 250 gives 2.5 m.
            System.Func<double, double> cx = px => px * s;
            // The image height H turns downward pixel rows into upward plan metres: with H = 1000
            // and s = 0.01, py = 200 gives (1000 - 200) * 0.01 = 8 m.
            System.Func<double, double> cy = py => (H - py) * s;     // image down -> plan up
            // walls -> metres, image y flipped
            var ws = new List<ReadWall>();
            foreach (ReadWall w in r.Walls)
            {
                // Thickness is scaled to metres and snapped to the standard set by kind before any
                // geometry cleaning, so every comparison below uses snapped values.
                var nw = new ReadWall
                {
                    X1 = cx(w.X1), Y1 = cy(w.Y1),
                    X2 = cx(w.X2), Y2 = cy(w.Y2),
                    Thick = SnapThick(w.Thick * s, w.Kind), Kind = w.Kind
                };
                // Only curved walls carry a middle point, and it goes through the same transform
                // so the arc stays defined by start, middle and end.
                if (w.Curved) { nw.MX = cx(w.MX); nw.MY = cy(w.MY); }
                ws.Add(nw);
            }
            // walls of one kind within 6 cm of that kind's median thickness take the median
            foreach (string kind in new[] { "exterior", "interior", "boundary", "parapet", "glass" })
            {
                // Thicknesses are gathered per kind, so kinds are never pulled toward each other's
                // values.
                var th = new List<double>();
                foreach (ReadWall w in ws) if (w.Kind == kind) th.Add(w.Thick);
                if (th.Count == 0) continue;
                th.Sort();
                // th[Count / 2] after sorting is the middle value, or the upper of the two middle
                // values for an even count. With 0.15, 0.20, 0.25, modal is 0.20, and both
                // neighbours lie within 0.06 of it, so all three become 0.20.
                double modal = th[th.Count / 2];
                foreach (ReadWall w in ws)
                    if (w.Kind == kind && System.Math.Abs(w.Thick - modal) <= 0.06) w.Thick = modal;
            }
            // near-horizontal and near-vertical straights snap to the axis
            foreach (ReadWall w in ws)
            {
                // Arcs are left as drawn; their geometry depends on the middle point, not on the
                // chord direction.
                if (w.Curved) continue;
                double dx = w.X2 - w.X1, dy = w.Y2 - w.Y1;
                // Atan2 gives -180..180 degrees. The absolute value folds that to 0..180, and "%
                // 180" maps 180 to 0, so both directions of a line give the same value.
                double deg = System.Math.Abs(System.Math.Atan2(dy, dx) * 180.0 / System.Math.PI) % 180.0;
                // For (0,0)-(4,0.2), atan2 gives about 2.9 degrees, so both y values become 0.1
                // and the length along x is kept. The vertical case averages x the same way.
                if (deg < 5 || deg > 175) { double mid = (w.Y1 + w.Y2) / 2; w.Y1 = w.Y2 = mid; }
                else if (System.Math.Abs(deg - 90) < 5) { double mid = (w.X1 + w.X2) / 2; w.X1 = w.X2 = mid; }
            }
            // unify: same-line walls sketched in pieces become one
            // arcs are kept out of the unify — a straight and an arc are never "the same wall"
            var arcs = ws.FindAll(w => w.Curved);
            // The first Unify merges overlapping straight pieces so that Join sees one wall per
            // line instead of several stubs.
            ws = Unify(ws.FindAll(w => !w.Curved));
            // Join can move ends so that pieces become collinear and touching, which is why Unify
            // runs again after slivers are removed.
            Join(ws);
            // discard leftover slivers with no business being a wall
            ws.RemoveAll(w => w.Length < 0.2);
            // The second pass merges pieces that Join brought onto the same line and makes each
            // line one continuous wall where coverage is contiguous.
            ws = Unify(ws);
            // arcs: add back after the unify, snapped onto a neighbouring straight end
            foreach (ReadWall w in arcs)
            {
                // Arcs are added to ws one at a time, so a later arc can also snap onto the ends
                // of an arc added before it.
                SnapEnd(w, ws, true);
                SnapEnd(w, ws, false);
                ws.Add(w);
            }
            // Everything after this needs at least one wall for the extent and for opening
            // hosting.
            if (ws.Count == 0) { b.Notes.Add("No walls left after cleaning."); return b; }
            // shift to the building's own origin (the lower-left corner of its extent)
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            // Arcs are sampled with 12 segments so their bulge counts toward the extent, not only
            // their chord.
            foreach (ReadWall w in ws)
                foreach (Pt2 q in Polyline(w, 12))
                {
                    // Half the thickness pads each sample, so the extent covers wall faces, not
                    // just centrelines.
                    minX = System.Math.Min(minX, q.X - w.Thick / 2); minY = System.Math.Min(minY, q.Y - w.Thick / 2);
                    maxX = System.Math.Max(maxX, q.X + w.Thick / 2); maxY = System.Math.Max(maxY, q.Y + w.Thick / 2);
                }
            // The offsets are the metric position of the building's lower-left face corner in the
            // reading's flipped frame. Width and Depth are the full extent, faces included.
            b.OffX = minX; b.OffY = minY;
            b.Width = maxX - minX; b.Depth = maxY - minY;
            // After this shift the outermost wall faces touch x = 0 and y = 0.
            foreach (ReadWall w in ws)
            {
                w.X1 -= minX; w.X2 -= minX; w.Y1 -= minY; w.Y2 -= minY;
                if (w.Curved) { w.MX -= minX; w.MY -= minY; }
            }
            b.Walls = ws;

            // openings: pixel -> metres, then host onto the nearest wall and fit between the walls joining it
            System.Func<double, double> tx = px => px * s - minX;
            System.Func<double, double> ty = py => (H - py) * s - minY;
            foreach (PlanOpening o in r.Openings)
            {
                // Width is rounded to 5 cm with a floor of 0.4 m: 87 px at 0.01 m per pixel gives
                // 0.87, Round(17.4) = 17, so 0.85 m.
                var m = new PlanOpening { Kind = o.Kind, X = tx(o.X), Y = ty(o.Y),
                    Width = System.Math.Max(0.4, System.Math.Round(o.Width * s / 0.05) * 0.05) };
                // A NaN SwingX means no swing point was read; then SwingX and SwingY keep the
                // PlanOpening defaults.
                if (!double.IsNaN(o.SwingX)) { m.SwingX = tx(o.SwingX); m.SwingY = ty(o.SwingY); }
                int host = -1;
                double best = double.MaxValue, bestAlong = 0;
                // Every wall is tested, and the smallest WallDist (perpendicular distance to the
                // wall's centreline polyline) wins. along is the arc-length position of the
                // nearest point.
                for (int i = 0; i < ws.Count; i++)
                {
                    double along;
                    double d = WallDist(m.X, m.Y, ws[i], out along);
                    if (ws[i].Glass) d += 0.05;  // prefer a real wall; glass is skipped unless it's all there is
                    if (d < best) { best = d; host = i; bestAlong = along; }
                }
                // An opening farther than half the host thickness plus 35 cm from the nearest
                // centreline is treated as not on any wall. The glass penalty counts toward that
                // limit.
                if (host < 0 || best > ws[host].Thick / 2 + 0.35)
                    { b.Notes.Add("A " + o.Kind.Replace('_', ' ') + " is not on a wall (skipped)."); continue; }
                ReadWall wall = ws[host];
                double L = wall.Length;
                m.Wall = host;
                // Along is clamped so the opening keeps 5 cm from each wall end. On a wall too
                // short for that, the bounds cross and Max returns the lower bound; the next line
                // then takes over.
                m.Along = System.Math.Max(m.Width / 2 + 0.05, System.Math.Min(L - m.Width / 2 - 0.05, bestAlong));
                // A 0.9 m opening on a 0.9 m wall becomes max(0.4, 0.7) = 0.7 m wide and centred
                // at 0.45 m.
                if (m.Width > L - 0.1) { m.Width = System.Math.Max(0.4, L - 0.2); m.Along = L / 2; }
                // FitBetweenWalls may shift Along or narrow Width so the opening clears walls
                // meeting the host; it returns false when no stretch of at least 0.4 m is left.
                if (!FitBetweenWalls(m, ws, host))
                { b.Notes.Add("A " + o.Kind.Replace('_', ' ') + " had no free length on its wall between the joining walls (skipped)."); continue; }
                // X and Y are reset to the point on the host centreline, so the stored position
                // matches Wall and Along exactly.
                Pt2 q = PointAt(wall, m.Along);
                m.X = q.X; m.Y = q.Y;
                // The openings collected here are then checked from last to first against every
                // earlier one on the same wall. Two overlap when their centres are closer than
                // their mean width plus 5 cm: widths 0.9 and 0.8 at 2.0 and 2.8 give 0.8 < 0.9, so
                // the later one is removed.
                b.Openings.Add(m);
            }
            // a wall has room for at most one opening per place: a later one at (nearly) the same place is dropped
            for (int i = b.Openings.Count - 1; i >= 0; i--)
                for (int j = 0; j < i; j++)
                    if (b.Openings[i].Wall == b.Openings[j].Wall &&
                        System.Math.Abs(b.Openings[i].Along - b.Openings[j].Along) < (b.Openings[i].Width + b.Openings[j].Width) / 2 + 0.05)
                    { b.Openings.RemoveAt(i); break; }
            // rooms & voids -> metres
            foreach (ReadRoom rm in r.Rooms)
                b.Rooms.Add(new ReadRoom { Name = rm.Name, X = tx(rm.X), Y = ty(rm.Y), Outdoor = rm.Outdoor });
            // The y flip turns a low pixel row into a high metric y, so corners are re-sorted with
            // Min and Max to keep X0 <= X1 and Y0 <= Y1.
            foreach (PlanVoid v in r.Voids)
                b.Voids.Add(new PlanVoid { Kind = v.Kind, X0 = System.Math.Min(tx(v.X0), tx(v.X1)), X1 = System.Math.Max(tx(v.X0), tx(v.X1)),
                    Y0 = System.Math.Min(ty(v.Y0), ty(v.Y1)), Y1 = System.Math.Max(ty(v.Y0), ty(v.Y1)) });
            // FurnitureSource receives the same items in the same order as Furniture, so index i
            // of one list matches index i of the other.
            foreach (PlanFurniture f in r.Furniture)
            {
                // Items flagged as deleted are left out of both lists.
                if (f.Deleted) continue;
                // Sizes are scaled with a floor of 15 cm. Facing, Shape and Seats pass through
                // unchanged.
                b.Furniture.Add(new PlanFurniture { Type = f.Type, X = tx(f.X), Y = ty(f.Y),
                    W = System.Math.Max(0.15, f.W * s), D = System.Math.Max(0.15, f.D * s),
                    Facing = f.Facing, Shape = f.Shape, Seats = f.Seats });
                b.FurnitureSource.Add(f);
            }
            foreach (PlanStair st in r.Stairs)
            {
                // Deleted stairs are skipped, which keeps Stairs and StairSource in step.
                if (st.Deleted) continue;
                var ns = new PlanStair { Kind = st.Kind, Down = st.Down, Height = st.Height, Reverse = st.Reverse };
                // Flights are scaled with a 0.6 m minimum width. Tread counts are kept and later
                // checked against the flight length by Layout.
                foreach (PlanFlight f in st.Flights)
                    ns.Flights.Add(new PlanFlight { X1 = tx(f.X1), Y1 = ty(f.Y1), X2 = tx(f.X2), Y2 = ty(f.Y2),
                        Width = System.Math.Max(0.6, f.Width * s), Treads = f.Treads });
                // Landings get the same min/max normalisation as voids.
                foreach (PlanLanding l in st.Landings)
                    ns.Landings.Add(new PlanLanding { X0 = System.Math.Min(tx(l.X0), tx(l.X1)), X1 = System.Math.Max(tx(l.X0), tx(l.X1)),
                        Y0 = System.Math.Min(ty(l.Y0), ty(l.Y1)), Y1 = System.Math.Max(ty(l.Y0), ty(l.Y1)) });
                b.Stairs.Add(ns);
                // StairSource keeps the original reading item at the same index as the converted
                // stair.
                b.StairSource.Add(st);
            }
            return b;
        }

        /// <summary>
        /// Standard wall thicknesses in metres, in ascending order; SnapThick picks the nearest.
        /// </summary>
        static readonly double[] Thicknesses = { 0.08, 0.10, 0.12, 0.15, 0.20, 0.25, 0.30, 0.35, 0.40 };
        /// <summary>
        /// A wall read at 0.22 m snaps to 0.20 (0.02 away) instead of 0.25 (0.03 away). On an exact
        /// tie the strict comparison keeps the thinner value.
        /// </summary>
        static double SnapThick(double t, string kind)
        {
            // Glass is not snapped to the table. It is rounded to the centimetre and clamped to
            // 5–20 cm.
            if (kind == "glass") return System.Math.Max(0.05, System.Math.Min(0.20, System.Math.Round(t / 0.01) * 0.01));
            // bt starts at a default by kind (20 cm for exterior, 12 cm for the rest). It is
            // returned only when no distance comparison succeeds, as with a NaN thickness.
            double best = double.MaxValue, bt = kind == "exterior" ? 0.20 : 0.12;
            foreach (double v in Thicknesses) { double d = System.Math.Abs(v - t); if (d < best) { best = d; bt = v; } }
            return bt;
        }

        // ---- wall unification, cleanup, openings ----

        class Cl
        {
            /// <summary>
            /// Ang is the line direction folded to about [-0.03, π - 0.03), fixed by the first
            /// (longest) wall. C is the weighted mean offset along the normal (-sin, cos). Wt is
            /// the summed weight. MaxT is the thickest member.
            /// </summary>
            public double Ang, C, Wt, MaxT;
            /// <summary>
            /// Members in the order they joined, which is longest first.
            /// </summary>
            public List<ReadWall> Walls = new List<ReadWall>();
        }

        /// <summary>Walls sketched in pieces that lie on the same line become one wall; along each stretch
        /// the highest-priority kind wins. One wall per place.</summary>
        public static List<ReadWall> Unify(List<ReadWall> ws)
        {
            // Walls are grouped into clusters of nearly the same direction and offset. Each
            // cluster's line is then cut at every member end, and each piece is covered by the
            // best wall overlapping it. Adjacent pieces with identical results are chained into
            // one output wall. Output walls are always straight and are new objects.
            var cls = new List<Cl>();
            // longest walls first — noise slivers at corners are short, so the backbone wins the line
            var sortedWalls = new List<ReadWall>(ws);
            // Sorting by descending length makes the longest wall found each cluster, so its angle
            // becomes the cluster's angle.
            sortedWalls.Sort((a, b) => b.Length.CompareTo(a.Length));
            foreach (ReadWall w in sortedWalls)
            {
                double dx = w.X2 - w.X1, dy = w.Y2 - w.Y1;
                double l = System.Math.Sqrt(dx * dx + dy * dy);
                // Zero-length walls have no direction and are dropped from the output.
                if (l < 1e-6) continue;
                // Atan2 gives (-π, π]. Adding π to negative values folds the angle to [0, π], so
                // both directions of a line share one angle.
                double ang = System.Math.Atan2(dy, dx);
                if (ang < 0) ang += System.Math.PI;
                // Angles near π are folded to just below zero so they match near-horizontal walls
                // drawn the other way: 3.13 becomes about -0.0116.
                if (ang >= System.Math.PI - 0.03) ang -= System.Math.PI;
                Cl cl = null;
                foreach (Cl c0 in cls)
                {
                    // 0.026 rad is about 1.5 degrees of allowed direction difference.
                    if (System.Math.Abs(c0.Ang - ang) > 0.026) continue;
                    // Both endpoints are projected onto the cluster normal. A wall joins only if
                    // both lie near the cluster line, so a wall crossing the line at a slant is
                    // not taken in.
                    double nx = -System.Math.Sin(c0.Ang), ny = System.Math.Cos(c0.Ang);
                    double t1 = w.X1 * nx + w.Y1 * ny, t2 = w.X2 * nx + w.Y2 * ny;
                    // The tolerance grows with thickness: with a cluster MaxT of 0.2 and a 0.12
                    // wall it is (0.2 + 0.12) / 2 + 0.03 = 0.19 m, with a floor of 6 cm.
                    double tol = System.Math.Max(0.06, (c0.MaxT + w.Thick) / 2 + 0.03);
                    if (System.Math.Abs(t1 - c0.C) <= tol && System.Math.Abs(t2 - c0.C) <= tol) { cl = c0; break; }
                }
                // No matching cluster means a new line, seeded at this wall's angle and midpoint
                // offset.
                if (cl == null)
                {
                    cl = new Cl { Ang = ang };
                    double nx = -System.Math.Sin(ang), ny = System.Math.Cos(ang);
                    cl.C = ((w.X1 + w.X2) / 2) * nx + ((w.Y1 + w.Y2) / 2) * ny;
                    cls.Add(cl);
                }
                cl.Walls.Add(w);
                cl.MaxT = System.Math.Max(cl.MaxT, w.Thick);
                // The weight is length times thickness times kind priority, so long, thick,
                // high-priority walls dominate where the line sits.
                double wt = l * w.Thick * ReadWall.Priority(w.Kind);
                double nxx = -System.Math.Sin(cl.Ang), nyy = System.Math.Cos(cl.Ang);
                double myT = ((w.X1 + w.X2) / 2) * nxx + ((w.Y1 + w.Y2) / 2) * nyy;
                // A running weighted mean of midpoint offsets. The Max guard avoids division by
                // zero when both weights are zero.
                cl.C = (cl.C * cl.Wt + myT * wt) / System.Math.Max(1e-12, cl.Wt + wt);
                // A new cluster starts with Wt = 0, so its offset is set directly to this wall's
                // offset.
                if (cl.Wt == 0) cl.C = myT;
                cl.Wt += wt;
            }
            var outW = new List<ReadWall>();
            foreach (Cl cl in cls)
            {
                // (cAng, sAng) is the along-line unit vector and (tx, ty) the normal. A point is
                // rebuilt as along * (cAng, sAng) + offset * (tx, ty).
                double cAng = System.Math.Cos(cl.Ang), sAng = System.Math.Sin(cl.Ang);
                double tx = -sAng, ty = cAng;
                // Exact axis values avoid tiny sin/cos residues for horizontal and vertical lines,
                // so rebuilt endpoints keep exactly equal x or y.
                if (System.Math.Abs(cl.Ang) < 1e-9) { cAng = 1; sAng = 0; tx = 0; ty = 1; }
                else if (System.Math.Abs(cl.Ang - System.Math.PI / 2) < 1e-9) { cAng = 0; sAng = 1; tx = -1; ty = 0; }
                // Each entry holds the wall's along-line extent and its index in cl.Walls.
                var ivs = new List<double[]>();   // lo, hi, wall index
                var ts = new List<double>();
                var perp = new double[cl.Walls.Count];
                for (int i = 0; i < cl.Walls.Count; i++)
                {
                    ReadWall w = cl.Walls[i];
                    // Both ends are projected onto the line direction. Their order depends on how
                    // the wall was drawn, hence the Min and Max below.
                    double alo = w.X1 * cAng + w.Y1 * sAng, ahi = w.X2 * cAng + w.Y2 * sAng;
                    // perp holds each member's own offset, which may differ from the cluster's
                    // mean C by up to the join tolerance.
                    perp[i] = (w.X1 + w.X2) / 2 * tx + (w.Y1 + w.Y2) / 2 * ty;
                    ivs.Add(new[] { System.Math.Min(alo, ahi), System.Math.Max(alo, ahi), (double)i });
                    ts.Add(System.Math.Min(alo, ahi)); ts.Add(System.Math.Max(alo, ahi));
                }
                ts.Sort();
                var cuts = new List<double>();
                // Cut positions closer than 1.5 cm to the previous kept cut are merged, so
                // near-coincident ends don't make tiny pieces.
                foreach (double t in ts) { if (cuts.Count == 0 || t - cuts[cuts.Count - 1] > 0.015) cuts.Add(t); }
                // lastOut is the wall being built from contiguous pieces. It resets to null at a
                // gap so chains don't bridge missing stretches.
                ReadWall lastOut = null;
                double lastEnd = 0, lastPerp = 0;
                for (int j = 0; j + 1 < cuts.Count; j++)
                {
                    double p0 = cuts[j], p1 = cuts[j + 1];
                    ReadWall best = null;
                    double lo = double.MaxValue, hi = double.MinValue, maxT = 0;
                    foreach (double[] iv in ivs)
                    {
                        // A wall covers a piece if its extent reaches both cut positions within
                        // 1.6 cm, which matches the cut merging tolerance.
                        if (iv[0] <= p0 + 0.016 && iv[1] >= p1 - 0.016)
                        {
                            int wi = (int)iv[2]; ReadWall cand = cl.Walls[wi];
                            // A higher priority wins. Within the same kind a thicker wall wins.
                            // Between different kinds with equal priority, the first covering wall
                            // stays.
                            if (best == null || ReadWall.Priority(cand.Kind) > ReadWall.Priority(best.Kind)
                                || (cand.Kind == best.Kind && cand.Thick > best.Thick)) best = cand;
                            // glass doesn't widen the swath unless the winning wall is glass too
                            if (!cand.Glass || best.Glass) { lo = System.Math.Min(lo, perp[wi] - cand.Thick / 2); hi = System.Math.Max(hi, perp[wi] + cand.Thick / 2); maxT = System.Math.Max(maxT, cand.Thick); }
                        }
                    }
                    // No covering wall: the piece becomes an opening in the line, and the next
                    // covered piece starts a new wall.
                    if (best == null) { lastOut = null; continue; }
                    // a swath no wider than its thickest wall is a single wall on the line's centre
                    bool single = hi - lo <= maxT * 1.2 + 0.01;
                    double thk, perpT;
                    // A single wall uses the winner's thickness, placed on the cluster's weighted
                    // line rather than the winner's own offset.
                    if (single) { thk = best.Thick; perpT = cl.C; }
                    else
                    {
                        // a wider swath becomes one wall spanning it, centred on it
                        thk = System.Math.Min(0.80, System.Math.Round(hi - lo, 3));
                        perpT = System.Math.Round((lo + hi) / 2, 4);
                    }
                    // Pieces chain only when kind, thickness and offset are identical and the new
                    // piece starts within 2 cm of the previous end. Any change of winner starts a
                    // new wall.
                    if (lastOut != null && lastOut.Kind == best.Kind
                        && System.Math.Abs(lastOut.Thick - thk) < 1e-6
                        && System.Math.Abs(lastPerp - perpT) < 1e-4 && System.Math.Abs(lastEnd - p0) < 0.02)
                    {
                        // Only the far end moves. The start and the stored offset stay as they
                        // were.
                        lastEnd = p1;
                        lastOut.X2 = cAng * p1 + tx * perpT;
                        lastOut.Y2 = sAng * p1 + ty * perpT;
                        // the extended wall takes a known height if it had none
                        if (double.IsNaN(lastOut.Height) && !double.IsNaN(best.Height)) lastOut.Height = best.Height;
                        continue;
                    }
                    // Height comes from the winning wall. Curved and the middle point keep
                    // ReadWall defaults, so every output is straight.
                    lastOut = new ReadWall
                    {
                        Kind = best.Kind, Thick = thk, Height = best.Height,
                        X1 = cAng * p0 + tx * perpT, Y1 = sAng * p0 + ty * perpT,
                        X2 = cAng * p1 + tx * perpT, Y2 = sAng * p1 + ty * perpT
                    };
                    lastEnd = p1; lastPerp = perpT;
                    outW.Add(lastOut);
                }
            }
            // Output is grouped cluster by cluster, not in input order.
            return outW;
        }

        /// <summary>A wall end that landed beside another wall's end snaps onto it — corners stay actual corners.</summary>
        static void SnapEnd(ReadWall c, List<ReadWall> ws, bool first)
        {
            // Only the chosen end of c moves. ws is read but never changed here.
            double x = first ? c.X1 : c.X2, y = first ? c.Y1 : c.Y2;
            // The search radius is twice the thickness with a floor of 0.4 m, so a 0.25 m wall
            // looks up to 0.5 m away.
            double best = System.Math.Max(0.4, c.Thick * 2);
            double ox = x, oy = y;
            // Both ends of every wall are candidates. The strictly nearest one inside the radius
            // wins.
            foreach (ReadWall w in ws)
            {
                foreach (Pt2 e in new[] { new Pt2(w.X1, w.Y1), new Pt2(w.X2, w.Y2) })
                {
                    double d = System.Math.Sqrt((e.X - x) * (e.X - x) + (e.Y - y) * (e.Y - y));
                    if (d < best) { best = d; ox = e.X; oy = e.Y; }
                }
            }
            // When nothing lies inside the radius, ox and oy still hold the original position and
            // the end stays put.
            if (first) { c.X1 = ox; c.Y1 = oy; } else { c.X2 = ox; c.Y2 = oy; }
        }

        /// <summary>A wall that stops short of where another wall enters it prolongs its own line to meet it.</summary>
        static void Join(List<ReadWall> ws)
        {
            // Walls are changed in place while looping, so later walls test against ends that
            // earlier iterations already moved.
            for (int i = 0; i < ws.Count; i++)
            {
                ReadWall a = ws[i];
                // Each end looks for the nearest usable intersection with another wall's infinite
                // line and moves there.
                for (int end = 0; end < 2; end++)
                {
                    double px = end == 0 ? a.X1 : a.X2, py = end == 0 ? a.Y1 : a.Y2;
                    double best = double.MaxValue, bx = px, by = py;
                    for (int j = 0; j < ws.Count; j++)
                    {
                        if (j == i) continue;
                        ReadWall b = ws[j];
                        double ix, iy;
                        if (!LineHit(a, b, out ix, out iy)) continue;    // near-parallel walls have no usable intersection
                        // the hit must be ON the other wall, roughly abutting it
                        double along, perpD = SegDist(ix, iy, b, out along);
                        // The intersection has to lie within the other wall's thickness plus 5 cm
                        // of its segment. This rejects hits on the line's extension far past that
                        // wall's ends.
                        if (perpD > b.Thick + 0.05) continue;
                        double gap = System.Math.Sqrt((ix - px) * (ix - px) + (iy - py) * (iy - py));
                        // Reach scales with both thicknesses: 0.2 and 0.12 give max(0.45, 0.48) =
                        // 0.48 m. An end is never moved farther than that.
                        double reach = System.Math.Max(0.45, (a.Thick + b.Thick) * 1.5);
                        if (gap < reach && gap < best) { best = gap; bx = ix; by = iy; }
                    }
                    // best stays at MaxValue when no other wall qualified, and then the end is
                    // left alone.
                    if (best < double.MaxValue)
                    {
                        // With the fixed end at (0,0) and the moving end at (3,0), a hit at
                        // (3.3,0) gives a positive dot product and is taken. A hit at (-0.2,0)
                        // gives a negative one and is refused.
                        double ox = end == 0 ? a.X2 : a.X1, oy = end == 0 ? a.Y2 : a.Y1;
                        // the moved end must stay on its side of the other end, or the wall would flip
                        if ((bx - ox) * (px - ox) + (by - oy) * (py - oy) > 0)
                        { if (end == 0) { a.X1 = bx; a.Y1 = by; } else { a.X2 = bx; a.Y2 = by; } }
                    }
                }
            }
        }

        /// <summary>
        /// Intersects the infinite lines through a and b and returns the point on a's line. It
        /// returns false for zero-length walls or when the lines are within about 17.5 degrees of
        /// parallel.
        /// </summary>
        static bool LineHit(ReadWall a, ReadWall b, out double x, out double y)
        {
            x = y = 0;
            double d1x = a.X2 - a.X1, d1y = a.Y2 - a.Y1, d2x = b.X2 - b.X1, d2y = b.Y2 - b.Y1;
            // den is the 2D cross product of the two direction vectors. Divided by both lengths it
            // is the sine of the angle between them.
            double den = d1x * d2y - d1y * d2x;
            double len1 = System.Math.Sqrt(d1x * d1x + d1y * d1y), len2 = System.Math.Sqrt(d2x * d2x + d2y * d2y);
            if (len1 < 1e-9 || len2 < 1e-9 || System.Math.Abs(den) / (len1 * len2) < 0.3) return false;  // sin of angle
            // t is the parameter along a's direction (0 at X1, 1 at X2). It may fall outside 0..1,
            // which lets Join extend a wall past its own end.
            double t = ((b.X1 - a.X1) * d2y - (b.Y1 - a.Y1) * d2x) / den;
            x = a.X1 + d1x * t; y = a.Y1 + d1y * t;
            return true;
        }

        /// <summary>
        /// Distance from a point to a wall's segment. t returns the clamped projection fraction in
        /// [0, 1]. A zero-length wall gives t = 0 and the distance to its start.
        /// </summary>
        public static double SegDist(double px, double py, ReadWall w, out double t)
        {
            double dx = w.X2 - w.X1, dy = w.Y2 - w.Y1;
            double len2 = dx * dx + dy * dy;
            t = len2 < 1e-12 ? 0 : System.Math.Max(0, System.Math.Min(1, ((px - w.X1) * dx + (py - w.Y1) * dy) / len2));
            double qx = w.X1 + dx * t, qy = w.Y1 + dy * t;
            return System.Math.Sqrt((px - qx) * (px - qx) + (py - qy) * (py - qy));
        }

        /// <summary>
        /// A straight wall, or an arc whose circle can't be built, gives its two endpoints. A valid
        /// arc gives n + 1 points from start to end through the middle point.
        /// </summary>
        public static List<Pt2> Polyline(ReadWall w, int n)
        {
            var pts = new List<Pt2>();
            double cx, cy, r, a0, sweep;
            if (!w.Curved || !Circle(w, out cx, out cy, out r, out a0, out sweep))
            { pts.Add(new Pt2(w.X1, w.Y1)); pts.Add(new Pt2(w.X2, w.Y2)); return pts; }
            for (int i = 0; i <= n; i++)
            {
                double ang = a0 + sweep * i / n;
                pts.Add(new Pt2(cx + r * System.Math.Cos(ang), cy + r * System.Math.Sin(ang)));
            }
            return pts;
        }

        /// <summary>
        /// Fits the circle through start, middle and end, and returns the start angle and a signed
        /// sweep: positive is counter-clockwise, negative is clockwise.
        /// </summary>
        public static bool Circle(ReadWall w, out double cx, out double cy, out double r, out double a0, out double sweep)
        {
            cx = cy = r = a0 = sweep = 0;
            double ax = w.X1, ay = w.Y1, mx = w.MX, my = w.MY, bx = w.X2, by = w.Y2;
            // d is four times the signed area of the start-middle-end triangle, and the
            // circumcentre formulas below divide by it.
            double d = 2 * (ax * (my - by) + mx * (by - ay) + bx * (ay - my));
            if (System.Math.Abs(d) < 1e-9) return false;   // collinear: no arc
            double ax2 = ax * ax + ay * ay, mx2 = mx * mx + my * my, bx2 = bx * bx + by * by;
            cx = (ax2 * (my - by) + mx2 * (by - ay) + bx2 * (ay - my)) / d;
            cy = (ax2 * (bx - mx) + mx2 * (ax - bx) + bx2 * (mx - ax)) / d;
            r = System.Math.Sqrt((ax - cx) * (ax - cx) + (ay - cy) * (ay - cy));
            // A radius above 10 km counts as a straight line, and Polyline then falls back to the
            // chord.
            if (r > 10000) return false;
            // a0 is the start angle. The sweep is measured from it.
            a0 = System.Math.Atan2(ay - cy, ax - cx);
            double am = System.Math.Atan2(my - cy, mx - cx);
            double Sa = Norm(System.Math.Atan2(by - cy, bx - cx) - a0);   // sweep from a to b, ccw positive
            double Sm = Norm(am - a0);                                    // sweep from a to mid
            sweep = Sm <= Sa ? Sa : Sa - 2 * System.Math.PI;              // keep the direction through mid
            return true;
        }

        /// <summary>
        /// Wraps an angle into [0, 2π): -π/2 becomes 3π/2.
        /// </summary>
        static double Norm(double a) { while (a < 0) a += 2 * System.Math.PI; while (a >= 2 * System.Math.PI) a -= 2 * System.Math.PI; return a; }

        /// <summary>Keeps an opening clear of the walls that meet its host wall: it stays where it fits a free stretch,
        /// else moves to a nearby stretch that holds it, else narrows to the widest stretch it touches; false when there is no room.</summary>
        public static bool FitBetweenWalls(PlanOpening m, List<ReadWall> ws, int host)
        {
            // Builds the blocked intervals along the host, takes their complement as free
            // stretches, and then tries in turn: keep, shift, narrow.
            ReadWall wall = ws[host];
            if (wall.Curved) return true;     // arcs have no simple span to test
            double L = wall.Length;
            // Each entry is a blocked [from, to] interval in metres along the host.
            var blocks = new List<double[]>();
            // only walls that meet THIS wall constrain its openings
            for (int i = 0; i < ws.Count; i++)
            {
                if (i == host) continue;
                ReadWall o = ws[i];
                // Another wall blocks its own half thickness plus 8 cm on either side of where it
                // meets the host.
                double oPerp = o.Thick / 2 + 0.08;
                foreach (Pt2 e in new[] { new Pt2(o.X1, o.Y1), new Pt2(o.X2, o.Y2) })
                {
                    double along; double perp = WallDist(e.X, e.Y, wall, out along);
                    // An end of another wall within half the host thickness plus 6 cm of the host
                    // centreline counts as a T or corner on the host.
                    if (perp < wall.Thick / 2 + 0.06) blocks.Add(new[] { along - oPerp, along + oPerp });
                }
                double a1, a2;
                // If the host's own start lies on another wall, the start is blocked up to that
                // wall's half thickness plus 8 cm. The next line does the same for the host's end.
                if (WallDist(wall.X1, wall.Y1, o, out a1) < o.Thick / 2 + 0.06) blocks.Add(new[] { -1.0, oPerp });
                if (WallDist(wall.X2, wall.Y2, o, out a2) < o.Thick / 2 + 0.06) blocks.Add(new[] { L - oPerp, L + 1.0 });
            }
            // The first and last 8 cm of the host are always blocked.
            blocks.Add(new[] { -1.0, 0.08 }); blocks.Add(new[] { L - 0.08, L + 1.0 });
            // Sorting by start lets one sweep build the gaps between blocks.
            blocks.Sort((x, y) => x[0].CompareTo(y[0]));
            var merged = new List<double[]>();
            double cur = 0;
            // cur is the farthest blocked position so far. On a 4 m wall with blocks [-1, 0.08],
            // [1.9, 2.1] and [3.92, 5], the free stretches are [0.08, 1.9] and [2.1, 3.92].
            foreach (double[] iv in blocks) { if (iv[0] > cur) merged.Add(new[] { cur, System.Math.Min(L, iv[0]) }); cur = System.Math.Max(cur, iv[1]); }
            if (cur < L) merged.Add(new[] { cur, L });
            // lo and hi are the opening's current extent along the host.
            double w = m.Width, lo = m.Along - w / 2, hi = m.Along + w / 2;
            // An opening already inside one free stretch is left unchanged.
            foreach (double[] f in merged) if (lo >= f[0] - 1e-6 && hi <= f[1] + 1e-6) return true;
            // else move it to the nearest free stretch that holds it
            double[] best = null; double bestDist = double.MaxValue;
            foreach (double[] f in merged)
            {
                // Stretches shorter than the opening can't hold it.
                if (f[1] - f[0] < w) continue;
                // d is how far the centre must move to fit. With the stretches above, a 0.8 m
                // opening at 2.0 needs 0.5 m either way, and the strict comparison keeps the first
                // one, moving it to 1.5.
                double d = System.Math.Abs(System.Math.Max(f[0] + w / 2, System.Math.Min(f[1] - w / 2, m.Along)) - m.Along);
                if (d < bestDist) { bestDist = d; best = f; }
            }
            // A shift is accepted only up to the larger of 1 m and the opening width.
            if (best != null && bestDist <= System.Math.Max(1.0, w))
            { m.Along = System.Math.Max(best[0] + w / 2, System.Math.Min(best[1] - w / 2, m.Along)); return true; }
            // otherwise narrow it to the widest free stretch it touches, centred there
            double[] host2 = null;
            // Candidate stretches are those the current opening overlaps or touches within half
            // its width. The longest one wins.
            foreach (double[] f in merged)
                if (m.Along >= f[0] - w / 2 && m.Along <= f[1] + w / 2)
                    if (host2 == null || f[1] - f[0] > host2[1] - host2[0]) host2 = f;
            // A 0.63 m stretch gives a width of floor(12.6) * 0.05 = 0.60 m, centred in the
            // stretch. Stretches under 0.4 m give no room.
            if (host2 != null && host2[1] - host2[0] >= 0.4)
            { m.Width = System.Math.Floor((host2[1] - host2[0]) / 0.05) * 0.05; m.Along = (host2[0] + host2[1]) / 2; return true; }
            // Reaching this point means the opening could neither stay, move nor shrink, and Build
            // skips it.
            return false;
        }

        /// <summary>
        /// For arcs, the 32-segment polyline approximates distance and arc length. For a straight
        /// wall there is one segment and along is the exact position.
        /// </summary>
        public static double WallDist(double px, double py, ReadWall w, out double along)
        {
            var pts = Polyline(w, 32);
            double best = double.MaxValue; double acc = 0; along = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                var a = new ReadWall { X1 = pts[i - 1].X, Y1 = pts[i - 1].Y, X2 = pts[i].X, Y2 = pts[i].Y };
                double t; double d = SegDist(px, py, a, out t);
                // seg is needed for the running length, so along is measured from the wall's start
                // over all earlier segments.
                double seg = SketchModel.Dist(pts[i - 1], pts[i]);
                if (d < best) { best = d; along = acc + t * seg; }
                acc += seg;
            }
            return best;
        }

        /// <summary>
        /// Walks the same 32-segment polyline as WallDist, so the positions it gives match the
        /// along values WallDist returned.
        /// </summary>
        public static Pt2 PointAt(ReadWall w, double along)
        {
            var pts = Polyline(w, 32);
            double acc = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                double seg = SketchModel.Dist(pts[i - 1], pts[i]);
                // Beyond the total length the last segment is used with t clamped to 1, giving the
                // wall's end. A negative along gives the start.
                if (acc + seg >= along || i == pts.Count - 1)
                {
                    double t = seg < 1e-9 ? 0 : System.Math.Max(0, System.Math.Min(1, (along - acc) / seg));
                    return new Pt2(pts[i - 1].X + (pts[i].X - pts[i - 1].X) * t, pts[i - 1].Y + (pts[i].Y - pts[i - 1].Y) * t);
                }
                acc += seg;
            }
            return pts[0];
        }

        // ---- walls -> closed footprint regions ----

        public static List<Pt2> Footprint(ReadWall w, double extra)
        {
            // Returns a closed outline: the left offset points in order, then the right offset
            // points in reverse. extra widens both sides and pushes both ends outward.
            var pts = Polyline(w, 24);
            var left = new List<Pt2>(); var right = new List<Pt2>();
            double hw = w.Thick / 2 + extra;
            for (int i = 0; i < pts.Count; i++)
            {
                // The tangent at each sample uses its neighbours, and only one side at the two
                // ends, which gives smooth offsets along arcs.
                Pt2 p0 = pts[System.Math.Max(0, i - 1)], p1 = pts[System.Math.Min(pts.Count - 1, i + 1)];
                double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
                double len = System.Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) continue;
                // The normal (-dy, dx) scaled to half the thickness plus extra.
                double nx = -dy / len * hw, ny = dx / len * hw;
                double tx = dx / len * extra, ty = dy / len * extra;
                // Only the first and last samples move along the tangent by extra, stretching the
                // outline past the wall ends.
                double ex = i == 0 ? -tx : (i == pts.Count - 1 ? tx : 0);
                double ey = i == 0 ? -ty : (i == pts.Count - 1 ? ty : 0);
                left.Add(new Pt2(pts[i].X + nx + ex, pts[i].Y + ny + ey));
                right.Add(new Pt2(pts[i].X - nx + ex, pts[i].Y - ny + ey));
            }
            // Reversing the right side makes the joined list run around the outline without
            // crossing itself.
            right.Reverse();
            left.AddRange(right);
            return left;
        }

        /// <summary>The built floor outline: the outer boundary of every non-boundary wall footprint, minus the
        /// declared voids. Boundary (site) walls only delimit the site.</summary>
        public static Clipper2Lib.PathsD FloorRegions(PlanBuild b)
        {
            // Footprints get 1 cm of extra so touching walls overlap and unite into one region.
            var solid = new Clipper2Lib.PathsD();
            foreach (ReadWall w in b.Walls)
            {
                // Boundary walls are left out here; the site edge does not add floor area.
                if (w.Kind == "boundary") continue;
                var p = new Clipper2Lib.PathD();
                foreach (Pt2 q in Footprint(w, 0.01)) p.Add(new Clipper2Lib.PointD(q.X, q.Y));
                if (p.Count >= 3) solid.Add(p);
            }
            // No built walls gives an empty result instead of running Clipper2 on nothing.
            if (solid.Count == 0) return new Clipper2Lib.PathsD();
            // inflating by 1 m (and deflating after) seals the gaps between walls
            var merged = Clipper2Lib.Clipper.InflatePaths(
                Clipper2Lib.Clipper.BooleanOp(Clipper2Lib.ClipType.Union, solid, null, Clipper2Lib.FillRule.NonZero, 3), 1.0,
                Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 4.0, 3);
            // keep ONLY the outer boundary of every built cluster (positive area)
            var ext = new Clipper2Lib.PathsD();
            // Keeping only positive-area paths drops the holes of the inflated union, so rooms
            // enclosed by walls become floor.
            foreach (Clipper2Lib.PathD p in merged)
                if (Clipper2Lib.Clipper.Area(p) > 0) ext.Add(p);
            // Deflating by the same metre restores the outer faces. Gaps up to about 2 m that the
            // inflation closed stay closed.
            var ext2 = Clipper2Lib.Clipper.InflatePaths(ext, -1.0, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 4.0, 3);
            var clean = new Clipper2Lib.PathsD();
            // Clusters of 4 m² or less are treated as stray wall pieces, not buildings.
            foreach (Clipper2Lib.PathD p in ext2)
                if (System.Math.Abs(Clipper2Lib.Clipper.Area(p)) > 4) clean.Add(p);
            var voids = new Clipper2Lib.PathsD();
            // Each void becomes an axis-aligned rectangle from its normalised corners.
            foreach (PlanVoid v in b.Voids)
                if (v.Kind != "stair_void")   // stair voids don't cut the floor outline
                    voids.Add(new Clipper2Lib.PathD { new Clipper2Lib.PointD(v.X0, v.Y0), new Clipper2Lib.PointD(v.X1, v.Y0),
                        new Clipper2Lib.PointD(v.X1, v.Y1), new Clipper2Lib.PointD(v.X0, v.Y1) });
            // Without voids, a union is still run so the output goes through the same Clipper2
            // normalisation.
            Clipper2Lib.PathsD fp = voids.Count > 0
                ? Clipper2Lib.Clipper.Difference(clean, voids, Clipper2Lib.FillRule.NonZero, 3)
                : Clipper2Lib.Clipper.BooleanOp(Clipper2Lib.ClipType.Union, clean, null, Clipper2Lib.FillRule.NonZero, 3);
            // drop slivers and simplify what's left
            var outRegions = new Clipper2Lib.PathsD();
            // Regions under 0.3 m² are dropped. The rest are simplified with a 1.5 cm tolerance as
            // closed paths.
            foreach (Clipper2Lib.PathD p in fp)
                if (System.Math.Abs(Clipper2Lib.Clipper.Area(p)) >= 0.3)
                    outRegions.Add(Clipper2Lib.Clipper.SimplifyPath(p, 0.015, true));
            return outRegions;
        }

        // ---- stairs ----

        /// <summary>Stair geometry from a plan stair: the steps of every flight with their heights, and the
        /// landings between flights (as read, or built from the flight ends).</summary>
        public static StairLayout Layout(PlanStair st, double height)
        {
            // Height has a floor of 15 cm. With no flights, the layout returns with zero risers
            // and no runs.
            var L = new StairLayout { Height = System.Math.Max(0.15, height), Down = st.Down };
            // copy the flights; a reversed or downward stair is walked the other way
            var flights = new List<PlanFlight>();
            foreach (PlanFlight f in st.Flights)
                flights.Add(new PlanFlight { X1 = f.X1, Y1 = f.Y1, X2 = f.X2, Y2 = f.Y2, Width = f.Width, Treads = f.Treads });
            // XOR: a reversed down stair is walked in its drawn order again. When mirrored, the
            // flight order and each flight's direction are both flipped.
            if (st.Reverse ^ st.Down)                    // traversal order mirrored
            {
                flights.Reverse();
                foreach (PlanFlight f in flights)
                { double tx = f.X1, ty = f.Y1; f.X1 = f.X2; f.Y1 = f.Y2; f.X2 = tx; f.Y2 = ty; }
            }
            if (flights.Count == 0) return L;
            // n is the tread count per flight and len the plan length of the flight.
            var n = new int[flights.Count]; var len = new double[flights.Count];
            for (int r = 0; r < flights.Count; r++)
            {
                len[r] = SketchModel.Dist(new Pt2(flights[r].X1, flights[r].Y1), new Pt2(flights[r].X2, flights[r].Y2));
                int t = flights[r].Treads;
                // The fallback count targets 28 cm treads: a 3.0 m flight gives Round(10.7) = 11.
                int sum = System.Math.Max(1, (int)System.Math.Round(len[r] / 0.28));
                // A read tread count is kept only if it gives 16–40 cm treads: 10 treads on 3.0 m
                // (0.30) are kept, 5 treads (0.60) are replaced by 11.
                n[r] = t >= 1 && System.Math.Abs(len[r] / t - 0.28) < 0.12 ? t : sum;
            }
            // Each flight contributes one riser more than its treads, for the step up onto the
            // landing or floor. Two 8-tread flights give 18 risers.
            int total = 0; foreach (int v in n) total += v + 1;
            // The rise is the whole height shared evenly over all risers: 3.0 m over 18 gives
            // about 0.167 m.
            L.Risers = total; L.Rise = L.Height / total;
            double tr = 0;
            for (int r = 0; r < flights.Count; r++) tr += len[r] / n[r];
            // Tread is the mean going per flight, clamped to 18–45 cm.
            L.Tread = System.Math.Max(0.18, System.Math.Min(0.45, tr / flights.Count));
            double acc = 0;
            for (int r = 0; r < flights.Count; r++)
            {
                PlanFlight f = flights[r];
                var a = new Pt2(f.X1, f.Y1); var e = new Pt2(f.X2, f.Y2);
                double ux = (e.X - a.X) / len[r], uy = (e.Y - a.Y) / len[r];
                // (X, Y) is the half-width vector across the run, perpendicular to its direction.
                double X = -uy * f.Width / 2, Y = ux * f.Width / 2;     // across the run
                // Base is the height at the foot of the run. Risers counts the extra riser that
                // tops the run.
                var run = new StairRun { A = a, B = e, Width = f.Width, Base = acc, Risers = n[r] + 1 };
                // The flight length split evenly over its treads.
                double cl = len[r] / n[r];
                for (int k = 0; k < n[r]; k++)
                {
                    // Each step is a quad from one tread line to the next, widened by the
                    // half-width vector on both sides.
                    Pt2 s0 = new Pt2(a.X + ux * cl * k, a.Y + uy * cl * k), s1 = new Pt2(a.X + ux * cl * (k + 1), a.Y + uy * cl * (k + 1));
                    run.Steps.Add(new[] { new Pt2(s0.X - X, s0.Y - Y), new Pt2(s1.X - X, s1.Y - Y), new Pt2(s1.X + X, s1.Y + Y), new Pt2(s0.X + X, s0.Y + Y) });
                    // Step k's top is k + 1 rises above Base. The top of the run, Base + Risers *
                    // Rise, is one rise above the last step.
                    run.StepTop.Add(acc + (k + 1) * L.Rise);
                }
                // The next run starts where this run's extra riser ends.
                acc += (n[r] + 1) * L.Rise;
                L.Runs.Add(run);
            }

            // ReadLandings records which branch produced the landings.
            L.ReadLandings = st.Landings.Count > 0;
            if (st.Landings.Count > 0)
            {
                // landings as drawn, at the top of the lower run of the run pair they sit between
                foreach (PlanLanding l in st.Landings)
                {
                    var ctr = new Pt2((l.X0 + l.X1) / 2, (l.Y0 + l.Y1) / 2);
                    // host falls back to run 0, which also applies when there is only one run.
                    int host = 0; double bd = double.MaxValue;
                    for (int r = 0; r + 1 < L.Runs.Count; r++)
                    {
                        // A landing belongs to the pair of consecutive runs whose top end and
                        // bottom end it is nearest to in total.
                        double d = SketchModel.Dist(ctr, L.Runs[r].B) + SketchModel.Dist(ctr, L.Runs[r + 1].A);
                        if (d < bd) { bd = d; host = r; }
                    }
                    L.Landings.Add(new List<Pt2> { new Pt2(l.X0, l.Y0), new Pt2(l.X1, l.Y0), new Pt2(l.X1, l.Y1), new Pt2(l.X0, l.Y1) });
                    // A landing sits at the top of the lower run of its pair. With a single run it
                    // sits at 0, and StairParts later skips it.
                    L.LandingZ.Add(L.Runs.Count > 1 ? L.Runs[host].Base + L.Runs[host].Risers * L.Rise : 0);
                }
                return L;
            }
            // otherwise each landing is the hull of the end bands of the two runs it joins
            for (int r = 0; r + 1 < L.Runs.Count; r++)
            {
                // Each pair of consecutive runs gets one computed landing.
                StairRun low = L.Runs[r], high = L.Runs[r + 1];
                var pts = new List<Pt2>();
                // The band beyond the lower run's top end, and the band before the upper run's
                // foot, together span the turn.
                pts.AddRange(EndBand(low.A, low.B, low.Width, true));
                pts.AddRange(EndBand(high.A, high.B, high.Width, false));
                var h = Hull(pts);
                // Hulls with fewer than 3 points, for instance from coincident bands, add no
                // landing.
                if (h.Count >= 3) { L.Landings.Add(h); L.LandingZ.Add(low.Base + low.Risers * L.Rise); }
            }
            return L;
        }

        /// <summary>
        /// Returns a square band the flight's width deep, lying past the top end or before the
        /// bottom end, as its four corners.
        /// </summary>
        static List<Pt2> EndBand(Pt2 a, Pt2 e, double w, bool top)
        {
            double len = SketchModel.Dist(a, e);
            double ux = (e.X - a.X) / len, uy = (e.Y - a.Y) / len;
            double X = -uy * w / 2, Y = ux * w / 2;
            Pt2 end = top ? e : a;
            double sgn = top ? 1 : -1;
            Pt2 far = new Pt2(end.X + ux * w * sgn, end.Y + uy * w * sgn);
            return new List<Pt2> { new Pt2(end.X - X, end.Y - Y), new Pt2(end.X + X, end.Y + Y),
                new Pt2(far.X - X, far.Y - Y), new Pt2(far.X + X, far.Y + Y) };
        }

        /// <summary>
        /// Monotone-chain convex hull. Points are sorted by x then y, and collinear points are
        /// dropped. The result is counter-clockwise and does not repeat the first point.
        /// </summary>
        static List<Pt2> Hull(List<Pt2> pts)
        {
            var p = new List<Pt2>(pts);
            p.Sort((a, b) => a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
            // Two points or fewer are returned sorted, and callers reject them by count.
            if (p.Count < 3) return p;
            var h = new List<Pt2>();
            System.Func<Pt2, Pt2, Pt2, double> cross = (o, a, b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            // The lower hull. A non-left turn removes the last point.
            foreach (Pt2 q in p)
            {
                while (h.Count >= 2 && cross(h[h.Count - 2], h[h.Count - 1], q) <= 1e-9) h.RemoveAt(h.Count - 1);
                h.Add(q);
            }
            // t keeps the lower hull from being popped while the upper hull is built.
            int t = h.Count + 1;
            for (int i = p.Count - 2; i >= 0; i--)
            {
                Pt2 q = p[i];
                while (h.Count >= t && cross(h[h.Count - 2], h[h.Count - 1], q) <= 1e-9) h.RemoveAt(h.Count - 1);
                h.Add(q);
            }
            // The last point added is the first point again, so it is removed.
            h.RemoveAt(h.Count - 1);
            return h;
        }

        /// <summary>Step blocks and landing slabs as parts; a downward stair sits below the floor.</summary>
        public static List<FurniturePart> StairParts(StairLayout L)
        {
            var parts = new List<FurniturePart>();
            // A down stair shifts everything by -Height, so its top meets the floor at 0.
            double offset = L.Down ? -L.Height : 0;          // a down stair hangs below the floor
            foreach (StairRun run in L.Runs)
                for (int k = 0; k < run.Steps.Count; k++)
                {
                    double top = run.StepTop[k] + offset;
                    // Each step block reaches one rise plus 20 cm below its top and never below
                    // the stair base. With a rise of 0.2727, the second step spans 0.0727 to
                    // 0.5455.
                    parts.Add(new FurniturePart { Poly = Ccw(new List<Pt2>(run.Steps[k])),
                        Z0 = System.Math.Max(offset, top - L.Rise - 0.2), Z1 = top, Mat = "stone" });
                }
            for (int i = 0; i < L.Landings.Count; i++)
            {
                double top = L.LandingZ[i] + offset;
                // Landings less than 5 cm above the stair base are skipped, including the z = 0
                // landing of a single-run stair.
                if (top - offset < 0.05) continue;
                parts.Add(new FurniturePart { Poly = Ccw(new List<Pt2>(L.Landings[i])),
                    Z0 = System.Math.Max(offset, top - 0.2), Z1 = top, Mat = "stone" });
            }
            return parts;
        }

        // ---- furniture ----

        /// <summary>Standard height of a furniture type in metres.</summary>
        public static double Height(string type)
        {
            // Unknown types fall back to 0.75 m, the same height as desks and tables.
            switch (type)
            {
                case "bed_single": case "bed_double": case "crib":
                case "side_table": case "nightstand":
                case "bathtub": case "jacuzzi":
                    return 0.55;
                case "desk": case "dining_table": case "bar_stool":
                    return 0.75;
                case "chair": case "office_chair":
                    return 0.9;
                case "kitchen_counter": case "kitchen_island": case "kitchen_sink":
                case "stove": case "oven": case "dishwasher":
                    return 0.9;
                case "sofa": case "armchair": case "dresser": case "washbasin": case "washing_machine":
                    return 0.85;
                case "coffee_table": case "bidet": return 0.4;
                case "tree": return 4.5;
                case "wardrobe": return 2.2;
                case "plant": return 1.2;
                case "piano": return 1.0;
                case "bookshelf": case "shower": return 2.0;
                case "fireplace": return 1.1;
                case "tv_unit": return 0.5;
                case "fridge": return 1.85;
                case "toilet": return 0.8;
                case "rug": return 0.01;
                case "car": return 1.45;
                case "tv": return 1.25;
                default: return 0.75;
            }
        }

        /// <summary>
        /// Corners are normalised, so the rectangle is counter-clockwise whatever order the
        /// coordinates come in.
        /// </summary>
        static List<Pt2> Rect(double x0, double y0, double x1, double y1)
        {
            return new List<Pt2> {
                new Pt2(System.Math.Min(x0, x1), System.Math.Min(y0, y1)), new Pt2(System.Math.Max(x0, x1), System.Math.Min(y0, y1)),
                new Pt2(System.Math.Max(x0, x1), System.Math.Max(y0, y1)), new Pt2(System.Math.Min(x0, x1), System.Math.Max(y0, y1)) };
        }

        /// <summary>A rectangle with rounded corners (a plain one when the radius is too small).</summary>
        static List<Pt2> RRect(double x0, double y0, double x1, double y1, double r)
        {
            // The radius is capped just under half the shorter side so opposite corners never
            // overlap.
            r = System.Math.Min(r, System.Math.Min(System.Math.Abs(x1 - x0), System.Math.Abs(y1 - y0)) / 2 - 0.002);
            // Radii under 12 mm give a plain rectangle, as do boxes thinner than about 28 mm on a
            // side.
            if (r < 0.012) return Rect(x0, y0, x1, y1);
            var pts = new List<Pt2>();
            // Corner centres run lower-right, upper-right, upper-left, lower-left, each with a
            // start angle. Four points at 30-degree steps per corner give 16 counter-clockwise
            // points.
            foreach (double[] c in new[] { new[] { x1 - r, y0 + r, -90.0 }, new[] { x1 - r, y1 - r, 0.0 },
                                           new[] { x0 + r, y1 - r, 90.0 }, new[] { x0 + r, y0 + r, 180.0 } })
                for (int i = 0; i <= 3; i++)
                {
                    double a = (c[2] + 30 * i) * System.Math.PI / 180;
                    pts.Add(new Pt2(c[0] + r * System.Math.Cos(a), c[1] + r * System.Math.Sin(a)));
                }
            return pts;
        }

        /// <summary>
        /// n points around the ellipse, counter-clockwise, without repeating the first.
        /// </summary>
        static List<Pt2> Ellipse(double cx, double cy, double rx, double ry, int n = 24)
        {
            var pts = new List<Pt2>();
            // Radii have a 2 cm floor so tiny items still get a valid polygon.
            rx = System.Math.Max(0.02, rx);
            ry = System.Math.Max(0.02, ry);
            for (int i = 0; i < n; i++)
            {
                double a = 2 * System.Math.PI * i / n;
                pts.Add(new Pt2(cx + rx * System.Math.Cos(a), cy + ry * System.Math.Sin(a)));
            }
            return pts;
        }

        /// <summary>
        /// Reverses the given list in place when its signed area is negative and returns the same
        /// list.
        /// </summary>
        static List<Pt2> Ccw(List<Pt2> p)
        {
            if (SketchModel.SignedArea(p) < 0) p.Reverse();
            return p;
        }

        /// <summary>A furniture item as extruded parts in its own frame: x across its width, y over its depth,
        /// z up from the floor.</summary>
        public static List<FurniturePart> Parts(PlanFurniture f)
        {
            // Handles and doors sit on the y = 0 face, while headboards, sofa backs, tanks and
            // mirrors sit at y = D.
            double W = f.W, D = f.D, H = Height(f.Type);
            var p = new List<FurniturePart>();
            // A adds a part only when it is thicker than 4 mm and has at least 3 points. It makes
            // the polygon counter-clockwise first.
            System.Action<List<Pt2>, double, double, string> A = (poly, z0, z1, m) =>
            {
                if (z1 - z0 > 0.004 && poly.Count >= 3) p.Add(new FurniturePart { Poly = Ccw(poly), Z0 = z0, Z1 = z1, Mat = m });
            };
            // Box skips rectangles 4 mm or less in plan, so narrow sizes don't produce degenerate
            // parts.
            System.Action<double, double, double, double, double, double, string> Box = (x0, y0, z0, x1, y1, z1, m) =>
            {
                if (x1 - x0 > 0.004 && y1 - y0 > 0.004) A(Rect(x0, y0, x1, y1), z0, z1, m);
            };
            // Legs are 12-sided metal cylinders of radius r.
            System.Action<double, double, double, double, double> Leg = (x, y, r, z0, z1) => A(Ellipse(x, y, r, r, 12), z0, z1, "metal");
            // "round" switches several types to circular or elliptical forms.
            bool round = f.Shape == "round";
            switch (f.Type)
            {
                case "crib":
                case "bed_single":
                case "bed_double":
                {
                    // The last 7 cm of depth is the headboard. Frame, mattress and pillows end in
                    // front of it.
                    double head = 0.07;
                    A(RRect(0, 0, W, D - head, 0.03), 0.08, 0.32, "wood");
                    // Legs only at the front corners. The full-height headboard box stands on the
                    // floor at the back.
                    foreach (double[] l in new[] { new[] { 0.05, 0.05 }, new[] { W - 0.05, 0.05 } })
                        Box(l[0] - 0.03, l[1] - 0.03, 0, l[0] + 0.03, l[1] + 0.03, 0.08, "wood");
                    // The mattress runs from the frame top at 0.32 m up to the type height, 0.55
                    // m.
                    A(RRect(0.03, 0.02, W - 0.03, D - head - 0.01, 0.07), 0.32, H, "linen");
                    // A thin duvet covers the front 62% of the depth.
                    A(RRect(0, 0, W, D * 0.62, 0.05), H, H + 0.035, "fabric");
                    Box(0, D - head, 0, W, D, f.Type == "crib" ? 0.9 : 1.1, "fabric");      // headboard
                    // Double beds wider than 1.2 m get two pillows; all others get one across the
                    // width.
                    if (f.Type == "bed_double" && W > 1.2)
                    {
                        A(RRect(0.12, D - head - 0.45, W / 2 - 0.05, D - head - 0.08, 0.08), H, H + 0.14, "white");
                        A(RRect(W / 2 + 0.05, D - head - 0.45, W - 0.12, D - head - 0.08, 0.08), H, H + 0.14, "white");
                    }
                    else A(RRect(0.12, D - head - 0.42, W - 0.12, D - head - 0.08, 0.08), H, H + 0.14, "white");
                    break;
                }
                case "kitchen_counter":
                case "kitchen_island":
                case "kitchen_sink":
                case "stove":
                case "oven":
                case "dishwasher":
                {
                    bool island = f.Type == "kitchen_island";
                    // Islands leave up to 25 cm, or 30% of the depth, open at the back for knee
                    // space under the worktop.
                    double overhang = island ? System.Math.Min(0.25, D * 0.3) : 0;
                    // A recessed dark plinth under a white carcass that rises to 0.86 m.
                    Box(0.06, 0.07, 0, W - 0.06, D - overhang, 0.1, "dark");
                    Box(0, 0.02, 0.1, W, D - overhang, 0.86, "white");
                    // Door modules of about 60 cm: W = 1.8 gives 3 modules of 0.6 m.
                    int n = System.Math.Max(1, (int)System.Math.Round(W / 0.6));
                    double dw = W / n;
                    for (int i = 0; i < n; i++)
                    {
                        // Appliance types get a metal front on the middle module, index n / 2:
                        // module 1 of 3.
                        bool appliance = (f.Type == "oven" || f.Type == "stove" || f.Type == "dishwasher") && i == n / 2;
                        Box(i * dw + 0.003, 0.005, 0.104, (i + 1) * dw - 0.003, 0.02, 0.856, appliance ? "metal" : "white");
                        // Each module has a metal pull near the top, protruding in front of y = 0.
                        Box(i * dw + dw / 2 - 0.08, -0.012, 0.78, i * dw + dw / 2 + 0.08, 0.005, 0.795, "metal");
                    }
                    // The stone worktop overhangs the carcass by 1 cm on every side.
                    A(Rect(-0.01, -0.01, W + 0.01, D + 0.01), 0.86, 0.9, "stone");
                    if (f.Type == "kitchen_sink")
                    {
                        // The basin takes up to 0.8 m or 60% of the width. The tap stands near the
                        // back.
                        double sw = System.Math.Min(0.8, W * 0.6);
                        A(RRect(W / 2 - sw / 2, 0.12, W / 2 + sw / 2, D - 0.12 - overhang, 0.04), 0.9, 0.905, "metal");
                        A(Ellipse(W / 2, D - 0.08 - overhang, 0.02, 0.02, 10), 0.9, 1.15, "metal");
                    }
                    if (f.Type == "stove")
                    {
                        // Four burners around the centre of the worktop area.
                        double hx = W / 2, hy = (D - overhang) / 2;
                        foreach (double[] sg in new[] { new[] { -1.0, -1.0 }, new[] { 1.0, -1.0 }, new[] { -1.0, 1.0 }, new[] { 1.0, 1.0 } })
                            A(Ellipse(hx + sg[0] * 0.15, hy + sg[1] * 0.13, 0.09, 0.09, 18), 0.9, 0.912, "dark");
                    }
                    // Wall cabinets hang 1.45–2.15 m over the back 35 cm. Only shallow plain
                    // counters get them.
                    if (!island && D < 0.75 && f.Type == "kitchen_counter")
                        Box(0, D - 0.35, 1.45, W, D, 2.15, "white");                          // wall cabinets
                    break;
                }
                case "tree":
                {
                    // The crown radius has a 0.6 m floor.
                    double cr = System.Math.Max(0.6, System.Math.Min(W, D) / 2);
                    // Total height is 2.2 × the crown radius, clamped to 3–7 m: a 2 m crown
                    // (radius 1) gives 3 m, and a 4 m crown gives 4.4 m.
                    double th = System.Math.Max(3, System.Math.Min(7, cr * 2.2));
                    A(Ellipse(W / 2, D / 2, 0.12, 0.12, 12), 0, th * 0.4, "trunk");
                    A(Ellipse(W / 2, D / 2, cr * 0.75, cr * 0.75, 20), th * 0.38, th * 0.55, "plant");
                    A(Ellipse(W / 2, D / 2, cr, cr, 24), th * 0.55, th * 0.8, "plant");
                    A(Ellipse(W / 2, D / 2, cr * 0.6, cr * 0.6, 18), th * 0.8, th, "plant");
                    break;
                }
                case "washing_machine":
                    Box(0, 0, 0, W, D, H, "white");
                    A(Rect(W / 2 - 0.18, -0.02, W / 2 + 0.18, 0), 0.25, 0.61, "dark");
                    break;
                case "bookshelf":
                {
                    Box(0, 0.02, 0, 0.02, D, H, "wood");
                    Box(W - 0.02, 0.02, 0, W, D, H, "wood");
                    Box(0, D - 0.015, 0, W, D, H, "wood");
                    // At least 3 shelf gaps. A 2.0 m height gives floor(5.26) = 5 gaps, so 6
                    // boards from the floor to the top.
                    int shelves = System.Math.Max(3, (int)(H / 0.38));
                    for (int k = 0; k <= shelves; k++)
                    {
                        double z = k * (H - 0.02) / shelves;
                        Box(0.02, 0.02, z, W - 0.02, D - 0.015, z + 0.02, "wood");
                    }
                    break;
                }
                case "dresser":
                case "tv_unit":
                case "wardrobe":
                {
                    // Wardrobes use 50 cm doors with white fronts; the others use 60 cm wooden
                    // fronts.
                    bool wardrobe = f.Type == "wardrobe";
                    double plinth = f.Type == "tv_unit" ? 0.05 : 0.08;
                    Box(0.03, 0.03, 0, W - 0.03, D - 0.02, plinth, "dark");
                    Box(0, 0.01, plinth, W, D, H, "wood");
                    // The door count is rounded from the width, with a minimum of 1.
                    int doors = System.Math.Max(1, (int)System.Math.Round(W / (wardrobe ? 0.5 : 0.6)));
                    double dw = W / doors;
                    for (int k = 0; k < doors; k++)
                    {
                        Box(k * dw + 0.004, -0.008, plinth + 0.004, (k + 1) * dw - 0.004, 0.01, H - 0.004, wardrobe ? "white" : "wood");
                        // Even-numbered doors have the handle near their right edge and odd ones
                        // near their left, so paired doors meet at the handles.
                        double hx = k % 2 == 0 ? (k + 1) * dw - 0.05 : k * dw + 0.04;
                        if (wardrobe) Box(hx, -0.03, H * 0.42, hx + 0.012, -0.008, H * 0.58, "metal");
                        else Box(k * dw + dw / 2 - 0.06, -0.025, H - 0.06, k * dw + dw / 2 + 0.06, -0.008, H - 0.045, "metal");
                    }
                    break;
                }
                case "bathtub":
                case "jacuzzi":
                {
                    double rim = 0.07;
                    // Round tubs, and jacuzzis within 25 cm of square, become an elliptical basin.
                    // The && binds before ||.
                    if (round || f.Type == "jacuzzi" && System.Math.Abs(W - D) < 0.25)
                    {
                        A(Ellipse(W / 2, D / 2, W / 2, D / 2, 36), 0, 0.45, "ceramic");
                        A(Ellipse(W / 2, D / 2, W / 2 - rim, D / 2 - rim, 36), 0.45, 0.47, "water");
                        break;
                    }
                    // A rectangular tub is a basin up to 0.45 m with four rim walls up to the type
                    // height, 0.55 m, around a water surface.
                    A(RRect(0, 0, W, D, 0.05), 0, 0.45, "ceramic");
                    Box(0, 0, 0.45, W, rim, H, "ceramic");
                    Box(0, D - rim, 0.45, W, D, H, "ceramic");
                    Box(0, rim, 0.45, rim, D - rim, H, "ceramic");
                    Box(W - rim, rim, 0.45, W, D - rim, H, "ceramic");
                    A(RRect(rim, rim, W - rim, D - rim, 0.12), 0.45, 0.48, "water");
                    break;
                }
                case "desk":
                case "dining_table":
                case "coffee_table":
                case "nightstand":
                case "side_table":
                {
                    // Coffee tables use a thicker, glass top.
                    bool coffee = f.Type == "coffee_table";
                    double top = coffee ? 0.05 : 0.035;
                    // Nightstands are always cabinets. Side tables are cabinets unless round,
                    // because && binds before ||.
                    if (f.Type == "nightstand" || f.Type == "side_table" && !round)
                    {
                        Box(0, 0, 0.05, W, D, H - 0.03, "wood");
                        Box(0, 0, H - 0.03, W, D, H, "wood");
                        Box(0.02, -0.005, 0.05, W - 0.02, 0, H - 0.06, "wood");
                        Box(W / 2 - 0.05, -0.02, H * 0.55, W / 2 + 0.05, -0.005, H * 0.55 + 0.02, "metal");
                        break;
                    }
                    // Round tables have a top, a central pole and a foot disc up to 0.3 m in
                    // radius.
                    if (round)
                    {
                        A(Ellipse(W / 2, D / 2, W / 2, D / 2, 36), H - top, H, coffee ? "glass" : "wood");
                        A(Ellipse(W / 2, D / 2, 0.05, 0.05, 16), 0.03, H - top, "metal");
                        A(Ellipse(W / 2, D / 2, System.Math.Min(0.3, W * 0.3), System.Math.Min(0.3, D * 0.3), 24), 0, 0.03, "metal");
                        break;
                    }
                    // Rectangular tops have slightly rounded corners and sit just under the type
                    // height.
                    A(RRect(0, 0, W, D, 0.02), H - top, H, coffee ? "glass" : "wood");
                    double leg = 0.05;
                    // The leg inset is 6 cm, or less on items under 0.6 m.
                    double inset = System.Math.Min(0.06, System.Math.Min(W, D) * 0.1);
                    // Desks have two side panels and a modesty panel near the back, with no corner
                    // legs.
                    if (f.Type == "desk")
                    {
                        Box(inset, inset, 0, inset + 0.04, D - inset, H - top, "wood");
                        Box(W - inset - 0.04, inset, 0, W - inset, D - inset, H - top, "wood");
                        Box(inset, D - inset - 0.02, H * 0.45, W - inset, D - inset, H - top, "wood");
                        break;
                    }
                    foreach (double[] l in new[] { new[] { inset, inset }, new[] { W - inset - leg, inset },
                                                   new[] { inset, D - inset - leg }, new[] { W - inset - leg, D - inset - leg } })
                        Box(l[0], l[1], 0, l[0] + leg, l[1] + leg, H - top, "wood");
                    // Coffee tables also get a lower shelf at 10–13 cm between the legs.
                    if (coffee) Box(inset, inset, 0.1, W - inset, D - inset, 0.13, "wood");   // lower shelf
                    break;
                }
                case "sofa":
                case "armchair":
                {
                    // Arms take up to 20 cm or 14% of the width. The back takes up to 24 cm or 26%
                    // of the depth.
                    double arm = System.Math.Min(0.2, W * 0.14);
                    double back = System.Math.Min(0.24, D * 0.26);
                    double seat = 0.45;
                    // The L shape is used only when requested and large enough. The main body then
                    // keeps at most 1 m of depth at the back.
                    bool ell = f.Shape == "l_shaped" && D > 1.3 && W > 1.6;
                    // y0 is where the main body starts. It is 0 unless the front part is left for
                    // the chaise.
                    double depth = ell ? System.Math.Min(D, 1) : D;
                    double y0 = D - depth;
                    foreach (double[] l in new[] { new[] { 0.06, y0 + 0.06 }, new[] { W - 0.06, y0 + 0.06 },
                                                   new[] { 0.06, D - 0.06 }, new[] { W - 0.06, D - 0.06 } })
                        Leg(l[0], l[1], 0.025, 0, 0.1);
                    A(RRect(0, y0, W, D, 0.04), 0.1, 0.36, "fabric");
                    A(RRect(0, D - back, W, D, 0.06), 0.36, H, "fabric");
                    A(RRect(0, y0, arm, D - back + 0.02, 0.05), 0.36, 0.64, "fabric");
                    if (!ell) A(RRect(W - arm, y0, W, D - back + 0.02, 0.05), 0.36, 0.64, "fabric");
                    // Without a given count, seats are about 62 cm wide: W = 2.2 with 0.2 m arms
                    // gives Round(2.9) = 3.
                    int seats = f.Seats > 0 ? f.Seats : System.Math.Max(1, (int)System.Math.Round((W - 2 * arm) / 0.62));
                    double sx = arm;
                    // In the L shape the cushions run from the left arm to the full width.
                    double sw = ((ell ? W : W - arm) - sx) / seats;
                    for (int k = 0; k < seats; k++)
                    {
                        A(RRect(sx + k * sw + 0.008, y0 + 0.03, sx + (k + 1) * sw - 0.008, D - back, 0.05), 0.36, seat, "cushion");
                        A(RRect(sx + k * sw + 0.015, D - back - 0.14, sx + (k + 1) * sw - 0.015, D - back + 0.02, 0.05), seat, H - 0.05, "cushion");
                    }
                    if (!ell) break;
                    // The chaise fills the front-left corner, up to 0.95 m or 40% of the width.
                    double cw = System.Math.Min(0.95, W * 0.4);
                    Leg(0.06, 0.06, 0.025, 0, 0.1);
                    Leg(cw - 0.06, 0.06, 0.025, 0, 0.1);
                    A(RRect(0, 0, cw, y0 + 0.02, 0.04), 0.1, 0.36, "fabric");
                    A(RRect(arm + 0.01, 0.03, cw - 0.01, y0 + 0.03, 0.05), 0.36, seat, "cushion");
                    A(RRect(0, 0, arm, y0 + 0.02, 0.05), 0.36, 0.64, "fabric");
                    A(RRect(W - arm, y0, W, D - back + 0.02, 0.05), 0.36, 0.64, "fabric");
                    break;
                }
                case "bar_stool":
                {
                    // The seat radius is half the smaller side. A ring at 0.28–0.30 m forms the
                    // footrest.
                    double cr = System.Math.Min(W, D) / 2;
                    A(Ellipse(W / 2, D / 2, cr * 0.8, cr * 0.8, 20), 0, 0.02, "metal");
                    A(Ellipse(W / 2, D / 2, 0.03, 0.03, 12), 0.02, H - 0.06, "metal");
                    A(Ellipse(W / 2, D / 2, cr, cr, 20), H - 0.06, H, "cushion");
                    A(Ellipse(W / 2, D / 2, cr * 0.75, cr * 0.75, 20), 0.28, 0.3, "metal");
                    break;
                }
                case "office_chair":
                {
                    // Five feet at 72-degree steps on an ellipse at 38% of the size.
                    for (int k = 0; k < 5; k++)
                    {
                        double a = 2 * System.Math.PI * k / 5;
                        double fx = W / 2 + System.Math.Cos(a) * W * 0.38;
                        double fy = D / 2 + System.Math.Sin(a) * D * 0.38;
                        A(Ellipse(fx, fy, 0.03, 0.03, 10), 0, 0.06, "dark");
                        // Each spoke is the axis-aligned rectangle from its foot to the centre, so
                        // diagonal spokes are drawn as boxes.
                        A(Rect(System.Math.Min(fx, W / 2) - 0.015, System.Math.Min(fy, D / 2) - 0.015,
                               System.Math.Max(fx, W / 2) + 0.015, System.Math.Max(fy, D / 2) + 0.015), 0.06, 0.09, "dark");
                    }
                    A(Ellipse(W / 2, D / 2, 0.03, 0.03, 12), 0.09, 0.42, "metal");
                    A(RRect(0.03, 0.03, W - 0.03, D - 0.08, 0.06), 0.42, 0.5, "fabric");
                    // The backrest rises 15 cm above the type height, to 1.05 m.
                    A(RRect(0.06, D - 0.1, W - 0.06, D - 0.03, 0.03), 0.55, H + 0.15, "fabric");
                    break;
                }
                case "chair":
                {
                    // Four 3.5 cm legs up to the seat at 0.42 m.
                    double leg = 0.035;
                    foreach (double[] l in new[] { new[] { 0.03, 0.03 }, new[] { W - 0.03 - leg, 0.03 },
                                                   new[] { 0.03, D - 0.03 - leg }, new[] { W - 0.03 - leg, D - 0.03 - leg } })
                        Box(l[0], l[1], 0, l[0] + leg, l[1] + leg, 0.42, "wood");
                    // A cushion seat, with a thin wooden back at y = D up to 0.9 m.
                    A(RRect(0, 0, W, D, 0.04), 0.42, 0.47, "cushion");
                    A(RRect(0.02, D - 0.05, W - 0.02, D, 0.02), 0.47, H, "wood");
                    break;
                }
                // A foot plate, a post, and a 5 cm panel across the full width from 0.55 m up to
                // 1.25 m.
                case "tv":
                    Box(W * 0.35, D * 0.2, 0, W * 0.65, D * 0.8, 0.02, "dark");
                    Box(W / 2 - 0.03, D * 0.45, 0.02, W / 2 + 0.03, D * 0.55, 0.6, "dark");
                    Box(0, D / 2 - 0.025, 0.55, W, D / 2 + 0.025, H, "dark");
                    break;
                // A 12 mm slab, elliptical when round.
                case "rug":
                    A(round ? Ellipse(W / 2, D / 2, W / 2, D / 2, 36) : Rect(0, 0, W, D), 0, 0.012, "fabric");
                    break;
                case "car":
                {
                    // The body has a 0.25 m corner radius from 0.18 to 0.85 m, with a glass cabin
                    // inset from the body.
                    A(RRect(0, 0, W, D, 0.25), 0.18, 0.85, "metal");
                    A(RRect(W * 0.1, D * 0.28, W * 0.9, D * 0.72, 0.2), 0.85, H, "glass");
                    // Wheels sit at 18% and 82% of the depth and stick out 2 cm past each side.
                    foreach (double fy in new[] { 0.18, 0.82 })
                    {
                        Box(-0.02, D * fy - 0.33, 0, 0.18, D * fy + 0.03, 0.62, "dark");
                        Box(W - 0.18, D * fy - 0.33, 0, W + 0.02, D * fy + 0.03, 0.62, "dark");
                    }
                    break;
                }
                // A narrow ceramic foot under a wider bowl.
                case "bidet":
                    A(Ellipse(W / 2, D / 2, W * 0.24, D * 0.38, 24), 0, 0.3, "ceramic");
                    A(Ellipse(W / 2, D / 2, W * 0.45, D * 0.5, 28), 0.3, H, "ceramic");
                    break;
                // The cabinet fills the back 60%. The key bed sits in front at 0.70–0.78 m.
                case "piano":
                    Box(0, D * 0.4, 0, W, D, H, "dark");
                    Box(0, 0, 0.7, W, D * 0.4, 0.76, "dark");
                    Box(0.05, 0.05, 0.76, W - 0.05, D * 0.4, 0.78, "white");
                    break;
                // A pot at 55% of the radius, then two foliage tiers.
                case "plant":
                {
                    double cr = System.Math.Min(W, D) / 2;
                    A(Ellipse(W / 2, D / 2, cr * 0.55, cr * 0.55, 18), 0, 0.4, "dark");
                    A(Ellipse(W / 2, D / 2, cr, cr, 18), 0.4, H * 0.75, "plant");
                    A(Ellipse(W / 2, D / 2, cr * 0.65, cr * 0.65, 14), H * 0.75, H, "plant");
                    break;
                }
                // A tray, with glass on the y = 0 side and the x = 0 side and a shower head near
                // the back.
                case "shower":
                    Box(0, 0, 0, W, D, 0.05, "ceramic");
                    Box(0, 0, 0.05, W, 0.01, H, "glass");
                    Box(0, 0, 0.05, 0.01, D, H, "glass");
                    A(Ellipse(W / 2, D - 0.1, 0.1, 0.1, 18), H - 0.12, H - 0.1, "metal");
                    break;
                // A metal body with two white doors, split at 62% of the height, and a handle on
                // each.
                case "fridge":
                    Box(0, 0.02, 0, W, D, H, "metal");
                    Box(0.005, 0, 0.02, W - 0.005, 0.02, H * 0.62, "white");
                    Box(0.005, 0, H * 0.63, W - 0.005, 0.02, H - 0.01, "white");
                    Box(W - 0.08, -0.03, H * 0.45, W - 0.06, 0, H * 0.6, "metal");
                    Box(W - 0.08, -0.03, H * 0.66, W - 0.06, 0, H * 0.8, "metal");
                    break;
                case "toilet":
                {
                    // The tank takes up to 22 cm or 30% of the depth at the back. The bowl fills
                    // the space in front of it.
                    double tank = System.Math.Min(0.22, D * 0.3);
                    A(Ellipse(W / 2, (D - tank) * 0.55, W * 0.22, (D - tank) * 0.4, 24), 0, 0.36, "ceramic");
                    A(Ellipse(W / 2, (D - tank) * 0.55, W * 0.42, (D - tank) * 0.55, 28), 0.36, 0.42, "ceramic");
                    A(RRect(W * 0.08, D - tank, W * 0.92, D, 0.04), 0, H, "ceramic");
                    break;
                }
                // A hearth slab, a back mass over the rear half, and a dark opening in front of
                // it.
                case "fireplace":
                    Box(0, 0, 0, W, D, 0.15, "stone");
                    Box(0, D * 0.5, 0.15, W, D, H, "stone");
                    Box(W * 0.2, D * 0.45, 0.15, W * 0.8, D * 0.5, H * 0.6, "dark");
                    break;
                case "washbasin":
                {
                    // Basins wider than 0.7 m stand on a wooden vanity cabinet; narrower ones
                    // stand on a ceramic pedestal.
                    bool vanity = W > 0.7;
                    if (vanity)
                    {
                        Box(0, 0.02, 0.15, W, D, 0.8, "wood");
                        Box(0.005, 0, 0.16, W - 0.005, 0.02, 0.79, "wood");
                    }
                    else A(Ellipse(W / 2, D * 0.65, 0.07, 0.07, 14), 0, 0.8, "ceramic");
                    A(RRect(0, 0, W, D, 0.04), 0.8, H, vanity ? "stone" : "ceramic");
                    double bw = System.Math.Min(0.5, W * 0.7);
                    A(Ellipse(W / 2, D * 0.45, bw / 2, D * 0.3, 24), H, H + 0.01, "white");
                    A(Ellipse(W / 2, D - 0.06, 0.02, 0.02, 10), H, H + 0.22, "metal");
                    Box(0, D - 0.01, H + 0.2, W, D, H + 0.95, "glass");                       // mirror
                    break;
                }
                // Unlisted types become one rounded block at their standard height.
                default:
                    A(RRect(0, 0, W, D, 0.02), 0, H, "wood");
                    break;
            }
            return p;
        }
    }
}
