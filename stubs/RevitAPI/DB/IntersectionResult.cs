// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>Where a point projects on a curve or face.</summary>
    public partial class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        internal UV UVPoint { get; set; }
        public double Distance { get; internal set; }
    }
}
