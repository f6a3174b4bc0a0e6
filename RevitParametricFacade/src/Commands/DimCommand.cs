/*
 * Runs the dimensioning tool. Execute shows a view-choice dialog and sends its Mode down one of
 * three paths: RunLine, where the user clicks point pairs for single strings; RunViews, which
 * dimensions the chosen sections or elevations in a preview loop inside a transaction group; or
 * Run, which dimensions the walls of a plan through LivePreview. Hook gives the dialog callbacks
 * that read a view and draw trial dimensions. EditView reuses the same dialog and RunViews path to
 * redo a view's strings from stored settings. Before building, the plan and view paths try to make
 * the first chosen view active.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using View = Autodesk.Revit.DB.View;

namespace RevitParametricFacade.Commands {
    /// <summary>
    /// Manual mode is required because every path opens its own Transaction or TransactionGroup.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DimCommand : IExternalCommand {
        /// <summary>
        /// Returns Cancelled before anything is read or changed when PelvatraCloud.Ensure refuses.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return RevitEnums.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            try {
                Document doc = uidoc.Document;
                // Set only in Plan mode, so the chosen plan can be activated after the dialog has
                // been disposed.
                View sectionView = null;
                // The Line and view paths return from inside this block while the dialog is still
                // alive, which matters because RunViews reopens it for previews. The plan path
                // continues only after the dialog is disposed.
                using (DimViewsWindow dw = new DimViewsWindow(doc, uidoc.ActiveView, DimService.LinearTypes(doc))) {
                    // Hook must run before ShowDialog so the dialog's callbacks are in place when
                    // it opens.
                    Hook(doc, dw);
                    DialogResult pdr = dw.ShowDialog(RevitOwner.Instance);
                    if (pdr == DialogResult.Cancel) return RevitEnums.Cancelled;
                    // The strings "Line" and "Plan" choose the path. Any other mode goes to
                    // RunViews with the dialog result, and RunViews treats anything but OK or
                    // Retry as a cancel.
                    if (dw.Mode == "Line") return RunLine(uidoc, dw.LineType);
                    // In Plan mode an empty Chosen leaves sectionView null. Run then works on
                    // whatever view is active and refuses if that view is not a plan.
                    if (dw.Mode == "Plan") sectionView = dw.Chosen.Count > 0 ? dw.Chosen[0] : null;
                    else return RunViews(uidoc, dw, pdr);
                }
                // dimensioning a plan: it has to BE the active plan of the Revit session - a plan that the user
                // did not open stays half built all the same
                if (sectionView != null && !RevitCompat.Same(sectionView.Id, uidoc.ActiveView.Id))
                    try { uidoc.ActiveView = sectionView; } catch (Exception ex) { Log.Write("dims: open plan: " + ex.Message); }
                // With a null init, Run starts from default DimParameters, switches to Selected
                // mode if walls are selected, and deletes no earlier group.
                return Run(uidoc, null, null, ref message);
            } catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return RevitEnums.Cancelled; }
            catch (Exception ex) { message = ex.Message; return RevitEnums.Failed; }
        }

        /// <summary>Explains the drawn dimension strings to the dialog: what a view wants (where it cuts, which levels
        /// it has) and the trial drawing of them that the tab's own settings give.</summary>
        private static void Hook(Document doc, DimViewsWindow w) {
            // Both delegates close over doc, so they stay bound to the document the dialog was
            // built for.
            w.ReadSketch = delegate(View v) { return SectionSketchReader.Read(doc, v); };
            w.TrialDims = delegate(View v, DimViewOptions o) {
                // The note from TrialDims is discarded; only the returned trial drawing reaches
                // the dialog.
                string unused;
                return SectionSketchReader.TrialDims(doc, v, o, out unused); };
        }

        /// <summary>Opens the dimensions of a view again and edits the exact settings they were made with.</summary>
        public static Result EditView(UIDocument uidoc, string viewUid, string settings) {
            Document doc = uidoc.Document;
            // viewUid is looked up as a UniqueId. A deleted view gives null, which leads to the
            // message and Cancelled.
            View view = doc.GetElement(viewUid) as View;
            if (view == null) {
                System.Windows.Forms.MessageBox.Show(RevitOwner.Instance, RevitParametricFacade.UI.Loc.T("The view of these dimensions no longer exists."), "Pelvatra");
                return RevitEnums.Cancelled;
            }
            using (DimViewsWindow w = new DimViewsWindow(doc, view, DimService.LinearTypes(doc))) {
                Hook(doc, w);
                // If Deserialize yields null, the dialog is preset with default DimViewOptions.
                w.Preset(view, SettingsStore.Deserialize<DimViewOptions>(settings) ?? new DimViewOptions());
                DialogResult r = w.ShowDialog(RevitOwner.Instance);
                // Editing only redoes view strings. Switching the dialog to Plan or Line mode
                // cancels rather than running those paths.
                if (r == DialogResult.Cancel || w.Mode == "Plan" || w.Mode == "Line") return RevitEnums.Cancelled;
                return RunViews(uidoc, w, r);
            }
        }

        /// <summary>"Dimension <i>through a line</i>": dimension linear dimension strings between two clicked points.</summary>
        private static Result RunLine(UIDocument uidoc, string typeName) {
            Document doc = uidoc.Document;
            View view = uidoc.ActiveView;
            DimensionType type = null;
            // Finds a linear DimensionType by exact name. An empty name or no match leaves type
            // null, and null is passed on to DimSmart.Through.
            if (!string.IsNullOrEmpty(typeName))
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).ToElements())
                    if (e.Name == typeName && e is DimensionType && ((DimensionType)e).StyleType == DimensionStyleType.Linear) { type = (DimensionType)e; break; }
            // a dimension's plane comes from the view, and dimension off a section / an elevation has to have a
            // work plane put on it first
            try {
                // Only non-plan views lacking a SketchPlane get one, placed through the view
                // origin and normal to ViewDirection. It is made in its own transaction, so it
                // stays even if no dimension is made later. A failure is logged and picking still
                // goes ahead.
                if (!DimService.IsPlan(view) && view.SketchPlane == null)
                    using (Transaction t = new Transaction(doc, "Pelvatra - work plane")) {
                        Quiet.Apply(t); t.Start();
                        view.SketchPlane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(view.ViewDirection, view.Origin));
                        t.Commit();
                    }
            } catch (Exception ex) { Log.Write("dims line: work plane: " + ex.Message); }
            // Counts committed dimensions. The command reports Succeeded only when at least one
            // was made.
            int made = 0;
            // Each pass picks two points and makes one dimension in its own transaction, so every
            // string is a separate undo step. Esc at either prompt ends the loop.
            while (true) {
                XYZ from, to; string err;
                try {
                    from = uidoc.Selection.PickPoint(RevitParametricFacade.UI.Loc.T("Pelvatra: click where the dimension line starts (Esc to finish)"));
                    to = uidoc.Selection.PickPoint(RevitParametricFacade.UI.Loc.T("Pelvatra: click where the dimension line ends"));
                } catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }
                catch (Exception ex) { MessageBox.Show(RevitOwner.Instance, ex.Message, "Pelvatra"); break; }
                // err starts null each pass, so a message appears only when Through or its
                // exception sets one.
                err = null;
                using (Transaction t = new Transaction(doc, "Pelvatra - dimension through a line")) {
                    Quiet.Apply(t); t.Start();
                    Dimension made1 = null;
                    try { made1 = DimSmart.Through(doc, view, from, to, type, false, out err); }
                    catch (Exception ex) { err = ex.Message; Log.Write("dims line: " + ex); }
                    // Only a non-null dimension is committed, together with its record. A null
                    // result rolls the transaction back, and a failed record save does not block
                    // the commit.
                    if (made1 != null) {
                        // The record has kind "DimsLine" and empty settings, and it stores the
                        // view's UniqueId in WallId.
                        try { SettingsStore.Save(made1, new PelvatraRecord { Kind = "DimsLine", Settings = "", WallId = view.UniqueId }); } catch { }
                        made++;
                        t.Commit();
                    } else t.RollBack();
                }
                // Shown after the transaction closes, so the message can follow a dimension that
                // was committed.
                if (err != null) MessageBox.Show(RevitOwner.Instance, RevitParametricFacade.UI.Loc.T(err), "Pelvatra");
            }
            if (made <= 0) return RevitEnums.Cancelled;
            return RevitEnums.Succeeded;
        }

        /// <summary>Dimensions every chosen section / elevation; a preview reopens the window until OK or Cancel.</summary>
        public static Result RunViews(UIDocument uidoc, DimViewsWindow w, DialogResult r) {
            Document doc = uidoc.Document;
            // the first chosen view has to be open: a string made against a view that is not active stays half built
            if (w.Chosen.Count > 0 && !RevitCompat.Same(w.Chosen[0].Id, uidoc.ActiveView.Id))
                try { uidoc.ActiveView = w.Chosen[0]; } catch (Exception ex) { Log.Write("dims: open view: " + ex.Message); }
            // Each preview's transaction goes into this group. OK assimilates them into one undo
            // step, every other exit rolls them all back, and finally disposes the group in every
            // case.
            TransactionGroup group = new TransactionGroup(doc, "Pelvatra - dimensions in sections / elevations");
            try {
                group.Start();
                List<ElementId> draft = new List<ElementId>();   // previews already drawn for this window (the OK keeps them, Cancel unwinds them)
                while (true) {
                    // Only OK builds for real and Retry builds a preview. Any other result rolls
                    // back the whole group, earlier previews included.
                    if (r != DialogResult.OK && r != DialogResult.Retry) { group.RollBack(); return RevitEnums.Cancelled; }
                    int made = 0, views = 0; List<string> notes = new List<string>();
                    DimViewOptions options = w.Options;
                    using (Transaction t = new Transaction(doc, "Pelvatra - dimensions")) {
                        Quiet.Apply(t); t.Start();
                        // Removes the previous preview's elements first, so repeated previews do
                        // not stack strings. Elements already gone are skipped, and delete errors
                        // are ignored.
                        foreach (ElementId keep in draft) try { if (doc.GetElement(keep) != null) doc.Delete(keep); } catch { }
                        draft.Clear();
                        foreach (View v in w.Chosen)
                            try {
                                // With Replace set, strings from earlier runs that Previous finds
                                // are deleted before building.
                                if (options.Replace) foreach (Element x in DimViewService.Previous(doc, v)) try { doc.Delete(x.Id); } catch { }
                                // what is added now is recorded so the next pass removes exactly what it put there
                                HashSet<string> before = new HashSet<string>();
                                foreach (Element x in DimViewService.Previous(doc, v)) before.Add(x.UniqueId);
                                string note; int n = DimViewService.Build(doc, v, options, out note);
                                // Example: before holds {a, b} and Previous now returns a, b, c,
                                // d, so only c and d go into draft.
                                foreach (Element x in DimViewService.Previous(doc, v)) if (!before.Contains(x.UniqueId)) draft.Add(x.Id);
                                // views counts only views that got at least one string. For
                                // example, three chosen views getting 4, 0 and 2 strings give made
                                // 6 and views 2.
                                made += n; if (n > 0) views++;
                                if (note != null) notes.Add(v.Name + ": " + RevitParametricFacade.UI.Loc.T(note));
                            } catch (Exception ex) { notes.Add(v.Name + ": " + ex.Message); Log.Write("dims in " + v.Name + ": " + ex); }
                        t.Commit();
                    }
                    try { uidoc.RefreshActiveView(); } catch { }
                    string msg = string.Format(RevitParametricFacade.UI.Loc.T("{0} dimension strings in {1} of {2} views."), made, views, w.Chosen.Count);
                    if (r == DialogResult.OK) {
                        // Assimilate keeps this pass. The summary is shown only when there are
                        // notes or nothing was made.
                        group.Assimilate();
                        if (notes.Count > 0 || made == 0)
                            System.Windows.Forms.MessageBox.Show(RevitOwner.Instance, msg + (notes.Count > 0 ? "\n\n" + string.Join("\n", notes.ToArray()) : ""), "Pelvatra");
                        return RevitEnums.Succeeded;
                    }
                    // Only the first note fits the preview line. The reopened dialog's result then
                    // drives the next pass.
                    w.ShowPreviewInfo(msg + (notes.Count > 0 ? "  ·  " + notes[0] : ""));
                    r = w.ShowDialog(RevitOwner.Instance);
                    // Changing mode during a preview rolls back all previews, because those paths
                    // need a fresh start.
                    if (w.Mode == "Plan" || w.Mode == "Line") { group.RollBack(); System.Windows.Forms.MessageBox.Show(RevitOwner.Instance, RevitParametricFacade.UI.Loc.T("Open the tool again for a floor plan or a line."), "Pelvatra"); return RevitEnums.Cancelled; }
                }
            } finally { if (group != null) group.Dispose(); }
        }

        /// <summary>Dimensions the walls of the active plan (or of every floor plan), and optionally every section / elevation.</summary>
        public static Result Run(UIDocument uidoc, DimParameters init, string title, ref string message) {
            Document doc = uidoc.Document;
            View view = uidoc.ActiveView;
            // Plan dimensions are built in the active view, so any other view type stops here.
            if (!DimService.IsPlan(view)) {
                System.Windows.Forms.MessageBox.Show(RevitOwner.Instance, RevitParametricFacade.UI.Loc.T("Open a floor plan (or ceiling / area plan) first: the dimensions are made in the active plan view."), "Pelvatra");
                return RevitEnums.Cancelled;
            }
            ICollection<ElementId> selection = null;
            try { selection = uidoc.Selection.GetElementIds(); } catch { }
            DimParameters start = init ?? new DimParameters();
            // fresh run with walls selected: start on the selection instead of the whole plan
            if (init == null && selection != null && selection.Count > 0) {
                foreach (ElementId id in selection)
                    if (doc.GetElement(id) is Wall) { start.Mode = DimMode.Selected; break; }
            }
            // chosen equals all when nothing is selected. The dialog's scene is chosen in Selected
            // mode and all otherwise.
            DimService.Capture all = DimService.Read(doc, view, null);          // every wall in the plan
            DimService.Capture chosen = (selection != null && selection.Count > 0)
                ? DimService.Read(doc, view, selection) : all;
            List<ElementId> old = new List<ElementId>();
            // When editing an existing group, its elements are collected so every build pass
            // deletes them before rebuilding.
            if (init != null && !string.IsNullOrEmpty(init.Group))
                foreach (Element e in DimService.GroupOf(doc, init.Group)) old.Add(e.Id);

            string note = null;
            using (DimDialog dlg = new DimDialog(start, (start.Mode == DimMode.Selected ? chosen : all).Scene, all.Types, title))
            {
                // The first delegate serializes the dialog result and the second builds the
                // dimensions. The fourth lets the user pick walls.
                Result res = LivePreview.Run(uidoc, dlg, "Pelvatra - dimensions",
                    delegate { return SettingsStore.Serialize(dlg.Result); },
                    delegate {
                        DimService.Capture c = dlg.Result.Mode == DimMode.Selected ? chosen : all;
                        // remember the walls so a reopened window starts with the same selection
                        if (dlg.Result.Mode == DimMode.Selected) {
                            List<string> ids = new List<string>();
                            // Walls without an Id are skipped. Ids "a" and "b" are stored as
                            // "a,b".
                            foreach (DimWall w in c.Scene.Walls) if (!string.IsNullOrEmpty(w.Id)) ids.Add(w.Id);
                            dlg.Result.Walls = string.Join(",", ids.ToArray());
                        }
                        using (Transaction t = new Transaction(doc, "Pelvatra - dimensions")) {
                            Quiet.Apply(t); t.Start();
                            // old is never cleared, so later passes skip elements already deleted
                            // through the GetElement null check.
                            foreach (ElementId id in old) try { if (doc.GetElement(id) != null) doc.Delete(id); } catch { }
                            int made2 = 0;
                            // AllPlans is ignored in Selected mode. Each floor plan is read fresh,
                            // and a failed plan is logged and not counted.
                            if (dlg.Result.AllPlans && dlg.Result.Mode != DimMode.Selected) {
                                // dimension every floor plan, not just the active one
                                int plans = 0;
                                foreach (Element el in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).ToElements()) {
                                    ViewPlan pv = el as ViewPlan;
                                    // Compares the ViewType enum name, so ceiling and area plans
                                    // are left out.
                                    if (pv == null || pv.IsTemplate || pv.ViewType.ToString() != "FloorPlan") continue;
                                    try {
                                        string pn; made2 += DimService.Build(doc, pv, DimService.Read(doc, pv, null), dlg.Result, out pn);
                                        plans++;
                                    } catch (Exception ex) { Log.Write("dims in " + pv.Name + ": " + ex.Message); }
                                }
                                // For example, 12 strings over 3 plans give "12 dimension strings
                                // in 3 floor plans.", translated later at display time.
                                note = made2.ToString() + " dimension strings in " + plans.ToString() + " floor plans.";
                            }
                            else
                                made2 = DimService.Build(doc, view, c, dlg.Result, out note);
                            // dimension every elevation and section too
                            if (dlg.Result.Views && dlg.Result.Mode != DimMode.Selected && LivePreview.Draft) LivePreview.DraftUsed = true;
                            else if (dlg.Result.Views && dlg.Result.Mode != DimMode.Selected) {
                                int views = 0, vmade = 0;
                                // Replace is forced, so each view's earlier strings are deleted;
                                // only DimType carries over from the plan settings.
                                DimViewOptions vo = new DimViewOptions { DimType = dlg.Result.DimType, Replace = true };
                                foreach (Element el in new FilteredElementCollector(doc).OfClass(typeof(View)).ToElements()) {
                                    View v = el as View;
                                    if (v == null || !DimViewService.IsSectionOrElevation(v)) continue;
                                    try {
                                        foreach (Element x in DimViewService.Previous(doc, v)) try { doc.Delete(x.Id); } catch { }
                                        string vn; int n = DimViewService.Build(doc, v, vo, out vn);
                                        if (n > 0) { views++; vmade += n; }
                                    } catch (Exception ex) { Log.Write("dims in " + v.Name + ": " + ex.Message); }
                                }
                                // Appended on a new line after any plan note, and only when some
                                // view got strings.
                                if (views > 0) note = (note == null ? "" : note + "\n") + vmade.ToString()
                                    + " dimension strings in " + views.ToString() + " elevations / sections.";
                            }
                            // Ensures the user gets a message when a build made nothing at all.
                            if (made2 == 0 && note == null) note = "Nothing to dimension with these settings.";
                            t.Commit();
                        }
                    },
                    null,
                    // "pick the walls in the view"
                    delegate {
                        // An empty pick leaves chosen and the dialog unchanged. Otherwise chosen
                        // is re-read from the picked walls and passed to the dialog.
                        IList<Reference> refs = PickConfirm.Objects(uidoc, RevitEnums.PickElement, new WallOnly(), "Pelvatra: select the walls to dimension, then Finish");
                        var ids = new List<ElementId>();
                        if (refs != null) foreach (Reference re in refs) ids.Add(re.ElementId);
                        if (ids.Count == 0) return;
                        chosen = DimService.Read(doc, view, ids);
                        dlg.SetPicked(chosen.Scene, ids.Count);
                    },
                    null);
                // note is shown only after success and holds the text from the last build pass.
                if (res != RevitEnums.Succeeded) return res;
            }
            if (!string.IsNullOrEmpty(note)) MessageBox.Show(RevitOwner.Instance, RevitParametricFacade.UI.Loc.T(note), "Pelvatra");
            return RevitEnums.Succeeded;
        }
    }
}
