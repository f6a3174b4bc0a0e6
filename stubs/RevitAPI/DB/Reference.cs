// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A pointer to an element or to a piece of its geometry.</summary>
    public partial class Reference
    {
        /// <summary>The face, edge or curve referred to (null for a whole element).</summary>
        internal readonly GeometryObject Target;

        internal Reference(GeometryObject target) { Target = target; }
    }
}
