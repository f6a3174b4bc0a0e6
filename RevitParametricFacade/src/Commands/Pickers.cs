using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RevitParametricFacade.Commands {
    /// <summary>
    /// Revit's single pick, handed back as a list; cancelling throws Revit's
    /// OperationCanceledException as PickObject does.
    /// </summary>
    internal static class Pickers {
        public static IList<Reference> Pick(UIDocument uidoc, ObjectType type, ISelectionFilter filter, string prompt) {
            return new List<Reference> { uidoc.Selection.PickObject(type, filter, prompt) };
        }
    }
}
