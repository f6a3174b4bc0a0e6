/*
 * Builds the tower catalogue as twenty-one families. Each family is one Towers call with a title,
 * ten variant names, a lambda that writes shape, profile, twist, skin and material settings onto
 * p, and the count 50. Inside each lambda, i picks a variant, mostly through i % 10, which lines
 * up with the position of the matching name. Tests on i % 2, i % 3 or i % 4 add features that cut
 * across variants. Calls that take r (V, Pick, Size, r.Next) run in a fixed order, so inserting or
 * moving one can change what later calls receive. Several lines read values written earlier on p,
 * such as Height or Base, so statement order matters.
 */
using System;
using System.Collections.Generic;

#pragma warning disable CA1205

namespace RevitParametricFacade.Core
{
    public static partial class MassFormModel
    {
        /// <summary>
        /// Every family lambda receives the same three arguments, p, i and r. A new family is
        /// another call here with ten names and its own lambda.
        /// </summary>
        private static void Towers()
        {
            // square[i % 3] gives Rectangle for i = 0, 3, 6, RoundedRectangle for 1, 4, 7 and
            // Squircle for 2, 5, 8. Families whose variant has no shape of its own use it.
            var square = new[] { MassBase.Rectangle, MassBase.RoundedRectangle, MassBase.Squircle };

            Towers("Sky gardens & carved", new[] { "Sky garden twist", "Spiral carved", "Stacked terraces",
                "Garden taper", "Notched helix", "Offset stack", "Twin gardens", "Carved corner",
                "Green spine", "Sail twist" }, (p, i, r) =>
            {
                // v is the name position, so i = 0, 10, 20, 30 and 40 all take case 0 ("Sky garden
                // twist"), each with its own values from r.
                int v = i % 10;
                // Roundness is set before the switch for every case, including bases such as
                // Circle or Notched.
                p.Roundness = V(r, 0.15, 0.4);
                switch (v)
                {
                    case 0: p.Base = MassBase.RoundedRectangle; Size(p, r, 180, 320, 6, 8, 1.0); p.Twist = V(r, 60, 120); p.TwistCurve = MassTwist.Ease; p.SkyGardens = 2; p.GardenFloors = 2; break;
                    case 1: p.Base = MassBase.Notched; p.Notch = V(r, 0.30, 0.45); Size(p, r, 160, 300, 5.5, 8, 1.0); p.Twist = V(r, 90, 180); p.TwistCurve = MassTwist.Linear; break;
                    // r.Next(4) yields 0 to 3, so Blocks runs from 5 to 8. BlockGap and BlockShift
                    // are rounded to whole numbers, so a drawn gap of 2.4 becomes 2.
                    case 2: p.Base = MassBase.Rectangle; Size(p, r, 90, 170, 3.0, 4.5, V(r, 0.7, 0.9)); p.Blocks = 5 + r.Next(4); p.BlockGap = Math.Round(V(r, 1.0, 3.0)); p.BlockShift = Math.Round(V(r, 5, 10)); break;
                    // PodiumHeight reads p.FloorHeight as it stands after Size. Moving this line
                    // above the Size call would read an earlier value.
                    case 3: p.Base = MassBase.Squircle; Size(p, r, 200, 340, 6, 8, 1.0); p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.6, 0.8); p.Twist = V(r, 30, 70); p.SkyGardens = 1; p.GardenFloors = 3; p.Podium = MassPodium.Rounded; p.PodiumHeight = 4 * p.FloorHeight; p.PodiumScale = 1.8; break;
                    case 4: p.Base = MassBase.Notched; p.Notch = V(r, 0.25, 0.4); Size(p, r, 200, 340, 6, 8, 1.0); p.Twist = V(r, 120, 200); p.TwistCurve = MassTwist.Ease; p.SkyGardens = 2; p.GardenFloors = 2; break;
                    // r.Next(5) gives 0 to 4, so Blocks runs from 6 to 10. Gaps are zero and
                    // Rotation is picked from 0 or 45.
                    case 5: p.Base = MassBase.RoundedRectangle; Size(p, r, 120, 220, 4, 6, 1.0); p.Blocks = 6 + r.Next(5); p.BlockGap = 0; p.BlockShift = Math.Round(V(r, 4, 8)); p.Rotation = Pick(r, 0, 45); break;
                    case 6: p.Base = MassBase.Circle; Size(p, r, 220, 360, 6, 8, 1.0); p.Profile = MassProfile.Bulge; p.MidScale = V(r, 1.05, 1.15); p.TopScale = 0.8; p.SkyGardens = 3; p.GardenFloors = 2; break;
                    case 7: p.Base = MassBase.Notched; p.Notch = V(r, 0.35, 0.55); Size(p, r, 140, 260, 5, 7, 1.0); p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.75, 0.9); break;
                    case 8: p.Base = MassBase.Ellipse; Size(p, r, 180, 300, 6, 8, 0.65); p.Twist = V(r, 45, 90); p.SkyGardens = 4; p.GardenFloors = 1; break;
                    // The default covers only v == 9 ("Sail twist"), the one case here with a Leaf
                    // base and a Spire profile.
                    default: p.Base = MassBase.Leaf; Size(p, r, 200, 320, 6, 8, 0.55); p.Profile = MassProfile.Spire; p.TopScale = 0.15; p.Twist = V(r, 30, 70); p.TwistCurve = MassTwist.Ease; p.SkyGardens = 1; p.GardenFloors = 2; break;
                }
                // This runs after the switch, so it overrides whatever skin a case set. It applies
                // to i = 21, 24, ..., 48. Lower multiples of 3 keep the Skin p already had.
                if (i >= 20 && i % 3 == 0) p.Skin = MassSkin.Mullions;
            }, 50);

            Towers("Twisting towers", new[] { "Twisting square", "Turning rounded square", "Spiralling ellipse",
                "Twisting triangle", "Helix tower", "Rotating squircle", "Corkscrew tower", "Twist and return",
                "Accelerating twist", "Gentle twist" }, (p, i, r) =>
            {
                // Index 2 gives Ellipse, 3 gives Triangle and 5 gives Squircle. Other indices fall
                // back to square[i % 3], so i = 4 gives RoundedRectangle and i = 14 gives
                // Squircle.
                p.Base = i % 10 == 2 ? MassBase.Ellipse : i % 10 == 3 ? MassBase.Triangle : i % 10 == 5 ? MassBase.Squircle : square[i % 3];
                p.Roundness = V(r, 0.2, 0.5);
                // Only the ellipse takes the fixed 0.62. Because this line reads p.Base, Base must
                // be assigned before Size is called.
                Size(p, r, 140, 360, 6, 9, p.Base == MassBase.Ellipse ? 0.62 : V(r, 0.85, 1.0));
                // Index 9 ("Gentle twist") draws from 30 to 60; every other index draws from 60 to
                // 270.
                p.Twist = i % 10 == 9 ? V(r, 30, 60.0) : V(r, 60.0, 270);
                // Indices 7 and 8 are tested before parity, so i = 17 gives Ease, 18 gives Accel,
                // 14 gives Linear and 11 gives Sine.
                p.TwistCurve = i % 10 == 7 ? MassTwist.Ease : i % 10 == 8 ? MassTwist.Accel : i % 2 == 0 ? MassTwist.Linear : MassTwist.Sine;
                // Every third i tapers regardless of variant, so i = 3 becomes a tapering
                // triangle.
                if (i % 3 == 0) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.7, 0.92); }
            }, 50);

            Towers("Tapered towers", new[] { "Tapered square", "Slim taper", "Tapered ellipse",
                "Tapered hexagon", "Tapered triangle", "Soft taper", "Obelisk", "Tapered octagon",
                "Tapered blade", "Tapered cylinder" }, (p, i, r) =>
            {
                p.Base = i % 10 == 2 ? MassBase.Ellipse : i % 10 == 3 || i % 10 == 7 ? MassBase.Polygon : i % 10 == 4 ? MassBase.Triangle : i % 10 == 9 ? MassBase.Circle : square[i % 3];
                // Sides is written for every variant. The value 6 serves the hexagon at index 3
                // and 8 serves the octagon at index 7.
                p.Sides = i % 10 == 3 ? 6 : 8;
                p.Roundness = V(r, 0.15, 0.4);
                // Index 8 (blade) gets 0.45, index 2 (ellipse) gets 0.65, and every other variant
                // gets 1.0.
                Size(p, r, 120, 330, 5.5, 8, i % 10 == 8 ? 0.45 : (i % 10 == 2 ? 0.65 : 1.0));
                p.Profile = MassProfile.Taper;
                p.TopScale = V(r, 0.45, 0.85);
                // i % 4 == 1 holds for i = 1, 5, 9, 13 and so on, so the pyramid crown cuts across
                // variants. CrownHeight is drawn for every i either way.
                if (i % 4 == 1) p.Crown = MassCrown.Pyramid;
                p.CrownHeight = V(r, 6, 18);
            }, 50);

            Towers("Supertall spires", new[] { "Needle supertall", "Stepped spire", "Tapering supertall",
                "Crowned spire", "Star spire", "Triangular spire", "Soaring needle", "Y-plan spire",
                "Faceted spire", "Mile-high study" }, (p, i, r) =>
            {
                // Index 4 is a Star, 5 and 7 are Triangles and 8 is a Polygon. The remaining
                // indices pick one of three bases from r.
                p.Base = i % 10 == 4 ? MassBase.Star : i % 10 == 5 || i % 10 == 7 ? MassBase.Triangle : i % 10 == 8 ? MassBase.Polygon : Pick(r, MassBase.RoundedRectangle, MassBase.Circle, MassBase.Squircle);
                // Sides 7 serves the polygon at index 8 and StarDepth serves the star at index 4,
                // but both are written for every variant.
                p.Sides = 7; p.StarDepth = 0.30;
                p.Roundness = V(r, 0.25, 0.45);
                Size(p, r, 340, 620, 8, 11, 1.0);
                p.Profile = MassProfile.Spire; p.TopScale = V(r, 0.18, 0.4);
                // Only index 1 ("Stepped spire") gets blocks. 9 + i % 4 gives 10 for i = 1, 21 and
                // 41, and 12 for i = 11 and 31.
                if (i % 10 == 1) p.Blocks = 9 + (i % 4);
                p.Crown = i % 3 == 0 ? MassCrown.Lantern : MassCrown.LanternAndSpire;
                // This must follow Size because it scales with Height: a height of 500 and a drawn
                // 0.15 give a crown of 75.
                p.CrownHeight = p.Height * V(r, 0.12, 0.22);
                // i % 5 == 2 selects i = 2, 7, 12 and so on, so indices 2 and 7 of each ten get an
                // eased twist.
                if (i % 5 == 2) { p.Twist = V(r, 30, 90); p.TwistCurve = MassTwist.Ease; }
            }, 50);

            Towers("Art Deco setbacks", new[] { "Wedding cake setbacks", "Deco crown", "Stepped tower",
                "Ziggurat tower", "Setback slab", "Crown steps", "Terraced tower", "Three-step tower",
                "Telescoping tower", "Stepped octagon" }, (p, i, r) =>
            {
                p.Base = i % 10 == 4 ? MassBase.RoundedRectangle : i % 10 == 9 ? MassBase.Polygon : MassBase.Rectangle;
                p.Sides = 8; p.Roundness = 0.15;
                Size(p, r, 120, 320, 4.5, 6.5, i % 10 == 4 ? 0.55 : V(r, 0.8, 1.0));
                // Index 7 ("Three-step tower") gets 3 blocks. Others get 4 + i % 4, so i = 0 gives
                // 4 and i = 6 gives 6.
                p.Blocks = i % 10 == 7 ? 3 : 4 + (i % 4);
                p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.4, 0.7);
                // Crown can be picked as None, but CrownHeight is still drawn on the next line.
                p.Crown = Pick(r, MassCrown.Pyramid, MassCrown.Lantern, MassCrown.LanternAndSpire, MassCrown.None);
                p.CrownHeight = V(r, 10, 40);
                p.MassMaterial = Pick(r, "Pelvatra - Sandstone", "Pelvatra - Champagne Aluminium", "Pelvatra - Glass");
            }, 50);

            Towers("Stacked and shifted blocks", new[] { "Jenga tower", "Shifted boxes", "Pixel tower",
                "Twisting stack", "Cantilever stack", "Zigzag stack", "Offset slabs", "Rotating floors",
                "Stacked villas", "Box cluster" }, (p, i, r) =>
            {
                p.Base = i % 10 == 6 ? MassBase.RoundedRectangle : MassBase.Rectangle;
                p.Roundness = 0.3;
                Size(p, r, 110, 260, 5, 7, V(r, 0.6, 1.0));
                // This uses i % 11, not i % 10, so the block count is not tied to the name. It
                // runs from 8 to 18; i = 10 gives 18 and i = 11 gives 8.
                p.Blocks = 8 + (i % 11);
                // Indices 3 and 7 twist. All others get a wave whose WaveCount is Blocks divided
                // by a drawn 1.5 to 3.0, so 12 blocks over 2.0 give 6.
                if (i % 10 == 3 || i % 10 == 7) p.Twist = V(r, 60, 180);
                else { p.WaveAmp = V(r, 0.06, 0.16); p.WaveCount = p.Blocks / V(r, 1.5, 3.0); }
                // Every third i gets gaps of 0.6 to 1.5. The rest have zero gap.
                p.BlockGap = i % 3 == 0 ? V(r, 0.6, 1.5) : 0;
            }, 50);

            Towers("Sky garden towers", new[] { "Sky garden tower", "Open floors", "Green gaps",
                "Floating blocks", "Sky lobby tower", "Breathing tower", "Hanging gardens",
                "Vertical village", "Sky terraces", "Garden stack" }, (p, i, r) =>
            {
                p.Base = square[i % 3]; p.Roundness = V(r, 0.2, 0.45);
                Size(p, r, 140, 300, 5.5, 7.5, V(r, 0.7, 1.0));
                // 3 + i % 6 gives 3 to 8 blocks; i = 5 gives 8 and i = 6 gives 3.
                p.Blocks = 3 + (i % 6);
                p.BlockGap = V(r, 3.5, 8.0);
                // Both this test and the taper test below use raw i, so a twist with a taper
                // occurs at i = 10, 22, 34 and 46.
                if (i % 3 == 1) p.Twist = V(r, 20, 90);
                if (i % 4 == 2) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.75, 0.9); }
                // Even i get Panels and odd i get Stems. Both use the 48 divisions and member
                // sizes set next.
                p.Skin = i % 2 == 0 ? MassSkin.Panels : MassSkin.Stems;
                p.Divisions = 48; p.MemberWidth = 0.15; p.MemberDepth = 0.5;
                p.SkinMaterial = "Pelvatra - Warm Timber";
            }, 50);

            Towers("Bullet and cigar towers", new[] { "Bullet tower", "Cigar tower", "Egg-top tower",
                "Diagrid egg", "Rounded crown tower", "Swelling bullet", "Diagrid bullet",
                "Torpedo tower", "Capsule tower", "Dome-top tower" }, (p, i, r) =>
            {
                // i % 3 == 0 gives an ellipse, which takes 0.75 in Size; other i give a circle
                // with 1.0.
                p.Base = i % 3 == 0 ? MassBase.Ellipse : MassBase.Circle;
                Size(p, r, 120, 260, 4.2, 6.0, i % 3 == 0 ? 0.75 : 1.0);
                p.Profile = MassProfile.Bullet; p.MidScale = V(r, 1.05, 1.22);
                p.TopScale = V(r, 0.04, 0.2);
                // Even i add a mullion pattern. Divisions = 24 + 4 * (i % 5), so i = 0 gives 24, i
                // = 8 gives 36 and the top value is 40.
                if (i % 2 == 0) { p.Skin = MassSkin.Mullions; p.Pattern = Pick(r, "Diagrid", "Lamella", "Diamond"); p.Divisions = 24 + 4 * (i % 5); p.MemberWidth = 0.35; p.MemberDepth = 0.6; }
            }, 50);

            Towers("Waisted towers", new[] { "Hourglass tower", "Waisted cylinder", "Pinched square",
                "Hyperboloid tower", "Waist and twist", "Cooling-tower form", "Double waist",
                "Corseted tower", "Slim waist", "Waisted ellipse" }, (p, i, r) =>
            {
                p.Base = i % 10 == 2 ? MassBase.RoundedRectangle : (i % 10 == 9 ? MassBase.Ellipse : MassBase.Circle);
                p.Roundness = 0.35;
                Size(p, r, 120, 300, 5, 7, i % 10 == 9 ? 0.65 : 1.0);
                // Index 6 ("Cooling-tower form") gets a two-cycle wave instead of the Hourglass
                // profile that every other variant uses.
                if (i % 10 == 6) { p.WaveAmp = V(r, 0.10, 0.16); p.WaveCount = 2; }
                else { p.Profile = MassProfile.Hourglass; p.MidScale = V(r, 0.68, 0.88); p.TopScale = V(r, 0.85, 1.05); }
                // Indices 3 and 4 add both a twist and a 32-division diagrid skin.
                if (i % 10 == 3 || i % 10 == 4) { p.Twist = V(r, 40, 120); p.Skin = MassSkin.Mullions; p.Pattern = "Diagrid"; p.Divisions = 32; p.MemberWidth = 0.3; p.MemberDepth = 0.5; }
            }, 50);

            Towers("Vase and flared towers", new[] { "Vase tower", "Flared top", "Tulip tower",
                "Amphora tower", "Chalice tower", "Opening flower", "Funnel tower", "Torch tower",
                "Inverted taper", "Blooming top" }, (p, i, r) =>
            {
                // Base comes from r, so Size's 0.7 depends on the pick, and Base must be set
                // first.
                p.Base = Pick(r, MassBase.Circle, MassBase.Squircle, MassBase.RoundedRectangle, MassBase.Ellipse);
                p.Roundness = 0.45;
                Size(p, r, 100, 240, 4.5, 6.5, p.Base == MassBase.Ellipse ? 0.7 : 1.0);
                // Indices 1 and 8 use Taper with a TopScale above 1. All others use the Vase
                // profile.
                if (i % 10 == 1 || i % 10 == 8) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 1.15, 1.45); }
                else { p.Profile = MassProfile.Vase; p.MidScale = V(r, 1.10, 1.30); p.TopScale = V(r, 0.75, 1.10); }
                // i % 4 == 2 (i = 2, 6, 10, ...) adds a six-lobe ripple regardless of variant.
                if (i % 4 == 2) { p.Ripple = 0.08; p.Lobes = 6; }
            }, 50);

            Towers("Petal and fluted towers", new[] { "Three-petal tower", "Five-petal spiral", "Fluted column",
                "Clover tower", "Flower tower", "Twisted flutes", "Gear tower", "Star ripple",
                "Lotus tower", "Spiral petals" }, (p, i, r) =>
            {
                p.Base = MassBase.Circle;
                Size(p, r, 120, 320, 5, 7.5, 1.0);
                // Lobe counts follow the names by position: 16 for "Fluted column" at index 2 and
                // 24 for "Gear tower" at index 6.
                int[] lobes = { 3, 5, 16, 4, 6, 12, 24, 7, 8, 3 };
                p.Lobes = lobes[i % 10];
                // Counts above 10 (16, 12 and 24) get a shallower ripple of 0.03 to 0.06.
                p.Ripple = p.Lobes > 10 ? V(r, 0.03, 0.06) : V(r, 0.10, 0.20);
                // Other indices set Spiral to 0 without calling V, since the conditional evaluates
                // only one branch.
                p.Spiral = (i % 10 == 1 || i % 10 == 5 || i % 10 == 9) ? V(r, 0.4, 1.2) : 0;
                if (i % 3 == 0) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.65, 0.9); }
                if (i % 4 == 1) p.Twist = V(r, 30, 90);
            }, 50);

            Towers("Leaning and bending towers", new[] { "Leaning tower", "Bending tower", "Cantilevered top",
                "Swaying tower", "Diagonal tower", "Bowing tower", "Leaning twist", "S-curve tower",
                "Reaching tower", "Tilted slab" }, (p, i, r) =>
            {
                p.Base = Pick(r, MassBase.RoundedRectangle, MassBase.Rectangle, MassBase.Squircle, MassBase.Ellipse);
                p.Roundness = 0.35;
                Size(p, r, 110, 260, 5, 7, p.Base == MassBase.Ellipse ? 0.65 : V(r, 0.75, 1.0));
                // Lean scales with Height: a height of 200 and a factor of 0.1 lean 20, in +X for
                // even i and −X for odd i.
                p.LeanX = p.Height * V(r, 0.06, 0.16) * (i % 2 == 0 ? 1 : -1);
                // Every third i also leans in Y by 2 to 6 percent of Height.
                p.LeanY = i % 3 == 0 ? p.Height * V(r, 0.02, 0.06) : 0;
                // Only indices 0 ("Leaning tower") and 4 ("Diagonal tower") lean straight; all
                // others curve.
                p.LeanCurved = i % 10 != 0 && i % 10 != 4;
                if (i % 10 == 6) p.Twist = V(r, 40, 90);
                if (i % 10 == 7) { p.WaveAmp = 0.05; p.WaveCount = 1.5; }
                // Index 2 ("Cantilevered top") tapers with a TopScale of 1.10 to 1.30.
                if (i % 10 == 2) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 1.10, 1.30); }
            }, 50);

            Towers("Triangular and star towers", new[] { "Triangle tower", "Rounded triangle", "Y-plan tower",
                "Star tower", "Six-point star", "Twisting triangle", "Tapered star", "Pentagon tower",
                "Heptagon tower", "Faceted triangle" }, (p, i, r) =>
            {
                var bs = new[] { MassBase.Triangle, MassBase.Triangle, MassBase.Star, MassBase.Star,
                                 MassBase.Star, MassBase.Triangle, MassBase.Star, MassBase.Polygon,
                                 MassBase.Polygon, MassBase.Triangle };
                p.Base = bs[i % 10];
                // Index 2 gets 3 sides, 4 gets 6, 7 gets 5 and 8 gets 7. Every other index gets 5,
                // including the stars at 3 and 6.
                p.Sides = i % 10 == 2 ? 3 : (i % 10 == 4 ? 6 : (i % 10 == 7 ? 5 : (i % 10 == 8 ? 7 : 5)));
                // The Y-plan at index 2 uses a fixed 0.55; others draw 0.2 to 0.35.
                p.StarDepth = i % 10 == 2 ? 0.55 : V(r, 0.2, 0.35);
                p.Roundness = i % 10 == 1 ? 0.45 : V(r, 0.05, 0.25);
                Size(p, r, 130, 340, 5, 7.5, 1.0);
                if (i % 10 == 5) { p.Twist = V(r, 60, 120); p.TwistCurve = MassTwist.Ease; }
                // This tapers index 6 and every third i, for example i = 3, 9 and 16.
                if (i % 10 == 6 || i % 3 == 0) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.5, 0.85); }
            }, 50);

            Towers("Slab residential towers", new[] { "Residential slab", "Curved slab", "Rounded slab",
                "Wave slab", "Thin slab", "Twin-core slab", "Bent slab", "Kidney slab",
                "Crescent slab", "Stepped slab" }, (p, i, r) =>
            {
                p.Base = i % 10 == 1 || i % 10 == 6 ? MassBase.Ellipse : (i % 10 == 7 ? MassBase.Squircle : (i % 10 == 8 ? MassBase.Rectangle : MassBase.RoundedRectangle));
                p.Roundness = V(r, 0.25, 0.6);
                // FloorHeight is written before Size is called, which differs from the other
                // families.
                p.FloorHeight = 3.2;
                Size(p, r, 70, 170, 2.6, 4, V(r, 0.3, 0.45));
                // Width is stretched by 1.6 and capped at 75, so 40 becomes 64 and 50 becomes 75
                // rather than 80.
                p.Width = Math.Min(75, p.Width * 1.6);
                // Depth is 30 percent of the stretched width, at most 22 and at least BkHalfW. A
                // width of 64 gives 19.2; a width of 75 gives 22 because 22.5 exceeds the cap.
                p.Depth = Math.Max(BkHalfW, Math.Min(22, p.Width * 0.30));
                if (i % 10 == 3) { p.WaveAmp = 0.06; p.WaveCount = 2.5; }
                // Index 9 ("Stepped slab") gets 4 blocks and a fixed taper to 0.75.
                if (i % 10 == 9) { p.Blocks = 4; p.Profile = MassProfile.Taper; p.TopScale = 0.75; }
                p.Skin = i % 2 == 0 ? MassSkin.HorizontalBands : MassSkin.Stems;
                p.Bands = 0; p.MemberWidth = 0.30; p.MemberDepth = 1.2;
                p.SkinMaterial = "Pelvatra - White Composite";
                p.MassMaterial = "Pelvatra - Glass";
            }, 50);

            Towers("Diagrid towers", new[] { "Diagrid prism", "Diagrid cylinder", "Diagrid twist",
                "Lamella tower", "Diamond grid tower", "Triaxial tower", "Hexagrid tower",
                "Spiral grid tower", "Diagrid taper", "Exoskeleton tower" }, (p, i, r) =>
            {
                // Index 1 is a Circle, index 6 is a six-sided Polygon and the rest use square[i %
                // 3].
                p.Base = i % 10 == 1 ? MassBase.Circle : (i % 10 == 6 ? MassBase.Polygon : square[i % 3]);
                p.Sides = 6;
                p.Roundness = 0.3;
                Size(p, r, 140, 320, 5, 7, V(r, 0.8, 1.0));
                string[] pats = { "Diagrid", "Diagrid", "Diagrid", "Lamella", "Diamond", "Triaxial", "Hexagonal", "Spiral", "Diagrid", "Grid" };
                p.Skin = MassSkin.Mullions; p.Pattern = pats[i % 10];
                // This uses i % 6, so it is not tied to the variant: i = 6 gives 16 and i = 11
                // gives 36.
                p.Divisions = 16 + 4 * (i % 6);
                // Height is divided by a spacing of 12 to 20 and truncated by the cast, so 250 /
                // 16 gives 15.
                p.Bands = (int)(p.Height / V(r, 12, 20));
                p.MemberWidth = V(r, 0.4, 0.9); p.MemberDepth = V(r, 0.6, 1.2);
                if (i % 10 == 2) p.Twist = V(r, 45, 120);
                if (i % 10 == 8) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.6, 0.8); }
                p.SkinMaterial = Pick(r, "Pelvatra - White Composite", "Pelvatra - Charcoal Metal", "Pelvatra - Stainless Steel");
            }, 50);

            Towers("Fin towers", new[] { "Vertical fin tower", "Timber fin tower", "Fin and band tower",
                "Dense fins", "Twisting fins", "Golden fins", "Rhythm fins", "Shadow fin tower",
                "Rounded fin tower", "Tapered fin tower" }, (p, i, r) =>
            {
                p.Base = Pick(r, MassBase.RoundedRectangle, MassBase.Rectangle, MassBase.Circle, MassBase.Squircle);
                p.Roundness = 0.35;
                Size(p, r, 110, 280, 5, 7, V(r, 0.7, 1.0));
                // Index 2 ("Fin and band tower") uses GridX; all others use Panels.
                p.Skin = i % 10 == 2 ? MassSkin.GridX : MassSkin.Panels;
                // Index 3 ("Dense fins") fixes 120 divisions and skips V. Others truncate a draw
                // of 48 to 90.
                p.Divisions = i % 10 == 3 ? 120 : (int)V(r, 48, 90);
                p.MemberWidth = V(r, 0.12, 0.25); p.MemberDepth = V(r, 0.5, 1.1);
                if (i % 10 == 4) p.Twist = V(r, 45, 120);
                if (i % 10 == 9) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.65, 0.85); }
                // Indices 1 and 5 get fixed materials; others pick from SkinMats.
                p.SkinMaterial = i % 10 == 1 ? "Pelvatra - Warm Timber" : (i % 10 == 5 ? "Pelvatra - Champagne Aluminium" : Pick(r, SkinMats));
            }, 50);

            Towers("Banded towers", new[] { "Floor band tower", "Wavy bands", "Twisting bands",
                "Balcony bands", "Slim bands", "Bold bands", "Rounded band tower", "Ribbon bands",
                "Terrace bands", "Shadow bands" }, (p, i, r) =>
            {
                p.Base = Pick(r, MassBase.Circle, MassBase.Squircle, MassBase.Ellipse, MassBase.RoundedRectangle, MassBase.Rectangle);
                p.Roundness = 0.5;
                Size(p, r, 100, 260, 4.5, 6.8, p.Base == MassBase.Ellipse ? 0.7 : V(r, 0.8, 1.0));
                p.Skin = MassSkin.HorizontalBands; p.Bands = 0;
                p.MemberWidth = V(r, 0.25, 0.6);
                p.MemberDepth = V(r, 0.8, 2.2);
                if (i % 10 == 2) p.Twist = V(r, 45, 150);
                p.SkinMaterial = "Pelvatra - White Composite";
            }, 50);

            Towers("Panel skin towers", new[] { "Perforated tower", "Gradient panels", "Pixel facade tower",
                "Wave panels", "Random openings", "Attractor tower", "Striped panels", "Checker panels",
                "Noise panels", "Screen tower" }, (p, i, r) =>
            {
                p.Base = Pick(r, MassBase.RoundedRectangle, MassBase.Rectangle, MassBase.Circle, MassBase.Squircle);
                p.Roundness = 0.3;
                Size(p, r, 90, 220, 4.5, 6.5, V(r, 0.75, 1.0));
                // Patterns follow the names by position. Noise appears at 0 and 8, Random at 2 and
                // 4, and Uniform at 9.
                var pats = new[] { MassPanelPattern.Noise, MassPanelPattern.GradientUp, MassPanelPattern.Random,
                                   MassPanelPattern.AroundWave, MassPanelPattern.Random, MassPanelPattern.Attractor,
                                   MassPanelPattern.Stripes, MassPanelPattern.Checker, MassPanelPattern.Noise, MassPanelPattern.Uniform };
                p.Skin = MassSkin.Panels; p.PanelPattern = pats[i % 10];
                p.Divisions = (int)V(r, 24, 40); p.Bands = 0;
                // The two ranges do not overlap, so MinOpen stays below MaxOpen for every draw.
                p.MinOpen = V(r, 0.10, 0.30); p.MaxOpen = V(r, 0.60, 0.85);
                p.MemberDepth = 0.30;
                // i % 4 == 3 selects i = 3, 7, 11 and so on.
                if (i % 4 == 3) p.Twist = V(r, 20, 60.0);
                p.SkinMaterial = Pick(r, "Pelvatra - White Composite", "Pelvatra - Champagne Aluminium", "Pelvatra - Charcoal Metal");
            }, 50);

            Towers("Fluid towers", new[] { "Flowing tower", "Swaying fluid tower", "Lobed fluid tower",
                "Bulging fluid tower", "Twisting fluid tower", "Banded fluid tower", "Soft fluid tower",
                "Dancing tower", "Rippled fluid tower", "Organic skyscraper" }, (p, i, r) =>
            {
                // This family sets Sculpt and the S-prefixed settings; no Base or Profile is
                // written.
                p.Sculpt = SculptKind.FluidTower; p.MassFloors = true;
                Size(p, r, 120, 300, 5.0, 7, V(r, 0.65, 1.0));
                // Only indices 2 and 8 get SCount. 3 + i % 4 gives 5 for i = 2 and 18, and 3 for i
                // = 8 and 12.
                p.SCount = i % 10 == 2 || i % 10 == 8 ? 3 + (i % 4) : 0;
                // Index 3 ("Bulging fluid tower") draws SLift from 0.6 to 1.0; others draw from
                // 0.0 to 0.6.
                p.SFlow = V(r, 0.15, 1.0); p.SLift = i % 10 == 3 ? V(r, 0.6, 1.0) : V(r, 0.0, 0.6);
                // Every index gets some twist: 60 to 180 for index 4, up to 40 for the rest.
                p.Twist = i % 10 == 4 ? V(r, 60, 180) : V(r, 0, 40);
                // Index 5 divides Height by 4 to 8 and truncates, so 240 / 6 gives 40 bands.
                p.SBands = i % 10 == 5 ? (int)(p.Height / V(r, 4, 8)) : 0;
                p.MassMaterial = Pick(r, "Pelvatra - Glass", "Pelvatra - White Composite", "Pelvatra - Glass");
                // i % 3 == 1 adds a rounded podium four floors high, using FloorHeight after Size.
                if (i % 3 == 1) { p.Podium = MassPodium.Rounded; p.PodiumHeight = 4 * p.FloorHeight; p.PodiumScale = V(r, 1.5, 2.2); }
            }, 50);

            Towers("Pebble towers", new[] { "Stacked pebbles", "Balanced stones", "Pebble tower",
                "Banded pebble", "Offset pebbles", "Cloud tower", "Striped pebble", "Bubble tower",
                "Smooth stones", "Pebble column" }, (p, i, r) =>
            {
                // Indices 2, 3 and 6 are the Stack variants; the rest are Pebbles.
                bool tall = i % 10 == 3 || i % 10 == 6 || i % 10 == 2;
                p.Sculpt = tall ? SculptKind.Stack : SculptKind.Pebbles;
                Size(p, r, 90, 220, tall ? 2.6 : 4.0, tall ? 4 : 6, V(r, 0.75, 1.0));
                // Stack variants use one SCount, zero SLift, and SBands of Height over 4.5 to 8.
                if (tall) { p.SCount = 1; p.SFlow = V(r, 0.0, 0.6); p.SThick = V(r, 0.6, 1.4); p.SLift = 0; p.SBands = (int)(p.Height / V(r, 4.5, 8)); }
                else { p.SCount = Math.Max(2, (int)(p.Height / V(r, 22, 34))); p.SFlow = V(r, 0.0, 1.0); p.SLift = V(r, 0.0, 0.8); }
                p.MassMaterial = Pick(r, "Pelvatra - White Composite", "Pelvatra - Glass", "Pelvatra - Stainless Steel");
            }, 50);

            Towers("Iconic-inspired towers", new[] { "Bullet with diagrid", "Twisting cubes", "Ninety-degree twist",
                "Diagrid prism", "Wave balconies", "Sail tower", "Glass cone", "Flame towers",
                "Pixel stack", "Spiral supertall" }, (p, i, r) =>
            {
                // Each case uses narrow Size ranges and mostly fixed settings, so little of the
                // result comes from r.
                switch (i % 10) {
                    case 0: p.Base = MassBase.Circle; Size(p, r, 160, 200, 3.6, 4.2, 1); p.Profile = MassProfile.Bullet; p.MidScale = 1.15; p.TopScale = 0.05; p.Skin = MassSkin.Mullions; p.Pattern = "Diagrid"; p.Divisions = 32; p.MemberWidth = 0.4; p.MemberDepth = 0.6; break;       // bullet + diagrid
                    case 1: p.Base = MassBase.Rectangle; Size(p, r, 170, 200, 7.0, 8.0, 1); p.Blocks = 9; p.Twist = 90; p.BlockGap = 0.8; break;                                                                        // cubes turning 90 degrees
                    case 2: p.Base = MassBase.RoundedRectangle; p.Roundness = 0.4; Size(p, r, 280, 320, 9.0, 10.0, 1); p.Twist = 90; p.Skin = MassSkin.HorizontalBands; p.MemberDepth = 0.8; break;     // 90-degree twist ribbon
                    case 3: p.Base = MassBase.Rectangle; Size(p, r, 170, 190, 4.5, 5.0, 0.75); p.Skin = MassSkin.Mullions; p.Pattern = "Diagrid"; p.Divisions = 24; p.MemberWidth = 0.6; p.MemberDepth = 0.9; break; // diagrid prism
                    case 4: p.Base = MassBase.RoundedRectangle; p.Roundness = 0.3; Size(p, r, 240, 260, 6.0, 7.0, 0.75); p.Ripple = 0.06; p.Lobes = 3; p.Spiral = 2.0; p.Skin = MassSkin.HorizontalBands; p.MemberDepth = 2.0; break; // wave balconies
                    case 5: p.Base = MassBase.Leaf; Size(p, r, 260, 300, 5.0, 5.5, 0.55); p.Profile = MassProfile.Spire; p.TopScale = 0.2; p.LeanX = 20; p.LeanCurved = true; break;                              // sail tower
                    case 6: p.Base = MassBase.Polygon; p.Sides = 7; Size(p, r, 280, 310, 5.0, 5.5, 1); p.Profile = MassProfile.Spire; p.TopScale = 0.08; break;                                                   // glass cone
                    case 7: p.Base = MassBase.Leaf; Size(p, r, 160, 190, 4.5, 5.0, 0.75); p.Profile = MassProfile.Bullet; p.MidScale = 1.08; p.TopScale = 0.1; p.Twist = 30; break;                                // flame towers
                    case 8: p.Base = MassBase.Rectangle; Size(p, r, 100, 120, 3.0, 3.5, 0.75); p.Blocks = 9; p.LeanX = 6; p.WaveAmp = 0.15; p.WaveCount = 4.5; break;                                           // pixel stack
                    default: p.Base = MassBase.RoundedRectangle; p.Roundness = 0.5; Size(p, r, 560, 630, 8.0, 9.0, 1); p.Twist = 120; p.Profile = MassProfile.Taper; p.TopScale = 0.55; p.Crown = MassCrown.CrownRing; p.CrownHeight = 30; break;    // spiral supertall
                }
                // Height is snapped to whole floors for every case. 190 with a floor height of 4.2
                // is 45.24 floors, which rounds to 45 and gives 189. Math.Round sends exact halves
                // to the even number, so 44.5 floors becomes 44.
                p.Height = Math.Round(p.Height / p.FloorHeight) * p.FloorHeight;
            }, 50);
        }
    }
}
