/*
 * Builds Revit solids for a corbel from the part list returned by CorbelModel.Parts, converting
 * its metre coordinates to feet. Make sends each part to Part twice at most: first with splines
 * for smooth runs, then with straight segments only. It keeps a solid only if its volume is
 * positive and adds one to the caller's failed counter otherwise. Part chooses an extrusion, loft
 * or revolve, using Loop and Open to turn 2D runs into curve loops. Place then copies the finished
 * solids into a placement frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// One corbel piece; Kind decides which of the other fields Part reads.
    /// </summary>
    public class CorbelPart
    {
        public int Kind; // 0 plane, 1 loft, 2 revolve
        public char Plane; // S/F/H for plane
        public List<CRun> Loop;
        /// <summary>
        /// A is passed to Map as the plane's fixed coordinate, and (B - A) metres, turned into
        /// feet, is the extrusion distance.
        /// </summary>
        public double A, B; // plane fixed coord, extrusion start/end
        public List<List<P3>> Secs; // loft sections
        public List<CRun> Prof; // revolve profile
        public P3 Axis0;
        public char AxisDir; // 'x','y','z' local
    }

    public class CorbelRecipe
    {
        public string Name;
        public int Kind;
        public double Hr, Wr;
        public int Variant;
        public CorbelRecipe(string n, int kind, double hr, double wr, int variant = 0)
        {
            Name = n;
            Kind = kind;
            Hr = hr;
            Wr = wr;
            Variant = variant;
        }
    }

    public static class CorbelService
    {
        /// <summary>
        /// Equals 1 / 0.3048, the number of feet in a metre.
        /// </summary>
        const double Ft = 3.280839895013123; // feet per meter
        static XYZ X(P3 q) { return new XYZ(q.X * Ft, q.Y * Ft, q.Z * Ft); }

        public static List<Solid> Make(int i, double W, double H, double D, ref int failed)
        {
            List<Solid> sols = new List<Solid>();
            List<CorbelPart> parts = CorbelModel.Parts(i, W, H, D);
            foreach (CorbelPart p in parts)
            {
                Solid s = null;
                // Attempt 0 builds with splines; attempt 1 runs only if that gave no usable solid,
                // and builds straight segments instead.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (s != null)
                        break;
                    try
                    {
                        s = Part(p, attempt == 0);
                    }
                    catch (Exception e)
                    {
                        // Only the last attempt's exception is logged, so a spline failure that
                        // the fallback recovers from leaves no log entry.
                        if (attempt == 1)
                            Log.Write("corbel part: " + e.Message);
                    }
                    // Written as a negated comparison so that a NaN volume is rejected along with
                    // zero or tiny volumes.
                    if (s != null && !(s.Volume > 1e-09))
                        s = null;
                }
                if (s != null)
                    sols.Add(s);
                else
                    failed++;
            }
            return sols;
        }

        static Solid Part(CorbelPart p, bool smooth)
        {
            SolidOptions opts = new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId);
            if (p.Kind == 0)
            {
                // S extrudes along X, F along Y and H along Z, and only F loops are traversed in
                // reverse.
                XYZ dir = p.Plane == 'S' ? XYZ.BasisX : p.Plane == 'F' ? XYZ.BasisY : XYZ.BasisZ;
                CurveLoop loop = Loop(p.Loop, delegate(Pt2 q) { return X(CorbelModel.Map(p.Plane, q, p.A)); }, smooth, p.Plane == 'F');
                return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, dir, (p.B - p.A) * Ft, opts);
            }
            if (p.Kind == 1)
            {
                List<CurveLoop> loops = new List<CurveLoop>();
                foreach (List<P3> sec in p.Secs)
                {
                    List<XYZ> pts = new List<XYZ>();
                    foreach (P3 q in sec)
                        pts.Add(X(q));
                    pts = FamilyKit.Clean(pts);
                    CurveLoop cl = new CurveLoop();
                    if (smooth)
                    {
                        // The closed section is split into two open Hermite splines that share the
                        // middle point. For 6 points, split is 3, so arc1 takes points 0 to 3 and
                        // arc2 takes points 3 to 5 and then point 0 to close the loop.
                        int split = pts.Count / 2;
                        List<XYZ> arc1 = pts.GetRange(0, split + 1);
                        List<XYZ> arc2 = pts.GetRange(split, pts.Count - split);
                        arc2.Add(pts[0]);
                        cl.Append(HermiteSpline.Create(arc1, false));
                        cl.Append(HermiteSpline.Create(arc2, false));
                    }
                    else
                    {
                        // The modulo adds the closing edge from the last point back to the first.
                        int n = pts.Count;
                        for (int a = 0; a < n; a++)
                            cl.Append(Line.CreateBound(pts[a], pts[(a + 1) % n]));
                    }
                    loops.Add(cl);
                }
                return GeometryCreationUtilities.CreateLoftGeometry(loops, opts);
            }
            else
            {
                XYZ o = X(p.Axis0);
                // The frame's third basis is the revolve axis and rx is the radial direction. A
                // profile point (x, y) therefore lies x metres out from Axis0 and y metres along
                // the axis, and the profile is swept through a full turn.
                Frame fr = p.AxisDir == 'x'
                    ? new Frame(o, XYZ.BasisY, XYZ.BasisZ, XYZ.BasisX)
                    : p.AxisDir == 'y'
                        ? new Frame(o, XYZ.BasisZ, XYZ.BasisX, XYZ.BasisY)
                        : new Frame(o, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
                XYZ rx = p.AxisDir == 'x' ? XYZ.BasisY : p.AxisDir == 'y' ? XYZ.BasisZ : XYZ.BasisX;
                XYZ ax = p.AxisDir == 'x' ? XYZ.BasisX : p.AxisDir == 'y' ? XYZ.BasisY : XYZ.BasisZ;
                CurveLoop loop = Loop(p.Prof, delegate(Pt2 q) { return o.Add(rx.Multiply(q.X * Ft)).Add(ax.Multiply(q.Y * Ft)); }, smooth, false);
                return GeometryCreationUtilities.CreateRevolvedGeometry(fr, new List<CurveLoop> { loop }, 0, 2 * Math.PI, opts);
            }
        }

        static CurveLoop Loop(List<CRun> runs, Func<Pt2, XYZ> map, bool smooth, bool backwards)
        {
            CurveLoop cl = new CurveLoop();
            // Copied so that reversing leaves the part's own list untouched, and each run gets a
            // new CRun instead of having its points reversed in place.
            List<CRun> rs = new List<CRun>(runs);
            if (backwards)
            {
                rs.Reverse();
                for (int k = 0; k < rs.Count; k++)
                {
                    List<Pt2> rev = new List<Pt2>(rs[k].P);
                    rev.Reverse();
                    rs[k] = new CRun { P = rev, Smooth = rs[k].Smooth };
                }
            }
            foreach (CRun r in rs)
            {
                List<XYZ> pts = new List<XYZ>();
                foreach (Pt2 q in r.P)
                    pts.Add(map(q));
                // Thinning can leave a single point, and such a run then adds no curve.
                pts = Open(pts);
                if (pts.Count < 2)
                    continue;
                // A smooth run is only worth a spline with interior vertices.
                if (pts.Count == 2 || !r.Smooth)
                {
                    for (int a = 0; a + 1 < pts.Count; a++)
                    {
                        // Segments shorter than 1e-4 ft are skipped, so near-duplicate points add
                        // no degenerate lines.
                        if (pts[a].DistanceTo(pts[a + 1]) > 1e-4)
                            cl.Append(Line.CreateBound(pts[a], pts[a + 1]));
                    }
                }
                else if (smooth)
                    cl.Append(HermiteSpline.Create(pts, false));
                else
                {
                    for (int a = 0; a + 1 < pts.Count; a++)
                        cl.Append(Line.CreateBound(pts[a], pts[a + 1]));
                }
            }
            return cl;
        }

        /// <summary>
        /// Keeps the first point and drops any interior point within 0.0035 ft of the last kept
        /// point or of the final point. The final point is added unless it matches the last kept
        /// point to within 1e-9 ft.
        /// </summary>
        static List<XYZ> Open(List<XYZ> pts)
        {
            List<XYZ> op = new List<XYZ> { pts[0] };
            double tol = 0.0035;
            for (int k = 1; k < pts.Count - 1; k++)
                if (pts[k].DistanceTo(op[op.Count - 1]) > tol && pts[k].DistanceTo(pts[pts.Count - 1]) > tol)
                    op.Add(pts[k]);
            if (pts[pts.Count - 1].DistanceTo(op[op.Count - 1]) > 1e-9)
                op.Add(pts[pts.Count - 1]);
            return op;
        }

        /// <summary>
        /// along, outward and up become the transform's X, Y and Z bases as given, without any
        /// normalising here. A copy that fails is logged and left out, so into can end up with
        /// fewer solids than local.
        /// </summary>
        public static void Place(List<Solid> local, XYZ origin, XYZ along, XYZ outward, XYZ up, List<Solid> into)
        {
            // Keep the transform right handed: flip the along axis when it is not.
            if (along.CrossProduct(outward).DotProduct(up) < 0)
                along = along.Negate();
            Transform t = Transform.Identity;
            t.Origin = origin;
            t.BasisX = along;
            t.BasisY = outward;
            t.BasisZ = up;
            foreach (Solid s in local)
            {
                try
                {
                    into.Add(SolidUtils.CreateTransformed(s, t));
                }
                catch (Exception e)
                {
                    Log.Write("corbel copy: " + e.Message);
                }
            }
        }
    }
}
