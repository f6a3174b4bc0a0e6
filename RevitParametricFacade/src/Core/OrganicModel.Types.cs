/*
 * Holds the display-name lists for the canopy options, a presets dictionary, the parameter and
 * result containers, and two private geometry helpers. CoverField collects the covering triangles
 * of an OrganicResult and buckets them on an XY grid, so that a point can be tested for what lies
 * above it and at what heights. CanopyCtx combines the parameters, a column list and a falloff
 * radius to decide whether a plan point lies inside the canopy outline and how high the surface is
 * there. The CoverField constructor must finish building the grid before Span or Inside is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitParametricFacade.Core
{
    public static partial class OrganicModel
    {
        public static readonly string[] FormNames = new[] { "Flat", "Pitched (mono)", "Gable", "Butterfly", "Curved", "Arched", "Barrel vault", "Wave", "Folded", "Dome", "Conical", "Umbrella", "Hypar / saddle", "Multi-peak tensile", "Ridge and valley", "Conical tensile", "Pneumatic pillow", "Freeform", "Shell (corner supported)", "Origami" };
        public static readonly string[] SupportNames = new[] { "Self-supporting (none)", "Posts / columns", "Cantilever (back posts + struts)", "Wall tie-rods (suspended)", "Cable-stayed masts", "Trusses", "Space frame", "Diagrid", "Ribs", "Central column", "Tension ring", "Flying masts", "Arches" };
        public static readonly string[] CoverNames = new[] { "Solid slab (concrete / composite)", "Glass", "Polycarbonate", "Metal sheet", "Perforated / lattice", "Louvers (adjustable)", "Timber slats", "Fabric membrane", "Photovoltaic panels", "Media / LED panels", "Double skin", "Open frame (no covering)", "Parametric pattern (tiles with openings)" };
        public static readonly string[] PerfTileNames = new[] { "Squares", "Hexagons", "Triangles", "Diamonds", "Voronoi (organic)", "Bricks (running bond)", "Rhombus (60°)", "Octagons and squares", "Radial (rings and sectors)", "Chevron (zigzag)" };
        public static readonly string[] PerfHoleNames = new[] { "Islamic 8-point star", "Islamic 6-point star", "Circle", "Hexagon", "Diamond", "Petal (4 leaves)", "Same as the tile (a frame)", "Square", "Triangle", "Octagon", "5-point star", "12-point rosette", "Flower (6 petals)", "Cross", "Ellipse", "Slot (long opening)", "Leaf (lens)", "Organic (each one different)", "Organic cells (bone: the cell itself, corners rounded)" };
        public static readonly string[] PerfDriverNames = new[] { "Attractor point (opens towards it)", "Gradient (front to back)", "Waves", "Noise (organic)", "Your picture", "Uniform", "Gradient (left to right)", "Radial from the centre", "Edges closed, middle open", "Random", "Ripples from the point", "Spiral from the point", "Sun exposure (smaller where the sun hits most)" };
        public static readonly string[] KindNames = new[] {
            "Tree canopy (branching columns)",
            "Funnel umbrellas (perforated)",
            "Wave canopy (flowing band)",
            "Cellular dome canopy",
            "Hypar umbrellas (Candela)",
            "Tensile sails",
            "Waffle parasols (Metropol)",
            "Rib vault (timber arches)",
            "Folded plate (origami)",
            "Cantilever wing",
            "Lotus petals",
            "ETFE cushion roof",
            "Halo ring",
            "Architectural canopy (form + structure + covering)"};

        public static readonly string[] OutlineNames = new[] { "Organic blob", "Circle / ellipse", "Rectangle", "Wave band", "Flower petals" };
        private static readonly object sharedGate = new object();

        // ---------------- Presets per kind -------------------------
        public static readonly Dictionary<string, OrganicParameters> Presets = BuildPresets();

        // ---------------- Sampled covering field: the roof's triangles on a grid, to find what covers a point

        private class CoverField
        {
            public bool Empty => tris.Count == 0;
            /// <summary>
            /// Every covering triangle as three points; grid cells store indices into this list.
            /// </summary>
            readonly List<P3[]> tris = new List<P3[]>();
            /// <summary>
            /// Maps a packed cell key from K to the indices of the triangles whose XY bounding box
            /// touches that cell.
            /// </summary>
            readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>(LongKey.Instance);
            /// <summary>
            /// Side length of a square grid cell, fixed in the constructor.
            /// </summary>
            readonly double cell;

            /// <summary>
            /// Structure meshes, StructurePrisms and Voids are not added, so only Main, Second, the
            /// tiles and the Main and Second prism caps count as covering.
            /// </summary>
            public CoverField(OrganicResult r)
            {
                Action<P3, P3, P3> add = (a, b, c) => { tris.Add(new[] { a, b, c }); };
                foreach (List<Mesh3> ml in new[] { r.Main, r.Second })
                    foreach (Mesh3 m in ml)
                        foreach (int[] f in m.F)
                            add(m.V[f[0]], m.V[f[1]], m.V[f[2]]);
                // perforated panels carry their top as tiles, not as a mesh
                foreach (Tile3 tt in r.Tiles)
                {
                    Mesh3 tm = OrganicModel.TileMesh(tt);
                    foreach (int[] f in tm.F)
                        add(tm.V[f[0]], tm.V[f[1]], tm.V[f[2]]);
                }
                foreach (List<Prism3> pl in new[] { r.MainPrisms, r.SecondPrisms })
                    foreach (Prism3 pr in pl)
                    {
                        // Each prism cap is fanned from its first point: a cap of n points gives n
                        // − 2 triangles, and one with fewer than three points adds none.
                        for (int i = 1; i + 1 < pr.A.Count; i++) add(pr.A[0], pr.A[i], pr.A[i + 1]);
                        for (int i = 1; i + 1 < pr.B.Count; i++) add(pr.B[0], pr.B[i], pr.B[i + 1]);
                    }
                double lo0 = double.MaxValue, hi0 = double.MinValue;
                foreach (P3[] t in tris) foreach (P3 p in t) { lo0 = Math.Min(lo0, p.X); hi0 = Math.Max(hi0, p.X); }
                // The cell size comes from the X extent alone, split into 120 columns with a floor
                // of 0.25. For example, X from −16 to 16 gives 32 / 120 ≈ 0.267, and a 20 m span
                // gives 0.167, which is raised to 0.25. With no triangles, hi0 − lo0 overflows to
                // −infinity and the size falls back to 0.25.
                cell = Math.Max(0.25, (hi0 - lo0) / 120.0);
                for (int i = 0; i < tris.Count; i++)
                {
                    P3[] t = tris[i];
                    int x0 = C(Math.Min(t[0].X, Math.Min(t[1].X, t[2].X))), x1 = C(Math.Max(t[0].X, Math.Max(t[1].X, t[2].X)));
                    int y0 = C(Math.Min(t[0].Y, Math.Min(t[1].Y, t[2].Y))), y1 = C(Math.Max(t[0].Y, Math.Max(t[1].Y, t[2].Y)));
                    // A triangle whose bounding box covers more than 4000 cells, such as 70 × 70 =
                    // 4900, is left out of the grid, and Span and Inside never find it. The long
                    // cast keeps the product from overflowing int.
                    if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 4000) continue;
                    for (int cx = x0; cx <= x1; cx++)
                        for (int cy = y0; cy <= y1; cy++)
                        {
                            long k = K(cx, cy);
                            if (!grid.TryGetValue(k, out List<int> l)) grid[k] = l = new List<int>();
                            l.Add(i);
                        }
                }
            }

            /// <summary>
            /// Floor, not truncation, keeps negative coordinates in the right cell: −0.1 with a
            /// cell of 0.25 gives −1, not 0.
            /// </summary>
            int C(double v) => (int)Math.Floor(v / cell);
            /// <summary>
            /// X goes in the high 32 bits and Y in the low 32. The uint cast stops a negative Y
            /// from sign-extending over X's bits; for example, y = −1 only fills the low word.
            /// </summary>
            static long K(int x, int y) => ((long)x << 32) ^ (uint)y;

            /// <summary>The vertical span of the roof at (x, y), or false if nothing covers that point.</summary>
            public bool Span(double x, double y, out double lo, out double hi)
            {
                lo = double.MaxValue; hi = double.MinValue;
                // Only the single cell containing (x, y) is searched, which is enough because each
                // triangle is listed in every cell its bounding box touches.
                if (!grid.TryGetValue(K(C(x), C(y)), out List<int> l)) return false;
                foreach (int i in l)
                {
                    P3 a = tris[i][0], b = tris[i][1], c = tris[i][2];
                    // Twice the signed plan area of the triangle. Near zero it is seen edge-on
                    // from above, as a vertical face is, and has no single height at a point.
                    double d = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
                    if (Math.Abs(d) < 1e-12) continue;
                    // u and v are the barycentric weights of b and c for (x, y), and w is the
                    // weight of a.
                    double u = ((x - a.X) * (c.Y - a.Y) - (c.X - a.X) * (y - a.Y)) / d;
                    double v = ((b.X - a.X) * (y - a.Y) - (x - a.X) * (b.Y - a.Y)) / d;
                    double w = 1 - u - v;
                    const double e = 1e-7;
                    // The small negative tolerance lets a point on an edge shared by two triangles
                    // count for both, rather than slipping between them.
                    if (w >= -e && u >= -e && v >= -e)
                    {
                        double z = w * a.Z + u * b.Z + v * c.Z;
                        lo = Math.Min(lo, z); hi = Math.Max(hi, z);
                    }
                }
                // When the cell has candidates but none contains the point, lo stays at MaxValue,
                // so this returns false.
                return lo <= hi;
            }

            /// <summary>Whether q lies on the covering or under an odd number of its layers.</summary>
            public bool Inside(P3 q, double tol)
            {
                // off the grid, so that nothing sits exactly on a seam and gets counted twice
                double x = q.X + 7.31e-5, y = q.Y + 4.17e-5;
                // Unlike Span, the containment test below has no tolerance; the offset above keeps
                // the sample off edges so that a shared edge is not hit by both triangles.
                if (!grid.TryGetValue(K(C(x), C(y)), out List<int> l)) return false;
                int hits = 0;
                foreach (int i in l)
                {
                    P3 a = tris[i][0], b = tris[i][1], c = tris[i][2];
                    double d = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
                    if (Math.Abs(d) < 1e-12) continue;
                    double u = ((x - a.X) * (c.Y - a.Y) - (c.X - a.X) * (y - a.Y)) / d;
                    double v = ((b.X - a.X) * (y - a.Y) - (x - a.X) * (b.Y - a.Y)) / d;
                    double w = 1 - u - v;
                    if (w < 0 || u < 0 || v < 0) continue;
                    double z = w * a.Z + u * b.Z + v * c.Z;
                    // A point within tol of any layer counts as on the covering, whatever the
                    // layer count.
                    if (Math.Abs(z - q.Z) < tol) return true;
                    if (z > q.Z) hits++;
                }
                // Only layers above q are counted. For a slab with top and bottom faces, a point
                // between them sees one layer and is inside, while a point under both sees two and
                // is not.
                return (hits & 1) == 1;
            }
        }

        // ---------------- Canopy context: outline and surface around the columns

        private class CanopyCtx
        {
            /// <summary>
            /// Supplies the sizes, outline, kind and seed read by every method here.
            /// </summary>
            public OrganicParameters P;
            public ClosingLines.Field Close;
            /// <summary>
            /// Falloff radius for Near and the funnel dip in Z; at distance Rf the weight is e^−1 ≈
            /// 0.37.
            /// </summary>
            public double Rf;
            /// <summary>
            /// Column positions in plan, with the canopy centred on the origin.
            /// </summary>
            public List<Pt2> Cols = new List<Pt2>();

            /// <summary>How close (x, y) is to the nearest column, 1 on it and falling off with Rf.</summary>
            public double Near(double x, double y)
            {
                // Starts at 0, so with no columns every point is 0 and Z gets no funnel dip.
                double best = 0;
                foreach (Pt2 c in Cols)
                {
                    double dx = x - c.X, dy = y - c.Y;
                    best = Math.Max(best, Math.Exp(-(dx * dx + dy * dy) / (Rf * Rf)));
                }
                return best;
            }

            public double CenterY(double x)
            {
                // A centre line swinging 0.22 × Depth either side, 1.2 periods across the width;
                // Depth 24 gives ±5.28. Width is floored at 1 so a tiny width cannot blow up the
                // frequency.
                return P.Depth * 0.22 * Math.Sin(2 * Math.PI * (x / Math.Max(1.0, P.Width)) * 1.2 + 0.4);
            }

            /// <summary>Whether (x, y) lies inside the canopy outline.</summary>
            public bool Inside(double x, double y)
            {
                double a = P.Width / 2, b = P.Depth / 2;
                // The bounding-box test runs first, so every outline stays within Width × Depth.
                if (Math.Abs(x) > a || Math.Abs(y) > b) return false;
                switch (P.Outline)
                {
                    case CanopyOutline.Rectangle:
                        return true;
                    case CanopyOutline.Circle:
                        return x * x / (a * a) + y * y / (b * b) <= 1;
                    case CanopyOutline.WaveBand:
                        {
                            // Half-width of the band is 0.26 × Depth, varied by ±35 %: Depth 24
                            // gives 6.24, ranging from about 4.06 to 8.42.
                            double half = P.Depth * 0.26 * (1 + 0.35 * Math.Sin(2 * Math.PI * x / Math.Max(1.0, P.Width) * 1.7 + 1.3));
                            return Math.Abs(y - CenterY(x)) <= half;
                        }
                    case CanopyOutline.Petals:
                        {
                            double ang = Math.Atan2(y / b, x / a);
                            // |cos(2.5·angle)| repeats every π / 2.5, so the limit on the
                            // normalised radius swings between 0.62 and 1.0 five times around,
                            // giving five petals.
                            return Math.Sqrt(x * x / (a * a) + y * y / (b * b)) <= 0.62 + 0.38 * Math.Abs(Math.Cos(2.5 * ang));
                        }
                    default:
                        {
                            // Any outline not listed above gets this blob: one Gaussian bump per
                            // column, with reach at least 3 (BranchSpread 4.5 gives 6.075), plus a
                            // central term, scaled by noise.
                            double field = 0;
                            double reach = Math.Max(3.0, P.BranchSpread * 1.35);
                            foreach (Pt2 c in Cols)
                            {
                                double dx = x - c.X, dy = y - c.Y;
                                field += Math.Exp(-(dx * dx + dy * dy) / (reach * reach));
                            }
                            double rr = x * x / (a * a) + y * y / (b * b);
                            field += 0.6 * Math.Exp(-3 * rr);
                            field *= 0.85 + 0.3 * OrganicModel.Noise(x * 0.25, y * 0.25, P.Seed + 3);
                            // With no columns, the central term alone (0.6 at the centre) passes
                            // 0.42 only where the noise factor exceeds 0.7. The ellipse test stays
                            // as a hard outer limit.
                            return field > 0.42 && rr < 1;
                        }
                }
            }

            /// <summary>The height of the canopy surface at (x, y).</summary>
            public double Z(double x, double y)
            {
                OrganicParameters p = P;
                double z = p.Height;
                double near = 0;
                foreach (Pt2 c in Cols)
                {
                    double dx = x - c.X, dy = y - c.Y;
                    near = Math.Max(near, Math.Exp(-(dx * dx + dy * dy) / (Rf * Rf)));
                }
                // The surface dips by Funnel times the column weight, so with the defaults the top
                // over a column falls from 9 to 6.8.
                z -= p.Funnel * near;
                // Periods are floored at 4, so small canopies don't get tight ripples.
                z += p.Waves * Math.Sin(x * 2 * Math.PI / Math.Max(4.0, p.Width * 0.55) + 0.3) * Math.Cos(y * 2 * Math.PI / Math.Max(4.0, p.Depth * 0.7));
                // A cellular shell discards the funnel and waves and uses a dome instead. rr is
                // clamped to 1, so outside the ellipse the height is 0, and the 8 % three-lobed
                // ripple grows towards the rim.
                if (p.Kind == OrganicKind.CellularShell)
                {
                    double a = p.Width / 2, b = p.Depth / 2;
                    double rr = Math.Min(1.0, x * x / (a * a) + y * y / (b * b));
                    z = p.Height * Math.Sqrt(Math.Max(0.0, 1 - rr)) * (1 + 0.08 * rr * Math.Sin(3 * Math.Atan2(y, x)));
                }
                return z;
            }
        }
    }

    public class OrganicParameters
    {
        public bool CloseOn;
        public OrganicKind Kind;
        public CanopyOutline Outline;
        public List<ClosingLine> CloseLines = new List<ClosingLine>();
        public bool Glass;
        /// <summary>
        /// Full extents along x and y; CanopyCtx centres them on the origin, so x runs from
        /// −Width/2 to Width/2.
        /// </summary>
        public double Width = 32, Depth = 24;
        public double Height = 9.0;
        /// <summary>
        /// CanopyCtx adds 3 to this for its outline noise, so the same seed always gives the same
        /// blob.
        /// </summary>
        public int Seed = 7;
        // tree columns
        public int Columns = 4;
        public int Branches = 5;
        public bool Twigs = true;
        public double ColumnRadius = 0.35;
        public double BranchHeight = 0.5;  // share of the height the branches start at
        /// <summary>
        /// Also sets the reach of the blob outline in CanopyCtx: the larger of 3 and 1.35 times
        /// this value.
        /// </summary>
        public double BranchSpread = 4.5;
        // umbrellas (perforated holes)
        public double Funnel = 2.2;
        /// <summary>
        /// Amplitude of the sine–cosine ripple added to the surface height.
        /// </summary>
        public double Waves = 0.6;
        public double CellSize = 1.5, CellGradient = 0.55;
        public double Opening = 0.8, Roundness = 0.5;
        // wave canopy / dome
        public double Thickness = 0.22;
        // materials (names of Pelvatra materials)
        public string MainMaterial = "Pelvatra - White Composite";
        public string SecondMaterial = "Pelvatra - Glass";
        public string StructureMaterial = "Pelvatra - White Composite";
        public CanopyForm Form;
        // kind 14: support structure and closed covering
        public CanopySupport Support = CanopySupport.Posts;
        public CanopyCover Cover = CanopyCover.Glass;
        public double Open;              // 0..1 how much of it is open to the sky
        public double LouverAngle;       // degrees, for the louvers
        public double Size = 7.0;
        public double Spacing = 1.4;
        // kind 14, the parametric covering pattern: each panel is a tile with its openings cut inside the outline
        public int PerfTile;
        public int PerfHole;
        public int PerfDriver;
        public double PerfCell = 1.2;    // the size of a cell, in metres
        public double PerfMin = 0.15, PerfMax = 0.85;  // how much of a cell the holes may take
        public double PerfRim = 0.04;    // how much of a cell is left as edge where the holes are
        public double PerfRot;           // degrees
        public double PerfFreq = 1.5;    // rings and waves and stripes, per panel
        public bool PerfInvert;          // more material where there would have been openings
        public double PerfAttX = 0.5, PerfAttY = 0.5, PerfAttR = 0.6;  // the attractor, as shares of the panel, and its reach
        public string PerfImage = "";    // the picture for the driver "Your picture"
        // where the scene puts the canopy
        public double BaseX, BaseY, BaseZ;
    }

    public class OrganicResult
    {
        /// <summary>
        /// Voids and Lines are not included in this total.
        /// </summary>
        public int Count => Main.Count + Second.Count + Structure.Count + MainPrisms.Count + StructurePrisms.Count + SecondPrisms.Count + Tubes.Count + Mullions.Count + Beams.Count + Tiles.Count;
        public List<Mesh3> Main = new List<Mesh3>();
        public List<Mesh3> Second = new List<Mesh3>();
        public List<Mesh3> Structure = new List<Mesh3>();
        public List<Prism3> MainPrisms = new List<Prism3>();
        public List<Prism3> StructurePrisms = new List<Prism3>();
        public List<Prism3> SecondPrisms = new List<Prism3>();
        /// <summary>
        /// Removed from the covering rather than added to it.
        /// </summary>
        public List<Prism3> Voids = new List<Prism3>();   // carved away from the covering
        public List<Beam3> Beams = new List<Beam3>();
        public List<Tube3> Tubes = new List<Tube3>();
        public List<Seg3> Mullions = new List<Seg3>();    // edges too thin for a tube
        public List<Tile3> Tiles = new List<Tile3>();     // panels with holes in them, for the patterned roofs
        /// <summary>
        /// Polylines only; they take no part in Count or in CoverField.
        /// </summary>
        public List<List<P3>> Lines = new List<List<P3>>();   // for the 2D preview
    }
}
