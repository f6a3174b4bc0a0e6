using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands {
    /// <summary>
    /// The pick the morphology window asks for when it closes for one (PickRequest): the mass to
    /// develop, or the stages that are the morphology, taken from the model; then the window
    /// opens again with them.
    /// </summary>
    public static class MorphologyPick {
        public static void Run(UIDocument uidoc, MorphologyDialog dialog) {
            if (dialog.PickRequest == MorphologyDialog.Pick.None) return;
            bool stages = dialog.PickRequest == MorphologyDialog.Pick.Stages;
            Document doc = uidoc.Document;
            IList<Reference> refs;
            try {
                refs = PickConfirm.Objects(uidoc, ObjectType.Element, new AnyElementFilter(),
                    stages ? "Pelvatra: pick the stages in order, then Finish" : "Pelvatra: pick the mass to develop, then Finish");
            }
            // Esc leaves the study as it was.
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { dialog.SetPicked(null, null, null); return; }
            List<Element> els = new List<Element>();
            if (refs != null) foreach (Reference r in refs) { Element e = doc.GetElement(r.ElementId); if (e != null) els.Add(e); }
            if (els.Count == 0) { dialog.SetPicked(null, null, null); return; }
            List<List<MassPiece>> picked = new List<List<MassPiece>>();
            List<string> names = new List<string>();
            if (stages)
                // one stage per element, in the order picked
                foreach (Element e in els) { picked.Add(MorphologyImport.FromElements(new List<Element> { e })); names.Add(e.Name); }
            else picked.Add(MorphologyImport.FromElements(els));
            string name = els[0].Name;
            if (stages) dialog.SetPickedFormation(picked, name, string.Join("|", names.ToArray()));
            else dialog.SetPicked(picked, name, null);
        }
    }
}
