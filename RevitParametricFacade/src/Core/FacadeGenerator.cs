using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Turns a facade layout into Revit geometry on its host. Layout coordinates are metres on
    /// the host's development: x along, y up, and out from the face (w); the host maps them to
    /// the model in feet (a wall or face through WallPath.At, a curved face through its
    /// SurfaceMap). Every piece, fin, blade and plate becomes one body: an outline in its own
    /// plane swept between two levels of a third coordinate.
    /// </summary>
    public static class FacadeGenerator
    {
        const double Ft = WallPath.Ft;
        /// <summary>Thickness of the glass panes in the voids, metres.</summary>
        const double GlassThickness = 0.012;
        /// <summary>How far a void starts in front of the facade, metres.</summary>
        const double VoidLead = 0.02;

        /// <summary>A short, stable name for a host spec, used in family names: the end of the
        /// host's id, and for a face spec its kind and a hash of the whole spec.</summary>
        public static string HostKey(string spec)
        {
            string uid = HostRef.HostUid(spec) ?? "";
            string key = uid.Length > 8 ? uid.Substring(uid.Length - 8) : uid;
            if (HostRef.IsFaceSpec(spec))
            {
                uint h = 2166136261;
                foreach (char c in spec) { h ^= c; h *= 16777619; }
                key += " " + spec.Split('|')[0] + "-" + (h & 0xFFFF).ToString("x4");
            }
            return FamilyKit.Sanitize(key);
        }

        // ------------------------------------------------------------------ removal

        /// <summary>Removes the facade built on this spec: its families (with their instances,
        /// glass and void families included) and its direct shapes. Runs inside the caller's
        /// transaction. Returns how many elements went.</summary>
        public static int RemoveFacade(Document doc, string spec)
        {
            return Remove(doc, s => s == spec);
        }

        /// <summary>Removes every facade on this wall, whichever of its faces it was built on.</summary>
        public static int RemoveFacade(Document doc, Wall wall)
        {
            string uid = wall.UniqueId;
            return Remove(doc, s => HostRef.HostUid(s) == uid);
        }

        static int Remove(Document doc, Func<string, bool> ofHost)
        {
            var ids = new List<ElementId>();
            var seen = new HashSet<long>();
            foreach (KeyValuePair<FamilyInstance, PelvatraRecord> kv in FacadeService.Items(doc))
            {
                if (kv.Value.Kind != FacadeService.KindFacade && kv.Value.Kind != "FacadeGlass") continue;
                if (!ofHost(kv.Value.WallId)) continue;
                ElementId id = kv.Key.Id;
                try { if (kv.Key.Symbol != null && kv.Key.Symbol.Family != null) id = kv.Key.Symbol.Family.Id; } catch { }
                if (seen.Add(RevitCompat.Value(id))) ids.Add(id);
            }
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).ToElements())
            {
                var ds = e as DirectShape;
                if (ds != null && ds.ApplicationId == "Pelvatra" && ds.ApplicationDataId != null && ofHost(ds.ApplicationDataId)
                    && seen.Add(RevitCompat.Value(ds.Id))) ids.Add(ds.Id);
            }
            int n = 0;
            foreach (ElementId id in ids)
            {
                try { doc.Delete(id); n++; } catch { }
            }
            return n;
        }

        // ------------------------------------------------------------------ bodies

        /// <summary>One body: Outer and Holes in its own (x, y) plane, swept from level R0 to R1;
        /// Map takes (x, y, level) to layout (along, up, out) in metres.</summary>
        sealed class Body
        {
            public List<Pt2> Outer;
            public List<List<Pt2>> Holes = new List<List<Pt2>>();
            public double R0, R1;
            public Func<double, double, double, double[]> Map;
            /// <summary>The sweep follows the host (fins along a curved wall): steps of at most
            /// this many metres along it.</summary>
            public double Step = 1e4;
        }

        static double[] Plain(double x, double y, double r) { return new[] { x, y, r }; }

        /// <summary>The solid bodies of a layout: pieces that stay, fins, sculpted blades.</summary>
        static List<Body> SolidBodies(FacadeParameters p, FacadeLayout lay)
        {
            var list = new List<Body>();
            double off = p.Offset;
            foreach (Piece pc in lay.Pieces)
            {
                if (pc.Outer == null || pc.Outer.Count < 3 || !LayoutEngine.IsSolid(p, pc)) continue;
                double w0 = off + pc.W0, d = pc.Depth > 0 ? pc.Depth : lay.Thickness;
                var b = new Body { Outer = pc.Outer, R0 = w0, R1 = w0 + Math.Max(0.001, d), Map = Plain };
                if (pc.Hole != null && pc.Hole.Count >= 3) b.Holes.Add(pc.Hole);
                if (pc.Holes != null) foreach (List<Pt2> h in pc.Holes) if (h != null && h.Count >= 3) b.Holes.Add(h);
                list.Add(b);
            }
            double th = Math.Max(0.002, lay.Thickness);
            bool vertical = lay.Type == FacadeType.VerticalFins;
            foreach (Fin f in lay.Fins)
            {
                double span = vertical ? lay.WallHeight : lay.WallLength;
                double a0 = Math.Max(0, f.A0), a1 = f.A1 < 0 ? span : f.A1;
                if (a1 - a0 < 1e-4) continue;
                // The blade's section, th across and Depth out, turned by its angle about its
                // centre: x across the blade's axis, y out from the face.
                double ang = f.Angle * Math.PI / 180, ca = Math.Cos(ang), sa = Math.Sin(ang);
                double cy = off + f.Depth / 2;
                var sec = new List<Pt2>();
                foreach (double[] c in new[] { new[] { -th / 2, -f.Depth / 2 }, new[] { th / 2, -f.Depth / 2 },
                                               new[] { th / 2, f.Depth / 2 }, new[] { -th / 2, f.Depth / 2 } })
                    sec.Add(new Pt2(f.Pos + c[0] * ca - c[1] * sa, cy + c[0] * sa + c[1] * ca));
                list.Add(vertical
                    ? new Body { Outer = sec, R0 = a0, R1 = a1, Map = (x, y, r) => new[] { x, r, y } }
                    : new Body { Outer = sec, R0 = a0, R1 = a1, Map = (x, y, r) => new[] { r, x, y }, Step = 0.5 });
            }
            // Sculpted blades: the profile runs along the blade (x) and out (y), th thick.
            bool upright = lay.Type == FacadeType.SculptedFins;
            foreach (SculptFin f in lay.Sculpt)
            {
                if (f.Profile == null || f.Profile.Count < 3) continue;
                var prof = new List<Pt2>();
                foreach (Pt2 q in f.Profile) prof.Add(new Pt2(q.X, off + q.Y));
                list.Add(upright
                    ? new Body { Outer = prof, R0 = f.Pos - th / 2, R1 = f.Pos + th / 2, Map = (x, y, r) => new[] { r, x, y } }
                    : new Body { Outer = prof, R0 = f.Pos - th / 2, R1 = f.Pos + th / 2, Map = (x, y, r) => new[] { x, r, y } });
            }
            return list;
        }

        /// <summary>The void outlines of a layout, each with the level its piece reaches in front.</summary>
        static List<KeyValuePair<List<Pt2>, double>> VoidOutlines(FacadeParameters p, FacadeLayout lay)
        {
            var list = new List<KeyValuePair<List<Pt2>, double>>();
            foreach (Piece pc in lay.Pieces)
            {
                List<Pt2> vp = LayoutEngine.VoidPolygon(p, pc);
                if (vp == null || vp.Count < 3) continue;
                double d = pc.Depth > 0 ? pc.Depth : lay.Thickness;
                list.Add(new KeyValuePair<List<Pt2>, double>(vp, p.Offset + pc.W0 + d + VoidLead));
            }
            return list;
        }

        /// <summary>The glass panes: one per void, set back into the host by GlassRecess.</summary>
        static List<Body> GlassBodies(FacadeParameters p, FacadeLayout lay, double hostThickness)
        {
            var list = new List<Body>();
            double back = Math.Max(0, p.GlassRecess);
            if (hostThickness > GlassThickness) back = Math.Min(back, hostThickness - GlassThickness);
            foreach (KeyValuePair<List<Pt2>, double> v in VoidOutlines(p, lay))
                list.Add(new Body { Outer = v.Key, R0 = -back - GlassThickness, R1 = -back, Map = Plain });
            return list;
        }

        // ------------------------------------------------------------------ on a wall or face

        /// <summary>The solids of a layout on a wall or flat face (pieces that stay, fins, blades,
        /// 3D plates). A body that cannot be made counts in failed.</summary>
        public static List<Solid> Solids(WallPath path, FacadeParameters p, FacadeLayout lay, ref int failed)
        {
            var solids = new List<Solid>();
            foreach (Body b in SolidBodies(p, lay)) Add(solids, MakeSolid(path, b), ref failed);
            foreach (Plate pl in lay.Plates)
            {
                if (pl.Pts == null || pl.Pts.Count < 3) continue;
                Add(solids, MeshSolid(PlateMesh(pl, p.Offset, At(path))), ref failed);
            }
            return solids;
        }

        /// <summary>The voids of a layout, as outlines in front of the facade cut back through the
        /// host: one per piece that leaves a void.</summary>
        public static List<FamilyKit.VoidLoop> Voids(WallPath path, FacadeParameters p, FacadeLayout lay)
        {
            var loops = new List<FamilyKit.VoidLoop>();
            foreach (KeyValuePair<List<Pt2>, double> v in VoidOutlines(p, lay))
            {
                var pts = new List<XYZ>();
                double cx = 0;
                foreach (Pt2 q in v.Key) { pts.Add(path.At(q.X * Ft, q.Y * Ft, v.Value * Ft)); cx += q.X; }
                cx /= v.Key.Count;
                loops.Add(new FamilyKit.VoidLoop
                {
                    Points = pts,
                    Normal = path.Normal(cx * Ft).Negate(),
                    // From in front of the facade through the whole host, and a little beyond.
                    Depth = (v.Value + 0.05) * Ft + path.Width
                });
            }
            return loops;
        }

        /// <summary>Glass panes in the voids, set back into the host.</summary>
        public static List<Solid> GlassSolids(WallPath path, FacadeParameters p, FacadeLayout lay, ref int failed)
        {
            var solids = new List<Solid>();
            foreach (Body b in GlassBodies(p, lay, path.Width / Ft)) Add(solids, MakeSolid(path, b), ref failed);
            return solids;
        }

        /// <summary>The openings as solids to cut into a mass, reaching depth metres into it:
        /// the given void outlines where there are any, else the layout's voids laid on the host
        /// (through its surface map when it is curved).</summary>
        public static List<Solid> OpeningSolids(WallPath path, FacadeParameters p, FacadeLayout lay,
            List<FamilyKit.VoidLoop> voids, double depth, ref int failed)
        {
            var solids = new List<Solid>();
            if (voids != null && voids.Count > 0)
            {
                foreach (FamilyKit.VoidLoop v in voids)
                {
                    try
                    {
                        XYZ n = v.Normal.Normalize();
                        var loops = new List<CurveLoop> { FamilyKit.Loop(v.Points, n, true) };
                        foreach (List<XYZ> h in v.Holes) loops.Add(FamilyKit.Loop(h, n, false));
                        // From in front of the face to depth behind it.
                        double len = Math.Abs(path.Off(v.Points[0])) + depth * Ft;
                        Add(solids, GeometryCreationUtilities.CreateExtrusionGeometry(loops, n, len), ref failed);
                    }
                    catch { failed++; }
                }
                return solids;
            }
            Func<double, double, double, XYZ> at = path.Surf != null ? AtSurface(path.Surf) : At(path);
            foreach (KeyValuePair<List<Pt2>, double> v in VoidOutlines(p, lay))
            {
                var b = new Body { Outer = v.Key, R0 = -depth, R1 = v.Value, Map = Plain };
                Add(solids, path.Surf == null ? MakeSolid(path, b) : MeshSolid(BodyMesh(b, at, path.Surf.Segment())), ref failed);
            }
            return solids;
        }

        /// <summary>Places the solids as one direct shape on the host spec (when no family could
        /// be made), inside the caller's transaction.</summary>
        public static void BuildDirectShapes(Document doc, string spec, List<Solid> solids, BuildStats stats)
        {
            var shape = new List<GeometryObject>();
            foreach (Solid s in solids) if (s != null) shape.Add(s);
            if (shape.Count == 0) return;
            DirectShape ds = DirectShape.CreateElement(doc, new ElementId(RevitEnums.GenericModelCategory));
            ds.ApplicationId = "Pelvatra";
            ds.ApplicationDataId = spec;
            ds.SetShape(shape);
            try { ds.Name = "Pelvatra Facade - " + HostKey(spec); } catch { }
            stats.Solids += shape.Count;
        }

        static Func<double, double, double, XYZ> At(WallPath path)
        {
            return (x, y, w) => path.At(x * Ft, y * Ft, w * Ft);
        }

        static Func<double, double, double, XYZ> AtSurface(SurfaceMap surf)
        {
            return (x, y, w) => { P3 q = surf.Map(x, y, w); return new XYZ(q.X, q.Y, q.Z); };
        }

        /// <summary>A body on a wall or face: an extrusion where the host is flat (a straight wall
        /// or a planar face), a meshed solid that follows it where it bends.</summary>
        static Solid MakeSolid(WallPath path, Body b)
        {
            Func<double, double, double, XYZ> at = At(path);
            if (!path.IsFace && !path.Straight) return MeshSolid(BodyMesh(b, at, 0.3));
            Func<Pt2, double, XYZ> pt = (q, r) => { double[] m = b.Map(q.X, q.Y, r); return at(m[0], m[1], m[2]); };
            Pt2 c = LayoutEngine.Centroid(b.Outer);
            XYZ dir = pt(c, b.R1).Subtract(pt(c, b.R0));
            double len = dir.GetLength();
            if (len < 1e-6) return null;
            dir = dir.Normalize();
            var loops = new List<CurveLoop>();
            var outer = new List<XYZ>();
            foreach (Pt2 q in b.Outer) outer.Add(pt(q, b.R0));
            loops.Add(FamilyKit.Loop(outer, dir, true));
            foreach (List<Pt2> h in b.Holes)
            {
                var hp = new List<XYZ>();
                foreach (Pt2 q in h) hp.Add(pt(q, b.R0));
                try { loops.Add(FamilyKit.Loop(hp, dir, false)); } catch { }
            }
            return FamilyKit.Extrude(loops, dir, len);
        }

        static SurfaceMesh.Mesh BodyMesh(Body b, Func<double, double, double, XYZ> at, double seg)
        {
            return SurfaceMesh.Prism(b.Outer, b.Holes, b.R0, b.R1, seg, b.Step, (x, y, r) =>
            {
                double[] m = b.Map(x, y, r);
                XYZ q = at(m[0], m[1], m[2]);
                return new P3(q.X, q.Y, q.Z);
            });
        }

        /// <summary>A 3D plate (x along, y up, z out; T thick) as a closed mesh: the facet, the
        /// same facet T further out, and the sides between.</summary>
        static SurfaceMesh.Mesh PlateMesh(Plate pl, double off, Func<double, double, double, XYZ> at)
        {
            var m = new SurfaceMesh.Mesh();
            int n = pl.Pts.Count;
            double t = Math.Max(0.001, pl.T);
            foreach (P3 q in pl.Pts) { XYZ a = at(q.X, q.Y, off + q.Z); m.V.Add(new P3(a.X, a.Y, a.Z)); }
            foreach (P3 q in pl.Pts) { XYZ a = at(q.X, q.Y, off + q.Z + t); m.V.Add(new P3(a.X, a.Y, a.Z)); }
            for (int i = 1; i + 1 < n; i++)
            {
                m.T.Add(new[] { 0, i + 1, i });
                m.T.Add(new[] { n, n + i, n + i + 1 });
            }
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                m.T.Add(new[] { i, j, n + j });
                m.T.Add(new[] { i, n + j, n + i });
            }
            // Outward normals: a negative enclosed volume means the facet ran the other way.
            double vol = 0;
            foreach (int[] tr in m.T)
            {
                P3 a = m.V[tr[0]], b = m.V[tr[1]], c = m.V[tr[2]];
                vol += a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);
            }
            if (vol < 0) foreach (int[] tr in m.T) { int x = tr[1]; tr[1] = tr[2]; tr[2] = x; }
            return m;
        }

        static void Add(List<Solid> into, Solid s, ref int failed)
        {
            if (s != null && s.Volume > 1e-9) into.Add(s); else failed++;
        }

        /// <summary>A closed triangle mesh (feet) as one solid, or null.</summary>
        static Solid MeshSolid(SurfaceMesh.Mesh m)
        {
            if (m == null || m.T.Count < 4) return null;
            try
            {
                var tsb = new TessellatedShapeBuilder();
                tsb.OpenConnectedFaceSet(true);
                AddFaces(tsb, m, ElementId.InvalidElementId);
                tsb.CloseConnectedFaceSet();
                tsb.Target = RevitEnums.TsbTargetSolid;
                tsb.Fallback = RevitEnums.TsbFallbackAbort;
                tsb.Build();
                foreach (GeometryObject go in tsb.GetBuildResult().GetGeometricalObjects())
                {
                    Solid s = go as Solid;
                    if (s != null && s.Volume > 1e-9) return s;
                }
            }
            catch { }
            return null;
        }

        static void AddFaces(TessellatedShapeBuilder tsb, SurfaceMesh.Mesh m, ElementId material)
        {
            foreach (int[] t in m.T)
            {
                XYZ a = new XYZ(m.V[t[0]].X, m.V[t[0]].Y, m.V[t[0]].Z);
                XYZ b = new XYZ(m.V[t[1]].X, m.V[t[1]].Y, m.V[t[1]].Z);
                XYZ c = new XYZ(m.V[t[2]].X, m.V[t[2]].Y, m.V[t[2]].Z);
                // Edges under 0.003 ft would make the builder fail.
                if (a.DistanceTo(b) < 0.003 || b.DistanceTo(c) < 0.003 || c.DistanceTo(a) < 0.003) continue;
                tsb.AddFace(new TessellatedFace(new List<XYZ> { a, b, c }, material));
            }
        }

        // ------------------------------------------------------------------ on a curved surface

        /// <summary>Meshes draped over a curved host, built into Revit geometry together.</summary>
        public class DrapeBatch
        {
            readonly List<SurfaceMesh.Mesh> meshes = new List<SurfaceMesh.Mesh>();

            public int Count { get { return meshes.Count; } }

            public void Add(SurfaceMesh.Mesh m) { if (m != null) meshes.Add(m); }

            /// <summary>Each mesh as its own solid; a mesh that gives none counts in dropped.</summary>
            public List<Solid> Build(ref int dropped)
            {
                var solids = new List<Solid>();
                foreach (SurfaceMesh.Mesh m in meshes)
                {
                    Solid s = MeshSolid(m);
                    if (s != null) solids.Add(s); else dropped++;
                }
                return solids;
            }

            /// <summary>All meshes as shapes for one direct shape, in the given material; with
            /// meshFallback a piece that cannot close into a solid stays as a mesh.</summary>
            public List<GeometryObject> Shapes(ElementId material, bool meshFallback)
            {
                var shapes = new List<GeometryObject>();
                if (meshes.Count == 0) return shapes;
                try
                {
                    var tsb = new TessellatedShapeBuilder();
                    foreach (SurfaceMesh.Mesh m in meshes)
                    {
                        tsb.OpenConnectedFaceSet(true);
                        AddFaces(tsb, m, material ?? ElementId.InvalidElementId);
                        tsb.CloseConnectedFaceSet();
                    }
                    tsb.Target = meshFallback ? RevitEnums.TsbTargetAny : RevitEnums.TsbTargetSolid;
                    tsb.Fallback = meshFallback ? RevitEnums.TsbFallbackMesh : RevitEnums.TsbFallbackAbort;
                    tsb.Build();
                    shapes.AddRange(tsb.GetBuildResult().GetGeometricalObjects());
                }
                catch (Exception ex) { Log.Write("facade drape: " + ex.Message); }
                return shapes;
            }
        }

        /// <summary>The solid bodies of a layout draped over a curved surface.</summary>
        public static DrapeBatch SurfaceBatch(SurfaceMap surf, FacadeParameters p, FacadeLayout lay, ref int failed)
        {
            var batch = new DrapeBatch();
            Func<double, double, double, XYZ> at = AtSurface(surf);
            double seg = surf.Segment();
            foreach (Body b in SolidBodies(p, lay)) AddMesh(batch, BodyMesh(b, at, seg), ref failed);
            foreach (Plate pl in lay.Plates)
                if (pl.Pts != null && pl.Pts.Count >= 3) AddMesh(batch, PlateMesh(pl, p.Offset, at), ref failed);
            return batch;
        }

        /// <summary>Glass panes in the voids of a layout draped over a curved surface.</summary>
        public static DrapeBatch SurfaceGlassBatch(SurfaceMap surf, FacadeParameters p, FacadeLayout lay, ref int failed)
        {
            var batch = new DrapeBatch();
            Func<double, double, double, XYZ> at = AtSurface(surf);
            double seg = surf.Segment();
            foreach (Body b in GlassBodies(p, lay, 0)) AddMesh(batch, BodyMesh(b, at, seg), ref failed);
            return batch;
        }

        static void AddMesh(DrapeBatch batch, SurfaceMesh.Mesh m, ref int failed)
        {
            if (m == null || m.T.Count < 4) failed++; else batch.Add(m);
        }
    }
}
