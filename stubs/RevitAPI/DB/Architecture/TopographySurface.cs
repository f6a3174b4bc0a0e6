// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A terrain made from points: the points joined into triangles in plan (Delaunay), kept as one mesh.</summary>
    public partial class TopographySurface : Element
    {
        internal TopographySurface() { categoryId = new ElementId(BuiltInCategory.OST_Topography); name = "Surface"; }

        public static TopographySurface Create(Document document, IList<XYZ> points)
        {
            if (document == null) throw new ArgumentNullException("document");
            // Revit rejects points that repeat in plan, but this stub does not check for them. A
            // repeat lies on an existing vertex, so InCircle, which needs a margin, finds no
            // triangle to break, and the point is left out of the mesh.
            if (points == null || points.Count < 3) throw new ArgumentException("A terrain needs at least three points.", "points");
            List<XYZ> v = new List<XYZ>(points);
            List<int> tris = Triangulate(v);
            if (tris.Count == 0) throw new ArgumentException("The points do not span an area.", "points");
            TopographySurface t = new TopographySurface();
            t.shape = new List<GeometryObject> { new Mesh(v, tris, null) };
            return document.AddElement(t);
        }

        /// <summary>The surface's height over a plan point, NaN off it.</summary>
        internal double HeightAt(double x, double y)
        {
            foreach (GeometryObject o in shape)
            {
                Mesh m = o as Mesh;
                if (m == null) continue;
                for (int i = 0; i < m.NumTriangles; i++)
                {
                    MeshTriangle t = m.get_Triangle(i);
                    XYZ a = t.get_Vertex(0), b = t.get_Vertex(1), c = t.get_Vertex(2);
                    double d = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                    if (Math.Abs(d) < 1e-12) continue;
                    double u = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / d, v = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / d;
                    if (u >= -1e-9 && v >= -1e-9 && u + v <= 1 + 1e-9) return u * a.Z + v * b.Z + (1 - u - v) * c.Z;
                }
            }
            return double.NaN;
        }

        /// <summary>Bowyer-Watson in plan: corner indexes, three a triangle, counter-clockwise.</summary>
        static List<int> Triangulate(List<XYZ> v)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (XYZ p in v) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
            double d = Math.Max(x1 - x0, y1 - y0) * 20 + 1, cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            List<double[]> pt = new List<double[]>();
            foreach (XYZ p in v) pt.Add(new[] { p.X, p.Y });
            int n = pt.Count;
            pt.Add(new[] { cx - d, cy - d }); pt.Add(new[] { cx + d, cy - d }); pt.Add(new[] { cx, cy + d });
            List<int[]> tri = new List<int[]> { new[] { n, n + 1, n + 2 } };
            for (int i = 0; i < n; i++)
            {
                List<int[]> bad = tri.FindAll(t => InCircle(pt, t, pt[i]));
                Dictionary<long, int[]> edges = new Dictionary<long, int[]>();
                foreach (int[] t in bad)
                    for (int k = 0; k < 3; k++)
                    {
                        int a = t[k], b = t[(k + 1) % 3];
                        long key = (long)Math.Min(a, b) << 32 | (uint)Math.Max(a, b);
                        if (edges.ContainsKey(key)) edges.Remove(key); else edges[key] = new[] { a, b };
                    }
                tri.RemoveAll(t => bad.Contains(t));
                foreach (int[] e in edges.Values) tri.Add(new[] { e[0], e[1], i });
            }
            List<int> r = new List<int>();
            foreach (int[] t in tri)
            {
                if (t[0] >= n || t[1] >= n || t[2] >= n) continue;
                double area = (pt[t[1]][0] - pt[t[0]][0]) * (pt[t[2]][1] - pt[t[0]][1]) - (pt[t[2]][0] - pt[t[0]][0]) * (pt[t[1]][1] - pt[t[0]][1]);
                if (Math.Abs(area) < 1e-9) continue;
                if (area > 0) { r.Add(t[0]); r.Add(t[1]); r.Add(t[2]); } else { r.Add(t[0]); r.Add(t[2]); r.Add(t[1]); }
            }
            return r;
        }

        static bool InCircle(List<double[]> pt, int[] t, double[] p)
        {
            double[] a = pt[t[0]], b = pt[t[1]], c = pt[t[2]];
            double orient = (b[0] - a[0]) * (c[1] - a[1]) - (c[0] - a[0]) * (b[1] - a[1]);
            double ax = a[0] - p[0], ay = a[1] - p[1], bx = b[0] - p[0], by = b[1] - p[1], cx = c[0] - p[0], cy = c[1] - p[1];
            double det = (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay) + (cx * cx + cy * cy) * (ax * by - bx * ay);
            return orient > 0 ? det > 1e-12 : det < -1e-12;
        }
    }
}
