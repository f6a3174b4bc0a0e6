/*
 * Imports a mapped site into a Revit document. FetchGround samples a square height grid over the
 * import box. Build then turns the session's land outline, that grid and the map's ways and nodes
 * into terrain, buildings, streets, water, trees and the project location, trimming everything to
 * the polygon from Region. Build stores the session, ground, clip region, level and ground-height
 * function in static fields that later helpers such as Subdivide, DrapedFloors, GroundLook and the
 * material pickers read, so those helpers depend on Build having run first. Terrain and
 * subdivision calls go through reflection, so the same code runs on Revit with or without
 * Toposolid; street and water areas become terrain subdivisions or, with no terrain, draped shells
 * queued in PendingSurfaces, while buildings are queued as solids in PendingBuildings until
 * BuildingsFamily and SurfacesFamily each turn their queue into one placed family and empty it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Clipper2Lib;
using DB = Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    // Brings an OpenStreetMap site back into Revit: the ground as a Toposolid
    // (or a Toposurface where there is none), streets, paths and water as
    // subdivisions of it or as one family lying on the ground, buildings as
    // one Generic Model family and trees as shapes.
    public static class SiteImport
    {
        /// <summary>
        /// Feet per metre, about 3.2808. Multiplying a metre length by Ft gives Revit's internal
        /// feet, and dividing by it converts back to metres.
        /// </summary>
        private const double Ft = 1.0 / 0.3048;

        /// <summary>
        /// A square grid of ground heights over a plan rectangle in session metres, with N samples
        /// per side running from X0 to X1 and from Y0 to Y1, so one cell is (X1 − X0)/(N − 1) wide.
        /// FetchGround fills it; At, GroundSplit, DrapeInto and the terrain code in Build read it.
        /// </summary>
        public class Ground
        {
            /// <summary>
            /// Plan extents in session-local metres, margin included. At and GroundSplit divide by
            /// X1 − X0 and Y1 − Y0, so both spans must be non-zero.
            /// </summary>
            public double X0, Y0, X1, Y1;
            /// <summary>
            /// Samples per side, between 12 and 36 as FetchGround sets it; Z must hold N × N values
            /// for the index arithmetic in At to stay in range.
            /// </summary>
            public int N;
            public double[] Z;     // metres above sea level
            public double Base;    // the height everything is measured back to
        }

        /// <summary>
        /// Shared state written at the start of Build and read later by helpers that take no
        /// session argument. cur supplies the chosen material names to Pick, curGround feeds
        /// DrapeInto from Subdivide, and clipRegion trims Subdivide's box to the land outline.
        /// </summary>
        private static SiteSession cur;
        private static Ground curGround;
        private static Clipper2Lib.PathsD clipRegion;

        /// <summary>
        /// Default material names, used when the session names no material of its own; Mat creates
        /// them in the project on demand.
        /// </summary>
        public const string WaterName = "Pelvatra - Water (blue)";
        public const string StreetName = "Pelvatra - Asphalt (black)";
        /// <summary>
        /// Level and ground-height function from the latest Build. DrapedFloors reads both; with
        /// curLevel null it makes no floors, and with curGz null it treats the ground as flat at 0.
        /// </summary>
        private static DB.Level curLevel;
        private static Func<double, double, double> curGz;
        /// <summary>
        /// Counts Drape runs in which no vertex moved. Only the first three such runs log a
        /// message, and nothing in this class resets the counter.
        /// </summary>
        private static int dropes;

        /// <summary>
        /// Extruded building solids that Build leaves for BuildingsFamily, which turns them into
        /// one family and empties the list.
        /// </summary>
        public static readonly List<Solid> PendingBuildings = new List<Solid>();

        // kind -> the draped shells lying on the terrain, waiting to become ONE
        // Generic Model family.
        public static readonly Dictionary<string, List<Mesh3>> PendingSurfaces = new Dictionary<string, List<Mesh3>>();

        /// <summary>
        /// Material names for the surfaces family, copied from the session at the start of Build.
        /// An empty string means the default street, paving or water material.
        /// </summary>
        private static string surfStreetMat = "";
        private static string surfPathMat = "";
        private static string surfWaterMat = "";

        /// <summary>
        /// Colours as red, green and blue values for the default water and street materials and for
        /// their render looks.
        /// </summary>
        public static readonly int[] WaterRgb = new int[] { 38, 118, 206 };
        public static readonly int[] StreetRgb = new int[] { 14, 14, 16 };

        /// <summary>
        /// True when the loaded Revit API has a class named Toposolid, found by name through
        /// ApiType rather than referenced at compile time.
        /// </summary>
        public static bool HasToposolid
        {
            get { return ApiType("Toposolid") != null; }
        }

        /// <summary>
        /// Gives the import rectangle: the bounding box of the land outline, widened by
        /// ImportMargin on every side. For land from (0, 0) to (40, 30) with a margin of 20, the
        /// box runs from (−20, −20) to (60, 50). With fewer than three land points it falls back to
        /// a 300 m square centred on the origin.
        /// </summary>
        public static void Box(SiteSession s, out double x0, out double y0, out double x1, out double y1)
        {
            if (s.Land.Count >= 3)
            {
                // Starting from the opposite extremes lets the first point set all four bounds.
                x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
                foreach (var c in s.Land) { x0 = Math.Min(x0, c.X); x1 = Math.Max(x1, c.X); y0 = Math.Min(y0, c.Y); y1 = Math.Max(y1, c.Y); }
                x0 -= s.ImportMargin; y0 -= s.ImportMargin; x1 += s.ImportMargin; y1 += s.ImportMargin;
                return;
            }
            x0 = y0 = -150; x1 = y1 = 150;   // no land yet: the vicinity
        }

        // The land circuit as a polygon, wound counter-clockwise, optionally
        // widened by the margin.
        public static Clipper2Lib.PathsD Region(SiteSession s)
        {
            // A ring needs three points; with fewer, the rectangle from Box stands in for the
            // outline.
            if (s.Land.Count >= 3)
            {
                var path0 = new Clipper2Lib.PathD();
                foreach (var c in s.Land) path0.Add(new Clipper2Lib.PointD(c.X, c.Y));
                // Clipper's Area is negative for a clockwise ring, so this reversal makes the
                // returned outline counter-clockwise whichever way the land was drawn.
                if (Clipper2Lib.Clipper.Area(path0) < 0) path0.Reverse();
                // A margin of 0.01 m or less counts as none, and the ring is returned as it
                // stands.
                if (s.ImportMargin <= 0.01) return new Clipper2Lib.PathsD { path0 };
                // the offset leaves sharp spikes where a corner sticks out; the
                // simplify pass removes them
                var infl = Clipper2Lib.Clipper.InflatePaths(new Clipper2Lib.PathsD { path0 }, s.ImportMargin,
                    Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 4.0, 3, 0.0);
                // Simplifying drops vertices lying within 0.05 m of the line through their
                // neighbours; true marks the paths as closed rings.
                return Clipper2Lib.Clipper.SimplifyPaths(infl, 0.05, true);
            }
            double x0, y0, x1, y1;
            Box(s, out x0, out y0, out x1, out y1);
            // The fallback is one counter-clockwise rectangle with corners (x0, y0), (x1, y0),
            // (x1, y1), (x0, y1).
            return new Clipper2Lib.PathsD { new Clipper2Lib.PathD {
                new Clipper2Lib.PointD(x0, y0), new Clipper2Lib.PointD(x1, y0), new Clipper2Lib.PointD(x1, y1), new Clipper2Lib.PointD(x0, y1) } };
        }

        // Point-in-polygon over all rings (even-odd between rings).
        private static bool InRegion(Clipper2Lib.PathsD region, Pt2 q)
        {
            bool inside = false;
            foreach (Clipper2Lib.PathD ring in region)
            {
                // A standard ray-crossing test per ring: c flips each time a horizontal ray
                // running right from q crosses an edge of the ring.
                int count = ring.Count; bool c = false; int j = count - 1;
                for (int i = 0; i < count; j = i++)
                {
                    // The first test keeps only edges that span q.Y, which also excludes
                    // horizontal edges and so a division by zero; the second asks whether the
                    // crossing lies to the right of q.
                    if ((ring[i].y > q.Y) != (ring[j].y > q.Y) &&
                        q.X < (ring[j].x - ring[i].x) * (q.Y - ring[i].y) / (ring[j].y - ring[i].y) + ring[i].x) c = !c;
                }
                // A point inside an outer ring and inside one of its holes flips twice and ends up
                // outside.
                if (c) inside = !inside;
            }
            return inside;
        }

        // Parts of an open LINE that lie INSIDE the circuit.
        private static List<List<Pt2>> ClipLine(List<Pt2> line, Clipper2Lib.PathsD region)
        {
            var runs = new List<List<Pt2>>();
            if (line.Count < 2) return runs;
            // ClipperD with precision 3 works to three decimals internally, the millimetre on
            // these metre coordinates.
            var c = new Clipper2Lib.ClipperD(3);
            var sub = new Clipper2Lib.PathD();
            foreach (var p in line) sub.Add(new Clipper2Lib.PointD(p.X, p.Y));
            // The line goes in as an open subject, so the intersection returns cut polylines in
            // the open result rather than areas; the closed result stays empty and is ignored.
            c.AddOpenSubject(new Clipper2Lib.PathsD { sub });
            c.AddClip(region);
            var closed = new Clipper2Lib.PathsD();
            var open = new Clipper2Lib.PathsD();
            c.Execute(Clipper2Lib.ClipType.Intersection, Clipper2Lib.FillRule.NonZero, closed, open);
            foreach (var p in open)
            {
                // Clipping can leave single points where the line only touches the boundary; those
                // are dropped, since a run needs two points.
                if (p.Count < 2) continue;
                var pl = new List<Pt2>();
                foreach (var q in p) pl.Add(new Pt2(q.x, q.y));
                runs.Add(pl);
            }
            return runs;
        }

        /// <summary>
        /// Samples ground heights over the import box from Box. The grid density follows the box's
        /// longer side at about one sample per 10 m, held between 12 and 36 per side: a 300 m box
        /// gives round(30) + 1 = 31, an 80 m box gives 9 and is raised to 12, and a 500 m box gives
        /// 51 and is capped at 36. SiteFetch.Grid fills Z and reports progress.
        /// </summary>
        public static Ground FetchGround(SiteSession s, Action<double> progress)
        {
            double x0, y0, x1, y1;
            Box(s, out x0, out y0, out x1, out y1);
            double span = Math.Max(x1 - x0, y1 - y0);
            int n = Math.Max(12, Math.Min(36, (int)Math.Round(span / 10.0) + 1));
            var g = new Ground { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, N = n };
            g.Z = SiteFetch.Grid(s.Lat0, s.Lon0, x0, y0, x1, y1, n, progress);
            double low = double.MaxValue;
            foreach (double z in g.Z)
            {
                if (!double.IsNaN(z)) low = Math.Min(low, z);
            }
            // With real heights the base is 0 and heights stay above sea level; otherwise the
            // lowest valid sample becomes the zero, so the terrain starts at the level. NaN
            // samples are ignored in finding it.
            g.Base = s.RealHeights ? 0 : low;
            return g;
        }

        // Bilinear height of the ground grid, relative to its base.
        public static double At(Ground g, double x, double y)
        {
            // Maps x and y to fractional grid indices. With X0 = −150, X1 = 150 and N = 31, x = 5
            // gives fx = 155/300 × 30 = 15.5, which is column 15 with tx = 0.5.
            double fx = (x - g.X0) / (g.X1 - g.X0) * (g.N - 1);
            double fy = (y - g.Y0) / (g.Y1 - g.Y0) * (g.N - 1);
            // Clamping to N − 1.001 keeps i + 1 and j + 1 inside the grid, so points outside the
            // box take the height at the nearest edge cell.
            fx = Math.Max(0, Math.Min(g.N - 1.001, fx));
            fy = Math.Max(0, Math.Min(g.N - 1.001, fy));
            int i = (int)fx;
            int j = (int)fy;
            double tx = fx - i;
            double ty = fy - j;
            // Z is row-major with rows along Y: the sample for row j and column i is Z[j·N + i].
            // A NaN sample takes the mean of the cell's valid corners; with none valid the
            // ground lies at the base.
            double z00 = g.Z[j * g.N + i];
            double z10 = g.Z[j * g.N + i + 1];
            double z01 = g.Z[(j + 1) * g.N + i];
            double z11 = g.Z[(j + 1) * g.N + i + 1];
            if (!FillMissing(ref z00, ref z10, ref z11, ref z01)) return 0;
            // Blends along x on both rows first, then along y; the base is subtracted last so the
            // result is relative to it.
            return (z00 * (1 - tx) + z10 * tx) * (1 - ty) + (z01 * (1 - tx) + z11 * tx) * ty - g.Base;
        }

        /// <summary>
        /// Finds a Revit API element class by its short name through reflection, so classes such as
        /// Toposolid or TopographySurface are used only where the running Revit has them. It tries
        /// the DB and DB.Architecture namespaces first, then scans every type in the assembly for a
        /// public Element subclass of that name, and returns null when there is none.
        /// </summary>
        private static System.Type ApiType(string name)
        {
            Assembly asm = typeof(DB.Element).Assembly;
            System.Type t = asm.GetType("Autodesk.Revit.DB." + name) ?? asm.GetType("Autodesk.Revit.DB.Architecture." + name);
            if (t != null) return t;
            foreach (System.Type c in asm.GetTypes())
            {
                if (c.Name == name && c.IsPublic && typeof(DB.Element).IsAssignableFrom(c)) return c;
            }
            return null;
        }

        /// <summary>
        /// Removes points that share a plan position once X and Y, in feet, are rounded to the
        /// nearest 1/20, keeping the first point of each position. Points at (10.01, 5) and (10.02,
        /// 5) both give the key "200,100", so the second is dropped whatever its height. The order
        /// in which callers add points therefore decides which height a shared position keeps.
        /// </summary>
        private static List<DB.XYZ> Unique(List<DB.XYZ> pts)
        {
            var seen = new HashSet<string>();
            var result = new List<DB.XYZ>();
            foreach (DB.XYZ p in pts)
            {
                if (seen.Add(Math.Round(p.X * 20).ToString() + "," + Math.Round(p.Y * 20).ToString())) result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Turns PendingBuildings into one Generic Model family with a single Building Material
        /// parameter, places it at the origin in its own transaction and tags the instance with a
        /// comment. Returns a message for the user, or null when there is nothing to build, the
        /// family could not be made, or anything throws. The finally block empties the list in
        /// every case, so a second call finds nothing left.
        /// </summary>
        public static string BuildingsFamily(DB.Document doc, string chosenMaterial)
        {
            if (PendingBuildings.Count == 0) return null;

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // A chosen material name wins over the default; the catalog entry with that name
                // supplies its colour, and a new entry in a light default colour covers names the
                // catalog lacks.
                string matName = string.IsNullOrEmpty(chosenMaterial) ? "Pelvatra - Context White" : chosenMaterial;
                MaterialInfo info = MaterialCatalog.FindPelvatra(matName) ?? new MaterialInfo(matName, 238, 235, 228, false);
                // One slot means one material parameter shared by every building solid in the
                // family.
                var slot = new FamilyKit.Slot("Building Material", info) { Merge = false, Native = false };
                slot.Solids.AddRange(PendingBuildings);
                int left;
                // left receives how many solids FamilyKit.Build left out; it is only reported in
                // the log line.
                DB.Family fam = FamilyKit.Build(doc, false, "Pelvatra Context Buildings - " + FamilyKit.Stamp(),
                    new List<FamilyKit.Slot> { slot }, (List<FamilyKit.VoidLoop>)null, (string)null, out left);
                if (fam == null) return null;
                using (var t = new DB.Transaction(doc, "Pelvatra - buildings around"))
                {
                    Quiet.Apply(t);
                    t.Start();
                    DB.FamilyInstance inst = FamilyKit.PlaceAtOrigin(doc, fam);
                    try
                    {
                        DB.BuiltInParameter bip;
                        // The comment parameter is looked up by name through RevitEnums, and a
                        // failure in setting it is swallowed so the placed family is still
                        // committed.
                        if (RevitEnums.TryGet<DB.BuiltInParameter>("ALL_MODEL_INSTANCE_COMMENTS", out bip))
                            inst.get_Parameter(bip)?.Set("Pelvatra map buildings");
                    }
                    catch { }
                    t.Commit();
                }
                Log.Write("site timing: " + PendingBuildings.Count.ToString() + " buildings as a Generic Model family in " +
                    sw.ElapsedMilliseconds.ToString() + " ms" + (left > 0 ? " (" + left.ToString() + " left out)" : ""));
                // The count is read before the finally block clears the list.
                return PendingBuildings.Count.ToString() + " buildings around as one Generic Model family (change their look: select, Edit Type, Building Material)";
            }
            catch (Exception ex)
            {
                Log.Write("site buildings family: " + SiteFetch.Deep(ex));
                return null;
            }
            finally
            {
                PendingBuildings.Clear();
            }
        }

        /// <summary>
        /// Ensures the default street material with its colour forced onto it and gives it a
        /// low-gloss render look with gloss 0.05.
        /// </summary>
        private static DB.ElementId AsphaltMat(DB.Document doc)
        {
            DB.ElementId id = Mat(doc, StreetName, StreetRgb[0], StreetRgb[1], StreetRgb[2], true);
            Look(doc, id, StreetRgb, 0.05);
            return id;
        }

        /// <summary>
        /// Applies a render look in the given colour and gloss to a material. An invalid id is
        /// skipped, and a failure is only logged, so the material stays usable as it is.
        /// </summary>
        private static void Look(DB.Document doc, DB.ElementId id, int[] rgb, double gloss)
        {
            try
            {
                if (id != null && id != DB.ElementId.InvalidElementId)
                    TextureKit.ApplyLook(doc, id, new MaterialInfo("", (byte)rgb[0], (byte)rgb[1], (byte)rgb[2], true) { Gloss = gloss });
            }
            catch (Exception ex)
            {
                Log.Write("site material look: " + ex.Message);
            }
        }

        /// <summary>
        /// Describes a named material for the surfaces family. A project material with that exact
        /// name wins and keeps its own colour and transparency; otherwise the catalog entry is
        /// used; otherwise a new entry with the given colour and transparency, named with a default
        /// when the name is empty.
        /// </summary>
        private static MaterialInfo InfoOf(DB.Document doc, string name, int r, int g, int b, int transparency)
        {
            if (!string.IsNullOrEmpty(name))
            {
                try
                {
                    // A failing project lookup is swallowed, and the catalog and new-entry
                    // fallbacks still apply.
                    foreach (DB.Element el in new DB.FilteredElementCollector(doc).OfClass(typeof(DB.Material)).ToElements())
                    {
                        if (el.Name == name)
                        {
                            var m = (DB.Material)el;
                            return new MaterialInfo(name, m.Color.Red, m.Color.Green, m.Color.Blue, false) { InProject = true, Transparency = m.Transparency };
                        }
                    }
                }
                catch { }
            }
            MaterialInfo info = !string.IsNullOrEmpty(name) ? MaterialCatalog.FindPelvatra(name) : null;
            if (info == null)
            {
                info = new MaterialInfo(string.IsNullOrEmpty(name) ? "Pelvatra - Surface" : name, (byte)r, (byte)g, (byte)b, true);
                info.Transparency = transparency;
            }
            return info;
        }

        /// <summary>
        /// Builds one Generic Model family from the draped shells in PendingSurfaces, with one
        /// material slot each for water, street and path in that order, places it at the origin and
        /// returns the names of the slots it made. A kind with no meshes, or whose meshes yield no
        /// solids, gets no slot; with no slots, no family or an exception the result is null. The
        /// finally block empties PendingSurfaces either way.
        /// </summary>
        public static string SurfacesFamily(DB.Document doc)
        {
            if (PendingSurfaces.Count == 0) return null;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var slots = new List<FamilyKit.Slot>();
                int lost = 0;
                int tiles = 0;
                // Each pair holds the PendingSurfaces key and the name of the type parameter that
                // will carry that kind's material.
                foreach (string[] kind in new string[][] {
                    new string[] { "water", "Water Material" },
                    new string[] { "street", "Street Material" },
                    new string[] { "path", "Path Material" } })
                {
                    List<Mesh3> meshes;
                    if (!PendingSurfaces.TryGetValue(kind[0], out meshes) || meshes.Count == 0) continue;
                    MaterialInfo info;
                    if (kind[0] == "water")
                    {
                        // A chosen water material is described through InfoOf with transparency 15
                        // as its fallback; without a choice, a new blue entry with transparency 15
                        // and kind water is made.
                        if (!string.IsNullOrEmpty(surfWaterMat))
                            info = InfoOf(doc, surfWaterMat, WaterRgb[0], WaterRgb[1], WaterRgb[2], 15);
                        else
                        {
                            info = new MaterialInfo(WaterName, (byte)WaterRgb[0], (byte)WaterRgb[1], (byte)WaterRgb[2], true);
                            info.Transparency = 15;
                            info.Kind = "water";
                        }
                    }
                    else if (kind[0] == "street")
                    {
                        // A chosen street material goes through InfoOf without transparency;
                        // otherwise a new dark entry with kind asphalt and gloss 0.05 matches the
                        // look AsphaltMat gives.
                        if (!string.IsNullOrEmpty(surfStreetMat))
                            info = InfoOf(doc, surfStreetMat, StreetRgb[0], StreetRgb[1], StreetRgb[2], 0);
                        else
                        {
                            info = new MaterialInfo(StreetName, (byte)StreetRgb[0], (byte)StreetRgb[1], (byte)StreetRgb[2], true);
                            info.Kind = "asphalt";
                            info.Gloss = 0.05;
                        }
                    }
                    else
                    {
                        // Paths fall back to a paving entry in a light stone colour, or to the
                        // chosen material through InfoOf.
                        info = string.IsNullOrEmpty(surfPathMat) ? new MaterialInfo("Pelvatra - Paving", 196, 188, 174, true) : InfoOf(doc, surfPathMat, 196, 188, 174, 0);
                    }
                    var slot = new FamilyKit.Slot(kind[1], info) { Merge = false, Native = false };
                    foreach (Mesh3 m in meshes)
                    {
                        // MeshSolids turns each shell into solids and adds to lost the pieces it
                        // could not convert; each mesh counts as one tile in the log.
                        slot.Solids.AddRange(OrganicService.MeshSolids(m, DB.XYZ.Zero, ref lost));
                        tiles++;
                    }
                    if (slot.Solids.Count > 0) slots.Add(slot);
                }
                if (slots.Count == 0) return null;
                int left;
                DB.Family fam = FamilyKit.Build(doc, false, "Pelvatra Site Surfaces - " + FamilyKit.Stamp(), slots,
                    (List<FamilyKit.VoidLoop>)null, (string)null, out left);
                if (fam == null) return null;
                using (var t = new DB.Transaction(doc, "Pelvatra - streets and water on the ground"))
                {
                    Quiet.Apply(t);
                    t.Start();
                    DB.FamilyInstance inst = FamilyKit.PlaceAtOrigin(doc, fam);
                    try
                    {
                        DB.BuiltInParameter bip;
                        if (RevitEnums.TryGet<DB.BuiltInParameter>("ALL_MODEL_INSTANCE_COMMENTS", out bip))
                            inst.get_Parameter(bip)?.Set("Pelvatra map surfaces");
                    }
                    catch { }
                    t.Commit();
                }
                // The log adds up the solids lost here and the solids FamilyKit.Build left out.
                Log.Write("site timing: surfaces (" + string.Join(", ", PendingSurfaces.Keys.ToArray()) + ") " + tiles.ToString() +
                    " tiles as a Generic Model family in " + sw.ElapsedMilliseconds.ToString() + " ms" +
                    (lost + left <= 0 ? "" : " (" + (lost + left).ToString() + " left out)"));
                var names = new List<string>();
                foreach (FamilyKit.Slot slot in slots) names.Add(slot.ParamName);
                return "Streets / water on the ground as one Generic Model family (select it, Edit Type: " + string.Join(", ", names.ToArray()) + ")";
            }
            catch (Exception ex)
            {
                Log.Write("site surfaces family: " + SiteFetch.Deep(ex));
                return null;
            }
            finally
            {
                PendingSurfaces.Clear();
            }
        }

        // Lays the area on the ground in 250 m tiles: each a shell whose top follows
        // the higher and whose bottom the lower split of every terrain cell.
        public static int DrapeInto(string kind, Clipper2Lib.PathsD area, Ground g, double thick, Func<double, double, double, DB.XYZ> X)
        {
            // A null or empty area drapes nothing and returns 0 tiles.
            if (area == null || area.Count == 0) return 0;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (Clipper2Lib.PathD ring in area)
            {
                foreach (Clipper2Lib.PointD p in ring)
                {
                    minX = Math.Min(minX, p.x); maxX = Math.Max(maxX, p.x);
                    minY = Math.Min(minY, p.y); maxY = Math.Max(maxY, p.y);
                }
            }
            // Rings without points leave minX above maxX, so there is nothing to drape.
            if (minX > maxX) return 0;
            // The shell samples the ground at about one grid cell, never finer than 2 m, or every
            // 40 m without a ground grid: a 300 m grid with N = 31 gives 10 m.
            double step = g != null && g.N > 1 ? Math.Max(2.0, (g.X1 - g.X0) / (g.N - 1)) : 40.0;
            // Shell coordinates are taken relative to the grid's lower corner and shifted back
            // afterwards; Gs adds the offset again before asking GroundSplit for a height.
            double ox = g != null ? g.X0 : 0;
            double oy = g != null ? g.Y0 : 0;
            Func<double, double, bool, double> Gs = (x, y, high) => GroundSplit(g, x + ox, y + oy, high);
            List<Mesh3> list;
            // Shells are appended under the kind key, so several calls for the same kind collect
            // into one list until SurfacesFamily takes it.
            if (!PendingSurfaces.TryGetValue(kind, out list))
            {
                list = new List<Mesh3>();
                PendingSurfaces[kind] = list;
            }
            int made = 0;
            // Tiles are aligned to multiples of 250 m: minX = −160 starts at floor(−0.64) × 250 =
            // −250, and further tiles follow at 0 and 250 while they start below maxX.
            for (double tx = Math.Floor(minX / 250.0) * 250.0; tx < maxX; tx += 250.0)
            {
                for (double ty = Math.Floor(minY / 250.0) * 250.0; ty < maxY; ty += 250.0)
                {
                    var tile = new Clipper2Lib.PathsD { new Clipper2Lib.PathD {
                        new Clipper2Lib.PointD(tx, ty), new Clipper2Lib.PointD(tx + 250.0, ty),
                        new Clipper2Lib.PointD(tx + 250.0, ty + 250.0), new Clipper2Lib.PointD(tx, ty + 250.0) } };
                    // Cutting the area by the tile keeps each shell bounded in size; tiles the
                    // area does not reach are skipped.
                    Clipper2Lib.PathsD part = Clipper2Lib.Clipper.Intersect(area, tile, Clipper2Lib.FillRule.NonZero, 3);
                    if (part.Count == 0) continue;
                    var rings = new List<List<Pt2>>();
                    foreach (Clipper2Lib.PathD t in part)
                    {
                        // Rings under three points or under 0.05 m² are slivers left by the cut
                        // and are dropped.
                        if (t.Count < 3 || Math.Abs(Clipper2Lib.Clipper.Area(t)) < 0.05) continue;
                        var ring = new List<Pt2>(t.Count);
                        foreach (Clipper2Lib.PointD v in t) ring.Add(new Pt2(v.x - ox, v.y - oy));
                        rings.Add(ring);
                    }
                    if (rings.Count == 0) continue;
                    Mesh3 shell;
                    try
                    {
                        // The top follows the higher triangle split plus the thickness and the
                        // bottom the lower split minus 0.05 m, so the shell straddles the ground
                        // whichever way a cell's triangles run. The remaining arguments go to
                        // HeightField.Shell as they stand.
                        shell = HeightField.Shell(rings,
                            new Func<double, double, double>((x, y) => Gs(x, y, true) + thick),
                            new Func<double, double, double>((x, y) => Gs(x, y, false) - 0.05),
                            thick, step, 0.0, 4000, true, 0.5);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("site " + kind + " tile: " + ex.Message);
                        continue;
                    }
                    // A shell without faces adds nothing and does not count as a tile.
                    if (shell.F.Count == 0) continue;
                    for (int i = 0; i < shell.V.Count; i++)
                    {
                        // X turns local metres into rotated, shifted project feet; dividing by Ft
                        // keeps the vertex in metres, but now in the project's orientation and
                        // position.
                        DB.XYZ p = X(shell.V[i].X + ox, shell.V[i].Y + oy, shell.V[i].Z);
                        shell.V[i] = new P3(p.X / Ft, p.Y / Ft, p.Z / Ft);
                    }
                    list.Add(shell);
                    made++;
                }
            }
            return made;
        }

        // Height of the ground inside one grid cell, taking the higher or the lower
        // of the two ways the cell can be split into triangles.
        public static double GroundSplit(Ground g, double x, double y, bool high)
        {
            if (g == null) return 0;
            double fx = (x - g.X0) / (g.X1 - g.X0) * (g.N - 1);
            double fy = (y - g.Y0) / (g.Y1 - g.Y0) * (g.N - 1);
            fx = Math.Max(0, Math.Min(g.N - 1.001, fx));
            fy = Math.Max(0, Math.Min(g.N - 1.001, fy));
            int i = (int)fx;
            int j = (int)fy;
            double tx = fx - i;
            double ty = fy - j;
            double z00 = g.Z[j * g.N + i];
            double z10 = g.Z[j * g.N + i + 1];
            double z11 = g.Z[(j + 1) * g.N + i + 1];
            double z01 = g.Z[(j + 1) * g.N + i];
            // With a corner missing, the mean of the valid corners stands in for it; with none
            // valid the ground lies at the base.
            if (!FillMissing(ref z00, ref z10, ref z11, ref z01)) return 0;
            // a uses the diagonal from corner 00 to 11 and b the diagonal from 01 to 10; each
            // picks the triangle holding (tx, ty) and interpolates its plane. With z00 = z10 = z01
            // = 0, z11 = 2 and tx = ty = 0.5, a gives 1 and b gives 0, so high returns 1 and low
            // returns 0.
            double a = tx >= ty ? z00 + (z10 - z00) * tx + (z11 - z10) * ty : z00 + (z11 - z01) * tx + (z01 - z00) * ty;
            double b = tx + ty <= 1 ? z00 + (z10 - z00) * tx + (z01 - z00) * ty : z11 + (z01 - z11) * (1 - tx) + (z10 - z11) * (1 - ty);
            return (high ? Math.Max(a, b) : Math.Min(a, b)) - g.Base;
        }

        // Puts the mean of the valid corners in place of NaN ones; false when none is valid.
        private static bool FillMissing(ref double z00, ref double z10, ref double z11, ref double z01)
        {
            double sum = 0;
            int cnt = 0;
            foreach (double z in new double[] { z00, z10, z11, z01 })
            {
                if (!double.IsNaN(z)) { sum += z; cnt++; }
            }
            if (cnt == 0) return false;
            // With z00 = NaN and the other corners at 10, 12 and 14, fill is 12 and z00 becomes
            // 12.
            double fill = sum / cnt;
            if (double.IsNaN(z00)) z00 = fill;
            if (double.IsNaN(z10)) z10 = fill;
            if (double.IsNaN(z11)) z11 = fill;
            if (double.IsNaN(z01)) z01 = fill;
            return true;
        }

        /// <summary>
        /// True when the land outline is still exactly the one the user picked: the same point
        /// count and every point within 1e-6 m. Only then does Build place the scene at the picked
        /// point LandAt.
        /// </summary>
        private static bool PickedHere(SiteSession s)
        {
            if (s.LandPicked == null || s.LandPicked.Count != s.Land.Count) return false;
            for (int i = 0; i < s.Land.Count; i++)
            {
                if (Math.Abs(s.Land[i].X - s.LandPicked[i].X) > 1e-06 || Math.Abs(s.Land[i].Y - s.LandPicked[i].Y) > 1e-06) return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the whole import in the given document and returns the summary lines joined by
        /// newlines. It first records the session, ground, clip region, level and height function
        /// in the static fields the later helpers read, and empties PendingSurfaces. Terrain, land
        /// outline, map data (buildings, roads, trees, water) and project location follow in that
        /// order, each gated by its session flag. Progress callbacks that throw are ignored.
        /// </summary>
        public static string Build(DB.Document doc, SiteSession s, Ground g, DB.Level lv, Action<double, string> progress = null)
        {
            cur = s; curGround = g;
            PendingSurfaces.Clear();
            // Null material names become empty strings, which the surface code reads as no choice
            // made.
            surfStreetMat = s.MatStreet ?? ""; surfPathMat = s.MatPath ?? ""; surfWaterMat = s.MatWater ?? "";
            Action<double, string> report = (f, t) =>
            {
                if (progress != null)
                {
                    try { progress(f, t); } catch { }
                }
            };
            report(0.02, "The terrain with its ground levels...");
            var log = new List<string>();
            DB.Element terrain = null;
            // lz, the level's elevation in feet, is the zero for every height the X function
            // produces; without a level it is 0.
            double lz = lv != null ? lv.ProjectElevation : 0;
            // the scene goes where the boundary is, round the point the user picked
            Pt2 centre = s.Land.Count >= 3 ? SketchModel.Centroid(s.Land) : new Pt2(0, 0);
            Pt2 anchor = PickedHere(s) ? s.LandAt : new Pt2(0, 0);
            // North turns the map; cn and sn are its cosine and sine, shared by X and Back.
            double cn = Math.Cos(s.North);
            double sn = Math.Sin(s.North);
            // Maps session metres to project feet: shift so the land centroid is the origin,
            // rotate by North, add the anchor, scale by Ft and stack z on the level. With North =
            // 0, centre (100, 50) and anchor (0, 0), the point (110, 50, 2) becomes (32.81, 0, lz
            // + 6.56).
            Func<double, double, double, DB.XYZ> X = (x, y, z) =>
            {
                double lx = x - centre.X;
                double ly = y - centre.Y;
                return new DB.XYZ((lx * cn + ly * sn + anchor.X) * Ft, (-lx * sn + ly * cn + anchor.Y) * Ft, lz + z * Ft);
            };
            // The plan inverse of X, from project feet back to session metres: it removes the
            // anchor, undoes the rotation and restores the centroid shift; height plays no part.
            Func<double, double, Pt2> Back = (xf, yf) =>
            {
                double u = xf / Ft - anchor.X;
                double v = yf / Ft - anchor.Y;
                return new Pt2(u * cn - v * sn + centre.X, u * sn + v * cn + centre.Y);
            };
            Clipper2Lib.PathsD region = Region(s);
            // Kept in the static field for Subdivide, which trims the street and water areas to
            // it.
            clipRegion = region;

            if (s.ImportTerrain && g != null)
            {
                // Grid points in project coordinates, row r along Y and column c along X as in the
                // Z layout, with heights relative to the base; NaN samples are left out.
                var grid = new List<DB.XYZ>();
                for (int r = 0; r < g.N; r++)
                {
                    for (int c = 0; c < g.N; c++)
                    {
                        double x = g.X0 + (g.X1 - g.X0) * c / (g.N - 1);
                        double y = g.Y0 + (g.Y1 - g.Y0) * r / (g.N - 1);
                        double z = g.Z[r * g.N + c];
                        if (!double.IsNaN(z)) grid.Add(X(x, y, z - g.Base));
                    }
                }
                string made = "";
                System.Type solidType = ApiType("Toposolid");
                if (solidType != null)
                {
                    try
                    {
                        // The Create overload with five parameters whose second is generic is
                        // taken to be (document, curve loops, points, type id, level id), matching
                        // the Invoke below.
                        MethodInfo create = null;
                        foreach (MethodInfo m in solidType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                        {
                            if (m.Name == "Create" && m.GetParameters().Length == 5 && m.GetParameters()[1].ParameterType.IsGenericType)
                            {
                                create = m;
                                break;
                            }
                        }
                        DB.ElementId typeId = null;
                        // The first ToposolidType in the project is used; with none, the
                        // document's default type for that element type group is asked for through
                        // reflection.
                        foreach (DB.Element el in new DB.FilteredElementCollector(doc).WhereElementIsElementType().ToElements())
                        {
                            if (el.GetType().Name == "ToposolidType")
                            {
                                typeId = el.Id;
                                break;
                            }
                        }
                        if (typeId == null)
                        {
                            try
                            {
                                System.Type groupType = typeof(DB.Element).Assembly.GetType("Autodesk.Revit.DB.ElementTypeGroup");
                                object group = Enum.Parse(groupType, "ToposolidType");
                                var def = doc.GetType().GetMethod("GetDefaultElementTypeId", new System.Type[] { groupType }).Invoke(doc, new object[] { group }) as DB.ElementId;
                                if (def != null && RevitCompat.Real(def)) typeId = def;
                            }
                            catch (Exception ex)
                            {
                                Log.Write("site toposolid type: " + SiteFetch.Deep(ex));
                            }
                        }
                        // The missing requirement is logged by name, and the Toposurface branch
                        // below takes over because terrain stays null.
                        if (create == null || typeId == null || lv == null)
                        {
                            Log.Write("site terrain: no Toposolid made (" + (create == null ? "no Create method" : typeId == null ? "this project has no Toposolid type" : "no level") + ")");
                        }
                        if (create != null && typeId != null && lv != null)
                        {
                            // The boundary loops lie flat at the level elevation; the ground shape
                            // comes from the points.
                            var loops = new List<DB.CurveLoop>();
                            var pts = new List<DB.XYZ>();
                            foreach (Clipper2Lib.PathD ring in region)
                            {
                                // Rings of 1 m² or less give no loop, and so do clockwise holes,
                                // whose Clipper area is negative.
                                if (Clipper2Lib.Clipper.Area(ring) <= 1) continue;
                                var loop = new DB.CurveLoop();
                                for (int i = 0; i < ring.Count; i++)
                                {
                                    Clipper2Lib.PointD p0 = ring[i];
                                    Clipper2Lib.PointD p1 = ring[(i + 1) % ring.Count];
                                    DB.XYZ a = X(p0.x, p0.y, 0);
                                    DB.XYZ b = X(p1.x, p1.y, 0);
                                    a = new DB.XYZ(a.X, a.Y, lz);
                                    b = new DB.XYZ(b.X, b.Y, lz);
                                    // Edges shorter than 0.01 ft are skipped so near-duplicate
                                    // ring points make no line.
                                    if (a.DistanceTo(b) < 0.01) continue;
                                    loop.Append(DB.Line.CreateBound(a, b));
                                    double len = Math.Sqrt((p1.x - p0.x) * (p1.x - p0.x) + (p1.y - p0.y) * (p1.y - p0.y));
                                    // Boundary heights are sampled along each edge about one grid
                                    // cell apart, never closer than 3 m: a 40 m edge on a 10 m
                                    // grid gets points at 0, 10, 20 and 30 m, and the end point
                                    // comes as the next edge's start.
                                    int steps = Math.Max(1, (int)Math.Ceiling(len / Math.Max(3.0, (g.X1 - g.X0) / (g.N - 1))));
                                    for (int k = 0; k < steps; k++)
                                    {
                                        double t = (double)k / steps;
                                        double x = p0.x + (p1.x - p0.x) * t;
                                        double y = p0.y + (p1.y - p0.y) * t;
                                        pts.Add(X(x, y, At(g, x, y)));
                                    }
                                }
                                loops.Add(loop);
                            }
                            // Grid points are mapped back to session metres and kept only inside
                            // the region. They come after the boundary samples, so Unique keeps
                            // the boundary height where both fall in the same rounded position.
                            foreach (DB.XYZ p in grid)
                            {
                                if (InRegion(region, Back(p.X, p.Y))) pts.Add(p);
                            }
                            terrain = (DB.Element)create.Invoke(null, new object[] { doc, loops, Unique(pts), typeId, lv.Id });
                            made = "Toposolid";
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("site import toposolid: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                    }
                }
                // Without a Toposolid, a TopographySurface is made from points alone;
                // Create(document, points) is looked up by its exact signature.
                if (terrain == null)
                {
                    System.Type surfType = ApiType("TopographySurface");
                    MethodInfo create = surfType != null ? surfType.GetMethod("Create", new System.Type[] { typeof(DB.Document), typeof(IList<DB.XYZ>) }) : null;
                    var pts = new List<DB.XYZ>();
                    foreach (DB.XYZ p in grid)
                    {
                        if (InRegion(region, Back(p.X, p.Y))) pts.Add(p);
                    }
                    foreach (Clipper2Lib.PathD ring in region)
                    {
                        for (int i = 0; i < ring.Count; i++)
                        {
                            Clipper2Lib.PointD p0 = ring[i];
                            Clipper2Lib.PointD p1 = ring[(i + 1) % ring.Count];
                            double len = Math.Sqrt((p1.x - p0.x) * (p1.x - p0.x) + (p1.y - p0.y) * (p1.y - p0.y));
                            int steps = Math.Max(1, (int)Math.Ceiling(len / Math.Max(3.0, (g.X1 - g.X0) / (g.N - 1))));
                            for (int k = 0; k < steps; k++)
                            {
                                double t = (double)k / steps;
                                double x = p0.x + (p1.x - p0.x) * t;
                                double y = p0.y + (p1.y - p0.y) * t;
                                pts.Add(X(x, y, At(g, x, y)));
                            }
                        }
                    }
                    // If the region holds fewer than three points, the whole grid is used instead.
                    if (pts.Count < 3) pts = grid;
                    try
                    {
                        if (create != null)
                        {
                            terrain = (DB.Element)create.Invoke(null, new object[] { doc, Unique(pts) });
                            made = "Toposurface";
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("site import toposurface: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                    }
                }
                // GroundLook colours whichever terrain element was made.
                if (terrain != null) GroundLook(doc, terrain);
                Log.Write("site terrain: " + (terrain != null ? terrain.GetType().Name : "none") + (solidType == null ? " (no Toposolid in this Revit)" : ""));
                double zMin = double.MaxValue;
                double zMax = double.MinValue;
                foreach (double z in g.Z)
                {
                    zMin = Math.Min(zMin, z);
                    zMax = Math.Max(zMax, z);
                }
                // The summary gives the grid's extent and the range of the raw samples above sea
                // level, not heights relative to the base.
                log.Add(terrain != null
                    ? made + " " + (g.X1 - g.X0).ToString("0") + " × " + (g.Y1 - g.Y0).ToString("0") + " m, ground " + zMin.ToString("0") + " to " + zMax.ToString("0") + " m above sea"
                    : "terrain could not be made");
            }

            // Gz is the relative ground height in session metres, flat at 0 without a grid;
            // buildings, lines, strips, trees and floors are all stacked on it.
            Func<double, double, double> Gz = (x, y) => g == null ? 0 : At(g, x, y);
            curLevel = lv;
            curGz = Gz;

            if (s.ImportBoundary && s.Land.Count >= 3 && terrain == null)
            {
                int lines = 0;
                for (int i = 0; i < s.Land.Count; i++)
                {
                    Pt2 p0 = s.Land[i];
                    Pt2 p1 = s.Land[(i + 1) % s.Land.Count];
                    if (SketchModel.Dist(p0, p1) < 0.05) continue;
                    if (Draped(doc, X(p0.X, p0.Y, Gz(p0.X, p0.Y) + 0.05), X(p1.X, p1.Y, Gz(p1.X, p1.Y) + 0.05))) lines++;
                }
                log.Add("land outline (" + lines.ToString() + " lines, " + Math.Abs(SketchModel.SignedArea(s.Land)).ToString("#,0") + " m²)");
            }

            if (s.Data != null && (s.ImportBuildings || s.ImportRoads || s.ImportTrees || s.ImportWater))
            {
                double bx0, by0, bx1, by1;
                // Map coordinates are local to the data's own origin; passing through latitude and
                // longitude puts them in the session frame round Lat0, Lon0.
                Func<Pt2, Pt2> toProject = q =>
                {
                    double[] ll = Geo.ToLatLon(s.Data.Lat, s.Data.Lon, q.X, q.Y);
                    return Geo.ToLocal(s.Lat0, s.Lon0, ll[0], ll[1]);
                };
                Box(s, out bx0, out by0, out bx1, out by1);
                // inBox requires both the rectangle test and the region test; the cheap rectangle
                // check rules out far points before the polygon test runs.
                Func<Pt2, bool> inBox = q => q.X >= bx0 && q.X <= bx1 && q.Y >= by0 && q.Y <= by1 && InRegion(region, q);
                // onLand is true only when the session keeps its land empty, the outline has three
                // or more points and q lies inside it; such points get no buildings and no trees.
                Func<Pt2, bool> onLand = q => s.KeepLandEmpty && s.Land.Count >= 3 && SketchModel.Inside(s.Land, q);
                var streets = new List<KeyValuePair<List<Pt2>, double>>();
                var paths = new List<KeyValuePair<List<Pt2>, double>>();
                int nBuildings = 0;
                int nRoads = 0;
                int nTrees = 0;
                // Ensures the four context materials exist in the project; a building material
                // chosen by name replaces the list.
                DB.ElementId[] palette = new DB.ElementId[] {
                    Mat(doc, "Pelvatra - Context White", 238, 235, 228, false),
                    Mat(doc, "Pelvatra - Context Stone", 222, 216, 204, false),
                    Mat(doc, "Pelvatra - Context Grey", 206, 204, 200, false),
                    Mat(doc, "Pelvatra - Context Sand", 228, 218, 198, false) };
                DB.ElementId picked = Pick(doc, s.MatBuilding, () => DB.ElementId.InvalidElementId);
                if (picked != DB.ElementId.InvalidElementId) palette = new DB.ElementId[] { picked };
                var roadTris = new List<DB.XYZ[]>();
                var pathTris = new List<DB.XYZ[]>();
                var buildings = new List<KeyValuePair<Pt2, DB.Solid>>();
                System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                var treePts = new List<Pt2>();
                int wayIndex = -1;
                foreach (OsmWay w in s.Data.Ways)
                {
                    wayIndex++;
                    // A building needs a closed way with at least four points, the last repeating
                    // the first.
                    if (w.Kind == "building" && s.ImportBuildings && w.Closed && w.Pts.Count >= 4)
                    {
                        var foot = new List<Pt2>();
                        foreach (Pt2 p in w.Pts) foot.Add(toProject(p));
                        // Drops the closing point when it repeats the first within 5 cm, so the
                        // footprint lists each corner once.
                        if (SketchModel.Dist(foot[0], foot[foot.Count - 1]) < 0.05) foot.RemoveAt(foot.Count - 1);
                        Pt2 mid = SketchModel.Centroid(foot);
                        // The centroid decides: a building whose centre lies on the kept-empty
                        // land is skipped entirely.
                        if (onLand(mid)) continue;
                        bool whole = true;
                        foreach (Pt2 p in foot)
                        {
                            if (!InRegion(region, p)) { whole = false; break; }
                        }
                        if (!whole)
                        {
                            // across the boundary: keep the largest piece inside it
                            var ring = new Clipper2Lib.PathD();
                            foreach (Pt2 p in foot) ring.Add(new Clipper2Lib.PointD(p.X, p.Y));
                            // Cutting by the region can split a footprint into pieces; the largest
                            // piece over 4 m² replaces it, and a building with no such piece is
                            // skipped.
                            Clipper2Lib.PathsD cut = Clipper2Lib.Clipper.Intersect(new Clipper2Lib.PathsD { ring }, region, Clipper2Lib.FillRule.NonZero, 3);
                            Clipper2Lib.PathD best = null;
                            double bestArea = 4;
                            foreach (Clipper2Lib.PathD piece in cut)
                            {
                                double area = Math.Abs(Clipper2Lib.Clipper.Area(piece));
                                if (area > bestArea) { bestArea = area; best = piece; }
                            }
                            if (best == null) continue;
                            foot = new List<Pt2>();
                            foreach (Clipper2Lib.PointD p in best) foot.Add(new Pt2(p.x, p.y));
                            mid = SketchModel.Centroid(foot);
                        }
                        // Footprints are made counter-clockwise before the loop is built.
                        if (SketchModel.SignedArea(foot) < 0) foot.Reverse();
                        // Progress moves from 0.2 to 0.6 as the way index runs through all ways,
                        // updated on every tenth building.
                        if (nBuildings % 10 == 0)
                            report(0.2 + 0.4 * wayIndex / Math.Max(1, s.Data.Ways.Count), "Buildings around  " + nBuildings.ToString());
                        // Height comes from the explicit value, else 3.2 m per level, else 6.4 m:
                        // five levels give 16 m.
                        double height = w.Height > 0 ? w.Height : w.Levels > 0 ? w.Levels * 3.2 : 6.4;
                        // The base is the lowest ground under any footprint corner, so no corner
                        // floats above a slope.
                        double baseZ = double.MaxValue;
                        foreach (Pt2 p in foot) baseZ = Math.Min(baseZ, Gz(p.X, p.Y));
                        try
                        {
                            var loop = new DB.CurveLoop();
                            for (int i = 0; i < foot.Count; i++)
                            {
                                DB.XYZ a = X(foot[i].X, foot[i].Y, baseZ);
                                DB.XYZ b = X(foot[(i + 1) % foot.Count].X, foot[(i + 1) % foot.Count].Y, baseZ);
                                if (a.DistanceTo(b) > 0.01) loop.Append(DB.Line.CreateBound(a, b));
                            }
                            // A minimum height counts only when it leaves more than 0.5 m of
                            // building: height 20 and minimum 8 lift the footprint 8 m and extrude
                            // 12 m, while a minimum of 19.8 is ignored.
                            double minHeight = w.MinHeight > 0 && w.MinHeight < height - 0.5 ? w.MinHeight : 0;
                            if (minHeight > 0)
                            {
                                DB.Transform up = DB.Transform.CreateTranslation(new DB.XYZ(0, 0, minHeight * Ft));
                                loop = DB.CurveLoop.CreateViaTransform(loop, up);
                            }
                            DB.Solid solid = DB.GeometryCreationUtilities.CreateExtrusionGeometry(new List<DB.CurveLoop> { loop }, DB.XYZ.BasisZ, (height - minHeight) * Ft);
                            // The centroid is stored with each solid, but only the solid goes on
                            // to PendingBuildings; a building whose geometry fails is skipped
                            // silently.
                            buildings.Add(new KeyValuePair<Pt2, DB.Solid>(mid, solid));
                            nBuildings++;
                        }
                        catch { }
                        continue;
                    }
                    if ((w.Kind == "road" || w.Kind == "path") && s.ImportRoads && w.Pts.Count >= 2)
                    {
                        var line = new List<Pt2>();
                        foreach (Pt2 p in w.Pts) line.Add(toProject(p));
                        // Only the runs of the way inside the region are kept; a way crossing the
                        // boundary can give several runs.
                        foreach (List<Pt2> run in ClipLine(line, region))
                        {
                            if (run.Count < 2) continue;
                            if (s.RoadSurfaces)
                            {
                                (w.Kind == "road" ? streets : paths).Add(new KeyValuePair<List<Pt2>, double>(run, RoadWidth(w)));
                                nRoads++;
                            }
                            else
                            {
                                for (int i = 1; i < run.Count; i++)
                                {
                                    if (Draped(doc, X(run[i - 1].X, run[i - 1].Y, Gz(run[i - 1].X, run[i - 1].Y) + 0.05),
                                                    X(run[i].X, run[i].Y, Gz(run[i].X, run[i].Y) + 0.05))) nRoads++;
                                }
                            }
                        }
                        continue;
                    }
                    if (s.ImportTrees && w.Kind == "treerow" && w.Pts.Count >= 2)
                    {
                        for (int i = 1; i < w.Pts.Count; i++)
                        {
                            Pt2 a = toProject(w.Pts[i - 1]);
                            Pt2 b = toProject(w.Pts[i]);
                            double len = SketchModel.Dist(a, b);
                            // A tree every 8 m along each segment, starting at its first point,
                            // kept only inside the box and region and off the kept-empty land.
                            for (double d = 0; d < len; d += 8)
                            {
                                var p = new Pt2(a.X + (b.X - a.X) * d / len, a.Y + (b.Y - a.Y) * d / len);
                                if (inBox(p) && !onLand(p)) treePts.Add(p);
                            }
                        }
                    }
                    else if (s.ImportTrees && w.Kind == "green" && w.Closed && w.Pts.Count >= 4)
                    {
                        string sub = w.Sub ?? "";
                        // Spacing follows the area's sub tag: 6 m in woods and forests, 7 m in
                        // orchards, 10 m in parks, gardens and scrub; any other green area gets no
                        // trees.
                        double spacing = sub.Contains("wood") || sub.Contains("forest") ? 6
                            : sub.Contains("orchard") ? 7
                            : sub.Contains("park") || sub.Contains("garden") || sub.Contains("scrub") ? 10 : 0;
                        if (spacing <= 0) continue;
                        var area = new List<Pt2>();
                        foreach (Pt2 p in w.Pts) area.Add(toProject(p));
                        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                        foreach (Pt2 p in area)
                        {
                            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                        }
                        // The sampling rectangle is cut down to the import box.
                        minX = Math.Max(minX, bx0);
                        minY = Math.Max(minY, by0);
                        maxX = Math.Min(maxX, bx1);
                        maxY = Math.Min(maxY, by1);
                        // Seeding from the clipped corner makes the same area scatter the same
                        // trees on every import.
                        var rnd = new System.Random((int)(minX * 31 + minY * 17));
                        for (double x = minX; x <= maxX; x += spacing)
                        {
                            for (double y = minY; y <= maxY; y += spacing)
                            {
                                // Each grid point is jittered by up to 0.35 of the spacing in x
                                // and in y.
                                var p = new Pt2(x + (rnd.NextDouble() - 0.5) * spacing * 0.7, y + (rnd.NextDouble() - 0.5) * spacing * 0.7);
                                // Points from green areas stop once the list holds 900; tree rows
                                // and single trees are added without this check.
                                if (treePts.Count < 900 && SketchModel.Inside(area, p) && !onLand(p)) treePts.Add(p);
                            }
                        }
                    }
                }
                if (buildings.Count > 0)
                {
                    // When this run read buildings, the list is replaced rather than appended to,
                    // so solids from an earlier import do not carry over.
                    PendingBuildings.Clear();
                    foreach (var kv in buildings) PendingBuildings.Add(kv.Value);
                    Log.Write("site timing: buildings " + nBuildings.ToString() + " read in " + clock.ElapsedMilliseconds.ToString() + " ms");
                    clock.Restart();
                }
                if (s.ImportTrees)
                {
                    foreach (OsmNode node in s.Data.Nodes)
                    {
                        if (node.Kind != "tree") continue;
                        // Single trees are map nodes of kind tree, moved into the session frame
                        // and kept by the same box, region and land tests.
                        Pt2 p = toProject(node.P);
                        if (inBox(p) && !onLand(p)) treePts.Add(p);
                    }
                }
                var water = new Clipper2Lib.PathsD();
                if (s.ImportWater)
                {
                    try
                    {
                        // SiteWater.Build turns the ways into water areas within the box, which
                        // are then cut to the region; a failure is logged and the import goes on.
                        water = SiteWater.Build(s.Data.Ways, toProject, bx0, by0, bx1, by1);
                        if (water.Count > 0) water = Clipper2Lib.Clipper.Intersect(water, region, Clipper2Lib.FillRule.NonZero, 3);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("site water: " + ex.Message);
                    }
                }
                int nWater = 0;
                if (streets.Count + paths.Count > 0 || water.Count > 0)
                {
                    report(0.65, water.Count > 0 ? "Streets and water cut into the terrain..." : "Streets and paths cut into the terrain...");
                    // Regenerating lets the new terrain's geometry exist before it is subdivided;
                    // a failure here is ignored.
                    if (terrain != null)
                    {
                        try { doc.Regenerate(); } catch { }
                    }
                    clock.Restart();
                    // Subdivide reports through its return value: text for the summary, an empty
                    // string when nothing needs saying, or null when it made nothing without
                    // terrain or threw.
                    string said = Subdivide(doc, terrain, streets, paths, water, bx0, by0, bx1, by1, s.StreetThickness, X, lz, out nWater);
                    Log.Write("site timing: streets / water " + streets.Count.ToString() + " + " + paths.Count.ToString() + " in " + clock.ElapsedMilliseconds.ToString() + " ms");
                    clock.Restart();
                    if (!string.IsNullOrEmpty(said))
                    {
                        log.Add(said);
                    }
                    else if (said == null && terrain == null)
                    {
                        // Fallback when Subdivide returned null and there is no terrain: streets
                        // and paths become closed strips, and water becomes flat slabs as
                        // DirectShapes.
                        foreach (var kv in streets) Strip(kv.Key, kv.Value, Gz, X, roadTris);
                        foreach (var kv in paths) Strip(kv.Key, kv.Value, Gz, X, pathTris);
                        if (water.Count > 0) nWater = WaterSlabs(doc, water, Gz, X);
                    }
                    // The water line is added only when at least one water piece was made.
                    if (water.Count > 0 && nWater > 0)
                    {
                        log.Add(terrain != null
                            ? "water (sea, lakes, rivers) as blue subdivisions of the terrain"
                            : "water (sea, lakes, rivers) in blue - its material: select the surfaces family, Edit Type, Water Material");
                    }
                }
                // Strips collected in the fallback become one DirectShape for streets and one for
                // footpaths, both in the Roads category.
                if (roadTris.Count > 0)
                    Shape(doc, RevitEnums.Cat("OST_Roads"), roadTris, Pick(doc, cur != null ? cur.MatStreet : "", () => AsphaltMat(doc)), "Streets");
                if (pathTris.Count > 0)
                    Shape(doc, RevitEnums.Cat("OST_Roads"), pathTris, Pick(doc, cur != null ? cur.MatPath : "", () => Mat(doc, "Pelvatra - Paving", 196, 188, 174, false)), "Footpaths");
                if (treePts.Count > 0)
                {
                    report(0.85, "Trees  (" + treePts.Count.ToString() + ")...");
                    clock.Restart();
                    nTrees = Trees(doc, treePts, Gz, X);
                    Log.Write("site timing: trees " + nTrees.ToString() + " in " + clock.ElapsedMilliseconds.ToString() + " ms");
                }
                report(1.0, "Done");
                // The building count goes into the summary only when nothing waits in
                // PendingBuildings; otherwise BuildingsFamily reports the buildings.
                if (s.ImportBuildings && PendingBuildings.Count == 0) log.Add(nBuildings.ToString() + " buildings around");
                if (s.ImportRoads) log.Add(nRoads.ToString() + (s.RoadSurfaces ? " streets and paths (surfaces with their width)" : " street lines"));
                if (s.ImportTrees) log.Add(nTrees.ToString() + " trees");
            }
            else if (s.ImportBuildings || s.ImportRoads || s.ImportTrees)
            {
                // Reached when no map data is present although buildings, streets or trees were
                // asked for.
                log.Add("buildings, streets and trees could not be read from OpenStreetMap (internet?)");
            }

            if (s.ImportLocation)
            {
                try
                {
                    // Back(0, 0) is the session point under the project origin; its latitude and
                    // longitude go to the site location in radians.
                    Pt2 origin = Back(0, 0);
                    double[] ll = Geo.ToLatLon(s.Lat0, s.Lon0, origin.X, origin.Y);
                    DB.SiteLocation site = doc.SiteLocation;
                    site.Latitude = ll[0] * Math.PI / 180.0;
                    site.Longitude = ll[1] * Math.PI / 180.0;
                    log.Add("project location " + ll[0].ToString("0.0000") + "°, " + ll[1].ToString("0.0000") + "°");
                }
                catch (Exception ex)
                {
                    Log.Write("site location: " + ex.Message);
                }
            }
            return string.Join("\n", log.ToArray());
        }

        /// <summary>
        /// Ensures the default water material in its forced colour, sets transparency 15 when it
        /// has none, and gives it a glossier look than asphalt, at 0.3.
        /// </summary>
        private static DB.ElementId WaterMat(DB.Document doc)
        {
            DB.ElementId id = Mat(doc, WaterName, WaterRgb[0], WaterRgb[1], WaterRgb[2], true);
            try
            {
                var m = doc.GetElement(id) as DB.Material;
                if (m != null && m.Transparency == 0) m.Transparency = 15;
            }
            catch { }
            Look(doc, id, WaterRgb, 0.3);
            return id;
        }

        /// <summary>
        /// Fallback water without terrain: each outer water ring becomes a 0.1 m thick Generic
        /// Model DirectShape slab lying flat at the lowest ground along that ring. Holes are not
        /// cut out, a ring that fails is skipped, and the result is the number of slabs made.
        /// </summary>
        private static int WaterSlabs(DB.Document doc, Clipper2Lib.PathsD water, Func<double, double, double> Gz, Func<double, double, double, DB.XYZ> X)
        {
            int made = 0;
            DB.ElementId mat = Pick(doc, cur != null ? cur.MatWater : "", () => WaterMat(doc));
            foreach (Clipper2Lib.PathD ring in water)
            {
                // Rings of 1 m² or less are skipped, and so are clockwise holes, whose area is
                // negative.
                if (Clipper2Lib.Clipper.Area(ring) <= 1) continue;
                try
                {
                    double low = double.MaxValue;
                    foreach (Clipper2Lib.PointD p in ring) low = Math.Min(low, Gz(p.x, p.y));
                    var loop = new DB.CurveLoop();
                    for (int i = 0; i < ring.Count; i++)
                    {
                        DB.XYZ a = X(ring[i].x, ring[i].y, low);
                        DB.XYZ b = X(ring[(i + 1) % ring.Count].x, ring[(i + 1) % ring.Count].y, low);
                        if (a.DistanceTo(b) > 0.01) loop.Append(DB.Line.CreateBound(a, b));
                    }
                    DB.Solid slab;
                    using (var opts = new DB.SolidOptions(mat, DB.ElementId.InvalidElementId))
                    {
                        slab = DB.GeometryCreationUtilities.CreateExtrusionGeometry(new List<DB.CurveLoop> { loop }, DB.XYZ.BasisZ, 0.1 * Ft, opts);
                    }
                    DB.DirectShape ds = DB.DirectShape.CreateElement(doc, new DB.ElementId(RevitEnums.GenericModelCategory));
                    ds.SetShape(new List<DB.GeometryObject> { slab });
                    try { ds.Name = "Water"; } catch { }
                    made++;
                }
                catch { }
            }
            return made;
        }

        /// <summary>
        /// Turns street centre lines and water areas into areas trimmed to the box and region, then
        /// either subdivides the terrain with them through Parts or, without terrain, drapes them
        /// as shells into PendingSurfaces. nWater counts the water pieces made. Returns a summary
        /// line, an empty string, or null when there is no terrain and nothing was made or when an
        /// exception occurs, which tells Build to use the strip and slab fallback.
        /// </summary>
        private static string Subdivide(DB.Document doc, DB.Element terrain,
            List<KeyValuePair<List<Pt2>, double>> streets, List<KeyValuePair<List<Pt2>, double>> paths,
            Clipper2Lib.PathsD water, double bx0, double by0, double bx1, double by1, double thick,
            Func<double, double, double, DB.XYZ> X, double lz, out int nWater)
        {
            nWater = 0;
            try
            {
                // band widens each centre line by half its width, with round joins and squared-off
                // ends, and unions the results so crossing streets merge into one area; a 7.5 m
                // road reaches 3.75 m to each side.
                Func<List<KeyValuePair<List<Pt2>, double>>, Clipper2Lib.PathsD> band = list =>
                {
                    var all = new Clipper2Lib.PathsD();
                    foreach (var kv in list)
                    {
                        var line = new Clipper2Lib.PathD();
                        foreach (Pt2 p in kv.Key) line.Add(new Clipper2Lib.PointD(p.X, p.Y));
                        all.AddRange(Clipper2Lib.Clipper.InflatePaths(new Clipper2Lib.PathsD { line }, kv.Value / 2.0,
                            Clipper2Lib.JoinType.Round, Clipper2Lib.EndType.Butt, 2.0, 3, 0.35));
                    }
                    return Clipper2Lib.Clipper.BooleanOp(Clipper2Lib.ClipType.Union, all, (Clipper2Lib.PathsD)null, Clipper2Lib.FillRule.NonZero, 3);
                };
                // The box is shrunk by 0.6 m and intersected with the region shrunk by the same
                // amount, so no area reaches the edge of the terrain.
                double margin = 0.6;
                var box = new Clipper2Lib.PathsD { new Clipper2Lib.PathD {
                    new Clipper2Lib.PointD(bx0 + margin, by0 + margin), new Clipper2Lib.PointD(bx1 - margin, by0 + margin),
                    new Clipper2Lib.PointD(bx1 - margin, by1 - margin), new Clipper2Lib.PointD(bx0 + margin, by1 - margin) } };
                if (clipRegion != null && clipRegion.Count > 0)
                {
                    box = Clipper2Lib.Clipper.Intersect(box, Clipper2Lib.Clipper.InflatePaths(clipRegion, -margin,
                        Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 4.0, 3, 0.0), Clipper2Lib.FillRule.NonZero, 3);
                }
                // streets and paths go in as one asphalt band
                var all2 = new List<KeyValuePair<List<Pt2>, double>>(streets);
                all2.AddRange(paths);
                Clipper2Lib.PathsD streetArea = Clipper2Lib.Clipper.Intersect(band(all2), box, Clipper2Lib.FillRule.NonZero, 3);
                paths = new List<KeyValuePair<List<Pt2>, double>>();
                // Simplifying with 0.2 m removes the many small vertices the round joins create
                // before Clean takes out slivers.
                streetArea = Clean(Clipper2Lib.Clipper.SimplifyPaths(streetArea, 0.2, true));
                // The street area grown by 8 cm is cut from the path band, so paths stop just
                // short of streets instead of sharing an edge with them.
                Clipper2Lib.PathsD grown = Clipper2Lib.Clipper.InflatePaths(streetArea, 0.08, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 2.0, 3, 0.0);
                Clipper2Lib.PathsD pathArea = Clipper2Lib.Clipper.Intersect(
                    Clipper2Lib.Clipper.Difference(band(paths), grown, Clipper2Lib.FillRule.NonZero, 3), box, Clipper2Lib.FillRule.NonZero, 3);
                pathArea = Clean(Clipper2Lib.Clipper.SimplifyPaths(pathArea, Math.Max(0.15, 0.16), true));
                DB.ElementId streetMat = Pick(doc, cur != null ? cur.MatStreet : "", () => AsphaltMat(doc));
                // Ensures the paving material exists in the project.
                Pick(doc, cur != null ? cur.MatPath : "", () => Mat(doc, "Pelvatra - Paving", 196, 188, 174, false));
                // The point count and box area only feed the log line below.
                int points = 0;
                foreach (Clipper2Lib.PathD p in streetArea) points += p.Count;
                foreach (Clipper2Lib.PathD p in pathArea) points += p.Count;
                double area = 0;
                foreach (Clipper2Lib.PathD p in box) area += Math.Abs(Clipper2Lib.Clipper.Area(p));
                bool onGround = terrain == null;
                Log.Write("site streets: " + streetArea.Count.ToString() + " + " + pathArea.Count.ToString() + " loops, " + points.ToString() +
                    " points, area " + area.ToString("0") + " m² -> " + (onGround ? "on the ground (family)" : "terrain subdivisions"));
                int nStreets = 0;
                int nPaths = 0;
                // Without terrain, the areas are draped as shells, streets at least 0.12 m and
                // paths at least 0.08 m or 0.7 of the thickness; with terrain, the street area
                // becomes subdivisions at least 0.15 m thick.
                if (onGround)
                {
                    System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                    nStreets = DrapeInto("street", streetArea, curGround, Math.Max(0.12, thick), X);
                    nPaths = DrapeInto("path", pathArea, curGround, Math.Max(0.08, thick * 0.7), X);
                    Log.Write("site timing: streets / paths on the ground in " + sw.ElapsedMilliseconds.ToString() + " ms (" +
                        nStreets.ToString() + " + " + nPaths.ToString() + " tiles)");
                }
                else
                {
                    nStreets = Parts(doc, terrain, streetArea, streetMat, Math.Max(0.15, thick), X, lz, "Pelvatra street");
                }
                if (water != null && water.Count > 0)
                {
                    // Water is cut to the box and then loses the paved area grown by 0.15 m, so
                    // water and streets do not overlap.
                    Clipper2Lib.PathsD wet = Clipper2Lib.Clipper.Intersect(water, box, Clipper2Lib.FillRule.NonZero, 3);
                    Clipper2Lib.PathsD paved = Clipper2Lib.Clipper.BooleanOp(Clipper2Lib.ClipType.Union, streetArea, pathArea, Clipper2Lib.FillRule.NonZero, 3);
                    if (paved.Count > 0)
                    {
                        wet = Clipper2Lib.Clipper.Difference(wet, Clipper2Lib.Clipper.InflatePaths(paved, 0.15,
                            Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 2.0, 3, 0.0), Clipper2Lib.FillRule.NonZero, 3);
                    }
                    wet = Clean(Clipper2Lib.Clipper.SimplifyPaths(wet, 0.03, true));
                    if (onGround)
                        nWater = DrapeInto("water", wet, curGround, 0.05, X);
                    else
                        nWater = Parts(doc, terrain, wet, Pick(doc, cur != null ? cur.MatWater : "", () => WaterMat(doc)),
                            Math.Max(0.05, Math.Min(thick, 0.1)), X, lz, "Pelvatra water");
                }
                // Null signals Build that nothing was made without terrain; with terrain the empty
                // string keeps Build from running the fallback.
                if (nStreets + nPaths + nWater == 0) return terrain != null ? "" : null;
                // Water alone needs no line here, because Build adds its own summary line for
                // water.
                if (nStreets + nPaths == 0) return "";
                if (onGround)
                    return "streets and paths lying on the ground (asphalt / paving) - one Generic Model family: select it, Edit Type to change the Street / Path / Water Material";
                return (nStreets + nPaths).ToString() + " street areas in black asphalt on the terrain (subdivisions, " + Math.Max(0.15, thick).ToString("0.00") + " m above it)";
            }
            catch (Exception ex)
            {
                Log.Write("site subdivide: " + SiteFetch.Deep(ex));
                return null;
            }
        }

        // Closes hairline gaps and removes slivers.
        private static Clipper2Lib.PathsD Clean(Clipper2Lib.PathsD p)
        {
            // An inward then outward offset of 3 cm removes parts narrower than about 6 cm, which
            // do not come back on the way out; a final 1 cm simplify drops the extra vertices.
            return Clipper2Lib.Clipper.SimplifyPaths(
                Clipper2Lib.Clipper.InflatePaths(
                    Clipper2Lib.Clipper.InflatePaths(p, -0.03, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 2.0, 3, 0.0),
                    0.03, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 2.0, 3, 0.0),
                0.01, true);
        }

        /// <summary>
        /// Subdivides the terrain with each region in turn through a CreateSubDivision(document,
        /// curve loops) method found by reflection on the terrain's class. Each piece gets the
        /// comment, the material and the thickness through whichever parameter the running Revit
        /// offers. Regions that are refused, that throw, or that are still queued after 90 s go to
        /// failed, and DrapedFloors lays those as floors; the result counts subdivisions plus
        /// floors.
        /// </summary>
        private static int SubRegions(DB.Document doc, DB.Element terrain, Clipper2Lib.PathsD paths, DB.ElementId mat, double thick,
            Func<double, double, double, DB.XYZ> X, double lz, string comment = "Pelvatra street")
        {
            List<List<List<Pt2>>> regions = RegionsOf(paths);
            // Loops lie flat at the level elevation; only their plan shape matters to a
            // subdivision.
            Func<List<Pt2>, DB.CurveLoop> loopOf = l =>
            {
                var loop = new DB.CurveLoop();
                for (int i = 0; i < l.Count; i++)
                {
                    DB.XYZ a = X(l[i].X, l[i].Y, 0);
                    DB.XYZ b = X(l[(i + 1) % l.Count].X, l[(i + 1) % l.Count].Y, 0);
                    loop.Append(DB.Line.CreateBound(new DB.XYZ(a.X, a.Y, lz), new DB.XYZ(b.X, b.Y, lz)));
                }
                return loop;
            };
            MethodInfo subdiv = (terrain != null ? terrain.GetType() : typeof(DB.Element)).GetMethod("CreateSubDivision",
                new System.Type[] { typeof(DB.Document), typeof(IList<DB.CurveLoop>) });
            int made = 0;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            var failed = new List<List<List<Pt2>>>();
            var todo = new Queue<KeyValuePair<List<List<Pt2>>, int>>();
            foreach (List<List<Pt2>> r in regions) todo.Enqueue(new KeyValuePair<List<List<Pt2>>, int>(r, 0));
            while (todo.Count > 0)
            {
                KeyValuePair<List<List<Pt2>>, int> item = todo.Dequeue();
                List<List<Pt2>> reg = item.Key;
                // Without the method, or once 90 s have passed, every remaining region goes
                // straight to the floor fallback.
                if (subdiv == null || sw.ElapsedMilliseconds > 90000L)
                {
                    failed.Add(reg);
                    continue;
                }
                var loops = new List<DB.CurveLoop>();
                System.Diagnostics.Stopwatch one = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    foreach (List<Pt2> l in reg) loops.Add(loopOf(l));
                    var piece = subdiv.Invoke(terrain, new object[] { doc, loops }) as DB.Element;
                    if (piece == null)
                    {
                        Retry(reg, item.Value, todo, failed);
                        continue;
                    }
                    made++;
                    SetComment(piece, comment);
                    // A single piece taking more than 1.5 s is logged with its loop and point
                    // counts.
                    if (one.ElapsedMilliseconds > 1500L)
                    {
                        Log.Write("site timing: one " + comment + " subdivision (" + reg.Count.ToString() + " loops, " +
                            reg.Sum(x => x.Count).ToString() + " points) took " + one.ElapsedMilliseconds.ToString() + " ms");
                    }
                    // The first of these parameter names that exists and is writable takes the
                    // material, and the rest are not tried after it.
                    foreach (string key in new string[] { "TOPOSOLID_SUBDIVIDE_MATERIAL", "MATERIAL_ID_PARAM" })
                    {
                        DB.BuiltInParameter bip;
                        if (!RevitEnums.TryGet<DB.BuiltInParameter>(key, out bip)) continue;
                        try
                        {
                            DB.Parameter p = piece.get_Parameter(bip);
                            if (p != null && !p.IsReadOnly)
                            {
                                p.Set(mat);
                                break;
                            }
                        }
                        catch { }
                    }
                    bool heightSet = false;
                    // The thickness goes through the first writable built-in height parameter, or
                    // else through a parameter found by its display name.
                    foreach (string key in new string[] { "TOPOSOLID_SUBDIVIDE_HEIGHT", "TOPOSOLID_SUBDIVIDE_HEIGTH" })
                    {
                        DB.BuiltInParameter bip;
                        if (!RevitEnums.TryGet<DB.BuiltInParameter>(key, out bip)) continue;
                        try
                        {
                            DB.Parameter p = piece.get_Parameter(bip);
                            if (p != null && !p.IsReadOnly)
                            {
                                p.Set(thick * Ft);
                                heightSet = true;
                                break;
                            }
                        }
                        catch { }
                    }
                    if (!heightSet)
                    {
                        foreach (string name in new string[] { "Subdivide Height", "Subdivision Height" })
                        {
                            try
                            {
                                DB.Parameter p = piece.LookupParameter(name);
                                if (p != null && !p.IsReadOnly)
                                {
                                    p.Set(thick * Ft);
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("site subdivision: " + SiteFetch.Deep(ex));
                    Retry(reg, item.Value, todo, failed);
                }
            }
            if (failed.Count > 0) made += DrapedFloors(doc, failed, mat, thick, comment, X, lz);
            return made;
        }

        // Subdivides the terrain with the areas; a set that is refused is halved
        // until single pieces remain, and those are dropped.
        private static int Parts(DB.Document doc, DB.Element terrain, Clipper2Lib.PathsD paths, DB.ElementId mat, double thick,
            Func<double, double, double, DB.XYZ> X, double lz, string comment)
        {
            if (paths == null || paths.Count == 0 || terrain == null) return 0;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            string label = comment.Replace("Pelvatra ", "");
            // Shrinking by 6 cm and simplifying with 5 cm keeps neighbouring pieces from touching;
            // RegionsOf then shrinks by another 6 cm.
            paths = Clipper2Lib.Clipper.SimplifyPaths(Clipper2Lib.Clipper.InflatePaths(paths, -0.06,
                Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 2.0, 3, 0.0), 0.05, true);
            // Regions whose outer ring covers less than 6 m² are dropped.
            List<List<List<Pt2>>> regions = RegionsOf(paths).Where(r => Math.Abs(SketchModel.SignedArea(r[0])) >= 6.0).ToList();
            if (regions.Count == 0) return 0;
            MethodInfo subdiv = terrain.GetType().GetMethod("CreateSubDivision",
                new System.Type[] { typeof(DB.Document), typeof(IList<DB.CurveLoop>) });
            MethodInfo subdivT = terrain.GetType().GetMethod("CreateSubDivision",
                new System.Type[] { typeof(DB.Document), typeof(DB.ElementId), typeof(IList<DB.CurveLoop>) });
            // The version number decides whether a typed subdivision is tried; a number that does
            // not parse leaves 0.
            int version = 0;
            try { int.TryParse(doc.Application.VersionNumber, out version); } catch { }
            DB.ElementId partType = null;
            // From version 2026 on, with a real material, the pieces get a Toposolid type of their
            // own whose layers carry that material.
            if (version >= 2026 && subdiv != null && mat != null && RevitCompat.Real(mat))
            {
                partType = PartType(doc, terrain, label, mat);
                Log.Write("site " + label + ": Revit " + version.ToString() + " -> its own Toposolid type " +
                    (partType != null ? "'" + doc.GetElement(partType).Name + "'" : "(none: could not be made)"));
            }
            // Only when the terrain has no CreateSubDivision is the SiteSubRegion class looked up;
            // its Create takes the loops and the terrain's id.
            System.Type srType = subdiv == null ? ApiType("SiteSubRegion") : null;
            MethodInfo srCreate = srType != null ? srType.GetMethod("Create",
                new System.Type[] { typeof(DB.Document), typeof(IList<DB.CurveLoop>), typeof(DB.ElementId) }) : null;
            if (subdiv == null && srCreate == null)
            {
                Log.Write("site " + label + ": this terrain can not be subdivided");
                return 0;
            }
            int calls = 0;
            int dropped = 0;
            int made = 0;
            // make sends every region of a set in one call, trying the typed overload first and
            // the untyped one after. It counts calls, logs only the first call's failures, and
            // adds the set's region count to made when the call succeeds.
            Func<List<List<List<Pt2>>>, bool> make = set =>
            {
                calls++;
                try
                {
                    var loops = new List<DB.CurveLoop>();
                    foreach (List<List<Pt2>> reg in set)
                    {
                        foreach (List<Pt2> l in reg)
                        {
                            var loop = new DB.CurveLoop();
                            for (int i = 0; i < l.Count; i++)
                            {
                                DB.XYZ a = X(l[i].X, l[i].Y, 0);
                                DB.XYZ b = X(l[(i + 1) % l.Count].X, l[(i + 1) % l.Count].Y, 0);
                                loop.Append(DB.Line.CreateBound(new DB.XYZ(a.X, a.Y, lz), new DB.XYZ(b.X, b.Y, lz)));
                            }
                            loops.Add(loop);
                        }
                    }
                    DB.Element piece = null;
                    if (subdivT != null && partType != null && RevitCompat.Real(partType))
                    {
                        try
                        {
                            piece = subdivT.Invoke(terrain, new object[] { doc, partType, loops }) as DB.Element;
                        }
                        catch (Exception ex)
                        {
                            piece = null;
                            if (calls == 1) Log.Write("site " + label + " typed subdivision: " + SiteFetch.Deep(ex));
                        }
                    }
                    if (piece == null && subdiv != null)
                    {
                        piece = subdiv.Invoke(terrain, new object[] { doc, loops }) as DB.Element;
                    }
                    else if (piece == null && srCreate != null)
                    {
                        object sr = srCreate.Invoke(null, new object[] { doc, loops, terrain.Id });
                        PropertyInfo topo = sr?.GetType().GetProperty("TopographySurface");
                        piece = topo != null ? topo.GetValue(sr, null) as DB.Element : null;
                    }
                    if (piece == null) return false;
                    // A piece that came back with another type is switched to the part type.
                    if (partType != null && piece.GetTypeId() != partType)
                    {
                        try
                        {
                            piece.ChangeTypeId(partType);
                        }
                        catch (Exception ex)
                        {
                            if (calls == 1) Log.Write("site " + label + " type: " + SiteFetch.Deep(ex));
                        }
                    }
                    SetComment(piece, comment);
                    foreach (string key in new string[] { "TOPOSOLID_SUBDIVIDE_MATERIAL", "MATERIAL_ID_PARAM" })
                    {
                        DB.BuiltInParameter bip;
                        if (!RevitEnums.TryGet<DB.BuiltInParameter>(key, out bip)) continue;
                        try
                        {
                            DB.Parameter p = piece.get_Parameter(bip);
                            if (p != null && !p.IsReadOnly)
                            {
                                p.Set(mat);
                                break;
                            }
                        }
                        catch { }
                    }
                    foreach (string key in new string[] { "TOPOSOLID_SUBDIVIDE_HEIGHT", "TOPOSOLID_SUBDIVIDE_HEIGTH" })
                    {
                        DB.BuiltInParameter bip;
                        if (!RevitEnums.TryGet<DB.BuiltInParameter>(key, out bip)) continue;
                        try
                        {
                            DB.Parameter p = piece.get_Parameter(bip);
                            if (p != null && !p.IsReadOnly)
                            {
                                p.Set(Math.Max(0.01, thick) * Ft);
                                break;
                            }
                        }
                        catch { }
                    }
                    // The first successful piece logs what Revit actually gave it, checking type,
                    // materials and offset.
                    if (made == 0) Log.Write("site " + label + " check: " + PartCheck(doc, piece));
                    made += set.Count;
                    return true;
                }
                catch (Exception ex)
                {
                    if (set.Count == 1) Log.Write("site " + label + " piece refused: " + SiteFetch.Deep(ex));
                    return false;
                }
            };
            Action<List<List<List<Pt2>>>> go = null;
            // go halves a refused set until its parts succeed. With four regions and only the
            // fourth refused, the calls are [1–4] refused, [1, 2] made, [3, 4] refused, [3] made
            // and [4] refused and dropped: five calls and three pieces.
            go = set =>
            {
                if (set.Count == 0 || make(set)) return;
                if (set.Count == 1)
                {
                    dropped++;
                    return;
                }
                int half = set.Count / 2;
                go(set.GetRange(0, half));
                go(set.GetRange(half, set.Count - half));
            };
            go(regions);
            Log.Write("site timing: " + label + " " + made.ToString() + " pieces in " + calls.ToString() + " subdivision call(s)" +
                (dropped > 0 ? ", " + dropped.ToString() + " refused" : "") + " - " + sw.ElapsedMilliseconds.ToString() + " ms");
            return made;
        }

        /// <summary>
        /// Builds the flat loops of a region at the level elevation and gathers ground points for
        /// it: each ring vertex and a grid of interior samples, all lift metres above the ground.
        /// The grid step is the outer ring's larger side over 30, never below 6 m, so 300 m gives
        /// 10 m and 100 m gives 6 m; samples start half a step in, and those inside a hole are
        /// skipped.
        /// </summary>
        private static void PartGeometry(List<List<Pt2>> reg, Func<double, double, double, DB.XYZ> X, Func<double, double, double> Gz,
            double lift, double lz, List<DB.CurveLoop> loops, List<DB.XYZ> pts)
        {
            foreach (List<Pt2> l in reg)
            {
                var loop = new DB.CurveLoop();
                for (int i = 0; i < l.Count; i++)
                {
                    DB.XYZ a = X(l[i].X, l[i].Y, 0);
                    DB.XYZ b = X(l[(i + 1) % l.Count].X, l[(i + 1) % l.Count].Y, 0);
                    loop.Append(DB.Line.CreateBound(new DB.XYZ(a.X, a.Y, lz), new DB.XYZ(b.X, b.Y, lz)));
                    pts.Add(X(l[i].X, l[i].Y, Gz(l[i].X, l[i].Y) + lift));
                }
                loops.Add(loop);
            }
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (Pt2 p in reg[0])
            {
                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            }
            double step = Math.Max(6.0, Math.Max(maxX - minX, maxY - minY) / 30.0);
            for (double x = minX + step / 2; x < maxX; x += step)
            {
                for (double y = minY + step / 2; y < maxY; y += step)
                {
                    var p = new Pt2(x, y);
                    if (!SketchModel.Inside(reg[0], p)) continue;
                    bool inHole = false;
                    for (int r = 1; r < reg.Count && !inHole; r++)
                    {
                        if (SketchModel.Inside(reg[r], p)) inHole = true;
                    }
                    if (!inHole) pts.Add(X(x, y, Gz(x, y) + lift));
                }
            }
        }

        // A Toposolid type of its own for the pieces, every layer in the material.
        private static DB.ElementId PartType(DB.Document doc, DB.Element terrain, string label, DB.ElementId mat)
        {
            try
            {
                var m = doc.GetElement(mat) as DB.Material;
                if (m == null) return null;
                // These characters are removed from the material name before it becomes part of
                // the type name.
                string matName = new string(m.Name.Where(ch => "\\:{}[]|;<>?`~".IndexOf(ch) < 0).ToArray()).Trim();
                // The label's first letter is capitalised, so "street" becomes "Street".
                string typeName = "Pelvatra Site - " + label.Substring(0, 1).ToUpperInvariant() + label.Substring(1) + " - " + matName;
                var baseType = doc.GetElement(terrain.GetTypeId()) as DB.ElementType;
                if (baseType == null) return null;
                DB.ElementType type = null;
                foreach (DB.Element el in new DB.FilteredElementCollector(doc).WhereElementIsElementType().ToElements())
                {
                    // A type of the same class and name from an earlier import is reused;
                    // otherwise the terrain's own type is duplicated.
                    if (el.GetType() == baseType.GetType() && el.Name == typeName)
                    {
                        type = el as DB.ElementType;
                        break;
                    }
                }
                if (type == null) type = baseType.Duplicate(typeName);
                MethodInfo getCs = type.GetType().GetMethod("GetCompoundStructure", System.Type.EmptyTypes);
                MethodInfo setCs = type.GetType().GetMethod("SetCompoundStructure");
                object cs = getCs != null ? getCs.Invoke(type, null) : null;
                if (cs == null || setCs == null)
                {
                    Log.Write("site part type: no layers to colour");
                    return null;
                }
                MethodInfo getLayers = cs.GetType().GetMethod("GetLayers");
                MethodInfo setMat = cs.GetType().GetMethod("SetMaterialId", new System.Type[] { typeof(int), typeof(DB.ElementId) });
                var layers = getLayers != null ? getLayers.Invoke(cs, null) as System.Collections.ICollection : null;
                if (layers == null || setMat == null || layers.Count == 0)
                {
                    Log.Write("site part type: no layers to colour");
                    return null;
                }
                // Every layer takes the material, a layer that refuses is skipped, and the
                // structure is written back once.
                for (int i = 0; i < layers.Count; i++)
                {
                    try { setMat.Invoke(cs, new object[] { i, mat }); } catch { }
                }
                setCs.Invoke(type, new object[] { cs });
                try
                {
                    DB.Color c = m.Color;
                    DB.BuiltInParameter bip;
                    if (c != null && c.IsValid && Enum.TryParse<DB.BuiltInParameter>("COARSE_SCALE_FILL_PATTERN_COLOR", out bip))
                    {
                        DB.Parameter p = type.get_Parameter(bip);
                        // Packs the colour as red + green × 256 + blue × 65536: red 255, green 0,
                        // blue 0 gives 255.
                        if (p != null && !p.IsReadOnly) p.Set(c.Red | c.Green << 8 | c.Blue << 16);
                    }
                }
                catch { }
                return type.Id;
            }
            catch (Exception ex)
            {
                Log.Write("site part type: " + SiteFetch.Deep(ex));
                return null;
            }
        }

        /// <summary>
        /// Describes a piece for the log: its type name, its materials, its offset in metres and
        /// its material parameter, each read only where present. Any failure returns the exception
        /// message instead.
        /// </summary>
        private static string PartCheck(DB.Document doc, DB.Element e)
        {
            try
            {
                var parts = new List<string>();
                DB.Element type = doc.GetElement(e.GetTypeId());
                parts.Add("type '" + (type != null ? type.Name : "?") + "'");
                try
                {
                    var names = new HashSet<string>();
                    foreach (DB.ElementId id in e.GetMaterialIds(false))
                    {
                        DB.Element m = doc.GetElement(id);
                        if (m != null) names.Add(m.Name);
                    }
                    parts.Add("materials " + string.Join(", ", names.ToArray()));
                }
                catch { }
                DB.BuiltInParameter bip;
                if (RevitEnums.TryGet<DB.BuiltInParameter>("TOPOSOLID_SUBDIVIDE_HEIGHT", out bip))
                {
                    DB.Parameter p = e.get_Parameter(bip);
                    if (p != null)
                        parts.Add("offset " + (p.AsDouble() * 0.3048).ToString("0.00") + " m" + (p.IsReadOnly ? " (read-only)" : ""));
                }
                if (RevitEnums.TryGet<DB.BuiltInParameter>("TOPOSOLID_SUBDIVIDE_MATERIAL", out bip))
                {
                    DB.Parameter p = e.get_Parameter(bip);
                    if (p != null)
                    {
                        DB.Element m = doc.GetElement(p.AsElementId());
                        parts.Add("material parameter " + (m != null ? m.Name : "none") + (p.IsReadOnly ? " (read-only)" : ""));
                    }
                }
                return string.Join(", ", parts.ToArray());
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Records a refused region in failed, the list SubRegions hands to DrapedFloors once its
        /// queue is empty.
        /// </summary>
        private static void Retry(List<List<Pt2>> reg, int depth, Queue<KeyValuePair<List<List<Pt2>>, int>> todo, List<List<List<Pt2>>> failed)
        {
            failed.Add(reg);
        }

        // Outer rings with their holes, as point lists.
        private static List<List<List<Pt2>>> RegionsOf(Clipper2Lib.PathsD paths)
        {
            // Shrinking by 6 cm and simplifying with 2 cm before the union lets areas that only
            // touch come apart into separate regions.
            paths = Clipper2Lib.Clipper.SimplifyPaths(Clipper2Lib.Clipper.InflatePaths(paths, -0.06,
                Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 2.0, 3, 0.0), 0.02, true);
            var regions = new List<List<List<Pt2>>>();
            var tree = new Clipper2Lib.PolyTreeD();
            // A union into a PolyTree nests holes under their outer rings and islands under those
            // holes.
            Clipper2Lib.Clipper.BooleanOp(Clipper2Lib.ClipType.Union, paths, (Clipper2Lib.PathsD)null, tree, Clipper2Lib.FillRule.NonZero, 3);
            Func<Clipper2Lib.PathD, List<Pt2>> pts = p =>
            {
                var list = new List<Pt2>();
                if (p == null) return list;
                foreach (Clipper2Lib.PointD q in p)
                {
                    // Consecutive points within 2 cm are merged, and trailing points that close
                    // back onto the first are removed while more than three remain.
                    if (list.Count == 0 || SketchModel.Dist(list[list.Count - 1], new Pt2(q.x, q.y)) > 0.02) list.Add(new Pt2(q.x, q.y));
                }
                while (list.Count > 3 && SketchModel.Dist(list[0], list[list.Count - 1]) < 0.02) list.RemoveAt(list.Count - 1);
                return list;
            };
            Action<Clipper2Lib.PolyPathD> walk = null;
            walk = node =>
            {
                for (int i = 0; i < node.Count; i++)
                {
                    Clipper2Lib.PolyPathD child = node[i];
                    List<Pt2> outer = pts(child.Polygon);
                    // Each child of the node passed in is an outer ring and its children are
                    // holes; rings under three points or 0.5 m² are left out.
                    if (outer.Count >= 3 && Math.Abs(SketchModel.SignedArea(outer)) >= 0.5)
                    {
                        var reg = new List<List<Pt2>> { outer };
                        for (int h = 0; h < child.Count; h++)
                        {
                            List<Pt2> hole = pts(child[h].Polygon);
                            if (hole.Count >= 3 && Math.Abs(SketchModel.SignedArea(hole)) >= 0.5) reg.Add(hole);
                        }
                        regions.Add(reg);
                    }
                    // Walking into each hole treats its children, islands inside the hole, as
                    // outer rings again.
                    for (int k = 0; k < child.Count; k++) walk(child[k]);
                }
            };
            walk(tree);
            return regions;
        }

        /// <summary>
        /// Writes text into the instance comment parameter when that parameter exists and is
        /// writable; empty text or any failure leaves it as it was.
        /// </summary>
        private static void SetComment(DB.Element e, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                DB.BuiltInParameter bip;
                if (RevitEnums.TryGet<DB.BuiltInParameter>("ALL_MODEL_INSTANCE_COMMENTS", out bip))
                {
                    DB.Parameter p = e.get_Parameter(bip);
                    if (p != null && !p.IsReadOnly) p.Set(text);
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds or makes a floor type named after the label. A new one is duplicated from a type
        /// with Generic in its name, else the first floor type, and gets a structure at least 2 cm
        /// thick in the material. An existing type is returned unchanged, a failed duplication
        /// returns the source type itself, and a project without floor types gives
        /// InvalidElementId.
        /// </summary>
        private static DB.ElementId SiteFloorType(DB.Document doc, string label, double thickM, DB.ElementId mat)
        {
            string name = "Pelvatra Site - " + label;
            List<DB.Element> types = new DB.FilteredElementCollector(doc).OfClass(typeof(DB.FloorType)).ToElements().ToList();
            DB.Element type = types.FirstOrDefault(x => x.Name == name);
            if (type == null)
            {
                DB.Element source = types.FirstOrDefault(x => x.Name.IndexOf("Generic", StringComparison.OrdinalIgnoreCase) >= 0) ?? types.FirstOrDefault();
                if (source == null) return DB.ElementId.InvalidElementId;
                try
                {
                    type = ((DB.ElementType)source).Duplicate(name);
                }
                catch
                {
                    return source.Id;
                }
                ConnectImportService.SetStructure(type, Math.Max(0.02, thickM) * Ft, mat);
            }
            return type.Id;
        }

        // Fallback for refused subdivisions: floors laid on the ground.
        private static int DrapedFloors(DB.Document doc, List<List<List<Pt2>>> regions, DB.ElementId mat, double thick, string comment,
            Func<double, double, double, DB.XYZ> X, double lz)
        {
            // Level and ground height come from the latest Build, since the callers do not pass
            // them.
            DB.Level level = curLevel;
            Func<double, double, double> Gz = curGz ?? ((a, b) => 0.0);
            if (level == null) return 0;
            // The label is chosen from the comment text, with water, path and land winning in that
            // order over street.
            string label = comment.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 ? "Water"
                : comment.IndexOf("path", StringComparison.OrdinalIgnoreCase) >= 0 ? "Footpath"
                : comment.IndexOf("land", StringComparison.OrdinalIgnoreCase) >= 0 ? "Land" : "Street";
            DB.ElementId typeId = SiteFloorType(doc, label, thick, mat);
            if (typeId == DB.ElementId.InvalidElementId) return 0;
            int made = 0;
            var floors = new List<KeyValuePair<DB.Element, List<List<Pt2>>>>();
            foreach (List<List<Pt2>> reg in regions)
            {
                try
                {
                    double low = double.MaxValue;
                    foreach (Pt2 p in reg[0]) low = Math.Min(low, Gz(p.X, p.Y));
                    var loops = new List<DB.CurveLoop>();
                    foreach (List<Pt2> l in reg)
                    {
                        var loop = new DB.CurveLoop();
                        for (int i = 0; i < l.Count; i++)
                        {
                            DB.XYZ a = X(l[i].X, l[i].Y, 0);
                            DB.XYZ b = X(l[(i + 1) % l.Count].X, l[(i + 1) % l.Count].Y, 0);
                            // Floors are sketched at the level elevation and raised afterwards by
                            // an offset.
                            loop.Append(DB.Line.CreateBound(new DB.XYZ(a.X, a.Y, level.ProjectElevation), new DB.XYZ(b.X, b.Y, level.ProjectElevation)));
                        }
                        loops.Add(loop);
                    }
                    DB.Element floor = RevitCompat.CreateFloor(doc, loops, typeId, level.Id, level);
                    if (floor == null) continue;
                    // The offset raises the floor from the level to 1 cm above the lowest ground
                    // under its outer ring; with lz equal to the level elevation, a low of 2 m
                    // gives 2.01 × Ft ≈ 6.59 ft.
                    double offset = lz - level.ProjectElevation + (low + 0.01) * Ft;
                    try
                    {
                        DB.BuiltInParameter bip;
                        if (RevitEnums.TryGet<DB.BuiltInParameter>("FLOOR_HEIGHTABOVELEVEL_PARAM", out bip))
                        {
                            DB.Parameter p = floor.get_Parameter(bip);
                            if (p != null && !p.IsReadOnly) p.Set(offset);
                        }
                    }
                    catch { }
                    SetComment(floor, comment);
                    floors.Add(new KeyValuePair<DB.Element, List<List<Pt2>>>(floor, reg));
                    made++;
                }
                catch (Exception ex)
                {
                    Log.Write("site floor (" + label + "): " + SiteFetch.Deep(ex));
                }
            }
            if (floors.Count == 0) return 0;
            // Regenerating gives the new floors geometry and bounding boxes before their shapes
            // are edited.
            try { doc.Regenerate(); } catch { }
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var kv in floors)
            {
                // Shape editing stops after 30 s, and the remaining floors stay flat at their
                // offset.
                if (sw.ElapsedMilliseconds > 30000L) break;
                Drape(kv.Key, kv.Value, Gz, X);
            }
            Log.Write("site timing: " + floors.Count.ToString() + " " + label.ToLowerInvariant() + " floors laid on the ground in " + sw.ElapsedMilliseconds.ToString() + " ms");
            Log.Write("site " + label.ToLowerInvariant() + ": " + made.ToString() + " floors on the ground");
            return made;
        }

        // Moves every shape point of a floor down onto the ground.
        private static void Drape(DB.Element fl, List<List<Pt2>> reg, Func<double, double, double> Gz, Func<double, double, double, DB.XYZ> X)
        {
            try
            {
                object editor = null;
                // The slab shape editor is reached by method or by property, whichever the running
                // API provides.
                MethodInfo getEditor = fl.GetType().GetMethod("GetSlabShapeEditor", System.Type.EmptyTypes);
                if (getEditor != null) editor = getEditor.Invoke(fl, null);
                if (editor == null)
                {
                    PropertyInfo prop = fl.GetType().GetProperty("SlabShapeEditor");
                    if (prop != null) editor = prop.GetValue(fl, null);
                }
                if (editor == null) return;
                System.Type et = editor.GetType();
                MethodInfo enable = et.GetMethod("Enable", System.Type.EmptyTypes);
                if (enable != null) enable.Invoke(editor, null);
                MethodInfo modify = null;
                foreach (MethodInfo m in et.GetMethods())
                {
                    ParameterInfo[] ps = m.GetParameters();
                    // ModifySubElement is taken in its two-parameter form whose first parameter is
                    // a SlabShapeVertex.
                    if (m.Name == "ModifySubElement" && ps.Length == 2 && ps[0].ParameterType.Name == "SlabShapeVertex")
                    {
                        modify = m;
                        break;
                    }
                }
                if (modify == null) return;
                DB.BoundingBoxXYZ box = fl.get_BoundingBox((DB.View)null);
                // The floor's top from its bounding box is the height each offset is measured
                // from.
                double top = box != null ? box.Max.Z : 0;
                // ux and uy are where X sends the unit plan vectors; solving the 2 × 2 system with
                // det inverts X's plan part, turning a vertex position in feet back into session
                // metres for Gz.
                DB.XYZ o0 = X(0, 0, 0);
                DB.XYZ ux = X(1, 0, 0).Subtract(o0);
                DB.XYZ uy = X(0, 1, 0).Subtract(o0);
                double det = ux.X * uy.Y - ux.Y * uy.X;
                if (Math.Abs(det) < 1e-12) det = 1e-12;
                Func<double, double, double> groundAt = (xf, yf) =>
                {
                    double dx = xf - o0.X;
                    double dy = yf - o0.Y;
                    double x = (dx * uy.Y - dy * uy.X) / det;
                    double y = (ux.X * dy - ux.Y * dx) / det;
                    // X(0, 0, z).Z turns a relative ground height into project feet, since the
                    // height X produces does not depend on the plan position.
                    return X(0, 0, Gz(x, y)).Z;
                };
                PropertyInfo vertsProp = et.GetProperty("SlabShapeVertices");
                var all = vertsProp != null ? vertsProp.GetValue(editor, null) as System.Collections.IEnumerable : null;
                var verts = new List<object>();
                if (all != null)
                {
                    foreach (object v in all) verts.Add(v);
                }
                int moved = 0;
                string firstError = null;
                foreach (object v in verts)
                {
                    try
                    {
                        var pos = (DB.XYZ)v.GetType().GetProperty("Position").GetValue(v, null);
                        // Each vertex is offset by the ground height minus the floor's top, never
                        // below zero: with the top at 12.0 ft, ground at 15.5 ft gives 3.5 ft and
                        // ground at 11.0 ft gives 0.
                        modify.Invoke(editor, new object[] { v, Math.Max(0.0, groundAt(pos.X, pos.Y) - top) });
                        moved++;
                    }
                    catch (Exception ex)
                    {
                        if (firstError == null) firstError = SiteFetch.Deep(ex);
                    }
                }
                if (moved == 0 && dropes++ < 3)
                {
                    Log.Write("site drape: " + verts.Count.ToString() + " points, none moved" + (firstError != null ? ": " + firstError : ""));
                }
            }
            catch (Exception ex)
            {
                Log.Write("site drape: " + SiteFetch.Deep(ex));
            }
        }

        /// <summary>
        /// Width in metres for a way: 5 for pedestrian areas and 2 for other paths; a lane count
        /// gives 3.25 m per lane plus 1 m, so two lanes are 7.5 m; otherwise the road class picks
        /// the width, with 6 m as the default.
        /// </summary>
        private static double RoadWidth(OsmWay w)
        {
            if (w.Kind == "path") return w.Sub == "pedestrian" ? 5 : 2;
            if (w.Lanes > 0) return w.Lanes * 3.25 + 1.0;
            switch (w.Sub)
            {
                case "motorway":
                case "trunk":
                    return 14.0;
                case "motorway_link":
                case "trunk_link":
                    return 7.0;
                case "primary":
                    return 11.0;
                case "secondary":
                    return 9.0;
                case "tertiary":
                    return 7.5;
                case "service":
                case "track":
                    return 4.0;
                default:
                    return 6.0;
            }
        }

        // A closed strip of the given width along a centre line, lying on the ground.
        private static void Strip(List<Pt2> run, double width, Func<double, double, double> Gz, Func<double, double, double, DB.XYZ> X, List<DB.XYZ[]> tris)
        {
            var pts = new List<Pt2> { run[0] };
            for (int i = 1; i < run.Count; i++)
            {
                Pt2 a = run[i - 1];
                Pt2 b = run[i];
                double len = SketchModel.Dist(a, b);
                if (len < 0.05) continue;
                // Segments are cut into steps of at most 8 m so the strip follows the ground
                // between map points; a 20 m segment gets three steps, and segments under 5 cm are
                // skipped.
                int steps = Math.Max(1, (int)Math.Ceiling(len / 8.0));
                for (int k = 1; k <= steps; k++) pts.Add(new Pt2(a.X + (b.X - a.X) * k / steps, a.Y + (b.Y - a.Y) * k / steps));
            }
            if (pts.Count < 2) return;
            int n = pts.Count;
            double half = width / 2.0;
            var topL = new DB.XYZ[n];
            var topR = new DB.XYZ[n];
            var botL = new DB.XYZ[n];
            var botR = new DB.XYZ[n];
            for (int i = 0; i < n; i++)
            {
                Pt2 d0 = i > 0 ? new Pt2(pts[i].X - pts[i - 1].X, pts[i].Y - pts[i - 1].Y) : new Pt2(pts[1].X - pts[0].X, pts[1].Y - pts[0].Y);
                Pt2 d1 = i + 1 < n ? new Pt2(pts[i + 1].X - pts[i].X, pts[i + 1].Y - pts[i].Y) : d0;
                double l0 = Math.Max(1e-09, Math.Sqrt(d0.X * d0.X + d0.Y * d0.Y));
                double l1 = Math.Max(1e-09, Math.Sqrt(d1.X * d1.X + d1.Y * d1.Y));
                // The offset direction is perpendicular to the sum of the unit directions before
                // and after the point, which is the bisector at a bend; at a full reversal the sum
                // vanishes and the incoming segment's normal is used.
                double nx = -(d0.Y / l0 + d1.Y / l1);
                double ny = d0.X / l0 + d1.X / l1;
                double nl = Math.Sqrt(nx * nx + ny * ny);
                if (nl < 1e-06)
                {
                    nx = -d0.Y / l0;
                    ny = d0.X / l0;
                    nl = 1.0;
                }
                nx /= nl;
                ny /= nl;
                // Dividing by the cosine of the half bend keeps the strip's full width at corners,
                // and the 0.5 floor caps the offset at twice the half width. At a right angle the
                // cosine is 0.707 and the offset is 1.41 × half.
                double miter = Math.Max(0.5, Math.Abs(nx * (-d0.Y / l0) + ny * (d0.X / l0)));
                double ox = nx * half / miter;
                double oy = ny * half / miter;
                // Each edge sits 8 cm above the ground at its own position, and the bottom lies 25
                // cm below the top.
                double zl = Gz(pts[i].X + ox, pts[i].Y + oy) + 0.08;
                double zr = Gz(pts[i].X - ox, pts[i].Y - oy) + 0.08;
                topL[i] = X(pts[i].X + ox, pts[i].Y + oy, zl);
                topR[i] = X(pts[i].X - ox, pts[i].Y - oy, zr);
                botL[i] = X(pts[i].X + ox, pts[i].Y + oy, zl - 0.25);
                botR[i] = X(pts[i].X - ox, pts[i].Y - oy, zr - 0.25);
            }
            Action<DB.XYZ, DB.XYZ, DB.XYZ, DB.XYZ> quad = (a, b, c, d) =>
            {
                tris.Add(new DB.XYZ[] { a, b, c });
                tris.Add(new DB.XYZ[] { a, c, d });
            };
            // Top, bottom and both sides get two triangles per step, and the two end caps close
            // the solid.
            for (int i = 0; i + 1 < n; i++)
            {
                quad(topL[i], topR[i], topR[i + 1], topL[i + 1]);
                quad(botL[i], botL[i + 1], botR[i + 1], botR[i]);
                quad(topL[i], topL[i + 1], botL[i + 1], botL[i]);
                quad(topR[i], botR[i], botR[i + 1], topR[i + 1]);
            }
            quad(topL[0], botL[0], botR[0], topR[0]);
            quad(topL[n - 1], topR[n - 1], botR[n - 1], botL[n - 1]);
        }

        // Simple trees: a six-sided trunk and a subdivided octahedron crown,
        // 150 to a shape.
        private static int Trees(DB.Document doc, List<Pt2> pts, Func<double, double, double> Gz, Func<double, double, double, DB.XYZ> X)
        {
            DB.ElementId bark = Mat(doc, "Pelvatra - Tree Bark", 104, 78, 56, false);
            DB.ElementId leaves = Mat(doc, "Pelvatra - Tree Leaves", 84, 128, 66, false);
            DB.BuiltInCategory planting = RevitEnums.Cat("OST_Planting");
            int made = 0;
            var crown = new List<double[]>();
            double[][] axes = new double[][] {
                new double[] { 1, 0, 0 }, new double[] { -1, 0, 0 }, new double[] { 0, 1, 0 },
                new double[] { 0, -1, 0 }, new double[] { 0, 0, 1 }, new double[] { 0, 0, -1 } };
            int[][] faces = new int[][] {
                new int[] { 0, 2, 4 }, new int[] { 2, 1, 4 }, new int[] { 1, 3, 4 }, new int[] { 3, 0, 4 },
                new int[] { 2, 0, 5 }, new int[] { 1, 2, 5 }, new int[] { 3, 1, 5 }, new int[] { 0, 3, 5 } };
            // The midpoint is normalised, so the subdivided crown vertices lie on the unit sphere.
            Func<double[], double[], double[]> midpoint = (a, b) =>
            {
                double x = a[0] + b[0];
                double y = a[1] + b[1];
                double z = a[2] + b[2];
                double len = Math.Sqrt(x * x + y * y + z * z);
                return new double[] { x / len, y / len, z / len };
            };
            // Each octahedron face splits into four triangles through its edge midpoints, giving
            // 32 crown triangles stored as 96 points.
            foreach (int[] f in faces)
            {
                double[] a = axes[f[0]];
                double[] b = axes[f[1]];
                double[] c = axes[f[2]];
                double[] ab = midpoint(a, b);
                double[] bc = midpoint(b, c);
                double[] ca = midpoint(c, a);
                crown.Add(a); crown.Add(ab); crown.Add(ca);
                crown.Add(ab); crown.Add(b); crown.Add(bc);
                crown.Add(ca); crown.Add(bc); crown.Add(c);
                crown.Add(ab); crown.Add(bc); crown.Add(ca);
            }
            // Trees go in batches of 150 per DirectShape, so 320 points give shapes of 150, 150
            // and 20 trees.
            for (int start = 0; start < pts.Count; start += 150)
            {
                var tsb = new DB.TessellatedShapeBuilder();
                tsb.OpenConnectedFaceSet(false);
                for (int t = start; t < Math.Min(pts.Count, start + 150); t++)
                {
                    Pt2 p = pts[t];
                    // The seed comes from the position, so a tree at the same spot keeps its size
                    // across imports.
                    var rnd = new System.Random((int)(p.X * 7919.0 + p.Y * 104729.0));
                    double ground = Gz(p.X, p.Y);
                    // Trunk height 1.8 to 3.2 m, trunk radius 0.14 to 0.24 m and crown size 1.8 to
                    // 3.8 m; the crown centre sits three quarters of the size above the trunk top.
                    double trunk = 1.8 + rnd.NextDouble() * 1.4;
                    double radius = 0.14 + rnd.NextDouble() * 0.1;
                    double size = 1.8 + rnd.NextDouble() * 2.0;
                    double centreZ = ground + trunk + size * 0.75;
                    for (int k = 0; k < 6; k++)
                    {
                        double a0 = Math.PI * k / 3.0;
                        double a1 = Math.PI * (k + 1) / 3.0;
                        // The trunk starts 0.3 m below the ground, so a slope leaves no gap, and
                        // rises to the crown centre.
                        DB.XYZ b0 = X(p.X + Math.Cos(a0) * radius, p.Y + Math.Sin(a0) * radius, ground - 0.3);
                        DB.XYZ b1 = X(p.X + Math.Cos(a1) * radius, p.Y + Math.Sin(a1) * radius, ground - 0.3);
                        DB.XYZ t1 = X(p.X + Math.Cos(a1) * radius, p.Y + Math.Sin(a1) * radius, centreZ);
                        DB.XYZ t0 = X(p.X + Math.Cos(a0) * radius, p.Y + Math.Sin(a0) * radius, centreZ);
                        tsb.AddFace(new DB.TessellatedFace(new List<DB.XYZ> { b0, b1, t1 }, bark));
                        tsb.AddFace(new DB.TessellatedFace(new List<DB.XYZ> { b0, t1, t0 }, bark));
                    }
                    // The crown is stretched a little by random radii: 0.9 to 1.1 of the size
                    // across and 0.8 to 1.1 upright.
                    double rx = size * (0.9 + rnd.NextDouble() * 0.2);
                    double ry = size * (0.9 + rnd.NextDouble() * 0.2);
                    double rz = size * (0.8 + rnd.NextDouble() * 0.3);
                    for (int i = 0; i < crown.Count; i += 3)
                    {
                        var tri = new List<DB.XYZ>(3);
                        for (int j = 0; j < 3; j++)
                        {
                            double[] v = crown[i + j];
                            tri.Add(X(p.X + v[0] * rx, p.Y + v[1] * ry, centreZ + v[2] * rz));
                        }
                        tsb.AddFace(new DB.TessellatedFace(tri, leaves));
                    }
                    made++;
                }
                tsb.CloseConnectedFaceSet();
                tsb.Target = RevitEnums.TsbTargetAny;
                tsb.Fallback = RevitEnums.TsbFallbackMesh;
                try
                {
                    tsb.Build();
                    DB.DirectShape ds;
                    try
                    {
                        // Trees go in the Planting category; if Revit refuses that category for a
                        // DirectShape, Generic Model takes them.
                        ds = DB.DirectShape.CreateElement(doc, new DB.ElementId(planting));
                    }
                    catch
                    {
                        ds = DB.DirectShape.CreateElement(doc, new DB.ElementId(RevitEnums.GenericModelCategory));
                    }
                    ds.SetShape(tsb.GetBuildResult().GetGeometricalObjects());
                    try { ds.Name = "Trees"; } catch { }
                }
                catch (Exception ex)
                {
                    Log.Write("site trees: " + ex.Message);
                }
            }
            return made;
        }

        /// <summary>
        /// Builds one DirectShape from a triangle list in the given category, falling back to
        /// Generic Model, with the given material and name. Triangles with an edge under 0.004 ft
        /// are left out, and a failure is logged.
        /// </summary>
        private static void Shape(DB.Document doc, DB.BuiltInCategory cat, List<DB.XYZ[]> tris, DB.ElementId mat, string name)
        {
            try
            {
                var tsb = new DB.TessellatedShapeBuilder();
                tsb.OpenConnectedFaceSet(false);
                foreach (DB.XYZ[] t in tris)
                {
                    if (t[0].DistanceTo(t[1]) < 0.004 || t[1].DistanceTo(t[2]) < 0.004 || t[2].DistanceTo(t[0]) < 0.004) continue;
                    tsb.AddFace(new DB.TessellatedFace(new List<DB.XYZ> { t[0], t[1], t[2] }, mat));
                }
                tsb.CloseConnectedFaceSet();
                tsb.Target = RevitEnums.TsbTargetAny;
                tsb.Fallback = RevitEnums.TsbFallbackMesh;
                tsb.Build();
                DB.DirectShape ds;
                try
                {
                    ds = DB.DirectShape.CreateElement(doc, new DB.ElementId(cat));
                }
                catch
                {
                    ds = DB.DirectShape.CreateElement(doc, new DB.ElementId(RevitEnums.GenericModelCategory));
                }
                ds.SetShape(tsb.GetBuildResult().GetGeometricalObjects());
                try { ds.Name = name; } catch { }
            }
            catch (Exception ex)
            {
                Log.Write("site " + name + ": " + ex.Message);
            }
        }

        // The ground material: on the element where it can be set, else on a
        // type of its own whose layers all carry it.
        private static void GroundLook(DB.Document doc, DB.Element terrain)
        {
            // A ground material chosen in the session wins; otherwise the default ground material
            // is made with its colour forced.
            DB.ElementId mat = Pick(doc, cur != null ? cur.MatGround : "", () => Mat(doc, "Pelvatra - Site Ground", 202, 182, 155, true));
            if (mat == DB.ElementId.InvalidElementId) return;
            try
            {
                // Where the terrain's material parameter can be written directly, that is enough
                // and the type is left alone.
                DB.Parameter p = terrain.get_Parameter(RevitEnums.MaterialIdParam);
                if (p != null && !p.IsReadOnly)
                {
                    p.Set(mat);
                    return;
                }
            }
            catch { }
            try
            {
                var baseType = doc.GetElement(terrain.GetTypeId()) as DB.ElementType;
                if (baseType == null) return;
                DB.ElementType type = null;
                foreach (DB.Element el in new DB.FilteredElementCollector(doc).WhereElementIsElementType().ToElements())
                {
                    // A ground type from an earlier import is reused; otherwise the terrain's own
                    // type is duplicated.
                    if (el.GetType() == baseType.GetType() && el.Name == "Pelvatra Ground")
                    {
                        type = el as DB.ElementType;
                        break;
                    }
                }
                if (type == null) type = baseType.Duplicate("Pelvatra Ground");
                MethodInfo getCs = type.GetType().GetMethod("GetCompoundStructure");
                MethodInfo setCs = type.GetType().GetMethod("SetCompoundStructure");
                object cs = getCs != null ? getCs.Invoke(type, null) : null;
                if (cs != null && setCs != null)
                {
                    MethodInfo getLayers = cs.GetType().GetMethod("GetLayers");
                    MethodInfo setMat = cs.GetType().GetMethod("SetMaterialId");
                    var layers = getLayers != null ? getLayers.Invoke(cs, null) as System.Collections.ICollection : null;
                    if (layers != null && setMat != null)
                    {
                        for (int i = 0; i < layers.Count; i++)
                        {
                            try { setMat.Invoke(cs, new object[] { i, mat }); } catch { }
                        }
                    }
                    setCs.Invoke(type, new object[] { cs });
                }
                // The fill colour is only set when no ground material was chosen.
                if (cur == null || string.IsNullOrEmpty(cur.MatGround))
                {
                    try
                    {
                        DB.BuiltInParameter bip;
                        if (Enum.TryParse<DB.BuiltInParameter>("COARSE_SCALE_FILL_PATTERN_COLOR", out bip))
                        {
                            DB.Parameter p = type.get_Parameter(bip);
                            if (p != null && !p.IsReadOnly) p.Set(10204874);
                        }
                    }
                    catch { }
                }
                // The terrain switches to the new type even when its layer structure could not be
                // changed.
                terrain.ChangeTypeId(type.Id);
            }
            catch (Exception ex)
            {
                Log.Write("site ground material: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
            }
        }

        // A project material by name, or the fallback.
        private static DB.ElementId Pick(DB.Document doc, string name, Func<DB.ElementId> fallback)
        {
            // The fallback is a delegate, so default materials are only created when no project
            // material has the name; the first exact match wins.
            if (!string.IsNullOrEmpty(name))
            {
                try
                {
                    foreach (DB.Element el in new DB.FilteredElementCollector(doc).OfClass(typeof(DB.Material)).ToElements())
                    {
                        if (el.Name == name) return el.Id;
                    }
                }
                catch { }
            }
            return fallback();
        }

        /// <summary>
        /// Maps every project material name, ignoring case and keeping the first of equal names, to
        /// its colour and an "id:" text holding its element id; an invalid colour reads as grey
        /// 200. On a failure the entries gathered so far are returned.
        /// </summary>
        public static Dictionary<string, KeyValuePair<int[], string>> MaterialLooks(DB.Document doc)
        {
            var looks = new Dictionary<string, KeyValuePair<int[], string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (DB.Element el in new DB.FilteredElementCollector(doc).OfClass(typeof(DB.Material)).ToElements())
                {
                    var m = el as DB.Material;
                    if (m == null || string.IsNullOrEmpty(m.Name) || looks.ContainsKey(m.Name)) continue;
                    int[] rgb = new int[] { 200, 200, 200 };
                    try
                    {
                        if (m.Color != null && m.Color.IsValid) rgb = new int[] { m.Color.Red, m.Color.Green, m.Color.Blue };
                    }
                    catch { }
                    looks[m.Name] = new KeyValuePair<int[], string>(rgb, "id:" + RevitCompat.Value(m.Id).ToString());
                }
                return looks;
            }
            catch
            {
                return looks;
            }
        }

        /// <summary>
        /// Returns the texture file path of the material whose numeric id is given, only when that
        /// file exists; an unparsable id, a missing texture or any failure gives null.
        /// </summary>
        public static string TextureOf(DB.Document doc, string idText)
        {
            try
            {
                long id;
                if (!long.TryParse(idText, out id)) return null;
                TextureKit.Tex tex = TextureKit.FromMaterial(doc, RevitCompat.Id(id));
                return tex != null && !string.IsNullOrEmpty(tex.Path) && System.IO.File.Exists(tex.Path) ? tex.Path : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lists every non-empty material name in the project, sorted ignoring case; a failure
        /// leaves the names read so far.
        /// </summary>
        public static List<string> MaterialNames(DB.Document doc)
        {
            var names = new List<string>();
            try
            {
                foreach (DB.Element el in new DB.FilteredElementCollector(doc).OfClass(typeof(DB.Material)).ToElements())
                {
                    if (!string.IsNullOrEmpty(el.Name)) names.Add(el.Name);
                }
            }
            catch { }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// Ensures a project material by name through FamilyKit.EnsureMaterial; with force, the
        /// given colour is written over whatever the material had. Any failure returns
        /// InvalidElementId, which callers such as Look skip.
        /// </summary>
        private static DB.ElementId Mat(DB.Document doc, string name, int r, int g, int b, bool force = false)
        {
            try
            {
                DB.ElementId id = FamilyKit.EnsureMaterial(doc, name, new MaterialInfo(name, (byte)r, (byte)g, (byte)b, false)) ?? DB.ElementId.InvalidElementId;
                if (force && id != DB.ElementId.InvalidElementId)
                {
                    var m = doc.GetElement(id) as DB.Material;
                    if (m != null) m.Color = new DB.Color((byte)r, (byte)g, (byte)b);
                }
                return id;
            }
            catch
            {
                return DB.ElementId.InvalidElementId;
            }
        }

        // Asphalt in the colour of the terrain's primary contour lines.
        private static DB.ElementId StreetMat(DB.Document doc)
        {
            int r = 40;
            int g = 40;
            int b = 40;
            // The Toposolid category is tried first, then Topography; the first one that yields a
            // line colour ends the search, and the dark grey of 40 stays if neither does.
            foreach (string name in new string[] { "OST_Toposolid", "OST_Topography" })
            {
                try
                {
                    DB.Category cat = doc.Settings.Categories.get_Item(RevitEnums.Cat(name));
                    if (cat == null || cat.SubCategories == null) continue;
                    DB.Category line = null;
                    foreach (DB.Category sub in cat.SubCategories)
                    {
                        string subName = sub.Name ?? "";
                        // A subcategory with Primary in its name wins at once; otherwise the first
                        // one with Contour in its name is kept.
                        if (subName.IndexOf("Primary", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            line = sub;
                            break;
                        }
                        if (line == null && subName.IndexOf("Contour", StringComparison.OrdinalIgnoreCase) >= 0) line = sub;
                    }
                    if (line == null || line.LineColor == null) continue;
                    r = line.LineColor.Red;
                    g = line.LineColor.Green;
                    b = line.LineColor.Blue;
                }
                catch
                {
                    continue;
                }
                break;
            }
            return Mat(doc, "Pelvatra - Asphalt", r, g, b, true);
        }

        // A model line from a to b on a sketch plane that contains it.
        private static bool Draped(DB.Document doc, DB.XYZ a, DB.XYZ b)
        {
            try
            {
                DB.XYZ d = b.Subtract(a);
                // Lines shorter than 0.05 ft make nothing and return false.
                if (d.GetLength() < 0.05) return false;
                var flat = new DB.XYZ(d.X, d.Y, 0);
                // The plane normal is the horizontal direction crossed with Z, so the plane stands
                // vertical and holds a sloped line; a vertical line takes X as its normal and a
                // level line a horizontal plane.
                DB.XYZ normal = flat.GetLength() < 1e-06 ? DB.XYZ.BasisX : flat.Normalize().CrossProduct(DB.XYZ.BasisZ);
                if (Math.Abs(d.Z) < 1e-06) normal = DB.XYZ.BasisZ;
                DB.SketchPlane plane = DB.SketchPlane.Create(doc, DB.Plane.CreateByNormalAndOrigin(normal, a));
                doc.Create.NewModelCurve(DB.Line.CreateBound(a, b), plane);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
