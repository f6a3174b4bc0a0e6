/*
 * Builds deterministic facade geometry for three families: kinetic modules that open or tilt by a
 * per-cell factor, Islamic strapwork drawn over regular and semi-regular tilings, and a folded
 * drape relief. Each builder first stores the panel thickness on the layout, then walks a set of
 * cells, derives a factor from PatternValue at the cell's position divided by L and H, and uses it
 * to scale angles, heights or strap widths. Output goes into two lists: Plates, given 3D vertex
 * lists, and Pieces, given 2D outlines with a depth. Polygons that cross the surface are cut with
 * ClipToRect, and kinetic types not handled here go to BuildKinetic2.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitParametricFacade.Core
{
    // Deterministic panel geometry generation into an in-memory layout.
    public static partial class LayoutEngine
    {
        // ============ KINETIC: per-cell rotation mechanisms toward the light ============
        private static void BuildKinetic(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            // Thickness is floored at 0.005 and also written to lay.Thickness, so the layout and
            // every plate built below share the same value.
            double t = lay.Thickness = Math.Max(0.005, p.PanelDepth);
            // Cell sizes are floored at 0.1 so the cell counts derived from L / cw and H / ch stay
            // finite.
            double cw = Math.Max(0.1, p.CellWidth), ch = Math.Max(0.1, p.CellHeight);
            var rnd = new Random(p.Seed);
            // The position is normalised to 0..1 along each side before PatternValue is called.
            // Whatever Lerp returns is clamped to [0,1], so every f used by the kinetic cases lies
            // in that range. The one seeded Random is shared by all calls, so if PatternValue
            // draws from it, the order in which cells are visited becomes part of the result.
            Func<double, double, double> Sun = (x, y) => Clamp(Lerp(p.MinSize, p.MaxSize, PatternValue(p, x / L, y / H, rnd)), 0, 1);
            // A negative projection is treated as zero, so apexes and tips never drop below their
            // base plane.
            double proj = Math.Max(0.0, p.Projection);
            var splitRect = new List<Pt2> { new Pt2(0, 0), new Pt2(L, 0), new Pt2(L, H), new Pt2(0, H) };

            switch (p.Kinetic)
            {
                // Al-Bahar and pyramid modules use true triangular cells, clipped to the surface.
                case KineticType.AlBaharTriangles:
                case KineticType.TriangularPyramids:
                    foreach (var cell in TriangleCells(L, H, cw, ch, splitRect))
                    {
                        Pt2 c = Centroid(cell);
                        double f = Sun(c.X, c.Y);
                        if (p.Kinetic == KineticType.AlBaharTriangles)
                            AlBahar(lay, cell, f, proj, t);
                        else
                        {
                            // Leans the apex sideways by up to 14% of the cell width: f = 0.5
                            // gives no lean, and with cw = 1, f = 1 shifts it +0.14 and f = 0
                            // shifts it −0.14.
                            double lean = 0.28 * cw * (f - 0.5);
                            // Fan puts base vertices at z 0.002, so when f is 0 the apex also sits
                            // at 0.002 and the pyramid is flat.
                            Fan(lay, cell, new P3(c.X + lean, c.Y, proj * f + 0.002), t, f);
                        }
                    }
                    break;

                case KineticType.FoldingTriangles:
                {
                    // The angle is clamped to 0..90 degrees before conversion, so the folded flap
                    // at most stands upright.
                    double maxA = Math.Max(0.0, Math.Min(90.0, p.KineticAngle)) * Math.PI / 180.0;
                    foreach (var cell in TriangleCells(L, H, cw, ch, splitRect))
                    {
                        // Clipped border cells that are not triangles cannot fold on a hinge edge.
                        // They are laid flat instead: the apex is at base height and f is passed
                        // as 0.
                        if (cell.Count != 3)
                        {
                            Pt2 C = Centroid(cell);
                            Fan(lay, cell, new P3(C.X, C.Y, 0.002), t, 0);
                            continue;
                        }
                        // Chooses as the hinge AB the edge whose endpoints differ least in Y,
                        // which is the most horizontal edge. On a tie the first such edge is kept.
                        // OPQ is the vertex opposite the hinge.
                        int ap = 0; double bestH = double.MaxValue;
                        for (int i = 0; i < 3; i++)
                        {
                            double dh = Math.Abs(cell[i].Y - cell[(i + 1) % 3].Y);
                            if (dh < bestH) { bestH = dh; ap = i; }
                        }
                        Pt2 A = cell[ap], B = cell[(ap + 1) % 3], OPQ = cell[(ap + 2) % 3];
                        Pt2 cen = Centroid(cell);
                        double f = Sun(cen.X, cen.Y);
                        double theta = maxA * f;
                        double ex = B.X - A.X, ey = B.Y - A.Y, len2 = ex * ex + ey * ey;
                        // s projects OPQ onto AB, so foot is the foot of the altitude from OPQ. A
                        // degenerate hinge of near-zero length falls back to its midpoint.
                        double s = len2 > 1e-12 ? ((OPQ.X - A.X) * ex + (OPQ.Y - A.Y) * ey) / len2 : 0.5;
                        var foot = new Pt2(A.X + ex * s, A.Y + ey * s);
                        // Rotates the altitude foot→OPQ about the hinge by theta. The in-plane
                        // part shrinks by cos, and the rise is the altitude length times sin. For
                        // example, an altitude of 0.5 at 60° gives a 0.25 in-plane reach and z =
                        // 0.433 + 0.002.
                        var hinge = new P3(foot.X + (OPQ.X - foot.X) * Math.Cos(theta), foot.Y + (OPQ.Y - foot.Y) * Math.Cos(theta), Math.Sqrt((OPQ.X - foot.X) * (OPQ.X - foot.X) + (OPQ.Y - foot.Y) * (OPQ.Y - foot.Y)) * Math.Sin(theta) + 0.002);
                        // setback divided by max(0.01, |AB|) equals 0.04 whenever |AB| ≥ 0.01.
                        // Both roots therefore move 4% of the way from A and from B toward the
                        // centroid, keeping the flap's base inside the cell outline.
                        double setback = 0.04 * Math.Sqrt(len2);
                        var rootA = new P3(A.X + (cen.X - A.X) * setback / Math.Max(0.01, Math.Sqrt(len2)), A.Y + (cen.Y - A.Y) * setback / Math.Max(0.01, Math.Sqrt(len2)), 0.002);
                        var rootB = new P3(B.X + (cen.X - B.X) * setback / Math.Max(0.01, Math.Sqrt(len2)), B.Y + (cen.Y - B.Y) * setback / Math.Max(0.01, Math.Sqrt(len2)), 0.002);
                        // Each triangular cell yields exactly one plate: the two inset roots plus
                        // the rotated tip.
                        lay.Plates.Add(new Plate { T = t, F = f, Pts = new List<P3> { rootA, rootB, hinge } });
                    }
                }
                break;

                case KineticType.Pyramids:
                    foreach (var cell in RectCells(L, H, cw, ch, p.GapX, p.GapY))
                    {
                        Pt2 c = Centroid(cell);
                        double f = Sun(c.X, c.Y);
                        // A full rectangle cell gives four triangles rising to a centred apex at
                        // height proj * f + 0.002.
                        Fan(lay, cell, new P3(c.X, c.Y, proj * f + 0.002), t, f);
                    }
                    break;

                case KineticType.RotatingRectangles:
                    foreach (var cell in RectCells(L, H, cw, ch, p.GapX, p.GapY))
                    {
                        Bounds(cell, out double x1, out double x2, out double y1, out double y2);
                        double cx = (x1 + x2) / 2.0, cy = (y1 + y2) / 2.0;
                        double hw = (x2 - x1) / 2.0, hh = (y2 - y1) / 2.0;
                        double f = Sun(cx, cy);
                        // Unlike FoldingTriangles, KineticAngle is not clamped here; it is only
                        // scaled by f.
                        double th = p.KineticAngle * Math.PI / 180.0 * f;
                        double cs = Math.Cos(th), sn = Math.Sin(th);
                        double cz = hw * Math.Abs(sn) + 0.01; // keeps the toggled plate above the surface line
                        // The plate turns about the vertical line through the cell centre. Y is
                        // kept, the half-width in X shrinks by cos, and the two side edges move
                        // ±hw·sin in Z. At 90° the plate stands edge-on, running from z 0.01 to
                        // 2·hw + 0.01.
                        var pz = new List<P3>
                        {
                            new P3(cx - hw * cs, cy - hh, cz - hw * sn), new P3(cx + hw * cs, cy - hh, cz + hw * sn),
                            new P3(cx + hw * cs, cy + hh, cz + hw * sn), new P3(cx - hw * cs, cy + hh, cz - hw * sn)
                        };
                        lay.Plates.Add(new Plate { T = t, F = f, Pts = pz });
                    }
                    break;

                case KineticType.DiscFlip:
                    // Discs use gap-free cells that tile edge to edge. GapX only shrinks the
                    // radius, and GapY is not used.
                    foreach (var cell in RectCells(L, H, cw, ch, 0, 0))
                    {
                        Bounds(cell, out double x1, out double x2, out double y1, out double y2);
                        double cx = (x1 + x2) / 2.0, cy = (y1 + y2) / 2.0;
                        // The radius is half of the smaller cell side minus half of GapX, floored
                        // at 0.03. For a 0.6 × 0.5 cell with GapX 0.1, it is 0.25 − 0.05 = 0.2.
                        double rad = Math.Max(0.03, Math.Min(x2 - x1, y2 - y1) / 2.0 - Math.Max(0, p.GapX) / 2.0);
                        double f = Sun(cx, cy);
                        double th = p.KineticAngle * Math.PI / 180.0 * f;
                        double cs = Math.Cos(th), sn = Math.Sin(th);
                        double cz = rad * Math.Abs(sn) + 0.01;
                        const int N = 28;
                        var pz = new Plate { T = t, F = f };
                        // Samples the circle at 28 points and tilts it about its horizontal
                        // diameter: the Y offset is scaled by cos and Z by sin. With cz this lifts
                        // the lowest point to exactly 0.01.
                        for (int k = 0; k < N; k++)
                        {
                            double a = 2.0 * Math.PI * k / N;
                            pz.Pts.Add(new P3(cx + rad * Math.Cos(a), cy + rad * Math.Sin(a) * cs, cz + rad * Math.Sin(a) * sn));
                        }
                        lay.Plates.Add(pz);
                    }
                    break;

                case KineticType.HexagonalTiles:
                case KineticType.ScalePetals:
                {
                    bool hex = p.Kinetic == KineticType.HexagonalTiles;
                    double W = cw + p.GapX;
                    // Rows overlap: the pitch is 0.75·ch for hexagons and 0.62·ch for petals, plus
                    // GapY. Each count gets one extra column and row so the half-pitch offset of
                    // odd rows still reaches the far edge.
                    double Hh = (hex ? ch * 0.75 : ch * 0.62) + p.GapY;
                    int cols = Math.Max(1, (int)Math.Ceiling(L / W)) + 1;
                    int rows = Math.Max(1, (int)Math.Ceiling(H / Hh)) + 1;
                    for (int row = 0; row < rows; row++)
                    {
                        for (int col = 0; col < cols; col++)
                        {
                            double cx = col * W + (row % 2 == 1 ? W / 2.0 : 0.0);
                            double cy = ch / 2.0 + row * Hh;
                            // Only whole shapes are kept. Left, right and top are tested; the
                            // bottom needs no test because cy is at least ch/2 from row 0.
                            if (cx - cw / 2.0 < -1e-6 || cx + cw / 2.0 > L + 1e-6 || cy + ch / 2.0 > H + 1e-6) continue;
                            var sp = ShapePolygon(hex ? ShapeType.Hexagon : ShapeType.Petal, cw, ch, false, 0.0);
                            double f = Sun(cx, cy);
                            double a = p.KineticAngle * Math.PI / 180.0 * f;
                            double pivY = ch / 2.0;
                            var pz = new Plate { T = t, F = f };
                            foreach (var v in sp)
                            {
                                // u is each vertex's distance below the pivot line at the shape's
                                // top edge. The shape swings outward about that horizontal hinge
                                // by angle a.
                                double u = pivY - v.Y;
                                // Petals are lifted a further 0.002 per row, so each row sits
                                // slightly above the row below it. Hexagons get no such lift.
                                pz.Pts.Add(new P3(cx + v.X, cy + pivY - u * Math.Cos(a), u * Math.Sin(a) + 0.01 + (hex ? 0 : 0.002 * row)));
                            }
                            lay.Plates.Add(pz);
                        }
                    }
                    break;
                }

                case KineticType.SwingFins:
                {
                    int cols = Math.Max(1, (int)Math.Round(L / cw));
                    int rows = Math.Max(1, (int)Math.Round(H / ch));
                    // Counts are rounded and then the fin size is stretched so the fins fill
                    // exactly L by H.
                    double fw = L / cols, fh = H / rows;
                    // The vertical gap is clamped to half a row so y1 always stays above y0.
                    double gy = Clamp(p.GapY, 0.0, fh * 0.5);
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < cols; c++)
                        {
                            double x0 = c * fw, y0 = r * fh + gy / 2.0, y1 = (r + 1) * fh - gy / 2.0;
                            double f = Sun(x0 + fw / 2.0, (y0 + y1) / 2.0);
                            // Capping the angle at 88° keeps tip = d·cos(a) positive, so the two
                            // leaves never collapse onto the line x0.
                            double a = Math.Min(88.0, p.KineticAngle * f) * Math.PI / 180.0;
                            // Each fin is a ridge of two leaves, each d long, meeting at height
                            // rz. For fw = 0.5 and a = 30°: d = 0.24, tip = 0.208, rz = 0.13, so
                            // the fin spans x0 to x0 + 0.416.
                            double d = fw / 2.0 - 0.01;
                            double tip = d * Math.Cos(a), rz = d * Math.Sin(a) + 0.01;
                            lay.Plates.Add(new Plate { T = t, F = f, Pts = new List<P3>
                            {
                                new P3(x0, y0, 0.01), new P3(x0 + tip, y0, rz), new P3(x0 + tip, y1, rz), new P3(x0, y1, 0.01)
                            }});
                            lay.Plates.Add(new Plate { T = t, F = f, Pts = new List<P3>
                            {
                                new P3(x0 + tip, y0, rz), new P3(x0 + 2 * tip, y0, 0.01), new P3(x0 + 2 * tip, y1, 0.01), new P3(x0 + tip, y1, rz)
                            }});
                        }
                    break;
                }

                case KineticType.BrickPixels:
                {
                    double step = cw + p.GapX;
                    double stepY = ch + p.GapY;
                    // rows counts how many bricks plus gaps fit, and y0base centres the block
                    // vertically. For H = 3, ch = 0.25, GapY = 0.05: stepY = 0.3, rows = 10, the
                    // used height is 2.95, and y0base = 0.025.
                    int rows = Math.Max(1, (int)Math.Floor((H + p.GapY) / stepY));
                    double y0base = (H - (rows * stepY - p.GapY)) / 2.0;
                    for (int r = 0; r < rows; r++)
                    {
                        double y0 = y0base + r * stepY;
                        // Odd rows start half a step to the left to make a running bond. Bricks
                        // are then cut at 0 and L, and slivers narrower than 30% of cw are
                        // dropped.
                        double xOff = (r % 2 == 1) ? -step / 2.0 : 0;
                        for (double x0 = xOff; x0 < L - 0.02; x0 += step)
                        {
                            double x1 = Math.Max(0, x0), x2 = Math.Min(L, x0 + cw);
                            if (x2 - x1 < cw * 0.3) continue;
                            double f = Sun((x1 + x2) / 2.0, y0 + ch / 2.0);
                            // Bricks become flat pieces whose depth grows with f, from t at f = 0
                            // to t + proj at f = 1.
                            lay.Pieces.Add(new Piece
                            {
                                Outer = new List<Pt2> { new Pt2(x1, y0), new Pt2(x2, y0), new Pt2(x2, y0 + ch), new Pt2(x1, y0 + ch) },
                                F = f, Depth = t + proj * f
                            });
                        }
                    }
                    break;
                }

                case KineticType.FoldedDiamonds:
                {
                    int cols = Math.Max(1, (int)Math.Round(L / cw));
                    // The row pitch is about half a cell height. Diamonds are 2·Ht tall, so
                    // staggered rows interlock.
                    int rows = Math.Max(1, (int)Math.Round(H / (ch / 2.0)));
                    double W = L / cols, Ht = H / rows;
                    // Both loops are inclusive so diamonds reach the far edges. Any diamond with a
                    // corner outside the surface is then dropped, not clipped.
                    for (int r = 0; r <= rows; r++)
                        for (int c = 0; c <= cols; c++)
                        {
                            double cx = c * W + (r % 2 == 1 ? W / 2.0 : 0.0), cy = r * Ht;
                            double halfW = W / 2.0 - p.GapX / 2.0;
                            double halfH = Ht - p.GapY / 2.0;
                            var d = new List<Pt2> { new Pt2(cx, cy - halfH), new Pt2(cx + halfW, cy), new Pt2(cx, cy + halfH), new Pt2(cx - halfW, cy) };
                            bool inside = true;
                            foreach (var v in d)
                            {
                                if (v.X < -1e-6 || v.X > L + 1e-6 || v.Y < -1e-6 || v.Y > H + 1e-6) { inside = false; break; }
                            }
                            if (!inside) continue;
                            double f = Sun(cx, cy);
                            // Top and bottom corners rise to proj·f while the side corners stay at
                            // 0.002. The diamond folds along its vertical diagonal into two
                            // triangular plates.
                            double z = proj * f + 0.002;
                            var top = new P3(cx, cy + halfH, z);
                            var bot = new P3(cx, cy - halfH, z);
                            var left = new P3(cx - halfW, cy, 0.002);
                            var right = new P3(cx + halfW, cy, 0.002);
                            lay.Plates.Add(new Plate { T = t, F = f, Pts = new List<P3> { bot, top, left } });
                            lay.Plates.Add(new Plate { T = t, F = f, Pts = new List<P3> { bot, right, top } });
                        }
                    break;
                }

                default:
                    // Remaining kinetic types reuse the same Sun function, thickness and
                    // projection.
                    BuildKinetic2(p, L, H, lay, Sun, t, proj);
                    break;
            }
        }

        // Cell stream for rectangular blocks, with the gaps taken off each cell.
        private static IEnumerable<List<Pt2>> RectCells(double L, double H, double cw, double ch, double gx, double gy)
        {
            // Counts are rounded (at least 1) and cells are stretched to fill L and H exactly. For
            // L = 5, cw = 1.2: nc = 4, w = 1.25.
            int nc = Math.Max(1, (int)Math.Round(L / cw)), nr = Math.Max(1, (int)Math.Round(H / ch));
            double w = L / nc, h = H / nr;
            // Gaps are capped at 80% of a cell, so every cell keeps at least 20% of its width and
            // height.
            gx = Clamp(gx, 0, w * 0.8); gy = Clamp(gy, 0, h * 0.8);
            for (int r = 0; r < nr; r++)
                for (int c = 0; c < nc; c++)
                {
                    // Half the gap is taken off each side, so the outer border also gets a half
                    // gap. For w = 1.25 and gx = 0.1, the first cell spans 0.05 to 1.2.
                    double x1 = c * w + gx / 2, x2 = (c + 1) * w - gx / 2;
                    double y1 = r * h + gy / 2, y2 = (r + 1) * h - gy / 2;
                    yield return new List<Pt2> { new Pt2(x1, y1), new Pt2(x2, y1), new Pt2(x2, y2), new Pt2(x1, y2) };
                }
        }

        private static IEnumerable<List<Pt2>> TriangleCells(double L, double H, double cw, double ch, List<Pt2> rect)
        {
            int nr = Math.Max(1, (int)Math.Round(H / ch)), nc = Math.Max(1, (int)Math.Round(L / cw));
            double h = H / nr, w = L / nc;
            for (int r = 0; r < nr; r++)
            {
                // Odd rows shift by half a triangle width so the triangles in neighbouring rows
                // interlock.
                double y0 = r * h, y1 = y0 + h, s = (r % 2 == 1) ? -w / 2.0 : 0.0;
                // The index runs from −1 to nc+1 so the strip overhangs both sides. Clipping then
                // trims it to the surface.
                for (int i = -1; i <= nc + 1; i++)
                {
                    double x = s + i * w;
                    // up has its base on y0 and apex on y1. dn is the inverted triangle that fills
                    // the space to the next up triangle.
                    var up = new List<Pt2> { new Pt2(x, y0), new Pt2(x + w, y0), new Pt2(x + w / 2, y1) };
                    var dn = new List<Pt2> { new Pt2(x + w / 2, y1), new Pt2(x + w, y0), new Pt2(x + 1.5 * w, y1) };
                    foreach (var t in new[] { up, dn })
                    {
                        var clip = ClipToRect(Orient(t, true), L, H);
                        // Drops fragments whose area is at most 4% of w·h. A full triangle's area
                        // is w·h/2, so fragments under 8% of a full triangle are discarded.
                        if (clip.Count >= 3 && Math.Abs(SignedArea(clip)) > w * h * 0.04)
                            yield return clip;
                    }
                }
            }
        }

        // Clips a polygon to the axis-aligned surface rectangle [0,L]x[0,H].
        public static List<Pt2> ClipToRect(List<Pt2> poly, double L, double H)
        {
            // One half-plane cut per side: (−1,0,0) and (1,0,L) pair with x = 0 and x = L, and
            // (0,−1,0) and (0,1,H) pair with y = 0 and y = H.
            return ClipHalfPlane(ClipHalfPlane(ClipHalfPlane(ClipHalfPlane(poly, -1, 0, 0), 1, 0, L), 0, -1, 0), 0, 1, H);
        }

        // Apex-fan triangulation: every cell becomes triangles that rise to a common apex.
        private static void Fan(FacadeLayout lay, List<Pt2> cell, P3 apex, double T, double f)
        {
            // An n-vertex cell yields n triangles, one per edge, with the base at z 0.002 and the
            // apex shared. All of them get the same f.
            for (int i = 0; i < cell.Count; i++)
            {
                var a = cell[i]; var b = cell[(i + 1) % cell.Count];
                lay.Plates.Add(new Plate { T = T, F = f, Pts = new List<P3> { new P3(a.X, a.Y, 0.002), new P3(b.X, b.Y, 0.002), apex } });
            }
        }

        // Al-Bahar module: each cell edge folds up through a knee point to a raised tip,
        // and a thin frame follows the cell's outline.
        private static void AlBahar(FacadeLayout lay, List<Pt2> cell, double o, double proj, double T)
        {
            Pt2 c = Centroid(cell);
            var tip = new P3(c.X, c.Y, proj * o + 0.004);
            for (int i = 0; i < cell.Count; i++)
            {
                var A = cell[i]; var B = cell[(i + 1) % cell.Count];
                var mid = new Pt2((A.X + B.X) / 2.0, (A.Y + B.Y) / 2.0);
                // Each knee starts at the edge midpoint and moves 55%·o of the way toward the
                // centroid, rising to half the tip height. At o = 0 every vertex sits at 0.004 and
                // the module is flat. At o = 1 the knee is 55% inward at proj/2.
                var knee = new P3(mid.X + (c.X - mid.X) * 0.55 * o, mid.Y + (c.Y - mid.Y) * 0.55 * o, proj * o * 0.5 + 0.004);
                // Every edge becomes two triangles, A-knee-tip and knee-B-tip, so a triangular
                // cell gives six plates.
                lay.Plates.Add(new Plate { T = T, F = o, Pts = new List<P3> { new P3(A.X, A.Y, 0.004), knee, tip } });
                lay.Plates.Add(new Plate { T = T, F = o, Pts = new List<P3> { knee, new P3(B.X, B.Y, 0.004), tip } });
            }
            // The frame is the cell outline with a hole inset by 0.035, and the hole is given the
            // opposite orientation. The frame is skipped when the inset collapses on small cells.
            // Its F and depth are fixed and do not follow o.
            var small = Inset(cell, 0.035);
            if (small.Count >= 3 && Math.Abs(SignedArea(small)) > 1e-4)
            {
                lay.Pieces.Add(new Piece
                {
                    Outer = Orient(new List<Pt2>(cell), true),
                    Hole = Orient(small, false),
                    F = 1, Depth = 0.04
                });
            }
        }

        // ============ ISLAMIC: strapwork built over regular tilings ==========
        private static void BuildIslamic(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            lay.Thickness = Math.Max(0.005, p.PanelDepth);
            // The tile unit is floored at 0.15. The contact angle is clamped to 20..85 degrees,
            // and each strap end is pulled back by half the strap gap.
            double unit = Math.Max(0.15, p.CellWidth);
            var tiles = Tiling(p.Tiling, unit, L, H);
            double contact = Clamp(p.ContactAngle, 20, 85) * Math.PI / 180.0;
            double setback = Math.Max(0.0, p.StrapGap) / 2.0;
            var rnd = new Random(p.Seed);
            var rect = new List<Pt2> { new Pt2(0, 0), new Pt2(L, 0), new Pt2(L, H), new Pt2(0, H) };

            foreach (var poly in tiles)
            {
                // for every pair of adjacent tile edges, two straps leave the edge
                // midpoints at the contact angle and meet where their rays cross.
                int n = poly.Count;
                double inradius = 0;
                var ctr = Centroid(poly);
                // Takes the largest centroid-to-vertex distance. The ray search below is limited
                // to 2.5 times this value.
                foreach (var v in poly) inradius = Math.Max(inradius, Math.Sqrt((v.X - ctr.X) * (v.X - ctr.X) + (v.Y - ctr.Y) * (v.Y - ctr.Y)));
                for (int i = 0; i < n; i++)
                {
                    // Works on the corner Q shared by edges PQ and QR.
                    var P = poly[i]; var Q = poly[(i + 1) % n]; var R = poly[(i + 2) % n];
                    var dPQ = Unit(Q.X - P.X, Q.Y - P.Y);
                    var dQR = Unit(R.X - Q.X, R.Y - Q.Y);
                    Pt2 nPQ = new Pt2(-dPQ.Y, dPQ.X), nQR = new Pt2(-dQR.Y, dQR.X);
                    // pA starts at the midpoint of PQ and moves toward Q by setback. pB starts at
                    // the midpoint of QR and moves back toward Q by setback.
                    var pA = new Pt2((P.X + Q.X) / 2.0 + dPQ.X * setback, (P.Y + Q.Y) / 2.0 + dPQ.Y * setback);
                    var pB = new Pt2((Q.X + R.X) / 2.0 - dQR.X * setback, (Q.Y + R.Y) / 2.0 - dQR.Y * setback);
                    // rA leaves PQ at the contact angle from the edge direction, turned toward the
                    // edge's left-hand normal. rB uses −dQR, so it points back toward Q and is
                    // tilted to the same side. The two rays converge near the corner.
                    var rA = new Pt2(Math.Cos(contact) * dPQ.X + Math.Sin(contact) * nPQ.X,
                                     Math.Cos(contact) * dPQ.Y + Math.Sin(contact) * nPQ.Y);
                    var rB = new Pt2(-Math.Cos(contact) * dQR.X + Math.Sin(contact) * nQR.X,
                                     -Math.Cos(contact) * dQR.Y + Math.Sin(contact) * nQR.Y);
                    Pt2 J;
                    // Parallel rays, or crossings behind either start or beyond the reach limit,
                    // produce no straps for this corner.
                    if (!RayHit(pA, rA, pB, rB, inradius * 2.5, out J)) continue;
                    // Unlike the kinetic cases, f here is the raw PatternValue at the junction,
                    // neither mapped through Lerp nor clamped.
                    double f = PatternValue(p, J.X / L, J.Y / H, rnd);
                    // The width is StrapWidth scaled by Lerp(MinSize, MaxSize, f) / MaxSize. It
                    // equals StrapWidth when that Lerp reaches MaxSize and is floored at 0.004.
                    double width = Math.Max(0.004, p.StrapWidth * Lerp(p.MinSize, p.MaxSize, f) / Math.Max(0.01, p.MaxSize));
                    // Every edge midpoint takes part in two corners, so it emits two straps, one
                    // toward each neighbouring junction.
                    AddStrap(lay, pA, J, width, f, L, H);
                    AddStrap(lay, J, pB, width, f, L, H);
                }
            }

            if (p.Backing)
                lay.Pieces.Insert(0, new Piece { Outer = rect, F = 1, Depth = Math.Max(0.005, p.BackingDepth) });
        }

        private static Pt2 Unit(double x, double y)
        {
            double l = Math.Sqrt(x * x + y * y);
            // !(l > 1e-12) also catches NaN. Zero-length or invalid input returns (1,0) rather
            // than dividing by zero.
            return !(l > 1e-12) ? new Pt2(1, 0) : new Pt2(x / l, y / l);
        }

        private static bool RayHit(Pt2 p1, Pt2 d1, Pt2 p2, Pt2 d2, double maxT, out Pt2 x)
        {
            x = default(Pt2);
            // Solves p1 + t1·d1 = p2 + t2·d2 with 2D cross products; den is cross(d1, d2).
            // Near-parallel directions are rejected.
            double den = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(den) < 1e-9) return false;
            double t1 = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / den;
            double t2 = ((p2.X - p1.X) * d1.Y - (p2.Y - p1.Y) * d1.X) / den;
            // Both parameters must lie in [0, maxT]. With the unit directions passed by
            // BuildIslamic, this bounds the distance along each ray.
            if (t1 < 0 || t2 < 0 || t1 > maxT || t2 > maxT) return false;
            x = new Pt2(p1.X + d1.X * t1, p1.Y + d1.Y * t1);
            return true;
        }

        private static void AddStrap(FacadeLayout lay, Pt2 a, Pt2 b, double w, double f, double L, double H)
        {
            var d = Unit(b.X - a.X, b.Y - a.Y);
            // n is the half-width offset, perpendicular to the segment.
            var n = new Pt2(-d.Y * w / 2.0, d.X * w / 2.0);
            // Both ends are extended by w/2 so straps meeting at a junction overlap rather than
            // leaving a notch. A zero-length segment still yields a w × w square, because Unit
            // falls back to (1,0).
            double ext = w / 2.0;
            var s = new Pt2(a.X - d.X * ext, a.Y - d.Y * ext);
            var e = new Pt2(b.X + d.X * ext, b.Y + d.Y * ext);
            var poly = new List<Pt2> { new Pt2(s.X - n.X, s.Y - n.Y), new Pt2(e.X - n.X, e.Y - n.Y),
                                       new Pt2(e.X + n.X, e.Y + n.Y), new Pt2(s.X + n.X, s.Y + n.Y) };
            poly = ClipToRect(Orient(poly, true), L, H);
            // After clipping, slivers with area ≤ 1e-5 are dropped.
            if (poly.Count >= 3 && Math.Abs(SignedArea(poly)) > 1e-5)
                lay.Pieces.Add(new Piece { Outer = Orient(poly, true), F = f });
        }

        // Regular n-gon from centre, side length and rotation.
        private static List<Pt2> Reg(Pt2 c, int n, double a, double phi)
        {
            // Circumradius from side length. For n = 4 and a = 1, R = 0.7071.
            double R = a / (2.0 * Math.Sin(Math.PI / n));
            var p = new List<Pt2>(n);
            for (int k = 0; k < n; k++)
            {
                // The π/n offset puts a flat edge, not a vertex, at angle phi. With phi = 0 the
                // square comes out axis-aligned with side a.
                double th = phi + Math.PI / n + 2.0 * Math.PI * k / n;
                p.Add(new Pt2(c.X + R * Math.Cos(th), c.Y + R * Math.Sin(th)));
            }
            return p;
        }

        // Regular and semi-regular tilings that host the strapwork.
        public static List<List<Pt2>> Tiling(IslamicTiling t, double unit, double L, double H)
        {
            var res = new List<List<Pt2>>();
            // Tiles are kept only if their centroid lies within 1.5 units of the surface, so
            // straps from partly visible tiles still reach the edges.
            double pad = unit * 1.5;
            Func<Pt2, bool> near = c => c.X > -pad && c.X < L + pad && c.Y > -pad && c.Y < H + pad;
            Action<List<Pt2>> put = poly => { if (near(Centroid(poly))) res.Add(Orient(poly, true)); };
            double rt3 = Math.Sqrt(3.0);
            switch (t)
            {
                case IslamicTiling.EightFoldSquare: // 4.4.4.4
                    for (double y = 0; y < H + pad; y += unit)
                        for (double x = 0; x < L + pad; x += unit)
                            put(Reg(new Pt2(x, y), 4, unit, 0));
                    break;
                case IslamicTiling.SixFoldHex:      // 6.6.6
                {
                    // Side a = unit/√3 makes the width across flats equal to unit. Odd rows shift
                    // by unit/2 and rows are 1.5·a apart, so the hexagons nest.
                    double a = unit / rt3;
                    int row = 0;
                    for (double y = 0; y < H + pad; y += 1.5 * a, row++)
                        for (double x = (row % 2) * unit / 2.0; x < L + pad; x += unit)
                            put(Reg(new Pt2(x, y), 6, a, 0));
                    break;
                }
                case IslamicTiling.Triangular:      // 3.3.3.3.3.3
                {
                    double h = unit * rt3 / 2.0;
                    int row = 0;
                    // Rows start at −h and columns at −unit so the border is covered. The two
                    // triangles per step are the upward one and the downward one filling the gap
                    // beside it.
                    for (double y = -h; y < H + pad; y += h, row++)
                        for (double x = -unit + (row % 2) * unit / 2.0; x < L + pad; x += unit)
                        {
                            put(new List<Pt2> { new Pt2(x, y), new Pt2(x + unit, y), new Pt2(x + unit / 2, y + h) });
                            put(new List<Pt2> { new Pt2(x + unit / 2, y + h), new Pt2(x + unit, y), new Pt2(x + 1.5 * unit, y + h) });
                        }
                    break;
                }
                case IslamicTiling.OctagonSquare488: // 4.8.8
                {
                    // Side a = unit/(1+√2) makes each octagon exactly unit wide across flats. The
                    // square at each cell centre is turned into a diamond that fits the diagonal
                    // flats of four octagons.
                    double a = unit / (1.0 + Math.Sqrt(2.0));
                    for (double y = 0; y < H + pad; y += unit)
                        for (double x = 0; x < L + pad; x += unit)
                        {
                            put(Reg(new Pt2(x, y), 8, a, 0));
                            put(Reg(new Pt2(x + unit / 2, y + unit / 2), 4, a, Math.PI / 4.0));
                        }
                    break;
                }
                case IslamicTiling.Dodecagon31212: // 3.12.12
                case IslamicTiling.Dodecagon4612:  // 4.6.12
                {
                    // dodecagons on a triangular lattice, with the gaps filled per type
                    bool b = t == IslamicTiling.Dodecagon4612;
                    // For 3.12.12 neighbouring dodecagons touch, so unit = side·(2+√3). For 4.6.12
                    // a square sits between them, so unit = side·(3+√3).
                    double rD = b ? unit / (3.0 + rt3) : unit / (2.0 + rt3);
                    // u and v are lattice vectors of length unit, 60° apart.
                    var u = new Pt2(unit, 0);
                    var v = new Pt2(unit / 2.0, unit * rt3 / 2.0);
                    int rows = (int)Math.Ceiling((H + 2 * pad) / (unit * rt3 / 2.0)) + 1;
                    for (int j = -1; j <= rows; j++)
                    {
                        // v adds unit/2 in X per row, so the start index moves left as j grows.
                        // For j = 4, i0 = −4 and the first centre lands at X = −2·unit.
                        int i0 = -(int)Math.Ceiling((j + 2) / 2.0) - 1;
                        int i1 = (int)Math.Ceiling((L + pad) / unit) + 1;
                        for (int i = i0; i <= i1; i++)
                        {
                            var C = new Pt2(i * u.X + j * v.X, i * u.Y + j * v.Y);
                            if (C.X <= -2 * pad || C.X >= L + 2 * pad) continue;
                            put(Reg(C, 12, rD, 0));
                            // H1 and H2 are the centroids of the upward lattice triangle (C, C+u,
                            // C+v) and the downward one (C, C+u, C+u−v).
                            var H1 = new Pt2(C.X + (u.X + v.X) / 3.0, C.Y + (u.Y + v.Y) / 3.0);
                            var H2 = new Pt2(C.X + (2 * u.X - v.X) / 3.0, C.Y + (2 * u.Y - v.Y) / 3.0);
                            if (b)
                            {
                                put(Reg(H1, 6, rD, Math.PI / 6.0));
                                put(Reg(H2, 6, rD, Math.PI / 6.0));
                                // The squares sit at the midpoints of the lattice edges along u, v
                                // and v−u. They are rotated 0, 60° and 120° so each faces the two
                                // dodecagons it separates.
                                put(Reg(new Pt2(C.X + u.X / 2, C.Y + u.Y / 2), 4, rD, 0));
                                put(Reg(new Pt2(C.X + v.X / 2, C.Y + v.Y / 2), 4, rD, Math.PI / 3.0));
                                put(Reg(new Pt2(C.X + (v.X - u.X) / 2, C.Y + (v.Y - u.Y) / 2), 4, rD, 2 * Math.PI / 3.0));
                            }
                            else
                            {
                                // The triangles at the two centroids are rotated +90° and −90°, so
                                // they point in opposite directions.
                                put(Reg(H1, 3, rD, Math.PI / 2.0));
                                put(Reg(H2, 3, rD, -Math.PI / 2.0));
                            }
                        }
                    }
                    break;
                }
            }
            return res;
        }

        // ============ DRAPE: seeded folded relief ======
        private static void BuildDrape(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            // Seed-deterministic relief: every (seed, pattern, projection) combination
            // yields a distinct but reproducible surface.
            double t = lay.Thickness = Math.Max(0.005, p.PanelDepth);
            double cw = Math.Max(0.12, p.CellWidth), ch = Math.Max(0.12, p.CellHeight);
            // Grid counts are kept between 2 and 240 columns and 2 and 160 rows. The cell size
            // floor of 0.12 limits density further.
            int nX = Math.Max(2, Math.Min(240, (int)Math.Ceiling(L / cw)));
            int nY = Math.Max(2, Math.Min(160, (int)Math.Ceiling(H / ch)));
            var rnd = new Random(p.Seed);
            double folds = Math.Max(0.5, p.DrapeFolds);
            double scale = Math.Max(0.01, p.Projection);
            // Seed shifts the relief's phase, so different seeds give different surfaces.
            double sphase = (p.Seed % 17) * 0.37;
            var V = new P3[nX + 1, nY + 1];
            for (int j = 0; j <= nY; j++)
                for (int i = 0; i <= nX; i++)
                {
                    double u = (double)i / nX, v = (double)j / nY;
                    // A uniform pattern with no curve skips PatternValue entirely. Otherwise
                    // PatternValue is called once per vertex, rows in ascending j, which consumes
                    // the shared Random in a fixed order.
                    double pf = (p.Pattern == PatternType.Uniform && !p.CurveOn) ? 1.0 : PatternValue(p, u, v, rnd);
                    // The envelope is 0.55 at the bottom and top edges and 1.0 at mid-height.
                    double env = 0.55 + 0.45 * Math.Sin(Math.PI * v);
                    // two ripple terms bend the folds
                    double rip = 1.3 * Math.Sin(2 * Math.PI * (p.Waves * 0.5 * v) + sphase)
                               + 0.5 * Math.Sin(2 * Math.PI * (u * 1.3 + v * 0.7) + sphase * 2.0);
                    // The last factor lies in [0,1]. For pf in [0,1], z stays between 0 and scale,
                    // reaching scale only when pf = 1 at mid-height on a fold crest.
                    double z = scale * (0.25 + 0.75 * pf) * env * (0.5 + 0.5 * Math.Sin(2 * Math.PI * folds * u + rip));
                    V[i, j] = new P3(u * L, v * H, z + 0.01);
                }
            for (int j = 0; j < nY; j++)
                for (int i = 0; i < nX; i++)
                {
                    // The F value averages the two diagonal vertices' heights over scale. It
                    // includes the 0.01 lift, so a flat area reads slightly above zero.
                    double dz = (V[i, j].Z + V[i + 1, j + 1].Z) / (2.0 * scale);
                    // Each grid quad is split along its i,j to i+1,j+1 diagonal into two triangles
                    // that share F.
                    lay.Plates.Add(new Plate { T = t, F = dz, Pts = new List<P3> { V[i, j], V[i + 1, j], V[i + 1, j + 1] } });
                    lay.Plates.Add(new Plate { T = t, F = dz, Pts = new List<P3> { V[i, j], V[i + 1, j + 1], V[i, j + 1] } });
                }
        }

        // Even-odd point-in-region test over a list of polygons.
        public static bool InRegion(List<List<Pt2>> region, double x, double y)
        {
            bool inside = false;
            foreach (var poly in region)
            {
                int m = poly.Count;
                // Crossing-number test. One flag is toggled across all polygons, so a point inside
                // two nested polygons counts as outside, which lets inner polygons act as holes.
                for (int i = 0, j = m - 1; i < m; j = i++)
                {
                    double xi = poly[i].X, yi = poly[i].Y, xj = poly[j].X, yj = poly[j].Y;
                    // The half-open test (yi > y) != (yj > y) counts a vertex on the ray once and
                    // skips horizontal edges, which also keeps yj − yi from being zero in the
                    // division.
                    if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
                }
            }
            return inside;
        }

    }
}
