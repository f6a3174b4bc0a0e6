using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// FURNITURE LIBRARY: the families on this computer by category, one placed where the user
    /// clicks; or a picked room furnished for its use (FurnitureModel's layout), the pieces placed
    /// as furniture families, or as Generic Models where a family cannot be made.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class FurnitureCommand : IExternalCommand
    {
        /// <summary>Feet per metre.</summary>
        const double Ft = 3.280839895013123;

        /// <summary>
        /// Remembered for the session: seeds the next furnish dialog and is replaced only on OK.
        /// </summary>
        private static FurnitureParameters last = new FurnitureParameters();

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return RevitEnums.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            try
            {
                string pick;
                using (FurnitureBrowser b = new FurnitureBrowser())
                {
                    if (b.ShowDialog(RevitOwner.Instance) != DialogResult.OK || string.IsNullOrEmpty(b.Result)) return RevitEnums.Cancelled;
                    pick = b.Result;
                }
                if (pick == FurnitureBrowser.FurnishRoom) return Furnish(uidoc, ref message);
                return Place(uidoc, pick);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return RevitEnums.Cancelled; }
            catch (Exception ex) { message = ex.Message; return RevitEnums.Failed; }
        }

        // ---------------------------------------------------------------- the library

        /// <summary>Loads the family file (or takes the family of that name already loaded) and
        /// places its first type at a picked point, on the view's level.</summary>
        public static Result Place(UIDocument uidoc, string path)
        {
            Document doc = uidoc.Document;
            string name = Path.GetFileNameWithoutExtension(path);
            FamilySymbol sym = null;
            using (Transaction tx = new Transaction(doc, "Pelvatra - load family"))
            {
                Quiet.Apply(tx); tx.Start();
                Family fam;
                // A family already in the project is not loaded again: LoadFamily says false.
                if (!doc.LoadFamily(path, out fam) || fam == null) fam = FamilyNamed(doc, name);
                sym = FirstSymbol(doc, fam);
                tx.Commit();
            }
            if (sym == null) throw new InvalidOperationException("The family " + name + " could not be loaded.");
            XYZ at = FacadeRunner.PickBase(uidoc, "Pelvatra: click where to place " + name);
            Level level = null;
            try { level = uidoc.ActiveView.GenLevel; } catch { }
            using (Transaction tx = new Transaction(doc, "Pelvatra - place " + name))
            {
                Quiet.Apply(tx); tx.Start();
                if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
                if (level != null) doc.Create.NewFamilyInstance(new XYZ(at.X, at.Y, level.Elevation), sym, level, RevitEnums.NonStructural);
                else doc.Create.NewFamilyInstance(at, sym, RevitEnums.NonStructural);
                tx.Commit();
            }
            return RevitEnums.Succeeded;
        }

        static Family FamilyNamed(Document doc, string name)
        {
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Family)).ToElements())
                if (e.Name == name || e.Name == FamilyKit.Sanitize(name)) return (Family)e;
            return null;
        }

        static FamilySymbol FirstSymbol(Document doc, Family fam)
        {
            if (fam == null) return null;
            foreach (ElementId id in fam.GetFamilySymbolIds())
            {
                FamilySymbol fs = doc.GetElement(id) as FamilySymbol;
                if (fs != null) return fs;
            }
            return null;
        }

        // ---------------------------------------------------------------- furnishing a room

        /// <summary>
        /// The selected room, or one picked; its use guessed from its name and size, changed in the
        /// dialog; the layout previewed live and placed on OK.
        /// </summary>
        public static Result Furnish(UIDocument uidoc, ref string message)
        {
            Document doc = uidoc.Document;
            Room room = null;
            try
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    room = doc.GetElement(id) as Room;
                    if (room != null) break;
                }
            }
            catch { room = null; }
            if (room == null)
            {
                Reference r = uidoc.Selection.PickObject(RevitEnums.PickElement, new RoomFilter(), "Pelvatra: click the room to furnish");
                room = r != null ? doc.GetElement(r) as Room : null;
            }
            if (room == null) return RevitEnums.Cancelled;
            RoomShape shape = ShapeOf(doc, room);
            if (shape.Loops.Count == 0)
            {
                MessageBox.Show(RevitOwner.Instance, "This room has no closed boundary. Place it inside walls (or room separation lines) and try again.", "Pelvatra");
                return RevitEnums.Cancelled;
            }
            Level level = doc.GetElement(room.LevelId) as Level;

            // The room's own use is guessed each time; the other settings are the last ones kept.
            FurnitureParameters init = SettingsStore.Deserialize<FurnitureParameters>(SettingsStore.Serialize(last)) ?? new FurnitureParameters();
            init.Kind = FurnitureModel.Guess(shape.Name, shape.Area);
            string info = null;
            using (FurnitureDialog d = new FurnitureDialog(init, shape))
            {
                Result res = LivePreview.Run(uidoc, d, "Pelvatra - furniture",
                    delegate { return SettingsStore.Serialize(d.Result); },
                    delegate { info = Build(doc, shape, level, d.Result); },
                    null, null, null);
                if (res != RevitEnums.Succeeded) return res;
                last = d.Result;
            }
            MessageBox.Show(RevitOwner.Instance, "Furniture placed: " + info, "Pelvatra");
            return RevitEnums.Succeeded;
        }

        /// <summary>Only rooms can be picked.</summary>
        public class RoomFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) { return elem is Room; }
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }

        /// <summary>
        /// A room in plan, in metres: its boundary loops, and the doors and windows in the walls
        /// that bound it, each where it meets the boundary.
        /// </summary>
        public static RoomShape ShapeOf(Document doc, Room room)
        {
            RoomShape s = new RoomShape { Tag = room };
            s.Name = Text(room, BuiltInParameter.ROOM_NAME);
            s.Number = Text(room, BuiltInParameter.ROOM_NUMBER);
            try { Level l = doc.GetElement(room.LevelId) as Level; if (l != null) s.Level = l.Name; } catch { }
            s.Area = room.Area / (Ft * Ft);
            HashSet<long> walls = new HashSet<long>();
            IList<IList<BoundarySegment>> loops = null;
            // An unplaced room throws here; it then has no loops.
            try { loops = room.GetBoundarySegments(new SpatialElementBoundaryOptions()); } catch { }
            if (loops != null)
                foreach (IList<BoundarySegment> segs in loops)
                {
                    List<Pt2> loop = new List<Pt2>();
                    foreach (BoundarySegment bs in segs)
                    {
                        if (bs.ElementId != null) walls.Add(RevitCompat.Value(bs.ElementId));
                        foreach (XYZ pt in bs.GetCurve().Tessellate())
                        {
                            Pt2 q = new Pt2(pt.X / Ft, pt.Y / Ft);
                            // The shared end of two segments is kept once.
                            if (loop.Count == 0 || SketchModel.Dist(loop[loop.Count - 1], q) > 0.01) loop.Add(q);
                        }
                    }
                    if (loop.Count > 2 && SketchModel.Dist(loop[0], loop[loop.Count - 1]) < 0.01) loop.RemoveAt(loop.Count - 1);
                    if (loop.Count >= 3) s.Loops.Add(loop);
                }
            if (s.Loops.Count == 0) return s;
            Openings(doc, s, walls, BuiltInCategory.OST_Doors, new[] { "DOOR_WIDTH", "FAMILY_WIDTH_PARAM" }, 0.9, s.Doors);
            Openings(doc, s, walls, BuiltInCategory.OST_Windows, new[] { "WINDOW_WIDTH", "FAMILY_WIDTH_PARAM" }, 1.2, s.Windows);
            return s;
        }

        static string Text(Element e, BuiltInParameter bip)
        {
            try { Parameter p = e.get_Parameter(bip); return p != null ? (p.AsString() ?? "") : ""; } catch { return ""; }
        }

        /// <summary>The openings of one category hosted by the room's walls and standing within
        /// half a metre of its boundary, moved onto the boundary; width from the instance or its
        /// type, else the fallback.</summary>
        static void Openings(Document doc, RoomShape s, HashSet<long> walls, BuiltInCategory cat, string[] widths, double fallback, List<RoomOpening> into)
        {
            foreach (Element e in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements())
            {
                FamilyInstance fi = e as FamilyInstance;
                LocationPoint lp = e.Location as LocationPoint;
                if (fi == null || lp == null || fi.Host == null || !walls.Contains(RevitCompat.Value(fi.Host.Id))) continue;
                Pt2 p = new Pt2(lp.Point.X / Ft, lp.Point.Y / Ft);
                Pt2 on = p; double best = double.MaxValue;
                foreach (List<Pt2> l in s.Loops)
                    for (int i = 0; i < l.Count; i++)
                    {
                        Pt2 a = l[i], b = l[(i + 1) % l.Count];
                        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
                        double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
                        Pt2 q = new Pt2(a.X + dx * t, a.Y + dy * t);
                        double d = SketchModel.Dist(p, q);
                        if (d < best) { best = d; on = q; }
                    }
                if (best > 0.5) continue;
                double w = 0;
                foreach (string n in widths)
                {
                    BuiltInParameter bip;
                    if (w > 0 || !RevitEnums.TryGet(n, out bip)) continue;
                    w = Length(e, bip);
                    if (w <= 0 && fi.Symbol != null) w = Length(fi.Symbol, bip);
                }
                into.Add(new RoomOpening(on.X, on.Y, w > 0 ? w : fallback));
            }
        }

        /// <summary>A length parameter in metres; 0 when missing.</summary>
        static double Length(Element e, BuiltInParameter bip)
        {
            try { Parameter p = e.get_Parameter(bip); return p != null && p.HasValue ? p.AsDouble() / Ft : 0; } catch { return 0; }
        }

        /// <summary>
        /// Lays the room out and places every piece on the level: one furniture family per kind
        /// and size of piece (reused when already loaded), a Generic Model where the family cannot
        /// be made. Returns what was placed, with the layout's note.
        /// </summary>
        public static string Build(Document doc, RoomShape room, Level level, FurnitureParameters p)
        {
            string note;
            List<FurnPlace> items = FurnitureModel.Layout(room, p, out note);
            double z = level != null ? level.Elevation : 0;
            // The families first, one per key, before the placing transaction.
            Dictionary<string, FamilySymbol> syms = new Dictionary<string, FamilySymbol>();
            foreach (FurnPlace f in items)
            {
                if (syms.ContainsKey(f.FamilyKey)) continue;
                FamilySymbol sym = null;
                try { sym = Symbol(doc, f, p.Palette); }
                catch (Exception ex) { Log.Write("furniture family: " + ex.Message); }
                // A failed family is kept as null so it is not tried again.
                syms[f.FamilyKey] = sym;
            }
            int families = 0, shapes = 0;
            using (Transaction tx = new Transaction(doc, "Pelvatra - furniture"))
            {
                Quiet.Apply(tx); tx.Start();
                foreach (FurnPlace f in items)
                {
                    XYZ at = new XYZ(f.X * Ft, f.Y * Ft, z);
                    try
                    {
                        FamilySymbol sym = syms[f.FamilyKey];
                        if (sym != null)
                        {
                            if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
                            FamilyInstance fi = level != null ? doc.Create.NewFamilyInstance(at, sym, level, RevitEnums.NonStructural)
                                                              : doc.Create.NewFamilyInstance(at, sym, RevitEnums.NonStructural);
                            if (Math.Abs(f.Rot) > 1e-9) ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(at, at.Add(XYZ.BasisZ)), f.Rot);
                            families++;
                        }
                        else if (Shape(doc, f, at)) shapes++;
                    }
                    catch (Exception ex) { Log.Write("furniture piece: " + ex.Message); }
                }
                tx.Commit();
            }
            string s = families + shapes == 0 ? "nothing placed" : (families + shapes) + (families + shapes == 1 ? " piece" : " pieces")
                + (shapes > 0 ? " (" + shapes + " as Generic Models)" : "");
            return s + (string.IsNullOrEmpty(note) ? "" : ". " + note);
        }

        /// <summary>The family of one kind and size of piece in one palette: the one already
        /// loaded under its name, else built from the piece's parts on the Furniture category,
        /// one material parameter per material. Its origin is the piece's centre on the floor.</summary>
        static FamilySymbol Symbol(Document doc, FurnPlace f, int palette)
        {
            string name = "Pelvatra Furniture - " + f.FamilyKey + " - " + FurnitureModel.PaletteNames[Math.Max(0, Math.Min(FurnitureModel.PaletteNames.Length - 1, palette))];
            FamilySymbol found = FirstSymbol(doc, FamilyNamed(doc, name));
            if (found != null) return found;
            Dictionary<string, FamilyKit.Slot> slots = new Dictionary<string, FamilyKit.Slot>();
            foreach (PartSpec part in FurnitureModel.Parts(f.Key, f.W, f.D, f.H))
            {
                FamilyKit.Slot slot;
                if (!slots.TryGetValue(part.Material, out slot))
                    slots[part.Material] = slot = new FamilyKit.Slot("Material - " + part.Material, FurnitureModel.Material(part.Material, palette));
                try { Solid so = ObjectService.Part(part, XYZ.Zero); if (so != null) slot.Solids.Add(so); } catch { }
            }
            int bad;
            Family fam = FamilyKit.Build(doc, false, name, new List<FamilyKit.Slot>(slots.Values), null, "OST_Furniture", out bad);
            return FirstSymbol(doc, fam);
        }

        /// <summary>The piece's parts as one Generic Model direct shape, turned about its centre
        /// and moved onto its spot.</summary>
        static bool Shape(Document doc, FurnPlace f, XYZ at)
        {
            double c = Math.Cos(f.Rot), sn = Math.Sin(f.Rot);
            Transform tr = Transform.Identity;
            tr.BasisX = new XYZ(c, sn, 0);
            tr.BasisY = new XYZ(-sn, c, 0);
            tr.BasisZ = XYZ.BasisZ;
            tr.Origin = at;
            List<GeometryObject> geo = new List<GeometryObject>();
            foreach (PartSpec part in FurnitureModel.Parts(f.Key, f.W, f.D, f.H))
            {
                try { Solid so = ObjectService.Part(part, XYZ.Zero); if (so != null) geo.Add(SolidUtils.CreateTransformed(so, tr)); } catch { }
            }
            if (geo.Count == 0) return false;
            DirectShape ds = DirectShape.CreateElement(doc, new ElementId(RevitEnums.GenericModelCategory));
            ds.SetShape(geo);
            try { ds.Name = f.Name; } catch { }
            return true;
        }
    }
}
