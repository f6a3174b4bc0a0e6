using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The presentation board's backdrop, drawn the same way for the print
    /// slide and the film slide.
    ///
    /// Plain colours, textures (paper, grid, dots, isometric, blueprint),
    /// gradients and glows, all drawn as vectors so they stay crisp at any
    /// size.
    /// </summary>
    public static class ZoningBack
    {
        public enum K
        {
            Theme, Solid, Gradient, Glow,
            Grid, Dots, Blueprint, Paper, Iso,
            Custom, Transparent
        }

        public class Style
        {
            public string Name;
            public K Kind;
            public Color A;
            public Color B;
            public Color Line;
            /// <summary>
            /// A negative b makes B the same as A; a negative line leaves Line as Color.Empty.
            /// </summary>
            public Style(string n, K k, int a, int b = -1, int line = -1)
            {
                Name = n;
                Kind = k;
                // Color.FromArgb(int) reads the top byte as alpha, and these values carry none, so
                // alpha is forced to 255; without it every style would be fully transparent.
                A = Color.FromArgb(255, Color.FromArgb(a));
                B = Color.FromArgb(255, Color.FromArgb(b < 0 ? a : b));
                Line = line < 0 ? Color.Empty : Color.FromArgb(255, Color.FromArgb(line));
            }
        }

        /// <summary>
        /// p.Back is an index into this array, so reordering or inserting entries changes which
        /// style an existing index picks.
        /// </summary>
        public static readonly Style[] All = new Style[]
        {
            // ------------- plain ---------------------------------------
            new Style("The theme's colour", K.Theme, 0xFFFFFF),
            new Style("White",              K.Solid, 0xFFFFFF),
            new Style("Warm paper",         K.Solid, 0xF6F1E7),
            new Style("Ivory",              K.Solid, 0xFBF8F1),
            new Style("Light grey",         K.Solid, 0xEFEFED),
            new Style("Stone",              K.Solid, 0xE3DED5),
            new Style("Sand",               K.Solid, 0xEADCC3),
            new Style("Sage",               K.Solid, 0xDDE4D6),
            new Style("Blush",              K.Solid, 0xF3E4DF),
            new Style("Sky",                K.Solid, 0xE2ECF3),
            new Style("Charcoal",           K.Solid, 0x26272B),
            new Style("Black",              K.Solid, 0x0B0C0F),
            new Style("Navy",               K.Solid, 0x16223A),
            new Style("Forest green",       K.Solid, 0x1E2B22),

            // ------------- textures ------------------------------------
            new Style("Kraft paper",        K.Paper, 0xD3BC97, 0xC4AA82),
            new Style("Concrete",           K.Paper, 0xCDCAC4, 0xB9B5AE),
            new Style("Watercolour paper",  K.Paper, 0xF8F4EC, 0xEDE5D6),
            new Style("Grid paper",         K.Grid, 0xFFFFFF, 0xFFFFFF, 0xDDE3E8),
            new Style("Dot grid",           K.Dots, 0xFBFAF7, 0xFBFAF7, 0xC9C6BF),
            new Style("Engineering paper",  K.Grid, 0xEEF4EA, 0xEEF4EA, 0xC5D8C0),
            new Style("Isometric grid",     K.Iso, 0xFFFFFF, 0xFFFFFF, 0xE1E4E8),
            new Style("Blueprint",          K.Blueprint, 0x1C3D6E, 0x163257, 0x4F72A3),
            new Style("Dark grid",          K.Grid, 0x141518, 0x141518, 0x2A2C31),

            // ------------- gradients -----------------------------------
            new Style("Mist (white to grey)",  K.Gradient, 0xFFFFFF, 0xE4E6E8),
            new Style("Sand gradient",         K.Gradient, 0xF5ECDC, 0xDCC6A0),
            new Style("Rose gold",             K.Gradient, 0xF7E7E0, 0xE2BFAE),
            new Style("Mint",                  K.Gradient, 0xEEF7F2, 0xCFE6DA),
            new Style("Dusk",                  K.Gradient, 0x2A3550, 0x4A3448),
            new Style("Ocean",                 K.Gradient, 0x0F2A3A, 0x1D5068),
            new Style("Forest",                K.Gradient, 0x1C2A21, 0x3A5242),
            new Style("Night glow (dark, warm light)", K.Glow, 0x0B0C0F, 0xCFAE72),
            new Style("Studio light (grey)",   K.Glow, 0x2B2C30, 0xB8BCC4),
            new Style("Soft daylight",         K.Glow, 0xE9E6DF, 0xFFFFFF),

            // ------------- your own ------------------------------------
            new Style("Your own colour...", K.Custom, 0xF6F1E7),
            new Style("Transparent (PNG only)", K.Transparent, 0xFFFFFF)
        };

        public static Style Get(int i)
        {
            // Out-of-range indexes clamp: a negative one gives the first entry, a too-large one
            // the last.
            return All[Math.Max(0, Math.Min(All.Length - 1, i))];
        }

        public static Color BaseOf(ZoningParameters p)
        {
            Style s = Get(p.Back);
            switch (s.Kind)
            {
                case K.Theme:  return ZoningDialog.BackOf(p.Theme);
                // The mask keeps only the RGB bytes of BackRgb, and alpha is always 255.
                case K.Custom: return Color.FromArgb(255, Color.FromArgb(p.BackRgb & 0xFFFFFF));
                default:        return s.A;
            }
        }

        /// True when transparent AND there's no photo behind the plate.
        public static bool Transparent(ZoningParameters p)
        {
            return Get(p.Back).Kind == K.Transparent
                && string.IsNullOrEmpty(p.BackImage);
        }

        private static double Lum(Color c)
        {
            // The weights sum to 1, so the result runs from 0 (black) to 1 (white).
            return (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
        }

        /// True when the backdrop overall is dark enough that everything
        /// drawn on it must be light (field card, hatch, caption).
        public static bool IsDark(Bitmap bg)
        {
            if (bg == null) return false;
            using (var small = new Bitmap(12, 12))
            {
                using (Graphics g = Graphics.FromImage(small))
                {
                    // Cleared to white first so transparent areas count as light; a fully
                    // transparent backdrop never reads as dark.
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(bg, new Rectangle(0, 0, 12, 12));
                }
                double sum = 0;
                for (int x = 0; x < 12; x++)
                    for (int y = 0; y < 12; y++)
                        sum += Lum(small.GetPixel(x, y));
                // This is the mean over 144 samples; anything under half brightness counts as
                // dark.
                return (sum / 144.0) < 0.5;
            }
        }

        // ------------------------------------------------------------------
        // The backdrop is asked for on every repaint, so the render is keyed
        // on the handful of values it depends on and reused.
        private static string cacheKey;
        private static Bitmap cache;

        /// <summary>
        /// The backdrop as a bitmap — cached. <paramref name="film"/> makes a
        /// transparent backdrop a light glow, for video.
        /// </summary>
        public static Bitmap Make(ZoningParameters p, int W, int H, bool film)
        {
            // The backdrop depends on the size, the pattern, our colours, the
            // theme (for the untouched one), the photo's settings, and the
            // photo's identity — path, last-write time and size, since the
            // same file may be saved back with new content.
            string key = W + "x" + H + "|" + film + "|" + p.Back + "|"
                + p.BackRgb + "|" + p.Theme + "|"
                + (p.BackImage ?? "") + "|" + p.BackFit + "|" + p.BackShow
                + "|" + Stamp(p.BackImage);
            // The returned bitmap belongs to the cache. Callers must not dispose it, and it is
            // disposed as soon as Make renders for a different key.
            if (key == cacheKey && cache != null) return cache;

            // A 32-bit ARGB format is needed so a transparent backdrop keeps its alpha when
            // cleared.
            var b = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            b.SetResolution(96f, 96f);
            Style s = Get(p.Back);

            // Film has no theme colour or transparency, so both become the first Glow entry in
            // All. From here on s is the substitute, so baseCol below uses the glow's colour, not
            // the theme's.
            if (film && s.Kind == K.Theme) s = Get(Array.FindIndex(All, x => x.Kind == K.Glow));
            if (film && s.Kind == K.Transparent) s = Get(Array.FindIndex(All, x => x.Kind == K.Glow));

            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Sizes are designed for a 1080-pixel short side: unit is 1 at 1920x1080 and about
                // 0.24 for a 384x256 swatch render.
                float unit = Math.Min(W, H) / 1080f;
                // This is the same choice as BaseOf, so the two must change together.
                Color baseCol = s.Kind == K.Theme ? ZoningDialog.BackOf(p.Theme)
                    : s.Kind == K.Custom ? Color.FromArgb(255, Color.FromArgb(p.BackRgb & 0xFFFFFF))
                    : s.A;

                // When transparent, clear to full transparency and skip the
                // colour fill — only the photo will draw, so its own alpha
                // carries through.
                if (s.Kind == K.Transparent)
                    g.Clear(Color.Transparent);
                else
                    g.Clear(baseCol);

                switch (s.Kind)
                {
                    case K.Gradient:
                        using (var br = new LinearGradientBrush(
                            new Rectangle(0, 0, W, H), s.A, s.B, 60f))
                            g.FillRectangle(br, 0, 0, W, H);
                        break;

                    case K.Glow:
                        using (var path = new GraphicsPath())
                        {
                            // The ellipse is centred 50% across and 40% down, with radii of 0.8W
                            // and 0.62H. It overhangs the frame, so the light sits above the
                            // middle and some is still left at the frame edges.
                            path.AddEllipse(W * 0.5f - W * 0.8f, H * 0.4f - H * 0.62f,
                                            W * 1.6f, H * 1.24f);
                            using (var br = new PathGradientBrush(path))
                            {
                                // A dark base gets a faint centre (alpha 40) and a light base a
                                // strong one (160); the rim fades to alpha 0.
                                br.CenterColor = Color.FromArgb(
                                    Lum(s.A) < 0.5 ? 40 : 160, s.B);
                                br.SurroundColors = new Color[] { Color.FromArgb(0, s.B) };
                                g.FillRectangle(br, 0, 0, W, H);
                            }
                        }
                        break;

                    case K.Grid:
                    case K.Blueprint:
                        {
                            // Blueprint repaints the frame with a vertical gradient over the
                            // cleared colour; Grid keeps the flat fill.
                            if (s.Kind == K.Blueprint)
                                using (var br = new LinearGradientBrush(
                                    new Rectangle(0, 0, W, H), s.A, s.B, 90f))
                                    g.FillRectangle(br, 0, 0, W, H);
                            // At unit 1 the minor lines are 30 px apart. Every fifth line,
                            // starting at the edge, is strong, which is every 150 px. Pens never
                            // go below 1 px.
                            float sp = 30f * unit;
                            int minor = 0;
                            using (var pen = new Pen(Color.FromArgb(s.Kind == K.Blueprint ? 90 : 200, s.Line),
                                                     Math.Max(1f, 1f * unit)))
                            using (var strong = new Pen(Color.FromArgb(s.Kind == K.Blueprint ? 150 : 255, s.Line),
                                                        Math.Max(1f, 1.8f * unit)))
                            {
                                for (float x = 0; x <= W; x += sp, minor++)
                                    g.DrawLine(minor % 5 == 0 ? strong : pen, x, 0, x, H);
                                // The count restarts so the strong horizontal lines also begin at
                                // the top edge.
                                minor = 0;
                                for (float y = 0; y <= H; y += sp, minor++)
                                    g.DrawLine(minor % 5 == 0 ? strong : pen, 0, y, W, y);
                            }
                        }
                        break;

                    case K.Dots:
                        {
                            // Dots start half a step in from the top-left, and the radius never
                            // drops below 1.2 px.
                            float sp = 26f * unit;
                            float r = Math.Max(1.2f, 1.6f * unit);
                            using (var br = new SolidBrush(s.Line))
                                for (float x = sp / 2; x < W; x += sp)
                                    for (float y = sp / 2; y < H; y += sp)
                                        g.FillEllipse(br, x - r, y - r, 2 * r, 2 * r);
                        }
                        break;

                    case K.Iso:
                        {
                            float sp = 34f * unit;
                            // Diagonals run at 30 degrees to the horizontal: each one moves
                            // H/tan(30°), about 1.73H, across while dropping H.
                            double tan = Math.Tan(30 * Math.PI / 180);
                            using (var pen = new Pen(s.Line, Math.Max(1f, 1f * unit)))
                            {
                                // Starting 2H left of the frame, beyond that 1.73H run, lets
                                // diagonals that enter from outside still cover the left edge. At
                                // unit 1 they step about 58.9 px apart; the verticals step sp.
                                for (float x = -H * 2; x < W + H * 2; x += (float)(sp / tan * 1.0))
                                {
                                    g.DrawLine(pen, x, 0, x + (float)(H / tan), H);
                                    g.DrawLine(pen, x, 0, x - (float)(H / tan), H);
                                }
                                for (float x = 0; x <= W; x += sp)
                                    g.DrawLine(pen, x, 0, x, H);
                            }
                        }
                        break;

                    case K.Paper:
                        {
                            // With a fixed seed every render scatters the same specks, so repaints
                            // match and the cache key needs no texture term.
                            var rnd = new Random(7);
                            // One speck per 900 square pixels; 1920x1080 gives 2304.
                            int n = (int)(W * H / 900.0);
                            using (var br = new SolidBrush(Color.FromArgb(46, s.B)))
                            using (var brL = new SolidBrush(Color.FromArgb(38, Color.White)))
                                for (int i = 0; i < n; i++)
                                {
                                    float x = (float)(rnd.NextDouble() * W);
                                    float y = (float)(rnd.NextDouble() * H);
                                    float rr = (float)(0.6 + rnd.NextDouble() * 1.8) * unit;
                                    // Specks alternate between the darker B tint and white, and
                                    // each is twice as wide as tall.
                                    g.FillEllipse(i % 2 == 0 ? br : brL, x, y, rr * 2, rr);
                                }
                            // a little vignette so it reads as paper, not a flat colour
                            using (var path = new GraphicsPath())
                            {
                                // The path is 10% larger on every side, so the frame edges get
                                // somewhat less than the full alpha-70 darkening.
                                path.AddRectangle(new RectangleF(-W * 0.1f, -H * 0.1f, W * 1.2f, H * 1.2f));
                                using (var br = new PathGradientBrush(path))
                                {
                                    br.CenterColor = Color.FromArgb(0, s.B);
                                    br.SurroundColors = new Color[] { Color.FromArgb(70, s.B) };
                                    g.FillRectangle(br, 0, 0, W, H);
                                }
                            }
                        }
                        break;
                }

                // A photograph over whichever pattern is chosen. The fit is the
                // designer's choice: fill the frame (crop), fit inside the
                // frame (whole picture), stretch to it, tile it, or leave it
                // at its own size in the middle.
                Image img = Load(p.BackImage);
                if (img != null)
                {
                    using (img)
                    {
                        var rect = new Rectangle(0, 0, W, H);
                        // Clamped to 0..4, the positions in FitNames.
                        int fit = Math.Max(0, Math.Min(4, p.BackFit));
                        if (fit == 0) // fill - scale to cover, crop the overflow
                        {
                            // Fill takes the larger ratio and rounds up so the picture covers the
                            // frame. For example, 1000x500 into 1920x1080 gives a scale of 2.16
                            // and 2160x1080, cropped 120 px each side.
                            double sc = Math.Max((double)W / img.Width,
                                                 (double)H / img.Height);
                            int w = (int)Math.Ceiling(img.Width * sc);
                            int h = (int)Math.Ceiling(img.Height * sc);
                            g.DrawImage(img,
                                new Rectangle((W - w) / 2, (H - h) / 2, w, h));
                        }
                        else if (fit == 1) // fit - the whole picture, letterboxed
                        {
                            // Fit takes the smaller ratio. The same picture gives 1920x960 with 60
                            // px bands, where the pattern beneath shows.
                            double sc = Math.Min((double)W / img.Width,
                                                 (double)H / img.Height);
                            int w = (int)(img.Width * sc);
                            int h = (int)(img.Height * sc);
                            g.DrawImage(img, new Rectangle((W - w) / 2, (H - h) / 2, w, h));
                        }
                        else if (fit == 2) // stretch to the frame
                        {
                            g.DrawImage(img, rect);
                        }
                        else if (fit == 3) // tile — repeating motif at a set scale
                        {
                            // Scale relative to the slide so the motif keeps
                            // its size whatever the resolution.
                            double ts = Math.Max(0.05, unit * 1.0);
                            // Tiles follow unit, so at a 1080-pixel short side they are the
                            // picture's own pixel size. A tile is never under 8 px.
                            int tw = Math.Max(8, (int)(img.Width * ts));
                            int th = Math.Max(8, (int)(img.Height * ts));
                            for (int tx = 0; tx < W; tx += tw)
                                for (int ty = 0; ty < H; ty += th)
                                    g.DrawImage(img, new Rectangle(tx, ty, tw, th));
                        }
                        else // actual size, centre
                        {
                            // Actual size is also scaled by unit, so it is pixel-true only at a
                            // 1080-pixel short side.
                            g.DrawImage(img, new Rectangle(
                                (W - (int)(img.Width * unit)) / 2,
                                (H - (int)(img.Height * unit)) / 2,
                                (int)(img.Width * unit),
                                (int)(img.Height * unit)));
                        }
                    }
                    // Below full visibility the photo is washed with the base
                    // colour — white when the backdrop is transparent.
                    double show = Math.Max(0, Math.Min(100, p.BackShow)) / 100.0;
                    // BackShow is clamped to 0..100; at 60 the wash alpha is 255 × 0.4 = 102. The
                    // wash covers the whole frame, pattern and bands included.
                    if (show < 1)
                    {
                        Color over = (s.Kind == K.Transparent)
                            ? Color.White
                            : baseCol;
                        using (var wash = new SolidBrush(
                            Color.FromArgb((int)Math.Round(255 * (1 - show)), over)))
                            g.FillRectangle(wash, 0, 0, W, H);
                    }
                }
            }
            // Dispose the previous render before this one takes its place,
            // and remember which key this render answers to.
            if (cache != null) { try { cache.Dispose(); } catch { } }
            cache = b;
            cacheKey = key;
            return b;
        }

        /// <summary>
        /// The picture's identity: length and last-write time. Cheap, and it
        /// moves whenever the file is rewritten — which the path does not.
        /// </summary>
        private static string Stamp(string f)
        {
            try
            {
                // An empty stamp means no path, a missing file or an I/O error.
                if (string.IsNullOrEmpty(f) || !System.IO.File.Exists(f)) return "";
                var t = System.IO.File.GetLastWriteTimeUtc(f);
                return t.Ticks + ":" + new System.IO.FileInfo(f).Length;
            }
            catch { return ""; }
        }

        /// <summary>
        /// The picture as a bitmap of its own. The bytes are read first so the
        /// file is not kept locked for the life of the Bitmap.
        /// </summary>
        public static Image Load(string f)
        {
            if (string.IsNullOrEmpty(f)) return null;
            try
            {
                if (!File.Exists(f)) return null;
                var bytes = File.ReadAllBytes(f);
                // Image.FromStream needs its stream for the image's whole life, so the picture is
                // copied into a new Bitmap before the stream closes. The caller owns the result
                // and must dispose it. Null comes back for an empty path, a missing file, or
                // anything that fails to read or decode.
                using (var ms = new MemoryStream(bytes))
                using (Image loaded = Image.FromStream(ms))
                    return new Bitmap(loaded);
            }
            catch { return null; }
        }

        /// <summary>Paint the backdrop into a Graphics surface.</summary>
        public static void Paint(Graphics g, ZoningParameters p, int W, int H, bool film)
        {
            Bitmap bg = Make(p, W, H, film);
            g.DrawImage(bg, new Rectangle(0, 0, W, H),
                        new Rectangle(0, 0, bg.Width, bg.Height), GraphicsUnit.Pixel);
        }

        /// <summary>
        /// The order matches fit values 0..4 in Make.
        /// </summary>
        public static readonly string[] FitNames = new string[]
        {
            "Fill the frame (crop the edges)",
            "Fit inside (whole picture)",
            "Stretch to the frame",
            "Tile (repeat)",
            "Centre (actual size)"
        };

        /// <summary>
        /// The order matches LogoAt as used in LogoRect.
        /// </summary>
        public static readonly string[] CornerNames = new string[]
        {
            "Top left", "Top right", "Bottom left", "Bottom right"
        };

        /// <summary>Where the logo sits on the board — or Empty when none is set.</summary>
        public static RectangleF LogoRect(ZoningParameters p, int W, int H,
                                          float margin, float size = 1f)
        {
            if (string.IsNullOrEmpty(p.Logo)) return RectangleF.Empty;
            Size s = LogoSize(p.Logo);
            if (s.Width <= 0 || s.Height <= 0) return RectangleF.Empty;
            // At most 16% of the short side wide and 8% tall at 100%,
            // whatever the image's own size, aspect kept.
            float h = Math.Min(W, H) * 0.16f * size;
            // h is the largest width and w is the scale factor; the smaller of the two ratios
            // wins. At a 1080-pixel short side, a 400x100 logo gets min(172.8/400, 86.4/100) =
            // 0.432, which gives 172.8x43.2.
            float w = Math.Min(h / s.Width, Math.Min(W, H) * 0.08f * size / s.Height);
            float wide = s.Width * w, tall = s.Height * w;
            // Clamped to 0..3. Even values sit on the left and values below 2 at the top, matching
            // CornerNames.
            int at = Math.Max(0, Math.Min(3, p.LogoAt));
            float x = at % 2 == 0 ? margin : W - margin - wide;
            float y = at < 2 ? margin : H - margin - tall;
            return new RectangleF(x, y, wide, tall);
        }

        // The logo's dimensions, cached — the rect is asked for several times
        // per slide.
        private static string logoKey;
        private static Size logoSize;

        private static Size LogoSize(string f)
        {
            string key = f + "|" + Stamp(f);
            // Keyed on path and stamp so a rewritten file is measured again. A file that cannot
            // load caches an empty size, which LogoRect treats as no logo.
            if (key == logoKey) return logoSize;
            using (Image img = Load(f))
                logoSize = img != null ? img.Size : Size.Empty;
            logoKey = key;
            return logoSize;
        }

        /// <summary>Stamp the logo — aspect kept — and say where it went.</summary>
        public static RectangleF Logo(Graphics g, ZoningParameters p, int W, int H,
                                      float margin, float size = 1f)
        {
            RectangleF at = LogoRect(p, W, H, margin, size);
            if (at.IsEmpty) return at;
            using (Image img = Load(p.Logo))
            {
                // The file is loaded again here; if that fails, nothing is drawn and Empty comes
                // back.
                if (img == null) return RectangleF.Empty;
                // The caller's interpolation mode is restored after drawing.
                InterpolationMode was = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, at);
                g.InterpolationMode = was;
                return at;
            }
        }

        /// <summary>A small preview swatch for the picker grid.</summary>
        public static Bitmap Swatch(int i, ZoningParameters p, int w, int h)
        {
            // This Make call disposes whatever slide render was cached, so a bitmap returned by an
            // earlier Make must not be held across a call to Swatch. The render is four times the
            // swatch size and then reduced, so thin lines and dots stay smooth. Only Back, BackRgb
            // and Theme are set, so no photo appears in a swatch.
            Bitmap full = Make(new ZoningParameters
            {
                Back = i,
                BackRgb = p != null ? p.BackRgb : 0xF6F1E7,
                Theme = p != null ? p.Theme : 0
            }, w * 4, h * 4, false);
            var b = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(b))
            {
                // With film false, only the transparent style leaves alpha in the render, so the
                // chequerboard shows through it: 4 px squares alternating by (x+y)/4 parity.
                if (Get(i).Kind == K.Transparent)
                {
                    // chequerboard so it reads as "no fill"
                    for (int x = 0; x < w; x += 4)
                        for (int y = 0; y < h; y += 4)
                            g.FillRectangle((x + y) / 4 % 2 == 0 ? Brushes.White : Brushes.Gainsboro,
                                            x, y, 4, 4);
                }
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(full, new Rectangle(0, 0, w, h));
            }
            // full is the cached render itself, so the cache is dropped before full is disposed;
            // otherwise the next Make with the same key would hand back a disposed bitmap. The
            // next slide request then renders afresh.
            cacheKey = null;
            cache = null; // the swatch rendered at swatch size, not slide size
            full.Dispose();
            return b;
        }
    }
}
