/*
 * Builds organic roof models from OrganicParameters and prepares them for display. Build passes
 * the Kind to one generator through BuildOnce and counts the triangles. While the count is over
 * TriangleBudget, it rebuilds at a coarser value of the static Res, which the generators read, and
 * it resets Res to 1 before and after. It then seats ground columns against roof surfaces or beam
 * soffits. BuildShared keeps one built result, keyed by the serialized parameters with the base
 * point zeroed. The default cellular canopy places columns and adds trunk and branch tubes. It
 * then scatters cell centres into a bin grid, clips Voronoi cells and turns each cell into a plate
 * or a ring with optional glass.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>Hand-built organic generators.</summary>
    public static partial class OrganicModel
    {
        /// <summary>Total triangles a built model tessellates to.</summary>
        public static int Triangles(OrganicResult r)
        {
            // Only faces in the Main, Second and Structure mesh lists are counted. Prisms, tubes,
            // beams and tiles add nothing, so the budget loop in Build sees only these meshes.
            int n = 0;
            foreach (Mesh3 m in r.Main) n += m.F.Count;
            foreach (Mesh3 m in r.Second) n += m.F.Count;
            foreach (Mesh3 m in r.Structure) n += m.F.Count;
            return n;
        }

        /// <summary>Shared viewport model, cached by its parameters with the base point ignored, so
        /// repeated requests for the same shape reuse one build.</summary>
        public static OrganicResult BuildShared(OrganicParameters p)
        {
            // The base point is zeroed on the deserialized object before it is serialized again.
            // Two requests that differ only in BaseX, BaseY or BaseZ therefore produce the same
            // key.
            string key;
            try
            {
                OrganicParameters keyed = SettingsStore.Deserialize<OrganicParameters>(SettingsStore.Serialize(p));
                keyed.BaseX = keyed.BaseY = keyed.BaseZ = 0.0;
                key = SettingsStore.Serialize(keyed);
            }
            catch
            {
                // If serializing or deserializing throws, caching is skipped and the model is
                // built without being stored.
                return Build(p);
            }
            // The lock covers only the key comparison, and the build runs outside it. Two callers
            // with the same new key can both build, and the later store replaces the earlier one.
            lock (sharedGate)
            {
                // Only one entry is held, so any request with a different key replaces the cached
                // model once it is built.
                if (shared != null && key == sharedKey) return shared;
            }
            OrganicResult built = Build(p);
            lock (sharedGate)
            {
                sharedKey = key;
                shared = built;
                return built;
            }
        }

        /// <summary>
        /// Res is set to 1.0 before the first build and again in the finally block. A coarser value
        /// from the budget loop therefore never carries over into a later build, even when a
        /// generator throws.
        /// </summary>
        public static OrganicResult Build(OrganicParameters p)
        {
            Res = 1.0;
            try
            {
                OrganicResult r = BuildOnce(p);
                // Budget: while the model exceeds the render budget, rebuild it coarser.
                for (int pass = 0; pass < 6; pass++)
                {
                    // There are at most six rebuilds. The loop stops as soon as the count is
                    // within budget or Res has reached its 0.12 floor.
                    int tris = Triangles(r);
                    if (tris <= TriangleBudget || Res <= 0.12) break;
                    // The square root of the overshoot ratio sets the new Res, with a 0.92 margin.
                    // A model four times over budget goes from Res 1.0 to 1.0 × 0.5 × 0.92 = 0.46.
                    Res = Math.Max(0.12, Res * Math.Sqrt(TriangleBudget / (double)tris) * 0.92);
                    r = BuildOnce(p);
                }
                // Columns are seated once, on the final model after the budget loop, so they meet
                // the surfaces that were actually kept.
                SeatColumns(r);
                return r;
            }
            finally { Res = 1.0; }
        }

        // ----- column roof contact -----
        // Where a column should actually meet the roof. The ceiling surfaces are the shape triangles,
        // prism faces and tile plates; each column top is moved to the nearest underside of a surface
        // or beam, and a short sleeve is added when nothing is close enough.
        private static double Dot3(P3 a, P3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        /// <summary>
        /// Returns the distance from p to the segment from a to b, with the projection parameter
        /// clamped to 0..1. With a=(0,0,0), b=(2,0,0) and p=(3,1,0), t = 6/4 is clamped to 1, and
        /// the distance to b is √2. A segment shorter than about 1e-6 is measured from a.
        /// </summary>
        private static double SegDist(P3 p, P3 a, P3 b)
        {
            P3 d = b - a;
            double l = Dot3(d, d);
            double t = l < 1e-12 ? 0 : Math.Max(0, Math.Min(1, Dot3(p - a, d) / l));
            return (p - (a + d * t)).Len;
        }

        /// <summary>Extends each standing column top to the nearest roof or beam underside, so columns
        /// actually land instead of stopping in mid-air.</summary>
        public static void SeatColumns(OrganicResult r)
        {
            // A null result or one with no tubes has nothing to seat.
            if (r == null || r.Tubes.Count == 0) return;
            // Ceiling surfaces: every shape triangle, every prism face, every tile plate.
            var surf = new List<P3[]>();
            // Each mesh triangle is copied out as its three vertex positions, so later tests work
            // on plain point triples.
            foreach (var ml in new[] { r.Main, r.Second, r.Structure })
                foreach (Mesh3 m in ml)
                    foreach (int[] t in m.F) surf.Add(new[] { m.V[t[0]], m.V[t[1]], m.V[t[2]] });
            foreach (var pl in new[] { r.MainPrisms, r.SecondPrisms, r.StructurePrisms })
                foreach (Prism3 p in pl)
                {
                    // A prism's two rings are paired index by index, up to the shorter ring. Each
                    // side edge becomes two triangles, and each end cap is fanned from its vertex
                    // 0.
                    int n = Math.Min(p.A.Count, p.B.Count);
                    for (int i = 0; i < n; i++)
                    {
                        int j = (i + 1) % n;
                        surf.Add(new[] { p.A[i], p.A[j], p.B[j] });
                        surf.Add(new[] { p.A[i], p.B[j], p.B[i] });
                    }
                    for (int i = 1; i + 1 < n; i++)
                    {
                        surf.Add(new[] { p.A[0], p.A[i], p.A[i + 1] });
                        surf.Add(new[] { p.B[0], p.B[i], p.B[i + 1] });
                    }
                }
            foreach (Tile3 t in r.Tiles)
                if (t.Outer != null)
                    for (int i = 1; i + 1 < t.Outer.Count; i++)
                        surf.Add(new[] { t.Outer[0], t.Outer[i], t.Outer[i + 1] });
            // With no surfaces and no beams there is nothing a column could reach, so the tubes
            // stay unchanged.
            if (surf.Count == 0 && r.Beams.Count == 0) return;

            var sleeves = new List<Tube3>();
            for (int k = 0; k < r.Tubes.Count; k++)
            {
                Tube3 t = r.Tubes[k];
                // The lower end counts as the foot. fr is the radius at the upper end: R1 when A
                // is the foot, R0 otherwise.
                bool foot0 = t.A.Z <= t.B.Z;
                P3 foot = foot0 ? t.A : t.B;
                P3 top = foot0 ? t.B : t.A;
                double fr = foot0 ? t.R1 : t.R0;
                // Only columns that stand on the ground (foot at z ≤ 0.1) and are at least 1 unit
                // tall are considered.
                if (foot.Z > 0.1 || top.Z - foot.Z < 1) continue;                // mid-air column: leave it
                // The horizontal offset is measured as |dx| + |dy| against the height. A 5-unit
                // column whose top is offset by more than 3 units in total is skipped.
                if (Math.Abs(top.X - foot.X) + Math.Abs(top.Y - foot.Y) > 0.6 * (top.Z - foot.Z)) continue;   // leans too far: already a sleeve
                // leave it alone when its top already touches another tube or a beam
                double room = double.MaxValue;
                // room is the smallest clearance between the top point and the surface of any
                // other tube, using that tube's larger radius and this tube's top radius. The scan
                // stops early once the clearance is 0.05 or less, which counts as touching.
                for (int o = 0; o < r.Tubes.Count && room > 0.05; o++)
                    if (o != k) room = Math.Min(room, SegDist(top, r.Tubes[o].A, r.Tubes[o].B)
                        - Math.Max(r.Tubes[o].R0, r.Tubes[o].R1) - fr);
                foreach (Beam3 bq in r.Beams)
                {
                    if (room <= 0.05) break;
                    room = Math.Min(room, SegDist(top, bq.A, bq.B) - Math.Max(bq.W, bq.D) / 2 - fr);
                }
                if (room <= 0.05) continue;
                // Each triangle is first rejected by its XY bounding box. Then the barycentric
                // coordinates of the top's (x,y) are found in the XY projection, giving the
                // surface height directly above or below the top.
                double zd = double.NaN;                                          // nearest surface underside at (x,y)
                foreach (P3[] tri in surf)
                {
                    double minx = Math.Min(tri[0].X, Math.Min(tri[1].X, tri[2].X)),
                           maxx = Math.Max(tri[0].X, Math.Max(tri[1].X, tri[2].X));
                    double miny = Math.Min(tri[0].Y, Math.Min(tri[1].Y, tri[2].Y)),
                           maxy = Math.Max(tri[0].Y, Math.Max(tri[1].Y, tri[2].Y));
                    if (top.X < minx - 1e-6 || top.X > maxx + 1e-6 || top.Y < miny - 1e-6 || top.Y > maxy + 1e-6) continue;
                    // den is twice the signed area of the projected triangle. A near-zero value
                    // means a vertical or degenerate triangle, which has no single height at a
                    // point.
                    double den = (tri[1].Y - tri[2].Y) * (tri[0].X - tri[2].X) + (tri[2].X - tri[1].X) * (tri[0].Y - tri[2].Y);
                    if (Math.Abs(den) < 1e-12) continue;
                    double u = ((tri[1].Y - tri[2].Y) * (top.X - tri[2].X) + (tri[2].X - tri[1].X) * (top.Y - tri[2].Y)) / den;
                    double v = ((tri[2].Y - tri[0].Y) * (top.X - tri[2].X) + (tri[0].X - tri[2].X) * (top.Y - tri[2].Y)) / den;
                    double w = 1 - u - v;
                    // The -1e-6 tolerance lets points lying on a shared edge count as inside.
                    if (u < -1e-6 || v < -1e-6 || w < -1e-6) continue;
                    double z = u * tri[0].Z + v * tri[1].Z + w * tri[2].Z;
                    if (z < 0.5) continue;                                       // too close to the ground - a new cap would be stubby
                    // The candidate closest in height to the top is kept, but a lower surface
                    // within 0.3 of the top also wins. With the top at 5.0 and zd at 5.1, a
                    // surface at 4.8 replaces it.
                    if (double.IsNaN(zd) || Math.Abs(z - top.Z) < Math.Abs(zd - top.Z) || (z < zd && Math.Abs(z - top.Z) < 0.3)) zd = z;
                }
                // beam soffits are slanted undersides a triangle scan overshoots; project straight up
                foreach (Beam3 bq in r.Beams)
                {
                    P3 dd = bq.B - bq.A;
                    double hh = dd.X * dd.X + dd.Y * dd.Y;
                    if (hh < 1e-9) continue;
                    // prm projects the top's XY onto the beam's plan direction. Values outside
                    // 0..1 lie beyond the beam ends, and beams that are vertical in plan are
                    // skipped.
                    double prm = ((top.X - bq.A.X) * dd.X + (top.Y - bq.A.Y) * dd.Y) / hh;
                    if (prm < 0 || prm > 1) continue;
                    double rx = bq.A.X + dd.X * prm - top.X, ry = bq.A.Y + dd.Y * prm - top.Y;
                    // The top must lie within half the larger section size plus the column radius
                    // of the beam axis in plan.
                    if (rx * rx + ry * ry > Math.Pow(Math.Max(bq.W, bq.D) / 2 + fr, 2)) continue;
                    double z = bq.A.Z + dd.Z * prm - bq.D / 2;                   // soffit below the centerline
                    if (z < 0.5) continue;
                    if (double.IsNaN(zd) || Math.Abs(z - top.Z) < Math.Abs(zd - top.Z)) zd = z;
                }
                // When a surface lies within 30 units, the top end is moved to that height, which
                // can lengthen or shorten the column. The foot stays on the same end, and both
                // radii are unchanged.
                if (!double.IsNaN(zd) && Math.Abs(zd - top.Z) < 30)              // close by: just extend the cap
                {
                    P3 end = new P3(top.X, top.Y, zd);
                    r.Tubes[k] = foot0 ? new Tube3(foot, end, t.R0, t.R1) : new Tube3(end, foot, t.R0, t.R1);
                    continue;
                }
                // Failing that, the nearest triangle vertex no more than 0.2 below the top is
                // found. Within 6 units, a thinner sleeve at 0.8 of the top radius is added.
                P3 dest = top; double best = double.MaxValue;                    // nothing close: short sleeve up to
                foreach (P3[] tri in surf)                                        // whatever overhead is nearest
                    foreach (P3 p in tri)
                    {
                        if (p.Z < top.Z - 0.2) continue;
                        double dd = (p - top).Len;
                        if (dd < best) { best = dd; dest = p; }
                    }
                if (best < 6) sleeves.Add(new Tube3(top, dest, fr * 0.8, fr * 0.8));
            }
            // Sleeves are appended only after the loop, so they are never seated themselves or
            // counted as neighbours during the clearance checks.
            r.Tubes.AddRange(sleeves);
        }

        /// <summary>
        /// Kinds with no case of their own fall to Canopy, which tells FunnelUmbrellas,
        /// CellularShell and WaveCanopy apart internally.
        /// </summary>
        private static OrganicResult BuildOnce(OrganicParameters p)
        {
            var r = new OrganicResult();
            switch (p.Kind)
            {
                case OrganicKind.HyparUmbrellas: Hypar(p, r); break;
                case OrganicKind.TensileSails: Sails(p, r); break;
                case OrganicKind.WaffleParasol: Waffle(p, r); break;
                case OrganicKind.RibVault: Ribs(p, r); break;
                case OrganicKind.FoldedPlate: Folded(p, r); break;
                case OrganicKind.CantileverWing: Wing(p, r); break;
                case OrganicKind.LotusPetals: Lotus(p, r); break;
                case OrganicKind.EtfeCushions: Etfe(p, r); break;
                case OrganicKind.HaloRing: Halo(p, r); break;
                case OrganicKind.Architectural: Architectural(p, r); break;
                default: Canopy(p, r); break;
            }
            if (p.Kind == OrganicKind.Architectural)
            {
                // Architectural results pass through ClearCovering, and the result is returned
                // whether or not that call throws.
                try { ClearCovering(r); return r; } catch { return r; }
            }
            return r;
        }

        // ----- deterministic value noise -----
        private static double Hash(int x, int y, int seed)
        {
            // The multiplications wrap on overflow in an unchecked context. Masking the sign bit
            // and dividing by int.MaxValue maps the hash to 0..1, and equal inputs always give
            // equal values.
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0x7fffffff) / 2147483647.0;
        }
        private static double Noise(double x, double y, int seed)
        {
            // Value noise blends the four lattice hashes around (x,y) with smoothstep weights, so
            // the result stays within 0..1. For x = 2.5, xi = 2, tx = 0.5 and u = 0.5.
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            double tx = x - xi, ty = y - yi;
            double u = tx * tx * (3 - 2 * tx), v = ty * ty * (3 - 2 * ty);
            double a = Hash(xi, yi, seed), b = Hash(xi + 1, yi, seed), c = Hash(xi, yi + 1, seed), d = Hash(xi + 1, yi + 1, seed);
            return a + (b - a) * u + ((c + (d - c) * u) - (a + (b - a) * u)) * v;
        }

        /// <summary>
        /// Clamps to 0..1 and then applies smoothstep. For example, 0.25 gives 0.0625 × 2.5 =
        /// 0.15625.
        /// </summary>
        private static double Smooth(double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return t * t * (3 - 2 * t);
        }

        private static P3 Cross(P3 a, P3 b) { return new P3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        private static double Dot(P3 a, P3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        // ----- cellular canopy on columns -----
        private static void Canopy(OrganicParameters p, OrganicResult r)
        {
            // The closing lines are prepared only when CloseOn is set, with width and depth
            // floored at 0.5.
            var c = new CanopyCtx
            {
                P = p,
                Close = p.CloseOn ? ClosingLines.Prepare(p.CloseLines, Math.Max(0.5, p.Width), Math.Max(0.5, p.Depth)) : null
            };
            // One Random seeded by p.Seed drives column placement, branch angles and cell darts,
            // in that order. The same parameters reproduce the layout, and adding a draw early
            // shifts every later value.
            var rnd = new Random(p.Seed);
            double hw = p.Width / 2, hd = p.Depth / 2;
            bool funnel = p.Kind == OrganicKind.FunnelUmbrellas;
            bool cellular = p.Kind == OrganicKind.CellularShell;
            // This assigns to p itself, so the caller's parameters now carry the WaveBand outline.
            if (p.Kind == OrganicKind.WaveCanopy && p.Outline != CanopyOutline.WaveBand) p.Outline = CanopyOutline.WaveBand;
            // Rf is at least 1.5. For example, BranchSpread 2 gives 2.5, or 2.2 for funnels.
            c.Rf = Math.Max(1.5, p.BranchSpread * (funnel ? 1.1 : 1.25));
            // Cellular shells get no columns, and every other kind gets at least one.
            int cols = cellular ? 0 : Math.Max(1, p.Columns);

            // column placement
            if (!cellular)
            {
                if (p.Outline == CanopyOutline.WaveBand)
                {
                    for (int i = 0; i < cols; i++)
                    {
                        // Columns are spaced evenly over the middle 80% of the width. With hw = 10
                        // and four columns, x comes out at -6, -2, 2 and 6, and y follows the
                        // band's centre line.
                        double px = -hw * 0.8 + 1.6 * hw * (i + 0.5) / cols;
                        c.Cols.Add(new Pt2(px, c.CenterY(px)));
                    }
                }
                else if (funnel)
                {
                    // The number per row follows the plan's aspect ratio. Six columns on a 20 by
                    // 10 plan give round(√12) = 3 per row and 2 rows. Odd rows are shifted a
                    // quarter spacing.
                    int perRow = Math.Max(1, (int)Math.Round(Math.Sqrt(cols * p.Width / Math.Max(1, p.Depth))));
                    int rows = Math.Max(1, (int)Math.Ceiling(cols / (double)perRow));
                    for (int row = 0; row < rows && c.Cols.Count < cols; row++)
                        for (int i = 0; i < perRow && c.Cols.Count < cols; i++)
                            c.Cols.Add(new Pt2(-hw * 0.7 + 1.4 * hw * (i + 0.5 + row % 2 * 0.25) / perRow,
                                               -hd * 0.6 + 1.2 * hd * (row + 0.5) / rows));
                }
                else
                {
                    // best-candidate sampling: each column as far from the others as possible
                    for (int i = 0; i < cols; i++)
                    {
                        // Each column takes the best of 40 random candidates in the central 62% by
                        // 58% box, the one farthest from the columns already placed. For the first
                        // column, the score is 10 minus its distance from the origin, which
                        // favours the centre.
                        Pt2 best = new Pt2(0, 0);
                        double bestDist = -1;
                        for (int tries = 0; tries < 40; tries++)
                        {
                            var cand = new Pt2((rnd.NextDouble() * 2 - 1) * hw * 0.62, (rnd.NextDouble() * 2 - 1) * hd * 0.58);
                            double dmin = double.MaxValue;
                            foreach (Pt2 o in c.Cols)
                                dmin = Math.Min(dmin, Math.Sqrt((cand.X - o.X) * (cand.X - o.X) + (cand.Y - o.Y) * (cand.Y - o.Y)));
                            if (c.Cols.Count == 0) dmin = 10 - Math.Sqrt(cand.X * cand.X + cand.Y * cand.Y);
                            if (dmin > bestDist) { bestDist = dmin; best = cand; }
                        }
                        c.Cols.Add(best);
                    }
                }
            }

            // columns, optionally branching up to the canopy
            foreach (Pt2 col in c.Cols)
            {
                // top is the canopy height above the column, from the shared context.
                double top = c.Z(col.X, col.Y);
                double cr = p.ColumnRadius;
                if (p.Branches <= 0 || funnel)
                {
                    // Unbranched and funnel columns stop half a thickness below the canopy height.
                    // Funnel tops widen to 1.6 times the radius.
                    r.Tubes.Add(new Tube3(new P3(col.X, col.Y, 0), new P3(col.X, col.Y, top - p.Thickness * 0.5), cr * 1.15, cr * (funnel ? 1.6 : 1)));
                    r.Lines.Add(new List<P3> { new P3(col.X, col.Y, 0), new P3(col.X, col.Y, top) });
                    continue;
                }
                // The fork sits at the BranchHeight fraction of the canopy height, and never below
                // 1.5.
                double forkZ = Math.Max(1.5, top * p.BranchHeight);
                P3 fork = new P3(col.X, col.Y, forkZ);
                r.Tubes.Add(new Tube3(new P3(col.X, col.Y, 0), fork, cr * 1.25, cr));
                r.Lines.Add(new List<P3> { new P3(col.X, col.Y, 0), fork });
                // There are at least two branches, spread evenly from a random start angle with up
                // to ±0.175 rad of jitter each.
                int nb = Math.Max(2, p.Branches);
                double a0 = rnd.NextDouble() * Math.PI * 2;
                for (int bi = 0; bi < nb; bi++)
                {
                    double ang = a0 + 2 * Math.PI * bi / nb + (rnd.NextDouble() - 0.5) * 0.35;
                    double reach = p.BranchSpread * (0.75 + 0.4 * rnd.NextDouble());
                    double tx = col.X + reach * Math.Cos(ang), ty = col.Y + reach * Math.Sin(ang);
                    // pull the branch in until it lands under the canopy
                    for (int s = 0; s < 6 && !c.Inside(tx, ty); s++)
                    {
                        reach *= 0.8;
                        tx = col.X + reach * Math.Cos(ang);
                        ty = col.Y + reach * Math.Sin(ang);
                    }
                    P3 tip = new P3(tx, ty, c.Z(tx, ty) - p.Thickness * 0.5);
                    // The elbow sits 45% of the way out in plan and 62% of the way up from the
                    // fork to the tip.
                    P3 mid = new P3(col.X + 0.45 * (tx - col.X), col.Y + 0.45 * (ty - col.Y), forkZ + 0.62 * (tip.Z - forkZ));
                    double br = cr * 0.68;
                    if (p.Twigs)
                    {
                        r.Tubes.Add(new Tube3(fork, mid, br, br * 0.82));
                        r.Lines.Add(new List<P3> { fork, mid });
                        foreach (double da in new[] { -0.38, 0.38 })
                        {
                            double ta = ang + da;
                            double tr = reach * (1.05 + 0.15 * rnd.NextDouble());
                            double ex = col.X + tr * Math.Cos(ta), ey = col.Y + tr * Math.Sin(ta);
                            // Twigs fan out at ±0.38 rad. One that lands outside the outline falls
                            // back to the branch's own tip.
                            if (!c.Inside(ex, ey)) { ex = tx; ey = ty; }
                            P3 twig = new P3(ex, ey, c.Z(ex, ey) - p.Thickness * 0.5);
                            r.Tubes.Add(new Tube3(mid, twig, br * 0.8, br * 0.55));
                            r.Lines.Add(new List<P3> { mid, twig });
                        }
                    }
                    else
                    {
                        r.Tubes.Add(new Tube3(fork, mid, br, br * 0.82));
                        r.Tubes.Add(new Tube3(mid, tip, br * 0.82, br * 0.6));
                        r.Lines.Add(new List<P3> { fork, mid, tip });
                    }
                }
            }

            // cell centres by dart throwing, denser near the columns
            double cs = Math.Max(0.4, p.CellSize);
            // Estimates the cell count as 80% of the area divided by a hexagon area of cs²·0.866,
            // scaled up by the gradient. If it exceeds 700·Res, with a floor of 30, cs grows by
            // the square root of the ratio. A 20 by 10 plan with cs 1 gives about 185 cells, so at
            // Res 0.2 (cap 140) cs becomes about 1.15.
            double estimate = p.Width * p.Depth * 0.8 / (cs * cs * 0.866) * (1 + 1.5 * p.CellGradient);
            double cap = Math.Max(30, 700 * Res);
            if (estimate > cap) cs *= Math.Sqrt(estimate / cap);
            var pts = new List<Pt2>();
            double g = cs * 0.5;
            // The bins are half a cell wide, plus four for the margin. Samples reach cs beyond the
            // outline so that edge cells have neighbours to clip against.
            int gx = (int)Math.Ceiling(p.Width / g) + 4, gy = (int)Math.Ceiling(p.Depth / g) + 4;
            var grid = new List<int>[gx, gy];
            // Spacing shrinks by up to 80% where Near is high, which packs cells tighter around
            // columns.
            Func<double, double, double> spacing = (sx, sy) => cs * (1 - Math.Min(0.8, p.CellGradient) * c.Near(sx, sy));
            // Darts are limited to 200000 attempts and 6000 accepted points.
            int attempts = (int)Math.Min(200000, p.Width * p.Depth / (cs * cs) * 60);
            for (int n = 0; n < attempts && pts.Count < 6000; n++)
            {
                double px = (rnd.NextDouble() * 2 - 1) * (hw + cs);
                double py = (rnd.NextDouble() * 2 - 1) * (hd + cs);
                // A dart is rejected if any accepted point lies within 0.86 of the local spacing.
                double rad = spacing(px, py) * 0.86;
                int cx = (int)((px + hw + cs) / g), cy = (int)((py + hd + cs) / g);
                // A dart at the outer edge of the range can map one bin past the grid, so it is
                // discarded here.
                if (cx < 0 || cy < 0 || cx >= gx || cy >= gy) continue;
                bool ok = true;
                int span = (int)Math.Ceiling(rad / g);
                for (int ix = Math.Max(0, cx - span); ix <= Math.Min(gx - 1, cx + span) && ok; ix++)
                    for (int iy = Math.Max(0, cy - span); iy <= Math.Min(gy - 1, cy + span) && ok; iy++)
                    {
                        if (grid[ix, iy] == null) continue;
                        foreach (int idx in grid[ix, iy])
                        {
                            double dx = pts[idx].X - px, dy = pts[idx].Y - py;
                            if (dx * dx + dy * dy < rad * rad) { ok = false; break; }
                        }
                    }
                if (!ok) continue;
                if (grid[cx, cy] == null) grid[cx, cy] = new List<int>();
                grid[cx, cy].Add(pts.Count);
                pts.Add(new Pt2(px, py));
            }

            // Voronoi cells by half-plane clipping against the nearby centres
            var web = new Mesh3();
            var glass = new Mesh3();
            // Only centres inside the outline become cells, but they are clipped against every
            // neighbour, including those outside.
            for (int i = 0; i < pts.Count; i++)
            {
                Pt2 pt = pts[i];
                if (!c.Inside(pt.X, pt.Y)) continue;
                // The starting square has a half-size of 2.2·cs. Neighbours are searched one bin
                // beyond it, so any cell wider than the square stays cut at the square.
                double box = cs * 2.2;
                var cell = new List<Pt2>
                {
                    new Pt2(pt.X - box, pt.Y - box), new Pt2(pt.X + box, pt.Y - box),
                    new Pt2(pt.X + box, pt.Y + box), new Pt2(pt.X - box, pt.Y + box)
                };
                int cx = (int)((pt.X + hw + cs) / g), cy = (int)((pt.Y + hd + cs) / g);
                int span = (int)Math.Ceiling(box / g) + 1;
                for (int ix = Math.Max(0, cx - span); ix <= Math.Min(gx - 1, cx + span); ix++)
                    for (int iy = Math.Max(0, cy - span); iy <= Math.Min(gy - 1, cy + span); iy++)
                    {
                        if (grid[ix, iy] == null) continue;
                        foreach (int j in grid[ix, iy])
                        {
                            if (j == i) continue;
                            Pt2 q = pts[j];
                            // The line is the perpendicular bisector of pt and q. The constant
                            // equals (|q|² − |pt|²)/2, so points on it satisfy (q − pt)·x = that
                            // value.
                            cell = LayoutEngine.ClipHalfPlane(cell, q.X - pt.X, q.Y - pt.Y,
                                ((pt.X + q.X) * (q.X - pt.X) + (pt.Y + q.Y) * (q.Y - pt.Y)) / 2);
                            if (cell.Count < 3) break;
                        }
                    }
                // Cells with fewer than three points or an area under 0.02 are dropped. The rest
                // are reversed as needed so their signed area is positive.
                if (cell.Count < 3 || Math.Abs(LayoutEngine.SignedArea(cell)) < 0.02) continue;
                if (LayoutEngine.SignedArea(cell) < 0) cell.Reverse();
                Ring(p, c, cell, web, glass, r.Lines);
            }
            if (web.F.Count > 0) r.Main.Add(web);
            if (glass.F.Count > 0) r.Second.Add(glass);
        }

        /// <summary>One canopy cell: a solid plate, or a ring around an opening with optional glazing.</summary>
        private static void Ring(OrganicParameters p, CanopyCtx c, List<Pt2> cell, Mesh3 web, Mesh3 glass, List<List<P3>> lines)
        {
            // The centre is the plain average of the vertices, not the area centroid.
            Pt2 ctr = new Pt2(0, 0);
            foreach (Pt2 v in cell) { ctr.X += v.X; ctr.Y += v.Y; }
            ctr.X /= cell.Count;
            ctr.Y /= cell.Count;
            double cs = Math.Max(0.4, p.CellSize);

            // resample the outline evenly
            double perim = 0;
            for (int i = 0; i < cell.Count; i++)
            {
                Pt2 a = cell[i], b = cell[(i + 1) % cell.Count];
                perim += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            }
            // The perimeter is split into round(16·√Res) parts, with at least 6 parts and a step
            // of at least 0.08. Res 1 gives 16 parts, and Res 0.25 gives 8.
            double step = Math.Max(0.08, perim / Math.Max(6, Math.Round(16 * Math.Sqrt(Res))));
            var rim = new List<Pt2>();
            for (int i = 0; i < cell.Count; i++)
            {
                Pt2 a = cell[i], b = cell[(i + 1) % cell.Count];
                double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // Each edge contributes only its start point plus interior points, so corners are
                // kept and none appear twice.
                int segs = Math.Max(1, (int)Math.Ceiling(len / step));
                for (int s = 0; s < segs; s++)
                {
                    double t = (double)s / segs;
                    rim.Add(new Pt2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
                }
            }
            int n = rim.Count;
            if (n < 3) return;

            // radii from the centre; the rim is pulled in by the clear gap
            double rMin = double.MaxValue;
            var rad = new double[n];
            for (int i = 0; i < n; i++)
            {
                double dx = rim[i].X - ctr.X, dy = rim[i].Y - ctr.Y;
                rad[i] = Math.Sqrt(dx * dx + dy * dy);
                rMin = Math.Min(rMin, rad[i]);
                // Each rim point moves toward the centre by ClearGap. Points closer than ClearGap
                // collapse onto the centre, since k becomes 0.
                double k = Math.Max(0, rad[i] - ClearGap) / Math.Max(1e-9, rad[i]);
                rim[i] = new Pt2(ctr.X + dx * k, ctr.Y + dy * k);
            }

            // opening: smaller near columns and where closing lines apply
            double open = Math.Max(0, Math.Min(0.95, p.Opening)) * (0.7 + 0.3 * (1 - c.Near(ctr.X, ctr.Y)));
            // Factor takes coordinates shifted so the plan's corner is the origin, running
            // 0..Width and 0..Depth.
            if (c.Close != null) open *= c.Close.Factor(ctr.X + p.Width / 2, ctr.Y + p.Depth / 2);
            bool solid = open < 0.06;
            double minRim = Math.Max(0.05, cs * 0.05);
            var hole = new double[n];
            // Roundness blends the cell shape with a circle. At 0, the hole follows each vertex's
            // radius, and at 1 it is a circle of radius open·rMin.
            for (int i = 0; i < n; i++) hole[i] = open * (rad[i] * (1 - p.Roundness) + rMin * p.Roundness);
            // Four passes of circular 1-2-1 averaging soften the hole outline.
            for (int pass = 0; pass < 4; pass++)
            {
                var prev = (double[])hole.Clone();
                for (int i = 0; i < n; i++) hole[i] = (prev[(i + n - 1) % n] + 2 * prev[i] + prev[(i + 1) % n]) / 4;
            }
            // Each hole radius is kept at 0.02 or more and always leaves at least minRim of
            // material before the rim.
            for (int i = 0; i < n; i++) hole[i] = Math.Max(0.02, Math.Min(hole[i], rad[i] - minRim));

            // Every vertex is lifted onto the canopy surface height plus dz, so plates follow the
            // surface with their thickness hanging below it.
            Func<Pt2, double, P3> at = (q, dz) => new P3(q.X, q.Y, c.Z(q.X, q.Y) + dz);
            double th = Math.Max(0.02, p.Thickness);
            var outline = new List<P3>();
            if (solid)
            {
                // A solid plate fans its top and bottom from the centre, with the bottom winding
                // reversed, and closes the edge with side quads.
                int top = web.Add(at(ctr, 0));
                int bot = web.Add(at(ctr, -th));
                var ot = new int[n];
                var ob = new int[n];
                for (int i = 0; i < n; i++)
                {
                    ot[i] = web.Add(at(rim[i], 0));
                    ob[i] = web.Add(at(rim[i], -th));
                    outline.Add(web.V[ot[i]]);
                }
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    web.Tri(top, ot[i], ot[j]);
                    web.Tri(bot, ob[j], ob[i]);
                    web.Quad(ob[i], ob[j], ot[j], ot[i]);
                }
            }
            else
            {
                var ot = new int[n];
                var ob = new int[n];
                var it = new int[n];
                var ib = new int[n];
                var inner = new List<P3>();
                for (int i = 0; i < n; i++)
                {
                    double dx = rim[i].X - ctr.X, dy = rim[i].Y - ctr.Y;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    Pt2 h = new Pt2(ctr.X + dx / d * hole[i], ctr.Y + dy / d * hole[i]);
                    ot[i] = web.Add(at(rim[i], 0));
                    ob[i] = web.Add(at(rim[i], -th));
                    it[i] = web.Add(at(h, 0));
                    ib[i] = web.Add(at(h, -th));
                    outline.Add(web.V[ot[i]]);
                    inner.Add(web.V[it[i]]);
                }
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    // Four bands close the ring: top face, bottom face, outer wall and inner wall.
                    web.Quad(ot[i], ot[j], it[j], it[i]);
                    web.Quad(ob[j], ob[i], ib[i], ib[j]);
                    web.Quad(ob[i], ob[j], ot[j], ot[i]);
                    web.Quad(ib[j], ib[i], it[i], it[j]);
                }
                // Polylines are closed by repeating their first point.
                inner.Add(inner[0]);
                lines.Add(inner);
                if (p.Glass)
                {
                    // The glass is a disc 0.012 thick at mid-thickness. It reaches 0.01 past the
                    // hole radius so it overlaps the ring.
                    double mid = -th * 0.5;
                    int gt = glass.Add(at(ctr, mid + 0.006));
                    int gb = glass.Add(at(ctr, mid - 0.006));
                    var et = new int[n];
                    var eb = new int[n];
                    for (int i = 0; i < n; i++)
                    {
                        double dx = rim[i].X - ctr.X, dy = rim[i].Y - ctr.Y;
                        double d = Math.Sqrt(dx * dx + dy * dy);
                        Pt2 e = new Pt2(ctr.X + dx / d * (hole[i] + 0.01), ctr.Y + dy / d * (hole[i] + 0.01));
                        et[i] = glass.Add(at(e, mid + 0.006));
                        eb[i] = glass.Add(at(e, mid - 0.006));
                    }
                    for (int i = 0; i < n; i++)
                    {
                        int j = (i + 1) % n;
                        glass.Tri(gt, et[i], et[j]);
                        glass.Tri(gb, eb[j], eb[i]);
                        glass.Quad(eb[i], eb[j], et[j], et[i]);
                    }
                }
            }
            outline.Add(outline[0]);
            lines.Add(outline);
        }

        public static void FixOrientation(Mesh3 m)
        {
            double sum = 0;
            // For a closed mesh, the sum of a·(b×c) over its faces is six times its signed volume.
            // A negative sum means the faces point inward, so every face has two indices swapped
            // in place.
            foreach (int[] t in m.F) sum += Dot(m.V[t[0]], Cross(m.V[t[1]], m.V[t[2]]));
            if (sum < 0) foreach (int[] t in m.F) { int s = t[1]; t[1] = t[2]; t[2] = s; }
        }

        private static Dictionary<string, OrganicParameters> BuildPresets()
        {
            // Presets come straight from CanopyPresets.
            return CanopyPresets();
        }
    }
}
