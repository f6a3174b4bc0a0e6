/*
 * Clips plan polygons against a half-plane and returns zero, one or several pieces; rectangle
 * subtraction is built on top of that. Split gives each vertex a signed value, builds a ring of
 * kept vertices with the cut crossings dropped in, pairs the crossings in order along the cut
 * line, and walks the ring so that each separate piece is traced once. When the pairing is
 * inconsistent, Fallback returns one joined piece instead. Clean and Area drop repeated points and
 * slivers from both paths. SubtractRect makes four Split passes around the window, and ToP3 and
 * ToPt2 convert between point types.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    // Clip in plan: the parts of a polygon on the side where nx*x + ny*y < c.
    public static class PolyClip
    {
        /// <summary>
        /// Returns an empty list for fewer than three vertices or when every vertex lies on the far
        /// side. When no vertex does, it returns a single copy of the input.
        /// </summary>
        public static List<List<P3>> Split(List<P3> poly, double nx, double ny, double c)
        {
            var res = new List<List<P3>>();
            int n = poly.Count;
            if (n < 3) return res;
            // Holds each vertex's signed value: negative means the kept side.
            double[] d = new double[n];
            bool neg = false, pos = false;
            for (int i = 0; i < n; i++)
            {
                d[i] = nx * poly[i].X + ny * poly[i].Y - c;
                // A vertex lying on the line is nudged to +1e-10, so it counts as outside. Every
                // crossing then has a nonzero denominator.
                if (Math.Abs(d[i]) < 1e-10)
                    d[i] = 1e-10;
                if (d[i] < 0)
                    neg = true;
                else
                    pos = true;
            }
            // Every vertex is on the kept side. The copy lets the caller change the piece without
            // touching the input.
            if (!pos)
            {
                res.Add(new List<P3>(poly));
                return res;
            }
            if (!neg)
                return res;

            // The boundary ring: the kept vertices, with each crossing of the
            // cut dropped in. Crossings pair up along the line, in order.
            var ring = new List<Node>();
            var cross = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // j wraps, so the last edge closes back to vertex 0.
                int j = (i + 1) % n;
                if (d[i] < 0)
                    ring.Add(new Node { P = poly[i] });
                if ((d[i] < 0) != (d[j] < 0))
                {
                    // For example, d[i] = -1 and d[j] = 3 give t = 0.25, so the crossing lies a
                    // quarter of the way from A to B. Z is interpolated the same way.
                    double t = d[i] / (d[i] - d[j]);
                    P3 A = poly[i], B = poly[j];
                    var cp2 = new P3(A.X + (B.X - A.X) * t,
                                     A.Y + (B.Y - A.Y) * t,
                                     A.Z + (B.Z - A.Z) * t);
                    // Records the crossing's ring index before it is appended.
                    cross.Add(ring.Count);
                    // Entering is true when the edge runs from the far side into the kept side. S
                    // is the position along the cut line, measured on the direction (-ny, nx); for
                    // nx=1, ny=0, S equals y.
                    ring.Add(new Node { P = cp2, IsX = true, Entering = d[i] > 0, S = (-ny) * cp2.X + nx * cp2.Y });
                }
            }
            // An odd count, or fewer than two crossings, cannot pair up along the line.
            if (cross.Count < 2 || cross.Count % 2 != 0)
                return Fallback(poly, nx, ny, c);
            // After sorting by S, crossings (0,1), (2,3) and so on are the ends of the stretches
            // where the cut line lies inside the polygon.
            cross.Sort(delegate (int a, int b) { return ring[a].S.CompareTo(ring[b].S); });
            for (int i = 0; i + 1 < cross.Count; i += 2)
            {
                ring[cross[i]].Partner = cross[i + 1];
                ring[cross[i + 1]].Partner = cross[i];
            }
            // Marks visited nodes so no piece is traced twice.
            bool[] done = new bool[ring.Count];
            int cnt = ring.Count;
            // Each walk starts at a leaving crossing, jumps across the cut to its partner (which
            // must be entering), then follows kept vertices up to the next crossing. The piece is
            // closed when that crossing is the start.
            foreach (int start0 in cross)
            {
                if (done[start0] || ring[start0].Entering) continue;
                var piece = new List<P3>();
                int s = start0;
                int guard = 0;
                // Caps the walk at twice the ring size so a bad pairing cannot loop without end.
                while (guard++ < cnt * 2)
                {
                    done[s] = true; piece.Add(ring[s].P);
                    int p = ring[s].Partner;
                    // In this case the whole result comes from Fallback, and pieces already
                    // collected are dropped.
                    if (p < 0 || !ring[p].Entering) return Fallback(poly, nx, ny, c);
                    done[p] = true; piece.Add(ring[p].P);
                    int k = (p + 1) % cnt;
                    // Ends because the ring holds at least two crossings.
                    while (!ring[k].IsX) { piece.Add(ring[k].P); k = (k + 1) % cnt; }
                    if (k == start0)
                        break;
                    if (ring[k].Entering) return Fallback(poly, nx, ny, c);
                    s = k;
                }
                // Pieces with fewer than three points or an area of 1e-5 or less are dropped.
                var clean = Clean(piece);
                if (clean.Count >= 3 && Math.Abs(Area(clean)) > 1e-5)
                    res.Add(clean);
            }
            return res;
        }

        // Keeps every vertex inside the line and cuts across the corners
        // that stick out. Used for shapes the ring can not walk.
        private static List<List<P3>> Fallback(List<P3> poly, double nx, double ny, double c)
        {
            // Walks every edge, keeping vertices with da <= 0 and inserting a point where the sign
            // strictly changes. Unlike Split, a vertex on the line is kept. Several true pieces
            // come out joined along the line as one polygon.
            var kept = new List<P3>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                P3 a = poly[i], b = poly[(i + 1) % n];
                double da = nx * a.X + ny * a.Y - c, db = nx * b.X + ny * b.Y - c;
                if (da <= 0) kept.Add(a);
                if ((da < 0 && db > 0) || (da > 0 && db < 0))
                {
                    double t = da / (da - db);
                    kept.Add(new P3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t));
                }
            }
            var r = new List<List<P3>>();
            kept = Clean(kept);
            if (kept.Count >= 3 && Math.Abs(Area(kept)) > 1e-5) r.Add(kept);
            return r;
        }


        /// <summary>
        /// Drops points within 1e-6 of the previous one by XY Manhattan distance, ignoring Z. It
        /// then drops trailing points that repeat the first, so the ring is not closed twice; at
        /// least two points are kept.
        /// </summary>
        private static List<P3> Clean(List<P3> pts)
        {
            var o = new List<P3>();
            foreach (var q in pts)
                if (o.Count == 0
                    || Math.Abs(o[o.Count - 1].X - q.X) + Math.Abs(o[o.Count - 1].Y - q.Y) > 1e-6)
                    o.Add(q);
            while (o.Count > 2 && Math.Abs(o[0].X - o[o.Count - 1].X) + Math.Abs(o[0].Y - o[o.Count - 1].Y) <= 1e-6)
                o.RemoveAt(o.Count - 1);
            return o;
        }

        /// <summary>
        /// Signed shoelace area in XY, positive for counter-clockwise. For the unit square
        /// (0,0),(1,0),(1,1),(0,1), the terms are 0+1+1+0 = 2, so the area is 1.
        /// </summary>
        public static double Area(List<P3> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++)
            {
                P3 A = p[i], B = p[(i + 1) % p.Count];
                s += A.X * B.Y - B.X * A.Y;
            }
            return s / 2;
        }


        /// <summary>
        /// One ring entry. Partner stays -1 until the crossing is paired.
        /// </summary>
        private class Node
        {
            public P3 P;
            public bool IsX;
            public bool Entering;
            public double S;
            public int Partner = -1;
        }

        /// <summary>
        /// Runs Split on each polygon and joins all the pieces into one list.
        /// </summary>
        private static List<List<P3>> SplitAll(List<List<P3>> polys, double nx, double ny, double c)
        {
            var o = new List<List<P3>>();
            foreach (var p in polys) o.AddRange(Split(p, nx, ny, c));
            return o;
        }

        // The part of a polygon left when an axis-aligned window is cut out
        // of it: the pieces left and right of the window, and the pieces
        // below and above it within the window's width. Every cut edge is
        // axis-aligned.
        public static List<List<P3>> SubtractRect(List<P3> poly, double u0, double u1, double v0, double v1)
        {
            // Keep the circuit counter-clockwise.
            var outs = new List<List<P3>>();
            // Reverses a copy, so the caller's list keeps its order.
            if (Area(poly) < 0)
            {
                poly = new List<P3>(poly);
                poly.Reverse();
            }
            var whole = new List<List<P3>> { poly };
            // Keeps x < u0, the part left of the window. The next line keeps x > u1, the part to
            // the right.
            outs.AddRange(Split(poly, 1, 0, u0));
            outs.AddRange(Split(poly, -1, 0, -u1));
            // mid is the band u0 < x < u1. For a square 0..10 with window u 2..4 and v 3..5, the
            // pieces are x 0..2, x 4..10, and within x 2..4 the parts y 0..3 and y 5..10.
            var mid = SplitAll(SplitAll(whole, -1, 0, -u0), 1, 0, u1);
            outs.AddRange(SplitAll(mid, 0, 1, v0));
            outs.AddRange(SplitAll(mid, 0, -1, -v1));
            return outs;
        }

        // 2-D points in 3-D, on plane z=0.
        public static List<P3> ToP3(List<Pt2> p)
        {
            var o = new List<P3>(p.Count);
            foreach (var q in p) o.Add(new P3(q.X, q.Y, 0));
            return o;
        }
        public static List<Pt2> ToPt2(List<P3> p)
        {
            // Drops Z.
            var o = new List<Pt2>(p.Count);
            foreach (var q in p) o.Add(new Pt2(q.X, q.Y));
            return o;
        }
    }
}
