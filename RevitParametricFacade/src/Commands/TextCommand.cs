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
    /// <summary>Facade Text: 3D lettering or a traced logo on the selected wall (or a wall picked
    /// from the window). Each text made counts on the free-trial text quota, through the same
    /// gate as editing a text.</summary>
    [Transaction(TransactionMode.Manual)]
    public class TextCommand : IExternalCommand
    {
        /// <summary>The last confirmed text settings, offered again the next time.</summary>
        private static TextParameters last = new TextParameters();

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!PelvatraCloud.EnsureTrial(RevitOwner.Instance)) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument; Document doc = uidoc.Document;
            try
            {
                string wall = null;
                try { foreach (ElementId id in uidoc.Selection.GetElementIds()) { if (doc.GetElement(id) is Wall) { wall = doc.GetElement(id).UniqueId; break; } } } catch { wall = null; }
                WallPath path = Planar(doc, wall);
                if (path == null) wall = null;
                List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
                using (TextDialog d = new TextDialog(last,
                           path != null ? path.Length / WallPath.Ft : 0, path != null ? path.Height / WallPath.Ft : 0,
                           mats, "Facade text", true))
                {
                    Action pick = () =>
                    {
                        Reference r = uidoc.Selection.PickObject(ObjectType.Element, new WallOnly(), "Pelvatra: click the wall for the text");
                        Element e = doc.GetElement(r);
                        WallPath wp = e is Wall ? Planar(doc, e.UniqueId) : null;
                        if (wp == null) return;
                        wall = e.UniqueId;
                        d.SetWall(wp.Length / WallPath.Ft, wp.Height / WallPath.Ft);
                    };
                    // With no wall the first build asks for one; nothing picked returns to the window.
                    Action prepare = () => { if (wall == null) pick(); if (wall == null) throw new OperationCanceledException(); };
                    // Named as the text edit, whose gate counts the text on the trial quota.
                    Result res = LivePreview.Run(uidoc, d, "Pelvatra - edit text",
                        () => SettingsStore.Serialize(d.Result) + "|" + wall,
                        () =>
                        {
                            if (wall == null) throw new InvalidOperationException("No wall is selected yet.");
                            TextParameters tp = d.Result;
                            string why;
                            if (TextService.Create(doc, tp.OtherSide ? HostRef.OtherSide(wall) : wall, tp, out why) == null)
                                throw new InvalidOperationException(why ?? "The text could not be made.");
                        }, prepare, pick);
                    if (res == Result.Succeeded) last = d.Result;
                    return res;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        static WallPath Planar(Document doc, string wall)
        {
            if (wall == null) return null;
            WallPath p = HostRef.Resolve(doc, wall, out _, out _);
            return p != null ? p.Planar : null;
        }
    }
}
