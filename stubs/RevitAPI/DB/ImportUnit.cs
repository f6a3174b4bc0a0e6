// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>The unit an imported CAD file's lengths are read in; Default takes the file's own.</summary>
    public enum ImportUnit
    {
        Default,
        Millimeter,
        Centimeter,
        Decimeter,
        Meter,
        Inch,
        Foot
    }
}
