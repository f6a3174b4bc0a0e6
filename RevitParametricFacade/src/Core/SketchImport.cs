using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Image-to-sketch: threshold or alpha-extract a mask from an image,
    /// trace its boundary into closed loops, simplify and round the loops,
    /// and normalise them to the artwork's own bounding box.
    /// </summary>
    public static class LogoTrace
    {
        public const int MaxSide = 420;

        /// <summary>
        /// Base64 PNG of the image downscaled so the longer side is at most
        /// MaxSide (never upscaled, at least 8px per side), alpha preserved.
        /// </summary>
        public static string Encode(string path)
        {
            using (Image src = Image.FromFile(path))
            {
                // sc is capped at 1, so images only shrink, e.g. 840x420 gives 0.5 and 420x210.
                // The 8px floor can change the aspect of very thin images, e.g. 2000x20 gives
                // 420x8.
                double sc = Math.Min(1.0, (double)MaxSide / Math.Max(src.Width, src.Height));
                int w = Math.Max(8, (int)Math.Round(src.Width * sc));
                int h = Math.Max(8, (int)Math.Round(src.Height * sc));
                using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // Clearing to transparent keeps the source alpha intact in the PNG.
                        g.Clear(Color.Transparent);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, w, h);
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Png);
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
        }

        public static Bitmap Decode(string b64)
        {
            if (string.IsNullOrEmpty(b64)) return null;
            try
            {
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(b64)))
                using (Image img = new Bitmap(ms)) return new Bitmap(img);
            }
            catch { return null; }
        }

        /// <summary>
        /// mode: 0 auto (the dark parts), 1 the dark parts, 2 the light opaque parts. Auto falls back
        /// to alpha when more than a fiftieth of the pixels are transparent.
        /// Returns mask[x][y] with y measured from the bottom.
        /// </summary>
        public static bool[,] Mask(Bitmap b, int mode, double threshold)
        {
            int w = b.Width, h = b.Height;
            bool[,] m = new bool[w, h];
            BitmapData d = b.LockBits(new Rectangle(0, 0, w, h),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // Rows are Stride bytes apart and may be padded, so every index goes through Stride.
            // Each pixel's bytes are B, G, R, A.
            byte[] raw = new byte[d.Stride * h];
            Marshal.Copy(d.Scan0, raw, 0, raw.Length);
            b.UnlockBits(d);
            int transparent = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (raw[y * d.Stride + x * 4 + 3] < 128) transparent++;
            // The cutoff counts pixels with alpha below 128, e.g. a 420x210 image (88200 pixels)
            // switches to alpha above 1764.
            bool fallBackToAlpha = mode == 0 && transparent > (w * h) / 50;
            // The threshold is a percentage clamped to 1..99, e.g. 50 gives 127.5 on the 0..255
            // scale.
            double thr = Math.Max(1, Math.Min(99, threshold)) / 100.0 * 255.0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = y * d.Stride + x * 4;
                    int A = raw[o + 3];
                    double lum = 0.0722 * raw[o] + 0.7152 * raw[o + 1] + 0.2126 * raw[o + 2];
                    // Composite over white, so a fully transparent pixel has luminance 255 and
                    // counts as light.
                    lum = lum * A / 255.0 + 255.0 * (1.0 - A / 255.0);
                    bool solid;
                    if (fallBackToAlpha) solid = A >= 128;
                    else if (mode == 2) solid = A >= 128 && lum > thr;
                    else solid = lum < thr;
                    // Rows are flipped so mask y grows upward.
                    m[x, h - 1 - y] = solid;
                }
            return m;
        }

        /// <summary>
        /// Traces the image into closed loops (mode and threshold as in Mask),
        /// scaled so the artwork's height is 1 with its bounding box at the
        /// origin; aspect is the artwork's width over its height. The last
        /// result is cached by image sample and parameters.
        /// </summary>
        public static List<List<Pt2>> Trace(string b64, int mode, double threshold, double detail,
            out double aspect)
        {
            aspect = 1.0;
            // The key is the string length plus 64 characters from its middle, then the
            // parameters. Strings of 64 characters or fewer are used whole.
            string key = (b64 ?? "").Length + "|" + (b64 != null && b64.Length > 64
                ? b64.Substring(b64.Length / 2, 64) : b64) + "|" + mode + "|" + threshold + "|" + detail;
            // The cache is read once into a local, so key, aspect and loops come from the same
            // entry.
            Traced cached = last;
            // The caller gets a copy, so edits to the result never reach the cache.
            if (cached != null && cached.Key == key) { aspect = cached.Aspect; return Copy(cached.Loops); }
            List<List<Pt2>> loops = new List<List<Pt2>>();
            using (Bitmap b = Decode(b64))
            {
                // Undecodable input gives no loops and aspect 1.
                if (b == null) return loops;
                bool[,] m = Mask(b, mode, threshold);
                int w = b.Width, h = b.Height;
                List<List<Pt2>> raw = Loops(m, w, h);

                /// Higher detail means a tighter simplification tolerance
                /// (0.35px at 100) and a smaller minimum loop area.
                double epsilon = 0.35 + (100 - Math.Max(0, Math.Min(100, detail))) / 100.0 * 1.60;
                // Area is in square pixels before scaling, e.g. detail 50 gives 8, and epsilon is
                // then 1.15.
                double minArea = 3 + (100 - detail) / 100.0 * 10;
                foreach (List<Pt2> l in raw)
                {
                    if (Math.Abs(SketchModel.SignedArea(l)) < minArea) continue;
                    List<Pt2> s =
                        Simplify(l, epsilon);
                    /// Round off the pixel staircase: one corner-cutting pass,
                    /// two below detail 40, none from detail 95 up.
                    if (detail < 95) s = Chaikin(s, detail < 40 ? 2 : 1);
                    // Smoothing can collapse a loop, so size and area are checked again.
                    if (s.Count < 3 || Math.Abs(SketchModel.SignedArea(s)) < minArea * 0.5) continue;
                    for (int i = 0; i < s.Count; i++)
                        s[i] = new Pt2(s[i].X / h, s[i].Y / h);
                    loops.Add(s);
                }
                // With no loops this whole-image ratio is what the caller receives.
                aspect = (double)w / h;
                /// Rebase to the artwork's own bounding box so canvas padding
                /// does not affect its size or aspect.
                double ax0 = double.MaxValue, ay0 = double.MaxValue,
                       ax1 = double.MinValue, ay1 = double.MinValue;
                foreach (List<Pt2> l in loops) foreach (Pt2 p in l)
                {
                    if (p.X < ax0) ax0 = p.X; if (p.Y < ay0) ay0 = p.Y;
                    if (p.X > ax1) ax1 = p.X; if (p.Y > ay1) ay1 = p.Y;
                }
                if (loops.Count > 0)
                {
                    // The floor avoids dividing by zero for flat artwork. Loops spanning y
                    // 0.2..0.7 give span 0.5 and are scaled by 2.
                    double span = Math.Max(1e-6, ay1 - ay0);
                    foreach (List<Pt2> l in loops)
                        for (int i = 0; i < l.Count; i++)
                            l[i] = new Pt2((l[i].X - ax0) / span, (l[i].Y - ay0) / span);
                    aspect = (ax1 - ax0) / span;
                }
            }
            /// Cache the finished curves.
            last = new Traced { Key = key, Loops = Copy(loops), Aspect = aspect };
            return loops;
        }

        // Single-entry memo of the last trace.
        private static Traced last;
        private sealed class Traced { public string Key; public List<List<Pt2>> Loops; public double Aspect; }

        private static List<List<Pt2>> Copy(List<List<Pt2>> l)
        {
            List<List<Pt2>> o = new List<List<Pt2>>();
            foreach (List<Pt2> loop in l) o.Add(new List<Pt2>(loop));
            return o;
        }

        // Trace the boundary between mask cells and non-mask cells as directed
        // unit edges, then chain the edges into closed loops.
        private static List<List<Pt2>> Loops(bool[,] m, int w, int h)
        {
            // Cells outside the grid count as empty, so border cells get boundary edges.
            Func<int, int, bool> on = (x, y) => x >= 0 && y >= 0 && x < w && y < h && m[x, y];
            Dictionary<long, List<long>> next = new Dictionary<long, List<long>>(LongKey.Instance);
            // Vertex x runs 0..w, so a stride of w + 2 keeps keys unique, e.g. w = 10: (3,2) gives
            // 27, and 27 % 12, 27 / 12 recovers it.
            Func<int, int, long> toKey = (x, y) => (long)y * (w + 2) + x;
            Action<int, int, int, int> edge = (ax, ay, bx, by) =>
            {
                long a = toKey(ax, ay);
                List<long> l;
                if (!next.TryGetValue(a, out l)) { l = new List<long>(2); next[a] = l; }
                l.Add(toKey(bx, by));
            };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (!m[x, y]) continue;
                    // Edges run counterclockwise around each filled cell with y up. Edges shared
                    // by two filled cells are never emitted, so outer boundaries wind
                    // counterclockwise and holes clockwise.
                    if (!on(x, y - 1)) edge(x, y, x + 1, y);
                    if (!on(x + 1, y)) edge(x + 1, y, x + 1, y + 1);
                    if (!on(x, y + 1)) edge(x + 1, y + 1, x, y + 1);
                    if (!on(x - 1, y)) edge(x, y + 1, x, y);
                }
            List<List<Pt2>> loops = new List<List<Pt2>>();
            int stride = w + 2;
            foreach (long start in new List<long>(next.Keys))
            {
                List<long> step;
                // A corner-touch vertex has two outgoing edges and can start two loops, so walking
                // repeats until its edges are used up.
                while (next.TryGetValue(start, out step) && step.Count > 0)
                {
                    List<Pt2> l = new List<Pt2>();
                    long cur = start, prev = -1;
                    int guard = 0;
                    // Each cell emits at most 4 edges, so this cap exceeds any valid loop.
                    while (guard++ < 4 * w * h + 8)
                    {
                        l.Add(new Pt2(cur % stride, cur / stride));
                        List<long> o;
                        if (!next.TryGetValue(cur, out o) || o.Count == 0) break;
                        /// Where cells touch only at a corner there are two candidate
                        /// successors: take the first that turns left from the incoming
                        /// edge (positive cross product).
                        int pick = 0;
                        // The first step of a loop, or a step with no left turn, takes o[0].
                        if (o.Count > 1 && prev >= 0)
                        {
                            double ix = cur % stride - prev % stride, iy = cur / stride - prev / stride;
                            for (int k = 0; k < o.Count; k++)
                            {
                                double ox = o[k] % stride - cur % stride, oy = o[k] / stride - cur / stride;
                                if (ix * oy - iy * ox > 0) { pick = k; break; }
                            }
                        }
                        long took = o[pick];
                        // Removing the consumed edge ensures each edge is walked exactly once.
                        o.RemoveAt(pick);
                        prev = cur;
                        cur = took;
                        if (cur == start) break;
                    }
                    // A single cell yields 4 points, so fewer cannot enclose anything.
                    if (l.Count >= 4) loops.Add(Corners(l));
                }
            }
            return loops;
        }

        // Edge following emits every unit step, so a straight run becomes many
        // collinear points. Only true corners are kept before Simplify.
        private static List<Pt2> Corners(List<Pt2> l)
        {
            List<Pt2> o = new List<Pt2>();
            int n = l.Count;
            for (int i = 0; i < n; i++)
            {
                Pt2 p = l[(i + n - 1) % n], c = l[i], q = l[(i + 1) % n];
                // A zero cross product means p, c and q are collinear, e.g. (0,0),(1,0),(2,0)
                // drops the middle point.
                if (Math.Abs((c.X - p.X) * (q.Y - c.Y) - (c.Y - p.Y) * (q.X - c.X)) > 1e-9)
                    o.Add(c);
            }
            return o;
        }

        public static List<Pt2> Simplify(List<Pt2> l, double tol)
        {
            // Fewer than 5 points come back as an unchanged copy.
            if (l.Count < 5) return new List<Pt2>(l);
            List<Pt2> pts = new List<Pt2>(l.Count);
            Action<Pt2> add = q => { if (pts.Count == 0 || SketchModel.Dist(pts[pts.Count - 1], q) > 1e-9) pts.Add(q); };
            for (int i = 0; i < l.Count; i++)
            {
                Pt2 a = l[i], d = l[(i + 1) % l.Count];
                // Edges longer than 2.5 keep both ends. Shorter ones collapse to their midpoint,
                // which flattens single-pixel stair steps, and repeated points are skipped.
                if (SketchModel.Dist(a, d) > 2.5) { add(a); add(d); }
                else add(new Pt2((a.X + d.X) / 2, (a.Y + d.Y) / 2));
            }
            if (pts.Count > 1 && SketchModel.Dist(pts[0], pts[pts.Count - 1]) < 1e-9)
                pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 4) return pts;
            int ai = 0; double bestD = -1;
            // A closed loop starts and ends at the same point, so it is split at the point
            // farthest from pts[0] into two open chains for DP.
            for (int i = 1; i < pts.Count; i++) { double dd = SketchModel.Dist(pts[0], pts[i]); if (dd > bestD) { bestD = dd; ai = i; } }
            List<Pt2> A = pts.GetRange(0, ai + 1);
            List<Pt2> B = new List<Pt2>(pts.GetRange(ai, pts.Count - ai));
            B.Add(pts[0]);
            List<Pt2> ar = DP(A, tol), br = DP(B, tol);
            // The last point of each chain is the first of the other, so it is dropped to avoid
            // duplicates.
            ar.RemoveAt(ar.Count - 1);
            br.RemoveAt(br.Count - 1);
            ar.AddRange(br);
            return ar;
        }

        private static List<Pt2> DP(List<Pt2> pts, double tol)
        {
            bool[] keep = new bool[pts.Count];
            // Chain endpoints are always kept, and an interior point survives only if it lies
            // farther than tol from its span.
            keep[0] = keep[pts.Count - 1] = true;
            Stack<int[]> st = new Stack<int[]>();
            st.Push(new int[] { 0, pts.Count - 1 });
            while (st.Count > 0)
            {
                int[] r = st.Pop();
                int a = r[0], b = r[1];
                double dmax = -1;
                int id = -1;
                for (int i = a + 1; i < b; i++)
                {
                    double u;
                    double d = SketchModel.SegDist(pts[i], pts[a], pts[b], out u);
                    if (d > dmax) { dmax = d; id = i; }
                }
                // id stays -1 when a range has no interior points.
                if (id > 0 && dmax > tol)
                {
                    keep[id] = true;
                    st.Push(new int[] { a, id });
                    st.Push(new int[] { id, b });
                }
            }
            List<Pt2> o = new List<Pt2>();
            for (int i = 0; i < pts.Count; i++) if (keep[i]) o.Add(pts[i]);
            return o;
        }

        // Corner cutting at a quarter of each adjacent edge. Vertices where the
        // direction turns by more than about 70 degrees are kept sharp.
        private static List<Pt2> Chaikin(List<Pt2> l, int passes)
        {
            for (int p = 0; p < passes; p++)
            {
                int n = l.Count;
                // Fewer than 4 points are returned unsmoothed.
                if (n < 4) return l;
                List<Pt2> o = new List<Pt2>(n * 2);
                for (int i = 0; i < n; i++)
                {
                    Pt2 a = l[(i + n - 1) % n], b = l[i], c = l[(i + 1) % n];
                    double d1x = b.X - a.X, d1y = b.Y - a.Y, d2x = c.X - b.X, d2y = c.Y - b.Y;
                    double mg = Math.Sqrt(d1x * d1x + d1y * d1y), eg = Math.Sqrt(d2x * d2x + d2y * d2y);
                    // A zero-length neighbouring edge counts as straight (cosine 1) and is cut.
                    // Each cut vertex becomes two points, so one pass can double the count.
                    if ((mg > 0 && eg > 0 ? (d1x * d2x + d1y * d2y) / (mg * eg) : 1) < 0.34) { o.Add(b); continue; }
                    o.Add(new Pt2(b.X - d1x / 4, b.Y - d1y / 4));
                    o.Add(new Pt2(b.X + d2x / 4, b.Y + d2y / 4));
                }
                l = o;
            }
            return l;
        }
    }

    /// <summary>Equality comparer for long keys with a mixed hash.</summary>
    public sealed class LongKey : IEqualityComparer<long>
    {
        public static readonly LongKey Instance = new LongKey();
        public bool Equals(long a, long b) { return a == b; }
        public int GetHashCode(long x)
        {
            unchecked
            {
                ulong u = (ulong)x;
                // The default long hash only XORs the two halves together. Mixing the bits first
                // spreads the stride-patterned vertex keys across buckets.
                u = (u ^ (u >> 33)) * 0xff51afd7ed558ccdL;
                u = (u ^ (u >> 33)) * 0xc4ceb9fe1a85ec53L;
                return (int)(u ^ (u >> 33));
            }
        }
    }
}
