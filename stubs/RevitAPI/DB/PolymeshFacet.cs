// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>One triangle of a polymesh, by point indexes.</summary>
    public partial class PolymeshFacet
    {
        internal PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }

        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }
}
