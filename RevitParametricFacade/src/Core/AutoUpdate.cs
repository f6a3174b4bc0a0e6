/*
 * Implements a Revit dynamic updater that turns element changes into a queue of host unique ids,
 * plus an Idling handler that rebuilds the Pelvatra elements recorded against those hosts. Execute
 * only records the work: it sorts modified and added elements into the host queue or the text set,
 * and on any deletion it sets a flag to examine every host. OnIdling runs once no user transaction
 * is open and works through the queue in order: topography write-backs, then texts, then Refresh,
 * then DimFollow. While it does, Suppress is raised so that Execute ignores the add-in's own
 * edits. The pending work is static and tied to one document through queueDoc, and a switch of
 * document clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace RevitParametricFacade.Core
{
    // Watches walls, floors, roofs and the opening families, and rebuilds the facades
    // parametrised to them as soon as they change.
    //
    // Changes arrive while Revit is inside an event, where document changes are not allowed,
    // so they are queued and worked through on the Idling event instead.
    public class AutoUpdate : IUpdater
    {
        /// <summary>
        /// Unique ids of the hosts waiting to be checked. Because this is a set, several changes to
        /// one wall within an event cost only one refresh.
        /// </summary>
        static readonly HashSet<string> queue = new HashSet<string>();
        /// <summary>
        /// Unique ids of unhosted text instances that changed. FollowTexts handles these rather
        /// than Refresh.
        /// </summary>
        static readonly HashSet<string> texts = new HashSet<string>();
        /// <summary>
        /// Maps the unique id of each door or window to the unique id of its host, so that a move
        /// to another host can be detected. SeedOpenings fills it and Enqueue keeps it current.
        /// </summary>
        static readonly Dictionary<string, string> openingHost = new Dictionary<string, string>();

        // set while the add-in is changing the model itself, so that its own edits do not
        // come straight back in as a queue of unrelated facades
        public static int Suppress;
        /// <summary>
        /// When true, Refresh ignores the host set and considers every Pelvatra element that
        /// records a host id.
        /// </summary>
        static bool checkAll;
        /// <summary>
        /// The document the pending work belongs to, set by Execute and Touch.
        /// </summary>
        static Document queueDoc;
        static UpdaterId id;
        /// <summary>
        /// Counts consecutive failed idle passes. The first three failures are retried after 2 s;
        /// the fourth and later ones are not, until a success resets the count.
        /// </summary>
        static int failures;

        /// <summary>
        /// Must run at startup with the UI-controlled application, because it attaches the Idling
        /// handler as well as the updater. Any exception leaves auto-update off and is only logged.
        /// </summary>
        public static void Register(UIControlledApplication app)
        {
            try
            {
                AutoUpdate me = new AutoUpdate();
                // Revit identifies the updater by the add-in id together with this GUID, so the
                // GUID has to stay the same between sessions.
                id = new UpdaterId(app.ActiveAddInId,
                    new Guid("7D2E4F61-1C3B-4A8E-9F2D-5B6A7C8D9E01"));

                // The second argument registers the updater as optional, so documents can still be
                // opened without warnings when the add-in is not loaded.
                UpdaterRegistry.RegisterUpdater(me, true);

                ElementFilter host = new LogicalOrFilter(new List<ElementFilter>
                {
                    new ElementClassFilter(typeof(Wall)), new ElementClassFilter(typeof(Floor)), new ElementClassFilter(typeof(RoofBase))
                });

                // Generic-model family instances fire the updater only on a geometry change or on
                // addition.
                ElementFilter opening = new LogicalAndFilter(
                    new ElementClassFilter(typeof(FamilyInstance)),
                    new ElementCategoryFilter(RevitEnums.GenericModelCategory));

                ElementFilter openingCutters = new LogicalOrFilter(
                    new ElementCategoryFilter(RevitEnums.Doors),
                    new ElementCategoryFilter(RevitEnums.Windows));

                // Hosts fire on any change and on deletion. A deletion makes Execute set checkAll.
                UpdaterRegistry.AddTrigger(id, host, Element.GetChangeTypeAny());
                UpdaterRegistry.AddTrigger(id, host, Element.GetChangeTypeElementDeletion());
                // Doors and windows fire on addition, deletion and any change, so that Enqueue can
                // queue their hosts.
                UpdaterRegistry.AddTrigger(id, openingCutters, Element.GetChangeTypeElementAddition());
                UpdaterRegistry.AddTrigger(id, openingCutters, Element.GetChangeTypeElementDeletion());
                UpdaterRegistry.AddTrigger(id, openingCutters, Element.GetChangeTypeAny());
                UpdaterRegistry.AddTrigger(id, opening, Element.GetChangeTypeGeometry());
                UpdaterRegistry.AddTrigger(id, opening, Element.GetChangeTypeElementAddition());

                // The try/catch is only for a Revit that rejects the mass trigger.
                try { UpdaterRegistry.AddTrigger(id, new ElementCategoryFilter(RevitEnums.MassCategory), Element.GetChangeTypeGeometry()); }
                catch { }

                // Deleting any generic-model element fires as well, which again leads to a check
                // of all hosts.
                UpdaterRegistry.AddTrigger(id, new ElementCategoryFilter(RevitEnums.GenericModelCategory), Element.GetChangeTypeElementDeletion());

                // The queued work is carried out in this handler, outside the updater's own
                // transaction.
                app.Idling += OnIdling;
                Log.Write("auto-update registered  ·  Pelvatra loaded from "
                    + System.IO.Path.GetFileName(typeof(AutoUpdate).Assembly.Location));
            }
            catch (Exception ex) { Log.Write("auto-update NOT registered: " + ex.Message); }
        }

        /// <summary>
        /// Revit calls this inside the transaction that made the change, so it only records work
        /// and never edits the model.
        /// </summary>
        public void Execute(UpdaterData data)
        {
            // A raised Suppress means the change comes from the add-in itself, so nothing is
            // queued for it.
            if (Suppress > 0)
            {
                Log.Write("updater: skipped while Pelvatra is building (" + Suppress + ")");
                return;
            }
            try
            {
                Document doc = data.GetDocument();

                // Pending work from another document must not be replayed against this one.
                if (queueDoc != null && !Same(queueDoc, doc))
                {
                    queue.Clear(); texts.Clear();
                    checkAll = false;
                    deferred.Clear(); openingHost.Clear();
                    seededDoc = null;
                }
                queueDoc = doc;
                int changed = 0, added = 0;

                // Only the count of deleted ids is used, because their elements can no longer be
                // looked up to find a host.
                int deleted = data.GetDeletedElementIds().Count;
                foreach (ElementId eid in data.GetModifiedElementIds())
                {
                    Element e = doc.GetElement(eid);
                    Enqueue(e);
                    // TopoService is told of every modified element. Its errors are swallowed so
                    // that one failure cannot stop the loop or lose the queue.
                    try { TopoService.Changed(doc, e); } catch { }
                    changed++;
                }
                foreach (ElementId eid in data.GetAddedElementIds())
                {
                    Enqueue(doc.GetElement(eid));
                    added++;
                }
                // a deleted element cannot be looked up afterwards, so check every host
                if (deleted > 0) checkAll = true;
                Log.Write("updater: modified " + changed + ", added " + added + ", deleted "
                    + deleted + " -> queue " + queue.Count + (checkAll ? " (check all)" : ""));
            }
            catch (Exception ex) { Log.Write("updater error: " + ex.Message); }
        }

        /// <summary>
        /// Host objects queue themselves, and hosted family instances queue their host. An unhosted
        /// family instance is queued only when its stored record has the kind Text. A null element
        /// is ignored.
        /// </summary>
        static void Enqueue(Element e)
        {
            if (e == null) return;
            if (e is HostObject)
            {
                queue.Add(e.UniqueId); return;
            }
            FamilyInstance fi = e as FamilyInstance;
            if (fi == null) return;
            if (fi.Host != null)
                {
                    string hostId = fi.Host.UniqueId;
                    queue.Add(hostId);
                    if (IsOpening(fi))
                    {
                        // an opening moved onto another host: its previous host needs a look too
                        string was;
                        // Example: a door recorded on wall A now reports wall B. B was queued just
                        // above, and A is queued here, so the facades on both walls are checked.
                        if (openingHost.TryGetValue(fi.UniqueId, out was) && was != hostId)
                            queue.Add(was);
                        else if (!openingHost.ContainsKey(fi.UniqueId) && seededDoc == null)
                            checkAll = true;
                        openingHost[fi.UniqueId] = hostId;
                    }
                    return;
                }
                PelvatraRecord rec = null;
                // A record that fails to load is treated the same as having no record.
                try { rec = SettingsStore.Load(fi); } catch { }
                if (rec != null && rec.Kind == "Text")
                    { texts.Add(fi.UniqueId);
                      // The text's recorded wall is queued as well, through HostUid, so that the
                      // facades that make room for text are checked too.
                      if (!string.IsNullOrEmpty(rec.WallId)) queue.Add(HostRef.HostUid(rec.WallId)); }
        }

        // Something else asks for a host to be checked at the next Idling.
        public static void Touch(Document doc, string hostUid)
        {
            // Null or empty input is ignored. A different document than the queued one drops the
            // queued hosts, the texts and the check-all flag first.
            if (doc == null || string.IsNullOrEmpty(hostUid)) return;
            try
            {
                if (queueDoc != null && !Same(queueDoc, doc)) { queue.Clear(); texts.Clear(); checkAll = false; }
                queueDoc = doc;
                queue.Add(hostUid);
            }
            catch { }
        }

        // Whether two Document handles refer to the same file.
        static bool Same(Document a, Document b)
        {
            // The checks get cheaper to more thorough: first reference identity, then Equals, then
            // path and title. Any exception counts as a different document.
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            try { if (a.Equals(b)) return true; } catch { }
            try { return a.IsValidObject && b.IsValidObject
                && a.PathName == b.PathName && a.Title == b.Title;
            } catch { return false; }
        }

        /// <summary>
        /// Compares the element's category id with the door and window categories. A missing
        /// category or any exception counts as not an opening.
        /// </summary>
        static bool IsOpening(Element e)
        {
            try
            {
                Category c = e.Category;
                if (c == null) return false;
                return c.Id.Equals(new ElementId(RevitEnums.Doors))
                    || c.Id.Equals(new ElementId(RevitEnums.Windows));
            }
            catch { return false; }
        }

        // The host of each opening in the document, gathered once per document.
        static Document seededDoc;
        /// <summary>
        /// Runs only once per document: a repeat call for the same document returns at once. An
        /// error while collecting leaves the map partly filled.
        /// </summary>
        static void SeedOpenings(Document doc)
        {
            if (seededDoc != null && Same(seededDoc, doc)) return;
            seededDoc = doc;
            openingHost.Clear();
            try
            {
                foreach (BuiltInCategory cat in new[] { RevitEnums.Doors, RevitEnums.Windows })
                    foreach (Element e in new FilteredElementCollector(doc).OfCategory(cat)
                        .WhereElementIsNotElementType().ToElements())
                    {
                        FamilyInstance o = e as FamilyInstance;
                        if (o != null && o.Host != null) openingHost[o.UniqueId] = o.Host.UniqueId;
                    }
            }
            catch { }
        }

        public string GetAdditionalInformation() { return "Pelvatra: keeps parametric facades attached to their walls."; }
        public ChangePriority GetChangePriority() { return RevitEnums.PriorityWalls; }
        /// <summary>
        /// Returns the id built in Register, so it is unset if registration failed before that
        /// point.
        /// </summary>
        public UpdaterId GetUpdaterId() { return id; }
        public string GetUpdaterName() { return "Pelvatra Facade Follow"; }

        // hosts to be queued again once their time has come
        static readonly Dictionary<string, DateTime> deferred = new Dictionary<string, DateTime>();

        // After this many rebuilds of one host in a short window, another request is
        // left unanswered for now.
        static readonly Dictionary<string, List<DateTime>> recent
            = new Dictionary<string, List<DateTime>>();

        // how often a host that keeps changing after each rebuild has been put off
        static readonly Dictionary<string, int> deferCount = new Dictionary<string, int>();

        // The rebuild kinds whose signature takes the host's texts into account.
        static bool MakesRoomForText(string kind)
        { return kind == "Facade" || kind == "FacadeGlass" || kind == "KineticFins"; }

        /// <summary>
        /// Works as a sliding window: timestamps older than 20 s are dropped, and a ninth request
        /// within 20 s is refused without being recorded. Example: after eight rebuilds at 0 to 7
        /// s, a request at 10 s is refused. At 21 s the 0 s entry has been dropped, so seven remain
        /// and the request is allowed.
        /// </summary>
        static bool AllowRebuild(string spec)
        {
            DateTime now = DateTime.UtcNow;
            List<DateTime> at;
            if (!recent.TryGetValue(spec, out at)) at = recent[spec] = new List<DateTime>();
            at.RemoveAll(delegate(DateTime t) { return (now - t).TotalSeconds > 20; });
            if (at.Count >= 8) return false;
            at.Add(now);
            return true;
        }

        // Rebuilds the Pelvatra elements living on the given walls, with transactions.
        static void OnIdling(object sender, IdlingEventArgs e)
        {
            // A raised Suppress means the add-in is already building, so this handler does nothing
            // until that work ends.
            if (Suppress > 0) return;

            // Some jobs are one interval behind their own event
            if (deferred.Count > 0)
            {
                DateTime now = DateTime.UtcNow;
                // Iterates over a copy of the keys, because entries are removed from the
                // dictionary inside the loop.
                foreach (string spec in new List<string>(deferred.Keys))
                    if (deferred[spec] <= now)
                    { queue.Add(spec); deferred.Remove(spec); }
            }
            // The cheap early exit for the usual idle tick, when no work is pending.
            if (queue.Count == 0 && texts.Count == 0 && !checkAll && !TopoService.HasPending) return;
            UIApplication uiapp = sender as UIApplication;
            // Without an active UI document there is nothing to compare the queue against, so the
            // work stays queued.
            if (uiapp == null || uiapp.ActiveUIDocument == null) return;
            Document doc = uiapp.ActiveUIDocument.Document;

            // A queued change is worthless against another document.
            if (queueDoc == null || !doc.IsValidObject || !Same(doc, queueDoc))
            { Log.Write("idle: document changed, queue dropped");
              queue.Clear(); texts.Clear(); checkAll = false; deferred.Clear(); return; }

            bool modifiable = false;
            try { modifiable = doc.IsModifiable; } catch { }
            if (modifiable) return; // a transaction of the user is in progress

            Log.Write("idle: refreshing " + queue.Count + " host(s)" + (checkAll ? " + check all" : ""));

            // the Topo back-writes go first, in their own transactions
            if (TopoService.HasPending && PelvatraCloud.MayTools)
            {
                Suppress++;
                try { TopoService.Flush(doc); } catch (Exception ex) { Log.Write("topo: " + ex.Message); }
                finally { Suppress--; }
            }

            // The topography flush may have been the only pending work.
            if (queue.Count == 0 && texts.Count == 0 && !checkAll) return;

            // The queue is copied and then cleared before any work starts, so a failure can put
            // back exactly this pass's hosts through deferred.
            HashSet<string> ids = new HashSet<string>(queue);
            List<string> textIds = new List<string>(texts);
            bool all = checkAll;
            queue.Clear(); texts.Clear(); checkAll = false;
            Suppress++;
            bool ok = true;
            try
            {
                // Texts move before hosts are rebuilt, and only under a trial or plan.
                if (textIds.Count > 0 && PelvatraCloud.MayTrial) FollowTexts(doc, textIds);

                // ok becomes false only when Refresh returns -1, meaning its group was rolled
                // back.
                if (ids.Count > 0 || all) ok = Refresh(doc, ids, all) >= 0;
                // after the rebuild, so the dimensions see the new elements
                if ((ids.Count > 0 || all) && PelvatraCloud.MayTools)
                {
                    try { DimFollow.Refresh(doc, ids, all); }
                    catch (Exception ex) { Log.Write("dims follow: " + ex.Message); }
                }
            }
            catch (Exception ex) { ok = false; Log.Write("idle error: " + ex.Message); }
            finally { Suppress--; }

            // Seeding happens after the first pass, so until then an unknown opening sets
            // checkAll.
            try { SeedOpenings(doc); } catch { }

            // A successful pass resets the failure count.
            if (ok) { failures = 0; return; }

            // the transaction failed, so go through again shortly rather than silently
            // leaving the facade out of date
            if (++failures > 3) return;
            // The hosts of the failed pass are retried 2 s later through deferred. A check-all
            // request is restored directly.
            DateTime when = DateTime.UtcNow.AddSeconds(2);
            foreach (string s in ids) deferred[s] = when;
            if (all) checkAll = true;
        }

        // Moves every changed text along with its host, in one undo group.
        static void FollowTexts(Document doc, List<string> ids)
        {
            // A transaction group, once assimilated, becomes a single undo step for all the texts.
            TransactionGroup g = new TransactionGroup(doc, "Pelvatra - move text");
            g.Start();
            try
            {
                foreach (string uid in ids)
                {
                    FamilyInstance f = doc.GetElement(uid) as FamilyInstance;
                    // Texts deleted since they were queued are skipped.
                    if (f == null || !f.IsValidObject) continue;
                    PelvatraRecord rec = SettingsStore.Load(f);
                    if (rec != null && rec.Kind == "Text") TextService.Follow(doc, f, rec);
                }
                g.Assimilate();
            }
            catch
            {
                // a refusal must never leave the group open
                try { g.RollBack(); } catch { }
            }
        }

        /// <summary>
        /// Returns the number of rebuilt elements, 0 when no Pelvatra element sits on the hosts, and
        /// -1 when the group was rolled back.
        /// </summary>
        public static int Refresh(Document doc, HashSet<string> wallIds, bool all)
        {
            // Groups the elements by the raw stored WallId, but filters them by its HostUid, which
            // is the form that the queue holds.
            List<KeyValuePair<FamilyInstance, PelvatraRecord>> items = FacadeService.Items(doc);
            Dictionary<string, List<KeyValuePair<FamilyInstance, PelvatraRecord>>> affected
                = new Dictionary<string, List<KeyValuePair<FamilyInstance, PelvatraRecord>>>();
            foreach (KeyValuePair<FamilyInstance, PelvatraRecord> kv in items)
            {
                // Elements that record no host cannot follow one.
                if (string.IsNullOrEmpty(kv.Value.WallId)) continue;
                if (!all && !wallIds.Contains(HostRef.HostUid(kv.Value.WallId))) continue;
                List<KeyValuePair<FamilyInstance, PelvatraRecord>> list;
                if (!affected.TryGetValue(kv.Value.WallId, out list))
                    affected[kv.Value.WallId] = list = new List<KeyValuePair<FamilyInstance, PelvatraRecord>>();
                list.Add(kv);
            }

            // Returning 0 counts as success in OnIdling, so nothing is retried.
            if (affected.Count == 0) { Log.Write("  no Pelvatra element on the changed host(s)"); return 0; }

            int rebuilt = 0;
            // License state is read once per pass and applies to every element of every host.
            bool trial = PelvatraCloud.MayTrial;
            bool tools = PelvatraCloud.MayTools;
            bool skippedLicensed = false;
            TransactionGroup group = new TransactionGroup(doc, "Pelvatra - follow wall");
            group.Start();
            try
            {
                foreach (KeyValuePair<string, List<KeyValuePair<FamilyInstance, PelvatraRecord>>> kv in affected)
                {
                    // A host that can no longer be resolved is skipped and left untouched.
                    if (HostRef.HostElement(doc, kv.Key) == null) continue;
                    // An empty signature means the host's state could not be worked out, so
                    // nothing is rebuilt against it.
                    string plain = HostRef.Signature(doc, kv.Key);
                    if (plain == "") continue;

                    // the text-aware signature is only worked out when one of the
                    // elements actually needs it
                    string withText = null;
                    // Facade, FacadeGlass and KineticFins compare against the text-aware
                    // signature, and all other kinds against the plain one.
                    Func<PelvatraRecord, string> expect = r => MakesRoomForText(r.Kind)
                        ? (withText ?? (withText = HostRef.SignatureWithText(doc, kv.Key)))
                        : plain;

                    bool changed = false;
                    foreach (KeyValuePair<FamilyInstance, PelvatraRecord> e in kv.Value)
                        if (e.Value.Sig != expect(e.Value) && e.Key.IsValidObject) changed = true;
                    // An up-to-date host clears its deferral count, so a later run of changes
                    // starts a new allowance of deferrals.
                    if (!changed) { deferCount.Remove(HostRef.HostUid(kv.Key)); Log.Write("  " + kv.Key + ": up to date"); continue; }

                    Log.Write("  " + kv.Key + ": changed -> rebuild");
                    if (!AllowRebuild(kv.Key))
                    {
                        // a host that keeps changing after each rebuild is put off a few
                        // times and then left as it is
                        string kind = HostRef.HostUid(kv.Key);
                        // Up to three deferrals of 5 s each. On the fourth refusal the count is
                        // removed and the host is not deferred again.
                        int n; deferCount.TryGetValue(kind, out n);
                        if (n < 3) { deferCount[kind] = n + 1; deferred[kind] = DateTime.UtcNow.AddSeconds(5); }
                        else { deferCount.Remove(kind);
                            Log.Write("  " + kv.Key + ": keeps changing after each rebuild - left as it is"); }
                        continue;
                    }

                    bool needed = false;
                    foreach (KeyValuePair<FamilyInstance, PelvatraRecord> entry in kv.Value)
                    {
                        if (entry.Value.Sig == expect(entry.Value)) continue;
                        if (!entry.Key.IsValidObject) continue;
                        // KineticFins need the tools plan, and every other kind needs a trial or
                        // plan. A refusal is remembered so that it can be retried after the loop.
                        bool mayBuild = entry.Value.Kind == "KineticFins" ? tools : trial;
                        if (!mayBuild) { skippedLicensed = true; continue; }
                        if (entry.Value.Kind == "Facade")
                        {
                            FacadeParameters prm = SettingsStore.Deserialize(entry.Value.Settings);
                            // FacadeService.Build works on the whole host, so only the first
                            // Facade record of a host is built. Later ones are skipped once needed
                            // is set.
                            if (prm == null || needed) continue;
                            // Materials from the existing elements are carried into the settings
                            // before they are replaced.
                            MaterialKeeper.Facade(doc, kv.Key, prm);
                            BuildStats st = FacadeService.Build(doc, new List<string> { kv.Key }, prm, null);
                            rebuilt++; needed = true;
                            Log.Write("    facade rebuilt: " + st.Solids + " solids, " + st.Voids + " voids"
                                + (st.Errors.Count > 0 ? ", errors: " + string.Join(" | ", st.Errors.ToArray()) : ""));
                        }
                        else if (entry.Value.Kind == "Text")
                        {
                            TextParameters tp = SettingsStore.Deserialize<TextParameters>(entry.Value.Settings);
                            // Keeps the material already set on the instance under this parameter
                            // name, rather than the stored one.
                            if (tp != null) tp.Material
                                = MaterialKeeper.Keep(entry.Key, "Text Material", tp.Material);
                            if (tp != null) { TextService.Rebuild(doc, kv.Key, tp, entry.Key); rebuilt++; }
                        }
                        else if (entry.Value.Kind == "KineticFins")
                        {
                            KineticFinParameters np = SettingsStore.Deserialize<KineticFinParameters>(entry.Value.Settings);
                            if (np != null) np.Material
                                = MaterialKeeper.Keep(entry.Key, "Fin Material", np.Material);
                            if (np != null) { KineticFinService.Rebuild(doc, kv.Key, np, entry.Key, null); rebuilt++; }
                        }
                        else if (entry.Value.Kind == "Cornice")
                        {
                            CorniceParameters cp = SettingsStore.Deserialize<CorniceParameters>(entry.Value.Settings);
                            if (cp != null) cp.Material
                                = MaterialKeeper.Keep(entry.Key, "Cornice Material", cp.Material);
                            if (cp != null) { CorniceService.Rebuild(doc, kv.Key, cp, entry.Key, null); rebuilt++; }
                        }
                    }
                }
                // The whole pass over every host becomes a single undo step.
                group.Assimilate();
            }
            catch (Exception ex) { Log.Write("  refresh failed: " + ex.Message); try { group.RollBack(); } catch { } return -1; }

            if (skippedLicensed)
            {
                Log.Write("  not rebuilt: no plan / trial on this computer");
                // the plan may have been granted meanwhile - ask once, then try again later
                if (PelvatraCloud.RefreshQuietly())
                    foreach (string uid in affected.Keys)
                        deferred[HostRef.HostUid(uid)] = DateTime.UtcNow.AddSeconds(20);
            }
            return rebuilt;
        }
    }
}
