// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A bounded parametric curve. Subclasses give the point at a raw parameter; lengths,
    /// projections and derivatives are worked out here from that.
    /// </summary>
    public partial class Curve : GeometryObject
    {
        /// <summary>Raw parameters of the two ends.</summary>
        internal double T0, T1;

        private Reference reference;

        internal virtual XYZ At(double t) { throw new NotSupportedException(); }
        internal virtual Curve Transformed(Transform t) { throw new NotSupportedException(); }
        /// <summary>The same curve run from its end to its start.</summary>
        internal virtual Curve Reversed() { throw new NotSupportedException(); }
        /// <summary>Points along the curve, ends included, close enough to stand for it.</summary>
        internal virtual IList<XYZ> Points() => Sample(24);

        internal IList<XYZ> Sample(int n)
        {
            var pts = new List<XYZ>(n + 1);
            for (int i = 0; i <= n; i++) pts.Add(At(T0 + (T1 - T0) * i / n));
            return pts;
        }

        public XYZ GetEndPoint(int index) => At(index == 0 ? T0 : T1);

        public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? T0 + (T1 - T0) * parameter : parameter);

        /// <summary>Origin: the point; BasisX: first derivative; BasisY: second derivative; BasisZ: their cross product.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double t = normalized ? T0 + (T1 - T0) * parameter : parameter;
            double h = Math.Max(1e-6, Math.Abs(T1 - T0) * 1e-5);
            XYZ p = At(t), a = At(t - h), b = At(t + h);
            XYZ d1 = b.Subtract(a).Divide(2 * h);
            XYZ d2 = b.Add(a).Subtract(p.Multiply(2)).Divide(h * h);
            return new Transform(p, d1, d2, d1.CrossProduct(d2));
        }

        public virtual double Length
        {
            get
            {
                IList<XYZ> pts = Sample(256);
                double l = 0;
                for (int i = 1; i < pts.Count; i++) l += pts[i].DistanceTo(pts[i - 1]);
                return l;
            }
        }

        public IList<XYZ> Tessellate() => Points();

        public Curve CreateTransformed(Transform transform) => Transformed(transform);

        /// <summary>The nearest point of the curve (ends included) to a point.</summary>
        public IntersectionResult Project(XYZ point)
        {
            // coarse search on samples, then golden-section refinement around the best one
            const int n = 64;
            double best = T0, bd = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                double t = T0 + (T1 - T0) * i / n, d = At(t).DistanceTo(point);
                if (d < bd) { bd = d; best = t; }
            }
            double step = (T1 - T0) / n, lo = Math.Max(Math.Min(T0, T1), best - Math.Abs(step)), hi = Math.Min(Math.Max(T0, T1), best + Math.Abs(step));
            double g = (Math.Sqrt(5) - 1) / 2;
            for (int k = 0; k < 60 && hi - lo > 1e-12; k++)
            {
                double m1 = hi - g * (hi - lo), m2 = lo + g * (hi - lo);
                if (At(m1).DistanceTo(point) < At(m2).DistanceTo(point)) hi = m2; else lo = m1;
            }
            double tt = (lo + hi) / 2;
            XYZ q = At(tt);
            if (q.DistanceTo(point) > bd) { tt = best; q = At(best); }
            return new IntersectionResult { XYZPoint = q, Parameter = tt, Distance = q.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public Reference Reference => reference ?? (reference = new Reference(this));
    }
}
