/*
 * Turns a triangle mesh into a Revit element. MeshFix repairs a Mesh3 before it is built: Clean
 * welds near vertices through a spatial grid and union-find, drops collapsed and repeated faces,
 * flips slivers and then calls SplitPinches, while Check counts open and over-shared edges and
 * Merge joins parts into one mesh. MeshService.Build and BuildColoured refuse empty or oversized
 * meshes, scale and offset the vertices, and inside one transaction pass them through
 * TessellatedShapeBuilder into a DirectShape filed by NewShape, or, on Build's solid branch, a
 * placed family instance. Both show a busy indicator that a finally block hides, and both tag the
 * new element through SettingsStore.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
namespace RevitParametricFacade.Core
{
    // Mesh → Revit element.  One implementation of "build".
    public static class MeshFix
    {
        // Weld vertices that lie within the tolerance, drop collapsed and
        // repeated faces, flip sliver triangles, then split pinched vertices.
        public static Mesh3 Clean(Mesh3 m, double tol = 0.002)
        {
            // A null or faceless mesh comes back as the same instance; otherwise a new Mesh3 is
            // returned and the input's vertex list and face arrays are only read.
            if (m == null || m.F.Count == 0) return m;
            int n = m.V.Count;
            // rep is the union-find parent table, and every vertex starts as its own root.
            int[] rep = new int[n];
            for (int i = 0; i < n; i++) rep[i] = i;
            Func<int, int> find = null!;
            // Path halving: each step points a node at its grandparent, which keeps later lookups
            // short.
            find = x => { while (rep[x] != x) { rep[x] = rep[rep[x]]; x = rep[x]; } return x; };
            var grid = new Dictionary<long, List<int>>();
            // Only the low 21 bits of each cell coordinate are packed, so negative or distant
            // cells can share a key; that only adds candidates, because the distance test below
            // decides each weld.
            long Key(long a, long b, long c) => ((a & 0x1FFFFF) << 42) | ((b & 0x1FFFFF) << 21) | (c & 0x1FFFFF);
            double tol2 = tol * tol;
            for (int i = 0; i < n; i++)
            {
                var p = m.V[i];
                // Cells are tol wide, so any point within tol sits in the same or an adjacent cell
                // and the 27-cell scan finds it; i joins its own bin only after the scan, so each
                // vertex is compared with earlier ones only.
                long gx = (long)Math.Floor(p.X / tol), gy = (long)Math.Floor(p.Y / tol), gz = (long)Math.Floor(p.Z / tol);
                for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                for (long dz = -1; dz <= 1; dz++)
                    if (grid.TryGetValue(Key(gx + dx, gy + dy, gz + dz), out var near))
                        foreach (int j in near)
                        {
                            var o = m.V[j];
                            double ex = p.X - o.X, ey = p.Y - o.Y, ez = p.Z - o.Z;
                            // The larger root is hung under the smaller, so each set's root is its
                            // lowest index and that vertex's position survives. Welding is
                            // transitive: with tol 0.002, points at x = 0, 0.0015 and 0.003 all
                            // become vertex 0 although the ends lie 0.003 apart.
                            if (ex * ex + ey * ey + ez * ez <= tol2)
                            { int ra = find(i), rb = find(j); if (ra != rb) rep[Math.Max(ra, rb)] = Math.Min(ra, rb); }
                        }
                long k3 = Key(gx, gy, gz);
                if (!grid.TryGetValue(k3, out var bin)) bin = grid[k3] = new List<int>();
                bin.Add(i);
            }
            var merged = new Mesh3();
            var idx = new Dictionary<int, int>();
            // New indices are handed out in order of first use by a face, so vertices that no face
            // uses are dropped.
            Func<int, int> map = i => { int r2 = find(i); if (!idx.TryGetValue(r2, out int ni)) { ni = merged.Add(m.V[r2]); idx[r2] = ni; } return ni; };
            var tris = new List<int[]>();
            foreach (var f in m.F)
            {
                int a = map(f[0]), b = map(f[1]), c = map(f[2]);
                // A face with two corners welded together has no area and is removed.
                if (a == b || b == c || c == a) continue;
                tris.Add(new[] { a, b, c });
            }
            // A winding that differs by ROTATION is still the same face.
            // An identical repeat is dropped; a face read round the other
            // way cancels its partner.
            var groups = new Dictionary<string, List<int>>();
            for (int ti = 0; ti < tris.Count; ti++)
            {
                // Sorting a copy makes every winding of the same three corners produce the same
                // key.
                var key = (int[])tris[ti].Clone(); Array.Sort(key);
                string k = key[0] + "," + key[1] + "," + key[2];
                if (!groups.TryGetValue(k, out var g2)) g2 = groups[k] = new List<int>();
                g2.Add(ti);
            }
            var kill = new bool[tris.Count];
            foreach (var grp in groups.Values)
            {
                // Example: a group [1,2,3], [2,3,1], [1,3,2] loses the second as a repeat and the
                // third as a reflection, and the reflection also kills the first, so none of the
                // three survives.
                if (grp.Count < 2) continue;
                var first = tris[grp[0]];
                for (int g = 1; g < grp.Count; g++)
                {
                    var other = tris[grp[g]];
                    bool same = Rot(first, other);
                    kill[grp[g]] = true;               // an identical repeat is always dropped
                    if (!same) kill[grp[0]] = true;    // opposed faces cancel to nothing
                }
            }
            var kept = new List<int[]>(tris.Count);
            for (int ti = 0; ti < tris.Count; ti++) if (!kill[ti]) kept.Add(tris[ti]);
            tris = kept;
            // Sliver flip: a triangle whose height over its longest edge is
            // below half the tolerance swaps that edge with its neighbour's.
            for (int pass = 0; pass < 8; pass++)
            {
                // Keys are directed edges, each mapped to the last triangle that lists it; the
                // table is rebuilt every pass because flips replace triangles.
                var owner = new Dictionary<long, int>();
                Func<int, int, long> edgeKey = (u, w) => ((long)u << 32) | (uint)w;
                for (int ti = 0; ti < tris.Count; ti++)
                    for (int c = 0; c < 3; c++)
                        owner[edgeKey(tris[ti][c], tris[ti][(c + 1) % 3])] = ti;
                int flips = 0;
                var done = new bool[tris.Count];
                for (int ti = 0; ti < tris.Count; ti++)
                {
                    if (done[ti]) continue;
                    int[] t = tris[ti];
                    P3 A = merged.V[t[0]], B = merged.V[t[1]], C = merged.V[t[2]];
                    double ab = D2(A, B), bc = D2(B, C), ca = D2(C, A);
                    double longest = Math.Max(ab, Math.Max(bc, ca));
                    double twice = Cross(A, B, C);
                    // Cross is twice the area and the square root of longest is the longest edge
                    // length, so the ratio is the height over that edge. Example: with tol 0.002
                    // and a longest edge of 1, a triangle flips when twice its area is at most
                    // 0.001.
                    if (longest <= 0 || twice / Math.Sqrt(longest) > tol * 0.5) continue;
                    // e is the index of the longest edge's first corner; ties go to the earlier
                    // edge.
                    int e = ab >= bc && ab >= ca ? 0 : bc >= ca ? 1 : 2;
                    int p0 = t[e], p1 = t[(e + 1) % 3], apexOwn = t[(e + 2) % 3];
                    // The neighbour is found by the reversed edge, so only a triangle wound the
                    // opposite way across that edge qualifies; done keeps a triangle whose entry
                    // in owner is already stale from flipping again this pass.
                    if (!owner.TryGetValue(edgeKey(p1, p0), out int nb) || nb == ti || done[nb]) continue;
                    int[] other = tris[nb];
                    int apex = -1;
                    for (int c = 0; c < 3; c++)
                        if (other[c] != p0 && other[c] != p1) apex = other[c];
                    // An apex equal to this triangle's own would give two faces with the same
                    // corners.
                    if (apex < 0 || apex == apexOwn) continue;
                    // The shared edge p0–p1 is replaced by apex–apexOwn, and both new triangles
                    // keep the winding order of the originals.
                    tris[ti] = new[] { p0, apex, apexOwn };
                    tris[nb] = new[] { apex, p1, apexOwn };
                    done[ti] = done[nb] = true;
                    flips++;
                }
                // Passes stop as soon as one makes no flip, and never exceed 8.
                if (flips == 0) break;
            }
            merged.F = tris;
            // Pinched copies are moved 1.6 times the weld tolerance.
            SplitPinches(merged, tol * 1.6);
            return merged;
        }

        // A vertex shared by two or more fans that touch only at that
        // vertex is split: every fan but the first gets its own copy,
        // nudged horizontally towards that fan by the given step.
        public static int SplitPinches(Mesh3 m, double step)
        {
            // around[v] lists the faces that use v and stays null for vertices no face uses.
            var around = new List<int>[m.V.Count];
            for (int fi = 0; fi < m.F.Count; fi++)
                foreach (int v in m.F[fi])
                {
                    if (around[v] == null) around[v] = new List<int>();
                    around[v].Add(fi);
                }
            int split = 0;
            for (int v = 0; v < around.Length; v++)
            {
                var fan = around[v];
                // A vertex in fewer than four faces is never split.
                if (fan == null || fan.Count < 4) continue;
                var grp = new Dictionary<int, int>();
                foreach (int fi in fan) grp[fi] = fi;
                Func<int, int> root = null;
                // Union-find over face indices with path compression.
                root = x => grp[x] == x ? x : (grp[x] = root(grp[x]));
                var byCorner = new Dictionary<int, List<int>>();
                foreach (int fi in fan)
                    foreach (int c in m.F[fi])
                    {
                        if (c == v) continue;
                        if (!byCorner.TryGetValue(c, out var shared)) byCorner[c] = shared = new List<int>();
                        shared.Add(fi);
                    }
                foreach (var pair in byCorner.Values)
                {
                    // Faces are linked only through an edge from v that exactly two faces share; a
                    // boundary edge (one face) or an edge of three or more faces leaves them in
                    // separate sheets.
                    if (pair.Count != 2) continue;
                    int ra = root(pair[0]), rb = root(pair[1]);
                    if (ra != rb) grp[ra] = rb;
                }
                var sheets = new Dictionary<int, List<int>>();
                foreach (int fi in fan)
                {
                    int r = root(fi);
                    if (!sheets.TryGetValue(r, out var members)) sheets[r] = members = new List<int>();
                    members.Add(fi);
                }
                // One sheet means the faces around v are connected and v stays as it is.
                if (sheets.Count < 2) continue;
                bool firstSheet = true;
                foreach (var sheet in sheets.Values)
                {
                    // The first sheet in the dictionary's enumeration keeps the original vertex.
                    if (firstSheet) { firstSheet = false; continue; }
                    P3 at = m.V[v];
                    double sx = 0, sy = 0; int cnt = 0;
                    foreach (int fi in sheet)
                        foreach (int c in m.F[fi])
                            if (c != v) { sx += m.V[c].X; sy += m.V[c].Y; cnt++; }
                    if (cnt == 0) continue;
                    // The offset points from v to the centroid of the sheet's other corners, in X
                    // and Y only.
                    sx = sx / cnt - at.X; sy = sy / cnt - at.Y;
                    double len = Math.Sqrt(sx * sx + sy * sy);
                    // When that centroid lies straight above or below v there is no horizontal
                    // direction, and the sheet stays on v.
                    if (len < 1e-9) continue;
                    int nv = m.Add(new P3(at.X + sx / len * step, at.Y + sy / len * step, at.Z));
                    foreach (int fi in sheet)
                    {
                        int[] face = m.F[fi];
                        // Face arrays are edited in place, so m.F sees the new vertex at once.
                        for (int k = 0; k < 3; k++) if (face[k] == v) face[k] = nv;
                    }
                    split++;
                }
            }
            // The count of new vertex copies added.
            return split;
        }

        // Any rotation of the winding counts, never a reflection.  A reflection
        // is a different face with the same corners; a rotation is this face.
        static bool Rot(int[] a, int[] b)
        {
            // Tries the three cyclic shifts of b: [1,2,3] matches [3,1,2] at r = 1, while [1,3,2]
            // matches none.
            for (int r = 0; r < 3; r++)
                if (a[0] == b[r] && a[1] == b[(r + 1) % 3] && a[2] == b[(r + 2) % 3]) return true;
            return false;
        }

        /// <summary>
        /// Squared distance, so callers compare lengths without square roots.
        /// </summary>
        static double D2(P3 a, P3 b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z);
        /// <summary>
        /// Returns the length of the cross product of the two edges from a, which is twice the
        /// triangle's area.
        /// </summary>
        static double Cross(P3 a, P3 b, P3 c)
        {
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
            double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
            return Math.Sqrt(cx * cx + cy * cy + cz * cz);
        }

        public static void Check(Mesh3 m, out int open, out int nonManifold)
        {
            var edges = new Dictionary<long, int>();
            foreach (var f in m.F)
                for (int i = 0; i < 3; i++)
                {
                    // Ordering the two ends makes both windings of an edge share one key.
                    long a = Math.Min(f[i], f[(i + 1) % 3]), b = Math.Max(f[i], f[(i + 1) % 3]);
                    long k = (a << 32) | (uint)b;
                    edges[k] = (edges.TryGetValue(k, out var c) ? c : 0) + 1;
                }
            open = 0; nonManifold = 0;
            // Edges used once are open, edges used more than twice are non-manifold, and edges
            // used exactly twice count in neither; a lone triangle gives open = 3.
            foreach (var c in edges.Values) { if (c == 1) open++; else if (c > 2) nonManifold++; }
        }

        // Concatenate meshes into one, offsetting each part's face indices.
        public static Mesh3 Merge(IEnumerable<Mesh3> parts)
        {
            var o = new Mesh3();
            foreach (var m in parts)
            {
                if (m == null) continue;
                // off is the vertex count before this part, so its face indices shift past all
                // earlier vertices.
                int off = o.V.Count;
                o.V.AddRange(m.V);
                foreach (var f in m.F) o.F.Add(new[] { f[0] + off, f[1] + off, f[2] + off });
            }
            return o;
        }
    }

    public static class MeshService
    {
        const double Ft = 3.280839895013123;
        /// <summary>
        /// Both builders refuse meshes above MaxTriangles faces; SolidLimit is the face count up to
        /// which a solid is considered.
        /// </summary>
        public const int MaxTriangles = 12000, SolidLimit = 4000;

        /// <summary>
        /// Exact, case-sensitive match on the model name.
        /// </summary>
        static bool Organic(string name) => name == "Person" || name == "Car";

        // Where the element is filed, and therefore whether Revit needs
        // the space around it cut away.  Generic Model is an opening-
        // cutting category; Entourage is one Revit never cuts.
        static DirectShape NewShape(Document doc, string name)
        {
            // If the Entourage element cannot be made, the error is logged and the shape falls
            // back to Generic Model.
            if (Organic(name))
                try { return DirectShape.CreateElement(doc, new ElementId(RevitEnums.Cat("OST_Entourage"))); }
                catch (Exception ex) { Log.Write("image to 3D entourage: " + ex.Message); }
            return DirectShape.CreateElement(doc, new ElementId(RevitEnums.GenericModelCategory));
        }

        public static Element Build(Document doc, Mesh3 m, string name, string material,
                                    XYZ at, List<MaterialInfo> mats, out string info)
        {
            info = null;
            // Both checks throw before Busy.Show, so a refused mesh never shows the indicator.
            if (m.F.Count == 0) throw new InvalidOperationException("The model came back empty.");
            if (m.F.Count > MaxTriangles)
                throw new InvalidOperationException("The model is too heavy for Revit (" + m.F.Count + " triangles). Choose a lower detail.");
            Busy.Show("Pelvatra is building the model...");
            try
            {
            var pts = new XYZ[m.V.Count];
            // Each coordinate is multiplied by Ft and then offset by at; pts keeps m.V's order, so
            // face indices apply to it unchanged.
            for (int i = 0; i < pts.Length; i++) pts[i] = at.Add(new XYZ(m.V[i].X * Ft, m.V[i].Y * Ft, m.V[i].Z * Ft));
            // Organic models stay on the DirectShape path.
            bool wantSolid = m.F.Count <= SolidLimit && !Organic(name);
            wantSolid = false;   // the open mesh is always built; the
                                 // solid-first path is switched off.
            Log.Write("image to 3D: building " + name + ", " + m.F.Count + " triangles, " + (wantSolid ? "solid first" : "mesh"));
            // With solidOnly true, Shape returns a Solid or null, never a mesh.
            Solid solid = wantSolid ? Shape(pts, m.F, true) as Solid : null;
            if (solid != null)
            {
                var mat = Mat(mats, material);
                var slot = new FamilyKit.Slot("Model Material", mat) { Merge = false };
                slot.Solids.Add(solid);
                int joined;
                // The solid goes into a new family named from the sanitised model name and a
                // stamp, and an instance is then placed at the origin and tagged in its own
                // transaction.
                var fam = FamilyKit.Build(doc, false, "Pelvatra Object - " + FamilyKit.Sanitize(name) + " - " + FamilyKit.Stamp(),
                                          new List<FamilyKit.Slot> { slot }, null, out joined);
                using (var t = new Transaction(doc, "Pelvatra - place model"))
                {
                    Quiet.Apply(t); t.Start();
                    var inst = FamilyKit.PlaceAtOrigin(doc, fam);
                    SettingsStore.Save(inst, new PelvatraRecord { Kind = "Model", Settings = name });
                    t.Commit();
                    info = m.F.Count + " triangles · Generic Model family (material: Edit Type > Model Material).";
                    return inst;
                }
            }
            var shapes = new List<GeometryObject>();
            ElementId matId = ElementId.InvalidElementId;
            // Material, geometry and the DirectShape share one transaction; a throw before Commit
            // leaves it uncommitted, and disposing an uncommitted Revit transaction rolls it back.
            using (var t = new Transaction(doc, "Pelvatra - place model"))
            {
                Quiet.Apply(t); t.Start();
                try
                {
                    // If the material cannot be made, the failure is swallowed and matId stays
                    // invalid, so the faces carry no material.
                    var em = FamilyKit.EnsureMaterial(doc, material, Mat(mats, material));
                    if (em != null) matId = em;
                }
                catch { }
                var geom = Shape(pts, m.F, false, matId);
                // Shape returns null when the builder throws or yields nothing usable.
                if (geom == null) throw new InvalidOperationException("Revit could not read the mesh.");
                shapes.Add(geom);
                var ds = NewShape(doc, name);
                ds.ApplicationId = "Pelvatra"; ds.ApplicationDataId = "ImageTo3D";
                ds.SetShape(shapes);
                // A rejected name is ignored and the element keeps its default name.
                try { ds.Name = "Pelvatra " + name; } catch { }
                SettingsStore.Save(ds, new PelvatraRecord { Kind = "Model", Settings = name });
                t.Commit();
                info = m.F.Count + " triangles · Generic Model (open mesh).";
                return ds;
            }
            }
            finally { Busy.Hide(); }
        }

        // Builds with one material per slot: each triangle takes the
        // material of the slot it is assigned to.
        public static Element BuildColoured(Document doc, Mesh3 m, string name,
                                            int[] faceSlot, List<MaterialInfo> slotMats,
                                            XYZ at, out string info)
        {
            info = null;
            if (m.F.Count == 0) throw new InvalidOperationException("The model came back empty.");
            if (m.F.Count > MaxTriangles)
                throw new InvalidOperationException("The model is too heavy for Revit (" + m.F.Count + " triangles). Choose a lower detail.");
            Busy.Show("Pelvatra is building the model with its materials...");
            try
            {
            var pts = new XYZ[m.V.Count];
            for (int i = 0; i < pts.Length; i++) pts[i] = at.Add(new XYZ(m.V[i].X * Ft, m.V[i].Y * Ft, m.V[i].Z * Ft));
            using (var t = new Transaction(doc, "Pelvatra - place model"))
            {
                Quiet.Apply(t); t.Start();
                // One material per slot, created now, inside this transaction.
                var ids = new ElementId[slotMats.Count];
                var used = new List<string>();
                for (int i = 0; i < ids.Length; i++)
                {
                    ids[i] = ElementId.InvalidElementId;
                    try
                    {
                        var mid = FamilyKit.EnsureMaterial(doc, slotMats[i].Name, slotMats[i]);
                        if (mid != null) { ids[i] = mid; used.Add(slotMats[i].Name); }
                    }
                    catch { }
                }
                GeometryObject single = null;
                // Same rule as Build: organic stays on the DirectShape path.
                bool wantSolid = m.F.Count <= SolidLimit && !Organic(name);
                wantSolid = false;   // the open mesh is always built; the
                                     // solid-first path is switched off.
                Log.Write("image to 3D: building " + name + " with colours, " + m.F.Count + " triangles, " + (wantSolid ? "solid first" : "mesh"));
                // The loop runs once with true when wantSolid holds and otherwise not at all,
                // leaving single null.
                foreach (bool want in (wantSolid ? new[] { true } : new bool[0]))
                {
                    try
                    {
                        var tb = new TessellatedShapeBuilder();
                        tb.OpenConnectedFaceSet(want);
                        for (int i = 0; i < m.F.Count; i++)
                        {
                            var f = m.F[i];
                            var a = pts[f[0]]; var b = pts[f[1]]; var c = pts[f[2]];
                            // TessellatedFace rejects a triangle whose vertices
                            // collapse together, so such slivers are skipped.
                            if (a.DistanceTo(b) < 0.0026 || b.DistanceTo(c) < 0.0026 || c.DistanceTo(a) < 0.0026) continue;
                            // Faces beyond faceSlot's length take slot 0, and a slot outside ids
                            // gets no material here.
                            int slot = faceSlot != null && i < faceSlot.Length ? faceSlot[i] : 0;
                            tb.AddFace(new TessellatedFace(new List<XYZ> { a, b, c },
                                slot >= 0 && slot < ids.Length ? ids[slot] : ElementId.InvalidElementId));
                        }
                        tb.CloseConnectedFaceSet();
                        tb.Target = want ? RevitEnums.TsbTargetSolid : RevitEnums.TsbTargetAny;
                        tb.Fallback = want ? RevitEnums.TsbFallbackAbort : RevitEnums.TsbFallbackMesh;
                        tb.Build();
                        var result = tb.GetBuildResult();
                        foreach (GeometryObject go in result.GetGeometricalObjects())
                            if (go is Solid s && s.Volume > 1e-6) { single = s; break; }
                            else if (!want && go != null) { single = go; break; }
                    }
                    catch { }
                    if (single != null) break;
                }
                var shapes = new List<GeometryObject>();
                // A solid is kept whole; anything else is rebuilt as one mesh per material slot.
                if (single is Solid) shapes.Add(single);
                else shapes = MeshesBySlot(pts, m.F, faceSlot, ids);
                // If no slot produced a mesh, a non-solid result from the builder loop is used
                // instead.
                if (shapes.Count == 0 && single != null) shapes.Add(single);
                if (shapes.Count == 0) throw new InvalidOperationException("Revit could not read the mesh.");
                var ds = NewShape(doc, name);
                ds.ApplicationId = "Pelvatra"; ds.ApplicationDataId = "ImageTo3D";
                ds.SetShape(shapes);
                try { ds.Name = "Pelvatra " + name; } catch { }
                SettingsStore.Save(ds, new PelvatraRecord { Kind = "Model", Settings = name });
                t.Commit();
                // Reports the face count and the materials actually created, not the slots
                // requested.
                info = m.F.Count + " triangles · " + used.Count + " materials: " + string.Join(", ", used.ToArray());
                Log.Write("image to 3D: " + info + " · " + shapes.Count + " shapes");
                return ds;
            }
            }
            finally { Busy.Hide(); }
        }

        // One mesh per material slot.
        static List<GeometryObject> MeshesBySlot(XYZ[] pts, List<int[]> faces, int[] faceSlot, ElementId[] ids)
        {
            var shapes = new List<GeometryObject>();
            // At least one slot is built, so with no materials every face goes into one mesh with
            // an invalid material id.
            int slots = Math.Max(1, ids.Length);
            for (int s = 0; s < slots; s++)
            {
                try
                {
                    var tb = new TessellatedShapeBuilder();
                    tb.OpenConnectedFaceSet(false);
                    int n = 0;
                    for (int i = 0; i < faces.Count; i++)
                    {
                        int slot = faceSlot != null && i < faceSlot.Length ? faceSlot[i] : 0;
                        // Out-of-range slot numbers fold into slot 0, so every face lands in some
                        // slot.
                        if (slot < 0 || slot >= slots) slot = 0;
                        if (slot != s) continue;
                        var f = faces[i];
                        var a = pts[f[0]]; var b = pts[f[1]]; var c = pts[f[2]];
                        if (a.DistanceTo(b) < 0.0026 || b.DistanceTo(c) < 0.0026 || c.DistanceTo(a) < 0.0026) continue;
                        tb.AddFace(new TessellatedFace(new List<XYZ> { a, b, c },
                            s < ids.Length ? ids[s] : ElementId.InvalidElementId));
                        n++;
                    }
                    tb.CloseConnectedFaceSet();
                    // The face set is closed before this check, and a slot with no usable face
                    // adds no shape.
                    if (n == 0) continue;
                    tb.Target = RevitEnums.TsbTargetMesh;
                    tb.Fallback = RevitEnums.TsbFallbackSalvage;
                    tb.Build();
                    foreach (GeometryObject go in tb.GetBuildResult().GetGeometricalObjects())
                        if (go != null) shapes.Add(go);
                }
                catch (Exception ex) { Log.Write("image to 3D slot " + s + ": " + ex.Message); }
            }
            return shapes;
        }

        static GeometryObject Shape(XYZ[] pts, List<int[]> faces, bool solidOnly)
        {
            // Builds without a material on the faces.
            return Shape(pts, faces, solidOnly, ElementId.InvalidElementId);
        }

        static GeometryObject Shape(XYZ[] pts, List<int[]> faces, bool solidOnly, ElementId mat)
        {
            try
            {
                var tb = new TessellatedShapeBuilder();
                // solidOnly sets both the face set's solid flag and, below, a solid target that
                // aborts rather than falling back.
                tb.OpenConnectedFaceSet(solidOnly);
                foreach (var f in faces)
                {
                    var a = pts[f[0]]; var b = pts[f[1]]; var c = pts[f[2]];
                    if (a.DistanceTo(b) < 0.0026 || b.DistanceTo(c) < 0.0026 || c.DistanceTo(a) < 0.0026) continue;
                    tb.AddFace(new TessellatedFace(new List<XYZ> { a, b, c }, mat));
                }
                tb.CloseConnectedFaceSet();
                tb.Target = solidOnly ? RevitEnums.TsbTargetSolid : RevitEnums.TsbTargetMesh;
                tb.Fallback = solidOnly ? RevitEnums.TsbFallbackAbort : RevitEnums.TsbFallbackSalvage;
                tb.Build();
                var res = tb.GetBuildResult();
                foreach (GeometryObject o in res.GetGeometricalObjects())
                {
                    if (o is Solid s && s.Volume > 1e-6) return s;   // a connected Solid
                    if (!solidOnly && o != null) return o;           // else the connected Mesh
                }
            }
            catch { }
            return null;
        }

        // A named library material, or a fall-back colour.
        static MaterialInfo Mat(List<MaterialInfo> mats, string name)
        {
            // An empty name or the default label yields no material at all.
            if (string.IsNullOrEmpty(name) || name == "By Category (default)") return null;
            if (mats != null) foreach (var m in mats) if (m.Name == name) return m;
            // Lookup runs from the supplied list by exact name, to the catalog, to a new
            // MaterialInfo built from the name and three values of 200.
            return MaterialCatalog.FindPelvatra(name) ?? new MaterialInfo(name, 200, 200, 200, false);
        }
    }
}
