// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Element = 1,
        PointOnElement = 2,
        Face = 4
    }
}
