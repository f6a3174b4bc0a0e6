using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Lattice openings (Diamonds, Circles, Gradient, Triangles, Stars, Checker, Scales): each band cell is
    /// built as its own framed panel with a shaped hole instead of being masked out of the grid. Each row derives
    /// its own cell width, so isotropic shapes keep their size at every latitude.
    /// </summary>
    public static partial class DomeShell
    {
        /// <summary>
        /// One lattice panel in (u, t): u as a fraction of a turn, t as a fraction of TopT.
        /// </summary>
        public class LatticeCell
        {
            public int Col, Row;
            public List<double[]> Ring = new List<double[]>();     // outer polygon (u,t)
            /// <summary>
            /// When set, Hole has as many points as Ring, index for index, and AddPanels pairs
            /// Ring[k] with Hole[k].
            /// </summary>
            public List<double[]> Hole;                            // aperture polygon (null = solid panel)
            public double[] Centre;                                // cell centre (u,t)
            /// <summary>
            /// Both areas are in square metres. Area is the cell rectangle at the band centre.
            /// </summary>
            public double OpenArea, Area;
        }

        public static bool IsLattice(DomeOpening o)
        {
            return o == DomeOpening.Diamonds || o == DomeOpening.Circles || o == DomeOpening.Gradient ||
                   o == DomeOpening.Triangles || o == DomeOpening.Stars || o == DomeOpening.Checker ||
                   o == DomeOpening.Scales;
        }

        // Grid rows j0..j1 covered by the OpenFrom/OpenTo band; a dome closed at the apex keeps its top rows solid.
        public static void Band(DomeParameters p, int nv, out int j0, out int j1)
        {
            double f0 = Math.Max(0, Math.Min(1, p.OpenFrom)), f1 = Math.Max(f0 + 0.01, Math.Min(1, p.OpenTo));
            // An apex dome keeps the band below 0.94, so its top rows stay solid.
            if (DomeModel.TopT(p) >= 0.999) f1 = Math.Min(f1, 0.94);
            j0 = Math.Max(0, Math.Min(nv - 1, (int)Math.Round(f0 * nv)));
            // j1 is exclusive and at least j0 + 1. For example, 28 rows with a band of 0.2 to 0.8
            // cover rows 6 to 21.
            j1 = Math.Max(j0 + 1, Math.Min(nv, (int)Math.Round(f1 * nv)));
        }

        public static List<LatticeCell> Lattice(DomeParameters p, double t0, double t1)
        {
            var cells = new List<LatticeCell>();
            int ncol = Math.Max(1, p.OpenCount);
            int rows = Math.Max(1, p.OpenRows);
            double top = DomeModel.TopT(p);
            double L = 0; { P3 prev = DomeModel.Base(p, 0, 0); for (int i = 1; i <= 40; i++) { P3 q = DomeModel.Base(p, top * i / 40.0, 0); L += (q - prev).Len; prev = q; } }
            L = Math.Max(0.1, L);                                      // full meridian length
            double S = Math.Max(0.02, Math.Min(0.98, p.OpenSize));     // pattern fraction of the cell (OpenSize)
            double rowArc = L * (t1 - t0) / rows;                      // row height along the meridian
            var close = CloseField(p, out double cArc, out double cTop);
            for (int k = 0; k < rows; k++)
            {
                // alternate rows shift by half a cell (running bond), except the checkerboard
                double phase = p.Openings == DomeOpening.Checker ? 0.0 : (k % 2 == 1 ? 0.5 : 0.0);
                double tm0 = t0 + (t1 - t0) * k / rows, tm1 = t0 + (t1 - t0) * (k + 1) / rows;
                double tc = (tm0 + tm1) / 2;
                // Here u is a width in metres, not a fraction.
                double u = 2 * Math.PI * Math.Max(0.05, DomeModel.R(p, tc * top)) / ncol;   // cell arc at band centre
                double v = Math.Min(u, rowArc);                        // isotropic cell size (shorter side)
                // For example, a 2 metre shorter side gives a 0.14 metre frame.
                double r0 = Math.Max(0.05, Math.Min(0.3, v * 0.07));   // fixed frame width in metres
                for (int i = 0; i < ncol; i++)
                {
                    var cell = new LatticeCell { Col = i, Row = k };
                    // Odd rows shift half a cell toward lower u, so uA may be negative.
                    double uA = (i - phase) / ncol, uB = uA + 1.0 / ncol, um = (uA + uB) / 2;
                    cell.Centre = new[] { um, tc };
                    for (int s = 0; s < Side; s++) cell.Ring.Add(new[] { uA + (uB - uA) * s / Side, tm0 });          // outer 5/side
                    for (int s = 0; s < Side; s++) cell.Ring.Add(new[] { uB, tm0 + (tm1 - tm0) * s / Side });
                    for (int s = 0; s < Side; s++) cell.Ring.Add(new[] { uB - (uB - uA) * s / Side, tm1 });
                    for (int s = 0; s < Side; s++) cell.Ring.Add(new[] { uA, tm1 - (tm1 - tm0) * s / Side });
                    cell.Area = u * rowArc;
                    double Sg = S;
                    if (p.Openings == DomeOpening.Gradient) Sg = S * (0.15 + 0.85 * ((k + 0.5) / rows));   // grows toward the top rows
                    if (p.OpenDriver > 0) Sg *= Drive(p, Frac(um), tc, top, L);
                    if (close != null) Sg *= close.Factor(Frac(um) * cArc, tc * cTop);
                    // a cell driven too small or a checker gap stays a solid panel
                    if (Sg >= 0.05 && (p.Openings != DomeOpening.Checker || (i + k) % 2 == 0))
                    {
                        var hole = new List<double[]>();
                        bool ok = true;
                        foreach (var pt in cell.Ring)
                        {
                            double lu = (pt[0] - um) * ncol;               // -0.5..0.5 across the cell
                            double lv = (pt[1] - tc) / Math.Max(1e-9, tm1 - tm0);
                            double X = lu * u / v, Y = lv * rowArc / v;    // isotropic cell coordinates
                            double ring = Math.Sqrt(lu * u * (lu * u) + lv * rowArc * (lv * rowArc));
                            double s0 = Ray(p.Openings, Sg, lu, lv, X, Y, i, k);
                            // A ray that misses the shape leaves the whole cell as a solid panel.
                            if (s0 <= 0) { ok = false; break; }
                            // Keeps at least r0 metres of frame on this ray. A ring point 1 metre
                            // from the centre with r0 0.14 allows a scale of at most 0.86.
                            s0 = Math.Min(s0, 1 - r0 / Math.Max(1e-6, ring));   // fixed metre frame
                            if (s0 < 0.02) s0 = 0.02;
                            hole.Add(new[] { um + (pt[0] - um) * s0, tc + (pt[1] - tc) * s0 });
                        }
                        if (ok)
                        {
                            cell.Hole = hole;
                            // aperture area in square metres (shoelace in cell metres)
                            double area = 0;
                            for (int a = 0; a < hole.Count; a++)
                            {
                                var P = hole[a]; var Q = hole[(a + 1) % hole.Count];
                                area += (P[0] - um) * ncol * u * ((Q[1] - tc) / (tm1 - tm0) * rowArc)
                                      - (Q[0] - um) * ncol * u * ((P[1] - tc) / (tm1 - tm0) * rowArc);
                            }
                            cell.OpenArea = Math.Abs(area) / 2;
                        }
                    }
                    cells.Add(cell);
                }
            }
            return cells;
        }

        // Scale along the ray from the cell centre to the shape boundary for a point of the outer ring.
        private static double Ray(DomeOpening kind, double S, double lu, double lv, double X, double Y, int col, int row)
        {
            // r is half the pattern size in the cell's local units.
            double r = S / 2;
            switch (kind)
            {
                // The L1 norm gives a diamond and the max norm below gives a square, both of
                // half-size r.
                case DomeOpening.Diamonds: return r / Math.Max(1e-9, Math.Abs(lu) + Math.Abs(lv));
                case DomeOpening.Checker: return r / Math.Max(1e-9, Math.Max(Math.Abs(lu), Math.Abs(lv)));
                case DomeOpening.Stars:                            // eight-pointed star on the isotropic disc
                    {
                        double rho = Math.Sqrt(X * X + Y * Y), ang = Math.Atan2(Y, X);
                        double R = r * (0.7 + 0.42 * Math.Pow(Math.Abs(Math.Cos(4 * ang)), 2.5));
                        return R / Math.Max(1e-9, rho);
                    }
                // Nearest of the base line at -r and the two sides meeting at the apex, the same
                // triangle as the mask test.
                case DomeOpening.Triangles:
                    {
                        double sgn = (col + row) % 2 == 0 ? lv : -lv;   // apex up or down per cell
                        double best = double.MaxValue;
                        if (sgn < 0) best = Math.Min(best, r / (-sgn));
                        double scale = 2 * Math.Abs(lu) + sgn;
                        if (scale > 0) best = Math.Min(best, r / scale);
                        return best;
                    }
                case DomeOpening.Scales:                           // circle of radius r centred a quarter cell below the centre
                    {
                        // Positive root of qa s^2 + qb s + qc = 0, which places s (X, Y) at
                        // distance r from (0, -0.25).
                        double qa = X * X + Y * Y, qb = 2 * Y * 0.25, qc = 0.0625 - r * r;
                        double den = qb * qb - 4 * qa * qc;
                        // No intersection returns 0, which leaves the cell solid.
                        if (den < 0 || qa < 1e-12) return 0;
                        double s = (-qb + Math.Sqrt(den)) / (2 * qa);
                        if (Y < 0) s = Math.Min(s, 0.25 / (-Y));    // flat cut a quarter cell below the centre
                        return s;
                    }
                default: return r / Math.Max(1e-9, Math.Sqrt(X * X + Y * Y));   // Circles, Gradient
            }
        }

        /// <summary>
        /// Every call adds a new vertex, so neighbouring panels share none. t is clamped to 0..1
        /// before scaling by TopT.
        /// </summary>
        private static int Pt(ShellMesh sm, DomeParameters p, double top, double[] q, double off)
        {
            double t = top * Math.Max(0, Math.Min(1, q[1]));
            double u = 2 * Math.PI * q[0];
            P3 base0 = DomeModel.Base(p, t, u);
            P3 n = DomeModel.Normal(p, t, u);
            sm.V.Add(base0 + n * off);
            return sm.V.Count - 1;
        }

        // Each cell becomes a thick panel: rings interpolated from the outer polygon toward the hole (or the centre
        // for solid cells), joined by quad strips on both skins, with walls at the hole and at the outer rim.
        private static void AddPanels(DomeParameters p, ShellMesh sm, List<LatticeCell> cells, double outward, double thickness)
        {
            double top = DomeModel.TopT(p);
            foreach (var L in cells)
            {
                int N = L.Ring.Count;
                var tris = new List<int[]>();
                var faces = new List<int[]>();   // outer skin ring indices
                var backs = new List<int[]>();   // inner skin ring indices
                // four rings up to the hole, or three toward the centre for a solid cell
                for (int ri = 0; ri <= 3 && (L.Hole != null || ri != 3); ri++)
                {
                    // Rings sit at 0, 1/3, 2/3 and, for a hole, 1 of the way inward; a solid cell
                    // stops at 2/3 and fans to its centre.
                    double f = ri / 3.0;
                    var O = new int[N]; var I = new int[N];
                    for (int k = 0; k < N; k++)
                    {
                        var o = L.Ring[k];
                        var b = L.Hole != null ? L.Hole[k] : L.Centre;
                        var q = new[] { o[0] + (b[0] - o[0]) * f, o[1] + (b[1] - o[1]) * f };
                        O[k] = Pt(sm, p, top, q, outward);
                        I[k] = Pt(sm, p, top, q, outward - thickness);
                    }
                    faces.Add(O); backs.Add(I);
                }
                for (int r = 0; r + 1 < faces.Count; r++)
                    for (int k = 0; k < N; k++)
                    {
                        int kp = (k + 1) % N;
                        int o1 = faces[r][k], o2 = faces[r][kp], o3 = faces[r + 1][kp], o4 = faces[r + 1][k];
                        tris.Add(new[] { o1, o2, o3 }); tris.Add(new[] { o1, o3, o4 });   // outer side up
                        int i1 = backs[r][k], i2 = backs[r][kp], i3 = backs[r + 1][kp], i4 = backs[r + 1][k];
                        tris.Add(new[] { i1, i3, i2 }); tris.Add(new[] { i1, i4, i3 });   // inward side down
                    }
                int lastI = faces.Count - 1;
                if (L.Hole == null)
                {
                    int o = Pt(sm, p, top, L.Centre, outward), iC = Pt(sm, p, top, L.Centre, outward - thickness);
                    for (int k = 0; k < N; k++)
                    {
                        int kp = (k + 1) % N;
                        tris.Add(new[] { faces[lastI][k], faces[lastI][kp], o }); tris.Add(new[] { backs[lastI][k], iC, backs[lastI][kp] });
                    }
                }
                else
                    for (int k = 0; k < N; k++)
                    {
                        int kp = (k + 1) % N;
                        Wall(tris, faces[lastI][kp], faces[lastI][k], backs[lastI][kp], backs[lastI][k]);   // hole reveal
                    }
                for (int k = 0; k < N; k++)
                {
                    int kp = (k + 1) % N;
                    Wall(tris, faces[0][k], faces[0][kp], backs[0][k], backs[0][kp]);   // outer rim
                }
                sm.Parts.Add(tris);
                sm.Triangles += tris.Count;
                sm.Cells++;
                if (L.Hole != null) sm.Open++;   // only the pierced cells count as open
            }
        }

        // Glass panel filling each hole: a fan on both faces and a wall around the edge.
        private static void AddGlass(DomeParameters p, ShellMesh sm, List<LatticeCell> cells, double outward, double thickness)
        {
            double top = DomeModel.TopT(p);
            foreach (var L in cells)
            {
                if (L.Hole == null) continue;
                int N = L.Hole.Count;
                var tris = new List<int[]>();
                var O = new int[N]; var I = new int[N];
                // The fan centre is the mean of the hole points.
                double cu = 0, cv = 0;
                foreach (var pt in L.Hole) { cu += pt[0]; cv += pt[1]; }
                var cen = new[] { cu / N, cv / N };
                for (int k = 0; k < N; k++) { O[k] = Pt(sm, p, top, L.Hole[k], outward); I[k] = Pt(sm, p, top, L.Hole[k], outward - thickness); }
                int oc = Pt(sm, p, top, cen, outward), ic = Pt(sm, p, top, cen, outward - thickness);
                for (int k = 0; k < N; k++)
                {
                    int kp = (k + 1) % N;
                    tris.Add(new[] { oc, O[k], O[kp] }); tris.Add(new[] { ic, I[kp], I[k] });
                    Wall(tris, O[k], O[kp], I[k], I[kp]);
                }
                sm.Parts.Add(tris);
                sm.Triangles += tris.Count;
            }
        }
    }
}
