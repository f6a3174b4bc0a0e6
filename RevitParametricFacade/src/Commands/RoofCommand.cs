using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// Roofs on walls: the selected walls give the outline, the roof is previewed live and built
    /// on them. Edit reopens a built roof through <see cref="Run"/>.
    /// </summary>
    public static class RoofCommand
    {
        // `old`, when given, is replaced by the new build
        public static Result Run(UIDocument uidoc, RoofParameters init, Element old, string title, ref string message)
        {
            Document doc = uidoc.Document;
            List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
            string info = null;
            // Only the id is kept; GetElement returns null once the element is gone, and then
            // nothing is deleted.
            ElementId oldId = old != null ? old.Id : ElementId.InvalidElementId;
            using (var d = new RoofDialog(init, mats, RoofService.RoofTypes(doc), title))
            {
                // "Select the walls" closes with OK: with no walls captured yet, the walls are
                // picked before the build, and a pick that gives no outline comes back to the
                // dialog.
                Action walls = () =>
                {
                    if (d.Result.Outline.Length >= 6) return;
                    List<Wall> picked = new List<Wall>();
                    foreach (Reference r in uidoc.Selection.PickObjects(ObjectType.Element, new WallSelectionFilter(), "Pelvatra: select the walls that carry the roof, then Finish"))
                    {
                        Wall w = doc.GetElement(r) as Wall;
                        if (w != null) picked.Add(w);
                    }
                    string err;
                    if (!RoofService.Capture(doc, picked, d.Result, out err))
                    {
                        MessageBox.Show(RevitOwner.Instance, err, "Pelvatra");
                        throw new OperationCanceledException();
                    }
                    d.SetWalls(d.Result);
                };
                // The new build runs before the old element is deleted, so a Build that throws
                // leaves the old element in place.
                Result res = LivePreview.Run(uidoc, d, old == null ? "Pelvatra - roof" : "Pelvatra - edit roof",
                    () => SettingsStore.Serialize(d.Result),
                    () => { Element oe = doc.GetElement(oldId); info = RoofService.Build(doc, d.Result, mats); if (oe != null) RoofService.Delete(doc, oe); },
                    walls, null, null);
                if (res != Result.Succeeded) return res;
            }
            if (!string.IsNullOrEmpty(info)) MessageBox.Show(RevitOwner.Instance, info, "Pelvatra");
            return Result.Succeeded;
        }
    }
}
