/*
 * Trims a finished facade layout to a region, mirrors a layout across a vertical line, and
 * registers named parameter presets. ApplyRegion filters pieces and plates with a tolerant
 * point-in-region test. It clips the pieces that can be cut using a Clipper2 intersection, and
 * splits fins and sculpted-fin profiles into the spans where their axis line crosses the region,
 * using LineIntervals and Intersect. MirrorU reflects every layout element in place about u = L,
 * and MirrorRects and MirrorRegion return mirrored copies of rectangle lists and regions.
 * AddNewPresets writes into a name-keyed dictionary, so a repeated key overwrites the earlier
 * entry.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    public static partial class LayoutEngine
    {
        #region Opening-aware layout — FINs (region lines) and SCULPT (half-planes)

        // spans where the line at coordinate c lies inside the region
        private static List<double[]> LineIntervals(List<List<Pt2>> region, bool vertical, double c)
        {
            // Collects the crossing coordinates of the line with every edge of every ring. Outer
            // rings and holes are treated alike, so the sorted crossings alternate in and out by
            // the even-odd rule. Example with vertical = true, c = 2 and the square
            // (0,0),(4,0),(4,3),(0,3): u is X, and only the edges (4,0)-(0,0) and (0,3)-(4,3)
            // straddle X = 2. They give v = 0 and v = 3, so the result is the single span [0,3].
            List<double> xs = new List<double>();
            foreach (List<Pt2> r in region)
                for (int i = 0, j = r.Count - 1; i < r.Count; j = i++)
                {
                    double pu = vertical ? r[i].X : r[i].Y, pv = vertical ? r[i].Y : r[i].X;
                    double qu = vertical ? r[j].X : r[j].Y, qv = vertical ? r[j].Y : r[j].X;
                    // The one-sided test (<= c) counts a vertex lying exactly on the line only
                    // once. It is also false for an edge parallel to the line (pu == qu), so the
                    // division below never divides by zero.
                    if ((pu <= c) != (qu <= c))
                        xs.Add(pv + (c - pu) * (qv - pv) / (qu - pu));
                }
            // Sorting puts crossings from different rings in order along the line, so a hole
            // inside an outer ring splits that ring's span into two.
            xs.Sort();
            List<double[]> ivs = new List<double[]>();
            // Consecutive sorted crossings form inside spans. If the count is odd, the last
            // crossing is ignored.
            for (int i = 0; i + 1 < xs.Count; i += 2) ivs.Add(new[] { xs[i], xs[i + 1] });
            return ivs;
        }
        /// <summary>
        /// Clamps each span to [lo, hi] and keeps only results longer than 0.05. Spans wholly
        /// outside the range come out with h &lt; l and drop too. Example: [1,5] clamped to [2,4.5]
        /// gives [2,4.5], while [4.96,6] clamped at hi = 5 gives length 0.04 and is dropped.
        /// </summary>
        private static List<double[]> Intersect(List<double[]> a, double lo, double hi)
        {
            // The input order is preserved, so sorted spans from LineIntervals stay sorted.
            List<double[]> raw = new List<double[]>();
            foreach (double[] iv in a)
            {
                double l = Math.Max(iv[0], lo), h = Math.Min(iv[1], hi);
                if (h - l > 0.05) raw.Add(new[] { l, h });
            }
            return raw;
        }
        private static void ApplyRegion(FacadeLayout lay, List<List<Pt2>> region)
        {
            // A point that fails InRegion is still kept when both probes 0.004 either side of it
            // along X, or both along Y, pass. This tolerance applies to every keep test below.
            Func<double, double, bool> KeepP = (x, y) =>
                InRegion(region, x, y)
                || (InRegion(region, x + 0.004, y) && InRegion(region, x - 0.004, y))
                || (InRegion(region, x, y + 0.004) && InRegion(region, x, y - 0.004));

            // 1) pieces: keep whole ones, clip the rest to the region
            List<Piece> newPieces = new List<Piece>();
            // Clipper form of the region, built lazily on the first piece that actually needs
            // clipping and reused for all later ones.
            PathsD pathsD = null;
            foreach (Piece pc in lay.Pieces)
            {
                // Pieces with a Holes list, every piece of a LaserScreen, and every piece when
                // CutPlates is set can be cut to the region. All other pieces are either kept
                // whole or dropped.
                if (pc.Holes != null || lay.Type == FacadeType.LaserScreen || lay.CutPlates)
                {
                    bool inside = true;
                    // A piece whose outer corners all pass KeepP is kept unchanged, which avoids
                    // running the clipper on it.
                    foreach (Pt2 p in pc.Outer) if (!KeepP(p.X, p.Y)) { inside = false; break; }
                    if (inside) { newPieces.Add(pc); continue; }
                    if (pathsD == null)
                    {
                        pathsD = new PathsD();
                        foreach (List<Pt2> r in region)
                        {
                            PathD pd = new PathD();
                            foreach (Pt2 p in r) pd.Add(new PointD(p.X, p.Y));
                            pathsD.Add(pd);
                        }
                    }
                    // Adds whatever ClipPlate returns for the intersection with the region, which
                    // may be several pieces or none.
                    newPieces.AddRange(ClipPlate(pc, pathsD, ClipType.Intersection));
                }
                else
                {
                    bool inside = true;
                    foreach (Pt2 p in pc.Outer) if (!KeepP(p.X, p.Y)) { inside = false; break; }
                    // For a whole-or-nothing piece, corner tests alone can miss a concave notch in
                    // the region. The centroid must also be inside unless the piece has a single
                    // Hole. Example: all four corners of a piece can lie inside an L-shaped region
                    // while its centroid falls in the missing corner, and then it is dropped.
                    if (inside)
                    {
                        Pt2 c = Centroid(pc.Outer);
                        inside = InRegion(region, c.X, c.Y) || pc.Hole != null;
                    }
                    if (inside) newPieces.Add(pc);
                }
            }
            // Replaces the list instead of editing it during the loop above.
            lay.Pieces = newPieces;
            List<Plate> np = new List<Plate>();
            // Plates are never clipped. Every point must pass KeepP using X and Y only, and Z
            // plays no part.
            foreach (Plate pl in lay.Plates)
            {
                bool inside = true;
                foreach (P3 p in pl.Pts) if (!KeepP(p.X, p.Y)) { inside = false; break; }
                if (inside) np.Add(pl);
            }
            lay.Plates = np;

            // 2) FINS (VerticalFins: lines {u} over wallHeight; otherwise lines {v} over length)
            bool byU = lay.Type == FacadeType.VerticalFins;
            // Each fin is replaced by one fin per region span along its line, so a fin crossing an
            // opening becomes two, and a fin wholly outside disappears.
            List<Fin> nf = new List<Fin>();
            foreach (Fin fi in lay.Fins)
            {
                // VerticalFins lie on lines of constant u and run over the wall height. Other fin
                // types lie on lines of constant v and run over the wall length.
                double range = byU ? lay.WallHeight : lay.WallLength;
                // A negative A1 means the fin runs to the end of the range. Example: WallHeight 3,
                // A0 = 0, A1 = -1 gives [0,3]. Region spans [0,1] and [2,3] at Pos then yield two
                // fins, with A0/A1 = 0/1 and 2/3.
                double lo = fi.A0, hi = fi.A1 < 0 ? range : fi.A1;
                // Pos, Angle and Depth are copied unchanged, and only the extent A0..A1 changes.
                foreach (double[] iv in Intersect(LineIntervals(region, byU, fi.Pos), lo, hi))
                    nf.Add(new Fin { Pos = fi.Pos, Angle = fi.Angle, Depth = fi.Depth, A0 = iv[0], A1 = iv[1] });
            }
            lay.Fins = nf;

            // 3) SCULPTED FINS: clip each profile to the strip's spans
            bool uvAlongHeight = lay.Type == FacadeType.SculptedFins;
            // Sculpted profiles are clipped between the span ends instead of being dropped, and a
            // profile crossing an opening yields several profiles.
            List<SculptFin> ns = new List<SculptFin>();
            foreach (SculptFin sf in lay.Sculpt)
            {
                double hiLen = uvAlongHeight ? lay.WallHeight : lay.WallLength;
                // Unlike ordinary fins, the span is always bounded by 0 and the full wall
                // dimension, not by a stored start or end.
                foreach (double[] iv in Intersect(LineIntervals(region, uvAlongHeight, sf.Pos), 0, hiLen))
                {
                    // Two half-plane clips trim the profile between the span ends iv[0] and iv[1]
                    // along its X coordinate, one clip for each end.
                    List<Pt2> prof = ClipHalfPlane(ClipHalfPlane(sf.Profile, -1, 0, -iv[0]), 1, 0, iv[1]);
                    // A clipped profile with fewer than three points has no area and is discarded.
                    if (prof.Count >= 3) ns.Add(new SculptFin { Pos = sf.Pos, Profile = prof });
                }
            }
            lay.Sculpt = ns;
        }
        #endregion

        #region Mirror (two-wall special)
        /// <summary>Mirrors the whole layout across u = L.</summary>
        public static void MirrorU(FacadeLayout lay, double L)
        {
            // Reflection reverses winding order, so the outer ring goes back through Orient with
            // true and the holes with false.
            foreach (Piece pc in lay.Pieces)
            {
                pc.Outer = Orient(MirrorList(pc.Outer, L), true);
                if (pc.Hole != null) pc.Hole = Orient(MirrorList(pc.Hole, L), false);
                if (pc.Holes != null)
                    for (int i = 0; i < pc.Holes.Count; i++) pc.Holes[i] = Orient(MirrorList(pc.Holes[i], L), false);
            }
            // Plates are reflected point by point in X only, and their point order is left as is.
            foreach (Plate pl in lay.Plates)
                for (int i = 0; i < pl.Pts.Count; i++)
                    pl.Pts[i] = new P3(L - pl.Pts[i].X, pl.Pts[i].Y, pl.Pts[i].Z);
            bool byU = lay.Type == FacadeType.VerticalFins;
            // VerticalFins sit at a u position, so Pos reflects and the tilt Angle changes sign.
            // Other fins run along u, so their extent reflects instead. A0 and A1 swap to keep A0
            // <= A1: with L = 10, A0 = 2, A1 = 5 becomes A0 = 5, A1 = 8.
            foreach (Fin fi in lay.Fins)
            {
                // A fin with a negative A1 (runs to the end) is left unchanged.
                if (byU) { fi.Pos = L - fi.Pos; fi.Angle = -fi.Angle; }
                else if (fi.A1 >= 0) { double a = fi.A0; fi.A0 = L - fi.A1; fi.A1 = L - a; }
            }
            foreach (SculptFin sf in lay.Sculpt)
            {
                // For SculptedFins only the u position Pos is reflected. Otherwise the profile is
                // drawn in u, so its points are mirrored and their order reversed to undo the flip
                // in winding.
                if (lay.Type == FacadeType.SculptedFins) sf.Pos = L - sf.Pos;
                else { List<Pt2> pr = MirrorList(sf.Profile, L); pr.Reverse(); sf.Profile = pr; }
            }
        }
        /// <summary>
        /// Returns a new list with X reflected about L and Y unchanged, and leaves the input list
        /// untouched.
        /// </summary>
        private static List<Pt2> MirrorList(List<Pt2> pts, double L)
        {
            List<Pt2> r = new List<Pt2>(pts.Count);
            foreach (Pt2 p in pts) r.Add(new Pt2(L - p.X, p.Y));
            return r;
        }
        #endregion

        #region Helpers (rects/regions mirror)
        /// <summary>
        /// Returns null for null input. U0 and U1 swap while reflecting so that U0 &lt;= U1 still
        /// holds: with L = 10, U0 = 1, U1 = 3 becomes U0 = 7, U1 = 9. V is unchanged.
        /// </summary>
        public static List<Rect2> MirrorRects(List<Rect2> rs, double L)
        {
            if (rs == null) return null;
            List<Rect2> r = new List<Rect2>();
            foreach (Rect2 q in rs) r.Add(new Rect2(L - q.U1, L - q.U0, q.V0, q.V1));
            return r;
        }
        /// <summary>
        /// Returns null for null input. Otherwise each ring is mirrored with MirrorList, and ring
        /// order is kept.
        /// </summary>
        public static List<List<Pt2>> MirrorRegion(List<List<Pt2>> reg, double L)
        {
            if (reg == null) return null;
            List<List<Pt2>> r = new List<List<Pt2>>();
            foreach (List<Pt2> poly in reg) r.Add(MirrorList(poly, L));
            return r;
        }
        #endregion
        #region Presets — operational behaviours

        /// <summary>
        /// Every entry is stored by display name through the indexer, so a key written here
        /// replaces one already present, including any added by AddImagePresets just below.
        /// </summary>
        private static void AddNewPresets(Dictionary<string, FacadeParameters> d)
        {
            // Base for kinetic presets with 0.02 panel depth and gaps. Each call builds a fresh
            // object, so reusing p for the next preset does not change entries already stored.
            Func<KineticType, FacadeParameters> K = k => new FacadeParameters
            { Type = FacadeType.Kinetic, Kinetic = k, PanelDepth = 0.02, GapX = 0.02, GapY = 0.02 };
            // Image presets are added first, and any later entry here with the same key would
            // replace them.
            AddImagePresets(d);
            // p is reassigned for each kinetic and Islamic preset and then adjusted field by field
            // before it is stored.
            FacadeParameters p;
            // ── Parametric-origami behaviours ──
            p = K(KineticType.FoldingTriangles); p.Pattern = PatternType.AttractorBand;
            // MinSize 0 to MaxSize 1 gives the pattern its full range for this preset.
            p.CellWidth = 1.2; p.CellHeight = 1.1; p.MinSize = 0; p.MaxSize = 1; p.KineticAngle = 70;
            p.AttractorX = 0.3; p.AttractorY = 0.65; p.AttractorRadius = 0.45;
            p.BandWidth = 0.22; p.BandAngle = 30; p.Material = "Pelvatra - Champagne Aluminium";
            d["Kinetic: Folding triangles (attractor + band)"] = p;
            // Any field not set here keeps its FacadeParameters default or the value set by K.
            p = K(KineticType.FoldingTriangles); p.Pattern = PatternType.GradientVertical;
            p.CellWidth = 0.9; p.CellHeight = 0.8; p.MinSize = 0.05; p.MaxSize = 1; p.KineticAngle = 60;
            p.Material = "Pelvatra - White Composite";
            d["Kinetic: Folding triangles (gradient up)"] = p;
            // Voronoi presets are built directly rather than through K, so they do not get K's
            // 0.02 gaps and depth.
            d["Voronoi · Attractor holes + diagonal band"] = new FacadeParameters
            {
                Type = FacadeType.VoronoiScreen, Pattern = PatternType.AttractorBand,
                CellWidth = 0.7, CellHeight = 0.7, Jitter = 0.85, FrameWidth = 0,
                MinSize = 0.12, MaxSize = 0.86,
                AttractorX = 0.72, AttractorY = 0.62, AttractorRadius = 0.42,
                BandWidth = 0.20, BandAngle = 35, PanelDepth = 0.06, Material = "Pelvatra - White Composite"
            };
            d["Voronoi · Diagonal band of openings"] = new FacadeParameters
            {
                Type = FacadeType.VoronoiScreen, Pattern = PatternType.DiagonalBand,
                CellWidth = 0.6, CellHeight = 0.6, Jitter = 0.8,
                MinSize = 0.1, MaxSize = 0.85, BandWidth = 0.30, BandAngle = 25,
                PanelDepth = 0.05, Material = "Pelvatra - Champagne Aluminium"
            };
            d["Rhombille · Gradient openings"] = new FacadeParameters
            {
                Type = FacadeType.Rhombille, Pattern = PatternType.GradientHorizontal,
                CellWidth = 0.45, GapX = 0.02, MinSize = 0.05, MaxSize = 0.8,
                PanelDepth = 0.04, Projection = 0, Material = "Pelvatra - Brass"
            };
            // MinSize and MaxSize are both 0 here, with relief set by Projection and three
            // materials given for MixMode 3.
            d["Rhombille · 3D cubes (relief)"] = new FacadeParameters
            {
                Type = FacadeType.Rhombille, Pattern = PatternType.Uniform,
                CellWidth = 0.5, GapX = 0.01, MinSize = 0, MaxSize = 0,
                PanelDepth = 0.03, Projection = 0.08, MixMode = 3,
                Material = "Pelvatra - White Composite",
                Material2 = "Pelvatra - Champagne Aluminium",
                JointMaterial = "Pelvatra - Dark Steel"
            };
            // A negative BandAngle tilts the band the other way from the Voronoi band presets.
            d["Rhombille · Attractor + band"] = new FacadeParameters
            {
                Type = FacadeType.Rhombille, Pattern = PatternType.AttractorBand,
                CellWidth = 0.4, GapX = 0.015, MinSize = 0.05, MaxSize = 0.82,
                PanelDepth = 0.04, Projection = 0,
                AttractorX = 0.3, AttractorY = 0.6, AttractorRadius = 0.4,
                BandWidth = 0.22, BandAngle = -30, Material = "Pelvatra - Corten Steel"
            };
            // kinetic mechanisms — fade / directional behaviour per the panels
            p = K(KineticType.AlBaharTriangles); p.Pattern = PatternType.FadeCenter;
            // Setting Projection instead of KineticAngle means KineticAngle keeps its default for
            // this preset.
            p.CellWidth = 1.6; p.CellHeight = 1.4; p.MinSize = 0.05; p.MaxSize = 1;
            p.Projection = 0.45; p.Material = "Pelvatra - Champagne Aluminium";
            d["Kinetic: Al Bahar mashrabiya (fade centre)"] = p;
            p = K(KineticType.TriangularPyramids); p.Pattern = PatternType.Noise;
            p.CellWidth = 1.2; p.CellHeight = 1.0; p.MinSize = 0.15; p.MaxSize = 1;
            p.Projection = 0.35; p.Material = "Pelvatra - White Composite";
            d["Kinetic: Folded triangular pyramids"] = p;
            p = K(KineticType.Pyramids); p.Pattern = PatternType.Attractor;
            p.CellWidth = 0.8; p.CellHeight = 0.8; p.MinSize = 0.1; p.MaxSize = 1;
            p.Projection = 0.3; p.AttractorX = 0.35; p.AttractorY = 0.6;
            p.Material = "Pelvatra - Bronze";
            d["Kinetic: Square pyramids (attractor)"] = p;
            // GapX 0.06 overrides the 0.02 set by K.
            p = K(KineticType.RotatingRectangles); p.Pattern = PatternType.FadeTopLeft;
            p.CellWidth = 0.6; p.CellHeight = 1.2; p.GapX = 0.06; p.MinSize = 0; p.MaxSize = 1; p.KineticAngle = 80;
            d["Kinetic: Rotating rectangles (fade top-left)"] = p;
            p = K(KineticType.DiscFlip); p.Pattern = PatternType.Wave;
            p.CellWidth = 0.5; p.CellHeight = 0.5; p.GapX = 0.04; p.MinSize = 0; p.MaxSize = 1; p.KineticAngle = 80;
            p.Material = "Pelvatra - Brass";
            d["Kinetic: Disc flip (circular)"] = p;
            p = K(KineticType.HexagonalTiles); p.Pattern = PatternType.FadeBottomRight;
            p.CellWidth = 0.7; p.CellHeight = 0.8; p.MinSize = 0; p.MaxSize = 1; p.KineticAngle = 45;
            p.Material = "Pelvatra - Copper Patina";
            d["Kinetic: Hexagonal tiles"] = p;
            p = K(KineticType.SwingFins); p.Pattern = PatternType.GradientHorizontal;
            // CellHeight 3 with GapY 0.10 gives tall shutters, and GapY overrides K's 0.02.
            p.CellWidth = 1.2; p.CellHeight = 3; p.GapY = 0.10; p.MinSize = 0; p.MaxSize = 1; p.KineticAngle = 70;
            p.Material = "Pelvatra - Corten Steel";
            d["Kinetic: Swing fins (folding shutters)"] = p;
            p = K(KineticType.BrickPixels); p.Pattern = PatternType.Wave;
            // Small cells and gaps override K's defaults, and PanelDepth 0.10 replaces K's 0.02.
            p.CellWidth = 0.40; p.CellHeight = 0.10; p.GapX = 0.012; p.GapY = 0.012;
            p.PanelDepth = 0.10; p.Projection = 0.12; p.MinSize = 0; p.MaxSize = 1;
            p.Frequency = 1.2; p.Material = "Pelvatra - Terracotta";
            d["Kinetic: Wavy brick pixels"] = p;
            p = K(KineticType.FoldedDiamonds); p.Pattern = PatternType.Ripple;
            p.CellWidth = 0.9; p.CellHeight = 1.4; p.MinSize = 0.1; p.MaxSize = 1;
            p.Projection = 0.25; p.Material = "Pelvatra - Champagne Aluminium";
            d["Kinetic: Folded diamonds"] = p;
            p = K(KineticType.ScalePetals); p.Pattern = PatternType.Noise;
            p.CellWidth = 0.5; p.CellHeight = 0.6; p.MinSize = 0; p.MaxSize = 1;
            p.KineticAngle = 35; p.Material = "Pelvatra - Brass";
            d["Kinetic: Scale petals"] = p;
            // Islamic patterns — lamp & jali screens via IslamicLattice TILINGS
            Func<IslamicTiling, double, double, FacadeParameters> IQ = (t, unit, ang) =>
                new FacadeParameters
                {
                    Type = FacadeType.IslamicLattice, Tiling = t,
                    CellWidth = unit, ContactAngle = ang,
                    StrapWidth = 0.045, PanelDepth = 0.06, Material = "Pelvatra - Brass", MinSize = 1, MaxSize = 1
                };
            // Islamic presets come from the IQ lambda with MinSize and MaxSize both 1, a fixed
            // strap width and brass. Only the tiling, unit size (CellWidth) and contact angle vary
            // between them.
            d["Islamic: 8-point stars (gold screen)"] = IQ(IslamicTiling.OctagonSquare488, 1.0, 67.5);
            d["Islamic: Octagon and cross lattice"] = IQ(IslamicTiling.EightFoldSquare, 0.9, 67.5);
            d["Islamic: 6-point stars"] = IQ(IslamicTiling.SixFoldHex, 0.9, 60);
            d["Islamic: Octagon rosettes (4.8.8, sharp)"] = IQ(IslamicTiling.OctagonSquare488, 1.2, 75);
            d["Islamic: 12-fold rosettes (3.12.12)"] = IQ(IslamicTiling.Dodecagon31212, 1.6, 72);
            d["Islamic: 12-fold girih (4.6.12)"] = IQ(IslamicTiling.Dodecagon4612, 2.0, 60);
            // This preset starts from IQ and then overrides Pattern, MinSize and StrapWidth, so it
            // is the only Islamic entry whose pattern can vary its size.
            p = IQ(IslamicTiling.Triangular, 0.7, 55); p.Pattern = PatternType.FadeCenter; p.MinSize = 0.4;
            p.StrapWidth = 0.07; d["Islamic: Triangular lattice (fade)"] = p;

            // Drape presets set folds, waves and projection directly and do not use K or IQ.
            d["Drape: Flowing gold fabric"] = new FacadeParameters
            {
                Type = FacadeType.Drape, CellWidth = 0.35, CellHeight = 0.5, PanelDepth = 0.02,
                Projection = 0.6, DrapeFolds = 7, Waves = 1.5, Pattern = PatternType.Uniform,
                Material = "Pelvatra - Brass"
            };
            // Differs from the preceding drape in its Noise pattern, deeper projection, fewer
            // folds and more waves.
            d["Drape: Silk curtain wave"] = new FacadeParameters
            {
                Type = FacadeType.Drape, CellWidth = 0.30, CellHeight = 0.40, PanelDepth = 0.02,
                Projection = 0.9, DrapeFolds = 4, Waves = 2.5, Pattern = PatternType.Noise,
                Material = "Pelvatra - White Composite"
            };
            // ─── Architectural styles: operational behaviours ──────────────
            // 🏗 Brutalism — raw vertical concrete fins (VerticalFins: deep, full-height)
            d["Brutalism · Deep concrete fins"] = new FacadeParameters
            {
                Type = FacadeType.VerticalFins, Pattern = PatternType.Uniform,
                FinSpacing = 1.4, FinThickness = 0.25, FinMinDepth = 0.9, FinMaxDepth = 0.9,
                FinMinAngle = 0, FinMaxAngle = 0, Material = "Pelvatra - GRC Stone"
            };
            // 🏗 Brutalism — waffle grid: square voids in a concrete frame
            d["Brutalism · Waffle grid (void)"] = new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen, Shape = ShapeType.Squircle,
                Pattern = PatternType.Uniform, CellWidth = 1.5, CellHeight = 1.5, GapX = 0, GapY = 0,
                MaxSize = 0.72, PanelDepth = 0.45, Material = "Pelvatra - GRC Stone"
            };
            // 🎭 Art Deco — Sunburst fins, metallic
            d["Art Deco · Sunburst fins"] = new FacadeParameters
            {
                Type = FacadeType.VerticalFins, Pattern = PatternType.Sunburst,
                FinSpacing = 0.5, FinThickness = 0.05, FinMinDepth = 0.15, FinMaxDepth = 0.55,
                FinMinAngle = 0, FinMaxAngle = 0, Frequency = 1.5, Material = "Pelvatra - Brass"
            };
            // 🎭 Art Deco — geometric chevron screen
            d["Art Deco · Chevron screen"] = new FacadeParameters
            {
                Type = FacadeType.Panels, Shape = ShapeType.Chevron,
                Pattern = PatternType.GradientVertical, CellWidth = 0.8, CellHeight = 0.5, GapX = 0.05, GapY = 0.05,
                MinSize = 0.6, MaxSize = 0.95, Material = "Pelvatra - Champagne Aluminium"
            };
            // ⛪ Gothic — tall stone tracery arcade with pointed-arch voids
            d["Gothic · Tracery arcade"] = new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen, Shape = ShapeType.PointedArch,
                Pattern = PatternType.Uniform, CellWidth = 0.9, CellHeight = 2.2, GapX = 0, GapY = 0,
                MaxSize = 0.8, PanelDepth = 0.18, Material = "Pelvatra - GRC Stone", GlassInVoids = true
            };
            // 🏛 Classical — colonnade of round-arch loggia openings
            d["Classical · Round-arch loggia (void)"] = new FacadeParameters
            {
                Type = FacadeType.Panels, Shape = ShapeType.Arch, Pattern = PatternType.Uniform,
                Output = OutputMode.Void, CellWidth = 1.6, CellHeight = 3.0, GapX = 0.8, GapY = 1.0, MaxSize = 0.92
            };
            // ⬜ Minimalism — fine single-height white vertical blades (uniform, regular)
            d["Minimalism · Fine vertical blades"] = new FacadeParameters
            {
                Type = FacadeType.VerticalFins, Pattern = PatternType.Uniform,
                FinSpacing = 0.3, FinThickness = 0.02, FinMinDepth = 0.25, FinMaxDepth = 0.25,
                FinMinAngle = 0, FinMaxAngle = 0, Material = "Pelvatra - White Composite"
            };
            // 🔧 High-tech — kinetic brise-soleil: shutters rotate to render a gradient
            d["High-Tech · Rotating sun panels"] = new FacadeParameters
            {
                Type = FacadeType.Kinetic, Kinetic = KineticType.RotatingRectangles,
                Pattern = PatternType.GradientHorizontal,
                CellWidth = 0.6, CellHeight = 1.4, GapX = 0.03, GapY = 0.05, PanelDepth = 0.02,
                MinSize = 0.05, MaxSize = 1.0, KineticAngle = 80, Material = "Pelvatra - Champagne Aluminium"
            };
            // ✨ Parametricism — attractor-driven pyramid field
            d["Parametricism · Attractor pyramids"] = new FacadeParameters
            {
                Type = FacadeType.Kinetic, Kinetic = KineticType.Pyramids,
                Pattern = PatternType.Attractor, CellWidth = 0.6, CellHeight = 0.6, GapX = 0.01, GapY = 0.01,
                PanelDepth = 0.02, MinSize = 0.05, MaxSize = 1.0, Projection = 0.4,
                AttractorX = 0.65, AttractorY = 0.4, AttractorRadius = 0.7,
                Material = "Pelvatra - White Composite"
            };
        }
        #endregion
    }
}
