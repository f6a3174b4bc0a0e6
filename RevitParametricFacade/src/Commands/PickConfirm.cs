using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands {
    /// <summary>
    /// A multi-pick with Pelvatra's Finish / Cancel bar over Revit's own while it runs.
    /// </summary>
    internal static class PickConfirm {
        /// <summary>
        /// Revit's PickObjects with the bar shown for its length; cancelling throws Revit's
        /// OperationCanceledException as PickObjects does.
        /// </summary>
        public static IList<Reference> Objects(UIDocument uidoc, ObjectType type, ISelectionFilter filter, string prompt) {
            ConfirmBar bar = null;
            // Without the bar the pick still runs with Revit's own buttons.
            try { bar = ConfirmBar.Start(); } catch (Exception ex) { Log.Write("pick confirm: " + ex.Message); }
            try { return uidoc.Selection.PickObjects(type, filter, prompt); }
            finally { if (bar != null) bar.Stop(); }
        }
    }
}
