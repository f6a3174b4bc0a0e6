// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Booleans on faceted solids. Union and difference are plain approximations that keep the
    /// solids' faces: each triangle is kept or dropped whole by whether its middle lies inside the
    /// other solid, and no new edges are cut. A half-space cut is exact: triangles are clipped
    /// at the plane and the section is capped.
    /// </summary>
    public static partial class BooleanOperationsUtils
    {
        public static void ExecuteBooleanOperationModifyingOriginalSolid(Solid solid1, Solid solid2, BooleanOperationsType booleanType)
        {
            BoundingBoxXYZ box1 = solid1.GetBoundingBox(), box2 = solid2.GetBoundingBox();
            Predicate<Face.Tri> outside2 = t => !Inside(solid2, box2, t), inside1 = t => Inside(solid1, box1, t);
            var kept = new List<Face>();
            foreach (Face f in solid1.FaceList) kept.Add(f.Keep(outside2, false));
            var added = new List<Face>();
            foreach (Face f in solid2.FaceList)
                added.Add(booleanType == BooleanOperationsType.Union ? f.Keep(t => !inside1(t), false) : f.Keep(inside1, true));
            solid1.FaceList.Clear();
            solid1.FaceList.AddRange(kept.FindAll(f => f.Tris.Count > 0));
            solid1.FaceList.AddRange(added.FindAll(f => f.Tris.Count > 0));
        }

        private static bool Inside(Solid s, BoundingBoxXYZ bb, Face.Tri t)
        {
            XYZ c = t.A.Add(t.B).Add(t.C).Divide(3);
            if (bb == null || c.X < bb.Min.X || c.Y < bb.Min.Y || c.Z < bb.Min.Z || c.X > bb.Max.X || c.Y > bb.Max.Y || c.Z > bb.Max.Z) return false;
            return s.Contains(c);
        }

        /// <summary>The part of the solid on the side the plane's normal points to, capped at the plane.</summary>
        public static Solid CutWithHalfSpace(Solid solid, Plane plane)
        {
            var faces = new List<Face>();
            var cuts = new List<XYZ[]>();
            foreach (Face f in solid.FaceList)
            {
                Face g = f.Keep(t => false, false);
                foreach (Face.Tri t in f.Tris)
                {
                    var poly = Clip(new[] { t.A, t.B, t.C }, plane, cuts);
                    for (int i = 1; i + 1 < poly.Count; i++)
                        g.AddTri(poly[0], poly[i], poly[i + 1], Param(t, poly[0]), Param(t, poly[i]), Param(t, poly[i + 1]));
                }
                if (g.Tris.Count > 0) faces.Add(g);
            }
            if (faces.Count == 0) return null;
            foreach (List<XYZ> loop in Chain(cuts))
                if (loop.Count >= 3) faces.Add(PlanarFace.Create(new List<List<XYZ>> { loop }, plane.Normal.Negate(), null));
            return new Solid(faces) { GraphicsStyleId = solid.GraphicsStyleId };
        }

        /// <summary>The part of a triangle on the kept side; the piece of its edge along the plane goes to cuts.</summary>
        private static List<XYZ> Clip(XYZ[] tri, Plane plane, List<XYZ[]> cuts)
        {
            var r = new List<XYZ>();
            var on = new List<XYZ>();
            for (int i = 0; i < 3; i++)
            {
                XYZ a = tri[i], b = tri[(i + 1) % 3];
                double da = plane.SignedDistance(a), db = plane.SignedDistance(b);
                if (da >= 0) r.Add(a);
                if ((da >= 0) != (db >= 0))
                {
                    XYZ p = a.Add(b.Subtract(a).Multiply(da / (da - db)));
                    r.Add(p); on.Add(p);
                }
            }
            if (on.Count == 2 && on[0].DistanceTo(on[1]) > 1e-9) cuts.Add(on.ToArray());
            return r;
        }

        /// <summary>A point's face parameters, weighted from the triangle's corners.</summary>
        private static UV Param(Face.Tri t, XYZ p)
        {
            Geo.Closest(p, t.A, t.B, t.C, out double wb, out double wc);
            return new UV(t.Ua.U + (t.Ub.U - t.Ua.U) * wb + (t.Uc.U - t.Ua.U) * wc, t.Ua.V + (t.Ub.V - t.Ua.V) * wb + (t.Uc.V - t.Ua.V) * wc);
        }

        /// <summary>Joins the section's pieces end to end into loops.</summary>
        private static List<List<XYZ>> Chain(List<XYZ[]> segs)
        {
            var loops = new List<List<XYZ>>();
            var left = new List<XYZ[]>(segs);
            while (left.Count > 0)
            {
                var loop = new List<XYZ> { left[0][0], left[0][1] };
                left.RemoveAt(0);
                bool grew = true;
                while (grew && loop[0].DistanceTo(loop[loop.Count - 1]) > 1e-7)
                {
                    grew = false;
                    XYZ end = loop[loop.Count - 1];
                    for (int i = 0; i < left.Count; i++)
                    {
                        XYZ next = left[i][0].DistanceTo(end) < 1e-7 ? left[i][1] : left[i][1].DistanceTo(end) < 1e-7 ? left[i][0] : null;
                        if (next == null) continue;
                        loop.Add(next); left.RemoveAt(i); grew = true;
                        break;
                    }
                }
                loops.Add(Geo.Clean(loop));
            }
            return loops;
        }
    }
}
