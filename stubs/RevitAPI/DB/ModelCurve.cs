// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A line in the model on a sketch plane; or one edge of a roof's footprint sketch (not in the element table).</summary>
    public partial class ModelCurve : CurveElement
    {
        internal ElementId sketchPlaneId = ElementId.InvalidElementId;
        internal readonly Element sketchOwner;
        internal readonly int sketchIndex;

        internal ModelCurve() { }

        internal ModelCurve(Element sketchOwner, int sketchIndex, Curve curve)
        {
            this.sketchOwner = sketchOwner;
            this.sketchIndex = sketchIndex;
            locationCurve = curve;
            document = sketchOwner.document;
        }
    }
}
