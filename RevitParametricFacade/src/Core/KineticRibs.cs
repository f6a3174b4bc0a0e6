using System;
using System.Collections.Generic;
using RevitDocument = Autodesk.Revit.DB.Document;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Parametric ribs: continuous depth fins along a matrix. Every rib has the
    /// same DNA as its neighbours (one Pattern evaluated across the whole span) but
    /// an individual result because it lays over a different part of the pattern.
    /// Patterns live on the plane u·pattern-angle, v·pattern-angle: as a fin steps
    /// along u (horizontal) it shears along v (vertical) — sliced sinusoids, animated
    /// noise, fBm, Voronoi — all legible as the same picture sliced differently.
    /// </summary>
    public static class KineticRibs
    {
        /// <summary>
        /// Fractional part via Floor, so negative inputs also land in [0,1), e.g. Frac(-0.25) =
        /// 0.75.
        /// </summary>
        static double Frac(double v) { return v - Math.Floor(v); }

        /// <summary>
        /// Smoothstep from e0 to e1. Passing e0 &gt; e1 gives a falling ramp, which the bench,
        /// extent and fish-scale callers rely on. Equal edges collapse to a hard step, so there is
        /// no division by zero.
        /// </summary>
        static double Smooth(double e0, double e1, double x)
        {
            double d = e1 - e0;
            if (Math.Abs(d) < 1e-9) return x < e0 ? 0 : 1;
            double k = Math.Max(0, Math.Min(1, (x - e0) / d));
            // Example: halfway between the edges, k = 0.5, gives 0.5. A quarter of the way gives
            // 0.15625.
            return k * k * (3 - 2 * k);
        }

        static double Hash(int x, int y, int seed)
        {
            // The multiplications are meant to wrap, so unchecked keeps them from throwing in a
            // checked build.
            unchecked
            {
                int n = x * 374761393 + y * 668265263 + seed * 1442695041;
                n = (n ^ (int)((uint)n >> 13)) * 1274126177;
                // Keeps the low 24 bits and divides by 2^24 − 1, so the result spans [0,1] with
                // both ends included.
                return ((uint)(n ^ (int)((uint)n >> 16)) & 0xFFFFFFu) / 16777215.0;
            }
        }

        static double Noise(double x, double y, int seed)
        {
            // Floor rather than a cast, so negative coordinates still pick the lattice cell below.
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
            double fx = x - ix, fy = y - iy;
            // Smoothstep fade gives a zero slope at lattice points, so neighbouring cells join
            // without creases.
            double ux = fx * fx * (3 - 2 * fx), uy = fy * fy * (3 - 2 * fy);
            double a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed), c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
            // Bilinear blend of the four corner hashes. The result stays inside [0,1] because the
            // hashes do.
            return a + (b - a) * ux + (c - a) * uy + (a - b - c + d) * ux * uy;
        }

        static double Fbm(double x, double y, int seed)
        {
            // Three octaves with amplitudes 0.55, 0.275 and 0.1375. Norm ends at 0.9625, so v /
            // norm is back in [0,1].
            double v = 0, amp = 0.55, norm = 0;
            for (int i = 0; i < 3; i++)
            {
                // Each octave gets its own seed offset, so the layers do not repeat the same
                // lattice values.
                v += amp * Noise(x, y, seed + i * 31); norm += amp;
                x *= 2.03; y *= 2.03; amp *= 0.5;
            }
            // stretch the middle of [min,max] across [0,1] so patterns use the
            // full band regardless of amplification
            return Smooth(0.2, 0.8, v / norm);
        }

        /// <summary>Scalar pattern of one rib: 0 (valley/back) .. 1 (crest/front),
        /// evaluated at (x,y) inside a matrix L×H.</summary>
        public static double Pattern(int k, double x, double y, double L, double H,
            double size, double angleDeg, double cu, double cv, int count, double swirl, int seed)
        {
            // Size is floored at 0.02 because every pattern divides by s.
            double s = Math.Max(0.02, size);
            double br = angleDeg * Math.PI / 180.0;
            double ca = Math.Cos(br), sa = Math.Sin(br);
            // centre of the motif, in feet (cu/cv are fractions of the matrix)
            double cx = cu * L, cy = cv * H;
            double dx = x - cx, dy = y - cy;
            double r = Math.Sqrt(dx * dx + dy * dy);
            double th = Math.Atan2(dy, dx);
            // Petal and arm counts below 1 would erase the motif, so at least one is used.
            int n = Math.Max(1, count);
            // Rotate (x,y) by the pattern angle. pu runs across the stripes and pv along them.
            double pu = x * ca + y * sa;
            double pv = -x * sa + y * ca;
            switch (k)
            {
                case 1: // Waves
                    return 0.5 + 0.5 * Math.Sin(2 * Math.PI * pu / s);
                case 2: // Flow — diagonal drape with sinuous V-margins
                    return 0.5 + 0.5 * Math.Sin(2 * Math.PI * (pu + 0.35 * s * Math.Sin(2 * Math.PI * pv / (s * 2.3))) / s);
                case 3: // Ripples
                    return 0.5 + 0.5 * Math.Cos(2 * Math.PI * r / s);
                case 4: // Flower — n petals around the centre
                    double fa = th + swirl * Math.PI / 180.0 * r;
                    // alternate half-period offset so adjacent rings counter-sway
                    int ring = (int)Math.Floor(r / s);
                    double fw = r / s - 0.42 * Math.Abs(Math.Sin(n * (fa + (ring % 2) * Math.PI / n) / 2.0));
                    return 0.5 + 0.5 * Math.Cos(2 * Math.PI * fw);
                case 5: // Spiral vortex — n arms wrapping inward with radius
                    return 0.5 + 0.5 * Math.Cos(n * th + 2 * Math.PI * r / s + swirl * Math.PI / 180.0 * r);
                case 6: // Organic dunes — fractal noise
                    return Fbm(x / s, y / s, seed);
                case 7: // Bubbles — geometric peaks at seeded locations
                    double bv = 0, br2 = s / 2;
                    for (int i = 0; i < n; i++)
                    {
                        // Bubble centres are hashed from the bubble index, so they stay fixed for
                        // a given seed and count and lie inside L×H.
                        double ex = Hash(i, 1, seed) * L, ey = Hash(i, 2, seed) * H;
                        // Radius varies from 0.6 to 1.4 times half the size.
                        double er = br2 * (0.6 + 0.8 * Hash(i, 3, seed));
                        double q = ((x - ex) * (x - ex) + (y - ey) * (y - ey)) / (er * er);
                        // Max instead of sum keeps overlapping bubbles at or below 1.
                        bv = Math.Max(bv, Math.Exp(-q * 1.6));
                    }
                    return bv;
                case 8: // Interference — two sources, ripples beat against each other
                    // The two sources sit ±off from the centre, never closer than one wavelength
                    // apart.
                    double off = Math.Max(s, L * 0.18);
                    double r1 = Math.Sqrt((x - cx + off) * (x - cx + off) + dy * dy);
                    double r2b = Math.Sqrt((x - cx - off) * (x - cx - off) + dy * dy);
                    // Each cosine is halved, so the sum of the two stays within [0,1].
                    return 0.5 + 0.25 * (Math.Cos(2 * Math.PI * r1 / s) + Math.Cos(2 * Math.PI * r2b / s));
                case 9: // Canyon ridges — rotated law along the normalised coordinate
                    // Triangle wave: 0 at stripe borders, 1 midway, with period s.
                    return 1 - Math.Abs(2 * Frac(pu / s) - 1);
                case 10: // Hill / valley — one smooth Gaussian mound at the centre
                    double rn = r / s;
                    // At one size from the centre the mound has dropped to e^-1, about 0.37.
                    return Math.Exp(-rn * rn);
                case 11: // Cells — Voronoi pillows: peak deepest at the seeds
                    double cf = x / s, cg = y / s;
                    int ii = (int)Math.Floor(cf), jj = (int)Math.Floor(cg);
                    // Start above any reachable distance. Over a 3×3 neighbourhood the distance
                    // cannot exceed about 2.9.
                    double d1 = 9, d2 = 9;
                    for (int a = -1; a <= 1; a++)
                    {
                        for (int b = -1; b <= 1; b++)
                        {
                            // Seeds are jittered only within 0.15..0.85 of their cell, so the
                            // nearest two always fall inside the 3×3 search.
                            double px = ii + a + 0.15 + 0.7 * Hash(ii + a, jj + b, seed);
                            double py = jj + b + 0.15 + 0.7 * Hash(ii + a, jj + b, seed + 7);
                            double q2 = Math.Sqrt((cf - px) * (cf - px) + (cg - py) * (cg - py));
                            if (q2 < d1) { d2 = d1; d1 = q2; } else if (q2 < d2) d2 = q2;
                        }
                    }
                    // d2 − d1 is 0 on cell borders and grows toward the seeds. It saturates at
                    // 0.45.
                    return Smooth(0, 0.45, d2 - d1);
                case 12: // Fish scales — overlapping half-domes, each row offset by half a scale
                    double sy = y / s;
                    int srow = (int)Math.Floor(sy);
                    // srow & 1 also flags negative odd rows in two's complement, so the half-scale
                    // offset alternates below zero too.
                    double sx = Frac(x / s + 0.5 * (srow & 1)) - 0.5;
                    double sdy = Frac(sy);
                    double stm = Math.Sqrt(sx * sx * 1.3 + sdy * sdy);
                    // Falling ramp: full height where stm ≤ 0.2, zero from 1.05 outward.
                    return Smooth(1.05, 0.2, stm);
                case 13: // Sand ripples — straight waves bent by low-frequency noise
                    // Warp spans ±1.1·s, since Fbm lies in [0,1] at three times the size.
                    double warp = (Fbm(x / (s * 3), y / (s * 3), seed) - 0.5) * 2.2 * s;
                    return 0.5 + 0.5 * Math.Sin(2 * Math.PI * (pu + warp) / s);
                // Pattern 0 ("None") and unknown indices add nothing.
                default: return 0;
            }
        }

        /// <summary>Profile shaping of a 0..1 pattern value: sharper crests, softer
        /// pillows, terraced steps, or inverted (dents and valleys).</summary>
        static double Edge(double v, int edge, int steps)
        {
            // Clamp first, so Pow and Sqrt never see a negative value.
            v = Math.Max(0, Math.Min(1, v));
            switch (edge)
            {
                case 1: return Math.Pow(v, 2.6);
                case 2: return Math.Sqrt(v);
                case 3:
                    int n = Math.Max(2, steps);
                    // Rounds to n levels. Example: v = 0.3 with 8 steps gives floor(2.9) / 8 =
                    // 0.25.
                    return Math.Min(1, Math.Floor(v * n + 0.5) / n);
                case 4: return 1 - v;
                default: return v;
            }
        }

        /// <summary>Parametric-ribs depth at (x,y) inside a matrix L×H, at edge
        /// progress t and rib index. Base = Depth × scale. Up to two patterns
        /// (Patterns 1–13 with an edge profile, or none = plain depth) add to the
        /// depth, scaled by their signed amplitude (negative carves valleys); the
        /// extent around the focus centre and the end fade taper their influence;
        /// alternating and random reduce the depth of some ribs; the floor enforces
        /// a minimum; the optional bench adds an inhabitable seat along the lower
        /// portion of the rib and the optional canopy sweeps the top outward.</summary>
        public static double Depth(KineticFinParameters p, double x, double y,
            double L, double H, double t, int index)
        {
            // Inputs are in hundredths: Depth 6 at scale 1 gives a base of 0.06. A negative scale
            // is treated as 0.
            double d = p.Depth / 100.0 * Math.Max(0.0, p.Scale.At(t, 1));
            // fade taper: pattern influence dies out toward the vertical extent,
            // end fade and focus centre (compounded, never toggled)
            double w = 1.0;
            if (p.RibExtent > 0.01)
            {
                double fx = x - p.RibCU / 100.0 * L, fy = y - p.RibCV / 100.0 * H;
                // Full weight within 0.55 × RibExtent of the focus, fading to 0 at RibExtent.
                w *= Smooth(p.RibExtent, p.RibExtent * 0.55, Math.Sqrt(fx * fx + fy * fy));
            }
            if (p.RibFadeEdges)
            {
                double fe = L <= 0 ? 0 : x / L;
                // Fades over the first and last 18% of the run length.
                w *= Smooth(0.0, 0.18, fe) * Smooth(0.0, 0.18, 1.0 - fe);
            }

            double modAdd = 0.0;
            if (p.RibPattern > 0 && Math.Abs(p.RibAmp) > 1e-6)
            {
                double pat = Pattern(p.RibPattern, x, y, L, H, p.RibSize, p.RibAngle,
                    p.RibCU / 100.0, p.RibCV / 100.0, p.RibCount, p.RibSwirl, p.RibSeed);
                modAdd += p.RibAmp / 100.0 * Edge(pat, p.RibEdge, p.RibSteps);
            }
            // secondary pattern overlays on top with its own size/angle/amplitude
            if (p.RibPattern2 > 0 && Math.Abs(p.RibAmp2) > 1e-6)
            {
                double pat2 = Pattern(p.RibPattern2, x, y, L, H, p.RibSize2, p.RibAngle2,
                    p.RibCU / 100.0, p.RibCV / 100.0, p.RibCount, p.RibSwirl, p.RibSeed + 101);
                modAdd += p.RibAmp2 / 100.0 * Edge(pat2, p.RibEdge, p.RibSteps);
            }
            // The taper weight scales only the pattern offset, never the base depth.
            double od = d + modAdd * w;

            double mod = 1.0;
            // Odd-indexed ribs lose RibAlternate percent of depth.
            if ((index & 1) == 1) mod *= 1.0 - p.RibAlternate / 100.0;
            // Random factor depends only on the rib index and seed, so it is constant along a rib.
            // RibRandom 15 gives 0.85..1.15.
            if (p.RibRandom > 0) mod *= 1.0 + p.RibRandom / 100.0 * (Hash(index, 77, p.RibSeed) * 2.0 - 1.0);
            // A negative factor is clamped to 0, so the minimum-depth floor below decides the
            // result.
            od *= Math.Max(0, mod);
            od = Math.Max(p.RibMinDepth / 100.0, od);

            double u = L <= 0 ? 0 : x / L;

            // --- bench: an inhabitable wave along the lower portion of the rib,
            // limited to the run between BenchU0 and BenchU1. Up to height H0 the
            // profile holds the bench depth (optionally undercut toward the floor),
            // then blends back into the rib over the blend height. The bench only
            // ever adds depth, so the upper rib keeps its full pattern. ---
            if (p.Bench)
            {
                // Soft window of ±0.04 around each of BenchU0 and BenchU1, given as percent of the
                // run.
                double men = Smooth(p.BenchU0 / 100.0 - 0.04, p.BenchU0 / 100.0 + 0.04, u)
                           * Smooth(p.BenchU1 / 100.0 + 0.04, p.BenchU1 / 100.0 - 0.04, u);
                if (men > 0)
                {
                    double H0 = Math.Max(0, p.BenchHeight / 100.0);
                    double blob = Math.Max(0.02, p.BenchDepth / 100.0
                        + p.BenchWave / 100.0 * Math.Sin(2 * Math.PI * x / Math.Max(0.3, p.RibSize * 1.6)));
                    double Bl = Math.Max(0.05, p.BenchBlend / 100.0);
                    double benchd;
                    if (y <= H0)
                    {
                        // Undercut: at the floor the bench is 55% deep, rising to full depth at
                        // H0.
                        benchd = blob * (p.BenchUndercut ? (0.55 + 0.45 * Smooth(0, H0, y)) : 1.0);
                    }
                    else if (y < H0 + Bl)
                    {
                        double g = (y - H0) / Bl;
                        benchd = blob + (od - blob) * Smooth(0, 1, Math.Pow(g, 0.8));
                    }
                    else benchd = od;
                    // The bench only ever raises the depth, weighted by the run window.
                    if (benchd > od) od += (benchd - od) * men;
                }
            }

            // --- canopy: the same idea mirrored along the TOP of the rib. Within
            // CanopyBlend below the head the profile sweeps out toward the canopy
            // depth, with a phase-shifted sinusoidal wave ---
            if (p.Canopy)
            {
                double Bl = Math.Max(0.05, p.CanopyBlend / 100.0);
                double top = H - Bl;
                if (y > top)
                {
                    double g = (y - top) / Bl;
                    double blob = Math.Max(0.02, p.CanopyDepth / 100.0
                        + p.CanopyWave / 100.0 * Math.Sin(2 * Math.PI * x / Math.Max(0.3, p.RibSize * 1.6) + 1.3));
                    // Quadratic ramp that reaches the canopy depth exactly at the head y = H.
                    double canod = od + (blob - od) * g * g;
                    if (canod > od) od = canod;
                }
            }

            return od;
        }

        /// <summary>Outline of one target in its local frame: an array of (along,
        /// depth) stations from A0 to A1 plus the post line results as extra
        /// points, returned as a closed polygon [x=along, z=depth] for extrusion.</summary>
        public static List<double[]> Outline(KineticFinParameters p, KineticFin f,
            double L, double H, int samples)
        {
            bool vert = p.Direction == FinDirection.Vertical;
            double lenT = vert ? L : H;
            // Rib position as a fraction of the span it steps across, used to sample the Scale
            // curve.
            double t = lenT <= 1e-9 ? 0 : f.Pos / lenT;
            // At least 2 intervals, giving n + 1 stations.
            int n = Math.Max(2, samples);
            var pts = new List<double[]>();
            for (int i = 0; i <= n; i++)
            {
                double a = f.A0 + (f.A1 - f.A0) * i / n;
                double d = vert ? Depth(p, f.Pos, a, L, H, t, f.Index) : Depth(p, a, f.Pos, L, H, t, f.Index);
                // A tiny positive depth keeps the profile from touching the post line.
                pts.Add(new[] { a, Math.Max(0.004, d) });
            }
            // close down the post line
            if (vert)
            {
                // Vertical ribs close with two corner points.
                pts.Add(new[] { f.A1, 0.0 });
                pts.Add(new[] { f.A0, 0.0 });
            }
            else
            {
                // Horizontal ribs retrace every station at depth 0.
                for (int i = n; i >= 0; i--) pts.Add(new[] { f.A0 + (f.A1 - f.A0) * i / n, 0.0 });
            }
            return pts;
        }

        public static int Samples(KineticFin f)
        {
            // fine cadence: ~0.04 ft along the run keeps the bench/canopy wave and
            // the pattern crisp even over long (tall) ribs, with a floor for short
            return Math.Max(12, Math.Min(90, (int)Math.Ceiling((f.A1 - f.A0) / 0.04)));
        }

        public static readonly string[] StyleNames = { "Kinetic fins (rotate / twist)", "Parametric ribs (flow, waves, bench)" };
        /// <summary>
        /// Array index equals the Pattern case number, with 0 meaning no pattern.
        /// </summary>
        public static readonly string[] PatternNames = {
            "None (plain depth)", "Waves", "Diagonal flow (silk drape)", "Ripples (rings)",
            "Flower (petals)", "Spiral vortex", "Organic dunes (noise)", "Bubbles",
            "Interference (two sources)", "Canyon ridges (sharp V)", "Hill / valley (one mound)",
            "Cells (Voronoi pillows)", "Fish scales", "Sand ripples (warped waves)"
        };
        /// <summary>
        /// Index equals the Edge profile case.
        /// </summary>
        public static readonly string[] EdgeNames = { "Smooth", "Crisp ridges", "Soft pillows", "Terraced steps", "Inverted (dents)" };

        // ------------------------------------------------------------------
        // Starter set: parametric ribs. Every preset has the same DNA as its
        // neighbours — one pattern applied across the full span — so the full
        // surface stays coherent while each rib lays over a different slice of
        // the pattern and becomes an individual result.
        // ------------------------------------------------------------------
        public static void AddPresets(Dictionary<string, KineticFinParameters> d)
        {
            // Style 1 selects the ribs entry of StyleNames. All amounts set below are in
            // hundredths or percent, as Depth reads them.
            Func<string, KineticFinParameters> baseFn = (mat) => new KineticFinParameters
            {
                Style = 1,
                Shape = FinShape.Blade, Direction = FinDirection.Vertical,
                Width = 3.0, Spacing = 1.5, Depth = 6, Margin = 0, MaxHeight = 3000,
                Height = new MotionCurve(true, 0, 30, 1, 30), Material = mat
            };

            KineticFinParameters P;

            P = baseFn("Pelvatra - Warm Timber");
            P.RibPattern = 4; P.RibAmp = 14; P.RibSize = 0.55; P.RibCount = 7;
            P.RibCU = 32; P.RibCV = 55; P.RibSwirl = 18; P.RibExtent = 4.5;
            P.RibPattern2 = 1; P.RibAmp2 = 2; P.RibSize2 = 1.2; P.RibAngle2 = 70;
            // Assigning by key replaces any existing preset of the same name.
            d["Ribs · Flower relief (lotus)"] = P;

            P = baseFn("Pelvatra - Warm Timber");
            P.RibPattern = 2; P.RibAmp = 22; P.RibSize = 1.6; P.RibAngle = 35;
            P.Bench = true; P.BenchHeight = 45; P.BenchDepth = 55; P.BenchBlend = 70; P.BenchUndercut = true;
            P.BenchU0 = 10; P.BenchU1 = 75;
            d["Ribs · Silk drape with bench"] = P;

            P = baseFn("Pelvatra - White Composite");
            P.RibPattern = 1; P.RibAmp = 35; P.RibSize = 2.4; P.RibAngle = 20;
            P.RibPattern2 = 6; P.RibAmp2 = 15; P.RibSize2 = 1.5;
            P.Bench = true; P.BenchHeight = 45; P.BenchDepth = 60; P.BenchBlend = 90; P.BenchUndercut = true; P.BenchWave = 10;
            d["Ribs · Dune wall with seat (flow to the floor)"] = P;

            P = baseFn("Pelvatra - Warm Timber");
            P.RibPattern = 2; P.RibAmp = 18; P.RibSize = 1.8; P.RibAngle = -25;
            P.Canopy = true; P.CanopyDepth = 90; P.CanopyBlend = 120; P.CanopyWave = 15;
            d["Ribs · Flow into the ceiling"] = P;

            P = baseFn("Pelvatra - Warm Timber");
            P.RibPattern = 1; P.RibAmp = 16; P.RibSize = 2.0; P.RibAngle = 30;
            P.Bench = true; P.BenchHeight = 45; P.BenchDepth = 55; P.BenchBlend = 80; P.BenchUndercut = true;
            P.Canopy = true; P.CanopyDepth = 80; P.CanopyBlend = 110;
            d["Ribs · Wrap: bench + ceiling"] = P;

            P = baseFn("Pelvatra - White Composite");
            P.RibPattern = 3; P.RibAmp = 12; P.RibSize = 0.7;
            P.RibCU = 50; P.RibCV = 50; P.RibExtent = 5;
            d["Ribs · Ocean ripples"] = P;

            P = baseFn("Pelvatra - White Composite");
            P.Direction = FinDirection.Horizontal; P.Width = 2.5; P.Spacing = 2.5; P.Depth = 5;
            P.RibPattern = 1; P.RibAmp = 30; P.RibSize = 2.6; P.RibAngle = 70; P.RibEdge = 1;
            P.RibPattern2 = 2; P.RibAmp2 = 10; P.RibSize2 = 1.3;
            d["Ribs · Horizontal wave bands"] = P;

            P = baseFn("Pelvatra - Warm Timber");
            P.Width = 1.8; P.Spacing = 4.0; P.Depth = 8;
            P.RibPattern = 6; P.RibAmp = 45; P.RibSize = 1.4; P.RibSeed = 7; P.RibRandom = 15;
            P.Height = new MotionCurve(true, 0, 1.4, 0.2, 2.6, 0.45, 1.9, 0.7, 2.9, 1, 1.2); // parametric dune topography
            d["Ribs · Sculpted dunes (free outline)"] = P;

            P = baseFn("Pelvatra - Brass");
            P.RibPattern = 5; P.RibAmp = 12; P.RibSize = 0.9; P.RibCount = 3; P.RibSwirl = 25;
            P.RibCU = 50; P.RibCV = 50; P.RibExtent = 4;
            d["Ribs · Spiral vortex"] = P;

            P = baseFn("Pelvatra - White Composite");
            P.RibPattern = 7; P.RibAmp = 25; P.RibSize = 1.6; P.RibCount = 9; P.RibSeed = 3; P.RibEdge = 2;
            d["Ribs · Bubbles"] = P;

            P = baseFn("Pelvatra - Warm Timber");
            P.RibPattern = 10; P.RibAmp = 30; P.RibSize = 1.6; P.RibCU = 50; P.RibCV = 45;
            P.RibEdge = 3; P.RibSteps = 8;
            d["Ribs · Terraced contours (topography)"] = P;

            P = baseFn("Pelvatra - GRC Stone");
            P.RibPattern = 11; P.RibAmp = 10; P.RibSize = 0.9; P.RibSeed = 5; P.RibEdge = 2;
            d["Ribs · Cells (Voronoi pillows)"] = P;

            P = baseFn("Pelvatra - Charcoal Metal");
            P.RibPattern = 9; P.RibAmp = 14; P.RibSize = 0.8; P.RibAngle = 60;
            d["Ribs · Canyon ridges"] = P;

            P = baseFn("Pelvatra - White Composite");
            P.RibPattern = 8; P.RibAmp = 10; P.RibSize = 0.8; P.RibCU = 50; P.RibCV = 50;
            d["Ribs · Interference waves"] = P;

            P = baseFn("Pelvatra - Bronze");
            P.RibPattern = 12; P.RibAmp = 8; P.RibSize = 0.45;
            d["Ribs · Fish scales"] = P;

            P = baseFn("Pelvatra - Warm Timber");
            P.RibPattern = 13; P.RibAmp = 9; P.RibSize = 0.5; P.RibAngle = 80; P.RibSeed = 11;
            d["Ribs · Sand ripples"] = P;

            P = baseFn("Pelvatra - Warm Timber");
            P.RibPattern = 1; P.RibAmp = 20; P.RibSize = 3.0; P.RibAngle = 0; P.RibAlternate = 45; P.RibRandom = 10;
            d["Ribs · Rhythm (two sizes + wave)"] = P;
        }
    }
}
