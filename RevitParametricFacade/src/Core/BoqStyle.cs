using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// How the whole bill book is dressed: fonts, colours, line weights and
    /// numbers. One compact style is applied to Excel and HTML alike, so a
    /// firm's documents come from one place. Persisted between sessions.
    /// </summary>
    public class BoqStyle
    {
        // Values are plain strings/ints/floats so they round-trip through a
        // simple key=value text file and convert to an Excel number-format string.
        public string Font = "Segoe UI";
        public float Size = 9f;

        /// <summary>Grand-stone CONTRACT DOCUMENT palette: one near-black ink,
        /// warm-stone paper, and the brass/gold accent used on section text.</summary>
        public string Text = "18181A";                      // ink #18181A
        public string HeadBack = "18181A";                  // title bar / table header band
        public string HeadText = "F4EFE6";                  // paper #F4EFE6
        public string SecBack = "F3F1EB";                   // warm-stone #F3F1EB
        public string SecText = "B8975F";                   // brass rule #B8975F
        public string RowBack = "FFFFFF";
        public string AltBack = "F8F5EE";                   // warm-stone-deep #F8F5EE
        public string LineColor = "E2DFD6";                 // rules / borders #E2DFD6
        /// <summary>None, Horizontal or All: which cell borders to draw.</summary>
        public string Lines = "Horizontal";
        public static readonly string[] LineModes = { "None", "Horizontal", "All" };
        /// <summary>Weight/style of the cell borders: thin, medium, thick, dashed,
        /// dotted, double.</summary>
        public string LineStyle = "thin";
        public static readonly string[] LineStyles =
            { "thin", "medium", "thick", "dashed", "dotted", "double" };
        /// <summary>Zebra shading: every second row on a tint, for readability.</summary>
        public bool Zebra;
        /// <summary>How money is shown: "Code" letters next to the number, "Symbol"
        /// a glyph next to it, or "None" to show just the number.</summary>
        public string CurShow = "Code";
        public static readonly string[] CurShows = { "Code", "Symbol", "None" };
        /// <summary>Where the currency sits relative to the figure.</summary>
        public string CurPos = "After";          // After | Before
        public int Decimals = 2;

        public string NumFormat
        {
            // Decimals above 4 are capped at 4, and zero or less drops the point: 2 gives
            // "#,##0.00", 7 gives "#,##0.0000", 0 gives "#,##0".
            get { return Decimals > 0 ? "#,##0." + new string('0', Math.Min(4, Decimals)) : "#,##0"; }
        }

        static string FilePath
        {
            get
            {
                // Per-user roaming AppData, so each Windows user keeps their own style.
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "Pelvatra", "boq-style.txt");
            }
        }

        /// <summary>
        /// A shallow copy is a full copy here, since every instance field is a string or a value
        /// type.
        /// </summary>
        public BoqStyle Clone() { return (BoqStyle)MemberwiseClone(); }

        // ------------------------------------------------------------------
        // Currency: the code can be shown as is, as a symbol, or dropped.
        // ------------------------------------------------------------------
        static readonly Dictionary<string, string> Sym =
            new Dictionary<string, string>
        {
            { "USD", "$" }, { "EUR", "€" }, { "GBP", "£" }, { "JOD", "JD" },
            { "SAR", "SR" }, { "AED", "AED" }, { "QAR", "QR" }, { "KWD", "KD" },
            { "BHD", "BD" }, { "OMR", "RO" }, { "EGP", "E£" }, { "ILS", "₪" },
            { "TRY", "₺" }, { "IRR", "﷼" }, { "CAD", "C$" }, { "AUD", "A$" },
            { "NZD", "NZ$" }, { "CHF", "CHF" }, { "INR", "₹" }, { "PKR", "Rs" },
            { "CNY", "¥" }, { "JPY", "¥" }, { "KRW", "₩" }, { "HKD", "HK$" },
            { "SGD", "S$" }, { "MYR", "RM" }, { "THB", "฿" }, { "IDR", "Rp" },
            { "PHP", "₱" }, { "VND", "₫" }, { "BRL", "R$" }, { "MXN", "MX$" },
            { "ZAR", "R" }, { "NGN", "₦" }, { "RUB", "₽" }, { "UAH", "₴" },
            { "PLN", "zł" }
        };

        /// <summary>The symbol for a currency code, or the code itself if unknown.</summary>
        public static string SymbolOf(string code)
        {
            string s;
            // A null code gives an empty string, and an unknown code is returned unchanged.
            return code != null && Sym.TryGetValue(code, out s) ? s : code ?? "";
        }

        /// <summary>The prefix/suffix text this style uses for a code: the code,
        /// its symbol, or nothing at all.</summary>
        public string CurText(string code)
        {
            if (CurShow == "None") return "";
            if (CurShow == "Symbol") return SymbolOf(code);
            // Any CurShow other than "None" or "Symbol" falls back to the plain code.
            return code ?? "";
        }

        /// <summary>A money figure in HTML ("SAR 1,234.56" or "1,234.56 SAR").</summary>
        public string Money(double v, string code)
        {
            // Invariant culture keeps the comma for thousands and the dot for decimals on every
            // Windows locale, so 1234.5 at 2 decimals always reads "1,234.50".
            string num = v.ToString(NumFormat, CultureInfo.InvariantCulture);
            string cur = CurText(code);
            if (cur.Length == 0) return num;
            return CurPos == "Before" ? cur + " " + num : num + " " + cur;
        }

        /// <summary>An Excel number format with the currency as literal text.</summary>
        public string ExcelMoney(string code)
        {
            // The currency is wrapped in double quotes as Excel literal text, so a quote inside it
            // would end the literal early. With "SAR" placed after, this gives #,##0.00" SAR".
            string cur = CurText(code).Replace("\"", "");
            if (cur.Length == 0) return NumFormat;
            return CurPos == "Before"
                ? "\"" + cur + " \"" + NumFormat
                : NumFormat + "\" " + cur + "\"";
        }

        public static readonly string[] PresetNames =
        {
            "Pelvatra (black and gold)", "Classic (black and white)", "Corporate blue",
            "Green", "Warm stone", "Minimal (no lines)"
        };

        /// <summary>
        /// Names not listed, including "Pelvatra (black and gold)", keep the default field values.
        /// </summary>
        public static BoqStyle Preset(string name)
        {
            var s = new BoqStyle();
            switch (name)
            {
                case "Classic (black and white)":
                    s.Font = "Arial"; s.HeadBack = "000000"; s.HeadText = "FFFFFF";
                    s.SecBack = "E6E6E6"; s.SecText = "000000"; s.Text = "000000";
                    s.AltBack = "F4F4F4"; s.LineColor = "808080"; s.Lines = "All";
                    break;
                case "Corporate blue":
                    s.Font = "Calibri"; s.Size = 10;
                    s.HeadBack = "1F3864"; s.HeadText = "FFFFFF"; s.SecBack = "D9E2F3";
                    s.SecText = "1F3864"; s.Text = "1A1A1A"; s.AltBack = "EEF3FA";
                    s.Zebra = true; s.LineColor = "B4C6E7";
                    break;
                case "Green":
                    s.Font = "Segoe UI"; s.HeadBack = "1E5631"; s.HeadText = "FFFFFF";
                    s.SecBack = "E2EFDA"; s.SecText = "1E5631"; s.AltBack = "F1F8EC";
                    s.Zebra = true; s.LineColor = "A9D08E";
                    break;
                case "Warm stone":
                    s.Font = "Georgia"; s.HeadBack = "6B5B4B"; s.HeadText = "FBF7F0";
                    s.SecBack = "EFE7DC"; s.SecText = "6B5B4B"; s.Text = "2B241D";
                    s.AltBack = "F8F3EC"; s.Zebra = true; s.LineColor = "D8CBB8";
                    break;
                case "Minimal (no lines)":
                    s.Font = "Segoe UI"; s.HeadBack = "FFFFFF"; s.HeadText = "18181A";
                    s.SecBack = "FFFFFF"; s.SecText = "18181A"; s.Lines = "None";
                    s.Zebra = true; s.AltBack = "F5F5F5";
                    break;
                default:                                        // default palette: grand-stone, black and gold
                    break;
            }
            return s;
        }

        public static BoqStyle Load()
        {
            var s = new BoqStyle();
            try
            {
                // With no file the defaults stand, and the size check below is not needed.
                if (!File.Exists(FilePath)) return s;
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    int eq = raw.IndexOf('=');
                    // Skips lines with no '=' or with an empty key.
                    if (eq <= 0) continue;
                    string key = raw.Substring(0, eq);
                    string val = raw.Substring(eq + 1);
                    // The key must match a public field name exactly, case included. Unknown keys
                    // are ignored, and a static string[] field never matches any of the type
                    // branches below.
                    var f = typeof(BoqStyle).GetField(key);
                    if (f == null) continue;
                    // String values are stored verbatim; everything after the first '=' is kept,
                    // including any further '='.
                    if (f.FieldType == typeof(string)) f.SetValue(s, val);
                    else if (f.FieldType == typeof(bool)) f.SetValue(s, val == "1" || val.ToLowerInvariant() == "true");
                    else if (f.FieldType == typeof(int))
                    { int v; if (int.TryParse(val, out v)) f.SetValue(s, v); }
                    else if (f.FieldType == typeof(float))
                    { float v; if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) f.SetValue(s, v); }
                }
            }
            catch { }
            // Runs after parsing, including after a read that failed part way, so an out-of-range
            // saved size falls back to 9.
            if (s.Size < 6f || s.Size > 24f) s.Size = 9f;
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var sb = new StringBuilder();
                foreach (var f in typeof(BoqStyle).GetFields())
                {
                    // Keeps the preset and option lists out of the file, so only per-style
                    // settings are saved.
                    if (f.IsStatic || f.IsLiteral) continue;
                    object v = f.GetValue(this);
                    // Floats are written in invariant culture and bools as 1/0, matching how Load
                    // parses them back.
                    string val = v is float ? ((float)v).ToString(CultureInfo.InvariantCulture)
                               : v is bool ? ((bool)v ? "1" : "0")
                               : Convert.ToString(v, CultureInfo.InvariantCulture);
                    sb.AppendLine(f.Name + "=" + val);
                }
                // Rewrites the whole file each time. Any failure is swallowed, so a style that
                // cannot be saved is lost silently.
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }
    }
}
