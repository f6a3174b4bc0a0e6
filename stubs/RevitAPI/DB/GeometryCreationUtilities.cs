// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Solids from profiles, made faceted: each profile curve gives one side face (flat for a
    /// straight piece, a strip of triangles along a curved one) and the ends are flat caps.
    /// </summary>
    public static partial class GeometryCreationUtilities
    {
        /// <summary>A profile loop: its curves and, per curve, the points along it in loop order.</summary>
        private sealed class Ring
        {
            public List<Curve> Curves = new List<Curve>();
            public List<List<XYZ>> Pieces = new List<List<XYZ>>();
            public bool Hole;

            public List<XYZ> Points()
            {
                var r = new List<XYZ>();
                foreach (List<XYZ> p in Pieces) for (int i = 0; i < p.Count - 1; i++) r.Add(p[i]);
                return Geo.Clean(r);
            }

            public void Reverse()
            {
                Curves.Reverse(); Pieces.Reverse();
                Curves = Curves.ConvertAll(c => c.Reversed());
                foreach (List<XYZ> p in Pieces) p.Reverse();
            }
        }

        private static Ring RingOf(CurveLoop loop)
        {
            if (loop == null || loop.IsOpen()) throw new ArgumentException("The profile loops must be closed.");
            var r = new Ring();
            foreach (Curve c in loop)
            {
                var pts = new List<XYZ>(c.Tessellate());
                // a curve may run against the loop's direction: turn its points round
                if (r.Pieces.Count > 0)
                {
                    XYZ end = r.Pieces[r.Pieces.Count - 1][r.Pieces[r.Pieces.Count - 1].Count - 1];
                    if (pts[0].DistanceTo(end) > pts[pts.Count - 1].DistanceTo(end)) { pts.Reverse(); r.Curves.Add(c.Reversed()); r.Pieces.Add(pts); continue; }
                }
                r.Curves.Add(c); r.Pieces.Add(pts);
            }
            return r;
        }

        /// <summary>Profile loops with outlines counterclockwise about n and holes clockwise.</summary>
        private static List<Ring> Oriented(IList<CurveLoop> loops, XYZ n)
        {
            var rings = new List<Ring>();
            foreach (CurveLoop l in loops) rings.Add(RingOf(l));
            XYZ ax = Geo.AnyPerpendicular(n), ay = n.CrossProduct(ax);
            var flat = rings.ConvertAll(r => r.Points().ConvertAll(p => new[] { p.DotProduct(ax), p.DotProduct(ay) }));
            for (int i = 0; i < rings.Count; i++)
            {
                int depth = 0;
                for (int j = 0; j < rings.Count; j++) if (j != i && flat[i].Count > 0 && InPolygon(flat[i][0], flat[j])) depth++;
                rings[i].Hole = depth % 2 == 1;
                bool ccw = Geo.AreaVector(rings[i].Points()).DotProduct(n) > 0;
                if (ccw == rings[i].Hole) rings[i].Reverse();
            }
            return rings;
        }

        private static bool InPolygon(double[] p, List<double[]> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i][1] > p[1]) != (poly[j][1] > p[1]) && p[0] < (poly[j][0] - poly[i][0]) * (p[1] - poly[i][1]) / (poly[j][1] - poly[i][1]) + poly[i][0])
                    inside = !inside;
            return inside;
        }

        /// <summary>Flat caps: each outline with the holes inside it, facing along normal.</summary>
        private static IEnumerable<Face> Caps(List<Ring> rings, XYZ normal, Transform move)
        {
            XYZ moved = move.OfVector(normal);
            XYZ ax = Geo.AnyPerpendicular(normal), ay = normal.CrossProduct(ax);
            foreach (Ring outer in rings)
            {
                if (outer.Hole) continue;
                var o2 = outer.Points().ConvertAll(p => new[] { p.DotProduct(ax), p.DotProduct(ay) });
                var loops = new List<List<XYZ>> { outer.Points().ConvertAll(move.OfPoint) };
                var edges = new List<List<Curve>> { outer.Curves.ConvertAll(c => c.CreateTransformed(move)) };
                foreach (Ring h in rings)
                {
                    if (!h.Hole) continue;
                    XYZ p = h.Points()[0];
                    if (!InPolygon(new[] { p.DotProduct(ax), p.DotProduct(ay) }, o2)) continue;
                    loops.Add(h.Points().ConvertAll(move.OfPoint));
                    edges.Add(h.Curves.ConvertAll(c => c.CreateTransformed(move)));
                }
                yield return PlanarFace.Create(loops, moved, edges);
            }
        }

        /// <summary>
        /// A face over a grid of points (rows across, columns along): flat when all its points lie
        /// in one plane, else a strip of triangles with the grid's lengths as parameters.
        /// </summary>
        private static Face Sheet(XYZ[,] g, List<Curve> edges)
        {
            int nr = g.GetLength(0), nc = g.GetLength(1);
            // the triangles' turning: each cell split along its diagonal
            var cells = new List<int[]>();
            XYZ sum = XYZ.Zero; double total = 0;
            for (int i = 0; i + 1 < nr; i++)
                for (int j = 0; j + 1 < nc; j++)
                {
                    cells.Add(new[] { i, j, i, j + 1, i + 1, j + 1 });
                    cells.Add(new[] { i, j, i + 1, j + 1, i + 1, j });
                }
            foreach (int[] c in cells)
            {
                XYZ v = g[c[2], c[3]].Subtract(g[c[0], c[1]]).CrossProduct(g[c[4], c[5]].Subtract(g[c[0], c[1]]));
                sum = sum.Add(v); total += v.GetLength();
            }
            if (total < 1e-12) return null;
            XYZ n = sum.Normalize();
            bool flat = sum.GetLength() > total * (1 - 1e-9);
            if (flat) foreach (XYZ p in g) if (Math.Abs(p.Subtract(g[0, 0]).DotProduct(n)) > 1e-6) { flat = false; break; }
            Face f;
            Func<int, int, UV> uv;
            if (flat)
            {
                var pf = new PlanarFace(g[0, 0], Geo.AnyPerpendicular(n), n);
                f = pf;
                uv = (i, j) => pf.ToUV(g[i, j]);
            }
            else
            {
                // parameters: the mean length run along the columns (u) and across the rows (v)
                f = new Face();
                var us = new double[nc]; var vs = new double[nr];
                for (int j = 1; j < nc; j++) us[j] = us[j - 1] + (g[0, j].DistanceTo(g[0, j - 1]) + g[nr - 1, j].DistanceTo(g[nr - 1, j - 1])) / 2;
                for (int i = 1; i < nr; i++) vs[i] = vs[i - 1] + (g[i, 0].DistanceTo(g[i - 1, 0]) + g[i, nc - 1].DistanceTo(g[i - 1, nc - 1])) / 2;
                uv = (i, j) => new UV(us[j], vs[i]);
            }
            foreach (int[] c in cells)
                f.AddTri(g[c[0], c[1]], g[c[2], c[3]], g[c[4], c[5]], uv(c[0], c[1]), uv(c[2], c[3]), uv(c[4], c[5]));
            if (f.Tris.Count == 0) return null;
            f.AddLoop(edges.FindAll(c => c != null && c.Length > 1e-9));
            return f;
        }

        private static Solid Finish(List<Face> faces, SolidOptions options)
        {
            faces.RemoveAll(f => f == null);
            foreach (Face f in faces) f.MaterialId = options?.MaterialId;
            return new Solid(faces) { GraphicsStyleId = options?.GraphicsStyleId };
        }

        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
            CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist, null);

        /// <summary>The profile (outlines and holes) pushed along a direction by a distance.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options)
        {
            if (profileLoops == null || profileLoops.Count == 0) throw new ArgumentException("No profile loops.");
            if (!(extrusionDist > 0)) throw new ArgumentException("The extrusion distance must be positive.");
            XYZ dir = extrusionDir.Normalize();
            if (dir.GetLength() < 0.5) throw new ArgumentException("The extrusion direction is a zero vector.");
            XYZ d = dir.Multiply(extrusionDist);
            // the profile's plane, its normal turned towards the extrusion
            XYZ n = Geo.AreaVector(RingOf(profileLoops[0]).Points()).Normalize();
            if (n.GetLength() < 0.5) throw new ArgumentException("The profile has no area.");
            if (Math.Abs(n.DotProduct(dir)) < 1e-9) throw new ArgumentException("The extrusion direction lies in the profile's plane.");
            if (n.DotProduct(dir) < 0) n = n.Negate();
            List<Ring> rings = Oriented(profileLoops, n);
            Transform up = Transform.CreateTranslation(d);
            var faces = new List<Face>();
            foreach (Ring r in rings)
                for (int k = 0; k < r.Curves.Count; k++)
                {
                    List<XYZ> p = r.Pieces[k];
                    var g = new XYZ[2, p.Count];
                    for (int j = 0; j < p.Count; j++) { g[0, j] = p[j]; g[1, j] = p[j].Add(d); }
                    faces.Add(Sheet(g, new List<Curve> { r.Curves[k], Line.Between(p[p.Count - 1], p[p.Count - 1].Add(d)), r.Curves[k].CreateTransformed(up).Reversed(), Line.Between(p[0].Add(d), p[0]) }));
                }
            faces.AddRange(Caps(rings, n.Negate(), Transform.Identity));
            faces.AddRange(Caps(rings, n, up));
            return Finish(faces, options);
        }

        /// <summary>
        /// A solid through closed sections in order: each section's curves are sampled at the same
        /// share of their length and joined to the next section's; the first and last are capped.
        /// </summary>
        public static Solid CreateLoftGeometry(IList<CurveLoop> profileLoops, SolidOptions options)
        {
            if (profileLoops == null || profileLoops.Count < 2) throw new ArgumentException("A loft needs at least two sections.");
            var rings = new List<Ring>();
            foreach (CurveLoop l in profileLoops) rings.Add(RingOf(l));
            int m = rings.Count;
            // points along each section: per curve where all sections have as many curves, else along the whole loop
            bool perCurve = rings.TrueForAll(r => r.Curves.Count == rings[0].Curves.Count);
            var cols = new List<List<XYZ>[]>();   // per side face: the section points of each section
            var edgeCurves = new List<List<Curve>>();
            if (perCurve)
            {
                for (int k = 0; k < rings[0].Curves.Count; k++)
                {
                    int seg = 1;
                    foreach (Ring r in rings) seg = Math.Max(seg, r.Pieces[k].Count - 1);
                    if (rings.TrueForAll(r => r.Curves[k] is Line)) seg = 1;
                    var secs = new List<XYZ>[m];
                    for (int s = 0; s < m; s++) secs[s] = Resample(rings[s].Pieces[k], seg);
                    cols.Add(secs);
                    edgeCurves.Add(new List<Curve> { rings[0].Curves[k], rings[m - 1].Curves[k] });
                }
            }
            else
            {
                int seg = 8;
                foreach (Ring r in rings) seg = Math.Max(seg, r.Points().Count);
                var secs = new List<XYZ>[m];
                for (int s = 0; s < m; s++) { var p = rings[s].Points(); p.Add(p[0]); secs[s] = Resample(p, seg); }
                cols.Add(secs);
                edgeCurves.Add(new List<Curve>());
            }
            var faces = new List<Face>();
            for (int c = 0; c < cols.Count; c++)
            {
                List<XYZ>[] secs = cols[c];
                var g = new XYZ[m, secs[0].Count];
                for (int s = 0; s < m; s++) for (int j = 0; j < secs[s].Count; j++) g[s, j] = secs[s][j];
                // around the face: the first section's piece, up its far side, the last section's piece back, down its near side
                int far = secs[0].Count - 1;
                var edges = new List<Curve> { edgeCurves[c].Count > 0 ? edgeCurves[c][0] : null };
                for (int s = 0; s + 1 < m; s++) edges.Add(Line.Between(g[s, far], g[s + 1, far]));
                edges.Add(edgeCurves[c].Count > 0 ? edgeCurves[c][1].Reversed() : null);
                for (int s = m - 1; s > 0; s--) edges.Add(Line.Between(g[s, 0], g[s - 1, 0]));
                faces.Add(Sheet(g, edges));
            }
            // caps face away from the solid as the sections run: the first against its loop's turning
            List<XYZ> first = rings[0].Points(), last = rings[m - 1].Points();
            faces.Add(PlanarFace.Create(new List<List<XYZ>> { first }, Geo.AreaVector(first).Negate(), new List<List<Curve>> { rings[0].Curves }));
            faces.Add(PlanarFace.Create(new List<List<XYZ>> { last }, Geo.AreaVector(last), new List<List<Curve>> { rings[m - 1].Curves }));
            return Finish(faces, options);
        }

        /// <summary>A polyline resampled into seg equal-length pieces.</summary>
        private static List<XYZ> Resample(List<XYZ> pts, int seg)
        {
            var acc = new double[pts.Count];
            for (int i = 1; i < pts.Count; i++) acc[i] = acc[i - 1] + pts[i].DistanceTo(pts[i - 1]);
            double total = acc[pts.Count - 1];
            var r = new List<XYZ>();
            int k = 0;
            for (int s = 0; s <= seg; s++)
            {
                double at = total * s / seg;
                while (k < pts.Count - 2 && acc[k + 1] < at) k++;
                double span = acc[k + 1] - acc[k];
                double f = span > 0 ? (at - acc[k]) / span : 0;
                r.Add(pts[k].Add(pts[k + 1].Subtract(pts[k]).Multiply(Math.Max(0, Math.Min(1, f)))));
            }
            return r;
        }

        public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle) =>
            CreateRevolvedGeometry(coordinateFrame, profileLoops, startAngle, endAngle, null);

        /// <summary>The profile turned about the frame's Z axis from one angle to the other.</summary>
        public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle, SolidOptions options)
        {
            if (profileLoops == null || profileLoops.Count == 0) throw new ArgumentException("No profile loops.");
            if (!(endAngle > startAngle) || endAngle - startAngle > 2 * Math.PI + 1e-9) throw new ArgumentException("The angles must run up by at most a full turn.");
            XYZ o = coordinateFrame.Origin, axis = coordinateFrame.BasisZ.Normalize();
            bool full = endAngle - startAngle > 2 * Math.PI - 1e-9;
            int steps = Math.Max(2, (int)Math.Ceiling((endAngle - startAngle) / (Math.PI / 24)));
            var turns = new Transform[steps + 1];
            for (int s = 0; s <= steps; s++) turns[s] = Transform.CreateRotationAtPoint(axis, startAngle + (endAngle - startAngle) * s / steps, o);
            // the direction the profile moves in decides its loops' turning
            List<XYZ> firstPts = RingOf(profileLoops[0]).Points();
            XYZ n = Geo.AreaVector(firstPts).Normalize();
            if (n.GetLength() < 0.5) throw new ArgumentException("The profile has no area.");
            XYZ far = firstPts[0];
            foreach (XYZ p in firstPts) if (Off(p, o, axis) > Off(far, o, axis)) far = p;
            XYZ t = axis.CrossProduct(far.Subtract(o));
            if (n.DotProduct(t) < 0) n = n.Negate();
            List<Ring> rings = Oriented(profileLoops, n);
            var faces = new List<Face>();
            foreach (Ring r in rings)
                for (int k = 0; k < r.Curves.Count; k++)
                {
                    List<XYZ> p = r.Pieces[k];
                    var g = new XYZ[steps + 1, p.Count];
                    for (int s = 0; s <= steps; s++) for (int j = 0; j < p.Count; j++) g[s, j] = turns[s].OfPoint(p[j]);
                    // around the face: the profile piece at the start, the end point's arc, the piece at the end back, the start point's arc back
                    Curve back = Circle(p[0], o, axis, startAngle, endAngle);
                    var edges = new List<Curve> { r.Curves[k].CreateTransformed(turns[0]), Circle(p[p.Count - 1], o, axis, startAngle, endAngle),
                        full ? null : r.Curves[k].CreateTransformed(turns[steps]).Reversed(), back == null ? null : back.Reversed() };
                    faces.Add(Sheet(g, edges));
                }
            if (!full)
            {
                faces.AddRange(Caps(rings, n.Negate(), turns[0]));
                faces.AddRange(Caps(rings, n, turns[steps]));
            }
            return Finish(faces, options);
        }

        private static double Off(XYZ p, XYZ o, XYZ axis)
        {
            XYZ d = p.Subtract(o);
            return d.Subtract(axis.Multiply(d.DotProduct(axis))).GetLength();
        }

        /// <summary>The arc a profile point runs along (null for a point on the axis).</summary>
        private static Curve Circle(XYZ p, XYZ o, XYZ axis, double a0, double a1)
        {
            XYZ d = p.Subtract(o);
            XYZ c = o.Add(axis.Multiply(d.DotProduct(axis)));
            double r = p.DistanceTo(c);
            if (r < 1e-9) return null;
            XYZ x = p.Subtract(c).Divide(r);
            return Arc.Create(c, r, a0, a1, x, axis.CrossProduct(x));
        }
    }
}
