/*
 * Rebuilds a project inside a Revit document from a gzip-compressed JSON archive. Read
 * decompresses the file and checks its format tag, and Run then walks the archive's sections in a
 * fixed order, each inside its own transaction. The sections share dictionaries of materials,
 * levels, host types, host walls and views, plus a set of element uids already built. Later
 * sections depend on earlier ones: hosts need types, openings need imported walls and a
 * regeneration, sheets need views, and mesh shapes skip any uid already built natively.
 * FamilyLibrary finds or loads family symbols, and Report counts how each item ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using AS = Autodesk.Revit.DB.Structure.StructuralType;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Восстановление архива в новый проект. Порядок важен: документ/материалы/уровни/сетки →
    /// типоразмеры (с полными слоями) → геометрия хостов → проёмы и встройки
    /// (семья подгружается из библиотеки Revit, типоразмер клонируется с нужными габаритами)
    /// → мебель и оборудование точно по точке и повороту → комнаты → виды →
    /// листы с видовыми экранами. Всё, что Revit не умеет создать как экземпляр,
    /// собирается из многогранных тел — с теми же материалами.
    /// </summary>
    public static class TransferImport
    {
        /// <summary>
        /// A null value becomes 0. Anything else is converted with the invariant culture, so a
        /// string such as "1.5" parses with a period on any locale.
        /// </summary>
        private static double N(object o) { return o == null ? 0 : Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); }
        private static string Str(Dictionary<string, object> d, string k) { return MiniJson.Str(d, k); }
        private static double Num(Dictionary<string, object> d, string k, double def = 0) { return MiniJson.Num(d, k, def); }
        /// <summary>
        /// True only when the key exists and holds a boxed bool true. A string "true" or a number
        /// gives false.
        /// </summary>
        private static bool Bool(Dictionary<string, object> d, string k) { return d.ContainsKey(k) && d[k] is bool && (bool)d[k]; }
        /// <summary>
        /// A missing or non-list key gives an empty list, so a loop over an absent archive section
        /// runs zero times instead of throwing.
        /// </summary>
        private static List<object> L(Dictionary<string, object> d, string k) { return MiniJson.List(d, k) ?? new List<object>(); }
        /// <summary>
        /// Reads three consecutive numbers starting at index i. For example, i = 3 reads elements
        /// 3, 4 and 5 as X, Y and Z. A list shorter than i + 3 throws.
        /// </summary>
        private static XYZ Pt(List<object> l, int i = 0) { return new XYZ(N(l[i]), N(l[i + 1]), N(l[i + 2])); }

        /// <summary>
        /// Builds a line from "l" (six numbers: start, end) or a three-point arc from "a" (nine
        /// numbers). Returns null when neither key is present.
        /// </summary>
        private static Curve CurveOf(Dictionary<string, object> c, double z = double.NaN)
        {
            // With the default NaN every point keeps its own Z. Any other z forces all points onto
            // that height.
            Func<XYZ, XYZ> f = q => double.IsNaN(z) ? q : new XYZ(q.X, q.Y, z);
            List<object> l;
            if ((l = MiniJson.List(c, "l")) != null) return Line.CreateBound(f(Pt(l, 0)), f(Pt(l, 3)));
            // Arc.Create takes the two ends first and the point on the arc last, so the triple at
            // index 6 is the second end and the triple at 3 is the interior point.
            if ((l = MiniJson.List(c, "a")) != null) return Arc.Create(f(Pt(l, 0)), f(Pt(l, 6)), f(Pt(l, 3)));
            return null;
        }

        // Граница хоста — замкнутый контур; нетипизированная кривая срезается до полисегментов и
        // собирается обратно. z выравнивает контур по уровню хоста (плоская кромка).
        private static List<Curve> LoopCurves(List<object> loop, double z)
        {
            var res = new List<Curve>();
            foreach (var o in loop)
            {
                var c = o as Dictionary<string, object>;
                if (c == null) continue;
                Curve cv = null;
                // If the typed curve cannot be built, for example because a line is too short, the
                // exception is swallowed and the "p" polyline below is tried instead.
                try { cv = CurveOf(c, z); } catch { }
                if (cv != null) { res.Add(cv); continue; }
                var pts = MiniJson.List(c, "p");
                if (pts == null) continue;
                // The bound i + 5 < Count makes sure both points i and i + 3 have all three
                // coordinates. With nine numbers (three points), segments start at i = 0 and i =
                // 3, and i = 6 stops.
                for (int i = 0; i + 5 < pts.Count; i += 3)
                {
                    var a = Pt(pts, i); var b = Pt(pts, i + 3);
                    a = new XYZ(a.X, a.Y, z); b = new XYZ(b.X, b.Y, z);
                    // Near-zero segments are dropped rather than passed to Line.CreateBound, which
                    // would reject them and fail the whole loop.
                    if (a.DistanceTo(b) > 0.003) res.Add(Line.CreateBound(a, b));
                }
            }
            return res;
        }

        /// <summary>
        /// Native counts ordinary Revit elements, Library counts instances placed from family
        /// symbols, Shapes counts mesh DirectShapes, and Failed counts skipped or failed items.
        /// Notes gets one line per section that failed as a whole.
        /// </summary>
        public class Report
        {
            public int Native, Library, Shapes, Failed;
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// The file is expected to be gzip over UTF-8 JSON. The root must be an object whose
        /// "format" matches the expected tag, otherwise an InvalidOperationException is thrown. The
        /// three streams are disposed in reverse order.
        /// </summary>
        public static Dictionary<string, object> Read(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress))
            using (var sr = new StreamReader(gz, Encoding.UTF8))
            {
                // The whole decompressed text is read into memory before parsing.
                var root = MiniJson.Parse(sr.ReadToEnd()) as Dictionary<string, object>;
                if (root == null || Str(root, "format") != "pelvatra-transfer")
                    throw new InvalidOperationException("This is not an Pelvatra transfer file.");
                return root;
            }
        }

        /// <summary>
        /// Runs every section in order and always returns the report, even when sections fail.
        /// progress receives each section name before that section's transaction starts, and shape
        /// import also sends a running count.
        /// </summary>
        public static Report Run(Document doc, Dictionary<string, object> root, Action<string> progress)
        {
            var rep = new Report();
            // Material and level lookups ignore case. hosts is keyed by source uid with exact
            // matching, and only walls are stored in it.
            var mats = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            var levels = new Dictionary<string, Level>(StringComparer.OrdinalIgnoreCase);
            var hosts = new Dictionary<string, Element>();
            var placed = new HashSet<string>();           // uid элементов, уже созданных нативно

            // Один раздел импорта = одна транзакция. Сбой раздела не останавливает перенос —
            // его причина попадает в журнал отчёта, а остальное продолжает строиться.
            Action<string, Action> step = (name, work) =>
            {
                // Each section reports progress, then opens its own transaction. An exception
                // escaping work adds a note, is logged in full and rolls the transaction back, so
                // that section's elements are discarded while the following sections still run.
                progress(name);
                using (var tx = new Transaction(doc, "Pelvatra - " + name))
                {
                    Quiet.Apply(tx);
                    tx.Start();
                    try { work(); tx.Commit(); }
                    catch (Exception ex) { rep.Notes.Add(name + ": " + ex.Message); Log.Write("transfer import " + name + ": " + ex); try { tx.RollBack(); } catch { } }
                }
            };

            // Per-item failure: bumps Failed and logs only the message. The enclosing section
            // keeps going, and unlike step it adds nothing to Notes.
            Action<Exception, string> Fail = (ex, what) => { rep.Failed++; Log.Write("transfer import " + what + ": " + ex.Message); };

            // 1. Документ, материалы, уровни, сетки
            step("Project and materials", () =>
            {
                // Исходный блок сведений о проекте — дата, основание и условия эпюры возвращаются
                // как были, иначе новый проект помечается сегодняшним днём и пустым основанием.
                var prj = root.ContainsKey("project") ? root["project"] as Dictionary<string, object> : null;
                // Only non-empty string values are copied. Each key is resolved through
                // TransferExport.Par on ProjectInformation, and missing, read-only or rejected
                // parameters are ignored.
                if (prj != null)
                    foreach (var kv in prj)
                    {
                        // Non-string JSON values such as numbers give null here and are skipped.
                        var txt = kv.Value as string;
                        if (string.IsNullOrEmpty(txt)) continue;
                        var p = TransferExport.Par(doc.ProjectInformation, kv.Key);
                        try { if (p != null && !p.IsReadOnly) p.Set(txt); } catch { }
                    }
                // Materials already in the document are registered first, with the first one seen
                // winning per case-insensitive name. An archive material with the same name
                // therefore reuses the existing one and is not recreated.
                foreach (Material m in new FilteredElementCollector(doc).OfClass(typeof(Material)))
                    if (!mats.ContainsKey(m.Name)) mats[m.Name] = m.Id;
                foreach (Dictionary<string, object> m in L(root, "materials"))
                {
                    string name = Str(m, "name");
                    // Nameless entries and names already known are skipped, so duplicates inside
                    // the archive are created only once.
                    if (name.Length == 0 || mats.ContainsKey(name)) continue;
                    try
                    {
                        ElementId id = RevitNames.CreateMaterial(doc, name);
                        var mat = (Material)doc.GetElement(id);
                        // A missing color channel defaults to 180, which gives a mid grey. Values
                        // are cast straight to byte.
                        mat.Color = new Color((byte)Num(m, "r", 180), (byte)Num(m, "g", 180), (byte)Num(m, "b", 180));
                        mat.Transparency = (int)Num(m, "t", 0);
                        mats[name] = id; rep.Native++;
                    }
                    catch (Exception ex) { Fail(ex, "material " + name); }
                }
            });
            // An empty or unknown material name yields InvalidElementId rather than null, so
            // callers can pass the result straight into layers and faces.
            Func<string, ElementId> Mat = n => string.IsNullOrEmpty(n) || !mats.TryGetValue(n, out var x) ? ElementId.InvalidElementId : x;

            step("Levels and grids", () =>
            {
                // Existing levels and source levels are both sorted by elevation, so index i pairs
                // the i-th lowest source level with the i-th lowest existing level.
                var have = new List<Level>();
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Level))) have.Add((Level)e);
                have.Sort((a, b) => a.Elevation.CompareTo(b.Elevation));
                var src = new List<Dictionary<string, object>>();
                foreach (var o in L(root, "levels")) src.Add((Dictionary<string, object>)o);
                // Source levels without "z" sort at 0.
                src.Sort((a, b) => Num(a, "z", 0).CompareTo(Num(b, "z", 0)));
                for (int i = 0; i < src.Count; i++)
                {
                    string name = Str(src[i], "name"); double z = Num(src[i], "z", 0);
                    // Поиск по имени, иначе существующий уровень на той же позиции —
                    // если его имени нет в списке источника и он ещё не занят.
                    Level lv = have.Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    // Example: a new project has "Level 1" at 0 and "Level 2" at 10, and the
                    // source has "Ground" at 0 and "First" at 12. No names match and neither
                    // existing name appears in the source, so "Ground" takes over "Level 1" and
                    // "First" takes over "Level 2", which moves to 12 and is renamed.
                    if (lv == null && i < have.Count
                            && !src.Exists(w => string.Equals(Str(w, "name"), have[i].Name, StringComparison.OrdinalIgnoreCase))
                            && !levels.ContainsValue(have[i])) lv = have[i];
                    try
                    {
                        if (lv == null) lv = Level.Create(doc, z);
                        // Elevation is overwritten even for a level matched by name, so the source
                        // height always wins.
                        lv.Elevation = z;
                        // Renaming can fail, for instance on a name clash. The level then keeps
                        // its own name but is still registered below under the source name.
                        if (lv.Name != name) try { lv.Name = name; } catch { }
                        levels[name] = lv; rep.Native++;
                    }
                    catch (Exception ex) { Fail(ex, "level " + name); }
                }
                // Names of existing grids are collected once and grow as grids are renamed, so no
                // import tries to reuse a taken name.
                var gridNames = new HashSet<string>();
                foreach (var g in new FilteredElementCollector(doc).OfClass(typeof(Grid))) gridNames.Add(g.Name);
                foreach (Dictionary<string, object> o in L(root, "grids"))
                {
                    try
                    {
                        // A grid entry without a "c" object passes null to CurveOf, which throws
                        // on the dictionary lookup and lands in Fail.
                        Curve c = CurveOf(o["c"] as Dictionary<string, object>);
                        if (c == null) continue;
                        // CurveOf only ever returns a Line or an Arc, so every non-arc result is
                        // safe to cast to Line.
                        Grid gr = c is Arc ? Grid.Create(doc, (Arc)c) : Grid.Create(doc, (Line)c);
                        // Занятое имя не присваивается — ось остаётся с автоматическим именем.
                        string gn = Str(o, "name");
                        if (gn.Length > 0 && !gridNames.Contains(gn)) { try { gr.Name = gn; gridNames.Add(gn); } catch { } }
                        rep.Native++;
                    }
                    catch (Exception ex) { Fail(ex, "grid"); }
                }
            });
            // Level lookup with fallbacks: the named imported level, otherwise the first value in
            // levels, otherwise the first Level found in the document, otherwise null. A missing
            // or unknown level name therefore puts the element on some level instead of failing
            // it.
            Func<string, Level> Lv = n =>
            {
                Level l;
                if (!string.IsNullOrEmpty(n) && levels.TryGetValue(n, out l)) return l;
                foreach (var first in levels.Values) return first;
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Level))) return (Level)e;
                return null;
            };

            // 2. Типоразмеры с полными слоями (материалы передаются).
            var types = new Dictionary<string, ElementId>();
            // Types are stored under "kind|name", for example "wall|Exterior 300", and walls,
            // floors, ceilings and roofs look them up the same way.
            step("Wall, floor, roof and ceiling types", () =>
            {
                foreach (Dictionary<string, object> t in L(root, "types"))
                {
                    string kind = Str(t, "kind"), name = Str(t, "name");
                    try
                    {
                        // TypeFor returns null when the category has no layered type to copy, and
                        // then nothing is stored.
                        var id = TypeFor(doc, kind, name, t, Mat);
                        if (id != null) types[kind + "|" + name] = id;
                    }
                    catch (Exception ex) { Fail(ex, kind + " type " + name); }
                }
            });
            // Returns null rather than InvalidElementId for an unknown type, which is the value
            // the section checks test.
            Func<string, string, ElementId> Ty = (k, n) => types.TryGetValue(k + "|" + n, out var id) ? id : null;

            // 3. Стены
            step("Walls", () =>
            {
                foreach (Dictionary<string, object> o in L(root, "walls"))
                {
                    try
                    {
                        // A wall entry without "c" throws here and is counted through Fail. A
                        // missing curve, level or type is counted without throwing.
                        Curve c = CurveOf(o["c"] as Dictionary<string, object>);
                        Level lv = Lv(Str(o, "level")); ElementId tid = Ty("wall", Str(o, "type"));
                        if (c == null || lv == null || tid == null) { rep.Failed++; continue; }
                        // The curve is moved to the level's own elevation so that the source Z is
                        // not added on top of the base offset.
                        c = Flatten(c, lv.ProjectElevation);
                        // Height falls back to 10 when absent and is never below 0.1. The
                        // remaining arguments are base offset, flip and the structural flag, which
                        // is set when "struct" is positive.
                        var w = Wall.Create(doc, c, tid, lv.Id, Math.Max(0.1, Num(o, "h", 10)), Num(o, "base"), Bool(o, "flip"), Num(o, "struct") > 0);
                        string top = Str(o, "top");
                        // A top constraint is applied only when the named top level was imported
                        // in this run. Otherwise the wall keeps its unconnected height.
                        if (top.Length > 0 && levels.ContainsKey(top))
                        {
                            SetId(w, "WALL_HEIGHT_TYPE", levels[top].Id);
                            SetD(w, "WALL_TOP_OFFSET", Num(o, "topoff"));
                        }
                        SetI(w, "WALL_KEY_REF_PARAM", (int)Num(o, "key"));
                        // Room bounding defaults to 1 when the archive omits it.
                        SetI(w, "WALL_ATTR_ROOM_BOUNDING", (int)Num(o, "room", 1));
                        SetS(w, "ALL_MODEL_MARK", Str(o, "mark"));
                        SetS(w, "ALL_MODEL_INSTANCE_COMMENTS", Str(o, "comments"));
                        // The uid goes into hosts so the openings section can find the wall, and
                        // into placed so the shapes section does not rebuild it.
                        hosts[Str(o, "uid")] = w; placed.Add(Str(o, "uid"));
                        rep.Native++;
                    }
                    catch (Exception ex) { Fail(ex, "wall"); }
                }
            });

            // 4. Перекрытия и потолки
            step("Floors and ceilings", () =>
            {
                // Floors and ceilings share one transaction. The set name chooses both the type
                // kind and the builder.
                foreach (string set in new[] { "floors", "ceilings" })
                    foreach (Dictionary<string, object> o in L(root, set))
                    {
                        try
                        {
                            Level lv = Lv(Str(o, "level"));
                            bool ceil = set == "ceilings";
                            ElementId tid = Ty(ceil ? "ceiling" : "floor", Str(o, "type"));
                            if (lv == null || tid == null) { rep.Failed++; continue; }
                            var loops = new List<CurveLoop>();
                            foreach (var l in L(o, "loops"))
                            {
                                var cl = new CurveLoop();
                                // Each loop is flattened to the level elevation. CurveLoop.Append
                                // throws on a gap between curves, and that failure is counted for
                                // this element only.
                                foreach (var crv in LoopCurves((List<object>)l, lv.ProjectElevation))
                                    cl.Append(crv);
                                loops.Add(cl);
                            }
                            // CreateCeiling returns null when the API has no Ceiling.Create, and
                            // that case is counted as a failure.
                            Element f = ceil ? CreateCeiling(doc, loops, tid, lv.Id)
                                : CreateFloor(doc, loops, tid, lv, Num(o, "struct") > 0);
                            if (f == null) { rep.Failed++; continue; }
                            // The archive "off" value goes to the height-above-level parameter
                            // that matches the element kind.
                            SetD(f, ceil ? "CEILING_HEIGHTABOVELEVEL_PARAM" : "FLOOR_HEIGHTABOVELEVEL_PARAM", Num(o, "off"));
                            SetS(f, "ALL_MODEL_MARK", Str(o, "mark"));
                            placed.Add(Str(o, "uid")); rep.Native++;
                        }
                        catch (Exception ex) { Fail(ex, set); }
                    }
            });

            // 5. Кровли
            step("Roofs", () =>
            {
                foreach (Dictionary<string, object> o in L(root, "roofs"))
                {
                    try
                    {
                        Level lv = Lv(Str(o, "level")); ElementId tid = Ty("roof", Str(o, "type"));
                        if (lv == null || tid == null) { rep.Failed++; continue; }
                        var arr = new CurveArray();
                        var keep = new List<Dictionary<string, object>>();
                        // The segments of every loop go into one footprint array. keep records the
                        // source segment for each appended curve, in the same order, so the edge
                        // settings can be matched up afterwards.
                        foreach (var l in L(o, "loops"))
                            foreach (var e in (List<object>)l)
                            {
                                var seg = (Dictionary<string, object>)e;
                                Curve cv = CurveOf(seg, lv.ProjectElevation);
                                if (cv != null) { arr.Append(cv); keep.Add(seg); }
                            }
                        ModelCurveArray mca;
                        var roof = doc.Create.NewFootPrintRoof(arr, lv, doc.GetElement(tid) as RoofType, out mca);
                        if (roof == null) { rep.Failed++; continue; }
                        int i = 0;
                        // The i-th model curve returned by the roof is paired with the i-th kept
                        // segment. Curves beyond keep.Count are left with their defaults.
                        foreach (ModelCurve mc in mca)
                        {
                            if (i < keep.Count)
                            {
                                // The slope angle is written only when the edge defines slope,
                                // while the overhang is always written. A failure skips just that
                                // edge.
                                try { roof.set_DefinesSlope(mc, Bool(keep[i], "slope")); if (Bool(keep[i], "slope")) roof.set_SlopeAngle(mc, Num(keep[i], "angle")); roof.set_Overhang(mc, Num(keep[i], "over")); }
                                catch { }
                            }
                            i++;
                        }
                        SetD(roof, "ROOF_LEVEL_OFFSET_PARAM", Num(o, "off"));
                        placed.Add(Str(o, "uid")); rep.Native++;
                    }
                    catch (Exception ex) { Fail(ex, "roof"); }
                }
            });

            // 6. Дверные и оконные проёмы. Без загружаемого семейства остаётся сквозной проём.
            //    Сначала перерисовка: без неё активация и установка встройки ссылаются на стену,
            //    для которой геометрия ещё не рассчитана.
            var lib = new FamilyLibrary(doc);
            step("Doors and windows", () =>
            {
                doc.Regenerate();
                foreach (Dictionary<string, object> o in L(root, "openings"))
                {
                    try
                    {
                        Element host;
                        // Only walls imported in this run can host an opening. A host uid that is
                        // not found counts as a failure.
                        if (!hosts.TryGetValue(Str(o, "host"), out host)) { rep.Failed++; continue; }
                        string cat = Str(o, "cat");
                        bool fromLib;
                        // Passing sized = true lets the library fall back to any door or window
                        // family and clone it to the recorded width and height.
                        var sym = lib.Symbol(cat, Str(o, "family"), Str(o, "type"), Num(o, "w"), Num(o, "h"), true, out fromLib);
                        // With no symbol at all, a bare opening is cut through the wall instead.
                        // That case is not counted in the report.
                        if (sym == null) { CutHole(doc, host as Wall, o); continue; }
                        // An inactive symbol must be activated, followed by a regeneration, before
                        // an instance can be placed from it.
                        if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
                        Level lv = Lv(Str(o, "level"));
                        var xyz = Pt(L(o, "p"));
                        var inst = doc.Create.NewFamilyInstance(xyz, sym, host, lv, AS.NonStructural);
                        if (inst == null) { rep.Failed++; continue; }
                        // Sill height is written for every window, and for other openings only
                        // when the archive gives a positive sill.
                        if (Str(o, "cat") == "OST_Windows" || Num(o, "sill") > 0)
                            SetD(inst, "INSTANCE_SILL_HEIGHT_PARAM", Num(o, "sill"));
                        // Regeneration comes before the flip flags are read, so they reflect the
                        // placed instance. A flip is applied only when the current state differs
                        // from the archived one.
                        doc.Regenerate();
                        try { if (inst.FacingFlipped != Bool(o, "ff")) inst.flipFacing(); } catch { }
                        try { if (inst.HandFlipped != Bool(o, "hf")) inst.flipHand(); } catch { }
                        SetS(inst, "ALL_MODEL_MARK", Str(o, "mark"));
                        placed.Add(Str(o, "uid"));
                        // fromLib is set only when a family file was loaded during this lookup.
                        if (fromLib) rep.Library++; else rep.Native++;
                    }
                    catch (Exception ex) { Fail(ex, "opening"); }
                }
            });

            // 7. Семейства, размещённые по точке/хосту (мебель, оборудование, адаптивные модели)
            step("Families from the library", () =>
            {
                foreach (Dictionary<string, object> o in L(root, "families"))
                {
                    // Mirrored instances are not placed here. Their uid stays out of placed, so
                    // the shapes section can rebuild them as meshes.
                    if (Bool(o, "mirrored")) continue;
                    try
                    {
                        bool fromLib;
                        // Passing zero size and sized = false means a symbol is never cloned and
                        // there is no category fallback. An unknown family is skipped silently and
                        // left for the shapes section.
                        var sym = lib.Symbol(Str(o, "cat"), Str(o, "family"), Str(o, "type"), 0, 0, false, out fromLib);
                        if (sym == null) continue;
                        if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
                        Level lv = Lv(Str(o, "level"));
                        var pt = Pt(L(o, "p"));
                        // X and Y come from the archive, and Z is the level elevation, or the
                        // source Z when no level exists. The height above the level is then set
                        // through the offset parameters below.
                        var fi = doc.Create.NewFamilyInstance(new XYZ(pt.X, pt.Y, lv?.ProjectElevation ?? pt.Z), sym, lv, AS.NonStructural);
                        if (fi == null) continue;
                        // Both offset parameters are written because SetD ignores whichever one
                        // the instance lacks or has read-only.
                        SetD(fi, "INSTANCE_FREE_HOST_OFFSET_PARAM", Num(o, "off"));
                        SetD(fi, "INSTANCE_ELEVATION_PARAM", Num(o, "off"));
                        double rot = Num(o, "rot");
                        // The rotation, in radians, is applied about a vertical axis through the
                        // archived point. Values under 1e-6 are skipped as no rotation.
                        if (Math.Abs(rot) > 1e-6)
                            ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(pt, pt + XYZ.BasisZ), rot);
                        SetS(fi, "ALL_MODEL_MARK", Str(o, "mark"));
                        placed.Add(Str(o, "uid"));
                        // Every instance placed here counts as Library, whether its family was
                        // loaded or already present.
                        rep.Library++;
                    }
                    catch (Exception ex) { Fail(ex, "family " + Str(o, "family")); }
                }
            });

            // 8. Всё, что не стало нативным элементом, — тела из сетки. Уже созданные выше
            //    элементы и вложенные в них пропускаются.
            step("Other elements (exact shapes)", () =>
            {
                int n = 0;
                foreach (Dictionary<string, object> o in L(root, "shapes"))
                {
                    // An entry is skipped when its own uid or its "super" (enclosing element) uid
                    // was already built natively, so nested parts are not duplicated.
                    if (placed.Contains(Str(o, "uid")) || placed.Contains(Str(o, "super"))) continue;
                    try { if (Shape(doc, o, Mat)) rep.Shapes++; else rep.Failed++; }
                    catch (Exception ex) { Fail(ex, "shape " + Str(o, "name")); }
                    // Progress is reported every 50 entries, counting skipped ones too.
                    if ((++n % 50) == 0) progress("Other elements (exact shapes)  " + n);
                }
            });

            // 9. Помещения
            step("Rooms", () =>
            {
                // Regeneration comes first so room boundaries see the walls, floors and ceilings
                // created above.
                doc.Regenerate();
                foreach (Dictionary<string, object> o in L(root, "rooms"))
                {
                    try
                    {
                        Level lv = Lv(Str(o, "level"));
                        if (lv == null) continue;
                        var p = Pt(L(o, "p"));
                        // The room is placed by a plan point on the level, and Revit finds the
                        // bounded region around it.
                        var room = doc.Create.NewRoom(lv, new UV(p.X, p.Y));
                        if (room == null) { rep.Failed++; continue; }
                        // SetS ignores empty strings, so absent fields keep the defaults of the
                        // new room.
                        SetS(room, "ROOM_NAME", Str(o, "name"));
                        SetS(room, "ROOM_NUMBER", Str(o, "number"));
                        SetS(room, "ROOM_FINISH_FLOOR", Str(o, "floor"));
                        SetS(room, "ROOM_FINISH_WALL", Str(o, "wall"));
                        SetS(room, "ROOM_FINISH_CEILING", Str(o, "ceiling"));
                        SetS(room, "ROOM_FINISH_BASE", Str(o, "base"));
                        SetS(room, "ROOM_DEPARTMENT", Str(o, "dept"));
                        rep.Native++;
                    }
                    catch (Exception ex) { Fail(ex, "room"); }
                }
            });

            // 10. Виды
            var views = new Dictionary<string, View>(StringComparer.OrdinalIgnoreCase);
            step("Views", () =>
            {
                // Existing non-template views are registered by name, with the first one seen
                // winning. Archive views with those names are skipped below, and sheets can still
                // use them.
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View)))
                {
                    var v = (View)e;
                    if (!v.IsTemplate && !views.ContainsKey(e.Name)) views[e.Name] = v;
                }
                var vtypes = new Dictionary<string, ElementId>();
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
                { string f = ((ViewFamilyType)e).ViewFamily.ToString(); if (!vtypes.ContainsKey(f)) vtypes[f] = e.Id; }
                foreach (Dictionary<string, object> o in L(root, "views"))
                {
                    string kind = Str(o, "kind"), name = Str(o, "name");
                    if (views.ContainsKey(name)) continue;
                    try
                    {
                        View v = null;
                        switch (kind)
                        {
                            case "FloorPlan": case "CeilingPlan":
                            {
                                Level lv = Lv(Str(o, "level"));
                                // This continue applies to the surrounding foreach, so a view with
                                // no level or view type is skipped without counting a failure.
                                if (lv == null || !vtypes.TryGetValue(kind, out var vt)) continue;
                                v = ViewPlan.Create(doc, vt, lv.Id);
                                break;
                            }
                            case "Section":
                            {
                                if (!vtypes.TryGetValue("Section", out var vt)) continue;
                                var bb = new BoundingBoxXYZ();
                                var tr = Transform.Identity;
                                // The section's coordinate frame comes from the archived origin
                                // and axes. Min and max are given in that frame.
                                tr.Origin = Pt(L(o, "o")); tr.BasisX = Pt(L(o, "x")); tr.BasisY = Pt(L(o, "y")); tr.BasisZ = Pt(L(o, "z"));
                                bb.Transform = tr; bb.Min = Pt(L(o, "min")); bb.Max = Pt(L(o, "max"));
                                v = ViewSection.CreateSection(doc, vt, bb);
                                break;
                            }
                            case "ThreeD":
                                // The archive kind "ThreeD" maps to the ViewFamily name
                                // "ThreeDimensional". Only isometric 3D views are created.
                                if (!vtypes.TryGetValue("ThreeDimensional", out var tv)) continue;
                                v = View3D.CreateIsometric(doc, tv);
                                break;
                        }
                        // Other kinds leave v null, so nothing is created or counted.
                        if (v != null)
                        {
                            // If the rename fails, the view keeps its default name but is still
                            // registered under the source name for sheets.
                            try { v.Name = name; } catch { }
                            if (Num(o, "scale") > 0) try { v.Scale = (int)Num(o, "scale"); } catch { }
                            views[name] = v; rep.Native++;
                        }
                    }
                    catch (Exception ex) { Fail(ex, "view " + name); }
                }
            });

            // 11. Листы и видовые экраны
            step("Sheets", () =>
            {
                ElementId titleblock = null;
                // The first title block type found is used for every sheet. When there is none,
                // sheets are created without a title block.
                foreach (Element tb in new FilteredElementCollector(doc).OfCategory(RevitEnums.Get<BuiltInCategory>("OST_TitleBlocks")).WhereElementIsElementType()) { titleblock = tb.Id; break; }
                foreach (Dictionary<string, object> o in L(root, "sheets"))
                {
                    try
                    {
                        var sheet = ViewSheet.Create(doc, titleblock ?? ElementId.InvalidElementId);
                        // Number and name failures, such as a duplicate sheet number, leave
                        // Revit's defaults in place.
                        try { sheet.SheetNumber = Str(o, "number"); } catch { }
                        try { sheet.Name = Str(o, "name"); } catch { }
                        foreach (var v in L(o, "vp"))
                        {
                            var vp = (Dictionary<string, object>)v;
                            // A viewport is created only for views that exist by name in this
                            // document, whether imported or already present.
                            if (!views.TryGetValue(Str(vp, "view"), out var view)) continue;
                            try
                            {
                                // The check skips views Revit will not accept on this sheet, such
                                // as a view already placed elsewhere. The view is centred on the
                                // archived "c" point.
                                if (Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                                    Viewport.Create(doc, sheet.Id, view.Id, Pt(L(vp, "c")));
                            }
                            catch { }
                        }
                        rep.Native++;
                    }
                    catch (Exception ex) { Fail(ex, "sheet"); }
                }
            });

            return rep;
        }

        // ---------------- библиотека семейств ----------------
        class FamilyLibrary
        {
            /// <summary>
            /// Document used for symbol searches, family loading and the library folder version.
            /// </summary>
            private readonly Document doc;
            private Dictionary<string, string> files;   // имя семейства → путь .rfa
            public FamilyLibrary(Document d) { doc = d; }

            /// <summary>
            /// Builds the file index once, on first use. It recursively scans the Revit "Libraries"
            /// folder under common application data for the running version, keeping the first path
            /// per family name regardless of case. Errors are logged and leave whatever was
            /// indexed.
            /// </summary>
            private void Index()
            {
                if (files != null) return;
                files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var roots = new List<string>();
                try
                {
                    string pf = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    roots.Add(System.IO.Path.Combine(pf, "Autodesk", "RVT " + doc.Application.VersionNumber, "Libraries"));
                }
                catch { }
                foreach (string r in roots)
                    try
                    {
                        if (!Directory.Exists(r)) continue;
                        foreach (string f in Directory.GetFiles(r, "*.rfa", SearchOption.AllDirectories))
                        {
                            string name = System.IO.Path.GetFileNameWithoutExtension(f);
                            if (!files.ContainsKey(name)) files[name] = f;
                        }
                    }
                    catch (Exception ex) { Log.Write("transfer library: " + ex.Message); }
            }

            /// <summary>
            /// Compares the category name that TransferExport derives for the symbol with the
            /// archive's category string.
            /// </summary>
            private static bool InCat(FamilySymbol s, string cat)
            {
                return TransferExport.CategoryName(s) == cat;
            }

            /// <summary>
            /// Matches on family name only, ignoring case. An exact type name match returns at
            /// once; otherwise the first symbol of that family seen is returned, or null.
            /// </summary>
            private FamilySymbol Find(string cat, string family, string type)
            {
                FamilySymbol byFamily = null;
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)))
                {
                    var s = (FamilySymbol)e;
                    if (s.Family == null || !string.Equals(s.Family.Name, family, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(s.Name, type, StringComparison.OrdinalIgnoreCase)) return s;
                    if (byFamily == null) byFamily = s;
                }
                return byFamily;
            }

            /// <summary>
            /// Семейство из проекта; если его нет — загрузить из библиотеки Revit по имени семейства.
            /// Тип с габаритами из экспорта: каталоги дверей и окон держат ширину и высоту
            /// в таблице типов, и без этого все проёмы перенесутся стандартными размерами.
            /// </summary>
            public FamilySymbol Symbol(string cat, string family, string type, double w, double h, bool sized, out bool fromLib)
            {
                // fromLib starts false and becomes true only when a library file actually loads.
                fromLib = false;
                var s = Find(cat, family, type);
                if (s == null)
                {
                    // The library is searched only when the project has no symbol of that family.
                    // The symbol is then looked up again among the loaded family's types.
                    Index();
                    string path;
                    if (files.TryGetValue(family, out path))
                        try
                        {
                            Family f;
                            if (doc.LoadFamily(path, out f))
                            {
                                fromLib = true;
                                s = Find(cat, family, type);
                            }
                        }
                        catch { }
                }
                // When the family exists but the requested type does not, a type of the requested
                // name is cloned from the found one with the archived size. This needs a positive
                // width.
                if (s != null && !string.Equals(s.Name, type, StringComparison.OrdinalIgnoreCase) && w > 0)
                    s = Sized(s, type, w, h);
                // Category fallback, used only for sized requests (openings) with a positive
                // width.
                if (s == null && sized && w > 0)
                {
                    // Нужного семейства нет — берём любой типоразмер этой категории из проекта,
                    // иначе загружаем первое семейство дверей или окон из библиотеки Revit.
                    FamilySymbol any = null;
                    foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)))
                        if (InCat((FamilySymbol)e, cat)) { any = (FamilySymbol)e; break; }
                    if (any == null)
                    {
                        Index();
                        // Library files are scanned in index order. The first path containing
                        // "Door" is used for the OST_Doors category, and the first containing
                        // "Window" for any other category.
                        foreach (var kv in files)
                            if (cat == "OST_Doors" ? kv.Value.IndexOf("Door", StringComparison.OrdinalIgnoreCase) >= 0
                                : kv.Value.IndexOf("Window", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // Only the first symbol of the loaded family is taken as the
                                // template for cloning.
                                try { if (doc.LoadFamily(kv.Value, out var f) && f != null) { foreach (ElementId fid in f.GetFamilySymbolIds()) { any = doc.GetElement(fid) as FamilySymbol; break; } fromLib = true; } }
                                catch { }
                                if (any != null) break;
                            }
                    }
                    // The clone's name combines family and type, so family "Oak" with type "900"
                    // becomes "Oak - 900". Repeated openings of the same source type then share
                    // one clone.
                    if (any != null) s = Sized(any, family + " - " + type, w, h);
                }
                return s;
            }

            /// <summary>
            /// Returns the same-family type named name if one already exists, otherwise a duplicate
            /// with width and height set. If duplication fails, the unsized original is returned.
            /// </summary>
            private static FamilySymbol Sized(FamilySymbol s, string name, double w, double h)
            {
                foreach (ElementId sid in s.Family.GetFamilySymbolIds())
                    if (s.Document.GetElement(sid) is FamilySymbol ex && ex.Name == name) return ex;
                FamilySymbol t = null;
                try { t = s.Duplicate(name) as FamilySymbol; } catch { }
                if (t == null) return s;
                // Width is written to several built-in and named parameters because door, window
                // and generic families keep it in different places. SetD skips any a type lacks.
                foreach (string p in new[] { "DOOR_WIDTH", "WINDOW_WIDTH", "FAMILY_WIDTH_PARAM" }) SetD(t, p, w);
                // Height is written only when positive, so a zero height keeps the template's
                // value.
                if (h > 0) foreach (string p in new[] { "DOOR_HEIGHT", "WINDOW_HEIGHT", "FAMILY_HEIGHT_PARAM" }) SetD(t, p, h);
                foreach (string p in new[] { "Width", "Rough Width" })
                    try { var q = t.LookupParameter(p); if (q != null && !q.IsReadOnly) q.Set(w); } catch { }
                if (h > 0) foreach (string p in new[] { "Height", "Rough Height" })
                    try { var q = t.LookupParameter(p); if (q != null && !q.IsReadOnly) q.Set(h); } catch { }
                return t;
            }
        }

        // ---------------- вспомогательные строители ----------------
        private static void SetD(Element e, string bip, double v) { var p = TransferExport.Par(e, bip); try { if (p != null && !p.IsReadOnly) p.Set(v); } catch { } }
        /// <summary>
        /// Same pattern as SetD: the parameter is resolved through TransferExport.Par, and a
        /// missing, read-only or rejected parameter is ignored silently.
        /// </summary>
        private static void SetI(Element e, string bip, int v) { var p = TransferExport.Par(e, bip); try { if (p != null && !p.IsReadOnly) p.Set(v); } catch { } }
        /// <summary>
        /// Empty or null strings are skipped entirely, so existing values are never cleared.
        /// </summary>
        private static void SetS(Element e, string bip, string v) { if (string.IsNullOrEmpty(v)) return; var p = TransferExport.Par(e, bip); try { if (p != null && !p.IsReadOnly) p.Set(v); } catch { } }
        private static void SetId(Element e, string bip, ElementId v) { var p = TransferExport.Par(e, bip); try { if (p != null && !p.IsReadOnly) p.Set(v); } catch { } }

        // Тип хоста: существующий тип с тем же именем, иначе дубликат первого типа категории
        // со слоистой структурой. Слои — точно как в источнике, вместе с ядром и функцией.
        private static ElementId TypeFor(Document doc, string kind, string name, Dictionary<string, object> t,
            Func<string, ElementId> mat)
        {
            // Any kind other than wall, floor or roof is treated as a ceiling.
            string cat = kind == "wall" ? "OST_Walls" : kind == "floor" ? "OST_Floors" : kind == "roof" ? "OST_Roofs" : "OST_Ceilings";
            HostObjAttributes best = null, anyType = null;
            foreach (Element e in new FilteredElementCollector(doc).OfCategory(RevitEnums.Get<BuiltInCategory>(cat)).WhereElementIsElementType())
            {
                var h = e as HostObjAttributes;
                if (h == null) continue;
                // Витражные и составные (Curtain/Stacked) типы стен при выборе пропускаются.
                if (h is WallType && ((WallType)h).Kind != WallKind.Basic) continue;
                // Roof lookups accept only RoofType, so no other roof type class can be picked as
                // a template.
                if (kind == "roof" && !(h is RoofType)) continue;
                // The name match is exact and case-sensitive. If several types share the name, the
                // last one seen wins.
                if (e.Name == name) best = h;
                // The template is the first acceptable type that has a compound structure, which
                // is what can carry layers.
                if (anyType == null)
                {
                    CompoundStructure cs = null;
                    try { cs = h.GetCompoundStructure(); } catch { }
                    if (cs != null) anyType = h;
                }
            }
            // A same-named type is returned as it is, without rewriting its layers or function.
            if (best != null) return best.Id;
            if (anyType == null) return null;
            var dup = anyType.Duplicate(name) as HostObjAttributes;
            // If duplication does not give a host type, the template itself is used, without layer
            // changes.
            if (dup == null) return anyType.Id;

            var layers = MiniJson.List(t, "layers");
            if (layers != null && layers.Count > 0)
                try
                {
                    var ls = new List<CompoundStructureLayer>();
                    // Each layer gets a width clamped to at least 0, a function defaulting to
                    // Structure, and a material resolved by name, with InvalidElementId when the
                    // name is unknown.
                    foreach (Dictionary<string, object> lay in layers)
                        ls.Add(new CompoundStructureLayer(Math.Max(0, MiniJson.Num(lay, "w")),
                            (MaterialFunctionAssignment)(int)MiniJson.Num(lay, "fn", (int)MaterialFunctionAssignment.Structure),
                            mat(MiniJson.Str(lay, "mat"))));
                    var cs = CompoundStructure.CreateSimpleCompoundStructure(ls);
                    // core0 and core1 are indexes of the first and last core layers, and core1
                    // defaults to the last layer. Example: with 5 layers, core0 = 1 and core1 = 3
                    // give 1 Interior shell layer and 5 - 1 - 3 = 1 Exterior shell layer.
                    int c0 = (int)MiniJson.Num(t, "core0"), c1 = (int)MiniJson.Num(t, "core1", ls.Count - 1);
                    try
                    {
                        cs.SetNumberOfShellLayers(ShellLayerType.Interior, Math.Max(0, c0));
                        cs.SetNumberOfShellLayers(ShellLayerType.Exterior, Math.Max(0, ls.Count - 1 - c1));
                    }
                    catch { }
                    // A failure while setting shells is ignored and the structure is still
                    // applied. A failure here is logged, and the duplicate keeps the template's
                    // layers.
                    dup.SetCompoundStructure(cs);
                }
                catch (Exception ex) { Log.Write("transfer type layers " + name + ": " + ex.Message); }

            // A missing "function" reads as -1 and leaves the type's function unchanged.
            int fn = (int)MiniJson.Num(t, "function", -1);
            if (fn >= 0) SetI(dup, "FUNCTION_PARAM", fn);
            return dup.Id;
        }

        /// <summary>
        /// Перекрытие по контурам: Floor.Create, если он есть в API; иначе NewFloor по внешнему
        /// контуру, а остальные контуры вырезаются отверстиями.
        /// </summary>
        private static Element CreateFloor(Document doc, List<CurveLoop> loops, ElementId type, Level level, bool structural)
        {
            // Floor.Create is looked up by reflection, so one build runs on APIs with or without
            // it. When present, every loop is passed at once.
            var create = typeof(Floor).GetMethod("Create", new[] { typeof(Document), typeof(IList<CurveLoop>), typeof(ElementId), typeof(ElementId) });
            if (create != null)
                return create.Invoke(null, new object[] { doc, loops, type, level.Id }) as Element;
            var curves = new CurveArray();
            // In the older path the first loop is the outline. All loops are then handed to
            // RevitCompat.CutHoles, and the structural flag is used only in this path.
            foreach (Curve c in loops[0]) curves.Append(c);
            var m = doc.Create.GetType().GetMethod("NewFloor", new[] { typeof(CurveArray), typeof(FloorType), typeof(Level), typeof(bool) });
            var f = m != null ? m.Invoke(doc.Create, new object[] { curves, doc.GetElement(type) as FloorType, level, structural }) as Element : null;
            RevitCompat.CutHoles(doc, f, loops);
            return f;
        }

        // Ceiling.Create есть не во всех версиях API — метод ищется отражением.
        private static Element CreateCeiling(Document doc, List<CurveLoop> loops, ElementId type, ElementId level)
        {
            // The Ceiling type is looked up by name in the Revit API assembly. The result is null
            // when either the type or its Create method is absent.
            var t = typeof(Wall).Assembly.GetType("Autodesk.Revit.DB.Ceiling");
            var m = t != null ? t.GetMethod("Create", new[] { typeof(Document), typeof(IList<CurveLoop>), typeof(ElementId), typeof(ElementId) }) : null;
            return m == null ? null : m.Invoke(null, new object[] { doc, loops, type, level }) as Element;
        }

        private static void CutHole(Document doc, Wall w, Dictionary<string, object> d)
        {
            try
            {
                double pw = Num(d, "w"), ph = Num(d, "h");
                // Needs a wall with a location curve and a positive width and height, otherwise
                // nothing is cut.
                if (w == null || pw <= 0 || ph <= 0 || !(w.Location is LocationCurve lc)) return;
                var p = Pt(L(d, "p"));
                // The archived point is projected onto the wall curve. The tangent there gives the
                // opening's horizontal direction, and the chord between the curve's ends is used
                // if derivatives fail.
                var c = lc.Curve; var r = c.Project(p);
                if (r == null) return;
                var pt = r.XYZPoint;
                XYZ bx;
                try { bx = c.ComputeDerivatives(r.Parameter, false).BasisX.Normalize(); }
                catch { bx = c.GetEndPoint(1).Subtract(c.GetEndPoint(0)).Normalize(); }
                // The bottom is the level elevation, plus the wall's base offset, plus the sill.
                var lv = doc.GetElement(w.LevelId) as Level; double e0 = (lv?.ProjectElevation ?? pt.Z) + TransferExport.D(w, "WALL_BASE_OFFSET") + Num(d, "sill");
                // The corners lie half the width either side along the tangent. Example: pt (10,
                // 5), tangent (1, 0, 0), pw 3 and ph 7 give p0 (8.5, 5, e0) and p1 (11.5, 5, e0 +
                // 7).
                var p0 = new XYZ(pt.X - bx.X * pw / 2, pt.Y - bx.Y * pw / 2, e0);
                var p1 = new XYZ(pt.X + bx.X * pw / 2, pt.Y + bx.Y * pw / 2, e0 + ph);
                // NewOpening is called by reflection. If the method is absent, nothing is cut and
                // nothing is reported.
                var m = doc.Create.GetType().GetMethod("NewOpening", new[] { typeof(Wall), typeof(XYZ), typeof(XYZ) });
                if (m != null) m.Invoke(doc.Create, new object[] { w, p0, p1 });
            }
            catch (Exception ex) { Log.Write("transfer hole: " + ex.Message); }
        }

        // ---------------- прочее ----------------
        private static Curve Flatten(Curve c, double z)
        {
            // A line keeps its X and Y, with both ends moved to z. Any other curve is rebuilt as
            // an arc through its start, end and normalized midpoint, all at z.
            if (c is Line) { var a = c.GetEndPoint(0); var b = c.GetEndPoint(1); return Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z)); }
            var p0 = c.GetEndPoint(0); var p1 = c.GetEndPoint(1); var m = c.Evaluate(0.5, true);
            return Arc.Create(new XYZ(p0.X, p0.Y, z), new XYZ(p1.X, p1.Y, z), new XYZ(m.X, m.Y, z));
        }

        private static bool Shape(Document doc, Dictionary<string, object> s, Func<string, ElementId> mat)
        {
            // One face set is built, not required to be closed, so open meshes are accepted too.
            var b = new TessellatedShapeBuilder();
            b.OpenConnectedFaceSet(false);
            int faces = 0;
            foreach (Dictionary<string, object> mesh in MiniJson.List(s, "m") ?? new List<object>())
            {
                var verts = MiniJson.List(mesh, "v"); var tris = MiniJson.List(mesh, "t");
                if (verts == null || tris == null) continue;
                // Every face of a mesh entry gets that entry's material, or InvalidElementId when
                // the name is unknown.
                ElementId mid = mat(MiniJson.Str(mesh, "mat"));
                // Каждая грань — только своя тройка вершин; вырожденные треугольники пропускаются.
                for (int t = 0; t + 2 < tris.Count; t += 3)
                {
                    // Triangle entries are vertex indexes into a flat X, Y, Z array, so each is
                    // multiplied by 3. Index 2 reads verts[6], verts[7] and verts[8].
                    int a = (int)N(tris[t]) * 3, c = (int)N(tris[t + 1]) * 3, d = (int)N(tris[t + 2]) * 3;
                    var p = new XYZ(N(verts[a]), N(verts[a + 1]), N(verts[a + 2]));
                    var u = new XYZ(N(verts[c]), N(verts[c + 1]), N(verts[c + 2]));
                    var v = new XYZ(N(verts[d]), N(verts[d + 1]), N(verts[d + 2]));
                    if (p.DistanceTo(u) < 1e-5 || u.DistanceTo(v) < 1e-5 || p.DistanceTo(v) < 1e-5) continue;
                    b.AddFace(new TessellatedFace(new List<XYZ> { p, u, v }, mid));
                    faces++;
                }
            }
            b.CloseConnectedFaceSet();
            // Entries with no usable triangles return false and are counted as failures. The face
            // set is closed before this check.
            if (faces == 0) return false;
            // The builder may produce solids or any geometry, falling back to a plain mesh when it
            // cannot form a solid.
            b.Target = TessellatedShapeBuilderTarget.AnyGeometry;
            b.Fallback = TessellatedShapeBuilderFallback.Mesh;
            b.Build();
            ElementId cid = null;
            // The category comes from the entry's "cat" name. An unparseable name, or one not
            // valid for DirectShape, falls back to Generic Model.
            try { cid = new ElementId((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), MiniJson.Str(s, "cat", "OST_GenericModel"))); } catch { }
            if (cid == null || !DirectShape.IsValidCategoryId(cid, doc)) cid = new ElementId(RevitEnums.Get<BuiltInCategory>("OST_GenericModel"));
            var ds = DirectShape.CreateElement(doc, cid);
            ds.ApplicationId = "Pelvatra";
            // The source uid is stored on the shape, so it can be matched to its archived element.
            ds.ApplicationDataId = Str(s, "uid");
            ds.SetShape(b.GetBuildResult().GetGeometricalObjects());
            // A rename failure leaves the default DirectShape name, and the shape still counts as
            // created.
            try { ds.Name = Str(s, "name"); } catch { }
            return true;
        }
    }
}
