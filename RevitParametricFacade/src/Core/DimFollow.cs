/*
 * Refresh works in two phases. First it reads every dimension passing SettingsStore's record
 * filter. Plan sets are grouped by wall group plus owner view, and section or elevation sets by
 * owner view alone. Then, inside one transaction, each group whose view shows a changed wall (or
 * every group when all is set) has its old dimensions deleted and rebuilt through DimService or
 * DimViewService within its own subtransaction. The outer transaction commits only if at least one
 * set was rebuilt, and rolls back otherwise. Shows decides relevance by collecting the walls
 * visible in a view.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    // Keeps recorded dimension sets in step with their walls: every set
    // whose plan or view shows a changed wall is deleted and built again
    // from the settings stored in its record.
    public static class DimFollow
    {
        // changed: unique ids of walls that changed; all: regardless of
        // changes, redo every recorded set
        public static void Refresh(Document doc, HashSet<string> changed, bool all)
        {
            // When all is true, a null changed set is not a problem, because Shows is then never
            // called.
            if (!all && (changed == null || changed.Count == 0)) return;
            ElementFilter f = SettingsStore.HasRecordFilter();
            // Without a record filter there is nothing to find.
            if (f == null) return;
            var added = new Dictionary<string, List<Element>>();
            var settingsFor = new Dictionary<string, string>();
            var addedView = new Dictionary<string, List<Element>>();
            var settingsView = new Dictionary<string, string>();
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Dimension)).WherePasses(f).ToElements())
            {
                PelvatraRecord r = null;
                // Dimensions whose record fails to load, or has none, are skipped.
                try { r = SettingsStore.Load(e); } catch { }
                if (r == null) continue;
                string owner;
                // The owner view id string is the grouping key; a dimension without a readable
                // owner is skipped.
                try { owner = e.OwnerViewId.ToString(); } catch { continue; }
                if (r.Kind == "Dims")
                {
                    string key = r.WallId + "|" + owner;   // group + plan
                    List<Element> l;
                    if (!added.TryGetValue(key, out l)) l = added[key] = new List<Element>();
                    l.Add(e);
                    // Later records in the same group overwrite this entry, so the last settings
                    // read drive the rebuild. The group is later recovered as the text before the
                    // first '|'.
                    settingsFor[key] = r.Settings;
                }
                else if (r.Kind == "DimsView")
                {
                    List<Element> l;
                    if (!addedView.TryGetValue(owner, out l)) l = addedView[owner] = new List<Element>();
                    l.Add(e);
                    settingsView[owner] = r.Settings;
                }
            }
            if (added.Count == 0 && addedView.Count == 0) return;

            int sets = 0, strings = 0;
            using (Transaction tx = new Transaction(doc, "Pelvatra - update dimensions"))
            {
                Quiet.Apply(tx);
                tx.Start();
                foreach (KeyValuePair<string, List<Element>> kv in added)
                {
                    try
                    {
                        // All dimensions in a group share one owner view, so the first one is
                        // enough to find it.
                        View v = doc.GetElement(kv.Value[0].OwnerViewId) as View;
                        // Groups whose view is gone or no longer a plan are left untouched.
                        if (v == null || !DimService.IsPlan(v)) continue;
                        if (!all && !Shows(doc, v, changed)) continue;   // this plan is untouched
                        // Settings that fail to parse fall back to default DimParameters.
                        DimParameters dp = SettingsStore.Deserialize<DimParameters>(settingsFor[kv.Key]) ?? new DimParameters();
                        string group = kv.Key.Substring(0, kv.Key.IndexOf('|'));
                        dp.Group = group; dp.AllPlans = false;        // re-found on this plan
                        List<ElementId> selIds = null;
                        // In Selected mode the stored wall unique ids are comma-separated; ids
                        // that no longer resolve are dropped. In other modes selIds stays null.
                        if (dp.Mode == DimMode.Selected && !string.IsNullOrEmpty(dp.Walls))
                        {
                            selIds = new List<ElementId>();
                            foreach (string s in dp.Walls.Split(','))
                            {
                                Element m = doc.GetElement(s);
                                if (m != null) selIds.Add(m.Id);
                            }
                        }
                        // If Build throws, the subtransaction is disposed without a commit, so
                        // that group's deletions are rolled back while other groups still proceed.
                        using (SubTransaction st = new SubTransaction(doc))
                        {
                            st.Start();
                            // A failure to delete one dimension does not stop the rebuild.
                            foreach (Element x in kv.Value) { try { doc.Delete(x.Id); } catch { } }
                            // Build returns the number of strings made; msg is not used here.
                            strings += DimService.Build(doc, v, DimService.Read(doc, v, selIds), dp, out string msg);
                            st.Commit();
                        }
                        // A group is counted only after its subtransaction has committed.
                        sets++;
                    }
                    catch (System.Exception ex) { Log.Write("dims follow (plan): " + ex.Message); }
                }
                foreach (KeyValuePair<string, List<Element>> kv in addedView)
                {
                    try
                    {
                        View v = doc.GetElement(kv.Value[0].OwnerViewId) as View;
                        if (v == null || !DimViewService.IsSectionOrElevation(v)) continue;
                        if (!all && !Shows(doc, v, changed)) continue;
                        DimViewOptions o = SettingsStore.Deserialize<DimViewOptions>(settingsView[kv.Key]) ?? new DimViewOptions();
                        using (SubTransaction st = new SubTransaction(doc))
                        {
                            st.Start();
                            foreach (Element x in kv.Value) { try { doc.Delete(x.Id); } catch { } }
                            strings += DimViewService.Build(doc, v, o, out string msg);
                            st.Commit();
                        }
                        sets++;
                    }
                    catch (System.Exception ex) { Log.Write("dims follow (view): " + ex.Message); }
                }
                // With nothing rebuilt, the rollback leaves the document unchanged.
                if (sets > 0) tx.Commit(); else tx.RollBack();
            }
            if (sets > 0) Log.Write("dims follow: " + sets + " dimension sets made again (" + strings + " strings)");
        }

        static bool Shows(Document doc, View v, HashSet<string> changed)
        {
            try
            {
                // A collector scoped to the view returns only the walls visible in it; any error
                // is treated as not shown.
                foreach (Element w in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Wall)).ToElements())
                    if (changed.Contains(w.UniqueId)) return true;
            }
            catch { }
            return false;
        }
    }
}
