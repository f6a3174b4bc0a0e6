// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A straight segment; its parameter is the distance from the start point.</summary>
    public partial class Line : Curve
    {
        private Line(XYZ origin, XYZ direction, double length) { Origin = origin; Direction = direction; T0 = 0; T1 = length; }

        public XYZ Origin { get; }
        /// <summary>Unit direction from the start to the end.</summary>
        public XYZ Direction { get; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double l = endpoint1.DistanceTo(endpoint2);
            // Revit refuses a line shorter than its short-curve tolerance (1/256 ft)
            if (l < 1.0 / 256) throw new ArgumentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(endpoint1, endpoint2.Subtract(endpoint1).Divide(l), l);
        }

        /// <summary>A segment between two points, however short (for edges of faceted faces).</summary>
        internal static Line Between(XYZ a, XYZ b)
        {
            double l = a.DistanceTo(b);
            return new Line(a, l > 0 ? b.Subtract(a).Divide(l) : XYZ.BasisX, l);
        }

        internal override XYZ At(double t) => Origin.Add(Direction.Multiply(t));
        internal override Curve Reversed() => Between(GetEndPoint(1), GetEndPoint(0));
        internal override IList<XYZ> Points() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        internal override Curve Transformed(Transform t)
        {
            XYZ a = t.OfPoint(GetEndPoint(0)), b = t.OfPoint(GetEndPoint(1));
            double l = a.DistanceTo(b);
            return new Line(a, b.Subtract(a).Divide(l), l);
        }
        public override double Length => Math.Abs(T1 - T0);
    }
}
