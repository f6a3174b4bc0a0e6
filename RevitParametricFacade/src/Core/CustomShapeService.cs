/*
 * Converts a picked element's solid geometry into a welded triangle mesh in metres, and writes a
 * reshaped mesh back as a Generic Model DirectShape. Read walks the element's fine-detail
 * geometry, triangulating solid faces, taking meshes as they are and recursing into instances. It
 * then checks the triangle count, finds a base point at the footprint centre and hands the corners
 * to CustomShapes.Weld. Build takes the deformed mesh from CustomShapes.Deformed and moves it onto
 * the stored base point in feet. Inside one transaction it tries a solid and then a mesh, sets the
 * material, and can delete the source element.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Read a picked Revit shape (a mass, a Generic Model, anything with
    /// solid geometry) as a welded triangle mesh, and write the reshaped
    /// form back as a Generic Model.
    /// </summary>
    public static class CustomShapeService
    {
        /// <summary>
        /// M turns Revit feet into metres, and Ft turns metres back into feet.
        /// </summary>
        private const double M = 0.3048;
        private const double Ft = 1.0 / 0.3048;

        /// <summary>The element's triangles in metres, plus the footprint
        /// centre the builder will seat the shape on.</summary>
        public static CustomMesh Read(Element e, out XYZ basePt)
        {
            basePt = XYZ.Zero;
            // A flat corner list: each run of three entries is one triangle.
            var tris = new List<P3>();
            Action<Mesh> add = m =>
            {
                if (m == null) return;
                for (int i = 0; i < m.NumTriangles; i++)
                {
                    MeshTriangle t = m.get_Triangle(i);
                    for (int k = 0; k < 3; k++)
                    {
                        XYZ v = t.get_Vertex(k);
                        tris.Add(new P3(v.X * M, v.Y * M, v.Z * M));
                    }
                }
            };
            // Declared as null first so that the lambda can call itself for nested geometry
            // instances.
            Action<GeometryObject> keep = null;
            keep = go =>
            {
                if (go is Solid so)
                {
                    // Solids whose volume is near zero, or whose volume cannot be read, are
                    // skipped.
                    try { if (so.Volume <= 1e-9) return; } catch { return; }
                    foreach (Face f in so.Faces)
                    {
                        // A face that fails to triangulate is skipped on its own, and the rest of
                        // the solid is kept.
                        try { add(f.Triangulate(0.5)); } catch { }
                    }
                }
                else if (go is Mesh mesh) add(mesh);
                else if (go is GeometryInstance gi)
                {
                    try { foreach (GeometryObject g in gi.GetInstanceGeometry()) keep(g); }
                    catch { }
                }
            };

            GeometryElement ge = null;
            try { ge = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }); }
            catch { }
            if (ge != null) foreach (GeometryObject go in ge) keep(go);

            // Fewer than 12 corners (under four triangles) cannot form a closed body and are
            // rejected.
            if (tris.Count < 12)
                throw new InvalidOperationException(
                    "This element has no 3D body Pelvatra can reshape. Pick a Generic Model (or a mass) with a solid shape.");
            // The limit of 180000 corners is 60000 triangles.
            if (tris.Count > 180000)
                throw new InvalidOperationException(
                    "This shape is too detailed to reshape (" + (tris.Count / 3).ToString("#,0") +
                    " triangles). Pick a simpler Generic Model.");

            double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue, z0 = double.MaxValue;
            foreach (P3 p in tris)
            {
                x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X);
                y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y);
                z0 = Math.Min(z0, p.Z);
            }
            // For example, x from 0 to 2 m, y from −1 to 1 m and lowest z 0.5 m give a base point
            // of (1, 0, 0.5) m, converted to feet.
            basePt = new XYZ((x0 + x1) / 2 * Ft, (y0 + y1) / 2 * Ft, z0 * Ft);

            string name = e.Name;
            // Family instances are named "family : type". Other elements keep their own name.
            try { if (e is FamilyInstance fi && fi.Symbol != null) name = fi.Symbol.FamilyName + " : " + e.Name; }
            catch { }
            return CustomShapes.Weld(tris, name);
        }

        /// <summary>Reshape the current mass's chosen custom shape and write the
        /// result as its own Generic Model - the original is left untouched,
        /// unless replacing is on and a source was picked.</summary>
        public static Element Build(Document doc, MassFormParameters p, List<MaterialInfo> mats,
            out string info)
        {
            info = null;
            CustomShapes.Deformed(p, 40000, out List<P3> wv, out List<int[]> wt);
            if (wt.Count == 0)
                throw new InvalidOperationException("Pick your shape in Revit first (Your own shape).");

            // The deformed vertices are in metres relative to the base point stored in p, so they
            // are converted to feet and added to it.
            XYZ c = new XYZ(p.BaseX, p.BaseY, p.BaseZ);
            XYZ[] pt = new XYZ[wv.Count];
            for (int i = 0; i < pt.Length; i++) pt[i] = c.Add(new XYZ(wv[i].X * Ft, wv[i].Y * Ft, wv[i].Z * Ft));

            using (Transaction tx = new Transaction(doc, "Pelvatra - your shape"))
            {
                Quiet.Apply(tx);
                tx.Start();
                ElementId mat = ElementId.InvalidElementId;
                try
                {
                    MaterialInfo mi = null;
                    // With no break, the last name match in mats wins.
                    if (mats != null) foreach (MaterialInfo m in mats) if (m.Name == p.MassMaterial) mi = m;
                    if (mi == null && !string.IsNullOrEmpty(p.MassMaterial)) mi = MaterialCatalog.FindPelvatra(p.MassMaterial);
                    // Any material failure is swallowed, and the faces then carry an invalid
                    // material id.
                    if (mi != null) mat = FamilyKit.EnsureMaterial(doc, mi.Name, mi) ?? ElementId.InvalidElementId;
                }
                catch { }
                var objs = new List<GeometryObject>();
                // The first pass targets a solid and aborts on failure. The second accepts any
                // result and falls back to a mesh. The loop stops at the first pass that yields
                // objects.
                foreach (bool solid in new[] { true, false })
                {
                    try
                    {
                        TessellatedShapeBuilder b = new TessellatedShapeBuilder();
                        b.OpenConnectedFaceSet(solid);
                        foreach (int[] t in wt)
                        {
                            XYZ a = pt[t[0]], bb = pt[t[1]], cc = pt[t[2]];
                            // Triangles with any edge shorter than 0.0026 ft are left out.
                            if (a.DistanceTo(bb) < 0.0026 || bb.DistanceTo(cc) < 0.0026 || cc.DistanceTo(a) < 0.0026) continue;
                            b.AddFace(new TessellatedFace(new List<XYZ> { a, bb, cc }, mat));
                        }
                        b.CloseConnectedFaceSet();
                        b.Target = solid ? RevitEnums.TsbTargetSolid : RevitEnums.TsbTargetAny;
                        b.Fallback = solid ? RevitEnums.TsbFallbackAbort : RevitEnums.TsbFallbackMesh;
                        b.Build();
                        foreach (GeometryObject go in b.GetBuildResult().GetGeometricalObjects()) if (go != null) objs.Add(go);
                    }
                    catch (Exception ex) { Log.Write("your shape (" + (solid ? "solid" : "mesh") + "): " + ex.Message); objs.Clear(); }
                    if (objs.Count > 0)
                    {
                        // info is set only when the mesh pass produced the result.
                        if (!solid) info = "Revit kept your reshaped form as a mesh (its faces did not close into a solid).";
                        break;
                    }
                }
                if (objs.Count == 0)
                    throw new InvalidOperationException("Revit could not make this shape - try less twist or a smaller sweep.");

                DirectShape ds = DirectShape.CreateElement(doc, new ElementId(RevitEnums.GenericModelCategory));
                ds.ApplicationId = "Pelvatra";
                ds.ApplicationDataId = "Mass";
                ds.SetShape(objs);
                try { ds.Name = "Pelvatra shape - " + (string.IsNullOrEmpty(p.CustomName) ? "custom" : p.CustomName); }
                catch { }

                // The source is deleted only when replacing is on and a source id was stored.
                // Because this happens in the same transaction, the commit applies both the new
                // shape and the deletion.
                if (p.CustomReplace && p.CustomSource > 0)
                {
                    try
                    {
                        Element src = doc.GetElement(RevitCompat.Id(p.CustomSource));
                        if (src != null) doc.Delete(src.Id);
                    }
                    catch (Exception ex) { Log.Write("your shape: the original was kept (" + ex.Message + ")"); }
                }
                tx.Commit();
                return ds;
            }
        }
    }
}
