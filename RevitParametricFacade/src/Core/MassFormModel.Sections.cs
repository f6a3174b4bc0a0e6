/*
 * Builds the plan outline of a mass from its base kind and sweeps it up the height into rings.
 * BaseOutline makes the plan and SectionBase resamples curved outlines. Place and PlaceAt then
 * move each plan point to height parameter t, applying ripple, wing setback, size profile, skirt,
 * twist, rotation and lean, and Sections stacks the results into rings. VoidRanges and SolidRanges
 * split the height into solid bands around sky-garden gaps, and Extras adds columns through those
 * gaps plus podium and crown blocks. AddOnOf and Composition derive a second mass from a named
 * example and work out the bridge and shared podium joining it to the first.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The complete mass model (no Revit API): the base plan and how it is swept up
    /// through the height into solids, plus the transformations (taper, twist, bulge,
    /// waves, bases, podium, crown setback). Port of Vba/MassForm.bas.
    /// </summary>
    public static partial class MassFormModel
    {
        /// <summary>
        /// The extra mass derived from p (size ratio AddSize, rotation AddRot, style, add-on base),
        /// ox/oy/oz = its offset from p's centre, lift = extra height if floated. Null when no example
        /// is chosen or the chosen one does not exist. Port of AddOnOf.
        /// </summary>
        public static MassFormParameters AddOnOf(MassFormParameters p, out double ox, out double oy, out double oz, out double lift)
        {
            // The out values must be set before any early return; zeros mean no offset and no lift
            // when the result is null.
            lift = 0; oz = 0; oy = 0; ox = 0;
            if (p == null || string.IsNullOrEmpty(p.AddExample)) return null;
            MassFormParameters ex;
            // An unknown example name also yields null instead of throwing.
            if (!Examples.TryGetValue(p.AddExample, out ex)) return null;
            // The example is copied into a fresh instance, so the dictionary entry itself is never
            // scaled or rotated.
            var m = new MassFormParameters();
            Copy(ex, m);
            // Clearing AddExample makes AddOnOf on the copy return null, so an add-on never
            // carries its own add-on.
            m.AddExample = ""; m.CustomKey = "";
            // Clamped to [0.1, 5]: AddSize 8 gives 5, and 0 gives 0.1.
            double s = Math.Max(0.1, Math.Min(5, p.AddSize));
            m.Width *= s; m.Depth *= s; m.Height *= s;
            m.OSize *= s; m.OHeight *= s;
            // Podium and crown heights are scaled only when those features are switched on.
            if (m.Podium != MassPodium.None) m.PodiumHeight *= s;
            if (m.Crown != MassCrown.None) m.CrownHeight *= s;
            m.CopyGap *= s; m.SkirtShift *= s; m.LeanX *= s; m.LeanY *= s; m.BlockShift *= s;
            // The mother's AddRot is added to the example's own rotation, not substituted for it.
            m.Rotation += p.AddRot;
            // Output settings and the base point come from the mother, so both masses are placed
            // in the same frame.
            m.AsGenericModel = p.AsGenericModel; m.Editable = p.Editable; m.MassFloors = p.MassFloors;
            m.BaseX = p.BaseX; m.BaseY = p.BaseY; m.BaseZ = p.BaseZ;
            ox = p.AddX; oy = p.AddY;
            // AddPlace 1 puts the add-on beside the mother, 2 floats it by its own total height,
            // and any other value stacks it on the mother's total height.
            switch (p.AddPlace)
            {
                // Centres sit half of each plan width apart plus 8, plus AddX: mother width 40 and
                // add-on width 20 give ox = 20 + 10 + 8 = 38 when AddX is 0.
                case 1: { double rw, gd; Extent(p, out rw, out gd); double prw, pgd; Extent(m, out prw, out pgd); ox = rw / 2 + prw / 2 + 8 + p.AddX; break; }
                case 2: lift = TotalHeight(m); break;
                default: oz = TotalHeight(p); break;
            }
            // beside plus an add-on podium: both masses are raised by the podium height
            if (p.AddPlace == 1 && p.AddPodium && p.AddPodiumHeight > 0.5) { lift += p.AddPodiumHeight; oz += p.AddPodiumHeight; }
            return m;
        }

        /// <summary>
        /// Geometry of the mother + add-on composition: the bridge (plan endpoints, resting level zL,
        /// top zH and width) and the shared podium pedestal (rect x0 y0 x1 y1 and its height).
        /// Port of Composition.
        /// </summary>
        public static void Composition(MassFormParameters p, out double[] bridges, out double[] podium)
        {
            // Null arrays tell the caller there is no bridge or no podium.
            bridges = null; podium = null;
            double ox, oy, oz, lift;
            var m = AddOnOf(p, out ox, out oy, out oz, out lift);
            if (m == null || p.AddPlace != 1) return;        // the composed junction only exists when both masses are side by side
            double mw, md;
            Extent(p, out mw, out md);
            double rw, rd2;
            Extent(m, out rw, out rd2);
            double totP = TotalHeight(p), totA = TotalHeight(m);
            if (p.AddBridge)
            {
                // The bridge has to fit below the lower of the two masses.
                double lim = Math.Min(totP, totA);
                // The level is a fraction of that limit clamped to [3, lim - 3.5]: lim 100 and
                // level 0.5 give 50, and level 1 gives 96.5; below lim 6.5 the outer Max forces 3.
                double zL = Math.Max(3, Math.Min(lim - 3.5, p.AddBridgeLevel * lim));
                // Floors times floor height, where floor height counts as at least 3: 2 floors at
                // 3.5 give 7, and the result is never under 3.
                double th = Math.Max(3, p.AddBridgeFloors * Math.Max(3, p.FloorHeight));
                // The thickness is trimmed to end at the limit, but never below 3.
                if (zL + th > lim) th = Math.Max(3, lim - zL);
                double dx = ox, dy = oy;
                // The mother sits at the origin, so len is the centre-to-centre distance.
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Under 1 unit apart there is no usable direction, and no bridge is made.
                if (len > 1)
                {
                    double ux = dx / len, uy = dy / len;
                    // The inset is 95% of half the mother's smaller plan extent, at least 2; hr is
                    // the same for the add-on. Both ends of the bridge start this far from each
                    // centre.
                    double h = Math.Max(2, Math.Min(mw, md) / 2 * 0.95);
                    double hr = Math.Max(2, Math.Min(rw, rd2) / 2 * 0.95);
                    // A bridge is made only if more than 0.5 of span remains. The array holds
                    // start x, y, end x, y, zL, top and width.
                    if (len - h - hr > 0.5)
                        bridges = new double[] { ux * h, uy * h, ox - ux * hr, oy - uy * hr, zL, zL + th, Math.Max(2, p.AddBridgeWidth) };
                }
            }
            if (p.AddPodium && p.AddPodiumHeight > 0.5)
            {
                double mg = Math.Max(0, p.AddPodiumMargin);
                // The pedestal is the bounding box of both footprints, mother centred at 0 and
                // add-on at ox, oy, grown by the margin on every side.
                double x0 = Math.Min(-mw / 2, ox - rw / 2) - mg, x1 = Math.Max(mw / 2, ox + rw / 2) + mg;
                double y0 = Math.Min(-md / 2, oy - rd2 / 2) - mg, y1 = Math.Max(md / 2, oy + rd2 / 2) + mg;
                podium = new double[] { x0, y0, x1, y1, p.AddPodiumHeight };
            }
        }

        /// <summary>Plan footprint extent (XY) of the mass, from its preview quads; falls back to Width/Depth.</summary>
        public static void Extent(MassFormParameters p, out double w, out double d)
        {
            // The bounds start inverted so the first point sets both ends.
            double mn = double.MaxValue, mx = double.MinValue, my = double.MaxValue, ny = double.MinValue;
            // Any exception while building the preview is swallowed, and the code falls back to
            // the parameters.
            try
            {
                foreach (var ring in PreviewQuads(p))
                    foreach (var q in ring)
                    {
                        if (q.X < mn) mn = q.X; if (q.X > mx) mx = q.X;
                        if (q.Y < my) my = q.Y; if (q.Y > ny) ny = q.Y;
                    }
            }
            catch { /* fall back below */ }
            // With no points, or zero spread, the plan Width and Depth are used.
            w = mx > mn ? mx - mn : p.Width;
            d = ny > my ? ny - my : p.Depth;
        }

        /// <summary>
        /// The plan outline for the chosen base, centred on the origin, counter-clockwise.
        /// sharp indicates a cornered outline. Port of BaseOutline.
        /// </summary>
        public static List<Pt2> BaseOutline(MassFormParameters p, out bool sharp)
        {
            // Both sizes are floored at 0.5 so no outline collapses to a point.
            double W = Math.Max(0.5, p.Width), D = Math.Max(0.5, p.Depth);
            sharp = false;
            var pts = new List<Pt2>();

            // Curved bases are sampled with 96 vertices.
            int segs = 96;
            switch (p.Base)
            {
                case MassBase.Rectangle:
                    pts = Rect(W, D); sharp = true; break;
                case MassBase.RoundedRectangle:
                    // Roundness of 0 or less uses 0.25. The radius is that fraction of half the
                    // shorter side: 40 × 20 gives 0.25 × 10 = 2.5.
                    pts = Rounded(Rect(W, D), Math.Max(0.05, p.Roundness > 0 ? p.Roundness : 0.25) * Math.Min(W, D) / 2); break;
                case MassBase.Circle:
                    // A circle uses W only; D is ignored.
                    for (int k = 0; k < segs; k++) { double a = 2 * Math.PI * k / segs; pts.Add(new Pt2(Math.Cos(a) * W / 2, Math.Sin(a) * W / 2)); } break;
                case MassBase.Ellipse:
                    for (int k = 0; k < segs; k++) { double a = 2 * Math.PI * k / segs; pts.Add(new Pt2(Math.Cos(a) * W / 2, Math.Sin(a) * D / 2)); } break;
                case MassBase.Triangle:
                    pts = RegularPolygon(3, W, D); sharp = true; break;
                case MassBase.Polygon:
                    // Sides are clamped to 3..24.
                    pts = RegularPolygon(Math.Max(3, Math.Min(24, p.Sides)), W, D); sharp = true; break;
                case MassBase.Star:
                    {
                        // K tips give 2K vertices alternating between the outer radius 1 and the
                        // inner radius f.
                        int K = Math.Max(3, Math.Min(16, p.Sides));
                        // f = 1 - StarDepth kept in [0.1, 0.95], so StarDepth 0.4 puts the inner
                        // vertices at 60% radius.
                        double f = Math.Max(0.1, Math.Min(0.95, 1 - p.StarDepth));
                        for (int i = 0; i < 2 * K; i++)
                        {
                            // Starting at π/2 makes the first tip point along +Y.
                            double ang = Math.PI / 2 + Math.PI * i / K;
                            double r = (i % 2 == 0) ? 1 : f;
                            pts.Add(new Pt2(Math.Cos(ang) * W / 2 * r, Math.Sin(ang) * D / 2 * r));
                        }
                        sharp = true; break;
                    }
                case MassBase.Squircle:
                    {
                        // The superellipse exponent runs from 2 (Roundness 1, an ellipse) to 10
                        // (Roundness 0, nearly a rectangle); Roundness 0.5 gives 6.
                        double e = 2 + 8 * (1 - Math.Max(0, Math.Min(1, p.Roundness)));
                        for (int k = 0; k < segs; k++)
                        {
                            double a = 2 * Math.PI * k / segs, c = Math.Cos(a), s = Math.Sin(a);
                            // Sign times the power of the absolute value keeps every point in the
                            // quadrant of its angle.
                            pts.Add(new Pt2(Math.Sign(c) * Math.Pow(Math.Abs(c), 2.0 / e) * W / 2, Math.Sign(s) * Math.Pow(Math.Abs(s), 2.0 / e) * D / 2));
                        }
                        break;
                    }
                case MassBase.Blob:
                    {
                        // Seeding with p.Seed makes the same seed reproduce the same blob.
                        var rng = new Random(p.Seed);
                        double[] am = new double[5], ph = new double[5];
                        // Five harmonics of 2 to 6 lobes, with amplitudes 0.16/(i+1) scaled by a
                        // random 0.4..1.4 and random phases.
                        for (int i = 0; i < 5; i++) { am[i] = 0.16 / (i + 1) * (0.4 + rng.NextDouble()); ph[i] = rng.NextDouble() * Math.PI * 2; }
                        for (int k = 0; k < segs; k++)
                        {
                            double a = 2 * Math.PI * k / segs, r = 1;
                            // The amplitudes add up to at most about 0.51, so r stays roughly
                            // within 0.49..1.51 and never turns negative.
                            for (int i = 0; i < 5; i++) r += am[i] * Math.Sin((i + 2) * a + ph[i]);
                            pts.Add(new Pt2(Math.Cos(a) * W / 2 * r, Math.Sin(a) * D / 2 * r));
                        }
                        break;
                    }
                case MassBase.Notched:
                    {
                        // The notch, 0.1..0.7 of each side, is cut from the +X +Y corner.
                        double n = Math.Max(0.1, Math.Min(0.7, p.Notch));
                        // Vertex pairs on a unit square are multiplied by W and D.
                        pts = Scale(new double[] { -0.5, -0.5, 0.5, -0.5, 0.5, 0.5 - n, 0.5 - n, 0.5 - n, 0.5 - n, 0.5, -0.5, 0.5 }, W, D);
                        sharp = true; break;
                    }
                case MassBase.YShape:
                    pts = YOutline(W, D, Math.Max(0.1, Math.Min(0.6, p.StarDepth))); sharp = true; break;
                case MassBase.Trefoil:
                    for (int k = 0; k < segs; k++)
                    {
                        // r runs from 0.32 to 1 with three lobes; a = π/2 gives r = 1, so one lobe
                        // points along +Y.
                        double a = 2 * Math.PI * k / segs, r = 0.66 + 0.34 * Math.Cos(3 * (a - Math.PI / 2));
                        pts.Add(new Pt2(Math.Cos(a) * W / 2 * r, Math.Sin(a) * D / 2 * r));
                    }
                    break;
                case MassBase.BundledTubes:
                    // In plan this is the same rectangle as Rectangle.
                    pts = Rect(W, D); sharp = true; break;
                case MassBase.BurjKhalifa:
                    pts = BurjPlan(W / 96.0, 1, 1, 1); sharp = true; break;
                case MassBase.LShape:
                    // The +X +Y corner beyond x 0.05, y -0.05 is removed.
                    pts = Scale(new double[] { -0.5, -0.5, 0.5, -0.5, 0.5, -0.05, 0.05, -0.05, 0.05, 0.5, -0.5, 0.5 }, W, D); sharp = true; break;
                case MassBase.UShape:
                    // The slot is 0.36 of W wide, open to +Y, and reaches down to y = -0.1 of D.
                    pts = Scale(new double[] { -0.5, -0.5, 0.5, -0.5, 0.5, 0.5, 0.18, 0.5, 0.18, -0.1, -0.18, -0.1, -0.18, 0.5, -0.5, 0.5 }, W, D); sharp = true; break;
                case MassBase.Cross:
                    // Each arm is 0.34 of W or D wide.
                    pts = Scale(new double[] { -0.17, -0.5, 0.17, -0.5, 0.17, -0.17, 0.5, -0.17, 0.5, 0.17, 0.17, 0.17, 0.17, 0.5, -0.17, 0.5, -0.17, 0.17, -0.5, 0.17, -0.5, -0.17, -0.17, -0.17 }, W, D); sharp = true; break;
                case MassBase.Crescent:
                    {
                        // The outer arc covers 85% of a turn, centred on +X. The inner arc is a
                        // smaller ellipse, 0.3 W by 0.36 D, shifted 0.2 W toward -X and walked
                        // back. Skipping its end indices gives 2h = 96 vertices.
                        int h = segs / 2;
                        double rm = 2 * Math.PI * 0.85;
                        for (int k = 0; k <= h; k++) { double a = -rm / 2 + rm * k / h; pts.Add(new Pt2(Math.Cos(a) * W / 2, Math.Sin(a) * D / 2)); }
                        for (int k = h - 1; k >= 1; k--) { double a = -rm / 2 + rm * k / h; pts.Add(new Pt2(Math.Cos(a) * W * 0.3 - W * 0.2, Math.Sin(a) * D * 0.36)); }
                        break;
                    }
                case MassBase.Leaf:
                    {
                        // The lower edge is walked left to right and the upper edge right to left.
                        // Both tips have zero half-width and are added once. The half-width
                        // shrinks toward +X by (1 - 0.25 t): at t = 0.5 it is 0.875 × D/2.
                        int h = segs / 2;
                        for (int k = 0; k <= h; k++)
                        {
                            double t = (double)k / h; double x = -W / 2 + W * t;
                            double amp = D / 2 * Math.Sin(Math.PI * t) * (1 - 0.25 * t);
                            pts.Add(new Pt2(x, -amp));
                        }
                        for (int k = h - 1; k >= 1; k--)
                        {
                            double t = (double)k / h; double x = -W / 2 + W * t;
                            double amp = D / 2 * Math.Sin(Math.PI * t) * (1 - 0.25 * t);
                            pts.Add(new Pt2(x, amp));
                        }
                        break;
                    }
                case MassBase.Trapezoid:
                    // The top edge is 0.6 of the bottom edge.
                    pts = Scale(new double[] { -0.5, -0.5, 0.5, -0.5, 0.3, 0.5, -0.3, 0.5 }, W, D); sharp = true; break;
                case MassBase.Kidney:
                    for (int k = 0; k < segs; k++)
                    {
                        double a = 2 * Math.PI * k / segs;
                        // The dent, up to 28%, appears only where cos(a - π/2) > 0 (the +Y half).
                        // Cubing narrows it, and r = 1 over the -Y half.
                        double r = 1 - 0.28 * Math.Pow(Math.Max(0, Math.Cos(a - Math.PI / 2)), 3);
                        pts.Add(new Pt2(Math.Cos(a) * W / 2 * r, Math.Sin(a) * D / 2 * r));
                    }
                    break;
            }

            // RoundedRectangle already spent Roundness on its own corners. Any other cornered
            // outline gets filleted here and is then reported as not sharp.
            if (sharp && p.Roundness > 0.001 && p.Base != MassBase.RoundedRectangle)
            {
                double minEdge = double.MaxValue;
                for (int i = 0; i < pts.Count; i++)
                {
                    // The modulo includes the closing edge from the last vertex back to the first.
                    Pt2 a = pts[i], b = pts[(i + 1) % pts.Count];
                    minEdge = Math.Min(minEdge, Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)));
                }
                // the fillet radius follows the shortest edge so fillets never overrun an edge
                pts = Rounded(pts, Math.Min(p.Roundness, 1.0) * minEdge * 0.45);
                sharp = false;
            }
            // Points are reversed when SignedArea is negative, so every base leaves with one
            // winding sign whatever order its case produced.
            if (LayoutEngine.SignedArea(pts) < 0) pts.Reverse();
            return pts;
        }

        /// <summary>
        /// Four corners starting bottom-left, in counter-clockwise order.
        /// </summary>
        private static List<Pt2> Rect(double W, double D) => new List<Pt2>
        {
            new Pt2(-W / 2, -D / 2), new Pt2(W / 2, -D / 2), new Pt2(W / 2, D / 2), new Pt2(-W / 2, D / 2)
        };

        /// <summary>
        /// Reads x, y pairs; an odd trailing value is ignored.
        /// </summary>
        private static List<Pt2> Scale(double[] xy, double W, double D)
        {
            var o = new List<Pt2>();
            for (int i = 0; i + 1 < xy.Length; i += 2) o.Add(new Pt2(xy[i] * W, xy[i + 1] * D));
            return o;
        }

        /// <summary>
        /// Vertices lie on the W × D ellipse starting at +Y, so a triangle is inscribed and
        /// narrower than W.
        /// </summary>
        private static List<Pt2> RegularPolygon(int k, double W, double D)
        {
            var o = new List<Pt2>();
            for (int i = 0; i < k; i++)
            {
                double a = Math.PI / 2 + 2 * Math.PI * i / k;
                o.Add(new Pt2(Math.Cos(a) * W / 2, Math.Sin(a) * D / 2));
            }
            return o;
        }

        /// <summary>
        /// Each vertex becomes a 9-point arc, so n vertices become up to 9n points; a radius of
        /// about zero returns the input list itself.
        /// </summary>
        private static List<Pt2> Rounded(List<Pt2> poly, double r)
        {
            if (r <= 1e-6) return poly;
            var o = new List<Pt2>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                Pt2 a = poly[(i - 1 + n) % n], b = poly[i], c = poly[(i + 1) % n];
                // u and w point from the corner b toward its previous and next neighbours.
                double ux = a.X - b.X, uy = a.Y - b.Y, wx = c.X - b.X, wy = c.Y - b.Y;
                double lu = Math.Sqrt(ux * ux + uy * uy), lw = Math.Sqrt(wx * wx + wy * wy);
                // A zero-length neighbour edge leaves the vertex unrounded.
                if (lu < 1e-9 || lw < 1e-9) { o.Add(b); continue; }
                ux /= lu; uy /= lu; wx /= lw; wy /= lw;
                double sc = ux * wx + uy * wy;
                // Clamping the cosine keeps halfAng between about 0.022 and 1.55 rad, so tan and
                // sin stay finite and non-zero.
                double halfAng = Math.Acos(Math.Max(-0.999, Math.Min(0.999, sc))) / 2;
                // t is the tangent distance r/tan(half-angle), capped at 49% of the shorter
                // adjacent edge so two fillets on one edge cannot cross. A 90° corner with r = 2
                // gives t = 2.
                double t = Math.Min(r / Math.Tan(halfAng), Math.Min(lu, lw) * 0.49);
                // tx is the radius actually used; it equals r unless the cap shortened t.
                double tx = t * Math.Tan(halfAng);
                Pt2 ta = new Pt2(b.X + ux * t, b.Y + uy * t), tba = new Pt2(b.X + wx * t, b.Y + wy * t);
                double bxv = ux + wx, byv = uy + wy; double lb = Math.Sqrt(bxv * bxv + byv * byv);
                if (lb < 1e-9) { o.Add(b); continue; }
                // The arc centre lies along the bisector at radius / sin(half-angle): 2 / 0.707 ≈
                // 2.83 for the 90° case.
                double R = tx / Math.Sin(halfAng);
                Pt2 cr = new Pt2(b.X + bxv / lb * R, b.Y + byv / lb * R);
                double a1 = Math.Atan2(ta.Y - cr.Y, ta.X - cr.X);
                // The sweep is wrapped into [-π, π] so the arc goes the short way round the
                // corner.
                double da = Math.Atan2(tba.Y - cr.Y, tba.X - cr.X) - a1;
                while (da > Math.PI) da -= 2 * Math.PI;
                while (da < -Math.PI) da += 2 * Math.PI;
                for (int k = 0; k <= 8; k++)
                {
                    double ang = a1 + da * k / 8;
                    o.Add(new Pt2(cr.X + Math.Cos(ang) * tx, cr.Y + Math.Sin(ang) * tx));
                }
            }
            return o;
        }

        /// <summary>n points spaced evenly along the perimeter of the closed outline.</summary>
        public static List<Pt2> Resample(List<Pt2> poly, int n)
        {
            int m = poly.Count;
            // cum[i] is the perimeter length up to vertex i; cum[m] includes the closing edge.
            var cum = new double[m + 1];
            for (int i = 0; i < m; i++)
            {
                Pt2 a = poly[i], b = poly[(i + 1) % m];
                cum[i + 1] = cum[i] + Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
            }
            double total = cum[m];
            var o = new List<Pt2>();
            int seg = 0;
            for (int i = 0; i < n; i++)
            {
                // Samples start at poly[0] and step by total/n along the perimeter.
                double s = total * i / n;
                while (seg < m - 1 && cum[seg + 1] < s) seg++;
                Pt2 a = poly[seg], b = poly[(seg + 1) % m];
                double len = cum[seg + 1] - cum[seg];
                // A zero-length edge yields its start point.
                double f = len > 1e-12 ? (s - cum[seg]) / len : 0;
                o.Add(new Pt2(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f));
            }
            return o;
        }

        /// <summary>Plan scale at height parameter t, from the profile curve plus the wave ripple.</summary>
        public static double SizeAt(MassFormParameters p, double t)
        {
            // t is clamped here, so values outside 0..1 reuse the end sizes.
            t = Math.Max(0, Math.Min(1, t));
            double top = Math.Max(0.02, p.TopScale), mid = Math.Max(0.05, p.MidScale);
            // A linear taper from 1 at the foot to TopScale at the top: top 0.6 at t = 0.5 gives
            // 0.8.
            double lin = 1 + (top - 1) * t;
            double s;
            switch (p.Profile)
            {
                case MassProfile.Taper: s = lin; break;
                case MassProfile.Bulge:
                // Mid above 1 swells and below 1 pinches, peaking at t = 0.5: mid 1.2 with top 1
                // gives 1.2 there.
                case MassProfile.Hourglass: s = lin * (1 + (mid - 1) * Math.Sin(Math.PI * t)); break;
                // The swell peaks near t = 0.37 and ends at t ≈ 0.74. Only when top > 0.99, a
                // flare of up to 18% then rises linearly from t = 0.75 to 1.
                case MassProfile.Vase: s = lin * (1 + (mid - 1) * Math.Sin(Math.PI * Math.Min(1, t * 1.35))) * (1 + 0.18 * Math.Max(0, t - 0.75) / 0.25 * (top > 0.99 ? 1 : 0)); break;
                // The sqrt(1 - t³) term keeps the full size low down and rounds off to TopScale at
                // t = 1.
                case MassProfile.Bullet: s = (1 + (mid - 1) * Math.Sin(Math.PI * Math.Min(1, t * 1.1))) * (top + (1 - top) * Math.Sqrt(Math.Max(0, 1 - Math.Pow(t, 3)))); break;
                case MassProfile.Spire: s = top + (1 - top) * Math.Pow(1 - t, 1.6); break;
                case MassProfile.Pebble: s = top + (1 - top) * Math.Sqrt(Math.Max(0, 1 - t * t)); break;
                case MassProfile.Waves: s = lin * (1 + (mid - 1) * Math.Sin(Math.PI * t)); break;
                // Straight and any other profile stay at 1 and ignore TopScale.
                default: s = 1; break;
            }
            // WaveCount full ripples over the height, at least 0.1: amp 0.1 and count 3 vary the
            // size by ±10% three times.
            if (p.WaveAmp > 1e-6) s *= 1 + p.WaveAmp * Math.Sin(2 * Math.PI * Math.Max(0.1, p.WaveCount) * t);
            // The floor keeps the scale positive even when ripples dip deep.
            return Math.Max(0.02, s);
        }

        /// <summary>Twist angle (degrees) at height parameter t, following the chosen twist curve.</summary>
        public static double TwistAt(MassFormParameters p, double t)
        {
            switch (p.TwistCurve)
            {
                // Smoothstep: 0 at the foot, the full twist at the top, half at t = 0.5, with flat
                // ends.
                case MassTwist.Ease: return p.Twist * t * t * (3 - 2 * t);
                case MassTwist.Accelerating: return p.Twist * t * t;
                // This curve peaks at mid-height and returns to 0 at the top.
                case MassTwist.Wave: return p.Twist * Math.Sin(Math.PI * t);
                case MassTwist.Zigzag:
                    {
                        // A triangle wave over Facets bands: even bands ramp 0 to Twist, odd bands
                        // ramp back. With Facets 4 and t 0.3, g = 1.2, i = 1 and frac 0.2, giving
                        // 0.8 × Twist.
                        int np = Math.Max(1, p.Facets);
                        double g = Math.Max(0, Math.Min(1, t)) * np;
                        int i = (int)Math.Floor(g);
                        double frac = g - i;
                        // At t = 1, g equals np, so the last band is used with frac 1.
                        if (i >= np) { i = np - 1; frac = 1; }
                        return p.Twist * (i % 2 == 0 ? frac : 1 - frac);
                    }
                default: return p.Twist * t;
            }
        }

        private static void LeanAt(MassFormParameters p, double t, out double dx, out double dy)
        {
            // A curved lean grows with t², reaching the full LeanX, LeanY at the top either way.
            double f = p.LeanCurved ? t * t : t;
            dx = p.LeanX * f;
            dy = p.LeanY * f;
        }

        /// <summary>Skirt strength at t: 1 at the foot, fading to 0 at SkirtH.</summary>
        public static double SkirtAt(MassFormParameters p, double t)
        {
            // This zero test is the complement of HasSkirt, so both agree on when a skirt exists.
            if (p.SkirtX <= 1e-6 && p.SkirtY <= 1e-6 && Math.Abs(p.SkirtShift) <= 1e-6) return 0;
            double h = Math.Max(0.02, Math.Min(1, p.SkirtH));
            if (t >= h) return 0;
            // SkirtH 0.25 at t = 0.125 gives 0.5^2.4 ≈ 0.19.
            return Math.Pow(1 - Math.Max(0, t) / h, 2.4);
        }

        public static bool HasSkirt(MassFormParameters p) => p.SkirtX > 1e-6 || p.SkirtY > 1e-6 || Math.Abs(p.SkirtShift) > 1e-6;

        /// <summary>
        /// Places plan point q at height parameter t and level z: ripple, wing setback, size, skirt,
        /// twist, rotation and lean. A zigzag twist runs straight between its facet boundary sections.
        /// </summary>
        public static P3 Place(MassFormParameters p, Pt2 q, double t, double z)
        {
            // The zigzag override applies only when the twist is large enough to see.
            if (p.TwistCurve == MassTwist.Zigzag && System.Math.Abs(p.Twist) > 0.01)
            {
                int np = Math.Max(1, p.Facets);
                double g = Math.Max(0, Math.Min(1, t)) * np;
                // i is capped so t = 1 falls in the last facet.
                int i = Math.Min(np - 1, (int)Math.Floor(g));
                double frac = g - i;
                // On a facet boundary the point is placed directly.
                if (frac > 1e-9 && frac < 1 - 1e-9)
                {
                    // zigzag face: the twist ramp is localised to whichever face t falls in
                    P3 pai = PlaceAt(p, q, (double)i / np, z), pbi = PlaceAt(p, q, (double)(i + 1) / np, z);
                    // Plan positions of the two boundary sections are interpolated linearly and z
                    // is kept, so each facet face is straight instead of following the twist
                    // curve.
                    return new P3(pai.X + (pbi.X - pai.X) * frac, pai.Y + (pbi.Y - pai.Y) * frac, z);
                }
            }
            return PlaceAt(p, q, t, z);
        }

        private static P3 PlaceAt(MassFormParameters p, Pt2 q, double t, double z,
                                 double twist = double.NaN) // NaN → this section's own twist
        {
            double x = q.X, y = q.Y;
            if (p.Ripple > 1e-6 && p.Lobes > 0)
            {
                // The angle is taken on coordinates normalised by Width and Depth, so lobes spread
                // evenly on elongated plans.
                double a = Math.Atan2(y / Math.Max(0.5, p.Depth), x / Math.Max(0.5, p.Width));
                // Spiral advances the lobe phase by 2π × Spiral over the full height, turning the
                // ripple as it rises.
                double rr = 1 + p.Ripple * Math.Sin(p.Lobes * a + 2 * Math.PI * p.Spiral * t);
                x *= rr; y *= rr;
            }
            if (p.WingSetback > 1e-6)
                WingAt(p, ref x, ref y, t);
            double s = SizeAt(p, t);
            // Ripple and wing setback come before the size scale, so they shrink with it; the
            // skirt comes after and works in absolute units.
            x *= s; y *= s;
            double k = SkirtAt(p, t);
            if (k > 0) { x = x * (1 + p.SkirtX * k) + p.SkirtShift * k; y *= 1 + p.SkirtY * k; }
            // An explicit twist replaces the section's own; Rotation is always added.
            double ang = ((double.IsNaN(twist) ? TwistAt(p, t) : twist) + p.Rotation) * Math.PI / 180.0;
            double cz = Math.Cos(ang), sz = Math.Sin(ang);
            double rx = x * cz - y * sz, ry = x * sz + y * cz;
            double lx, ly;
            LeanAt(p, t, out lx, out ly);
            // Lean is added after rotation, so it moves along world X and Y.
            return new P3(rx + lx, ry + ly, z);
        }

        /// <summary>
        /// The plan outline the sections are built from; curved or rippled outlines are
        /// resampled smooth first.
        /// </summary>
        public static List<Pt2> SectionBase(MassFormParameters p, int smoothCount, out bool sharp)
        {
            var basePts = BaseOutline(p, out sharp);
            // A cornered outline with ripple is resampled with at least 8 points per lobe: 12
            // lobes need 96.
            if (p.Ripple > 1e-6 && p.Lobes > 0 && sharp)
            {
                sharp = false;
                basePts = Resample(basePts, Math.Max(smoothCount, p.Lobes * 8));
            }
            else if (!sharp)
                basePts = Resample(basePts, smoothCount);
            return basePts;
        }

        /// <summary>Number of loft sections the body needs: 1 for a plain extrusion, more for twist, waves, profile curves and skirts.</summary>
        public static int SectionCount(MassFormParameters p)
        {
            // A single section is enough when nothing varies with height; ripple without spiral is
            // the same at every level.
            if (!HasSkirt(p) && Math.Abs(p.Twist) <= 0.5 && p.Profile == MassProfile.Straight && p.WaveAmp <= 0.0001
                && Math.Abs(p.LeanX) + Math.Abs(p.LeanY) <= 0.01 && !(p.Ripple > 1e-6 && Math.Abs(p.Spiral) > 0.0001))
            {
                return 1;
            }
            int n = 8;
            // Twist 360 gives 24 sections.
            n = Math.Max(n, (int)(Math.Abs(p.Twist) / 15));          // a section every ~15 deg of twist
            // Six sections per wave.
            if (p.WaveAmp > 0.0001) n = Math.Max(n, (int)(p.WaveCount * 6));
            if (p.Profile == MassProfile.Bullet || p.Profile == MassProfile.Pebble || p.Profile == MassProfile.Spire) n = Math.Max(n, 14);
            // Zigzag uses exactly Facets sections (1..40), skipping the earlier minima, because
            // Place makes each facet straight between boundaries.
            if (p.TwistCurve == MassTwist.Zigzag && Math.Abs(p.Twist) > 0.5) return Math.Max(1, Math.Min(40, p.Facets));
            // About ten sections fall within the skirt: SkirtH 0.2 asks for 50, and the cap makes
            // it 48.
            if (HasSkirt(p)) { n = Math.Max(n, (int)Math.Ceiling(10 / Math.Max(0.05, Math.Min(1, p.SkirtH))));
                                                                                                                 return Math.Min(48, n); }
            return Math.Min(36, n);
        }

        /// <summary>
        /// Void ranges: (t0,t1) t-ranges that stay empty, the sky gardens spread evenly up the body
        /// when no sculpt is set. Port of VoidRanges.
        /// </summary>
        public static List<double[]> VoidRanges(MassFormParameters p)
        {
            var r = new List<double[]>();
            // Sky gardens are dropped whenever a sculpt is set.
            if (p.SkyGardens <= 0 || p.Sculpt != SculptKind.None) return r;
            int n = Math.Min(6, p.SkyGardens);
            double bodyH = Math.Max(1, p.Height);
            // The band in t is GardenFloors × FloorHeight / Height, at least 0.01 and at most
            // 0.6/n: height 200 with 2 floors of 4 gives 0.04. The cap keeps bands apart and
            // inside 0..1.
            double bht = Math.Max(0.01, Math.Min(0.6 / n, Math.Max(1, p.GardenFloors) * Math.Max(1.5, p.FloorHeight) / bodyH));
            for (int i = 0; i < n; i++)
            {
                // Centres at (i+1)/(n+1): n = 3 gives 0.25, 0.5 and 0.75.
                double cc = (i + 1.0) / (n + 1);
                r.Add(new[] { cc - bht / 2, cc + bht / 2 });
            }
            return r;
        }

        public static bool InVoid(MassFormParameters p, double t)
        {
            foreach (var v in VoidRanges(p))
                if (t > v[0] + 1e-6 && t < v[1] - 1e-6) return true;
            return false;
        }

        /// <summary>The solid ranges left after the voids: (t0,t1) t-ranges to solidify. Port of SolidRanges.</summary>
        public static List<double[]> SolidRanges(MassFormParameters p)
        {
            var r = new List<double[]>();
            double prev = 0;
            foreach (var v in VoidRanges(p))
            {
                // Gaps under 1e-4 are skipped; with no voids the only range is [0, 1]. One band at
                // 0.2..0.8 gives [0, 0.2] and [0.8, 1].
                if (v[0] > prev + 1e-4) r.Add(new[] { prev, v[0] });
                prev = v[1];
            }
            if (prev < 0.9999) r.Add(new[] { prev, 1.0 });
            return r;
        }

        /// <summary>Section plan rings (3D points) from t0 to t1. Port of Sections.</summary>
        public static List<List<P3>> Sections(MassFormParameters p, int count, int smoothCount, out bool sharp, double t0, double t1)
        {
            var basePts = SectionBase(p, smoothCount, out sharp);
            var result = new List<List<P3>>();
            double bodyH = Math.Max(1, p.Height);
            // There are count + 1 rings; z is t × height from the foot, not from t0.
            count = Math.Max(1, count);
            for (int i = 0; i <= count; i++)
            {
                double t = t0 + (t1 - t0) * i / count;
                var ring = new List<P3>();
                foreach (var q in basePts) ring.Add(Place(p, q, t, t * bodyH));
                result.Add(ring);
            }
            return result;
        }

        /// <summary>Section plan rings from bottom (t=0) to top (t=1). Port of SectionsAB.</summary>
        public static List<List<P3>> Sections(MassFormParameters p, int count, int smoothCount, out bool sharp)
        {
            var basePts = SectionBase(p, smoothCount, out sharp);
            var result = new List<List<P3>>();
            double bodyH = Math.Max(1, p.Height);
            for (int i = 0; i <= count; i++)
            {
                // count + 1 rings evenly from t = 0 to t = 1.
                double t = (double)i / count;
                var ring = new List<P3>();
                foreach (var q in basePts) ring.Add(Place(p, q, t, t * bodyH));
                result.Add(ring);
            }
            return result;
        }

        /// <summary>Height of the basic body (excludes the podium and crown). Port of BodyTop.</summary>
        public static double BodyTop(MassFormParameters p) => Math.Max(1, p.Height);

        /// <summary>
        /// The ring at the body top: n resampled outline points, a small circle when a sculpt
        /// is set, or the outline half a block below the top when the body is split into blocks.
        /// Port of TopRing.
        /// </summary>
        public static List<P3> TopRing(MassFormParameters p, int n)
        {
            bool sharp;
            var basePts = Resample(BaseOutline(p, out sharp), n);
            var ring = new List<P3>();
            double bodyTop = BodyTop(p);
            if (p.Sculpt != SculptKind.None)
            {
                // small round footprint at the top
                double r = Math.Min(p.Width, p.Depth) * 0.18;
                for (int i = 0; i < n; i++)
                {
                    double a = 2 * Math.PI * i / n;
                    ring.Add(new P3(Math.Cos(a) * r, Math.Sin(a) * r, bodyTop));
                }
                return ring;
            }
            if (p.Blocks > 0)
            {
                int nb = Math.Max(1, p.Blocks);
                // The outline is shaped as at the middle of the top block, (nb - 0.5)/nb (0.875
                // for 4 blocks), but set at the body top.
                foreach (var q in basePts) ring.Add(Place(p, q, (nb - 0.5) / nb, bodyTop));
                return ring;
            }
            foreach (var q in basePts) ring.Add(Place(p, q, 1.0, bodyTop));
            return ring;
        }

        // Plan centroid of a ring.
        private static P3 Centre(List<P3> r)
        {
            double cx = 0, cy = 0;
            foreach (var q in r) { cx += q.X; cy += q.Y; }
            // This is the vertex average, not the area centroid; Z is taken from the first point.
            return new P3(cx / r.Count, cy / r.Count, r[0].Z);
        }

        /// <summary>The podium pedestal, the crown step and the columns through each void, as solid blocks. Port of Extras.</summary>
        public static List<MassBlock> Extras(MassFormParameters p)
        {
            var blocks = new List<MassBlock>();
            double bodyTop = BodyTop(p);
            // Podium and crown blocks come first, then one set of columns per void band.
            blocks.AddRange(PodiumBlocks(p));
            List<bool> sharp;
            blocks.AddRange(CrownBlocks(p, out sharp));
            foreach (var band in VoidRanges(p))
            {
                double z0 = band[0] * Math.Max(1, p.Height), z1 = band[1] * Math.Max(1, p.Height);
                double tc = (band[0] + band[1]) / 2;
                bool sharpOutline;
                var outline = BaseOutline(p, out sharpOutline);
                // Cornered outlines with at most 12 vertices get a column at each corner; others
                // get 8 evenly spaced ones.
                var cen = sharpOutline && outline.Count <= 12 ? outline : Resample(outline, 8);
                // The column radius is 2.5% of the smaller side, kept within 0.35..1.2: 30 gives
                // 0.75.
                double off = Math.Max(0.35, Math.Min(1.2, Math.Min(p.Width, p.Depth) * 0.025));
                foreach (var q in cen)
                {
                    // Points pulled in to 82% are placed at mid-band t, so columns follow that
                    // level's size, twist and lean; z here is unused.
                    P3 c = Place(p, new Pt2(q.X * 0.82, q.Y * 0.82), tc, 0);
                    var b = new MassBlock { Bottom = new List<P3>(), Top = new List<P3>() };
                    for (int i = 0; i < 12; i++)
                    {
                        double a = 2 * Math.PI * i / 12;
                        // Each column is a 12-sided prism reaching 0.05 past the band, so it
                        // overlaps the solids above and below.
                        b.Bottom.Add(new P3(c.X + Math.Cos(a) * off, c.Y + Math.Sin(a) * off, z0 - 0.05));
                        b.Top.Add(new P3(c.X + Math.Cos(a) * off, c.Y + Math.Sin(a) * off, z1 + 0.05));
                    }
                    blocks.Add(b);
                }
            }
            return blocks;
        }
    }
}
