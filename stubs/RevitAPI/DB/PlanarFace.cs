// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A flat face: its parameters are the distances along XVector and YVector from Origin.</summary>
    public partial class PlanarFace : Face
    {
        internal PlanarFace(XYZ origin, XYZ xVector, XYZ normal)
        {
            Origin = origin; XVector = xVector; FaceNormal = normal; YVector = normal.CrossProduct(xVector);
        }

        public XYZ Origin { get; private set; }
        internal XYZ XVector { get; private set; }
        internal XYZ YVector { get; private set; }
        /// <summary>The unit normal, pointing out of the solid.</summary>
        public XYZ FaceNormal { get; private set; }

        internal UV ToUV(XYZ p) { XYZ d = p.Subtract(Origin); return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }

        /// <summary>
        /// A flat face over an outline and its holes (points in order); edgeCurves, where given,
        /// are the curves the loops were made from, one list per loop.
        /// </summary>
        internal static PlanarFace Create(IList<List<XYZ>> loops, XYZ normal, IList<List<Curve>> edgeCurves)
        {
            XYZ n = normal.Normalize();
            var f = new PlanarFace(loops[0][0], Geo.AnyPerpendicular(n), n);
            foreach (XYZ[] t in Geo.Triangulate(loops, n)) f.AddTri(t[0], t[1], t[2], f.ToUV(t[0]), f.ToUV(t[1]), f.ToUV(t[2]));
            // the outline runs counterclockwise about the normal, holes clockwise
            for (int i = 0; i < loops.Count; i++)
            {
                List<Curve> l = edgeCurves != null && i < edgeCurves.Count && edgeCurves[i] != null ? new List<Curve>(edgeCurves[i]) : Edge.Polyline(loops[i], true);
                if ((Geo.AreaVector(loops[i]).DotProduct(n) > 0) != (i == 0)) { l.Reverse(); l = l.ConvertAll(c => c.Reversed()); }
                f.AddLoop(l);
            }
            return f;
        }

        internal override Face Transformed(Transform t)
        {
            XYZ x = t.OfVector(XVector).Normalize(), n = t.OfVector(FaceNormal).Normalize();
            var f = new PlanarFace(t.OfPoint(Origin), x, n);
            CopyInto(f, t);
            // the parameters follow the new axes
            foreach (Tri tr in f.Tris) { tr.Ua = f.ToUV(tr.A); tr.Ub = f.ToUV(tr.B); tr.Uc = f.ToUV(tr.C); }
            return f;
        }

        internal override void Flip()
        {
            base.Flip();
            FaceNormal = FaceNormal.Negate();
            YVector = YVector.Negate();
            foreach (Tri tr in Tris) { tr.Ua = ToUV(tr.A); tr.Ub = ToUV(tr.B); tr.Uc = ToUV(tr.C); }
        }

        public override XYZ Evaluate(UV params0) => Origin.Add(XVector.Multiply(params0.U)).Add(YVector.Multiply(params0.V));
        public override XYZ ComputeNormal(UV point) => FaceNormal;
    }
}
