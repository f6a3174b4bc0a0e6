// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>The curve an element (a wall, a line) runs along.</summary>
    public partial class LocationCurve : Location
    {
        internal LocationCurve(Element element) : base(element) { }

        public Curve Curve { get { return element.locationCurve; } }
    }
}
