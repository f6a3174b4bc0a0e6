// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>The host opens one document and hands it in.</summary>
        public UIApplication(UIDocument activeUIDocument) { ActiveUIDocument = activeUIDocument; }

        public UIDocument ActiveUIDocument { get; }
    }
}
