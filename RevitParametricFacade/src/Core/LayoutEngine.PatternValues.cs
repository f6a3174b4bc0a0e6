/*
 * Computes the scalar fields in [0,1] that drive a facade layout, and decides which pieces stay
 * metal and which outline is cut away. PatternValue multiplies the closing-curve factor by
 * PatternValueRaw, which reshapes u,v and evaluates PatternCore for the main pattern and, when
 * Pattern2 is set, for a cloned secondary. It then blends the two, applies Tone and optionally
 * inverts the result. SurfaceValue is a separate wind field driven by the attractor, the wave
 * count and a phase. The closing-line field, the secondary clone and the reshaped extra points
 * live in static caches shared by every caller, keyed on the parameters and on the current
 * aspectNow and heightNow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Pure pattern mathematics. No Revit API.
    /// </summary>
    public static partial class LayoutEngine
    {
        // ---- wind field: one value t in [0,1] on the whole panel ----
        public static double SurfaceValue(FacadeParameters p, double u, double v, double phase)
        {
            // Waves is floored at 0.1 and the radius at 0.05, so the frequency terms never
            // collapse to zero and the radius divisors in Ripple, Bulge, Bloom and Canyon stay
            // away from zero.
            double w = Math.Max(0.1, p.Waves);
            double ax = p.AttractorX, ay = p.AttractorY;
            double rad = Math.Max(0.05, p.AttractorRadius);
            double dx = u - ax, dy = v - ay;
            // d is the straight distance in u,v units from the attractor. Ripple, Bulge and Vortex
            // use it, and Vortex also uses the angle from dx,dy.
            double d = Math.Sqrt(dx * dx + dy * dy);
            double Tau = Math.PI * 2.0;
            double t;
            switch (p.Surface)
            {
                case KineticSurface.SineWave:
                    // Example: w=1, phase=0, u=0.25 gives sin(π/2)=1, so t=1. A plain sine is
                    // already in [0,1] before the final clamp.
                    t = 0.5 + 0.5 * Math.Sin(Tau * w * u + phase);
                    break;
                case KineticSurface.DoubleWave:
                    // Two quarter-amplitude sines, one along u and one along v at 1.3 times the
                    // frequency, keep the sum in [0,1].
                    t = 0.5 + 0.25 * Math.Sin(Tau * w * u + phase)
                            + 0.25 * Math.Sin(Tau * w * 1.3 * v + 1.1);
                    break;
                case KineticSurface.Ripple:
                    // The cosine rings around the attractor are damped by exp(-d/(1.2·rad)), so
                    // they flatten to 0.5 far from it.
                    t = 0.5 + 0.5 * Math.Cos(Tau * w * 2.0 * d - phase) * Math.Exp(-d / (rad * 1.2));
                    break;
                case KineticSurface.Dunes:
                    // The sine along u is bent by a slower sine in v, and the factor (1-0.45v)
                    // lowers the crest towards the top: at v=1 the peak is 0.55.
                    t = (0.5 + 0.5 * Math.Sin(Tau * w * u + 2.2 * Math.Sin(Tau * 0.8 * v) + phase)) * (1.0 - 0.45 * v);
                    break;
                case KineticSurface.Twist:
                    t = 0.5 + 0.5 * Math.Sin(Tau * (w * u + 0.7 * v) + phase);
                    break;
                case KineticSurface.Bulge:
                    // This Gaussian peaks at 1 on the attractor. At d=rad it falls to
                    // exp(-1/0.35), about 0.057. Phase is not used.
                    t = Math.Exp(-(d * d) / (rad * rad * 0.35));
                    break;
                case KineticSurface.Saddle:
                    // A static hyperbolic saddle with no phase: u=1,v=0.5 gives 1.0 and u=0.5,v=0
                    // gives 0.0. Corners reach 0.5 after the final clamp.
                    t = 0.5 + 2.0 * ((u - 0.5) * (u - 0.5) - (v - 0.5) * (v - 0.5));
                    break;
                case KineticSurface.Diagonal:
                    // Dividing by 1.4 stretches the wave so a diagonal run u+v from 0 to 2 spans
                    // about the same number of waves as u alone.
                    t = 0.5 + 0.5 * Math.Sin(Tau * w * (u + v) / 1.4 + phase);
                    break;
                case KineticSurface.Terrain:
                    {
                        // This sums four octaves whose amplitude halves (a) while the frequency
                        // roughly doubles (f×2.03). The odd multipliers and offsets per octave
                        // keep the layers from lining up.
                        double s = 0.0, a = 0.5, f = w * 1.5;
                        for (int o = 0; o < 4; o++)
                        {
                            s += a * (0.5 + 0.5 * Math.Sin(Tau * f * u * 1.13 + o * 1.7 + p.Seed)
                                               * Math.Cos(Tau * f * v * 0.91 + o * 2.3));
                            a *= 0.5; f *= 2.03;
                        }
                        // The amplitudes sum to 0.5+0.25+0.125+0.0625=0.9375, and each octave term
                        // lies in [0,1], so dividing by that total maps s back into [0,1].
                        t = s / 0.9375;
                        break;
                    }
                case KineticSurface.Vortex:
                    // The angle term makes three spiral arms around the attractor. The d term
                    // winds them outward.
                    t = 0.5 + 0.5 * Math.Sin(3.0 * Math.Atan2(dy, dx) + Tau * w * 2.0 * d + phase);
                    break;
                case KineticSurface.Pulse:
                    // Raising the sine wave to the fourth power keeps narrow peaks: the midpoint
                    // 0.5 becomes 0.0625 while 1 stays 1.
                    t = Math.Pow(0.5 + 0.5 * Math.Sin(Tau * w * u + phase), 4.0);
                    break;
                case KineticSurface.Mountains:
                    {
                        // z is the phase-shifted position along u, reduced to its fractional part,
                        // so it cycles w times across the panel.
                        double z = w * u + phase / Tau;
                        z -= Math.Floor(z);
                        // This is a triangle wave, 0 at z=0 and 1 at z=0.5, and its height shrinks
                        // to 40% at v=1. Example: w=2, u=0.3, phase 0 gives z=0.6 and a peak of
                        // 0.8 before the v factor.
                        t = (1.0 - Math.Abs(2.0 * z - 1.0)) * (1.0 - 0.6 * v);
                        break;
                    }
                case KineticSurface.Cascade:
                    // The wave along u is scaled by (1-v), so the field fades from full at the
                    // bottom to zero at the top.
                    t = (1.0 - v) * (0.55 + 0.45 * Math.Sin(Tau * w * u + phase));
                    break;
                case KineticSurface.Bloom:
                    {
                        // A fresh Random seeded from Seed is created on every call, so each u,v
                        // sees the same three blob centres. These centres lie in u [0.15,0.85] and
                        // v [0.20,0.8], and the field is the largest of three Gaussians.
                        var r = new Random(p.Seed * 31 + 7);
                        t = 0.0;
                        for (int o = 0; o < 3; o++)
                        {
                            double cx = 0.15 + 0.7 * r.NextDouble();
                            double cy = 0.20 + 0.6 * r.NextDouble();
                            double dd = (u - cx) * (u - cx) + (v - cy) * (v - cy);
                            t = Math.Max(t, Math.Exp(-dd / (rad * rad * 0.15)));
                        }
                        break;
                    }
                case KineticSurface.Canyon:
                    {
                        // The canyon axis sits at AttractorX and wobbles sideways with v. t is 0
                        // on the axis and rises to 1 away from it, so the valley floor is the low
                        // value.
                        double wob = 0.15 * Math.Sin(Tau * w * v + phase);
                        t = 1.0 - Math.Exp(-Math.Pow(u - ax - wob, 2.0) / (rad * rad * 0.08));
                        break;
                    }
                default:
                    t = 0.5;
                    break;
            }
            // Whatever the case yields, the result is clamped to [0,1]. This covers Saddle corners
            // and the default 0.5.
            return Math.Max(0.0, Math.Min(1.0, t));
        }

        /// <summary>
        /// These four types count as fins. IsSolid always keeps their pieces, and VoidPolygon never
        /// cuts them.
        /// </summary>
        public static bool FinsType(FacadeParameters p)
        {
            return p.Type == FacadeType.VerticalFins
                || p.Type == FacadeType.HorizontalLouvers
                || p.Type == FacadeType.SculptedFins
                || p.Type == FacadeType.RibbonLouvers;
        }

        /// <summary>
        /// LaserScreen, and Picture with ImageRepeat on, are treated alike. They are always solid
        /// and never get a void polygon.
        /// </summary>
        public static bool LaserLike(FacadeParameters p)
        {
            return p.Type == FacadeType.LaserScreen
                || (p.Type == FacadeType.Picture && p.ImageRepeat);
        }

        /// <summary>
        /// OrganicCells counts only for CellStyle 0, 1 or 4. OrganicTriangles counts only when a
        /// frame is drawn or the output is not Solid.
        /// </summary>
        public static bool ScreenType(FacadeParameters p)
        {
            // open patterns react to the wind field (aperture, cell size, fin lean)
            return p.Type == FacadeType.PerforatedScreen
                || p.Type == FacadeType.VoronoiScreen
                || p.Type == FacadeType.Rhombille
                || (p.Type == FacadeType.OrganicCells && (p.CellStyle <= 1 || p.CellStyle == 4))
                || (p.Type == FacadeType.OrganicTriangles && (p.FrameWidth > 0.001 || p.Output != OutputMode.Solid));
        }

        /// <summary>
        /// The checks run in order and the first match wins. Frame pieces, fins, Solid output and
        /// laser-like types stay solid before Void output is considered. Screen types return true
        /// so the piece body stays; VoidPolygon then cuts only their hole.
        /// </summary>
        public static bool IsSolid(FacadeParameters p, Piece pc)
        {
            if (pc.Tag < 0) return true;                      // frame is always metal
            if (FinsType(p)) return true;                     // fins/louvers are always metal
            if (p.Output == OutputMode.Solid) return true;
            if (LaserLike(p)) return true;
            if (p.Output == OutputMode.Void) return false;
            // Screen: real on/off on the wind field (smooth per-piece areas made a chunky net).
            if (ScreenType(p)) return true;
            // OpacityMap: graded transparency per method.
            return pc.F >= p.VoidThreshold;
        }

        /// <summary>
        /// This stops at the first piece with a void outline. A layout with no pieces reports
        /// false.
        /// </summary>
        public static bool HasVoids(FacadeParameters p, FacadeLayout lay)
        {
            foreach (Piece pc in lay.Pieces)
                if (VoidPolygon(p, pc) != null) return true;
            return false;
        }

        /// <summary>
        /// The outline to cut away from a piece, or null when the piece stays whole.
        /// Screen types cut their hole, other types the whole outer outline.
        /// </summary>
        public static System.Collections.Generic.List<Pt2> VoidPolygon(FacadeParameters p, Piece pc)
        {
            // This mirrors the order in IsSolid, so a piece that IsSolid keeps for these reasons
            // never gets an outline here.
            if (LaserLike(p)) return null;
            if (pc.Tag < 0) return null;
            if (FinsType(p)) return null;
            if (p.Output == OutputMode.Solid) return null;
            if (ScreenType(p))
            {
                // With Void output every screen piece loses its hole. Otherwise only pieces whose
                // value F is under VoidThreshold do.
                if (p.Output == OutputMode.Void) return pc.Hole;
                return pc.F < p.VoidThreshold ? pc.Hole : null;
            }
            // For the remaining types, the whole outer outline goes when output is Void or when F
            // is under the threshold. This matches IsSolid's F >= VoidThreshold rule.
            if (p.Output == OutputMode.Void) return pc.Outer;
            return pc.F < p.VoidThreshold ? pc.Outer : null;
        }

        /// <summary>
        /// Pattern value in [0,1], scaled by the closing curve factor.
        /// u,v are fractions across the panel.
        /// </summary>
        public static double PatternValue(FacadeParameters p, double u, double v, Random rnd)
        {
            // The curve factor is applied after the raw value, so a factor of 0 empties the
            // pattern at that point whatever the pattern is.
            double curve = CurveFactor(p, u, v);
            return PatternValueRaw(p, u, v, rnd) * curve;
        }

        /// <summary>Closing curve points, parsed from "x,y;x,y;..." in the curve editor's own 0..1 units.</summary>
        public static List<Pt2> CurvePoints(FacadeParameters p)
        {
            var list = new List<Pt2>();
            if (string.IsNullOrEmpty(p.CurvePts)) return list;
            // Parts without exactly one comma, or with a number that does not parse, are skipped.
            // Example: "0,0;1,0.5;x" yields two points. InvariantCulture means '.' is always the
            // decimal mark.
            foreach (string part in p.CurvePts.Split(';'))
            {
                string[] q = part.Split(',');
                double x, y;
                if (q.Length == 2
                    && double.TryParse(q[0], NumberStyles.Float,
                                       CultureInfo.InvariantCulture, out x)
                    && double.TryParse(q[1], NumberStyles.Float,
                                       CultureInfo.InvariantCulture, out y))
                    list.Add(new Pt2(x, y));
            }
            return list;
        }

        /// <summary>
        /// The curve, sampled, in the editor's own 0..1 box. Linear stays two points,
        /// Arc is sampled along the circle through its three points, Bend is a smooth
        /// spline through the points, freehand stays as drawn.
        /// </summary>
        public static List<Pt2> CurveSampled(FacadeParameters p)
        {
            List<Pt2> src = CurvePoints(p);
            var outPts = new List<Pt2>();
            // With fewer than two parsed points there is no curve, and an empty list is returned.
            if (src.Count < 2) return outPts;

            // CurveKind 0 keeps only the first and last point. Kind 3 is an arc and kind 2 a
            // spline. Any other kind, and kinds 2 or 3 with too few points, fall through to the
            // drawn points.
            if (p.CurveKind == 0) { outPts.Add(src[0]); outPts.Add(src[src.Count - 1]); return outPts; }

            if (p.CurveKind == 3 && src.Count >= 3)
            {
                Pt2 a = src[0], b = src[1], c = src[2];                 // start, apex, end
                double ax = a.X, ay = a.Y, bx = b.X, by = b.Y, cx = c.X, cy = c.Y;
                // These are the standard circumcentre formulas. den is zero when the three points
                // are collinear, and then the arc degrades to a straight start-to-end line.
                double den = 2.0 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
                if (Math.Abs(den) < 1e-9) { outPts.Add(a); outPts.Add(c); return outPts; }
                double ux = ((ax * ax + ay * ay) * (by - cy) + (bx * bx + by * by) * (cy - ay)
                           + (cx * cx + cy * cy) * (ay - by)) / den;
                double uy = ((ax * ax + ay * ay) * (cx - bx) + (bx * bx + by * by) * (ax - cx)
                           + (cx * cx + cy * cy) * (bx - ax)) / den;
                // The radius is the distance from the centre to the start point. The three angles
                // place start, apex and end on the circle.
                double r = Math.Sqrt((ax - ux) * (ax - ux) + (ay - uy) * (ay - uy));
                double t0 = Math.Atan2(ay - uy, ax - ux);
                double t1 = Math.Atan2(by - uy, bx - ux);
                double t2 = Math.Atan2(cy - uy, cx - ux);
                Func<double, double> norm = delegate(double x)
                {
                    while (x < 0) x += Math.PI * 2.0;
                    while (x >= Math.PI * 2.0) x -= Math.PI * 2.0;
                    return x;
                };
                // span is the counter-clockwise sweep from start to end. If the apex lies beyond
                // that sweep, the sweep is flipped to go clockwise. Example: start at 0, end at π,
                // apex at 3π/2 gives span −π.
                double span = norm(t2 - t0);
                if (norm(t1 - t0) > span) span -= Math.PI * 2.0;        // go the way through the apex
                // This gives 97 samples, from i=0 at the start to i=96 exactly at the end angle.
                for (int i = 0; i <= 96; i++)
                {
                    double a2 = t0 + span * i / 96.0;
                    outPts.Add(new Pt2(ux + r * Math.Cos(a2), uy + r * Math.Sin(a2)));
                }
                return outPts;
            }

            if (p.CurveKind == 2 && src.Count >= 3)
            {
                // Catmull-Rom through the points: a smooth bend, not a polygon.
                for (int i = 0; i < src.Count - 1; i++)
                {
                    // At the ends the neighbour indices are clamped, so the first and last points
                    // double as their own phantom control points.
                    Pt2 p0 = src[Math.Max(0, i - 1)], p1 = src[i],
                        p2 = src[i + 1], p3 = src[Math.Min(src.Count - 1, i + 2)];
                    // Each segment gives 16 samples with t from 0 to 15/16, so segment ends are
                    // not repeated. n points give 16(n−1)+1 samples once the last point is
                    // appended.
                    for (int s = 0; s < 16; s++)
                    {
                        double t = s / 16.0, t2 = t * t, t3 = t2 * t;
                        double x = 0.5 * ((2 * p1.X) + (-p0.X + p2.X) * t
                                 + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2
                                 + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3);
                        double y = 0.5 * ((2 * p1.Y) + (-p0.Y + p2.Y) * t
                                 + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2
                                 + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3);
                        outPts.Add(new Pt2(x, y));
                    }
                }
                // The last source point is added because t never reaches 1 inside the loop.
                outPts.Add(src[src.Count - 1]);
                return outPts;
            }

            // freehand: the drawn line itself
            return src;
        }

        /// <summary>Closing-lines factor at u,v. The prepared field is cached per parameters
        /// and panel size; 1 when the curve is off.</summary>
        public static double CurveFactor(FacadeParameters p, double u, double v)
        {
            if (p == null || !p.CurveOn) return 1.0;
            // If heightNow is not yet set, the height falls back to 1 and the length to aspect
            // times height. Curve coordinates are therefore in panel units, not fractions.
            double h = heightNow > 1e-9 ? heightNow : 1.0;
            double l = (aspectNow > 0 ? aspectNow : 1.0) * h;
            // The prepared field is rebuilt only when the parameters, length or height differ from
            // those it was built for. Repeated calls over one panel reuse it.
            if (closeFor != p || closeL != l || closeH != h)
            {
                closeField = ClosingLines.Prepare(p.ActiveLines(), l, h);
                closeFor = p; closeL = l; closeH = h;
            }
            // u,v are scaled to panel units before the lookup. If Prepare yields null, the factor
            // stays 1.
            return closeField != null ? closeField.Factor(u * l, v * h) : 1.0;
        }

        /// <summary>Mirror, kaleidoscope, tile, then rotate and scale the pattern coordinates
        /// about the attractor.</summary>
        private static void Reshape(FacadeParameters p, ref double u, ref double v)
        {
            // PatMirror 1 flips u, 2 flips v, 3 flips both, and 4 flips both and then folds across
            // the diagonal.
            int m = p.PatMirror;

            // FLIP first: fold onto the side of the centre away from the attractor.
            if (m == 1 || m == 3 || m == 4) u = 0.5 + ((p.AttractorX < 0.5) ? -1 : 1) * Math.Abs(u - 0.5);
            // Example: AttractorX=0.3 and u=0.8 give u=0.5−0.3=0.2, so every u lands on the
            // attractor's half, [0,0.5].
            if (m == 2 || m == 3 || m == 4) v = 0.5 + ((p.AttractorY < 0.5) ? -1 : 1) * Math.Abs(v - 0.5);

            // KALEIDOSCOPE: fold both ways, then order the two folded distances (in square space)
            // so the pattern also folds along the diagonal.
            if (m == 4)
            {
                // The u distance is multiplied by the aspect so the diagonal fold is a true 45° on
                // a non-square panel. It is divided back out below.
                double asp = aspectNow > 0 ? aspectNow : 1;
                double dx = Math.Abs(u - 0.5) * asp, dy = Math.Abs(v - 0.5);
                // The larger distance goes along the axis where the attractor sits further off centre.
                bool xWider = Math.Abs(p.AttractorX - 0.5) * asp >= Math.Abs(p.AttractorY - 0.5);
                // After the swap, the larger folded distance lies along the axis chosen by xWider.
                if (xWider ? dy > dx : dx > dy)
                {
                    double swapped = dx; dx = dy; dy = swapped;
                }
                u = 0.5 + ((p.AttractorX < 0.5) ? -1 : 1) * dx / asp;
                v = 0.5 + ((p.AttractorY < 0.5) ? -1 : 1) * dy;
            }

            // TILE: repeat the unit rep times in each direction.
            int rep = Math.Max(1, Math.Min(24, p.PatRepeat));
            // Each coordinate is reduced to the fractional part of u·rep. Example: rep=3 and u=0.4
            // give 1.2, which becomes 0.2. Coordinates then repeat in [0,1).
            if (rep > 1)
            {
                u = u * rep - Math.Floor(u * rep);
                v = v * rep - Math.Floor(v * rep);
            }

            // ORIENT + SCALE, about the attractor, in square space when not tiled.
            if (Math.Abs(p.PatAngle) > 1e-6 || Math.Abs(p.PatScale - 1.0) > 1e-6)
            {
                // When the pattern is tiled, each tile is already a unit square, so the aspect
                // correction is dropped.
                double asp = (aspectNow > 0 && rep == 1) ? aspectNow : 1;
                double ox = p.AttractorX, oy = p.AttractorY;
                // The angle is negated because the coordinates are turned, not the pattern.
                // Turning u,v by −θ shows the pattern turned by +θ.
                double rot = -p.PatAngle * Math.PI / 180.0;
                // k is the reciprocal of the scale: a scale of 2 halves the distances from the
                // attractor, so features look twice as big. The scale is floored at 0.05.
                double k = 1.0 / Math.Max(0.05, p.PatScale);
                double x = (u - ox) * asp, y = v - oy;
                double sx = (x * Math.Cos(rot) - y * Math.Sin(rot)) * k;
                double sy = (x * Math.Sin(rot) + y * Math.Cos(rot)) * k;
                u = ox + sx / asp;
                v = oy + sy;
            }
        }

        /// <summary>Tone: bias is a monotonic gamma power, contrast scales around the 0.5 mid,
        /// rough adds a deterministic per-point grain from the hash, steps snap to N discrete levels.</summary>
        private static double Tone(FacadeParameters p, double f, double u, double v)
        {
            // The exponent is 2^(−2.2·bias). Bias 0.5 gives about 0.467, which lifts f=0.25 to
            // about 0.52. Negative bias darkens.
            if (Math.Abs(p.PatBias) > 1e-6)
                f = Math.Pow(Clamp(f, 0, 1), Math.Pow(2, -2.2 * Clamp(p.PatBias, -1, 1)));

            if (Math.Abs(p.PatContrast) > 1e-6)
            {
                double c = Clamp(p.PatContrast, -1, 1);
                // Positive contrast multiplies the distance from 0.5 by up to 5, and negative
                // contrast by down to 0. Example: c=0.5 turns f=0.6 into 0.8, and c=−1 gives a
                // flat 0.5.
                f = 0.5 + (f - 0.5) * (c > 0 ? 1 + 4 * c : 1 + c);
            }

            // The grain comes from a 2048×2048 hash grid over u,v, so it is fixed per point and
            // repeats exactly between runs with the same seed.
            if (p.PatRough > 1e-6)
                f += (Hash((int)Math.Floor(u * 2048), (int)Math.Floor(v * 2048), p.Seed + 911) - 0.5) * Clamp(p.PatRough, 0, 1);

            f = Clamp(f, 0, 1);

            if (p.PatSteps >= 2)               // 0/1 = smooth
            {
                int n = Math.Min(32, p.PatSteps);
                // This snaps to n evenly spaced levels including 0 and 1. Example: n=5 and f=0.6
                // give round(2.4)/4=0.5.
                f = Math.Round(f * (n - 1)) / (n - 1);
            }
            return f;
        }

        private static double PatternValueRaw(FacadeParameters p, double u, double v, Random rnd)
        {
            // Only the pattern reads the reshaped coordinates. Tone below uses the original u,v,
            // so grain stays fixed to the panel.
            double su = u, sv = v; Reshape(p, ref su, ref sv);
            double f = PatternCore(p, su, sv, rnd);
            // A Pattern2 in 0..31 switches on the secondary field, and −1 or any other value
            // leaves it off. Blend2 b is used only by mix and add.
            if (p.Pattern2 >= 0 && p.Pattern2 <= 31)
            {
                double g = PatternCore(Second(p), su, sv, rnd);
                double b = Clamp(p.Blend2, 0, 1);
                switch (p.Blend)
                {
                    case 1: f = f * g; break;                    // multiply
                    case 2: f = Math.Max(f, g); break;           // lighten
                    case 3: f = Math.Min(f, g); break;           // darken
                    // Add can push f above 1. Example: f=0.3, g=0.4, b=0.5 gives 0.7, and the
                    // clamp before Tone caps larger sums.
                    case 4: f = f + g * b * 2; break;            // add
                    case 5: f = Math.Abs(f - g); break;          // difference
                    case 0: default: f = f * (1 - b) + g * b; break; // mix
                }
            }
            f = Tone(p, Clamp(f, 0, 1), u, v);
            // Inversion comes after tone, so steps and grain are inverted too. The secondary clone
            // has Invert off, so it is never inverted twice.
            return p.Invert ? (1 - f) : f;
        }

        // the secondary field: same every detail, only the kind differs
        private static FacadeParameters Second(FacadeParameters p)
        {
            // The key is built from the listed fields. Only a change in one of them, or a
            // different parameters object, makes a fresh clone; other fields keep the values
            // cloned earlier.
            string key = p.Pattern2 + "|" + p.Seed + "|" + p.Frequency + "|" + p.AttractorX + "|" + p.AttractorY
                       + "|" + p.AttractorRadius + "|" + p.BandWidth + "|" + p.BandAngle + "|" + p.MapRegion;
            if (secondOf != p || secondKey != key || secondP == null)
            {
                secondP = p.Clone();
                secondP.Pattern = (PatternType)p.Pattern2;
                // Setting Pattern2 to −1 on the clone stops PatternValueRaw logic from nesting
                // another secondary inside it.
                secondP.Pattern2 = -1;
                secondP.Invert = false;
                secondOf = p; secondKey = key;
            }
            return secondP;
        }

        // additional points with the same orientation/scale as the main reference
        private static List<double[]> ShapedPoints(FacadeParameters p)
        {
            var src = p.MorePoints;

            // The transformed copies depend only on angle/scale/mirror/repeat/attractor/aspect
            // and the point list, so they are cached under a flat key of those values.
            int n = src.Count;
            // The key holds 7 header values (angle, scale, mirror, repeat, attractor x,y, aspect)
            // then x, y and size for each point. Example: 2 points give a length of 13.
            int klen = 7 + n * 3;
            // The cache hits only for the same list object, the same length and an equal header.
            // The loop below then also compares every point value.
            bool same = shapedOf == src && shapedPts != null && shapedKey != null
                     && shapedKey.Length == klen
                     && shapedKey[0] == p.PatAngle && shapedKey[1] == p.PatScale
                     && shapedKey[2] == p.PatMirror && shapedKey[3] == p.PatRepeat
                     && shapedKey[4] == p.AttractorX && shapedKey[5] == p.AttractorY
                     && shapedKey[6] == aspectNow;
            for (int i = 0; same && i < n; i++)
            {
                double[] q = src[i];
                same = shapedKey[7 + i * 3] == q[0] && shapedKey[8 + i * 3] == q[1]
                    && shapedKey[9 + i * 3] == (q.Length > 2 ? q[2] : 1.0);
            }
            // On a hit the cached list is returned as it is, so callers share it.
            if (same) return shapedPts;

            var key = new double[klen];
            key[0] = p.PatAngle; key[1] = p.PatScale; key[2] = p.PatMirror; key[3] = p.PatRepeat;
            key[4] = p.AttractorX; key[5] = p.AttractorY; key[6] = aspectNow;
            var outPts = new List<double[]>(n);
            for (int i = 0; i < n; i++)
            {
                double[] q = src[i];
                // A missing third value means size 1, and that default is written into the key so
                // the comparison above matches.
                double u = q[0], v = q[1], size = q.Length > 2 ? q[2] : 1.0;
                key[7 + i * 3] = q[0]; key[8 + i * 3] = q[1]; key[9 + i * 3] = size;
                Reshape(p, ref u, ref v);
                outPts.Add(new[] { u, v, size });
            }
            shapedOf = src; shapedKey = key; shapedPts = outPts;
            return outPts;
        }

        private static double PatternCore(FacadeParameters p, double u, double v, Random rnd)
        {
            // Frequency is floored at 0.1 so the wave and cell patterns keep a finite period.
            double freq = Math.Max(0.1, p.Frequency);
            double cx = p.AttractorX, cy = p.AttractorY;
            double dx = u - cx, dy = v - cy;
            // Dividing by 0.70710678 scales the distance so that from a centred attractor
            // (0.5,0.5) the corners sit at dist 1. Example: u=v=0 gives 1.
            double dist = Math.Sqrt(dx * dx + dy * dy) / 0.70710678;
            // In this check, Attractor, AttractorBand, Random and None set best false and keep raw
            // coordinates. Every other pattern is shifted so the attractor acts as the canvas
            // centre; dist, dx and dy are taken before the shift.
            bool best = p.Pattern != PatternType.Attractor && p.Pattern != PatternType.AttractorBand
                     && p.Pattern != PatternType.Random && p.Pattern != PatternType.None;

            // Patterns without their own attractor use are shifted so the canvas centre sits on the attractor.
            if (best) { u -= cx - 0.5; v -= cy - 0.5; }

            double val;
            switch (p.Pattern)
            {
                case PatternType.GradientVertical: val = v; break;
                case PatternType.GradientHorizontal: val = u; break;
                case PatternType.Diagonal: val = (u + v) / 2.0; break;
                case PatternType.Radial: val = 1.0 - dist; break;
                // The rings are centred on the attractor, with 2·freq rings per unit of normalised
                // distance.
                case PatternType.Ripple: val = 0.5 + 0.5 * Math.Cos(Math.PI * 2 * freq * dist * 2.0); break;
                case PatternType.Wave: val = 0.5 + 0.5 * Math.Sin(Math.PI * 2 * (freq * u + 0.5 * v)); break;
                case PatternType.Random: val = rnd.NextDouble(); break;

                case PatternType.Attractor:
                    // main attractor plus any extra points, each with its own size factor
                    double adx = u - p.AttractorX, ady = v - p.AttractorY;
                    double rad = Math.Max(0.02, p.AttractorRadius);
                    // The value is 1 on the attractor and falls linearly to 0 at the radius. Extra
                    // points are compared in the same reshaped space.
                    double bestV = Clamp(1.0 - Math.Sqrt(adx * adx + ady * ady) / rad, 0.0, 1.0);
                    if (p.MorePoints != null)
                        foreach (var o in ShapedPoints(p))
                        {
                            double ox = u - o[0], oy = v - o[1];
                            // Each extra point scales the radius by its own positive size. A size
                            // that is missing, zero or negative means 1.
                            double r = rad * (o.Length > 2 && o[2] > 0 ? o[2] : 1.0);
                            bestV = Math.Max(bestV, Clamp(1.0 - Math.Sqrt(ox * ox + oy * oy) / r, 0.0, 1.0));
                        }
                    // Smoothstep, 3x²−2x³, softens both ends of the falloff and keeps 0.5 at 0.5.
                    val = bestV * bestV * (3.0 - 2.0 * bestV);
                    break;

                case PatternType.Noise:
                    // Two octaves mixed 65/35 are stretched 2.2× about 0.5 to widen the contrast.
                    // Example: a mix of 0.6 gives 0.72, and the final clamp trims overshoot.
                    val = 0.5 + 2.2 * (ValueNoise(u * freq * 4, v * freq * 4, p.Seed) * 0.65
                                     + ValueNoise(u * freq * 9, v * freq * 9, p.Seed + 17) * 0.35 - 0.5);
                    break;
                case PatternType.Spiral:
                    double ang = Math.Atan2(dy, dx);
                    val = 0.5 + 0.5 * Math.Sin(2.0 * ang + Math.PI * 2 * freq * dist * 2.5);
                    break;
                case PatternType.Sunburst:
                    // The ray count is freq·6 rounded. Example: freq 1 gives 6 bright lobes around
                    // the attractor.
                    val = 0.5 + 0.5 * Math.Cos(Math.Atan2(dy, dx) * Math.Round(freq * 6));
                    break;
                case PatternType.StripesHorizontal:
                    val = 0.5 + 0.5 * Math.Sin(Math.PI * 2 * freq * 3 * v);
                    break;
                case PatternType.StripesVertical:
                    val = 0.5 + 0.5 * Math.Sin(Math.PI * 2 * freq * 3 * u);
                    break;
                case PatternType.Checker:
                    // freq 1 gives a 4×4 board across the unit square. The sum of cell indices
                    // decides the colour, and an odd sum (including −1) gives 0.
                    val = ((int)Math.Floor(u * freq * 4) + (int)Math.Floor(v * freq * 4)) % 2 == 0 ? 1.0 : 0.0;
                    break;
                case PatternType.DiamondRadial:
                    // This is a diamond from Manhattan distance: 1 on the attractor, 0 once
                    // |dx|+|dy| reaches 1.
                    val = 1.0 - Clamp((Math.Abs(dx) + Math.Abs(dy)) / 1.0, 0, 1);
                    break;
                case PatternType.FadeCenter:
                    val = 1.0 - Clamp(dist, 0, 1);
                    break;
                case PatternType.FadeTopLeft:
                    // The four corner fades divide by √2, the corner-to-corner diagonal, so the
                    // opposite corner reaches 0.
                    val = 1.0 - Clamp(Math.Sqrt(u * u + (1 - v) * (1 - v)) / 1.41421356, 0, 1);
                    break;
                case PatternType.FadeTopRight:
                    val = 1.0 - Clamp(Math.Sqrt((1 - u) * (1 - u) + (1 - v) * (1 - v)) / 1.41421356, 0, 1);
                    break;
                case PatternType.FadeBottomLeft:
                    val = 1.0 - Clamp(Math.Sqrt(u * u + v * v) / 1.41421356, 0, 1);
                    break;
                case PatternType.FadeBottomRight:
                    val = 1.0 - Clamp(Math.Sqrt((1 - u) * (1 - u) + v * v) / 1.41421356, 0, 1);
                    break;

                case PatternType.Image:
                    // Image is read at panel scale: the canvas shift is undone so the picture
                    // stays put. Dark pixels give high values.
                    val = 1.0 - ImagePattern.Value(p.PatternImage, u + cx - 0.5, v + cy - 0.5,
                                                   aspectNow > 0 ? aspectNow : 1.0,
                                                   p.ImageFit, p.ImageTiles, p.ImageContrast);
                    // The shift is added back before the image lookup, so the picture keeps its
                    // place on the panel while other patterns move with the attractor.
                    break;

                case PatternType.WorldMap:
                    // A fresh settings object is filled from the Map fields on every sample.
                    var wm = new WorldMap.FacadeLike();
                    wm.Region = p.MapRegion; wm.Others = p.MapOthers; wm.Soft = p.MapSoft;
                    wm.Zoom = p.MapZoom; wm.Borders = p.MapBorders; wm.Fill = p.MapFill;
                    val = WorldMap.Value(wm, u, v, aspectNow > 0 ? aspectNow : 1.0);
                    break;
                case PatternType.AttractorBand:
                case PatternType.DiagonalBand:
                    {
                        double a = p.BandAngle * Math.PI / 180.0;
                        // perpendicular distance from the band's centre line
                        double perp = Math.Abs(-(u - 0.5) * Math.Sin(a) + (v - 0.5) * Math.Cos(a));
                        double width = Math.Max(0.02, p.BandWidth);
                        // The band is full strength on its centre line, a line through (0.5,0.5)
                        // at BandAngle, and 0 at half the width. Example: width 0.2 and perp 0.05
                        // give 0.5, which stays 0.5 after smoothstep.
                        double dd = Clamp(1.0 - perp / (width / 2.0), 0, 1);
                        double band = dd * dd * (3.0 - 2.0 * dd);
                        if (p.Pattern == PatternType.DiagonalBand) { val = band; break; }
                        double adx2 = u - p.AttractorX, ady2 = v - p.AttractorY;
                        double rad2 = Math.Max(0.02, p.AttractorRadius);
                        double radial = Clamp(1.0 - Math.Sqrt(adx2 * adx2 + ady2 * ady2) / rad2, 0, 1);
                        double falloff = radial * radial * (3.0 - 2.0 * radial);
                        // Capping the band at 0.85 keeps it below the attractor's peak, so the
                        // attractor still reads as the brightest spot.
                        val = Math.Max(falloff, band * 0.85);
                        break;
                    }

                // Chebyshev distance, the larger of |dx| and |dy|, gives square rings. With freq
                // 1, rings repeat every 0.25 of that distance.
                case PatternType.Concentric:
                // square rings around the attractor
                val = 0.5 + 0.5 * Math.Cos(Math.PI * 2 * freq * 2.0
                          * Math.Max(Math.Abs(dx), Math.Abs(dy)) * 2.0);
                break;

            case PatternType.Cellular:
                // CELLULAR: distance to the nearest seed point - cells with seam lines.
                {
                    double s = freq * 2.2;
                    // u is stretched by the aspect so cells stay roughly square on a non-square
                    // panel. The cell scale is freq·2.2.
                    double ax = u * s * (aspectNow > 0 ? aspectNow : 1.0), ay = v * s;
                    double nearest = 9.0;
                    int ix = (int)Math.Floor(ax), iy = (int)Math.Floor(ay);
                    // Each integer cell holds one hashed seed point. The 3×3 neighbourhood covers
                    // every seed that can be nearest.
                    for (int i = -1; i <= 1; i++)
                        for (int j = -1; j <= 1; j++)
                        {
                            double pxx = ix + i + Hash(ix + i, iy + j, p.Seed);
                            double pyy = iy + j + Hash(ix + i, iy + j, p.Seed + 5);
                            nearest = Math.Min(nearest, Math.Sqrt((ax - pxx) * (ax - pxx) + (ay - pyy) * (ay - pyy)));
                        }
                    // Distances are normalised by 0.7 and clamped, so the seams between cells come
                    // out dark and cell centres bright.
                    val = Clamp(nearest / 0.7, 0, 1);
                    val = val * val * (3.0 - 2.0 * val);
                    break;
                }
            case PatternType.Interference:
                // INTERFERENCE: sum of two radial waves - moire rings.
                {
                    double k = Math.PI * 2 * freq * 6.0;
                    // The second source is the attractor mirrored through the canvas centre,
                    // (1−cx, 1−cy). With a centred attractor both sources coincide.
                    double ox2 = dx + 2.0 * cx - 1.0, oy2 = dy + 2.0 * cy - 1.0;
                    double r1 = Math.Sqrt(dx * dx + dy * dy);
                    double r2 = Math.Sqrt(ox2 * ox2 + oy2 * oy2);
                    // Two cosines scaled by 0.25 about 0.5 keep the sum in [0,1]. The brightest
                    // points are where both waves crest.
                    val = 0.5 + 0.25 * (Math.Cos(k * r1) + Math.Cos(k * r2));
                    break;
                }
            case PatternType.Chevron:
                val = 0.5 + 0.5 * Math.Sin(Math.PI * 2 * freq * 3.0 * (v + Math.Abs(u - 0.5) * 0.8));
                break;
            case PatternType.Contours:
                {
                    // This two-octave height is multiplied by freq·3 so that more contour levels
                    // cross the panel as freq rises.
                    double h = (ValueNoise(u * 3, v * 3, p.Seed) * 0.65 + ValueNoise(u * 7, v * 7, p.Seed + 17) * 0.35) * freq * 3.0;
                    h = h - Math.Floor(h);
                    // Only the fractional part of the height matters. Lines are brightest at
                    // half-integer levels and fade to 0 once the fraction is more than about 0.42
                    // from 0.5.
                    val = 1.0 - Clamp(Math.Abs(h - 0.5) * 2.4, 0, 1);
                    val = val * val * (3.0 - 2.0 * val);
                    break;
                }
            case PatternType.Hexagons:
                // HEXAGONS: distance to the nearest hex CENTRE (cube-rounded) - honeycomb cells.
                {
                    double s = freq * 2.4;
                    double ax = u * s * (aspectNow > 0 ? aspectNow : 1.0), ay = v * s;
                    // Pixel coordinates are converted to fractional axial hex coordinates, then to
                    // cube coordinates with x+y+z=0.
                    double qf = (2.0 / 3.0) * ax, rf = (-1.0 / 3.0) * ax + Math.Sqrt(3.0) / 3.0 * ay;
                    double xf = qf, zf = rf, yf = -xf - zf;
                    double rx = Math.Round(xf), ry = Math.Round(yf), rz = Math.Round(zf);
                    double ex = Math.Abs(rx - xf), ez = Math.Abs(ry - yf), ex2 = Math.Abs(rz - zf);
                    // The component with the largest rounding error is recomputed from the other
                    // two, which restores x+y+z=0 and picks the correct hex.
                    if (ex > ez && ex > ex2) rx = -ry - rz; else if (ez > ex2) ry = -rx - rz; else rz = -rx - ry;
                    // This converts the rounded hex back to its centre in scaled pixel space.
                    double cxh = 1.5 * rx, cyh = Math.Sqrt(3.0) * (rz + rx / 2.0);
                    double hd = Math.Sqrt((ax - cxh) * (ax - cxh) + (ay - cyh) * (ay - cyh));
                    // Distance from the hex centre is normalised by 0.9, so centres are bright and
                    // the edges fall towards 0.
                    val = 1.0 - Clamp(hd / 0.9, 0, 1);
                    val = val * val * (3.0 - 2.0 * val);
                    break;
                }
            case PatternType.Peaks:
                // PEAKS: a few gaussian hills, the first on the attractor
                {
                    val = 0.0;
                    // freq 1 gives 3+2=5 hills, and the count never exceeds 12.
                    int count = 3 + (int)Math.Round(Math.Min(9, freq * 2));
                    double rad2 = Math.Max(0.03, p.AttractorRadius * 0.2);
                    for (int i = 0; i < count; i++)
                    {
                        double hx = i == 0 ? p.AttractorX : Hash(i, 3, p.Seed);
                        double hy = i == 0 ? p.AttractorY : Hash(i, 7, p.Seed);
                        // The canvas shift is undone, so hills sit at fixed panel positions. The
                        // first sits on the attractor and the rest at hashed positions in [0,1].
                        double ex = (u + (cx - 0.5)) - hx, ey = (v + (cy - 0.5)) - hy;
                        val = Math.Max(val, Math.Exp(-(ex * ex + ey * ey) / (2.0 * rad2 * rad2)));
                    }
                    break;
                }

                default:
                    // Unhandled kinds, including None, give a uniform full value.
                    val = 1.0;
                    break;
            }
            return Clamp(val, 0, 1);
        }

        // ---- hashing & noise ----

        private static double Hash(int x, int y, int seed)
        {
            // This relies on int multiplication wrapping silently, as it does in an unchecked
            // context. The right shifts are arithmetic and spread the high bits downward.
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            h = (h ^ (h >> 13)) * 1274126177;
            h = h ^ (h >> 16);
            // Masking the sign bit gives 0..2147483647, so the result lies in [0,1] inclusive.
            return (h & 0x7fffffff) / 2147483647.0;
        }

        private static double ValueNoise(double x, double y, int seed)
        {
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
            double fx = x - ix, fy = y - iy;
            // Smoothstep weights make the noise change smoothly across lattice lines instead of
            // showing creases.
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            double a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed);
            double c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
            // This interpolates the four corner hashes, first along x and then along y. At integer
            // x,y it returns the hash of that lattice point exactly.
            return Lerp(Lerp(a, b, fx), Lerp(c, d, fx), fy);
        }
    }
}
