// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A grid line of a curtain grid, along its full curve.</summary>
    public partial class CurtainGridLine : Element
    {
        internal CurtainGridLine() { categoryId = new ElementId(BuiltInCategory.OST_CurtainGrids); }

        public Curve FullCurve { get { return locationCurve; } }
    }
}
