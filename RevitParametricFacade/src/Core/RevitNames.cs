using System;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core {
    /// Revit material names cannot carry these characters, so names coming from imported files
    /// get repaired here instead of failing the write.
    ///
    /// Element.Name rejects \ : { } [ ] | ; < > ? ` ~ and control characters.
    public static class RevitNames {
        public static string Clean(string name) {
            // Null and empty names are returned unchanged.
            if (string.IsNullOrEmpty(name)) return name;
            StringBuilder sb = null;
            for (int i = 0; i < name.Length; i++) {
                char c = name[i];
                string rep;
                switch (c) {
                    case '<': case '[': case '{': rep = "("; break;
                    case '>': case ']': case '}': rep = ")"; break;
                    case '\\': case '|': case '~': rep = "-"; break;
                    case ';': rep = ","; break;
                    // Example: "Glass: Clear" becomes "Glass - Clear".
                    case ':': rep = " -"; break;
                    case '?': rep = ""; break;
                    case '`': rep = "'"; break;
                    default: rep = char.IsControl(c) ? " " : null; break;
                }
                // Until a character needs replacing no builder exists, so a clean name allocates
                // nothing.
                if (rep == null) { if (sb != null) sb.Append(c); continue; }
                // On the first replacement the untouched prefix name[0..i) is copied in.
                if (sb == null) { sb = new StringBuilder(name.Length + 4); sb.Append(name, 0, i); }
                sb.Append(rep);
            }
            // Trimming and space collapsing apply only to repaired names, so a clean name is
            // returned as the same string and IsClean holds.
            if (sb == null) return name;
            string s = sb.ToString().Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            // A name made only of removed characters, such as "???", becomes "Material".
            return string.IsNullOrEmpty(s) ? "Material" : s;
        }

        /// Create a material under the repaired name. When the name had to be repaired, a material
        /// that already exists under the repaired name is reused instead.
        public static ElementId CreateMaterial(Document doc, string name) {
            string safe = Clean(name);
            // The existing-material lookup runs only when the name changed; an unchanged name goes
            // straight to Material.Create.
            if (safe != name)
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Material)).ToElements())
                    if (e.Name == safe) return e.Id;
            return Material.Create(doc, safe);
        }

        public static bool IsClean(string name) { return Clean(name) == name; }
    }
}
