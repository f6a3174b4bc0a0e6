using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Argb = System.Drawing.Color;

namespace RevitParametricFacade.Core
{
    // Organic studio forms: each piece is built as lofted cross-sections, driven by the
    // same option rail (length, width, height, lean, glazing, roundness, seed, plinth).
    public static partial class WorldMassModel
    {
        // ---------------- element specs
        private static void StudioSpecs(Action<OrgSpec> add)
        {
            Func<string, double, double, double, int, double, OrgOption> O = (l, a, b, d, dec, inc) =>
                new OrgOption(l, a, b, d, dec, inc);
            // Argument order: kind, name, text, length, width, height, lean %, glazing %,
            // roundness %, default parts, minimum parts, plinth height. Length is stored as Width
            // and width as Depth.
            Func<WorldOrganic, string, string, double, double, double, double, double, int, int, int, double, OrgSpec> C =
                (k, name, about, L, W, H, lean, glaze, round, parts, pmin, plinth) =>
            {
                var s = new OrgSpec();
                s.Kind = k; s.Name = name; s.About = about; s.Width = L; s.Depth = W; s.Height = H;
                // Studio reads these options by index (0 length ... 7 plinth), so their order must
                // not change. The seed default is 7 for every form.
                s.Opt = new[]
                {
                    O("Length (m)", 20, 400, L, 0, 1), O("Width (m)", 12, 300, W, 0, 1),
                    O("Height (m)", 6, 160, H, 0, 1), O("Lean / sweep (%)", 0, 60, lean, 0, 1),
                    O("Glazing & skylights (%)", 0, 100, glaze, 0, 5), O("Roundness (%)", 0, 100, round, 0, 5),
                    O("Variation (seed)", 1, 999, 7, 0, 1), O("Plinth height (m)", 0, 12, plinth, 1, .5)
                };
                // Parts may be set up to 12, but each builder clamps it further (shells 2–5,
                // petals 3–9, waves 2–8, dunes 1–5, terraces 3–14). Lantern, ring and gateway
                // ignore it.
                s.Count = new OrgOption("Parts", pmin, 12, parts, 0, 1);
                s.BaseLabel = "Glazed plinth under the forms";
                s.Material = "Pelvatra - White Composite"; s.SkinMaterial = "Pelvatra - Glass"; s.BaseMaterial = "Pelvatra - Glass";
                s.Grid = 2; s.UsesSeed = true;
                return s;
            };
            // The studio pieces: each a body described as cross-sections, built as true lofts.
            add(C(WorldOrganic.StudioShells, "Sweeping shells",
              "Two to four smooth shells rise one after the other along the site, each leaning into the next; the tallest opens in a glazed crater. A glass plinth carries the foyer under them all.",
              180, 90, 46, 18, 60, 55, 3, 2, 5));
            add(C(WorldOrganic.StudioPetals, "Petal hall",
              "Petals lean outwards around a glazed drum; each petal is a hall of its own, the drum the atrium between them.",
              140, 140, 34, 20, 55, 50, 5, 3, 4));
            // Waves, terraces, ring, canyon and spiral are never given the plinth height, so a
            // nonzero default there would have no effect.
            add(C(WorldOrganic.StudioWaves, "Wave-roof hall",
              "A long hall whose roof rolls in waves; skylights ride the crests. The plinth is the hall itself, so every floor inside is usable.",
              200, 70, 36, 0, 50, 70, 4, 2, 0));
            add(C(WorldOrganic.StudioLanterns, "Leaning lantern",
              "One sculpted body leaning and turning as it rises, flat-topped for a roof garden, with a skylight over the atrium.",
              70, 55, 60, 22, 40, 60, 1, 1, 4));
            add(C(WorldOrganic.StudioTerraces, "Stacked terraces",
              "Soft-cornered plates step back and slide as they stack: every roof a terrace, every plate a floor.",
              120, 90, 42, 15, 30, 45, 6, 3, 0));
            add(C(WorldOrganic.StudioRing, "Ring hall",
              "A continuous ring building around a courtyard, its section leaning in towards the garden; a glass dome over the courtyard when glazing is high.",
              180, 150, 24, 20, 50, 60, 1, 1, 0));
            add(C(WorldOrganic.StudioDunes, "Dune ridges",
              "Long low ridges lying side by side like dunes, skylights along every crest, a glazed plinth between them.",
              220, 110, 20, 10, 60, 55, 3, 1, 4));
            add(C(WorldOrganic.StudioGateway, "Shell gateway",
              "Two tall shells lean towards each other over the entrance; a glazed bridge joins them high up.",
              150, 70, 58, 20, 55, 55, 2, 2, 4));
            add(C(WorldOrganic.StudioCanyon, "Canyon halls",
              "Two long shells side by side with a glazed canyon between them: the street through the building.",
              190, 110, 38, 8, 65, 55, 2, 2, 0));
            add(C(WorldOrganic.StudioSpiral, "Spiral terraces",
              "Equal plates turn a little more on every storey, so the building twists as it rises; a glass core holds the stair and lifts.",
              80, 80, 54, 12, 35, 60, 10, 4, 0));
        }

        // A body as cross-sections from bottom to top (each a ring of n points). A body with a
        // crater is split into the body loft and a glazed rim loft above it.
        private static void StudioAdd(Ctx c, StudioBody b, int stage)
        {
            int n = c.N(40);
            int m = c.N(14);
            // A crater fraction at or below 0.05 (zero included) or at or above 0.95 builds a
            // single loft; every Crater value set in this file falls inside the band.
            if (b.Crater <= 0.05 || b.Crater >= 0.95)
            {
                // No crater: one loft through all sections.
                var sects = new List<List<P3>>();
                for (int i = 0; i <= m; i++)
                    sects.Add(b.RingAt(i == m ? 1 : (double)i / m, n));
                var l = RingLoft(sects, b.Mat, stage);
                // Only the single-loft path carries b.Roof. A crater body loft is never flagged as
                // roof.
                l.Roof = b.Roof;
                c.M.Lofts.Add(l);
                return;
            }
            // Crater body: the body loft runs up to t = Crater, the glazed rim loft from there to the top.
            int bm = Math.Max(2, (int)Math.Round(b.Crater * m));
            var body = new List<List<P3>>();
            for (int i = 0; i <= bm; i++)
                body.Add(b.RingAt(b.Crater * i / bm, n));
            int rm = Math.Max(3, m - bm), k;
            var rim = new List<List<P3>>();
            for (k = 0; k <= rm; k++)
                rim.Add(b.RingAt(b.Crater + (1 - b.Crater) * k / rm, n));
            c.M.Lofts.Add(RingLoft(body, b.Mat, stage));
            // The rim loft always uses material 1 and is always flagged as roof, whatever b.Mat
            // and b.Roof say.
            var cap = RingLoft(rim, 1, stage);
            cap.Roof = true;
            c.M.Lofts.Add(cap);
        }

        // A glazed plinth: a two-ring loft of a flat-topped body from the ground up to h.
        private static void StudioPlinth(Ctx c, double cx, double cy, double a, double b, double h,
                                         double e, double rot, int stage)
        {
            // Plinths lower than 0.5 m or with a semi-axis under 3 m are skipped. Callers also
            // test plinth > 0.5.
            if (h < 0.5 || a < 3 || b < 3) return;
            var p = new StudioBody { Cx = cx, Cy = cy, A = a, B = b, H = h, E = e, Rot = rot,
                                     P = 8, Top = 0.985, Mat = 1 };
            // Two rings only, so the walls run straight from t = 0 to t = 1.
            var l = RingLoft(new List<List<P3>> { p.RingAt(0, c.N(40)), p.RingAt(1, c.N(40)) }, 1, stage);
            c.M.Lofts.Add(l);
        }

        // A small lens skylight at body fraction fx,fy: a lens solid on the roof surface with its
        // long axis along the body's axis, fitted to the roof.
        private static void StudioSkylight(Ctx c, StudioBody b, double fx, double fy, double share, int stage)
        {
            // Rotation and lean are taken at 0.8 of Twist, LeanX and LeanY, so the skylight
            // follows the upper body rather than its footprint.
            double r = b.Rot + b.Twist * 0.8;
            double lx = b.A * fx, ly = b.B * fy;   // local coords at fraction
            double wx = b.Cx + b.LeanX * 0.8 + lx * Math.Cos(r) - ly * Math.Sin(r);
            double wy = b.Cy + b.LeanY * 0.8 + lx * Math.Sin(r) + ly * Math.Cos(r);
            double rz = b.RoofZ(wx, wy);
            // NaN means the point is off the roof, so the skylight is dropped silently.
            if (double.IsNaN(rz)) return;
            // roof gradient by central difference
            double dq = Math.Max(1.5, Math.Min(b.A, b.B) * 0.08);
            double zxp = b.RoofZ(wx + dq, wy), zxm = b.RoofZ(wx - dq, wy);
            double zyp = b.RoofZ(wx, wy + dq), zym = b.RoofZ(wx, wy - dq);
            if (double.IsNaN(zxp) || double.IsNaN(zxm) || double.IsNaN(zyp) || double.IsNaN(zym)) return;
            // The normal comes from the roof slope as (-dz/dx, -dz/dy, 1), normalised.
            P3 n = V(-(zxp - zxm) / (2 * dq), -(zyp - zym) / (2 * dq), 1).Unit;
            // The semi-axes are never below 2.5 m. A = 60 with share 1.2 gives 0.22 * 60 * 1.2 =
            // 15.84.
            double la = Math.Max(2.5, b.A * 0.22 * share), lb = Math.Max(2.5, b.B * 0.3 * share);
            // The base sits 0.2 m below the roof so the lens sinks into the surface.
            P3 d = V(wx, wy, rz - 0.2); P3 ax = V(Math.Cos(r), Math.Sin(r), 0);
            // FitLens may change n, la and lb. If it returns false, no skylight is added.
            if (!FitLens(d, ax, ref n, ref la, ref lb, 32.0, 0.5)) return;
            double lh = Math.Max(0.6, Math.Min(la, lb) * 0.15);
            c.M.Lofts.Add(Lens(d, ax, n, la, lb, lh, 28, c.N(6), stage));
        }

        /// <summary>
        /// Every form draws from one shared Random in a fixed order, so adding, removing or
        /// reordering any R, Next or NextDouble call changes every later shape for the same seed.
        /// </summary>
        private static double R(Random r, double a, double b) { return a + (b - a) * r.NextDouble(); }

        //   Shells: n smooth shells side by side along the length, each leaning a little into the
        //      next, the tallest opening into a glazed crater.
        //   Petals: a glazed central drum and petals leaning out around it, over a glazed plinth.
        //   Waves:  a hall body with wave bodies rolling along its roof; skylights on the waves.
        //   Lantern: one tall flat-topped body leaning and turning as it rises, over the plinth.
        //   Terraces / Spiral: one soft-cornered plate per storey, stepping back (terraces) or
        //      turning a little (spiral), with a glass core or shaft.
        //   Ring: a continuous ring building around a courtyard, section leaning towards the garden;
        //      a glass dome over the courtyard when it is glazed.
        //   Dunes: long low ridges side by side along the length, skylights along each crest,
        //      a glazed plinth under them.
        //   Gateway: two tall shells leaning towards each other over the entrance, a glazed bridge
        //      between them up high.
        //   Canyon: two long shells side by side, the gap between them glazed (the street through the
        //      building), skylights along it.
        private static void Studio(Ctx c)
        {
            var p = c.P; var o = c.S;
            double L = Opt(p, o, 0) * c.Sz, W = Opt(p, o, 1) * c.Sz, H = Opt(p, o, 2) * c.Hz;
            double lean = Opt(p, o, 3) / 100.0, glaze = Opt(p, o, 4) / 100.0, round = Opt(p, o, 5) / 100.0;
            int seed = (int)Opt(p, o, 6);
            // With the plinth switched off this is 0, and every builder treats 0.5 m or less as
            // "no plinth".
            double plinth = p.OBase ? Opt(p, o, 7) * c.Hz : 0;
            int count = CountOpt(p, o);
            // The seed is mixed with the form kind so one seed gives different shapes per form; at
            // seed 999 the product is 7,911,081, well inside int range.
            var rng = new Random(seed * 7919 + (int)p.Organic * 131);
            // Roundness maps linearly onto the exponent: 0 % gives 2.0, 50 % gives 2.9, 100 %
            // gives 3.8.
            double e0 = 2.0 + round * 1.8;   // body exponent: 2 circular -> ~3.8 soft rounded box
            // Stage numbers passed below index this list: 0 plinth, 1 forms, 2 glass.
            c.M.StageNames = new[] { "PLINTH", "FORMS", "GLASS" };
            switch (p.Organic)
            {
                case WorldOrganic.StudioShells:   Shells(c, rng, L, W, H, lean, glaze, e0, count, plinth); break;
                case WorldOrganic.StudioPetals:   Petals(c, rng, L, W, H, lean, glaze, e0, count, plinth); break;
                case WorldOrganic.StudioWaves:    Waves(c, rng, L, W, H, lean, glaze, e0, count); break;
                case WorldOrganic.StudioLanterns: Lantern(c, rng, L, W, H, lean, glaze, e0, plinth); break;
                case WorldOrganic.StudioTerraces: Terraces(c, rng, L, W, H, lean, glaze, e0, count, false); break;
                case WorldOrganic.StudioRing:     RingHall(c, rng, L, W, H, lean, glaze, e0); break;
                case WorldOrganic.StudioDunes:    Dunes(c, rng, L, W, H, lean, glaze, e0, count, plinth); break;
                case WorldOrganic.StudioGateway:  Gateway(c, rng, L, W, H, lean, glaze, e0, plinth); break;
                case WorldOrganic.StudioCanyon:   Canyon(c, rng, L, W, H, lean, glaze, e0, count); break;
                case WorldOrganic.StudioSpiral:   Terraces(c, rng, L, W, H, lean, glaze, e0, count, true); break;
            }
        }

        private static void Shells(Ctx c, Random r, double L, double W, double H,
                                   double lean, double glaze, double e, int n, double plinth)
        {
            n = Math.Max(2, Math.Min(5, n));
            // L = 180 with n = 3 gives sl = 50 and centres at -50, 0 and 50. Each half-length of
            // 52.5–67.5 overlaps the neighbouring shells.
            double sl = L / (n + 0.6);                 // each shell spans a bit more than a slot
            var shells = new List<StudioBody>();
            int hi = n - 1;
            for (int i = 0; i < n; i++)
            {
                // With n = 3 the heights run about 0.56, 0.77 and 1.0 of H; the last shell is
                // always the full share.
                double hf = 0.42 + 0.58 * Math.Pow((i + 1.0) / n, 1.3);   // tallest at the end
                bool rev = r.Next(3) == 0;                                // some run the other way
                var s = new StudioBody
                {
                    Cx = -L / 2 + sl * (i + 0.8) + R(r, -0.05, 0.05) * sl,
                    Cy = R(r, -0.1, 0.1) * W,
                    A = sl * R(r, 1.05, 1.35), B = W / 2 * R(r, 0.5, 0.72) * (0.7 + 0.3 * hf),
                    H = H * hf * R(r, 0.95, 1.05), E = e * R(r, 0.9, 1.05), Lens = R(r, 0.7, 1.5),
                    Rot = rev ? Math.PI : 0, P = R(r, 3.2, 5.5), PB = R(r, 1.35, 1.8),
                    Flat = R(r, 0.0, 0.1), Top = R(r, 0.35, 0.55), TopB = 0.04,
                    LeanX = lean * sl * 1.1,                        // towards the next shell: closes between them
                    LeanY = R(r, -0.25, 0.25) * lean * W,
                    Bulge = R(r, 0.0, 0.03), BulgeK = 2, BulgePhase = R(r, 0, 6.28)
                };
                // Glazing 0.6 gives Crater 0.70. Over glazing 0.25–1 the value stays between 0.805
                // and 0.58.
                if (i == hi && glaze > 0.25) s.Crater = 0.88 - 0.3 * glaze;   // glazed crater on the tallest
                shells.Add(s);
            }
            if (plinth > 0.5) StudioPlinth(c, 0, 0, L / 2 * 0.98, W / 2 * 1.02, plinth, 3.2, 0, 0);
            // Bodies start 0.3 m below the plinth top so they sink into it.
            foreach (var s in shells) { s.Z0 = plinth > 0.5 ? plinth - 0.3 : 0; StudioAdd(c, s, 1); }
            // skylights on the shells before the tallest
            if (glaze > 0.4)
                for (int i = 0; i < hi; i++)
                    StudioSkylight(c, shells[i], 0.1, 0, 0.6 + glaze * 0.6, 2);
        }

        private static void Petals(Ctx c, Random r, double L, double W, double H,
                                   double lean, double glaze, double e, int n, double plinth)
        {
            n = Math.Max(3, Math.Min(9, n));
            double R0 = Math.Min(L, W) / 2;
            double drum = R0 * R(r, 0.22, 0.3);
            double offs = R(r, 0, 6.28);
            // the central glazed drum
            var body = new StudioBody
            {
                Cx = 0, Cy = 0, A = drum, B = drum, H = H * 0.62, E = 2.0, P = 6, Flat = 0.85, Top = 0.9, Mat = 1
            };
            // The plinth's y semi-axis is scaled by W / L, so it is round only when L = W.
            if (plinth > 0.5) StudioPlinth(c, 0, 0, R0 * 0.96, R0 * 0.96 * (W / L), plinth, 2.2, 0, 0);
            double z0 = body.Z0 = plinth > 0.5 ? plinth - 0.3 : 0;
            StudioAdd(c, body, 2);
            // petals: lofts leaning out at their angle, narrowing towards the top
            for (int i = 0; i < n; i++)
            {
                double a = offs + 2 * Math.PI * i / n;
                // Petals pointing along x are stretched when L > W and shortened when W > L. With
                // L 200 and W 100, a petal at angle 0 gets 1.175.
                double lenA = R0 * R(r, 0.62, 0.78) * (1.0 + 0.35 * (Math.Abs(Math.Cos(a)) * (L - W) / Math.Max(L, W)));
                double thick = R0 * Math.PI / n * R(r, 0.55, 0.75);
                // The petal's inner tip lands at drum * 0.55, inside the drum radius, so every
                // petal overlaps the drum.
                double gap = drum * 0.55 + lenA * 0.52;   // distance of the petal's centre from the drum's centre
                var pb = new StudioBody
                {
                    Cx = Math.Cos(a) * gap, Cy = Math.Sin(a) * gap,
                    A = lenA * 0.52, B = thick * 0.8, H = H * R(r, 0.85, 1.15), Z0 = z0,
                    Rot = a + Math.PI, Lens = R(r, 1.0, 1.8), E = e, P = R(r, 2.6, 4.0), PB = R(r, 1.3, 1.7),
                    Flat = R(r, 0, 0.1),
                    LeanX = Math.Cos(a) * lean * H * 0.7, LeanY = Math.Sin(a) * lean * H * 0.7,
                    Top = R(r, 0.25, 0.4), TopB = 0.04
                };
                StudioAdd(c, pb, 1);
                if (glaze > 0.5)   // a small skylight near each petal's crown
                    StudioSkylight(c, pb, 0.1, 0, 0.5 + glaze * 0.4, 2);
            }
        }

        private static void Waves(Ctx c, Random r, double L, double W, double H,
                                  double lean, double glaze, double e, int n)
        {
            n = Math.Max(2, Math.Min(8, n));
            // the hall: a flat-topped body up to the roof line
            double roofH = H * R(r, 0.30, 0.42);
            var foot = new StudioBody
            {
                Cx = 0, Cy = 0, A = L / 2, B = W / 2, H = roofH,
                E = Math.Max(3.2, e + 1.2), P = 8, Flat = 0.9, Top = 0.985, Mat = 0
            };
            StudioAdd(c, foot, 0);
            double slot = L / n;
            var troughs = new List<StudioBody>();
            for (int i = 0; i < n; i++)
            {
                // the roof waves up and down along the length: wave bodies between roofH and H
                double hf = R(r, 0.72, 1.0);
                var w = new StudioBody
                {
                    Cx = -L / 2 + slot * (i + 0.5), Cy = R(r, -0.08, 0.08) * W,
                    Z0 = roofH - 0.3, A = slot * R(r, 0.7, 0.9), B = W / 2 * R(r, 0.85, 1.0),
                    H = (H - roofH) * hf + 0.3, E = e, P = R(r, 1.8, 2.6), PB = R(r, 2.2, 3.5), Flat = 0,
                    LeanX = lean * slot * 0.6, Top = 0.06, TopB = R(r, 0.3, 0.5), Lens = R(r, 0, 0.4)
                };
                troughs.Add(w);
                StudioAdd(c, w, 1);
            }
            // skylights on some of the waves, more of them the higher the glazing
            if (glaze > 0.3)
            {
                for (int i = 0; i < n; i++)
                {
                    // Each wave gets a skylight with probability equal to glaze.
                    if (r.NextDouble() >= glaze) continue;
                    var s = troughs[i];
                    StudioSkylight(c, s, 0.05, 0, 0.5 + glaze * 0.5, 2);
                }
            }
        }

        private static void Lantern(Ctx c, Random r, double L, double W, double H,
                                    double lean, double glaze, double e, double plinth)
        {
            // Height is capped at 1.7 times the shorter plan side. 70 by 55 caps at 93.5, so the
            // default 60 passes.
            double h = Math.Min(H, 1.7 * Math.Min(L, W));
            if (plinth > 0.5) StudioPlinth(c, 0, 0, L / 2 * 1.08, W / 2 * 1.08, plinth, 3.0, 0, 0);
            var l = new StudioBody
            {
                Cx = 0, Cy = 0, A = L / 2, B = W / 2, H = h, Z0 = plinth > 0.5 ? plinth - 0.3 : 0,
                E = e, P = R(r, 2.6, 4.0), Flat = R(r, 0.5, 0.75),
                LeanX = lean * h * 0.5, LeanY = lean * h * R(r, -0.3, 0.3),
                Twist = R(r, 0.2, 0.9) * (r.Next(2) == 0 ? 1 : -1),
                Top = 0.55, Vase = R(r, -0.12, 0.1), Bulge = R(r, 0, 0.05), BulgeK = 3, BulgePhase = R(r, 0, 6.28),
            };
            StudioAdd(c, l, 1);
            if (glaze > 0.2)
                StudioSkylight(c, l, 0, 0, 0.7 + glaze * 0.6, 2);   // the atrium skylight over the lantern
        }

        // Terraces / spiral: one plate per storey. A plate is a small body from its own floor level
        // up (so the plates stack clean), soft-cornered, turning a touch and stepping back; a glass
        // core (spiral) or a glazed shaft (terraces) on top.
        private static void Terraces(Ctx c, Random r, double L, double W, double H,
                                     double lean, double glaze, double e, int n, bool spiral)
        {
            n = Math.Max(3, Math.Min(14, n));
            // equal plates when spiraling (the twist alone gives the look), else stepped terraces
            // where about three plates in ten are double height
            double slab = Math.Max(3.6, H / n), z = 0, cx = 0, cy = 0, a = L / 2, b = W / 2, phi = 0;
            // This draws from r only for the spiral, so the two variants consume different rolls.
            double step = spiral ? R(r, 0.10, 0.26) * (r.Next(2) == 0 ? 1 : -1) : 0;
            for (int i = 0; i < n; i++)
            {
                double s = slab * (spiral ? 1 : (r.NextDouble() < 0.3 ? 2 : 1));
                // Double-height plates can use up the height early, so fewer than n plates may be
                // built.
                if (z + s > H + 0.1) break;
                var plate = new StudioBody
                {
                    Cx = cx, Cy = cy, A = a, B = b, H = s, Z0 = z,
                    E = e + 0.6, P = 8, Flat = 0.92, Top = 0.985, Rot = phi, Mat = 0
                };
                StudioAdd(c, plate, 1);
                z += s - 0.02;                                                       // overlap so no daylight shows between plates
                if (!spiral)
                {
                    // terraces: the next plate is smaller, slid a little and turned a touch
                    double rec = R(r, 0.84, 0.95);
                    double dx = lean * L * R(r, -0.2, 0.2), dy = lean * W * R(r, -0.2, 0.2);
                    cx = Cl(cx + dx, -L * 0.2, L * 0.2); cy = Cl(cy + dy, -W * 0.2, W * 0.2);
                    a *= rec; b *= rec; phi += R(r, -0.06, 0.06);
                }
                else
                {
                    // the spiral: each plate turns a little more; slightly smaller towards the top
                    phi += step; double sc = 1 - lean * 0.03; a *= sc; b *= sc;
                }
            }
            if (spiral)
            {
                // a glass core holding the stair and the lifts
                double rR = Math.Min(a, b) * 0.32;
                var core = new StudioBody
                {
                    Cx = 0, Cy = 0, A = rR, B = rR, H = z + slab * 0.6, E = 2.0, P = 8,
                    Flat = 0.9, Top = 0.985, Mat = 1
                };
                StudioAdd(c, core, 2);
            }
            else if (glaze > 0.4)
            {
                // a glazed shaft rising above the top plate
                var shaft = new StudioBody
                {
                    Cx = 0, Cy = 0, A = Math.Min(a, b) * 0.35, B = Math.Min(a, b) * 0.35,
                    H = z + 2.5, E = 2.0, P = 2.2, Flat = 0.7, Top = 0.3, Mat = 1, Roof = true
                };
                StudioAdd(c, shaft, 2);
            }
        }

        // Ring hall: a shell folded into a closed ring around a courtyard along a super-ellipse
        // course. Each section has an inner wall leaning in towards the courtyard, a raised middle
        // and an outer wall; a glass dome closes the courtyard top when glazing is high.
        private static void RingHall(Ctx c, Random r, double L, double W, double H,
                                     double lean, double glaze, double e)
        {
            int n = c.N(48);    // stations around the ring
            int m = c.N(20);    // points per section
            double a = L / 2, b = W / 2;
            double sat = Math.Min(a, b) * R(r, 0.3, 0.42);   // section width
            double tilt = lean * H * 0.6;       // the outer wall leans out
            double ph = R(r, 0, 6.28);    // phase of the crest wave along the course
            var loft = new OrgLoft { Mat = 0, Stage = 1, Wrap = true };
            for (int i = 0; i < n; i++)
            {
                double t = 2 * Math.PI * i / n;
                double cs = Math.Cos(t), sn = Math.Sin(t);
                // super-ellipse course: round at the ends of the axes, straighter along the sides
                double cx = a * Math.Sign(cs) * Math.Pow(Math.Abs(cs), 2.0 / e);
                double cy = b * Math.Sign(sn) * Math.Pow(Math.Abs(sn), 2.0 / e);
                // outward unit normal of the course
                double nx = cx / (a * a), ny = cy / (b * b);
                double nlen = Math.Sqrt(nx * nx + ny * ny);
                nx /= nlen; ny /= nlen;
                // crest height waves along the course
                double crest = H * (1 + 0.12 * Math.Sin(2 * t + ph));
                var sec = new List<P3>(m);
                // section: u in [0,1) across the section width: inner wall, middle, outer wall, base
                double rin = sat / 2, rout = -sat / 2;
                for (int k = 0; k < m; k++)
                {
                    double u = (double)k / m;
                    double sLat, hgt;
                    // The section shares are 30 / 30 / 30 / 10 %. With m = 20 that is 6, 6, 6 and
                    // 2 points.
                    if (u < 0.30)
                    {
                        // inner wall: rising from the ground
                        double v = u / 0.30;
                        sLat = rin - 0.08 * sat * v;
                        hgt = 0.80 * crest * v;
                    }
                    else if (u < 0.60)
                    {
                        // middle: crossing over to the outer side at the crest
                        double v = (u - 0.30) / 0.30;
                        double bowl = Smooth01(v);
                        sLat = (rin - 0.08 * sat) * (1 - bowl) + (rout - tilt) * bowl;
                        hgt = 0.8 * crest + 0.15 * crest * Math.Sin(v * Math.PI) + 0.15 * crest * bowl;
                    }
                    else if (u < 0.90)
                    {
                        // outer wall: from the top down to the ground
                        double v = (u - 0.60) / 0.30;
                        sLat = rout - tilt * (1 - v);
                        hgt = 0.95 * crest * Math.Pow(1 - v, 1.15);
                    }
                    else
                    {
                        // base: back across the ground to the inner wall
                        double v = (u - 0.90) / 0.10;
                        sLat = rout + (rin - rout) * v;
                        hgt = 0;
                    }
                    sec.Add(V(cx + nx * sLat, cy + ny * sLat, Math.Max(0, hgt)));
                }
                loft.Secs.Add(Ring(sec));
            }
            c.M.Lofts.Add(loft);
            // a glass dome over the courtyard
            if (glaze > 0.55)
            {
                // With a 90, b 75 and sat 27, ir is 75 - 13.5 - 1 = 60.5. Below 6 m no dome is
                // made.
                double ir = Math.Min(a, b) - sat * 0.5 - 1;    // inner opening radius
                if (ir > 6)
                {
                    var mouth = SphereCap(0, 0, ir * 1.02, H * 0.55 - ir * 0.6, c.N(10), 1, 2);
                    c.M.Revolves.Add(mouth);
                }
            }
        }

        // Dunes: N long ridges side by side, each a soft body with skylights strung along its
        // length, over a shared glazed plinth.
        private static void Dunes(Ctx c, Random r, double L, double W, double H,
                                  double lean, double glaze, double e, int n, double plinth)
        {
            n = Math.Max(1, Math.Min(5, n));
            double slot = W / n;
            if (plinth > 0.5) StudioPlinth(c, 0, 0, L / 2 * 0.95, W / 2 * 1.02, plinth, 3.5, 0, 0);
            double z0 = plinth > 0.5 ? plinth - 0.3 : 0;
            for (int i = 0; i < n; i++)
            {
                double hf = R(r, 0.7, 1.0);
                var ridge = new StudioBody
                {
                    Cx = R(r, -0.12, 0.12) * L, Cy = -W / 2 + slot * (i + 0.5), Z0 = z0,
                    A = L / 2 * R(r, 0.7, 0.95), B = slot * R(r, 0.58, 0.72), H = H * hf,
                    E = e, Lens = R(r, 0.3, 1.2), P = R(r, 3.5, 6.0), PB = R(r, 1.5, 2.2), Flat = 0,
                    LeanX = lean * L * 0.15 * (r.Next(2) == 0 ? 1 : -1), Rot = R(r, -0.1, 0.1),
                    Top = R(r, 0.4, 0.6), TopB = 0.05,
                };
                StudioAdd(c, ridge, 1);
                // skylights strung along the ridge's length, more with higher glazing
                int sk = glaze > 0.3 ? 1 + (int)Math.Round(glaze * 3) : 0;
                for (int s = 0; s < sk; s++)
                    StudioSkylight(c, ridge, -0.5 + (s + 0.5) / sk, 0, 0.45 + glaze * 0.30, 2);
            }
        }

        // Gateway: two tall shells either side of the entrance, leaning towards each other above
        // it, a glazed bridge between them high up.
        private static void Gateway(Ctx c, Random r, double L, double W, double H,
                                    double lean, double glaze, double e, double plinth)
        {
            // L 150 with a 30 m gap gives sw 30, centres at ±45 and inner ends exactly at the
            // gap's edges.
            double gap = L * R(r, 0.16, 0.24), sw = (L - gap) / 4;      // sw: half-length of each shell
            // Height is capped at 1.75 times the shell's shorter side. min(60, 70) * 1.75 = 105.
            double hs = Math.Min(H, 1.75 * Math.Min(2 * sw, W));
            if (plinth > 0.5) StudioPlinth(c, 0, 0, L / 2 * 1.04, W / 2 * 1.06, plinth, 3.2, 0, 0);
            double z0 = plinth > 0.5 ? plinth - 0.3 : 0;
            var feet = new StudioBody[2];
            for (int i = 0; i < 2; i++)
            {
                double side = i == 0 ? -1 : 1;
                feet[i] = new StudioBody
                {
                    Cx = side * (gap / 2 + sw), Cy = 0, Z0 = z0, A = sw, B = W / 2,
                    H = hs * (i == 0 ? 1.0 : R(r, 0.82, 1.0)), E = e, Lens = R(r, 0.4, 1.1),
                    Rot = i == 0 ? 0 : Math.PI, P = R(r, 2.6, 3.6), PB = R(r, 1.5, 2.0),
                    Flat = R(r, 0.05, 0.2), LeanX = -side * lean * hs * 0.55, Top = 0.30, TopB = 0.08,
                    Vase = R(r, -0.06, 0.04)
                };
                if (glaze > 0.6 && i == 0) feet[i].Crater = 0.82;   // one shell opens in glass on top
                StudioAdd(c, feet[i], 1);
            }
            // the bridge: a thin high body joining the two shells
            double bz = z0 + hs * R(r, 0.5, 0.64), bh = Math.Max(3.6, hs * 0.10);
            double bw = W * R(r, 0.22, 0.30);
            var bridge = new StudioBody
            {
                Cx = 0, Cy = 0, A = gap / 2 + sw * 0.6, B = bw / 2, H = bh, Z0 = bz,
                E = 5.0, P = 8, Flat = 0.9, Top = 0.985, Mat = 1
            };
            StudioAdd(c, bridge, 2);
        }

        // Canyon: two long shells side by side with a canyon (slot) between them, both leaning
        // in over the canyon. Skylights along the shells, a glazed roof across the canyon.
        private static void Canyon(Ctx c, Random r, double L, double W, double H,
                                   double lean, double glaze, double e, int n)
        {
            // W 110 with a 19.8 m gap gives sw 22.55 and centres at ±32.45.
            double gap = W * R(r, 0.14, 0.22), sw = (W - gap) / 4;              // sw: half-width of each shell
            for (int i = 0; i < 2; i++)
            {
                double side = i == 0 ? -1 : 1;
                var s = new StudioBody
                {
                    Cx = R(r, -0.05, 0.05) * L, Cy = side * (gap / 2 + sw), A = L / 2 * R(r, 0.9, 1.0),
                    B = sw, H = H * (i == 0 ? 1.0 : R(r, 0.8, 1.0)), E = e, Lens = R(r, 0.2, 0.9),
                    Rot = r.Next(2) == 0 ? 0 : Math.PI, P = R(r, 3.5, 6.0), PB = R(r, 1.5, 2.1),
                    Flat = R(r, 0.0, 0.1), LeanY = -side * lean * H * 0.4, Top = R(r, 0.45, 0.65), TopB = 0.06
                };
                StudioAdd(c, s, 1);
                if (glaze > 0.4)   // skylights along the shell's own length axis
                {
                    // Skylights span -0.55 to 0.55 of A. Two give -0.275 and 0.275.
                    int sk = Math.Max(1, n);
                    for (int k = 0; k < sk; k++)
                        StudioSkylight(c, s, -0.55 + (k + 0.5) * 1.10 / sk, 0, 0.45 + glaze * 0.3, 2);
                }
            }
            // a glazed roof bridging the two
            var top = new StudioBody
            {
                Cx = 0, Cy = 0, A = L / 2 * 0.9, B = gap / 2 + sw * 0.5,
                H = H * R(r, 0.42, 0.55), E = 6.0, P = 3.0, Flat = 0.75, Top = 0.75, Mat = 1
            };
            StudioAdd(c, top, 2);
        }

        // ===================== the rib tunnel: ribs along a spine you steer
        public static bool IsTunnel(WorldOrganic k) { return k == WorldOrganic.RibTunnel; }

        // ---------------- the tunnel's element spec: spine options, then the ribs and purlins
        private static void TunnelSpecs(Action<OrgSpec> add)
        {
            var a = add;
            OrgSpec C = new OrgSpec();
            C.Kind = WorldOrganic.RibTunnel; C.Name = "Flowing rib tunnel";
            // These must match the first three option defaults below.
            C.Width = 120; C.Depth = 24; C.Height = 16;
            C.About = "A vault of close ribs along a spine you steer: turn it left or right by any angle, "
                    + "bend it into an S, wave its height, let it rise towards the far end, widen or narrow it. "
                    + "Each rib is an arch of its own on the ground; inside them the building itself is a solid "
                    + "glass vault (a real mass: floors, areas, facades), purlins can tie the ribs. Add a tower "
                    + "or a block anywhere on it with the second shape (click in the picture to place it).";
            C.Opt = new[]
            {
                O("Length along the spine (m)", 20, 600, 120, 0, 5),
                O("Width (m)", 6, 90, 24, 0, 1),
                O("Height (m)", 4, 60, 16, 1, 0.5),
                O("Rib spacing (m)", 0.6, 8, 1.6, 1, 0.1),
                O("Turn in plan (°, − left · + right)", -270, 270, 0, 0, 5),
                O("S-curve (°, the turn swings back)", -180, 180, 0, 0, 5),
                O("Height wave (%)", 0, 80, 25, 0, 5),
                O("Width at the far end (% of the width)", 30, 250, 100, 0, 5)
            };
            // Count holds a rise in metres here, not a number of parts.
            C.Count = new OrgOption("Rise towards the far end (m)", 0, 60, 0, 0, 1);
            C.BaseLabel = "Solid glass body inside the ribs (the mass itself)";
            C.SkinLabel = "Purlins between the ribs";
            C.Material = "Pelvatra - Warm Timber"; C.SkinMaterial = "Pelvatra - Charcoal Metal";
            C.MemberW = 0.12; C.MemberD = 0.12;
            C.Grid = 0;
            a(C);
        }
    }
}
