/*
 * Triangulate takes the first maxPoints points, adds three far-off corners of an enclosing
 * triangle, and inserts the points one at a time in a seeded random order. For each point, every
 * live triangle whose circumcircle holds it is marked dead. The edges of those dead triangles are
 * counted, and each edge seen once becomes a new triangle with the point. Make caches each
 * triangle's circumcentre and squared radius, so the containment test is a single distance check.
 * Count keys each edge by its unordered endpoint pair. At the end, triangles that use an enclosing
 * corner are left out of the result.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Plain 2D Delaunay triangulation (Bowyer-Watson), shuffled insertion.
    /// </summary>
    public static class Delaunay
    {
        // indices into pts; triangles that touch the super-triangle are dropped
        public static List<int[]> Triangulate(List<Pt2> pts, int maxPoints)
        {
            // With fewer than three usable points the list stays empty; points past maxPoints are
            // never read.
            var outT = new List<int[]>();
            int n = Math.Min(pts.Count, maxPoints);
            if (n < 3) return outT;

            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                minX = Math.Min(minX, pts[i].X); minY = Math.Min(minY, pts[i].Y);
                maxX = Math.Max(maxX, pts[i].X); maxY = Math.Max(maxY, pts[i].Y);
            }
            // The 1e-6 floor keeps d above zero when every point shares one x or one y.
            double dx = Math.Max(1e-6, maxX - minX), dy = Math.Max(1e-6, maxY - minY);
            // Example: an extent of 10 by 4 gives d = 200, so the corners sit at (minX-200,
            // minY-200), (minX+5, maxY+200) and (maxX+200, minY-200).
            double d = Math.Max(dx, dy) * 20.0;            // safely outside the cloud

            var P = new List<Pt2>(pts.GetRange(0, n));
            P.Add(new Pt2(minX - d, minY - d));
            P.Add(new Pt2(minX + dx / 2, maxY + d));
            P.Add(new Pt2(maxX + d, minY - d));
            // The corners take indices n..n+2, so the final filter only has to reject any index of
            // n or more.
            int s0 = n, s1 = n + 1, s2 = n + 2;

            var tris = new List<Tri>();
            tris.Add(Make(P, s0, s1, s2));

            var order = new int[n];
            for (int i = 0; i < n; i++) order[i] = i;
            // The fixed seed repeats the same insertion order, and so the same output, on every
            // run.
            var rng = new Random(12345);
            for (int i = n - 1; i > 0; i--) { int j = rng.Next(i + 1); int t = order[i]; order[i] = order[j]; order[j] = t; }

            var bad = new List<int>();
            var cnt = new Dictionary<long, int[]>(LongKey.Instance);
            int lastClean = 0;

            foreach (int p in order)
            {
                var pt = P[p];
                bad.Clear(); cnt.Clear();
                for (int i = 0; i < tris.Count; i++)
                {
                    var t = tris[i]; if (t.Dead) continue;
                    double ex = pt.X - t.Cx, ey = pt.Y - t.Cy;
                    // The small relative tolerance counts points lying on a circumcircle as inside
                    // it.
                    if (ex * ex + ey * ey <= t.R2 * (1.0 + 1e-12)) bad.Add(i);
                }
                foreach (int i in bad)
                {
                    var t = tris[i]; t.Dead = true;
                    // Value[2] counts how many removed triangles share the edge; an edge seen once
                    // lies on the cavity boundary.
                    Count(cnt, t.A, t.B); Count(cnt, t.B, t.C); Count(cnt, t.C, t.A);
                }
                foreach (var kv in cnt)
                {
                    if (kv.Value[2] != 1) continue;               // internal edge, skip
                    tris.Add(Make(P, kv.Value[0], kv.Value[1], p));
                }
                // compact occasionally so the dead list does not grow forever
                if (tris.Count > 4000 && tris.Count > lastClean * 2)
                {
                    // Compaction runs only above 4000 entries and after the list has doubled since
                    // the last pass, so the cost of copying stays bounded.
                    var live = new List<Tri>();
                    foreach (var t in tris) if (!t.Dead) live.Add(t);
                    tris = live; lastClean = tris.Count;
                }
            }

            foreach (var t in tris)
            {
                if (t.Dead) continue;
                if (t.A >= n || t.B >= n || t.C >= n) continue;   // touches super-triangle
                outT.Add(new[] { t.A, t.B, t.C });
            }
            return outT;
        }

        private class Tri { public int A, B, C; public double Cx, Cy, R2; public bool Dead; }

        private static void Count(Dictionary<long, int[]> d, int a, int b)
        {
            // Smaller index first, so a-b and b-a map to one entry; the stored array keeps the
            // orientation seen first.
            long k = (long)Math.Min(a, b) * 4000037L + Math.Max(a, b);
            int[] v; if (d.TryGetValue(k, out v)) { v[2]++; return; }
            d[k] = new[] { a, b, 1 };
        }

        private static Tri Make(List<Pt2> P, int a, int b, int c)
        {
            var A = P[a]; var B = P[b]; var C = P[c];
            double dd = 2.0 * (A.X * (B.Y - C.Y) + B.X * (C.Y - A.Y) + C.X * (A.Y - B.Y));
            // A near-zero determinant (collinear triple) is clamped so the division gives a huge
            // circle instead of infinity.
            if (Math.Abs(dd) < 1e-14) dd = 1e-14;
            double a2 = A.X * A.X + A.Y * A.Y, b2 = B.X * B.X + B.Y * B.Y, c2 = C.X * C.X + C.Y * C.Y;
            double cx = (a2 * (B.Y - C.Y) + b2 * (C.Y - A.Y) + c2 * (A.Y - B.Y)) / dd;
            double cy = (a2 * (C.X - B.X) + b2 * (A.X - C.X) + c2 * (B.X - A.X)) / dd;
            double cross = (B.X - A.X) * (C.Y - A.Y) - (B.Y - A.Y) * (C.X - A.X);
            // When the cross product is negative, b and c are swapped so every stored triangle
            // winds counter-clockwise; the circumcentre does not depend on that order.
            return new Tri { A = a, B = cross >= 0 ? b : c, C = cross >= 0 ? c : b, Cx = cx, Cy = cy, R2 = (A.X - cx) * (A.X - cx) + (A.Y - cy) * (A.Y - cy) };
        }
    }
}
