// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A curve element through reference points: straight between two, a spline through more.</summary>
    public partial class CurveByPoints : Element
    {
        internal CurveByPoints(ReferencePointArray points)
        {
            var pts = new List<XYZ>();
            foreach (ReferencePoint p in points) pts.Add(p.Position);
            GeometryCurve = pts.Count == 2 ? (Curve)Line.CreateBound(pts[0], pts[1]) : HermiteSpline.Create(pts, false);
            Geo.Own(GeometryCurve, this);
            shape = new List<GeometryObject> { GeometryCurve };
        }

        public Curve GeometryCurve { get; }
    }
}
