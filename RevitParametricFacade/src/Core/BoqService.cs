/*
 * Walks every non-type element of a Revit document once and aggregates its quantities into a
 * BoqReport. The report holds rows pooled by category, family and type, the same rows split per
 * level, per-material totals, and a list of rooms. Each element's length, area and volume come
 * from built-in parameters converted from feet to metres, with fallbacks to the location curve,
 * projected area, solid geometry or structural volume. Concrete members also get formwork, and
 * foundations get excavation, blinding and backfill, measured from their own faces; slab-like rows
 * are kept back and settled against the lowest slab after the loop. The private helpers read
 * parameters by enum name, so any name that fails to parse yields zero or an empty string instead
 * of an exception.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Quantity take-off from the live Revit model: category/level/type
    /// grouped areas, lengths, volumes, counts, room data and per-material
    /// quantities taken from Revit's own material areas and volumes. The BOQ
    /// engine shapes this into grouped, priced cost lines.
    /// </summary>
    public static class BoqService
    {
        // OST -> canonical category name, resolved by enum name so missing
        // categories are skipped, with a fallback to the native category name.
        private static Dictionary<int, string> canon;
        private const double M = 0.3048;        // ft -> m
        private const double M2 = 0.09290304;   // ft2 -> m2
        private const double M3 = 0.028316846592; // ft3 -> m3

        /// <summary>
        /// Returns the mapped section name when the category id is one of the listed entries,
        /// otherwise the category's own name, and an empty string for null. The map is built on the
        /// first call and kept in the static field, so later calls are only dictionary lookups.
        /// </summary>
        public static string CanonicalName(Category c)
        {
            if (c == null) return "";
            if (canon == null)
            {
                var m = new Dictionary<int, string>();
                var pairs = new string[][] {
                    new[]{"OST_Walls","Walls"}, new[]{"OST_Floors","Floors"}, new[]{"OST_Roofs","Roofs"},
                    new[]{"OST_Ceilings","Ceilings"}, new[]{"OST_Doors","Doors"}, new[]{"OST_Windows","Windows"},
                    new[]{"OST_Stairs","Stairs"}, new[]{"OST_Ramps","Ramps"}, new[]{"OST_StairsRailing","Railings"},
                    new[]{"OST_RailingTopRail","Top Rails"}, new[]{"OST_RailingHandRail","Handrails"},
                    new[]{"OST_Columns","Columns"}, new[]{"OST_StructuralColumns","Structural Columns"},
                    new[]{"OST_StructuralFraming","Structural Framing"}, new[]{"OST_StructuralFoundation","Structural Foundations"},
                    new[]{"OST_StructuralTruss","Structural Trusses"}, new[]{"OST_StructuralFramingSystem","Structural Beam Systems"},
                    new[]{"OST_GenericModel","Generic Models"}, new[]{"OST_Mass","Mass"},
                    new[]{"OST_Rooms","Rooms"}, new[]{"OST_Topography","Topography"}, new[]{"OST_Toposolid","Toposolid"},
                    new[]{"OST_CurtainWallMullions","Curtain Wall Mullions"}, new[]{"OST_CurtainWallPanels","Curtain Panels"},
                    new[]{"OST_Furniture","Furniture"}, new[]{"OST_FurnitureSystems","Furniture Systems"}, new[]{"OST_Casework","Casework"},
                    new[]{"OST_PlumbingFixtures","Plumbing Fixtures"}, new[]{"OST_LightingFixtures","Lighting Fixtures"},
                    new[]{"OST_LightingDevices","Lighting Devices"},
                    new[]{"OST_PipeCurves","Pipes"}, new[]{"OST_PipeFitting","Pipe Fittings"}, new[]{"OST_PipeAccessory","Pipe Accessories"},
                    new[]{"OST_FlexPipeCurves","Flex Pipes"},
                    new[]{"OST_DuctCurves","Ducts"}, new[]{"OST_DuctFitting","Duct Fittings"}, new[]{"OST_DuctAccessory","Duct Accessories"},
                    new[]{"OST_FlexDuctCurves","Flex Ducts"},
                    new[]{"OST_Conduit","Conduits"}, new[]{"OST_CableTray","Cable Trays"}, new[]{"OST_Sprinklers","Sprinklers"},
                    new[]{"OST_SecurityDevices","Security Devices"}, new[]{"OST_Roads","Roads"}, new[]{"OST_Furnishings","Furnishings"},
                    new[]{"OST_Planting","Planting"}, new[]{"OST_Site","Site"}, new[]{"OST_Parking","Parking"},
                    new[]{"OST_MechanicalEquipment","Mechanical Equipment"}, new[]{"OST_ElectricalEquipment","Electrical Equipment"},
                    new[]{"OST_ElectricalFixtures","Electrical Fixtures"}, new[]{"OST_SpecialityEquipment","Specialty Equipment"},
                    new[]{"OST_Entourage","Entourage"}, new[]{"OST_Fascia","Fascias"}, new[]{"OST_Gutter","Gutters"},
                    new[]{"OST_RoofSoffit","Roof Soffits"}, new[]{"OST_EdgeSlab","Slab Edges"}, new[]{"OST_Cornices","Wall Sweeps"},
                    new[]{"OST_Reveals","Reveals"}, new[]{"OST_Parts","Parts"}, new[]{"OST_CurtaSystem","Curtain Systems"},
                    new[]{"OST_Rebar","Structural Rebar"}, new[]{"OST_Lines","Lines"}, new[]{"OST_Cameras","Cameras"},
                };
                // Enum.Parse throws for names missing from the running BuiltInCategory enum; the
                // empty catch drops just that pair, so the map holds only categories that exist.
                foreach (var p in pairs) { try { var bic = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), p[0]); m[(int)bic] = p[1]; } catch { } }
                // The field is assigned only once the local map is complete.
                canon = m;
            }
            // The id value from RevitCompat.Value is cast to int to match the map keys; if
            // anything here throws, the native category name is returned instead.
            try { string s; if (canon.TryGetValue((int)RevitCompat.Value(c.Id), out s)) return s; } catch { }
            return c.Name ?? "";
        }

        public static BoqReport Collect(Document doc)
        {
            // Date is the local date at collection time, formatted yyyy-MM-dd.
            var r = new BoqReport { FromModel = true };
            // forms keeps slab-like concrete rows with {down area, side area, bottom z} per
            // element, so soffit formwork can be decided once the lowest slab is known.
            var forms = new List<KeyValuePair<BoqRow, double[]>>();
            // Maps a host wall type id string to its Function value, or -1 when unknown, so each
            // wall type is read only once across all doors and windows.
            var zCache = new Dictionary<string, int>();
            try { r.Project = doc.Title; } catch { }
            r.Date = DateTime.Now.ToString("yyyy-MM-dd");
            // pool is keyed "section|family|type", byLevel is keyed "level|section|family|type",
            // mats is keyed by material name, and lvlCache maps level id strings to names.
            var pool = new Dictionary<string, BoqRow>();
            var byLevel = new Dictionary<string, BoqRow>();
            var mats = new Dictionary<string, BoqMaterialRow>();
            var lvlCache = new Dictionary<string, string>();

            ElementId roomCat = null;
            // If the parse fails, roomCat stays null, the room check below never matches, and
            // rooms go through the general path.
            try { roomCat = new ElementId((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), "OST_Rooms")); } catch { }

            // Returns null for category names absent from the enum; isCat then treats a null id as
            // no match.
            Func<string, ElementId> ob = n => { try { return new ElementId((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), n)); } catch { return null; } };
            var catGeneric = ob("OST_GenericModel");
            var catMass = ob("OST_Mass");
            var catRailing = ob("OST_StairsRailing");
            var catTopo = ob("OST_Topography");
            var catToposolid = ob("OST_Toposolid");

            // Structural categories whose volume falls back to their solid geometry.
            var structCats = new HashSet<string>();
            // Ids are stored as strings and later compared through cat.Id.ToString().
            foreach (var k in new[] { "OST_StructuralFraming", "OST_StructuralColumns", "OST_StructuralFoundation", "OST_StructuralTruss", "OST_StructConnections" })
            { var id = ob(k); if (id != null) structCats.Add(id.ToString()); }
            Func<Category, ElementId, bool> isCat = (c0, id) => id != null && c0 != null && c0.Id != null && c0.Id.Equals(id);

            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements())
            {
                Category cat = null; try { cat = e.Category; } catch { }
                if (cat == null) continue;
                string section = CanonicalName(cat);
                bool model = false;
                // Only categories whose CategoryType prints as "Model" pass; when reading the type
                // fails, the element is skipped.
                try { var ct = cat.CategoryType; model = ct.ToString() == "Model"; } catch { }
                if (!model) continue;

                // Rooms are handed to AddRoom before the bounding-box test and never enter the
                // pool or level rows.
                if (roomCat != null && cat.Id != null && cat.Id.Equals(roomCat))
                { AddRoom(doc, e, r, lvlCache); continue; }
                if (e is ElementType || e is Family || e is View) continue;
                // Sections containing "Lines", "Sketch" or "<", and Cameras, are left out of the
                // take-off.
                if (section.Contains("Lines") || section == "Cameras" || section.Contains("Sketch") || section.Contains("<")) continue;

                BoundingBoxXYZ bb = null; try { bb = e.get_BoundingBox(null); } catch { }
                // Elements with no model bounding box are skipped.
                if (bb == null) continue;
                var fi0 = e as FamilyInstance;
                // A nested family instance with a SuperComponent is skipped, so it is not counted
                // separately from its parent.
                if (fi0 != null) { try { if (fi0.SuperComponent != null) continue; } catch { } }

                // type defaults to the element's name, and fam stays empty if the type lookup
                // fails.
                string fam = "", type = e.Name ?? "";
                try { var et = doc.GetElement(e.GetTypeId()) as ElementType; if (et != null) { fam = et.FamilyName ?? ""; type = et.Name ?? type; } } catch { }
                // Collapses families whose name starts with "Pelvatra " to the text before the
                // first '-', so their variants share one family name.
                if (fam.StartsWith("Pelvatra ")) fam = "Pelvatra - " + fam.Split('-')[0].Replace("Pelvatra", "").Trim();
                string lvl = LevelName(doc, e, lvlCache);

                double len = 0, area = 0, vol = 0;
                // Get returns 0 when a parameter is missing or fails, so a zero or negative length
                // falls back to the location curve's length.
                len = Get(e, "CURVE_ELEM_LENGTH") * M;
                if (len <= 0) { var lc = e.Location as LocationCurve; if (lc != null && lc.Curve != null) { try { len = lc.Curve.Length * M; } catch { } } }
                area = Get(e, "HOST_AREA_COMPUTED") * M2;
                vol = Get(e, "HOST_VOLUME_COMPUTED") * M3;

                // Railings that still have no length take the railing length parameter.
                if (isCat(cat, catRailing) || section == "Railings") { if (len <= 0) len = Get(e, "STAIRS_RAILING_LENGTH") * M; }
                if (isCat(cat, catTopo) || isCat(cat, catToposolid) || section == "Topography")
                { if (area <= 0) area = Get(e, "PROJECTED_SURFACE_AREA") * M2; }

                // Volume order: computed host volume first, then geometry volume for generic, mass
                // and structural categories, then the structural volume parameter for any element
                // still at zero.
                if (vol <= 0 && (isCat(cat, catGeneric) || isCat(cat, catMass) || (cat.Id != null && structCats.Contains(cat.Id.ToString())) || section == "Generic Models" || section == "Mass" || section.StartsWith("Structural")))
                    vol = SolidVolume(e) * M3;
                if (vol <= 0) vol = Get(e, "STRUCTURAL_VOLUME") * M3;

                string key = section + "|" + fam + "|" + type;
                BoqRow row;
                if (!pool.TryGetValue(key, out row))
                {
                    // The row is created by the first element with this key; thickness and wall
                    // side are read once, from that element's type.
                    row = new BoqRow { Section = section, Family = fam, Type = type }; pool[key] = row;
                    // A new row takes its thickness from the type and, for walls,
                    // the exterior/interior side from the type's Function.
                    try
                    {
                        var ewt = doc.GetElement(e.GetTypeId());
                        if (ewt != null)
                        {
                            foreach (var pn in new[] { "WALL_ATTR_WIDTH_PARAM", "FLOOR_ATTR_DEFAULT_THICKNESS_PARAM", "ROOF_ATTR_DEFAULT_THICKNESS_PARAM", "CEILING_THICKNESS" })
                            { double th0 = Get(ewt, pn); if (th0 > 0) { row.Thickness = th0 * M; break; } }
                            if (section == "Walls")
                            {
                                int fn = Function(ewt);
                                // Function 1 or 3 marks an exterior wall and any other
                                // non-negative value an interior one; -1 leaves the side unknown.
                                if (fn >= 0) { row.KnownSide = true; row.Exterior = (fn == 1 || fn == 3); }
                            }
                        }
                    } catch { }
                }
                // Totals accumulate per element, so Count is the number of elements in the row.
                row.Count++; row.Length += len; row.Area += area; row.Volume += vol;
                if (section == "Doors" || section == "Windows")
                {
                    if (fi0 != null)
                    {
                        try
                        {
                            var host = fi0.Host;
                            if (host is Wall)
                            {
                                var ht = doc.GetElement(host.GetTypeId());
                                string hk = ht != null ? ht.Id.ToString() : "";
                                int ev;
                                if (!zCache.TryGetValue(hk, out ev)) { ev = ht != null ? Function(ht) : -1; zCache[hk] = ev; }
                                // Exterior is only ever set to true here, so one door or window
                                // hosted in an exterior-function wall marks its whole row
                                // exterior.
                                if (ev >= 0) { row.KnownSide = true; if (ev == 1 || ev == 3) row.Exterior = true; }
                            }
                        }
                        catch { }
                        // Opening area is added for every instance, even when reading the host
                        // failed.
                        row.OpeningArea += OpeningSize(doc, e, section == "Doors");
                    }
                }

                string lk = lvl + "|" + key;
                BoqRow lrow;
                if (!byLevel.TryGetValue(lk, out lrow)) { lrow = new BoqRow { Section = section, Family = fam, Type = type, Level = lvl }; byLevel[lk] = lrow; }
                // The level row gets the same per-element quantities as the pooled row.
                lrow.Count++; lrow.Length += len; lrow.Area += area; lrow.Volume += vol;

                // Materials this element uses, with Revit's own material area and
                // volume; the material with the largest volume is the dominant one.
                string dom = ""; double domVol = -1;
                try
                {
                    // Passing false leaves paint materials out. Materials are merged by name, and
                    // Elements counts elements, not material layers.
                    foreach (ElementId mid in e.GetMaterialIds(false))
                    {
                        Element m = doc.GetElement(mid);
                        if (m == null) continue;
                        BoqMaterialRow rrow;
                        if (!mats.TryGetValue(m.Name, out rrow)) { rrow = new BoqMaterialRow { Material = m.Name }; mats[m.Name] = rrow; }
                        rrow.Elements++;
                        try { rrow.Area += e.GetMaterialArea(mid, false) * M2; } catch { }
                        double mv = 0;
                        try { mv = e.GetMaterialVolume(mid) * M3; rrow.Volume += mv; } catch { }
                        // Because domVol starts at -1, the first material wins even with zero
                        // volume; on equal volumes the earlier material is kept.
                        if (mv > domVol) { domVol = mv; dom = m.Name; }
                    }
                }
                catch { }
                // A row takes its material from the first element that has a dominant one and
                // never changes it afterwards.
                if (string.IsNullOrEmpty(row.Material) && !string.IsNullOrEmpty(dom)) row.Material = dom;
                // Concrete members get formwork from their own faces; foundations
                // also get excavation, blinding and backfill; slabs are kept for
                // the soffit check below.
                string mcls = BoqStandards.MatClass(new BoqRow { Material = dom, Type = type, Family = fam });
                // A foundation with an unclassified material is treated as concrete.
                if (mcls == "concrete" || (mcls == "" && section == "Structural Foundations"))
                {
                    switch (section)
                    {
                        case "Structural Foundations": case "Structural Columns": case "Structural Framing":
                        case "Floors": case "Stairs": case "Walls": case "Roofs": case "Ramps": break;
                        // Inside the switch, continue ends this element's processing; its level
                        // and material totals are already recorded.
                        default: continue;
                    }
                    double up, down, side, perim, pz0, pz1; Faces(e, out up, out down, out side, out perim, out pz0, out pz1);
                    switch (section)
                    {
                        case "Structural Foundations":
                            row.Formwork += side;
                            if (down > 0)
                            {
                                // Dig depth is the member's height span.
                                double minSpan = Math.Max(0, pz1 - pz0);
                                // Example: down 2 m2, perim 6 m and span 0.6 m give (2 + 1.8 +
                                // 0.36) x 0.65 = 2.704 m3.
                                double dig = (down + perim * 0.30 + 0.36) * (minSpan + 0.05);
                                row.Excavation += dig;
                                row.Blinding += down;
                                // Continuing the example with vol 1.2 m3: 2.704 - 1.2 - 0.1 =
                                // 1.404 m3. The result is floored at zero.
                                row.Backfill += Math.Max(0, dig - vol - down * 0.05);
                            }
                            continue;
                        case "Structural Columns": case "Walls":
                            row.Formwork += side; continue;
                        case "Structural Framing": case "Stairs":
                            row.Formwork += side + down; continue;
                    }
                    // Only Floors, Roofs and Ramps reach here; their formwork waits for the global
                    // lowest bottom z.
                    forms.Add(new KeyValuePair<BoqRow, double[]>(row, new[] { down, side, pz0 }));
                }
            }

            // Slabs get edge formwork; those more than 0.5 m above the lowest
            // one also get soffit formwork.
            double minZ = double.MaxValue;
            // With no deferred rows, both loops do nothing and minZ is never used.
            foreach (var f in forms) minZ = Math.Min(minZ, f.Value[2]);
            // Side area is always added. Example: slabs with bottoms at 0.0 m and 3.2 m; the first
            // gets side only, the second gets side plus down.
            foreach (var f in forms) f.Key.Formwork += f.Value[1] + (f.Value[2] > minZ + 0.5 ? f.Value[0] : 0);

            foreach (var row in pool.Values)
            {
                // DefaultUnit chooses the unit from the row's section and its final totals.
                row.Unit = BoqReport.DefaultUnit(row.Section, row.Length, row.Area, row.Volume);
                r.Pool.Add(row);
                // Floor area sums floor rows whose material class is not "finish".
                if (row.Section == "Floors" && BoqStandards.MatClass(row) != "finish") r.FloorArea += row.Area;
            }
            // Room areas are used only when no floor row gave a positive area.
            if (r.FloorArea <= 0) { foreach (var rr in r.Rooms) r.FloorArea += rr.Area; }
            foreach (var row in byLevel.Values) r.ByLevel.Add(row);
            // Level rows sort by level name (ordinal), then section order, then family and type
            // joined together.
            r.ByLevel.Sort((a, b) =>
            {
                int c = string.Compare(a.Level, b.Level, StringComparison.Ordinal);
                if (c == 0) c = BoqReport.SectionOrder(a.Section).CompareTo(BoqReport.SectionOrder(b.Section));
                if (c == 0) c = string.Compare(a.Family + a.Type, b.Family + b.Type, StringComparison.Ordinal);
                return c;
            });
            foreach (var m in mats.Values) r.Materials.Add(m);
            r.Materials.Sort((a, b) => string.Compare(a.Material, b.Material, StringComparison.Ordinal));
            // Rooms sort by level and number joined as one string compared ordinally, so number
            // "10" comes before "2".
            r.Rooms.Sort((a, b) => string.Compare(a.Level + a.Number, b.Level + b.Number, StringComparison.Ordinal));
            return r;
        }

        /// <summary>
        /// Adds one room row with its number, name, level, area, perimeter, volume, finishes and
        /// height; rooms with zero area are left out.
        /// </summary>
        private static void AddRoom(Document doc, Element e, BoqReport rep, Dictionary<string, string> levels)
        {
            double area = Get(e, "ROOM_AREA") * M2;
            if (area <= 0) return;
            rep.Rooms.Add(new BoqRoomRow
            {
                Number = Str(e, "ROOM_NUMBER"),
                Name = Str(e, "ROOM_NAME"),
                Level = LevelName(doc, e, levels),
                Area = area,
                Perimeter = Get(e, "ROOM_PERIMETER") * M,
                Volume = Get(e, "ROOM_VOLUME") * M3,
                FinishFloor = Str(e, "ROOM_FINISH_FLOOR"),
                FinishCeiling = Str(e, "ROOM_FINISH_CEILING"),
                FinishWall = Str(e, "ROOM_FINISH_WALL"),
                FinishBase = Str(e, "ROOM_FINISH_BASE"),
            });
            // The row just added is fetched back to set its height.
            var rr = rep.Rooms[rep.Rooms.Count - 1];
            double h = Get(e, "ROOM_HEIGHT") * M;
            // Volume divided by area replaces the height parameter when volume is positive;
            // example: 54 m3 over 20 m2 gives 2.7 m.
            if (rr.Volume > 0) h = rr.Volume / area;
            // Heights outside 0.5 to 30 m become 3.0 m.
            rr.Height = (h > 0.5 && h < 30) ? h : 3.0;
        }

        /// <summary>
        /// Returns "-" when the element has no valid level, when the level element is missing, or
        /// when reading it throws; names are cached per level id string.
        /// </summary>
        private static string LevelName(Document doc, Element e, Dictionary<string, string> cache)
        {
            try
            {
                ElementId lid = e.LevelId;
                if (lid == null || lid.Equals(ElementId.InvalidElementId)) return "-";
                string k = lid.ToString(); string s;
                if (cache.TryGetValue(k, out s)) return s;
                Element lev = doc.GetElement(lid);
                return cache[k] = (lev != null) ? lev.Name : "-";
            }
            catch { return "-"; }
        }

        /// <summary>
        /// Returns the parameter's raw internal double, which callers convert with M, M2 or M3, and
        /// 0 when the parameter or its value is absent or any step throws.
        /// </summary>
        private static double Get(Element e, string bip) { try { var p = e.get_Parameter((BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), bip)); return p != null && p.HasValue ? p.AsDouble() : 0; } catch { return 0; } }
        /// <summary>
        /// Returns the type's integer Function value, or -1 when it cannot be read.
        /// </summary>
        private static int Function(Element wallType) { try { var p = wallType.get_Parameter((BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), "FUNCTION_PARAM")); if (p != null && p.HasValue) return p.AsInteger(); } catch { } return -1; }

        /// <summary>Nominal w x h opening of a door/window in m2, trying the
        /// door/window width and height before the family's, the type before
        /// the instance, then a standard fallback.</summary>
        private static double OpeningSize(Document doc, Element e, bool door)
        {
            Element sym = null; try { sym = doc.GetElement(e.GetTypeId()); } catch { }
            string[] ws = door ? new[] { "DOOR_WIDTH", "FAMILY_WIDTH_PARAM" } : new[] { "WINDOW_WIDTH", "FAMILY_WIDTH_PARAM" };
            string[] hs = door ? new[] { "DOOR_HEIGHT", "FAMILY_HEIGHT_PARAM" } : new[] { "WINDOW_HEIGHT", "FAMILY_HEIGHT_PARAM" };
            double w = 0, h = 0;
            // Each name is tried on the type and then on the instance; once w is positive, later
            // tries are skipped.
            foreach (var bp in ws) { if (w <= 0 && sym != null) w = Get(sym, bp); if (w <= 0) w = Get(e, bp); }
            foreach (var bp in hs) { if (h <= 0 && sym != null) h = Get(sym, bp); if (h <= 0) h = Get(e, bp); }
            // When either size is missing, the fallback is already in m2: 1.89 for doors and 1.8
            // for windows.
            if (w <= 0 || h <= 0) return door ? 2.1 * 0.9 : 1.5 * 1.2;
            return w * h * M2;
        }

        /// <summary>Face areas of the element's solids split by normal direction
        /// (up, down, side), the edge length of the downward faces and the
        /// element's height span from its bounding box. Units: m2/m.</summary>
        private static void Faces(Element e, out double up, out double down, out double side, out double bottomPerim, out double zMin, out double zMax)
        {
            // zMin and zMax start as sentinels so that a failed read can be detected at the end.
            up = down = side = bottomPerim = 0; zMin = double.MaxValue; zMax = double.MinValue;
            try
            {
                var g = e.get_Geometry(new Options());
                if (g == null) return;
                var solids = new List<Solid>();
                // Solids are gathered down to the depth NestDepth gives for this element.
                FamilyKit.SolidsIn(g, solids, 0, NestDepth(e));
                foreach (Solid s in solids)
                {
                    foreach (Face f in s.Faces)
                    {
                        XYZ nrm = null;
                        var pf = f as PlanarFace;
                        if (pf != null) nrm = pf.FaceNormal;
                        else
                        {
                            // A curved face uses its normal at the centre of its UV bounding box;
                            // if that fails, the face is skipped.
                            try { var uv = f.GetBoundingBox(); nrm = f.ComputeNormal(new UV((uv.Min.U + uv.Max.U) / 2, (uv.Min.V + uv.Max.V) / 2)); }
                            catch { }
                        }
                        if (nrm == null) continue;
                        double fa = f.Area * M2;
                        // A unit normal with Z above 0.5 lies within 60 degrees of straight up;
                        // the same holds downward, and everything else counts as side.
                        if (nrm.Z > 0.5) up += fa;
                        else if (nrm.Z < -0.5)
                        {
                            down += fa;
                            // The perimeter sums every edge loop of each downward face, inner
                            // loops included.
                            try { foreach (EdgeArray ea in f.EdgeLoops) foreach (Edge ed in ea) bottomPerim += ed.AsCurve().Length * M; }
                            catch { }
                        }
                        else side += fa;
                    }
                }
                var bb = e.get_BoundingBox(null);
                if (bb != null) { zMin = bb.Min.Z * M; zMax = bb.Max.Z * M; }
            }
            catch { }
            // With no bounding box the height span is zero.
            if (zMin == double.MaxValue) { zMin = 0; zMax = 0; }
        }

        /// <summary>
        /// Returns the string value, or an empty string when the parameter is missing, has no
        /// string or throws.
        /// </summary>
        private static string Str(Element e, string bip) { try { var p = e.get_Parameter((BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), bip)); return p != null ? (p.AsString() ?? "") : ""; } catch { return ""; } }

        /// <summary>How many instance levels the geometry methods must walk to
        /// reach element-level solids: facade composites are walked 6 levels
        /// deep; plain families need depth 1.</summary>
        private static int NestDepth(Element e)
        {
            try
            {
                var fi = e as FamilyInstance;
                var nm = (fi != null && fi.Symbol != null && fi.Symbol.Family != null) ? fi.Symbol.Family.Name : null;
                // Families whose name starts with "Pelvatra Facade - " are walked 6 instance
                // levels deep; all others 1.
                return nm != null && nm.StartsWith("Pelvatra Facade - ") ? 6 : 1;
            }
            catch { return 1; }
        }

        // Triangle-mesh fallback for geometry expressed as Mesh.
        private static double MeshVolume(Mesh m)
        {
            double v = 0;
            try { for (int i = 0; i < m.NumTriangles; i++) { MeshTriangle t = m.get_Triangle(i); XYZ p0 = t.get_Vertex(0), p1 = t.get_Vertex(1), p2 = t.get_Vertex(2); v += p0.X * (p1.Y * p2.Z - p1.Z * p2.Y) - p0.Y * (p1.X * p2.Z - p1.Z * p2.X) + p0.Z * (p1.X * p2.Y - p1.Y * p2.X); } } catch { return 0; }
            return Math.Abs(v) / 6.0;
        }

        /// <summary>Volume of the element's solids, nested instances included,
        /// falling back to its top-level meshes when no solid volume is found.</summary>
        private static double SolidVolume(Element e)
        {
            double v = 0;
            try
            {
                var g = e.get_Geometry(new Options());
                if (g == null) return 0;
                var solids = new List<Solid>();
                FamilyKit.SolidsIn(g, solids, 0, NestDepth(e));
                // Volumes are in cubic feet; callers multiply by M3.
                foreach (Solid s in solids) v += s.Volume;
                // Mesh fallback reads only meshes at the top level of the geometry, not ones
                // inside instances.
                if (v <= 0) { foreach (GeometryObject o in g) if (o is Mesh) v += MeshVolume((Mesh)o); return v; }
                return v;
            }
            catch { return v; }
        }
    }
}
