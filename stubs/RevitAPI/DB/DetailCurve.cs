// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A line drawn in one view.</summary>
    public partial class DetailCurve : CurveElement
    {
        internal DetailCurve() { }
    }
}
