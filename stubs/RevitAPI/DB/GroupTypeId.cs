// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>Parameter groups (the add-in asks for the materials group, through reflection).</summary>
    public static partial class GroupTypeId
    {
        public static ForgeTypeId Materials { get; } = new ForgeTypeId("autodesk.parameter.group:materials-1.0.0");
    }
}
