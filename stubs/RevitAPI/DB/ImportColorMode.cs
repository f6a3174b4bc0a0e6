// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>How an imported CAD file's colours are kept.</summary>
    public enum ImportColorMode
    {
        Preserved,
        BlackAndWhite,
        InvertColors
    }
}
