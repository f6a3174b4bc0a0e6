using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Document = Autodesk.Revit.DB.Document;

namespace RevitParametricFacade.Core
{
    // The floor and structure step for a generated mass: levels, floors, core walls, columns and the
    // facade subsystem. When the structural engine is wanted, its preliminary report sizes the core
    // walls and columns and is summed up at the end of the returned text.
    public static class MassFrameRevit
    {
        /// <summary>
        /// Plan coordinates and heights from the frame are in metres, while Revit lengths and
        /// p.BaseX, p.BaseY and p.BaseZ are in feet, so every metre value is multiplied by this
        /// before it reaches the model.
        /// </summary>
        const double Ft = 3.280839895013123; // feet per metre

        public static string Build(Document doc, MassFormParameters p, BuildingFrame f, List<string> made)
        {
            var report = new List<string>();
            // With no storeys nothing is built and only the frame's notes are returned.
            if (f.Storeys.Count == 0) { report.AddRange(f.Notes); return string.Join("\n", report.ToArray()); }
            Level baseLv = MassWalls.LevelAt(doc, p.BaseZ);
            if (baseLv == null) return "Floors and structure: the project has no level.";
            double fh = f.StoreyHeight;
            // A null report switches off the engineered sizes, the facade subsystem and the
            // structure summary further down.
            StructReport eng = StructEngine.Wanted(p) ? StructEngine.Of(p, f) : null;

            // The floor levels the model needs: one per storey, plus (while columns or cores are
            // wanted) the next one up, so a column can run from its own level to the level above.
            var byIndex = new Dictionary<int, Level>();
            if (p.Levels)
            {
                Busy.Percent(0.955, "Levels for the storeys...");
                int made2 = 0, reused = 0;
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements().OfType<Level>().ToList();
                ElementId planType = PlanType(doc);
                var wanted = new SortedSet<int>();
                // The sorted set drops duplicates, since storey i's "level above" is also storey
                // i+1's own level.
                foreach (FrameStorey fs in f.Storeys) { wanted.Add(fs.Index); if (p.Columns || p.Cores) wanted.Add(fs.Index + 1); }
                foreach (int idx in wanted)
                {
                    // For example, BaseZ 0, idx 3 and a 3.5 m storey give 3 × 3.5 × 3.2808 ≈ 34.45
                    // ft.
                    double target = p.BaseZ + idx * fh * Ft;                          // feet
                    // Reuse a level already at (or within 0.03 ft of) this elevation.
                    Level reuse = levels.FirstOrDefault(l => Math.Abs(l.ProjectElevation - target) < 0.03);
                    if (reuse != null) { byIndex[idx] = reuse; reused++; continue; }
                    try
                    {
                        Level lv = RevitCompat.CreateLevelAt(doc, target);
                        // A failed rename is ignored and the level keeps the name Revit gave it.
                        try { lv.Name = Unique(levels, "Pelvatra L" + idx.ToString("00")); } catch { }
                        if (planType != null) { try { ViewPlan.Create(doc, planType, lv.Id); } catch (Exception ex) { Log.Write("mass frame plan: " + ex.Message); } }
                        // Adding the new level to the list lets later indexes reuse it and lets
                        // Unique see its name.
                        levels.Add(lv); byIndex[idx] = lv; made2++;
                    }
                    catch (Exception ex) { Log.Write("mass frame level: " + ex.Message); }
                }
                report.Add(made2 + " level(s) added with their floor plans" + (reused > 0 ? ", " + reused + " existing level(s) used" : "") + " (levels stay when the mass is replaced).");
            }
            // An index with no level, because levels are off or its creation failed, falls back to
            // the base level; Off then makes up the height as an offset.
            Func<int, Level> LevelOf = idx => { Level lv; return byIndex.TryGetValue(idx, out lv) ? lv : baseLv; };
            // zm is metres above the base and the result is feet. For example, zm 7 m over the
            // base level at BaseZ 0 gives 22.97 ft. Differences under 0.003 ft snap to 0, so
            // rounding noise does not leave a tiny offset.
            Func<double, Level, double> Off = (zm, l) => { double o = (p.BaseZ + zm * Ft) - l.ProjectElevation; return Math.Abs(o) < 0.003 ? 0 : o; };     // feet above a level

            // Floors - one on every storey, over the whole outline; inner loops become openings.
            if (p.Slabs)
            {
                Busy.Percent(0.965, "Floors on every storey...");
                var floorType = MassWalls.FloorTypeFor(doc);
                if (floorType == null) report.Add("Floors: this project has no floor type.");
                else
                {
                    var heightOffBip = MassWalls.Bip("FLOOR_HEIGHTABOVELEVEL_PARAM");
                    int floors = 0, floorsFailed = 0;
                    for (int i = 0; i < f.Storeys.Count; i++)
                    {
                        FrameStorey fs = f.Storeys[i];
                        Level lv = LevelOf(fs.Index);
                        var outers = new List<List<Pt2>>(); var voids = new List<List<Pt2>>();
                        // Core holes are cut only when cores are built as well.
                        foreach (var loop in f.FloorAt(i, p.CoreHoles && p.Cores))
                        {
                            var P = MassWalls.Simplify(loop); if (P.Count < 3) continue;
                            // Loops under 2 m² are dropped. Counter-clockwise loops have positive
                            // area and become outlines; clockwise ones become openings.
                            double ar = SignedArea(P); if (Math.Abs(ar) < 2) continue;
                            (ar > 0 ? outers : voids).Add(P);
                        }
                        foreach (var P in outers)
                        {
                            try
                            {
                                // The outline is drawn at the level's own elevation; the
                                // height-offset parameter below lifts the floor to the storey's
                                // height.
                                var loops = new List<CurveLoop> { LoopAt(P, p, lv.ProjectElevation) };
                                // An opening goes into an outline only when its first vertex lies
                                // inside it; openings inside no outline are dropped.
                                foreach (var V in voids) if (MorphArrows.PointIn(P, V[0].X, V[0].Y)) loops.Add(LoopAt(V, p, lv.ProjectElevation));
                                Element fl = RevitCompat.CreateFloor(doc, loops, floorType, lv.Id, lv);
                                if (fl == null) { floorsFailed++; continue; }
                                var hop = heightOffBip.HasValue ? fl.get_Parameter(heightOffBip.Value) : null;
                                // If the parameter is missing or read-only, the floor stays at its
                                // level even where the storey sits off it.
                                if (hop != null && !hop.IsReadOnly) hop.Set(Off(fs.Z, lv));
                                made.Add(fl.UniqueId); floors++;
                            }
                            catch (Exception ex) { floorsFailed++; Log.Write("mass frame floor: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message)); }
                        }
                    }
                    Element ft = doc.GetElement(floorType);
                    report.Add(floors + " floor(s) on " + f.Storeys.Count + " storeys, every " + fh.ToString("0.##") + " m ("
                        + (ft != null ? ft.Name : "floor") + ")" + (p.SlabSetback > 0 ? ", " + p.SlabSetback.ToString("0.##") + " m back from the facade" : "") + "."
                        + (floorsFailed > 0 ? " " + floorsFailed + " outline(s) could not be made." : ""));
                }
            }

            // Cores - walls from the core's first storey up to its top. With engineering on, the
            // wall type is widened to the core wall thickness of the structural report.
            if (p.Cores && f.Cores.Count > 0)
            {
                Busy.Percent(0.975, "Cores...");
                var wt = CoreWallType(doc);
                if (wt != null && eng != null && p.Engineer) wt = WallOfThickness(doc, wt, eng.CoreWall);
                if (wt == null) report.Add("Cores: this project has no basic wall type.");
                else
                {
                    int cw = 0, cwFailed = 0;
                    RoofField coreRf = null;
                    if (p.CoreToRoof) { try { coreRf = MassRoofPattern.Field(p); if (coreRf.Empty) coreRf = null; } catch { coreRf = null; } }
                    foreach (FrameCore c in f.Cores)
                    {
                        // c.From and c.To index the f.Storeys list, not the storeys' own Index
                        // values.
                        FrameStorey from = f.Storeys[c.From], to = f.Storeys[c.To];
                        Level lv = LevelOf(from.Index);
                        double zf = from.Z;                       // m above the base
                        // The core's own top is used only when it lies above its first floor;
                        // otherwise the wall runs one storey past the last floor, capped at the
                        // building top. For example, to.Z 30 m with 3.5 m storeys gives 33.5 m.
                        double zt = c.TopZ > zf ? c.TopZ : Math.Min(f.Top, to.Z + fh);
                        if (zt - zf < 1.0) continue;
                        double elev = lv.ProjectElevation, off = Off(zf, lv);
                        var O = c.Outline;
                        // Four walls around the outline and one across it, at 0.6 of the way along.
                        var sides = new List<Pt2[]>();
                        // Only the first four outline points are used, taken as a quadrilateral in
                        // order.
                        for (int i = 0; i < 4; i++) sides.Add(new[] { O[i], O[(i + 1) % 4] });
                        // The cross wall joins the points 60% along edge 0→1 and 60% along edge
                        // 3→2. For example, 0→1 from (0,0) to (10,0) starts it at (6,0).
                        double mz = 0.6; sides.Add(new[] { new Pt2(O[0].X + (O[1].X - O[0].X) * mz, O[0].Y + (O[1].Y - O[0].Y) * mz), new Pt2(O[3].X + (O[2].X - O[3].X) * mz, O[3].Y + (O[2].Y - O[3].Y) * mz) });
                        foreach (var s in sides)
                        {
                            try
                            {
                                // Roof-following top: the wall finishes at the lowest roof surface over it
                                // (plus the chosen overrun); walls with too little roof above keep the core's own top.
                                double topZ = zt;
                                if (coreRf != null)
                                {
                                    double surf = double.MaxValue; int hit = 0;
                                    for (int k = 0; k <= 6; k++)
                                    {
                                        // The seven samples run from 4% to 96% along the wall
                                        // (0.04, 0.193, …, 0.96), so the ends, where neighbouring
                                        // walls meet, are not sampled.
                                        double a = 0.04 + 0.92 * k / 6, qx = s[0].X + (s[1].X - s[0].X) * a, qy = s[0].Y + (s[1].Y - s[0].Y) * a;
                                        double? hg = coreRf.Z(qx, qy); if (hg.HasValue) { surf = Math.Min(surf, hg.Value); hit++; }
                                    }
                                    // At least 4 of the 7 samples must find a roof.
                                    if (hit >= 4)
                                    {
                                        // The wall never ends below 1 m over its floor nor above
                                        // the building top.
                                        topZ = Math.Min(f.Top, Math.Max(zf + 1.0, surf));
                                        // The overrun is added only where the top reached the roof
                                        // surface, not where the building top cut it short. A
                                        // negative overrun is ignored.
                                        if (topZ >= surf - 0.3) topZ += Math.Max(0, p.CoreOverRoof);
                                    }
                                }
                                // A wall skipped here counts neither as made nor as failed.
                                if (topZ - zf < 1.0) continue;
                                double ht = (topZ - zf) * Ft;
                                Line ln = Line.CreateBound(new XYZ(p.BaseX + s[0].X * Ft, p.BaseY + s[0].Y * Ft, elev),
                                                           new XYZ(p.BaseX + s[1].X * Ft, p.BaseY + s[1].Y * Ft, elev));
                                // The line sits at the level elevation and off lifts the wall's
                                // base to the core's first floor. The wall is made structural.
                                Wall w = Wall.Create(doc, ln, wt, lv.Id, ht, off, false, true);
                                if (w != null) { made.Add(w.UniqueId); cw++; }
                            }
                            catch (Exception ex) { cwFailed++; Log.Write("mass frame core wall: " + ex.Message); }
                        }
                    }
                    Element ct = doc.GetElement(wt);
                    report.Add(f.Cores.Count + " core(s), " + cw + " walls (" + (ct != null ? ct.Name : "wall") + "): stairs and lifts inside, no floor more than "
                        + p.CoreReach.ToString("0") + " m from one" + (f.CoveredShare < 0.995 ? " except " + Math.Round(100 * (1 - f.CoveredShare)) + " % of it" : "") + "."
                        + (cwFailed > 0 ? " " + cwFailed + " wall(s) could not be made." : ""));
                }
            }

            // Columns - every column standing from its floor's level to the next, structural where a
            // structural column family is loaded. With engineering on, each storey gets the column
            // size the structural report asks for.
            if (p.Columns && f.Columns.Count > 0)
            {
                Busy.Percent(0.985, "Columns...");
                bool structural; string why; var sym = ColumnType(doc, p.ColumnSize, out structural, out why);
                // One type per size, made on first use.
                var bySize = new Dictionary<double, FamilySymbol>();
                Func<FrameColumn, FamilySymbol> TypeFor = c =>
                {
                    // Without an engineering report every column uses the one type made at
                    // p.ColumnSize.
                    if (eng == null || !p.Engineer || sym == null) return sym;
                    // c.Storey indexes f.Storeys; the report is asked by the storey's own Index.
                    double s = eng.ColumnAt(f.Storeys[c.Storey].Index);
                    FamilySymbol ts;
                    if (!bySize.TryGetValue(s, out ts))
                    {
                        bool st; string nt;
                        // Each size is looked up once and cached, even when ColumnType falls back
                        // to a symbol of another size. The structural flag of these calls is not
                        // used; st2 comes from the first call.
                        ts = ColumnType(doc, s, out st, out nt) ?? sym;
                        // A symbol must be active before instances of it are placed.
                        if (!ts.IsActive) ts.Activate();
                        bySize[s] = ts;
                    }
                    return ts;
                };
                if (sym == null) report.Add("Columns: no column family is loaded in this project. Load one (Insert > Load Family > Structural Columns, e.g. a concrete rectangular column) and press Create again.");
                else
                {
                    // The regeneration after activation lets the symbol be used for placement.
                    if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
                    var st2 = structural ? RevitEnums.Get<StructuralType>("Column") : RevitEnums.NonStructural;
                    int cols = 0, colsFailed = 0;
                    var data = new List<FamilyInstanceCreationData>();
                    var which = new List<FrameColumn>();
                    Action Flush = () =>
                    {
                            if (data.Count == 0) return;
                            try
                            {
                                // The returned ids are matched to which by position, so data and
                                // which must stay in step; extra ids reuse the last column.
                                var ids = doc.Create.NewFamilyInstances2(data);
                                int j = 0;
                                foreach (ElementId id in ids)
                                {
                                    FamilyInstance fi = doc.GetElement(id) as FamilyInstance;
                                    FrameColumn c = which[Math.Min(j++, which.Count - 1)];
                                    if (fi != null) { made.Add(fi.UniqueId); cols++;
                                        // A failed height setting leaves the column placed and
                                        // counted.
                                        try { SetHeights(fi, f.Storeys[c.Storey], fh, LevelOf, Off, byIndex); } catch (Exception ex) { Log.Write("mass frame column height: " + ex.Message); }
                                    }
                                }
                            }
                            catch (Exception ex) { colsFailed += data.Count; Log.Write("mass frame columns: " + ex.Message); }
                            data.Clear(); which.Clear();
                    };
                    // Each column stands on the level of its own storey.
                    foreach (FrameColumn c in f.Columns)
                    {
                        FrameStorey fs = f.Storeys[c.Storey];
                        Level lv = LevelOf(fs.Index);
                        XYZ pt = new XYZ(p.BaseX + c.X * Ft, p.BaseY + c.Y * Ft, lv.ProjectElevation);
                        data.Add(new FamilyInstanceCreationData(pt, TypeFor(c), lv, st2)); which.Add(c);
                        // Columns are placed 400 at a time.
                        if (data.Count >= 400) Flush();      // batch inside the transaction
                    }
                    Flush();
                    // The sizes are listed only when more than one type was used, in millimetres
                    // from largest to smallest.
                    if (bySize.Count > 1) report.Add("Engineered columns: " + string.Join(", ", bySize.Keys.OrderByDescending(x => x).Select(x => Math.Round(x * 1000).ToString() + " mm").ToArray()) + " (bigger at the base).");
                    // GridKind is clamped to 0–2 before indexing the grid names.
                    report.Add(cols + " column(s) on a " + BuildingFrame.GridNames[Math.Max(0, Math.Min(2, p.GridKind))].ToLowerInvariant() + " of " + p.GridSpacing.ToString("0.#") + " m (" + sym.FamilyName + " : " + sym.Name + ")" + why + "."
                        + (colsFailed > 0 ? " " + colsFailed + " could not be placed." : ""));
                }
            }

            // The facade subsystem - brackets at the chosen spacing and a rail along every slab
            // edge, as Generic Model shapes.
            if (eng != null && p.Subsystem)
            {
                Busy.Percent(0.99, "Facade subsystem...");
                try { report.Add(Subsystem(doc, p, f, eng, made)); }
                catch (Exception ex) { Log.Write("mass subsystem: " + ex.Message); report.Add("Facade subsystem could not be made: " + ex.Message); }
            }

            if (eng != null)
            {
                report.Add("Structure (preliminary): " + eng.System + "; slab " + Math.Round(eng.SlabThickness * 1000) + " mm " + eng.SlabType + "; core walls " + Math.Round(eng.CoreWall * 1000) + " mm.");
                // Name the outrigger / belt-truss storeys, if any.
                if (eng.Storeys.Count(x => x.Outrigger) > 0) report.Add("Outrigger / belt-truss storeys: " + string.Join(", ", eng.Storeys.Where(x => x.Outrigger).Select(x => x.Index.ToString()).ToArray()) + " (plant and refuge floors).");
                foreach (string w in eng.Warnings) report.Add("⚠ " + w);
            }

            report.AddRange(f.Notes);
            return string.Join("\n", report.ToArray());
        }

        // ---- facade subsystem: brackets + perimeter rails, generic class -----------------------------------
        static string Subsystem(Document doc, MassFormParameters p, BuildingFrame f, StructReport eng, List<string> made)
        {
            // Minimums are 0.3 m bracket spacing and 0.15 m projection. The projection is the
            // setback plus 0.12 m, so a 0.10 m setback gives 0.22 m.
            double spacing = Math.Max(0.3, p.BracketSpacing), back = Math.Max(0.15, 0.12 + p.SlabSetback), bw = 0.12, bh = 0.20, ph = 0.06;   // m
            int brackets = 0, pieces = 0;
            // A bracket or rail is a thin box standing out beyond the slab edge.
            using (var so = new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId))
            foreach (FrameStorey fs in f.Storeys)
            {
                var shapes = new List<GeometryObject>();
                // BaseZ is in feet, so it goes back to metres here. For example, BaseZ 32.81 ft
                // and storey Z 7 m give 17 m.
                double zb = p.BaseZ / Ft + fs.Z;                           // slab top, m above level 0
                foreach (var poly in fs.Plate)
                {
                    // Only counter-clockwise plates with positive area get brackets; openings and
                    // degenerate loops are skipped.
                    if (poly.Count < 3 || SignedArea(poly) <= 0) continue;
                    for (int i = 0; i < poly.Count; i++)
                    {
                        Pt2 a = poly[i], b = poly[(i + 1) % poly.Count];
                        double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy); if (len < 0.05) continue;
                        // For a counter-clockwise plate, the right-hand normal (uy, −ux) points
                        // away from the inside.
                        double ux = dx / len, uy = dy / len; var nx = uy; var ny = -ux;            // outward normal
                        // brackets along the edge, hanging below the slab top
                        int n = Math.Max(1, (int)Math.Round(len / spacing));
                        for (int k = 0; k < n; k++)
                        {
                            double t = (k + 0.5) / n, cx = a.X + dx * t, cy = a.Y + dy * t;
                            // A bracket runs from the slab edge out to back, is 0.12 m wide and
                            // 0.20 m deep, with its top at the slab top.
                            Solid s = Box(p, cx, cy, ux, uy, nx, ny, 0, back, bw, zb - bh, bh, so);
                            if (s != null) { shapes.Add(s); brackets++; }
                        }
                        // a rail along the whole edge at the outer end of the brackets
                        Solid rail = Box(p, a.X + dx / 2, a.Y + dy / 2, ux, uy, nx, ny, back - ph, back, len, zb - ph * 2, ph, so);
                        if (rail != null) shapes.Add(rail);
                    }
                }
                // Shapes are split into Generic Model elements of at most 800 each; a storey with
                // no shapes makes none.
                for (int i = 0; i < shapes.Count; i += 800)
                {
                    DirectShape ds = DirectShape.CreateElement(doc, new ElementId(RevitEnums.GenericModelCategory));
                    ds.SetShape(shapes.Skip(i).Take(800).ToList());
                    try { ds.Name = "Pelvatra facade subsystem · storey " + fs.Index; } catch { }
                    try { var comm = ds.get_Parameter(RevitEnums.Get<BuiltInParameter>("ALL_MODEL_INSTANCE_COMMENTS")); if (comm != null && !comm.IsReadOnly) comm.Set("Pelvatra facade subsystem | brackets every " + spacing.ToString("0.00") + " m | storey " + fs.Index); } catch { }
                    made.Add(ds.UniqueId);
                    pieces++;
                }
            }
            return "Facade subsystem: " + brackets + " brackets every " + spacing.ToString("0.00") + " m with a rail on every slab edge (" + pieces + " Generic Model shapes)"
                + (eng.FacadeOk ? "; anchors within capacity at every height." : "; ⚠ anchors over capacity in some bands - see the engineering report.");
        }

        // A rectangular extrusion `along` long, centred on (cx, cy) along the edge direction, spanning
        // n0..n1 along the normal, h high from z (all in metres).
        static Solid Box(MassFormParameters p, double cx, double cy, double ux, double uy, double nx, double ny,
                         double n0, double n1, double along, double z, double h, SolidOptions so, bool centred = true)
        {
            try
            {
                double hl = along / 2;
                // s runs along the edge and n along the normal, both in metres from (cx, cy); the
                // result is in feet with the base added.
                Func<double, double, XYZ> At = (s, n) => new XYZ(p.BaseX + (cx + ux * s + nx * n) * Ft, p.BaseY + (cy + uy * s + ny * n) * Ft, z * Ft);
                XYZ p0 = At(-hl, n0), p1 = At(hl, n0), p2 = At(hl, n1), p3 = At(-hl, n1);
                var loop = new CurveLoop();
                loop.Append(Line.CreateBound(p0, p1)); loop.Append(Line.CreateBound(p1, p2)); loop.Append(Line.CreateBound(p2, p3)); loop.Append(Line.CreateBound(p3, p0));
                // Any failure returns null, and callers skip that piece.
                return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, h * Ft, so);
            }
            catch { return null; }
        }

        // A basic wall type as wide as the engineering says, made once per thickness: the type's core layer is
        // set so the whole build-up reaches the asked width, the other layers kept. Falls back to the plain type
        // when the type cannot be duplicated or changed.
        static ElementId WallOfThickness(Document doc, ElementId baseType, double t)
        {
            // Types are named by rounded millimetres; for example, t 0.35 m gives "Pelvatra core
            // 350 mm". An existing type with that name is reused whatever its width.
            string want = "Pelvatra core " + Math.Round(t * 1000) + " mm";
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(WallType)))
                if (e.Name == want) return e.Id;
            try
            {
                var wt = doc.GetElement(baseType) as WallType; if (wt == null) return baseType;
                var made = wt.Duplicate(want) as WallType; if (made == null) return baseType;
                // Without a compound structure, the duplicate keeps the base type's width.
                var cs = made.GetCompoundStructure(); if (cs == null) return made.Id;
                var lay = cs.GetLayers();
                // Without a core layer, the first layer is resized.
                int core = cs.GetFirstCoreLayerIndex(); if (core < 0) core = 0;
                // New core width = the asked width less the other layers, never under 50 mm.
                double others = 0;
                for (int i = 0; i < lay.Count; i++) if (i != core) others += lay[i].Width;
                // Widths are in feet. For example, t 0.40 m is 1.312 ft, and other layers of 0.10
                // ft leave a 1.212 ft core. The floor is 0.05 m, which is 0.164 ft.
                double core307mm = Math.Max(0.05 * Ft, t * Ft - others);
                cs.SetLayerWidth(core, core307mm);
                ((HostObjAttributes)made).SetCompoundStructure(cs);
                return made.Id;
            }
            catch (Exception ex) { Log.Write("core wall type: " + ex.Message); return baseType; }
        }

        // Bottom at its storey's level plus that level's offset; top at the next storey's level, or, where that
        // level does not exist, at the storey's own level plus one storey height.
        static void SetHeights(FamilyInstance fi, FrameStorey st, double fh, Func<int, Level> levelOf, Func<double, Level, double> off, Dictionary<int, Level> byIndex)
        {
            Level lv = levelOf(st.Index), up; bool hasUp = byIndex.TryGetValue(st.Index + 1, out up);
            if (!hasUp) up = lv;
            // With a level above, the top sits on it with no offset. Otherwise the top is tied to
            // the storey's own level, offset by one storey height.
            double topOff = hasUp ? 0 : off(st.Z + fh, lv);       // the level above carries the height
            double baseOff = off(st.Z, lv);
            var pTop = fi.get_Parameter(RevitEnums.Get<BuiltInParameter>("FAMILY_TOP_LEVEL_OFFSET_PARAM"));
            var pTopL = fi.get_Parameter(RevitEnums.Get<BuiltInParameter>("FAMILY_TOP_LEVEL_PARAM"));
            var pBase = fi.get_Parameter(RevitEnums.Get<BuiltInParameter>("FAMILY_BASE_LEVEL_OFFSET_PARAM"));
            // A generous top offset first, so the top never drops below the base while the levels and offsets change.
            if (pTop != null && !pTop.IsReadOnly) pTop.Set(Math.Max(topOff, baseOff) + fh * Ft * 2);
            if (pTopL != null && !pTopL.IsReadOnly) pTopL.Set(up.Id);
            // A base offset of zero is left unset.
            if (pBase != null && !pBase.IsReadOnly && Math.Abs(baseOff) > 1e-6) pBase.Set(baseOff);
            if (pTop != null && !pTop.IsReadOnly) pTop.Set(topOff);          // offset above the top level
        }

        static string Unique(List<Level> all, string name)
        {
            // Names are compared case-insensitively.
            var taken = new HashSet<string>(all.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(name)) return name;
            // Suffixes " (2)" to " (998)" are tried in turn.
            for (int i = 2; i < 999; i++) if (!taken.Contains(name + " (" + i + ")")) return name + " (" + i + ")";
            return name + " " + (DateTime.Now.Ticks % 10000);
        }

        static ElementId PlanType(Document doc)
        {
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
            { ViewFamilyType vft = e as ViewFamilyType; if (vft != null && vft.ViewFamily.ToString() == "FloorPlan") return vft.Id; }
            return null;
        }

        static ElementId CoreWallType(Document doc)
        {
            WallType best = null; double bestScore = double.MaxValue;
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(WallType)).ToElements())
            {
                WallType wt = e as WallType; if (wt == null || wt.Kind != WallKind.Basic) continue;
                double ft = wt.Width / Ft;
                // The type nearest 0.30 m wide wins, with a 0.05 m bonus for "concrete" in the
                // name. For example, a 0.30 m concrete type scores −0.05 and a 0.20 m plain type
                // scores 0.10. Ties keep the first found.
                double score = Math.Abs(ft - 0.30) - (wt.Name.IndexOf("concrete", StringComparison.OrdinalIgnoreCase) >= 0 ? 0.05 : 0);
                if (score < bestScore) { bestScore = score; best = wt; }
            }
            return best != null ? best.Id : null;
        }

        // The column symbol to place. Concrete families are tried first; the first family whose width and
        // depth can be set gets a type of the asked size (reused when it already exists). If that fails, or
        // no family has such parameters, the first loaded symbol is used at its own size.
        static FamilySymbol ColumnType(Document doc, double size, out bool structural, out string note)
        {
            note = ""; structural = true;
            var syms = Symbols(doc, "OST_StructuralColumns");
            // Architectural columns are the fallback, placed as non-structural.
            if (syms.Count == 0) { syms = Symbols(doc, "OST_Columns"); structural = false; }
            if (syms.Count == 0) return null;
            string want = "Pelvatra " + Math.Round(size * 1000) + " x " + Math.Round(size * 1000);
            // OrderBy is stable, so concrete families come first and otherwise keep collector
            // order.
            foreach (var s in syms.OrderBy(x => x.FamilyName.IndexOf("concrete", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0))
            {
                var pn = SizeParams(s); if (pn == null) continue;
                // A type of the same name in the same family is reused, not duplicated.
                var made = syms.FirstOrDefault(x => x.FamilyName == s.FamilyName && x.Name == want);
                if (made != null) return made;
                try
                {
                    var sel = s.Duplicate(want) as FamilySymbol;     // asks for this exact size
                    // Sizes are metres and the parameters take feet.
                    if (sel != null) { sel.LookupParameter(pn[0]).Set(size * Ft); sel.LookupParameter(pn[1]).Set(size * Ft); return sel; }
                }
                catch (Exception ex) { Log.Write("mass frame column type: " + ex.Message); }
                // Only the first family with settable sizes is tried; if it fails, the first
                // loaded symbol is used.
                break;
            }
            note = " - its own size (the family has no width and depth to set)";
            return syms[0];
        }

        static string[] SizeParams(FamilySymbol s)
        {
            // The pairs are tried in this order; both parameters must be writable numbers.
            foreach (string[] set in new[] { new[] { "b", "h" }, new[] { "Width", "Depth" }, new[] { "Width", "Length" } })
            {
                var a = s.LookupParameter(set[0]); var b = s.LookupParameter(set[1]);
                if (a != null && b != null && !a.IsReadOnly && !b.IsReadOnly && a.StorageType == StorageType.Double && b.StorageType == StorageType.Double)
                    return set;
            }
            return null;
        }

        static List<FamilySymbol> Symbols(Document doc, string cat)
        {
            BuiltInCategory bic;
            // An unknown category name gives an empty list.
            if (!RevitEnums.TryGet<BuiltInCategory>(cat, out bic)) return new List<FamilySymbol>();
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(bic).ToElements().OfType<FamilySymbol>().ToList();
        }

        static CurveLoop LoopAt(List<Pt2> pts, MassFormParameters p, double z)
        {
            var l = new CurveLoop();
            for (int i = 0; i < pts.Count; i++)
            {
                // The last point joins back to the first, so the loop is closed without repeating
                // a point.
                Pt2 a = pts[i], b = pts[(i + 1) % pts.Count];
                l.Append(Line.CreateBound(new XYZ(p.BaseX + a.X * Ft, p.BaseY + a.Y * Ft, z), new XYZ(p.BaseX + b.X * Ft, p.BaseY + b.Y * Ft, z)));
            }
            return l;
        }

        static double SignedArea(List<Pt2> l)
        {
            double a = 0;
            // This is the shoelace sum. Counter-clockwise gives a positive area; for example, the
            // unit square (0,0), (1,0), (1,1), (0,1) gives 1.
            for (int i = 0; i < l.Count; i++) { Pt2 x = l[i], y = l[(i + 1) % l.Count]; a += x.X * y.Y - y.X * x.Y; }
            return a / 2;
        }
    }
}
