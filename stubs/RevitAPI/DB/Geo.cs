// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Shared math of the stand-in's geometry (not part of Revit's API).</summary>
    internal static partial class Geo
    {
        internal const double Eps = 1e-9;

        /// <summary>A unit vector at right angles to n.</summary>
        internal static XYZ AnyPerpendicular(XYZ n) =>
            (Math.Abs(n.Z) > 0.9 ? XYZ.BasisY.CrossProduct(n) : XYZ.BasisZ.CrossProduct(n)).Normalize();

        /// <summary>A copy of a geometry object moved by a transform.</summary>
        internal static GeometryObject Transformed(GeometryObject o, Transform t)
        {
            switch (o)
            {
                case Solid s: return s.Transformed(t);
                case Mesh m: return m.Transformed(t);
                case Curve c: return c.CreateTransformed(t);
                case PolyLine pl: return pl.Transformed(t);
                case GeometryInstance gi: return new GeometryInstance(gi.GetSymbolGeometry(), t.Multiply(gi.Transform));
                case GeometryElement ge: return ge.Transformed(t);
                default: return o;
            }
        }

        /// <summary>Marks a geometry object and its faces and edges as the element's (for references).</summary>
        internal static void Own(GeometryObject o, Element owner)
        {
            o.Owner = owner;
            if (o is Solid s)
                foreach (Face f in s.FaceList)
                {
                    f.Owner = owner;
                    foreach (List<Edge> l in f.Loops) foreach (Edge e in l) { e.Owner = owner; e.AsCurve().Owner = owner; }
                }
            else if (o is GeometryElement ge) foreach (GeometryObject x in ge) Own(x, owner);
        }

        /// <summary>Newell's normal of a polygon, its length twice the area.</summary>
        internal static XYZ AreaVector(IList<XYZ> loop)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }

        internal static double TriArea(XYZ a, XYZ b, XYZ c) => b.Subtract(a).CrossProduct(c.Subtract(a)).GetLength() / 2;

        /// <summary>Drops points that repeat the one before them (and the closing repeat).</summary>
        internal static List<XYZ> Clean(IList<XYZ> pts)
        {
            var r = new List<XYZ>();
            foreach (XYZ p in pts) if (r.Count == 0 || r[r.Count - 1].DistanceTo(p) > 1e-7) r.Add(p);
            while (r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) <= 1e-7) r.RemoveAt(r.Count - 1);
            return r;
        }

        /// <summary>
        /// Triangles covering a planar region: the first loop is the outline, the others holes.
        /// Holes are joined to the outline by a bridge, then ears are clipped. The triangles turn
        /// counterclockwise about the normal.
        /// </summary>
        internal static List<XYZ[]> Triangulate(IList<List<XYZ>> loops, XYZ normal)
        {
            var tris = new List<XYZ[]>();
            if (loops.Count == 0 || loops[0].Count < 3) return tris;
            XYZ ax = AnyPerpendicular(normal), ay = normal.CrossProduct(ax);
            Func<XYZ, double[]> uv = p => new[] { p.DotProduct(ax), p.DotProduct(ay) };
            // the outline counterclockwise, holes clockwise
            var ring = Oriented(loops[0], normal, true);
            var holes = new List<List<XYZ>>();
            for (int i = 1; i < loops.Count; i++) if (loops[i].Count >= 3) holes.Add(Oriented(loops[i], normal, false));
            // bridge the holes in from the one reaching furthest along ax
            holes.Sort((a, b) => MaxAlong(b, ax).CompareTo(MaxAlong(a, ax)));
            foreach (var h in holes) ring = Bridge(ring, h, uv);
            Clip(ring, uv, tris);
            return tris;
        }

        private static double MaxAlong(List<XYZ> l, XYZ ax) { double m = double.MinValue; foreach (var p in l) m = Math.Max(m, p.DotProduct(ax)); return m; }

        private static List<XYZ> Oriented(List<XYZ> loop, XYZ normal, bool ccw)
        {
            var l = new List<XYZ>(loop);
            if ((AreaVector(l).DotProduct(normal) > 0) != ccw) l.Reverse();
            return l;
        }

        private static double Cross(double[] o, double[] a, double[] b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);

        private static bool SegmentsCross(double[] a, double[] b, double[] c, double[] d)
        {
            double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            return ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12)) && ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
        }

        /// <summary>Joins a hole to the ring through the nearest ring point it can see.</summary>
        private static List<XYZ> Bridge(List<XYZ> ring, List<XYZ> hole, Func<XYZ, double[]> uv)
        {
            int hi = 0; double best = double.MinValue;
            for (int i = 0; i < hole.Count; i++) { double u = uv(hole[i])[0]; if (u > best) { best = u; hi = i; } }
            double[] h = uv(hole[hi]);
            int ri = -1; double bd = double.MaxValue;
            for (int i = 0; i < ring.Count; i++)
            {
                double[] r = uv(ring[i]);
                double d = (r[0] - h[0]) * (r[0] - h[0]) + (r[1] - h[1]) * (r[1] - h[1]);
                if (d >= bd) continue;
                bool blocked = false;
                for (int j = 0; j < ring.Count && !blocked; j++)
                    blocked = SegmentsCross(h, r, uv(ring[j]), uv(ring[(j + 1) % ring.Count]));
                for (int j = 0; j < hole.Count && !blocked; j++)
                    blocked = SegmentsCross(h, r, uv(hole[j]), uv(hole[(j + 1) % hole.Count]));
                // a bridge may not run through another corner either
                foreach (XYZ v in ring) if (!blocked && v != ring[i]) blocked = OnSegment(uv(v), h, r);
                foreach (XYZ v in hole) if (!blocked && v != hole[hi]) blocked = OnSegment(uv(v), h, r);
                if (!blocked) { bd = d; ri = i; }
            }
            if (ri < 0) ri = 0;
            var res = new List<XYZ>();
            for (int i = 0; i <= ri; i++) res.Add(ring[i]);
            for (int k = 0; k <= hole.Count; k++) res.Add(hole[(hi + k) % hole.Count]);
            for (int i = ri; i < ring.Count; i++) res.Add(ring[i]);
            return res;
        }

        /// <summary>Ear clipping of a counterclockwise ring.</summary>
        private static void Clip(List<XYZ> ring, Func<XYZ, double[]> uv, List<XYZ[]> tris)
        {
            var idx = new List<int>();
            for (int i = 0; i < ring.Count; i++) idx.Add(i);
            var p = new List<double[]>();
            foreach (XYZ q in ring) p.Add(uv(q));
            int guard = 0;
            while (idx.Count > 3 && guard++ < 100000)
            {
                bool cut = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    int a = idx[(k + idx.Count - 1) % idx.Count], b = idx[k], c = idx[(k + 1) % idx.Count];
                    double cr = Cross(p[a], p[b], p[c]);
                    // a corner with no area (a straight run or a spike) is dropped
                    if (Math.Abs(cr) <= 1e-14) { idx.RemoveAt(k); cut = true; break; }
                    if (cr < 0) continue;
                    bool inside = false;
                    foreach (int m in idx)
                    {
                        if (m == a || m == b || m == c) continue;
                        if (SamePoint(p[m], p[a]) || SamePoint(p[m], p[b]) || SamePoint(p[m], p[c])) continue;
                        if (Cross(p[a], p[b], p[m]) >= 0 && Cross(p[b], p[c], p[m]) >= 0 && Cross(p[c], p[a], p[m]) >= 0) { inside = true; break; }
                    }
                    if (inside) continue;
                    tris.Add(new[] { ring[a], ring[b], ring[c] });
                    idx.RemoveAt(k);
                    cut = true;
                    break;
                }
                if (!cut)
                {
                    // a self-touching remainder: cut the sharpest corner anyway
                    int a = idx[idx.Count - 1], b = idx[0], c = idx[1];
                    if (Cross(p[a], p[b], p[c]) > 0) tris.Add(new[] { ring[a], ring[b], ring[c] });
                    idx.RemoveAt(0);
                }
            }
            if (idx.Count == 3 && Cross(p[idx[0]], p[idx[1]], p[idx[2]]) > 1e-14) tris.Add(new[] { ring[idx[0]], ring[idx[1]], ring[idx[2]] });
        }

        private static bool OnSegment(double[] p, double[] a, double[] b)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1], l2 = dx * dx + dy * dy;
            if (l2 < 1e-18) return false;
            double t = ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / l2;
            if (t <= 1e-9 || t >= 1 - 1e-9) return false;
            return Math.Abs((p[0] - a[0]) * dy - (p[1] - a[1]) * dx) / Math.Sqrt(l2) < 1e-9;
        }

        private static bool SamePoint(double[] a, double[] b) => Math.Abs(a[0] - b[0]) < 1e-9 && Math.Abs(a[1] - b[1]) < 1e-9;

        /// <summary>Where a ray meets a triangle (its distance along the ray), or NaN.</summary>
        internal static double RayHit(XYZ o, XYZ d, XYZ a, XYZ b, XYZ c)
        {
            XYZ e1 = b.Subtract(a), e2 = c.Subtract(a), p = d.CrossProduct(e2);
            double det = e1.DotProduct(p);
            if (Math.Abs(det) < 1e-14) return double.NaN;
            XYZ s = o.Subtract(a);
            double u = s.DotProduct(p) / det;
            if (u < 0 || u > 1) return double.NaN;
            XYZ q = s.CrossProduct(e1);
            double v = d.DotProduct(q) / det;
            if (v < 0 || u + v > 1) return double.NaN;
            return e2.DotProduct(q) / det;
        }

        /// <summary>The nearest point of a triangle to p, with its barycentric weights of b and c.</summary>
        internal static XYZ Closest(XYZ p, XYZ a, XYZ b, XYZ c, out double wb, out double wc)
        {
            XYZ ab = b.Subtract(a), ac = c.Subtract(a), ap = p.Subtract(a);
            double d1 = ab.DotProduct(ap), d2 = ac.DotProduct(ap);
            if (d1 <= 0 && d2 <= 0) { wb = 0; wc = 0; return a; }
            XYZ bp = p.Subtract(b);
            double d3 = ab.DotProduct(bp), d4 = ac.DotProduct(bp);
            if (d3 >= 0 && d4 <= d3) { wb = 1; wc = 0; return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { wb = d1 / (d1 - d3); wc = 0; return a.Add(ab.Multiply(wb)); }
            XYZ cp = p.Subtract(c);
            double d5 = ab.DotProduct(cp), d6 = ac.DotProduct(cp);
            if (d6 >= 0 && d5 <= d6) { wb = 0; wc = 1; return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { wb = 0; wc = d2 / (d2 - d6); return a.Add(ac.Multiply(wc)); }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                double w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                wb = 1 - w; wc = w;
                return b.Add(c.Subtract(b).Multiply(w));
            }
            double den = 1 / (va + vb + vc);
            wb = vb * den; wc = vc * den;
            return a.Add(ab.Multiply(wb)).Add(ac.Multiply(wc));
        }
    }
}
