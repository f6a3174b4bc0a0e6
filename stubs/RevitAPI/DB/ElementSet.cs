// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A set of elements (a command is handed an empty one).</summary>
    public partial class ElementSet
    {
    }
}
