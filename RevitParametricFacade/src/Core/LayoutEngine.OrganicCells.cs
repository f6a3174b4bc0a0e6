/*
 * Builds the panel geometry for organic facade styles on an L by H rectangle: Voronoi cells,
 * Delaunay triangles, hexagons, flow-aligned ovals, diagonal bars and sculpted fin profiles. Most
 * of them append `Piece` outlines to `lay.Pieces`, and the sculpted style appends `SculptFin`
 * profiles to `lay.Sculpt`. Seed points come either from `DenseSeeds`, which thins a staggered
 * lattice according to `PatternValue`, or from a jittered staggered grid. Voronoi cells are made
 * by clipping the rectangle with perpendicular bisectors of nearby seeds, found through a hashed
 * spatial grid. Each builder caps its lattice or element count so very large facades or tiny cells
 * stay bounded.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static partial class LayoutEngine
    {
        // ---------- Voronoi / organic cells ----------
        /// <summary>Dense field-biased seed coverage over an over-extended box (+2 cells each side).</summary>
        private static List<Pt2> DenseSeeds(FacadeParameters p, double L, double H, Random rnd, out double reach)
        {
            // Floors of 0.1 keep the later divisions by spacing finite when cell sizes are zero or
            // negative.
            double minW = Math.Max(0.1, p.CellWidth), minH = Math.Max(0.1, p.CellHeight);
            // Base lattice spacing is 0.45 of the smaller cell dimension. For example, CellWidth 1
            // and CellHeight 0.8 give 0.36.
            double bbAvg = Math.Min(minW, minH) * 0.45;
            // Lattice positions run from -0.5 spacing up to at least L + 0.5 spacing, so seeds
            // also lie just outside the rectangle and edge cells close properly.
            int wb = (int)Math.Ceiling(L / bbAvg) + 2, wh = (int)Math.Ceiling(H / bbAvg) + 2;
            // Caps the raw lattice near 40000 points by widening the spacing by 1/sqrt(ratio). For
            // example, 160000 points give sq = 0.5, which doubles bbAvg and roughly quarters the
            // count.
            if ((double)wb * wh > 40000) { double sq = Math.Sqrt(40000.0 / ((double)wb * wh)); bbAvg /= sq; wb = (int)Math.Ceiling(L / bbAvg) + 2; wh = (int)Math.Ceiling(H / bbAvg) + 2; }
            Random srnd; List<Pt2> seeds;
            // Up to six passes estimate the expected number of kept seeds and enlarge every length
            // until that estimate fits the budget.
            for (int shrink = 0; shrink < 6; shrink++)
            {
                // Reseeding on every pass makes each estimate draw the same random sequence, so
                // passes differ only by the spacing.
                srnd = new Random(p.Seed);
                double est = 0;
                for (int a = 0; a < wb; a++) for (int b = 0; b < wh; b++)
                {
                    double fx = (a - 1 + 0.5) * bbAvg + (b % 2 == 1 ? 0.5 * bbAvg : 0), fy = (b - 1 + 0.5) * bbAvg;
                    double v = PatternValue(p, Clamp(fx / L, 0, 1), Clamp(fy / H, 0, 1), srnd);
                    // Target cell size is interpolated from the larger minimum cell dimension at v
                    // = 0 toward the lattice spacing at v = 1.
                    double area = Lerp(Math.Max(minW, minH), bbAvg, Math.Pow(v, 0.8));
                    // The keep probability is (spacing/size)², and summing it gives the expected
                    // seed count. At v = 1 it is 1. With minimum size 1 and spacing 0.45 it falls
                    // to about 0.2 at v = 0.
                    est += (bbAvg / area) * (bbAvg / area);
                }
                // The budget is 5600 expected seeds, which is 0.14 of the 40000 lattice cap.
                if (est <= 40000 * 0.14) break;
                // Scaling every length by k leaves each keep probability unchanged but cuts the
                // lattice points by about k². For example, est = 22400 gives k = 2.04 and about
                // 5380 seeds.
                double k = Math.Sqrt(est / (40000 * 0.14)) * 1.02;
                minW *= k; minH *= k; bbAvg *= k;
                wb = (int)Math.Ceiling(L / bbAvg) + 2; wh = (int)Math.Ceiling(H / bbAvg) + 2;
            }
            // A separate generator with its own offset drives the thinning and jitter draws,
            // independent of the estimate passes.
            srnd = new Random(p.Seed * 7919 + 29);
            double jit = Clamp(p.Jitter, 0, 1);
            seeds = new List<Pt2>();
            for (int a = 0; a < wb; a++) for (int b = 0; b < wh; b++)
            {
                double fx = (a - 1 + 0.5) * bbAvg + (b % 2 == 1 ? 0.5 * bbAvg : 0), fy = (b - 1 + 0.5) * bbAvg;
                // This pass samples the pattern with the caller's `rnd` rather than `srnd`.
                double v = PatternValue(p, Clamp(fx / L, 0, 1), Clamp(fy / H, 0, 1), rnd);
                double area = Lerp(Math.Max(minW, minH), bbAvg, Math.Pow(v, 0.8));
                double keep = (bbAvg / area) * (bbAvg / area);
                // Bernoulli thinning: sparse-pattern areas keep fewer lattice points and so get
                // larger cells. A keep value of 1 or more always keeps the point.
                if (srnd.NextDouble() > keep) continue;
                // Jitter moves each seed by up to ±jit/2 spacing on each axis.
                seeds.Add(new Pt2(fx + (srnd.NextDouble() - .5) * jit * bbAvg, fy + (srnd.NextDouble() - .5) * jit * bbAvg));
            }
            // Reach is 2.5 times the larger (possibly enlarged) minimum cell dimension. Callers
            // use it as the neighbour search radius.
            reach = Math.Max(minW, minH) * 2.5;
            return seeds;
        }

        /// <summary>Voronoi cells clipped to the rectangle: each cell is the box clipped by the bisectors of its nearest neighbors. Grid-accelerated; neighbors ordered near→far with early exit. A cell reaching too far from its seed is rebuilt with a wider search.</summary>
        private static void BuildVoronoiDense(FacadeParameters p, double L, double H, FacadeLayout lay, bool screen, Random rnd)
        {
            double reach; List<Pt2> seeds = DenseSeeds(p, L, H, rnd, out reach);
            // With fewer than three seeds, no cells are emitted.
            if (seeds.Count < 3) return;
            double cell = reach / 2.0;                           // +-2 grid cells cover the reach radius
            Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>(LongKey.Instance);
            Func<double, double, long> key = (x, y) => ((long)Math.Floor(x / cell) + 100000L) * 1000003L + ((long)Math.Floor(y / cell) + 100000L);
            for (int i = 0; i < seeds.Count; i++) { long k = key(seeds[i].X, seeds[i].Y); List<int> lst; if (!grid.TryGetValue(k, out lst)) grid[k] = lst = new List<int>(); lst.Add(i); }
            List<Pt2> rect0 = new List<Pt2> { new Pt2(0, 0), new Pt2(L, 0), new Pt2(L, H), new Pt2(0, H) };
            // `GapX` is the full gap between panels. Each cell is later inset by half of it, so
            // two neighbouring cells together leave the whole gap.
            double half = Math.Max(0.0, p.GapX);
            for (int i = 0; i < seeds.Count; i++)
            {
                Pt2 s = seeds[i];
                // Seeds more than `reach` outside the rectangle are skipped because their cells
                // cannot reach it.
                if (s.X < -reach || s.Y < -reach || s.X > L + reach || s.Y > H + reach) continue;   // seed box only
                List<Pt2> cellPoly = new List<Pt2>(rect0);
                int cix = (int)Math.Floor(s.X / cell), ciy = (int)Math.Floor(s.Y / cell);
                List<KeyValuePair<double, int>> near = new List<KeyValuePair<double, int>>();
                for (int dx = -2; dx <= 2; dx++)
                {
                    for (int dy = -2; dy <= 2; dy++)
                    {
                        List<int> lst; if (!grid.TryGetValue((cix + dx + 100000L) * 1000003L + (ciy + dy + 100000L), out lst)) continue;
                        foreach (int j in lst)
                        {
                            if (j == i) continue;
                            double dsq = (seeds[j].X - s.X) * (seeds[j].X - s.X) + (seeds[j].Y - s.Y) * (seeds[j].Y - s.Y);
                            if (dsq < reach * reach) near.Add(new KeyValuePair<double, int>(dsq, j));
                        }
                    }
                }
                // Sorting nearest-first lets the closest bisectors shrink the cell early, so the
                // 25-clip cap below rarely cuts a relevant neighbour.
                near.Sort((u, v) => u.Key.CompareTo(v.Key));
                int cut = 0;
                foreach (KeyValuePair<double, int> nd in near)        // nearest-first order
                {
                    if (cellPoly.Count < 3) break;
                    // At most 25 bisectors are applied, because the post-increment test stops at
                    // the 26th.
                    if (cut++ > 24) break;                           // converged: bisectors stop changing the cell
                    Pt2 o = seeds[nd.Value];
                    // Keeps the side nearer to s, where (o−s)·p ≤ (|o|²−|s|²)/2. For example, s =
                    // (0,0) and o = (2,0) give 2x ≤ 2, which is x ≤ 1, the midpoint bisector.
                    cellPoly = ClipHalfPlane(cellPoly, o.X - s.X, o.Y - s.Y, ((s.X + o.X) * (o.X - s.X) + (s.Y + o.Y) * (o.Y - s.Y)) / 2);
                }
                // A cell extending near the search radius may have been shaped by neighbours
                // outside the candidate set, so `ClipCell` rebuilds it with three times the reach.
                if (cellPoly.Count >= 3 && FarFrom(cellPoly, s) > reach * 0.9)   // degenerate cell -> rebuild with wider search
                    cellPoly = ClipCell(seeds, i, grid, cell, reach * 3.0, 6, 80, rect0);
                // Cells that collapsed or have negligible area are dropped before the inset.
                if (cellPoly.Count < 3 || Math.Abs(SignedArea(cellPoly)) < 1e-4) continue;
                List<Pt2> panel = half > 0 ? Inset(cellPoly, half / 2) : cellPoly;
                if (panel.Count < 3 || Math.Abs(SignedArea(panel)) < 1e-4) continue;
                // The pattern is sampled at the inset panel's centroid, normalized by L and H.
                Pt2 c = Centroid(panel); double f = PatternValue(p, c.X / L, c.Y / H, rnd);
                OrganicPiece(p, lay, panel, screen, f);
            }
        }

        /// <summary>Delaunay triangle panels with a bounded CPU budget (6000-cap; optional field-biased seeds).</summary>
        private static void BuildOrganicTriangles(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            lay.Thickness = Math.Max(0.005, p.PanelDepth);               // host-built organic pieces need material thickness so Revit creates solids.
            Random rnd = new Random(p.Seed);
            List<Pt2> seeds;
            // Field density reuses the thinned `DenseSeeds` set. Otherwise the code uses a
            // jittered staggered grid with cell-size spacing.
            if (p.DensityByField)
                seeds = DenseSeeds(p, L, H, rnd, out _);
            else
            {
                double minW = Math.Max(0.1, p.CellWidth), minH = Math.Max(0.1, p.CellHeight);
                int wb = (int)Math.Ceiling(L / minW) + 2, wh = (int)Math.Ceiling(H / minH) + 2;
                // Caps the grid near 6000 points by scaling both spacings by the same factor.
                if ((double)wb * wh > 6000) { double sq = Math.Sqrt(6000.0 / ((double)wb * wh)); minW /= sq; minH /= sq; wb = (int)Math.Ceiling(L / minW) + 2; wh = (int)Math.Ceiling(H / minH) + 2; }
                Random jr = new Random(p.Seed * 7919 + 13); double jit = Clamp(p.Jitter, 0, 1);
                seeds = new List<Pt2>();
                for (int i = 0; i < wb; i++) for (int j = 0; j < wh; j++)
                        seeds.Add(new Pt2((i - 1 + 0.5) * minW + (j % 2 == 1 ? 0.5 * minW : 0) + (jr.NextDouble() - .5) * jit * minW,
                                          (j - 1 + 0.5) * minH + (jr.NextDouble() - .5) * jit * minH));
            }
            // Boundary points are spaced at the smaller cell dimension. They keep the
            // triangulation flush with the rectangle edges.
            double margin = Math.Max(0.1, Math.Min(p.CellWidth, p.CellHeight));
            // Top and bottom rows include both corners. For example, L = 3 and margin 1 give x =
            // 0, 1, 2, 3.
            for (double x = 0; x <= L + 1e-9; x += margin) { seeds.Add(new Pt2(x, 0)); seeds.Add(new Pt2(x, H)); }
            // Side points start at `margin` and stop below H, so the corners are not added twice.
            for (double y = margin; y < H; y += margin) { seeds.Add(new Pt2(0, y)); seeds.Add(new Pt2(L, y)); }
            List<int[]> tris = Delaunay.Triangulate(seeds, 6000);
            // `hasFrame` is true when a frame width is set or the output mode is anything other
            // than floating panels.
            bool hasFrame = p.FrameWidth > 0.001 || p.Output != OutputMode.FloatingPanels;
            double half = Math.Max(0.0, p.GapX);
            foreach (int[] t in tris)
            {
                List<Pt2> poly = new List<Pt2> { seeds[t[0]], seeds[t[1]], seeds[t[2]] };
                Pt2 c = Centroid(poly);
                // Triangles whose centroid lies outside the rectangle come from the out-of-bounds
                // lattice rows and are discarded.
                if (c.X < -1e-6 || c.Y < -1e-6 || c.X > L + 1e-6 || c.Y > H + 1e-6) continue;
                double area = Math.Abs(SignedArea(poly));
                double perim = Dist(poly[0], poly[1]) + Dist(poly[1], poly[2]) + Dist(poly[2], poly[0]);
                if (area < 3e-3) continue;
                // Rejects slivers by compactness. An equilateral triangle scores √3/36 ≈ 0.048, so
                // the 0.012 threshold removes only very thin triangles.
                if (area / (perim * perim) < 1.2e-2) continue;
                // Orienting the triangle first gives the inset a consistent winding whatever
                // vertex order the triangulation returned.
                List<Pt2> panel = half > 0 ? Inset(Orient(poly, true), half / 2) : Orient(poly, true);
                if (panel.Count < 3 || Math.Abs(SignedArea(panel)) < 1e-4) continue;
                OrganicPiece(p, lay, panel, hasFrame, PatternValue(p, Clamp(c.X / L, 0, 1), Clamp(c.Y / H, 0, 1), rnd));
            }
        }

        private static void BuildOrganicCells(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            lay.Thickness = Math.Max(0.005, p.PanelDepth);
            Random rnd = new Random(p.Seed);
            // Cell style is clamped to 0–4: 0 crystal lattice, 1 honeycomb, 2 halftone flow, 3
            // metaball, 4 concentric echo.
            int cs = Math.Max(0, Math.Min(4, p.CellStyle));
            if (cs == 2) { BuildHalftoneFlow(p, L, H, lay, rnd); return; } // frameless flow-aligned halftone

            double minW = Math.Max(0.1, p.CellWidth), minH = Math.Max(0.1, p.CellHeight);
            // Only style 1 uses hexagons. Styles 0, 3 and 4 use Voronoi cells.
            List<List<Pt2>> cells = cs == 1 ? HexCells(L, H, minW) : VoronoiCellsOf(p, L, H, rnd);
            double gx = Math.Max(0.0, p.GapX);
            // Frame width defaults to 0.06 when unset, with a floor of 0.01.
            double frame = Math.Max(0.01, p.FrameWidth > 0.001 ? p.FrameWidth : 0.06);

            for (int ci = 0; ci < cells.Count; ci++)
            {
                List<Pt2> poly = cells[ci];
                if (poly.Count < 3 || Math.Abs(SignedArea(poly)) < 1e-4) continue;
                List<Pt2> panel = Orient(poly, true);
                Pt2 c = Centroid(panel);
                double f = PatternValue(p, Clamp(c.X / L, 0, 1), Clamp(c.Y / H, 0, 1), rnd);
                // `z` is the pattern-driven relative size, kept within 0.05–1.
                double z = Clamp(Lerp(p.MinSize, p.MaxSize, f), 0.05, 1.0);

                switch (cs)
                {
                    case 3: // metaball blobs: smoothed bodies, sized by the pattern
                    {
                        List<Pt2> body = gx > 0 ? Inset(panel, gx / 2) : panel;
                        if (body.Count < 3) continue;
                        // Bodies scale between 0.5725 of the cell at z = 0.05 and full size at z =
                        // 1, then are smoothed.
                        body = Round(ScaleAbout(body, Centroid(body), Clamp(0.55 + 0.45 * z, 0.30, 1.0)), RoundPasses(p.Roundness));
                        if (body.Count < 3 || Math.Abs(SignedArea(body)) < 1e-4) continue;
                        // Depth runs from half the thickness at f = 0 to twice it at f = 1.
                        lay.Pieces.Add(new Piece { Outer = Orient(body, true), F = f, Depth = lay.Thickness * (0.5 + 1.5 * f) });
                        break;
                    }
                    case 4: // concentric echo: face cell + successively smaller, rounder, deeper rings toward the center
                    {
                        double fw = Math.Max(0.02, frame);
                        List<Pt2> core = gx > 0 ? Inset(panel, gx / 2) : panel;
                        // Each ring is the rounded core with the core inset by `fw` cut out as its
                        // hole. The core then moves a further 0.6·fw inward, which leaves a gap
                        // before the next ring. At most 12 rings are made.
                        for (int k = 0; k < 12; k++)
                        {
                            if (core.Count < 3) break;
                            List<Pt2> next = Inset(core, fw);
                            List<Pt2> roundC = Round(core, RoundPasses(p.Roundness));
                            // Inner rings get deeper. For example, with f = 0.5, ring 0 is 0.5
                            // thickness deep and ring 2 is 1.2 thickness deep.
                            double sectionDepth = lay.Thickness * (0.5 + 0.35 * k) * (0.6 + 0.8 * f);
                            // When the next inset collapses, the remaining core becomes a solid
                            // centre piece and the loop ends.
                            if (next.Count < 3 || Math.Abs(SignedArea(next)) < 4e-4) { lay.Pieces.Add(new Piece { Outer = Orient(roundC, true), F = f, Depth = sectionDepth }); break; }
                            List<Pt2> nextR = Round(next, RoundPasses(p.Roundness));
                            lay.Pieces.Add(new Piece { Outer = Orient(roundC, true), Hole = Orient(nextR, false), F = f, Depth = sectionDepth });
                            core = Inset(next, fw * 0.6);
                        }
                        break;
                    }
                    default: // Crystal Lattice (0) / Honeycomb (1) / fallback: framed section cells, small = smaller mesh
                    {
                        List<Pt2> cell = gx > 0 ? Inset(panel, gx / 2) : panel;
                        if (cell.Count < 3) continue;
                        // Larger cells get thinner frames: z = 1 gives 0.6 of the frame width and
                        // z = 0.05 gives 1.55.
                        double fw = frame * Clamp(1.6 - z, 0.35, 1.6);
                        List<Pt2> sharp = Inset(cell, fw);
                        // The opening shrinks further toward its centroid by 0.35 + 0.65·z, so
                        // small cells get a smaller mesh opening.
                        if (sharp.Count >= 3 && Math.Abs(SignedArea(sharp)) > 2e-4) sharp = ScaleAbout(sharp, Centroid(sharp), Clamp(0.35 + 0.65 * z, 0.20, 1.0));
                        // If no usable opening remains, the cell is emitted as a solid panel with
                        // no hole.
                        if (sharp.Count < 3 || Math.Abs(SignedArea(sharp)) < 2e-4)
                        {
                            lay.Pieces.Add(new Piece { Outer = Orient(cell, true), F = f });
                        }
                        else
                        {
                            sharp = Round(sharp, RoundPasses(p.Roundness));
                            lay.Pieces.Add(new Piece { Outer = Orient(cell, true), Hole = Orient(sharp, false), F = f });
                        }
                        break;
                    }
                }
            }
        }

        private static int RoundPasses(double r)
        {
            r = Clamp(r, 0, 1);
            // Maps roundness to 0–4 smoothing passes. For example, 0.5 gives 2 passes and 0.9
            // gives 4.
            return r < 0.05 ? 0 : r < 0.35 ? 1 : r < 0.60 ? 2 : r < 0.85 ? 3 : 4;
        }

        public static List<Pt2> Round(List<Pt2> poly, int passes)
        {
            List<Pt2> cur = poly;
            for (int i = 0; i < passes; i++)
            {
                // Smoothing stops once the polygon reaches 400 vertices. For example, a hexagon
                // goes 6 → 12 → 24 → 48 → 96.
                if (cur.Count < 3 || cur.Count >= 400) break;
                List<Pt2> next = new List<Pt2>(cur.Count * 2);
                int n = cur.Count;
                for (int k = 0; k < n; k++)
                {
                    Pt2 a = cur[k], b = cur[(k + 1) % n];
                    next.Add(new Pt2(0.75 * a.X + 0.25 * b.X, 0.75 * a.Y + 0.25 * b.Y));
                    next.Add(new Pt2(0.25 * a.X + 0.75 * b.X, 0.25 * a.Y + 0.75 * b.Y));
                }
                cur = next;
            }
            return cur;
        }

        private static List<List<Pt2>> HexCells(double L, double H, double w)
        {
            List<List<Pt2>> cells = new List<List<Pt2>>();
            // The circumradius w/√3 makes the pointy-top hexagon exactly w wide, and rows sit
            // 1.5·r apart so staggered rows interlock.
            double r = w / Math.Sqrt(3.0), colwid = 1.5 * r;
            int cols = (int)Math.Ceiling(L / w) + 2, rows = (int)Math.Ceiling(H / colwid) + 2;
            // Caps the hexagon count near 6000 by widening w and recomputing the dependent sizes.
            if ((double)cols * rows > 6000) { double sq = Math.Sqrt(6000.0 / ((double)cols * rows)); w /= sq; r = w / Math.Sqrt(3.0); colwid = 1.5 * r; cols = (int)Math.Ceiling(L / w) + 2; rows = (int)Math.Ceiling(H / colwid) + 2; }
            // Starting at −1 adds partial hexagons along the left and bottom edges. For row −1,
            // (row & 1) is 1, so that row is offset.
            for (int row = -1; row < rows; row++)
                for (int col = -1; col < cols; col++)
                {
                    double cx = col * w + ((row & 1) == 1 ? w / 2.0 : 0.0), cy = row * colwid;
                    List<Pt2> hex = new List<Pt2>();
                    for (int k = 0; k < 6; k++) { double ang = Math.PI / 6.0 + k * Math.PI / 3.0; hex.Add(new Pt2(cx + r * Math.Cos(ang), cy + r * Math.Sin(ang))); }
                    // The four half-plane clips keep x ≥ 0, x ≤ L, y ≥ 0 and y ≤ H.
                    hex = ClipHalfPlane(ClipHalfPlane(ClipHalfPlane(ClipHalfPlane(hex, -1, 0, 0), 1, 0, L), 0, -1, 0), 0, 1, H);
                    if (hex.Count >= 3 && Math.Abs(SignedArea(hex)) > 1e-4) cells.Add(hex);
                }
            return cells;
        }

        /// <summary>
        /// Returns rectangle-clipped Voronoi cells without gap insets, for `BuildOrganicCells` to
        /// shape. It uses the same neighbour and bisector scheme as `BuildVoronoiDense`.
        /// </summary>
        private static List<List<Pt2>> VoronoiCellsOf(FacadeParameters p, double L, double H, Random rnd)
        {
            double minW = Math.Max(0.1, p.CellWidth), minH = Math.Max(0.1, p.CellHeight);
            List<Pt2> seeds; double reach;
            if (p.DensityByField) seeds = DenseSeeds(p, L, H, rnd, out reach);
            else
            {
                int wb = (int)Math.Ceiling(L / minW) + 2, wh = (int)Math.Ceiling(H / minH) + 2;
                if ((double)wb * wh > 6000) { double sq = Math.Sqrt(6000.0 / ((double)wb * wh)); minW /= sq; minH /= sq; wb = (int)Math.Ceiling(L / minW) + 2; wh = (int)Math.Ceiling(H / minH) + 2; }
                Random jr = new Random(p.Seed * 7919 + 13); double jit = Clamp(p.Jitter, 0, 1);
                seeds = new List<Pt2>();
                for (int i = 0; i < wb; i++) for (int j = 0; j < wh; j++)
                        seeds.Add(new Pt2((i - 1 + 0.5) * minW + (j % 2 == 1 ? 0.5 * minW : 0) + (jr.NextDouble() - .5) * jit * minW,
                                          (j - 1 + 0.5) * minH + (jr.NextDouble() - .5) * jit * minH));
                // Reach follows the possibly-capped spacing, so neighbour search widens along with
                // the cells.
                reach = Math.Max(minW, minH) * 2.5;
            }
            var result = new List<List<Pt2>>();
            // Two seeds are enough here, since one bisector already splits the rectangle.
            if (seeds.Count < 2) return result;
            double cell = reach / 2.0;
            Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>(LongKey.Instance);
            for (int i = 0; i < seeds.Count; i++)
            {
                long k = ((long)Math.Floor(seeds[i].X / cell) + 100000L) * 1000003L + ((long)Math.Floor(seeds[i].Y / cell) + 100000L);
                List<int> lst; if (!grid.TryGetValue(k, out lst)) grid[k] = lst = new List<int>();
                lst.Add(i);
            }
            List<Pt2> rect0 = new List<Pt2> { new Pt2(0, 0), new Pt2(L, 0), new Pt2(L, H), new Pt2(0, H) };
            for (int i = 0; i < seeds.Count; i++)
            {
                Pt2 s = seeds[i];
                if (s.X < -reach || s.Y < -reach || s.X > L + reach || s.Y > H + reach) continue;
                int cix = (int)Math.Floor(s.X / cell), ciy = (int)Math.Floor(s.Y / cell);
                List<KeyValuePair<double, int>> near = new List<KeyValuePair<double, int>>();
                for (int a = -2; a <= 2; a++)
                    for (int b2 = -2; b2 <= 2; b2++)
                    {
                        List<int> lst; if (!grid.TryGetValue((cix + a + 100000L) * 1000003L + (ciy + b2 + 100000L), out lst)) continue;
                        foreach (int j in lst)
                        {
                            if (j == i) continue;
                            double d = (seeds[j].X - s.X) * (seeds[j].X - s.X) + (seeds[j].Y - s.Y) * (seeds[j].Y - s.Y);
                            if (d < reach * reach) near.Add(new KeyValuePair<double, int>(d, j));
                        }
                    }
                near.Sort((u, v) => u.Key.CompareTo(v.Key));
                List<Pt2> cellPoly = new List<Pt2>(rect0);
                int cut = 0;
                foreach (KeyValuePair<double, int> nd in near)
                {
                    // At most 25 bisectors per cell, matching `BuildVoronoiDense`.
                    if (cellPoly.Count < 3 || cut++ > 24) break;
                    Pt2 o = seeds[nd.Value];
                    cellPoly = ClipHalfPlane(cellPoly, o.X - s.X, o.Y - s.Y, ((s.X + o.X) * (o.X - s.X) + (s.Y + o.Y) * (o.Y - s.Y)) / 2);
                }
                if (cellPoly.Count >= 3 && FarFrom(cellPoly, s) > reach * 0.9)
                    cellPoly = ClipCell(seeds, i, grid, cell, reach * 3.0, 6, 80, rect0);
                if (cellPoly.Count >= 3 && Math.Abs(SignedArea(cellPoly)) > 1e-4) result.Add(cellPoly);
            }
            return result;
        }

        /// <summary>Frameless oval "cell" sections whose major axis follows the pattern ripple direction — smooth
        /// digitized relief.</summary>
        private static void BuildHalftoneFlow(FacadeParameters p, double L, double H, FacadeLayout lay, Random rnd)
        {
            // Oval centres form a staggered grid spaced one cell apart, with a floor of 0.05.
            double cw = Math.Max(0.05, p.CellWidth), ch = Math.Max(0.05, p.CellHeight);
            int cols = (int)Math.Ceiling(L / cw) + 1, rows = (int)Math.Ceiling(H / ch) + 1;
            // Caps the oval count near 8000 by scaling both spacings.
            if ((double)cols * rows > 8000) { double sq = Math.Sqrt(8000.0 / ((double)cols * rows)); cw /= sq; ch /= sq; cols = (int)Math.Ceiling(L / cw) + 1; rows = (int)Math.Ceiling(H / ch) + 1; }
            Random jr = new Random(p.Seed * 7919 + 41);
            // Jitter is limited to 30% of the setting so ovals stay near their grid positions.
            double jit = Clamp(p.Jitter, 0, 1) * 0.3;
            double d = 0.01;                                   // finite-difference step for the pattern gradient
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    // Odd rows shift by half a cell. Centres pushed outside the rectangle by the
                    // offset or jitter are skipped below.
                    double x = (c + 0.5 + (r & 1) * 0.5) * cw + (jr.NextDouble() - .5) * jit * cw;
                    double y = (r + 0.5) * ch + (jr.NextDouble() - .5) * jit * ch;
                    if (x < 0 || y < 0 || x > L || y > H) continue;
                    double nx = Clamp(x / L, 0, 1), ny = Clamp(y / H, 0, 1);
                    double f = PatternValue(p, nx, ny, rnd);
                    // Central differences in normalized coordinates estimate the pattern gradient.
                    double gx = PatternValue(p, Clamp(nx + d, 0, 1), ny, rnd) - PatternValue(p, Clamp(nx - d, 0, 1), ny, rnd);
                    double gy = PatternValue(p, nx, Clamp(ny + d, 0, 1), rnd) - PatternValue(p, nx, Clamp(ny - d, 0, 1), rnd);
                    // Converting to physical slope gives atan2(gy/H, gx/L), which equals
                    // atan2(gy·L, gx·H). Adding 90° aligns the major axis with the contour. A flat
                    // field gives a horizontal axis.
                    double ang = (Math.Abs(gx) + Math.Abs(gy) < 1e-9) ? 0 : Math.Atan2(gy * L, gx * H) + Math.PI / 2; // contour (flow) angle
                    double sz = Clamp(Lerp(p.MinSize, p.MaxSize, f), 0.02, 1.0);
                    // At full size the major diameter is 0.94 of the smaller spacing, which leaves
                    // a margin between neighbours.
                    double majorR = 0.47 * Math.Min(cw, ch) * (0.30 + 0.70 * sz);
                    // The minor/major ratio grows with size and roundness. With sz = 1, roundness
                    // 1 gives a circle and roundness 0 gives a ratio of about 0.49.
                    double minorR = majorR * Clamp(0.22 + 0.78 * Math.Pow(sz, 1.2) * (0.35 + 0.65 * Clamp(p.Roundness, 0, 1)), 0.15, 1.0);
                    // Ovals too thin to model are dropped.
                    if (minorR < 0.004) continue;
                    List<Pt2> oval = new List<Pt2>();
                    double ca = Math.Cos(ang), sa = Math.Sin(ang);
                    // A 28-vertex ellipse is rotated by the flow angle around its centre.
                    for (int v = 0; v < 28; v++)
                    {
                        double th = 2 * Math.PI * v / 28, ex = majorR * Math.Cos(th), ey = minorR * Math.Sin(th);
                        oval.Add(new Pt2(x + ex * ca - ey * sa, y + ex * sa + ey * ca));
                    }
                    oval = ClipHalfPlane(ClipHalfPlane(ClipHalfPlane(ClipHalfPlane(oval, -1, 0, 0), 1, 0, L), 0, -1, 0), 0, 1, H);
                    if (oval.Count >= 3 && Math.Abs(SignedArea(oval)) > 5e-5) lay.Pieces.Add(new Piece { Outer = Orient(oval, true), F = f });
                }
        }

        // ---------- Diagrid: intersecting diagonal beams ----------
        private static void BuildDiagrid(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            lay.Thickness = Math.Max(0.005, p.PanelDepth); // host-build panel material thickness
            // The beam angle is clamped to 15–89° from horizontal.
            double a = Clamp(p.DiagridAngle, 15, 89) * Math.PI / 180.0;
            // With perpendicular pitch CellWidth·sin(a), the lines cross any horizontal line
            // CellWidth apart.
            double pitch = Math.Max(0.1, p.CellWidth) * Math.Sin(a);
            List<Pt2> rect = new List<Pt2> { new Pt2(0, 0), new Pt2(L, 0), new Pt2(L, H), new Pt2(0, H) };
            Random rnd = new Random(p.Seed);
            // The two directions mirror the beams to form the crossing diagonal grid.
            foreach (int dir in new int[] { 1, -1 })
            {
                double nx = -Math.Sin(a) * dir, ny = Math.Cos(a);
                double s0 = double.MaxValue, s1 = double.MinValue;
                // Projecting the corners onto the normal gives the range of line offsets that
                // cross the rectangle.
                foreach (Pt2 q in rect) { double s = nx * q.X + ny * q.Y; s0 = Math.Min(s0, s); s1 = Math.Max(s1, s); }
                int n = (int)Math.Ceiling((s1 - s0) / pitch);
                // At most 3001 beams per direction.
                if (n > 3000) n = 3000;
                for (int i = 0; i <= n; i++)
                {
                    double c = s0 + i * pitch;
                    // The full-pitch strip is used only to sample the pattern at its centroid.
                    List<Pt2> bar = ClipHalfPlane(ClipHalfPlane(rect, nx, ny, c + pitch * 0.5), -nx, -ny, -(c - pitch * 0.5));
                    if (bar.Count < 3) continue;
                    Pt2 cc = Centroid(bar); double f = PatternValue(p, cc.X / L, cc.Y / H, rnd);
                    double w = Math.Max(0.01, p.BarWidth * Lerp(p.MinSize, p.MaxSize, f));
                    // The beam is a centred strip of width BarWidth·Lerp(MinSize, MaxSize, f), at
                    // least 0.01, clipped to the rectangle.
                    List<Pt2> narrow = ClipHalfPlane(ClipHalfPlane(rect, nx, ny, c + w / 2), -nx, -ny, -(c - w / 2));
                    if (narrow.Count < 3 || Math.Abs(SignedArea(narrow)) < 1e-4) continue;
                    lay.Pieces.Add(new Piece { Outer = Orient(narrow, true), F = f });
                }
            }
        }

        // ---------- Sculpted Depth Match ----------
        private static void BuildSculpted(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            // Vertical fins are distributed along L with profiles across H. Otherwise the roles
            // swap.
            bool v = p.Type == FacadeType.SculptedFins;
            double major = v ? L : H, minor = v ? H : L;
            double th = lay.Thickness = Math.Max(0.005, p.FinThickness);
            double spacing = Math.Max(th * 1.5, p.FinSpacing);
            // Fin count is the number that fit at the given spacing, kept within 2–3000. For
            // example, major 10, thickness 0.1 and spacing 1 give 10 fins.
            int count = Math.Max(2, Math.Min(3000, (int)Math.Floor((major - th) / spacing + 1e-9) + 1));
            // Fins are spread evenly so the first and last sit flush at th/2 and major − th/2. In
            // the example above, the step becomes 9.9/9 = 1.1.
            double step = (major - th) / (count - 1);
            // About six samples per unit of length, kept within 16–64.
            int samples = Math.Max(16, Math.Min(64, (int)(minor * 6)));
            Random rnd = new Random(p.Seed);
            for (int i = 0; i < count; i++)
            {
                double pos = th / 2 + i * step;
                // Each fin's sine is shifted by PhaseStep degrees times its index.
                double phase = i * p.PhaseStep * Math.PI / 180.0;
                List<Pt2> prof = new List<Pt2>();
                // The profile starts and ends at depth 0, so it closes into a polygon over the
                // fin's base line.
                prof.Add(new Pt2(0, 0));
                for (int s = 0; s <= samples; s++)
                {
                    double u = minor * s / samples;
                    double nx = v ? pos / L : u / L, ny = v ? u / H : pos / H;
                    double f;
                    if (p.Surface == KineticSurface.Sinusoidal)
                        f = 0.5 + 0.5 * Math.Sin(2 * Math.PI * p.Waves * u / minor + phase);
                    else f = SurfaceValue(p, nx, ny, p.PhaseStep * Math.PI / 180.0);
                    // A non-uniform pattern scales the surface value down where the pattern is
                    // weak.
                    if (p.Pattern != PatternType.Uniform) f *= PatternValue(p, nx, ny, rnd);
                    // Depth is interpolated between the fin minimum and maximum, with a floor of
                    // 0.02.
                    prof.Add(new Pt2(u, Math.Max(0.020, Lerp(p.FinMinDepth, p.FinMaxDepth, f))));
                }
                prof.Add(new Pt2(minor, 0));
                lay.Sculpt.Add(new SculptFin { Pos = pos, Profile = prof });
            }
        }
    }
}
