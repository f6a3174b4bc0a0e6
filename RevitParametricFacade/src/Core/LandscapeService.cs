/*
 * Reads a floor's top face into an outline centred on its vertex average, then builds the
 * landscape as solids spread over one or more generic families placed at the origin in a single
 * transaction. Capture must run first, because Build relies on the outline, base point, floor
 * level and floor id that Capture stores in the parameters. Build charges each piece of geometry
 * to a Pack, which is capped by a summed weight, and files it under a material Slot. It hands
 * pattern cells to a CellBatcher, which extrudes them in batches. Pits and dips below the floor
 * become void loops, which go only into the first family that builds, and that family's instance
 * cuts the floor. The first instance stores the settings and a group id, which MainOf looks up and
 * Delete uses to remove every linked family.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    // Landscape. A floor's top face is read as an outline, and the landscape is
    // built on it as one or more generic families placed at the origin. Pits
    // are cut out of the floor itself by a Revit instance void cut.
    public static class LandscapeService
    {
        // The element kind of the main part of a landscape, which carries the
        // parameters. The supporting parts carry PartKind.
        public const string Kind = "Landscape";
        /// <summary>
        /// Multiplying a value in metres by this factor gives Revit's internal feet.
        /// </summary>
        private const double Ft = 3.280839895013123;
        /// <summary>
        /// Tags every family after the first. In that record, WallId holds the group id that links
        /// the family to the main part.
        /// </summary>
        public const string PartKind = "LandscapePart";

        // ---- Shape capture: read a floor's top face as an outline ----------
        public static bool Capture(Document doc, Element floor, LandscapeParameters p, out string error)
        {
            error = null;
            // Without a boundary, or with one that has no loops, Capture reports an error and
            // returns false, leaving p untouched.
            var bd = ArrayFillService.BoundaryOf(doc, floor);
            if (bd == null || bd.Loops.Count == 0) { error = "This element has no top face to shape."; return false; }
            // The centre is the plain average of every vertex across all loops, holes included.
            // For example, the square (0,0), (4,0), (4,2), (0,2) gives (2,1).
            double bx = 0, by = 0; int n = 0;
            foreach (var l in bd.Loops)
                foreach (var q in l) { bx += q.X; by += q.Y; n++; }
            bx /= n; by /= n;
            p.Floor = new List<double[]>();
            foreach (var l in bd.Loops)
            {
                // Each loop is stored flat as x0, y0, x1, y1 and so on, relative to the centre, so
                // the corner (4,2) of the square above is stored as (2,1).
                var arr = new double[l.Count * 2];
                for (int i = 0; i < l.Count; i++) { arr[2 * i] = l[i].X - bx; arr[2 * i + 1] = l[i].Y - by; }
                p.Floor.Add(arr);
            }
            // BaseX and BaseY are stored in feet, while the outline in p.Floor stays in the
            // boundary's own units.
            p.BaseX = bx * Ft; p.BaseY = by * Ft; p.FloorZ = bd.Z;
            // The UniqueId lets Build find this floor again so it can cut the pits out of it.
            p.FloorId = floor.UniqueId;
            return true;
        }

        /// <summary>
        /// Returns null for an empty name or the default name, so the slot keeps the category
        /// material. Otherwise it returns the first entry in mats with that exact name, then a
        /// catalogue match, and failing both, a new MaterialInfo built from the name alone.
        /// </summary>
        private static MaterialInfo Mat(List<MaterialInfo> mats, string name)
        {
            if (string.IsNullOrEmpty(name) || name == "By Category (default)") return null;
            if (mats != null) foreach (var m in mats) if (m.Name == name) return m;
            return MaterialCatalog.FindPelvatra(name) ?? new MaterialInfo(name, 200, 200, 200, false);
        }

        // ---- Build ---------------------------------------------------------
        public static string Build(Document doc, LandscapeParameters p, List<MaterialInfo> mats)
        {
            // With no pieces, Build throws before the busy indicator is shown.
            var pieces = LandscapeModel.Pieces(p);
            if (pieces.Count == 0) throw new InvalidOperationException("Nothing to build on this floor.");

            Busy.Show("Pelvatra is shaping the landscape...");
            // The finally block hides the busy indicator even when Build throws.
            try
            {
            // The origin is in feet, and every model coordinate is scaled by Ft and added to it.
            var origin = new XYZ(p.BaseX, p.BaseY, p.FloorZ);
            // The landscape is split between several families once one grows
            // too heavy.
            var packs = new List<Pack> { new Pack() };
            // Charges weight w to the newest pack. A new pack opens when the current pack already
            // holds weight and w would take it past 60000. For example, a pack at 59990 plus w =
            // 20 opens a new pack holding 20. An empty pack always accepts an item, however heavy.
            Func<int, Pack> room = (int w) =>
            {
                Pack pk = packs[packs.Count - 1];
                if (pk.Weight > 0 && pk.Weight + w > 60000) { pk = new Pack(); packs.Add(pk); }
                pk.Weight += w;
                return pk;
            };
            // Keeps one slot per key within each pack, so one material used in two packs gets two
            // slots. The name and material from the first call for a key are the ones kept.
            Func<Pack, string, string, MaterialInfo, FamilyKit.Slot> slotOf = delegate(Pack pk, string key, string name, MaterialInfo mi)
            {
                FamilyKit.Slot s;
                if (!pk.Slots.TryGetValue(key, out s)) pk.Slots[key] = s = new FamilyKit.Slot(name, mi) { Merge = false };
                return s;
            };
            // failed counts pieces that were lost, and done counts the pieces seen so far.
            int failed = 0, done = 0;
            List<FamilyKit.VoidLoop> cuts = new List<FamilyKit.VoidLoop>();

            // Cells are computed once for all pieces. HolesOf then selects the ones belonging to
            // each piece by its index.
            List<LandCell> cells = LandscapeModel.Cells(p, pieces, 5000);
            Log.Write("landscape build: " + pieces.Count + " pieces, " + cells.Count + " cells");

            double lostArea = 0;
            int tilesMade = 0, tilesLost = 0;
            foreach (LandPiece pz in pieces)
            {
                // done is incremented before use, so done - 1 is the zero-based index of the
                // current piece. Progress is reported every third piece.
                if ((++done) % 3 == 0) Busy.Step("Shaping  " + done + " / " + pieces.Count);
                string zm = string.IsNullOrEmpty(pz.Zone.Material) ? "By Category (default)" : pz.Zone.Material;
                // A piece with no ground is skipped, but its index has still been counted.
                LandGround g = LandscapeModel.Ground(pz, p.Smooth, 3000, LandscapeModel.HolesOf(cells, done - 1));
                if (g == null) continue;
                // Example: "Pelvatra - Grass" gives the parameter "Grass Material", and the default
                // gives "Ground Material".
                string pn = ((zm == "By Category (default)") ? "Ground" : zm.Replace("Pelvatra - ", "")) + " Material";
                MaterialInfo gm = Mat(mats, zm);
                // A patch the file won't take breaks into smaller patches,
                // rather than leaving a hole where it was.
                Action<double[], int> tile = null;
                // Meshes the rectangle t, given as x0, y0, x1, y1, and charges the pack twice the
                // face count. If any face fails, the rectangle splits at its midpoint into four
                // quadrants. For example, {0,0,8,8} splits at (4,4). A tile still refused at depth
                // 3, after at most 64 sub-tiles, is logged and counted as lost.
                tile = delegate(double[] t, int depth)
                {
                    Mesh3 m = g.Tile(t[0], t[1], t[2], t[3]);
                    // An empty mesh returns quietly and is counted neither as made nor as lost.
                    if (m == null || m.F.Count == 0) return;
                    int bad = 0;
                    List<Solid> ss = OrganicService.MeshSolids(m, origin, ref bad);
                    if (bad == 0 && ss.Count > 0)
                    { slotOf(room(m.F.Count * 2), zm, pn, gm).Solids.AddRange(ss); tilesMade++; return; }
                    if (depth >= 3) { tilesLost++; lostArea += LandGround.Area(m); Log.Write("landscape ground: a tile of " + LandGround.Area(m).ToString("0.0") + " m² refused"); return; }
                    double mx = (t[0] + t[2]) / 2, my = (t[1] + t[3]) / 2;
                    tile(new double[] { t[0], t[1], mx, my }, depth + 1);
                    tile(new double[] { mx, t[1], t[2], my }, depth + 1);
                    tile(new double[] { t[0], my, mx, t[3] }, depth + 1);
                    tile(new double[] { mx, my, t[2], t[3] }, depth + 1);
                };
                foreach (double[] t in g.Tiles()) tile(t, 0);
            }
            Log.Write("landscape ground: " + tilesMade + " tiles" + (tilesLost > 0 ? ", " + tilesLost + " refused (" + lostArea.ToString("0.0") + " m²)" : ""));
            // Refused tiles are added to failed here and subtracted again in totalLost, so they
            // are reported only in their own note.
            if (tilesLost > 0) failed += tilesLost;

            if (cells.Count > 0)
            {
                Busy.Step("Building " + cells.Count + " pattern cells...");
                // Each part material falls back to a fixed catalogue name when its parameter is
                // empty.
                MaterialInfo m_pat = Mat(mats, string.IsNullOrEmpty(p.CellMaterial) ? "Pelvatra - Fair-faced Concrete" : p.CellMaterial);
                MaterialInfo m_void = Mat(mats, string.IsNullOrEmpty(p.VoidMaterial) ? "Pelvatra - Water" : p.VoidMaterial);
                MaterialInfo m_tree = Mat(mats, string.IsNullOrEmpty(p.TreeMaterial) ? "Pelvatra - Fair-faced Concrete" : p.TreeMaterial);
                MaterialInfo m_soil = Mat(mats, string.IsNullOrEmpty(p.SoilMaterial) ? "Pelvatra - Soil" : p.SoilMaterial);
                MaterialInfo m_bench = Mat(mats, string.IsNullOrEmpty(p.BenchMaterial) ? "Pelvatra - Warm Timber" : p.BenchMaterial);
                MaterialInfo m_pave = Mat(mats, string.IsNullOrEmpty(p.PaveMaterial) ? "Pelvatra - Limestone" : p.PaveMaterial);
                MaterialInfo m_pave2 = Mat(mats, string.IsNullOrEmpty(p.PaveMaterial2) ? "Pelvatra - Grey Granite" : p.PaveMaterial2);
                MaterialInfo m_pavejoint = Mat(mats, string.IsNullOrEmpty(p.PaveJointMaterial) ? "Pelvatra - Grass" : p.PaveJointMaterial);
                MaterialInfo m_lamp = Mat(mats, string.IsNullOrEmpty(p.LampMaterial) ? "Pelvatra - Charcoal Metal" : p.LampMaterial);
                MaterialInfo m_light = Mat(mats, string.IsNullOrEmpty(p.LightMaterial) ? "Pelvatra - Polycarbonate" : p.LightMaterial);
                MaterialInfo m_rise = Mat(mats, string.IsNullOrEmpty(p.RiseMaterial) ? "Pelvatra - Fair-faced Concrete" : p.RiseMaterial);
                // Pit outlines below the floor are grouped by their depth step, which is a
                // negative multiple of 0.05.
                var sharedPits = new Dictionary<long, List<List<XYZ>>>();
                // The batcher holds ordinary cells back until Flush. Pits are extruded at once and
                // only registered with it.
                var batch = new CellBatcher();
                int nC = 0;
                foreach (LandCell c in cells)
                {
                    if ((++nC) % 200 == 0) Busy.Step("Pattern  " + nC + " / " + cells.Count);
                    try
                    {
                    // A cell's weight is six for each point in its outer outline plus its inner
                    // outline.
                    int w = (c.Outer.Count + (c.Inner != null ? c.Inner.Count : 0)) * 6;
                    Pack pk = room(w);
                    // Mat values 3 to 11 each select their own slot, and any other value falls to
                    // the pattern slot.
                    FamilyKit.Slot slot = c.Mat == 3 ? slotOf(pk, "~planter", "Planter Material", m_tree) : c.Mat == 4 ? slotOf(pk, "~soil", "Planting Material", m_soil) : c.Mat == 5 ? slotOf(pk, "~bench", "Bench Material", m_bench) : c.Mat == 6 ? slotOf(pk, "~pave", "Paving Material", m_pave) : c.Mat == 7 ? slotOf(pk, "~pave2", "Paving Second Material", m_pave2) : c.Mat == 8 ? slotOf(pk, "~pavejoint", "Paving Joint Material", m_pavejoint) : c.Mat == 9 ? slotOf(pk, "~lamp", "Lighting Material", m_lamp) : c.Mat == 10 ? slotOf(pk, "~light", "Light Material", m_light) : c.Mat == 11 ? slotOf(pk, "~risebench", "Rising Bench Material", m_rise) : slotOf(pk, "~pattern", "Pattern Material", m_pat);
                    // The void-floor slot is created for every cell. Slots left without solids are
                    // skipped when the families are built.
                    FamilyKit.Slot vslot = slotOf(pk, "~voidfloor", "Void Floor Material", m_void);
                    // Converts an outline to a CurveLoop in feet at height z above the origin.
                    // Outer loops are passed true and inner loops false.
                    Func<List<Pt2>, bool, double, CurveLoop> poly = delegate(List<Pt2> l, bool ccw, double z)
                    {
                        List<XYZ> pts = new List<XYZ>();
                        foreach (Pt2 q in l) pts.Add(new XYZ(origin.X + q.X * Ft, origin.Y + q.Y * Ft, origin.Z + z * Ft));
                        return FamilyKit.Loop(pts, XYZ.BasisZ, ccw);
                    };
                    if (c.Kind == 2)
                    {
                        // A pit more than 0.005 below the floor, in a non-mass build, has its
                        // depth snapped to 0.05 steps. For example, PitZ = -0.33 gives steps =
                        // Math.Round(-6.6) = -7 and fond = -0.35.
                        bool sharpx = c.PitZ < -0.005 && !p.AsMass;
                        long steps = (long)System.Math.Round(c.PitZ / 0.05);
                        double fond = sharpx ? steps * 0.05 : c.PitZ;
                        // zLo is never above the floor, so the ring's base reaches down to the pit
                        // bottom.
                        double zLo = Math.Min(0, fond);
                        if (c.Inner != null)
                        {
                            // Builds the ring between the outer and inner outlines, from zLo up to
                            // Z1, at least 0.02 tall. It goes into the slot directly.
                            Solid s = FamilyKit.Extrude(new List<CurveLoop> { poly(c.Outer, true, zLo), poly(c.Inner, false, zLo) }, XYZ.BasisZ, Math.Max(0.02, c.Z1 - zLo) * Ft);
                            slot.Solids.Add(s);
                            batch.Pit(pk, s);
                        }
                        // For a bottom above 0.12 the void floor rises from 0 up to fond.
                        // Otherwise it is a 0.1 slab under fond: fond = -0.35 gives -0.45 to
                        // -0.35, and fond = 0.05 gives -0.05 to 0.05.
                        double zSurf = fond > 0.12 ? 0 : fond - 0.1;
                        Solid sv = FamilyKit.Extrude(new List<CurveLoop> { poly(c.Inner ?? c.Outer, true, zSurf) }, XYZ.BasisZ, Math.Max(0.02, fond - zSurf) * Ft);
                        vslot.Solids.Add(sv);
                        batch.Pit(pk, sv);
                        // Only snapped pits with a negative step are cut from the floor. A PitZ
                        // between -0.025 and -0.005 rounds to step 0 and stops here.
                        if (!sharpx || steps >= 0) continue;
                        // Pits below the floor are collected by depth step, to
                        // be cut out of the floor.
                        List<XYZ> loop = new List<XYZ>();
                        // The cut outline sits at the pit bottom, using the inner outline when
                        // there is one.
                        foreach (Pt2 q in (c.Inner ?? c.Outer)) loop.Add(new XYZ(origin.X + q.X * Ft, origin.Y + q.Y * Ft, origin.Z + fond * Ft));
                        List<List<XYZ>> ps;
                        if (!sharedPits.TryGetValue(steps, out ps)) ps = sharedPits[steps] = new List<List<XYZ>>();
                        ps.Add(loop);
                        continue;
                    }
                    // A Kind 0 cell with an inner outline is extruded as a ring. Every other cell
                    // is extruded from its outer outline alone, at least 0.05 tall.
                    if (c.Kind == 0 && c.Inner != null)
                    {
                        batch.Add(pk, slot, new List<CurveLoop> { poly(c.Outer, true, c.Z0), poly(c.Inner, false, c.Z0) }, c.Outer, c.Z0, Math.Max(0.05, c.Z1 - c.Z0) * Ft);
                    }
                    else
                    {
                        batch.Add(pk, slot, new List<CurveLoop> { poly(c.Outer, true, c.Z0) }, c.Outer, c.Z0, Math.Max(0.05, c.Z1 - c.Z0) * Ft);
                    }
                    }
                    catch { failed++; }
                }
                // Flush extrudes every deferred cell and returns how many failed.
                failed += batch.Flush();
                // The loops of each step are packed into voids of up to 120: the first becomes
                // Points and the next ones become Holes. For example, 250 loops make three voids
                // of 120, 120 and 10. Step -7 puts the loops at -0.35 with depth (0.02 + 0.35) *
                // Ft, which reaches 0.02 above the floor.
                foreach (KeyValuePair<long, List<List<XYZ>>> kvp in sharedPits)
                {
                    int i = 0;
                    while (i < kvp.Value.Count)
                    {
                        FamilyKit.VoidLoop v = new FamilyKit.VoidLoop { Points = kvp.Value[i], Normal = XYZ.BasisZ, Depth = (0.02 - kvp.Key * 0.05) * Ft };
                        int last = Math.Min(kvp.Value.Count, i + 120);
                        for (int j = i + 1; j < last; j++) v.Holes.Add(kvp.Value[j]);
                        cuts.Add(v);
                        i += 120;
                    }
                }
            }
            // Dip cuts are made only in non-mass builds, and any error is only logged.
            if (!p.AsMass)
            {
                try
                {
                    // Each dip is its own void, set down to its own step: the
                    // floor is cut in steps to match.
                    foreach (KeyValuePair<List<List<Pt2>>, double> e in LandscapeModel.DipCuts(p, pieces))
                    {
                        // Snaps 0.1 below the dip value down to a 0.05 step. For example, -0.23
                        // gives floor(-6.6) = -7, so ds = -0.35, and the depth of 0.37 reaches
                        // 0.02 above the floor.
                        double ds = Math.Floor((e.Value - 0.1) / 0.05) * 0.05;
                        Func<List<Pt2>, List<XYZ>> pl = delegate(List<Pt2> l)
                        {
                            List<XYZ> pts = new List<XYZ>();
                            foreach (Pt2 q in l) pts.Add(new XYZ(origin.X + q.X * Ft, origin.Y + q.Y * Ft, origin.Z + ds * Ft));
                            return pts;
                        };
                        // The first loop of each key is the outline, and the rest become holes.
                        FamilyKit.VoidLoop one = new FamilyKit.VoidLoop { Points = pl(e.Key[0]), Normal = XYZ.BasisZ, Depth = (0.02 - ds) * Ft };
                        for (int i = 1; i < e.Key.Count; i++) one.Holes.Add(pl(e.Key[i]));
                        cuts.Add(one);
                    }
                }
                catch (Exception ex) { Log.Write("landscape dips: " + ex.Message); }
            }

            // The group id links the supporting families to the main instance.
            string grp = Guid.NewGuid().ToString("N");
            string stamp = FamilyKit.Stamp();
            List<Family> packed = new List<Family>();
            int voids = 0, dead = 0;
            Exception firstErr = null;
            // Packs without any solids are skipped. The voids go to the first family that builds,
            // since packed is still empty until one succeeds.
            for (int fi = 0; fi < packs.Count; fi++)
            {
                List<FamilyKit.Slot> slots = new List<FamilyKit.Slot>();
                foreach (FamilyKit.Slot s in packs[fi].Slots.Values) if (s.Solids.Count > 0) slots.Add(s);
                if (slots.Count == 0) continue;
                Busy.Step("Making the families  " + (fi + 1) + " / " + packs.Count);
                bool withVoids = packed.Count == 0 && cuts.Count > 0;
                // Cancellation is rethrown. Any other failure is counted, its first exception is
                // kept, and the loop moves on to the next pack.
                try
                {
                    int v;
                    // The family name carries a part number only when there are several packs. v
                    // is added to the count reported as pieces that could not be built.
                    packed.Add(FamilyKit.Build(doc, p.AsMass, "Pelvatra Landscape - " + stamp + (packs.Count > 1 ? " - " + (fi + 1) : ""), slots, withVoids ? cuts : null, out v));
                    voids += v;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { throw; }
                catch (Exception ex) { dead++; if (firstErr == null) firstErr = ex; Log.Write("landscape family " + (fi + 1) + " / " + packs.Count + " failed: " + ex); }
            }
            // When no family was built, the first error is reported if there was one; otherwise
            // the message asks for a shape.
            if (packed.Count == 0)
            {
                if (firstErr != null) throw new InvalidOperationException("Revit refused the landscape: " + firstErr.Message, firstErr);
                throw new InvalidOperationException("Nothing to build yet: draw a shape on the floor (the rest of the floor stays flat as it is), or give a zone a height.");
            }
            Log.Write("landscape build: " + packed.Count + " families");
            using (var tx = new Transaction(doc, "Pelvatra - landscape"))
            {
                // Quiet.Apply is called before Start.
                Quiet.Apply(tx);
                tx.Start();
                // The families are activated before any instance is placed.
                FamilyKit.ActivateAll(doc, packed);
                for (int bi = 0; bi < packed.Count; bi++)
                {
                    FamilyInstance main = FamilyKit.PlaceAtOrigin(doc, packed[bi]);
                    // Only packed[0] was built with the void loops, so only its instance cuts the
                    // floor. A missing or uncuttable floor, or any failure here, is only logged.
                    if (bi == 0 && cuts.Count > 0)
                    {
                        // The pits are voids cut out of the floor itself.
                        try
                        {
                            Element fl = string.IsNullOrEmpty(p.FloorId) ? null : doc.GetElement(p.FloorId);
                            if (fl != null && InstanceVoidCutUtils.CanBeCutWithVoid(fl))
                                InstanceVoidCutUtils.AddInstanceVoidCut(doc, fl, main);
                            else Log.Write("landscape: the floor can not be cut by the pits");
                        }
                        catch (Exception ex) { Log.Write("landscape floor cut: " + ex.Message); }
                    }
                    // Only the main part carries the parameters; the other
                    // parts are tied to it by the group id.
                    if (bi == 0)
                        SettingsStore.Save(main, new PelvatraRecord { Kind = Kind, Settings = SettingsStore.Serialize(p),
                            WallId = p.FloorId, Sig = grp });
                    else
                        SettingsStore.Save(main, new PelvatraRecord { Kind = PartKind, WallId = grp });
                }
                tx.Commit();
            }
            // Example: failed = 5 including 2 refused tiles, with voids = 1, gives 4.
            int totalLost = failed - tilesLost + voids;
            var notes = new List<string>();
            if (tilesLost > 0) notes.Add(tilesLost.ToString() + " small part(s) of the ground (" + lostArea.ToString("0.0") + " m² in all) were refused by Revit; the rest of the ground is built.");
            if (totalLost > 0) notes.Add(totalLost.ToString() + " pattern piece(s) could not be built.");
            // dead > 0 means at least one family failed, so firstErr is set.
            if (dead > 0) notes.Add(dead.ToString() + " of " + (packed.Count + dead) + " landscape parts were refused by Revit (" + firstErr.Message + "); the rest is built.");
            // Returns null when there is nothing to report.
            return notes.Count > 0 ? string.Join(" ", notes.ToArray()) : null;
            }
            finally { Busy.Hide(); }
        }

        /// <summary>
        /// Returns the first instance whose record has the main Kind and this group id as Sig. It
        /// returns null for an empty group, a missing filter or no match, and records that fail to
        /// load are skipped.
        /// </summary>
        public static FamilyInstance MainOf(Document doc, string group)
        {
            if (string.IsNullOrEmpty(group)) return null;
            ElementFilter f = SettingsStore.HasRecordFilter();
            if (f == null) return null;
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WherePasses(f))
            {
                PelvatraRecord r = null; try { r = SettingsStore.Load(e); } catch { }
                if (r != null && r.Kind == Kind && r.Sig == group) return e as FamilyInstance;
            }
            return null;
        }

        /// <summary>
        /// Reads the group id from this instance's record. It then deletes this instance's family
        /// and the family of every part whose WallId matches that id, each in the same transaction.
        /// Every lookup or deletion that throws is ignored.
        /// </summary>
        public static void Delete(Document doc, Element e)
        {
            FamilyInstance fi = e as FamilyInstance;
            if (fi == null || !fi.IsValidObject) return;
            string grp = null;
            try { PelvatraRecord r = SettingsStore.Load(fi); if (r != null) grp = r.Sig; } catch { }
            // Every family goes: the main part and the supporting parts.
            List<ElementId> fams = new List<ElementId>();
            try { fams.Add(fi.Symbol.Family.Id); } catch { }
            if (!string.IsNullOrEmpty(grp))
            {
                ElementFilter f = SettingsStore.HasRecordFilter();
                if (f != null) foreach (Element o in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WherePasses(f))
                {
                    PelvatraRecord r = null; try { r = SettingsStore.Load(o); } catch { }
                    if (r != null && r.Kind == PartKind && r.WallId == grp)
                    { try { fams.Add(((FamilyInstance)o).Symbol.Family.Id); } catch { } }
                }
            }
            using (var tx = new Transaction(doc, "Pelvatra - replace landscape"))
            {
                Quiet.Apply(tx);
                tx.Start();
                foreach (ElementId fid in fams) { try { doc.Delete(fid); } catch { } }
                tx.Commit();
            }
        }
        /// <summary>
        /// A weight total and a set of material slots that together become one family.
        /// </summary>
        private class Pack { public int Weight; public Dictionary<string, FamilyKit.Slot> Slots = new Dictionary<string, FamilyKit.Slot>(); }

        /// <summary>
        /// Holds cells per pack in first-use order until Flush.
        /// </summary>
        private class CellBatcher
        {
            const int Chunk = 100;
            readonly List<Pack> order = new List<Pack>();
            readonly Dictionary<Pack, List<Entry>> cells = new Dictionary<Pack, List<Entry>>();
            readonly Dictionary<Pack, List<Solid>> pits = new Dictionary<Pack, List<Solid>>();
            /// <summary>
            /// Registering a pack here also records its position in the order.
            /// </summary>
            private List<Entry> Of(Pack pk)
            {
                List<Entry> l;
                if (!cells.TryGetValue(pk, out l)) { cells[pk] = l = new List<Entry>(); order.Add(pk); }
                return l;
            }
            /// <summary>
            /// Pits count toward a pack's batching threshold and are passed to Unspec when
            /// batching. Null solids are ignored.
            /// </summary>
            public void Pit(Pack pk, Solid s) { if (s == null) return; Of(pk); List<Solid> l; if (!pits.TryGetValue(pk, out l)) pits[pk] = l = new List<Solid>(); l.Add(s); }
            public void Add(Pack pk, FamilyKit.Slot slot, List<CurveLoop> loops, List<Pt2> outer, double z0, double depth)
            {
                // Stores the outline's bounding box plus z0 in Box[4], used by Touch and by the
                // grouping key.
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (Pt2 q in outer) { x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y); }
                Of(pk).Add(new Entry { Slot = slot, Loops = loops, Box = new double[] { x0, y0, x1, y1, z0 }, Depth = depth });
            }
            /// <summary>
            /// Two boxes touch when they overlap, or come within 0.006 of each other, on both axes.
            /// </summary>
            static bool Touch(double[] a, double[] b) { return a[0] <= b[2] + 0.006 && b[0] <= a[2] + 0.006 && a[1] <= b[3] + 0.006 && b[1] <= a[3] + 0.006; }
            public int Flush()
            {
                int failed = 0, joined = 0, made = 0;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                foreach (Pack pk in order)
                {
                    List<Entry> cs = cells[pk];
                    List<Solid> sp = null; pits.TryGetValue(pk, out sp);
                    // A pack with 150 or fewer cells and pits together has each cell extruded on
                    // its own, with no grouping.
                    if (cs.Count + (sp != null ? sp.Count : 0) <= 150)
                    {
                        // Few enough pieces: each cell is extruded on its own.
                        foreach (Entry n in cs)
                        { try { n.Slot.Solids.Add(FamilyKit.Extrude(n.Loops, XYZ.BasisZ, n.Depth)); } catch { failed++; } }
                        continue;
                    }
                    if (sp != null) foreach (Solid s in sp) FamilyKit.Unspec(s);
                    // Cells with the same material, base and depth that don't
                    // touch are extruded together, up to Chunk cells a group.
                    Dictionary<string, List<CellBatcher.Group>> both = new Dictionary<string, List<CellBatcher.Group>>();
                    List<CellBatcher.Group> flo = new List<CellBatcher.Group>();
                    foreach (Entry n in cs)
                    {
                        // Groups need the same slot instance and bit-identical base and depth, so
                        // 0.1 and a computed 0.1000001 fall into different groups.
                        string key = n.Slot.GetHashCode() + "|" + BitConverter.DoubleToInt64Bits(n.Box[4]) + "|" + BitConverter.DoubleToInt64Bits(n.Depth);
                        List<CellBatcher.Group> l;
                        if (!both.TryGetValue(key, out l)) l = both[key] = new List<CellBatcher.Group>();
                        CellBatcher.Group g = null;
                        // Searches only the newest 40 groups, newest first, for one under Chunk
                        // with no touching cell. If none is found, a new group starts.
                        for (int i = l.Count - 1; i >= 0 && i >= l.Count - 40; i--)
                        {
                            CellBatcher.Group h = l[i];
                            if (h.Cells.Count >= Chunk) continue;
                            bool ok = false;
                            foreach (Entry o in h.Cells) if (Touch(n.Box, o.Box)) { ok = true; break; }
                            if (!ok) { g = h; break; }
                        }
                        // flo keeps all groups in creation order across keys.
                        if (g == null) { g = new CellBatcher.Group(); l.Add(g); flo.Add(g); }
                        g.Cells.Add(n);
                    }
                    foreach (CellBatcher.Group gg in flo)
                    {
                        Entry n0 = gg.Cells[0];
                        // A one-cell group goes straight to the single extrusion below.
                        if (gg.Cells.Count > 1)
                        {
                            try
                            {
                                List<CurveLoop> all = new List<CurveLoop>();
                                foreach (Entry n in gg.Cells) all.AddRange(n.Loops);
                                Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(all, XYZ.BasisZ, n0.Depth);
                                // A joined solid counts only if it has positive volume. Otherwise,
                                // as on any exception, the group falls back to one extrusion per
                                // cell.
                                if (s != null && s.Volume > 0) { n0.Slot.Solids.Add(s); joined += gg.Cells.Count; made++; continue; }
                            }
                            catch { }
                        }
                        foreach (Entry n in gg.Cells)
                        {
                            // Otherwise each cell of the group is extruded alone.
                            try { Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(n.Loops, XYZ.BasisZ, n.Depth); n.Slot.Solids.Add(s); made++; }
                            catch { failed++; }
                        }
                    }
                }
                // joined counts cells merged into shared solids, and made counts every solid
                // produced.
                Log.Write("landscape cells: " + joined + " extruded together into solids, " + made + " solids in " + sw.ElapsedMilliseconds + " ms");
                return failed;
            }
            /// <summary>
            /// Loops, depth and slot for one deferred cell, with its box as x0, y0, x1, y1, z0.
            /// </summary>
            private class Entry { public FamilyKit.Slot Slot; public List<CurveLoop> Loops; public double[] Box; public double Depth; }
            private class Group { public List<Entry> Cells = new List<Entry>(); }
        }
    }
}
