/*
 * Turns sketch shapes into plain X,Y point lists and measures them. Outline is the hub: it samples
 * a circle directly, samples a spline through SplinePoints, and samples other shapes arc by arc
 * through ArcPoints, which relies on ArcMid to place each arc's midpoint. Area and Perimeter both
 * work from a 0.1-step Outline. The remaining helpers work on bare point lists: shoelace area and
 * centroid, a crossing-number test, segment distance and Douglas-Peucker simplification. Where a
 * closing edge is needed, it comes from index wrap, not a repeated first point.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    // Revit sketch -> closed X,Y polygon
    public static class SketchModel
    {
        /// <summary>
        /// The arc midpoint lies bulge × half-chord from the chord midpoint, along the right-hand
        /// normal of a→b. Example: a=(0,0), b=(2,0) and bulge 1 give off 1 and return (1,-1), a
        /// half circle. The 1e-12 floor keeps a zero-length chord from dividing by zero.
        /// </summary>
        public static Pt2 ArcMid(Pt2 a, Pt2 b, double bulge)
        {
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double chord = Math.Sqrt(dx * dx + dy * dy) / 2;
            double off = bulge * chord;               // midpoint = mid +/- bulge * half-chord
            double len = Math.Max(1e-12, chord * 2);
            return new Pt2(mx + dy / len * off, my - dx / len * off);
        }

        /// <summary>
        /// Inverse of ArcMid: the signed offset of m from the chord divided by the half-chord, so
        /// m=(1,-1) over (0,0)-(2,0) gives back 1. Coincident ends return 0, and the result is
        /// clamped to [-4,4].
        /// </summary>
        public static double BulgeThrough(Pt2 a, Pt2 b, Pt2 m)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return 0;
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            double area = ((m.X - mx) * dy - (m.Y - my) * dx) / len;   // signed distance of m from chord
            double chord = len / 2;
            double b0 = area / chord;
            return Math.Max(-4, Math.Min(4, b0));
        }

        // Sample an arc (bulge) into outPts, start included
        public static void ArcPoints(Pt2 a, Pt2 b, double bulge, double maxStep, List<Pt2> outPts)
        {
            // A near-zero bulge is a straight segment, so only the start point is emitted; the end
            // point comes from the next segment or the caller.
            if (Math.Abs(bulge) < 1e-6) { outPts.Add(a); return; }
            double theta = 4 * Math.Atan(bulge);            // signed sweep for this bulge
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double chordLen = Math.Sqrt(dx * dx + dy * dy);
            // The sweep angle is 4·atan(bulge), and the radius follows from half-chord =
            // R·sin(sweep/2); bulge 1 gives sweep π and R equal to half the chord.
            double R = chordLen / (2 * Math.Sin(Math.Abs(theta) / 2));
            Pt2 m = ArcMid(a, b, bulge);
            double mx0 = (a.X + b.X) / 2, my0 = (a.Y + b.Y) / 2;
            // The centre lies R from the arc midpoint toward the chord midpoint. This also holds
            // for bulges over 1, where the centre falls beyond the chord; for bulge 1 on
            // (0,0)-(2,0) it is (1,0).
            double ox = mx0 - m.X, oy = my0 - m.Y;
            double olen = Math.Sqrt(ox * ox + oy * oy);
            double cx, cy;
            if (olen < 1e-12) { cx = mx0; cy = my0; }
            else { cx = m.X + ox / olen * R; cy = m.Y + oy / olen * R; }
            double a0 = Math.Atan2(a.Y - cy, a.X - cx);
            // About one sample per maxStep of arc length, with maxStep floored at 0.05 and the
            // count kept between 4 and 180.
            int steps = Math.Max(4, (int)Math.Ceiling(Math.Abs(theta) * R / Math.Max(0.05, maxStep)));
            steps = Math.Min(steps, 180);
            // sweep direction picks the arc that passes through m
            double a1 = Math.Atan2(b.Y - cy, b.X - cx), am = Math.Atan2(m.Y - cy, m.X - cx);
            Func<double, double> wrapPos = v => { v %= Math.PI * 2; return v < 0 ? v + Math.PI * 2 : v; };
            // dPos is the CCW turn from a to b and dNeg the CCW turn from a to m. If m comes
            // first, the arc runs CCW through dPos; otherwise it runs CW through 2π − dPos. In the
            // bulge-1 example a0=π, dPos=π and dNeg=π/2, so it sweeps CCW through (1,-1).
            double dPos = wrapPos(a1 - a0), dNeg = wrapPos(am - a0);
            double sweep = (dNeg < dPos) ? dPos : -(Math.PI * 2 - dPos);
            // k stops before steps, so b itself is never emitted.
            for (int k = 0; k < steps; k++)
            {
                double ang = a0 + sweep * k / steps;
                outPts.Add(new Pt2(cx + R * Math.Cos(ang), cy + R * Math.Sin(ang)));
            }
        }

        public static List<Pt2> SplinePoints(List<Pt2> c, bool closed, int perSeg)
        {
            var outPts = new List<Pt2>();
            int n = c.Count;
            if (n < 2) { outPts.AddRange(c); return outPts; }
            // Uniform Catmull-Rom. A closed curve wraps neighbour indices and has one segment per
            // control point; an open one repeats its end point as the missing neighbour.
            int segs = closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                Pt2 p0, p1, p2, p3;
                p1 = c[i];
                p2 = c[closed ? (i + 1) % n : i + 1];
                p0 = c[closed ? (i - 1 + n) % n : Math.Max(0, i - 1)];
                p3 = c[closed ? (i + 2) % n : Math.Min(n - 1, i + 2)];
                // Each segment gives perSeg samples from t=0 up to but not including t=1, so
                // shared points are not doubled; an open curve then appends its last control
                // point.
                for (int k = 0; k < perSeg; k++)
                {
                    double t = k / (double)perSeg;
                    double t2 = t * t, t3 = t2 * t;
                    double x = 0.5 * (2 * p1.X + (-p0.X + p2.X) * t + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2 + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3);
                    double y = 0.5 * (2 * p1.Y + (-p0.Y + p2.Y) * t + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2 + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3);
                    outPts.Add(new Pt2(x, y));
                }
            }
            if (!closed) outPts.Add(c[n - 1]);
            return outPts;
        }

        // A sketch shape to plan space, with arcs, circles and splines sampled.
        public static List<Pt2> Outline(SketchShape s, double maxStep = 0.3)
        {
            var pts = new List<Pt2>();
            switch (s.Kind)
            {
                case SketchKind.Circle:
                    if (s.Count < 1 || s.R <= 0) return pts;
                    var c = s.At(0);
                    // Sample count is circumference/maxStep, clamped to 24–180, and the first
                    // point is not repeated at the end.
                    int steps = Math.Max(24, Math.Min(180, (int)(2 * Math.PI * s.R / Math.Max(0.05, maxStep))));
                    for (int k = 0; k < steps; k++) { double a = 2 * Math.PI * k / steps; pts.Add(new Pt2(c.X + s.R * Math.Cos(a), c.Y + s.R * Math.Sin(a))); }
                    return pts;
                case SketchKind.Spline:
                {
                    var cps = s.Points();
                    return SplinePoints(cps, s.Closed, 16);
                }
                default:
                {
                    int n = s.Count;
                    // A closed shape gets one extra segment, from the last point back to the first
                    // through the modulo.
                    int segs = s.Closed ? n : n - 1;
                    for (int i = 0; i < segs; i++)
                        ArcPoints(s.At(i), s.At((i + 1) % n), s.BulgeAt(i), maxStep, pts);
                    if (!s.Closed && n > 0) pts.Add(s.At(n - 1));   // open shape: add the last point
                    return pts;
                }
            }
        }

        public static double Area(SketchShape s)
        {
            // Open shapes have no area. Circles use the exact formula; other shapes use the
            // absolute shoelace area of a 0.1-step outline.
            if (!s.Closed) return 0;
            if (s.Kind == SketchKind.Circle) return Math.PI * s.R * s.R;
            return Math.Abs(SignedArea(Outline(s, 0.1)));
        }

        public static double Perimeter(SketchShape s)
        {
            if (s.Kind == SketchKind.Circle) return 2 * Math.PI * s.R;   // stays exact, off the tessellation
            var p = Outline(s, 0.1);
            double per = 0;
            for (int i = 0; i + 1 < p.Count; i++) per += Dist(p[i], p[i + 1]);
            // Outline does not repeat the first point, so a closed shape adds its closing edge
            // here.
            if (s.Closed && p.Count > 2) per += Dist(p[p.Count - 1], p[0]);
            return per;
        }

        /// <summary>
        /// Shoelace sum, positive for a counter-clockwise ring. The wrap adds the closing edge, and
        /// a repeated first point only adds a zero term.
        /// </summary>
        public static double SignedArea(List<Pt2> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var p0 = p[i]; var p1 = p[(i + 1) % p.Count];
                a += p0.X * p1.Y - p1.X * p0.Y;
            }
            return a / 2;
        }

        // Shoelace centroid
        public static Pt2 Centroid(List<Pt2> p)
        {
            // a accumulates twice the signed area, so dividing by 3a gives the usual 1/(6A)
            // weighting.
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var p0 = p[i]; var p1 = p[(i + 1) % p.Count];
                double cr = p0.X * p1.Y - p1.X * p0.Y;
                a += cr; cx += (p0.X + p1.X) * cr; cy += (p0.Y + p1.Y) * cr;
            }
            // A near-zero area falls back to the vertex mean, and an empty list to (0,0).
            if (Math.Abs(a) < 1e-9)   // degenerate sliver
            {
                double mx = 0, my = 0;
                foreach (var q in p) { mx += q.X; my += q.Y; }
                return p.Count > 0 ? new Pt2(mx / p.Count, my / p.Count) : new Pt2(0, 0);
            }
            return new Pt2(cx / (3 * a), cy / (3 * a));
        }

        public static double Dist(Pt2 a, Pt2 b) { double dx = a.X - b.X, dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }

        // crossing-number point-in-polygon
        public static bool Inside(List<Pt2> poly, Pt2 q)
        {
            bool inside = false;
            // Toggles once for each edge that straddles q's Y and crosses to the right of q; an
            // odd count means inside.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > q.Y) != (poly[j].Y > q.Y) &&
                    q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y + 1e-300) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        public static double SegDist(Pt2 q, Pt2 a, Pt2 b, out double t)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            // t is the projection parameter of q onto a→b, clamped to [0,1]; a degenerate segment
            // gives t=0, so the result is the distance to a.
            t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / l2));
            return Dist(q, new Pt2(a.X + dx * t, a.Y + dy * t));
        }

        public static List<Pt2> Simplify(List<Pt2> pts, double tol)
        {
            // Iterative Douglas-Peucker on an open polyline. Both ends are always kept, and a span
            // is split at its farthest interior point when that point lies more than tol off the
            // span's chord.
            if (pts.Count < 3) return new List<Pt2>(pts);
            var keep = new bool[pts.Count]; keep[0] = keep[pts.Count - 1] = true;
            var stack = new Stack<int[]>(); stack.Push(new int[] { 0, pts.Count - 1 });
            while (stack.Count > 0)
            {
                var seg = stack.Pop();
                double best = -1; int bi = -1;
                for (int i = seg[0] + 1; i < seg[1]; i++)
                {
                    double t; double d = SegDist(pts[i], pts[seg[0]], pts[seg[1]], out t);
                    if (d > best) { best = d; bi = i; }
                }
                // bi stays -1 for a span with no interior point, which ends that branch.
                if (bi > 0 && best > tol) { keep[bi] = true; stack.Push(new int[] { seg[0], bi }); stack.Push(new int[] { bi, seg[1] }); }
            }
            var r = new List<Pt2>(); for (int i = 0; i < pts.Count; i++) if (keep[i]) r.Add(pts[i]);
            return r;
        }
    }
}
