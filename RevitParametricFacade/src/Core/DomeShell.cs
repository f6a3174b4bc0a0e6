using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Turns the dome surface (DomeModel) into a thick, watertight shell: a U/V cell grid, an open/solid mask
    /// from the chosen opening pattern and portal arches, cleanup of the mask, and extrusion of the solid cells
    /// into triangles (outer skin, inner skin and side walls). Also builds glazing, an inner skin and the drum.
    /// </summary>
    public static partial class DomeShell
    {
        /// <summary>
        /// Upper bound on nu * nv that Grid shrinks toward. The shrink stops at 24 columns by 12
        /// rows, which is far below this bound, so the bound always holds after Grid.
        /// </summary>
        public const int MaxCells = 5000;
        // Baseline access point (U fraction) kept off the seam.
        public const double Front = 0.875;

        /// <summary>
        /// A lattice ring has four sides of Side points, 20 in all, and the hole polygon matches it
        /// point for point.
        /// </summary>
        private const int Side = 5;          // points per lattice panel side

        /// <summary>True when the dome differs from a plain closed surface of revolution (polygon plan, ellipse,
        /// lobes, twist, lean, pleats, openings, a fixed grid, a double skin or arches).</summary>
        public static bool IsSculpted(DomeParameters p)
        {
            return p.Sides >= 3 || Math.Abs(p.Ellipse - 1) > 0.001 ||
                   (p.Lobes > 0 && p.LobeDepth != 0) || Math.Abs(p.ShellTwist) > 0.001 || Math.Abs(p.Lean) > 0.001 ||
                   (p.Pleats > 0 && p.PleatDepth != 0) ||
                   p.Openings != DomeOpening.None || p.GridU > 0 || p.GridV > 0 || p.DoubleSkin ||
                   p.Arches > 0;
        }

        // Grid budget: enough cells per opening, pleat, lobe and arch, rounded to a multiple of the pattern's
        // repeat, then shrunk until the cell count fits MaxCells.
        public static void Grid(DomeParameters p, out int nu, out int nv)
        {
            // Counts below 1 are treated as 1, so the per-opening products and the divisor stay
            // positive.
            int oc = Math.Max(1, p.OpenCount);
            int orows = Math.Max(1, p.OpenRows);
            if (p.GridU > 0) nu = Math.Max(3, p.GridU);
            else
            {
                // At least 48 columns, and 8 per plan side for polygon plans, so 8 sides give 64.
                int need = Math.Max(48, p.Sides >= 3 ? p.Sides * 8 : 0);
                bool dense = p.Openings == DomeOpening.Cellular || p.Openings == DomeOpening.OrganicCells ||
                             p.Openings == DomeOpening.Branching || p.Openings == DomeOpening.Stars ||
                             p.Openings == DomeOpening.Diamonds || p.Openings == DomeOpening.Circles ||
                             p.Openings == DomeOpening.Gradient || p.Openings == DomeOpening.Triangles ||
                             p.Openings == DomeOpening.Scales;
                // Openings raise the budget to 10, 8 or 6 columns per opening. Slits, petals and
                // the skylight get 10, seeded and hole patterns 8, the rest 6.
                if (p.Openings != DomeOpening.None)
                    need = Math.Max(need, oc * (
                        p.Openings == DomeOpening.RadialSlits || p.Openings == DomeOpening.Petals ||
                        p.Openings == DomeOpening.CrownFlower || p.Openings == DomeOpening.Skylight ? 10 :
                        dense ? 8 : 6));
                if (p.Pleats > 0) need = Math.Max(need, p.Pleats * 4);
                if (p.Lobes > 0) need = Math.Max(need, p.Lobes * 8);
                if (p.Arches > 0) need = Math.Max(need, p.Arches * 14);
                // nu is rounded up to a multiple of the repeat (opening count, plan sides or twice
                // the pleats), so each repeat spans whole columns. For example, 7 radial slits
                // need 70 and give 70, and 5 sides needing 48 give 50.
                int div = p.Openings != DomeOpening.None ? oc : (p.Sides >= 3 ? p.Sides :
                          (p.Pleats > 0 ? p.Pleats * 2 : 1));
                div = Math.Max(1, div);
                nu = div * (int)Math.Ceiling((double)need / div);
                // The 216 cap is applied after the rounding.
                nu = Math.Min(nu, 216);
            }
            if (p.GridV > 0) nv = Math.Max(2, p.GridV);
            else
            {
                // Default 28 rows. Other opening patterns, apart from the two slit types, need 8
                // per opening row, rings at least 40 and arches at least 32, all capped at 72.
                nv = 28;   // meridian cells
                if (p.Openings != DomeOpening.None &&
                    p.Openings != DomeOpening.RadialSlits && p.Openings != DomeOpening.SpiralSlits)
                    nv = Math.Max(nv, orows * 8);
                if (p.Openings == DomeOpening.Rings || p.Openings == DomeOpening.RingBand)
                    nv = Math.Max(nv, 40);
                if (p.Arches > 0) nv = Math.Max(nv, 32);
                nv = Math.Min(nv, 72);
            }
            // Each step cuts 15 percent from columns while nu > 2 * nv, otherwise from rows, down
            // to 24 and 12. For example, 216 x 72 (15552 cells) ends at 94 x 51 (4794).
            while (nu * nv > MaxCells && (nu > 24 || nv > 12))
            {
                if (nu > 2 * nv) nu = Math.Max(24, (int)(nu * 0.85));
                else nv = Math.Max(12, (int)(nv * 0.85));
            }
        }

        /// <summary>
        /// Wraps negatives too: Frac(-0.25) is 0.75, so u positions stay valid across the seam.
        /// </summary>
        private static double Frac(double x) { return x - Math.Floor(x); }

        private static double Hash(int a, int b, int s)
        {
            // Overflow is part of the mixing, so the arithmetic must stay unchecked.
            unchecked
            {
                int h = a * 374761393 + b * 668265263 + s * 2147483647;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                h = h ^ (int)((uint)h >> 16);
                // The low 24 bits give a value in [0, 1) that depends only on (a, b, s), so a seed
                // always reproduces the same pattern.
                return (h & 0xFFFFFF) / 16777216.0;
            }
        }

        // Arc length of the dome meridian from the base to the top, sampled in 40 steps.
        public static double MeridianLength(DomeParameters p)
        {
            // Sampled along the u = 0 meridian only. The 0.1 floor keeps later divisions by this
            // length finite.
            double top = DomeModel.TopT(p);
            double len = 0; P3 o = DomeModel.Base(p, 0, 0);
            for (int i = 1; i <= 40; i++)
            {
                P3 b = DomeModel.Base(p, top * i / 40.0, 0);
                len += (b - o).Len; o = b;
            }
            return Math.Max(0.1, len);
        }

        /// <summary>Surface lengths the closing lines are measured along: one hoop at the base radius and the
        /// meridian.</summary>
        public static void CloseSurface(DomeParameters p, out double around, out double up)
        {
            // The hoop uses the base radius, not the radius at each height.
            around = Math.PI * 2 * Math.Max(0.1, p.Radius);
            up = MeridianLength(p);
        }

        private static ClosingLines.Field CloseField(DomeParameters p, out double around, out double up)
        {
            CloseSurface(p, out around, out up);
            // Null means no closing lines, and callers then use a factor of 1.
            if (!p.CloseOn) return null;
            return ClosingLines.Prepare(p.CloseLines, around, up);
        }

        /// <summary>Solid mask: solid[i, j] per column i (U) and row j (V). A cell is open where the opening
        /// pattern or a portal arch cuts it; closing lines scale the opening size and close it when too small.</summary>
        public static bool[,] Mask(DomeParameters p, int nu, int nv)
        {
            var solid = new bool[nu, nv];
            double top = DomeModel.TopT(p), R = Math.Max(0.1, p.Radius);
            // meridian length, sampled in 40 steps
            double L = 0; { P3 prev = DomeModel.Base(p, 0, 0); for (int i = 1; i <= 40; i++) { P3 q = DomeModel.Base(p, top * i / 40.0, 0); L += (q - prev).Len; prev = q; } }
            L = Math.Max(0.1, L);
            int N = Math.Max(1, p.OpenCount), rows = Math.Max(1, p.OpenRows);
            double S = Math.Max(0.02, Math.Min(0.98, p.OpenSize));
            // a1 stays at least 0.01 above a0, so the band height that is later divided by is
            // never zero.
            double a0 = Math.Max(0, Math.Min(1, p.OpenFrom)), a1 = Math.Max(a0 + 0.01, Math.Min(1, p.OpenTo));
            var close = CloseField(p, out double cArc, out double cTop);
            for (int i = 0; i < nu; i++)
            {
                for (int j = 0; j < nv; j++)
                {
                    // Each cell is tested at its centre.
                    double u = (i + .5) / nu, t = (j + .5) / nv;
                    double closeK = close != null ? close.Factor(u * cArc, t * cTop) : 1;
                    double Sc = S * closeK;                                                 // closeK==1 -> bit identical
                    // With closing lines, a scaled size under 0.04 closes the cell before the
                    // pattern runs. Without them the pattern sees the unscaled S. The last three
                    // arguments are one column's width in opening repeats, and the column width
                    // and row height in metres at this latitude.
                    bool open = (close == null || Sc >= 0.04) &&
                                Open(p, u, t, top, R, L, N, rows, close != null ? Sc : S, a0, a1,
                                     (double)N / nu, 2 * Math.PI * Math.Max(0.05, DomeModel.R(p, t * top)) / nu,
                                     L / nv);
                    // A portal arch opens a cell even where the pattern leaves it solid.
                    solid[i, j] = !open && !Arch(p, u, t);
                }
            }
            return solid;
        }

        /// <summary>How much of the shell at (u,t) the openings remove, 0-1 (0 when none). Lattice patterns
        /// report their driven opening size inside the band; all other patterns run the same per-cell test as the
        /// mask on a 96 x 48 reference grid.</summary>
        public static double OpenShare(DomeParameters p, double u, double t)
        {
            // Any exception reports 0 openness instead of propagating.
            try
            {
                if (p == null || p.Openings == DomeOpening.None) return 0;
                double top = DomeModel.TopT(p), R = Math.Max(0.1, p.Radius), L = DomeShell.MeridianLength(p);
                int N = Math.Max(1, p.OpenCount), rows = Math.Max(1, p.OpenRows);
                // A fixed reference grid keeps the answer independent of the grid actually built.
                int nu = 96, nv = 48;
                double S = Math.Max(0.02, Math.Min(0.98, p.OpenSize));
                double a0 = Math.Max(0, Math.Min(1, p.OpenFrom)), a1 = Math.Max(a0 + 0.01, Math.Min(1, p.OpenTo));
                // Lattice patterns return here, so arches are not tested for them. The driven size
                // is capped at 1 and is 0 outside the band.
                if (IsLattice(p.Openings))
                    return t < a0 || t > a1 ? 0 : Math.Min(1, S * (p.OpenDriver > 0 ? Drive(p, Frac(u), t, top, L) : 1));
                if (Open(p, u, t, top, R, L, N, rows, S, a0, a1, (double)N / nu, 2 * Math.PI * Math.Max(0.05, DomeModel.R(p, t * top)) / nu, L / nv))
                    return 1;
                return Arch(p, u, t) ? 1 : 0;
            }
            catch { return 0; }
        }

        // Portal arches cut into the base of the shell, centred on the front and repeated p.Arches times around:
        // an elliptical outline of width ArchWidth (fraction of one repeat) and height ArchHeight.
        private static bool Arch(DomeParameters p, double u, double t)
        {
            if (p.Arches <= 0) return false;
            double aw = Math.Max(0.05, Math.Min(0.95, p.ArchWidth));
            double ah = Math.Max(0.02, Math.Min(0.95, p.ArchHeight));
            // d is the offset from the nearest arch centre in half-widths, since Frac(x + 0.5) -
            // 0.5 folds into [-0.5, 0.5) of a repeat. For example, 4 arches of width 0.5 span u =
            // 0.8125 to 0.9375 around the front at 0.875.
            double d = (Frac((u - Front) * p.Arches + 0.5) - 0.5) / (aw / 2);
            // Half ellipse: full height ah at the centre, falling to 0 at the sides.
            return Math.Abs(d) < 1 && t < ah * Math.Sqrt(1 - d * d);
        }

        // Openness driver: 1 height, 2 inverse height, 3 attractor point (AttU/AttT, falling off over AttReach),
        // 4 azimuth, 5 seeded noise, 6 wave. The coefficient maps into OpenMin..OpenMax; 0 leaves openings undriven.
        public static double Drive(DomeParameters p, double u, double t, double top, double L)
        {
            if (p.OpenDriver <= 0) return 1;
            double f;
            switch (p.OpenDriver)
            {
                case 1: f = t; break;
                case 2: f = 1 - t; break;
                // The angular distance wraps the shorter way round the seam. It becomes an arc at
                // the radius midway between the point and the attractor height.
                case 3: { double d = Math.Abs(u - Frac(p.AttU)); d = Math.Min(d, 1 - d);
                          double arc = Math.Max(0.05, DomeModel.R(p, Math.Max(0, Math.Min(1, (t + p.AttT) / 2)) * top)) * d * Math.PI * 2;
                          double y = (t - p.AttT) * L, reach = Math.Max(0.05, p.AttReach) * L;
                          double dd = Math.Sqrt(arc * arc + y * y) / reach;
                          // Cosine falloff: 1 at the attractor, 0.5 at half the reach, 0 at and
                          // beyond the reach.
                          f = dd >= 1 ? 0 : 0.5 + 0.5 * Math.Cos(Math.PI * dd); break; }
                // Peaks at u = 0.75, lowest at u = 0.25.
                case 4: f = 0.5 + 0.5 * Math.Cos(Math.PI * 2 * (u - 0.75)); break;
                // u and t are rounded to 1e-5 before hashing, so equal positions give equal noise.
                // The seed offset keeps this noise apart from the cell seeds.
                case 5: f = Hash((int)Math.Round(u * 100000), (int)Math.Round(t * 100000), p.Seed + 31); break;
                case 6: f = 0.5 + 0.5 * Math.Sin(Math.PI * 2 * (u * Math.Max(0.5, p.OpenFreq) + t * 1.5)); break;
                default: f = 1; break;
            }
            if (p.OpenInvert) f = 1 - f;
            // Both limits are clamped to 0..1.5 but not ordered, so OpenMin above OpenMax reverses
            // the driver. For example, OpenMin 0.2, OpenMax 1.2 and f 0.5 give 0.7.
            double lo = Math.Max(0, Math.Min(1.5, p.OpenMin)), hi = Math.Max(0, Math.Min(1.5, p.OpenMax));
            return lo + (hi - lo) * Math.Max(0, Math.Min(1, f));
        }

        private static bool Open(DomeParameters p, double u, double t, double top, double R, double L,
                                 int N, int rows, double S, double a0, double a1, double cellFrac,
                                 double pw, double ph)
        {
            if (p.Openings == DomeOpening.None) return false;
            // skylight: one elliptical opening per access point, centred in the band
            if (p.Openings == DomeOpening.Skylight)
            {
                // The skylight is tested before the band check, so an ellipse centred in the band
                // can reach beyond it.
                double frac = (a0 + a1) / 2;
                for (int k = 0; k < N; k++)
                {
                    // Opening centres sit at the front plus OpenTurns, spaced 1/N of a turn apart.
                    double c = Frac(Front + p.OpenTurns + (double)k / N);
                    double dist = Math.Abs(u - c); dist = Math.Min(dist, 1 - dist);
                    double arc = Math.Max(0.05, DomeModel.R(p, t * top)) * dist * Math.PI * 2;
                    double y = (t - frac) * L;
                    // rx scales with 1/sqrt(N), so the summed ellipse area does not depend on N.
                    // For example, S 0.5, radius 10 and N 4 give semi-axes of 2.25 and about 1.69
                    // metres.
                    double rx = S * R * (N > 1 ? 0.9 / Math.Sqrt(N) : 0.9), ry = rx * 0.75;
                    if (arc * arc / (rx * rx) + y * y / (ry * ry) < 1) return true;
                }
                return false;
            }
            if (t < a0 || t > a1) return false;                                    // outside the opening band
            if (DomeShell.IsLattice(p.Openings)) return false;                     // lattice patterns are built as panels, not masked
            double vt = (t - a0) / (a1 - a0);
            // Driven openness: the size follows the driver; sizes under 0.04 close the opening.
            if (p.Openings != DomeOpening.Diamonds && p.Openings != DomeOpening.Circles && p.Openings != DomeOpening.Gradient &&
                p.Openings != DomeOpening.Triangles && p.Openings != DomeOpening.Stars && p.Openings != DomeOpening.Checker &&
                p.Openings != DomeOpening.Scales && p.OpenDriver > 0)   // lattice patterns take the driven size per cell
            {
                // S may pass 1 here, since the driver reaches 1.5. It is capped at 0.98 only after
                // the 0.04 close test.
                S *= Drive(p, Frac(u), t, top, L);
                if (S < 0.04) return false;
                S = Math.Min(0.98, S);
            }
            // slit and ring patterns are shifted so that one slit sits on the front
            if (p.Openings == DomeOpening.RadialSlits || p.Openings == DomeOpening.SpiralSlits || p.Openings == DomeOpening.Petals ||
                p.Openings == DomeOpening.CrownFlower || p.Openings == DomeOpening.Rings || p.Openings == DomeOpening.RingBand)
                u = Frac(u - Front + 0.5 / N);
            // d is the opening repeat in metres at this latitude.
            double d = 2 * Math.PI * Math.Max(0.05, DomeModel.R(p, t * top)) / N;
            double m = L * (a1 - a0) / rows;                                       // cell height along the meridian (band length / rows)
            switch (p.Openings)
            {
                case DomeOpening.RadialSlits:                                      // slits along the meridians
                {
                    // Slit width as a share of the repeat: 0.3 S at the band ends, S at mid-band.
                    double w = S * (0.3 + 0.7 * Math.Sqrt(Math.Sin(Math.PI * vt)));
                    return Math.Abs(Frac(u * N) - 0.5) < w / 2.0;
                }
                case DomeOpening.SpiralSlits:
                {
                    double w = S * (0.35 + 0.65 * Math.Sqrt(Math.Sin(Math.PI * vt)));
                    // The phase grows with height by OpenTurns / 4 of a full turn over the band.
                    return Math.Abs(Frac(u * N + p.OpenTurns * vt * N / 4.0) - 0.5) < w / 2.0;
                }
                case DomeOpening.Rings:                                            // horizontal bands with solid struts between them
                {
                    bool band = Math.Abs(Frac(vt * rows) - 0.5) < S / 2.0;
                    // A strut reaches at least 0.8 of a column on each side of the repeat
                    // boundary, so it covers at least one sampled column. For example, 8 openings
                    // on 64 columns give a threshold of 0.4: a strut of 0.2 repeat, or 1.6
                    // columns.
                    bool strut = Math.Abs(Frac(u * N) - 0.5) > Math.Min(0.42, 0.5 - 0.8 * cellFrac);
                    return band && !strut;
                }
                case DomeOpening.RingBand:                                         // one continuous band broken only by struts
                {
                    // The strut half-width is the largest of 0.06 repeat, 0.8 column and (1 - S) /
                    // 2.
                    bool strut = Math.Abs(Frac(u * N) - 0.5) > 0.5 - Math.Max(Math.Max(0.06, 0.8 * cellFrac), (1 - S) * 0.5);
                    return !strut;
                }
                case DomeOpening.Petals:                                           // petals widest at mid-band
                {
                    double w = S / 2.0 * Math.Pow(Math.Sin(Math.PI * vt), 0.8);
                    return Math.Abs(Frac(u * N) - 0.5) < w;
                }
                case DomeOpening.CrownFlower:                                      // petals widening toward the crown
                {
                    double w = S / 2.0 * Math.Pow(vt, 0.7);
                    return Math.Abs(Frac(u * N) - 0.5) < w;
                }
                case DomeOpening.Diamonds:                                         // running-bond diamond holes
                case DomeOpening.Circles:                                          // round holes, solid frame
                case DomeOpening.Gradient:                                         // circles growing downward
                case DomeOpening.Triangles:                                        // alternating triangles
                case DomeOpening.Stars:                                            // eight-point stars
                case DomeOpening.Checker:                                          // checkerboard of apertures
                case DomeOpening.Scales:                                           // scaled apertures
                {
                    double v = vt * rows;
                    int j = (int)Math.Floor(v);
                    double phase = p.Openings == DomeOpening.Checker ? 0.0 : (j % 2 == 1 ? 0.5 : 0.0);
                    int i = (int)Math.Floor(u * N + phase);
                    double lu = Frac(u * N + phase) - 0.5, lv = Frac(v) - 0.5;
                    double r0 = Math.Min(d, m), k = r0;           // isotropic cell metric
                    if (p.OpenDriver > 0)                         // driven size at the cell's own centre; a cell driven too small stays closed
                    {
                        double cu = Frac((i + 0.5 - phase) / N), ct = a0 + (j + 0.5) / rows * (a1 - a0);
                        S *= Drive(p, cu, ct, top, L);
                        if (S < 0.06) return false;
                        S = Math.Min(S, 1 - 1.7 * Math.Max(pw / d, ph / m));   // keep a frame of at least 1.7 grid cells
                        if (S < 0.06) return false;
                    }
                    else S = Math.Max(0.12, Math.Min(S, 1 - 1.7 * Math.Max(pw / d, ph / m)));
                    switch (p.Openings)
                    {
                        case DomeOpening.Diamonds: return Math.Abs(lu) + Math.Abs(lv) < S / 2;
                        case DomeOpening.Circles: return (lu * d / k) * (lu * d / k) + (lv * m / k) * (lv * m / k) < (S * S) / 4.0;     // round hole, solid frame
                        case DomeOpening.Gradient:
                        {
                            double Sg = S * (0.15 + 0.85 * vt);   // grows from the bottom of the band toward the top
                            return (lu * d / k) * (lu * d / k) + (lv * m / k) * (lv * m / k) < (Sg * Sg) / 4.0;
                        }
                        case DomeOpening.Triangles:
                        {
                            double sgn = (i + j) % 2 == 0 ? lv : -lv;   // apex up or down per cell
                            double half = S / 2;
                            return sgn > -half && Math.Abs(lu) < (half - sgn) / 2;
                        }
                        case DomeOpening.Stars:
                        {
                            double rr = Math.Sqrt((lu * d / k) * (lu * d / k) + (lv * m / k) * (lv * m / k));
                            double ang = Math.Atan2(lv * m / k, lu * d / k);
                            double rs = S / 2.0 * (0.7 + 0.42 * Math.Pow(Math.Abs(Math.Cos(4 * ang)), 2.5)); // eight points
                            return rr < rs;
                        }
                        case DomeOpening.Checker: return (i + j) % 2 == 0 && Math.Abs(lu) < S / 2 && Math.Abs(lv) < S / 2;
                        case DomeOpening.Scales: return (lu * d / k) * (lu * d / k) + (lv + 0.25) * (lv + 0.25) < (S * S) / 4.0 && lv > -0.25;
                        default: return false;
                    }
                }
                case DomeOpening.Branching:                                        // cells along the meridian, cross-braced
                {
                    double x = Frac(u * N);
                    double pad = (1 - S) * 0.16 + 0.03;                   // frame width fraction
                    // The frame is never thinner than 0.8 of a grid column or row, so it survives
                    // sampling.
                    double padU = Math.Max(pad, 0.8 * pw / d), padV = Math.Max(pad, 0.8 * ph / m);
                    bool radial = Math.Min(x, 1 - x) < padU;
                    // V-shaped braces rise one row from the middle of each repeat to its edges.
                    bool circuit = Math.Abs(Frac(vt * rows - 2 * Math.Abs(x - 0.5)) - 0.5) > 0.5 - Math.Max(padU, padV);
                    return !(radial || circuit);
                }
                case DomeOpening.OrganicCells:                                     // seeded cells with rounded holes near each seed
                {
                    double x = u * N, y = vt * rows;
                    int ci = (int)Math.Floor(x), cj = (int)Math.Floor(y);
                    // d1 and d2 are the nearest and second-nearest seed distances in metres. The
                    // web lies where they are nearly equal.
                    double d1 = 1e9, d2 = 1e9;
                    for (int di = -1; di <= 1; di++)
                        for (int dj = -1; dj <= 1; dj++)
                        {
                            int i2 = ci + di, j2 = cj + dj;
                            int wi = ((i2 % N) + N) % N;                           // wraps hash in lockstep with the u wrap
                            // Seeds lie within the inner 70 percent of their cell.
                            double sx = i2 + 0.15 + 0.7 * Hash(wi, j2, p.Seed);
                            double sy = j2 + 0.15 + 0.7 * Hash(wi, j2, p.Seed + 7);
                            double dx = (x - sx) * d, dy = (y - sy) * m;
                            double nd = Math.Sqrt(dx * dx + dy * dy);
                            if (nd < d1) { d2 = d1; d1 = nd; }
                            else if (nd < d2) d2 = nd;
                        }
                    double r0 = Math.Min(d, m);
                    double webW = Math.Max((1 - S) * r0 * 0.3, 1.1 * Math.Max(pw, ph));
                    // A cell is open where it is clear of the web and within 0.25 to 0.65 of the
                    // shorter cell side from its seed.
                    return d2 - d1 > webW && d1 < r0 * (0.25 + 0.4 * S);
                }
                case DomeOpening.Cellular:                                         // seeded web cells
                {
                    double x = u * N, y = vt * rows;                               // cell space: 1 unit per default pitch
                    int ci = (int)Math.Floor(x), cj = (int)Math.Floor(y);
                    double d1 = 1e9, d2 = 1e9;
                    for (int di = -1; di <= 1; di++)
                        for (int dj = -1; dj <= 1; dj++)
                        {
                            int i2 = ci + di, j2 = cj + dj;
                            int wi = ((i2 % N) + N) % N;                           // wraps hash in lockstep with the u wrap
                            double sx = i2 + 0.15 + 0.7 * Hash(wi, j2, p.Seed);   // seeded growth point, bounded inside its cell
                            double sy = j2 + 0.15 + 0.7 * Hash(wi, j2, p.Seed + 7);
                            double dx = (x - sx) * d, dy = (y - sy) * m;           // isotropic distance
                            double nd = Math.Sqrt(dx * dx + dy * dy);
                            if (nd < d1) { d2 = d1; d1 = nd; }
                            else if (nd < d2) d2 = nd;
                        }
                    double r0 = Math.Min(d, m);
                    double width = Math.Max((1 - S) * r0 * 0.45, 1.1 * Math.Max(pw, ph));               // web thinner at large S, at least about one grid cell
                    return d2 - d1 > width;                                        // equidistant between two seeds = solid web
                }
                default: return false;
            }
        }

        // Fills diagonal-only contacts (checkerboard pairs) so every solid piece is edge-connected, and closes the
        // top row completely when the dome reaches its apex and that row is partly solid.
        private static void Clean(bool[,] m, int nu, int nv, bool apex)
        {
            // Filling one contact can create another, so the sweep repeats, at most six times.
            for (int pass = 0; pass < 6; pass++)
            {
                bool changed = false;
                for (int i = 0; i < nu; i++)
                    for (int j = 0; j + 1 < nv; j++)
                    {
                        // Columns wrap across the seam, rows do not.
                        int ip = (i + 1) % nu;
                        bool a = m[i, j], b = m[ip, j], c = m[i, j + 1], d = m[ip, j + 1];
                        // The filled cell is always the lower-row cell of the open diagonal.
                        if (a && d && !b && !c) { m[ip, j] = true; changed = true; }
                        else if (b && c && !a && !d) { m[i, j] = true; changed = true; }
                    }
                if (!changed) break;
            }
            if (!apex) return;
            int topSolid = 0;
            for (int i = 0; i < nu; i++) if (m[i, nv - 1]) topSolid++;
            // A fully open top row stays open; only a partly solid one is closed.
            if (topSolid > 0 && topSolid < nu)
                for (int i = 0; i < nu; i++) m[i, nv - 1] = true;
        }

        /// <summary>Extrudes the solid cells of the mask into a shell between outward and outward - thickness,
        /// one part per connected piece.</summary>
        public static ShellMesh Mesh(DomeParameters p, bool[,] solid, int nu, int nv, double outward, double thickness, bool dropFloating)
        {
            var sm = new ShellMesh();
            double top = DomeModel.TopT(p);
            // Apex mode when the surface reaches t = 1: the top vertex row collapses to one point
            // per skin.
            bool apex = top >= 0.999;
            // Final works on a copy, so the caller's mask is left unchanged.
            var m = Final(solid, nu, nv, apex, dropFloating, out sm.Dropped);
            sm.Cells = nu * nv;
            double[,] U, T;
            Smooth(m, nu, nv, out U, out T);
            // There are nv + 1 vertex rows for nv cell rows. Every grid vertex gets an outer and
            // an inner copy, even one touching only open cells.
            var O = new int[nu, nv + 1];
            var I = new int[nu, nv + 1];
            for (int j = 0; j <= nv; j++)
            {
                if (apex && j == nv)
                {
                    // Offset straight up, not along DomeModel.Normal.
                    P3 pole = DomeModel.Base(p, 1, 0), up = new P3(0, 0, 1);   // one shared apex vertex per skin
                    int oi = sm.V.Count; sm.V.Add(pole + up * outward);
                    int ii = sm.V.Count; sm.V.Add(pole + up * (outward - thickness));
                    for (int i = 0; i < nu; i++) { O[i, j] = oi; I[i, j] = ii; }
                }
                else
                {
                    for (int i = 0; i < nu; i++)
                    {
                        // Smoothed grid coordinates map to an angle and to a fraction of TopT.
                        double u = Math.PI * 2 * U[i, j] / nu, t = top * T[i, j] / nv;
                        P3 b = DomeModel.Base(p, t, u), n = DomeModel.Normal(p, t, u);
                        O[i, j] = sm.V.Count; sm.V.Add(b + n * outward);
                        I[i, j] = sm.V.Count; sm.V.Add(b + n * (outward - thickness));
                    }
                }
            }
            // One mesh part per edge-connected piece.
            foreach (var piece in Pieces(m, nu, nv, apex))
            {
                var tris = new List<int[]>();
                foreach (var c in piece) Cell(p, sm, m, O, I, c[0], c[1], nu, nv, top, apex, tris);
                if (tris.Count > 0) { sm.Parts.Add(tris); sm.Triangles += tris.Count; }
            }
            // Open counts cells of the cleaned mask, after floating pieces are dropped.
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                    if (!m[i, j]) sm.Open++;
            sm.Final = m;
            sm.NU = nu;
            sm.NV = nv;
            return sm;
        }

        /// <summary>
        /// Cleans a copy of the mask. With dropFloating it clears every piece with no cell in the
        /// base row and adds its cell count to dropped.
        /// </summary>
        public static bool[,] Final(bool[,] solid, int nu, int nv, bool apex, bool dropFloating, out int dropped)
        {
            dropped = 0;
            var m = (bool[,])solid.Clone();
            DomeShell.Clean(m, nu, nv, apex);
            if (dropFloating)
            {
                var pieces = DomeShell.Pieces(m, nu, nv, apex);  // only pieces reaching the base row stay
                foreach (var P in pieces)
                {
                    bool ground = false;
                    foreach (var c in P) if (c[1] == 0) { ground = true; break; }
                    if (!ground) { foreach (var c in P) m[c[0], c[1]] = false; dropped += P.Count; }
                }
                return m;
            }
            return m;
        }

        private static List<List<int[]>> Pieces(bool[,] m, int nu, int nv, bool apex)
        {
            // Holds the piece id of each visited cell, -1 while unvisited.
            var seen = new int[nu, nv];
            for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++) seen[i, j] = -1;
            var pieces = new List<List<int[]>>();
            for (int start = 0; start < nu; start++)
                for (int j = 0; j < nv; j++)
                {
                    if (!m[start, j] || seen[start, j] >= 0) continue;
                    int id = pieces.Count;
                    var P = new List<int[]>();
                    var stack = new Stack<int[]>();
                    stack.Push(new[] { start, j }); seen[start, j] = id;
                    while (stack.Count > 0)
                    {
                        var c = stack.Pop();
                        P.Add(c);
                        // Four neighbours wrapping in u; row bounds are checked below.
                        var nb = new[] { new[] { (c[0] + 1) % nu, c[1] }, new[] { (c[0] + nu - 1) % nu, c[1] }, new[] { c[0], c[1] - 1 }, new[] { c[0], c[1] + 1 } };
                        foreach (var nx in nb)
                            if (nx[1] >= 0 && nx[1] < nv && m[nx[0], nx[1]] && seen[nx[0], nx[1]] < 0) { seen[nx[0], nx[1]] = id; stack.Push(nx); }
                        if (apex && c[1] == nv - 1)  // the apex joins every cell of the top row
                            for (int i2 = 0; i2 < nu; i2++)
                                if (m[i2, nv - 1] && seen[i2, nv - 1] < 0) { seen[i2, nv - 1] = id; stack.Push(new[] { i2, nv - 1 }); }
                    }
                    pieces.Add(P);
                }
            return pieces;
        }

        // Grid smoothing: vertices on a straight run of the solid/open boundary (exactly two boundary edges
        // meeting) relax toward the mean of their two boundary neighbours, four passes at half strength, so the
        // stair-stepped outline of an opening becomes smoother. U wraps around the seam; T stays inside the grid.
        public static void Smooth(bool[,] m, int nu, int nv, out double[,] U, out double[,] T)
        {
            U = new double[nu, nv + 1];
            T = new double[nu, nv + 1];
            for (int i = 0; i < nu; i++)
                for (int j = 0; j <= nv; j++) { U[i, j] = i; T[i, j] = j; }
            // Cells outside the rows count as open; columns wrap.
            Func<int, int, bool> at = (ci, cj) => cj >= 0 && cj < nv && m[((ci % nu) + nu) % nu, cj];
            var links = new List<int>[nu, nv + 1];
            // Only interior vertex rows move; the base and top rows stay on the grid.
            for (int i = 0; i < nu; i++)
                for (int j = 1; j < nv; j++)
                {
                    var k = new List<int>(2);
                    // Each edge from vertex (i, j) that separates a solid cell from an open one
                    // links to the vertex at its far end: left, right, down, up.
                    if (at(i - 1, j - 1) != at(i - 1, j)) k.Add(Key(i - 1, j, nu));
                    if (at(i, j - 1) != at(i, j)) k.Add(Key(i + 1, j, nu));
                    if (at(i - 1, j - 1) != at(i, j - 1)) k.Add(Key(i, j - 1, nu));
                    if (at(i - 1, j) != at(i, j)) k.Add(Key(i, j + 1, nu));
                    // Exactly two links means the outline passes through once, straight or
                    // turning. Vertices where four boundary edges meet stay fixed.
                    links[i, j] = k.Count == 2 ? k : null;
                }
            for (int pass = 0; pass < 4; pass++)
            {
                var U2 = (double[,])U.Clone();
                var T2 = (double[,])T.Clone();
                for (int i = 0; i < nu; i++)
                    for (int j = 1; j < nv; j++)
                    {
                        var k = links[i, j];
                        if (k == null) continue;
                        double du = 0, dt = 0;
                        foreach (int key in k)
                        {
                            int ki = key % nu, kj = key / nu;
                            // Takes the shorter way round the seam.
                            double d = U[ki, kj] - U[i, j];
                            if (d > nu / 2.0) d -= nu;
                            if (d < -nu / 2.0) d += nu;
                            du += d;
                            dt += T[ki, kj] - T[i, j];
                        }
                        // Moves half way toward the mean of the two neighbours, reading only the
                        // previous pass.
                        U2[i, j] = U[i, j] + 0.5 * (du / 2);
                        T2[i, j] = T[i, j] + 0.5 * (dt / 2);
                        // Stays at least 0.3 of a row from the base and top rows.
                        if (T2[i, j] < 0.3) T2[i, j] = 0.3;
                        if (T2[i, j] > nv - 0.3) T2[i, j] = nv - 0.3;
                    }
                U = U2;
                T = T2;
            }
        }

        /// <summary>
        /// Decoded by key % nu and key / nu. This works because i is wrapped and j stays within
        /// 0..nv.
        /// </summary>
        private static int Key(int i, int j, int nu) { return j * nu + ((i % nu) + nu) % nu; }
        private static void Cell(DomeParameters p, ShellMesh sm, bool[,] m, int[,] O, int[,] I, int i, int j, int nu, int nv, double top, bool apex, List<int[]> tris)
        {
            int ip = (i + 1) % nu;
            // The inner skin uses reversed winding, so the two skins face opposite ways.
            int a = O[i, j], b = O[ip, j], c = O[ip, j + 1], d = O[i, j + 1];
            int a2 = I[i, j], b2 = I[ip, j], c2 = I[ip, j + 1], d2 = I[i, j + 1];
            tris.Add(new[] { a, b, c });
            // At the apex c and d are the same vertex, so the quad collapses to one triangle.
            if (c != d) tris.Add(new[] { a, c, d });
            tris.Add(new[] { a2, c2, b2 });
            if (c2 != d2) tris.Add(new[] { a2, d2, c2 });
            bool leftSolid = m[(i + nu - 1) % nu, j], rightSolid = m[ip, j];
            bool belowSolid = j > 0 && m[i, j - 1];
            bool aboveSolid = j + 1 < nv ? m[i, j + 1] : apex;   // above the top row the apex keeps the shell closed
            // A wall closes every edge whose neighbour is open or off the grid, including the base
            // row's bottom edge.
            if (!belowSolid) Wall(tris, a, b, a2, b2);
            if (!rightSolid) Wall(tris, b, c, b2, c2);
            if (!aboveSolid && c != d) Wall(tris, c, d, c2, d2);
            if (!leftSolid) Wall(tris, d, a, d2, a2);
        }

        // Side wall between an outer edge p-q and its inner twin pi-qi; skipped on collapsed edges.
        private static void Wall(List<int[]> tris, int p, int q, int pi, int qi)
        {
            if (p != q) { tris.Add(new[] { q, p, pi }); tris.Add(new[] { q, pi, qi }); }
        }

        private static void Tri(ShellMesh sm, List<int[]> tris, int a, int b, int c, P3 want)
        {
            P3 p = sm.V[a], q = sm.V[b], r = sm.V[c];
            P3 e1 = q - p, e2 = r - p;
            P3 nrm = new P3(e1.Y * e2.Z - e1.Z * e2.Y, e1.Z * e2.X - e1.X * e2.Z, e1.X * e2.Y - e1.Y * e2.X);
            // Degenerate triangles are dropped. Otherwise the winding is flipped when the normal
            // points away from want.
            if (nrm.Len < 1e-12) return;
            tris.Add(nrm.X * want.X + nrm.Y * want.Y + nrm.Z * want.Z < 0 ? new[] { a, c, b } : new[] { a, b, c });
        }

        // Drum under the shell: a ring of boxes from the ground (z = 0) up to the dome's base curve, one shell
        // thickness deep, each face oriented outward.
        public static ShellMesh Drum(DomeParameters p, int nu)
        {
            var sm = new ShellMesh();
            // A drum value of 0.01 or less yields an empty mesh. Otherwise the drum's depth comes
            // from Shell alone.
            if (p.Drum <= 0.01) return sm;
            double T = Math.Max(0.05, p.Shell);
            // Per column: 0 on the ground, 1 on the base curve, 2 and 3 those two points moved
            // inward by T, in reverse order.
            int nuD = Math.Max(24, nu);
            for (int i = 0; i < nuD; i++)
            {
                double u = Math.PI * 2 * i / nuD;
                P3 q = DomeModel.Base(p, 0, u), n = DomeModel.Normal(p, 0, u);
                P3 od = new P3(n.X, n.Y, 0).Unit;                    // outward radially
                P3 qxy = new P3(q.X, q.Y, 0);
                sm.V.Add(qxy);           sm.V.Add(q);
                sm.V.Add(q - od * T);    sm.V.Add(qxy - od * T);
            }
            var tris = new List<int[]>();
            for (int i = 0; i < nuD; i++)
            {
                int p0 = 4 * i, p1 = 4 * ((i + 1) % nuD);
                P3 qm = (sm.V[p0] + sm.V[p1]) * 0.5;
                P3 mrad = new P3(qm.X, qm.Y, 0);
                // Outer, inner, top and bottom faces, each oriented by the wanted direction rather
                // than by vertex order.
                Quad(sm, tris, p0, p1, p1 + 1, p0 + 1, mrad);
                Quad(sm, tris, p0 + 3, p1 + 3, p1 + 2, p0 + 2, mrad * -1);
                Quad(sm, tris, p0 + 1, p1 + 1, p1 + 2, p0 + 2, new P3(0, 0, 1));
                Quad(sm, tris, p0, p1, p1 + 3, p0 + 3, new P3(0, 0, -1));
            }
            sm.Parts.Add(tris); sm.Triangles = tris.Count;
            return sm;
        }

        private static void Quad(ShellMesh sm, List<int[]> tris, int a, int b, int c, int d, P3 want)
        {
            Tri(sm, tris, a, b, c, want); Tri(sm, tris, a, c, d, want);
        }

        /// <summary>Builds the shell, the optional glazing and the optional inner skin.</summary>
        public static void Build(DomeParameters p, out ShellMesh shell, out ShellMesh glass, out ShellMesh inner)
        {
            int nu, nv; Grid(p, out nu, out nv);
            var mask = Mask(p, nu, nv);
            glass = null; inner = null;
            if (IsLattice(p.Openings))
            {
                // The band rows are cleared from the mask, and the lattice panels fill them.
                int j0, j1; Band(p, nv, out j0, out j1);
                for (int i = 0; i < nu; i++)
                    for (int j = j0; j < j1; j++) mask[i, j] = false;   // the band is the latticed part; the mesh stops at its edges
                // Floating pieces are kept here, unlike in the masked path.
                shell = Mesh(p, mask, nu, nv, 0, Math.Max(0.02, p.Shell), false);
                var cells = Lattice(p, (double)j0 / nv, (double)j1 / nv);
                AddPanels(p, shell, cells, 0, Math.Max(0.02, p.Shell));
                if (p.Glaze)
                {
                    glass = new ShellMesh();
                    // The glass sits mid-shell: with Shell 0.3 it spans -0.138 to -0.162.
                    AddGlass(p, glass, cells, -Math.Max(0.02, p.Shell) * 0.5 + 0.012, 0.024);
                    if (glass.Parts.Count == 0) glass = null;
                }
                if (!p.DoubleSkin) return;
                var solid = new bool[nu, nv];
                for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++) solid[i, j] = true;
                // The inner skin starts SkinGap (at least 0.1) inside the shell's inner face, with
                // half the shell's thickness clamped to 0.03..0.12. Shell 0.3 and gap 0.5 give
                // -0.8 to -0.92.
                inner = Mesh(p, solid, nu, nv, -Math.Max(0.02, p.Shell) - Math.Max(0.1, p.SkinGap),
                             Math.Min(0.12, Math.Max(0.03, p.Shell * 0.5)), false);
                return;
            }
            shell = Mesh(p, mask, nu, nv, 0, Math.Max(0.02, p.Shell), true);
            if (p.Glaze && shell.Open > 0)  // glazing only on a pierced dome
            {
                var gm = new bool[nu, nv];  // inverse of the final mask: the glass fills what stood open
                for (int a = 0; a < nu; a++) for (int b = 0; b < nv; b++) gm[a, b] = !shell.Final[a, b];
                glass = Mesh(p, gm, nu, nv, -Math.Max(0.02, p.Shell) * 0.5 + 0.012, 0.024, false);
            }
            if (!p.DoubleSkin) return;       // double skin: a closed offset mesh inside the shell
            var s2 = new bool[nu, nv];
            for (int a = 0; a < nu; a++) for (int b = 0; b < nv; b++) s2[a, b] = true;
            // Same inner skin as in the lattice path.
            inner = Mesh(p, s2, nu, nv, -Math.Max(0.02, p.Shell) - Math.Max(0.1, p.SkinGap),
                         Math.Min(0.12, Math.Max(0.03, p.Shell * 0.5)), false);
        }
    }
}
