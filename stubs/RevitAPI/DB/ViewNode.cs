// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>The view an export runs over.</summary>
    public partial class ViewNode
    {
        internal ViewNode(ElementId viewId) { ViewId = viewId; }

        internal ElementId ViewId { get; }
    }
}
