// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A named placement of the project; the stand-in's has no offset and no rotation.</summary>
    public partial class ProjectLocation : Element
    {
        internal ProjectLocation() { name = "Internal"; }

        public ProjectPosition GetProjectPosition(XYZ point) { return new ProjectPosition(0, 0, 0, 0); }
    }
}
