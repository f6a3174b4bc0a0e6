// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>An instance met during an export, with its placement.</summary>
    public partial class InstanceNode
    {
        private readonly Transform transform;

        internal InstanceNode(Transform transform) { this.transform = transform; }

        public Transform GetTransform() => transform;
    }
}
