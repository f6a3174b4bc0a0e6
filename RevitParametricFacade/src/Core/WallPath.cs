using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.Core;

/// <summary>Planar-wall-equivalent of a host wall or face, in Revit internal units (feet). Length is
/// the developed length along the host; At(u,v,w) maps along/up/out to world coordinates.</summary>
public class WallPath
{
    /// <summary>
    /// This is feet per metre; dividing by it turns feet into metres, so 10 ft / Ft = 3.048 m.
    /// </summary>
    public const double Ft = 3.280839895013123;

    public bool Straight;
    public double Length;          // ft, developed along wall
    public double BaseZ;           // base height, ft
    public double Height;          // ft
    public double Width;           // ft, incl. finish layers
    public double ExteriorOffset;  // ft, from the location line to the exterior face
    public bool IsFace;
    public bool Mirrored;
    public List<List<Pt2>> Region; // surface outline, development coords, m
    public SurfaceMap Surf;        // curved-face development map
    public WallPath FlatPath;      // planar approximation of a curved face

    public WallPath Planar => FlatPath ?? this;

    /// <summary>
    /// For wall paths pts and acc have the same count. Face paths leave both empty and use fo, ft
    /// and fn instead.
    /// </summary>
    readonly List<XYZ> pts = new();
    readonly List<double> acc = new();
    public XYZ Up = XYZ.BasisZ;
    double normalSign = 1;
    XYZ fo, ft, fn;

    public static WallPath FromWall(Wall wall)
    {
        Curve c = (wall.Location as LocationCurve)?.Curve;
        BoundingBoxXYZ bb = wall.get_BoundingBox(null);
        if (c == null || bb == null) return null;

        var p = new WallPath { Straight = c is Line };
        // 4 samples a foot on a curved wall, between 64 and 720 samples.
        int n = p.Straight ? 1 : Math.Max(64, Math.Min(720, (int)(c.Length * 4)));
        // A straight wall needs only its two endpoints, so n is 1.
        for (int i = 0; i <= n; i++) p.pts.Add(c.Evaluate(i / (double)n, true));

        double acc2 = 0;
        p.acc.Add(0);
        // Distances are taken in plan, so Length ignores any slope of the location curve. acc[i]
        // is the running length at pts[i]: it starts at 0, never decreases and ends at Length.
        for (int i = 1; i <= n; i++) { acc2 += Flat(p.pts[i - 1]).DistanceTo(Flat(p.pts[i])); p.acc.Add(acc2); }
        p.Length = acc2;
        p.BaseZ = bb.Min.Z;
        p.Height = bb.Max.Z - bb.Min.Z;

        p.Width = wall.Width;
        p.ExteriorOffset = p.Width / 2;
        // A missing or unreadable location-line parameter leaves the wall-centre default of half
        // the width.
        try
        {
            int j = (wall.get_Parameter(RevitEnums.WallLocationLine))?.AsInteger() ?? 0;
            switch (j)
            {
                case 2: case 4: p.ExteriorOffset = 0; break;          // exterior faces
                case 3: case 5: p.ExteriorOffset = p.Width; break;    // interior faces
            }
        }
        catch { }

        XYZ orient = wall.Orientation;
        XYZ nm = p.RawNormal(p.Length / 2);
        // The sign makes the left-hand perpendicular of the tangent agree with wall.Orientation at
        // mid-length, so Normal points the way the wall faces.
        p.normalSign = (nm.X * orient.X + nm.Y * orient.Y) >= 0 ? 1 : -1;

        XYZ N = p.Normal(p.Length / 2);
        XYZ T = p.Tangent(p.Length / 2);
        XYZ B = XYZ.BasisZ.CrossProduct(N);
        // Mirrored is set when Z x N opposes the tangent, meaning the (along, up, out) frame is
        // left-handed.
        p.Mirrored = B.DotProduct(T) < 0;
        return p;
    }

    /// <summary>Planar host face, optionally transformed into world coordinates.</summary>
    public static WallPath FromFace(Autodesk.Revit.DB.PlanarFace face, Autodesk.Revit.DB.Transform tr, double thickness)
    {
        XYZ n = face.FaceNormal, o0 = face.Origin;
        if (tr != null) { n = tr.OfVector(n).Normalize(); o0 = tr.OfPoint(o0); }
        List<List<XYZ>> loops = FaceLoops(face, tr);
        if (loops.Count == 0) return null;
        return FromPlane(n, o0, loops, thickness);
    }

    /// <summary>Any host face, curved or not: the face is developed into a surface map, with its
    /// outline in development coordinates, on top of a planar approximation of the face.</summary>
    public static WallPath FromSurface(Autodesk.Revit.DB.Face face, Autodesk.Revit.DB.Transform tr, double thickness)
    {
        if (face == null) return null;
        BoundingBoxUV bb;
        try { bb = face.GetBoundingBox(); } catch { return null; }
        if (bb == null) return null;
        double u0 = bb.Min.U, du = bb.Max.U - bb.Min.U, v0 = bb.Min.V, dv = bb.Max.V - bb.Min.V;
        if (du <= 1e-9 || dv <= 1e-9) return null;

        // Point and unit normal at a normalised parameter pair, or null where the face cannot be evaluated.
        System.Func<double, double, XYZ[]> raw = (a, b) => {
            try { UV t = new UV(u0 + du * a, v0 + dv * b); XYZ p = face.Evaluate(t), nrm = face.ComputeNormal(t); if (p == null || nrm == null) return null; if (tr != null) { p = tr.OfPoint(p); nrm = tr.OfVector(nrm); } return nrm.GetLength() < 1e-9 ? null : new[]{ p, nrm.Normalize() }; } catch { return null; } };
        // The offsets of 0.02 give finite-difference chords for each parameter direction at the
        // centre of the domain.
        var c0 = raw(.5, .5); var cu = raw(.52, .5); var cv = raw(.5, .52);
        if (c0 == null || cu == null || cv == null) return null;
        XYZ du_ = cu[0].Subtract(c0[0]), dv_ = cv[0].Subtract(c0[0]), n = c0[1];
        bool swap, flipA, flipB;
        // A normal with |Z| below 0.7 lies more than about 46 degrees from vertical.
        if (Math.Abs(n.Z) < .7)
        {
            // Steep face: the parameter direction that climbs most becomes the height, pointing up.
            swap = Math.Abs(du_.Normalize().Z) > Math.Abs(dv_.Normalize().Z);
            flipB = (swap ? du_ : dv_).Z < 0;
            flipA = false;
        }
        else
        {
            var ru = raw(0, .5); var ru2 = raw(1, .5); var rv = raw(.5, 0); var rv2 = raw(.5, 1);
            double ua = ru != null && ru2 != null ? ru[0].DistanceTo(ru2[0]) : 1, va = rv != null && rv2 != null ? rv[0].DistanceTo(rv2[0]) : 1;
            // On a flatter face the longer parameter span becomes the along-axis. The 5% margin
            // keeps u as the along-axis on near ties, and a span whose ends fail to evaluate
            // counts as 1.
            swap = va > ua * 1.05; flipA = flipB = false;
        }
        XYZ da = swap ? dv_ : du_, db = swap ? du_ : dv_;
        if (flipB) db = db.Negate();
        // Keep the developed frame right-handed against the surface normal.
        if (da.CrossProduct(db).DotProduct(n) < 0) flipA = !flipA;
        bool sw = swap, fa = flipA, fb = flipB;
        // toRaw and fromRaw are inverses. With sw and fa set, toRaw(0.2, 0.7) gives (0.7, 0.8),
        // and fromRaw(0.7, 0.8) gives back (0.2, 0.7).
        System.Func<double, double, double[]> toRaw = (a, b) => { double aa = fa ? 1 - a : a, bb2 = fb ? 1 - b : b; return sw ? new[]{ bb2, aa } : new[]{ aa, bb2 }; };
        System.Func<double, double, double[]> fromRaw = (aa, bb2) => { double a = sw ? bb2 : aa, b = sw ? aa : bb2; if (fa) a = 1 - a; if (fb) b = 1 - b; return new[]{ a, b }; };

        var m = SurfaceMap.Build((a, b) => { var r = toRaw(a, b); var x = raw(r[0], r[1]); return x == null ? null : new[]{ new P3(x[0].X, x[0].Y, x[0].Z), new P3(x[1].X, x[1].Y, x[1].Z) }; }, null);

        // Outline: the face's edge loops, developed into map coordinates.
        var region = new List<List<Pt2>>();
        try
        {
            foreach (EdgeArray loopArr in face.EdgeLoops)
            {
                var loop = new List<Pt2>();
                var tessLoops = new List<List<UV>>();
                foreach (Edge e in loopArr)
                {
                    IList<UV> t = null;
                    try { t = e.TessellateOnFace(face); } catch { }
                    if (t != null && t.Count >= 2) tessLoops.Add(new List<UV>(t));
                }

                // Each edge is tessellated on its own and may run either way. Each piece is
                // reversed so its start meets the previous end, and the first piece is turned so
                // its end meets the second piece.
                for (int i = 0; i < tessLoops.Count; i++)
                {
                    var seg = tessLoops[i];
                    if (loop.Count > 0)
                    {
                        Pt2 last = loop[loop.Count - 1];
                        Pt2 dF = DevOf(m, fromRaw, seg[0], u0, du, v0, dv);
                        Pt2 dL = DevOf(m, fromRaw, seg[seg.Count - 1], u0, du, v0, dv);
                        if (Dist2(last, dL) < Dist2(last, dF)) seg.Reverse();
                    }
                    else if (tessLoops.Count > 1)
                    {
                        var other = tessLoops[1];
                        Pt2 sF = DevOf(m, fromRaw, seg[0], u0, du, v0, dv), sL = DevOf(m, fromRaw, seg[seg.Count - 1], u0, du, v0, dv);
                        Pt2 oF = DevOf(m, fromRaw, other[0], u0, du, v0, dv), oL = DevOf(m, fromRaw, other[other.Count - 1], u0, du, v0, dv);
                        if (Math.Min(Dist2(sF, oF), Dist2(sF, oL)) < Math.Min(Dist2(sL, oF), Dist2(sL, oL))) seg.Reverse();
                    }
                    for (int j = 0; j < seg.Count; j++)
                    {
                        Pt2 pjt = DevOf(m, fromRaw, seg[j], u0, du, v0, dv);
                        // Dist2 is squared, so 1e-6 drops points closer than 0.001 in map units,
                        // which are metres. This removes the shared ends of consecutive edges.
                        if (loop.Count == 0 || Dist2(loop[loop.Count - 1], pjt) > 1e-6) loop.Add(pjt);
                    }
                }

                if (loop.Count >= 3) region.Add(loop);
            }
        }
        catch (System.Exception ex) { Log.Write("surface outline: " + ex.Message); region.Clear(); }
        if (region.Count == 0)
        {
            // Fallback: the whole parameter domain as the outline.
            var loop = new System.Collections.Generic.List<Pt2>();
            // There are 48 steps per side and each corner is added once: 49 + 48 + 48 + 47 = 192
            // points, going round the domain in order.
            for (int i = 0; i <= 48; i++) loop.Add(m.FromParam(i / 48.0, 0));
            for (int i = 1; i <= 48; i++) loop.Add(m.FromParam(1, i / 48.0));
            for (int i = 47; i >= 0; i--) loop.Add(m.FromParam(i / 48.0, 1));
            for (int i = 47; i >= 1; i--) loop.Add(m.FromParam(0, i / 48.0));
            region.Add(loop);
        }
        m.Region = region;

        // The planar approximation supplies the frame used by At, UV and Normal. Its Length and
        // Height are then replaced by the developed size of the map.
        var path = FromCurvedFace(face, tr, thickness) ?? new WallPath { IsFace = true, Straight = true };
        path.FlatPath = FromCurvedFace(face, tr, thickness);
        path.Surf = m;
        path.Mirrored = false;
        // Map sizes are in metres, so Ft turns them into feet; a developed length of 3 m becomes
        // about 9.84 ft.
        path.Length = m.L * Ft; path.Height = m.H * Ft; path.Region = region; path.Straight = true;
        Log.Write("surface host: developed " + m.L.ToString("0.0") + " x " + m.H.ToString("0.0") + " m, grid " + m.NU + " x " + m.NV + ", deviation from a plane " + m.Curvature().ToString("0.00") + " m, " + region.Count + " outline loop(s)");
        return path;
    }

    static Pt2 DevOf(SurfaceMap m, System.Func<double, double, double[]> fromRaw, UV q, double u0, double du, double v0, double dv)
    { var r = fromRaw((q.U - u0) / du, (q.V - v0) / dv); return m.FromParam(r[0], r[1]); }
    static double Dist2(Pt2 a, Pt2 b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);

    /// <summary>Planar approximation of any face: the averaged normal sampled over the face, or the
    /// largest loop's normal where sampling fails, through the centroid of the face's vertices.</summary>
    public static WallPath FromCurvedFace(Autodesk.Revit.DB.Face face, Autodesk.Revit.DB.Transform tr, double thickness)
    {
        if (face == null) return null;
        var loops = FaceLoops(face, tr);
        if (loops.Count == 0) return null;

        // Outward normal: sampled where the face is, falling back on the largest loop.
        XYZ nb = XYZ.Zero;
        int cnt = 0;
        try
        {
            BoundingBoxUV ubb = face.GetBoundingBox();
            for (int i = 0; i <= 4; i++)
                for (int j = 0; j <= 4; j++)
                {
                    UV t = new UV(ubb.Min.U + (ubb.Max.U - ubb.Min.U) * i / 4.0, ubb.Min.V + (ubb.Max.V - ubb.Min.V) * j / 4.0);
                    // Only samples inside the face count, so trimmed parts of the surface do not
                    // bias the averaged normal.
                    try { if (!face.IsInside(t)) continue; XYZ nm = face.ComputeNormal(t); if (tr != null) nm = tr.OfVector(nm); nb = nb.Add(nm); cnt++; } catch { }
                }
        }
        catch { }
        if (cnt == 0 || nb.GetLength() < 1e-6)
        {
            // Newell normal of the largest loop.
            List<XYZ> big = loops[0];
            foreach (List<XYZ> l2 in loops) if (l2.Count > big.Count) big = l2;
            double bnx = 0, bny = 0, bnz = 0;
            for (int i = 0; i < big.Count; i++) { XYZ a = big[i], b = big[(i + 1) % big.Count]; bnx += (a.Y - b.Y) * (a.Z + b.Z); bny += (a.Z - b.Z) * (a.X + b.X); bnz += (a.X - b.X) * (a.Y + b.Y); }
            nb = new XYZ(bnx, bny, bnz);
            if (nb.GetLength() < 1e-9) return null;
        }
        nb = nb.Normalize();

        // Origin: vertex centroid.
        XYZ ocent = XYZ.Zero;
        int vc = 0;
        foreach (List<XYZ> l in loops) foreach (XYZ p in l) { ocent = ocent.Add(p); vc++; }
        ocent = ocent.Multiply(1.0 / Math.Max(1, vc));

        return FromPlane(nb, ocent, loops, thickness);
    }

    /// <summary>The face boundary as point loops, one per edge loop, each curve tessellated
    /// without its last point so consecutive curves do not repeat their shared end.</summary>
    static List<List<XYZ>> FaceLoops(Autodesk.Revit.DB.Face face, Autodesk.Revit.DB.Transform tr)
    {
        var loops = new List<List<XYZ>>();
        foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
        {
            var pts = new List<XYZ>();
            foreach (Curve c in loop)
            {
                var t = c.Tessellate();
                // The last point of each curve is dropped because the next curve in the loop
                // starts there.
                for (int i = 0; i < t.Count - 1; i++) pts.Add(tr != null ? tr.OfPoint(t[i]) : t[i]);
            }
            if (pts.Count >= 3) loops.Add(pts);
        }
        return loops;
    }

    /// <summary>Flat frame (origin o0, plane normal n) spanning the outline's
    /// extent, plus the outline in local 2D for openings.</summary>
    static WallPath FromPlane(XYZ n, XYZ o0, List<List<XYZ>> loops, double thickness)
    {
        XYZ up, along;
        if (Math.Abs(n.Z) < 0.9)
        {
            // This is world Z projected into the plane, so v climbs the face and along = up x n
            // runs level.
            up = XYZ.BasisZ.Subtract(n.Multiply(n.Z)).Normalize();
            along = up.CrossProduct(n).Normalize();
        }
        else
        {
            // Near-horizontal face: along-axis is the longest edge direction in plan.
            along = XYZ.BasisX; double best = -1;
            List<XYZ> big = loops[0]; foreach (List<XYZ> l2 in loops) if (l2.Count > big.Count) big = l2;
            for (int i = 0; i < big.Count; i++)
            {
                XYZ d = big[(i + 1) % big.Count].Subtract(big[i]);
                d = d.Subtract(n.Multiply(d.DotProduct(n)));
                double len = d.GetLength();
                if (len > best) { best = len; along = d.Normalize(); }
            }
            // The sign is normalised towards +X, or +Y when X is near zero, so the result does not
            // depend on which way the loop winds.
            if (along.X < -1e-6 || Math.Abs(along.X) < 1e-6 && along.Y < 0) along = along.Multiply(-1);
            up = n.CrossProduct(along).Normalize();
        }
        // Extents: project all points.
        double muMin = double.MaxValue, mvMin = double.MaxValue, muMax = double.MinValue, mvMax = double.MinValue;
        foreach (List<XYZ> l in loops)
            foreach (XYZ p in l)
            {
                XYZ d = p.Subtract(o0);
                double u = d.DotProduct(along), v = d.DotProduct(up);
                muMin = Math.Min(muMin, u); muMax = Math.Max(muMax, u);
                mvMin = Math.Min(mvMin, v); mvMax = Math.Max(mvMax, v);
            }
        var r = new WallPath
        {
            IsFace = true, Straight = true,
            fo = o0.Add(along.Multiply(muMin)).Add(up.Multiply(mvMin)),
            ft = along, fn = n, Up = up,
            Length = muMax - muMin, Height = mvMax - mvMin,
            Width = Math.Max(0.01, thickness), ExteriorOffset = 0, BaseZ = 0,
            Region = new List<List<Pt2>>()
        };
        foreach (List<XYZ> l in loops)
        {
            var loop = new List<Pt2>();
            foreach (XYZ p in l)
            {
                XYZ d = p.Subtract(r.fo);
                // Region is in metres, like the map outlines.
                loop.Add(new Pt2(d.DotProduct(along) / Ft, d.DotProduct(up) / Ft));
            }
            r.Region.Add(loop);
        }
        return r;
    }

    static XYZ Flat(XYZ p) => new XYZ(p.X, p.Y, 0);

    /// <summary>
    /// Returns i with acc[i] &lt;= u &lt; acc[i+1], clamped to the first or last segment. A u
    /// outside 0..Length therefore extrapolates along the end segment in Point.
    /// </summary>
    int Seg(double u)
    {
        if (u <= 0) return 0;
        if (u >= Length) return pts.Count - 2;
        int lo = 0, hi = acc.Count - 1;
        while (hi - lo > 1) { int mid = (lo + hi) / 2; if (acc[mid] <= u) lo = mid; else hi = mid; }
        return lo;
    }

    public XYZ Point(double u)
    {
        // Face paths are linear and unclamped in u.
        if (IsFace) return fo.Add(ft.Multiply(u));
        int i = Seg(u);
        double seg = acc[i + 1] - acc[i], f = seg > 1e-12 ? (u - acc[i]) / seg : 0;
        XYZ a = Flat(pts[i]), b = Flat(pts[i + 1]);
        return a.Add(b.Subtract(a).Multiply(f));
    }

    public XYZ Tangent(double u)
    {
        if (IsFace) return ft;
        int i = Seg(u);
        // On curves the chord runs from one sample before to one after the segment, which smooths
        // the tangent across the sampled polyline.
        int a = Math.Max(0, i - (Straight ? 0 : 1)), b = Math.Min(pts.Count - 1, i + 1 + (Straight ? 0 : 1));
        return Flat(pts[b]).Subtract(Flat(pts[a])).Normalize();
    }

    /// <summary>
    /// This is the tangent turned 90 degrees anticlockwise in plan, before normalSign is applied.
    /// </summary>
    XYZ RawNormal(double u) { XYZ t = Tangent(u); return new XYZ(-t.Y, t.X, 0); }

    public XYZ Normal(double u) { return IsFace ? fn : RawNormal(u).Multiply(normalSign); }

    public XYZ At(double u, double v, double w)
    {
        if (IsFace) return fo.Add(ft.Multiply(u)).Add(Up.Multiply(v)).Add(fn.Multiply(w));
        return Point(u).Add(Normal(u).Multiply(ExteriorOffset + w)).Add(new XYZ(0, 0, BaseZ + v));
    }

    public void Frame(double u, double w, out XYZ origin, out XYZ tangent, out XYZ normal)
    {
        tangent = Tangent(u); normal = Normal(u);
        // The origin sits at v = 0; callers add height separately.
        if (IsFace) { origin = fo.Add(ft.Multiply(u)).Add(fn.Multiply(w)); return; }
        origin = Point(u).Add(normal.Multiply(ExteriorOffset + w)).Add(new XYZ(0, 0, BaseZ));
    }

    /// <summary>Switches a wall path to the wall's other face; face paths are left as they are.</summary>
    public void FlipSide()
    {
        if (IsFace) return;
        normalSign = -normalSign;
        // The offset is mirrored across the width, so an offset of 0 on a 1 ft wall becomes 1 ft.
        ExteriorOffset = Width - ExteriorOffset;
        XYZ N = Normal(Length / 2), T = Tangent(Length / 2);
        Mirrored = XYZ.BasisZ.CrossProduct(N).DotProduct(T) < 0;
    }

    /// <summary>Local coordinates of world point p (for openings): along-distance u in [0..Length]
    /// and height v from BaseZ.</summary>
    public void UV(XYZ p, out double u, out double v)
    {
        if (IsFace)
        {
            XYZ d = p.Subtract(fo);
            u = d.DotProduct(ft);
            v = d.DotProduct(Up);
            return;
        }
        u = Project(p);
        // v is the plain world height above BaseZ; only u depends on the plan projection.
        v = p.Z - BaseZ;
    }

    /// <summary>Signed distance of world point p from the wall plane along the exterior normal
    /// (outward positive).</summary>
    public double Off(XYZ p)
    {
        UV(p, out double u, out double v);
        XYZ q = At(u, v, 0);
        return p.Subtract(q).DotProduct(Normal(u));
    }

    /// <summary>Along-distance of the centre-line point nearest to world point p (piecewise on curves).</summary>
    public double Project(XYZ p)
    {
        if (IsFace) return p.Subtract(fo).DotProduct(ft);

        XYZ q = Flat(p);
        double best = 0, bestD = double.MaxValue;
        // Every segment is scanned, up to 720. On ties the earlier segment wins, and f is clamped,
        // so the result stays within 0..Length.
        for (int i = 0; i < pts.Count - 1; i++)
        {
            XYZ a = Flat(pts[i]), ab = Flat(pts[i + 1]).Subtract(a);
            double len2 = ab.X * ab.X + ab.Y * ab.Y;
            double f = len2 > 1e-12 ? Math.Max(0, Math.Min(1, ((q.X - a.X) * ab.X + (q.Y - a.Y) * ab.Y) / len2)) : 0;
            XYZ cp = a.Add(ab.Multiply(f));
            double d = cp.DistanceTo(q);
            if (d < bestD) { bestD = d; best = acc[i] + f * (acc[i + 1] - acc[i]); }
        }
        return best;
    }

    // --- Openings (doors/windows hosted in this wall) in local rectangle coordinates ---

    public static List<Rect2> Openings(Autodesk.Revit.DB.Document doc, Wall wall, WallPath path)
    {
        var result = new List<Rect2>();
        string wallId = wall.UniqueId;
        foreach (BuiltInCategory bic in new[] { RevitEnums.Doors, RevitEnums.Windows })
        foreach (Element e in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().ToElements())
        {
            if (!(e is FamilyInstance fi) || fi.Host == null || fi.Host.UniqueId != wallId) continue;
            BoundingBoxXYZ bb = fi.get_BoundingBox(null);
            if (bb == null) continue;
            double minU = double.MaxValue, maxU = double.MinValue;
            // Only the four plan corners of the world-aligned box are projected, at z = 0, since
            // height comes straight from the box.
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                {
                    double u = path.Project(new XYZ(x, y, 0));
                    minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
                }
            // Rectangles are in metres, so 0.05 is 5 cm.
            double pad = 0.05; // small clearance so the cladding stays clear of the opening
            result.Add(new Rect2(minU / Ft - pad, maxU / Ft + pad, (bb.Min.Z - path.BaseZ) / Ft - pad, (bb.Max.Z - path.BaseZ) / Ft + pad));
        }
        // Sorting by U0 gives a stable order for callers and for Signature.
        result.Sort((x, y) => x.U0.CompareTo(y.U0));
        return result;
    }

    /// <summary>Openings in the host's own (u,v) coordinates. For wall paths this is exactly
    /// Openings(); for face paths the corners of each opening's bounding box are projected onto
    /// the face frame.</summary>
    public static List<Rect2> OpeningsOn(Autodesk.Revit.DB.Document doc, Wall wall, WallPath path)
    {
        if (!path.IsFace) return Openings(doc, wall, path);
        var result = new List<Rect2>();
        string wallId = wall.UniqueId;
        foreach (BuiltInCategory bic in new[] { RevitEnums.Doors, RevitEnums.Windows })
        foreach (Element e in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().ToElements())
        {
            if (!(e is FamilyInstance fi) || fi.Host == null || fi.Host.UniqueId != wallId) continue;
            BoundingBoxXYZ bb = fi.get_BoundingBox(null);
            if (bb == null) continue;
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                    {
                        double u, v;
                        path.UV(new XYZ(x, y, z), out u, out v);
                        u0 = Math.Min(u0, u); u1 = Math.Max(u1, u);
                        v0 = Math.Min(v0, v); v1 = Math.Max(v1, v);
                    }
            double pad = 0.05;
            result.Add(new Rect2(u0 / Ft - pad, u1 / Ft + pad, v0 / Ft - pad, v1 / Ft + pad));
        }
        result.Sort((x, y) => x.U0.CompareTo(y.U0));
        return result;
    }

    /// <summary>Geometry signature of a wall for change detection: frame points, dimensions,
    /// normal and hosted openings, rounded to three decimals.</summary>
    public static string Signature(Autodesk.Revit.DB.Document doc, Wall wall)
    {
        var p = WallPath.FromWall(wall);
        // Walls without a location curve or bounding box all give the same empty signature.
        if (p == null) return "";
        var sb = new System.Text.StringBuilder();
        // The invariant culture keeps the decimal separator the same on every locale, so
        // signatures compare across machines.
        System.Action<double> a = (v) => { sb.Append(Math.Round(v, 3).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(','); };
        XYZ o = p.At(0, 0, 0), e1 = p.At(p.Length, 0, 0), e2 = p.At(p.Length / 2, 0, 0);
        foreach (XYZ q in new[] { o, e2, e1 }) { a(q.X); a(q.Y); a(q.Z); }
        a(p.Length); a(p.Height); a(p.Width);
        // Only X and Y are written, because a wall normal is always horizontal.
        XYZ nrm = p.Normal(p.Length / 2); a(nrm.X); a(nrm.Y);
        // Openings come after '|' separators in U0 order and in metres, while the dimensions
        // before them are in feet.
        foreach (Rect2 r in Openings(doc, wall, p))
        {
            sb.Append('|'); a(r.U0); a(r.U1); a(r.V0); a(r.V1);
        }
        return sb.ToString();
    }
}
