/*
 * Generates the screen geometry for one rectangular region in local coordinates, picking a
 * generator by p.Motif and writing into o: open or closed centre lines go to Strokes, and polygons
 * go to Holes or Solids. Most generators walk an integer lattice padded beyond the region so that
 * shapes near the edges come out whole. Others scatter elements with the shared Random, so the
 * order of draws fixes the pattern for a given seed, and reordering calls changes it. Widths come
 * from clamping values through W and size factors through dot, both built at the top from
 * p.MinSize and p.MaxSize. A repeated picture takes a separate path through PictureMotifHoles, and
 * then no motif runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    public static partial class LayoutEngine
    {
        /// <summary>按图案在局部坐标区域 [x0,x1]×[y0,y1] 内生成笔画、孔洞与实体</summary>
        static void Motif(FacadeParameters p, double x0, double y0, double x1, double y1, double s, double t,
            Func<double, double, double> F, Random r, MotifOut o)
        {
            // lo is at least 0.02 and hi at least lo, so the clamp range in W is never inverted,
            // even when MaxSize is below MinSize or both are zero. For example, MinSize 0.01 and
            // MaxSize 0.5 give lo 0.02 and hi 0.5.
            double lo = Math.Max(0.02, p.MinSize), hi = Math.Max(lo, p.MaxSize);
            // Clamps any value into [lo, hi]. With lo 0.02 and hi 0.5, W(0.7) is 0.5 and W(0.01)
            // is 0.02. W(1) serves as the fixed plain-stroke width and equals hi whenever hi is at
            // most 1.
            Func<double, double> W = w => Math.Max(lo, Math.Min(hi, w));                      // 条宽（局部坐标）
            // Maps a value linearly so that w = hi reaches the top, s/2 − t/2, and never returns
            // less than 0.004. If s/2 − t/2 is below 0.004, the upper bound sits under the lower
            // one and 0.004 wins. Example: s 1, t 0.2 and hi 0.5 give a top of 0.4, so dot(0.25)
            // is 0.2 and dot(0.8) is capped at 0.4.
            Func<double, double> dot = w => Math.Max(0.004, Math.Min(s / 2 - t / 2, w / hi * (s / 2 - t / 2)));

            // Every stroke added through S gets the fixed width W(1). Motifs whose width follows F
            // add Stroke objects to o.Strokes directly instead.
            void S(List<Pt2> pts, bool ring = false, bool round = false)
                => o.Strokes.Add(new Stroke { Pts = pts, Closed = ring, Round = round, W = W(1) });
            // A single straight open segment, so it also gets the fixed width W(1).
            void L(double ax, double ay, double bx, double by) => S(new List<Pt2> { new Pt2(ax, ay), new Pt2(bx, by) });

            // The column range is padded by one cell on each side so that shapes centred just
            // outside [x0, x1] still reach the edges. Floor and Ceiling keep this correct for
            // negative coordinates: x0 0.3, x1 2.7 and s 1 give columns −1 to 4.
            int c0 = (int)Math.Floor(x0 / s) - 1, c1 = (int)Math.Ceiling(x1 / s) + 1;
            // Rows are padded the same way. Motifs with other row heights compute their own row
            // range below.
            int r0 = (int)Math.Floor(y0 / s) - 1, r1 = (int)Math.Ceiling(y1 / s) + 1;
            // √3, used for triangular and hexagonal row heights (s·√3/2) and for hexagon radii
            // (s/√3).
            const double SQ3 = 1.7320508075688772;

            // Assigned before the picture branch so that it is set even when the method returns
            // early.
            o.HoleMotif = HoleMotifs.Contains(p.Motif);
            // For a repeated picture, PictureMotifHoles receives F and dot and fills o itself, and
            // the return skips the whole switch.
            if (p.Type == FacadeType.Picture && p.ImageRepeat) { PictureMotifHoles(p, x0, y0, x1, y1, s, F, dot, o); return; }

            // ---- 伊斯兰之星：Hankin 图案 ----
            switch (p.Motif)
            {
                // The five Islamic cases differ only in the tiling handed to Hankin, which gets
                // the region, W and F and writes into o on its own.
                case ScreenMotif.IslamicStar8:
                    Hankin(p, IslamicTiling.OctagonSquare488, x0, y0, x1, y1, s, W, F, o); break;
                case ScreenMotif.IslamicStar6:
                    Hankin(p, IslamicTiling.SixFoldHex, x0, y0, x1, y1, s, W, F, o); break;
                case ScreenMotif.IslamicRosette12:
                    Hankin(p, IslamicTiling.Dodecagon31212, x0, y0, x1, y1, s, W, F, o); break;
                case ScreenMotif.IslamicOctagon:
                    Hankin(p, IslamicTiling.EightFoldSquare, x0, y0, x1, y1, s, W, F, o); break;
                case ScreenMotif.IslamicGirih:
                    Hankin(p, IslamicTiling.Dodecagon4612, x0, y0, x1, y1, s, W, F, o); break;

                case ScreenMotif.StarAndCross: // 单元中心轮廓星形
                    for (int i = c0; i <= c1; i++) for (int j = r0; j <= r1; j++)
                        {
                            // Sixteen vertices at 22.5° steps alternate between R = s/2 and rr ≈
                            // 0.765·R. This rr puts each inner vertex on the chord joining the
                            // outer vertices 90° apart, so the outline is that of two squares
                            // overlapping at 45°.
                            double R = s / 2, rr = R * Math.Cos(Math.PI / 4) / Math.Cos(Math.PI / 8);
                            var pts = new List<Pt2>();
                            for (int k = 0; k < 16; k++)
                            {
                                double ang = Math.PI / 8 * k; double rad = (k % 2 == 0) ? R : rr;
                                pts.Add(new Pt2(i * s + rad * Math.Cos(ang), j * s + rad * Math.Sin(ang)));
                            }
                            S(pts, ring: true);
                        }
                    break;
                // One closed round ring per lattice point, with s/2 passed to Ell for both axes,
                // so neighbouring rings just meet if those are radii.
                case ScreenMotif.CircleLattice:
                    for (int i = c0; i <= c1; i++) for (int j = r0; j <= r1; j++)
                            S(Ell(i * s, j * s, s / 2, s / 2, 36), ring: true, round: true);
                    break;
                case ScreenMotif.FlowerOfLife:
                    {
                        // rh is the row height of a triangular lattice with spacing s, and odd
                        // rows shift by s/2. Each ring is given the size s, equal to the centre
                        // spacing.
                        double rh = s * SQ3 / 2;
                        int ra = (int)Math.Floor(y0 / rh) - 1; int rb = (int)Math.Ceiling(y1 / rh) + 1;
                        for (int j = ra; j <= rb; j++)
                            for (int i = c0; i <= c1; i++)
                                S(Ell(i * s + ((j % 2 + 2) % 2) * s / 2.0, j * rh, s, s, 48), ring: true, round: true);
                    }
                    break;
                case ScreenMotif.ChineseFret: // 中空中心方环 + 四边分段
                    {
                        // Half-width of the centre square as a fraction of s: the square is 0.54·s
                        // across and leaves 0.23·s to each cell edge for the arms.
                        double inlet = 0.27;
                        for (int i = c0; i <= c1; i++) for (int j = r0; j <= r1; j++)
                            {
                                double cx = i * s, cy = j * s, hw = s * inlet;
                                S(new List<Pt2> { new Pt2(cx - hw, cy - hw), new Pt2(cx + hw, cy - hw), new Pt2(cx + hw, cy + hw), new Pt2(cx - hw, cy + hw) }, ring: true);
                                // Even cells get horizontal arms at mid-height, plus vertical arms
                                // rising from the top-left corner and falling from the
                                // bottom-right. Odd cells get the same set turned 90°. Each arm
                                // ends on a cell edge at ±s/2 so that it meets its neighbour's
                                // arm.
                                if (((i + j) % 2 + 2) % 2 == 0)
                                {
                                    L(cx - s / 2, cy, cx - hw, cy); L(cx + hw, cy, cx + s / 2, cy);
                                    L(cx - hw, cy + hw, cx - hw, cy + s / 2); L(cx + hw, cy - hw, cx + hw, cy - s / 2);
                                }
                                else
                                {
                                    L(cx, cy - s / 2, cx, cy - hw); L(cx, cy + hw, cx, cy + s / 2);
                                    L(cx - hw, cy - hw, cx - s / 2, cy - hw); L(cx + hw, cy + hw, cx + s / 2, cy + hw);
                                }
                            }
                        break;
                    }
                case ScreenMotif.KeySpirals: // 希腊回纹
                    for (int i = c0; i <= c1; i++) for (int j = r0; j <= r1; j++)
                        {
                            // Each cell draws only its edges at cy − m and cx − m, so together
                            // with the neighbours each grid edge is drawn once. edge = s/6 is the
                            // inward step of the spiral.
                            double cx = i * s, cy = j * s, edge = s / 6.0, m = s / 2.0;
                            L(cx - m, cy - m, cx + m, cy - m); L(cx - m, cy - m, cx - m, cy + m);
                            var wave = new List<Pt2>();
                            // lo2/hi2 bound the spiral in x and lob/hib in y, each shrinking by
                            // edge per turn. sd, true on odd checkerboard cells, mirrors the
                            // spiral in x.
                            double lo2 = -m, hi2 = m, lob = -m, hib = m; bool sd = ((i + j) % 2 + 2) % 2 == 1;
                            wave.Add(new Pt2(lo2, lob));
                            // Trace with edge = s/6: after the first turn the bounds are 2s/3
                            // apart, after the second s/3, and after the third 0, so the open path
                            // has 13 points starting at the corner (−m, −m).
                            for (int k = 0; k < 3; k++)
                            {
                                wave.Add(new Pt2(hi2, lob)); wave.Add(new Pt2(hi2, hib)); lo2 += edge; wave.Add(new Pt2(lo2, hib));
                                lob += edge; wave.Add(new Pt2(lo2, lob)); hi2 -= edge; hib -= edge;
                                if (hi2 - lo2 < edge || hib - lob < edge) break;
                            }
                            var pts = new List<Pt2>();
                            foreach (var pt in wave) pts.Add(new Pt2(cx + (sd ? -pt.X : pt.X), cy + pt.Y));
                            S(pts, ring: false);
                        }
                    break;
                case ScreenMotif.InterlockingSquares:
                    {
                        // The half-width 0.68·s exceeds s/2, so each square is 1.36·s wide and
                        // overlaps each neighbour by 0.36·s.
                        double w = s * 0.68;
                        for (int i = c0; i <= c1; i++) for (int j = r0; j <= r1; j++)
                                S(new List<Pt2> { new Pt2(i * s - w, j * s - w), new Pt2(i * s + w, j * s - w), new Pt2(i * s + w, j * s + w), new Pt2(i * s - w, j * s + w) }, ring: true);
                    }
                    break;
                case ScreenMotif.BasketWeave:
                    {
                        // Each cell splits into three bands of s/3. Parity h chooses whether the
                        // bands run along x or along y, alternating like a checkerboard.
                        double seg = s / 3.0;
                        for (int i = c0; i <= c1; i++) for (int j = r0; j <= r1; j++)
                            {
                                double cx = i * s, cy = j * s; bool h = ((i + j) % 2 + 2) % 2 == 0;
                                double w = W(F(cx, cy));
                                for (int k = 0; k < 3; k++)
                                {
                                    // Band k spans [a, b], inset w/2 from both band boundaries so
                                    // that neighbouring holes keep a bar of width w. ac and bc
                                    // inset the other direction from the cell edges. Example: s
                                    // 0.9 and w 0.06 give seg 0.3, and band 0 runs from −0.42 to
                                    // −0.18.
                                    double a = -s / 2 + k * seg + w / 2, b = a + seg - w;
                                    double ac = -s / 2 + w / 2, bc = s / 2 - w / 2;
                                    // Skips the band when w is at least seg − 0.004, which leaves
                                    // nothing to cut.
                                    if (b - a < 0.004) continue;
                                    o.Holes.Add(h ? RectP(cx + ac, cy + a, cx + bc, cy + b)
                                                  : RectP(cx + a, cy + ac, cx + b, cy + bc));
                                }
                            }
                        break;
                    }
                case ScreenMotif.DiagonalLattice:
                    // Two line families at ±45° with spacing s.
                    Lines(x0, y0, x1, y1, s, new[] { 45.0, -45 }, S);
                    break;
                case ScreenMotif.TriangleGrid:
                    // s·√3/2 is the height of an equilateral triangle of side s, used as the
                    // spacing for three line families at 0°, 60° and 120°.
                    Lines(x0, y0, x1, y1, s * SQ3 / 2, new[] { 0.0, 60.0, 120.0 }, S);
                    break;
                case ScreenMotif.Honeycomb:
                case ScreenMotif.TumblingCubes:
                    {
                        // For a regular hexagon with circumradius s/√3, the width across flats is
                        // s, matching the column spacing. Rows 1.5·rad = s·√3/2 apart with a half
                        // shift then close the tiling.
                        double rad = s / SQ3, rowStep = 1.5 * rad;
                        int ra = (int)Math.Floor(y0 / rowStep) - 1, rb = (int)Math.Ceiling(y1 / rowStep) + 1;
                        for (int j = ra; j <= rb; j++)
                            for (int i = c0; i <= c1; i++)
                            {
                                double cx = i * s + ((j % 2 + 2) % 2) * s / 2.0, cy = j * rowStep;
                                var hexv = Ell(cx, cy, rad, rad, 6, Math.PI / 2);
                                S(hexv, ring: true);
                                // Three lines from the centre to every second vertex that Ell
                                // returns form the cube illusion.
                                if (p.Motif == ScreenMotif.TumblingCubes) // 立方幻觉：三条线
                                    for (int k = 0; k < 6; k += 2) L(cx, cy, hexv[k].X, hexv[k].Y);
                            }
                        break;
                    }
                case ScreenMotif.FishScales:
                case ScreenMotif.ArtDecoFans:
                    {
                        // Rows are s/2 apart with a half shift and padded by two rows on each
                        // side.
                        double rowStep = s / 2.0;
                        int ra = (int)Math.Floor(y0 / rowStep) - 2, rb = (int)Math.Ceiling(y1 / rowStep) + 2;
                        // Rows are emitted from the highest index down, so o.Strokes receives them
                        // in decreasing y.
                        for (int j = rb; j >= ra; j--)
                            for (int i = c0; i <= c1; i++)
                            {
                                double cx = i * s + ((j % 2 + 2) % 2) * s / 2.0, cy = j * rowStep;
                                // A half-circle arc of 24 segments from angle 0 to π at size s/2,
                                // one per lattice point.
                                S(Arc(cx, cy, s / 2, 0, Math.PI, 24), round: true); // 下沿弧
                                if (p.Motif == ScreenMotif.ArtDecoFans)
                                { // 再加一圈更小的弧与放射线
                                    // Adds a smaller arc at 0.32·s and five rays at 30°, 60°, …
                                    // 150°, each running from 0.12·s out to s/2.
                                    S(Arc(cx, cy, s * 0.32, 0, Math.PI, 18), round: true);
                                    for (int k = 1; k < 6; k++)
                                    {
                                        double a = Math.PI * k / 6;
                                        L(cx + s * 0.12 * Math.Cos(a), cy + s * 0.12 * Math.Sin(a), cx + s / 2 * Math.Cos(a), cy + s / 2 * Math.Sin(a));
                                    }
                                }
                            }
                        break;
                    }
                case ScreenMotif.Waves:
                    for (int j = r0; j <= r1; j++)
                    {
                        var pts = new List<Pt2>();
                        // Sampled every s/10 from x0 − s to x1 + s. sin(πx/s) has a period of 2·s
                        // and an amplitude of 0.3·s, with one line per row.
                        for (double x = x0 - s; x <= x1 + s; x += s / 10) pts.Add(new Pt2(x, j * s + 0.3 * s * Math.Sin(Math.PI * x / s)));
                        S(pts, round: true);
                    }
                    break;

                case ScreenMotif.BrickSlots:
                    {
                        double rowStep = s / 2.0;
                        int ra = (int)Math.Floor(y0 / rowStep) - 1, rb = (int)Math.Ceiling(y1 / rowStep) + 1;
                        for (int j = ra; j <= rb; j++)
                            for (int i = c0; i <= c1; i++)
                            {
                                double cx = i * s + ((j % 2 + 2) % 2) * s / 2.0, cy = j * rowStep;
                                // Bricks are s long and s/2 high with a half shift. Each hole is
                                // inset by half the web width, so neighbours are separated by sw:
                                // s 1 and sw 0.1 give holes 0.9 by 0.4.
                                double sw = W(F(cx, cy));
                                double off = sw / 2;
                                o.Holes.Add(RectP(cx - s / 2 + off, cy - rowStep / 2 + off, cx + s / 2 - off, cy + rowStep / 2 - off));
                            }
                        break;
                    }
                case ScreenMotif.VerticalBars:
                    // One vertical line per column, extended s past both ends of the region.
                    for (int i = c0; i <= c1; i++) L(i * s, y0 - s, i * s, y1 + s);
                    break;
                case ScreenMotif.BentBars: // 同一竖缝沿高度弯折
                    {
                        // Breaks are drawn once for the whole region so that every bar bends at
                        // the same heights. Each break holds a height and a sideways offset of
                        // ±0.45·s, and the gaps range from 1.5·s to 4·s. The last break lands at
                        // or above y1, and a region with y1 ≤ y0 gets none.
                        var breaks = new List<double[]>();
                        double cy0 = y0;
                        while (cy0 < y1) { cy0 += s * (1.5 + r.NextDouble() * 2.5); breaks.Add(new[] { cy0, (r.NextDouble() < 0.5 ? -1 : 1) * s * 0.45 }); }
                        for (int i = c0; i <= c1; i++)
                        {
                            var pts = new List<Pt2> { new Pt2(i * s, y0 - s) };
                            double dx = 0;
                            foreach (var b in breaks)
                            {
                                // Offsets alternate: an offset bar returns to its column at the
                                // next break, and a straight bar takes that break's offset. The
                                // two points per break spread the jog over a rise of 0.45·s, so a
                                // ±0.45·s shift gives a 45° step.
                                double nd = Math.Abs(dx) > 1e-9 ? 0 : b[1];
                                pts.Add(new Pt2(i * s + dx, b[0])); dx = nd; pts.Add(new Pt2(i * s + dx, b[0] + s * 0.45));
                            }
                            pts.Add(new Pt2(i * s + dx, y1 + s));
                            S(pts);
                        }
                    }
                    break;
                case ScreenMotif.BranchBars: // 分叉：母线中段向斜上/斜下分出一段支线
                    for (int i = c0; i <= c1; i++)
                    {
                        // Each column has a full-height trunk. Side branches start within s above
                        // y0 and repeat every 0.8·s to 2.4·s, each going 0.45·s sideways and
                        // 0.35·s up.
                        L(i * s, y0 - s, i * s, y1 + s);
                        double cy2 = y0 + r.NextDouble() * s;
                        while (cy2 < y1)
                        {
                            bool right = r.NextDouble() < 0.5;
                            L(i * s, cy2, i * s + (right ? 0.45 : -0.45) * s, cy2 + 0.35 * s);
                            cy2 += s * (0.8 + r.NextDouble() * 1.6);
                        }
                    }
                    break;
                case ScreenMotif.DashBars: // 短划：断续 + 随机短横分支
                    for (int i = c0; i <= c1; i++)
                    {
                        // A thin full-height bar; the heavier dashes below overlay it.
                        L(i * s, y0 - s, i * s, y1 + s);
                        double cy2 = y0 + r.NextDouble() * s;
                        while (cy2 < y1)
                        {
                            // Dashes are 0.4·s to 1.8·s long. They are added directly so their
                            // width, 2.6 × W of F at the dash foot, can vary, and they keep the
                            // Stroke defaults for Round and Closed.
                            double len = s * (0.4 + r.NextDouble() * 1.4);
                            o.Strokes.Add(new Stroke { Pts = new List<Pt2> { new Pt2(i * s, cy2), new Pt2(i * s, cy2 + len) }, W = W(F(i * s, cy2)) * 2.6 });
                            // With a 35% chance, a tick of 0.25·s leaves the dash midpoint to a
                            // random side at width W(1).
                            if (r.NextDouble() < 0.35)
                                o.Strokes.Add(new Stroke { Pts = new List<Pt2> { new Pt2(i * s, cy2 + len / 2), new Pt2(i * s + (r.NextDouble() < 0.5 ? 0.25 : -0.25) * s, cy2 + len / 2) }, W = W(1) });
                            cy2 += s * (0.6 + r.NextDouble() * 1.8);
                        }
                    }
                    break;
                case ScreenMotif.ArtDecoSlots: // 长槽与菱形孔
                    for (int i = c0; i <= c1; i++)
                    {
                        // Each column starts at a random height up to s below y0 and stacks holes
                        // upward until past y1 + s.
                        double cx = i * s; double cy = y0 - s * r.NextDouble();
                        while (cy < y1 + s)
                        {
                            double wv = W(F(cx, cy));
                            // off = s/2 − wv/2 leaves a web of wv between the slots of adjacent
                            // columns.
                            double off = s / 2 - wv / 2;
                            double roll = r.NextDouble();
                            // A 35% roll gives a diamond with half-diagonal amp = s/2 − 0.7·wv,
                            // spanning 2·amp in height. The cursor then moves past it plus a gap
                            // of wv.
                            if (roll < 0.35)
                            { // 菱形
                                double amp = s / 2 - wv * 0.7;
                                o.Holes.Add(new PathD { new PointD(cx, cy), new PointD(cx + amp, cy + amp), new PointD(cx, cy + 2 * amp), new PointD(cx - amp, cy + amp) });
                                cy += 2 * amp + wv;
                            }
                            else
                            {
                                // Otherwise a capsule 1·s to 3.5·s long with off as its last
                                // argument, and the cursor advances by len + 2·off + wv. For
                                // example, s 1 and wv 0.1 give off 0.45.
                                double len = s * (1 + r.NextDouble() * 2.5);
                                o.Holes.Add(ToPath(Capsule(cx, cy, cx, cy + len, off)));   // 长槽
                                cy += len + 2 * off + wv;
                            }
                        }
                    }
                    break;
                case ScreenMotif.Shattered: // 碎玻璃
                    {
                        // The crack count is area / s² × 0.9, clamped to 4..160. A 6 by 4 region
                        // with s 1 gives 21.6, which truncates to 21.
                        int count = (int)Clamp((x1 - x0) * (y1 - y0) / (s * s) * 0.9, 4, 160);
                        double big = Math.Max(x1 - x0, y1 - y0);
                        for (int i = 0; i < count; i++)
                        {
                            double x = x0 + r.NextDouble() * (x1 - x0), y = y0 + r.NextDouble() * (y1 - y0);
                            // A random direction over half a turn covers every line orientation.
                            // The half-length is 15% to 65% of the larger side, and the width is
                            // 0.7 to 1.3 times W of F at the crack centre.
                            double ang = r.NextDouble() * Math.PI, half = big * (0.15 + r.NextDouble() * 0.5);
                            o.Strokes.Add(new Stroke { Pts = new List<Pt2> { new Pt2(x - Math.Cos(ang) * half, y - Math.Sin(ang) * half), new Pt2(x + Math.Cos(ang) * half, y + Math.Sin(ang) * half) }, W = W(F(x, y)) * (0.7 + r.NextDouble() * 0.6) });
                        }
                        // Two heavier diagonals, corner to corner, at 2.2 × W(1).
                        o.Strokes.Add(new Stroke { Pts = new List<Pt2> { new Pt2(x0, y0), new Pt2(x1, y1) }, W = W(1) * 2.2 });
                        o.Strokes.Add(new Stroke { Pts = new List<Pt2> { new Pt2(x0, y1), new Pt2(x1, y0) }, W = W(1) * 2.2 });
                        break;
                    }
                case ScreenMotif.MondrianBlocks: // 矩形剖分
                    {
                        // Depth-first subdivision on an explicit stack: each split draws its cut
                        // line and pushes both halves, and pieces that stop splitting become
                        // leaves.
                        var stack = new List<double[]> { new[] { x0, y0, x1, y1 } };
                        var leaves = new List<double[]>();
                        while (stack.Count > 0)
                        {
                            var b = stack[stack.Count - 1]; stack.RemoveAt(stack.Count - 1);
                            double w = b[2] - b[0], h2 = b[3] - b[1];
                            // A piece stops when both sides are under 1.6·s, or with a 70% chance
                            // when either side is under 0.9·s.
                            bool split = !((w < s * 1.6 && h2 < s * 1.6) || ((w < s * 0.9 || h2 < s * 0.9) && r.NextDouble() < 0.7));
                            if (!split) { leaves.Add(b); continue; }
                            bool vertical = w > h2 ? r.NextDouble() < 0.75 : r.NextDouble() < 0.25;
                            double f = 0.3 + r.NextDouble() * 0.4;
                            if (vertical)
                            { double mid = b[0] + w * f; L(mid, b[1], mid, b[3]); stack.Add(new[] { b[0], b[1], mid, b[3] }); stack.Add(new[] { mid, b[1], b[2], b[3] }); }
                            else
                            { double mid = b[1] + h2 * f; L(b[0], mid, b[2], mid); stack.Add(new[] { b[0], b[1], b[2], mid }); stack.Add(new[] { b[0], mid, b[2], b[3] }); }
                        }
                        // On average about 14% of the leaves are added to o.Solids as rectangles.
                        foreach (var b in leaves) if (r.NextDouble() < 0.14) o.Solids.Add(RectP(b[0], b[1], b[2], b[3]));
                        break;
                    }
                case ScreenMotif.VoronoiGradient:
                case ScreenMotif.Pebbles:
                    {
                        // Pebbles uses cells of s and keeps every seed. VoronoiGradient uses s/1.6
                        // and keeps a seed with chance 0.18 + 0.82·F, which is 0.59 where F is
                        // 0.5.
                        bool solid = p.Motif == ScreenMotif.Pebbles;
                        double cell = solid ? s : s / 1.6;
                        var pts = new List<Pt2>();
                        for (double y = y0 - cell; y < y1 + cell; y += cell)
                            for (double x = x0 - cell; x < x1 + cell; x += cell)
                            {
                                // Seeds are jittered up to ±0.45 cell on each axis from a grid
                                // that runs one cell past the region.
                                double px = x + (r.NextDouble() - 0.5) * cell * 0.9, py = y + (r.NextDouble() - 0.5) * cell * 0.9;
                                double dens = F(px, py);
                                if (solid || r.NextDouble() < 0.18 + 0.82 * dens) pts.Add(new Pt2(px, py));
                            }
                        // Voronoi receives bounds padded by one cell and cell × 4 as its last
                        // argument.
                        foreach (var cellPoly in Voronoi(pts, x0 - cell, y0 - cell, x1 + cell, y1 + cell, cell * 4))
                        {
                            var cen = Centroid(cellPoly); double dens = F(cen.X, cen.Y);
                            // Gradient cells are scaled about their centroid by dot of F at that
                            // centroid; pebble cells keep their full size.
                            var insetPoly = solid ? cellPoly : ScaleAbout(cellPoly, cen, dot(dens));
                            // A negative delta in Clipper2's InflatePaths shrinks each cell by
                            // W/2, and pebbles by a further 0.12 cell with round joins. The
                            // arguments set a miter limit of 3, a precision of 4 decimals and an
                            // arc tolerance of 0.002. A cell too thin for the inset yields no
                            // path, so nothing is added.
                            var pp = Clipper.InflatePaths(new PathsD { ToPath(insetPoly) },
                                (-W(dens)) / 2 - (solid ? cell * 0.12 : 0), solid ? JoinType.Round : JoinType.Miter, EndType.Polygon, 3.0, 4, 0.002);
                            o.Holes.AddRange(pp);
                        }
                        break;
                    }
                case ScreenMotif.HalftoneDots:
                    {
                        double rowStep = s * SQ3 / 2;
                        int ra = (int)Math.Floor(y0 / rowStep) - 1, rb = (int)Math.Ceiling(y1 / rowStep) + 1;
                        for (int j = ra; j <= rb; j++)
                            for (int i = c0; i <= c1; i++)
                            {
                                double cx = i * s + ((j % 2 + 2) % 2) * s / 2.0, cy = j * rowStep;
                                // The radius multiplies (s/2 − t/2) by dot. With s 1, t 0.2, hi
                                // 0.5 and F 0.25, d = 0.4 × 0.2 = 0.08. Radii of 0.003 or less are
                                // skipped.
                                double d = (s / 2 - t / 2) * dot(F(cx, cy));
                                if (d > 0.003) o.Holes.Add(EllP(cx, cy, d, d, 24));
                            }
                        break;
                    }
                case ScreenMotif.HalftoneTriangles:
                    {
                        double rowStep = s * SQ3 / 2;
                        int ra = (int)Math.Floor(y0 / rowStep) - 1, rb = (int)Math.Ceiling(y1 / rowStep) + 1;
                        for (int j = ra; j <= rb; j++)
                            for (int i = c0 * 2; i <= c1 * 2; i++)
                            {
                                bool up = ((i + j) % 2 + 2) % 2 == 0;
                                // cy sits 1/3 or 2/3 of the row height above the row line, the
                                // centroid height of an up or a down triangle in that strip.
                                double cx = i * s / 2.0, cy = j * rowStep + (up ? rowStep / 3 : 2 * rowStep / 3);
                                // dd is reduced by 1.5·t/s and skipped below 0.04. The radius
                                // scales s/√3, the circumradius of an equilateral triangle of side
                                // s, by dd.
                                double dd = dot(F(cx, cy)) * (1 - t / s * 1.5);
                                if (dd < 0.04) continue;
                                double rr = s / SQ3 * dd;
                                o.Holes.Add(EllP(cx, cy, rr, rr, 3, up ? Math.PI / 2 : -Math.PI / 2));
                            }
                        break;
                    }
                case ScreenMotif.Leaves:
                    for (int i = c0; i <= c1; i++)
                        for (int j = r0; j <= r1; j++)
                        {
                            // Centres are jittered ±0.25·s and the angle is π/2 ± 0.7 rad. The
                            // length is 1.05·s·dot with a width of 0.45 of the length, and lengths
                            // of 0.01 or less are skipped.
                            double cx = i * s + (r.NextDouble() - 0.5) * s * 0.5, cy = j * s + (r.NextDouble() - 0.5) * s * 0.5;
                            double d = dot(F(cx, cy));
                            double len = s * 1.05 * d;
                            double ang = (r.NextDouble() - 0.5) * 1.4 + Math.PI / 2;
                            if (len > 0.01) o.Holes.Add(ToPath(Leaf(cx, cy, len, len * 0.45, ang)));
                        }
                    break;
                case ScreenMotif.TreeBranches:
                    {
                        // One stem per 2.2·s of width, rounded, with at least one. Each sits in
                        // its equal slot with a ±0.25-slot jitter, starts 0.2·s below y0 within
                        // ±0.15 rad of π/2, is 32% of the height long, and is 2.4 × W of F at its
                        // base wide.
                        int stems = Math.Max(1, (int)Math.Round((x1 - x0) / (s * 2.2)));
                        for (int k = 0; k < stems; k++)
                        {
                            double sx = x0 + (k + 0.5 + (r.NextDouble() - 0.5) * 0.5) * (x1 - x0) / stems;
                            Branch(o, r, sx, y0 - s * 0.2, Math.PI / 2 + (r.NextDouble() - 0.5) * 0.3,
                                   (y1 - y0) * 0.32, W(F(sx, y0)) * 2.4, 0, 6, null);
                        }
                        break;
                    }
                case ScreenMotif.ArabesqueVines:   // 植物蔓纹：藤条 + 交错的叶片 + 卷须
                case ScreenMotif.Swirls:           // 涡旋：波线 + 卷涡
                    {
                        bool vines = p.Motif == ScreenMotif.ArabesqueVines;
                        // spacing only pads the Swirls sweep; amp is the sideways swing of both
                        // motifs.
                        double spacing = 2 * s, amp = 0.32 * s;
                        if (vines)
                        {
                            // Vines run on every second column. The loop variable x actually runs
                            // over y, and the vine swings amp about cx0 with a period of 2·s.
                            for (int i = c0; i <= c1; i += 2)
                            {
                                double cx0 = i * s;
                                var pts = new List<Pt2>();
                                for (double x = y0 - s; x <= y1 + s; x += s / 12) pts.Add(new Pt2(cx0 + amp * Math.Sin(Math.PI * x / s), x));
                                S(pts, round: true);
                                // 交错叶
                                for (int j = (int)Math.Floor(y0 / s) - 1; j <= (int)Math.Ceiling(y1 / s) + 1; j++)
                                {
                                    // Leaf pairs sit at half-cell heights and alternate sides by
                                    // row parity. Each pair is a Scroll stroke at 0.75 × W and a
                                    // leaf solid placed 0.55·s further out and 0.38·s lower.
                                    double y = (j + .5) * s; int side = (j % 2 + 2) % 2 == 0 ? 1 : -1;
                                    var lp = new Pt2(cx0 + amp * side, y);
                                    o.Strokes.Add(new Stroke { Pts = Scroll(lp, side, 1, s * 0.42, false), W = W(F(lp.X, lp.Y)) * 0.75, Round = true });
                                    o.Solids.Add(ToPath(Leaf(lp.X + side * s * 0.55, y - s * 0.38, s * 0.42, s * 0.16, side > 0 ? -0.5 : Math.PI + 0.5)));
                                }
                            }
                        }
                        else
                        {
                            // Horizontal waves 1.25·s apart, sampled every s/12 over x0 − 2·s to
                            // x1 + 2·s.
                            double period = 1.25 * s;
                            for (int j = (int)Math.Floor(y0 / period) - 1; j <= (int)Math.Ceiling(y1 / period) + 1; j++)
                            {
                                double cy0 = j * period;
                                var pts = new List<Pt2>();
                                for (double x = x0 - spacing; x <= x1 + spacing; x += s / 12) pts.Add(new Pt2(x, cy0 + amp * Math.Sin(Math.PI * x / s)));
                                S(pts, round: true);
                                for (int i = (int)Math.Floor(x0 / s) - 1; i <= (int)Math.Ceiling(x1 / s) + 1; i++)
                                {
                                    // Scrolls sit at half-cell x positions on the crest side
                                    // chosen by column parity, with both Scroll direction
                                    // arguments set to −side and a width of 0.8 × W.
                                    double x = (i + .5) * s; int side = (i % 2 + 2) % 2 == 0 ? 1 : -1;
                                    var lp = new Pt2(x, cy0 + amp * side);
                                    o.Strokes.Add(new Stroke { Pts = Scroll(lp, -side, -side, s * 0.4, true), W = W(F(lp.X, lp.Y)) * 0.8, Round = true });
                                }
                            }
                        }
                        break;
                    }
                case ScreenMotif.Bamboo:  // 竹：竹竿 + 竹节 + 竹叶
                    {
                        // The stem width is the larger of 1.5·t and 0.3·s.
                        double stem = Math.Max(t * 1.5, s * 0.3);
                        for (int i = c0; i <= c1; i++)
                        {
                            double x = i * s + (r.NextDouble() - 0.5) * s * 0.25;
                            o.Strokes.Add(new Stroke { Pts = new List<Pt2> { new Pt2(x, y0 - s), new Pt2(x, y1 + s) }, W = stem });
                            // The first node lies within s above y0. Each node bar is 1.36 stem
                            // widths wide and max(t, 0.18·stem) thick.
                            double yy = y0 + r.NextDouble() * s;
                            while (yy < y1)
                            {
                                // 节环
                                o.Strokes.Add(new Stroke { Pts = new List<Pt2> { new Pt2(x - stem * 0.68, yy), new Pt2(x + stem * 0.68, yy) }, W = Math.Max(t, stem * 0.18) });
                                // With a 45% chance, a leaf solid 0.62·s long goes to a random
                                // side, tilted 0.55 rad from horizontal.
                                if (r.NextDouble() < 0.45)
                                {
                                    int side = r.NextDouble() < 0.5 ? 1 : -1;
                                    o.Solids.Add(ToPath(Leaf(x + side * s * 0.38, yy + s * 0.2, s * 0.62, s * 0.13, side > 0 ? 0.55 : Math.PI - 0.55)));
                                }
                                // The next node comes 1.3·s to 2.5·s higher.
                                yy += s * (1.3 + r.NextDouble() * 1.2);
                            }
                        }
                        break;
                    }
                case ScreenMotif.HexTriangles:
                case ScreenMotif.CubeRhombi:
                case ScreenMotif.RhombusStars:
                case ScreenMotif.StripedCubes: // 立体方块：三面的切面与缝合线
                    {
                        // Same hex lattice as Honeycomb, but Ell starts at π/6. f and w, taken at
                        // the centre, drive all four variants.
                        double rad = s / SQ3, rowStep = 1.5 * rad;
                        int ra = (int)Math.Floor(y0 / rowStep) - 1, rb = (int)Math.Ceiling(y1 / rowStep) + 1;
                        for (int j = ra; j <= rb; j++)
                            for (int i = c0; i <= c1; i++)
                            {
                                double cx = i * s + ((j % 2 + 2) % 2) * s / 2.0, cy = j * rowStep;
                                var hv = Ell(cx, cy, rad, rad, 6, Math.PI / 6);
                                var c = new Pt2(cx, cy); double f = F(cx, cy), w = W(f);
                                if (p.Motif == ScreenMotif.HexTriangles) // 孔：六个小三角
                                {
                                    // F jittered by ±0.275 picks a level: above 0.62, all six
                                    // sectors are cut; above 0.36, the three even sectors;
                                    // otherwise none. Example: f 0.5 with jitter +0.2 gives 0.7,
                                    // so six holes.
                                    double rnd = f + (r.NextDouble() - 0.5) * 0.55;
                                    int lvl = rnd > 0.62 ? 2 : rnd > 0.36 ? 1 : 0;
                                    for (int k = 0; k < 6; k++)
                                    {
                                        if (lvl <= 0) break; if (lvl == 1 && k % 2 == 1) continue;
                                        // Sector k is the triangle centre–hv[k]–hv[k+1], shrunk by
                                        // w/2 with miter joins.
                                        o.Holes.AddRange(Clipper.InflatePaths(new PathsD { ToPath(new List<Pt2> { c, hv[k], hv[(k + 1) % 6] }) }, -w / 2, JoinType.Miter, EndType.Polygon, 3.0, 4, 0));
                                    }
                                }
                                else if (p.Motif == ScreenMotif.CubeRhombi) // 立方体：三枚菱形面
                                {
                                    // continue here skips the rest of this lattice cell, so cells
                                    // with dot below 0.08 get no holes.
                                    double sc = dot(f); if (sc < 0.08) continue;
                                    // For k = 0, 2 and 4, each quadrilateral covers two adjacent
                                    // sectors, so the three split the hexagon. Each is scaled by
                                    // sc about its centroid and then shrunk by w/2.
                                    for (int k = 0; k < 6; k += 2)
                                    {
                                        var quad = new List<Pt2> { c, hv[k], hv[(k + 1) % 6], hv[(k + 2) % 6] };
                                        var q = Clipper.InflatePaths(new PathsD { ToPath(ScaleAbout(quad, Centroid(quad), sc)) }, -w / 2, JoinType.Miter, EndType.Polygon, 3.0, 4, 0);
                                        o.Holes.AddRange(q);
                                    }
                                }
                                else if (p.Motif == ScreenMotif.RhombusStars) // 星形纹样：六枚菱形
                                {
                                    // With the side points at distance sr, 30° either side of a,
                                    // and the far point at sr·√3 along a, the far point equals the
                                    // sum of the two side points. Each quad is therefore a rhombus
                                    // of side sr with 60° at the centre, and six fill the full
                                    // turn. Each is scaled by dot(f) and shrunk by w/2.
                                    double sr = rad * 0.55;
                                    for (int k = 0; k < 6; k++)
                                    {
                                        double a = Math.PI / 3 * k + Math.PI / 6;
                                        var quad = new List<Pt2> { c,
                                            new Pt2(cx + sr*Math.Cos(a-Math.PI/6), cy + sr*Math.Sin(a-Math.PI/6)),
                                            new Pt2(cx + sr*Math.Sqrt(3)*Math.Cos(a), cy + sr*Math.Sqrt(3)*Math.Sin(a)),
                                            new Pt2(cx + sr*Math.Cos(a+Math.PI/6), cy + sr*Math.Sin(a+Math.PI/6)) };
                                        o.Holes.AddRange(Clipper.InflatePaths(new PathsD { ToPath(ScaleAbout(quad, Centroid(quad), dot(f))) }, -w / 2, JoinType.Miter, EndType.Polygon, 3.0, 4, 0));
                                    }
                                }
                                else // 实体边框 + 楞线
                                {
                                    // The outline, three spokes to hv[0], hv[2] and hv[4], and two
                                    // stripes per face. Each stripe joins the point 1/3 or 2/3
                                    // along centre→hv[k] to the point at the same fraction along
                                    // hv[k+1]→hv[k+2].
                                    S(hv, ring: true);
                                    for (int k = 0; k < 6; k += 2) { L(cx, cy, hv[k].X, hv[k].Y); var p0 = hv[k]; var p1 = hv[(k + 1) % 6]; var p2 = hv[(k + 2) % 6];
                                        for (int q = 1; q <= 2; q++) { double a = q / 3.0; L(c.X + (p0.X - c.X) * a, c.Y + (p0.Y - c.Y) * a, p1.X + (p2.X - p1.X) * a, p1.Y + (p2.Y - p1.Y) * a); } }
                                }
                            }
                        break;
                    }
                case ScreenMotif.WovenCurves:    // 环流编织：随机长曲线
                case ScreenMotif.FlowingRibbons: // 飘带：竖向曲线
                    {
                        bool ribbon = p.Motif == ScreenMotif.FlowingRibbons;
                        double wd = x1 - x0, ht = y1 - y0;
                        // Ribbons get one per 0.75·s of width, with at least 3. Woven curves get
                        // area / s² × 0.16 clamped to 5..60; a 10 by 8 region with s 1 gives 12.
                        int count = ribbon ? Math.Max(3, (int)(wd / (s * 0.75))) : (int)Clamp(wd * ht / (s * s) * 0.16, 5, 60);
                        // Returns a random point outside the region: side 0 beyond y0 at x0 − s,
                        // side 1 beyond x1, side 2 beyond y1, side 3 beyond x0. Sides 1 to 3 fall
                        // between 25% and 75% along the side. It draws from r when called, so the
                        // call order fixes the values.
                        Pt2 Anchor(int k) => k == 0 ? new Pt2(x0 - s, y0 - s * (0.3 + r.NextDouble()))
                                    : k == 1 ? new Pt2(x1 + s, y0 + ht * (0.25 + r.NextDouble() * 0.5))
                                    : k == 2 ? new Pt2(x0 + wd * (0.25 + r.NextDouble() * 0.5), y1 + s * (0.3 + r.NextDouble()))
                                             : new Pt2(x0 - s * (0.3 + r.NextDouble()), y0 + ht * (0.25 + r.NextDouble() * 0.5));
                        for (int i = 0; i < count; i++)
                        {
                            List<Pt2> guide;
                            if (ribbon)
                            {
                                // 竖向飘带
                                var cx = x0 + (i + 0.5) * wd / count;
                                // Seven guide points spread evenly in y from y0 − s to y1 + s,
                                // with x scattered ±2.25·s about the ribbon's column centre.
                                guide = new List<Pt2>();
                                for (int k = 0; k <= 6; k++)
                                    guide.Add(new Pt2(cx + (r.NextDouble() - 0.5) * s * 4.5, y0 - s + (ht + 2 * s) * k / 6));
                            }
                            else
                            {
                                // A woven curve starts on a random side, passes three interior
                                // points, and ends on another side: adding 1..3 mod 4 never
                                // returns to the start side.
                                int a = r.Next(4);
                                guide = new List<Pt2> { Anchor(a) };
                                for (int q = 0; q < 3; q++)
                                    guide.Add(new Pt2(x0 + r.NextDouble() * wd, y0 + r.NextDouble() * ht));
                                guide.Add(Anchor((a + 1 + r.Next(3)) % 4));
                            }
                            // CatmullRom is called with 14. The width is sampled from F at the
                            // middle point: ribbons get 1 to 2.6 × W, woven curves 0.6 to 1.2 × W.
                            var curve = CatmullRom(guide, 14);
                            var mid = curve[curve.Count / 2];
                            o.Strokes.Add(new Stroke { Pts = curve, Round = true, W = W(F(mid.X, mid.Y)) * (ribbon ? 1 + r.NextDouble() * 1.6 : 0.6 + r.NextDouble() * 0.6) });
                        }
                        break;
                    }
                case ScreenMotif.PeacockFans: // 孔雀尾屏：扇形羽阵
                    {
                        // Fan rows are 0.62·s apart with a half shift and padded by two rows on
                        // each side.
                        const int Blades = 5; double h1 = s * 0.62;
                        int ra = (int)Math.Floor(y0 / h1) - 2, rb = (int)Math.Ceiling(y1 / h1) + 2;
                        for (int j = ra; j <= rb; j++)
                            for (int i = c0; i <= c1; i++)
                            {
                                double cx = i * s + ((j % 2 + 2) % 2) * s / 2, cy = j * h1;
                                double dd = dot(F(cx, cy));
                                // 一组五枚羽片
                                for (int k = 0; k < Blades; k++)
                                {
                                    // Blades sit at 0.22π, 0.36π, … 0.78π (39.6° to 140.4°),
                                    // centred 0.34·s out. Their size scales with dot.
                                    double a = Math.PI * (0.22 + 0.14 * k);
                                    o.Holes.Add(ToPath(Leaf(cx + Math.Cos(a) * s * 0.34, cy + Math.Sin(a) * s * 0.34, s * 0.46 * dd, s * 0.17 * dd, a)));
                                }
                                // A sixth, upright blade sits at cx + s/2 and 0.6·h1 up, which
                                // falls between two fans of the row.
                                o.Holes.Add(ToPath(Leaf(cx + s / 2, cy + h1 * 0.6, s * 0.4 * dd, s * 0.24 * dd, Math.PI / 2)));
                            }
                        break;
                    }
                case ScreenMotif.InterlockingCrosses: // 交错的十字形
                    for (int j = (int)Math.Floor(y0 / (s * 0.5)) - 1; j <= (int)Math.Ceiling(y1 / (s * 0.5)) + 1; j++)
                        for (int i = c0; i <= c1; i++)
                        {
                            // Rows are s/2 apart with a half shift. The 12-point plus outline has
                            // arms reaching a = s/2 with a half-width e = s/6.
                            double cx = i * s + ((j % 2 + 2) % 2) * s / 2, cy = j * s * 0.5, a = s * 0.5, e = s / 6;
                            S(new List<Pt2> {
                                new Pt2(cx-e,cy-a), new Pt2(cx+e,cy-a), new Pt2(cx+e,cy-e), new Pt2(cx+a,cy-e), new Pt2(cx+a,cy+e), new Pt2(cx+e,cy+e),
                                new Pt2(cx+e,cy+a), new Pt2(cx-e,cy+a), new Pt2(cx-e,cy+e), new Pt2(cx-a,cy+e), new Pt2(cx-a,cy-e), new Pt2(cx-e,cy-e)}, ring: true);
                        }
                    break;
                case ScreenMotif.RosettesCircles: // 玫瑰纹样 + 圆
                    {
                        // The rosette tiling comes first, and rings with spokes are laid over it.
                        Hankin(p, IslamicTiling.Dodecagon31212, x0, y0, x1, y1, s, W, F, o);
                        double v = Math.Sqrt(3) * s;
                        // The lattice origin is snapped down to a multiple of s in x and of √3·s
                        // in y, at least two steps below the region.
                        double ox0 = Math.Floor((x0 - 2 * s) / s) * s, oy0 = Math.Floor((y0 - 2 * v) / v) * v;
                        // Each row adds s/2 to x, so the lattice is sheared. i therefore starts at
                        // −rb2 to cover the left side, and points more than s outside the region
                        // are culled.
                        int rb2 = (int)Math.Ceiling((y1 - oy0) / (s * SQ3 / 2)) + 2, cb = (int)Math.Ceiling((x1 - ox0) / s) + 2;
                        for (int j = -1; j <= rb2; j++)
                            for (int i = -rb2; i <= cb; i++)
                            {
                                double cx = ox0 + i * s + j * s / 2, cy = oy0 + j * s * SQ3 / 2;
                                if (cx < x0 - s || cx > x1 + s || cy < y0 - s || cy > y1 + s) continue;
                                // Each ring has size 0.45·s and twelve spokes at 15° + 30°·k,
                                // running from 0.12·s out to the ring.
                                S(Ell(cx, cy, s * 0.45, s * 0.45, 48), ring: true, round: true);
                                for (int k = 0; k < 12; k++) { double a = Math.PI * 30 * k / 180 + Math.PI / 12; L(cx + s * 0.12 * Math.Cos(a), cy + s * 0.12 * Math.Sin(a), cx + s * 0.45 * Math.Cos(a), cy + s * 0.45 * Math.Sin(a)); }
                            }
                    }
                    break;
                case ScreenMotif.Asanoha: // 麻叶
                    {
                        // First the triangle grid lines, then lines from each triangle's centroid
                        // to its three corners.
                        double h2 = s * SQ3 / 2;
                        int ra = (int)Math.Floor(y0 / h2) - 1, rb = (int)Math.Ceiling(y1 / h2) + 1;
                        Lines(x0, y0, x1, y1, h2, new[] { 0.0, 60, 120 }, S);
                        // Vertex (i, j) of the same triangular lattice that the lines follow, with
                        // odd rows shifted by s/2.
                        Pt2 Vv(int i, int j) => new Pt2(i * s + ((j % 2 + 2) % 2) * s / 2, j * h2);
                        for (int j = ra; j <= rb; j++)
                            for (int i = c0 - (r1 - r0); i <= c1; i++)
                            {
                                // Each lattice quad p3, p2, p1, p0 splits into two triangles.
                                var p3 = Vv(i, j); var p2 = Vv(i + 1, j); var p0 = Vv(i, j + 1); var p1 = Vv(i + 1, j + 1);
                                if (p3.X < x0 - s || p3.X > x1 + s) continue;
                                foreach (var tri in new[] { new[] { p3, p2, p0 }, new[] { p2, p1, p0 } })
                                {
                                    var ce = new Pt2((tri[0].X + tri[1].X + tri[2].X) / 3, (tri[0].Y + tri[1].Y + tri[2].Y) / 3);
                                    foreach (var v0 in tri) L(ce.X, ce.Y, v0.X, v0.Y);
                                }
                            }
                    }
                    break;
                case ScreenMotif.OverlappingCircles:
                    for (int i = c0; i <= c1; i++) for (int j = r0; j <= r1; j++)
                            S(Ell(i * s, j * s, s * 0.707, s * 0.707, 40), ring: true, round: true);
                    break;
                case ScreenMotif.BranchesLeaves: // 长枝 + 枫叶
                    {
                        // Filled by Branch and used after all stems are grown.
                        var tips = new List<Pt2>();
                        // One stem per 3·s of width, with at least one. Each gets a ±0.2-slot
                        // jitter and a ±0.25 rad tilt, is 30% of the height long, and is 4 × W
                        // wide.
                        int stems = Math.Max(1, (int)Math.Round((x1 - x0) / (s * 3.0)));
                        for (int k = 0; k < stems; k++)
                        {
                            double sx = x0 + (k + 0.5 + (r.NextDouble() - 0.5) * 0.4) * (x1 - x0) / stems;
                            Branch(o, r, sx, y0 - s * 0.2, Math.PI / 2 + (r.NextDouble() - 0.5) * 0.5,
                                   (y1 - y0) * 0.3, W(F(sx, y0)) * 4.0, 0, 4, tips);
                        }
                        // Each tip gets a maple solid with an 85% chance, sized 0.35·s to 0.55·s
                        // at a random rotation.
                        foreach (var tip in tips)
                            if (r.NextDouble() < 0.85)
                                o.Solids.Add(ToPath(Maple(tip.X, tip.Y, s * (0.35 + r.NextDouble() * 0.2), r.NextDouble() * Math.PI * 2)));
                        break;
                    }
                case ScreenMotif.LinkedRings:
                    // Square grid with a step of 0.75·s.
                    for (int i = (int)Math.Floor(x0 / (s * 0.75)) - 1; i <= (int)Math.Ceiling(x1 / (s * 0.75)) + 1; i++) for (int j = (int)Math.Floor(y0 / (s * 0.75)) - 1; j <= (int)Math.Ceiling(y1 / (s * 0.75)) + 1; j++)
                        {
                            // Rings alternate horizontal and vertical by checkerboard. Since
                            // 0.62·s + 0.32·s exceeds the 0.75·s step, each ring crosses its four
                            // neighbours, and corners are rounded at 0.9 × 0.32·s.
                            bool h = ((i + j) % 2 + 2) % 2 == 0;
                            double cx = i * s * 0.75, cy = j * s * 0.75;
                            // 横竖交替的圆角环
                            double len = s * 0.62, rr = s * 0.32;
                            S(h ? RRect(cx - len, cy - rr, cx + len, cy + rr, rr * 0.9)
                                : RRect(cx - rr, cy - len, cx + rr, cy + len, rr * 0.9), ring: true, round: true);
                        }
                    break;
                case ScreenMotif.SunburstRays: // 日光：放射芒线
                    {
                        // The centre lies at mid-width, 8% of the height above y0. far is the
                        // region diagonal, which no corner distance from this centre exceeds.
                        var center = new Pt2((x0 + x1) / 2, y0 + (y1 - y0) * 0.08);
                        double far = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                        // The ray count is π·far/2/s, roughly one ray per 2·s along a half circle
                        // of radius far, clamped to 12..140. For example, far 10 and s 1 give 15.
                        int ray = (int)Clamp(Math.PI * far * 0.5 / s, 12, 140);
                        for (int i = 0; i < ray; i++)
                        {
                            // Rays sit at the centres of equal steps across the half turn from 0
                            // to π.
                            double an = Math.PI * (i + 0.5) / ray;
                            var pts = new List<Pt2>();
                            double dd = s * 0.6;
                            while (dd < far)
                            {
                                // Each ray is sampled every s/6 from 0.6·s until far, its
                                // direction wobbling ±0.06 rad with distance. The phase adds i so
                                // that neighbouring rays differ.
                                double aa = an + 0.06 * Math.Sin(dd / s * 2.2 + i);
                                pts.Add(new Pt2(center.X + dd * Math.Cos(aa), center.Y + dd * Math.Sin(aa)));
                                dd += s / 6;
                            }
                            // Every third ray is 1.6 × wider. A ray with fewer than two samples,
                            // when far is no more than about 0.77·s, is skipped.
                            if (pts.Count > 1) o.Strokes.Add(new Stroke { Pts = pts, Round = true, W = W(1) * (i % 3 == 0 ? 1.6 : 1.0) });
                        }
                        // The hub ring at 0.6·s marks where the rays begin.
                        S(Ell(center.X, center.Y, s * 0.6, s * 0.6, 32), ring: true, round: true);
                        break;
                    }
                case ScreenMotif.Quatrefoils: // 四叶草：四圆 ∪ 中心方块
                    for (int i = c0; i <= c1; i++) for (int j = r0; j <= r1; j++)
                        {
                            // Four circles of radius 0.2·s·dot, offset 0.19·s·dot, plus a square
                            // of half-side ro, are unioned with NonZero at precision 4 and then
                            // shrunk by w/2 with round joins.
                            double cx = i * s, cy = j * s, w = W(F(cx, cy)), d = dot(F(cx, cy));
                            double rm = s * 0.2 * d, ro = s * 0.19 * d;
                            var body = Clipper.BooleanOp(ClipType.Union, new PathsD { EllP(cx + ro, cy, rm, rm, 24), EllP(cx - ro, cy, rm, rm, 24), EllP(cx, cy + ro, rm, rm, 24), EllP(cx, cy - ro, rm, rm, 24), RectP(cx - ro, cy - ro, cx + ro, cy + ro) }, null, FillRule.NonZero, 4);
                            o.Holes.AddRange(Clipper.InflatePaths(body, -w / 2, JoinType.Round, EndType.Polygon, 2.0, 4, 0.002));
                        }
                    break;
                case ScreenMotif.MoroccanTrellis: // 杏仁形环
                    {
                        // Rows are 0.75·s apart, and each almond spans ±coarse, 1.5·s tall, so
                        // neighbouring rows overlap.
                        double coarse = s * 0.75;
                        int ra = (int)Math.Floor(y0 / coarse) - 2, rb = (int)Math.Ceiling(y1 / coarse) + 2;
                        for (int j = ra; j <= rb; j++)
                            for (int i = c0; i <= c1; i++)
                            {
                                double cx = i * s + ((j % 2 + 2) % 2) * (s / 2), cy = j * coarse;
                                double amp = s / 2; // 横向尺寸
                                var pts = new List<Pt2>();
                                const int N = 16;
                                // The right side runs from the top tip (f 0, cy + coarse) to the
                                // bottom tip (f 1, cy − coarse). sin(πf)^0.55 is fuller than a
                                // sine, and the 0.75 factor narrows the outer 15% at each end.
                                // Both tips have bulge 0, so they sit on cx.
                                for (int k = 0; k <= N; k++)
                                {
                                    double f = (double)k / N; double y = cy + coarse * (1 - 2 * f);
                                    double bulge = Math.Pow(Math.Sin(Math.PI * f), 0.55);
                                    pts.Add(new Pt2(cx + amp * bulge * (f < 0.15 || f > 0.85 ? 0.75 : 1), y));
                                }
                                // The left side returns without repeating the shared tips, giving
                                // 17 + 15 = 32 ring points.
                                for (int k = N - 1; k >= 1; k--)
                                {
                                    double f = (double)k / N; double y = cy + coarse * (1 - 2 * f);
                                    double bulge = Math.Pow(Math.Sin(Math.PI * f), 0.55);
                                    pts.Add(new Pt2(cx - amp * bulge * (f < 0.15 || f > 0.85 ? 0.75 : 1), y));
                                }
                                S(pts, ring: true, round: true);
                            }
                    }
                    break;
                case ScreenMotif.Flowers: // 六片花瓣环绕中心圆孔
                    {
                        // Flower centres lie on a triangular lattice.
                        double rowStep = s * SQ3 / 2;
                        int ra = (int)Math.Floor(y0 / rowStep) - 1, rb = (int)Math.Ceiling(y1 / rowStep) + 1;
                        for (int j = ra; j <= rb; j++)
                            for (int i = c0; i <= c1; i++)
                            {
                                double cx = i * s + ((j % 2 + 2) % 2) * s / 2, cy = j * rowStep;
                                double e = dot(F(cx, cy)), w = W(F(cx, cy));
                                // size = 0.5·s·dot. Flowers below 0.01 are skipped, and the centre
                                // hole has a radius of 0.18·size.
                                double size = s * 0.5 * e;
                                if (size < 0.01) continue;
                                o.Holes.Add(EllP(cx, cy, size * 0.18, size * 0.18, 16));
                                const int K = 6;
                                for (int k = 0; k < K; k++)
                                {
                                    // Six petals at 30° + 60°·k are centred 0.58·size out, sized
                                    // 0.84 by 0.5·size, and each is shrunk by w/2 with round
                                    // joins.
                                    double a = 2 * Math.PI / K * k + Math.PI / K;
                                    double amp = size * 0.58; // 花瓣中心距
                                    double camp = amp;
                                    var petal = Leaf(cx + camp * Math.Cos(a), cy + camp * Math.Sin(a), size * 0.84, size * 0.5, a);
                                    var pp = Clipper.InflatePaths(new PathsD { ToPath(petal) }, -w / 2, JoinType.Round, EndType.Polygon, 2.0, 4, 0.002);
                                    o.Holes.AddRange(pp);
                                }
                            }
                        break;
                    }
            }
        }
    }
}
