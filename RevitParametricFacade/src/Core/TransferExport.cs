/*
 * Exports the open Revit document as one gzip-compressed JSON file, and returns a one-line summary
 * of counts. Run builds a single dictionary in a fixed order: project info, levels and grids,
 * basic walls, floors and ceilings, footprint roofs, family instances, rooms, tessellated geometry
 * of the remaining model elements, then views and sheets. MiniJson serialises the dictionary at
 * the end. Three collections in Run are shared across the sections: a type table deduplicated by
 * kind and name, a material table filled lazily by the Mat lambda, and a set of exported host ids
 * that must be complete before instances are read so that doors and windows attach only to walls
 * that were written. Parameters are read by BuiltInParameter name through helpers that turn a
 * missing parameter, an unknown name or a read failure into a default value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>Pelvatra Transfer: the whole model as one gzip file,
    /// readable by converters for the other BIM platforms. Geometry is
    /// tessellated by Revit itself (faces after cuts and joins, families nested);
    /// arc walls carry their true radius; every element carries its family and
    /// type; openings are tagged with their host; shapes carry their materials.
    /// </summary>
    public static class TransferExport
    {
        /// <summary>
        /// Written to the model's "format" key next to "version", so a reader can recognise the
        /// file and its layout before parsing further.
        /// </summary>
        public const string Format = "pelvatra-transfer";
        public const int Version = 1;

        // ---- parameter helpers by name (avoids direct references that
        // might not exist on every version) ----------------------------
        public static BuiltInParameter BP(string n) { return (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), n); }
        /// <summary>
        /// BP parses the name inside the try, so a name the running API does not define gives null
        /// here, the same as a null element or an absent parameter.
        /// </summary>
        public static Parameter Par(Element e, string bip)
        {
            try { return e != null ? e.get_Parameter(BP(bip)) : null; } catch { return null; }
        }
        /// <summary>
        /// Returns def when the parameter is missing, has no value or AsDouble throws. Values come
        /// back in Revit internal units, which are feet for lengths.
        /// </summary>
        public static double D(Element e, string bip, double def = 0)
        {
            Parameter p = Par(e, bip);
            try { return p != null && p.HasValue ? p.AsDouble() : def; } catch { return def; }
        }
        /// <summary>
        /// Integer counterpart of D, used for enum and yes/no parameters. For example, I(w,
        /// "WALL_ATTR_ROOM_BOUNDING", 1) yields 1 when the wall has no such parameter.
        /// </summary>
        public static int I(Element e, string bip, int def = 0)
        {
            Parameter p = Par(e, bip);
            try { return p != null && p.HasValue ? p.AsInteger() : def; } catch { return def; }
        }
        /// <summary>
        /// Every path returns a string, with "" in place of a null or failed read, so the JSON gets
        /// an empty string rather than a null.
        /// </summary>
        public static string S(Element e, string bip)
        {
            Parameter p = Par(e, bip);
            try { return p != null && p.HasValue ? (p.AsString() ?? "") : ""; } catch { return ""; }
        }
        /// <summary>
        /// Returns null rather than InvalidElementId when the parameter is absent, so callers can
        /// fall back to another id with ??.
        /// </summary>
        public static ElementId Id(Element e, string bip)
        {
            Parameter p = Par(e, bip);
            try { return p != null && p.HasValue ? p.AsElementId() : null; } catch { return null; }
        }

        /// <summary>
        /// Six decimals of a foot is about 0.0003 mm, so rounding trims float noise from the JSON
        /// without moving geometry visibly.
        /// </summary>
        private static double R(double v) { return Math.Round(v, 6); }     // feet
        /// <summary>
        /// A point as a three-item list [x, y, z], each coordinate rounded by R.
        /// </summary>
        public static List<object> P(XYZ p) { return new List<object>{R(p.X), R(p.Y), R(p.Z)}; }

        /// <summary>
        /// Returns the BuiltInCategory member name such as "OST_Walls", or "" when the element has
        /// no category or both lookups fail. The category filters in Run compare against these
        /// names.
        /// </summary>
        public static string CategoryName(Element e)
        {
            Category cat = null;
            try { cat = e.Category; } catch { }
            if (cat == null) return "";
            try
            {
                // Reflection is used so the same code runs whether or not Category exposes a
                // BuiltInCategory property. A failure falls through to the id-based lookup below.
                PropertyInfo bic = typeof(Category).GetProperty("BuiltInCategory"); // 2022+
                if (bic != null) return bic.GetValue(cat, null).ToString();
            }
            catch { }
            try
            {
                object idv = cat.Id; // older versions: BuiltInCategory lives in the Id
                // Reads whichever of Value or IntegerValue the id type has. If neither exists,
                // GetProperty returns null, the resulting exception is caught, and the method
                // returns "".
                long v = Convert.ToInt64((idv.GetType().GetProperty("Value") ?? idv.GetType().GetProperty("IntegerValue")).GetValue(idv, null));
                // An integer with no named enum member prints as its digits, so such categories
                // match none of the "OST_" names tested in Run.
                return Enum.ToObject(typeof(BuiltInCategory), (int)v).ToString();
            }
            catch { return ""; }
        }

        // one curve as an object: a line {l}, an arc {a: start, ref, end},
        // otherwise a tessellated polyline {p}
        public static System.Collections.Generic.Dictionary<string, object> CurveObj(Curve c)
        {
            // A line is stored as six numbers: start x, y, z, then end x, y, z.
            if (c is Line) return MiniJson.Obj("l", Flat(c.GetEndPoint(0), c.GetEndPoint(1)));
            if (c is Arc)
            {
                // Start, normalised midpoint and end are three points on the circle, so a reader
                // can rebuild the true centre and radius. If Evaluate throws, the arc falls
                // through to tessellation.
                try { return MiniJson.Obj("a", Flat(c.GetEndPoint(0), c.Evaluate(0.5, true), c.GetEndPoint(1))); } catch { }
            }
            List<object> pts = new List<object>();
            // Splines, ellipses and similar curves become Revit's own tessellation, flattened as
            // x, y, z triples. If tessellation fails, the list stays empty.
            try { foreach (XYZ p in c.Tessellate()) { pts.Add(R(p.X)); pts.Add(R(p.Y)); pts.Add(R(p.Z)); } } catch { }
            return MiniJson.Obj("p", pts);
        }
        /// <summary>
        /// Concatenates the rounded coordinates of the points in argument order, three numbers per
        /// point.
        /// </summary>
        private static List<object> Flat(params XYZ[] ps)
        {
            List<object> o = new List<object>();
            foreach (XYZ p in ps) { o.Add(R(p.X)); o.Add(R(p.Y)); o.Add(R(p.Z)); }
            return o;
        }

        // ---------------------------------------------------------------
        // main
        // ---------------------------------------------------------------
        public static string Run(Document doc, string path, Action<string> progress)
        {
            // the model
            Dictionary<string, object> model = new Dictionary<string, object>
            {
                {"format", Format}, {"version", Version}, {"revit", doc.Application.VersionNumber},
                {"title", doc.Title}, {"date", DateTime.Now.ToString("yyyy-MM-dd HH:mm")}
            };
            // Holds the UniqueIds of walls, floors, ceilings and roofs once their record is added.
            // The instance section reads it only for walls, to decide whether a door or window
            // becomes an opening.
            HashSet<string> doneW = new HashSet<string>();   // exported hosts: walls for their openings

            // Materials keyed by name. Mat fills the table on first use, from wall type layers and
            // from mesh faces, so it is written only after the shapes section.
            Dictionary<string, Dictionary<string, object>> mats = new Dictionary<string, Dictionary<string, object>>();
            // Resolves a material id to its name and records the material on first sight. A null,
            // invalid or non-material id gives "". A second material with an already-seen name
            // reuses the first entry.
            Func<ElementId, string> Mat = (id) =>
            {
                if (id == null || id == ElementId.InvalidElementId) return "";
                Material m = null;
                try { m = doc.GetElement(id) as Material; } catch { }
                if (m == null) return "";
                if (!mats.ContainsKey(m.Name))
                {
                    Color co = null;
                    try { co = m.Color; } catch { }
                    // When the colour is missing or invalid, each channel falls back to 180, a mid
                    // grey. "t" is the material's transparency.
                    mats[m.Name] = MiniJson.Obj("name", m.Name,
                        "r", co != null && co.IsValid ? co.Red : 180, "g", co != null && co.IsValid ? co.Green : 180,
                        "b", co != null && co.IsValid ? co.Blue : 180, "t", m.Transparency);
                }
                return m.Name;
            };

            // project info
            try
            {
                // Any exception in this block leaves the "project" key out of the model. A single
                // missing parameter only yields "" through S.
                ProjectInfo pi = doc.ProjectInformation;
                Dictionary<string, object> pr = new Dictionary<string, object>();
                foreach (string k in new string[] { "PROJECT_NAME", "PROJECT_NUMBER", "CLIENT_NAME", "PROJECT_ADDRESS", "PROJECT_BUILDING_NAME", "PROJECT_AUTHOR", "PROJECT_ORGANIZATION_NAME", "PROJECT_STATUS", "PROJECT_ISSUE_DATE" })
                    pr[k] = S(pi, k);
                model["project"] = pr;
            }
            catch { }

            // levels and grids: an architect's quantities need them
            progress("Levels and grids");
            // Gives "" for a null id or for an element that is not a Level, such as an unconnected
            // wall top.
            Func<ElementId, string> LvlName = (id) =>
            {
                Element le = (id != null) ? doc.GetElement(id) : null;
                return (le is Level) ? le.Name : "";
            };
            List<object> levels = new List<object>();
            // Elevations are written in feet, rounded to six decimals.
            foreach (Element le in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements())
                levels.Add(MiniJson.Obj("name", le.Name, "z", R(((Level)le).Elevation)));
            model["levels"] = levels;
            List<object> grids = new List<object>();
            // Grids whose curve cannot be read are left out. Arc grids keep their three-point form
            // through CurveObj.
            foreach (Element ge in new FilteredElementCollector(doc).OfClass(typeof(Grid)).ToElements())
            {
                Curve gc = null;
                try { gc = ((Grid)ge).Curve; } catch { }
                if (gc != null) grids.Add(MiniJson.Obj("name", ge.Name, "c", CurveObj(gc)));
            }
            model["grids"] = grids;
            progress("Types and materials");

            // families and types (each type once, the composition once)
            Func<Element, Dictionary<string, object>> TypeObj = delegate(Element te)
            {
                Dictionary<string, object> t = MiniJson.Obj("name", te.Name);
                HostObjAttributes ha = te as HostObjAttributes;
                if (ha != null)
                {
                    try
                    {
                        CompoundStructure cs = ha.GetCompoundStructure();
                        if (cs != null)
                        {
                            List<object> layers = new List<object>();
                            foreach (CompoundStructureLayer la in cs.GetLayers())
                                layers.Add(MiniJson.Obj("w", R(la.Width), "fn", (int)la.Function, "mat", Mat(la.MaterialId)));
                            t["layers"] = layers;
                            t["core0"] = cs.GetFirstCoreLayerIndex();
                            t["core1"] = cs.GetLastCoreLayerIndex();
                        }
                    }
                    catch { }
                }
                t["function"] = I(te, "FUNCTION_PARAM", -1);
                return t;
            };
            Dictionary<string, object> types = new Dictionary<string, object>();
            // Registers a type once per kind and name, for example under "wall|" plus the type
            // name. If two types of one kind share a name, the first one seen is kept.
            Action<string, Element> AddType = delegate(string kind, Element te)
            {
                if (te == null) return;
                string key = kind + "|" + te.Name;
                if (!types.ContainsKey(key))
                {
                    Dictionary<string, object> t = TypeObj(te);
                    t["kind"] = kind;
                    types[key] = t;
                }
            };

            // ---- walls ------------------------------------------------
            progress("Walls");
            List<object> walls = new List<object>();
            // Only basic walls whose location is a straight line or an arc are written. Other
            // walls and other curve shapes are skipped here.
            foreach (Element we in new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().ToElements())
            {
                Wall w = we as Wall;
                WallType wt = null;
                try { wt = w.WallType; } catch { }
                // A wall type that cannot be read or is not WallKind.Basic, such as a curtain or
                // stacked wall, leaves this loop.
                if (wt == null || wt.Kind != WallKind.Basic) continue;
                LocationCurve lc = w.Location as LocationCurve;
                if (lc == null || lc.Curve == null) continue;
                Curve c0 = lc.Curve;
                if (!(c0 is Line) && !(c0 is Arc)) continue;
                try
                {
                    // the location line against the selector keys: exterior, core
                    // faces and centreline share a start point, an end point and,
                    // for an arc, the centre and the radius; they differ by a lateral
                    // offset that grows on the convex side of the curve
                    int key = I(w, "WALL_KEY_REF_PARAM", 0);
                    // KeyOffset gives the distance of the location line from the centreline,
                    // positive toward the wall's Orientation side. Run removes it so the exported
                    // curve is always the centreline.
                    double off = KeyOffset(w, wt, key);
                    XYZ nrm = w.Orientation;
                    XYZ ctr = null;
                    double s = 1;
                    // Moves a point along the horizontal radius from the arc centre by s times
                    // off. ctr and s are assigned in the arc branch before goq is ever called, so
                    // a straight wall never reaches the null centre.
                    Func<XYZ, XYZ> goq = delegate(XYZ q) { XYZ r = new XYZ(q.X - ctr.X, q.Y - ctr.Y, 0).Normalize(); return q.Subtract(r.Multiply(s * off)); };
                    Curve c;
                    // With no offset the location curve is used as is. A straight wall is shifted
                    // against Orientation, so a location on the exterior finish face (key 2, off =
                    // width/2) lands on the centreline.
                    if (Math.Abs(off) <= 1e-9) c = c0;
                    else if (c0 is Line) c = Line.CreateBound(c0.GetEndPoint(0).Subtract(nrm.Multiply(off)), c0.GetEndPoint(1).Subtract(nrm.Multiply(off)));
                    else
                    {
                        Arc ad = (Arc)c0;
                        ctr = ad.Center;
                        XYZ mi = ad.Evaluate(0.5, true);
                        // Horizontal unit vector from the centre through the arc midpoint.
                        XYZ ri = new XYZ(mi.X - ctr.X, mi.Y - ctr.Y, 0).Normalize(); // outward from the centre
                        // s is +1 when Orientation points away from the centre. Example: radius 20
                        // ft, off 0.4 ft and s = 1 move every point 0.4 ft inward, giving a
                        // centreline arc of radius 19.6 ft.
                        s = ri.DotProduct(nrm) >= 0 ? 1 : -1;
                        // Three-point overload: the two shifted ends plus the shifted midpoint,
                        // which fixes the new arc on the same centre.
                        c = Arc.Create(goq(ad.GetEndPoint(0)), goq(ad.GetEndPoint(1)), goq(mi));
                    }
                    // The type is registered only once the curve has been built, so failed walls
                    // add no type.
                    AddType("wall", wt);
                    // The top constraint as an id. LvlName turns it into "" when the wall is
                    // unconnected.
                    ElementId toId = Id(w, "WALL_HEIGHT_TYPE");
                    walls.Add(MiniJson.Obj(
                        "uid", w.UniqueId, "type", wt.Name,
                        "c", CurveObj(c),
                        "level", LvlName(Id(w, "WALL_BASE_CONSTRAINT")), "base", R(D(w, "WALL_BASE_OFFSET")),
                        "h", R(D(w, "WALL_USER_HEIGHT_PARAM", 10)),
                        "top", LvlName(toId), "topoff", R(D(w, "WALL_TOP_OFFSET")),
                        "key", key, "flip", w.Flipped,
                        "struct", I(w, "WALL_STRUCTURAL_SIGNIFICANT"),
                        "room", I(w, "WALL_ATTR_ROOM_BOUNDING", 1),
                        "mark", S(w, "ALL_MODEL_MARK"), "comments", S(w, "ALL_MODEL_INSTANCE_COMMENTS")));
                    // Added only after the wall record is in the list, so a wall that threw in
                    // this block cannot host exported openings.
                    doneW.Add(w.UniqueId);
                }
                catch (Exception ex) { Log.Write("transfer wall: " + ex.Message); }
            }
            model["walls"] = walls;

            // ---- floors, roofs, ceilings --------------------------------
            progress("Floors, ceilings and roofs");
            List<object> floors = new List<object>(), ceils = new List<object>(), roofs = new List<object>();
            // Floors and ceilings are looked up by enum name through RevitEnums.Get and handled by
            // one loop, with isCeiling choosing faces, lists and parameters.
            foreach (BuiltInCategory bic in new BuiltInCategory[] { RevitEnums.Get<BuiltInCategory>("OST_Floors"), RevitEnums.Get<BuiltInCategory>("OST_Ceilings") })
            {
                bool isCeiling = bic.ToString() == "OST_Ceilings";
                foreach (Element fe in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().ToElements())
                {
                    HostObject ho = fe as HostObject;
                    if (ho == null) continue;
                    try
                    {
                        // Floors are outlined from their top faces and ceilings from their bottom
                        // faces. An element with no usable face is skipped.
                        List<object> loops = Outline(doc, ho, !isCeiling);
                        if (loops == null || loops.Count == 0) continue;
                        Element te = doc.GetElement(ho.GetTypeId());
                        AddType(isCeiling ? "ceiling" : "floor", te);
                        Dictionary<string, object> o = MiniJson.Obj(
                            "uid", ho.UniqueId, "type", te != null ? te.Name : "", "loops", loops,
                            "level", LvlName(isCeiling ? (Id(ho, "LEVEL_PARAM") ?? ho.LevelId) : (Id(ho, "LEVEL_PARAM") ?? ho.LevelId)),
                            "off", R(isCeiling ? D(ho, "CEILING_HEIGHTABOVELEVEL_PARAM") : D(ho, "FLOOR_HEIGHTABOVELEVEL_PARAM")),
                            "struct", I(ho, "FLOOR_PARAM_IS_STRUCTURAL"),
                            "mark", S(ho, "ALL_MODEL_MARK"));
                        // When the level parameter names no level, the element's own LevelId is
                        // tried next.
                        if (string.IsNullOrEmpty((string)o["level"])) o["level"] = LvlName(ho.LevelId);
                        (isCeiling ? ceils : floors).Add(o);
                        doneW.Add(ho.UniqueId);
                    }
                    catch (Exception ex) { Log.Write("transfer floor / ceiling: " + ex.Message); }
                }
            }
            // Only FootPrintRoof elements enter "roofs". Each sketch loop is kept with its
            // per-edge slope data.
            foreach (Element re in new FilteredElementCollector(doc).OfClass(typeof(FootPrintRoof)).ToElements())
            {
                FootPrintRoof fr = (FootPrintRoof)re;
                try
                {
                    List<object> loops = new List<object>();
                    foreach (ModelCurveArray ml in fr.GetProfiles())
                    {
                        List<object> loop = new List<object>();
                        foreach (ModelCurve mc in ml)
                        {
                            Dictionary<string, object> o = CurveObj(mc.GeometryCurve);
                            bool slope = false;
                            double ang = 0, over = 0;
                            // Edges where these reads throw keep slope false and angle and
                            // overhang 0.
                            try { slope = fr.get_DefinesSlope(mc); ang = fr.get_SlopeAngle(mc); over = fr.get_Overhang(mc); } catch { }
                            o["slope"] = slope; o["angle"] = R(ang); o["over"] = R(over);
                            loop.Add(o);
                        }
                        loops.Add(loop);
                    }
                    // A roof with no profile loops is dropped before its type is registered.
                    if (loops.Count == 0) continue;
                    Element te = doc.GetElement(fr.GetTypeId());
                    AddType("roof", te);
                    roofs.Add(MiniJson.Obj(
                        "uid", fr.UniqueId, "type", te != null ? te.Name : "", "loops", loops,
                        "level", LvlName(Id(fr, "ROOF_BASE_LEVEL_PARAM") ?? fr.LevelId),
                        "off", R(D(fr, "ROOF_LEVEL_OFFSET_PARAM"))));
                    doneW.Add(fr.UniqueId);
                }
                catch (Exception ex) { Log.Write("transfer roof: " + ex.Message); }
            }
            model["floors"] = floors; model["ceilings"] = ceils; model["roofs"] = roofs;

            // ---- instances --------------------------------------------
            progress("Doors, windows and families");
            List<object> openings = new List<object>();
            List<object> fams = new List<object>();
            // Instances are split into openings and standalone families. In-place families and
            // instances without a point location take neither path.
            foreach (Element ie in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).ToElements())
            {
                try
                {
                    FamilyInstance fi = (FamilyInstance)ie;
                    FamilySymbol ts = fi.Symbol;
                    if (ts == null) continue;
                    Family fm = ts.Family;
                    bool inPlace = false;
                    // Reflection keeps this working whether or not Family has IsInPlace. An absent
                    // property or failed read counts as not in-place.
                    try { PropertyInfo ip = typeof(Family).GetProperty("IsInPlace"); inPlace = ip != null && (bool)ip.GetValue(fm, null); } catch { }
                    if (inPlace) continue;
                    string cat = CategoryName(fi);
                    LocationPoint lp = fi.Location as LocationPoint;
                    if (lp == null) continue;
                    Element host = null;
                    try { host = fi.Host; } catch { }
                    Dictionary<string, object> o = MiniJson.Obj(
                        "uid", fi.UniqueId, "cat", cat, "family", fm != null ? fm.Name : "", "type", ts.Name,
                        "p", P(lp.Point), "rot", R(lp.Rotation), "level", LvlName(fi.LevelId),
                        "mirrored", fi.Mirrored, "ff", fi.FacingFlipped, "hf", fi.HandFlipped,
                        "w", R(SizeOf(fi, true)), "h", R(SizeOf(fi, false)),
                        "sill", R(D(fi, "INSTANCE_SILL_HEIGHT_PARAM")),
                        "off", R(D(fi, "INSTANCE_FREE_HOST_OFFSET_PARAM", D(fi, "INSTANCE_ELEVATION_PARAM"))),
                        "mark", S(fi, "ALL_MODEL_MARK"), "placement", fm != null ? fm.FamilyPlacementType.ToString() : "");
                    // A door or window becomes an opening only when its host is a wall already
                    // exported above, so the reader can cut it into a known wall through "host".
                    if ((cat == "OST_Doors" || cat == "OST_Windows") && host is Wall && doneW.Contains(host.UniqueId))
                    {
                        o["host"] = host.UniqueId;
                        openings.Add(o);
                    }
                    else if (fm != null && fm.FamilyPlacementType == FamilyPlacementType.OneLevelBased && host == null && fi.SuperComponent == null)
                        // level-based, host-less, top of their composition: the standalone families
                        fams.Add(o);
                }
                catch (Exception ex) { Log.Write("transfer instance: " + ex.Message); }
            }
            model["openings"] = openings; model["families"] = fams;

            // ---- rooms with their finishes (placed, with area) --------
            List<object> rooms = new List<object>();
            BuiltInCategory boxR = RevitEnums.Get<BuiltInCategory>("OST_Rooms");
            foreach (Element re in new FilteredElementCollector(doc).OfCategory(boxR).WhereElementIsNotElementType().ToElements())
            {
                LocationPoint lp = re.Location as LocationPoint;
                // Rooms without a point location or with zero area are skipped, so only placed
                // rooms with an area are written.
                if (lp == null || D(re, "ROOM_AREA") <= 0) continue;
                rooms.Add(MiniJson.Obj(
                    "name", S(re, "ROOM_NAME"), "number", S(re, "ROOM_NUMBER"), "level", LvlName(re.LevelId),
                    "p", P(lp.Point),
                    "floor", S(re, "ROOM_FINISH_FLOOR"), "wall", S(re, "ROOM_FINISH_WALL"), "ceiling", S(re, "ROOM_FINISH_CEILING"),
                    "base", S(re, "ROOM_FINISH_BASE"), "dept", S(re, "ROOM_DEPARTMENT")));
            }
            model["rooms"] = rooms;

            // ---- everything else: railings, stairs, ramps, generic
            // models, columns, framing, etc.
            progress("Geometry of the other elements");
            List<object> shapes = new List<object>();
            int tris = 0;
            // Every non-type element is a candidate, so basic walls, floors and roofs also get
            // meshes here alongside their structured records.
            foreach (Element eo in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements())
            {
                // walls other than basic ones are skipped
                Wall wo = eo as Wall;
                // Drops non-basic walls. If WallType cannot be read, the wall continues through
                // the filters.
                if (wo != null) { try { if (wo.WallType.Kind != WallKind.Basic) continue; } catch { } }
                Category cat = null;
                try { cat = eo.Category; } catch { }
                if (cat == null || cat.CategoryType != CategoryType.Model) continue;
                string cn = CategoryName(eo);
                // Rooms, annotation, view and link categories are excluded. The substring tests
                // catch every category name containing "Lines" or "Sketch".
                if (cn == "" || cn == "OST_Rooms" || cn == "OST_Areas" || cn == "OST_Levels" || cn == "OST_Grids"
                    || cn == "OST_Cameras" || cn.Contains("Lines") || cn.Contains("Sketch") || cn == "OST_Viewers"
                    || cn == "OST_SectionBox" || cn == "OST_RvtLinks" || cn == "OST_IOSModelGroups"
                    || cn == "OST_HVAC_Zones" || cn == "OST_MEPSpaces" || eo is ElementType || eo is View) continue;
                try
                {
                    // An element owned by a view is view-specific detail, not model geometry.
                    if (eo.OwnerViewId != null && eo.OwnerViewId != ElementId.InvalidElementId) continue; // detail in a view
                }
                catch { }
                try
                {
                    // An element with no model bounding box has no geometry to tessellate.
                    if (eo.get_BoundingBox(null) == null) continue;
                    // Meshes adds this element's triangle count to tris, which feeds the final
                    // summary.
                    List<object> meshes = Meshes(doc, eo, Mat, ref tris);
                    if (meshes.Count == 0) continue;
                    string super = "";
                    FamilyInstance sfi = eo as FamilyInstance;
                    // "super" holds the parent's UniqueId for a nested family instance, so a
                    // reader can group the component with its parent.
                    try { if (sfi != null && sfi.SuperComponent != null) super = sfi.SuperComponent.UniqueId; } catch { }
                    Element etype = null;
                    try { etype = doc.GetElement(eo.GetTypeId()); } catch { }
                    // The name becomes "Family - Element" when the type is an ElementType,
                    // otherwise just the element name.
                    shapes.Add(MiniJson.Obj("uid", eo.UniqueId, "cat", cn,
                        "name", (etype is ElementType ? ((ElementType)etype).FamilyName + " - " : "") + eo.Name,
                        "super", super, "m", meshes));
                }
                catch (Exception ex) { Log.Write("transfer shape: " + ex.Message); }
                // Progress is reported each time the shape count reaches a multiple of 50.
                if (shapes.Count % 50 == 0) progress("Geometry of the other elements  " + shapes.Count);
            }
            model["shapes"] = shapes;

            // ---- plans, sections, sheets -------------------------------
            progress("Views and sheets");
            List<object> views = new List<object>();
            List<object> sheets = new List<object>();
            // View templates are skipped. View kinds other than the four listed below produce no
            // record.
            foreach (Element ve in new FilteredElementCollector(doc).OfClass(typeof(View)).ToElements())
            {
                try
                {
                    View v = (View)ve;
                    if (v.IsTemplate) continue;
                    string kind = v.ViewType.ToString();
                    switch (kind)
                    {
                        case "FloorPlan": case "CeilingPlan":
                            // Plans without an associated level are skipped.
                            Level lev = null; try { lev = v.GenLevel; } catch { }
                            if (lev != null) views.Add(MiniJson.Obj("kind", kind, "name", v.Name, "level", lev.Name, "scale", v.Scale));
                            break;
                        case "Section":
                            // Min and max are in the crop box's own coordinates. o and the three
                            // bases carry its transform, so a reader can place the section box in
                            // the model.
                            BoundingBoxXYZ crop = v.CropBox;
                            if (crop == null) break;
                            Transform tr = crop.Transform;
                            views.Add(MiniJson.Obj("kind", kind, "name", v.Name, "scale", v.Scale,
                                "min", P(crop.Min), "max", P(crop.Max), "o", P(tr.Origin), "x", P(tr.BasisX), "y", P(tr.BasisY), "z", P(tr.BasisZ)));
                            break;
                        case "ThreeD":
                            views.Add(MiniJson.Obj("kind", kind, "name", v.Name));
                            break;
                        case "DrawingSheet":
                            ViewSheet sh = (ViewSheet)v;
                            List<object> vpl = new List<object>();
                            // Every sheet scans all viewports in the document, so the work grows
                            // with sheets times viewports.
                            foreach (Element pe in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).ToElements())
                            {
                                try
                                {
                                    Viewport vp = (Viewport)pe;
                                    if (vp.SheetId != sh.Id) continue;
                                    View vw = doc.GetElement(vp.ViewId) as View;
                                    // The viewport's box centre is in sheet coordinates. A
                                    // viewport whose view cannot be resolved is skipped.
                                    if (vw != null) vpl.Add(MiniJson.Obj("view", vw.Name, "c", P(vp.GetBoxCenter())));
                                }
                                catch { }
                            }
                            sheets.Add(MiniJson.Obj("number", sh.SheetNumber, "name", sh.Name, "vp", vpl));
                            break;
                    }
                }
                catch { }
            }
            model["views"] = views; model["sheets"] = sheets;

            // Types and materials are written last because the shapes section can still add
            // materials through Mat.
            model["types"] = new List<object>(types.Values);
            model["materials"] = new List<object>(mats.Values);

            // ---- file: gzip of the JSON
            progress("Writing the file");
            // The whole model is serialised to one in-memory string before compression, so memory
            // use grows with model size.
            byte[] json = Encoding.UTF8.GetBytes(MiniJson.Write(model));
            // FileMode.Create replaces an existing file. The nested usings dispose the gzip stream
            // before the file, which writes the compressed tail before the file closes.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Compress))
                gz.Write(json, 0, json.Length);

            // The triangle count uses the "#,0" format, so 1234567 prints with group separators as
            // 1,234,567 in a culture that uses commas.
            return walls.Count + " walls, " + floors.Count + " floors, " + roofs.Count + " roofs, " + ceils.Count + " ceilings, "
                + openings.Count + " doors / windows, " + rooms.Count + " rooms, " + fams.Count + " families, "
                + shapes.Count + " other elements (" + tris.ToString("#,0") + " triangles), "
                + views.Count + " views, " + sheets.Count + " sheets";
        }

        // selector keys of a wall by index, as in the interface: the curve is
        // by default the centreline; exterior, core faces and interior differ
        // from it by a lateral offset, which grows on the convex side
        private static double KeyOffset(Wall w, WallType wt, int key)
        {
            // Works out the location line's distance from the centreline, positive toward the
            // exterior, from the compound layers in order. pos is the width of the layers before
            // the first core layer and width2 is the core width. Without a compound structure, pos
            // stays 0 and width2 equals the wall width. Example: layers 0.1, 0.5 and 0.2 ft with
            // core index 1 give width 0.8, pos 0.1 and width2 0.5. Key 1 gives 0.05, key 4 gives
            // 0.3, key 5 gives -0.2, and key 2 gives 0.4.
            double width = w.Width;
            double pos = 0, width2 = width;          // layers before the core, core width
            try
            {
                CompoundStructure cs = wt.GetCompoundStructure();
                if (cs != null)
                {
                    IList<CompoundStructureLayer> la = cs.GetLayers();
                    int i1 = cs.GetFirstCoreLayerIndex(), i2 = cs.GetLastCoreLayerIndex();
                    // Both values are reset so that they come only from the layer sum, replacing
                    // the whole-width default.
                    pos = 0; width2 = 0;
                    for (int i = 0; i < la.Count; i++)
                    {
                        if (i < i1) pos += la[i].Width;
                        else if (i <= i2) width2 += la[i].Width;
                    }
                }
            }
            catch { }
            switch (key)
            {
                case 1: return width / 2 - pos - width2 / 2; // core centre
                case 2: return width / 2;                    // finish face, exterior
                case 3: return -width / 2;                   // finish face, interior
                case 4: return width / 2 - pos;              // core boundary, exterior
                case 5: return width / 2 - pos - width2;     // core boundary, interior
                default: return 0;                           // centreline
            }
        }

        /// <summary>
        /// Tries each parameter name on the instance and then on its type, and returns the first
        /// value above zero. Next it tries the label names, then returns 0. A label is read from
        /// the type only when the instance has no parameter with that label.
        /// </summary>
        private static double SizeOf(FamilyInstance fi, bool width)
        {
            string[] names = width ? new string[] { "DOOR_WIDTH", "WINDOW_WIDTH", "FAMILY_WIDTH_PARAM", "FURNITURE_WIDTH" }
                                   : new string[] { "DOOR_HEIGHT", "WINDOW_HEIGHT", "FAMILY_HEIGHT_PARAM", "GENERIC_HEIGHT" };
            Element sym = null; try { sym = fi.Symbol; } catch { }
            foreach (string bip in names)
            {
                double v = D(fi, bip, 0);
                if (v > 0) return v;
                v = D(sym, bip, 0);
                if (v > 0) return v;
            }
            string[] labels = width ? new string[] { "Width", "Rough Width" } : new string[] { "Height", "Rough Height" };
            foreach (string lab in labels)
            {
                try
                {
                    Parameter p = fi.LookupParameter(lab) ?? (sym != null ? sym.LookupParameter(lab) : null);
                    // A parameter that exists but is zero or negative is passed over, and the next
                    // label is tried.
                    if (p != null && p.AsDouble() > 0) return p.AsDouble();
                }
                catch { }
            }
            return 0;
        }

        /// <summary>
        /// Returns the edge loops of the largest top or bottom face, or null when the host has no
        /// such face or none can be resolved. Each loop is a list of CurveObj entries in the order
        /// GetEdgesAsCurveLoops gives them.
        /// </summary>
        private static List<object> Outline(Document doc, HostObject h, bool top)
        {
            IList<Reference> refs = null;
            try { refs = top ? HostObjectUtils.GetTopFaces(h) : HostObjectUtils.GetBottomFaces(h); } catch { }
            if (refs == null || refs.Count == 0) return null;
            // the largest face is the working area
            Face best = null; double ba = 0;
            foreach (Reference r in refs)
            {
                Face f = null;
                try { f = h.GetGeometryObjectFromReference(r) as Face; } catch { }
                // The strict greater-than means that among faces of equal area, the first one
                // found wins.
                if (f != null && f.Area > ba) { ba = f.Area; best = f; }
            }
            if (best == null) return null;
            List<object> loops = new List<object>();
            foreach (CurveLoop cl in best.GetEdgesAsCurveLoops())
            {
                List<object> pts = new List<object>();
                // Arc edges stay arcs through CurveObj.
                foreach (Curve c in cl) pts.Add(CurveObj(c));   // works for a rounded slab edge too
                loops.Add(pts);
            }
            return loops;
        }

        // tessellated geometry of one element: per material its vertices and triangles
        private static List<object> Meshes(Document doc, Element e, Func<ElementId, string> mat, ref int tris)
        {
            // Vertex lists, triangle index lists and weld maps, each keyed by material name. All
            // three are created together on first use of a material.
            Dictionary<string, List<double>> verts = new Dictionary<string, List<double>>();
            Dictionary<string, List<int>> tri = new Dictionary<string, List<int>>();
            Dictionary<string, Dictionary<string, int>> idx = new Dictionary<string, Dictionary<string, int>>();
            int count = 0;

            // Adds one triangle to its material group and reuses vertices that are equal after
            // rounding to five decimals. Two triangles sharing an edge thus store 4 vertices and 6
            // indices.
            Action<string, XYZ, XYZ, XYZ> Tri = delegate(string m, XYZ a, XYZ b, XYZ c)
            {
                List<double> vl; if (!verts.TryGetValue(m, out vl)) { vl = verts[m] = new List<double>(); tri[m] = new List<int>(); idx[m] = new Dictionary<string, int>(); }
                List<int> ti = tri[m]; Dictionary<string, int> vi = idx[m];
                foreach (XYZ p in new XYZ[] { a, b, c })
                {
                    string k = Math.Round(p.X, 5) + "," + Math.Round(p.Y, 5) + "," + Math.Round(p.Z, 5);
                    int ix;
                    // The new index is the vertex count before adding, vl.Count / 3. A vertex
                    // within rounding of an earlier one takes that earlier vertex's stored
                    // coordinates.
                    if (!vi.TryGetValue(k, out ix)) { ix = vi[k] = vl.Count / 3; vl.Add(R(p.X)); vl.Add(R(p.Y)); vl.Add(R(p.Z)); }
                    ti.Add(ix);
                }
                count++;
            };

            // Fine detail level, so family geometry is tessellated at its most detailed
            // representation.
            Options opt = new Options { DetailLevel = ViewDetailLevel.Fine };
            GeometryElement ge = null;
            try { ge = e.get_Geometry(opt); } catch { }
            // Walk starts from the identity transform, so top-level geometry is already in model
            // coordinates.
            Walk(ge, Transform.Identity, mat, Tri, 0);
            tris += count;

            List<object> res = new List<object>();
            // One entry per material group, holding flat coordinates and triangle indexes. A face
            // whose material Mat cannot resolve falls into a shared group.
            foreach (string m in verts.Keys)
                res.Add(MiniJson.Obj("mat", m, "v", ToObj(verts[m]), "t", ToObj(tri[m])));
            return res;
        }
        /// <summary>
        /// Boxes the numbers into List&lt;object&gt; for MiniJson.
        /// </summary>
        private static List<object> ToObj(List<double> l) { List<object> o = new List<object>(l.Count); foreach (double v in l) o.Add(v); return o; }
        private static List<object> ToObj(List<int> l) { List<object> o = new List<object>(l.Count); foreach (int v in l) o.Add(v); return o; }

        /// <summary>
        /// Visits an element's geometry recursively. Instances recurse into their symbol geometry,
        /// while solids and meshes are emitted as triangles through tri. Other geometry objects,
        /// such as curves and points, are ignored.
        /// </summary>
        private static void Walk(GeometryElement ge, Transform tr, Func<ElementId, string> mat, Action<string, XYZ, XYZ, XYZ> tri, int depth)
        {
            // Nesting deeper than depth 6 is cut off, so at most seven levels of geometry,
            // counting the top one, are visited.
            if (ge == null || depth > 6) return;     // depth bounds nested families
            foreach (GeometryObject go in ge)
            {
                GeometryInstance gi = go as GeometryInstance;
                if (gi != null)
                {
                    GeometryElement sub = null;
                    try { sub = gi.GetSymbolGeometry(); } catch { }
                    // Composes the parent transform with the instance transform so symbol
                    // coordinates map into model space at any depth.
                    Walk(sub, tr.Multiply(gi.Transform), mat, tri, depth + 1);
                    continue;
                }
                Solid so = go as Solid;
                if (so != null)
                {
                    // Solids with neither volume nor surface area are empty placeholders and are
                    // skipped. If those properties throw, the solid is still tessellated.
                    try { if (so.Volume <= 1e-9 && so.SurfaceArea <= 1e-9) continue; } catch { }
                    foreach (Face f in so.Faces)
                    {
                        Mesh ms = null;
                        // A face that fails to triangulate is skipped without affecting the other
                        // faces of the solid.
                        try { ms = f.Triangulate(); } catch { }
                        if (ms == null) continue;
                        // The material is taken per face, so one solid can contribute triangles to
                        // several material groups.
                        string m = mat(f.MaterialElementId);
                        for (int i = 0; i < ms.NumTriangles; i++)
                        {
                            MeshTriangle t = ms.get_Triangle(i);
                            tri(m, tr.OfPoint(t.get_Vertex(0)), tr.OfPoint(t.get_Vertex(1)), tr.OfPoint(t.get_Vertex(2)));
                        }
                    }
                    continue;
                }
                Mesh me = go as Mesh;
                if (me != null)
                {
                    string m = mat(me.MaterialElementId);
                    for (int i = 0; i < me.NumTriangles; i++)
                    {
                        MeshTriangle t = me.get_Triangle(i);
                        tri(m, tr.OfPoint(t.get_Vertex(0)), tr.OfPoint(t.get_Vertex(1)), tr.OfPoint(t.get_Vertex(2)));
                    }
                }
            }
        }
    }
}
