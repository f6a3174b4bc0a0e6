using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static class DomeModel
    {
        /// <summary>
        /// Profile radius R at normalized height t (0 = base, 1 = top) for the dome
        /// described by p.
        /// </summary>
        public static double R(DomeParameters p, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            double A = p.Radius;
            switch (p.Profile)
            {
                // The lower bulge peaks at t = 0.275 at A(1+b), so A = 9 and b = 0.28 give 11.52.
                // It returns to A at t = 0.55, matching the upper branch at u = 0.
                case DomeProfile.Onion:
                    double b = p.Bulge;
                    if (t < .55) return A * (1 + b * Math.Sin(Math.PI * t / .55));
                    double u = (t - .55) / .45;
                    return A * Math.Pow(1 - u, 1.6) * (1 + .15 * Math.Sin(Math.PI * u));
                // Bulge is held at full strength from t = 0.7, while the sqrt factor closes the
                // profile to 0 at the top.
                case DomeProfile.Bulb: return A * (1 + p.Bulge * Math.Sin(Math.PI * Math.Min(1, t / .7))) * Math.Sqrt(Math.Max(0, 1 - t * t));
                // The arc is centred at r = -cz with radius A+cz. It passes through r = A at the
                // base and reaches r = 0 exactly at z = H. For example, A = 7 and H = 10 give cz =
                // 51/14 ≈ 3.64. The 1.05A floor keeps cz positive.
                case DomeProfile.PointedGothic:
                    // Fixed total height with centre at drum top; true pointed arc.
                    double H = Math.Max(p.Height, A * 1.05);
                    double cz = (H * H - A * A) / (2 * A), z = t * H;
                    return Math.Max(0, Math.Sqrt(Math.Max(0, (A + cz) * (A + cz) - z * z)) - cz);
                case DomeProfile.Parabolic: return A * Math.Sqrt(Math.Max(0, 1 - t));
                case DomeProfile.Saucer: return A * Math.Sqrt(Math.Max(0, 1 - t * t));
                // With c = 0.55A the result is r = A at t = 0 and r = 0 at t = 1. Th scales the
                // profile only; physical height still comes from H().
                case DomeProfile.Catenary:
                    // Inverted hanging catenary of height c*(cosh(A/c)-1), widest at the
                    // base and closing at the top.
                    double c = A * .55, Th = c * (Math.Cosh(A / c) - 1);
                    double zz = t * Th;
                    // Max(1, ...) keeps the Acosh argument in its domain when rounding drops it
                    // below 1.
                    return Math.Max(0, c * Acosh(Math.Max(1, Math.Cosh(A / c) - zz / c)));
                // The lower branch ends at A·sqrt(1-0.49) = A·sqrt(0.51), which is where the
                // smoothstep upper branch starts, so the curve is continuous at t = 0.55.
                case DomeProfile.PersianOgee:
                    if (t < .55) return A * Math.Sqrt(Math.Max(0, 1 - Math.Pow(t / .55 * .7, 2)));
                    double v = (t - .55) / .45; return A * Math.Sqrt(.51) * (1 - (3 * v * v - 2 * v * v * v));
                case DomeProfile.Stupa:
                    // The lower branch ends near 0.424A and the upper starts at 0.42A. The upper
                    // falls to 0.168A at t = 1, so this profile does not close on the axis.
                    return A * (t < .75 ? Math.Sqrt(Math.Max(0, 1 - Math.Pow(t / .75, 2) * .82))
                        : .42 * (1 - (t - .75) / .25 * .6));
                case DomeProfile.Conical: return A * (1 - t);
                case DomeProfile.Mughal:
                    if (t < .10) return A * .85;  // flat/near-vertical drum band
                    // Bulge 0.22 gives 0.31, so the profile peaks at 1.16A at dd = 0.45 and then
                    // smoothsteps down to 0.
                    double dd = (t - .10) / .90, bulge = .20 + p.Bulge * .5;
                    if (dd < .45) return A * (.85 + bulge * Math.Sin(Math.PI / 2 * dd / .45));
                    double e3 = (dd - .45) / .55;
                    return A * (.85 + bulge) * (1 - (3 * e3 * e3 - 2 * e3 * e3 * e3));
                case DomeProfile.Lotus:
                    return A * Math.Sqrt(Math.Max(0, 1 - t * t)) * (1 + .18 * Math.Sin(Math.PI * t) * (.6 + .4 * Math.Cos(6 * Math.PI * t)));
                case DomeProfile.Stepped:
                    // Six tiers. Each keeps its radius for the first 75% of the tier, then
                    // smoothsteps in to the next tier's radius over the last 25%.
                    int nSteps = 6;
                    double st = t * nSteps, step = Math.Min(nSteps - 1, Math.Floor(st)), sf = st - step;
                    double rs = sf < .75 ? 0 : (sf - .75) / .25;
                    rs = rs * rs * (3 - 2 * rs);
                    double pos = Math.Min(1, (step + rs) / nSteps);
                    double rr = A * Math.Sqrt(Math.Max(0, 1 - pos * pos));
                    // The top tier is replaced by an elliptical cap that starts at
                    // A·sqrt(1-(5/6)²) ≈ 0.553A.
                    if (step >= nSteps - 1)
                    {
                        double ft = Math.Min(1, sf);
                        rr = A * Math.Sqrt(1 - Math.Pow((nSteps - 1.0) / nSteps, 2)) * Math.Sqrt(Math.Max(0, 1 - ft * ft));
                    }
                    return rr;
                case DomeProfile.Concave: return A * Math.Pow(Math.Max(0, 1 - t), 1.8);
                case DomeProfile.Crowned:
                    // Both branches meet at t = 0.78, where sqrt(1-0.86) ≈ 0.374 matches the
                    // lantern factor.
                    if (t < .78) return A * Math.Sqrt(Math.Max(0, 1 - Math.Pow(t / .78, 2) * .86));
                    return A * .374 * Math.Sqrt(Math.Max(0, 1 - Math.Pow((t - .78) / .22, 2)));
                // At t = 0 the flare factor 1.16 cancels the divisor, so the base radius stays A.
                case DomeProfile.Flared: return A * (1 + .16 * Math.Pow(1 - t, 3)) * Math.Sqrt(Math.Max(0, 1 - t * t)) / 1.16;
                case DomeProfile.Lens: return A * Math.Pow(Math.Max(0, 1 - t * t), .75);
                default: return A * Math.Sqrt(Math.Max(0, 1 - t * t));
            }
        }
        /// <summary>
        /// x must be at least 1; below that the square root gives NaN.
        /// </summary>
        private static double Acosh(double x) { return Math.Log(x + Math.Sqrt(x * x - 1)); }

        /// <summary>Top normalized height: with an oculus, the first t (from 0.3 up) where
        /// R falls to the oculus radius; otherwise 1.</summary>
        public static double TopT(DomeParameters p)
        {
            // An Oculus of 0.001 or less means a closed top.
            if (p.Oculus <= .001) return 1;
            double cap = p.Oculus * p.Radius;
            // Scan for the crossing.
            for (double t = .30; t <= 1.0; t += .002) if (R(p, t) <= cap) return t;
            return 1;
        }

        /// <summary>Physical height above the drum.</summary>
        public static double H(DomeParameters p) { return p.Profile == DomeProfile.Hemisphere ? p.Radius : (p.Profile == DomeProfile.Saucer ? Math.Min(p.Height, p.Radius * .45) : p.Height); }

        // Plan factor scaling the radius at angle th: polygon sides -> cos(pi/n)/cos(d),
        // lobes -> 1 + depth*cos(k*th), pleats -> triangular wave fading toward the top.
        private static double Plan(DomeParameters p, double th, double t)
        {
            double f = 1.0;
            if (p.Sides >= 3)
            {
                double sp = 2 * Math.PI / p.Sides;
                // d is the angle from the middle of the current side, within ±sp/2.
                double d = th - sp * Math.Floor(th / sp) - sp / 2.0;
                // This gives 1 at the corners and cos(π/n) mid-side, so the profile radius is the
                // circumradius. For a hexagon the mid-side factor is 0.866. Sides, lobes and
                // pleats all multiply together.
                f *= Math.Cos(Math.PI / p.Sides) / Math.Cos(d);
            }
            if (p.Lobes > 0 && p.LobeDepth != 0) f *= 1 + p.LobeDepth * Math.Cos(p.Lobes * th);
            if (p.Pleats > 0 && p.PleatDepth != 0)
            {
                // Triangular pleat wave, fading toward the crown.
                double q = p.Pleats * th / (2 * Math.PI);
                // tri runs 1 to 0 to 1 across each pleat, so (2·tri-1) spans -1..1. The 0.35 power
                // zeroes it at t = 1.
                double tri = Math.Abs(2 * (q - Math.Floor(q)) - 1);
                f *= 1 + p.PleatDepth * (2 * tri - 1) * Math.Pow(Math.Max(0, 1 - t), 0.35);
            }
            return f;
        }

        /// <summary>Surface point for (t, th): profile radius times plan factor, turned by the
        /// shell twist, stretched by the ellipse factor, shifted by lean; z rises linearly above the drum.</summary>
        public static P3 Base(DomeParameters p, double t, double th)
        {
            double H = DomeModel.H(p);
            double r = R(p, t) * Plan(p, th, t);
            // The base is unturned and the top is turned by the full ShellTwist, so 45 degrees
            // gives 0.785 rad at the top. Twist is applied before the Y stretch.
            double th2 = th + p.ShellTwist * Math.PI / 180.0 * t;  // shell twist in degrees over the full height
            double e = p.Ellipse > .05 ? p.Ellipse : 1;  // oval axes: e>1 = longer in Y
            double x = r * Math.Cos(th2), y = r * Math.Sin(th2) * e;
            // Lean is zero at the base and reaches Lean·Radius at the top.
            x += p.Lean * p.Radius * t * t;
            return new P3(x, y, p.Drum + t * H);
        }
        public static P3 Surface(DomeParameters p, double t, double th, double outward)
        {
            P3 b = Base(p, t, th);
            // When outward is 0, the normal is not computed.
            return outward == 0 ? b : b + Normal(p, t, th) * outward;
        }
        /// <summary>Outward surface normal (matches Surface's orientation; tops up).</summary>
        public static P3 Normal(DomeParameters p, double t, double th)
        {
            double dt = .001;
            // Central differences with a step of 0.001. The step in t is clamped to 0..1, so
            // differences at the ends are one-sided.
            P3 du = Base(p, t, th + dt) - Base(p, t, th - dt);
            P3 dv = Base(p, Math.Min(1, t + dt), th) - Base(p, Math.Max(0, t - dt), th);
            // du × dv with th increasing counter-clockwise and t upward points away from the axis.
            P3 n = new P3(du.Y * dv.Z - du.Z * dv.Y, du.Z * dv.X - du.X * dv.Z, du.X * dv.Y - du.Y * dv.X);
            // At a closed apex du vanishes, so straight up is returned instead.
            return n.Len < 1e-9 ? new P3(0, 0, 1) : n.Unit;
        }
        /// <summary>Closed shell section (r, z) at th = 0: outer curve up, inner curve back
        /// down; r is clamped to r >= 0.</summary>
        public static List<double[]> ShellProfile(DomeParameters p, int n)
        {
            // n must be positive, because t divides by it.
            double tp = TopT(p), H = DomeModel.H(p);
            List<double[]> outer = new List<double[]>(), inner = new List<double[]>();
            for (int i = 0; i <= n; i++)
            {
                double t = tp * i / n;
                P3 o = Surface(p, t, 0, 0), q = Surface(p, t, 0, -p.Shell);
                // An inward offset near the axis can cross r = 0, so X is clamped to keep the
                // section on one side of the axis.
                outer.Add(new double[] { Math.Max(0, o.X), o.Z });
                inner.Add(new double[] { Math.Max(0, q.X), q.Z });
            }
            // The loop starts as a copy of the outer curve.
            List<double[]> centrelinePts = new List<double[]>(outer);
            // With a closed top the point order is outer 0..n, inner apex on the axis, then inner
            // n-1..0. With an open top it is outer 0..n then inner n..0, with the oculus edge
            // joining outer[n] to inner[n]. Both give 2n+2 points, and the first point is not
            // repeated at the end.
            if (tp >= .999)
            {
                // Closed top: pin the apex to the axis and close through the inner apex.
                outer[n][0] = 0; centrelinePts[n][0] = 0; inner[n][0] = 0;
                // This places the inner apex one Shell thickness straight below the outer apex,
                // which holds only while the top normal points up.
                centrelinePts.Add(new double[] { 0, p.Drum + H - p.Shell });
                inner.RemoveAt(n);
            }
            for (int i = inner.Count - 1; i >= 0; i--) centrelinePts.Add(inner[i]);
            return centrelinePts;
        }

        /// <summary>Mullion layer: generate the tiling and map every edge onto the surface,
        /// offset along the outward normal, plus an optional ring at the drum top.</summary>
        public static List<Seg3> Mullions(DomeParameters p)
        {
            double top = TopT(p);
            // The offset puts the member centre on the outward normal: depth 0.20 with offset 0
            // gives 0.10.
            double off = p.MullionOffset + p.MullionDepth / 2;  // mullion centre on the outward normal
            // The pattern is passed to FromName by its enum name.
            MullionPattern mp = RevitParametricFacade.Core.Mullions.FromName(p.Pattern.ToString());
            // Generate works on the unit square. u maps to angle 2πu, and t is scaled by top so
            // the tiling stops at the oculus. The last argument is Radius/14 with a floor of 0.4,
            // so Radius 14 gives 1.0 and Radius 5 gives 0.4.
            List<Seg3> segs = RevitParametricFacade.Core.Mullions.Map(RevitParametricFacade.Core.Mullions.Generate(mp, Math.Max(3, p.Ribs), Math.Max(1, p.Rings), p.Twist / 360.0, true, top >= .999, p.Seed),
                delegate (double u, double t) { return Surface(p, t * top, 2 * Math.PI * u, off); },
                delegate (double u, double t) { return Normal(p, t * top, 2 * Math.PI * u); },
                Math.Max(.4, p.Radius / 14.0));
            if (p.BaseRing && mp != MullionPattern.None)
            {
                // Closing ring at the drum top so the tiling doesn't float over the plan.
                int brn = Math.Max(24, p.Ribs * 2);
                for (int i = 0; i < brn; i++)
                {
                    P3 a = Surface(p, 0, 2 * Math.PI * i / brn, off), b2 = Surface(p, 0, 2 * Math.PI * (i + 1) / brn, off);
                    segs.Add(new Seg3(a, b2, Normal(p, 0, 2 * Math.PI * (i + .5) / brn)));
                }
            }
            return segs;
        }
    }
}
