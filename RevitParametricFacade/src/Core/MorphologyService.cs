/*
 * Turns a parametric morphology into a placed Revit family instance. Build evolves the parameters
 * into steps of mass pieces and converts each piece to solids through ToSolids and ToSolid. It
 * also adds arrows (built from Tube, Cone and Ball), driver arrows, text labels from Label and
 * markers. All of this is sorted into material slots, built into a family and placed in one
 * transaction, with the settings recorded on the instance. Geometry failures are counted as
 * skipped rather than aborting the run, and the busy indicator shown at the start is always hidden
 * in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    public static class MorphologyService
    {
        public const string Kind = "Morphology";
        /// <summary>
        /// Multiplier applied to every model coordinate and thickness before it reaches Revit,
        /// which measures lengths internally in feet.
        /// </summary>
        const double Ft = 3.280839895013123;

        /// <summary>
        /// Returns the placed instance and sets info to a one-line summary; if anything outside the
        /// guarded geometry steps throws, info stays null and the exception propagates after the
        /// busy indicator is hidden.
        /// </summary>
        public static FamilyInstance Build(Document doc, MorphologyParameters p, List<MaterialInfo> mats, out string info)
        {
            info = null;
            Busy.Show("Pelvatra is building the morphology...");
            try
            {
                var evo = MorphologyModel.Evolve(p);
                var b = new XYZ(p.BaseX, p.BaseY, p.BaseZ);
                var mass = new List<Solid>(); var added = new List<Solid>(); var cut = new List<Solid>();
                // Indexed by (int)a.Kind, so slot 0, 1 and 2 become the Moved, Added and Cut arrow
                // materials named further down.
                var arr = new List<Solid>[] { new List<Solid>(), new List<Solid>(), new List<Solid>() };
                // drv is keyed by driver key; usr is keyed by a six-digit hex RGB string so arrows
                // of the same user colour share one material slot.
                var drv = new Dictionary<string, List<Solid>>();
                var usr = new Dictionary<string, List<Solid>>();
                int skipped = 0;
                // Without AllSteps only the last step is built; for example, with 5 steps the loop
                // runs for s = 4 only.
                int from = !p.AllSteps ? evo.Count - 1 : 0;
                int made = 0;
                double[] offs = MorphologyModel.StepOffsets(p, evo);
                for (int s = from; s < evo.Count; s++)
                {
                    // Each step is shifted along X by its offset only when all steps are laid out
                    // together; a single step sits at the base point.
                    double ox = p.AllSteps ? offs[s] : 0.0;
                    foreach (var m in evo[s])
                    {
                        // Progress text is refreshed every 40 pieces rather than per piece.
                        if (++made % 40 == 0) Busy.Step("Volumes  " + made);
                        try
                        {
                            var got = ToSolids(m, b, ox);
                            // A piece that yields no solids counts as skipped; pieces tagged 1
                            // after the first step go to the accent list when all steps are shown,
                            // and everything else goes to the mass list.
                            if (got.Count == 0) skipped++;
                            else ((p.AllSteps && m.Tag == 1 && s > 0) ? added : mass).AddRange(got);
                        }
                        catch { skipped++; }
                    }
                    if (p.AllSteps || s == evo.Count - 1)
                    {
                        var th = Math.Max(p.Width, p.Depth);
                        // User-styled arrows drop the alpha channel and key on RRGGBB, so ARGB
                        // 0xFF102030 becomes "102030"; their thickness is scaled by the user
                        // width, floored at 0.2.
                        try { foreach (var a in MorphArrows.For(p, evo, s)) { if (a.User == null) Arrow(arr[(int)a.Kind], a, b, ox, th); else { var ch = System.Drawing.Color.FromArgb(a.User.Color); string key = ch.R.ToString("X2") + ch.G.ToString("X2") + ch.B.ToString("X2"); List<Solid> into; if (!usr.TryGetValue(key, out into)) usr[key] = into = new List<Solid>(); Arrow(into, a, b, ox, th * Math.Max(0.2, a.User.Width), a.User.Line, a.User.HeadShape); } } }
                        catch { skipped++; }
                    }
                    // Driver arrows are never drawn for step 0.
                    if (p.Drivers && s >= 1)
                    {
                        if (p.AllSteps || s == evo.Count - 1)
                        {
                            var th = Math.Max(p.Width, p.Depth);
                            // Headless driver arrows use 0.6 of the thickness and headed ones
                            // 0.85.
                            try { foreach (var a in MorphDrivers.For(p, evo, s)) { List<Solid> into; if (!drv.TryGetValue(a.Driver, out into)) drv[a.Driver] = into = new List<Solid>(); Arrow(into, a, b, ox, th * (a.NoHead ? 0.6 : 0.85)); } }
                            catch { skipped++; }
                        }
                    }
                    if (p.AllSteps && p.Labels)
                    {
                        // Label height is 7% of the larger footprint dimension with a 0.6 floor,
                        // times LabelSize (floored at 0.2); for example, width 20 gives 1.4, and
                        // width 5 gives 0.35, which is raised to 0.6.
                        double thk = Math.Max(p.Width, p.Depth), size = Math.Max(0.6, thk * 0.07) * Math.Max(0.2, p.LabelSize);
                        // LabelPlace 2 suppresses step labels.
                        if (p.LabelPlace != 2)
                        {
                            double cx, y;
                            MorphologyModel.LabelSpot(p, evo, offs, s, size, out cx, out y);
                            try { cut.AddRange(Label(MorphologyModel.StepLabel(p, s), b, cx, y, size, p)); } catch { skipped++; }
                            // Trend symbols are stripped from the metrics text, which is drawn at
                            // 55% height, 1.25 label heights above the step label when LabelPlace
                            // is 1 and 1.1 below it otherwise.
                            if (p.StepMetrics) try { cut.AddRange(Label(MorphDrivers.Metrics(evo, s).Replace("≈ ", "").Replace("▲ ", "").Replace("▼ ", ""), b, cx, p.LabelPlace == 1 ? y + size * 1.25 : y - size * 1.1, size * 0.55, p)); }
                                catch { skipped++; }
                        }
                        // Markers are created once, on the final step; MarkerSpots receives all
                        // offsets, so spots can cover every step.
                        if (s == evo.Count - 1)
                        {
                            double msz = Math.Max(0.6, thk * 0.07) * 1.2 * Math.Max(0.1, p.MarkerSize);
                            foreach (var spot in MorphologyModel.MarkerSpots(p, evo, offs, size))
                                foreach (var poly in MorphologyModel.MarkerShape(p.Marker, spot[0], spot[1], msz))
                                {
                                    var pts = new List<XYZ>();
                                    foreach (var q in poly) pts.Add(b.Add(new XYZ(q.X * Ft, q.Y * Ft, 0)));
                                    // A positive signed area marks the polygon as an outer loop;
                                    // markers and labels are 0.05 thick.
                                    try { cut.Add(FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(pts, XYZ.BasisZ, MorphologyModel.Area(poly) > 0) }, XYZ.BasisZ, 0.05 * Ft)); }
                                    catch { skipped++; }
                                }
                        }
                    }
                }
                var slots = new List<FamilyKit.Slot>();
                // Every slot is created with Merge = false.
                var S1 = new FamilyKit.Slot("Mass Material", Mat(mats, p.MassMaterial)) { Merge = false };
                S1.Solids.AddRange(mass); slots.Add(S1);
                var S2 = new FamilyKit.Slot("Accent Material", Mat(mats, p.AccentMaterial)) { Merge = false };
                // The accent slot also receives label and marker geometry collected in the cut
                // list.
                S2.Solids.AddRange(added); S2.Solids.AddRange(cut); slots.Add(S2);
                var ans = new[] { "Arrow Material - Moved", "Arrow Material - Added", "Arrow Material - Cut" };
                var aM = new[] { new MaterialInfo("Pelvatra - Arrow Dark", 32, 32, 32, false), new MaterialInfo("Pelvatra - Arrow Green", 46, 140, 88, false), new MaterialInfo("Pelvatra - Arrow Red", 205, 62, 48, false) };
                // Built-in arrow slots are added only when they hold solids and use fixed colours.
                for (int i = 0; i < 3; i++) if (arr[i].Count > 0) { var S = new FamilyKit.Slot(ans[i], aM[i]) { Merge = false }; S.Solids.AddRange(arr[i]); slots.Add(S); }
                foreach (var kv in usr)
                {
                    if (kv.Value.Count == 0) continue;
                    // The hex key is parsed back into RGB, so "102030" gives 0x102030, which
                    // splits into 16, 32 and 48.
                    var ch = Convert.ToInt32(kv.Key, 16);
                    var S = new FamilyKit.Slot("Arrow Material - #" + kv.Key, new MaterialInfo("Pelvatra - Arrow #" + kv.Key, (byte)(ch >> 16 & 255), (byte)(ch >> 8 & 255), (byte)(ch & 255), false)) { Merge = false };
                    S.Solids.AddRange(kv.Value); slots.Add(S);
                }
                foreach (var kv in drv)
                {
                    if (kv.Value.Count == 0) continue;
                    var c = MorphDrivers.ColorOf(kv.Key);
                    // An unknown driver key gives IndexOf -1, which is clamped to 0, so it borrows
                    // the first name.
                    var nm = MorphDrivers.Names[Math.Max(0, Array.IndexOf(MorphDrivers.Keys, kv.Key))];
                    var S = new FamilyKit.Slot("Driver Material - " + nm, new MaterialInfo("Pelvatra - Driver " + nm, c.R, c.G, c.B, false)) { Merge = false };
                    S.Solids.AddRange(kv.Value); slots.Add(S);
                }
                // The family is built before the placement transaction; dropped reports solids
                // FamilyKit discarded and is added to skipped in the summary.
                int dropped; var fam = FamilyKit.Build(doc, false, "Pelvatra Morphology - " + FamilyKit.Stamp(), slots, (List<FamilyKit.VoidLoop>)null, out dropped);
                using (var tx = new Transaction(doc, "Pelvatra - place morphology"))
                {
                    // Quiet.Apply is called on the transaction before Start.
                    Quiet.Apply(tx); tx.Start();
                    var inst = FamilyKit.PlaceAtOrigin(doc, fam);
                    // The record is stored on the new instance inside the same transaction as
                    // placement.
                    SettingsStore.Save(inst, new PelvatraRecord { Kind = Kind, Settings = SettingsStore.Serialize(p) });
                    tx.Commit();
                    double vol; double cx, cy;
                    MorphologyModel.Metrics(evo[evo.Count - 1], out vol, out cx, out cy);
                    // For example: "4 steps · 37 volumes · final 12,500 m³ · 2 skipped"; the
                    // skipped part appears only when the total is above zero.
                    info = evo.Count + " steps · " + (mass.Count + added.Count) + " volumes · final " + vol.ToString("#,0") + " m³" + (skipped + dropped > 0 ? " · " + (skipped + dropped) + " skipped" : "");
                    return inst;
                }
            }
            finally { Busy.Hide(); }
        }

        /// <summary>
        /// Tries a single solid first; if that returns null or throws, and the piece has sections,
        /// it falls back to one straight extrusion per consecutive section pair, losing any taper.
        /// An empty result makes Build count the piece as skipped.
        /// </summary>
        static List<Solid> ToSolids(MassPiece m, XYZ b, double ox)
        {
            var solids = new List<Solid>();
            try { var s0 = ToSolid(m, b, ox); if (s0 != null) { solids.Add(s0); return solids; } }
            catch { }
            if (m.Secs == null) return solids;
            double[] zz; var secs = MorphologyModel.Sections(m, out zz);
            for (int i = 0; i < secs.Count - 1; i++)
                try
                {
                    var L = new List<CurveLoop>();
                    foreach (var poly in secs[i])
                    {
                        var pts = new List<XYZ>();
                        foreach (var q in poly) pts.Add(b.Add(new XYZ((q.X + ox) * Ft, q.Y * Ft, zz[i] * Ft)));
                        L.Add(FamilyKit.Loop(pts, XYZ.BasisZ, MorphologyModel.Area(poly) > 0));
                    }
                    // Slab height is the gap between section levels, floored at 0.02.
                    solids.Add(FamilyKit.Extrude(L, XYZ.BasisZ, Math.Max(0.02, zz[i + 1] - zz[i]) * Ft));
                }
                catch { }
            return solids;
        }

        /// <summary>
        /// With fewer than two sections the loops are extruded at Z for height H (floored at 0.05).
        /// Otherwise each loop index r is lofted through secs[s][r], which assumes every section
        /// lists its loops in the same order as Loops. Outer lofts are unioned and holes
        /// subtracted; if every loop is a hole, outer stays null and null is returned.
        /// </summary>
        static Solid ToSolid(MassPiece m, XYZ b, double ox)
        {
            Func<Pt2, double, XYZ> P = (q, z) => b.Add(new XYZ((q.X + ox) * Ft, q.Y * Ft, z * Ft));
            if (m.Secs == null || m.Secs.Count < 2)
            {
                var loops = new List<CurveLoop>();
                foreach (var l in m.Loops)
                {
                    var pts = new List<XYZ>();
                    foreach (var q in l) pts.Add(P(q, m.Z));
                    loops.Add(FamilyKit.Loop(pts, XYZ.BasisZ, MorphologyModel.Area(l) > 0));
                }
                return FamilyKit.Extrude(loops, XYZ.BasisZ, Math.Max(0.05, m.H) * Ft);
            }
            double[] zz; var secs = MorphologyModel.Sections(m, out zz);
            Solid outer = null;
            var holes = new List<Solid>();
            for (int r = 0; r < m.Loops.Count; r++)
            {
                // A negative signed area marks a hole.
                bool isHole = MorphologyModel.Area(m.Loops[r]) < 0;
                var loft = new List<CurveLoop>();
                for (int s = 0; s < secs.Count; s++)
                {
                    var pts = new List<XYZ>();
                    foreach (var q in secs[s][r]) pts.Add(P(q, zz[s]));
                    // Loft profiles are all passed with the outer orientation; whether a loft is a
                    // hole is decided only by isHole.
                    loft.Add(FamilyKit.Loop(pts, XYZ.BasisZ, true));
                }
                // Boolean failures below are swallowed, so a piece may keep a part it failed to
                // union or subtract.
                var sol = GeometryCreationUtilities.CreateLoftGeometry(loft, new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
                if (isHole) holes.Add(sol);
                else if (outer == null) outer = sol;
                else try { BooleanOperationsUtils.ExecuteBooleanOperationModifyingOriginalSolid(outer, sol, RevitEnums.Union); } catch { }
            }
            foreach (var h in holes) try { BooleanOperationsUtils.ExecuteBooleanOperationModifyingOriginalSolid(outer, h, RevitEnums.Difference); } catch { }
            return outer;
        }

        static void Arrow(List<Solid> into, MorphArrow a, XYZ b, double ox, double size)
        {
            Arrow(into, a, b, ox, size, 0, 0);
        }
        static void Arrow(List<Solid> into, MorphArrow a, XYZ b, double ox, double size, int line, int headShape)
        {
            // A path with fewer than two points produces nothing.
            if (a.Path.Count < 2) return;
            // Shaft radius is 1.1% of size with a 0.06 floor, for example 0.22 for size 20; the
            // head is 6.5 radii long and 2.6 radii wide.
            double r = Math.Max(0.06, size * 0.011);
            double headL = r * 6.5, headR = r * 2.6;
            Func<double[], XYZ> P = q => b.Add(new XYZ((q[0] + ox) * Ft, q[1] * Ft, q[2] * Ft));
            var pts = new List<XYZ>();
            foreach (var q in a.Path) pts.Add(P(q));
            // Walks back from the end, dropping whole segments while the remaining distance
            // reaches past them, then pulls the last point back by what is left; for example,
            // final segments of 3 and 2 with d = 2.5 drop the 2-segment and move the end 0.5 along
            // the 3-segment.
            Func<List<XYZ>, double, List<XYZ>> trim = (l, d) =>
            {
                while (l.Count >= 2 && d > 0)
                {
                    var last = l[l.Count - 1]; var prev = l[l.Count - 2];
                    var seg = last.DistanceTo(prev);
                    if (seg > d) { l[l.Count - 1] = last.Add(prev.Subtract(last).Normalize().Multiply(d)); break; }
                    l.RemoveAt(l.Count - 1); d -= seg;
                }
                return l;
            };
            // Head positions are taken from the untrimmed path so heads land on the true ends.
            var tip = pts[pts.Count - 1]; var tipPrev = pts[pts.Count - 2];
            var start = pts[0]; var startNext = pts[1];
            // The shaft stops at 90% of the head length before the end, so the head overlaps the
            // shaft slightly.
            var body = a.NoHead ? new List<XYZ>(pts) : trim(new List<XYZ>(pts), headL * Ft * 0.9);
            // Reversing lets the same end-trim shorten the start for a two-headed arrow.
            if (a.BothEnds) { body.Reverse(); body = trim(body, headL * Ft * 0.9); body.Reverse(); }
            if (line == 0)
            {
                for (int i = 0; i + 1 < body.Count; i++)
                {
                    var p0 = body[i]; var p1 = body[i + 1];
                    double seg = p0.DistanceTo(p1);
                    // Segments shorter than 0.01 are skipped.
                    if (seg < 0.01) continue;
                    try { into.Add(Tube(p0, p1.Subtract(p0).Normalize(), seg, r * Ft)); } catch { }
                }
            }
            else
            {
                // Line style 1 uses long dashes (7 radii on, 4.5 off); any other nonzero style
                // uses short dashes (1.6 on, 3.2 off).
                double dlen = (line == 1 ? r * 7 : r * 1.6) * Ft, glen = (line == 1 ? r * 4.5 : r * 3.2) * Ft;
                // The phase is carried across segments, so the dash pattern continues around
                // corners.
                double phase = 0;
                for (int i = 0; i + 1 < body.Count; i++)
                {
                    var p0 = body[i]; var p1 = body[i + 1];
                    double seg = p0.DistanceTo(p1);
                    if (seg < 1e-6) continue;
                    var dir = p1.Subtract(p0).Normalize();
                    double at = 0;
                    while (at < seg)
                    {
                        double t = phase % (dlen + glen);
                        if (t < dlen)
                        {
                            double w = Math.Min(dlen - t, seg - at);
                            if (w > 0.01) try { into.Add(Tube(p0.Add(dir.Multiply(at)), dir, w, r * Ft)); } catch { }
                            at += w; phase += w;
                        }
                        else { double w = Math.Min(dlen + glen - t, seg - at); at += w; phase += w; }
                    }
                }
            }
            // Head shape 2 is a ball set back from the tip, 3 is a short wide disc, 1 is a
            // narrower cone, and anything else is the full cone.
            Action<XYZ, XYZ> head = (at, from) =>
            {
                var d = at.Subtract(from).Normalize();
                try
                {
                    if (headShape == 2) into.Add(Ball(at.Subtract(d.Multiply(headR * Ft * 0.6)), headR * Ft * 0.75));
                    else if (headShape == 3) into.Add(Tube(at.Subtract(d.Multiply(r * Ft)), d, r * 2 * Ft, headR * Ft));
                    else into.Add(Cone(at, d, headL * Ft, (headShape == 1 ? headR * 0.75 : headR) * Ft));
                }
                catch { }
            };
            if (!a.NoHead) head(tip, tipPrev);
            if (a.BothEnds) head(start, startNext);
        }
        static void Perp(XYZ d, out XYZ u, out XYZ v)
        {
            // The helper axis switches to X when d is nearly vertical, so the cross product does
            // not vanish.
            var a = Math.Abs(d.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            u = d.CrossProduct(a).Normalize();
            v = d.CrossProduct(u).Normalize();
        }
        static Solid Tube(XYZ p0, XYZ dir, double len, double r)
        {
            XYZ u, v; Perp(dir, out u, out v);
            var c = new CurveLoop();
            // Two half arcs form the closed circle that CurveLoop requires.
            c.Append(Arc.Create(p0, r, 0, Math.PI, u, v));
            c.Append(Arc.Create(p0, r, Math.PI, 2 * Math.PI, u, v));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { c }, dir, len);
        }
        static Solid Cone(XYZ tip, XYZ dir, double len, double r)
        {
            XYZ u, v; Perp(dir, out u, out v);
            // The triangle of base centre, rim point and tip is revolved around dir, which is the
            // frame's Z axis, to make the cone.
            var baseP = tip.Subtract(dir.Multiply(len));
            var pts = new List<XYZ> { baseP, baseP.Add(u.Multiply(r)), tip };
            return GeometryCreationUtilities.CreateRevolvedGeometry(
                new Frame(baseP, u, v, dir),
                new List<CurveLoop> { FamilyKit.Loop(pts, v, true) }, 0, 2 * Math.PI);
        }
        static Solid Ball(XYZ c, double r)
        {
            var cl = new CurveLoop();
            var top = c.Add(XYZ.BasisZ.Multiply(r)); var bot = c.Subtract(XYZ.BasisZ.Multiply(r));
            // The half-disc profile of an arc through the +X side and the axis line is revolved
            // about Z into a sphere.
            cl.Append(Arc.Create(top, bot, c.Add(XYZ.BasisX.Multiply(r))));
            cl.Append(Line.CreateBound(bot, top));
            return GeometryCreationUtilities.CreateRevolvedGeometry(
                new Frame(c, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ),
                new List<CurveLoop> { cl }, 0, 2 * Math.PI);
        }
        static List<Solid> Label(string text, XYZ b, double cx, double y, double h, MorphologyParameters p)
        {
            var out0 = new List<Solid>();
            double w, lh;
            // Outlines are generated left-aligned; w is the text width used for centring, and the
            // font falls back to Segoe UI.
            var gl = TextModel.Outline(new TextParameters { Text = text, Font = string.IsNullOrEmpty(p.LabelFont) ? "Segoe UI" : p.LabelFont, Bold = p.LabelBold, Height = h, Align = TextAlign.Left }, out w, out lh);
            // Overlapping glyph outlines are merged; if the merge fails, the unmerged outlines are
            // used.
            try { gl = GlyphUnion.Merge(gl, 0); } catch { }
            // LabelAlign 1 starts the text at cx; other values centre it on cx.
            double x0 = p.LabelAlign == 1 ? cx : cx - w / 2;
            Func<List<Pt2>, List<XYZ>> P = poly =>
            {
                var pts = new List<XYZ>();
                foreach (var q in poly) pts.Add(b.Add(new XYZ((x0 + q.X) * Ft, (y + q.Y) * Ft, 0)));
                return pts;
            };
            foreach (var gg in gl)
                try
                {
                    var L = new List<CurveLoop> { FamilyKit.Loop(P(gg.Outer), XYZ.BasisZ, true) };
                    foreach (var hole in gg.Holes) try { L.Add(FamilyKit.Loop(P(hole), XYZ.BasisZ, false)); } catch { }
                    out0.Add(FamilyKit.Extrude(L, XYZ.BasisZ, 0.05 * Ft));
                }
                catch { }
            return out0;
        }
        static MaterialInfo Mat(List<MaterialInfo> mats, string name)
        {
            // A null material leaves the slot on its category default.
            if (string.IsNullOrEmpty(name) || name == "By Category (default)") return null;
            if (mats != null) foreach (var x in mats) if (x.Name == name) return x;
            // A name that matches neither the list nor the catalogue gets a new light grey
            // material.
            return MaterialCatalog.FindPelvatra(name) ?? new MaterialInfo(name, 200, 200, 200, false);
        }
    }
}
