using System;

namespace RevitParametricFacade.Core
{
    public static partial class OrganicModel
    {
        private const double ClearGap = 0.004;
        [ThreadStatic] private static double rotNow;
        public const int TriangleBudget = 9000;
        [ThreadStatic] private static double res;
        private static string sharedKey;
        private static OrganicResult shared;
        /// <summary>
        /// Thread-static fields start at zero on every thread, so an unset or non-positive value
        /// reads as 1.0.
        /// </summary>
        private static double Res { get { return res > 0 ? res : 1.0; } set { res = value; } }

        // true for the round families, whose surface is laid out in polar
        // coordinates around the centre
        private static bool Round(CanopyForm f)
        {
            return f == CanopyForm.Dome || f == CanopyForm.Conical
                || f == CanopyForm.Umbrella || f == CanopyForm.ConicalTensile;
        }

        /// <summary>
        /// Triangle wave of period 1: 0 at whole numbers, 1 at halves, so t = 0.25 or 1.75 both
        /// give 0.5.
        /// </summary>
        private static double Tri01(double t) { t -= Math.Floor(t); return 1.0 - Math.Abs(2.0 * t - 1.0); }

        // point on the roof surface at parametric (u, v) for the chosen form
        //   Pitched       : one slab, gentle slope one way
        //   Gable         : two slopes up to a single ridge
        //   Butterfly     : the same two slopes turned over, low rims, central gutter
        //   Curved        : a parabolic sweep to the far edge
        //   Arched        : one parabolic rise over the whole footprint
        //   BarrelVault   : a semicircular vault across the width
        //   Wave          : sine crests and troughs
        //   Folded        : triangular creases
        //   RidgeValley   : parallel ridges and valleys
        //   Hypar         : hyperbolic paraboloid, a saddle
        //   Pillow        : a grid of low bulges
        //   Origami       : irregular folded facets
        //   Shell         : one shell over the footprint
        //   MultiPeak     : a field of peaks
        //   Freeform      : a seeded irregular surface
        // u runs across the width, v along the depth.
        private static P3 ArchSurface(OrganicParameters p, double u, double v)
        {
            double w = p.Width, d = p.Depth, baseZ = p.Height, rise = p.Funnel;
            // Floored so at least half a crease spans the width; Wave at 0.5 is a single crest.
            double crease = Math.Max(0.5, p.Waves);
            double x = (u - 0.5) * w;
            double y = (v - 0.5) * d;
            if (p.Cover == CanopyCover.Fabric)
            {
                // with a fabric cover these forms pull the edges in towards
                // the middle of each side
                if (p.Form == CanopyForm.Hypar || p.Form == CanopyForm.MultiPeak)
                {
                    // Pinches each side most at its midpoint and leaves corners fixed: w = 20, u =
                    // 1, v = 0.5 gives x = 8.7 instead of 10.
                    x = (u - 0.5) * w * (1.0 - 0.13 * Math.Sin(Math.PI * v));
                    y = (v - 0.5) * d * (1.0 - 0.13 * Math.Sin(Math.PI * u));
                }
            }
            switch (p.Form)
            {
                case CanopyForm.Pitched:
                    return new P3(x, y, baseZ + rise * v);
                case CanopyForm.Gable:
                    return new P3(x, y, baseZ + rise * (1.0 - Math.Abs(2.0 * u - 1.0)));
                case CanopyForm.Butterfly:
                    return new P3(x, y, baseZ + rise * Math.Abs(2.0 * u - 1.0));
                case CanopyForm.Curved:
                    return new P3(x, y, baseZ + rise * (1.0 - (1.0 - v) * (1.0 - v)));
                case CanopyForm.Arched:
                    return new P3(x, y, baseZ + rise * (1.0 - (2.0 * u - 1.0) * (2.0 * u - 1.0)));
                case CanopyForm.BarrelVault:
                {
                    // semicircular section across the width, running along the depth
                    double theta = Math.PI * u;
                    // x runs from -w/2 at u = 0 to +w/2 at u = 1, and z starts at 0 on both edges
                    // rather than at baseZ; the crown height is floored at 0.05 so the vault never
                    // goes flat.
                    return new P3(((-1.0) * w * 0.5) * Math.Cos(theta), y,
                        Math.Max(0.05, baseZ + rise) * Math.Sin(theta));
                }
                case CanopyForm.Wave:
                    return new P3(x, y, baseZ + rise * 0.5 * (1.0 + Math.Sin(2.0 * Math.PI * crease * u)));
                case CanopyForm.Folded:
                    return new P3(x, y, baseZ + rise * Tri01(crease * u));
                case CanopyForm.RidgeValley:
                    return new P3(x, y, baseZ + rise * Math.Abs(Math.Sin(Math.PI * crease * u)));
                case CanopyForm.Hypar:
                    // Corners (0,0) and (1,1) rise to baseZ + rise and the other two drop to baseZ
                    // - rise, so part of the roof sits below baseZ.
                    return new P3(x, y, baseZ + rise * (2.0 * u - 1.0) * (2.0 * v - 1.0));
                case CanopyForm.Pillow:
                {
                    int cu = Math.Max(1, (int)Math.Round(crease));
                    // Scales the count along the depth by the aspect ratio so bulges stay near
                    // square, with the width floored at 1 to avoid dividing by zero: crease 3, d =
                    // 20, w = 10 gives cv = 6.
                    int cv = Math.Max(1, (int)Math.Round(crease * d / Math.Max(1.0, w)));
                    return new P3(x, y, baseZ + rise * Math.Abs(Math.Sin(Math.PI * cu * u)) * Math.Abs(Math.Sin(Math.PI * cv * v)));
                }
                case CanopyForm.Origami:
                    return new P3(x, y, baseZ + rise * Math.Abs(Tri01(crease * u) - Tri01(crease * 0.6 * v)));
                case CanopyForm.Shell:
                {
                    double a = 2.0 * u - 1.0, b = 2.0 * v - 1.0;
                    // 1 - a²b² is zero only at the corners, so the shell keeps full height along
                    // both centre lines.
                    return new P3(x, y, Math.Max(0.05, (baseZ + rise) * Math.Sqrt(Math.Max(0.0, 1.0 - a * a * b * b))));
                }
                case CanopyForm.MultiPeak:
                {
                    int cu = Math.Max(1, (int)Math.Round(crease));
                    int cv = Math.Max(1, (int)Math.Round(crease * d / Math.Max(1.0, w)));
                    double h = 0;
                    for (int i = 0; i < cu; i++)
                        for (int j = 0; j < cv; j++)
                        {
                            double cxp = (i + 0.5) / cu, cyp = (j + 0.5) / cv;
                            double du = (u - cxp) * cu, dv = (v - cyp) * cv;
                            double dist = Math.Sqrt(du * du + dv * dv);
                            // Peak radius 0.72 of a cell is more than half the one-cell spacing,
                            // so neighbouring peaks overlap, and Max keeps the taller one.
                            h = Math.Max(h, Math.Pow(Math.Max(0.0, 1.0 - dist / 0.72), 2.2));
                        }
                    return new P3(x, y, baseZ + rise * h);
                }
                case CanopyForm.Freeform:
                {
                    double a1 = Math.Sin(Math.PI * u) * Math.Sin(Math.PI * v);
                    double a2 = Math.Sin(7.225663103256523 * u + p.Seed) * Math.Cos(5.340707511102648 * v + 0.5 * p.Seed)
                              + 0.5 * Math.Sin(12.88052987971815 * (u + v) + p.Seed);
                    // a1 is zero on every edge, and a2 is scaled by a1 too, so the edges stay at
                    // baseZ whatever the seed.
                    return new P3(x, y, baseZ + rise * (0.6 * a1 + 0.4 * a2 * a1));
                }
                case CanopyForm.Dome:
                case CanopyForm.Conical:
                case CanopyForm.Umbrella:
                case CanopyForm.ConicalTensile:
                {
                    // elliptical polar surface: u goes round the centre,
                    // v runs out from the centre to the rim
                    double th = 2.0 * Math.PI * u;
                    double rx = w * 0.5 * v, ry = d * 0.5 * v;
                    double sag =
                        p.Form == CanopyForm.Dome ? (baseZ + rise * (1.0 - v * v))
                      : p.Form == CanopyForm.Conical ? (baseZ + rise * (1.0 - v))
                      : p.Form != CanopyForm.Umbrella ? (baseZ + rise * Math.Pow(1.0 - v, 2.6))
                      : (baseZ + rise * (1.0 - v) - 0.08 * rise * v
                         * (1.0 - Math.Cos(2.0 * Math.PI * Math.Max(4, p.Columns * 2) * u)) * 0.5);
                    return new P3(rx * Math.Cos(th), ry * Math.Sin(th), sag);
                }
                default:
                    return new P3(x, y, baseZ);
            }
        }

        // upward normal by central difference over the same parametric surface
        private static P3 SurfaceNormal(OrganicParameters p, double u, double v)
        {
            const double h = 0.001;
            // Clamping at the edges turns this into a one-sided difference; only the direction is
            // used.
            P3 du = ArchSurface(p, Math.Min(1.0, u + h), v) - ArchSurface(p, Math.Max(0.0, u - h), v);
            P3 dv = ArchSurface(p, u, Math.Min(1.0, v + h)) - ArchSurface(p, u, Math.Max(0.0, v - h));
            P3 n = Cross(du, dv);
            // At v = 0 on round forms every u maps to the centre, du vanishes, and this fallback
            // applies.
            if (n.Len < 1e-12) return new P3(0.0, 0.0, 1.0);
            n = n.Unit;
            // Flipped so the normal points up whichever way u and v run.
            if (n.Z < 0) n = n * -1.0;
            return n;
        }
    }
}
