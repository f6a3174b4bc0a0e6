/*
 * Builds massing for three stadium variants and a banded streamlined hall, and registers option
 * specs for that hall and for a second page of organic forms. Each builder reads sliders through
 * Opt and CountOpt, scales lengths by c.Sz and heights by c.Hz, appends OrgLoft sections and line
 * members to c.M, and ends by setting four stage names. The stadium builders first get a bowl from
 * Stands, place bowl-relative points through BowlPt by angle, depth and height, and finish with
 * Pitch and SeatsNote on that same bowl. The hall first relaxes a seeded FlowBody until sampled
 * outlines stop crossing, then slices it into white bands, recessed glass ribbons and a crown. The
 * spec methods only pass filled OrgSpec objects to the add callback.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static partial class WorldMassModel
    {
        #region The bowls

        /// <summary>
        /// Wraps the bowl in a rounded outer rim, then roofs an arc of it with a grid of pillow
        /// cushions that climb from the rim to a higher inner edge, optionally adding edge lines
        /// and a mast with cables.
        /// </summary>
        private static void StadiumPillows(Ctx c)
        {
            var P = c.P; var S = c.S; double sz = c.Sz, hz = c.Hz;
            var b = Stands(c, Opt(P, S, 0) * sz, Opt(P, S, 1) * sz,
                (int)Opt(P, S, 2), 0.9);
            double peak = Opt(P, S, 3) * hz, ang = Opt(P, S, 4) * Math.PI / 180;
            double amp = Opt(P, S, 6) * hz, gap = Opt(P, S, 7) * hz;
            int ribs = (int)Opt(P, S, 5);
            // The count option sets the number of bays across the canopy arc, never fewer than 8.
            int bays = Math.Max(8, CountOpt(P, S));
            double dOut = b.Back + 3 * sz;
            double thick = 0.4 * sz;
            // At least 48 sections around, so the wrapped rim stays round even at low detail.
            int N = Math.Max(c.N(72), 48);
            var stand = new OrgLoft { Mat = 0, Stage = 2, Wrap = true };
            double rim = b.Top + 4 * hz;
            for (int j = 0; j < N; j++)
            {
                double th = 2 * Math.PI * j / N;
                var sec = new List<P3>();
                for (int i = 0; i <= 8; i++)
                {
                    double v = Math.PI * i / 8;
                    // dep reduces to dOut + 3·Sz·cos v, so the profile runs from dOut+3·Sz at i=0
                    // through dOut at i=4 to dOut−3·Sz at i=8.
                    double dep = dOut - 3 * sz + 3 * sz * Math.Cos(v) + 3 * sz;
                    // Only the first point stays on the ground; every other point sits on the rim
                    // plus a half-sine arch, so i=4 reaches rim+2.5·Hz and i=8 drops back to rim.
                    double z = rim * (i != 0 ? 1 : 0) + (i == 0 ? 0 : 2.5 * hz * Math.Sin(v));
                    sec.Add(BowlPt(b, th, dep, z));
                }
                // The closing point drops to the ground on the inner side, so each section is a
                // wall with an arched cap.
                sec.Add(BowlPt(b, th, dOut - 3 * sz, 0));
                stand.Secs.Add(Poly(sec));
            }
            c.M.Lofts.Add(stand);
            // a0 centres the canopy's angular span ang on −π/2; ang=120° gives a0 = −60° − 90° =
            // −150°, so the canopy spans −150° to −30°.
            double a0 = (0 - ang) / 2 - Math.PI / 2;
            double depth = b.Back + 6 * sz;
            // Height varies linearly with depth: rim+2.5·Hz, the top of the rim arch, at d=dOut,
            // rising to peak at d=dOut−depth, the canopy's inner edge.
            Func<double, double, P3> Cloud = (t, d) => BowlPt(b, t, d,
                rim + 2.5 * hz + (dOut - d) / depth * (peak - rim - 2.5 * hz));
            for (int j = 0; j < bays; j++)
                for (int i = 0; i < ribs; i++)
                {
                    // Each pillow spans one bay in angle and one rib in depth; the corners aa, ba,
                    // bb, cb are taken in order round the quad.
                    double ta = a0 + ang * j / bays, tb = a0 + ang * (j + 1) / bays;
                    double da = dOut - depth * i / ribs, dd = dOut - depth * (i + 1) / ribs;
                    P3 aa = Cloud(ta, da), ba = Cloud(tb, da), bb = Cloud(tb, dd), cb = Cloud(ta, dd);
                    c.M.Lofts.Add(Pillow(aa, ba, bb, cb, amp, thick, 5));
                    // Only two edges per pillow get a line, so shared edges are drawn once; the
                    // side at a0 and the innermost edge get no line.
                    if (P.OSkin) { Seg(c.M, aa, ba, V(0, 0, 1)); Seg(c.M, ba, bb, V(0, 0, 1)); }
                }
            // The mast appears only with the skin on and a height above 1.
            if (P.OSkin && gap > 1)
            {
                // Foot and head lie on the −π/2 axis, the middle of the canopy arc, with the head
                // 4·Sz nearer the bowl than the foot.
                P3 foot = BowlPt(b, -Math.PI / 2, dOut + 12 * sz, 0);
                P3 head = BowlPt(b, -Math.PI / 2, dOut + 8 * sz, gap);
                Seg(c.M, foot, head, V(1, 0, 0));
                // Five cables run from the mast head to evenly spaced points on the canopy's inner
                // edge at height peak, which is where Cloud ends.
                for (int i = 0; i <= 4; i++)
                {
                    double th = a0 + ang * i / 4;
                    Seg(c.M, head, BowlPt(b, th, dOut - depth, peak), V(0, 0, 1));
                }
            }
            Pitch(c, b);
            SeatsNote(c, b, null);
            c.M.StageNames = new[] { "SITE", "THE BOWL", "THE PILLOW CANOPY", "THE PITCH" };
        }

        /// <summary>A cushion spanned over four corners, puffed up in the middle.</summary>
        private static OrgLoft Pillow(P3 a, P3 b, P3 c, P3 d, double r, double th, int N)
        {
            var L = new OrgLoft { Mat = 1, Stage = 2, Roof = true };
            // N+1 sections along u, each a band of N+1 points along v; with N=5 that is a 6×6 grid
            // per face.
            for (int i = 0; i <= N; i++)
            {
                double u = (double)i / N;
                var outer = new List<P3>(); var inner = new List<P3>();
                for (int j = 0; j <= N; j++)
                {
                    double v = (double)j / N;
                    // o blends the four corners bilinearly: u runs from a towards b, v from a
                    // towards d, and (1,1) gives c.
                    var o = a * ((1 - u) * (1 - v)) + b * (u * (1 - v)) + c * (u * v) + d * ((1 - u) * v);
                    // The bump 16·u(1−u)·v(1−v) is zero on every edge and 1 at the centre, so dip
                    // peaks at r; at u=0.25, v=0.5 it is 16·0.25·0.75·0.5·0.5 = 0.75, giving
                    // 0.75·r.
                    double dip = r * 16 * u * (1 - u) * v * (1 - v);
                    var f = o + V(0, 0, dip);
                    // The inner face rises only 40% as much and sits th lower, so the cushion is
                    // th thick at its edges and th+0.6·r at its centre.
                    outer.Add(f); inner.Add(o + V(0, 0, dip * 0.4 - th));
                }
                L.Secs.Add(Band(outer, inner));
            }
            return L;
        }

        /// <summary>
        /// Covers the bowl with a wrapped roof that rises as a wall and then domes inward, throws
        /// an arched ribbon over the whole site, and optionally draws meridian lines on the dome.
        /// </summary>
        private static void StadiumRibbonLoop(Ctx c)
        {
            var P = c.P; var S = c.S; double sz = c.Sz, hz = c.Hz;
            var b = Stands(c, Opt(P, S, 0) * sz, Opt(P, S, 1) * sz,
                (int)Opt(P, S, 2), 0.95);
            // h0, the wall height, is 55% of the height option; h1 is the dome rise added above
            // it.
            double h0 = Opt(P, S, 3) * hz * 0.55, h1 = Opt(P, S, 4) * hz;
            // taper sets how far the dome closes: at its top the depth is taper·(A+back)−A.
            double taper = Opt(P, S, 5) / 100;
            double w = Opt(P, S, 6) * sz, gap = Opt(P, S, 7) * hz;
            double back = b.Back + 3 * sz;
            double thick = 0.5 * sz;
            int N = Math.Max(c.N(72), 48);
            int bays = Math.Max(12, CountOpt(P, S));
            var cover = new OrgLoft { Mat = 1, Stage = 2, Wrap = true, Roof = true };
            for (int i = 0; i < N; i++)
            {
                double th = 2 * Math.PI * i / N;
                var top = new List<P3>(); var bot = new List<P3>();
                // Eleven points per section: t≤0.4 (j=0..4) forms the wall, the rest the dome.
                for (int j = 0; j <= 10; j++)
                {
                    double t = (double)j / 10;
                    if (t <= 0.4)
                    {
                        // The wall climbs linearly to h0 at t=0.4; its outer face bulges by
                        // 2·Sz·sin(π·t/0.8), reaching the full 2·Sz at t=0.4, while the inner face
                        // stays at back−thick.
                        double z = h0 * t / 0.4;
                        top.Add(BowlPt(b, th, back + 2 * sz * Math.Sin(Math.PI * t / 0.8), z));
                        bot.Add(BowlPt(b, th, back - thick, z));
                    }
                    else
                    {
                        double u = (t - 0.4) / 0.6;
                        // Depth shrinks linearly from back at u=0 to taper·(A+back)−A at u=1;
                        // A=100, back=40, taper=0.3 gives 40 at the base and 0.3·140−100 = −58 at
                        // the top.
                        double depth = (1 - (1 - taper) * u) * (b.A + back) - b.A;
                        // A quarter sine takes the height from h0 to h0+h1, steep at first and
                        // flat at the top.
                        double z = h0 + h1 * Math.Sin(Math.PI / 2 * u);
                        top.Add(BowlPt(b, th, depth, z));
                        bot.Add(BowlPt(b, th, depth - thick, z - thick));
                    }
                }
                cover.Secs.Add(Band(top, bot));
            }
            c.M.Lofts.Add(cover);
            var stair = new OrgLoft { Mat = 0, Stage = 2, Roof = true };
            // dead is the arch's half-span, the larger bowl axis plus back plus 8·Sz; gain, its
            // apex height, is the full dome height h0+h1 plus gap.
            double dead = Math.Max(b.A, b.B) + back + 8 * sz, gain = h0 + h1 + gap;
            int M = Math.Max(30, c.N(40));
            for (int i = 0; i <= M; i++)
            {
                // arc runs 0..π over M+1 sections, so x = −dead·cos(arc) goes from −dead to +dead.
                double s = (double)i / M, arc = Math.PI * s;
                // The factor sin(arc)·(0.75+0.25·sin(arc)) is 0 at both ends and 1 at arc=π/2; at
                // arc=π/6 it is 0.5·0.875 = 0.4375, so z = 0.4375·gain there.
                double x = -dead * Math.Cos(arc), z = gain * Math.Sin(arc) * (0.75 + 0.25 * Math.Sin(arc));
                // y is a tilt angle in radians for the ribbon's width, swinging up to ±0.5 and
                // back to 0 at both ends and mid-span.
                double y = 0.5 * Math.Sin(2 * Math.PI * s);
                // The arch bends sideways by up to 15% of b.B at mid-span.
                double sway = b.B * 0.15 * Math.Sin(arc);
                var c0 = V(x, sway, z);
                // half is the half-width vector in the y-z plane, tilted by angle y.
                var half = V(0, Math.Cos(y), Math.Sin(y)) * (w / 2);
                var run = V(-Math.Cos(arc), 0, Math.Sin(arc)).Unit * thick;
                // Each section is a quad: the two width ends at c0, and the same two shifted back
                // by run, which is thick long.
                stair.Secs.Add(Poly(new List<P3> { c0 - half, c0 + half, c0 + half - run, c0 - half - run }));
            }
            c.M.Lofts.Add(stair);
            if (P.OSkin)
            {
                for (int k = 0; k < bays; k++)
                {
                    double th = 2 * Math.PI * k / bays;
                    var pts = new List<P3>();
                    // The meridians resample the dome part (j=4..10) with the cover's own depth
                    // and height formulas, lifted 0.2 outward and up so they sit just proud of it.
                    for (int j = 4; j <= 10; j++)
                    {
                        double t = (j / 10.0 - 0.4) / 0.6;
                        double depth = (1 - (1 - taper) * t) * (b.A + back) - b.A + 0.2;
                        pts.Add(BowlPt(b, th, depth, h0 + h1 * Math.Sin(Math.PI / 2 * t) + 0.2));
                    }
                    Polyline(c.M, pts, V(0, 0, 0));
                }
            }
            Pitch(c, b);
            SeatsNote(c, b, null);
            c.M.StageNames = new[] { "SITE", "THE BOWL", "THE DOME AND THE RIBBON", "THE PITCH" };
        }

        /// <summary>
        /// Rings the bowl with concentric layers of overlapping petal shells, outer layers lower
        /// and reaching further, inner layers taller, optionally striped along rings sampled from
        /// each petal.
        /// </summary>
        private static void StadiumLotus(Ctx c)
        {
            var P = c.P; var S = c.S; double sz = c.Sz, hz = c.Hz;
            var b = Stands(c, Opt(P, S, 0) * sz, Opt(P, S, 1) * sz,
                (int)Opt(P, S, 2), 1.0);
            double h = Opt(P, S, 3) * hz;
            int petals = (int)Opt(P, S, 4), layers = (int)Opt(P, S, 5);
            double lift = Opt(P, S, 6) * hz;
            double taper = Opt(P, S, 7) / 100;
            int marks = CountOpt(P, S);
            for (int iter = 0; iter < layers; iter++)
            {
                // Layer 0 reaches furthest and each later layer 9·Sz less; with layers=3 the extra
                // is 18, 9 and 0 ·Sz.
                double reach = b.Back + 4 * sz + (layers - 1 - iter) * 9 * sz;
                // rise grows from h·(0.55+0.45/layers) on the first layer to h on the last;
                // layers=3 gives 0.7h, 0.85h, h.
                double rise = h * (0.55 + 0.45 * (iter + 1) / layers);
                // Odd layers turn by half a petal pitch, so their petals sit over the joints
                // below.
                double phase = iter % 2 * Math.PI / petals;
                // Each petal spans 1.25 pitches, so adjacent petals overlap by a quarter pitch.
                double sweep = 2 * Math.PI / petals * 1.25;
                for (int k = 0; k < petals; k++)
                {
                    double th = 2 * Math.PI * k / petals + phase;
                    var rings = new List<List<P3>>();
                    int across = Math.Max(8, c.N(10)), along = Math.Max(10, c.N(12));
                    // rings goes in empty and is read back below for the stripes; the lambdas use
                    // |2u−1|, which is 0 at u=0.5 and 1 at u=0 or 1, and their (layers−1−iter)
                    // terms vanish on the innermost layer.
                    var piece = ShellPiece(
                        b, reach, rise, Cl(taper + 0.12 * (layers - 1 - iter), 0.15, 0.95),
                        th - sweep / 2, th + sweep / 2, across, along, 0.45 * sz,
                        u => iter / (double)layers * 0.22 + 0.42 * Math.Pow(Math.Abs(2 * u - 1), 1.4),
                        (u, v) => 6 * sz * Math.Sin(Math.PI * v) * (1 - Math.Pow(Math.Abs(2 * u - 1), 2))
                            + lift * v * v * (1 - Math.Pow(Math.Abs(2 * u - 1), 1.5)) * 0.3
                            + (layers - 1 - iter) * 2.5 * sz * (1 - v),
                        t => 0, (u, v) => rise * Math.Pow(Math.Sin(Math.PI / 2 * v), 0.9)
                            + lift * v * v * Math.Cos(Math.PI * (u - 0.5)), 0, rings);
                    c.M.Lofts.Add(piece);
                    if (P.OSkin && marks > 0)
                        for (int m = 0; m < marks; m++)
                        {
                            // Stripes take ring indices centred in equal shares: 13 rings and 3
                            // marks give round(12·0.5/3)=2, round(12·1.5/3)=6 and
                            // round(12·2.5/3)=10.
                            int depth = (int)Math.Round((rings.Count - 1) * (m + 0.5) / marks);
                            Stripe(c, rings[depth], 0.2);
                        }
                }
            }
            Pitch(c, b);
            SeatsNote(c, b, null);
            c.M.StageNames = new[] { "SITE", "THE BOWL", "THE PETALS", "THE FLOOR" };
        }

        #endregion

        #region The flowing and the twisted

        /// <summary>
        /// True for the streamlined ribbon hall alone.
        /// </summary>
        public static bool IsFlow(WorldOrganic k) { return k == WorldOrganic.FlowRibbonHall; }

        private static void FlowSpecs(Action<OrgSpec> add)
        {
            // The options keep the index order that FlowRibbonHall reads through Opt; the band
            // pitch slider allows 1.8 m, but FlowRibbonHall raises anything below 2.4, and it
            // clamps the peak position to 0.45–0.97, the same range as that slider.
            add(new OrgSpec
            {
                Kind = WorldOrganic.FlowRibbonHall, Name = "Streamlined ribbon hall",
                Width = 140, Depth = 46, Height = 24,
                About = "A long, low streamlined body: a blunt nose at the ground that swells and rises along "
                    + "its length, sweeps in plan and curls over at its tall tail. The skin is level white "
                    + "bands with recessed glass ribbons between them, each band following the body's contour "
                    + "at its own height, so the stripes run unbroken all the way round.",
                Opt = new[]
                {
                    O("Length (m)", 50, 320, 140, 0, 1),
                    O("Width (m)", 16, 110, 46, 0, 1),
                    O("Peak height (m)", 8, 60, 24, 1, 0.5),
                    O("Organic freedom (%)", 0, 100, 15, 0, 1),
                    O("Sweep in plan (%)", 0, 60, 18, 0, 1),
                    O("Curl over at the tail (%)", 0, 90, 35, 0, 1),
                    O("Band pitch (m)", 1.8, 6, 2.6, 1, 0.1),
                    O("Glass ribbon share (%)", 10, 70, 38, 0, 1)
                },
                // Where along the body the peak sits.
                Count = new OrgOption("Peak position along the body (%)", 45, 97, 85, 0, 1),
                BaseLabel = "Landscape plate around the body",
                SkinLabel = "Mullions in the glass ribbons",
                UsesSeed = true,
                Material = "Pelvatra - White Composite",
                SkinMaterial = "Pelvatra - Charcoal Metal",
                BaseMaterial = "Pelvatra - Grass",
                MemberW = 0.08, MemberD = 0.18, Grid = 0
            });
        }

        /// <summary>
        /// Do any two non-adjacent edges of the closed ring cross each other?
        /// </summary>
        private static bool SelfCrosses(List<Pt2> r)
        {
            // Tests every pair of edges, O(n²); rings with fewer than four points have no
            // non-adjacent pair and return false.
            int n = r.Count;
            for (int i = 0; i < n; i++)
            {
                var a = r[i]; var b = r[(i + 1) % n];
                // j starts at i+2 to skip the edge that shares point b.
                for (int j = i + 2; j < n; j++)
                {
                    if (i == 0 && j == n - 1) continue;   // the ring's own wrap-around: adjacent
                    var c = r[j]; var d = r[(j + 1) % n];
                    // d1 and d2 are cross products telling on which side of line ab the points c
                    // and d lie; d3 and d4 do the same for a and b against cd.
                    double d1 = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                    double d2 = (b.X - a.X) * (d.Y - a.Y) - (b.Y - a.Y) * (d.X - a.X);
                    double d3 = (d.X - c.X) * (a.Y - c.Y) - (d.Y - c.Y) * (a.X - c.X);
                    double d4 = (d.X - c.X) * (b.Y - c.Y) - (d.Y - c.Y) * (b.X - c.X);
                    // Strict signs mean touching, an endpoint on the other line or a collinear
                    // overlap is not a crossing; a(0,0), b(2,0), c(1,−1), d(1,1) give d1=−2, d2=2,
                    // d3=2, d4=−2, so both products are negative and the edges cross.
                    if (d1 * d2 < 0 && d3 * d4 < 0) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lifts a plan ring to a flat ring at height z, keeping point order.
        /// </summary>
        private static List<P3> At(List<Pt2> ring, double z)
        {
            var o = new List<P3>(ring.Count);
            foreach (var p in ring) o.Add(V(p.X, p.Y, z));
            return o;
        }

        private static void FlowRibbonHall(Ctx c)
        {
            var P = c.P; var S = c.S;
            var body = new FlowBody
            {
                L = Opt(P, S, 0) * c.Sz,
                W = Opt(P, S, 1) * c.Sz,
                Hp = Opt(P, S, 2) * c.Hz,
                Hn = Math.Max(1.5, 0.11 * Opt(P, S, 2)) * c.Hz,
                F = Opt(P, S, 3) / 100,
                Sweep = Opt(P, S, 4) / 100,
                Curl = Opt(P, S, 5) / 100,
                PeakAt = Math.Max(0.45, Math.Min(0.97, CountOpt(P, S) / 100.0))
            };
            // The nose height is max(1.5, 0.11·peak option)·Hz, capped at 80% of the peak; a peak
            // option of 24 gives 2.64·Hz.
            body.Hn = Math.Min(body.Hn, body.Hp * 0.8);
            // Seeding comes before the crossing test, so the test checks the seeded body.
            body.Seed(P.Seed);

            // Ease the form back until no level's outline crosses itself.
            for (int pass = 0; pass < 12; pass++)
            {
                // Each pass samples the height profile at 199 points to find top, then tests rings
                // at six fractions of it; a null ring, meaning no outline at that level, is
                // skipped.
                bool crosses = false;
                double top = 0;
                for (int t = 1; t < 200; t++) top = Math.Max(top, body.Ht(t / 200.0));
                foreach (double f in new[] { 0.02, 0.3, 0.55, 0.75, 0.9, 0.97 })
                {
                    var ring = body.Ring(Math.Max(0.02, f * top), 96);
                    if (ring != null && SelfCrosses(ring)) { crosses = true; break; }
                }
                if (!crosses) break;
                // Each failing pass scales freedom, curl and sweep down; after all 12 passes F is
                // 0.82¹² ≈ 0.09 of its start, and the body is used as it stands even if it still
                // crosses.
                body.F *= 0.82;
                body.Curl *= 0.85;
                body.Sweep *= 0.9;
            }

            // The band pitch is read without Hz scaling and held at 2.4 or more.
            double pitch = Math.Max(2.4, Opt(P, S, 6));
            double glass = Math.Max(0.1, Math.Min(0.7, Opt(P, S, 7) / 100));
            // recess is 0.18·pitch kept within 0.35–0.9; pitch 2.6 gives 0.468.
            double recess = Math.Min(0.9, Math.Max(0.35, pitch * 0.18));
            int n = c.N(96);
            double peak = 0;
            for (int t = 1; t < 400; t++) peak = Math.Max(peak, body.Ht(t / 400.0));
            // The peak is resampled finer, at 399 points, before the band count is taken from it.
            int bands = (int)Math.Ceiling(peak / pitch);

            if (P.OBase)
            {
                // The ring at 0.01 serves as the footprint; the negative inset pushes the plate
                // outward by at least 4, or by 20% of the width if that is more.
                var foot = body.Ring(0.01, n);
                if (foot != null)
                    c.M.Lofts.Add(Prism(FlowBody.Inset(foot, -Math.Max(4, body.W * 0.2)), -0.3, 0.02, 2, 0));
            }

            var crown = new List<List<P3>>();
            // crownFrom is the highest band boundary at or below Eave·peak: if Eave·peak/pitch is
            // 7.4 the crown starts at 7·pitch; the band loop stops at the same height, so the
            // bands hand over to the crown there.
            double crownFrom = Math.Floor(body.Eave * peak / pitch) * pitch;
            // The crown's last level stays below the peak by 0.15 or 0.4% of the peak, whichever
            // is larger.
            double crownTo = peak - Math.Max(0.15, peak * 0.004);
            int steps = Math.Max(8, c.N(14));
            for (int i = 0; i <= steps; i++)
            {
                double s = (double)i / steps;
                // The sine easing spaces levels widely low down and closely near the top.
                double z = crownFrom + (crownTo - crownFrom) * Math.Sin(s * Math.PI / 2);
                var ring = body.Ring(z, n);
                // The first missing outline ends the crown, and the loft is added only with at
                // least two rings.
                if (ring == null) break;
                crown.Add(At(ring, z));
            }
            if (crown.Count >= 2) c.M.Lofts.Add(RingLoft(crown, 0, 3));

            // solid is the white height of each pitch; pitch 2.6 with 38% glass gives 1.612.
            double solid = pitch * (1 - glass);
            double eave = Math.Floor(body.Eave * peak / pitch) * pitch;
            // Band k is white from z0 = k·pitch to z1 = z0+solid and glass from z1 to z2 =
            // (k+1)·pitch, both capped 0.3 below the peak; with the numbers above, k=2 gives 5.2,
            // 6.812 and 7.8.
            for (int k = 0; k <= bands; k++)
            {
                double z0 = k * pitch;
                if (z0 >= eave) break;
                double z1 = Math.Min(peak - 0.3, z0 + solid);
                double z2 = Math.Min(peak - 0.3, (k + 1) * pitch);
                if (z1 - z0 < 0.2) break;
                // The lowest outline is sampled at 0.02 at least but placed at z0, so the first
                // band still starts at ground level.
                var lo = body.Ring(Math.Max(0.02, z0), n);
                var mid = body.Ring((z0 + z1) / 2, n);
                var hi = body.Ring(z1, n);
                if (lo == null || hi == null || mid == null) break;
                // The mid ring lets the band follow the body's curvature between its edges.
                c.M.Lofts.Add(RingLoft(new List<List<P3>> { At(lo, z0), At(mid, (z0 + z1) / 2), At(hi, z1) }, 0, 1));

                // Every break here also ends all higher bands.
                if (z2 - z1 < 0.2) break;
                var glassLo = body.Ring(z1, n);
                var glassHi = body.Ring(z2, n);
                if (glassLo == null || glassHi == null) break;
                var inLo = FlowBody.Inset(glassLo, recess);
                var inHi = FlowBody.Inset(glassHi, recess);
                // The glass rings sit recess inside the outline and overshoot by 0.01 at both ends
                // to overlap the white bands.
                c.M.Lofts.Add(RingLoft(new List<List<P3>> { At(inLo, z1 - 0.01), At(inHi, z2 + 0.01) }, 1, 2));

                if (P.OSkin)
                {
                    double perim = 0;
                    for (int i = 0; i < n; i++)
                    {
                        var p = inLo[i]; var q = inLo[(i + 1) % n];
                        perim += Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));
                    }
                    // Mullions are spaced about 2.4 apart by skipping points: a perimeter of 100
                    // with n=96 gives an average edge of 1.04, 2.4/1.04 ≈ 2.3, rounded to every
                    // 2nd point.
                    int every = Math.Max(1, (int)Math.Round(2.4 / Math.Max(0.05, perim / n)));
                    for (int i = 0; i < n; i += every)
                    {
                        // Offsetting a vertex together with its two neighbours by −0.05 moves it
                        // 0.05 outward along its local corner; [1] picks that middle point.
                        var a = FlowBody.Inset(new List<Pt2> { inLo[(i + n - 1) % n], inLo[i], inLo[(i + 1) % n] }, -0.05)[1];
                        var b = FlowBody.Inset(new List<Pt2> { inHi[(i + n - 1) % n], inHi[i], inHi[(i + 1) % n] }, -0.05)[1];
                        c.M.Members.Add(new Seg3(V(a.X, a.Y, z1), V(b.X, b.Y, z2), V(0, 0, 1)));
                    }
                }
            }
            c.M.StageNames = new[] { "LANDSCAPE", "WHITE BANDS", "GLASS RIBBONS", "CROWN" };
        }
        #endregion


        #region Page 2: organic forms

        /// <summary>
        /// Relies on enum order: any kind whose value lies between RibbedWaveHall and
        /// SailTowerRing, inclusive, counts as page 2.
        /// </summary>
        public static bool IsForm2(WorldOrganic k)
        {
            return k >= WorldOrganic.RibbedWaveHall && k <= WorldOrganic.SailTowerRing;
        }

        /// <summary>
        /// The specs of the second page of organic forms: a ribbed wave hall, a spiral seashell
        /// pavilion, a three-armed star, a twisted square with a spiral court, a leaf dome split
        /// by an S skylight, a flower hub, a stack of contour layers, and a sail tower over a
        /// ring marina.
        /// </summary>
        private static void Form2Specs(Action<OrgSpec> add)
        {
            add(new OrgSpec
            {
                Kind = WorldOrganic.RibbedWaveHall, Name = "Organic · Ribbed wave hall",
                Width = 120, Depth = 45, Height = 26,
                About = "A long glass hall under a white shell that rises in a wave from one end to the other,"
                    + " wrapped in fine ribs.",
                Opt = new[]
                {
                    O("Length (m)", 40, 250, 120, 0, 1), O("Width (m)", 15, 90, 45, 0, 1),
                    O("Highest point (m)", 8, 60, 26, 0, 1), O("Overhang of the shell (m)", 0, 12, 4, 0, 0.5)
                },
                Count = O("Ribs", 20, 300, 120, 0, 2),
                BaseLabel = "The plaza", SkinLabel = "Ribs",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - White Composite",
                MemberW = 0.20, MemberD = 0.50
            });
            // The coil's turn is in degrees and may go past a full turn, up to 400.
            add(new OrgSpec
            {
                Kind = WorldOrganic.SeashellPavilion, Name = "Organic · Spiral seashell pavilion",
                Width = 70, Depth = 55, Height = 22,
                About = "A shell that coils around an open stage, growing as it turns, ribbed in timber"
                    + " inside and smooth white outside.",
                Opt = new[]
                {
                    O("Size (m)", 20, 120, 60, 0, 1), O("Turn of the coil (°)", 120, 400, 260, 0, 5),
                    O("Growth along the coil (%)", 0, 300, 140, 0, 5), O("Opening height (m)", 4, 40, 18, 0, 0.5)
                },
                Count = O("Ribs", 12, 160, 60, 0, 2),
                BaseLabel = "The stage", SkinLabel = "Timber ribs",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - Warm Timber",
                MemberW = 0.25, MemberD = 0.60
            });
            add(new OrgSpec
            {
                Kind = WorldOrganic.TriWingStar, Name = "Organic · Three-armed star",
                Width = 160, Depth = 140, Height = 30,
                About = "Three long arms sweep down from a raised centre to sharp points on the ground,"
                    + " wrapped in a perforated skin, with glazed eyes on top.",
                Opt = new[]
                {
                    O("Arm length (m)", 30, 140, 75, 0, 1), O("Arm width at the centre (m)", 10, 60, 32, 0, 1),
                    O("Height of the centre (m)", 8, 60, 28, 0, 1), O("Sweep of the arms (°)", 0, 40, 18, 0, 1)
                },
                Count = O("Perforation lines on each arm", 0, 60, 24, 0, 1),
                BaseLabel = "The plaza", SkinLabel = "Perforation lines",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - Charcoal Metal",
                MemberW = 0.15, MemberD = 0.20
            });
            add(new OrgSpec
            {
                Kind = WorldOrganic.TwistSquare, Name = "Organic · Twisted square with a spiral court",
                Width = 90, Depth = 90, Height = 24,
                About = "A square block whose layers turn as they rise, around a round court that opens to the sky.",
                Opt = new[]
                {
                    O("Side (m)", 30, 160, 80, 0, 1), O("Height (m)", 8, 80, 24, 0, 1),
                    O("Turn from base to top (°)", 0, 90, 32, 0, 1), O("Court (%)", 10, 70, 38, 0, 1)
                },
                Count = O("Fins around", 0, 300, 140, 0, 4),
                BaseLabel = "The plaza", SkinLabel = "Fins",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - White Composite",
                MemberW = 0.20, MemberD = 0.80
            });
            add(new OrgSpec
            {
                Kind = WorldOrganic.LeafSplitDome, Name = "Organic · Leaf dome split by an S skylight",
                Width = 140, Depth = 110, Height = 30,
                About = "An oval dome cut in two by a winding skylight, one half a little higher than the"
                    + " other, panelled in rows like a leaf.",
                Opt = new[]
                {
                    O("Length (m)", 50, 250, 140, 0, 1), O("Width (m)", 40, 200, 110, 0, 1),
                    O("Height (m)", 10, 60, 30, 0, 1), O("Skylight width (m)", 2, 20, 7, 0, 0.5)
                },
                Count = O("Panel rows", 0, 80, 30, 0, 1),
                BaseLabel = "The garden", SkinLabel = "Panel lines",
                Material = "Pelvatra - Brushed Aluminium", SkinMaterial = "Pelvatra - Charcoal Metal",
                MemberW = 0.12, MemberD = 0.20
            });
            // Here the petal count is option 0, while Count is the number of lines along each
            // petal.
            add(new OrgSpec
            {
                Kind = WorldOrganic.FlowerHub, Name = "Organic · Flower hub of radiating petals",
                Width = 160, Depth = 160, Height = 30,
                About = "Long petal halls radiate from a glass hub, each one a smooth arch that lifts and"
                    + " opens at its tip.",
                Opt = new[]
                {
                    O("Petals", 3, 9, 5, 0, 1), O("Petal length (m)", 30, 150, 70, 0, 1),
                    O("Petal width (m)", 10, 60, 30, 0, 1), O("Height (m)", 8, 50, 26, 0, 1)
                },
                Count = O("Lines along each petal", 0, 40, 14, 0, 1),
                BaseLabel = "The forecourt", SkinLabel = "Lines along the petals",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - Brushed Aluminium",
                MemberW = 0.15, MemberD = 0.30
            });
            // The only spec on this page that uses the seed; its Count is the outline's waviness,
            // it has no skin label and it sets no member sizes.
            add(new OrgSpec
            {
                Kind = WorldOrganic.ContourStack, Name = "Organic · Stack of contour layers",
                Width = 120, Depth = 100, Height = 28,
                About = "Smooth layers like the lines of a hill, each one stepping in and turning a little,"
                    + " with a deep crater in the top.",
                Opt = new[]
                {
                    O("Size (m)", 40, 200, 110, 0, 1), O("Layers", 4, 30, 14, 0, 1),
                    O("Layer height (m)", 1, 6, 2.2, 1, 0.1), O("Crater (%)", 0, 60, 34, 0, 1)
                },
                Count = O("Waviness of the outline", 0, 12, 5, 0, 1),
                BaseLabel = "The ground", SkinLabel = null,
                Material = "Pelvatra - Stainless Steel", SkinMaterial = "Pelvatra - Stainless Steel",
                UsesSeed = true
            });
            // The only spec on this page with a base material; its nominal Height of 300 matches
            // the default tower height.
            add(new OrgSpec
            {
                Kind = WorldOrganic.SailTowerRing, Name = "Tower · Sail tower over a ring marina",
                Width = 160, Depth = 160, Height = 300,
                About = "A slender tower with a curved sail fin climbing its side, standing in a low ring of"
                    + " buildings around a round marina.",
                Opt = new[]
                {
                    O("Tower height (m)", 80, 600, 300, 0, 5), O("Tower width (m)", 12, 60, 26, 0, 1),
                    O("Sail reach (m)", 0, 80, 40, 0, 1), O("Ring diameter (m)", 60, 300, 150, 0, 5)
                },
                Count = O("Fins on the ring and the sail", 0, 400, 180, 0, 4),
                BaseLabel = "The marina water", SkinLabel = "Fins",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - White Composite",
                BaseMaterial = "Pelvatra - Water", MemberW = 0.20, MemberD = 0.80
            });
        }

        #endregion
    }
}
