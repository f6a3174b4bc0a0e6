/*
 * Places dimension strings and spot elevations in a section, elevation or detail view that looks
 * horizontally. Build first measures the view's extent along its right direction (u) and in height
 * from the model elements it sees. It then gathers references: faces across the view, wall tops,
 * beam or footing undersides, floor and roof faces, levels, door and window edges, and grids.
 * Heights go into vertical strings through the Cast helper, and positions along u go into
 * horizontal strings; both are placed through the Dim helper, which retries with fewer references
 * and tags each result with a record keyed to the view's UniqueId. Previous finds the dimensions
 * carrying that record in a view, and IsSectionOrElevation decides whether a view qualifies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>Dimensions for a section or elevation: levels, floor and
    /// roof faces, wall, beam and footing tops, every door and window
    /// (sill, head and width), wall faces across the view, grids and
    /// spot elevations.</summary>
    public static class DimViewService
    {
        /// <summary>
        /// Tag written into each record Build saves; Previous matches dimensions by this value
        /// together with the view's UniqueId.
        /// </summary>
        public const string Kind = "DimsView";
        /// <summary>
        /// Feet per metre. Paper sizes in mm become model feet as mm × scale / 1000 × Ft: 10 mm at
        /// 1:100 gives 1 m, about 3.28 ft.
        /// </summary>
        private const double Ft = 1.0 / 0.3048;

        /// <summary>
        /// True only for a non-template Section, Elevation or Detail view whose view direction is
        /// nearly horizontal (|Z| under 0.02). A view type that cannot be read leaves an empty name
        /// and so gives false.
        /// </summary>
        public static bool IsSectionOrElevation(View v)
        {
            if (v == null || v.IsTemplate) return false;
            string vt = "";
            try { vt = v.ViewType.ToString(); } catch { }
            if (vt != "Section" && vt != "Elevation" && vt != "Detail") return false;
            try { XYZ d = v.ViewDirection; return d != null && Math.Abs(d.Z) < 0.02; } catch { return false; }
        }

        private static double Up(XYZ p)
        {
            return p.Z;
        }

        /// <summary>
        /// Collects the dimensions in the view whose stored record has Kind and this view's
        /// UniqueId, the pair Build writes. Dimensions without a record, or whose record fails to
        /// load, are left out.
        /// </summary>
        public static List<Element> Previous(Document doc, View view)
        {
            List<Element> olds = new List<Element>();
            foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Dimension)).ToElements())
            {
                PelvatraRecord r = null; try { r = SettingsStore.Load(e); } catch { }
                if (r != null && r.Kind == Kind && r.WallId == view.UniqueId) olds.Add(e);
            }
            return olds;
        }

        /// <summary>
        /// A height reference: Z in feet, the reference to dimension to, Pri (1 for faces and
        /// openings, 2 for levels; at equal heights the higher Pri is kept) and What, a label that
        /// Cast checks for "open".
        /// </summary>
        private sealed class Hz
        {
            public double Z; public Reference R; public int Pri;
            public string What;
        }

        /// <summary>A face's Z and whether it is horizontal, from a reference.</summary>
        private static double FaceZ(Document doc, Reference r, out bool flat)
        {
            flat = false;
            try
            {
                Element el = doc.GetElement(r.ElementId);
                PlanarFace pf = el == null ? null : el.GetGeometryObjectFromReference(r) as PlanarFace;
                // NaN marks a missing element or a non-planar face; AddSlab skips such faces.
                if (pf == null) return double.NaN;
                // flat holds when the normal points straight up or down, within 0.001 in Z.
                flat = Math.Abs(Math.Abs(pf.FaceNormal.Z) - 1.0) < 0.001;
                return pf.Origin.Z;
            }
            catch { return double.NaN; }
        }

        /// <summary>
        /// A position along the view (u, in feet from the view origin along its right direction)
        /// with its reference; used for faces across the view and for grids.
        /// </summary>
        private sealed class Vt { public double U; public Reference R; }

        /// <summary>A spot elevation on a reference.</summary>
        private static SpotDimension Spot(Document doc, View view, Reference r, XYZ pt, XYZ bend, XYZ end)
        {
            // The dimensioned point also serves as the reference point, with a leader from pt
            // through bend to end.
            return doc.Create.NewSpotElevation(view, r, pt, bend, end, pt, true);
        }

        /// <summary>Dimension a view that is not a wall seen from
        /// inside. Returns the number of dimension strings and spot
        /// elevations made.</summary>
        public static int Build(Document doc, View view, DimViewOptions o, out string note)
        {
            note = null;
            XYZ R = view.RightDirection, O = view.Origin;
            if (R == null || O == null) { note = "This view has no direction."; return 0; }
            // Only the plan part of the right direction is kept, so u is always a horizontal
            // distance.
            R = new XYZ(R.X, R.Y, 0).Normalize();
            // u of a point is its signed plan distance from the view origin along R; At turns (u,
            // z) back into a model point on the vertical plane through the origin.
            Func<XYZ, double> U = p => (p.X - O.X) * R.X + (p.Y - O.Y) * R.Y;
            Func<double, double, XYZ> At = (u, z) => new XYZ(O.X + R.X * u, O.Y + R.Y * u, z);
            // An unreadable scale falls back to 100, and a scale below 1 is raised to 1.
            double scale = 100; try { scale = Math.Max(1, view.Scale); } catch { }
            // first is the offset of the first string from the model, gap the spacing between
            // strings and ext the 2 mm overrun past the end references, all converted from paper
            // mm to model feet.
            double first = o.FirstMm * scale / 1000.0 * Ft;
            double gap = o.GapMm * scale / 1000.0 * Ft;
            double ext = 2.0 * scale / 1000.0 * Ft;

            DimensionType type = null;
            // With no name given, or no linear type of that name, type stays null and Dim uses the
            // NewDimension overload without a type.
            if (!string.IsNullOrEmpty(o.DimType))
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).ToElements())
                    if (e.Name == o.DimType && e is DimensionType && ((DimensionType)e).StyleType == DimensionStyleType.Linear)
                    {
                        type = (DimensionType)e;
                        break;
                    }

            // The view's local extent, from what is seen in it.
            double lo = double.MaxValue, hi = double.MinValue, z2 = double.MaxValue, z3 = double.MinValue;
            // lo and hi bound every bounding-box corner along u, and z2 and z3 bound their
            // heights. A category name that RevitEnums cannot resolve is skipped.
            foreach (string cName in new[] { "OST_Walls", "OST_Floors", "OST_Roofs", "OST_Columns",
                         "OST_StructuralColumns", "OST_Doors", "OST_Windows", "OST_CurtainWallPanels",
                         "OST_Stairs", "OST_GenericModel" })
            {
                BuiltInCategory bic;
                try { bic = RevitEnums.Get<BuiltInCategory>(cName); } catch { continue; }
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(bic).WhereElementIsNotElementType().ToElements())
                {
                    BoundingBoxXYZ bb = null;
                    try { bb = e.get_BoundingBox(null); } catch { }
                    if (bb == null) continue;
                    foreach (double x in new[] { bb.Min.X, bb.Max.X })
                        foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                        {
                            double u = U(new XYZ(x, y, 0));
                            lo = Math.Min(lo, u); hi = Math.Max(hi, u);
                        }
                    z2 = Math.Min(z2, bb.Min.Z); z3 = Math.Max(z3, bb.Max.Z);
                }
            }
            // lo still above hi means no element of these categories gave a bounding box.
            if (lo > hi) { note = "Nothing to dimension in this view (no walls, floors or roofs are seen)."; return 0; }

            // Faces across the view, and the tops of walls, beams and footings.
            List<Vt> wallFaces = new List<Vt>();
            List<Hz> tops = new List<Hz>(), slabs = new List<Hz>(), roofs = new List<Hz>();
            List<object[]> spotFaces = new List<object[]>();
            // Element geometry is read only when an option that uses faces across the view, wall
            // or beam tops, or spots is on.
            if (o.Walls || o.WidthOverall || o.Tops || o.Spots || o.OpeningWidths)
            {
                // ComputeReferences gives the faces references that dimensions can attach to; View
                // returns the geometry as shown in this view.
                Options opts = new Options { ComputeReferences = true, View = view };
                foreach (string cName in new[] { "OST_Walls", "OST_StructuralColumns", "OST_Columns",
                             "OST_StructuralFraming", "OST_StructuralFoundation" })
                {
                    BuiltInCategory bic;
                    try { bic = RevitEnums.Get<BuiltInCategory>(cName); } catch { continue; }
                    bool wall = cName == "OST_Walls", beam = cName == "OST_StructuralFraming",
                         footing = cName == "OST_StructuralFoundation";
                    foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(bic).WhereElementIsNotElementType().ToElements())
                    {
                        GeometryElement g = null;
                        try { g = e.get_Geometry(opts); } catch { }
                        if (g == null) continue;
                        // A column or footing is a family instance: its solids
                        // are inside a geometry *instance* (stored in the
                        // family's own coordinates), so read it through its
                        // transform.
                        List<Solid> solids = Solids(g);
                        foreach (Solid solid in solids)
                            foreach (Face fo in solid.Faces)
                            {
                                PlanarFace pfl = fo as PlanarFace;
                                if (pfl == null || pfl.Reference == null) continue;
                                XYZ n = pfl.FaceNormal;
                                // A normal within about 5.7° of R (|cos| above 0.995) means the
                                // face is seen edge on, as a vertical line across the view; its u
                                // is that of its origin.
                                if (Math.Abs(n.X * R.X + n.Y * R.Y) > 0.995)
                                    wallFaces.Add(new Vt { U = U(pfl.Origin), R = pfl.Reference });
                                else
                                {
                                    // Only faces whose normal is within the same tolerance of
                                    // straight up or down count as horizontal; sloped faces give
                                    // neither a top nor a spot.
                                    bool top = n.Z > 0.995, bottom = n.Z < -0.995;
                                    if ((top || bottom) && (wall || beam || footing))
                                    {
                                        // Top of a wall, underside of a beam
                                        // or footing.
                                        if ((top && wall) || (bottom && (beam || footing)))
                                            tops.Add(new Hz { Z = pfl.Origin.Z, R = pfl.Reference, Pri = 1,
                                                What = wall ? "wall top" : beam ? "beam soffit" : "foundation" });
                                    }
                                    // A spot elevation on a wall or beam top.
                                    if (top && (wall || beam))
                                    {
                                        XYZ pt = null;
                                        // The spot point is the face evaluated at the centre of
                                        // its UV box; a face where this fails gives no spot.
                                        try { BoundingBoxUV b = pfl.GetBoundingBox(); pt = pfl.Evaluate(new UV((b.Min.U + b.Max.U) / 2, (b.Min.V + b.Max.V) / 2)); } catch { }
                                        // spotFaces entries are {height, reference, point}, read
                                        // back by these positions in the spot pass.
                                        if (pt != null) spotFaces.Add(new object[] { pt.Z, pfl.Reference, pt });
                                    }
                                }
                            }
                    }
                }
                // Sorted by u, so the first and last entries are the outermost faces used by the
                // width strings.
                wallFaces.Sort((a, b) => a.U.CompareTo(b.U));
            }

            // Levels; those within this view's height are picked below.
            List<Hz> levels = new List<Hz>();
            foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Level)).ToElements())
            {
                Level lv = e as Level;
                if (lv == null) continue;
                // ProjectElevation is read directly, then read again through reflection, and the
                // second value replaces the first whenever that call succeeds.
                double z = lv.ProjectElevation;
                try { PropertyInfo pi = typeof(Level).GetProperty("ProjectElevation"); if (pi != null) z = (double)pi.GetValue(lv, null); } catch { }
                // Levels get Pri 2, so at the same height as a face the level's reference wins in
                // Cast and in the overall pick.
                levels.Add(new Hz { Z = z, R = new Reference(lv), Pri = 2, What = "level" });
            }
            levels.Sort((a, b) => a.Z.CompareTo(b.Z));
            if (o.Slabs || o.Overall || o.Spots)
            {
                // Floors and roofs seen edge on.
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(RevitEnums.Get<BuiltInCategory>("OST_Floors")).WhereElementIsNotElementType().ToElements())
                    AddSlab(e, false);
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(RevitEnums.Get<BuiltInCategory>("OST_Roofs")).WhereElementIsNotElementType().ToElements())
                    AddSlab(e, true);
                // Local function that adds straight into Build's slabs, roofs and spotFaces. Only
                // horizontal faces with a readable Z are kept; a floor gives its top and bottom
                // faces, a roof its top faces only.
                void AddSlab(Element e, bool roof)
                {
                    HostObject ho = e as HostObject;
                    if (ho == null) return;
                    foreach (bool top in new[] { true, false })
                    {
                        if (roof && !top) continue;   // a roof has no bottom
                        IList<Reference> refs = null;
                        try { refs = top ? HostObjectUtils.GetTopFaces(ho) : HostObjectUtils.GetBottomFaces(ho); } catch { }
                        if (refs == null) continue;
                        foreach (Reference r in refs)
                        {
                            bool flat;
                            double z = FaceZ(doc, r, out flat);
                            if (!flat || double.IsNaN(z)) continue;
                            (roof ? roofs : slabs).Add(new Hz { Z = z, R = r, Pri = 1,
                                What = roof ? "roof" : top ? "slab top" : "slab bottom" });
                            // Only top faces give a spot candidate; a face that is not planar here
                            // throws, and the catch skips it.
                            if (top)
                                try
                                {
                                    PlanarFace pf = e.GetGeometryObjectFromReference(r) as PlanarFace;
                                    BoundingBoxUV b = pf.GetBoundingBox();
                                    XYZ pt = pf.Evaluate(new UV((b.Min.U + b.Max.U) / 2, (b.Min.V + b.Max.V) / 2));
                                    spotFaces.Add(new object[] { z, r, pt });
                                }
                                catch { }
                        }
                    }
                }
            }

            // Levels within 1 ft of the view's height range count as seen. With none inside, the
            // lowest level (levels is sorted upward) is used, so vertical strings still have a
            // level.
            List<Hz> seen = levels.FindAll(h => h.Z >= z2 - 1.0 && h.Z <= z3 + 1.0);
            if (seen.Count == 0 && levels.Count > 0) seen.Add(levels[0]);

            // made and failed are shared with Dim and Cast; Cast may lower failed to cancel a
            // failure that it then retries.
            int made = 0, failed = 0;
            // The options are serialized once and stored with every dimension and spot elevation
            // made.
            string rec = SettingsStore.Serialize(o);
            // Dim places one string along ln through refs. Fewer than two references do nothing
            // and count no failure. If the whole set is refused and has more than two references,
            // up to three anchors are tried in turn. Each other reference is tested by a throwaway
            // two-reference dimension with the anchor, and the string is rebuilt from the anchor
            // plus those that worked. Example: A,B,C,D with C refused against A gives A,B,D.
            Func<List<Reference>, Line, bool> Dim = (refs, ln) =>
            {
                if (refs.Count < 2) return false;
                ReferenceArray arr = new ReferenceArray();
                foreach (Reference r in refs) arr.Append(r);
                Dimension dim = null;
                try { dim = type != null ? doc.Create.NewDimension(view, ln, arr, type) : doc.Create.NewDimension(view, ln, arr); }
                catch (Exception ex) { Log.Write("dims (view) failed: " + ex.Message); }
                if (dim == null && refs.Count > 2)
                {
                    // At most min(3, n−1) anchors, so with three references only refs[0] and
                    // refs[1] are tried.
                    for (int drop = 0; dim == null && drop < Math.Min(3, refs.Count - 1); drop++)
                    {
                        List<Reference> good = new List<Reference> { refs[drop] };
                        for (int i = 0; i < refs.Count; i++) if (i != drop)
                        {
                            ReferenceArray pair = new ReferenceArray();
                            pair.Append(refs[drop]); pair.Append(refs[i]);
                            Dimension t = null;
                            // Test dimensions use the default type and are deleted at once; only
                            // whether they were made matters.
                            try { t = doc.Create.NewDimension(view, ln, pair); } catch { }
                            if (t != null)
                            {
                                good.Add(refs[i]);
                                try { doc.Delete(t.Id); } catch { }
                            }
                        }
                        if (good.Count < 2) continue;
                        ReferenceArray ga = new ReferenceArray();
                        foreach (Reference r in good) ga.Append(r);
                        try { dim = type != null ? doc.Create.NewDimension(view, ln, ga, type) : doc.Create.NewDimension(view, ln, ga); }
                        catch { }
                    }
                }
                // Every call that ends without a dimension adds one failure.
                if (dim == null) { failed++; return false; }
                // The record lets Previous find this dimension again; if saving it fails, the
                // dimension still counts as made.
                try { SettingsStore.Save(dim, new PelvatraRecord { Kind = Kind, Settings = rec, WallId = view.UniqueId }); } catch { }
                if (o.SmartText) DimSmart.TryFix(dim, view);
                made++;
                return true;
            };
            // A vertical string at u through the given heights, one
            // reference per height; failing that, and with no opening in
            // it, a string through the levels alone.
            Func<List<Hz>, double, bool> Cast = (hs, u) =>
            {
                // Heights are sorted upward, and at equal Z the higher Pri comes first. An entry
                // within 0.01 ft of the last kept one is dropped. Example: a level at 10.000 and a
                // slab top at 10.005 keep only the level. The line runs from ext below the lowest
                // kept height to ext above the highest.
                List<Hz> lv = new List<Hz>(hs);
                lv.Sort((a, b) => a.Z == b.Z ? b.Pri.CompareTo(a.Pri) : a.Z.CompareTo(b.Z));
                List<Reference> rs = new List<Reference>();
                double last = double.NaN, first = double.NaN, lastz = double.NaN;
                foreach (Hz h in lv) if (double.IsNaN(last) || Math.Abs(h.Z - last) >= 0.01)
                {
                    rs.Add(h.R); last = h.Z; if (double.IsNaN(first)) first = h.Z; lastz = h.Z;
                }
                if (rs.Count < 2) return false;
                if (Dim(rs, Line.CreateBound(At(u, first - ext), At(u, lastz + ext)))) return true;
                // Retry with the levels only; the failure is not counted.
                List<Hz> core = lv.FindAll(h => h.Pri >= 2);
                // The levels-only retry runs only with two or more levels, some non-level entries
                // to drop, and no opening sill or head in the list.
                if (core.Count >= 2 && core.Count < lv.Count &&
                    !lv.Exists(delegate(Hz h) { return h.What == "open"; }))
                {
                    // Cancels the failure counted by the first attempt, so a retry that also fails
                    // counts once and one that succeeds counts none.
                    failed--;
                    List<Reference> rs2 = new List<Reference>();
                    double last2 = double.NaN, first2 = double.NaN, lastz2 = double.NaN;
                    foreach (Hz h in core) if (double.IsNaN(last2) || Math.Abs(h.Z - last2) >= 0.01)
                    {
                        rs2.Add(h.R); last2 = h.Z; if (double.IsNaN(first2)) first2 = h.Z; lastz2 = h.Z;
                    }
                    return rs2.Count >= 2 && Dim(rs2, Line.CreateBound(At(u, first2 - ext), At(u, lastz2 + ext)));
                }
                return false;
            };

            // Vertical strings on each side: levels, slabs, tops and roofs
            // in one chain, then the overall height outside it.
            List<double> sides = new List<double>();
            // Side "Right" keeps only the right side and "Left" only the left; any other value
            // gives both.
            if (o.Side != "Right") sides.Add(-1);
            if (o.Side != "Left") sides.Add(1);
            foreach (double s in sides)
            {
                // z is a position along u here: first beyond lo on the left or beyond hi on the
                // right. Each string that is placed pushes it out by gap.
                double z = s < 0 ? lo - first : hi + first;
                // Stays at 99 when no chain is built, which passes the lvStrings > 2 test below.
                int lvStrings = 99;
                if (o.Levels || o.Slabs || o.Tops)
                {
                    List<Hz> allLv = new List<Hz>();
                    if (o.Levels) allLv.AddRange(seen);
                    if (o.Slabs) allLv.AddRange(slabs);
                    if (o.Tops) { allLv.AddRange(tops); allLv.AddRange(roofs); }
                    // Without levels in the chain, the lowest seen level is still added as one
                    // more reference.
                    if (!o.Levels && seen.Count > 0) allLv.Add(seen[0]);   // to shoulder the cast
                    List<double> distinct = new List<double>();
                    // lvStrings counts the chain's distinct heights (0.01 ft apart). With only
                    // two, the chain already shows the overall height, so the overall string below
                    // is not drawn.
                    foreach (Hz h in allLv) if (!distinct.Exists(delegate(double zz) { return Math.Abs(zz - h.Z) < 0.01; })) distinct.Add(h.Z);
                    lvStrings = distinct.Count;
                    // The next string moves out by gap only if this one was placed.
                    if (Cast(allLv, z)) z += s * gap;
                }
                if (o.Overall)
                {
                    List<Hz> all = new List<Hz>(seen); all.AddRange(roofs); all.AddRange(slabs);
                    if (all.Count >= 2)
                    {
                        Hz a0 = null, b0 = null;
                        foreach (Hz h in all)
                        {
                            // a0 ends as the lowest entry and b0 as the highest. Within 0.01 ft of
                            // the current pick, an entry with higher Pri replaces it, so a level
                            // wins over a slab face at the same height.
                            if (a0 == null || h.Z < a0.Z - 0.001 || (Math.Abs(h.Z - a0.Z) < 0.01 && h.Pri > a0.Pri)) a0 = h;
                            if (b0 == null || h.Z > b0.Z + 0.001 || (Math.Abs(h.Z - b0.Z) < 0.01 && h.Pri > b0.Pri)) b0 = h;
                        }
                        // Drawn only for a height above 0.05 ft and when the chain had more than
                        // two distinct heights.
                        if (a0 != null && b0 != null && b0.Z - a0.Z > 0.05 && lvStrings > 2)
                            Cast(new List<Hz> { a0, b0 }, z);
                    }
                }
            }

            // Openings: every door and window, with its sill and head.
            List<FamilyInstance> ops = new List<FamilyInstance>();
            // Only doors and windows placed by a point are collected; the list feeds both the sill
            // and head strings and the width strings.
            foreach (BuiltInCategory bic in new[] { RevitEnums.Doors, RevitEnums.Windows })
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(bic).WhereElementIsNotElementType().ToElements())
                {
                    FamilyInstance fi = e as FamilyInstance;
                    if (fi != null && e.Location is LocationPoint) ops.Add(fi);
                }
            if (o.Openings && ops.Count > 0)
            {
                // Openings grouped in columns, by their centre along the view.
                List<List<object[]>> cols = new List<List<object[]>>();
                foreach (FamilyInstance oi in ops)
                {
                    IList<Reference> oRefs = null, oSyms = null;
                    try
                    {
                        // Bottom and Top references give the sill and the head; an opening missing
                        // either is skipped.
                        oRefs = oi.GetReferences(FamilyInstanceReferenceType.Bottom);
                        oSyms = oi.GetReferences(FamilyInstanceReferenceType.Top);
                    }
                    catch { }
                    if (oRefs == null || oRefs.Count == 0 || oSyms == null || oSyms.Count == 0) continue;
                    BoundingBoxXYZ bb = null;
                    try { bb = oi.get_BoundingBox(null); } catch { }
                    if (bb == null) continue;
                    // half is the largest u distance from the insertion point to a bounding-box
                    // corner, so u + half is the opening's right edge along the view.
                    double u = U(((LocationPoint)oi.Location).Point), half = 0;
                    foreach (double x in new[] { bb.Min.X, bb.Max.X })
                        foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                            half = Math.Max(half, Math.Abs(U(new XYZ(x, y, 0)) - u));
                    object[] part = new object[] { u, half, oRefs[0], oSyms[0], bb.Min.Z, bb.Max.Z };
                    // An opening joins the first column whose first member lies within 600 mm
                    // (about 1.97 ft) in u; otherwise it starts a new column. Entries are {u,
                    // half, sill ref, head ref, bottom Z, top Z}.
                    List<object[]> col = cols.Find(delegate(List<object[]> c) { return Math.Abs((double)c[0][0] - u) < 600.0 / 1000.0 * Ft; });
                    if (col == null) cols.Add(new List<object[]> { part }); else col.Add(part);
                }
                foreach (List<object[]> col in cols)
                {
                    double maxE = double.MinValue; double topOp = double.MinValue, bottomOp = double.MaxValue;
                    List<Hz> refd = new List<Hz>();
                    foreach (object[] part in col)
                    {
                        maxE = Math.Max(maxE, (double)part[0] + (double)part[1]);
                        bottomOp = Math.Min(bottomOp, (double)part[4]);
                        topOp = Math.Max(topOp, (double)part[5]);
                        refd.Add(new Hz { Z = (double)part[4], R = (Reference)part[2], Pri = 1, What = "open" });
                        refd.Add(new Hz { Z = (double)part[5], R = (Reference)part[3], Pri = 1, What = "open" });
                    }
                    // The level at or just below the lowest opening, and the
                    // levels between the lowest sill and the highest head.
                    Hz below = null;
                    // below is the highest seen level at or within 0.01 ft under the lowest sill.
                    foreach (Hz h in seen) if (h.Z <= bottomOp + 0.01 && (below == null || h.Z > below.Z)) below = h;
                    if (below != null) refd.Add(below);
                    foreach (Hz h in seen) if (h.Z > bottomOp + 0.01 && h.Z < topOp - 0.01) refd.Add(h);
                    // The string sits 0.6 × first right of the column's right edge, with the edge
                    // clamped to 0.5 × first inside hi. Example: first = 3.28 and hi = 30 clamp an
                    // edge of 29 to 28.36, putting the string at 30.33, inside the side strings at
                    // hi + first.
                    if (maxE > hi - first * 0.5) maxE = hi - first * 0.5;
                    // The list holds "open" entries, so Cast makes no levels-only retry here.
                    Cast(refd, maxE + first * 0.6);
                }
            }

            // Every opening's width, from its left and right edges, between
            // the outermost faces across the view, below the openings.
            if (o.OpeningWidths && ops.Count > 0)
            {
                // Openings are grouped by sill height, and each group gets
                // its own string.
                List<List<object[]>> byX = new List<List<object[]>>();
                foreach (FamilyInstance oi in ops)
                {
                    IList<Reference> l = null, r2 = null;
                    try
                    {
                        l = oi.GetReferences(FamilyInstanceReferenceType.Left);
                        r2 = oi.GetReferences(FamilyInstanceReferenceType.Right);
                    }
                    catch { }
                    if (l == null || r2 == null || l.Count == 0 || r2.Count == 0) continue;
                    // A door or window face on the end of a wall is normal
                    // to the wall, so it reads as a plan face: keep only the
                    // ones across the wall (in the view's depth).
                    XYZ fo = null;
                    try { fo = oi.FacingOrientation; } catch { }
                    // Openings whose facing lies more than 0.3 along R are skipped.
                    if (fo != null && Math.Abs(fo.X * R.X + fo.Y * R.Y) > 0.3) continue;
                    BoundingBoxXYZ bb = null;
                    try { bb = oi.get_BoundingBox(null); } catch { }
                    if (bb == null) continue;
                    object[] part = new object[] { bb.Min.Z, U(((LocationPoint)oi.Location).Point), l[0], r2[0] };
                    // Grouped by bounding-box bottom: an opening within 300 mm (about 0.98 ft) of
                    // a group's first member joins it. Entries are {bottom Z, u, left ref, right
                    // ref}.
                    List<object[]> col = byX.Find(delegate(List<object[]> x) { return Math.Abs((double)x[0][0] - bb.Min.Z) < 300.0 / 1000.0 * Ft; });
                    if (col == null) byX.Add(new List<object[]> { part }); else col.Add(part);
                }
                foreach (List<object[]> col in byX)
                {
                    // Sorted by u, so the references run left to right, framed by the outermost
                    // wall faces when there are at least two.
                    col.Sort((a, b) => ((double)a[1]).CompareTo((double)b[1]));
                    List<Reference> refs = new List<Reference>();
                    double far = double.MaxValue, faceA = double.MinValue, lowest = double.MaxValue;
                    if (wallFaces.Count >= 2) refs.Add(wallFaces[0].R);
                    foreach (object[] p in col)
                    {
                        refs.Add((Reference)p[2]); refs.Add((Reference)p[3]);
                        far = Math.Min(far, (double)p[1]);
                        faceA = Math.Max(faceA, (double)p[1]);
                        lowest = Math.Min(lowest, (double)p[0]);
                    }
                    if (wallFaces.Count >= 2) { refs.Add(wallFaces[wallFaces.Count - 1].R); far = Math.Min(far, wallFaces[0].U); faceA = Math.Max(faceA, wallFaces[wallFaces.Count - 1].U); }
                    // The string sits 0.6 × first below the group's lowest sill and runs 0.5 ×
                    // first past the outermost u at each end.
                    lowest -= first * 0.6;
                    Dim(refs, Line.CreateBound(At(far - first * 0.5, lowest), At(faceA + first * 0.5, lowest)));
                }
            }

            // The wall's width: every wall face across it
            // (wall widths vary from one wall to the next).
            double year = z2 - first;
            // Wall strings go at year, first below the lowest point seen. Faces within 3 mm (about
            // 0.0098 ft) in u of the last kept face are dropped as duplicates.
            List<Vt> faces = new List<Vt>();
            foreach (Vt f in wallFaces)
                if (faces.Count == 0 || Math.Abs(f.U - faces[faces.Count - 1].U) > 3.0 / 1000.0 * Ft) faces.Add(f);
            if (faces.Count >= 2)
            {
                double wallA = faces[0].U - ext, wallB = faces[faces.Count - 1].U + ext;
                // With more than two faces, the chain gives each width. With exactly two, the
                // chain would equal the overall width, so Walls then draws only the overall
                // string.
                bool many = faces.Count > 2;
                if (o.Walls && many)
                {
                    List<Reference> refs = new List<Reference>();
                    foreach (Vt f in faces) refs.Add(f.R);
                    // The overall string moves down by gap only if the chain was placed.
                    if (Dim(refs, Line.CreateBound(At(wallA, year), At(wallB, year)))) year -= gap;
                }
                if (o.WidthOverall || (o.Walls && !many))
                    Dim(new List<Reference> { faces[0].R, faces[faces.Count - 1].R },
                        Line.CreateBound(At(wallA, year), At(wallB, year)));
            }

            // Spot elevations on wall and beam tops, slab tops and roofs,
            // one for each height.
            int spots = 0;
            if (o.Spots && spotFaces.Count > 0)
            {
                // Sorted by height, so each spot skips faces within 10 mm above the last one
                // placed.
                spotFaces.Sort((a, b) => ((double)a[0]).CompareTo((double)b[0]));
                double lastZ = double.NaN, off = 3.0 * scale / 1000.0 * Ft;
                foreach (object[] f in spotFaces)
                {
                    double z = (double)f[0];
                    // lastZ changes only when a spot is made, so a failed spot leaves the next
                    // face at that height free to try.
                    if (!double.IsNaN(lastZ) && Math.Abs(z - lastZ) < 10.0 / 1000.0 * Ft) continue;
                    XYZ pt = (XYZ)f[2];
                    // The leader rises off (3 mm at view scale) above the point, then runs 2 × off
                    // against R, to the left in the view.
                    XYZ bend = new XYZ(pt.X, pt.Y, pt.Z + off);
                    XYZ end = new XYZ(bend.X - R.X * off * 2, bend.Y - R.Y * off * 2, bend.Z);
                    SpotDimension sd = null;
                    // A MissingMethodException stops all further spots; any other error only skips
                    // this face.
                    try { sd = Spot(doc, view, (Reference)f[1], pt, bend, end); }
                    catch (Exception e) { Log.Write("spot elevation failed: " + e.Message); if (e is MissingMethodException) break; }
                    if (sd != null)
                    {
                        try { SettingsStore.Save(sd, new PelvatraRecord { Kind = Kind, Settings = rec, WallId = view.UniqueId }); } catch { }
                        spots++; lastZ = z;
                    }
                }
            }

            // Grid lines crossing the view, with their own chain of
            // dimensions and a total.
            if (o.Grids || o.GridOverall)
            {
                List<Vt> grids = new List<Vt>();
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Grid)).ToElements())
                {
                    Grid g = e as Grid;
                    Line gl = g == null ? null : g.Curve as Line;
                    if (gl == null) continue;
                    XYZ dir = gl.GetEndPoint(1).Subtract(gl.GetEndPoint(0));
                    double len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
                    // Only straight grids whose plan direction is nearly square to R (|cos| at
                    // most 0.02), so that they cross the view, are kept; u is taken at each grid's
                    // start point.
                    if (len < 1e-6 || Math.Abs((dir.X * R.X + dir.Y * R.Y) / len) > 0.02) continue;
                    grids.Add(new Vt { U = U(gl.GetEndPoint(0)), R = new Reference(g) });
                }
                grids.Sort((a, b) => a.U.CompareTo(b.U));
                List<Vt> gridsUp = new List<Vt>();
                foreach (Vt q in grids)
                    if (gridsUp.Count == 0 || Math.Abs(q.U - gridsUp[gridsUp.Count - 1].U) > 0.01) gridsUp.Add(q);
                if (gridsUp.Count >= 2)
                {
                    // Strings go above the highest point unless GridSide is "Bottom"; step moves
                    // each next string further from the model.
                    bool above = o.GridSide != "Bottom";
                    double y = above ? z3 + first : z2 - first, step = above ? gap : -gap;
                    double s = gridsUp[0].U - ext, f = gridsUp[gridsUp.Count - 1].U + ext;
                    if (o.Grids)
                    {
                        List<Reference> refs = new List<Reference>();
                        foreach (Vt q in gridsUp) refs.Add(q.R);
                        if (Dim(refs, Line.CreateBound(At(s, y), At(f, y)))) y += step;
                    }
                    // A total needs three or more grids, since with two it would repeat the chain.
                    if (o.GridOverall && gridsUp.Count >= 3)
                        Dim(new List<Reference> { gridsUp[0].R, gridsUp[gridsUp.Count - 1].R }, Line.CreateBound(At(s, y), At(f, y)));
                }
            }

            // failed already reflects Cast's cancelled retries, so it counts strings left
            // unplaced.
            if (failed > 0) note = failed + " dimension string(s) could not be placed (Revit refused their references).";
            Log.Write("dims in " + view.Name + ": " + made + " strings, " + spots + " spot elevations, " + failed +
                      " failed, " + seen.Count + " levels, " + slabs.Count + " slab faces, " + wallFaces.Count + " wall faces, " +
                      tops.Count + " tops, " + ops.Count + " openings");
            // The count adds dimension strings and spot elevations, and is 0 when nothing was
            // made.
            return made + spots;
        }

        /// <summary>The solids of an element, those of its family instance geometry included.</summary>
        internal static List<Solid> Solids(GeometryElement g)
        {
            List<Solid> solids = new List<Solid>();
            foreach (GeometryObject go in g)
            {
                Solid s = go as Solid;
                // Solids of 1e-9 cubic feet or less are skipped, which drops empty solids that
                // carry no usable faces.
                if (s != null && s.Volume > 0.000000001) { solids.Add(s); continue; }
                GeometryInstance gi = go as GeometryInstance;
                if (gi == null) continue;
                try
                {
                    // GetInstanceGeometry returns the instance's solids in model coordinates, so
                    // their faces compare with R and Z directly. Only one level of instance is
                    // opened, and an instance that throws is skipped.
                    foreach (GeometryObject go2 in gi.GetInstanceGeometry())
                    {
                        Solid s2 = go2 as Solid;
                        if (s2 != null && s2.Volume > 0.000000001) solids.Add(s2);
                    }
                }
                catch { }
            }
            return solids;
        }
    }
}
