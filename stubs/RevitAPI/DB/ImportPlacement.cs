// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>Where an imported CAD file is placed; Origin keeps the file's own coordinates.</summary>
    public enum ImportPlacement
    {
        Origin,
        Centered
    }
}
