/*
 * Builds the 2D outlines used for facade panels and turns a filled grid of pieces into finished
 * layout data. ShapePolygon draws a named shape at the requested width and height, centred on the
 * origin, from a set of polygon, star, curve and arch helpers. The polygon tools (half-plane clip,
 * inset, centroid, signed area, orientation) operate on vertex lists treated as closed rings.
 * BuildRhombille uses these tools to tile the wall with clipped and inset rhombi that carry
 * optional holes. PostPieces then adjusts depths, assigns materials and can add a joint backing
 * piece, and ByMat splits the finished layout by material.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>Thread-static custom shape outline used for ShapeType.Custom.
    /// Null or fewer than three vertices → default eight-point star.</summary>
    public static partial class LayoutEngine
    {
        /// <summary>
        /// Per-thread storage: a list stored on one thread is not visible to ShapePolygon calls
        /// running on another thread.
        /// </summary>
        [ThreadStatic] private static List<Pt2> customShape = null;

        /// <summary>
        /// Returns a closed vertex ring centred on the origin whose bounding box is w by h. f is a
        /// morph factor in [0,1] that only the Morph* and Bloom cases read, and flip is only read
        /// by Triangle. Most cases build the shape in unit space and pass it through Normalize.
        /// CircleEllipse, Hexagon, Triangle, Diamond, Cross, Arch, Capsule and the default
        /// rectangle are sized directly from w and h.
        /// </summary>
        public static List<Pt2> ShapePolygon(ShapeType shape, double w, double h, bool flip, double f)
        {
            var pts = new List<Pt2>();
            // Out-of-range morph factors are pinned, so f = 1.7 behaves like 1 and f = -0.2
            // behaves like 0.
            f = Clamp(f, 0d, 1d);
            if (shape == ShapeType.Custom)
            {
                // A list of two or fewer vertices is treated the same as null.
                List<Pt2> custom = customShape != null && customShape.Count >= 3 ? customShape : null;
                if (custom == null)
                    return Normalize(StarPolygon(8, 0.5, 0.33), w, h);
                // The stored custom list is copied before use, so the shared thread-static outline
                // is never modified.
                return Normalize(new List<Pt2>(custom), w, h);
            }
            // Enum values from 34 upward index into ShapeLibrary relative to 34. For example,
            // shape value 36 calls Make(2).
            if ((int)shape >= 34)
                return Normalize(ShapeLibrary.Make((int)shape - 34), w, h);

            switch (shape)
            {
                case ShapeType.MorphCircleSquare:
                    // The exponent grows from 2 to 12 as f goes from 0 to 1: f = 0 gives an
                    // ellipse, and f = 1 gives a nearly rectangular rounded box.
                    return Superellipse(w, h, 2d + 10d * f);
                case ShapeType.Squircle:
                    return Superellipse(w, h, 4d);
                case ShapeType.MorphPolygon:
                    // The side count is 3 + round(7f): f = 0 gives a triangle and f = 1 gives 10
                    // sides. f = 0.5 gives round(3.5) = 4 under Math.Round's default
                    // round-half-to-even rule.
                    return Normalize(RegularPolygon(3 + (int)Math.Round(f * 7d), 1d, 0.5), w, h);
                case ShapeType.MorphStar:
                    // The point count is 4 + round(8f), and the inner radius rises from 0.19 at f
                    // = 0 to 0.25 at f = 1, so the star's arms get blunter as f grows.
                    return Normalize(StarPolygon(4 + (int)Math.Round(f * 8d), 0.5, 0.5 * (0.38 + 0.12 * f)), w, h);
                case ShapeType.Bloom:
                    // The petal notch depth runs from 0.12 to 0.67 of the radius as f goes from 0
                    // to 1.
                    return Normalize(Rose(6, 0.12 + 0.55 * f), w, h);
                case ShapeType.Pentagon:
                    return Normalize(RegularPolygon(5, 1d, 0.5), w, h);
                case ShapeType.SixStar:
                    return Normalize(StarPolygon(6, 0.5, 0.2887), w, h);
                case ShapeType.Rosette12:
                    return Normalize(StarPolygon(12, 0.5, 0.36), w, h);
                case ShapeType.Flower:
                    return Normalize(Rose(5, 0.38), w, h);
                case ShapeType.Gear:
                    {
                        // Each of the 12 teeth gets four vertices, giving 48 in total. The outer
                        // radius 0.5 spans 0.18 to 0.5 of the tooth pitch, and the root radius 0.4
                        // runs from 0.68 of the pitch to the next tooth's start.
                        int teeth = 12;
                        for (int t = 0; t < teeth; t++)
                        {
                            double a0 = 2 * Math.PI * t / teeth;
                            double step = 2 * Math.PI / teeth;
                            double[] angles = { a0, a0 + step * 0.18, a0 + step * 0.5, a0 + step * 0.68 };
                            double[] radii = { 0.4, 0.5, 0.5, 0.4 };
                            for (int k = 0; k < 4; k++)
                                pts.Add(new Pt2(radii[k] * Math.Cos(angles[k]), radii[k] * Math.Sin(angles[k])));
                        }
                        return Normalize(pts, w, h);
                    }
                case ShapeType.Quatrefoil:
                    return Normalize(Foil(4, 0d), w, h);
                case ShapeType.Trefoil:
                    return Normalize(Foil(3, Math.PI / 2), w, h);
                case ShapeType.PointedArch:
                    {
                        double r = 1d;
                        double cy = 0d;
                        // The two base corners come first; the arcs are then listed from the right
                        // springing point over the apex and back down the left side.
                        pts.Add(new Pt2(-0.5, -0.9));
                        pts.Add(new Pt2(0.5, -0.9));
                        // The right half is an arc of radius 1 centred on the left springing point
                        // (-0.5, 0), swept from angle 0 to π/3. It runs from (0.5, 0) up to the
                        // apex at (0, ≈0.866).
                        for (int i = 0; i <= 20; i++)
                        {
                            double a = Math.PI / 3 * i / 20d;
                            pts.Add(new Pt2(-0.5 + r * Math.Cos(a), cy + r * Math.Sin(a)));
                        }
                        // The left half is centred on the right springing point and sweeps from
                        // 2π/3 to π. Indices 1..19 skip the apex, which is already added, and the
                        // final springing point, where the closing edge to (-0.5, -0.9) takes
                        // over.
                        for (int i = 1; i < 20; i++)
                        {
                            double a = 2 * (Math.PI / 3) + Math.PI / 3 * i / 20d;
                            pts.Add(new Pt2(0.5 + r * Math.Cos(a), cy + r * Math.Sin(a)));
                        }
                        return Normalize(pts, w, h);
                    }
                case ShapeType.HorseshoeArch:
                    {
                        double r = 0.5;
                        double cy = 0.15;
                        double overshoot = 0.6108652381980153;
                        // The base is kept slightly narrower than the arc's lower ends, so the
                        // sides step inward below the widest part of the circle.
                        double baseHalf = r * Math.Cos(overshoot) * 0.98;
                        pts.Add(new Pt2(-baseHalf, -0.9));
                        pts.Add(new Pt2(baseHalf, -0.9));
                        for (int i = 0; i <= 40; i++)
                        {
                            // The sweep runs past both horizontal ends of the circle by the
                            // overshoot angle, so the arc dips below its centre on both sides to
                            // form the horseshoe.
                            double a = -overshoot + (Math.PI + 2d * overshoot) * i / 40d;
                            pts.Add(new Pt2(r * Math.Cos(a), cy + r * Math.Sin(a)));
                        }
                        return Normalize(pts, w, h);
                    }
                case ShapeType.OgeeArch:
                    {
                        double spring = 0d;
                        double apex = 0.75;
                        pts.Add(new Pt2(-0.5, -0.8));
                        pts.Add(new Pt2(0.5, -0.8));
                        pts.Add(new Pt2(0.5, spring));
                        // Two cubic Béziers meet at the apex (0, 0.75). The first loop includes t
                        // = 1, so the apex is added once.
                        for (int i = 1; i <= 24; i++)
                        {
                            double t = i / 24d;
                            pts.Add(Bezier(new Pt2(0.5, spring), new Pt2(0.5, spring + 0.42), new Pt2(0d, apex - 0.38), new Pt2(0d, apex), t));
                        }
                        // The mirrored descending curve stops at i = 23, which avoids repeating
                        // the apex at t = 0; its end point is appended explicitly afterwards.
                        for (int i = 1; i < 24; i++)
                        {
                            double t = i / 24d;
                            pts.Add(Bezier(new Pt2(0d, apex), new Pt2(0d, apex - 0.38), new Pt2(-0.5, spring + 0.42), new Pt2(-0.5, spring), t));
                        }
                        pts.Add(new Pt2(-0.5, spring));
                        return Normalize(pts, w, h);
                    }
                case ShapeType.Keyhole:
                    {
                        double r = 0.3;
                        double cy = 0.18;
                        double start = -1.2217304763960306;
                        pts.Add(new Pt2(-0.24, -0.5));
                        pts.Add(new Pt2(0.24, -0.5));
                        for (int i = 0; i <= 36; i++)
                        {
                            // The sweep runs from start to π − start, which is symmetric about the
                            // vertical axis. Because start is negative, the sweep is wider than a
                            // half circle and meets the narrow stem at its lower ends.
                            double a = start + (Math.PI - 2d * start) * i / 36d;
                            pts.Add(new Pt2(r * Math.Cos(a), cy + r * Math.Sin(a)));
                        }
                        return Normalize(pts, w, h);
                    }
                case ShapeType.FishScale:
                    pts.Add(new Pt2(-0.5, 0.5));
                    // Traces the lower half circle from angle π to 2π between the two top corners,
                    // giving a square top with a round bottom.
                    for (int i = 0; i <= 24; i++)
                    {
                        double a = Math.PI + Math.PI * i / 24d;
                        pts.Add(new Pt2(0.5 * Math.Cos(a), 0.5 * Math.Sin(a)));
                    }
                    pts.Add(new Pt2(0.5, 0.5));
                    return Normalize(pts, w, h);
                case ShapeType.Chevron:
                    pts.Add(new Pt2(-0.5, 0.5));
                    pts.Add(new Pt2(0d, 0d));
                    pts.Add(new Pt2(0.5, 0.5));
                    pts.Add(new Pt2(0.5, 0d));
                    pts.Add(new Pt2(0d, -0.5));
                    pts.Add(new Pt2(-0.5, 0d));
                    return Normalize(pts, w, h);
                case ShapeType.WaveSlot:
                    // The lower sine edge is traced left to right and the upper edge right to
                    // left, so the 50 points form one closed band 0.3 tall with a single full wave
                    // period.
                    for (int i = 0; i <= 24; i++)
                    {
                        double x = -0.5 + i / 24d;
                        pts.Add(new Pt2(x, -0.15 + 0.18 * Math.Sin(2 * Math.PI * x)));
                    }
                    for (int i = 24; i >= 0; i--)
                    {
                        double x = -0.5 + i / 24d;
                        pts.Add(new Pt2(x, 0.15 + 0.18 * Math.Sin(2 * Math.PI * x)));
                    }
                    return Normalize(pts, w, h);
                case ShapeType.Parallelogram:
                    pts.Add(new Pt2(-0.5, -0.5));
                    pts.Add(new Pt2(0.25, -0.5));
                    pts.Add(new Pt2(0.5, 0.5));
                    pts.Add(new Pt2(-0.25, 0.5));
                    return Normalize(pts, w, h);
                case ShapeType.Kite:
                    pts.Add(new Pt2(0d, -0.5));
                    pts.Add(new Pt2(0.5, 0.15));
                    pts.Add(new Pt2(0d, 0.5));
                    pts.Add(new Pt2(-0.5, 0.15));
                    return Normalize(pts, w, h);
                case ShapeType.Crescent:
                    {
                        // The point (0.2773, 0.416) lies on both circles (0.2773² + 0.416² ≈ 0.25
                        // = 0.5² and 0.0573² + 0.416² ≈ 0.1764 = 0.42²), so these angles mark
                        // where the outer and inner circles cross.
                        double outerStart = Math.Atan2(0.416, 0.2773);
                        double innerStart = Math.Atan2(0.416, 0.2773 - 0.22);
                        for (int i = 0; i <= 40; i++)
                        {
                            // The outer circle is traced counterclockwise around the left side,
                            // from the upper crossing point to the lower one.
                            double a = outerStart + (2 * Math.PI - 2d * outerStart) * i / 40d;
                            pts.Add(new Pt2(0.5 * Math.Cos(a), 0.5 * Math.Sin(a)));
                        }
                        for (int i = 1; i < 40; i++)
                        {
                            // The inner circle is traced back clockwise between the same
                            // crossings, skipping both end points already on the outer arc, which
                            // cuts out the bite.
                            double a = 2 * Math.PI - innerStart - (2 * Math.PI - 2d * innerStart) * i / 40d;
                            pts.Add(new Pt2(0.22 + 0.42 * Math.Cos(a), 0.42 * Math.Sin(a)));
                        }
                        return Normalize(pts, w, h);
                    }
                case ShapeType.CircleEllipse:
                    for (int i = 0; i < 40; i++)
                    {
                        double a = 2 * Math.PI * i / 40d;
                        pts.Add(new Pt2(0.5 * w * Math.Cos(a), 0.5 * h * Math.Sin(a)));
                    }
                    return pts;
                case ShapeType.Hexagon:
                    for (int i = 0; i < 6; i++)
                    {
                        // Vertices start at the top and step by 60°, giving a pointy-topped
                        // hexagon.
                        double a = Math.PI / 2 + i * Math.PI / 3d;
                        pts.Add(new Pt2(0.5 * w * Math.Cos(a) / 0.8660254, 0.5 * h * Math.Sin(a)));
                    }
                    return pts;
                case ShapeType.Octagon:
                    {
                        double scale = 1d / Math.Cos(Math.PI / 8);
                        for (int i = 0; i < 8; i++)
                        {
                            // Starting at π/8 puts edges, rather than vertices, at the top, bottom
                            // and sides. Normalize then fixes the final size.
                            double a = Math.PI / 8 + i * Math.PI / 4d;
                            pts.Add(new Pt2(0.5 * w * scale * Math.Cos(a) * Math.Cos(Math.PI / 8), 0.5 * h * scale * Math.Sin(a) * Math.Cos(Math.PI / 8)));
                        }
                        return Normalize(pts, w, h);
                    }
                case ShapeType.Triangle:
                    {
                        // flip negates every y value, so the apex points down instead of up.
                        double dir = !flip ? 1 : -1;
                        pts.Add(new Pt2(-0.5 * w, -0.5 * h * dir));
                        pts.Add(new Pt2(0.5 * w, -0.5 * h * dir));
                        pts.Add(new Pt2(0d, 0.5 * h * dir));
                        return pts;
                    }
                case ShapeType.Diamond:
                    pts.Add(new Pt2(0d, -0.5 * h));
                    pts.Add(new Pt2(0.5 * w, 0d));
                    pts.Add(new Pt2(0d, 0.5 * h));
                    pts.Add(new Pt2(-0.5 * w, 0d));
                    return pts;
                case ShapeType.Star:
                    for (int i = 0; i < 10; i++)
                    {
                        // Ten vertices alternate between radius 0.5 and 0.21, starting at the top,
                        // which gives a five-pointed star.
                        double r = i % 2 == 0 ? 0.5 : 0.21;
                        double a = Math.PI / 2 + i * Math.PI / 5d;
                        pts.Add(new Pt2(r * Math.Cos(a), r * Math.Sin(a)));
                    }
                    return Normalize(pts, w, h);
                case ShapeType.IslamicStar:
                    {
                        // Inner radius 0.5·cos(π/4)/cos(π/8) ≈ 0.383 puts each inner vertex on the
                        // straight line joining the outer vertices two steps apart (for example,
                        // angles 0 and π/2). The outline is therefore two overlapping squares.
                        double inner = 0.5 * Math.Cos(Math.PI / 4) / Math.Cos(Math.PI / 8);
                        for (int i = 0; i < 16; i++)
                        {
                            double r = i % 2 == 0 ? 0.5 : inner;
                            double a = i * Math.PI / 8d;
                            pts.Add(new Pt2(r * Math.Cos(a), r * Math.Sin(a)));
                        }
                        return Normalize(pts, w, h);
                    }
                case ShapeType.Cross:
                    {
                        // The arm half-width is 1/6 of the size and the arms reach the bounding
                        // box edges. The twelve corners below are listed counterclockwise starting
                        // at the bottom arm.
                        double arm = 1d / 6d;
                        double reach = 0.5;
                        double[,] corners =
                        {
                            { -arm, -reach }, { arm, -reach }, { arm, -arm }, { reach, -arm },
                            { reach, arm }, { arm, arm }, { arm, reach }, { -arm, reach },
                            { -arm, arm }, { -reach, arm }, { -reach, -arm }, { -arm, -arm }
                        };
                        for (int i = 0; i < 12; i++)
                            pts.Add(new Pt2(corners[i, 0] * w, corners[i, 1] * h));
                        return pts;
                    }
                case ShapeType.Arch:
                    {
                        double rx = 0.5 * w;
                        // The top is a half ellipse whose height is the half-width, but no more
                        // than 0.6·h. Its centre is lowered so the crown touches h/2. Example: w =
                        // 1, h = 2 gives rx = 0.5, ry = 0.5 and cy = 0.5.
                        double ry = Math.Min(rx, h * 0.6);
                        double cy = 0.5 * h - ry;
                        pts.Add(new Pt2(-0.5 * w, -0.5 * h));
                        pts.Add(new Pt2(0.5 * w, -0.5 * h));
                        for (int i = 0; i <= 20; i++)
                        {
                            double a = Math.PI * i / 20d;
                            pts.Add(new Pt2(rx * Math.Cos(a), cy + ry * Math.Sin(a)));
                        }
                        return pts;
                    }
                case ShapeType.Capsule:
                    {
                        bool horizontal = w >= h;
                        // The short side is limited to 0.42 of the long side. Example: w = 2, h =
                        // 1 gives h = 0.84, r = 0.42 and straight half-length 0.58.
                        if (horizontal)
                            h = Math.Min(h, w * 0.42);
                        else
                            w = Math.Min(w, h * 0.42);
                        double r = 0.5 * Math.Min(w, h);
                        double half = 0.5 * Math.Max(w, h) - r;
                        for (int i = 0; i <= 16; i++)
                        {
                            double a = -Math.PI / 2 + Math.PI * i / 16d;
                            pts.Add(new Pt2(half + r * Math.Cos(a), r * Math.Sin(a)));
                        }
                        for (int i = 0; i <= 16; i++)
                        {
                            double a = Math.PI / 2 + Math.PI * i / 16d;
                            pts.Add(new Pt2(-half + r * Math.Cos(a), r * Math.Sin(a)));
                        }
                        // A vertical capsule is built along x with the dimensions swapped by Min
                        // and Max, then rotated 90° by mapping (x, y) to (−y, x).
                        if (!horizontal)
                        {
                            for (int i = 0; i < pts.Count; i++)
                                pts[i] = new Pt2(-pts[i].Y, pts[i].X);
                        }
                        return pts;
                    }
                case ShapeType.Leaf:
                    {
                        // Two unit-radius arcs centred at (∓0.5, 0), each spanning ±π/3, meet at
                        // (0, ±sin π/3), forming a pointed lens. The second loop skips both shared
                        // tips.
                        double span = Math.PI / 3;
                        for (int i = 0; i <= 16; i++)
                        {
                            double a = -span + 2d * span * i / 16d;
                            pts.Add(new Pt2(Math.Cos(a) - 0.5, Math.Sin(a)));
                        }
                        for (int i = 1; i < 16; i++)
                        {
                            double a = Math.PI - span + 2d * span * i / 16d;
                            pts.Add(new Pt2(Math.Cos(a) + 0.5, Math.Sin(a)));
                        }
                        return Normalize(pts, w, h);
                    }
                default:
                    // Any shape without its own case becomes a w by h rectangle.
                    pts.Add(new Pt2(-0.5 * w, -0.5 * h));
                    pts.Add(new Pt2(0.5 * w, -0.5 * h));
                    pts.Add(new Pt2(0.5 * w, 0.5 * h));
                    pts.Add(new Pt2(-0.5 * w, 0.5 * h));
                    return pts;
            }
        }

        /// <summary>
        /// Samples 64 points of |x/(w/2)|ⁿ + |y/(h/2)|ⁿ = 1 by raising the signed cosine and sine
        /// to 2/n. n = 2 gives an ellipse, and larger n pushes the curve toward the box corners.
        /// </summary>
        private static List<Pt2> Superellipse(double w, double h, double n)
        {
            var pts = new List<Pt2>();
            for (int i = 0; i < 64; i++)
            {
                double a = 2 * Math.PI * i / 64d;
                double c = Math.Cos(a);
                double s = Math.Sin(a);
                pts.Add(new Pt2(0.5 * w * Math.Sign(c) * Math.Pow(Math.Abs(c), 2d / n), 0.5 * h * Math.Sign(s) * Math.Pow(Math.Abs(s), 2d / n)));
            }
            return pts;
        }

        private static List<Pt2> RegularPolygon(int n, double unused, double r)
        {
            var pts = new List<Pt2>();
            // Starting at −π/2 + π/n puts two vertices symmetric about the bottom, so the polygon
            // sits on a flat bottom edge. r is the circumradius.
            double start = -Math.PI / 2 + Math.PI / n;
            for (int i = 0; i < n; i++)
            {
                double a = start + 2 * Math.PI * i / n;
                pts.Add(new Pt2(r * Math.Cos(a), r * Math.Sin(a)));
            }
            return pts;
        }

        private static List<Pt2> StarPolygon(int n, double ro, double ri)
        {
            var pts = new List<Pt2>();
            // Produces 2n vertices alternating between outer radius ro and inner radius ri, with
            // the first outer point at the top.
            for (int i = 0; i < 2 * n; i++)
            {
                double r = i % 2 == 0 ? ro : ri;
                double a = Math.PI / 2 + i * Math.PI / n;
                pts.Add(new Pt2(r * Math.Cos(a), r * Math.Sin(a)));
            }
            return pts;
        }

        private static List<Pt2> Rose(int petals, double depth)
        {
            var pts = new List<Pt2>();
            for (int i = 0; i < 120; i++)
            {
                double a = 2 * Math.PI * i / 120d;
                // The radius swings between 0.5 at petal tips and 0.5·(1 − depth) between petals.
                // The quarter-turn offset puts a petal tip at the top.
                double r = 0.5 * (1d - depth * (0.5 - 0.5 * Math.Cos(petals * a)));
                pts.Add(new Pt2(r * Math.Cos(a + Math.PI / 2), r * Math.Sin(a + Math.PI / 2)));
            }
            return pts;
        }

        private static List<Pt2> Foil(int lobes, double rot)
        {
            var pts = new List<Pt2>();
            for (int i = 0; i < 120; i++)
            {
                double a = 2 * Math.PI * i / 120d;
                // |cos(lobes·a/2)| repeats every 2π/lobes, so the radius peaks lobes times at 0.5
                // and falls to 0.275 between lobes. rot turns the result: 0 puts a lobe to the
                // right, and π/2 puts one at the top.
                double r = 0.5 * (0.55 + 0.45 * Math.Pow(Math.Abs(Math.Cos(lobes * a / 2d)), 0.6));
                pts.Add(new Pt2(r * Math.Cos(a + rot), r * Math.Sin(a + rot)));
            }
            return pts;
        }

        /// <summary>
        /// Evaluates a cubic Bézier with control points a, b, c and d using Bernstein weights: t =
        /// 0 returns a and t = 1 returns d.
        /// </summary>
        private static Pt2 Bezier(Pt2 a, Pt2 b, Pt2 c, Pt2 d, double t)
        {
            double u = 1d - t;
            return new Pt2(
                u * u * u * a.X + 3d * u * u * t * b.X + 3d * u * t * t * c.X + t * t * t * d.X,
                u * u * u * a.Y + 3d * u * u * t * b.Y + 3d * u * t * t * c.Y + t * t * t * d.Y);
        }

        /// <summary>
        /// Keeps the part of a closed polygon where nx·x + ny·y ≤ c, in one Sutherland–Hodgman
        /// pass. A vertex exactly on the line is kept without adding an intersection point. The
        /// result can be empty, and an empty input returns an empty list.
        /// </summary>
        public static List<Pt2> ClipHalfPlane(List<Pt2> poly, double nx, double ny, double c)
        {
            var result = new List<Pt2>();
            int count = poly.Count;
            for (int i = 0; i < count; i++)
            {
                Pt2 p = poly[i];
                Pt2 q = poly[(i + 1) % count];
                double dp = nx * p.X + ny * p.Y - c;
                double dq = nx * q.X + ny * q.Y - c;
                if (dp <= 0d)
                    result.Add(p);
                // Only an edge that strictly changes side gets a new point, placed at t = dp/(dp −
                // dq) along it. Example: dp = −1 and dq = 3 give t = 0.25.
                if (dp < 0d && dq > 0d || dp > 0d && dq < 0d)
                {
                    double t = dp / (dp - dq);
                    result.Add(new Pt2(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
                }
            }
            return result;
        }

        public static List<Pt2> Inset(List<Pt2> poly, double d)
        {
            // The input is copied before being oriented counterclockwise, so the caller's list is
            // never reversed.
            List<Pt2> ccw = Orient(new List<Pt2>(poly), true);
            var result = new List<Pt2>(ccw);
            for (int i = 0; i < ccw.Count; i++)
            {
                // Stops early once clipping leaves fewer than three vertices, because later clips
                // cannot rebuild an area.
                if (result.Count < 3)
                    break;
                Pt2 p = ccw[i];
                Pt2 q = ccw[(i + 1) % ccw.Count];
                double dx = q.X - p.X;
                double dy = q.Y - p.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Zero-length edges have no direction and are skipped.
                if (!(len < 1e-09))
                {
                    // For a counterclockwise ring, (dy, −dx) is the outward normal. Keeping n·x ≤
                    // n·p − d leaves only points at least d inside that edge's line.
                    double nx = dy / len;
                    double ny = -dx / len;
                    // Edges are taken from the original ring while clipping the shrinking result.
                    // The output is the intersection of every edge's half-plane moved inward by d,
                    // which for a convex polygon is the inset outline.
                    result = ClipHalfPlane(result, nx, ny, nx * p.X + ny * p.Y - d);
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the shoelace area-weighted centroid. When twice the area is below 1e-12 it returns
        /// the plain vertex average instead, for example the midpoint of a collapsed two-point
        /// ring.
        /// </summary>
        public static Pt2 Centroid(List<Pt2> pts)
        {
            double area2 = 0d;
            double cx = 0d;
            double cy = 0d;
            for (int i = 0; i < pts.Count; i++)
            {
                Pt2 p = pts[i];
                Pt2 q = pts[(i + 1) % pts.Count];
                double cross = p.X * q.Y - q.X * p.Y;
                area2 += cross;
                cx += (p.X + q.X) * cross;
                cy += (p.Y + q.Y) * cross;
            }
            if (Math.Abs(area2) < 1e-12)
            {
                double sx = 0d;
                double sy = 0d;
                foreach (Pt2 p in pts)
                {
                    sx += p.X;
                    sy += p.Y;
                }
                return new Pt2(sx / pts.Count, sy / pts.Count);
            }
            return new Pt2(cx / (3d * area2), cy / (3d * area2));
        }

        /// <summary>
        /// Returns a new list with every point moved toward or away from c by factor k; k = 0.5
        /// halves each point's distance to c.
        /// </summary>
        private static List<Pt2> ScaleAbout(List<Pt2> pts, Pt2 c, double k)
        {
            var result = new List<Pt2>(pts.Count);
            foreach (Pt2 p in pts)
                result.Add(new Pt2(c.X + (p.X - c.X) * k, c.Y + (p.Y - c.Y) * k));
            return result;
        }

        /// <summary>
        /// Moves the bounding box centre to the origin and stretches x and y independently so the
        /// box is exactly w by h. Example: x in [−0.5, 0.5] and y in [−0.4, 0.5] with w = 2 and h =
        /// 1 give sx = 2 and sy = 1/0.9.
        /// </summary>
        private static List<Pt2> Normalize(List<Pt2> pts, double w, double h)
        {
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            foreach (Pt2 p in pts)
            {
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }
            double sx = w / (maxX - minX);
            double sy = h / (maxY - minY);
            double cx = (minX + maxX) / 2d;
            double cy = (minY + maxY) / 2d;
            var result = new List<Pt2>(pts.Count);
            foreach (Pt2 p in pts)
                result.Add(new Pt2((p.X - cx) * sx, (p.Y - cy) * sy));
            return result;
        }

        /// <summary>
        /// Rotates each point counterclockwise by deg degrees about the origin, then translates it,
        /// updating the list in place.
        /// </summary>
        private static void Transform(List<Pt2> pts, double deg, double tx, double ty)
        {
            double rad = deg * Math.PI / 180d;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            for (int i = 0; i < pts.Count; i++)
            {
                Pt2 p = pts[i];
                pts[i] = new Pt2(p.X * cos - p.Y * sin + tx, p.X * sin + p.Y * cos + ty);
            }
        }

        /// <summary>
        /// Shrinks the points uniformly toward the origin, not the box centre, only when the
        /// bounding box exceeds maxW or maxH; k is capped at 1, so points are never enlarged.
        /// Example: a 4 by 2 box with limits 2 by 2 gives k = 0.5.
        /// </summary>
        private static void FitInside(List<Pt2> pts, double maxW, double maxH)
        {
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            foreach (Pt2 p in pts)
            {
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }
            double k = Math.Min(1d, Math.Min(maxW / (maxX - minX), maxH / (maxY - minY)));
            if (k < 1d)
            {
                for (int i = 0; i < pts.Count; i++)
                    pts[i] = new Pt2(pts[i].X * k, pts[i].Y * k);
            }
        }

        /// <summary>
        /// Shoelace formula: positive for counterclockwise rings with y pointing up, negative for
        /// clockwise rings.
        /// </summary>
        public static double SignedArea(List<Pt2> pts)
        {
            double sum = 0d;
            for (int i = 0; i < pts.Count; i++)
            {
                Pt2 p = pts[i];
                Pt2 q = pts[(i + 1) % pts.Count];
                sum += p.X * q.Y - q.X * p.Y;
            }
            return sum / 2d;
        }

        /// <summary>
        /// Reverses the given list in place when its winding differs from the requested one and
        /// returns the same list. A zero-area ring counts as not counterclockwise, so it is
        /// reversed when ccw is true.
        /// </summary>
        public static List<Pt2> Orient(List<Pt2> pts, bool ccw)
        {
            if (SignedArea(pts) > 0d != ccw)
                pts.Reverse();
            return pts;
        }

        public static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        private static double Dist(Pt2 a, Pt2 b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>
        /// Expects lo ≤ hi. A NaN input fails both comparisons and is returned unchanged.
        /// </summary>
        public static double Clamp(double x, double lo, double hi)
        {
            if (x < lo)
                return lo;
            if (x > hi)
                return hi;
            return x;
        }

        /// <summary>
        /// Tiles the wall rectangle [0, L] × [0, H] with pointy-topped hexagons of circumradius
        /// size and splits each into three rhombi. Each rhombus is clipped to the wall, optionally
        /// shrunk by the gap and given a hole, then added to lay.Pieces. rnd is seeded from p.Seed
        /// and handed to PatternValue once per kept piece in loop order, so the same parameters
        /// reproduce the same layout.
        /// </summary>
        private static void BuildRhombille(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            lay.Thickness = Math.Max(0.005, p.PanelDepth);
            double size = Math.Max(0.08, p.CellWidth);
            // √3·size is the width of a pointy-topped hexagon and 1.5·size its row spacing, so
            // alternate rows shifted by half a step interlock.
            double stepX = Math.Sqrt(3d) * size;
            double stepY = 1.5 * size;
            var rnd = new Random(p.Seed);
            double gap = Math.Max(0d, p.GapX);
            double projection = Math.Max(0d, p.Projection);
            // Two extra columns and rows, plus starting at −1, make the grid overhang every wall
            // edge so partial pieces fill the borders.
            int cols = (int)Math.Ceiling(L / stepX) + 2;
            int rows = (int)Math.Ceiling(H / stepY) + 2;
            var wall = new List<Pt2>();
            wall.Add(new Pt2(0d, 0d));
            wall.Add(new Pt2(L, 0d));
            wall.Add(new Pt2(L, H));
            wall.Add(new Pt2(0d, H));
            for (int row = -1; row < rows; row++)
            {
                for (int col = -1; col < cols; col++)
                {
                    // (row % 2 + 2) % 2 maps row −1 to 1, since C# % keeps the sign, so the row
                    // below the wall is offset like the other odd rows.
                    double cx = col * stepX + ((row % 2 + 2) % 2 == 1 ? stepX / 2d : 0d);
                    double cy = row * stepY;
                    var hex = new Pt2[6];
                    for (int k = 0; k < 6; k++)
                    {
                        double a = Math.PI / 2 + k * Math.PI / 3d;
                        hex[k] = new Pt2(cx + size * Math.Cos(a), cy + size * Math.Sin(a));
                    }
                    for (int q = 0; q < 3; q++)
                    {
                        // Rhombus q is the hex centre plus vertices 2q, 2q+1 and 2q+2, so q = 0, 1
                        // and 2 are the three rhombus orientations. q is stored as the piece Tag.
                        var rhomb = new List<Pt2> { new Pt2(cx, cy), hex[2 * q], hex[2 * q + 1], hex[(2 * q + 2) % 6] };
                        bool inside = true;
                        foreach (Pt2 v in rhomb)
                        {
                            if (v.X < -1e-06 || v.X > L + 1e-06 || v.Y < -1e-06 || v.Y > H + 1e-06)
                            {
                                inside = false;
                                break;
                            }
                        }
                        List<Pt2> outline = rhomb;
                        if (!inside)
                        {
                            // Clips to x ≥ 0, x ≤ L, y ≥ 0 and y ≤ H in turn.
                            outline = ClipHalfPlane(ClipHalfPlane(ClipHalfPlane(ClipHalfPlane(rhomb, -1d, 0d, 0d), 1d, 0d, L), 0d, -1d, 0d), 0d, 1d, H);
                            // A whole rhombus here has area (√3/2)·size² ≈ 0.866·size², a third of
                            // the hexagon. Clipped remnants under 15% of that are dropped.
                            if (outline.Count < 3 || Math.Abs(SignedArea(outline)) < 0.15 * size * size * 0.866)
                                continue;
                        }
                        if (gap > 0d)
                            outline = Inset(outline, gap / 2d);
                        if (outline.Count >= 3 && !(Math.Abs(SignedArea(outline)) < 0.0001))
                        {
                            Pt2 c = Centroid(outline);
                            double v = PatternValue(p, c.X / L, c.Y / H, rnd);
                            // The pattern value picks the piece size between MinSize and MaxSize
                            // from the centroid's position as a fraction of the wall.
                            double s = Lerp(p.MinSize, p.MaxSize, v);
                            var piece = new Piece
                            {
                                Outer = Orient(outline, true),
                                F = v,
                                Tag = q,
                                Depth = projection > 0d ? lay.Thickness + projection * q / 2d : 0d
                            };
                            // Only unclipped pieces get holes, so border remnants stay solid.
                            if (inside && s > 0.03)
                            {
                                // With a frame width, the hole is an inset whose depth factor is
                                // 1.5 − s, pinned to [0.4, 1.6]. Example: s = 0.5 gives
                                // 1.0·FrameWidth and s = 1.2 gives 0.4. Otherwise the outline is
                                // scaled about its centroid by s, pinned to [0.05, 0.85].
                                List<Pt2> hole = p.FrameWidth > 0.001
                                    ? Inset(outline, p.FrameWidth * Clamp(1.5 - s, 0.4, 1.6))
                                    : ScaleAbout(outline, c, Clamp(s, 0.05, 0.85));
                                if (hole.Count >= 3 && Math.Abs(SignedArea(hole)) > 0.0002)
                                    piece.Hole = Orient(hole, false);
                            }
                            lay.Pieces.Add(piece);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Even-odd ray cast toward +x: each edge that straddles p's height and crosses to the
        /// right of p toggles the result. The 1e-300 term keeps the denominator from being exactly
        /// zero.
        /// </summary>
        private static bool PointInPoly(List<Pt2> l, Pt2 p)
        {
            bool inside = false;
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
            {
                if (l[i].Y > p.Y != l[j].Y > p.Y
                    && p.X < (l[j].X - l[i].X) * (p.Y - l[i].Y) / (l[j].Y - l[i].Y + 1e-300) + l[i].X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Squared distance from p to segment ab, using the projection parameter clamped to [0, 1].
        /// A segment shorter than 1e-9 is treated as the point a.
        /// </summary>
        private static double SegDist2(Pt2 p, Pt2 a, Pt2 b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            double t = len2 > 1e-18 ? Math.Max(0d, Math.Min(1d, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2)) : 0d;
            double ex = a.X + t * dx - p.X;
            double ey = a.Y + t * dy - p.Y;
            return ex * ex + ey * ey;
        }

        /// <summary>
        /// Runs after the pieces are built: depth and raise variation first, then TreePits, then
        /// material mixing, then the optional joint backing. The backing is inserted last, so none
        /// of the earlier steps touch it. An empty layout returns before any of these steps.
        /// </summary>
        private static void PostPieces(FacadeParameters p, double L, double H, FacadeLayout lay)
        {
            if (lay.Pieces.Count == 0)
                return;
            if (p.ThickVary || p.RaiseVary > 0.0001)
            {
                // ThickMin and ThickMax may be given in either order, and both are floored at
                // 0.002. Example: 0.05 and 0.02 give a range of 0.02 to 0.05, and v = 0.5 gives
                // depth 0.035.
                double thickLo = Math.Max(0.002, Math.Min(p.ThickMin, p.ThickMax));
                double thickHi = Math.Max(0.002, Math.Max(p.ThickMin, p.ThickMax));
                foreach (Piece piece in lay.Pieces)
                {
                    // Only pieces with non-negative tags are varied, so the joint backing (tag −3)
                    // is never touched here.
                    if (piece.Tag >= 0)
                    {
                        double v = Clamp(piece.F, 0d, 1d);
                        if (p.ThickVary)
                            piece.Depth = thickLo + (thickHi - thickLo) * v;
                        if (p.RaiseVary > 0.0001)
                            piece.W0 += p.RaiseVary * v;
                    }
                }
            }
            TreePits(p, L, H, lay);
            if (p.MixMode > 0)
            {
                // A separate seed (Seed·31 + 5) keeps the mixing stream apart from the layout
                // stream. Draws happen only for eligible pieces, so changing which pieces qualify
                // shifts later results.
                var rnd = new Random(p.Seed * 31 + 5);
                double share = Clamp(p.MixShare, 0d, 1d);
                foreach (Piece piece in lay.Pieces)
                {
                    if (piece.Mat == 0 && piece.Tag >= 0)
                    {
                        bool swap;
                        if (p.MixMode == 1)
                        {
                            // Mode 1: each eligible piece switches to material 1 with probability
                            // share.
                            swap = rnd.NextDouble() < share;
                        }
                        else if (p.MixMode == 2)
                        {
                            // Mode 2: the pattern value plus up to ±0.15 of jitter is compared
                            // with share, so low-value areas switch first with a soft edge.
                            swap = piece.F + (rnd.NextDouble() - 0.5) * 0.3 < share;
                        }
                        else if (p.Type == FacadeType.Rhombille)
                        {
                            // Any other mode on a rhombille sends orientation 1 to material 1.
                            swap = piece.Tag == 1;
                        }
                        else
                        {
                            Pt2 c = Centroid(piece.Outer);
                            // Otherwise material alternates in a checkerboard of cells with pitch
                            // cell size plus gap (at least 0.05). Example: pitch 1 and centroid
                            // (2.3, 0.4) give 2 + 0 = 2, an even cell, so the piece stays. A
                            // negative odd sum gives −1, which still counts as odd.
                            swap = ((int)Math.Floor(c.X / Math.Max(0.05, p.CellWidth + p.GapX))
                                    + (int)Math.Floor(c.Y / Math.Max(0.05, p.CellHeight + p.GapY))) % 2 != 0;
                        }
                        if (swap)
                            piece.Mat = 1;
                        // In mode 3 on a rhombille, orientation 2 takes material 2, so the three
                        // orientations end up as materials 0, 1 and 2.
                        if (p.MixMode == 3 && p.Type == FacadeType.Rhombille && piece.Tag == 2)
                            piece.Mat = 2;
                    }
                }
            }
            if (p.JointFill)
            {
                // The wall-sized backing goes at index 0, ahead of every other piece. It uses
                // material 2 and tag −3, and its depth falls back to half the panel thickness with
                // a minimum of 0.004.
                lay.Pieces.Insert(0, new Piece
                {
                    Outer = new List<Pt2> { new Pt2(0d, 0d), new Pt2(L, 0d), new Pt2(L, H), new Pt2(0d, H) },
                    Holes = new List<List<Pt2>>(),
                    F = 1d,
                    Mat = 2,
                    Depth = p.JointDepth > 0.0005 ? p.JointDepth : Math.Max(0.004, lay.Thickness * 0.5),
                    Tag = -3
                });
            }
        }

        /// <summary>
        /// Returns n points on the circle of radius r around c, counterclockwise from angle 0.
        /// </summary>
        private static List<Pt2> Circle(Pt2 c, double r, int n)
        {
            var pts = new List<Pt2>();
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * i / n;
                pts.Add(new Pt2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
            }
            return pts;
        }

        /// <summary>
        /// Copies the layout header and keeps only pieces whose Mat equals m; the kept pieces are
        /// the same objects as in lay, not copies. Fins, Sculpt and Plates go only with material 0.
        /// </summary>
        public static FacadeLayout ByMat(FacadeLayout lay, int m)
        {
            var result = new FacadeLayout
            {
                Type = lay.Type,
                WallLength = lay.WallLength,
                WallHeight = lay.WallHeight,
                Thickness = lay.Thickness
            };
            foreach (Piece piece in lay.Pieces)
            {
                if (piece.Mat == m)
                    result.Pieces.Add(piece);
            }
            if (m == 0)
            {
                result.Fins = lay.Fins;
                result.Sculpt = lay.Sculpt;
                result.Plates = lay.Plates;
            }
            return result;
        }
    }
}
