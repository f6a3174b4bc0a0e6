// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A circular arc: Center + Radius*(cos a*XDirection + sin a*YDirection), a the parameter in radians.</summary>
    public partial class Arc : Curve
    {
        private Arc(XYZ center, double radius, XYZ x, XYZ y, double a0, double a1)
        {
            Center = center; Radius = radius; XDirection = x; YDirection = y; T0 = a0; T1 = a1;
        }

        public XYZ Center { get; }
        public double Radius { get; }
        internal XYZ XDirection { get; }
        internal XYZ YDirection { get; }

        /// <summary>The arc about a center from one angle to another, on the plane of two axes.</summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 0) throw new ArgumentException("The radius must be positive.");
            if (endAngle <= startAngle) throw new ArgumentException("The end angle must be greater than the start angle.");
            XYZ x = xAxis.Normalize();
            XYZ y = yAxis.Subtract(x.Multiply(yAxis.DotProduct(x))).Normalize();
            return new Arc(center, radius, x, y, startAngle, endAngle);
        }

        /// <summary>The arc from one end to the other through a third point on it.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ u = pointOnArc.Subtract(end0), v = end1.Subtract(end0);
            XYZ w = u.CrossProduct(v);
            double w2 = w.DotProduct(w);
            if (w2 < 1e-18 || end0.DistanceTo(end1) < 1e-9) throw new ArgumentException("The points are collinear or coincident.");
            // circumcenter of the three points
            XYZ center = end0.Add(w.CrossProduct(u).Multiply(v.DotProduct(v)).Add(v.CrossProduct(w).Multiply(u.DotProduct(u))).Divide(2 * w2));
            double r = center.DistanceTo(end0);
            // the normal makes end0 -> pointOnArc -> end1 run counterclockwise
            XYZ n = w.Normalize();
            XYZ x = end0.Subtract(center).Normalize();
            XYZ y = n.CrossProduct(x);
            XYZ e = end1.Subtract(center);
            double a = Math.Atan2(e.DotProduct(y), e.DotProduct(x));
            if (a <= 0) a += 2 * Math.PI;
            return new Arc(center, r, x, y, 0, a);
        }

        internal override XYZ At(double t) => Center.Add(XDirection.Multiply(Radius * Math.Cos(t))).Add(YDirection.Multiply(Radius * Math.Sin(t)));

        internal override IList<XYZ> Points() => Sample(Math.Max(2, (int)Math.Ceiling(Math.Abs(T1 - T0) / (Math.PI / 24))));

        internal override Curve Reversed() => new Arc(Center, Radius, XDirection, YDirection.Negate(), -T1, -T0);

        internal override Curve Transformed(Transform t)
        {
            XYZ x = t.OfVector(XDirection), y = t.OfVector(YDirection);
            double s = x.GetLength();
            return new Arc(t.OfPoint(Center), Radius * s, x.Normalize(), y.Normalize(), T0, T1);
        }

        public override double Length => Radius * Math.Abs(T1 - T0);
    }
}
