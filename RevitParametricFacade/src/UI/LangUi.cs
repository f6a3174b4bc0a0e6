/*
 * Two UI helpers for the add-in: a single-slot background cache for slow preview builds, and a
 * translation layer for Windows Forms dialogs. LiveCache lets a paint handler ask for a result by
 * key and wait briefly. If the wait runs out, it falls back to the last finished result while one
 * worker thread builds the newest request, then triggers a redraw when done. Loc picks the
 * language from a saved file or the host's Language property, loads embedded and on-disk tables,
 * and translates strings through T. Untranslated strings from the shipped English inventory are
 * fetched in batches on a background thread, cached to disk and re-applied on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Runs a potentially slow preview job off the UI thread. The caller asks with a short wait;
    /// when a result does not arrive in time the control paints its previous picture and asks to be
    /// redrawn when the new one lands. Only the newest request is kept, so scrubbing a slider never
    /// queues up a backlog.
    /// </summary>
    /// <remarks>
    /// The worker thread has a 64 MB stack for deeply nested preview construction.
    /// </remarks>
    public sealed class LiveCache<T> where T : class
    {
        private readonly Control owner;
        private readonly Action redraw;
        private readonly object gate = new object();
        /// <summary>
        /// key/val is the last finished result; req/job is the newest requested one. The worker
        /// runs whenever req differs from key.
        /// </summary>
        private string key; private string req; private T val; private Func<T> job;
        /// <summary>
        /// gaveUp records that some caller timed out, so the worker must schedule a redraw when it
        /// publishes. stop is set once the owner is disposed.
        /// </summary>
        private bool stop; private bool gaveUp; private Thread th;

        public LiveCache(Control owner, Action redraw)
        {
            this.owner = owner; this.redraw = redraw;
            // Disposal wakes the worker so it sees stop and leaves its loop.
            owner.Disposed += delegate { lock (gate) { stop = true; Monitor.PulseAll(gate); } };
        }

        /// <summary>
        /// Returns at once on a hit. Otherwise it records the request, starts the worker on first
        /// use and waits up to waitMs for key k to be published. It returns val in every case,
        /// which after a timeout is the previous key's result or null, with updating set to true.
        /// </summary>
        public T Get(string k, Func<T> make, int waitMs, out bool updating)
        {
            lock (gate)
            {
                if (k == key && val != null) { updating = false; return val; }
                // Only the latest job is kept. Asking for B while A builds overwrites req, so A is
                // published and then B is built, and nothing between them is queued.
                if (req != k) { req = k; job = make; }
                if (th == null)
                {
                    th = new Thread(Work, 64 * 1024 * 1024) { IsBackground = true, Name = "Pelvatra preview" };
                    th.Start();
                }
                // Wakes the worker, which may be sleeping because req equaled key.
                Monitor.PulseAll(gate);
                // The deadline is fixed once so wakeups for other keys don't extend the total
                // wait. For example, with waitMs 50 and a wakeup at 20 ms, the next wait is only
                // the remaining 30.
                DateTime end = DateTime.UtcNow.AddMilliseconds(waitMs);
                while (key != k)
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    Monitor.Wait(gate, left);
                }
                updating = key != k;
                // Tells the worker that a caller painted a stale picture and needs a redraw.
                if (updating) gaveUp = true;
                return val;
            }
        }

        /// <summary>
        /// Sleeps until a request differs from the published key and runs the job outside the lock
        /// so Get callers aren't blocked. It then publishes the result under the lock and pulses
        /// waiting callers.
        /// </summary>
        private void Work()
        {
            while (true)
            {
                string id; Func<T> f;
                lock (gate)
                {
                    while (!stop && (req == null || req == key)) Monitor.Wait(gate);
                    if (stop) return;
                    id = req; f = job;
                }
                T v = null;
                // A throwing job publishes null for its key. Get then returns null for that key
                // without waiting, and the worker does not rerun it while req equals key.
                try { v = f(); }
                catch (Exception e) { Log.Write("Preview: " + e.Message); }
                bool redo;
                lock (gate)
                {
                    // gaveUp is consumed here, so one redraw covers any number of timed-out calls
                    // for this result.
                    key = id; val = v; redo = gaveUp; if (redo) gaveUp = false;
                    Monitor.PulseAll(gate);
                }
                if (redo)
                {
                    try
                    {
                        // BeginInvoke needs a window handle, so without one the redraw is skipped
                        // and the loop continues.
                        if (owner.IsDisposed || !owner.IsHandleCreated) continue;
                        // Marshals the redraw to the UI thread. The disposal check is repeated
                        // there because the control may be disposed before the delegate runs.
                        owner.BeginInvoke(new Action(delegate { if (!owner.IsDisposed) redraw(); }));
                    }
                    catch { }
                }
            }
        }
    }

    /// <summary>Interface translation and the UI language choice.</summary>
    public static class Loc
    {
        /// <summary>ISO code of the active language, "en" by default.</summary>
        public static string Code = "en";
        public static bool English { get { return Code == "en"; } }
        private static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelvatra"); } }
        /// <summary>
        /// Per-language cache of fetched translations under the application data folder, in lang,
        /// e.g. lang\de.json for Code "de".
        /// </summary>
        private static string CacheFile { get { return Path.Combine(Folder, "lang", Code + ".json"); } }

        /// <summary>
        /// Maps English text to translation and is replaced, not cleared, by SetLanguage. missing
        /// holds untranslated strings seen by T, and asked holds those already sent, so each is
        /// requested at most once per language.
        /// </summary>
        private static Dictionary<string, string> table = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly HashSet<string> missing = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> asked = new HashSet<string>(StringComparer.Ordinal);
        private static readonly object gate = new object();
        /// <summary>
        /// Allows only one translation request in flight at a time.
        /// </summary>
        private static bool fetching;

        /// <summary>Maps the language of the running Revit to our codes.</summary>
        public static string FromRevit(string revitLanguage)
        {
            // Matching uses prefixes of the lower-cased name, so "English (US)" gives "en". Null,
            // empty and unrecognized names fall back to "en". The traditional Chinese test must
            // precede the general Chinese one.
            string l = (revitLanguage ?? "").ToLowerInvariant();
            if (l.StartsWith("english") || l.Length == 0 || l == "unknown") return "en";
            if (l.StartsWith("german")) return "de";
            if (l.StartsWith("french")) return "fr";
            if (l.StartsWith("spanish")) return "es";
            if (l.StartsWith("italian")) return "it";
            if (l.StartsWith("brazilian") || l.StartsWith("portuguese")) return "pt";
            if (l.StartsWith("russian")) return "ru";
            if (l.StartsWith("polish")) return "pl";
            if (l.StartsWith("czech")) return "cs";
            if (l.StartsWith("hungarian")) return "hu";
            if (l.Contains("chinese") && l.Contains("trad")) return "zh-TW";
            if (l.Contains("chinese")) return "zh-CN";
            if (l.StartsWith("japanese")) return "ja";
            if (l.StartsWith("korean")) return "ko";
            if (l.StartsWith("dutch")) return "nl";
            if (l.StartsWith("turkish")) return "tr";
            if (l.StartsWith("arabic")) return "ar";
            return "en";
        }

        /// <summary>A saved language file wins over the Revit setting.</summary>
        public static void Init(object controlledApplication)
        {
            string rv = "";
            try
            {
                // Both UIControlledApplication and ControlledApplication expose Language.
                object o = controlledApplication;
                // Unwraps to ControlledApplication when that property exists, then reads Language
                // by reflection, so either application object can be passed as object.
                var p = o.GetType().GetProperty("ControlledApplication");
                if (p != null) o = p.GetValue(o, null);
                var lp = o.GetType().GetProperty("Language");
                if (lp != null) rv = Convert.ToString(lp.GetValue(o, null));
            }
            catch { }
            string code = FromRevit(rv);
            try
            {
                string f = Path.Combine(Folder, "language.txt");
                if (File.Exists(f))
                {
                    string saved = File.ReadAllText(f).Trim();
                    // Any saved text of two or more characters replaces the Revit-derived code. It
                    // is not checked against the codes FromRevit returns.
                    if (saved.Length >= 2) code = saved;
                }
            }
            catch { }
            SetLanguage(code);
            Log.Write("Language: Revit " + rv + " -> " + Code);
        }

        /// <summary>Installs a language. "en" resets to the built in strings.</summary>
        public static void SetLanguage(string code)
        {
            // Clearing missing and asked lets strings be requested again for the new language.
            Code = string.IsNullOrEmpty(code) ? "en" : code;
            table = new Dictionary<string, string>(StringComparer.Ordinal);
            missing.Clear();
            asked.Clear();
            if (English) return;
            try
            {
                // Embedded translations load first, and the disk cache is merged afterwards so
                // fetched entries override them key by key.
                using (System.IO.Stream s = typeof(Loc).Assembly.GetManifestResourceStream("Pelvatra.lang." + Code + ".json"))
                    if (s != null) using (var r = new StreamReader(s, Encoding.UTF8)) Merge(r.ReadToEnd());
            }
            catch { }
            // The string inventory bounds what may be requested from the cloud.
            try
            {
                known = new HashSet<string>(StringComparer.Ordinal);
                using (System.IO.Stream s = typeof(Loc).Assembly.GetManifestResourceStream("Pelvatra.lang.en.txt"))
                    if (s != null) using (var r = new StreamReader(s, Encoding.UTF8))
                        foreach (string ln in r.ReadToEnd().Split('\n'))
                        { string v = ln.Replace("\\n", "\n").Trim(); if (v.Length > 0) known.Add(v); }
            }
            catch { }
            try { if (File.Exists(CacheFile)) Merge(File.ReadAllText(CacheFile, Encoding.UTF8)); }
            catch { }
        }

        /// <summary>
        /// Accepts only a top-level JSON object. Non-string and empty values are skipped, and
        /// existing keys are overwritten.
        /// </summary>
        private static void Merge(string json)
        {
            var d = MiniJson.Parse(json) as Dictionary<string, object>;
            if (d == null) return;
            lock (gate) foreach (KeyValuePair<string, object> kv in d)
                {
                    string s = kv.Value as string;
                    if (!string.IsNullOrEmpty(s)) table[kv.Key] = s;
                }
        }

        /// <summary>Each entry of a list through T, for a drop-down.</summary>
        public static string[] Labels(string[] en)
        {
            var r = new string[en.Length];
            for (int i = 0; i < en.Length; i++) r[i] = T(en[i]);
            return r;
        }

        /// <summary>Translates one string. English falls back unchanged and the string is queued for
        /// a background request so it is translated next time without blocking the dialog.</summary>
        public static string T(string en)
        {
            // In English mode, and for null or empty input, the text comes back unchanged.
            if (English || string.IsNullOrEmpty(en)) return en;
            lock (gate)
            {
                string hit; if (table.TryGetValue(en, out hit)) return hit;
                string trim = en.Trim();
                // Next the trimmed text is tried, keeping the surrounding whitespace: " Width "
                // becomes " Breite " when "Width" maps to "Breite".
                if (trim.Length != en.Length && table.TryGetValue(trim, out hit)) return en.Replace(trim, hit);
                // Then a trailing parenthetical is kept as is: "Height (mm)" uses the entry for
                // "Height" and appends " (mm)".
                int paren = en.LastIndexOf(" (", StringComparison.Ordinal);
                if (paren > 0 && en.EndsWith(")") && table.TryGetValue(en.Substring(0, paren), out hit))
                    return hit + en.Substring(paren);
                // Only known strings with real words go to the cloud.
                if (Worth(en)) missing.Add(en);
                return en;
            }
        }

        /// <summary>Only strings from the shipped inventory with at least two letters are requested.</summary>
        private static bool Worth(string s)
        {
            // Strings under 2 or over 400 characters are never requested, and none are when the
            // inventory failed to load.
            if (s.Length < 2 || s.Length > 400) return false;
            if (known == null || !known.Contains(s.Trim())) return false;
            int letters = 0;
            for (int i = 0; i < s.Length; i++) if (char.IsLetter(s[i])) letters++;
            return letters >= 2;
        }

        /// <summary>Translates a dialog in place and starts fetching whatever is missing.</summary>
        public static void Apply(Control root)
        {
            if (English || root == null) return;
            try
            {
                // Only a Form's own caption is translated; any other root keeps its text, and only
                // its children are walked.
                if (root is Form) root.Text = T(root.Text);
                Walk(root);
            }
            catch { }
            // Fetch runs even if walking threw, so misses gathered before the failure are still
            // requested.
            Fetch(root);
        }

        /// <summary>
        /// Recurses through every descendant, including children of skipped text boxes. On the pass
        /// after a fetch, already translated texts go through T again. They normally miss the table
        /// and fail Worth, so they stay as they are.
        /// </summary>
        private static void Walk(Control c)
        {
            foreach (Control x in c.Controls)
            {
                // Text typed by the user must never be rewritten.
                if (!(x is TextBoxBase) && !(x is NumericUpDown))
                {
                    // List controls are hooked rather than given new Text, because their items are
                    // formatted one by one.
                    if (x is ListControl) Hook((ListControl)x);
                    else if (x is DataGridView)
                    {
                        foreach (DataGridViewColumn col in ((DataGridView)x).Columns) col.HeaderText = T(col.HeaderText);
                    }
                    else if (!string.IsNullOrEmpty(x.Text) && !(x is PictureBox)) x.Text = T(x.Text);
                }
                if (x.HasChildren) Walk(x);
            }
        }

        /// <summary>Pool names, part names and profile names reach combo boxes from many places.
        /// Translating at the ListControl formats every binding in one code path.
        /// The handler returns the English text where nothing is cached yet, so nothing blocks.</summary>
        private static void Hook(ListControl lc)
        {
            // The hooked set stops the Format handler being attached twice when Apply runs again
            // on the same dialog.
            lock (hooked) { if (!hooked.Add(lc)) return; }
            if (!lc.FormattingEnabled) lc.FormattingEnabled = true;
            lc.Format += delegate (object s, ListControlConvertEventArgs e)
            {
                string v = e.Value as string;
                // Only the displayed text changes; bound items and selected values keep their
                // English values.
                if (v != null) e.Value = T(v);
            };
            // Removing on disposal keeps the static set from holding disposed controls.
            lc.Disposed += delegate { lock (hooked) hooked.Remove(lc); };
            // Repaints so the items show the new formatting.
            try { lc.Invalidate(); } catch { }
        }

        /// <summary>A message box whose text goes through translation.</summary>
        public static DialogResult Msg(IWin32Window owner, string text,
            string caption = "Pelvatra",
            MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            // Only the message text is translated; the caption passes through as given.
            return MessageBox.Show(owner, T(text), caption, buttons, icon);
        }

        private static readonly HashSet<ListControl> hooked = new HashSet<ListControl>();
        private static HashSet<string> known; // every English string that ships in this build

        private static void Fetch(Control root)
        {
            List<string> ask;
            lock (gate)
            {
                if (fetching || missing.Count == 0) return;
                ask = new List<string>();
                foreach (string s in missing)
                {
                    if (asked.Contains(s)) continue;
                    ask.Add(s);
                    // At most 150 strings go per request. The rest wait for a later Apply after
                    // this fetch clears fetching.
                    if (ask.Count >= 150) break;
                }
                if (ask.Count == 0) return;
                // Strings are marked as asked before the request, so a failed or partial reply
                // does not send them again for this language.
                foreach (string s in ask) asked.Add(s);
                fetching = true;
            }
            // Without a configured service the flag is released, but the strings stay in asked and
            // are not retried.
            if (!PelvatraCloud.Configured) { lock (gate) fetching = false; return; }
            // The language is captured now, and a reply arriving after SetLanguage changed Code is
            // dropped by the lang == Code check.
            string lang = Code;
            Thread th = SafeThreads.Make(delegate
            {
                try
                {
                    Dictionary<string, string> got = PelvatraCloud.Translate(lang, ask);
                    if (got != null && got.Count > 0 && lang == Code)
                    {
                        lock (gate)
                            foreach (KeyValuePair<string, string> kv in got) { table[kv.Key] = kv.Value; missing.Remove(kv.Key); }
                        // Writes the whole table, embedded entries included, to the disk cache.
                        Save();
                        try
                        {
                            if (root != null && root.IsHandleCreated && !root.IsDisposed)
                                root.BeginInvoke(new MethodInvoker(delegate
                                {
                                    // Runs on the UI thread: re-translates texts and invalidates
                                    // list controls so their Format handlers run again.
                                    try { Walk(root); Refresh(root); } catch { }
                                }));
                        }
                        catch { }
                    }
                }
                catch (Exception e) { Log.Write("Translate: " + e.Message); }
                finally { lock (gate) fetching = false; }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Invalidates every ListControl in the tree so its items are formatted again through T.
        /// </summary>
        private static void Refresh(Control c)
        {
            foreach (Control x in c.Controls)
            {
                if (x is ListControl) x.Invalidate();
                if (x.HasChildren) Refresh(x);
            }
        }

        private static void Save()
        {
            try
            {
                // Failures are swallowed, so a failed write leaves the fetched translations in
                // memory only.
                Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
                var d = new Dictionary<string, object>();
                lock (gate) foreach (KeyValuePair<string, string> kv in table) d[kv.Key] = kv.Value;
                File.WriteAllText(CacheFile, MiniJson.Write(d), Encoding.UTF8);
            }
            catch { }
        }
    }

}
