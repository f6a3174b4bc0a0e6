/*
 * Runs the site import as a loop around a dialog. The project's location and north angle seed a
 * session that a static field keeps across runs, and the selection or a later pick sets the land
 * outline. Each import fetches map context and ground levels, then builds everything in one
 * transaction. Import wraps ImportCore so that held credits are committed only when the build
 * returns true, and released otherwise. After the commit, pending street, water and building
 * families are loaded, the active view is zoomed and a summary lists what was built or skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>Site and land from the map: OpenStreetMap gives the buildings, the streets, trees and water
    /// around the land (a slow answer is told, not treated as empty), and the ground levels shape the terrain.</summary>
    [Transaction(TransactionMode.Manual)]
    public class SiteCommand : IExternalCommand
    {
        const double Ft = 3.280839895013123;
        /// <summary>
        /// Kept between runs of the command, so a second run reopens with the same land and the
        /// same fetched map data.
        /// </summary>
        static SiteSession session;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Without the cloud check passing, nothing is read or built.
            if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            try
            {
                // site orientation and location — the project's own (survey point / true north), a fixed point as fallback
                double lat = 31.9539, lon = 35.9106, north = 0.0;
                string place = "";
                try
                {
                    SiteLocation sl = doc.SiteLocation;
                    // Revit stores the site latitude and longitude in radians, so they are turned
                    // into degrees: π/4 gives 45.
                    lat = sl.Latitude * 180.0 / Math.PI;
                    lon = sl.Longitude * 180.0 / Math.PI;
                    place = sl.PlaceName ?? "";
                }
                catch { }
                // The angle of the project position at the origin is the project's rotation, in
                // radians. Outline later uses it to turn picked outlines the same way the drawings
                // are turned. If reading it throws, the angle stays 0.
                try { north = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle; }
                catch { }

                SiteSession s = session;
                // A stored session is reused unless it holds nothing: no project name, no land and
                // no fetched data. Only then is a new one started from the project location.
                if (s == null || (s.Project.Length == 0 && s.Land.Count == 0 && s.Data == null))
                {
                    s = new SiteSession { Lat0 = lat, Lon0 = lon, PlaceName = place };
                    try
                    {
                        string t = doc.Title ?? "";
                        // Drops the file extension from the title, so "Tower.rvt" becomes "Tower".
                        if (t.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) t = t.Substring(0, t.Length - 4);
                        s.Project = t;
                    }
                    catch { }
                }
                // Set on every run, even for a reused session, so the angle follows the project's
                // current location.
                s.North = north;
                // what is already picked when the dialog opens
                try
                {
                    // The first selected element that yields an outline of at least three points
                    // becomes the land. LandPicked gets its own list, so later changes to Land
                    // leave the picked shape as it was.
                    foreach (ElementId id in uidoc.Selection.GetElementIds())
                    {
                        RevitParametricFacade.Core.Pt2 pick;
                        List<RevitParametricFacade.Core.Pt2> l = Outline(doc, doc.GetElement(id), north, out pick);
                        if (l.Count >= 3) { s.Land = l; s.LandAt = pick; s.LandPicked = new List<RevitParametricFacade.Core.Pt2>(l); break; }
                    }
                }
                catch { }
                session = s;

                // The dialog is shown again after every pick or import. The loop ends only on a
                // successful OK import, on a cancel, or on an exception.
                while (true)
                {
                    // The material lists are read again each time the dialog opens, so they match
                    // the document after any earlier import.
                    SiteDialog.ProjectMaterials = SiteImport.MaterialNames(doc);
                    SiteDialog.ProjectLooks = SiteImport.MaterialLooks(doc);
                    SiteDialog.TextureOf = idText => SiteImport.TextureOf(doc, idText);
                    using (SiteDialog dlg = new SiteDialog(s, place, lat, lon))
                    {
                        DialogResult res = dlg.ShowDialog(RevitOwner.Instance);
                        if (res == DialogResult.Yes && dlg.PickWhat == "site")
                        {
                            try
                            {
                                Reference r = uidoc.Selection.PickObject(ObjectType.Element,
                                    "Pelvatra: click the land (a floor, a room, a terrain or any element with its outline)");
                                RevitParametricFacade.Core.Pt2 pick;
                                List<RevitParametricFacade.Core.Pt2> o = Outline(doc, doc.GetElement(r), north, out pick);
                                if (o.Count >= 3)
                                {
                                    // If the session's origin differs from the project location by
                                    // more than 1e-6 degrees, it is moved to the project location
                                    // before the new land is stored.
                                    if (Math.Abs(s.Lat0 - lat) > 1e-6 || Math.Abs(s.Lon0 - lon) > 1e-6) s.Rebase(lat, lon);
                                    // The fetched map data belonged to the old land, so it is
                                    // dropped. This makes the next import fetch it again, and the
                                    // view is re-centred.
                                    s.Land = o; s.Data = null; s.ViewCentre = new RevitParametricFacade.Core.Pt2(0, 0);
                                    s.LandAt = pick; s.LandPicked = new List<RevitParametricFacade.Core.Pt2>(o);
                                }
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                            continue;   // back to the dialog, with what was just added
                        }
                        if (res == DialogResult.Yes && dlg.PickWhat == "import")
                        {
                            // Whether this import succeeds or not, the dialog comes back.
                            Import(uidoc, s);
                            continue;   // the dialog comes back for the next import
                        }
                        if (res == DialogResult.OK)
                        {
                            // OK ends the command only when the import succeeds. A refusal of
                            // credits, an abort or a failed ground read reopens the dialog
                            // instead.
                            if (Import(uidoc, s)) return Result.Succeeded;
                            continue;
                        }
                        return Result.Cancelled;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                // Any other error ends the command as failed, with its text handed back to Revit.
                message = ex.Message;
                return Result.Failed;
            }
        }

        // one import run is credited — the held credits are committed when it succeeds, or given back
        static bool Import(UIDocument uidoc, SiteSession s)
        {
            // Begin holds credits and hands back a grant. When it returns false, nothing is
            // imported.
            string grant;
            if (!SiteCredits.Begin(RevitOwner.Instance, out grant)) return false;
            bool done = false;
            // If ImportCore throws, done stays false, so the finally block gives the credits back.
            try { done = ImportCore(uidoc, s); return done; }
            finally
            {
                // An error while committing or releasing is only logged, so it neither hides the
                // import's result nor replaces its exception.
                try { if (done) SiteCredits.Commit(grant); else SiteCredits.Release(grant); }
                catch (Exception ex) { Log.Write("site credits: " + ex.Message); }
            }
        }

        static bool ImportCore(UIDocument uidoc, SiteSession s)
        {
            Document doc = uidoc.Document;
            SiteImport.Ground ground = null;
            // The map is read only when one of its layers is wanted. It is read only once per
            // land, because Data stays set until a new land is picked or a fetch fails.
            if (s.ImportBuildings || s.ImportRoads || s.ImportTrees || s.ImportWater)
            {
                if (s.Data == null)
                {
                    Busy.Show("Reading the buildings, streets and trees around the land (OpenStreetMap)...");
                    Busy.Percent(0.02, null);
                    try
                    {
                        double x0, y0, x1, y1;
                        SiteImport.Box(s, out x0, out y0, out x1, out y1);
                        double[] c = Geo.ToLatLon(s.Lat0, s.Lon0, (x0 + x1) / 2.0, (y0 + y1) / 2.0);
                        // The search reaches half the box diagonal plus 20, but never less than
                        // 150. A 200 × 100 box gives about 111.8 + 20 = 131.8, so 150 is used. A
                        // 400 × 300 box gives 250 + 20 = 270.
                        double reach = Math.Max(150, Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)) / 2.0 + 20);
                        // if the map answered without its buildings (its own error message says so), the call
                        // is not accepted as final: re-ask until the buildings are there or the user goes on
                        while (true)
                        {
                            string shortBuildings = null;
                            try
                            {
                                s.Data = SiteFetch.Context(c[0], c[1], reach);
                                // Notes starting with "Buildings" mean the answer came back
                                // without its buildings, and their text is shown to the user.
                                List<string> miss = s.Data.Notes.FindAll(n => n.StartsWith("Buildings"));
                                if (miss.Count > 0) shortBuildings = string.Join("\n", miss.ToArray());
                            }
                            catch (Exception ex)
                            {
                                Log.Write("site context: " + ex.Message);
                                s.Data = null;          // must be null, not a half-filled object
                                // A thrown fetch leaves Data null and shows the text that Deep
                                // draws from the exception. If that text is null, the loop ends
                                // with no map data.
                                shortBuildings = SiteFetch.Deep(ex);
                            }
                            if (shortBuildings == null) break;
                            Busy.Hide();
                            DialogResult ans = MessageBox.Show(RevitOwner.Instance,
                                Loc.T("The OpenStreetMap servers are busy right now, so part of the surroundings could not be read") + ":\n\n" + shortBuildings + "\n\n"
                                + Loc.T("Retry = ask the map servers again (recommended)\nIgnore = continue with what was read\nAbort = cancel"),
                                "Pelvatra - Site from Map", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning);
                            // Abort leaves no map data and returns false, so the credits are
                            // released.
                            if (ans == DialogResult.Abort) { s.Data = null; return false; }
                            // Busy was hidden for the message box, so it is shown again before the
                            // fetch is repeated.
                            if (ans == DialogResult.Retry) { Busy.Show("Reading the buildings, streets and trees around the land (OpenStreetMap)..."); Busy.Percent(0.02, null); continue; }
                            break;   // Ignore: build with what is there
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("site context: " + ex.Message);
                        s.Data = null;              // the map is a bonus here — a failure is noted and the rest goes on
                    }
                }
            }
            // Ground levels are needed by terrain, boundary, buildings and roads. The fetch's own
            // progress is spread over the range from 0.2 to 0.45.
            if (s.ImportTerrain || s.ImportBoundary || s.ImportBuildings || s.ImportRoads)
            {
                Busy.Show("Reading the ground levels of the land...");
                Busy.Percent(0.2, null);
                try { ground = SiteImport.FetchGround(s, f => Busy.Percent(0.2 + 0.25 * f, "Reading the ground levels of the land...")); }
                catch (Exception ex)
                {
                    Busy.Hide();
                    MessageBox.Show(RevitOwner.Instance, Loc.T("Could not read the ground levels (internet?)") + ": " + ex.Message, "Pelvatra");
                    // When terrain was not asked for, the build goes on with the ground left null.
                    if (s.ImportTerrain) return false;      // without the ground everything is at sea level
                }
            }

            Level level = null;
            try { level = uidoc.ActiveView.GenLevel; } catch { }
            // If the active view has no level, the level with the lowest project elevation is
            // used. A project with no levels leaves the level null.
            if (level == null)
            {
                // the active view has no level: the lowest level of the project
                foreach (Element le in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements())
                {
                    Level lv = le as Level;
                    if (lv != null && (level == null || lv.ProjectElevation < level.ProjectElevation)) level = lv;
                }
            }

            string result;
            using (Transaction t = new Transaction(doc, "Pelvatra - land from the map"))
            {
                // The removed count is reset before the transaction, so the summary counts only
                // the pieces dropped in this build.
                Quiet.Removed = 0;          // only the pieces Revit refuses here, not the ones the filter catches
                Quiet.ApplyFix(t);          // this file also holds a surface too planar for Revit — fixes are let through
                t.Start();
                Busy.Show("Building the site in Revit...");
                try
                {
                    // The build's own progress fraction is spread over the range from 0.45 to
                    // 0.95.
                    result = SiteImport.Build(doc, s, ground, level, (f, tx) => Busy.Percent(0.45 + 0.5 * f, tx));
                    Busy.Percent(0.9, "Revit is finishing the terrain with its streets and water (a big site takes Revit a little longer)...");
                    // Times only the commit, since that is where Revit regenerates the terrain.
                    Stopwatch sw = Stopwatch.StartNew();
                    t.Commit();             // Revit regenerates the terrain here
                    Log.Write("site timing: Revit finished the terrain (commit) in " + sw.ElapsedMilliseconds + " ms");
                }
                finally { Busy.Hide(); }
            }
            // the streets and the water as surfaces
            if (SiteImport.PendingSurfaces.Count > 0)
            {
                Busy.Show("Streets and water on the ground...");
                Busy.Hold(true);    // loading a family takes a while
                try
                {
                    string surfaces = SiteImport.SurfacesFamily(doc);
                    if (surfaces != null) result += "\n" + surfaces;
                }
                finally { Busy.Hide(); }
            }
            // the buildings: AFTER the terrain — the family stands on the surface Revit has built at that moment
            if (SiteImport.PendingBuildings.Count > 0)
            {
                Busy.Show("The buildings around as a Generic Model family...");
                Busy.Hold(true);            // loading a family from a file is minutes long — not a stuck run
                try
                {
                    string fam = SiteImport.BuildingsFamily(doc, s.MatBuilding);
                    if (fam != null) result += "\n" + fam;
                }
                finally { Busy.Hide(); }
            }
            try
            {
                // the active view is zoomed to show the whole new site
                Autodesk.Revit.DB.View active = uidoc.ActiveView;
                // The open UI views are reached by reflection, by name. If the method is not
                // found, or the active view is null, the zoom is skipped.
                MethodInfo openViews = active != null ? uidoc.GetType().GetMethod("GetOpenUIViews", Type.EmptyTypes) : null;
                System.Collections.IEnumerable uiViews = openViews != null ? openViews.Invoke(uidoc, null) as System.Collections.IEnumerable : null;
                if (uiViews != null)
                {
                    foreach (object uiView in uiViews)
                    {
                        object viewId = uiView.GetType().GetProperty("ViewId").GetValue(uiView, null);
                        // Only the UI view that shows the active view is zoomed. Any failure here
                        // is swallowed, so the import still counts as done.
                        if (viewId != null && viewId.Equals(active.Id))
                        {
                            uiView.GetType().GetMethod("ZoomToFit", Type.EmptyTypes).Invoke(uiView, null);
                            break;
                        }
                    }
                }
            }
            catch { }
            // Every map note starting with "Trees" adds the same line to the summary, saying that
            // trees and water were skipped.
            if (s.Data != null)
                foreach (string note in s.Data.Notes)
                    if (note.StartsWith("Trees")) result += "\nTrees and water were skipped this time (the map servers were slow) - run it again to add them";
            if (Quiet.Removed > 0) result += "\n" + Quiet.Removed + " small pieces Revit could not keep (broken outlines from the map) were left out";
            MessageBox.Show(RevitOwner.Instance, Loc.T("Brought into Revit") + ":\n" + result, "Pelvatra");
            // Returning true is what makes Import commit the held credits.
            return true;
        }

        // a land picked in the model is the OUTLINE of its longest edge loop, around its centroid, turned by
        // the project angle the same way the drawings are
        static List<Pt2> Outline(Document doc, Element e, double north, out Pt2 at)
        {
            // An element that fails to give rings returns an empty list, with the pick point at
            // (0, 0).
            List<Pt2> r = new List<Pt2>();
            Pt2 pick;
            at = new Pt2(0, 0);
            List<double[]> rings;
            string why;
            if (e == null || !ZoningService.Site(doc, e, out rings, out why) || rings.Count == 0) return r;
            double[] longest = rings[0];
            // Rings are flat x, y arrays. The longest array, meaning the one with the most points,
            // is taken as the outline.
            foreach (double[] rg in rings) if (rg.Length > longest.Length) longest = rg;
            // Values are read in pairs, so an odd trailing value is ignored.
            for (int i = 0; i + 1 < longest.Length; i += 2) r.Add(new Pt2(longest[i], longest[i + 1]));
            Pt2 c = pick = SketchModel.Centroid(r);     // where the picked element stood relative to its outline
            at = pick;
            // Each point is shifted to the centroid and turned counter-clockwise by the north
            // angle. With an angle of π/2, an offset of (1, 0) becomes (0, 1).
            double ca = Math.Cos(north), sa = Math.Sin(north);
            for (int i = 0; i < r.Count; i++)
            {
                double x = r[i].X - c.X, y = r[i].Y - c.Y;
                r[i] = new Pt2(x * ca - y * sa, x * sa + y * ca);
            }
            return r;
        }

        // the board as a picture in the project: a drafting view with the png placed on it
        static void PutOnView(UIDocument uidoc, string png, string name)
        {
            Document doc = uidoc.Document;
            Autodesk.Revit.DB.View view = null;
            try
            {
                using (Transaction t = new Transaction(doc, "Pelvatra - site analysis board"))
                {
                    Quiet.Apply(t);
                    t.Start();
                    ElementId dtype = ElementId.InvalidElementId;
                    foreach (Element vft in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).ToElements())
                        if (((ViewFamilyType)vft).ViewFamily.ToString() == "Drafting") { dtype = vft.Id; break; }
                    ViewDrafting dv = ViewDrafting.Create(doc, dtype);
                    string vn = "Site analysis" + (string.IsNullOrEmpty(name) ? "" : " - " + name);
                    // A rejected name, such as one already taken, is retried with " (2)", then "
                    // (3)" and so on. Once i goes past 50, the loop stops and the view keeps
                    // whatever name it was given.
                    for (int i = 2; ; i++)
                    {
                        try { dv.Name = vn; break; }
                        catch { if (i > 50) break; vn = "Site analysis" + (string.IsNullOrEmpty(name) ? "" : " - " + name) + " (" + i + ")"; }
                    }
                    try { dv.Scale = 100; } catch { }
                    ImageType itype;
                    using (ImageTypeOptions iopt = new ImageTypeOptions(png, false, ImageTypeSource.Import))
                        itype = ImageType.Create(doc, iopt);
                    using (ImagePlacementOptions iplc = new ImagePlacementOptions())
                        ImageInstance.Create(doc, dv, itype.Id, iplc);
                    t.Commit();
                    view = dv;
                }
            }
            catch (Exception ex)
            {
                Log.Write("site board in Revit: " + ex.Message);
                MessageBox.Show(RevitOwner.Instance, Loc.T("The board was saved, but Revit could not place the picture") + ": " + ex.Message, "Pelvatra");
            }
            // Switches to the new view only when the transaction was committed.
            if (view != null) { try { uidoc.ActiveView = view; } catch { } }
        }
    }
}
