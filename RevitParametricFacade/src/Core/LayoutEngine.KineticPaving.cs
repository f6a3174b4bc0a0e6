/*
 * Turns facade parameters into layout geometry for seven kinetic styles and for paving.
 * BuildKinetic2 switches on p.Kinetic and tiles the L×H wall for the chosen style. For every piece
 * it samples the openness function `open` at a representative point, then appends flat Pieces (2D
 * outlines with a depth) or 3D Plates to the shared FacadeLayout. Fan3 and Rounded are geometry
 * helpers for those generators. AddImagePresets registers named parameter sets that select these
 * styles. BuildPaving bounds the unit size, clamps the style index and hands off to a paving
 * routine; the helpers below it sample the pattern field, add pieces with optional holes, and
 * build rotated, rectangular, circular and rounded-square outlines.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Facade layouts: discrete kinetic styles and paving, with projection scaled by the
    /// per-piece openness.
    /// </summary>
    public static partial class LayoutEngine
    {
        #region Kinetic 2: social media emoji sets

        /// <summary>
        /// L and H are the wall width and height, open(x, y) gives the openness at a wall point, T
        /// is the piece thickness and proj the extra lift at full openness. Each case appends to
        /// lay.Pieces or lay.Plates. A Kinetic value that is not listed in the switch adds nothing.
        /// </summary>
        private static void BuildKinetic2(FacadeParameters p, double L, double H,
            FacadeLayout lay, Func<double, double, double> open, double T, double proj)
        {
            // Both cell sizes are floored at 0.1 so the lattice counts below stay finite and no
            // division is by zero.
            double CW = Math.Max(0.1, p.CellWidth);
            double CH = Math.Max(0.1, p.CellHeight);

            // The wall rectangle is the region TriangleCells fills, and it is the starting polygon
            // that every Voronoi cell is clipped from.
            var outline = new List<Pt2> { new Pt2(0, 0), new Pt2(L, 0), new Pt2(L, H), new Pt2(0, H) };
            // Only the ScoopTiles case draws from this generator, so its per-tile corner choices
            // repeat for the same Seed.
            var rnd = new Random(p.Seed * 31 + 5);

            switch (p.Kinetic)
            {
                case KineticType.StarPops:
                {
                    // Star: one triangle per cell, fanned to an apex pushed toward the upright
                    // vertex, so the cell pops up where the image calls for it.
                    foreach (var D in TriangleCells(L, H, CW, CH, outline))
                    {
                        var A = p.GapX > 0 ? Inset(D, p.GapX / 2.0) : D;      // off the slit so the joint grid shows through
                        // Skips triangles that the inset shrank to nothing or to fewer than three
                        // points.
                        if (A.Count < 3 || Math.Abs(SignedArea(A)) < 0.0001) continue;
                        var c = Centroid(A);
                        double f = open(c.X, c.Y);
                        // The flat base piece is always added, so a closed star still shows as a
                        // plain triangle carrying its openness.
                        lay.Pieces.Add(new Piece { Outer = Orient(A, true), F = f, Depth = T });
                        // The raised fan is built only for pieces that started as true triangles
                        // and are at least slightly open.
                        if (f < 0.06 || D.Count != 3) continue;                // closed stars stay flat (cost cap)
                        // The scale of the raised outline grows with openness: f = 0 gives 0.22 of
                        // the piece, f = 1 gives 0.72.
                        double s = 0.22 + 0.5 * f;
                        // apex pushed toward the apex-side vertex whenever the triangle is vertically
                        // asymmetric (the star's sharp tip is the upright point)
                        int apexV = 0; double bestV = double.MinValue;
                        // Tests whether the vertex heights above the lowest one sum to more than
                        // 1.5 × the height range. For ys 0, 1, 1 the sum is 2 > 1.5, so upUp is
                        // true and the loop picks a top vertex. For ys 0, 0, 1 the sum is 1, so it
                        // picks a bottom vertex.
                        bool upUp = (D[0].Y + D[1].Y + D[2].Y - 3 * Math.Min(D[0].Y, Math.Min(D[1].Y, D[2].Y)))
                                    > 1.5 * (Math.Max(D[0].Y, Math.Max(D[1].Y, D[2].Y)) - Math.Min(D[0].Y, Math.Min(D[1].Y, D[2].Y)));
                        for (int i = 0; i < 3; i++)
                        {
                            double v = upUp ? D[i].Y : -D[i].Y;               // image-up direction
                            // The comparison is strict, so when two vertices tie the lower index
                            // wins.
                            if (v > bestV) { bestV = v; apexV = i; }
                        }
                        var outer = new List<P3>();
                        // The raised outline is the inset triangle scaled about its centroid by s
                        // and floated 0.001 above the face, so it does not sit exactly on the base
                        // piece.
                        foreach (var q0 in A) outer.Add(new P3(c.X + (q0.X - c.X) * s, c.Y + (q0.Y - c.Y) * s, T + 0.001));
                        var q = A[Math.Min(apexV, A.Count - 1)];
                        // The apex sits 35% of the scaled distance toward the chosen vertex and is
                        // lifted by proj·f. The ring stays at T, so the pop height follows
                        // openness.
                        var ap = new P3(c.X + (q.X - c.X) * s * 0.35, c.Y + (q.Y - c.Y) * s * 0.35, T + proj * f + 0.002);
                        // The fan plates get 0.6 of the base thickness.
                        Fan3(lay, outer, ap, T * 0.6, f);
                    }
                    break;
                }
                case KineticType.PetalStars:
                {
                    // Rhombille / petal star: a hex lattice of circumradius R; each cell yields three
                    // petals (hub plus three consecutive vertices), lifted toward the outer edge
                    // midpoint by the openness there.
                    double R = CW / Math.Sqrt(3.0), rr = Math.Sqrt(3.0) * R, dy = 1.5 * R;
                    // Extra rows and columns, together with starting at −1, let partial hexes
                    // cover all four wall edges. With CW = 1.0 the values are R ≈ 0.577, a column
                    // pitch rr = 1.0 and a row pitch dy ≈ 0.866.
                    int rows = (int)Math.Ceiling(H / dy) + 2, cols = (int)Math.Ceiling(L / rr) + 2;
                    for (int row = -1; row < rows; row++)
                    {
                        for (int col = -1; col < cols; col++)
                        {
                            // Odd rows shift half a pitch. The double modulo keeps row −1 counted
                            // as odd, because C# gives −1 % 2 = −1.
                            var P = new Pt2(col * rr + ((row % 2 + 2) % 2 == 1 ? rr / 2.0 : 0), row * dy);
                            var v = new Pt2[6];
                            for (int k = 0; k < 6; k++)
                            {
                                // Vertices start at 90°, so each hexagon has a vertex straight up.
                                double ang = Math.PI / 2.0 + k * Math.PI / 3.0;
                                v[k] = new Pt2(P.X + R * Math.Cos(ang), P.Y + R * Math.Sin(ang));
                            }
                            // The three petals use vertices k, k+1 and k+2 for k = 0, 2, 4.
                            // Together with the hub they split the hexagon into three rhombi.
                            for (int k = 0; k < 6; k += 2)                       // 3 alternating vertices
                            {
                                var a0 = v[k]; var a1 = v[(k + 1) % 6]; var a2 = v[(k + 2) % 6];
                                var mid = new Pt2((P.X + a1.X) / 2.0, (P.Y + a1.Y) / 2.0);
                                // Drops a petal whose hub-to-vertex midpoint lies more than 5% of
                                // R outside the wall.
                                if (mid.X < -0.05 * R || mid.X > L + 0.05 * R || mid.Y < -0.05 * R || mid.Y > H + 0.05 * R) continue;
                                // Openness is read at the midpoint clamped onto the wall, so
                                // petals just past an edge take the edge value.
                                double f = open(Clamp(mid.X, 0, L), Clamp(mid.Y, 0, H));
                                // petal = these four points with every edge subdivided into a polyline
                                // that bulges toward the midpoint
                                var tri = new List<Pt2> { P, a0, a1, a2 };
                                var petal = new List<Pt2>();
                                // Half the gap, but never under 0.004, so neighbouring petals
                                // always stay separated.
                                double slip = Math.Max(0.004, p.GapX / 2.0);  // pull edges off for the joint
                                for (int e = 0; e < 4; e++)
                                {
                                    var e0 = tri[e]; var e1 = tri[(e + 1) % 4];
                                    double ex = e1.X - e0.X, ey = e1.Y - e0.Y, el = Math.Sqrt(ex * ex + ey * ey);
                                    double nxp = -ey / el, nyp = ex / el;              // normal
                                    // The normal is flipped when needed so it points toward the
                                    // petal midpoint, which moves the offset points inward
                                    // whatever the edge direction.
                                    if ((mid.X - e0.X) * nxp + (mid.Y - e0.Y) * nyp < 0) { nxp = -nxp; nyp = -nyp; }
                                    // Six samples per edge for t = 0 … 5/6. Each edge's end point
                                    // is left out because the next edge starts there.
                                    for (int s = 0; s < 6; s++)
                                    {
                                        double t = s / 6.0;
                                        // The offset is zero at both edge ends apart from slip and
                                        // peaks mid-edge. For el = 0.577 and f = 1, mid-edge it is
                                        // 0.577 × 0.16 ≈ 0.092 plus slip.
                                        double bulge = el * (0.1 + 0.06 * f) * Math.Sin(Math.PI * t) + slip;
                                        petal.Add(new Pt2(e0.X + ex * t + nxp * bulge, e0.Y + ey * t + nyp * bulge));
                                    }
                                }
                                // Petals that reach past the wall are cut to the rectangle.
                                // Anything too small after that is dropped.
                                var clipped = ClipToRect(petal, L, H);
                                if (clipped.Count < 3 || Math.Abs(SignedArea(clipped)) < 0.0001) continue;
                                // The lift axis runs from hub P to the middle vertex a1. eul2 is
                                // its squared length, used to project points onto it.
                                double eux = a1.X - P.X, euy = a1.Y - P.Y, eul2 = eux * eux + euy * euy;
                                var outer = new List<P3>();
                                foreach (var cp in clipped)
                                {
                                    // height rises along the hub-to-vertex axis
                                    double tpos = Clamp(((cp.X - P.X) * eux + (cp.Y - P.Y) * euy) / eul2, 0.0, 1.0);
                                    // Height runs from 0.004 at the hub to 0.004 + proj·f at the
                                    // far vertex, and the 1.6 power keeps most of the rise near
                                    // the tip.
                                    double h = 0.004 + proj * f * Math.Pow(tpos, 1.6);
                                    outer.Add(new P3(cp.X, cp.Y, h));
                                }
                                // The petal is closed by a fan to a point over the midpoint, at
                                // 0.42 of the full lift.
                                Fan3(lay, outer, new P3(mid.X, mid.Y, 0.004 + proj * f * 0.42), T, f);
                            }
                        }
                    }
                    break;
                }
                case KineticType.FlowSlits:
                {
                    // Vertical columns, each a polygon whose side edges follow the gap at each height;
                    // with beads the gap follows the openness.
                    int i = Math.Max(2, (int)Math.Round(L / CW));
                    // At least two columns. For L = 10 and CW = 0.35 there are round(28.57) = 29
                    // columns, each w ≈ 0.345 wide.
                    double w = L / i;
                    // The gap ranges from GapX up to 90% of a column width. gMax is never below
                    // gMin.
                    double gMin = Math.Max(0, p.GapX), gMax = Math.Max(gMin, w * 0.9);
                    // For H = 3 this gives 75 samples, clamped to 40 … 260.
                    int seg = Math.Max(40, Math.Min(260, (int)(H / 0.04)));      // about one sample per 40mm of height
                    var beads = p.Beads;
                    Func<int, double, double> gapAt = (col, y) =>               // edge-to-edge match gap at height y
                    {
                        // The wall edges (col 0 and col i) count as fully open. The inner boundary
                        // between columns col−1 and col is sampled through Openness.
                        double openB = col == 0 || col >= i ? 1.0 : Openness(open, col * w, y, col - 1);
                        // Without beads, the factor is fixed at 0.5, so every gap is (gMin +
                        // gMax)/2 at all heights. With beads, full openness gives gMin and zero
                        // openness gives gMax.
                        return gMin + (gMax - gMin) * (1 - (beads ? openB : 0.5)); // beads close as openness→1
                    };
                    for (int j = 0; j < i; j++)
                    {
                        var poly = new List<Pt2>();
                        for (int k = 0; k <= seg; k++)
                        {
                            double y = H * k / seg;
                            // The left edge runs upward and is offset by half the gap at boundary
                            // j.
                            poly.Add(new Pt2(j * w + gapAt(j, y) / 2.0, y));
                        }
                        for (int k = seg; k >= 0; k--)
                        {
                            double y = H * k / seg;
                            // The right edge runs back down and uses boundary j+1. The next
                            // column's left edge evaluates the same gapAt(j+1, y), so the space
                            // between them equals that gap exactly.
                            poly.Add(new Pt2((j + 1) * w - gapAt(j + 1, y) / 2.0, y));
                        }
                        // Each column carries one openness value, taken at its centre at
                        // mid-height.
                        double f = open((j + 0.5) * w, H / 2.0);
                        lay.Pieces.Add(new Piece { Outer = Orient(poly, true), F = f, Depth = T });
                    }
                    break;
                }
                case KineticType.DiscShingles:
                {
                    // Dark ridges between columns, discs studding them. Each disc is tilted about
                    // its rod by its own image openness (θ = (f−0.5)·2·angle).
                    double CC = CW + p.GapX, RR = CH + p.GapY;
                    // The column and row pitches include the gaps. Both counts are at least 1, and
                    // any leftover space is split evenly on both sides by ox and oy.
                    int cols = Math.Max(1, (int)Math.Floor(L / CC));
                    int rows = Math.Max(1, (int)Math.Floor(H / RR));
                    double ox = (L - cols * CC) / 2.0 + CC / 2.0, oy = (H - rows * RR) / 2.0 + RR / 2.0;
                    // The disc radius is half the smaller cell side, floored at 0.03.
                    double rad = Math.Max(0.03, Math.Min(CW, CH) / 2.0);
                    const int SEG = 24;
                    double ridgeW = 0.025, gd = 0.05;
                    for (int c = 0; c < cols; c++)
                    {
                        double cx = ox + c * CC;
                        // Every column gets a full-height ridge strip, ridgeW wide and gd deep,
                        // with openness 0.
                        lay.Pieces.Add(new Piece
                        {
                            Outer = new List<Pt2> { new Pt2(cx - ridgeW / 2, 0), new Pt2(cx + ridgeW / 2, 0),
                                                    new Pt2(cx + ridgeW / 2, H), new Pt2(cx - ridgeW / 2, H) },
                            F = 0.0, Depth = gd                                 // solid dark ridge — the groove
                        });
                        for (int r = 0; r < rows; r++)
                        {
                            // Odd columns are staggered up by half a row pitch.
                            double cy = oy + r * RR + ((c & 1) == 1 ? RR / 2.0 : 0.0);
                            // Drops discs whose top would pass the wall top. This can only happen
                            // in the staggered columns or when the row pitch is under the disc
                            // diameter.
                            if (cy + rad > H) continue;                         // reaches past the wall
                            double s = open(cx, cy);
                            // Tilt runs from −KineticAngle at s = 0 through 0 at s = 0.5 to
                            // +KineticAngle at s = 1. With 55°, s = 0.75 gives 27.5°.
                            double th = p.KineticAngle * Math.PI / 180.0 * (s - 0.5) * 2.0;  // s=.5 flat
                            double ctx = Math.Cos(th), stx = Math.Sin(th);
                            // The lowest disc point is hBase − rad·|sin θ|. It therefore stays
                            // exactly gd + 0.01 above the base whatever the tilt.
                            double hBase = gd + 0.01 + rad * Math.Abs(stx);     // keeps the lowest point above the groove
                            var plate = new Plate { T = T, F = s };
                            for (int k = 0; k < SEG; k++)
                            {
                                double a = 2 * Math.PI * k / SEG;
                                // The circle is rotated about the vertical axis through its
                                // centre: x shrinks by cos θ while depth changes by cos(a)·sin θ.
                                plate.Pts.Add(new P3(cx + rad * Math.Cos(a) * ctx, cy + rad * Math.Sin(a),
                                                     hBase + rad * Math.Cos(a) * stx));
                            }
                            lay.Plates.Add(plate);
                        }
                    }
                    break;
                }
                case KineticType.ScoopTiles:
                {
                    // 3D mosaic: each tile is a 4×4 grid of plates whose height rises toward one
                    // randomly chosen corner, scaled by the tile's openness.
                    foreach (var Dc in RectCells(L, H, CW, CH, p.GapX, p.GapY))
                    {
                        // The cell bounds come back as x0..x1 across and z0..z1 up the wall. They
                        // are used as the plate's second plan coordinate.
                        double x0 = 0, x1 = 0, z0 = 0, z1 = 0;
                        Bounds(Dc, out x0, out x1, out z0, out z1);
                        double o = open((x0 + x1) / 2, (z0 + z1) / 2);
                        // The generator is drawn once per cell, in the order RectCells returns
                        // them, and picks one of four corners with equal chance.
                        int turn = (int)(rnd.Next(4));                          // 0..3: radiating from which corner
                        Func<double, double, double> wz = (u2, v) =>             // u2,v ∈ [0,1] cell coords
                        {
                            double u = u2; double z;
                            // Each weight passed to Tile is a bilinear product equal to 1 at one
                            // corner and 0 along the two opposite edges. The corners are: turn 1
                            // at (u, v) = (0, 0), turn 2 at (0, 1), turn 3 at (1, 1) and the
                            // default at (1, 0).
                            switch (turn)
                            {
                                case 1: z = Tile(o, (1 - v) * (1 - u)); break;   // raised peak at origin
                                case 2: z = Tile(o, v * (1 - u)); break;         // raised peak at x1
                                case 3: z = Tile(o, v * u); break;               // raised peak at corner11(+x1,+z1)
                                default: z = Tile(o, (1 - v) * u);               // raised peak at z1
                                    break;
                            }
                            return 0.006 + proj * z;
                        };
                        // Each cell becomes a 4×4 grid, split into 32 triangle plates in all.
                        const int RES = 4;
                        for (int i = 0; i < RES; i++)
                            for (int j = 0; j < RES; j++)
                            {
                                double u0 = (double)i / RES, v0 = (double)j / RES;
                                double u1 = (double)(i + 1) / RES, v1 = (double)(j + 1) / RES;
                                // Shared corners of neighbouring sub-tiles come from the same wz
                                // call, so the triangles meet without steps inside a cell.
                                var P00 = new P3(x0 + (x1 - x0) * u0, z0 + (z1 - z0) * v0, wz(u0, v0));
                                var P10 = new P3(x0 + (x1 - x0) * u1, z0 + (z1 - z0) * v0, wz(u1, v0));
                                var P11 = new P3(x0 + (x1 - x0) * u1, z0 + (z1 - z0) * v1, wz(u1, v1));
                                var P01 = new P3(x0 + (x1 - x0) * u0, z0 + (z1 - z0) * v1, wz(u0, v1));
                                // two triangles per sub-tile
                                lay.Plates.Add(new Plate { T = T, F = o, Pts = new List<P3> { P00, P10, P11 } });
                                lay.Plates.Add(new Plate { T = T, F = o, Pts = new List<P3> { P00, P11, P01 } });
                            }
                    }
                    break;
                }
                case KineticType.VoronoiFloat:
                {
                    // Jittered lattice → every cell becomes a Voronoi polygon, inset by the slit,
                    // rounded and lifted by its openness.
                    int nx = (int)Math.Ceiling(L / CW) + 2, ny = (int)Math.Ceiling(H / CH) + 2;
                    // Above 5000 seeds, both cell sizes grow by the same factor to bring nx·ny
                    // down to roughly 5000. For L = 40, H = 20 and 0.4 cells, 102×52 = 5304
                    // becomes 100×51 = 5100.
                    if ((long)nx * ny > 5000) { double kSh = Math.Sqrt(5000.0 / ((long)nx * ny)); CW /= kSh; CH = CH / kSh; nx = (int)Math.Ceiling(L / CW) + 2; ny = (int)Math.Ceiling(H / CH) + 2; }
                    // A separate generator seeds the Voronoi points, so they do not depend on how
                    // many values the other cases drew.
                    var rr = new Random(p.Seed * 7919 + 13);
                    var seeds = new Pt2[nx, ny];
                    double jt = Clamp(p.Jitter, 0, 1);
                    for (int ix = 0; ix < nx; ix++)
                        for (int iy = 0; iy < ny; iy++)
                        {
                            // Index −1 offsets put the first ring of seeds outside the wall. Odd
                            // rows shift half a cell, and jitter moves each seed by up to ±jt/2 of
                            // a cell on each axis.
                            double sx = (ix - 1 + 0.5) * CW + ((iy & 1) == 1 ? CW * 0.5 : 0.0) + (rr.NextDouble() - 0.5) * jt * CW;
                            double sy = (iy - 1 + 0.5) * CH + (rr.NextDouble() - 0.5) * jt * CH;
                            seeds[ix, iy] = new Pt2(sx, sy);
                        }
                    // The slit is at least 0.01 wide, so neighbouring Voronoi tops never touch.
                    double gap = Math.Max(0.01, p.GapX);
                    for (int ix = 0; ix < nx; ix++)
                        for (int iy = 0; iy < ny; iy++)
                        {
                            var D = new Pt2(seeds[ix, iy].X, seeds[ix, iy].Y);
                            var cell = new List<Pt2>(outline);                 // start from the sheet
                            // Only seeds within two lattice steps each way cut the cell, which
                            // bounds the work per cell at 24 half-plane clips.
                            for (int ox2 = -2; ox2 <= 2; ox2++)
                            {
                                for (int oy = -2; oy <= 2; oy++)
                                {
                                    // Once a cell has collapsed, further clipping is skipped.
                                    if (ox2 == 0 && oy == 0 || cell.Count < 3) continue;
                                    int ux = ix + ox2, uy = iy + oy;
                                    if (ux < 0 || uy < 0 || ux >= nx || uy >= ny) continue;
                                    var u = seeds[ux, uy];
                                    // keep the side containing D: (p − mid)·(u − D) ≤ 0
                                    double mx = (D.X + u.X) / 2.0, my = (D.Y + u.Y) / 2.0;
                                    cell = ClipHalfPlane(cell, u.X - D.X, u.Y - D.Y,
                                        mx * (u.X - D.X) + my * (u.Y - D.Y));
                                }
                            }
                            if (cell.Count < 3 || Math.Abs(SignedArea(cell)) < 0.0001) continue;
                            // Half the gap comes off each side, so two neighbouring tops end up
                            // one full gap apart.
                            var inner = Inset(cell, gap / 2.0);                // top face = cell minus slit
                            // Corners are rounded with 12% of the smaller cell side. Rounded
                            // itself caps this radius on short edges.
                            var rounded = Rounded(inner, Math.Min(CW, CH) * 0.12);
                            if (rounded.Count < 3 || Math.Abs(SignedArea(rounded)) < 0.0001) continue;
                            var ic = Centroid(rounded);
                            double f = open(ic.X, ic.Y);
                            // The lift is passed as W0 = proj·f, so a closed cell stays on the
                            // face and a fully open one rises by proj.
                            lay.Pieces.Add(new Piece { Outer = Orient(rounded, true), F = f, Depth = T, W0 = proj * f });
                        }
                    break;
                }
                case KineticType.HexPops:
                {
                    // Hexagon pop-outs separated by Y joints: open, whole hexagons become tilted
                    // plates; the rest get three slit triangles radiating from their +x vertex.
                    double hw = CW / 2.0, hH = Math.Sqrt(3.0) * hw / 2.0;
                    // hw is the circumradius and hH the apothem of a hexagon with a flat top and
                    // bottom. For CW = 0.9 that gives hw = 0.45, hH ≈ 0.390 and a column pitch of
                    // 0.675.
                    double hD = 1.5 * hw;                                       // hex-centre grid
                    int ncols = (int)Math.Ceiling(L / hD) + 2, nrows = (int)Math.Ceiling(H / (2 * hH)) + 2;
                    double depth = hw * 0.22;
                    // The slit width is 4% of the radius, clamped to 0.008 … 0.03.
                    double slit = Math.Max(0.008, Math.Min(0.03, hw * 0.04));
                    for (int c = -1; c < ncols; c++)
                    {
                        for (int r = -1; r < nrows; r++)
                        {
                            // Odd columns are shifted up by one apothem, so the hexagons
                            // interlock.
                            double hx = c * hD, hy = r * 2 * hH + ((c & 1) == 1 ? hH : 0);
                            // Openness is read at the hex centre clamped onto the wall, so
                            // hexagons outside the wall still get an edge value.
                            double s = open(Clamp(hx, 0, L), Clamp(hy, 0, H));
                            // A hexagon counts as whole only if its bounding box lies inside the
                            // wall, within a 1e-6 tolerance.
                            bool whole = hx - hw >= -1e-6 && hx + hw <= L + 1e-6 && hy - hH >= -1e-6 && hy + hH <= H + 1e-6;
                            // A plate is built only for hexagons that are both whole and at least
                            // half open. Any other position falls to the Y joint below.
                            if (s >= 0.5 && whole)
                            {
                                // tilt grows with (openness − 0.5)
                                double slope = (s - 0.5) * 2.0;
                                double hsh = Math.Max(0.005, p.GapX / 2.0);     // corner slip → visible V joint
                                var plate = new Plate { T = T, F = s };
                                for (int k = 0; k < 6; k++)
                                {
                                    double ang = k * Math.PI / 3.0;
                                    double ox3 = hx + (hw - hsh) * Math.Cos(ang);
                                    double oy3 = hy + (hw - hsh) * Math.Sin(ang);
                                    // Height is 0.006 at the top edge and rises toward the bottom
                                    // edge by up to proj·(0.3 + 0.7·slope). The plate therefore
                                    // tilts even at s = 0.5, where slope is 0.
                                    plate.Pts.Add(new P3(ox3, oy3, 0.006 + (hy + hH - oy3) / (2.0 * hH) * proj * (0.3 + 0.7 * slope)));
                                }
                                lay.Plates.Add(plate);
                            }
                            else
                            {
                                double dx = hx + hw, dy = hy;                   // this hub's +x vertex
                                // Y joints are drawn only where the hexagon's +x vertex lies on
                                // the wall.
                                if (dx < 0 || dx > L || dy < 0 || dy > H) continue;
                                for (int k = 0; k < 3; k++)                     // one triangle per edge direction
                                {
                                    // The arms run at 0°, 120° and 240°. From a flat-topped
                                    // hexagon's +x vertex, the 120° and 240° arms lie along its
                                    // two edges and the 0° arm points away, forming the Y.
                                    double ang = k * 2.0 * Math.PI / 3.0;
                                    double cx = Math.Cos(ang), cy = Math.Sin(ang);
                                    // (px, py) is the arm's unit normal scaled to half the slit,
                                    // so each arm becomes a quad slit wide and depth long.
                                    double px = (0 - cy) * slit / 2.0, py = cx * slit / 2.0;  // offset off vertex & centre
                                    var tri = new List<Pt2> { new Pt2(dx + px, dy + py),
                                        new Pt2(dx + cx * depth + px, dy + cy * depth + py),
                                        new Pt2(dx + cx * depth - px, dy + cy * depth - py),
                                        new Pt2(dx - px, dy - py) };
                                    var clipped = ClipToRect(tri, L, H);
                                    if (clipped.Count < 3 || Math.Abs(SignedArea(clipped)) < 0.000001) continue;
                                    // The slits are stored as shallow pieces in material 1, and
                                    // they keep the hexagon's openness.
                                    lay.Pieces.Add(new Piece { Outer = Orient(clipped, true), F = s, Depth = 0.008, Mat = 1 });
                                }
                            }
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Closes an outline into a pyramid: one triangle plate per outline edge to the apex. The
        /// modulo joins the last point back to the first.
        /// </summary>
        private static void Fan3(FacadeLayout lay, List<P3> outline, P3 apex, double T, double f)
        {
            for (int k = 0; k < outline.Count; k++)
                lay.Plates.Add(new Plate { T = T, F = f, Pts = new List<P3> { outline[k], outline[(k + 1) % outline.Count], apex } });
        }

        /// <summary>Replace each vertex of a (winding-agnostic) polygon with a quadratic Bezier from
        /// the two cut points at distance r along its edges, control at the vertex.</summary>
        private static List<Pt2> Rounded(List<Pt2> poly, double r)
        {
            // The input list itself is returned when there is nothing to round or the radius is
            // negligible.
            if (poly == null || poly.Count < 3 || r <= 1e-4) return poly;
            var o = new List<Pt2>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var prev = poly[(i + n - 1) % n]; var P = poly[i]; var nx = poly[(i + 1) % n];
                double a = Math.Sqrt((prev.X - P.X) * (prev.X - P.X) + (prev.Y - P.Y) * (prev.Y - P.Y));
                double b = Math.Sqrt((nx.X - P.X) * (nx.X - P.X) + (nx.Y - P.Y) * (nx.Y - P.Y));
                // The cut distance is capped at 45% of the shorter neighbouring edge, so the cuts
                // from two adjacent corners never cross. For a unit square with r = 0.1, every cut
                // lands 0.1 along each edge.
                double rr = Math.Min(r, Math.Min(a, b) * 0.45);
                // If a neighbouring edge has zero length, the corner is kept as is, which also
                // avoids dividing by a or b.
                if (rr < 1e-4) { o.Add(P); continue; }
                var giP = new Pt2(P.X + (prev.X - P.X) / a * rr, P.Y + (prev.Y - P.Y) / a * rr);
                var giN = new Pt2(P.X + (nx.X - P.X) / b * rr, P.Y + (nx.Y - P.Y) / b * rr);
                // Five curve points per corner, from one cut point through the vertex-controlled
                // bend to the other. A polygon of n corners becomes up to 5n points.
                for (int s = 0; s <= 4; s++)
                {
                    double t = s / 4.0, u = 1 - t;
                    o.Add(new Pt2(u * u * giP.X + 2 * u * t * P.X + t * t * giN.X,
                                  u * u * giP.Y + 2 * u * t * P.Y + t * t * giN.Y));
                }
            }
            return o;
        }

        #endregion Kinetic 2

        #region Image presets (geometry designs with a native image-pattern wiring)

        private static void AddImagePresets(Dictionary<string, FacadeParameters> d)
        {
            // Each call builds a fresh parameter set with the shared kinetic defaults, so the
            // presets below never share an instance.
            Func<KineticType, FacadeParameters> K = k => new FacadeParameters
            {
                Type = FacadeType.Kinetic, Kinetic = k, PanelDepth = 0.02, GapX = 0.02, GapY = 0.02,
                MinSize = 0, MaxSize = 1,
            };
            FacadeParameters p;

            p = K(KineticType.StarPops); p.Pattern = PatternType.Noise; p.Frequency = 1.3;
                p.CellWidth = 1.2; p.CellHeight = 1.04; p.Projection = 0.18; p.PanelDepth = 0.03; p.GapX = 0.012;
                p.Material = "Pelvatra - White Composite";
                // Presets are keyed by display name, and a later assignment to the same key
                // replaces the earlier one.
                d["3D · Star triangle pops"] = p;

            p = K(KineticType.PetalStars); p.Pattern = PatternType.Wave; p.Frequency = 1.2;   // rhombille lattice: petals per hex
                // PetalStars sizes its lattice from CellWidth alone, so CellHeight is left at its
                // default.
                p.CellWidth = 1.0; p.Projection = 0.22;
                p.Material = "Pelvatra - Champagne Aluminium";
                d["3D · Petal stars (rhombille)"] = p;

            // Flow & rain: vertical serpentine loops, beads optional
            p = K(KineticType.FlowSlits); p.Pattern = PatternType.GradientVertical; p.Invert = true;
                // With Beads off, FlowSlits keeps every slit at the mid gap, and the vertical
                // gradient sets only each column's stored openness.
                p.CellWidth = 0.35; p.CellHeight = 1.0; p.GapX = 0.008; p.Beads = false; p.PanelDepth = 0.04;
                p.Material = "Pelvatra - White Composite";
                d["3D · Flowing slits (drops)"] = p;
            p = K(KineticType.FlowSlits); p.Pattern = PatternType.GradientVertical; p.Invert = true;
                // With Beads on, the slit width follows the inverted vertical gradient along each
                // boundary.
                p.CellWidth = 0.3; p.CellHeight = 0.6; p.GapX = 0.01; p.Beads = true; p.PanelDepth = 0.04;
                p.Material = "Pelvatra - GRC Stone";
                d["3D · Lens beads in grooves"] = p;

            // Discs tilt with the image tone, up to 55°
            p = K(KineticType.DiscShingles); p.Pattern = PatternType.Wave; p.Frequency = 1.0;
                // With GapY = 0, the disc rows sit one CellHeight apart, and the 0.04 GapX widens
                // the column pitch to 0.36.
                p.CellWidth = 0.32; p.CellHeight = 0.26; p.GapX = 0.04; p.GapY = 0.0;
                // The discs tilt between −55° and +55° as the wave pattern's value goes from 0 to
                // 1.
                p.KineticAngle = 55; p.PanelDepth = 0.015;
                p.Material = "Pelvatra - White Composite";
                d["3D · Wave discs on rods"] = p;

            p = K(KineticType.ScoopTiles); p.Pattern = PatternType.Random;
                // ScoopTiles scales the Tile height by this 0.08 projection, on top of a fixed
                // 0.006 base.
                p.CellWidth = 0.6; p.CellHeight = 0.6; p.GapX = 0.02; p.GapY = 0.02; p.Projection = 0.08;
                p.Material = "Pelvatra - White Composite";
                d["3D · Scooped tiles"] = p;

            // Voronoi cells lifted by their openness
            p = K(KineticType.VoronoiFloat); p.Pattern = PatternType.Wave; p.Frequency = 0.8;
                // A GapX of 0.04 insets each cell by 0.02 per side. Jitter is already inside the 0
                // … 1 clamp that VoronoiFloat applies.
                p.CellWidth = 0.4; p.CellHeight = 0.4; p.GapX = 0.04; p.Jitter = 0.85; p.Projection = 0.25; p.PanelDepth = 0.02;
                p.Material = "Pelvatra - Warm Timber";
                d["3D · Floating Voronoi tiles"] = p;

            // Hexagon pop-outs with Y slit-triangle joints
            p = K(KineticType.HexPops); p.Pattern = PatternType.FadeCenter;
                // A CellWidth of 0.9 gives hexagons with a 0.45 circumradius. A GapX of 0.02 pulls
                // each plate corner in by 0.01, above the 0.005 floor.
                p.CellWidth = 0.9; p.Projection = 0.35; p.GapX = 0.02;
                p.Material = "Pelvatra - Charcoal Metal";
                d["3D · Hexagon pop-outs + Y joints"] = p;
        }

        #endregion Image presets (geometry designs with a native image-pattern wiring)

        #region Paving

        /// <summary>
        /// Returns the names of the offered styles, in the order PaveOffered lists their indices.
        /// </summary>
        public static string[] PaveOfferedNames()
        {
            var names = new string[PaveOffered.Length];
            for (int i = 0; i < names.Length; i++) names[i] = PaveStyleNames[PaveOffered[i]];
            return names;
        }

        private static void BuildPaving(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            // The layout thickness is the panel depth, but never under 0.005.
            lay.Thickness = Math.Max(0.005, p.PanelDepth);
            // Seeded from Seed alone, so the same parameters give the same random draws whatever
            // the wall size.
            var rnd = new Random(p.Seed);                                       // the SAME design can be clipped to any wall
            double T = Math.Max(0.1, p.CellWidth);
            // cu is the number of T×T units on the wall. Above 4000, T grows by √(cu/4000) so the
            // count comes back to 4000. For example, L = 20, H = 10, T = 0.1 gives cu = 20000, and
            // T becomes ≈ 0.224.
            double cu = (L / T) * (H / T);                                      // row/diagonal designs iterate per-unit — bound the count
            if (cu > 4000) T *= Math.Sqrt(cu / 4000.0);
            // The style index is clamped to the name table, so out-of-range values fall to the
            // nearest end. Every index from 9 up runs PavePlanks.
            switch (Math.Max(0, Math.Min(PaveStyleNames.Length - 1, p.PaveStyle)))
            {
                case 0: PaveCabochon(p, L, H, T, lay, rnd); break;
                case 1: PaveBands(p, L, H, T, lay, rnd); break;
                case 2: PaveRings(p, L, H, T, lay, rnd); break;
                case 3: PaveGrassGrid(p, L, H, T, lay, rnd); break;
                case 4: PaveBloom(p, L, H, T, lay, rnd); break;
                case 5: PaveSlabs(p, L, H, T, lay, rnd); break;
                case 6: PavePixelEdge(p, L, H, T, lay, rnd); break;
                case 7: PaveBones(p, L, H, T, lay, rnd); break;
                case 8: PaveHerringbone(p, L, H, T, lay, rnd); break;
                default: PavePlanks(p, L, H, T, lay, rnd); break;
            }
        }

        /// <summary>
        /// Positions are normalised to 0 … 1 across the wall before the pattern is sampled, and the
        /// result is clamped to 0 … 1.
        /// </summary>
        private static double Field(FacadeParameters p, double x, double y, double L, double H, Random rnd)
        { return Clamp(PatternValue(p, Clamp(x / L, 0, 1), Clamp(y / H, 0, 1), rnd), 0, 1); }

        private static void AddPave(FacadeLayout lay, List<Pt2> outer, List<Pt2> hole, double f,
            int mat, double depth = 0, double raise = 0)
        {
            // Outlines with fewer than three points or almost no area are dropped without adding
            // anything.
            if (outer == null || outer.Count < 3 || Math.Abs(SignedArea(outer)) < 0.0001) return;
            // depth and raise default to 0, and raise is stored as the piece's W0 lift.
            var pc = new Piece { Outer = Orient(outer, true), F = f, Mat = mat, Depth = depth, W0 = raise };
            // A hole is kept only if it is a real polygon. It is passed through Orient with the
            // opposite flag to the outer outline.
            if (hole != null && hole.Count >= 3 && Math.Abs(SignedArea(hole)) > 0.0001)
                pc.Hole = Orient(hole, false);
            lay.Pieces.Add(pc);
        }

        /// <summary>
        /// Rotates q about c using a precomputed cosine and sine, counter-clockwise for a positive
        /// angle.
        /// </summary>
        private static Pt2 Rot(Pt2 q, Pt2 c, double cs, double sn)
        { double dx = q.X - c.X, dy = q.Y - c.Y; return new Pt2(c.X + dx * cs - dy * sn, c.Y + dx * sn + dy * cs); }
        /// <summary>
        /// Rotates every point about c by deg degrees. The trig values are computed once for the
        /// whole polygon.
        /// </summary>
        private static List<Pt2> RotPoly(List<Pt2> poly, Pt2 c, double deg)
        {
            double a = deg * Math.PI / 180, co = Math.Cos(a), s = Math.Sin(a);
            var o = new List<Pt2>(poly.Count);
            foreach (var q in poly) o.Add(Rot(q, c, co, s));
            return o;
        }
        /// <summary>
        /// Tests whether the polygon's bounding box overlaps the wall grown by margin m on every
        /// side. An empty list keeps the inverted extremes and returns false.
        /// </summary>
        private static bool Near(List<Pt2> poly, double L, double H, double m)
        {
            double x0 = double.MaxValue, y0 = x0, x1 = double.MinValue, y1 = x1;
            foreach (var q in poly) { if (q.X < x0) x0 = q.X; if (q.X > x1) x1 = q.X; if (q.Y < y0) y0 = q.Y; if (q.Y > y1) y1 = q.Y; }
            return x1 > -m && x0 < L + m && y1 > -m && y0 < H + m;
        }
        /// <summary>
        /// The corners run counter-clockwise when x0 &lt; x1 and y0 &lt; y1.
        /// </summary>
        private static List<Pt2> PRect(double x0, double y0, double x1, double y1)
        { return new List<Pt2> { new Pt2(x0, y0), new Pt2(x1, y0), new Pt2(x1, y1), new Pt2(x0, y1) }; }
        /// <summary>
        /// n evenly spaced points counter-clockwise from angle 0, 40 by default.
        /// </summary>
        private static List<Pt2> PCircle(Pt2 c, double r, int n = 40)
        {
            var o = new List<Pt2>(n);
            for (int k = 0; k < n; k++) { double a = 2 * Math.PI * k / n; o.Add(new Pt2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a))); }
            return o;
        }
        private static List<Pt2> RoundedSquare(Pt2 c, double sx, double sy, double r, int seg = 8)
        {
            // The radius is kept just below half the smaller side, so opposite arcs never overlap.
            r = Clamp(r, 0, Math.Min(sx, sy) / 2.0 - 1e-4);
            double hx = sx / 2.0, hy = sy / 2.0;
            var o = new List<Pt2>();
            // The corner centres and start angles run top-right, top-left, bottom-left,
            // bottom-right, and each corner gets a quarter arc of seg+1 points.
            double[][] corners = { new[] { hx - r, hy - r, 0.0 }, new[] { -hx + r, hy - r, 90.0 },
                                   new[] { -hx + r, -hy + r, 180.0 }, new[] { hx - r, -hy + r, 270.0 } };
            foreach (var co in corners)
            {
                if (r < 1e-4) { o.Add(new Pt2(c.X + co[0] + (co[2] == 0 || co[2] == 270 ? 0 : 0), c.Y + co[1])); continue; }
                for (int k = 0; k <= seg; k++)
                {
                    double a = (co[2] + 90.0 * k / seg) * Math.PI / 180;
                    o.Add(new Pt2(c.X + co[0] + r * Math.Cos(a), c.Y + co[1] + r * Math.Sin(a)));
                }
            }
            // With a negligible radius, the shape is a plain rectangle.
            if (r < 1e-4) return PRect(c.X - hx, c.Y - hy, c.X + hx, c.Y + hy);
            return o;
        }
        /// <summary>
        /// Like RoundedSquare, but with its own radius per corner in r4, taken in the order
        /// top-right, top-left, bottom-left, bottom-right. r4 needs at least four entries.
        /// </summary>
        private static List<Pt2> RoundedSquare4(Pt2 c, double sx, double sy, double[] r4, int seg = 8)
        {
            double hx = sx / 2.0, hy = sy / 2.0, rmax = Math.Min(sx, sy) / 2.0 - 1e-4;
            var o = new List<Pt2>();
            double[][] cur = { new[] { 1.0, 1.0, 0.0 }, new[] { -1.0, 1.0, 90.0 },
                               new[] { -1.0, -1.0, 180.0 }, new[] { 1.0, -1.0, 270.0 } };
            for (int ci = 0; ci < 4; ci++)
            {
                // Each radius is clamped separately, so one corner can be sharp while the others
                // are round.
                double r = Clamp(r4[ci], 0, rmax);
                double cx = c.X + cur[ci][0] * (hx - r), cy = c.Y + cur[ci][1] * (hy - r);
                // A zero radius puts the exact box corner in place of an arc.
                if (r < 1e-4) { o.Add(new Pt2(c.X + cur[ci][0] * hx, c.Y + cur[ci][1] * hy)); continue; }
                for (int k = 0; k <= seg; k++)
                {
                    double a = (cur[ci][2] + 90.0 * k / seg) * Math.PI / 180;
                    o.Add(new Pt2(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
                }
            }
            return o;
        }
        #endregion Paving
    }
}
