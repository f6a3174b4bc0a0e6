// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A room-like element at a point of its level. Its boundary is worked out when asked for: the
    /// smallest region around its point closed by the level's room-bounding walls (their location
    /// lines, or their faces for a boundary asked at the finish), each boundary segment naming its wall.
    /// </summary>
    public partial class SpatialElement : Element
    {
        internal SpatialElement() { }

        public double Area
        {
            get
            {
                double a = 0;
                List<List<KeyValuePair<XYZ, ElementId>>> loops = Region();
                for (int i = 0; i < loops.Count; i++) a += Math.Abs(Signed(loops[i])) * (i == 0 ? 1 : -1);
                return Math.Max(0, a);
            }
        }

        /// <summary>The boundary along the walls' location lines, or (options at Finish) along their faces inside the room.</summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            List<IList<BoundarySegment>> result = new List<IList<BoundarySegment>>();
            bool finish = options != null && options.SpatialElementBoundaryLocation == SpatialElementBoundaryLocation.Finish;
            foreach (List<KeyValuePair<XYZ, ElementId>> loop in Region())
            {
                List<XYZ> pts = finish ? Inset(loop) : loop.ConvertAll(v => v.Key);
                List<BoundarySegment> segs = new List<BoundarySegment>();
                for (int i = 0; i < loop.Count; i++)
                    segs.Add(new BoundarySegment(Line.CreateBound(pts[i], pts[(i + 1) % loop.Count]), loop[i].Value));
                result.Add(segs);
            }
            return result;
        }

        // The counterclockwise loop with each edge moved to its left (into the room) by half its wall's width.
        List<XYZ> Inset(List<KeyValuePair<XYZ, ElementId>> loop)
        {
            int n = loop.Count;
            XYZ[] at = new XYZ[n], dir = new XYZ[n];
            for (int i = 0; i < n; i++)
            {
                XYZ a = loop[i].Key, d = loop[(i + 1) % n].Key.Subtract(a).Normalize();
                Wall w = document.GetElement(loop[i].Value) as Wall;
                double h = w == null ? 0 : w.Width / 2;
                at[i] = a.Add(new XYZ(-d.Y, d.X, 0).Multiply(h));
                dir[i] = d;
            }
            List<XYZ> pts = new List<XYZ>();
            for (int i = 0; i < n; i++)
            {
                // Where the previous edge's moved line meets this one's; a straight run keeps the moved point.
                int j = (i + n - 1) % n;
                double den = dir[j].X * dir[i].Y - dir[j].Y * dir[i].X;
                if (Math.Abs(den) < 1e-9) { pts.Add(at[i]); continue; }
                double t = ((at[i].X - at[j].X) * dir[i].Y - (at[i].Y - at[j].Y) * dir[i].X) / den;
                pts.Add(at[j].Add(dir[j].Multiply(t)));
            }
            return pts;
        }

        internal bool Inside(XYZ p)
        {
            List<List<KeyValuePair<XYZ, ElementId>>> loops = Region();
            if (loops.Count == 0) return false;
            bool inside = Contains(loops[0], p.X, p.Y);
            for (int i = 1; i < loops.Count && inside; i++) if (Contains(loops[i], p.X, p.Y)) inside = false;
            return inside;
        }

        // The outline (and the walls standing free inside it as holes are not traced: one loop).
        internal List<List<KeyValuePair<XYZ, ElementId>>> Region()
        {
            List<List<KeyValuePair<XYZ, ElementId>>> r = new List<List<KeyValuePair<XYZ, ElementId>>>();
            Level level = document == null ? null : document.GetElement(levelId) as Level;
            if (level == null || locationPoint == null) return r;
            List<KeyValuePair<XYZ, ElementId>> face = SmallestFaceAround(Faces(document, level), locationPoint.X, locationPoint.Y);
            if (face != null) r.Add(face);
            return r;
        }

        internal static List<KeyValuePair<XYZ, ElementId>> SmallestFaceAround(List<List<KeyValuePair<XYZ, ElementId>>> faces, double x, double y)
        {
            List<KeyValuePair<XYZ, ElementId>> best = null;
            double bestArea = double.MaxValue;
            foreach (List<KeyValuePair<XYZ, ElementId>> f in faces)
            {
                double a = Signed(f);
                if (a <= 1e-9 || a >= bestArea || !Contains(f, x, y)) continue;
                best = f; bestArea = a;
            }
            return best;
        }

        /// <summary>The closed regions (counterclockwise, inner faces only) the level's room-bounding walls make.</summary>
        internal static List<List<KeyValuePair<XYZ, ElementId>>> Faces(Document doc, Level level)
        {
            const double tol = 1e-4;
            double z = level.Elevation;
            // Wall location lines as straight pieces.
            List<XYZ[]> segs = new List<XYZ[]>();
            List<ElementId> owner = new List<ElementId>();
            foreach (Element e in doc.elements.Values)
            {
                Wall w = e as Wall;
                if (w == null || w.levelId.Value != level.Id.Value || w.locationCurve == null || w.IntOf(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING) != 1) continue;
                IList<XYZ> pts = w.locationCurve.Tessellate();
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    XYZ a = new XYZ(pts[i].X, pts[i].Y, z), b = new XYZ(pts[i + 1].X, pts[i + 1].Y, z);
                    if (a.DistanceTo(b) > tol) { segs.Add(new[] { a, b }); owner.Add(w.Id); }
                }
            }
            // Split every piece where another crosses or touches it.
            List<XYZ> verts = new List<XYZ>();
            Func<XYZ, int> vertex = p =>
            {
                for (int i = 0; i < verts.Count; i++) if (verts[i].DistanceTo(p) < 1e-3) return i;
                verts.Add(p); return verts.Count - 1;
            };
            Dictionary<long, ElementId> edges = new Dictionary<long, ElementId>();
            for (int i = 0; i < segs.Count; i++)
            {
                List<double> ts = new List<double> { 0, 1 };
                for (int j = 0; j < segs.Count; j++)
                {
                    if (i == j) continue;
                    double t, u;
                    if (Cross(segs[i][0], segs[i][1], segs[j][0], segs[j][1], out t, out u)) ts.Add(t);
                    foreach (XYZ q in segs[j]) { double s = Along(segs[i][0], segs[i][1], q); if (!double.IsNaN(s)) ts.Add(s); }
                }
                ts.Sort();
                XYZ d = segs[i][1].Subtract(segs[i][0]);
                for (int k = 0; k + 1 < ts.Count; k++)
                {
                    if (ts[k + 1] - ts[k] < 1e-9) continue;
                    int a = vertex(segs[i][0].Add(d.Multiply(ts[k]))), b = vertex(segs[i][0].Add(d.Multiply(ts[k + 1])));
                    if (a == b) continue;
                    edges[(long)a * 1000000 + b] = owner[i];
                    edges[(long)b * 1000000 + a] = owner[i];
                }
            }
            // Outgoing edges of each vertex by angle; walk each directed edge's face, turning
            // as far right as possible at each vertex, which traces the faces counterclockwise.
            Dictionary<int, List<int>> outs = new Dictionary<int, List<int>>();
            foreach (long k in edges.Keys)
            {
                int a = (int)(k / 1000000), b = (int)(k % 1000000);
                List<int> l;
                if (!outs.TryGetValue(a, out l)) outs[a] = l = new List<int>();
                l.Add(b);
            }
            foreach (KeyValuePair<int, List<int>> kv in outs)
            {
                XYZ o = verts[kv.Key];
                kv.Value.Sort((p, q) => Math.Atan2(verts[p].Y - o.Y, verts[p].X - o.X).CompareTo(Math.Atan2(verts[q].Y - o.Y, verts[q].X - o.X)));
            }
            HashSet<long> used = new HashSet<long>();
            List<List<KeyValuePair<XYZ, ElementId>>> faces = new List<List<KeyValuePair<XYZ, ElementId>>>();
            foreach (long start in edges.Keys)
            {
                if (used.Contains(start)) continue;
                List<KeyValuePair<XYZ, ElementId>> face = new List<KeyValuePair<XYZ, ElementId>>();
                long k = start;
                int guard = 0;
                while (used.Add(k) && guard++ < 100000)
                {
                    int a = (int)(k / 1000000), b = (int)(k % 1000000);
                    face.Add(new KeyValuePair<XYZ, ElementId>(verts[a], edges[k]));
                    // At b, the next edge is the one just before the way back (b -> a) in angle order.
                    List<int> l = outs[b];
                    int back = l.IndexOf(a);
                    int next = l[(back - 1 + l.Count) % l.Count];
                    k = (long)b * 1000000 + next;
                }
                if (k == start && face.Count >= 3) faces.Add(face);
            }
            return faces;
        }

        static bool Cross(XYZ a, XYZ b, XYZ c, XYZ d, out double t, out double u)
        {
            double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y;
            double den = rx * sy - ry * sx;
            t = u = 0;
            if (Math.Abs(den) < 1e-12) return false;
            t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / den;
            u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / den;
            return t > 1e-9 && t < 1 - 1e-9 && u >= -1e-9 && u <= 1 + 1e-9;
        }

        // Where q lies along a-b (0..1), or NaN when it is off the segment.
        static double Along(XYZ a, XYZ b, XYZ q)
        {
            XYZ d = b.Subtract(a);
            double len2 = d.X * d.X + d.Y * d.Y;
            double t = ((q.X - a.X) * d.X + (q.Y - a.Y) * d.Y) / len2;
            if (t <= 1e-9 || t >= 1 - 1e-9) return double.NaN;
            double px = a.X + d.X * t - q.X, py = a.Y + d.Y * t - q.Y;
            return px * px + py * py < 1e-6 ? t : double.NaN;
        }

        internal static double Signed(List<KeyValuePair<XYZ, ElementId>> loop)
        {
            double a = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                XYZ p = loop[i].Key, q = loop[(i + 1) % loop.Count].Key;
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }

        internal static bool Contains(List<KeyValuePair<XYZ, ElementId>> loop, double x, double y)
        {
            bool c = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                XYZ p = loop[i].Key, q = loop[j].Key;
                if ((p.Y > y) != (q.Y > y) && x < (q.X - p.X) * (y - p.Y) / (q.Y - p.Y) + p.X) c = !c;
            }
            return c;
        }
    }
}
