/*
 * Builds a dome or a free-form mass as a new Revit family, places one instance of it and records
 * on that instance the settings it was built from. Each build collects solids into separate lists
 * (shell, mullions and, for the sculpted dome, glass and an inner skin) and wraps each list in a
 * FamilyKit.Slot tied to a material. The slots go to FamilyKit.Build, and Place then puts the
 * family in the document inside its own transaction. Lengths from the parameter objects are
 * multiplied by Ft, which converts metres to Revit's internal feet, and are offset from the base
 * point. Problems are not thrown but collected in the info out-string, and Delete removes a placed
 * mass by deleting its whole family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The dome and the free-form mass, as Revit family instances.
    /// </summary>
    public static class MassService
    {
        /// <summary>
        /// The kind strings are saved with each instance by Place, together with the serialized
        /// parameters.
        /// </summary>
        public const string KindDome = "Dome";
        public const string KindFree = "FreeForm";
        /// <summary>
        /// Each prefix is joined to FamilyKit.Stamp() to name each new family.
        /// </summary>
        public const string DomePrefix = "Pelvatra Dome - ";
        public const string FreePrefix = "Pelvatra Form - ";

        /// <summary>
        /// Metres to feet, since 0.3048 metres make one foot. For example, 10 m times Ft is about
        /// 32.81 ft.
        /// </summary>
        const double Ft = 1.0 / 0.3048;

        /// <summary>
        /// How many shell pieces go into one tessellated set before the set is checked
        /// and, if it does not hold, split in half.
        /// </summary>
        const int SetSize = 150;

        /// <summary>
        /// The most mullions one family is asked to carry. <c>Mullions.Fit</c> first asks the
        /// model for less before it gives up.
        /// </summary>
        public const int MaxMullions = 1000;

        // ============================================================== dome

        public static FamilyInstance BuildDome(Document doc, DomeParameters p, List<MaterialInfo> mats, out string info)
        {
            // info stays null unless some step below has something to report.
            info = null;
            XYZ baseO = new XYZ(p.BaseX, p.BaseY, p.BaseZ);

            var shell = new List<Solid>();
            var mullions = new List<Solid>();
            var glass = new List<Solid>();
            var innerSkin = new List<Solid>();
            int skipped = 0;

            // A frame at the base point with world axes. CreateRevolvedGeometry turns profiles
            // about this frame's Z axis, so the dome stands upright on the base.
            var frame = new Frame(baseO, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
            // Sculpted domes come as meshes and are tessellated; otherwise the shell is a simple
            // revolved profile.
            if (p.ShowShell && DomeShell.IsSculpted(p))
            {
                ShellMesh outer, inner, drum;
                DomeShell.Build(p, out outer, out inner, out drum);

                // The outer mesh and the mesh from DomeShell.Drum both go to the shell slot. The
                // inner mesh goes to glass and the drum out-mesh goes to the inner skin.
                skipped += AddSolids(outer, baseO, shell);
                skipped += AddSolids(DomeShell.Drum(p, outer.NU), baseO, shell);
                if (inner != null) skipped += AddSolids(inner, baseO, glass);
                if (drum != null)  skipped += AddSolids(drum, baseO, innerSkin);

                // An empty shell outranks the skipped count, so only the more serious message is
                // shown.
                if (shell.Count == 0)
                    info = "The shell could not be built - try fewer openings or a coarser grid.";
                else if (skipped > 0)
                    info = skipped + " small pieces of the shell were skipped.";
            }
            else if (p.ShowShell)
            {
                try
                {
                    var sec = DomeModel.ShellProfile(p, 48);
                    var pts = new List<XYZ>();
                    // Each profile point is [radial, height] in metres, placed in the XZ plane
                    // through the base so it can be revolved about Z.
                    foreach (var q in sec) pts.Add(baseO.Add(new XYZ(q[0] * Ft, 0, q[1] * Ft)));
                    var loop = FamilyKit.Loop(pts, XYZ.BasisY.Multiply(-1), true);
                    // A full turn from 0 to 2π gives a closed solid of revolution.
                    shell.Add(GeometryCreationUtilities.CreateRevolvedGeometry(frame, new List<CurveLoop> { loop }, 0, 2 * Math.PI));
                }
                catch (Exception ex) { info = "Shell: " + ex.Message; }

                // A short vertical drum under the dome.
                if (p.Drum > 0.01)
                {
                    try
                    {
                        // The drum wall is at least 0.05 m thick. With Shell 0.02 and Radius 10,
                        // the rectangle runs from 9.95 to 10 m radius and from 0 to Drum in
                        // height.
                        double ro = p.Radius * Ft, dr = Math.Max(0.05, p.Shell) * Ft, dz = p.Drum * Ft;
                        var drumPts = new List<XYZ> {
                            baseO.Add(new XYZ(ro - dr, 0, 0)), baseO.Add(new XYZ(ro, 0, 0)),
                            baseO.Add(new XYZ(ro, 0, dz)),    baseO.Add(new XYZ(ro - dr, 0, dz)) };
                        shell.Add(GeometryCreationUtilities.CreateRevolvedGeometry(frame,
                            new List<CurveLoop> { FamilyKit.Loop(drumPts, XYZ.BasisY.Multiply(-1), true) },
                            0, 2 * Math.PI));
                    }
                    catch { skipped++; }
                }
            }

            // DomeMullions may reduce the grid to stay under MaxMullions and then appends a note
            // to info.
            foreach (var s in DomeMullions(p, ref info))
            {
                var seg = s;
                try
                {
                    // A round section becomes a tube. Otherwise a rectangular beam is built
                    // between the segment ends, oriented by the segment's Up vector.
                    var solid = p.Section == MullionShape.Round
                        ? Round(seg, baseO, p.MullionWidth)
                        : FamilyKit.Beam(ToXYZ(seg.A, baseO), ToXYZ(seg.B, baseO), new XYZ(seg.Up.X, seg.Up.Y, seg.Up.Z),
                                         p.MullionWidth * Ft, p.MullionDepth * Ft);
                    // A failed or null member is left out. Only exceptions are counted as skipped.
                    if (solid != null) mullions.Add(solid);
                }
                catch { skipped++; }
            }

            // Gather unions members 40 at a time, but only when there are more than 60.
            mullions = Gather(mullions, 40);

            bool sc = DomeShell.IsSculpted(p);
            var ribs = new FamilyKit.Slot("Shell Material", Mat(mats, p.ShellMaterial)) { Merge = !sc };
            ribs.Solids.AddRange(shell);
            var mul = new FamilyKit.Slot("Mullion Material", Mat(mats, p.MullionMaterial));
            mul.Solids.AddRange(mullions);

            var slots = new List<FamilyKit.Slot> { ribs, mul };

            // The glass on its own material. Only the sculpted shell produces one.
            if (glass.Count > 0)
            {
                var gl = new FamilyKit.Slot("Glass Material", Mat(mats, p.GlassMaterial)) { Merge = false };
                gl.Solids.AddRange(glass);
                slots.Add(gl);
            }

            // The second shell, on its own material.
            if (innerSkin.Count > 0)
            {
                var isk = new FamilyKit.Slot("Inner Skin Material", Mat(mats, p.InnerMaterial)) { Merge = false };
                isk.Solids.AddRange(innerSkin);
                slots.Add(isk);
            }

            // FamilyKit.Build creates the family from the slots; its last out value is discarded.
            var fam = FamilyKit.Build(doc, p.AsMass, DomePrefix + FamilyKit.Stamp(), slots, null, out _);
            // Place opens and commits its own transaction for the instance.
            return Place(doc, fam, KindDome, SettingsStore.Serialize(p));
        }

        /// <summary>
        /// The shell, converted from mesh pieces to solids.
        ///
        /// The pieces go in sets of <see cref="SetSize"/>. Every set is checked against the
        /// volume sum of its pieces before keeping it, otherwise it is split in half down to
        /// single pieces, so nothing is lost silently.
        /// </summary>
        static int AddSolids(ShellMesh sm, XYZ b, List<Solid> into)
        {
            int skipped = 0;
            // Empty input adds nothing and logs nothing.
            if (sm == null || sm.Parts.Count == 0) return 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Vertices are converted once; every face stores three indices into this shared array.
            var pts = new XYZ[sm.V.Count];
            for (int i = 0; i < pts.Length; i++) pts[i] = ToXYZ(sm.V[i], b);

            int solidsBefore = into.Count;
            int sets = 0;
            // For example, 320 pieces make sets of 150, 150 and 20, and progress reads 150 / 320,
            // 300 / 320, then 320 / 320.
            for (int i = 0; i < sm.Parts.Count; i += SetSize)
            {
                // Told about every set, so a long wait does not read as hung.
                var block = sm.Parts.GetRange(i, Math.Min(SetSize, sm.Parts.Count - i));
                Busy.Step("Building the shell  " + Math.Min(i + SetSize, sm.Parts.Count) + " / " + sm.Parts.Count);
                skipped += AddSet(pts, block, into);
                sets++;
            }
            // solidsBefore makes the log count only the solids this call added, since into may
            // already hold others.
            Log.Write("dome shell: " + sm.Parts.Count + " pieces -> " + (into.Count - solidsBefore) + " solids in " +
                sets + " sets, " + skipped + " refused, " + sw.ElapsedMilliseconds + " ms");

            return skipped;
        }

        static int AddSet(XYZ[] pts, List<List<int[]>> set, List<Solid> into)
        {
            if (set.Count == 0) return 0;
            // The end of the recursion: one piece is tessellated alone, and if refused it counts
            // as one skipped piece.
            if (set.Count == 1) { var s = Tess(pts, set[0]); if (s != null) into.Add(s); return s == null ? 1 : 0; }

            double expected = 0;
            // The reference volume is the sum of each piece's absolute volume, so a piece facing
            // inward does not cancel another.
            foreach (var part in set) expected += Math.Abs(MeshVolume(pts, part));

            var many = TessMany(pts, set);
            double done = 0;
            // A solid whose volume cannot be read adds nothing, which can make the set fail the
            // check below.
            if (many != null) foreach (var s in many) { try { done += s.Volume; } catch { } }

            // The set is kept when the built volume is within 2% of the expected one. With
            // expected 10.0, done must lie between 9.8 and 10.2.
            if (many != null && many.Count > 0 && expected > 0 &&
                Math.Abs(done - expected) <= 0.02 * expected)
            {
                var body = many[0];
                for (int j = 1; j < many.Count; j++)
                {
                    // Union into the first solid; a solid that refuses the union is kept as a
                    // separate solid instead.
                    try { BooleanOperationsUtils.ExecuteBooleanOperationModifyingOriginalSolid(body, many[j], RevitEnums.Union); }
                    catch { into.Add(many[j]); }
                }
                into.Add(body);
                return 0;
            }

            // The set did not hold together: try again with smaller sets.
            int half = set.Count / 2;
            // Halving 150 gives 75 and 75, then 37 and 38, and so on down to single pieces. The
            // sum returned counts only the single pieces that were refused.
            return AddSet(pts, set.GetRange(0, half), into) + AddSet(pts, set.GetRange(half, set.Count - half), into);
        }

        static List<Solid> TessMany(XYZ[] pts, List<List<int[]>> set)
        {
            try
            {
                var tsb = new TessellatedShapeBuilder();
                foreach (var part in set)
                {
                    // Each piece is its own connected face set inside one builder, so a whole set
                    // is built in one call.
                    tsb.OpenConnectedFaceSet(true);
                    foreach (var f in part)
                        tsb.AddFace(new TessellatedFace(new List<XYZ> { pts[f[0]], pts[f[1]], pts[f[2]] }, ElementId.InvalidElementId));
                    tsb.CloseConnectedFaceSet();
                }
                tsb.Target = RevitEnums.TsbTargetSolid;
                // With the abort fallback, a set that cannot become solids makes Build throw. The
                // catch then returns null, and AddSet falls back to splitting.
                tsb.Fallback = RevitEnums.TsbFallbackAbort;
                tsb.Build();
                var res = new List<Solid>();
                foreach (var g in tsb.GetBuildResult().GetGeometricalObjects())
                    if (g is Solid sd && sd.Volume > 1e-9) res.Add(sd);
                return res;
            }
            catch { return null; }
        }

        /// <summary>Signed volume; only the SUM of signed volumes matters.</summary>
        static double MeshVolume(XYZ[] pts, List<int[]> faces)
        {
            double s = 0;
            // The triple product over six is the signed volume of the tetrahedron from the origin
            // to the face. Over a closed piece these sum to the enclosed volume, wherever the
            // origin is.
            foreach (var f in faces) s += pts[f[0]].DotProduct(pts[f[1]].CrossProduct(pts[f[2]]));
            return s / 6;
        }

        /// <summary>
        /// Joins the members into chunks of <paramref name="per"/>; only applied past 60.
        /// A member the union refuses is kept on its own.
        /// </summary>
        static List<Solid> Gather(List<Solid> members, int per)
        {
            // At 60 or fewer the same list is returned unchanged.
            if (members.Count <= 60) return members;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var output = new List<Solid>();
            for (int i = 0; i < members.Count; i += per)
            {
                // Every chunk is a Boolean union, so the progress is reported per chunk.
                Busy.Step("Joining the members  " + Math.Min(i + per, members.Count) + " / " + members.Count);

                Solid part = null;
                for (int j = i; j < Math.Min(i + per, members.Count); j++)
                {
                    var s = members[j]; if (s == null) continue;
                    // The first non-null member of a chunk is cloned, so the input solids are not
                    // modified by the unions.
                    if (part == null) { part = SolidUtils.Clone(s); continue; }
                    try { BooleanOperationsUtils.ExecuteBooleanOperationModifyingOriginalSolid(part, s, RevitEnums.Union); }
                    catch { output.Add(s); }
                }
                if (part != null) output.Add(part);
            }
            Log.Write("dome members: " + members.Count + " -> " + output.Count + " forms, " + sw.ElapsedMilliseconds + " ms");

            return output;
        }

        static Solid Tess(XYZ[] pts, List<int[]> faces)
        {
            try
            {
                var tsb = new TessellatedShapeBuilder();
                tsb.OpenConnectedFaceSet(true);
                foreach (var f in faces)
                    tsb.AddFace(new TessellatedFace(new List<XYZ> { pts[f[0]], pts[f[1]], pts[f[2]] }, ElementId.InvalidElementId));
                tsb.CloseConnectedFaceSet();
                tsb.Target = RevitEnums.TsbTargetSolid;
                tsb.Fallback = RevitEnums.TsbFallbackAbort;
                tsb.Build();
                foreach (var g in tsb.GetBuildResult().GetGeometricalObjects())
                    if (g is Solid sd && sd.Volume > 1e-9) return sd;
            }
            catch (Exception ex) { Log.Write("dome shell piece: " + ex.Message); }
            return null;
        }

        // ============================================================ organic

        public static FamilyInstance BuildFree(Document doc, FreeFormParameters p, List<MaterialInfo> mats, out string info)
        {
            info = null;
            XYZ baseO = new XYZ(p.BaseX, p.BaseY, p.BaseZ);
            var shell = new List<Solid>();
            var mullions = new List<Solid>();
            int skipped = 0;
            // A pavilion gets more rings, 22 against 18.
            bool pavilion = FreeFormModel.IsPavilion(p);

            if (p.ShowShell)
            {
                // Lofted through every ring.
                int rings = pavilion ? 22 : 18;
                int steps = 48;
                Solid shellS = null;

                // Attempt 0 lofts through splines and attempt 1 through straight segments; the
                // loop stops at the first solid.
                for (int attempt = 0; attempt < 2 && shellS == null; attempt++)
                {
                    try
                    {
                        var sections = new List<CurveLoop>();
                        // The loop includes both ends, so rings + 1 sections run from 0 to 1 along
                        // the form.
                        for (int ring = 0; ring <= rings; ring++)
                        {
                            var sec = FreeFormModel.Section(p, (double)ring / rings, steps);
                            var pts = new List<XYZ>();
                            foreach (var q in sec) pts.Add(ToXYZ(q, baseO));
                            // First through splines; if that loft fails, through straight segments.
                            sections.Add(attempt == 0 ? SmoothLoop(pts, pavilion) : PolyLoop(pts));
                        }
                        // Both SolidOptions ids are built from the same RevitEnums value.
                        shellS = GeometryCreationUtilities.CreateLoftGeometry(sections,
                            new SolidOptions(new ElementId(RevitEnums.InvalidParameter),
                                             new ElementId(RevitEnums.InvalidParameter)));
                    }
                    catch (Exception ex) { info = "Shell: " + ex.Message; }
                }
                // A successful loft clears any message left from a failed first attempt. If both
                // fail, the last message remains.
                if (shellS != null) { shell.Add(shellS); info = null; }
            }

            foreach (var s in FreeMullions(p, ref info))
            {
                var seg = s;
                try
                {
                    var solid = p.Section == MullionShape.Round
                        ? Round(seg, baseO, p.MullionWidth)
                        : FamilyKit.Beam(ToXYZ(seg.A, baseO), ToXYZ(seg.B, baseO), new XYZ(seg.Up.X, seg.Up.Y, seg.Up.Z),
                                         p.MullionWidth * Ft, p.MullionDepth * Ft);
                    if (solid != null) mullions.Add(solid);
                }
                catch { skipped++; }
            }

            var ribs = new FamilyKit.Slot("Shell Material", Mat(mats, p.ShellMaterial));
            ribs.Solids.AddRange(shell);
            var mul = new FamilyKit.Slot("Mullion Material", Mat(mats, p.MullionMaterial));
            mul.Solids.AddRange(mullions);

            var fam = FamilyKit.Build(doc, p.AsMass, FreePrefix + FamilyKit.Stamp(),
                new List<FamilyKit.Slot> { ribs, mul }, null, out _);
            return Place(doc, fam, KindFree, SettingsStore.Serialize(p));
        }

        /// <summary>
        /// Splines here are open, so the loop is closed explicitly.
        /// </summary>
        static CurveLoop SmoothLoop(List<XYZ> pts, bool pavilion)
        {
            var cl = new CurveLoop();
            if (pavilion)
            {
                // Pavilion: one spline through every point, closed back to the start by a straight
                // line.
                cl.Append(HermiteSpline.Create(pts, false));
                cl.Append(Line.CreateBound(pts[pts.Count - 1], pts[0]));
                return cl;
            }
            int half = pts.Count / 2;
            // Otherwise the points are split in two splines that share their ends. With 48 points,
            // upper runs over points 0 to 24, and lower over 24 to 47 and then back to point 0.
            var upper = pts.GetRange(0, half + 1);
            var lower = pts.GetRange(half, pts.Count - half);
            lower.Add(pts[0]);
            cl.Append(HermiteSpline.Create(upper, false));
            cl.Append(HermiteSpline.Create(lower, false));
            return cl;
        }

        static CurveLoop PolyLoop(List<XYZ> pts)
        {
            // Revit refuses consecutive points that are too close together, so they are cleaned first.
            var cleaned = FamilyKit.Clean(pts);
            var cl = new CurveLoop();
            // The modulo joins the last cleaned point back to the first.
            for (int i = 0; i < cleaned.Count; i++) cl.Append(Line.CreateBound(cleaned[i], cleaned[(i + 1) % cleaned.Count]));
            return cl;
        }

        // ========================================================== shared

        static Solid Round(Seg3 s, XYZ b, double diameter)
        {
            // The radius never drops below 0.01, even for a zero or negative width.
            double r = Math.Max(0.01, diameter / 2.0);
            return OrganicService.Tube(new Tube3(s.A, s.B, r, r), b);
        }

        static XYZ ToXYZ(P3 q, XYZ b) { return b.Add(new XYZ(q.X * Ft, q.Y * Ft, q.Z * Ft)); }

        static MaterialInfo Mat(List<MaterialInfo> mats, string name)
        {
            // Null means no material is assigned; that choice, or an empty name, gives it.
            if (string.IsNullOrEmpty(name) || name == "By Category (default)") return null;
            // A name in the passed list wins. Otherwise the catalog is tried, and last a new
            // MaterialInfo is made from the name.
            if (mats != null) foreach (var m in mats) if (m.Name == name) return m;
            return MaterialCatalog.FindPelvatra(name) ?? new MaterialInfo(name, 200, 200, 200, false);
        }

        public static List<Seg3> DomeMullions(DomeParameters p, ref string info)
        {
            string note;
            var result = Mullions.Fit<DomeParameters>(p, DomeModel.Mullions,
                (q, f) =>
                {
                    // The reducer passed to Mullions.Fit returns a smaller copy while Ribs is
                    // above 4 or Rings above 2, and null when neither can shrink.
                    if (q.Ribs > 4 || q.Rings > 2)
                    {
                        // A serialize and deserialize round trip gives a separate copy, so the
                        // caller's parameters are not changed.
                        var s = SettingsStore.Deserialize<DomeParameters>(SettingsStore.Serialize(q));
                        // The value shrinks by at least one but not below 4. With Ribs 24 and f
                        // 0.8 it becomes 19; with Ribs 5 and f 0.9 it becomes 4.
                        s.Ribs = Math.Max(4, Math.Min(q.Ribs - 1, (int)(q.Ribs * f)));
                        s.Rings = Math.Max(2, Math.Min(Math.Max(2, q.Rings - 1), (int)(q.Rings * f)));
                        return s;
                    }
                    return null;
                },
                MaxMullions, out note);
            // The note goes after any existing message, on a new line.
            if (note != null) info = (info == null ? "" : info + "\n") + note;
            return result;
        }

        public static List<Seg3> FreeMullions(FreeFormParameters p, ref string info)
        {
            string note;
            var result = Mullions.Fit<FreeFormParameters>(p, FreeFormModel.Mullions,
                (q, f) =>
                {
                    // Same scheme as for the dome, with Divisions held at 6 or more and Bands at 2
                    // or more.
                    if (q.Divisions > 6 || q.Bands > 2)
                    {
                        var s = SettingsStore.Deserialize<FreeFormParameters>(SettingsStore.Serialize(q));
                        // For example, Divisions 40 with f 0.75 becomes 30, and Divisions 7
                        // becomes 6.
                        s.Divisions = Math.Max(6, Math.Min(q.Divisions - 1, (int)(q.Divisions * f)));
                        s.Bands = Math.Max(2, Math.Min(Math.Max(2, q.Bands - 1), (int)(q.Bands * f)));
                        return s;
                    }
                    return null;
                },
                MaxMullions, out note);
            if (note != null) info = (info == null ? "" : info + "\n") + note;
            return result;
        }

        static FamilyInstance Place(Document doc, Family fam, string kind, string settings)
        {
            using (var t = new Transaction(doc, "Pelvatra - place " + kind))
            {
                // Quiet.Apply is called before Start, so it acts on the transaction before it
                // begins.
                Quiet.Apply(t); t.Start();
                var inst = FamilyKit.PlaceAtOrigin(doc, fam);
                // The record is saved in the same transaction as the placement, so both commit
                // together.
                SettingsStore.Save(inst, new PelvatraRecord { Kind = kind, Settings = settings });
                t.Commit();
                return inst;
            }
        }

        /// <summary>
        /// Deletes the wrapper family, which takes every type and instance of it
        /// with it, but leaves the materials behind.
        /// </summary>
        public static void Delete(Document doc, FamilyInstance inst)
        {
            // A null or already deleted instance is ignored.
            if (inst == null || !inst.IsValidObject) return;
            using (var t = new Transaction(doc, "Pelvatra - replace"))
            {
                Quiet.Apply(t); t.Start();
                // A failed delete is swallowed, and the transaction is still committed.
                try { doc.Delete(inst.Symbol.Family.Id); }
                catch { }
                t.Commit();
            }
        }
    }
}
