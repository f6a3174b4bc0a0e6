// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>Where an element stands (a curve or a point), read from and written to the element.</summary>
    public abstract partial class Location
    {
        internal readonly Element element;

        internal Location(Element element) { this.element = element; }
    }
}
