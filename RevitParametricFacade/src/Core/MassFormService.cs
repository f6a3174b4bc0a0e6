/*
 * Builds a parametric mass in a Revit project and places it with a stored record of its settings.
 * Build picks one of three paths: a custom shape, an organic mass of lofts and revolves, or a
 * tower. The tower path first tries native editable forms in a subtransaction and falls back to
 * free-form solids, then builds a separate skin family from facade members, panels or slabs plus
 * an optional roof pattern. Both families are placed at the origin in one transaction, and each
 * instance's record points to the other by UniqueId, which Delete later uses to remove both. Model
 * geometry arrives in metres relative to the base point and is turned into feet with Ft, while
 * Busy stages report progress throughout.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RevitParametricFacade.Commands;

namespace RevitParametricFacade.Core
{
    /// <summary>The free-form massing service: builds the mass family, its facade skin and roof
    /// pattern, and places them in the project with a record of the settings.</summary>
    public static class MassFormService
    {
        /// <summary>
        /// Stored as the record Kind on the placed mass instance. The skin instance gets its own
        /// "MassFormSkin" kind instead.
        /// </summary>
        public const string Kind = "MassForm";
        /// <summary>
        /// Family name prefix for the mass; FamilyKit.Stamp() is appended to it each time a family
        /// is built.
        /// </summary>
        public const string Prefix = "Pelvatra Mass - ";
        public const string SkinPrefix = "Pelvatra Mass Skin - ";
        /// <summary>
        /// Metres to feet, the reciprocal of 0.3048. For example, 10 m times Ft gives about 32.81
        /// ft.
        /// </summary>
        const double Ft = 3.280839895013123;

        /// <summary>
        /// Returns the placed mass instance and puts any user-facing notes in info. It returns null
        /// when the custom-shape path handled the request.
        /// </summary>
        public static FamilyInstance Build(Document doc, MassFormParameters p, List<MaterialInfo> mats, out string info)
        {
            // A non-empty CustomKey hands the whole job to CustomShapeService and ignores every
            // other branch. The caller receives null even when that shape was built.
            if (!string.IsNullOrEmpty(p.CustomKey))
            {
                CustomShapeService.Build(doc, p, mats, out info);
                return null;
            }
            // the organic shapes are built from their own lofts and revolves
            if (p.Organic != WorldOrganic.None) return BuildWorld(doc, p, mats, out info);
            info = null;
            // The base point is already in feet: BaseX/Y/Z are used unscaled here, while BuildAll
            // adds metre offsets to them only after multiplying by Ft.
            var b = new XYZ(p.BaseX, p.BaseY, p.BaseZ);
            MaterialInfo massMat = Mat(mats, p.MassMaterial), skin = Mat(mats, p.SkinMaterial);
            var bases = new List<XYZ>();
            // One base point per copy. The copy offsets are in metres and only shift X and Y, so
            // every copy stands at the same base height. For example, an offset of (20, 0) places
            // a copy 65.6 ft along X.
            foreach (var off in MassFormModel.CopyOffsets(p))
                bases.Add(b.Add(new XYZ(off.X * Ft, off.Y * Ft, 0)));

            Busy.Show("Pelvatra is building the tower...");
            // The progress display is held open across the stages of the build, and the finally
            // block hides it even when BuildTower throws.
            Busy.Hold(true);
            try { return BuildTower(doc, p, mats, bases, b, massMat, skin, out info); }
            finally { Busy.Hide(); }
        }

        /// <summary>
        /// Builds the mass family, checks that it has forms, builds the skin and roof family, and
        /// then places both in one transaction. Any notes are collected and returned through info.
        /// </summary>
        static FamilyInstance BuildTower(Document doc, MassFormParameters p, List<MaterialInfo> mats,
            List<XYZ> bases, XYZ b, MaterialInfo massMat, MaterialInfo skin, out string info)
        {
            // Collects messages from the native-form fallback, sculpt, roof, curtain wall, mass
            // floors and walls. The messages are joined with newlines and returned through info.
            string note = null;
            Busy.Stage(0.02, 0.45, "Building the tower...");
            // forms counts the elements actually created in the family. refused counts the
            // free-form solids that Revit rejected.
            int forms = 0, refused = 0;
            string firstErr = null;
            // With generic set, native forms, curtain systems and mass floors are all skipped, and
            // the flag is passed negated to both FamilyKit.BuildWith calls.
            bool generic = p.AsGenericModel;
            Family fam = FamilyKit.BuildWith(doc, !generic, Prefix + FamilyKit.Stamp(), fd => {
                var fps = new Dictionary<string, FamilyParameter>();
                bool draft = LivePreview.Draft;
                // In draft preview an editable mass skips native forms. DraftUsed records that the
                // preview left out something the full build would make.
                if (draft && p.Editable && !generic) LivePreview.DraftUsed = true;
                // native editable forms only for an editable, unsculpted and unmirrored mass
                bool nativeOnly = !generic && p.Editable && !draft &&
                    p.Sculpt == SculptKind.None && !p.MirrorCopies;
                // native editable tower - one form set per tier per picked spot
                if (nativeOnly)
                    using (var st = new SubTransaction(fd))
                    {
                        // All native forms for every copy share one subtransaction, so they are
                        // either all committed or all rolled back together.
                        st.Start();
                        // If NativeForms returns nothing without throwing, forms stays 0 as well,
                        // and the same rollback and free-form fallback follow.
                        try
                        {
                            foreach (XYZ ob in bases)
                                foreach (Form f in NativeForms(fd, p, ob))
                                {
                                    FamilyKit.BindMaterial(fd, f, "Mass Material", massMat, fps);
                                    forms++;
                                }
                        }
                        catch (Exception ex)
                        {
                            // a shape Revit refuses stays a free form, so no preview is lost
                            forms = 0;
                            note = "Editable forms could not be made (" + ex.Message + "), the mass was built as a free form.";
                        }
                        if (forms > 0) st.Commit(); else st.RollBack();
                    }
                // Free-form fallback, one pass per copy. Sculpted masses use mesh solids and all
                // others use lofted sections. Flip turns mirrored copies half a turn about their
                // own base point.
                if (forms == 0)
                    for (int i = 0; i < bases.Count; i++)
                        foreach (Solid s in Flip(p, i, bases[i],
                            p.Sculpt != SculptKind.None ? SculptSolids(p, bases[i], ref note) : Solids(p, bases[i])))
                        {
                            try
                            {
                                FreeFormElement ff = FreeFormElement.Create(fd, s);
                                FamilyKit.BindMaterial(fd, ff, "Mass Material", massMat, fps);
                                forms++;
                            }
                            catch (Exception ex)
                            {
                                // A rejected solid does not stop the loop. Only the first error is
                                // kept, for the failure log.
                                refused++;
                                if (firstErr == null) firstErr = ex.GetType().Name + ": " + ex.Message;
                            }
                        }

                // the extra analytical pieces (podium / crown / lobbies / dominant core / block links)
                var pieces = new List<KeyValuePair<MassBlock, XYZ>>();
                // pieceCopy holds the copy index of each per-copy extra. Shared extras are added
                // after them with no index, so they are never flipped. For example, 2 copies with
                // 3 extras plus 1 shared extra give 7 pieces and 6 indices, and piece 6 is the
                // shared one.
                var pieceCopy = new List<int>();
                for (int i = 0; i < bases.Count; i++)
                    foreach (var x in MassFormModel.Extras(p)) { pieces.Add(new KeyValuePair<MassBlock, XYZ>(x, bases[i])); pieceCopy.Add(i); }
                foreach (var x in MassFormModel.SharedExtras(p)) pieces.Add(new KeyValuePair<MassBlock, XYZ>(x, b));
                // Extras are added only on top of a mass that already has forms. With zero forms
                // the build throws right after the family is made.
                if (forms > 0)
                {
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        var kv = pieces[i];
                        Solid s = Piece(kv.Key, kv.Value);
                        if (s == null) continue;
                        if (i < pieceCopy.Count && MassFormModel.Flipped(p, pieceCopy[i]))
                            s = SolidUtils.CreateTransformed(s, Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI, kv.Value));
                        try
                        {
                            FreeFormElement ff = FreeFormElement.Create(fd, s);
                            FamilyKit.BindMaterial(fd, ff, "Mass Material", massMat, fps);
                        }
                        catch (Exception ex) { Log.Write("tower podium / crown: " + ex.Message); }
                    }
                }
            });
            // Zero forms after both attempts ends the build. The full settings are logged so the
            // failing case can be reproduced from the log.
            if (forms == 0)
            {
                Log.Write("mass FAILED: 0 forms, " + refused + " pieces refused by Revit"
                    + (firstErr != null ? " (first: " + firstErr + ")" : "")
                    + (note != null ? " | note: " + note : "") + " | draft " + LivePreview.Draft
                    + " | settings " + SettingsStore.Serialize(p));
                throw new InvalidOperationException("The mass could not be built with these settings - try a smaller twist or less ripple.");
            }
            // A partial success still builds, but the refused count and the first error are
            // logged.
            if (refused > 0 || note != null)
                Log.Write("mass: " + forms + " forms, " + refused + " pieces refused"
                    + (firstErr != null ? " (first: " + firstErr + ")" : "") + (note != null ? " | note: " + note : ""));

            // the facade skin - its own material, so the mass and the skin are told apart
            Busy.Stage(0.5, 0.85, "Building the facade skin...");
            Family skinFam = null;
            string skinInfo = null;
            var skinSolids = new List<Solid>();
            // Each copy overwrites skinInfo, so the message that survives comes from the last
            // copy.
            for (int i = 0; i < bases.Count; i++)
                skinSolids.AddRange(Flip(p, i, bases[i], SkinSolids(p, bases[i], out skinInfo)));
            var roofSolids = new List<Solid>();
            string roofInfo = null;
            // The roof pattern needs both the switch and a Roof settings object. Like skinInfo,
            // roofInfo is overwritten per copy before being added to note.
            if (p.RoofPattern && p.Roof != null)
            {
                Busy.Stage(0.85, 0.88, "Building the roof pattern...");
                for (int i = 0; i < bases.Count; i++)
                    roofSolids.AddRange(Flip(p, i, bases[i], RoofSolids(p, bases[i], out roofInfo)));
                if (roofInfo != null) note = (note == null ? "" : note + "\n") + roofInfo;
            }
            // The skin family is built only when there is at least one skin or roof solid.
            // Otherwise skinFam stays null, and no skin instance or link is written.
            if (skinSolids.Count > 0 || roofSolids.Count > 0)
            {
                var slots = new List<FamilyKit.Slot>();
                if (skinSolids.Count > 0)
                {
                    var sl = new FamilyKit.Slot("Skin Material", skin);
                    sl.Solids.AddRange(skinSolids);
                    bool slabbed = MassFormModel.BlockSkinSlabs(p, out _) != null;
                    // Merge is set only for an unslabbed, non-panel skin of at most 300 solids.
                    // For example, 301 member solids leave it off.
                    sl.Merge = !slabbed && p.Skin != MassSkin.Panels && skinSolids.Count <= 300;
                    slots.Add(sl);
                }
                if (roofSolids.Count > 0)
                {
                    // The roof slot falls back to the skin material when Mat returns null, for
                    // example when the roof material is empty or set to "By Category (default)".
                    var rs = new FamilyKit.Slot("Roof Pattern Material", Mat(mats, p.Roof.Material) ?? skin);
                    rs.Solids.AddRange(roofSolids);
                    rs.Merge = false;
                    rs.Native = false;
                    slots.Add(rs);
                }
                skinFam = FamilyKit.Build(doc, false, SkinPrefix + FamilyKit.Stamp(), slots, null, out _);
            }

            Busy.Percent(0.88, "Placing the tower in the project...");
            // Placement, records, curtain systems, mass floors and walls all run inside this one
            // transaction and are committed together.
            using (var t = new Transaction(doc, "Pelvatra - place mass"))
            {
                Quiet.Apply(t);
                t.Start();
                FamilyInstance inst = FamilyKit.PlaceAtOrigin(doc, fam);                 // the editable mass
                string skinId = "";
                if (skinFam != null)
                {
                    // The two records link to each other. The skin's WallId holds the mass's
                    // UniqueId, and the mass's WallId holds the skin's UniqueId, or "" when there
                    // is no skin. Delete follows that link.
                    var oi = (Element)FamilyKit.PlaceAtOrigin(doc, skinFam);
                    skinId = oi.UniqueId;
                    SettingsStore.Save(oi, new PelvatraRecord { Kind = "MassFormSkin", Settings = "", WallId = inst.UniqueId });
                }
                SettingsStore.Save(inst, new PelvatraRecord { Kind = Kind, Settings = SettingsStore.Serialize(p), WallId = skinId });
                // a curtain wall on this solid - Revit draws the real mullion grid; only when the panel count
                // is sane, otherwise the mass keeps its glass material
                if (!(p.CurtainWall && generic))
                {
                    if (p.CurtainWall && LivePreview.Draft) LivePreview.DraftUsed = true;
                    else if (p.CurtainWall && CurtainCells(p) > 12000)
                        note = (note == null ? "" : note + "\n") + "Curtain wall: about " + CurtainCells(p).ToString("#,0")
                            + " glass panels at " + p.MullionSpacing.ToString("0.##") + " x " + p.TransomSpacing.ToString("0.##")
                            + " m would take Revit many minutes, so the mass keeps its glass material. Use a wider mullion spacing (about "
                            + Math.Ceiling(Math.Sqrt(CurtainArea(p) / 12000)).ToString() + " m) for a real curtain wall, or add it later with Curtain System by Face.";
                    else if (p.CurtainWall)
                    {
                        Busy.Percent(0.9, "Curtain wall on the tower faces...");
                        string cn = CurtainSystems(doc, inst, p);
                        if (cn != null) note = (note == null ? "" : note + "\n") + cn;
                    }
                }

                // mass floors on the project levels - only on a native mass
                if (p.MassFloors && !generic && LivePreview.Draft) LivePreview.DraftUsed = true;
                else if (p.MassFloors && !generic)
                {
                    Busy.Percent(0.94, "Mass floors on the project levels...");
                    int mf = AddMassFloors(doc, inst, p);
                    if (mf == 0) note = (note == null ? "" : note + "\n") +
                        "No project levels inside the mass height: mass floors were not added.";
                }

                // Walls and the frame use the model's total height rather than p.Height.
                string wallNote = WallsAndFloors(doc, inst, p, MassFormModel.TotalHeight(p), skinId);
                if (wallNote != null) note = (note == null ? "" : note + "\n") + wallNote;

                t.Commit();
                // Notes come first and the skin message last. Either part may be null, and info is
                // null only when both are.
                info = note == null ? skinInfo : (skinInfo == null ? note : note + "\n" + skinInfo);
                return inst;
            }
        }

        /// <summary>An organic mass: its lofts (native forms where editable) and revolves, with an
        /// optional facade structure of members.</summary>
        static FamilyInstance BuildWorld(Document doc, MassFormParameters p, List<MaterialInfo> mats, out string info)
        {
            // Builds an organic mass in the same way as the tower: surfaces in a family, an
            // optional member structure as a second family, then placement with linked records,
            // mass floors and walls.
            info = null;
            var notes = new List<string>();
            // spec may be null, in which case the progress text and the base material fall back to
            // defaults.
            OrgSpec spec = WorldMassModel.Spec(p.Organic);
            OrgMass om = WorldMassModel.Build(p);
            if (!string.IsNullOrEmpty(om.Note)) notes.Add(om.Note);
            var b = new XYZ(p.BaseX, p.BaseY, p.BaseZ);
            // The four material slots line up by index with the four family parameter names below.
            // Each loft or revolve picks one slot by its Mat value.
            MaterialInfo[] slot = { Mat(mats, p.MassMaterial), Mat(mats, "Pelvatra - Glass"),
                Mat(mats, spec != null ? spec.BaseMaterial : "Pelvatra - Grey Granite"), Mat(mats, "Pelvatra - Water") };
            string[] param = { "Mass Material", "Glass Material", "Base Material", "Water Material" };
            MaterialInfo skin = Mat(mats, p.SkinMaterial);

            Busy.Show("Pelvatra is building " + (spec != null ? spec.Name : "the mass") + "...");
            Busy.Hold(true);
            try
            {
                Busy.Stage(0.02, 0.6, "Building the surfaces...");
                bool generic = p.AsGenericModel;
                bool draft = LivePreview.Draft;
                int made = 0, simplified = 0, done = 0;
                // The total number of lofts and revolves is used only for the progress counter.
                int total = om.Lofts.Count + om.Revolves.Count;
                Family fam = FamilyKit.BuildWith(doc, !generic, Prefix + FamilyKit.Stamp(), fd => {
                    var fps = new Dictionary<string, FamilyParameter>();
                    foreach (OrgLoft lo in om.Lofts)
                    {
                        Busy.Step("Surfaces  " + (++done) + " / " + total);
                        // Mat is clamped to 0..3 so it always indexes a slot. For example, 7
                        // becomes 3 (water) and -1 becomes 0 (mass).
                        int mi = Math.Max(0, Math.Min(3, lo.Mat));
                        bool native = false;
                        // Each loft gets its own subtransaction, so a refused native loft is
                        // rolled back alone, and the lofts already made are kept.
                        if (!generic && p.Editable && !draft)
                            using (var st = new SubTransaction(fd))
                            {
                                st.Start();
                                try
                                {
                                    List<Form> lf = WorldMassService.LoftForms(fd, lo, b);
                                    if (lf != null && lf.Count > 0)
                                    {
                                        foreach (Form f in lf) FamilyKit.BindMaterial(fd, f, param[mi], slot[mi], fps);
                                        native = true;
                                        made += lf.Count;
                                    }
                                }
                                catch (Exception ex) { Log.Write("world mass form: " + ex.Message); }
                                if (native) st.Commit(); else st.RollBack();
                            }
                        else if (!generic && p.Editable && draft) LivePreview.DraftUsed = true;
                        // A loft without native forms is built as free-form solids. LoftSolids
                        // increments simplified for every part it had to build with simpler
                        // surfaces.
                        if (!native)
                            foreach (Solid s in WorldMassService.LoftSolids(lo, b, p.SmoothFaces, ref simplified))
                            {
                                try
                                {
                                    FreeFormElement ff = FreeFormElement.Create(fd, s);
                                    FamilyKit.BindMaterial(fd, ff, param[mi], slot[mi], fps);
                                    made++;
                                }
                                catch (Exception ex) { Log.Write("world mass solid: " + ex.Message); }
                            }
                    }
                    foreach (OrgRevolve rv in om.Revolves)
                    {
                        Busy.Step("Surfaces  " + (++done) + " / " + total);
                        int mi = Math.Max(0, Math.Min(3, rv.Mat));
                        // Revolves are always built as free-form solids, even for an editable
                        // mass.
                        foreach (Solid s in WorldMassService.RevolveSolids(rv, b, ref simplified))
                        {
                            try
                            {
                                FreeFormElement ff = FreeFormElement.Create(fd, s);
                                FamilyKit.BindMaterial(fd, ff, param[mi], slot[mi], fps);
                                made++;
                            }
                            catch (Exception ex) { Log.Write("world mass revolve: " + ex.Message); }
                        }
                    }
                });
                // The build fails only when no surface at all was made. Individual failures are
                // just logged.
                if (made == 0)
                    throw new InvalidOperationException("The mass could not be built with these settings - try the real size (100 %) or a finer detail.");
                if (simplified > 0)
                    notes.Add(simplified + " part(s) were made with simpler surfaces so Revit could build them.");

                Busy.Stage(0.62, 0.88, "Building the facade structure...");
                Family skinFam = null;
                // The member structure needs OSkin and at least one member. Its family gets a
                // single unmerged skin slot.
                if (p.OSkin && om.Members.Count > 0)
                {
                    var memberSolids = new List<Solid>();
                    // Members are never thinner than 0.01 m. For example, a width of 0 becomes
                    // 0.01 m, or 0.0328 ft.
                    double mw = Math.Max(0.01, p.MemberWidth) * Ft, md = Math.Max(0.01, p.MemberDepth) * Ft;
                    int n = 0;
                    foreach (Seg3 sg in om.Members)
                    {
                        // Progress is updated only every 200 members to keep the counter cheap.
                        if (++n % 200 == 0) Busy.Step("Members  " + n + " / " + om.Members.Count);
                        try
                        {
                            Solid sol = FamilyKit.Beam(X(sg.A, b), X(sg.B, b), new XYZ(sg.Up.X, sg.Up.Y, sg.Up.Z), mw, md);
                            if (sol != null) memberSolids.Add(sol);
                        }
                        catch { }
                    }
                    if (memberSolids.Count > 0)
                    {
                        var sl = new FamilyKit.Slot("Skin Material", skin);
                        sl.Solids.AddRange(memberSolids);
                        sl.Merge = false;
                        skinFam = FamilyKit.Build(doc, false, SkinPrefix + FamilyKit.Stamp(), new List<FamilyKit.Slot> { sl }, null, out _);
                    }
                }

                Busy.Percent(0.9, "Placing the mass in the project...");
                using (var t = new Transaction(doc, "Pelvatra - place mass"))
                {
                    Quiet.Apply(t);
                    t.Start();
                    FamilyInstance inst = FamilyKit.PlaceAtOrigin(doc, fam);
                    string skinId = "";
                    if (skinFam != null)
                    {
                        var oi = (Element)FamilyKit.PlaceAtOrigin(doc, skinFam);
                        skinId = oi.UniqueId;
                        SettingsStore.Save(oi, new PelvatraRecord { Kind = "MassFormSkin", Settings = "", WallId = inst.UniqueId });
                    }
                    SettingsStore.Save(inst, new PelvatraRecord { Kind = Kind, Settings = SettingsStore.Serialize(p), WallId = skinId });
                    if (p.MassFloors && !generic && LivePreview.Draft) LivePreview.DraftUsed = true;
                    else if (p.MassFloors && !generic)
                    {
                        Busy.Percent(0.94, "Mass floors on the project levels...");
                        // Organic floors and walls use the model's top height, in metres, instead
                        // of p.Height.
                        if (AddMassFloors(doc, inst, p, WorldMassModel.Top(om)) == 0)
                            notes.Add("No project levels inside the mass height: mass floors were not added.");
                    }
                    string wallNote = WallsAndFloors(doc, inst, p, WorldMassModel.Top(om), skinId);
                    if (wallNote != null) notes.Add(wallNote);
                    t.Commit();
                    info = notes.Count > 0 ? string.Join("\n", notes) : null;
                    return inst;
                }
            }
            finally { Busy.Hide(); }
        }

        /// <summary>Walls on the facades and the building frame, with a record of what was made
        /// so a rebuild takes it off.</summary>
        static string WallsAndFloors(Document doc, FamilyInstance inst, MassFormParameters p, double top, string skinId)
        {
            // Returns null when neither facade walls nor a building frame are wanted, or in draft.
            // Otherwise it returns the joined notes, which can be an empty string.
            if (!p.FaceWalls && !BuildingFrame.Wanted(p)) return null;
            // the drag preview never builds host walls or floors
            if (LivePreview.Draft) { LivePreview.DraftUsed = true; return null; }
            // made collects what the walls and the frame create. It is saved in the record's Sig,
            // and Delete passes Sig to MassWalls.Remove.
            var made = new List<string>();
            var notes = new List<string>();
            if (p.FaceWalls)
            {
                Busy.Percent(0.95, "Walls on the facades...");
                notes.Add(MassWalls.AddFaceWalls(doc, inst, made));
            }
            if (BuildingFrame.Wanted(p))
            {
                Busy.Percent(0.95, "Storeys, cores and columns...");
                // A frame failure is logged in full and reported as a note, so the walls and the
                // mass are kept.
                try { notes.Add(MassFrameRevit.Build(doc, p, BuildingFrame.Of(p), made)); }
                catch (Exception ex) { Log.Write("mass frame: " + ex); notes.Add("Floors and structure: " + ex.Message); }
            }
            // Rewrites the mass record with the same fields as before plus Sig. It has to run
            // after both builders so that made is complete.
            SettingsStore.Save(inst, new PelvatraRecord { Kind = Kind,
                Settings = SettingsStore.Serialize(p), WallId = skinId, Sig = "made:" + string.Join(",", made) });
            // string.Join treats a null note as empty, so a builder that returns null leaves only
            // an empty line.
            return string.Join("\n", notes);
        }

        // the facade area of all copies, for the curtain panel estimate
        static double CurtainArea(MassFormParameters p)
        {
            // A rough facade area in square metres. The rectangle perimeter is raised by 1.6 for Y
            // and star plans, then multiplied by the mean of the base and top scales, the height
            // and the copy count. For example, a 30 x 20 plan with top scale 0.6, 150 m high,
            // gives 100 x 0.8 x 150 = 12000.
            double perim = 2.0 * (p.Width + p.Depth) * (p.Base == MassBase.YShape || p.Base == MassBase.Star ? 1.6 : 1);
            double avg = (1.0 + Math.Max(0.1, p.TopScale)) / 2.0;
            // The copy offsets are counted once, and at least one copy is always assumed.
            int copies = 0;
            foreach (var _ in MassFormModel.CopyOffsets(p)) copies++;
            return perim * avg * p.Height * Math.Max(1, copies);
        }
        static double CurtainCells(MassFormParameters p)
        {
            // The cell count is area divided by cell area, with a floor of 0.1 m² so that zero
            // spacing cannot divide by zero. For example, 12000 m² at 1.5 x 3.75 m gives 2133
            // cells.
            return CurtainArea(p) / Math.Max(0.1, p.MullionSpacing * p.TransomSpacing);
        }

        /// <summary>Builds the main mass, then - with the same materials and naming - the optional
        /// add-on shape, reporting any notes from both.</summary>
        public static FamilyInstance BuildAll(Document doc, MassFormParameters p, List<MaterialInfo> mats, out string info)
        {
            // the add-on shape is built as its own mass at its own offset (metres)
            MassFormParameters add = MassFormModel.AddOnOf(p, out double ax, out double ay, out double az, out double lzm);
            // A serialize/deserialize round trip copies the settings, so the edits below leave p
            // untouched. If deserialization returns null, p itself is edited.
            var rest = SettingsStore.Deserialize<MassFormParameters>(SettingsStore.Serialize(p)) ?? p;
            // Composition bridges and podium replace those on the copy only when the model returns
            // them.
            MassFormModel.Composition(p, out var br, out var po);
            if (br != null) rest.CompBridges = br;
            if (po != null) rest.CompPodium = po;
            rest.AddExample = "";
            // The lot height lzm is in metres and is added to the base in feet. For example, lzm
            // 1.2 raises the main mass by 3.94 ft.
            rest.BaseZ = p.BaseZ + lzm * Ft;   // the lot is the ground slab
            FamilyInstance main = Build(doc, rest, mats, out info);
            // The add-on is offset from p's base, not from the raised base of the main mass. Its
            // failure becomes a note instead of an exception, and the main instance is still
            // returned.
            if (add != null)
            {
                add.BaseX = p.BaseX + ax * Ft;
                add.BaseY = p.BaseY + ay * Ft;
                add.BaseZ = p.BaseZ + az * Ft;
                try
                {
                    Build(doc, add, mats, out string info2);
                    if (!string.IsNullOrEmpty(info2)) { info = info == null ? info2 : info + "\n" + info2; return main; }
                }
                catch (Exception ex) { info = (info == null ? "" : info + "\n") + "The second shape could not be made: " + ex.Message; }
            }
            return main;
        }

        public static void Delete(Document doc, FamilyInstance inst)
        {
            // A null or deleted instance is ignored, so Delete can be called before the first
            // build.
            if (inst == null || !inst.IsValidObject) return;
            PelvatraRecord rec = SettingsStore.Load(inst);
            using (var t = new Transaction(doc, "Pelvatra - replace mass"))
            {
                Quiet.Apply(t);
                t.Start();
                // our facade structure comes off with it - the host walls written in the
                // record, and the skin family that never gets a record of its own
                if (rec != null) MassWalls.Remove(doc, rec.Sig);
                // The skin is found through the UniqueId stored in WallId. Its whole family is
                // deleted, but only when the id still resolves to a family instance.
                if (rec != null && !string.IsNullOrEmpty(rec.WallId))
                {
                    Element s = doc.GetElement(rec.WallId);
                    if (s is FamilyInstance fi)
                        try { doc.Delete(fi.Symbol.Family.Id); } catch { }
                }
                // Deleting the mass's family also takes its instance. Failures are swallowed so
                // the transaction still commits.
                try { doc.Delete(inst.Symbol.Family.Id); } catch { }
                t.Commit();
            }
        }

        // ---- the curtain system that Revit lays out as a real mullion grid ----

        static BuiltInParameter? Bip(params string[] names)
        {
            // Returns the first name that parses as a BuiltInParameter member, skipping names the
            // enum does not contain, or null when none parse.
            foreach (string n in names)
            {
                try { return (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), n); }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Mullion types are collected from all family symbols. An error leaves the list with
        /// whatever was found before it.
        /// </summary>
        static List<Element> MullionTypes(Document doc)
        {
            var list = new List<Element>();
            try
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).ToElements())
                    if (e is MullionType) list.Add(e);
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Sets the first writable parameter among the names, then stops. SetI and SetId below do
        /// not stop and set every writable match.
        /// </summary>
        static void SetP(Element e, double v, params string[] names)
        {
            foreach (string n in names)
            {
                BuiltInParameter? bip = Bip(n);
                if (!bip.HasValue) continue;
                try
                {
                    Parameter pr = e.get_Parameter(bip.Value);
                    if (pr != null && !pr.IsReadOnly) { pr.Set(v); break; }
                }
                catch { }
            }
        }

        static void SetI(Element e, int v, params string[] names)
        {
            // Unlike SetP, every name that resolves and is writable is set. For example, both
            // layout names are set when both exist.
            foreach (string n in names)
            {
                BuiltInParameter? bip = Bip(n);
                if (!bip.HasValue) continue;
                try
                {
                    Parameter pr = e.get_Parameter(bip.Value);
                    if (pr != null && !pr.IsReadOnly) pr.Set(v);
                }
                catch { }
            }
        }

        static void SetId(Element e, ElementId v, params string[] names)
        {
            foreach (string n in names)
            {
                BuiltInParameter? bip = Bip(n);
                if (!bip.HasValue) continue;
                try
                {
                    Parameter pr = e.get_Parameter(bip.Value);
                    if (pr != null && !pr.IsReadOnly) pr.Set(v);
                }
                catch { }
            }
        }

        /// <summary>A curtain system on the side faces of the mass, with a curtain system type of the
        /// chosen spacing and a mullion type of the chosen size; null when it was made.</summary>
        static string CurtainSystems(Document doc, FamilyInstance inst, MassFormParameters p)
        {
            try
            {
                // Regenerates the document before the geometry of the instance placed in this
                // transaction is read.
                doc.Regenerate();
                // The first curtain system type found in the project becomes the template that is
                // duplicated.
                CurtainSystemType baseType = null;
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(CurtainSystemType)).ToElements())
                {
                    baseType = e as CurtainSystemType;
                    if (baseType != null) break;
                }
                if (baseType == null)
                    return "Curtain wall: this project has no curtain system type, so the mullions were not added.";

                // The type name carries only the spacing. An existing type of the same spacing is
                // reused as it is, keeping whatever mullion it was made with. For example, 1.5 and
                // 3.75 give "Pelvatra Curtain 1.5 x 3.75 m".
                string typeName = "Pelvatra Curtain " + p.MullionSpacing.ToString("0.##") + " x " + p.TransomSpacing.ToString("0.##") + " m";
                // Types are matched by exact name, so a spacing shown as 1.5 finds a type made
                // earlier from 1.50.
                CurtainSystemType type = null;
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(CurtainSystemType)).ToElements())
                    if (e.Name == typeName) { type = e as CurtainSystemType; break; }

                if (type == null)
                {
                    type = baseType.Duplicate(typeName) as CurtainSystemType;
                    // Both grids get layout value 1 and a spacing converted to feet. For example,
                    // 1.5 m becomes 4.92 ft.
                    SetI(type, 1, "SPACING_LAYOUT_1", "SPACING_LAYOUT_VERT");
                    SetI(type, 1, "SPACING_LAYOUT_2", "SPACING_LAYOUT_HORIZ");
                    SetP(type, p.MullionSpacing * Ft, "SPACING_LENGTH_1", "SPACING_LENGTH_VERT");
                    SetP(type, p.TransomSpacing * Ft, "SPACING_LENGTH_2", "SPACING_LENGTH_HORIZ");

                    // a rectangular mullion family if there is one, else the first mullion type
                    MullionType pick = null;
                    foreach (Element e in MullionTypes(doc))
                    {
                        var mt = e as MullionType;
                        // The first type whose family name contains "Rectangular" wins. Otherwise
                        // the first mullion type seen is kept.
                        if (mt != null && (mt.FamilyName ?? "").IndexOf("Rectangular", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            pick = mt;
                            break;
                        }
                        if (pick == null) pick = mt;
                    }
                    if (pick != null)
                    {
                        // Metres are shown as whole millimetres, so 0.05 x 0.15 m is named
                        // "Pelvatra Mullion 50 x 150 mm". A type of that name is reused without
                        // being resized.
                        string mullionName = "Pelvatra Mullion " + (p.MullionWidth * 1000).ToString("0") + " x "
                            + (p.MullionDepth * 1000).ToString("0") + " mm";
                        MullionType mullion = null;
                        foreach (Element e in MullionTypes(doc))
                            if (e.Name == mullionName) { mullion = e as MullionType; break; }
                        if (mullion == null)
                        {
                            mullion = pick.Duplicate(mullionName) as MullionType;
                            if (mullion != null)
                            {
                                // The width is split into two halves, one on each side of the grid
                                // line. For example, 0.05 m gives 0.025 m on each side, or 0.082
                                // ft.
                                SetP(mullion, p.MullionWidth / 2 * Ft, "RECT_MULLION_WIDTH1");
                                SetP(mullion, p.MullionWidth / 2 * Ft, "RECT_MULLION_WIDTH2");
                                SetP(mullion, p.MullionDepth * Ft, "RECT_MULLION_THICK");
                            }
                        }
                        // The mullion is assigned to the interior grids and all four border
                        // parameter names. Names missing from the enum are skipped by SetId.
                        if (mullion != null)
                            SetId(type, mullion.Id, "AUTO_MULLION_INTERIOR_GRID1", "AUTO_MULLION_INTERIOR_GRID2",
                                "AUTO_MULLION_BORDER1_GRID1", "AUTO_MULLION_BORDER2_GRID1",
                                "AUTO_MULLION_BORDER1_GRID2", "AUTO_MULLION_BORDER2_GRID2");
                    }
                }
                if (type == null) return "Curtain wall: the curtain system type could not be made.";

                // Top of the podium as an absolute elevation in feet. The podium height is capped
                // at 60% of the tower height, and 0.05 ft is added as a tolerance. For example, a
                // 12 m podium on a 100 m tower sits at 39.37 ft plus BaseZ.
                double podiumTop = (p.Podium != 0 ? Math.Min(p.PodiumHeight, p.Height * 0.6) : 0) * Ft + p.BaseZ + 0.05;
                int made = 0;
                string err = null;
                // the family's own geometry first, then the placed instance geometry
                foreach (bool symbol in new[] { true, false })
                {
                    var refs = new ReferenceArray();
                    GeometryElement geo = inst.get_Geometry(new Options { ComputeReferences = true });
                    if (geo == null) break;
                    foreach (GeometryObject go in geo)
                    {
                        var gi = go as GeometryInstance;
                        GeometryElement inner = null;
                        if (gi != null)
                            try { inner = symbol ? gi.GetSymbolGeometry() : gi.GetInstanceGeometry(); } catch { }
                        // Geometry that is not inside a GeometryInstance is used directly as a
                        // single object.
                        IEnumerable<GeometryObject> objs = inner != null ? (IEnumerable<GeometryObject>)inner : new[] { go };
                        foreach (GeometryObject o in objs)
                        {
                            var solid = o as Solid;
                            if (solid == null || solid.Faces == null) continue;
                            foreach (Face f in solid.Faces)
                            {
                                if (f.Reference == null) continue;
                                double nz;
                                var pf = f as PlanarFace;
                                // Planar faces use their face normal. Curved faces use the normal
                                // at the middle of their UV box.
                                if (pf != null) nz = pf.FaceNormal.Z;
                                else
                                {
                                    BoundingBoxUV box = f.GetBoundingBox();
                                    nz = f.ComputeNormal(new UV((box.Min.U + box.Max.U) / 2, (box.Min.V + box.Max.V) / 2)).Z;
                                }
                                // nz above 0.85 means the normal is within about 32 degrees of
                                // vertical. Such faces count as roofs or soffits.
                                if (Math.Abs(nz) > 0.85) continue;          // roofs and soffits stay bare
                                if (!p.MullionsOnPodium && p.Podium != 0)
                                {
                                    BoundingBoxUV box = f.GetBoundingBox();
                                    // Only two corners of the face's UV box are evaluated. A face
                                    // whose higher corner is at or below the podium top is
                                    // skipped.
                                    if (Math.Max(f.Evaluate(box.Max).Z, f.Evaluate(box.Min).Z) <= podiumTop) continue;
                                }
                                refs.Append(f.Reference);
                            }
                        }
                    }
                    // A pass with no usable faces moves on to the other geometry pass.
                    if (refs.Size == 0) continue;
                    try
                    {
                        ICollection<ElementId> ids = doc.Create.NewCurtainSystem2(refs, type);
                        if (ids != null) made += ids.Count;
                        // The first pass that creates any curtain system ends the loop. A thrown
                        // error is kept for the final note.
                        if (made > 0) break;
                    }
                    catch (Exception ex) { err = ex.Message; }
                }
                if (made > 0) return null;
                return "Curtain wall could not be added on these faces" + (err != null ? " (" + err + ")" : "")
                    + ". You can add it with Massing & Site > Curtain System by Face using the type \"" + typeName + "\".";
            }
            catch (Exception ex) { return "Curtain wall: " + ex.Message; }
        }

        static int AddMassFloors(Document doc, FamilyInstance inst, MassFormParameters p)
        {
            // Uses the tower height in metres as the top of the mass.
            return AddMassFloors(doc, inst, p, p.Height);
        }

        static int AddMassFloors(Document doc, FamilyInstance inst, MassFormParameters p, double top)
        {
            int n = 0;
            // Both bounds are in feet. A level counts if it is no more than 0.01 ft below the base
            // and at least 0.5 ft below the top. For example, a 30 m mass at base 0 reaches 98.43
            // ft, so a level at 98.2 is left out.
            double lo = p.BaseZ, hi = p.BaseZ + top * Ft;
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements())
            {
                var lv = e as Level;
                // Only floors that RevitCompat reports as added are counted, so 0 can also mean
                // every attempt failed.
                if (lv != null && !(lv.ProjectElevation < lo - 0.01) && !(lv.ProjectElevation > hi - 0.5)
                    && RevitCompat.AddMassFloor(doc, inst.Id, lv.Id)) n++;
            }
            return n;
        }

        // ---- the native editable forms ----

        static List<Form> NativeForms(Document fd, MassFormParameters p, XYZ b)
        {
            // Native forms follow the same three cases as the free-form solids: stacked blocks,
            // solid ranges broken by voids, or one loft over the whole height, with at most 14
            // sections.
            var forms = new List<Form>();
            bool sharp;
            if (MassFormModel.UsesBlocks(p))
            {
                List<MassBlock> blocks = MassFormModel.BlocksOf(p, 24, out sharp);
                int n = 0;
                foreach (MassBlock blk in blocks)
                {
                    Busy.Step("Tower tiers  " + (++n) + " / " + blocks.Count);
                    ReferenceArray bottom = Profile(fd, blk.Bottom, sharp, b, p.SmoothFaces);
                    // The block height is taken from the first point of each ring. The code relies
                    // on all points of a ring sharing one Z.
                    double h = (blk.Top[0].Z - blk.Bottom[0].Z) * Ft;
                    Form f;
                    // A block whose top has moved sideways from its bottom becomes a two-profile
                    // loft. Otherwise it is extruded straight up.
                    if (Flared(blk))
                    {
                        var loft = new ReferenceArrayArray();
                        loft.Append(bottom);
                        loft.Append(Profile(fd, blk.Top, sharp, b, p.SmoothFaces));
                        f = fd.FamilyCreate.NewLoftForm(true, loft);
                    }
                    else f = fd.FamilyCreate.NewExtrusionForm(true, bottom, new XYZ(0, 0, h));
                    if (f != null) forms.Add(f);
                }
                return forms;
            }
            int count = MassFormModel.SectionCount(p);
            if (MassFormModel.VoidRanges(p).Count > 0)
            {
                foreach (double[] r in MassFormModel.SolidRanges(p))
                {
                    try
                    {
                        // Each solid range gets a share of up to 14 sections in proportion to its
                        // fraction of the height. For example, 20 sections over the range 0.25 to
                        // 0.75 gives ceil(14 x 0.5) = 7.
                        int n = Math.Max(1, (int)Math.Ceiling(Math.Min(count, 14) * (r[1] - r[0])));
                        List<List<P3>> secs = MassFormModel.Sections(p, count <= 1 ? 1 : Math.Max(2, n), 24, out sharp, r[0], r[1]);
                        // With one section, or fewer than three, the range is extruded from the
                        // first section to the height of the last one.
                        if (count <= 1 || secs.Count < 3)
                        {
                            ReferenceArray prof = Profile(fd, secs[0], sharp, b, p.SmoothFaces);
                            Form f = fd.FamilyCreate.NewExtrusionForm(true, prof,
                                new XYZ(0, 0, (secs[secs.Count - 1][0].Z - secs[0][0].Z) * Ft));
                            if (f != null) forms.Add(f);
                        }
                        else
                        {
                            var loft = new ReferenceArrayArray();
                            foreach (List<P3> s in secs) loft.Append(Profile(fd, s, sharp, b, p.SmoothFaces));
                            Form f = fd.FamilyCreate.NewLoftForm(true, loft);
                            if (f != null) forms.Add(f);
                        }
                    }
                    catch { }
                }
                return forms;
            }
            List<List<P3>> all = MassFormModel.Sections(p, Math.Min(count, 14), 24, out sharp);
            if (count <= 1)
            {
                ReferenceArray prof = Profile(fd, all[0], sharp, b, p.SmoothFaces);
                // A single-section tower is extruded to at least 1 m.
                Form f = fd.FamilyCreate.NewExtrusionForm(true, prof, new XYZ(0, 0, Math.Max(1.0, p.Height) * Ft));
                if (f != null) forms.Add(f);
                return forms;
            }
            var profiles = new ReferenceArrayArray();
            foreach (List<P3> s in all) profiles.Append(Profile(fd, s, sharp, b, p.SmoothFaces));
            Form form = fd.FamilyCreate.NewLoftForm(true, profiles);
            if (form != null) forms.Add(form);
            return forms;
        }

        // a closed profile of reference points: straight edges when sharp, else a few spline arcs
        static ReferenceArray Profile(Document fd, List<P3> pts, bool sharp, XYZ b, bool few = false)
        {
            // Every point becomes a new reference point in the family, so each call adds its own
            // points and curves.
            var rp = new List<ReferencePoint>();
            foreach (P3 q in pts) rp.Add(fd.FamilyCreate.NewReferencePoint(X(q, b)));
            var refs = new ReferenceArray();
            int n = rp.Count;
            if (sharp)
            {
                // Sharp profiles get one straight curve per edge, and the last edge wraps back to
                // point 0.
                for (int i = 0; i < n; i++)
                {
                    var pa = new ReferencePointArray();
                    pa.Append(rp[i]);
                    pa.Append(rp[(i + 1) % n]);
                    CurveByPoints c = fd.FamilyCreate.NewCurveByPoints(pa);
                    refs.Append(c.GeometryCurve.Reference);
                }
                return refs;
            }
            // Smooth profiles get 4 spline arcs, or 2 when few is set. The last arc runs to index
            // n, which wraps to point 0 and closes the loop. For example, 24 points give arcs 0-6,
            // 6-12, 12-18 and 18-24.
            int arcs = few ? 2 : 4, step = n / arcs;
            for (int k = 0; k < arcs; k++)
            {
                int from = k * step, to = k == arcs - 1 ? n : (k + 1) * step;
                var pa = new ReferencePointArray();
                for (int i = from; i <= to; i++) pa.Append(rp[i % n]);
                CurveByPoints c = fd.FamilyCreate.NewCurveByPoints(pa);
                refs.Append(c.GeometryCurve.Reference);
            }
            return refs;
        }

        // ---- the free-form solids ----

        static List<Solid> Flip(MassFormParameters p, int k, XYZ ob, List<Solid> l)
        {
            // Nothing happens unless this copy is mirrored. The original list is then returned
            // unchanged.
            if (!MassFormModel.Flipped(p, k) || l == null) return l;
            Transform rot = Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI, ob);
            var res = new List<Solid>(l.Count);
            foreach (Solid s in l)
            {
                try { res.Add(SolidUtils.CreateTransformed(s, rot)); }
                catch { res.Add(s); }
            }
            return res;
        }

        static List<Solid> Solids(MassFormParameters p, XYZ b)
        {
            var solids = new List<Solid>();
            bool sharp;
            // The solids are created with no material or graphics style. Materials are bound after
            // FreeFormElement.Create.
            var noMat = new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId);
            if (MassFormModel.UsesBlocks(p))
            {
                // The free-form path samples more finely than the native forms: 48 instead of 24
                // for blocks, 72 for sections, and up to 30 or 48 sections.
                List<MassBlock> blocks = MassFormModel.BlocksOf(p, 48, out sharp);
                int n = 0;
                foreach (MassBlock blk in blocks)
                {
                    Busy.Step("Tower tiers  " + (++n) + " / " + blocks.Count);
                    if (Flared(blk))
                    {
                        Solid s = Piece(blk, b);
                        if (s != null) solids.Add(s);
                    }
                    else
                    {
                        var pts = new List<XYZ>();
                        foreach (P3 q in blk.Bottom) pts.Add(X(q, b));
                        Solid s = PlanExtrude(pts, sharp, p.SmoothFaces, (blk.Top[0].Z - blk.Bottom[0].Z) * Ft);
                        if (s != null) solids.Add(s);
                    }
                }
                return solids;
            }
            int count = MassFormModel.SectionCount(p);
            if (MassFormModel.VoidRanges(p).Count > 0)
            {
                foreach (double[] r in MassFormModel.SolidRanges(p))
                {
                    List<List<P3>> secs = MassFormModel.Sections(p,
                        Math.Max(2, (int)Math.Ceiling(Math.Min(count, 30) * (r[1] - r[0]))), 72, out sharp, r[0], r[1]);
                    Solid s = null;
                    // Curve styles are tried in order. Mode -1 is one periodic spline, used only
                    // with SmoothFaces. Mode 0 is two open splines. The last is straight polygons.
                    // The first loft that succeeds is kept, and sharp sections always use
                    // polygons.
                    for (int mode = p.SmoothFaces && !sharp ? -1 : 0; mode < 2 && s == null; mode++)
                    {
                        try
                        {
                            var loops = new List<CurveLoop>();
                            foreach (List<P3> sec in secs)
                            {
                                var pts = new List<XYZ>();
                                foreach (P3 q in sec) pts.Add(X(q, b));
                                loops.Add(mode == -1 && !sharp ? Periodic(pts) : mode == 0 && !sharp ? Smooth(pts) : Poly(pts));
                            }
                            s = GeometryCreationUtilities.CreateLoftGeometry(loops, noMat);
                        }
                        catch { s = null; }
                    }
                    // If every loft fails for the range, its first section is extruded to the
                    // height of the last one.
                    if (s == null)
                    {
                        var pts = new List<XYZ>();
                        foreach (P3 q in secs[0]) pts.Add(X(q, b));
                        s = PlanExtrude(pts, sharp, p.SmoothFaces, (secs[secs.Count - 1][0].Z - secs[0][0].Z) * Ft);
                    }
                    if (s != null) solids.Add(s);
                }
                return solids;
            }
            // a zigzag twist is lofted slice by slice, one per facet
            if (p.TwistCurve == MassTwist.Zigzag && Math.Abs(p.Twist) > 0.5)
            {
                // The facet count is clamped to 1..40 slices. Each slice is lofted on its own
                // between fractions k/slices and (k+1)/slices of the height.
                int slices = Math.Max(1, Math.Min(40, p.Facets));
                for (int k = 0; k < slices; k++)
                {
                    List<List<P3>> secs = MassFormModel.Sections(p, 1, 72, out sharp, (double)k / slices, (double)(k + 1) / slices);
                    Solid s = null;
                    for (int mode = 0; mode < 2 && s == null; mode++)
                    {
                        try
                        {
                            var loops = new List<CurveLoop>();
                            foreach (List<P3> sec in secs)
                            {
                                var pts = new List<XYZ>();
                                foreach (P3 q in sec) pts.Add(X(q, b));
                                loops.Add(mode == 0 && !sharp ? Smooth(pts) : Poly(pts));
                            }
                            s = GeometryCreationUtilities.CreateLoftGeometry(loops, noMat);
                        }
                        catch { s = null; }
                    }
                    if (s != null) solids.Add(s);
                }
                // If every slice failed, the tower falls through to the whole-height loft below.
                if (solids.Count > 0) return solids;
            }
            List<List<P3>> all = MassFormModel.Sections(p, Math.Max(1, Math.Min(count, 48)), 72, out sharp);
            // A single-section tower is a straight extrusion of at least 1 m.
            if (count <= 1)
            {
                var pts = new List<XYZ>();
                foreach (P3 q in all[0]) pts.Add(X(q, b));
                Solid s = PlanExtrude(pts, sharp, p.SmoothFaces, Math.Max(1.0, p.Height) * Ft);
                if (s != null) solids.Add(s);
                return solids;
            }
            // The same curve-style order as for void ranges. The first loft that succeeds returns
            // immediately.
            for (int mode = p.SmoothFaces && !sharp ? -1 : 0; mode < 2; mode++)
            {
                try
                {
                    var loops = new List<CurveLoop>();
                    foreach (List<P3> sec in all)
                    {
                        var pts = new List<XYZ>();
                        foreach (P3 q in sec) pts.Add(X(q, b));
                        loops.Add(mode == -1 && !sharp ? Periodic(pts) : mode == 0 && !sharp ? Smooth(pts) : Poly(pts));
                    }
                    Solid s = GeometryCreationUtilities.CreateLoftGeometry(loops, noMat);
                    if (s != null)
                    {
                        solids.Add(s);
                        return solids;
                    }
                }
                catch { }
            }
            // Reached only when no curve style lofts the whole tower.
            return Bands(all, b, sharp, p.SmoothFaces);
        }

        // the whole loft was refused: ruled bands between neighbouring sections, flat slices where a band fails
        static List<Solid> Bands(List<List<P3>> secs, XYZ b, bool sharp, bool smooth)
        {
            var solids = new List<Solid>();
            int ruled = 0, flat = 0;
            // Each neighbouring pair of sections becomes one band, so n sections give at most n -
            // 1 solids.
            for (int i = 0; i + 1 < secs.Count; i++)
            {
                var lo = new List<XYZ>();
                var hi = new List<XYZ>();
                foreach (P3 q in secs[i]) lo.Add(X(q, b));
                foreach (P3 q in secs[i + 1]) hi.Add(X(q, b));
                double h = hi[0].Z - lo[0].Z;
                // Bands thinner than 0.001 ft are skipped.
                if (h < 0.001) continue;
                Solid s = null;
                try
                {
                    s = GeometryCreationUtilities.CreateLoftGeometry(new List<CurveLoop> { Poly(lo), Poly(hi) },
                        new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
                }
                catch { s = null; }
                // A loft of almost no volume counts as failed. The band then becomes a flat
                // extrusion of its lower section.
                if (s != null && s.Volume > 1e-6) { solids.Add(s); ruled++; }
                else
                {
                    s = PlanExtrude(lo, true, false, h);
                    if (s != null) { solids.Add(s); flat++; }
                }
            }
            // The log line is written even when no band was built.
            Log.Write("mass: whole loft refused by Revit - built in bands (" + ruled + " ruled, " + flat + " flat slices)");
            return solids;
        }

        static bool Flared(MassBlock blk)
        {
            // Top and bottom points are compared by index. A combined X and Y shift above 0.0001
            // at any point counts as flared.
            for (int i = 0; i < blk.Bottom.Count; i++)
                if (Math.Abs(blk.Bottom[i].X - blk.Top[i].X) + Math.Abs(blk.Bottom[i].Y - blk.Top[i].Y) > 0.0001) return true;
            return false;
        }

        // a block as an extrusion when its top sits straight over its bottom, else a loft
        static Solid Piece(MassBlock x, XYZ b)
        {
            try
            {
                var bot = new List<XYZ>();
                var top = new List<XYZ>();
                foreach (P3 q in x.Bottom) bot.Add(X(q, b));
                foreach (P3 q in x.Top) top.Add(X(q, b));
                bool straight = true;
                double h = top[0].Z - bot[0].Z;
                // Straight also requires every top point to sit exactly h above its bottom point.
                // Any tilt or sideways shift gives a loft.
                for (int i = 0; i < bot.Count && straight; i++)
                    if (Math.Abs(top[i].X - bot[i].X) > 0.0001 || Math.Abs(top[i].Y - bot[i].Y) > 0.0001
                        || Math.Abs(top[i].Z - bot[i].Z - h) > 0.0001) straight = false;
                if (straight)
                    return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { Poly(bot) }, XYZ.BasisZ, h);
                return GeometryCreationUtilities.CreateLoftGeometry(new List<CurveLoop> { Poly(bot), Poly(top) },
                    new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
            }
            catch (Exception ex)
            {
                Log.Write("tower piece: " + ex.Message);
                return null;
            }
        }

        static List<Solid> SculptSolids(MassFormParameters p, XYZ b, ref string note)
        {
            Mesh3 mesh = SculptModel.Build(p);
            int dropped = 0;
            List<Solid> solids = OrganicService.MeshSolids(mesh, b, ref dropped);
            // The sculpt note replaces any earlier note rather than adding to it.
            if (dropped > 0) note = dropped + " piece(s) of the sculpt could not be made solid and were left out.";
            return solids;
        }

        static Solid PlanExtrude(List<XYZ> pts, bool sharp, bool smooth, double h)
        {
            // Sharp outlines go straight to the polygon extrusion. Smooth ones try the periodic
            // spline when smooth is set, then the two-spline loop. A solid is accepted only if its
            // volume is above 1e-6.
            if (!sharp)
                for (int mode = smooth ? 0 : 1; mode < 2; mode++)
                {
                    try
                    {
                        CurveLoop loop = mode == 0 ? Periodic(pts) : Smooth(pts);
                        Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, h);
                        if (s != null && s.Volume > 1e-6) return s;
                    }
                    catch { }
                }
            // The last resort is a straight-edged loop through FamilyKit, and null when that fails
            // too.
            try { return FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(pts, XYZ.BasisZ, true) }, XYZ.BasisZ, h); }
            catch { return null; }
        }

        static CurveLoop Periodic(List<XYZ> pts)
        {
            var cl = new CurveLoop();
            // A single closed Hermite spline through the cleaned points.
            cl.Append(HermiteSpline.Create(FamilyKit.Clean(pts), true));
            return cl;
        }

        // two open splines, each over half of the points
        static CurveLoop Smooth(List<XYZ> pts)
        {
            var cl = new CurveLoop();
            // The loop is split at the middle point, and both halves share the middle and the
            // first point. For example, 8 points give splines through 0-4 and 4-7 then back to 0.
            // These points are not cleaned.
            int half = pts.Count / 2;
            List<XYZ> first = pts.GetRange(0, half + 1);
            List<XYZ> second = pts.GetRange(half, pts.Count - half);
            second.Add(pts[0]);
            cl.Append(HermiteSpline.Create(first, false));
            cl.Append(HermiteSpline.Create(second, false));
            return cl;
        }

        static CurveLoop Poly(List<XYZ> pts)
        {
            var c = FamilyKit.Clean(pts);
            var cl = new CurveLoop();
            // The index wraps around so that the last edge closes the loop.
            for (int i = 0; i < c.Count; i++) cl.Append(Line.CreateBound(c[i], c[(i + 1) % c.Count]));
            return cl;
        }

        public static List<Seg3> Members(MassFormParameters p, ref string info)
        {
            List<Seg3> members = MassFormModel.FitSkin(p, out string fitInfo);
            // info is changed only when the fit returns a message, so an earlier message survives
            // a quiet fit.
            if (fitInfo != null) info = fitInfo;
            return members;
        }

        static List<Solid> SkinSolids(MassFormParameters p, XYZ b, out string info)
        {
            // Returns no solids when neither the facade nor the crown has a skin.
            info = null;
            var solids = new List<Solid>();
            var crown = MassFormModel.CrownSkinKind(p);
            if (p.Skin == MassSkin.None && crown == MassSkin.None) return solids;
            // panels tile every facet; columns & beams are one member per facet
            bool asPanels = p.Skin == MassSkin.Panels && p.Sculpt == SculptKind.None;
            if (asPanels || crown == MassSkin.Panels)
            {
                int rings;
                int dropped = 0;
                Mesh3 panels = MassFormModel.Panels(p, out rings);
                if (panels.F.Count > 0)
                    solids.AddRange(OrganicService.MeshSolids(panels, b, ref dropped));
            }
            // A panel skin, or a crown-only skin where Skin is None, also gets the fitted members,
            // and returns here.
            if (asPanels || p.Skin == MassSkin.None)
            {
                foreach (Seg3 m in Members(p, ref info))
                {
                    Seg3 s = m;
                    try
                    {
                        Solid sol = FamilyKit.Beam(X(s.A, b), X(s.B, b), new XYZ(s.Up.X, s.Up.Y, s.Up.Z),
                            Math.Max(0.01, p.MemberWidth) * Ft, Math.Max(0.01, p.MemberDepth) * Ft);
                        if (sol != null) solids.Add(sol);
                    }
                    catch { }
                }
                return solids;
            }
            // a block tower's skin is a set of slabs, plus its ground and crown members
            var slabs = MassFormModel.BlockSkinSlabs(p, out var gm);
            if (slabs != null)
            {
                foreach (var sl in slabs)
                {
                    try
                    {
                        var loops = new List<CurveLoop>();
                        foreach (List<Pt2> l in sl.Loops)
                        {
                            var pts = new List<XYZ>();
                            // Slab outlines are 2D, so each point is placed at the slab's bottom
                            // height Z0.
                            foreach (Pt2 q in l) pts.Add(X(new P3(q.X, q.Y, sl.Z0), b));
                            loops.Add(Poly(pts));
                        }
                        Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(
                            loops, XYZ.BasisZ, (sl.Z1 - sl.Z0) * Ft);
                        if (s != null) solids.Add(s);
                    }
                    catch (Exception ex) { Log.Write("tower skin ring: " + ex.Message); }
                }
                var crownGds = new List<Seg3>(gm);
                crownGds.AddRange(MassFormModel.CrownMembers(p));
                foreach (Seg3 s in crownGds)
                {
                    try
                    {
                        Solid sol = FamilyKit.Beam(X(s.A, b), X(s.B, b),
                            new XYZ(s.Up.X, s.Up.Y, s.Up.Z),
                            Math.Max(0.01, p.MemberWidth) * Ft, Math.Max(0.01, p.MemberDepth) * Ft);
                        if (sol != null) solids.Add(sol);
                    }
                    catch { }
                }
                return solids;
            }
            // Any other skin kind is built only from the fitted members.
            foreach (Seg3 m in Members(p, ref info))
            {
                Seg3 s = m;
                try
                {
                    Solid sol = FamilyKit.Beam(X(s.A, b), X(s.B, b), new XYZ(s.Up.X, s.Up.Y, s.Up.Z),
                        Math.Max(0.01, p.MemberWidth) * Ft, Math.Max(0.01, p.MemberDepth) * Ft);
                    if (sol != null) solids.Add(sol);
                }
                catch { }
            }
            return solids;
        }
        static XYZ X(P3 q, XYZ b)
        {
            // model metres -> feet, from the base point
            return b.Add(new XYZ(q.X * Ft, q.Y * Ft, q.Z * Ft));
        }

        // The roof pattern: the pattern pieces draped on the roof, batched into solids.
        static List<Solid> RoofSolids(MassFormParameters p, XYZ b, out string info)
        {
            info = null;
            var solids = new List<Solid>();
            List<RoofPiece> pieces;
            // A failure to generate the pieces returns an empty list with a note instead of
            // throwing.
            try { pieces = MassRoofPattern.Pieces(p, 4000); }
            catch (Exception ex) { info = "Roof pattern: " + ex.Message; return solids; }
            int dropped = 0;
            var solidsLog = new FacadeGenerator.DrapeBatch();
            int rp = 0;
            foreach (RoofPiece k in pieces)
            {
                // Progress is stepped every 200 pieces.
                if (++rp % 200 == 0) Busy.Step("Roof pattern  " + rp + " / " + pieces.Count);
                try
                {
                    // each piece is offset along its roof facet's normal by its lift
                    var n = k.Normal();
                    RoofPiece kk = k;
                    // Maps a prism point to model space. The roof height at (x, y) is offset along
                    // the facet normal by the piece's lift plus the prism offset o, then converted
                    // to feet from the base point.
                    Func<double, double, double, P3> fn = (x, y, o) => {
                        double t = kk.Lift + o;
                        var q = X(new P3(x + n.X * t, y + n.Y * t, kk.ZAt(x, y) + n.Z * t), b);
                        return new P3(q.X, q.Y, q.Z);
                    };
                    // Thickness is at least 0.005 m. A mesh with fewer than 4 triangles counts as
                    // a dropped piece.
                    var wm = SurfaceMesh.Prism(k.Outer, k.Holes, 0, Math.Max(0.005, k.Thickness), 10000.0, 10000.0, fn);
                    if (wm == null || wm.T.Count < 4) { dropped++; continue; }
                    solidsLog.Add(wm);
                }
                catch { dropped++; }
            }
            // The meshes are batched into solids in one step, and the batch can add to dropped.
            solids.AddRange(solidsLog.Build(ref dropped));
            if (dropped > 0) info = "Roof pattern: " + dropped + " piece(s) could not be built ("
                + solids.Count + " made).";
            return solids;
        }

        // A material by name: the listed one, else the catalogue's, else a plain grey.
        static MaterialInfo Mat(List<MaterialInfo> mats, string name)
        {
            // An empty name or "By Category (default)" gives null, and callers treat null as no
            // material or use a fallback.
            if (string.IsNullOrEmpty(name) || name == "By Category (default)") return null;
            if (mats != null) foreach (MaterialInfo mi in mats) if (mi.Name == name) return mi;
            // When the name is not in the list, the catalogue is checked. Failing that, a plain
            // grey material of that name is created, so a non-empty name never returns null.
            return MaterialCatalog.FindPelvatra(name) ?? new MaterialInfo(name, 200, 200, 200, false);
        }
    }
}
