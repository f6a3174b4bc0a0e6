/*
 * Builds canopy geometry for three roof types: lotus petals around one column, a hexagonal cushion
 * roof on forked columns, and an elliptical ring roof on paired struts. It also holds a table of
 * named parameter presets, and tiles a parametric surface with perforated panels. Each builder
 * reads an OrganicParameters and appends to the shared OrganicResult lists: Main and Second
 * surfaces, Lines outlines, Tubes members and Tiles. Cushion meshes are sized by the shared Res
 * value. PerforatedShell writes the shared rotNow field for each tile before it calls HoleShape.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static partial class OrganicModel
    {
        /// <summary>lotus petals opening from a cup on a single column:</summary>
        private static void Lotus(OrganicParameters p, OrganicResult r)
        {
            // At least 3 petals. The cup radius where petals start is 2.6 column radii with a
            // floor of 0.6, so ColumnRadius 0.3 gives 0.78.
            int pet = Math.Max(3, p.Branches);
            double cupR = Math.Max(0.6, p.ColumnRadius * 2.6);
            double T = Math.Max(0.04, p.Thickness);

            // Twigs adds a second band of petals. It is shorter, raised and turned.
            int bands = p.Twigs ? 2 : 1;
            for (int b = 0; b < bands; b++)
            {
                // Size is floored at 2, and the second band is 0.62 as long: Size 5 gives petals
                // of 5 and 3.1.
                double len = Math.Max(2, p.Size) * (b == 0 ? 1 : 0.62);
                double petH0 = p.Height + b * 0.9;
                // Half a petal pitch (π/pet), so second-band petals sit midway between first-band
                // ones.
                double off = b * Math.PI / pet;
                for (int k = 0; k < pet; k++)
                {
                    double th0 = off + 2 * Math.PI * k / pet;
                    // Odd-numbered petals sit 0.3 higher. A petal's half-width can reach 1.08 ×
                    // π/pet, so neighbours overlap slightly, and the lift puts their surfaces at
                    // different heights.
                    double lift = (k % 2) * 0.3;
                    // s runs from 0 at the cup rim to 1 at the tip, and q runs from 0 to 1 across
                    // the petal.
                    Func<double, double, P3> sheet = (s, q) =>
                    {
                        double R = cupR + len * s;
                        // Angular half-width: about 0.35·π/pet·1.08 at the base, widest near
                        // mid-length and about 0.13 at the tip. The +0.01 keeps the tip from
                        // closing to a zero-width point.
                        double half = (Math.PI / pet) * 1.08 * Math.Pow(Math.Sin(Math.PI * (0.08 + 0.9 * s)), 0.75) + 0.01;
                        double th = th0 + (2 * q - 1) * half;
                        // Funnel lifts the tip by Funnel·0.5·s^1.7. Waves raises both side edges
                        // (q = 0 or 1) by up to Waves·0.6·s while the centre line q = 0.5 stays
                        // level, which cups the petal.
                        return new P3(R * Math.Cos(th), R * Math.Sin(th),
                            petH0 + lift + p.Funnel * 0.5 * Math.Pow(s, 1.7) + p.Waves * 0.6 * (2 * q - 1) * (2 * q - 1) * s);
                    };
                    // 20 samples along the petal and 12 across, with the constant thickness T.
                    r.Main.Add(Sheet(sheet, 20, 12, (s, q) => T, false, true));
                    // Two outline polylines per petal, one for each end (0 and 1) of the last
                    // argument.
                    r.Lines.Add(SheetEdge(sheet, 20, true, 0));
                    r.Lines.Add(SheetEdge(sheet, 20, true, 1));
                }
            }
            // The column runs from the ground to T below the petal base. Its second radius equals
            // cupR, so it flares to meet the petals.
            r.Tubes.Add(new Tube3(new P3(0, 0, 0), new P3(0, 0, p.Height - T), p.ColumnRadius, cupR));
        }

        /// <summary>hexagonal cushion roof over the outline, carried on forked columns:</summary>
        private static void Etfe(OrganicParameters p, OrganicResult r)
        {
            // Seeded, so the same Seed gives the same column scatter.
            var rnd = new Random(p.Seed);
            var ctx = new CanopyCtx { P = p, Rf = Math.Max(2, p.BranchSpread) };
            ctx.Cols = Spread(Math.Max(1, p.Columns), p.Width, p.Depth, rnd, 0.6);

            // Hexagons with circumradius cellSize and a vertex at the top. Columns are √3·cell
            // apart and rows 1.5·cell apart, the spacing of an offset hex grid.
            double cellSize = Math.Max(0.8, p.Size / 2.0);
            double dx = Math.Sqrt(3) * cellSize;
            double dy = 1.5 * cellSize;
            // Cushion bulge is 16% of the cell, never below 0.08.
            double glassT = Math.Max(0.08, cellSize * 0.16);
            double h = p.Height;
            // Two extra cells of margin so the outline edges are covered.
            int cols = (int)Math.Ceiling(p.Width / dx) + 2;
            int rows = (int)Math.Ceiling(p.Depth / dy) + 2;
            // Coarsens the grid 15% per pass until at most 2000 cells. Width 34, Depth 24, Size 4
            // gives cell 2, 12×10 = 120 cells, and no pass. The long cast keeps the product from
            // overflowing.
            while ((long)cols * rows > 2000)
            {
                cellSize *= 1.15;
                dx = Math.Sqrt(3) * cellSize;
                dy = 1.5 * cellSize;
                glassT = Math.Max(0.08, cellSize * 0.16);
                cols = (int)Math.Ceiling(p.Width / dx) + 2;
                rows = (int)Math.Ceiling(p.Depth / dy) + 2;
            }

            var joints = new Dictionary<string, Tube3>();
            var jointList = new List<P3>();
            for (int row = -rows / 2; row <= rows / 2; row++)
            {
                for (int col = -cols / 2; col <= cols / 2; col++)
                {
                    // Odd rows shift half a cell sideways. row & 1 is also 1 for negative odd
                    // rows, so the pattern holds on both sides of zero.
                    double cx = col * dx + ((row & 1) != 0 ? dx / 2 : 0);
                    double cy = row * dy;
                    // Only cells whose centre lies inside the canopy outline get a cushion.
                    if (ctx.Inside(cx, cy))
                    {
                        var c = new P3(cx, cy, h);
                        var rim = new P3[6];
                        for (int k = 0; k < 6; k++)
                        {
                            double ang = Math.PI / 2 + k * Math.PI / 3;
                            // The rim is shrunk to 98.5% so neighbouring cushions leave a small
                            // gap, while the joint tubes below use the full cell vertices.
                            rim[k] = new P3(cx + cellSize * 0.985 * Math.Cos(ang), cy + cellSize * 0.985 * Math.Sin(ang), h);
                        }
                        r.Second.Add(Cushion(c, rim, glassT));
                        // joints
                        for (int k = 0; k < 6; k++)
                        {
                            double a0 = Math.PI / 2 + k * Math.PI / 3, a1 = a0 + Math.PI / 3;
                            P3 j0 = new P3(cx + cellSize * Math.Cos(a0), cy + cellSize * Math.Sin(a0), h);
                            P3 j1 = new P3(cx + cellSize * Math.Cos(a1), cy + cellSize * Math.Sin(a1), h);
                            // The key is the edge midpoint rounded to a 0.1 grid (sum × 5 =
                            // midpoint × 10). An edge shared by two cells gives the same key, so
                            // it gets only one tube. A midpoint of (1.732, 0.5) becomes "17,5".
                            string key = Math.Round((j0.X + j1.X) * 5) + "," + Math.Round((j0.Y + j1.Y) * 5);
                            if (!joints.ContainsKey(key))
                                joints[key] = new Tube3(j0, j1, Math.Max(0.04, p.ColumnRadius * 0.3), Math.Max(0.04, p.ColumnRadius * 0.3));
                            // Holds every edge start vertex, duplicates included. It is used only
                            // for the column snapping below.
                            jointList.Add(j0);
                        }
                        // The first rim point is repeated so the outline polyline closes.
                        var closed = new List<P3>(rim);
                        closed.Add(rim[0]);
                        r.Lines.Add(closed);
                    }
                }
            }
            r.Tubes.AddRange(joints.Values);

            // Each column moves to the nearest hex vertex in plan. If no cell fell inside,
            // jointList is empty and the column keeps its scattered position.
            foreach (var col in ctx.Cols)
            {
                P3 nearest = new P3(col.X, col.Y, h); double bd = double.MaxValue;
                foreach (var jp in jointList)
                {
                    double dd = (jp.X - col.X) * (jp.X - col.X) + (jp.Y - col.Y) * (jp.Y - col.Y);
                    if (dd < bd) { bd = dd; nearest = jp; }
                }
                var trunk = new P3(nearest.X, nearest.Y, 0);
                // The trunk rises to 62% of the roof height and tapers to 0.85 of the column
                // radius.
                var cross = new P3(nearest.X, nearest.Y, h * 0.62);
                r.Tubes.Add(new Tube3(trunk, cross, p.ColumnRadius, p.ColumnRadius * 0.85));
                // Y-fork
                for (int k = 0; k < 3; k++)
                {
                    // Three branches 120° apart, turned 0.3 rad, each reaching 1.2 cells out and
                    // ending 0.05 under the roof plane.
                    double ang = k * 2 * Math.PI / 3 + 0.3;
                    r.Tubes.Add(new Tube3(cross,
                        new P3(nearest.X + cellSize * 1.2 * Math.Cos(ang), nearest.Y + cellSize * 1.2 * Math.Sin(ang), h - 0.05),
                        p.ColumnRadius * 0.6, p.ColumnRadius * 0.45));
                }
            }
        }

        /// <summary>inflated glass cushion over its hex rim:</summary>
        private static Mesh3 Cushion(P3 c, P3[] rim, double bulge)
        {
            var m = new Mesh3();
            // Res scales the tessellation. The rim has at least 1 sample per edge and the mesh at
            // least 2 rings.
            int perEdge = Math.Max(1, (int)Math.Round(4 * Res));
            int n = rim.Length * perEdge;
            int rings = Math.Max(2, (int)Math.Round(4 * Res));
            var R = new P3[n];
            // Resamples the rim. Each edge contributes perEdge points, counting its start but not
            // its end, so the n points go round once without duplicates.
            for (int k = 0; k < rim.Length; k++)
                for (int s = 0; s < perEdge; s++)
                {
                    double u = (double)s / perEdge;
                    var a = rim[k]; var b = rim[(k + 1) % rim.Length];
                    R[k * perEdge + s] = a * (1 - u) + b * u;
                }
            // Upper apex at +bulge and lower apex at −0.4·bulge, so the cushion is an asymmetric
            // lens.
            int top = m.Add(new P3(c.X, c.Y, c.Z + bulge));
            int bot = m.Add(new P3(c.X, c.Y, c.Z - bulge * 0.4));
            // Index 0 is left empty. The apexes act as ring 0, and rings 1..rings scale out to the
            // rim.
            var dome = new int[rings + 1][];
            var floor = new int[rings + 1][];
            for (int q = 1; q <= rings; q++)
            {
                double t = (double)q / rings;
                // Parabolic profile: full height at the centre and zero at the rim. With 4 rings,
                // e is 0.9375, 0.75, 0.4375 and 0.
                double e = 1 - t * t;
                dome[q] = new int[n]; floor[q] = new int[n];
                for (int k = 0; k < n; k++)
                {
                    P3 v = c + (R[k] - c) * t;
                    dome[q][k] = m.Add(new P3(v.X, v.Y, c.Z + bulge * e));
                    // On the outer ring both shells have e = 0, so the floor reuses the dome
                    // vertices and the two shells are joined along the rim.
                    floor[q][k] = q == rings ? dome[q][k] : m.Add(new P3(v.X, v.Y, c.Z - bulge * 0.4 * e));
                }
            }
            for (int k = 0; k < n; k++)
            {
                int k2 = (k + 1) % n;
                // The floor fans and quads use the reverse vertex order of the dome ones.
                m.Tri(top, dome[1][k], dome[1][k2]);
                m.Tri(bot, floor[1][k2], floor[1][k]);
                for (int q = 1; q < rings; q++)
                {
                    m.Quad(dome[q][k], dome[q + 1][k], dome[q + 1][k2], dome[q][k2]);
                    m.Quad(floor[q][k2], floor[q + 1][k2], floor[q + 1][k], floor[q][k]);
                }
            }
            FixOrientation(m);
            return m;
        }
        private static void Halo(OrganicParameters p, OrganicResult r)
        {
            // A and B are the semi-axes of the elliptical outline.
            double A = p.Width / 2, B = p.Depth / 2;
            // Band width is at most 80% of the smaller semi-axis and at least 1. Width 34, Depth
            // 26, Size 6 gives A = 17, B = 13 and w = 6.
            double w = Math.Max(1, Math.Min(p.Size, Math.Min(A, B) * 0.8));
            double T = Math.Max(0.05, p.Thickness);
            // Inner edge as a fraction of the outline scale: 1 − 6/13 ≈ 0.538 in that example. The
            // band is exactly w wide across the short axis and wider along the long one (about
            // 7.85 there).
            double rin = 1 - w / Math.Min(A, B);
            Func<double, double, P3> R = (u, v) =>
            {
                double th = 2 * Math.PI * u;
                double q = rin + (1 - rin) * v;
                // The Waves term gives three crests around the ring. The Funnel term is a parabola
                // across the band: zero mid-band and Funnel/16 at both edges.
                return new P3(A * q * Math.Cos(th), B * q * Math.Sin(th),
                    p.Height + p.Waves * Math.Sin(3 * th + 0.5) + p.Funnel * 0.25 * (v - 0.5) * (v - 0.5));
            };
            // 120 samples around the ring and 8 across it.
            r.Main.Add(Sheet(R, 120, 8, (u, v) => T, true, false));
            var o = new List<P3>(); var ii = new List<P3>();
            // 121 samples, with u = 1 repeating u = 0, so both edge polylines close.
            for (int k = 0; k <= 120; k++) { o.Add(R(k / 120.0, 1)); ii.Add(R(k / 120.0, 0)); }
            r.Lines.Add(o); r.Lines.Add(ii);
            // At least 3 supports, evenly spaced in the angle parameter, not by arc length.
            int cols = Math.Max(3, p.Columns);
            for (int i = 0; i < cols; i++)
            {
                double u = (double)i / cols;
                double q = rin + (1 - rin) * 0.5;
                // Each foot sits under the band centre line, pulled 4% toward the middle.
                var foot = new P3(A * q * 0.96 * Math.Cos(2 * Math.PI * u), B * q * 0.96 * Math.Sin(2 * Math.PI * u), 0);
                // Two struts per foot, ±0.018 of a turn (about 6.5°) apart, form a V. Each stops T
                // + 0.05 below the surface.
                foreach (double du in new[] { -0.018, 0.018 })
                {
                    var top = R(u + du, 0.5);
                    top = new P3(top.X, top.Y, top.Z - T - 0.05);
                    r.Tubes.Add(new Tube3(foot, top, p.ColumnRadius, p.ColumnRadius * 0.7));
                }
            }
        }

        /// <summary>Named canopy presets.</summary>
        private static Dictionary<string, OrganicParameters> CanopyPresets()
        {
            // Keys are display names. ArchPresets adds its entries to the same dictionary, and the
            // indexer overwrites any repeated name. Fields not set keep the OrganicParameters
            // defaults.
            var d = new Dictionary<string, OrganicParameters>();
            d["Organic · Tree of life canopy"] = new OrganicParameters { Kind = OrganicKind.TreeCanopy, Outline = CanopyOutline.Blob, Width = 34, Depth = 26, Height = 9, Columns = 4, Branches = 5, CellSize = 1.5, Opening = 0.82 };
            d["Organic · Single great tree"] = new OrganicParameters { Kind = OrganicKind.TreeCanopy, Outline = CanopyOutline.Circle, Width = 26, Depth = 26, Height = 12, Columns = 1, Branches = 7, BranchSpread = 7, Funnel = 3.5, CellSize = 1.7, Opening = 0.85, ColumnRadius = 0.7 };
            d["Organic · Petal grove"] = new OrganicParameters { Kind = OrganicKind.TreeCanopy, Outline = CanopyOutline.Petals, Width = 30, Depth = 30, Height = 8, Columns = 3, Branches = 4, CellSize = 1.4, Opening = 0.85, Waves = 0.9 };
            d["Parametric · Perforated funnel umbrellas"] = new OrganicParameters { Kind = OrganicKind.FunnelUmbrellas, Outline = CanopyOutline.Rectangle, Width = 36, Depth = 24, Height = 8, Columns = 6, BranchSpread = 5, Funnel = 3.2, CellSize = 1.2, Opening = 0.7, Roundness = 0.8, ColumnRadius = 0.3 };
            d["Parametric · Gold perforated wave street"] = new OrganicParameters { Kind = OrganicKind.WaveCanopy, Outline = CanopyOutline.WaveBand, Width = 60, Depth = 22, Height = 10, Columns = 5, Branches = 3, CellSize = 0.8, CellGradient = 0.3, Opening = 0.72, Waves = 1.2, MainMaterial = "Pelvatra - Brass", StructureMaterial = "Pelvatra - Brass" };
            d["Biomimicry · Cellular dome canopy"] = new OrganicParameters { Kind = OrganicKind.CellularShell, Outline = CanopyOutline.Circle, Width = 30, Depth = 22, Height = 7, CellSize = 1.6, CellGradient = 0.0, Opening = 0.7, Glass = true };
            d["Tensile · Sail flower"] = new OrganicParameters { Kind = OrganicKind.TensileSails, Outline = CanopyOutline.Circle, Width = 26, Depth = 26, Height = 8, Columns = 6, ColumnRadius = 0.16, MainMaterial = "Pelvatra - White Composite", StructureMaterial = "Pelvatra - Charcoal Metal" };
            d["Tensile · Sail row (car park / walkway)"] = new OrganicParameters { Kind = OrganicKind.TensileSails, Outline = CanopyOutline.Rectangle, Width = 40, Depth = 9, Height = 5.5, Columns = 5, Size = 8, ColumnRadius = 0.14, MainMaterial = "Pelvatra - White Composite", StructureMaterial = "Pelvatra - Charcoal Metal" };
            d["Timber · Flowing rib tunnel"] = new OrganicParameters { Kind = OrganicKind.RibVault, Width = 36, Depth = 10, Height = 5.5, Waves = 1.4, Spacing = 0.9, Thickness = 0.14, Funnel = 0.35, MainMaterial = "Pelvatra - Warm Timber", StructureMaterial = "Pelvatra - Charcoal Metal" };
            d["Timber · Glass rib vault"] = new OrganicParameters { Kind = OrganicKind.RibVault, Width = 30, Depth = 14, Height = 6.5, Waves = 0.4, Spacing = 1.6, Thickness = 0.2, Funnel = 0.5, Glass = true, MainMaterial = "Pelvatra - Warm Timber", StructureMaterial = "Pelvatra - Charcoal Metal" };
            d["Origami · Folded plate canopy"] = new OrganicParameters { Kind = OrganicKind.FoldedPlate, Width = 32, Depth = 14, Height = 6, Size = 4, Funnel = 1.2, Waves = 0.4, Columns = 8, Thickness = 0.12, ColumnRadius = 0.15, MainMaterial = "Pelvatra - White Composite", StructureMaterial = "Pelvatra - Charcoal Metal" };
            d["Origami · Diamond folds"] = new OrganicParameters { Kind = OrganicKind.FoldedPlate, Width = 28, Depth = 18, Height = 6.5, Size = 3, Funnel = 0.9, Waves = 0.0, Columns = 6, Thickness = 0.10, ColumnRadius = 0.14, MainMaterial = "Pelvatra - Champagne Aluminium", StructureMaterial = "Pelvatra - Charcoal Metal" };
            d["Futurism · Cantilever wing"] = new OrganicParameters { Kind = OrganicKind.CantileverWing, Width = 26, Depth = 12, Height = 5, Funnel = 2.5, Waves = 0.4, Columns = 3, Thickness = 0.18, ColumnRadius = 0.22, MainMaterial = "Pelvatra - White Composite", StructureMaterial = "Pelvatra - Charcoal Metal" };
            d["High-Tech · ETFE cushion roof"] = new OrganicParameters { Kind = OrganicKind.EtfeCushions, Outline = CanopyOutline.Blob, Width = 34, Depth = 24, Height = 7, Size = 4, Columns = 4, BranchSpread = 6, ColumnRadius = 0.22, SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - White Composite" };
            d["Minimalism · Halo ring"] = new OrganicParameters { Kind = OrganicKind.HaloRing, Width = 34, Depth = 26, Height = 5.5, Size = 6, Waves = 0.4, Funnel = 0.5, Columns = 10, Thickness = 0.35, ColumnRadius = 0.12, MainMaterial = "Pelvatra - White Composite", StructureMaterial = "Pelvatra - Charcoal Metal" };
            d["Futurism · Wave halo"] = new OrganicParameters { Kind = OrganicKind.HaloRing, Width = 40, Depth = 30, Height = 6, Size = 8, Waves = 1.4, Funnel = 1.5, Columns = 12, Thickness = 0.3, ColumnRadius = 0.12, MainMaterial = "Pelvatra - Champagne Aluminium", StructureMaterial = "Pelvatra - Charcoal Metal" };
            ArchPresets(d);
            return d;
        }

        /// <summary>
        /// Covers the surface <paramref name="Sc"/> (parameters in [0,1], u wrapping when
        /// <paramref name="round"/> is true) with perforated tiles, each carrying its own normal and thickness.
        /// </summary>
        private static void PerforatedShell(OrganicParameters p, OrganicResult r,
            Func<double, double, P3> Sc, bool round, double T)
        {
            // Estimates the surface's lengths in u and v from 24-segment polylines along the
            // centre lines v = 0.5 and u = 0.5. Both are floored at 0.5.
            double Lu = 0, Lv = 0;
            for (int k = 0; k < 24; k++)
            {
                Lu += (Sc(((double)k + 1) / 24, 0.5) - Sc((double)k / 24, 0.5)).Len;
                Lv += (Sc(0.5, ((double)k + 1) / 24) - Sc(0.5, (double)k / 24)).Len;
            }
            Lu = Math.Max(0.5, Lu);
            Lv = Math.Max(0.5, Lv);
            // The tile is at least 0.25, and grows by 15% until there are about 1600 tiles at
            // most. With Lu = 40, Lv = 20 and PerfCell 0.5, it ends at about 0.76 (about 1380
            // tiles).
            double tile = Math.Max(0.25, p.PerfCell);
            while (Lu / tile * (Lv / tile) > 1600) tile *= 1.15;

            // Scaled position -> surface point; outside [0,1] the closed direction wraps and the
            // open one clamps (the attractor still sees the true unclamped position).
            Func<double, double, P3> at = (x, y) => Sc(
                round ? ((x / Lu) % 1 + 1) % 1 : Cl01(x / Lu),
                Cl01(y / Lv));
            // Normal from central differences with a step of 5% of the smallest of tile, Lu and
            // Lv. A degenerate normal becomes +Z, and normals are flipped so Z is never negative.
            Func<double, double, P3> normAt = (x, y) =>
            {
                double d = Math.Min(tile, Math.Min(Lu, Lv)) * 0.05;
                var nd = Cross(at(x + d, y) - at(x - d, y), at(x, y + d) - at(x, y - d));
                if (nd.Len < 1e-12) return new P3(0, 0, 1);
                nd = nd.Unit;
                return nd.Z < 0 ? nd * -1.0 : nd;
            };
            // The seed is scaled and offset so this stream differs from new Random(p.Seed) in the
            // builders above.
            var rnd = new Random(p.Seed * 11 + 3);
            // Target number of boundary samples per tile.
            int n = 32;
            // Only built when CloseOn is set. Its Factor later scales each tile's opening.
            var cq = p.CloseOn ? ClosingLines.Prepare(p.CloseLines, Lu, Lv) : null;
            // Unit light vector 62° above the horizontal, leaning toward −Y.
            var lightDir = new P3(0, -Math.Cos(62 * Math.PI / 180), Math.Sin(62 * Math.PI / 180));
            double lLo = double.MaxValue, lHi = double.MinValue;
            // Only for the solar driver: it samples exposure on a 17×17 grid to find its range, so
            // each tile's exposure can be mapped to 0..1.
            if (p.PerfDriver == 12)
                for (int i = 0; i <= 16; i++)
                    for (int j = 0; j <= 16; j++)
                    {
                        var nm = normAt(Lu * i / 16.0, Lv * j / 16.0);
                        double l = Math.Max(0, nm.X * lightDir.X + nm.Y * lightDir.Y + nm.Z * lightDir.Z);
                        lLo = Math.Min(lLo, l); lHi = Math.Max(lHi, l);
                    }

            // Tile polygons lie in the scaled plane, where x runs 0..Lu and y runs 0..Lv.
            foreach (var poly in PerfTiles(p.PerfTile, tile, Lu, Lv, round, rnd))
            {
                var ctr = SketchModel.Centroid(poly);
                // On open surfaces, tiles whose centroid lies more than 0.2 tile beyond the range
                // are skipped. Round surfaces keep all tiles because u wraps.
                if (!round && (ctr.X < -tile * 0.2 || ctr.X > Lu + tile * 0.2
                               || ctr.Y < -tile * 0.2 || ctr.Y > Lv + tile * 0.2)) continue;
                double nu = ctr.X / Lu, nv = ctr.Y / Lv;

                // v is the opening driver in 0..1, and it is later mapped between PerfMin and
                // PerfMax.
                double v;
                switch (p.PerfDriver)
                {
                    case 0: // point attractor
                        // Distances are in scaled units. prox is 1 at the attractor and falls to 0
                        // at PerfAttR × the longer length (at least 0.5), then it is
                        // smoothstepped.
                        double da = (nu - p.PerfAttX) * Lu, db = (nv - p.PerfAttY) * Lv;
                        double prox = 1.0 - Math.Sqrt(da * da + db * db)
                                               / Math.Max(0.5, p.PerfAttR * Math.Max(Lu, Lv));
                        prox = Math.Max(0, prox);
                        v = prox * prox * (3 - 2 * prox);
                        break;
                    case 1: v = nv; break; // gradient along v
                    // Diagonal stripes: PerfFreq cycles along u and 0.6·PerfFreq along v.
                    case 2: v = 0.5 + 0.5 * Math.Sin(2 * Math.PI * (p.PerfFreq * nu + 0.6 * p.PerfFreq * nv)); break;
                    // Value noise, contrast stretched ×1.8 about 0.5 and clamped.
                    case 3: v = Math.Max(0, Math.Min(1, 0.5 + 1.8 * (VNoise(nu * p.PerfFreq * 4, nv * p.PerfFreq * 4, p.Seed) - 0.5))); break;
                    case 4: v = 1.0 - ImagePattern.Value(p.PerfImage, nu, nv, Lu / Lv, 0, 1.0, 1.2); break;
                    case 6: v = nu; break;
                    case 7:
                        double da2 = (nu - 0.5) * Lu, db2 = (nv - 0.5) * Lv;
                        // Distance from the centre, normalised by half the diagonal, so it reaches
                        // 1 at the corners.
                        v = Math.Min(1, Math.Sqrt(da2 * da2 + db2 * db2) / (0.5 * Math.Sqrt(Lu * Lu + Lv * Lv)));
                        break;
                    case 8: // distance from the edges
                        // Distance to the nearest edge over half the shorter length,
                        // smoothstepped: 0 at the edges and 1 in the middle.
                        double d8 = Math.Min(Math.Min(ctr.X, Lu - ctr.X), Math.Min(ctr.Y, Lv - ctr.Y));
                        v = Math.Max(0, Math.Min(1, d8 / (0.5 * Math.Min(Lu, Lv))));
                        v = v * v * (3 - 2 * v);
                        break;
                    // Hash of the centroid in hundredths and the Seed, so equal positions give
                    // equal values.
                    case 9: v = Hash((int)Math.Round(ctr.X * 100), (int)Math.Round(ctr.Y * 100), p.Seed); break;
                    case 10: // concentric rings around the attractor
                        double d10 = (nu - p.PerfAttX) * Lu, e10 = (nv - p.PerfAttY) * Lv;
                        double rr10 = Math.Sqrt(d10 * d10 + e10 * e10);
                        // Ring period is tile·3.5/PerfFreq, with PerfFreq floored at 0.2 and the
                        // period at 0.5. Tile 0.5 and frequency 1 give 1.75.
                        v = 0.5 + 0.5 * Math.Cos(2 * Math.PI * rr10 / Math.Max(0.5, tile * 3.5 / Math.Max(0.2, p.PerfFreq)));
                        break;
                    case 11: // spiral around the attractor
                        double u11 = (nu - p.PerfAttX) * Lu, w11 = (nv - p.PerfAttY) * Lv;
                        double rr2 = Math.Sqrt(u11 * u11 + w11 * w11);
                        double a11 = Math.Atan2(w11, u11);
                        // The angle is doubled, which gives two spiral arms.
                        v = 0.5 + 0.5 * Math.Sin(a11 * 2 + 2 * Math.PI * rr2 / Math.Max(0.5, tile * 4.0 / Math.Max(0.2, p.PerfFreq)));
                        break;
                    case 12: // solar exposure: panels facing the light get smaller holes
                        var nm12 = normAt(ctr.X, ctr.Y);
                        double l12 = Math.Max(0, nm12.X * lightDir.X + nm12.Y * lightDir.Y + nm12.Z * lightDir.Z);
                        // The most-lit tile maps to 0 and the least-lit to 1. A flat surface with
                        // no range gives 0.5.
                        v = (lHi - lLo) > 1e-6 ? 1.0 - (l12 - lLo) / (lHi - lLo) : 0.5;
                        break;
                    default: v = 1.0; break;
                }
                if (p.PerfInvert) v = 1.0 - v;
                // target is the hole radius as a fraction of the distance from the centroid to the
                // tile edge.
                double target = p.PerfMin + (p.PerfMax - p.PerfMin) * v;
                if (cq != null)
                {
                    // The closing factor is read at the wrapped u position, converted back to
                    // scaled units.
                    double scale = cq.Factor(((round ? ((nu % 1) + 1) % 1 : nu)) * Lu, nv * Lv);
                    target *= scale;
                }

                var outerXY = new List<Pt2>(n);
                var holeXY = new List<Pt2>(n);
                // rotNow is set to this tile's hole rotation before any HoleShape call below.
                double holeAng = p.PerfRot * Math.PI / 180.0; rotNow = holeAng;
                var angs = new List<double>();
                // Sorted vertex angles around the centroid. The gaps between them receive samples
                // in proportion to their size, so every corner is hit and about n samples result.
                // A square gets 4 × 8 = 32.
                foreach (var q in poly) angs.Add(Math.Atan2(q.Y - ctr.Y, q.X - ctr.X));
                angs.Sort();
                var sample = new List<double>();
                for (int k = 0; k < angs.Count; k++)
                {
                    // The last gap wraps past 2π back to the first vertex.
                    double a0 = angs[k], a1 = k + 1 < angs.Count ? angs[k + 1] : angs[0] + Math.PI * 2;
                    int m = Math.Max(1, (int)Math.Round(n * (a1 - a0) / (Math.PI * 2)));
                    for (int s = 0; s < m; s++) sample.Add(a0 + (a1 - a0) * s / m);
                }
                foreach (double a in sample)
                {
                    // Distance from the centroid to the tile boundary along angle a. A zero hit
                    // drops the whole tile.
                    double rOut = RayHit(poly, ctr, a);
                    if (rOut <= 1e-6) { outerXY = null; break; }
                    outerXY.Add(new Pt2(ctr.X + rOut * Math.Cos(a), ctr.Y + rOut * Math.Sin(a)));
                    // The hole radius uses target clamped to 0.02..0.94, then it is capped to
                    // leave a rim of at least max(0.02, PerfRim), with a floor of 0.005. With rOut
                    // 0.4, target 0.5, shape 1 and rim 0.05, the hole radius is 0.2.
                    double rIn = Math.Max(0.02, Math.Min(0.94, target)) * rOut
                                 * HoleShape(p.PerfHole, a - holeAng, poly, ctr, rOut);
                    rIn = Math.Min(rIn, rOut - Math.Max(0.02, p.PerfRim));
                    holeXY.Add(new Pt2(ctr.X + Math.Max(0.005, rIn) * Math.Cos(a),
                                       ctr.Y + Math.Max(0.005, rIn) * Math.Sin(a)));
                }
                if (outerXY == null) continue;

                // One normal per tile, taken at the centroid. All tiles share the thickness T.
                var tl = new Tile3 { Outer = new List<P3>(n), Hole = new List<P3>(n), N = normAt(ctr.X, ctr.Y), T = T };
                // Openings below 0.03 give a solid tile whose Hole is null, not an empty list.
                bool solid = target < 0.03;
                // Outline points are lifted onto the surface through at, so they wrap or clamp
                // like the tile centres.
                foreach (var q in outerXY) tl.Outer.Add(at(q.X, q.Y));
                if (!solid)
                {
                    foreach (var q in holeXY) tl.Hole.Add(at(q.X, q.Y));
                }
                else tl.Hole = null;
                r.Tiles.Add(tl);
            }
        }

        private static double Cl01(double v)
        {
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        /// <summary>
        /// Value noise: Hash values at the four surrounding lattice points are blended bilinearly
        /// with smoothstep weights. Floor keeps the cell correct for negative inputs, and the
        /// result stays between the smallest and largest of the four values.
        /// </summary>
        private static double VNoise(double x, double y, int seed)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            double sx = fx * fx * (3 - 2 * fx), sy = fy * fy * (3 - 2 * fy);
            double v00 = Hash(x0, y0, seed), v10 = Hash(x0 + 1, y0, seed);
            double v01 = Hash(x0, y0 + 1, seed), v11 = Hash(x0 + 1, y0 + 1, seed);
            return (v00 + (v10 - v00) * sx) * (1 - sy) + (v01 + (v11 - v01) * sx) * sy;
        }
    }
}
