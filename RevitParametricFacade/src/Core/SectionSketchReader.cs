/*
 * Collects what a section or elevation view shows and flattens it into that view's 2D frame for
 * drawing. Read walks every model element visible in the view, expands instances, and turns
 * solids, faces and curves into depth-tagged SketchItems. Separate passes add the crop rectangle,
 * level rows and grid positions. In section and detail views, solids are clipped at the view
 * plane, and element, item and time budgets can cut a large view short. TrialDims creates
 * dimensions inside a transaction that is rolled back, then reads their ends and texts into the
 * same frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.Revit.DB;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Reads a section or elevation view's actual 3D geometry (every model
    /// element that the view shows) and projects it into the view's own
    /// plane, together with its levels, grids and crop box.
    ///
    /// In a section, solids are cut by the section plane: what is in front
    /// of it is dropped, and the rest is drawn as faces shaded by depth.
    /// Nothing is guessed. If a member is not in the view's 3D, it is not drawn.
    /// </summary>
    public static class SectionSketchReader
    {
        /// <summary>
        /// Caps how many elements have their geometry read. Together with MaxItems and the
        /// 12-second limit in Read, reaching it ends the element loop and sets Note.
        /// </summary>
        const int MaxElements = 5000;
        /// <summary>
        /// Caps the number of SketchItems. Faces checks it per face and per mesh triangle, so the
        /// loops of one planar face, or a curve from Walk, can add a few items past it.
        /// </summary>
        const int MaxItems = 90000;

        /// <summary>Reads the section or elevation view. Returned item coords are in the view's own frame.</summary>
        public static SectionSketch Read(Document doc, View view)
        {
            var s = new SectionSketch();
            // Start time for the 12-second budget checked in the element loop.
            var started = DateTime.Now;
            try { s.Name = view.Name; } catch { }
            try { s.Scale = view.Scale; } catch { }
            // The view's origin and unit axes. Uc and Vc give the drawing coordinates, and Dc
            // gives the signed distance along the view direction, with positive values on the side
            // the view direction points to.
            var f = new Frame { O = view.Origin, R = view.RightDirection, U = view.UpDirection, D = view.ViewDirection };
            string type = "";
            try { type = view.ViewType.ToString(); } catch { }
            // Compares the enum name, so only Section and Detail views are clipped; elevations and
            // other views are drawn whole.
            bool sectionLike = type == "Section" || type == "Detail";
            try
            {
                // Without an active crop box, s.Crop keeps its default value.
                if (view.CropBoxActive)
                {
                    BoundingBoxXYZ bb = view.CropBox;
                    Transform t = bb.Transform;
                    float l = float.MaxValue, bo = float.MaxValue, r = float.MinValue, toB = float.MinValue;
                    foreach (double x in new[] { bb.Min.X, bb.Max.X })
                        foreach (double yv in new[] { bb.Min.Y, bb.Max.Y })
                        {
                            // Takes each of the four corners of the box face at Max.Z from the
                            // box's own transform into model coordinates; the minimum and maximum
                            // U and V over all corners bound the rectangle.
                            XYZ p = t.OfPoint(new XYZ(x, yv, bb.Max.Z));
                            l = Math.Min(l, f.Uc(p)); r = Math.Max(r, f.Uc(p));
                            bo = Math.Min(bo, f.Vc(p)); toB = Math.Max(toB, f.Vc(p));
                        }
                    // The lowest V is passed as the top edge, so V keeps growing upward: corners
                    // at V -2 and 8 give Top -2 and Height 10.
                    s.Crop = RectangleF.FromLTRB(l, bo, r, toB);
                }
            }
            catch { }
            // Only a section or detail view is cut at its plane.
            Plane keep = null;
            if (sectionLike)
            {
                // The normal is opposite the view direction, so the half-space CutWithHalfSpace
                // keeps is Dc <= 0, the side Solid treats as behind the plane. If the plane cannot
                // be built, the view is drawn uncut.
                try { keep = Plane.CreateByNormalAndOrigin(f.D.Negate(), f.O); }
                catch { sectionLike = false; }
            }
            // Full geometry as the view shows it.
            var opt = new Options { ComputeReferences = false, View = view };
            int n = 0;
            IList<Element> all = null;
            // Collecting by view id returns only elements visible in the view; if this throws, no
            // model geometry is drawn, but levels and grids are still read.
            try { all = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElements(); }
            catch { }
            if (all != null)
                foreach (var e in all)
                {
                    // Breaking ends the whole loop, so the remaining elements are left out and
                    // Note explains it.
                    if (n >= MaxElements || s.Items.Count >= MaxItems
                        || (DateTime.Now - started).TotalSeconds > 12)
                    { s.Note = "Large view: the drawing shows part of it."; break; }
                    Category cat = null;
                    try { cat = e.Category; } catch { }
                    // Elements without a category, and annotation or other non-model categories,
                    // are skipped.
                    if (cat == null) continue;
                    try { if (cat.CategoryType != CategoryType.Model) continue; }
                    catch { continue; }
                    // Levels and grids are read as their own rows, below.
                    if (e is Level || e is Grid) continue;
                    GeometryElement ge = null;
                    try { ge = e.get_Geometry(opt); }
                    catch { }
                    if (ge == null) continue;
                    // Only elements that produced geometry count toward MaxElements.
                    n++;
                    // An exception inside one element's walk loses the rest of that element, while
                    // items it already added stay.
                    try { Walk(ge, f, sectionLike ? keep : null, s); }
                    catch { }
                }
            // Levels and grids explicitly.
            try
            {
                foreach (var le in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Level)).ToElements())
                {
                    var lv = le as Level;
                    if (lv == null) continue;
                    // A point at the view origin's X and Y, raised to the level's elevation. When
                    // UpDirection is world Z and the origin sits at Z 0, a level at 10 ft gets V =
                    // 10.
                    var p = new XYZ(f.O.X, f.O.Y, lv.ProjectElevation);
                    s.Levels.Add(new KeyValuePair<float, string>(f.Vc(p),
                        lv.Name + "  " + Elev(doc, lv)));
                }
            }
            catch { }
            try
            {
                foreach (var ge in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Grid)).ToElements())
                {
                    var g = ge as Grid;
                    // Only straight grids are placed; curved grids are skipped.
                    var ln = g != null ? g.Curve as Line : null;
                    if (ln == null) continue;
                    XYZ p0 = ln.GetEndPoint(0), d = ln.Direction;
                    double dd = d.DotProduct(f.D);
                    if (Math.Abs(dd) < 1e-4) continue;
                    // Solves (p0 + d*t - O)·D = 0 for where the grid line meets the view plane.
                    // With D = (0,1,0), O.Y = 0, p0.Y = -5 and d = (0,1,0): dd = 1 and t = 5,
                    // giving a point at Y = 0. Grids parallel to the plane are skipped.
                    double t = f.O.Subtract(p0).DotProduct(f.D) / dd;
                    s.Grids.Add(new KeyValuePair<float, string>(f.Uc(p0.Add(d.Multiply(t))), g.Name));
                }
            }
            catch { }
            s.Finish();
            return s;
        }

        /// <summary>
        /// Converts feet to metres with two decimals and adds a plus sign for zero and above: 10 ft
        /// gives "+3.05" and -1 ft gives "-0.30".
        /// </summary>
        static string Elev(Document doc, Level l)
        {
            double m = l.ProjectElevation * 0.3048;
            return (m >= 0 ? "+" : "") + m.ToString("0.00");
        }

        class Frame
        {
            public XYZ O, R, U, D;
            public float Uc(XYZ p) { return (float)p.Subtract(O).DotProduct(R); }
            public float Vc(XYZ p) { return (float)p.Subtract(O).DotProduct(U); }
            public float Dc(XYZ p) { return (float)p.Subtract(O).DotProduct(D); }
        }

        /// <summary>
        /// Recurses into instance geometry, which is returned in model coordinates, sends solids to
        /// Solid and tessellates curves into polylines. Any other geometry type is ignored.
        /// </summary>
        static void Walk(GeometryElement ge, Frame f, Plane keep, SectionSketch s)
        {
            foreach (GeometryObject go in ge)
            {
                if (go is GeometryInstance)
                {
                    GeometryElement inst = null;
                    try { inst = ((GeometryInstance)go).GetInstanceGeometry(); }
                    catch { }
                    if (inst != null) Walk(inst, f, keep, s);
                }
                else if (go is Solid)
                    Solid((Solid)go, f, keep, s);
                else if (go is Curve)
                {
                    try
                    {
                        IList<XYZ> tp = ((Curve)go).Tessellate();
                        Line(tp, f, s, keep != null);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Draws a solid's faces. With a cut plane, a solid entirely in front
        /// of it is dropped, one crossing it is cut at the plane, and what
        /// remains is drawn shaded by depth.
        /// </summary>
        static void Solid(Solid so, Frame f, Plane keep, SectionSketch s)
        {
            // Solids with no volume, such as sheets, are drawn uncut as plain faces.
            if (so == null || so.Volume <= 1e-9)
            {
                if (so != null && so.Faces != null) Faces(so, f, s, false);
                return;
            }
            if (keep != null)
            {
                // Cut it exactly at the section plane - only what is behind
                // it (and the boundary) remains.
                float mn = float.MaxValue, mx = float.MinValue;
                // Finds the solid's depth range from its tessellated edges.
                foreach (Edge eg in so.Edges)
                {
                    try
                    {
                        foreach (XYZ pt in eg.AsCurve().Tessellate())
                        {
                            float d = f.Dc(pt);
                            mn = Math.Min(mn, d); mx = Math.Max(mx, d);
                        }
                    }
                    catch { }
                }
                // A tolerance of 0.003 ft: with mn 0.5 the solid is dropped; with mx at or below
                // 0.003 it lies wholly behind and is drawn without a boolean cut; otherwise it
                // crosses the plane and is cut.
                if (mn > 0.003f) return;               // entirely in front of the plane
                if (mx > 0.003f)
                {
                    Solid cut = null;
                    try { cut = BooleanOperationsUtils.CutWithHalfSpace(so, keep); }
                    catch { }
                    // A failed or empty cut drops the solid entirely.
                    if (cut == null || cut.Volume <= 1e-9) return;
                    so = cut;
                }
                // Faces, shaded by depth
                Faces(so, f, s, true);
                return;
            }
            Faces(so, f, s, false);
        }

        static void Faces(Solid so, Frame f, SectionSketch s, bool cutting)
        {
            foreach (Face face in so.Faces)
            {
                if (s.Items.Count >= MaxItems) return;
                var pf = face as PlanarFace;
                if (pf != null)
                {
                    // The normal's component toward the viewer. Below 0.02 the face points away or
                    // is edge-on.
                    double dn = pf.FaceNormal.DotProduct(f.D);
                    if (dn < 0.02) continue;            // back faces
                    // The planar face exactly on a cut plane IS the cross
                    // section - a cut solid's flat cap.
                    bool onCutPlane = cutting && dn > 0.99
                                      && Math.Abs(f.Dc(pf.Origin)) < 0.01;
                    IList<CurveLoop> loops = null;
                    try { loops = face.GetEdgesAsCurveLoops(); }
                    catch { }
                    if (loops == null) continue;
                    // Only the first loop is filled: an opening's hole stays
                    // a hole, drawn as an outline.
                    bool outerDone = true;
                    foreach (CurveLoop loop in loops)
                    {
                        var arr = new List<float>();
                        double dSum = 0;
                        int cnt = 0;
                        foreach (Curve c in loop)
                        {
                            IList<XYZ> tp = c.Tessellate();
                            // Each curve's last point is left out because the next curve in the
                            // loop starts there; fills are closed implicitly.
                            for (int i = 0; i < tp.Count - 1; i++)
                            {
                                arr.Add(f.Uc(tp[i])); arr.Add(f.Vc(tp[i]));
                                dSum += f.Dc(tp[i]); cnt++;
                            }
                        }
                        // If the first loop is skipped here, the next usable loop is the one
                        // filled.
                        if (cnt < 2) continue;
                        // The mean depth of the loop's points, used for depth ordering and
                        // shading.
                        float d = (float)(dSum / cnt);
                        if (outerDone)
                        {
                            s.Items.Add(new SketchItem
                            {
                                Pts = arr.ToArray(), Depth = d,
                                Kind = onCutPlane ? (byte)1 : (byte)0
                            });
                            outerDone = false;
                        }
                        else
                        {
                            // Inner loop: closed outline, just in front of its face.
                            arr.Add(arr[0]); arr.Add(arr[1]);     // close polygon
                            s.Items.Add(new SketchItem
                            {
                                Pts = arr.ToArray(), Depth = d + 0.001f, Kind = 2
                            });
                        }
                    }
                }
                else
                {
                    Mesh m = null;
                    // Non-planar faces are approximated by triangles at a 0.2 level of detail.
                    try { m = face.Triangulate(0.2); }
                    catch { }
                    if (m == null) continue;
                    for (int i = 0; i < m.NumTriangles; i++)
                    {
                        if (s.Items.Count >= MaxItems) break;   // respect the budget
                        MeshTriangle tr = m.get_Triangle(i);
                        XYZ a = tr.get_Vertex(0), b = tr.get_Vertex(1), c = tr.get_Vertex(2);
                        XYZ nrm = b.Subtract(a).CrossProduct(c.Subtract(a));
                        double len = nrm.GetLength();
                        // The normal comes from the cross product of two triangle edges, so it
                        // follows vertex winding. Degenerate triangles and those facing away, with
                        // a normalized dot below 0.02, are skipped.
                        if (len < 1e-12 || nrm.DotProduct(f.D) / len < 0.02) continue;
                        // In front of the cut plane: dropped
                        if (cutting && (f.Dc(a) > 0.01f || f.Dc(b) > 0.01f || f.Dc(c) > 0.01f))
                            continue;
                        // Kind 3 marks triangles from curved faces.
                        s.Items.Add(new SketchItem
                        {
                            Pts = new float[] { f.Uc(a), f.Vc(a), f.Uc(b), f.Vc(b), f.Uc(c), f.Vc(c) },
                            Depth = (f.Dc(a) + f.Dc(b) + f.Dc(c)) / 3f,
                            Kind = 3
                        });
                    }
                }
            }
        }

        static void Line(IList<XYZ> tp, Frame f, SectionSketch s, bool cutting)
        {
            if (tp == null || tp.Count < 2) return;
            var arr = new List<float>();
            double dSum = 0;
            foreach (XYZ p in tp)
            {
                // A single point in front drops the whole curve; curves are not clipped.
                if (cutting && f.Dc(p) > 0.01f) return;    // in front of the cut plane
                arr.Add(f.Uc(p)); arr.Add(f.Vc(p)); dSum += f.Dc(p);
            }
            s.Items.Add(new SketchItem
            {
                Pts = arr.ToArray(),
                Depth = (float)(dSum / tp.Count),
                Kind = 2                                  // outline
            });
        }

        /// <summary>
        /// Builds the dimensions for this section/elevation in a transaction
        /// that is always rolled back, and returns them in the section frame:
        /// their ends and text positions. Nothing in the project is changed.
        /// </summary>
        public static List<SketchDim> TrialDims(Document doc, View view,
                                                DimViewOptions o, out string note)
        {
            // Set by Build when it succeeds; a thrown exception replaces it with the message.
            note = null;
            var res = new List<SketchDim>();
            var f = new Frame { O = view.Origin, R = view.RightDirection,
                                U = view.UpDirection, D = view.ViewDirection };
            using (var tx = new Transaction(doc, "Pelvatra - trial dimensions"))
            {
                Quiet.Apply(tx);
                tx.Start();
                try
                {
                    // Deleting the old dimensions inside this transaction means the rollback
                    // brings them back.
                    if (o.Replace)
                        foreach (Element p in DimViewService.Previous(doc, view))
                            try { doc.Delete(p.Id); } catch { }
                    DimViewService.Build(doc, view, o, out note);
                    // Regenerates so the new dimensions have current curves and values before they
                    // are read.
                    try { doc.Regenerate(); } catch { }
                    foreach (Element e in DimViewService.Previous(doc, view))
                    {
                        var d = e as Dimension;
                        if (d == null) continue;
                        try
                        {
                            SketchDim sd = Read(d, f);
                            // Dimensions that yield no segments are left out.
                            if (sd != null && sd.Segs.Count > 0) res.Add(sd);
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    note = ex.Message;
                    Log.Write("dims trial: " + ex);
                }
                finally { tx.RollBack(); }
            }
            return res;
        }

        static SketchDim Read(Dimension d, Frame f)
        {
            var sd = new SketchDim(); Line ln;
            // A spot dimension gives a single point pair in Segs, with Spot set.
            if (d is SpotDimension)
            {
                // A spot dimension carries its own value, at its origin.
                XYZ tq = null;
                try { tq = d.Origin; } catch { }
                if (tq == null) return null;
                sd.Spot = true;
                sd.Segs.Add(new float[] { f.Uc(tq), f.Vc(tq) });
                string stx = null;
                try { stx = d.ValueString; } catch { }
                sd.Texts.Add(stx ?? "");
                return sd;
            }
            ln = null;
            try { ln = d.Curve as Line; } catch { }
            if (ln == null) return null;
            XYZ dir = ln.Direction;
            int nseg = 0;
            try { nseg = d.NumberOfSegments; } catch { }
            // A dimension reporting zero segments is read from its own value, origin and text
            // instead of per segment.
            if (nseg > 0)
                foreach (DimensionSegment seg in d.Segments)
                {
                    double? v = null;
                    XYZ o = null;
                    string tx = null;
                    XYZ tp = null;
                    try { v = seg.Value; o = seg.Origin; tx = seg.ValueString; }
                    catch { }
                    try { tp = seg.TextPosition; }
                    catch { }
                    // Segments without a value or an origin are skipped.
                    if (v.HasValue && o != null)
                        Add(sd, f, o, dir, v.Value, tx, tp);
                }
            else
            {
                double? v = null;
                XYZ o = null;
                string tx = null;
                XYZ tp = null;
                try { v = d.Value; o = d.Origin; tx = d.ValueString; }
                catch { }
                try { tp = d.TextPosition; }
                catch { }
                if (v.HasValue && o != null)
                    Add(sd, f, o, dir, v.Value, tx, tp);
            }
            return sd;
        }

        static void Add(SketchDim sd, Frame f, XYZ o, XYZ dir, double val,
                        string txt, XYZ tp)
        {
            // Rebuilds the ends as origin ± half the value along the dimension line. Origin
            // (10,0,0), direction (1,0,0) and value 4 give ends at X 8 and X 12.
            XYZ a = o.Subtract(dir.Multiply(val / 2)),
                b = o.Add(dir.Multiply(val / 2));
            float tu = 0, tv = 0;
            // A missing text position leaves the text at (0,0). Each Segs entry holds six floats:
            // both ends' U and V, then the text's U and V.
            if (tp != null) { tu = f.Uc(tp); tv = f.Vc(tp); }
            sd.Segs.Add(new float[] { f.Uc(a), f.Vc(a), f.Uc(b), f.Vc(b), tu, tv });
            sd.Texts.Add(txt ?? "");
        }
    }

    public struct Seg3
    {
        public P3 A, B, Up;
        public Seg3(P3 a, P3 b, P3 up) { A = a; B = b; Up = up; }
    }
}
