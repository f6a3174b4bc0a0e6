/*
 * Turns fin parameters into fin placements and cross-section outlines for a facade panel, and
 * builds the named preset parameter sets. The layout spaces fin centres along one panel axis and
 * sizes each fin with LengthAt. It then narrows each fin's span to the face region using sampled
 * even-odd spans intersected by Clip, splits it around openings, and emits one KineticFin per
 * surviving piece. Width, Spacing, Depth, Margin and MaxHeight are divided by 100 to get metres.
 * Presets writes heights in metres of a 4.8 m design panel, then converts every entry to
 * percent-of-height mode in a final pass.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    // Geometry helpers for fin facade panels: fin layout with opening cut-outs, fin cross sections and the
    // built-in presets. Profiles are centred across the thickness (x), with the depth running along y.
    public static class KineticFinsModel
    {
        /// <summary>
        /// When more fins than this would fit, the pitch is stretched instead so that exactly this
        /// many fins span the usable length.
        /// </summary>
        public const int MaxFins = 1500;

        public static readonly string[] ShapeNames = { "Flat blade", "Rounded blade", "Wedge (sawtooth)", "Airfoil / lens", "Round tube", "Cross", "L angle", "T section", "V fin", "Diamond", "Hexagon rod", "Ellipse" };
        public static readonly string[] DirectionNames = { "Vertical fins", "Horizontal louvers" };

        // --- fin layout with opening cut-outs -----------------------------------------------------------
        // Fins are spaced along the panel, each one's length taken from the height curve (clamped to the max
        // height), and each fin's span is trimmed around any overlapping opening Rect2 (plan u/v coordinates)
        // so the fin meets the opening edge exactly. Outputs are metres.
        public static List<KineticFin> Fins(KineticFinParameters p, double L, double H,
            List<Rect2> openings) { return Fins(p, L, H, openings, null, false); }

        // Same, plus an in-wall region: when the panel face isn't a full rectangle, only fins crossing the face
        // are emitted and each is clipped to the face outline -- the region is a list of polygons in panel-local
        // metres (0..L, 0..H). alwaysCut cuts the openings out of the fins even when "Avoid openings" is off.
        public static List<KineticFin> Fins(KineticFinParameters p, double L, double H,
            List<Rect2> openings, List<List<Pt2>> region, bool alwaysCut)
        {
            var list = new List<KineticFin>();
            // Vertical fins are spaced along L and run across H; horizontal louvers swap the two,
            // so axis is the spacing direction and across is the fin's running direction.
            bool vert = p.Direction == FinDirection.Vertical;
            double axis = vert ? L : H, across = vert ? H : L;
            // Width is floored at 2 mm and spacing cannot go negative, so a fin always has some
            // thickness even with zero or negative inputs.
            double fw = Math.Max(0.002, p.Width / 100.0), sp = Math.Max(0.0, p.Spacing / 100.0);
            double margin = Math.Max(0.0, p.Margin / 100.0);
            // The 4 mm floor keeps the pitch from reaching zero, which would make the fin count
            // below infinite.
            double pitch = Math.Max(0.004, fw + sp);
            // Counts the fins whose full width fits between the margins. Example: axis 1.0, margin
            // 0, fw 0.05, sp 0.05 gives pitch 0.1 and floor(0.95 / 0.1) + 1 = 10 fins.
            int n = (int)Math.Floor((axis - 2 * margin - fw) / pitch) + 1;
            // A usable length shorter than one fin width floors to -1, so n is 0 and the panel
            // gets no fins.
            if (n < 1) return list;
            // The stretched pitch puts the first and last fin centres exactly fw/2 inside the
            // margins.
            if (n > MaxFins) { pitch = (axis - 2 * margin - fw) / (MaxFins - 1); n = MaxFins; }
            // The slack left after n-1 pitches is split evenly between the two ends to centre the
            // group. In the example above, the slack is 0.95 - 0.9 = 0.05, so p0 = 0.025 + 0.025 =
            // 0.05 and the last fin sits at 0.95, mirroring the first.
            double p0 = margin + fw / 2 + ((axis - 2 * margin - fw) - (n - 1) * pitch) / 2;
            // The cap is at least 5 cm and never longer than the panel side the fins run across.
            double maxLen = Math.Min(across, Math.Max(0.05, p.MaxHeight / 100.0));
            for (int i = 0; i < n; i++)
            {
                double pos = p0 + i * pitch;
                // t is the fin centre normalised to 0..1 along the axis; every motion curve is
                // sampled at it.
                double t = axis > 1e-9 ? pos / axis : 0;
                double len = LengthAt(p, t, across, maxLen);
                // Fins shorter than 2 cm are skipped, but i still advances, so the Index values of
                // emitted fins can have gaps.
                if (len < 0.02) continue;
                // Invert hangs the fin from the far end, Anchor 2 centres it, and any other anchor
                // starts it at 0. Invert takes priority over Anchor.
                double a0 = p.Invert ? (across - len) : ((p.Anchor == 2) ? (across - len) / 2.0 : 0.0);
                double a1 = a0 + len;
                // Holds the per-fin values shared by every piece cut from it. Curve values are in
                // degrees and converted to radians. Depth is scaled by the Scale curve (floored at
                // 0.05) and then floored at 5 mm.
                var unit = new KineticFin
                {
                    Pos = pos, A0 = a0, A1 = a1,
                    Rot = p.Rotation.At(t, 0) * Math.PI / 180.0,
                    Twist = p.Twist.At(t, 0) * Math.PI / 180.0,
                    DepthM = Math.Max(0.005, p.Depth / 100.0 * Math.Max(0.05, p.Scale.At(t, 1))),
                    Off = p.Offset.At(t, 0)
                };
                // Spans are [start, end] pairs along the fin in metres; cutting can turn this into
                // zero, one or several spans.
                var whole = new List<double[]> { new[] { a0, a1 } };
                // An absent, empty or unedited rectangular region leaves the fin whole.
                bool useRegion = region != null && region.Count > 0 && !IsFullRect(region, L, H);
                // The region is sampled along the fin's two edges and its centre line, so a span
                // survives only where all three lines lie inside the face.
                if (useRegion) whole = Clip(whole, Inside(region, vert, pos - fw / 2, pos, pos + fw / 2));
                if (p.AvoidOpenings || alwaysCut) if (openings != null) foreach (var o in openings)
                {
                    // Opening coordinates are swapped so that u is measured along the spacing axis
                    // and v along the fin, as they are for the fin.
                    double u0 = vert ? o.U0 : o.V0, u1 = vert ? o.U1 : o.V1;
                    double v0 = vert ? o.V0 : o.U0, v1 = vert ? o.V1 : o.U1; // along the fin
                    // Openings that do not overlap the fin's width band leave it untouched.
                    if (pos + fw / 2 < u0 || pos - fw / 2 > u1) continue;
                    var pieces = new List<double[]>();
                    foreach (var w in whole)
                    {
                        // Spans entirely before or after the opening are kept as they are.
                        if (v1 <= w[0] || v0 >= w[1]) { pieces.Add(w); continue; }
                        // Leftover stubs of 3 cm or less are dropped. Example: span [0, 3] and
                        // opening v 1..2.98 keep [0, 1] but drop the 0.02 m stub above the
                        // opening.
                        if (v0 - w[0] > 0.03) pieces.Add(new[] { w[0], v0 });
                        if (w[1] - v1 > 0.03) pieces.Add(new[] { v1, w[1] });
                    }
                    whole = pieces;
                }
                // Twist is applied only when the fin stays in one piece; split pieces get zero
                // twist. Every piece keeps Index i so it can be traced back to its fin.
                foreach (var w in whole)
                    list.Add(new KineticFin { Pos = unit.Pos, A0 = w[0], A1 = w[1], Rot = unit.Rot,
                        Twist = whole.Count == 1 ? unit.Twist : 0, DepthM = unit.DepthM, Off = unit.Off, Index = i });
            }
            return list;
        }

        /// <summary>
        /// The axis argument is the length the fin runs across: Fins passes across here, not its
        /// own spacing axis.
        /// </summary>
        public static double LengthAt(KineticFinParameters p, double t, double axis, double maxLen)
        {
            // FillHeight, a missing curve, or a curve with On false all give the full capped
            // length.
            if (p.FillHeight || p.Height == null || !p.Height.On) return maxLen; // fill the host partition
            // In relative mode the curve value is a percentage. Example: 50 with axis 3.0 gives
            // 1.5 m before the clamp to [0, maxLen].
            double len = p.Height.At(t, p.HeightRelative ? 100 : maxLen);
            if (p.HeightRelative) len = len / 100.0 * axis;
            return Math.Max(0.0, Math.Min(maxLen, len));
        }

        // Converts a fin's absolute-length height curve to the "% of height" mode at design height designH,
        // rounded to 0.1 %, and lifts the max height.
        private static void ToRelative(KineticFinParameters k, double designH)
        {
            // Returns early when already relative, so calling it twice does not rescale the points
            // again.
            if (k.HeightRelative) return;
            // Example: a point at 2.4 m with designH 4.8 becomes 50.0 %. Anything above the design
            // height clamps to 100 %.
            foreach (var pt in k.Height.Points) pt[1] = Math.Max(0.0, Math.Min(100.0, Math.Round(pt[1] / designH * 100.0, 1)));
            k.HeightRelative = true;
            // 10000 becomes 100 m after the /100 in Fins, so maxLen is then limited only by the
            // panel side.
            k.MaxHeight = 10000;
        }

        // A single polygon whose points all lie on the rectangle's corners (0,0)..(L,H): the face was never
        // edited, so every fin gets the plain single-piece layout.
        private static bool IsFullRect(List<List<Pt2>> region, double L, double H)
        {
            // Any region made of more than one polygon counts as edited.
            if (region.Count != 1) return false;
            foreach (var q in region[0])
                if ((Math.Abs(q.X) >= 0.01 && Math.Abs(q.X - L) >= 0.01) || (Math.Abs(q.Y) >= 0.01 && Math.Abs(q.Y - H) >= 0.01)) return false;
            return true;
        }

        // Spans of the region along one axis at the given coordinates across it (u across the fin when vert):
        // even-odd crossing intervals at each sample line, intersected across the samples.
        private static List<double[]> Inside(List<List<Pt2>> region, bool vert, params double[] at)
        {
            // Stays null until the first sample line is processed; each later line is intersected
            // with the spans gathered so far.
            List<double[]> common = null;
            foreach (double v in at)
            {
                var xs = new List<double>();
                foreach (var poly in region)
                    for (int i = 0; i < poly.Count; i++)
                    {
                        // The modulo wraps the last vertex back to the first, closing the polygon.
                        var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                        double au = vert ? a.X : a.Y, bu = vert ? b.X : b.Y, av = vert ? a.Y : a.X, bv = vert ? b.Y : b.X;
                        // The half-open test counts a vertex shared by two edges only once. Edges
                        // parallel to the sample line never pass it, so bu - au is never zero in
                        // the division.
                        if ((au <= v && bu > v) || (bu <= v && au > v)) xs.Add(av + (v - au) / (bu - au) * (bv - av));
                    }
                xs.Sort();
                var line = new List<double[]>();
                // After sorting, crossings pair up as entry and exit (even-odd rule), which also
                // treats holes and overlapping polygons as outside.
                for (int i = 0; i + 1 < xs.Count; i += 2)
                    if (xs[i + 1] - xs[i] > 1e-6) line.Add(new[] { xs[i], xs[i + 1] });
                common = common == null ? line : Clip(common, line);
            }
            // An empty list comes back only when no sample coordinates were given.
            return common ?? new List<double[]>();
        }

        /// <summary>
        /// Intersects every span of a with every span of b, keeping only overlaps longer than 3 cm.
        /// Example: [0, 2] against [1.98, 3] leaves nothing. The result is sorted by start.
        /// </summary>
        private static List<double[]> Clip(List<double[]> a, List<double[]> b)
        {
            var outp = new List<double[]>();
            foreach (var p in a) foreach (var q in b)
                {
                    double s = Math.Max(p[0], q[0]), e = Math.Min(p[1], q[1]);
                    if (e - s > 0.03) outp.Add(new[] { s, e });
                }
            outp.Sort(delegate(double[] p, double[] q) { return p[0].CompareTo(q[0]); });
            return outp;
        }

        // --- cross sections (metres, centred across; depth across the wall) ----------------------------
        public static List<Pt2> Section(FinShape s, double w, double d)
        {
            // add shifts every point up by hd, so a shape that fits within ±hd occupies depth
            // 0..d.
            var pts = new List<Pt2>(); double hw = w / 2, hd = d / 2;
            Action<double, double> add = delegate(double x, double y) { pts.Add(new Pt2(x, y + hd)); };
            switch (s)
            {
                case FinShape.RoundedBlade:
                    // The outline is two semicircles of radius hw centred hd - hw from each end,
                    // joined by straight sides. If hw exceeds hd, the two caps cross.
                    for (int i = 0; i <= 8; i++) { double a = Math.PI * i / 8; add(hw * Math.Cos(a), hd - hw + hw * Math.Sin(a)); }
                    for (int i = 0; i <= 8; i++) { double a = Math.PI + Math.PI * i / 8; add(hw * Math.Cos(a), -hd + hw + hw * Math.Sin(a)); }
                    break;
                case FinShape.Wedge:
                    // The back edge is full width and the front edge is 15 % of it.
                    add(-hw, -hd); add(hw, -hd); add(hw * 0.15, hd); add(-hw * 0.15, hd);
                    break;
                case FinShape.Airfoil:
                    // The half-width follows sin(π·t^0.75) and peaks where t^0.75 = 0.5, about 40
                    // % along the depth. The 0.5 mm added keeps the tips from collapsing to a
                    // point.
                    for (int i = 0; i <= 12; i++) { double t = i / 12.0; double y = -hd + d * t; add(hw * Math.Sin(Math.PI * Math.Pow(t, 0.75)) + 0.0005, y); }
                    // Running from 11 down to 1 skips both tips, so those points are not repeated
                    // when the outline closes.
                    for (int i = 11; i >= 1; i--) { double t = i / 12.0; double y = -hd + d * t; add(-hw * Math.Sin(Math.PI * Math.Pow(t, 0.75)) - 0.0005, y); }
                    break;
                case FinShape.Tube:
                    // The radius is the larger of half the width and a quarter of the depth, so a
                    // deep, thin tube becomes a circle of radius d/4.
                    double rr = Math.Max(hw, hd * 0.5);
                    for (int i = 0; i < 16; i++) { double a = 2 * Math.PI * i / 16; add(rr * Math.Cos(a), rr * Math.Sin(a)); }
                    break;
                case FinShape.Ellipse:
                    for (int i = 0; i < 20; i++) { double a = 2 * Math.PI * i / 20; add(hw * Math.Cos(a), hd * Math.Sin(a)); }
                    break;
                case FinShape.Cross:
                    // Both bars are hw thick in total; the crossbar reaches out to the smaller of
                    // hd and 3·hw.
                    double arm = hw * 0.5, cap = Math.Min(hd, hw * 3);
                    add(-arm, -hd); add(arm, -hd); add(arm, -arm); add(cap, -arm); add(cap, arm); add(arm, arm); add(arm, hd); add(-arm, hd); add(-arm, arm); add(-cap, arm); add(-cap, -arm); add(-arm, -arm);
                    break;
                case FinShape.LAngle:
                    // The leg is 60 % of the half-width (at least 2 mm) thick, and the foot
                    // reaches the smaller of half the depth and 4·hw.
                    double th = Math.Max(0.002, hw * 0.6), rch = Math.Min(d * 0.5, hw * 4);
                    add(-hw, -hd); add(-hw + th, -hd); add(-hw + th, hd - th); add(-hw + rch, hd - th); add(-hw + rch, hd); add(-hw, hd);
                    break;
                case FinShape.TSection:
                    // The stem is 60 % of the half-width (at least 2 mm) thick; the flange at the
                    // front spans ±min(0.45·d, 4·hw).
                    double st = Math.Max(0.002, hw * 0.6), sw = Math.Min(d * 0.45, hw * 4);
                    add(-st / 2, -hd); add(st / 2, -hd); add(st / 2, hd - st); add(sw, hd - st); add(sw, hd); add(-sw, hd); add(-sw, hd - st); add(-st / 2, hd - st);
                    break;
                case FinShape.VFin:
                    double tp = Math.Max(0.002, hw * 0.7);
                    // Two legs spread from a narrow root at the back to ±2·hw at the front, with
                    // the inner notch 1.5 stem thicknesses in from the back.
                    add(-tp / 2, -hd); add(tp / 2, -hd); add(hw * 2 + tp / 2, hd); add(hw * 2 - tp / 2, hd); add(0, -hd + tp * 1.5); add(-hw * 2 + tp / 2, hd); add(-hw * 2 - tp / 2, hd);
                    break;
                case FinShape.Diamond:
                    // The diamond is 3.2·hw wide overall.
                    add(0, -hd); add(hw * 1.6, 0); add(0, hd); add(-hw * 1.6, 0);
                    break;
                case FinShape.Hexagon:
                    double hr = Math.Max(hw, hd * 0.5);
                    // The 30° start puts vertices at top and bottom with flat vertical sides; the
                    // radius rule is the same as for the tube.
                    for (int i = 0; i < 6; i++) { double a = Math.PI / 6 + 2 * Math.PI * i / 6; add(hr * Math.Cos(a), hr * Math.Sin(a)); }
                    break;
                // Blade and any shape without its own case get a plain w × d rectangle.
                default: add(-hw, -hd); add(hw, -hd); add(hw, hd); add(-hw, hd); break;
            }
            return pts;
        }

        // --- config: built-in presets --------------------------------------------------------------------
        public static Dictionary<string, KineticFinParameters> Presets()
        {
            var P = new Dictionary<string, KineticFinParameters>();
            // Null rotation, twist and scale curves are replaced by constant MotionCurve(false, …)
            // defaults of 0, 0 and 1. W, S and D are in the same centimetre units that Fins
            // divides by 100.
            Func<FinShape, MotionCurve, MotionCurve, MotionCurve, MotionCurve, double, double, double, string, KineticFinParameters> mk =
                delegate(FinShape sh, MotionCurve hgt, MotionCurve rot, MotionCurve tw, MotionCurve sc, double W, double S, double D, string mat)
                {
                    var k = new KineticFinParameters { Shape = sh, Height = hgt,
                        Rotation = rot ?? new MotionCurve(false, 0, 0, 1, 0), Twist = tw ?? new MotionCurve(false, 0, 0, 1, 0),
                        Scale = sc ?? new MotionCurve(false, 0, 1, 1, 1), Width = W, Spacing = S, Depth = D, Material = mat };
                    return k;
                };
            // Height values are metres on the 4.8 m design panel; the conversion loop below turns
            // them into percentages.
            P["Dune hills (height)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 3.7, 0.22, 6.2, 0.55, 2.9, 0.8, 4.4, 1, 4.8), null, null, null, 5, 5, 30, "Pelvatra - Charcoal Metal");
            P["Twisted ribbon (twist)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 4.8, 1, 4.8), null, new MotionCurve(true, 0, 0, 0.25, -48, 0.5, 47, 0.75, -27, 1, 10), null, 5, 5, 30, "Pelvatra - Charcoal Metal");
            P["Dunes + twist (Pixy style)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 3.7, 0.2, 6, 0.5, 2.9, 0.75, 3.5, 1, 4.8), null, new MotionCurve(true, 0, 0, 0.25, -48, 0.5, 47, 0.75, -27, 1, 10), null, 5, 5, 30, "Pelvatra - Charcoal Metal");
            P["Rotating louvers (rotation)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 4, 1, 4), new MotionCurve(true, 0, -60, 0.5, 60, 1, -60), null, null, 4, 12, 35, "Pelvatra - Champagne Aluminium");
            P["Wave depth (scale)"] = mk(FinShape.RoundedBlade, new MotionCurve(true, 0, 4, 1, 4), null, null, new MotionCurve(true, 0, 0.3, 0.25, 1.6, 0.5, 0.4, 0.75, 1.8, 1, 0.3), 4, 8, 40, "Pelvatra - Warm Timber");
            P["Timber airfoils"] = mk(FinShape.Airfoil, new MotionCurve(true, 0, 4.2, 1, 4.2), new MotionCurve(true, 0, -25, 1, 25), null, new MotionCurve(true, 0, 0.8, 0.5, 1.3, 1, 0.8), 6, 14, 30, "Pelvatra - Warm Timber");
            P["Bamboo tubes"] = mk(FinShape.Tube, new MotionCurve(true, 0, 2.5, 0.3, 4.6, 0.7, 3.2, 1, 4.4), null, null, null, 7, 6, 7, "Pelvatra - Warm Timber");
            P["Mountain skyline"] = mk(FinShape.Wedge, new MotionCurve(true, 0, 1.5, 0.15, 4.5, 0.3, 2.2, 0.5, 5.5, 0.7, 2.6, 0.85, 4, 1, 1.8), null, null, null, 6, 6, 35, "Pelvatra - Corten Steel");
            P["Spiral helix (twist)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 4.5, 1, 4.5), new MotionCurve(true, 0, 0, 1, 180), new MotionCurve(true, 0, 60, 1, 60), null, 4, 10, 30, "Pelvatra - Brass");
            P["Cross rods"] = mk(FinShape.Cross, new MotionCurve(true, 0, 4, 1, 4), new MotionCurve(true, 0, 0, 1, 90), null, null, 6, 18, 18, "Pelvatra - Charcoal Metal");
            P["Angle fins (L)"] = mk(FinShape.LAngle, new MotionCurve(true, 0, 3.5, 0.5, 5, 1, 3.5), new MotionCurve(true, 0, -20, 1, 20), null, null, 3, 15, 30, "Pelvatra - Charcoal Metal");
            P["T-fins rhythm"] = mk(FinShape.TSection, new MotionCurve(true, 0, 4, 1, 4), null, null, new MotionCurve(true, 0, 0.6, 0.5, 1.4, 1, 0.6), 3, 20, 35, "Pelvatra - White Composite");
            P["V-fins"] = mk(FinShape.VFin, new MotionCurve(true, 0, 4, 1, 4), new MotionCurve(true, 0, 0, 0.5, 45, 1, 0), null, null, 3, 22, 25, "Pelvatra - Champagne Aluminium");
            P["Diamond rods"] = mk(FinShape.Diamond, new MotionCurve(true, 0, 3, 0.5, 5, 1, 3), new MotionCurve(true, 0, 0, 1, 90), null, null, 6, 10, 15, "Pelvatra - Bronze");
            P["Hexagon columns"] = mk(FinShape.Hexagon, new MotionCurve(true, 0, 2, 0.2, 4.8, 0.4, 2.6, 0.6, 5, 0.8, 3, 1, 4.2), null, null, null, 8, 6, 10, "Pelvatra - GRC Stone");
            P["Elliptic shells"] = mk(FinShape.Ellipse, new MotionCurve(true, 0, 4.5, 1, 4.5), new MotionCurve(true, 0, -45, 1, 45), new MotionCurve(true, 0, 30, 0.5, -30, 1, 30), null, 6, 10, 25, "Pelvatra - White Composite");
            P["Cascade (hanging)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 1.5, 0.3, 4.2, 0.6, 2, 1, 3.6), null, null, null, 4, 6, 25, "Pelvatra - Brass");
            // Properties that mk does not take are set after the entry is created, so the same key
            // must already exist.
            P["Cascade (hanging)"].Invert = true;
            P["Pushed out wave (offset)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 4, 1, 4), null, null, null, 4, 8, 25, "Pelvatra - Charcoal Metal");
            P["Pushed out wave (offset)"].Offset = new MotionCurve(true, 0, 0, 0.25, 0.6, 0.5, 0, 0.75, 0.6, 1, 0);
            // The 12 m heights pass the 11.9 m test below, so this preset becomes fill-height.
            // ToRelative then overwrites MaxHeight 3000 with 10000.
            P["Horizontal wave louvers"] = mk(FinShape.Blade, new MotionCurve(true, 0, 12, 1, 12), new MotionCurve(true, 0, -40, 0.5, 40, 1, -40), null, new MotionCurve(true, 0, 0.5, 0.5, 1.5, 1, 0.5), 3, 12, 30, "Pelvatra - Champagne Aluminium");
            P["Horizontal wave louvers"].Direction = FinDirection.Horizontal;
            P["Horizontal wave louvers"].MaxHeight = 3000;
            P["Horizontal airfoil sunshades"] = mk(FinShape.Airfoil, new MotionCurve(true, 0, 12, 1, 12), new MotionCurve(true, 0, 20, 1, 20), null, new MotionCurve(true, 0, 1.4, 1, 0.6), 6, 25, 40, "Pelvatra - White Composite");
            P["Horizontal airfoil sunshades"].Direction = FinDirection.Horizontal;
            P["Horizontal airfoil sunshades"].MaxHeight = 3000;
            // This entry is already relative, so ToRelative leaves its curve unchanged.
            P["Timber tube valley"] = KineticFinsModel.DefaultShape();
            P["Ocean swell (double wave)"] = mk(FinShape.RoundedBlade, new MotionCurve(true, 0, 2.2, 0.17, 4.4, 0.34, 2, 0.5, 4.6, 0.67, 2.2, 0.84, 4.3, 1, 2.4), null, null, new MotionCurve(true, 0, 0.6, 0.25, 1.4, 0.5, 0.6, 0.75, 1.4, 1, 0.6), 4, 4, 30, "Pelvatra - White Composite");
            P["Butterfly wings (rotation mirror)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 4.5, 1, 4.5), new MotionCurve(true, 0, -70, 0.5, 0, 1, 70), null, null, 3, 9, 35, "Pelvatra - Champagne Aluminium");
            P["DNA helix (twist + rotation)"] = mk(FinShape.Airfoil, new MotionCurve(true, 0, 4.6, 1, 4.6), new MotionCurve(true, 0, 0, 1, 360), new MotionCurve(true, 0, 90, 1, 90), null, 6, 10, 28, "Pelvatra - Brass");
            P["Breathing louvers (open in the middle)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 4.5, 1, 4.5), new MotionCurve(true, 0, 0, 0.5, 80, 1, 0), null, new MotionCurve(true, 0, 0.6, 0.5, 1.5, 1, 0.6), 3, 10, 30, "Pelvatra - White Composite");
            P["Canyon walls (stepped depth)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 4.8, 1, 4.8), null, null, new MotionCurve(true, 0, 0.4, 0.2, 2.2, 0.4, 0.7, 0.6, 2.6, 0.8, 0.9, 1, 1.8), 5, 5, 30, "Pelvatra - Corten Steel");
            P["Pleated curtain (folds)"] = mk(FinShape.Wedge, new MotionCurve(true, 0, 4.8, 1, 4.8), new MotionCurve(true, 0, -30, 0.125, 30, 0.25, -30, 0.375, 30, 0.5, -30, 0.625, 30, 0.75, -30, 0.875, 30, 1, -30), null, null, 4, 3, 25, "Pelvatra - White Composite");
            P["Sound wave (equaliser)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 1, 0.1, 3.8, 0.2, 1.6, 0.3, 4.6, 0.4, 2.2, 0.5, 4.8, 0.6, 1.8, 0.7, 4.2, 0.8, 1.4, 0.9, 3.4, 1, 1), null, null, null, 8, 4, 22, "Pelvatra - Charcoal Metal");
            P["Fan blades (sunrise)"] = mk(FinShape.Airfoil, new MotionCurve(true, 0, 2, 0.5, 4.8, 1, 2), new MotionCurve(true, 0, -50, 1, 50), null, new MotionCurve(true, 0, 0.6, 0.5, 1.4, 1, 0.6), 5, 12, 35, "Pelvatra - Brass");
            P["Woven basket (horizontal + twist)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 12, 1, 12), null, new MotionCurve(true, 0, 35, 0.5, -35, 1, 35), null, 3, 10, 25, "Pelvatra - Warm Timber");
            P["Woven basket (horizontal + twist)"].Direction = FinDirection.Horizontal;
            P["Woven basket (horizontal + twist)"].MaxHeight = 3000;
            P["Bloom (big in the middle)"] = mk(FinShape.Ellipse, new MotionCurve(true, 0, 2.4, 0.5, 4.8, 1, 2.4), new MotionCurve(true, 0, -40, 0.5, 0, 1, 40), null, new MotionCurve(true, 0, 0.5, 0.5, 2, 1, 0.5), 6, 8, 25, "Pelvatra - White Composite");
            P["Stepped pixels (offset steps)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 4.8, 1, 4.8), null, null, null, 10, 2, 20, "Pelvatra - Bronze");
            P["Stepped pixels (offset steps)"].Offset = new MotionCurve(true, 0, 0, 0.2, 0, 0.21, 0.3, 0.4, 0.3, 0.41, 0.6, 0.6, 0.6, 0.61, 0.3, 0.8, 0.3, 0.81, 0, 1, 0);
            P["Rain curtain (hanging tubes)"] = mk(FinShape.Tube, new MotionCurve(true, 0, 1.2, 0.15, 3.6, 0.3, 2, 0.45, 4.2, 0.6, 1.6, 0.75, 3.8, 0.9, 2.2, 1, 3), null, null, null, 5, 3, 5, "Pelvatra - Brass");
            P["Rain curtain (hanging tubes)"].Invert = true;
            P["Carved grooves (void in the wall)"] = mk(FinShape.Blade, new MotionCurve(true, 0, 2, 0.35, 4.6, 0.7, 1.8, 1, 3.6), null, null, null, 6, 14, 6, "Pelvatra - Charcoal Metal");
            P["Carved grooves (void in the wall)"].Output = 1;

            // Rib presets.
            KineticRibs.AddPresets(P);

            // presets draw their heights in metres of the 4.8 m design panel; present them as % of height, with any
            // height curve that never drops below 11.9 m switched to fill the host partition
            foreach (var kk in P.Values)
            {
                // Checked before ToRelative, because the conversion clamps values to 100 and sets
                // HeightRelative, which would hide the test.
                bool sky = !kk.HeightRelative && kk.Height.Points.TrueForAll(delegate(double[] p) { return p[1] >= 11.9; });
                ToRelative(kk, 4.8);
                // A fill-height preset has every point set to 100 %, so the curve agrees with the
                // filled length if FillHeight is cleared later.
                if (sky) { kk.FillHeight = true; foreach (var pt in kk.Height.Points) pt[1] = 100; }
            }
            return P;
        }

        // The default fin configuration.
        public static KineticFinParameters DefaultShape()
        {
            // Width 6.5 and spacing 1 give a pitch of 7.5 cm. Depth 0.5 yields 5 mm, the DepthM
            // floor, and MaxHeight 10000 leaves the length limited only by the panel.
            var k = new KineticFinParameters();
            k.Shape = FinShape.Tube; k.Direction = FinDirection.Vertical;
            k.Width = 6.5; k.Spacing = 1; k.Depth = 0.5; k.Margin = 0; k.MaxHeight = 10000;
            // The height curve is already in percent, so HeightRelative is set here and the preset
            // conversion skips it.
            k.Height = new MotionCurve(true, 0, 51, 0.28, 24, 0.62, 54, 1, 100); k.HeightRelative = true; k.Material = "Pelvatra - Warm Timber";
            return k;
        }
    }
}
