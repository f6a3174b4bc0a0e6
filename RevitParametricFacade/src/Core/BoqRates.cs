using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Rates the estimator typed are remembered for the next project. Keyed by what the element is
    /// and how it is measured, never by the element itself, so they carry over to a different
    /// building. Stored in the user's profile beside the other Pelvatra settings: nothing is written
    /// into, or read from, the model.
    /// </summary>
    public static class BoqRates
    {
        /// <summary>
        /// Loaded once per process on the first All() call and shared by Apply and Remember.
        /// </summary>
        static Dictionary<string, double> cache;
        /// <summary>True while the file could not be read; All() tries it again on the next call.</summary>
        static bool unread;
        static string FilePath { get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Pelvatra", "boq-rates.txt"); } }
        /// <summary>The key a rate is stored under: what the element is (kind, category, family, type) and
        /// how it is measured (unit – the same object counted in nos may cost differently from a measured m²).
        /// Keying by the element rather than the model is what lets an estimator reuse today's rates on a
        /// different project.</summary>
        public static string Key(BoqRow r) { return r.Kind + "|" + r.Section + "|" + r.Family + "|" + r.Type + "|" + r.Unit; }
        /// <summary>
        /// All remembered rates, keyed as in <see cref="Key"/>. The first read loads and caches the file;
        /// later calls return the cached map, so rates can be applied repeatedly without reading the disk
        /// each time. <see cref="Remember"/> keeps the cache in step.
        /// </summary>
        static Dictionary<string, double> All()
        {
            if (cache != null && !unread) return cache;
            if (cache == null) cache = new Dictionary<string, double>();
            var loaded = new Dictionary<string, double>();
            try
            {
                if (File.Exists(FilePath))
                    foreach (var ln in File.ReadAllLines(FilePath))
                    {
                        // The last tab splits key from rate, since tabs in keys are written as
                        // spaces. Lines without a key or a readable number are skipped.
                        int i = ln.LastIndexOf('\t');
                        double d;
                        if (i > 0 && double.TryParse(ln.Substring(i + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) loaded[ln.Substring(0, i)] = d;
                    }
                unread = false;
            }
            catch { unread = true; }
            // A read failure keeps whatever was parsed so far, and the file is read again on the next
            // call. Rates already in the cache (typed this session) win over those read from the file.
            foreach (var kv in loaded) if (!cache.ContainsKey(kv.Key)) cache[kv.Key] = kv.Value;
            return cache;
        }
        /// <summary>
        /// Fills rates the estimator has left blank with what was typed in an earlier project.
        /// Only a zero rate is filled, so no typed figure is overwritten.
        /// Returns how many rates were applied, for the status bar.
        /// </summary>
        public static int Apply(IEnumerable<BoqRow> rows)
        {
            int n = 0; var rates = All();
            // Manual lines and any non-zero rate, including a negative one, are left as they are.
            foreach (var r in rows) { double d; if (r.Manual || r.Rate != 0) continue; if (rates.TryGetValue(Key(r), out d)) { r.Rate = d; n++; } }
            return n;
        }
        /// <summary>
        /// Stores the rates the user has typed, overwriting an older rate for the same kind,
        /// category, family, type and unit. Skips manual lines and zero rates; keeps no record of the
        /// element, so the file is small.
        /// </summary>
        public static void Remember(IEnumerable<BoqRow> rows)
        {
            var d = All();
            // The cache is updated first, so Apply sees the new rates even if the file cannot be
            // written.
            foreach (var r in rows) if (!r.Manual && r.Rate > 0) d[Key(r)] = r.Rate;
            // While the file cannot be read it is left alone, so the rates stored in it are kept.
            if (unread) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var sb = new StringBuilder();
                // Round-trip format, so a reloaded rate equals the stored double exactly.
                foreach (var kv in d) sb.Append(kv.Key.Replace('\t', ' ')).Append('\t').AppendLine(kv.Value.ToString("R", CultureInfo.InvariantCulture));
                // The whole file is rewritten from the cache, which holds every rate read from it
                // plus the new ones.
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }
    }
    /// <summary>
    /// One line of the Materials sheet. Material starts as an empty string, not null.
    /// </summary>
    public class BoqMaterialRow
    {
        public string Material = "";
        public int Elements;
        public double Area;
        public double Volume;
    }
}
