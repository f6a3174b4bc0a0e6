// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>An edge of a face: the curve it runs along.</summary>
    public partial class Edge : GeometryObject
    {
        private readonly Curve curve;
        private readonly Face face;
        private Reference reference;

        internal Edge(Curve curve, Face face) { this.curve = curve; this.face = face; }

        /// <summary>Straight edges between points in turn (closing back to the first when closed).</summary>
        internal static List<Curve> Polyline(IList<XYZ> pts, bool closed)
        {
            var r = new List<Curve>();
            int n = closed ? pts.Count : pts.Count - 1;
            for (int i = 0; i < n; i++)
            {
                XYZ a = pts[i], b = pts[(i + 1) % pts.Count];
                if (a.DistanceTo(b) > 1e-9) r.Add(Line.Between(a, b));
            }
            return r;
        }

        internal Face Face => face;

        public Curve AsCurve() => curve;

        public IList<XYZ> Tessellate() => curve.Tessellate();

        public Reference Reference => reference ?? (reference = new Reference(this));

        /// <summary>The edge's points as parameters of the given face.</summary>
        public IList<UV> TessellateOnFace(Face face)
        {
            var r = new List<UV>();
            foreach (XYZ p in curve.Tessellate())
            {
                IntersectionResult ir = face.Project(p);
                if (ir != null) r.Add(ir.UVPoint);
            }
            return r;
        }
    }
}
