using System;
using System.Collections.Generic;
using UV = RevitParametricFacade.Core.Mullions.UV;

namespace RevitParametricFacade.Core
{
    // Architect-made mass controls: a base to extrude, a façade skin, and
    // clean Revit-ready output. Built on the same vector core — panels,
    // CC-pleated geometry, members — with nothing inherited from the facade
    // tool's UI.
    public static partial class MassFormModel
    {
        // ONE rule set for the CROWN, used by the preview, the skin and the
        // bake alike — so the building can end in a spire, a slate pyramid, a
        // bronze crown-ring or a lantern + spire instead of meeting the sky in
        // one flat line. `thin` marks blocks a load-bearing skin deliberately
        // skips (spires too thin for the wall-thickness cap).
        public static List<MassBlock> CrownBlocks(MassFormParameters p, out List<bool> thin)
        {
            var blocks = new List<MassBlock>();
            thin = new List<bool>();
            // A copy of the out parameter is needed because C# does not let a local function
            // capture an out parameter.
            var th = thin;
            void Add(MassBlock b, bool isThin) { blocks.Add(b); th.Add(isThin); }
            double bodyTop = BodyTop(p);
            // A crown of 0.5 or less yields no blocks and empty flags, the same as Flat.
            bool any = p.Crown != MassCrown.Flat && p.CrownHeight > 0.5;
            if (any)
            {
                double H = p.CrownHeight;
                var top = TopRing(p, 48);
                P3 c = Centre(top);
                Func<List<P3>, double, double, List<P3>> scale = (ring, k, z) =>
                {
                    var r = new List<P3>();
                    foreach (var q in ring)
                        r.Add(new P3(c.X + (q.X - c.X) * k, c.Y + (q.Y - c.Y) * k, z));
                    return r;
                };
                // R is the shortest distance from the centre to the top ring, floored at 1. With R
                // = 10 the spire base radius is 2.2; small plans fall back to the 0.6 minimum.
                double R = double.MaxValue;
                foreach (var q in top) R = Math.Min(R, Math.Sqrt((q.X - c.X) * (q.X - c.X) + (q.Y - c.Y) * (q.Y - c.Y)));
                R = Math.Max(1.0, R);
                Func<double, double, double, MassBlock> spire = (z0, h, r0) =>
                {
                    var b = new MassBlock { Bottom = new List<P3>(), Top = new List<P3>() };
                    int seg = 16;
                    for (int k = 0; k < seg; k++)
                    {
                        double a = 2 * Math.PI * k / seg;
                        b.Bottom.Add(new P3(c.X + Math.Cos(a) * r0, c.Y + Math.Sin(a) * r0, z0));
                        // The tip is a 0.12-radius ring, not a point, so the top ring keeps 16
                        // distinct vertices.
                        b.Top.Add(new P3(c.X + Math.Cos(a) * 0.12, c.Y + Math.Sin(a) * 0.12, z0 + h));
                    }
                    return b;
                };
                switch (p.Crown)
                {
                    case MassCrown.Spire:
                        // the spire starts just below the roof deck and is
                        // flagged thin, so no skin is hung on it.
                        Add(spire(bodyTop - 0.5, H + 0.5, Math.Max(0.6, R * 0.22)), true);
                        break;
                    case MassCrown.Lantern:
                        blocks.Add(new MassBlock { Bottom = scale(top, 0.62, bodyTop - 0.2), Top = scale(top, 0.62, bodyTop + H) });
                        break;
                    case MassCrown.LanternAndSpire:
                        Add(new MassBlock { Bottom = scale(top, 0.6, bodyTop - 0.2), Top = scale(top, 0.6, bodyTop + H * 0.35) }, false);
                        // The spire starts 0.3 inside the lantern's top (bodyTop + 0.35H) and is
                        // 0.65H + 0.3 tall. Its tip therefore lands exactly at bodyTop + H, the
                        // same top as the other crowns.
                        Add(spire(bodyTop + H * 0.35 - 0.3, H * 0.65 + 0.3, Math.Max(0.5, R * 0.15)), true);
                        break;
                    case MassCrown.SlopedTop:
                        double minX = double.MaxValue, maxX = double.MinValue;
                        foreach (var q in top) { minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X); }
                        var slope = new List<P3>();
                        // The roof rises linearly in world X, from bodyTop + 0.3 at minX to
                        // bodyTop + H + 0.3 at maxX. The 0.1 floor keeps a ring with no X extent
                        // from dividing by zero.
                        foreach (var q in top) slope.Add(new P3(q.X, q.Y, bodyTop + H * (q.X - minX) / Math.Max(0.1, maxX - minX) + 0.3));
                        blocks.Add(new MassBlock { Bottom = scale(top, 1.0, bodyTop - 0.2), Top = slope });
                        break;
                    case MassCrown.Pyramid:
                        blocks.Add(new MassBlock { Bottom = scale(top, 1.0, bodyTop - 0.2), Top = scale(top, 0.04, bodyTop + H) });
                        break;
                    case MassCrown.CrownRing:
                        // stepped, bevelled crown: the ring base swells past the
                        // wall line, a neck rises, and the head crowns over it.
                        blocks.Add(new MassBlock { Bottom = scale(top, 0.97, bodyTop - 0.2), Top = scale(top, 1.04, bodyTop + H * 0.5) });
                        // The head starts 0.1 below the neck's top so the two blocks overlap. It
                        // narrows from 1.04 to 0.82 of the ring.
                        blocks.Add(new MassBlock { Bottom = scale(top, 1.04, bodyTop + H * 0.5 - 0.1), Top = scale(top, 0.82, bodyTop + H) });
                        break;
                }
                // pad the parallel flags for the extra crown blocks (not thin)
                while (th.Count < blocks.Count) th.Add(false);
            }
            return blocks;
        }

        // The crown is the top of the standing form.
        public static double TotalHeight(MassFormParameters p)
        {
            // A custom body, then an organic body, take precedence over the block stack and crown.
            if (!string.IsNullOrEmpty(p.CustomKey)) return CustomShapes.Top(p);
            if (p.Organic != WorldOrganic.None) return WorldMassModel.Top(World(p));
            double b = BodyTop(p);
            // A negative CrownHeight adds nothing.
            if (p.Crown != MassCrown.Flat) b += Math.Max(0, p.CrownHeight);
            return b;
        }

        public static List<MassBlock> BlocksOf(MassFormParameters p, int smoothCount, out bool sharp)
        {
            // These bases build their own blocks, bypassing smoothCount, voids, shift and flare.
            if (p.Base == MassBase.BundledTubes) { sharp = true; return Tubes(p); }
            if (p.Base == MassBase.BurjKhalifa) { sharp = true; return BurjBlocks(p); }
            var ring = SectionBase(p, smoothCount, out sharp);
            var blocks = new List<MassBlock>();
            int n = Math.Max(1, p.Blocks);
            double step = Math.Max(1, p.Height) / n;
            // The gap is clamped to 0–60% of a storey, and the top storey never loses it, so the
            // stack reaches full Height. For example, Height 60 with 20 blocks gives step 3 and a
            // gap of at most 1.8.
            double gap = Math.Max(0, Math.Min(step * 0.6, p.BlockGap));
            for (int i = 0; i < n; i++)
            {
                // Voids and placement are sampled at the storey's mid-height; i = 0 of 20 gives
                // 0.025.
                double frac = (i + 0.5) / n;
                double bz = i * step, tz = (i + 1) * step - (i < n - 1 ? gap : 0);
                // A void storey leaves no block, so the list can hold fewer than Blocks entries.
                if (InVoid(p, frac)) continue; // void: this storey isn't there
                // Alternating ±half of BlockShift offsets neighbouring storeys by the full
                // BlockShift, along the Rotation direction.
                double shift = Math.Abs(p.BlockShift) > 1e-6 ? (i % 2 == 0 ? -0.5 : 0.5) * p.BlockShift : 0;
                double lrad = p.Rotation * Math.PI / 180.0;
                double lcos = Math.Cos(lrad), lsin = Math.Sin(lrad);
                double sx = shift * lcos, sy = shift * lsin; // local-frame shift
                var b = new MassBlock { Bottom = new List<P3>(), Top = new List<P3>() };
                // real zigzag: the mass twist ALTERNATES on every storey
                // instead of climbing one way (the live renderer's rule).
                bool zig = p.TwistCurve == MassTwist.Zigzag && Math.Abs(p.Twist) > 0.01;
                // Each storey twists half of Twist one way and the next storey half the other way.
                double tw = (i % 2 == 0 ? 0.5 : -0.5) * p.Twist;
                foreach (var q in ring)
                {
                    var bp = zig ? PlaceAt(p, q, frac, bz, tw) : Place(p, q, frac, bz);
                    bp = new P3(bp.X + sx, bp.Y + sy, bp.Z);
                    b.Bottom.Add(bp);
                    // Top shares Bottom's plan point, so each block is a vertical prism before
                    // flare.
                    b.Top.Add(new P3(bp.X, bp.Y, tz));
                }
                if (p.BlockFlare > 1e-4) // each block's base pulls in toward its top's centre
                {
                    var cc = Centre(b.Top);
                    // Flare is capped at 0.6, so a base never shrinks below 40% of its top; 0.25
                    // gives k = 0.75.
                    double k = 1 - Math.Min(0.6, p.BlockFlare);
                    for (int m = 0; m < b.Bottom.Count; m++)
                        b.Bottom[m] = new P3(cc.X + (b.Bottom[m].X - cc.X) * k, cc.Y + (b.Bottom[m].Y - cc.Y) * k, bz);
                }
                blocks.Add(b);
            }
            return blocks;
        }

        // Map (s around, t up) onto the massing so skin members ride a tower,
        // including its step-backs.
        public static P3 Surface(MassFormParameters p, List<Pt2> ring, double s, double t)
        {
            // Wraps s into [0, 1), negatives included: s = -0.001 becomes 0.999.
            s -= Math.Floor(s);
            int n = ring.Count;
            double seg = s * n;
            // The % n guards against s * n rounding up to n. A non-empty ring is a precondition.
            int i0 = (int)Math.Floor(seg) % n, i1 = (i0 + 1) % n;
            double fr = seg - Math.Floor(seg);
            var b = ring[i0]; var c = ring[i1];
            var q = new Pt2(b.X + (c.X - b.X) * fr, b.Y + (c.Y - b.Y) * fr);
            // real storey bands: the node rides the stepped header of its
            // band, not a ramp through the glass line
            double tt = t;
            if (p.Blocks > 0 && p.Base != MassBase.BundledTubes)
                tt = (Math.Min(p.Blocks - 1, (int)Math.Floor(t * p.Blocks)) + 0.5) / p.Blocks;
            return Place(p, q, tt, t * Math.Max(1, p.Height));
        }

        public static P3 Normal(MassFormParameters p, List<Pt2> ring, double s, double t)
        {
            const double eps = 0.001;
            var du = Surface(p, ring, s + eps, t) - Surface(p, ring, s - eps, t);
            // The t samples clamp to [0, 1], so at the base and top the difference is one-sided.
            var dv = Surface(p, ring, s, Math.Min(1, t + eps)) - Surface(p, ring, s, Math.Max(0, t - eps));
            if (dv.Len < 1e-9) dv = new P3(0, 0, 1);
            P3 n = new P3(du.Y * dv.Z - du.Z * dv.Y, du.Z * dv.X - du.X * dv.Z, du.X * dv.Y - du.Y * dv.X).Unit;
            // orient outward: away from the body's vertical axis
            P3 here = Surface(p, ring, s, t);
            var axis = new P3(0, 0, 0);
            for (int k = 0; k < 12; k++) axis += Surface(p, ring, k / 12.0, t);
            axis = axis * (1.0 / 12);
            P3 outDir = here - axis;
            // Only the plan component is compared, so "outward" means away from the average of 12
            // ring points at the same height.
            if (n.X * outDir.X + n.Y * outDir.Y < 0) n = n * -1;
            // Halving Z and renormalising tilts the offset toward horizontal.
            return new P3(n.X, n.Y, n.Z * 0.5).Unit; // members lie tangent: little vertical
        }

        // The clean closed ring the skin and surface functions wrap — uniform
        // arc-length spacing, so a detailed plan still gives an even skin.
        public static List<Pt2> SkinRing(MassFormParameters p)
        {
            // 360 samples at even arc length.
            bool unused;
            return Resample(BaseOutline(p, out unused), 360);
        }

        // Typical storey bands; an explicit Bands count overrides the derivation.
        public static int BandCount(MassFormParameters p)
        {
            if (p.Bands > 0) return p.Bands;
            // Height over floor height (floor at least 1.5), clamped to 2–200. For example, 90 /
            // 4.5 gives 20.
            return Math.Max(2, Math.Min(200, (int)Math.Round(Math.Max(1, p.Height) / Math.Max(1.5, p.FloorHeight))));
        }

        // The member budget, refit until the member count fits. `build` makes the
        // member set from the current params; `scaleParams` shrinks an axis.
        public static List<Seg3> FitSkin(MassFormParameters p, out string note)
        {
            return Mullions.Fit(p,
                q => SkinMembers(q),
                (q, f) =>
                {
                    int bands = BandCount(q);
                    // Returning null tells Fit there is nothing left to shrink: 6 divisions and 2
                    // bands are the floors used below.
                    if (q.Divisions <= 6 && bands <= 2) return null;
                    // A serialize round-trip gives a separate copy, so shrinking never changes the
                    // parameters the caller holds.
                    var c = SettingsStore.Deserialize<MassFormParameters>(SettingsStore.Serialize(q));
                    var pat = q.Skin == MassSkin.Mullions ? Mullions.FromName(q.Pattern) : MullionPattern.None;
                    if (pat == MullionPattern.Vertical && bands > 2)
                        // keep every grid vertical; fewer storeys (strength last)
                        c.Bands = Math.Max(2, Math.Min(bands - 1, (int)(bands * f * f)));
                    else if (pat == MullionPattern.Horizontal && q.Divisions > 6)
                        // keep every grid horizontal; fewer rings (strength last)
                        c.Divisions = Math.Max(6, Math.Min(q.Divisions - 1, (int)(q.Divisions * f * f)));
                    else
                    {
                        c.Divisions = Math.Max(6, Math.Min(q.Divisions - 1, (int)(q.Divisions * f)));
                        // The Math.Max(2, ...) cap stops bands - 1 from dropping below the 2-band
                        // floor when only 2 are left.
                        c.Bands = Math.Max(2, Math.Min(Math.Max(2, bands - 1), (int)(bands * f)));
                    }
                    return c;
                }, MaxSkinMembers, out note);
        }

        // The member list the skin draws: the existing body (panels, mullions,
        // fins, bands) plus, when the form's crown is allowed to wear a skin
        // (see CrownSkinKind), the crown's own skin in the SAME material — a
        // continuous rhythm from roof to crown, audited in real members by the
        // same rule. Organic blobs, sculpt holds and loaded custom bodies ride
        // bare (those toggles own their own rules).
        public static List<Seg3> SkinMembers(MassFormParameters p)
        {
            var body = BodySkinMembers(p);
            // These bodies never get a crown skin; CrownSkinKind also returns None for them.
            if (p.Organic != WorldOrganic.None || p.Sculpt != SculptKind.None || !string.IsNullOrEmpty(p.CustomKey)) return body;
            var crown = CrownMembers(p);
            if (crown.Count == 0) return body;
            var all = new List<Seg3>(body);
            all.AddRange(crown);
            return all;
        }

        // The skin the crown wears — None when the crown carries no members:
        // the crown is flat or too low, the body is organic, sculpted or
        // custom, or the crown skin is opted out.
        public static MassSkin CrownSkinKind(MassFormParameters p)
        {
            if (p.Crown == MassCrown.Flat || p.CrownHeight <= 0.5
                || p.Organic != WorldOrganic.None || p.Sculpt != SculptKind.None
                || !string.IsNullOrEmpty(p.CustomKey)) return MassSkin.None;
            if (p.CrownSkin == 1) return p.Skin;
            // CrownSkin 1 mirrors the body skin; 2 and up select enum value CrownSkin - 1, capped
            // at 5. Zero or less means no crown skin.
            if (p.CrownSkin >= 2) return (MassSkin)Math.Min(5, p.CrownSkin - 1);
            return MassSkin.None;
        }

        // point on a crown block's ruled quad (parameters as the pyramidal
        // face parameterises it)
        static P3 BlockAt(MassBlock b, double s, double t)
        {
            s -= Math.Floor(s);
            int n = b.Bottom.Count;
            double seg = s * n;
            int i0 = (int)Math.Floor(seg) % n, i1 = (i0 + 1) % n;
            double fr = seg - Math.Floor(seg);
            var bb = b.Bottom[i0] + (b.Bottom[i1] - b.Bottom[i0]) * fr;
            var tt = b.Top[i0] + (b.Top[i1] - b.Top[i0]) * fr;
            return bb + (tt - bb) * t;
        }
        // outward unit normal of a crown block's ruled quad (the body rule,
        // anchored on the block's own base ring)
        static P3 BlockNormal(MassBlock b, double s, double t)
        {
            const double eps = 0.001;
            var du = BlockAt(b, s + eps, t) - BlockAt(b, s - eps, t);
            var dv = BlockAt(b, s, Math.Min(1, t + eps)) - BlockAt(b, s, Math.Max(0, t - eps));
            var n = new P3(du.Y * dv.Z - du.Z * dv.Y, du.Z * dv.X - du.X * dv.Z, du.X * dv.Y - du.Y * dv.X);
            if (n.Len < 1e-9) n = new P3(0, 0, 1);
            n = n.Unit;
            var here = BlockAt(b, s, t);
            var axis = new P3(0, 0, 0);
            for (int k = 0; k < 12; k++) axis += BlockAt(b, k / 12.0, t);
            axis = axis * (1.0 / 12);
            var outDir = here - axis;
            // A rise above the ring centre counts toward outward, but a drop below it does not.
            if (n.X * outDir.X + n.Y * outDir.Y + n.Z * Math.Max(0, outDir.Z) < 0) n = n * -1;
            return n;
        }
        static double BlockHeight(MassBlock b)
        {
            double z0 = 0, z1 = 0;
            foreach (var q in b.Bottom) z0 += q.Z;
            foreach (var q in b.Top) z1 += q.Z;
            // This is the mean of Top Z minus Bottom Z, so a sloped top gives its average height.
            // It assumes Top has as many points as Bottom.
            return Math.Abs(z1 - z0) / Math.Max(1, b.Bottom.Count);
        }

        // The crown's skin — the SAME member generator the body uses, mapped
        // onto each crown block's ruled quad parameters (the pyramidal face),
        // so Divisions means one ring count around the perimeter and one
        // floor-spaced count per block's own height. Thin (spire) blocks
        // carry no skin.
        public static List<Seg3> CrownMembers(MassFormParameters p)
        {
            var members = new List<Seg3>();
            MassSkin skin = CrownSkinKind(p);
            // Panels produce no members here; CrownPanels draws them as plates.
            if (skin == MassSkin.None || skin == MassSkin.Panels) return members;
            List<bool> thin;
            var blocks = CrownBlocks(p, out thin);
            double off = p.MemberDepth / 2.0 + 0.03;
            for (int ci = 0; ci < blocks.Count; ci++)
            {
                if (thin[ci]) continue; // spire — too thin for the wall cap
                var b = blocks[ci];
                double h = Math.Max(1, BlockHeight(b));
                int div = Math.Max(4, Math.Min(400, p.Divisions));
                // Bands come from each block's own height, at least one. For example, a 12-high
                // block with FloorHeight 4 gets 3.
                int bands = Math.Max(1, (int)Math.Round(h / Math.Max(1.5, p.FloorHeight)));
                Func<double, double, P3> at = (s, t) => BlockAt(b, s, t) + BlockNormal(b, s, t) * off;
                Func<double, double, P3> nrm = (s, t) => BlockNormal(b, s, t);
                double memberH = Math.Max(0.8, h / 20.0);
                if (skin == MassSkin.Mullions)
                {
                    var pat = Mullions.FromName(p.Pattern);
                    // On the crown a missing pattern falls back to Grid. On the body the same case
                    // yields no members.
                    if (pat == MullionPattern.None) pat = MullionPattern.Grid;
                    // A spiral of 0 keeps crown members untwisted, whatever the body's Twist.
                    members.AddRange(Mullions.Map(Mullions.Generate(pat, div, bands, 0, true,
                        false, p.Seed), at, nrm, memberH));
                }
                else
                {
                    var part = new List<UVSeg>();
                    if (skin == MassSkin.VerticalFins || skin == MassSkin.FinsAndBands)
                        for (int i = 0; i < div; i++)
                            part.Add(new UVSeg(new UV((double)i / div, 0), new UV((double)i / div, 1)));
                    if (skin == MassSkin.HorizontalBands || skin == MassSkin.FinsAndBands)
                        for (int j = 0; j <= bands; j++)
                        {
                            double v = (double)j / bands;
                            for (int i = 0; i < div; i++)
                                part.Add(new UVSeg(new UV((double)i / div, v), new UV((double)(i + 1) / div, v)));
                        }
                    members.AddRange(Mullions.Map(part, at, nrm, memberH));
                }
            }
            return members;
        }

        // Crown panels (when the user keeps the skin on the crown): the same
        // facade field engine mapped onto each block's parameters.
        static void CrownPanels(MassFormParameters p, Mesh3 m, ref int count)
        {
            if (CrownSkinKind(p) != MassSkin.Panels) return;
            List<bool> thin;
            var blocks = CrownBlocks(p, out thin);
            double off = 0.04, depth = Math.Max(0.01, p.MemberDepth * 0.4);
            double total = Math.Max(1, p.Height);
            for (int ci = 0; ci < blocks.Count; ci++)
            {
                if (thin[ci]) continue;
                var b = blocks[ci];
                double h = Math.Max(1, BlockHeight(b));
                int div = Math.Max(4, Math.Min(240, p.Divisions));
                int bands = Math.Max(1, (int)Math.Round(h / Math.Max(1.5, p.FloorHeight)));
                // Caps each crown block at 700 panels by trimming both counts 10% per pass. For
                // example, 240×5 becomes 216×4 and then 194×3 = 582.
                while (div * bands > 700) { div = Math.Max(4, (int)(div * 0.9)); bands = Math.Max(1, (int)(bands * 0.9)); }
                for (int j = 0; j < bands; j++)
                    for (int i = 0; i < div; i++)
                    {
                        double tA = (double)i / div, tB = (double)(i + 1) / div;
                        double vA = (double)j / bands, vB = (double)(j + 1) / bands;
                        double tm = (tA + tB) / 2, vm = (vA + vB) / 2;
                        P3 nrm = BlockNormal(b, tm, vm);
                        P3[] q = { BlockAt(b, tA, vA), BlockAt(b, tB, vA), BlockAt(b, tB, vB), BlockAt(b, tA, vB) };
                        var center = (q[0] + q[1] + q[2] + q[3]) * 0.25;
                        // Skips slivers whose bottom and top edges are both under 0.05, such as
                        // quads near a pyramid tip.
                        if ((q[1] - q[0]).Len < 0.05 && (q[2] - q[3]).Len < 0.05) continue;
                        for (int v = 0; v < 4; v++)
                        {
                            var dd = q[v] - center; double dl = dd.Len;
                            // Corners farther than 0.08 from the centre pull in by 0.04, leaving a
                            // joint between neighbouring panels. All four corners then lift 0.05
                            // along the normal.
                            if (dl > off * 2) q[v] = center + dd * ((dl - off) / dl);
                            q[v] = q[v] + nrm * 0.05;
                        }
                        double val = PanelValue(p, tm, center.Z / total);
                        // Openness is clamped to [0, 0.92], so a frame always keeps some width.
                        double open = Math.Max(0, Math.Min(0.92, p.MinOpen + (p.MaxOpen - p.MinOpen) * val));
                        // Under 4% open the panel is one solid plate. Otherwise four trapezoid
                        // plates frame an opening scaled by open: 0.5 puts the inner corners
                        // halfway to the centre. Either case counts as one panel.
                        if (open < 0.04)
                        {
                            Plate(m, q, nrm, depth);
                            count++;
                        }
                        else
                        {
                            var inward = new P3[4];
                            for (int v = 0; v < 4; v++) inward[v] = center + (q[v] - center) * open + nrm * 0.05;
                            for (int e = 0; e < 4; e++)
                            {
                                int f = (e + 1) % 4;
                                Plate(m, new[] { q[e], q[f], inward[f], inward[e] }, nrm, depth);
                            }
                            count++;
                        }
                    }
            }
        }

        // The body's own member list, before the crown is added on top.
        static List<Seg3> BodySkinMembers(MassFormParameters p)
        {
            // The organic members are copied, so the caller's list never aliases World's own list.
            // An empty list is returned when OSkin is off.
            if (p.Organic != WorldOrganic.None)
            {
                // the organic blob's own skin members, when its skin is on —
                // one member set for the bake and the live preview alike.
                return p.OSkin ? new List<Seg3>(World(p).Members) : new List<Seg3>();
            }
            var members = new List<Seg3>();
            if (p.Sculpt != SculptKind.None)
                return SculptSkin(p);
            if (p.Skin == MassSkin.None)
                return members;
            if (p.Skin == MassSkin.Panels)
                return members; // surface skin rendered after baking
            if (UsesBlocks(p))
                return BlockSkin(p);
            var ring = SkinRing(p);
            int div = Math.Max(4, Math.Min(400, p.Divisions));
            int bands = BandCount(p);
            double off = p.MemberDepth / 2.0 + 0.03;
            Func<double, double, P3> at = (s, t) =>
            {
                P3 pt = Surface(p, ring, s, t);
                P3 nr = Normal(p, ring, s, t);
                return pt + nr * off;
            };
            Func<double, double, P3> nrm = (s, t) => Normal(p, ring, s, t);
            // Member depth scales with body height, at least 0.8. A 120-high body gets 3.
            double height = Math.Max(0.8, p.Height / 40.0); // thin mullion depth

            List<UVSeg> parts;
            if (p.Skin == MassSkin.Mullions)
            {
                var pat = Mullions.FromName(p.Pattern);
                if (pat == MullionPattern.None) return members;
                // the skin spirals by the mass Twist in turns (degrees / 360);
                // Ribbons keep their own spiral setting.
                double mspiral = pat == MullionPattern.Ribbons
                    ? (Math.Abs(p.Spiral) > 0.01 && p.Ripple <= 1e-6 ? p.Spiral : 0.75)
                    : p.Twist / 360.0;
                var pattern = Mullions.Generate(pat, div, bands, mspiral, true,
                    false, p.Seed);
                return OutOfVoids(p, Mullions.Map(pattern, at, nrm, height));
            }

            parts = new List<UVSeg>();
            if (p.Skin == MassSkin.VerticalFins || p.Skin == MassSkin.FinsAndBands)
                for (int i = 0; i < div; i++) parts.Add(new UVSeg(new UV((double)i / div, 0), new UV((double)i / div, 1)));
            if (p.Skin == MassSkin.HorizontalBands || p.Skin == MassSkin.FinsAndBands)
                for (int j = 0; j <= bands; j++)
                {
                    double v = (double)j / bands;
                    for (int i = 0; i < div; i++) parts.Add(new UVSeg(new UV((double)i / div, v), new UV((double)(i + 1) / div, v)));
                }
            return OutOfVoids(p, Mullions.Map(parts, at, nrm, height));
        }

        // the skin holds off voids: a member that passes THROUGH a void
        // storey (a mid-storey void, or any member of a column void at that
        // height) is dropped whole
        static List<Seg3> OutOfVoids(MassFormParameters p, List<Seg3> list)
        {
            var vr = VoidRanges(p);
            if (vr.Count == 0) return list;
            double total = Math.Max(1, p.Height);
            var keep = new List<Seg3>();
            foreach (var s in list)
            {
                double zm = (s.A.Z + s.B.Z) / 2.0;
                // The member is dropped if its midpoint or either end falls in a void. Heights are
                // fractions of Height, floored at 1.
                if (!InVoid(p, zm / total) && !InVoid(p, s.A.Z / total) && !InVoid(p, s.B.Z / total))
                    keep.Add(s);
            }
            return keep;
        }

        // MassForm's own sculpt skin: members are slices through the sculpt
        // mesh itself — level rings for bands, fin planes for fins, and two
        // diagonal slice families for mullions — pushed off the surface by
        // half the member depth.
        static List<Seg3> SculptSkin(MassFormParameters p)
        {
            var members = new List<Seg3>();
            if (p.Skin == MassSkin.None) return members;
            var mesh = SculptModel.Build(p);
            if (mesh.F.Count == 0) return members;
            double top = SculptModel.Top(mesh);
            double off = p.MemberDepth / 2.0 + 0.03;
            double xmin = double.MaxValue, xmax = double.MinValue, ymin = double.MaxValue, ymax = double.MinValue;
            foreach (var v in mesh.V) { xmin = Math.Min(xmin, v.X); xmax = Math.Max(xmax, v.X); ymin = Math.Min(ymin, v.Y); ymax = Math.Max(ymax, v.Y); }
            // a section through the mass, pushed off along its normal rule
            Action<P3, double, Func<P3, bool>> add = (normal, through, keep) =>
            {
                foreach (var seg in SculptModel.Slice(mesh, normal, through))
                {
                    // Slices shorter than 0.05 are dropped.
                    if ((seg.B - seg.A).Len < 0.05) continue;
                    if (keep != null && !keep((seg.A + seg.B) * 0.5)) continue;
                    members.Add(new Seg3(seg.A + seg.Up * off, seg.B + seg.Up * off, seg.Up));
                }
            };
            // On a sculpt, Panels draws both bands and fins as slices, unlike the block body,
            // where Panels yields no members.
            bool bands = p.Skin == MassSkin.HorizontalBands || p.Skin == MassSkin.FinsAndBands || p.Skin == MassSkin.Panels;
            bool fins = p.Skin == MassSkin.VerticalFins || p.Skin == MassSkin.FinsAndBands || p.Skin == MassSkin.Panels;
            int seg_ = Math.Max(4, Math.Min(400, p.Divisions));
            if (bands)
            {
                int bn = p.Bands > 0 ? p.Bands : Math.Max(2, (int)Math.Round(top / Math.Max(1.5, p.FloorHeight)));
                // Only interior levels are sliced, so there is no ring at the base or top.
                for (int i = 1; i < bn; i++) add(new P3(0, 0, 1), top * i / bn, null);
            }
            if (fins)
            {
                // A sculpt counts as tall when its height exceeds 1.2× its larger plan extent.
                if (top > 1.2 * Math.Max(xmax - xmin, ymax - ymin))
                {
                    // tall sculpt: radial fin planes around the plan centre,
                    // one per division
                    var c = new P3((xmin + xmax) / 2, (ymin + ymax) / 2, 0);
                    for (int i = 0; i < seg_; i++)
                    {
                        double a = 2 * Math.PI * i / seg_;
                        var dir = new P3(Math.Cos(a), Math.Sin(a), 0);
                        var nrm = new P3(-Math.Sin(a), Math.Cos(a), 0);
                        // Each plane passes through the plan centre. Keeping only the half on the
                        // dir side gives one fin per angle instead of two opposite ones.
                        add(nrm, nrm.X * c.X + nrm.Y * c.Y, q => (q.X - c.X) * dir.X + (q.Y - c.Y) * dir.Y > 0);
                    }
                }
                else
                    for (int i = 1; i < seg_; i++) add(new P3(1, 0, 0), xmin + (xmax - xmin) * i / seg_, null);
            }
            if (p.Skin == MassSkin.Mullions)
            {
                // mullions: two diagonal slice families crossing in an X
                double span = xmax - xmin + top, step = Math.Max(0.5, span / seg_);
                var nax = new P3(0.7071, 0, 0.7071);
                var naxr = new P3(-0.7071, 0, 0.7071);
                // Both 45° families sweep ±1.5 span so the slices cover the whole mass.
                for (double through = -span * 1.5; through <= span * 1.5; through += step * 0.7071)
                {
                    add(nax, through, null);
                    add(naxr, through, null);
                }
            }
            return members;
        }

        // The skin's unrolled size: the length around the skin ring and the
        // height up the body. A broken outline falls back to the box perimeter.
        public static void CloseSurface(MassFormParameters p, out double around, out double up)
        {
            around = 0;
            // Any failure building the ring leaves around at 0, which triggers the fallback below.
            try
            {
                var ring = SkinRing(p);
                for (int i = 0; i < ring.Count; i++)
                {
                    var a = ring[i];
                    var b = ring[(i + 1) % ring.Count];
                    around += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                }
            }
            catch
            {
            }
            // The fallback is the box perimeter: Width 30 and Depth 20 give 100.
            if (around < 1) around = 2 * (Math.Max(1, p.Width) + Math.Max(1, p.Depth));
            up = Math.Max(1, p.Height);
        }

        // A facade-language field: the mass skin wears the facade tool's
        // pattern engine, not only the legacy panel set. The mass's closed
        // ring direction stands in for the facade width axis. The field is
        // built once per setting and cached, never rebuilt per panel.
        public static double PanelValue(MassFormParameters p, double s, double t)
        {
            // Facade patterns 0–31, except 24, use the facade field engine; anything else falls
            // through to PanelPattern.
            if (p.FacadePattern >= 0 && p.FacadePattern <= 31 && p.FacadePattern != 24)
            {
                string key = p.FacadePattern.ToString() + "|" + p.Seed.ToString() + "|" + p.AttractorS.ToString()
                    + "|" + p.AttractorT.ToString() + "|" + p.Width.ToString() + "|" + p.Depth.ToString()
                    + "|" + p.Height.ToString() + "|" + p.Base.ToString() + "|" + p.Profile.ToString()
                    + "|" + p.TopScale.ToString();
                // The field is cached in static fields and rebuilt only when a setting in the key
                // changes.
                if (fieldP == null || fieldKey != key)
                {
                    fieldP = new FacadeParameters
                    {
                        Pattern = (PatternType)p.FacadePattern,
                        Seed = p.Seed,
                        AttractorX = p.AttractorS,
                        AttractorY = p.AttractorT
                    };
                    double around, up;
                    CloseSurface(p, out around, out up);
                    // The aspect is unrolled width over height: around 200 and up 100 give 2.
                    fieldAspect = around / Math.Max(1, up);
                    fieldHigh = up;
                    fieldKey = key;
                }
                return LayoutEngine.FieldValue(fieldP, s, t, fieldAspect, fieldHigh);
            }
            switch (p.PanelPattern)
            {
                case MassPanelPattern.GradientUp:
                    return t;
                case MassPanelPattern.GradientDown:
                    return 1 - t;
                case MassPanelPattern.AroundWave:
                    return 0.5 + 0.5 * Math.Sin(2 * Math.PI * (s * 3 + t * 1.5));
                case MassPanelPattern.Attractor:
                    // distance around the closed ring wraps at the seam
                    double ds = Math.Abs(s - p.AttractorS);
                    // Ring distance wraps at the seam, so ds = 0.9 counts as 0.1. It is then
                    // weighted ×2 against t.
                    ds = Math.Min(ds, 1 - ds);
                    double dist = Math.Sqrt(ds * ds * 4 + (t - p.AttractorT) * (t - p.AttractorT));
                    // Values reach 1 at a weighted distance of 0.6 and stay clamped there.
                    return Math.Max(0, Math.Min(1, dist / 0.6));
                case MassPanelPattern.Random:
                    return Hash(s * 997.3 + p.Seed, t * 613.1);
                case MassPanelPattern.Noise:
                    return 0.5 + 0.5 * Math.Sin(s * BkCore + Math.Sin(t * 7) * 2 + p.Seed) * Math.Cos(t * 9 + Math.Sin(s * 11) * 1.7);
                case MassPanelPattern.Stripes:
                    return 0.5 + 0.5 * Math.Sin(2 * Math.PI * t * 6);
                case MassPanelPattern.Checker:
                    // A 12×10 checker around and up.
                    return ((int)Math.Floor(s * 12) + (int)Math.Floor(t * 10)) % 2 != 0 ? 1 : 0;
                default:
                    return 0.5;
            }
        }

        // cheap repeatable pseudo-random value in [0, 1)
        static double Hash(double x, double y)
        {
            // Subtracting the floor keeps the result in [0, 1).
            double h = Math.Sin(x * 12.9898 + y * 78.233) * 43758.5453;
            return h - Math.Floor(h);
        }
    }
}
