// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A radius dimension (the add-in looks for its Create by reflection; the stand-in offers none).</summary>
    public partial class RadialDimension : Dimension
    {
        internal RadialDimension() { }
    }
}
