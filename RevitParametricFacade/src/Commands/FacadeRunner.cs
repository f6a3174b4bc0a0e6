using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// Runs the facade window on its hosts (walls, faces or floors, by spec) with the live
    /// preview, and builds the facade on every host. Also the picking and material helpers the
    /// other tools share.
    /// </summary>
    public static class FacadeRunner
    {
        /// <summary>The last confirmed facade settings, offered again the next time.</summary>
        public static FacadeParameters Last = new FacadeParameters();

        /// <summary>The last confirmed floor pattern settings.</summary>
        public static FacadeParameters LastFloor = new FacadeParameters();

        /// <summary>
        /// The facade window on these hosts. With no hosts it asks for them before the first
        /// build. Floors, roofs and ceilings (a "top|" spec) open the floor pattern window unless
        /// the context is given.
        /// </summary>
        public static Result Run(UIDocument uidoc, List<string> hosts, FacadeParameters fp, string title, ref string message,
                                 FacadeContext? context = null)
        {
            Document doc = uidoc.Document;
            hosts = hosts != null ? new List<string>(hosts) : new List<string>();
            FacadeContext ctx = context ?? (hosts.Count > 0 && hosts[0].StartsWith("top|") ? FacadeContext.Floor : FacadeContext.Facade);
            bool floor = ctx == FacadeContext.Floor;
            List<MaterialInfo> mats = CollectMaterials(doc);
            BuildStats stats = null;
            double L, H; List<List<Pt2>> region; SurfaceMap surf;
            Host(doc, hosts, out L, out H, out region, out surf);
            using (FacadeDialog d = new FacadeDialog(fp, L, H, hosts.Count, mats, title, region, ctx, true))
            {
                if (surf != null) d.Surface = surf;
                Action pick = () =>
                {
                    int k = d.PickKind >= 0 ? d.PickKind : (floor ? 2 : 0);
                    List<string> picked = PickHosts(uidoc, k);
                    // An empty pick keeps the hosts already chosen.
                    if (picked.Count == 0) return;
                    hosts.Clear(); hosts.AddRange(picked);
                    Host(doc, hosts, out L, out H, out region, out surf);
                    d.SetHosts(L, H, hosts.Count, region, HostLabel(hosts, k));
                    d.Surface = surf;
                };
                // With no hosts the first build asks for them; nothing picked returns to the window.
                Action prepare = () =>
                {
                    if (hosts.Count > 0) return;
                    d.PickKind = floor ? 2 : 0;
                    pick();
                    if (hosts.Count == 0) throw new OperationCanceledException();
                };
                Result r = LivePreview.Run(uidoc, d,
                    title == "Edit facade" ? "Pelvatra - edit facade" : floor ? "Pelvatra - floor pattern" : "Pelvatra - facade",
                    () => SettingsStore.Serialize(d.Result) + "|" + string.Join(";", hosts.ToArray()),
                    () =>
                    {
                        if (hosts.Count == 0) throw new InvalidOperationException("Nothing is selected yet.");
                        stats = FacadeService.Build(doc, hosts, d.Result, mats);
                        // Nothing at all made on any host: the first reason is the error.
                        if (stats.Solids + stats.Glass + stats.Voids == 0 && stats.Errors.Count > 0)
                            throw new InvalidOperationException(stats.Errors[0]);
                    }, prepare, pick);
                if (r != Result.Succeeded) return r;
                // An edit does not change what a fresh run starts from.
                if (title != "Edit facade") { if (floor) LastFloor = d.Result; else Last = d.Result; }
            }
            if (stats != null && stats.Errors.Count > 0)
                MessageBox.Show(RevitOwner.Instance, string.Join("\n", stats.Errors.Distinct().Take(6).ToArray()), "Pelvatra");
            return Result.Succeeded;
        }

        /// <summary>The first host's size (metres), outline and curved surface, as the layout
        /// sees it: mirrored with the elevation.</summary>
        static void Host(Document doc, List<string> hosts, out double L, out double H,
                         out List<List<Pt2>> region, out SurfaceMap surf)
        {
            L = 0; H = 0; region = null; surf = null;
            if (hosts.Count == 0) return;
            try
            {
                Element host; List<Rect2> openings;
                WallPath path = HostRef.Resolve(doc, hosts[0], out host, out openings);
                if (path == null) return;
                L = path.Length / WallPath.Ft; H = path.Height / WallPath.Ft;
                region = path.Region;
                if (region != null && path.Mirrored) region = LayoutEngine.MirrorRegion(region, L);
                surf = path.Surf;
            }
            catch (Exception ex) { Log.Write("facade host: " + ex.Message); }
        }

        /// <summary>The materials to choose from: the Pelvatra catalogue, then the project's own
        /// (a catalogue material already in the project is marked so).</summary>
        public static List<MaterialInfo> CollectMaterials(Document doc)
        {
            var project = new SortedDictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Material)).ToElements())
                {
                    Material m = e as Material;
                    if (m != null && !string.IsNullOrEmpty(m.Name) && !project.ContainsKey(m.Name)) project[m.Name] = m;
                }
            }
            catch (Exception ex) { Log.Write("materials: " + ex.Message); }
            var list = new List<MaterialInfo>();
            foreach (MaterialInfo c in MaterialCatalog.Pelvatra)
            {
                // The catalogue entries are shared, so one found in the project is copied.
                if (!project.ContainsKey(c.Name)) { list.Add(c); continue; }
                list.Add(new MaterialInfo(c.Name, c.R, c.G, c.B, true) { Transparency = c.Transparency, Gloss = c.Gloss, Kind = c.Kind, InProject = true });
                project.Remove(c.Name);
            }
            foreach (KeyValuePair<string, Material> kv in project)
            {
                byte r = 200, g = 200, b = 200; int tr = 0;
                try { Color col = kv.Value.Color; if (col != null && col.IsValid) { r = col.Red; g = col.Green; b = col.Blue; } tr = kv.Value.Transparency; }
                catch { }
                list.Add(new MaterialInfo(kv.Key, r, g, b, false) { InProject = true, Transparency = tr });
            }
            return list;
        }

        /// <summary>
        /// Asks for hosts in Revit: 0 walls, 1 faces (any flat face of a wall, floor, roof or
        /// mass), 2 floors, roofs or ceilings. Returns their specs; cancelling returns none.
        /// </summary>
        public static List<string> PickHosts(UIDocument uidoc, int kind)
        {
            Document doc = uidoc.Document;
            var specs = new List<string>();
            try
            {
                if (kind == 1)
                {
                    foreach (Reference r in uidoc.Selection.PickObjects(ObjectType.Face, new AnyFaceFilter(),
                                 "Pelvatra: click the faces for the facade, then Finish"))
                    {
                        string s = HostRef.FromPickedFace(doc, r);
                        if (s != null && !specs.Contains(s)) specs.Add(s);
                    }
                }
                else if (kind == 2)
                {
                    foreach (Reference r in uidoc.Selection.PickObjects(ObjectType.Element, new SlabFilter(),
                                 "Pelvatra: select the floors, roofs or ceilings, then Finish"))
                    {
                        Element e = doc.GetElement(r);
                        string s = e != null ? HostRef.TopOf(e) : null;
                        if (s != null && !specs.Contains(s)) specs.Add(s);
                    }
                }
                else
                {
                    foreach (Reference r in uidoc.Selection.PickObjects(ObjectType.Element, new WallOnly(),
                                 "Pelvatra: select the walls, then Finish"))
                    {
                        Element e = doc.GetElement(r);
                        if (e is Wall && !specs.Contains(e.UniqueId)) specs.Add(e.UniqueId);
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { specs.Clear(); }
            return specs;
        }

        /// <summary>A point picked in the view (the base of a dome, a drawing...). Cancelling
        /// throws Revit's OperationCanceledException.</summary>
        public static XYZ PickBase(UIDocument uidoc, string prompt)
        {
            return uidoc.Selection.PickPoint(prompt);
        }

        /// <summary>What the hosts are, for the window's status line: "3 walls", "1 face".</summary>
        public static string HostLabel(List<string> specs, int kind)
        {
            int n = specs != null ? specs.Count : 0;
            if (n == 0) return "";
            string what = kind == 2 ? "floor" : HostRef.Describe(specs[0]);
            return n + " " + Loc.T(n == 1 ? what : what + "s");
        }
    }
}
