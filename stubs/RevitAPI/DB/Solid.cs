// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A faceted solid: the faces it is made of, their triangles facing out. Volume and area are
    /// summed over the triangles.
    /// </summary>
    public partial class Solid : GeometryObject
    {
        internal readonly List<Face> FaceList = new List<Face>();

        /// <summary>A solid of these faces, turned inside out as a whole where its volume came out negative.</summary>
        internal Solid(IEnumerable<Face> faces)
        {
            FaceList.AddRange(faces);
            if (SignedVolume() < 0) foreach (Face f in FaceList) f.Flip();
        }

        internal double SignedVolume()
        {
            double v = 0;
            foreach (Face f in FaceList)
                foreach (Face.Tri t in f.Tris) v += t.A.DotProduct(t.B.CrossProduct(t.C));
            return v / 6;
        }

        public double Volume => Math.Abs(SignedVolume());

        public double SurfaceArea { get { double a = 0; foreach (Face f in FaceList) a += f.Area; return a; } }

        public FaceArray Faces
        {
            get { var a = new FaceArray(); foreach (Face f in FaceList) a.Append(f); return a; }
        }

        /// <summary>Every face's edges, an edge shared by two faces given once.</summary>
        public EdgeArray Edges
        {
            get
            {
                var a = new EdgeArray();
                var seen = new List<XYZ[]>();
                foreach (Face f in FaceList)
                    foreach (List<Edge> l in f.Loops)
                        foreach (Edge e in l)
                        {
                            Curve c = e.AsCurve();
                            XYZ p = c.GetEndPoint(0), q = c.GetEndPoint(1), m = c.Evaluate(0.5, true);
                            if (seen.Exists(s => s[2].DistanceTo(m) < 1e-6 && ((s[0].DistanceTo(p) < 1e-6 && s[1].DistanceTo(q) < 1e-6) || (s[0].DistanceTo(q) < 1e-6 && s[1].DistanceTo(p) < 1e-6)))) continue;
                            seen.Add(new[] { p, q, m });
                            a.Append(e);
                        }
                return a;
            }
        }

        internal IEnumerable<XYZ> Points()
        {
            foreach (Face f in FaceList) foreach (Face.Tri t in f.Tris) { yield return t.A; yield return t.B; yield return t.C; }
        }

        /// <summary>The world box of the solid's points (identity transform).</summary>
        public BoundingBoxXYZ GetBoundingBox()
        {
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue }, hi = { double.MinValue, double.MinValue, double.MinValue };
            foreach (XYZ p in Points())
            {
                lo[0] = Math.Min(lo[0], p.X); lo[1] = Math.Min(lo[1], p.Y); lo[2] = Math.Min(lo[2], p.Z);
                hi[0] = Math.Max(hi[0], p.X); hi[1] = Math.Max(hi[1], p.Y); hi[2] = Math.Max(hi[2], p.Z);
            }
            if (lo[0] > hi[0]) return null;
            return new BoundingBoxXYZ { Min = new XYZ(lo[0], lo[1], lo[2]), Max = new XYZ(hi[0], hi[1], hi[2]) };
        }

        /// <summary>Whether a point is inside: an odd number of faces crossed by a ray from it.</summary>
        internal bool Contains(XYZ p)
        {
            // a slanted ray so it seldom runs along an edge
            XYZ d = new XYZ(0.5773, 0.5871, 0.5675).Normalize();
            int hits = 0;
            foreach (Face f in FaceList)
                foreach (Face.Tri t in f.Tris)
                {
                    double s = Geo.RayHit(p, d, t.A, t.B, t.C);
                    if (!double.IsNaN(s) && s > 1e-9) hits++;
                }
            return hits % 2 == 1;
        }

        internal Solid Transformed(Transform t)
        {
            var fs = new List<Face>();
            foreach (Face f in FaceList) fs.Add(f.Transformed(t));
            return new Solid(fs) { GraphicsStyleId = GraphicsStyleId };
        }

        /// <summary>The pieces of the curve that run inside the solid.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            // parameters where the curve's pieces cross a face, then keep the spans whose middle is inside
            IList<XYZ> pts = curve.Tessellate();
            var ts = new List<double>();
            double t0 = curve.T0, t1 = curve.T1;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double a = t0 + (t1 - t0) * i / (pts.Count - 1), b = t0 + (t1 - t0) * (i + 1) / (pts.Count - 1);
                ts.Add(a);
                XYZ d = pts[i + 1].Subtract(pts[i]);
                foreach (Face f in FaceList)
                    foreach (Face.Tri t in f.Tris)
                    {
                        double s = Geo.RayHit(pts[i], d, t.A, t.B, t.C);
                        if (!double.IsNaN(s) && s > 0 && s < 1) ts.Add(a + (b - a) * s);
                    }
            }
            ts.Add(t1);
            ts.Sort();
            var spans = new List<double[]>();
            bool inside = options == null || options.ResultType == SolidCurveIntersectionMode.CurveSegmentsInside;
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                if (ts[i + 1] - ts[i] < 1e-9) continue;
                if (Contains(curve.Evaluate((ts[i] + ts[i + 1]) / 2, false)) != inside) continue;
                if (spans.Count > 0 && Math.Abs(spans[spans.Count - 1][1] - ts[i]) < 1e-9) spans[spans.Count - 1][1] = ts[i + 1];
                else spans.Add(new[] { ts[i], ts[i + 1] });
            }
            return new SolidCurveIntersection(curve, spans);
        }
    }
}
