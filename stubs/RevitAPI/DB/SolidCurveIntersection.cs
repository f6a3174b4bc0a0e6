// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The spans of a curve inside (or outside) a solid, as curve parameters.</summary>
    public partial class SolidCurveIntersection
    {
        private readonly Curve curve;
        private readonly List<double[]> spans;

        internal SolidCurveIntersection(Curve curve, List<double[]> spans) { this.curve = curve; this.spans = spans; }

        public int SegmentCount => spans.Count;
    }
}
