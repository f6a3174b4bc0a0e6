// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>The point an element (an instance) stands on, and its rotation about the vertical.</summary>
    public partial class LocationPoint : Location
    {
        internal LocationPoint(Element element) : base(element) { }

        public XYZ Point { get { return element.locationPoint; } }

        public double Rotation { get { return element.locationRotation; } }
    }
}
