// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>An identifier of a kind of data or a parameter group, by its text id.</summary>
    public partial class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }

        public string TypeId { get; }
    }
}
