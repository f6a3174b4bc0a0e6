/*
 * Builds a catalogue of closed 2D outlines as point lists, mostly lying within about ±0.5 of the
 * origin. The static constructor registers every shape through Add, which appends a label to Names
 * and a generator to makers at the same index, so Names[k] labels what Make(k) builds. Generators
 * reuse shared helpers for polar curves, polygons, stars, corner rounding and recentred
 * unit-square outlines. Make runs the chosen generator on every call and falls back to a circle on
 * a bad index or an exception.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static class ShapeLibrary
    {
        public static readonly List<string> Names = new List<string>();
        static readonly List<Func<List<Pt2>>> makers = new List<Func<List<Pt2>>>();
        public static int Count { get { return makers.Count; } }
        static void Add(string name, Func<List<Pt2>> f) { Names.Add(name); makers.Add(f); }
        /// <summary>
        /// An index outside 0..Count-1, or a generator that throws, yields the same fallback: 64
        /// points on a radius-0.5 circle starting at the top.
        /// </summary>
        public static List<Pt2> Make(int k)
        {
            if (k < 0 || k >= makers.Count) return Polar(64, a => 0.5, Math.PI / 2);
            try { return makers[k](); } catch { return Polar(64, a => 0.5, Math.PI / 2); }
        }
        /// <summary>
        /// Evaluates r on the unrotated angle, then turns each point by rot. With the default
        /// quarter turn a=0 lands at the top, so n=4 with r=0.5 gives (0,0.5), (-0.5,0), (0,-0.5),
        /// (0.5,0).
        /// </summary>
        static List<Pt2> Polar(int n, Func<double, double> r, double rot = Math.PI / 2)
        {
            var pts = new List<Pt2>();
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * i / n, rr = r(a);
                pts.Add(new Pt2(rr * Math.Cos(a + rot), rr * Math.Sin(a + rot)));
            }
            return pts;
        }
        static List<Pt2> Poly(int n, double r = 0.5, double rot = -Math.PI / 2)
        {
            var pts = new List<Pt2>();
            // The half-step offset puts an edge, not a vertex, at the bottom. For n=4 start is
            // -π/4, giving an axis-aligned square of side 0.5·√2≈0.707.
            double start = rot + Math.PI / n;
            for (int i = 0; i < n; i++)
            {
                double a = start + 2 * Math.PI * i / n;
                pts.Add(new Pt2(r * Math.Cos(a), r * Math.Sin(a)));
            }
            return pts;
        }
        /// <summary>
        /// Produces 2n points alternating outer radius ro and inner radius ri, π/n apart, with the
        /// first outer tip at the top.
        /// </summary>
        static List<Pt2> Star(int n, double ro, double ri)
        {
            var pts = new List<Pt2>();
            for (int i = 0; i < 2 * n; i++)
            {
                double r = i % 2 == 0 ? ro : ri;
                double a = Math.PI / 2 + i * Math.PI / n;
                pts.Add(new Pt2(r * Math.Cos(a), r * Math.Sin(a)));
            }
            return pts;
        }
        /// <summary>
        /// Each corner becomes a quadratic Bézier that runs from s back along the incoming edge,
        /// uses the corner as control point, and ends s along the outgoing edge, so the result has
        /// n·(seg+1) points.
        /// </summary>
        static List<Pt2> Rounded(List<Pt2> poly, double rad, int seg = 6)
        {
            var pts = new List<Pt2>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var p0 = poly[(i + n - 1) % n];
                var p1 = poly[i];
                var p2 = poly[(i + 1) % n];
                double d1 = Math.Sqrt((p0.X - p1.X) * (p0.X - p1.X) + (p0.Y - p1.Y) * (p0.Y - p1.Y));
                double d2 = Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
                // The 45% cap keeps the two arcs on one edge from overlapping. For
                // Rounded(Poly(4), 0.16) the edges are 0.707 and the cap is 0.318, so s=0.16 and
                // 28 points result.
                double s = Math.Min(rad, Math.Min(d1, d2) * 0.45);
                var start = new Pt2(p1.X + (p0.X - p1.X) / d1 * s, p1.Y + (p0.Y - p1.Y) / d1 * s);
                var end = new Pt2(p1.X + (p2.X - p1.X) / d2 * s, p1.Y + (p2.Y - p1.Y) / d2 * s);
                for (int k = 0; k <= seg; k++)
                {
                    double t = (double)k / seg;
                    double u = 1 - t;
                    pts.Add(new Pt2(u * u * start.X + 2 * u * t * p1.X + t * t * end.X,
                                    u * u * start.Y + 2 * u * t * p1.Y + t * t * end.Y));
                }
            }
            return pts;
        }
        /// <summary>
        /// Samples the superformula at 180 angles, rescales so the largest radius becomes 0.5, and
        /// turns by a quarter so θ=0 points up.
        /// </summary>
        static List<Pt2> Super(double m, double n1, double n2, double n3, double a = 1, double b = 1)
        {
            var pts = new List<Pt2>();
            double q = 0;
            var raw = new List<double[]>();
            for (int i = 0; i < 180; i++)
            {
                double th = 2 * Math.PI * i / 180;
                double t1 = Math.Pow(Math.Abs(Math.Cos(m * th / 4) / a), n2);
                double t2 = Math.Pow(Math.Abs(Math.Sin(m * th / 4) / b), n3);
                double r = Math.Pow(t1 + t2, -1 / n1);
                // A zero t1+t2 under a negative power gives infinity; such samples drop to the
                // centre rather than dominate q.
                if (double.IsNaN(r) || double.IsInfinity(r)) r = 0;
                raw.Add(new double[] { r, th });
                q = Math.Max(q, r);
            }
            foreach (var pt in raw)
            {
                double r = pt[0] / Math.Max(1e-9, q) * 0.5;
                pts.Add(new Pt2(r * Math.Cos(pt[1] + Math.PI / 2), r * Math.Sin(pt[1] + Math.PI / 2)));
            }
            return pts;
        }
        static List<Pt2> Gear(int teeth, double depth)
        {
            var pts = new List<Pt2>();
            // Groups of four samples, two at radius 0.5 and two at 0.5-depth, make flat-topped
            // teeth. Gear(6, 0.09) gives 24 points 15° apart with root radius 0.41, starting on
            // the +x axis.
            for (int i = 0; i < teeth * 4; i++)
            {
                double a = 2 * Math.PI * i / (teeth * 4);
                double r = (i % 4 == 0 || i % 4 == 1) ? 0.5 : (0.5 - depth);
                pts.Add(new Pt2(r * Math.Cos(a), r * Math.Sin(a)));
            }
            return pts;
        }
        /// <summary>
        /// Shifts unit-square x,y pairs by -0.5 to centre them; a trailing unpaired value is
        /// ignored.
        /// </summary>
        static List<Pt2> Pts(params double[] xy)
        {
            var pts = new List<Pt2>();
            for (int i = 0; i + 1 < xy.Length; i += 2) pts.Add(new Pt2(xy[i] - 0.5, xy[i + 1] - 0.5));
            return pts;
        }
        /// <summary>
        /// Points run bottom-left, bottom-right, right spring, then seg-1 crown points from right
        /// to left, then left spring: 27 points at seg=24. With pointed 0 the crown is an elliptic
        /// arc from y=spring up to 0.5, a semicircle only when spring is 0.
        /// </summary>
        static List<Pt2> Arch(double spring, double pointed, int seg = 24)
        {
            var pts = new List<Pt2> { new Pt2(-0.5, -0.5), new Pt2(0.5, -0.5), new Pt2(0.5, spring) };
            double R = 0.5;
            for (int k = 1; k < seg; k++)
            {
                double th = k / (double)seg;
                double a = Math.PI * th;
                double ax = R * Math.Cos(a);
                double yud = spring + (R - spring) * Math.Sin(a);
                // Raising 1-|cos| to 1/(1+1.5*pointed) gives a pointed crown with sides bowed out
                // and rising upright from the springs. With pointed=1 the exponent is 0.4, and the
                // crown still reaches y=0.5.
                double yp = spring + (R - spring) * Math.Pow(1 - Math.Abs(Math.Cos(a)), 1.0 / (1.0 + 1.5 * pointed));
                pts.Add(new Pt2(ax, pointed > 0 ? yp : yud));
            }
            pts.Add(new Pt2(-0.5, spring));
            return pts;
        }
        /// <summary>
        /// Registration order fixes the indices, so inserting a shape shifts every later one. In
        /// all 100 shapes are registered, and index 0 is the seven-sided polygon.
        /// </summary>
        static ShapeLibrary()
        {
            foreach (int s in new[] { 7, 9, 10, 11, 12 }) { int k = s; Add("Polygon · " + k + " sides", () => Poly(k)); }
            foreach (int s in new[] { 3, 4, 5, 6, 8 }) { int k = s; Add("Rounded polygon · " + k, () => Rounded(Poly(k), 0.16)); }
            foreach (int s in new[] { 4, 5, 7, 8, 10, 16 }) { int k = s; Add("Star · " + k + " points (sharp)", () => Star(k, 0.5, 0.2)); }
            foreach (int s in new[] { 5, 6, 8, 12 }) { int k = s; Add("Star · " + k + " points (soft)", () => Rounded(Star(k, 0.5, 0.32), 0.05, 4)); }
            foreach (int s in new[] { 7, 9, 10, 16 })
            {
                int k = s;
                Add("Islamic star · " + k + "-fold", () =>
                {
                    // Places the inner vertices where lines joining every second tip cross, the
                    // {k/2} star polygon. For k=10 this is 0.5·cos36°/cos18°≈0.425.
                    double inner = 0.5 * Math.Cos(2 * Math.PI / k) / Math.Cos(Math.PI / k);
                    return Star(k, 0.5, inner);
                });
            }
            // |cos(k·a/2)| repeats k times per turn, so the radius swings between 0.31 and 0.5
            // over k petals, with one peak at the top.
            foreach (int s in new[] { 3, 4, 6, 7, 8, 10, 12 }) { int k = s; Add("Flower · " + k + " petals", () => Polar(144, a => 0.5 * (0.62 + 0.38 * Math.Abs(Math.Cos(k * a / 2))))); }
            foreach (int s in new[] { 4, 5, 6, 8, 12 }) { int k = s; Add("Deep flower · " + k + " petals", () => Polar(160, a => 0.5 * (0.25 + 0.75 * Math.Pow(Math.Abs(Math.Cos(k * a / 2)), 0.7)))); }

            // Each row holds m, n1, n2, n3 for Super and pairs by index with the names array.
            var shapes = new[]{
                new double[]{3,4.5,10,10},
                new double[]{4,12,15,15},
                new double[]{5,2,7,7},
                new double[]{6,1,1,1},
                new double[]{7,3,4,17},
                new double[]{8,0.5,0.5,8},
                new double[]{4,1,1,1},
                new double[]{5,1,1.7,1.7},
                new double[]{6,0.3,0.3,0.3},
                new double[]{3,0.4,0.8,0.8},
                new double[]{12,15,20,3},
                new double[]{2,1,4,8},
                new double[]{8,1,1,8},
                new double[]{10,3,2,2},
                new double[]{16,0.5,0.5,16},
            };
            var names = new[] { "Rounded triangle", "Pillow square", "Soft pentagon", "Hex blossom", "Bud", "Spiky sun", "Curved diamond", "Starfish", "Thorn star", "Trefoil cushion", "Sea urchin", "Lens", "Asterisk bloom", "Pinwheel", "Sparkle" };
            for (int i = 0; i < shapes.Length; i++)
            {
                var p = shapes[i];
                // Thorn star and Pinwheel are matched by label and built by other generators
                // instead of Super.
                if (names[i] == "Thorn star") { Add("Supershape · " + names[i], () => Rounded(Star(9, 0.5, 0.2), 0.015, 3)); continue; }
                // w, the fractional part of 4a/2π, climbs from 0 to 1 each quarter turn, so the
                // radius ramps from 0.25 to 0.5 and then drops, giving four blades.
                if (names[i] == "Pinwheel") { Add("Supershape · " + names[i], () => Polar(200, a => { double w = (4 * a / (2 * Math.PI) % 1.0); return 0.5 * (0.5 + 0.5 * w); })); continue; }
                Add("Supershape · " + names[i], () => Super(p[0], p[1], p[2], p[3]));
            }

            foreach (double n in new[] { 0.6, 1.0, 1.5, 3.0, 6.0 })
            {
                double nn = n;
                // The invariant culture keeps labels like 0.6 under any locale. rot=0 makes a the
                // true direction of each point.
                Add("Superellipse · n " + nn.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), () => Polar(96, a =>
                {
                    double x = Math.Abs(Math.Cos(a)), y = Math.Abs(Math.Sin(a));
                    // This is the radius where direction a meets |x|^n+|y|^n=0.5^n. At a=π/4, n=1
                    // gives 0.354 (a diamond edge) and n=6 gives about 0.63 (towards a square
                    // corner).
                    return 0.5 / Math.Pow(Math.Pow(x, nn) + Math.Pow(y, nn), 1 / nn);
                }, 0));
            }
            foreach (int s in new[] { 6, 8, 12, 16, 24 }) { int t = s; Add("Gear · " + t + " teeth", () => Gear(t, 0.09)); }
            Add("Sun · 12 rays", () => Star(12, 0.5, 0.30));
            Add("Sun · 24 rays", () => Star(24, 0.5, 0.36));
            foreach (int s in new[] { 5, 6, 8, 10, 12, 16 }) { int k = s; Add("Wavy circle · " + k, () => Polar(160, a => 0.5 * (0.88 + 0.12 * Math.Cos(k * a)))); }
            Add("Plus · thick", () => Pts(0.3, 0, 0.7, 0, 0.7, 0.3, 1, 0.3, 1, 0.7, 0.7, 0.7, 0.7, 1, 0.3, 1, 0.3, 0.7, 0, 0.7, 0, 0.3, 0.3, 0.3));
            Add("Plus · thin", () => Pts(0.4, 0, 0.6, 0, 0.6, 0.4, 1, 0.4, 1, 0.6, 0.6, 0.6, 0.6, 1, 0.4, 1, 0.4, 0.6, 0, 0.6, 0, 0.4, 0.4, 0.4));
            Add("X cross", () =>
            {
                var q = Pts(0.38, 0, 0.62, 0, 0.62, 0.38, 1, 0.38, 1, 0.62, 0.62, 0.62, 0.62, 1, 0.38, 1, 0.38, 0.62, 0, 0.62, 0, 0.38, 0.38, 0.38);
                var pts = new List<Pt2>();
                double r = Math.Sqrt(0.5);
                // (x−y, x+y)·√½ rotates the upright plus by 45°.
                foreach (var p in q) pts.Add(new Pt2((p.X - p.Y) * r, (p.X + p.Y) * r));
                return pts;
            });
            // One arm is a centre notch, an outer tip, an inner fork at 0.42 and the other tip.
            // Four quarter-turn copies give 16 points.
            Add("Maltese cross", () =>
            {
                var pts = new List<Pt2>();
                for (int i = 0; i < 4; i++)
                {
                    double rot = Math.PI / 2 * i;
                    foreach (var p in new[] { new[] { 0.06, 0.0 }, new[] { 0.5, -0.32 }, new[] { 0.42, 0.0 }, new[] { 0.5, 0.32 } })
                        pts.Add(new Pt2(p[0] * Math.Cos(rot) - p[1] * Math.Sin(rot), p[0] * Math.Sin(rot) + p[1] * Math.Cos(rot)));
                }
                return pts;
            });
            Add("Cross pattee", () => Polar(160, a => 0.5 * (0.45 + 0.55 * Math.Pow(Math.Abs(Math.Cos(2 * a)), 0.25))));
            Add("Greek cross rounded", () => Rounded(Pts(0.33, 0, 0.67, 0, 0.67, 0.33, 1, 0.33, 1, 0.67, 0.67, 0.67, 0.67, 1, 0.33, 1, 0.33, 0.67, 0, 0.67, 0, 0.33, 0.33, 0.33), 0.06, 4));
            Add("Round arch window", () => Arch(0.00, 0.0));
            Add("Tall round arch", () => Arch(0.15, 0.0));
            Add("Pointed lancet", () => Arch(0.05, 1.0));
            Add("Tudor arch", () => Arch(0.20, 0.35));
            Add("Onion dome", () => Rounded(Pts(0.18, 0, 0.82, 0, 0.82, 0.22, 0.95, 0.42, 0.9, 0.60, 0.72, 0.76, 0.56, 0.88, 0.5, 1, 0.44, 0.88, 0.28, 0.76, 0.10, 0.60, 0.05, 0.42, 0.18, 0.22), 0.05, 4));
            Add("Bell", () => Pts(0.10, 0, 0.90, 0, 0.82, 0.12, 0.78, 0.45, 0.70, 0.75, 0.58, 0.92, 0.50, 1, 0.42, 0.92, 0.30, 0.75, 0.22, 0.45, 0.18, 0.12));
            Add("Shield", () => Pts(0, 1, 1, 1, 1, 0.55, 0.9, 0.30, 0.7, 0.12, 0.5, 0, 0.3, 0.12, 0.1, 0.30, 0, 0.55));
            Add("House", () => Pts(0.10, 0, 0.90, 0, 0.90, 0.60, 0.50, 1, 0.1, 0.60));
            // This one is parametric, not Polar: y=0.5·cos a starts at the top, where
            // |sin(a/2)|^1.3 is zero, so the top is a sharp tip and the bottom is round.
            Add("Drop", () => { var pts = new List<Pt2>(); for (int i = 0; i < 120; i++) { double a = 2 * Math.PI * i / 120; pts.Add(new Pt2(0.5 * Math.Sin(a) * Math.Pow(Math.Abs(Math.Sin(a / 2)), 1.3), 0.5 * Math.Cos(a))); } return pts; });
            Add("Egg", () => Polar(120, a => 0.5 * (0.85 + 0.15 * Math.Sin(a))));
            Add("Heart", () =>
            {
                var pts = new List<Pt2>();
                for (int i = 0; i < 120; i++)
                {
                    double a = 2 * Math.PI * i / 120;
                    double x = 16 * Math.Pow(Math.Sin(a), 3);
                    double y = 13 * Math.Cos(a) - 5 * Math.Cos(2 * a) - 2 * Math.Cos(3 * a) - Math.Cos(4 * a);
                    // x spans ±16 and y bottoms out at -17 where a=π, so dividing by 34 puts that
                    // tip at y=-0.5.
                    pts.Add(new Pt2(x / 34.0, y / 34.0));
                }
                return pts;
            });
            Add("Almond (vesica)", () =>
            {
                var pts = new List<Pt2>();
                // Two 120° arcs of radius 0.5, centred at ∓0.25, meet at x=0. Scaling y by
                // 0.5/0.866 sets the tips at ±0.25, and each tip is listed twice.
                for (int i = 0; i <= 30; i++) { double a = -Math.PI / 3 + 2 * Math.PI * i / 3 / 30.0; pts.Add(new Pt2(-0.25 + 0.5 * Math.Cos(a), 0.5 * Math.Sin(a) / 0.866 * 0.5)); }
                for (int i = 0; i <= 30; i++) { double a = Math.PI * 2 / 3 + 2 * Math.PI * i / 3 / 30.0; pts.Add(new Pt2(0.25 + 0.5 * Math.Cos(a), 0.5 * Math.Sin(a) / 0.866 * 0.5)); }
                return pts;
            });
            Add("Willow leaf", () => { var pts = new List<Pt2>(); for (int i = 0; i < 80; i++) { double a = 2 * Math.PI * i / 80; pts.Add(new Pt2(0.18 * Math.Sin(a) * Math.Abs(Math.Sin(a)), 0.5 * Math.Cos(a))); } return pts; });
            // Where sin a ≤ -0.6, with a taken before Polar's quarter turn, the fine-lobe term
            // falls to a fifth.
            Add("Maple leaf", () => Polar(200, a => 0.5 * (0.55 + 0.25 * Math.Abs(Math.Cos(2.5 * a)) + 0.20 * Math.Abs(Math.Cos(7.5 * a)) * (Math.Sin(a) > -0.6 ? 1 : 0.2))));
            Add("Ginkgo fan", () => { var pts = new List<Pt2> { new Pt2(0, -0.5) }; for (int i = 0; i <= 40; i++) { double a = Math.PI * 0.18 + Math.PI * 0.64 * i / 40.0; double r = 0.95 - 0.12 * Math.Abs(Math.Cos(6 * a)); pts.Add(new Pt2(r * Math.Cos(a), -0.5 + r * Math.Sin(a))); } return pts; });
            Add("Cloud", () => Polar(160, a => 0.5 * (0.8 + 0.2 * Math.Abs(Math.Sin(3 * a)))));
            Add("Pebble", () => Polar(120, a => 0.5 * (0.86 + 0.08 * Math.Cos(2 * a + 0.6) + 0.06 * Math.Sin(3 * a))));
            // These corners are listed in order in unit-square coordinates, and Pts recentres
            // them.
            Add("L shape", () => Pts(0, 0, 1, 0, 1, 0.35, 0.35, 0.35, 0.35, 1, 0, 1));
            Add("T shape", () => Pts(0.35, 0, 0.65, 0, 0.65, 0.65, 1, 0.65, 1, 1, 0, 1, 0, 0.65, 0.35, 0.65));
            Add("H shape", () => Pts(0, 0, 0.32, 0, 0.32, 0.38, 0.68, 0.38, 0.68, 0, 1, 0, 1, 1, 0.68, 1, 0.68, 0.62, 0.32, 0.62, 0.32, 1, 0, 1));
            Add("U shape", () => Pts(0, 0, 1, 0, 1, 1, 0.68, 1, 0.68, 0.32, 0.32, 0.32, 0.32, 1, 0, 1));
            Add("Z shape", () => Pts(0, 0, 1, 0, 1, 0.3, 0.42, 0.7, 1, 0.7, 1, 1, 0, 1, 0, 0.7, 0.58, 0.3, 0, 0.3));
            Add("Step (stairs)", () => Pts(0, 0, 1, 0, 1, 1, 0.67, 1, 0.67, 0.67, 0.33, 0.67, 0.33, 0.33, 0, 0.33));
            Add("Trapezoid", () => Pts(0, 0, 1, 0, 0.75, 1, 0.25, 1));
            Add("Arrow", () => Pts(0.35, 0, 0.65, 0, 0.65, 0.55, 0.9, 0.55, 0.5, 1, 0.1, 0.55, 0.35, 0.55));
        }
    }
}
