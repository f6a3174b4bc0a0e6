/*
 * Sorts measured BOQ rows into the sections of one chosen standard and supplies the matching
 * section title, sort key, waste allowance and line description. Classify runs one of three row
 * classifiers, or, for POMI, runs the MasterFormat classifier and maps its division to a letter;
 * it then looks the code up in a title table and falls back to the code itself. Each classifier
 * first tests the row's Kind, so generated rows such as finishes, earthworks and sums are placed
 * before the element's category is considered. It then derives a material class from free text
 * through MatClass. OrderKey turns each code into a string that sorts sections in presentation
 * order, with provisional sums last, and nothing is cached or changed, so results depend only on
 * the row and the standard index.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Multi-standard BOQ classification. The same measured quantities are arranged
    /// under one of five breakdowns: by Revit category, CSI MasterFormat, RICS NRM2,
    /// Uniformat II or RICS POMI.
    /// </summary>
    public static class BoqStandards
    {
        // ---------- work-package / material class (division 03-09 style) ----------
        public static string MatClass(BoqRow r)
        {
            // Joins material, type and family into one lower-cased string and returns the first
            // material class whose keyword appears anywhere in it, or an empty string when none
            // match; null fields concatenate as empty text. The tests run in a fixed order and the
            // first hit wins, so text reading "steel stud partition" becomes "gypsum" because the
            // gypsum test (via "stud") runs before steel, and "aluminium curtain wall" becomes
            // "glass".
            string t = (r.Material + " " + r.Type + " " + r.Family).ToLowerInvariant();
            if (Has(t, "curtain", "storefront", "glazing", "glass")) return "glass";
            // Keywords in non-Latin script are unaffected by lower-casing and match as written.
            if (Has(t, "brick", "block", "cmu", "masonry", "stone", "aac", "طوب", "بلوك", "حجر")) return "masonry";
            // The key "rc " carries a trailing space, so it needs a following space, such as the
            // one in "rc slab" or the separator inserted between fields.
            if (Has(t, "concrete", "beton", "béton", "c25", "c30", "c35", "c40", "rc ", "r.c", "خرسان")) return "concrete";
            if (Has(t, "gypsum", "plasterboard", "drywall", "stud", "partition", "جبس")) return "gypsum";
            if (Has(t, "steel", "metal", "alumin", "iron", "حديد")) return "steel";
            if (Has(t, "wood", "timber", "plywood", "clt", "glulam", "خشب")) return "timber";
            if (Has(t, "tile", "ceramic", "porcelain", "marble", "granite", "terrazzo", "carpet", "vinyl", "screed", "بلاط", "رخام")) return "finish";
            // An empty class sends callers to their default branches, e.g. a Walls row with no
            // class becomes MasterFormat "04" and NRM "14".
            return "";
        }

        /// <summary>
        /// Plain ordinal, case-sensitive substring search that returns true on the first key found,
        /// so callers must pass lower-cased text as MatClass does.
        /// </summary>
        static bool Has(string s, params string[] keys)
        {
            foreach (string k in keys) if (s.Contains(k)) return true;
            return false;
        }

        // ---------- the classifiers ----------
        // Each returns the breakdown code of a row under one standard. They are pure
        // functions of the row, so toggling the standard re-groups instantly with no
        // re-measurement.

        // ---- MF: CSI MasterFormat 2020 (divisions) ----
        static string MfDivision(BoqRow r)
        {
            // Kind is checked before Section so generated rows (finish slices, earthworks, sums,
            // formwork, rebar, prelims) land in their own division whatever category they were
            // measured from. A null Kind or Section becomes empty and simply matches no case.
            string kind = r.Kind ?? "", s = r.Section ?? "", mc = MatClass(r);
            // Family and type text for keyword tests; unlike MatClass it leaves out the material,
            // so a material name cannot trigger the conveying test below.
            string tf = ((r.Family ?? "").ToLowerInvariant() + " " + (r.Type ?? "").ToLowerInvariant());

            switch (kind)                                  // finishes slices + elements
            {
                case "floorfinish": case "wallfinish": case "ceilingfinish": case "skirting": return "09";
                case "backfill": case "disposal": case "excavation": return "31";
                case "provisional": case "pcsum": return "PS";
                case "blinding": case "formwork": case "rebar": return "03";
                case "prelims": return "01";
            }
            // Runs before the category switch, so any element whose family or type mentions
            // elevator, lift or escalator goes to Division 14 even if its category is Walls or
            // Generic Models.
            if (tf.Contains("elevator") || tf.Contains("lift") || tf.Contains("escalator")) return "14";

            switch (s)                                     // Division 04-09: the work it produces
            {
                case "Columns": return "09";               // finished faces = plaster/finish
                case "Food Service Equipment": return "11";
                case "Specialty Equipment": return "11";
                case "Medical Equipment": return "11";
                case "Railings": case "Handrails": case "Top Rails": return "05";
                case "Casework": case "Furniture Systems": case "Furniture": return "12";
                case "Communication Devices": case "Data Devices": case "Telephone Devices": return "27";
                // A family or type naming "pelvatra" is taken as cladding (07). Otherwise the
                // material decides, with specialties (10) as the fallback.
                case "Mass": case "Generic Models": return tf.Contains("pelvatra") ? "07" : (mc == "timber" ? "06" : (mc == "steel" ? "05" : (mc == "concrete" ? "03" : "10")));
                case "Conduits": return "26";
                case "Fire Alarm Devices": case "Nurse Call Devices": case "Security Devices": return "28";
                case "Mechanical Equipment": return "23";     // Division 23 (HVAC)
                case "Plumbing Equipment": return "22";       // Division 22 (Plumbing)
                case "Sprinklers": return "21";                // Division 21 (Fire suppression)
                case "Pipes": return "22";
                case "Flex Pipes": return "22";
                case "Ducts": return "23";
                case "Flex Ducts": return "23";
                case "Electrical Equipment": return "26";
                case "Lighting Fixtures":  case "Electrical Fixtures": return "26";
                case "Lighting Devices": return "26";
                case "Cable Trays": case "Cable Tray Fittings": return "26";
                case "Conduit Fittings": return "26";
                case "Pipe Fittings":  case "Pipe Accessories": return "22";
                case "Duct Fittings":  case "Air Terminals":  case "Duct Insulations":  case "Duct Accessories": return "23";
                case "Plumbing Fixtures": return "22";       // Basins, WC, shower, bath (Div 22)
                case "Windows": return "08";
                case "Doors": return "08";
                case "Curtain Panels": case "Curtain Wall Mullions": case "Curtain Systems": return "08";
                // Walls split by material: steel 05, timber 06, glass 08, gypsum 09, concrete 03,
                // and anything else, including an empty class, falls to masonry 04.
                case "Walls": return mc == "steel" ? "05" : (mc == "timber" ? "06" : (mc == "glass" ? "08" : (mc == "gypsum" ? "09" : (mc == "concrete" ? "03" : "04"))));
                // Floors default to concrete 03 when no class matches; a "finish" class (tile,
                // screed, carpet and so on) goes to Finishes 09.
                case "Floors": return mc == "steel" ? "05" : (mc == "finish" ? "09" : (mc == "timber" ? "06" : "03"));
                case "Stairs": return mc == "steel" ? "05" : (mc == "timber" ? "06" : "03");
                case "Ramps": return "03";
                // Only concrete roofs go to 03; all other roofs, unclassified ones included, go to
                // Thermal and Moisture Protection 07.
                case "Roofs": return mc == "concrete" ? "03" : "07";
                case "Structural Foundations": return mc == "steel" ? "05" : "03";
                case "Structural Columns":
                case "Structural Framing":
                case "Structural Trusses":
                case "Structural Beam Systems":
                    // Structural members follow their material; with no recognised material, and
                    // also for glass or gypsum classes, trusses default to Metals 05 and the other
                    // structural categories to Concrete 03.
                    return mc == "concrete" ? "03" : (mc == "masonry" ? "04" : (mc == "timber" ? "06" : (mc == "steel" ? "05" : (s == "Structural Trusses" ? "05" : "03"))));
                case "Topography": return "31";                // Earthwork / excavation (Div 31)
                case "Ceilings": return "09";                  // Division 09 (gypsum/finish)
                case "Site": case "Roads": return "32";
                case "Entourage": return "32";
                case "Toposolid": return "31";
                case "Hardscape": return "32";
                case "Planting": return "32";
                case "Parking": return "32";
                case "Signage": return "10";
                case "Fire Protection": return "21";
            }
            // Generic element fallback by what it is made of.
            return mc == "timber" ? "06" : (mc == "steel" ? "05" : (mc == "masonry" ? "04" : (mc == "concrete" ? "03" : "10")));
        }

        // ---- NRM2: RICS New Rules of Measurement 2 (work sections) ----
        static string NrmSection(BoqRow r)
        {
            // Same three-stage shape as MfDivision (kind, conveying keywords, category), but it
            // returns RICS NRM2 work-section numbers as unpadded strings, which OrderKey pads for
            // sorting.
            string kind = r.Kind ?? "", s = r.Section ?? "", mc = MatClass(r);
            string tf = ((r.Family ?? "").ToLowerInvariant() + " " + (r.Type ?? "").ToLowerInvariant());

            // Floor, wall and skirting finishes go to 28, while ceiling finishes go to Decoration
            // 29; blinding, formwork and rebar join in-situ concrete 11.
            switch (kind)
            {
                case "floorfinish": case "wallfinish": case "skirting": return "28";
                case "ceilingfinish": return "29";
                case "backfill": case "disposal": case "excavation": return "5";
                case "provisional": case "pcsum": return "PS";
                case "blinding": case "formwork": case "rebar": return "11";
                case "prelims": return "1";
            }
            // Conveying keywords map to Transportation 40, again ahead of the category switch.
            if (tf.Contains("elevator") || tf.Contains("lift") || tf.Contains("escalator")) return "40";

            switch (s)
            {
                case "Columns": return "28";
                case "Curtain Panels": case "Curtain Wall Mullions": case "Curtain Systems": return "21";
                case "Doors": return "24";
                // Mass and generic models go to in-situ concrete 11 when made of concrete and
                // otherwise to Metalwork 26, unless the family or type names pelvatra, which puts
                // them in Cladding 21.
                case "Mass": case "Generic Models": return tf.Contains("pelvatra") ? "21" : (mc == "concrete" ? "11" : "26");
                case "Walls": return mc == "timber" ? "16" : (mc == "glass" ? "21" : (mc == "gypsum" ? "20" : (mc == "concrete" ? "11" : "14")));
                case "Floors": return mc == "timber" ? "16" : (mc == "finish" ? "28" : "11");
                // Roofs: concrete 11, a finish class such as tile 18, and everything else,
                // unclassified included, sheet coverings 17.
                case "Roofs": return mc == "concrete" ? "11" : (mc == "finish" ? "18" : "17");
                case "Stairs": return mc == "concrete" ? "11" : "25";
                case "Ramps": return "11";
                case "Railings": case "Top Rails": case "Handrails": return "25";
                case "Windows": return "23";
                case "Ceilings": return "30";
                case "Casework": case "Furniture Systems": case "Furniture": case "Plumbing Fixtures": case "Specialty Equipment": case "Signage": return "32";
                case "Conduits": case "Electrical Fixtures": case "Electrical Equipment": case "Cable Trays": case "Cable Tray Fittings":
                case "Data Devices": case "Communication Devices": case "Security Devices": case "Fire Alarm Devices":
                case "Conduit Fittings": case "Lighting Fixtures": case "Lighting Devices": return "39";
                case "Ducts": case "Duct Fittings": case "Duct Accessories":
                case "Sprinklers": case "Pipes": case "Pipe Fittings": case "Pipe Accessories":
                case "Air Terminals":
                case "Plumbing Equipment": case "Mechanical Equipment":
                case "Flex Ducts":
                case "Flex Pipes":
                    return "38";
                case "Site": case "Roads": case "Entourage": case "Parking": case "Hardscape": return "35";
                case "Planting": return "37";
                case "Toposolid": return "5";
                case "Topography": return "5";
                case "Structural Framing": case "Structural Trusses": case "Structural Columns": case "Structural Beam Systems":
                    // Structural members: steel 15, timber 16, and every other class, including
                    // empty, in-situ concrete 11, so masonry members land in 11 here, unlike
                    // MasterFormat.
                    return mc == "steel" ? "15" : (mc == "timber" ? "16" : "11");
                case "Structural Foundations": return mc == "steel" ? "15" : "11";
            }
            // Categories not listed fall back by material: concrete 11, masonry 14, anything else
            // Metalwork 26.
            return mc == "concrete" ? "11" : (mc == "masonry" ? "14" : "26");
        }

        // ---- Uniformat II (ASTM E1557): building ELEMENTS ----
        static string UfElement(BoqRow r)
        {
            // Uniformat groups by building element rather than trade, so the exterior or interior
            // position matters here and material is consulted only for floors and walls.
            string kind = r.Kind ?? "", s = r.Section ?? "";
            string tf = ((r.Family ?? "").ToLowerInvariant() + " " + (r.Type ?? "").ToLowerInvariant());

            switch (kind)
            {
                case "floorfinish": case "wallfinish": case "ceilingfinish": case "skirting": return "C30";
                // Formwork and rebar follow the element they serve: a foundation section gives
                // A10, stairs give C20, and everything else gives Superstructure B10.
                case "formwork": case "rebar": return (s == "Structural Foundations") ? "A10" : (s == "Stairs" ? "C20" : "B10");
                // Blinding is grouped with the earthworks under Foundations, not with formwork and
                // rebar.
                case "excavation": case "backfill": case "disposal": case "blinding": return "A10";
                case "provisional": case "pcsum": return "PS";
                case "prelims": return "Z10";
            }
            if (tf.Contains("elevator") || tf.Contains("lift") || tf.Contains("escalator")) return "D10";

            // This switch ends in a default of Special Construction F10, so unlike the other
            // classifiers there is no trailing fallback.
            switch (s)
            {
                case "Structural Foundations": return "A10";
                case "Structural Framing": case "Structural Columns": return "B10";
                case "Structural Trusses": case "Structural Beam Systems": return "B10";
                case "Floors": return MatClass(r) == "finish" ? "C30" : "B10";
                case "Stairs": return "C20";
                // Walls are Interior Construction C10 only when internal and not glass; exterior
                // walls and any glass wall go to Exterior Enclosure B20.
                case "Walls": return (!r.Exterior && MatClass(r) != "glass") ? "C10" : "B20";
                case "Roofs": return "B30";
                case "Ramps": return "B10";
                // A window not flagged exterior counts as interior C10 only when its side is
                // known; an unknown side defaults to enclosure B20.
                case "Windows": return r.Exterior ? "B20" : (r.KnownSide ? "C10" : "B20");
                // Doors have no known-side check: any door not flagged exterior is C10.
                case "Doors": return r.Exterior ? "B20" : "C10";
                case "Curtain Panels": case "Curtain Wall Mullions": case "Curtain Systems": return "B20";
                case "Mass": return tf.Contains("pelvatra") ? "B20" : "F10";
                case "Ceilings": return "C30";
                case "Columns": return "C10";
                case "Plumbing Fixtures": return "D20";
                case "Plumbing Equipment": return "D20";
                case "Sprinklers": return "D40";
                case "Fire Protection": return "D40";
                case "Mechanical Equipment": return "D30";
                case "Cable Trays": case "Cable Tray Fittings": case "Electrical Fixtures": case "Electrical Equipment":
                case "Conduits": case "Conduit Fittings": case "Lighting Fixtures": case "Lighting Devices":
                case "Data Devices": case "Communication Devices": case "Fire Alarm Devices":
                case "Security Devices": return "D50";
                case "Food Service Equipment": return "E10";
                case "Specialty Equipment": case "Medical Equipment": case "Signage": return "E10";
                case "Casework": case "Furniture Systems": case "Furniture": return "E20";
                case "Pipes": return "D20";
                case "Flex Pipes": return "D20";
                case "Pipe Fittings": case "Pipe Accessories": return "D20";
                case "Ducts": return "D30";
                case "Flex Ducts": return "D30";
                case "Duct Fittings": case "Air Terminals": case "Duct Accessories": return "D30";
                case "Toposolid": return "G10";
                case "Topography": return "G10";
                case "Planting": return "G20";
                case "Railings": case "Top Rails": case "Handrails": return "C20";
                case "Site": case "Roads": case "Entourage": case "Parking": case "Hardscape": return "G20";
                case "Generic Models":
                    return tf.Contains("pelvatra") ? "B20" : "F10";
                default: return "F10";
            }
        }

        // ---------- dispatch ----------
        /// <summary>Classify a row under standard 0..4 → breakdown code and title.</summary>
        public static void Classify(int std, BoqRow r, out string code, out string title)
        {
            // Both out parameters are assigned on every branch. Standards 1 to 3 look their code
            // up in that standard's title table and use the code itself as the title when it is
            // missing; 0 and every other value, negatives included, take the category breakdown.
            switch (std)
            {
                case 1: code = MfDivision(r); title = MF.TryGetValue(code, out string m) ? m : code; break;
                case 2: code = NrmSection(r); title = NRM.TryGetValue(code, out string n) ? n : code; break;
                case 3: code = UfElement(r); title = UF.TryGetValue(code, out string u) ? u : code; break;
                case 4:
                    string mf = MfDivision(r);
                    // POMI is derived from the MasterFormat division rather than classified
                    // directly: a glass wall gives MF "08", which maps to "J", titled "Doors and
                    // windows"; a division absent from MfToPomi becomes "P".
                    code = MfToPomi.TryGetValue(mf, out string lt) ? lt : "P";
                    title = POMI.TryGetValue(code, out string p) ? p : code;
                    break;
                default:
                    string kind = r.Kind ?? "";
                    // Category breakdown: finishes, earthworks, sums and prelims are pooled by
                    // kind into fixed groups, while blinding, formwork and rebar fall through to
                    // their Section. Every other row uses its section name as both code and title,
                    // which is empty when Section is null.
                    if (kind == "floorfinish" || kind == "wallfinish" || kind == "ceilingfinish" || kind == "skirting")
                    { code = "Finishes"; title = "Room finishes"; }
                    else if (kind == "excavation" || kind == "backfill" || kind == "disposal")
                    { code = "Earthworks"; title = "Earthworks"; }
                    else if (kind == "provisional" || kind == "pcsum")
                    { code = "PS"; title = "Provisional and Prime Cost Sums"; }
                    else if (kind == "prelims")
                    { code = "Preliminaries"; title = "Preliminaries"; }
                    else { code = r.Section ?? ""; title = r.Section ?? ""; }
                    break;
            }
        }

        /// <summary>Orderable sort key for a code under the active standard ("00".."99", "PS" last).</summary>
        public static string OrderKey(int std, string code)
        {
            // Handled before the switch so provisional sums sort last under every standard; in
            // ordinal comparison "zzzz" is greater than the digit-led and upper-case codes the
            // other branches return.
            if (code == "PS") return "zzzz";
            switch (std)
            {
                case 1: return code;                                       // MF divisions zero-padded already
                // NRM numbers are zero-padded so they sort numerically as text: "5" becomes "005"
                // and precedes "11" as "011", where unpadded "5" would sort after "11". Any
                // non-numeric code goes to "999".
                case 2: return int.TryParse(code, out int nn) ? nn.ToString("000") : "999";
                // Uniformat letter codes already sort in element order; only Z10 is remapped to
                // "0" so General Requirements comes first.
                case 3: return code == "Z10" ? "0" : code;                 // general requirements first
                case 4: return code;                                        // POMI letters sort alphabetically
                default:
                    // Category breakdown: Preliminaries "00" sorts before Earthworks "000" because
                    // a prefix sorts first, and Finishes sits at "500". Other sections take the
                    // number from BoqReport.SectionOrder padded to three digits, with the section
                    // name appended to break ties; a value of 12 for "Walls" gives "012Walls".
                    string dev = code == "Preliminaries" ? "00" : (code == "Earthworks" ? "000" : (code == "Finishes" ? "500" : BoqReport.SectionOrder(code).ToString("000") + code));
                    return dev;
            }
        }

        /// <summary>Typical construction waste / loss, %.</summary>
        public static double TypicalWaste(BoqRow r)
        {
            // Returns a percentage. Kinds are tested before the Manual flag and the unit, so
            // generated rows keep their fixed allowance even when marked manual.
            string mc = MatClass(r);
            string k = r.Kind ?? "";
            if (k == "excavation") return 0;
            if (k == "disposal") return 0;
            if (k == "backfill") return 15;
            if (k == "blinding") return 5;             // poured to blind level; minor loss
            if (k == "wallfinish") return         10;    // render / skirting lost at junctions
            if (k == "floorfinish") return   10;
            if (k == "skirting") return            5;
            if (k == "ceilingfinish") return  7;
            if (k == "formwork") return            0;
            if (k == "rebar") return               5;
            // Manual rows and counted items ("nr") carry no allowance; only non-manual measured
            // element rows reach the material table.
            if (r.Manual) return 0;
            if (r.Unit == "nr") return 0;              // counted item, not subject to loss
            // E.g. a non-manual wall row whose text contains "concrete", measured in m3, gets 3;
            // one with no recognised class gets 0.
            return ByMaterial(mc);

            // Local function; any class not listed, glass and the empty class included, gets 0.
            double ByMaterial(string m)
            {
                switch (m)
                {
                    case "concrete": return         3;
                    case "masonry": return          5;  // blocks + mortar joints
                    case "finish": return          10;  // tiles/render cutting & junctions
                    case "gypsum": return           8;  // board sheeting + joints
                    case "timber": return          10;
                    case "steel": return            3;  // off-cuts
                    default: return 0;                   // MEP fixtures, glazing etc.
                }
            }
        }

        // ---------- natural full description (replaces generic Type - Family) ----------
        public static string Describe(BoqRow r)
        {
            // Generated rows that carry their own description return it unchanged; element rows,
            // and generated rows without one, get composed text.
            if (!string.IsNullOrEmpty(r.Kind) && !string.IsNullOrEmpty(r.Desc)) return r.Desc;
            // Standard prose: type name, then family, thickness, material, location.
            var sb = new System.Text.StringBuilder();
            string head = r.Section ?? "";
            // Singular form of the section name, used only when Type is empty: "Walls" becomes
            // "Wall", while names ending "ss", Stairs, Railings and Structural names are kept at
            // this step.
            if (head.EndsWith("s") && !head.EndsWith("ss") && head != "Stairs" && head != "Railings" && !head.StartsWith("Structural")) head = head.Substring(0, head.Length - 1);
            // Structural names drop the 11-character "Structural " prefix and any trailing s, so
            // "Structural Columns" gives "Column".
            if (head.StartsWith("Structural ")) head = head.Substring(11).TrimEnd('s');
            sb.Append(string.IsNullOrEmpty(r.Type) ? head : r.Type);
            var bits = new List<string>();
            // Family is added only when it differs from the type; families starting "Basic" or
            // "System" are skipped.
            if (!string.IsNullOrEmpty(r.Family) && r.Family != r.Type && !r.Family.StartsWith("Basic") && !r.Family.StartsWith("System")) bits.Add(r.Family);
            // Thickness is multiplied by 1000 and shown as whole millimetres, so it is read as
            // metres: 0.2 gives "200 mm thick", and values at or below 0.0005 are left out.
            if (r.Thickness > 0.0005) bits.Add(Math.Round(r.Thickness * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) + " mm thick");
            // Material is skipped when the type name already contains it, ignoring case, so it is
            // not repeated.
            if (!string.IsNullOrEmpty(r.Material)) { if ((r.Type ?? "").IndexOf(r.Material, StringComparison.OrdinalIgnoreCase) < 0) bits.Add(r.Material); }
            // Position is stated only for walls, doors and windows, and nothing is added when the
            // side is unknown.
            if (r.Section == "Walls" || r.Section == "Doors" || r.Section == "Windows")
            {
                if (r.Exterior) bits.Add("external");
                else if (r.KnownSide) bits.Add("internal");
            }
            // Worked example: Type "Generic - 200mm", Family "Basic Wall", Thickness 0.2, Material
            // "Concrete" on an exterior wall gives "Generic - 200mm - 200 mm thick, Concrete,
            // external".
            if (bits.Count > 0) sb.Append(" - ").Append(string.Join(", ", bits.ToArray()));
            return sb.ToString();
        }

        // ---------- presentation ----------
        public static readonly string[] Names = { "By Revit category (Pelvatra)", "CSI MasterFormat (USA, Canada, Middle East)", "RICS NRM2 (UK, Commonwealth)", "Uniformat II (elemental cost plan)", "RICS POMI (international, Middle East)" };
        /// <summary>
        /// Indexed by the same standard number as Classify and in the same order as Names: 0
        /// category, 1 MasterFormat, 2 NRM2, 3 Uniformat II, 4 POMI.
        /// </summary>
        public static readonly string[] Basis =
        {
            // Revit, MasterFormat, NRM2, Uniformat II, POMI.
            "Quantities measured from the Revit model, grouped by category.",
            "Measured from the Revit model and arranged by CSI MasterFormat divisions. Quantities are net as fixed in position unless a waste allowance is shown.",
            "Measured from the Revit model and arranged by RICS NRM2 work sections. Quantities are net as fixed in position; waste is deemed included in the rates.",
            "Measured from the Revit model and arranged by Uniformat II building elements (elemental cost plan).",
            "Measured from the Revit model and arranged by RICS POMI sections. Quantities are net as fixed in position; waste is deemed included in the rates.",
        };

        // Code → description tables, used for the section title.
        static readonly Dictionary<string, string> MF = new Dictionary<string, string>
        {
            { "01", "General Requirements" }, { "02", "Existing Conditions" }, { "03", "Concrete" }, { "04", "Masonry" }, { "05", "Metals" },
            { "06", "Wood, Plastics and Composites" }, { "07", "Thermal and Moisture Protection" }, { "08", "Openings" }, { "09", "Finishes" }, { "10", "Specialties" },
            { "11", "Equipment" }, { "12", "Furnishings" }, { "13", "Special Construction" }, { "14", "Conveying Equipment" }, { "21", "Fire Suppression" },
            { "22", "Plumbing" }, { "23", "HVAC" }, { "26", "Electrical" }, { "27", "Communications" }, { "28", "Electronic Safety and Security" },
            { "31", "Earthwork" }, { "32", "Exterior Improvements" }, { "33", "Utilities" }, { "PS", "Provisional and Prime Cost Sums" },
        };
        /// <summary>
        /// Keys are unpadded numbers matching NrmSection output, and every code NrmSection returns
        /// has an entry; some entries, such as Piling, are never produced by the classifier.
        /// </summary>
        static readonly Dictionary<string, string> NRM = new Dictionary<string, string>
        {
            { "1", "Preliminaries" }, { "5", "Excavating and filling" }, { "7", "Piling" }, { "11", "In-situ concrete works" }, { "13", "Precast concrete" },
            { "14", "Masonry" }, { "15", "Structural metalwork" }, { "16", "Carpentry" }, { "17", "Sheet roof coverings" }, { "18", "Tile and slate roof and wall coverings" },
            { "19", "Waterproofing" }, { "20", "Proprietary linings and partitions" }, { "21", "Cladding and covering" }, { "22", "General joinery" }, { "23", "Windows, screens and lights" },
            { "24", "Doors, shutters and hatches" }, { "25", "Stairs, walkways and balustrades" }, { "26", "Metalwork" }, { "27", "Glazing" }, { "28", "Floor, wall, ceiling and roof finishings" },
            { "29", "Decoration" }, { "30", "Suspended ceilings" }, { "31", "Insulation, fire stopping and fire protection" }, { "32", "Furniture, fittings and equipment" }, { "33", "Drainage above ground" },
            { "34", "Drainage below ground" }, { "35", "Site works" }, { "36", "Fencing" }, { "37", "Soft landscaping" }, { "38", "Mechanical services" },
            { "39", "Electrical services" }, { "40", "Transportation" }, { "41", "Builder's work in connection with services" }, { "PS", "Provisional and Prime Cost Sums" },
        };
        /// <summary>
        /// Uniformat titles plus Z10 for preliminaries and PS for sums; every code UfElement
        /// returns has an entry.
        /// </summary>
        static readonly Dictionary<string, string> UF = new Dictionary<string, string>
        {
            { "A10", "Foundations" }, { "A20", "Basement Construction" }, { "B10", "Superstructure" }, { "B20", "Exterior Enclosure" }, { "B30", "Roofing" },
            { "C10", "Interior Construction" }, { "C20", "Stairs" }, { "C30", "Interior Finishes" }, { "D10", "Conveying" }, { "D20", "Plumbing" },
            { "D30", "HVAC" }, { "D40", "Fire Protection" }, { "D50", "Electrical" }, { "E10", "Equipment" }, { "E20", "Furnishings" },
            { "F10", "Special Construction" }, { "G10", "Site Preparation" }, { "G20", "Site Improvements" }, { "G30", "Site Civil / Mechanical Utilities" }, { "G40", "Site Electrical Utilities" }, { "Z10", "General Requirements" }, { "PS", "Provisional and Prime Cost Sums" },
        };
        /// <summary>
        /// Titles keyed by POMI letter; Classify reaches these keys only through MfToPomi,
        /// including the "P" fallback.
        /// </summary>
        static readonly Dictionary<string, string> POMI = new Dictionary<string, string>
        {
            { "B", "General requirements" }, { "C", "Site work" }, { "D", "Concrete work" }, { "E", "Masonry" }, { "F", "Metalwork" },
            { "G", "Woodwork" }, { "H", "Thermal and moisture protection" }, { "J", "Doors and windows" }, { "K", "Finishes" }, { "L", "Accessories" },
            { "M", "Equipment" }, { "N", "Furnishings" }, { "P", "Special construction" }, { "Q", "Conveying systems" }, { "R", "Mechanical engineering services" },
            { "S", "Electrical engineering services" }, { "PS", "Provisional and Prime Cost Sums" },
        };
        // MF division → POMI letter.
        static readonly Dictionary<string, string> MfToPomi = new Dictionary<string, string>
        {
            { "01", "B" }, { "02", "C" }, { "03", "D" }, { "04", "E" }, { "05", "F" }, { "06", "G" },
            { "07", "H" }, { "08", "J" }, { "09", "K" }, { "10", "L" }, { "11", "M" }, { "12", "N" },
            { "13", "P" }, { "14", "Q" }, { "21", "R" }, { "22", "R" }, { "23", "R" }, { "26", "S" },
            { "27", "S" }, { "28", "S" }, { "31", "C" }, { "32", "C" }, { "33", "C" }, { "PS", "PS" },
        };
    }
}
