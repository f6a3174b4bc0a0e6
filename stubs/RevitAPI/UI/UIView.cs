// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>A view open in the host's window.</summary>
    public partial class UIView
    {
        public UIView(ElementId viewId) { ViewId = viewId; }

        public ElementId ViewId { get; }

        /// <summary>The stand-in draws no view, so there is nothing to zoom.</summary>
        public void ZoomToFit() { }
    }
}
