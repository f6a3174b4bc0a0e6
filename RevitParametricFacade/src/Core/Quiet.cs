/*
 * Apply, ApplyFix, ApplyResolve and ApplyRollback each attach a new Quiet to a transaction's
 * failure options, with at most one mode flag set. Revit then calls PreprocessFailures while
 * processing the transaction's failures, and that method branches on those flags. Static state is
 * shared across all handlers: Removed counts elements deleted in fix mode, and Strict makes Apply
 * attach a rollback handler, storing it in StrictList so its Error can be read afterward. Errors
 * while attaching are swallowed, and the transaction then keeps its existing handling. CanCut is a
 * separate check that does not use the handler.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    // Failure handling for transactions: warnings are always deleted; other
    // failures are removed, resolved or rolled back depending on the mode.
    public class Quiet : IFailuresPreprocessor
    {
        /// <summary>
        /// Set only through the object initializers in the Apply methods. With none set, warnings
        /// are deleted and other failures are left alone.
        /// </summary>
        bool fix, resolve, rollback;
        /// <summary>
        /// Accumulates across all transactions and is never reset here.
        /// </summary>
        public static int Removed;

        // The description of the failure that caused a rollback.
        public string Error;

        /// <summary>
        /// When Strict is set, it attaches a rollback handler instead.
        /// </summary>
        public static void Apply(Transaction t)
        {
            if (Strict) { ApplyStrict(t); return; }
            try
            {
                FailureHandlingOptions o = t.GetFailureHandlingOptions();
                if (o != null) t.SetFailureHandlingOptions(o.SetFailuresPreprocessor(new Quiet()));
            }
            catch { }
        }
        /// <summary>
        /// Fix mode deletes the elements behind each failure.
        /// </summary>
        public static void ApplyFix(Transaction t)
        {
            try
            {
                FailureHandlingOptions o = t.GetFailureHandlingOptions();
                if (o != null) t.SetFailureHandlingOptions(o.SetFailuresPreprocessor(new Quiet { fix = true }));
            }
            catch { }
        }
        /// <summary>
        /// Resolve mode applies Revit's own resolution to each failure.
        /// </summary>
        public static void ApplyResolve(Transaction t)
        {
            try
            {
                FailureHandlingOptions o = t.GetFailureHandlingOptions();
                if (o != null) t.SetFailureHandlingOptions(o.SetFailuresPreprocessor(new Quiet { resolve = true }));
            }
            catch { }
        }

        // Rolls back on the first real failure and keeps its description.
        public static Quiet ApplyRollback(Transaction t)
        {
            // The handler is returned even if attaching failed; its Error then stays null.
            Quiet q = new Quiet { rollback = true };
            try
            {
                FailureHandlingOptions o = t.GetFailureHandlingOptions();
                if (o != null)
                {
                    // Failures are cleared after the rollback instead of being posted.
                    t.SetFailureHandlingOptions(
                        o.SetFailuresPreprocessor(q).SetClearAfterRollback(true));
                    return q;
                }
            }
            catch { }
            return q;
        }

        // True only when Revit can cut this host with a void.
        public static bool Strict;
        /// <summary>
        /// Null until the first strict Apply, and grows by one with each strict Apply.
        /// </summary>
        public static List<Quiet> StrictList;
        public static bool CanCut(Element host)
        {
            // Null hosts, DirectShape hosts and any exception all give false.
            if (host == null || host is DirectShape) return false;
            try { return InstanceVoidCutUtils.CanBeCutWithVoid(host); }
            catch { return false; }
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            // Fix mode handles every message, unlike rollback mode, which stops at the first
            // failure.
            if (fix)
            {
                bool refused = false;
                try
                {
                    // Parsing the name gives the same value as FailureSeverity.Warning.
                    FailureSeverity warn = (FailureSeverity)System.Enum.Parse(typeof(FailureSeverity), "Warning");
                    foreach (FailureMessageAccessor m in fa.GetFailureMessages())
                    {
                        if (m.GetSeverity() == warn)
                        {
                            fa.DeleteWarning(m);
                            continue;
                        }
                        string why = "";
                        try { why = m.GetDescriptionText(); } catch { }
                        bool resolved = false;
                        try
                        {
                            Document doc = fa.GetDocument();
                            List<ElementId> rails = new List<ElementId>();
                            ICollection<ElementId> ids = m.GetFailingElementIds();
                            if (ids != null)
                            {
                                foreach (ElementId id in ids)
                                {
                                    Element e = doc == null ? null : doc.GetElement(id);
                                    // Compares the element's runtime type name. A missing element
                                    // gives "", and its id is still collected.
                                    string kind = e == null ? "" : e.GetType().Name;
                                    // Terrain, levels and views are never deleted.
                                    if (kind == "Toposolid" || kind == "TopographySurface"
                                        || kind == "Level" || kind == "View3D"
                                        || kind == "ViewPlan") continue;
                                    // Collects every failing id except the protected kinds.
                                    rails.Add(id);
                                }
                            }
                            if (rails.Count > 0)
                            {
                                // Deleting the failing elements counts as resolving the failure,
                                // and Removed grows by the number deleted.
                                fa.DeleteElements(rails);
                                Removed += rails.Count;
                                resolved = true;
                            }
                        }
                        catch { }
                        if (!resolved)
                        {
                            // Otherwise let Revit's own resolution run.
                            try
                            {
                                // Used only when nothing was deleted.
                                if (m.HasResolutions()) { fa.ResolveFailure(m); resolved = true; }
                            }
                            catch { }
                        }
                        // Also logs "removed" when ResolveFailure handled the failure.
                        Log.Write("site import: Revit error fixed (" + (resolved ? "removed" : "left") + "): " + why);
                        // When any failure was resolved, the method returns ProceedWithCommit;
                        // otherwise it returns Continue.
                        refused |= resolved;
                    }
                }
                catch (System.Exception ex)
                {
                    // An exception stops the loop, and the result reflects only the messages
                    // handled so far.
                    Log.Write("quiet fix: " + ex.Message);
                }
                return (FailureProcessingResult)System.Enum.Parse(typeof(FailureProcessingResult),
                    refused ? "ProceedWithCommit" : "Continue");
            }
            // Set in resolve mode when at least one resolution was applied.
            bool fixed1 = false;
            try
            {
                FailureSeverity warn = (FailureSeverity)System.Enum.Parse(typeof(FailureSeverity), "Warning");
                foreach (FailureMessageAccessor m in fa.GetFailureMessages())
                {
                    // Warnings are deleted in every mode.
                    if (m.GetSeverity() == warn) fa.DeleteWarning(m);
                    else if (rollback)
                    {
                        // First real failure: this transaction cannot stand,
                        // and the caller tries another way.
                        try { Error = m.GetDescriptionText(); }
                        catch { Error = "Revit error"; }
                        Log.Write("Revit error, rolling back to try another way: " + Error);
                        // Returns at once, so later messages are not examined.
                        return (FailureProcessingResult)System.Enum.Parse(typeof(FailureProcessingResult), "ProceedWithRollBack");
                    }
                    else if (resolve)
                    {
                        // Resolve what it can, and commit if any fix took.
                        string why = "";
                        try { why = m.GetDescriptionText(); } catch { }
                        try
                        {
                            if (m.HasResolutions())
                            {
                                fa.ResolveFailure(m);
                                fixed1 = true;
                                Log.Write("Revit error fixed with its own fix: " + why);
                            }
                            else
                            {
                                Log.Write("Revit error left: " + why);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // In the mode with no flags, failures other than warnings stay and Continue is
            // returned.
            return (FailureProcessingResult)System.Enum.Parse(typeof(FailureProcessingResult), fixed1 ? "ProceedWithCommit" : "Continue");
        }


        // Strict mode: roll back on any failure, and keep the handler so the
        // caller can read its error.
        private static void ApplyStrict(Transaction t)
        {
            // Rollback mode, with the handler kept in StrictList.
            Quiet q = ApplyRollback(t);
            if (StrictList == null) StrictList = new List<Quiet>();
            StrictList.Add(q);
        }
    }
}
