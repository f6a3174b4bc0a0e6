/*
 * Renders an animated video of a massing evolution as System.Drawing frames. The constructor calls
 * Core.MorphologyModel.Evolve to get a list of generations and then builds a timeline of
 * contiguous segments. In the default mode that timeline is an intro, one step per later
 * generation, and a closing reveal. In Mode 1 it is instead a fixed run of split, explode, swap,
 * assemble and reveal over gridded chunks of the first and last generation. Render, and Frame
 * which wraps it in a new bitmap, clamps a time and picks the segment containing it, then fits the
 * camera and paints site, shadows, trees, masses, arrows and title in that order. Section stacks,
 * the site bitmap and arrows are cached on the instance, so frames drawn from one instance share
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace RevitParametricFacade.UI
{
    public class MorphologyVideo
    {
        /// <summary>
        /// Supplies the seed for site and assembly randomness, plus the arrow and label settings
        /// read when drawing.
        /// </summary>
        private readonly Core.MorphologyParameters p;
        private readonly MorphVideoSettings s;
        /// <summary>
        /// Generations from Evolve: index 0 is the base mass and the last is the final form. The
        /// code reads states[0] and states[Count - 1] directly, so at least one generation is
        /// required.
        /// </summary>
        private readonly List<List<Core.MassPiece>> states;
        /// <summary>
        /// Ordered by Start, and each Start equals the previous Start plus Dur, so a time maps to
        /// the last segment whose Start is not after it.
        /// </summary>
        readonly List<Segment> segs = new List<Segment>();
        public double Duration { get; private set; }
        public int Steps { get { return states.Count; } }

        /// <summary>
        /// cx and cy are the plan centre that Raw rotates about. extent is the larger plan span, at
        /// least 10, and sizes streets, trees and shadows. plot is the padded site rectangle.
        /// </summary>
        private double cx, cy, extent;
        private RectangleF plot;
        /// <summary>
        /// Current camera azimuth and its cosine and sine, written by Camera and read by Raw,
        /// Depth, DrawPieces and SiteLayer.
        /// </summary>
        private double az, ca, sa;
        /// <summary>
        /// Frame size of the last Camera fit; together with camAz it lets Camera skip refitting
        /// when nothing changed.
        /// </summary>
        private int camW, camH;
        /// <summary>
        /// Fixed elevation in radians used by the projection; ce and se hold its cosine and sine.
        /// </summary>
        private const double El = 0.56;
        /// <summary>
        /// Screen fit computed by Camera and applied by P after Raw.
        /// </summary>
        private float scale, offX, offY;
        /// <summary>
        /// Starts as NaN, which compares unequal to every angle, so the first Camera call always
        /// fits.
        /// </summary>
        private double camAz = double.NaN;
        private double ce = Math.Cos(El), se = Math.Sin(El);

        /// <summary>
        /// Background colour: Style 2 dark, Style 1 warm light, any other style white. The same
        /// colour also fills the city blocks and the plot.
        /// </summary>
        Color Bg
        {
            get
            {
                if (s.Style == 2) return Color.FromArgb(18, 18, 17);
                if (s.Style == 1) return Color.FromArgb(240, 238, 233);
                return Color.White;
            }
        }

        public MorphologyVideo(Core.MorphologyParameters p, MorphVideoSettings s)
        {
            this.p = p; this.s = s;
            states = Core.MorphologyModel.Evolve(p);
            // Assembly mode builds its own timeline in SetupAssembly, which fills segs and
            // Duration. SetupSite only reads states, so their order is free, and the return skips
            // the morph timeline.
            if (s.Mode == 1) { SetupAssembly(); SetupSite(); return; }
            double t0 = 0;
            // The intro lasts 0.8 of a step but at least 1.2 s. For example, StepSeconds 3 gives
            // 2.4 s and StepSeconds 1 gives 1.2 s.
            segs.Add(new Segment { K = Kind.Intro, Index = 0, Start = t0, Dur = Math.Max(1.2, s.StepSeconds * 0.8) });
            t0 += segs[0].Dur;
            // One Step per generation after the first, with Index set to the generation it arrives
            // at; 5 states give 4 steps.
            for (int i = 1; i < states.Count; i++) { segs.Add(new Segment { K = Kind.Step, Index = i, Start = t0, Dur = s.StepSeconds }); t0 += s.StepSeconds; }
            // The closing hold lasts EndSeconds when the reveal is on, otherwise a fixed 1.4 s.
            double rd = s.Reveal ? s.EndSeconds : 1.4;
            segs.Add(new Segment { K = Kind.Reveal, Index = states.Count - 1, Start = t0, Dur = rd }); t0 += rd;
            // Worked example with 4 states, StepSeconds 2 and no reveal: 1.6 + 3 × 2 + 1.4 = 9.0
            // s.
            Duration = t0;
            SetupSite();
        }

        /// <summary>
        /// Filled once by SetupSite in plan coordinates and projected again every time the site is
        /// drawn.
        /// </summary>
        List<RectangleF> blocks = new List<RectangleF>();
        List<PointF> trees = new List<PointF>();

        /// <summary>
        /// Bounds come from the sections of every piece in every generation, so the site fits the
        /// widest stage of the evolution.
        /// </summary>
        void SetupSite()
        {
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (var gen in states) foreach (var m in gen)
            {
                double[] z; foreach (var sec in Core.MorphologyModel.Sections(m, out z))
                foreach (var lp in sec) foreach (var pt in lp)
                    { minX = Math.Min(minX, pt.X); maxX = Math.Max(maxX, pt.X); minY = Math.Min(minY, pt.Y); maxY = Math.Max(maxY, pt.Y); }
            }
            // No points at all, as with empty generations, fall back to a 20 × 20 square around
            // the origin.
            if (minX > maxX) { minX = -10; maxX = 10; minY = -10; maxY = 10; }
            cx = (minX + maxX) / 2; cy = (minY + maxY) / 2;
            extent = Math.Max(10, Math.Max(maxX - minX, maxY - minY));
            double pad = extent * 0.14;
            // The plot is the bounding box padded on each side by 14% of extent.
            plot = new RectangleF((float)(minX - pad), (float)(minY - pad), (float)(maxX - minX + 2 * pad), (float)(maxY - minY + 2 * pad));
            double street = Math.Max(8, extent * 0.12);
            double blockL = Math.Max(30, extent * 0.55), blockW = Math.Max(26, extent * 0.42);
            var xs=new List<double[]>(); var ys=new List<double[]>();
            xs.Add(new double[]{plot.Left, plot.Right}); ys.Add(new double[]{plot.Top, plot.Bottom});
            // Five rings of blocks on each side. The k-th block in a direction starts after k
            // streets and k − 1 blocks. With plot.Right 50, street 8 and blockL 30, k = 1 gives
            // [58, 88] and k = 2 gives [96, 126].
            for (int k = 1; k <= 5; k++)
            {
                xs.Add(new[] { plot.Left - street * k - blockL * k, plot.Left - street * k - blockL * (k - 1) });
                xs.Add(new[] { plot.Right + street * k + blockL * (k - 1), plot.Right + street * k + blockL * k });
                ys.Add(new[] { plot.Top - street * k - blockW * k, plot.Top - street * k - blockW * (k - 1) });
                ys.Add(new[] { plot.Bottom + street * k + blockW * (k - 1), plot.Bottom + street * k + blockW * k });
            }
            // Seeded from p.Seed, so the same parameters give the same city layout and tree
            // scatter on every render.
            var rnd = new Random(p.Seed + 17);
            // Every x interval crossed with every y interval gives 11 × 11 = 121 cells. Cell (0,
            // 0) is the plot itself, which DrawSite draws separately.
            for (int i = 0; i < xs.Count; i++) for (int j = 0; j < ys.Count; j++)
            {
                if (i == 0 && j == 0) continue;
                double a = xs[i][0], b = xs[i][1], c = ys[j][0], d = ys[j][1];
                // The random draw happens before the width test, so changing that test shifts
                // every later draw. About 35% of cells wider than three streets are split at
                // 40–60% of their width, leaving a lane of 0.6 street.
                if (rnd.NextDouble() < 0.35 && (b - a) > street * 3)
                {
                    double sp = a + (b - a) * (0.4 + rnd.NextDouble() * 0.2);
                    blocks.Add(new RectangleF((float)a, (float)c, (float)(sp - street * 0.3 - a), (float)(d - c)));
                    blocks.Add(new RectangleF((float)(sp + street * 0.3), (float)c, (float)(b - sp - street * 0.3), (float)(d - c)));
                }
                else blocks.Add(new RectangleF((float)a, (float)c, (float)(b - a), (float)(d - c)));
            }
            // Trees on grass: scattered plan-space anchors, skipped where a mass footprint sits.
            var fin = states[states.Count - 1];
            // Up to 400 random tries inside the plot, stopping at 26 trees. A point is rejected
            // when it falls within 4% of extent of a ground-level piece of the final generation.
            for (int t = 0; t < 400 && trees.Count < 26; t++)
            {
                double tx = plot.Left + rnd.NextDouble() * plot.Width, ty = plot.Top + rnd.NextDouble() * plot.Height;
                bool on = false;
                // Only pieces whose base is below 0.5 block trees; raised pieces may sit over
                // grass.
                foreach (var m in fin) if (m.Z < 0.5 && Inside(m.Loops, tx, ty, extent * 0.04)) { on = true; break; }
                if (!on) trees.Add(new PointF((float)tx, (float)ty));
            }
        }

        /// <summary>
        /// A bounding-box test per outer loop, with each box grown by pad, rather than an exact
        /// polygon test.
        /// </summary>
        static bool Inside(List<List<Core.Pt2>> loops, double x, double y, double pad)
        {
            // Outer footprint only: a point inside a courtyard hole still stands on grass.
            foreach (var lp in loops)
            {
                // Loops with negative signed area are skipped, so only positive loops count.
                if (Core.MorphologyModel.Area(lp) < 0) continue;
                double mnx = double.MaxValue, mxx = double.MinValue, mny = double.MaxValue, mxy = double.MinValue;
                foreach (var pt in lp) { mnx = Math.Min(mnx, pt.X); mxx = Math.Max(mxx, pt.X); mny = Math.Min(mny, pt.Y); mxy = Math.Max(mxy, pt.Y); }
                if (x > mnx - pad && x < mxx + pad && y > mny - pad && y < mxy + pad) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the piece's loops at normalised height T. With fewer than two section keys, the
        /// plain loops come back. Otherwise it finds the bracketing key pair, linearly blends their
        /// four coefficients, and applies the blend to every loop point. Keys at T 0, 0.5 and 1
        /// with T = 0.75 give i = 1 and f = 0.5.
        /// </summary>
        static List<List<Core.Pt2>> SecAt(Core.MassPiece m, double T)
        {
            if (m.Secs == null || m.Secs.Count < 2) return m.Loops;
            // The scan stops at Count − 2 so b always exists. A T past the last key is then
            // clamped to f = 1.
            int i = 0; while (i < m.Secs.Count - 2 && m.Secs[i + 1].T < T) i++;
            var a = m.Secs[i]; var b = m.Secs[i + 1];
            // Keys closer than 1e-9 apart use a alone, which avoids dividing by zero.
            double f = b.T - a.T > 1e-9 ? Math.Max(0.0, Math.Min(1.0, (T - a.T) / (b.T - a.T))) : 0;
            var keys = new Core.MorphSec { Ar = a.Ar + (b.Ar - a.Ar) * f, Ai = a.Ai + (b.Ai - a.Ai) * f,
                Br = a.Br + (b.Br - a.Br) * f, Bi = a.Bi + (b.Bi - a.Bi) * f };
            var o = new List<List<Core.Pt2>>();
            foreach (var lp in m.Loops) { var op = new List<Core.Pt2>(lp.Count); foreach (var pt in lp) op.Add(keys.Apply(pt)); o.Add(op); }
            return o;
        }

        // Section resampling and vertex lists are pure data (no camera), so they are
        // computed once per piece and cached: rendering runs for thousands of frames.
        static int SecCount(Core.MassPiece m) { return (m.Secs != null && m.Secs.Count >= 2) ? m.Secs.Count : 2; }

        /// <summary>
        /// Morph indexes b's loops and vertices by a's, so point-by-point morphing needs equal loop
        /// counts and equal vertex counts per loop.
        /// </summary>
        static bool Lerpable(Core.MassPiece a, Core.MassPiece b)
        {
            if (a.Loops.Count != b.Loops.Count) return false;
            for (int i = 0; i < a.Loops.Count; i++) if (a.Loops[i].Count != b.Loops[i].Count) return false;
            return true;
        }

        // Reference equality only: the section cache is keyed by piece identity, not by value.
        sealed class RefEq : IEqualityComparer<Core.MassPiece>
        {
            public bool Equals(Core.MassPiece a, Core.MassPiece b) { return ReferenceEquals(a, b); }
            /// <summary>
            /// RuntimeHelpers.GetHashCode gives the identity hash and ignores any overridden
            /// GetHashCode, matching ReferenceEquals.
            /// </summary>
            public int GetHashCode(Core.MassPiece m) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(m); }
        }
        /// <summary>
        /// Keeps each piece's Sections output, layers and layer heights, for the life of the video.
        /// Chunk pieces made by Chunks are cached too, because Place reads them through Secs.
        /// </summary>
        readonly Dictionary<Core.MassPiece, KeyValuePair<List<List<List<Core.Pt2>>>, double[]>> secCache
            = new Dictionary<Core.MassPiece, KeyValuePair<List<List<List<Core.Pt2>>>, double[]>>(new RefEq());

        /// <summary>
        /// The first call per piece runs Sections and stores the result. Later calls return the
        /// same list and array objects, so callers must not modify them; this is why Full copies zs
        /// before scaling.
        /// </summary>
        List<List<List<Core.Pt2>>> Secs(Core.MassPiece m, out double[] zs)
        {
            KeyValuePair<List<List<List<Core.Pt2>>>, double[]> e;
            if (!secCache.TryGetValue(m, out e))
            {
                double[] z0;
                var v = Core.MorphologyModel.Sections(m, out z0);
                e = new KeyValuePair<List<List<List<Core.Pt2>>>, double[]>(v, z0);
                secCache[m] = e;
            }
            zs = e.Value;
            return e.Key;
        }

        // A piece at full size, optionally growing up from its base.
        RP Full(Core.MassPiece m, float alpha, double grow)
        {
            double[] zs; var sec = Secs(m, out zs);
            // Scales each layer height toward the base m.Z. For example, Z 0, top layer 30 and
            // grow 0.5 give 15. The 0.004 floor keeps a thin slab instead of a zero-height piece.
            if (grow < 1)
            {
                // A fresh array, so the cached heights stay untouched.
                var z2 = new double[zs.Length];
                for (int k = 0; k < zs.Length; k++) z2[k] = m.Z + (zs[k] - m.Z) * Math.Max(0.004, grow);
                zs = z2;
            }
            return new RP { Secs = sec, Zs = zs, Alpha = alpha };
        }

        /// <summary>
        /// Samples both pieces at n evenly spaced heights, where n is the larger SecCount. Each
        /// vertex is interpolated by t. Each layer height blends the two pieces' [Z, Z + H] ranges
        /// and ignores the z values from Sections. For example, a plain prism against a 5-key piece
        /// gives n = 5 and u = 0, 0.25, …, 1. Callers must check Lerpable first.
        /// </summary>
        static RP Morph(Core.MassPiece a, Core.MassPiece b, double t)
        {
            int n = Math.Max(SecCount(a), SecCount(b));
            var o = new RP { Secs = new List<List<List<Core.Pt2>>>(), Zs = new double[n] };
            for (int k = 0; k < n; k++)
            {
                // n is at least 2, so the divisor is never zero.
                double u = k / (double)(n - 1);
                var sa = SecAt(a, u); var sb = SecAt(b, u);
                var layer = new List<List<Core.Pt2>>();
                for (int i = 0; i < sa.Count; i++)
                {
                    var lp = new List<Core.Pt2>(sa[i].Count);
                    for (int j = 0; j < sa[i].Count; j++)
                        lp.Add(new Core.Pt2(sa[i][j].X + (sb[i][j].X - sa[i][j].X) * t, sa[i][j].Y + (sb[i][j].Y - sa[i][j].Y) * t));
                    layer.Add(lp);
                }
                o.Secs.Add(layer);
                // Example: a has Z 0, H 20 and b has Z 0, H 40; with u 0.5 and t 0.5, a0 is 10, b0
                // is 20 and the layer sits at 15.
                double a0 = a.Z + a.H * u, b0 = b.Z + b.H * u;
                o.Zs[k] = a0 + (b0 - a0) * t;
            }
            return o;
        }

        /// <summary>
        /// Cubic ease-in-out on t clamped to [0, 1]; 0, 0.5 and 1 map to themselves, and 0.25 gives
        /// 0.0625.
        /// </summary>
        static double Ease(double t) { t = Math.Max(0, Math.Min(1, t)); return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2; }
        /// <summary>
        /// Maps t into the window [a, b], clamped to [0, 1]. For example, Sub(0.4, 0.15, 0.7) ≈
        /// 0.4545. The 1e-6 floor avoids dividing by zero for an empty window.
        /// </summary>
        static double Sub(double t, double a, double b) { return Math.Max(0, Math.Min(1, (t - a) / Math.Max(1e-6, b - a))); }

        // Pieces whose key survives into the next generation stay as they are. When as many
        // pieces leave as arrive, each pair morphs (or crossfades if the outlines differ);
        // otherwise leaving pieces fade out and new pieces rise in, by height then position.
        List<RP> Transition(int k, double t)
        {
            var o = new List<RP>();
            // The first generation grows up from its base between 10% and 75% of the segment.
            if (k <= 0)
            {
                foreach (var m in states[0]) o.Add(Full(m, 1, Ease(Sub(t, 0.1, 0.75))));
                return o;
            }
            var prev = states[k - 1]; var cur = states[k];
            var prevIdx = new Dictionary<string, int>();
            // Only the first previous piece per key is indexed, so later duplicates in prev are
            // never kept and end up leaving.
            for (int i = 0; i < prev.Count; i++) { string key = prev[i].Key; if (!prevIdx.ContainsKey(key)) prevIdx[key] = i; }
            var kept = new bool[prev.Count]; var mark = new bool[cur.Count];
            for (int j = 0; j < cur.Count; j++)
            {
                int i;
                // Each previous piece can be claimed by one current piece only; a second current
                // piece with the same key counts as new.
                if (!prevIdx.TryGetValue(cur[j].Key, out i) || kept[i]) continue;
                kept[i] = mark[j] = true;
                o.Add(Full(cur[j], 1, 1));
            }
            var doomed = new List<int>(); var born = new List<int>();
            for (int i = 0; i < prev.Count; i++) if (!kept[i]) doomed.Add(i);
            for (int j = 0; j < cur.Count; j++) if (!mark[j]) born.Add(j);
            double e = Ease(t);
            // Pairs are formed by position in the doomed and born lists, which follow the order of
            // prev and cur, not by geometry.
            if (doomed.Count == born.Count)
            {
                // Matched pieces morph from their previous section stack into the next one,
                // per height; pairs whose outlines cannot be interpolated crossfade instead.
                for (int q = 0; q < doomed.Count; q++)
                {
                    var A = prev[doomed[q]]; var B = cur[born[q]];
                    if (Lerpable(A, B))
                    {
                        var mm = Morph(A, B, e); mm.Changed = true; o.Add(mm);
                        continue;
                    }
                    // Crossfade: the old piece fades out and the new one fades in over 15–70% of
                    // t. Pieces with alpha of 0.01 or less are not emitted.
                    var gone = Full(A, (float)(1 - Sub(t, 0.15, 0.7)), 1);
                    var newcomer = Full(B, (float)Sub(t, 0.15, 0.7), 1) ; newcomer.Changed = true;
                    if (gone.Alpha > 0.01) o.Add(gone); if (newcomer.Alpha > 0.01) o.Add(newcomer);
                }
                return o;
            }
            // Unequal counts: leaving pieces fade, new ones rise in turn.
            foreach (int i in doomed) { var g = Full(prev[i], (float)(1 - Sub(t, 0.05, 0.55)), 1); if (g.Alpha > 0.01) o.Add(g); }
            // Sorted by base height, then by mean vertex x, so lower pieces rise first and ties
            // run by x.
            born.Sort((x, y) => { int c = cur[x].Z.CompareTo(cur[y].Z); return c != 0 ? c : Cx(cur[x]).CompareTo(Cx(cur[y])); });
            for (int q = 0; q < born.Count; q++)
            {
                // The q-th of n new pieces starts at 0.08 + 0.55q/n and grows over 0.32. With n =
                // 3 the starts are 0.08, 0.263 and 0.447, and the last one ends at 0.767.
                double start = 0.08 + 0.55 * q / Math.Max(1, born.Count), sd = Ease(Sub(t, start, start + 0.32));
                if (sd <= 0.002) continue;
                var ns = Full(cur[born[q]], 1, sd); ns.Changed = true; o.Add(ns);
            }
            return o;
        }

        /// <summary>
        /// The plain mean of all loop vertices, holes included, not an area centroid; 0 when a
        /// piece has no vertices.
        /// </summary>
        static double Cx(Core.MassPiece m)
        {
            double s = 0; int n = 0;
            foreach (var lp in m.Loops) foreach (var pt in lp) { s += pt.X; n++; }
            return n > 0 ? s / n : 0;
        }

        // ---------------------------------------------------------------- assembly mode
        enum Kind { Intro, Step, Reveal, Split, Explode, Swap, Assemble }
        /// <summary>
        /// Indexed by stepIdx in RenderAssembly, one label per assembly stage; its length also sets
        /// the pip count.
        /// </summary>
        static readonly string[] AsmNames = { "Base mass", "Split", "Explode", "Materials", "Assemble", "Final form" };
        List<AsmPiece> asmBase, asmFinal;
        class AsmPiece {
            /// <summary>
            /// Cx and Cy are the vertex mean of outer loops and Cz is mid-height. Dx, Dy, Dz and
            /// Rot give the offset and yaw at full explode. Delay is the start fraction within
            /// Assemble, and Mat is the material blend.
            /// </summary>
            public Core.MassPiece M; public double Cx, Cy, Cz, Dx, Dy, Dz, Rot, Delay, Mat;
        }

        /// <summary>
        /// Index holds a generation in morph mode and the segment ordinal in assembly mode.
        /// </summary>
        class Segment { public Kind K; public int Index; public double Start, Dur; }

        class RP
        {
            /// <summary>
            /// One renderable piece, with one height in Zs per layer in Secs. Changed receives the
            /// step highlight. A negative Mat means the material follows the reveal amount.
            /// </summary>
            public List<List<List<Core.Pt2>>> Secs; public double[] Zs; public bool Changed;
            public float Alpha = 1f; public double Mat = -1;
        }

        void SetupAssembly()
        {
            var massB = states[0]; var massF = states[states.Count - 1];
            // Bounds come from the plan loops of the first and last generation only; top is their
            // highest Z + H.
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue, top = 0;
            foreach (var gen in new[] { massB, massF }) foreach (var m in gen)
            {
                top = Math.Max(top, m.Z + m.H);
                foreach (var lp in m.Loops) foreach (var pt in lp)
                { minX = Math.Min(minX, pt.X); maxX = Math.Max(maxX, pt.X); minY = Math.Min(minY, pt.Y); maxY = Math.Max(maxY, pt.Y); }
            }
            if (minX > maxX) { minX = minY = -10; maxX = maxY = 10; top = 10; }
            double reach = Math.Max(10, Math.Max(maxX - minX, maxY - minY));
            double ccx = (minX + maxX) / 2, ccy = (minY + maxY) / 2, cz = top / 2;
            // nx and ny are about span / (reach / 3), clamped to 1–4, and nz is about top / (reach
            // / 4), clamped to 3–7. Plan 60 × 30 with top 45: reach 60, nx 3, ny Math.Round(1.5) =
            // 2 (round half to even), nz 3.
            int nx = Math.Max(1, Math.Min(4, (int)Math.Round((maxX - minX) / Math.Max(1, reach / 3)))),
                ny = Math.Max(1, Math.Min(4, (int)Math.Round((maxY - minY) / Math.Max(1, reach / 3)))),
                nz = Math.Max(3, Math.Min(7, (int)Math.Round(top / Math.Max(3, reach / 4))));
            // Both generations use the same grid, so chunks share cell boundaries, and the sorted
            // lists line up for the index pairing below.
            asmBase = Chunks(massB, minX, maxX, minY, maxY, nx, ny, nz, top);
            asmFinal = Chunks(massF, minX, maxX, minY, maxY, nx, ny, nz, top);
            // A seed separate from the site's, so explode offsets do not disturb the city layout.
            var rnd = new Random(p.Seed * 31 + 7);
            double blast = reach * 0.3;
            foreach (var set in new[] { asmBase, asmFinal })
                foreach (var a in set)
                {
                    double ox = a.Cx - ccx, oy = a.Cy - ccy, oz = a.Cz - cz;
                    double rr = Math.Sqrt(ox * ox + oy * oy);
                    // Chunks within 5% of reach of the vertical axis get a random horizontal
                    // direction at 20% of reach, so they still fly outward.
                    if (rr < reach * 0.05) { double an = rnd.NextDouble() * Math.PI * 2; ox = Math.Cos(an) * reach * 0.2; oy = Math.Sin(an) * reach * 0.2; rr = reach * 0.2; }
                    // An outer chunk moves blast, 30% of reach, horizontally; one nearer than 0.25
                    // reach moves proportionally less, before a 0.8–1.2 jitter. With reach 60, a
                    // chunk at 30 moves 18 and one at 10 moves 12.
                    double k = blast / Math.Max(1e-6, Math.Max(rr, reach * 0.25));
                    a.Dx = ox * k * (0.8 + 0.4 * rnd.NextDouble());
                    a.Dy = oy * k * (0.8 + 0.4 * rnd.NextDouble());
                    // Vertical flight is 1.1 × the offset from mid-height plus a lift of 10–20% of
                    // max(top, 0.6 reach).
                    a.Dz = oz * 1.1 + Math.Max(top, reach * 0.6) * (0.1 + 0.1 * rnd.NextDouble());
                    // Random yaw within ±22 degrees.
                    a.Rot = ((rnd.NextDouble() * 2) - 1) * (22.0 * Math.PI / 180.0);
                }
            // Entity match: each final chunk follows its base twin's flight in plan so the
            // swap reads as substance becoming bigger, not new geometry appearing.
            for (int q = 0; q < Math.Min(asmBase.Count, asmFinal.Count); q++)
            {
                var bo = asmBase[q]; var fo = asmFinal[q];
                // The final chunk takes its twin's flight plus 30% of the plan distance between
                // their centres. When counts differ, extra final chunks keep their own flight.
                fo.Dx = bo.Dx + (fo.Cx - bo.Cx) * 0.3; fo.Dy = bo.Dy + (fo.Cy - bo.Cy) * 0.3;
                fo.Rot = bo.Rot;
            }
            double topF = 0;
            foreach (var a in asmFinal) topF = Math.Max(topF, a.M.Z + a.M.H);
            foreach (var a in asmFinal)
            {
                // Counts storeys down from the final top in units of top / nz, rounded. Odd levels
                // get full material and even levels 0.06. With a unit of 10 and topF 40, a chunk
                // topping at 30 is level 1 (material 1.0) and one at 40 is level 0.
                int level = (int)Math.Floor((topF - (a.M.Z + a.M.H)) / Math.Max(1e-6, top / nz) + 0.5);
                a.Mat = level % 2 == 1 ? 1.0 : 0.06;
            }
            foreach (var a in asmBase) a.Mat = 0;
            var order = new List<AsmPiece>(asmFinal);
            // Assembly order is by base height, then by angle around the centre. Delay spreads
            // from 0 to 0.5 and each chunk takes 0.5, so every chunk is home by the end of the
            // segment.
            order.Sort((x, y) => { int c = x.M.Z.CompareTo(y.M.Z); return c != 0 ? c : Math.Atan2(x.Cy - ccy, x.Cx - ccx).CompareTo(Math.Atan2(y.Cy - ccy, y.Cx - ccx)); });
            for (int i = 0; i < order.Count; i++) order[i].Delay = 0.5 * i / Math.Max(1, order.Count - 1);
            // The stage unit is StepSeconds / 2.6 with a 0.4 s floor. StepSeconds 2.6 gives 1.4,
            // 0.9, 1.6, 1.3 and 2.8 s for intro through assemble.
            double ap = Math.Max(0.4, s.StepSeconds / 2.6);
            // Appends a segment starting at the running time t and advances t by its length,
            // keeping segments contiguous.
            double t = 0; Action<Kind, double> add = (kk, d) => { segs.Add(new Segment { K = kk, Index = segs.Count, Start = t, Dur = d }); t += d; };
            add(Kind.Intro, 1.4 * ap);
            add(Kind.Split, 0.9 * ap);
            add(Kind.Explode, 1.6 * ap);
            add(Kind.Swap, 1.3 * ap);
            add(Kind.Assemble, 2.8 * ap);
            add(Kind.Reveal, s.Reveal ? s.EndSeconds : 1.4);
            Duration = t;
        }

        /// <summary>
        /// Cuts each piece into slabs of height top / nz and an nx × ny plan grid with Clipper
        /// intersections. A piece that has a section stack is not cut and becomes a single chunk.
        /// </summary>
        static List<AsmPiece> Chunks(List<Core.MassPiece> st, double x0, double x1, double y0, double y1, int nx, int ny, int nz, double top)
        {
            var o = new List<AsmPiece>();
            double dz = top / nz;
            foreach (var m in st)
            {
                if (m.Secs != null && m.Secs.Count >= 2) { o.Add(Asm(m)); continue; }
                var subj = new Clipper2Lib.PathsD();
                foreach (var lp in m.Loops) { var pd = new Clipper2Lib.PathD(); foreach (var pt in lp) pd.Add(new Clipper2Lib.PointD(pt.X, pt.Y)); subj.Add(pd); }
                for (int k = 0; k < nz; k++)
                {
                    // Each slab is clipped to the piece's own vertical range, and the last slab
                    // absorbs anything above nz · dz. Slabs thinner than 0.3 are skipped.
                    double z0 = Math.Max(m.Z, k * dz), z1 = Math.Min(m.Z + m.H, (k + 1) * dz);
                    if (k == nz - 1) z1 = m.Z + m.H;
                    if (z1 - z0 < 0.3) continue;
                    for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
                    {
                        double cxa = x0 + (x1 - x0) * i / nx, cxb = x0 + (x1 - x0) * (i + 1) / nx;
                        double cya = y0 + (y1 - y0) * j / ny, cyb = y0 + (y1 - y0) * (j + 1) / ny;
                        // Each grid cell is grown by 1e-3 on every side, so neighbouring cells
                        // overlap slightly at shared edges.
                        var clip = new Clipper2Lib.PathsD { new Clipper2Lib.PathD {
                            new Clipper2Lib.PointD(cxa - 1e-3,cya-1e-3), new Clipper2Lib.PointD(cxb+1e-3,cya-1e-3),
                            new Clipper2Lib.PointD(cxb+1e-3,cyb+1e-3), new Clipper2Lib.PointD(cxa-1e-3,cyb+1e-3) } };
                        var sol = new Clipper2Lib.PolyTreeD();
                        // NonZero fill at 3-decimal precision. The PolyTree returns each outer
                        // polygon with its holes as child nodes.
                        Clipper2Lib.Clipper.BooleanOp(Clipper2Lib.ClipType.Intersection, subj, clip, sol, Clipper2Lib.FillRule.NonZero, 3);
                        for (int pi = 0; pi < sol.Count; pi++)
                        {
                            var node = sol[pi];
                            // Fragments with area under 0.5 are dropped.
                            if (node.Polygon == null || Math.Abs(Clipper2Lib.Clipper.Area(node.Polygon)) < 0.5) continue;
                            var nm = new Core.MassPiece { Z = z0, H = z1 - z0, Tag = m.Tag };
                            // The outer loop is stored with positive area and holes with negative
                            // area, the sign convention Area checks elsewhere. Only direct
                            // children of each node are read.
                            nm.Loops.Add(Loop(node.Polygon, true));
                            for (int h = 0; h < node.Count; h++) if (node[h].Polygon != null && node[h].Polygon.Count >= 3) nm.Loops.Add(Loop(node[h].Polygon, false));
                            o.Add(Asm(nm));
                        }
                    }
                }
            }
            // Sorted by base, then x, then y; SetupAssembly pairs base and final chunks by this
            // order.
            o.Sort((a, b) => { int c = a.M.Z.CompareTo(b.M.Z); if (c != 0) return c; c = a.Cx.CompareTo(b.Cx); return c != 0 ? c : a.Cy.CompareTo(b.Cy); });
            return o;
        }

        static List<Core.Pt2> Loop(Clipper2Lib.PathD q, bool ccw)
        {
            var o = new List<Core.Pt2>();
            foreach (var p in q) o.Add(new Core.Pt2(p.x, p.y));
            // Reverses the points when the sign of the signed area does not match the requested
            // orientation.
            if ((Core.MorphologyModel.Area(o) > 0) != ccw) o.Reverse();
            return o;
        }

        static AsmPiece Asm(Core.MassPiece m)
        {
            double sx = 0, sy = 0; int n = 0;
            foreach (var lp in m.Loops) { if (Core.MorphologyModel.Area(lp) < 0) continue; foreach (var pt in lp) { sx += pt.X; sy += pt.Y; n++; } }
            // The centre is the vertex mean of positive-area loops; when there are none it falls
            // back to 0.
            return new AsmPiece { M = m, Cx = n > 0 ? sx / n : 0, Cy = n > 0 ? sy / n : 0, Cz = m.Z + m.H / 2 };
        }

        /// <summary>
        /// fly runs from 0 (home) to 1 (full explode), scaling the yaw and translation. gap runs
        /// from 0 to 1 and shrinks the plan about the chunk centre by up to 6%. The result is a new
        /// RP, so cached sections are not altered.
        /// </summary>
        RP Place(AsmPiece a, double fly, double gap, float alpha, double mat)
        {
            double[] zs; var secs = Secs(a.M, out zs);
            double yaw = a.Rot * fly, cs = Math.Cos(yaw), sn = Math.Sin(yaw);
            double gsc = 1 - 0.06 * gap;
            double dxx = a.Dx * fly, dyy = a.Dy * fly, dzz = a.Dz * fly;
            var o = new RP { Secs = new List<List<List<Core.Pt2>>>(), Zs = new double[zs.Length], Alpha = alpha, Mat = mat };
            foreach (var sec in secs)
            {
                var layer = new List<List<Core.Pt2>>();
                foreach (var lp in sec)
                {
                    var lo = new List<Core.Pt2>(lp.Count);
                    foreach (var pt in lp)
                    {
                        double vx = (pt.X - a.Cx) * gsc, vy = (pt.Y - a.Cy) * gsc;
                        lo.Add(new Core.Pt2(a.Cx + vx * cs - vy * sn + dxx, a.Cy + vx * sn + vy * cs + dyy));
                    }
                    layer.Add(lo);
                }
                o.Secs.Add(layer);
            }
            // Heights shrink toward mid-height by 0.04 · gap · min(1, 12 / height), then shift by
            // Dz · fly. At full gap a chunk 6 tall shrinks 4% and one 24 tall shrinks 2%.
            double zTop = zs[zs.Length - 1] - zs[0], zMid = (zs[0] + zs[zs.Length - 1]) / 2;
            for (int k = 0; k < zs.Length; k++)
                o.Zs[k] = zMid + (zs[k] - zMid) * (1 - 0.04 * gap * Math.Min(1, 12 / Math.Max(1, zTop))) + dzz;
            return o;
        }

        void RenderAssembly(Graphics g, int w, int h, Segment seg, double t)
        {
            var o = new List<RP>(); double reveal = 0; int stepIdx = 0;
            switch (seg.K)
            {
                case Kind.Intro:
                    // Mat 0 keeps the plain colour while the base mass grows between 5% and 70% of
                    // the intro.
                    foreach (var m in states[0]) { var r = Full(m, 1, Ease(Sub(t, 0.05, 0.7))); r.Mat = 0; o.Add(r); }
                    stepIdx = 0;
                    break;
                case Kind.Split:
                    // Chunks stay in place while their gaps open.
                    foreach (var a in asmBase) o.Add(Place(a, 0, Ease(t), 1, 0));
                    stepIdx = 1;
                    break;
                case Kind.Explode:
                {
                    double fly = Ease(t);
                    foreach (var a in asmBase) o.Add(Place(a, fly, 1, 1, 0));
                    stepIdx = 2;
                    break;
                }
                case Kind.Swap:
                {
                    // Base chunks fade out and final chunks fade in between 18% and 36%, then
                    // material eases in from 35% to the end. hold takes chunks slightly past full
                    // explode, peaking at 1.03 mid-segment.
                    double half = Ease(Sub(t, 0.18, 0.36)), deck = Ease(Sub(t, 0.35, 1));
                    double hold = 1 + 0.03 * Math.Sin(t * Math.PI);
                    if (half < 1) foreach (var a in asmBase) o.Add(Place(a, hold, 1, (float)(1 - half), 0));
                    if (half > 0) foreach (var a in asmFinal) o.Add(Place(a, hold, 1, (float)half, a.Mat * deck));
                    stepIdx = 3;
                    break;
                }
                case Kind.Assemble:
                    foreach (var a in asmFinal)
                    {
                        // Each chunk flies home and closes its gap within its own window [Delay,
                        // Delay + 0.5].
                        double assemble = Ease(Sub(t, a.Delay, a.Delay + 0.5));
                        o.Add(Place(a, 1 - assemble, 1 - assemble, 1, a.Mat));
                    }
                    stepIdx = 4;
                    break;
                default:
                    // The remaining kind, Reveal, shows the final chunks at home; shadows and
                    // trees fade in between 5% and 55% when the reveal is on.
                    reveal = s.Reveal ? Ease(Sub(t, 0.05, 0.55)) : 0;
                    foreach (var a in asmFinal) o.Add(Place(a, 0, 0, 1, a.Mat));
                    stepIdx = 5;
                    break;
            }
            // Painted back to front: site, shadows, trees, masses, then title.
            if (s.Site) SiteLayer(g, w, h);
            if (reveal > 0) DrawShadows(g, states[states.Count - 1], reveal);
            if (s.Trees && reveal > 0) DrawTrees(g, reveal);
            DrawPieces(g, o, reveal, 0);
            // The title fades in over the first quarter of the intro and stays fully opaque
            // afterwards.
            if (s.Titles) DrawTitle(g, w, h, stepIdx, seg.K == Kind.Intro ? Sub(t, 0, 0.25) : 1, AsmNames[stepIdx], AsmNames.Length);
        }

        PointF Raw(double x, double y, double z)
        {
            // Rotates the plan point about (cx, cy) by the azimuth, then tilts by the elevation.
            // Screen y is negated so that up is up. The result is unscaled until P applies the
            // camera fit.
            double rx = (x - cx) * ca - (y - cy) * sa;
            double ry = (x - cx) * sa + (y - cy) * ca;
            return new PointF((float)rx, (float)(-(z * ce + ry * se)));
        }

        PointF P(double x, double y, double z)
        {
            var r = Raw(x, y, z);
            return new PointF(r.X * scale + offX, r.Y * scale + offY);
        }

        double Depth(double x, double y, double z)
        {
            // Only used for paint order: DrawPieces sorts on this value descending, so faces with
            // larger values are painted first.
            return ((x - cx) * sa + (y - cy) * ca) * ce - z * se;
        }

        void Camera(double time, int w, int h)
        {
            // Azimuth is s.Angle plus s.Orbit degrees scaled by progress through the video,
            // converted to radians.
            double ang = (s.Angle + s.Orbit * (Duration > 0 ? time / Duration : 0)) * Math.PI / 180;
            // Returns early when azimuth and size are unchanged, so without orbit the fit runs
            // once per frame size.
            if (ang == camAz && w == camW && h == camH) return;
            camAz = ang; camW = w; camH = h;
            az = ang; ca = Math.Cos(az); sa = Math.Sin(az);
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            // The fit covers every section of every generation, so framing stays fixed for all
            // frames at one azimuth.
            foreach (var gen in states) foreach (var m in gen)
            {
                double[] zs; var sec = Secs(m, out zs);
                for (int k = 0; k < sec.Count; k++) foreach (var lp in sec[k]) foreach (var pt in lp)
                {
                    var q = Raw(pt.X, pt.Y, zs[k]);
                    minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X); minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y);
                }
            }
            if (asmBase != null)
                foreach (var set in new[] { asmBase, asmFinal }) foreach (var piece in set)
                {
                    // Fly 1 and gap 0 give the fully exploded pose, which is included so exploding
                    // chunks stay in frame.
                    var r = Place(piece, 1, 0, 1, 0);
                    for (int k = 0; k < r.Secs.Count; k++) foreach (var lp in r.Secs[k]) foreach (var pt in lp)
                    {
                        var q = Raw(pt.X, pt.Y, r.Zs[k]);
                        minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X); minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y);
                    }
                }
            if (minX > maxX) { minX = -10; maxX = 10; minY = -10; maxY = 10; }
            // Margins are 12% at the sides and bottom, and 20% at the top with titles or 10%
            // without. At 1920 × 1080 with titles the usable area is 1459.2 × 734.4.
            float top = h * (s.Titles ? 0.2f : 0.1f), bottom = h * 0.12f, side = w * 0.12f;
            // One uniform scale fits the box on both axes, and the offsets centre it within the
            // margins.
            scale = Math.Min((w - 2 * side) / Math.Max(0.001f, maxX - minX), (h - top - bottom) / Math.Max(0.001f, maxY - minY));
            offX = (w - (maxX - minX) * scale) / 2 - minX * scale;
            offY = top + (h - top - bottom - (maxY - minY) * scale) / 2 - minY * scale;
        }

        public void Render(Graphics g, int w, int h, double time)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.Clear(Bg);
            // Clamped just below Duration, so the last instant falls inside the final segment and
            // t stays below 1.
            time = Math.Max(0, Math.Min(Duration - 1e-6, time));
            var seg = segs[0];
            // Picks the last segment whose Start is not after time, relying on ascending starts.
            foreach (var sg in segs) if (time >= sg.Start) seg = sg;
            double t = (time - seg.Start) / seg.Dur;
            // Must run before any drawing, since every projection through P reads the fit it sets.
            Camera(time, w, h);
            if (s.Mode == 1) { RenderAssembly(g, w, h, seg, t); return; }
            double reveal = seg.K == Kind.Reveal && s.Reveal ? Ease(Sub(t, 0.05, 0.55)) : 0;
            List<RP> pieces; int stepIdx;
            // A step's morph completes at 78% of the segment and then holds; with StepSeconds 2
            // the morph takes 1.56 s.
            if (seg.K == Kind.Intro) { pieces = Transition(0, t); stepIdx = 0; }
            else if (seg.K == Kind.Step) { pieces = Transition(seg.Index, Math.Min(1, t / 0.78)); stepIdx = seg.Index; }
            else
            {
                pieces = Transition(seg.Index, 1); stepIdx = seg.Index;
                // The reveal shows the final generation without the step highlight.
                foreach (var r in pieces) r.Changed = false;
            }
            if (s.Site) SiteLayer(g, w, h);
            if (reveal > 0) DrawShadows(g, states[states.Count - 1], reveal);
            if (s.Trees && reveal > 0) DrawTrees(g, reveal);
            // The highlight on changed pieces stays full and fades out over the last quarter of
            // the step.
            DrawPieces(g, pieces, reveal, seg.K == Kind.Step ? 1 - Sub(t, 0.75, 1) : 0);
            if (s.Arrows && seg.K == Kind.Step) DrawArrows(g, seg.Index, t);
            if (s.Titles) DrawTitle(g, w, h, stepIdx, seg.K == Kind.Intro ? Sub(t, 0, 0.25) : 1);
        }

        void SiteLayer(Graphics g, int w, int h)
        {
            // With an orbiting camera the site changes every frame and is drawn directly.
            if (s.Orbit != 0) { DrawSite(g, w, h); return; }
            // Otherwise the site is rendered once into a bitmap and rebuilt only when the frame
            // size or azimuth changes.
            if (siteBmp == null || siteBmp.Width != w || siteBmp.Height != h || siteAz != az)
            {
                if (siteBmp != null) siteBmp.Dispose();
                siteBmp = new Bitmap(w, h, PixelFormat.Format32bppRgb);
                siteAz = az;
                using (var gg = Graphics.FromImage(siteBmp)) { gg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; gg.Clear(Bg); DrawSite(gg, w, h); }
            }
            // SourceCopy writes the opaque site bitmap over the whole frame, replacing the earlier
            // clear. SourceOver is restored for the layers drawn after it.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.DrawImageUnscaled(siteBmp, 0, 0);
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
        }

        /// <summary>
        /// siteAz starts as NaN, so the first SiteLayer call always builds the bitmap.
        /// </summary>
        Bitmap siteBmp; double siteAz = double.NaN;

        public string FrameKey(double time)
        {
            // Frames sharing a non-null key draw the same image. Orbit moves the camera on every
            // frame, so no key is returned then.
            if (s.Orbit != 0) return null;
            time = Math.Max(0, Math.Min(Duration - 1e-6, time));
            int segIdx = 0; for (int i = 0; i < segs.Count; i++) if (time >= segs[i].Start) segIdx = i;
            var seg = segs[segIdx]; double t = (time - seg.Start) / seg.Dur;
            // After 75% of a morph-mode intro the growth has ended and the title is opaque.
            // Assembly intros return null.
            if (seg.K == Kind.Intro) return s.Mode == 0 && t >= 0.75 ? "I" : null;
            // Once the reveal fade ends at 55%, or at once when the reveal is off, every reveal
            // frame is the same.
            if (seg.K == Kind.Reveal) return !s.Reveal || t >= 0.55 ? "R" : null;
            return null;
        }

        void DrawSite(Graphics g, int w, int h)
        {
            bool dark = s.Style == 2;
            Color ground = dark ? Color.FromArgb(28,28,27) : s.Style == 1 ? Color.FromArgb(232,230,224) : Color.FromArgb(243,243,243);
            Color block = Bg, line = dark ? Color.FromArgb(58,58,55) : Color.FromArgb(214,214,214), edge = dark ? Color.FromArgb(90,90,86) : Color.FromArgb(175,175,175);
            // The ground quad spans 6 × extent on each side of the centre, so it fills the view
            // behind the blocks.
            double e = extent * 6;
            var fill = new[] { P(cx-e,cy-e,0), P(cx+e,cy-e,0), P(cx+e,cy+e,0), P(cx-e,cy+e,0) };
            using (var gb = new SolidBrush(ground)) g.FillPolygon(gb, fill);
            // Stroke widths scale with frame width and never drop below 1 pixel.
            using (var bf = new SolidBrush(block)) using (var pen = new Pen(line, Math.Max(1, w/1400f)))
                foreach (var b in blocks) { var poly = RoundRect(b, Math.Min(b.Width, b.Height) * 0.12f); g.FillPolygon(bf, poly); g.DrawPolygon(pen, poly); }
            using (var bf2 = new SolidBrush(block)) using (var pen2 = new Pen(edge, Math.Max(1, w / 1100f)))
            { var poly = RoundRect(plot, Math.Min(plot.Width, plot.Height) * 0.06f); g.FillPolygon(bf2, poly); g.DrawPolygon(pen2, poly); }
        }

        /// <summary>
        /// Each of the 4 corners adds 5 points spanning 90 degrees in 22.5-degree steps, giving 20
        /// points projected at ground level. Callers pass rad at 12% or 6% of the shorter side.
        /// </summary>
        PointF[] RoundRect(RectangleF r, float rad)
        {
            var outp = new List<PointF>();
            float[][] corners = { new[]{r.Right-rad,r.Top+rad,-90f}, new[]{r.Right-rad,r.Bottom-rad,0f}, new[]{r.Left+rad,r.Bottom-rad,90f}, new[]{r.Left+rad,r.Top+rad,180f} };
            foreach (var c in corners)
                for (int k = 0; k <= 4; k++)
                { double a = (c[2] + k * 22.5) * Math.PI / 180; outp.Add(P(c[0] + rad * Math.Cos(a), c[1] + rad * Math.Sin(a), 0)); }
            return outp.ToArray();
        }

        void DrawTrees(Graphics g, double a)
        {
            bool dark = s.Style == 2;
            // Tree alpha is 150 × a, so trees fade in with the reveal.
            using (var pen = new Pen(Color.FromArgb((int)(150*a), dark?120:150, dark?120:150, dark?116:150), 1.2f))
            using (var fill = new SolidBrush(Color.FromArgb((int)(150*a), dark?60:225, dark?62:228, dark?56:220)))
                foreach (var t in trees)
                {
                    // Each tree is a flat 14-gon of radius 2.6% of extent, lifted to 0.6 of its
                    // radius.
                    double r = extent * 0.026;
                    var poly = new PointF[14];
                    for (int i = 0; i < poly.Length; i++) { double an = i * Math.PI * 2 / poly.Length; poly[i] = P(t.X + r * Math.Cos(an), t.Y + r * Math.Sin(an), r * 0.6); }
                    g.FillPolygon(fill, poly); g.DrawPolygon(pen, poly);
                }
        }

        void DrawShadows(Graphics g, List<Core.MassPiece> st, double a)
        {
            // Directional cast shadow (low sun).
            double sx = 0.55, sy = -0.38;
            using (var br = new SolidBrush(Color.FromArgb((int)(46 * a), 0, 0, 0)))
            using (var path = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Winding))
            {
                foreach (var m in st)
                {
                    // The shadow length uses the piece's top Z + H, so raised pieces cast as if
                    // their footprint reached the ground.
                    double h = m.Z + m.H;
                    foreach (var lp in m.Loops)
                    {
                        if (Core.MorphologyModel.Area(lp) < 0) continue;
                        if (lp.Count < 3) continue;
                        var b = new PointF[lp.Count]; var q = new PointF[lp.Count];
                        for (int i = 0; i < lp.Count; i++)
                        {
                            b[i] = P(lp[i].X, lp[i].Y, 0);
                            q[i] = P(lp[i].X + sx * h, lp[i].Y + sy * h, 0);
                        }
                        // The footprint, its displaced copy and the quad swept by each edge are
                        // added together. Under Winding fill, same-oriented polygons add, so
                        // overlaps merge into one shadow of uniform alpha.
                        path.AddPolygon(Orient(b)); path.AddPolygon(Orient(q));
                        for (int i = 0; i < lp.Count; i++)
                        {
                            int j = (i + 1) % lp.Count;
                            path.AddPolygon(Orient(new[] { b[i], b[j], q[j], q[i] }));
                        }
                    }
                }
                g.FillPath(br, path);
            }
        }

        /// <summary>
        /// Reverses the array in place when its shoelace sum is negative, giving every polygon the
        /// same orientation.
        /// </summary>
        static PointF[] Orient(PointF[] q)
        {
            double s = 0;
            for (int i = 0; i < q.Length; i++) { var p = q[i]; var r = q[(i + 1) % q.Length]; s += p.X * r.Y - r.X * p.Y; }
            if (s < 0) Array.Reverse(q);
            return q;
        }

        /// <summary>
        /// Gathers wall and roof faces from all pieces. AddFace culls back faces and shades the
        /// rest, and the faces are then painted far to near by mean depth. Faces that intersect
        /// each other are not split.
        /// </summary>
        void DrawPieces(Graphics g, List<RP> pieces, double reveal, double highlight)
        {
            // View direction for back-face culling; a fixed light vector shades the faces.
            double srcx = Math.Sin(az) * ce, srcy = Math.Cos(az) * ce, srcz = -se;
            double L = 0.45, M = -0.55, N = 0.7;
            Color baseCol, hlCol;
            if (s.Style == 2) { baseCol = Color.FromArgb(232, 226, 214); hlCol = Color.FromArgb(212, 168, 98); }
            else if (s.Style == 1) { baseCol = Color.FromArgb(252, 251, 248); hlCol = Color.FromArgb(214, 120, 84); }
            else { baseCol = Color.FromArgb(36, 36, 36); hlCol = Color.FromArgb(36, 36, 36); }
            var faces = new List<Face>();
            foreach (var m in pieces)
            {
                // The highlight mixes in first, then the material colour: by m.Mat when it is set,
                // otherwise by the reveal amount.
                Color c = m.Changed ? Mix(baseCol, hlCol, highlight) : baseCol;
                c = Mix(c, s.Material, m.Mat >= 0 ? m.Mat : reveal);
                int alpha = (int)(255 * Math.Max(0f, Math.Min(1f, m.Alpha)));
                // Walls: lofted between adjacent storey layers.
                for (int k = 0; k < m.Secs.Count - 1; k++)
                    for (int i = 0; i < m.Secs[k].Count; i++)
                    {
                        var loA = m.Secs[k][i]; var loB = m.Secs[k + 1][i];
                        for (int j = 0; j < loA.Count; j++)
                        {
                            int j2 = (j + 1) % loA.Count;
                            // The wall quad runs from vertex j to j + 1 on layer k and up to layer
                            // k + 1. It relies on both layers of a stack having the same vertex
                            // count per loop.
                            var q = new[] { new[] { loA[j].X, loA[j].Y, m.Zs[k] }, new[] { loA[j2].X, loA[j2].Y, m.Zs[k] },
                                new[] { loB[j2].X, loB[j2].Y, m.Zs[k + 1] }, new[] { loB[j].X, loB[j].Y, m.Zs[k + 1] } };
                            AddFace(faces, q, null, c, alpha, srcx, srcy, srcz, new[] { L, M, N }, false);
                        }
                    }
                // Roof: top storey outline, holes as courtyard openings.
                var top = m.Secs[m.Secs.Count - 1]; double zTop = m.Zs[m.Zs.Length - 1];
                List<Core.Pt2> outer = null; var holes = new List<double[][]>();
                foreach (var lp in top)
                {
                    // The first loop with non-negative area becomes the roof outline, and every
                    // later loop, whatever its sign, goes into holes.
                    if (Core.MorphologyModel.Area(lp) >= 0 && outer == null) { outer = lp; continue; }
                    { double[][] q = new double[lp.Count][]; for (int i = 0; i < lp.Count; i++) q[i] = new[] { lp[i].X, lp[i].Y, zTop }; holes.Add(q); }
                }
                if (outer != null) { double[][] q = new double[outer.Count][]; for (int i = 0; i < outer.Count; i++) q[i] = new[] { outer[i].X, outer[i].Y, zTop }; AddFace(faces, q, holes, c, alpha, srcx, srcy, srcz, new[] { L, M, N }, true); }
            }
            faces.Sort((x, y) => y.Depth.CompareTo(x.Depth)); // far first
            // Style 0 masses get a faint white edge until the reveal passes halfway, and a faint
            // black edge after that. Other styles always get the faint black edge.
            using (var edge = new Pen(s.Style == 0 && reveal < 0.5 ? Color.FromArgb(70, 255, 255, 255) : Color.FromArgb(s.Style == 2 ? 60 : 45, 0, 0, 0), 0.8f))
                foreach (var f in faces)
                using (var b = new SolidBrush(f.C))
                {
                    // Faces without holes are filled, and walls (4 points) and roofs get an edge.
                    // Roofs with holes use an Alternate-fill path, so the holes are cut out.
                    if (f.Holes == null || f.Holes.Length == 0) { g.FillPolygon(b, f.Pts); if (f.Pts.Length == 4 || f.Top) g.DrawPolygon(edge, f.Pts); }
                    else using (var path = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Alternate))
                    { path.AddPolygon(f.Pts); foreach (var hp in f.Holes) if (hp.Length >= 3) path.AddPolygon(hp); g.FillPath(b, path); g.DrawPath(edge, path); }
                }
        }

        struct Face { public PointF[] Pts; public PointF[][] Holes; public double Depth; public Color C; public bool Top; }

        /// <summary>
        /// Computes the normal with Newell's method and drops degenerate faces. Faces whose normal
        /// points along the view vector by more than 0.02 are culled. The rest get Lambert shading
        /// of 0.6 + 0.4 · max(0, n·L); dark Style 0 colours (R under 80) use 0.75 + 0.5 · max(0,
        /// n·L) instead. With n·L 0.7 that gives 0.88, or 1.1 for the dark case.
        /// </summary>
        void AddFace(List<Face> faces, double[][] fc, List<double[][]> holes, Color col, int alpha, double vx, double vy, double vz, double[] L, bool top)
        {
            // Faces with alpha below 3 are skipped before any projection work.
            int n = fc.Length; if (n < 3 || alpha < 3) return;
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < n; i++)
            {
                var a = fc[i]; var b = fc[(i + 1) % n];
                nx += (a[1] - b[1]) * (a[2] + b[2]); ny += (a[2] - b[2]) * (a[0] + b[0]); nz += (a[0] - b[0]) * (a[1] + b[1]);
            }
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz); if (len < 1e-12) return;
            nx /= len; ny /= len; nz /= len;
            if (nx * vx + ny * vy + nz * vz > 0.02) return; // facing away from the camera
            double light = 0.6 + 0.4 * Math.Max(0, nx * L[0] + ny * L[1] + nz * L[2]);
            if (s.Style == 0 && col.R < 80) light = 0.75 + 0.5 * Math.Max(0, nx * L[0] + ny * L[1] + nz * L[2]);
            var pts = new PointF[n]; double depth = 0;
            // Depth is the mean of the per-vertex Depth values.
            for (int i = 0; i < n; i++) { pts[i] = P(fc[i][0], fc[i][1], fc[i][2]); depth += Depth(fc[i][0], fc[i][1], fc[i][2]); }
            PointF[][] ho = null;
            if (holes != null && holes.Count > 0)
            {
                ho = new PointF[holes.Count][];
                for (int h = 0; h < holes.Count; h++)
                {
                    ho[h] = new PointF[holes[h].Length];
                    for (int k = 0; k < holes[h].Length; k++) ho[h][k] = P(holes[h][k][0], holes[h][k][1], holes[h][k][2]);
                }
            }
            faces.Add(new Face
            {
                Pts = pts,
                Holes = ho,
                Depth = depth / n,
                Top = top,
                C = Color.FromArgb(alpha, Clamp(col.R * light), Clamp(col.G * light), Clamp(col.B * light))
            });
        }

        static int Clamp(double v) { return (int)Math.Max(0, Math.Min(255, v)); }

        /// <summary>
        /// Blends each channel linearly with t clamped to [0, 1]. The result is fully opaque;
        /// AddFace applies alpha later.
        /// </summary>
        static Color Mix(Color a, Color b, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb(Clamp(a.R + (b.R - a.R) * t), Clamp(a.G + (b.G - a.G) * t), Clamp(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Plan extents over a generation's cached sections, plus its highest Z + H. An empty list
        /// leaves the MaxValue and MinValue starting values.
        /// </summary>
        void Box(List<Core.MassPiece> st, out double minX, out double maxX, out double minY, out double maxY, out double top)
        {
            minX = minY = double.MaxValue; maxX = maxY = double.MinValue; top = 0;
            foreach (var m in st)
            {
                double[] z; var sec = Secs(m, out z);
                foreach (var layer in sec) foreach (var lp in layer) foreach (var pt in lp)
                    { minX = Math.Min(minX, pt.X); maxX = Math.Max(maxX, pt.X); minY = Math.Min(minY, pt.Y); maxY = Math.Max(maxY, pt.Y); }
                top = Math.Max(top, m.Z + m.H);
            }
        }

        /// <summary>
        /// The same extents over plain plan loops only, with all four set to 0 when there are no
        /// points.
        /// </summary>
        static void Plan(List<Core.MassPiece> st, out double minX, out double maxX, out double minY, out double maxY)
        {
            minX = minY = double.MaxValue; maxX = maxY = double.MinValue;
            foreach (var m in st) foreach (var lp in m.Loops) foreach (var pt in lp)
            { minX = Math.Min(minX, pt.X); maxX = Math.Max(maxX, pt.X); minY = Math.Min(minY, pt.Y); maxY = Math.Max(maxY, pt.Y); }
            if (minX > maxX) { minX = maxX = minY = maxY = 0; }
        }
        /// <summary>
        /// Counts loops with negative signed area across a generation.
        /// </summary>
        static int Holes(List<Core.MassPiece> st)
        {
            int n = 0; foreach (var m in st) foreach (var lp in m.Loops) if (Core.MorphologyModel.Area(lp) < 0) n++; return n;
        }
        /// <summary>
        /// True when any section key has an Ai magnitude above 0.05.
        /// </summary>
        static bool Twisted(List<Core.MassPiece> st)
        {
            foreach (var m in st) if (m.Secs != null) foreach (var s in m.Secs) if (Math.Abs(s.Ai) > 0.05) return true;
            return false;
        }

        // Movement arrows for a step, drawn only during Step segments: they grow with the
        // transition and fade in and out at the ends of the step. Cached per step.
        readonly Dictionary<int, List<Core.MorphArrow>> arrowCache = new Dictionary<int, List<Core.MorphArrow>>();

        void DrawArrows(Graphics g, int k, double t)
        {
            // Visibility ramps up over the first 5% of the step and down over the last 7%.
            double vis = Sub(t, 0, 0.05) * (1 - Sub(t, 0.93, 1));
            if (vis <= 0) return;
            List<Core.MorphArrow> arrows;
            if (!arrowCache.TryGetValue(k, out arrows))
            {
                // Arrows are computed once per step. A failing computation stores an empty list,
                // so it is not retried on later frames.
                try { arrows = Core.MorphArrows.For(p, states, k); } catch { arrows = new List<Core.MorphArrow>(); }
                arrowCache[k] = arrows;
            }
            // Follows the morph timing, which completes at 78%, with a 0.06 floor so a short stub
            // shows from the start.
            double progress = Math.Max(0.06, Ease(Math.Min(1, t / 0.78)));
            bool dark = s.Style == 2;
            // Scales strokes with the frame's shorter side relative to 1080 pixels, never below
            // 0.6.
            float em = Math.Max(0.6f, Math.Min(camW, camH) / 1080f);
            foreach (var a in arrows)
            {
                var pts = new List<PointF>();
                // The path is drawn up to Length × (Lead + (1 − Lead) × progress). With Length 40,
                // Lead 0.25 and progress 0.5, upTo is 25.
                double tot = a.Length, upTo = tot*(a.Lead + (1-a.Lead)*progress), acc = 0;
                pts.Add(P(a.Path[0][0],a.Path[0][1],a.Path[0][2]));
                for (int v = 1; v < a.Path.Count; v++)
                {
                    var u0=a.Path[v-1]; var v1=a.Path[v];
                    double dist=Math.Sqrt((v1[0]-u0[0])*(v1[0]-u0[0])+(v1[1]-u0[1])*(v1[1]-u0[1])+(v1[2]-u0[2])*(v1[2]-u0[2]));
                    // The segment that crosses upTo is cut at fraction rt, and the walk stops
                    // there.
                    if (acc+dist>=upTo) { double rt=dist>1e-9?(upTo-acc)/dist:1; pts.Add(P(u0[0]+(v1[0]-u0[0])*rt,u0[1]+(v1[1]-u0[1])*rt,u0[2]+(v1[2]-u0[2])*rt)); break; }
                    pts.Add(P(v1[0],v1[1],v1[2])); acc+=dist;
                }
                // Opacity also ramps in as the drawn fraction goes from 4% to 22% of the length.
                double av=vis*Sub(tot>1e-9?upTo/tot:1,0.04,0.22);
                // The colour comes from the user colour (made opaque) if set, else a fixed cut
                // colour, else a fixed add colour, else the style's ink.
                Color c = a.User!=null ? Color.FromArgb(255, Color.FromArgb(a.User.Color))
                        : a.Kind==Core.ArrowKind.Cut ? Color.FromArgb(214,64,48)
                        : a.Kind==Core.ArrowKind.Add ? Color.FromArgb(46,150,92)
                        : dark ? Color.FromArgb(236,230,218) : s.Style==0 ? Color.FromArgb(20,20,20) : Color.FromArgb(30,30,30);
                // User opacity is a percentage, clamped to 10–100%.
                if (a.User!=null) av *= Math.Max(0.1, Math.Min(1, a.User.Opacity/100.0));
                Color halo = dark ? Color.FromArgb(18,18,17) : Color.White;
                if (a.User!=null && !a.User.Halo) halo = Color.Transparent;
                // The start head appears only once progress passes 0.98. Width is 5.5 × em ×
                // max(0.2, width setting).
                if (av>0.01) VideoArrow(g, pts.ToArray(), Color.FromArgb((int)(255*av),c), Color.FromArgb((int)(halo.A*av*235/255),halo), a.BothEnds && progress > 0.98, 5.5f*em*(float)Math.Max(0.2,a.User!=null?a.User.Width:p.ArrowWidth), a.User!=null ? a.User.Line : p.ArrowLine, !a.NoHead);
            }
        }

        // Screen-space arrow: solid, dashed or dotted body over an outline stroke, with a head at the tip and optionally at the start.
        static void VideoArrow(Graphics g, PointF[] pts, Color c, Color outline, bool both, float width, int dash, bool tipHead = true)
        {
            if (pts.Length < 2) return;
            float L = 0; for (int i = 1; i < pts.Length; i++) L += Dist(pts[i], pts[i-1]);
            if (L < 4) return;
            // The head is at most half the path length or 3.6 × width. The body is trimmed back
            // 0.7 of the head, so it ends inside the head.
            float head = Math.Min(L * 0.5f, width * 3.6f);
            var body = tipHead ? TrimEnd(pts, head * 0.7f) : pts;
            // The start is trimmed by reversing the array, trimming its end, and reversing it
            // back.
            if (both) { Array.Reverse(body); body = TrimEnd(body, head * 0.7f); Array.Reverse(body); }
            if (body.Length >= 2)
            {
                // Dash 1 is dashed, dash 2 dotted, and any other value solid. Pattern entries are
                // multiples of the pen width.
                float[] dp = dash==1 ? new float[]{3.2f,1.6f} : dash==2 ? new float[]{0.6f,1.6f} : null;
                using (var pe = new Pen(outline, width+3) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round, StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                { if (dp != null) { pe.DashCap = System.Drawing.Drawing2D.DashCap.Round; pe.DashPattern = dp; } g.DrawLines(pe, body); }
                using (var pen = new Pen(c, width) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round, StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                { if (dp != null) { pen.DashCap = System.Drawing.Drawing2D.DashCap.Round; pen.DashPattern = new[]{dp[0]*(width+3)/width,dp[1]*(width+3)/width}; } g.DrawLines(pen, body); }
            }
            // Head directions come from the untrimmed end points.
            if (tipHead) ArrowHead(g, pts[pts.Length-1], pts[pts.Length-2], c, outline, head);
            if (both) ArrowHead(g, pts[0], pts[1], c, outline, head);
        }

        static float Dist(PointF a, PointF b) { return (float)Math.Sqrt((a.X-b.X)*(a.X-b.X)+(a.Y-b.Y)*(a.Y-b.Y)); }

        /// <summary>
        /// Walks back from the end removing distance d, and returns a new array. With final
        /// segments of 5 and 10 and d = 7, the last point is dropped and the next segment is
        /// shortened by 2.
        /// </summary>
        static PointF[] TrimEnd(PointF[] p, float d)
        {
            var l = new List<PointF>(p);
            while (l.Count >= 2 && d > 0)
            {
                PointF a = l[l.Count-1], b = l[l.Count-2]; float seg = Dist(a, b);
                if (seg > d) { float f = d/seg; l[l.Count-1] = new PointF(a.X+(b.X-a.X)*f, a.Y+(b.Y-a.Y)*f); break; }
                l.RemoveAt(l.Count-1); d -= seg;
            }
            return l.ToArray();
        }

        // Filled head over an outline-colour stroke.
        static void ArrowHead(Graphics g, PointF tip, PointF from, Color c, Color outline, float size)
        {
            double dx = tip.X - from.X, dy = tip.Y - from.Y, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-3) return;
            dx /= len; dy /= len;
            // The head base sits size back from the tip with a half-width of 0.6 × size. The
            // outline is stroked first and the fill drawn over it, so the outline shows only
            // outside the head.
            PointF a = new PointF((float)(tip.X - dx * size - dy * size * 0.6), (float)(tip.Y - dy * size + dx * size * 0.6));
            PointF b = new PointF((float)(tip.X - dx * size + dy * size * 0.6), (float)(tip.Y - dy * size - dx * size * 0.6));
            var poly = new[] { tip, a, b };
            using (var pe = new Pen(outline, 2.5f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                g.DrawPolygon(pe, poly);
            using (var br = new SolidBrush(c)) g.FillPolygon(br, poly);
        }

        /// <summary>
        /// A line with open heads at both ends, sized 11.
        /// </summary>
        void DoubleArrow(Graphics g, Pen pe, PointF a, PointF b)
        {
            g.DrawLine(pe, a, b);
            Head(g, pe.Color, b, a, 11, false);
            Head(g, pe.Color, a, b, 11, false);
        }

        static void Head(Graphics g, Color c, PointF from, PointF to, float size, bool fill = true)
        {
            double dx = to.X - from.X, dy = to.Y - from.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-3) return;
            dx /= len; dy /= len;
            // Half-width is 0.55 × size. fill chooses between a solid triangle and two stroked
            // sides.
            PointF a = new PointF((float)(to.X - dx * size - dy * size * 0.55), (float)(to.Y - dy * size + dx * size * 0.55));
            PointF b = new PointF((float)(to.X - dx * size + dy * size * 0.55), (float)(to.Y - dy * size - dx * size * 0.55));
            if (fill)
                using (var br = new SolidBrush(c)) g.FillPolygon(br, new[] { to, a, b });
            else
                using (var pe = new Pen(c, 2f)) { g.DrawLine(pe, to, a); g.DrawLine(pe, to, b); }
        }

        void Arrow(Graphics g, PointF from, PointF to, Color fill, Color outline)
        {
            double dx = to.X - from.X, dy = to.Y - from.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 4) return;
            // Shaft width scales with the camera scale and extent, never below 2.5 pixels.
            float t = Math.Max(2.5f, scale * (float)extent * 0.006f);
            using (var pen = new Pen(outline, t + 2.4f)) { pen.StartCap = System.Drawing.Drawing2D.LineCap.Round; g.DrawLine(pen, from, to); }
            using (var pen = new Pen(fill, t)) { pen.StartCap = System.Drawing.Drawing2D.LineCap.Round; g.DrawLine(pen, from, to); }
            float h = t * 3.6f;
            dx /= len; dy /= len;
            // The tip sits 0.6 of the head length past the end point.
            PointF tip = new PointF((float)(to.X + dx * h * 0.6), (float)(to.Y + dy * h * 0.6));
            PointF a = new PointF((float)(tip.X - dx * h - dy * h * 0.6), (float)(tip.Y - dy * h + dx * h * 0.6));
            PointF b = new PointF((float)(tip.X - dx * h + dy * h * 0.6), (float)(tip.Y - dy * h - dx * h * 0.6));
            using (var br = new SolidBrush(fill)) g.FillPolygon(br, new[] { tip, a, b });
            using (var pen = new Pen(outline, 1.2f)) g.DrawPolygon(pen, new[] { tip, a, b });
        }

        void DrawTitle(Graphics g, int w, int h, int k, double a, string named = null, int total = 0)
        {
            if (a <= 0) return;
            bool dark = s.Style == 2;
            Color ink = dark ? Color.FromArgb(238, 235, 228) : Color.FromArgb(20, 20, 20);
            Color grey = dark ? Color.FromArgb(150, 146, 138) : Color.FromArgb(140, 140, 140);
            Color track = Color.FromArgb(dark ? 70 : 200, dark ? 70 : 200, dark ? 66 : 200); // unreached progress pips: visibly quiet on light, lifted off the ink on dark
            // u scales all sizes to frame height over 1080. The right margin widens for frames
            // wider than 1.78:1.
            float u = h / 1080f;
            float right = 60 * u * Math.Max(1, w / (float)h / 1.78f);
            float bottom = 52 * u;
            int alpha = (int)(255 * a);
            string fam = string.IsNullOrEmpty(p.LabelFont) ? "Segoe UI" : p.LabelFont;
            FontStyle fst = p.LabelBold ? FontStyle.Bold : FontStyle.Regular;
            float ls = (float)Math.Max(0.4, Math.Min(3, p.LabelSize));
            string num = (k + 1).ToString("00");
            // Uses the name passed in if there is one, a fixed label for index 0, or StepLabel on
            // a copy of the parameters with NumberStyle set to 4.
            string name = named != null ? (p.LabelUpper ? named.ToUpperInvariant() : named) : k == 0 ? (p.LabelUpper ? "BASE MASS" : "Base mass") : Core.MorphologyModel.StepLabel(new Core.MorphologyParameters { Steps = p.Steps, Source = p.Source, SourceStages = p.SourceStages, StageNames = p.StageNames, LabelUpper = p.LabelUpper, NumberStyle = 4 }, k);
            string action = s.Subtitle ?? "";
            if (p.LabelUpper) action = action.ToUpperInvariant();
            int total_ = total > 0 ? total : states.Count;
            using (var fNum = SafeFont(fam, 44 * u * ls, FontStyle.Bold))
            using (var fName = SafeFont(fam, 17 * u * ls, fst))
            using (var fSub = SafeFont(fam, 11 * u * ls, FontStyle.Regular))
            using (var bInk = new SolidBrush(Color.FromArgb(alpha, ink)))
            using (var bGrey = new SolidBrush(Color.FromArgb(alpha, grey)))
            {
                var ns = g.MeasureString(num, fNum);
                var nm = g.MeasureString(name, fName);
                var su = g.MeasureString(action, fSub);
                float block = ns.Width + 4 * u + Math.Max(nm.Width, su.Width);
                float h_ = Math.Max(ns.Height, 24 * u + nm.Height + su.Height);
                // Pips are spaced 26u apart, and the row height depends on the Dashes style.
                float pips = total_ * 26 * u, pipY = s.Dashes == 2 ? 18 * u : 10 * u;
                // TitlePlace 1 and 3 set left, which puts the block against the right margin.
                // Values 2 and 3 set topTxt, which places it near the bottom edge.
                bool left = s.TitlePlace == 1 || s.TitlePlace == 3;
                bool topTxt = s.TitlePlace >= 2;
                float x = left ? w - right - block : right;
                float y = topTxt ? h - bottom - h_ - (s.DashPlace == 1 ? pipY + 8*u : 0) - (string.IsNullOrEmpty(s.Project)?0:0) : bottom + (s.DashPlace == 0 ? pipY + 4*u : 0);
                // Dashes 3 hides the pips; 0 draws bars, 1 dots, and any other value numbers. Pips
                // up to index k are drawn in ink, the rest in the track colour.
                if (s.Dashes != 3)
                {
                    float pipX, pipY2;
                    // DashPlace 2 and 3 centre the pips; 1 places them below the title block and
                    // any other value above it.
                    if (s.DashPlace == 2) { pipX = (w - pips) / 2; pipY2 = h - bottom - pipY; }
                    else if (s.DashPlace == 3) { pipX = (w - pips) / 2; pipY2 = bottom * 0.6f; }
                    else if (s.DashPlace == 1) { pipX = left ? x + block - pips : x; pipY2 = y + h_ + 8 * u; }
                    else { pipX = left ? x + block - pips : x; pipY2 = y - pipY - 4 * u; }
                    using (var f2 = SafeFont(fam, 11 * u, FontStyle.Bold))
                        for (int i = 0; i < total_; i++) {
                            Color c = Color.FromArgb(alpha, i <= k ? ink : track);
                            float bx = pipX + i * 26 * u;
                            if (s.Dashes == 0) using (var pen = new Pen(c, 3 * u)) g.DrawLine(pen, bx, pipY2 + pipY / 2, bx + 18 * u, pipY2 + pipY / 2);
                            else if (s.Dashes == 1) using (var sb = new SolidBrush(c)) g.FillEllipse(sb, bx + 4 * u, pipY2 + pipY / 2 - 4 * u, 8 * u, 8 * u);
                            else using (var sb = new SolidBrush(c)) g.DrawString((i + 1).ToString(), f2, sb, bx, pipY2);
                        }
                }
                g.DrawString(num, fNum, bInk, x - 6 * u, y + 10 * u - (h_ - Math.Max(ns.Height, 24 * u + nm.Height + su.Height)));
                g.DrawString(name, fName, bInk, x + ns.Width + 2 * u, y + 24 * u);
                g.DrawString(action, fSub, bGrey, x + ns.Width + 4 * u, y + 24 * u + nm.Height);
                // The project name goes in the corner opposite the title block, in grey.
                if (!string.IsNullOrEmpty(s.Project))
                {
                    var ps = g.MeasureString(s.Project, fName);
                    float px2 = left ? right : w - right - ps.Width;
                    float py2 = topTxt ? bottom : h - bottom - ps.Height;
                    g.DrawString(s.Project, fName, bGrey, px2, py2);
                }
            }
        }

        static Font SafeFont(string fam, float px, FontStyle st)
        {
            // Falls back to Segoe UI when the requested family throws. Size is in pixels, never
            // below 4.
            try { return new Font(fam, Math.Max(4, px), st, GraphicsUnit.Pixel); }
            catch { return new Font("Segoe UI", Math.Max(4, px), st, GraphicsUnit.Pixel); }
        }

        public Bitmap Frame(int w, int h, double time)
        {
            // Returns a new bitmap owned by the caller, who disposes it.
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(bmp)) { Render(g, w, h, time); return bmp; }
        }
    }
}
