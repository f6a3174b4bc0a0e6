/*
 * Builds and removes parametric facades over Revit hosts (walls, floors or faces), each named by a
 * string spec. A build first clears any facade already on the host, then resolves the host into a
 * path and its openings, computes a layout in metres, and turns it into solids grouped by
 * material. Flat hosts get generated families placed at the origin, which can cut openings into
 * the host. Curved hosts get one DirectShape per material. Each placed piece stores a settings
 * record and a host signature, which Items later reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>Build and remove Pelvatra facades. A wall, a floor or a face is identified by its
    /// spec.</summary>
    public static class FacadeService
    {
        /// <summary>The kind recorded for a facade.</summary>
        public const string KindFacade = "Facade";

        /// <summary>The materials of the current build; the Material2 / JointMaterial pick them
        /// up from here.</summary>
        [ThreadStatic] private static List<MaterialInfo> docMaterials;

        public static BuildStats Build(Document doc, IList<Wall> walls, FacadeParameters p, List<MaterialInfo> materials)
        {
            // Walls are turned into their UniqueId strings, which serve as the specs the string
            // overload expects.
            var ids = new List<string>();
            foreach (var w in walls) ids.Add(w.UniqueId);
            return Build(doc, ids, p, materials);
        }

        /// <summary>Build over walls, floors and faces alike, spec by spec.</summary>
        public static BuildStats Build(Document doc, IList<string> hosts, FacadeParameters p, List<MaterialInfo> materials)
        {
            // Busy.Hide runs in the finally, so the progress display that BuildOneTimed shows is
            // closed even when BuildCore throws.
            try { return BuildCore(doc, hosts, p, materials); }
            finally { Busy.Hide(); }
        }

        private static BuildStats BuildCore(Document doc, IList<string> hosts, FacadeParameters p, List<MaterialInfo> materials)
        {
            var stats = new BuildStats();
            // The facade material is resolved once and shared by every host in the batch; an empty
            // name gives null here.
            var mat = Find(materials, p.Material);
            docMaterials = materials;
            // The glass material falls back from the supplied list, to the catalog entry with the
            // requested name, to the catalog's default glass.
            var glassMat = Find(materials, p.GlassMaterial) ?? MaterialCatalog.FindPelvatra(p.GlassMaterial)
                ?? MaterialCatalog.FindPelvatra("Pelvatra - Glass");
            // The counter is raised for the whole batch and lowered in the finally, so it stays
            // balanced even when a host throws.
            AutoUpdate.Suppress++;
            try
            {
                foreach (var host in hosts)
                {
                    // A failing host does not stop the batch: its message goes into stats.Errors,
                    // Skipped is incremented, and the next host is built.
                    try { BuildOne(doc, host, p, mat, glassMat, stats); }
                    catch (Exception ex) { stats.Errors.Add(ex.Message); stats.Skipped++; }
                }
                return stats;
            }
            finally { AutoUpdate.Suppress--; }
        }

        /// <summary>
        /// Lookup order is an exact, case-sensitive name match in the list, then the catalog, then
        /// a new grey material (200,200,200) with that name; only a null or empty name returns
        /// null.
        /// </summary>
        private static MaterialInfo Find(List<MaterialInfo> list, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (list != null) foreach (var m in list) if (m.Name == name) return m;
            return MaterialCatalog.FindPelvatra(name) ?? new MaterialInfo(name, 200, 200, 200, false);
        }

        /// <summary>The layout of a host (length / height / openings).</summary>
        public static FacadeLayout Layout(WallPath path, List<Rect2> openings, FacadeParameters p)
        {
            // Revit lengths are in feet and the layout works in metres, so both extents are
            // divided by feet per metre; a 10 ft wall gives 3.048 m.
            double length = path.Length / 3.280839895013123;
            double height = path.Height / 3.280839895013123;
            var rects = openings;
            var region = path.Region;
            // For a mirrored path, openings and region are flipped along the length before the
            // layout is computed. MirrorU then flips the result back, so the layout lines up with
            // the real direction of the host.
            if (path.Mirrored)
            {
                rects = LayoutEngine.MirrorRects(rects, length);
                region = LayoutEngine.MirrorRegion(region, length);
            }
            var lay = LayoutEngine.Build(p, length, height, rects, region);
            if (path.Mirrored) LayoutEngine.MirrorU(lay, length);
            return lay;
        }

        private static void BuildOne(Document doc, string spec, FacadeParameters p, MaterialInfo mat, MaterialInfo glassMat, BuildStats stats)
        {
            // A missing host throws, and BuildCore turns that into a skipped host with an error
            // message.
            var hostElem = HostRef.HostElement(doc, spec);
            if (hostElem == null) throw new InvalidOperationException("The host (wall / floor / face) no longer exists.");
            var hp = new Perf("facade (" + p.Type + ")");
            // The timer is closed in the finally, so its timings are recorded even when the build
            // throws.
            try { BuildOneTimed(doc, spec, p, mat, glassMat, stats, hp); }
            finally { hp.Done(); }
        }

        private static void BuildOneTimed(Document doc, string spec, FacadeParameters p, MaterialInfo mat, MaterialInfo glassMat,
            BuildStats stats, Perf perf)
        {
            // Rebuild cleanly: remove the old facade instances (and their settings entities!) first.
            using (var t = new Transaction(doc, "Pelvatra - clear facade"))
            {
                // The clear runs in its own committed transaction, so the old instances and their
                // settings entities are gone before the host is read. A failure later in the build
                // leaves the host bare rather than carrying a stale facade.
                Quiet.Apply(t);
                t.Start();
                FacadeGenerator.RemoveFacade(doc, spec);
                t.Commit();
            }
            perf.Mark("clear old");
            Element element;
            List<Rect2> openings;
            // Resolve returns the host geometry and fills in the element and its openings; a null
            // path means the host could not be read.
            var path = HostRef.Resolve(doc, spec, out element, out openings);
            if (path == null) throw new InvalidOperationException("The host (wall / floor / face) could not be read.");
            // The wall reference is used only to store the settings record on it, so face specs
            // never get one even when their element is a wall.
            var wall = HostRef.IsFaceSpec(spec) ? null : element as Wall;
            if (p.AvoidText)
            {
                try
                {
                    // The openings are copied before text zones are added, so the list returned by
                    // Resolve is not changed.
                    openings = new List<Rect2>(openings);
                    openings.AddRange(TextZones.For(doc, spec, path));
                }
                catch { /* opening avoidance is a nicety; never block the build */ }
            }
            Busy.Show("Pelvatra is calculating the facade...");
            perf.Mark("read host");
            // The layout sees the text zones as extra openings, so pattern elements are kept out
            // of them.
            FacadeLayout lay = Layout(path, openings, p);
            perf.Mark("layout", lay.Count + " elements");
            Busy.Step("Creating " + lay.Count + " elements...");
            // A host with a surface goes to BuildOnSurface, and the family path below is not used
            // for it.
            if (path.Surf != null)
            {
                BuildOnSurface(doc, spec, element, path, p, lay, mat, glassMat, stats, perf);
                return;
            }

            int failed = 0;
            // Layout elements are split by material index: 0 for the main pattern, 1 for the
            // second material and 2 for joints. Each Solids call adds its failures to the same
            // counter.
            var solids1 = FacadeGenerator.Solids(path, p, LayoutEngine.ByMat(lay, 0), ref failed);
            var solids2 = FacadeGenerator.Solids(path, p, LayoutEngine.ByMat(lay, 1), ref failed);
            var jointSolids = FacadeGenerator.Solids(path, p, LayoutEngine.ByMat(lay, 2), ref failed);
            var voids = FacadeGenerator.Voids(path, p, lay);
            // Glass panes are made only when asked for and when there is at least one void to
            // fill.
            var glassOpenings = p.GlassInVoids && voids.Count > 0
                ? FacadeGenerator.GlassSolids(path, p, lay, ref failed) : new List<Solid>();
            stats.Failed += failed;
            perf.Mark("geometry", solids1.Count + solids2.Count + jointSolids.Count + " solids, " + voids.Count + " voids, " + glassOpenings.Count + " glass");

            // The host key and the stamp go into the family names, so each build gets a distinct
            // family name per host.
            string key = FacadeGenerator.HostKey(spec);
            string stamp = FamilyKit.Stamp();

            // The families: facade material, second material, joints and (optionally) glass.
            Family facadeFamily = null, glassFamily = null;
            try
            {
                // A family is built when there is any solid or any void; with only voids, slot1 is
                // still created with no solids.
                if (solids1.Count > 0 || solids2.Count > 0 || jointSolids.Count > 0 || voids.Count > 0)
                {
                    var slot1 = new FamilyKit.Slot("Facade Material", mat);
                    // 3D patterns are full forms rather than repeating 2D tiles: not native,
                    // not merged, but repeated.
                    if (LayoutEngine.LaserLike(p))
                    {
                        slot1.Native = false;
                        slot1.Merge = false;
                        slot1.Repeat = true;
                    }
                    if (path.Surf != null)
                    {
                        // On a curved host every piece keeps its own solid.
                        slot1.Native = false;
                        slot1.Merge = false;
                        slot1.Repeat = false;
                    }
                    slot1.Solids.AddRange(solids1);
                    var slots = new List<FamilyKit.Slot> { slot1 };
                    if (solids2.Count > 0)
                    {
                        var slot2 = new FamilyKit.Slot("Facade Material 2", Find(docMaterials,
                            string.IsNullOrEmpty(p.Material2) ? "Pelvatra - Black Marble" : p.Material2));
                        slot2.Solids.AddRange(solids2);
                        slots.Add(slot2);
                        if (path.Surf != null) { slot2.Native = false; slot2.Merge = false; }
                    }
                    if (jointSolids.Count > 0)
                    {
                        var jointSlot = new FamilyKit.Slot("Joint Material", Find(docMaterials,
                            string.IsNullOrEmpty(p.JointMaterial) ? "Pelvatra - Grass" : p.JointMaterial));
                        // Every joint recess keeps its own body.
                        jointSlot.Merge = false;
                        jointSlot.Solids.AddRange(jointSolids);
                        slots.Add(jointSlot);
                        if (path.Surf != null) jointSlot.Native = false;
                    }
                    // The out value counts solids that could not be added to the family and goes
                    // into Failed.
                    facadeFamily = FamilyKit.Build(doc, false, "Pelvatra Facade - " + key + " - " + stamp, slots, voids, out int ff);
                    stats.Failed += ff;
                }
                if (glassOpenings.Count > 0)
                {
                    var glassSlot = new FamilyKit.Slot("Glass Material", glassMat);
                    glassSlot.Solids.AddRange(glassOpenings);
                    if (path.Surf != null) { glassSlot.Native = false; glassSlot.Merge = false; }
                    glassFamily = FamilyKit.Build(doc, false, "Pelvatra Facade - " + key + " - Glass - " + stamp,
                        new List<FamilyKit.Slot> { glassSlot }, null, out int fg);
                    stats.Failed += fg;
                }
                // UsedFamily is set only when no family build threw; a throw clears both families,
                // and the placement below then falls back to DirectShapes.
                stats.UsedFamily = true;
            }
            catch (Exception ex) { stats.Errors.Add(ex.Message); facadeFamily = glassFamily = null; }
            perf.Mark("families");

            // Sig starts empty and is filled in only after the placement transaction has
            // regenerated.
            var rec = new PelvatraRecord { Kind = KindFacade, Settings = SettingsStore.Serialize(p), WallId = spec, Sig = "" };
            FamilyInstance inst = null, glassInst = null;
            // Openings are cut into the host by a void cut where it allows one, otherwise into
            // the host's mass family.
            bool voidCut = voids.Count > 0 && Quiet.CanCut(element);
            bool hasOpenings = voids.Count > 0 || (path.Surf != null && LayoutEngine.HasVoids(p, lay));
            bool massCut = hasOpenings && !voidCut && p.MassCutDepth > 0 && MassCutter.CanCutFamily(element);
            // When neither cut is possible, the facade is still placed and only a warning is
            // recorded.
            if (hasOpenings && !voidCut && !massCut)
                stats.Errors.Add("Openings not cut into the host: this host cannot be cut (DirectShape / linked). The facade is placed as it is.");
            // There are at most two attempts. The first tries the void cut, and the second runs
            // only when the first commit rolled back because of that cut.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                using (var t = new Transaction(doc, "Pelvatra - place facade"))
                {
                    // The handler returned here keeps any error that made the commit roll back. It
                    // is read below through q.Error.
                    var q = Quiet.ApplyRollback(t);
                    t.Start();
                    inst = null;
                    glassInst = null;
                    if (facadeFamily != null)
                    {
                        var fi = FamilyKit.PlaceAtOrigin(doc, facadeFamily);
                        perf.Mark("place");
                        // The void cut is tried only on the first attempt. An exception here is
                        // logged as an error, but placement goes on.
                        if (voidCut && attempt == 0)
                        {
                            try { InstanceVoidCutUtils.AddInstanceVoidCut(doc, element, fi); stats.Voids += voids.Count; }
                            catch (Exception ex) { stats.Errors.Add("Void cut: " + ex.Message); }
                            perf.Mark("cut the host");
                        }
                        stats.Solids += solids1.Count + solids2.Count + jointSolids.Count;
                        inst = fi;
                    }
                    else if (solids1.Count + solids2.Count + jointSolids.Count > 0)
                    {
                        // Without a family every solid goes into direct shapes.
                        solids1.AddRange(solids2);
                        solids1.AddRange(jointSolids);
                        FacadeGenerator.BuildDirectShapes(doc, spec, solids1, stats);
                    }
                    if (glassFamily != null)
                    {
                        glassInst = FamilyKit.PlaceAtOrigin(doc, glassFamily);
                        stats.Glass += glassOpenings.Count;
                    }
                    // The regenerate makes the new geometry current, so the signature below
                    // matches the placed facade. A regenerate failure is ignored.
                    try { doc.Regenerate(); } catch { }
                    perf.Mark("regenerate");
                    // The signature is computed after the regenerate.
                    rec.Sig = HostRef.SignatureWithText(doc, spec);
                    // The facade instance gets the full record with settings. The glass instance
                    // gets a FacadeGlass record without settings, and a wall host gets the same
                    // record as the facade.
                    if (inst != null) SettingsStore.Save(inst, rec);
                    if (glassInst != null) SettingsStore.Save(glassInst, new PelvatraRecord { Kind = "FacadeGlass", WallId = spec, Sig = rec.Sig });
                    if (wall != null) SettingsStore.Save(wall, rec);
                    perf.Mark("signature + settings");
                    var st = t.Commit();
                    perf.Mark("commit");
                    // When the cut is refused the facade is placed again without openings and
                    // with a warning.
                    if (st == RevitEnums.Get<TransactionStatus>("RolledBack") && attempt == 0 && voidCut)
                    {
                        stats.Voids = 0;
                        stats.Errors.Add("Openings not cut into the host (" + (q.Error ?? "Revit refused the cut") + "). The facade is placed without cutting.");
                        Log.Write("facade: void cut refused, placed without cutting: " + q.Error);
                        continue;
                    }
                    break;
                }
            }

            // A host that cannot be cut by a void: the openings are cut into its mass family.
            if (!massCut) return;

            Busy.Step("Cutting the openings into the mass...");
            int failedM = 0;
            // The opening solids are made from the layout and the void loops, and are sized by
            // MassCutDepth.
            var massSolids = FacadeGenerator.OpeningSolids(path, p, lay, voids, p.MassCutDepth, ref failedM);
            string cutError;
            // MassCutter reports how many openings it cut, and gives any failure as text in
            // cutError.
            int cut = MassCutter.Cut(doc, element, massSolids, spec, out cutError);
            stats.Voids += cut;
            stats.Failed += failedM;
            if (cutError != null) stats.Errors.Add("Openings in the mass: " + cutError);
            perf.Mark("cut the mass", cut + " openings");
            // The cut changes the host geometry, so the signature is computed again and stored on
            // the facade and glass instances.
            using (var t = new Transaction(doc, "Pelvatra - facade signature"))
            {
                Quiet.Apply(t);
                t.Start();
                try { doc.Regenerate(); } catch { }
                rec.Sig = HostRef.SignatureWithText(doc, spec);
                if (inst != null) SettingsStore.Save(inst, rec);
                if (glassInst != null) SettingsStore.Save(glassInst, new PelvatraRecord { Kind = "FacadeGlass", WallId = spec, Sig = rec.Sig });
                t.Commit();
            }
        }

        /// <summary>A curved host: each material is draped over the surface as one DirectShape;
        /// the openings are then cut into the mass when it can be edited or cut by a void.</summary>
        private static void BuildOnSurface(Document doc, string spec, Element host, WallPath path, FacadeParameters p, FacadeLayout lay,
            MaterialInfo mat, MaterialInfo glassMat, BuildStats stats, Perf perf)
        {
            int failed = 0;
            // Each material is draped as a batch over the host surface; every failure, including
            // glass panes, adds to the same counter.
            var pattern = FacadeGenerator.SurfaceBatch(path.Surf, p, LayoutEngine.ByMat(lay, 0), ref failed);
            var second = FacadeGenerator.SurfaceBatch(path.Surf, p, LayoutEngine.ByMat(lay, 1), ref failed);
            var joints = FacadeGenerator.SurfaceBatch(path.Surf, p, LayoutEngine.ByMat(lay, 2), ref failed);
            var glass = p.GlassInVoids ? FacadeGenerator.SurfaceGlassBatch(path.Surf, p, lay, ref failed) : null;
            perf.Mark("meshes", pattern.Count + second.Count + joints.Count + " pieces, " + (glass != null ? glass.Count : 0) + " panes");
            var rec = new PelvatraRecord { Kind = KindFacade, Settings = SettingsStore.Serialize(p), WallId = spec, Sig = "" };
            using (var t = new Transaction(doc, "Pelvatra - place facade"))
            {
                Quiet.Apply(t);
                t.Start();
                // A material that is null, cannot be created or returns null gives
                // InvalidElementId, so the shape is still made, just without that material.
                Func<MaterialInfo, ElementId> matId = mi =>
                {
                    try { return mi == null ? ElementId.InvalidElementId : FamilyKit.EnsureMaterial(doc, mi.Name, mi) ?? ElementId.InvalidElementId; }
                    catch { return ElementId.InvalidElementId; }
                };
                var made = new List<DirectShape>();
                // Each non-empty batch becomes one DirectShape in the Generic Models category. If
                // the batch gives no shapes, all its pieces count as failed and no element is
                // created.
                Action<FacadeGenerator.DrapeBatch, MaterialInfo, string> place = (batch, mi, label) =>
                {
                    if (batch == null || batch.Count == 0) return;
                    var shapes = batch.Shapes(matId(mi), true);
                    if (shapes.Count == 0) { stats.Failed += batch.Count; return; }
                    var ds = DirectShape.CreateElement(doc, new ElementId(RevitEnums.GenericModelCategory));
                    // The application id and the spec are stored on the shape, and the signature
                    // refresh below uses them to find the shapes of this host.
                    ds.ApplicationId = "Pelvatra";
                    ds.ApplicationDataId = spec;
                    ds.SetShape(shapes);
                    try { ds.Name = "Pelvatra Facade - " + label; } catch { }
                    made.Add(ds);
                    stats.Solids += batch.Count;
                };
                place(pattern, mat, "pattern");
                // Here the second and joint materials come only from the catalog, and a null name
                // or a missing entry falls back to the main material.
                place(second, p.Material2 == null ? mat : MaterialCatalog.FindPelvatra(p.Material2) ?? mat, "second material");
                place(joints, p.JointMaterial == null ? mat : MaterialCatalog.FindPelvatra(p.JointMaterial) ?? mat, "joints");
                if (glass != null)
                {
                    // place adds the pane count to Solids, and it is moved to Glass afterwards.
                    // For example, Solids 120 with 8 panes becomes 128, Glass goes up by 8, and
                    // Solids is set back to 120.
                    int before = stats.Solids;
                    place(glass, glassMat, "glass");
                    stats.Glass += stats.Solids - before;
                    stats.Solids = before;
                }
                perf.Mark("shapes", made.Count + " direct shapes");
                try { doc.Regenerate(); } catch { }
                rec.Sig = HostRef.SignatureWithText(doc, spec);
                // Only the first shape made gets the full record with settings; every other shape
                // gets a FacadeGlass record carrying just the spec and signature.
                if (made.Count > 0) SettingsStore.Save(made[0], rec);
                for (int i = 1; i < made.Count; i++)
                    SettingsStore.Save(made[i], new PelvatraRecord { Kind = "FacadeGlass", WallId = spec, Sig = rec.Sig });
                t.Commit();
                perf.Mark("commit");
            }
            // Drape failures are added only after the placement is committed.
            stats.Failed += failed;

            bool hasVoids = LayoutEngine.HasVoids(p, lay);
            if (hasVoids && p.MassCutDepth <= 0) Log.Write("mass openings: not cut (the cut depth is 0)");
            // The mass is cut only when the layout has voids and the cut depth is positive. A zero
            // depth with voids is only logged.
            if (!hasVoids || !(p.MassCutDepth > 0)) return;
            // Editing the mass family is preferred, and a void family over the host is the
            // fallback.
            bool viaFamily = MassCutter.CanCutFamily(host);
            bool viaVoid = !viaFamily && Quiet.CanCut(host);
            if (!viaFamily && !viaVoid)
            {
                var fi = host as FamilyInstance;
                bool inPlace = false;
                string famName = "";
                try
                {
                    if (fi != null && fi.Symbol != null && fi.Symbol.Family != null)
                    {
                        var fam = fi.Symbol.Family;
                        // IsInPlace is read through reflection. A missing property or a non-bool
                        // value leaves inPlace false, and any exception is ignored, so only the
                        // message text changes.
                        var prop = fam.GetType().GetProperty("IsInPlace");
                        object value = prop != null ? prop.GetValue(fam, null) : null;
                        inPlace = value is bool && (bool)value;
                        famName = fam.Name;
                    }
                }
                catch { }
                stats.Errors.Add(inPlace
                    ? "Openings: this mass is an in-place mass - Revit does not let an add-in edit or cut it. The pattern and its glass are placed; to cut the openings too, use a mass made by Pelvatra (Mass forms) or a loadable mass family."
                    : "Openings: Revit cannot cut this host (a DirectShape, a linked element or a family that cannot be edited). The pattern and its glass are placed as they are.");
                Log.Write("mass openings: not cut - the host (" + (host != null ? host.GetType().Name : "none")
                    + (famName.Length > 0 ? ", family '" + famName + "'" : "") + (inPlace ? ", in-place" : "")
                    + (host != null && host.Category != null ? ", " + host.Category.Name : "") + ") can be neither edited nor cut by a void");
                return;
            }

            Busy.Step("Cutting the openings into the mass...");
            int failedM = 0;
            // An empty void-loop list is passed here, so the opening solids come from the layout
            // alone.
            var massSolids = FacadeGenerator.OpeningSolids(path, p, lay, new List<FamilyKit.VoidLoop>(), p.MassCutDepth, ref failedM);
            // The count is taken before packing, because PackDisjoint can merge openings into
            // fewer void forms. The stats and the log report the original number of openings.
            int openingCount = massSolids.Count;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (massSolids.Count > 1) massSolids = FamilyKit.PackDisjoint(massSolids);
            string cutError = null;
            int cut = viaFamily ? MassCutter.Cut(doc, host, massSolids, spec, out cutError)
                : CutWithVoidFamily(doc, host, massSolids, spec, out cutError);
            // Voids grows by the number of openings even when the cut made fewer forms or failed;
            // any failure is reported through cutError.
            stats.Voids += openingCount;
            stats.Failed += failedM;
            if (cutError != null) stats.Errors.Add("Openings in the mass: " + cutError);
            Log.Write("mass openings: " + openingCount + " openings as " + massSolids.Count + " void forms, " + cut
                + " made " + (viaFamily ? "in the mass's family" : "by a void family over the mass")
                + " in " + sw.ElapsedMilliseconds + " ms" + (cutError != null ? " - " + cutError : ""));
            perf.Mark("cut the mass", openingCount + " openings");
            using (var t = new Transaction(doc, "Pelvatra - facade signature"))
            {
                Quiet.Apply(t);
                t.Start();
                try { doc.Regenerate(); } catch { }
                string sig = HostRef.SignatureWithText(doc, spec);
                // Refreshes only the signature of each Pelvatra shape for this spec and keeps the
                // rest of its record.
                foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).ToElements())
                {
                    var ds = el as DirectShape;
                    if (ds == null || ds.ApplicationDataId != spec || ds.ApplicationId != "Pelvatra") continue;
                    var r = SettingsStore.Load(ds);
                    if (r == null) continue;
                    r.Sig = sig;
                    SettingsStore.Save(ds, r);
                }
                t.Commit();
            }
        }

        /// <summary>Cut the host with a void family: a temporary family whose every solid is one
        /// void, placed over the host. Returns the number of voids made.</summary>
        private static int CutWithVoidFamily(Document doc, Element host, List<Solid> openings, string spec, out string error)
        {
            error = null;
            int made = 0, failed = 0;
            Family vf;
            try
            {
                // Each opening solid becomes a free-form element in the family document. It is
                // made void by setting IsSolid false, and if that does not work, by the cutting
                // parameter.
                vf = FamilyKit.BuildWith(doc, false, "Pelvatra Facade - " + FacadeGenerator.HostKey(spec) + " - openings", fd =>
                {
                    foreach (var p in openings)
                    {
                        if (p == null) continue;
                        try
                        {
                            var fs = FreeFormElement.Create(fd, p);
                            bool isVoid = false;
                            try { fs.IsSolid = false; isVoid = !fs.IsSolid; } catch { }
                            if (!isVoid)
                            {
                                try
                                {
                                    var cp = fs.get_Parameter(RevitEnums.Get<BuiltInParameter>("ELEMENT_IS_CUTTING"));
                                    if (cp != null) { cp.Set(1); isVoid = true; }
                                }
                                catch { }
                            }
                            // A form that could not be made void is deleted, so the family
                            // contains only void forms.
                            if (isVoid) ++made; else { fd.Delete(fs.Id); ++failed; }
                        }
                        catch { ++failed; }
                    }
                    // The family is marked as allowed to cut with voids; a failure to set this is
                    // ignored.
                    try { fd.OwnerFamily.get_Parameter(RevitEnums.FamilyAllowCutWithVoids)?.Set(1); } catch { }
                });
            }
            catch (Exception ex) { error = "the void family could not be made (" + ex.Message + ")"; return 0; }
            // With no void made, nothing is placed, and 0 is returned with an error.
            if (vf == null || made == 0) { error = "no opening could be made as a void"; return 0; }
            using (var t = new Transaction(doc, "Pelvatra - openings in the mass"))
            {
                Quiet.Apply(t);
                t.Start();
                try
                {
                    var vi = FamilyKit.PlaceAtOrigin(doc, vf);
                    // The instance is placed at the origin and cuts the host. It gets a
                    // FacadeGlass record for the spec, so removing the facade can find it.
                    InstanceVoidCutUtils.AddInstanceVoidCut(doc, host, vi);
                    SettingsStore.Save(vi, new PelvatraRecord { Kind = "FacadeGlass", WallId = spec });
                    t.Commit();
                }
                catch (Exception ex)
                {
                    error = "Revit refused the cut (" + ex.Message + ")";
                    // A refused cut rolls the transaction back, so the void instance is not kept.
                    try { t.RollBack(); } catch { }
                    return 0;
                }
            }
            // A partial success still returns the number of voids made, with the count of failed
            // forms given in error.
            if (failed > 0) error = failed + " opening form(s) could not be made";
            return made;
        }

        public static int Remove(Document doc, Wall wall)
        {
            // The facade pieces are removed first, then the wall's own settings record is cleared.
            int n = FacadeGenerator.RemoveFacade(doc, wall);
            SettingsStore.Clear(wall);
            return n;
        }

        /// <summary>Remove a facade from a wall, a floor or a face - by spec. Wall elements also
        /// drop their settings record.</summary>
        public static int Remove(Document doc, string spec)
        {
            // A spec that is not a face is looked up as an element id string; a wall goes through
            // the wall overload so its record is cleared too.
            if (!HostRef.IsFaceSpec(spec) && doc.GetElement(spec) is Wall w) return Remove(doc, w);
            return FacadeGenerator.RemoveFacade(doc, spec);
        }

        /// <summary>Every facade of the document: the instances carrying an Pelvatra record, with
        /// their settings.</summary>
        public static List<KeyValuePair<FamilyInstance, PelvatraRecord>> Items(Document doc)
        {
            var list = new List<KeyValuePair<FamilyInstance, PelvatraRecord>>();
            // With no record filter available, an empty list is returned rather than scanning
            // every instance.
            var filter = SettingsStore.HasRecordFilter();
            if (filter == null) return list;
            // Only family instances with a stored record pass the filter, so DirectShape pieces
            // from curved hosts are not in this list.
            foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WherePasses(filter).ToElements())
            {
                if (!(e is FamilyInstance fi)) continue;
                string famName = null;
                try { famName = fi.Symbol != null && fi.Symbol.Family != null ? fi.Symbol.Family.Name : null; } catch { }
                // Families not named with the Pelvatra prefix are skipped. When the family name
                // cannot be read, the record alone decides.
                if (famName != null && !famName.StartsWith("Pelvatra") && !famName.StartsWith("PelvatraVoid")) continue;
                var rec = SettingsStore.Load(fi);
                // An instance whose record cannot be loaded is left out.
                if (rec != null) list.Add(new KeyValuePair<FamilyInstance, PelvatraRecord>(fi, rec));
            }
            return list;
        }
    }
}
