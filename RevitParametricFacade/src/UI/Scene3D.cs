using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>Polygon soup for the 3D preview. Faces can be one-sided (backface-culled)
    /// for solids or two-sided (rendered both ways) for things like windows where the
    /// normal is computed facing the viewer.</summary>
    public class Scene3D
    {
        /// <summary>
        /// Ink for pixels where a face borders empty background; with LightSheet set those pixels
        /// are darkened instead.
        /// </summary>
        public static readonly Color Outline = Color.FromArgb(236, 234, 228); // drawing ink for silhouette edges

        private class F { public P3[] P; public Color C; public bool Two; }
        private class L { public P3 A, B; public Color C; public float W; public bool Dash; }
        private readonly List<F> faces = new List<F>();
        private readonly List<L> lines = new List<L>();

        public int FaceCount { get { return faces.Count; } }
        private int underlay;
        /// <summary>
        /// Faces added before this mark get a +0.001 depth bias in Render, so any later face at the
        /// same depth covers them, because ties go to the face drawn first.
        /// </summary>
        public void MarkUnderlay() { underlay = faces.Count; }

        /// <summary>
        /// When true, silhouette pixels next to empty background are darkened like inner edges
        /// instead of painted with Outline.
        /// </summary>
        public bool LightSheet;

        public void Face(IList<P3> pts, Color c, bool twoSided = false)
        {
            // The points are copied, so the caller may reuse the list. Null input or fewer than
            // three points is dropped silently.
            if (pts != null && pts.Count >= 3) { var a = new P3[pts.Count]; pts.CopyTo(a, 0); faces.Add(new F { P = a, C = c, Two = twoSided }); }
        }

        public void Line(P3 a, P3 b, Color c, float width = 1f, bool dash = false)
        {
            lines.Add(new L { A = a, B = b, C = c, W = width, Dash = dash });
        }

        public void Polyline(IList<P3> pts, Color c, float width = 1f, bool closed = false, bool dash = false)
        {
            for (int i = 0; i + 1 < pts.Count; i++) Line(pts[i], pts[i + 1], c, width, dash);
            if (closed && pts.Count > 2) Line(pts[pts.Count - 1], pts[0], c, width, dash);
        }

        /// <summary>Append a Mesh3 as faces. Winding matters for backface culling:
        /// for a closed solid pass twoSided=false; for open shells pass twoSided=true.</summary>
        public void Mesh(Mesh3 m, Color c, bool twoSided = false)
        {
            foreach (var t in m.F) Face(new[] { m.V[t[0]], m.V[t[1]], m.V[t[2]] }, c, twoSided);
        }

        /// <summary>Prism between two same-size point rings. Every face is forced outward so the
        /// solid is always closed — no invisible floors/lids, and no holes when two-sided shading
        /// (and the ground shadow) sees a closed volume. bottom and top must have equal count.</summary>
        public void Prism(IList<P3> bottom, IList<P3> top, Color c)
        {
            int n = bottom.Count;
            if (n < 3 || top.Count != n) return;
            var centroid = new P3(0, 0, 0);
            foreach (var p in bottom) centroid += p;
            foreach (var p in top) centroid += p;
            centroid *= 1.0 / (2 * n);
            var quads = new List<P3[]>();
            var bot = new P3[n];
            // The bottom ring is reversed so both caps start with opposite winding. The centroid
            // test below is what finally decides which way each face points.
            for (int i = 0; i < n; i++) bot[i] = bottom[n - 1 - i];
            quads.Add(bot);                       // cap 1, CW from below => outward
            var thn = new P3[n];
            top.CopyTo(thn, 0);
            quads.Add(thn);                       // cap 2, CCW from above => outward
            for (int i = 0; i < n; i++) quads.Add(new[] { bottom[i], bottom[(i + 1) % n], top[(i + 1) % n], top[i] }); // sides, CCW from outside
            foreach (var q in quads)
            {
                P3 nn = new P3(0, 0, 0);
                // Fan sum of cross products: an area-weighted normal that still has a usable
                // direction for slightly non-planar quads.
                for (int k = 1; k + 1 < q.Length; k++) nn += Cross(q[k] - q[0], q[k + 1] - q[0]);
                P3 qc = new P3(0, 0, 0);
                foreach (var p in q) qc += p;
                qc *= 1.0 / q.Length;
                // A face whose normal points away from the solid's centre is flipped. Its
                // orientation depends only on which side of the centroid its own centre lies.
                if (Dot(nn, qc - centroid) < 0) Array.Reverse(q);
                // n>40 ≈ round tube: smooth normals make segmented columns read as one cylinder;
                // below that (box 6, corbel 8) keep crisp per-facet shading so boxes stay boxy
                Face(q, c, twoSided: n > 40);
            }
        }

        /// <summary>Round tube (cylinder) between two endpoints with end radii r0→r1.</summary>
        public void Tube(P3 a, P3 b, double r0, double r1, Color c, int sides = 14)
        {
            P3 ax = b - a;
            if (ax.Len < 1e-9) return;
            ax = ax.Unit;
            // A helper axis that is never near-parallel to the tube axis, so the cross product
            // stays well conditioned.
            P3 u = Math.Abs(ax.Z) < 0.9 ? new P3(0, 0, 1) : new P3(1, 0, 0);
            P3 t = Cross(ax, u).Unit;
            P3 v = Cross(t, ax).Unit;
            var ring0 = new List<P3>(); var ring1 = new List<P3>();
            for (int i = 0; i < sides; i++)
            {
                double ang = 2 * Math.PI * i / sides;
                P3 dir = t * Math.Cos(ang) + v * Math.Sin(ang);
                ring0.Add(a + dir * r0); ring1.Add(b + dir * r1);
            }
            // With the default 14 sides, n is 40 or less, so Prism emits one-sided faces.
            Prism(ring0, ring1, c);
        }

        /// <summary>Extruded 2D plan polygon (counter-clockwise) between two heights. Reuses Prism,
        /// which forces every face outward so the solid is always closed — no holes in two-sided shading.</summary>
        public void Extrude(IList<Pt2> plan, double z0, double z1, Color c)
        {
            var bottom = new List<P3>(); var top = new List<P3>();
            foreach (var p in plan) { bottom.Add(new P3(p.X, p.Y, z0)); top.Add(new P3(p.X, p.Y, z1)); }
            Prism(bottom, top, c);
        }

        /// <summary>Solid box along the d axis between two centreline points.</summary>
        public void Beam(P3 a, P3 b, double w, Color c)
        {
            P3 d = (b - a).Unit;
            P3 u = Math.Abs(d.Z) < 0.9 ? new P3(0, 0, 1) : new P3(1, 0, 0);
            P3 s = Cross(d, u).Unit;
            P3 t = Cross(s, d).Unit;
            Func<P3, List<P3>> corners = o => new List<P3> {
                o - s * (w/2) - t * (w/2), o + s * (w/2) - t * (w/2), o + s * (w/2) + t * (w/2), o - s * (w/2) + t * (w/2)
            };
            Prism(corners(a), corners(b), c);
        }

        // ----- orthographic view + software z-buffer (camera shared with Render) -----
        // Maps a screen point of the last rendered view back onto the ground plane (z = 0).
        public bool GroundAt(double px, double py, out double X, out double Y)
        {
            X = Y = 0;
            if (LastK <= 0) return false;
            double azr = LastAz * Math.PI / 180, er = LastEl * Math.PI / 180;
            double ca = Math.Cos(azr), sa = Math.Sin(azr), se = Math.Sin(er);
            if (Math.Abs(se) < 0.05) return false;       // near-edge-on view: no stable ground point
            double rx = (px - LastOX) / LastK;
            // Inverts ry for z = 0, where ry = -(X·sin az + Y·cos az)·sin el, in output pixels,
            // not supersampled ones.
            double ry = -(py - LastOY) / LastK / se;
            // Rotates back by the azimuth. Substituting rx = X·ca − Y·sa returns X exactly.
            X =  rx * ca + ry * sa;
            Y = -rx * sa + ry * ca;
            return true;
        }

        public double LastK, LastOX, LastOY, LastAz, LastEl; // view from the last Render

        /// <summary>Render to a graphics surface; returns false if nothing to draw.</summary>
        public bool Render(Graphics g, int w, int h, double azDeg, double elDeg, bool groundShadow = true, float pad = 36f)
        {
            if (w < 4 || h < 4) return false;
            double az = azDeg * Math.PI / 180, el = elDeg * Math.PI / 180;
            double ca = Math.Cos(az), sa = Math.Sin(az), ce = Math.Cos(el), se = Math.Sin(el);
            // Screen y is negated because bitmap rows grow downward.
            Func<P3, double> rx = q => q.X * ca - q.Y * sa;
            Func<P3, double> ry = q => -(q.Z * ce + (q.X * sa + q.Y * ca) * se);
            Func<P3, double> depth = q => (q.X * sa + q.Y * ca) * ce - q.Z * se;
            // depth(q) equals Dot(q, view), so larger depth is farther from the camera.
            P3 view = new P3(sa * ce, ca * ce, -se); // direction camera looks from scene

            // fit bounds
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            Action<P3> acc = q => {
                double X = rx(q), Y = ry(q);
                if (double.IsNaN(X) || double.IsNaN(Y) || double.IsInfinity(X) || double.IsInfinity(Y)) return;
                minX = Math.Min(minX, X); maxX = Math.Max(maxX, X); minY = Math.Min(minY, Y); maxY = Math.Max(maxY, Y); };
            foreach (var f in faces) foreach (var p in f.P) acc(p);
            foreach (var ln in lines) { acc(ln.A); acc(ln.B); }
            // No finite point was found, so there is nothing to fit.
            if (minX > maxX) return false;
            // Fits the projected extent inside a pad on every side. A 400 px wide target with an
            // extent 10 units wide gives (400 − 72) / 10 = 32.8 px per unit. Max(1e-6) guards a
            // zero-width extent.
            double K = Math.Min((w - pad * 2) / Math.Max(1e-6, maxX - minX), (h - pad * 2) / Math.Max(1e-6, maxY - minY));
            double OX = (w - (maxX - minX) * K) / 2 - minX * K, OY = (h - (maxY - minY) * K) / 2 - minY * K;
            PreviewView.Apply(w, h, ref K, ref OX, ref OY);
            // The view is stored after PreviewView.Apply, so GroundAt inverts the mapping that was
            // actually drawn.
            LastK = K; LastOX = OX; LastOY = OY; LastAz = azDeg; LastEl = elDeg;

            // Lighting: a warm key up and to the side, a small cool fill from the opposite side,
            // and a sky/ground blend for the vertical term.
            P3 lToCam = view * -1.0;                            // toward the camera
            P3 lSide = Cross(new P3(0, 0, 1), lToCam);
            // Looking straight down makes the cross product vanish, so the X axis stands in as the
            // side direction.
            lSide = lSide.Len < 1e-9 ? new P3(1, 0, 0) : lSide.Unit;
            P3 key = (lToCam * 0.55 + lSide * 0.5 + new P3(0, 0, 0.75)).Unit;   // warm, up and to one side
            P3 fill = (lToCam * 0.4 - lSide * 0.7 + new P3(0, 0, 0.15)).Unit;   // cool, from the opposite lower side
            P3 half = (key - view).Unit;                                       // Blinn half-vector for the key highlight
            // render at 2x and downsample for antialiased edges; large images or scenes render native
            int ss = (long)w * h > 900000 || faces.Count >= 90000 ? 1 : 2;
            int W =  w * ss, H = h * ss;
            double KK = K * ss, OXX = OX * ss, OYY = OY * ss;
            int n = W * H;
            // Pooled arrays can be longer than n. Only the first n entries are reset and read.
            float[] zb = Pool<float>(ref poolZ, n); var cbp = Pool<int>(ref poolC, n); var idb = Pool<int>(ref poolI, n);
            // A colour of 0 (alpha 0) marks an uncovered sample. Blending and the downsample both
            // rely on it.
            for (int i = 0; i < n; i++) { zb[i] = float.MaxValue; idb[i] = -1; cbp[i] = 0; }

            // per-face normals (two-sided faces are flipped toward the camera in the shader, so
            // solid shells cannot come out inside-out and vanish under backface culling)
            int nf = faces.Count;
            var vn = new P3[nf]; var hasn = new bool[nf];
            for (int i = 0; i < nf; i++)
            {
                var p = faces[i].P; P3 nn = new P3(0, 0, 0);
                for (int k = 1; k + 1 < p.Length; k++) nn += Cross(p[k] - p[0], p[k + 1] - p[0]);
                double len = nn.Len;
                // A degenerate face is never drawn, outlined, or used in smoothing.
                if (len < 1e-18 || double.IsNaN(len) || double.IsInfinity(len)) continue; // degenerate: face skipped (hasn stays false)
                vn[i] = nn.Unit; hasn[i] = true;
            }
            // SMOOTH shading: rounded corbels tessellate into ~60 facets per storey, and flat per-face
            // shading paints that as visible banding rings + crease seams. Average each face's normal
            // with the normals of its neighbours sharing a (near-)identical vertex at shade time, so
            // facets on the same smooth surface blend into one continuous gradient while real building
            // corners — whose neighbours are roughly perpendicular — stay crisp.
            double sc = 1e-5 * Math.Max(maxX - minX, maxY - minY) + 1e-9;
            var owners = new Dictionary<long, List<int>>(LongKey.Instance); // quantized vertex → faces using it
            // The XOR hash can send distant vertices to the same key. The 0.82 normal filter in
            // vnormal limits what such a collision blends in.
            Func<P3, long> keyOf = q => ((long)Math.Round(q.X / sc) * 73856093) ^ ((long)Math.Round(q.Y / sc) * 19349663) ^ ((long)Math.Round(q.Z / sc) * 83492791);
            // Above 250,000 faces the map stays empty and every vertex gets its flat face normal.
            if (nf < 250000) for (int i = 0; i < nf; i++) if (hasn[i]) foreach (var p in faces[i].P)
            {
                long k = keyOf(p); List<int> o; if (!owners.TryGetValue(k, out o)) owners[k] = o = new List<int>(4); o.Add(i);
            }
            Func<int, P3, P3> vnormal = (fi, q) => {
                P3 nb = vn[fi]; List<int> o;
                if (!owners.TryGetValue(keyOf(q), out o)) return nb;
                P3 avg = new P3(0, 0, 0);
                // Two-sided neighbours are first turned to agree with this face. Only normals
                // within about 35° (cos 0.82) are averaged, so sharp corners stay crisp.
                foreach (int oi in o) if (hasn[oi]) { P3 ni = vn[oi]; if (faces[oi].Two && Dot(ni, nb) < 0) ni = ni * -1; if (Dot(ni, nb) > 0.82) avg += ni; }
                return avg.Len < 1e-12 ? nb : avg.Unit;
            };
            Func<P3, Color, bool, double[]> shade = (n0, c, two) => {
                P3 nv = n0;
                if (two && Dot(nv, view) > 0) nv = nv * -1; // face the camera
                double ndl = Math.Max(0, Dot(nv, key)), fillD = Math.Max(0, Dot(nv, fill));
                double hemi = 0.5 + 0.5 * nv.Z;                                  // sky above, ground below
                double spec = Math.Pow(Math.Max(0, Dot(nv, half)), 40) * 0.18;   // subtle key-light sheen
                // The channel factors on the key term (1.02, 0.99, 0.95) tint it warm. Sums can
                // exceed 255 and are clamped during rasterising.
                double vr = c.R * (0.22 + 0.74 * ndl * 1.020 + 0.14 * fillD + 0.14 * hemi) + 255 * spec;
                double vg = c.G * (0.22 + 0.74 * ndl * 0.990 + 0.15 * fillD + 0.15 * hemi) + 255 * spec;
                double vb = c.B * (0.23 + 0.74 * ndl * 0.950 + 0.17 * fillD + 0.17 * hemi) + 255 * spec;
                return new[] { vr, vg, vb };
            };

            // pass 1: faces, conceptual two-pass for translucents (opaque pass then blend in depth order)
            var glassFaces = new List<int>();
            for (int fi = 0; fi < nf; fi++)
            {
                if (!hasn[fi]) continue; var f = faces[fi];
                // 0.02 rather than 0 keeps faces that are almost edge-on.
                if (!f.Two && Dot(vn[fi], view) > 0.02) continue; // backface cull solids
                // Alpha below 250 counts as translucent and is deferred until every opaque face
                // has written depth.
                if (f.C.A < 250) glassFaces.Add(fi); else Raster(f, fi, vn[fi], vnormal, shade, rx, ry, depth, KK, OXX, OYY, W, H, zb, cbp, idb, fi < underlay ? 0.001f : 0, false);
            }
            // Sorted far to near. Translucent faces write no depth, so this order alone decides
            // how glass over glass blends.
            glassFaces.Sort((a, b) => Avg(faces[b].P, depth).CompareTo(Avg(faces[a].P, depth)));
            foreach (var fi in glassFaces) Raster(faces[fi], fi, vn[fi], vnormal, shade, rx, ry, depth, KK, OXX, OYY, W, H, zb, cbp, idb, 0, true);

            // pass 2: silhouette outline — open ends, depth steps and creases between faces.
            // The depth tolerance scales with the size of the model.
            float dr = (float)(Math.Max(maxX - minX, maxY - minY) * 0.004);
            // The border row and column are skipped, so all four neighbour indices stay in range.
            for (int yy = 1; yy < H - 1; yy++) for (int xx = 1; xx < W - 1; xx++)
            {
                // idb holds only opaque face ids. Translucent faces never produce outlines of
                // their own.
                int i = yy * W + xx, fi = idb[i];
                if (fi < 0) continue;
                bool band = false, end = false;
                foreach (int ni in new[] { i - 1, i + 1, i - W, i + W })
                {
                    int fn = idb[ni];
                    if (fn < 0) { band = end = true; break; }
                    if (fn == fi) continue;
                    // Creases are where the two face normals differ by more than about 57° (cos
                    // 0.55).
                    if (zb[ni] - zb[i] > dr * 3 || Dot(vn[fi], vn[fn]) < 0.55) { band = true; break; }
                }
                // Edge pixels are either set to ink or scaled to 62% of their current colour,
                // which already includes any glass blended on top.
                if (band) cbp[i] = end && !LightSheet
                    ? unchecked((int)0xFF000000) | (Outline.R << 16) | (Outline.G << 8) | Outline.B
                    : unchecked((int)0xFF000000) | (((cbp[i] >> 16 & 255) * 62 / 100) << 16) | (((cbp[i] >> 8 & 255) * 62 / 100) << 8) | ((cbp[i] & 255) * 62 / 100);
            }

            // authored curves, drawn with a small depth bias so they sit on the faces they trace
            foreach (var ln in lines) Line3(ln, rx, ry, depth, KK, OXX, OYY, W, H, zb, cbp, ss, dr * 6f);

            // downscale: coverage-weighted so partially covered pixels mix toward their actual
            // colour (true antialiasing, not a pure box filter)
            var px = Pool<int>(ref poolO, w * h); Array.Clear(px, 0, w * h);
            for (int yy = 0; yy < h; yy++) for (int xx = 0; xx < w; xx++)
            {
                int a = 0, rr = 0, gg = 0, bb = 0;
                for (int dy = 0; dy < ss; dy++) for (int dx = 0; dx < ss; dx++)
                {
                    // Colour is weighted by alpha, so uncovered samples add nothing to the hue.
                    int p = cbp[(yy * ss + dy) * W + xx * ss + dx], al = (p >> 24) & 255;
                    a += al; rr += ((p >> 16) & 255) * al; gg += ((p >> 8) & 255) * al; bb += (p & 255) * al;
                }
                if (a != 0)
                {
                    int d = ss * ss;
                    // Alpha is the mean over ss² samples and colour is the alpha-weighted mean.
                    // With two of four samples opaque, alpha is 127 and the colour equals those
                    // two samples.
                    px[yy * w + xx] = ((int)Math.Min(255, a / d) << 24) | ((rr / a) << 16) | ((gg / a) << 8) | (bb / a);
                }
            }
            // contact shadow on the ground
            try { Studio.SoftShadow(g, px, w, h, groundShadow ? 0.6f : 0.42f); } catch { /* non-fatal: preview renders without shadow */ }
            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                var d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // When rows are unpadded, one copy moves the whole image.
                    if (d.Stride == w * 4) Marshal.Copy(px, 0, d.Scan0, w * h);
                    else for (int yy = 0; yy < h; yy++) Marshal.Copy(px, yy * w, d.Scan0 + yy * d.Stride, w);
                }
                finally { bmp.UnlockBits(d); }
                // match the target's DPI so the bitmap is drawn 1:1 in pixels
                bmp.SetResolution(g.DpiX, g.DpiY);
                g.DrawImage(bmp, new Rectangle(0, 0, w, h), new Rectangle(0, 0, w, h), GraphicsUnit.Pixel);
            }
            // antialias whatever the caller draws on top of the preview
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            return true;
        }

        // per-thread scratch buffers (preview re-renders continuously; avoid 15 MB of fresh
        // allocations + GC per frame, and never write to a shared static)
        [ThreadStatic] private static WeakReference poolZ, poolC, poolI, poolO;
        private static T[] Pool<T>(ref WeakReference w, int n)
        {
            var a = w != null ? w.Target as T[] : null;
            // A buffer only grows. If the GC has collected it between frames, a new one is
            // allocated.
            if (a == null || a.Length < n) { a = new T[n]; w = new WeakReference(a); }
            return a;
        }
        private static double Avg(P3[] p, Func<P3, double> depth)
        {
            double s = 0; foreach (var q in p) s += depth(q); return s / p.Length;
        }

        // Scanline rasteriser for one face: fan-triangulated, or ear-clipped when the projected
        // polygon is non-convex. Opaque faces write depth, colour and face id; translucent faces
        // blend over what is already there.
        private static void Raster(F f, int fi, P3 vn, Func<int,P3,P3> vnormal, Func<P3,Color,bool,double[]> shade,
            Func<P3, double> rx, Func<P3, double> ry, Func<P3, double> depth,
            double K, double OX, double OY, int W, int H, float[] zb, int[] cb, int[] id, float bias, bool blend)
        {
            int n = f.P.Length;
            var X = new double[n]; var Y = new double[n]; var Z = new double[n]; var S = new double[n][];
            // Depth and per-vertex colour are interpolated linearly in screen space. This is exact
            // for an orthographic view.
            for (int i = 0; i < n; i++) { var q = f.P[i]; X[i] = rx(q) * K + OX; Y[i] = ry(q) * K + OY; Z[i] = depth(q) + bias; S[i] = shade(vnormal(fi, q), f.C, f.Two); }
            int a = f.C.A; // alpha used when blending translucent faces
            // A fan from vertex 0 is exact for convex faces; non-convex faces with more than four
            // vertices are triangulated by ear-clipping instead.
            List<int[]> clipped = null;
            // Triangles and quads are always fanned. Only larger polygons are tested for
            // convexity.
            if (n > 4)
            {
                int winding = 0; bool convex = true;
                for (int i = 0; i < n && convex; i++)
                {
                    int j = (i + 1) % n, k = (i + 2) % n;
                    double cross = (X[j] - X[i]) * (Y[k] - Y[j]) - (Y[j] - Y[i]) * (X[k] - X[j]);
                    // Collinear vertex triples are ignored, so they cannot flag a polygon as
                    // non-convex.
                    if (Math.Abs(cross) < 1e-9) continue;
                    int sign = cross > 0 ? 1 : -1;
                    if (winding == 0) winding = sign; else if (sign != winding) convex = false;
                }
                if (!convex)
                {
                    var plan = new List<Pt2>(n);
                    for (int i = 0; i < n; i++) plan.Add(new Pt2(X[i], Y[i]));
                    clipped = CorbelModel.Ear(plan);
                }
            }
            int triangles = clipped != null ? clipped.Count : n - 2;
            for (int ti = 0; ti < triangles; ti++)
            {
                int i0 = clipped != null ? clipped[ti][0] : 0;
                int i1 = clipped != null ? clipped[ti][1] : ti + 1;
                int i2 = clipped != null ? clipped[ti][2] : ti + 2;
                double x0 = X[i0], y0 = Y[i0], x1 = X[i1], y1 = Y[i1], x2 = X[i2], y2 = Y[i2];
                double area = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0);
                if (Math.Abs(area) < 1e-12) continue;
                int minX = Math.Max(0, (int)Math.Floor(Math.Min(x0, Math.Min(x1, x2))));
                int maxX = Math.Min(W - 1, (int)Math.Ceiling(Math.Max(x0, Math.Max(x1, x2))));
                int minY = Math.Max(0, (int)Math.Floor(Math.Min(y0, Math.Min(y1, y2))));
                int maxY = Math.Min(H - 1, (int)Math.Ceiling(Math.Max(y0, Math.Max(y1, y2))));
                if (minX > maxX || minY > maxY) continue;
                double inv = 1 / area;
                for (int cy = minY; cy <= maxY; cy++)
                {
                    double y = cy + 0.5; // scanline through the pixel centres
                    double lo = double.NegativeInfinity, hi = double.PositiveInfinity;
                    // wa and wb are the barycentric weights at x = 0 on this scanline. Each weight
                    // is linear in x, with slopes (y1−y2)/area and (y2−y0)/area.
                    double wa = (x1 * (y2 - y) - x2 * (y1 - y)) * inv, wb = (x2 * (y0 - y) - x0 * (y2 - y)) * inv;
                    // Narrows lo..hi to the x range where all three weights are non-negative. An
                    // empty range skips the row.
                    if (!(span(wa, (y1 - y2) * inv, ref lo, ref hi)
                          && span(wb, (y2 - y0) * inv, ref lo, ref hi)
                          && span(1 - wa - wb, -(y1 - y2) * inv - (y2 - y0) * inv, ref lo, ref hi))) continue;
                    // The span is widened by a pixel on each side. The exact per-pixel test below
                    // still decides coverage.
                    int sL = lo == double.NegativeInfinity ? minX : Math.Max(minX, (int)Math.Floor(lo - 0.5) - 1);
                    int sR = hi == double.PositiveInfinity ? maxX : Math.Min(maxX, (int)Math.Ceiling(hi - 0.5) + 1);
                    for (int cx = sL; cx <= sR; cx++)
                    {
                        double x = cx + 0.5; // pixel centre: coverage decided at the sample point
                        double fa = ((x1 - x) * (y2 - y) - (x2 - x) * (y1 - y)) * inv;
                        double fb = ((x2 - x) * (y0 - y) - (x0 - x) * (y2 - y)) * inv;
                        double fc = 1 - fa - fb;
                        // The small negative tolerance lets pixels on a shared edge count for both
                        // triangles. The depth test then keeps the first one drawn.
                        if (fa < -1e-9 || fb < -1e-9 || fc < -1e-9) continue;
                        float z = (float)(fa * Z[i0] + fb * Z[i1] + fc * Z[i2]);
                        int idx = cy * W + cx;
                        // Equal depth is rejected, so ties go to the earlier face.
                        if (z >= zb[idx]) continue;
                        int rr = Clamp(fa * S[i0][0] + fb * S[i1][0] + fc * S[i2][0]);
                        int gg = Clamp(fa * S[i0][1] + fb * S[i1][1] + fc * S[i2][1]);
                        int bq = Clamp(fa * S[i0][2] + fb * S[i1][2] + fc * S[i2][2]);
                        if (blend)
                        {
                            int bgc = cb[idx], al = ((bgc >> 24) & 255);
                            double t = a / 255.0;
                            int nr = (int)(rr * t + ((bgc >> 16) & 255) * (1 - t)), nq = (int)(gg * t + ((bgc >> 8) & 255) * (1 - t)), nb = (int)(bq * t + (bgc & 255) * (1 - t));
                            // The first translucent layer over empty background keeps its own
                            // colour and takes alpha a.
                            int na = Math.Min(255, al + (int)((255 - al) * t));
                            if (al == 0) { nr = rr; nq = gg; nb = bq; } // first surface: its own colour
                            // translucent surfaces do not write depth
                            cb[idx] = (na << 24) | (nr << 16) | (nq << 8) | nb;
                        }
                        else { zb[idx] = z; cb[idx] = unchecked((int)0xFF000000 | (rr << 16) | (gg << 8) | bq); id[idx] = fi; }
                    }
                }
            }
        }
        private static bool span(double c, double d, ref double lo, ref double hi)
        {
            // A weight that is constant along the row either admits the whole row or rejects it.
            if (Math.Abs(d) < 1e-15) return c >= -1e-6;
            double v = -c / d;
            if (d > 0) { if (v > lo) lo = v; } else { if (v < hi) hi = v; }
            // Up to 2 px of inverted interval is tolerated so thin slivers are not dropped before
            // the exact test.
            return lo <= hi + 2;
        }

        // depth-tested thick line, alpha-blended over the colour buffer
        private static void Line3(L l, Func<P3, double> rx, Func<P3, double> ry, Func<P3, double> depth,
            double K, double OX, double OY, int W, int H, float[] zb, int[] cb, int ss, float zbias)
        {
            double x0 = rx(l.A) * K + OX, y0 = ry(l.A) * K + OY, x1 = rx(l.B) * K + OX, y1 = ry(l.B) * K + OY;
            double z0 = depth(l.A), z1 = depth(l.B);
            if (double.IsNaN(x0+y0+x1+y1+z0+z1) || double.IsInfinity(x0+y0+x1+y1+z0+z1)) return;
            double len = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            // One step per supersampled pixel of screen length.
            int steps = Math.Max(1, (int)Math.Ceiling(len));
            // Longer curves are skipped entirely rather than clipped.
            if (steps > 20000) return; // pathological/degenerate curve
            // stroke width, and the radius round endpoints/joints are filled to (kept crisp)
            int rad = Math.Max(0, Math.Min(12, (int)Math.Round(l.W * ss / 2.0 - 0.5)));
            double ca = l.C.A / 255.0;
            for (int s = 0; s <= steps; s++)
            {
                // Dashes alternate on and off in runs of 4·ss steps, about 4 output pixels.
                if (l.Dash && (s / (4 * ss)) % 2 == 1) continue;
                double t = (double)s / steps;
                int cx = (int)(x0 + (x1 - x0) * t), cy = (int)(y0 + (y1 - y0) * t);
                float z = (float)(z0 + (z1 - z0) * t) - zbias;
                for (int oy = -rad; oy <= rad; oy++)
                 for (int ox = -rad; ox <= rad; ox++)
                 {
                    int x = cx + ox, y = cy + oy;
                    if (x < 0 || y < 0 || x >= W || y >= H) continue;
                    int i = y * W + x;
                    // Lines pass at equal depth. The zbias already moved them toward the camera.
                    if (z > zb[i]) continue; // occluded
                    int bgc = cb[i], a = (bgc >> 24) & 255;
                    int nr = (int)(l.C.R * ca + ((bgc >> 16) & 255) * (1 - ca)), ng = (int)(l.C.G * ca + ((bgc >> 8) & 255) * (1 - ca)), nbb = (int)(l.C.B * ca + (bgc & 255) * (1 - ca));
                    // Every step blends a full stamp again, so a translucent line builds up where
                    // consecutive stamps overlap.
                    if (a == 0) { nr = l.C.R; ng = l.C.G; nbb = l.C.B; a = (int)(255 * ca); } // first surface: its own colour
                    else a = Math.Min(255, a + (int)((255 - a) * ca));
                    cb[i] = (a << 24) | (nr << 16) | (ng << 8) | nbb;
                }
            }
        }
        private static int Clamp(double v) { return (int)Math.Max(0, Math.Min(255, v)); }

        // --- vector helpers local to 3D ---
        public static P3 Cross(P3 a, P3 b) { return new P3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        public static double Dot(P3 a, P3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
    }
}
