using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Static meshing helpers. Plan points live in a shared Pt2 list that the loops and triangles
    /// index by position.
    /// </summary>
    public static class SurfaceMesh
    {
        /// <summary>
        /// V holds the vertices and T holds index triples into V. After Prism, the triangles wind
        /// so that the signed volume is positive.
        /// </summary>
        public class Mesh
        {
            public List<P3> V = new List<P3>();
            public List<int[]> T = new List<int[]>();
        }

        // Top cap + bottom cap + outer wall + hole walls.
        //
        // The plan outline and holes are triangulated once. The top cap is sampled at level r1 and the
        // bottom cap at level r0. The walls are stepped between r0 and r1 in steps of at most rSeg.
        // `F(x,y,r)` maps a plan point to the surface at level r.
        public static Mesh Prism(List<Pt2> outer, IList<List<Pt2>> holes, double r0, double r1, double maxSeg,
            double rSeg, Func<double, double, double, P3> F)
        {
            // Prism returns null on every failure: a short outline, a degenerate outer loop, an
            // empty triangulation or zero enclosed volume.
            if (outer == null || outer.Count < 3) return null;
            var v2 = new List<Pt2>();
            var loops = new List<List<int>>();
            // The outer loop is forced CCW and holes CW. All loops append to v2, so the wall loops
            // and the cap triangles use the same indices.
            var olp = Loop(outer, maxSeg, true, v2);
            if (olp == null) return null;
            loops.Add(olp);
            if (holes != null)
                foreach (var h in holes)
                {
                    if (h == null || h.Count < 3) continue;
                    var hlp = Loop(h, maxSeg, false, v2);
                    if (hlp != null) loops.Add(hlp);
                }
            var tris = Triangulate(v2, loops);
            if (tris == null || tris.Count == 0) return null;
            // Extra subdivision is added only where the lifted cap bends. The sampled midpoint must lie
            // off the chord of its endpoints at r1. Edges that stay straight on the surface stay coarse.
            const double sagTol = 0.00984251968503937; // 3 mm in feet
            // Refine reads v2 indices only, and this closure samples them at the top level alone.
            double rTop = r1;
            Func<int, int, bool> sags = (a, b) =>
            {
                var pa = F(v2[a].X, v2[a].Y, rTop);
                var pb = F(v2[b].X, v2[b].Y, rTop);
                var pm = F((v2[a].X + v2[b].X) / 2, (v2[a].Y + v2[b].Y) / 2, rTop);
                double dx = pm.X - (pa.X + pb.X) / 2, dy = pm.Y - (pa.Y + pb.Y) / 2, dz = pm.Z - (pa.Z + pb.Z) / 2;
                return dx * dx + dy * dy + dz * dz > sagTol * sagTol;
            };
            // Only edges shared by two triangles are split, so the boundary keeps the vertices
            // that Loop made and the caps still meet the walls.
            Refine(v2, tris, maxSeg * 1.25, 6, sags);
            var m = new Mesh();
            // Each (vertex, step) pair is sampled once, at its level between r0 and r1.
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(r1 - r0) / Math.Max(1e-6, rSeg)));
            var ids = new Dictionary<long, int>();
            Func<int, int, int> P = (k, s) =>
            {
                // The key is unique per (vertex, step) only while steps stays below 4096.
                long key = k * 4096L + s;
                if (ids.TryGetValue(key, out int id)) return id;
                // Step 0 is exactly r0 and step `steps` is exactly r1, so the caps and the wall
                // ends share vertices.
                double r = r0 + (r1 - r0) * s / steps;
                m.V.Add(F(v2[k].X, v2[k].Y, r));
                id = m.V.Count - 1;
                ids[key] = id;
                return id;
            };
            foreach (var t in tris)
            {
                // The top cap keeps the CCW plan order and the bottom cap is reversed, so the two
                // caps face opposite ways.
                m.T.Add(new[] { P(t[0], steps), P(t[1], steps), P(t[2], steps) });
                m.T.Add(new[] { P(t[0], 0), P(t[2], 0), P(t[1], 0) });
            }
            // Outer wall (CCW outer) + hole walls (reversed loops).
            foreach (var lp in loops)
                for (int i = 0; i < lp.Count; i++)
                {
                    int a = lp[i], b = lp[(i + 1) % lp.Count];
                    for (int s = 0; s < steps; s++)
                    {
                        // Each wall quad spans one level step, from step s to step s + 1, along
                        // one loop edge.
                        int A = P(a, s), B = P(b, s), C = P(b, s + 1), D = P(a, s + 1);
                        m.T.Add(new[] { A, B, C });
                        m.T.Add(new[] { A, C, D });
                    }
                }
            // Final safety: ensure positive volume (outward normals).
            double vol = 0;
            foreach (var t in m.T)
            {
                var a = m.V[t[0]]; var b = m.V[t[1]]; var c = m.V[t[2]];
                // The scalar triple product is six times the signed volume of the tetrahedron to
                // the origin. Summed over a closed mesh, it is six times the enclosed volume
                // whatever the origin.
                vol += a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);
            }
            if (Math.Abs(vol) < 1e-12) return null;
            // Swapping two indices reverses every triangle, which flips all normals at once.
            if (vol < 0) foreach (var t in m.T) { var x = t[1]; t[1] = t[2]; t[2] = x; }
            Weld(m, 0.0055);
            return m;
        }

        // Merges coincident vertices so that walls and caps share edges and their normals average out.
        public static void Weld(Mesh m, double tol)
        {
            int n = m.V.Count;
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            // find uses path halving, and each root stands for one merged group.
            Func<int, int> find = null; find = i => { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; };
            double tolSq = tol * tol;
            // A merge can make a new short edge between two vertices that now coincide.
            // The pass repeats a few times until nothing more merges.
            for (int iter = 0; iter < 3; iter++)
            {
                bool mergedAny = false;
                foreach (var t in m.T)
                    for (int i = 0; i < 3; i++)
                    {
                        // Only the two ends of a triangle edge are compared, so close vertices
                        // that no edge joins stay apart.
                        int a = find(t[i]), b = find(t[(i + 1) % 3]);
                        if (a == b) continue;
                        var pa = m.V[a]; var pb = m.V[b];
                        double dx = pa.X - pb.X, dy = pa.Y - pb.Y, dz = pa.Z - pb.Z;
                        // a and b are both roots here, so this link joins the two whole groups.
                        if (dx * dx + dy * dy + dz * dz < tolSq) { parent[b] = a; mergedAny = true; }
                    }
                if (!mergedAny)
                {
                    // If the first pass merges nothing, the mesh is left exactly as it was.
                    if (iter == 0) return;
                    break;
                }
            }
            var newV = new List<P3>(n);
            var remap = new int[n];
            for (int i = 0; i < n; i++) remap[i] = -1;
            for (int i = 0; i < n; i++)
            {
                int r = find(i);
                // Each merged group takes the position of its root.
                if (remap[r] < 0) { remap[r] = newV.Count; newV.Add(m.V[r]); }
                remap[i] = remap[r];
            }
            var newT = new List<int[]>(m.T.Count);
            foreach (var t in m.T)
            {
                int a = remap[t[0]], b = remap[t[1]], c = remap[t[2]];
                // Triangles that collapsed onto a merged pair are dropped.
                if (a != b && b != c && a != c) newT.Add(new[] { a, b, c });
            }
            m.V = newV; m.T = newT;
        }

        // ---------------- Loop: split edges to <=maxSeg, enforce CCW/CW ----------------
        static List<int> Loop(List<Pt2> poly, double maxSeg, bool ccw, List<Pt2> v2)
        {
            var clean = new List<Pt2>();
            // Consecutive points within 1e-4 are dropped, as is a closing point that repeats the
            // first.
            foreach (var p in poly) if (clean.Count == 0 || D(clean[clean.Count - 1], p) > 1e-4) clean.Add(p);
            while (clean.Count > 2 && D(clean[0], clean[clean.Count - 1]) <= 1e-4) clean.RemoveAt(clean.Count - 1);
            bool ch = true;
            // Vertices that are collinear with their neighbours are removed until none remain or
            // only 3 are left.
            while (ch && clean.Count > 3)
            {
                ch = false;
                for (int i = 0; i < clean.Count; i++)
                {
                    if (clean.Count <= 3) break;
                    var p0 = clean[(i + clean.Count - 1) % clean.Count];
                    var p1 = clean[i];
                    var p2 = clean[(i + 1) % clean.Count];
                    if (Math.Abs(Cross(p0, p1, p2)) < 1e-9) { clean.RemoveAt(i); ch = true; i--; }
                }
            }
            if (clean.Count < 3) return null;
            double ar = Area(clean);
            if (Math.Abs(ar) < 1e-7) return null;
            // Area is positive for CCW, so the loop is reversed when its sign does not match the
            // requested orientation.
            if ((ar > 0) != ccw) clean.Reverse();
            var ids = new List<int>();
            for (int i = 0; i < clean.Count; i++)
            {
                var a = clean[i]; var b = clean[(i + 1) % clean.Count];
                // An edge of length 2.5 with maxSeg 1 gives n = 3 pieces of about 0.83. The floor
                // of 0.001 bounds n.
                int n = Math.Max(1, (int)Math.Ceiling(D(a, b) / Math.Max(0.001, maxSeg)));
                for (int s = 0; s < n; s++)
                {
                    // Only the start of each piece is added, because the next edge adds the shared
                    // endpoint.
                    v2.Add(new Pt2(a.X + (b.X - a.X) * s / n, a.Y + (b.Y - a.Y) * s / n));
                    ids.Add(v2.Count - 1);
                }
            }
            return ids;
        }

        // ---------------- Triangulate with holes (bridge + ear clip) ----------------
        static List<int[]> Triangulate(List<Pt2> v, List<List<int>> loops)
        {
            var poly = new List<int>(loops[0]);
            var holes = new List<List<int>>();
            for (int i = 1; i < loops.Count; i++) holes.Add(loops[i]);
            // Holes are bridged rightmost first, so later bridges may attach to the edges of holes
            // that are already merged.
            holes.Sort((a, b) => MaxX(v, b).CompareTo(MaxX(v, a)));
            foreach (var h in holes)
            {
                var bridged = Bridge(v, poly, h);
                if (bridged != null) poly = bridged;
            }
            return EarClip(v, poly);
        }

        static double MaxX(List<Pt2> v, List<int> l) { double m = double.MinValue; foreach (int i in l) m = Math.Max(m, v[i].X); return m; }

        // Merges a hole (CW) into the outer CCW polygon with a bridge. The bridge starts at the rightmost
        // hole vertex and goes to the nearest edge to its right along a horizontal ray. If that hit is not
        // an edge endpoint, the reflex outer vertex inside the triangle (hole vertex, hit, edge endpoint)
        // with the smallest angle is used instead, so that the bridge does not cross the outer wall.
        static List<int> Bridge(List<Pt2> v, List<int> poly, List<int> hole)
        {
            int hi = 0;
            for (int i = 1; i < hole.Count; i++) if (v[hole[i]].X > v[hole[hi]].X) hi = i;
            var M = v[hole[hi]];
            double best = double.MaxValue; int bei = -1;
            for (int i = 0; i < poly.Count; i++)
            {
                var a = v[poly[i]]; var b = v[poly[(i + 1) % poly.Count]];
                // Edges wholly above or wholly below the ray from M are skipped. An edge that
                // touches the ray's y at an endpoint still counts.
                if ((a.Y - M.Y) * (b.Y - M.Y) > 0) continue;
                // A horizontal edge on the ray is hit at its nearer x.
                if (Math.Abs(b.Y - a.Y) < 1e-12) { double x = Math.Min(a.X, b.X); if (x >= M.X && x < best) { best = x; bei = i; } continue; }
                double t = (M.Y - a.Y) / (b.Y - a.Y);
                if (t < -1e-12 || t > 1 + 1e-12) continue;
                double x2 = a.X + (b.X - a.X) * t;
                if (x2 >= M.X - 1e-12 && x2 < best) { best = x2; bei = i; }
            }
            if (bei < 0) return null;
            var P = new Pt2(best, M.Y);
            int ea = bei, eb = (bei + 1) % poly.Count;
            // The seed is the edge endpoint with the larger x. It is the third corner of the
            // search triangle and the fallback bridge end.
            int seed = v[poly[ea]].X > v[poly[eb]].X ? ea : eb;
            int mi;
            if (D(v[poly[ea]], P) < 1e-9) mi = ea;
            else if (D(v[poly[eb]], P) < 1e-9) mi = eb;
            else
            {
                var R = v[poly[seed]];
                double bestAng = double.MaxValue;
                int bi = seed;
                for (int i = 0; i < poly.Count; i++)
                {
                    if (i == seed) continue;
                    var p = v[poly[i]];
                    if (!InTri(p, M, P, R)) continue;
                    var pPrev = v[poly[(i + poly.Count - 1) % poly.Count]];
                    var pNext = v[poly[(i + 1) % poly.Count]];
                    // A positive turn is convex in a CCW polygon, so only reflex vertices can
                    // block the bridge.
                    if (Cross(pPrev, p, pNext) > 0) continue;
                    // The angle is measured from the ray's direction. Ties go to the vertex
                    // nearest to M.
                    double ang = Math.Abs(Math.Atan2(p.Y - M.Y, p.X - M.X));
                    if (ang < bestAng - 1e-12 || (Math.Abs(ang - bestAng) < 1e-12 && D(p, M) < D(v[poly[bi]], M)))
                    {
                        bestAng = ang;
                        bi = i;
                    }
                }
                mi = bi;
            }
            var np = new List<int>(poly.Count + hole.Count + 2);
            // The splice runs poly[0..mi], then the whole hole from hi back to hi, then poly[mi]
            // again. A 4-vertex polygon with a 3-vertex hole gives 4 + 4 + 1 = 9 = poly + hole +
            // 2.
            for (int i = 0; i <= mi; i++) np.Add(poly[i]);
            for (int i = 0; i <= hole.Count; i++) np.Add(hole[(hi + i) % hole.Count]);
            np.Add(poly[mi]);
            for (int i = mi + 1; i < poly.Count; i++) np.Add(poly[i]);
            return np;
        }

        static List<int[]> EarClip(List<Pt2> v, List<int> poly)
        {
            var lst = new List<int>(poly);
            var tris = new List<int[]>();
            int guard = 0;
            // The guard bounds the loop when no progress can be made.
            while (lst.Count > 3 && guard++ < 100000)
            {
                bool clipped = false;
                for (int i = 0; i < lst.Count; i++)
                {
                    int ip = (i + lst.Count - 1) % lst.Count, in_ = (i + 1) % lst.Count;
                    var a = v[lst[ip]]; var b = v[lst[i]]; var c = v[lst[in_]];
                    double cr = Cross(a, b, c);
                    // Only strictly convex (CCW) corners can be ears.
                    if (cr <= 1e-14) continue;
                    bool ok = true;
                    for (int j = 0; j < lst.Count && ok; j++)
                        if (j != ip && j != i && j != in_)
                        {
                            var p = v[lst[j]];
                            // A bridge repeats vertices, so points that coincide with the ear's
                            // corners must not block it.
                            if (Same(p, a) || Same(p, b) || Same(p, c)) continue;
                            if (InTriClosed(p, a, b, c)) ok = false;
                        }
                    if (!ok) continue;
                    tris.Add(new[] { lst[ip], lst[i], lst[in_] });
                    lst.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped)
                {
                    // Degenerate case (collinear or folded bridge). The vertex with the strongest convex turn
                    // is clipped. If no turn is convex, the first vertex is dropped.
                    int best = -1; double bestCr = double.MinValue;
                    for (int i = 0; i < lst.Count; i++)
                    {
                        var a = v[lst[(i + lst.Count - 1) % lst.Count]]; var b = v[lst[i]]; var c = v[lst[(i + 1) % lst.Count]];
                        double cr = Cross(a, b, c);
                        if (cr > bestCr) { bestCr = cr; best = i; }
                    }
                    if (best < 0 || bestCr <= 0) lst.RemoveAt(0);
                    else
                    {
                        tris.Add(new[] { lst[(best + lst.Count - 1) % lst.Count], lst[best], lst[(best + 1) % lst.Count] });
                        lst.RemoveAt(best);
                    }
                }
            }
            // The last three vertices form a triangle only if they still make a CCW turn.
            if (lst.Count == 3 && Cross(v[lst[0]], v[lst[1]], v[lst[2]]) > 1e-14) tris.Add(new[] { lst[0], lst[1], lst[2] });
            return tris;
        }

        // Splits interior edges longer than maxLen at their midpoints, longest first, then flips the
        // result. `sags` restricts the splits to edges where the surface visibly bends.
        static void Refine(List<Pt2> v, List<int[]> tris, double maxLen, int passes, Func<int, int, bool> sags = null)
        {
            Flip(v, tris);
            // passes * 3 is an upper bound, and the loop stops early once no edge qualifies.
            for (int pass = 0; pass < passes * 3; pass++)
            {
                var ed = Edges(tris);
                var split = new List<KeyValuePair<double, long>>();
                foreach (var kv in ed)
                {
                    // Boundary edges, which have one triangle, are never split.
                    if (kv.Value.Count != 2) continue;
                    int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xffffffffL);
                    double L = D(v[a], v[b]);
                    if (L <= maxLen) continue;
                    if (sags != null && !sags(a, b)) continue;
                    split.Add(new KeyValuePair<double, long>(L, kv.Key));
                }
                if (split.Count == 0) break;
                // Longest edges are split first.
                split.Sort((x, y) => y.Key.CompareTo(x.Key));
                var done = new HashSet<int>();
                foreach (var e in split)
                {
                    var tri = ed[e.Value];
                    // Each triangle is split at most once per pass, because the edge map still
                    // holds the pre-split triangles.
                    if (done.Contains(tri[0]) || done.Contains(tri[1])) continue;
                    int a = (int)(e.Value >> 32), b = (int)(e.Value & 0xffffffffL);
                    v.Add(new Pt2((v[a].X + v[b].X) / 2, (v[a].Y + v[b].Y) / 2));
                    int m = v.Count - 1;
                    foreach (int t in tri)
                    {
                        var tt = tris[t];
                        int i = 0;
                        for (; i < 3; i++) if ((tt[i] == a && tt[(i + 1) % 3] == b) || (tt[i] == b && tt[(i + 1) % 3] == a)) break;
                        if (i == 3) continue;
                        int x = tt[i], y = tt[(i + 1) % 3], z = tt[(i + 2) % 3];
                        // Replacing (x,y) with x→m and m→y keeps each triangle's winding.
                        tris[t] = new[] { x, m, z };
                        tris.Add(new[] { m, y, z });
                        done.Add(t);
                    }
                    // Refinement stops at 30000 triangles, and the mesh is still flipped before
                    // returning.
                    if (tris.Count > 30000) { Flip(v, tris); return; }
                }
                Flip(v, tris);
            }
        }

        static Dictionary<long, List<int>> Edges(List<int[]> tris)
        {
            var ed = new Dictionary<long, List<int>>();
            for (int t = 0; t < tris.Count; t++)
                for (int i = 0; i < 3; i++)
                {
                    long k = Key(tris[t][i], tris[t][(i + 1) % 3]);
                    List<int> L;
                    // Two triangles on an edge mean an interior edge, and one means a boundary
                    // edge.
                    if (!ed.TryGetValue(k, out L)) L = ed[k] = new List<int>(2);
                    L.Add(t);
                }
            return ed;
        }

        // Incircle-based edge swaps remove slivers made by the midpoint splits. A swap is made only
        // when the two opposite vertices lie strictly on opposite sides of the shared edge.
        static void Flip(List<Pt2> v, List<int[]> tris)
        {
            for (int pass = 0; pass < 40; pass++)
            {
                var ed = Edges(tris);
                var done = new HashSet<int>();
                int flips = 0;
                foreach (var kv in ed)
                {
                    if (kv.Value.Count != 2) continue;
                    int ta = kv.Value[0], tb = kv.Value[1];
                    if (done.Contains(ta) || done.Contains(tb)) continue;
                    int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xffffffffL);
                    var A = tris[ta];
                    int ia = Index(A, a), ib = Index(A, b);
                    if (ia < 0 || ib < 0) continue;
                    // Orients the shared edge as a→b, as it runs in A.
                    if ((ia + 1) % 3 != ib) { int t = a; a = b; b = t; }
                    // With (a,b,c) in A's order, c and d are the vertices opposite the shared
                    // edge.
                    int c = Opp(tris[ta], a, b), d = Opp(tris[tb], a, b);
                    if (c < 0 || d < 0 || c == d) continue;
                    // A swap is made only when c and d are strictly separated. A non-convex cell or a
                    // collinear pair would otherwise give a crossing diagonal.
                    double s1 = Side(v[a], v[c], v[d]), s2 = Side(v[b], v[c], v[d]);
                    // This checks that a and b lie on opposite sides of line c–d, which makes the
                    // quad convex.
                    if (s1 * s2 >= -1e-18) continue;
                    // A positive value means d lies inside the circumcircle of the CCW triangle
                    // a,b,c.
                    if (InCircle(v[a], v[b], v[c], v[d]) <= 1e-12) continue;
                    // Both new triangles keep the CCW winding of the old pair.
                    tris[ta] = new[] { c, a, d };
                    tris[tb] = new[] { c, d, b };
                    done.Add(ta); done.Add(tb);
                    flips++;
                }
                if (flips == 0) break;
            }
        }

        static int Index(int[] t, int x) { for (int i = 0; i < 3; i++) if (t[i] == x) return i; return -1; }
        static int Opp(int[] t, int a, int b) { for (int i = 0; i < 3; i++) if (t[i] != a && t[i] != b) return t[i]; return -1; }
        static double InCircle(Pt2 a, Pt2 b, Pt2 c, Pt2 d)
        {
            double ax = a.X - d.X, ay = a.Y - d.Y, bx = b.X - d.X, by = b.Y - d.Y, cx = c.X - d.X, cy = c.Y - d.Y;
            return (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay) + (cx * cx + cy * cy) * (ax * by - bx * ay);
        }

        /// <summary>
        /// The smaller index goes in the high 32 bits. Edges(a,b) and (b,a) share one key, and
        /// decoding gives a = lo and b = hi.
        /// </summary>
        static long Key(int a, int b) { int lo = Math.Min(a, b), hi = Math.Max(a, b); return ((long)lo << 32) | (uint)hi; }
        static double D(Pt2 a, Pt2 b) { double dx = a.X - b.X, dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }
        /// <summary>
        /// Cross is positive for a left (CCW) turn at b.
        /// </summary>
        static double Cross(Pt2 a, Pt2 b, Pt2 c) { return (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X); }
        static bool Same(Pt2 a, Pt2 b) { return Math.Abs(a.X - b.X) < 1e-10 && Math.Abs(a.Y - b.Y) < 1e-10; }
        static double Area(List<Pt2> l) { double s = 0; for (int i = 0; i < l.Count; i++) { var a = l[i]; var b = l[(i + 1) % l.Count]; s += a.X * b.Y - b.X * a.Y; } return s / 2; }
        /// <summary>
        /// Side is positive when p lies to the left of a→b.
        /// </summary>
        static double Side(Pt2 p, Pt2 a, Pt2 b) { return (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X); }
        static bool InTri(Pt2 p, Pt2 a, Pt2 b, Pt2 c)
        {
            double d1 = Side(p, a, b), d2 = Side(p, b, c), d3 = Side(p, c, a);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            // Points on an edge count as inside, and either winding of a,b,c works.
            return !(neg && pos);
        }
        // Closed triangle containment with a small tolerance. Near-collinear points on an edge count
        // as inside, so such ears are rejected. The polygon is CCW, so inside means every Side ≥ -eps.
        static bool InTriClosed(Pt2 p, Pt2 a, Pt2 b, Pt2 c)
        {
            double d1 = Side(p, a, b), d2 = Side(p, b, c), d3 = Side(p, c, a);
            const double eps = 1e-14;
            return d1 >= -eps && d2 >= -eps && d3 >= -eps;
        }
    }
}
