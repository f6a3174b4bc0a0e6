// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A point element in a family (mass) document.</summary>
    public partial class ReferencePoint : Element
    {
        internal ReferencePoint(XYZ position) { Position = position; }

        internal XYZ Position { get; }
    }
}
