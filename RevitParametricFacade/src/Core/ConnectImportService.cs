/*
 * Builds a Revit model from an imported CxScene in fixed stages. Furniture and planting families
 * come first. Then, inside one transaction group, it creates levels, materials, walls, hosted
 * doors and windows or bare openings, floors, roofs and ceilings, and finally furniture instances
 * and DirectShapes. Each stage runs its own transaction and reads what earlier stages left: the
 * level list behind the am lookup, the material map behind Mat, the wall list indexed like
 * s.Walls, and the family symbols keyed by DefKey. Per-item failures are logged or swallowed, and
 * the item is skipped or rebuilt as DirectShape geometry. The result is one summary line per stage
 * that produced something.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Builds an Pelvatra Connect scene inside Revit, natively.
    ///
    /// There is no SketchUp and no Max running, so a wall is a Wall made with
    /// Wall.Create, and that is what gives it its millimetre
    /// dimensions, its materials, its hosted doors and windows, its levels and
    /// its join cleaning. A furniture object becomes a loadable family, created
    /// through FamilyKit, then placed. Everything is one undo group.
    /// </summary>
    public static class ConnectImportService
    {
        /// <summary>
        /// Scene lengths are multiplied by this on the way in; 1 × Ft ≈ 3.2808, so a scene height
        /// of 3.0 becomes about 9.84 feet and a thickness of 0.2 becomes about 0.656 feet.
        /// </summary>
        const double Ft = 1000.0 / 304.8; // millimetres into feet

        /// <summary>
        /// Stage order matters: walls must exist before their openings, and levels before anything
        /// is hosted on them. The returned string joins the entries of done with newlines, so a
        /// stage that made nothing adds no line.
        /// </summary>
        public static string Build(Document doc, CxScene s, ConnectImportOptions opt)
        {
            var done = new List<string>();
            // Scene material index to Revit material id, filled by the materials stage and read
            // through the Mat lambda by every later stage.
            var mats = new Dictionary<int, ElementId>();

            Busy.Show("Pelvatra Connect: building in Revit...");
            try
            {
                // -------------------------------------------------- families --
                var defSyms = new Dictionary<string, FamilySymbol>();
                // When opt.FurnitureFamilies is false this list is empty, so no families are built
                // and every furniture or planting object later falls back to a DirectShape.
                var furn = s.Objects.Where(o =>
                    o.Include && (o.Role == CxRole.Furniture || o.Role == CxRole.Planting)
                    && opt.FurnitureFamilies).ToList();
                // Group by definition, so a chair in the scene is a chair in Revit.
                var keys = furn.Select(o => DefKey(o)).Distinct().ToList();
                int fi = 0;
                foreach (var key in keys)
                {
                    // One representative object per key is enough, since objects sharing a "d:"
                    // key share geometry at the definition's own origin.
                    var rep = furn.First(o => DefKey(o) == key);
                    // Progress for this stage spans 2% to 37% of the bar; Math.Max keeps the
                    // division safe when there are no keys.
                    Busy.Percent(0.02 + 0.35 * fi++ / Math.Max(1, keys.Count), "Families  " + fi + " / " + keys.Count + "  ·  " + rep.Name);
                    try
                    {
                        // Families are built before the transaction group starts, so loading them
                        // sits outside the single undo group formed at the end.
                        var sym = MakeFamily(doc, s, rep);
                        if (sym != null) defSyms[key] = sym;
                    }
                    catch (Exception e) { Log.Write("connect family " + rep.Name + ": " + e.Message); }
                }

                // The group label depends on s.From: "max" chooses one source name, and any other
                // value chooses the other.
                using (TransactionGroup tg = new TransactionGroup(doc,
                    "Pelvatra Connect - from " + (s.From == "max" ? "3ds Max" : "SketchUp")))
                {
                    tg.Start();

                    // ---------------------------------------------------- levels --
                    List<Level> levels = new List<Level>();
                    using (Transaction t = new Transaction(doc, "Pelvatra - levels"))
                    {
                        // Quiet.Apply is called on every transaction before it starts.
                        Quiet.Apply(t); t.Start();
                        // Existing levels sorted by elevation; new levels are appended to this
                        // list so later scene heights can match them too.
                        var existing = new FilteredElementCollector(doc).OfClass(typeof(Level))
                            .Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
                        int made = 0;
                        foreach (double z in s.Levels)
                        {
                            double feet = z * Ft;
                            // An existing level counts as the same storey within 0.05 × Ft ≈ 0.164
                            // feet, that is, 50 scene millimetres.
                            var near = existing.FirstOrDefault(x => Math.Abs(x.ProjectElevation - feet) < 0.05 * Ft);
                            if (near == null && opt.Levels)
                            {
                                near = RevitCompat.CreateLevelAt(doc, feet);
                                // Level 1 keeps its name when it already exists.
                                try { near.Name = UniqueLevelName(doc, z); } catch { }
                                PlanFor(doc, near);
                                existing.Add(near);
                                made++;
                            }
                            // With opt.Levels off, or when nothing matched, the scene height is
                            // mapped to the nearest existing level instead of creating one.
                            if (near == null) near = existing.OrderBy(x => Math.Abs(x.ProjectElevation - feet)).First();
                            levels.Add(near);
                        }
                        // A scene with no levels still gets one: the level closest to elevation
                        // zero. This and the lookups above need the document to hold at least one
                        // level.
                        if (levels.Count == 0) levels.Add(existing.OrderBy(x => Math.Abs(x.ProjectElevation)).First());
                        t.Commit();
                        if (made > 0) done.Add(made + " new levels");
                    }
                    // The level a thing belongs to, by elevation.
                    Func<double, Level> am = z =>
                    {
                        // The levels are re-sorted on every call because duplicates and
                        // out-of-order scene heights are possible.
                        var byz = levels.OrderBy(l => l.ProjectElevation).ToList();
                        Level best = byz.First();
                        // Picks the highest level whose elevation is at or below z plus 0.3 scene
                        // units. With levels at 0 and 3.0 and z = 2.8, the level at 3.0 wins
                        // because 3.0 ≤ 3.1. With nothing low enough, the lowest level is kept.
                        foreach (var l in byz) if (l.ProjectElevation <= z * Ft + 0.3 * Ft) best = l;
                        return best;
                    };

                    // -------------------------------------------------- materials --
                    using (Transaction t = new Transaction(doc, "Pelvatra - materials"))
                    {
                        Quiet.Apply(t); t.Start();
                        foreach (var m in s.Mats.Values)
                        {
                            try
                            {
                                var info = new MaterialInfo(
                                    string.IsNullOrEmpty(m.Name) ? ("Connect " + m.Index) : m.Name,
                                    m.R, m.G, m.B, true);
                                // Scene alpha 0–255 becomes Revit transparency 0–100: A = 255
                                // gives 0, A = 128 gives round(49.8) = 50, and A = 0 gives 100.
                                info.Transparency = (int)Math.Round((255 - m.A) / 2.55);
                                var id = FamilyKit.EnsureMaterial(doc, info.Name, info);
                                // A material that throws is skipped silently; Mat then returns
                                // InvalidElementId for its index.
                                if (id != null) mats[m.Index] = id;
                                if (id != null && !string.IsNullOrEmpty(m.Tex))
                                    TextureKit.Apply(doc, id, m.Tex, m.TexW, m.TexH);
                            }
                            catch { }
                        }
                        t.Commit();
                    }
                    // Lookup used by every later stage; unknown indices give InvalidElementId
                    // instead of throwing.
                    Func<int, ElementId> Mat = i =>
                    {
                        ElementId v; return mats.TryGetValue(i, out v) ? v : ElementId.InvalidElementId;
                    };

                    // ------------------------------------------------------ walls --
                    Busy.Percent(0.45, "Walls...");
                    // Holds one entry per scene wall, in the same order, with null for a wall that
                    // failed, so the openings pass can pair walls[wi] with s.Walls[wi].
                    var walls = new List<Wall>();
                    // Wall types cached by their generated name, so walls of equal rounded
                    // thickness and material reuse one type.
                    var wallTypes = new Dictionary<string, WallType>();
                    using (Transaction t = new Transaction(doc, "Pelvatra - walls"))
                    {
                        Quiet.Apply(t); t.Start();
                        foreach (var w in s.Walls)
                        {
                            try
                            {
                                Level lv = am(w.Base);
                                WallType wt = WallTypeFor(doc, w.Thick, w.Mat, s, Mat, wallTypes);
                                double z = lv.ProjectElevation;
                                Line line = Line.CreateBound(
                                    new XYZ(w.A.X * Ft, w.A.Y * Ft, z),
                                    new XYZ(w.B.X * Ft, w.B.Y * Ft, z));
                                // The line sits at the level's elevation, and the base offset
                                // lifts the wall to its real base. With the level at 3.0 and a
                                // base of 3.1, the offset is 0.1 × Ft; the height is Top − Base,
                                // converted the same way.
                                Wall wall = Wall.Create(doc, line, wt.Id, lv.Id,
                                    (w.Top - w.Base) * Ft, w.Base * Ft - z, false, false);
                                walls.Add(wall);
                            }
                            catch (Exception e) { walls.Add(null); Log.Write("connect wall: " + e.Message); }
                        }
                        t.Commit();
                    }
                    done.Add(walls.Count(x => x != null) + " walls");

                    // ---------------------------------------- doors and windows --
                    Busy.Percent(0.55, "Doors and windows...");
                    int nDr = 0, nWi = 0, nOpn = 0;
                    using (Transaction t = new Transaction(doc, "Pelvatra - doors and windows"))
                    {
                        Quiet.Apply(t); t.Start();
                        // All loaded door and window types, read once and reused for every
                        // opening.
                        var doorFams = Symbols(doc, RevitEnums.Doors);
                        var wndFams = Symbols(doc, RevitEnums.Windows);
                        // Caches sized duplicates across all openings, keyed by source symbol and
                        // size.
                        var sized = new Dictionary<string, FamilySymbol>();
                        for (int wi = 0; wi < s.Walls.Count; wi++)
                        {
                            Wall wall = walls[wi];
                            // Openings on a wall that failed to build are dropped, not turned into
                            // holes.
                            if (wall == null) continue;
                            CxWall w = s.Walls[wi];
                            Level lv = am(w.Base);
                            foreach (var o in w.Openings)
                            {
                                // The opening's centre along the wall: its start point plus the
                                // wall direction times the mean of U0 and U1.
                                V3 mid = w.A + w.Dir * ((o.U0 + o.U1) / 2);
                                // Pick the family type by its size as well as its kind.
                                var fams = o.Door ? doorFams : wndFams;
                                bool did = false;
                                if (opt.DoorFamilies && fams.Count > 0)
                                {
                                    try
                                    {
                                        // Chooses the type whose width is closest to the
                                        // opening's. Types without a width score 99 feet, so they
                                        // come last and are used only when none has a width.
                                        FamilySymbol sym = fams.OrderBy(x =>
                                        {
                                            double fw = SymWidth(x);
                                            return fw > 0 ? Math.Abs(fw - o.Width * Ft) : 99;
                                        }).First();
                                        sym = SizedType(doc, sym, o.Width, o.Height, sized);
                                        // A symbol must be active, and the document regenerated,
                                        // before instances of it can be placed.
                                        if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
                                        // Doors stand on the level. A window's sill is its
                                        // absolute bottom Z0 minus the level elevation, for
                                        // example (4.0 − 3.0) × Ft for a window at 4.0 on a level
                                        // at 3.0.
                                        double sill = o.Door ? 0.0 : o.Z0 * Ft - lv.ProjectElevation;
                                        XYZ pt = new XYZ(mid.X * Ft, mid.Y * Ft, lv.ProjectElevation + sill);
                                        FamilyInstance inst = doc.Create.NewFamilyInstance(pt, sym, wall, lv,
                                            RevitEnums.NonStructural);
                                        if (!o.Door)
                                        {
                                            try
                                            {
                                                // The sill is written again through the parameter; a
                                                // missing or read-only parameter is ignored.
                                                inst.get_Parameter(RevitEnums.Get<BuiltInParameter>("INSTANCE_SILL_HEIGHT_PARAM")).Set(sill);
                                            }
                                            catch { }
                                        }
                                        did = true;
                                        if (o.Door) nDr++; else nWi++;
                                    }
                                    catch (Exception e) { Log.Write("connect opening: " + e.Message); }
                                }
                                // Runs when families are off, when no types of that kind exist, or
                                // when placing failed; the wall then gets a bare rectangular
                                // opening.
                                if (!did && WallOpening(doc, wall, w, o)) nOpn++;
                            }
                        }
                        t.Commit();
                    }
                    if (nDr + nWi > 0) done.Add(nDr + " doors and " + nWi + " windows");
                    if (nOpn > 0) done.Add(nOpn + " wall openings");

                    // --------------------------------------------------- floors & roofs --
                    Busy.Percent(0.65, "Floors and roofs...");
                    int nFl = 0, nRf = 0, nCe = 0;
                    // Floor and roof types cached by generated name, shared across slabs.
                    var hostTypes = new Dictionary<string, Element>();
                    using (Transaction t = new Transaction(doc, "Pelvatra - floors and roofs"))
                    {
                        Quiet.Apply(t); t.Start();
                        foreach (var sl in s.Slabs)
                        {
                            try
                            {
                                // Slabs thinner than 0.02 scene units are built at that minimum
                                // thickness.
                                double th = Math.Max(0.02, sl.Top - sl.Bottom);
                                if (sl.Role == CxRole.Floor)
                                {
                                    // A floor belongs to the storey of its top face, and the
                                    // height offset is set so the top lands at sl.Top.
                                    Level lv = am(sl.Top);
                                    Element ft = HostTypeFor<FloorType>(doc, "Floor", th, sl.Mat, s, Mat, hostTypes);
                                    Element flr = RevitCompat.CreateFloor(doc, Loops(sl.Outline, lv.ProjectElevation),
                                        ft.Id, lv.Id, lv);
                                    SetParam(flr, "FLOOR_HEIGHTABOVELEVEL_PARAM", sl.Top * Ft - lv.ProjectElevation);
                                    nFl++; continue;
                                }
                                if (sl.Role == CxRole.Roof)
                                {
                                    // A roof belongs to the storey of its bottom face.
                                    Level lv = am(sl.Bottom);
                                    Element rt = HostTypeFor<RoofType>(doc, "Roof", th, sl.Mat, s, Mat, hostTypes);
                                    // When the footprint roof fails or no roof type exists,
                                    // control falls through and the roof is built as a DirectShape
                                    // below.
                                    if (Roof(doc, sl, lv, rt as RoofType)) { nRf++; continue; }
                                }
                                // A ceiling, or anything flat that is not a floor or a roof:
                                // a finish carried all the way across, on its own storey.
                                string cat = sl.Role == CxRole.Ceiling ? "OST_Ceilings"
                                    : sl.Role == CxRole.Roof ? "OST_Roofs" : "OST_Floors";
                                // Ceilings, failed roofs and any other flat role become extruded
                                // DirectShapes in the matching category.
                                if (SlabShape(doc, sl, Mat(sl.Mat), cat))
                                {
                                    if (sl.Role == CxRole.Ceiling) nCe++;
                                    else if (sl.Role == CxRole.Roof) nRf++;
                                    else nFl++;
                                }
                            }
                            catch (Exception e)
                            {
                                // Anything thrown above, such as a null type from HostTypeFor,
                                // ends here and gets a second try as a DirectShape. Only the roof
                                // role is counted as a roof; every other success is counted as a
                                // floor.
                                Log.Write("connect slab: " + e.Message);
                                try
                                {
                                    if (SlabShape(doc, sl, Mat(sl.Mat),
                                        sl.Role == CxRole.Roof ? "OST_Roofs" :
                                        sl.Role == CxRole.Ceiling ? "OST_Ceilings" : "OST_Floors"))
                                    { if (sl.Role == CxRole.Roof) nRf++; else nFl++; }
                                }
                                catch { }
                            }
                        }
                        t.Commit();
                    }
                    if (nFl > 0) done.Add(nFl + " floors");
                    // The roof line also counts the Roof-role pieces, which the next stage adds as
                    // DirectShapes.
                    if (nRf > 0 || s.Pieces.Any(p => p.Role == CxRole.Roof))
                        done.Add((nRf + s.Pieces.Count(p => p.Role == CxRole.Roof)) + " roofs");
                    if (nCe > 0) done.Add(nCe + " ceilings");

                    // ------------------------------------------------- furniture & prints --
                    Busy.Percent(0.75, "Furniture and objects...");
                    int nFur = 0, nShp = 0;
                    using (Transaction t = new Transaction(doc, "Pelvatra - furniture and objects"))
                    {
                        Quiet.Apply(t); t.Start();
                        int pc = 0;
                        // Uses the same filter as the family list at the top, but without the
                        // opt.FurnitureFamilies condition, so objects are still built when
                        // families are off.
                        foreach (var o in s.Objects.Where(x => x.Include && (x.Role == CxRole.Furniture || x.Role == CxRole.Planting)))
                        {
                            // Progress is refreshed every tenth object, within the 75% to 95%
                            // band.
                            if (pc++ % 10 == 0) Busy.Percent(0.75 + 0.2 * pc / Math.Max(1, s.Objects.Count), "Furniture  " + pc);
                            FamilySymbol sym;
                            // A family is placed on the storey of the object's lowest point. When
                            // there is no symbol or placement fails, the object falls through to a
                            // shape.
                            if (defSyms.TryGetValue(DefKey(o), out sym) && Place(doc, sym, o, am(o.MinZ))) { nFur++; continue; }
                            // Anything that did not become a family stays as geometry.
                            if (Shape(doc, o.World, Mat,
                                o.Role == CxRole.Planting ? "OST_Planting" : "OST_Furniture",
                                o.Name)) nShp++;
                        }
                        // The roofs, columns and other pieces go in as shapes.
                        foreach (var piece in s.Pieces.Where(x => x.Role != CxRole.Furniture && x.Role != CxRole.Planting))
                        {
                            // Roof and column pieces keep those categories; every other role goes
                            // to Generic Models. Category may still swap in Generic Models where
                            // DirectShape refuses one.
                            string bic = piece.Role == CxRole.Roof ? "OST_Roofs"
                                : piece.Role == CxRole.Column ? "OST_Columns"
                                : "OST_GenericModel";
                            if (Shape(doc, piece.Tris, Mat, bic, piece.Name)) nShp++;
                        }
                        t.Commit();
                    }
                    if (nFur > 0) done.Add(nFur + " furniture / objects as families (" + defSyms.Count + " families)");
                    if (nShp > 0) done.Add(nShp + " shapes kept as they are (Generic Models)");

                    // Merges every stage's transaction into one undo entry.
                    tg.Assimilate();
                }
            }
            finally { Busy.Hide(); }

            // Runs only when no exception escaped; Busy.Hide has already run in the finally block
            // either way.
            return string.Join("\n", done);
        }

        // ------------------------------------------------------- definition key --
        static string DefKey(CxObject o)
        {
            // Upright rigid instances of one definition share the key "d:" + Def and so one
            // family; every other object gets its own "o:" + Id key.
            if (o.DefRef != null && o.UprightRigid) return "d:" + o.Def;
            return "o:" + o.Id;
        }

        static string UniqueLevelName(Document doc, double z)
        {
            // z = 3 gives "Level +3.00" and z = −0.5 gives "Level -0.50"; invariant culture keeps
            // the decimal point a dot.
            string baseName = "Level " + (z >= 0 ? "+" : "") + z.ToString("0.00", CultureInfo.InvariantCulture);
            var used = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(Level))
                .ToElements().Select(e => e.Name));
            string nm = baseName;
            int n = 2;
            while (used.Contains(nm)) nm = baseName + " (" + (n++) + ")";
            return nm;
        }

        /// <summary>
        /// Gives a newly created level a floor plan view.
        /// </summary>
        static void PlanFor(Document doc, Level l)
        {
            // A floor plan for a new level, made through reflection.
            try
            {
                var asm = typeof(Element).Assembly;
                // Types are looked up by name in the Revit API assembly; if either is missing the
                // level is left without a plan.
                Type vft = asm.GetType("Autodesk.Revit.DB.ViewFamilyType");
                Type vp = asm.GetType("Autodesk.Revit.DB.ViewPlan");
                if (vft == null || vp == null) return;
                object fp = Enum.Parse(asm.GetType("Autodesk.Revit.DB.ViewFamily"), "FloorPlan");
                foreach (Element type in new FilteredElementCollector(doc).OfClass(vft).ToElements())
                {
                    var f = vft.GetProperty("ViewFamily").GetValue(type, null);
                    // Only view family types whose ViewFamily is FloorPlan qualify; the first one
                    // found is used and the loop stops.
                    if (!object.Equals(f, fp)) continue;
                    vp.GetMethod("Create", new[] { typeof(Document), typeof(ElementId), typeof(ElementId) })
                        .Invoke(null, new object[] { doc, type.Id, l.Id });
                    break;
                }
            }
            catch (Exception e) { Log.Write("connect plan view: " + e.Message); }
        }

        /// <summary>
        /// A missing, read-only or failing parameter leaves the element as it is and reports
        /// nothing.
        /// </summary>
        static void SetParam(Element e, string bip, double v)
        {
            try
            {
                Parameter p = e.get_Parameter(RevitEnums.Get<BuiltInParameter>(bip));
                if (p != null && !p.IsReadOnly) p.Set(v);
            }
            catch { }
        }

        /// <summary>
        /// Returns "" for an unknown index or an unnamed material, which keeps the material suffix
        /// out of generated type names.
        /// </summary>
        static string MatName(CxScene s, int i)
        {
            CxMat m; return s.Mats.TryGetValue(i, out m) && !string.IsNullOrEmpty(m.Name) ? m.Name : "";
        }

        /// <summary>
        /// Give a wall, floor, roof or ceiling type a real layer of material,
        /// through CompoundStructure.CreateSingleLayerCompoundStructure. That is
        /// what makes a wall built up of plaster, block and insulation, and one
        /// that is a colour, genuinely different: without a structure every wall
        /// type is the same render of its material.
        /// </summary>
        internal static bool SetStructure(Element type, double feet, ElementId mat)
        {
            // Everything is done by reflection: a one-layer structure of function Structure, the
            // given thickness in feet and the given material, then SetCompoundStructure on the
            // element's own type.
            try
            {
                var asm = typeof(Element).Assembly;
                var csType = asm.GetType("Autodesk.Revit.DB.CompoundStructure");
                var funcType = asm.GetType("Autodesk.Revit.DB.MaterialFunctionAssignment");
                object func = Enum.Parse(funcType, "Structure");
                object cs = csType.GetMethod("CreateSingleLayerCompoundStructure",
                    new[] { funcType, typeof(double), typeof(ElementId) }).Invoke(null,
                    new object[] { func, feet, mat ?? ElementId.InvalidElementId });
                type.GetType().GetMethod("SetCompoundStructure").Invoke(type, new[] { cs });
                return true;
            }
            catch (Exception e)
            {
                // The inner exception is logged because an exception thrown inside a reflected
                // call arrives wrapped in TargetInvocationException.
                Log.Write("connect structure: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
                return false;
            }
        }

        // ------------------------------------------------------------- wall types --
        static WallType WallTypeFor(Document doc, double thick, int mat, CxScene s,
            Func<int, ElementId> Mat, Dictionary<string, WallType> made)
        {
            string mn = MatName(s, mat);
            // Thickness 0.2 with material "Brick" gives "Pelvatra 200 mm - Brick". Thicknesses that
            // round to the same millimetre share one type.
            string name = "Pelvatra " + Math.Round(thick * 1000) + " mm" + (mn != "" ? " - " + mn : "");
            WallType wt;
            // Reused first from this import's cache, then from an existing Basic wall type that
            // already has the name.
            if (made.TryGetValue(name, out wt)) return wt;
            var types = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(x => x.Kind == WallKind.Basic).ToList();
            wt = types.FirstOrDefault(x => x.Name == name);
            if (wt == null)
            {
                // Duplicates a Basic type with "Generic" in its name, or else the first Basic
                // type; the document must hold at least one.
                var basic = types.FirstOrDefault(x => x.Name.IndexOf("Generic", StringComparison.OrdinalIgnoreCase) >= 0)
                            ?? types.First();
                try
                {
                    var d = basic.Duplicate(name) as WallType;
                    if (d != null)
                    {
                        // Give it a genuine one-layer structure, so the wall has
                        // the thickness and the material, because a wall whose
                        // structure is zero is the same wall whatever it is made of.
                        if (SetStructure(d, thick * Ft, Mat(mat))) wt = d;
                        else wt = d;
                    }
                }
                catch { }
                if (wt == null)
                    wt = types.OrderBy(x => { try { return Math.Abs(x.Width - thick * Ft); } catch { return 99; } }).First();
            }
            // Fallbacks are cached under the generated name too, so later walls of that size reuse
            // them without retrying.
            made[name] = wt;
            return wt;
        }

        /// <summary>
        /// Same lookup as WallTypeFor, for floor or roof types, with kind added to the name:
        /// thickness 0.15 and no material name gives "Pelvatra Floor 150 mm".
        /// </summary>
        static Element HostTypeFor<T>(Document doc, string kind, double thick, int mat, CxScene s,
            Func<int, ElementId> Mat, Dictionary<string, Element> made) where T : ElementType
        {
            string mn = MatName(s, mat);
            string name = "Pelvatra " + kind + " " + Math.Round(thick * 1000) + " mm" + (mn != "" ? " - " + mn : "");
            Element el;
            if (made.TryGetValue(name, out el)) return el;
            var types = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
            el = types.FirstOrDefault(x => x.Name == name);
            // With no types of T in the document, null is cached and returned, and the caller's
            // use of its Id throws into the slab fallback.
            if (el == null && types.Count > 0)
            {
                var gen = types.FirstOrDefault(x => x.Name.IndexOf("Generic", StringComparison.OrdinalIgnoreCase) >= 0)
                          ?? types.First();
                try
                {
                    var d = gen.Duplicate(name);
                    // The duplicate is kept whether or not SetStructure succeeds.
                    if (d != null) { SetStructure(d, thick * Ft, Mat(mat)); el = d; }
                }
                catch { }
                if (el == null) el = gen;
            }
            made[name] = el;
            return el;
        }

        /// <summary>The outline, or several where it has holes, at one height.</summary>
        static List<CurveLoop> Loops(PathsD outline, double z)
        {
            // Each Clipper path becomes its own loop at height z in feet; outer boundaries and
            // holes are not told apart here.
            var loops = new List<CurveLoop>();
            foreach (var path in outline)
            {
                var pts = new List<XYZ>();
                foreach (var p in path)
                {
                    XYZ xyz = new XYZ(p.x * Ft, p.y * Ft, z);
                    // A point within 0.02 feet of the one before is dropped, which removes repeats
                    // and very short edges.
                    if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(xyz) > 0.02) pts.Add(xyz);
                }
                while (pts.Count > 3 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 0.02) pts.RemoveAt(pts.Count - 1);
                // A path with fewer than three distinct points can enclose nothing and is skipped.
                if (pts.Count < 3) continue;
                CurveLoop loop = new CurveLoop();
                for (int i = 0; i < pts.Count; i++)
                    loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                loops.Add(loop);
            }
            return loops;
        }

        static bool Roof(Document doc, CxSlab sl, Level lv, RoofType rt)
        {
            if (rt == null) return false;
            try
            {
                CurveArray ca = new CurveArray();
                // Every loop, outer boundaries and holes alike, goes into one CurveArray for the
                // footprint.
                foreach (CurveLoop loop in Loops(sl.Outline, lv.ProjectElevation))
                    foreach (Curve c in loop) ca.Append(c);
                ModelCurveArray fpa;
                FootPrintRoof roof = doc.Create.NewFootPrintRoof(ca, lv, rt, out fpa);
                if (roof == null) return false;
                try
                {
                    Parameter p = roof.get_Parameter(RevitEnums.Get<BuiltInParameter>("ROOF_LEVEL_OFFSET_PARAM"));
                    // The roof sits on the level and is then raised by bottom minus level
                    // elevation.
                    if (p != null && !p.IsReadOnly) p.Set(sl.Bottom * Ft - lv.ProjectElevation);
                }
                catch { }
                return true;
            }
            catch (Exception e) { Log.Write("connect roof: " + e.Message); return false; }
        }

        /// <summary>
        /// A flat slab kept as its own shape: a ceiling with room around holes,
        /// or anything else flat that is not a floor or a roof.
        /// </summary>
        static bool SlabShape(Document doc, CxSlab sl, ElementId mat, string cat)
        {
            // One extruded solid per outer boundary, carrying the holes that fall inside it.
            List<GeometryObject> gos = new List<GeometryObject>();
            foreach (var path in sl.Outline)
            {
                // The sign of Clipper's signed area tells the two apart: positive paths are outer
                // boundaries and are extruded, while negative ones are holes and are handled in
                // the inner loop.
                if (Clipper.Area(path) <= 0) continue; // a hole is cut with its outline
                var loops = Loops(new PathsD { path }, sl.Bottom * Ft);
                foreach (var h in sl.Outline)
                    if (Clipper.Area(h) < 0 && Clipper.PointInPolygon(h[0], path) != PointInPolygonResult.IsOutside)
                        loops.AddRange(Loops(new PathsD { h }, sl.Bottom * Ft));
                if (loops.Count == 0) continue;
                // Extruded upward from the slab's absolute bottom, at least 0.02 scene units
                // thick.
                Solid so = FamilyKit.Extrude(loops, XYZ.BasisZ, Math.Max(0.02, sl.Top - sl.Bottom) * Ft);
                if (so != null) gos.Add(so);
            }
            if (gos.Count == 0) return false;
            // Whatever category name is asked for, Category may swap it for Generic Models.
            DirectShape ds = DirectShape.CreateElement(doc, new ElementId(Category(doc, cat)));
            ds.ApplicationId = "Pelvatra"; ds.ApplicationDataId = "Connect";
            ds.SetShape(gos);
            // The material is set only when it is a real id, and a failure to set it is ignored.
            if (mat != null && RevitCompat.Real(mat))
                try { ds.get_Parameter(RevitEnums.MaterialIdParam).Set(mat); } catch { }
            return true;
        }

        /// <summary>
        /// The category, or Generic Models where it is not valid for DirectShape.
        /// DirectShape refuses categories that are built from Revit's own
        /// geometry.
        /// </summary>
        static BuiltInCategory Category(Document doc, string name)
        {
            // Turns the category name into a BuiltInCategory.
            BuiltInCategory bic = RevitEnums.Cat(name);
            try
            {
                // The validity check is found by reflection; when it cannot be found, the
                // requested category is used unchecked.
                var m = typeof(DirectShape).GetMethod("IsValidCategoryId", new[] { typeof(ElementId), typeof(Document) });
                if (m != null && !(bool)m.Invoke(null, new object[] { new ElementId(bic), doc }))
                    return RevitEnums.GenericModelCategory;
                return bic;
            }
            catch { return bic; }
        }

        // ---------------------------------------------------------------- shapes --
        static bool Shape(Document doc, List<CxTri> tris, Func<int, ElementId> Mat,
            string cat, string name)
        {
            // Builds a DirectShape from world-space triangles, so the geometry stays exactly where
            // it was in the scene.
            if (tris == null || tris.Count == 0) return false;
            List<GeometryObject> gos = new List<GeometryObject>();
            // A closed solid first, then an open mesh if that does not close.
            foreach (bool closed in new[] { true, false })
            {
                try
                {
                    TessellatedShapeBuilder b = new TessellatedShapeBuilder();
                    b.OpenConnectedFaceSet(closed);
                    foreach (var t in tris)
                    {
                        XYZ p0 = new XYZ(t.A.X * Ft, t.A.Y * Ft, t.A.Z * Ft);
                        XYZ p1 = new XYZ(t.B.X * Ft, t.B.Y * Ft, t.B.Z * Ft);
                        XYZ p2 = new XYZ(t.C.X * Ft, t.C.Y * Ft, t.C.Z * Ft);
                        // Triangles with any edge shorter than 0.0026 feet, about 0.8 mm, are left
                        // out as degenerate.
                        if (p0.DistanceTo(p1) < 0.0026 || p1.DistanceTo(p2) < 0.0026
                            || p2.DistanceTo(p0) < 0.0026) continue;
                        b.AddFace(new TessellatedFace(new List<XYZ> { p0, p1, p2 }, Mat(t.Mat)));
                    }
                    b.CloseConnectedFaceSet();
                    b.Target = closed ? RevitEnums.TsbTargetSolid : RevitEnums.TsbTargetAny;
                    b.Fallback = closed ? RevitEnums.TsbFallbackAbort : RevitEnums.TsbFallbackMesh;
                    b.Build();
                    foreach (GeometryObject g in b.GetBuildResult().GetGeometricalObjects())
                        if (g != null) gos.Add(g);
                }
                catch { gos.Clear(); }
                if (gos.Count > 0) break;
            }
            if (gos.Count == 0) return false;
            DirectShape ds = DirectShape.CreateElement(doc, new ElementId(Category(doc, cat)));
            ds.ApplicationId = "Pelvatra"; ds.ApplicationDataId = "Connect";
            ds.SetShape(gos);
            // A name the element refuses is ignored.
            try { ds.Name = name; } catch { }
            return true;
        }

        /// <summary>
        /// A loadable family from one Pelvatra object: its solids and its
        /// materials, built through FamilyKit; the first symbol is returned.
        /// </summary>
        static FamilySymbol MakeFamily(Document doc, CxScene s, CxObject o)
        {
            // A definition placed upright is one family; anything else is unique.
            List<CxTri> tris;
            // A shared definition's triangles already sit at its own origin, so they are used as
            // they are.
            if (o.DefRef != null && o.UprightRigid)
                tris = o.DefRef.Tris; // already at its own origin
            else
            {
                // Any other object is shifted so that its box centre at its lowest Z becomes the
                // family origin; Place puts the instance back at that same point.
                V3 org = new V3(o.Centre.X, o.Centre.Y, o.MinZ);
                tris = o.World.Select(t => new CxTri
                {
                    A = t.A - org, B = t.B - org, C = t.C - org, Mat = t.Mat
                }).ToList();
            }

            // One solid per material, each becoming a material parameter, so a
            // chair is still one family but remembers each of its colours.
            var slots = new List<FamilyKit.Slot>();
            var groups = tris.GroupBy(t => t.Mat).ToList();
            foreach (var g in groups)
            {
                // One solid per material. If any group fails to close, every slot is dropped and
                // the whole mesh is retried as one solid.
                Solid so = Solid(g.ToList());
                if (so == null) { slots.Clear(); break; }
                CxMat m; s.Mats.TryGetValue(g.Key, out m);
                string pn = m != null && m.Name != "" ? FamilyKit.Sanitize(m.Name) : "Material";
                // Materials whose sanitized names match share one parameter slot and gather their
                // solids there.
                var slot = slots.FirstOrDefault(x => x.ParamName == pn);
                if (slot == null)
                {
                    MaterialInfo info = null;
                    if (m != null)
                    {
                        info = new MaterialInfo(m.Name == "" ? "Connect " + m.Index : m.Name, m.R, m.G, m.B, true);
                        info.Transparency = (int)Math.Round((255 - m.A) / 2.55);
                    }
                    slot = new FamilyKit.Slot(pn, info)
                    { Merge = false, Native = false };
                    slots.Add(slot);
                }
                slot.Solids.Add(so);
            }
            // Fallback: one solid from all the triangles, with the material of the largest total
            // triangle area; null is returned when even that will not close.
            if (slots.Count == 0)
            {
                Solid so = Solid(tris);
                if (so == null) return null;
                var dom = groups.OrderByDescending(g => g.Sum(t => t.Area)).First().Key;
                CxMat m; s.Mats.TryGetValue(dom, out m);
                var slot = new FamilyKit.Slot("Material", m == null ? null :
                    new MaterialInfo(m.Name == "" ? "Connect " + m.Index : m.Name, m.R, m.G, m.B, true))
                { Merge = false, Native = false };
                slot.Solids.Add(so);
                slots.Add(slot);
            }

            // The family name comes from the definition name when there is a definition, else the
            // object name, else "Object". The source label and FamilyKit.Stamp() are appended.
            string nm = FamilyKit.Sanitize(string.IsNullOrEmpty(o.DefRef != null ? o.DefRef.Name : o.Name)
                ? "Object" : (o.DefRef != null ? o.DefRef.Name : o.Name));
            int code;
            Family fam = FamilyKit.Build(doc, false, nm + " - " + (s.From == "max" ? "3ds Max" : "SketchUp") +
                " - " + FamilyKit.Stamp(), slots, null,
                o.Role == CxRole.Planting ? "OST_Planting" : "OST_Furniture", out code);
            if (fam == null) return null;
            // Returns the first FamilySymbol the built family holds, or null when it holds none.
            foreach (var id in fam.GetFamilySymbolIds())
            {
                Element e = doc.GetElement(id);
                var sym = e as FamilySymbol;
                if (sym != null) return sym;
            }
            return null;
        }

        /// <summary>The solid of a mesh.</summary>
        static Solid Solid(List<CxTri> tris)
        {
            try
            {
                TessellatedShapeBuilder b = new TessellatedShapeBuilder();
                b.OpenConnectedFaceSet(true);
                // Counts only triangles that pass the degenerate-edge filter.
                int n = 0;
                foreach (var t in tris)
                {
                    XYZ p0 = new XYZ(t.A.X * Ft, t.A.Y * Ft, t.A.Z * Ft);
                    XYZ p1 = new XYZ(t.B.X * Ft, t.B.Y * Ft, t.B.Z * Ft);
                    XYZ p2 = new XYZ(t.C.X * Ft, t.C.Y * Ft, t.C.Z * Ft);
                    if (p0.DistanceTo(p1) < 0.0026 || p1.DistanceTo(p2) < 0.0026 || p2.DistanceTo(p0) < 0.0026) continue;
                    b.AddFace(new TessellatedFace(new List<XYZ> { p0, p1, p2 }, ElementId.InvalidElementId));
                    n++;
                }
                // Four faces is the fewest that can close a solid, a tetrahedron; fewer gives null
                // without building.
                if (n < 4) return null;
                b.CloseConnectedFaceSet();
                b.Target = RevitEnums.TsbTargetSolid;
                b.Fallback = RevitEnums.TsbFallbackAbort;
                b.Build();
                foreach (GeometryObject g in b.GetBuildResult().GetGeometricalObjects())
                {
                    Solid so = g as Solid;
                    // The first solid with volume above 1e-6 cubic feet is returned. Anything
                    // else, including an exception, gives null.
                    if (so != null && so.Volume > 1e-6) return so;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// One instance of a family, turned by its own angle. For an upright
        /// thing the angle is its rotation about Z; for anything else the
        /// instance sits plain.
        /// </summary>
        static bool Place(Document doc, FamilySymbol sym, CxObject o, Level lv)
        {
            try
            {
                if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
                // Must match the test in DefKey and MakeFamily, so the instance uses the same
                // origin its family was built around.
                bool upright = o.DefRef != null && o.UprightRigid;
                // The family origin is the centre of the box at floor level for
                // an upright object; for anything else it is nothing of ours.
                V3 c = upright ? new V3(o.M[3], o.M[7], o.M[11]) : new V3(o.Centre.X, o.Centre.Y, o.MinZ);
                XYZ pt = new XYZ(c.X * Ft, c.Y * Ft, c.Z * Ft);
                FamilyInstance fi = doc.Create.NewFamilyInstance(pt, sym, lv, RevitEnums.NonStructural);
                // The free host offset is the point's absolute height minus the level elevation,
                // so the instance lands at its real height.
                SetParam(fi, "INSTANCE_FREE_HOST_OFFSET_PARAM", pt.Z - lv.ProjectElevation);
                // Only upright definitions are turned. ZRotation goes to RotateElement, which
                // takes radians, about a vertical axis through the insertion point.
                double rot = upright ? o.ZRotation : 0;
                if (Math.Abs(rot) > 1e-6)
                    ElementTransformUtils.RotateElement(doc, fi.Id,
                        Line.CreateBound(pt, new XYZ(pt.X, pt.Y, pt.Z + 1)), rot);
                return true;
            }
            catch (Exception e) { Log.Write("connect place: " + e.Message); return false; }
        }

        // ----------------------------------------------- family types, by size --
        static List<FamilySymbol> Symbols(Document doc, BuiltInCategory cat)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .OfCategory(cat).Cast<FamilySymbol>().ToList();
        }

        static double SymWidth(FamilySymbol s)
        {
            // "Width" is tried before "Rough Width"; the first double parameter found is returned
            // in feet.
            foreach (string nm in new[] { "Width", "Rough Width" })
                try
                {
                    Parameter p = s.LookupParameter(nm);
                    if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
                }
                catch { }
            // A symbol with neither parameter reports 0, which the opening sort turns into a score
            // of 99.
            return 0;
        }

        /// <summary>
        /// A door or window of the right width and height, so a 900 mm door is
        /// not shown in a hole made for a 2400 mm one. A duplicate is made and
        /// its width and height parameters are set; everything else is inherited.
        /// </summary>
        static FamilySymbol SizedType(Document doc, FamilySymbol sym, double w, double h,
            Dictionary<string, FamilySymbol> made)
        {
            // Width 0.9 and height 2.1 give "Pelvatra 0.90 x 2.10". The cache key also holds the
            // source symbol id, so the same size from two source types stays separate.
            string name = "Pelvatra " + w.ToString("0.00", CultureInfo.InvariantCulture) +
                          " x " + h.ToString("0.00", CultureInfo.InvariantCulture);
            string key; FamilySymbol got;
            // The key joins the source symbol's id and the size name, so the same size made from
            // two source types stays separate.
            key = RevitCompat.Value(sym.Id) + "|" + name;
            if (made.TryGetValue(key, out got)) return got;
            try
            {
                // Used by a type of this family already, which is what an earlier
                // import left behind; otherwise one is made.
                foreach (FamilySymbol x in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
                    if (x.Name == name && RevitCompat.Same(x.Family.Id, sym.Family.Id)) { made[key] = x; return x; }
                var d = sym.Duplicate(name) as FamilySymbol;
                // If the duplicate is not a FamilySymbol, the source type is cached and used
                // unsized.
                if (d == null) { made[key] = sym; return sym; }
                // Only the first writable double among Width and Rough Width is set, and likewise
                // for height.
                foreach (string nm in new[] { "Width", "Rough Width" })
                {
                    Parameter p = d.LookupParameter(nm);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) { p.Set(w * Ft); break; }
                }
                foreach (string nm in new[] { "Height", "Rough Height" })
                {
                    Parameter p = d.LookupParameter(nm);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) { p.Set(h * Ft); break; }
                }
                made[key] = d;
                return d;
            }
            catch (Exception e) { Log.Write("connect size type: " + e.Message); made[key] = sym; return sym; }
        }

        /// <summary>
        /// A wall opening kept as its own hole, where no door or window family
        /// was placed.
        /// </summary>
        static bool WallOpening(Document doc, Wall wall, CxWall w, CxOpening o)
        {
            try
            {
                // The opening's two ends along the wall, U0 and U1 from the wall's start point A.
                V3 a = w.A + w.Dir * o.U0, b = w.A + w.Dir * o.U1;
                XYZ p0 = new XYZ(a.X * Ft, a.Y * Ft, o.Z0 * Ft);
                // The heights Z0 and Z1 are absolute, so the two corners span the hole from its
                // bottom to its top.
                XYZ p1 = new XYZ(b.X * Ft, b.Y * Ft, o.Z1 * Ft);
                // NewOpening is found by reflection as the three-parameter overload whose first
                // parameter is a Wall.
                var mi = doc.Create.GetType().GetMethods()
                    .FirstOrDefault(m => m.Name == "NewOpening" && m.GetParameters().Length == 3
                                && m.GetParameters()[0].ParameterType == typeof(Wall));
                // When no such overload exists, the opening is left uncut and not counted.
                if (mi == null) return false;
                mi.Invoke(doc.Create, new object[] { wall, p0, p1 });
                return true;
            }
            catch (Exception e) { Log.Write("connect wall opening: " + e.Message); return false; }
        }
    }
}
