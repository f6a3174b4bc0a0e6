using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Miniatur-siły-od-PNG i eksport otwartego rysunku jako PNG / JPEG / PDF.
    /// Nic Revita nie zależy — czyste .NET.
    /// </summary>
    public static class ImageExport
    {
        public const string Filter =
            "PDF (*.pdf)|*.pdf|PNG picture (*.png)|*.png|JPEG picture (*.jpg)|*.jpg";

        public static void Save(Bitmap b, string path)
        {
            // A null extension is treated as empty. Any extension other than pdf, jpg or jpeg gets
            // PNG bytes.
            switch ((Path.GetExtension(path) ?? "").ToLowerInvariant())
            {
                case ".pdf": Pdf(b, path); break;
                case ".jpg":
                case ".jpeg": Jpeg(b, path, 92L); break;
                default: b.Save(path, ImageFormat.Png); break;
            }
        }

        public static byte[] JpegBytes(Bitmap b, long quality)
        {
            ImageCodecInfo codec = null;
            // Takes the last encoder with the JPEG MIME type. Without one, it saves at default
            // quality.
            foreach (var c in ImageCodecInfo.GetImageEncoders())
                if (c.MimeType == "image/jpeg") codec = c;
            using (var ms = new MemoryStream())
            {
                // JPEG has no alpha, so the picture is drawn onto opaque white first and
                // transparent areas come out white.
                using (var flat = new Bitmap(b.Width, b.Height, PixelFormat.Format24bppRgb))
                {
                    using (var g = Graphics.FromImage(flat))
                    {
                        g.Clear(System.Drawing.Color.White);
                        g.DrawImage(b, 0, 0, b.Width, b.Height);
                    }
                    if (codec != null)
                    {
                        var ep = new EncoderParameters(1);
                        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                        flat.Save(ms, codec, ep);
                    }
                    else flat.Save(ms, ImageFormat.Jpeg);
                }
                return ms.ToArray();
            }
        }

        public static void Jpeg(Bitmap b, string path, long quality)
        {
            File.WriteAllBytes(path, JpegBytes(b, quality));
        }

        /// <summary>Jednostronicowy PDF z obrazem JPEG (DCTDecode) — minimalny
        /// valid PDF, punkty typograficzne, wymiar proporcjonalny do bitmapy.</summary>
        public static void Pdf(Bitmap b, string path)
        {
            byte[] jpg = JpegBytes(b, 93L);
            // dłuższy bok strony zawsze 1190.55pt, krótszy proporcjonalnie do bitmapy
            double W, H;
            // Example: a 2000x1000 bitmap gives a page of 1190.55 by about 595.28 points.
            if ((double)b.Width >= b.Height) { W = 1190.55; H = W * b.Height / b.Width; }
            else { H = 1190.55; W = H * b.Width / b.Height; }
            // Invariant culture keeps a decimal point, as PDF syntax requires.
            string nW = W.ToString("0.##", CultureInfo.InvariantCulture);
            string nH = H.ToString("0.##", CultureInfo.InvariantCulture);

            using (var ms = new MemoryStream())
            {
                var offsets = new System.Collections.Generic.List<long>();
                Action<string> wr = t => { byte[] d = Encoding.ASCII.GetBytes(t); ms.Write(d, 0, d.Length); };
                wr("%PDF-1.4\n%âãÏÓ\n");
                // Offsets are taken just before each object, in object order 1 to 5, which is the
                // order the xref table lists them.
                offsets.Add(ms.Position); wr("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                offsets.Add(ms.Position); wr("2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
                offsets.Add(ms.Position); wr("3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + nW + " " + nH +
                                    "] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>\nendobj\n");
                offsets.Add(ms.Position);
                wr("4 0 obj\n<< /Type /XObject /Subtype /Image /Width " + b.Width + " /Height " + b.Height +
                   " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpg.Length + " >>\nstream\n");
                ms.Write(jpg, 0, jpg.Length);
                wr("\nendstream\nendobj\n");
                // The cm matrix scales the unit image square to the full page.
                string content = "q " + nW + " 0 0 " + nH + " 0 0 cm /Im0 Do Q";
                // content is ASCII, so its character count equals its byte count.
                offsets.Add(ms.Position); wr("5 0 obj\n<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream\nendobj\n");
                long xref = ms.Position;
                // Entry 0 is the free head and objects 1 to 5 follow, which matches /Size 6. Every
                // entry is exactly 20 bytes, including the trailing space.
                wr("xref\n0 6\n0000000000 65535 f \n");
                foreach (long o in offsets) wr(o.ToString("0000000000") + " 00000 n \n");
                wr("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                File.WriteAllBytes(path, ms.ToArray());
            }
        }

        /// <summary>Zapis przez SaveFileDialog(AddExtension dopisuje rozszerzenie
        /// stosownie do filtra). Zwraca zapisaną ścieżkę albo null przy anulowaniu.</summary>
        public static string Ask(IWin32Window owner, string name, Func<Bitmap> make)
        {
            using (var d = new SaveFileDialog
            {
                Filter = Filter, FileName = name, Title = "Pelvatra - export", AddExtension = true
            })
            {
                if (d.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return null;
                // The bitmap is built only after OK and is disposed right after saving.
                using (var b = make()) Save(b, d.FileName);
                return d.FileName;
            }
        }
    }

    /// <summary>Szary wzór (0=ciemny, 255=jasny) do grawerunku z szarością.
    /// `data` = stan fasady: "W,H|base64(bajty)". Dekodowanie cache'owane per wątek.</summary>
    public static class ImagePattern
    {
        public class Raster { public int W, H; public byte[] V; }

        /// <summary>
        /// One decoded string is cached per thread, so per-sample calls with the same data skip
        /// base64 decoding. A failed decode is cached as null too. The returned Raster is shared,
        /// so callers must not change V.
        /// </summary>
        [ThreadStatic] private static string lastKey;
        [ThreadStatic] private static Raster last;

        /// <summary>Z mapy szarości (row-major) -> stan fasady.</summary>
        public static string Encode(int w, int h, byte[] gray)
        {
            return w.ToString() + "," + h.ToString() + "|" + Convert.ToBase64String(gray);
        }

        public static Raster Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            if (s == lastKey) return last;
            Raster r = null;
            try
            {
                // A missing '|' or ',' or a bad number throws, and the catch below turns that into
                // null.
                int bar = s.IndexOf('|');
                string[] head = s.Substring(0, bar).Split(',');
                r = new Raster
                {
                    W = int.Parse(head[0], CultureInfo.InvariantCulture),
                    H = int.Parse(head[1], CultureInfo.InvariantCulture),
                    V = Convert.FromBase64String(s.Substring(bar + 1))
                };
                if (r.V.Length != r.W * r.H) r = null;    // uszkodzony stan -> bez wzoru
            }
            catch { r = null; }
            lastKey = s; last = r;
            return r;
        }

        /// <summary>Szarość 0..1 dla uv (0..1 wewnątrz dziury), cover zabiera
        /// nadmiar z krótszej osi (jak w HTML). 1 = poza obrazkiem.</summary>
        /// <summary>fit: 0=cover, 1=contain(oba pasy, reszta 1), 2=tile (stała gęstość).
        /// contrast 1=płasko (0.5), >1 mocniej, <1 łagodniej.</summary>
        public static double Value(string data, double u, double v, double aspect, int fit, double tiles, double contrast)
        {
            Raster r = Decode(data);
            // Missing or invalid data yields flat mid-grey.
            if (r == null) return 0.5;
            // Aspect is clamped to at least 0.02 so the later divisions stay finite.
            double asp = Math.Max(0.02, aspect), imgAsp = (double)r.W / r.H;
            double iu, iv;
            if (fit == 2)   // tile: stała fizyczna gęstość kafli (`tiles` na szerokość panelu)
            {
                double tw = 1.0 / Math.Max(0.2, tiles);     // jeden kafel = 1/tiles paneli szerokości
                // Tile height keeps the image aspect. Example: tiles 4, aspect 2, square image
                // gives tw 0.25 and th 0.5.
                double th = tw * asp / imgAsp;
                // C# % keeps the sign of the dividend, so negative u or v needs the wrap on the
                // next line.
                iu = (u / tw) % 1.0;
                iv = (v / Math.Max(1e-6, th)) % 1.0;
                if (iu < 0) iu += 1; if (iv < 0) iv += 1;
            }
            else
            {
                bool wide = asp > imgAsp;
                double sx, sy;                              // półoś obrazka względem dziury
                if (fit == 0)                               // cover: utnij nadmiar
                {
                    if (wide) { sx = 1; sy = imgAsp / asp; } else { sx = asp / imgAsp; sy = 1; }
                }
                else                                        // contain: nie utnij, reszta tła=1
                {
                    if (wide) { sx = asp / imgAsp; sy = 1; } else { sx = 1; sy = imgAsp / asp; }
                }
                iu = 0.5 + (u - 0.5) * sx;
                iv = 0.5 + (v - 0.5) * sy;
                // Samples outside the image read as 1, the light value.
                if (iu < 0 || iu > 1 || iv < 0 || iv > 1) return 1.0;   // poza: krajobraz
            }
            // The (1 - iv) flip puts v = 0 on the last raster row. Scaling by W-1 makes iu = 1
            // land exactly on the last pixel, and x1/y1 are clamped to it.
            double px = iu * (r.W - 1), py = (1 - iv) * (r.H - 1);
            int x0 = (int)px, y0 = (int)py, x1 = Math.Min(r.W - 1, x0 + 1), y1 = Math.Min(r.H - 1, y0 + 1);
            double fx = px - x0, fy = py - y0;
            double p00 = r.V[y0 * r.W + x0], p10 = r.V[y0 * r.W + x1], p01 = r.V[y1 * r.W + x0], p11 = r.V[y1 * r.W + x1];
            double bilin = (((p00 * (1 - fx) + p10 * fx) * (1 - fy)) + ((p01 * (1 - fx) + p11 * fx) * fy)) / 255.0;
            // kontrast wokół 0.5: <1 zbliża do płaskiego (poza zakresem 0..1 obetnie Value)
            return Math.Max(0.0, Math.Min(1.0, 0.5 + (bilin - 0.5) * Math.Max(0.2, contrast)));
        }

        // ---- trace: bitmapa -> kontur
        // binarny próg -> komponenty spójne -> największa dziura -> piksele
        // graniczne (Moore) -> wygładzenie -> Ramer-Douglas-Peucker ->
        // wsp. w jednostkach KWADRATU, Y w górę, CCW (gotowy Points do Wall).

        /// <summary>Próg <paramref name="threshold"/> 0..1: domyślnie ciemne = dziura
        /// (elewacja, szkic); light=true -> jasne = dziura (pochwyt z ekranu, gdzie
        /// dziura to wyraźnie jaśniejszy rysunek budynku).</summary>
        public static string Trace(string data, double threshold, bool light)
        {
            Raster r = Decode(data);
            if (r == null) return "";
            // A one-pixel background border keeps every component off the array edge, so the
            // outline always closes.
            int W = r.W + 2, H = r.H + 2;                    // ramka tła: zew. kontur zamknięty
            bool[] bin = new bool[W * H];
            for (int y = 0; y < r.H; y++)
                for (int x = 0; x < r.W; x++)
                {
                    double g = r.V[y * r.W + x] / 255.0;
                    // The comparisons are strict, so a pixel exactly at the threshold counts as
                    // background.
                    bin[(y + 1) * W + x + 1] = light ? (g > threshold) : (g < threshold);
                }
            int[] lab = new int[W * H];
            int best = 0, bestN = 0, comp = 0;
            var stack = new System.Collections.Generic.Stack<int>();
            // An explicit stack gives a 4-connected fill with no recursion-depth limit.
            for (int i = 0; i < bin.Length; i++)
            {
                if (!bin[i] || lab[i] != 0) continue;
                comp++;
                int n = 0;
                stack.Push(i); lab[i] = comp;
                while (stack.Count > 0)
                {
                    int cur = stack.Pop(); n++;
                    int cx = cur % W;
                    int[] nb = { cur - 1, cur + 1, cur - W, cur + W };
                    foreach (int nx in nb)
                    {
                        if (nx < 0 || nx >= bin.Length) continue;
                        // An index of ±1 at a row end wraps into the next row. A column jump of
                        // more than 1 marks such a step, and it is rejected.
                        int nral = Math.Abs(nx % W - cx);   // lewa/prawa krawędź wiersza = sąsiad w pamięci, nie w pionie
                        if (nral > 1) continue;
                        if (!bin[nx] || lab[nx] != 0) continue;
                        lab[nx] = comp; stack.Push(nx);
                    }
                }
                // Strict > keeps the earlier component on ties.
                if (n > bestN) { bestN = n; best = comp; }
            }
            if (bestN < 12) return "";                       // brak/za mała dziura
            // startowy piksel największego komponentu
            int start = -1;
            // The first hit in a row-major scan is the top-left pixel of the component, so its
            // left and upper neighbours are background; that is why tracing starts with dir 7.
            for (int i = 0; i < bin.Length; i++) if (lab[i] == best) { start = i; break; }
            int[] dx = { 1, 1, 0, -1, -1, -1, 0, 1 }, dy = { 0, 1, 1, 1, 0, -1, -1, -1 };
            var pts = new System.Collections.Generic.List<Pt2>();
            int cx0 = start % W, cy0 = start / W;
            int dir = 7, guard = 0;
            int sx = cx0, sy = cy0;
            do
            {
                pts.Add(new Pt2(cx0, cy0));
                bool moved = false;
                for (int k = 0; k < 8; k++)
                {
                    // Moore tracing: the search starts two steps back from the last move and turns
                    // clockwise on screen. Only pixels of the chosen component count, so other
                    // blobs and inner holes are ignored.
                    int nd = (dir + 6 + k) % 8;              // D1: od prawego sąsiada wstecz CCW
                    int nxx = cx0 + dx[nd], nyy = cy0 + dy[nd];
                    if (nxx < 0 || nyy < 0 || nxx >= W || nyy >= H) continue;
                    if (lab[nyy * W + nxx] == best) { cx0 = nxx; cy0 = nyy; dir = nd; moved = true; break; }
                }
                // Stops on return to the start, or at once for an isolated pixel. The guard caps
                // the walk at 200000 steps. The start point is not added a second time.
                if (!moved || (cx0 == sx && cy0 == sy)) break;
            } while (++guard < 200000);
            if (pts.Count < 8) return "";
            // kolejność dodania = D1 = CCW w układzie obrazka (Y w dół)
            // wygładź (3 iteracje średnia 1-2-1), przerzedź RDP
            for (int it = 0; it < 3; it++)
            {
                var sm = new System.Collections.Generic.List<Pt2>(pts.Count);
                for (int i = 0; i < pts.Count; i++)
                {
                    Pt2 a = pts[(i - 1 + pts.Count) % pts.Count], b = pts[i], c = pts[(i + 1) % pts.Count];
                    sm.Add(new Pt2((a.X + 2 * b.X + c.X) / 4, (a.Y + 2 * b.Y + c.Y) / 4));
                }
                pts = sm;
            }
            // Tolerance is 0.6% of the longer raster side; for example, 500 px gives 3 px.
            pts = Simplify(pts, Math.Max(r.W, r.H) * 0.006);
            if (pts.Count < 3) return "";
            // trafo do (-.5..0.5): dłuższy bok = 1, krótszy proporcjonalnie. Y -> góra.
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (Pt2 p in pts) { minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X); minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y); }
            // The longer bounding-box side becomes 1, so that axis spans -0.5..0.5. Y is negated
            // so it points up.
            double norm = Math.Max(maxX - minX, maxY - minY);
            var sb = new StringBuilder();
            foreach (Pt2 p in pts)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(((p.X - (minX + maxX) / 2) / norm).ToString("0.####", CultureInfo.InvariantCulture))
                  .Append(',').Append(((-(p.Y - (minY + maxY) / 2)) / norm).ToString("0.####", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Punkty konturu z konwersji (bez domykania duplikatem). CCW wg znaku
        /// pola Gaussa, gotowe do pola Wall.Points.</summary>
        public static System.Collections.Generic.List<Pt2> Points(string s)
        {
            var pts = new System.Collections.Generic.List<Pt2>();
            if (string.IsNullOrEmpty(s)) return pts;
            // Parts that do not parse as two invariant numbers are skipped without error.
            foreach (var part in s.Split(';'))
            {
                var xy = part.Split(',');
                double x, y;
                if (xy.Length == 2 && double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                    double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    pts.Add(new Pt2(x, y));
            }
            // The order is reversed whenever SketchModel.SignedArea is negative.
            if (SketchModel.SignedArea(pts) < 0) pts.Reverse();
            return pts;
        }

        // kotwicowy RDP: kontur jest pętlą, więc Ramer-Douglas-Peucker z ciętymi końcami
        // (stałe 0,0 / N-1) zostawia dłuższy boczny brzeg bez punktu pośredniego. Tutaj:
        //   1) kotwice = dwa najbardziej odległe punkty, prostuj odrębnie każdy łuk między
        //      nimi (każda prosta >tol dzieli nadal i punktem pośrednim);
        //   2) raz asfaltowana prosta ELIMINUJE wszystko, co leżało <= tol: RDP-owanie wewnątrz
        //      takiego łuku znowu zostawiało ostatki (mikro-kanty ~0,48m) po bokach elewacji.
        private static System.Collections.Generic.List<Pt2> Simplify(System.Collections.Generic.List<Pt2> pts, double tol)
        {
            int n = pts.Count;
            int ia = 0, ib = 0; double best2 = -1;
            // Samples with stride n/60, so about 60x60 pairs are checked instead of n². The
            // anchors only approximate the farthest pair, and ia < ib always holds.
            for (int i = 0; i < n; i += Math.Max(1, n / 60))
                for (int j = i + 1; j < n; j += Math.Max(1, n / 60))
                {
                    double d = SketchModel.Dist(pts[i], pts[j]);
                    if (d > best2) { best2 = d; ia = i; ib = j; }
                }
            var arc1 = new System.Collections.Generic.List<Pt2>();
            for (int k = ia; k <= ib; k++) arc1.Add(pts[k]);
            var arc2 = new System.Collections.Generic.List<Pt2>();
            // Runs from ib past the end and wraps back to ia, so the two arcs together cover the
            // whole loop.
            for (int k = ib; k <= ia + n; k++) arc2.Add(pts[k % n]);
            var s1 = DP(arc1, tol);
            var s2 = DP(arc2, tol);
            // Each arc ends on the other's first point. Dropping that last point avoids duplicates
            // and leaves the loop without a closing repeat.
            s1.RemoveAt(s1.Count - 1);
            s2.RemoveAt(s2.Count - 1);
            s1.AddRange(s2);
            return s1;
        }

        private static System.Collections.Generic.List<Pt2> DP(System.Collections.Generic.List<Pt2> p, double tol)
        {
            if (p.Count < 3) return new System.Collections.Generic.List<Pt2>(p);
            Pt2 a = p[0], b = p[p.Count - 1];
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            int worst = -1; double wd = -1;
            for (int i = 1; i < p.Count - 1; i++)
            {
                // When the chord endpoints coincide, the distance to a is used instead of the
                // distance to the line.
                double d = len < 1e-9 ? SketchModel.Dist(p[i], a)
                    : Math.Abs((p[i].X - a.X) * dy - (p[i].Y - a.Y) * dx) / len;
                if (d > wd) { wd = d; worst = i; }
            }
            if (wd <= tol) { return new System.Collections.Generic.List<Pt2> { a, b }; }
            // Both halves share the worst point, and it is dropped from the left half before
            // joining.
            var l = DP(p.GetRange(0, worst + 1), tol);
            var r = DP(p.GetRange(worst, p.Count - worst), tol);
            l.RemoveAt(l.Count - 1);
            l.AddRange(r);
            return l;
        }
    }
}
