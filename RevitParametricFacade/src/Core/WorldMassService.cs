/*
 * Turns loft and revolve descriptions given in metres into Revit geometry placed at base point b,
 * trying smoother constructions first and stepping down to simpler ones when Revit rejects them.
 * LoftSolids and RevolveSolids build free solids through Loop, Open and the Revit geometry
 * utilities. When every attempt fails, they raise the caller's simplified counter and fall back to
 * triangle meshes from LoftMesh or RevolveMesh handed to OrganicService.MeshSolids. LoftForms
 * instead builds family loft forms from reference-point curves made by Profile. In both the solid
 * and form paths, Parts cuts wrapped lofts into runs of sections that share their end sections.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    public static class WorldMassService
    {
        /// <summary>
        /// Metres to feet, Revit's internal unit; X scales a point by it and then offsets it by b.
        /// </summary>
        const double Ft = 1 / 0.3048;
        static XYZ X(P3 q, XYZ b) { return b.Add(new XYZ(q.X * Ft, q.Y * Ft, q.Z * Ft)); }

        /// <summary>
        /// Per part the cascade is: one closed spline per ring (only when smooth), two spline
        /// halves, two spline halves on every second section (only with more than four sections),
        /// then straight lines. The first solid with real volume wins.
        /// </summary>
        public static List<Solid> LoftSolids(OrgLoft l, XYZ b, bool smooth, ref int simplified) {
            List<Solid> outS = new List<Solid>();
            foreach (List<OrgSection> part in Parts(l)) {
                Solid s = null;
                if (smooth) s = Loft(part, b, true, 0);
                if (s == null) s = Loft(part, b, true, 1);
                if (s == null && part.Count > 4) s = Loft(Every(part, 2), b, true, 1);
                if (s == null) s = Loft(part, b, false, 2);
                if (s != null) { outS.Add(s); continue; }
                // The whole part failed, so it is counted once and rebuilt span by span between
                // consecutive sections.
                simplified++;
                for (int i = 0; i + 1 < part.Count; i++) {
                    List<OrgSection> pair = new List<OrgSection> { part[i], part[i + 1] };
                    Solid t = Loft(pair, b, true, 1) ?? Loft(pair, b, false, 2);
                    if (t != null) { outS.Add(t); continue; }
                    int m = 0;
                    // Last resort for a span: a triangle mesh of the two sections; its own
                    // simplified count is discarded.
                    outS.AddRange(OrganicService.MeshSolids(LoftMesh(pair), b, ref m));
                }
            }
            return outS;
        }
        // A wrapped shell is split into at least three parts of about 12 sections each,
        // repeating the shared section so the parts meet exactly.
        static List<List<OrgSection>> Parts(OrgLoft l) {
            List<List<OrgSection>> outP = new List<List<OrgSection>>();
            int n = l.Secs.Count;
            if (!l.Wrap) { outP.Add(l.Secs); return outP; }
            int parts = Math.Max(3, (int)Math.Ceiling(n / 12.0));
            for (int p = 0; p < parts; p++) {
                // Index z of one part is index a of the next, and the last part ends at n, which
                // wraps to section 0. For example, n = 30 gives 3 parts covering 0..10, 10..20 and
                // 20..30, each with 11 sections.
                int a = p * n / parts, z = (p + 1) * n / parts;
                List<OrgSection> seg = new List<OrgSection>();
                for (int i = a; i <= z; i++) seg.Add(l.Secs[i % n]);
                outP.Add(seg);
            }
            return outP;
        }
        /// <summary>
        /// Keeps sections 0, k, 2k and so on, plus the last section if it was not already picked.
        /// For 6 sections and k = 2 this gives 0, 2, 4, 5; for 5 it gives 0, 2, 4.
        /// </summary>
        static List<OrgSection> Every(List<OrgSection> s, int k) {
            List<OrgSection> o = new List<OrgSection>();
            for (int i = 0; i < s.Count; i += k) o.Add(s[i]);
            if (o[o.Count - 1] != s[s.Count - 1]) o.Add(s[s.Count - 1]);
            return o;
        }
        /// <summary>
        /// Returns null both when Revit throws and when the result has no real volume (1e-6 cubic
        /// feet or less), so the caller simply moves on to its next attempt.
        /// </summary>
        static Solid Loft(List<OrgSection> secs, XYZ b, bool splines, int mode) {
            try {
                List<CurveLoop> loops = new List<CurveLoop>();
                foreach (OrgSection s in secs) loops.Add(Loop(s, b, splines, mode));
                Solid sol = GeometryCreationUtilities.CreateLoftGeometry(loops, new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
                if (sol != null && sol.Volume > 1e-6) return sol;
            } catch (Exception ex) { Log.Write("world mass loft (" + mode + "): " + ex.Message); }
            return null;
        }
        // mode: 0 a closed section is one closed spline; 1 a closed section is two open
        // spline halves; 2 every section is made of lines. Open smooth curves are splines
        // whenever splines are allowed.
        public static CurveLoop Loop(OrgSection s, XYZ b, bool splines, int mode) {
            CurveLoop loop = new CurveLoop();
            // A closed section uses only the points of its first curve, converted to feet and
            // passed through FamilyKit.Clean. Mode 2, or splines not allowed, gives a polygon of
            // lines.
            if (s.Closed) {
                List<XYZ> cp = new List<XYZ>();
                foreach (P3 q in s.Curves[0].Pts) cp.Add(X(q, b));
                cp = FamilyKit.Clean(cp);
                if (splines && mode == 0) { loop.Append(HermiteSpline.Create(cp, true)); return loop; }
                if (splines && mode == 1) {
                    // split the ring in two halves that share the middle point and the start
                    int m = cp.Count / 2;
                    // With 8 cleaned points, m = 4: seg1 runs through points 0 to 4 and seg2
                    // through 4, 5, 6, 7 and back to 0, so both halves join end to end.
                    List<XYZ> seg1 = cp.GetRange(0, m + 1);          // ...through the middle point
                    List<XYZ> seg2 = cp.GetRange(m, cp.Count - m); seg2.Add(cp[0]); // back to the start
                    loop.Append(HermiteSpline.Create(seg1, false));
                    loop.Append(HermiteSpline.Create(seg2, false));
                    return loop;
                }
                // The modulo adds the closing edge from the last point back to the first.
                for (int i = 0; i < cp.Count; i++) loop.Append(Line.CreateBound(cp[i], cp[(i + 1) % cp.Count]));
                return loop;
            }
            // Open sections ignore mode: each curve in turn is appended, so consecutive curves
            // must meet end to end for the CurveLoop to accept them.
            foreach (OrgCurve e in s.Curves) {
                List<XYZ> pts = new List<XYZ>();
                foreach (P3 q in e.Pts) pts.Add(X(q, b));
                if (pts.Count == 2) { loop.Append(Line.CreateBound(pts[0], pts[1])); continue; }
                if (e.Smooth && splines) {
                    loop.Append(HermiteSpline.Create(Open(pts), false));
                    continue;
                }
                List<XYZ> op = Open(pts);
                for (int i = 0; i + 1 < op.Count; i++) loop.Append(Line.CreateBound(op[i], op[i + 1]));
            }
            return loop;
        }
        // Drop inner points that lie within eps of the last kept point or of the end
        // point, so no zero-length spans reach the curve builders.
        static List<XYZ> Open(List<XYZ> pts) {
            // The first and last points are always kept unchanged, so neighbouring curves still
            // share their ends exactly.
            List<XYZ> o = new List<XYZ> { pts[0] };  double eps = 0.004;  // ~1.2mm in feet
            for (int i = 1; i < pts.Count - 1; i++) {
                if (pts[i].DistanceTo(o[o.Count - 1]) <= eps) continue;
                if (pts[i].DistanceTo(pts[pts.Count - 1]) <= eps) continue;
                o.Add(pts[i]);
            }
            o.Add(pts[pts.Count - 1]);
            return o;
        }

        /// <summary>
        /// The profile is revolved a full turn about the vertical axis through (Cx, Cy). The first
        /// attempt uses splines for smooth curves; the second uses lines only. If both fail, a
        /// 48-step mesh is used instead.
        /// </summary>
        public static List<Solid> RevolveSolids(OrgRevolve r, XYZ b, ref int simplified) {
            List<Solid> outS = new List<Solid>();
            XYZ org = X(new P3(r.Cx, r.Cy, 0), b);
            for (int attempt = 0; attempt < 2; attempt++) {
                try {
                    CurveLoop loop = new CurveLoop();
                    foreach (OrgCurve e in r.Profile) {
                        List<XYZ> pts = new List<XYZ>();
                        // Profile X is a radial offset along +X from the axis and Z is height, so
                        // the profile lies in the vertical plane through the axis.
                        foreach (P3 q in e.Pts) pts.Add(X(new P3(r.Cx + q.X, r.Cy, q.Z), b));
                        if (pts.Count == 2) { loop.Append(Line.CreateBound(pts[0], pts[1])); continue; }
                        List<XYZ> op = Open(pts);
                        if (e.Smooth && attempt == 0) { loop.Append(HermiteSpline.Create(op, false)); continue; }
                        for (int i = 0; i + 1 < op.Count; i++) loop.Append(Line.CreateBound(op[i], op[i + 1]));
                    }
                    Solid s = GeometryCreationUtilities.CreateRevolvedGeometry(new Frame(org, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ),
                        new List<CurveLoop> { loop }, 0, 2 * Math.PI);
                    if (s != null && s.Volume > 1e-6) { outS.Add(s); return outS; }
                } catch (Exception ex) { Log.Write("world mass revolve (" + attempt + "): " + ex.Message); }
            }
            simplified++;
            int m2 = 0;
            outS.AddRange(OrganicService.MeshSolids(RevolveMesh(r, 48), b, ref m2));
            return outS;
        }

        /// <summary>
        /// Needs a family document. Each part becomes one solid loft form whose profiles are
        /// reference-point curves from Profile.
        /// </summary>
        public static List<Form> LoftForms(Document fd, OrgLoft l, XYZ b) {
            List<Form> fs = new List<Form>();
            foreach (List<OrgSection> part in Parts(l)) {
                ReferenceArrayArray pf = new ReferenceArrayArray();
                foreach (OrgSection s in part) pf.Append(Profile(fd, s, b));
                Form f = fd.FamilyCreate.NewLoftForm(true, pf);
                // If any part's form is null, the whole call returns null rather than a partial
                // list.
                if (f == null) return null;
                fs.Add(f);
            }
            return fs;
        }
        static ReferenceArray Profile(Document fd, OrgSection s, XYZ b) {
            ReferenceArray ra = new ReferenceArray();
            if (s.Closed) {
                // A closed section becomes two curves by points that share their end
                // reference points (the middle point and the start).
                List<P3> rim = s.Curves[0].Pts;
                List<ReferencePoint> rp = new List<ReferencePoint>();
                foreach (P3 q in rim) rp.Add(fd.FamilyCreate.NewReferencePoint(X(q, b)));
                int half = rp.Count / 2;
                ReferencePointArray front = new ReferencePointArray(), back = new ReferencePointArray();
                // With 8 rim points, half = 4: front uses points 0 to 4 and back uses 4, 5, 6, 7
                // and point 0 again, so the two curves share their end points.
                for (int i = 0; i <= half; i++) front.Append(rp[i]);
                for (int i = half; i <= rp.Count; i++) back.Append(rp[i % rp.Count]);
                ra.Append(fd.FamilyCreate.NewCurveByPoints(front).GeometryCurve.Reference);
                ra.Append(fd.FamilyCreate.NewCurveByPoints(back).GeometryCurve.Reference);
                return ra;
            }
            // Unlike Loop, Profile does no cleaning. Each curve reuses the previous curve's last
            // reference point as its first, and the final curve ends on the very first point,
            // closing the profile.
            ReferencePoint firstPoint = null, lastPoint = null;
            for (int c = 0; c < s.Curves.Count; c++) {
                List<P3> pts = s.Curves[c].Pts;
                ReferencePointArray rpa = new ReferencePointArray();
                for (int i = 0; i < pts.Count; i++) {
                    ReferencePoint p = i == 0 && lastPoint != null ? lastPoint
                        : i == pts.Count - 1 && c == s.Curves.Count - 1 && firstPoint != null
                        ? firstPoint : fd.FamilyCreate.NewReferencePoint(X(pts[i], b));
                    if (firstPoint == null) firstPoint = p;
                    rpa.Append(p);
                    lastPoint = p;
                }
                ra.Append(fd.FamilyCreate.NewCurveByPoints(rpa).GeometryCurve.Reference);
            }
            return ra;
        }

        // ---- Mesh3 forms ----
        public static Mesh3 LoftMesh(List<OrgSection> secs) {
            // Each section adds its own vertices. Consecutive sections with equal point counts are
            // joined by quads that wrap from the last point back to the first, and the end
            // sections are capped.
            Mesh3 m = new Mesh3();
            List<int[]> cors = new List<int[]>();
            foreach (OrgSection s in secs) {
                List<P3> pts = s.Points();
                int[] c = new int[pts.Count];
                for (int i = 0; i < pts.Count; i++) c[i] = m.Add(pts[i]);
                cors.Add(c);
            }
            for (int s = 0; s + 1 < cors.Count; s++) {
                int[] a = cors[s], b = cors[s + 1];
                if (a.Length != b.Length) continue;  // sections with different point counts are not joined
                for (int i = 0; i < a.Length; i++) {
                    int i2 = (i + 1) % a.Length;
                    m.Quad(a[i], a[i2], b[i2], b[i]);
                }
            }
            // The flags give the two caps opposite windings relative to their rings; Orient then
            // settles the overall direction.
            Cap(m, cors[0], true); Cap(m, cors[cors.Count - 1], false);
            Orient(m);
            return m;
        }
        public static Mesh3 RevolveMesh(OrgRevolve r, int around) {
            Mesh3 m = new Mesh3();
            List<P3> prof = new List<P3>();
            // The last point of each curve is skipped, since it is the first point of the next
            // curve; the wrap at j2 joins the final point back to the first.
            foreach (OrgCurve e in r.Profile) { for (int i = 0; i < e.Pts.Count - 1; i++) prof.Add(e.Pts[i]); }
            int N = Math.Max(12, around);
            int[][] cor = new int[prof.Count][];
            for (int j = 0; j < prof.Count; j++) {
                cor[j] = new int[N];
                // A profile point on the axis becomes one pole vertex shared by all N columns,
                // instead of N coincident vertices.
                if (prof[j].X < 1e-6) {
                    int pole = m.Add(new P3(r.Cx, r.Cy, prof[j].Z));
                    for (int i = 0; i < N; i++) cor[j][i] = pole;
                    continue;
                }
                // Every other point gets N vertices, one for each angle 2*pi*i/N as passed to Rev;
                // around is raised to at least 12.
                for (int i = 0; i < N; i++) cor[j][i] = m.Add(WorldMassModel.Rev(r, prof[j], 2 * Math.PI * i / N));
            }
            for (int j = 0; j < prof.Count; j++) {
                int j2 = (j + 1) % prof.Count;
                for (int i = 0; i < N; i++) {
                    int i2 = (i + 1) % N;
                    int a = cor[j][i], bv = cor[j2][i], c = cor[j2][i2], d = cor[j][i2];
                    // Where both rows are poles the quad has no area and is skipped. A pole on row
                    // j collapses a and d, and a pole on row j2 collapses bv and c, leaving one
                    // triangle.
                    if (a == d && bv == c) continue;
                    if (a == d) m.Tri(a, bv, c);
                    else if (bv == c) m.Tri(a, bv, d);
                    else m.Quad(a, bv, c, d);
                }
            }
            Orient(m);
            return m;
        }
        /// <summary>
        /// Caps a ring of vertex indices with triangles. It projects the ring onto the coordinate
        /// plane that its Newell normal faces most, then clips ears there.
        /// </summary>
        static void Cap(Mesh3 m, int[] ring, bool flip) {
            int n = ring.Length;
            if (n < 3) return;  // a degenerate closing section makes no cap
            P3 nrm = new P3(0, 0, 0);
            for (int i = 0; i < n; i++) {
                P3 a = m.V[ring[i]], bq = m.V[ring[(i + 1) % n]];
                nrm = nrm + new P3((a.Y - bq.Y) * (a.Z + bq.Z), (a.Z - bq.Z) * (a.X + bq.X), (a.X - bq.X) * (a.Y + bq.Y));
            }
            // The axis with the largest normal component is dropped; for a ring in a horizontal
            // plane, the normal is along Z, so X and Y are kept.
            int drop = Math.Abs(nrm.X) >= Math.Abs(nrm.Y) && Math.Abs(nrm.X) >= Math.Abs(nrm.Z) ? 0
                : (Math.Abs(nrm.Y) >= Math.Abs(nrm.Z) ? 1 : 2);
            Func<int, double[]> flat = delegate(int i) {
                P3 v = m.V[ring[i]];
                return drop == 0 ? new double[] { v.Y, v.Z } : (drop == 1 ? new double[] { v.Z, v.X } : new double[] { v.X, v.Y });
            };
            // Triangulate the boundary by ear clipping in the projected plane.
            List<int> loop = new List<int>();
            for (int i = 0; i < n; i++) loop.Add(i);
            double ar = 0;
            for (int i = 0; i < n; i++) {
                double[] a = flat(i), bq = flat((i + 1) % n);
                ar += a[0] * bq[1] - bq[0] * a[1];
            }
            if (ar < 0) loop.Reverse();  // CCW in the projection
            // If the loop was reversed for a clockwise projection, rev flips the emitted order
            // back. So triangles follow the ring's own winding when flip is false and the reverse
            // when it is true, whichever way the projection runs.
            bool rev = (ar < 0) != flip;  // wanted outward orientation
            Action<int, int, int> emit = delegate(int x, int y, int z) {
                if (rev) m.Tri(ring[z], ring[y], ring[x]); else m.Tri(ring[x], ring[y], ring[z]);
            };
            int guard = 0;
            // Each pass removes one convex ear whose triangle holds no other remaining corner,
            // with points on its edges counted as inside. If no ear is found, or the guard of n*n
            // passes runs out, clipping stops.
            while (loop.Count > 3 && guard++ < n * n) {
                bool cut = false;
                for (int i = 0; i < loop.Count; i++) {
                    int ia = loop[(i + loop.Count - 1) % loop.Count], ib = loop[i], ic = loop[(i + 1) % loop.Count];
                    double[] a = flat(ia), b = flat(ib), c = flat(ic);
                    double cr = (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
                    if (cr <= 1e-12) continue;  // reflex or degenerate corner
                    bool inside = false;
                    foreach (int ip in loop) {
                        if (ip == ia || ip == ib || ip == ic) continue;
                        double[] w = flat(ip);
                        double w1 = (b[0] - a[0]) * (w[1] - a[1]) - (b[1] - a[1]) * (w[0] - a[0]);
                        double w2 = (c[0] - b[0]) * (w[1] - b[1]) - (c[1] - b[1]) * (w[0] - b[0]);
                        double w3 = (a[0] - c[0]) * (w[1] - c[1]) - (a[1] - c[1]) * (w[0] - c[0]);
                        if (w1 >= 0 && w2 >= 0 && w3 >= 0) { inside = true; break; }
                    }
                    if (inside) continue;
                    emit(ia, ib, ic); loop.RemoveAt(i); cut = true; break;
                }
                if (!cut) break;
            }
            // The final triangle is emitted only if clipping got down to exactly three corners.
            if (loop.Count == 3) emit(loop[0], loop[1], loop[2]);
        }
        /// <summary>
        /// Sums a·(b×c) over the first three vertices of each face, which is six times the signed
        /// volume for a closed triangle mesh. A negative sum means the faces point inward, so every
        /// face has its second and third indices swapped.
        /// </summary>
        static void Orient(Mesh3 m) {
            double vol = 0;
            foreach (int[] f in m.F) {
                P3 a = m.V[f[0]], b = m.V[f[1]], c = m.V[f[2]];
                vol += a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);
            }
            if (vol < 0) foreach (int[] f in m.F) { int t = f[1]; f[1] = f[2]; f[2] = t; }  // outward normals
        }
    }
}
