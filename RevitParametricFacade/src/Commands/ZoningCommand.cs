using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using View = Autodesk.Revit.DB.View;

namespace RevitParametricFacade.Commands {
    /// <summary>Zoning &amp; Bubbles: a zoning or bubble diagram drawn into a plan (filled regions, detail lines, text) or as 3D massing.</summary>
    [Transaction(TransactionMode.Manual)]
    public class ZoningCommand : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return RevitEnums.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            try { return Run(uidoc, null, "Zoning & Bubbles", ref message); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return RevitEnums.Cancelled; }
            catch (Exception ex) { message = ex.Message; return RevitEnums.Failed; }
        }

        /// <summary>Opens the zoning window on a new diagram (init null) or on a diagram's settings
        /// (Edit: init.Group names the pieces it replaces), and draws it on OK.</summary>
        public static Result Run(UIDocument uidoc, ZoningParameters init, string title, ref string message) {
            Document doc = uidoc.Document;
            ZoningParameters start = init ?? new ZoningParameters();
            // the plan the diagram was drawn in, else the active view
            View view = null;
            if (start.PlanView >= 0) try { view = doc.GetElement(RevitCompat.Id(start.PlanView)) as View; } catch { }
            if (!ZoningService.CanDrawIn(view)) view = uidoc.ActiveView;
            if (!ZoningService.CanDrawIn(view) && start.ShowIn != 1) {
                MessageBox.Show(RevitOwner.Instance, Loc.T("Open a plan first: the zones are drawn in the active plan view."), "Pelvatra");
                return RevitEnums.Cancelled;
            }
            // a fresh run with a floor, a room or a terrain selected: that is the land
            if (init == null)
                try {
                    foreach (ElementId id in uidoc.Selection.GetElementIds()) {
                        List<double[]> rings; string why;
                        Element e = doc.GetElement(id);
                        if (e != null && ZoningService.Site(doc, e, out rings, out why)) { start.Site = rings; break; }
                    }
                } catch { }
            // on an edit, the diagram's earlier pieces are replaced on every pass
            List<ElementId> old = new List<ElementId>();
            if (!string.IsNullOrEmpty(start.Group)) {
                foreach (Element e in ZoningService.GroupOf(doc, start.Group)) old.Add(e.Id);
                old.AddRange(Volumes(doc, start.Group));
            }
            string note = null;
            View made3D = null;
            using (ZoningDialog dlg = new ZoningDialog(start, title)) {
                Result res = LivePreview.Run(uidoc, dlg, "Pelvatra - zoning",
                    delegate { return SettingsStore.Serialize(dlg.Result); },
                    delegate {
                        ZoningParameters zp = dlg.Result;
                        note = null; made3D = null;
                        using (Transaction t = new Transaction(doc, "Pelvatra - zoning")) {
                            Quiet.Apply(t); t.Start();
                            foreach (ElementId id in old) try { if (doc.GetElement(id) != null) doc.Delete(id); } catch { }
                            if (zp.ShowIn != 1) {
                                zp.PlanView = RevitCompat.Value(view.Id);
                                ZoningService.Build(doc, view, zp, out note);
                            }
                            if (zp.ShowIn >= 1) {
                                // the massing stands on the plan's level
                                double z0 = 0;
                                try { if (view != null && view.GenLevel != null) z0 = view.GenLevel.ProjectElevation * 0.3048; } catch { }
                                string n3;
                                made3D = ZoningService.Build3D(doc, zp, z0, out n3);
                                if (n3 != null) note = n3;
                            }
                            t.Commit();
                        }
                    },
                    null,
                    // the land, picked in the model
                    delegate {
                        Reference r = uidoc.Selection.PickObject(ObjectType.Element, new AnyElementFilter(), "Pelvatra: pick the land (a floor, a room, a terrain...)");
                        Element e = r != null ? doc.GetElement(r.ElementId) : null;
                        List<double[]> rings; string why = null;
                        if (e != null && ZoningService.Site(doc, e, out rings, out why)) dlg.SetSite(rings);
                        else MessageBox.Show(RevitOwner.Instance, Loc.T(why ?? "Nothing was picked."), "Pelvatra");
                    },
                    null);
                if (res != RevitEnums.Succeeded) return res;
            }
            if (made3D != null) try { uidoc.ActiveView = made3D; } catch { }
            if (!string.IsNullOrEmpty(note)) MessageBox.Show(RevitOwner.Instance, Loc.T(note), "Pelvatra");
            return RevitEnums.Succeeded;
        }

        // the diagram's 3D volumes (ZoningService.GroupOf finds its plan pieces only)
        static List<ElementId> Volumes(Document doc, string group) {
            List<ElementId> ids = new List<ElementId>();
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).ToElements()) {
                PelvatraRecord rec = null;
                try { rec = SettingsStore.Load(e); } catch { }
                if (rec != null && rec.Kind == ZoningService.Kind && rec.WallId == group) ids.Add(e.Id);
            }
            return ids;
        }
    }
}
