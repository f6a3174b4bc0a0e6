/*
 * Builds a brick-wave facade: bricks are laid on a grid of rows and columns separated by joints,
 * and each brick gets a 0..1 height from one of several wave formulas, optionally scaled by a
 * pattern value. Some high bricks that sit side by side in one row are then grouped into planter
 * boxes. Every other brick becomes one projecting piece. The three passes must run in this order,
 * because the planter pass needs the full list of cells and marks indices in a set that the final
 * pass reads to skip bricks already used. A rectangle helper gives the outlines for both kinds of
 * piece, and a separate method fills a dictionary with named parameter presets for many facade
 * types.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>Computes a FacadeLayout from a FacadeParameters configuration.</summary>
    public static partial class LayoutEngine
    {
        /// <summary>
        /// 외장 벽돌(브릭) 물결. 줄눈(GapX·GapY)으로 나뉜 격자를 따라 벽돌을 놓고,
        /// 벽돌마다 0..1 높이값을 구해 Projection 만큼 돌출시킨다.
        /// BrickWaveMode 로 물결 형태(가로 파동·세로 커튼·대각선·점근점 동심원·무작위 단계·패턴 값)를 고르고,
        /// PlanterRatio 가 0 보다 크면 많이 돌출한 벽돌 몇 개를 묶어 화분으로 만든다.
        /// Stagger 가 켜지면 홀수 줄을 반 칸 어긋나게 쌓는다.
        /// </summary>
        private static void BuildBrickWave(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            // Brick sizes are floored at 0.05 and 0.03 so the pitches stay positive and both grid
            // loops always advance; pitch is brick plus joint, e.g. CellWidth 0.3 with GapX 0.01
            // gives pitchU 0.31.
            double bw = Math.Max(0.05, p.CellWidth), bh = Math.Max(0.03, p.CellHeight);
            double gU = Math.Max(0.0, p.GapX), gV = Math.Max(0.0, p.GapY);
            double pitchU = bw + gU, pitchV = bh + gV;
            // Depth is at least 0.02 and projection is never negative, so every brick's W0 below
            // is zero or more.
            double depth = Math.Max(0.02, p.PanelDepth), proj = Math.Max(0.0, p.Projection);
            // The layout thickness is the plain brick depth, even though planter walls built later
            // use a larger depth.
            lay.Thickness = depth;

            // Since n bricks take n*pitchV - gV of height, the most that fit is floor((H + gV) /
            // pitchV); the 1e-9 keeps an exact fit from rounding down. For example, H 3, bh 0.2
            // and gV 0.01 give 3.01 / 0.21 = 14.33, so 14 rows. The result is at least one row
            // even when H is too small.
            int rows = Math.Max(1, (int)Math.Floor((H + gV) / pitchV + 1e-9));
            // Centres the stack vertically: the 14 rows above occupy 14*0.21 - 0.01 = 2.93,
            // leaving y0 = 0.035. y0 is negative when a single forced row is taller than H.
            double y0 = (H - (rows * pitchV - gV)) / 2.0;

            // A seeded generator gives the same layout for the same Seed. It is shared by all
            // cells in row-major order, so a draw for one brick depends on how many draws came
            // before it.
            var rng = new System.Random(p.Seed);
            // A floor of 0.1 keeps the ring spacing in mode 3 finite and the wave count positive.
            double waves = Math.Max(0.1, p.Waves);
            // PhaseStep is given in degrees and converted to radians for the per-row or per-column
            // phase offsets.
            double phase = p.PhaseStep * Math.PI / 180.0;

            // 1) 줄눈이 이루는 2D 격자를 따라 벽돌을 만든다
            var cells = new List<double[]>();          // {u0,u1,v0,v1,h,row,col}
            for (int r = 0; r < rows; r++)
            {
                // Each row's bottom edge is one vertical pitch above the previous one, starting
                // from the centred offset y0.
                double v0 = y0 + r * pitchV, v1 = v0 + bh;
                // With Stagger on, odd rows start half a pitch to the left, so their joints fall
                // in the middle of the bricks above and below.
                double shift = (p.Stagger && (r % 2) == 1) ? pitchU / 2.0 : 0.0;
                // c is advanced by the loop's iterator even when a sliver is skipped, so column
                // indices count every slot, including dropped ones.
                int c = 0;
                // Starting at -shift makes a staggered row begin with a brick cut at the left
                // edge. The 1e-6 tolerance stops a slot from starting right at L with no width.
                for (double s = -shift; s < L - 1e-6; s += pitchU, c++)
                {
                    // Bricks are clipped to the facade width [0, L] on both sides.
                    double u0 = Math.Max(0.0, s), u1 = Math.Min(L, s + bw);
                    // Drops clipped pieces narrower than 20% of a brick. For example, with bw 0.3
                    // and a shift of 0.155, the first slot spans 0..0.145, which is wider than
                    // 0.06 and so is kept.
                    if (u1 - u0 < bw * 0.2) continue;

                    // 벽돌 중심의 정규화 위치 (0..1)
                    double fu = (u0 + u1) * 0.5 / L, fv = (v0 + v1) * 0.5 / H;
                    double h;
                    // Any mode value not listed, including 0, falls through to the horizontal wave
                    // in the default branch.
                    switch (p.BrickWaveMode)
                    {
                        case 1:   // 세로 방향 물결, 열마다 위상이 밀리는 커튼
                            // 0.5 + 0.5*sin maps the wave into 0..1. The phase steps with the
                            // column index, so each column of bricks is a shifted copy of its
                            // neighbour.
                            h = 0.5 + 0.5 * Math.Sin(2 * Math.PI * waves * fv + phase * c);
                            break;
                        case 2:   // 대각선 물결
                            // fu + fv*H/L equals (u + v)/L, with u and v being the centre position
                            // in metres, so the stripes run at 45 degrees in real space whatever
                            // the facade's aspect ratio. The row phase is damped by 0.2.
                            h = 0.5 + 0.5 * Math.Sin(2 * Math.PI * waves * (fu + fv * H / Math.Max(1e-6, L)) + phase * r * 0.2);
                            break;
                        case 3:   // 점근점을 중심으로 퍼지는 동심원 물결
                        {
                            // The attractor is given as fractions of width and height, and the
                            // distance is measured in metres so that the rings stay round on a
                            // wide facade.
                            double dx = (fu - p.AttractorX) * L, dy = (fv - p.AttractorY) * H;
                            double d = Math.Sqrt(dx * dx + dy * dy);
                            // Ring spacing is max(L, H) / (2*waves), with a floor of 0.3. For
                            // example, L 10, H 3 and waves 2 give 2.5 m. A brick at the attractor
                            // has d 0 and gets the full height 1.
                            h = 0.5 + 0.5 * Math.Cos(2 * Math.PI * d / Math.Max(0.3, Math.Max(L, H) / (waves * 2.0)));
                            break;
                        }
                        case 4:   // 무작위 단계
                            // Rounding a value in [0, 3) lands on 0 or 3 from half-width
                            // intervals, so heights 0 and 1 come up half as often as 1/3 and 2/3.
                            h = Math.Round(rng.NextDouble() * 3.0) / 3.0;   // 0,1/3,2/3,1 중 하나
                            break;
                        case 5:   // 선택한 패턴 값을 그대로 사용
                            // In mode 5 the pattern field alone sets the height, and the pattern
                            // value is not applied a second time below.
                            h = PatternValue(p, fu, fv, rng);
                            break;
                        default:  // 가로 방향 파동, 줄마다 위상이 밀린다
                            h = 0.5 + 0.5 * Math.Sin(2 * Math.PI * waves * fu + phase * r);
                            break;
                    }
                    // 모드 5 가 아니고 Uniform 이외의 패턴이 선택된 경우 패턴 값을 곱해
                    // 구역마다 물결의 세기가 달라지게 한다.
                    if (p.BrickWaveMode != 5 && p.Pattern != PatternType.Uniform)
                    {
                        // Multiplying lets the chosen pattern damp the wave region by region.
                        h *= PatternValue(p, fu, fv, rng);
                    }
                    // Clamp keeps the height within 0..1 whatever value the pattern returns, so
                    // projections stay between zero and proj.
                    h = Clamp(h, 0.0, 1.0);
                    // Row and column are stored as doubles beside the geometry and are cast back
                    // to int when hashing planter starts.
                    cells.Add(new double[] { u0, u1, v0, v1, h, r, c });
                }
            }

            // 2) 화분 후보 선정 – 많이 돌출한 벽돌 중에서 같은 줄의 이웃 벽돌과 묶어 고른다
            var pot = new System.Collections.Generic.HashSet<int>();
            int potCount = 0;
            // The planter pass only runs when PlanterRatio is positive; otherwise every brick goes
            // to the plain pass.
            if (p.PlanterRatio > 0.0)
            {
                // The number of bricks per planter is PlanterLength rounded, with a minimum of 2;
                // for example, 3.4 gives 3.
                int rimR = Math.Max(2, (int)Math.Round(p.PlanterLength));   // 한 화분에 묶이는 벽돌 수
                // Cells are scanned in row-major order, so earlier bricks claim their groups
                // first.
                for (int i = 0; i < cells.Count; i++)
                {
                    var c = cells[i];
                    // Only bricks not yet in a planter and with a height of at least 0.75 can
                    // start a planter.
                    if (pot.Contains(i) || c[4] < 0.75) continue;
                    // The hash of row, column and Seed + 91 decides the start for each brick
                    // position, with no draw from rng. A larger PlanterRatio raises the threshold
                    // and lets more bricks qualify.
                    if (Hash((int)c[5], (int)c[6], p.Seed + 91) > p.PlanterRatio * 0.35) continue;

                    int last = i;
                    // Neighbours in the list are the next bricks to the right, so the group grows
                    // while they stay in the same row, up to rimR bricks in total (i to i + rimR -
                    // 1).
                    for (int q = i + 1; q < cells.Count && q < i + rimR && cells[q][5] == c[5]; q++) last = q;
                    // A planter needs at least two bricks, so the last brick of a row can never
                    // start one.
                    if (last == i) continue;

                    bool overlap = false;
                    for (int q = i; q <= last; q++) if (pot.Contains(q)) { overlap = true; break; }
                    if (overlap) continue;

                    // The planter spans from the left edge of the first brick to the right edge of
                    // the last, covering the joints between them.
                    double u0 = c[0], u1 = cells[last][1];
                    // The top edge rises 0.9 of a vertical pitch above the brick, reaching into
                    // the row above.
                    double v0 = c[2], v1 = c[3] + pitchV * 0.9;
                    // Walls are deeper and project more than the bricks. For example, depth 0.1
                    // and proj 0.3 give potDepth 0.28 and potW 0.255, and with bh 0.2 the wall is
                    // min(0.04, 0.08) = 0.04.
                    double potDepth = depth + proj * 0.6;
                    double potW = proj * 0.85;
                    double wall = Math.Min(0.04, bh * 0.4);
                    // 아래·왼쪽·오른쪽 세 벽과 앞으로 나온 판으로 화분을 만든다.
                    lay.Pieces.Add(new Piece { Outer = Rect(u0, u1, v0, v0 + wall), Depth = potDepth, W0 = potW, F = 1.0 });
                    // The left and right walls run the full planter height, from v0 to v1.
                    lay.Pieces.Add(new Piece { Outer = Rect(u0, u0 + wall, v0, v1), Depth = potDepth, W0 = potW, F = 1.0 });
                    lay.Pieces.Add(new Piece { Outer = Rect(u1 - wall, u1, v0, v1), Depth = potDepth, W0 = potW, F = 1.0 });
                    // The front plate covers the whole planter outline, is one wall thick, and is
                    // offset by potW + potDepth - wall, which comes to 0.495 with the numbers
                    // above.
                    lay.Pieces.Add(new Piece { Outer = Rect(u0, u1, v0, v1), Depth = wall, W0 = potW + potDepth - wall, F = 1.0 });
                    // Claiming every index in the group is what makes the final pass skip these
                    // bricks.
                    for (int q = i; q <= last; q++) pot.Add(q);
                    potCount++;
                }
            }

            // 3) 나머지 벽돌을 판으로 채운다 – 돌출량은 높이값에 비례한다
            for (int i = 0; i < cells.Count; i++)
            {
                if (pot.Contains(i)) continue;   // 화분이 된 벽돌은 건너뜀
                var c = cells[i];
                // Projection scales with height: a brick with h 0 sits flush and one with h 1
                // projects the full proj. For example, proj 0.3 and h 0.5 give W0 0.15. F carries
                // the raw height as well.
                lay.Pieces.Add(new Piece
                {
                    Outer = Rect(c[0], c[1], c[2], c[3]),
                    Depth = depth, W0 = proj * c[4], F = c[4],
                });
            }
        }

        /// <summary>u·v 범위로 주어진 사각형의 윤곽을 만든다.</summary>
        private static System.Collections.Generic.List<Pt2> Rect(double u0, double u1, double v0, double v1)
        {
            // Corners go (u0,v0), (u1,v0), (u1,v1), (u0,v1), which is counter-clockwise when u0 <
            // u1 and v0 < v1 with u to the right and v up.
            return new System.Collections.Generic.List<Pt2>
            {
                new Pt2(u0, v0), new Pt2(u1, v0), new Pt2(u1, v1), new Pt2(u0, v1)
            };
        }

        /// <summary>여러 외관 형태의 사전 설정들.</summary>
        private static void AddBrickAndMorePresets(System.Collections.Generic.Dictionary<string, FacadeParameters> d)
        {
            // ---------- 패널 파사드 ----------
            // 엇갈려 쌓은 사각 패널.
            d["Panels · Staggered rectangles"] = new FacadeParameters {
                Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                Pattern = PatternType.Uniform, Stagger = true,
                CellWidth = 1.2, CellHeight = 0.4, GapX = 0.03, GapY = 0.03,
                MaxSize = 1.0, MinSize = 1.0,
                Material = "Pelvatra - Champagne Aluminium" };
            // 세로 방향으로 크기가 변하는 원형 패널.
            d["Panels · Gradient circles"] = new FacadeParameters {
                Type = FacadeType.Panels, Shape = ShapeType.CircleEllipse,
                Pattern = PatternType.GradientVertical, CellWidth = 0.5, CellHeight = 0.5,
                GapX = 0.02, GapY = 0.02, MinSize = 0.2, MaxSize = 1.0 };
            // 방사형으로 회전하는 정사각 패널.
            d["Panels · Rotating squares"] = new FacadeParameters {
                Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                Pattern = PatternType.Radial, CellWidth = 0.6, CellHeight = 0.6,
                GapX = 0.04, GapY = 0.04, MinSize = 0.6, MaxSize = 0.95,
                MinRotation = 0, MaxRotation = 45 };
            // 점근점 주변으로 방향이 바뀌는 잎 모양 캐노피.
            d["Panels · Leaf canopy (attractor)"] = new FacadeParameters {
                Type = FacadeType.Panels, Shape = ShapeType.Leaf,
                Pattern = PatternType.Attractor, CellWidth = 0.5, CellHeight = 0.7,
                GapX = 0.02, GapY = 0.02, Stagger = true,
                MinSize = 0.3, MaxSize = 1.0, MinRotation = -30, MaxRotation = 30,
                AttractorRadius = 0.7, Material = "Pelvatra - Copper Patina" };

            // ---------- 타공 스크린 ----------
            // 부드러운 곡선의 스쿼클 구멍에 가로 방향 기울기.
            d["Screen · Squircle perforation gradient"] = new FacadeParameters {
                Type = FacadeType.PerforatedScreen, Shape = ShapeType.Squircle,
                Pattern = PatternType.GradientHorizontal, CellWidth = 0.45, CellHeight = 0.45,
                MinSize = 0.2, MaxSize = 0.85, PanelDepth = 0.04,
                Material = "Pelvatra - White Composite" };
            // 균일한 사엽형 타공의 조밀한 격자.
            d["Screen · Quatrefoil lattice"] = new FacadeParameters {
                Type = FacadeType.PerforatedScreen, Shape = ShapeType.Quatrefoil,
                Pattern = PatternType.Uniform, CellWidth = 0.5, CellHeight = 0.5,
                MaxSize = 0.85, PanelDepth = 0.05, Material = "Pelvatra - Corten Steel" };
            // 중심에서 벌어지는 육각 구멍.
            d["Screen · Hexagon fade"] = new FacadeParameters {
                Type = FacadeType.PerforatedScreen, Shape = ShapeType.Hexagon,
                Pattern = PatternType.FadeCenter, CellWidth = 0.4, CellHeight = 0.46,
                MinSize = 0.15, MaxSize = 0.9, PanelDepth = 0.04 };

            // ---------- 핀·루버 ----------
            // 가로 방향으로 깊이가 변하는 목재 핀.
            d["Fins · Gradient depth timber"] = new FacadeParameters {
                Type = FacadeType.VerticalFins, Pattern = PatternType.GradientHorizontal,
                FinSpacing = 0.3, FinThickness = 0.06,
                FinMinDepth = 0.1, FinMaxDepth = 0.45,
                FinMinAngle = 0, FinMaxAngle = 0, Material = "Pelvatra - Warm Timber" };
            // 무작위 블레이드 각도에 고정 깊이의 핀.
            d["Fins · Random angle blades"] = new FacadeParameters {
                Type = FacadeType.VerticalFins, Pattern = PatternType.Random,
                FinSpacing = 0.35, FinThickness = 0.03,
                FinMinDepth = 0.3, FinMaxDepth = 0.3, FinMinAngle = -40, FinMaxAngle = 40,
                Seed = 5 };
            // 각도가 물결처럼 변하는 가로 루버.
            d["Louvers · Wave shading"] = new FacadeParameters {
                Type = FacadeType.HorizontalLouvers, Pattern = PatternType.Wave,
                FinSpacing = 0.25, FinThickness = 0.03, FinMinDepth = 0.2, FinMaxDepth = 0.4,
                FinMinAngle = 0, FinMaxAngle = 45, Frequency = 1.2,
                Material = "Pelvatra - Champagne Aluminium" };

            // ---------- 보로노이·유기형 ----------
            // 각 격자 칸에서 무작위로 움직이는 씨앗에서 생긴 유기적 셀.
            d["Voronoi · Fine organic cells"] = new FacadeParameters {
                Type = FacadeType.VoronoiCells, Pattern = PatternType.Noise,
                CellWidth = 0.6, CellHeight = 0.6, GapX = 0.03,
                Jitter = 0.9, MinSize = 0.6, MaxSize = 0.97,
                Material = "Pelvatra - White Composite" };
            // 점근점 주변으로 크기가 변하는 하프톤 삼각형.
            d["Organic · Halftone triangles (attractor)"] = new FacadeParameters {
                Type = FacadeType.OrganicTriangles, Pattern = PatternType.Attractor,
                CellWidth = 0.7, CellHeight = 0.7, Jitter = 0.8,
                MinSize = 0.12, MaxSize = 0.92,
                AttractorX = 0.6, AttractorY = 0.5, AttractorRadius = 0.7,
                PanelDepth = 0.06, Material = "Pelvatra - White Composite" };
            // 점근점 가까이에서 조밀해지는 하프톤 삼각형.
            d["Organic · Halftone triangles, dense at the point"] = new FacadeParameters {
                Type = FacadeType.OrganicTriangles, Pattern = PatternType.Attractor,
                DensityByField = true, CellWidth = 0.9, CellHeight = 0.9, Jitter = 0.8,
                MinSize = 0.15, MaxSize = 0.9,
                AttractorX = 0.6, AttractorY = 0.5, AttractorRadius = 0.75,
                PanelDepth = 0.06, Material = "Pelvatra - White Composite" };
            // 들로네 삼각분할의 스트럿 스크린.
            d["Organic · Delaunay strut screen"] = new FacadeParameters {
                Type = FacadeType.OrganicTriangles, Pattern = PatternType.Noise,
                CellWidth = 0.8, CellHeight = 0.8, Jitter = 0.85, FrameWidth = 0.05,
                MinSize = 0.4, MaxSize = 0.9, Frequency = 1.2,
                PanelDepth = 0.08, Material = "Pelvatra - Brass" };
            // 점근점 가까이에서 조밀해지는 보로노이 스트럿.
            d["Organic · Voronoi struts, dense at the point"] = new FacadeParameters {
                Type = FacadeType.VoronoiScreen, Pattern = PatternType.Attractor,
                DensityByField = true, CellWidth = 0.9, CellHeight = 0.9, Jitter = 0.9,
                FrameWidth = 0.06, MinSize = 0.4, MaxSize = 0.9,
                AttractorX = 0.55, AttractorY = 0.5, AttractorRadius = 0.8,
                PanelDepth = 0.08, Material = "Pelvatra - Brass" };

            // ---------- 유기형 셀 ----------
            // 뼈대형 외피, 개구부가 점근점 쪽으로 모인다.
            d["Organic cells · Bone skin, openings gathering at a point"] = new FacadeParameters {
                Type = FacadeType.OrganicCells, GapX = 0, CellStyle = 0,
                Pattern = PatternType.Attractor, DensityByField = true,
                CellWidth = 0.9, CellHeight = 0.9, Jitter = 0.9, FrameWidth = 0.05,
                MinSize = 0.45, MaxSize = 0.95, Roundness = 1.0,
                AttractorX = 0.55, AttractorY = 0.55, AttractorRadius = 0.7,
                PanelDepth = 0.12, Material = "Pelvatra - White Composite" };
            // 크고 부드러운 개구부의 뼈대형 파사드.
            d["Organic cells · Bone facade, large soft openings"] = new FacadeParameters {
                Type = FacadeType.OrganicCells, GapX = 0, CellStyle = 0,
                Pattern = PatternType.Noise,
                CellWidth = 2.4, CellHeight = 2.8, Jitter = 0.95, FrameWidth = 0.3,
                MinSize = 0.6, MaxSize = 0.95, Roundness = 1.0, Frequency = 0.8,
                PanelDepth = 0.3, Material = "Pelvatra - White Composite" };
            // 가는 뼈대형 격자.
            d["Organic cells · Bone lattice, fine"] = new FacadeParameters {
                Type = FacadeType.OrganicCells, GapX = 0, CellStyle = 0,
                Pattern = PatternType.Noise,
                CellWidth = 0.45, CellHeight = 0.45, Jitter = 0.9, FrameWidth = 0.035,
                MinSize = 0.5, MaxSize = 0.98, Roundness = 1.0, Frequency = 1.5,
                PanelDepth = 0.08, Material = "Pelvatra - Champagne Aluminium" };
            // 대각선 방향으로 개구부가 커지는 벌집.
            d["Organic cells · Honeycomb, openings growing across"] = new FacadeParameters {
                Type = FacadeType.OrganicCells, GapX = 0, CellStyle = 1,
                Pattern = PatternType.Diagonal,
                CellWidth = 0.7, CellHeight = 0.7, FrameWidth = 0.08,
                MinSize = 0.3, MaxSize = 0.95, Roundness = 0.8,
                PanelDepth = 0.15, Material = "Pelvatra - White Composite" };
            // 점근점에서 열리는 벌집.
            d["Organic cells · Honeycomb, open at the point"] = new FacadeParameters {
                Type = FacadeType.OrganicCells, GapX = 0, CellStyle = 1,
                Pattern = PatternType.Attractor,
                CellWidth = 0.6, CellHeight = 0.6, FrameWidth = 0.06,
                MinSize = 0.25, MaxSize = 0.95, Roundness = 0.9,
                AttractorX = 0.75, AttractorY = 0.6, AttractorRadius = 0.8,
                PanelDepth = 0.12, Material = "Pelvatra - White Composite" };
            // 방향이 바뀌는 타원의 하프톤 흐름.
            d["Organic cells · Halftone flow (turning ovals)"] = new FacadeParameters {
                Type = FacadeType.OrganicCells, GapX = 0, CellStyle = 2,
                Pattern = PatternType.Noise,
                CellWidth = 0.22, CellHeight = 0.2, Jitter = 0.1,
                MinSize = 0.02, MaxSize = 1.0, Roundness = 0.8, Frequency = 1.3,
                PanelDepth = 0.05, Material = "Pelvatra - Brass" };
            // 소용돌이 모양의 하프톤 흐름.
            d["Organic cells · Halftone flow, swirl"] = new FacadeParameters {
                Type = FacadeType.OrganicCells, GapX = 0, CellStyle = 2,
                Pattern = PatternType.Spiral,
                CellWidth = 0.2, CellHeight = 0.18,
                MinSize = 0.05, MaxSize = 1.0, Roundness = 0.7, Frequency = 1.0,
                PanelDepth = 0.05, Material = "Pelvatra - Brass" };
            // 돌출된 흰 자갈.
            d["Organic cells · White pebbles (raised stones)"] = new FacadeParameters {
                Type = FacadeType.OrganicCells, CellStyle = 3,
                Pattern = PatternType.Noise,
                CellWidth = 0.7, CellHeight = 0.8, Jitter = 0.85, GapX = 0.02,
                MinSize = 0.85, MaxSize = 1.0, Roundness = 0.45, Frequency = 1.4,
                PanelDepth = 0.06, Material = "Pelvatra - White Composite" };
            // 쿠션형 타일.
            d["Organic cells · Pillow tiles"] = new FacadeParameters {
                Type = FacadeType.OrganicCells, CellStyle = 3,
                Pattern = PatternType.Random,
                CellWidth = 0.6, CellHeight = 0.6, Jitter = 0.1, GapX = 0.015,
                MinSize = 0.9, MaxSize = 1.0, Roundness = 0.3,
                PanelDepth = 0.05, Material = "Pelvatra - White Composite" };
            // 등고선 모양의 잔물결.
            d["Organic cells · Contour ripples"] = new FacadeParameters {
                Type = FacadeType.OrganicCells, GapX = 0, CellStyle = 4,
                Pattern = PatternType.Noise,
                CellWidth = 2.6, CellHeight = 2.2, Jitter = 0.9, FrameWidth = 0.07,
                MinSize = 0.4, MaxSize = 1.0, Roundness = 1.0, Frequency = 0.9,
                PanelDepth = 0.03, Material = "Pelvatra - Champagne Aluminium" };

            // 점근점 주변의 뼈대형 보로노이 스크린.
            d["Voronoi · Bone screen"] = new FacadeParameters {
                Type = FacadeType.VoronoiScreen, Pattern = PatternType.Attractor,
                CellWidth = 0.8, CellHeight = 0.8, Jitter = 0.85,
                FrameWidth = 0.08, MinSize = 0.5, MaxSize = 0.9,
                AttractorRadius = 0.8, Material = "Pelvatra - White Composite" };

            // ---------- 다이아그리드 ----------
            // 굵은 강재 다이아그리드.
            d["Diagrid · Bold steel"] = new FacadeParameters {
                Type = FacadeType.Diagrid, Pattern = PatternType.Uniform,
                CellWidth = 2.4, CellHeight = 2.4, DiagridAngle = 60, BarWidth = 0.2,
                PanelDepth = 0.25, Material = "Pelvatra - Dark Steel" };
            // 가는 격자의 다이아그리드.
            d["Diagrid · Fine mesh"] = new FacadeParameters {
                Type = FacadeType.Diagrid, Pattern = PatternType.Uniform,
                CellWidth = 1.0, CellHeight = 1.0, DiagridAngle = 55, BarWidth = 0.06,
                PanelDepth = 0.08, Material = "Pelvatra - Champagne Aluminium" };
        }
    }
}
