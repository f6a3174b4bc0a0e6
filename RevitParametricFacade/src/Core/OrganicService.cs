/*
 * Builds an organic canopy as one Revit family. The model's meshes, prisms, beams, tubes, tiles
 * and mullions become solids, scaled by Ft and offset by the base point. Each solid goes into one
 * of three material slots, and FamilyKit builds one family from them. A piece that throws or
 * yields nothing is counted in failed and skipped, and the total comes back through info. Meshes
 * are split into connected pieces and shelled together first, then one by one; Perf is a separate
 * stopwatch that logs phase timings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// THE HOME OF THE ORGANIC FORM: placing one. The result is one family whose
    /// surfaces are tessellated or extruded pieces, whose beams and mullions are
    /// rectangular members and whose struts are lofted tapering tubes.
    /// </summary>
    public static class OrganicService
    {
        public const string KindOrganic = "Organic";
        public const string Prefix = "Pelvatra Canopy - ";
        /// <summary>
        /// Turns metres into feet, since 0.3048 m is one foot; every model length and coordinate
        /// passes through it before reaching the Revit API.
        /// </summary>
        const double Ft = 1.0 / 0.3048;

        // ──────────────────────────────────────────────────────────────────────────
        // PLACE
        // ──────────────────────────────────────────────────────────────────────────

        public static FamilyInstance Build(Document doc, OrganicParameters p, List<MaterialInfo> mats, out string info)
        {
            info = null;
            Busy.Show("Pelvatra is calculating the canopy...");
            // Solves the whole form once; every loop below only converts what this result already
            // holds.
            OrganicResult g = OrganicModel.BuildShared(p);
            // The base is used as given, not scaled by Ft, and X adds it after scaling each model
            // point.
            XYZ o = new XYZ(p.BaseX, p.BaseY, p.BaseZ);
            // Shared counter of skipped pieces, passed by ref into MeshSolids and added to by
            // every fallback below.
            int failed = 0;

            var main = new List<Solid>();
            var second = new List<Solid>();
            var frame = new List<Solid>();

            foreach (var m in g.Main) main.AddRange(MeshSolids(m, o, ref failed));
            foreach (var m in g.Second) second.AddRange(MeshSolids(m, o, ref failed));
            foreach (var m in g.Structure) frame.AddRange(MeshSolids(m, o, ref failed));

            // exact prisms, lofted between their two outlines
            foreach (var pr in g.MainPrisms) { var s = Loft(pr, o); if (s != null) main.Add(s); else failed++; }
            foreach (var pr in g.StructurePrisms) { var s = Loft(pr, o); if (s != null) frame.Add(s); else failed++; }
            foreach (var pr in g.SecondPrisms) { var s = Loft(pr, o); if (s != null) second.Add(s); else failed++; }
            // beams in real size, along their solved axis, oriented by their solved up
            foreach (var b in g.Beams)
            {
                try
                {
                    // Width and depth are floored at 0.01 before conversion, so a zero-size beam
                    // still gets a usable cross-section.
                    var s = FamilyKit.Beam(X(b.A, o), X(b.B, o), new XYZ(b.Up.X, b.Up.Y, b.Up.Z), Math.Max(0.01, b.W) * Ft, Math.Max(0.01, b.D) * Ft);
                    // Slot 0 goes to main and 1 to second; any other value lands in frame.
                    if (s != null) (b.Slot == 0 ? main : b.Slot == 1 ? second : frame).Add(s);
                }
                catch { failed++; }
            }
            // struts in real size, tapering
            foreach (var t in g.Tubes)
            {
                var s = Tube(t, o);
                if (s != null) frame.Add(s); else failed++;
            }
            // panels in REAL size: each one's face outline, flattened into its own
            // plane and extruded across it; a mesh is the fallback.
            foreach (var t in g.Tiles)
            {
                try
                {
                    // Averages the outer vertices to get the tile centroid; the scale after the
                    // loop runs once, so four corners summing to (4,8,0) give (1,2,0).
                    P3 c = new P3(0, 0, 0);
                    foreach (var v in t.Outer) c = c + v; c = c * (1.0 / t.Outer.Count);
                    XYZ n = new XYZ(t.N.X, t.N.Y, t.N.Z).Normalize();
                    // Projects a point onto the plane through the centroid with normal N by
                    // removing its offset along N, then converts it to Revit coordinates, so a
                    // slightly warped outline becomes planar before it is extruded.
                    Func<P3, XYZ> dn = q => { P3 d = q - c; double dd = d.X * t.N.X + d.Y * t.N.Y + d.Z * t.N.Z; return X(q - t.N * dd, o); };
                    List<XYZ> outer = new List<XYZ>();
                    foreach (var v in t.Outer) outer.Add(dn(v));
                    List<CurveLoop> loops = new List<CurveLoop> { FamilyKit.Loop(outer, n, true) };
                    // The hole loop is built with the opposite orientation flag to the outer loop,
                    // so it cuts an opening instead of adding a second face.
                    if (t.Hole != null) { List<XYZ> hv = new List<XYZ>(); foreach (var v in t.Hole) hv.Add(dn(v)); loops.Add(FamilyKit.Loop(hv, n, false)); }
                    // Extrudes against the normal by the tile thickness, with a floor of 0.01 m,
                    // so the outline stays on the outer face.
                    Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(loops, n.Negate(), Math.Max(0.01, t.T) * Ft);
                    if (s != null) main.Add(s); else failed++;
                }
                catch
                {
                    // Any exception in the planar path falls back to the tile's mesh; if that also
                    // throws, the tile counts as one failure.
                    try { main.AddRange(MeshSolids(OrganicModel.TileMesh(t), o, ref failed)); } catch { failed++; }
                }
            }
            // mullions as thin rectangular members along their segments
            foreach (var s in g.Mullions)
            {
                try
                {
                    XYZ a = X(s.A, o), bb = X(s.B, o);
                    // Unlike beams, mullions ignore any per-segment size and pass two fixed
                    // lengths that are already in feet, so they are not scaled by Ft.
                    Solid t = FamilyKit.Beam(a, bb, new XYZ(s.Up.X, s.Up.Y, s.Up.Z), 0.32808398950131235, 0.5905511811023622);
                    if (t != null) frame.Add(t);
                }
                catch { failed++; }
            }

            bool direct = false;
            var s1 = new FamilyKit.Slot("Canopy Material", Mat(mats, p.MainMaterial)); s1.Solids.AddRange(main);
            var s2 = new FamilyKit.Slot(p.Kind == OrganicKind.EtfeCushions ? "Cushion Material" : "Glass Material", Mat(mats, p.SecondMaterial)); s2.Solids.AddRange(second);
            var s3 = new FamilyKit.Slot("Structure Material", Mat(mats, p.StructureMaterial)); s3.Solids.AddRange(frame);
            // each slot keeps its solids separate; none are merged
            s1.Merge = s2.Merge = s3.Merge = false;
            // FamilyKit reports its own count of pieces it could not build through be; that count
            // is added to failed below.
            Family fam = FamilyKit.Build(doc, direct, Prefix + p.Kind + " - " + FamilyKit.Stamp(), new List<FamilyKit.Slot> { s1, s2, s3 }, null, out int be);
            failed += be;
            if (failed > 0) info = failed + " small pieces could not be built and were skipped.";

            // Placement and the stored settings share one transaction, so the record is committed
            // with the instance; if anything throws before Commit, disposing the started
            // transaction rolls it back.
            using (Transaction t = new Transaction(doc, "Pelvatra - place organic form"))
            {
                Quiet.Apply(t); t.Start();
                FamilyInstance fi = FamilyKit.PlaceAtOrigin(doc, fam);
                // Stores the serialized parameters on the instance under the Organic kind.
                SettingsStore.Save(fi, new PelvatraRecord { Kind = KindOrganic, Settings = SettingsStore.Serialize(p) });
                t.Commit();
                return fi;
            }
        }

        /// <summary>
        /// Scales a model point by Ft and then adds b as it is.
        /// </summary>
        static XYZ X(P3 q, XYZ b) { return b.Add(new XYZ(q.X * Ft, q.Y * Ft, q.Z * Ft)); }

        static MaterialInfo Mat(List<MaterialInfo> mats, string name)
        {
            // The default entry and an empty name both return null, leaving the slot on its
            // category material.
            if (string.IsNullOrEmpty(name) || name == "By Category (default)") return null;
            // The caller's list is searched first by exact name, then the catalog; only if both
            // miss is an unsaved MaterialInfo made.
            if (mats != null) foreach (var m in mats) if (m.Name == name) return m;
            return MaterialCatalog.FindPelvatra(name) ?? new MaterialInfo(name, 200, 200, 200, false); // unsaved: usable, unlisted
        }

        // ──────────────────────────────────────────────────────────────────────────
        // GEOMETRY - a vertex-and-face model turns into real solids
        // ──────────────────────────────────────────────────────────────────────────

        public static List<Solid> MeshSolids(Mesh3 m, XYZ b, ref int failed)
        {
            var all = new List<Solid>();

            // Split the mesh into its connected pieces (union-find over the face
            // corners). All pieces are first shelled together; if that fails, each
            // piece is shelled on its own so one bad piece does not lose the rest.
            var parent = new int[m.V.Count];
            // Union-find over vertex indices: every vertex starts as its own root.
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            Func<int, int> find = null;
            // Path halving points each visited node at its grandparent, keeping later lookups
            // short.
            find = x => { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };
            // Only the first three corners of each face are read, so faces are taken as triangles;
            // uniting them puts every vertex of a face under one root.
            foreach (var f in m.F) { int a = find(f[0]), bb = find(f[1]), c = find(f[2]); parent[find(bb)] = a; parent[find(c)] = a; }
            var comps = new Dictionary<int, List<int[]>>();
            foreach (var f in m.F)
            {
                // After all unions, a face's first corner gives its component root, which groups
                // faces by connected piece.
                int r = find(f[0]);
                List<int[]> l;
                if (!comps.TryGetValue(r, out l)) comps[r] = l = new List<int[]>();
                l.Add(f);
            }
            // Every vertex is converted once here and shared by index across all pieces.
            var pts0 = new XYZ[m.V.Count];
            for (int i = 0; i < pts0.Length; i++) pts0[i] = X(m.V[i], b);

            // With a single piece the combined attempt is skipped, since it would be the same as
            // the per-piece pass; a mesh with no faces returns an empty list.
            if (comps.Count > 1)
            {
                var sub = Shells(pts0, new List<List<int[]>>(comps.Values));
                if (sub != null && sub.Count > 0) return sub;
            }

            int cd = 0;
            foreach (var fl in comps.Values)
            {
                // Progress text is updated every 20th piece.
                if (++cd % 20 == 0) Busy.Step("Building canopy surface  " + cd + " / " + comps.Count);
                // A piece that yields no solid counts as one failure; the other pieces are still
                // kept.
                var s = Shell(pts0, fl);
                if (s != null) all.Add(s); else failed++;
            }
            return all;
        }

        static List<Solid> Shells(XYZ[] pts, List<List<int[]>> pieces)
        {
            try
            {
                var tsb = new TessellatedShapeBuilder();
                ElementId mat = ElementId.InvalidElementId;
                foreach (var pieceFaces in pieces)
                {
                    // Each piece gets its own face set inside one builder, so all pieces are built
                    // in one call.
                    tsb.OpenConnectedFaceSet(true);
                    foreach (var t in pieceFaces)
                    {
                        XYZ a = pts[t[0]], bb = pts[t[1]], c = pts[t[2]];
                        // A triangle with any edge shorter than 0.003 ft is dropped before it
                        // reaches the builder.
                        if (a.DistanceTo(bb) < 0.003 || bb.DistanceTo(c) < 0.003 || c.DistanceTo(a) < 0.003) continue;
                        tsb.AddFace(new TessellatedFace(new List<XYZ> { a, bb, c }, mat));
                    }
                    tsb.CloseConnectedFaceSet();
                }
                tsb.Target = RevitEnums.TsbTargetSolid;
                // Abort fallback means a piece that cannot close as a solid gives no result at
                // all, never a loose mesh.
                tsb.Fallback = RevitEnums.TsbFallbackAbort;
                tsb.Build();
                TessellatedShapeBuilderResult rr = tsb.GetBuildResult();
                var outs = new List<Solid>();
                foreach (GeometryObject go in rr.GetGeometricalObjects())
                {
                    Solid s = go as Solid;
                    // Solids of volume 1e-6 cubic feet or less are dropped as empty.
                    if (s != null && s.Volume > 1e-6) outs.Add(s);
                }
                return outs; // empty or null: each piece then stands on its own
            }
            catch { return null; }
        }

        /// <summary>
        /// Shells one piece and returns its first solid above the volume floor, or null on failure
        /// or when none remains.
        /// </summary>
        static Solid Shell(XYZ[] pts, List<int[]> faces)
        {
            try
            {
                var tsb = new TessellatedShapeBuilder();
                tsb.OpenConnectedFaceSet(true);
                ElementId mat = ElementId.InvalidElementId;
                foreach (var t in faces)
                {
                    XYZ a = pts[t[0]], b = pts[t[1]], c = pts[t[2]];
                    if (a.DistanceTo(b) < 0.003 || b.DistanceTo(c) < 0.003 || c.DistanceTo(a) < 0.003) continue; // degenerate
                    tsb.AddFace(new TessellatedFace(new List<XYZ> { a, b, c }, mat));
                }
                tsb.CloseConnectedFaceSet();
                tsb.Target = RevitEnums.TsbTargetSolid;
                tsb.Fallback = RevitEnums.TsbFallbackAbort;
                tsb.Build();
                TessellatedShapeBuilderResult res = tsb.GetBuildResult();
                foreach (GeometryObject go in res.GetGeometricalObjects())
                {
                    Solid s = go as Solid;
                    if (s != null && s.Volume > 1e-6) return s;
                }
            }
            catch { }
            return null;
        }

        static Solid Loft(Prism3 pr, XYZ b)
        {
            try
            {
                var A = new List<XYZ>(); var B = new List<XYZ>();
                foreach (var p in pr.A) A.Add(X(p, b));
                foreach (var p in pr.B) B.Add(X(p, b));
                // Lofts straight from the first outline to the second; both must be closed
                // polygons that the API can pair up.
                return GeometryCreationUtilities.CreateLoftGeometry(new List<CurveLoop> { PolyLoop(A), PolyLoop(B) },
                    new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
            }
            catch { return null; }
        }

        static CurveLoop PolyLoop(List<XYZ> pts)
        {
            // FamilyKit.Clean runs on the points before the loop is built; the modulo index closes
            // the loop from the last point back to the first.
            var p = FamilyKit.Clean(pts); var l = new CurveLoop();
            for (int i = 0; i < p.Count; i++) l.Append(Line.CreateBound(p[i], p[(i + 1) % p.Count]));
            return l;
        }

        public static Solid Tube(Tube3 t, XYZ b)
        {
            try
            {
                XYZ a = X(t.A, b), c = X(t.B, b);
                XYZ d = c.Subtract(a); double len = d.GetLength();
                // Struts shorter than 0.05 ft return null, which the caller counts as a failure.
                if (len < 0.05) return null;
                d = d.Normalize();
                // Radii are floored at 0.02 m, so a zero radius still gives a loftable circle.
                double r0 = Math.Max(0.02, t.R0) * Ft, r1 = Math.Max(0.02, t.R1) * Ft;
                // the start is pulled back by at most 60% of its radius or 20% of the
                // length, so struts meeting at a joint overlap.
                a = a.Subtract(d.Multiply(Math.Min(r0 * 0.6, len * 0.2)));
                // Z cross d nears zero when the axis is almost vertical, so from |d.Z| ≥ 0.95 the
                // X axis is used; for d = (0,0,1) this gives −Y.
                XYZ ux = Math.Abs(d.Z) < 0.95 ? XYZ.BasisZ.CrossProduct(d).Normalize() : XYZ.BasisX.CrossProduct(d).Normalize();
                XYZ uy = d.CrossProduct(ux).Normalize();
                // Both end circles share ux and uy, so their arc seams line up along the axis.
                return GeometryCreationUtilities.CreateLoftGeometry(new List<CurveLoop> { Circle(a, r0, ux, uy), Circle(c, r1, ux, uy) },
                    new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
            }
            catch { return null; }
        }

        // TWO ARCS, never one: a loop that retraces itself is not a closed face and
        // Revit refuses to loft it.
        static CurveLoop Circle(XYZ c, double r, XYZ ux, XYZ uy)
        {
            var l = new CurveLoop();
            l.Append(Arc.Create(c, r, 0, Math.PI, ux, uy));
            l.Append(Arc.Create(c, r, Math.PI, 2 * Math.PI, ux, uy));
            return l;
        }
    }

    /// <summary>
    /// Collects named phase durations for one timed task and logs them in one line.
    /// </summary>
    public sealed class Perf
    {
        readonly Stopwatch sw = Stopwatch.StartNew();
        readonly StringBuilder sb = new StringBuilder();
        long last = 0;
        readonly string what;
        public Perf(string what) { this.what = what; }
        /// <summary>
        /// Records time since the previous mark; last starts at 0, so the first phase counts from
        /// construction.
        /// </summary>
        public void Mark(string phase, string detail = null)
        {
            long now = sw.ElapsedMilliseconds;
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(phase).Append(' ').Append(now - last).Append(" ms");
            if (!string.IsNullOrEmpty(detail)) sb.Append(" (").Append(detail).Append(')');
            last = now;
        }
        public void Done()
        {
            // The total is measured from construction, so it includes time after the last mark.
            Log.Write("timing " + what + ": " + sb + " | total " + sw.ElapsedMilliseconds + " ms");
        }
    }
}
