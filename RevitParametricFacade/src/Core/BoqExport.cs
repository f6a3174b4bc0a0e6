/*
 * Builds the Bill of Quantities as an XLSX workbook through XlsxWriter, or as a CSV file. Xlsx
 * fills the bill sheet first, grouping rows by bill code and recording the row number of each
 * bill's total. It then builds the Summary sheet, moves it to the front, and links to those totals
 * by formula, so the bill sheet must be complete before the summary is built. The Quantities, By
 * Level, Materials and, when rooms exist, Rooms sheets follow. XlsxWriter.Style and Currency are
 * static, so Xlsx sets them before any cell is made; Csv is independent of all of this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Writes the Bill of Quantities: CSV for archives, and an XLSX workbook that carries the
    /// live quantities and the figures behind them. Both are plain files – nothing is added to,
    /// or changed in, the model.
    /// </summary>
    public static class BoqExport
    {
        /// <summary>Put the report logo on a sheet, scaled to a compact cell.</summary>
        static void AddLogo(XlsxWriter.Sheet sh, int creditRow)
        {
            // A null result means no logo is set, and the sheet is left without one.
            byte[] png = BoqLogo.Png();
            if (png == null) return;
            int w = 0, h = 0;
            // Any image GDI+ cannot open leaves the sheet with no logo rather than failing the
            // export.
            try { using (var ms = new MemoryStream(png)) using (var img = Image.FromStream(ms)) { w = img.Width; h = img.Height; } } catch { return; }
            if (w <= 0 || h <= 0) return;
            // Keeps the aspect ratio while fitting within 170×48. For example, a 400×200 image
            // gives min(0.24, 0.425) = 0.24, which is 96×48.
            double f = Math.Min(48.0 / h, 170.0 / w);
            sh.Logo = png;
            sh.LogoW = Math.Max(1, (int)(w * f));
            sh.LogoH = Math.Max(1, (int)(h * f));
        }
        public static void Xlsx(BoqReport rep, string path)
        {
            var wb = new XlsxWriter();
            XlsxWriter.Style = rep.Style ?? new BoqStyle();
            XlsxWriter.Currency = rep.Currency;
            // zi counts item rows within the current bill. With banding on, the first, third and
            // later odd rows take the alternate style from XlsxWriter.Alt.
            bool zebra = XlsxWriter.Style.Zebra; int zi = 0;              // table style: zebra banding
            Func<int, int> ab = st => zebra && zi % 2 == 1 ? XlsxWriter.Alt(st) : st;
            var cfg = rep.Settings ?? new BoqSettings();
            // The standard index is used only for bills built from the model. It selects the
            // matching entries in BoqStandards.Names and Basis.
            int std = rep.FromModel ? cfg.Standard : 0;
            string bill = "Bill of Quantities";
            var sh = wb.Add(bill);
            // Freezes the title, subtitle, basis, blank and header rows, so five rows stay in view
            // while scrolling.
            sh.FreezeRows = 5;
            var widths = new List<double> { 10, 62, 7, 13, 9, 13, 13, 16 };
            // Each extra column is sized to its name's length plus 4, clamped to 12–40. "Supplier"
            // gets 12; a 30-character name gets 34.
            foreach (var ec in rep.ExtraCols) widths.Add(Math.Max(12, Math.Min(40, ec.Length + 4)));
            sh.Widths = widths.ToArray();
            // Indexes are zero-based (C, D, E). Hidden columns still hold their values, so the
            // Quantity formula that reads D and E keeps working.
            if (rep.HiddenCols.Contains("Unit")) sh.Hidden.Add(2);
            if (rep.HiddenCols.Contains("Net qty")) sh.Hidden.Add(3);
            if (rep.HiddenCols.Contains("Waste %")) sh.Hidden.Add(4);
            sh.Row().Add(new XlsxWriter.Cell("Bill of Quantities", 7));
            sh.Row().Add(new XlsxWriter.Cell(rep.Project + "   ·   " + rep.Date + "   ·   " + (rep.FromModel ? BoqStandards.Names[std] : "Bill typed by hand") + "   ·   Pelvatra for Revit", 8));
            sh.Row().Add(new XlsxWriter.Cell(rep.FromModel ? BoqStandards.Basis[std] : "", 8));
            sh.Row();
            var hdr = sh.Row();
            foreach (string t in new[] { "Item", "Description", "Unit", "Net quantity", "Waste %", "Quantity", "Rate (" + rep.Currency + ")", "Amount (" + rep.Currency + ")" })
                hdr.Add(new XlsxWriter.Cell(t, 1));
            foreach (var ec in rep.ExtraCols) hdr.Add(new XlsxWriter.Cell(ec, 1));
            // --- rows, grouped by bill; each bill ends with its own total row ---
            string cur = null;
            // Each key is "heading\x01billcode". The Summary loop splits it back on the \x01
            // character.
            var billTotals = new List<KeyValuePair<string, int>>(); // bill heading -> total row (1-based)
            int secStart = 0;
            string curTitle = "";
            Action closeBill = () =>
            {
                if (cur == null) return;
                // Rows.Count is the number of rows already written, so this is the 1-based row the
                // total is about to occupy.
                int tr = sh.Rows.Count + 1;
                var tot = sh.Row();
                tot.Add(new XlsxWriter.Cell("", 5)); tot.Add(new XlsxWriter.Cell("Total of " + (cur == curTitle ? cur : cur + " " + curTitle) + " carried to the summary", 5));
                for (var i = 0; i < 5; i++) tot.Add(new XlsxWriter.Cell("", 5));
                // Sums column H (Amount) from the bill's first item row to the row just above the
                // total.
                tot.Add(new XlsxWriter.Cell(null, 6) { F = "SUM(H" + secStart + ":H" + (tr - 1) + ")" });
                // The double space between code and title lets the summary cut the title back out
                // of the heading.
                billTotals.Add(new KeyValuePair<string, int>((cur == curTitle ? cur : cur + "  " + curTitle) + "\x01" + cur, tr));
                sh.Row(); // breath after the bill's total
            };
            foreach (var r in rep.Rows)
            {
                // A new block starts whenever the bill code changes. If a code reappears later in
                // rep.Rows, it gets a second block and a second total.
                if (r.Bill != cur)
                {
                    closeBill();
                    cur = r.Bill; curTitle = r.BillTitle;
                    var bh = sh.Row();
                    bh.Add(new XlsxWriter.Cell(cur, 5)); bh.Add(new XlsxWriter.Cell((cur == curTitle ? cur : curTitle).ToUpperInvariant(), 5));
                    for (var i = 0; i < 6; i++) bh.Add(new XlsxWriter.Cell("", 5));
                    // This is the 1-based row of the bill's first item, used later by the total's
                    // SUM.
                    secStart = sh.Rows.Count + 1;
                    zi = 0; // restart the zebra banding for each bill
                }
                int rr = sh.Rows.Count + 1;
                zi++;
                var rw = sh.Row();
                rw.Add(new XlsxWriter.Cell(r.Code, ab(0)));
                rw.Add(new XlsxWriter.Cell(r.Description, ab(0)));
                rw.Add(new XlsxWriter.Cell(BoqExport.UnitText(r.Unit), ab(0)));
                rw.Add(new XlsxWriter.Cell(Math.Round(r.NetQty, 3), ab(2)));
                rw.Add(new XlsxWriter.Cell(Math.Round(r.Waste, 2), ab(2)));
                // Worked example: net 10 with 5% waste gives ROUND(10*1.05,3) = 10.5. Because it
                // is a formula, editing D or E in Excel updates the quantity.
                rw.Add(new XlsxWriter.Cell(null, ab(2)) { F = "ROUND(D" + rr + "*(1+E" + rr + "/100),3)" }); // Quantity = net × (1 + waste)
                rw.Add(new XlsxWriter.Cell(r.Rate, ab(4)));
                // Amount is Quantity × Rate as a live formula, so a changed rate recalculates both
                // the bill total and the summary.
                rw.Add(new XlsxWriter.Cell(null, ab(4)) { F = "F" + rr + "*G" + rr });
                foreach (var ec in rep.ExtraCols)
                {
                    string v;
                    r.Extra.TryGetValue(ec, out v); v = v ?? "";
                    double nv = 0;
                    // Thousands commas are removed before the invariant parse, so "1,250.5" is
                    // stored as the number 1250.5. Anything that does not parse is written as
                    // text.
                    bool isNum = v.Length > 0 && double.TryParse(v.Replace(",", ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out nv);
                    rw.Add(isNum ? new XlsxWriter.Cell(nv, ab(2)) : new XlsxWriter.Cell(v, ab(0)));
                }
            }
            // Closes the last bill. With no rows, cur is still null and nothing is written.
            closeBill();
            sh.Filter = false;  // merged banners and helper text make the column filter meaningless and confusing
            // Places the logo on the bill sheet.
            BoqExport.AddLogo(sh, 4);
            // --- Summary, placed first ---
            var sum = wb.Add("Summary");
            // Add appends the sheet, so it is removed and reinserted to become the first tab. Its
            // formulas refer to the bill sheet by name, so the tab order does not affect them.
            wb.Sheets.Remove(sum);
            wb.Sheets.Insert(0, sum);
            sum.Filter = false; sum.FreezeRows = 0;
            sum.Widths = new double[] { 10, 58, 12, 18 };
            sum.Row().Add(new XlsxWriter.Cell("Summary of the Bill of Quantities", 7));
            sum.Row().Add(new XlsxWriter.Cell(rep.Project + "   ·   " + rep.Date + "   ·   " + (rep.FromModel ? BoqStandards.Names[std] : "Bill typed by hand"), 8));
            sum.Row();
            var sh0 = sum.Row();
            foreach (string t in new[] { "Bill", "Description", "", "Amount (" + rep.Currency + ")" }) sh0.Add(new XlsxWriter.Cell(t, 1));
            // The sheet name contains spaces, so it is quoted in the reference.
            string billSheetRef = "'" + bill + "'!H";
            var measured = new List<string>();
            var prime = new List<string>();
            // Bills coded "PS" are gathered separately as provisional and prime cost sums. They
            // are added after overheads and take no percentage mark-ups; every other bill counts
            // as measured work.
            foreach (var bt in billTotals)
            {
                var parts = bt.Key.Split('\x01'); // heading, bill code
                int srow = sum.Rows.Count + 1;
                var br = sum.Row();
                br.Add(new XlsxWriter.Cell(parts[1], 0));
                // Drops the code and the two spaces, so "A  Preliminaries" becomes
                // "Preliminaries". A heading with no double space is kept whole.
                br.Add(new XlsxWriter.Cell(parts[0].Substring(parts[0].IndexOf("  ") >= 0 ? parts[0].IndexOf("  ") + 2 : 0), 0));
                br.Add(new XlsxWriter.Cell("", 0));
                br.Add(new XlsxWriter.Cell(null, 4) { F = billSheetRef + bt.Value });
                (parts[1] == "PS" ? prime : measured).Add("D" + srow);
            }
            sum.Row();
            // Writes one summary line and returns its 1-based row, for later formulas to
            // reference. A null pct leaves column C empty; otherwise the percentage is stored as
            // an editable number.
            Func<string, string, string, int> sumRow = (label, pct, formula) =>
            {
                int r = sum.Rows.Count + 1;
                var rw = sum.Row();
                rw.Add(new XlsxWriter.Cell("", 5)); rw.Add(new XlsxWriter.Cell(label, 5));
                if (pct != null) rw.Add(new XlsxWriter.Cell(double.Parse(pct, System.Globalization.CultureInfo.InvariantCulture), 2)); else rw.Add(new XlsxWriter.Cell("", 5));
                rw.Add(new XlsxWriter.Cell(null, 6) { F = formula });
                return r;
            };
            // Formats with the invariant culture so the number parses back in sumRow under any
            // locale; 7.5 gives "7.5".
            Func<double, string> pct2 = v => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            int rTotalWork = sumRow("Total of measured work", null, measured.Count == 0 ? "0" : string.Join("+", measured.ToArray()));
            int rPrelT = sumRow("Preliminaries / general requirements (% of measured work)", pct2(cfg.Prelims), "D" + rTotalWork + "*C{0}/100");
            // The row number is known only once sumRow has returned, so the real formula replaces
            // the placeholder here. Worked example: measured work of 100000 at 10% gives
            // preliminaries of 10000.
            sum.Rows[rPrelT - 1][3].F = "D" + rTotalWork + "*C" + rPrelT + "/100";
            int rCont = sumRow("Contingency (% of measured work and preliminaries)", pct2(cfg.Contingency), "");
            // Continuing the example, 5% of 110000 gives a contingency of 5500.
            sum.Rows[rCont - 1][3].F = "(D" + rTotalWork + "+D" + rPrelT + ")*C" + rCont + "/100";
            int rOver = sumRow("Overheads and profit (%)", pct2(cfg.Overheads), "");
            // Continuing the example, 10% of 115500 gives overheads of 11550.
            sum.Rows[rOver - 1][3].F = "(D" + rTotalWork + "+D" + rPrelT + "+D" + rCont + ")*C" + rOver + "/100";
            int rPrime = sumRow("Provisional and prime cost sums", null, prime.Count == 0 ? "0" : string.Join("+", prime.ToArray()));
            // Adding prime cost sums of 20000 to the example gives 147050 before tax.
            int rTobe = sumRow("Total before " + (string.IsNullOrEmpty(cfg.TaxName) ? "tax" : cfg.TaxName), null, "D" + rTotalWork + "+D" + rPrelT + "+D" + rCont + "+D" + rOver + "+D" + rPrime);
            int rTax = sumRow((string.IsNullOrEmpty(cfg.TaxName) ? "Tax" : cfg.TaxName) + " (%)", pct2(cfg.Tax), "");
            // At 20%, the tax in the example is 29410, so the grand total is 176460.
            sum.Rows[rTax - 1][3].F = "D" + rTobe + "*C" + rTax + "/100";
            int rTotal = sumRow("GRAND TOTAL", null, "D" + rTobe + "+D" + rTax);
            // Cost per m² is written only for a positive floor area, which keeps the division from
            // ever being by zero.
            if (rep.FloorArea > 0)
            {
                sum.Row();
                var ca = sum.Row();
                ca.Add(new XlsxWriter.Cell("", 0)); ca.Add(new XlsxWriter.Cell("Gross floor area (m²) and cost per m²", 0));
                ca.Add(new XlsxWriter.Cell(Math.Round(rep.FloorArea, 2), 2));
                // sum.Rows.Count is this same row, so the formula divides the grand total by the
                // area in column C beside it.
                ca.Add(new XlsxWriter.Cell(null, 4) { F = "D" + rTotal + "/C" + sum.Rows.Count });
            }
            sum.Row();
            BoqExport.AddLogo(sum, 3);
            sum.Row().Add(new XlsxWriter.Cell("Change any percentage in column C: the totals follow. Reinforcement, formwork, earthworks and room finishes are estimated from the model; check them before tender.", 8));
            // --- Quantities (takeoff data) ---
            var q = wb.Add("Quantities");
            q.Widths = new double[] { 10, 26, 30, 30, 9, 13, 13, 13, 8, 24, 30 };
            var qq = q.Row();
            foreach (string t in new[] { "Item", "Category", "Family", "Type", "Count", "Length (m)", "Area (m²)", "Volume (m³)", "Unit", "Material", "Bill" })
                qq.Add(new XlsxWriter.Cell(t, 1));
            foreach (var r in rep.Rows)
            {
                // Manual and derived rows carry no takeoff figures, so this sheet lists only the
                // other rows.
                if (r.Manual || r.Derived) continue;
                var qr = q.Row();
                qr.Add(new XlsxWriter.Cell(r.Code, 0));
                qr.Add(new XlsxWriter.Cell(r.Section, 0));
                qr.Add(new XlsxWriter.Cell(r.Family, 0));
                qr.Add(new XlsxWriter.Cell(r.Type, 0));
                qr.Add(new XlsxWriter.Cell(r.Count, 3));
                qr.Add(new XlsxWriter.Cell(Math.Round(r.Length, 3), 2));
                qr.Add(new XlsxWriter.Cell(Math.Round(r.Area, 3), 2));
                qr.Add(new XlsxWriter.Cell(Math.Round(r.Volume, 3), 2));
                qr.Add(new XlsxWriter.Cell(BoqExport.UnitText(r.Unit), 0));
                qr.Add(new XlsxWriter.Cell(r.Material, 0));
                // Shows just the code when it equals the title, otherwise the code followed by the
                // title.
                qr.Add(new XlsxWriter.Cell(r.Bill == r.BillTitle ? r.Bill : r.Bill + " " + r.BillTitle, 0));
            }
            // --- By level ---
            var lv = wb.Add("By Level");
            lv.Widths = new double[] { 18, 26, 30, 30, 9, 13, 13, 13 };
            var lvh = lv.Row();
            foreach (string t in new[] { "Level", "Category", "Family", "Type", "Count", "Length (m)", "Area (m²)", "Volume (m³)" })
                lvh.Add(new XlsxWriter.Cell(t, 1));
            foreach (var r in rep.ByLevel)
            {
                var lr = lv.Row();
                lr.Add(new XlsxWriter.Cell(r.Level, 0));
                lr.Add(new XlsxWriter.Cell(r.Section, 0));
                lr.Add(new XlsxWriter.Cell(r.Family, 0));
                lr.Add(new XlsxWriter.Cell(r.Type, 0));
                lr.Add(new XlsxWriter.Cell(r.Count, 3));
                lr.Add(new XlsxWriter.Cell(Math.Round(r.Length, 3), 2));
                lr.Add(new XlsxWriter.Cell(Math.Round(r.Area, 3), 2));
                lr.Add(new XlsxWriter.Cell(Math.Round(r.Volume, 3), 2));
            }
            // --- Materials ---
            var mt = wb.Add("Materials");
            mt.Widths = new double[] { 40, 12, 14, 14 };
            var mth = mt.Row();
            foreach (string t in new[] { "Material", "Elements", "Area (m²)", "Volume (m³)" })
                mth.Add(new XlsxWriter.Cell(t, 1));
            foreach (var r in rep.Materials)
            {
                var mr = mt.Row();
                mr.Add(new XlsxWriter.Cell(r.Material, 0));
                mr.Add(new XlsxWriter.Cell(r.Elements, 3));
                mr.Add(new XlsxWriter.Cell(Math.Round(r.Area, 3), 2));
                mr.Add(new XlsxWriter.Cell(Math.Round(r.Volume, 3), 2));
            }
            // The Rooms sheet is added only when the report has rooms.
            if (rep.Rooms.Count > 0)
            {
                var rm = wb.Add("Rooms");
                rm.Widths = new double[] { 10, 32, 18, 12, 13, 13, 11, 20, 20, 20, 20 };
                var rmh = rm.Row();
                foreach (string t in new[] { "Number", "Name", "Level", "Area (m²)", "Perimeter (m)", "Volume (m³)", "Height (m)", "Floor finish", "Wall finish", "Ceiling finish", "Base finish" })
                    rmh.Add(new XlsxWriter.Cell(t, 1));
                foreach (var r in rep.Rooms)
                {
                    var ro = rm.Row();
                    ro.Add(new XlsxWriter.Cell(r.Number, 0));
                    ro.Add(new XlsxWriter.Cell(r.Name, 0));
                    ro.Add(new XlsxWriter.Cell(r.Level, 0));
                    ro.Add(new XlsxWriter.Cell(Math.Round(r.Area, 2), 2));
                    ro.Add(new XlsxWriter.Cell(Math.Round(r.Perimeter, 2), 2));
                    ro.Add(new XlsxWriter.Cell(Math.Round(r.Volume, 2), 2));
                    ro.Add(new XlsxWriter.Cell(Math.Round(r.Height, 2), 2));
                    ro.Add(new XlsxWriter.Cell(r.FinishFloor, 0));
                    ro.Add(new XlsxWriter.Cell(r.FinishWall, 0));
                    ro.Add(new XlsxWriter.Cell(r.FinishCeiling, 0));
                    ro.Add(new XlsxWriter.Cell(r.FinishBase, 0));
                }
                // Row 1 holds the headers, so the rooms occupy rows 2 through tot, and the total's
                // SUM covers exactly those rows.
                int tot = rm.Rows.Count;
                var rt = rm.Row();
                rt.Add(new XlsxWriter.Cell("", 5)); rt.Add(new XlsxWriter.Cell("Total", 5)); rt.Add(new XlsxWriter.Cell("", 5));
                rt.Add(new XlsxWriter.Cell(null, 2) { F = "SUM(D2:D" + tot + ")" });
            }
            wb.Save(path);
        }
        public static void Csv(BoqReport rep, string path)
        {
            var sb = new StringBuilder();
            // every column of the bill, with the optional ones the user hid left out
            var cols = new List<string> { "Item", "Bill", "Bill title", "Description", "Category", "Family", "Type", "Material", "Count", "Unit", "Net quantity", "Waste %", "Quantity", "Length (m)", "Area (m2)", "Volume (m3)", "Rate", "Amount" };
            // Maps each hideable column's key in HiddenCols to its header in cols; for example,
            // "Net qty" hides "Net quantity".
            var optCols = new Dictionary<string, string> { { "Count", "Count" }, { "Bill", "Bill" }, { "Unit", "Unit" }, { "Net qty", "Net quantity" }, { "Waste %", "Waste %" } };
            var skip = new HashSet<int>();
            // The skipped positions fall within the 18 fixed columns, so extra columns, which are
            // appended after them, are always written.
            foreach (var hc in optCols) if (rep.HiddenCols.Contains(hc.Key)) skip.Add(cols.IndexOf(hc.Value));
            // Filtering the header and every data row by the same skip set keeps the columns
            // aligned.
            Func<List<string>, string> J = l => { var k = new List<string>(); for (var i = 0; i < l.Count; i++) if (!skip.Contains(i)) k.Add(l[i]); return string.Join(",", k.ToArray()); };
            var hdr = new List<string>(); foreach (string c in cols) hdr.Add(Q(c));
            foreach (var ec in rep.ExtraCols) hdr.Add(Q(ec));
            sb.AppendLine(J(hdr));
            foreach (var r in rep.Rows)
            {
                // Text fields are quoted. Numbers use the invariant culture, so the decimal point
                // is always "." and cannot clash with the comma separator.
                var rw = new List<string> { r.Code, Q(r.Bill), Q(r.BillTitle), Q(r.Description), Q(r.Section), Q(r.Family), Q(r.Type), Q(r.Material), r.Count.ToString(CultureInfo.InvariantCulture), BoqExport.UnitText(r.Unit), N(r.NetQty), N(r.Waste), N(r.Qty), N(r.Length), N(r.Area), N(r.Volume), N(r.Rate), N(r.Amount) };
                foreach (var ec in rep.ExtraCols) { string v; r.Extra.TryGetValue(ec, out v); rw.Add(Q(v)); }
                sb.AppendLine(J(rw));
            }
            // UTF8Encoding(true) writes a byte order mark, so readers can tell the encoding of
            // characters such as "²" in the unit column.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }
        public static string UnitText(string u)
        {
            // Only "m2" and "m3" are rewritten. Any other unit passes through unchanged, and null
            // becomes "".
            switch (u) { case "m2": return "m²"; case "m3": return "m³"; default: return u ?? ""; }
        }
        /// <summary>
        /// Rounds to 3 decimals and writes with the invariant culture, so 2.34567 becomes "2.346".
        /// </summary>
        static string N(double d) { return Math.Round(d, 3).ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Wraps the value in quotes and doubles any inner quote, so commas and quotes stay inside
        /// one field. Null becomes "".
        /// </summary>
        static string Q(string s) { return "\"" + (s ?? "").Replace("\"", "\"\"") + "\""; }
    }
}
