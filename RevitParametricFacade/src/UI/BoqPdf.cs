/*
 * Renders a bill-of-quantities report as A4 landscape page images at 300 dpi and writes them into
 * a PDF built by hand. Export sets up one shared Ctx and runs Layout over it twice. The first run
 * uses a tiny scratch bitmap with drawing turned off and only counts pages. The second run paints:
 * NewPage and EndPage create each page bitmap, finish it and hand it to a callback that keeps it
 * as JPEG bytes. Both runs must make the same layout decisions, because the count from the first
 * is printed as "Page x / n" in the second. WritePdf then writes a page object, a content stream
 * and a DCT image for each page, plus an optional Flate-encoded logo placed at the rectangle
 * NewPage recorded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Text;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The Bill of Quantities, drawn onto a page and written as a PDF.
    ///
    /// Each A4 page is drawn here, so a table that runs on can repeat its heading, a bill that
    /// crosses a page break carries its total forward, and the fonts / colours / logo are the
    /// contractor's own.
    ///
    /// A4 landscape, 300 dpi. The document holds a JPEG of each page, plus the contractor's logo
    /// as an image of its own.
    /// </summary>
    public static class BoqPdf
    {
        const float Dpi = 300f;
        /// <summary>
        /// 3508 px × 25.4 / 300 ≈ 297 mm and 2480 px ≈ 210 mm; WritePdf relies on these to scale
        /// page images and the logo rectangle into points.
        /// </summary>
        const int W = 3508;   // A4 landscape at 300 dpi, in pixels
        const int H = 2480;

        /// <summary>
        /// Converts millimetres to page pixels: Mm(14) = 14 × 300 / 25.4 ≈ 165.4 px, the side
        /// margin used below.
        /// </summary>
        static float Mm(float mm) { return mm * Dpi / 25.4f; }
        /// <summary>
        /// Pt(9) = 37.5 px; the fonts are built with GraphicsUnit.Pixel, so these pixel sizes are
        /// used directly.
        /// </summary>
        static float Pt(float pt) { return pt * Dpi / 72f; }   // points are typography; margins are not

        static Color Hex(string hex, Color fallback)
        {
            // Leading '#' characters are stripped and one is put back, so "336699" and "#336699"
            // read the same; any value FromHtml rejects gives the fallback instead of an
            // exception.
            try { return ColorTranslator.FromHtml("#" + (hex ?? "").TrimStart('#')); }
            catch { return fallback; }
        }

        /// <summary>
        /// Printable area in page pixels; Layout breaks pages against Bottom, and EndPage draws the
        /// footer from Bottom + 2 mm down.
        /// </summary>
        static readonly float Left = Mm(14);
        static readonly float Right = W - Mm(14);
        static readonly float Top = Mm(12);
        static readonly float Bottom = H - Mm(14);   // the footer sits below this

        sealed class Ctx
        {
            /// <summary>
            /// The surface every helper measures and draws on: the scratch probe's Graphics while
            /// measuring, and a new one for each page while painting.
            /// </summary>
            public Graphics G;
            public bool Draw;            // false on the measuring pass, true on the painting pass
            public int Page;
            public int Pages;            // known once the measuring pass has counted them
            /// <summary>
            /// Vertical cursor in page pixels; each drawing step moves it down, and every
            /// page-break check compares it with Bottom.
            /// </summary>
            public float Y;
            public BoqReport Rep;
            public BoqStyle St;
            public Font F, FB, FS, FT, FH;   // body, bold, small, title, section
            public Color Ink, Muted, Gold, HeadBack, HeadText, SecBack, SecText, Line, Alt;
            public Bitmap Bmp;                // the page being painted now
            public Action<Bitmap> Emit;       // hands a finished page to the writer
            public List<Bitmap> Done = new List<Bitmap>();
            public bool Trial;                // the free build, for the page-edge watermark

            /// <summary>
            /// The contractor's own logo, when one is set; the PDF writer places it on each page
            /// at the spot laid out for it.
            /// </summary>
            public System.Drawing.Image Own;
            /// <summary>
            /// Set by NewPage on every page in both passes; Y has just been reset to Top, so the
            /// rectangle is the same on each page, and WritePdf uses it to place the logo.
            /// </summary>
            public System.Drawing.RectangleF OwnRect;
        }

        public static void Export(BoqReport rep, string path)
        {
            BoqStyle st = rep.Style ?? new BoqStyle();
            string family = st.Font;
            // If the style's font is not installed, GDI+ returns a substitute whose Name differs
            // from the one requested; that, or any failure building the probe, switches the whole
            // document to Segoe UI.
            try { using (Font probe = new Font(family, 9f)) { if (probe.Name != family) family = "Segoe UI"; } }
            catch { family = "Segoe UI"; }

            // The logo is loaded once and stays alive through both layout passes, since NewPage
            // sizes the logo rectangle from it on every page.
            Ctx c = new Ctx { Rep = rep, St = st, Own = Core.BoqLogo.Load() };
            // Any failure reading the trial state leaves Trial false, so no watermark is drawn.
            try { c.Trial = TrialQuota.Limited; } catch { }
            // Body size is clamped to 7–12 pt: a style size of 14 gives 12, which Pt turns into 50
            // px; the small font is 1.5 pt less.
            float size = Math.Max(7, Math.Min(12, st.Size));
            c.F  = new Font(family, Pt(size), GraphicsUnit.Pixel);
            c.FB = new Font(family, Pt(size), FontStyle.Bold, GraphicsUnit.Pixel);
            c.FS = new Font(family, Pt(size - 1.5f), GraphicsUnit.Pixel);
            c.FT = new Font("Georgia", Pt(20), GraphicsUnit.Pixel);
            c.FH = new Font(family, Pt(size), FontStyle.Bold, GraphicsUnit.Pixel);
            // Each style colour falls back on its own; an unreadable section text colour becomes
            // the gold used for rules.
            c.Ink     = Hex(st.Text, Color.Black);
            c.Muted   = Color.FromArgb(110, 106, 98);
            c.Gold    = Color.FromArgb(166, 128, 62);
            c.HeadBack = Hex(st.HeadBack, Color.Black);
            c.HeadText = Hex(st.HeadText, Color.White);
            c.SecBack  = Hex(st.SecBack, Color.WhiteSmoke);
            c.SecText  = Hex(st.SecText, c.Gold);
            c.Line    = Hex(st.LineColor, Color.LightGray);
            c.Alt     = Hex(st.AltBack, Color.WhiteSmoke);

            // pass 1 counts the pages, so a section that crosses a break can know the page
            // the brought-forward total continues on
            using (Bitmap probe = new Bitmap(10, 10)) using (Graphics g = Graphics.FromImage(probe))
            {
                // Emit is still null here; EndPage returns before using it whenever Draw is false.
                c.G = g; c.Draw = false;
                Layout(c);
            }

            // Pass 2 paints. Each page is turned to JPEG the moment it is finished and its bitmap
            // goes; the JPEGs are kept for the writer, which needs every page for the page tree.
            int total = c.Page;
            List<byte[]> jpgs = new List<byte[]>();
            c.Pages = total;
            c.Draw = true; c.Page = 0;
            // EndPage calls this with each finished page and disposes the bitmap right after, so
            // the JPEG bytes are the only copy kept.
            c.Emit = bmp =>
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    ImageCodecInfo jpeg = null;
                    // Looks up the JPEG encoder so that quality 88 can be passed; if none is
                    // found, the plain Save is used without the quality setting.
                    foreach (ImageCodecInfo found in ImageCodecInfo.GetImageEncoders())
                        if (found.MimeType == "image/jpeg") jpeg = found;
                    EncoderParameters ep = new EncoderParameters(1);
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L);
                    if (jpeg != null) bmp.Save(ms, jpeg, ep); else bmp.Save(ms, ImageFormat.Jpeg);
                    jpgs.Add(ms.ToArray());
                }
            };
            Layout(c);

            // the logo on its own - the PDF writer lays it out against the page
            byte[] logoStream = null;
            int logoW = 0, logoH = 0;
            // A logo that was loaded but gave a zero-width rectangle is not embedded. A failed
            // encode is logged and leaves logoStream null, so WritePdf writes the pages with no
            // logo reference.
            if (c.Own != null && c.OwnRect.Width > 0)
            {
                try { logoStream = LogoStream(c.Own, out logoW, out logoH); }
                catch (Exception ex) { Core.Log.Write("boq pdf logo: " + ex.Message); }
                c.Own.Dispose();
            }

            WritePdf(path, jpgs, logoStream, logoW, logoH, c.OwnRect);
        }

        // ----- pages --------------------------------------------------

        /// <summary>The logo as zlib-compressed RGB - what /FlateDecode expects.</summary>
        static byte[] LogoStream(System.Drawing.Image img, out int w, out int h)
        {
            // Draws the logo at its own pixel size onto an opaque 24-bit white canvas, so the
            // output holds w × h × 3 bytes.
            w = img.Width; h = img.Height;
            using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);                 // a transparent mark would arrive black
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(img, 0, 0, w, h);
                }
                BitmapData d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                byte[] rgb = new byte[w * h * 3];
                try
                {
                    // Rows are read one stride at a time because GDI+ pads each row to a multiple
                    // of four bytes: a 3-pixel row holds 9 colour bytes in a 12-byte stride, and
                    // only the first w × 3 are used.
                    byte[] row = new byte[Math.Abs(d.Stride)];
                    for (int y = 0; y < h; y++)
                    {
                        // The pointer moves by the signed Stride for each row, so row y of the
                        // locked bitmap becomes row y of the output.
                        System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), row, 0, row.Length);
                        for (int x = 0; x < w; x++)       // BGR -> RGB, rows top-down
                        {
                            rgb[(y * w + x) * 3]     = row[x * 3 + 2];
                            rgb[(y * w + x) * 3 + 1] = row[x * 3 + 1];
                            rgb[(y * w + x) * 3 + 2] = row[x * 3];
                        }
                    }
                }
                finally { bmp.UnlockBits(d); }

                // zlib by hand: the 2-byte header and the Adler-32 trailer around a DEFLATE stream.
                // NoCompression keeps this trivial.
                using (MemoryStream z = new MemoryStream())
                {
                    // 0x78 0x9C is the zlib header for deflate with a 32 KB window; FlateDecode
                    // expects this wrapper, not bare DEFLATE.
                    z.WriteByte(0x78); z.WriteByte(0x9C);
                    // leaveOpen is true, so disposing the DeflateStream flushes its final block
                    // into z without closing z, which still needs the trailer.
                    using (var dfl = new System.IO.Compression.DeflateStream(z, System.IO.Compression.CompressionLevel.NoCompression, true))
                        dfl.Write(rgb, 0, rgb.Length);
                    uint a = 1, b = 0;
                    // Adler-32 over the uncompressed bytes: for input 1, 2 the sums go a = 2, b =
                    // 2, then a = 4, b = 6, giving 0x00060004.
                    foreach (byte v in rgb) { a = (a + v) % 65521; b = (b + a) % 65521; }
                    uint adler = (b << 16) | a;
                    // The checksum is written big-endian, as zlib requires.
                    z.WriteByte((byte)(adler >> 24)); z.WriteByte((byte)(adler >> 16));
                    z.WriteByte((byte)(adler >> 8));  z.WriteByte((byte)adler);
                    return z.ToArray();
                }
            }
        }

        /// <summary>
        /// Closes the current page first, so page n is footed and emitted before page n+1 exists;
        /// in the measuring pass only the counter and cursor move.
        /// </summary>
        static void NewPage(Ctx c)
        {
            EndPage(c);
            c.Page++;
            c.Y = Top;
            if (c.Draw)
            {
                // Each page gets its own 300 dpi bitmap and Graphics; EndPage disposes both.
                c.Bmp = new Bitmap(W, H);
                c.Bmp.SetResolution(Dpi, Dpi);
                c.G = Graphics.FromImage(c.Bmp);
                c.G.Clear(Color.White);
                c.G.SmoothingMode = SmoothingMode.AntiAlias;
                c.G.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                c.G.InterpolationMode = InterpolationMode.HighQualityBicubic;
            }
            // the contractor's logo, or the product's lockup when none is set
            System.Drawing.Image pic = c.Own ?? Brand.Lockup();
            float maxH = Mm(c.Own != null ? 14 : 9);
            if (pic != null)
            {
                // ph comes out as the drawn width and pw as the drawn height: a 400 × 100 logo
                // gives 14 mm × 4 = 56 mm wide by 14 mm high, while a 1000 × 100 one is capped at
                // 70 mm wide and 7 mm high.
                float ph = Math.Min(Mm(70), maxH * pic.Width / pic.Height);
                float pw = ph * pic.Height / pic.Width;
                // OwnRect is recorded in both passes, so the header height below is the same
                // whether or not the page is painted.
                if (c.Own != null) c.OwnRect = new RectangleF(Left, c.Y, ph, pw);
                else if (c.Draw) c.G.DrawImage(pic, Left, c.Y, ph, pw);
            }

            // the title block - repeated on every page, so the reader who opens on
            // page 4 knows whose tender this is
            string header = (string.IsNullOrEmpty(c.Rep.Project) ? "" : c.Rep.Project + "   ·   ") + Loc.T("Bill of Quantities");
            // Right-aligned 2 mm below the top margin, on the same band as the logo.
            Text(c, header, c.FS, c.Muted, Left, c.Y + Mm(2), Right - Left, StringAlignment.Far);
            // The cursor drops by the larger of the logo height and 60% of maxH, plus 1 mm; with
            // no contractor logo that is max(5.4, 9) = 9 mm.
            c.Y += Math.Max(maxH * 0.6f, c.Own != null ? c.OwnRect.Height : maxH) + Mm(1);
            c.Y += Mm(2);
            if (c.Draw) using (Pen p = new Pen(c.Gold, Mm(0.35f))) c.G.DrawLine(p, Left, c.Y, Right, c.Y);
            c.Y += Mm(4);
        }

        static void EndPage(Ctx c)
        {
            // Nothing is finished before the first page, in the measuring pass, or once the page
            // has already been emitted.
            if (c.Page == 0 || !c.Draw || c.Bmp == null) return;

            BoqSettings set = c.Rep.Settings ?? new BoqSettings();
            // The standard index is clamped into the Names table, so an out-of-range setting shows
            // the first or last name instead of throwing.
            string stamp = c.Rep.FromModel
                ? BoqStandards.Names[Math.Max(0, Math.Min(BoqStandards.Names.Length - 1, set.Standard))]
                : Loc.T("Bill typed by hand");
            using (Pen p = new Pen(c.Line, Mm(0.2f))) c.G.DrawLine(p, Left, Bottom + Mm(2), Right, Bottom + Mm(2));
            Text(c, stamp + "   ·   " + c.Rep.Date + "   ·   Pelvatra for Revit", c.FS, c.Muted, Left, Bottom + Mm(4), Right - Left, StringAlignment.Near);
            // Pages comes from the measuring pass; it is still 0 during that pass, but EndPage
            // draws nothing then.
            Text(c, Loc.T("Page") + " " + c.Page + " / " + c.Pages, c.FS, c.Muted, Left, Bottom + Mm(4), Right - Left, StringAlignment.Far);
            if (c.Trial) TrialMark(c);

            // Graphics is released before the bitmap is handed on, and the bitmap is disposed only
            // after Emit has turned it into JPEG bytes.
            c.G.Dispose();
            c.Emit(c.Bmp);
            c.Bmp.Dispose();
            c.Bmp = null;
        }

        /// <summary>
        /// The free build's mark: a large, faint diagonal across the middle of the page, plus a
        /// line at the foot of it.
        /// </summary>
        static void TrialMark(Ctx c)
        {
            // a rotated, faint diagonal marks a copied page without making the printed one
            // unreadable
            GraphicsState g = c.G.Save();
            try
            {
                c.G.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                // The origin moves to the page centre and rotates 24° counter-clockwise, so the
                // string centred on (0, 0) runs diagonally through the middle.
                c.G.TranslateTransform(W / 2f, H / 2f);
                c.G.RotateTransform(-24f);
                // Alpha 34 of 255, in the same gold as c.Gold, keeps the mark faint.
                using (Font f = new Font("Segoe UI Semibold", Pt(64), GraphicsUnit.Pixel))
                using (SolidBrush ink = new SolidBrush(Color.FromArgb(34, 166, 128, 62)))
                using (System.Drawing.StringFormat sf = new System.Drawing.StringFormat())
                {
                    sf.Alignment = System.Drawing.StringAlignment.Center;
                    sf.LineAlignment = System.Drawing.StringAlignment.Center;
                    c.G.DrawString("PELVATRA  FREE TRIAL", f, ink, 0, 0, sf);
                }
            }
            finally { c.G.Restore(g); }
            // Drawn after Restore, so it uses the untransformed page; it is centred on the footer
            // line, between the stamp and the page number.
            Text(c, "Made with the Pelvatra free trial  ·  trial-info.example", c.FS, c.Gold,
                Left, Bottom + Mm(4), Right - Left, StringAlignment.Center);
        }

        /// <summary>
        /// Measures the string at width w, draws it only while painting, and returns how far the
        /// caller should move down. Unwrapped text stays on one line, is trimmed with an ellipsis
        /// and advances 1.15 font heights; wrapped text advances by its measured height. Both
        /// passes get the same return value, which keeps their page breaks in step.
        /// </summary>
        static float Text(Ctx c, string s, Font f, Color col, float x, float y, float w, StringAlignment al, bool wrap = false)
        {
            using (StringFormat sf = new StringFormat { Alignment = al, Trimming = StringTrimming.EllipsisCharacter })
            {
                if (!wrap) sf.FormatFlags |= StringFormatFlags.NoWrap;
                // (int)w truncates the layout width to whole pixels for measuring.
                SizeF m = c.G.MeasureString(s ?? "", f, (int)w, sf);
                if (c.Draw) using (SolidBrush b = new SolidBrush(col))
                    c.G.DrawString(s ?? "", f, b, new RectangleF(x, y, w, wrap ? m.Height + 2 : f.Height * 1.3f), sf);
                return wrap ? m.Height : f.Height * 1.15f;
            }
        }

        static void Fill(Ctx c, Color col, float x, float y, float w, float h)
        {
            // Does nothing while measuring, since fills never move the cursor.
            if (!c.Draw) return;
            using (SolidBrush b = new SolidBrush(col)) c.G.FillRectangle(b, x, y, w, h);
        }

        static void Rule(Ctx c, float y, float w = 0.15f)
        {
            // Rules are skipped when the style's Lines is "None"; w is in millimetres, so 0.35 mm
            // ≈ 4.1 px.
            if (!c.Draw || c.St.Lines == "None") return;
            using (Pen p = new Pen(c.Line, Mm(w))) c.G.DrawLine(p, Left, y, Right, y);
        }

        static string Money(Ctx c, double v) { return c.St.Money(v, c.Rep.Currency); }

        static string Num(double v, int dec)
        {
            // Invariant culture with thousands separators: 1234.567 with dec 2 gives "1,234.57",
            // and dec 0 or below gives no decimal part.
            return v.ToString(dec <= 0 ? "#,##0" : "#,##0." + new string('0', dec), CultureInfo.InvariantCulture);
        }

        // ----- layout -------------------------------------------------

        static void Layout(Ctx c)
        {
            // Reset so each pass numbers pages from 1 and ends with Page equal to its page count.
            c.Page = 0;
            BoqReport rep = c.Rep;
            BoqSettings set = rep.Settings ?? new BoqSettings();
            // The summary figures come from BoqTotals, while the bill totals printed further down
            // are summed here from row amounts.
            BoqTotals tot = BoqTotals.Of(rep, set);

            NewPage(c);

            // heading
            Text(c, Loc.T("Bill of Quantities"), c.FT, c.Ink, Left, c.Y, Right - Left, StringAlignment.Near);
            c.Y += c.FT.Height * 1.25f;
            string stamp = rep.FromModel
                ? BoqStandards.Names[Math.Max(0, Math.Min(BoqStandards.Names.Length - 1, set.Standard))]
                : Loc.T("Bill typed by hand");
            Text(c, rep.Project + "   ·   " + rep.Date + "   ·   " + stamp + "   ·   " + Loc.T("Currency") + ": " + rep.Currency,
                c.F, c.Muted, Left, c.Y, Right - Left, StringAlignment.Near);
            c.Y += c.F.Height * 1.3f;
            if (rep.FromModel)
            {
                // The measurement-basis text wraps, and its measured height moves the cursor down.
                c.Y += Text(c, BoqStandards.Basis[Math.Max(0, Math.Min(BoqStandards.Basis.Length - 1, set.Standard))],
                    c.FS, c.Muted, Left, c.Y, Right - Left, StringAlignment.Near, wrap: true) + Mm(2);
            }
            c.Y += Mm(4);

            // ----- summary: the page the client is sent -------------------
            float sw = Mm(170);
            float sx = Left;
            float colAmt = Mm(45);
            float rowH = c.F.Height * 1.75f;
            // Breaks the page before a row that would cross Bottom, and summary rows get no
            // repeated heading. A row filled with HeadBack takes HeadText for its text. Unfilled
            // rows draw their own 170 mm rule, because Rule would span the full width.
            Action<string, string, bool, Color?> sumRow = (label, amount, bold, back) =>
            {
                if (c.Y + rowH > Bottom) NewPage(c);
                if (back != null) Fill(c, back.Value, sx, c.Y, sw, rowH);
                Font f = bold ? c.FB : c.F;
                Color colour = back != null && back.Value == c.HeadBack ? c.HeadText : c.Ink;
                Text(c, label, f, colour, sx + Mm(2), c.Y + rowH * 0.22f, sw - colAmt - Mm(4), StringAlignment.Near);
                Text(c, amount, f, colour, sx + sw - colAmt, c.Y + rowH * 0.22f, colAmt - Mm(2), StringAlignment.Far);
                c.Y += rowH;
                if (back == null && c.Draw && c.St.Lines != "None")
                    using (Pen p = new Pen(c.Line, Mm(0.15f))) c.G.DrawLine(p, sx, c.Y, sx + sw, c.Y);
            };

            Text(c, Loc.T("Summary"), c.FH, c.SecText, sx, c.Y, sw, StringAlignment.Near);
            c.Y += c.FH.Height * 1.4f;
            sumRow(Loc.T("Bill"), Loc.T("Amount"), true, c.HeadBack);
            // One row per bill total, with the key trimmed.
            foreach (KeyValuePair<string, double> b in tot.Bills) sumRow(b.Key.Trim(), Money(c, b.Value), false, null);
            c.Y += Mm(2);
            sumRow(Loc.T("Total of measured work"), Money(c, tot.Measured), true, null);
            // Adjustment rows appear only for non-zero percentages; "0.##" prints 12.5 as 12.5 and
            // 10 as 10.
            if (set.Prelims != 0) sumRow(Loc.T("Preliminaries / general requirements") + " (" + set.Prelims.ToString("0.##") + "%)", Money(c, tot.Prelims), false, null);
            if (set.Contingency != 0) sumRow(Loc.T("Contingency") + " (" + set.Contingency.ToString("0.##") + "%)", Money(c, tot.Contingency), false, null);
            if (set.Overheads != 0) sumRow(Loc.T("Overheads and profit") + " (" + set.Overheads.ToString("0.##") + "%)", Money(c, tot.Overheads), false, null);
            if (tot.Sums != 0) sumRow(Loc.T("Provisional and prime cost sums"), Money(c, tot.Sums), false, null);
            // With tax set, a pre-tax subtotal and the tax line come before the grand total;
            // TaxName replaces the word "tax" when it is given.
            if (set.Tax != 0)
            {
                sumRow(Loc.T("Total before") + " " + (string.IsNullOrEmpty(set.TaxName) ? Loc.T("tax") : set.TaxName), Money(c, tot.Subtotal), true, null);
                sumRow((string.IsNullOrEmpty(set.TaxName) ? Loc.T("Tax") : set.TaxName) + " (" + set.Tax.ToString("0.##") + "%)", Money(c, tot.Tax), false, null);
            }
            sumRow(Loc.T("GRAND TOTAL"), Money(c, tot.Grand), true, c.HeadBack);
            // Cost per m² appears only when both floor area and grand total are positive, so it
            // never divides by zero: 1,200,000 over 800 m² prints 1,500 per m².
            if (rep.FloorArea > 0 && tot.Grand > 0) sumRow(Loc.T("Gross floor area") + " " + Num(rep.FloorArea, 0) + " m²   ·   " + Loc.T("cost per m²"), Money(c, tot.Grand / rep.FloorArea), false, null);

            if (rep.FromModel)
            {
                // The note is kept whole on one page: it needs 4 mm plus one small line.
                if (c.Y + Mm(4) + c.FS.Height * 1.3f > Bottom) NewPage(c);
                c.Y += Mm(4);
                Text(c,
                    Loc.T("Reinforcement, formwork, earthworks and room finishes are estimated from the model; check them before tender."),
                    c.FS, c.Muted, Left, c.Y, Right - Left, StringAlignment.Near);
            }

            // ----- the bill, with its header row repeated on every new page -----
            float gw = Mm(24), gd = Mm(14), ga = Mm(28), gr = Mm(28), gm = Mm(36);
            // The description column takes what the fixed columns leave: about 269 mm between
            // margins minus 130 mm, so roughly 139 mm.
            float gdes = (Right - Left) - gw - gd - ga - gr - gm;
            // gx holds each column's left edge and gdw its width, in the order item, description,
            // unit, quantity, rate, amount.
            float[] gx = { Left, Left + gw, Left + gw + gdes, Left + gw + gdes + gd, Left + gw + gdes + gd + ga, Left + gw + gdes + gd + ga + gr };
            float[] gdw = { gw, gdes, gd, ga, gr, gm };
            float pad = Mm(1.6f);
            float rowH2 = c.F.Height * 1.2f;

            // Paints the column heading band, 1.8 font heights tall; Quantity, Rate and Amount are
            // right-aligned to match their figures.
            Action billHeader = () =>
            {
                float hh = c.F.Height * 1.8f;
                Fill(c, c.HeadBack, Left, c.Y, Right - Left, hh);
                string[] cols = { Loc.T("Item"), Loc.T("Description"), Loc.T("Unit"), Loc.T("Quantity"), Loc.T("Rate"), Loc.T("Amount") + " (" + rep.Currency + ")" };
                for (int k = 0; k < 6; k++)
                    Text(c, cols[k], c.FB, c.HeadText, gx[k] + pad, c.Y + hh * 0.22f, gdw[k] - 2 * pad, k >= 3 ? StringAlignment.Far : StringAlignment.Near);
                c.Y += hh;
            };
            // Writes a carried-forward or brought-forward line, 1.6 font heights tall, in the
            // description and amount columns, then a rule.
            Action<string, double, bool> subtotal = (label, v, top) =>
            {
                float hh = c.F.Height * 1.6f;
                Text(c, label, c.FB, c.Muted, gx[1] + pad, c.Y + hh * 0.2f, gdw[1] - 2 * pad, StringAlignment.Near);
                Text(c, Money(c, v), c.FB, c.Muted, gx[5] + pad, c.Y + hh * 0.2f, gdw[5] - 2 * pad, StringAlignment.Far);
                c.Y += hh;
                Rule(c, c.Y, 0.15f);
            };

            // The 2.2 font heights kept free above Bottom are where a carried-forward line (1.6)
            // or a bill total (1.8) goes after the last row that fits, so neither can run into the
            // footer.
            float lowest = c.F.Height * 2.2f;   // never start a bill with no room left for one row of it
            string curBill = null;
            double broughtForward = 0;
            int zebra = 0;

            // The bill always starts on a fresh page after the summary.
            NewPage(c);
            billHeader();

            for (int i = 0; i < rep.Rows.Count; i++)
            {
                BoqRow row = rep.Rows[i];

                // Rows are taken to be grouped by bill: a bill code that comes back after another
                // bill starts a new band, with its running total and zebra count reset.
                if (row.Bill != curBill)
                {
                    // a bill header with nothing after it at the foot of a page is a header with
                    // no quantities under it, which is wrong
                    float need = c.F.Height * 2 + rowH2 * 2 + Mm(4);
                    if (c.Y + need > Bottom - lowest) { NewPage(c); billHeader(); }

                    curBill = row.Bill; broughtForward = 0; zebra = 0;
                    float bh = c.F.Height * 1.8f;
                    c.Y += Mm(1.5f);
                    Fill(c, c.SecBack, Left, c.Y, Right - Left, bh);
                    // When the code and title are the same, the item column stays blank and the
                    // description column shows the code once, in capitals; otherwise the code sits
                    // in the item column and the title in the description column.
                    Text(c, row.Bill == row.BillTitle ? "" : row.Bill, c.FB, c.SecText, gx[0] + pad, c.Y + bh * 0.22f, gdw[0] - 2 * pad, StringAlignment.Near);
                    Text(c, (row.Bill == row.BillTitle ? row.Bill : row.BillTitle).ToUpperInvariant(), c.FB, c.SecText, gx[1] + pad, c.Y + bh * 0.22f, gdw[1] - 2 * pad, StringAlignment.Near);
                    c.Y += bh;
                }

                // measure the row, so it can start a page instead of being cut at the page edge
                float h;
                using (StringFormat sf = new StringFormat())
                    h = c.G.MeasureString(c.Rep.DescriptionWithExtras(row), c.F, (int)(gdw[1] - 2 * pad), sf).Height;
                // Example: with a 50 px font, a three-line description 150 px high gives rh = 150
                // + 2 × 18.9 ≈ 188 px; a short one uses the 60 px minimum instead.
                float rh = Math.Max(rowH2, h) + 2 * pad;

                // The row that does not fit moves whole to the next page; the carried-forward
                // amount covers only the rows already drawn, since broughtForward is added after
                // each row.
                if (c.Y + rh > Bottom - lowest)
                {
                    // carried on over the page, with both ends labelled as such - the reader's
                    // bill must not appear to go back to zero in the middle
                    subtotal(Loc.T("Carried forward"), broughtForward, false);
                    NewPage(c);
                    billHeader();
                    subtotal(Loc.T("Brought forward") + "   " + curBill, broughtForward, true);
                }

                zebra++;
                // zebra is reset for each bill, so shading starts on each bill's second row.
                if (c.St.Zebra && zebra % 2 == 0) Fill(c, c.Alt, Left, c.Y, Right - Left, rh);
                // Derived rows print their description in brown instead of the ink colour.
                Color col = row.Derived ? Color.FromArgb(120, 92, 40) : c.Ink;
                Text(c, row.Code, c.F, c.Ink, gx[0] + pad, c.Y + pad, gdw[0] - 2 * pad, StringAlignment.Near);
                Text(c, c.Rep.DescriptionWithExtras(row), c.F, col, gx[1] + pad, c.Y + pad, gdw[1] - 2 * pad, StringAlignment.Near, wrap: true);
                Text(c, BoqExport.UnitText(row.Unit), c.F, c.Ink, gx[2] + pad, c.Y + pad, gdw[2] - 2 * pad, StringAlignment.Near);
                Text(c, Num(row.Qty, 2), c.F, c.Ink, gx[3] + pad, c.Y + pad, gdw[3] - 2 * pad, StringAlignment.Far);
                // Zero rates and amounts print blank, while quantities always show two decimals.
                Text(c, row.Rate == 0 ? "" : Num(row.Rate, c.St.Decimals), c.F, c.Ink, gx[4] + pad, c.Y + pad, gdw[4] - 2 * pad, StringAlignment.Far);
                Text(c, row.Amount == 0 ? "" : Num(row.Amount, c.St.Decimals), c.F, c.Ink, gx[5] + pad, c.Y + pad, gdw[5] - 2 * pad, StringAlignment.Far);
                c.Y += rh;
                Rule(c, c.Y, 0.15f);

                broughtForward += row.Amount;

                // a bill ends, the way the QS's does: its own total, before the next one starts
                bool last = i == rep.Rows.Count - 1 || rep.Rows[i + 1].Bill != curBill;
                if (last)
                {
                    float th = c.F.Height * 1.8f;
                    Text(c, Loc.T("Total of bill") + " " + (row.Bill == row.BillTitle ? row.Bill : row.Bill + " " + row.BillTitle) + " " + Loc.T("carried to the summary"),
                        c.FB, c.Ink, gx[1] + pad, c.Y + th * 0.22f, gdw[1] - 2 * pad, StringAlignment.Near);
                    Text(c, Money(c, broughtForward), c.FB, c.Ink, gx[5] + pad, c.Y + th * 0.22f, gdw[5] - 2 * pad, StringAlignment.Far);
                    c.Y += th;
                    Rule(c, c.Y, 0.35f);
                    c.Y += Mm(2);
                }
            }

            // Finishes the last page: while painting this emits it, and while measuring it does
            // nothing.
            EndPage(c);
        }

        // ----- the PDF ------------------------------------------------

        /// <summary>
        /// PDF 1.4, one picture per page, with the logo as a second picture when there is one.
        /// </summary>
        static void WritePdf(string path, List<byte[]> pages, byte[] logo, int logoW, int logoH, RectangleF logoRect)
        {
            // A4 landscape, in PostScript points
            const double ptW = 841.89, ptH = 595.28;

            // FileMode.Create overwrites any existing file at the path.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                List<long> offsets = new List<long>();
                // Writes ASCII text at the current position; each offset is captured just before
                // its object, so the cross-reference table points at that object's first byte.
                Action<string> raw = s =>
                {
                    byte[] bb = Encoding.ASCII.GetBytes(s);
                    fs.Write(bb, 0, bb.Length);
                };

                raw("%PDF-1.4\n%\xE2\xE3\n");

                // objects: 1 catalog, 2 pages, then per page {page, content, image}, then the logo
                int n = pages.Count;
                // per page: page at 3+3i, content at 4+3i, image at 5+3i
                Func<int, int> pageObj = i => 3 + i * 3;
                // offsets is appended in object-number order, which the xref table relies on:
                // entry k is the offset of object k.
                offsets.Add(fs.Position);
                raw("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

                StringBuilder kids = new StringBuilder();
                // For two pages the objects are: catalog 1, page tree 2, pages 3 and 6, contents 4
                // and 7, images 5 and 8, and the logo 9.
                for (int i = 0; i < n; i++) kids.Append(pageObj(i)).Append(" 0 R ");
                offsets.Add(fs.Position);
                raw("2 0 obj\n<< /Type /Pages /Kids [" + kids + "] /Count " + n + " >>\nendobj\n");

                for (int i = 0; i < n; i++)
                {
                    int pg = pageObj(i), content = pg + 1, img = pg + 2;
                    offsets.Add(fs.Position);
                    int logoObj = 3 + n * 3;
                    // Each page refers to its own image as /Im0 and, when a logo exists, to the
                    // shared logo object as /Im1.
                    raw(pg + " 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " +
                        ptW.ToString(CultureInfo.InvariantCulture) + " " + ptH.ToString(CultureInfo.InvariantCulture) +
                        "] /Resources << /XObject << /Im0 " + img + " 0 R" +
                        (logo != null ? " /Im1 " + logoObj + " 0 R" : "") + " >> >> /Contents " + content + " 0 R >>\nendobj\n");

                    // Scales the unit image square to the full 841.89 × 595.28 pt page, so each
                    // JPEG covers the page exactly.
                    string stream = "q " + ptW.ToString(CultureInfo.InvariantCulture) + " 0 0 " +
                        ptH.ToString(CultureInfo.InvariantCulture) + " 0 0 cm /Im0 Do Q\n";
                    if (logo != null)
                    {
                        // the logo where it was laid out on the page. Image space is top-left;
                        // a PDF's origin is bottom-left.
                        Func<double, string> N = v => v.ToString("0.###", CultureInfo.InvariantCulture);
                        // Converts the pixel rectangle to points and flips y: the 14 mm left
                        // margin, 165.35 px, becomes 165.35 / 3508 × 841.89 ≈ 39.7 pt.
                        double x = logoRect.X / W * ptW;
                        double wd = logoRect.Width / W * ptW;
                        double hd = logoRect.Height / H * ptH;
                        double y = ptH - (logoRect.Y + logoRect.Height) / H * ptH;
                        stream += "q " + N(wd) + " 0 0 " + N(hd) + " " + N(x) + " " + N(y) + " cm /Im1 Do Q\n";
                    }
                    offsets.Add(fs.Position);
                    // /Length uses the string's character count, which equals its byte count
                    // because the stream is pure ASCII.
                    raw(content + " 0 obj\n<< /Length " + stream.Length + " >>\nstream\n" + stream + "endstream\nendobj\n");

                    offsets.Add(fs.Position);
                    // The JPEG is embedded as it is; DCTDecode lets the viewer decode it, and the
                    // declared size matches the page bitmap.
                    raw(img + " 0 obj\n<< /Type /XObject /Subtype /Image /Width " + W + " /Height " + H +
                        " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode" +
                        " /Length " + pages[i].Length + " >>\nstream\n");
                    fs.Write(pages[i], 0, pages[i].Length);
                    raw("\nendstream\nendobj\n");
                }

                if (logo != null)
                {
                    // the logo, as zlib-compressed RGB
                    offsets.Add(fs.Position);
                    // Object number 3 + 3n follows the last page image, so the offsets list stays
                    // in order.
                    raw((3 + n * 3) + " 0 obj\n<< /Type /XObject /Subtype /Image /Width " + logoW + " /Height " + logoH +
                        " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Interpolate true" +
                        " /Filter /FlateDecode /Length " + logo.Length + " >>\nstream\n");
                    fs.Write(logo, 0, logo.Length);
                    raw("\nendstream\nendobj\n");
                }

                long xref = fs.Position;
                StringBuilder xr = new StringBuilder();
                // The table starts at object 0, the required free entry, so its size is one more
                // than the number of written objects; each entry is a 10-digit offset.
                xr.Append("xref\n0 ").Append(offsets.Count + 1).Append("\n0000000000 65535 f \n");
                foreach (long o in offsets) xr.Append(o.ToString("0000000000")).Append(" 00000 n \n");
                xr.Append("trailer\n<< /Size ").Append(offsets.Count + 1).Append(" /Root 1 0 R >>\n");
                // startxref gives the byte position of the xref keyword, captured before the table
                // was written.
                xr.Append("startxref\n").Append(xref).Append("\n%%EOF\n");
                raw(xr.ToString());
            }
        }
    }
}
