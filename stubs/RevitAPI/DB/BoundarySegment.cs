// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>One piece of a room's boundary and the element that bounds it there.</summary>
    public partial class BoundarySegment
    {
        readonly Curve curve;

        internal BoundarySegment(Curve curve, ElementId elementId) { this.curve = curve; ElementId = elementId; }

        public ElementId ElementId { get; }
        public Curve GetCurve() { return curve; }
    }
}
