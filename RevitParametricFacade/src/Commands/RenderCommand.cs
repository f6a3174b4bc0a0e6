using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// "AI Render": the active view is exported as a picture and opened in the render window,
    /// which renders it through Pelvatra Cloud and compares the result with the view.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class RenderCommand : IExternalCommand
    {
        /// <summary>
        /// The view is captured at the size the render window sends (its longest side, 2048 px).
        /// </summary>
        private const int Pixels = 2048;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // AI renders need the cloud account to allow AI first.
            if (!PelvatraCloud.EnsureAi(RevitOwner.Instance)) return RevitEnums.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            try
            {
                View view = uidoc.ActiveView;
                string png = RenderCapture.Capture(doc, view, Pixels);
                using (var dlg = new RenderDialog(doc, png, view.Name))
                    dlg.ShowDialog(RevitOwner.Instance);
                return RevitEnums.Succeeded;
            }
            catch (Exception ex) { message = ex.Message; return RevitEnums.Failed; }
        }
    }
}
