using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// A shape imported from another model. It's a TRIANGLE MESH of the actual geometry — not a
    /// bounding box — captured once and stored here. The mass-form solid then uses this mesh
    /// INSTEAD of its built-in skeleton.
    /// </summary>
    public static class CustomShapes
    {
        // Process-local store.
        private static readonly Dictionary<string, CustomMesh> store =
            new Dictionary<string, CustomMesh>();
        /// <summary>
        /// Only ever incremented under the store lock, so every key handed out in this process is
        /// distinct.
        /// </summary>
        private static int counter;

        public static string Add(CustomMesh m)
        {
            lock (store)
            {
                // The counter prefix keeps two meshes with the same name from overwriting each
                // other, e.g. "shape1:Roof" and "shape2:Roof".
                string key = "shape" + (++counter).ToString() + ":" + m.Name;
                store[key] = m;
                return key;
            }
        }

        public static CustomMesh Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            lock (store) { CustomMesh m; return store.TryGetValue(key, out m) ? m : null; }
        }

        public static bool Has(MassFormParameters p)
        {
            return p != null && Get(p.CustomKey) != null;
        }

        /// <summary>
        /// Build a mesh out of raw triangles: merge coincident corners on a fine grid and keep
        /// the bounding box. Dropping collapsed triangles and pulling the object up onto z=0
        /// happen here once.
        /// </summary>
        public static CustomMesh Weld(List<P3> tris, string name)
        {
            CustomMesh m = new CustomMesh { Name = name ?? "" };
            Dictionary<long, int> at = new Dictionary<long, int>();
            double minx = double.MaxValue, maxx = double.MinValue;
            double miny = double.MaxValue, maxy = double.MinValue;
            double minz = double.MaxValue, maxz = double.MinValue;
            foreach (P3 v in tris)
            {
                minx = Math.Min(minx, v.X); maxx = Math.Max(maxx, v.X);
                miny = Math.Min(miny, v.Y); maxy = Math.Max(maxy, v.Y);
                minz = Math.Min(minz, v.Z); maxz = Math.Max(maxz, v.Z);
            }
            // Fewer than three points cannot make a triangle, so the mesh comes back with no
            // faces.
            if (tris.Count < 3) return m;
            // Vertices are centred on x and y and measured up from the lowest z, so the base sits
            // on z=0.
            double cx = (minx + maxx) / 2, cy = (miny + maxy) / 2;
            Func<P3, int> add = v =>
            {
                double rx = v.X - cx, ry = v.Y - cy, rz = v.Z - minz;
                // The grid step is 1/500 of a unit, e.g. rx=1.0013 gives round(500.65)=501.
                long k = (long)Math.Round(rx * 500) * 73856093L
                       ^ (long)Math.Round(ry * 500) * 19349663L
                       ^ (long)Math.Round(rz * 500) * 83492791L;
                int idx;
                // A key hit is only a candidate. It counts as the same corner only within .004 on
                // every axis. Otherwise the key steps forward by one until a free slot is found.
                while (at.TryGetValue(k, out idx))
                {    // confirm, and probe past a hash collision
                    P3 h = m.V[idx];
                    if (Math.Abs(h.X - rx) < .004 && Math.Abs(h.Y - ry) < .004 && Math.Abs(h.Z - rz) < .004) return idx;
                    k++;
                }
                m.V.Add(new P3(rx, ry, rz));
                at[k] = m.V.Count - 1;
                return m.V.Count - 1;
            };
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                int a = add(tris[i]), b = add(tris[i + 1]), c = add(tris[i + 2]);
                // Triangles whose corners weld into one another are dropped.
                if (a != b && b != c && a != c) m.F.Add(new[] { a, b, c });
            }
            // The .1 floor keeps the later Width/W0 style divisions finite for flat input.
            m.W0 = Math.Max(.1, maxx - minx); m.D0 = Math.Max(.1, maxy - miny); m.H0 = Math.Max(.1, maxz - minz);
            return m;
        }

        // Split the mesh only while a bend is actually present; otherwise the mesh is used as stored.
        private static bool Bends(MassFormParameters p)
        {
            return Math.Abs(p.Twist) > .01 || p.Profile != MassProfile.Straight
                || p.WaveAmp > .0001 || Math.Abs(p.LeanX) + Math.Abs(p.LeanY) > .01
                || MassFormModel.HasSkirt(p);
        }

        /// <summary>
        /// Subdivide a coarse mesh until no edge is longer than maxLen (bounded by cap). A bent
        /// form only moves the vertices it has, so a long straight edge would stay straight;
        /// splitting lets each new vertex ride the same deformation as its corners, so the bend
        /// becomes smooth. It changes no topology (still closed) — only segments.
        /// </summary>
        public static void Refine(List<P3> v0, List<int[]> f0, double maxLen, int cap,
            out List<P3> V, out List<int[]> F)
        {
            V = new List<P3>(v0); F = new List<int[]>(f0);
            // At most 8 passes, and each pass multiplies the face count by four.
            for (int pass = 0; pass < 8; pass++)
            {
                double worst = 0;
                foreach (int[] f in F)
                    for (int i = 0; i < 3; i++) worst = Math.Max(worst, Len(V[f[i]], V[f[(i + 1) % 3]]));
                // The cap is checked before splitting, e.g. with cap 4000, 1000 faces become 4000
                // and then stop.
                if (worst <= maxLen || F.Count * 4 > cap) break;
                Dictionary<long, int> mid = new Dictionary<long, int>();
                // Midpoints are appended to V itself, a copy, so the stored vertex list is never
                // touched.
                List<P3> vv = V;
                Func<int, int, int> m = (a, b) =>
                {
                    // Ordering the pair makes edges (5,3) and (3,5) share one key, so neighbouring
                    // triangles reuse one midpoint and no crack opens.
                    long k = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    int hit; if (mid.TryGetValue(k, out hit)) return hit;
                    P3 A = vv[a], B = vv[b];
                    vv.Add(new P3((A.X + B.X) / 2, (A.Y + B.Y) / 2, (A.Z + B.Z) / 2));
                    mid[k] = vv.Count - 1; return vv.Count - 1;
                };
                List<int[]> F2 = new List<int[]>(F.Count * 4);
                foreach (int[] f in F)
                {
                    int ab = m(f[0], f[1]), bc = m(f[1], f[2]), ca = m(f[2], f[0]);
                    // Each child keeps its parent's corner order, so the winding is preserved.
                    F2.Add(new[] { f[0], ab, ca }); F2.Add(new[] { ab, f[1], bc });
                    F2.Add(new[] { ca, bc, f[2] }); F2.Add(new[] { ab, bc, ca });
                }
                F = F2;
            }
        }

        private static double Len(P3 a, P3 b)
        {
            double x = a.X - b.X, y = a.Y - b.Y, z = a.Z - b.Z;
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// The stored mesh scaled to the form's size, with each vertex moved the same way the
        /// engine's own profile is.
        /// </summary>
        public static void Deformed(MassFormParameters p, int cap, out List<P3> V, out List<int[]> F)
        {
            V = new List<P3>(); F = new List<int[]>();
            CustomMesh c = Get(p.CustomKey);
            if (c == null || c.F.Count == 0) return;
            // The longest stored side sets the split length, e.g. 28 gives edges of at most 1.
            double m = Math.Max(c.W0, Math.Max(c.D0, c.H0));
            List<P3> v0; List<int[]> f0;
            if (Bends(p)) Refine(c.V, c.F, m / 28.0, cap, out v0, out f0);
            else { v0 = c.V; f0 = c.F; }   // a flat extrusion stays exactly the stored mesh

            // The .01 floor stops a zero or negative size collapsing the mesh.
            double sx = Math.Max(.01, p.Width) / c.W0, sy = Math.Max(.01, p.Depth) / c.D0;
            double sz = Math.Max(.01, p.Height) / c.H0;
            // Scale each AXIS from the profile's own bounding box. Ripple and wing setback are
            // suspended while the mesh is placed and restored afterwards.
            double amp = p.Ripple; double vf = p.WingSetback;
            // This changes p for the caller. The finally block restores both values even if Place
            // throws.
            p.Ripple = 0; p.WingSetback = 0;
            try
            {
                foreach (P3 v in v0)
                {
                    // The fraction of the stored height, clamped to 0..1, is what Place uses to
                    // pick the deformation level.
                    double sc01 = Math.Max(0.0, Math.Min(1.0, v.Z / c.H0));
                    double zz = v.Z * sz;
                    V.Add(MassFormModel.Place(p, new Pt2(v.X * sx, v.Y * sy), sc01, zz));
                }
            }
            finally
            {
                p.Ripple = amp; p.WingSetback = vf;
            }
            // Without bending, this is the stored face list itself, shared with the store.
            F = f0;
        }

        /// <summary>The deformed mesh as a list of triangles.</summary>
        public static List<P3[]> Quads(MassFormParameters p, int cap)
        {
            List<P3> V; List<int[]> F;
            Deformed(p, cap, out V, out F);
            var q = new List<P3[]>(F.Count);
            foreach (int[] f in F) q.Add(new[] { V[f[0]], V[f[1]], V[f[2]] });
            return q;
        }

        /// <summary>
        /// The height a custom shape will actually finish at once deformed.
        /// </summary>
        public static double Top(MassFormParameters p)
        {
            // This is the requested height with a .1 floor, not measured from the mesh.
            return Math.Max(.1, p.Height);
        }

        /// <summary>Overall footprint size after deformation.</summary>
        public static void Extent(MassFormParameters p, out double W, out double D)
        {
            double minx = double.MaxValue, maxx = double.MinValue, miny = double.MaxValue, maxy = double.MinValue;
            foreach (P3[] q in Quads(p, 4000)) foreach (P3 v in q)
            {
                minx = Math.Min(minx, v.X); maxx = Math.Max(maxx, v.X);
                miny = Math.Min(miny, v.Y); maxy = Math.Max(maxy, v.Y);
            }
            // With no vertices the bounds stay inverted, so the requested width and depth are
            // returned instead.
            W = maxx > minx ? maxx - minx : p.Width;
            D = maxy > miny ? maxy - miny : p.Depth;
        }
    }
}
