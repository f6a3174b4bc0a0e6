using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Seat layout on stepped tiers; the faces and their loops are edited in place by Clean.
    /// </summary>
    public static class TierSeating
    {
        /// <summary>
        /// This one value also sets the setback floor in RowCentres and the corner clamp in Offset,
        /// so changing it moves seats too.
        /// </summary>
        public const double MinStepArea = 0.35;

        /// <summary>
        /// Null or loopless faces are skipped. Each kept face has its loops reordered and maybe
        /// reversed in place, and its Area set.
        /// </summary>
        public static List<TierFace> Clean(List<TierFace> faces)
        {
            List<TierFace> output = new List<TierFace>();
            foreach (TierFace f in faces)
            {
                if (f == null || f.Loops.Count == 0)
                    continue;
                // Outer ring first and biggest (Revit can return the holes first).
                f.Loops.Sort(delegate(List<Pt2> a, List<Pt2> b) { return Math.Abs(MorphologyModel.Area(b)).CompareTo(Math.Abs(MorphologyModel.Area(a))); });
                // Seats are placed by offsetting edges this way (left-hand normal),
                // on every loop; the outer one has to run counter-clockwise.
                for (int k = 0; k < f.Loops.Count; k++)
                    if ((MorphologyModel.Area(f.Loops[k]) > 0d) != (k == 0))
                        f.Loops[k].Reverse();
                // Net tread area is the outer ring less its holes, e.g. 10 m² less a 2 m² hole
                // gives 8 m².
                f.Area = Math.Abs(MorphologyModel.Area(f.Loops[0]));
                for (int k = 1; k < f.Loops.Count; k++)
                    f.Area -= Math.Abs(MorphologyModel.Area(f.Loops[k]));
                if (f.Area < MinStepArea)
                    continue;     // too small to be a step
                output.Add(f);
            }
            // Rising Z, so index 0 is the lowest step. List.Sort is not stable, so steps of equal
            // Z keep no set order.
            output.Sort(delegate(TierFace a, TierFace b) { return a.Z.CompareTo(b.Z); });
            return output;
        }

        /// <summary>
        /// Heights above the first tier, assuming Clean's order: Z 12.0, 12.4, 12.8 gives 0, 0.4,
        /// 0.8. An empty list gives an empty list.
        /// </summary>
        public static List<double> Levels(List<TierFace> tiers)
        {
            List<double> levels = new List<double>();
            if (tiers.Count == 0) return levels;
            double bottom = tiers[0].Z;
            foreach (TierFace f in tiers)
                levels.Add(f.Z - bottom);
            return levels;
        }

        class Edge
        {
            public Pt2 A, B;
            public double Nx, Ny, Len;
            public int Kind;          // 2 = the free outside, 1 = a lower step, -1 = a higher step, 0 = the other side is at the same level
            public bool Front;
        }

        // Inside a face by the winding numbers of ALL its loops (outer + holes).
        static bool InsideFace(TierFace f, double x, double y)
        {
            // Even-odd toggle: a point in a hole lies in the outer ring and the hole, so it flips
            // twice and counts as outside.
            bool inside = false;
            foreach (List<Pt2> loop in f.Loops)
                if (MorphArrows.PointIn(loop, x, y))
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// Classifies the surface at a probe point. Any other tier more than 20 mm higher decides
        /// at once; within ±20 mm counts as level.
        /// </summary>
        static int Neighbour(List<TierFace> tiers, int self, double x, double y)
        {
            double z = tiers[self].Z;
            bool up = false, down = false;
            for (int t = 0; t < tiers.Count; t++)
            {
                if (t == self || !InsideFace(tiers[t], x, y)) continue;
                double d = tiers[t].Z - z;
                if (d > 0.02) return -1;                // a higher step behind this edge
                if (d < -0.02) down = true; else up = true;
            }
            return down ? 1 : (up ? 0 : 2);
        }

        /// <summary>
        /// A point under a tier more than 20 mm higher does not belong to this step.
        /// </summary>
        static bool Covered(List<TierFace> tiers, int self, double x, double y)
        {
            for (int t = 0; t < tiers.Count; t++)
                if (t != self && tiers[t].Z > tiers[self].Z + 0.02 && InsideFace(tiers[t], x, y))
                    return true;
            return false;
        }

        // The seats of every tier: the front edges of each step are split into runs,
        // each run is offset inward to the row depths that fit the step's tread, and
        // seats are spaced along the offset line, facing along the edge normal.
        public static List<TierSeat> Seats(List<TierFace> tiers, ArrayParameters p, Footprint fp, out string note)
        {
            // The tread depths are computed and dropped here.
            double[] t;
            return Seats(tiers, p, fp, out note, out t);
        }

        // The centre-to-centre pitch along the row (the auto 'clear gap' rule) - one
        // definition for the seats and the build list.
        public static double Pitch(ArrayParameters p, Footprint fp)
        {
            double fl = ArrayModel.FrontLocal(p, fp);
            // With ClearGap, seat width plus SpacingX (negative spacing counts as 0), else
            // SpacingX alone; never below 0.2 m. Width 0.5 and spacing 0.1 give 0.6.
            return Math.Max(0.2, p.ClearGap ? fp.Across(fl) + Math.Max(0, p.SpacingX) : p.SpacingX);
        }

        public static List<TierSeat> Seats(List<TierFace> tiers, ArrayParameters p, Footprint fp, out string note, out double[] treads)
        {
            note = "";
            List<TierSeat> seats = new List<TierSeat>();
            // Sized before the null check so the out array is always assigned, empty for no tiers.
            treads = new double[tiers == null ? 0 : tiers.Count];
            if (tiers == null || tiers.Count == 0) { note = "Pick the tiers in the model."; return seats; }
            fp = fp ?? Footprint.Box(0.5, 0.5, 0.9);
            double fl = ArrayModel.FrontLocal(p, fp);
            double da, fr, seatD;
            fp.Along(fl, out da, out fr);
            seatD = Math.Max(0.05, da + fr);                     // back base plus seat depth
            double seatW = Math.Max(0.05, fp.Across(fl));
            double pitch = Pitch(p, fp);
            // Back gap is held to 0..0.3 m and rows per step to 1..6.
            double backGap = Math.Max(0, Math.Min(0.3, p.TierBackGap));
            int perStep = Math.Max(1, Math.Min(6, p.RowsPerStep));

            // ---------------- the tread rings ----------------
            bool short_ = false;                                 // fewer rows fit on a step than asked for
            double overhangMax = 0;                              // the deepest a seat hangs over its own step's nosing
            List<List<Edge>> rings = new List<List<Edge>>();
            double cx = 0, cy = 0, wsum = 0;
            List<Edge> entryEdges = new List<Edge>();
            for (int t = 0; t < tiers.Count; t++)
            {
                List<Edge> ring = new List<Edge>();
                foreach (List<Pt2> loop in tiers[t].Loops)
                {
                    for (int i = 0; i < loop.Count; i++)
                    {
                        Pt2 a = loop[i], b = loop[(i + 1) % loop.Count];
                        double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
                        if (len < 1e-6) continue;
                        Edge e = new Edge();
                        // On a CCW outer ring or a CW hole this normal points away from the face,
                        // so the probe below lands on the neighbouring surface.
                        e.A = a; e.B = b; e.Len = len; e.Nx = dy / len; e.Ny = -dx / len;      // left-hand normal; loops are CCW
                        double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
                        // The probe sits 0.25 m beyond the edge midpoint.
                        e.Kind = Neighbour(tiers, t, mx + e.Nx * 0.25, my + e.Ny * 0.25);
                        // Flip swaps lower and higher only; level and free edges keep their kind.
                        if (p.TierFlip && (e.Kind == 1 || e.Kind == -1)) e.Kind = -e.Kind;
                        if (e.Kind == 1) entryEdges.Add(e);
                        ring.Add(e);
                        cx += mx * len; cy += my * len; wsum += len;
                    }
                    // Null separators mark loop ends; Runs and LongestEdge depend on them.
                    ring.Add(null);                      // boundary between loops
                }
                rings.Add(ring);
            }

            // The way up: the length-weighted average normal of the edges that look
            // down onto a lower step. When most of those edges face the point closest
            // to all their lines (a bowl), each edge faces that point instead. Without
            // such edges the direction runs from the top tier's centre to the bottom
            // one's, or along a lone tread's longest edge.
            bool single = false;
            double ux = 0, uy = -1, px = 0, py = 0;
            if (entryEdges.Count > 0)
            {
                // Sums w·(I − n·nᵀ) and its product with the midpoints. Solving gives the point
                // with the least length-weighted squared distance to all edge lines.
                double sxx = 0, sxy = 0, syy = 0, sx = 0, sy = 0, swx = 0, swy = 0, sw = 0;
                foreach (Edge e in entryEdges)
                {
                    double w = e.Len, mx = (e.A.X + e.B.X) / 2, my = (e.A.Y + e.B.Y) / 2;
                    double a00 = 1 - e.Nx * e.Nx, a01 = -e.Nx * e.Ny, a11 = 1 - e.Ny * e.Ny;
                    sxx += w * a00; sxy += w * a01; syy += w * a11;
                    sx += w * (a00 * mx + a01 * my); sy += w * (a01 * mx + a11 * my);
                    swx += w * e.Nx; swy += w * e.Ny; sw += w;
                }
                // Eigenvalues of that symmetric 2×2 matrix. Near-parallel edges make the smaller
                // one near 0 and the solve ill-conditioned, hence the 0.06 ratio test.
                double tr = sxx + syy, disc = Math.Sqrt(Math.Max(0, tr * tr / 4 - (sxx * syy - sxy * sxy)));
                double lmin = tr / 2 - disc, lmax = tr / 2 + disc;
                double sn = Math.Sqrt(swx * swx + swy * swy);
                if (sn > 1e-9) { ux = swx / sn; uy = swy / sn; }
                if (lmax > 1e-9 && lmin / lmax > 0.06)
                {
                    // Cramer's rule on the 2×2 system.
                    px = (syy * sx - sxy * sy) / (sxx * syy - sxy * sxy);
                    py = (sxx * sy - sxy * sx) / (sxx * syy - sxy * sxy);
                    double outside = 0, total = 0;
                    foreach (Edge e in entryEdges)
                    {
                        total += e.Len;
                        double rx = px - (e.A.X + e.B.X) / 2, ry = py - (e.A.Y + e.B.Y) / 2;
                        // The point lies on the side the edge normal points to.
                        if (rx * e.Nx + ry * e.Ny > 0) outside += e.Len;
                    }
                    // Bowl mode needs more than 60% of the edge length to point toward that point.
                    single = outside > total * 0.6;
                }
            }
            else
            {
                if (tiers.Count > 1)
                {
                    // This points from the last tier's centre toward the first's; centres under
                    // 0.1 m apart fall back to the longest edge.
                    Pt2 hi = Centre(tiers[0]), lo = Centre(tiers[tiers.Count - 1]);
                    double tx = hi.X - lo.X, ty = hi.Y - lo.Y, tl = Math.Sqrt(tx * tx + ty * ty);
                    if (tl > 0.1) { ux = tx / tl; uy = ty / tl; }
                    else LongestEdge(rings[0], out ux, out uy);
                    if (p.TierFlip) { ux = -ux; uy = -uy; }
                }
                else
                {
                    LongestEdge(rings[0], out ux, out uy);
                    if (p.TierFlip) { ux = -ux; uy = -uy; }
                }
            }
            foreach (List<Edge> ring in rings)
                foreach (Edge e in ring)
                {
                    if (e == null) continue;
                    double mx = (e.A.X + e.B.X) / 2, my = (e.A.Y + e.B.Y) / 2;
                    double ex = ux, ey = uy;
                    if (single)
                    {
                        ex = px - mx; ey = py - my;
                        double el = Math.Sqrt(ex * ex + ey * ey);
                        // An edge whose midpoint sits on the point keeps a near-zero direction, so
                        // its facing is about 0 and it is not a front.
                        if (el > 1e-6) { ex /= el; ey /= el; }
                        if (p.TierFlip) { ex = -ex; ey = -ey; }
                    }
                    double facing = e.Nx * ex + e.Ny * ey;
                    // A lower-step edge is a front within about 75.5° of the way up (cos 0.25); a
                    // free edge needs about 56.6° (cos 0.55). Level and higher edges never are.
                    e.Front = e.Kind == 1 ? facing > 0.25 : (e.Kind == 2 && facing > 0.55);
                }

            // ---------------- the stand along every good ring ----------------
            int stepsUsed = 0;
            // Seat X/Y is its centre less the rotated footprint centre, so the footprint centre
            // lands on the row line.
            double rx0 = fp.CX, ry0 = fp.CY;
            for (int t = 0; t < tiers.Count; t++)
            {
                // This tier's seats start here; the duplicate pass checks only these.
                int mark = seats.Count;
                foreach (List<Edge> run in Runs(rings[t]))
                {
                    // A run whose tread is too shallow for a seat carries none.
                    List<double[]> onEdge = Offset(run, 0);
                    double T = TreadDepth(tiers, t, onEdge);
                    // Minimum tread is min(0.25, 0.4·seat depth): a 0.5 m seat needs 0.2 m.
                    if (T < Math.Min(0.25, seatD * 0.4)) continue;

                    treads[t] = Math.Max(treads[t], T);
                    bool hangs;
                    List<double[]> rows = RowCentres(T, perStep, seatD, backGap, out hangs);
                    if (rows.Count < perStep) short_ = true;
                    // Seat 0.6, back gap 0.1 and tread 0.5 give a 0.2 m overhang.
                    if (hangs) overhangMax = Math.Max(overhangMax, seatD + backGap - T);

                    for (int k = 0; k < rows.Count; k++)
                    {
                        double deepest0 = rows[k][2];
                        // Row numbers advance by perStep per tier even when fewer rows fit: tier
                        // 3, row 1, perStep 2 is row 7.
                        int stepIndex = t * perStep + k;                      // Seat.Step
                        double stagger = p.StaggerRows && (stepIndex & 1) == 1 ? pitch / 2 : 0;

                        // The row line is the run offset inward to the row centre depth.
                        List<double[]> edge = Offset(run, deepest0);
                        double[] cum = new double[edge.Count];
                        double L = 0;
                        for (int i = 1; i < edge.Count; i++)
                        {
                            L += Math.Sqrt(Sq(edge[i][0] - edge[i - 1][0]) + Sq(edge[i][1] - edge[i - 1][1]));
                            cum[i] = L;
                        }
                        // The run keeps clear at each end.
                        double margin = Math.Max(0, p.TierEndMargin);
                        double usable = L - 2 * margin;
                        List<double> pos0 = ArrayModel.SeatsAlong(usable, pitch, p.Aisles, p.AisleWidth, stagger, true);
                        foreach (double s0 in pos0)
                        {
                            double s = s0 + margin;
                            int i2 = 1; while (i2 < edge.Count - 1 && cum[i2] < s) i2++;
                            double segLen = cum[i2] - cum[i2 - 1];
                            double u = segLen > 1e-9 ? (s - cum[i2 - 1]) / segLen : 0;
                            double sx = edge[i2 - 1][0] + (edge[i2][0] - edge[i2 - 1][0]) * u;
                            double sy = edge[i2 - 1][1] + (edge[i2][1] - edge[i2 - 1][1]) * u;
                            // Each offset point carries the normal of the segment ending at it,
                            // which is the segment holding s.
                            double tx = edge[i2][2], ty = edge[i2][3];               // the edge's unit normal
                            // Footprint probes reach 0.45 seat depth each way, 0.27 m for a 0.6 m
                            // seat.
                            double bd = seatD / 2 * 0.9;
                            if (!OnStep(tiers, t, sx, sy)) continue;
                            // Front and back of the seat must stand on the step, unless
                            // it already hangs over the nosing.
                            if (!hangs && !(OnStep(tiers, t, sx + tx * bd, sy + ty * bd) && OnStep(tiers, t, sx - tx * bd, sy - ty * bd)))
                                continue;
                            // Face is the edge normal's angle; Rot takes off the footprint's own
                            // front angle.
                            double fac = Math.Atan2(ty, tx), rot = fac - fl;
                            double cos = Math.Cos(rot), sn;
                            sn = Math.Sin(rot);
                            seats.Add(new TierSeat {
                                CX = sx, CY = sy,
                                X = sx - (rx0 * cos - ry0 * sn), Y = sy - (rx0 * sn + ry0 * cos),
                                Z = tiers[t].Z, Face = fac, Rot = rot, Tier = t, Row = stepIndex });
                        }
                    }
                }

                // Runs of one step can place the same seat twice: drop the later of
                // two seats in one row that stand closer than the pitch.
                {
                    // Pitch 0.6 and width 0.5 give 0.45 m. The earlier seat is kept.
                    double limit = Math.Min(pitch, seatW) * 0.9;
                    for (int i = seats.Count - 1; i >= mark; i--)
                        for (int j = mark; j < i; j++)
                            if (seats[j].Row == seats[i].Row && Sq(seats[j].CX - seats[i].CX) + Sq(seats[j].CY - seats[i].CY) < Sq(limit))
                                { seats.RemoveAt(i); break; }
                    // Counts tiers that keep at least one seat.
                    if (seats.Count > mark) stepsUsed++;
                }
            }
            // Tiers are handled lowest first, so the cap drops seats on the upper tiers.
            if (seats.Count > 2000)
                seats.RemoveRange(2000, seats.Count - 2000);
            int rowCount = 0;
            foreach (TierSeat s in seats) rowCount = Math.Max(rowCount, s.Row + 1);
            double[] over = ArrayModel.RowOverrides(p, rowCount);
            double baseZ = tiers.Count > 0 ? tiers[0].Z : 0;
            foreach (TierSeat s in seats)
            {
                // Overrides are heights above the lowest tier; NaN keeps the tier's own Z. OffsetZ
                // applies to every seat.
                if (s.Row >= 0 && s.Row < over.Length && !double.IsNaN(over[s.Row]))
                    s.Z = baseZ + over[s.Row];
                s.Z += p.OffsetZ;
            }

            note = tiers.Count + (tiers.Count == 1 ? " step" : " steps") + " found, seats on " + stepsUsed;
            double deepTread = 0;
            foreach (double t in treads) deepTread = Math.Max(deepTread, t);
            // Uses the deepest tread, not capped by perStep: 1.2 m over 0.55 m per row gives 2.
            int perThird = Math.Max(1, (int)Math.Floor((deepTread + 1e-6) / (seatD + backGap)));
            if (short_) note += "  ·  the steps are " + deepTread.ToString("0.00") + " m deep: " + perThird + " row" + (perThird == 1 ? "" : "s") + " of this seat fit on each step";
            if (overhangMax > 0.005) note += "  ·  ⚠ the seat (" + seatD.ToString("0.00") + " m deep) is deeper than the steps (" + deepTread.ToString("0.00") + " m): it stands against the riser and its front passes the step edge by " + overhangMax.ToString("0.00") + " m";
            // With no seats this replaces the whole note.
            if (seats.Count == 0) note = tiers.Count + " steps found but no seat fits: the runs are shorter than one seat (" + pitch.ToString("0.00") + " m) - lower the free space at the run ends or the aisles.";
            return seats;
        }

        // Rows within one tread of depth T: as many as fit (at most perStep), each in
        // an equal share of the tread, its centre set back from the share's far end
        // by the back gap and half a seat. A tread shallower than one seat gets one
        // row that hangs over the step edge.
        public static List<double[]> RowCentres(double T, int perStep, double seatD, double backGap, out bool hangs)
        {
            List<double[]> rows = new List<double[]>();
            // Rows fit = floor(T / (seat + gap)), held to 1..perStep. The 1e-6 lets an exact
            // multiple count. T 1.0, seat 0.45 and gap 0.05 give 2 rows.
            int plan = Math.Max(1, Math.Min(Math.Max(1, perStep), (int)Math.Floor((T + 1e-6) / (seatD + backGap))));
            hangs = T < seatD + backGap - 1e-6;
            double third = T / plan;
            for (int k = 0; k < plan; k++)
            {
                // In that case each share is 0.5, so the centres sit 0.225 and 0.725 m in from the
                // front edge.
                double desired = (k + 1) * third - backGap - seatD / 2;
                // A hanging row is held at least 0.35·T in: T 0.4, seat 0.6 and gap 0.05 give
                // max(0.14, 0.05) = 0.14.
                if (hangs) desired = Math.Max(T * MinStepArea, T - backGap - seatD / 2);
                // Share start, share end and row centre depth, each measured in from the front
                // edge.
                rows.Add(new double[] { k * third, (k + 1) * third, desired });
            }
            return rows;
        }

        static bool OnStep(List<TierFace> tiers, int t, double x, double y)
        {
            return InsideFace(tiers[t], x, y) && !Covered(tiers, t, x, y);
        }

        // Depth of one run: at a quarter, half and three quarters of its length,
        // walk inward from the line in 20 mm steps while still on the step, then
        // refine; the median of the samples is the tread depth.
        static double TreadDepth(List<TierFace> tiers, int t, List<double[]> edge)
        {
            double total = 0;
            double[] cum = new double[edge.Count];
            for (int i = 1; i < edge.Count; i++)
            {
                total += Math.Sqrt(Sq(edge[i][0] - edge[i - 1][0]) + Sq(edge[i][1] - edge[i - 1][1]));
                cum[i] = total;
            }
            List<double> found = new List<double>();
            foreach (double frac in new double[] { 0.25, 0.5, 0.75 })
            {
                double s = total * frac;
                int i = 1; while (i < edge.Count - 1 && cum[i] < s) i++;
                double segu = cum[i] - cum[i - 1];
                double u = segu > 1e-9 ? (s - cum[i - 1]) / segu : 0;
                double sx = edge[i - 1][0] + (edge[i][0] - edge[i - 1][0]) * u;
                double sy = edge[i - 1][1] + (edge[i][1] - edge[i - 1][1]) * u;
                double nx = edge[i][2], ny = edge[i][3];                    // outward normal; inward is minus it
                double outD = 0.02;
                // A sample not on the step 20 mm in is dropped.
                if (!OnStep(tiers, t, sx - nx * outD, sy - ny * outD))
                    continue;
                while (outD < 12 && OnStep(tiers, t, sx - nx * (outD + 0.02), sy - ny * (outD + 0.02))) outD += 0.02;
                double lo = outD, hi = outD + 0.02;
                // Three halvings narrow the 20 mm bracket to 2.5 mm.
                for (int k = 0; k < 3; k++)
                {
                    double m = (lo + hi) / 2;
                    if (OnStep(tiers, t, sx - nx * m, sy - ny * m)) lo = m; else hi = m;
                }
                found.Add(lo);      // the deepest point still on the step at this sample
            }
            if (found.Count == 0) return 0;
            found.Sort();
            // Median of up to three; with two samples this takes the larger, and with none the
            // depth is 0.
            return found[found.Count / 2];
        }

        static double Sq(double v) { return v * v; }

        static Pt2 Centre(TierFace f)
        {
            double x = 0, y = 0;
            int n = 0;
            // Vertex average of the outer ring, not its area centroid.
            foreach (Pt2 p in f.Loops[0]) { x += p.X; y += p.Y; n++; }
            return n > 0 ? new Pt2(x / n, y / n) : new Pt2(0, 0);
        }

        static void LongestEdge(List<Edge> ring, out double nx, out double ny)
        {
            nx = 0; ny = -1;
            double best = 0;
            foreach (Edge e in ring)
            {
                // Only the first loop is searched; an empty one leaves (0, -1).
                if (e == null) break;
                if (e.Len > best) { best = e.Len; nx = e.Nx; ny = e.Ny; }
            }
        }

        // The ring split at the loop boundaries and at every edge that isn't a
        // front edge; each loop is circular, so a run crossing its start stays whole.
        static List<List<Edge>> Runs(List<Edge> ring)
        {
            List<List<Edge>> runs = new List<List<Edge>>();
            int start = 0;
            // Running one past the end also closes a last loop with no trailing null.
            for (int i = 0; i <= ring.Count; i++)
            {
                if (i < ring.Count && ring[i] != null) continue;
                List<Edge> loop = ring.GetRange(start, i - start);
                start = i + 1;
                if (loop.Count == 0) continue;
                // circular: a run running into the end wraps into the start one
                int n = loop.Count, first = -1;
                // Starting after a non-front edge keeps a run that wraps past the loop start in
                // one piece.
                for (int k = 0; k < n; k++) if (!loop[k].Front) { first = k; break; }
                // An all-front loop becomes one open run; Offset treats its first and last points
                // as ends.
                if (first < 0) { runs.Add(new List<Edge>(loop)); continue; }
                List<Edge> cur = null;
                for (int k = 1; k <= n; k++)
                {
                    Edge e = loop[(first + k) % n];
                    if (e.Front) { if (cur == null) cur = new List<Edge>(); cur.Add(e); }
                    else if (cur != null) { runs.Add(cur); cur = null; }
                }
                if (cur != null) runs.Add(cur);
            }
            return runs;
        }

        // The inward offset of one run by d: an inner vertex moves along the
        // bisector of its two edge normals, scaled by 1/cos of the half angle
        // (clamped on a sharp corner); the end points move along their own edge's
        // normal. Each point after the first carries the normal of the edge before it.
        static List<double[]> Offset(List<Edge> run, double d)
        {
            List<double[]> edge = new List<double[]>();
            for (int i = 0; i <= run.Count; i++)
            {
                Edge p = i > 0 ? run[i - 1] : null, n = i < run.Count ? run[i] : null;
                // A run's edges are taken as joined, so each vertex is the next edge's start, or
                // the last edge's end.
                Pt2 v = n != null ? n.A : p.B;
                if (p != null && n != null)
                {
                    double nx = p.Nx + n.Nx, ny = p.Ny + n.Ny;
                    double nl = Math.Sqrt(nx * nx + ny * ny);
                    // Opposite normals cancel at a hairpin; the next edge's normal is used
                    // instead.
                    if (nl < 1e-6) { nx = n.Nx; ny = n.Ny; nl = 1; }
                    nx /= nl; ny /= nl;
                    double cosHalf = nx * n.Nx + ny * n.Ny;                  // the bisector against this edge
                    // A 90° corner gives cosHalf 0.707 and scale 1.41. The clamp caps scale at
                    // 2.86, about a 139° turn.
                    double scale = 1 / Math.Max(MinStepArea, cosHalf);
                    edge.Add(new double[] { v.X - nx * d * scale, v.Y - ny * d * scale, (n ?? p).Nx, (n ?? p).Ny });
                }
                else
                {
                    // an end point of the run: its own edge's normal.
                    Edge z = n ?? p;
                    edge.Add(new double[] { v.X - z.Nx * d, v.Y - z.Ny * d, z.Nx, z.Ny });
                }
            }
            // Point i gets the normal of run[i-1]; point 0 keeps run[0]'s, which replaces the
            // bisector-point normals set above.
            for (int i = 1; i < edge.Count; i++) { edge[i][2] = run[i - 1].Nx; edge[i][3] = run[i - 1].Ny; }
            return edge;
        }
    }
}
