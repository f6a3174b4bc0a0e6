/*
 * Builds a sampled grid of points and normals over a unit parameter square and unfolds it into a
 * flat layout, so layout coordinates can be turned into model points and back. Build probes the
 * sampler coarsely to size the grid, samples it, fills holes with Repair, and then Tables builds
 * cumulative row lengths and row heights. Tables must run again whenever P changes, as FlipSide
 * does. RowOf and Grid invert those tables, FromParam runs them forward, and At, Bilinear and Map
 * turn a layout point into a model point, optionally pushed along the normal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace RevitParametricFacade.Core
{
    /// Parameter map (u,v) -> 3D point with normals, sampled on a regular grid
    /// with per-sample normals.
    public class SurfaceMap
    {
        private const double Ft = 3.280839895013123;

        public static SurfaceMap Build(Func<double, double, P3[]> sample,
                                       Func<double, double, bool> inside)
        {
            // measuredU and measuredV end as the longest polyline found along the u and v
            // directions of a coarse 13 by 13 probe; they only size the final grid.
            double measuredU = 0, measuredV = 0;
            int K = 12;
            P3[,] probe = new P3[K + 1, K + 1];
            for (int i = 0; i <= K; i++)
                for (int j = 0; j <= K; j++)
                {
                    P3[] s = sample(i / (double)K, j / (double)K);
                    // The sampler returns the position in element 0 and the normal in element 1; a
                    // null result is probed as the origin.
                    probe[i, j] = s == null ? new P3(0, 0, 0) : s[0];
                }
            for (int i = 0; i <= K; i++)
            {
                double tot = 0;
                // For a fixed v index i this walks the first index, so the sum is the length of
                // one u line.
                for (int j = 1; j <= K; j++) tot += Dist(probe[j, i], probe[j - 1, i]);
                measuredU = Math.Max(measuredU, tot);
            }
            for (int j = 0; j <= K; j++)
            {
                double tot = 0;
                for (int i = 1; i <= K; i++) tot += Dist(probe[j, i], probe[j, i - 1]);
                measuredV = Math.Max(measuredV, tot);
            }
            measuredU /= Ft; measuredV /= Ft;

            SurfaceMap m = new SurfaceMap();
            // One column per 0.35 layout units of the longest u line, clamped to 12..220: a
            // measured 10 gives ceil(28.57) = 29, while 100 gives 286 and is clamped to 220. The
            // minimum of 12 also keeps NU-1 and NV-1 valid cell indices for the lookups below.
            m.NU = Math.Max(12, Math.Min(220, (int)Math.Ceiling(measuredU / 0.35)));
            m.NV = Math.Max(12, Math.Min(220, (int)Math.Ceiling(measuredV / 0.35)));
            m.P = new P3[m.NU + 1, m.NV + 1];
            m.N = new P3[m.NU + 1, m.NV + 1];
            for (int i = 0; i <= m.NU; i++)
                for (int j = 0; j <= m.NV; j++)
                {
                    P3[] s = sample(i / (double)m.NU, j / (double)m.NV);
                    // A NaN X marks a failed sample for Repair; its normal is left unset.
                    if (s == null) { m.P[i, j] = new P3(double.NaN, 0, 0); continue; }
                    m.P[i, j] = s[0]; m.N[i, j] = s[1];
                }
            // Repair must come before Tables, because the tables add up distances between grid
            // points and one NaN would spoil the rest of its row.
            m.Repair();
            m.Tables();
            return m;
        }

        /// Fills missing samples and bad normals from the average of valid
        /// 4-neighbours; anything still unresolved gets a default.
        private void Repair()
        {
            // Updates are made in place, so a point fixed earlier in a sweep already counts as a
            // valid neighbour for later ones, and four sweeps let fills spread into wider holes.
            for (int pass = 0; pass < 4; pass++)
            {
                for (int i = 0; i <= NU; i++) for (int j = 0; j <= NV; j++)
                {
                    bool missing = double.IsNaN(P[i, j].X);
                    // A normal shorter than 0.5 is unusable; a missing point gets both position
                    // and normal replaced.
                    bool bad = !missing && (double.IsNaN(N[i, j].X) || Len(N[i, j]) < 0.5);
                    if (!missing && !bad) continue;
                    double sx = 0, sy = 0, sz = 0, nx = 0, ny = 0, nz = 0; int c = 0;
                    int[][] nb = { new[]{1,0}, new[]{-1,0}, new[]{0,1}, new[]{0,-1} };
                    foreach (var o in nb)
                    {
                        int a = i + o[0], b = j + o[1];
                        if (a < 0 || b < 0 || a > NU || b > NV) continue;
                        if (double.IsNaN(P[a, b].X) || double.IsNaN(N[a, b].X)
                            || Len(N[a, b]) < 0.5) continue;
                        sx += P[a, b].X; sy += P[a, b].Y; sz += P[a, b].Z;
                        nx += N[a, b].X; ny += N[a, b].Y; nz += N[a, b].Z; c++;
                    }
                    // With no valid neighbour the point waits for a later sweep or the defaults
                    // below.
                    if (c == 0) continue;
                    // Only a missing point gets a new position; a point with just a bad normal
                    // keeps its sampled position.
                    if (missing) P[i, j] = new P3(sx / c, sy / c, sz / c);
                    double ln = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    // If the neighbour normals cancel out, the old normal stays for now.
                    if (ln > 1e-9) N[i, j] = new P3(nx / ln, ny / ln, nz / ln);
                }
            }
            for (int i = 0; i <= NU; i++) for (int j = 0; j <= NV; j++)
            {
                if (double.IsNaN(P[i, j].X)) P[i, j] = new P3(0, 0, 0);
                if (double.IsNaN(N[i, j].X) || Len(N[i, j]) < 0.5) N[i, j] = new P3(0, 0, 1);
            }
        }

        private void Tables()
        {
            // rowS[j][i] is the arc length along row j from column 0 to column i, rowLen[j] its
            // total, and colY[j] the height of row j, built by adding the mean distance between
            // matching points of rows j-1 and j. Example: if every point of row 1 lies 2*Ft from
            // its partner in row 0, colY[1] = 2.
            rowS = new double[NV + 1][];
            rowLen = new double[NV + 1];
            colY = new double[NV + 1];
            for (int j = 0; j <= NV; j++)
            {
                rowS[j] = new double[NU + 1];
                for (int i = 1; i <= NU; i++)
                    rowS[j][i] = rowS[j][i - 1] + Dist(P[i, j], P[i - 1, j]) / Ft;
                rowLen[j] = rowS[j][NU];
            }
            for (int j = 1; j <= NV; j++)
            {
                double dr = 0;
                for (int i = 0; i <= NU; i++) dr += Dist(P[i, j], P[i, j - 1]) / Ft;
                colY[j] = colY[j - 1] + dr / (NU + 1);
            }
            // L is the widest row and H the total height, both floored at 0.1 so the layout never
            // has zero extent.
            L = 0; foreach (double rl in rowLen) L = Math.Max(L, rl);
            H = colY[NV];
            L = Math.Max(0.1, L);
            H = Math.Max(0.1, H);
        }

        /// Mirrors the grid (i,j) -> (NU-i, j), negates the normals, rebuilds the
        /// tables and mirrors Region in x (reverse order keeps the ring orientation).
        public void FlipSide()
        {
            P3[,] p2 = new P3[NU + 1, NV + 1], n2 = new P3[NU + 1, NV + 1];
            for (int i = 0; i <= NU; i++) for (int j = 0; j <= NV; j++)
            {
                p2[NU - i, j] = P[i, j];
                P3 nn = N[i, j];
                n2[NU - i, j] = new P3(-nn.X, -nn.Y, -nn.Z);
            }
            // Tables runs before Region is mirrored because the mirror uses L from the rebuilt
            // tables.
            P = p2; N = n2; Tables();
            var rev = new List<List<Pt2>>();
            foreach (List<Pt2> ring in Region)
            {
                var r2 = new List<Pt2>(ring.Count);
                for (int i = ring.Count - 1; i >= 0; i--) r2.Add(new Pt2(L - ring[i].X, ring[i].Y));
                rev.Add(r2);
            }
            Region = rev;
        }

        /// <summary>
        /// P and N are indexed [i, j], with i in 0..NU along a row and j in 0..NV across rows.
        /// </summary>
        public int NU, NV;
        public P3[,] P, N;
        public double L, H;
        private double[][] rowS;
        private double[] rowLen, colY;
        public List<List<Pt2>> Region = new List<List<Pt2>>();
        /// <summary>
        /// Negative means MinRadius has not cached a value yet.
        /// </summary>
        private double minR = -1;
        private static double Dist(P3 a, P3 b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        private static double Len(P3 a) { return Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z); }
        /// <summary>
        /// Inverts colY by binary search into a fractional row index clamped to 0..NV. Example:
        /// colY = {0, 1, 3} and y = 2 give lo = 1, hi = 2 and 1 + 1/2 = 1.5. The search relies on
        /// colY never decreasing, which holds because it only adds distances.
        /// </summary>
        private double RowOf(double y)
        {
            if (y <= 0) return 0; if (y >= colY[NV]) return NV;
            int lo = 0, hi = NV;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (colY[mid] <= y) lo = mid; else hi = mid;
            }
            double dr = colY[hi] - colY[lo];
            return lo + (dr > 1e-12 ? (y - colY[lo]) / dr : 0);
        }

        /// <summary>
        /// Fractional sample indices (fi, fj) for a layout point (x, y); rows are
        /// centred within the widest row. <paramref name="inside"/> tells whether the
        /// point lies on the unfolded surface.
        /// </summary>
        public void Grid(double x, double y, out double fi, out double fj, out bool inside)
        {
            fj = RowOf(y);
            // r0 stops at NV-1 so rr stays in range; on the top row this gives r0 = NV-1 with t =
            // 1.
            int r0 = Math.Min(NV - 1, (int)Math.Floor(fj));
            double t = fj - r0;
            int rr = r0 + 1;
            double len = rowLen[r0] * (1 - t) + rowLen[rr] * t;
            // s is the distance along the blended row after removing the centring offset: with L =
            // 10 and len = 8, x = 5 gives s = 4.
            double s = x - (L - len) / 2.0;
            inside = s >= -1e-6 && s <= len + 1e-6 && y >= -1e-6 && y <= H + 1e-6;
            // Past either end fi is clamped to 0 or NU, even when inside is false.
            if (s <= 0) { fi = 0; return; }
            if (s >= len) { fi = NU; return; }
            // The blended cumulative lengths rise with the column index, so a binary search finds
            // the span and linear interpolation places s inside it.
            int lo = 0, hi = NU;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (rowS[r0][mid] * (1 - t) + rowS[rr][mid] * t <= s) lo = mid; else hi = mid;
            }
            double sLo = rowS[r0][lo] * (1 - t) + rowS[rr][lo] * t;
            double sHi = rowS[r0][hi] * (1 - t) + rowS[rr][hi] * t;
            fi = lo + (sHi - sLo > 1e-12 ? (s - sLo) / (sHi - sLo) : 0);
        }

        /// <summary>
        /// Layout point for the model's uv (0..1 each): the interpolated arc length
        /// along the row, offset so rows are centred within the widest row, and the
        /// interpolated row height.
        /// </summary>
        public Pt2 FromParam(double a, double b)
        {
            // Clamping keeps a and b within 0..1, so the result lies on the layout.
            double pa = Math.Max(0, Math.Min(NU, a * NU));
            double pb = Math.Max(0, Math.Min(NV, b * NV));
            int r0 = Math.Min(NV - 1, (int)Math.Floor(pb));
            double t = pb - r0; int rr = r0 + 1;
            int c0 = Math.Min(NU - 1, (int)Math.Floor(pa));
            double s = pa - c0; int cc = c0 + 1;
            double cf = colY[r0] * (1 - t) + colY[rr] * t;
            double lYcf = rowLen[r0] * (1 - t) + rowLen[rr] * t;
            double parkLeft = (L - lYcf) / 2.0;
            // Arc length is blended over both fractions exactly as Grid blends it, so Grid applied
            // to this result gives back about a*NU and b*NV when rows have distinct heights.
            double xa = (rowS[r0][c0] * (1 - s) + rowS[r0][cc] * s) * (1 - t)
                      + (rowS[rr][c0] * (1 - s) + rowS[rr][cc] * s) * t;
            return new Pt2(xa + parkLeft, cf);
        }

        /// <summary>
        /// Model P3 + unit normal at layout point (x, y).
        /// </summary>
        public void At(double x, double y, out P3 pt, out P3 n)
        {
            // The inside flag is dropped: points off the layout map to the nearest grid edge.
            double fi, fj; bool _; Grid(x, y, out fi, out fj, out _);
            Bilinear(fi, fj, out pt, out n);
        }
        /// <summary>
        /// Positions and normals bilinearly interpolated over fractional indices.
        /// </summary>
        private void Bilinear(double fi, double fj, out P3 pt, out P3 n)
        {
            // Clamping to NU-1 and NV-1 keeps i0+1 and j0+1 in range; fi = NU maps to i0 = NU-1
            // with u = 1.
            int i0 = Math.Max(0, Math.Min(NU - 1, (int)Math.Floor(fi)));
            int j0 = Math.Max(0, Math.Min(NV - 1, (int)Math.Floor(fj)));
            double u = Math.Max(0, Math.Min(1, fi - i0));
            double v = Math.Max(0, Math.Min(1, fj - j0));
            P3 a = P[i0, j0], b = P[i0 + 1, j0], c = P[i0, j0 + 1], d = P[i0 + 1, j0 + 1];
            double w00 = (1 - u) * (1 - v), w10 = u * (1 - v), w01 = (1 - u) * v, w11 = u * v;
            pt = new P3(a.X * w00 + b.X * w10 + c.X * w01 + d.X * w11,
                        a.Y * w00 + b.Y * w10 + c.Y * w01 + d.Y * w11,
                        a.Z * w00 + b.Z * w10 + c.Z * w01 + d.Z * w11);
            P3 xa = N[i0, j0], xb = N[i0 + 1, j0], xc = N[i0, j0 + 1], xd = N[i0 + 1, j0 + 1];
            double xx = xa.X * w00 + xb.X * w10 + xc.X * w01 + xd.X * w11;
            double yy = xa.Y * w00 + xb.Y * w10 + xc.Y * w01 + xd.Y * w11;
            double zz = xa.Z * w00 + xb.Z * w10 + xc.Z * w01 + xd.Z * w11;
            double ln = Math.Sqrt(xx * xx + yy * yy + zz * zz);
            // Blended normals shorten or cancel where neighbours point apart, so the sum is
            // renormalised with (0,0,1) as fallback.
            n = ln > 1e-9 ? new P3(xx / ln, yy / ln, zz / ln) : new P3(0, 0, 1);
        }

        /// <summary>
        /// Model position at layout point (x, y), offset by w along the normal.
        /// </summary>
        public P3 Map(double x, double y, double w)
        {
            P3 pt, n; At(x, y, out pt, out n);
            // Layout lengths are model distances divided by Ft, so w is multiplied back before
            // offsetting the model point.
            double fmm = w * Ft;
            return new P3(pt.X + n.X * fmm, pt.Y + n.Y * fmm, pt.Z + n.Z * fmm);
        }

        /// <summary>Fifth percentile of the patch radii (cached).</summary>
        public double MinRadius()
        {
            if (minR > 0) return minR;
            var list = new List<double>();
            for (int i = 0; i <= NU; i++) for (int j = 0; j <= NV; j++)
            {
                if (i < NU) list.Add(Rad(P[i, j], P[i + 1, j], N[i, j], N[i + 1, j]));
                if (j < NV) list.Add(Rad(P[i, j], P[i, j + 1], N[i, j], N[i, j + 1]));
            }
            list.Sort();
            // Index Count/20 is the fifth percentile, skipping the tightest few edges: with 1000
            // estimates it reads element 50.
            minR = list.Count == 0 ? 1e6 : list[Math.Min(list.Count - 1, list.Count / 20)];
            return minR;
        }
        private static double Rad(P3 a, P3 b, P3 na, P3 nb)
        {
            // Radius is edge length over the angle between the two normals, as on a circular arc;
            // parallel normals give 1e6.
            double ds = Dist(a, b) / Ft;
            // Clamping the dot product keeps Acos from returning NaN when rounding pushes it
            // slightly past 1.
            double ang = Math.Acos(Math.Max(-1, Math.Min(1, na.X * nb.X + na.Y * nb.Y + na.Z * nb.Z)));
            return ang < 1e-6 ? 1e6 : ds / ang;
        }
        /// <summary>Segment length from the patch radius, clamped to [0.3, 1.5].</summary>
        public double Segment() { return Math.Max(0.3, Math.Min(1.5, Math.Sqrt(8 * MinRadius() * 0.003))); }
        /// <summary>Facade curvature amplitude: largest distance of a grid point from the plane through P00, PN0 and P0N.</summary>
        public double Curvature()
        {
            // The plane passes through three corners, so a flat grid returns 0, and the division
            // by Ft gives the result in layout units.
            P3 q0 = P[0, 0], qn = P[NU, 0], qm = P[0, NV];
            double e1x = qn.X - q0.X, e1y = qn.Y - q0.Y, e1z = qn.Z - q0.Z;
            double e2x = qm.X - q0.X, e2y = qm.Y - q0.Y, e2z = qm.Z - q0.Z;
            double nx = e1y * e2z - e1z * e2y, ny = e1z * e2x - e1x * e2z, nz = e1x * e2y - e1y * e2x;
            double ln = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (ln < 1e-9) return double.MaxValue; // degenerate tri plane: no curvature info
            nx /= ln; ny /= ln; nz /= ln;
            double amp = 0;
            for (int i = 0; i <= NU; i++) for (int j = 0; j <= NV; j++)
            {
                P3 w = P[i, j];
                amp = Math.Max(amp, Math.Abs((w.X - q0.X) * nx + (w.Y - q0.Y) * ny + (w.Z - q0.Z) * nz));
            }
            return amp / Ft;
        }
    }
}
