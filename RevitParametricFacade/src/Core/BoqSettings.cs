/*
 * Holds bill-of-quantities preferences as public instance fields and persists them as name=value
 * lines in a text file under the user's application data folder. Load starts from the defaults and
 * overwrites only fields whose names match a line and whose values parse. Save writes every public
 * instance field back. Both find fields by reflection and swallow I/O errors.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace RevitParametricFacade.Core
{
    /// <summary>Persisted user preferences. A flat key=value file: simple to
    /// hand-edit and has no schema to version. Fields are discovered by
    /// reflection, so adding one is one line.</summary>
    public class BoqSettings
    {
        // method
        public int Standard = 1;             // index into BoqStandards.Names
        public double Prelims = 10, Contingency = 5, Overheads = 10, Tax = 0;
        public string TaxName = "VAT";
        public bool TypicalWaste = false;

        // which trades get built
        public bool Rebar = true, Formwork = true, Earthworks = true, Finishes = true;

        // typical steel, kg per cubic metre of concrete
        public double RebarFoundations = 100, RebarColumns = 180, RebarBeams = 160,
            RebarSlabs = 110, RebarWalls = 90, RebarStairs = 120;

        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "Pelvatra", "boq-settings.txt");

        /// <summary>
        /// Every field is a value type or an immutable string, so this shallow copy can be changed
        /// without touching the original.
        /// </summary>
        public BoqSettings Clone() { return (BoqSettings)MemberwiseClone(); }

        public static BoqSettings Load()
        {
            BoqSettings s = new BoqSettings();
            // If reading throws partway, the fields already read are kept and the rest stay at
            // their defaults.
            try
            {
                if (!File.Exists(FilePath)) { return s; }
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' or an empty key; the value is everything after the
                    // first '=', so it may itself contain '='.
                    if (eq <= 0) { continue; }
                    // The lookup is case-sensitive and finds only public fields, so unknown or
                    // miscased keys are ignored.
                    FieldInfo f = typeof(BoqSettings).GetField(line.Substring(0, eq));
                    if (f == null || f.IsStatic) { continue; }
                    string v = line.Substring(eq + 1);
                    if (f.FieldType == typeof(string)) { f.SetValue(s, v); }
                    else if (f.FieldType == typeof(bool)) { f.SetValue(s, v == "1"); }
                    else if (f.FieldType == typeof(int))
                    {
                        // Unparsable numbers leave the default in place.
                        if (int.TryParse(v, out int i)) { f.SetValue(s, i); }
                    }
                    else if (f.FieldType == typeof(double))
                    {
                        if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        { f.SetValue(s, d); }
                    }
                }
            }
            catch { }

            // an out-of-range index falls back to the default standard
            if (s.Standard < 0 || s.Standard >= BoqStandards.Names.Length) { s.Standard = 1; }
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                StringBuilder sb = new StringBuilder();
                foreach (FieldInfo f in typeof(BoqSettings).GetFields())
                {
                    if (f.IsStatic) { continue; }
                    object v = f.GetValue(this);
                    // Save writes true as "1"; doubles use the round-trip format and the invariant
                    // culture, so Load reads back the same value on any locale.
                    string s = v is bool b ? (b ? "1" : "0")
                        : v is double d ? d.ToString("R", CultureInfo.InvariantCulture)
                        : Convert.ToString(v, CultureInfo.InvariantCulture);
                    sb.AppendLine(f.Name + "=" + s);
                }
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }
    }
}
