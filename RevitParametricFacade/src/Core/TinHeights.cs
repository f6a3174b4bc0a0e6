/*
 * Answers plan-position height queries over a triangle set. Add stores each triangle that is not
 * degenerate in plan and discards the bucket grid. The next At rebuilds the grid over the current
 * extent. At then tests only the triangles in the query point's cell. It returns NaN when nothing
 * covers the point.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    // The height field of a set of triangles: the height under a point is
    // interpolated within the triangles that contain it, found through a grid
    // of buckets over their extent.
    public class TinHeights
    {
        public void Add(double x0, double y0, double z0, double x1, double y1, double z1, double x2, double y2, double z2)
        {
            // Triangles with near-zero plan area, such as vertical or collinear ones, are dropped
            // so they never reach the barycentric division.
            if (Math.Abs((x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0)) < 1e-10) return;
            tris.Add(new double[] { x0, y0, z0, x1, y1, z1, x2, y2, z2 });
            // Clearing the grid makes the next At rebuild it, so Add may follow queries.
            bucket = null;
        }

        // tris storage: 9 doubles per triangle.
        readonly List<double[]> tris = new List<double[]>();
        /// <summary>
        /// Counts only kept triangles, not degenerate ones passed to Add.
        /// </summary>
        public int Count { get { return tris.Count; } }

        List<int>[] bucket;
        int bx, by;
        double minX, minY, maxX, maxY;

        void Build()
        {
            minX = minY = double.MaxValue; maxX = maxY = double.MinValue;
            foreach (var t in tris)
                for (int k = 0; k < 9; k += 3)
                {
                    minX = Math.Min(minX, t[k]); maxX = Math.Max(maxX, t[k]);
                    minY = Math.Min(minY, t[k + 1]); maxY = Math.Max(maxY, t[k + 1]);
                }
            // Aims for about four triangles per cell, capped at 400 cells a side; 10,000 triangles
            // give 50 × 50 cells.
            int target = Math.Max(1, (int)Math.Sqrt(tris.Count / 4.0));
            bx = by = Math.Min(400, target);
            bucket = new List<int>[bx * by];
            for (int i = 0; i < tris.Count; i++)
            {
                var t = tris[i];
                // A triangle goes into every cell its bounding box touches, so a query reads one
                // cell.
                int x0 = BX(Math.Min(t[0], Math.Min(t[3], t[6]))), x1 = BX(Math.Max(t[0], Math.Max(t[3], t[6])));
                int y0 = BY(Math.Min(t[1], Math.Min(t[4], t[7]))), y1 = BY(Math.Max(t[1], Math.Max(t[4], t[7])));
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        int key = y * bx + x;
                        if (bucket[key] == null) bucket[key] = new List<int>();
                        bucket[key].Add(i);
                    }
            }
        }

        /// <summary>
        /// The 1e-9 keeps a zero-width extent from dividing by zero, and the clamp puts maxX, which
        /// maps to bx, into the last cell.
        /// </summary>
        int BX(double x) { int v = (int)((x - minX) / (maxX - minX + 1e-9) * bx); return Math.Max(0, Math.Min(bx - 1, v)); }
        int BY(double y) { int v = (int)((y - minY) / (maxY - minY + 1e-9) * by); return Math.Max(0, Math.Min(by - 1, v)); }

        // The upper terrace wins at a joint.
        public double At(double x, double y)
        {
            if (tris.Count == 0) return double.NaN;
            if (bucket == null) Build();
            // Points beyond the extent would be clamped into an edge cell, so they are rejected
            // first.
            if (x < minX - 1e-6 || x > maxX + 1e-6 || y < minY - 1e-6 || y > maxY + 1e-6) return double.NaN;
            var cand = bucket[BY(y) * bx + BX(x)];
            if (cand == null) return double.NaN;
            double best = double.NaN;
            foreach (int i in cand)
            {
                var t = tris[i];
                // denominator is twice the signed area (x1,y1)-(x2,y2)-(x3,y3)
                double den = (t[4] - t[7]) * (t[0] - t[6]) + (t[6] - t[3]) * (t[1] - t[7]);
                if (Math.Abs(den) < 1e-14) continue;
                double a = ((t[4] - t[7]) * (x - t[6]) + (t[6] - t[3]) * (y - t[7])) / den;
                double b = ((t[7] - t[1]) * (x - t[6]) + (t[0] - t[6]) * (y - t[7])) / den;
                double c = 1 - a - b;
                // The small tolerance accepts points on an edge, so both triangles sharing it can
                // match.
                if (a < -1e-7 || b < -1e-7 || c < -1e-7) continue;
                double z = a * t[2] + b * t[5] + c * t[8];
                if (double.IsNaN(best) || z > best) best = z;
            }
            return best;
        }
    }
}
