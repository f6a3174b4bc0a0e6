// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A linked model met during an export, with its placement.</summary>
    public partial class LinkNode
    {
        private readonly Transform transform;

        internal LinkNode(Transform transform) { this.transform = transform; }

        public Transform GetTransform() => transform;
    }
}
