/*
 * Builds the box-family mass-form libraries by calling Lib sixteen times from BoxLib. Each call
 * passes a library title, ten variant names, two numbers and a lambda that fills a
 * MassFormParameters p for an integer i using a Random r. It also passes a validity predicate and
 * the shared skin action. Every lambda first calls BoxBasics(p, r), then sets plan size and
 * height. It picks a variant from i modulo 2, 3, 4 or 10, and then sets the fields that variant
 * needs: Blocks, Podium, Copies, Base, Profile or MassMaterial. All calls but one share the same
 * BoxOk predicate.
 */
using System;

namespace RevitParametricFacade.Core
{
    public static partial class MassFormModel
    {
        /// <summary>
        /// Runs the sixteen Lib calls in source order. Every lambda it builds writes into the p it
        /// is given and returns nothing, so the result lives in those parameter objects.
        /// </summary>
        private static void BoxLib()
        {
            // The method group is turned into a delegate once and reused by fifteen calls. The
            // cantilever library passes its own stricter predicate in its place.
            Func<MassFormParameters, bool> ok = BoxOk;
            // A single BoxSkin delegate is shared by all sixteen calls.
            Action<MassFormParameters, int, Random> skin = BoxSkin;

            // --- 1 Boxes — Plain blocks ---
            Lib("Boxes — Plain blocks",
                new[] { "Office block", "Glass cube", "Square tower", "Residential block", "Clean prism",
                        "Slim square tower", "Low glass block", "Mid-rise block", "Point block", "Monolith" },
                46, 301,
                (p, i, r) =>
            {
                // BoxBasics runs before the size fields are set, so anything it writes to Width,
                // Depth or Height is overwritten by the switch below.
                BoxBasics(p, r);
                // Three variants cycle with i. For example, i = 0, 3, 6 and 9 give low-rise
                // blocks, i = 1, 4 and 7 give mid-rise blocks, and i = 2, 5 and 8 give towers.
                switch (i % 3)
                {
                    case 0: // compact low-rise block
                        p.Width = Math.Round(V(r, 30, 70));
                        // Depth follows Width through a factor, so it never exceeds Width while
                        // that factor stays at or below 1. For example, a Width of 50 with a
                        // factor of 0.8 gives a Depth of 40.
                        p.Depth = Math.Round(p.Width * V(r, 0.6, 1));
                        p.Height = V(r, 14, 40);
                        break;
                    case 1: // compact mid-rise block
                        p.Width = Math.Round(V(r, 30, 55));
                        p.Depth = Math.Round(p.Width * V(r, 0.6, 1));
                        p.Height = V(r, 40, 100);
                        break;
                    default: // slender tall tower, width floored
                        // Height is set first in this case because Width is derived from it on the
                        // next line.
                        p.Height = V(r, 100, 220);
                        // Width is Height divided by a slenderness ratio and held at no less than
                        // 24. For example, a Height of 150 with a ratio of 6 gives 25. A Height of
                        // 120 with the same ratio gives 20, which is raised to 24.
                        p.Width = Math.Round(Math.Max(24, p.Height / V(r, 5, 7)));
                        p.Depth = Math.Round(p.Width * V(r, 0.7, 1));
                        break;
                }
            }, ok, skin);

            // --- 2 Boxes — Horizontal slabs ---
            Lib("Boxes — Horizontal slabs",
                new[] { "Long bar", "Linear slab", "Horizontal block", "Campus bar", "Gallery bar",
                        "Long office slab", "Housing slab", "Lab bar", "School bar", "Terrace bar" },
                46, 303,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                // Slabs take an independent wide Width and a narrow Depth, not a Depth scaled from
                // Width.
                p.Width = Math.Round(V(r, 70, 150));
                p.Depth = Math.Round(V(r, 14, 24));
                p.Height = V(r, 12, 48);
                // Odd i turns the bar a quarter turn, so the names in this library alternate
                // between two orientations.
                if (i % 2 == 1) p.Rotation = 90;
            }, ok, skin);

            // --- 3 Boxes — Stacked&shifted ---
            Lib("Boxes — Stacked & shifted boxes",
                new[] { "Jenga block", "Shifted boxes", "Sliding boxes", "Staggered tower", "Stacked villas",
                        "Offset slabs", "Interlocking boxes", "Stacked trays", "Zigzag stack", "Box stack" },
                46, 307,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                // Size receives the two height figures, two further figures and the depth factor.
                // It is the only sizing step in this library.
                Size(p, r, 50, 180, 3, 6, V(r, 0.6, 1));
                // Block count runs from 4 to 10 as i % 7 runs from 0 to 6.
                p.Blocks = 4 + i % 7;
                // The shift scales with the shorter plan side. For example, with a Width of 40, a
                // Depth of 30 and a factor of 0.15, the product is 4.5. Math.Round uses banker's
                // rounding by default, so this gives 4.
                p.BlockShift = Math.Round(Math.Min(p.Width, p.Depth) * V(r, 0.12, 0.2));
                // a third of the stacks hover with a 0.6-1.2m visible sliver of air under each
                p.BlockGap = i % 3 == 0 ? Math.Round(V(r, 0.6, 1.2), 1) : 0;
            }, ok, skin);

            // --- 4 Boxes — Setbacks&ziggurats ---
            Lib("Boxes — Setbacks & ziggurats",
                new[] { "Ziggurat", "Stepped block", "Wedding-cake block", "Terraced block", "Three-step block",
                        "Stepped tower", "Setback office", "Terraced housing", "Stepped pyramid", "Telescoping block" },
                46, 309,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                // Even i uses Size with the taller figures. Odd i sets a lower block directly with
                // Width, Depth and Height.
                if (i % 2 == 0)
                {
                    Size(p, r, 80, 260, 4, 6.5, V(r, 0.75, 1));
                }
                else
                {
                    p.Width = Math.Round(V(r, 50, 110));
                    p.Depth = Math.Round(p.Width * V(r, 0.7, 1));
                    p.Height = V(r, 20, 60);
                }
                // Tier count runs from 3 to 7 as i % 5 varies.
                p.Blocks = 3 + i % 5;
                // With Taper, TopScale is set below so the steps shrink toward the top.
                p.Profile = MassProfile.Taper;
                p.TopScale = V(r, 0.38, 0.70);
                // every fourth ziggurat over 100m crowns with a lantern
                if (i % 4 == 1 && p.Height > 100)
                {
                    // CrownHeight is only set together with the Lantern crown, so other variants
                    // keep whatever BoxBasics left in these fields.
                    p.Crown = MassCrown.Lantern;
                    p.CrownHeight = Math.Round(V(r, 8, 16));
                }
            }, ok, skin);

            // --- 5 Boxes — L, U & cross plans ---
            Lib("Boxes — L, U & cross plans",
                new[] { "L-plan block", "U-plan block", "Cross-plan tower", "L-plan tower", "U-plan court",
                        "Cross-plan block", "Corner L block", "Courtyard U", "Plus-plan tower", "Twin-wing block" },
                46, 311,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                // The plan array has exactly ten entries, so i % 10 always indexes it. Its order
                // matches the ten names: index 9 is UShape for "Twin-wing block".
                MassBase[] plans = { MassBase.LShape, MassBase.UShape, MassBase.Cross, MassBase.LShape, MassBase.UShape,
                                     MassBase.Cross, MassBase.LShape, MassBase.UShape, MassBase.Cross, MassBase.UShape };
                int k = i % 10;
                p.Base = plans[k];
                // Indexes 2, 3 and 8 are the names "Cross-plan tower", "L-plan tower" and
                // "Plus-plan tower". These get tower sizing through Size, and every other index
                // gets a lower block.
                if (k == 2 || k == 3 || k == 8)
                {
                    Size(p, r, 80, 200, 2.5, 4, V(r, 0.85, 1));
                }
                else
                {
                    p.Width = Math.Round(V(r, 45, 100));
                    p.Depth = Math.Round(p.Width * V(r, 0.7, 1));
                    p.Height = V(r, 15, 60);
                }
            }, ok, skin);

            // --- 6 Towers — Box podium ---
            Lib("Towers — Box · Podium & tower blocks",
                new[] { "Tower on a podium", "Slab on a podium", "Point tower on podium", "Tower on a courtyard podium",
                        "Offset tower on podium", "Stepped podium block", "Tower on an L podium",
                        "Tower on a U podium", "Tower on a T podium", "Twin-tier podium tower" },
                46, 313,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                Size(p, r, 80, 220, 4, 6.5, V(r, 0.7, 1));
                // The podium array has ten entries indexed by i % 10, and each entry lines up with
                // the variant name at the same position. For example, index 3 is Courtyard for
                // "Tower on a courtyard podium".
                MassPodium[] pods = { MassPodium.Rectangle, MassPodium.Rectangle, MassPodium.Rectangle, MassPodium.Courtyard, MassPodium.Rectangle,
                                      MassPodium.Rectangle, MassPodium.LShape, MassPodium.UShape, MassPodium.TShape, MassPodium.Rectangle };
                int k = i % 10;
                p.Podium = pods[k];
                // PodiumHeight reads p.FloorHeight as it stands after BoxBasics and Size. A later
                // change to FloorHeight would not resize the podium.
                p.PodiumHeight = Math.Round(V(r, 3, 6)) * p.FloorHeight; // a 3-6 floor base below the tower
                // The podium footprint factor is rounded to two decimals, for example 2.4567
                // becomes 2.46.
                p.PodiumScale = Math.Round(V(r, 2, 3), 2);
                p.PodiumRound = 0; // a clean square base, not softened corners
                // For the slab variant, Depth is redrawn after Size as a fraction of Width. For
                // example, a Width of 40 with a factor of 0.4 gives a Depth of 16.
                if (k == 1) p.Depth = Math.Round(p.Width * V(r, 0.35, 0.45)); // slab on the podium
                // Only the offset variant moves the tower along X, and the shift is a fraction of
                // tower width.
                if (k == 4) p.PodiumOffsetX = Math.Round(p.Width * V(r, 0.3, 0.45)); // offset tower
                // Indexes 5 and 9 ("Stepped podium block" and "Twin-tier podium tower") get a
                // second podium tier stepped in by a rounded setback.
                if (k == 5 || k == 9) { p.PodiumTiers = 2; p.PodiumSetback = Math.Round(V(r, 4, 8)); }
            }, ok, skin);

            // --- 7 Boxes — Notched&carved ---
            Lib("Boxes — Notched & carved blocks",
                new[] { "Notched block", "Carved corner tower", "Cut-corner block", "Notched office", "Corner-terrace block",
                        "Carved tower", "Notched slab", "Corner-void tower", "Bitten block", "Carved cube" },
                46, 317,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                p.Base = MassBase.Notched;
                // The notch fraction is set before the size branch, so both even and odd variants
                // carry it.
                p.Notch = V(r, 0.22, 0.45);
                if (i % 2 == 0)
                {
                    Size(p, r, 70, 220, 3.5, 6.5, V(r, 0.8, 1));
                }
                else
                {
                    p.Width = Math.Round(V(r, 35, 80));
                    p.Depth = Math.Round(p.Width * V(r, 0.75, 1));
                    p.Height = V(r, 18, 60);
                }
                // every fourth tall notched block carries a two-floor sky garden
                if (i % 4 == 3 && p.Height > 60) { p.SkyGardens = 1; p.GardenFloors = 2; }
            }, ok, skin);

            // --- 8 Boxes — Cantilever&pixel ---
            Lib("Boxes — Cantilever & pixel blocks",
                new[] { "Pixel tower", "Cantilever boxes", "Floating blocks", "Hanging boxes", "Bold cantilevers",
                        "Reaching boxes", "Pixel stack", "Cliff block", "Pixel cube", "Shelf tower" },
                46, 319,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                // BkWing is passed as the lower height figure here, where other libraries pass a
                // literal.
                Size(p, r, BkWing, 200, 3.5, 6.5, V(r, 0.65, 1)); // a deep pixel field
                // Block count runs from 6 to 14 as i % 9 varies.
                p.Blocks = 6 + i % 9;
                p.BlockShift = Math.Round(Math.Min(p.Width, p.Depth) * V(r, 0.15, 0.22)); // cantilevered corners
                // half the stacks carry a gentle wave (amp <= 0.1 keeps the field intact)
                p.WaveAmp = i % 2 == 0 ? Math.Round(V(r, 0.05, 0.1), 2) : 0;
                // WaveCount is rounded to the nearest half. For example, Blocks = 9 over 2 gives
                // 4.5, which doubles to 9 and halves back to 4.5. Over 2.4 it gives 3.75, which
                // doubles to 7.5, rounds to 8 under banker's rounding and halves to 4. The count
                // is set even when WaveAmp is 0.
                p.WaveCount = Math.Round(p.Blocks / V(r, 1.5, 3) * 2) / 2;
            },
                p => BoxOk(p) && p.WaveAmp <= 0.1, skin);

            // --- 9 Boxes — Twin&cluster ---
            Lib("Boxes — Twin & cluster blocks",
                new[] { "Twin blocks", "Twin towers", "Triple blocks", "Linked blocks", "Gateway blocks",
                        "Twin slabs", "Four-block cluster", "Twin towers with a bridge", "Linked slabs", "Campus blocks" },
                46, 321,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                int k = i % 10;
                // Indexes 5 and 8 are the slab variants ("Twin slabs" and "Linked slabs"). They
                // get a thin deck section, and every other index gets tower sizing.
                if (k == 5 || k == 8)
                {
                    p.Width = Math.Round(V(r, 50, 90));
                    p.Depth = Math.Round(V(r, 14, 20));
                    p.Height = V(r, 25, 70); // a deck slab
                }
                else
                {
                    Size(p, r, 60, 200, 3.5, 6.5, V(r, 0.75, 1));
                }
                // Index 2 makes three copies, index 6 makes four, and all others make two. This
                // matches "Triple blocks" and "Four-block cluster".
                p.Copies = k == 2 ? 3 : (k == 6 ? 4 : 2);
                // The default gap scales with the larger plan side. For example, a Width of 40
                // with a factor of 2 gives a gap of 80.
                p.CopyGap = Math.Round(Math.Max(p.Width, p.Depth) * V(r, 1.5, 2.3));
                // This overwrites the gap from the line above for the slabs, basing it on Depth
                // instead.
                if (k == 5 || k == 8) p.CopyGap = Math.Round(p.Depth * V(r, 2.5, 3.5)); // slab decks keep a slab-scale gap
                // The bridge comes from the index list or from i % 4 == 0. For example, i = 4 (k
                // 4) and i = 12 (the triple at k 2) also get bridges.
                p.Skybridge = k == 3 || k == 7 || k == 8 || i % 4 == 0;
                // BridgeLevel is set in every case, even when Skybridge is false.
                p.BridgeLevel = Math.Round(V(r, 0.5, 0.9), 2);
                if (k == 5 || k == 8) p.Rotation = 90;
            }, ok, skin);

            // --- 10 Boxes — Sky voids&floating ---
            Lib("Boxes — Sky voids & floating blocks",
                new[] { "Floating blocks", "Sky void tower", "Open-floor block", "Hovering boxes", "Sky garden block",
                        "Lifted block", "Void stack", "Stilted block", "Breathing block", "Hollow tower" },
                46, 323,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                Size(p, r, 70, 220, 3.5, 6.5, V(r, 0.7, 1));
                // Even i makes a split stack with voids. Because i is even, i % 4 is 0 or 2, so
                // Blocks is only ever 3 or 5.
                if (i % 2 == 0)
                {
                    p.Blocks = 3 + i % 4;
                    p.BlockGap = Math.Round(V(r, 3.5, 7), 1); // deeper sky voids
                }
                else
                {
                    // For odd i, i % 3 still takes every value (i = 3 gives 1, i = 1 gives 2, i =
                    // 5 gives 3), so garden count runs from 1 to 3.
                    p.SkyGardens = 1 + i % 3;
                    p.GardenFloors = Pick(r, new[] { 2, 3 });
                }
            }, ok, skin);

            // --- 11 Boxes — Residential ---
            var resMats = new[] { "Pelvatra - White Composite", "Pelvatra - Terracotta", "Pelvatra - Limestone",
                                  "Pelvatra - Sandstone", "Pelvatra - Warm Timber", "Pelvatra - Fair-faced Concrete" };
            // This library and the four after it pass 90 as the first number, where the earlier
            // libraries pass 46.
            Lib("Boxes — Residential",
                new[] { "Apartment slab", "Courtyard housing", "Point block", "Housing bar with balconies",
                        "L-plan housing", "Twin housing slabs", "Terraced housing", "Housing over retail",
                        "Linked slabs with a bridge", "U-court housing" },
                90, 331,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                int k = i % 10;
                // FloorHeight is set before the switch, so the sizes below are drawn independently
                // of it.
                p.FloorHeight = Math.Round(V(r, 3, 3.3), 1); // residential floor-to-floor
                p.MassMaterial = Pick(r, resMats);
                // Each of the ten cases matches the name at the same index. Case 1 and the default
                // both produce U-courts, differing only in their size ranges.
                switch (k)
                {
                    case 0: // long apartment slab
                        p.Width = Math.Round(V(r, 50, 110));
                        p.Depth = Math.Round(V(r, 12, 16));
                        p.Height = V(r, 15, 45);
                        break;
                    case 1: // U-court housing
                        p.Base = MassBase.UShape;
                        p.Width = Math.Round(V(r, 50, 80));
                        p.Depth = Math.Round(p.Width * V(r, 0.8, 1));
                        p.Height = V(r, 15, 28);
                        break;
                    case 2: // point block
                        p.Width = Math.Round(V(r, 22, 30));
                        p.Depth = Math.Round(p.Width * V(r, 0.85, 1));
                        p.Height = V(r, 45, 110);
                        break;
                    case 3: // housing bar with balconies
                        p.Width = Math.Round(V(r, 60, 120));
                        p.Depth = Math.Round(V(r, 13, 16));
                        p.Height = V(r, 20, 40);
                        p.Blocks = 2;
                        // A shift of one decimal between two blocks offsets the upper bar
                        // slightly, unlike the whole-metre shifts elsewhere.
                        p.BlockShift = Math.Round(V(r, 1.5, 2.5), 1);
                        break;
                    case 4: // L-plan housing
                        p.Base = MassBase.LShape;
                        p.Width = Math.Round(V(r, 45, 80));
                        p.Depth = Math.Round(p.Width * V(r, 0.7, 1));
                        p.Height = V(r, 15, 35);
                        break;
                    case 5: // twin housing slabs
                        p.Width = Math.Round(V(r, 50, 90));
                        p.Depth = Math.Round(V(r, 13, 16));
                        p.Height = V(r, 20, 50);
                        p.Copies = 2;
                        // The gap between twin slabs scales with slab depth. For example, a Depth
                        // of 14 with a factor of 3 gives 42.
                        p.CopyGap = Math.Round(p.Depth * V(r, 2.4, 3.2));
                        p.Rotation = 90;
                        break;
                    case 6: // terraced housing
                        p.Width = Math.Round(V(r, 60, 110));
                        p.Depth = Math.Round(V(r, 16, 22));
                        p.Height = V(r, 15, 30);
                        // k is 6 only for i = 6, 16, 26 and so on, whose i % 3 values are 0, 1 and
                        // 2, so Blocks runs from 3 to 5.
                        p.Blocks = 3 + i % 3;
                        p.Profile = MassProfile.Taper;
                        p.TopScale = V(r, 0.5, 0.7);
                        break;
                    case 7: // housing over a retail base
                        p.Width = Math.Round(V(r, 40, 70));
                        p.Depth = Math.Round(V(r, 14, 18));
                        p.Height = V(r, 25, 60);
                        p.Podium = MassPodium.Rectangle;
                        // The retail base height is a whole count times a fixed 4.5, not times
                        // FloorHeight. For example, a count of 2 gives 9.
                        p.PodiumHeight = Math.Round(V(r, 1, 2)) * 4.5;
                        p.PodiumScale = Math.Round(V(r, 1.4, 2), 2);
                        break;
                    case 8: // linked slabs with a bridge
                        p.Width = Math.Round(V(r, 40, 70));
                        p.Depth = Math.Round(V(r, 13, 16));
                        p.Height = V(r, 30, 70);
                        p.Copies = 2;
                        // Unlike the twin slabs in case 5, this gap is based on Width, and the
                        // pair is not rotated.
                        p.CopyGap = Math.Round(p.Width * V(r, 1.3, 1.6));
                        p.Skybridge = true;
                        // The bridge level is rounded to two decimals, like the other drawn bridge
                        // levels.
                        p.BridgeLevel = Math.Round(V(r, 0.45, 0.8), 2);
                        break;
                    default: // U-court housing
                        p.Base = MassBase.UShape;
                        p.Width = Math.Round(V(r, 60, 100));
                        p.Depth = Math.Round(p.Width * V(r, 0.6, 0.9));
                        p.Height = V(r, 18, 40);
                        break;
                }
            }, ok, skin);

            // --- 12 Boxes — Commercial&offices ---
            var ofcMats = new[] { "Pelvatra - Glass", "Pelvatra - Glass", "Pelvatra - Tinted Glass", "Pelvatra - Champagne Aluminium",
                                  "Pelvatra - Charcoal Metal", "Pelvatra - White Composite" };
            Lib("Boxes — Commercial & offices",
                new[] { "Office tower on a podium", "Deep-plan office block", "Headquarters L block", "Retail podium with twin towers",
                        "Stepped office tower", "Mall block", "Office slab", "Corner office tower",
                        "Campus office bars", "Mixed-use block" },
                90, 337,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                int k = i % 10;
                p.FloorHeight = Math.Round(V(r, 3.9, 4.3), 1); // typical 4-4.2m offices
                // Material is picked before the switch, so no case changes it.
                p.MassMaterial = Pick(r, ofcMats);
                switch (k)
                {
                    case 0: // office tower on a podium
                        p.Width = Math.Round(V(r, 38, 50));
                        p.Depth = Math.Round(p.Width * V(r, 0.7, 1));
                        // BkWing is used as a bound here and in several cases below, sometimes as
                        // the lower bound and sometimes as the upper.
                        p.Height = V(r, BkWing, 160);
                        p.Podium = MassPodium.Rectangle;
                        // The podium is a whole number of office floors, read from the FloorHeight
                        // set just above.
                        p.PodiumHeight = Math.Round(V(r, 2, 4)) * p.FloorHeight;
                        p.PodiumScale = Math.Round(V(r, 1.8, 2.6), 2);
                        break;
                    case 1: // deep-plan office block, 36-50m depth
                        p.Width = Math.Round(V(r, 45, 70));
                        p.Depth = Math.Round(V(r, 36, 50));
                        p.Height = V(r, 20, 50);
                        break;
                    case 2: // HQ L block
                        p.Base = MassBase.LShape;
                        p.Width = Math.Round(V(r, BkWing, 100));
                        p.Depth = Math.Round(p.Width * V(r, 0.7, 1));
                        p.Height = V(r, 25, BkWing);
                        break;
                    case 3: // retail podium under twin towers
                        p.Width = Math.Round(V(r, 34, 46));
                        p.Depth = Math.Round(p.Width * V(r, 0.8, 1));
                        p.Height = V(r, BkWing, 140);
                        p.Copies = 2;
                        p.CopyGap = Math.Round(p.Width * V(r, 1.6, 2.2));
                        p.Podium = MassPodium.Rectangle;
                        // Podium height is a whole number of floors, and its scale of 3 to 4 is
                        // wider than the single-tower podium in case 0.
                        p.PodiumHeight = Math.Round(V(r, 3, 4)) * p.FloorHeight;
                        p.PodiumScale = Math.Round(V(r, 3, 4), 2);
                        break;
                    case 4: // stepped office tower
                        p.Width = Math.Round(V(r, 40, BkWing));
                        p.Depth = Math.Round(p.Width * V(r, 0.7, 1));
                        p.Height = V(r, BkWing, 150);
                        p.Blocks = 3;
                        p.Profile = MassProfile.Taper;
                        p.TopScale = V(r, 0.55, 0.75);
                        break;
                    case 5: // mall block
                        p.Width = Math.Round(V(r, 120, 220));
                        p.Depth = Math.Round(V(r, 70, 120));
                        p.Height = V(r, 12, 22);
                        // The mall overrides the office FloorHeight after the fact. Nothing in
                        // this case depends on the earlier value.
                        p.FloorHeight = 5.5; // retail floor-to-floor
                        break;
                    case 6: // office slab
                        p.Width = Math.Round(V(r, 70, 130));
                        p.Depth = Math.Round(V(r, 18, 24));
                        p.Height = V(r, 20, 50);
                        break;
                    case 7: // corner office tower
                        p.Base = MassBase.Notched;
                        // The notch is set together with Base = Notched. Other cases leave Notch
                        // as BoxBasics set it.
                        p.Notch = V(r, 0.30, 0.42);
                        p.Width = Math.Round(V(r, 40, 56));
                        p.Depth = Math.Round(p.Width * V(r, 0.8, 1));
                        p.Height = V(r, 50, 130);
                        break;
                    case 8: // campus office bars
                        p.Width = Math.Round(V(r, BkWing, 110));
                        p.Depth = Math.Round(V(r, 18, 24));
                        p.Height = V(r, 16, 36);
                        p.Copies = 3;
                        p.CopyGap = Math.Round(p.Depth * V(r, 2.2, 3));
                        p.Rotation = 90;
                        break;
                    default: // mixed-use tower on a low retail courtyard block
                        p.Width = Math.Round(V(r, 40, BkWing));
                        p.Depth = Math.Round(p.Width * V(r, 0.7, 1));
                        p.Height = V(r, 50, 110);
                        p.Podium = MassPodium.Courtyard;
                        // The courtyard base is a whole count times 5, independent of FloorHeight.
                        p.PodiumHeight = Math.Round(V(r, 2, 3)) * 5;
                        p.PodiumScale = Math.Round(V(r, 2.2, 3), 2);
                        break;
                }
            }, ok, skin);

            // --- 13 Boxes — Schools ---
            Lib("Boxes — Schools",
                new[] { "Classroom bar", "Courtyard school", "L-plan school", "Finger-plan school", "Stepped school",
                        "School with a hall podium", "Double-bar school", "Cross-plan school", "Compact school block", "Terraced school" },
                90, 341,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                int k = i % 10;
                // School floor heights are rounded to one decimal, for example 3.76 becomes 3.8.
                p.FloorHeight = Math.Round(V(r, 3.6, 4), 1);
                // The school material list is built inline on every call, unlike the shared
                // residential and office arrays.
                p.MassMaterial = Pick(r, new[] { "Pelvatra - Terracotta", "Pelvatra - White Composite", "Pelvatra - Warm Timber", "Pelvatra - Limestone", "Pelvatra - Fair-faced Concrete" });
                switch (k)
                {
                    case 0: // single classroom bar
                        p.Width = Math.Round(V(r, BkWing, 120));
                        p.Depth = Math.Round(V(r, 14, 18));
                        p.Height = V(r, 8, 16);
                        break;
                    case 1: // courtyard school
                        p.Base = MassBase.UShape;
                        p.Width = Math.Round(V(r, 55, 90));
                        p.Depth = Math.Round(p.Width * V(r, 0.75, 1));
                        p.Height = V(r, 8, 16);
                        break;
                    case 2: // L-plan school
                        p.Base = MassBase.LShape;
                        p.Width = Math.Round(V(r, 50, 90));
                        p.Depth = Math.Round(p.Width * V(r, 0.7, 1));
                        p.Height = V(r, 8, 15);
                        break;
                    case 3: // finger plan: three wings
                        p.Width = Math.Round(V(r, 50, 80));
                        p.Depth = Math.Round(V(r, 14, 18));
                        p.Height = V(r, 8, 12);
                        p.Copies = 3;
                        // Three wings are spaced by a multiple of wing depth and turned 90
                        // degrees, forming the fingers.
                        p.CopyGap = Math.Round(p.Depth * V(r, 2, 2.6));
                        p.Rotation = 90;
                        break;
                    case 4: // stepped school block
                        p.Width = Math.Round(V(r, 50, 80));
                        p.Depth = Math.Round(V(r, 24, 34));
                        p.Height = V(r, 11, 16);
                        p.Blocks = 3;
                        p.Profile = MassProfile.Taper;
                        p.TopScale = V(r, 0.55, 0.7);
                        break;
                    case 5: // school with a podium teaching block
                        p.Width = Math.Round(V(r, 50, 90));
                        p.Depth = Math.Round(V(r, 14, 18));
                        p.Height = V(r, 11, 16);
                        p.Podium = MassPodium.Rectangle;
                        // The teaching podium has a fixed height of 7 rather than a floor
                        // multiple.
                        p.PodiumHeight = 7;
                        p.PodiumScale = Math.Round(V(r, 1.6, 2.2), 2);
                        break;
                    case 6: // double-bar school
                        p.Width = Math.Round(V(r, BkWing, 100));
                        p.Depth = Math.Round(V(r, 14, 18));
                        p.Height = V(r, 8, 15);
                        p.Copies = 2;
                        p.CopyGap = Math.Round(p.Depth * V(r, 2.2, 3));
                        p.Rotation = 90;
                        p.Skybridge = i % 2 == 0;
                        // BridgeLevel is fixed at 0.5 whether or not the bridge is on.
                        p.BridgeLevel = 0.5;
                        break;
                    case 7: // cross-plan school
                        p.Base = MassBase.Cross;
                        p.Width = Math.Round(V(r, 55, 80));
                        p.Depth = Math.Round(p.Width * V(r, 0.8, 1));
                        p.Height = V(r, 8, 15);
                        break;
                    case 8: // compact school block, common depth 30-45
                        p.Width = Math.Round(V(r, 40, BkWing));
                        p.Depth = Math.Round(V(r, 30, 45));
                        p.Height = V(r, 11, 16);
                        break;
                    default: // terraced school
                        p.Width = Math.Round(V(r, BkWing, 100));
                        p.Depth = Math.Round(V(r, 18, 26));
                        p.Height = V(r, 11, 16);
                        // k is 9 only when i ends in 9, so i is odd and Blocks comes out as 3.
                        p.Blocks = 2 + i % 2;
                        // The terrace shift is a whole number of metres, independent of Width.
                        p.BlockShift = Math.Round(V(r, 2, 4));
                        break;
                }
            }, ok, skin);

            // --- 14 Boxes — Universities ---
            Lib("Boxes — Universities",
                new[] { "Faculty quad", "Lecture block", "Library cube", "Research bar", "Campus L block",
                        "Student housing slab", "Faculty cross block", "Stepped teaching block", "Twin laboratory bars", "Great hall on a podium" },
                90, 347,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                int k = i % 10;
                // University floor heights range wider than school ones and are rounded to one
                // decimal.
                p.FloorHeight = Math.Round(V(r, 3.9, 4.5), 1);
                // Corten Steel appears only in this library's material list.
                p.MassMaterial = Pick(r, new[] { "Pelvatra - Limestone", "Pelvatra - Fair-faced Concrete", "Pelvatra - Terracotta", "Pelvatra - Glass", "Pelvatra - White Composite", "Pelvatra - Corten Steel" });
                switch (k)
                {
                    case 0: // faculty quad
                        p.Base = MassBase.UShape;
                        p.Width = Math.Round(V(r, 80, 130));
                        p.Depth = Math.Round(p.Width * V(r, 0.8, 1));
                        p.Height = V(r, 14, 26);
                        break;
                    case 1: // lecture block
                        p.Width = Math.Round(V(r, 50, 80));
                        p.Depth = Math.Round(V(r, 30, 45));
                        p.Height = V(r, 14, 24);
                        p.Blocks = 2;
                        p.BlockShift = Math.Round(V(r, 3, 6));
                        break;
                    case 2: // library cube
                        p.Width = Math.Round(V(r, 40, BkWing));
                        p.Depth = Math.Round(p.Width * V(r, 0.8, 1));
                        p.Height = V(r, 18, 32);
                        break;
                    case 3: // research bar
                        p.Width = Math.Round(V(r, 80, 140));
                        p.Depth = Math.Round(V(r, 20, 26));
                        p.Height = V(r, 14, 26);
                        break;
                    case 4: // campus L block
                        p.Base = MassBase.LShape;
                        p.Width = Math.Round(V(r, 70, 110));
                        p.Depth = Math.Round(p.Width * V(r, 0.7, 1));
                        p.Height = V(r, 14, 26);
                        break;
                    case 5: // student housing
                        p.Width = Math.Round(V(r, BkWing, 110));
                        p.Depth = Math.Round(V(r, 13, 16));
                        p.Height = V(r, 18, 40);
                        // Student housing replaces the drawn FloorHeight with a fixed 3.1 after
                        // the material has been picked.
                        p.FloorHeight = 3.1;
                        break;
                    case 6: // faculty cross block
                        p.Base = MassBase.Cross;
                        p.Width = Math.Round(V(r, 70, 100));
                        p.Depth = Math.Round(p.Width * V(r, 0.8, 1));
                        p.Height = V(r, 14, 26);
                        break;
                    case 7: // stepped teaching block, 30-45m depth
                        p.Width = Math.Round(V(r, BkWing, 90));
                        p.Depth = Math.Round(V(r, 30, 45));
                        p.Height = V(r, 18, 30);
                        p.Blocks = 3;
                        p.Profile = MassProfile.Taper;
                        p.TopScale = V(r, 0.5, 0.7);
                        break;
                    case 8: // twin laboratory bars
                        p.Width = Math.Round(V(r, 80, 130));
                        p.Depth = Math.Round(V(r, 20, 26));
                        p.Height = V(r, 14, 26);
                        p.Copies = 2;
                        p.CopyGap = Math.Round(p.Depth * V(r, 2, 2.6));
                        p.Rotation = 90;
                        // Both laboratory bars are always bridged at a fixed 0.55.
                        p.Skybridge = true;
                        p.BridgeLevel = 0.55;
                        break;
                    default: // great hall on a podium
                        p.Width = Math.Round(V(r, 40, BkWing));
                        p.Depth = Math.Round(p.Width * V(r, 0.7, 1));
                        p.Height = V(r, 18, 30);
                        p.Podium = MassPodium.Rectangle;
                        // The great hall's podium height is a fixed 9, not a floor multiple.
                        p.PodiumHeight = 9;
                        p.PodiumScale = Math.Round(V(r, 2, 2.8), 2);
                        break;
                }
            }, ok, skin);

            // --- 15 Boxes — Hospitals ---
            Lib("Boxes — Hospitals",
                new[] { "Ward tower on a diagnostic podium", "Twin ward wings", "Cross-plan hospital", "L-plan hospital",
                        "Ward slab on a podium", "Racetrack ward block", "Hospital campus bars", "Stepped hospital",
                        "Children's hospital", "Clinic block" },
                90, 353,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                int k = i % 10;
                p.FloorHeight = Math.Round(V(r, 4.2, 4.6), 1);
                // White Composite appears twice in this array.
                p.MassMaterial = Pick(r, new[] { "Pelvatra - White Composite", "Pelvatra - White Composite", "Pelvatra - Glass", "Pelvatra - Limestone", "Pelvatra - Champagne Aluminium" });
                switch (k)
                {
                    case 0: // ward tower on a diagnostic podium, 2-4 floor base
                        p.Width = Math.Round(V(r, 55, 75));
                        p.Depth = Math.Round(V(r, 22, 28));
                        p.Height = V(r, 35, 70);
                        p.Podium = MassPodium.Rectangle;
                        // The diagnostic base is a whole number of floors times the FloorHeight
                        // drawn above. For example, 3 floors at 4.4 gives 13.2.
                        p.PodiumHeight = Math.Round(V(r, 2, 4)) * p.FloorHeight;
                        p.PodiumScale = Math.Round(V(r, 2.2, 3.2), 2);
                        break;
                    case 1: // twin ward wings
                        p.Width = Math.Round(V(r, BkWing, 90));
                        p.Depth = Math.Round(V(r, 22, 28));
                        p.Height = V(r, 25, 50);
                        p.Copies = 2;
                        p.CopyGap = Math.Round(p.Depth * V(r, 2, 2.6));
                        p.Rotation = 90;
                        p.Skybridge = true;
                        p.BridgeLevel = 0.5;
                        p.Podium = MassPodium.Rectangle;
                        // Twin ward wings share a two-floor podium with a fixed scale of 3.2. They
                        // also get a skybridge at mid-height.
                        p.PodiumHeight = 2 * p.FloorHeight;
                        p.PodiumScale = 3.2;
                        break;
                    case 2: // cross-plan hospital
                        p.Base = MassBase.Cross;
                        p.Width = Math.Round(V(r, 70, 110));
                        p.Depth = Math.Round(p.Width * V(r, 0.85, 1));
                        p.Height = V(r, 25, 45);
                        break;
                    case 3: // L-plan hospital
                        p.Base = MassBase.LShape;
                        p.Width = Math.Round(V(r, 70, 110));
                        p.Depth = Math.Round(p.Width * V(r, 0.75, 1));
                        p.Height = V(r, 20, 40);
                        break;
                    case 4: // ward slab on a podium
                        p.Width = Math.Round(V(r, 80, 130));
                        p.Depth = Math.Round(V(r, 22, 28));
                        p.Height = V(r, 25, 45);
                        p.Podium = MassPodium.Rectangle;
                        // The ward slab podium is fixed at three floors, while its scale is drawn.
                        p.PodiumHeight = 3 * p.FloorHeight;
                        p.PodiumScale = Math.Round(V(r, 1.6, 2.2), 2);
                        break;
                    case 5: // racetrack ward block
                        p.Width = Math.Round(V(r, BkWing, 80));
                        // The racetrack block is given a Depth of 36 to 48, far deeper than the
                        // ward wings in cases 1 and 4.
                        p.Depth = Math.Round(V(r, 36, 48));
                        p.Height = V(r, 25, 45);
                        break;
                    case 6: // hospital campus bars
                        p.Width = Math.Round(V(r, 80, 130));
                        p.Depth = Math.Round(V(r, 20, 26));
                        p.Height = V(r, 15, 30);
                        p.Copies = 3;
                        p.CopyGap = Math.Round(p.Depth * V(r, 2.2, 2.8));
                        // The three campus bars are rotated and bridged, so they run side by side.
                        p.Rotation = 90;
                        p.Skybridge = true;
                        p.BridgeLevel = 0.5;
                        break;
                    case 7: // stepped hospital block
                        p.Width = Math.Round(V(r, 70, 110));
                        p.Depth = Math.Round(V(r, 50, 80));
                        p.Height = V(r, 25, 50);
                        p.Blocks = 3;
                        p.Profile = MassProfile.Taper;
                        // Stepped hospitals taper more sharply than the office (0.55 to 0.75) and
                        // university (0.5 to 0.7) versions.
                        p.TopScale = V(r, 0.4, 0.6);
                        break;
                    case 8: // children's hospital U on a 70-100m footprint
                        p.Base = MassBase.UShape;
                        p.Width = Math.Round(V(r, 70, 100));
                        p.Depth = Math.Round(p.Width * V(r, 0.7, 0.9));
                        p.Height = V(r, 15, 28);
                        break;
                    default: // clinic block
                        p.Width = Math.Round(V(r, 40, 70));
                        p.Depth = Math.Round(V(r, 24, 36));
                        p.Height = V(r, 12, 25);
                        break;
                }
            }, ok, skin);

            // --- 16 Boxes — Low-rise cubes&pavilions ---
            Lib("Boxes — Low-rise cubes & pavilions",
                new[] { "Cube villa", "Glass pavilion", "Gallery cube", "Courtyard house", "Stone cube",
                        "Two-box villa", "Low museum block", "Studio cube", "Pavilion box", "Garden cube" },
                46, 327,
                (p, i, r) =>
            {
                BoxBasics(p, r);
                int k = i % 10;
                // Defaults for every cube come first. The three index checks below override only
                // the fields they need.
                p.FloorHeight = Math.Round(V(r, 3.4, 4.5), 1);
                p.Width = Math.Round(V(r, 16, 55)); // small cubes
                p.Depth = Math.Round(p.Width * V(r, 0.7, 1));
                p.Height = V(r, 7, 24);
                // The courtyard cube redraws Width and sets Depth equal to it, which discards both
                // values from the two lines above.
                if (k == 3) { p.Base = MassBase.UShape; p.Width = Math.Round(V(r, 28, 50)); p.Depth = p.Width; } // courtyard cube
                if (k == 5) { p.Blocks = 2; p.BlockShift = Math.Round(p.Width * V(r, 0.2, 0.3)); } // two-box villa
                // Only index 9 gets a notch, so the other cubes keep whatever Base BoxBasics set,
                // except the U-shaped index 3.
                if (k == 9) { p.Base = MassBase.Notched; p.Notch = V(r, 0.3, 0.45); } // notched garden cube
                // Material is picked last, after all shape choices, so no override can replace it.
                p.MassMaterial = Pick(r, new[] { "Pelvatra - Glass", "Pelvatra - Limestone", "Pelvatra - Fair-faced Concrete", "Pelvatra - Warm Timber", "Pelvatra - White Composite" });
            }, ok, skin);
        }
    }
}
