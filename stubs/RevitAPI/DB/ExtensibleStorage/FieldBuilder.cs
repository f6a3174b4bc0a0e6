// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>What adding a field to a schema builder hands back.</summary>
    public partial class FieldBuilder
    {
        internal FieldBuilder() { }
    }
}
