using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    public static class MassWalls
    {
        /// <summary>
        /// Revit stores lengths in feet, so metres times Ft gives feet; 3 m gives about 9.84 ft.
        /// </summary>
        private const double Ft = 1.0 / 0.3048;
        /// <summary>
        /// Prefix of the signature that Remove reads; the unique ids follow it, separated by
        /// commas.
        /// </summary>
        public const string Tag = "made:";

        // Wall by Face on the side faces of the mass instance. Faces are taken from the symbol
        // geometry first and from the instance geometry when that gave no wall. Each face is
        // checked with IsValidFaceReferenceForFaceWall before it is used.
        public static string AddFaceWalls(Document doc, FamilyInstance inst, List<string> made)
        {
            // Regenerates so the mass geometry read below is current; a failure here is ignored
            // and the faces are read anyway.
            try { doc.Regenerate(); } catch {}
            ElementId typeId = WallTypeFor(doc);
            if (typeId == null) return "Walls: this project has no basic wall type that can be placed on a face.";
            // Walls are placed by their exterior finish face.
            WallLocationLine line = (WallLocationLine)Enum.Parse(typeof(WallLocationLine), "FinishFaceExterior");
            int ok = 0, tried = 0;
            // The symbol geometry is tried first, and the instance geometry only when the symbol
            // pass gave no wall.
            foreach (bool symbol in new[] { true, false })
            {
                foreach (Reference face in SideFaces(inst, symbol))
                {
                    // Counts every side face, including ones rejected below, so a zero count later
                    // means no side faces were found at all.
                    tried++;
                    try
                    {
                        // A face that Revit will not host a wall on is skipped quietly rather than
                        // logged.
                        if (!FaceWall.IsValidFaceReferenceForFaceWall(doc, face)) continue;
                        FaceWall w = FaceWall.Create(doc, typeId, line, face);
                        if (w != null)
                        {
                            made.Add(w.UniqueId);
                            ok++;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("wall by face: " + e.Message);
                    }
                }
                if (ok > 0) break;    // one geometry source that gave walls is enough
            }
            if (ok == 0)
            {
                return tried == 0
                    ? "Walls: the mass has no facade faces to put walls on."
                    : "Walls: Revit did not accept walls on these faces (Wall by Face works on Revit masses and Generic Models).";
            }
            Element wt = doc.GetElement(typeId);
            return ok + " wall(s) by face added (" + (wt != null ? wt.Name : "wall") + ").";
        }

        // Reference faces of the mass geometry - symbol or instance geometry of its geometry
        // instances, the plain geometry object as the fallback. Near-horizontal faces and very
        // small faces are skipped.
        private static List<Reference> SideFaces(FamilyInstance inst, bool symbol)
        {
            List<Reference> refs = new List<Reference>();
            Options op = new Options();
            // Without computed references Face.Reference stays null and the face cannot host a
            // wall.
            op.ComputeReferences = true;
            GeometryElement ge = inst.get_Geometry(op);
            if (ge == null) return refs;
            foreach (GeometryObject go in ge)
            {
                GeometryInstance g = go as GeometryInstance;
                GeometryElement part = null;
                if (g != null)
                {
                    try { part = symbol ? g.GetSymbolGeometry() : g.GetInstanceGeometry(); }
                    catch { }
                }
                // A plain solid, or a geometry instance whose geometry could not be read, is
                // examined as it is.
                IEnumerable<GeometryObject> objects = part != null ? (IEnumerable<GeometryObject>)part : new GeometryObject[] { go };
                foreach (GeometryObject o in objects)
                {
                    Solid s = o as Solid;
                    if (s == null || s.Faces == null) continue;
                    foreach (Face f in s.Faces)
                    {
                        if (f.Reference == null) continue;
                        double nz;
                        try
                        {
                            PlanarFace pf = f as PlanarFace;
                            // A curved face has no single normal, so it is measured at the centre
                            // of its UV bounding box.
                            nz = pf != null ? pf.FaceNormal.Z : f.ComputeNormal(new UV((f.GetBoundingBox().Min.U + f.GetBoundingBox().Max.U) / 2,
                                                                                       (f.GetBoundingBox().Min.V + f.GetBoundingBox().Max.V) / 2)).Z;
                        }
                        catch { continue; }
                        // An absolute normal Z above 0.85 means the face lies within about 32
                        // degrees of horizontal.
                        if (Math.Abs(nz) > 0.85) continue;                   // floors and lids
                        // Area is in square feet, so 0.5 is about 0.046 m2. A face whose area
                        // cannot be read is kept.
                        try { if (f.Area < 0.5) continue; } catch { }
                        refs.Add(f.Reference);
                    }
                }
            }
            return refs;
        }

        // A basic wall type that Wall by Face works with - the project's default wall type when
        // it is valid for a face wall, otherwise the first basic wall type that is.
        private static ElementId WallTypeFor(Document doc)
        {
            try
            {
                ElementId d = doc.GetDefaultElementTypeId((ElementTypeGroup)Enum.Parse(typeof(ElementTypeGroup), "WallType"));
                if (d != null && RevitCompat.IsValid(d) && FaceWall.IsWallTypeValidForFaceWall(doc, d)) return d;
            }
            catch {}
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(WallType)).ToElements())
            {
                WallType wt = e as WallType;
                // Only basic walls are offered; curtain and stacked types are passed over.
                if (wt == null || wt.Kind != WallKind.Basic) continue;
                try { if (FaceWall.IsWallTypeValidForFaceWall(doc, wt.Id)) return wt.Id; }
                catch {}
            }
            return null;
        }

        // A floor at every storey - every floor height up the mass, on the plan the mass has
        // there, one floor per outer ring with the holes that lie inside it. Floors are hosted
        // on the level at the mass base and lifted by their height offset where it is settable.
        public static string AddFloors(Document doc, MassFormParameters p, List<List<P3[]>> solids, double top, List<string> made)
        {
            ElementId typeId = FloorTypeFor(doc);
            if (typeId == null) return "Floors: this project has no floor type.";
            Level anchor = LevelAt(doc, p.BaseZ);
            if (anchor == null) return "Floors: the project has no level.";
            // Storeys are never closer than 2.5 m, even when a smaller floor height is set.
            double step = Math.Max(2.5, p.FloorHeight);
            int ok = 0, bad = 0;
            BuiltInParameter? bipHeight = Bip("FLOOR_HEIGHTABOVELEVEL_PARAM");
            // The loop runs in metres from the mass base, and no floor is placed within 2 m of the
            // top. With top 10 and step 3, floors go at 0, 3 and 6.
            for (double h = 0.0; h < top - 2.0; h += step)
            {
                // Checked once per storey, so the last storey can still add several floors past
                // 300.
                if (ok >= 300) break;
                // Sampling 0.05 above the storey line keeps the slice at h = 0 inside solids that
                // start at the base rather than on their bottom face.
                List<List<Pt2>> plan = WorldMassModel.PlanAt(solids, h + 0.05);
                List<List<Pt2>> outers = new List<List<Pt2>>(), holes = new List<List<Pt2>>();
                foreach (List<Pt2> raw in plan)
                {
                    List<Pt2> r = Simplify(raw);
                    if (r.Count < 3) continue;
                    // A positive signed area means a counter-clockwise ring, which is an outer
                    // outline; a negative one is a hole.
                    double a = Area(r);
                    if (Math.Abs(a) < 4.0) continue;    // sliver noise, < 4 m2
                    (a > 0 ? outers : holes).Add(r);
                }
                foreach (List<Pt2> o in outers)
                {
                    try
                    {
                        List<CurveLoop> loops = new List<CurveLoop> { Loop(o, p) };
                        foreach (List<Pt2> c in holes)
                            if (MorphArrows.PointIn(o, c[0].X, c[0].Y)) loops.Add(Loop(c, p));
                        Element fl = RevitCompat.CreateFloor(doc, loops, typeId, anchor.Id, anchor);
                        if (fl == null) { bad++; continue; }
                        Parameter pz = bipHeight.HasValue ? fl.get_Parameter(bipHeight.Value) : null;
                        // The offset is in feet above the anchor level. With BaseZ 0, the level at
                        // 0 and h = 3 m, it is about 9.84 ft.
                        if (pz != null && !pz.IsReadOnly) pz.Set(p.BaseZ + h * Ft - anchor.ProjectElevation);
                        made.Add(fl.UniqueId);
                        ok++;
                    }
                    catch (Exception e)
                    {
                        bad++;
                        Log.Write("mass floor: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
                    }
                }
            }
            Element ft = doc.GetElement(typeId);
            string msg = ok + " floor(s) added every " + step.ToString("0.##") + " m (" + (ft != null ? ft.Name : "floor") + ", level " + anchor.Name + ").";
            if (bad > 0) msg += " " + bad + " floor outline(s) could not be made.";
            return msg;
        }

        /// <summary>
        /// Closes the ring from the last point back to the first. Points are metres from the mass
        /// base and land at BaseZ in feet. Consecutive points must not coincide, because Revit
        /// rejects a line that is too short.
        /// </summary>
        internal static CurveLoop Loop(List<Pt2> pts, MassFormParameters p)
        {
            CurveLoop cl = new CurveLoop();
            for (int i = 0; i < pts.Count; i++)
            {
                Pt2 a = pts[i], b = pts[(i + 1) % pts.Count];
                cl.Append(Line.CreateBound(
                    new XYZ(p.BaseX + a.X * Ft, p.BaseY + a.Y * Ft, p.BaseZ),
                    new XYZ(p.BaseX + b.X * Ft, p.BaseY + b.Y * Ft, p.BaseZ)));
            }
            return cl;
        }

        // Corners only: back-to-back duplicates go, closing points that double the first go,
        // and points that do not turn the outline are dropped.
        internal static List<Pt2> Simplify(List<Pt2> l)
        {
            List<Pt2> o = new List<Pt2>();
            foreach (Pt2 p in l)
            {
                // A point within 0.05 of the one kept before it is dropped.
                if (o.Count == 0 || D(o[o.Count - 1], p) > 0.05) o.Add(p);
            }
            while (o.Count > 2 && D(o[0], o[o.Count - 1]) <= 0.05) o.RemoveAt(o.Count - 1);
            // collinear points make Revit reject the outline
            bool pass = true;
            while (pass && o.Count > 3)
            {
                pass = false;
                for (int i = 0; i < o.Count; i++)
                {
                    // The outline never shrinks below a triangle.
                    if (o.Count <= 3) break;
                    Pt2 a = o[(i + o.Count - 1) % o.Count], c = o[i], b = o[(i + 1) % o.Count];
                    // The cross product of the incoming and outgoing edges. Two 10 m edges with a
                    // cross of 0.1 give a sine of 0.001, and that point is removed.
                    double cross = (c.X - a.X) * (b.Y - c.Y) - (c.Y - a.Y) * (b.X - c.X);
                    // Zero-length edges are removed before the division below, so it never divides
                    // by zero.
                    double la = D(a, c), lb = D(c, b);
                    // sine of the turn below 0.002 counts as no corner
                    if (la < 1e-9 || lb < 1e-9 || Math.Abs(cross) / (la * lb) < 0.002) { o.RemoveAt(i); pass = true; i--; }
                }
            }
            return o;
        }
        private static double D(Pt2 a, Pt2 b) { return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)); }
        /// <summary>
        /// Shoelace formula, positive for counter-clockwise rings. The square (0,0), (1,0), (1,1),
        /// (0,1) gives 1.
        /// </summary>
        private static double Area(List<Pt2> l)
        {
            double a = 0;
            for (int i = 0; i < l.Count; i++)
            {
                Pt2 p = l[i], n = l[(i + 1) % l.Count];
                a += p.X * n.Y - n.X * p.Y;
            }
            return a / 2;
        }

        internal static ElementId FloorTypeFor(Document doc)
        {
            try
            {
                ElementId d = doc.GetDefaultElementTypeId((ElementTypeGroup)Enum.Parse(typeof(ElementTypeGroup), "FloorType"));
                if (d != null && RevitCompat.IsValid(d) && doc.GetElement(d) is FloorType) return d;
            }
            catch {}
            // Falls back to the first floor type in collector order.
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(FloorType)).ToElements()) return e.Id;
            return null;
        }

        // Floor creation wants a level: the highest one at or below z, else the lowest level.
        internal static Level LevelAt(Document doc, double z)
        {
            Level below = null, lowest = null;
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements())
            {
                Level l = e as Level;
                if (l == null) continue;
                if (lowest == null || l.ProjectElevation < lowest.ProjectElevation) lowest = l;
                // A level up to 0.01 above z still counts as at or below it.
                if (l.ProjectElevation <= z + 0.01 && (below == null || l.ProjectElevation > below.ProjectElevation)) below = l;
            }
            return below ?? lowest;
        }

        /// <summary>
        /// Returns null when this Revit version has no parameter of that name.
        /// </summary>
        internal static BuiltInParameter? Bip(string name)
        {
            try { return (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), name); }
            catch { return null; }
        }

        // Deletes the walls and floors whose unique ids a "made:" signature lists.
        public static void Remove(Document doc, string sig)
        {
            // Signatures without the "made:" prefix are left alone.
            if (string.IsNullOrEmpty(sig) || !sig.StartsWith(Tag)) return;
            List<ElementId> ids = new List<ElementId>();
            // Empty entries and ids no longer in the document are skipped, so a partly deleted set
            // still removes the rest.
            foreach (string u in sig.Substring(Tag.Length).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Element e = doc.GetElement(u);
                if (e != null) ids.Add(e.Id);
            }
            if (ids.Count == 0) return;
            // All elements are deleted in one call, and a failure is only logged.
            try { doc.Delete(ids); } catch (Exception e) { Log.Write("remove mass walls / floors: " + e.Message); }
        }
    }
}
