using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using Color = System.Drawing.Color;
using RColor = Autodesk.Revit.DB.Color;
using View = Autodesk.Revit.DB.View;

namespace RevitParametricFacade.Commands
{
    /// <summary>Turns a 3D view into a colour diagram: categories, element types, chosen levels and the
    /// ground take palette colours or project materials, with an optional legend of the levels.</summary>
    [Transaction(TransactionMode.Manual)]
    public class DiagramViewCommand : IExternalCommand
    {
        public const string Kind = "DiagramView";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (ComingSoon.Blocked(RevitOwner.Instance, "Diagram View")) return RevitEnums.Cancelled;
            // Entry door, before any model object is created.
            if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return RevitEnums.Cancelled;
            return Run(commandData.Application.ActiveUIDocument);
        }

        /// <summary>What the tool does behind its gates: colours a copy of the active 3D view (or the diagram view itself, reopened).</summary>
        public static Result Run(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            var v = uidoc.ActiveView as View3D;
            if (v == null || v.IsTemplate)
            { MessageBox.Show(RevitOwner.Instance, Loc.T("Open a 3D view first (a section box makes the cut like the picture)."), "Pelvatra"); return RevitEnums.Cancelled; }

            // Levels with their heights in metres, highest first.
            var levels = new List<KeyValuePair<string, double>>();
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements())
            {
                // ProjectElevation is in feet; × 0.3048 gives metres, so 10 ft becomes 3.048 m.
                var l = e as Level; if (l != null) levels.Add(new KeyValuePair<string, double>(e.Name, l.ProjectElevation * 0.3048));
            }
            // Legend makes its own ascending copy of this list.
            levels.Sort((a, b) => b.Value.CompareTo(a.Value));

            PelvatraRecord prior = null;
            // A record that cannot be loaded is treated as none, so a fresh copy is made.
            try { prior = SettingsStore.Load(v); } catch { }
            // A record left by another kind of tool is ignored, so the view is copied rather than
            // reused.
            DiagramPalette priorPalette = prior != null && prior.Kind == Kind ? SettingsStore.Deserialize<DiagramPalette>(prior.Settings) : null;
            bool reopen = priorPalette != null;
            // The revised design is a second, independent look at the SAME model: it gets its own
            // view, else clicking the tool again would rewrite the saved one in place.
            var work = v; bool openedCopy = false;
            // On reopen the tool works on the view itself, which already holds the saved diagram.
            // Its saved palette seeds the dialog.
            if (!reopen)
            {
                using (var tx = new Transaction(doc, "Pelvatra - diagram view (copy)"))
                {
                    Quiet.Apply(tx); tx.Start();
                    var copy = v.Duplicate(RevitEnums.Get<ViewDuplicateOption>("Duplicate"));
                    work = doc.GetElement(copy) as View3D ?? v;
                    string baseName = "Pelvatra Diagram - " + v.Name;
                    int s = 2; var used = new HashSet<string>();
                    foreach (Element el in new FilteredElementCollector(doc).OfClass(typeof(View)).ToElements())
                        used.Add(el.Name);
                    string n = baseName;
                    while (used.Contains(n)) n = baseName + " (" + s++ + ")";
                    // If the rename is refused, the copy keeps the name Revit gave it.
                    try { work.Name = n; } catch { }
                    tx.Commit();
                }
                // If the duplicate cannot be read back, work falls back to v and this stays false.
                // Edits then land on the source view, and cancel deletes nothing.
                openedCopy = !RevitCompat.Same(work.Id, v.Id);
                try { if (openedCopy) uidoc.ActiveView = work; } catch (Exception ex) { Log.Write("diagram: open copy: " + ex.Message); }
            }
            string note = null;
            var ap = new Applier(doc, work, levels);
            DialogResult result;
            // Every live apply, and every material made from a picture, runs as its own
            // transaction inside this group. OK merges them into one undo step, and any other
            // result rolls them all back. The copy view was committed before the group started, so
            // the rollback does not remove it.
            using (var grp = new TransactionGroup(doc, "Pelvatra - diagram view"))
            {
                grp.Start();
                using (var win = new DiagramWindow(levels, priorPalette, reopen ? work.Name : null, ap.Types))
                {
                    // The project's materials are offered with their colours.
                    foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Material)).ToElements())
                    {
                        var m = e as Autodesk.Revit.DB.Material; if (m == null) continue;
                        string hex = "8A8A8A";
                        // Each channel is written as two uppercase hex digits, so 255, 128, 0
                        // becomes "FF8000". A material with no valid colour keeps the default.
                        try { var c = m.Color; if (c != null && c.IsValid) hex = c.Red.ToString("X2") + c.Green.ToString("X2") + c.Blue.ToString("X2"); } catch { }
                        win.RevitMaterials.Add(new[] { m.UniqueId, m.Name, hex });
                    }
                    // Materials are sorted by name, the second entry.
                    win.RevitMaterials.Sort((a, b) => string.Compare(a[1], b[1], StringComparison.CurrentCultureIgnoreCase));
                    win.FromImage = path => MaterialFromImage(doc, path);
                    // This runs on every palette change. Each apply is its own transaction, and
                    // the palette is saved on the work view so that reopening it finds the
                    // settings.
                    win.Live = p =>
                    {
                        using (var tx = new Transaction(doc, "Pelvatra - diagram view"))
                        {
                            Quiet.Apply(tx); tx.Start();
                            // note keeps only the last apply's messages, which are shown once
                            // after OK.
                            note = ap.Apply(p);
                            try { SettingsStore.Save(work, new PelvatraRecord { Kind = Kind, Settings = SettingsStore.Serialize(p), WallId = work.UniqueId }); } catch { }
                            tx.Commit();
                        }
                        try { uidoc.RefreshActiveView(); } catch { }
                    };
                    result = win.ShowDialog(RevitOwner.Instance);
                }
                if (result == DialogResult.OK) grp.Assimilate(); else grp.RollBack();
            }
            if (result != DialogResult.OK)
            {
                // Cancel must take the work view away: otherwise every click of this tool leaves a "Pelvatra Diagram -"
                // view in the project. Switch back first so we are not deleting the view we are standing in.
                if (openedCopy)
                {
                    try { uidoc.ActiveView = v; } catch { }
                    try { using (var tx = new Transaction(doc, "Pelvatra - diagram view (cancel)")) { Quiet.Apply(tx); tx.Start(); doc.Delete(work.Id); tx.Commit(); } }
                    catch { }
                }
                return RevitEnums.Cancelled;
            }
            if (!string.IsNullOrEmpty(note)) MessageBox.Show(RevitOwner.Instance, note, "Pelvatra");
            return RevitEnums.Succeeded;
        }

        /// <summary>Creates, or reuses, a material named after the picture and gives it the picture's
        /// average colour. Returns its unique id, name and colour, or null.</summary>
        private static string[] MaterialFromImage(Document doc, string path)
        {
            // The picture's average colour, read from a small copy of it.
            Color mean;
            // The picture is scaled to 48 × 48, so the mean is taken over 2,304 pixels whatever
            // the picture's size.
            using (var src = new System.Drawing.Bitmap(path))
            using (var small = new System.Drawing.Bitmap(src, new System.Drawing.Size(48, 48)))
            {
                long r = 0, g = 0, b = 0; int n = 0;
                for (int y = 0; y < small.Height; y++)
                    for (int x = 0; x < small.Width; x++)
                    {
                        Color c = small.GetPixel(x, y);
                        if (c.A < 20) continue; // ignore near-transparent pixels
                        r += c.R; g += c.G; b += c.B; n++;
                    }
                // Channel sums are divided by the count and truncated: reds summing to 1000 over 3
                // pixels give 333. A picture with no counted pixel gives grey.
                mean = n > 0 ? Color.FromArgb((int)(r / n), (int)(g / n), (int)(b / n)) : Color.Gray;
            }
            // The name comes from the file name alone. Two pictures with the same file name share
            // one material, and the later one recolours it.
            string name = "Pelvatra - " + System.IO.Path.GetFileNameWithoutExtension(path);
            Autodesk.Revit.DB.Material m = null;
            // This is called from the dialog while the transaction group is open, so the material
            // and its colour are rolled back on cancel.
            using (var tx = new Transaction(doc, "Pelvatra - material from a picture"))
            {
                Quiet.Apply(tx);
                tx.Start();
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Material)).ToElements())
                    if (e.Name == name) { m = e as Autodesk.Revit.DB.Material; break; }
                if (m == null) m = doc.GetElement(RevitNames.CreateMaterial(doc, name)) as Autodesk.Revit.DB.Material;
                if (m != null) m.Color = new RColor(mean.R, mean.G, mean.B);
                tx.Commit();
            }
            return m != null ? new[] { m.UniqueId, m.Name, DiagramPalette.H(mean) } : null;
        }

        private static RColor R(string hex) { Color c = DiagramPalette.C(hex); return new RColor(c.R, c.G, c.B); }

        private static ElementId SolidFill(Document doc)
        {
            ElementId firstSolid = null;
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).ToElements())
            {
                var fpe = e as FillPatternElement;
                FillPattern p = null; try { p = fpe.GetFillPattern(); } catch { }
                if (p == null || !p.IsSolidFill) continue;
                // A drafting solid fill is taken at once; otherwise the first solid fill found.
                if (p.Target.ToString() == "Drafting") return fpe.Id;
                if (firstSolid == null) firstSolid = fpe.Id;
            }
            // This is null when the project has no solid fill. Ogs and MatOgs then set line
            // colours only.
            return firstSolid;
        }

        /// <summary>Solid surface and cut fills in the given colours, with the palette's line and cut line
        /// colours.</summary>
        private static OverrideGraphicSettings Ogs(ElementId solid, string surface, DiagramPalette p, string cutFill)
        {
            var o = new OverrideGraphicSettings();
            // Without a solid fill, only line colours and weights are overridden.
            if (solid != null)
            {
                o.SetSurfaceForegroundPatternId(solid); o.SetSurfaceForegroundPatternColor(R(surface)); o.SetSurfaceForegroundPatternVisible(true);
                o.SetCutForegroundPatternId(solid); o.SetCutForegroundPatternColor(R(cutFill)); o.SetCutForegroundPatternVisible(true);
            }
            // Projection lines get weight 1 and cut lines weight 5, so cuts read heavier than
            // edges.
            o.SetProjectionLineColor(R(p.Lines)); o.SetProjectionLineWeight(1);
            o.SetCutLineColor(R(p.Cut)); o.SetCutLineWeight(5);
            return o;
        }

        /// <summary>Sets the view background; where Revit cannot, a note says so.</summary>
        private static void SetBackground(View v, DiagramPalette p, List<string> notes)
        {
            try { BackgroundCore(v, p); }
            catch (MissingMethodException)
            { notes.Add(Loc.T("This Revit version cannot set a view background: set it in Graphic Display Options > Background.")); }
            catch (Exception e) { notes.Add("background: " + e.Message); }
        }

        /// <summary>The call itself, in its own method, so that on a Revit without it the missing method
        /// surfaces in the caller instead of stopping the whole tool.</summary>
        private static void BackgroundCore(View v, DiagramPalette p)
        {
            // Three identical colours read as a flat background.
            v.SetBackground(ViewDisplayBackground.CreateGradient(R(p.Background), R(p.Background), R(p.Background)));
        }

        private static ElementId TextType(Document doc, string name, string hex, double mm, bool bold)
        {
            TextNoteType src = null;
            foreach (Element t in new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).ToElements())
            {
                // An existing type of that name is restyled and reused, so palette changes reach
                // the legend without new types being created.
                if (t.Name == name) { Style(t, hex, mm, bold); return t.Id; }
                if (src == null) src = t as TextNoteType;
            }
            // This is null only when the project has no text type at all to copy from.
            if (src == null) return null;
            Element dup = src.Duplicate(name);
            Style(dup, hex, mm, bold);
            return dup.Id;
        }

        /// <summary>Sets a text type's colour, size, font, and boldness.</summary>
        private static void Style(Element t, string hex, double mm, bool bold)
        {
            Color c = DiagramPalette.C(hex);
            Action<string, Action<Parameter>> set = (bip, str) =>
            {
                // A parameter is skipped if this Revit lacks its enum name, if the type lacks the
                // parameter, or if it is read-only. A failure on one setting does not stop the
                // others.
                try { BuiltInParameter b; if (RevitEnums.TryGet<BuiltInParameter>(bip, out b)) { Parameter pr = t.get_Parameter(b); if (pr != null && !pr.IsReadOnly) str(pr); } }
                catch { }
            };
            set("LINE_COLOR", pr => pr.Set(c.R + (c.G << 8) + (c.B << 16)));                      // color
            set("TEXT_SIZE", pr => pr.Set(mm / 304.8));                                           // text size
            set("TEXT_FONT", pr => pr.Set("Segoe UI"));                                           // font
            set("TEXT_BACKGROUND", pr => pr.Set(1));                                              // Transparent (3D views may require it)
            set("TEXT_STYLE_BOLD", pr => pr.Set(bold ? 1 : 0));                                   // bold
            set("LEADER_OFFSET_SHEET", pr => pr.Set(0d));                                         // no leader margin
        }

        /// <summary>Draws the key on the view, clear of the model.</summary>
        private static void Legend(Document doc, View3D v, DiagramPalette p, List<KeyValuePair<string, double>> levels)
        {
            // With no levels there is no legend. The list holds every level of the project, so the
            // legend shows them all, not just those the view reaches.
            if (levels.Count == 0) return;
            // Text notes in a 3D view need a locked orientation.
            if (!v.IsLocked) v.SaveOrientationAndLock();

            // All three type names begin with "Pelvatra Diagram - ". Apply uses that prefix to
            // find and delete the previous legend's notes, so a name without it would leave old
            // notes behind on each redraw.
            ElementId text = TextType(doc, "Pelvatra Diagram - Text", p.Text, 2.2, false);
            ElementId junctionText = TextType(doc, "Pelvatra Diagram - Highlight", p.Highlight, 2.6, true);
            ElementId buildText = TextType(doc, "Pelvatra Diagram - Grey", p.Floors, 2.6, true);
            if (text == null) return; // it needs a text type it could not even copy

            // Placed beside the section box, or else beside the floors shown in the view, measured along
            // the view's own right and up directions.
            XYZ R = v.RightDirection, U = v.UpDirection;
            double minR = double.MaxValue, maxR = double.MinValue, minU = double.MaxValue, maxU = double.MinValue;
            Action<BoundingBoxXYZ> grow = bb =>
            {
                if (bb == null) return;
                // Every corner is transformed to model space first, so a rotated box is measured right.
                Transform tf = bb.Transform ?? Transform.Identity;
                foreach (double x in new[] { bb.Min.X, bb.Max.X })
                    foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                        foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                        {
                            XYZ w = tf.OfPoint(new XYZ(x, y, z));
                            double pr = w.DotProduct(R), pu = w.DotProduct(U);
                            minR = System.Math.Min(minR, pr); maxR = System.Math.Max(maxR, pr);
                            minU = System.Math.Min(minU, pu); maxU = System.Math.Max(maxU, pu);
                        }
            };
            if (v.IsSectionBoxActive) grow(v.GetSectionBox());
            else foreach (Element e in new FilteredElementCollector(doc, v.Id).OfCategory(RevitEnums.Cat("OST_Floors")).WhereElementIsNotElementType().ToElements())
                    grow(e.get_BoundingBox(null));
            if (minR > maxR) return; // nothing drawn in this view to sit beside

            // A zero or negative scale is raised to 1, so the cell stays positive.
            double scale = System.Math.Max(1, v.Scale);
            // Square cells, one row per level, sized to the view scale.
            double cell = 0.00853018372703412 * scale * 2;
            // The legend starts 8% of the bounds' width to their right: bounds from 0 to 100 ft
            // put it at 108 ft.
            double left = maxR + (maxR - minR) * 0.08;
            // The rows are centred on the bounds vertically. Ten rows of 1.71 ft start 8.55 ft
            // above the middle.
            double top = ((minU + maxU) / 2) + cell * levels.Count / 2;
            XYZ depth = v.ViewDirection.Multiply(0);

            Func<double, double, XYZ> at = (r, u) => R.Multiply(r).Add(U.Multiply(u)).Add(depth);
            // Rows are numbered relative to the level nearest elevation zero.
            int sel = 0; double best = double.MaxValue;
            // Each row, top level first: its number, a swatch (the highlight colour for chosen levels)
            // and the level's name.
            var sorted = new List<KeyValuePair<string, double>>(levels);
            sorted.Sort((a, b) => a.Value.CompareTo(b.Value));
            // sel is the row of the level whose elevation is nearest zero, and rows are numbered
            // from it. For levels at -3, 0, 3.5 and 7 m, the rows read 2, 1, 0, -1 from the top
            // down.
            for (int i = 0; i < sorted.Count; i++) if (System.Math.Abs(sorted[i].Value) < best) { best = System.Math.Abs(sorted[i].Value); sel = i; }
            var junctions = new HashSet<string>(p.Levels);
            int row = 0;
            for (int i = sorted.Count - 1; i >= 0; i--, row++)
            {
                string lvl = sorted[i].Key;
                int rel = i - sel;
                double u = top - row * cell;
                TextNote.Create(doc, v.Id, at(left, u), rel.ToString(), text);
                // Chosen levels use the bold highlight type. Other levels use the grey type, or
                // the plain text type if the grey one could not be made.
                TextNote.Create(doc, v.Id, at(left + cell * 0.9, u), "■", junctions.Contains(lvl) ? junctionText : (buildText ?? text));
                TextNote.Create(doc, v.Id, at(left + cell * 1.8, u), lvl, text);
            }
        }

        /// <summary>Applies a palette to the view. Each part (categories, elements, annotations, legend) is
        /// applied again only when its settings change; elements overridden before are reset when they
        /// drop out, not the whole model.</summary>
        private class Applier
        {
            private readonly Document doc;
            private readonly View3D v;
            private readonly List<KeyValuePair<string, double>> levels;
            private int ovErr;
            private readonly long floorsCat;
            private readonly ElementId solid;

            private readonly List<Category> cats = new List<Category>();
            // Floors are kept per instance with their level, so chosen levels can be highlighted.
            private readonly List<KeyValuePair<ElementId, string>> floorEls = new List<KeyValuePair<ElementId, string>>();
            private readonly List<ElementId> groundEls = new List<ElementId>();
            private readonly Dictionary<long, string> groundKind = new Dictionary<long, string>(LongKey.Instance);
            private readonly HashSet<long> lit = new HashSet<long>(LongKey.Instance);
            private readonly Dictionary<string, List<ElementId>> byType = new Dictionary<string, List<ElementId>>();
            private readonly Dictionary<long, string> cur = new Dictionary<long, string>(LongKey.Instance);
            public readonly List<string[]> Types = new List<string[]>();

            public Applier(Document d, View3D view, List<KeyValuePair<string, double>> lv)
            {
                doc = d; v = view; levels = lv; solid = DiagramViewCommand.SolidFill(doc);
                floorsCat = RevitCompat.Value(new ElementId(RevitEnums.Cat("OST_Floors")));
                // Ground categories take the topography colour; more of them are found by name below.
                foreach (string n in new[] { "OST_Topography", "OST_Toposolid", "OST_Site", "OST_Roads", "OST_Hardscape", "OST_Planting" })
                { BuiltInCategory b; if (RevitEnums.TryGet<BuiltInCategory>(n, out b)) groundCats.Add(RevitCompat.Value(new ElementId(b))); }
                var levelById = new Dictionary<long, Level>(LongKey.Instance);
                var added = new HashSet<long>(LongKey.Instance);
                foreach (Element e in new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType().ToElements())
                {
                    try
                    {
                        Category c = e.Category; if (c == null) continue;
                        // Elements of a subcategory are counted under the parent, so cats holds
                        // only top-level model categories.
                        if (c.Parent != null) c = c.Parent;
                        if (c.CategoryType != CategoryType.Model) continue;
                        long cid = RevitCompat.Value(c.Id);
                        // Each model category is added once. Its display name and built-in name
                        // are searched case-insensitively for ground words such as "Topo" or
                        // "Parking". An id that is not a built-in category has no built-in name,
                        // so only its display name counts.
                        if (added.Add(cid)) { cats.Add(c); string bn = ""; try { bn = Enum.GetName(typeof(BuiltInCategory), (BuiltInCategory)cid) ?? ""; } catch { } string tag = c.Name + " " + bn; if (tag.IndexOf("Topo", StringComparison.OrdinalIgnoreCase) >= 0 || tag.IndexOf("Sub-div", StringComparison.OrdinalIgnoreCase) >= 0 || tag.IndexOf("Subdiv", StringComparison.OrdinalIgnoreCase) >= 0 || tag.IndexOf("Hardscape", StringComparison.OrdinalIgnoreCase) >= 0 || tag.IndexOf("OST_Roads", StringComparison.OrdinalIgnoreCase) >= 0 || tag.IndexOf("Parking", StringComparison.OrdinalIgnoreCase) >= 0) groundCats.Add(cid); }
                        // Every element under its type, whatever its category: parts, and families
                        // that merely look like a door or a window, can then be painted from the
                        // selected types list like any other instance.
                        ElementId ti = e.GetTypeId();
                        if (RevitCompat.Real(ti))
                        {
                            long tv = RevitCompat.Value(ti); string tk = tv.ToString();
                            List<ElementId> lst;
                            // A type's category name comes from the first element seen with that
                            // type.
                            if (!byType.TryGetValue(tk, out lst)) { lst = new List<ElementId>(); byType[tk] = lst; typeCat[tk] = c.Name; }
                            lst.Add(e.Id);
                        }
                        // Floors are tested first, so a floor is listed as ground only when it
                        // belongs to a ground group.
                        if (cid == floorsCat)
                        {
                            string lvl = "";
                            if (RevitCompat.Real(e.LevelId))
                            {
                                long lid = RevitCompat.Value(e.LevelId); Level l;
                                // Each level id is looked up once and cached, including a null for
                                // an id that is not a Level.
                                if (!levelById.TryGetValue(lid, out l)) l = levelById[lid] = doc.GetElement(e.LevelId) as Level;
                                if (l != null) lvl = l.Name;
                            }
                            floorEls.Add(new KeyValuePair<ElementId, string>(e.Id, lvl));
                        }
                        else if (groundCats.Contains(cid)) groundEls.Add(e.Id);
                        string gk = GroundKind(e, cid);
                        if (gk != null) { groundKind[RevitCompat.Value(e.Id)] = gk; if (cid == floorsCat) groundEls.Add(e.Id); }
                    }
                    catch { }
                }
                // Types, each with the number of elements using it: the selected ones only get
                // a colour applied to them.
                var typCounts = new Dictionary<string, List<ElementId>>();
                foreach (var kv in byType)
                {
                    try
                    {
                        var et = doc.GetElement(RevitCompat.Id(long.Parse(kv.Key))) as ElementType;
                        if (et == null) continue;
                        string dn = typeCat[kv.Key] + "  ·  " + (string.IsNullOrEmpty(et.FamilyName) ? "" : et.FamilyName + " : ") + et.Name;
                        Types.Add(new[] { et.UniqueId, dn, kv.Value.Count.ToString() });
                        typCounts[et.UniqueId] = kv.Value;
                    }
                    catch { }
                }
                // After this line byType is keyed by the type's UniqueId instead of its id value.
                // That matches the first entry of each Types row, which is what the palette's
                // "type:" materials and type colours look up. A type whose element cannot be read
                // as an ElementType drops out of both.
                byType.Clear(); foreach (var kv in typCounts) byType[kv.Key] = kv.Value;
                Types.Sort((a, b) => string.Compare(a[1], b[1], StringComparison.CurrentCultureIgnoreCase));
                try
                {
                    var parts = new Dictionary<string, int>();
                    foreach (string k in groundKind.Values) { int cnt; parts.TryGetValue(k, out cnt); parts[k] = cnt + 1; }
                    var names = new List<string>();
                    foreach (Category c in cats) if (groundCats.Contains(RevitCompat.Value(c.Id))) names.Add(c.Name);
                    Log.Write("diagram: ground categories [" + string.Join(", ", names.ToArray()) + "], " + groundEls.Count + " ground elements, parts: "
                        + string.Join(", ", parts.Select(kv => kv.Key + " " + kv.Value).ToArray()));
                }
                catch { }
            }

            /// <summary>Which ground group (Land, Streets, Footpaths or Water) an element belongs to, read
            /// from its comments, name, subdivision material and type name; null when it is none.</summary>
            private string GroundKind(Element e, long catId)
            {
                try
                {
                    BuiltInCategory roads;
                    bool road = RevitEnums.TryGet<BuiltInCategory>("OST_Roads", out roads) && catId == RevitCompat.Value(new ElementId(roads));
                    if (!(groundCats.Contains(catId) || catId == floorsCat || road)) return null;
                    string words = "";
                    BuiltInParameter bp;
                    if (RevitEnums.TryGet<BuiltInParameter>("ALL_MODEL_INSTANCE_COMMENTS", out bp))
                    {
                        Parameter comments = e.get_Parameter(bp);
                        if (comments != null) words = words + " " + comments.AsString();
                    }
                    bool hosted = false;
                    try
                    {
                        PropertyInfo hostProp = e.GetType().GetProperty("HostTopoId");
                        if (hostProp != null)
                        {
                            var host = hostProp.GetValue(e, null) as ElementId;
                            hosted = host != null && RevitCompat.Real(host);
                        }
                    }
                    catch { }
                    // A floor counts as ground only when its comments say so.
                    if (catId == floorsCat && words.IndexOf("Pelvatra", StringComparison.OrdinalIgnoreCase) < 0) return null;
                    if (!hosted && catId != floorsCat && !road && words.Trim().Length == 0) return null;
                    try { words = words + " " + e.Name; } catch { }
                    try
                    {
                        if (RevitEnums.TryGet<BuiltInParameter>("TOPOSOLID_SUBDIVIDE_MATERIAL", out bp))
                        {
                            Parameter mp = e.get_Parameter(bp);
                            if (mp != null) { Element mat = doc.GetElement(mp.AsElementId()); if (mat != null) words = words + " " + mat.Name; }
                        }
                        ElementId tid = e.GetTypeId();
                        if (RevitCompat.Real(tid)) { Element et = doc.GetElement(tid); if (et != null) words = words + " " + et.Name; }
                    }
                    catch { }
                    string s = words.ToLowerInvariant();
                    if (s.Contains("water") || s.Contains("sea") || s.Contains("lake") || s.Contains("river")) return "Water";
                    if (s.Contains("footpath") || s.Contains("paving") || s.Contains("sidewalk") || s.Contains("pavement") || s.Contains("path")) return "Footpaths";
                    if (road || s.Contains("street") || s.Contains("road") || s.Contains("asphalt")) return "Streets";
                    if (s.Contains("land") || s.Contains("plot") || s.Contains("parcel") || s.Contains("site")) return "Land";
                    return hosted ? "Land" : null;
                }
                catch { return null; }
            }

            /// <summary>An override taken from a material's own properties: its colour, and its surface
            /// and cut patterns where it has them, with palette colours where a pattern has no colour.
            /// Nothing of the material itself is changed.</summary>
            private OverrideGraphicSettings MatOgs(string uid, DiagramPalette p)
            {
                if (string.IsNullOrEmpty(uid)) return null;
                Autodesk.Revit.DB.Material m = null;
                try { m = doc.GetElement(uid) as Autodesk.Revit.DB.Material; } catch { }
                if (m == null) return null;
                var o = new OverrideGraphicSettings();
                RColor mc = null;
                try { mc = m.Color; } catch { }
                // A material without a readable colour takes the buildings colour.
                if (mc == null || !mc.IsValid) mc = R(p.Buildings);
                try
                {
                    ElementId fg = m.SurfaceForegroundPatternId, bg = m.SurfaceBackgroundPatternId;
                    bool solidFg = RevitCompat.Real(fg), solidBg = RevitCompat.Real(bg);
                    // A solid background in the material's colour under whatever pattern it has.
                    if (solid != null) { o.SetSurfaceBackgroundPatternId(solid); o.SetSurfaceBackgroundPatternColor(mc); }
                    if (solidFg)
                    {
                        o.SetSurfaceForegroundPatternId(fg);
                        var fc = m.SurfaceForegroundPatternColor;
                        o.SetSurfaceForegroundPatternColor(fc != null && fc.IsValid ? fc : R(p.Lines));
                        o.SetSurfaceForegroundPatternVisible(true);
                    }
                    else if (solid != null && !solidBg) { o.SetSurfaceForegroundPatternId(solid); o.SetSurfaceForegroundPatternColor(mc); }
                    ElementId cut = m.CutForegroundPatternId;
                    if (RevitCompat.Real(cut))
                    {
                        o.SetCutForegroundPatternId(cut);
                        var cc = m.CutForegroundPatternColor;
                        o.SetCutForegroundPatternColor(cc != null && cc.IsValid ? cc : R(p.Cut));
                    }
                    else if (solid != null) { o.SetCutForegroundPatternId(solid); o.SetCutForegroundPatternColor(mc); }
                }
                catch
                {
                    // If reading the material's patterns fails, a solid fill in its colour is used
                    // instead.
                    if (solid != null) { o.SetSurfaceForegroundPatternId(solid); o.SetSurfaceForegroundPatternColor(mc); }
                }
                o.SetProjectionLineColor(R(p.Lines));
                o.SetCutLineColor(R(p.Cut)); o.SetCutLineWeight(5);
                return o;
            }

            public string Apply(DiagramPalette p)
            {
                var notes = new List<string>();
                if (solid == null) notes.Add(Loc.T("No solid fill pattern in the project: colours use lines only."));

                // Categories: overridden again only when their colours change.
                string kc = string.Join(",", p.Materials.ToArray())
                    + "|" + string.Join("|", new[] { p.Topography, p.Background, p.Buildings, p.Floors, p.Lines, p.Cut, p.CutFill,
                    p.Generic, p.Glass, p.Doors, p.Windows, p.Furniture, p.Columns, p.Mullions, p.Flat.ToString(), p.GlassTransparency.ToString() });
                // kc holds every palette value that affects category overrides, materials
                // included. A change to any of them redoes the display style, the background and
                // all categories. kColours starts null, so the first apply always runs this.
                if (kc != kColours)
                {
                    try { v.DisplayStyle = RevitEnums.Get<DisplayStyle>(p.Flat ? "FlatColors" : "ShadingWithEdges"); }
                    catch (Exception e) { notes.Add("display style: " + e.Message); }
                    SetBackground(v, p, notes);

                    // Categories with no palette entry of their own take the buildings colour.
                    var own = new Dictionary<long, string>(LongKey.Instance); // built-in cat → colour hex; its live key
                    var ownKey = new Dictionary<long, string>(LongKey.Instance);
                    var frames = new HashSet<long>(LongKey.Instance);
                    Action<string, string, string> bic = (n, hex, key) => { BuiltInCategory b; if (RevitEnums.TryGet<BuiltInCategory>(n, out b)) { long cbi = RevitCompat.Value(new ElementId(b)); own[cbi] = hex; ownKey[cbi] = key; } };
                    bic("OST_GenericModel", p.Generic, "Generic");
                    bic("OST_Doors", p.Doors, "Doors");
                    bic("OST_Windows", p.Windows, "Windows");
                    bic("OST_CurtainWallMullions", p.Mullions, "Mullions");
                    foreach (string n in new[] { "OST_Furniture", "OST_FurnitureSystems", "OST_Casework", "OST_SpecialityEquipment",
                          "OST_PlumbingFixtures", "OST_LightingFixtures", "OST_Entourage" })
                        bic(n, p.Furniture, "Furniture");
                    foreach (string n in new[] { "OST_Columns", "OST_StructuralColumns" }) bic(n, p.Columns, "Columns");
                    foreach (string n in new[] { "OST_CurtainWallPanels", "OST_Glass" })
                    { bic(n, p.Glass, "Glass"); BuiltInCategory b; if (RevitEnums.TryGet<BuiltInCategory>(n, out b)) frames.Add(RevitCompat.Value(new ElementId(b))); }
                    // Glass transparency, kept within 0..100.
                    int alpha = System.Math.Max(0, System.Math.Min(100, p.GlassTransparency));
                    foreach (Category c in cats)
                    {
                        try
                        {
                            long cid = RevitCompat.Value(c.Id);
                            // A category's colour is chosen in this order: floors, then ground
                            // categories, then a category with its own palette entry, else the
                            // buildings colour. Ground categories pass null to MatOgs, so they
                            // always take the palette colour, never a chosen material.
                            string color = cid == floorsCat ? p.Floors : groundCats.Contains(cid) ? p.Topography : own.ContainsKey(cid) ? own[cid] : p.Buildings;
                            string key = cid == floorsCat ? "Floors" : groundCats.Contains(cid) ? "Topography" : ownKey.ContainsKey(cid) ? ownKey[cid] : "Buildings";
                            // A material chosen for the group wins over the palette colour.
                            OverrideGraphicSettings o = MatOgs(key == "Topography" ? null : p.MaterialOf(key), p)
                                ?? DiagramViewCommand.Ogs(solid, color, p, own.ContainsKey(cid) && !frames.Contains(cid) ? color : p.CutFill);
                            // Transparency and a glass-coloured cut are set after the override is
                            // built, so they apply to panels and glass even when a material
                            // supplied the override.
                            if (frames.Contains(cid)) { o.SetSurfaceTransparency(alpha); o.SetCutForegroundPatternColor(R(color)); } // a panel face may read as glass
                            v.SetCategoryOverrides(c.Id, o);
                            // Panes, glazing, and similar usually live in their own subcategories,
                            // which get the glass colour and transparency of their own.
                            if (!own.ContainsKey(cid) || c.SubCategories == null) continue;
                            foreach (Category sub in c.SubCategories)
                            {
                                // Only subcategories whose name contains "Glass" get the glass
                                // colour and transparency.
                                if (sub == null || sub.Name.IndexOf("Glass", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                var g = DiagramViewCommand.Ogs(solid, p.Glass, p, p.Glass);
                                g.SetSurfaceTransparency(alpha);
                                try { v.SetCategoryOverrides(sub.Id, g); } catch { }
                            }
                        }
                        catch { }
                    }
                    kColours = kc;
                }

                // Per-element colours: highlighted levels, the ground, and the colour or material
                // chosen for each selected type.
                string hi = string.Join("|", p.Levels.ToArray()) + "|" + p.Land + "|" + p.Streets + "|" + p.Footpaths + "|" + p.Water + "|" + p.Context + "|" + p.GroundHighlight + "|" + p.Highlight + "|" + p.Cut + "|" + p.Lines + "|" + p.CutFill + "|" + string.Join(",", p.TypeColors.ToArray()) + "|" + string.Join(",", p.Materials.ToArray());
                if (hi != kHi)
                {
                    // kHi is null before the first apply. That pass rewrites every element
                    // instance it knows, clearing overrides left on the view from an earlier
                    // session.
                    bool first = kHi == null;
                    var junk = new HashSet<string>(p.Levels);
                    // Keyed by the element id's value.
                    var goal = new Dictionary<long, string>(LongKey.Instance);
                    var instOf = new Dictionary<long, ElementId>(LongKey.Instance);
                    foreach (var kv in byType)
                    {
                        string mid = p.MaterialOf("type:" + kv.Key);
                        string color = mid != null ? "M:" + mid : p.TypeColor(kv.Key);
                        if (color == null) continue; // that type keeps its category's colour
                        foreach (ElementId id in kv.Value) { long k = RevitCompat.Value(id); goal[k] = color; instOf[k] = id; }
                    }
                    // The order sets precedence: type colours first, then floors on chosen levels,
                    // then ground elements. Each later write replaces an earlier one for the same
                    // element.
                    int hl = 0;
                    foreach (KeyValuePair<ElementId, string> f in floorEls)
                    {
                        long k = RevitCompat.Value(f.Key); instOf[k] = f.Key;
                        if (groundKind.ContainsKey(k)) continue;
                        if (junk.Contains(f.Value)) { goal[k] = "H" + p.Highlight; hl++; }
                    }
                    foreach (ElementId id in groundEls)
                    {
                        long k = RevitCompat.Value(id); instOf[k] = id;
                        // With the ground highlight on, every ground element takes the highlight
                        // colour. Otherwise only elements with a known ground group are coloured.
                        if (p.GroundHighlight) goal[k] = "H" + p.Highlight;
                        else
                        {
                            string kind;
                            if (groundKind.TryGetValue(k, out kind))
                            {
                                string gm = p.MaterialOf(kind);
                                // The palette field named after the group is read by reflection,
                                // so DiagramPalette needs public fields called exactly Land,
                                // Streets, Footpaths and Water.
                                goal[k] = gm != null ? "M:" + gm : (string)typeof(DiagramPalette).GetField(kind).GetValue(p);
                            }
                        }
                    }
                    // The cut can change while the selection stays (a different "Cut" swatch), so
                    // cut-style settings are re-created once per edit.
                    string cutStyle = p.Cut + "|" + p.Lines + "|" + p.CutFill;
                    // The cut colours are built into each element's override. When they change,
                    // every element that still wants an override is rewritten, even if its goal
                    // string is unchanged.
                    bool restyle = !first && cutStyle != kHiStyle;
                    kHiStyle = cutStyle;
                    // Every element overridden before OR overridden now, walked once, and only
                    // a difference - or a cut-style rebuild - is recomputed. This pass compares
                    // strings only, so once the selection has settled it costs little per apply.
                    var walk = new HashSet<long>(goal.Keys);
                    foreach (long k in cur.Keys) walk.Add(k);
                    if (first) foreach (long k in instOf.Keys) walk.Add(k); // first pass: reset untouched overrides too
                    foreach (long k in walk)
                    {
                        string want; goal.TryGetValue(k, out want); want = want ?? "";
                        string has; cur.TryGetValue(k, out has); has = has ?? "";
                        // Outside the first pass, an element whose goal equals what was last
                        // applied is skipped, unless a cut restyle is due.
                        if (!first && want == has && !(restyle && want.Length > 0)) continue;
                        ElementId id; if (!instOf.TryGetValue(k, out id)) id = RevitCompat.Id(k);
                        // ovErr lives on the Applier, so only the first three failures across all
                        // applies are logged. A failed element keeps its previous cur entry.
                        try
                        {
                            if (want.Length == 0) v.SetElementOverrides(id, new OverrideGraphicSettings());
                            else if (want.StartsWith("M:")) v.SetElementOverrides(id, MatOgs(want.Substring(2), p)
                                ?? Ogs(solid, p.Buildings, p, p.CutFill));
                            else { string h = want.StartsWith("H") ? want.Substring(1) : want;
                                v.SetElementOverrides(id, Ogs(solid, h, p, want.StartsWith("H") ? h : p.CutFill)); }
                            // cur mirrors what the view now holds. An element reset to no override
                            // leaves it, so later passes stop visiting it.
                            if (want.Length == 0) cur.Remove(k); else cur[k] = want;
                        }
                        catch (Exception e) { if (ovErr++ < 3) Log.Write("diagram element colour: " + e.Message); }
                    }
                    if (junk.Count > 0 && hl == 0) notes.Add(Loc.T("No floors were found on the chosen levels in this view."));
                    kHi = hi;
                }

                // Annotations and datums: levels, grids, section marks, the section box frame and cameras.
                string kh = p.HideAnnotations.ToString();
                // These categories are hidden or shown only when the setting changes. A category
                // this Revit lacks is skipped.
                if (kh != kHide)
                {
                    foreach (string n in new[] { "OST_Levels", "OST_Grids", "OST_SectionBox", "OST_Cameras", "OST_Elev", "OST_Sections" })
                    {
                        BuiltInCategory b; if (RevitEnums.TryGet<BuiltInCategory>(n, out b))
                            try { v.SetCategoryHidden(new ElementId(b), p.HideAnnotations); }
                            catch { }
                    }
                    kHide = kh;
                }

                // Legend: replaced whenever its settings change, so it stays in sync with the levels on show.
                string kl = p.Legend + "|" + string.Join("|", p.Levels.ToArray()) + "|" + p.Text + "|" + p.Highlight + "|" + p.Floors;
                if (kl != kLegend)
                {
                    try
                    {
                        var old = new List<ElementId>();
                        foreach (Element e in new FilteredElementCollector(doc, v.Id).OfClass(typeof(TextNote)).ToElements())
                        {
                            Element t = doc.GetElement(e.GetTypeId());
                            // This prefix must match the text type names created in Legend.
                            if (t != null && t.Name.StartsWith("Pelvatra Diagram - ")) old.Add(e.Id);
                        }
                        if (old.Count > 0) doc.Delete(old);
                    }
                    catch { }
                    // The old legend is deleted before any redraw, so turning the legend off
                    // removes it.
                    if (p.Legend)
                    {
                        try { DiagramViewCommand.Legend(doc, v, p, levels); }
                        catch (Exception e) { notes.Add(Loc.T("The legend could not be added:") + " " + e.Message); Log.Write("diagram legend: " + e); }
                    }
                    kLegend = kl;
                }
                // Messages are joined one per line; the result is null when there is nothing to
                // report.
                return notes.Count > 0 ? string.Join("\n", notes.ToArray()) : null;
            }

            // What was last applied, so an unchanged part is left alone on the next pass.
            private string kColours, kHi, kHiStyle, kHide, kLegend;
            private readonly Dictionary<string, string> typeCat = new Dictionary<string, string>(); // type id → category name
            /// <summary>
            /// Field initialisers run before the constructor body, so this set and typeCat already
            /// exist when the constructor fills them, even though they are declared last.
            /// </summary>
            private readonly HashSet<long> groundCats = new HashSet<long>(LongKey.Instance); // the ground's categories
        }
    }
}
