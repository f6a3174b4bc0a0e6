// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    public enum FamilySource
    {
        Family,
        Project
    }
}
