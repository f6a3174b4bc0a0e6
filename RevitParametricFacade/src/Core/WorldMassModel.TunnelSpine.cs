/*
 * Builds a flat centreline of length L whose heading turns steadily and also snakes sinusoidally,
 * then samples it so callers can look up position and direction by fraction of length. Of
 * integrates the heading in n*8 midpoint steps, recentres the points on their centroid and keeps
 * every eighth point with its heading. At interpolates position and heading linearly between
 * neighbouring samples and returns the unit tangent and the left normal.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    public static partial class WorldMassModel
    {
        public partial class TunnelSpine {
            public List<P3> C = new List<P3>();
            public List<double> Th = new List<double>();
            public static TunnelSpine Of(double L, double turnDeg, double sDeg, int n) {
                TunnelSpine t = new TunnelSpine();
                // Heading along the spine: a steady turn about -Z plus a sinusoidal snake
                // (theta = -(turn*s + snake)).
                double turn = turnDeg * Math.PI / 180.0, sw = sDeg * Math.PI / 180.0;
                Func<double, double> th = delegate(double s) { return -(turn * s
                    + sw * Math.Sin(2 * Math.PI * s) / (2 * Math.PI) * 4.0); };
                double x = 0, y = 0;
                // Eight sub-steps per kept sample, each of length L/N at its midpoint heading;
                // with turnDeg 90 and sDeg 0, th(1) is -pi/2, so the spine ends heading -90
                // degrees.
                int N = n * 8;
                List<P3> C = new List<P3>();
                List<double> T = new List<double>();
                C.Add(new P3(0, 0, 0)); T.Add(th(0));
                for (int i = 1; i <= N; i++) {
                    double s0 = (i - 1.0) / N, s1 = (double)i / N;
                    double a = th((s0 + s1) / 2);
                    x += Math.Cos(a) * L / N; y += Math.Sin(a) * L / N;
                    C.Add(new P3(x, y, 0)); T.Add(th(s1));
                }
                // The centroid is taken over all N+1 fine points, and the kept samples are shifted
                // by it.
                double cx = 0, cy = 0;
                foreach (P3 q in C) { cx += q.X; cy += q.Y; }
                cx /= C.Count; cy /= C.Count;
                for (int i = 0; i <= N; i += 8) {
                    t.C.Add(new P3(C[i].X - cx, C[i].Y - cy, 0)); t.Th.Add(T[i]);
                }
                t.Len = L; return t;
            }
            public void At(double s, out P3 c, out double nx, out double ny, out double tx, out double ty) {
                // Needs at least two samples, so Of must have had n of at least 1; k is capped so
                // s = 1 lands on the last span with f = 1.
                s = Cl(s, 0, 1); double u = s * (C.Count - 1);
                int k = Math.Min(C.Count - 2, (int)Math.Floor(u)); double f = u - k;
                c = C[k] + (C[k + 1] - C[k]) * f;
                double th = Th[k] + (Th[k + 1] - Th[k]) * f;
                tx = Math.Cos(th); ty = Math.Sin(th); nx = -ty; ny = tx;
            }
        }
    }
}
