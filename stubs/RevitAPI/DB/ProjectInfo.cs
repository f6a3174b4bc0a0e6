// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>The project's information (name, number, client, ...), as parameters.</summary>
    public partial class ProjectInfo : Element
    {
        internal ProjectInfo()
        {
            name = "Project Information";
            foreach (BuiltInParameter p in new[] { BuiltInParameter.PROJECT_NAME, BuiltInParameter.PROJECT_NUMBER, BuiltInParameter.CLIENT_NAME,
                BuiltInParameter.PROJECT_ADDRESS, BuiltInParameter.PROJECT_BUILDING_NAME, BuiltInParameter.PROJECT_AUTHOR,
                BuiltInParameter.PROJECT_ORGANIZATION_NAME, BuiltInParameter.PROJECT_STATUS, BuiltInParameter.PROJECT_ISSUE_DATE })
                DefineParameter(p, StorageType.String, "");
        }
    }
}
