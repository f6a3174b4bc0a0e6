/*
 * Turns either a text string or a traced logo into filled glyph outlines, each an outer ring with
 * holes, in wall metres. Text is drawn at a 200-unit em into a GDI+ path, flattened into rings,
 * and scaled so the ink height matches the requested height; logo rings come from LogoTrace at
 * unit height and are scaled by the same height. Both routes end in Finish, which may mirror and
 * rotate the rings, then groups them with Nest, and OnWall shifts the result to its spot on the
 * wall. Fonts bundled in a Fonts folder are loaded once into shared static state and are looked up
 * before installed fonts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Text;

namespace RevitParametricFacade.Core {
    public class TextParameters {
        public string Text = "PELVATRA";
        public string Font = "Cinzel";
        public bool Bold;
        /// <summary>
        /// For a single line, Outline scales so the full ink height of the rendered glyphs equals
        /// this value.
        /// </summary>
        public double Height = 0.8;        // metres, cap height
        public double Depth = 0.08;        // metres extrusion
        /// <summary>
        /// OnWall turns this into an anchor: on a 12 m wall, 50 puts it at 6 m.
        /// </summary>
        public double PosX = 50;           // % along wall
        public double PosY = 3;            // m above reference
        public TextAlign Align = TextAlign.Center;
        /// <summary>
        /// Clamped to at least 0.8 wherever it is used.
        /// </summary>
        public double LineSpacing = 1.25;
        /// <summary>
        /// Measured against the 200-unit em; a magnitude above 0.01 switches to per-character
        /// layout, except for right-to-left text.
        /// </summary>
        public double LetterSpacing;       // % of height
        public double Offset = 0.02;       // off the wall face
        public string Material = "Pelvatra - Brass";
        public bool OtherSide, Mirror;
        public double Rotation;            // degrees
        public TextMode Mode;
        public string Language = "Auto";

        // Logo source
        public string Source = "Text";     // "Text" or "Logo"
        public string LogoImage = "";
        public string LogoName = "";
        public double LogoThreshold = 55;
        public double LogoDetail = 70;
        public int LogoMode;
    }

    public static class TextModel {
        /// <summary>
        /// Set before loading, so a failed load is never retried and later calls with a different
        /// folder do nothing.
        /// </summary>
        static bool loaded;
        static readonly Dictionary<string, FontFamily> bundled = new Dictionary<string, FontFamily>();
        /// <summary>
        /// Holds each collection whose family is stored in bundled, so the collection stays
        /// reachable while the family is used.
        /// </summary>
        static readonly List<PrivateFontCollection> keep = new List<PrivateFontCollection>();

        /// <summary>
        /// The Fonts subfolder beside the executing assembly, or beside "." when the directory is
        /// null.
        /// </summary>
        public static string FontsFolder =>
            Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".", "Fonts");

        /// <summary>
        /// Each .ttf file is keyed by a name built from its file name, not by the family's own
        /// name. For example, "BrassSerif-Regular.ttf" becomes "Brass Serif". The first file to
        /// produce a name wins, and errors in a single file are swallowed.
        /// </summary>
        public static void LoadBundled(string folder) {
            if (loaded) return;
            loaded = true;
            try {
                if (!Directory.Exists(folder)) return;
                foreach (string file in Directory.GetFiles(folder, "*.ttf")) {
                    try {
                        var pfc = new PrivateFontCollection();
                        pfc.AddFontFile(file);
                        if (pfc.Families.Length == 0) continue;
                        keep.Add(pfc);
                        string name = Path.GetFileNameWithoutExtension(file).Replace("-Static", "").Replace("-Regular", "").Replace("-", " ");
                        name = SplitCamel(name);
                        if (!bundled.ContainsKey(name)) bundled[name] = pfc.Families[0];
                    } catch { }
                }
            } catch { }
        }

        static string SplitCamel(string s) {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++) {
                // A space goes in only where a capital follows a lowercase letter, so "BrassSerif"
                // splits but "ABCFont" stays whole.
                if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) sb.Append(' ');
                sb.Append(s[i]);
            }
            return sb.ToString().Replace("  ", " ");
        }

        /// <summary>
        /// Bundled names come first, sorted case-insensitively, and bundledCount marks where they
        /// end. Installed families follow in collection order, skipping exact duplicates. If
        /// enumerating installed fonts fails, only the bundled names are returned.
        /// </summary>
        public static List<string> FontNames(out int bundledCount) {
            LoadBundled(FontsFolder);
            var list = new List<string>(bundled.Keys);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            bundledCount = list.Count;
            var seen = new HashSet<string>(list);
            try {
                using (var ifc = new InstalledFontCollection())
                    foreach (FontFamily f in ifc.Families)
                        if (seen.Add(f.Name)) list.Add(f.Name);
            } catch { }
            return list;
        }

        public static FontFamily Family(string name) {
            LoadBundled(FontsFolder);
            if (name != null && bundled.TryGetValue(name, out var f)) return f;
            // An unknown or null name makes the constructor throw, and the generic sans-serif
            // family is used instead.
            try { return new FontFamily(name); } catch { return FontFamily.GenericSansSerif; }
        }

        public static bool IsArabic(string s) => IsRightToLeft(s);

        public static bool IsRightToLeft(string s) {
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++) {
                char c = t[i];
                // One character from the Hebrew through Arabic Extended blocks, or from the Hebrew
                // and Arabic presentation forms, marks the whole string as right-to-left.
                if ((c >= 0x0590 && c <= 0x08FF) || (c >= 0xFB1D && c <= 0xFDFF) || (c >= 0xFE70 && c <= 0xFEFF))
                    return true;
            }
            return false;
        }

        // <summary>Text outline in wall coords, metres, zero at the string's left edge.</summary>
        public static List<Glyph> Outline(TextParameters tp, out double width, out double height) {
            width = height = 0;
            var glyphs = new List<Glyph>();

            if (tp.Source == "Logo") {
                // Trace the logo at unit height, then scale to the requested height.
                var rings0 = LogoTrace.Trace(tp.LogoImage, tp.LogoMode, tp.LogoThreshold, tp.LogoDetail, out double aspect);
                // An empty trace returns no glyphs, and width and height stay zero.
                if (rings0.Count == 0) return glyphs;
                var scaled = new List<List<Pt2>>();
                foreach (var ring in rings0) {
                    var r2 = new List<Pt2>(ring.Count);
                    foreach (var p in ring) r2.Add(new Pt2(p.X * tp.Height, p.Y * tp.Height));
                    scaled.Add(r2);
                }
                // The trace's aspect ratio sets the width at the requested height.
                width = aspect * tp.Height; height = tp.Height;
                return Finish(tp, scaled, ref width, ref height);
            }

            if (string.IsNullOrEmpty(tp.Text)) return glyphs;
            FontFamily fam = Family(tp.Font);
            // Bold is used when it is requested and available; otherwise regular, unless the
            // family has no regular style, in which case bold is used so that bold-only families
            // still render.
            FontStyle style = tp.Bold && fam.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold
                            : (!fam.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Bold : FontStyle.Regular);

            var rings = new List<List<PointF>>();
            using (var path = new GraphicsPath(FillMode.Alternate)) {
                using (var fmt = new StringFormat(StringFormat.GenericTypographic)) {
                    if (IsRightToLeft(tp.Text)) fmt.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
                    fmt.Alignment = tp.Align == TextAlign.Left ? StringAlignment.Near
                                  : tp.Align == TextAlign.Right ? StringAlignment.Far : StringAlignment.Center;
                    var lines = tp.Text.Replace("\r", "").Split('\n');
                    // Each line sits one step lower than the one before. Example: spacing 1.25
                    // gives 250 units per line.
                    float lineStep = 200f * (float)Math.Max(0.8, tp.LineSpacing);
                    bool custom = Math.Abs(tp.LetterSpacing) > 0.01 && !IsRightToLeft(tp.Text);
                    for (int li = 0; li < lines.Length; li++) {
                        if (lines[li].Length == 0) continue;
                        if (!custom) {
                            // All lines share one wide rectangle centred on x=0, so Near, Center
                            // and Far align the lines against each other; the absolute offset is
                            // removed later through minX.
                            path.AddString(lines[li], fam, (int)style, 200f,
                                new RectangleF(-50000f, li * lineStep, 100000f, lineStep * 2), fmt);
                        } else {
                            // Distribute letters ourselves so each glyph sits on its own advance.
                            var charFmt = new StringFormat(StringFormat.GenericTypographic);
                            charFmt.FormatFlags = StringFormatFlags.MeasureTrailingSpaces;
                            using (charFmt)
                            using (var mb = new Bitmap(4, 4))
                            using (var mg = Graphics.FromImage(mb))
                            using (var mf = new Font(fam, 200f, style, GraphicsUnit.Pixel)) {
                                // Extra gap in em units. Example: LetterSpacing 10 adds 20 units
                                // between letters.
                                float advance = (float)(200f * (tp.LetterSpacing / 100.0));
                                var widths = new List<float>();
                                float total = 0f;
                                string sline = lines[li];
                                foreach (char ch in sline) {
                                    // Each character is measured on its own, with trailing spaces
                                    // counted, so spaces get width; pairs are not kerned against
                                    // each other in this layout.
                                    float w = mg.MeasureString(ch.ToString(), mf, PointF.Empty, charFmt).Width;
                                    widths.Add(w); total += w + advance;
                                }
                                // Removes the gap after the last character, since n characters
                                // have only n-1 gaps between them.
                                total -= advance;
                                // The start mirrors StringAlignment: left starts at 0, right ends
                                // at 0, and centre straddles 0. Example: a total of 600 centred
                                // gives x0 = -300.
                                float x0 = tp.Align == TextAlign.Left ? 0f
                                         : (tp.Align == TextAlign.Right ? -total : -total / 2f);
                                for (int ci = 0; ci < lines[li].Length; ci++) {
                                    // Whitespace is not drawn but still advances the pen.
                                    if (!char.IsWhiteSpace(lines[li][ci]))
                                        path.AddString(lines[li][ci].ToString(), fam, (int)style, 200f,
                                            new PointF(x0, li * lineStep), charFmt);
                                    x0 += widths[ci] + advance;
                                }
                            }
                        }
                    }
                    // Text made only of whitespace draws nothing and returns no glyphs.
                    if (path.PointCount == 0) return glyphs;
                    // Turns curves into line segments within 0.35 units of a 200-unit em.
                    path.Flatten(new Matrix(), 0.35f);
                    PointF[] pts = path.PathPoints; byte[] types = path.PathTypes;
                    List<PointF> cur = null;
                    for (int i = 0; i < pts.Length; i++) {
                        // The low three bits give the point type, Start begins a figure, and the
                        // 0x80 bit closes it; figures with fewer than three points are dropped.
                        bool start = (types[i] & 0x07) == (int)PathPointType.Start;
                        if (start) { if (cur != null && cur.Count >= 3) rings.Add(cur); cur = new List<PointF>(); }
                        if (cur == null) cur = new List<PointF>();
                        cur.Add(pts[i]);
                        if ((types[i] & 0x80) != 0) { if (cur.Count >= 3) rings.Add(cur); cur = null; }
                    }
                    // A final figure with no close marker is still kept.
                    if (cur != null && cur.Count >= 3) rings.Add(cur);
                }
            }
            if (rings.Count == 0) return glyphs;

            // Normalise: flip Y, zero at the lowest ink and left edge, convert to metres,
            // then scale to requested cap height.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var r in rings) foreach (var p in r) {
                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            }
            // Counts every line, empty ones included, while drawing skipped empty lines.
            int nLines = Math.Max(1, tp.Text.Replace("\r", "").Split('\n').Length);
            double groupH = maxY - minY;                      // ink height of rendered glyphs
            // For several lines, the ink height is divided back to an estimated single-line
            // height. Example: two lines at spacing 1.25 divide by 2.125, so 425 units become 200,
            // and Height 0.8 gives k = 0.004.
            double capMetres = nLines == 1 ? groupH
                : groupH / (1 + (nLines - 1) * Math.Max(0.8, tp.LineSpacing) * 0.9);
            double k = tp.Height / Math.Max(1e-6, capMetres);

            var outRings = new List<List<Pt2>>();
            foreach (var r in rings) {
                var pts = new List<Pt2>();
                // Flips GDI+ y-down to y-up and puts the lowest ink at y=0 and the leftmost ink at
                // x=0.
                foreach (var p in r) pts.Add(new Pt2((p.X - minX) * k, (maxY - p.Y) * k));
                pts = Dedupe(pts);
                // Rings that collapse after dedupe, or have nearly zero area, are dropped.
                if (pts.Count < 3 || Math.Abs(LayoutEngine.SignedArea(pts)) <= 1e-7) continue;
                outRings.Add(pts);
            }
            width = (maxX - minX) * k;
            height = groupH * k;

            return Finish(tp, outRings, ref width, ref height);
        }

        // Shared tail: optional mirror/rotation about the bounding-box centre, then nest.
        static List<Glyph> Finish(TextParameters tp, List<List<Pt2>> rings, ref double width, ref double height) {
            var glyphs = new List<Glyph>();
            double ccx = width / 2, ccy = height / 2, theta = tp.Rotation * Math.PI / 180;
            double ct = Math.Cos(theta), st = Math.Sin(theta);
            if (tp.Mirror || Math.Abs(tp.Rotation) > 1e-6) {
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                for (int r = 0; r < rings.Count; r++) {
                    var pts = rings[r];
                    for (int i = 0; i < pts.Count; i++) {
                        double qx = pts[i].X - ccx, qy = pts[i].Y - ccy;
                        if (tp.Mirror) qx = -qx;
                        double rx2 = qx * ct - qy * st, ry2 = qx * st + qy * ct;
                        pts[i] = new Pt2(rx2, ry2);
                        minX = Math.Min(minX, rx2); minY = Math.Min(minY, ry2);
                        maxX = Math.Max(maxX, rx2); maxY = Math.Max(maxY, ry2);
                    }
                    if (tp.Mirror) pts.Reverse();
                }
                foreach (var r in rings)
                    for (int i = 0; i < r.Count; i++) r[i] = new Pt2(r[i].X - minX, r[i].Y - minY);
                width = maxX - minX; height = maxY - minY;
            }
            glyphs.AddRange(Nest(rings));
            return glyphs;
        }

        /// <summary>Group rings into filled glyphs with holes. Rings wound like the largest ring
        /// are outers; every other ring becomes a hole of the smallest larger outer that contains it.</summary>
        public static List<Glyph> Nest(List<List<Pt2>> rings) {
            var glyphs = new List<Glyph>();
            int n = rings.Count;
            if (n == 0) return glyphs;
            var area = new double[n];
            int biggest = 0;
            // The sign of the largest ring defines which winding is filled, so fonts of either
            // winding work.
            for (int i = 0; i < n; i++) { area[i] = LayoutEngine.SignedArea(rings[i]); if (Math.Abs(area[i]) > Math.Abs(area[biggest])) biggest = i; }

            int filled = Math.Sign(area[biggest]);
            var order = new List<int>();
            var outerOf = new Dictionary<int, Glyph>();
            for (int i = 0; i < n; i++)
                if (Math.Sign(area[i]) == filled) {
                    // Outers are copied and turned counter-clockwise.
                    var g = new Glyph { Outer = Orient(new List<Pt2>(rings[i]), true) };
                    outerOf[i] = g; order.Add(i);
                }
            for (int i = 0; i < n; i++) {
                if (Math.Sign(area[i]) == filled) continue;
                Pt2 probe = InteriorProbe(rings[i]);       // just inside the ring
                int best = -1; double bestArea = double.MaxValue;
                foreach (int o in order) {
                    double a = Math.Abs(area[o]);
                    // The smallest outer with a larger area that contains the probe is chosen.
                    if (a > Math.Abs(area[i]) && a < bestArea && Inside(probe, rings[o])) { best = o; bestArea = a; }
                }
                // A hole with no containing outer is dropped; a ring wound like the outers inside
                // a hole becomes its own glyph.
                if (best >= 0) outerOf[best].Holes.Add(Orient(new List<Pt2>(rings[i]), false));
            }
            glyphs.AddRange(outerOf.Values);
            return glyphs;
        }

        // A point just off the ring's first edge, on whichever side the winding says is inside.
        static Pt2 InteriorProbe(List<Pt2> ring) {
            // A positive signed area is taken as counter-clockwise, matching Orient.
            double a = LayoutEngine.SignedArea(ring);
            Pt2 p0 = ring[0], p1 = ring[1 % ring.Count];
            double mx = (p0.X + p1.X) / 2, my = (p0.Y + p1.Y) / 2;
            double dx = p1.X - p0.X, dy = p1.Y - p0.Y, len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length first edge returns its vertex.
            if (len < 1e-12) return p0;
            double nx = -dy / len, ny = dx / len;
            // The inside lies along +n for a counter-clockwise ring and along -n for a clockwise one.
            double step = (a > 0 ? 1 : -1) * 1e-5;
            // Example: a counter-clockwise ring with first edge (0,0) to (1,0) gives (0.5,
            // 0.00001).
            return new Pt2(mx + nx * step, my + ny * step);
        }

        /// <summary>Outline shifted to its position along the wall.</summary>
        public static List<Glyph> OnWall(TextParameters tp, double wallLength, out double width, out double height) {
            // The anchor is PosX percent of the wall, and alignment places the box on it. Example:
            // a 10 m wall, PosX 50, width 2 and centre alignment give left = 4. PosY lifts every
            // point.
            var glyphs = Outline(tp, out width, out height);
            double x0 = wallLength * tp.PosX / 100.0;
            double left = tp.Align == TextAlign.Left ? x0 : (tp.Align == TextAlign.Right ? x0 - width : x0 - width / 2.0);
            foreach (var g in glyphs) {
                Shift(g.Outer, left, tp.PosY);
                foreach (var h in g.Holes) Shift(h, left, tp.PosY);
            }
            return glyphs;
        }

        static void Shift(List<Pt2> pts, double dx, double dy) {
            for (int i = 0; i < pts.Count; i++) pts[i] = new Pt2(pts[i].X + dx, pts[i].Y + dy);
        }

        static List<Pt2> Dedupe(List<Pt2> r) {
            var o = new List<Pt2>();
            // Drops consecutive points closer than 1e-5 in summed x and y distance, then trailing
            // points that repeat the first, since rings close implicitly.
            foreach (var p in r) if (o.Count == 0 || Math.Abs(o[o.Count - 1].X - p.X) + Math.Abs(o[o.Count - 1].Y - p.Y) > 1e-5) o.Add(p);
            while (o.Count > 2 && Math.Abs(o[0].X - o[o.Count - 1].X) + Math.Abs(o[0].Y - o[o.Count - 1].Y) < 1e-5) o.RemoveAt(o.Count - 1);
            return o;
        }

        // Reverse the ring where needed: outers counter-clockwise, holes clockwise.
        static List<Pt2> Orient(List<Pt2> pts, bool ccw) {
            // Reverses in place and returns the same list.
            bool isCcw = LayoutEngine.SignedArea(pts) > 0;
            if (isCcw != ccw) pts.Reverse();
            return pts;
        }

        static bool Inside(Pt2 p, List<Pt2> poly) {
            // Even-odd ray cast to the right; edges that do not straddle the point's y are
            // skipped, so horizontal edges never divide by zero.
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                    && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }
    }
}
