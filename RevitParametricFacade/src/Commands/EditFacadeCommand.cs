/*
 * Lets the user change the design of an element the add-in made. It takes one element, either from
 * a single valid pre-selection or from a filtered pick, finds its stored record, then reopens that
 * kind's design window with the stored settings and rebuilds the element. Execute checks the trial
 * and the edit quota, then walks through fallbacks to find the record: from a DirectShape to its
 * wall host, from a wall to the facade on it, and from a landscape part to its main instance. If
 * no record is found, it explains why. Edit adds a cloud check for kinds outside TrialKinds.
 * Reopen then branches on Kind, handing each kind either to its own command's Run or to
 * LivePreview with a serialize callback and a rebuild callback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// "Edit Pelvatra Element": pick any facade / cornice / text / mass / dome / canopy it
    /// made and change its design. The stored settings are loaded, the matching dialog is
    /// shown again, and the element is rebuilt from the new settings.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class EditFacadeCommand : IExternalCommand
    {
        // Kinds that only change a material (or regenerate from a changed image): no trial needed.
        private static readonly string[] TrialKinds = new[] { "Facade", "FacadeGlass", "Text", "Cornice" };

        /// <summary>
        /// Returns Cancelled when a gate refuses or no record is found. Any other exception, apart
        /// from Revit's OperationCanceledException, becomes Failed with its text copied into
        /// message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The trial gate runs before the per-action quota check. Either refusal ends the
            // command before the document is read.
            if (!PelvatraCloud.EnsureTrial(RevitOwner.Instance)) { return Result.Cancelled; }
            if (!TrialQuota.MayCreate(RevitOwner.Instance, "edit")) { return Result.Cancelled; }
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                Element picked = null;
                // Pre-selection first: anything already selected that Pelvatra made counts as
                // picked.
                try
                {
                    var presel = uidoc.Selection.GetElementIds();
                    // Only a selection of exactly one element counts. With none, several, or one
                    // the filter rejects, picked stays null and the interactive pick follows.
                    if (presel != null && presel.Count == 1)
                    {
                        foreach (var pid in presel)
                        {
                            var pe = doc.GetElement(pid);
                            if (pe != null && new PelvatraPickFilter().AllowElement(pe)) { picked = pe; }
                        }
                    }
                }
                catch { picked = null; }
                // Reached when nothing usable was pre-selected, including when reading the
                // selection threw and the catch reset picked.
                if (picked == null)
                {
                    // The pick uses the same filter as the pre-selection test, and the first
                    // returned reference is taken. If a cancelled pick throws Revit's
                    // OperationCanceledException, the outer catch turns it into Cancelled.
                    Reference pr = Pickers.Pick(
                        uidoc, Autodesk.Revit.UI.Selection.ObjectType.Element,
                        new PelvatraPickFilter(),
                        "Pelvatra: click any element Pelvatra made to change its design (facade, pattern, fins, text, cornice, mass, dome, canopy, landscape, form, frame, roof, zoning, dimensions, element on the terrain, array...)")[0];
                    picked = doc.GetElement(pr);
                }

                // Each fallback below runs only while rec is still null. A fallback may replace
                // picked with the element that holds the record, so the edit acts on that element
                // and not on the one clicked.
                PelvatraRecord rec = SettingsStore.Load(picked);
                // A DirectShape with no record of its own is followed through its
                // ApplicationDataId. The target is used only if it is a Wall, and then its record
                // is loaded.
                if (rec == null && picked is DirectShape)
                {
                    Element host = doc.GetElement(((DirectShape)picked).ApplicationDataId);
                    if (host is Wall) { picked = host; rec = SettingsStore.Load(host); }
                }
                // A host object with no record is matched to the first Facade item whose host uid
                // equals this element's UniqueId. That facade instance becomes picked, so the
                // facade is edited rather than the host.
                if (rec == null && picked is HostObject)
                {
                    foreach (KeyValuePair<FamilyInstance, PelvatraRecord> w in FacadeService.Items(doc))
                    {
                        if (w.Value.Kind == "Facade" && HostRef.HostUid(w.Value.WallId) == picked.UniqueId) { rec = w.Value; picked = w.Key; break; }
                    }
                }
                // A LandscapePart record is redirected to the main instance named by its WallId.
                // If no main instance is found, the part's record stays and later falls to the
                // default message.
                if (rec != null && rec.Kind == "LandscapePart")
                {
                    FamilyInstance main = LandscapeService.MainOf(doc, rec.WallId);
                    if (main != null) { picked = main; rec = SettingsStore.Load(main); }
                }
                // No record after all fallbacks. The generic text is kept unless the comment, the
                // family name or the element name starts with the add-in's prefix, in which case
                // the site hint replaces it.
                if (rec == null)
                {
                    var why = "This element was not created by Pelvatra (or was made with an older version).";
                    try
                    {
                        // Site parts carry an "Pelvatra" comment, family name or name.
                        string nm = picked.Name ?? "";
                        Parameter com = null; BuiltInParameter cbip;
                        // The comments parameter is resolved by enum name. When that name does not
                        // resolve, com stays null and the comment is treated as empty.
                        if (RevitEnums.TryGet("ALL_MODEL_INSTANCE_COMMENTS", out cbip)) { com = picked.get_Parameter(cbip); }
                        string comment = com == null ? "" : (com.AsString() ?? "");
                        var ftp = picked as FamilyInstance;
                        string fam = ftp == null || ftp.Symbol == null ? "" : (ftp.Symbol.FamilyName ?? "");
                        // All three strings default to empty when missing, so a missing value
                        // simply fails its prefix test.
                        if (comment.StartsWith("Pelvatra") || fam.StartsWith("Pelvatra") || nm.StartsWith("Pelvatra"))
                        {
                            why = "This is part of a site brought from the map (Site from Map). "
                                + "Change its material in Properties / Edit Type; to bring a different site, run Site from Map again.";
                        }
                    }
                    catch { }
                    // If reading any of these values threw, the empty catch leaves the generic
                    // text in why.
                    MessageBox.Show(RevitOwner.Instance, why, "Pelvatra");
                    return Result.Cancelled;
                }
                // Edit is public, so an element and record resolved elsewhere can go through the
                // same gate and dispatch.
                return Edit(uidoc, picked, rec, ref message);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        /// <summary>
        /// The full edit sequence for one picked Pelvatra element.
        /// </summary>
        /// <param name="uidoc">The model's UI document (modal dialogs run under it).</param>
        /// <param name="picked">The Revit element the user picked.</param>
        /// <param name="rec">Its Pelvatra record (see <see cref="SettingsStore.Load"/>).</param>
        /// <param name="message">Revit's failure message, filled on <see cref="Result.Failed"/>.</param>
        public static Result Edit(UIDocument uidoc, Element picked, PelvatraRecord rec, ref string message)
        {
            // Kinds in TrialKinds skip the cloud Ensure check. Array.IndexOf uses exact string
            // equality, so a differently cased kind still has to pass it.
            if (Array.IndexOf(TrialKinds, rec.Kind) < 0
                && !PelvatraCloud.Ensure(RevitOwner.Instance)) { return Result.Cancelled; }
            return Reopen(uidoc, picked, rec, ref message);
        }

        /// <summary>Edit behind its gate: the kind's window reopened with its stored settings.</summary>
        internal static Result Reopen(UIDocument uidoc, Element picked, PelvatraRecord rec, ref string message)
        {
            // The material list is collected once and shared by every dialog and rebuild callback
            // below.
            Document doc = uidoc.Document;
            List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
            // inst is null when the element is not a family instance. Most branches pass it to
            // MaterialKeeper.Keep as it is; the Roof branch checks it first.
            FamilyInstance inst = picked as FamilyInstance;
            ElementId instId = picked is FamilyInstance ? picked.Id : ElementId.InvalidElementId;
            // cur looks up instId in the document each time it runs, so a rebuild callback gets
            // whatever element holds that id at that moment, not a reference captured when editing
            // began.
            Func<FamilyInstance> cur = () => doc.GetElement(instId) as FamilyInstance;

            // Kind is matched as an exact string. Any kind not listed here, LandscapePart for
            // example, reaches default.
            switch (rec.Kind)
            {
                // If the stored settings cannot be deserialized, defaults are used. The mass
                // material is then passed through MaterialKeeper.Keep with the instance and its
                // parameter name before SketchCommand.Run rebuilds inst.
                case "Sketch":
                {
                    SketchParameters sk = SettingsStore.Deserialize<SketchParameters>(rec.Settings)
                                          ?? new SketchParameters();
                    sk.MassMaterial = MaterialKeeper.Keep(inst, "Mass Material", sk.MassMaterial);
                    return SketchCommand.Run(uidoc, sk, inst, "Edit sketch", ref message);
                }

                case "MassForm":
                case "MassFormSkin":
                {
                    // The skin's own host is the mass; its record carries the mass too.
                    FamilyInstance massInst = picked as FamilyInstance;
                    PelvatraRecord msRec = rec;
                    // For a skin, WallId names the mass element. The mass's own record supplies
                    // the settings, and the edit runs on the mass rather than on the skin.
                    if (rec.Kind == "MassFormSkin")
                    {
                        massInst = doc.GetElement(rec.WallId) as FamilyInstance;
                        msRec = massInst != null ? SettingsStore.Load(massInst) : null;
                    }
                    // This message covers both a mass that is gone and a mass that has no record.
                    if (massInst == null || msRec == null)
                    {
                        MessageBox.Show(RevitOwner.Instance, "The mass of this skin no longer exists.", "Pelvatra");
                        return Result.Cancelled;
                    }
                    MassFormParameters mp = SettingsStore.Deserialize<MassFormParameters>(msRec.Settings)
                                            ?? new MassFormParameters();
                    mp.MassMaterial = MaterialKeeper.Keep(massInst, "Mass Material", mp.MassMaterial);
                    return MassFormCommand.Run(uidoc, mp, massInst, "Edit mass", ref message);
                }

                case "Facade":
                case "FacadeGlass":
                {
                    // The record's wall id is the host spec: rebuild onto the same host.
                    string host = rec.WallId;
                    // If the spec is empty and the record sits directly on a wall, the wall's
                    // UniqueId becomes the host spec.
                    if (string.IsNullOrEmpty(host) && picked is Wall) { host = picked.UniqueId; }
                    if (HostRef.HostElement(doc, host) == null)
                    {
                        MessageBox.Show(RevitOwner.Instance, "The host of this facade no longer exists.", "Pelvatra");
                        return Result.Cancelled;
                    }
                    // A glass part takes the settings of the facade on the same host.
                    string fsets = rec.Settings;
                    // A glass part takes the settings of the first Facade record whose WallId
                    // equals the host spec exactly. If none matches, the glass part's own settings
                    // are used.
                    if (rec.Kind == "FacadeGlass")
                    {
                        foreach (KeyValuePair<FamilyInstance, PelvatraRecord> w in FacadeService.Items(doc))
                        {
                            if (w.Value.Kind == "Facade" && w.Value.WallId == host) { fsets = w.Value.Settings; break; }
                        }
                    }
                    // The non-generic Deserialize yields facade parameters. When it returns null,
                    // FacadeRunner.Last is used instead of new defaults.
                    FacadeParameters fp = SettingsStore.Deserialize(fsets) ?? FacadeRunner.Last;
                    MaterialKeeper.Facade(doc, host, fp);
                    // FacadeRunner.Run takes a list of host specs; the edit passes only this one.
                    return FacadeRunner.Run(uidoc, new List<string> { host }, fp, "Edit facade", ref message);
                }

                case "KineticFins":
                {
                    // Resolve turns the stored spec into a wall path plus the rectangles that the
                    // preview context needs. The host element output is discarded here.
                    WallPath path = HostRef.Resolve(doc, rec.WallId, out _, out List<Rect2> rects);
                    if (path == null)
                    {
                        MessageBox.Show(RevitOwner.Instance, "The wall / face of this kinetic facade no longer exists.", "Pelvatra");
                        return Result.Cancelled;
                    }
                    path = path.Planar;                     // facade geometry lives on the planar view
                    KineticFinParameters k = SettingsStore.Deserialize<KineticFinParameters>(rec.Settings)
                                             ?? new KineticFinParameters();
                    k.Material = MaterialKeeper.Keep(inst, "Fin Material", k.Material);
                    // Length and height are multiplied by 0.3048 to turn Revit's internal feet
                    // into metres for the dialog. For example, a 10 ft by 5 ft path appears as
                    // 3.048 by 1.524.
                    using (KineticDialog dialog = new KineticDialog(
                               k, path.Length * 0.3048, path.Height * 0.3048, 1, mats, "Edit kinetic facade"))
                    {
                        // The preview context is attached to the dialog before LivePreview.Run
                        // opens it.
                        KineticCommand.KineticPreviewContext(doc, rec.WallId, path, rects, dialog);
                        // LivePreview.Run takes two callbacks: one serializes the dialog's current
                        // result, the other rebuilds. The rebuild passes cur(), the instance now
                        // holding instId, along with the stored host spec.
                        return LivePreview.Run(
                            uidoc, dialog, "Pelvatra - edit kinetic facade",
                            () => SettingsStore.Serialize(dialog.Result),
                            () => KineticFinService.Rebuild(doc, rec.WallId, dialog.Result, cur(), mats));
                    }
                }

                case "Text":
                {
                    WallPath path = HostRef.Resolve(doc, rec.WallId, out _, out _);
                    if (path == null)
                    {
                        MessageBox.Show(RevitOwner.Instance, "The wall of this text no longer exists.", "Pelvatra");
                        return Result.Cancelled;
                    }
                    path = path.Planar;                     // facade geometry lives on the planar view
                    TextParameters p = SettingsStore.Deserialize<TextParameters>(rec.Settings)
                                       ?? new TextParameters();
                    p.Material = MaterialKeeper.Keep(inst, "Text Material", p.Material);
                    using (TextDialog dialog = new TextDialog(
                               p, path.Length * 0.3048, path.Height * 0.3048, mats, "Edit text"))
                    {
                        // The rebuild compares the result's OtherSide with p's. When they differ,
                        // the host spec is swapped for the opposite face before
                        // TextService.Rebuild runs.
                        return LivePreview.Run(
                            uidoc, dialog, "Pelvatra - edit text",
                            () => SettingsStore.Serialize(dialog.Result),
                            () =>
                            {
                                TextParameters fresh = dialog.Result;
                                string host = rec.WallId;                // move to the other face?
                                if (fresh.OtherSide != p.OtherSide) { host = HostRef.OtherSide(host); }
                                TextService.Rebuild(doc, host, fresh, cur());
                            });
                    }
                }

                case "Dome":
                {
                    DomeParameters p = SettingsStore.Deserialize<DomeParameters>(rec.Settings)
                                       ?? new DomeParameters();
                    p.ShellMaterial = MaterialKeeper.Keep(inst, "Shell Material", p.ShellMaterial);
                    p.MullionMaterial = MaterialKeeper.Keep(inst, "Mullion Material", p.MullionMaterial);
                    using (DomeForm dialog = new DomeForm(p, mats, "Edit dome"))
                    {
                        // The rebuild first builds a dome from the dialog result and only then
                        // deletes the current instance. The build's why text is not used.
                        return LivePreview.Run(
                            uidoc, dialog, "Pelvatra - edit dome",
                            () => SettingsStore.Serialize(dialog.Result),
                            () => { string why; MassService.BuildDome(doc, dialog.Result, mats, out why); MassService.Delete(doc, cur()); });
                    }
                }

                case "FreeForm":
                {
                    FreeFormParameters p = SettingsStore.Deserialize<FreeFormParameters>(rec.Settings)
                                           ?? new FreeFormParameters();
                    using (FreeFormDialog dialog = new FreeFormDialog(p, mats, "Edit free-form"))
                    {
                        // Same order as the dome: build the new form from the result, then delete
                        // the instance cur() returns, ignoring why.
                        return LivePreview.Run(
                            uidoc, dialog, "Pelvatra - edit form",
                            () => SettingsStore.Serialize(dialog.Result),
                            () => { string why; MassService.BuildFree(doc, dialog.Result, mats, out why); MassService.Delete(doc, cur()); });
                    }
                }

                case "Organic":
                {
                    OrganicParameters p = SettingsStore.Deserialize<OrganicParameters>(rec.Settings)
                                          ?? new OrganicParameters();
                    p.MainMaterial = MaterialKeeper.Keep(inst, "Canopy Material", p.MainMaterial);
                    // The second material's parameter name depends on the stored kind: Cushion
                    // Material for ETFE cushions, Glass Material for any other kind.
                    p.SecondMaterial = MaterialKeeper.Keep(
                        inst, p.Kind == OrganicKind.EtfeCushions ? "Cushion Material" : "Glass Material",
                        p.SecondMaterial);
                    p.StructureMaterial = MaterialKeeper.Keep(inst, "Structure Material", p.StructureMaterial);
                    using (OrganicDialog dialog = new OrganicDialog(p, mats, "Edit canopy"))
                    {
                        // The canopy is rebuilt through OrganicService, but the old instance is
                        // still removed with MassService.Delete after the build.
                        return LivePreview.Run(
                            uidoc, dialog, "Pelvatra - edit canopy",
                            () => SettingsStore.Serialize(dialog.Result),
                            () => { string why; OrganicService.Build(doc, dialog.Result, mats, out why); MassService.Delete(doc, cur()); });
                    }
                }

                case "Cornice":
                {
                    // Resolve also returns the host element. Its id is kept so the rebuild can
                    // tell a wall host apart from a host that is not a wall.
                    WallPath path = HostRef.Resolve(doc, rec.WallId, out Element hostEl, out _);
                    if (path == null)
                    {
                        MessageBox.Show(RevitOwner.Instance, "The wall of this cornice no longer exists.", "Pelvatra");
                        return Result.Cancelled;
                    }
                    path = path.Planar;                     // facade geometry lives on the planar view
                    CorniceParameters c = SettingsStore.Deserialize<CorniceParameters>(rec.Settings)
                                          ?? new CorniceParameters();
                    c.Material = MaterialKeeper.Keep(inst, "Cornice Material", c.Material);
                    // A cornice made on a picked face edits just that face.
                    c.Side = HostRef.IsFaceSpec(rec.WallId) ? CorniceSide.Exterior : CorniceSide.Both;
                    // Only the path height, converted from feet to metres, sizes this dialog.
                    using (CorniceDialog dialog = new CorniceDialog(
                               c, path.Height * 0.3048, mats, "Edit cornice"))
                    {
                        // Only the id is captured, so each rebuild reads the wall from the
                        // document again.
                        ElementId hostId = hostEl != null ? hostEl.Id : ElementId.InvalidElementId;
                        return LivePreview.Run(
                            uidoc, dialog, "Pelvatra - edit cornice",
                            () => SettingsStore.Serialize(dialog.Result),
                            () =>
                            {
                                CorniceParameters fresh = dialog.Result;
                                Wall w = doc.GetElement(hostId) as Wall;

                                // Re-target the cornice to the selected side(s).
                                CorniceService.Delete(doc, cur());
                                // When Both is chosen, every Cornice item whose WallId equals the
                                // other side of the stored spec is deleted as well, before any
                                // spec is built.
                                if (fresh.Side == CorniceSide.Both)
                                {
                                    foreach (KeyValuePair<FamilyInstance, PelvatraRecord> it in FacadeService.Items(doc))
                                    {
                                        if (it.Value.Kind == "Cornice"
                                            && it.Value.WallId == HostRef.OtherSide(rec.WallId))
                                        {
                                            CorniceService.Delete(doc, it.Key);
                                        }
                                    }
                                }
                                // For a face spec w is null: build just that face's.
                                List<string> specs = w == null
                                    ? new List<string> { rec.WallId }
                                    : CorniceService.Specs(w, fresh.Side);
                                // Each spec is built on its own and its why text is discarded.
                                // With a wall host, CorniceService.Specs decides from the wall and
                                // the chosen side which specs are built.
                                foreach (string spec in specs)
                                {
                                    string why;
                                    CorniceService.Build(doc, spec, fresh, mats, out why);
                                }
                            });
                    }
                }

                // ------------------------------------------------------ whole-site tools
                case "Topo":
                {
                    // Topo ignores rec.Settings. Capture fills fresh parameters from the picked
                    // site, and if it fails, its reason becomes message and the result is Failed.
                    TopoParameters dp = new TopoParameters();
                    string why;
                    if (!TopoCommand.Capture(doc, picked, dp, out why))
                    {
                        message = why;
                        return Result.Failed;
                    }
                    // Re-run on the picked site.
                    return TopoCommand.Run(uidoc, dp, picked.Id, "Edit topography", ref message);
                }

                case "Roof":
                {
                    RoofParameters rp = SettingsStore.Deserialize<RoofParameters>(rec.Settings)
                                        ?? new RoofParameters();
                    // Unlike most branches, the roof's material is kept only when the element is a
                    // family instance.
                    if (inst != null) { rp.Material = MaterialKeeper.Keep(inst, "Roof Material", rp.Material); }
                    // RoofCommand.Run receives the picked element itself, not inst, so a roof that
                    // is not a family instance still reaches it.
                    return RoofCommand.Run(uidoc, rp, picked, "Edit roof", ref message);
                }

                case "Zoning":
                {
                    ZoningParameters zp = SettingsStore.Deserialize<ZoningParameters>(rec.Settings)
                                          ?? new ZoningParameters();
                    // For zoning, WallId holds the group. It is copied into the parameters so the
                    // run works within that group.
                    zp.Group = rec.WallId;
                    return ZoningCommand.Run(uidoc, zp, "Edit zoning", ref message);
                }

                case "Dims":
                {
                    // Edit the persisted params, keeping the group.
                    DimParameters dp = SettingsStore.Deserialize<DimParameters>(rec.Settings)
                                       ?? new DimParameters();
                    // As with zoning, the dimension group comes from the record's WallId and
                    // overrides whatever the stored settings held.
                    dp.Group = rec.WallId;
                    return DimCommand.Run(uidoc, dp, "Edit dimensions", ref message);
                }

                case "DimsView":
                    // The raw WallId and Settings strings go to DimCommand.EditView unchanged, and
                    // its result is returned as is.
                    return DimCommand.EditView(uidoc, rec.WallId, rec.Settings);

                // A dimension drawn through a line cannot be edited here; this is the only message
                // in the switch that passes through Loc.T.
                case "DimsLine":
                    MessageBox.Show(RevitOwner.Instance, Loc.T(
                        "This dimension was drawn through a line. Delete it and draw the line again (Auto Dimensions > Draw a line across), or drag its witness lines in Revit."), "Pelvatra");
                    return Result.Cancelled;

                case "Morphology":
                {
                    MorphologyParameters pm = SettingsStore.Deserialize<MorphologyParameters>(rec.Settings)
                                              ?? new MorphologyParameters();
                    pm.MassMaterial = MaterialKeeper.Keep(inst, "Mass Material", pm.MassMaterial);
                    pm.AccentMaterial = MaterialKeeper.Keep(inst, "Accent Material", pm.AccentMaterial);
                    using (MorphologyDialog dialog = new MorphologyDialog(pm, mats, "Edit morphology"))
                    {
                        // Keep the old placement when rebuilding.
                        return LivePreview.Run(
                            uidoc, dialog, "Pelvatra - edit morphology",
                            () => SettingsStore.Serialize(dialog.Result),
                            () => { MorphologyParameters fresh = dialog.Result; fresh.BaseX = pm.BaseX;
                                    fresh.BaseY = pm.BaseY; fresh.BaseZ = pm.BaseZ;
                                    // After the old base point is copied back, the new morphology
                                    // is built and then the current instance is deleted. The
                                    // build's why text is not used.
                                    string why; MorphologyService.Build(doc, fresh, mats, out why);
                                    MassService.Delete(doc, cur()); },
                            placeBase: () => MorphologyPick.Run(uidoc, dialog));
                    }
                }

                case "SpaceFrame":
                {
                    SpaceFrameParameters f = SettingsStore.Deserialize<SpaceFrameParameters>(rec.Settings)
                                             ?? new SpaceFrameParameters();
                    f.FrameMaterial = MaterialKeeper.Keep(inst, "Frame Material", f.FrameMaterial);
                    f.NodeMaterial = MaterialKeeper.Keep(inst, "Node Material", f.NodeMaterial);
                    f.PanelMaterial = MaterialKeeper.Keep(inst, "Panel Material", f.PanelMaterial);
                    // The dialog is seeded with the stored faces' count and with samples taken
                    // from those faces.
                    using (SpaceFrameDialog dialog = new SpaceFrameDialog(
                               f, f.Faces.Count, mats, "Edit space frame",
                               SpaceFrameService.Samples(doc, f.Faces, 24)))
                    {
                        // The rebuild builds a new frame from the dialog result and then deletes
                        // the current instance.
                        return LivePreview.Run(
                            uidoc, dialog, "Pelvatra - edit space frame",
                            () => SettingsStore.Serialize(dialog.Result),
                            () => { string why; SpaceFrameService.Build(doc, dialog.Result, mats, out why);
                                    MassService.Delete(doc, cur()); },
                            placeBase: () =>
                            {
                                // placeBase lets the user pick new surfaces. An empty pick leaves
                                // the dialog untouched; otherwise the surface list and its samples
                                // are both replaced.
                                List<string> picks = SpaceFrameCommand.PickSurfaces(uidoc, doc);
                                if (picks.Count > 0)
                                {
                                    dialog.SetSurfaces(picks, SpaceFrameService.Samples(doc, picks, 24));
                                }
                            });
                    }
                }

                // ------------------------------------------------------------------ smart arrays
                case "Array":
                {
                    Element src = null;
                    // Here WallId holds the source element's UniqueId. A lookup that throws is
                    // handled the same way as a missing source.
                    try { src = doc.GetElement(rec.WallId); } catch { }
                    if (src == null)
                    {
                        MessageBox.Show(RevitOwner.Instance, "The element this array was made from is no longer in the model. Select an element and run Smart Array again.", "Pelvatra");
                        return Result.Cancelled;
                    }
                    ArrayParameters sp = SettingsStore.Deserialize<ArrayParameters>(rec.Settings)
                                         ?? new ArrayParameters();
                    // The existing copies are gathered from the picked element and the record's
                    // Sig. They are passed to Run along with the source and the stored settings.
                    List<ElementId> grp = ArrayCommand.GroupOf(doc, picked, rec.Sig);
                    return ArrayCommand.Run(uidoc, src, sp, grp, ref message, null, null);
                }

                // ------------------------------------------------------------------ landscape
                case "Landscape":
                {
                    LandscapeParameters pl = SettingsStore.Deserialize<LandscapeParameters>(rec.Settings)
                                             ?? new LandscapeParameters();
                    // inst may be the main landscape instance that Execute swapped in for a picked
                    // landscape part.
                    return LandscapeCommand.Run(uidoc, pl, inst, "Edit landscape", ref message);
                }

                // ------------------------------------------------------------------ models
                case "Model":
                {
                    // Model records offer no design window, only this hint, and the command
                    // returns Cancelled.
                    MessageBox.Show(RevitOwner.Instance,
                        "Change the materials of this model from Edit Type, or use Image to 3D again for a new version.", "Pelvatra");
                    return Result.Cancelled;
                }

                // Any kind with no case above ends here with the materials hint. This includes a
                // LandscapePart whose main instance could not be found.
                default:
                    MessageBox.Show(RevitOwner.Instance,
                        "This Pelvatra element can be changed from Edit Type (materials).",
                        "Pelvatra");
                    return Result.Cancelled;
            }
        }
    }
}
