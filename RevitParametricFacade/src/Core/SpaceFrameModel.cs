/*
 * Builds the node-edge-panel graph of each lattice pattern on an (NU+1) by (NV+1) grid of nodes,
 * computes a scalar field over normalised (u,v) that scales members, decides whether a point is
 * closed by drawn lines, and maps (u,v) onto a unit hemisphere. Graph dispatches either to the
 * motif library or to the built-in patterns; the Kagome pattern then derives its panels from the
 * edges through Faces. Field feeds Scale, which turns a field value into a size factor.
 * ClosedByLine keeps a per-thread cache of the prepared closing-line field, rebuilt whenever a
 * different parameters instance is passed.
 */
using System;
using System.Collections.Generic;
namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Space frame patterns (nodes, members and panels), the driving field that grades
    /// the members, closing lines and the mapping of the grid onto a hemisphere.
    /// </summary>
    public static class SpaceFrameModel
    {
        /// <summary>
        /// Each label's trailing comment names its pattern value; the Library label embeds the
        /// motif count when the static fields are initialised.
        /// </summary>
        public static readonly string[] PatternNames = new[]
        {
            "Quad grid",                        // SquareGrid
            "Diamond grid",                     // DiamondGrid
            "Triangular grid",                  // Triangular
            "Diamond + rings (Schwedler-like)", // DiamondWithRings
            "Cross braced (X)",                 // CrossBraced
            "Hexagonal (honeycomb)",            // Hexagonal
            "Herringbone",                      // Herringbone
            "Lamella",                          // Lamella
            "Kagome (triangles + hexagons)",    // Kagome
            "Pattern library (" + SpaceFrameMotifs.Count + " lattice motifs)"   // Library
        };

        public static readonly string[] ProfileNames = new[]
        {
            "Circular (pipe)", "Square (box)", "Rectangular (width x depth)"
        };

        /// <summary>
        /// The order matches the drive codes in Field: index 0 hits the default branch and returns
        /// 1, and indices 1 to 8 are the numbered cases.
        /// </summary>
        public static readonly string[] DriveNames = new[]
        {
            "None (all the same)", "Span: strongest in the middle (bending)",
            "Supports: strongest along the edges (shear)", "Attractor point",
            "Gradient (one direction)", "Waves", "Ripples from the point",
            "Noise (organic)", "Random"
        };

        // ---------------------------------------------------------------
        // GRAPH: nodes (i,j) with i in 0..NU, j in 0..NV; the edges and panels of the pattern.
        // ---------------------------------------------------------------
        // The Library pattern is built by the motif library.
        public static SpaceFrameGraph Graph(SpaceFrameParameters p, int nu, int nv)
        {
            // Only the Library pattern needs the whole parameter set; every other pattern depends
            // only on the pattern value and grid size.
            return p.Pattern == SpaceFramePattern.Library
                ? SpaceFrameMotifs.Graph(p, nu, nv)
                : Graph(p.Pattern, nu, nv);
        }

        public static SpaceFrameGraph Graph(SpaceFramePattern pat, int nu, int nv)
        {
            // The grid has at least 3 columns and 2 rows of nodes; for example nu = 1 is raised to
            // 2.
            nu = Math.Max(2, nu); nv = Math.Max(1, nv);
            var g = new SpaceFrameGraph { NU = nu, NV = nv };
            // Holds one key per undirected edge, so loops that reach the same pair from both sides
            // add it once.
            var seen = new HashSet<long>(LongKey.Instance);
            Action<int, int, int, int> add = (i0, j0, i1, j1) =>
            {
                // Endpoints outside the grid are dropped silently, which lets the loops below run
                // to i = nu or j = nv and call add past the edge without special cases.
                if (i0 < 0 || j0 < 0 || i1 < 0 || j1 < 0 || i0 > nu || i1 > nu || j0 > nv || j1 > nv) return;
                int a = g.Node(i0, j0), b = g.Node(i1, j1);
                if (a == b) return;
                // The smaller id comes first, so (a,b) and (b,a) give the same key; the key stays
                // unique while node ids are below 1000003.
                long k = (long)Math.Min(a, b) * 1000003 + Math.Max(a, b);
                if (seen.Add(k)) g.Edges.Add(new[] { a, b });
            };
            // Bounds test for neighbour lookups when building diamond panels.
            Func<int, int, bool> inb = (i, j) => i >= 0 && j >= 0 && i <= nu && j <= nv;

            switch (pat)
            {
                // The three patterns share the orthogonal grid: every node links to its right and
                // upper neighbour, and the calls at i = nu or j = nv fall outside and are skipped.
                case SpaceFramePattern.SquareGrid:
                case SpaceFramePattern.Triangular:
                case SpaceFramePattern.CrossBraced:
                    // the axial grid is always in place; the diagonals are added for the triangular and X-pattern
                    for (int i = 0; i <= nu; i++)
                        for (int j = 0; j <= nv; j++) { add(i, j, i + 1, j); add(i, j, i, j + 1); }
                    for (int i = 0; i < nu; i++)
                        for (int j = 0; j < nv; j++)
                        {
                            // Triangular uses a single diagonal from lower-left to upper-right and
                            // splits each cell into the two triangles on either side of it.
                            if (pat == SpaceFramePattern.Triangular)
                            {
                                add(i, j, i + 1, j + 1);
                                g.Panels.Add(new[] { g.Node(i, j), g.Node(i + 1, j), g.Node(i + 1, j + 1) });
                                g.Panels.Add(new[] { g.Node(i, j), g.Node(i + 1, j + 1), g.Node(i, j + 1) });
                            }
                            else if (pat == SpaceFramePattern.CrossBraced)
                            {
                                // Both diagonals are added, but the cell stays one quad panel
                                // because the X has no node at its crossing.
                                add(i, j, i + 1, j + 1); add(i + 1, j, i, j + 1);   // X through the cell
                                g.Panels.Add(new[] { g.Node(i, j), g.Node(i + 1, j), g.Node(i + 1, j + 1), g.Node(i, j + 1) });
                            }
                            else g.Panels.Add(new[] { g.Node(i, j), g.Node(i + 1, j), g.Node(i + 1, j + 1), g.Node(i, j + 1) });
                        }
                    break;

                case SpaceFramePattern.DiamondGrid:
                case SpaceFramePattern.DiamondWithRings:
                    // Diagonals alternate in a checkerboard, so they meet at nodes with i + j even
                    // and enclose diamonds centred on the nodes with i + j odd.
                    for (int i = 0; i < nu; i++)
                        for (int j = 0; j < nv; j++)
                        {
                            if ((i + j) % 2 == 0) add(i, j, i + 1, j + 1); else add(i + 1, j, i, j + 1);
                        }
                    // Each ring tie runs from an even node across the odd node between it and the
                    // even node two columns on; for example (0,0) to (2,0) passes (1,0).
                    if (pat == SpaceFramePattern.DiamondWithRings)
                    {
                        // hoop ties: additional horizontal rings across every second column
                        for (int j = 0; j <= nv; j++)
                            for (int i = 0; i + 2 <= nu; i++)
                                if ((i + j) % 2 == 0) add(i, j, i + 2, j);
                    }
                    // edge ties (perimeter)
                    for (int i = 0; i + 2 <= nu; i++)
                    {
                        // Perimeter ties join boundary nodes two steps apart and start only on
                        // even nodes, so they follow the diamond corners; the parity of nv or nu
                        // decides which nodes start a tie on the far sides.
                        if (i % 2 == 0) add(i, 0, i + 2, 0);
                        if ((i + nv) % 2 == 0) add(i, nv, i + 2, nv);
                    }
                    for (int j = 0; j + 2 <= nv; j++)
                    {
                        if (j % 2 == 0) add(0, j, 0, j + 2);
                        if ((nu + j) % 2 == 0) add(nu, j, nu, j + 2);
                    }
                    // diamond faces around the odd nodes (with rings a diamond is split into two triangles)
                    for (int i = 0; i <= nu; i++)
                        for (int j = 0; j <= nv; j++)
                        {
                            // Only odd nodes are diamond centres; their four orthogonal neighbours
                            // are the diamond's corners, listed right, up, left, down.
                            if ((i + j) % 2 == 0) continue;
                            var ra = new List<int>();
                            foreach (var d in new[] { new[] { 1, 0 }, new[] { 0, 1 }, new[] { -1, 0 }, new[] { 0, -1 } })
                                if (inb(i + d[0], j + d[1])) ra.Add(g.Node(i + d[0], j + d[1]));
                            // On the perimeter an odd node has three neighbours in range and
                            // yields a triangle; a corner node has two and yields no panel.
                            if (ra.Count >= 3)
                            {
                                // The split runs along ra[0]-ra[2], the right-to-left line that
                                // matches the ring tie through this node, giving the two triangles
                                // above and below it.
                                if (pat == SpaceFramePattern.DiamondWithRings && ra.Count == 4) { g.Panels.Add(new[] { ra[2], ra[0], ra[1] }); g.Panels.Add(new[] { ra[0], ra[2], ra[3] }); }
                                else g.Panels.Add(ra.ToArray());
                            }
                        }
                    break;

                case SpaceFramePattern.Hexagonal:
                    // a brick-like approximation of the hexagons; vertical edges close both sides
                    for (int j = 0; j <= nv; j++) for (int i = 0; i < nu; i++) add(i, j, i + 1, j);
                    // Vertical edges appear only where i + j is even, staggering them row by row
                    // like brickwork.
                    for (int i = 0; i <= nu; i++) for (int j = 0; j < nv; j++) if ((i + j) % 2 == 0) add(i, j, i, j + 1);
                    // Each panel spans two cells between vertical edges, six nodes: three along
                    // row j and three back along row j+1.
                    for (int j = 0; j < nv; j++)
                        for (int i = 0; i + 2 <= nu; i++)
                            if ((i + j) % 2 == 0)
                                g.Panels.Add(new[] { g.Node(i, j), g.Node(i + 1, j), g.Node(i + 2, j), g.Node(i + 2, j + 1), g.Node(i + 1, j + 1), g.Node(i, j + 1) });
                    // The side columns are fully closed so the grid has a continuous boundary
                    // regardless of the stagger.
                    for (int j = 0; j < nv; j++) { add(0, j, 0, j + 1); add(nu, j, nu, j + 1); }
                    break;

                case SpaceFramePattern.Herringbone:
                    for (int j = 0; j <= nv; j++) for (int i = 0; i < nu; i++) add(i, j, i + 1, j);
                    for (int i = 0; i < nu; i++)
                        for (int j = 0; j < nv; j++)
                        {
                            // The diagonal direction flips with each column, so neighbouring
                            // columns lean opposite ways and form the herringbone.
                            if (i % 2 == 0) add(i, j, i + 1, j + 1); else add(i + 1, j, i, j + 1);
                            // The two triangles of each cell are split along the same diagonal
                            // that was added for that column.
                            if (i % 2 == 0)
                            {
                                g.Panels.Add(new[] { g.Node(i, j), g.Node(i + 1, j), g.Node(i + 1, j + 1) });
                                g.Panels.Add(new[] { g.Node(i, j), g.Node(i + 1, j + 1), g.Node(i, j + 1) });
                            }
                            else
                            {
                                g.Panels.Add(new[] { g.Node(i, j), g.Node(i + 1, j), g.Node(i, j + 1) });
                                g.Panels.Add(new[] { g.Node(i + 1, j), g.Node(i + 1, j + 1), g.Node(i, j + 1) });
                            }
                        }
                    for (int j = 0; j < nv; j++) { add(0, j, 0, j + 1); add(nu, j, nu, j + 1); }
                    break;

                case SpaceFramePattern.Lamella:
                    for (int j = 0; j <= nv; j++) for (int i = 0; i < nu; i++) add(i, j, i + 1, j);
                    for (int i = 0; i < nu; i++)
                        for (int j = 0; j < nv; j++)
                        {
                            // Same cell split as herringbone, but the diagonal flips on the
                            // checkerboard (i + j) instead of by column alone.
                            if ((i + j) % 2 == 0) { add(i, j, i + 1, j + 1); g.Panels.Add(new[] { g.Node(i, j), g.Node(i + 1, j), g.Node(i + 1, j + 1) }); g.Panels.Add(new[] { g.Node(i, j), g.Node(i + 1, j + 1), g.Node(i, j + 1) }); }
                            else { add(i + 1, j, i, j + 1); g.Panels.Add(new[] { g.Node(i, j), g.Node(i + 1, j), g.Node(i, j + 1) }); g.Panels.Add(new[] { g.Node(i + 1, j), g.Node(i + 1, j + 1), g.Node(i, j + 1) }); }
                        }
                    for (int j = 0; j < nv; j++) { add(0, j, 0, j + 1); add(nu, j, nu, j + 1); }
                    break;

                case SpaceFramePattern.Kagome:
                    // lines on every second row and column + diagonals through the cells between them
                    for (int j = 0; j <= nv; j += 2) for (int i = 0; i < nu; i++) add(i, j, i + 1, j);
                    for (int i = 0; i <= nu; i += 2) for (int j = 0; j < nv; j++) add(i, j, i, j + 1);
                    for (int i = 0; i < nu; i++)
                        for (int j = 0; j < nv; j++)
                            if (((i - j) % 2 + 2) % 2 == 1) add(i, j, i + 1, j + 1);
                    // The full perimeter is added on every side because the even-step loops above
                    // miss the last row or column when nv or nu is odd.
                    for (int i = 0; i < nu; i++) { add(i, 0, i + 1, 0); add(i, nv, i + 1, nv); }
                    for (int j = 0; j < nv; j++) { add(0, j, 0, j + 1); add(nu, j, nu, j + 1); }
                    // faces are found by traversing the planar graph
                    g.Panels.AddRange(Faces(g, nu, nv));
                    break;
            }
            return g;
        }

        // ---------------------------------------------------------------
        // FACES of the planar graph: the neighbours of each node are sorted by angle,
        // each half-edge is followed by turning to the neighbour before the incoming one;
        // cycles with a positive signed area are kept, collinear nodes are dropped.
        // ---------------------------------------------------------------
        static List<int[]> Faces(SpaceFrameGraph g, int nu, int nv)
        {
            // Adjacency is built from both directions of each edge, so every neighbour list is
            // complete.
            var nbrs = new Dictionary<int, List<int>>();
            foreach (var e in g.Edges)
            {
                List<int> t; if (!nbrs.TryGetValue(e[0], out t)) nbrs[e[0]] = t = new List<int>();
                t.Add(e[1]);
                if (!nbrs.TryGetValue(e[1], out t)) nbrs[e[1]] = t = new List<int>();
                t.Add(e[0]);
            }
            // Nodes are placed at their integer grid coordinates, which is enough for angles and
            // orientation.
            Func<int, double[]> xy = id => { int i, j; g.I(id, out i, out j); return new[] { (double)i, (double)j }; };
            foreach (var x in new List<int>(nbrs.Keys))
            {
                var o = xy(x);
                // Neighbours are sorted counter-clockwise by angle from -pi to pi around the node.
                nbrs[x].Sort((a, b) => { var pa = xy(a); var pb = xy(b); return Math.Atan2(pa[1] - o[1], pa[0] - o[0]).CompareTo(Math.Atan2(pb[1] - o[1], pb[0] - o[0])); });
            }
            var seen = new HashSet<long>(LongKey.Instance);
            var faces = new List<int[]>();
            foreach (var s in nbrs.Keys)
                foreach (var t0 in nbrs[s])
                {
                    // Each directed half-edge s->t0 starts at most one walk; half-edges already
                    // traced belong to a known cycle.
                    long k0 = s * 1000003L + t0;
                    if (seen.Contains(k0)) continue;
                    var cyc = new List<int>();
                    int a = s, b = t0; bool ok = true;
                    for (int guard = 0; guard < 64; guard++)
                    {
                        seen.Add(a * 1000003L + b);
                        cyc.Add(a);
                        var nb = nbrs[b]; int k = nb.IndexOf(a);
                        // Taking the neighbour just before a in counter-clockwise order keeps the
                        // walk turning as far as possible, tracing one face; the wrap-around
                        // handles k = 0.
                        int c = nb[((k - 1) % nb.Count + nb.Count) % nb.Count];
                        a = b; b = c;
                        // The walk ends when it comes back to the starting half-edge.
                        if (a == s && b == t0) break;
                        // A walk that needs 64 steps without closing is abandoned, so faces longer
                        // than 63 nodes are never produced.
                        if (guard == 63) ok = false;
                    }
                    if (!ok || cyc.Count < 3) continue;
                    double area = 0;
                    // Shoelace sum (twice the signed area); positive means the cycle runs
                    // counter-clockwise.
                    for (int m = 0; m < cyc.Count; m++) { var pa = xy(cyc[m]); var pb = xy(cyc[(m + 1) % cyc.Count]); area += pa[0] * pb[1] - pb[0] * pa[1]; }
                    if (area <= 0) continue;                     // the other orientation is the outer boundary
                    var clean = new List<int>();                // removing collinear nodes
                    for (int m = 0; m < cyc.Count; m++)
                    {
                        var pa = xy(cyc[(m - 1 + cyc.Count) % cyc.Count]); var pb = xy(cyc[m]); var pc = xy(cyc[(m + 1) % cyc.Count]);
                        // A node whose incoming and outgoing segments have near-zero cross product
                        // lies on a straight run and is left out, so a face side spanning several
                        // grid steps keeps only its end corners.
                        if (Math.Abs((pb[0] - pa[0]) * (pc[1] - pb[1]) - (pb[1] - pa[1]) * (pc[0] - pb[0])) > 1e-9) clean.Add(cyc[m]);
                    }
                    if (clean.Count >= 3) faces.Add(clean.ToArray());
                }
            return faces;
        }

        // ---------------------------------------------------------------
        // THE DRIVING FIELD f in [0,1] (1 = "more").
        // ---------------------------------------------------------------
        public static double Field(SpaceFrameParameters p, double u, double v)
        {
            // Attractor position and the angle are stored as percent and degrees; freq is floored
            // at 0.1.
            double ax = p.AttU / 100.0, ay = p.AttV / 100.0;
            double du = u - ax, dv = v - ay;
            double rad = Math.Sqrt(du * du + dv * dv);
            double ang = p.DriveAngle * Math.PI / 180.0;
            double freq = Math.Max(0.1, p.Freq);
            double f;
            switch (p.Drive)
            {
                case 1: // span - the middle of the grid is stronger
                    // Product of two half sine waves: 1 at u = v = 0.5, 0 on the border; for u =
                    // 0.25, v = 0.5 it is about 0.707.
                    f = Math.Sin(Math.PI * Math.Max(0, Math.Min(1, u))) * Math.Sin(Math.PI * Math.Max(0, Math.Min(1, v)));
                    break;
                case 2: // supports - along the edges of the grid
                    {
                        // Distance to the nearest border, doubled so it reaches 1 at the centre;
                        // for u = 0.1, v = 0.5 that is 0.2, inverted to 0.8 and squared to 0.64.
                        double edge = Math.Min(Math.Min(u, 1 - u), Math.Min(v, 1 - v)) * 2.0;
                        edge = 1.0 - Math.Max(0, Math.Min(1, edge));
                        f = edge * edge;
                        break;
                    }
                case 3: // attractor
                    {
                        // Linear falloff over radius AttR percent (at least 0.02), then
                        // smoothstep; with AttR = 50 and distance 0.25, t = 0.5 and f = 0.5.
                        double t = Math.Max(0.0, 1.0 - rad / Math.Max(0.02, p.AttR / 100.0));
                        f = t * t * (3 - 2 * t);
                        break;
                    }
                case 4: // gradient in one direction - projection on the axis of the direction (values can go beyond 0..1 - we clamp them)
                    {
                        double proj = (u - 0.5) * Math.Cos(ang) + (v - 0.5) * Math.Sin(ang);
                        // The projection is divided by its largest value over the unit square, so
                        // corners map to 0 and 1; at angle 0 the result reduces to f = u, and at
                        // 45 degrees corner (1,1) gives 1.
                        f = Math.Max(0, Math.Min(1, proj / (Math.Abs(Math.Cos(ang)) * 0.5 + Math.Abs(Math.Sin(ang)) * 0.5 + 1e-6) * 0.5 + 0.5));
                        break;
                    }
                case 5: // waves
                    {
                        double proj = u * Math.Cos(ang) + v * Math.Sin(ang);
                        // freq counts full sine periods per unit of distance along the direction.
                        f = 0.5 + 0.5 * Math.Sin(Math.PI * 2 * freq * proj);
                        break;
                    }
                case 6: // ripples from the point
                    // Cosine of distance from the attractor point, so the point itself is always
                    // 1.
                    f = 0.5 + 0.5 * Math.Cos(Math.PI * 2 * freq * rad);
                    break;
                case 7: // noise
                    // Noise is stretched by 1.6 around 0.5 to widen contrast, then clamped back
                    // into range.
                    f = Math.Max(0, Math.Min(1, 0.5 + 1.6 * (Noise(u * freq * 2, v * freq * 2, p.Seed) - 0.5)));
                    break;
                case 8: // random
                    // u and v are quantised to about 1/997 steps and hashed with the seed, so
                    // nearby points in one step share a value; the mask drops the sign and the
                    // modulus maps to 0..1.
                    f = (unchecked((((int)(u * 997 + 0.5)) * 73856093) ^ (((int)(v * 991 + 0.5)) * 19349663) ^ (p.Seed * 83492791)) & int.MaxValue) % 10007 / 10006.0;
                    break;
                default:
                    // Unknown drives, including 0, return 1 directly, so Invert does not apply to
                    // them.
                    return 1;
            }
            return p.Invert ? (1 - f) : f;
        }

        // Size of the surface the closing lines are drawn on.
        public static void CloseSurface(SpaceFrameParameters p, out double w, out double h)
        {
            // The grid count is clamped (U to 2..80, V to 1..60) and scaled by 1.8 per cell; for U
            // = 10 the width is 18.
            w = Math.Max(2, Math.Min(80, p.U)) * 1.8;
            h = Math.Max(1, Math.Min(60, p.V)) * 1.8;
        }

        /// <summary>
        /// Cache state is per thread, so parallel callers never share a prepared field.
        /// </summary>
        [ThreadStatic] static SpaceFrameParameters closeFor;          // parameters the cached field was prepared for
        [ThreadStatic] static ClosingLines.Field closeField;
        [ThreadStatic] static double closeW;
        [ThreadStatic] static double closeH;
        public static bool ClosedByLine(SpaceFrameParameters p, double u, double v)
        {
            if (p == null || !p.CloseOn || !p.Panels) return false;
            // The cache is matched by object reference, not by value; passing the same instance
            // again reuses the prepared field.
            if (!ReferenceEquals(closeFor, p))
            {
                CloseSurface(p, out closeW, out closeH);
                closeField = ClosingLines.Prepare(p.CloseLines, closeW, closeH);
                closeFor = p;
            }
            // u and v are scaled to the surface size before sampling, and a factor below 0.5
            // counts as closed.
            return closeField != null && closeField.Factor(u * closeW, v * closeH) < 0.5;
        }

        // SCALING BY THE FIELD (for the members)
        public static double Scale(SpaceFrameParameters p, double f)
        {
            if (p.Drive <= 0) return 1.0;
            // The field blends LowPct at f = 0 to HighPct at f = 1, in percent, with a floor of
            // 0.05; with 50 and 150 and f = 0.5 the scale is 1.0.
            return Math.Max(0.05, (p.LowPct + (p.HighPct - p.LowPct) * f) / 100.0);
        }

        // --- noise --------------------------------------------------------------
        static double Hash(int x, int y, int s)
        {
            // Integer overflow is intended as part of the mixing; the result is a value in 0..1
            // fixed by x, y and seed.
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + s * 982451653;
                h = (h ^ (h >> 13)) * 1274126177;
                h = h ^ (h >> 16);
                return (h & 0x7fffffff) / 2147483647.0;
            }
        }
        static double Noise(double x, double y, int s)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            double xf = x - xi, yf = y - yi;
            // Smoothstep fades the fractions so the interpolated surface has no creases at cell
            // edges.
            xf = xf * xf * (3 - 2 * xf); yf = yf * yf * (3 - 2 * yf);
            double v00 = Hash(xi, yi, s), v10 = Hash(xi + 1, yi, s), v01 = Hash(xi, yi + 1, s), v11 = Hash(xi + 1, yi + 1, s);
            // Bilinear blend of the four lattice-corner hashes, so the result stays within 0..1.
            return (v00 + (v10 - v00) * xf) * (1 - yf) + (v01 + (v11 - v01) * xf) * yf;
        }

        // --- pattern helpers ----------------------------------------------------
        public static bool Boundary(SpaceFrameGraph g, int a, int b)
        {
            int ai, aj, bi, bj;
            g.I(a, out ai, out aj); g.I(b, out bi, out bj);
            // A negative index means a node off the grid, which never counts as boundary.
            if (ai < 0 || bi < 0) return false;
            // True only when both ends sit on the same border column (0 or NU) or the same border
            // row (0 or NV); corner-to-corner steps along one side qualify.
            return (ai == bi && (ai == 0 || ai == g.NU)) || (aj == bj && (aj == 0 || aj == g.NV));
        }

        // --- (u,v) -> a point on the hemisphere ----------------------------------
        public static P3 Sample(double u, double v)
        {
            // u wraps once around the full circle.
            double theta = u * 2 * Math.PI;
            // v rises from the equator to 0.98 of a right angle (88.2 degrees), so the top row
            // stays a ring of distinct points rather than meeting at the pole.
            double phi = v * Math.PI / 2 * 0.98;
            return new P3(
                Math.Cos(theta) * Math.Cos(phi),
                Math.Sin(theta) * Math.Cos(phi),
                Math.Sin(phi));
        }
    }
}
