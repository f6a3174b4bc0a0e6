// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        English_USA
    }
}
