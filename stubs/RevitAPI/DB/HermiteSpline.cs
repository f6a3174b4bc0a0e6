// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A smooth curve through its control points: cubic Hermite pieces with Catmull-Rom tangents;
    /// the parameter runs from 0 at the first point by one per piece.
    /// </summary>
    public partial class HermiteSpline : Curve
    {
        private readonly List<XYZ> pts;
        private readonly List<XYZ> tangents;
        private readonly bool periodic;

        private HermiteSpline(List<XYZ> pts, List<XYZ> tangents, bool periodic)
        {
            this.pts = pts; this.tangents = tangents; this.periodic = periodic;
            T0 = 0; T1 = periodic ? pts.Count : pts.Count - 1;
        }

        public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic)
        {
            if (controlPoints == null || controlPoints.Count < 2) throw new ArgumentException("A spline needs at least two points.");
            var p = new List<XYZ>(controlPoints);
            if (periodic && p.Count < 3) throw new ArgumentException("A periodic spline needs at least three points.");
            for (int i = 1; i < p.Count; i++)
                if (p[i].DistanceTo(p[i - 1]) < 1e-9) throw new ArgumentException("Two control points coincide.");
            int n = p.Count;
            var tg = new List<XYZ>(n);
            for (int i = 0; i < n; i++)
            {
                XYZ prev = i > 0 ? p[i - 1] : (periodic ? p[n - 1] : null);
                XYZ next = i < n - 1 ? p[i + 1] : (periodic ? p[0] : null);
                if (prev == null) tg.Add(next.Subtract(p[i]));
                else if (next == null) tg.Add(p[i].Subtract(prev));
                else tg.Add(next.Subtract(prev).Multiply(0.5));
            }
            return new HermiteSpline(p, tg, periodic);
        }

        private HermiteSpline Mapped(Transform t)
        {
            var p = new List<XYZ>(); var tg = new List<XYZ>();
            foreach (XYZ q in pts) p.Add(t.OfPoint(q));
            foreach (XYZ q in tangents) tg.Add(t.OfVector(q));
            return new HermiteSpline(p, tg, periodic);
        }

        internal override XYZ At(double t)
        {
            int n = pts.Count, pieces = periodic ? n : n - 1;
            t = Math.Max(0, Math.Min(pieces, t));
            int i = Math.Min(pieces - 1, (int)Math.Floor(t));
            double s = t - i;
            XYZ a = pts[i], b = pts[(i + 1) % n], ta = tangents[i], tb = tangents[(i + 1) % n];
            double s2 = s * s, s3 = s2 * s;
            return a.Multiply(2 * s3 - 3 * s2 + 1).Add(ta.Multiply(s3 - 2 * s2 + s))
                .Add(b.Multiply(-2 * s3 + 3 * s2)).Add(tb.Multiply(s3 - s2));
        }

        internal override Curve Reversed()
        {
            var p = new List<XYZ>(pts); var tg = tangents.ConvertAll(v => v.Negate());
            p.Reverse(); tg.Reverse();
            if (periodic) { p.Insert(0, p[p.Count - 1]); p.RemoveAt(p.Count - 1); tg.Insert(0, tg[tg.Count - 1]); tg.RemoveAt(tg.Count - 1); }
            return new HermiteSpline(p, tg, periodic);
        }

        internal override IList<XYZ> Points() => Sample(8 * (int)Math.Round(T1 - T0));
        internal override Curve Transformed(Transform t) => Mapped(t);
    }
}
