/*
 * Turns selected Revit walls into a metre-based roof outline stored in RoofParameters, then builds
 * either a native footprint roof or a sculpted generic-model family from those parameters. Capture
 * must run first: it fills WallIds, BaseX/BaseY, EaveZ, Outline and Walls, and Build refuses an
 * outline with fewer than three points. Outline coordinates are metres relative to BaseX/BaseY,
 * while Revit geometry is in feet, so each crossing between them multiplies or divides by Ft. The
 * native path picks a level and roof type, marks sloping edges by roof kind and can attach the
 * captured walls. Both paths tag their result with the serialized settings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>One wall, reduced to what the roof needs.</summary>
    public class RoofWallSeg
    {
        /// <summary>
        /// X0..Y1 are metres relative to the captured base point and Thick is metres. Top is the
        /// wall's top minus the highest wall top, in metres, so it is zero for the tallest walls
        /// and negative for lower ones.
        /// </summary>
        public double X0, Y0, X1, Y1, Thick, Top;
    }

    public static class RoofService
    {
        public const string Kind = "Roof";
        /// <summary>
        /// Feet per metre, about 3.2808. Metres are multiplied by it to get Revit's internal feet,
        /// and feet are divided by it to get metres.
        /// </summary>
        private const double Ft = 1.0 / 0.3048;

        /// <summary>Turns the selected walls into a roof outline (metres, as
        /// the Roof page uses) and remembers the walls for Attach-to-walls.</summary>
        public static bool Capture(Document doc, List<Wall> walls, RoofParameters p, out string error)
        {
            error = null;
            var prints = new List<List<Pt2>>();
            var segs = new List<RoofWallSeg>();
            // Holds the highest bounding-box top over all accepted walls; it becomes EaveZ.
            double eave = double.MinValue;
            var pts = new List<XYZ>();
            var curved = new List<double[]>();            // x0,y0,x1,y1,thick,top (feet)
            // WallIds is rebuilt on each capture, and a wall is added only once it has a location
            // curve and a bounding box, so AttachAll later touches just these walls.
            p.WallIds = new List<string>();
            foreach (Wall w in walls)
            {
                LocationCurve lc = w.Location as LocationCurve;
                if (lc == null || lc.Curve == null) continue;
                BoundingBoxXYZ bb = w.get_BoundingBox(null);
                if (bb == null) continue;
                p.WallIds.Add(w.UniqueId);
                double thk = w.Width;
                double off = thk / 2;                          // centerline
                // The location-line parameter moves off away from the centreline default. A
                // missing parameter reads as 0 and keeps the centreline, and an exception leaves
                // off as it was.
                try
                {
                    Parameter lineP = w.get_Parameter(RevitEnums.WallLocationLine);
                    int loc = lineP != null ? lineP.AsInteger() : 0;
                    if (loc == 2 || loc == 4) off = 0;      // exterior faces
                    if (loc == 3 || loc == 5) off = thk;    // interior faces
                }
                catch { }
                XYZ d = w.Orientation;                            // wall normal
                // shift is zero in the centreline case (off = thk/2) and otherwise half the
                // thickness along or against Orientation; e.g. thk 0.8 ft with off 0 gives -0.4 ft
                // times the normal.
                XYZ shift = new XYZ(d.X * (off - thk / 2), d.Y * (off - thk / 2), 0);
                // Any curve: tessellate it into straight segments.
                IList<XYZ> tess = lc.Curve.Tessellate();
                eave = Math.Max(eave, bb.Max.Z);
                for (int i = 0; i + 1 < tess.Count; i++)
                {
                    XYZ A = tess[i].Add(shift);
                    XYZ B = tess[i + 1].Add(shift);
                    curved.Add(new[] { A.X, A.Y, B.X, B.Y, thk, bb.Max.Z });
                    pts.Add(A); pts.Add(B);
                }
            }
            // This check also keeps pts non-empty, so the averages below never divide by zero.
            if (curved.Count == 0) { error = "Select walls (straight or curved)."; return false; }
            double bx = 0, by = 0;
            // The base point is the plain average of all segment endpoints; a point shared by two
            // segments counts twice.
            foreach (XYZ pt in pts) { bx += pt.X; by += pt.Y; }
            bx /= pts.Count; by /= pts.Count;
            p.BaseX = bx; p.BaseY = by; p.EaveZ = eave;

            foreach (double[] c in curved)
            {
                // Converts to metres relative to the base point.
                double x0 = (c[0] - bx) / Ft, y0 = (c[1] - by) / Ft, x1 = (c[2] - bx) / Ft, y1 = (c[3] - by) / Ft;
                double thk = c[4] / Ft;
                double dx = x1 - x0, dy = y1 - y0, len = Math.Sqrt(dx * dx + dy * dy);
                // Drops segments shorter than 0.1 mm, whose unit vector would divide by a
                // near-zero length.
                if (len < 1e-4) continue;
                double ux = dx / len, uy = dy / len;
                double ex = -uy * thk / 2, ey = ux * thk / 2;          // wall thickness axis
                double sx = ux * thk / 2, sy = uy * thk / 2;
                // Each segment becomes a rectangle extended half a thickness past both ends and
                // half a thickness to each side, so walls meeting at a corner overlap. E.g.
                // (0,0)-(4,0) with thickness 0.3 gives corners (-0.15,0.15), (-0.15,-0.15),
                // (4.15,-0.15), (4.15,0.15).
                prints.Add(new List<Pt2> {
                    new Pt2(x0 - sx + ex, y0 - sy + ey), new Pt2(x0 - sx - ex, y0 - sy - ey),
                    new Pt2(x1 + sx - ex, y1 + sy - ey), new Pt2(x1 + sx + ex, y1 + sy + ey)
                });
                segs.Add(new RoofWallSeg { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Thick = thk, Top = (c[5] - eave) / Ft });
            }
            // The rectangles are merged, and only the first returned loop is kept as the outline.
            var loops = HeightField.Union(prints);
            if (loops.Count == 0) { error = "The walls do not make an outline."; return false; }
            var outer = loops[0];
            // Forces positive signed area before simplifying, so the stored outline always has the
            // same winding.
            if (SketchModel.SignedArea(outer) < 0) outer.Reverse();
            // Simplify gets an explicitly closed ring with 0.01 tolerance. A repeated end point is
            // then removed, so the outline lists each vertex once.
            outer = SketchModel.Simplify(Closed(outer), 0.01);
            if (outer.Count > 1 && SketchModel.Dist(outer[0], outer[outer.Count - 1]) < 1e-6)
                outer.RemoveAt(outer.Count - 1);
            // Flattened as x0,y0,x1,y1,...; Build treats fewer than six numbers as no outline.
            p.Outline = new double[outer.Count * 2];
            for (int i = 0; i < outer.Count; i++) { p.Outline[2 * i] = outer[i].X; p.Outline[2 * i + 1] = outer[i].Y; }
            p.Walls = segs;
            return true;
        }

        private static List<Pt2> Closed(List<Pt2> l)
        {
            // Copies first, so the caller's list does not get the extra closing point.
            var r = new List<Pt2>(l);
            r.Add(l[0]);
            return r;
        }

        /// <summary>The host document's own roof types, by name.</summary>
        public static List<string> RoofTypes(Document doc)
        {
            var outl = new List<string>();
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(RoofType)).ToElements())
                outl.Add(e.Name);
            // Sorted, so the order does not depend on collector order.
            outl.Sort();
            return outl;
        }

        /// <summary>Builds the roof safely: verify the outline, then a native roof.</summary>
        public static string Build(Document doc, RoofParameters p, List<MaterialInfo> mats)
        {
            // Six numbers make three x,y points, the fewest that enclose an area.
            if (p.Outline.Length < 6) throw new InvalidOperationException("Select the walls first.");
            // An organic shape (or any non-native Type) comes out as SOLID, coloured
            // geometry - a Revit roof cannot be a dome or a cap.
            if (!RoofModel.IsNative(p.Kind)) return BuildSculpted(doc, p, mats);
            return BuildNative(doc, p);
        }

        private static string BuildNative(Document doc, RoofParameters p)
        {
            Level lvl = LevelAt(doc, p.EaveZ);
            RoofType rt = null;
            // Takes the roof type whose name equals p.RoofType. Otherwise, including when no name
            // is set, it uses the first roof type collected.
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(RoofType)).ToElements())
            {
                RoofType r = e as RoofType;
                if (r == null) continue;
                if (rt == null) rt = r;
                if (!string.IsNullOrEmpty(p.RoofType) && e.Name == p.RoofType) { rt = r; break; }
            }
            if (rt == null || lvl == null) throw new InvalidOperationException("The project needs a level and a roof type.");
            List<Pt2> outer = RoofModel.Outline(p);
            // The outline grows outward by the overhang, with a negative overhang treated as zero.
            // If the offset returns nothing, the ungrown outline is used.
            var grown = HeightField.Offset(new List<List<Pt2>> { outer }, Math.Max(0, p.Overhang));
            List<Pt2> eave1 = grown.Count > 0 ? grown[0] : outer;
            if (SketchModel.SignedArea(eave1) < 0) eave1.Reverse();
            // The native ramp vector uses the same Angle(x,y) convention as the
            // sculpted RoofModel.
            double native = RoofModel.Angle(p);
            double ca = Math.Cos(native), sa = Math.Sin(native);
            // The slope in degrees is clamped to 1..80 and turned into a tangent; e.g. 30 gives
            // about 0.577.
            double run = Math.Tan(Math.Max(1.0, Math.Min(80.0, p.Slope)) * Math.PI / 180.0);
            int hinted = 0;

            using (Transaction tx = new Transaction(doc, "Pelvatra - roof"))
            {
                Quiet.Apply(tx);
                tx.Start();
                CurveArray ca2 = new CurveArray();
                // seg[k] holds the outline edge index behind the k-th appended line. Edges shorter
                // than 0.01 ft are skipped, so the two indices can drift apart.
                var seg = new List<int>();
                for (int i = 0; i < eave1.Count; i++)
                {
                    // Points go back to feet at the level's elevation, and the last edge wraps to
                    // point 0 to close the loop.
                    XYZ a = new XYZ(p.BaseX + eave1[i].X * Ft, p.BaseY + eave1[i].Y * Ft, lvl.ProjectElevation);
                    XYZ b = new XYZ(p.BaseX + eave1[(i + 1) % eave1.Count].X * Ft,
                                    p.BaseY + eave1[(i + 1) % eave1.Count].Y * Ft, lvl.ProjectElevation);
                    if (a.DistanceTo(b) < 0.01) continue;
                    ca2.Append(Line.CreateBound(a, b));
                    seg.Add(i);
                }
                ModelCurveArray curves;
                FootPrintRoof roof = doc.Create.NewFootPrintRoof(ca2, lvl, rt, out curves);
                if (roof == null) throw new InvalidOperationException("Revit could not make the roof on this outline.");
                // near and far bound every outline point's coordinate u across the ramp direction
                // (cos, sin); Shed compares edge midpoints against their average.
                double near = double.MaxValue, far = double.MinValue;
                foreach (Pt2 w in eave1)
                {
                    double u = -w.X * sa + w.Y * ca;
                    near = Math.Min(near, u); far = Math.Max(far, u);
                }
                int t = 0;
                if (curves != null)
                    foreach (ModelCurve c in curves)
                    {
                        // The t-th returned curve is matched to seg[t], relying on Revit returning
                        // curves in append order; past the end of seg, edge 0 is used.
                        int si = t < seg.Count ? seg[t] : 0;
                        t++;
                        Pt2 a = eave1[si], b = eave1[(si + 1) % eave1.Count];
                        double ex = b.X - a.X, ey = b.Y - a.Y;
                        double len = Math.Max(1e-9, Math.Sqrt(ex * ex + ey * ey));
                        // perp is the edge's share along the ramp direction: 1 when parallel and 0
                        // when square to it. The 0.7 threshold accepts edges within about 45
                        // degrees.
                        double perp = Math.Abs((ex * ca + ey * sa) / len);
                        double mid = (-(a.X + b.X) / 2) * sa + (a.Y + b.Y) / 2 * ca;
                        bool hinge;
                        // Example with angle 0 and a 4 x 3 rectangle: the bottom and top edges
                        // have perp 1 and slope for Gable, while the 3-long ends stay unsloped.
                        // For Shed, near is 0 and far is 3, so only the top edge slopes (mid 3 >
                        // 1.5). Hip slopes every edge, and other kinds slope none.
                        switch (p.Kind)
                        {
                            case RoofKind.Hip: hinge = true; break;
                            case RoofKind.Gable: hinge = perp > 0.7; break;
                            case RoofKind.Shed: hinge = perp > 0.7 && mid > (near + far) / 2; break;
                            default: hinge = false; break;
                        }
                        // A failure on one curve is swallowed, so the remaining edges are still
                        // set.
                        try
                        {
                            roof.set_DefinesSlope(c, hinge);
                            if (hinge) roof.set_SlopeAngle(c, p.Kind == RoofKind.Shed ? run : run);
                        }
                        catch { }
                    }
                // The drop in metres across the overhang at the roof slope; e.g. 0.5 m at 30
                // degrees is about 0.289 m. Flat roofs get no drop.
                double overhang = p.Kind == RoofKind.Flat ? 0 : Math.Max(0, p.Overhang) * run;
                // relative to the roof's own level
                try
                {
                    Parameter off = roof.get_Parameter(RevitEnums.Get<BuiltInParameter>("ROOF_LEVEL_OFFSET_PARAM"));
                    // Sets the level offset to the eave height above the level minus that drop in
                    // feet, so the sloped surface climbs back to EaveZ across the overhang.
                    if (off != null && !off.IsReadOnly) off.Set(p.EaveZ - lvl.ProjectElevation - overhang * Ft);
                }
                catch { }
                // Stores the serialized parameters on the roof under Kind, inside the same
                // transaction.
                SettingsStore.Save(roof, new PelvatraRecord { Kind = Kind, Settings = SettingsStore.Serialize(p) });
                if (p.AttachWalls)
                {
                    doc.Regenerate();                          // the walls need a
                    hinted = AttachAll(doc, p, roof.Id);       // live roof before the wall call
                }
                // The roof, its settings and any wall attachments commit together.
                tx.Commit();
            }
            if (!p.AttachWalls) return null;
            // hinted is 0 when no usable AddAttachment is found or no wall attaches.
            return hinted <= 0
                ? "The walls could not be attached automatically in this Revit version: select them and use Attach Top/Base."
                : hinted + " walls attached to the roof.";
        }

        /// <summary>Attach EVERY captured wall.  AddAttachment's parameter types
        /// changed between Revit versions, so the method and its enum are found by
        /// reflection and each wall is wrapped individually (one failure must
        /// not strand the rest).</summary>
        private static int AttachAll(Document doc, RoofParameters p, ElementId target)
        {
            // Scans every public Wall method; if several match, the last one found wins.
            int n = 0;
            MethodInfo call = null;
            object top = null;
            foreach (MethodInfo m in typeof(Wall).GetMethods())
            {
                if (m.Name != "AddAttachment") continue;
                ParameterInfo[] pp = m.GetParameters();
                if (pp.Length != 2 || pp[0].ParameterType != typeof(ElementId) || !pp[1].ParameterType.IsEnum) continue;
                call = m;
                // If Enum.Parse fails, top stays null and the check below returns 0.
                try { top = Enum.Parse(pp[1].ParameterType, "Top"); } catch { }
            }
            if (call == null || top == null) return 0;
            foreach (string uid in p.WallIds)
            {
                // Walls are looked up again by UniqueId and deleted ones are skipped. n counts
                // only the calls that did not throw.
                Wall w = doc.GetElement(uid) as Wall;
                if (w == null) continue;
                try { call.Invoke(w, new object[] { target, top }); n++; } catch { }
            }
            return n;
        }

        private static Level LevelAt(Document doc, double z)
        {
            // the level just BELOW the eave, else the lowest one
            Level below = null, any = null;
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements())
            {
                Level l = e as Level; if (l == null) continue;
                if (any == null || l.ProjectElevation < any.ProjectElevation) any = l;
                // The 0.01 ft tolerance lets a level just above the eave count as below. E.g. with
                // levels at 0, 10 and 20 ft, z = 19.995 returns the 20 ft level and z = 5 returns
                // the 0 ft level. The result is null only when the project has no levels.
                if (l.ProjectElevation <= z + 0.01 && (below == null || l.ProjectElevation > below.ProjectElevation))
                    below = l;
            }
            return below ?? any;
        }

        private static MaterialInfo Mat(List<MaterialInfo> mats, string name)
        {
            // Null means no material override, both for an empty name and for the by-category
            // choice.
            if (string.IsNullOrEmpty(name) || name == "By Category (default)") return null;
            if (mats != null)
                foreach (MaterialInfo m in mats)
                    if (m.Name == name) return m;
            // Lookup order: an exact name in the passed list, then the catalog, then a new entry
            // with colour 200,200,200.
            return MaterialCatalog.FindPelvatra(name) ?? new MaterialInfo(name, 200, 200, 200, false);
        }

        /// <summary>A solid, sculpted roof as generic model: roof tiles (and wall
        /// infill, one slot each).  Saved as a reloadable Pelvatra part.</summary>
        private static string BuildSculpted(Document doc, RoofParameters p, List<MaterialInfo> mats)
        {
            // Busy.Show is paired with Busy.Hide in the finally, so the indicator is removed even
            // when a step throws.
            Busy.Show("Pelvatra is shaping the roof...");
            try
            {
                Mesh3 mesh = RoofModel.RoofMesh(p, 2400);
                if (mesh.F.Count == 0) throw new InvalidOperationException("The roof could not be shaped on this outline.");

                XYZ origin = new XYZ(p.BaseX, p.BaseY, p.EaveZ);
                int picked = 0;
                var slots = new List<FamilyKit.Slot>();
                FamilyKit.Slot roofSlot = new FamilyKit.Slot("Roof Material", Mat(mats, p.Material)) { Merge = false };
                // picked is passed by ref through both MeshSolids calls and later added to
                // FamilyKit.Build's unusable count for the returned message.
                roofSlot.Solids.AddRange(OrganicService.MeshSolids(mesh, origin, ref picked));
                slots.Add(roofSlot);
                Mesh3 infill = RoofModel.WallInfill(p);
                // The wall slot is added only when the infill mesh has faces; the roof slot is
                // always added.
                if (infill.F.Count > 0)
                {
                    FamilyKit.Slot wallSlot = new FamilyKit.Slot("Wall Material", Mat(mats, p.WallMaterial)) { Merge = false };
                    wallSlot.Solids.AddRange(OrganicService.MeshSolids(infill, origin, ref picked));
                    slots.Add(wallSlot);
                }
                if (roofSlot.Solids.Count == 0)
                    throw new InvalidOperationException("Revit could not make a solid of this roof - try a larger cell module or a smaller rise.");
                int unusable;
                // The family is built before this method opens its own transaction, which then
                // only places and tags the instance.
                Autodesk.Revit.DB.Family fam = FamilyKit.Build(doc, false, "Pelvatra Roof - " + FamilyKit.Stamp(),
                    slots, null, out unusable);
                using (Transaction tx = new Transaction(doc, "Pelvatra - roof"))
                {
                    Quiet.Apply(tx); tx.Start();
                    SettingsStore.Save(FamilyKit.PlaceAtOrigin(doc, fam), new PelvatraRecord { Kind = Kind, Settings = SettingsStore.Serialize(p) });
                    tx.Commit();
                }
                int lost = picked + unusable;
                // Returns null when nothing was lost; otherwise the message gives the number of
                // lost pieces.
                return lost <= 0 ? null : lost + " small pieces could not be built.";
            }
            finally { Busy.Hide(); }
        }

        public static void Delete(Document doc, Element e)
        {
            if (e == null || !e.IsValidObject) return;
            using (Transaction tx = new Transaction(doc, "Pelvatra - replace roof"))
            {
                Quiet.Apply(tx); tx.Start();
                // For a family instance the whole family is deleted, which also removes its placed
                // instances; any other element is deleted directly. Errors are swallowed and the
                // transaction still commits.
                FamilyInstance fi = e as FamilyInstance;
                try { if (fi != null) doc.Delete(fi.Symbol.Family.Id); else doc.Delete(e.Id); }
                catch { }
                tx.Commit();
            }
        }
    }
}
