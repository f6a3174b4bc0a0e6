/*
 * Runs three Revit commands and supplies two small helper types. ArrayCommand reads the current
 * selection into a source element plus either tier elements or extra group members, then passes
 * them to Run. Run opens the array dialog under LivePreview.Run and wires in two delegates: one
 * builds the array, the other handles pick requests made from the dialog. After a single-source
 * build, each new element gets a record carrying the run's shared group id, which is how GroupOf
 * finds it later. BoqCommand builds or collects a bill of quantities and shows it on its own UI
 * thread.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// ARRAY any family element (or a group of elements): rows, along a drawn path or on tiers.
    /// Every arrayed instance records the run's parameters and a shared group id.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class ArrayCommand : IExternalCommand
    {
        /// <summary>
        /// Stored as the Kind of every record written by Run, and GroupOf matches on it, so
        /// changing it hides instances recorded under the old value.
        /// </summary>
        public const string Kind = "Array";

        /// <summary>
        /// Static, so the last confirmed parameters carry over to the next run in the same session.
        /// It is replaced by init when one is passed and by the dialog result after OK.
        /// </summary>
        private static ArrayParameters last = new ArrayParameters();

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A false result from Ensure cancels the command before the document or selection is
            // read.
            if (!RevitParametricFacade.Core.PelvatraCloud.Ensure(RevitOwner.Instance)) return RevitEnums.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            // Pre-selected elements: a single element is the layout source; with several, the FIRST is the
            // layout source and the REST are arrayed along with it as a GROUP.
            Element pre = null;
            List<Element> preTiers = null;
            List<Element> preExtras = null;
            try
            {
                System.Collections.Generic.ICollection<ElementId> sel = uidoc.Selection.GetElementIds();
                // A single selected element becomes the source only if AnyElementFilter accepts
                // it; otherwise pre stays null and the dialog starts with no element.
                if (sel != null && sel.Count == 1)
                {
                    foreach (ElementId id in sel)
                    {
                        Autodesk.Revit.DB.Element e = doc.GetElement(id);
                        if (e != null && new AnyElementFilter().AllowElement(e)) pre = e;
                    }
                }
                else if (sel != null && sel.Count > 1)
                {
                    // EXACTLY ONE seat-like element in the selection: it becomes the tier and the other
                    // elements it accepts are the sources. Otherwise the selection is a FLAT GROUP.
                    List<Element> all = new List<Element>();
                    // Elements that are missing or rejected by AnyElementFilter are dropped here,
                    // so all[0] below is the first accepted element, not the first selected one.
                    foreach (ElementId id in sel)
                    {
                        Autodesk.Revit.DB.Element e = doc.GetElement(id);
                        if (e != null && new AnyElementFilter().AllowElement(e)) all.Add(e);
                    }
                    Element tier = null;
                    int tierCount = 0;
                    foreach (Element e in all)
                    {
                        // Counts the seat-like elements; tier ends up holding the last one seen,
                        // but it is used only when exactly one was found.
                        if (TierFilter.SeatLike(e)) { tier = e; tierCount++; }
                    }
                    if (tierCount == 1)
                    {
                        TierFilter tf = new TierFilter(tier);
                        List<Element> src = new List<Element>();
                        // The single seat-like element is passed to Run as the source, and the
                        // other elements its TierFilter accepts become preTiers, whose faces Run
                        // reads as tiers. Example: one seat and two stepped floors the filter
                        // accepts give pre = seat and preTiers = both floors.
                        foreach (Element e in all) if (!ReferenceEquals(e, tier) && tf.AllowElement(e)) src.Add(e);
                        if (src.Count > 0)
                        {
                            pre = tier;
                            preTiers = src;
                        }
                    }
                    // Reached when there are zero or several seat-like elements, or the one found
                    // accepts nothing. Example: A, B, C with no seat among them give pre = A and
                    // preExtras = [B, C].
                    if (pre == null && all.Count > 0)
                    {
                        pre = all[0];
                        if (all.Count > 1) preExtras = all.GetRange(1, all.Count - 1);
                    }
                }
            }
            catch { pre = null; preTiers = null; preExtras = null; }
            // If reading the selection threw, all three are reset by the catch, so Run starts with
            // no source and the user picks one from the dialog.
            return Run(uidoc, pre, null, null, ref message, preTiers, preExtras);
        }

        /// <summary>Every ARRAYed instance of one GROUP (the shared group id).</summary>
        public static List<ElementId> GroupOf(Document doc, Element any, string group)
        {
            List<ElementId> r = new List<ElementId>();
            // An empty group id returns an empty list at once, without scanning the model.
            if (string.IsNullOrEmpty(group)) return r;
            FilteredElementCollector col = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            // With a source that has a category, only that category is scanned; with a null source
            // or one without a category, every non-type element is read.
            if (any != null && any.Category != null) col = col.OfCategoryId(any.Category.Id);
            foreach (Element e in col.ToElements())
            {
                PelvatraRecord rec = null;
                // Elements whose record cannot be loaded are treated as unrecorded and skipped.
                try { rec = SettingsStore.Load(e); } catch { }
                // Both the Kind and the group id must match, so records written by other commands
                // are not matched even if their Sig happens to be equal.
                if (rec != null && rec.Kind == Kind && rec.Sig == group) r.Add(e.Id);
            }
            return r;
        }

        /// <summary>
        /// The whole ARRAY flow that the command runs, callable on its own.
        /// Dialog → live preview driven by the preview runner → OK keeps the result, Cancel restores.
        /// </summary>
        public static Result Run(UIDocument uidoc, Element src, ArrayParameters init, List<ElementId> replace, ref string message, List<Element> preTiers = null, List<Element> extraSrcs = null)
        {
            Document doc = uidoc.Document;
            try
            {
                if (init != null) last = init;

                // GROUP id: every instance of this run shares it.
                string group = Guid.NewGuid().ToString("N");
                Footprint fp = null;
                // Cleared on every run so a seat type chosen for an earlier source is not applied
                // to this one.
                last.SeatType = "";

                // A local list that is never null, so GroupList and the Count checks below need no
                // null test.
                List<Element> extra = extraSrcs != null ? new List<Element>(extraSrcs) : new List<Element>();
                if (src != null)
                {
                    // A group's footprint is measured with the current GroupGap, while a single
                    // element uses FootprintOf. If either throws, fp stays null and the dialog
                    // falls back to a size-based shape.
                    try { Busy.Show("Pelvatra is reading the element..."); fp = extra.Count > 0 ? ArrayFillService.GroupFootprint(GroupList(src, extra), last.GroupGap) : ArrayFillService.FootprintOf(src, true); }
                    catch { }
                    finally { Busy.Hide(); }
                }
                string info = null;
                // Example: a source plus two extras is labelled "3 elements"; a lone source shows
                // its own Name.
                string slabName = src == null ? "(no element yet - pick it)" : (extra.Count > 0 ? GroupList(src, extra).Count + " elements" : src.Name);
                // Without a source the dialog gets a 0.6 × 0.6 × 0.9 placeholder box. With a
                // source it gets the measured footprint, or FillCommand.SizeOf when no footprint
                // could be read.
                ArrayDialog d = src == null ? new ArrayDialog(last, (List<string>)null, Footprint.Box(0.6, 0.6, 0.9), slabName) :
                    (fp != null ? new ArrayDialog(last, ArrayFillService.SizeParameters(src), fp, slabName) :
                                  new ArrayDialog(last, ArrayFillService.SizeParameters(src), FillCommand.SizeOf(src), slabName));
                ArrayParameters kept;
                try
                {
                    // GroupList counts the source plus extras, so this is 0 when nothing has been
                    // picked yet.
                    d.ElementCount = GroupList(src, extra).Count;
                    if (extra.Count > 0)
                    {
                        // a GROUP: the shape of every member
                        try
                        {
                            List<Footprint> gm; List<double> gl; ArrayFillService.GroupMemberShapes(GroupList(src, extra), out gm, out gl);
                            d.SetGroup(gm, gl);
                        }
                        catch { }
                    }
                    if (src == null) d.HasElement = false;
                    if (src != null)
                    {
                        try { d.SetSeatTypes(ArrayFillService.SeatTypes(doc, src)); } catch { }
                    }
                    // The delegate reads the captured src variable at call time, so after step
                    // replaces src, seat shapes come from the newly picked element.
                    d.SeatShape = delegate(string seatName) { return src == null ? null : ArrayFillService.SeatFootprint(doc, src, seatName); };
                    // Preselected tiers are only read when there is also a source element to place
                    // on them.
                    if (src != null && preTiers != null && preTiers.Count > 0)
                    {
                        List<TierFace> preFaces = null;
                        try { Busy.Show("Pelvatra is reading the tiers..."); preFaces = ArrayFillService.TierFacesOf(preTiers); }
                        catch { }
                        finally { Busy.Hide(); }
                        if (preFaces != null && preFaces.Count > 0) d.SetTiers(preFaces, preTiers.Count);
                    }
                    System.Action apply = delegate
                    {
                        // drop the ARRAYed copies being replaced first, never the source element itself
                        if (replace != null) using (Transaction tx = new Transaction(doc, "Pelvatra - array")) { Quiet.Apply(tx); tx.Start(); foreach (ElementId id in replace)
                        {
                            // Copies listed in replace are deleted in their own transaction. The
                            // source id is skipped even if listed, and each failed delete is
                            // ignored so the others still go.
                            try { if (doc.GetElement(id) != null) { if (src == null || !RevitCompat.Same(id, src.Id)) doc.Delete(id); } } catch { }
                        } tx.Commit(); }
                        // remember what already existed in the source's category, so the new clones can be found
                        HashSet<string> usedBefore = new HashSet<string>();
                        Category refCat = src != null ? src.Category : null;
                        try
                        {
                            // Ids are kept as strings and compared the same way below, when the
                            // new clones are found.
                            if (refCat != null) foreach (ElementId id in new FilteredElementCollector(doc).WhereElementIsNotElementType().OfCategoryId(refCat.Id).ToElementIds()) usedBefore.Add(id.ToString());
                        }
                        catch { }
                        List<Element> arrSrcList = GroupList(src, extra);
                        // Two or more elements use the Group variants of each layout; one element
                        // uses the single-source ones.
                        bool arrGroup = arrSrcList.Count > 1;
                        if (d.Result.Mode == ArrayMode.OnTiers)
                        {
                            // Tier mode needs tiers already set on the dialog, either preselected
                            // or picked through step; otherwise it throws before anything is
                            // built.
                            if (d.Tiers == null || d.Tiers.Count == 0) throw new InvalidOperationException("Pick the tiers in the model first.");
                            if (arrGroup) ArrayFillService.OnTiersGroup(doc, arrSrcList, d.Tiers, d.Result, out info);
                            else ArrayFillService.OnTiers(doc, src, d.Tiers, d.Result, out info);
                        }
                        else if (d.Result.Mode == ArrayMode.AlongPath)
                        {
                            // A path needs at least two points to give a direction.
                            if (d.Path == null || d.Path.Count < 2) throw new InvalidOperationException("Pick the path you drew first.");
                            if (arrGroup) ArrayFillService.AlongPathGroup(doc, arrSrcList, d.Path, d.Result, out info);
                            else ArrayFillService.AlongPath(doc, src, d.Path, d.Result, out info);
                        }
                        else if (arrGroup) ArrayFillService.ArrayGroup(doc, arrSrcList, d.Result, out info);
                        else ArrayFillService.Array(doc, src, d.Result, out info);
                        // every NEW element in the source's category gets the run's record (single source only)
                        try
                        {
                            // Only single-source runs are recorded, so GroupOf cannot find the
                            // instances of a group array.
                            if (refCat != null && !arrGroup)
                            {
                                string tag = SettingsStore.Serialize(d.Result);
                                using (Transaction tx = new Transaction(doc, "Pelvatra - array")) { tx.Start();
                                foreach (Element clone in new FilteredElementCollector(doc).WhereElementIsNotElementType().OfCategoryId(refCat.Id).ToElements())
                                {
                                    // Any element in the category that was not in the snapshot
                                    // counts as a clone, including elements the array call created
                                    // that are not copies of the source.
                                    if (usedBefore.Contains(clone.Id.ToString())) continue;
                                    if (RevitCompat.Same(clone.Id, src.Id)) continue;
                                    // Every clone stores the serialized settings, the source's
                                    // UniqueId as WallId, and the run's group id as Sig.
                                    try { SettingsStore.Save(clone, new PelvatraRecord { Kind = Kind, Settings = tag, WallId = src.UniqueId, Sig = group }); }
                                    catch { }
                                }
                                tx.Commit(); }
                            }
                        }
                        catch (Exception qx) { Log.Write("array record: " + qx.Message); }
                    };
                    // Each pick flag is cleared before prompting, so one request from the dialog
                    // leads to exactly one prompt.
                    Action step = delegate
                    {
                        // picks requested from the dialog: the source element(s), the path or the tiers
                        if (d.PickSource)
                        {
                            d.PickSource = false;
                            // While a tier pick is pending, the source pick is limited by
                            // SeatFilter; otherwise any element is allowed.
                            ISelectionFilter flt = !d.PickTiers ? (ISelectionFilter)new AnyElementFilter() : (ISelectionFilter)new SeatFilter();
                            string prompt = (d.PickTiers ? "Pelvatra · step 1 of 2: click the element(s) to place on the tiers, then Finish" : (d.PickPath ? "Pelvatra · step 1 of 2: click the element(s) to array along the path, then Finish" : "Pelvatra: click the element(s) to array (one or several), then Finish"));
                            IList<Reference> refs = PickConfirm.Objects(uidoc, RevitEnums.PickElement, flt, prompt);
                            List<Element> picked = new List<Element>();
                            if (refs != null) foreach (Reference rf in refs) { Element e = doc.GetElement(rf); if (e != null) picked.Add(e); }
                            // An empty pick leaves the previous source and dialog state unchanged.
                            if (picked.Count == 0) { return; }
                            src = picked[0];
                            // Reassigning the captured src and extra makes apply, SeatShape and
                            // later tier picks all use the new element or elements.
                            extra = picked.GetRange(1, picked.Count - 1);
                            Footprint pre = null;
                            // The gap comes from the dialog's current result, or 0.30 when it has
                            // none.
                            try { Busy.Show("Pelvatra is reading the element..."); pre = extra.Count > 0 ? ArrayFillService.GroupFootprint(GroupList(src, extra), d.Result != null ? d.Result.GroupGap : 0.30) : ArrayFillService.FootprintOf(src, true); }
                            catch { }
                            finally { Busy.Hide(); }
                            if (pre == null)
                            {
                                // no geometry could be read — fall back to a box of the element's size
                                double fs = FillCommand.SizeOf(src);
                                // Example: SizeOf returns 0.1, so the fallback is a 0.2 × 0.2 × 1
                                // box, because each side is floored at 0.2.
                                pre = Footprint.Box(Math.Max(0.2, fs), Math.Max(0.2, fs), 1);
                            }
                            d.SetElement(pre, extra.Count > 0 ? (GroupList(src, extra).Count + " elements") : src.Name, ArrayFillService.SizeParameters(src), GroupList(src, extra).Count);
                            if (extra.Count > 0)
                            {
                                try { List<Footprint> gm; List<double> gl; ArrayFillService.GroupMemberShapes(GroupList(src, extra), out gm, out gl); d.SetGroup(gm, gl); }
                                catch { }
                            }
                            else d.SetGroup(null, null);
                            try { d.SetSeatTypes(ArrayFillService.SeatTypes(doc, src)); } catch { }
                            // When a path or tier pick is also pending, execution continues in
                            // this same call, so step 1 flows straight into step 2.
                            if (!d.PickTiers && !d.PickPath) { return; }
                        }
                        if (d.PickPath)
                        {
                            d.PickPath = false;
                            IList<Reference> prefs = PickConfirm.Objects(uidoc, RevitEnums.PickElement, new PathCurveFilter(), "Pelvatra · click the path you drew (a line, spline, arc or a chain of them), then Finish");
                            List<Element> picked = new List<Element>();
                            if (prefs != null) foreach (Reference rf in prefs) { Element e = doc.GetElement(rf); if (e != null) picked.Add(e); }
                            List<double[]> path;
                            try { Busy.Show("Pelvatra is reading the path..."); path = ArrayFillService.PathFrom(picked); }
                            finally { Busy.Hide(); }
                            // The label is the curve's name for one curve, or "N curves" for a
                            // chain.
                            d.SetPath(path, picked.Count == 1 ? picked[0].Name : (picked.Count + " curves"));
                            // Returns so that a path pick and a tier pick are never handled in the
                            // same call.
                            return;
                        }
                        if (d.PickTiers)
                        {
                            d.PickTiers = false;
                            // The tier filter is built from the current source, so a source must
                            // be picked before tiers.
                            IList<Reference> refs = PickConfirm.Objects(uidoc, RevitEnums.PickElement, new TierFilter(src), "Pelvatra · step 2 of 2: click the stairs / tiers (stepped floors, generic models, in-place...), then Finish");
                            List<Element> picked = new List<Element>();
                            // The source is excluded even if clicked, so it is never read as a
                            // tier.
                            if (refs != null) foreach (Reference rf in refs) { Element e = doc.GetElement(rf); if (e != null && !RevitCompat.Same(e.Id, src.Id)) picked.Add(e); }
                            List<TierFace> faces;
                            try { Busy.Show("Pelvatra is reading the tiers..."); faces = ArrayFillService.TierFacesOf(picked); }
                            finally { Busy.Hide(); }
                            d.SetTiers(faces, picked.Count);
                        }
                    };
                    System.Func<string> paramsJson = delegate { return SettingsStore.Serialize(d.Result); };
                    Result r = LivePreview.Run(uidoc, d, "Pelvatra - array", paramsJson, apply, null, step, null);
                    // On any result other than Succeeded the method returns here, after the
                    // finally disposes the dialog, and last keeps its earlier value.
                    if (r != RevitEnums.Succeeded) return r;
                    kept = d.Result;
                }
                finally
                {
                    if (d != null) d.Dispose();
                }

                // Only a confirmed run updates the remembered parameters; info holds the summary
                // from the last apply call.
                last = kept;
                System.Windows.Forms.MessageBox.Show(RevitOwner.Instance, "Array done: " + info, "Pelvatra");
                return RevitEnums.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return RevitEnums.Cancelled; }
            catch (Exception ex) { message = ex.Message; return RevitEnums.Failed; }
        }

        /// <summary>The source element followed by the rest of the group.</summary>
        private static List<Element> GroupList(Element src, List<Element> extra)
        {
            // With a null source the list holds only the extras, and it is empty when there are
            // none.
            List<Element> l = new List<Element>();
            if (src != null) l.Add(src);
            l.AddRange(extra);
            return l;
        }
    }

    /// <summary>
    /// BoQ — opens the bill-of-quantities window, either collected from the model or started empty
    /// for a manual bill.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class BoqCommand : IExternalCommand
    {
        // The BoQ window currently open; running BOQ again closes it before opening a new one.
        private static volatile RevitParametricFacade.UI.BoqDialog open;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Both the trial check and the BoQ creation quota must pass, or the command cancels
            // without opening anything.
            if (!RevitParametricFacade.Core.PelvatraCloud.EnsureTrial(RevitOwner.Instance)) return RevitEnums.Cancelled;
            if (!RevitParametricFacade.UI.TrialQuota.MayCreate(RevitOwner.Instance, "boq")) return RevitEnums.Cancelled;
            Document doc = commandData.Application.ActiveUIDocument.Document;
            try
            {
                // collect from the model, or start a manual bill
                bool cancelled;
                bool collect = RevitParametricFacade.UI.BoqMode.Ask(RevitOwner.Instance, out cancelled);
                if (cancelled) return RevitEnums.Cancelled;
                RevitParametricFacade.Core.BoqReport report;
                if (!collect)
                {
                    // A manual bill starts with no items, only the document title and today's date
                    // in yyyy-MM-dd form.
                    report = new RevitParametricFacade.Core.BoqReport();
                    report.Project = doc.Title;
                    report.Date = System.DateTime.Now.ToString("yyyy-MM-dd");
                }
                else report = RevitParametricFacade.Core.BoqService.Collect(doc);
                RevitParametricFacade.UI.BoqDialog prev = open;
                // The earlier window is closed on its own UI thread through BeginInvoke, because
                // it lives on a different thread from this command.
                if (prev != null)
                { try { prev.BeginInvoke(new System.Action(delegate { try { prev.Close(); } catch { } })); } catch { } }
                bool manualBill = !collect;
                // The window runs its own message loop on a separate thread, so Execute returns
                // while the bill stays open and Revit stays usable.
                System.Threading.Thread th = new System.Threading.Thread(delegate ()
                {
                    RevitParametricFacade.UI.BoqDialog d = null;
                    try
                    {
                        d = new RevitParametricFacade.UI.BoqDialog(report, manualBill);
                        // open is set before Application.Run, so a later BOQ run can find and
                        // close this window. Shown brings the window to the front.
                        try { open = d; d.Shown += delegate(object sender, System.EventArgs ev) { try { d.Activate(); } catch { } }; System.Windows.Forms.Application.Run(d); } finally { if (d != null) d.Dispose(); }
                    }
                    catch (Exception ex) { RevitParametricFacade.Core.Log.Write("boq window: " + ex); }
                    finally { open = null; }
                });
                // Windows Forms needs a single-threaded apartment on the thread that runs its
                // message loop.
                th.SetApartmentState(System.Threading.ApartmentState.STA);
                // As a background thread it does not keep the process alive when Revit exits.
                th.IsBackground = true;
                th.Start();
                // Success is reported as soon as the thread starts; errors inside the window are
                // only logged.
                return RevitEnums.Succeeded;
            }
            catch (Exception ex) { message = ex.Message; return RevitEnums.Failed; }
        }
    }

    /// <summary>
    /// Selection filter for boundaries: curve elements and host objects other than walls.
    /// </summary>
    public class BoundaryFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Accepts any CurveElement and any HostObject except walls, so floors, roofs and
            // ceilings can be picked but walls cannot.
            return elem is CurveElement || (elem is HostObject && !(elem is Wall));
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // Rejecting every reference means only whole elements can be picked, never their faces
            // or edges.
            return false;
        }
    }

    /// <summary>
    /// Options chosen for CONNECT.
    /// </summary>
    public class ConnectChoice
    {
        /// <summary>
        /// Plain public flags with no logic; every flag defaults to false until set.
        /// </summary>
        public bool SketchUp, Max;
        public bool Live, Open, Whole;
    }
}
