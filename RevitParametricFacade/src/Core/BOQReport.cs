/*
 * Holds a bill of quantities as room rows and quantity rows, and rebuilds the displayed list from
 * a pool of rows. Rebuild is the entry point. For a report built from the model, Derive first
 * resets the derived rows and adds up their quantities again from the model rows and the rooms.
 * Rebuild then filters the pool by removal, the settings toggles and near-zero quantities, assigns
 * each row a bill and title, sets waste, sorts the rows and writes their codes into Rows. Each
 * row's quantity runs NetQty, then Qty (with waste), then Amount (with rate).
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    // One room/space with its level, measured quantities and room-data finishes.
    public class BoqRoomRow
    {
        public string Number = "";
        public string Name = "";
        public string Level = "";
        public double Area;
        public double Perimeter;
        public double Volume;
        public double Height;

        // Room-data finishes; when set they are named in the derived finish items.
        public string FinishFloor = "";
        public string FinishCeiling = "";
        public string FinishWall = "";
        public string FinishBase = "";
    }

    // A single quantity line: a model type, a derived item or a manual item.
    public class BoqRow
    {
        /// <summary>
        /// One counter shared by every BoqRow; Interlocked.Increment gives each new row a distinct
        /// Id starting at 1, and Removed refers to rows by this Id.
        /// </summary>
        static int nextId;

        public readonly int Id = System.Threading.Interlocked.Increment(ref nextId);
        public string Section = "";
        public string Family = "";
        public string Type = "";
        public string Level = "";
        public string Unit = "nr";
        public string Code = "";
        public string Kind = "";
        /// <summary>
        /// NaN means no fixed quantity; DerivedRow turns it into 0, so derived rows always take
        /// their quantity from here.
        /// </summary>
        public double Fixed = double.NaN;
        public string Material = "";
        public string Desc = "";
        public string Bill = "";
        public string BillTitle = "";
        public Dictionary<string, string> Extra = new Dictionary<string, string>();
        public string Title = "";

        public int Count;
        public double Length;
        public double Area;
        public double Volume;
        public double Rate;
        public bool Manual;
        public double ManualQty;
        public bool Derived;
        public double Thickness;
        public bool Exterior;
        public bool KnownSide;
        /// <summary>
        /// A percentage; Rebuild replaces it on every pass unless WasteSet is true.
        /// </summary>
        public double Waste;
        public bool WasteSet;
        public bool DescSet;
        public bool Ai;
        public double Formwork;
        public double Excavation;
        public double Blinding;
        public double Backfill;
        public double OpeningArea;

        // Quantity before waste: the manual quantity, a fixed (derived) quantity, or
        // the measured quantity matching the unit.
        public double NetQty
        {
            get
            {
                // Checked in this order, so a manual quantity wins even over a fixed one.
                if (Manual) return ManualQty;
                if (!double.IsNaN(Fixed)) return Fixed;
                double q;
                // The unit picks the measured value: Unit "m2" with Area 12.5 gives 12.5; any unit
                // other than m, m2 or m3, such as "nr", falls back to Count.
                switch (Unit)
                {
                    case "m": q = Length; break;
                    case "m2": q = Area; break;
                    case "m3": q = Volume; break;
                    default: q = Count; break;
                }
                return q;
            }
        }

        public double Qty
        {
            // NetQty 10 with Waste 5 gives 10 × 1.05 = 10.5; Waste 0 leaves the net quantity.
            get { return NetQty * (1.0 + Waste / 100.0); }
        }

        public double Amount
        {
            get { return Qty * Rate; }
        }

        public string Description
        {
            get
            {
                // Only model rows whose description the user has not set get a generated text from
                // BoqStandards.Describe; manual, derived and edited rows return Desc as stored.
                if (!DescSet && !Manual && !Derived) return BoqStandards.Describe(this);
                return Desc;
            }
        }
    }

    /// <summary>
    /// Holds the report's rows, rooms, materials and view settings, and turns the row pool into the
    /// numbered, ordered bill shown in Rows.
    /// </summary>
    public class BoqReport
    {
        public BoqStyle Style;
        public bool FromModel;

        public string Project = "";
        public string Date = "";
        public List<BoqRow> Rows = new List<BoqRow>();
        public List<BoqRow> ByLevel = new List<BoqRow>(); // same types split by level
        public List<BoqMaterialRow> Materials = new List<BoqMaterialRow>();
        public List<BoqRoomRow> Rooms = new List<BoqRoomRow>();
        public string Currency = "USD";

        // ---- State of the edit-driven (dynamic) view ------------------------------------
        public List<BoqRow> Pool = new List<BoqRow>();
        /// <summary>
        /// Ids of rows the user excluded; both Rebuild and Derive skip them, so removing a concrete
        /// row also drops its rebar, formwork and earthworks contribution.
        /// </summary>
        public HashSet<int> Removed = new HashSet<int>();
        public BoqSettings Settings = new BoqSettings();
        public List<string> ExtraCols = new List<string>();     // parameter columns shown
        public HashSet<string> HiddenCols = new HashSet<string>();
        public List<string> ColumnOrder = new List<string>();   // display order of columns

        // Bill id -> displayed bill title. Reopened saved bills carry these titles;
        // everything else gets the selected standard's convention.
        public Dictionary<string, string> BillTitles = new Dictionary<string, string>();

        public double FloorArea;

        // The description with the user's extra parameter values appended, so the
        // exported line carries the information the model holds.
        public string DescriptionWithExtras(BoqRow r)
        {
            // A null description becomes empty; values are appended in ExtraCols order and empty
            // ones skipped, so ExtraCols ["Mark"] with Extra Mark = "W1" turns "Concrete wall"
            // into "Concrete wall   [Mark: W1]".
            string d = r.Description ?? "";
            foreach (string c in ExtraCols)
            {
                string v;
                if (r.Extra.TryGetValue(c, out v) && !string.IsNullOrEmpty(v))
                    d += "   [" + c + ": " + v + "]";
            }
            return d;
        }

        // Rebuild the displayed quantities: re-derive the model-driven rows (each
        // setting toggles its own item - waste, rebar, blinding, finishes...), fold
        // away deselected manual items and wanted-but-empty derived ones, classify
        // everything by the chosen standard, order it by that standard's bill
        // convention and number it.
        public void Rebuild()
        {
            // A null Settings is replaced by defaults for this pass only; the field itself is not
            // set.
            BoqSettings s = Settings ?? new BoqSettings();
            // Only reports built from the model re-derive items; other reports use the pool as it
            // stands.
            if (FromModel) Derive(s);
            var final = new List<BoqRow>();
            foreach (BoqRow r in Pool)
            {
                if (Removed.Contains(r.Id)) continue;
                // Rows of a workflow that is switched off are left out of the view but stay in
                // Pool, so turning the toggle back on restores them with the same Ids.
                if (r.Derived && !Wanted(r, s)) continue;
                // A derived quantity of 0.0005 or less counts as empty, such as a rebar item when
                // every concrete volume is zero.
                if (r.Derived && r.Fixed <= 0.0005) continue;
                final.Add(r);
            }
            foreach (BoqRow r in final)
            {
                string b, t;
                // Manual rows without a kind are billed under their own section, or "General", and
                // titled with Title or, when that is empty, the bill id itself.
                if (r.Manual && string.IsNullOrEmpty(r.Kind))
                {
                    b = string.IsNullOrEmpty(r.Section) ? "General" : r.Section;
                    t = string.IsNullOrEmpty(r.Title) ? b : r.Title;
                }
                else
                {
                    // Model rows take the chosen standard's bill naming; other rows
                    // the default standard's.
                    BoqStandards.Classify(FromModel ? s.Standard : 0,
                        r, out b, out t);
                }
                // Reopened saved bills keep the titles they were given.
                string titleFromSet;
                // A saved title for this bill id overrides whatever the standard or the section
                // gave.
                if (BillTitles.TryGetValue(b, out titleFromSet) && !string.IsNullOrEmpty(titleFromSet)) t = titleFromSet;
                r.Bill = b; r.BillTitle = t;
                // Waste set by the user is kept; otherwise it is the standard's typical figure or
                // zero, depending on the setting.
                if (!r.WasteSet)
                    r.Waste = s.TypicalWaste ? BoqStandards.TypicalWaste(r) : 0.0;
            }
            int std = FromModel ? s.Standard : 0;
            // Index of each bill's first row in filtered order; reports not built from the model
            // keep their bills in this order of appearance.
            var firstSeen = new Dictionary<string, int>();
            for (int i = 0; i < final.Count; i++)
                if (!firstSeen.ContainsKey(final[i].Bill)) firstSeen[final[i].Bill] = i;
            final.Sort((a, b) =>
            {
                // Model reports order bills by the standard's OrderKey, compared ordinally, with
                // the bill id breaking ties.
                int c = FromModel
                    ? string.CompareOrdinal(BoqStandards.OrderKey(std, a.Bill),
                        BoqStandards.OrderKey(std, b.Bill))
                    : firstSeen[a.Bill].CompareTo(firstSeen[b.Bill]);
                if (c == 0) c = string.CompareOrdinal(a.Bill, b.Bill);
                // In reports not built from the model, rows inside a bill keep their pool order
                // and none of the rules below apply.
                if (!FromModel) return c == 0 ? Pool.IndexOf(a).CompareTo(Pool.IndexOf(b)) : c;
                // Within a bill: model rows first, then derived rows, then manual rows
                // in the order they were entered; the rest by section, kind and
                // description.
                if (c == 0)
                {
                    int ta = a.Manual ? 2 : a.Derived ? 1 : 0;
                    c = ta.CompareTo(b.Manual ? 2 : b.Derived ? 1 : 0);
                }
                // Two manual rows keep the order in which they were added to Pool.
                if (c == 0 && a.Manual) return Pool.IndexOf(a).CompareTo(Pool.IndexOf(b));
                if (c == 0)
                {
                    int so = SectionOrder(a.Section), sb = SectionOrder(b.Section);
                    c = so.CompareTo(sb);
                }
                // Sections missing from SectionOrder all score 999, so this name comparison is
                // what orders them among themselves.
                if (c == 0) c = string.Compare(a.Section, b.Section, StringComparison.OrdinalIgnoreCase);
                if (c == 0)
                {
                    int ka = KindOrder(a.Kind), kb = KindOrder(b.Kind);
                    c = ka.CompareTo(kb);
                }
                if (c == 0) c = string.Compare(a.Description, b.Description, StringComparison.OrdinalIgnoreCase);
                return c;
            });
            Rows.Clear();
            Rows.AddRange(final);
            string lastBill = null;
            int bnum = 0, inb = 0;
            foreach (BoqRow r in Rows)
            {
                // Item numbers restart at 1 for each new bill; rows of one bill are adjacent after
                // the sort, so each bill gets one number.
                if (r.Bill != lastBill) { lastBill = r.Bill; bnum++; inb = 0; }
                inb++;
                // With the default standard, or outside model reports, the prefix is the two-digit
                // running bill number, so the third bill's first item is "03.001"; otherwise the
                // prefix is the bill id itself.
                string billId = (std == 0 || !FromModel)
                    ? bnum.ToString("00") : (r.Bill == "PS" ? "PS" : r.Bill);
                r.Code = billId + "." + inb.ToString("000");
            }
        }

        // Display order of the generated item kinds within a section.
        static int KindOrder(string k)
        {
            // Model rows have an empty kind and sort first at 0; kinds not listed score 99 and
            // come after all listed ones.
            string[] order = { "", "excavation", "blinding", "backfill", "disposal",
                "formwork", "rebar", "floorfinish", "skirting", "wallfinish",
                "ceilingfinish", "provisional", "pcsum" };
            int i = Array.IndexOf(order, k ?? "");
            return i >= 0 ? i : 99;
        }

        // Which generated items the chosen workflow wants, per the settings toggles.
        static bool Wanted(BoqRow r, BoqSettings s)
        {
            // Kinds not listed, including the empty kind of model rows and the provisional and
            // prime cost kinds, are always wanted.
            switch (r.Kind)
            {
                case "excavation": case "blinding": case "backfill": case "disposal": return s.Earthworks;
                case "formwork": return s.Formwork;
                case "rebar": return s.Rebar;
                case "floorfinish": case "skirting": case "wallfinish": case "ceilingfinish": return s.Finishes;
                default: return true;
            }
        }

        /// <summary>
        /// Finds or creates the derived row for this kind, section, description and unit. Because
        /// the description is part of the key, a different rebar rate or finish name makes a
        /// separate row. Reusing the row across rebuilds keeps its Id, so a removal recorded in
        /// Removed still applies. A NaN Fixed becomes 0 so that callers can add to it.
        /// </summary>
        BoqRow DerivedRow(string kind, string section, string desc, string unit)
        {
            BoqRow f = Pool.Find(x => x.Derived && x.Kind == kind && x.Section == section && x.Desc == desc && x.Unit == unit);
            if (f == null) { f = new BoqRow { Derived = true, Kind = kind, Section = section, Desc = desc, Unit = unit, Family = desc, Type = "" }; Pool.Add(f); }
            if (double.IsNaN(f.Fixed)) f.Fixed = 0.0;
            return f;
        }

        // The model-driven, setting-driven items: rebar per kind of concrete work,
        // formwork to the measured faces, foundation earthworks, and the rooms'
        // floor, skirting, wall (openings deducted) and ceiling finishes.
        void Derive(BoqSettings s)
        {
            // Derived rows are kept and reset, so their Ids stay valid.
            foreach (BoqRow d in Pool) if (d.Derived) d.Fixed = 0.0;

            // FindAll returns a new list, so DerivedRow can add rows to Pool while this list is
            // looped over.
            List<BoqRow> mms = Pool.FindAll(x => !x.Derived && !x.Manual);
            foreach (BoqRow mm in mms)
            {
                if (Removed.Contains(mm.Id)) continue;
                string mc = BoqStandards.MatClass(mm);
                // A row counts as concrete when its material class says so, or when it has no
                // class and sits in Structural Foundations.
                bool concrete = mc == "concrete" ||
                    (mc == "" && mm.Section == "Structural Foundations");
                if (!concrete) continue;
                double rb = 0.0;
                string rbFor = "";
                switch (mm.Section)
                {
                    case "Structural Foundations": rb = s.RebarFoundations; rbFor = "foundations"; break;
                    case "Walls": rb = s.RebarWalls; rbFor = "walls"; break;
                    case "Floors": rb = s.RebarSlabs; rbFor = "slabs"; break;
                    case "Roofs": rb = s.RebarSlabs; rbFor = mm.Section == "Roofs" ? "roof slabs" : mm.Section == "Ramps" ? "ramps" : "slabs"; break;
                    case "Ramps": rb = s.RebarSlabs; rbFor = mm.Section == "Roofs" ? "roof slabs" : mm.Section == "Ramps" ? "ramps" : "slabs"; break;
                    case "Structural Framing": rb = s.RebarBeams; rbFor = "beams"; break;
                    case "Structural Columns": rb = s.RebarColumns; rbFor = "columns"; break;
                    case "Stairs": rb = s.RebarStairs; rbFor = "stairs"; break;
                    // Sections not listed, such as Doors, give no derived items even when their
                    // material is concrete.
                    default: continue;
                }
                // Rebar tonnes are volume × kg/m³ / 1000, so 12 m³ at 120 kg/m³ adds 1.44 t. The
                // rate is printed in the description, so each rate has its own row.
                if (mm.Volume > 0.0 && rb > 0.0)
                    DerivedRow("rebar", mm.Section, "High-yield steel bar reinforcement to " + rbFor +
                        " (estimated at " + rb.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " kg/m³)", "t").Fixed +=
                        mm.Volume * rb / 1000.0;
                if (mm.Formwork > 0.0)
                {
                    // Walls get both faces, beams sides and soffits, slabs and roof slabs soffits
                    // and edges, and foundations, ramps, columns and stairs only sides.
                    string fw = rbFor == "walls" ? "Formwork to both faces of walls"
                        : rbFor == "beams" ? "Formwork to sides and soffits of beams"
                        : (rbFor == "slabs" || rbFor == "roof slabs") ? "Formwork to soffits and edges of " + rbFor
                        : "Formwork to sides of " + rbFor;
                    DerivedRow("formwork", mm.Section, fw, "m2").Fixed += mm.Formwork;
                }
                // Earthworks come only from foundation rows with a positive excavation; blinding
                // and backfill are taken from the same row.
                if (mm.Section == "Structural Foundations" && mm.Excavation > 0.0)
                {
                    DerivedRow("excavation", mm.Section, "Excavation for foundations, including working space (estimated)", "m3").Fixed += mm.Excavation;
                    DerivedRow("blinding", mm.Section, "Plain concrete blinding, 50 mm thick, under foundations", "m2").Fixed += mm.Blinding;
                    DerivedRow("backfill", mm.Section, "Backfilling around foundations with selected excavated material, compacted in layers", "m3").Fixed += mm.Backfill;
                    // Disposal is excavation minus backfill, floored at zero: 10 m³ dug and 7 m³
                    // backfilled leaves 3 m³.
                    DerivedRow("disposal", mm.Section, "Disposal of surplus excavated material off site", "m3").Fixed += Math.Max(0.0, mm.Excavation - mm.Backfill);
                }
            }
            // Opening areas of doors and windows, deducted from the room wall finishes.
            double doorOpenings = 0.0, extDoorOpenings = 0.0, winOpenings = 0.0;
            foreach (BoqRow d in mms)
            {
                if (Removed.Contains(d.Id)) continue;
                if (d.Section == "Doors")
                { if (d.Exterior) extDoorOpenings += d.OpeningArea; else doorOpenings += d.OpeningArea; }
                if (d.Section == "Windows") winOpenings += d.OpeningArea;
            }
            double roomPerimeter = 0.0;
            // Sums perimeter × height, which is the gross wall area of all rooms, not a length.
            foreach (BoqRoomRow ro2 in Rooms) roomPerimeter += ro2.Perimeter * ro2.Height;
            // Interior doors count on both faces, exterior doors and windows once.
            double opArea = 2.0 * doorOpenings + extDoorOpenings + winOpenings;
            // The share of gross wall area left after openings, never below 0.6, and 1 when rooms
            // have no wall area. For example, 200 m² of walls with two interior doors of 2 m² (8
            // m² counting both faces) and 10 m² of windows gives opArea 18 and a factor of 182 /
            // 200 = 0.91. The same factor is applied to every room.
            double dedK = roomPerimeter > 0.0
                ? Math.Max(0.6, Math.Max(0.0, roomPerimeter - opArea) / roomPerimeter)
                : 1.0;
            foreach (BoqRoomRow ro in Rooms)
            {
                // The finish name is part of the description, so rooms with different finishes add
                // to different rows; an empty name leaves the name out.
                DerivedRow("floorfinish", "Rooms", "Floor finish" + Named(ro.FinishFloor) + " to rooms", "m2").Fixed += ro.Area;
                DerivedRow("skirting", "Rooms", "Skirting" + Named(ro.FinishBase) + " to rooms", "m").Fixed += ro.Perimeter;
                DerivedRow("wallfinish", "Rooms", "Wall finish" + Named(ro.FinishWall, " (plaster and paint)") + " to rooms, openings deducted", "m2").Fixed += ro.Perimeter * ro.Height * dedK;
                DerivedRow("ceilingfinish", "Rooms", "Ceiling finish" + Named(ro.FinishCeiling) + " to rooms", "m2").Fixed += ro.Area;
            }
            // Rounded to three decimals only after all contributions are added, so rounding errors
            // do not build up per element.
            foreach (BoqRow d in Pool) if (d.Derived) d.Fixed = Math.Round(d.Fixed, 3);
        }

        static string Named(string finish, string otherwise = "")
        {
            // Named("Tiles") gives ": Tiles"; an empty or null finish gives the fallback, such as
            // " (plaster and paint)".
            return string.IsNullOrEmpty(finish) ? otherwise : ": " + finish;
        }

        // A user-entered item: plain items count in "nr", provisional and prime cost
        // sums are one "sum" in their own sections.
        public BoqRow AddManual(string kind)
        {
            // A null kind becomes empty. An empty kind gives a row of 0 "nr"; any other kind,
            // unknown ones included, gives 1 "sum". Only "provisional" and "pcsum" get their own
            // sections; every other kind goes to "General". The row joins Pool and shows in Rows
            // after the next Rebuild.
            BoqRow r = new BoqRow
            {
                Manual = true,
                Kind = kind ?? "",
                Unit = string.IsNullOrEmpty(kind) ? "nr" : "sum",
                ManualQty = string.IsNullOrEmpty(kind) ? 0 : 1,
                Section = kind == "provisional" ? "Provisional sums" : kind == "pcsum" ? "Prime cost sums" : "General"
            };
            Pool.Add(r);
            return r;
        }

        // Section-based ordering and numbering of the rows.
        public void NumberOld()
        {
            // Sorts Rows in place by SectionOrder, then section name, then family and type joined,
            // and numbers each section from 001; it does not read Pool, Removed or the bill
            // fields.
            Rows.Sort((a, b) =>
            {
                int c = SectionOrder(a.Section).CompareTo(SectionOrder(b.Section));
                if (c == 0) c = string.Compare(a.Section, b.Section, StringComparison.OrdinalIgnoreCase);
                if (c == 0) c = string.Compare(a.Family + a.Type, b.Family + b.Type, StringComparison.OrdinalIgnoreCase);
                return c;
            });
            string lastSection = null;
            int snum = 0, ins = 0;
            foreach (BoqRow r in Rows)
            {
                if (r.Section != lastSection) { lastSection = r.Section; snum++; ins = 0; }
                ins++;
                r.Code = snum.ToString("00") + "." + ins.ToString("000");
            }
        }

        public static int SectionOrder(string s)
        {
            string[] order = { "Structural Foundations", "Structural Columns", "Structural Framing",
                "Floors", "Walls", "Curtain Panels", "Curtain Wall Mullions", "Roofs", "Ceilings",
                "Columns", "Doors", "Windows", "Stairs", "Railings", "Ramps", "Generic Models",
                "Mass", "Casework", "Furniture", "Plumbing Fixtures", "Pipes", "Ducts",
                "Cable Trays", "Conduits", "Lighting Fixtures", "Electrical Equipment",
                "Mechanical Equipment", "Planting", "Site", "Topography", "Parking" };
            // A name not in the list, or null, gives -1 from IndexOf and so scores 999, after
            // every listed section.
            int i = Array.IndexOf(order, s);
            return i >= 0 ? i : 999;
        }

        // The unit a section is measured in, falling back to "nr" where the
        // measured quantity is missing.
        public static string DefaultUnit(string section, double len, double area, double vol)
        {
            // A section only gets its measured unit when that quantity is positive: Walls with
            // zero area gives "nr", and Structural Framing tries volume first, then length.
            switch (section)
            {
                case "Walls":
                case "Roofs":
                case "Ceilings":
                case "Curtain Panels":
                case "Floors":
                case "Topography":
                    return area > 0.0 ? "m2" : "nr";
                case "Generic Models":
                case "Mass":
                case "Structural Columns":
                case "Structural Foundations":
                    return vol > 0.0 ? "m3" : "nr";
                case "Structural Framing":
                    return vol > 0.0 ? "m3" : len > 0.0 ? "m" : "nr";
                case "Pipes":
                case "Ducts":
                case "Conduits":
                case "Railings":
                case "Cable Trays":
                case "Curtain Wall Mullions":
                    return len > 0.0 ? "m" : "nr";
                default:
                    return "nr";
            }
        }
    }
}
