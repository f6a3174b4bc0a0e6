/*
 * Turns a plan that has already been read (walls, openings, rooms, voids, stairs and furniture in
 * metres from a chosen origin) into Revit elements on one level. It also supplies the dialog's
 * lists and turns PDF pages and CAD files into bitmaps. Choices must run before RenderDwg: it
 * stores the document in DwgDoc and gives the dialog a PDF renderer bound to that document. Build
 * works in phases, each in its own transaction: walls, doors and windows hosted in those walls by
 * index, rooms, floors, stairs, then furniture. Most elements are tried one by one, so a failure
 * is logged and skipped. BuildStoreys runs Build on the chosen level and again on a trimmed copy
 * for each extra storey.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Clipper2Lib;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    // The individual steps behind the Plan to 3D dialog. What goes wrong in one element is caught and
    // logged without spoiling the rest.
    public static class PlanTo3DService
    {
        /// <summary>
        /// Feet per metre. Revit's internal length unit is the foot, so every metre value from the
        /// plan is multiplied by this; a 3 m wall height becomes 9.84 ft.
        /// </summary>
        const double Ft = 3.280839895013123;

        // The document the read-DWG action imports into, for as long as the dialog the action belongs to
        // is open.
        public static Document DwgDoc;

        // Everything the dialog's combo boxes and the DWG reader need from the project, in one place.
        public static PlanChoices Choices(Document doc)
        {
            // Kept so RenderDwg, which is given no document, can import into this one; the field
            // stays set after this call returns.
            DwgDoc = doc;
            var c = new PlanChoices();
            // Levels go in bottom to top by project elevation, the same order Build and
            // BuildStoreys use when the chosen name is not found.
            foreach (var l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.ProjectElevation).ToList())
                c.Levels.Add(l.Name);
            // Only basic wall types are listed, matching the list Build's pick searches; curtain
            // types are listed separately below for the glass runs.
            foreach (var t in new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(t => t.Kind == WallKind.Basic).OrderBy(t => t.Name))
                c.WallTypes.Add(t.Name);
            // Build looks the chosen floor type up by exactly this name, falling back to the first
            // floor type in the project.
            foreach (var t in new FilteredElementCollector(doc).OfClass(typeof(FloorType)).ToElements().OrderBy(t => t.Name))
                c.FloorTypes.Add(t.Name);
            // The entries use Name's "Family : Type" form, which is the string Build compares with
            // s.DoorType and s.WindowType, so the two must stay in step.
            foreach (var s in Symbols(doc, RevitEnums.Doors)) c.DoorTypes.Add(Name(s));
            foreach (var s in Symbols(doc, RevitEnums.Windows)) c.WindowTypes.Add(Name(s));
            // These names feed s.GlassWall, which Build tries first before falling back to name
            // patterns.
            foreach (var t in new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(t => t.Kind == WallKind.Curtain).OrderBy(t => t.Name))
                c.CurtainTypes.Add(t.Name);
            // The closure captures doc, so the dialog can render a page later without holding the
            // document itself.
            c.RenderPdf = (path, page) => RenderPdf(doc, path, page);
            return c;
        }

        /// <summary>
        /// Loaded types of one category, sorted by display name. Types whose name starts with the
        /// prefix SizedType gives its sized copies are left out, so those copies appear neither in
        /// the dialog lists nor among Build's automatic candidates.
        /// </summary>
        static List<FamilySymbol> Symbols(Document doc, BuiltInCategory cat)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(cat)
                .Cast<FamilySymbol>().Where(s => !s.Name.StartsWith("Pelvatra "))
                .OrderBy(Name).ToList();
        }

        /// <summary>
        /// Builds "Family : Type", for example family "Single-Flush" and type "0915 x 2134" give
        /// "Single-Flush : 0915 x 2134". If reading FamilyName throws, f stays empty and only the
        /// type name is returned.
        /// </summary>
        static string Name(FamilySymbol s)
        {
            var f = "";
            try { f = ((ElementType)s).FamilyName; } catch { }
            return (f.Length > 0 ? f + " : " : "") + s.Name;
        }

        // A PDF page as a bitmap, read in its own transaction: the image type it needs is rolled back
        // and not left behind.
        static Bitmap RenderPdf(Document doc, string path, int page)
        {
            // The transaction exists only because ImageType.Create changes the document; it is
            // always rolled back in the finally, whatever happens inside.
            using (var tx = new Transaction(doc, "Pelvatra - read PDF"))
            {
                Quiet.Apply(tx);
                tx.Start();
                try
                {
                    // Relative-path flag false and source Import; the page and resolution are then
                    // set on these options before the type is created.
                    var opts = new ImageTypeOptions(path, false, ImageTypeSource.Import);
                    // By reflection: PageNumber/Resolution may be absent on older Revit versions.
                    try { opts.GetType().GetProperty("PageNumber").SetValue(opts, page, null); } catch { }
                    // Asks for 200 dpi; where the property is missing the exception is swallowed
                    // and the import runs with Revit's default resolution.
                    try { opts.GetType().GetProperty("Resolution").SetValue(opts, 200, null); } catch { }
                    // Creating the image type is what reads and rasterises the PDF page.
                    var type = ImageType.Create(doc, opts);
                    // GetImage is looked up by reflection; when it is missing, or does not return
                    // a Bitmap, img stays null and the method returns null.
                    var gi = type.GetType().GetMethod("GetImage", Type.EmptyTypes);
                    var img = gi != null ? gi.Invoke(type, null) as Bitmap : null;
                    // A copy is taken because the original image belongs to the image type that
                    // the rollback removes; only the copy is handed back.
                    var copy = img != null ? new Bitmap(img) : null;
                    // Records the resolution on the copy while the image type still exists, before
                    // the rollback in finally.
                    PdfDpi(type, img, copy);
                    opts.Dispose();
                    return copy;
                }
                catch (Exception ex) { Log.Write("plan to 3D pdf: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message)); return null; }
                finally { tx.RollBack(); }
            }
        }

        // Models the read plan on the chosen level at the given point and returns the report, one line
        // per kind of element.
        public static string Build(Document doc, PlanBuild b, PlanSettings s, XYZ at, List<MaterialInfo> mats)
        {
            // Matches the dialog's level name exactly; with no match the lowest level is used, and
            // First throws if the project has no level at all.
            var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .FirstOrDefault(l => l.Name == s.Level);
            if (level == null)
                level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.ProjectElevation).First();
            // Every element is placed at this height in feet, so storeys built by BuildStoreys
            // differ only through the level chosen here.
            double z = level.ProjectElevation;
            // Maps plan metres, relative to the pick point, to model feet: with at = (10, 20) ft
            // and a plan point (2, 1) m at zz 0, the result is (16.56, 23.28, z).
            Func<double, double, double, XYZ> X = (x, y, zz) =>
                new XYZ(at.X + x * Ft, at.Y + y * Ft, z + zz * Ft);

            var report = new List<string>();

            // Basic wall types for the walls, curtain wall types for the glass runs.
            var all = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().ToList();
            var types = all.Where(t => t.Kind == WallKind.Basic).ToList();
            var glassTypes = all.Where(t => t.Kind == WallKind.Curtain).ToList();
            // This check runs before the busy window opens and before any transaction starts, so
            // nothing is created when it throws.
            if (types.Count == 0) throw new InvalidOperationException("The project has no basic wall types.");
            // A named type wins when it exists. Otherwise the basic type whose width is nearest
            // the wall thickness is taken, and types without "Generic" in the name get 0.001 ft
            // added, so a Generic type wins a tie. For a 0.2 m wall (0.656 ft), a Generic type of
            // 0.656 ft scores 0 and another of the same width scores 0.001.
            Func<string, double, WallType> pick = (name, th) =>
            {
                if (!string.IsNullOrEmpty(name) && name != "Auto (nearest size)")
                {
                    var one = types.FirstOrDefault(t => t.Name == name);
                    if (one != null) return one;
                }
                return types.OrderBy(t => Math.Abs(SafeWidth(t) - th * Ft) +
                    (t.Name.IndexOf("Generic", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 0.001)).First();
            };
            // The curtain type for glass walls: the chosen one, else a storefront, a curtain wall or the first one.
            WallType glass = null;
            if (glassTypes.Count > 0)
            {
                // The glass type falls back in order: the dialog's choice, the first name
                // containing "Storefront", then "Curtain", then the first curtain type. It stays
                // null when there are none, and glass walls are then built as ordinary walls.
                glass = glassTypes.FirstOrDefault(t => t.Name == s.GlassWall)
                    ?? glassTypes.FirstOrDefault(t => t.Name.IndexOf("Storefront", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? glassTypes.FirstOrDefault(t => t.Name.IndexOf("Curtain", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? glassTypes[0];
            }

            // The finally at the end of Build hides this window on every exit, including
            // exceptions thrown by later phases.
            Busy.Show("Pelvatra is building the plan...");
            try
            {
            // Walls
            var walls = new Wall[b.Walls.Count];
            // Both arrays are indexed like b.Walls, so an opening's Wall index finds its host; a
            // wall that failed leaves a null entry.
            var isGlass = new bool[b.Walls.Count];
            using (var tx = new Transaction(doc, "Pelvatra - plan to 3D: walls"))
            {
                Quiet.Apply(tx);
                tx.Start();
                int made = 0, gl = 0;
                for (int i = 0; i < b.Walls.Count; i++)
                {
                    var w = b.Walls[i];
                    // Progress updates every ten walls, with the wall phase spread over 5% to 30%
                    // of the bar.
                    if (i % 10 == 0) Busy.Percent(0.05 + 0.25 * i / Math.Max(1, b.Walls.Count), "Walls  " + i + " / " + b.Walls.Count);
                    try
                    {
                        double h = WallHeight(w, s);
                        WallType t;
                        if (w.Glass && glass != null) { t = glass; isGlass[i] = true; }
                        else t = pick(w.Kind == "exterior" ? s.ExtWall : w.Kind == "boundary" ? s.ExtWall : s.IntWall, w.Thick);
                        Curve c;
                        // A curved wall is an arc through its two ends and the point MX, MY on the
                        // arc.
                        if (!w.Curved) c = Line.CreateBound(X(w.X1, w.Y1, 0), X(w.X2, w.Y2, 0));
                        else c = Arc.Create(X(w.X1, w.Y1, 0), X(w.X2, w.Y2, 0), X(w.MX, w.MY, 0));
                        // Height is converted to feet, base offset is 0, and the two flags are
                        // flip and structural, both false.
                        walls[i] = Wall.Create(doc, c, t.Id, level.Id, h * Ft, 0, false, false);
                        if (w.Kind == "boundary")
                        {
                            try
                            {
                                // So Revit does not drop a room inside every boundary rectangle.
                                var p = walls[i].get_Parameter(RevitEnums.Get<BuiltInParameter>("WALL_ATTR_ROOM_BOUNDING"));
                                // Setting 0 turns room bounding off for boundary walls when the
                                // parameter exists and is writable.
                                if (p != null && !p.IsReadOnly) p.Set(0);
                            }
                            catch { }
                        }
                        made++;
                        if (isGlass[i]) gl++;
                    }
                    catch (Exception ex) { Log.Write("plan wall: " + ex.Message); }
                }
                // One commit for all walls; walls that threw are missing, and their openings are
                // skipped below.
                tx.Commit();
                // For example "12 walls (3 glass curtain walls)"; the glass part appears only when
                // at least one wall used the curtain type.
                report.Add(made + " walls" + (gl > 0 ? " (" + gl + " glass curtain walls)" : ""));
            }

            // Doors and windows
            int doors = 0, windows = 0, skipped = 0;
            // Shared by every opening in this run and keyed by source type and size, so openings
            // of the same size reuse one sized type.
            var sizedSyms = new Dictionary<string, FamilySymbol>();
            using (var tx = new Transaction(doc, "Pelvatra - plan to 3D: doors and windows"))
            {
                Quiet.Apply(tx);
                tx.Start();
                // Both lists are fetched once, with the sized types already left out by Symbols.
                var dSyms = Symbols(doc, RevitEnums.Doors);
                var wSyms = Symbols(doc, RevitEnums.Windows);
                int n = 0;
                foreach (var o in b.Openings)
                {
                    // n is incremented before the division, so the bar moves from 30% to 50% as
                    // openings are handled.
                    if (n++ % 5 == 0) Busy.Percent(0.30 + 0.20 * n / Math.Max(1, b.Openings.Count), "Doors and windows  " + n + " / " + b.Openings.Count);
                    // An index outside the wall list, or a wall that failed to build, skips the
                    // opening without counting it.
                    var w = o.Wall >= 0 && o.Wall < walls.Length ? walls[o.Wall] : null;
                    if (w == null) continue;
                    // This check comes before the "opening" check below, so a bare gap in a glass
                    // run is also counted as skipped.
                    if (isGlass[o.Wall]) { skipped++; continue; }   // an opening in a curtain run is a panel, not a hole
                    bool door = o.IsDoor;
                    if (o.Kind == "opening") continue;     // gaps in a wall, nothing to put in them
                    var syms = door ? dSyms : wSyms;
                    // Each door or window is passed over with a report note while no family of its
                    // kind is loaded.
                    if (syms.Count == 0) { report.Add("no " + (door ? "door" : "window") + " family is loaded - load one and run again"); continue; }
                    var chosen = door ? s.DoorType : s.WindowType;
                    FamilySymbol sym = null;
                    // An exact match on the "Family : Type" name from the dialog; anything else
                    // falls through to the automatic choice.
                    if (!string.IsNullOrEmpty(chosen) && chosen != "Auto (nearest size)")
                        sym = syms.FirstOrDefault(x => Name(x) == chosen);
                    if (sym == null)
                    {
                        // Otherwise the nearest width, preferring double doors where the plan said one leaf pair.
                        var want = syms;
                        // When the plan reads a double or sliding door, the candidates narrow to
                        // names containing "Double" or "Slid", but only if any exist.
                        if (door && o.Kind == "double_door") { var d = syms.Where(x => Name(x).IndexOf("Double", StringComparison.OrdinalIgnoreCase) >= 0).ToList(); if (d.Count > 0) want = d; }
                        if (door && o.Kind == "sliding_door") { var d = syms.Where(x => Name(x).IndexOf("Slid", StringComparison.OrdinalIgnoreCase) >= 0).ToList(); if (d.Count > 0) want = d; }
                        // Widths are compared in feet. Types with no readable width score 99, so
                        // they come last. A 0.9 m opening (2.95 ft) against types of 3.0 ft and
                        // 2.5 ft scores 0.05 and 0.45, so the 3.0 ft type is chosen.
                        sym = want.OrderBy(x => { double wx = Width(x); return wx > 0 ? Math.Abs(wx - o.Width * Ft) : 99; }).First();
                    }
                    double oh = door ? s.DoorHeight : s.WindowHeight;
                    // This may hand back the original type when no width could be set on a copy.
                    if (s.SizeTypes) sym = SizedType(doc, sym, o.Width, oh, sizedSyms);
                    try
                    {
                        // An inactive type must be activated, and the document regenerated, before
                        // an instance of it can be placed.
                        if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
                        var pt = X(o.X, o.Y, 0);
                        // The plan point is projected onto the host wall's location curve so the
                        // insert sits on the wall; if that fails the plan point is kept.
                        try { var r = ((LocationCurve)w.Location).Curve.Project(pt); if (r != null && r.XYZPoint != null) pt = r.XYZPoint; } catch { }
                        // Doors sit on the level; windows are lifted by the sill height from the
                        // settings.
                        pt = new XYZ(pt.X, pt.Y, z + (door ? 0 : s.Sill * Ft));
                        // Placed as a hosted, non-structural instance in the wall on this level.
                        var inst = doc.Create.NewFamilyInstance(pt, sym, w, level, RevitEnums.NonStructural);
                        if (!door)
                        {
                            // The sill height is also set as an instance parameter; this is
                            // skipped quietly where the family has none.
                            try { inst.get_Parameter(RevitEnums.Get<BuiltInParameter>("INSTANCE_SILL_HEIGHT_PARAM")).Set(s.Sill * Ft); } catch { }
                        }
                        // A NaN SwingX means the plan gave no swing side, and the door keeps its
                        // default facing.
                        if (door && !double.IsNaN(o.SwingX))
                        {
                            try
                            {
                                // Regenerating first makes FacingOrientation reflect the placed
                                // instance.
                                doc.Regenerate();
                                var to = X(o.SwingX, o.SwingY, 0).Subtract(new XYZ(pt.X, pt.Y, z));
                                // When the facing has a positive component toward the swing point,
                                // measured from the door's position in plan, the door is flipped.
                                if (inst.FacingOrientation != null && inst.FacingOrientation.DotProduct(new XYZ(to.X, to.Y, 0)) > 0)
                                    inst.flipFacing();
                            }
                            catch { }
                        }
                        // Only openings that reached this point are counted; failures are logged
                        // by the catch below.
                        if (door) doors++; else windows++;
                    }
                    catch (Exception ex) { Log.Write("plan opening: " + ex.Message); }
                }
                tx.Commit();
            }
            {
                // For example "8 doors and 5 windows (4 sizes as their own types) · 2 in glass
                // walls"; each bracketed part appears only when it applies.
                var bits = new List<string> { doors + " doors and " + windows + " windows" +
                    (s.SizeTypes && sizedSyms.Count > 0 ? " (" + sizedSyms.Count + " sizes as their own types)" : "") +
                    (skipped > 0 ? " · " + skipped + " in glass walls" : "") };
                report.Add(string.Join(" · ", bits.ToArray()));
            }

            // Rooms and floors
            var newRooms = new List<Room>();
            // room means floors are made per room, which needs rooms even when the Rooms box is
            // off; FloorMode 1 is the slab-only mode.
            bool room = s.Floor && s.FloorMode != 1;      // "slab only" ignores the rooms too
            // && binds tighter than ||, so this is (Rooms ticked and rooms read) or room floors
            // wanted.
            if (s.Rooms && b.Rooms.Count > 0 || room)
            {
                Busy.Percent(0.50, "Rooms...");
                int made = 0;
                using (var tx = new Transaction(doc, "Pelvatra - plan to 3D: rooms"))
                {
                    Quiet.Apply(tx);
                    tx.Start();
                    // Regenerating makes the newly committed walls bound the rooms about to be
                    // placed.
                    doc.Regenerate();
                    foreach (var r in b.Rooms)
                    {
                        if (r.Outdoor) continue;
                        try
                        {
                            var p = X(r.X, r.Y, 0);
                            // The room is placed at the read label point, converted to model feet;
                            // the plan's room name is copied onto it.
                            var made1 = doc.Create.NewRoom(level, new UV(p.X, p.Y));
                            if (made1 != null) { made1.Name = r.Name; newRooms.Add(made1); made++; }
                        }
                        catch { }
                    }
                    // For the floors, every closed region on the level gets a room too.
                    if (room)
                    {
                        try
                        {
                            // NewRooms2 fills every enclosed region on the level that still lacks
                            // a room. These rooms join newRooms so they also get floors, but they
                            // are not counted in the report.
                            var ids = doc.Create.NewRooms2(level);
                            if (ids != null)
                                foreach (ElementId id in ids)
                                {
                                    var rm = doc.GetElement(id) as Room;
                                    if (rm != null) newRooms.Add(rm);
                                }
                        }
                        catch (Exception ex) { Log.Write("plan rooms: " + ex.Message); }
                    }
                    tx.Commit();
                }
                // Only rooms placed at read label points are counted here.
                if (s.Rooms) report.Add(made + " rooms");
            }
            if (s.Floor)
            {
                Busy.Percent(0.56, "Floors...");
                // The dialog's floor type by name, else the first floor type; when the project has
                // none, no floor is made at all.
                var floorType = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).ToElements()
                    .FirstOrDefault(x => x.Name == s.FloorType)
                    ?? new FilteredElementCollector(doc).OfClass(typeof(FloorType)).FirstElement();
                double m2 = 0;
                int made = 0;
                if (floorType != null && room)
                {
                    using (var tx = new Transaction(doc, "Pelvatra - plan to 3D: floors"))
                    {
                        Quiet.Apply(tx);
                        tx.Start();
                        doc.Regenerate();
                        var opt = new SpatialElementBoundaryOptions();
                        // Boundaries are taken at the wall finish faces, so room floors stop at
                        // the inner face of the walls.
                        try { opt.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish; } catch { }
                        // Rooms too small, swallowed by a void, or not wanted are deleted at the end.
                        var newSpatial = new List<ElementId>();
                        // Room outlines in plan metres; the leftover footprint floor below is cut
                        // from the drawn area with these.
                        var done = new PathsD();              // the areas that are floored
                        foreach (var r in newRooms)
                        {
                            try
                            {
                                // Room area comes in square feet and is converted to m²; 100 sq ft
                                // gives 9.29 m².
                                double room0 = ((SpatialElement)r).Area * 0.3048 * 0.3048;
                                // Rooms under 0.2 m² get no floor and are deleted before the
                                // commit.
                                if (room0 < 0.2) { newSpatial.Add(r.Id); continue; }
                                // Voids inside the room become holes in its floor; stair voids are skipped, and one
                                // that fills most of the room leaves it without a floor.
                                var holes = new List<CurveLoop>();
                                bool whole = false;
                                foreach (var v in b.Voids)
                                {
                                    if (v.Kind == "stair_void") continue;
                                    // A void belongs to this room when its centre, tested 0.3 m
                                    // above the level, lies inside the room.
                                    if (!r.IsPointInRoom(X((v.X0 + v.X1) / 2, (v.Y0 + v.Y1) / 2, 0.3))) continue;
                                    double area = (v.X1 - v.X0) * (v.Y1 - v.Y0);
                                    // A void over 60% of the room takes its floor away: a 10 m²
                                    // room with a 2 × 3.5 m void (7 m², over 6 m²) gets no floor.
                                    if (area > room0 * 0.6) { whole = true; break; }
                                    // A void becomes a hole only when all four corners are inside
                                    // the room; a void crossing the boundary is left out of the
                                    // floor.
                                    bool inside = true;
                                    foreach (var p in new[] { new[] { v.X0, v.Y0 }, new[] { v.X1, v.Y0 }, new[] { v.X1, v.Y1 }, new[] { v.X0, v.Y1 } })
                                        if (!r.IsPointInRoom(X(p[0], p[1], 0.3))) { inside = false; break; }
                                    if (inside) holes.Add(Loop(new PathD { new PointD(v.X0, v.Y0), new PointD(v.X1, v.Y0), new PointD(v.X1, v.Y1), new PointD(v.X0, v.Y1) }, X));
                                }
                                // Floorless rooms are deleted only when unnamed or still carrying
                                // a name that starts with "Room"; named ones are kept.
                                if (whole) { if (string.IsNullOrEmpty(r.Name) || r.Name.StartsWith("Room")) newSpatial.Add(r.Id); continue; }
                                var segs = ((SpatialElement)r).GetBoundarySegments(opt);
                                if (segs == null || segs.Count == 0) continue;
                                // Boundary curves are flattened onto the level before they go into the loops.
                                var loops = new List<CurveLoop>();
                                foreach (var seg in segs)
                                {
                                    var loop = new CurveLoop();
                                    foreach (var bs in seg)
                                    {
                                        var c = bs.GetCurve();
                                        // Each segment's curve is brought down to the level
                                        // elevation, because a floor sketch must lie in one plane.
                                        if (c != null) loop.Append(Flat(c, z));
                                    }
                                    loops.Add(loop);
                                }
                                // The hole loops follow the boundary loops, so loops[0] is always
                                // the room's outer boundary.
                                loops.AddRange(holes);
                                // The room outline in plan metres, to cut the rooms out of the footprint below.
                                foreach (var seg in segs)
                                {
                                    var path = new PathD();
                                    foreach (var bs in seg)
                                    {
                                        var cv = bs.GetCurve();
                                        if (cv == null) continue;
                                        // Tessellated points are turned back into plan metres
                                        // relative to the pick point, matching the footprint from
                                        // FloorRegions.
                                        foreach (var p in cv.Tessellate()) path.Add(new PointD((p.X - at.X) / Ft, (p.Y - at.Y) / Ft));
                                    }
                                    if (path.Count >= 3) done.Add(path);
                                }
                                // When the full set of loops is rejected, the floor is retried
                                // with the outer boundary alone, dropping holes and inner loops; a
                                // second failure goes to the catch below.
                                try { RevitCompat.CreateFloor(doc, loops, floorType.Id, level.Id, level); }
                                catch { RevitCompat.CreateFloor(doc, new List<CurveLoop> { loops[0] }, floorType.Id, level.Id, level); }
                                // The reported area uses the room's own area, not the floor's.
                                m2 += room0;
                                made++;
                            }
                            catch (Exception ex) { Log.Write("plan room floor: " + ex.Message); }
                        }
                        // The rest of the drawn footprint that no room covers becomes a floor as well: the rooms
                        // are grown a little and cut out, and the rest is opened by 30 cm so no thin strips remain.
                        try
                        {
                        // The drawn footprint as clipper paths in plan metres, outers and holes
                        // together.
                        var drawn = PlanTo3D.FloorRegions(b);
                        // The room outlines grow by 3 cm, so the leftover does not leave slivers
                        // along shared edges.
                        var cut = Clipper.InflatePaths(done, 0.03, JoinType.Miter, EndType.Polygon, 4, 3, 0);  // small overlap, no fragments
                        var rest = Clipper.BooleanOp(ClipType.Difference, drawn, cut, FillRule.EvenOdd, 3);
                        // Shrinking by 30 cm and growing back removes any part narrower than 60
                        // cm: a 40 cm strip vanishes, while a 3 × 2 m area comes back at its size
                        // with mitred corners.
                        rest = Clipper.InflatePaths(Clipper.InflatePaths(rest, -0.30, JoinType.Miter, EndType.Polygon, 4, 3, 0),
                            0.30, JoinType.Miter, EndType.Polygon, 4, 3, 0);
                        // Only what the band enclosed, never the area outside the drawn footprint.
                        rest = Clipper.BooleanOp(ClipType.Intersection, rest, drawn, FillRule.NonZero, 3);
                        // Pieces of positive area over 1.5 m² become floors; negative-area paths
                        // are holes, attached to an outer piece when their first point lies inside
                        // it.
                        var outs = rest.Where(q => Clipper.Area(q) > 1.5).ToList();
                        var holesOut = rest.Where(q => Clipper.Area(q) < 0).ToList();
                        foreach (var o in outs)
                        {
                            var loops = new List<CurveLoop> { Loop(Clipper.SimplifyPath(o, 0.01, true), X) };
                            foreach (var hk in holesOut) if (Clipper.PointInPolygon(hk[0], o) == PointInPolygonResult.IsInside) loops.Add(Loop(hk, X));
                            // The leftover area is added in m², straight from the clipper area of
                            // the outer path.
                            try { RevitCompat.CreateFloor(doc, loops, floorType.Id, level.Id, level); m2 += Clipper.Area(o); made++; }
                            catch (Exception ex) { Log.Write("plan rest floor: " + ex.Message); }
                        }
                        }
                        catch (Exception ex) { Log.Write("plan rest floors: " + ex.Message); }
                        // With the Rooms box off, every room made here, read or filled in, is
                        // deleted once its floor exists.
                        if (!s.Rooms)
                            foreach (var r in newRooms) newSpatial.Add(r.Id);
                        // Distinct is needed because a room can be listed twice, once as too small
                        // or floorless and again here.
                        foreach (var id in newSpatial.Distinct())
                        {
                            try { doc.Delete(id); } catch { }
                        }
                        tx.Commit();
                    }
                }
                // A footprint slab is made in slab-only mode (1), in slab-under-rooms mode (2), or
                // when room floors were wanted and none came out.
                if (floorType != null && (s.FloorMode == 1 || s.FloorMode == 2 || (room && made == 0)))
                {
                    // Slab only, a slab under the rooms, or no room floor made: the drawn footprint becomes
                    // floors, one per outline with its holes.
                    try
                    {
                        var fr = PlanTo3D.FloorRegions(b);
                        using (var tx = new Transaction(doc, "Pelvatra - plan to 3D: slab"))
                        {
                            Quiet.Apply(tx);
                            tx.Start();
                            // Clipper gives outer paths a positive area and holes a negative one,
                            // so the sign splits them.
                            var outers = fr.Where(p => Clipper.Area(p) > 0).ToList();
                            var holes = fr.Where(p => Clipper.Area(p) < 0).ToList();
                            // Mode 2 lowers the slab 5 cm below the level.
                            double drop = s.FloorMode == 2 ? -0.05 : 0;   // a slab under the rooms sits a touch under the level
                            foreach (var outer in outers)
                            {
                                var loops = new List<CurveLoop> { Loop(outer, X) };
                                // Adding each hole's negative area gives the net area: a 100 m²
                                // outline with a 4 m² hole counts 96 m².
                                double a = Clipper.Area(outer);
                                foreach (var h in holes)
                                    if (Clipper.PointInPolygon(h[0], outer) == PointInPolygonResult.IsInside)
                                    {
                                        loops.Add(Loop(h, X));
                                        a += Clipper.Area(h);
                                    }
                                try
                                {
                                    var f = RevitCompat.CreateFloor(doc, loops, floorType.Id, level.Id, level);
                                    if (drop != 0 && f != null)
                                        // A floor's offset is its height above the level, so 5 cm under it takes a minus.
                                        try { f.get_Parameter(RevitEnums.Get<BuiltInParameter>("FLOOR_HEIGHTABOVELEVEL_PARAM")).Set(drop * Ft); } catch { }
                                    // The slab's area is counted only when no room floors were
                                    // counted, so mode 2 does not count the same area twice.
                                    if (!room || made == 0) { m2 += a; made++; }
                                }
                                catch (Exception ex) { Log.Write("plan floor piece: " + ex.Message); }
                            }
                            tx.Commit();
                        }
                    }
                    catch (Exception ex) { Log.Write("plan floor: " + ex.Message); }
                }
                // With room floors: "6 room floors (84 m²)"; otherwise "floor 84 m²" for one piece
                // or "3 floors, 84 m²".
                report.Add(room
                    ? made + " room floors (" + m2.ToString("0") + " m²)" + (s.FloorMode == 2 ? " + a slab under the building" : "")
                    : (made == 1 ? "floor " : made + " floors, ") + m2.ToString("0") + " m²");
            }

            // Stairs: Revit's stair tool when it can be scripted, Generic Models otherwise (always for a way down).
            if (s.Stairs && b.Stairs.Count > 0)
            {
                Busy.Percent(0.64, "Stairs...");
                int revit = 0, gm = 0;
                string stairNote = null;
                var mcache = new Dictionary<string, ElementId>();
                foreach (var st in b.Stairs)
                {
                    // The height used for the stair, sketched or from the settings.
                    double bh = StairHeight(st, s);
                    // The computed layout: runs, landings, riser count, rise and tread. A layout
                    // with no runs is skipped without a trace.
                    var L = PlanTo3D.Layout(st, bh);
                    if (L.Runs.Count == 0) continue;
                    Log.Write("plan stairs: " + st.Kind + (st.Down ? " down" : " up") + " h " + bh.ToString("0.00") +
                        " · " + L.Risers + " risers of " + (L.Rise * 100).ToString("0.0") + " cm, tread " +
                        (L.Tread * 100).ToString("0") + " cm · runs " +
                        string.Join(" | ", L.Runs.Select(r => "(" + r.A.X.ToString("0.00") + "," + r.A.Y.ToString("0.00") + ")->(" + r.B.X.ToString("0.00") + "," + r.B.Y.ToString("0.00") + ") w " + r.Width.ToString("0.00") + " " + r.Risers + "R").ToArray()) +
                        " · landings " + L.Landings.Count);
                    string why = null;
                    // Revit's stair tool is tried only when chosen and only for stairs going up; a
                    // refusal fills why, and the steps are drawn as a Generic Model.
                    if (s.RevitStairs && !st.Down && RevitStairs(doc, level, L, at, out why)) { revit++; continue; }
                    if (why != null) { stairNote = why; Log.Write("plan stairs: " + why); }
                    using (var tx = new Transaction(doc, "Pelvatra - plan to 3D: steps"))
                    {
                        Quiet.Apply(tx);
                        tx.Start();
                        // The stair parts are already in plan coordinates, so no place function is
                        // passed; the shape is named "Stair".
                        if (Shape(doc, PlanTo3D.StairParts(L), null, X, mcache, null, "Stair")) gm++;
                        tx.Commit();
                    }
                }
                // For example "2 Revit stairs and 1 stairs as Generic Models"; the last reason
                // Revit gave is shown only when its stairs were asked for.
                report.Add((revit > 0 ? revit + " Revit stairs" : "") + (revit > 0 && gm > 0 ? " and " : "") +
                    (gm > 0 ? gm + " stairs as Generic Models" : "") + (stairNote != null && s.RevitStairs ? " (Revit stairs: " + stairNote + ")" : ""));
            }

            // Furniture: real Revit families (swappable in Properties) on their native categories, or, with
            // the box ticked off, simple kind-coloured shapes.
            if (s.Furniture && b.Furniture.Count > 0)
            {
                int placed = 0, trees = 0, drawn = 0;
                // The material chosen in the dialog, applied to wood and fabric parts of the
                // pieces drawn as Generic Models; it stays null when none is found.
                ElementId furniture = null;
                var famSyms = new Dictionary<string, FamilySymbol>();

                // The families first, one per key, before the placing transaction.
                if (s.FurnitureFamilies)
                {
                    int fn = 0;
                    foreach (var f in b.Furniture)
                    {
                        fn++;
                        // Trees and plants use Revit planting families instead when that option is
                        // on, so no family is built for them.
                        if ((f.Type == "tree" || f.Type == "plant") && s.RevitTrees) continue;   // Revit's own site planting
                        string key = FurnKey(f);
                        // Pieces that share a key share one family, so each key is built only
                        // once.
                        if (famSyms.ContainsKey(key)) continue;
                        Busy.Show("Pelvatra is building the furniture families...");
                        Busy.Percent(0.70 + 0.20 * fn / b.Furniture.Count, "Furniture families  " + famSyms.Count + "  ·  " + Pretty(f.Type));
                        FamilySymbol sym = null;
                        try { sym = FurnitureSymbol(doc, f, key, s.Material, mats); }
                        catch (Exception ex) { Log.Write("plan furniture family: " + ex.Message); }
                        // A null is stored on failure too, so the key is not tried again and its
                        // pieces are drawn as Generic Models.
                        famSyms[key] = sym;
                    }
                    Busy.Show("Pelvatra is placing the furniture...");
                }

                var plants = new Dictionary<string, FamilySymbol>();
                using (var tx = new Transaction(doc, "Pelvatra - plan to 3D: furniture"))
                {
                    Quiet.Apply(tx);
                    tx.Start();
                    var mcache = new Dictionary<string, ElementId>();
                    // The chosen material, for the wood and fabric parts drawn as Generic Models.
                    try
                    {
                        // Matched by name against the materials the dialog offered; when none
                        // matches, furniture stays null.
                        var mm = mats != null ? mats.FirstOrDefault(m => m.Name == s.Material) : null;
                        if (mm != null) furniture = FamilyKit.EnsureMaterial(doc, mm.Name, mm);
                    }
                    catch { }
                    int n = 0;
                    foreach (var f in b.Furniture)
                    {
                        // The placing pass fills the last stretch of the bar, 90% to 99%.
                        if (n++ % 10 == 0) { Busy.Percent(0.90 + 0.09 * n / b.Furniture.Count, "Furniture  " + n + " / " + b.Furniture.Count); }
                        try
                        {
                            bool plant = f.Type == "tree" || f.Type == "plant";
                            FamilySymbol sym = null;
                            if (plant && s.RevitTrees)
                            {
                                // Plants of the same kind and the same smaller footprint side,
                                // rounded to 0.1 m, share one planting type.
                                string key = f.Type + "|" + Math.Round(Math.Min(f.W, f.D), 1);   // same height for the same plant
                                if (!plants.TryGetValue(key, out sym))
                                    sym = plants[key] = PlantingSymbol(doc, f.Type == "tree", Math.Min(f.W, f.D));
                            }
                            else if (s.FurnitureFamilies) famSyms.TryGetValue(FurnKey(f), out sym);
                            if (sym != null)
                            {
                                if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
                                var p0 = X(f.X, f.Y, 0);
                                // A free, non-hosted instance on the level at the piece's
                                // position.
                                var inst = ((Autodesk.Revit.Creation.ItemFactoryBase)doc.Create).NewFamilyInstance(p0, sym, level, RevitEnums.NonStructural);
                                double ang = f.Facing * Math.PI / 180;
                                // A facing in degrees turns the instance about a vertical axis
                                // through its insertion point; angles near zero skip the call.
                                if (Math.Abs(ang) > 1e-6)
                                    ElementTransformUtils.RotateElement(doc, inst.Id,
                                        Line.CreateBound(p0, p0.Add(XYZ.BasisZ)), ang);
                                if (plant) trees++; else placed++;
                            }
                            else
                            {
                                // Drawn as Generic Models: the parts turned by the piece's facing about its centre.
                                double an = f.Facing * Math.PI / 180, ca = Math.Cos(an), sa = Math.Sin(an);
                                // Part points are measured from the piece's corner, shifted to its
                                // centre, turned by the facing, then moved to the piece's
                                // position. With W 2, D 1 and facing 90°, local (2, 1) becomes (1,
                                // 0.5), turns to (-0.5, 1), and is added to (X, Y).
                                Func<double, double, Pt2> place = (lx0, ly0) => { double lx = lx0 - f.W / 2, ly = ly0 - f.D / 2; return new Pt2(f.X + lx * ca - ly * sa, f.Y + lx * sa + ly * ca); };
                                if (Shape(doc, PlanTo3D.Parts(f), place, X, mcache, furniture, Pretty(f.Type))) drawn++;
                            }
                        }
                        catch (Exception ex) { Log.Write("plan furniture: " + ex.Message); }
                    }
                    tx.Commit();
                }
                // For example "10 furniture families (swap them from Properties) · 4 trees and
                // plants (Revit planting) · 3 pieces as Generic Models"; empty counts leave their
                // part out.
                report.Add((placed > 0 ? placed + " furniture families (swap them from Properties)" : "") +
                    (trees > 0 ? (placed > 0 ? " · " : "") + trees + " trees and plants (Revit planting)" : "") +
                    (drawn > 0 ? ((placed + trees) > 0 ? " · " : "") + drawn + " pieces as Generic Models" : ""));
            }

            Busy.Percent(1.0, "Done");
            Log.Write("plan to 3D: " + string.Join(" · ", report.ToArray()));
            // The same lines go to the log joined by " · " and to the caller one per line.
            return string.Join("\n", report.ToArray());
            }
            finally { Busy.Hide(); }
        }

        /// <summary>
        /// Height in metres. A sketched height over 5 cm wins; NaN means none was sketched.
        /// Boundary and parapet kinds then get their own settings, and every other kind gets the
        /// storey wall height.
        /// </summary>
        public static double WallHeight(ReadWall w, PlanSettings s)
        {
            if (!double.IsNaN(w.Height) && w.Height > 0.05) return w.Height;   // the sketched height wins
            if (w.Kind == "boundary") return s.BoundaryHeight;
            if (w.Kind == "parapet") return s.ParapetHeight;
            return s.WallHeight;
        }

        /// <summary>
        /// Height in metres; a stair going down with no sketched height takes 0.5 m.
        /// </summary>
        public static double StairHeight(PlanStair st, PlanSettings s)
        {
            if (!double.IsNaN(st.Height) && st.Height > 0.05) return st.Height;
            if (st.Down) return 0.5;   // a drop is a level change, not a tower
            return s.WallHeight;
        }

        // A clipper outline in model units (metres, east +X, north +Y) as a closed Revit loop.
        static CurveLoop Loop(PathD p, Func<double, double, double, XYZ> X)
        {
            // Each point joins the next, and the last joins the first, so the path is closed
            // without repeating its first point.
            var loop = new CurveLoop();
            for (int i = 0; i < p.Count; i++)
            {
                var c = p[i];
                var q = p[(i + 1) % p.Count];
                loop.Append(Line.CreateBound(X(c.x, c.y, 0), X(q.x, q.y, 0)));
            }
            return loop;
        }

        // The parts as one Generic Model direct shape, each extruded up from its own base.
        static bool Shape(Document doc, List<FurniturePart> parts, Func<double, double, Pt2> place, Func<double, double, double, XYZ> X, Dictionary<string, ElementId> mcache, ElementId over, string name)
        {
            // Each part becomes one solid, and all solids go into a single DirectShape; parts that
            // fail are logged and left out.
            var solids = new List<GeometryObject>();
            foreach (var p in parts)
            {
                try
                {
                    var pts = new List<XYZ>();
                    foreach (var q in p.Poly)
                    {
                        // With a place function the part's local points are moved into plan metres
                        // first; without one they are used as they are.
                        var r = place != null ? place(q.X, q.Y) : q;
                        var pt = X(r.X, r.Y, p.Z0);
                        // Points closer than 0.004 ft to the previous kept point are dropped, so
                        // no edge is shorter than that.
                        if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(pt) > 0.004) pts.Add(pt);
                    }
                    while (pts.Count > 3 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 0.004) pts.RemoveAt(pts.Count - 1);
                    if (pts.Count < 3) continue;
                    var loop = new CurveLoop();
                    for (int i = 0; i < pts.Count; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                    double h = (p.Z1 - p.Z0) * Ft;
                    // Parts under 0.005 ft high are skipped.
                    if (h < 0.005) continue;
                    // The chosen material goes on the wood and fabric parts; where no material can be made,
                    // the faces keep Revit's default finish for the category.
                    var mid = over != null && (p.Mat == "wood" || p.Mat == "fabric") ? over : PartMat(doc, p.Mat, mcache);
                    if (mid == null) mid = ElementId.InvalidElementId;
                    using (var opt = new SolidOptions(mid, ElementId.InvalidElementId))
                        solids.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, h, opt));
                }
                catch (Exception ex) { Log.Write("plan part: " + ex.Message); }
            }
            if (solids.Count == 0) return false;
            // A new Generic Model direct shape per call, tagged with this plugin's application and
            // data ids.
            var ds = DirectShape.CreateElement(doc, new ElementId(RevitEnums.GenericModelCategory));
            ds.ApplicationId = "Pelvatra";
            ds.ApplicationDataId = "PlanTo3D";
            ds.SetShape(solids);
            // A failed rename is ignored; the shape keeps Revit's default name.
            try { ds.Name = name; } catch { }
            return true;
        }

        // One shared material per part kind, cached for the run; null where it cannot be made.
        static ElementId PartMat(Document doc, string key, Dictionary<string, ElementId> cache)
        {
            ElementId id;
            // The cache also holds nulls, so a material that failed once is not tried again in the
            // same run.
            if (cache.TryGetValue(key, out id)) return id;
            MaterialInfo m;
            switch (key)
            {
                case "wood": m = new MaterialInfo("Pelvatra Furniture - Oak", 150, 108, 66, true); break;
                case "fabric": m = new MaterialInfo("Pelvatra Furniture - Fabric", 186, 176, 160, true); break;
                case "cushion": m = new MaterialInfo("Pelvatra Furniture - Cushion", 214, 206, 190, true); break;
                case "linen": m = new MaterialInfo("Pelvatra Furniture - Linen", 238, 235, 228, true); break;
                case "metal": m = new MaterialInfo("Pelvatra Furniture - Steel", 168, 170, 174, true); break;
                case "dark": m = new MaterialInfo("Pelvatra Furniture - Black", 45, 45, 48, true); break;
                case "white": m = new MaterialInfo("Pelvatra Furniture - White", 246, 246, 244, true); break;
                case "ceramic": m = new MaterialInfo("Pelvatra Furniture - Ceramic", 245, 245, 242, true); break;
                // Glass and water also carry a transparency; unknown keys fall to the default oak
                // below.
                case "glass": m = new MaterialInfo("Pelvatra Furniture - Glass", 190, 220, 230, true) { Transparency = 60 }; break;
                case "stone": m = new MaterialInfo("Pelvatra Furniture - Stone", 205, 200, 190, true); break;
                case "plant": m = new MaterialInfo("Pelvatra Furniture - Plant", 88, 136, 74, true); break;
                case "water": m = new MaterialInfo("Pelvatra Furniture - Water", 140, 190, 215, true) { Transparency = 40 }; break;
                case "trunk": m = new MaterialInfo("Pelvatra Furniture - Bark", 96, 72, 52, true); break;
                default: m = new MaterialInfo("Pelvatra Furniture - Oak", 150, 108, 66, true); break;
            }
            try { id = FamilyKit.EnsureMaterial(doc, m.Name, m); }
            catch { id = null; }
            cache[key] = id;
            return id;
        }

        // Revit API types by name, so the stair tool is reached in whichever build has it.
        static Type RT(params string[] names)
        {
            // Searches the assembly that defines Wall and returns the first name found, or null
            // when none exist.
            var asm = typeof(Wall).Assembly;
            foreach (var n in names) { var t = asm.GetType(n); if (t != null) return t; }
            return null;
        }

        // A property set by reflection; anything the build does not have is left alone.
        static void SetProp(object o, string name, object v)
        {
            try
            {
                var p = o.GetType().GetProperty(name);
                // ChangeType converts the value to the property's type, so an int riser count can
                // fill a double property. Failures are logged, not thrown.
                if (p != null && p.CanWrite) p.SetValue(o, Convert.ChangeType(v, p.PropertyType), null);
            }
            catch (Exception ex) { Log.Write("stairs " + name + ": " + (ex.InnerException ?? ex).Message); }
        }

        // The top level of the run: an existing one where there is one at the target elevation, a new one
        // named after the height otherwise.
        static Level TopLevel(Document doc, Level baseLv, double height)
        {
            // Target elevation in feet; an existing level within 0.03 ft of it is reused.
            var want = baseLv.ProjectElevation + height * Ft;
            var l = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .FirstOrDefault(x => Math.Abs(x.ProjectElevation - want) < 0.03);
            if (l != null) return l;
            using (var tx = new Transaction(doc, "Pelvatra - stair top level"))
            {
                Quiet.Apply(tx);
                tx.Start();
                // The new level is committed in its own transaction before RevitStairs opens its
                // edit scope.
                l = RevitCompat.CreateLevelAt(doc, want);
                // For example a 3.2 m rise names the level with "+3.20"; a failed rename keeps
                // Revit's default name.
                try { l.Name = "Pelvatra - stair top +" + height.ToString("0.00", CultureInfo.InvariantCulture); } catch { }
                tx.Commit();
                return l;
            }
        }

        // A run as Revit's own stair tool draws it: straight runs from its editing scope, with landings
        // between them. Returns false (with the reason) where Revit will not answer, and the
        // Generic Model steps are drawn instead.
        static bool RevitStairs(Document doc, Level lv, StairLayout L, XYZ at, out string err)
        {
            err = null;
            // Without the edit scope, run type or justification type, no stairs can be made; the
            // landing type is optional.
            var scopeType = RT("Autodesk.Revit.DB.StairsEditScope", "Autodesk.Revit.DB.Architecture.StairsEditScope");
            var runType = RT("Autodesk.Revit.DB.Architecture.StairsRun");
            var tLand = RT("Autodesk.Revit.DB.Architecture.StairsLanding");
            var justType = RT("Autodesk.Revit.DB.Architecture.StairsRunJustification");
            if (scopeType == null || runType == null || justType == null) { err = "not available in this Revit"; return false; }
            Level top;
            // The top level is found or created before the edit scope starts.
            try { top = TopLevel(doc, lv, L.Height); }
            catch (Exception ex) { err = "no level at the top (" + ex.Message + ")"; return false; }
            // Maps plan metres to model feet. Heights are used as given, converted to feet,
            // without adding the level's elevation.
            Func<Pt2, double, XYZ> P = (p, zz) => new XYZ(at.X + p.X * Ft, at.Y + p.Y * Ft, zz * Ft);
            object scope = null;
            try
            {
                // StairsEditScope(doc, name); it is disposed in the finally whatever happens.
                scope = Activator.CreateInstance(scopeType, doc, "Pelvatra - stairs");
                // Start(base level, top level) creates the stairs element and returns its id,
                // which hosts every run and landing below.
                var scopeId = (ElementId)scopeType.GetMethod("Start", new[] { typeof(ElementId), typeof(ElementId) }).Invoke(scope, new object[] { lv.Id, top.Id });
                using (var tx = new Transaction(doc, "Pelvatra - stair runs"))
                {
                    Quiet.Apply(tx);
                    tx.Start();
                    var host = doc.GetElement(scopeId);
                    // A concrete stair type where the project has one.
                    try
                    {
                        // The first stairs type whose name contains "Monolithic", "Cast" or
                        // "Concrete"; without one the default type stays.
                        var type = new FilteredElementCollector(doc).OfCategory(RevitEnums.Get<BuiltInCategory>("OST_Stairs"))
                            .WhereElementIsElementType().ToElements()
                            .FirstOrDefault(x => x.GetType().Name == "StairsType" &&
                                (x.Name.IndexOf("Monolithic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 x.Name.IndexOf("Cast", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 x.Name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0));
                        if (type != null) host.ChangeTypeId(type.Id);
                    }
                    catch { }
                    SetProp(host, "DesiredRisersNumber", L.Risers);
                    SetProp(host, "ActualTreadDepth", L.Tread * Ft);
                    // The static CreateStraightRun(document, stairs id, path line, justification),
                    // found by reflection.
                    var createRun = runType.GetMethod("CreateStraightRun", new[] { typeof(Document), typeof(ElementId), typeof(Line), justType });
                    var just = Enum.Parse(justType, "Center");
                    var runs = new List<Element>();
                    foreach (var r in L.Runs)
                    {
                        // ex and ey are the run's unit direction in plan.
                        double rl = SketchModel.Dist(r.A, r.B), ex = (r.B.X - r.A.X) / rl, ey = (r.B.Y - r.A.Y) / rl;
                        // The path line is one tread shorter per riser than the riser count, and
                        // at least one tread long: 9 risers of 0.28 m tread give 2.24 m.
                        double end = Math.Max(L.Tread, (r.Risers - 1) * L.Tread);
                        // Both ends of the path sit at the run's base height.
                        var line = Line.CreateBound(P(r.A, r.Base), P(new Pt2(r.A.X + ex * end, r.A.Y + ey * end), r.Base));
                        var run = (Element)createRun.Invoke(null, new object[] { doc, scopeId, line, just });
                        SetProp(run, "ActualRunWidth", r.Width * Ft);
                        runs.Add(run);
                    }
                    if (tLand != null)
                    {
                        // A sketched landing from the layout's outline for landing i, at that
                        // landing's height; failures are logged and the stairs still commit.
                        Action<int> makeLanding = i =>
                        {
                            try
                            {
                                var loop = new CurveLoop();
                                var pts = L.Landings[i];
                                for (int j = 0; j < pts.Count; j++) loop.Append(Line.CreateBound(P(pts[j], L.LandingZ[i]), P(pts[(j + 1) % pts.Count], L.LandingZ[i])));
                                tLand.GetMethod("CreateSketchedLanding", new[] { typeof(Document), typeof(ElementId), typeof(CurveLoop), typeof(double) })
                                    .Invoke(null, new object[] { doc, scopeId, loop, L.LandingZ[i] * Ft });
                            }
                            catch (Exception ex) { Log.Write("stairs landing: " + (ex.InnerException ?? ex).Message); }
                        };
                        // Read landings are used when they lie more than 5 cm above the bottom and
                        // more than 5 cm below the top.
                        if (L.ReadLandings)
                            for (int i = 0; i < L.Landings.Count; i++)
                            {
                                if (L.LandingZ[i] <= 0.05 || L.LandingZ[i] >= L.Height - 0.05) continue;
                                makeLanding(i);
                            }
                        else
                            for (int i = 0; i + 1 < runs.Count; i++)
                            {
                                bool done = false;
                                try
                                {
                                    var mi = tLand.GetMethod("CreateAutomaticLanding", new[] { typeof(Document), typeof(ElementId), typeof(ElementId) });
                                    if (mi != null)
                                    {
                                        var r = mi.Invoke(null, new object[] { doc, runs[i].Id, runs[i + 1].Id });
                                        var lst = r as System.Collections.ICollection;
                                        // The call may return a collection or a single object: a
                                        // non-empty collection or a non-null object counts as
                                        // success.
                                        done = lst == null ? r != null : lst.Count > 0;
                                    }
                                }
                                catch { }
                                // If no automatic landing came out and the layout has one at this
                                // index, it is sketched instead.
                                if (!done && i < L.Landings.Count) makeLanding(i);
                            }
                    }
                    tx.Commit();
                }
                // The scope commits with a Quiet instance as its failures preprocessor.
                scopeType.GetMethod("Commit", new[] { typeof(IFailuresPreprocessor) }).Invoke(scope, new object[] { new Quiet() });
                return true;
            }
            catch (Exception ex)
            {
                // Reflection wraps errors, so the inner message is used, and it becomes the reason
                // shown in the report.
                err = (ex.InnerException ?? ex).Message;
                return false;
            }
            finally
            {
                // Disposing the scope ends it if it is still open; an error during disposal is
                // ignored.
                var d = scope as IDisposable;
                if (d != null) { try { d.Dispose(); } catch { } }
            }
        }

        // A curve moved onto one elevation: a boundary segment may carry another one, and a floor whose
        // outline is not on its level is not placed where it belongs.
        static Curve Flat(Curve c, double z)
        {
            // Curves already at z within 1e-6 ft are returned unchanged.
            XYZ p = c.GetEndPoint(0), q = c.GetEndPoint(1);
            if (Math.Abs(p.Z - z) < 1e-6 && Math.Abs(q.Z - z) < 1e-6) return c;
            if (c is Line) return Line.CreateBound(new XYZ(p.X, p.Y, z), new XYZ(q.X, q.Y, z));
            // Other curves are rebuilt as an arc through both flattened ends and the flattened
            // point at the normalized middle parameter.
            var m = c.Evaluate(0.5, true);
            return Arc.Create(new XYZ(p.X, p.Y, z), new XYZ(q.X, q.Y, z), new XYZ(m.X, m.Y, z));
        }

        // Everything that picks a family, one key: pieces of the same shape, size and material share one family.
        static string FurnKey(PlanFurniture f)
        {
            // Type, size in centimetres, then shape and seats where they apply: a three-seat sofa
            // of 2.2 × 0.9 m with rect shape gives "Sofa 220x90 3-seat".
            return Pretty(f.Type) + " " + Math.Round(f.W * 100).ToString("0") + "x" + Math.Round(f.D * 100).ToString("0")
                + (f.Shape != null && f.Shape != "rect" ? " " + f.Shape.Replace('_', '-') : "")
                + (f.Seats > 0 && (f.Type == "sofa" || f.Type == "armchair") ? " " + f.Seats + "-seat" : "");
        }

        // The Revit category a furniture family goes in, by what the piece is.
        static string FurnCategory(string t)
        {
            // Appliances and cabinets go to casework, fridges and washers to specialty equipment,
            // sanitary pieces to plumbing, trees and plants to planting, cars to entourage, and
            // everything else to furniture.
            switch (t)
            {
                case "wardrobe": case "stove": case "oven": case "kitchen_island": case "kitchen_counter": case "dishwasher": return "OST_Casework";
                case "fridge": case "washing_machine": return "OST_SpecialityEquipment";
                case "bathtub": case "shower": case "toilet": case "bidet": case "jacuzzi": case "washbasin": case "kitchen_sink": return "OST_PlumbingFixtures";
                case "tree": case "plant": return "OST_Planting";
                case "car": return "OST_Entourage";
                default: return "OST_Furniture";
            }
        }

        static MaterialInfo MatInfo(string key)
        {
            // The same names and colours as PartMat, so a family's material and a Generic Model's
            // material share one name.
            switch (key)
            {
                case "fabric": return new MaterialInfo("Pelvatra Furniture - Fabric", 186, 176, 160, true);
                case "cushion": return new MaterialInfo("Pelvatra Furniture - Cushion", 214, 206, 190, true);
                case "linen": return new MaterialInfo("Pelvatra Furniture - Linen", 238, 235, 228, true);
                case "metal": return new MaterialInfo("Pelvatra Furniture - Steel", 168, 170, 174, true);
                case "dark": return new MaterialInfo("Pelvatra Furniture - Black", 45, 45, 48, true);
                case "white": return new MaterialInfo("Pelvatra Furniture - White", 246, 246, 244, true);
                case "ceramic": return new MaterialInfo("Pelvatra Furniture - Ceramic", 245, 245, 242, true);
                case "glass": return new MaterialInfo("Pelvatra Furniture - Glass", 190, 220, 230, true) { Transparency = 60 };
                case "stone": return new MaterialInfo("Pelvatra Furniture - Stone", 205, 200, 190, true);
                case "plant": return new MaterialInfo("Pelvatra Furniture - Plant", 88, 136, 74, true);
                case "water": return new MaterialInfo("Pelvatra Furniture - Water", 140, 190, 215, true) { Transparency = 40 };
                case "trunk": return new MaterialInfo("Pelvatra Furniture - Bark", 96, 72, 52, true);
                default: return new MaterialInfo("Pelvatra Furniture - Oak", 150, 108, 66, true);
            }
        }

        static string MatParam(string key)
        {
            // The family parameter each material slot binds to, one per part kind; unknown kinds
            // share "Wood Material" with wood.
            switch (key)
            {
                case "fabric": return "Upholstery Material";
                case "cushion": return "Cushion Material";
                case "linen": return "Bedding Material";
                case "metal": return "Metal Material";
                case "dark": return "Dark Material";
                case "white": return "Finish Material";
                case "ceramic": return "Ceramic Material";
                case "glass": return "Glass Material";
                case "stone": return "Top Material";
                case "plant": return "Leaves Material";
                case "water": return "Water Material";
                case "trunk": return "Trunk Material";
                default: return "Wood Material";
            }
        }

        // The piece as a loadable family in its Revit category, reused when a family of the same name is
        // already loaded.
        static FamilySymbol FurnitureSymbol(Document doc, PlanFurniture f, string key, string userMat, List<MaterialInfo> mats)
        {
            // The key makes the family name, so identical pieces always meet the same family.
            string name = "Pelvatra " + key;
            // A loaded family with that name, raw or as FamilyKit sanitises it, is reused, and its
            // first type is returned without building anything.
            foreach (Element fam in new FilteredElementCollector(doc).OfClass(typeof(Family)).ToElements())
                if (fam.Name == name || fam.Name == FamilyKit.Sanitize(name))
                    foreach (ElementId id in ((Family)fam).GetFamilySymbolIds())
                        if (doc.GetElement(id) is FamilySymbol fs) return fs;
            // The user's material is looked up by name; it applies only when the dialog's list
            // holds it.
            MaterialInfo mat = !string.IsNullOrEmpty(userMat) && mats != null ? mats.FirstOrDefault(x => x.Name == userMat) : null;
            // Parts go in per material: one slot per material, each bound to its own material parameter.
            var slots = new Dictionary<string, FamilyKit.Slot>();
            foreach (FurniturePart p in PlanTo3D.Parts(f))
            {
                var pts = new List<XYZ>();
                foreach (Pt2 q in p.Poly)
                {
                    // The family's origin is the centre of the piece: local metres shifted by half
                    // the width and depth, then converted to feet.
                    var pt = new XYZ((q.X - f.W / 2) * Ft, (q.Y - f.D / 2) * Ft, p.Z0 * Ft);
                    if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(pt) > 0.004) pts.Add(pt);
                }
                while (pts.Count > 3 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 0.004) pts.RemoveAt(pts.Count - 1);
                // Near-duplicate points and parts under 2 mm high are dropped, as in Shape.
                if (pts.Count < 3 || p.Z1 - p.Z0 < 0.002) continue;
                var loop = new CurveLoop();
                for (int i = 0; i < pts.Count; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                FamilyKit.Slot s;
                if (!slots.TryGetValue(p.Mat, out s))
                    // The chosen material goes on the wood and fabric parts, the part kind's own material elsewhere.
                    slots[p.Mat] = s = new FamilyKit.Slot(MatParam(p.Mat), (mat != null && (p.Mat == "wood" || p.Mat == "fabric")) ? mat : MatInfo(p.Mat)) { Merge = false };
                // A part whose extrusion fails is left out silently; the rest of the family still
                // builds.
                try { s.Solids.Add(FamilyKit.Extrude(new List<CurveLoop> { loop }, XYZ.BasisZ, (p.Z1 - p.Z0) * Ft)); } catch { }
            }
            // Without any solid there is nothing to build, and the piece falls back to a Generic
            // Model.
            if (slots.Count == 0) return null;
            int bad;
            // The family is built in the piece's category; the bad count is not used here.
            var fam2 = FamilyKit.Build(doc, false, name, new List<FamilyKit.Slot>(slots.Values), null, FurnCategory(f.Type), out bad);
            if (fam2 == null) return null;
            foreach (ElementId id in fam2.GetFamilySymbolIds())
                if (doc.GetElement(id) is FamilySymbol fs) return fs;
            return null;
        }

        // A tree or a plant as a Revit planting family: one already loaded, else one loaded from Revit's own
        // library, picked by the height nearest the piece's size (trees 3.5 to 12 m, plants 0.5 to 2.5 m).
        static FamilySymbol PlantingSymbol(Document doc, bool tree, double size)
        {
            BuiltInCategory cat = RevitEnums.Get<BuiltInCategory>("OST_Planting");
            // Planting types in the project, excluding this plugin's own families by type or
            // display name; rerun after a load.
            Func<List<FamilySymbol>> load = () => new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(cat)
                .Cast<FamilySymbol>().Where(x => !x.Name.StartsWith("Pelvatra") && !Name(x).StartsWith("Pelvatra")).ToList();
            var syms = load();
            // A type counts as a tree when its display name contains "Tree" or "Palm"; anything
            // else counts as a plant.
            Func<FamilySymbol, bool> isTree = x => Name(x).IndexOf("Tree", StringComparison.OrdinalIgnoreCase) >= 0 ||
                Name(x).IndexOf("Palm", StringComparison.OrdinalIgnoreCase) >= 0;
            // A family is loaded from the installed library only when no type of the wanted kind
            // is already in the project.
            if (syms.Count(x => tree ? isTree(x) : !isTree(x)) == 0)
            {
                try
                {
                    // The planting folders of the installed Revit libraries.
                    var lib = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk");
                    var files = new List<string>();
                    if (Directory.Exists(lib))
                        foreach (var d in Directory.GetDirectories(lib, "RVT *"))
                            foreach (var sub in new[] { Path.Combine(d, "Libraries") })
                            {
                                if (!Directory.Exists(sub)) continue;
                                // Only files inside a folder named Planting are candidates.
                                foreach (var f in Directory.GetFiles(sub, "*.rfa", SearchOption.AllDirectories))
                                    if (f.IndexOf(Path.DirectorySeparatorChar + "Planting" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0) files.Add(f);
                            }
                    // First an exact file name, then any name containing "Tree" or "Shrub", then
                    // any planting file at all.
                    string want = tree ? "RPC Tree - Deciduous" : "RPC Shrub";
                    var pick = files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(want, StringComparison.OrdinalIgnoreCase))
                        ?? files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).IndexOf(tree ? "Tree" : "Shrub", StringComparison.OrdinalIgnoreCase) >= 0)
                        ?? files.FirstOrDefault();
                    if (pick != null) { doc.LoadFamily(pick, out _); syms = load(); Log.Write("plan planting loaded: " + Path.GetFileName(pick)); }
                    else Log.Write("plan planting: no planting family in the Revit library");
                }
                catch (Exception ex) { Log.Write("plan planting: " + ex.Message); }
            }
            var typed = syms.Where(x => tree ? isTree(x) : !isTree(x)).ToList();
            // When no type of the wanted kind exists even after loading, any planting type is
            // used.
            if (typed.Count == 0) typed = syms;
            if (typed.Count == 0) return null;
            // Target height in feet: trees 2.2 times the size, held between 3.5 and 12 m; plants
            // 1.6 times, held between 0.5 and 2.5 m. A 4 m tree gives 8.8 m; a 1 m tree gives 3.5
            // m.
            double want2 = (tree ? Math.Max(3.5, Math.Min(12.0, size * 2.2)) : Math.Max(0.5, Math.Min(2.5, size * 1.6))) * Ft;
            // Types without a readable height sort last.
            return typed.OrderBy(x => { double h = PlantHeight(x); return h > 0 ? Math.Abs(h - want2) : 1e9; }).First();
        }

        // The planting type's height from its height parameter; 0 where it has none.
        static double PlantHeight(FamilySymbol s)
        {
            foreach (var n in new[] { "Plant Height", "Height" })
                try
                {
                    var p = s.LookupParameter(n);
                    // The height comes back in feet, as Revit stores it, matching the feet target
                    // in PlantingSymbol.
                    if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
                }
                catch { }
            return 0;
        }

        static double SafeWidth(WallType t)
        {
            // A type whose width cannot be read counts as 0 ft wide, so it ranks by the wall
            // thickness alone.
            try { return t.Width; } catch { return 0; }
        }

        // The width of a door or window family type, from the first width parameter it has.
        static double Width(FamilySymbol s)
        {
            foreach (var n in new[] { "Width", "Rough Width", "Opening Width" })
                try
                {
                    var p = s.LookupParameter(n);
                    // Only a positive value stored as a double counts; a type with none of the
                    // three names returns 0.
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0) return p.AsDouble();
                }
                catch { }
            return 0;
        }

        // A type named for the opening's own size, created from the family with that size and reused: every
        // opening then appears in the Project Browser with its dimensions.
        static FamilySymbol SizedType(Document doc, FamilySymbol sym, double w, double h, Dictionary<string, FamilySymbol> made)
        {
            // For example a 0.9 × 2.1 m door gives a name ending "0.90 x 2.10", using invariant
            // culture so the decimal point never changes.
            string name = "Pelvatra " + w.ToString("0.00", CultureInfo.InvariantCulture) + " x " + h.ToString("0.00", CultureInfo.InvariantCulture);
            // The cache key joins the source type's id with the name, so two families can both
            // have a type of the same size.
            long family = RevitCompat.Value(sym.Id);
            string key = family + "|" + name;
            FamilySymbol ready;
            if (made.TryGetValue(key, out ready)) return ready;
            try
            {
                // A type of that name already in the same family is reused and cached.
                foreach (var s in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
                    if (s.Name == name && RevitCompat.Same(s.Family.Id, sym.Family.Id)) { made[key] = s; return s; }
                var made1 = sym.Duplicate(name) as FamilySymbol;
                if (made1 == null) return sym;
                bool done = false;
                foreach (var pn in new[] { "Width", "Rough Width" })
                {
                    var p = made1.LookupParameter(pn);
                    // The first writable width parameter takes the size in feet; height follows
                    // the same way, but only the width decides success.
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) { p.Set(w * Ft); done = true; break; }
                }
                foreach (var pn in new[] { "Height", "Rough Height" })
                {
                    var p = made1.LookupParameter(pn);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) { p.Set(h * Ft); break; }
                }
                // When no width could be set, the original type is cached and returned for this
                // key.
                if (!done) { made[key] = sym; return sym; }
                made[key] = made1;
                return made1;
            }
            catch (Exception ex)
            {
                // On any error the original type is cached too, so the failure is not repeated for
                // this size.
                Log.Write("plan size type: " + ex.Message);
                made[key] = sym;
                return sym;
            }
        }

        static string Pretty(string t)
        {
            // Underscores become spaces and the first letter is capitalised: "kitchen_sink"
            // becomes "Kitchen sink".
            var s = t.Replace('_', ' ');
            return s.Length > 0 ? char.ToUpper(s[0]) + s.Substring(1) : s;
        }

        // What the PDF's image type actually holds, recorded before the bitmap is disposed with it.
        static void PdfDpi(ImageType type, Bitmap from, Bitmap to)
        {
            // Nothing is done when either bitmap is missing.
            if (from == null || to == null) return;
            try
            {
                double dpi = 0;
                try
                {
                    var prop = type.GetType().GetProperty("Resolution");
                    if (prop != null) dpi = Convert.ToDouble(prop.GetValue(type, null), CultureInfo.InvariantCulture);
                }
                catch { }
                Log.Write("plan to 3D pdf: " + to.Width + " x " + to.Height + " px, type " + dpi.ToString("0.#") + " dpi, bitmap " +
                    from.HorizontalResolution.ToString("0.#") + " dpi");
                // The image type's resolution wins when it lies between 30 and 4800 dpi. Otherwise
                // the source bitmap's own resolution is copied, unless it is the 96 dpi default.
                if (dpi >= 30 && dpi <= 4800) to.SetResolution((float)dpi, (float)dpi);
                else if (Math.Abs(from.HorizontalResolution - 96) > 0.5f) to.SetResolution(from.HorizontalResolution, from.VerticalResolution);
            }
            catch (Exception ex) { Log.Write("plan to 3D pdf dpi: " + ex.Message); }
        }

        // The plan, then the same plan again on each extra storey above the chosen level, creating the
        // levels that are missing. Returns the first storey's report and a line for the storeys.
        public static string BuildStoreys(Document doc, PlanBuild b, PlanSettings s, XYZ at, List<MaterialInfo> mats)
        {
            // The first storey is built with the settings as they are; its report is what this
            // method returns, with one line added.
            string report = Build(doc, b, s, at, mats);
            int extra = s != null ? s.ExtraStoreys : 0;
            if (extra <= 0) return report;

            // One copy of the plan per storey, each a wall height above the one below.
            var levels = new List<Level>();
            foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(Level)))
                if (e is Level l) levels.Add(l);
            Level baseLv = null;
            foreach (var l in levels)
                if (l.Name == s.Level) baseLv = l;
            if (baseLv == null)
                foreach (var l in levels)
                    if (baseLv == null || l.ProjectElevation < baseLv.ProjectElevation) baseLv = l;
            // Without any level no further storey can be placed, and the first report alone is
            // returned.
            if (baseLv == null) return report;

            // One trimmed copy serves every upper storey.
            var extras = UpperCopy(b);
            // Storey height is at least 2 m, converted to feet: a 3 m wall height gives 9.84 ft.
            double storey = Math.Max(2.0, s.WallHeight) / 0.3048;   // the storey height in feet
            string chosen = s.Level;
            int made = 1;
            try
            {
                for (int n = 1; n <= extra; n++)
                {
                    // Storeys are stacked from the base level's elevation, one storey height
                    // apart.
                    double elev = baseLv.Elevation + n * storey;
                    Level lv = null;
                    foreach (var l in levels)
                        if (Math.Abs(l.Elevation - elev) < 0.02) lv = l;
                    if (lv == null)
                    {
                        using (var tx = new Transaction(doc, "Pelvatra - level"))
                        {
                            Quiet.Apply(tx);
                            tx.Start();
                            lv = Level.Create(doc, elev);
                            // For example the second storey at 3 m becomes "Storey 2 (+3.00)"
                            // after the plugin's prefix.
                            try { lv.Name = "Pelvatra Storey " + (n + 1) + " (+" + (n * s.WallHeight).ToString("0.00", CultureInfo.InvariantCulture) + ")"; } catch { }
                            tx.Commit();
                            levels.Add(lv);
                        }
                    }
                    // Build finds its level by name in the settings, so the name is swapped for
                    // each storey and restored in the finally, even when a Build throws.
                    s.Level = lv.Name;
                    // The upper storeys' own reports are not kept.
                    Build(doc, extras, s, at, mats);
                    made++;
                }
            }
            finally { s.Level = chosen; }
            // made counts the first storey as well: two extra storeys report "3 storeys".
            return report + "\n" + made + " storeys: the same plan on every level, " + s.WallHeight.ToString("0.00", CultureInfo.InvariantCulture) + " m apart.";
        }

        // The plan for the upper storeys: walls, openings, rooms, stairs and voids as read; boundary walls
        // are not repeated (each keeps its place in the list, so the openings' wall numbers still hold),
        // and trees, plants and cars stay on the ground.
        static PlanBuild UpperCopy(PlanBuild b)
        {
            // Scale, offset and size are copied, so the upper storeys are placed exactly over the
            // first.
            var u = new PlanBuild();
            u.MetersPerPixel = b.MetersPerPixel;
            u.OffX = b.OffX;
            u.OffY = b.OffY;
            u.Width = b.Width;
            u.Depth = b.Depth;
            foreach (var w in b.Walls)
            {
                if (w.Kind == "boundary")
                    u.Walls.Add(new ReadWall { X1 = w.X1, Y1 = w.Y1, X2 = w.X1, Y2 = w.Y1, Thick = w.Thick, Kind = "interior" });
                else u.Walls.Add(w);
            }
            foreach (var o in b.Openings)
                if (o.Wall >= 0 && o.Wall < b.Walls.Count && b.Walls[o.Wall].Kind != "boundary") u.Openings.Add(o);
            u.Rooms.AddRange(b.Rooms);
            u.Stairs.AddRange(b.Stairs);
            u.Voids.AddRange(b.Voids);
            u.StairSource.AddRange(b.StairSource);
            foreach (var f in b.Furniture)
                if (f.Type != "tree" && f.Type != "plant" && f.Type != "car") u.Furniture.Add(f);
            // The upper storeys' furniture source is the filtered list, not the original one.
            u.FurnitureSource.AddRange(u.Furniture);
            return u;
        }

        // Imports a CAD file into a throwaway drafting view through Revit's own importer, reads the imported
        // lines back as segments, rolls the import back and draws the segments on a bitmap. The scale and
        // the size in metres come back with it.
        public static Bitmap RenderDwg(string path, string unit, out double metersPerPixel, out double widthM, out double depthM)
        {
            metersPerPixel = 0;
            widthM = 0;
            depthM = 0;
            var doc = DwgDoc;
            // DwgDoc is set only by Choices, so reading a CAD file needs the dialog opened from
            // Revit.
            if (doc == null) throw new InvalidOperationException("Open Plan to 3D from Revit to read AutoCAD files.");

            var segs = new List<double[]>();
            int ignored = 0;
            using (var tx = new Transaction(doc, "Pelvatra - read DWG"))
            {
                Quiet.Apply(tx);
                tx.Start();
                try
                {
                    ViewFamilyType drafting = null;
                    foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
                    {
                        var vft = e as ViewFamilyType;
                        // The first view type whose family is Drafting; the throwaway view is made
                        // from it.
                        if (vft != null && vft.ViewFamily.ToString() == "Drafting") { drafting = vft; break; }
                    }
                    if (drafting == null) throw new InvalidOperationException("This project has no drafting view type, so the AutoCAD file cannot be read.");
                    // The view and the import both vanish with the rollback below; only the
                    // segment numbers survive it.
                    var view = ViewDrafting.Create(doc, drafting.Id);

                    // Options are built by reflection so this compiles whatever the API version.
                    var api = typeof(Document).Assembly;
                    var optType = api.GetType("Autodesk.Revit.DB.DWGImportOptions");
                    if (optType == null) throw new InvalidOperationException("This Revit cannot import AutoCAD files.");
                    var opts = Activator.CreateInstance(optType);
                    try
                    {
                        // Importing into this view only, at the origin, in black and white; the
                        // unit comes from the caller, or Default when none is given.
                        DwgSet(opts, "ThisViewOnly", true);
                        DwgEnum(api, opts, "Unit", "Autodesk.Revit.DB.ImportUnit", string.IsNullOrEmpty(unit) ? "Default" : unit);
                        DwgEnum(api, opts, "Placement", "Autodesk.Revit.DB.ImportPlacement", "Origin");
                        DwgEnum(api, opts, "ColorMode", "Autodesk.Revit.DB.ImportColorMode", "BlackAndWhite");

                        // Document.Import(string, DWGImportOptions, View, out ElementId)
                        var imp = typeof(Document).GetMethod("Import", new[] { typeof(string), optType, typeof(View), typeof(ElementId).MakeByRefType() });
                        if (imp == null) throw new InvalidOperationException("This Revit cannot import AutoCAD files.");
                        var args = new object[] { path, opts, view, null };
                        var res = imp.Invoke(doc, args);
                        var id = args[3] as ElementId;
                        // A false result, a non-bool result or a missing element id all stop the
                        // read.
                        if (!(res is bool) || !(bool)res || id == null) throw new InvalidOperationException("Revit could not import this AutoCAD file.");

                        var el = doc.GetElement(id);
                        var gopt = new Options();
                        gopt.View = view;
                        var g = el != null ? el.get_Geometry(gopt) : null;
                        // When nothing comes back through the view, the geometry is read again
                        // without a view.
                        if (g == null)
                        {
                            gopt = new Options();
                            g = el != null ? el.get_Geometry(gopt) : null;
                        }
                        DwgCollect(doc, g, segs, 0, ref ignored);
                    }
                    finally { if (opts is IDisposable) ((IDisposable)opts).Dispose(); }
                }
                catch (TargetInvocationException ex) { throw new InvalidOperationException(ex.InnerException != null ? ex.InnerException.Message : ex.Message); }
                finally { tx.RollBack(); }
            }

            // An import with nothing readable stops here, after the rollback.
            if (segs.Count == 0) throw new InvalidOperationException("No lines were found in this AutoCAD file (only the model space lines are read).");

            // The bounds of every segment, in feet.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var s in segs)
            {
                x0 = Math.Min(x0, Math.Min(s[0], s[2])); y0 = Math.Min(y0, Math.Min(s[1], s[3]));
                x1 = Math.Max(x1, Math.Max(s[0], s[2])); y1 = Math.Max(y1, Math.Max(s[1], s[3]));
            }
            // Width and depth never fall below 1e-6 ft, so a drawing with no extent in one
            // direction does not divide by zero.
            double wf = Math.Max(1e-6, x1 - x0), df = Math.Max(1e-6, y1 - y0);
            widthM = wf * 0.3048;
            depthM = df * 0.3048;
            // The longer side is drawn 3200 px long: a 100 × 50 ft drawing gives 32 px per foot
            // and a bitmap of 3280 × 1680 px, with 40 px margins.
            double sc = 3200.0 / Math.Max(wf, df);
            int bw = Math.Max(64, (int)Math.Ceiling(wf * sc) + 80);
            int bh = Math.Max(64, (int)Math.Ceiling(df * sc) + 80);

            Bitmap bmp = new Bitmap(bw, bh);
            bmp.SetResolution(96f, 96f);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(System.Drawing.Color.Black, 2f))
                    foreach (var s in segs)
                    {
                        // Y is flipped because bitmap rows grow downward while plan Y grows north.
                        float ax = (float)(40 + (s[0] - x0) * sc), ay = (float)(bh - 40 - (s[1] - y0) * sc);
                        float cx = (float)(40 + (s[2] - x0) * sc), cy = (float)(bh - 40 - (s[3] - y0) * sc);
                        g.DrawLine(pen, ax, ay, cx, cy);
                    }
            }
            // Metres per pixel follow from the scale: 32 px per foot gives 0.3048 / 32 = 0.009525
            // m.
            metersPerPixel = 0.3048 / sc;
            Log.Write("plan to 3D dwg: " + Path.GetFileName(path) + ", units " + (string.IsNullOrEmpty(unit) ? "Default" : unit) +
                ", " + segs.Count + " segments (" + ignored + " annotation layers skipped), " +
                widthM.ToString("0.00", CultureInfo.InvariantCulture) + " x " + depthM.ToString("0.00", CultureInfo.InvariantCulture) + " m, " + bw + " x " + bh + " px");
            return bmp;
        }

        static void DwgSet(object o, string name, object v)
        {
            try
            {
                var p = o.GetType().GetProperty(name);
                // Missing or read-only properties are left alone; a failed set is logged, not
                // thrown.
                if (p != null && p.CanWrite) p.SetValue(o, v, null);
            }
            catch (Exception ex) { Log.Write("plan to 3D dwg option " + name + ": " + ex.Message); }
        }

        static void DwgEnum(Assembly api, object o, string name, string enumType, string value)
        {
            try
            {
                var t = api.GetType(enumType);
                // The enum type and value are resolved by name; a missing type skips the option,
                // and an unknown value is logged.
                if (t != null) DwgSet(o, name, Enum.Parse(t, value));
            }
            catch (Exception ex) { Log.Write("plan to 3D dwg option " + name + "=" + value + ": " + ex.Message); }
        }

        // True for what should not be read as walls: styles on the dimension, hatch, text or defpoints layers.
        static bool DwgSkip(Document doc, GeometryObject g)
        {
            try
            {
                // Geometry with no valid style id is kept as drawing lines.
                if (g.GraphicsStyleId == null || !RevitCompat.IsValid(g.GraphicsStyleId)) return false;
                var c = doc.GetElement(g.GraphicsStyleId) as GraphicsStyle;
                var cat = (c != null && c.GraphicsStyleCategory != null) ? c.GraphicsStyleCategory.Name : "";
                cat = (cat ?? "").ToUpperInvariant();
                // A case-insensitive substring match on the style category name, so a layer such
                // as "A-ANNO-TEXT" is skipped.
                return cat.Contains("DIM") || cat.Contains("HATCH") || cat.Contains("TEXT") || cat.Contains("ANNO")
                    || cat.Contains("DEFPOINTS") || cat.Contains("TITLE") || cat.Contains("BORDER");
            }
            catch { return false; }
        }

        static void DwgCollect(Document doc, GeometryElement ge, List<double[]> segs, int depth, ref int skipped)
        {
            // Recursion stops past eight nested levels and once more than 400000 segments are
            // gathered; the cap is checked only when a call starts.
            if (ge == null || depth > 8 || segs.Count > 400000) return;
            foreach (var g in ge)
            {
                if (g == null) continue;
                var gi = g as GeometryInstance;
                if (gi != null)
                {
                    // Block instances are opened and their geometry read with the instance
                    // transform applied.
                    DwgCollect(doc, gi.GetInstanceGeometry(), segs, depth + 1, ref skipped);
                    continue;
                }
                if (DwgSkip(doc, g)) { skipped++; continue; }
                IList<XYZ> pts = null;
                try
                {
                    var c = g as Curve;
                    // Curves are tessellated into points; polylines give their coordinates through
                    // a reflected GetCoordinates.
                    if (c != null) pts = c.Tessellate();
                    else if (g.GetType().Name == "PolyLine")
                    {
                        var gc = g.GetType().GetMethod("GetCoordinates", Type.EmptyTypes);
                        pts = gc != null ? gc.Invoke(g, null) as IList<XYZ> : null;
                    }
                }
                catch { }
                if (pts == null) continue;
                // Consecutive points become segments; Z is dropped, so the drawing is read flat in
                // plan.
                for (int i = 0; i + 1 < pts.Count; i++)
                    segs.Add(new[] { pts[i].X, pts[i].Y, pts[i + 1].X, pts[i + 1].Y });
            }
        }
    }
}
