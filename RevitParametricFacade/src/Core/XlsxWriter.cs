/*
 * Collects sheets of rows of cells in memory and writes them as an .xlsx package in one Save call.
 * Callers Add sheets, append rows with Sheet.Row, fill in Cell objects, and set the static Style
 * and Currency before saving. Save streams a zip. For each sheet it registers a content type, a
 * workbook entry, a relationship and an optional filter name, and writes any logo parts before the
 * worksheet XML. The package-level parts and one shared stylesheet come last. All XML is joined as
 * strings, with X escaping text and D writing numbers in invariant form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// A small .xlsx writer for the Bill of Quantities: sheets of rows of cells (text, numbers or
    /// formulas), column widths, hidden columns, frozen rows, a header filter and a logo. An .xlsx
    /// is a zip of XML parts, written here by hand.
    /// </summary>
    public class XlsxWriter
    {
        /// <summary>The table style and the currency of every workbook written next.</summary>
        public static BoqStyle Style = new BoqStyle();
        /// <summary>
        /// Read only when Save runs, where Styles turns it into the money number format (id 165)
        /// through the style's ExcelMoney.
        /// </summary>
        public static string Currency = "";

        /// <summary>
        /// Cell styles: 0 text, 1 column header, 2 quantity, 3 count, 4 money, 5 bill band, 6 band
        /// total (money), 7 title, 8 subtitle / note. Each has a zebra twin at + Count.
        /// </summary>
        const int Count = 9;

        /// <summary>The zebra twin of a style: the same cell on the alternate row colour.</summary>
        public static int Alt(int style) { return style < Count ? style + Count : style; }

        /// <summary>
        /// Worksheet writes one value per cell, in this order: formula F if set, else a finite Num,
        /// else non-empty Text, else an empty styled cell.
        /// </summary>
        public class Cell
        {
            public string Text;
            /// <summary>
            /// NaN and infinities count as no number, so the cell falls back to Text.
            /// </summary>
            public double? Num;
            /// <summary>
            /// A style index: 0..8 from the list above, or 9..17 for their zebra twins via Alt.
            /// Anything else is clamped into 0..17 on writing.
            /// </summary>
            public int S;
            /// <summary>A formula, without the leading '='; it replaces the value.</summary>
            public string F;
            /// <summary>
            /// Either constructor leaves F null; callers set it afterwards to make a formula cell.
            /// </summary>
            public Cell(string text, int style) { Text = text; S = style; }
            public Cell(double num, int style) { Num = num; S = style; }
        }

        /// <summary>
        /// One worksheet. Row index r becomes spreadsheet row r + 1, and cell index c becomes
        /// column Col(c).
        /// </summary>
        public class Sheet
        {
            public string Name;
            /// <summary>
            /// Rows may differ in length. Only the first row's length sets the filter range's
            /// width.
            /// </summary>
            public readonly List<List<Cell>> Rows = new List<List<Cell>>();
            /// <summary>
            /// Column widths in spreadsheet width units. Their count also sets the banner span and
            /// the logo's anchor column.
            /// </summary>
            public double[] Widths = new double[0];
            /// <summary>
            /// Zero-based indexes of the columns to hide. A hidden column past Widths gets the
            /// default width 9.
            /// </summary>
            public readonly List<int> Hidden = new List<int>();
            /// <summary>Rows kept in view while scrolling (the header row by default).</summary>
            public int FreezeRows = 1;
            /// <summary>A filter on the first row.</summary>
            public bool Filter = true;
            /// <summary>
            /// Written as a PNG part; it needs LogoW and LogoH to be sized.
            /// </summary>
            public byte[] Logo;
            /// <summary>
            /// The logo size in pixels, turned into EMU by Drawing.
            /// </summary>
            public int LogoW, LogoH;

            /// <summary>
            /// Appends an empty row and returns it for the caller to fill.
            /// </summary>
            public List<Cell> Row() { var r = new List<Cell>(); Rows.Add(r); return r; }
        }

        /// <summary>
        /// The list order sets the sheet numbers: sheet n is part sheetn.xml with relationship
        /// rIdn.
        /// </summary>
        public readonly List<Sheet> Sheets = new List<Sheet>();

        /// <summary>
        /// Appends the sheet. Its position, not its name, decides its part names.
        /// </summary>
        public Sheet Add(string name)
        {
            var s = new Sheet { Name = name };
            Sheets.Add(s);
            return s;
        }

        /// <summary>
        /// FileMode.Create replaces any existing file at path.
        /// </summary>
        public void Save(string path)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // The defaults cover .rels, .xml and .png parts. The overrides for each sheet and
                // drawing are appended in the loop, so this part is written only after it.
                var types = new StringBuilder("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Default Extension=\"png\" ContentType=\"image/png\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
                // The sheet list is opened here and closed after the loop.
                var wb = new StringBuilder("<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
                // The workbook relationships. Sheets take rId1..rIdN, and the stylesheet takes the
                // next id after the loop.
                var wbRels = new StringBuilder("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                // The filter names gathered for the workbook's definedNames block.
                var names = new StringBuilder();
                // Counted apart from sheets, so only sheets with a logo use drawing numbers. When
                // sheets 1 and 3 have logos, they get drawing1 and drawing2.
                int drawings = 0;
                for (int i = 0; i < Sheets.Count; i++)
                {
                    Sheet sh = Sheets[i];
                    // One-based, because sheetId and the part names start at 1.
                    int n = i + 1;
                    types.Append("<Override PartName=\"/xl/worksheets/sheet" + n + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                    wb.Append("<sheet name=\"" + X(sh.Name) + "\" sheetId=\"" + n + "\" r:id=\"rId" + n + "\"/>");
                    wbRels.Append("<Relationship Id=\"rId" + n + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + n + ".xml\"/>");
                    string filter = FilterRef(sh);
                    // Spreadsheet readers use the hidden _xlnm._FilterDatabase name to find the
                    // filter range. localSheetId is the zero-based index, and quotes inside the
                    // quoted sheet name are doubled. A first row of 5 cells over 20 rows on a
                    // sheet named Bill gives 'Bill'!$A$1:$E$20.
                    if (filter != null)
                        names.Append("<definedName name=\"_xlnm._FilterDatabase\" localSheetId=\"" + i + "\" hidden=\"1\">'" + X(sh.Name.Replace("'", "''")) + "'!$A$1:$" + Col(sh.Rows[0].Count - 1) + "$" + sh.Rows.Count + "</definedName>");
                    int drawing = 0;
                    if (sh.Logo != null)
                    {
                        // Pre-increment, so drawing numbers start at 1 and 0 means no logo.
                        drawing = ++drawings;
                        types.Append("<Override PartName=\"/xl/drawings/drawing" + drawing + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/>");
                        // The sheet's own relationship file points rId1 at its drawing; Worksheet
                        // then refers to r:id rId1.
                        Put(zip, "xl/worksheets/_rels/sheet" + n + ".xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing" + drawing + ".xml\"/></Relationships>");
                        Put(zip, "xl/drawings/drawing" + drawing + ".xml", Drawing(sh));
                        // The drawing's rId1 points at the image, which Drawing embeds as rId1.
                        Put(zip, "xl/drawings/_rels/drawing" + drawing + ".xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/image" + drawing + ".png\"/></Relationships>");
                        var img = zip.CreateEntry("xl/media/image" + drawing + ".png");
                        using (var s = img.Open()) s.Write(sh.Logo, 0, sh.Logo.Length);
                    }
                    // Written after its relationship and drawing parts, with the flag that adds
                    // the drawing element.
                    Put(zip, "xl/worksheets/sheet" + n + ".xml", Worksheet(sh, filter, drawing > 0));
                }
                wb.Append("</sheets>");
                // The block is left out when no sheet has a filter.
                if (names.Length > 0) wb.Append("<definedNames>").Append(names).Append("</definedNames>");
                // No values are cached with the formulas, so the reader works them out on opening.
                wb.Append("<calcPr calcId=\"0\" fullCalcOnLoad=\"1\"/></workbook>");
                // The stylesheet takes the id right after the sheets, so it never clashes: with 3
                // sheets it is rId4.
                wbRels.Append("<Relationship Id=\"rId" + (Sheets.Count + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
                types.Append("</Types>");
                // Written last, because the loop kept appending overrides to it.
                Put(zip, "[Content_Types].xml", types.ToString());
                Put(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Put(zip, "xl/workbook.xml", wb.ToString());
                Put(zip, "xl/_rels/workbook.xml.rels", wbRels.ToString());
                Put(zip, "xl/styles.xml", Styles());
            }
        }

        /// <summary>The filtered range: the first row over the used columns, down to the last row.</summary>
        static string FilterRef(Sheet sh)
        {
            // No filter when it is turned off, the sheet has no rows, or the first row is empty.
            if (!sh.Filter || sh.Rows.Count == 0 || sh.Rows[0].Count == 0) return null;
            // A first row of 4 cells over 10 rows gives "A1:D10".
            return "A1:" + Col(sh.Rows[0].Count - 1) + sh.Rows.Count;
        }

        /// <summary>
        /// The element order below (views, cols, sheetData, autoFilter, mergeCells, margins, page
        /// setup, drawing) is the order the SpreadsheetML schema requires.
        /// </summary>
        static string Worksheet(Sheet sh, string filter, bool drawing)
        {
            var b = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">");
            b.Append("<sheetViews><sheetView workbookViewId=\"0\">");
            // The split sits below the frozen rows, and the top-left cell is the first row under
            // them: FreezeRows 2 gives A3.
            if (sh.FreezeRows > 0)
                b.Append("<pane ySplit=\"" + sh.FreezeRows + "\" topLeftCell=\"A" + (sh.FreezeRows + 1) + "\" activePane=\"bottomLeft\" state=\"frozen\"/>");
            b.Append("</sheetView></sheetViews>");
            // Columns reach the further of Widths and the highest hidden index. With 3 widths and
            // Hidden {5}, six col entries are written: columns 4 to 6 get width 9, and column 6 is
            // hidden.
            int cols = Math.Max(sh.Widths.Length, sh.Hidden.Count == 0 ? 0 : Max(sh.Hidden) + 1);
            if (cols > 0)
            {
                b.Append("<cols>");
                for (int c = 0; c < cols; c++)
                {
                    double w = c < sh.Widths.Length ? sh.Widths[c] : 9;
                    // Col entries use one-based column numbers, each covering a single column.
                    b.Append("<col min=\"" + (c + 1) + "\" max=\"" + (c + 1) + "\" width=\"" + D(w) + "\" customWidth=\"1\"" + (sh.Hidden.Contains(c) ? " hidden=\"1\"" : "") + "/>");
                }
                b.Append("</cols>");
            }
            // A title or subtitle alone in its row is a banner across the sheet's columns.
            int span = Math.Max(1, sh.Widths.Length);
            // The banner ranges, written after sheetData as the schema orders.
            var merges = new List<string>();
            b.Append("<sheetData>");
            for (int r = 0; r < sh.Rows.Count; r++)
            {
                List<Cell> row = sh.Rows[r];
                // Only the plain title and note styles (7, 8) count, not their zebra twins. A
                // sheet with fewer than two widths never merges.
                bool banner = row.Count == 1 && (row[0].S == 7 || row[0].S == 8) && span > 1;
                string ht = "";
                if (banner)
                {
                    // With 5 widths, a banner in row index 0 merges A1:E1.
                    merges.Add("A" + (r + 1) + ":" + Col(span - 1) + (r + 1));
                    // A title row is 38 points tall beside a logo; otherwise it is 2.6 times the
                    // font size.
                    if (row[0].S == 7) ht = " ht=\"" + D(sh.Logo != null ? 38 : Style.Size * 2.6) + "\" customHeight=\"1\"";
                    else
                    {
                        // A wrapped note gets one line per width of the banner it fills.
                        double chars = 0; foreach (double w in sh.Widths) chars += w;
                        // With widths summing to 60 and a 130-character note, the note gets 3
                        // lines. At font size 10 that gives a height of 3 × 10 × 1.6 + 4 = 52.
                        int lines = Math.Max(1, (int)Math.Ceiling((row[0].Text ?? "").Length / Math.Max(1, chars)));
                        ht = " ht=\"" + D(lines * Style.Size * 1.6 + 4) + "\" customHeight=\"1\"";
                    }
                }
                // A row element is written even when the row has no cells.
                b.Append("<row r=\"" + (r + 1) + "\"" + ht + ">");
                for (int c = 0; c < row.Count; c++)
                {
                    Cell cell = row[c];
                    string at = Col(c) + (r + 1);
                    // Clamped to 0..17, the 18 entries Styles writes, so a bad index cannot point
                    // past them.
                    b.Append("<c r=\"" + at + "\" s=\"" + Math.Max(0, Math.Min(2 * Count - 1, cell.S)) + "\"");
                    // Only the formula is stored, with no cached value; the workbook's
                    // fullCalcOnLoad makes the reader compute it.
                    if (!string.IsNullOrEmpty(cell.F)) b.Append("><f>" + X(cell.F) + "</f></c>");
                    else if (cell.Num.HasValue && !double.IsNaN(cell.Num.Value) && !double.IsInfinity(cell.Num.Value)) b.Append("><v>" + D(cell.Num.Value) + "</v></c>");
                    else if (!string.IsNullOrEmpty(cell.Text)) b.Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">" + X(cell.Text) + "</t></is></c>");
                    else b.Append("/>");
                }
                // Empty cells in the banner's style fill the rest of the merged range, so its fill
                // and borders cover every column.
                if (banner) for (int c = 1; c < span; c++) b.Append("<c r=\"" + Col(c) + (r + 1) + "\" s=\"" + row[0].S + "\"/>");
                b.Append("</row>");
            }
            b.Append("</sheetData>");
            // The same range that Save named in _FilterDatabase.
            if (filter != null) b.Append("<autoFilter ref=\"" + filter + "\"/>");
            if (merges.Count > 0)
            {
                b.Append("<mergeCells count=\"" + merges.Count + "\">");
                foreach (string m in merges) b.Append("<mergeCell ref=\"" + m + "\"/>");
                b.Append("</mergeCells>");
            }
            // Margins are in inches, and pages print in landscape.
            b.Append("<pageMargins left=\"0.5\" right=\"0.5\" top=\"0.6\" bottom=\"0.6\" header=\"0.3\" footer=\"0.3\"/>");
            b.Append("<pageSetup orientation=\"landscape\"/>");
            // rId1 matches the relationship Save wrote for this sheet's drawing.
            if (drawing) b.Append("<drawing r:id=\"rId1\"/>");
            b.Append("</worksheet>");
            return b.ToString();
        }

        /// <summary>The logo in the top right corner, at its size in pixels (9525 EMU each).</summary>
        static string Drawing(Sheet sh)
        {
            // The logo is anchored at the top row of the last width column, or column A when there
            // are no widths.
            int col = Math.Max(0, sh.Widths.Length - 1);
            // Each pixel is 9525 EMU, multiplied as long: a 120-pixel logo is 1,143,000 EMU wide.
            // noChangeAspect keeps its proportions when resized in the sheet.
            return "<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                + "<xdr:oneCellAnchor><xdr:from><xdr:col>" + col + "</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>0</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from>"
                + "<xdr:ext cx=\"" + sh.LogoW * 9525L + "\" cy=\"" + sh.LogoH * 9525L + "\"/>"
                + "<xdr:pic><xdr:nvPicPr><xdr:cNvPr id=\"2\" name=\"Logo\"/><xdr:cNvPicPr><a:picLocks noChangeAspect=\"1\"/></xdr:cNvPicPr></xdr:nvPicPr>"
                + "<xdr:blipFill><a:blip r:embed=\"rId1\"/><a:stretch><a:fillRect/></a:stretch></xdr:blipFill>"
                + "<xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"" + sh.LogoW * 9525L + "\" cy=\"" + sh.LogoH * 9525L + "\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></xdr:spPr></xdr:pic>"
                + "<xdr:clientData/></xdr:oneCellAnchor></xdr:wsDr>";
        }

        /// <summary>The fonts, fills, borders and number formats of the table style.</summary>
        static string Styles()
        {
            // A null Style falls back to the default style instead of failing.
            BoqStyle st = Style ?? new BoqStyle();
            string font = X(st.Font), size = D(st.Size);
            // Strips '#', pads with zeros, keeps six digits and adds an opaque alpha: "#1a2b3c"
            // gives FF1A2B3C, "abc" gives FFABC000, and null gives FF000000.
            Func<string, string> rgb = h => "FF" + ((h ?? "000000").TrimStart('#') + "000000").Substring(0, 6).ToUpperInvariant();
            var b = new StringBuilder("<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
            // Custom formats start at id 164. 164 shows two to three decimals with thousands
            // separators; 165 is the money format for the current Currency.
            b.Append("<numFmts count=\"2\"><numFmt numFmtId=\"164\" formatCode=\"#,##0.00#\"/><numFmt numFmtId=\"165\" formatCode=\"" + X(st.ExcelMoney(Currency)) + "\"/></numFmts>");
            // 0 text, 1 header, 2 band, 3 title, 4 note
            b.Append("<fonts count=\"5\">");
            // Font 0 is body text. The header, band and title fonts below are bold, and the note
            // font is italic.
            b.Append("<font><sz val=\"" + size + "\"/><color rgb=\"" + rgb(st.Text) + "\"/><name val=\"" + font + "\"/></font>");
            b.Append("<font><b/><sz val=\"" + size + "\"/><color rgb=\"" + rgb(st.HeadText) + "\"/><name val=\"" + font + "\"/></font>");
            b.Append("<font><b/><sz val=\"" + size + "\"/><color rgb=\"" + rgb(st.SecText) + "\"/><name val=\"" + font + "\"/></font>");
            // The title is 7 points larger than the body text.
            b.Append("<font><b/><sz val=\"" + D(st.Size + 7) + "\"/><color rgb=\"" + rgb(st.HeadText) + "\"/><name val=\"" + font + "\"/></font>");
            b.Append("<font><i/><sz val=\"" + size + "\"/><color rgb=\"" + rgb(st.Text) + "\"/><name val=\"" + font + "\"/></font>");
            b.Append("</fonts>");
            // 0 and 1 are the two fills every workbook starts with; 2 row, 3 zebra, 4 header, 5 band
            b.Append("<fills count=\"6\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>");
            // Fills 2 to 5 in this order: body row, zebra row, header, bill band.
            foreach (string c in new[] { st.RowBack, st.AltBack, st.HeadBack, st.SecBack })
                b.Append("<fill><patternFill patternType=\"solid\"><fgColor rgb=\"" + rgb(c) + "\"/><bgColor indexed=\"64\"/></patternFill></fill>");
            b.Append("</fills>");
            // 0 none, 1 the table rules: none, horizontal or all, in the chosen line style
            string ls = Array.IndexOf(BoqStyle.LineStyles, st.LineStyle) >= 0 ? st.LineStyle : "thin";
            // Writes one border side, either in the chosen line style and colour or as an empty
            // element.
            Func<string, bool, string> side = (tag, on) => on ? "<" + tag + " style=\"" + ls + "\"><color rgb=\"" + rgb(st.LineColor) + "\"/></" + tag + ">" : "<" + tag + "/>";
            // "All" draws every side and "Horizontal" only top and bottom. Any other value leaves
            // border 1 with empty sides.
            bool all = st.Lines == "All", hz = all || st.Lines == "Horizontal";
            // Border 0 is the empty default; border 1 holds the table rules.
            b.Append("<borders count=\"2\"><border><left/><right/><top/><bottom/><diagonal/></border>");
            b.Append("<border>" + side("left", all) + side("right", all) + side("top", hz) + side("bottom", hz) + "<diagonal/></border></borders>");
            // One base format that every cell format refers to through xfId 0.
            b.Append("<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>");
            // 18 formats: the first nine use body fill 2, and the second nine repeat them in the
            // same order with zebra fill 3. That is why Alt adds Count. Only text, quantity, count
            // and money actually change.
            b.Append("<cellXfs count=\"" + 2 * Count + "\">");
            for (int alt = 0; alt < 2; alt++)
            {
                // The header, band, title and note formats name their own fills, so they look the
                // same in both halves.
                int body = alt == 0 ? 2 : 3;
                //       numFmt font fill border  wrap  right
                Xf(b, 0,   0, body, 1, false, false);                     // 0 text
                Xf(b, 0,   1, 4,    1, true,  false);                     // 1 header
                Xf(b, 164, 0, body, 1, false, true);                      // 2 quantity
                // Built-in number format 3 is a whole number with thousands separators.
                Xf(b, 3,   0, body, 1, false, true);                      // 3 count
                Xf(b, 165, 0, body, 1, false, true);                      // 4 money
                Xf(b, 0,   2, 5,    1, false, false);                     // 5 bill band
                Xf(b, 165, 2, 5,    1, false, true);                      // 6 band total
                // Titles and notes use border 0, so banners carry no table rules.
                Xf(b, 0,   3, 4,    0, false, false);                     // 7 title
                Xf(b, 0,   4, 0,    0, true,  false);                     // 8 subtitle / note
            }
            b.Append("</cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");
            return b.ToString();
        }

        /// <summary>
        /// The number format is applied only for non-zero ids. Every format centres vertically, and
        /// may right-align or wrap.
        /// </summary>
        static void Xf(StringBuilder b, int fmt, int font, int fill, int border, bool wrap, bool right)
        {
            b.Append("<xf numFmtId=\"" + fmt + "\" fontId=\"" + font + "\" fillId=\"" + fill + "\" borderId=\"" + border + "\" xfId=\"0\""
                + (fmt > 0 ? " applyNumberFormat=\"1\"" : "") + " applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\">"
                + "<alignment vertical=\"center\"" + (right ? " horizontal=\"right\"" : "") + (wrap ? " wrapText=\"1\"" : "") + "/></xf>");
        }

        /// <summary>
        /// Each part gets the XML declaration and is written as UTF-8; GetBytes adds no byte-order
        /// mark.
        /// </summary>
        static void Put(ZipArchive zip, string name, string xml)
        {
            var e = zip.CreateEntry(name);
            using (var s = e.Open())
            {
                byte[] head = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" + xml);
                s.Write(head, 0, head.Length);
            }
        }

        /// <summary>
        /// Returns 0 for an empty list, but Worksheet calls it only when Hidden has entries.
        /// </summary>
        static int Max(List<int> l) { int m = 0; foreach (int v in l) m = Math.Max(m, v); return m; }

        /// <summary>The column letters of a zero-based index: 0 is A, 25 is Z, 26 is AA.</summary>
        static string Col(int i)
        {
            string s = "";
            // Bijective base 26 from the right. Index 27 becomes 28: (27 % 26) gives B, then 27 /
            // 26 = 1 gives A, so the result is "AB".
            for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
            return s;
        }

        /// <summary>
        /// Round-trip format in invariant culture, so values keep full precision and a point as the
        /// decimal mark.
        /// </summary>
        static string D(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>Escapes text for XML and drops the control characters XML cannot carry.</summary>
        static string X(string s)
        {
            var b = new StringBuilder();
            foreach (char c in s ?? "")
            {
                // Control characters other than tab, line feed and carriage return are dropped,
                // since XML 1.0 cannot carry them.
                if (c < 0x20 && c != '\t' && c != '\n' && c != '\r') continue;
                switch (c)
                {
                    // Ampersand and angle brackets are escaped for element text, and double quotes
                    // for attribute values, which are all double-quoted here.
                    case '&': b.Append("&amp;"); break;
                    case '<': b.Append("&lt;"); break;
                    case '>': b.Append("&gt;"); break;
                    case '"': b.Append("&quot;"); break;
                    default: b.Append(c); break;
                }
            }
            return b.ToString();
        }
    }
}
