using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Decomposes a facade photo into its dominant paint colours (clustered in CIE Lab),
    /// so a result that only exists as an image can have joinery, facade bands and walls
    /// recoloured on their own.
    /// </summary>
    public class PhotoColours
    {
        public int[] FaceSlot;                 // per face: index into sorted Palette
        public System.Drawing.Color[] Palette; // dominant colours, by area, desc
        public int[] Count;                    // faces per slot (parallel to Palette)
        private System.Drawing.Color[] faceCol;
        private int[][] nb;

        /// <summary>Sample the texture at each face: the centre and six inner points,
        /// median per channel. Faces without uv, or whose samples are all transparent
        /// (alpha below 20), get a neutral grey. Null when fewer than a quarter of the
        /// faces hit the photo.</summary>
        public static PhotoColours Read(Mesh3 m, List<double[]> uv, System.Drawing.Bitmap tex)
        {
            // Null when any input is missing or there is not exactly one uv entry per face.
            if (m == null || uv == null || tex == null || uv.Count != m.F.Count) return null;
            int w = tex.Width, h = tex.Height;
            int stride; byte[] p;
            // Redraw into a 32bppArgb copy so every source pixel format is read with the same
            // 4-byte layout.
            using (var bm = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = System.Drawing.Graphics.FromImage(bm)) g.DrawImage(tex, 0, 0, w, h);
                var d = bm.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // Rows may be padded, so the buffer is sized by stride, not width times 4.
                stride = d.Stride; p = new byte[stride * h];
                Marshal.Copy(d.Scan0, p, 0, p.Length);
                bm.UnlockBits(d);
            }
            var pc = new PhotoColours();
            pc.faceCol = new System.Drawing.Color[m.F.Count];
            int found = 0;
            for (int f = 0; f < m.F.Count; f++)
            {
                var q = uv[f];
                // A face with no uv gets grey, is not counted as found, but still joins clustering
                // later.
                if (q == null) { pc.faceCol[f] = System.Drawing.Color.FromArgb(200, 200, 200); continue; }
                // q holds three uv pairs (u0,v0,u1,v1,u2,v2), and cu, cv is their centroid.
                double cu = (q[0]+q[2]+q[4])/3, cv = (q[1]+q[3]+q[5])/3;
                int[] vv = new int[7], vu = new int[7], vw = new int[7]; // collect, not average: a
                int nv = 0;                                              // seam or crease must not
                for (int trial = -1; trial < 6; trial++)                 // invent a paint
                {
                    double s, t;
                    if (trial < 0) { s = cu; t = cv; }
                    else if (trial < 3) { s = (cu + q[trial * 2]) / 2; t = (cv + q[trial * 2 + 1]) / 2; }
                    else
                    {
                        // Edges in turn: trial 3 uses corners 0 and 1, trial 4 uses 1 and 2, trial
                        // 5 uses 2 and 0.
                        int i1 = trial - 3, i2 = (trial - 2) % 3;
                        s = (cu + (q[i1 * 2] + q[i2 * 2]) / 2) / 2;
                        t = (cv + (q[i1 * 2 + 1] + q[i2 * 2 + 1]) / 2) / 2;
                    }
                    // Wrap tiled coordinates into [0,1); for example 1.25 becomes 0.25 and -0.25
                    // becomes 0.75.
                    s -= Math.Floor(s); t -= Math.Floor(t);
                    // Image rows grow downward, so v is flipped. The clamp keeps t = 0 (row h) and
                    // rounding at the right edge inside the bitmap.
                    int x = Math.Min(w - 1, (int)(s * w)), y = Math.Min(h - 1, (int)((1 - t) * h));
                    int at = y * stride + x * 4;
                    // Nearly transparent texels are skipped, not counted as black.
                    if (p[at + 3] < 20) continue;
                    // Format32bppArgb stores each pixel as blue, green, red, alpha, so vw takes
                    // blue, vu green and vv red.
                    vw[nv] = p[at]; vu[nv] = p[at + 1]; vv[nv] = p[at + 2]; nv++;
                }
                if (nv == 0) { pc.faceCol[f] = System.Drawing.Color.FromArgb(200, 200, 200); continue; }
                double b = Median(vv, nv), gg = Median(vu, nv), rr = Median(vw, nv);
                int wsum = 1; // one honest sample
                pc.faceCol[f] = System.Drawing.Color.FromArgb((int)(b/wsum), (int)(gg/wsum), (int)(rr/wsum));
                found++;
            }
            // Integer division: with 10 faces, at least 2 must hit the photo.
            if (found < m.F.Count / 4) return null; // not a facade photo
            pc.nb = Neighbours(m);
            return pc;
        }

        private static int Median(int[] a, int n)
        {
            // For an even count this takes the upper of the middle pair: n = 4 gives sorted index
            // 2.
            var t = new int[n]; Array.Copy(a, t, n); Array.Sort(t); return t[n / 2];
        }

        private static int[][] Neighbours(Mesh3 m)
        {
            var edge = new Dictionary<long, int>(LongKey.Instance); // edge → first face seen
            var adj = new List<int>[m.F.Count];
            for (int i = 0; i < m.F.Count; i++) adj[i] = new List<int>(3);
            for (int f = 0; f < m.F.Count; f++)
                for (int k = 0; k < 3; k++)
                {
                    long a = m.F[f][k], b = m.F[f][(k + 1) % 3];
                    // Put the smaller vertex in the high half so both windings give one key;
                    // vertices 5 and 3 give (3<<32)|5.
                    long key = a < b ? (a << 32) | (uint)b : (b << 32) | (uint)a;
                    int g;
                    // Only the first face is stored, so a third face on the same edge links to the
                    // first face alone. Boundary edges add no neighbour.
                    if (edge.TryGetValue(key, out g)) { adj[f].Add(g); adj[g].Add(f); }
                    else edge[key] = f;
                }
            var o = new int[m.F.Count][];
            for (int i = 0; i < o.Length; i++) o[i] = adj[i].ToArray();
            return o;
        }

        /// <summary>Upper bound on how many colours Group may produce.</summary>
        public const int MaxColours = 12;

        /// <summary>One material per dominant colour. Null until assigned.</summary>
        public List<PhotoMat> Mats;
        public class PhotoMat { public string Name, Kind; public System.Drawing.Color C; public double Gloss = -1; }

        /// <summary>The material whose colour is perceptually nearest c.
        /// Null when no materials are set.</summary>
        public PhotoMat MatFor(System.Drawing.Color c)
        {
            if (Mats == null || Mats.Count == 0) return null;
            var a = Lab(c);
            PhotoMat best = null; double bd = double.MaxValue;
            foreach (var mt in Mats)
            {
                double d = Dist(a, Lab(mt.C));
                // Strict <: among equal distances, the first material in Mats wins.
                if (d < bd) { bd = d; best = mt; }
            }
            return best;
        }

        /// <param name="n">k‑means cluster count = how many colours, clamped to
        /// 1..MaxColours.</param>
        public void Group(int n)
        {
            n = Math.Max(1, Math.Min(MaxColours, n));
            int n0 = faceCol.Length;
            var lab = new double[n0][];
            for (int i = 0; i < n0; i++) lab[i] = Lab(faceCol[i]);
            // Fixed seed: the same photo and n give the same palette on every run.
            var rnd = new Random(7);
            var meds = new List<double[]>();
            // Only valid on an instance from Read, which sets faceCol and nb. The first centre is
            // a random face, and each later one is chosen with odds in proportion to its squared
            // distance from the nearest centre.
            meds.Add(lab[rnd.Next(n0)]);
            var dist = new double[n0];
            while (meds.Count < n)
            {
                double tot = 0;
                for (int i = 0; i < n0; i++)
                {
                    double d = double.MaxValue;
                    foreach (var m in meds) d = Math.Min(d, Dist(lab[i], m));
                    dist[i] = d; tot += d;
                }
                // Every face already sits on a centre, so fewer than n colours come out.
                if (tot < 1e-9) break;
                double r = rnd.NextDouble() * tot;
                int pick = 0;
                // Stops at the last face so rounding in r cannot step past the array.
                for (; pick < n0 - 1; pick++) { r -= dist[pick]; if (r <= 0) break; }
                meds.Add(lab[pick]);
            }
            int k = meds.Count;
            var slot = new int[n0];
            // Fixed 15 rounds with no convergence test. The seed centres alias rows of lab, but
            // updates replace them with new arrays, so lab is never changed.
            for (int it = 0; it < 15; it++)
            {
                for (int i = 0; i < n0; i++)
                {
                    int best = 0; double bd = double.MaxValue;
                    for (int j = 0; j < k; j++)
                    {
                        double d = Dist(lab[i], meds[j]);
                        if (d < bd) { bd = d; best = j; }
                    }
                    slot[i] = best;
                }
                var sum = new double[k][]; var cnt = new int[k];
                for (int j = 0; j < k; j++) sum[j] = new double[3];
                for (int i = 0; i < n0; i++) { sum[slot[i]][0] += lab[i][0]; sum[slot[i]][1] += lab[i][1]; sum[slot[i]][2] += lab[i][2]; cnt[slot[i]]++; }
                // A cluster left empty keeps its previous centre.
                for (int j = 0; j < k; j++)
                    if (cnt[j] > 0) meds[j] = new double[] { sum[j][0]/cnt[j], sum[j][1]/cnt[j], sum[j][2]/cnt[j] };
            }
            // Spatial smoothing: two modal‑neighbour passes. Where at least two
            // neighbours agree on a slot that outvotes the face's own, the face
            // adopts the neighbourhood's slot.
            for (int pass = 0; pass < 2; pass++)
            {
                // Votes read only the previous pass's slots, so face order does not matter.
                var next = (int[])slot.Clone();
                var tally = new int[k];
                for (int i = 0; i < n0; i++)
                {
                    // Fewer than two neighbours can never reach the vote threshold of two.
                    if (nb[i].Length < 2) continue;
                    Array.Clear(tally, 0, k);
                    foreach (int nbr in nb[i]) tally[slot[nbr]]++;
                    int best = slot[i], bc = tally[slot[i]];
                    // Strict > keeps the face's own slot on a tie. For example, neighbours 2,2,1
                    // around a face in slot 1 move it to slot 2.
                    for (int j = 0; j < k; j++) if (tally[j] > bc) { bc = tally[j]; best = j; }
                    if (bc >= 2 && best != slot[i]) next[i] = best;
                }
                slot = next;
            }
            // Palette colours are RGB means of the face samples after smoothing, not the Lab
            // centres.
            var count = new int[k]; var accRGB = new double[k][];
            for (int j = 0; j < k; j++) accRGB[j] = new double[3];
            for (int i = 0; i < n0; i++) { int s = slot[i]; count[s]++; accRGB[s][0] += faceCol[i].R; accRGB[s][1] += faceCol[i].G; accRGB[s][2] += faceCol[i].B; }
            var order = new List<int>();
            // Slots emptied by smoothing are dropped, so Palette can be shorter than n.
            for (int j = 0; j < k; j++) if (count[j] > 0) order.Add(j);
            order.Sort((a, b) => count[b].CompareTo(count[a]));
            var remap = new int[k];
            Palette = new System.Drawing.Color[order.Count]; Count = new int[order.Count];
            for (int i = 0; i < order.Count; i++)
            {
                int j = order[i]; remap[j] = i; Count[i] = count[j];
                Palette[i] = System.Drawing.Color.FromArgb((int)(accRGB[j][0] / count[j]), (int)(accRGB[j][1] / count[j]), (int)(accRGB[j][2] / count[j]));
            }
            FaceSlot = new int[n0];
            for (int i = 0; i < n0; i++) FaceSlot[i] = remap[slot[i]];
        }

        // Squared perceptual distance in CIE Lab, so clustering groups by colour the way an eye does.
        private static double Dist(double[] a, double[] b)
        { double dl = a[0]-b[0], da = a[1]-b[1], db = a[2]-b[2]; return dl*dl + da*da + db*db; }

        /// <summary>
        /// sRGB to CIE Lab with a D65 white. White (255,255,255) gives L about 100 with a and b
        /// near 0.
        /// </summary>
        private static double[] Lab(System.Drawing.Color c)
        {
            Func<double, double> lin = v => { v /= 255.0; return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); };
            double r = lin(c.R), g = lin(c.G), b = lin(c.B);
            double x = (r*0.4124 + g*0.3576 + b*0.1805) / 0.95047;
            double y = (r*0.2126 + g*0.7152 + b*0.0722);
            double z = (r*0.0193 + g*0.1192 + b*0.9505) / 1.08883;
            // The linear part below 0.008856 avoids the cube root's steep slope near black.
            Func<double, double> f = t => t > 0.008856 ? Math.Pow(t, 1.0/3) : 7.787 * t + 16.0/116;
            double fx = f(x), fy = f(y), fz = f(z);
            return new double[] { 116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz) };
        }

        /// <summary>
        /// Six hex digits, RRGGBB, with no alpha or '#'; (255,128,0) gives "FF8000".
        /// </summary>
        public static string Hex(System.Drawing.Color c) => c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
    }
}
