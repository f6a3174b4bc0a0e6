/*
 * Reads a terrain (a TopographySurface or a Toposolid) into a regular height grid and an outline.
 * It measures the plan footprints of building elements as pads, moves, turns and lifts those
 * elements onto the graded ground, and re-grades the terrain. The terrain is either edited in
 * place through a Toposolid's shape points or created anew, with the old one then deleted.
 * TopoModel plans the grading; this class turns those plans into Revit edits inside the caller's
 * transaction, working in metres and converting to feet at each API call. Retaining walls,
 * basement walls, slabs and the previous pass's point edits are tracked in TopoParameters, which
 * is saved on the terrain so the next pass can undo or replace them. Changed queues a group when a
 * recorded pad element is edited, and Flush re-runs Build for each queued group in its own
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;
namespace RevitParametricFacade.Core {
public static class TopoService {
    public const string Kind = "Topo";
    /// <summary>
    /// Feet per metre, about 3.2808. A metre value times Ft is Revit's internal feet, and a feet
    /// value divided by Ft is metres.
    /// </summary>
    const double Ft = 1.0 / 0.3048;

    /// <summary>
    /// Category ids of subCats. SubPart builds this set on first use and it is then kept for the
    /// life of the process.
    /// </summary>
    static HashSet<long> subCatIds;
    /// <summary>
    /// Maps a pad element's UniqueId to the group id of the terrain record that lists it. Index
    /// builds it for knownDoc only, and every regrade sets it to null so the next Changed rebuilds
    /// it.
    /// </summary>
    static Dictionary<string, string> known;
    static Document knownDoc;
    /// <summary>
    /// Group ids queued by Changed and drained by Flush. Being a set, a group edited many times
    /// before a flush is refreshed once.
    /// </summary>
    static readonly HashSet<string> pending = new HashSet<string>();

    // Top-constraint parameter and its offset, per element kind
    static readonly string[][] TopTies = new string[][] {
        new string[] { "WALL_HEIGHT_TYPE", "WALL_TOP_OFFSET" },
        new string[] { "FAMILY_TOP_LEVEL_PARAM", "FAMILY_TOP_LEVEL_OFFSET_PARAM" },
        new string[] { "SCHEDULE_TOP_LEVEL_PARAM", "SCHEDULE_TOP_LEVEL_OFFSET_PARAM" },
        new string[] { "STAIRS_TOP_LEVEL_PARAM", "STAIRS_TOP_OFFSET" },
        new string[] { "STAIRS_RAILING_TOP_LEVEL_PARAM", "STAIRS_RAILING_TOP_OFFSET" },
        new string[] { "SHAFT_TOP_LEVEL_PARAM", "SHAFT_TOP_OFFSET" }
    };
    /// <summary>
    /// BaseOffset tries these in order and the first writable double parameter wins, so the order
    /// decides which offset is used when an element has several.
    /// </summary>
    static readonly string[] BaseOffsets = new string[] {
        "WALL_BASE_OFFSET", "FAMILY_BASE_LEVEL_OFFSET_PARAM", "SCHEDULE_BASE_LEVEL_OFFSET_PARAM",
        "FLOOR_HEIGHTABOVELEVEL_PARAM", "ROOF_LEVEL_OFFSET_PARAM", "ROOF_BASE_LEVEL_OFFSET_PARAM",
        "STAIRS_BASE_OFFSET", "CEILING_HEIGHTABOVELEVEL_PARAM", "INSTANCE_FREE_HOST_OFFSET_PARAM",
        "INSTANCE_ELEVATION_PARAM", "SHAFT_BASE_OFFSET"
    };
    // Categories whose elements move with their parent and are never moved on their own
    static readonly string[] subCats = new string[] {
        "OST_CurtainWallPanels", "OST_CurtainWallMullions", "OST_StairsRuns", "OST_StairsLandings",
        "OST_StairsSupports", "OST_RailingTopRail", "OST_RailingHandRail", "OST_StairsRailingBaluster",
        "OST_RailingSupport", "OST_RailingTermination"
    };

    public static bool HasPending { get { return pending.Count > 0; } }

    /// <summary>
    /// Compares runtime type names, so no reference to the Toposolid type is needed. Null and every
    /// other element count as not terrain.
    /// </summary>
    public static bool IsTopo(Element e) {
        if (e == null) return false;
        string n = e.GetType().Name;
        return n == "TopographySurface" || n == "Toposolid";
    }

    /// <summary>
    /// One triangle with its corners converted to metres. AddMesh keeps only triangles that have
    /// area in plan.
    /// </summary>
    class Tri {
        public double X0, Y0, Z0, X1, Y1, Z1, X2, Y2, Z2;
    }

    /// <summary>
    /// Walks the geometry tree, descending into instances. Meshes are added directly and solids
    /// face by face. A face that fails to triangulate is skipped silently. Either output list may
    /// be null to skip that output.
    /// </summary>
    static void Collect(GeometryElement ge, List<Tri> tris, List<XYZ> pts) {
        if (ge == null) return;
        foreach (GeometryObject go in ge) {
            if (go is GeometryInstance) {
                Collect(((GeometryInstance)go).GetInstanceGeometry(), tris, pts);
            } else {
                Mesh m = go as Mesh;
                if (m != null) { AddMesh(m, tris, pts); continue; }
                Solid s = go as Solid;
                if (s != null && s.Faces != null) {
                    foreach (Face f in s.Faces) {
                        try { AddMesh(f.Triangulate(), tris, pts); } catch { }
                    }
                }
            }
        }
    }

    static void AddMesh(Mesh m, List<Tri> tris, List<XYZ> pts) {
        if (m == null) return;
        for (int i = 0; i < m.NumTriangles; i++) {
            MeshTriangle t = m.get_Triangle(i);
            XYZ a = t.get_Vertex(0), b = t.get_Vertex(1), c = t.get_Vertex(2);
            // The vertex cloud keeps raw feet coordinates and also keeps vertical triangles. Only
            // the triangle list is converted to metres and filtered.
            if (pts != null) { pts.Add(a); pts.Add(b); pts.Add(c); }
            if (tris == null) continue;
            // Twice the plan area in feet. A vertical or degenerate triangle has none and cannot
            // give a height over a plan point.
            if (Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) < 1e-9) continue;
            tris.Add(new Tri { X0 = a.X / Ft, Y0 = a.Y / Ft, Z0 = a.Z / Ft,
                               X1 = b.X / Ft, Y1 = b.Y / Ft, Z1 = b.Z / Ft,
                               X2 = c.X / Ft, Y2 = c.Y / Ft, Z2 = c.Z / Ft });
        }
    }

    /// <summary>
    /// Fills p with a height grid over the terrain's plan extent, plus its type, level and outline.
    /// It returns false only when no triangle was read. Heights are the highest surface found at
    /// each grid point, interpolated inside triangles.
    /// </summary>
    public static bool Sample(Document doc, Element topo, TopoParameters p, out string error) {
        error = null;
        List<Tri> tris = new List<Tri>();
        Options op = new Options();
        Collect(topo.get_Geometry(op), tris, null);
        if (tris.Count == 0) { error = "The terrain has no surface to read."; return false; }
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (Tri t in tris) {
            minX = Math.Min(minX, Math.Min(t.X0, Math.Min(t.X1, t.X2)));
            maxX = Math.Max(maxX, Math.Max(t.X0, Math.Max(t.X1, t.X2)));
            minY = Math.Min(minY, Math.Min(t.Y0, Math.Min(t.Y1, t.Y2)));
            maxY = Math.Max(maxY, Math.Max(t.Y0, Math.Max(t.Y1, t.Y2)));
        }
        // The step is at least 0.75 m, otherwise the longer span divided by 140, so the long side
        // has about 141 samples at most. Example: 280 m by 100 m gives step 2.0, Nx = 141 and Ny =
        // 51; a 50 m square gives step 0.75 and 67 samples a side.
        double step = p.Step = Math.Max(0.75, Math.Max(maxX - minX, maxY - minY) / 140.0);
        p.X0 = minX; p.Y0 = minY;
        // Floor plus one keeps the last sample at or below the maximum, so every grid point lies
        // within the triangles' extent. At least two samples are kept each way, even for a zero
        // span.
        p.Nx = Math.Max(2, (int)Math.Floor((maxX - minX) / step) + 1);
        p.Ny = Math.Max(2, (int)Math.Floor((maxY - minY) / step) + 1);
        p.Z = new double[p.Nx * p.Ny];
        // A cell stays NaN when no triangle covers its point.
        for (int i = 0; i < p.Z.Length; i++) p.Z[i] = double.NaN;
        // A coarse bin grid, a quarter as fine as the samples (Nx = 141 gives 35 bins across), so
        // each sample only tests the triangles in its own bin.
        int bx = Math.Max(1, p.Nx / 4), by = Math.Max(1, p.Ny / 4);
        List<Tri>[] bins = new List<Tri>[bx * by];
        // Maps a coordinate to its bin, clamped at both ends. The 1e-9 keeps a zero span from
        // dividing by zero.
        Func<double, int> bxi = x => Math.Max(0, Math.Min(bx - 1, (int)((x - minX) / (maxX - minX + 1e-9) * bx)));
        Func<double, int> byi = y => Math.Max(0, Math.Min(by - 1, (int)((y - minY) / (maxY - minY + 1e-9) * by)));
        foreach (Tri t in tris) {
            // A triangle goes into every bin its plan bounding box touches, so a sample near a bin
            // edge still finds it.
            int i0 = bxi(Math.Min(t.X0, Math.Min(t.X1, t.X2))), i1 = bxi(Math.Max(t.X0, Math.Max(t.X1, t.X2)));
            int j0 = byi(Math.Min(t.Y0, Math.Min(t.Y1, t.Y2))), j1 = byi(Math.Max(t.Y0, Math.Max(t.Y1, t.Y2)));
            for (int i = i0; i <= i1; i++)
                for (int j = j0; j <= j1; j++) {
                    int k = j * bx + i;
                    if (bins[k] == null) bins[k] = new List<Tri>();
                    bins[k].Add(t);
                }
        }
        for (int j = 0; j < p.Ny; j++)
            for (int i = 0; i < p.Nx; i++) {
                double x = minX + i * step, y = minY + j * step;
                double z = double.NaN;
                List<Tri> bin = bins[byi(y) * bx + bxi(x)];
                if (bin != null)
                    foreach (Tri t in bin) {
                        // Barycentric weights of (x, y) in the triangle; d is twice its signed
                        // plan area. The -1e-6 tolerance lets a point on a shared edge count in
                        // both neighbours instead of falling through a crack.
                        double d = (t.Y1 - t.Y2) * (t.X0 - t.X2) + (t.X2 - t.X1) * (t.Y0 - t.Y2);
                        if (Math.Abs(d) < 1e-12) continue;
                        double a = ((t.Y1 - t.Y2) * (x - t.X2) + (t.X2 - t.X1) * (y - t.Y2)) / d;
                        double b = ((t.Y2 - t.Y0) * (x - t.X2) + (t.X0 - t.X2) * (y - t.Y2)) / d;
                        double c = 1 - a - b;
                        if (a < -1e-6 || b < -1e-6 || c < -1e-6) continue;
                        double v = a * t.Z0 + b * t.Z1 + c * t.Z2;
                        if (double.IsNaN(z) || v > z) z = v;  // the higher sheet over a project point
                    }
                // Heights are rounded to the millimetre, in metres.
                p.Z[j * p.Nx + i] = double.IsNaN(z) ? z : Math.Round(z, 3);
            }
        p.TopoKind = topo.GetType().Name == "Toposolid" ? "Solid" : "Surface";
        // Type and level ids are kept as strings for Rebuild. If either read throws, the value p
        // already had stays.
        try { p.TypeId = RevitCompat.Value(topo.GetTypeId()).ToString(); } catch { }
        try { p.LevelId = RevitCompat.Value(topo.LevelId).ToString(); } catch { }
        p.Boundary = Boundary(doc, topo, p);
        return true;
    }

    /// <summary>
    /// Returns the terrain's outline loops as flat x, y pairs in metres. A sketch found through
    /// SketchId and its Profile gives the loops, each curve tessellated, and a loop needs at least
    /// three points (six numbers). Any exception discards every loop read so far, so the result
    /// falls back to the grid rectangle.
    /// </summary>
    static List<double[]> Boundary(Document doc, Element topo, TopoParameters p) {
        List<double[]> loops = new List<double[]>();
        try {
            // An editable terrain keeps its boundary as a sketch - its own outline
            PropertyInfo sk = topo.GetType().GetProperty("SketchId");
            if (sk != null) {
                Element sketch = doc.GetElement((ElementId)sk.GetValue(topo, null));
                PropertyInfo pr = sketch?.GetType().GetProperty("Profile");
                if (pr != null)
                    foreach (object loop in (System.Collections.IEnumerable)pr.GetValue(sketch, null)) {
                        List<double> flat = new List<double>();
                        foreach (object c in (System.Collections.IEnumerable)loop)
                            foreach (XYZ q in ((Curve)c).Tessellate()) { flat.Add(q.X / Ft); flat.Add(q.Y / Ft); }
                        if (flat.Count >= 6) loops.Add(flat.ToArray());
                    }
            }
        } catch { loops.Clear(); }
        if (loops.Count == 0) {
            // No sketch: the rectangle the sampled grid covers
            double x1 = p.X0 + (p.Nx - 1) * p.Step, y1 = p.Y0 + (p.Ny - 1) * p.Step;
            // The rectangle through the grid's corner samples. Example: X0 = 10, Nx = 141 and step
            // 2 give x1 = 290.
            loops.Add(new double[] { p.X0, p.Y0, x1, p.Y0, x1, y1, p.X0, y1 });
        }
        return loops;
    }

    /// <summary>
    /// Returns an element's plan outline in metres and sets baseZ to its bounding-box bottom in
    /// metres, or NaN without a box, which PadsOf treats as no pad. There are three tries in order:
    /// a floor's own boundary, then the union of its lowest triangles, then a convex hull.
    /// </summary>
    public static List<Pt2> Footprint(Document doc, Element e, out double baseZ) {
        baseZ = double.NaN;
        BoundingBoxXYZ box = e.get_BoundingBox(null);
        if (box != null) baseZ = box.Min.Z / Ft;
        if (e is Floor) {
            // The slab's own boundary loop in plan - the real shape, not the bounding box.
            // The largest loop is the floor's outer edge; inner loops are openings.
            ArrayFillService.Boundary b = ArrayFillService.BoundaryOf(doc, e);
            if (b.Loops.Count > 0) {
                List<Pt2> outer = b.Loops[0];
                foreach (List<Pt2> L in b.Loops)
                    if (Math.Abs(SketchModel.SignedArea(L)) > Math.Abs(SketchModel.SignedArea(outer))) outer = L;
                return outer;
            }
        }
        // The element's real shape: union its faces near its bottom into one outline
        try {
            List<Tri> faces = new List<Tri>();
            Collect(e.get_Geometry(new Options()), faces, null);
            // Geometry of 60000 triangles or more skips the union and goes straight to the hull.
            if (faces.Count > 0 && faces.Count < 60000) {
                double zmin = double.MaxValue, zmax = double.MinValue;
                foreach (Tri t in faces) {
                    zmin = Math.Min(zmin, Math.Min(t.Z0, Math.Min(t.Z1, t.Z2)));
                    zmax = Math.Max(zmax, Math.Max(t.Z0, Math.Max(t.Z1, t.Z2)));
                }
                // The bottom band is max(0.3 m, 5% of the element's height) thick. A 12 m tall
                // element gives 0.6 m; a 3 m one gives 0.3 m.
                double cut = zmin + Math.Max(0.3, 0.05 * (zmax - zmin));
                Clipper2Lib.PathsD all = new Clipper2Lib.PathsD();
                foreach (Tri t in faces) {
                    // A triangle counts when any corner reaches into the band. Vertical faces are
                    // then dropped by the cross-product test below, since they have no plan area.
                    if (Math.Min(t.Z0, Math.Min(t.Z1, t.Z2)) > cut) continue;
                    double cross = (t.X1 - t.X0) * (t.Y2 - t.Y0) - (t.X2 - t.X0) * (t.Y1 - t.Y0);
                    if (Math.Abs(cross) < 1e-8) continue;
                    // Every triangle counter-clockwise, so reversed ones add to the fill instead of
                    // punching holes in it
                    Clipper2Lib.PathD path = new Clipper2Lib.PathD { new Clipper2Lib.PointD(t.X0, t.Y0) };
                    if (cross > 0) { path.Add(new Clipper2Lib.PointD(t.X1, t.Y1)); path.Add(new Clipper2Lib.PointD(t.X2, t.Y2)); }
                    else           { path.Add(new Clipper2Lib.PointD(t.X2, t.Y2)); path.Add(new Clipper2Lib.PointD(t.X1, t.Y1)); }
                    all.Add(path);
                }
                if (all.Count > 0) {
                    // Close the cracks between the triangles: grow, union, then shrink
                    const double join = 0.01;  // metres
                    // The triangles are grown by 1 cm (join is in metres, as the triangles are),
                    // joined with NonZero so overlaps merge, then shrunk by the same amount. The
                    // miter limit is 2 and the precision is four decimals.
                    Clipper2Lib.PathsD grown = Clipper2Lib.Clipper.InflatePaths(all, join, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 2.0, 4, 0.0);
                    Clipper2Lib.PathsD joined = Clipper2Lib.Clipper.Union(grown, Clipper2Lib.FillRule.NonZero);
                    Clipper2Lib.PathsD shrunk = Clipper2Lib.Clipper.InflatePaths(joined, -join, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 2.0, 4, 0.0);
                    // Only the largest ring is kept. Rings whose signed area is not positive never
                    // win, since bestA starts at zero.
                    List<Pt2> best = null; double bestA = 0.0;
                    foreach (Clipper2Lib.PathD r in shrunk) {
                        double a = Clipper2Lib.Clipper.Area(r);
                        if (a <= bestA) continue;
                        bestA = a; best = new List<Pt2>();
                        foreach (Clipper2Lib.PointD q in r) best.Add(new Pt2(q.x, q.y));
                    }
                    // Rings of 0.05 m² or less fall through to the hull.
                    if (best != null && bestA > 0.05) {
                        List<Pt2> outline = SketchModel.Simplify(best, 0.02);
                        // A closing point equal to the first is dropped, so the loop is open, like
                        // the other two paths' results.
                        if (outline.Count >= 3 && SketchModel.Dist(outline[0], outline[outline.Count - 1]) < 1e-6)
                            outline.RemoveAt(outline.Count - 1);
                        if (outline.Count >= 3) return outline;
                        // If simplifying at 2 cm leaves fewer than three points, the unsimplified
                        // ring is returned.
                        return best;
                    }
                }
            }
        } catch (Exception ex) { Log.Write("topo footprint: " + ex.Message); }
        // Otherwise the hull of its vertex cloud, or of its bounding box
        List<XYZ> raw = new List<XYZ>();
        try { Collect(e.get_Geometry(new Options()), null, raw); } catch { }
        List<Pt2> pts = new List<Pt2>();
        foreach (XYZ p in raw) pts.Add(new Pt2(p.X / Ft, p.Y / Ft));
        // Fewer than three vertices use the bounding box corners. With no box either, Hull returns
        // the short list and PadsOf skips the element.
        if (pts.Count < 3 && box != null) {
            pts.Add(new Pt2(box.Min.X / Ft, box.Min.Y / Ft)); pts.Add(new Pt2(box.Max.X / Ft, box.Min.Y / Ft));
            pts.Add(new Pt2(box.Max.X / Ft, box.Max.Y / Ft)); pts.Add(new Pt2(box.Min.X / Ft, box.Max.Y / Ft));
        }
        return Hull(pts);
    }

    /// <summary>
    /// Monotone-chain convex hull: points sorted by X then Y, the lower chain built forward, the
    /// upper chain backward. The last point of each pass is dropped because it starts the other
    /// chain. Collinear and repeated points are removed (cross at most 1e-9), and the result runs
    /// counter-clockwise. The input is copied, so the caller's list is not reordered.
    /// </summary>
    static List<Pt2> Hull(List<Pt2> pts) {
        pts = new List<Pt2>(pts);
        pts.Sort(delegate (Pt2 a, Pt2 b) { return a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X); });
        // With fewer than three points, the sorted copy is returned as it is.
        if (pts.Count < 3) return pts;
        List<Pt2> h = new List<Pt2>();
        Func<Pt2, Pt2, Pt2, double> cross = (o, a, b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        for (int pass = 0; pass < 2; pass++) {
            int start = h.Count;
            for (int i = 0; i < pts.Count; i++) {
                Pt2 c = pass == 0 ? pts[i] : pts[pts.Count - 1 - i];
                while (h.Count >= start + 2 && cross(h[h.Count - 2], h[h.Count - 1], c) <= 1e-9) h.RemoveAt(h.Count - 1);
                h.Add(c);
            }
            h.RemoveAt(h.Count - 1);
        }
        return h;
    }

    /// <summary>
    /// Makes one pad per element that has a plan footprint and a base height. Null, deleted and
    /// terrain elements are skipped. Base and Z both start at the element's current bottom; Settle
    /// later sets Z to the target.
    /// </summary>
    public static List<TopoPad> PadsOf(Document doc, List<Element> elements) {
        List<TopoPad> pads = new List<TopoPad>();
        foreach (Element e in elements) {
            if (e == null || !e.IsValidObject || IsTopo(e)) continue;
            double baseZ;
            List<Pt2> loop = Footprint(doc, e, out baseZ);
            if (loop.Count < 3 || double.IsNaN(baseZ)) continue;
            double[] flat = new double[loop.Count * 2];
            for (int i = 0; i < loop.Count; i++) { flat[2*i] = loop[i].X; flat[2*i+1] = loop[i].Y; }
            // The label is the category name, or "Element", followed by the element's name when it
            // has one.
            string label = e.Category != null ? e.Category.Name : "Element";
            try { if (!string.IsNullOrEmpty(e.Name)) label = label + " · " + e.Name; } catch { }
            pads.Add(new TopoPad { ElementId = e.UniqueId, Loop = flat, Base = baseZ, Z = baseZ, Name = label });
        }
        return pads;
    }

    // Moves and turns the elements to their target, settles them on the terrain and lifts or
    // lowers each group of equal shift. Returns how many elements were moved in height.
    public static int Place(Document doc, TopoParameters p, out string note) {
        note = null;
        List<Element> els = new List<Element>();
        // Pads are resolved by UniqueId and the ones whose element is gone are dropped. PadsOf
        // then re-measures the rest, so footprints and bases match the model now.
        foreach (TopoPad pad in p.Pads) {
            Element e = doc.GetElement(pad.ElementId);
            if (e != null) els.Add(e);
        }
        p.Pads = PadsOf(doc, els);
        // MoveTo is one-shot: rotation in degrees about a vertical axis through the anchor, then a
        // plan shift that lands the anchor on the target. Both are cleared afterwards and the pads
        // are measured again at the new place.
        if (p.MoveTo && els.Count > 0) {
            Pt2 anchor = TopoModel.AnchorOf(p);
            List<ElementId> ids = Movable(els);
            List<Element> unpinned = Unpin(doc, ids);
            try {
                if (Math.Abs(p.Rotate) > 1e-6) {
                    XYZ c = new XYZ(anchor.X * Ft, anchor.Y * Ft, 0.0);
                    ElementTransformUtils.RotateElements(doc, ids, Line.CreateBound(c, c.Add(XYZ.BasisZ)), p.Rotate * Math.PI / 180.0);
                }
                double dx = p.TargetX - anchor.X, dy = p.TargetY - anchor.Y;
                if (Math.Abs(dx) > 1e-5 || Math.Abs(dy) > 1e-5)
                    ElementTransformUtils.MoveElements(doc, ids, new XYZ(dx * Ft, dy * Ft, 0.0));
            } catch (Exception ex) {
                Log.Write("topo move: " + ex.Message);
                note = "The elements could not all be moved: " + ex.Message;
            } finally { Repin(unpinned); }
            p.MoveTo = false;
            p.Rotate = 0.0;
            doc.Regenerate();
            p.Pads = PadsOf(doc, els);
        }
        // TopoModel.Settle sets each pad's Z and returns how many pads lie outside the terrain.
        int outside = TopoModel.Settle(p);
        int moved = 0;
        if (p.MoveElements && p.Place != TopoPlace.Keep) {
            // Pads that shift by the same height move together, as one rigid group
            Dictionary<long, List<TopoPad>> byShift = new Dictionary<long, List<TopoPad>>(LongKey.Instance);
            foreach (TopoPad pad in p.Pads) {
                // Shifts under 2 mm are ignored. The key is the shift rounded to 0.1 mm: Base 10.0
                // and Z 10.4567 give key 4567, so dz = 0.4567 m. Pads whose shifts round alike
                // move as one group.
                if (Math.Abs(pad.Z - pad.Base) < 0.002) continue;
                long key = (long)Math.Round((pad.Z - pad.Base) * 10000.0);
                List<TopoPad> list;
                if (!byShift.TryGetValue(key, out list)) list = byShift[key] = new List<TopoPad>();
                list.Add(pad);
            }
            int refused = 0;
            // Bounding boxes in feet are taken once, before any group is lifted. KeepShape
            // compares each element against these.
            Dictionary<long, double[]> before = Boxes(doc, els);
            foreach (KeyValuePair<long, List<TopoPad>> kv in byShift) {
                List<Element> group = new List<Element>();
                foreach (TopoPad pad in kv.Value) {
                    Element e = doc.GetElement(pad.ElementId);
                    if (e != null) group.Add(e);
                }
                List<ElementId> ids = Movable(group);
                double dz = kv.Key / 10000.0;
                List<ElementId> failed = new List<ElementId>();
                // The top offsets go up first so tops tied to a level rise with the base. Elements
                // Revit then refuses to move get that change taken back below.
                HoldTops(doc, ids, dz * Ft);
                MoveRigid(doc, ids, new XYZ(0.0, 0.0, dz * Ft), failed);
                // A refused element keeps its base, so its top offset goes back as well.
                foreach (ElementId fid in failed) {
                    Element fe = doc.GetElement(fid);
                    if (fe != null) Add(TopTie(fe), -dz * Ft);
                }
                // The document is regenerated so KeepShape reads bounding boxes after the move.
                try { doc.Regenerate(); } catch { }
                KeepShape(doc, group, before, dz * Ft, failed);
                refused += failed.Count;
                HashSet<string> failedIds = new HashSet<string>();
                foreach (ElementId id in failed) {
                    Element e = doc.GetElement(id);
                    if (e != null) failedIds.Add(e.UniqueId);
                }
                foreach (TopoPad pad in kv.Value) {
                    // A refused pad's target goes back to its base, so the saved settings match
                    // the model. A moved pad now sits at its target, so its base becomes that
                    // target and it is counted.
                    if (failedIds.Contains(pad.ElementId)) pad.Z = pad.Base;
                    else { pad.Base = pad.Z; moved++; }
                }
            }
            if (refused > 0)
                note = refused + " element(s) could not be moved by Revit on their own and were left as they are (the rest of the building moved together, unchanged).";
        }
        // The outside-terrain message, when there is one, replaces any earlier note.
        if (outside > 0) note = outside + " element(s) are outside the terrain and were left as they are.";
        return moved;
    }

    /// <summary>
    /// Looks up a built-in parameter by enum name through RevitEnums. An unknown name or a failing
    /// lookup gives null.
    /// </summary>
    static Parameter Bip(Element e, string name) {
        BuiltInParameter bip;
        if (!RevitEnums.TryGet<BuiltInParameter>(name, out bip)) return null;
        try { return e.get_Parameter(bip); } catch { return null; }
    }

    /// <summary>
    /// True only when the parameter is writable, holds a double and the set succeeds. Callers can
    /// therefore pass Bip or TopTie results without checking for null.
    /// </summary>
    static bool Add(Parameter q, double d) {
        try {
            if (q == null || q.IsReadOnly || q.StorageType != StorageType.Double) return false;
            return q.Set(q.AsDouble() + d);
        } catch { return false; }
    }

    // The top offset of an element whose top is tied to a level, or null when its top is free
    static Parameter TopTie(Element e) {
        // The first entry whose level parameter exists as an element id decides. If that level is
        // not a real id (an unconnected top), the result is null at once and the later entries are
        // not tried.
        foreach (string[] tie in TopTies) {
            Parameter level = Bip(e, tie[0]);
            if (level == null || level.StorageType != StorageType.ElementId) continue;
            ElementId id = null;
            try { id = level.AsElementId(); } catch { }
            if (id == null || !RevitCompat.Real(id)) return null;
            return Bip(e, tie[1]);
        }
        try {
            // A fallback by the English display names, for elements whose top tie is not among the
            // built-in parameters listed above.
            Parameter g = e.LookupParameter("Top Constraint") ?? e.LookupParameter("Top Level");
            if (g != null && g.StorageType == StorageType.ElementId && RevitCompat.Real(g.AsElementId()))
                return e.LookupParameter("Top Offset");
        } catch { }
        return null;
    }

    static Parameter BaseOffset(Element e) {
        foreach (string name in BaseOffsets) {
            Parameter q = Bip(e, name);
            if (q != null && !q.IsReadOnly && q.StorageType == StorageType.Double) return q;
        }
        // The same fallback by English display names, tried in this order.
        foreach (string name in new string[] { "Base Offset", "Offset From Level", "Height Offset From Level", "Offset from Host", "Elevation from Level", "Offset" }) {
            try {
                Parameter q = e.LookupParameter(name);
                if (q != null && !q.IsReadOnly && q.StorageType == StorageType.Double) return q;
            } catch { }
        }
        return null;
    }

    // Elements whose top is tied to a level above keep their height when their base moves
    static void HoldTops(Document doc, List<ElementId> ids, double dzFt) {
        // Shifts under 1e-6 ft are skipped. The count is logged with the shift converted to
        // metres.
        if (Math.Abs(dzFt) < 1e-6) return;
        int held = 0;
        foreach (ElementId id in ids) {
            Element e = doc.GetElement(id);
            if (e != null && Add(TopTie(e), dzFt)) held++;
        }
        if (held > 0)
            Log.Write("topo: " + held + " element(s) tied to a level above keep their height (top offset " +
                      (dzFt / Ft >= 0 ? "+" : "") + (dzFt / Ft).ToString("0.000") + " m)");
    }

    /// <summary>
    /// Maps each element's id value to its bounding box's lowest and highest Z, in feet. Elements
    /// without a box are left out, and KeepShape then skips them.
    /// </summary>
    static Dictionary<long, double[]> Boxes(Document doc, List<Element> els) {
        Dictionary<long, double[]> boxes = new Dictionary<long, double[]>(LongKey.Instance);
        foreach (Element e in els) {
            if (e == null || !e.IsValidObject) continue;
            try {
                BoundingBoxXYZ b = e.get_BoundingBox(null);
                if (b != null) boxes[RevitCompat.Value(e.Id)] = new double[] { b.Min.Z, b.Max.Z };
            } catch { }
        }
        return boxes;
    }

    // After the group moved, each element should sit at its old bottom and top plus the shift.
    // An element Revit left behind is moved after, or its offsets are set to make up the difference.
    static void KeepShape(Document doc, List<Element> group, Dictionary<long, double[]> before, double dzFt, List<ElementId> failed) {
        HashSet<long> skip = new HashSet<long>(LongKey.Instance);
        foreach (ElementId id in failed) skip.Add(RevitCompat.Value(id));
        int movedAfter = 0, restored = 0, off = 0;
        for (int pass = 0; pass < 2; pass++) {
            bool any = false;
            foreach (Element e in group) {
                double[] was;
                if (e == null || !e.IsValidObject || skip.Contains(RevitCompat.Value(e.Id)) ||
                    !before.TryGetValue(RevitCompat.Value(e.Id), out was)) continue;
                BoundingBoxXYZ b = null;
                try { b = e.get_BoundingBox(null); } catch { }
                if (b == null) continue;
                double dBase = was[0] + dzFt - b.Min.Z;
                double dTop = was[1] + dzFt - b.Max.Z;
                if (Math.Abs(dBase) < 0.02 && Math.Abs(dTop) < 0.02) continue;
                any = true;
                // Bottom and top off by the same amount means the element was left behind whole.
                // Example: box [10, 20], dz 1.5 and now [10, 20] give dBase = dTop = 1.5, so the
                // element is moved 1.5 ft by itself.
                if (Math.Abs(dBase - dTop) < 0.02) {
                    // Sub-parts are not moved alone, since they follow their parent.
                    if (SubPart(e)) continue;
                    List<Element> unpinned = Unpin(doc, new List<ElementId> { e.Id });
                    bool done = false;
                    try {
                        // A sub-transaction, so a refused move rolls back only this element's
                        // attempt.
                        using (SubTransaction st = new SubTransaction(doc)) {
                            st.Start();
                            try {
                                ElementTransformUtils.MoveElement(doc, e.Id, new XYZ(0.0, 0.0, dBase));
                                st.Commit();
                                movedAfter++;
                                done = true;
                            } catch { st.RollBack(); }
                        }
                    } finally { Repin(unpinned); }
                    // When the move is refused, the base offset and any tied top offset make up
                    // the difference instead.
                    if (!done) {
                        bool set = Add(BaseOffset(e), dBase);
                        Parameter top = TopTie(e);
                        if (top != null) set |= Add(top, dTop);
                        if (set) restored++;
                    }
                } else {
                    bool set = false;
                    if (Math.Abs(dBase) >= 0.02) set |= Add(BaseOffset(e), dBase);
                    Parameter top = TopTie(e);
                    if (Math.Abs(dTop) >= 0.02)
                        set = top == null ? set | Add(Bip(e, "WALL_USER_HEIGHT_PARAM"), dTop - dBase) : set | Add(top, dTop);
                    if (set) restored++;
                }
            }
            // The passes stop as soon as one finds nothing off.
            if (!any) break;
            try { doc.Regenerate(); } catch { }
        }
        // This last loop only reports. At most eight elements are logged in detail, with
        // differences in metres.
        foreach (Element e in group) {
            double[] was;
            if (e == null || !e.IsValidObject || skip.Contains(RevitCompat.Value(e.Id)) ||
                !before.TryGetValue(RevitCompat.Value(e.Id), out was)) continue;
            BoundingBoxXYZ b = null;
            try { b = e.get_BoundingBox(null); } catch { }
            if (b == null) continue;
            double dBase = was[0] + dzFt - b.Min.Z;
            double dTop = was[1] + dzFt - b.Max.Z;
            if (Math.Abs(dBase) < 0.02 && Math.Abs(dTop) < 0.02) continue;
            off++;
            if (off <= 8)
                Log.Write("topo shape check: " + (e.Category != null ? e.Category.Name : "") + " " + e.Id +
                          " base off " + (dBase / Ft).ToString("0.000") + " m, top off " + (dTop / Ft).ToString("0.000") + " m");
        }
        Log.Write("topo shape check: " + group.Count + " elements, " + movedAfter + " moved after, " +
                  restored + " heights restored, " + off + " still different");
    }

    // The elements to move themselves: no rooms or areas, no sub-parts, and no element whose
    // host is moved too (it goes with its host)
    static List<ElementId> Movable(List<Element> els) {
        HashSet<long> inSet = new HashSet<long>(LongKey.Instance);
        foreach (Element e in els) inSet.Add(RevitCompat.Value(e.Id));
        List<ElementId> ids = new List<ElementId>();
        foreach (Element e in els) {
            string n = e.GetType().Name;
            if (n == "Room" || n == "Area" || n == "Space" || e is SpatialElement || SubPart(e)) continue;
            ElementId host = null;
            try {
                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && fi.Host != null) host = fi.Host.Id;
                else if (e is Opening && ((Opening)e).Host != null) host = ((Opening)e).Host.Id;
                else if (n == "Railing") {
                    PropertyInfo hp = e.GetType().GetProperty("HostId");
                    if (hp != null) host = hp.GetValue(e, null) as ElementId;
                }
            } catch { }
            if (host == null || !RevitCompat.Real(host) || !inSet.Contains(RevitCompat.Value(host))) ids.Add(e.Id);
        }
        return ids;
    }

    /// <summary>
    /// Builds the category-id set once on first call, skipping names the enum does not know. Later
    /// calls only test the element's category.
    /// </summary>
    static bool SubPart(Element e) {
        if (subCatIds == null) {
            subCatIds = new HashSet<long>(LongKey.Instance);
            foreach (string c in subCats) {
                try {
                    BuiltInCategory bic = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), c);
                    subCatIds.Add(RevitCompat.Value(new ElementId(bic)));
                } catch { }
            }
        }
        try { return e.Category != null && subCatIds.Contains(RevitCompat.Value(e.Category.Id)); }
        catch { return false; }
    }

    /// <summary>
    /// Returns only the elements this call unpinned, so Repin pins back just those and leaves ones
    /// that were already unpinned alone.
    /// </summary>
    static List<Element> Unpin(Document doc, List<ElementId> ids) {
        List<Element> unpinned = new List<Element>();
        foreach (ElementId id in ids) {
            Element e = doc.GetElement(id);
            try {
                if (e != null && e.Pinned) { e.Pinned = false; unpinned.Add(e); }
            } catch { }
        }
        return unpinned;
    }

    /// <summary>
    /// Elements deleted meanwhile are skipped, and failures are ignored.
    /// </summary>
    static void Repin(List<Element> els) {
        foreach (Element e in els) {
            try { if (e.IsValidObject) e.Pinned = true; } catch { }
        }
    }

    // Moves all together; when Revit refuses, each is tried on its own and the ones it accepts
    // are moved together, the others are reported in failed
    static void MoveRigid(Document doc, List<ElementId> ids, XYZ by, List<ElementId> failed) {
        if (ids.Count == 0) return;
        List<Element> unpinned = Unpin(doc, ids);
        try {
            using (SubTransaction st = new SubTransaction(doc)) {
                st.Start();
                try {
                    ElementTransformUtils.MoveElements(doc, ids, by);
                    st.Commit();
                    return;
                } catch (Exception ex) {
                    st.RollBack();
                    Log.Write("topo move (all " + ids.Count + "): " + ex.Message);
                }
            }
            List<ElementId> ok = new List<ElementId>();
            foreach (ElementId id in ids) {
                using (SubTransaction st = new SubTransaction(doc)) {
                    st.Start();
                    try {
                        ElementTransformUtils.MoveElement(doc, id, by);
                        ok.Add(id);
                    } catch (Exception ex) {
                        failed.Add(id);
                        Log.Write("topo move refused: " + ex.Message);
                    }
                    // Rolled back even on success: this move is only a probe.
                    st.RollBack();
                }
            }
            if (ok.Count == 0) return;
            using (SubTransaction st = new SubTransaction(doc)) {
                st.Start();
                try {
                    ElementTransformUtils.MoveElements(doc, ok, by);
                    st.Commit();
                } catch (Exception ex) {
                    st.RollBack();
                    failed.AddRange(ok);
                    Log.Write("topo move (the rest " + ok.Count + "): " + ex.Message);
                }
            }
        } finally { Repin(unpinned); }
    }

    /// <summary>
    /// The group id is made once, as 32 hex digits, and saved in the terrain's record. Changed and
    /// Refresh find the terrain through it. The count Place returns is not used here.
    /// </summary>
    public static Element Build(Document doc, Element topo, TopoParameters p, out string note) {
        if (string.IsNullOrEmpty(p.Group)) p.Group = Guid.NewGuid().ToString("N");
        Place(doc, p, out note);
        return Regrade(doc, topo, p);
    }

    /// <summary>
    /// A Toposolid is graded in place first. On success its walls and slabs are rebuilt and the
    /// settings are saved on the same element. A failure with a reason throws. A failure with no
    /// reason, which means no shape editor was found, falls through to Rebuild, as does a
    /// TopographySurface.
    /// </summary>
    public static Element Regrade(Document doc, Element oldTopo, TopoParameters p) {
        if (oldTopo != null && oldTopo.GetType().Name == "Toposolid") {
            List<TopoSite> sites = TopoModel.Sites(p);
            string why;
            if (GradeInPlace(doc, oldTopo, p, sites, out why)) {
                RetainingWalls(doc, p, sites);
                BasementElements(doc, p, sites);
                SettingsStore.Save(oldTopo, new PelvatraRecord { Kind = Kind, Settings = SettingsStore.Serialize(p), WallId = p.Group });
                // The pad index is dropped, since the saved pad list may have changed.
                known = null;
                return oldTopo;
            }
            if (why != null) throw new InvalidOperationException(why);
        }
        return Rebuild(doc, oldTopo, p);
    }

    /// <summary>
    /// Finds the shape editor through the method or the property, then picks its members by name
    /// and parameter shape. It needs ModifySubElement, the vertex list and at least one way to add
    /// points, and returns null otherwise. Enable is called when it exists.
    /// </summary>
    static ShapeEd EditorOf(Element topo) {
        object ed = null;
        MethodInfo gm = topo.GetType().GetMethod("GetSlabShapeEditor", Type.EmptyTypes);
        if (gm != null) ed = gm.Invoke(topo, null);
        if (ed == null) { PropertyInfo pp = topo.GetType().GetProperty("SlabShapeEditor"); if (pp != null) ed = pp.GetValue(topo, null); }
        if (ed == null) return null;
        Type ty = ed.GetType();
        ShapeEd s = new ShapeEd { Ed = ed, Verts = ty.GetProperty("SlabShapeVertices") };
        foreach (MethodInfo m in ty.GetMethods()) {
            ParameterInfo[] ps = m.GetParameters();
            if (m.Name == "ModifySubElement" && ps.Length == 2 && ps[0].ParameterType.Name == "SlabShapeVertex") s.Mod = m;
            else if (m.Name == "DeletePoint" && ps.Length == 1) s.Del = m;
            else if (m.Name == "AddPoints" && ps.Length == 1) s.AddN = m;
            else if (m.Name == "AddPoint" || (m.Name == "DrawPoint" && s.Add1 == null)) {
                if (ps.Length == 1 && ps[0].ParameterType == typeof(XYZ)) s.Add1 = m;
            }
        }
        if (s.Mod == null || s.Verts == null || (s.Add1 == null && s.AddN == null)) return null;
        MethodInfo en = ty.GetMethod("Enable", Type.EmptyTypes);
        if (en != null) en.Invoke(ed, null);
        return s;
    }

    /// <summary>
    /// Plan position in metres rounded to the centimetre: X in the high 32 bits, Y's low 32 bits
    /// XORed in. Example: x = 12.34 and y = -5.67 give 1234 &lt;&lt; 32 combined with (uint)(-567).
    /// Points must round to the same centimetre to match.
    /// </summary>
    static long XYKey(double xm, double ym) {
        return ((long)Math.Round(xm / 0.01) << 32) ^ (uint)(int)Math.Round(ym / 0.01);
    }

    /// <summary>
    /// The reflected editor and the members EditorOf found. Vertices takes a fresh snapshot on each
    /// call, and Pos reads a vertex position in feet.
    /// </summary>
    sealed class ShapeEd {
        public object Ed; public MethodInfo Mod, Add1, AddN, Del; public PropertyInfo Verts;
        public List<object> Vertices() {
            List<object> list = new List<object>();
            System.Collections.IEnumerable e = Verts.GetValue(Ed, null) as System.Collections.IEnumerable;
            if (e != null) foreach (object v in e) list.Add(v);
            return list;
        }
        public static XYZ Pos(object v) { return (XYZ)v.GetType().GetProperty("Position").GetValue(v, null); }
    }

    /// <summary>
    /// Uses batches of 2000 through AddPoints when it exists. A batch that throws is added one
    /// point at a time instead, and a batch that returns null is skipped whole. Returns only the
    /// vertex objects the editor reported back, so it may hold fewer than pts.
    /// </summary>
    static List<object> AddAll(ShapeEd s, List<XYZ> pts) {
        List<object> added = new List<object>();
        if (pts.Count == 0) return added;
        if (s.AddN != null) {
            for (int start = 0; start < pts.Count; start += 2000) {
                List<XYZ> chunk = pts.GetRange(start, Math.Min(2000, pts.Count - start));
                try {
                    System.Collections.IEnumerable made = s.AddN.Invoke(s.Ed, new object[] { chunk }) as System.Collections.IEnumerable;
                    if (made == null) continue;
                    foreach (object v in made) added.Add(v);
                    continue;
                } catch { }
                if (s.Add1 == null) continue;
                foreach (XYZ p in chunk) {
                    try { object v = s.Add1.Invoke(s.Ed, new object[] { p }); if (v != null) added.Add(v); } catch { }
                }
            }
            return added;
        }
        foreach (XYZ p in pts) {
            try { object v = s.Add1.Invoke(s.Ed, new object[] { p }); if (v != null) added.Add(v); } catch { }
        }
        return added;
    }

    // Heights are set as offsets from the editor's base: setting the first point to zero shows
    // the base, then every point is set to its target less the base.
    static void SetHeights(Document doc, ShapeEd s, List<KeyValuePair<object, double>> jobs) {
        if (jobs.Count == 0) return;
        // The first vertex is set to offset zero and its height is read after regenerating, which
        // gives the base. Example: base 100 ft and target 103.2 ft give offset 3.2.
        s.Mod.Invoke(s.Ed, new object[] { jobs[0].Key, 0.0 });
        doc.Regenerate();
        double baseZ = ShapeEd.Pos(jobs[0].Key).Z;            // feet
        Dictionary<object, double> applied = new Dictionary<object, double>();
        foreach (KeyValuePair<object, double> j in jobs) {
            double off = j.Value - baseZ;
            try { s.Mod.Invoke(s.Ed, new object[] { j.Key, off }); applied[j.Key] = off; } catch { }
        }
        doc.Regenerate();
        // Revit can carry a point along when a neighbour's height is set, so read back and
        // correct until the targets hold
        for (int pass = 0; pass < 2; pass++) {
            int fixedN = 0;
            foreach (KeyValuePair<object, double> j in jobs) {
                double off;
                if (!applied.TryGetValue(j.Key, out off)) continue;
                double z;
                try { z = ShapeEd.Pos(j.Key).Z; } catch { continue; }
                if (Math.Abs(z - j.Value) < 0.003) continue;
                off += j.Value - z;
                applied[j.Key] = off;
                try { s.Mod.Invoke(s.Ed, new object[] { j.Key, off }); fixedN++; } catch { }
            }
            if (fixedN == 0) break;
            doc.Regenerate();
        }
    }

    /// <summary>
    /// Grades a Toposolid by editing its shape points. It returns false with why null when there is
    /// no usable editor, and false with a reason on any exception. It returns true when done, with
    /// why possibly holding a depth warning. The points it changed or added are saved in p for the
    /// next pass.
    /// </summary>
    static bool GradeInPlace(Document doc, Element topo, TopoParameters p, List<TopoSite> sites,
                             out string why) {
        why = null;
        ShapeEd s;
        try { s = EditorOf(topo); } catch { s = null; }
        if (s == null) return false;
        try {
            // An earlier pass's edits are undone first: its added points go, the original points
            // come back at their heights
            if ((p.EditAdded != null && p.EditAdded.Count > 0) || (p.EditOrig != null && p.EditOrig.Count > 0)) {
                // Current vertices keyed by centimetre plan position. Saved rows are [x, y, z] in
                // metres, and added points are [x, y].
                Dictionary<long, object> byKey = new Dictionary<long, object>();
                foreach (object v in s.Vertices()) { XYZ w = ShapeEd.Pos(v); byKey[XYKey(w.X / Ft, w.Y / Ft)] = v; }
                // Drop the points an earlier pass added, so a second pass does not stack new points
                // on top of old ones
                if (s.Del != null && p.EditAdded != null)
                    foreach (double[] xy in p.EditAdded) {
                        object v; if (!byKey.TryGetValue(XYKey(xy[0], xy[1]), out v)) continue;
                        try { s.Del.Invoke(s.Ed, new object[] { v }); } catch { }
                        byKey.Remove(XYKey(xy[0], xy[1]));
                    }
                // The terrain's own points go back - set together in one pass
                List<KeyValuePair<object, double>> reset = new List<KeyValuePair<object, double>>();
                List<XYZ> missing = new List<XYZ>();
                if (p.EditOrig != null) foreach (double[] row in p.EditOrig) {
                    object v;
                    if (byKey.TryGetValue(XYKey(row[0], row[1]), out v)) reset.Add(new KeyValuePair<object, double>(v, row[2] * Ft));
                    else missing.Add(new XYZ(row[0] * Ft, row[1] * Ft, row[2] * Ft));
                }
                // Points that have gone from the terrain are put back first, all together so Revit can
                // join them up, then each is answered for by position
                List<object> restored = AddAll(s, missing);
                doc.Regenerate();
                foreach (object v in restored) {
                    XYZ w = ShapeEd.Pos(v);
                    foreach (double[] row in p.EditOrig)
                        if (Math.Abs(row[0] - w.X / Ft) < 0.01 && Math.Abs(row[1] - w.Y / Ft) < 0.01) {
                            reset.Add(new KeyValuePair<object, double>(v, row[2] * Ft));
                            break;
                        }
                }
                SetHeights(doc, s, reset);
                // The undo is finished, so the saved edits are cleared even if later steps fail.
                p.EditAdded = new List<double[]>();
                p.EditOrig = new List<double[]>();
            }
            // A fresh snapshot after the undo. The indexes PlanEdit returns in Modify and Delete
            // refer to this list and to pts.
            List<object> verts = s.Vertices();
            List<P3> pts = new List<P3>(verts.Count);
            foreach (object v in verts) {
                XYZ w = ShapeEd.Pos(v);          // feet
                pts.Add(new P3(w.X / Ft, w.Y / Ft, w.Z / Ft));
            }
            // Ground heights: the terrain's current surface where it covers, the sampled grid elsewhere
            TinHeights tin = new TinHeights();
            List<Tri> oldF = new List<Tri>();
            Collect(topo.get_Geometry(new Options()), oldF, null);
            foreach (Tri t in oldF) tin.Add(t.X0, t.Y0, t.Z0, t.X1, t.Y1, t.Z1, t.X2, t.Y2, t.Z2);
            Func<double, double, double> groundAt = (x, y) => {
                double f = tin.At(x, y);
                return double.IsNaN(f) ? TopoModel.At(p, x, y) : f;
            };
            List<List<Pt2>> polys = new List<List<Pt2>>();
            foreach (double[] loop in p.Boundary) {
                List<Pt2> poly = new List<Pt2>();
                for (int i = 0; i + 1 < loop.Length; i += 2) poly.Add(new Pt2(loop[i], loop[i + 1]));
                if (poly.Count >= 3) polys.Add(poly);
            }
            // PlanEdit returns vertex indexes with target heights in metres to modify, indexes to
            // delete, and new points in metres to add.
            TopoEdit r = TopoModel.PlanEdit(p, sites, pts, groundAt, polys);
            // Without a way to delete points, the points to delete are re-graded in place instead
            if (s.Del == null) {
                foreach (int i in r.Delete) {
                    // Points with a NaN graded height are neither deleted nor changed.
                    double gz = TopoModel.Graded(p, pts[i].X, pts[i].Y, sites, pts[i].Z);
                    if (!double.IsNaN(gz)) r.Modify.Add(new KeyValuePair<int, double>(i, gz));
                }
                r.Delete.Clear();
            }
            // The lowest target height, in metres
            double floor = double.MaxValue;
            foreach (KeyValuePair<int, double> m in r.Modify) floor = Math.Min(floor, m.Value);
            foreach (P3 q in r.Add) floor = Math.Min(floor, q.Z);
            // Where the pad is cut deeper than the terrain's type allows, the type is made deeper and
            // the points are kept no lower than the terrain can reach
            if (floor < double.MaxValue) {
                double allowedM = EnsureDepth(doc, topo, floor);
                // Targets below the reachable depth are raised to it. The method still goes on and
                // returns true, with why holding the warning.
                if (!double.IsNaN(allowedM) && floor < allowedM) {
                    int kept = 0;
                    for (int i = 0; i < r.Modify.Count; i++)
                        if (r.Modify[i].Value < allowedM) { r.Modify[i] = new KeyValuePair<int, double>(r.Modify[i].Key, allowedM); kept++; }
                    for (int i = 0; i < r.Add.Count; i++)
                        if (r.Add[i].Z < allowedM) { r.Add[i] = new P3(r.Add[i].X, r.Add[i].Y, allowedM); kept++; }
                    why = "The terrain's type could not be made deep enough: the excavation stops " +
                        (allowedM - floor).ToString("0.00") + " m higher than asked.";
                    Log.Write("topo depth: " + kept + " points kept at the terrain's lowest possible level " +
                              allowedM.ToString("0.00") + " m (asked " + floor.ToString("0.00") + " m)");
                }
            }
            // addGone holds the original position and height of each changed or deleted vertex,
            // and addKept the plan position of each added point that matched a target. The next
            // pass uses them to put the terrain back.
            List<double[]> addGone = new List<double[]>(), addKept = new List<double[]>();
            List<KeyValuePair<object, double>> modJobs = new List<KeyValuePair<object, double>>();
            foreach (KeyValuePair<int, double> mod in r.Modify) {
                modJobs.Add(new KeyValuePair<object, double>(verts[mod.Key], mod.Value * Ft));
                addGone.Add(new double[] { pts[mod.Key].X, pts[mod.Key].Y, pts[mod.Key].Z });
            }
            // Heights are set before any deletions or additions.
            SetHeights(doc, s, modJobs);
            // Deleting needs the points' CURRENT neighbours, so it runs after the heights settle
            foreach (int d in r.Delete) {
                // A deletion that throws is not recorded, so the next pass does not try to restore
                // that point.
                try { s.Del.Invoke(s.Ed, new object[] { verts[d] }); addGone.Add(new double[] { pts[d].X, pts[d].Y, pts[d].Z }); } catch { }
            }
            List<XYZ> adds = new List<XYZ>(r.Add.Count);
            foreach (P3 q in r.Add) adds.Add(new XYZ(q.X * Ft, q.Y * Ft, q.Z * Ft));
            List<object> added = AddAll(s, adds);
            doc.Regenerate();
            // Added points are matched to their targets by plan position, rounded to a centimetre
            Dictionary<long, double> wantMm = new Dictionary<long, double>();
            foreach (P3 q in r.Add) wantMm[XYKey(q.X, q.Y)] = q.Z * Ft;
            List<KeyValuePair<object, double>> setZ = new List<KeyValuePair<object, double>>();
            foreach (object v in added) {
                XYZ cur = ShapeEd.Pos(v);
                double want;
                // Added vertices that match no planned position are neither recorded nor set.
                if (!wantMm.TryGetValue(XYKey(cur.X / Ft, cur.Y / Ft), out want)) continue;
                addKept.Add(new double[] { cur.X / Ft, cur.Y / Ft });
                if (Math.Abs(cur.Z - want) > 0.003) setZ.Add(new KeyValuePair<object, double>(v, want));
            }
            SetHeights(doc, s, setZ);
            p.EditOrig = addGone;
            p.EditAdded = addKept;
            Log.Write("topo in place: " + r.Modify.Count + " points re-graded, " + r.Delete.Count +
                      " replaced, " + added.Count + " added (" + setZ.Count + " set after adding)");
            return true;
        } catch (Exception e) {
            // Reflection wraps the real error in an inner exception, so its message is shown when
            // present. Regrade then throws with it.
            why = "The terrain could not be graded in place: " + (e.InnerException != null ? e.InnerException.Message : e.Message);
            Log.Write("topo in place: " + e);
            return false;
        }
    }

    // A terrain cut deeper than its type allows prints a zero thickness - the excavation
    // silently stops there. Deepen the terrain's own type far enough, and tell how deep it
    // could be made. Metres in, metres out (project-internal Z).
    static double EnsureDepth(Document doc, Element topo, double zNeedM) {
        double zb = double.NaN;
        try { BoundingBoxXYZ b = topo.get_BoundingBox(null); if (b != null) zb = b.Min.Z / Ft; } catch { }
        if (double.IsNaN(zb)) return double.NaN;
        double pad = 0;
        try {
            ElementType et = doc.GetElement(topo.GetTypeId()) as ElementType;
            object cs = et != null ? et.GetType().GetMethod("GetCompoundStructure", Type.EmptyTypes).Invoke(et, null) : null;
            if (cs != null) {
                Type ct = cs.GetType();
                int vli = (int)ct.GetProperty("VariableLayerIndex").GetValue(cs, null);
                if (vli < 0) return double.NaN;          // a fixed-thickness type - cannot be deepened
                int layers = (int)ct.GetProperty("LayerCount").GetValue(cs, null);
                for (int i = 0; i < layers; i++)
                    if (i != vli) pad += (double)ct.GetMethod("GetLayerWidth").Invoke(cs, new object[] { i }) / Ft;
            }
        } catch { }
        double floor = zb + pad + 0.150;                 // the terrain's bottom, its fixed layers and a cushion
        // Already deep enough: the returned height is at or below the need, so GradeInPlace raises
        // nothing.
        if (zNeedM >= floor) return floor;
        try {
            double extra = floor - zNeedM + 1.0;         // 1 m of extra deepen beyond the need
            ElementType et = doc.GetElement(topo.GetTypeId()) as ElementType;
            if (et == null) return floor;
            object cs = et.GetType().GetMethod("GetCompoundStructure", Type.EmptyTypes).Invoke(et, null);
            if (cs == null) return floor;
            Type ct = cs.GetType();
            int vli = (int)ct.GetProperty("VariableLayerIndex").GetValue(cs, null);
            // Reached only when the first read above did not return. The first core layer, or
            // layer 0, is grown instead.
            if (vli < 0) {                                // the core layer where the type has no variable one
                try { vli = (int)ct.GetMethod("GetFirstCoreLayerIndex").Invoke(cs, null); }
                catch { vli = 0; }
                if (vli < 0) vli = 0;
            }
            double grown = (double)ct.GetMethod("GetLayerWidth").Invoke(cs, new object[] { vli }) / Ft + extra;
            string baseName = (et.Name ?? "Toposolid");
            // The type may already be grown - strip the marker so an over-deep type does not
            // breed names that grow by another metre on every pass
            int mark = baseName.IndexOf(" (Pelvatra deep");
            if (mark > 0) baseName = baseName.Substring(0, mark);
            string name = baseName + " (Pelvatra deep " + Math.Ceiling(grown).ToString() + " m)";
            ElementType tgt = null;
            // An existing type of the same runtime class with exactly this name is reused;
            // otherwise the current type is duplicated under the name.
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsElementType().ToElements())
                if (e.GetType() == et.GetType() && e.Name == name) { tgt = e as ElementType; break; }
            if (tgt == null) tgt = et.Duplicate(name);
            object tcs = tgt.GetType().GetMethod("GetCompoundStructure", Type.EmptyTypes).Invoke(tgt, null);
            // The width is set in whole metres, converted to feet.
            tcs.GetType().GetMethod("SetLayerWidth").Invoke(tcs, new object[] { vli, Math.Ceiling(grown) * Ft });
            tgt.GetType().GetMethod("SetCompoundStructure").Invoke(tgt, new object[] { tcs });
            topo.ChangeTypeId(tgt.Id);
            doc.Regenerate();
            BoundingBoxXYZ b2 = topo.get_BoundingBox(null);
            double zbNew = b2 != null ? b2.Min.Z / Ft : zb;
            // The reach is computed again from the new bottom. If the box cannot be read, the old
            // bottom is used.
            double allowed = zbNew + pad + 0.150;
            Log.Write("topo depth: the terrain's type is now \"" + name + "\" (bottom " + zb.ToString("0.00") +
                      " -> " + zbNew.ToString("0.00") + " m, the work needs " + zNeedM.ToString("0.00") + " m)");
            return allowed;
        } catch (Exception e) { Log.Write("topo depth: " + SiteFetch.Deep(e)); return floor; }
    }

    /// <summary>
    /// Creates a new terrain from TopoModel's points, de-duplicated to the centimetre, then
    /// rebuilds walls and slabs, saves the settings on the new element and deletes the old one. The
    /// kind follows p.TopoKind, and the Create method is found on the old terrain's type, so a null
    /// oldTopo throws.
    /// </summary>
    static Element Rebuild(Document doc, Element oldTopo, TopoParameters p) {
        List<P3> pts = TopoModel.Points(p);
        if (pts.Count < 3) throw new InvalidOperationException("Not enough terrain points.");
        List<XYZ> ft = new List<XYZ>(pts.Count);
        HashSet<long> seen = new HashSet<long>();
        foreach (P3 q in pts) {
            // The same key scheme as XYKey: x times 100 equals x divided by 0.01. The first point
            // in a cell wins.
            long k = ((long)Math.Round(q.X * 100) << 32) ^ (uint)(int)Math.Round(q.Y * 100);
            if (!seen.Add(k)) continue;
            ft.Add(new XYZ(q.X * Ft, q.Y * Ft, q.Z * Ft));
        }
        Element created = null;
        if (p.TopoKind == "Solid") {
            // Toposolid.Create(Document, IList<CurveLoop> boundaries, IList<XYZ>, ElementId, ElementId)
            Type tt = oldTopo?.GetType();
            MethodInfo m = null;
            if (tt != null)
                foreach (MethodInfo mi in tt.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    if (mi.Name == "Create") { ParameterInfo[] ps = mi.GetParameters(); if (ps.Length == 5 && ps[2].ParameterType.IsGenericType) { m = mi; break; } }
            if (m == null) throw new InvalidOperationException("This Revit version cannot rebuild the Toposolid from the API.");
            List<CurveLoop> loops = new List<CurveLoop>();
            // The outline is the rebuilt terrain's OWN shape - not the sampled grid's rectangle
            foreach (double[] loop in p.Boundary) {
                CurveLoop cl = new CurveLoop();
                List<XYZ> ring = new List<XYZ>();
                for (int i = 0; i + 1 < loop.Length; i += 2) {
                    XYZ v = new XYZ(loop[i] * Ft, loop[i + 1] * Ft, 0.0);
                    // Consecutive points within 0.01 ft are merged, and a closing point equal to
                    // the first is dropped, so each curve loop closes on its own first point.
                    if (ring.Count == 0 || ring[ring.Count - 1].DistanceTo(v) > 0.01) ring.Add(v);
                }
                if (ring.Count > 2 && ring[0].DistanceTo(ring[ring.Count - 1]) < 0.01) ring.RemoveAt(ring.Count - 1);
                for (int i = 0; i < ring.Count; i++) cl.Append(Line.CreateBound(ring[i], ring[(i + 1) % ring.Count]));
                loops.Add(cl);
            }
            // Only points well inside the outline are passed on
            List<XYZ> gen = new List<XYZ>();
            List<List<Pt2>> outline = new List<List<Pt2>>();
            foreach (double[] loop in p.Boundary) {
                List<Pt2> poly = new List<Pt2>();
                for (int i = 0; i + 1 < loop.Length; i += 2) poly.Add(new Pt2(loop[i], loop[i + 1]));
                outline.Add(poly);
            }
            foreach (XYZ v in ft)
                if (HeightField.SignedDistance(outline, v.X / Ft, v.Y / Ft) > 0.05) gen.Add(v);
            // Sample stored these ids. long.Parse throws when they were never set.
            ElementId typeId = RevitCompat.Id(long.Parse(p.TypeId));
            ElementId lvlId = RevitCompat.Id(long.Parse(p.LevelId));
            created = (Element)m.Invoke(null, new object[] { doc, loops, gen, typeId, lvlId });
        } else {
            // TopographySurface.Create(Document, IList<XYZ>)
            Type tt = oldTopo?.GetType();
            MethodInfo m = tt?.GetMethod("Create", new Type[] { typeof(Document), typeof(System.Collections.Generic.IList<XYZ>) });
            if (m == null) throw new InvalidOperationException("This Revit version cannot rebuild the Toposurface from the API.");
            created = (Element)m.Invoke(null, new object[] { doc, ft });
        }
        if (created == null) throw new InvalidOperationException("Revit did not make the graded terrain.");
        // Retaining walls and basement elements are rebuilt and the settings saved on the new
        // terrain before the old one is deleted
        List<TopoSite> sites = TopoModel.Sites(p);
        RetainingWalls(doc, p, sites);
        BasementElements(doc, p, sites);
        SettingsStore.Save(created, new PelvatraRecord { Kind = Kind, Settings = SettingsStore.Serialize(p), WallId = p.Group });
        // A failed delete is ignored, leaving both terrains in the model.
        if (oldTopo != null && oldTopo.IsValidObject) { try { doc.Delete(oldTopo.Id); } catch { } }
        known = null;
        return created;
    }

    // Retaining walls along the graded sites; the previous build's walls are deleted first
    static void RetainingWalls(Document doc, TopoParameters p, List<TopoSite> sites) {
        foreach (string id in p.WallIds) {
            try { Element e = doc.GetElement(id); if (e != null) doc.Delete(e.Id); } catch { }
        }
        p.WallIds = new List<string>();
        // With Edge not 1 or walls turned off, the old walls are still removed and none are built.
        if (p.Edge != 1 || !p.Walls) return;          // edges are wanted, and retaining walls on them
        List<double[]> runs = TopoModel.RetainingWalls(p, sites);
        if (runs.Count == 0) return;
        if (runs.Count > 600) runs = runs.GetRange(0, 600);
        // A basic wall type, preferring a retaining, foundation or concrete one, on the lowest level
        WallType wt = null;
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(WallType)).ToElements()) {
            WallType t = e as WallType;
            if (t == null || t.Kind != WallKind.Basic) continue;
            if (wt == null) wt = t;
            string n = (t.Name ?? "").ToLowerInvariant();
            // The first basic type is the default. The first whose lower-cased name contains one
            // of these words replaces it and ends the search.
            if (n.Contains("retain") || n.Contains("foundation") || n.Contains("concrete")) { wt = t; break; }
        }
        Level lvl = null;
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements()) {
            Level l = e as Level;
            if (l != null && (lvl == null || l.ProjectElevation < lvl.ProjectElevation)) lvl = l;
        }
        if (wt == null || lvl == null) return;
        foreach (double[] r in runs) {
            try {
                XYZ a = new XYZ(r[0] * Ft, r[1] * Ft, lvl.ProjectElevation), b = new XYZ(r[2] * Ft, r[3] * Ft, lvl.ProjectElevation);
                if (a.DistanceTo(b) < 0.3) continue;
                // The curve sits at the level's elevation and the offset lifts the base to r[4].
                // The two flags are not flipped and structural.
                Wall w = Wall.Create(doc, Line.CreateBound(a, b), wt.Id, lvl.Id, Math.Max(0.3, r[5] - r[4]) * Ft,
                    r[4] * Ft - lvl.ProjectElevation, false, true);
                if (w != null) p.WallIds.Add(w.UniqueId);
            } catch (Exception e) { Log.Write("retaining wall: " + e.Message); }
        }
    }

    // Basement walls and floor slabs as real wall and floor elements for each site; their ids are
    // kept so a re-grade replaces them.
    static void BasementElements(Document doc, TopoParameters p, List<TopoSite> sites) {
        // Deletes the previous build's elements, then builds one basement wall per run from
        // TopoModel and floor slabs for each site, all on the lowest level. The ids are saved in
        // p. Nothing is built unless Basements is positive and BasementBuild is on.
        if (p.BasementIds == null) p.BasementIds = new List<string>();
        // Drop last build's, so a re-grade does not stack a second stack of slabs
        foreach (string id in p.BasementIds) {
            try { Element e = doc.GetElement(id); if (e != null) doc.Delete(e.Id); } catch { }
        }
        p.BasementIds = new List<string>();
        if (p.Basements <= 0 || !p.BasementBuild) return;
        // A basic wall type, preferring a retaining, foundation, basement or concrete one
        WallType wt = null;
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(WallType)).ToElements()) {
            WallType t = e as WallType;
            if (t == null || t.Kind != WallKind.Basic) continue;
            if (wt == null) wt = t;
            string n = (t.Name ?? "").ToLowerInvariant();
            if (n.Contains("retain") || n.Contains("foundation") || n.Contains("basement") || n.Contains("concrete")) { wt = t; break; }
        }
        Level lvl = null;                          // the lowest level
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements()) {
            Level l = e as Level;
            if (l != null && (lvl == null || l.ProjectElevation < lvl.ProjectElevation)) lvl = l;
        }
        if (lvl == null) return;
        // Wall runs use the same layout as retaining walls, with a 0.5 m minimum height. Without a
        // basic wall type, no walls are built but slabs still are.
        if (wt != null) foreach (double[] r in TopoModel.BasementWalls(p, sites)) {
            try {
                XYZ a = new XYZ(r[0] * Ft, r[1] * Ft, lvl.ProjectElevation), b = new XYZ(r[2] * Ft, r[3] * Ft, lvl.ProjectElevation);
                if (a.DistanceTo(b) < 0.3) continue;
                Wall w = Wall.Create(doc, Line.CreateBound(a, b), wt.Id, lvl.Id, Math.Max(0.5, r[5] - r[4]) * Ft,
                    r[4] * Ft - lvl.ProjectElevation, false, true);
                if (w != null) p.BasementIds.Add(w.UniqueId);
            } catch (Exception e) { Log.Write("basement wall: " + e.Message); }
        }
        // Basement floor slabs under each site footprint - the project's own floor type; the top one sits
        // under the ground floor, the rest are the basement levels, stacked below it.
        ElementId flType = MassWalls.FloorTypeFor(doc);
        BuiltInParameter? flLvlOff = MassWalls.Bip("FLOOR_HEIGHTABOVELEVEL_PARAM");
        if (flType == null) return;
        foreach (TopoSite s in sites) {
            try {
                List<Pt2> ring = new List<Pt2>(s.Loop);
                // The ring is turned counter-clockwise (positive signed area) before the curve
                // loop is built.
                if (SketchModel.SignedArea(ring) < 0) ring.Reverse();
                List<double> tops = new List<double>();
                // One slab top per basement: the first at the site bottom plus the slab thickness
                // (at least 0.1 m), the rest at Ffl - k·step with step at least 2.4 m. Example: 3
                // basements, Ffl 100 and BasementH 3 give tops at Bottom + T, 97 and 94.
                tops.Add(s.Bottom + Math.Max(0.1, p.SlabT));                               // the top slab, under the ground floor
                double step = Math.Max(2.4, p.BasementH);
                for (int k = 1; k < p.Basements; k++) tops.Add(s.Ffl - k * step);          // the slabs covering each lower level
                foreach (double top in tops) {
                    CurveLoop cl = new CurveLoop();
                    for (int i = 0; i < ring.Count; i++) {
                        XYZ a = new XYZ(ring[i].X * Ft, ring[i].Y * Ft, lvl.ProjectElevation),
                            b2 = new XYZ(ring[(i + 1) % ring.Count].X * Ft, ring[(i + 1) % ring.Count].Y * Ft, lvl.ProjectElevation);
                        // Edges shorter than 0.003 ft are skipped.
                        if (a.DistanceTo(b2) > 0.003) cl.Append(Line.CreateBound(a, b2));
                    }
                    Element floor = RevitCompat.CreateFloor(doc, new List<CurveLoop> { cl }, flType, lvl.Id, lvl);
                    if (floor == null) continue;
                    Parameter p2 = flLvlOff.HasValue ? floor.get_Parameter(flLvlOff.Value) : null;
                    // The offset from the level puts the slab's top at the target height,
                    // converted to feet above the level.
                    if (p2 != null && !p2.IsReadOnly) p2.Set(top * Ft - lvl.ProjectElevation);
                    try {
                        BuiltInParameter comments;
                        if (RevitEnums.TryGet<BuiltInParameter>("ALL_MODEL_INSTANCE_COMMENTS", out comments))
                            floor.get_Parameter(comments)?.Set("Pelvatra basement slab");
                    } catch { }
                    p.BasementIds.Add(floor.UniqueId);
                }
            } catch (Exception e) { Log.Write("basement slab: " + (e.InnerException != null ? e.InnerException.Message : e.Message)); }
        }
    }

    /// <summary>
    /// Builds the pad-to-group map for doc, unless it is already built for the same document. It
    /// scans every terrain carrying a record of this kind, and for a pad listed twice the last
    /// record read wins. An exception leaves the map as far as it got.
    /// </summary>
    static void Index(Document doc) {
        if (known != null && knownDoc == doc) return;
        known = new Dictionary<string, string>();
        knownDoc = doc;
        try {
            ElementFilter f = SettingsStore.HasRecordFilter();
            if (f == null) return;
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(f).ToElements()) {
                if (!IsTopo(e)) continue;
                PelvatraRecord rec = SettingsStore.Load(e);
                if (rec == null || rec.Kind != Kind) continue;
                TopoParameters p = SettingsStore.Deserialize<TopoParameters>(rec.Settings);
                if (p == null) continue;
                foreach (TopoPad pad in p.Pads) known[pad.ElementId] = rec.WallId;
            }
        } catch { }
    }

    /// <summary>
    /// Queues the group of a recorded pad element. Elements no record lists are ignored.
    /// </summary>
    public static void Changed(Document doc, Element e) {
        if (e == null) return;
        Index(doc);
        string g;
        if (known.TryGetValue(e.UniqueId, out g)) pending.Add(g);
    }

    public static void Flush(Document doc) {
        // A copy is taken and the set cleared first, so groups can be queued while these refresh.
        // A failing group is logged and the rest still run.
        List<string> todo = new List<string>(pending);
        pending.Clear();
        foreach (string g in todo) {
            try { Refresh(doc, g); } catch (Exception e) { Log.Write("topo refresh: " + e.Message); }
        }
    }

    /// <summary>
    /// Returns the first terrain whose record is of this kind with this group id, or null.
    /// </summary>
    public static Element TopoOfGroup(Document doc, string group) {
        ElementFilter f = SettingsStore.HasRecordFilter();
        if (f == null) return null;
        foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(f).ToElements()) {
            if (!IsTopo(e)) continue;
            PelvatraRecord rec = SettingsStore.Load(e);
            if (rec != null && rec.Kind == Kind && rec.WallId == group) return e;
        }
        return null;
    }

    /// <summary>
    /// Re-runs Build from the settings saved on the group's terrain, in a transaction of its own.
    /// AutoUpdate.Suppress is raised for the duration and lowered in finally, even when the build
    /// throws.
    /// </summary>
    public static void Refresh(Document doc, string group) {
        Element topo = TopoOfGroup(doc, group);
        if (topo == null) return;
        PelvatraRecord rec = SettingsStore.Load(topo);
        TopoParameters p = SettingsStore.Deserialize<TopoParameters>(rec.Settings);
        if (p == null) return;
        AutoUpdate.Suppress++;
        try {
            using (Transaction t = new Transaction(doc, "Pelvatra - re-grade the terrain")) {
                Quiet.ApplyResolve(t);
                t.Start();
                string n;
                Build(doc, topo, p, out n);
                t.Commit();
            }
        } finally { AutoUpdate.Suppress--; }
    }
}
}
