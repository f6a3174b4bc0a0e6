/*
 * Registers thirteen groups of organic massing variants, mostly towers and one low-rise group,
 * each through a Lib call that gets a title, a list of display names, two numeric arguments, a
 * lambda that fills a MassFormParameters p from an index i and a Random r, and a filter on the
 * filled parameters. Inside each lambda, i % 10 (i % 7 for the sculpted landmarks) picks the
 * variant, and other remainders of i switch optional features on and off. Each lambda sets the
 * plan shape first, then calls Size or SizeLow, then sets the fields that read p.Height, p.Width
 * or p.FloorHeight, so moving such a step above the sizing call changes what it reads. Fields that
 * a branch does not assign keep whatever value p already held. LandmarkLib runs before the first
 * group here.
 */
using System;
using System.Linq;

namespace RevitParametricFacade.Core
{
    public static partial class MassFormModel
    {
        /// <summary>
        /// Runs LandmarkLib, then thirteen Lib calls in a fixed order, each with its own lambda and
        /// filter.
        /// </summary>
        static void OrganicLib()
        {
            // The first nine groups share this one OrgTallOk delegate as their filter; the sail,
            // twin and ribbon groups pass SculptOk, and the low-rise group passes a lambda of its
            // own.
            Func<MassFormParameters, bool> organic = OrgTallOk;

            // ── TYPE 50 · Flowing towers (FluidTower) ─────────────────
            LandmarkLib();
            // Fluid-tower group: every index gets SculptKind.FluidTower, and k = i % 10 decides
            // whether lanes, stronger twist or bands are added.
            Lib("Towers — Organic · Fluid towers", new[]
            {
                "Flowing tower", "Dancing tower", "Swaying column",
                "Liquid spire", "Twisting fluid", "Lobed fluid",
                "Soft current", "River tower", "Banded flow", "Silk tower"
            }, 50, 201, (MassFormParameters p, int i, Random r) =>
            {
                p.Sculpt = SculptKind.FluidTower;
                // Size is called before any line that reads p.Height, because SBands below is
                // derived from that height.
                Size(p, r, 130, 300, 5.0, 7.5, V(r, 0.70, 1.00));
                int k = i % 10;
                // Only k 5 gets lanes, with SCount = 3 + i % 3: i = 5 gives 5, i = 15 gives 3 and
                // i = 25 gives 4; every other k sets 0.
                p.SCount = k == 5 ? 3 + (i % 3) : 0;        // sometimes lanes
                p.SFlow = V(r, 0.25, 0.85);
                p.SLift = V(r, 0.10, 0.50);
                // k 4 passes V the twist bounds 60 and 140, and every other k passes 0 and 40.
                p.Twist = k == 4 ? V(r, 60, 140) : V(r, 0, 40);
                // Only k 8 gets bands, counted as p.Height over a V result and truncated by the
                // int cast: a height of 200 over a divisor of 5 gives 40.
                p.SBands = k == 8 ? (int)(p.Height / V(r, 4.0, 7.0)) : 0;
                // Every third index from i = 1 (1, 4, 7, …) gets a rounded podium four storeys
                // high, using p.FloorHeight as it stands at this point.
                if (i % 3 == 1) { p.Podium = MassPodium.Rounded;
                    p.PodiumHeight = 4 * p.FloorHeight; p.PodiumScale = V(r, 1.6, 2.2); }
                // The glass material name appears twice among the three names passed to Pick.
                p.MassMaterial = Pick(r, "Pelvatra - Glass", "Pelvatra - White Composite", "Pelvatra - Glass");
            }, organic);

            // ── TYPE 51 · Pebbles & clouds (FluidTower) ───────────────
            // Fat blob sections, gently offset: river pebbles stacked up.
            Lib("Towers — Organic · Pebbles & clouds", new[]
            {
                "Stacked pebbles", "Balanced stones", "Cloud stack",
                "Banded pebble", "Offset stones", "Bubble tower",
                "Smooth boulders", "Drifting clouds", "Cairn tower", "Pebble column"
            }, 50, 203, (MassFormParameters p, int i, Random r) =>
            {
                // Only k 3 and 6 are chunky; they switch to NoisyPebbles and pass Size the smaller
                // bounds 2.6 and 4.0 instead of 4.0 and 6.0.
                bool chunky = i % 10 == 3 || i % 10 == 6;
                p.Sculpt = chunky ? SculptKind.NoisyPebbles : SculptKind.Pebbles;
                Size(p, r, 90, 220, chunky ? 2.6 : 4.0, chunky ? 4.0 : 6.0, V(r, 0.72, 1.00));
                if (chunky)
                {
                    // One fat centring stone: lanes bulge, floors follow.
                    p.SCount = 1;
                    p.SFlow = V(r, 0.0, 0.5);          // floors follow bulges
                    p.SThick = V(r, 0.7, 1.3);         // plump stones
                    // The single stone has SLift forced to 0, while the stacked branch takes its
                    // lift from V.
                    p.SLift = 0;
                    // Bands come from the height as in the fluid group; the stacked branch leaves
                    // SBands and SThick untouched.
                    p.SBands = (int)(p.Height / V(r, 4.5, 7.0));
                }
                else
                {
                    // The stone count scales with height but never drops below 3: a height of 100
                    // over a divisor of 50 gives 2, which Math.Max raises to 3.
                    p.SCount = Math.Max(3, (int)(p.Height / V(r, 38, 55)));
                    p.SFlow = V(r, 0.05, 0.35);        // slight wander per stone
                    p.SLift = V(r, 0.2, 0.5);          // clearly stacked
                }
                p.MassMaterial = Pick(r, "Pelvatra - White Composite", "Pelvatra - Glass", "Pelvatra - Stainless Steel");
            }, organic);

            // ── TYPE 52 · Petal & lotus towers (radial profile) ───────
            Lib("Towers — Organic · Petal & lotus towers", new[]
            {
                "Lotus tower", "Three-petal tower", "Five-petal spiral",
                "Clover tower", "Fluted bloom", "Six-petal tower",
                "Spiral petals", "Four-leaf tower", "Blossom tower", "Petal taper"
            }, 50, 207, (MassFormParameters p, int i, Random r) =>
            {
                // Every petal variant uses a circle plan and passes 1.0 as the last Size argument;
                // the petals come from Lobes, Ripple and Spiral.
                p.Base = MassBase.Circle;
                Size(p, r, 120, 300, 5.0, 7.2, 1.0);
                // lob holds one lobe count per k, so it must keep ten entries for lob[k] to stay
                // in range; i = 14 gives k 4 and 12 lobes.
                int[] lob = { 6, 3, 5, 4, 12, 6, 5, 4, 8, 3 };
                int k = i % 10;
                p.Lobes = lob[k];
                // Only k 4 has more than 10 lobes, so only that variant gets the smaller ripple
                // bounds of 0.04 to 0.06.
                p.Ripple = p.Lobes > 10 ? V(r, 0.04, 0.06) : V(r, 0.09, 0.16);
                // Spiral petals twist along the height.
                p.Spiral = k is 2 or 6 ? V(r, 0.30, 0.90) : 0;
                // The taper applies to k 9 and to every index divisible by 3, so i = 9 and i = 3
                // both taper.
                if (k == 9 || i % 3 == 0) { p.Profile = MassProfile.Taper;
                    p.TopScale = V(r, 0.65, 0.85); }
                // Every fourth index from i = 2 adds an eased twist on top of whichever profile
                // was chosen.
                if (i % 4 == 2) { p.Twist = V(r, 30, 80); p.TwistCurve = MassTwist.Ease; }
            }, organic);

            // ── TYPE 53 · Leaf, crescent & kidney towers ──────────────
            Lib("Towers — Organic · Leaf, crescent & kidney towers", new[]
            {
                "Leaf tower", "Crescent tower", "Kidney tower",
                "Trefoil tower", "Soft blob tower", "Bending leaf",
                "Curved crescent", "Soft kidney", "Three-lobe bloom", "Pebble-plan tower"
            }, 50, 211, (MassFormParameters p, int i, Random r) =>
            {
                // Five plan shapes repeated twice, so k = i % 10 indexes the array directly and k
                // and k + 5 share a plan.
                MassBase[] plans =
                {
                    MassBase.Leaf, MassBase.Crescent, MassBase.Kidney,
                    MassBase.Trefoil, MassBase.Blob,
                    MassBase.Leaf, MassBase.Crescent, MassBase.Kidney,
                    MassBase.Trefoil, MassBase.Blob
                };
                int k = i % 10;
                p.Base = plans[k];
                // The seed grows by 13 per index: i = 0 gives 3 and i = 1 gives 16, so each
                // variant gets its own seed.
                p.Seed = 3 + i * 13;                       // noisy pebble edges
                p.Roundness = 0.40;                        // pebble corners
                // The width argument reads the p.Base set just above; leaf and crescent plans pass
                // the narrower bounds of 0.55 to 0.70.
                Size(p, r, 120, 300, 5.0, 7.5,
                     p.Base is MassBase.Leaf or MassBase.Crescent ? V(r, 0.55, 0.70) : V(r, 0.80, 1.0));
                if (i % 3 == 0) { p.Profile = MassProfile.Taper;
                    p.TopScale = V(r, 0.50, 0.80); }
                // This check runs after the taper check, so when both match (i = 15) Spire and its
                // TopScale replace the taper values; the lean reads the p.Height left by Size.
                if (k == 5) { p.Profile = MassProfile.Spire;      // a pebble stacked on a slimmer pebble
                    p.TopScale = V(r, 0.25, 0.40); p.LeanX = p.Height * V(r, 0.05, 0.10); p.LeanCurved = true; }
                // Every fourth index from i = 1 adds an eased twist.
                if (i % 4 == 1) { p.Twist = V(r, 30, 90); p.TwistCurve = MassTwist.Ease; }
            }, organic);

            // ── TYPE 54 · Waisted & hourglass towers ──────────────────
            Lib("Towers — Organic · Waisted & hourglass towers", new[]
            {
                "Hourglass tower", "Waisted cylinder", "Hyperboloid tower",
                "Waist and twist", "Corseted tower", "Pinched rounded square",
                "Slim waist", "Waisted ellipse", "Diagrid hyperboloid", "Twisted waist"
            }, 50, 213, (MassFormParameters p, int i, Random r) =>
            {
                int k = i % 10;
                // k 5 gets a rounded rectangle, k 7 an ellipse and every other k a circle.
                p.Base = k == 5 ? MassBase.RoundedRectangle
                       : k == 7 ? MassBase.Ellipse : MassBase.Circle;
                p.Roundness = 0.40;
                // Only the elliptical k 7 passes Size a width argument drawn from V; the other
                // variants pass 1.0.
                Size(p, r, 140, 320, 5.0, 7.2, k == 7 ? V(r, 0.65, 0.78) : 1.0);
                // Every variant is an hourglass, and MidScale and TopScale are set each time.
                p.Profile = MassProfile.Hourglass;
                p.MidScale = V(r, 0.72, 0.86);
                p.TopScale = V(r, 0.88, 1.02);
                // k 3 and 9 get a linear twist curve.
                if (k == 3 || k == 9) { p.Twist = V(r, 40, 100); p.TwistCurve = MassTwist.Linear; }
                // k 2 and 8 get a twist and a diagrid mullion skin but leave TwistCurve at
                // whatever p held; BkWing is the upper twist bound here.
                if (k == 2 || k == 8) { p.Twist = V(r, 30, BkWing); p.Skin = MassSkin.Mullions;
                    p.Pattern = "Diagrid"; p.Divisions = 32;
                    // The band count is p.Height over BkHalfW, truncated toward zero by the cast.
                    p.Bands = (int)(p.Height / BkHalfW);
                    p.MemberWidth = 0.4; p.MemberDepth = 0.55;
                    p.SkinMaterial = "Pelvatra - White Composite"; }  // hyperboloid diagrid
            }, organic);

            // ── TYPE 55 · Vase, tulip & flared towers ─────────────────
            Lib("Towers — Organic · Vase & flared towers", new[]
            {
                "Vase tower", "Tulip tower", "Chalice tower", "Flared crown",
                "Amphora tower", "Torch tower", "Opening flower",
                "Goblet tower", "Inverted taper", "Blooming top"
            }, 50, 217, (MassFormParameters p, int i, Random r) =>
            {
                int k = i % 10;
                // The plan comes from Pick over three shapes rather than from k.
                p.Base = Pick(r, MassBase.Circle, MassBase.Squircle, MassBase.RoundedRectangle);
                p.Roundness = 0.45;
                Size(p, r, 110, 240, 4.5, 6.5, 1.0);
                // k 3 and 8 taper with TopScale bounds above 1 (1.15 to 1.35); every other k takes
                // the vase profile with its own MidScale and TopScale.
                if (k == 3 || k == 8) { p.Profile = MassProfile.Taper;
                    p.TopScale = V(r, 1.15, 1.35); }       // tulip / inverted taper
                else { p.Profile = MassProfile.Vase; p.MidScale = V(r, 1.1, 1.24);
                       p.TopScale = V(r, 0.82, 1.05); }
                // Every fourth index from i = 2 adds a fixed ripple of 0.06 on 6 lobes.
                if (i % 4 == 2) { p.Ripple = 0.06; p.Lobes = 6; }
                // Every third index from 0 gets vertical fins, with the division count being the V
                // result truncated to int.
                if (i % 3 == 0) {                          // fluted vase
                    p.Skin = MassSkin.VerticalFins;
                    p.Divisions = (int)V(r, 60, 100);
                    p.MemberWidth = 0.15; p.MemberDepth = 0.6; }
            }, organic);

            // ── TYPE 56 · Rippling balcony towers ─────────────────────
            // A wavy silhouette gives each floor plate a flowing,
            // undulating outline — the ripple balconies.
            Lib("Towers — Organic · Rippling balcony towers", new[]
            {
                "Rippling balconies", "Wave-edge tower", "Flowing slabs",
                "Undulating tower", "Liquid balconies", "Ripple tower",
                "Ocean-wave tower", "Contour tower", "Breeze tower", "Tide tower"
            }, 50, 219, (MassFormParameters p, int i, Random r) =>
            {
                // k 3 and 7 are ellipses, k 5 is a circle, and every other k is a rounded
                // rectangle.
                switch (i % 10)
                {
                    case 3: case 7:                          p.Base = MassBase.Ellipse; break;
                    case 5:                                  p.Base = MassBase.Circle; break;
                    default:                                 p.Base = MassBase.RoundedRectangle; break;
                }
                p.Roundness = V(r, 0.30, 0.50);
                // FloorHeight is fixed at 3.3 for the whole group and is set before Size, which
                // receives p.
                p.FloorHeight = 3.3;                          // rippling storeys
                // Ellipse plans pass the narrower width bounds of 0.62 to 0.75.
                Size(p, r, 140, 280, 5.5, 7.5, p.Base == MassBase.Ellipse ? V(r, 0.62, 0.75) : V(r, 0.75, 1.0));
                p.Ripple = V(r, 0.040, 0.075);                // wavy balcony edges
                // Lobes come from Pick over 3, 4, 5 and 7; the spiral that follows changes sign
                // with i, positive for even i and negative for odd i.
                p.Lobes = Pick(r, 3, 4, 5, 7);
                // A soft twist so each balcony sits at its own angle.
                p.Spiral = V(r, 0.8, 2.4) * (i % 2 == 0 ? 1 : -1);
                // Horizontal floor edges read as flowing balcony slabs.
                p.Skin = MassSkin.HorizontalBands; p.Bands = 0;
                // The member depth bounds of 1.5 to 2.6 are deeper than the 0.8 to 1.4 used for
                // banded skins in the sail and twin groups.
                p.MemberWidth = 0.3; p.MemberDepth = V(r, 1.5, 2.6);
                p.SkinMaterial = "Pelvatra - White Composite";
            }, organic);

            // ── TYPE 57 · Leaning & bending sails ─────────────────────
            Lib("Towers — Organic · Leaning & bending sails", new[]
            {
                "Sail tower", "Bending tower", "Leaning leaf", "Swaying sail",
                "Bowing tower", "Arching tower", "Wind sail", "Reaching tower",
                "Curved blade", "Sail spire"
            }, 50, 223, (MassFormParameters p, int i, Random r) =>
            {
                // k 0, 2, 6 and 9 use leaf plans, k 8 an ellipse, and every other k a rounded
                // rectangle.
                switch (i % 10)
                {
                    case 0: case 2: case 6: case 9: p.Base = MassBase.Leaf; break;
                    case 8:                         p.Base = MassBase.Ellipse; break;
                    default:                        p.Base = MassBase.RoundedRectangle; break;
                }
                p.Roundness = 0.4;
                // Leaf plans pass the narrowest width bounds, 0.50 to 0.62.
                Size(p, r, 140, 300, 5.0, 7.0, p.Base == MassBase.Leaf ? V(r, 0.50, 0.62) : V(r, 0.65, 0.85));
                // The lean is proportional to height and changes side with i: even i leans
                // positive and odd i leans negative.
                p.LeanX = p.Height * V(r, 0.06, 0.14) * (i % 2 == 0 ? 1 : -1);
                p.LeanCurved = true;                          // a bend, not a straight lean
                // Leaf plans and k 9 end in a spire, and otherwise every third index tapers; k 9
                // is already a leaf plan, so the spire covers k 0, 2, 6 and 9.
                if (p.Base == MassBase.Leaf || i % 10 == 9) { p.Profile = MassProfile.Spire;
                    p.TopScale = V(r, 0.22, 0.40); }
                else if (i % 3 == 0) { p.Profile = MassProfile.Taper;
                    p.TopScale = V(r, 0.65, 0.85); }
                // Only k 3 gets an eased twist.
                if (i % 10 == 3) { p.Twist = V(r, 20, 45); p.TwistCurve = MassTwist.Ease; }
                // Odd indices get a horizontal band skin, so i = 3 comes out as a tapered, twisted
                // rounded rectangle with bands.
                if (i % 2 == 1) { p.Skin = MassSkin.HorizontalBands; p.Bands = 0;
                    p.MemberWidth = 0.3; p.MemberDepth = V(r, 0.8, 1.4);
                    p.SkinMaterial = "Pelvatra - White Composite"; }
            }, organic);

            // ── TYPE 58 · Sculpted landmarks ──────────────────────────
            Lib("Towers — Organic · Sculpted landmarks", new[]
            {
                "Dune shell tower", "Swirl ribbon tower", "Layered shell tower",
                "Fused pods tower", "Crystal tower", "Wave tower", "Lotus petal tower"
            }, 50, 227, (MassFormParameters p, int i, Random r) =>
            {
                // Seven sculpt kinds indexed by i % kinds.Length, so the cycle repeats every seven
                // indices and adding a kind changes which index gets which sculpt.
                SculptKind[] kinds =
                {
                    SculptKind.DuneShells, SculptKind.SwirlRibbon,
                    SculptKind.LayeredShell, SculptKind.FusedPods,
                    SculptKind.CrystalRocks, SculptKind.WaveHall, SculptKind.LotusPetals
                };
                p.Sculpt = kinds[i % kinds.Length];
                Size(p, r, 80, 220, 3.5, 6.0, V(r, 0.72, 1.00));
                // Random.Next(4) returns 0 to 3, so SCount runs from 3 to 6.
                p.SCount = 3 + r.Next(4);
                p.SFlow = V(r, 0.3, 0.9);
                p.SLift  = V(r, 0.2, 0.8);
                p.SThick = V(r, 1.8, 3.2);
                // Only every third index gets bands; 5d and 8d are the double bounds of the
                // divisor.
                p.SBands = i % 3 == 0 ? (int)(p.Height / V(r, 5d, 8d)) : 0;
                p.MassMaterial = Pick(r, "Pelvatra - Glass", "Pelvatra - White Composite", "Pelvatra - Stainless Steel");
            }, organic);

            // ── Futuristic / dynamic sculptures ───────────────────────
            // Sails with oblique skirts and signature gestures:
            // U-shaped sails, linked towers, sweep blades, gestural pairs.
            Lib("Towers — Organic · Sweeping sail towers", new[]
            {
                "Sweeping twisted sail", "Swoosh tower", "Flared fluid tower",
                "Sail rising from a wing", "Leaning sail with a skirt",
                "Flared glass cone", "Swirling skirt tower", "Twisting blade",
                "Wing-and-tower", "Spiralling sail"
            }, 50, 231, (MassFormParameters p, int i, Random r) =>
            {
                // k picks the variant and dir picks the side: even i gives +1 and odd i gives −1,
                // which then scales the twist, lean and skirt shift.
                int k = i % 10;
                double dir = i % 2 == 0 ? 1 : -1;          // leaning direction
                // The material is picked first so that k 3, 8 and 5 can overwrite it below.
                p.MassMaterial = Pick(r, "Pelvatra - White Composite", "Pelvatra - Glass", "Pelvatra - White Composite");
                switch (k)
                {
                    // Twisted sails: the skirt shift is the width read after Size, times a factor,
                    // on the dir side.
                    case 0: case 7:                         // twisted sails
                        p.Base = MassBase.Leaf;
                        Size(p, r, 180, 280, 5.0, 6.5, V(r, 0.50, 0.60));
                        p.Twist = V(r, 80, 130) * dir; p.TwistCurve = MassTwist.Ease;
                        p.SkirtX = V(r, 1.6, 2.4); p.SkirtY = V(r, 0.8, 1.3);
                        p.SkirtH = V(r, 0.28, 0.38);
                        p.SkirtShift = p.Width * V(r, 0.8, 1.1) * dir;
                        break;
                    // Both the lean and the skirt shift carry a minus sign, so they point opposite
                    // to dir.
                    case 1:                                 // wing leaning from a pod
                        p.Base = MassBase.Leaf;
                        Size(p, r, 120, 200, 3.8, 5.0, V(r, 0.6, 0.7));
                        p.LeanX = -p.Height * V(r, 0.10, 0.15) * dir; p.LeanCurved = true;
                        p.SkirtX = V(r, 2.2, 2.8); p.SkirtY = V(r, 1.1, 1.5);
                        p.SkirtH = V(r, 0.28, 0.35);
                        p.SkirtShift = -p.Width * V(r, 1.0, 1.2) * dir;
                        break;
                    // A waving sail with a fixed WaveCount of 1.5, a small WaveAmp and a skirt
                    // shift of 0.35 widths.
                    case 2:                                 // waving sail
                        p.Base = MassBase.Leaf;
                        Size(p, r, 180, 260, 5.5, 7.0, V(r, 0.55, 0.65));
                        p.Twist = V(r, 60, 100) * dir;
                        p.WaveAmp = V(r, 0.04, 0.07); p.WaveCount = 1.5;
                        p.SkirtX = V(r, 0.7, 1.0); p.SkirtY = V(r, 0.4, 0.6);
                        p.SkirtH = V(r, 0.20, 0.28);
                        p.SkirtShift = p.Width * 0.35 * dir;
                        break;
                    // Flared rectangles skip Size and set Width and Depth (rounded to whole units)
                    // and Height directly; their SkirtH bounds of 0.8 to 0.95 are far above those
                    // of the other cases.
                    case 3: case 8:                         // flared rectangle
                        p.Base = MassBase.Rectangle;
                        p.Width = Math.Round(V(r, 26, 34)); p.Depth = Math.Round(V(r, 18, 24));
                        p.Height = V(r, 90, 130);
                        p.SkirtX = V(r, 2.6, 3.4); p.SkirtY = V(r, 0.15, 0.35);
                        p.SkirtH = V(r, 0.8, 0.95);            // most of the base
                        p.SkirtShift = -p.Width * V(r, 1.6, 2.0) * dir;
                        // Replaces the material picked above with a choice of timber or composite.
                        p.MassMaterial = Pick(r, "Pelvatra - Warm Timber", "Pelvatra - White Composite");
                        break;
                    case 4:                                 // leaning sail + wide skirt
                        p.Base = MassBase.Ellipse;
                        Size(p, r, 140, 220, 4.5, 6.0, V(r, 0.6, 0.7));
                        p.LeanX = p.Height * V(r, 0.08, 0.12) * dir; p.LeanCurved = true;
                        p.Profile = MassProfile.Spire; p.TopScale = V(r, 0.35, 0.50);
                        p.SkirtX = V(r, 1.2, 1.8); p.SkirtY = V(r, 0.6, 1.0);
                        p.SkirtH = V(r, 0.25, 0.32);
                        p.SkirtShift = -p.Width * 0.7 * dir;
                        break;
                    // SkirtY copies SkirtX so both skirt factors match; no SkirtShift is set here,
                    // so p keeps its prior value.
                    case 5:                                 // flared cone
                        p.Base = Pick(r, MassBase.Ellipse, MassBase.Circle);
                        Size(p, r, 90, 130, 3.0, 3.8, V(r, 0.75, 0.90));
                        p.Profile = MassProfile.Taper; p.TopScale = V(r, 1.4, 1.65);
                        p.SkirtX = V(r, 1.2, 1.6); p.SkirtY = p.SkirtX;
                        p.SkirtH = V(r, 0.10, 0.14);
                        // Glass is fixed here, replacing the earlier pick.
                        p.MassMaterial = "Pelvatra - Glass";
                        break;
                    case 6:                                 // spiralling sail
                        // A circle plan with 1.0 as the width argument, and twist bounds second
                        // only to the swoosh.
                        p.Base = MassBase.Circle;
                        Size(p, r, 160, 220, 5.5, 7.0, 1.0);
                        p.Twist = V(r, 120, 170) * dir; p.TwistCurve = MassTwist.Ease;
                        p.SkirtX = V(r, 2.6, 3.2); p.SkirtY = V(r, 1.4, 1.8);
                        p.SkirtH = V(r, 0.26, 0.32);
                        p.SkirtShift = -p.Width * V(r, 1.3, 1.6) * dir;
                        break;
                    // Only k 9 reaches the default, since k 0 to 8 each have a case.
                    default:                                // swoosh
                        p.Base = MassBase.Leaf;
                        Size(p, r, 200, 280, 6.0, 7.5, V(r, 0.50, 0.60));
                        p.Twist = V(r, 150, 200) * dir; p.Profile = MassProfile.Taper;
                        p.TopScale = V(r, 0.8, 0.9);
                        p.SkirtX = V(r, 1.0, 1.4); p.SkirtY = V(r, 0.6, 0.9);
                        p.SkirtH = V(r, 0.22, 0.3);
                        p.SkirtShift = p.Width * 0.5 * dir;
                        break;
                }
                // Fins go on every third index except rectangles, compared by their enum int
                // values; only k 3 and 8 set Rectangle, so i = 3 gets no fins while i = 0 and i =
                // 6 do.
                if (i % 3 == 0 && (int)p.Base != (int)MassBase.Rectangle)
                {                                       // fluted twin not for pure rects
                    p.Skin = MassSkin.VerticalFins;
                    p.Divisions = (int)V(r, 70, 120);
                    p.MemberWidth = 0.15; p.MemberDepth = V(r, 0.5, 0.8);
                    p.SkinMaterial = "Pelvatra - Champagne Aluminium";
                }
                // Every fourth index from i = 2 gets a sloped crown whose height is rounded to a
                // whole value.
                if (i % 4 == 2) { p.Crown = MassCrown.SlopedTop;  // kicked-up roof
                    p.CrownHeight = Math.Round(V(r, 10, 20)); }
            }, SculptOk);

            // Twin and triple group: copy count and mirroring are set before the switch, so every
            // case builds on them.
            Lib("Towers — Organic · Twin & dancing towers", new[]
            {
                "Twin U sails", "Twin twisted towers with a bridge",
                "Two sails from one point", "Twin flared towers",
                "Dancing twins", "Triple dancing towers",
                "Twin waisted towers", "Twin sails apart",
                "Gateway sails", "Twin twisting blades"
            }, 50, 233, (MassFormParameters p, int i, Random r) =>
            {
                int k = i % 10;
                // k 5 gets three copies and every other k gets two; MirrorCopies is set for all.
                p.Copies = k == 5 ? 3 : 2;
                p.MirrorCopies = true;
                p.MassMaterial = Pick(r, "Pelvatra - White Composite", "Pelvatra - Glass", "Pelvatra - Glass");
                switch (k)
                {
                    // U sails for k 0, 7 and 8: the lean has a fixed minus sign with no dir, and
                    // CopyGap is the width times 2.5 to 3.0, rounded to a whole value.
                    case 0: case 7: case 8:                 // U sails
                        p.Base = MassBase.Leaf;
                        Size(p, r, 170, 240, 5.5, 6.8, V(r, 0.48, 0.55));
                        p.Twist = V(r, 30, BkWing);
                        p.LeanX = -p.Height * V(r, 0.12, 0.16); p.LeanCurved = true; // both lean out
                        p.SkirtX = V(r, 1.3, 1.8); p.SkirtY = V(r, 0.5, 0.7);
                        p.SkirtH = V(r, 0.30, 0.38);
                        p.SkirtShift = p.Width * V(r, 0.7, 0.9);
                        p.CopyGap = Math.Round(p.Width * V(r, 2.5, 3.0));
                        break;
                    case 1: case 4: case 9:                 // linked twisted towers w bridge
                        // k 9 uses a leaf plan and k 1 and 4 use ellipses; all three get a twisted
                        // hourglass.
                        p.Base = k == 9 ? MassBase.Leaf : MassBase.Ellipse;
                        Size(p, r, 190, 260, 5.5, 7.0, V(r, 0.6, 0.7));
                        p.Twist = V(r, 110, 160);
                        p.Profile = MassProfile.Hourglass;
                        p.MidScale = V(r, 0.84, 0.90); p.TopScale = V(r, 0.95, 1.05);
                        p.SkirtX = V(r, 1.1, 1.5); p.SkirtY = p.SkirtX;
                        p.SkirtH = V(r, 0.20, 0.25);
                        p.CopyGap = Math.Round(p.Width * V(r, 1.7, 2.0));
                        // The skybridge is off only for k 4, and BridgeLevel is rounded to two
                        // decimals.
                        p.Skybridge    = k != 4;
                        p.BridgeLevel  = Math.Round(V(r, 0.45, 0.60), 2);
                        // Only k 1 adds a wave podium whose height is a whole number of floors: if
                        // V rounds to 3 and FloorHeight is 4, the podium is 12 high.
                        if (k == 1)
                        {                              // graded two-level podium link
                            p.Podium         = MassPodium.Wave;
                            p.PodiumHeight   = Math.Round(V(r, 2d, 3d)) * p.FloorHeight;
                            p.PodiumScale    = Math.Round(V(r, 2.6, 3.2), 2);
                        }
                        break;
                    // Thin leaves with a bullet profile and a small CopyGap of 0.55 to 0.7 widths;
                    // no skirt is set in this case.
                    case 2:                                 // twin sails leaning apart
                        p.Base = MassBase.Leaf;
                        Size(p, r, 120, 170, 3.0, 3.8, V(r, 0.35, 0.42));
                        p.LeanX = -p.Height * V(r, 0.15, 0.20); p.LeanCurved = true;
                        p.Profile = MassProfile.Bullet;
                        p.MidScale = V(r, 1.03, 1.07);           // gentle centre belly
                        p.TopScale = V(r, 0.15, 0.25);           // tapers to a point
                        p.CopyGap = Math.Round(p.Width * V(r, 0.55, 0.7));
                        break;
                    // Circular cones always get a skybridge, with level bounds of 0.70 to 0.85,
                    // above the 0.45 to 0.60 of the linked towers.
                    case 3:                                 // flared twin cones
                        p.Base = MassBase.Circle;
                        Size(p, r, 160, 230, 5.5, 7.0, 1.0);
                        p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.85, 1.0);
                        p.SkirtX = V(r, 1.4, 1.8); p.SkirtY = p.SkirtX;
                        p.SkirtH = V(r, 0.18, 0.24);
                        p.CopyGap = Math.Round(p.Width * V(r, 2.2, 2.8));
                        p.Skybridge = true; p.BridgeLevel = Math.Round(V(r, 0.70, 0.85), 2);
                        break;
                    // This case runs with three copies, because k 5 set Copies to 3 above.
                    case 5:                                 // twin dancing ellipses
                        p.Base = MassBase.Ellipse;
                        Size(p, r, 170, 240, 6.0, 7.5, V(r, 0.62, 0.72));
                        // BkWing is the lower twist bound here but the upper bound in the U sails
                        // and the diagrid hourglasses.
                        p.Twist = V(r, BkWing, 100);
                        p.WaveAmp = V(r, 0.04, 0.06); p.WaveCount = 1.5;
                        p.SkirtX = V(r, 0.8, 1.1); p.SkirtY = V(r, 0.6, 0.8);
                        p.SkirtH = V(r, 0.20, 0.26);
                        p.CopyGap = Math.Round(p.Width * V(r, 1.8, 2.2));
                        break;
                    // Only k 6 reaches the default; for non-negative i the index is then always
                    // even, so the i % 2 test sets Skybridge to true.
                    default:                                // twin waisted towers
                        p.Base = MassBase.Circle;
                        Size(p, r, 170, 240, 5.5, 7.0, 1.0);
                        p.Profile = MassProfile.Hourglass;
                        p.MidScale = V(r, 0.78, 0.86); p.TopScale = V(r, 0.95, 1.05);
                        p.Twist = V(r, 40, 80);
                        p.CopyGap = Math.Round(p.Width * V(r, 1.8, 2.3));
                        p.Skybridge   = i % 2 == 0;
                        p.BridgeLevel = Math.Round(V(r, 0.60, 0.80), 2);
                        break;
                }
                // After the switch, every third index from i = 1 gets a horizontal band skin
                // whatever its k.
                if (i % 3 == 1) { p.Skin = MassSkin.HorizontalBands; p.Bands = 0;
                    p.MemberWidth = 0.3; p.MemberDepth = V(r, 0.8, 1.4);
                    p.SkinMaterial = "Pelvatra - White Composite"; }
            }, SculptOk);

            Lib("Towers — Organic · Twisting towers with ribbons", new[]
            {
                "Spiral-ribbon tower", "Twisted tower with fins",
                "Wrapped helix tower", "Ribboned hourglass",
                "Twisting blade with fins", "Double-helix tower",
                "Spiral-banded tower", "Twisting lens tower",
                "Ribboned spire", "Helix-wrapped cylinder"
            }, 50, 237, (MassFormParameters p, int i, Random r) =>
            {
                int k = i % 10;
                double dir = i % 2 == 0 ? 1 : -1;
                // k 9 is a circle, k 4 and 7 are leaves and every other k is an ellipse; the Size
                // width argument then follows from the plan.
                p.Base = k == 9 ? MassBase.Circle : (k is 4 or 7 ? MassBase.Leaf : MassBase.Ellipse);
                Size(p, r, 180, 300, 6.5, 8.5,
                     p.Base is MassBase.Leaf ? V(r, 0.55, 0.62)
                   : (p.Base == MassBase.Circle ? 1.0 : V(r, 0.65, 0.78)));
                // The twist sign follows dir, and the ribbon spiral below copies the sign of
                // p.Twist.
                p.Twist = V(r, 120, 220) * dir;
                // Indices divisible by 3 get an eased twist and the others a linear one.
                p.TwistCurve = i % 3 == 0 ? MassTwist.Ease : MassTwist.Linear;
                // Hourglass for k 3 and 5 and for every fourth index from i = 1; k 8 is always
                // even and never matches i % 4 == 1, so its spire never meets this branch.
                if (k is 3 or 5 || i % 4 == 1)
                { p.Profile = MassProfile.Hourglass;
                    p.MidScale = V(r, 0.86, 0.92); p.TopScale = V(r, 0.9, 1.0); }
                if (k == 8) { p.Profile = MassProfile.Spire; p.TopScale = V(r, 0.30, 0.45); }
                switch (k)
                {
                    // k 1 and 4 get fins, with divisions being a truncated V result.
                    case 1: case 4:
                        p.Skin = MassSkin.VerticalFins; p.Divisions = (int)V(r, 50, 90);
                        p.MemberWidth = 0.18; p.MemberDepth = V(r, 0.6, 1.0); break;
                    // k 6 uses horizontal bands with Bands set to 0.
                    case 6:
                        p.Skin = MassSkin.HorizontalBands; p.Bands = 0;
                        p.MemberWidth = 0.3; p.MemberDepth = V(r, 1.0, 1.6); break;
                    // Every other k gets ribbon mullions: Divisions is 4 for k 5 and a truncated V
                    // result otherwise, and Bands are counted from p.Height.
                    default:                                 // ribbons / braids
                        p.Skin = MassSkin.Mullions; p.Pattern = "Ribbons";
                        p.Divisions = k == 5 ? 4 : (int)V(r, 3, 6);
                        p.Bands = (int)(p.Height / V(r, 4.0, 6.0));
                        // The spiral takes the twist's sign and is rounded to two decimals: a
                        // twist of −150 with a V result of 0.8 gives −0.8.
                        p.Spiral = Math.Round(V(r, 0.6, 1.2) * (p.Twist >= 0 ? 1 : -1), 2);
                        p.MemberWidth = V(r, 1.0, 1.8); p.MemberDepth = V(r, 0.8, 1.4);
                        break;
                }
                p.SkinMaterial = Pick(r, "Pelvatra - White Composite", "Pelvatra - Champagne Aluminium",
                                         "Pelvatra - Stainless Steel");
                // Every third index from i = 2 gets matching SkirtX and SkirtY values.
                if (i % 3 == 2) { p.SkirtX = V(r, 0.5, 0.9); p.SkirtY = p.SkirtX;
                    p.SkirtH = V(r, 0.15, 0.22); }          // plinths the twisting tower
            }, SculptOk);

            // ── TYPE 59 · Low-rise landmarks: wings, sails & shells ───
            // A plan-level palette: zigzag bars, S-bars, Y/X wings,
            // swept roofs, folded-plate pavilions, stepped fins, sail
            // clusters and fluted shells.
            Lib("Organic — Low-rise landmarks: wings, sails & shells", new[]
            {
                "Zigzag bar", "Swinging S-bar", "Y-wing building",
                "X-wing building", "Swept-roof museum",
                "Folded-plate pavilion", "Stepped-fin station",
                "Sail cluster", "Fluted shell", "Layered shells"
            }, 60, 241, (MassFormParameters p, int i, Random r) =>
            {
                // Low-rise group: FloorHeight 4.5 and SBands 0 are set before the switch, so every
                // case starts from them, and only the swept roof changes SBands.
                int k = i % 10;
                p.FloorHeight = 4.5;                       // lobbies: generous floors
                p.SBands = 0;
                // The composite material name appears twice among the four names passed to Pick.
                p.MassMaterial = Pick(r, "Pelvatra - White Composite", "Pelvatra - Glass",
                                         "Pelvatra - White Composite", "Pelvatra - Champagne Aluminium");
                switch (k)
                {
                    // Zigzag bar: SCount is 3 + i % 3, so i = 0 gives 3 and i = 10 gives 4; SThick
                    // is a rounded value with BkHalfW as its lower bound.
                    case 0:                                 // zigzag bar
                        p.Sculpt = SculptKind.PlanRibbon;
                        SizeLow(p, r, 120, 200, 0.30, 0.45, BkHalfW, 24);
                        p.SCount = 3 + i % 3; p.SFlow = V(r, 0.0, 0.2);
                        p.SThick = Math.Round(V(r, BkHalfW, 18)); p.SLift = V(r, 0.2, 0.7);
                        break;
                    // S-bar: SCount = 2 + i % 3 runs from 2 to 4, its SFlow bounds of 0.7 to 1.0
                    // are the highest of the bar cases, and BkCore is the lower bound of SThick.
                    case 1:                                 // S-bar
                        p.Sculpt = SculptKind.PlanRibbon;
                        SizeLow(p, r, 120, 180, 0.35, 0.50, 12, 22);
                        p.SCount = 2 + i % 3; p.SFlow = V(r, 0.7, 1.0);
                        p.SThick = Math.Round(V(r, BkCore, 18)); p.SLift = V(r, 0.2, 0.6);
                        break;
                    // The Y and X wings share SculptKind.WingsY and differ in SCount, 3 against 4.
                    case 2:                                 // Y-wing
                        p.Sculpt = SculptKind.WingsY;
                        SizeLow(p, r, 140, 200, 0.85, 1.0, 20, 34);
                        p.SCount = 3; p.SFlow = V(r, 0.4, 0.8);
                        p.SThick = Math.Round(V(r, 20, 28)); p.SLift = V(r, 0.5, 0.9);
                        break;
                    case 3:                                 // X-wing
                        p.Sculpt = SculptKind.WingsY;
                        SizeLow(p, r, 140, 190, 0.85, 1.0, 16, 28);
                        p.SCount = 4; p.SFlow = V(r, 0.3, 0.7);
                        p.SThick = Math.Round(V(r, 18, 24)); p.SLift = V(r, 0.4, 0.8);
                        break;
                    // The swept roof leaves SCount and SThick at whatever p held and is the only
                    // case that sets SBands, through Pick over 0, 6 and 10.
                    case 4:                                 // swept roof
                        p.Sculpt = SculptKind.SweptRoof;
                        SizeLow(p, r, 90, 140, 0.6, 0.8, 30, 46);
                        p.SFlow = V(r, 0.0, 0.4); p.SLift = V(r, 0.5, 0.9);
                        p.SBands = Pick(r, 0, 6, 10);       // openings
                        break;
                    // SCount = 5 + i % 4 runs from 5 to 8, and SThick is rounded to one decimal.
                    case 5:                                 // folded plates
                        p.Sculpt = SculptKind.FoldedPlates;
                        SizeLow(p, r, 50, 80, 0.35, 0.45, 13, 20);
                        p.SCount = 5 + i % 4; p.SFlow = V(r, 0.4, 0.8);
                        p.SThick = Math.Round(V(r, 0.5, 0.8), 1);
                        p.SLift = V(r, 0.3, 0.7);
                        break;
                    // SCount = 5 + i % 3 runs from 5 to 7.
                    case 6:                                 // stepped fins
                        p.Sculpt = SculptKind.SteppedFins;
                        SizeLow(p, r, 100, 150, 0.3, 0.4, 26, 38);
                        p.SCount = 5 + i % 3; p.SFlow = V(r, 0.4, 0.7);
                        p.SThick = Math.Round(V(r, 1.2, 2.0), 1); p.SLift = V(r, 0.4, 0.8);
                        break;
                    // The group filter accepts sail clusters even when OrgLowOk rejects them.
                    case 7:                                 // sail cluster
                        p.Sculpt = SculptKind.SailCluster;
                        SizeLow(p, r, 130, 180, 0.35, 0.45, 50, 70);
                        p.SCount = 2 + i % 3; p.SFlow = V(r, 0.3, 0.7);
                        p.SThick = Math.Round(V(r, 1.0, 1.6), 1); p.SLift = V(r, 0.4, 0.8);
                        break;
                    // SCount comes from Pick over 10, 12 and 16, and SThick is not set in this
                    // case.
                    case 8:                                 // fluted shell (radial sections)
                        p.Sculpt = SculptKind.PetalShell;
                        SizeLow(p, r, 60, 100, 0.85, 1.0, 20, 32);
                        p.SCount = Pick(r, 10, 12, 16); p.SFlow = V(r, 0.5, 1.0);
                        p.SLift = V(r, 0.3, 0.8);
                        break;
                    // Only k 9 reaches the default.
                    default:                                // layered shells (offset)
                        p.Sculpt = SculptKind.ShellLayers;
                        SizeLow(p, r, 120, 170, 0.55, 0.7, 24, 36);
                        p.SCount = 3 + i % 3; p.SFlow = V(r, 0.3, 0.7);
                        p.SThick = Math.Round(V(r, 1.2, 2.0), 1); p.SLift = V(r, 0.4, 0.8);
                        break;
                }
            }, p => OrgLowOk(p) || p.Sculpt == SculptKind.SailCluster);
        }
    }
}
