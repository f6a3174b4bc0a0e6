/*
 * Builds a floor plan as Revit elements and takes the outline it is built to from a floor or room.
 * Capture reads the chosen element's boundary into PlanParameters in metres, along with a base
 * height and a level. Build then takes one generated layout for those parameters and creates
 * exterior walls just inside the outline and interior partitions trimmed to meet them. Doors and
 * windows are hosted on the nearest new wall, and the floor and rooms follow. Coordinates are kept
 * in metres and multiplied by Ft only when talking to Revit, whose internal unit is the foot. Most
 * element failures are counted and reported in the summary instead of stopping the build.
 */
namespace RevitParametricFacade.Core
{
    using System;
    using System.Collections.Generic;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;
    using Autodesk.Revit.DB.Structure;

    /// <summary>
    ///   A floor plan made of real elements: external walls along the perimeter,
    ///   partitions inside, doors, windows, floors and rooms.
    /// </summary>
    public static class PlanService
    {
        /// <summary>
        /// Feet per metre; Revit lengths are in feet.
        /// </summary>
        private const double Ft = 3.280839895013123;

        /// <summary>
        ///   Read the boundary of the chosen element, so the house is built to it: a floor's or a room's
        ///   own outline. The largest loop is kept as the one polygon.
        /// </summary>
        public static bool Capture(Document doc, Element e, PlanParameters p, out string error)
        {
            error = null;
            // Start from the element's own boundary. Pick the outermost loop when there is more than one.
            List<Pt2> outline = null;
            double baseZ = 0;
            ElementId levelId = e.LevelId;

            if (e is Room)
            {
                IList<IList<BoundarySegment>> loops = null;
                // A failure here leaves loops null, so the element is reported as having no closed
                // boundary.
                try { loops = ((Room)e).GetBoundarySegments(new SpatialElementBoundaryOptions()); }
                catch { }
                if (loops != null && loops.Count > 0)
                {
                    outline = new List<Pt2>();
                    // Only the first boundary loop is used. Its curves are tessellated, and points
                    // within 1 cm of the previous one are dropped so that arcs and shared ends add
                    // no duplicates.
                    foreach (BoundarySegment bs in loops[0])
                    {
                        foreach (XYZ pt in bs.GetCurve().Tessellate())
                        {
                            Pt2 q = new Pt2(pt.X / Ft, pt.Y / Ft);
                            if (outline.Count == 0 || SketchModel.Dist(outline[outline.Count - 1], q) > 0.01)
                                outline.Add(q);
                        }
                    }
                    // The loop closes on its starting point; that repeat is removed so the polygon
                    // lists each corner once.
                    if (outline.Count > 2 && SketchModel.Dist(outline[0], outline[outline.Count - 1]) < 0.01)
                        outline.RemoveAt(outline.Count - 1);
                }
                // Take the height from the room's own level, not the selected view's, which may belong
                // to a different level entirely.
                try
                {
                    Level onLevel = doc.GetElement(levelId) as Level;
                    if (onLevel != null) baseZ = onLevel.ProjectElevation / Ft;
                }
                catch { }
            }
            else if (e is HostObject && !(e is Autodesk.Revit.DB.Wall))
            {
                // For floors and similar hosts, the loop with the largest absolute area is kept,
                // which drops holes and smaller islands.
                ArrayFillService.Boundary bd = ArrayFillService.BoundaryOf(doc, e);
                foreach (List<Pt2> lp in bd.Loops)
                    if (outline == null || Math.Abs(SketchModel.SignedArea(lp)) > Math.Abs(SketchModel.SignedArea(outline)))
                        outline = lp;
                baseZ = bd.Z / Ft;
            }

            // Walls, other elements and degenerate loops all end here without touching the
            // parameters.
            if (outline == null || outline.Count < 3)
            {
                error = "Select a floor or a room with a closed boundary.";
                return false;
            }

            outline = Clean(outline);
            double[] poly = new double[outline.Count * 2];
            // Flattened as x0, y0, x1, y1, ... in metres, the form Boundary holds.
            for (int i = 0; i < outline.Count; i++) { poly[2 * i] = outline[i].X; poly[2 * i + 1] = outline[i].Y; }
            p.Boundary = new List<double[]> { poly };
            p.BaseZ = baseZ;
            // An id that cannot be converted leaves LevelId empty, and LevelOf then falls back to
            // the view or the nearest level.
            try { p.LevelId = RevitCompat.Value(levelId).ToString(); } catch { p.LevelId = ""; }
            return true;
        }

        // A tessellated boundary carries little jags: points almost on a line between their
        // neighbours. Drop a point that almost rests on the segment between its neighbours, so the
        // outline stays what it is meant to be.
        private static List<Pt2> Clean(List<Pt2> l)
        {
            List<Pt2> o = new List<Pt2>(l);
            bool changed = true;
            // Removes one point per pass and rescans from the start, since removing a point
            // changes its neighbours' tests. It never goes below three points. Example: (0,0),
            // (1,0.002), (2,0) loses its middle point, which lies 2 mm from the segment, under the
            // 5 mm limit.
            while (changed && o.Count > 3)
            {
                changed = false;
                for (int i = 0; i < o.Count; i++)
                {
                    if (o.Count <= 3) break;
                    Pt2 a = o[(i + o.Count - 1) % o.Count], b = o[i], c = o[(i + 1) % o.Count];
                    double _;
                    // Distance of b from the segment joining its neighbours a and c, in metres.
                    if (SketchModel.SegDist(b, a, c, out _) < 0.005)
                    {                                         // almost on the segment between its two
                        o.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
            return o;
        }

        private static Level LevelOf(Document doc, PlanParameters p, View view)
        {
            try
            {
                // The stored level wins. It is tried first, then the view's own level, then the
                // level nearest BaseZ; a parse or lookup failure just moves on to the next choice.
                if (!string.IsNullOrEmpty(p.LevelId))
                {
                    Level chosen = doc.GetElement(RevitCompat.Id(long.Parse(p.LevelId))) as Level;
                    if (chosen != null) return chosen;
                }
            }
            catch { }
            try { if (view != null && view.GenLevel != null) return view.GenLevel; }
            catch { }
            // The nearest level to where the plan sits.
            Level near = null;
            // The result is null only when the project has no levels at all.
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements())
            {
                Level lv = e as Level;
                if (lv != null && (near == null ||
                    Math.Abs(lv.ProjectElevation - p.BaseZ * Ft) < Math.Abs(near.ProjectElevation - p.BaseZ * Ft)))
                    near = lv;
            }
            return near;
        }

        private static T Named<T>(Document doc, string name) where T : Element
        {
            // Returns the type with the exact name if one exists, otherwise the first of its
            // class, or null when the project has none.
            T first = null;
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(T)).ToElements())
            {
                T t = e as T;
                if (t == null) continue;
                if (first == null) first = t;
                if (t.Name == name) return t;
            }
            return first;
        }

        private static FamilySymbol Symbol(Document doc, BuiltInCategory cat, double width)
        {
            FamilySymbol best = null;
            double bestDiff = double.MaxValue;
            foreach (Element e in new FilteredElementCollector(doc).OfCategory(cat)
                .OfClass(typeof(FamilySymbol)).ToElements())
            {
                FamilySymbol s = e as FamilySymbol;
                if (s == null) continue;
                double w = 0;
                // The width comes from "Width" or, failing that, "Rough Width"; a type with
                // neither gets a penalty of 50 ft, so it is chosen only when no type has a width
                // closer than that.
                foreach (string name in new string[] { "Width", "Rough Width" })
                {
                    try
                    {
                        Parameter pa = s.LookupParameter(name);
                        if (pa != null && pa.AsDouble() > 0) { w = pa.AsDouble(); break; }
                    }
                    catch { }
                }
                // Compared in feet. Example: 0.9 m is 2.953 ft, so a 3 ft door type scores 0.047
                // and beats a 2.5 ft one at 0.453.
                double diff = w > 0 ? Math.Abs(w - width * Ft) : 50;
                if (diff < bestDiff) { bestDiff = diff; best = s; }
            }
            return best;
        }

        public static string Build(Document doc, View view, PlanParameters p, out List<ElementId> created)
        {
            created = new List<ElementId>();
            var layouts = PlanModel.Layouts(p);
            // Scheme is clamped into the range of generated layouts: with 3 layouts, Scheme 7 uses
            // index 2 and a negative Scheme uses 0.
            PlanLayout L = layouts[Math.Max(0, Math.Min(layouts.Count - 1, p.Scheme))];
            Level level = LevelOf(doc, p, view);
            if (level == null) throw new InvalidOperationException("The project has no levels.");

            WallType extType = Named<WallType>(doc, p.ExteriorType);
            WallType intType = Named<WallType>(doc, p.InteriorType);
            // Without a matching wall type, 0.25 m and 0.1 m stand in for the thickness when
            // offsetting and trimming.
            double extW = extType != null ? extType.Width / Ft : 0.25;
            double intW = intType != null ? intType.Width / Ft : 0.1;

            double z = level.ProjectElevation;
            double h = p.WallHeight * Ft;
            // Walls are hosted on the level, so their own BaseOffset is relative to it.
            // Setting absolute elevations puts them on the wrong storey entirely.
            double zOffset = p.BaseZ * Ft - level.ProjectElevation;
            // Differences under 0.003 ft are snapped to zero.
            if (Math.Abs(zOffset) < 0.003) zOffset = 0;

            List<Made> made = new List<Made>();
            int failed = 0;

            // Walls take floor coordinates; Revit locates its walls on their centre line, so the
            // exterior loop gets half its thickness taken off.
            List<Pt2> outline = PlanModel.Outline(p);
            List<Pt2> outer = outline;
            // The exterior walls are drawn from the rooms' boundary, and Revit locates a wall on its
            // centre line - so every centre is shrunk by half the wall's thickness, and its outer face
            // still comes to meet the boundary.
            {
                // The offset may return nothing, for example for an outline too thin to shrink;
                // the walls then go on the outline itself.
                var shrunk = HeightField.Offset(new List<List<Pt2>> { outline }, -extW / 2);
                if (shrunk.Count > 0) outer = shrunk[0];
            }
            // The loop is turned counter-clockwise, a positive signed area, so every exterior wall
            // runs the same way round.
            if (SketchModel.SignedArea(outer) < 0) outer.Reverse();
            for (int i = 0; i < outer.Count; i++)
            {
                Pt2 q = outer[i], r = outer[(i + 1) % outer.Count];
                // Edges under 5 cm are skipped rather than made into walls.
                if (SketchModel.Dist(q, r) < 0.05) continue;
                try
                {
                    Autodesk.Revit.DB.Wall w = Autodesk.Revit.DB.Wall.Create(doc,
                        Line.CreateBound(new XYZ(q.X * Ft, q.Y * Ft, z), new XYZ(r.X * Ft, r.Y * Ft, z)),
                        extType != null ? extType.Id : ElementId.InvalidElementId, level.Id, h, zOffset, false, false);
                    // Each wall is kept with its end points in metres; Nearest and Project use
                    // these to host doors and windows.
                    made.Add(new Made { W = w, A = q, B = r });
                    created.Add(w.Id);
                }
                catch { failed++; }
            }

            // Interior partitions, cut back so they meet the exterior walls.
            foreach (PlanWall wdef in L.Walls)
            {
                if (wdef.Exterior) continue;
                Pt2 a = wdef.A, b = wdef.B;
                double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (len < 0.3) continue;
                double ux = (b.X - a.X) / len, uy = (b.Y - a.Y) / len;
                // An end lying within 2 cm of the outline is pulled back along the partition by
                // half the exterior thickness, so a partition square to the outline stops at the
                // exterior wall's centre line.
                if (OnLoop(outline, a)) a = new Pt2(a.X + ux * extW / 2, a.Y + uy * extW / 2);
                if (OnLoop(outline, b)) b = new Pt2(b.X - ux * extW / 2, b.Y - uy * extW / 2);
                try
                {
                    Autodesk.Revit.DB.Wall w = Autodesk.Revit.DB.Wall.Create(doc,
                        Line.CreateBound(new XYZ(a.X * Ft, a.Y * Ft, z), new XYZ(b.X * Ft, b.Y * Ft, z)),
                        intType != null ? intType.Id : ElementId.InvalidElementId, level.Id, h, zOffset, false, false);
                    made.Add(new Made { W = w, A = a, B = b });
                    created.Add(w.Id);
                }
                catch { failed++; }
            }

            // The new walls must be regenerated before doors and windows can be hosted in them.
            doc.Regenerate();

            int doorsOk = 0, winsOk = 0, roomsOk = 0;

            if (p.Doors)
            {
                FamilySymbol door = Symbol(doc, RevitEnums.Doors, p.DoorWidth);
                FamilySymbol entrance = Symbol(doc, RevitEnums.Doors, p.EntranceWidth);
                if (door != null)
                {
                    // A family type has to be active before it can be placed.
                    if (!door.IsActive) door.Activate();
                    if (entrance != null && !entrance.IsActive) entrance.Activate();
                    doc.Regenerate();
                    foreach (PlanDoor d in L.Doors)
                    {
                        Made host = Nearest(made, d.At); if (host == null) continue;
                        try
                        {
                            Pt2 at = Project(host, d.At);
                            // A door whose B is negative uses the entrance type, when one was
                            // found.
                            FamilySymbol use = (d.B < 0 && entrance != null) ? entrance : door;
                            FamilyInstance fi = doc.Create.NewFamilyInstance(new XYZ(at.X * Ft, at.Y * Ft, z + zOffset),
                                use, host.W, level, StructuralType.NonStructural);
                            created.Add(fi.Id); doorsOk++;
                        }
                        catch { failed++; }
                    }
                }
            }

            if (p.Windows)
            {
                FamilySymbol win = Symbol(doc, RevitEnums.Windows, p.WindowWidth);
                if (win != null)
                {
                    if (!win.IsActive) { win.Activate(); doc.Regenerate(); }
                    foreach (PlanDoor wn in L.Windows)
                    {
                        Made host = Nearest(made, wn.At); if (host == null) continue;
                        try
                        {
                            Pt2 at = Project(host, wn.At);
                            // The sill height is added to the insertion point and also written to
                            // the sill parameter where the family has one.
                            FamilyInstance fi = doc.Create.NewFamilyInstance(new XYZ(at.X * Ft, at.Y * Ft, z + zOffset + p.SillHeight * Ft),
                                win, host.W, level, StructuralType.NonStructural);
                            try { fi.get_Parameter(RevitEnums.Get<BuiltInParameter>("INSTANCE_SILL_HEIGHT_PARAM")).Set(p.SillHeight * Ft); }
                            catch { }
                            created.Add(fi.Id); winsOk++;
                        }
                        catch { failed++; }
                    }
                }
            }

            if (p.Floor)
            {
                try
                {
                    FloorType ft = Named<FloorType>(doc, p.FloorType);
                    CurveLoop lp = new CurveLoop();
                    // The floor uses the full outline, not the shrunk wall centre lines, so it
                    // reaches the walls' outer faces.
                    for (int i = 0; i < outline.Count; i++)
                    {
                        Pt2 q = outline[i], r = outline[(i + 1) % outline.Count];
                        if (SketchModel.Dist(q, r) > 0.01)
                            lp.Append(Line.CreateBound(new XYZ(q.X * Ft, q.Y * Ft, z), new XYZ(r.X * Ft, r.Y * Ft, z)));
                    }
                    // The floor follows the full outline, drawn at the elevation of this level.
                    Element floor = RevitCompat.CreateFloor(doc, new List<CurveLoop> { lp },
                        ft != null ? ft.Id : ElementId.InvalidElementId, level.Id, level);
                    if (floor != null) created.Add(floor.Id);
                }
                catch { failed++; }
            }

            if (p.MakeRooms)
            {
                // Rooms are placed only after regenerating, so the new walls can bound them.
                doc.Regenerate();
                foreach (PlanCell c in L.Cells)
                {
                    if (c.Loops.Count == 0) continue;
                    // Only the first loop of each cell gives the room's placement point.
                    Pt2 interior = Interior(c.Loops[0]);
                    try
                    {
                        Room rm = doc.Create.NewRoom(level, new UV(interior.X * Ft, interior.Y * Ft));
                        try { rm.get_Parameter(RevitEnums.Get<BuiltInParameter>("ROOM_NAME")).Set(c.Name); } catch { }
                        created.Add(rm.Id); roomsOk++;
                    }
                    catch { failed++; }
                }
            }

            // The wall count includes both exterior walls and partitions.
            string summary = made.Count + " walls, " + doorsOk + " doors, " + winsOk + " windows, " + roomsOk + " rooms.";
            // The family note is added whenever doors or windows were asked for but none got
            // placed.
            if (p.Doors && doorsOk == 0) summary += " No door family is loaded in the project.";
            if (p.Windows && winsOk == 0) summary += " No window family is loaded in the project.";
            if (failed > 0) summary += " " + failed + " element(s) could not be placed.";
            return summary;
        }

        private static bool OnLoop(List<Pt2> l, Pt2 q)
        {
            for (int i = 0; i < l.Count; i++)
            {
                double t;
                // Within 2 cm of any edge counts as on the loop.
                if (SketchModel.SegDist(q, l[i], l[(i + 1) % l.Count], out t) < 0.02) return true;
            }
            return false;
        }

        /// <summary>
        /// A created wall together with its end points in metres.
        /// </summary>
        private class Made { public Autodesk.Revit.DB.Wall W; public Pt2 A, B; }

        private static Made Nearest(List<Made> walls, Pt2 q)
        {
            // Only walls within 0.6 m are considered, and the foot of the point must fall between
            // 2% and 98% along the wall, so openings are never put at a wall's very ends. The
            // result is null when no wall qualifies.
            Made best = null; double bestDist = 0.6;
            foreach (Made w in walls)
            {
                double t;
                double d = SketchModel.SegDist(q, w.A, w.B, out t);
                if (d < bestDist && t > 0.02 && t < 0.98) { bestDist = d; best = w; }
            }
            return best;
        }

        private static Pt2 Project(Made w, Pt2 q)
        {
            double dx = w.B.X - w.A.X, dy = w.B.Y - w.A.Y;
            double len2 = dx * dx + dy * dy;
            double t = len2 > 0 ? ((q.X - w.A.X) * dx + (q.Y - w.A.Y) * dy) / len2 : 0;
            // The projected point is kept between 5% and 95% of the wall. Example: on a 4 m wall,
            // a point beyond the end is moved to 3.8 m.
            t = Math.Max(0.05, Math.Min(0.95, t));
            return new Pt2(w.A.X + dx * t, w.A.Y + dy * t);
        }

        private static Pt2 Interior(List<Pt2> l)
        {
            // The centroid is used when it lies inside. A U- or L-shaped ring can put it outside.
            Pt2 c = SketchModel.Centroid(l);
            if (SketchModel.Inside(l, c)) return c;
            // Otherwise take a point on a horizontal line through the middle that crosses the ring.
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (Pt2 p in l) { lo = Math.Min(lo, p.Y); hi = Math.Max(hi, p.Y); }
            double y = (lo + hi) / 2;
            List<double> xs = new List<double>();
            for (int i = 0; i < l.Count; i++)
            {
                Pt2 a = l[i], b = l[(i + 1) % l.Count];
                // Each edge crossing the middle height adds the x where it crosses.
                if ((a.Y > y) != (b.Y > y)) xs.Add(a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X));
            }
            xs.Sort();
            if (xs.Count < 2) return c;
            // Between the first two sorted crossings, the line is inside the ring, so their
            // midpoint is an interior point. With fewer than two crossings, the centroid is
            // returned as it is.
            return new Pt2((xs[0] + xs[1]) / 2, y);
        }

        /// <summary>Any 3D view in the project, so the new plan can be shown in the model.</summary>
        public static View ThreeD(Document doc)
        {
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View3D)).ToElements())
            {
                View3D v = e as View3D;
                // A non-template view whose name starts with "{3D" is preferred. Otherwise any
                // non-template 3D view is used, and null means the project has none.
                if (v != null && !v.IsTemplate && (v.Name == "{3D}" || v.Name.StartsWith("{3D"))) return v;
            }
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View3D)).ToElements())
            {
                View3D v = e as View3D;
                if (v != null && !v.IsTemplate) return v;
            }
            return null;
        }
    }
}
