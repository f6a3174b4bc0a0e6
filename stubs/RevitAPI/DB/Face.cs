// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A face of a faceted solid: the triangles it is made of (each corner with its point on the
    /// face's parameter plane) and the edge loops around it, the outline first.
    /// </summary>
    public partial class Face : GeometryObject
    {
        internal sealed class Tri
        {
            public XYZ A, B, C;
            public UV Ua, Ub, Uc;
        }

        internal readonly List<Tri> Tris = new List<Tri>();
        internal readonly List<List<Edge>> Loops = new List<List<Edge>>();
        internal ElementId MaterialId;
        private Reference reference;

        internal void AddTri(XYZ a, XYZ b, XYZ c, UV ua, UV ub, UV uc)
        {
            if (Geo.TriArea(a, b, c) < 1e-12) return;
            Tris.Add(new Tri { A = a, B = b, C = c, Ua = ua, Ub = ub, Uc = uc });
        }

        /// <summary>Adds an edge loop made of these curves.</summary>
        internal void AddLoop(IEnumerable<Curve> curves)
        {
            var l = new List<Edge>();
            foreach (Curve c in curves) if (c != null) l.Add(new Edge(c, this));
            if (l.Count > 0) Loops.Add(l);
        }

        /// <summary>A copy with every point mapped; the triangles keep facing out.</summary>
        internal virtual Face Transformed(Transform t)
        {
            var f = new Face();
            CopyInto(f, t);
            return f;
        }

        internal void CopyInto(Face f, Transform t)
        {
            bool flip = t.HasReflection;
            foreach (Tri x in Tris)
            {
                if (flip) f.AddTri(t.OfPoint(x.A), t.OfPoint(x.C), t.OfPoint(x.B), x.Ua, x.Uc, x.Ub);
                else f.AddTri(t.OfPoint(x.A), t.OfPoint(x.B), t.OfPoint(x.C), x.Ua, x.Ub, x.Uc);
            }
            foreach (List<Edge> l in Loops)
            {
                List<Curve> c = l.ConvertAll(e => e.AsCurve().CreateTransformed(t));
                // a mirror turns the loops round: run them back to keep them counterclockwise about the normal
                if (flip) { c.Reverse(); c = c.ConvertAll(x => x.Reversed()); }
                f.AddLoop(c);
            }
            f.MaterialId = MaterialId;
            f.GraphicsStyleId = GraphicsStyleId;
        }

        /// <summary>A copy holding only the triangles kept, turned round when asked.</summary>
        internal Face Keep(Predicate<Tri> keep, bool flip)
        {
            Face f = Transformed(Transform.Identity);
            f.Tris.RemoveAll(t => !keep(t));
            if (flip) f.Flip();
            return f;
        }

        /// <summary>Turns the face to look the other way.</summary>
        internal virtual void Flip()
        {
            foreach (Tri x in Tris) { XYZ p = x.B; x.B = x.C; x.C = p; UV q = x.Ub; x.Ub = x.Uc; x.Uc = q; }
            // the edge loops run the other way round too
            var loops = Loops.ConvertAll(l => l.ConvertAll(e => e.AsCurve()));
            Loops.Clear();
            foreach (List<Curve> l in loops) { l.Reverse(); AddLoop(l.ConvertAll(c => c.Reversed())); }
        }

        public double Area
        {
            get { double a = 0; foreach (Tri t in Tris) a += Geo.TriArea(t.A, t.B, t.C); return a; }
        }

        public ElementId MaterialElementId => MaterialId ?? ElementId.InvalidElementId;

        public Reference Reference => reference ?? (reference = new Reference(this));

        public Mesh Triangulate() => Triangulate(0.5);

        /// <summary>The face's own triangles, whatever the level of detail.</summary>
        public Mesh Triangulate(double levelOfDetail)
        {
            var pts = new List<XYZ>();
            foreach (Tri t in Tris) { pts.Add(t.A); pts.Add(t.B); pts.Add(t.C); }
            return new Mesh(pts, null, MaterialId);
        }

        public EdgeArrayArray EdgeLoops
        {
            get
            {
                var r = new EdgeArrayArray();
                foreach (List<Edge> l in Loops)
                {
                    var a = new EdgeArray();
                    foreach (Edge e in l) a.Append(e);
                    r.Append(a);
                }
                return r;
            }
        }

        public IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            var r = new List<CurveLoop>();
            foreach (List<Edge> l in Loops)
            {
                var cl = new CurveLoop();
                foreach (Edge e in l) cl.Append(e.AsCurve());
                r.Add(cl);
            }
            return r;
        }

        public BoundingBoxUV GetBoundingBox()
        {
            double u0 = double.MaxValue, v0 = double.MaxValue, u1 = double.MinValue, v1 = double.MinValue;
            foreach (Tri t in Tris)
                foreach (UV p in new[] { t.Ua, t.Ub, t.Uc })
                {
                    u0 = Math.Min(u0, p.U); v0 = Math.Min(v0, p.V); u1 = Math.Max(u1, p.U); v1 = Math.Max(v1, p.V);
                }
            if (Tris.Count == 0) u0 = v0 = u1 = v1 = 0;
            return new BoundingBoxUV(u0, v0, u1, v1);
        }

        /// <summary>The triangle whose parameter corners hold uv (or the nearest), with the weights of B and C.</summary>
        internal Tri Locate(UV uv, out double wb, out double wc, out bool inside)
        {
            Tri best = null; double bd = double.MaxValue; wb = wc = 0; inside = false;
            foreach (Tri t in Tris)
            {
                double ax = t.Ub.U - t.Ua.U, ay = t.Ub.V - t.Ua.V, bx = t.Uc.U - t.Ua.U, by = t.Uc.V - t.Ua.V;
                double det = ax * by - ay * bx;
                if (Math.Abs(det) < 1e-18) continue;
                double px = uv.U - t.Ua.U, py = uv.V - t.Ua.V;
                double b = (px * by - py * bx) / det, c = (ax * py - ay * px) / det;
                // how far outside the triangle the point lies, in weights
                double outBy = Math.Max(0, -b) + Math.Max(0, -c) + Math.Max(0, b + c - 1);
                if (outBy < bd) { bd = outBy; best = t; wb = b; wc = c; }
            }
            inside = best != null && bd <= 1e-9;
            return best;
        }

        public virtual XYZ Evaluate(UV params0)
        {
            Tri t = Locate(params0, out double wb, out double wc, out _);
            if (t == null) return null;
            return t.A.Add(t.B.Subtract(t.A).Multiply(wb)).Add(t.C.Subtract(t.A).Multiply(wc));
        }

        /// <summary>The unit normal, pointing out of the solid.</summary>
        public virtual XYZ ComputeNormal(UV point)
        {
            Tri t = Locate(point, out _, out _, out _);
            return t == null ? null : t.B.Subtract(t.A).CrossProduct(t.C.Subtract(t.A)).Normalize();
        }

        public bool IsInside(UV point)
        {
            Locate(point, out _, out _, out bool inside);
            return inside;
        }

        /// <summary>The nearest point of the face to a point, with its parameters.</summary>
        public IntersectionResult Project(XYZ point)
        {
            IntersectionResult best = null;
            foreach (Tri t in Tris)
            {
                XYZ q = Geo.Closest(point, t.A, t.B, t.C, out double wb, out double wc);
                double d = q.DistanceTo(point);
                if (best != null && d >= best.Distance) continue;
                var uv = new UV(t.Ua.U + (t.Ub.U - t.Ua.U) * wb + (t.Uc.U - t.Ua.U) * wc, t.Ua.V + (t.Ub.V - t.Ua.V) * wb + (t.Uc.V - t.Ua.V) * wc);
                best = new IntersectionResult { XYZPoint = q, UVPoint = uv, Distance = d };
            }
            return best;
        }
    }
}
