// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A box given by Min and Max in its own coordinates, placed by Transform.</summary>
    public partial class BoundingBoxXYZ
    {
        private Transform transform = Transform.Identity;

        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get => transform; set => transform = value ?? Transform.Identity; }
    }
}
