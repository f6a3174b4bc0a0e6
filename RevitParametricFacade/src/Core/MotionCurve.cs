using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>Interpolation of a motion factor through control points. Outside
    /// the first/last control point the value holds the nearer anchor —
    /// no extrapolation. Two points reduce to a straight line.</summary>
    public class MotionCurve
    {
        public bool On = true;
        public List<double[]> Points = new List<double[]>();  // [t, value]

        public MotionCurve() { }
        /// <summary>
        /// Values are read as (t, value) pairs, and an odd trailing value is ignored.
        /// </summary>
        public MotionCurve(bool on, params double[] tv)
        {
            On = on;
            for (int i = 0; i + 1 < tv.Length; i += 2) Points.Add(new[] { tv[i], tv[i + 1] });
        }
        /// <summary>
        /// At assumes the points are sorted by t, so call this after editing Points.
        /// </summary>
        public void Sort() { Points.Sort(delegate (double[] a, double[] b) { return a[0].CompareTo(b[0]); }); }

        /// Cubic Hermite interpolation with tangents clamped to the direction
        /// of each segment, so the curve does not reverse between anchors.
        public double At(double t, double off)
        {
            // off is returned only when the curve is disabled or has no points.
            if (!On || Points.Count == 0) return off;
            if (Points.Count == 1) return Points[0][1];
            List<double[]> P = Points;
            if (t <= P[0][0]) return P[0][1];
            if (t >= P[P.Count - 1][0]) return P[P.Count - 1][1];
            int i = 0; while (i < P.Count - 2 && t > P[i + 1][0]) i++;
            double t0 = P[i][0], t1 = P[i + 1][0], v0 = P[i][1], v1 = P[i + 1][1];
            double h = Math.Max(1e-9, t1 - t0), u = (t - t0) / h;
            // Inner tangents use the slope across the neighbouring points, scaled to this segment.
            // End tangents use the chord.
            double m0 = i > 0 ? (v1 - P[i - 1][1]) / Math.Max(1e-9, t1 - P[i - 1][0]) * h : v1 - v0;
            double m1 = i + 2 < P.Count ? (P[i + 2][1] - v0) / Math.Max(1e-9, P[i + 2][0] - t0) * h : v1 - v0;
            double d = v1 - v0;
            // A flat segment gets zero tangents so it stays exactly flat.
            if (Math.Abs(d) < 1e-12) { m0 = m1 = 0; }
            else
            {
                // Tangents are clamped to between 0 and 3 times the step. With d = 1, m0 = 4
                // becomes 3 and m0 = -1 becomes 0.
                if (m0 / d < 0) m0 = 0; if (m1 / d < 0) m1 = 0;
                if (m0 / d > 3) m0 = 3 * d; if (m1 / d > 3) m1 = 3 * d;
            }
            double u2 = u * u, u3 = u2 * u;
            return (2 * u3 - 3 * u2 + 1) * v0 + (u3 - 2 * u2 + u) * m0
                 + (-2 * u3 + 3 * u2) * v1 + (u3 - u2) * m1;
        }
    }
}
