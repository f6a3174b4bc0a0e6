// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A face met during an export.</summary>
    public partial class FaceNode
    {
        internal FaceNode(Face face) { Face = face; }

        internal Face Face { get; }
    }
}
