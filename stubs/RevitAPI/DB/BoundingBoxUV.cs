// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A rectangle on a surface's parameter plane.</summary>
    public partial class BoundingBoxUV
    {
        internal BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }

        public UV Min { get; set; }
        public UV Max { get; set; }
    }
}
