// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A chain of straight segments through its points (as CAD polylines import).</summary>
    public partial class PolyLine : GeometryObject
    {
        private readonly List<XYZ> points;

        internal PolyLine(IEnumerable<XYZ> points) { this.points = new List<XYZ>(points); }

        public IList<XYZ> GetCoordinates() => new List<XYZ>(points);

        internal PolyLine Transformed(Transform t) => new PolyLine(points.ConvertAll(t.OfPoint));
    }
}
