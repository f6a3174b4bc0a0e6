using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitParametricFacade.Core
{
    /// <summary>Topographic (half-sunken) massing: a natural terrain grid with one or more
    /// plot boundaries on it.
    ///
    /// Every boundary becomes its own site with its own platform level, or the plots are joined
    /// into one building footprint (OneBuilding). The pad's depth makes the level; each
    /// building's ground floor is sunk by its own basements.</summary>
    public static class TopoModel
    {
        /// <summary>Edge mode: the pad is held level out to a retaining wall.</summary>
        const int EdgeWalls = 1;
        /// <summary>Edge mode: the ground past the pad falls in stepped terraces.</summary>
        const int EdgeTerraces = 2;

        /// <summary>Height of the natural terrain at (x, y) — bilinear over the grid.
        /// Outside the grid the nearest edge height is held. A cell whose corners are
        /// partly missing still gives a height from the corners it has, so a contour line's
        /// end does not leave a hole; NaN only where none of them has a height.</summary>
        public static double At(TopoParameters p, double x, double y)
        {
            // Bilinear needs at least a 2 × 2 grid.
            if (p.Nx < 2 || p.Ny < 2) return double.NaN;
            double gx = (x - p.X0) / p.Step, gy = (y - p.Y0) / p.Step;
            int i = (int)Math.Floor(gx), j = (int)Math.Floor(gy);
            // A point on the last grid line also lands here. It takes the nearest node's height
            // with no interpolation.
            if (i < 0 || j < 0 || i >= p.Nx - 1 || j >= p.Ny - 1)
            {
                // Just outside the outermost grid line: hold the edge rather than return NaN.
                i = Math.Max(0, Math.Min(p.Nx - 1, (int)Math.Round(gx)));
                j = Math.Max(0, Math.Min(p.Ny - 1, (int)Math.Round(gy)));
                double edge = p.Z[j * p.Nx + i];
                return edge;
            }
            double fx = gx - i, fy = gy - j;
            double a = p.Z[j * p.Nx + i], b = p.Z[j * p.Nx + i + 1];
            double c = p.Z[(j + 1) * p.Nx + i], d = p.Z[(j + 1) * p.Nx + i + 1];
            // With a corner missing, the plain mean of the present corners is used; fx and fy play
            // no part.
            if (double.IsNaN(a) || double.IsNaN(b) || double.IsNaN(c) || double.IsNaN(d))
            {
                double s = 0; int n = 0;
                foreach (double v in new[] { a, b, c, d }) if (!double.IsNaN(v)) { s += v; n++; }
                if (n <= 0) return double.NaN;
                return s / n;
            }
            // Bilinear. With corners a 10, b 12, c 14, d 16 and fx 0.5, fy 0.25, the result is 11
            // × 0.75 + 15 × 0.25 = 12.
            return (a * (1 - fx) + b * fx) * (1 - fy) + (c * (1 - fx) + d * fx) * fy;
        }

        /// <summary>A pad's loop, flat x/y doubles → points.</summary>
        public static List<Pt2> Loop(TopoPad pad)
        {
            List<Pt2> loop = new List<Pt2>();
            // An odd trailing value in Loop is ignored.
            for (int i = 0; i + 1 < pad.Loop.Length; i += 2)
                loop.Add(new Pt2(pad.Loop[i], pad.Loop[i + 1]));
            return loop;
        }

        /// <summary>How far the basements sink a floor below its pad, metres.</summary>
        public static double BasementDepth(TopoParameters p)
        {
            if (p.Basements <= 0) return 0;
            // For example, 2 basements of 3 m with a 0.3 m slab are 6.3 m deep. Storey height has
            // a 2.4 floor and the slab a 0.1 floor.
            return p.Basements * Math.Max(2.4, p.BasementH) + Math.Max(0.1, p.SlabT);
        }

        /// <summary>The point the footprint is taken from — the bbox centre of all pads, or the
        /// bbox's own lower-left corner when Anchor is 1.</summary>
        public static Pt2 AnchorOf(TopoParameters p)
        {
            double x0 = double.MaxValue, y0 = x0, x1 = double.MinValue, y1 = x1;
            foreach (TopoPad pad in p.Pads)
                for (int i = 0; i + 1 < pad.Loop.Length; i += 2)
                {
                    x0 = Math.Min(x0, pad.Loop[i]);     x1 = Math.Max(x1, pad.Loop[i]);
                    y0 = Math.Min(y0, pad.Loop[i + 1]); y1 = Math.Max(y1, pad.Loop[i + 1]);
                }
            // With no pad points, the anchor is the origin.
            if (x0 > x1) return new Pt2(0, 0);
            return p.Anchor == 1 ? new Pt2(x0, y0) : new Pt2((x0 + x1) / 2, (y0 + y1) / 2);
        }

        /// <summary>Move and turn the whole plan in place — every pad, all of them as one.
        /// About the footprint anchor, then onto the target; Z is left alone.</summary>
        public static void ApplyMove(TopoParameters p)
        {
            if (!p.MoveTo || p.Pads.Count == 0) return;
            // The anchor is taken once, before any pad moves, so all pads turn about the same
            // point.
            Pt2 a = AnchorOf(p);
            // Rotate is in degrees; a positive angle turns counter-clockwise.
            double t = p.Rotate * Math.PI / 180, c = Math.Cos(t), s = Math.Sin(t);
            foreach (TopoPad pad in p.Pads)
            {
                // Each pad gets a new array; anyone still holding the old one keeps the old
                // coordinates.
                double[] loop = (double[])pad.Loop.Clone();
                for (int i = 0; i + 1 < loop.Length; i += 2)
                {
                    double sx = loop[i] - a.X, sy = loop[i + 1] - a.Y;
                    loop[i] = p.TargetX + sx * c - sy * s;
                    loop[i + 1] = p.TargetY + sx * s + sy * c;
                }
                pad.Loop = loop;
            }
        }

        /// <summary>The ground level under one or more plots, as one number: the lowest, highest
        /// or average of the terrain sampled inside the plots and along their edges, or the
        /// height at the centroid of the biggest plot (Centre).</summary>
        public static double GroundUnder(TopoParameters p, List<List<Pt2>> loops, TopoPlace mode)
        {
            List<double> heights = new List<double>();
            double x0 = double.MaxValue, y0 = x0, x1 = double.MinValue, y1 = x1;
            foreach (List<Pt2> lp in loops)
                foreach (Pt2 v in lp)
                { x0 = Math.Min(x0, v.X); x1 = Math.Max(x1, v.X); y0 = Math.Min(y0, v.Y); y1 = Math.Max(y1, v.Y); }
            if (x0 > x1) return double.NaN;

            if (mode == TopoPlace.Centre)
            {
                // The centre of the biggest plot.
                List<Pt2> big = loops[0];
                foreach (List<Pt2> lp in loops)
                    if (Math.Abs(SketchModel.SignedArea(lp)) > Math.Abs(SketchModel.SignedArea(big))) big = lp;
                Pt2 c = SketchModel.Centroid(big);
                return At(p, c.X, c.Y);
            }
            // A 16 x 16 sample over the common bounding box, kept where it falls inside any plot.
            int n = 16;
            // i and j run to n inclusive, so 17 × 17 = 289 samples.
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                {
                    double x = x0 + (x1 - x0) * i / n, y = y0 + (y1 - y0) * j / n;
                    bool inside = false;
                    foreach (List<Pt2> lp in loops)
                        if (SketchModel.Inside(lp, new Pt2(x, y))) { inside = true; break; }
                    if (!inside) continue;
                    double z = At(p, x, y);
                    if (!double.IsNaN(z)) heights.Add(z);
                }

            // Each plot's own ring as well — the ground at a corner the sample does not touch
            // must still count.
            foreach (List<Pt2> loop in loops)
                for (int i = 0; i < loop.Count; i++)
                {
                    Pt2 a = loop[i], b = loop[(i + 1) % loop.Count];
                    // Edge samples are at most Step apart, but never closer than 0.5 m. Each edge
                    // includes its start point; the end point belongs to the next edge.
                    int steps = Math.Max(1, (int)Math.Ceiling(SketchModel.Dist(a, b) / Math.Max(0.5, p.Step)));
                    for (int k = 0; k < steps; k++)
                    {
                        double z = At(p, a.X + (b.X - a.X) * k / steps, a.Y + (b.Y - a.Y) * k / steps);
                        if (!double.IsNaN(z)) heights.Add(z);
                    }
                }
            if (heights.Count == 0) return double.NaN;
            // Sorting is only needed for Lowest and Highest.
            heights.Sort();
            switch (mode)
            {
                case TopoPlace.Lowest: return heights[0];
                case TopoPlace.Highest: return heights[heights.Count - 1];
                default:
                    double s = 0;
                    foreach (double z in heights) s += z;
                    return s / heights.Count;
            }
        }
        public static double GroundUnder(TopoParameters p, List<Pt2> loop, TopoPlace mode)
        { return GroundUnder(p, new List<List<Pt2>> { loop }, mode); }

        /// <summary>The sites a terrain's plots form: every plot its own, or — under OneBuilding —
        /// the plots joined within Join of each other into one footprint. Each site gets its
        /// floor level, pad level, bottom and bounds, and every pad its Z.
        /// With OneBuilding and more than one site, all sites share one level taken under the
        /// whole footprint.</summary>
        public static List<TopoSite> Sites(TopoParameters p)
        {
            List<TopoSite> sites = new List<TopoSite>();
            List<List<Pt2>> loops = new List<List<Pt2>>();
            foreach (TopoPad pad in p.Pads)
            {
                List<Pt2> lp = Loop(pad);
                // Every plot is turned to positive signed area so all loops share one winding
                // before the offsets and unions.
                if (lp.Count >= 3 && SketchModel.SignedArea(lp) < 0) lp.Reverse();
                loops.Add(lp);
            }
            if (p.OneBuilding && p.Pads.Count > 1)
            {
                // Grow the plots by half of Join, union them, shrink them back: plots closer
                // than Join merge into one island.
                double half = Math.Max(0.05, p.Join) / 2;
                foreach (List<Pt2> island in HeightField.Offset(HeightField.Union(
                    HeightField.Offset(loops.FindAll(l => l.Count >= 3), half)), -half))
                {
                    // Islands of non-positive or tiny area are skipped.
                    if (island.Count < 3 || SketchModel.SignedArea(island) <= 0.05) continue;
                    TopoSite site = new TopoSite { Loop = island };
                    for (int i = 0; i < loops.Count; i++)
                    {
                        if (loops[i].Count < 3) continue;
                        Pt2 c = SketchModel.Centroid(loops[i]);
                        // A pad joins an island when its centroid is inside it or within 0.5 m of
                        // it. A pad can therefore be listed under more than one island.
                        if (!SketchModel.Inside(island, c)
                            && !(HeightField.SignedDistance(new List<List<Pt2>> { island }, c.X, c.Y) > -0.5)) continue;
                        site.Pads.Add(i);
                    }
                    if (site.Pads.Count > 0) sites.Add(site);
                }
                // A plot that no island took is its own site.
                HashSet<int> placed = new HashSet<int>();
                foreach (TopoSite site in sites) foreach (int i in site.Pads) placed.Add(i);
                for (int i = 0; i < loops.Count; i++)
                    if (!placed.Contains(i) && loops[i].Count >= 3)
                        sites.Add(new TopoSite { Loop = loops[i], Pads = new List<int> { i } });
            }
            else
            {
                for (int i = 0; i < loops.Count; i++)
                    if (loops[i].Count >= 3)
                        sites.Add(new TopoSite { Loop = loops[i], Pads = new List<int> { i } });
            }
            double depth = BasementDepth(p);

            if (p.OneBuilding && sites.Count > 1 && p.Place != TopoPlace.Keep)
            {
                // One building over several sites: one level from the ground under all of them.
                List<List<Pt2>> wt = new List<List<Pt2>>();
                foreach (TopoSite site in sites) wt.Add(site.Loop);
                double step = GroundUnder(p, wt, p.Place);
                double lowest = double.MaxValue;
                foreach (TopoSite site in sites)
                    foreach (int pi in site.Pads)
                        lowest = Math.Min(lowest, p.Pads[pi].Base);
                // With no terrain under any site, the lowest pad base serves as the level.
                double top = double.IsNaN(step) ? lowest : step + p.Offset;
                foreach (TopoSite site in sites)
                {
                    site.Ffl = top;
                    // The pad level is taken from the ground less PadDepth, without Offset. Only
                    // the floor level carries Offset.
                    site.Pad = (double.IsNaN(step) ? lowest : step) - p.PadDepth;
                    site.Bottom = site.Ffl - depth;
                    site.X0 = site.Y0 = double.MaxValue; site.X1 = site.Y1 = double.MinValue;
                    foreach (Pt2 v in site.Loop)
                    {
                        site.X0 = Math.Min(site.X0, v.X); site.X1 = Math.Max(site.X1, v.X);
                        site.Y0 = Math.Min(site.Y0, v.Y); site.Y1 = Math.Max(site.Y1, v.Y);
                    }
                    foreach (int pi in site.Pads)
                        p.Pads[pi].Z = p.Pads[pi].Base + (top - lowest);
                }
                return sites;
            }

            foreach (TopoSite site in sites)
            {
                double lowest = double.MaxValue;
                foreach (int pi in site.Pads)
                    lowest = Math.Min(lowest, p.Pads[pi].Base);
                double ground;
                if (p.Place == TopoPlace.Keep)
                {
                    // Keep holds the floor at the lowest pad base and works the ground back from
                    // it. Pad then becomes lowest − Offset − PadDepth.
                    site.Ffl = lowest;
                    ground = lowest - p.Offset;
                }
                else
                {
                    ground = GroundUnder(p, site.Loop, p.Place);
                    if (double.IsNaN(ground))
                    {
                        site.Ffl = lowest;
                        ground = lowest;
                    }
                    else site.Ffl = ground + p.Offset;
                }
                site.Pad = ground - p.PadDepth;
                site.Bottom = site.Ffl - depth;
                site.X0 = site.Y0 = double.MaxValue; site.X1 = site.Y1 = double.MinValue;
                foreach (Pt2 v in site.Loop)
                {
                    site.X0 = Math.Min(site.X0, v.X); site.X1 = Math.Max(site.X1, v.X);
                    site.Y0 = Math.Min(site.Y0, v.Y); site.Y1 = Math.Max(site.Y1, v.Y);
                }
                foreach (int pi in site.Pads)
                    p.Pads[pi].Z = (p.OneBuilding ? p.Pads[pi].Base + (site.Ffl - lowest) : site.Ffl);
            }
            return sites;
        }

        /// <summary>Levels every pad (see Sites) and returns how many pads have no terrain
        /// under them to level by.</summary>
        public static int Settle(TopoParameters p)
        {
            int corners = 0;
            foreach (TopoPad pad in p.Pads)
                if (p.Place != TopoPlace.Keep && double.IsNaN(GroundUnder(p, Loop(pad), TopoPlace.Average))) corners++;
            Sites(p);
            return corners;
        }

        /// <summary>Ground level at (x, y) once the sites are built: a site's bottom inside the
        /// site, the pad level (less its fall) out to the pad edge, and past it by Edge —
        /// a retaining wall holding the pad level out to its face, stepped terraces, or a
        /// straight batter back to the natural ground.</summary>
        public static double Graded(TopoParameters p, double x, double y, List<TopoSite> sites)
        { return Graded(p, x, y, sites, At(p, x, y)); }
        static double Run(TopoParameters p, double z, double pz)
        {
            // Run is metres across per metre of height. Natural ground at or above the pad is cut
            // and uses BatterCut; ground below it is fill and uses Batter. Both have a 0.2 floor
            // so fill = sd / run never divides by zero.
            if (z >= pz) return Math.Max(0.2, p.BatterCut);
            return Math.Max(0.2, p.Batter);
        }
        public static double Graded(TopoParameters p, double x, double y, List<TopoSite> sites, double zNat)
        {
            double z = zNat;
            if (double.IsNaN(z)) return z;
            double wallT = Math.Max(0.05, p.WallT);
            double fall = Math.Max(0.0, Math.Min(0.1, p.Fall));
            foreach (TopoSite site in sites)
            {
                if (x < site.X0 || x > site.X1 || y < site.Y0 || y > site.Y1) continue;
                if (!SketchModel.Inside(site.Loop, new Pt2(x, y))) continue;
                // The first site that contains the point decides its height.
                return site.Bottom; // inside a site: its bottom
            }

            // Every site whose reach covers the point clamps z in turn. Each later site works on
            // the result of the earlier ones, so the order of sites can change the outcome where
            // reaches overlap.
            foreach (TopoSite site in sites)
            {
                // Reach is an upper bound on how far this site's slope can still differ from zNat.
                // Past it the clamp below cannot change z, so the bounding-box test only saves
                // work. The 0.5 m is slack.
                double reach = p.Margin + wallT
                    + (Math.Abs(zNat - site.Pad) + (p.Edge == EdgeTerraces ? Math.Max(0.2, p.TerraceH) : 0))
                    * Math.Max(Math.Max(0.2, p.BatterCut), Math.Max(0.2, p.Batter)) + 0.5;
                if (x < site.X0 - reach || x > site.X1 + reach || y < site.Y0 - reach || y > site.Y1 + reach) continue;
                double dOut = -HeightField.SignedDistance(new List<List<Pt2>> { site.Loop }, x, y);
                double sd = -HeightField.SignedDistance(site.PadEdge(p.Margin), x, y);
                if (sd <= 0) // at or inside the pad, after the fall
                {
                    // The pad falls away from the site edge at fall metres per metre, capped at 10
                    // %, out to Margin. With Margin 3 and fall 0.02, the outer pad edge is 6 cm
                    // below Pad.
                    z = site.Pad - fall * Math.Min(p.Margin, Math.Max(0, dOut));
                    continue;
                }
                double padZ = site.Pad - fall * p.Margin;
                if (p.Edge == EdgeWalls)
                {
                    // Walls mode: the pad level holds right up to the wall's outer face. Past it
                    // nothing is changed, so the wall takes the whole step.
                    if (-HeightField.SignedDistance(site.WallFace(p.Margin + wallT), x, y) <= 0) z = padZ;
                    continue;
                }
                double run = Run(p, zNat, padZ);
                double fill = sd / run;
                if (p.Edge == EdgeTerraces)
                {
                    double tread = Math.Max(0.2, p.TerraceH);
                    double band = run * tread;
                    double front = Math.Min(0.5 * tread, 0.45 * band);
                    int steps = (int)Math.Floor(sd / band);
                    double inBand = sd - steps * band;
                    // Terraces replace the straight batter with flat treads and steep fronts. Each
                    // band of run × tread metres stays at one height for its first band − front
                    // metres, then rises a full tread over the last front metres. With tread 1 and
                    // run 2: band 2, front 0.5. At sd 4.7 the fill is 2. At sd 3.8 it is 1 + 0.3 /
                    // 0.5 = 1.6.
                    fill = steps * tread + (inBand > band - front ? (inBand - (band - front)) / front * tread : 0);
                }
                // The ground may differ from padZ by at most fill at this distance. Beyond the
                // point where that limit reaches the natural ground, z is left unchanged.
                z = Math.Max(padZ - fill, Math.Min(padZ + fill, z));
            }
            return z;
        }

        /// <summary>The edit a terrain mesh needs for these sites: vertices inside each site's
        /// kept ring are deleted, vertices within a site's reach are moved to the graded
        /// height, and new points are added along rings around each site (fixed levels at
        /// the pad, graded beyond) and over the pad itself. Points within 2 cm of a kept
        /// vertex or an earlier added point are dropped.</summary>
        public static TopoEdit PlanEdit(TopoParameters p, List<TopoSite> sites, IList<P3> verts, Func<double, double, double> natural, List<List<Pt2>> boundary)
        {
            TopoEdit edit = new TopoEdit();
            if (sites.Count == 0) return edit;
            double wallT = Math.Max(0.05, p.WallT);
            double fall = Math.Max(0.0, Math.Min(0.1, p.Fall));
            double maxRun = Math.Max(Math.Max(0.2, p.BatterCut), Math.Max(0.2, p.Batter));
            bool insideBoundary(double x, double y)
            {
                // A point counts as inside only when it is more than 0.15 m in from the boundary.
                // With no boundary, every point counts.
                return boundary == null || boundary.Count == 0 || HeightField.SignedDistance(boundary, x, y) > 0.15;
            }
            List<P3> add = new List<P3>();
            List<List<Pt2>> keep = new List<List<Pt2>>();
            double[] reach = new double[sites.Count];
            for (int sIdx = 0; sIdx < sites.Count; sIdx++)
            {
                TopoSite site = sites[sIdx];
                List<List<Pt2>> ring = new List<List<Pt2>> { site.Loop };
                double padZ = site.Pad - fall * p.Margin;
                double grade = 0;
                // Grade is the largest gap between the natural ground and the pad edge level,
                // sampled at most every 2 m on a ring Margin + 2 m out.
                foreach (List<Pt2> lp in HeightField.Offset(ring, p.Margin + 2))
                    for (int i = 0; i < lp.Count; i++)
                    {
                        Pt2 a = lp[i], b = lp[(i + 1) % lp.Count];
                        int steps = Math.Max(1, (int)Math.Ceiling(SketchModel.Dist(a, b) / 2));
                        for (int k = 0; k < steps; k++)
                        {
                            double nat = natural(a.X + (b.X - a.X) * k / steps, a.Y + (b.Y - a.Y) * k / steps);
                            if (!double.IsNaN(nat)) grade = Math.Max(grade, Math.Abs(nat - padZ));
                        }
                    }
                // Reach: just past the wall, or out to where the batter meets the ground (terraces lag
                // the batter by up to one tread) — capped at 80 m.
                double horizon = reach[sIdx] = p.Edge == EdgeWalls ? p.Margin + wallT + 1
                    : Math.Min(80, p.Margin + (grade + (p.Edge == EdgeTerraces ? Math.Max(0.2, p.TerraceH) : 0)) * maxRun + 1);
                // Mesh vertices inside this ring are deleted. New points are only laid from this
                // ring outward and over the site.
                double inner = p.Edge == EdgeWalls ? p.Margin + wallT + 1 : p.Margin + 0.6;
                foreach (List<Pt2> lp in HeightField.Offset(ring, inner)) keep.Add(lp);

                // Rings to add points on: offset from the site edge, and a fixed level (NaN = graded).
                List<KeyValuePair<double, double>> rings = new List<KeyValuePair<double, double>>();
                // When the bottom differs from the pad level, two rings 3 cm either side of the
                // site edge give the mesh a near-vertical step between the two levels.
                if (Math.Abs(site.Bottom - site.Pad) > 0.01)
                {
                    rings.Add(new KeyValuePair<double, double>(-0.03, site.Bottom));
                    // fall × 0.03 matches the pad fall that Graded gives 3 cm out.
                    rings.Add(new KeyValuePair<double, double>(0.03, site.Pad - fall * 0.03));
                }
                else rings.Add(new KeyValuePair<double, double>(0, site.Pad));
                if (p.Margin > 0.1) rings.Add(new KeyValuePair<double, double>(p.Margin, padZ));
                if (p.Edge == EdgeWalls)
                {
                    rings.Add(new KeyValuePair<double, double>(p.Margin + wallT, double.NaN));
                    rings.Add(new KeyValuePair<double, double>(p.Margin + wallT + 0.5, double.NaN));
                    rings.Add(new KeyValuePair<double, double>(p.Margin + wallT + 1, double.NaN));
                }
                else
                {
                    // Rings are at least 0.5 m apart, and there are never more than about 40
                    // across the slope. For example, a horizon 9 m past the margin gives 9 / 40 =
                    // 0.225, so the gap is 0.5.
                    double gap = Math.Max(0.5, (horizon - p.Margin) / 40);
                    List<double> offsets = new List<double>();
                    for (double d = p.Margin + Math.Min(0.6, gap); d < horizon + 1e-6; d += gap) offsets.Add(d);
                    if (p.Edge == EdgeTerraces)
                    {
                        // Each terrace's toe and lip get a ring of their own; the even rings
                        // that fall on a cliff are dropped.
                        double tread = Math.Max(0.2, p.TerraceH);
                        List<double[]> cliffs = new List<double[]>();
                        List<double> edges = new List<double>();
                        foreach (double run in new double[] { Math.Max(0.2, p.BatterCut), Math.Max(0.2, p.Batter) })
                        {
                            double band = run * tread;
                            double front = Math.Min(0.5 * tread, 0.45 * band);
                            for (int n = 1; n < 400; n++)
                            {
                                // The toe and lip sit where Graded's band starts and ends its
                                // rise, n × band − front and n × band out from the pad edge. Both
                                // runs are used, because whether a point is cut or fill is only
                                // known per point.
                                double toe = p.Margin + n * band - front, lip = p.Margin + n * band;
                                if (toe > horizon + 1e-6) break;
                                edges.Add(toe);
                                edges.Add(lip);
                                cliffs.Add(new double[] { toe - 0.05, lip + 0.05 });
                            }
                        }
                        // Even rings within 5 cm of a cliff are dropped so they do not land midway
                        // up a terrace front.
                        offsets.RemoveAll(off => cliffs.Exists(zone => off > zone[0] && off < zone[1]));
                        offsets.AddRange(edges);
                        offsets.Sort();
                    }
                    double last = double.MinValue;
                    foreach (double off in offsets)
                    {
                        // Offsets less than 3 cm after the last kept one are skipped.
                        if (off - last < 0.03) continue;
                        last = off;
                        rings.Add(new KeyValuePair<double, double>(off, double.NaN));
                    }
                }
                foreach (KeyValuePair<double, double> r in rings)
                {
                    foreach (List<Pt2> lp in System.Math.Abs(r.Key) < 1e-9 ? ring : HeightField.Offset(ring, r.Key))
                    {
                        if (lp.Count < 3) continue;
                        double perim = 0;
                        for (int i = 0; i < lp.Count; i++) perim += SketchModel.Dist(lp[i], lp[(i + 1) % lp.Count]);
                        // Sample spacing is at least 0.5 m, with about 3000 points on a long ring.
                        // A 600 m perimeter gives span 0.5 and 1200 points.
                        double span = Math.Max(0.5, perim / 3000);
                        for (int i = 0; i < lp.Count; i++)
                        {
                            Pt2 a = lp[i], b = lp[(i + 1) % lp.Count];
                            int steps = Math.Max(1, (int)Math.Ceiling(SketchModel.Dist(a, b) / span));
                            for (int k = 0; k < steps; k++)
                            {
                                double x = a.X + (b.X - a.X) * k / steps, y = a.Y + (b.Y - a.Y) * k / steps;
                                if (!insideBoundary(x, y)) continue;
                                double nat = natural(x, y);
                                if (double.IsNaN(nat)) continue;
                                // A ring with a fixed level uses it as it is; a NaN level is
                                // graded from the natural height.
                                double dz = double.IsNaN(r.Value) ? Graded(p, x, y, sites, nat) : r.Value;
                                add.Add(new P3(x, y, dz));
                            }
                        }
                    }
                }
                // Fill the site itself at its bottom level.
                List<List<Pt2>> pad0 = HeightField.Offset(ring, -0.6);
                if (pad0.Count > 0)
                {
                    // Grid spacing is sqrt(area / 3000), at least 2 m. A 100 × 100 m site gives
                    // sqrt(3.33) = 1.83, so the spacing is 2.
                    double span = Math.Max(2, Math.Sqrt(Math.Max(1, (site.X1 - site.X0) * (site.Y1 - site.Y0)) / 3000));
                    for (double x = site.X0 + span / 2; x < site.X1; x += span)
                        for (double y = site.Y0 + span / 2; y < site.Y1; y += span)
                        {
                            bool inside = false;
                            foreach (List<Pt2> lp in pad0) if (SketchModel.Inside(lp, new Pt2(x, y))) { inside = true; break; }
                            if (!inside || !insideBoundary(x, y)) continue;
                            if (double.IsNaN(natural(x, y))) continue;
                            add.Add(new P3(x, y, site.Bottom));
                        }
                }
            }
            for (int i = 0; i < verts.Count; i++)
            {
                P3 v = verts[i];
                bool mine = false;
                foreach (List<Pt2> lp in keep) if (SketchModel.Inside(lp, new Pt2(v.X, v.Y))) { mine = true; break; }
                // Only a kept vertex more than 0.15 m inside the boundary is deleted. One nearer
                // the boundary is regraded instead.
                if (mine && insideBoundary(v.X, v.Y)) { edit.Delete.Add(i); continue; }
                bool near = false;
                for (int k = 0; k < sites.Count; k++)
                {
                    if (near) break;
                    TopoSite s = sites[k]; double R = reach[k];
                    near = v.X >= s.X0 - R && v.X <= s.X1 + R && v.Y >= s.Y0 - R && v.Y <= s.Y1 + R;
                }
                if (!near) continue;
                // The vertex's own Z serves as the natural height.
                double gz = Graded(p, v.X, v.Y, sites, v.Z);
                // Changes of 2 mm or less are not written.
                if (!double.IsNaN(gz) && Math.Abs(gz - v.Z) > 0.002) edit.Modify.Add(new KeyValuePair<int, double>(i, gz));
            }
            HashSet<long> taken = new HashSet<long>(LongKey.Instance);
            // Packs a point into a 2 cm cell key: the rounded x index in the high 32 bits, XOR the
            // rounded y index in the low. The y index goes through int then uint so a negative
            // index fills only the low word. For example, (1.00, 0.50) gives (50 << 32) ^ 25.
            Func<double, double, long> key = (x, y) => ((long)Math.Round(x / 0.02) << 32) ^ (uint)(int)(Math.Round(y / 0.02));
            HashSet<int> deleted = new HashSet<int>(edit.Delete);
            // Vertices about to be deleted do not block new points, so the rings can replace them.
            for (int i = 0; i < verts.Count; i++) if (!deleted.Contains(i)) taken.Add(key(verts[i].X, verts[i].Y));
            foreach (P3 v in add)
            {
                long k = key(v.X, v.Y); bool hit = false;
                // A point is dropped if any of the 3 x 3 cells around it is taken. Accepted points
                // are added to the taken set as they go, so the earlier entry in the list wins:
                // ring points in ring order first, then the site fill.
                for (int a = -1; a <= 1 && !hit; a++) for (int b = -1; b <= 1 && !hit; b++) hit = taken.Contains(key(v.X + a * 0.02, v.Y + b * 0.02));
                if (hit) continue;
                taken.Add(k);
                edit.Add.Add(v);
            }
            return edit;
        }

        /// <summary>The graded ground at every grid node (NaN where the terrain has none).</summary>
        public static double[] GradedGrid(TopoParameters p, List<TopoSite> sites)
        {
            double[] grid = new double[p.Nx * p.Ny];
            for (int j = 0; j < p.Ny; j++)
                for (int i = 0; i < p.Nx; i++)
                {
                    int k = j * p.Nx + i;
                    // Nodes with no natural height stay NaN.
                    grid[k] = double.IsNaN(p.Z[k]) ? double.NaN : Graded(p, p.X0 + i * p.Step, p.Y0 + j * p.Step, sites);
                }
            return grid;
        }

        /// <summary>The sites' retaining walls (only when Edge is walls): along the wall's centre
        /// line, split into spans of about 3 m; each span's bottom and top come from the pad
        /// and the natural ground just outside the wall, rounded to 250 mm. Spans shorter in
        /// height than RetainMin are left out; neighbouring spans with the same range join.
        /// Each wall is { x0, y0, x1, y1, bottom, top }.</summary>
        public static List<double[]> RetainingWalls(TopoParameters p, List<TopoSite> sites)
        {
            List<double[]> walls = new List<double[]>();
            if (p.Edge != EdgeWalls) return walls;
            foreach (TopoSite site in sites)
            {
                // The wall's centre line runs Margin + WallT / 2 out from the site. Only the first
                // loop of the offset is used.
                List<List<Pt2>> lines = HeightField.Offset(new List<List<Pt2>> { site.Loop },
                    p.Margin + Math.Max(0.05, p.WallT) / 2);
                if (lines.Count == 0) continue;
                List<Pt2> lp = lines[0];
                double padZ = site.Pad;
                double endHalf = Math.Max(0.05, p.WallT) / 2 + 0.06;
                for (int i = 0; i < lp.Count; i++)
                {
                    Pt2 a = lp[i], b = lp[(i + 1) % lp.Count];
                    double length = SketchModel.Dist(a, b);
                    int spans = Math.Max(1, (int)Math.Ceiling(length / 3.0));
                    // Unit normal to the edge. It is flipped for the other winding so the samples
                    // always fall on the same side of the loop.
                    double dx = (b.Y - a.Y) / Math.Max(1e-9, length), dy = -(b.X - a.X) / Math.Max(1e-9, length);
                    if (SketchModel.SignedArea(lp) < 0) { dx = -dx; dy = -dy; }
                    double[] open = null;
                    for (int s = 0; s < spans; s++)
                    {
                        double u0 = (double)s / spans, u1 = (double)(s + 1) / spans;
                        double x0 = a.X + (b.X - a.X) * u0, y0 = a.Y + (b.Y - a.Y) * u0;
                        double x1 = a.X + (b.X - a.X) * u1, y1 = a.Y + (b.Y - a.Y) * u1;
                        double lo = padZ, hi = padZ;
                        bool any = false;
                        for (int k = 0; k <= 4; k++)
                        {
                            // Five samples per span, taken endHalf off the centre line, which is 6
                            // cm beyond the wall face.
                            double x = x0 + (x1 - x0) * k / 4 + dx * endHalf, y = y0 + (y1 - y0) * k / 4 + dy * endHalf;
                            double nat = At(p, x, y);
                            if (double.IsNaN(nat)) continue;
                            any = true;
                            lo = Math.Min(lo, nat); hi = Math.Max(hi, nat);
                        }
                        if (!any || hi - lo < Math.Max(0.05, p.RetainMin))
                        {
                            if (open != null) { walls.Add(open); open = null; }
                            continue;
                        }
                        // The wall bottom is 0.4 m below the lowest sample and the top 0.15 m
                        // above the highest, each rounded outward to 250 mm. For example, lo
                        // 100.12 gives 99.5 and hi 102.3 gives 102.5.
                        double lo0 = Math.Floor((lo - 0.4) / 0.25) * 0.25, hi0 = Math.Ceiling((hi + 0.15) / 0.25) * 0.25;
                        // A span with the same rounded range only extends the open wall's end
                        // point.
                        if (open != null && Math.Abs(open[4] - lo0) < 1e-6 && Math.Abs(open[5] - hi0) < 1e-6) { open[2] = x1; open[3] = y1; }
                        else { if (open != null) walls.Add(open); open = new double[] { x0, y0, x1, y1, lo0, hi0 }; }
                    }
                    // The open wall is closed at the end of every edge, so walls never run round a
                    // corner.
                    if (open != null) walls.Add(open);
                }
            }
            return walls;
        }
        public static List<double[]> RetainingWalls(TopoParameters p) { return RetainingWalls(p, Sites(p)); }

        /// <summary>Each site's basement walls, half a wall inside its edge: one per edge
        /// longer than 0.1 m, from the site's bottom plus the slab up to its floor level.
        /// Each wall is { x0, y0, x1, y1, bottom, top }.</summary>
        public static List<double[]> BasementWalls(TopoParameters p, List<TopoSite> sites)
        {
            List<double[]> walls = new List<double[]>();
            if (p.Basements <= 0) return walls;
            double bwT = Math.Max(0.15, p.BasementWallT);
            {
                foreach (TopoSite site in sites)
                {
                    // Basement walls sit half a thickness inside the site edge. Only the first
                    // loop is used.
                    List<List<Pt2>> lines = HeightField.Offset(new List<List<Pt2>> { site.Loop }, -bwT / 2);
                    if (lines.Count == 0) continue;
                    List<Pt2> lp = lines[0];
                    for (int i = 0; i < lp.Count; i++)
                    {
                        Pt2 a = lp[i], b = lp[(i + 1) % lp.Count];
                        if (SketchModel.Dist(a, b) < 0.1) continue;
                        walls.Add(new[] { a.X, a.Y, b.X, b.Y, site.Bottom + Math.Max(0.1, p.SlabT), site.Ffl });
                    }
                }
            }
            return walls;
        }

        /// <summary>Cut & fill volumes in cubic metres, by the same rule the ground is graded
        /// with — per grid cell, natural to graded. Only the grid's own cells count.</summary>
        public static void Volumes(TopoParameters p, out double cut, out double fill)
        {
            List<TopoSite> sites = Sites(p);
            double[] graded = GradedGrid(p, sites);
            Volumes(p, graded, out cut, out fill);
        }
        /// <summary>Cut & fill from an already-graded grid, rather than re-grading the whole site.</summary>
        public static void Volumes(TopoParameters p, double[] graded, out double cut, out double fill)
        {
            cut = fill = 0;
            // Each node stands for one Step² cell. With Step 2, a 0.5 m difference is 2 m³.
            double cell = p.Step * p.Step;
            for (int k = 0; k < graded.Length; k++)
            {
                double nat = p.Z[k], gz = graded[k];
                if (double.IsNaN(nat) || double.IsNaN(gz)) continue;
                if (gz < nat) cut += (nat - gz) * cell; else fill += (gz - nat) * cell;
            }
        }

        /// <summary>Cut & fill per plot: each grid cell belongs to its nearest pad centroid, so
        /// the per-pad totals sum to the whole-site totals Volumes reports.</summary>
        public static void VolumesPerPad(TopoParameters p, double[] graded, out double[] cut, out double[] fill)
        {
            int n = p.Pads.Count;
            cut = new double[n]; fill = new double[n];
            if (n == 0) return;
            List<List<Pt2>> padLoops = new List<List<Pt2>>();
            foreach (TopoPad pad in p.Pads) padLoops.Add(Loop(pad));
            Pt2[] cen = new Pt2[n];
            for (int i = 0; i < n; i++)
                cen[i] = padLoops[i].Count > 0 ? SketchModel.Centroid(padLoops[i]) : new Pt2(0, 0);
            double cell = p.Step * p.Step;
            for (int j = 0; j < p.Ny; j++)
                for (int i = 0; i < p.Nx; i++)
                {
                    int k = j * p.Nx + i;
                    double nat = p.Z[k], gz = graded[k];
                    // Nodes the grading left unchanged need no owner.
                    if (double.IsNaN(nat) || double.IsNaN(gz) || Math.Abs(gz - nat) < 1e-6) continue;
                    double x = p.X0 + i * p.Step, y = p.Y0 + j * p.Step;
                    // Ties go to the lower pad index.
                    int owner = 0; double bd = double.MaxValue;
                    for (int c = 0; c < n; c++)
                    {
                        double d = (cen[c].X - x) * (cen[c].X - x) + (cen[c].Y - y) * (cen[c].Y - y);
                        if (d < bd) { bd = d; owner = c; }
                    }
                    if (gz < nat) cut[owner] += (nat - gz) * cell; else fill[owner] += (gz - nat) * cell;
                }
        }
        public static void VolumesPerPad(TopoParameters p, out double[] cut, out double[] fill)
        { VolumesPerPad(p, GradedGrid(p, Sites(p)), out cut, out fill); }

        /// <summary>The points of the graded ground: every grid node not too close to one of the
        /// sites' edge rings, graded, then the rings themselves sampled along their length —
        /// the pad edge, the site edge just inside (at the site's bottom) and outside, and the
        /// retaining wall's faces.</summary>
        public static List<P3> Points(TopoParameters p)
    {
        List<P3> pts = new List<P3>();
        List<TopoSite> sites = Sites(p);
        List<List<Pt2>> padLoop = new List<List<Pt2>>();
        // A fixed level per ring; NaN means the ring's points are graded.
        List<double> padZ = new List<double>();

        foreach (TopoSite s in sites)
        {
            List<List<Pt2>> lines = HeightField.Offset(new List<List<Pt2>> { s.Loop }, p.Margin);
            if (lines.Count > 0) { padLoop.Add(lines[0]); padZ.Add(double.NaN); }

            // Where the site's bottom lies off its pad level (or there is no margin), the site
            // edge gets a ring just inside at the bottom and one just outside, graded.
            if (Math.Abs(s.Bottom - s.Pad) > 0.05 || p.Margin < 0.05)
            {
                List<List<Pt2>> interior = HeightField.Offset(new List<List<Pt2>> { s.Loop }, -0.03);
                if (interior.Count > 0) { padLoop.Add(interior[0]); padZ.Add(s.Bottom); }
                List<List<Pt2>> exterior = HeightField.Offset(new List<List<Pt2>> { s.Loop }, 0.03);
                if (exterior.Count > 0) { padLoop.Add(exterior[0]); padZ.Add(double.NaN); }
            }

            if (p.Edge == EdgeWalls)
            {
                // Walls mode adds one ring 3 cm beyond the wall's outer face and one 2 cm inside
                // it.
                List<List<Pt2>> wall = HeightField.Offset(new List<List<Pt2>> { s.Loop },
                      p.Margin + Math.Max(0.05, p.WallT) + 0.03);
                if (wall.Count > 0) { padLoop.Add(wall[0]); padZ.Add(double.NaN); }

                List<List<Pt2>> wall2 = HeightField.Offset(new List<List<Pt2>> { s.Loop },
                      p.Margin + Math.Max(0.05, p.WallT) - 0.02);
                if (wall2.Count > 0) { padLoop.Add(wall2[0]); padZ.Add(double.NaN); }
            }
        }
        for (int j = 0; j < p.Ny; j++)
            for (int i = 0; i < p.Nx; i++)
            {
                double x = p.X0 + i * p.Step, y = p.Y0 + j * p.Step;
                if (double.IsNaN(p.Z[j * p.Nx + i])) continue;
                bool onCallout = false;
                foreach (List<Pt2> lp in padLoop)
                    if (Math.Abs(HeightField.SignedDistance(new List<List<Pt2>> { lp }, x, y)) < p.Step * 0.35) { onCallout = true; break; }
                if (onCallout) continue;
                double nat = Graded(p, x, y, sites);
                if (!double.IsNaN(nat)) pts.Add(new P3(x, y, nat));
            }
        // The rings themselves, sampled along every edge.
        for (int k = 0; k < padLoop.Count; k++)
        {
            List<Pt2> loop = padLoop[k];
            for (int i = 0; i < loop.Count; i++)
            {
                Pt2 a = loop[i], b = loop[(i + 1) % loop.Count];
                // Ring samples are half a Step apart, but never closer than 0.4 m.
                int steps = Math.Max(1, (int)Math.Ceiling(SketchModel.Dist(a, b) / Math.Max(0.4, p.Step * 0.5)));
                for (int s = 0; s < steps; s++)
                {
                    double x = a.X + (b.X - a.X) * s / steps, y = a.Y + (b.Y - a.Y) * s / steps;
                    // A fixed-level ring is only placed where the natural terrain has a height.
                    double z = double.IsNaN(padZ[k]) ? Graded(p, x, y, sites) : double.IsNaN(At(p, x, y)) ? double.NaN : padZ[k];
                    if (!double.IsNaN(z)) pts.Add(new P3(x, y, z));
                }
            }
        }
        return pts;
    }
    }
}
