/*
 * Generates the 2D cross-section of a cornice, string course or plinth, and the blocks and corbels
 * repeated along it. Unit draws each profile as a polyline in unit coordinates, with X as a
 * fraction of projection from the wall and Y as a fraction of height. Profile then scales that
 * polyline, adds Offset and drops near-duplicate vertices. WaveFactor computes the depth
 * multiplier that a caller passes to Profile as waveF. Blocks returns dentil, modillion or tier
 * blocks plus at most one corbel, shaped by CorbelUnit or by CorbelModel's catalog. Names,
 * CorbelNames and Presets hold labels and ready-made parameter sets.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static class CorniceModel
    {
        /// <summary>
        /// Twenty display labels for the profile choices.
        /// </summary>
        public static readonly string[] Names = {
            "Classical crown (Corinthian)", "Dentil cornice", "Modillion cornice", "Cyma recta (ogee)",
            "Cyma reversa", "Cavetto (cove)", "Ovolo (quarter round)", "Torus (half round)",
            "Egyptian gorge", "Gothic drip mould", "Art Deco steps", "Muqarnas tiers (Islamic)",
            "Modern band", "Modern shadow gap", "String course", "Bead and fillet",
            "Torus plinth (base)", "Chamfered plinth (base)", "Stepped plinth (base)", "Parametric wave band" };

        /// <summary>
        /// Boundary between built-in and catalog corbels. Corbel values 1 to 6 are drawn by
        /// CorbelUnit, and any value from 7 up selects CorbelModel.Catalog entry Corbel - 7, so 7
        /// is the first catalog entry. It also equals the number of fixed labels added at the start
        /// of CorbelNames.
        /// </summary>
        public const int SimpleCorbels = 7;
        public static readonly string[] CorbelNames = BuildCorbelNames();
        /// <summary>
        /// The fixed labels follow CorbelUnit's cases: 1 is its default S-curve and 2 to 6 are its
        /// numbered cases. One label per catalog entry follows them, so a CorbelNames index lines
        /// up with the Corbel value that Blocks reads.
        /// </summary>
        static string[] BuildCorbelNames()
        {
            var n = new List<string>();
            n.Add("None");
            n.Add("Scroll console (S-curve)");
            n.Add("Stepped corbel (brick)");
            n.Add("Quarter-round bracket");
            n.Add("Triangular bracket");
            n.Add("Double scroll (modillion)");
            n.Add("Muqarnas corbel (tiers)");
            for (int k = 0; k < CorbelModel.Catalog.Length; k++) n.Add(CorbelModel.Label(k));
            return n.ToArray();
        }

        /// <summary>
        /// Appends n + 1 points on a circle of radius r about (cx, cy), stepping the angle evenly
        /// from a0 to a1 in degrees with both ends included. When a1 is below a0 the arc runs
        /// clockwise. Example: centre (0.06, 0.12), r 0.12, -90 to 0 runs from (0.06, 0) to (0.18,
        /// 0.12). The first point often repeats the caller's last point, and Profile removes such
        /// repeats.
        /// </summary>
        static void Arc(List<Pt2> pts, double cx, double cy, double r, double a0, double a1, int n)
        {
            for (int k = 0; k <= n; k++)
            {
                double a = (a0 + (a1 - a0) * k / n) * Math.PI / 180;
                pts.Add(new Pt2(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
        }

        /// <summary>
        /// Appends an S-shaped transition from (d0, h0) to (d1, h1) as n points, leaving out the
        /// start because the caller has already added it. p is a cosine ease from 0 to 1 with zero
        /// slope at both ends. With recta, depth is eased against a linear height; otherwise height
        /// is eased against a linear depth. Example: at t = 0.25, p ≈ 0.146, so a recta point is
        /// 25% of the way up but only about 15% of the way out.
        /// </summary>
        static void S(List<Pt2> pts, double d0, double h0, double d1, double h1, bool recta, int n)
        {
            for (int k = 1; k <= n; k++)
            {
                double t = (double)k / n;
                double p = 0.5 - 0.5 * Math.Cos(Math.PI * t);
                double dt = recta ? t : p, dp = recta ? p : t;
                pts.Add(new Pt2(d0 + (d1 - d0) * dp, h0 + (h1 - h0) * dt));
            }
        }

        /// <summary>
        /// Every shape starts at (0, 0), on the wall at the bottom, and is closed back to the wall
        /// at (0, 1) after the switch. A profile value with no case yields just those two points.
        /// Some cases stop short of X = 1 or dip below Y = 0, and Profile keeps such points.
        /// </summary>
        static List<Pt2> Unit(CorniceProfile p, CorniceParameters cp)
        {
            var o = new List<Pt2>();
            o.Add(new Pt2(0, 0));
            switch (p)
            {
                case CorniceProfile.ClassicalCrown:
                case CorniceProfile.DentilCornice:
                case CorniceProfile.ModillionCornice:
                    // Crown, dentil and modillion share one outline: a small quarter round at the
                    // bottom, fillets, a flat soffit and a cyma recta crown. Only the depth where
                    // the soffit starts differs.
                    o.Add(new Pt2(0.06, 0));
                    Arc(o, 0.06, 0.12, 0.12, -90, 0, 6);
                    o.Add(new Pt2(0.20, 0.14));
                    o.Add(new Pt2(0.20, 0.20));
                    o.Add(new Pt2(p == CorniceProfile.ClassicalCrown ? 0.30 : 0.24, 0.20));
                    o.Add(new Pt2(0.68, 0.24));
                    o.Add(new Pt2(0.70, 0.24));
                    o.Add(new Pt2(0.70, 0.52));
                    o.Add(new Pt2(0.74, 0.52));
                    o.Add(new Pt2(0.74, 0.58));
                    S(o, 0.74, 0.58, 1.00, 0.92, true, 12);
                    o.Add(new Pt2(1.0, 1.0));
                    break;
                case CorniceProfile.CymaRecta:
                    o.Add(new Pt2(0.08, 0));
                    o.Add(new Pt2(0.08, 0.10));
                    S(o, 0.08, 0.10, 0.92, 0.88, true, 16);
                    o.Add(new Pt2(1.0, 0.88));
                    o.Add(new Pt2(1.0, 1.0));
                    break;
                case CorniceProfile.CymaReversa:
                    o.Add(new Pt2(0.10, 0));
                    o.Add(new Pt2(0.10, 0.10));
                    S(o, 0.10, 0.10, 0.90, 0.88, false, 16);
                    o.Add(new Pt2(1.0, 0.88));
                    o.Add(new Pt2(1.0, 1.0));
                    break;
                case CorniceProfile.Cavetto:
                    o.Add(new Pt2(0.08, 0));
                    o.Add(new Pt2(0.08, 0.08));
                    // The arc about (0.92, 0.08), from 180 to 90 degrees, runs from (0.08, 0.08)
                    // to (0.92, 0.92), giving a concave cove.
                    Arc(o, 0.92, 0.08, 0.84, 180, 90, 14);
                    o.Add(new Pt2(1.0, 0.92));
                    o.Add(new Pt2(1.0, 1.0));
                    break;
                case CorniceProfile.Ovolo:
                    o.Add(new Pt2(0.10, 0));
                    o.Add(new Pt2(0.10, 0.08));
                    // The arc about (0.10, 0.90), from -90 to 0 degrees, runs from (0.10, 0.08) to
                    // (0.92, 0.90), giving a convex quarter round.
                    Arc(o, 0.10, 0.90, 0.82, -90, 0, 14);
                    o.Add(new Pt2(1.0, 0.90));
                    o.Add(new Pt2(1.0, 1.0));
                    break;
                case CorniceProfile.Torus:
                    // A half circle about (0, 0.5) goes from (0, 0) out to X = 0.5 and back to (0,
                    // 1), so this profile reaches only half of Projection. Both arc ends duplicate
                    // the wall points.
                    Arc(o, 0, 0.5, 0.5, -90, 90, 18);
                    break;
                case CorniceProfile.EgyptianGorge:
                    o.Add(new Pt2(0.12, 0));
                    o.Add(new Pt2(0.12, 0.22));
                    o.Add(new Pt2(0.20, 0.22));
                    o.Add(new Pt2(0.20, 0.30));
                    // Depth grows as t to the power 2.2 while height rises linearly, so the curve
                    // hugs the wall low down and flares near the top. At t = 0.5, depth is 0.20 +
                    // 0.80 × 0.218 ≈ 0.37.
                    for (int k = 1; k <= 14; k++)
                    {
                        double t = (double)k / 14;
                        o.Add(new Pt2(0.20 + 0.80 * Math.Pow(t, 2.2), 0.30 + 0.62 * t));
                    }
                    o.Add(new Pt2(1.0, 1.0));
                    break;
                // The underside is flat out to 0.55, then turns up through a small quarter round
                // to the drip. From there the top slopes back to (0.20, 1.0) before the closing
                // point.
                case CorniceProfile.GothicDrip:
                    o.Add(new Pt2(0.55, 0));
                    Arc(o, 0.55, 0.12, 0.12, -90, 0, 6);
                    o.Add(new Pt2(0.67, 0.14));
                    o.Add(new Pt2(1.0, 0.25));
                    o.Add(new Pt2(1.0, 0.35));
                    o.Add(new Pt2(0.20, 1.0));
                    break;
                case CorniceProfile.ArtDecoSteps:
                    o.Add(new Pt2(0.25, 0));
                    o.Add(new Pt2(0.25, 0.25));
                    o.Add(new Pt2(0.50, 0.25));
                    o.Add(new Pt2(0.50, 0.50));
                    o.Add(new Pt2(0.75, 0.50));
                    o.Add(new Pt2(0.75, 0.75));
                    o.Add(new Pt2(1.0, 0.75));
                    o.Add(new Pt2(1.0, 1.0));
                    break;
                case CorniceProfile.MuqarnasTiers:
                    // Four tiers, each 0.25 deep and 0.25 high. Tier t starts at (0.25t, 0.25t),
                    // and its concave quarter arc ends at (0.25t + 0.25, 0.25t + 0.25), which is
                    // the next tier's start. The point added for each tier above 0 therefore
                    // duplicates the previous arc end, and Profile removes it.
                    for (int tier = 0; tier < 4; tier++)
                    {
                        double d0 = tier * 0.25;
                        double h0 = tier * 0.25;
                        if (tier > 0) o.Add(new Pt2(d0, h0));
                        Arc(o, d0 + 0.25, h0, 0.25, 180, 90, 6);
                    }
                    o.Add(new Pt2(1.0, 1.0));
                    break;
                case CorniceProfile.ModernBand:
                    o.Add(new Pt2(0.85, 0));
                    // The front lip drops to Y = -0.06, so this band reaches 6% of Height below
                    // its base line.
                    o.Add(new Pt2(0.85, -0.06));
                    o.Add(new Pt2(1.0, -0.06));
                    o.Add(new Pt2(1.0, 1.0));
                    break;
                case CorniceProfile.ShadowGap:
                    // A neck 0.15 deep runs up the lower 30% of the height, with the full
                    // projection above it.
                    o.Add(new Pt2(0.15, 0));
                    o.Add(new Pt2(0.15, 0.30));
                    o.Add(new Pt2(1.0, 0.30));
                    o.Add(new Pt2(1.0, 1.0));
                    break;
                case CorniceProfile.StringCourse:
                    // The outline widens from 0.6 to full depth by Y = 0.30, keeps a vertical face
                    // up to 0.75, then slopes back to 0.6 at the top.
                    o.Add(new Pt2(0.6, 0));
                    o.Add(new Pt2(0.6, 0.15));
                    o.Add(new Pt2(1.0, 0.30));
                    o.Add(new Pt2(1.0, 0.75));
                    o.Add(new Pt2(0.6, 1.0));
                    break;
                case CorniceProfile.BeadAndFillet:
                    o.Add(new Pt2(0.5, 0));
                    o.Add(new Pt2(0.5, 0.15));
                    // The bead bulges from (0.5, 0.15) out to X = 0.85 at mid-height and back to
                    // (0.5, 0.85).
                    Arc(o, 0.5, 0.5, 0.35, -90, 90, 14);
                    o.Add(new Pt2(0.5, 1.0));
                    break;
                case CorniceProfile.TorusPlinth:
                    // Base profiles start at full depth at the bottom and step or slope back as
                    // they rise.
                    o.Add(new Pt2(1.0, 0));
                    o.Add(new Pt2(1.0, 0.2));
                    // A torus bulges from (0.85, 0.2) out to X = 1.0 and back to (0.85, 0.5). The
                    // next arc, about (0.85, 0.7), curves in to (0.65, 0.7) before a small fillet.
                    Arc(o, 0.85, 0.35, 0.15, -90, 90, 12);
                    Arc(o, 0.85, 0.7, 0.2, -90, -180, 8);
                    o.Add(new Pt2(0.65, 0.82));
                    o.Add(new Pt2(0.55, 0.82));
                    o.Add(new Pt2(0.55, 1.0));
                    break;
                case CorniceProfile.ChamferPlinth:
                    o.Add(new Pt2(1.0, 0));
                    o.Add(new Pt2(1.0, 0.7));
                    o.Add(new Pt2(0.4, 1.0));
                    break;
                case CorniceProfile.StepPlinth:
                    o.Add(new Pt2(1.0, 0));
                    o.Add(new Pt2(1.0, 0.4));
                    o.Add(new Pt2(0.66, 0.4));
                    o.Add(new Pt2(0.66, 0.75));
                    o.Add(new Pt2(0.33, 0.75));
                    o.Add(new Pt2(0.33, 1.0));
                    break;
                case CorniceProfile.ParametricWave:
                    // A plain rectangle; the wave comes only from the waveF multiplier that
                    // Profile applies to depth.
                    o.Add(new Pt2(1.0, 0));
                    o.Add(new Pt2(1.0, 1.0));
                    break;
            }
            o.Add(new Pt2(0.0, 1.0));
            return o;
        }

        /// <summary>
        /// X becomes Offset plus X × projection × waveF, and Y becomes Y × height. Example: with
        /// Projection 0.55, Height 0.7, waveF 1 and Offset 0, unit point (1.0, 0.92) maps to (0.55,
        /// 0.644).
        /// </summary>
        public static List<Pt2> Profile(CorniceParameters cp, double waveF)
        {
            var u = Unit(cp.Profile, cp);
            // Height is floored at 0.02 and projection at 0.01 before waveF is applied, so zero or
            // negative inputs still give an outline of some size. waveF scales depth only.
            double H = Math.Max(0.02, cp.Height), P = Math.Max(0.01, cp.Projection) * waveF;
            var pts = new List<Pt2>(u.Count);
            // Negative unit X is raised to 0, keeping every point at or beyond the Offset plane.
            foreach (var q in u) pts.Add(new Pt2(cp.Offset + Math.Max(0.0, q.X) * P, q.Y * H));
            var cleaned = new List<Pt2>();
            // The first point is always kept. Each later point is kept only if its Manhattan
            // distance from the last kept point exceeds 0.002, which removes repeats such as arc
            // ends meeting their neighbours. Because the comparison is against the last kept
            // point, a run of tiny steps is thinned until their total passes the threshold.
            foreach (var q in pts)
                if (cleaned.Count == 0 || Math.Abs(cleaned[cleaned.Count - 1].X - q.X)
                    + Math.Abs(cleaned[cleaned.Count - 1].Y - q.Y) > 0.002) cleaned.Add(q);
            return cleaned;
        }

        /// <summary>
        /// Each block gets depth and height ranges in the same scaled coordinates as Profile, but
        /// without waveF. Only the dentil, modillion and muqarnas profiles add blocks of their own.
        /// A Corbel value of 0 or below adds no corbel.
        /// </summary>
        public static List<CorniceBlock> Blocks(CorniceParameters cp)
        {
            var bl = new List<CorniceBlock>();
            double H = Math.Max(0.02, cp.Height), P = Math.Max(0.01, cp.Projection), S = Math.Max(0.01, cp.BlockSize);
            double off = cp.Offset;
            switch (cp.Profile)
            {
                case CorniceProfile.DentilCornice:
                    // Example: with Projection 0.5, Height 0.65 and Offset 0, the dentil spans
                    // depth 0.10 to 0.21 and height 0.039 to 0.1365.
                    bl.Add(new CorniceBlock(off + 0.20 * P, off + 0.42 * P, 0.06 * H, 0.21 * H, S));
                    break;
                case CorniceProfile.ModillionCornice:
                    // Two stacked blocks, a long upper one and a short lower one, both given 1.4
                    // times BlockSize as their size argument.
                    bl.Add(new CorniceBlock(off + 0.20 * P, off + 0.66 * P, 0.14 * H, 0.235 * H, S * 1.4));
                    bl.Add(new CorniceBlock(off + 0.20 * P, off + 0.32 * P, 0.06 * H, 0.14 * H, S * 1.4));
                    break;
                case CorniceProfile.MuqarnasTiers:
                    // Each block is inset from its tier's corner; tier 2, for example, spans 0.54
                    // to 0.70 of projection and 0.52 to 0.66 of height.
                    for (int tier = 0; tier < 4; tier++)
                        bl.Add(new CorniceBlock(off + (tier * 0.25 + 0.04) * P, off + (tier * 0.25 + 0.20) * P,
                            (tier * 0.25 + 0.02) * H, (tier * 0.25 + 0.16) * H, S));
                    break;
            }
            if (cp.Corbel >= SimpleCorbels)
            {
                // The catalog index is Corbel - 7, capped at the last entry, so a value that is
                // too large reuses the final catalog shape.
                int k = Math.Min(CorbelModel.Catalog.Length - 1, cp.Corbel - SimpleCorbels);
                // Reach is a fraction of the clamped projection, floored at 0.05; drop and width
                // are absolute values, floored at 0.05 and 0.03.
                double rx = Math.Max(0.05, cp.CorbelReach * P), ch = Math.Max(0.05, cp.CorbelDrop),
                       wd = Math.Max(0.03, cp.CorbelWidth);
                var shape = new List<Pt2>();
                // Outline points are moved out by Offset and lowered by ch, the clamped drop.
                foreach (var q in CorbelModel.Outline(k, wd, ch, rx))
                    shape.Add(new Pt2(off + q.X, q.Y - ch));
                // The bounding box of the placed outline becomes the block's depth and height
                // ranges, with the clamped width as its size.
                double mnp = double.MaxValue, mxp = double.MinValue, mnh = double.MaxValue, mxh = double.MinValue;
                foreach (var q in shape)
                {
                    mnp = Math.Min(mnp, q.X); mxp = Math.Max(mxp, q.X);
                    mnh = Math.Min(mnh, q.Y); mxh = Math.Max(mxh, q.Y);
                }
                var c = new CorniceBlock(mnp, mxp, mnh, mxh, wd);
                c.Shape = shape;
                // Spacing is never below 1.3 times the width. For example, a width of 0.29 forces
                // at least 0.377, so a CorbelSpacing of 0.9 is kept as it is.
                c.Spacing = Math.Max(wd * 1.3, cp.CorbelSpacing);
                // The catalog index is stored one higher than k, and CH keeps the clamped drop
                // alongside the outline.
                c.CatalogPlus1 = k + 1;
                c.CH = ch;
                bl.Add(c);
            }
            else if (cp.Corbel > 0)
            {
                double rx = Math.Max(0.05, cp.CorbelReach * P), drop = Math.Max(0.05, cp.CorbelDrop);
                // Unit Y from 0 to 1 maps to -drop through body, where body is 12% of the height,
                // so the corbel rises into the cornice. Example: with Height 0.6 and CorbelDrop
                // 0.45, body is 0.072, so unit Y 0 maps to -0.45 and Y 1 to 0.072. X is scaled by
                // reach only.
                double body = 0.12 * H;
                var shape = new List<Pt2>();
                foreach (var q in CorbelUnit(cp.Corbel))
                    shape.Add(new Pt2(off + q.X * rx, (-drop) + q.Y * (drop + body)));
                double mnp = double.MaxValue, mxp = double.MinValue, mnh = double.MaxValue, mxh = double.MinValue;
                foreach (var q in shape)
                {
                    mnp = Math.Min(mnp, q.X); mxp = Math.Max(mxp, q.X);
                    mnh = Math.Min(mnh, q.Y); mxh = Math.Max(mxh, q.Y);
                }
                // Size is CorbelWidth floored at 0.03; CatalogPlus1 and CH are not assigned on
                // this path.
                var c2 = new CorniceBlock(mnp, mxp, mnh, mxh, Math.Max(0.03, cp.CorbelWidth));
                c2.Shape = shape;
                c2.Spacing = Math.Max(cp.CorbelWidth * 1.3, cp.CorbelSpacing);
                bl.Add(c2);
            }
            return bl;
        }

        /// <summary>
        /// Every profile except the parametric wave gets 1. With r = Amplitude / Projection, the
        /// factor is 1 - r × (0.5 + 0.5 sin(2π × Waves × u / L)), so depth swings between full and
        /// 1 - r, Waves times over length L. The result is floored at 0.15, and L and Projection
        /// are floored to avoid dividing by zero. Example: Amplitude 0.4 and Projection 0.6 give r
        /// ≈ 0.667, so depth ranges from 1 down to about 0.333.
        /// </summary>
        public static double WaveFactor(CorniceParameters cp, double u, double L)
        {
            if (cp.Profile != CorniceProfile.ParametricWave) return 1.0;
            return Math.Max(0.15, 1.0 - (cp.Amplitude / Math.Max(0.01, cp.Projection)) *
                (0.5 + 0.5 * Math.Sin(2 * Math.PI * cp.Waves * u / Math.Max(0.1, L))));
        }

        /// <summary>
        /// Unit outline for built-in corbels, with X from 0 to 1 as a fraction of reach and Y from
        /// 0 to 1 from bottom to top; Blocks scales and places it. Each shape starts at (0, 0) and
        /// ends along the top at (1, 1) then (0, 1). Any k without a case, including 1, gets the
        /// S-curve console.
        /// </summary>
        public static List<Pt2> CorbelUnit(int k) {
            var o = new List<Pt2>();
            switch (k)
            {
                case 2: // stepped brick corbel
                    // Three equal steps, each rising a third and stepping out a third.
                    o.Add(new Pt2(0.00, 0.00)); o.Add(new Pt2(0.34, 0.00));
                    o.Add(new Pt2(0.34, 0.33)); o.Add(new Pt2(0.67, 0.33));
                    o.Add(new Pt2(0.67, 0.66)); o.Add(new Pt2(1.00, 0.66));
                    o.Add(new Pt2(1.00, 1.00)); o.Add(new Pt2(0.00, 1.00));
                    break;
                case 3: // quarter-round bracket
                    o.Add(new Pt2(0.00, 0.00));
                    o.Add(new Pt2(0.08, 0.00));
                    // A quarter of an ellipse centred at (1, 0), with radius 0.92 across and 1 up,
                    // running from (0.08, 0) to (1, 1).
                    for (int t = 1; t <= 14; t++) {
                        double th = Math.PI / 2 * t / 14.0;
                        o.Add(new Pt2(0.08 + 0.92 * (1 - Math.Cos(th)), Math.Sin(th)));
                    }
                    o.Add(new Pt2(0.00, 1.00));
                    break;
                case 4: // triangular bracket
                    // A straight diagonal from (0.10, 0) to (1.00, 0.88), leaving a thin band
                    // along the top.
                    o.Add(new Pt2(0.00, 0.00)); o.Add(new Pt2(0.10, 0.00));
                    o.Add(new Pt2(1.00, 0.88)); o.Add(new Pt2(1.00, 1.00)); o.Add(new Pt2(0.00, 1.00));
                    break;
                case 5: // double scroll (modillion)
                    o.Add(new Pt2(0.00, 0.00));
                    // The lower scroll is an arc about (0.13, 0.13) with radius 0.13, from 270 to
                    // 432 degrees, running from (0.13, 0) round to about (0.17, 0.25).
                    for (int t = 0; t <= 10; t++) {
                        double th = Math.PI * (1.5 + 0.9 * t / 10.0);
                        o.Add(new Pt2(0.13 + 0.13 * Math.Cos(th), 0.13 + 0.13 * Math.Sin(th)));
                    }
                    // An eased rise to about (0.85, 0.82), then an upper scroll about (0.92, 0.86)
                    // from 210 to 360 degrees. That scroll starts near (0.851, 0.82) and ends at
                    // (1.0, 0.86).
                    for (int t = 1; t <= 14; t++)
                    {
                        double r = (double)t / 14, px = 0.5 - 0.5 * Math.Cos(Math.PI * r);
                        o.Add(new Pt2(0.25 + 0.6 * px, 0.2 + 0.62 * r));
                    }
                    for (int t = 0; t <= 8; t++)
                    {
                        double th = (210 + 150.0 * t / 8) * Math.PI / 180.0;
                        o.Add(new Pt2(0.92 + 0.08 * Math.Cos(th), 0.86 + 0.08 * Math.Sin(th)));
                    }
                    o.Add(new Pt2(1.00, 1.00)); o.Add(new Pt2(0.00, 1.00));
                    break;
                case 6: // Muqarnas — 4 tiers stepping out
                {
                    // Each tier t starts at (0.25t, 0.25t) and adds five points of a concave
                    // quarter arc about (0.25t + 0.25, 0.25t). Each arc ends at the next tier's
                    // start, matching the MuqarnasTiers profile.
                    for (int t = 0; t < 4; t++)
                    {
                        double d0 = t * 0.25, h0 = t * 0.25;
                        if (t == 0) o.Add(new Pt2(0.0, 0.0));
                        else o.Add(new Pt2(d0, h0));
                        for (int s = 1; s <= 5; s++)
                        {
                            double th = Math.PI * (1 - 0.5 * s / 5.0);
                            o.Add(new Pt2(d0 + 0.25 + 0.25 * Math.Cos(th), h0 + 0.25 * Math.Sin(th)));
                        }
                    }
                    o.Add(new Pt2(1.00, 1.00)); o.Add(new Pt2(0.00, 1.00));
                    break;
                }
                // Uses the same lower scroll as the double scroll, then a single eased rise over
                // 16 steps to (1.0, 0.90) before the top edge.
                default: // S-curve console
                    o.Add(new Pt2(0.00, 0.00));
                    for (int t = 0; t <= 10; t++) {
                        double th = Math.PI * (1.5 + 0.9 * t / 10.0);
                        o.Add(new Pt2(0.13 + 0.13 * Math.Cos(th), 0.13 + 0.13 * Math.Sin(th)));
                    }
                    for (int t = 1; t <= 16; t++) {
                        double r = (double)t / 16, px = 0.5 - 0.5 * Math.Cos(Math.PI * r);
                        o.Add(new Pt2(0.25 + 0.75 * px, 0.20 + 0.70 * r));
                    }
                    o.Add(new Pt2(1.00, 1.00));
                    o.Add(new Pt2(0.00, 1.00));
                    break;
            }
            return o;
        }
        /// <summary>
        /// The instances are shared static objects, so editing one in place changes that preset for
        /// every later reader. Corbel values of 7 and above pick catalog entries, with 7 as the
        /// first; the values 4 and 6 use the built-in triangular and muqarnas shapes.
        /// </summary>
        public static readonly Dictionary<string, CorniceParameters> Presets = new Dictionary<string, CorniceParameters> {
            { "Classical · Corinthian crown", new CorniceParameters { Profile = CorniceProfile.ClassicalCrown, Height = 0.7, Projection = 0.55, Material = "Pelvatra - GRC Stone" } },
            { "Classical · Dentil cornice", new CorniceParameters { Profile = CorniceProfile.DentilCornice, Height = 0.65, Projection = 0.5, BlockSize = 0.08, BlockSpacing = 0.16, Material = "Pelvatra - GRC Stone" } },
            { "Classical · Modillion cornice", new CorniceParameters { Profile = CorniceProfile.ModillionCornice, Height = 0.8, Projection = 0.65, BlockSize = 0.12, BlockSpacing = 0.55, Material = "Pelvatra - White Composite" } },
            { "Islamic · Muqarnas tiers", new CorniceParameters { Profile = CorniceProfile.MuqarnasTiers, Height = 0.8, Projection = 0.5, BlockSize = 0.12, BlockSpacing = 0.3, Material = "Pelvatra - Terracotta" } },
            { "Egyptian · Gorge cornice", new CorniceParameters { Profile = CorniceProfile.EgyptianGorge, Height = 0.7, Projection = 0.45, Material = "Pelvatra - GRC Stone" } },
            { "Gothic · Drip mould", new CorniceParameters { Profile = CorniceProfile.GothicDrip, Height = 0.35, Projection = 0.25, Placement = CornicePlacement.AtHeight, Elevation = 3.2, Material = "Pelvatra - GRC Stone" } },
            { "Art Deco · Stepped crown", new CorniceParameters { Profile = CorniceProfile.ArtDecoSteps, Height = 0.6, Projection = 0.40, Material = "Pelvatra - Champagne Aluminium" } },
            { "Modern · Thin band", new CorniceParameters { Profile = CorniceProfile.ModernBand, Height = 0.35, Projection = 0.6, Material = "Pelvatra - White Composite" } },
            { "Modern · Shadow gap", new CorniceParameters { Profile = CorniceProfile.ShadowGap, Height = 0.5, Projection = 0.12, Material = "Pelvatra - Charcoal Metal" } },
            { "Floor line · String course", new CorniceParameters { Profile = CorniceProfile.StringCourse, Placement = CornicePlacement.AtHeight, Elevation = 3.5, Height = 0.25, Projection = 0.12, Material = "Pelvatra - GRC Stone" } },
            { "Floor line · Bead and fillet", new CorniceParameters { Profile = CorniceProfile.BeadAndFillet, Placement = CornicePlacement.AtHeight, Elevation = 3.5, Height = 0.15, Projection = 0.08, Material = "Pelvatra - Brass" } },
            { "Base · Torus plinth", new CorniceParameters { Profile = CorniceProfile.TorusPlinth, Placement = CornicePlacement.Base, Height = 0.6, Projection = 0.2, Material = "Pelvatra - GRC Stone" } },
            { "Base · Chamfered plinth", new CorniceParameters { Profile = CorniceProfile.ChamferPlinth, Placement = CornicePlacement.Base, Height = 0.8, Projection = 0.15, Material = "Pelvatra - Fair-faced Concrete" } },
            { "Base · Stepped plinth", new CorniceParameters { Profile = CorniceProfile.StepPlinth, Placement = CornicePlacement.Base, Height = 0.6, Projection = 0.24, Material = "Pelvatra - GRC Stone" } },
            { "Corbels · Scroll consoles under a crown", new CorniceParameters { Profile = CorniceProfile.ClassicalCrown, Height = 0.6, Projection = 0.55, Corbel = 7, CorbelSpacing = 0.9, CorbelWidth = 0.29, CorbelDrop = 0.68, CorbelReach = 0.85, Material = "Pelvatra - GRC Stone" } },
            { "Corbels · Double scroll modillions", new CorniceParameters { Profile = CorniceProfile.CymaRecta, Height = 0.45, Projection = 0.5, Corbel = 12, CorbelSpacing = 0.75, CorbelWidth = 0.30, CorbelDrop = 0.56, CorbelReach = 0.9, Material = "Pelvatra - White Composite" } },
            { "Corbels · Stepped brick corbel table", new CorniceParameters { Profile = CorniceProfile.StepPlinth, Placement = CornicePlacement.TopOfWall, Height = 0.3, Projection = 0.3, Corbel = 17, CorbelSpacing = 0.6, CorbelWidth = 0.23, CorbelDrop = 0.29, CorbelReach = 0.95, Material = "Pelvatra - Terracotta" } },
            { "Corbels · Quarter-round brackets", new CorniceParameters { Profile = CorniceProfile.ModernBand, Height = 0.3, Projection = 0.6, Corbel = 16, CorbelSpacing = 1.2, CorbelWidth = 0.43, CorbelDrop = 0.54, CorbelReach = 0.9, Material = "Pelvatra - Fair-faced Concrete" } },
            { "Corbels · Block modillions with panels", new CorniceParameters { Profile = CorniceProfile.ClassicalCrown, Height = 0.55, Projection = 0.5, Corbel = 13, CorbelSpacing = 0.6, CorbelWidth = 0.28, CorbelDrop = 0.34, CorbelReach = 0.9, Material = "Pelvatra - GRC Stone" } },
            { "Corbels · Pendant corbels with turned drops", new CorniceParameters { Profile = CorniceProfile.CymaRecta, Height = 0.45, Projection = 0.5, Corbel = 19, CorbelSpacing = 1.1, CorbelWidth = 0.36, CorbelDrop = 0.63, CorbelReach = 0.9, Material = "Pelvatra - White Composite" } },
            { "Corbels · Timber knee brackets", new CorniceParameters { Profile = CorniceProfile.ModernBand, Height = 0.25, Projection = 0.6, Corbel = 21, CorbelSpacing = 1.4, CorbelWidth = 0.19, CorbelDrop = 0.76, CorbelReach = 0.9, Material = "Pelvatra - Warm Timber" } },
            { "Corbels · Triangular steel brackets", new CorniceParameters { Profile = CorniceProfile.ModernBand, Height = 0.2, Projection = 0.8, Corbel = 4, CorbelSpacing = 1.5, CorbelWidth = 0.05, CorbelDrop = 0.6, CorbelReach = 0.95, Material = "Pelvatra - Dark Steel" } },
            { "Corbels · Muqarnas corbels", new CorniceParameters { Profile = CorniceProfile.MuqarnasTiers, Height = 0.6, Projection = 0.45, BlockSize = 0.10, BlockSpacing = 0.3, Corbel = 6, CorbelSpacing = 1.0, CorbelWidth = 0.30, CorbelDrop = 0.55, CorbelReach = 0.9, Material = "Pelvatra - Sandstone" } },
            { "Parametric · Wave band", new CorniceParameters { Profile = CorniceProfile.ParametricWave, Height = 0.6, Projection = 0.6, Waves = 3, Amplitude = 0.4, Material = "Pelvatra - White Composite" } }
        };
    }
}
