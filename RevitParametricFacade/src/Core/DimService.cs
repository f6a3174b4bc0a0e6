/*
 * Reads a plan view into a Capture and then places Revit dimensions from it. Read turns straight
 * and curved walls, doors, windows, openings, curtain walls, grids, columns, stairs, modelled
 * items and rooms into a DimScene, in metres and in a frame turned by the main wall angle.
 * Alongside, Capture.Refs maps short keys to the Revit References behind each DimRef, and Extras
 * holds length and radius dimensions. Build hands the scene to DimModel.Rows, resolves each row's
 * keys through Refs and draws the lines back in feet at the level elevation. It then adds the
 * extras and the grid column dimensions. Each placed dimension is stamped with Kind, the
 * serialized settings and a group id, which GroupOf later matches.
 */
namespace RevitParametricFacade.Core {
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Selection;

    // Smart dimension strings: walls, doors and windows, curtain walls, grids,
    // stairs, furniture and rooms of a plan view become real Revit dimension
    // strings that follow the model, stamped with the settings they were made with.
    // Walls at an angle get a dimension of their own; curved walls and round
    // columns get a radial dimension where this Revit offers one.
    public static class DimService {
        /// <summary>
        /// Tag written into the record of every dimension this class places; GroupOf finds a
        /// group's dimensions by this value and the group id.
        /// </summary>
        public const string Kind = "Dims";
        /// <summary>
        /// Feet per metre. Revit lengths are in feet, so dividing by Ft gives metres for the scene
        /// and multiplying goes back. For example, 3.28084 ft / Ft = 1 m.
        /// </summary>
        const double Ft = 3.280839895013123;

        // A plan view: not a template, looking straight down or up.
        public static bool IsPlan(View v) {
            // A null view or a view template is rejected before its direction is read.
            if (v == null || v.IsTemplate) return false;
            // |Z| above 0.999 accepts both a plan looking down and a ceiling plan looking up,
            // within about 2.6 degrees of vertical. Any exception while reading the direction
            // counts as not a plan.
            try { XYZ d = v.ViewDirection; return d != null && System.Math.Abs(d.Z) > 0.999; }
            catch { return false; }
        }

        // The linear dimension types, names sorted.
        public static List<string> LinearTypes(Document doc) {
            // Collects names only, so Build later finds the type again by exact name.
            List<string> names = new List<string>();
            foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(DimensionType))) {
                var dt = e as DimensionType;
                try {
                    // Dimension types that are not linear, or that have no name, are skipped. So
                    // is any type whose properties throw.
                    if (dt == null || dt.StyleType != DimensionStyleType.Linear || string.IsNullOrEmpty(dt.Name)) continue;
                    // Several types with one name appear once, so the list holds unique names.
                    if (!names.Contains(dt.Name)) names.Add(dt.Name);
                } catch { }
            }
            // Ordinal and case-insensitive, so "a" and "A" sort together. Build's own lookup
            // compares names case-sensitively.
            names.Sort(System.StringComparer.OrdinalIgnoreCase);
            return names;
        }

        // Half the width of a door or window.
        public static double OpeningHalf(FamilyInstance fi) { return Width(fi) / 2.0; }

        // A reference of the family's symbol geometry, turned into one of the placed instance.
        public static Reference AsInstanceRef(FamilyInstance fi, Reference r) { return InstanceRef(fi, r); }

        // What was read from the view: the scene model, its references by key, the linear dimension types and the extra dimensions.
        public class Capture {
            /// <summary>
            /// Every coordinate in the scene is in metres, in the frame rotated by Scene.Angle.
            /// </summary>
            public DimScene Scene = new DimScene();
            /// <summary>
            /// Keyed by DimRef.Key. A row reference whose key is missing here is dropped silently
            /// when Build assembles the ReferenceArray.
            /// </summary>
            public Dictionary<string, Reference> Refs = new Dictionary<string, Reference>();
            /// <summary>
            /// Filled by LinearTypes during Read, for the caller to offer as dimension type
            /// choices.
            /// </summary>
            public List<string> Types = new List<string>();
            /// <summary>
            /// Placed by Extras only when the Curves setting is on and the mode is not Rooms.
            /// </summary>
            public List<Extra> Extras = new List<Extra>();
            /// <summary>
            /// Elevation in feet of the view's level, 0 when the view has none. Every dimension
            /// line in Build, Extras and GridColumns is drawn at this height.
            /// </summary>
            public double Z;
        }

        // A dimension the scene model cannot carry: the length of a wall at an
        // angle ("len") or the radius of a curved wall or a round column ("rad").
        public class Extra {
            /// <summary>
            /// "len" uses A, B, P0, P1 and Out. "rad" uses A (possibly null), Center, P0 (the arc
            /// midpoint) and Host. Points are model coordinates in feet.
            /// </summary>
            public string Kind; public Reference A, B; public XYZ P0, P1, Out, Center;
            /// <summary>
            /// Null for round columns; Extras then looks the host up from A's element id.
            /// </summary>
            public Wall Host; // the wall the face belongs to
        }

        // A face: position along one (rotated) axis, extent along the other.
        class F {
            /// <summary>
            /// 0 means the face normal runs along frame X, so C is an X position and Lo/Hi lie
            /// along Y. 1 is the reverse.
            /// </summary>
            public int Axis;
            /// <summary>
            /// C, Lo and Hi are metres in the frame. Area is the face area in square feet; it only
            /// picks the largest of coincident faces in Ends and drops small treads.
            /// </summary>
            public double C, Lo, Hi, Area;
            /// <summary>
            /// Either the face's own reference or, for faces reached through a family symbol, the
            /// reference converted onto the placed instance.
            /// </summary>
            public Reference R;
        }

        // A reference from the symbol geometry, turned into one on the instance `fi`.
        static Reference InstanceRef(FamilyInstance fi, Reference r) {
            // Any failure falls back to the symbol reference unchanged, so callers always get a
            // usable reference object.
            try {
                Document doc = fi.Document;
                // The symbol reference as a stable string in this document.
                string local = r.ConvertToStableRepresentation(doc);
                if (string.IsNullOrEmpty(local)) return r;
                // Prefixes the instance's UniqueId and ":0:INSTANCE:" to that string and parses
                // the result. If parsing returns null, the original reference is kept.
                return Reference.ParseFromStableRepresentation(doc, fi.UniqueId + ":0:INSTANCE:" + local) ?? r;
            } catch { return r; }
        }

        // Opening width from its parameter, 0.9 m as last resort.
        static double Width(FamilyInstance fi) {
            // Names are tried in this order, instance parameter before type parameter for each
            // name, and the first positive value wins. So an instance "Width" beats a type
            // "Width", but a type "Width" beats an instance "Rough Width".
            foreach (string name in new[] { "Width", "Rough Width", "Breite", "Largeur", "Ancho" }) {
                // Exceptions from a parameter that is not a number are swallowed and the search
                // goes on.
                try { Parameter p = fi.LookupParameter(name); if (p != null && p.AsDouble() > 0) return p.AsDouble(); } catch { }
                try { Parameter p = fi.Symbol != null ? fi.Symbol.LookupParameter(name) : null; if (p != null && p.AsDouble() > 0) return p.AsDouble(); } catch { }
            }
            // 0.9 × Ft, returned in feet like the parameter values it stands in for.
            return 2.9527559055118107;
        }

        // An angle brought into [0, 2 pi).
        static double Norm(double x) {
            while (x < 0) x += 2 * Math.PI;
            while (x >= 2 * Math.PI) x -= 2 * Math.PI;
            // Example: -π/2 gets 2π added once and becomes 3π/2; 7π loses 2π three times and
            // becomes π.
            return x;
        }

        // The message of a reflected call's real exception.
        static string IOE(Exception ex) { return (ex.InnerException ?? ex).Message; }

        // ---------------- reading the view ----------------

        public static Capture Read(Document doc, View view, ICollection<ElementId> selected) {
            // Read fills the Capture in a fixed order. Walls and holes come first, because doors,
            // jambs and rooms look them up through wallIndex, holes and rowsByWall.
            Capture cap = new Capture();
            DimScene sc = cap.Scene;
            // Scale is kept at least 1, so the paper-to-model offsets derived from it in Build are
            // never zero.
            try { sc.Scale = System.Math.Max(1, view.Scale); } catch { }
            // A view without a generating level leaves Z at 0.
            try { cap.Z = view.GenLevel != null ? view.GenLevel.ProjectElevation : 0; } catch { }
            cap.Types = LinearTypes(doc);

            // Straight walls of the view: the picked ones, and all of them.
            List<Wall> ws = new List<Wall>();
            List<Wall> whole = new List<Wall>();   // every straight wall of the view, whatever is picked
            // This list ignores the selection. It is the neighbour set for the free-end test and
            // for the curtain-wall-in-basic-wall test. Only walls located by a straight Line are
            // taken, so later casts to Line on these walls hold.
            foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Wall)))
                if (e is Wall && ((Wall)e).Location is LocationCurve && ((LocationCurve)((Wall)e).Location).Curve is Line) whole.Add((Wall)e);
            // ws honours the selection: a null or empty selection means every wall of the view.
            foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Wall))) {
                Wall w = e as Wall; if (w == null) continue;
                if (selected != null && selected.Count > 0 && !selected.Contains(w.Id)) continue;
                var lc = w.Location as LocationCurve; if (lc == null || !(lc.Curve is Line)) continue;
                ws.Add(w);
            }
            // Endpoints in model feet, one [ax, ay, bx, by] per selected straight wall.
            List<double[]> dirs = new List<double[]>();
            foreach (Wall w in ws) {
                Curve cv = ((LocationCurve)w.Location).Curve;
                XYZ a = cv.GetEndPoint(0), b = cv.GetEndPoint(1);
                dirs.Add(new double[] { a.X, a.Y, b.X, b.Y });
            }
            // The angle found here sets the frame for every ToFrame and FromFrame call in this
            // class, including Build's.
            sc.Angle = DimModel.MainAngle(dirs);
            double ang = sc.Angle;

            // Curved walls: a radial dimension on the outer face (placed in Extras) and an arc in the scene.
            foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Wall))) {
                Wall w = e as Wall; if (w == null) continue;
                if (selected != null && selected.Count > 0 && !selected.Contains(w.Id)) continue;
                var lc = w.Location as LocationCurve;
                Arc arc = lc != null ? lc.Curve as Arc : null;
                if (arc == null) continue;
                try {
                    // Outer face, the inner one when there is none.
                    IList<Reference> sides = null;
                    // Exterior side faces are tried first. Interior ones are used when that call
                    // fails or returns nothing.
                    try { sides = HostObjectUtils.GetSideFaces(w, ShellLayerType.Exterior); } catch { }
                    if (sides == null || sides.Count == 0) try { sides = HostObjectUtils.GetSideFaces(w, ShellLayerType.Interior); } catch { }
                    // The arc's midpoint by normalized parameter 0.5; Extras later places the
                    // radial dimension near it.
                    XYZ mid = arc.Evaluate(0.5, true);
                    // A is the first side face, or null when the wall gives none. Extras can still
                    // try arc edges of the host found around Center.
                    cap.Extras.Add(new Extra { Kind = "rad", A = (sides != null && sides.Count > 0) ? sides[0] : null, Center = arc.Center, P0 = mid, Host = w });

                    // The centre is moved into the frame so the arc's angles are measured in the
                    // same turned axes as the rest of the scene.
                    Pt2 fc = DimModel.ToFrame(ang, arc.Center.X / Ft, arc.Center.Y / Ft);
                    // Angle of a model point about the arc centre, measured in the frame.
                    Func<XYZ, double> Ang = q => { Pt2 fp = DimModel.ToFrame(ang, q.X / Ft, q.Y / Ft); return Math.Atan2(fp.Y - fc.Y, fp.X - fc.X); };
                    double a1 = Ang(arc.GetEndPoint(0)), am = Ang(mid), a2 = Ang(arc.GetEndPoint(1));
                    // Sweep from start to end counter-clockwise, in [0, 2π).
                    double span = Norm(a2 - a1);
                    // If the midpoint is not inside that sweep, the arc runs clockwise and the
                    // span turns negative. Example: a1 = 0, a2 = π/2 and am = π give span π/2 with
                    // Norm(am − a1) = π > π/2, so span becomes π/2 − 2π = −3π/2.
                    if (Norm(am - a1) > span) span -= 2 * Math.PI;
                    // A zero sweep is taken as a closed circle.
                    if (Math.Abs(span) < 1e-6) span = 2 * Math.PI;
                    // Arc record: centre x, centre y, radius in m, start angle, signed span and
                    // wall thickness in m.
                    sc.Arcs.Add(new double[] { fc.X, fc.Y, arc.Radius / Ft, a1, span, w.Width / Ft });
                } catch (System.Exception ex) { Log.Write("dims: curved wall: " + ex.Message); }
            }

            // Round columns: a radial dimension and a circle in the scene.
            foreach (string cn in new[] { "OST_Columns", "OST_StructuralColumns" }) {
                // Category names that RevitEnums.Cat cannot resolve are skipped.
                BuiltInCategory cat; try { cat = RevitEnums.Cat(cn); } catch { continue; }
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(cat).WhereElementIsNotElementType()) {
                    if (selected != null && selected.Count > 0 && !selected.Contains(e.Id)) continue;
                    // A failing column is logged and the other columns are still read.
                    try { RoundColumn(e, ang, cap); } catch (System.Exception ex) { Log.Write("dims: round column: " + ex.Message); }
                }
            }

            // Holes in the walls: doors and windows with their opening centres.
            Dictionary<string, int> wallIndex = new Dictionary<string, int>();
            // Wall UniqueId to the DimRefs read on that wall. Room boundaries pick their faces
            // from these lists.
            Dictionary<string, List<DimRef>> rowsByWall = new Dictionary<string, List<DimRef>>();
            // Wall index to the positions along the wall of the jamb faces found there.
            Dictionary<int, List<double>> holesByWall = new Dictionary<int, List<double>>();
            Dictionary<string, List<double[]>> holes = new Dictionary<string, List<double[]>>();   // host id -> [cx, cy, half]
            // A null host is ignored. The point is converted to metres in model axes, not yet
            // turned into the frame.
            Action<Element, XYZ, double> reg = (host, p0, half) => {
                if (host == null) return;
                List<double[]> l; if (!holes.TryGetValue(host.UniqueId, out l)) holes[host.UniqueId] = l = new List<double[]>();
                l.Add(new double[] { p0.X / Ft, p0.Y / Ft, half });
            };
            foreach (BuiltInCategory cat in new[] { RevitEnums.Doors, RevitEnums.Windows }) {
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(cat).WhereElementIsNotElementType()) {
                    var fi = e as FamilyInstance; var lp = fi != null ? fi.Location as LocationPoint : null;
                    if (fi == null || fi.Host == null || lp == null) continue;
                    // Half the opening width in metres. Jambs are searched within this half width
                    // plus a margin.
                    reg(fi.Host, lp.Point, Width(fi) / Ft / 2);
                }
            }
            // Openings without a door or window element.
            try {
                // This collector is not limited to the view, so openings anywhere in the document
                // register holes. Only holes on walls read below are used.
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Opening))) {
                    var op = e as Opening; var bb = e != null ? e.get_BoundingBox(null) : null;
                    if (op == null || op.Host == null || bb == null) continue;
                    // The centre of the opening's bounding box.
                    XYZ c = bb.Min.Add(bb.Max).Multiply(0.5);
                    // The half size is half the larger plan extent of the box, whichever way the
                    // wall runs.
                    reg(op.Host, c, Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) / Ft / 2);
                }
            } catch { }

            // A curtain wall set into a basic wall on the same line: the basic wall gets a hole of the curtain wall's length.
            foreach (Wall cw in whole) {
                // A curtain grid marks a curtain wall. A wall whose grid cannot be read counts as
                // a basic wall.
                CurtainGrid cg = null; try { cg = cw.CurtainGrid; } catch { }
                if (cg == null) continue;
                Line cl = ((LocationCurve)cw.Location).Curve as Line;
                if (cl == null) continue;
                XYZ e0 = cl.GetEndPoint(0), e1 = cl.GetEndPoint(1), ed = e1.Subtract(e0);
                double wl = Math.Sqrt(ed.X * ed.X + ed.Y * ed.Y);
                if (wl < 1e-6) continue;
                // Unit direction of the curtain wall in the model plane.
                double ux = ed.X / wl, uy = ed.Y / wl;
                foreach (Wall o in whole) {
                    // The curtain wall itself and other curtain walls are not candidates for its
                    // host.
                    if (RevitCompat.Same(o.Id, cw.Id)) continue;
                    CurtainGrid og = null; try { og = o.CurtainGrid; } catch { }
                    if (og != null) continue;
                    // Every wall in whole has a Line location, so this cast succeeds.
                    Line ol = ((LocationCurve)o.Location).Curve as Line;
                    XYZ o0 = ol.GetEndPoint(0), o1 = ol.GetEndPoint(1), od = o1.Subtract(o0);
                    double olen = Math.Sqrt(od.X * od.X + od.Y * od.Y);
                    if (olen < 1e-6) continue;
                    // Cross product of the two directions over o's length gives the sine of their
                    // angle. 0.01 is about 0.57 degrees.
                    if (Math.Abs((od.X * uy - od.Y * ux) / olen) > 0.01) continue;                  // not parallel
                    // Distance in feet of the curtain wall's start from o's line. It must be
                    // within half of o's width plus 0.1 ft.
                    if (Math.Abs((e0.X - o0.X) * uy - (e0.Y - o0.Y) * ux) > o.Width / 2 + 0.1) continue;   // not on the same line
                    // o's endpoints projected onto the curtain wall's direction, in feet from its
                    // start point.
                    double t0 = (o0.X - e0.X) * ux + (o0.Y - e0.Y) * uy, t1 = (o1.X - e0.X) * ux + (o1.Y - e0.Y) * uy;
                    double from = Math.Max(0, Math.Min(t0, t1));
                    // The overlap is clipped to the curtain wall's own length and must cover at
                    // least 80% of it. Example: wl = 10; o from −2 to 7 gives 7 − 0 = 7 < 8, so it
                    // is skipped; o from −2 to 12 gives 10, so it is registered.
                    if (Math.Min(wl, Math.Max(t0, t1)) - from < wl * 0.8) continue;
                    // The hole is centred on the curtain wall's midpoint, and its half size is
                    // half the curtain wall's length in metres.
                    reg(o, e0.Add(e1).Multiply(0.5), wl / Ft / 2);
                    Log.Write("dims: curtain wall in a basic wall, " + (wl / Ft).ToString("0.00") + " m");
                }
            }

            // Walls: side faces, free end faces and the jambs of their holes.
            int key = 0;
            foreach (Wall w in ws) {
                Curve cv = ((LocationCurve)w.Location).Curve;
                XYZ a = cv.GetEndPoint(0), b = cv.GetEndPoint(1);
                // Both wall ends moved into the frame, in metres.
                Pt2 pa = DimModel.ToFrame(ang, a.X / Ft, a.Y / Ft), pb = DimModel.ToFrame(ang, b.X / Ft, b.Y / Ft);
                DimWall dw = new DimWall { Ax = pa.X, Ay = pa.Y, Bx = pb.X, By = pb.Y, Thick = w.Width / Ft, Id = w.UniqueId };
                // A wall of near zero length is left out of the scene altogether.
                double dx = pb.X - pa.X, dy = pb.Y - pa.Y, len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-6) continue;
                // 0 when the wall runs along frame X, 1 along frame Y, −1 otherwise. The 0.002
                // limit on the cosine is about 0.11 degrees.
                dw.Along = Math.Abs(dy / len) < 0.002 ? 0 : (Math.Abs(dx / len) < 0.002 ? 1 : -1);
                int wi = sc.Walls.Count;
                sc.Walls.Add(dw);
                // Recorded before any faces are read, so doors in a wall with no faces still find
                // its row.
                wallIndex[w.UniqueId] = wi;
                CurtainGrid cg = null; try { cg = w.CurtainGrid; } catch { }

                if (cg != null) {
                    // Curtain walls are given at least 5 cm of thickness in the scene.
                    dw.Thick = Math.Max(0.05, dw.Thick);
                    List<DimRef> cr = new List<DimRef>();
                    // Only curtain walls on a main axis get references; an angled one ends up with
                    // an empty list.
                    if (dw.Along >= 0) CurtainRefs(doc, w, cg, dw, wi, ang, cap, cr, ref key);
                    // The list is registered even when empty, so room segments on curtain walls
                    // can find no faces and be skipped.
                    rowsByWall[w.UniqueId] = cr;
                    // A curtain wall makes a scene item only with at least two references to
                    // measure between.
                    if (cr.Count >= 2) {
                        DimItem it = new DimItem { Kind = "Curtain", Name = "Curtain wall", Along = dw.Along, At = dw.At };
                        it.Faces.AddRange(cr);
                        // The item's box is the wall's own span, lying on its At line.
                        if (dw.Along == 0) { it.X0 = dw.Lo; it.X1 = dw.Hi; it.Y0 = it.Y1 = dw.At; }
                        else { it.Y0 = dw.Lo; it.Y1 = dw.Hi; it.X0 = it.X1 = dw.At; }
                        sc.Items.Add(it);
                    }
                    Log.Write("dims curtain wall " + wi + ": (" + pa.X.ToString("0.000") + ", " + pa.Y.ToString("0.000") + ") -> ("
                        + pb.X.ToString("0.000") + ", " + pb.Y.ToString("0.000") + ") " + cr.Count + " references");
                    // Curtain walls skip side faces, end faces and jambs; their references come
                    // only from CurtainRefs.
                    continue;
                }

                // An angled wall gets a length dimension through Angled. It stays in sc.Walls,
                // with an empty face list.
                if (dw.Along < 0) Angled(w, cap);
                List<DimRef> faces = new List<DimRef>();
                if (dw.Along >= 0) {
                    // Exterior faces are read before interior ones, so their keys come first.
                    foreach (ShellLayerType sl in new[] { ShellLayerType.Exterior, ShellLayerType.Interior }) {
                        IList<Reference> sides = null; try { sides = HostObjectUtils.GetSideFaces(w, sl); } catch { }
                        if (sides == null) continue;
                        foreach (Reference r in sides) {
                            PlanarFace pf = null; try { pf = w.GetGeometryObjectFromReference(r) as PlanarFace; } catch { }
                            if (pf == null) continue;
                            Pt2 n = DimModel.ToFrame(ang, pf.FaceNormal.X, pf.FaceNormal.Y);
                            Pt2 o = DimModel.ToFrame(ang, pf.Origin.X / Ft, pf.Origin.Y / Ft);
                            // A side face counts only when its normal lies along a frame axis
                            // within 0.999. On a wall along X the side faces get axis 1.
                            int axis = Math.Abs(n.X) > 0.999 ? 0 : (Math.Abs(n.Y) > 0.999 ? 1 : -1);
                            if (axis < 0) continue;
                            string k = "f" + (key++);
                            // The face's extent runs one wall thickness past each wall end, which
                            // covers the corners where walls meet.
                            DimRef d = new DimRef { Key = k, Axis = axis, C = axis == 0 ? o.X : o.Y, Lo = dw.Lo - dw.Thick, Hi = dw.Hi + dw.Thick, Kind = "Face", Wall = wi };
                            sc.Refs.Add(d); faces.Add(d);
                            // The Revit reference is stored under the same key the scene uses.
                            cap.Refs[k] = r;
                        }
                    }
                }
                // Only side faces are in the list at this point; free end faces are appended to
                // the same list below.
                rowsByWall[w.UniqueId] = faces;

                // An end is free when no other wall touches it or stands just beyond it.
                bool[] free = new bool[2];
                // Worked example of the test below: for a wall 0.8 ft wide meeting a wall 1 ft
                // wide, the end is joined when the other wall's line is closer than 0.5 + 0.4 +
                // 0.05 = 0.95 ft to the end point.
                for (int end = 0; end < 2; end++) {
                    XYZ pe = cv.GetEndPoint(end);
                    free[end] = true;
                    XYZ outDir = cv.GetEndPoint(end).Subtract(cv.GetEndPoint(1 - end)).Normalize();
                    // A probe point just past the end, half the wall width plus 0.1 ft out along
                    // the wall. It catches a wall standing beyond a gap.
                    XYZ beyond = pe.Add(outDir.Multiply(w.Width / 2 + 0.1));
                    foreach (Wall o in whole) {
                        if (RevitCompat.Same(o.Id, w.Id)) continue;
                        Curve oc = ((LocationCurve)o.Location).Curve;
                        double d0 = double.MaxValue, d1 = double.MaxValue;
                        // If a distance cannot be computed it stays at MaxValue, and that
                        // neighbour counts as not touching.
                        try { d0 = oc.Distance(pe); d1 = oc.Distance(beyond); } catch { }
                        if (d0 < o.Width / 2 + w.Width / 2 + 0.05 || d1 < o.Width / 2 + 0.05) { free[end] = false; break; }
                    }
                }
                int endFaces = 0;
                // End faces are read only for walls on a main axis with at least one free end.
                if (dw.Along >= 0 && (free[0] || free[1])) {
                    try {
                        // Frame positions of the wall's two centreline ends along its own axis.
                        double c0 = dw.Along == 0 ? pa.X : pa.Y, c1 = dw.Along == 0 ? pb.X : pb.Y;
                        // References must be computed for the solid faces to carry them.
                        GeometryElement ge = w.get_Geometry(new Options { ComputeReferences = true });
                        if (ge != null) foreach (GeometryObject go in ge) {
                            Solid so = go as Solid; if (so == null || so.Faces == null) continue;
                            foreach (object fo in so.Faces) {
                                PlanarFace pf = fo as PlanarFace; if (pf == null || pf.Reference == null) continue;
                                Pt2 n = DimModel.ToFrame(ang, pf.FaceNormal.X, pf.FaceNormal.Y);
                                int axis = Math.Abs(n.X) > 0.999 ? 0 : (Math.Abs(n.Y) > 0.999 ? 1 : -1);
                                // Only faces whose normal runs along the wall, that is, faces
                                // across it, can be end faces.
                                if (axis != dw.Along) continue;
                                Pt2 o = DimModel.ToFrame(ang, pf.Origin.X / Ft, pf.Origin.Y / Ft);
                                double c = axis == 0 ? o.X : o.Y;
                                // A face within 0.08 m of a free end's position is taken as that
                                // end face. Faces at joined ends are ignored.
                                bool atStart = free[0] && Math.Abs(c - c0) < 0.08;
                                bool atEnd = free[1] && Math.Abs(c - c1) < 0.08;
                                if (!(atStart || atEnd)) continue;
                                string k = "e" + (key++);
                                endFaces++;
                                // The extent across is the wall thickness centred on the wall
                                // line.
                                DimRef d = new DimRef { Key = k, Axis = axis, C = c, Lo = dw.At - dw.Thick / 2, Hi = dw.At + dw.Thick / 2, Kind = "Face", Wall = wi };
                                sc.Refs.Add(d); faces.Add(d);
                                cap.Refs[k] = pf.Reference;
                            }
                        }
                    } catch (System.Exception ex) { Log.Write("dims: free wall ends: " + ex.Message); }
                }
                Log.Write("dims wall " + wi + ": (" + pa.X.ToString("0.000") + ", " + pa.Y.ToString("0.000") + ") -> ("
                    + pb.X.ToString("0.000") + ", " + pb.Y.ToString("0.000") + ") thick " + dw.Thick.ToString("0.000")
                    + " along " + dw.Along + " free " + free[0] + "/" + free[1] + " end faces " + endFaces + " side faces " + faces.Count);

                // Jamb faces: faces across the wall lying in one of its holes.
                List<double> jambs = holesByWall[wi] = new List<double>();
                List<double[]> hs; holes.TryGetValue(w.UniqueId, out hs);
                List<double[]> spans = new List<double[]>();
                if (hs != null) foreach (double[] h in hs) {
                    Pt2 hp = DimModel.ToFrame(ang, h[0], h[1]);
                    double hc = dw.Along == 0 ? hp.X : hp.Y;
                    // Each hole becomes a search span along the wall: centre ± (half width + 0.15
                    // m). Example: centre 4.00, half 0.45 gives 3.40 to 4.60.
                    spans.Add(new double[] { hc - h[2] - 0.15, hc + h[2] + 0.15 });
                }
                // Jamb faces are searched only on walls on a main axis that have at least one
                // hole.
                if (dw.Along >= 0 && spans.Count > 0) {
                    try {
                        GeometryElement ge = w.get_Geometry(new Options { ComputeReferences = true });
                        // A wall without geometry simply moves on to the next wall.
                        if (ge == null) continue;
                        foreach (GeometryObject go in ge) {
                            Solid so = go as Solid; if (so == null || so.Faces == null) continue;
                            foreach (object fo in so.Faces) {
                                PlanarFace pf = fo as PlanarFace; if (pf == null || pf.Reference == null) continue;
                                Pt2 n = DimModel.ToFrame(ang, pf.FaceNormal.X, pf.FaceNormal.Y);
                                int axis = Math.Abs(n.X) > 0.999 ? 0 : (Math.Abs(n.Y) > 0.999 ? 1 : -1);
                                if (axis != dw.Along) continue;
                                Pt2 o = DimModel.ToFrame(ang, pf.Origin.X / Ft, pf.Origin.Y / Ft);
                                double cpos = axis == 0 ? o.X : o.Y;
                                // Faces near the wall's ends are not jambs. Example: a thickness
                                // of 0.30 m leaves 0.6 × 0.30 + 0.02 = 0.20 m at each end.
                                double margin = dw.Thick * 0.6 + 0.02;
                                if (cpos < dw.Lo + margin || cpos > dw.Hi - margin) continue;
                                if (!spans.Exists(sp => cpos >= sp[0] && cpos <= sp[1])) continue;
                                // Faces within 5 mm of a jamb already taken are duplicates, such
                                // as the same plane split into several faces.
                                if (jambs.Exists(v => Math.Abs(v - cpos) < 0.005)) continue;
                                jambs.Add(cpos);
                                string k = "j" + (key++);
                                // A jamb is a point on the wall line (Lo = Hi = At), with no
                                // extent across.
                                sc.Refs.Add(new DimRef { Key = k, Axis = axis, C = cpos, Lo = dw.At, Hi = dw.At, Kind = "OpenJ", Wall = wi });
                                cap.Refs[k] = pf.Reference;
                            }
                        }
                    } catch (System.Exception ex) { Log.Write("dims: wall jambs: " + ex.Message); }
                }
            }
            int jambCount = 0;
            foreach (List<double> js in holesByWall.Values) jambCount += js.Count;

            // Doors and windows: centre, and their sides where the wall gives no jamb faces.
            int openings = 0;
            foreach (BuiltInCategory cat in new[] { RevitEnums.Doors, RevitEnums.Windows }) {
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(cat).WhereElementIsNotElementType()) {
                    FamilyInstance fi = e as FamilyInstance;
                    int wi;
                    if (fi == null || fi.Host == null || !wallIndex.TryGetValue(fi.Host.UniqueId, out wi)) continue;
                    DimWall dw = sc.Walls[wi];
                    if (dw.Along < 0) continue;
                    LocationPoint lp = fi.Location as LocationPoint;
                    if (lp == null) continue;
                    Pt2 pt = DimModel.ToFrame(ang, lp.Point.X / Ft, lp.Point.Y / Ft);
                    // The opening centre's position along its wall, in the frame.
                    double at = dw.Along == 0 ? pt.X : pt.Y;
                    double halfW = Width(fi) / Ft / 2;
                    List<double> js;
                    // Jamb faces within half width + 0.35 m of the centre mean the wall already
                    // measures the opening sides. Example: halfW 0.45 and a jamb at at + 0.45 lie
                    // within 0.80, so the opening gives only its centre.
                    bool jambed = holesByWall.TryGetValue(wi, out js) && js.Exists(v => Math.Abs(v - at) < halfW + 0.35);
                    openings++;
                    foreach (FamilyInstanceReferenceType rt in new[] { FamilyInstanceReferenceType.Left, FamilyInstanceReferenceType.Right, FamilyInstanceReferenceType.CenterLeftRight }) {
                        // A family without references of this type is skipped for that type only.
                        IList<Reference> refs = null; try { refs = fi.GetReferences(rt); } catch { }
                        if (refs == null || refs.Count == 0) continue;
                        string kind = rt == FamilyInstanceReferenceType.CenterLeftRight ? "OpenC" : (rt == FamilyInstanceReferenceType.Left ? "OpenL" : "OpenR");
                        if (jambed && kind != "OpenC") continue;
                        // The reference's position is derived from the centre and the parameter
                        // width, not read from the reference geometry.
                        double c = kind == "OpenC" ? at : (kind == "OpenL" ? at - halfW : at + halfW);
                        string k = "o" + (key++);
                        sc.Refs.Add(new DimRef { Key = k, Axis = dw.Along, C = c, Lo = dw.At, Hi = dw.At, Kind = kind, Wall = wi });
                        // Only the first reference of each type is used.
                        cap.Refs[k] = refs[0];
                    }
                }
            }
            Log.Write("dims: " + sc.Walls.Count + " walls, " + openings + " doors / windows, " + jambCount + " jamb faces");

            // Grid lines along the main axes.
            foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Grid))) {
                Grid gr = e as Grid;
                Line gl = gr != null ? gr.Curve as Line : null;
                if (gl == null) continue;
                XYZ a = gl.GetEndPoint(0), b = gl.GetEndPoint(1);
                Pt2 pa = DimModel.ToFrame(ang, a.X / Ft, a.Y / Ft), pb = DimModel.ToFrame(ang, b.X / Ft, b.Y / Ft);
                double dx = pb.X - pa.X, dy = pb.Y - pa.Y, len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-6) continue;
                // Here the axis follows the measured coordinate. A grid running along frame Y is
                // axis 0, at position x. Angled and curved grids are skipped.
                int axis = Math.Abs(dx / len) < 0.002 ? 0 : (Math.Abs(dy / len) < 0.002 ? 1 : -1);
                if (axis < 0) continue;
                string k = "g" + (key++);
                sc.Refs.Add(new DimRef { Key = k, Axis = axis, C = axis == 0 ? pa.X : pa.Y,
                    Lo = axis == 0 ? Math.Min(pa.Y, pb.Y) : Math.Min(pa.X, pb.X),
                    Hi = axis == 0 ? Math.Max(pa.Y, pb.Y) : Math.Max(pa.X, pb.X), Kind = "Grid" });
                // The reference is the grid element itself.
                cap.Refs[k] = new Reference(gr);
            }

            // A failure in items is logged. Walls, openings and grids read so far stay in the
            // capture.
            try { ReadItems(doc, view, ang, cap, ref key); } catch (System.Exception ex) { Log.Write("dims items: " + ex.Message); }

            // Rooms: each boundary segment on a wall takes the nearest face of that wall.
            SpatialElementBoundaryOptions bo = new SpatialElementBoundaryOptions();
            foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(SpatialElement))) {
                // Rooms with zero area are skipped.
                if (!(e is Room rm) || rm.Area <= 0) continue;
                IList<IList<BoundarySegment>> segs = null; try { segs = rm.GetBoundarySegments(bo); } catch { }
                if (segs == null || segs.Count == 0) continue;
                DimRoom row = new DimRoom { Name = rm.Name };
                // Boundary segments of every loop are read. Only the first loop's start points
                // form the room's Loop outline.
                for (int s = 0; s < segs.Count; s++) foreach (BoundarySegment seg in segs[s]) {
                    XYZ a = seg.GetCurve().GetEndPoint(0), b = seg.GetCurve().GetEndPoint(1);
                    Pt2 pa = DimModel.ToFrame(ang, a.X / Ft, a.Y / Ft), pb = DimModel.ToFrame(ang, b.X / Ft, b.Y / Ft);
                    if (s == 0) row.Loop.Add(pa);
                    Element we = doc.GetElement(seg.ElementId); List<DimRef> fl;
                    // Only segments on walls read above (selected straight walls, curtain walls
                    // included) can give a face.
                    if (we == null || !rowsByWall.TryGetValue(we.UniqueId, out fl)) continue;
                    double dx = pb.X - pa.X, dy = pb.Y - pa.Y, len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1e-6) continue;
                    // A segment running along frame Y is axis 0, measured in x, matching the
                    // DimRef convention.
                    int axis = Math.Abs(dx / len) < 0.002 ? 0 : (Math.Abs(dy / len) < 0.002 ? 1 : -1);
                    if (axis < 0) continue;
                    double at = axis == 0 ? (pa.X + pb.X) / 2 : (pa.Y + pb.Y) / 2;
                    DimRef best = null; double bd = double.MaxValue;
                    // The nearest face of that wall on the same axis wins. Example: faces at 3.00
                    // and 3.30 and a segment at 3.02 pick 3.00 at 0.02 m.
                    foreach (DimRef d3 in fl) if (d3.Axis == axis && Math.Abs(d3.C - at) < bd) { bd = Math.Abs(d3.C - at); best = d3; }
                    // More than 0.6 m away from the segment, no face of that wall belongs to it.
                    if (best == null || bd > 0.6) continue;
                    double lo = axis == 0 ? Math.Min(pa.Y, pb.Y) : Math.Min(pa.X, pb.X), hi = axis == 0 ? Math.Max(pa.Y, pb.Y) : Math.Max(pa.X, pb.X);
                    // Reusing the face's key makes Build place the wall face's reference, while
                    // the extent is the room segment's.
                    row.Faces.Add(new DimRef { Key = best.Key, Axis = axis, C = best.C, Lo = lo, Hi = hi, Kind = "Face", Wall = best.Wall });
                }
                // A room with fewer than two matched faces makes no row.
                if (row.Faces.Count < 2) continue;
                sc.Rooms.Add(row);
            }
            return cap;
        }

        // Faces of one element at fine detail, instance geometry walked through.
        static List<F> Faces(Element e, double ang) {
            List<F> o = new List<F>();
            GeometryElement ge = null;
            // Fine detail with references, so face references are available to dimension. A
            // failing read gives an empty list.
            try { ge = e.get_Geometry(new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine }); } catch { }
            // The instance is passed along so that faces found inside its symbol geometry carry
            // instance references.
            if (ge != null) Walk(ge, p => p, v => v, ang, o, 0, null, e as FamilyInstance);
            return o;
        }

        // Every vertical planar face with a reference that lies across one of the main axes:
        // axis, position, extent and area. Instances with their transform walked through.
        static void Walk(GeometryElement ge, Func<XYZ, XYZ> P, Func<XYZ, XYZ> V, double ang, List<F> o, int depth, Func<Reference, Reference> conv = null, FamilyInstance owner = null) {
            // Nesting deeper than three instance levels is not walked.
            if (ge == null || depth > 3) return;
            foreach (GeometryObject go in ge) {
                GeometryInstance gi = go as GeometryInstance;
                if (gi != null) {
                    Transform T = null; try { T = gi.Transform; } catch { }
                    if (T == null) continue;
                    // Points of the nested geometry go through this instance's transform and then
                    // through every outer one. The result is model coordinates.
                    Func<XYZ, XYZ> np = q => P(T.OfPoint(q));
                    Func<XYZ, XYZ> nv = q => V(T.OfVector(q));
                    GeometryElement sym = null; try { sym = gi.GetSymbolGeometry(); } catch { }
                    Func<Reference, Reference> nconv = conv;
                    // Only the outermost symbol level converts to the owner's instance. Deeper
                    // levels keep the conversion they inherited.
                    if (depth == 0 && owner != null) nconv = r => InstanceRef(owner, r);   // symbol references made the instance's: see InstanceRef
                    Walk(sym, np, nv, ang, o, depth + 1, nconv);
                    continue;
                }
                Solid so = go as Solid;
                if (so == null || so.Faces == null) continue;
                // Solids of zero volume are skipped. A solid whose volume cannot be read is kept.
                try { if (so.Volume <= 1e-9) continue; } catch { }
                foreach (Face f in so.Faces) {
                    PlanarFace pf = f as PlanarFace; if (pf == null || pf.Reference == null) continue;
                    // Only vertical faces count: the transformed normal may tilt at most 0.01 in
                    // Z.
                    XYZ nm = V(pf.FaceNormal); if (Math.Abs(nm.Z) > 0.01) continue;
                    Pt2 n = DimModel.ToFrame(ang, nm.X, nm.Y);
                    int axis = Math.Abs(n.X) > 0.999 ? 0 : (Math.Abs(n.Y) > 0.999 ? 1 : -1);
                    if (axis < 0) continue;
                    // The face origin in model coordinates, then in the frame, in metres.
                    Pt2 pz = DimModel.ToFrame(ang, P(pf.Origin).X / Ft, P(pf.Origin).Y / Ft);
                    // Extent along the face, from the start points of its edges.
                    double lo = double.MaxValue, hi = double.MinValue;
                    // The extent is the frame coordinate along the face: Y for axis 0, X for axis
                    // 1.
                    try { foreach (CurveLoop loop in f.GetEdgesAsCurveLoops()) foreach (Curve e in loop) { XYZ p = P(e.GetEndPoint(0)); Pt2 q = DimModel.ToFrame(ang, p.X / Ft, p.Y / Ft); double v = axis == 0 ? q.Y : q.X; lo = Math.Min(lo, v); hi = Math.Max(hi, v); } } catch { }
                    if (lo > hi) { double c = axis == 0 ? pz.Y : pz.X; hi = c; lo = c; }   // no edges read: at least the face position
                    double area = 0; try { area = f.Area; } catch { }
                    // The stored reference is converted when the face came from symbol geometry.
                    o.Add(new F { Axis = axis, C = axis == 0 ? pz.X : pz.Y, Lo = lo, Hi = hi, Area = area, R = conv != null ? conv(f.Reference) : f.Reference });
                }
            }
        }

        // First and last face along an axis, the largest where several lie at the same position.
        static List<F> Ends(List<F> fs, int axis) {
            // Faces on the other axis are ignored.
            List<F> part = fs.FindAll(f => f.Axis == axis);
            List<F> outer = new List<F>();
            if (part.Count == 0) return outer;
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (F f in part) { lo = Math.Min(lo, f.C); hi = Math.Max(hi, f.C); }
            F fl = null, fh = null;
            foreach (F f in part) {
                // Faces within 5 mm of the lowest or highest position compete, and the one with
                // the largest area is kept.
                if (Math.Abs(f.C - lo) < 0.005 && (fl == null || f.Area > fl.Area)) fl = f;
                if (Math.Abs(f.C - hi) < 0.005 && (fh == null || f.Area > fh.Area)) fh = f;
            }
            if (fl != null) outer.Add(fl);
            // The high face is added only when it lies more than 1 cm from the low one, so faces
            // all at one position give a single end. Example: faces at 0, 0.002 and 0.5 give the
            // larger of the first two, then 0.5.
            if (fh != null && hi - lo > 0.01) outer.Add(fh);
            return outer;
        }

        /// <summary>
        /// Stores the face's reference under prefix plus the next counter value and copies its
        /// axis, position and extent into a new DimRef. The counter advances by one per call.
        /// </summary>
        static DimRef Ref(Capture cap, ref int key, string prefix, F f, string kind, int wall) {
            string k = prefix + (key++);
            cap.Refs[k] = f.R;
            return new DimRef { Key = k, Axis = f.Axis, C = f.C, Lo = f.Lo, Hi = f.Hi, Kind = kind, Wall = wall };
        }

        // Curtain wall references: the outer faces of its mullions (of its panels when the
        // mullions give less than two along the wall) and its vertical grid lines.
        static void CurtainRefs(Document doc, Wall w, CurtainGrid cg, DimWall dw, int wi, double ang, Capture cap, List<DimRef> outRefs, ref int key) {
            // Faces of the curtain wall's mullions and, if needed, its panels, all in the frame.
            List<F> cf = new List<F>();
            ICollection<ElementId> ms = null, ps = null;
            try { ms = cg.GetMullionIds(); } catch { }
            if (ms != null) foreach (ElementId id in ms) { Element e = doc.GetElement(id); if (e != null) cf.AddRange(Faces(e, ang)); }
            // Panels are added when fewer than two mullion faces lie across the wall, for example
            // on a wall without vertical mullions.
            if (cf.FindAll(f => f.Axis == dw.Along).Count < 2) {
                try { ps = cg.GetPanelIds(); } catch { }
                if (ps != null) foreach (ElementId id in ps) { Element e = doc.GetElement(id); if (e != null) cf.AddRange(Faces(e, ang)); }
            }
            // Only the two outermost faces across the wall become references. Intermediate
            // mullions are measured through the grid lines below.
            foreach (F f in Ends(cf, dw.Along)) {
                DimRef r = Ref(cap, ref key, "c", f, "Face", wi);
                r.Lo = dw.At - dw.Thick / 2; r.Hi = dw.At + dw.Thick / 2;   // extent across: the wall width
                cap.Scene.Refs.Add(r); outRefs.Add(r);
            }
            // Vertical grid lines.
            ICollection<ElementId> vIds = null; try { vIds = cg.GetVGridLineIds(); } catch { }
            if (vIds == null) return;
            foreach (ElementId id in vIds) {
                CurtainGridLine l = doc.GetElement(id) as CurtainGridLine;
                // A grid line whose element or full curve cannot be read is skipped.
                Curve fc = null; try { fc = l?.FullCurve; } catch { }
                if (fc == null) continue;
                // The grid line's position along the wall is taken from its curve's start point.
                XYZ p = fc.GetEndPoint(0);
                Pt2 pz = DimModel.ToFrame(ang, p.X / Ft, p.Y / Ft);
                string k = "cg" + (key++);
                cap.Refs[k] = new Reference(l);
                // These references go into the curtain item and rowsByWall, but not into
                // Scene.Refs.
                outRefs.Add(new DimRef { Key = k, Axis = dw.Along, C = dw.Along == 0 ? pz.X : pz.Y, Lo = dw.At, Hi = dw.At, Kind = "CwGrid", Wall = wi });
            }
        }

        // ---------------- items: stairs and modelled elements ----------------

        // A Revit API type by its full name.
        static Type RT(string n) { return typeof(Wall).Assembly.GetType(n); }

        // Stairs (their runs and landings, with the treads of the runs) become dimension items;
        // generic models, furniture, casework and fixtures become items or wall-like rows.
        static void ReadItems(Document doc, View view, double ang, Capture cap, ref int key) {
            // Stair and item references share Read's key counter through ref key.
            DimScene sc = cap.Scene;
            int nStair = 0, nGen = 0;
            // The category is resolved by name through RevitEnums.Get.
            foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(RevitEnums.Get<BuiltInCategory>("OST_Stairs")).WhereElementIsNotElementType()) {
                // Runs and landings, asked for by name; the stair itself
                // when it answers neither.
                List<Element> parts = new List<Element>();
                foreach (string mn in new[] { "GetStairsRuns", "GetStairsLandings" }) {
                    try {
                        // Looked up by name and without parameters, so the reading works whichever
                        // stair element type this Revit gives.
                        var m = e.GetType().GetMethod(mn, System.Type.EmptyTypes);
                        var en = m != null ? m.Invoke(e, null) as System.Collections.IEnumerable : null;
                        if (en == null) continue;
                        // Each enumerated value is taken as an ElementId; ids that resolve to no
                        // element are skipped.
                        foreach (object id in en) { Element x = doc.GetElement((ElementId)id); if (x != null) parts.Add(x); }
                    } catch { }
                }
                // A stair answering neither method is measured as one element.
                if (parts.Count == 0) parts.Add(e);
                DimItem item = new DimItem { Kind = "Stair", Name = "Stair" };
                foreach (Element part in parts) {
                    List<F> fs = Faces(part, ang);
                    if (fs.Count == 0) continue;
                    // The treads of a run lie along the axis with more faces.
                    bool hasRuns = part.GetType().Name == "StairsRun";
                    // The tread axis is the one with more faces; a tie gives 0. Example: 3 faces
                    // on axis 0 and 12 on axis 1 give along = 1. Landings get −1 and only their
                    // outer faces.
                    int along = hasRuns ? (fs.FindAll(f => f.Axis == 0).Count < fs.FindAll(f => f.Axis == 1).Count ? 1 : 0) : -1;
                    for (int ax = 0; ax < 2; ax++) {
                        // The outer faces on both axes mark the part's overall size.
                        foreach (F f in Ends(fs, ax)) item.Faces.Add(Ref(cap, ref key, "s", f, "Stair", -1));
                        if (ax != along) continue;
                        List<F> outer = Ends(fs, ax);
                        // Tread faces lie on the tread axis, away from the outer faces by more
                        // than 5 mm, and are larger than 0.01 sq ft.
                        foreach (F f in fs) if (f.Axis == ax && !outer.Exists(x => Math.Abs(x.C - f.C) < 0.005) && f.Area > 0.01)
                            item.Faces.Add(Ref(cap, ref key, "t", f, "Tread", -1));
                    }
                }
                // Stairs with fewer than two faces are not added.
                if (item.Faces.Count < 2) continue;
                // The box is computed from every face before duplicates are removed.
                Box(item);
                List<DimRef> uniq = new List<DimRef>();
                foreach (DimRef d2 in item.Faces)
                    if (!uniq.Exists(k => k.Axis == d2.Axis && Math.Abs(k.C - d2.C) < 0.003 && (k.Kind == d2.Kind || d2.Kind == "Tread"))) uniq.Add(d2);
                item.Faces = uniq;
                sc.Items.Add(item); nStair++;
            }
            // Modelled elements: generic models, furniture and the other ordinary categories. A
            // generic model is read as a wall: the faces at its ends on both axes.
            foreach (string cn in new[] { "OST_GenericModel", "OST_Furniture", "OST_Casework", "OST_PlumbingFixtures", "OST_SpecialityEquipment", "OST_FurnitureSystems" }) {
                // Category names that cannot be resolved are skipped.
                BuiltInCategory cat; try { cat = RevitEnums.Get<BuiltInCategory>(cn); } catch { continue; }
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(cat).WhereElementIsNotElementType()) {
                    // The bounding box in this view. Elements without one are skipped.
                    BoundingBoxXYZ b = null; try { b = e.get_BoundingBox(view); } catch { }
                    if (b == null) continue;
                    // Size in metres along the model axes, not the frame.
                    double wx = (b.Max.X - b.Min.X) / Ft, wy = (b.Max.Y - b.Min.Y) / Ft;
                    if (Math.Max(wx, wy) > 8 || Math.Max(wx, wy) < 0.1) continue;                 // larger than 8 m or smaller than 0.1 m: skipped
                    // Generic models over 3 m carrying a record of this add-in other than PlanTo3D are left out.
                    try { PelvatraRecord ga = SettingsStore.Load(e); if (ga != null && ga.Kind != null && ga.Kind != "PlanTo3D" && cn == "OST_GenericModel" && Math.Max(wx, wy) > 3) continue; } catch { }
                    // Faces are read only for elements that passed the size checks.
                    List<F> fs = Faces(e, ang);
                    if (cn == "OST_GenericModel") {
                        List<F> oA = Ends(fs, 0), oB = Ends(fs, 1);
                        double lo0, hi0, lo1, hi1;
                        // The extent along frame X comes from the two outer faces when both exist.
                        // Otherwise it comes from the bounding box corners turned into the frame.
                        if (oA.Count >= 2) { lo0 = Math.Min(oA[0].C, oA[oA.Count - 1].C); hi0 = Math.Max(oA[0].C, oA[oA.Count - 1].C); }
                        else { Pt2 p0 = DimModel.ToFrame(ang, b.Min.X / Ft, b.Min.Y / Ft), p1 = DimModel.ToFrame(ang, b.Max.X / Ft, b.Max.Y / Ft); lo0 = Math.Min(p0.X, p1.X); hi0 = Math.Max(p0.X, p1.X); }
                        // The same extent rule is applied along frame Y.
                        if (oB.Count >= 2) { lo1 = Math.Min(oB[0].C, oB[oB.Count - 1].C); hi1 = Math.Max(oB[0].C, oB[oB.Count - 1].C); }
                        else { Pt2 p0 = DimModel.ToFrame(ang, b.Min.X / Ft, b.Min.Y / Ft), p1 = DimModel.ToFrame(ang, b.Max.X / Ft, b.Max.Y / Ft); lo1 = Math.Min(p0.Y, p1.Y); hi1 = Math.Max(p0.Y, p1.Y); }
                        // At least two outer faces in total, and each extent at least 2 cm, are
                        // needed.
                        if (oA.Count + oB.Count < 2 || hi0 - lo0 < 0.02 || hi1 - lo1 < 0.02) continue;
                        DimWall dw;
                        // The longer side becomes the wall line through the middle of the shorter
                        // side, and the shorter side its thickness. Example: 1.2 m by 0.4 m gives
                        // Along 0, a line from lo0 to hi0 and Thick 0.4.
                        if (hi0 - lo0 >= hi1 - lo1) dw = new DimWall { Ax = lo0, Bx = hi0, Ay = (lo1 + hi1) / 2, By = (lo1 + hi1) / 2, Thick = hi1 - lo1, Along = 0, Id = e.UniqueId, Item = true };
                        else dw = new DimWall { Ax = (lo0 + hi0) / 2, Bx = (lo0 + hi0) / 2, Ay = lo1, By = hi1, Thick = hi0 - lo0, Along = 1, Id = e.UniqueId, Item = true };
                        // Marked as Item, so the scene can tell it from a real wall.
                        int wi = sc.Walls.Count; sc.Walls.Add(dw);
                        // References on one axis get the other axis's full range as their extent.
                        foreach (F f in oA) { DimRef r = Ref(cap, ref key, "m", f, "Face", wi); r.Lo = lo1; r.Hi = hi1; sc.Refs.Add(r); }
                        foreach (F f in oB) { DimRef r = Ref(cap, ref key, "m", f, "Face", wi); r.Lo = lo0; r.Hi = hi0; sc.Refs.Add(r); }
                        nGen++; continue;
                    }
                    // Generic models have already continued above, so every element reaching this
                    // line gets Kind "Furniture".
                    DimItem item = new DimItem { Kind = cn == "OST_GenericModel" ? "Generic" : "Furniture", Name = e.Name ?? "" };
                    for (int ax = 0; ax < 2; ax++) foreach (F f in Ends(fs, ax)) item.Faces.Add(Ref(cap, ref key, "m", f, "Item", -1));
                    // An item needs two references on at least one axis.
                    if (item.Faces.FindAll(d => d.Axis == 0).Count < 2 && item.Faces.FindAll(d => d.Axis == 1).Count < 2) continue;
                    Box(item);
                    sc.Items.Add(item); nGen++;
                }
            }
            Log.Write("dims: " + nStair + " stairs, " + nGen + " generic models / furniture");
        }

        /// <summary>
        /// Axis-0 references give X positions and Y extents, and axis-1 the reverse. Start values
        /// at MaxValue/MinValue are replaced by the first reference.
        /// </summary>
        static void Box(DimItem it) {
            it.X0 = it.Y0 = double.MaxValue; it.X1 = it.Y1 = double.MinValue;
            foreach (DimRef d in it.Faces) {
                if (d.Axis == 0) { it.X0 = Math.Min(it.X0, d.C); it.X1 = Math.Max(it.X1, d.C); it.Y0 = Math.Min(it.Y0, d.Lo); it.Y1 = Math.Max(it.Y1, d.Hi); }
                else { it.Y0 = Math.Min(it.Y0, d.C); it.Y1 = Math.Max(it.Y1, d.C); it.X0 = Math.Min(it.X0, d.Lo); it.X1 = Math.Max(it.X1, d.Hi); }
            }
        }

        // A wall at an angle to the main axes: its length between the first and last vertical
        // edge of a side face, the dimension line set off along the face normal.
        static void Angled(Wall w, Capture cap) {
            try {
                Line lc = ((LocationCurve)w.Location).Curve as Line; if (lc == null) return;
                // Wall direction in feet, later flattened to the model plane.
                XYZ d = lc.GetEndPoint(1).Subtract(lc.GetEndPoint(0));
                XYZ du = new XYZ(d.X, d.Y, 0).Normalize();
                // The first side face that yields two vertical edges ends the search, so the
                // exterior face is preferred.
                foreach (ShellLayerType sl in new[] { ShellLayerType.Exterior, ShellLayerType.Interior }) {
                    IList<Reference> sides = null; try { sides = HostObjectUtils.GetSideFaces(w, sl); } catch { }
                    if (sides == null) continue;
                    foreach (Reference r in sides) {
                        PlanarFace pf = null; try { pf = w.GetGeometryObjectFromReference(r) as PlanarFace; } catch { }
                        if (pf == null || pf.EdgeLoops == null) continue;
                        Edge ep = null, en = null; double tMin = double.MaxValue, tMax = double.MinValue;
                        XYZ pP = null, pN = null;
                        foreach (EdgeArray loop in pf.EdgeLoops) foreach (Edge e in loop) {
                            Line le = null; try { le = e.AsCurve() as Line; } catch { }
                            // Only vertical straight edges with references can be dimensioned,
                            // because they mark the wall ends in plan.
                            if (le == null || e.Reference == null || Math.Abs(le.Direction.Z) < 0.99) continue;   // vertical edges only
                            XYZ q = le.GetEndPoint(0);
                            // Position of the edge along the wall, in feet from the location
                            // line's start.
                            double t = q.Subtract(lc.GetEndPoint(0)).DotProduct(du);
                            if (t < tMin) { tMin = t; ep = e; pP = q; }
                            if (t > tMax) { tMax = t; en = e; pN = q; }
                        }
                        // Edges less than 0.1 ft apart along the wall give no dimension.
                        if (ep == null || en == null || tMax - tMin < 0.1) continue;
                        // The dimension is pushed out along the face normal, flattened to the
                        // plane, so it sits on the face's side.
                        XYZ fn = pf.FaceNormal; XYZ fu = new XYZ(fn.X, fn.Y, 0).Normalize();
                        // P0 and P1 are edge start points at whatever height. Extras flattens them
                        // to Z.
                        cap.Extras.Add(new Extra { Kind = "len", A = ep.Reference, B = en.Reference, P0 = pP, P1 = pN, Out = fu, Host = w });
                        return;
                    }
                }
            } catch (System.Exception x) { Log.Write("dims: wall at an angle: " + x.Message); }
        }

        // A round column: its largest level arc edge gives the radial dimension and a circle in the scene.
        static void RoundColumn(Element e, double ang, Capture cap) {
            // The instance is used only to convert references found in symbol geometry.
            FamilyInstance fi = e as FamilyInstance;
            GeometryElement g = e.get_Geometry(new Options { ComputeReferences = true });
            if (g == null) return;
            // The largest arc found so far is shared with the recursive walk below.
            Reference best = null; XYZ c = null, mid = null; double r = 0;
            System.Action<GeometryElement, Transform, bool> walk = null;
            walk = (gg, t, sym) => {
                foreach (GeometryObject go in gg) {
                    GeometryInstance gi = go as GeometryInstance;
                    // Symbol geometry is walked with that instance's transform, and its references
                    // are marked for conversion.
                    if (gi != null) { GeometryElement sge = null; try { sge = gi.GetSymbolGeometry(); } catch { } if (sge != null) walk(sge, gi.Transform, true); continue; }
                    Solid so = go as Solid;
                    if (so == null || so.Faces == null) continue;
                    foreach (Face f in so.Faces) {
                        Face pf = f as Face; if (pf == null || pf.EdgeLoops == null) continue;
                        foreach (EdgeArray loop in pf.EdgeLoops) foreach (Edge ed in loop) {
                            Arc ar = null; try { ar = ed.AsCurve() as Arc; } catch { }
                            // An arc replaces the current choice only when its radius is strictly
                            // larger.
                            if (ar == null || ed.Reference == null || ar.Radius <= r) continue;
                            XYZ ca = t != null ? t.OfPoint(ar.Center) : ar.Center;
                            XYZ m2 = t != null ? t.OfPoint(ar.Evaluate(0.5, true)) : ar.Evaluate(0.5, true);
                            // Level arcs only: the centre and midpoint must agree in height within
                            // 0.01 ft.
                            if (Math.Abs(ca.Z - m2.Z) > 0.01) continue;
                            r = ar.Radius; c = ca; mid = m2;
                            // References from symbol geometry are turned into instance references.
                            best = (sym && fi != null) ? InstanceRef(fi, ed.Reference) : ed.Reference;
                        }
                    }
                }
            };
            walk(g, null, false);
            // No arc, or one under 0.1 ft in radius, gives no dimension.
            if (best == null || r < 0.1) return;
            // Host is left null, so Extras finds the host element from A.
            cap.Extras.Add(new Extra { Kind = "rad", A = best, Center = c, P0 = mid });
            Pt2 fc = DimModel.ToFrame(ang, c.X / Ft, c.Y / Ft);
            // The girth as a full circle.
            cap.Scene.Arcs.Add(new double[] { fc.X, fc.Y, r / Ft, 0, 2 * Math.PI, 0.03 });
        }

        /// <summary>
        /// Collects references of level arc edges whose centre lies within 0.05 ft of centre in
        /// plan. A null centre accepts every level arc.
        /// </summary>
        static void ArcEdges(GeometryElement ge, FamilyInstance fi, XYZ centre, List<Reference> outRefs, int depth) {
            // Nesting deeper than two levels is not walked.
            if (ge == null || depth > 2) return;
            foreach (GeometryObject go in ge) {
                GeometryInstance gi = go as GeometryInstance;
                // Instance geometry is already in model coordinates, so centres compare directly
                // with the given centre.
                if (gi != null) { GeometryElement sym = null; try { sym = gi.GetInstanceGeometry(); } catch { } if (sym != null) ArcEdges(sym, fi, centre, outRefs, depth + 1); continue; }
                Solid s = go as Solid;
                if (s == null || s.Edges == null) continue;
                foreach (object o in s.Edges) {
                    Edge e = o as Edge; Arc a = null;
                    try { a = e != null ? e.AsCurve() as Arc : null; } catch { }
                    if (a == null || e.Reference == null) continue;
                    XYZ c = a.Center, m = a.Evaluate(0.5, true);
                    if (Math.Abs(c.Z - m.Z) > 0.01) continue;                       // arc stands up
                    // Distance is measured in plan only, in feet.
                    if (centre != null && Math.Sqrt((c.X - centre.X) * (c.X - centre.X) + (c.Y - centre.Y) * (c.Y - centre.Y)) > 0.05) continue;
                    Reference r = e.Reference;
                    // References already collected, for example by an earlier geometry options
                    // pass, are not added twice.
                    if (!outRefs.Contains(r)) outRefs.Add(r);
                }
            }
        }

        // ---------------- placing the dimensions ----------------

        // Places the dimension strings of the rows, then the extra and the grid column dimensions.
        public static int Build(Document doc, View view, Capture cap, DimParameters p, out string note) {
            // Returns the number of dimensions placed. note stays null unless some failed or were
            // merged.
            note = null;
            // A missing group id is generated and written back into p, so the caller and the
            // records share it.
            if (string.IsNullOrEmpty(p.Group)) p.Group = Guid.NewGuid().ToString("N");
            DimensionType type = null;
            // The type is matched by exact name among linear types. No match leaves null and
            // Revit's default type is used.
            if (!string.IsNullOrEmpty(p.DimType)) {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(DimensionType))) {
                    DimensionType dt = e as DimensionType;
                    if (e.Name == p.DimType && dt != null && dt.StyleType == DimensionStyleType.Linear) { type = dt; break; }
                }
            }
            // DimModel decides the rows from the scene and the parameters.
            List<DimRow> rows = DimModel.Rows(cap.Scene, p);
            int made = 0, failed = 0, merged = 0;
            double ang = cap.Scene.Angle;
            // Lines reach 2 mm of paper beyond the outer references. Example: scale 100 gives 0.2
            // m on each side.
            double ext = 2.0 * cap.Scene.Scale / 1000.0;
            // One serialized copy of the settings is stamped on every dimension of this run.
            string rec = SettingsStore.Serialize(p);
            foreach (DimRow row in rows) {
                ReferenceArray ra = new ReferenceArray();
                foreach (DimRef d in row.Refs) { Reference r; if (cap.Refs.TryGetValue(d.Key, out r)) ra.Append(r); }
                // A row with fewer than two resolved references is skipped without counting as
                // failed.
                if (ra.Size < 2) continue;
                // For axis 0 the line runs along frame X at y = row.Line; for axis 1 along Y at x
                // = row.Line. The result is converted back to model metres.
                Pt2 s0 = row.Axis == 0 ? DimModel.FromFrame(ang, row.A - ext, row.Line) : DimModel.FromFrame(ang, row.Line, row.A - ext);
                Pt2 s1 = row.Axis == 0 ? DimModel.FromFrame(ang, row.B + ext, row.Line) : DimModel.FromFrame(ang, row.Line, row.B + ext);
                // Feet again, at the level height Z.
                Line ln = Line.CreateBound(new XYZ(s0.X * Ft, s0.Y * Ft, cap.Z), new XYZ(s1.X * Ft, s1.Y * Ft, cap.Z));
                Dimension dim = null; string err = null;
                try { dim = type != null ? doc.Create.NewDimension(view, ln, ra, type) : doc.Create.NewDimension(view, ln, ra); }
                catch (System.Exception ex) { err = ex.Message; }
                // Only rows with more than two references are retried.
                if (dim == null && ra.Size > 2) {
                    // Leave out one reference at a time until Revit takes the rest.
                    List<Reference> all = new List<Reference>();
                    foreach (DimRef d in row.Refs) { Reference r; if (cap.Refs.TryGetValue(d.Key, out r)) all.Add(r); }
                    // Each retry leaves out one reference, starting from the first, and the first
                    // array Revit accepts is kept. Example: with four references it tries without
                    // #0, then #1, and so on.
                    for (int skip = 0; skip < all.Count && dim == null; skip++) {
                        ReferenceArray part = new ReferenceArray();
                        for (int i = 0; i < all.Count; i++) if (i != skip) part.Append(all[i]);
                        // Errors of the retries are not recorded; err keeps the first attempt's
                        // message.
                        try { dim = type != null ? doc.Create.NewDimension(view, ln, part, type) : doc.Create.NewDimension(view, ln, part); } catch { }
                    }
                    if (dim != null) {
                        merged++;
                        Log.Write("dimension " + row.Name + ": one point refused by Revit, its two segments shown as one");
                    }
                }
                if (dim == null) {
                    failed++;
                    Log.Write("dimension failed (" + row.Name + "): " + err);
                } else {
                    // The record ties the dimension to this group, so GroupOf can find it later.
                    SettingsStore.Save(dim, new PelvatraRecord { Kind = Kind, Settings = rec, WallId = p.Group });
                    if (p.SmartText) DimSmart.TryFix(dim, view);
                    made++;
                }
            }
            // Rooms mode places no extras. Rooms and Selected modes place no grid column
            // dimensions.
            if (p.Curves && p.Mode != DimMode.Rooms) made += Extras(doc, view, cap, p, type, rec);
            if (p.GridColumns && p.Mode != DimMode.Rooms && p.Mode != DimMode.Selected) made += GridColumns(doc, view, cap, p, type, rec);
            if (failed > 0) note = failed + " dimension string(s) could not be placed (Revit refused their references).";
            // Both notes are joined when rows both failed and merged.
            if (merged > 0) note = (note == null ? "" : note + " ") + merged + " dimension string(s) skip one point Revit refused: the segment there shows the two lengths together - check them.";
            return made;
        }

        static int Extras(Document doc, View view, Capture cap, DimParameters p, DimensionType type, string rec) {
            int made = 0;
            // First offset in mm of paper, times scale, in metres, then feet. Example: FirstOffset
            // 10 at scale 100 gives 1 m, about 3.28 ft.
            double push = p.FirstOffset * cap.Scene.Scale / 1000.0 * Ft;
            // Looked up by name in the API assembly; null when this Revit has no such type.
            Type rdim = typeof(Dimension).Assembly.GetType("Autodesk.Revit.DB.RadialDimension");
            // Radial dimensions are created by reflection, in whichever form this Revit offers.
            MethodInfo mr1 = rdim != null ? rdim.GetMethod("Create", new[] { typeof(Document), typeof(View), typeof(Reference), typeof(bool) }) : null;
            MethodInfo mr2 = rdim != null ? rdim.GetMethod("Create", new[] { typeof(Document), typeof(View), typeof(Reference), typeof(XYZ), typeof(bool) }) : null;
            MethodInfo mr = mr1 ?? mr2;

            // When radial dimensions are wanted but no Create was found, the static methods of the
            // type are logged for diagnosis.
            if (mr == null && cap.Extras.Exists(e => e.Kind == "rad")) {
                string found = "";
                if (rdim != null) foreach (var m in rdim.GetMethods()) if (m.IsStatic) { found += m.Name + "("; foreach (var pp in m.GetParameters()) found += pp.ParameterType.Name + " "; found += ") "; }
                Log.Write("dims rad: no Create found; static methods: " + found);
            }

            foreach (Extra x in cap.Extras) {
                Dimension dim = null;
                try {
                    if (x.Kind == "len") {
                        // Both ends are pushed out along Out and set to the level height.
                        XYZ s0 = new XYZ(x.P0.X + x.Out.X * push, x.P0.Y + x.Out.Y * push, cap.Z);
                        XYZ s1 = new XYZ(x.P1.X + x.Out.X * push, x.P1.Y + x.Out.Y * push, cap.Z);
                        ReferenceArray ra = new ReferenceArray();
                        ra.Append(x.A);
                        ra.Append(x.B);
                        Line ln = Line.CreateBound(s0, s1);
                        dim = type != null ? doc.Create.NewDimension(view, ln, ra, type) : doc.Create.NewDimension(view, ln, ra);
                    } else if (x.Kind == "rad" && mr != null) {
                        XYZ mid = x.P0, ce = x.Center;
                        // A point 35% of the way from the arc midpoint toward the centre. Example:
                        // mid (10, 0) and centre (0, 0) give (6.5, 0).
                        XYZ q = new XYZ(mid.X + (ce.X - mid.X) * 0.35, mid.Y + (ce.Y - mid.Y) * 0.35, cap.Z);
                        List<Reference> qrefs = new List<Reference>();
                        // Arc edges of the host around the same centre, then the face itself and its arc edges.
                        Element host = x.Host;
                        if (host == null && x.A != null) { try { host = doc.GetElement(x.A.ElementId); } catch { } }
                        if (host != null) {
                            // View-specific geometry is tried first, then plain geometry. Both
                            // results go into the same list.
                            foreach (Options qo in new[] { new Options { ComputeReferences = true, View = view }, new Options { ComputeReferences = true } }) {
                                GeometryElement ge = null; try { ge = host.get_Geometry(qo); } catch { }
                                if (ge != null) ArcEdges(ge, host as FamilyInstance, x.Center, qrefs, 0);
                            }
                        }
                        // The side face itself is tried after the arc edges.
                        if (x.A != null) qrefs.Add(x.A);
                        try {
                            // Only walls have a Host, so for round columns this step is skipped.
                            Face fo = x.A != null && x.Host != null ? x.Host.GetGeometryObjectFromReference(x.A) as Face : null;
                            if (fo != null && fo.EdgeLoops != null) foreach (EdgeArray loop in fo.EdgeLoops) foreach (Edge oe in loop) {
                                Curve cu = null; try { cu = oe.AsCurve(); } catch { }
                                if (cu is Arc && oe.Reference != null) qrefs.Add(oe.Reference);
                            }
                        } catch { }
                        // The reason is kept so a failure after trying every reference can be
                        // logged.
                        string why = mr == null ? "no RadialDimension.Create in this Revit" : (qrefs.Count == 0 ? "no arc reference" : null);
                        XYZ ref2 = new XYZ(mid.X, mid.Y, cap.Z);
                        // References are tried in list order, and the first one that gives a
                        // dimension wins.
                        foreach (Reference qr in qrefs) {
                            if (mr1 != null) { try { dim = mr1.Invoke(null, new object[] { doc, view, qr, false }) as Dimension; } catch (System.Exception ex) { why = IOE(ex); } }
                            // The five-argument form is tried at the inner point q first, then at
                            // the arc midpoint.
                            if (dim == null && mr2 != null) foreach (XYZ at in new[] { q, ref2 }) {
                                try { dim = mr2.Invoke(null, new object[] { doc, view, qr, at, false }) as Dimension; } catch (System.Exception ex) { why = IOE(ex); }
                                if (dim != null) break;
                            }
                            if (dim != null) break;
                        }
                        if (dim == null) Log.Write("dims rad: " + qrefs.Count + " references tried: " + why);
                    }
                } catch (System.Exception ex) { Log.Write("dims " + x.Kind + ": " + ex.Message); }
                // Every extra is logged as not placed when no dimension came out, whatever the
                // reason.
                if (dim == null) Log.Write("dims " + x.Kind + ": not placed");
                else {
                    SettingsStore.Save(dim, new PelvatraRecord { Kind = Kind, Settings = rec, WallId = p.Group });
                    made++;
                }
            }

            return made;
        }

        // Columns and foundations near a grid line: per axis, a dimension over both faces and the nearest grid line.
        static int GridColumns(Document doc, View view, Capture cap, DimParameters p, DimensionType type, string rec) {
            double ang = cap.Scene.Angle, scale = cap.Scene.Scale;
            // Offset in mm of paper, at least 2 and otherwise half the first offset, converted to
            // metres. Example: FirstOffset 8 at scale 50 gives max(2, 4) × 50 / 1000 = 0.2 m.
            double off = Math.Max(2.0, p.FirstOffset * 0.5) * scale / 1000.0;
            // Lines reach 1.5 mm of paper past the outer points.
            double ext = 1.5 * scale / 1000.0;
            List<F> grids = new List<F>();
            foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Grid))) {
                Grid gr = e as Grid;
                Line gl = gr != null ? gr.Curve as Line : null;
                if (gl == null) continue;
                Pt2 a = DimModel.ToFrame(ang, gl.GetEndPoint(0).X / Ft, gl.GetEndPoint(0).Y / Ft);
                Pt2 b = DimModel.ToFrame(ang, gl.GetEndPoint(1).X / Ft, gl.GetEndPoint(1).Y / Ft);
                // A grid running along frame Y measures x and is axis 0. The 0.002 limit is an
                // absolute difference in metres, not a direction ratio.
                if (Math.Abs(a.X - b.X) < 0.002) grids.Add(new F { Axis = 0, C = (a.X + b.X) / 2, R = new Reference(gr) });
                else if (Math.Abs(a.Y - b.Y) < 0.002) grids.Add(new F { Axis = 1, C = (a.Y + b.Y) / 2, R = new Reference(gr) });
            }
            // Without a usable grid, nothing is placed.
            if (grids.Count == 0) return 0;
            int made = 0;
            foreach (string cn in new[] { "OST_StructuralColumns", "OST_Columns", "OST_StructuralFoundation" }) {
                BuiltInCategory cat; try { cat = RevitEnums.Cat(cn); } catch { continue; }
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(cat).WhereElementIsNotElementType()) {
                    // Only family instances are measured.
                    if (!(e is FamilyInstance)) continue;
                    List<F> fs; try { fs = Faces(e, ang); } catch { continue; }
                    for (int ax = 0; ax < 2; ax++) {
                        List<F> ends = Ends(fs, ax);
                        // A column must have two distinct outer faces on this axis.
                        if (ends.Count < 2) continue;
                        double lo = Math.Min(ends[0].C, ends[1].C), hi = Math.Max(ends[0].C, ends[1].C), mid = (lo + hi) / 2;
                        // Elements wider than 6 m on this axis are skipped.
                        if (hi - lo > 6) continue;
                        F near = null; double bd = 8;
                        // The nearest grid on the same axis, within 8 m of the column's middle.
                        foreach (F g in grids) if (g.Axis == ax && Math.Abs(g.C - mid) < bd) { bd = Math.Abs(g.C - mid); near = g; }
                        if (near == null) continue;
                        List<F> pts = new List<F> { ends[0], ends[1] };
                        // The grid is added as a third point unless it lies within 1 mm of a face,
                        // where it would repeat that face.
                        if (Math.Abs(near.C - lo) > 0.001 && Math.Abs(near.C - hi) > 0.001) pts.Add(near);
                        // References are passed from lowest to highest position.
                        pts.Sort((u, v) => u.C.CompareTo(v.C));
                        // The line runs just beyond the column, on the side of its farthest face across.
                        double across = double.MinValue;
                        // The line sits beyond the largest position among faces on the other axis.
                        foreach (F f in fs) if (f.Axis != ax) across = Math.Max(across, f.C);
                        // Without faces on the other axis, the upper extent of the end faces is
                        // used.
                        if (across == double.MinValue) across = Math.Max(ends[0].Hi, ends[1].Hi);
                        double line = across + off;
                        // From the first to the last point, extended by ext at both ends.
                        double a0 = pts[0].C - ext, a1 = pts[pts.Count - 1].C + ext;
                        Pt2 s0 = ax == 0 ? DimModel.FromFrame(ang, a0, line) : DimModel.FromFrame(ang, line, a0);
                        Pt2 s1 = ax == 0 ? DimModel.FromFrame(ang, a1, line) : DimModel.FromFrame(ang, line, a1);
                        Line ln = Line.CreateBound(new XYZ(s0.X * Ft, s0.Y * Ft, cap.Z), new XYZ(s1.X * Ft, s1.Y * Ft, cap.Z));
                        List<Reference> refs = new List<Reference>();
                        foreach (F f in pts) refs.Add(f.R);
                        // DimSmart.Make places the dimension; a null result skips this axis.
                        Dimension dim = DimSmart.Make(doc, view, ln, refs, type);
                        if (dim == null) continue;
                        SettingsStore.Save(dim, new PelvatraRecord { Kind = Kind, Settings = rec, WallId = p.Group });
                        if (p.SmartText) DimSmart.TryFix(dim, view);
                        made++;
                    }
                }
            }
            return made;
        }

        // The dimensions placed with one group id.
        public static List<Element> GroupOf(Document doc, string group) {
            List<Element> kids = new List<Element>();
            // Every dimension in the document is checked, not only those in one view.
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Dimension))) {
                // Dimensions whose record cannot be read are ignored.
                PelvatraRecord r = null; try { r = SettingsStore.Load(e); } catch { }
                // Both the Kind tag and the group id must match.
                if (r != null && r.Kind == Kind && r.WallId == group) kids.Add(e);
            }
            return kids;
        }
    }
}
