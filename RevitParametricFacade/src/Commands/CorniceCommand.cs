using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>Cornices: a moulding along the selected walls (or walls picked from the window),
    /// on one or both faces. Each build counts on the free-trial cornice quota, through the
    /// same gate as editing a cornice.</summary>
    [Transaction(TransactionMode.Manual)]
    public class CorniceCommand : IExternalCommand
    {
        /// <summary>The last confirmed cornice settings, offered again the next time.</summary>
        private static CorniceParameters last = new CorniceParameters();

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!PelvatraCloud.EnsureTrial(RevitOwner.Instance)) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument; Document doc = uidoc.Document;
            try
            {
                List<ElementId> walls = new List<ElementId>();
                try { foreach (ElementId id in uidoc.Selection.GetElementIds()) { if (doc.GetElement(id) is Wall) walls.Add(id); } } catch { walls.Clear(); }
                List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
                using (CorniceDialog d = new CorniceDialog(last, Height(doc, walls), mats, "Cornices"))
                {
                    if (walls.Count > 0) d.SetWalls(walls.Count, Height(doc, walls), Label(walls));
                    Action pick = () =>
                    {
                        var picked = new List<ElementId>();
                        try
                        {
                            foreach (Reference r in uidoc.Selection.PickObjects(ObjectType.Element, new WallOnly(),
                                         "Pelvatra: select the walls for the cornice, then Finish"))
                                if (!picked.Contains(r.ElementId)) picked.Add(r.ElementId);
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { picked.Clear(); }
                        // An empty pick keeps the walls already chosen.
                        if (picked.Count == 0) return;
                        walls.Clear(); walls.AddRange(picked);
                        d.SetWalls(walls.Count, Height(doc, walls), Label(walls));
                    };
                    // With no walls the first build asks for them; nothing picked returns to the window.
                    Action prepare = () => { if (walls.Count == 0) pick(); if (walls.Count == 0) throw new OperationCanceledException(); };
                    // Named as the cornice edit, whose gate counts the cornice on the trial quota.
                    Result res = LivePreview.Run(uidoc, d, "Pelvatra - edit cornice",
                        () =>
                        {
                            var ids = new List<string>();
                            foreach (ElementId id in walls) ids.Add(RevitCompat.Value(id).ToString());
                            return SettingsStore.Serialize(d.Result) + "|" + string.Join(";", ids.ToArray());
                        },
                        () =>
                        {
                            if (walls.Count == 0) throw new InvalidOperationException("No walls are selected yet.");
                            CorniceParameters cp = d.Result;
                            int made = 0; string why = null;
                            foreach (ElementId id in walls)
                            {
                                Wall w = doc.GetElement(id) as Wall;
                                if (w == null) continue;
                                foreach (string spec in CorniceService.Specs(w, cp.Side))
                                {
                                    string err;
                                    if (CorniceService.Build(doc, spec, cp, mats, out err) != null) made++;
                                    else if (why == null) why = err;
                                }
                            }
                            if (made == 0) throw new InvalidOperationException(why ?? "No cornice could be made.");
                        }, prepare, pick);
                    if (res == Result.Succeeded) last = d.Result;
                    return res;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        /// <summary>The first wall's height in metres, 0 with none.</summary>
        static double Height(Document doc, List<ElementId> walls)
        {
            foreach (ElementId id in walls)
            {
                Wall w = doc.GetElement(id) as Wall;
                WallPath p = w != null ? WallPath.FromWall(w) : null;
                if (p != null) return p.Height / WallPath.Ft;
            }
            return 0;
        }

        static string Label(List<ElementId> walls)
        {
            return walls.Count + " " + Loc.T(walls.Count == 1 ? "wall" : "walls");
        }
    }
}
