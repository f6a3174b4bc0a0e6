/*
 * Turns the sketch's shapes, stored in metres on a plan, into Revit elements in one of three ways:
 * walls with floor slabs on the level under the sketch, one floor slab per storey height, or a
 * generated family holding one extruded form per closed shape. Build picks the route from the
 * output setting, and every route gets its geometry from Curves, which converts a shape's points
 * into feet around the base point `at` at a given elevation. Each route runs in its own
 * transaction and turns pieces that fail into counts in the returned message instead of stopping.
 * Delete removes a placed family result together with its family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>How the consolidated sketch is realised in the model once it has been built.</summary>
    public static class SketchService
    {
        public const string Kind = "Sketch";
        /// <summary>
        /// Worked example: a shape 12 m tall is extruded 12 * 3.2808 = 39.37 ft, the internal
        /// length unit the Revit API works in.
        /// </summary>
        const double Ft = 3.280839895013123;            // metres to feet

        /// <summary>Builds the sketch as walls and floors, as a floor slab at every storey, or as
        /// one family with a form per closed shape placed at the origin.
        /// Returns a message for the user (null when a family was built without trouble).</summary>
        public static string Build(Document doc, SketchParameters p, List<MaterialInfo> mats,
                                   out Element made)
        {
            made = null;
            // The base point is used as feet; shape offsets are scaled by Ft and added to it.
            var at = new XYZ(p.BaseX, p.BaseY, p.BaseZ);
            switch (p.Output)
            {
                case SketchOutput.WallsAndFloors: return BuildWalls(doc, p, at);
                case SketchOutput.FloorsEveryLevel: return BuildSlabs(doc, p, at);
            }
            // Any output other than the two routes above builds a family, and it is a mass family
            // only when the output is Mass; otherwise the forms are plain extrusions.
            return BuildMass(doc, p, at, mats, p.Output == SketchOutput.Mass, out made);
        }

        /// <summary>
        /// Maps a plan point in metres to a world point: scaled to feet and offset from `at` in X
        /// and Y, while z is taken as given, already in feet. Example: q = (2, 0), at = (10, 0, 0)
        /// gives X = 10 + 6.56 = 16.56.
        /// </summary>
        static XYZ X(Pt2 q, XYZ at, double z) { return new XYZ(at.X + q.X * Ft, at.Y + q.Y * Ft, z); }

        /// <summary>The world curves of one shape.</summary>
        public static List<Curve> Curves(SketchShape s, XYZ at, double z, bool noSplines)
        {
            var cs = new List<Curve>();
            switch (s.Kind)
            {
                case SketchKind.Circle:
                {
                    // A circle becomes two bounded half arcs, from 0 to π and from π to 2π, so the
                    // result is a closed loop of joined curves and not a single full-turn arc.
                    var c = X(s.At(0), at, z); double r = s.R * Ft;
                    cs.Add(Arc.Create(c, r, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
                    cs.Add(Arc.Create(c, r, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
                    return cs;
                }
                case SketchKind.Spline:
                    // A true spline is made only for a closed shape with at least three points
                    // when splines are allowed; every other spline case breaks out of the switch
                    // to the straight-segment outline below.
                    if (!noSplines && s.Closed && s.Count >= 3)
                    {
                        try
                        {
                            var pts = new List<XYZ>();
                            foreach (var q in s.Points()) pts.Add(X(q, at, z));
                            cs.Add(HermiteSpline.Create(pts, true));
                            return cs;
                        }
                        catch { cs.Clear(); }      // fall back to straight segments
                    }
                    break;
                default:
                {
                    int count = s.Count;
                    // A closed shape gets one more edge than an open one, the wrap from the last
                    // point back to the first. For example, four points give four edges when
                    // closed and three when open.
                    int edges = s.Closed ? count : count - 1;
                    for (int i = 0; i < edges; i++)
                    {
                        var qa = s.At(i); var qb = s.At((i + 1) % count);
                        var a = X(qa, at, z); var b = X(qb, at, z);
                        // Edges shorter than 0.004 ft are dropped entirely, so the remaining
                        // curves may not meet exactly end to end.
                        if (a.DistanceTo(b) < 0.004) continue;
                        double bulge = s.BulgeAt(i);
                        if (Math.Abs(bulge) > 0.0001)
                        {
                            try
                            {
                                // A bulged segment becomes an arc through its two ends and the
                                // midpoint that SketchModel.ArcMid derives from the bulge. If the
                                // arc cannot be made, the segment is added as a straight line.
                                cs.Add(Arc.Create(a, b, X(SketchModel.ArcMid(qa, qb, bulge), at, z)));
                                continue;
                            }
                            catch { }                  // fall back to a straight segment
                        }
                        cs.Add(Line.CreateBound(a, b));
                    }
                    return cs;
                }
            }
            var line = SketchModel.Outline(s, 1.2);
            // The outline is closed before it is simplified, so the seam is treated like any other
            // point. The repeated end point is then removed, so the wrap-around edge below is not
            // laid over it a second time.
            line = SketchModel.Simplify(Closed(line, s.Closed), 0.05);
            if (s.Closed && line.Count > 1 &&
                SketchModel.Dist(line[0], line[line.Count - 1]) < 1e-6) line.RemoveAt(line.Count - 1);
            int n = line.Count;
            int segs = s.Closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                var a = X(line[i], at, z); var b = X(line[(i + 1) % n], at, z);
                if (a.DistanceTo(b) > 0.004) cs.Add(Line.CreateBound(a, b));
            }
            return cs;
        }

        /// <summary>A copy of an outline, with its first point repeated at the end when the
        /// shape is closed.</summary>
        static List<Pt2> Closed(List<Pt2> o, bool closed)
        {
            // The input list is left unchanged; only the copy gets the repeated first point.
            var c = new List<Pt2>(o);
            if (closed && o.Count > 0) c.Add(o[0]);
            return c;
        }

        /// <summary>
        /// Appends the curves in the order given, with no sorting or reversing, so they must
        /// already join end to end as Curves produces them.
        /// </summary>
        static CurveLoop Loop(List<Curve> cs)
        {
            var l = new CurveLoop();
            foreach (var c in cs) l.Append(c);
            return l;
        }

        // ------------------------------------------------------------------
        // One family, one form per closed shape.
        // ------------------------------------------------------------------

        static string BuildMass(Document doc, SketchParameters p, XYZ at, List<MaterialInfo> mats,
                                bool mass, out Element made)
        {
            made = null; string warn = null;
            MaterialInfo mat = null;
            // The material is matched by exact name, and `mat` stays null when no material has
            // that name.
            foreach (var m in mats)
                if (m.Name == p.MassMaterial) { mat = m; break; }

            // These counters are updated inside the lambda and read after the family is built.
            int forms = 0, failed = 0;
            // The finally block hides the busy display again on every exit, including the
            // exception thrown when no form is built.
            Busy.Show("Pelvatra is building the sketch...");
            try
            {
                var family = FamilyKit.BuildWith(doc, mass,
                    "Pelvatra Sketch - " + FamilyKit.Stamp(), fd =>
                {
                    var map = new Dictionary<string, FamilyParameter>();
                    foreach (var s in p.Shapes)
                    {
                        // Open shapes have no area to extrude and are skipped here without being
                        // counted as failures.
                        if (!s.Closed) continue;
                        // The form's plane sits at the base point's elevation plus the shape's own
                        // base, in feet.
                        double z = at.Z + s.Base * Ft;
                        Element form = null;
                        // Each shape gets its own sub-transaction, so a failed attempt is rolled
                        // back without undoing the forms already built.
                        using (var t = new SubTransaction(fd))
                        {
                            t.Start();
                            try
                            {
                                var sp = SketchPlane.Create(fd,
                                    Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z)));
                                if (mass)
                                {
                                    // A mass form needs references to model curves drawn on the
                                    // sketch plane, not the bare curves themselves.
                                    var loop = new ReferenceArray();
                                    foreach (var c in Curves(s, at, z, false))
                                    {
                                        var mc = fd.FamilyCreate.NewModelCurve(c, sp);
                                        loop.Append(((CurveElement)mc).GeometryCurve.Reference);
                                    }
                                    form = fd.FamilyCreate.NewExtrusionForm(true, loop,
                                        new XYZ(0, 0, s.Height * Ft));
                                }
                                else
                                {
                                    Extrusion ex = null;
                                    // A plain extrusion is tried first with splines and then with
                                    // straight segments only, stopping at the first attempt that
                                    // succeeds.
                                    foreach (bool noSpline in new[] { false, true })
                                    {
                                        try
                                        {
                                            var ca = new CurveArray();
                                            foreach (var c in Curves(s, at, z, noSpline)) ca.Append(c);
                                            var arr = new CurveArrArray(); arr.Append(ca);
                                            ex = fd.FamilyCreate.NewExtrusion(true, arr, sp, s.Height * Ft);
                                            if (ex != null) break;
                                        }
                                        catch { ex = null; }
                                    }
                                    form = ex;
                                }
                            }
                            catch { form = null; }
                            if (form != null) t.Commit(); else t.RollBack();
                        }
                        if (form == null)
                        {
                            // fall back to an extruded solid the family API will accept
                            try
                            {
                                // This fallback builds a solid from a straight-segment loop and
                                // runs after the sub-transaction has been closed. If it also
                                // fails, the shape is counted as failed.
                                var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                                    new List<CurveLoop> { Loop(Curves(s, at, z, true)) },
                                    XYZ.BasisZ, s.Height * Ft);
                                form = FreeFormElement.Create(fd, solid);
                            }
                            catch { failed++; continue; }
                        }
                        // The same map is passed for every form, along with the parameter name
                        // "Mass Material".
                        FamilyKit.BindMaterial(fd, form, "Mass Material", mat, map);
                        forms++;
                    }
                });
                // Throwing here stops the instance from being placed when every closed shape
                // failed.
                if (forms == 0) throw new InvalidOperationException(
                    "No closed shape could be built - check that the shapes do not cross themselves.");

                using (var t = new Transaction(doc, "Pelvatra - sketch to 3D"))
                {
                    Quiet.Apply(t); t.Start();
                    var inst = FamilyKit.PlaceAtOrigin(doc, family);
                    // The settings are stored on the placed instance as a record of kind Sketch.
                    SettingsStore.Save(inst, new PelvatraRecord { Kind = Kind, Settings = SettingsStore.Serialize(p) });
                    // Mass floors at every level from the base up to the top of the tallest shape.
                    if (mass && p.MassFloors)
                    {
                        double top = 0;
                        // `top` is in metres and starts at 0, so shapes below the base plane never
                        // lower it.
                        foreach (var s in p.Shapes) top = Math.Max(top, s.Base + s.Height);
                        foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements())
                        {
                            var lv = e as Level;
                            // Levels from the base point down 0.01 ft up to 0.5 ft under the top
                            // get mass floors. Example: at.Z = 0 and top = 12 m (39.37 ft) take
                            // levels up to 38.87 ft, which leaves out a level exactly at the roof.
                            if (lv == null || lv.ProjectElevation < at.Z - 0.01 ||
                                lv.ProjectElevation > at.Z + top * Ft - 0.5) continue;
                            RevitCompat.AddMassFloor(doc, inst.Id, lv.Id);
                        }
                    }
                    t.Commit();
                    made = inst;
                }
                if (failed > 0) warn = failed + " shape(s) could not be built (self-crossing outlines).";
                return warn;
            }
            finally { Busy.Hide(); }
        }

        // ------------------------------------------------------------------
        // Walls and floors on the level under the sketch.
        // ------------------------------------------------------------------

        /// <summary>The highest level at or below a project elevation, or the lowest level when
        /// none is that low.</summary>
        static Level LevelAt(Document doc, double z)
        {
            // Works in feet with a 0.01 ft tolerance. With levels at 0, 10 and 20 ft, z = 15 gives
            // the 10 ft level and z = -5 gives the lowest, 0 ft. It returns null only when the
            // project has no levels.
            Level best = null, low = null;
            foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements())
            {
                var lv = e as Level; if (lv == null) continue;
                if (low == null || lv.ProjectElevation < low.ProjectElevation) low = lv;
                if (lv.ProjectElevation <= z + 0.01 &&
                    (best == null || lv.ProjectElevation > best.ProjectElevation)) best = lv;
            }
            return best ?? low;
        }

        static T TypeNamed<T>(Document doc, string name) where T : Element
        {
            // Returns the first type whose name matches. Failing that, it returns the first type
            // of that class found, or null if there are none. An empty name always takes the first
            // type.
            T any = null;
            foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(T)).ToElements())
            {
                var t = e as T; if (t == null) continue;
                if (any == null) any = t;
                if (!string.IsNullOrEmpty(name) && t.Name == name) return t;
            }
            return any;
        }

        public static List<string> WallTypes(Document doc)
        {
            var r = new List<string>();
            foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(WallType)).ToElements())
            {
                // Only basic wall types are listed. When reading the kind throws, the type is
                // listed anyway.
                try { if (((WallType)e).Kind.ToString() != "Basic") continue; }
                catch { }
                r.Add(e.Name);
            }
            r.Sort(); return r;
        }

        public static List<string> FloorTypes(Document doc)
        {
            var r = new List<string>();
            foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(FloorType)).ToElements())
                r.Add(e.Name);
            r.Sort(); return r;
        }

        /// <summary>Sets the "Height Offset From Level" parameter of a floor.</summary>
        static void SetOffset(Element f, double off)
        {
            try
            {
                // The built-in parameter is looked up by name through RevitEnums. The offset is in
                // feet, and any failure leaves the floor as it was.
                var p = f.get_Parameter(RevitEnums.Get<BuiltInParameter>("FLOOR_HEIGHTABOVELEVEL_PARAM"));
                if (p != null && !p.IsReadOnly) p.Set(off);
            }
            catch { }
        }

        /// <summary>A floor on a level from a shape's outline, raised by an offset. When the first
        /// outline is refused, it is tried again with straight segments only.</summary>
        static Element Floor(Document doc, SketchShape s, XYZ at, Level lv, ElementId ft,
                             double offFeet)
        {
            // The outline is placed at the level's own elevation, and the floor is then raised by
            // the offset parameter rather than by moving the curves.
            double z = lv.ProjectElevation;
            Element f;
            try { f = RevitCompat.CreateFloor(doc, new List<CurveLoop> { Loop(Curves(s, at, z, false)) },
                                               ft, lv.Id, lv); }
            catch { f = RevitCompat.CreateFloor(doc, new List<CurveLoop> { Loop(Curves(s, at, z, true)) },
                                                ft, lv.Id, lv); }
            // Near-zero offsets are not written at all.
            if (f != null && Math.Abs(offFeet) > 1e-6) SetOffset(f, offFeet);
            return f;
        }

        static string BuildWalls(Document doc, SketchParameters p, XYZ at)
        {
            var lv = LevelAt(doc, at.Z);
            if (lv == null) throw new InvalidOperationException("The project has no levels.");
            var wt = TypeNamed<WallType>(doc, p.WallType);
            var ft = TypeNamed<FloorType>(doc, p.FloorType);
            int walls = 0, floors = 0, failed = 0;
            // This is the height of the base point above the chosen level, in feet. For example, a
            // base at 12 ft over a level at 10 ft gives an offset of 2.
            double off = at.Z - lv.ProjectElevation;
            using (var t = new Transaction(doc, "Pelvatra - sketch to walls and floors"))
            {
                Quiet.Apply(t); t.Start();
                foreach (var s in p.Shapes)
                {
                    // `b` is the bottom offset of the shape above the level and `h` its height,
                    // both in feet.
                    double b = off + s.Base * Ft; double h = s.Height * Ft;
                    // Splines are turned off so that each wall gets a line or arc piece; each
                    // curve becomes one wall, and a wall that fails is counted without stopping
                    // the rest.
                    foreach (var c in Curves(s, at, lv.ProjectElevation, true))
                    {
                        try
                        {
                            // No wall type found means the invalid id is passed instead. The walls
                            // use height h and base offset b, with the remaining flags set to
                            // false.
                            Wall.Create(doc, c, wt != null ? wt.Id : ElementId.InvalidElementId,
                                        lv.Id, h, b, false, false);
                            walls++;
                        }
                        catch { failed++; }
                    }
                    if (!s.Closed || ft == null) continue;
                    try
                    {
                        // The bottom slab sits at the shape's base. The optional roof slab below
                        // is placed at base plus height.
                        if (Floor(doc, s, at, lv, ft.Id, b) != null) floors++;
                    }
                    catch { failed++; }
                    if (p.RoofSlab)
                    {
                        try
                        {
                            if (Floor(doc, s, at, lv, ft.Id, b + h) != null) floors++;
                        }
                        catch { failed++; }
                    }
                }
                t.Commit();
            }
            return walls + " walls and " + floors + " floor slabs created on " + lv.Name + "." +
                   (failed > 0 ? " " + failed + " pieces failed (very short or crossing edges)." : "");
        }

        static string BuildSlabs(Document doc, SketchParameters p, XYZ at)
        {
            var lv = LevelAt(doc, at.Z);
            if (lv == null) throw new InvalidOperationException("The project has no levels.");
            // Unlike the wall route, this route cannot run without a floor type, so a missing one
            // ends it before the transaction starts.
            var ft = TypeNamed<FloorType>(doc, p.FloorType);
            if (ft == null) throw new InvalidOperationException("The project has no floor types.");
            int n = 0, failed = 0;
            double off = at.Z - lv.ProjectElevation;
            using (var t = new Transaction(doc, "Pelvatra - sketch to floor slabs"))
            {
                Quiet.Apply(t); t.Start();
                foreach (var s in p.Shapes)
                {
                    if (!s.Closed) continue;
                    int slabs = (int)SketchParameters.Floors(s, p.FloorHeight);
                    // The loop runs from 0 through `slabs`, and the check below also stops it
                    // above the shape's top. Example: base 0, height 12 m and floor height 3 m
                    // with a count of 4 give slabs at 0, 3, 6, 9 and 12 m.
                    for (int i = 0; i <= slabs; i++)
                    {
                        // `b` is in metres; it is converted to feet and added to the level offset
                        // when the floor is made.
                        double b = s.Base + i * p.FloorHeight;
                        if (b > s.Base + s.Height + 1e-6) break;
                        try
                        {
                            if (Floor(doc, s, at, lv, ft.Id, off + b * Ft) != null) n++;
                        }
                        catch { failed++; }
                    }
                }
                t.Commit();
            }
            return n + " floor slabs created." + (failed > 0 ? " " + failed + " failed." : "");
        }

        // ------------------------------------------------------------------
        // Deleting a placed result.
        // ------------------------------------------------------------------

        /// <summary>Removes a placed sketch instance together with its family.</summary>
        public static void Delete(Document doc, Element inst)
        {
            var fi = inst as FamilyInstance;
            // Anything that is not a valid family instance, walls and floors included, is left in
            // place.
            if (fi == null || !fi.IsValidObject) return;
            using (var t = new Transaction(doc, "Pelvatra - replace sketch"))
            {
                Quiet.Apply(t); t.Start();
                // Deleting the family also removes its placed instances. Failures are ignored, and
                // the transaction is committed either way.
                try { doc.Delete(fi.Symbol.Family.Id); }
                catch { }
                t.Commit();
            }
        }
    }
}
