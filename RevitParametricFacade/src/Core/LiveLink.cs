/*
 * Mirrors the open Revit model into SketchUp and 3ds Max through files in a shared folder under
 * the user's application data. Revit's Idling and DocumentChanged events collect changed element
 * ids. After half a second of quiet, Push reads geometry with a CustomExporter, or by walking
 * element geometry if that path ever fails, and turns each element into a hashed Block. It
 * compares the blocks with its cache and writes a full snapshot plus a delta of changed and
 * removed keys. Elements made of a single placed instance become shared definitions placed by a
 * transform. Alive files and state.txt tell the apps what is current, and the last members find
 * both apps and install their plugin scripts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Connect is "put it into the viewport": the Revit model is placed in
    /// SketchUp and 3ds Max exactly where it is in Revit, and stays together
    /// with it. New and changed elements are sent, deleted ones are removed.
    /// The geometry is read with Revit's own CustomExporter - the same
    /// tessellation Revit uses to draw it, and it also hands over the
    /// transforms, which is what keeps the pieces in their places.
    /// </summary>
    public static class LiveLink
    {
        /// <summary>
        /// When false, document changes are still recorded but OnIdling never pushes them; Push can
        /// still be called directly.
        /// </summary>
        public static bool Live = true;
        /// <summary>
        /// Whether Write produces the SketchUp text files; it is read once per Write, so a change
        /// takes effect on the next push.
        /// </summary>
        public static bool ToSketchUp = true;
        /// <summary>
        /// Whether Write produces the 3ds Max script files; false unless set elsewhere.
        /// </summary>
        public static bool ToMax;
        /// <summary>Build elements in their model place, or around the origin.</summary>
        public static bool WholeProject = true;
        /// <summary>
        /// Element count in the cache after the last push.
        /// </summary>
        public static int LastSent;
        /// <summary>
        /// Changed plus removed elements of the last push; this is also the value Push returns.
        /// </summary>
        public static int LastChanged;
        /// <summary>
        /// Duration of the last successful push, taken from the stopwatch started in Send.
        /// </summary>
        public static double LastSeconds;
        public const string Receiver = "3";

        /// <summary>
        /// One mesh with a single material: P holds x,y,z triples and F holds vertex indexes three
        /// per triangle, so F.Length / 3 is the triangle count. Mat indexes the shared material
        /// table, or is -1 when no material was reported.
        /// </summary>
        public class Part
        {
            public int Mat;
            public double[] P;   // xyz
            public int[] F;      // triangles
        }

        /// <summary>
        /// One element as it is sent. Either Parts carries world geometry, or Def names a shared
        /// definition and Tm places it. Hash fingerprints whichever applies, so Send can tell a
        /// changed element from one that was reread but is identical.
        /// </summary>
        private class Block
        {
            /// <summary>
            /// Key is the element id as text, prefixed for linked models; Layer and Name pass
            /// through Clean, so they never carry the separators used by the output formats.
            /// </summary>
            public string Key, Layer, Name, Hash;
            public string Def;          // when set, this is an instance of Def
            /// <summary>
            /// Row-major: the first four values are the X components of BasisX, BasisY, BasisZ and
            /// Origin, then come the Y row and the Z row.
            /// </summary>
            public double[] Tm;         // 12 doubles: the 3x4 transform
            public Part[] Parts;
            /// <summary>
            /// Filled lazily by SuBlock and MaxBlock. A reread element always gets a new Block
            /// object, so a formatted string never outlives the geometry it was made from.
            /// </summary>
            public string Su, Max;      // the block, already formatted for the script
        }

        /// <summary>
        /// docKey identifies the document Connect was started for; events and pushes for any other
        /// document are ignored.
        /// </summary>
        private static string docKey = "", docTitle = "";
        /// <summary>
        /// Element key to the last sent Block; a push compares its keys with the elements seen to
        /// find removed ones.
        /// </summary>
        private static readonly Dictionary<string, Block> cache = new Dictionary<string, Block>();

        // definitions (families): name -> geometry, sent once, reused by instances
        private static readonly Dictionary<string, Part[]> defs = new Dictionary<string, Part[]>();
        /// <summary>
        /// Definition key to display name: the element label with its trailing bracketed id
        /// removed.
        /// </summary>
        private static readonly Dictionary<string, string> defNames = new Dictionary<string, string>();

        // what changed (ids) since the last send
        private static readonly HashSet<string> dirty = new HashSet<string>();
        /// <summary>
        /// dirtyAll makes the next Send reset everything; pending means changes are waiting for
        /// OnIdling to push them.
        /// </summary>
        private static bool dirtyAll, pending;
        /// <summary>
        /// Time of the latest recorded change, used for the half-second settling delay in OnIdling.
        /// </summary>
        private static DateTime lastChange = DateTime.MinValue;
        /// <summary>
        /// Re-entry guard: while Send runs, change events and idle polling are ignored, so model
        /// edits made during a push, such as creating the Connect view, are not queued.
        /// </summary>
        private static bool pushing;
        /// <summary>
        /// Set the first time the CustomExporter path throws; from then on every push uses the
        /// classic reader. Reset does not clear it.
        /// </summary>
        private static bool fastBroken = false;

        // materials shared by name, as widget definitions: m0, m1 ...
        private static readonly Dictionary<string, int> matIndex = new Dictionary<string, int>();
        /// <summary>
        /// Header lines for the SketchUp files: one M line per material, plus an MT line for each
        /// textured one, in order of creation.
        /// </summary>
        private static readonly List<string> matLines = new List<string>();
        /// <summary>
        /// matRgba, matNames and matTex run parallel to each other and are indexed by material
        /// number.
        /// </summary>
        private static readonly List<int[]> matRgba = new List<int[]>();
        private static readonly List<string> matNames = new List<string>();
        private static readonly List<TextureKit.Tex> matTex = new List<TextureKit.Tex>();
        /// <summary>
        /// Per-push memo of texture lookups, keyed by an optional link prefix plus the material id;
        /// it is cleared at the start of every Send, so texture changes are picked up.
        /// </summary>
        private static readonly Dictionary<string, TextureKit.Tex> texCache = new Dictionary<string, TextureKit.Tex>();
        /// <summary>
        /// Stamp of the previous Write. A delta names it as its BASE, and the background writer
        /// only publishes state.txt while its own stamp is still the latest.
        /// </summary>
        private static string lastSeq = "";
        /// <summary>
        /// Serialises background writers, so two snapshots never interleave their file writes or
        /// the replacement of the state file.
        /// </summary>
        private static readonly object writeGate = new object();
        /// <summary>
        /// Exchange folder shared with the apps; snapshots, deltas, state.txt and the alive files
        /// all live here.
        /// </summary>
        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelvatra", "Connect"); }
        }
        /// <summary>
        /// Ids and timestamps are formatted with the invariant culture, so the output never depends
        /// on the user's locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        // ------------------------------------------------------------------
        // live: watch the model, keep the exchange current
        // ------------------------------------------------------------------

        /// <summary>True while Connect is running.</summary>
        public static bool Active;
        /// <summary>
        /// Last time the Revit alive file was written; MinValue makes the next Alive call write.
        /// </summary>
        private static DateTime lastAlive = DateTime.MinValue;
        /// <summary>
        /// Timer that keeps the alive file fresh; Start creates it once and Stop disposes it.
        /// </summary>
        private static Timer beat;

        /// <summary>
        /// Hooks Idling directly. DocumentChanged is hooked through reflection, on the
        /// ControlledApplication property when present and otherwise on the app object itself. A
        /// handler that cannot be attached is logged, and Connect continues without it.
        /// </summary>
        public static void Register(Autodesk.Revit.UI.UIControlledApplication app)
        {
            try { app.Idling += OnIdling; } catch (Exception e) { Log.Write("connect idling: " + e.Message); }
            // document changes are wired through reflection, on the
            // controlled application's DocumentChanged event.
            try
            {
                object capp = app;
                PropertyInfo cp = app.GetType().GetProperty("ControlledApplication");
                if (cp != null) capp = cp.GetValue(app, null);
                EventInfo ev = capp.GetType().GetEvent("DocumentChanged");
                MethodInfo mi = typeof(LiveLink).GetMethod("OnDocumentChanged",
                    BindingFlags.NonPublic | BindingFlags.Static);
                // CreateDelegate needs OnDocumentChanged to stay private static with an (object,
                // EventArgs) signature that binds to the event's handler type.
                if (ev != null && mi != null) ev.AddEventHandler(capp, Delegate.CreateDelegate(ev.EventHandlerType, mi));
            }
            catch (Exception e) { Log.Write("connect events: " + e.Message); }
        }

        /// <summary>
        /// Collects added, modified and deleted ids into dirty, read by method name through
        /// reflection. Nothing is recorded while Connect is inactive, during a push, or for another
        /// document. Any exception is swallowed, so a change event never reaches Revit as an error.
        /// </summary>
        private static void OnDocumentChanged(object sender, EventArgs e)
        {
            if (!Active || pushing) return;
            try
            {
                Document d = Call(e, "GetDocument") as Document;
                if (d == null || Key(d) != docKey) return;
                string[] getters = { "GetAddedElementIds", "GetModifiedElementIds", "GetDeletedElementIds" };
                foreach (string g in getters)
                {
                    ICollection<ElementId> ids = Call(e, g) as ICollection<ElementId>;
                    if (ids == null) continue;
                    foreach (ElementId id in ids)
                    {
                        // Ids are stored as invariant text, so they match the cache keys of host
                        // elements. Deleted ids land here too; those elements are simply not seen
                        // on the next read and are removed.
                        dirty.Add(RevitCompat.Value(id).ToString(IC));
                        if (g == "GetModifiedElementIds")
                        {
                            // Material names, colours and textures live in elements
                            // of their own: anything that uses one must be resent.
                            Element el = null;
                            try { el = d.GetElement(id); } catch { }
                            // A changed material or link instance can alter elements whose own ids
                            // did not change, so the whole model is reread on the next push.
                            if (el is Material || (el != null && el.GetType().Name == "RevitLinkInstance")) dirtyAll = true;
                        }
                    }
                }
                // pending together with lastChange lets OnIdling wait for a burst of edits to
                // settle.
                pending = true;
                lastChange = DateTime.UtcNow;
            }
            catch { }
        }

        /// <summary>
        /// Invokes a public parameterless method by name and returns null when no such method
        /// exists; callers treat null as nothing to read.
        /// </summary>
        private static object Call(object o, string method)
        {
            MethodInfo m = o.GetType().GetMethod(method, Type.EmptyTypes);
            return m == null ? null : m.Invoke(o, null);
        }

        /// <summary>
        /// Runs on every Revit idle. It first polls for incoming data from the apps, then refreshes
        /// the heartbeat, then pushes pending changes once they have settled.
        /// </summary>
        private static void OnIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            Autodesk.Revit.UI.UIApplication app = sender as Autodesk.Revit.UI.UIApplication;
            try
            {
                // Incoming data is polled on every idle, even while Connect is inactive, but not
                // during a push.
                if (app != null && app.ActiveUIDocument != null && !pushing)
                    RevitParametricFacade.Commands.ConnectReceive.Poll(app.ActiveUIDocument.Document);
            }
            catch { }
            if (Active)
            {
                Alive();
            }
            if (!Active || !Live || !pending || pushing) return;
            // Debounce: within half a second of the last change, this asks for another Idling call
            // at once and returns. For example, with an edit at 0.0 s, the idle at 0.3 s waits and
            // the idle at 0.6 s pushes.
            if ((DateTime.UtcNow - lastChange).TotalSeconds < 0.5)
            {
                try { e.SetRaiseWithoutDelay(); } catch { }
                return;
            }
            try
            {
                Document d = (app != null && app.ActiveUIDocument != null) ? app.ActiveUIDocument.Document : null;
                // The push is incremental here (full is false), so only dirty or new elements are
                // reread.
                if (d != null && Key(d) == docKey) Push(d, false, false);
            }
            catch (Exception x) { Log.Write("connect live: " + x.Message); pending = false; }
        }

        /// <summary>
        /// Binds Connect to this document and clears all caches, so the next push is a full one.
        /// The heartbeat timer is created only once and survives later Start calls.
        /// </summary>
        public static void Start(Document doc)
        {
            docKey = Key(doc);
            docTitle = doc.Title ?? "Revit";
            Active = true;
            Reset();
            if (beat != null) return;
            // The heartbeat runs on its own thread: Idling can be rare, and the
            // apps decide the session is gone after fifteen seconds.
            beat = new Timer(state =>
            {
                // Resetting lastAlive bypasses the five-second throttle, so each timer tick
                // writes.
                try { if (Active) { lastAlive = DateTime.MinValue; Alive(); } }
                catch { }
            }, null, 0, 5000);
        }

        /// <summary>
        /// Stops pushing and the heartbeat. Deleting the alive file and emptying state.txt tells
        /// the apps that the session is over.
        /// </summary>
        public static void Stop()
        {
            Active = false;
            pending = false;
            try { if (beat != null) { beat.Dispose(); beat = null; } }
            catch { }
            try { File.Delete(Path.Combine(Folder, "alive_revit.txt")); } catch { }
            try { File.WriteAllText(Path.Combine(Folder, "state.txt"), ""); } catch { }
        }

        /// <summary>
        /// Writes Unix seconds to the alive file at most once every five seconds; failures are
        /// ignored.
        /// </summary>
        private static void Alive()
        {
            if ((DateTime.UtcNow - lastAlive).TotalSeconds < 5) return;
            lastAlive = DateTime.UtcNow;
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, "alive_revit.txt"),
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(IC));
            }
            catch { }
        }

        /// <summary>
        /// True only while Connect is active and the document's key equals the one Start stored.
        /// </summary>
        public static bool IsFor(Document doc)
        {
            return Active && doc != null && Key(doc) == docKey;
        }

        /// <summary>
        /// Clears every cache and the material table. Material numbers restart at 0, so blocks and
        /// definitions that carry the old numbers must be cleared along with the table.
        /// </summary>
        private static void Reset()
        {
            cache.Clear();
            defs.Clear();
            defNames.Clear();
            dirty.Clear();
            matIndex.Clear();
            matLines.Clear();
            matRgba.Clear();
            matNames.Clear();
            matTex.Clear();
            texCache.Clear();
            dirtyAll = false;
            pending = false;
            lastSeq = "";
        }

        /// <summary>
        /// First 12 hex digits of the hash of path and title. An unsaved document has an empty path
        /// and is told apart by its title alone; saving elsewhere or renaming produces a new key.
        /// </summary>
        private static string Key(Document doc)
        {
            return Fnv(doc.PathName + "|" + doc.Title).Substring(0, 12);
        }

        public const string ViewName = "Pelvatra Connect";

        /// <summary>
        /// The model captured for the apps: elements, definitions (families) sent
        /// once and repeated as instances, and materials. When only some elements
        /// changed, a small delta is written next to the full snapshot - the apps
        /// redraw just those, which is what keeps an edit feeling instant.
        /// </summary>
        public static int Push(Document doc, bool full, bool showProgress)
        {
            // A nested call during a push does nothing and reports zero changes.
            if (pushing) return 0;
            // Both trial checks call Stop rather than only skipping, so the heartbeat ends and the
            // apps see the session close.
            if (!ConnectTrial.Allowed)
            {
                // The trial is over: the demo stops here. Everything
                // stays in SketchUp and Max; only new work will not go through.
                Log.Write("connect: trial over");
                Stop();
                return 0;
            }
            if (!RevitParametricFacade.UI.TrialQuota.ConnectTimeLeft)
            {
                Log.Write("connect: trial session time is up");
                Stop();
                RevitParametricFacade.UI.TrialQuota.ConnectEnded(RevitParametricFacade.Commands.RevitOwner.Instance);
                return 0;
            }
            return Send(doc, full, showProgress);
        }

        /// <summary>The push itself, once the trial and its session time allow it.</summary>
        internal static int Send(Document doc, bool full, bool showProgress)
        {
            // pushing is set first and cleared in the outer finally, even if export or writing
            // throws. dirty is cleared only after a successful write, so a failed push leaves its
            // ids queued.
            pushing = true;
            var sw = Stopwatch.StartNew();
            try
            {
                // A full push, or a material or link change, drops every cache, so each element is
                // reread and all definitions and materials are renumbered.
                if (full || dirtyAll) Reset();
                texCache.Clear();
                // An empty cache means nothing has been sent yet, so the progress window is shown
                // and Write skips the delta.
                bool first = cache.Count == 0;
                bool busy = showProgress || first;
                // Forces a heartbeat write before a possibly long read.
                lastAlive = DateTime.MinValue;
                Alive();
                if (busy) Busy.Show("Pelvatra Connect: reading the Revit model...");
                try
                {
                    Dictionary<string, Block> fresh;
                    HashSet<string> seen = null;
                    if (!fastBroken)
                    {
                        try { ExportFast(doc, out fresh, out seen, busy); }
                        catch (Exception fx)
                        {
                            // Reflection wraps the exporter's exception in a
                            // TargetInvocationException; the inner one is logged because it
                            // carries the actual cause.
                            Exception y = fx is TargetInvocationException && fx.InnerException != null
                                ? fx.InnerException : fx;
                            Log.Write("connect fast export unavailable, using the classic reader: "
                                + y.GetType().Name + " " + y.Message);
                            fastBroken = true;
                            fresh = null;
                        }
                    }
                    else fresh = null;
                    // Either reader returns blocks only for elements it actually reread, while
                    // seen holds every element key it met, unchanged ones included.
                    if (fresh == null) ExportClassic(doc, out fresh, out seen, busy);

                    List<Block> changed = new List<Block>();
                    foreach (Block b in fresh.Values)
                    {
                        Block old;
                        // An element goes into the delta when it is new or its hash differs. A
                        // reread element with an equal hash still replaces its cache entry, which
                        // discards the old formatted strings.
                        if (!cache.TryGetValue(b.Key, out old) || old.Hash != b.Hash) changed.Add(b);
                        cache[b.Key] = b;
                    }
                    // Removed means cached but not met in this read. Unchanged elements are still
                    // added to seen, so only elements that are gone or no longer read drop out.
                    List<string> removed = cache.Keys.Where(k => !seen.Contains(k)).ToList();
                    foreach (string k in removed) cache.Remove(k);

                    if (busy) Busy.Step("Pelvatra Connect: sending " + cache.Count + " elements...");
                    // Write reads from the cache, so the cache must be updated before this call.
                    Write(changed, removed, first);
                    LastSent = cache.Count;
                    LastChanged = changed.Count + removed.Count;
                }
                finally { if (busy) Busy.Hide(); }
                dirty.Clear();
                dirtyAll = false;
                pending = false;
                LastSeconds = sw.Elapsed.TotalSeconds;
                Log.Write("connect: " + LastSent + " elements, " + LastChanged + " changed, "
                    + LastSeconds.ToString("0.0", IC) + " s");
                return LastChanged;
            }
            finally { pushing = false; }
        }

        /// <summary>
        /// True when the element has a cached block and was not reported as changed. Keys of linked
        /// elements begin with L and are checked against the entry "*", not against their own key.
        /// The host ids recorded by OnDocumentChanged cannot match those prefixed keys, so cached
        /// link elements stay until a reset.
        /// </summary>
        private static bool Unchanged(string key)
        {
            if (!cache.ContainsKey(key)) return false;
            return !dirty.Contains(key.StartsWith("L") ? "*" : key);
        }

        /// <summary>
        /// Categories that should never be sent: rooms, areas, spaces and zones
        /// are pieces of air, not something anyone wants to look at.
        /// </summary>
        private static readonly HashSet<long> skipCats = new HashSet<long>()
        {
            -2000160L,
            -2003200L,
            -2003600L,
            -2008107L,
            -2000500L,
            -2000220L,
            -2000240L,
        };

        /// <summary>
        /// Accepts only elements whose category is a model category and not listed in skipCats;
        /// elements without a category are rejected.
        /// </summary>
        private static bool Wanted(Element el)
        {
            if (el == null) return false;
            Category cat = el.Category;
            if (cat == null || cat.CategoryType != CategoryType.Model) return false;
            return !skipCats.Contains(RevitCompat.Value(cat.Id));
        }

        // --------------------------------------------------------------
        // fast export: the whole view in one pass, instances already shared
        // --------------------------------------------------------------
        private static void ExportFast(Document doc, out Dictionary<string, Block> fresh,
                                       out HashSet<string> seen, bool busy)
        {
            // With WholeProject set, the dedicated Connect view is used and may be created here;
            // otherwise the active or first suitable 3D view is used.
            View3D view = WholeProject ? ConnectView(doc) : Find3D(doc);
            if (view == null) throw new InvalidOperationException("No 3D view found. Open or create a 3D view first.");
            int total = 0;
            // The element count only scales the progress text; if counting fails, progress is
            // shown without a total.
            try { total = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElementIds().Count; }
            catch { }
            ExportContext ctx = new ExportContext(doc, busy, total);
            using (CustomExporter exp = new CustomExporter(doc, ctx))
            {
                exp.IncludeGeometricObjects = false;
                // An error on a single element does not abort the whole export.
                exp.ShouldStopOnError = false;
                // Export is found by reflection as any one-parameter overload that accepts a
                // View3D. If none exists, MissingMethodException makes Send fall back to the
                // classic reader.
                MethodInfo m = typeof(CustomExporter).GetMethods()
                    .FirstOrDefault(x => x.Name == "Export" && x.GetParameters().Length == 1
                        && x.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(View3D)));
                if (m == null) throw new MissingMethodException("CustomExporter.Export(View)");
                m.Invoke(exp, new object[] { view });
            }
            // ExportContext filled its own collections during the callbacks; they are handed out
            // directly.
            fresh = ctx.Results;
            seen = ctx.Seen;
        }

        /// <summary>
        /// The 3D view Connect works from: its own named view, created once at
        /// fine detail when the document allows it, otherwise any 3D view.
        /// </summary>
        private static View3D ConnectView(Document doc)
        {
            // A non-template view carrying exactly the Connect name is reused as it is.
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
            {
                View3D v = e as View3D;
                if (v != null && !v.IsTemplate && e.Name == ViewName) return v;
            }
            // A view is created only outside an open transaction and in an editable document;
            // otherwise the fallback search is used.
            if (doc.IsModifiable || doc.IsReadOnly) return Find3D(doc);
            ElementId vft = null;
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
            {
                // The view family is compared by the text of its enum name.
                if (((ViewFamilyType)e).ViewFamily.ToString() == "ThreeDimensional")
                {
                    vft = e.Id;
                    break;
                }
            }
            if (vft == null) return Find3D(doc);
            // Creating this view is a model edit made while pushing is already true, so
            // OnDocumentChanged does not queue it.
            Transaction t = new Transaction(doc, "Pelvatra Connect - 3D view");
            try
            {
                Quiet.Apply(t);
                t.Start();
                View3D v = View3D.CreateIsometric(doc, vft);
                // A failed rename is ignored. The new view is then used under its default name,
                // and later searches will not find it by the Connect name.
                try { v.Name = ViewName; }
                catch { }
                // fine detail level
                try { v.get_Parameter(RevitEnums.Get<BuiltInParameter>("VIEW_DETAIL_LEVEL")).Set(3); }
                catch { }
                t.Commit();
                return v;
            }
            finally { if (t != null) t.Dispose(); }
        }

        /// <summary>
        /// Prefers the active view when it is a non-template 3D view. Next comes the first view
        /// carrying the Connect name or a name starting with {3D, then the first non-template 3D
        /// view of any name, and null when the document has none.
        /// </summary>
        private static View3D Find3D(Document doc)
        {
            View3D best = doc.ActiveView as View3D;
            if (best != null && !best.IsTemplate) return best;
            View3D fallback = null;
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
            {
                View3D v = e as View3D;
                if (v == null || v.IsTemplate) continue;
                if (v.Name == ViewName || v.Name == "{3D}" || v.Name.StartsWith("{3D")) return v;
                if (fallback == null) fallback = v;
            }
            return fallback;
        }

        // --------------------------------------------------------------
        // materials and textures
        // --------------------------------------------------------------
        private static bool Textured(int mat)
        {
            // Material numbers outside the table, such as -1 for no material, count as untextured.
            return mat >= 0 && mat < matTex.Count && matTex[mat] != null;
        }

        /// <summary>
        /// Looks up a material's texture once per push; pre keeps apart materials of different
        /// linked documents that share an id.
        /// </summary>
        private static TextureKit.Tex TexOf(Document d, string pre, ElementId id)
        {
            string key = pre + RevitCompat.Value(id).ToString(IC);
            TextureKit.Tex t;
            if (!texCache.TryGetValue(key, out t))
            {
                t = TextureKit.FromMaterial(d, id);
                texCache[key] = t;
            }
            return t;
        }

        /// <summary>
        /// Returns the table number for a material look, adding it on first use. The key joins the
        /// name, RGBA values and texture path and size, so one Revit material seen with two colours
        /// becomes two entries. Display names are made unique by appending the index: a second
        /// distinct Glass at index 3 is shown as Glass 3.
        /// </summary>
        private static int MatIndex(string name, int r, int g, int b, int a, TextureKit.Tex tex = null)
        {
            string key = name + "|" + r + "|" + g + "|" + b + "|" + a + "|" +
                (tex != null ? tex.Path + "|" + Num(new StringBuilder(), tex.W) + "|" + Num(new StringBuilder(), tex.H) : "");
            int found;
            if (matIndex.TryGetValue(key, out found)) return found;
            int i = matLines.Count;
            matIndex[key] = i;
            string clean = Clean(name);
            if (matNames.Contains(clean)) clean = clean + " " + i;
            matNames.Add(clean);
            matRgba.Add(new[] { r, g, b, a });
            matTex.Add(tex);
            // Lines read as M index r g b a name, and MT index width height path for textures; the
            // name comes last, so it may contain spaces.
            matLines.Add("M " + i + " " + r + " " + g + " " + b + " " + a + " " + clean);
            if (tex != null) matLines.Add("MT " + i + " " + Num(new StringBuilder(), tex.W) + " " + Num(new StringBuilder(), tex.H) + " " + tex.Path);
            return i;
        }

        /// <summary>
        /// Point-cluster simplification: every vertex is snapped to a grid,
        /// points that share a cell fuse, triangles that fall into fewer than
        /// three cells or repeat go, and the grid is grown until the geometry
        /// sits under MaxTriangles. Ids and transforms are left untouched, so
        /// nothing hangs in the air and the model stays in its place.
        /// </summary>
        public const int MaxTriangles = 6000;

        /// <summary>
        /// Leaves the geometry alone when it is at or under MaxTriangles, or when its bounding box
        /// is degenerate. Otherwise it grows the cell size by 1.6 from diag/3000 until Cluster
        /// fits, then runs at most six bisections between the last size that failed and the first
        /// that fit. Example: with a diagonal of 30 units, the sizes tried are 0.01, 0.016, 0.0256
        /// and so on.
        /// </summary>
        public static Part[] Simplify(Part[] parts)
        {
            int total = 0;
            foreach (Part x in parts) total += x.F.Length / 3;
            if (total <= MaxTriangles) return parts;

            double minx = double.MaxValue, miny = double.MaxValue, minz = double.MaxValue;
            double maxx = double.MinValue, maxy = double.MinValue, maxz = double.MinValue;
            foreach (Part p in parts)
                for (int i = 0; i + 2 < p.P.Length; i += 3)
                {
                    minx = Math.Min(minx, p.P[i]); maxx = Math.Max(maxx, p.P[i]);
                    miny = Math.Min(miny, p.P[i + 1]); maxy = Math.Max(maxy, p.P[i + 1]);
                    minz = Math.Min(minz, p.P[i + 2]); maxz = Math.Max(maxz, p.P[i + 2]);
                }
            double diag = Math.Sqrt((maxx - minx) * (maxx - minx) + (maxy - miny) * (maxy - miny) + (maxz - minz) * (maxz - minz));
            // The negated comparison also catches NaN; a single point gives a diagonal of 0 and
            // returns the parts unchanged.
            if (!(diag > 1e-9)) return parts;

            // start from a cell that is a small fraction of the geometry's size
            double floor = diag / 3000.0;
            int MaxTris = MaxTriangles;
            Func<Part[], int> count = delegate(Part[] rr)
            {
                int n = 0;
                foreach (Part x in rr) n += x.F.Length / 3;
                return n;
            };
            Part[] best = null;
            double cellSize = floor, lo = floor, hi = floor;
            // grow until it fits, back off until it stops fitting: the answer
            // keeps the most detail the limit allows, not the coarsest result.
            for (int k = 0; k < 40; k++)
            {
                Part[] c = Cluster(parts, minx, miny, minz, cellSize);
                // After this loop, lo is the last cell size that was still too fine and hi the
                // first one that fits.
                if (count(c) <= MaxTris) { best = c; hi = cellSize; break; }
                lo = cellSize;
                cellSize *= 1.6;
            }
            // If 40 growth steps, a total factor of 1.6^40, never fit, the original geometry is
            // kept.
            if (best == null) return parts;
            for (int k = 0; k < 6; k++)
            {
                if (!(hi > lo * 1.02)) break;
                // Geometric midpoint, because the sizes were grown by multiplication; the search
                // stops once hi is within 2% of lo.
                double mid = Math.Sqrt(lo * hi);
                Part[] c = Cluster(parts, minx, miny, minz, mid);
                if (count(c) <= MaxTris) { best = c; hi = mid; }
                else lo = mid;
            }
            // if the result is very small and the original was not far over
            // the limit, keep the original.
            if (count(best) < 2400 && total <= MaxTriangles * 4) return parts;
            // Otherwise the finest clustering that fits the limit is returned.
            return best;
        }

        /// <summary>
        /// Snaps every vertex of all parts into one shared grid starting at (x0,y0,z0), and each
        /// occupied cell becomes one vertex at the average of its points. A triangle is dropped
        /// when its corners fall into fewer than three cells, or when it repeats a kept triangle of
        /// the same material, even one from another part. Each part is rebuilt with only the cells
        /// it uses, and parts left without triangles disappear.
        /// </summary>
        private static Part[] Cluster(Part[] parts, double x0, double y0, double z0, double cell)
        {
            Dictionary<long, int> cells = new Dictionary<long, int>(LongKey.Instance);
            List<double> sumX = new List<double>();
            List<int> cnt = new List<int>();
            List<int[]> map = new List<int[]>();
            foreach (Part p in parts)
            {
                int nv = p.P.Length / 3;
                int[] vmap = new int[nv];
                for (int i = 0; i < nv; i++)
                {
                    double x = p.P[i * 3], y = p.P[i * 3 + 1], z = p.P[i * 3 + 2];
                    // Each axis index keeps its low 21 bits and is packed into one long: x in bits
                    // 0-20, y in 21-41, z in 42-62. Example: with cell 0.1 and a point at (0.25,
                    // 0, 0.31) from the origin, the indexes are 2, 0, 3 and the key is 2 | 3 <<
                    // 42.
                    long key = ((long)Math.Floor((x - x0) / cell) & 0x1FFFFF)
                        | (((long)Math.Floor((y - y0) / cell) & 0x1FFFFF) << 21)
                        | (((long)Math.Floor((z - z0) / cell) & 0x1FFFFF) << 42);
                    int idx;
                    if (!cells.TryGetValue(key, out idx))
                    {
                        cells[key] = idx = cnt.Count;
                        cnt.Add(0);
                        sumX.Add(0);
                        sumX.Add(0);
                        sumX.Add(0);
                    }
                    // sumX holds running x, y, z sums in three slots per cell, parallel to cnt.
                    sumX[idx * 3] += x;
                    sumX[idx * 3 + 1] += y;
                    sumX[idx * 3 + 2] += z;
                    cnt[idx]++;
                    vmap[i] = idx;
                }
                map.Add(vmap);
            }
            List<Part> result = new List<Part>();
            HashSet<long> seen = new HashSet<long>(LongKey.Instance);
            for (int q = 0; q < parts.Length; q++)
            {
                Part src = parts[q];
                int[] vmap = map[q];
                // remap renumbers cells to compact per-part vertex indexes in order of first use.
                Dictionary<int, int> remap = new Dictionary<int, int>();
                List<double> pts = new List<double>();
                List<int> idx = new List<int>();
                for (int t = 0; t + 2 < src.F.Length; t += 3)
                {
                    int a = vmap[src.F[t]], b = vmap[src.F[t + 1]], c = vmap[src.F[t + 2]];
                    if (a == b || b == c || a == c) continue;
                    // order-free key over cell ids: repeated triangles drop out.
                    int lo = Math.Min(a, Math.Min(b, c)), hi = Math.Max(a, Math.Max(b, c));
                    int mid = a + b + c - lo - hi;
                    // The material number is shifted into the top bits, so only repeats with the
                    // same material count as duplicates.
                    long key = ((long)lo * 73856093L) ^ ((long)mid * 19349663L) ^ ((long)hi * 83492791L) ^ ((long)src.Mat << 58);
                    if (!seen.Add(key)) continue;
                    foreach (int v in new[] { a, b, c })
                    {
                        int ni;
                        if (!remap.TryGetValue(v, out ni))
                        {
                            remap[v] = ni = pts.Count / 3;
                            // The new vertex is the centroid of every original point that fell
                            // into the cell, across all parts.
                            pts.Add(sumX[v * 3] / cnt[v]);
                            pts.Add(sumX[v * 3 + 1] / cnt[v]);
                            pts.Add(sumX[v * 3 + 2] / cnt[v]);
                        }
                        idx.Add(ni);
                    }
                }
                if (idx.Count > 0) result.Add(new Part { Mat = src.Mat, P = pts.ToArray(), F = idx.ToArray() });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Builds a Block, or returns null when the element produced no world geometry. With local
        /// parts and a root transform, the element becomes an instance of a shared definition;
        /// otherwise its world parts are simplified and stored directly. In both cases the hash
        /// covers what will be written.
        /// </summary>
        private static Block Make(Document d, Element el, string key, List<Part> world, List<Part> local, Transform top)
        {
            if (world.Count == 0) return null;
            Block b = new Block { Key = key, Layer = Clean(el.Category != null ? el.Category.Name : "Model"), Name = Clean(Label(el)) };
            if (local != null && top != null)
            {
                // Instance geometry in its own coordinates: shared as a
                // definition keyed by a fingerprint of its parts, and placed
                // by the instance's transform.
                StringBuilder ds = new StringBuilder();
                // The definition fingerprint samples each part: material, texture flag, point and
                // index counts, and the first and last coordinates. Identical geometry placed many
                // times yields the same key, so it is stored once.
                foreach (Part p in local)
                    Num(Num(ds.Append(p.Mat).Append(Textured(p.Mat) ? "t:" : ":").Append(p.P.Length)
                        .Append(':').Append(p.F.Length).Append(':'), p.P[0]).Append(','), p.P[p.P.Length - 1]).Append(';');
                // The weighted sum over every seventh coordinate uses weights 1, 2 and 3 by axis,
                // so two families that differ only in swapped axes still get different keys.
                double sum = 0;
                foreach (Part p in local)
                    for (int i = 0; i < p.P.Length; i += 7) sum += p.P[i] * ((i % 3) + 1);
                Num(ds, sum);
                string dk = Fnv(ds.ToString()).Substring(0, 12);
                if (!defs.ContainsKey(dk))
                {
                    // Only the first element to produce a key supplies the simplified geometry and
                    // the name.
                    defs[dk] = Simplify(local.ToArray());
                    string nm = b.Name;
                    // Drops the bracketed id suffix added by Label, so 'Desk - Large [812]'
                    // becomes 'Desk - Large'.
                    int br = nm.LastIndexOf(" [", StringComparison.Ordinal);
                    if (br > 0) nm = nm.Substring(0, br);
                    defNames[dk] = nm;
                }
                b.Def = dk;
                b.Tm = new[] { top.BasisX.X, top.BasisY.X, top.BasisZ.X, top.Origin.X,
                               top.BasisX.Y, top.BasisY.Y, top.BasisZ.Y, top.Origin.Y,
                               top.BasisX.Z, top.BasisY.Z, top.BasisZ.Z, top.Origin.Z };
                StringBuilder ks = new StringBuilder(dk);
                foreach (double x in b.Tm) Num(ks.Append(' '), x);
                // The instance hash is the definition key plus the rounded transform, so moving or
                // rotating an instance marks it changed without resending its definition.
                b.Hash = Fnv(ks.ToString());
            }
            else
            {
                // Simplified before hashing, so the hash matches the triangles that are actually
                // sent.
                b.Parts = Simplify(world.ToArray());
                StringBuilder sb = new StringBuilder();
                foreach (Part p in b.Parts)
                {
                    sb.Append(p.Mat).Append(Textured(p.Mat) ? "t:" : ":");
                    // Every coordinate goes into the hash rounded by Num to four decimals, so
                    // smaller moves do not count as changes.
                    for (int i = 0; i < p.P.Length; i++) Num(sb.Append(' '), p.P[i]);
                    sb.Append('|').Append(p.F.Length);
                }
                b.Hash = Fnv(sb.ToString());
            }
            return b;
        }

        // --------------------------------------------------------------
        // classic export
        // --------------------------------------------------------------
        private static void ExportClassic(Document doc, out Dictionary<string, Block> fresh,
                                          out HashSet<string> seen, bool busy)
        {
            // Reads element geometry directly, one element at a time. Elements without geometry
            // are not marked seen, so a previously sent one is removed.
            fresh = new Dictionary<string, Block>();
            seen = new HashSet<string>();
            Options opt;
            ICollection<ElementId> ids;
            if (WholeProject)
            {
                // The whole project, read straight from the model without a view.
                opt = new Options { ComputeReferences = false };
                try { opt.DetailLevel = RevitEnums.Get<ViewDetailLevel>("Fine"); }
                catch { }
                // Without a view, every non-type element of the document is a candidate, and
                // Wanted then filters by category.
                ids = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElementIds();
            }
            else
            {
                View3D view = Find3D(doc);
                if (view == null) throw new InvalidOperationException("No 3D view found. Open or create a 3D view first.");
                opt = new Options { ComputeReferences = false, View = view };
                ids = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElementIds();
            }
            int n2 = 0;
            foreach (ElementId id in ids)
            {
                Element el = doc.GetElement(id);
                if (!Wanted(el)) continue;
                string key = RevitCompat.Value(id).ToString(IC);
                // Progress is reported every 100 elements that pass Wanted, measured against the
                // total id count.
                if (busy && (++n2 % 100) == 0)
                    Busy.Step("Pelvatra Connect: reading the model  " + n2 + " / " + ids.Count);
                GeometryElement ge = null;
                try { ge = el.get_Geometry(opt); }
                catch { }
                if (ge == null) continue;
                seen.Add(key);
                // Unchanged elements still count as seen, so they stay in the cache.
                if (Unchanged(key)) continue;

                List<Part> parts = new List<Part>();
                ElementId def = null;
                // The category material is the fallback for faces and meshes that carry no
                // material of their own.
                try { if (el.Category.Material != null) def = el.Category.Material.Id; }
                catch { }
                Walk(doc, ge, def, parts, 0);
                try
                {
                    // No local parts are passed, so the classic reader never produces shared
                    // definitions; every element carries world geometry.
                    Block b = Make(doc, el, key, parts, null, null);
                    if (b != null) fresh[key] = b;
                }
                catch { }
            }
        }

        // 64-bit FNV-1a over the string's characters.
        private static string Fnv(string s)
        {
            ulong h = 0xCBF29CE484222325UL;
            foreach (char ch in s)
            {
                h ^= ch;
                h *= 0x100000001B3UL;
            }
            // Returned as 16 lowercase hex digits; callers keep the first 12 or 6.
            return h.ToString("x16");
        }

        /// <summary>
        /// Appends v rounded to four decimals, with trailing zeros dropped and no exponent or
        /// culture. Examples: 1.23456 gives 1.2346, 1.5 gives 1.5, 0.05 gives 0.05 (the digit loop
        /// emits the leading 0), and -0.00001 rounds to 0 and prints 0 without a sign. Returns sb
        /// for chaining.
        /// </summary>
        private static StringBuilder Num(StringBuilder sb, double v)
        {
            long x = (long)Math.Round(v * 10000.0);
            if (x < 0) { sb.Append('-'); x = -x; }
            long whole = x / 10000, frac = x % 10000;
            sb.Append(whole);
            if (frac != 0)
            {
                sb.Append('.');
                int d = 1000;
                // Digits are emitted from the thousandths place down, and the loop stops as soon
                // as the remainder is zero.
                while (frac > 0) { sb.Append((char)('0' + frac / d)); frac %= d; d /= 10; }
            }
            return sb;
        }

        /// <summary>
        /// Recursively triangulates solids face by face and collects meshes, descending into
        /// instances and nested geometry up to depth 8. A face or mesh material id that is valid
        /// and positive wins; otherwise def is used.
        /// </summary>
        private static void Walk(Document doc, GeometryElement ge, ElementId def, List<Part> parts, int depth)
        {
            if (ge == null || depth > 8) return;
            foreach (GeometryObject go in ge)
            {
                Solid solid = go as Solid;
                if (solid != null)
                {
                    if (solid.Faces != null)
                        foreach (object fo in solid.Faces)
                        {
                            Face face = fo as Face;
                            if (face == null) continue;
                            ElementId mid = null;
                            try { mid = face.MaterialElementId; }
                            catch { }
                            Mesh m = null;
                            try { m = face.Triangulate(); }
                            catch { }
                            AddMesh(doc, m, RevitCompat.Real(mid) && RevitCompat.Value(mid) > 0 ? mid : def, parts);
                        }
                    continue;
                }
                GeometryInstance gi = go as GeometryInstance;
                if (gi != null) { Walk(doc, gi.GetInstanceGeometry(), def, parts, depth + 1); continue; }
                Mesh om = go as Mesh;
                if (om != null)
                {
                    ElementId mid = null;
                    try { mid = om.MaterialElementId; }
                    catch { }
                    AddMesh(doc, om, RevitCompat.Real(mid) && RevitCompat.Value(mid) > 0 ? mid : def, parts);
                    continue;
                }
                GeometryElement sub = go as GeometryElement;
                if (sub != null) Walk(doc, sub, def, parts, depth + 1);
            }
        }

        /// <summary>
        /// Turns a mesh into one part with three unshared vertices per triangle, so P holds 9
        /// values and F 3 indexes per triangle, with F simply counting 0, 1, 2 and on. If the
        /// material cannot be read, the part stays grey 190, fully opaque, and named Default.
        /// </summary>
        private static void AddMesh(Document doc, Mesh m, ElementId mid, List<Part> parts)
        {
            if (m == null || m.NumTriangles == 0) return;
            int r = 190, g = 190, b = 190, a = 255;
            string name = "Default";
            TextureKit.Tex tex = null;
            try
            {
                Material mat = (mid != null && RevitCompat.Value(mid) > 0) ? doc.GetElement(mid) as Material : null;
                if (mat != null)
                {
                    name = mat.Name;
                    tex = TexOf(doc, "", mid);
                    Color c = mat.Color;
                    if (c != null && c.IsValid) { r = c.Red; g = c.Green; b = c.Blue; }
                    // Revit transparency 0-100 is clamped and inverted into alpha: 40 gives
                    // round(255 x 0.6) = 153.
                    int tr = Math.Max(0, Math.Min(100, mat.Transparency));
                    a = (int)Math.Round(255.0 * (1.0 - tr / 100.0));
                }
            }
            catch { }
            int n = m.NumTriangles;
            double[] P = new double[n * 3 * 3];
            int[] F = new int[n * 3];
            for (int t = 0; t < n; t++)
            {
                MeshTriangle tri = m.get_Triangle(t);
                for (int v = 0; v < 3; v++)
                {
                    XYZ p = tri.get_Vertex(v);
                    P[t * 9 + v * 3] = p.X;
                    P[t * 9 + v * 3 + 1] = p.Y;
                    P[t * 9 + v * 3 + 2] = p.Z;
                    F[t * 3 + v] = t * 3 + v;
                }
            }
            parts.Add(new Part { Mat = MatIndex(name, r, g, b, a, tex), P = P, F = F });
        }

        /// <summary>
        /// Builds 'Family - Type' for family instances, otherwise the type name or element name,
        /// otherwise the category name, and always appends ' [id]'. An error while reading names
        /// falls through to the category.
        /// </summary>
        private static string Label(Element el)
        {
            string n = "";
            try
            {
                FamilyInstance fi = el as FamilyInstance;
                if (fi != null && fi.Symbol != null && fi.Symbol.Family != null) n = fi.Symbol.Family.Name + " - " + fi.Symbol.Name;
                else
                {
                    ElementType t = el.Document.GetElement(el.GetTypeId()) as ElementType;
                    n = t != null ? t.Name : el.Name;
                }
            }
            catch { }
            if (string.IsNullOrEmpty(n)) n = el.Category != null ? el.Category.Name : "Element";
            return n + " [" + RevitCompat.Value(el.Id).ToString(IC) + "]";
        }

        // ------------------------------------------------------------------
        // exporter: Revit walks the capture and reports geometry back one
        // callback at a time. Instances are tracked in OnInstanceBegin and
        // sent once as a definition, exactly like components.
        // ------------------------------------------------------------------
        private class ExportContext : IExportContext
        {
            /// <summary>
            /// Results holds a block for each reread element; Seen holds every wanted element key,
            /// reread or not.
            /// </summary>
            public readonly Dictionary<string, Block> Results = new Dictionary<string, Block>();
            public readonly HashSet<string> Seen = new HashSet<string>();

            /// <summary>
            /// world accumulates transforms from the capture root through links and instances.
            /// local does the same, but restarts at identity at the current element's root
            /// instance.
            /// </summary>
            private readonly Stack<Transform> world = new Stack<Transform>();
            private readonly Stack<Transform> local = new Stack<Transform>();
            /// <summary>
            /// docs and prefix track which document and key prefix apply: the host with an empty
            /// prefix, or the linked model being read.
            /// </summary>
            private readonly Stack<Document> docs = new Stack<Document>();
            private readonly Stack<string> prefix = new Stack<string>();
            private readonly Document host;
            private readonly bool busy;
            private readonly int total;

            private string key;         // element being read (null = skip it)
            private Element el;
            private int depth;          // instance depth inside the element
            private int tops;           // times its own root instance appeared
            private bool outside;       // any geometry at its own root level
            private Transform topT;      // the root instance's placement
            private List<Part> wparts, lparts;
            private int mat;
            private int count;

            public ExportContext(Document doc, bool busy, int total) { host = doc; this.busy = busy; this.total = total; }

            public bool Start() { world.Push(Transform.Identity); docs.Push(host); prefix.Push(""); return true; }
            public void Finish() { }
            public bool IsCanceled() { return false; }

            public RenderNodeAction OnViewBegin(ViewNode node)
            {
                // ask for the finest level of detail where the node allows it
                try
                {
                    PropertyInfo lp = node.GetType().GetProperty("LevelOfDetail");
                    if (lp != null && lp.CanWrite) lp.SetValue(node, 6, null);
                }
                catch { }
                return RenderNodeAction.Proceed;
            }

            public void OnViewEnd(ElementId elementId) { }

            /// <summary>
            /// Decides whether each element is read. Unwanted elements are skipped without being
            /// marked seen, and unchanged ones are marked seen but skipped. For the rest, the
            /// per-element state is reset.
            /// </summary>
            public RenderNodeAction OnElementBegin(ElementId id)
            {
                Document d = docs.Peek();
                Element e = null;
                try { e = d.GetElement(id); }
                catch { }
                if (!Wanted(e)) return RenderNodeAction.Skip;

                key = prefix.Peek() + RevitCompat.Value(id).ToString(IC);
                Seen.Add(key);
                if (busy && (++count % 200) == 0)
                    Busy.Step("Pelvatra Connect: reading the model  " + count + (total > 0 ? " / " + total : ""));
                if (Unchanged(key)) { key = null; return RenderNodeAction.Skip; }

                el = e; depth = 0; tops = 0; outside = false; topT = null;
                wparts = new List<Part>();
                lparts = new List<Part>();
                // Stays -1 until OnMaterial reports a material.
                mat = -1;
                return RenderNodeAction.Proceed;
            }

            public void OnElementEnd(ElementId id)
            {
                // key is null for skipped elements, so nothing is built for them.
                if (key == null || el == null) return;
                try
                {
                    // an element made of exactly one instance and nothing outside
                    // it is sent as a definition; anything else goes into the world
                    Block b = Make(docs.Peek(), el, key, wparts,
                        (tops == 1 && !outside && lparts.Count > 0) ? lparts : null, topT);
                    if (b != null) Results[key] = b;
                }
                catch (Exception ex) { Log.Write("connect element " + key + ": " + ex.Message); }
                // Cleared so that callbacks arriving after the element ends are ignored.
                key = null; el = null;
            }

            /// <summary>
            /// The world transform is always pushed, since OnInstanceEnd always pops it; local
            /// tracking happens only inside an element being read.
            /// </summary>
            public RenderNodeAction OnInstanceBegin(InstanceNode node)
            {
                Transform t = node.GetTransform();
                world.Push(world.Peek().Multiply(t));
                if (key != null)
                {
                    // A root instance starts local space fresh and records its own node transform
                    // as the placement, while nested instances compose onto their parent. tops
                    // counts root instances, so an element with two separate root instances is not
                    // treated as one definition.
                    if (depth == 0) { tops++; topT = t; local.Push(Transform.Identity); }
                    else local.Push(local.Peek().Multiply(t));
                    depth++;
                }
                return RenderNodeAction.Proceed;
            }

            public void OnInstanceEnd(InstanceNode node)
            {
                world.Pop();
                // The depth check matches the pushes above: local is popped only for instances
                // that pushed onto it.
                if (key != null && depth > 0) { depth--; local.Pop(); }
            }

            /// <summary>
            /// Enters a linked model: its geometry is placed by the link transform, lookups use the
            /// link's document, and keys get a prefix. If the link's document cannot be read, the
            /// whole link is skipped.
            /// </summary>
            public RenderNodeAction OnLinkBegin(LinkNode node)
            {
                // linked models are read too, without touching them - they
                // stay wherever they are.
                Document ld = null;
                try
                {
                    System.Reflection.MethodInfo m = node.GetType().GetMethod("GetDocument", Type.EmptyTypes);
                    if (m != null) ld = m.Invoke(node, null) as Document;
                }
                catch { }
                if (ld == null) return RenderNodeAction.Skip;
                world.Push(world.Peek().Multiply(node.GetTransform()));
                docs.Push(ld);
                Transform lt = world.Peek();
                StringBuilder ls = new StringBuilder(ld.Title ?? "link").Append('|').Append(ld.PathName);
                foreach (XYZ v in new[] { lt.Origin, lt.BasisX, lt.BasisY, lt.BasisZ })
                    Num(Num(Num(ls.Append('|'), v.X).Append(','), v.Y).Append(','), v.Z);
                // The prefix hashes title, path and the rounded link placement. Two placements of
                // the same link, or equal element ids in different links, therefore get distinct
                // keys. Keys starting with L are what Unchanged treats as linked.
                prefix.Push("L" + Fnv(ls.ToString()).Substring(0, 6) + "_");
                return RenderNodeAction.Proceed;
            }

            public void OnLinkEnd(LinkNode node)
            {
                // The count check keeps the host's entries in place on all three stacks.
                if (docs.Count > 1) { docs.Pop(); prefix.Pop(); world.Pop(); }
            }
            public RenderNodeAction OnFaceBegin(FaceNode node) { return RenderNodeAction.Proceed; }
            public void OnFaceEnd(FaceNode node) { }
            public void OnRPC(RPCNode node) { }
            public void OnLight(LightNode node) { }

            /// <summary>
            /// Sets the current material number for the polymeshes that follow. Colour defaults to
            /// grey 190, and transparency 0-1 becomes alpha, so 0.25 gives round(191.25) = 191. The
            /// name and texture come from the document on top of docs, and the link prefix keeps
            /// link materials apart in the texture cache.
            /// </summary>
            public void OnMaterial(MaterialNode node)
            {
                // Revit hands over the colour, the transparency and the
                // material itself.
                if (key == null) return;
                try
                {
                    Color c = node.Color;
                    int r = 190, g = 190, b = 190;
                    if (c != null && c.IsValid) { r = c.Red; g = c.Green; b = c.Blue; }
                    int a = (int)Math.Round(255.0 * (1.0 - Math.Max(0, Math.Min(1, node.Transparency))));
                    string name = "Default";
                    TextureKit.Tex tex = null;
                    try
                    {
                        Material m = RevitCompat.Real(node.MaterialId) ? docs.Peek().GetElement(node.MaterialId) as Material : null;
                        if (m != null) { name = m.Name; tex = TexOf(docs.Peek(), prefix.Peek(), node.MaterialId); }
                    }
                    catch { }
                    mat = MatIndex(name, r, g, b, a, tex);
                }
                catch { mat = -1; }
            }

            /// <summary>
            /// Inside an instance, each polymesh is added twice, sharing one index array: in world
            /// coordinates for a plain element, and in root-instance coordinates for a definition.
            /// Geometry outside any instance sets outside, which rules out sending the element as a
            /// definition.
            /// </summary>
            public void OnPolymesh(PolymeshTopology node)
            {
                if (key == null) return;
                IList<XYZ> pts = node.GetPoints();
                IList<PolymeshFacet> facets = node.GetFacets();
                if (pts == null || facets == null || facets.Count == 0) return;
                int[] f = new int[facets.Count * 3];
                for (int i = 0; i < facets.Count; i++)
                {
                    PolymeshFacet x = facets[i];
                    f[i * 3] = x.V1; f[i * 3 + 1] = x.V2; f[i * 3 + 2] = x.V3;
                }
                double[] p;
                Transform wt = world.Peek();
                p = new double[pts.Count * 3];
                for (int i = 0; i < pts.Count; i++) { XYZ q = wt.OfPoint(pts[i]); p[i * 3] = q.X; p[i * 3 + 1] = q.Y; p[i * 3 + 2] = q.Z; }
                wparts.Add(new Part { Mat = mat, P = p, F = f });
                if (depth > 0)
                {
                    Transform lt = local.Peek();
                    double[] lp = new double[pts.Count * 3];
                    for (int i = 0; i < pts.Count; i++) { XYZ q = lt.OfPoint(pts[i]); lp[i * 3] = q.X; lp[i * 3 + 1] = q.Y; lp[i * 3 + 2] = q.Z; }
                    lparts.Add(new Part { Mat = mat, P = lp, F = f });
                }
                else outside = true;
            }
        }

        /// <summary>
        /// Replaces characters that would break the line-based, '|' separated formats or the quoted
        /// MaxScript strings, then trims; null gives an empty string.
        /// </summary>
        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Replace("\"", "'").Replace("\\", "/").Trim();
        }

        // --------------------------------------------------------------
        // writing: a text file for SketchUp and a MaxScript file for 3ds Max,
        // each as a full snapshot and, when possible, a delta.
        // --------------------------------------------------------------
        private static void SuParts(StringBuilder sb, Part[] parts)
        {
            // Writes each part as 'P mat vertexCount x y z ...' followed by a Q line of indexes,
            // three per triangle.
            foreach (Part p in parts)
            {
                sb.Append("P ").Append(p.Mat).Append(' ').Append(p.P.Length / 3);
                foreach (double x in p.P) Num(sb.Append(' '), x);
                sb.Append("\nQ");
                foreach (int i in p.F) sb.Append(' ').Append(i);
                sb.Append('\n');
            }
        }

        /// <summary>
        /// Formats an element for the SketchUp file once and keeps the result on the block. The
        /// text is an 'E key hash layer|name' line, then either an 'I def' line with the twelve
        /// transform values or the parts.
        /// </summary>
        private static string SuBlock(Block b)
        {
            if (b.Su != null) return b.Su;
            StringBuilder sb = new StringBuilder();
            sb.Append("E ").Append(b.Key).Append(' ').Append(b.Hash).Append(' ')
              .Append(b.Layer).Append('|').Append(b.Name).Append('\n');
            if (b.Def != null)
            {
                sb.Append("I ").Append(b.Def);
                foreach (double x in b.Tm) Num(sb.Append(' '), x);
                sb.Append('\n');
            }
            else SuParts(sb, b.Parts);
            return b.Su = sb.ToString();
        }

        /// <summary>
        /// Formats a definition as a 'C key name' line followed by its parts; both defs and
        /// defNames must hold k.
        /// </summary>
        private static string SuDef(string k)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("C ").Append(k).Append(' ').Append(defNames[k]).Append('\n');
            SuParts(sb, defs[k]);
            return sb.ToString();
        }

        /// <summary>
        /// Writes three MaxScript arrays. The first lists the vertices of all parts as one point
        /// list. The second holds faces, with indexes shifted by the vertex count of earlier parts
        /// and made 1-based, and the third a per-face material id of Mat + 2. Example: after a
        /// first part of 3 vertices, the second part's face 0,1,2 becomes [4,5,6]; Mat -1 becomes 1
        /// and Mat 0 becomes 2.
        /// </summary>
        private static void MaxMesh(StringBuilder sb, Part[] parts)
        {
            sb.Append("#(");
            int np = 0;
            foreach (Part p in parts)
                for (int i = 0; i < p.P.Length; i += 3)
                {
                    if (np++ > 0) sb.Append(',');
                    Num(Num(Num(sb.Append('['), p.P[i]).Append(','), p.P[i + 1]).Append(','), p.P[i + 2]).Append(']');
                }
            sb.Append(") #(");
            int off = 0, nt = 0;
            foreach (Part p in parts)
            {
                for (int i = 0; i < p.F.Length; i += 3)
                {
                    if (nt++ > 0) sb.Append(',');
                    sb.Append('[').Append(p.F[i] + off + 1).Append(',').Append(p.F[i + 1] + off + 1).Append(',').Append(p.F[i + 2] + off + 1).Append(']');
                }
                off += p.P.Length / 3;
            }
            sb.Append(") #(");
            nt = 0;
            foreach (Part p in parts)
            {
                for (int i = 0; i < p.F.Length; i += 3)
                {
                    if (nt++ > 0) sb.Append(',');
                    sb.Append(p.Mat + 2);
                }
            }
            sb.Append(')');
        }

        /// <summary>
        /// Formats an element as a call to the receiving script: an instance call with the
        /// definition key and a matrix3, or an element call with its mesh arrays. The result is
        /// cached on the block, as in SuBlock.
        /// </summary>
        private static string MaxBlock(Block b)
        {
            if (b.Max != null) return b.Max;
            StringBuilder sb = new StringBuilder();
            if (b.Def != null)
            {
                sb.Append("PelvatraConnect_Inst \"").Append(b.Key).Append("\" \"").Append(b.Hash).Append("\" \"")
                  .Append(b.Layer).Append("\" \"").Append(b.Name).Append("\" \"").Append(b.Def).Append("\" (matrix3 ");
                double[] t = b.Tm;
                // matrix3 takes four rows, BasisX, BasisY, BasisZ and Origin, which are the
                // columns of the row-major Tm.
                Num(Num(Num(sb.Append('['), t[0]).Append(','), t[4]).Append(','), t[8]).Append("] ");
                Num(Num(Num(sb.Append('['), t[1]).Append(','), t[5]).Append(','), t[9]).Append("] ");
                Num(Num(Num(sb.Append('['), t[2]).Append(','), t[6]).Append(','), t[10]).Append("] ");
                Num(Num(Num(sb.Append('['), t[3]).Append(','), t[7]).Append(','), t[11]).Append("])\n");
            }
            else
            {
                sb.Append("PelvatraConnect_El \"").Append(b.Key).Append("\" \"").Append(b.Hash).Append("\" \"")
                  .Append(b.Layer).Append("\" \"").Append(b.Name).Append("\" ");
                MaxMesh(sb, b.Parts);
                sb.Append('\n');
            }
            return b.Max = sb.ToString();
        }

        private static string MaxDef(string k)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("PelvatraConnect_Def \"").Append(k).Append("\" \"").Append(defNames[k]).Append("\" ");
            MaxMesh(sb, defs[k]);
            return sb.Append('\n').ToString();
        }

        /// <summary>
        /// Opens a Max script with the document key and title, a delta flag, and the whole material
        /// table. Each material is a nested array of colour, alpha and name, plus a verbatim
        /// texture path and size for textured ones, listed in material-number order.
        /// </summary>
        private static string MaxBegin(bool delta)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("PelvatraConnect_Begin \"").Append(docKey).Append("\" \"").Append(Clean(docTitle))
              .Append("\" ").Append(delta ? "true" : "false").Append(" #(");
            for (int i = 0; i < matRgba.Count; i++)
            {
                if (i > 0) sb.Append(',');
                int[] c = matRgba[i];
                sb.Append("#([").Append(c[0]).Append(',').Append(c[1]).Append(',').Append(c[2]).Append("],")
                  .Append(c[3]).Append(",\"").Append(matNames[i]).Append('"');
                TextureKit.Tex t = matTex[i];
                if (t != null) Num(Num(sb.Append(",@\"").Append(t.Path).Append("\","), t.W).Append(','), t.H);
                sb.Append(')');
            }
            return sb.Append(")\n").ToString();
        }

        /// <summary>
        /// Writes the delta on the calling thread, formats the full snapshot there too, then hands
        /// the snapshot writing to the thread pool. Deltas are written only when something was
        /// already sent in this session. A delta starts with the material header and names the
        /// previous stamp as BASE. It then holds the definitions used by changed instances, the
        /// changed blocks and the removed keys.
        /// </summary>
        private static void Write(List<Block> changed, List<string> removed, bool first)
        {
            Directory.CreateDirectory(Folder);
            // The stamp names this push's files; prev is the stamp its delta builds on.
            string seq = DateTime.UtcNow.Ticks.ToString(IC);
            string prev = lastSeq;
            lastSeq = seq;
            UTF8Encoding utf8 = new UTF8Encoding(false);

            // The header repeats the whole material table, so each file can be read on its own.
            string head = "PELVATRA 2\nDOC " + docKey + " " + Clean(docTitle) + "\n" + string.Join("\n", matLines) + "\n";

            string suDelta = null, maxDelta = null;
            if (!first && prev != "")
            {
                // Definition bodies are resent with every changed instance that uses them, even
                // when the receiver already holds them.
                HashSet<string> defd = new HashSet<string>(changed.Where(b => b.Def != null).Select(b => b.Def));
                if (ToSketchUp)
                {
                    suDelta = "su_" + seq + "_d.txt";
                    using (StreamWriter w = new StreamWriter(Path.Combine(Folder, suDelta), false, utf8))
                    {
                        w.Write(head);
                        w.Write("BASE " + prev + "\n");
                        foreach (string k in defd) w.Write(SuDef(k));
                        foreach (Block b in changed) w.Write(SuBlock(b));
                        foreach (string k in removed) w.Write("X " + k + "\n");
                    }
                }
                if (ToMax)
                {
                    maxDelta = "max_" + seq + "_d.ms";
                    using (StreamWriter w = new StreamWriter(Path.Combine(Folder, maxDelta), false, utf8))
                    {
                        w.Write(MaxBegin(true));
                        foreach (string k in defd) w.Write(MaxDef(k));
                        foreach (Block b in changed) w.Write(MaxBlock(b));
                        foreach (string k in removed) w.Write("PelvatraConnect_Del \"" + k + "\"\n");
                        w.Write("PelvatraConnect_End()\n");
                    }
                }
            }

            // the full world always: a client that missed a file recovers by
            // simply picking this up.
            List<Block> all = cache.Values.ToList();
            // Each definition used by at least one cached element, listed once.
            List<string> keys = all.Where(b => b.Def != null).Select(b => b.Def).Distinct().ToList();
            // every element is formatted here; the files are written on the
            // thread pool.
            bool su = ToSketchUp, mx = ToMax;
            // Everything that reads shared state is done before queueing: formatting fills Su and
            // Max on the blocks, and the head captures the material table, which the next push may
            // clear.
            string maxHead = MaxBegin(false);
            foreach (Block b in all) { if (su) SuBlock(b); if (mx) MaxBlock(b); }
            Dictionary<string, string> suDefText = su ? keys.ToDictionary(k => k, k => SuDef(k)) : null;
            Dictionary<string, string> maxDefText = mx ? keys.ToDictionary(k => k, k => MaxDef(k)) : null;

            // The worker only reads prepared strings and local copies.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (writeGate) try
                    {
                        List<string> layers = new List<string>();
                        if (su)
                        {
                            string name = "su_" + seq + ".txt";
                            using (StreamWriter w = new StreamWriter(Path.Combine(Folder, name), false, utf8))
                            {
                                w.Write(head);
                                foreach (string t in suDefText.Values) w.Write(t);
                                foreach (Block b in all) w.Write(b.Su);
                            }
                            // Tab-separated state line: app, stamp, snapshot file, delta file
                            // (empty when there is none) and the stamp the delta builds on.
                            layers.Add("sketchup\t" + seq + "\t" + name + "\t" + suDelta + "\t" + prev);
                        }
                        if (mx)
                        {
                            string name = "max_" + seq + ".ms";
                            using (StreamWriter w = new StreamWriter(Path.Combine(Folder, name), false, utf8))
                            {
                                w.Write(maxHead);
                                foreach (string t in maxDefText.Values) w.Write(t);
                                foreach (Block b in all) w.Write(b.Max);
                                w.Write("PelvatraConnect_End()\n");
                            }
                            layers.Add("max\t" + seq + "\t" + name + "\t" + maxDelta + "\t" + prev);
                        }
                        // A slower worker from an older push must not overwrite a newer state, so
                        // state.txt is published only while this stamp is still the latest.
                        if (seq == lastSeq)
                        {
                            string tmp = Path.Combine(Folder, "state.tmp"), fin = Path.Combine(Folder, "state.txt");
                            // The state is written to a temporary file and then moved into place,
                            // so readers never see a partly written state file.
                            File.WriteAllText(tmp, string.Join("\n", layers) + "\n", utf8);
                            if (File.Exists(fin)) File.Delete(fin);
                            File.Move(tmp, fin);
                            foreach (string pre in new[] { "su_", "max_" })
                                try
                                {
                                    // For each prefix, the six names that sort last are kept,
                                    // snapshots and deltas together, and the rest are deleted;
                                    // failures are ignored.
                                    foreach (string f in Directory.GetFiles(Folder, pre + "*").OrderByDescending(x => x).Skip(6))
                                        try { File.Delete(f); } catch { }
                                }
                                catch { }
                        }
                    }
                    catch (Exception e) { Log.Write("connect write: " + e.Message); }
            });
        }

        // ------------------------------------------------------------------
        // installing: embedded plugins written into whatever SketchUp /
        // 3ds Max is installed; InstallQuietly keeps them current.
        // ------------------------------------------------------------------
        public class AppInfo
        {
            public string Name;
            public string Version;      // newest installed, e.g. "2026"
            public string Exe;          // newest installed exe
            /// <summary>
            /// Whether a process with the app's executable name was running at search time.
            /// </summary>
            public bool Running;
            /// <summary>
            /// True when a plugin file was written because it was missing or its text differed.
            /// </summary>
            public bool NewlyInstalled;
            /// <summary>
            /// One entry per version the plugin was installed for.
            /// </summary>
            public List<string> Installed = new List<string>();
        }

        /// <summary>
        /// Reads an embedded text resource as UTF-8.
        /// </summary>
        private static string Res(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
        }

        /// <summary>
        /// Subfolders matching the pattern, or none when the folder is missing or cannot be listed.
        /// </summary>
        private static IEnumerable<string> Dirs(string path, string pattern)
        {
            try { return Directory.Exists(path) ? Directory.GetDirectories(path, pattern) : new string[0]; }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark and returns true only when the file was missing
        /// or its text differed; a file that cannot be read is rewritten.
        /// </summary>
        private static bool WriteIfChanged(string path, string text)
        {
            try { if (File.Exists(path) && File.ReadAllText(path) == text) return false; }
            catch { }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return true;
        }

        /// <summary>
        /// The first four-digit group starting with 20 in the last path segment, or an empty
        /// string.
        /// </summary>
        private static string Year(string dir)
        {
            Match m = Regex.Match(Path.GetFileName(dir), @"20\d\d");
            return m.Success ? m.Value : "";
        }

        /// <summary>
        /// Gathers SketchUp installs from Program Files folders and from registry entries, which
        /// pass location and year together as 'dir|year'. The newest year with an existing
        /// executable becomes Exe and Version. Years are four-digit strings, so ordinal comparison
        /// orders them numerically. Versions that only have a user folder under AppData are added
        /// too, so the plugin is installed for them as well.
        /// </summary>
        public static AppInfo FindSketchUp(bool install)
        {
            AppInfo info = new AppInfo { Name = "SketchUp" };
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            List<string> versions = new List<string>();
            List<string> exes = new List<string>(Dirs(Path.Combine(pf, "SketchUp"), "SketchUp 20*"));
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                          Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\SketchUp"))
                    if (k != null)
                        foreach (string sub in k.GetSubKeyNames())
                            using (Microsoft.Win32.RegistryKey s = k.OpenSubKey(sub))
                            {
                                string loc = s == null ? null : s.GetValue("InstallLocation") as string;
                                // For registry entries, the year comes from the subkey name rather
                                // than from the install path.
                                if (!string.IsNullOrEmpty(loc) && Year(sub) != "") exes.Add(loc.TrimEnd('\\') + "|" + Year(sub));
                            }
            }
            catch { }
            foreach (string root in exes)
            {
                string dir = root, yr = null;
                int bar = root.IndexOf('|');
                if (bar > 0) { dir = root.Substring(0, bar); yr = root.Substring(bar + 1); } else yr = Year(dir);
                if (yr == "") continue;
                // Both the folder itself and a nested SketchUp folder are tried for the
                // executable.
                string exe = new[] { Path.Combine(dir, "SketchUp.exe"), Path.Combine(dir, "SketchUp", "SketchUp.exe") }
                    .FirstOrDefault(File.Exists);
                if (exe == null) continue;
                if (!versions.Contains(yr)) versions.Add(yr);
                if (info.Exe == null || string.CompareOrdinal(yr, info.Version) > 0) { info.Exe = exe; info.Version = yr; }
            }
            string dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SketchUp");
            foreach (string d in Dirs(dest, "SketchUp 20*"))
            {
                string yr = Year(d);
                if (yr != "" && !versions.Contains(yr)) versions.Add(yr);
            }
            try { info.Running = Process.GetProcessesByName("SketchUp").Length > 0; } catch { }
            if (install && versions.Count > 0)
            {
                string plugin = Res("Pelvatra.connect.rb");
                foreach (string yr in versions)
                {
                    // The plugin goes into the per-user Plugins folder of each version found, and
                    // is written only when its text differs.
                    string target = Path.Combine(dest, "SketchUp " + yr, "SketchUp", "Plugins", "pelvatra_connect.rb");
                    try
                    {
                        if (WriteIfChanged(target, plugin)) info.NewlyInstalled = true;
                        // toolbar buttons: live 16/32 and push-once 16/32
                        string img = Path.Combine(Path.GetDirectoryName(target), "pelvatra_connect");
                        Directory.CreateDirectory(img);
                        // Toolbar images are copied from resources only when missing; a resource
                        // that does not exist is skipped.
                        foreach (string[] pr in new[] { new[] { "send16.png", "Pelvatra.connectpush16.png" }, new[] { "send32.png", "Pelvatra.connectpush32.png" }, new[] { "live16.png", "Pelvatra.connect16.png" }, new[] { "live32.png", "Pelvatra.connect32.png" } })
                            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(pr[1]))
                                if (s != null && !File.Exists(Path.Combine(img, pr[0])))
                                    using (FileStream f = File.Create(Path.Combine(img, pr[0]))) s.CopyTo(f);
                        info.Installed.Add("SketchUp " + yr);
                    }
                    catch (Exception e) { Log.Write("connect SketchUp " + yr + ": " + e.Message); }
                }
            }
            // When no executable was found, the newest version seen in user folders is reported.
            if (info.Version == null && versions.Count > 0) info.Version = versions.Max();
            return info;
        }

        /// <summary>
        /// Runs the same search for 3ds Max: Program Files folders holding the executable, plus
        /// per-user data folders named 'year - 64bit'. The startup script is written into every
        /// language folder that has a scripts folder, or into ENU when none does.
        /// </summary>
        public static AppInfo FindMax(bool install)
        {
            AppInfo info = new AppInfo { Name = "3ds Max" };
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            List<string> versions = new List<string>();
            foreach (string d in Dirs(Path.Combine(pf, "Autodesk"), "3ds Max 20*"))
            {
                string exe = Path.Combine(d, "3dsmax.exe");
                if (!File.Exists(exe)) continue;
                string yr = Year(d);
                versions.Add(yr);
                if (info.Exe == null || string.CompareOrdinal(yr, info.Version) > 0) { info.Exe = exe; info.Version = yr; }
            }
            string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string root = Path.Combine(localData, "Autodesk", "3dsMax");
            foreach (string d in Dirs(root, "20* - 64bit"))
            {
                string yr = Year(d);
                if (yr != "" && !versions.Contains(yr)) versions.Add(yr);
            }
            try { info.Running = Process.GetProcessesByName("3dsmax").Length > 0; } catch { }
            if (install && versions.Count > 0)
            {
                string script = Res("Pelvatra.connect.ms");
                foreach (string yr in versions)
                {
                    string dir = Path.Combine(root, yr + " - 64bit");
                    List<string> langs = Dirs(dir, "*").Where(x => Directory.Exists(Path.Combine(x, "scripts"))).ToList();
                    if (langs.Count == 0) langs.Add(Path.Combine(dir, "ENU"));
                    foreach (string lang in langs)
                    {
                        try
                        {
                            if (WriteIfChanged(Path.Combine(lang, "scripts", "startup", "pelvatra_connect.ms"), script)) info.NewlyInstalled = true;
                        }
                        catch (Exception e) { Log.Write("connect 3ds Max " + yr + ": " + e.Message); }
                    }
                    // The version is listed as installed once its folders were tried, even if a
                    // write failed and was logged.
                    info.Installed.Add("3ds Max " + yr);
                }
            }
            if (info.Version == null && versions.Count > 0) info.Version = versions.Max();
            return info;
        }

        /// <summary>Keep every installed plugin on the current version.</summary>
        public static void InstallQuietly()
        {
            // Runs both searches with installation on a pool thread, each guarded so that one app
            // failing does not stop the other.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { FindSketchUp(true); } catch (Exception e) { Log.Write("connect install SketchUp: " + e.Message); }
                try { FindMax(true); } catch (Exception e) { Log.Write("connect install 3ds Max: " + e.Message); }
            });
        }

        /// <summary>
        /// True when the app's alive file holds a Unix time less than 15 seconds old and its third
        /// tab-separated field is 3. A missing file, a short line or a read error all mean not
        /// listening.
        /// </summary>
        public static bool Listening(AppInfo a)
        {
            // the app's alive file must be heartbeat-fresh and report the
            // receiver version.
            try
            {
                string af = Path.Combine(Folder, a.Name == "SketchUp" ? "alive_sketchup.txt" : "alive_max.txt");
                if (!File.Exists(af)) return false;
                string[] f = File.ReadAllText(af).Trim().Split(new[] { '\t' });
                long t;
                if (!long.TryParse(f[0].Trim(), out t)) return false;
                return DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t < 15
                    && f.Length >= 3 && f[2].Trim() == "3";
            }
            catch { return false; }
        }

        /// <summary>The one line that loads the plugin in this app.</summary>
        public static string LoadLine(AppInfo a)
        {
            // Starts from the newest installed version, then prefers the year found in the running
            // process's folder or its parent, so the line matches the instance actually open.
            // Reading another process's module can throw, and then the installed version is kept.
            string yr = a.Version;
            try
            {
                Process[] rp = Process.GetProcessesByName(a.Name == "SketchUp" ? "SketchUp" : "3dsmax");
                if (rp.Length > 0)
                {
                    string y = Year(Path.GetDirectoryName(rp[0].MainModule.FileName));
                    if (y == "") y = Year(Path.GetDirectoryName(Path.GetDirectoryName(rp[0].MainModule.FileName)));
                    if (y != "") yr = y;
                }
            }
            catch { }
            if (a.Name == "SketchUp")
            {
                string t = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SketchUp", "SketchUp " + yr, "SketchUp", "Plugins", "pelvatra_connect.rb");
                // Backslashes are turned into forward slashes, which Ruby accepts for Windows
                // paths.
                return "load '" + t.Replace('\\', '/') + "'";
            }
            else
            {
                string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string maxRoot = Path.Combine(localData, "Autodesk", "3dsMax", yr + " - 64bit");
                // Uses the first language folder that already holds the script, otherwise the ENU
                // path.
                string ms = Dirs(maxRoot, "*").Select(d => Path.Combine(d, "scripts", "startup", "pelvatra_connect.ms")).FirstOrDefault(File.Exists);
                if (ms == null) ms = Path.Combine(maxRoot, "ENU", "scripts", "startup", "pelvatra_connect.ms");
                // The @ prefix makes a MaxScript verbatim string, so the backslashes in the path
                // stay as they are.
                return "fileIn @\"" + ms + "\"";
            }
        }

        public static bool Launch(AppInfo a)
        {
            // Nothing is started when the app is already running or no executable was found; start
            // errors are logged and reported as false.
            if (a == null || a.Running || string.IsNullOrEmpty(a.Exe)) return false;
            try { Process.Start(new ProcessStartInfo(a.Exe) { UseShellExecute = true }); return true; }
            catch (Exception e) { Log.Write("connect launch " + a.Name + ": " + e.Message); return false; }
        }
    }
}
