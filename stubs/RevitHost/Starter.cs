// Stand-in for the Revit program: the starter project it opens (made in code) and what the window
// reads of the document.
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RevitHost
{
    internal static class Starter
    {
        /// <summary>Two levels, four walls around a room (a door in one), a floor, a plan view and a 3D view; the plan view is active.</summary>
        public static UIDocument Open()
        {
            var doc = new Document();
            ViewPlan plan;
            View3D view3d;
            using (var t = new Transaction(doc, "Starter project"))
            {
                t.Start();
                Level l1 = Level.Create(doc, 0);
                l1.Name = "Level 1";
                Level l2 = Level.Create(doc, 10);
                l2.Name = "Level 2";
                // 40 x 30 ft (Revit's internal unit), walls from Level 1 up to Level 2.
                XYZ[] c = { new XYZ(0, 0, 0), new XYZ(40, 0, 0), new XYZ(40, 30, 0), new XYZ(0, 30, 0) };
                ElementId wallType = doc.GetDefaultElementTypeId(ElementTypeGroup.WallType);
                var loop = new CurveLoop();
                var walls = new List<Wall>();
                for (int i = 0; i < 4; i++)
                {
                    Line edge = Line.CreateBound(c[i], c[(i + 1) % 4]);
                    walls.Add(Wall.Create(doc, edge, wallType, l1.Id, 10, 0, false, false));
                    loop.Append(edge);
                }
                // A door in the back wall, near its corner with the right-hand wall.
                var door = (FamilySymbol)new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_Doors).FirstElement();
                door.Activate();
                doc.Create.NewFamilyInstance(new XYZ(37, 30, 0), door, walls[2], l1, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                Floor.Create(doc, new List<CurveLoop> { loop }, doc.GetDefaultElementTypeId(ElementTypeGroup.FloorType), l1.Id);
                doc.Create.NewRoom(l1, new UV(20, 15));
                plan = ViewPlan.Create(doc, ViewType(doc, ViewFamily.FloorPlan), l1.Id);
                view3d = View3D.CreateIsometric(doc, ViewType(doc, ViewFamily.ThreeDimensional));
                t.Commit();
            }
            var uidoc = new UIDocument(doc) { ActiveView = plan };
            uidoc.OpenViews.Add(new UIView(plan.Id));
            uidoc.OpenViews.Add(new UIView(view3d.Id));
            return uidoc;
        }

        private static ElementId ViewType(Document doc, ViewFamily family)
        {
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
                if (((ViewFamilyType)e).ViewFamily == family) return e.Id;
            throw new InvalidOperationException("The project has no " + family + " view type.");
        }

        /// <summary>Every element of the document, types included, by id.</summary>
        public static List<Element> Elements(Document doc)
        {
            var all = new List<Element>(new FilteredElementCollector(doc).WhereElementIsElementType().ToElements());
            all.AddRange(new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements());
            all.Sort((a, b) => a.Id.Value.CompareTo(b.Id.Value));
            return all;
        }

        /// <summary>The session the document belongs to, as an add-in sees it at start-up.</summary>
        public static ControlledApplication Session(Document doc) { return new ControlledApplication(doc.Application); }

        public static ElementId Id(Element e) { return e.Id; }

        public static string Name(Element e) { return e.Name; }

        public static View ViewOf(Document doc, ElementId id) { return doc.GetElement(id) as View; }

        public static XYZ Point(double x, double y, double z) { return new XYZ(x, y, z); }

        /// <summary>Id, category, class, name and a summary of the geometry.</summary>
        public static string[] Row(Element e)
        {
            return new[] { e.Id.ToString(), e.Category != null ? e.Category.Name : "", e.GetType().Name, e.Name, Geometry(e) };
        }

        private static string Geometry(Element e)
        {
            try
            {
                var parts = new List<string>();
                if (e.Location is LocationCurve lc) parts.Add("curve " + P(lc.Curve.GetEndPoint(0)) + "-" + P(lc.Curve.GetEndPoint(1)));
                else if (e.Location is LocationPoint lp) parts.Add("point " + P(lp.Point));
                BoundingBoxXYZ box = e.get_BoundingBox(null);
                if (box != null) parts.Add("box " + P(box.Min) + "-" + P(box.Max));
                int solids = 0, faces = 0, meshes = 0;
                double volume = 0;
                Count(e.get_Geometry(new Options()), ref solids, ref faces, ref meshes, ref volume);
                if (solids > 0) parts.Add(solids + " solid(s), " + faces + " faces, " + volume.ToString("0.##", CultureInfo.InvariantCulture) + " ft3");
                if (meshes > 0) parts.Add(meshes + " mesh(es)");
                return string.Join("; ", parts);
            }
            catch (Exception ex) { return "(" + ex.Message + ")"; }
        }

        private static void Count(GeometryElement g, ref int solids, ref int faces, ref int meshes, ref double volume)
        {
            if (g == null) return;
            foreach (GeometryObject o in g)
            {
                if (o is Solid s && s.Faces.Size > 0) { solids++; faces += s.Faces.Size; volume += s.Volume; }
                else if (o is Mesh) meshes++;
                else if (o is GeometryInstance gi) Count(gi.GetInstanceGeometry(), ref solids, ref faces, ref meshes, ref volume);
            }
        }

        private static string P(XYZ p)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", p.X, p.Y, p.Z);
        }

        /// <summary>
        /// What a pick may take: the placed elements that pass the filter's AllowElement, or for a
        /// face pick their faces that also pass AllowReference.
        /// </summary>
        public static IList<KeyValuePair<string, Reference>> Pickable(Document doc, ObjectType type, ISelectionFilter filter)
        {
            var items = new List<KeyValuePair<string, Reference>>();
            // Elements of every view, and elements shown in no view, are offered. Revit lets a
            // pick take only what is visible in the active view.
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements())
            {
                if (filter != null && !filter.AllowElement(e)) continue;
                string label = e.Id + "  " + (e.Category != null ? e.Category.Name : e.GetType().Name) + "  " + e.Name;
                // A PointOnElement pick offers whole elements just as an Element pick does, and
                // the user chooses no point on them.
                if (type != ObjectType.Face) { items.Add(new KeyValuePair<string, Reference>(label, new Reference(e))); continue; }
                GeometryElement g = e.get_Geometry(new Options { ComputeReferences = true });
                if (g == null) continue;
                int n = 0;
                foreach (GeometryObject o in g)
                {
                    // Only solids at the top level of the geometry are offered. Faces inside a
                    // GeometryInstance, such as those of the door, cannot be picked here, whereas
                    // Revit lets a face pick take them.
                    if (!(o is Solid s)) continue;
                    foreach (Face f in s.Faces)
                    {
                        n++;
                        // AllowReference gets a null position here. Revit passes the point the
                        // user clicked.
                        if (f.Reference == null || (filter != null && !filter.AllowReference(f.Reference, null))) continue;
                        items.Add(new KeyValuePair<string, Reference>(label + "  face " + n + " (" + f.Area.ToString("0.##", CultureInfo.InvariantCulture) + " ft2)", f.Reference));
                    }
                }
            }
            return items;
        }
    }
}
