using System;

namespace RevitParametricFacade.Core
{
    /// <summary>Massing model groups built from the 3-D mass tools.</summary>
    public static partial class MassFormModel
    {
        // ---- Towers: prismatic massing generators ---------------------------
        //
        // A glass office tower, a rounded-corner tower, a slim office tower,
        // a soft-corner tower, a corporate tower, then the rest of the prism
        // family: blade towers; squircle towers; clean prisms with a lantern
        // crown; banded and finned office towers.

        /// <summary>Tower model groups.</summary>
        private static void TowerLib()
        {
            // These are bound once and passed to every group below. The podium and stacked-block
            // groups pass null in place of the finish.
            Func<MassFormParameters, bool> towerOk = TowerOk;
            Action<MassFormParameters, int, Random> towerFinish = TowerFinish;
            // Named landmark towers first.
            Landmarks();
            Lib("Towers — Prismatic office towers",
                new[] { "Glass office tower", "Rounded-corner tower", "Slim office tower",
                        "Soft-corner tower", "Corporate tower", "Blade office tower",
                        "Squircle tower", "Clean prism", "Banded office tower", "Finned office tower" },
                50, 101, (p, i, r) =>
                {
                    // The recipe is chosen by i % 10, so models i and i + 10 follow the same
                    // recipe with fresh random values. Every call on r advances the same sequence.
                    // Adding, removing or reordering a V or Pick call shifts every value drawn
                    // after it, in this model and in later ones.
                    switch (i % 10)
                    {
                        case 0: // A glass office tower: a clean slab with sharp
                                // corners in a curtain wall.
                            p.Base = MassBase.Rectangle; p.Roundness = 0;
                            // The final argument is evaluated before Size runs, so this proportion
                            // is drawn from r ahead of any draws Size makes itself.
                            Size(p, r, 110, 260, 5.2, 7.5, V(r, 0.66, 1.0));
                            CurtainOn(p, r);
                            break;
                        case 1: // A rounded-corner tower: corners filleted at
                                // 12–20 % of the half-size.
                            p.Base = MassBase.RoundedRectangle; p.Roundness = V(r, 0.12, 0.2);
                            Size(p, r, 110, 260, 5.2, 7.5, V(r, 0.66, 1.0));
                            // The glass wall here depends on the parity of i, not on the recipe.
                            // It follows that same parity in every recipe that uses this test.
                            if (i % 2 == 0) CurtainOn(p, r);
                            break;
                        case 2: // A slim office tower: a clean slab with a
                                // lantern crown.
                            p.Base = MassBase.Rectangle; p.Roundness = 0;
                            Size(p, r, 110, 260, 5.2, 7.5, V(r, 0.66, 1.0));
                            if (i % 2 == 0) CurtainOn(p, r);
                            p.Crown = MassCrown.Lantern; p.CrownHeight = Math.Round(V(r, 8, 14));
                            break;
                        case 3: // A soft-corner tower: a generous 28–40 % fillet.
                            p.Base = MassBase.RoundedRectangle; p.Roundness = V(r, 0.28, 0.4);
                            Size(p, r, 110, 260, 5.2, 7.5, V(r, 0.66, 1.0));
                            if (i % 2 == 0) CurtainOn(p, r);
                            break;
                        case 4: // A corporate tower: a clean slab in a curtain wall.
                            p.Base = MassBase.Rectangle; p.Roundness = 0;
                            Size(p, r, 110, 260, 5.2, 7.5, V(r, 0.66, 1.0));
                            CurtainOn(p, r);
                            break;
                        case 5: // A blade office tower: a narrow slab.
                            p.Base = MassBase.Rectangle; p.Roundness = 0;
                            Size(p, r, 110, 260, 5.2, 7.5, V(r, 0.5, 0.6));
                            if (i % 2 == 0) CurtainOn(p, r);
                            break;
                        case 6: // A squircle office tower: a true superellipse plan.
                            p.Base = MassBase.Squircle; p.Roundness = 0.22;
                            Size(p, r, 110, 260, 5.2, 7.5, V(r, 0.66, 1.0));
                            if (i % 2 == 0) CurtainOn(p, r);
                            break;
                        case 7: // A clean prism with a lantern crown.
                            p.Base = MassBase.Rectangle; p.Roundness = 0;
                            Size(p, r, 110, 260, 5.2, 7.5, V(r, 0.66, 1.0));
                            if (i % 2 == 0) CurtainOn(p, r);
                            p.Crown = MassCrown.Lantern; p.CrownHeight = Math.Round(V(r, 8, 14));
                            break;
                        case 8: // A banded office tower: stacked horizontal bands
                                // the full height.
                            p.Base = MassBase.Rectangle; p.Roundness = 0;
                            Size(p, r, 110, 260, 5.2, 7.5, V(r, 0.66, 1.0));
                            p.Skin = MassSkin.HorizontalBands; p.Bands = 0;
                            p.MemberWidth = 0.35; p.MemberDepth = V(r, 0.6, 1.1);
                            p.SkinMaterial = "Pelvatra - White Composite";
                            break;
                        default: // A finned office tower: 48 to 84 vertical fins
                                 // standing up the facades.
                            p.Base = MassBase.Rectangle; p.Roundness = 0;
                            Size(p, r, 110, 260, 5.2, 7.5, V(r, 0.66, 1.0));
                            p.Skin = MassSkin.VerticalFins;
                            // The cast truncates, so the fin count is the whole part of the draw.
                            p.Divisions = (int)V(r, 48, 84);
                            p.MemberWidth = 0.18; p.MemberDepth = V(r, 0.5, 0.9);
                            break;
                    }
                }, towerOk, towerFinish);
            Lib("Towers — Tapered towers",
                new[] { "Tapered square", "Tapered octagon", "Slender obelisk",
                        "Soft taper", "Tapered cylinder", "Tapered squircle",
                        "Tapered blade", "Spire-top taper", "Pyramid-top taper",
                        "Gentle taper" },
                50, 103, (p, i, r) =>
                {
                    // Varied plans, all tapering toward the crown (TopScale
                    // < 1): a block tower, a faceted octagon, an obelisk, a
                    // softly-filleted block, a cylinder, a squircle, a tall
                    // blade, a spire-crowned block, a pyramid-crowned block
                    // and a very gentle taper — some in a curtain wall.
                    MassBase[] plan = { MassBase.Rectangle, MassBase.Polygon,
                        MassBase.Rectangle, MassBase.RoundedRectangle,
                        MassBase.Circle, MassBase.Squircle, MassBase.Rectangle,
                        MassBase.RoundedRectangle, MassBase.Rectangle,
                        MassBase.Polygon };
                    p.Base = plan[i % 10];
                    p.Sides = 8;
                    p.Roundness = p.Base == MassBase.RoundedRectangle ? V(r, 0.15, 0.3)
                        : p.Base == MassBase.Squircle ? 0.3
                        : p.Base == MassBase.Polygon ? 0.05 : 0;
                    // The conditional operator evaluates only the chosen branch. Only the blade
                    // recipe spends a draw on its narrower 0.5–0.62 proportion, and every other
                    // model passes exactly 1.0.
                    Size(p, r, 150, 360, 6.0, 9.0, (i % 10 == 6) ? V(r, 0.5, 0.62) : 1.0);
                    p.Profile = MassProfile.Taper;                 // every model tapers away
                    p.TopScale = (i % 10 == 2) ? V(r, 0.45, 0.6)   // obelisk: a strong taper
                        : (i % 10 == 9) ? V(r, 0.8, 0.9)           // gentle: a slight taper
                        : V(r, 0.55, 0.82);
                    if (i % 10 == 7)                               // spire-crowned block
                    {
                        p.Crown = MassCrown.Spire;
                        // This reads p.Height after Size has set it, so the spire scales with the
                        // tower. A 300 height gives a 30 to 48 spire, rounded to whole units.
                        p.CrownHeight = Math.Round(p.Height * V(r, 0.1, 0.16));
                    }
                    if (i % 10 == 8)                               // pyramid-crowned block
                    {
                        p.Crown = MassCrown.Pyramid;
                        p.CrownHeight = Math.Round(V(r, 12, 24));
                    }
                    // The cycle of 3 runs independently of the cycle of 10, so whether a recipe
                    // gets glass varies from one pass of ten to the next.
                    if (i % 3 == 0) CurtainOn(p, r);               // some clad in glass
                }, towerOk, towerFinish);
            Lib("Towers — Twisting towers",
                new[] { "Twisting rounded square", "Turning ellipse", "Twisting squircle",
                        "Twisting triangle", "Gentle twist", "Quarter-turn tower",
                        "Twisting fins", "Twisting bands", "Twist and taper",
                        "Easing twist" },
                50, 107, (p, i, r) =>
                {
                    // The plan turns as it rises (Twist axis): a rounded square,
                    // a turning ellipse, a twisting squircle, a twisting
                    // triangle with round corners, a gentle twist, a
                    // quarter-turn tower, then variations that ease the twist,
                    // pair it with a tapering profile, or lay fins / horizontal
                    // bands along the twisting form.
                    MassBase[] plan = { MassBase.RoundedRectangle, MassBase.Ellipse,
                        MassBase.Squircle, MassBase.Triangle,
                        MassBase.RoundedRectangle, MassBase.Rectangle,
                        MassBase.RoundedRectangle, MassBase.Squircle,
                        MassBase.RoundedRectangle, MassBase.Ellipse };
                    p.Base = plan[i % 10];
                    p.Roundness = p.Base == MassBase.Triangle ? V(r, 0.5, 0.7)
                        : p.Base == MassBase.Rectangle ? 0 : V(r, 0.25, 0.42);
                    Size(p, r, 170, 330, 6.5, 9.0,
                        (p.Base == MassBase.Ellipse) ? V(r, 0.62, 0.75) : V(r, 0.82, 1.0));
                    // The gentle recipe turns 30 to 50, the quarter-turn recipe turns exactly 90,
                    // and all others turn 55 to 115.
                    p.Twist = (i % 10 == 4) ? V(r, 30, 50) : (i % 10 == 5) ? 90 : V(r, 55, 115);
                    // An index with i % 10 == 9 is always odd, so this amounts to easing every odd
                    // index and keeping a uniform twist on every even one.
                    p.TwistCurve = (i % 10 == 9 || i % 2 != 0) ? MassTwist.Ease : MassTwist.Uniform;
                    // Recipe 8 always tapers. Indices 3, 7, 11, 15 and so on also taper, cutting
                    // across the recipes.
                    if (i % 10 == 8 || i % 4 == 3)                 // twist + taper
                    {
                        p.Profile = MassProfile.Taper;
                        p.TopScale = V(r, 0.72, 0.9);
                    }
                    if (i % 10 == 6)                               // fins on the twisting form
                    {
                        p.Skin = MassSkin.VerticalFins;
                        p.Divisions = (int)V(r, 56, 96);
                        p.MemberWidth = 0.15; p.MemberDepth = V(r, 0.5, 0.9);
                    }
                    if (i % 10 == 7)                               // bands around the twisting form
                    {
                        p.Skin = MassSkin.HorizontalBands; p.Bands = 0;
                        p.MemberWidth = 0.3; p.MemberDepth = V(r, 0.9, 1.6);
                        p.SkinMaterial = "Pelvatra - White Composite";
                    }
                }, towerOk, towerFinish);
            Lib("Towers — Setback towers",
                new[] { "Wedding-cake setbacks", "Deco setback tower", "Three-step tower",
                        "Telescoping tower", "Stepped crown tower", "Terraced tower",
                        "Setback slab tower", "Chicago setbacks", "Stepped octagon",
                        "Lantern setbacks" },
                50, 109, (p, i, r) =>
                {
                    // Stepped tiers that set back as they rise (Blocks +
                    // TopScale): three to six tiers, a wide-low slab tower, a
                    // faceted octagonal setback, and a lantern-and-spire
                    // crowned setback — with a simple fin wrap on some.
                    p.Base = (i % 10 == 8) ? MassBase.Polygon : MassBase.Rectangle;
                    p.Sides = 8;
                    p.Roundness = 0;
                    Size(p, r, 150, 380, 5.5, 8.0, (i % 10 == 6) ? V(r, 0.55, 0.65) : V(r, 0.78, 1.0));
                    // The conditional binds looser than +, so this reads as 3, or else 4 + (i %
                    // 3). Recipe 2 gets three tiers and the rest get four to six.
                    p.Blocks = (i % 10 == 2) ? 3 : 4 + (i % 3);
                    p.Profile = MassProfile.Taper;                 // every model sets back per tier
                    p.TopScale = V(r, 0.45, 0.7);
                    p.Crown = (i % 10 == 9) ? MassCrown.LanternAndSpire
                        : Pick(r, MassCrown.Lantern, MassCrown.LanternAndSpire,
                              MassCrown.Pyramid, MassCrown.Spire, MassCrown.None);
                    // Spire-type crowns scale with height, so a 380 tower gets 38 to 68. Every
                    // other crown, including None, gets a flat 10 to 22. The draw happens either
                    // way, so the count of draws does not depend on the crown picked.
                    p.CrownHeight = (p.Crown == MassCrown.Spire
                        || p.Crown == MassCrown.LanternAndSpire)
                        ? Math.Round(p.Height * V(r, 0.1, 0.18)) : Math.Round(V(r, 10, 22));
                    p.MassMaterial = Pick(r, "Pelvatra - Limestone", "Pelvatra - Sandstone",
                        "Pelvatra - Champagne Aluminium", "Pelvatra - Glass");
                    if (i % 2 == 0)                                // a simple fin wrap
                    {
                        p.Skin = MassSkin.VerticalFins;
                        p.Divisions = (int)V(r, 40, 72);
                        p.MemberWidth = 0.25; p.MemberDepth = V(r, 0.3, 0.6);
                        p.SkinMaterial = Pick(r, "Pelvatra - Champagne Aluminium", "Pelvatra - GRC Stone", "Pelvatra - Stainless Steel");
                    }
                }, towerOk, towerFinish);
            Lib("Towers — Cylindrical & elliptical towers",
                new[] { "Glass cylinder", "Elliptical tower", "Bullet tower",
                        "Swelling cylinder", "Tapered drum", "Banded cylinder",
                        "Finned cylinder", "Diagrid bullet", "Oval office tower",
                        "Capsule tower" },
                50, 113, (p, i, r) =>
                {
                    // Round towers: cylinders, an elliptical tower, bullets
                    // (swell + taper), a swelling cylinder, a tapered drum, a
                    // cylinder wrapped in horizontal bands, one wrapped in
                    // vertical fins, a diagrid-skin bullet and an oval office
                    // tower — with some clad in a glass wall.
                    p.Base = (i % 10 == 1 || i % 10 == 8) ? MassBase.Ellipse : MassBase.Circle;
                    Size(p, r, 120, 300, 5.0, 7.5, (p.Base == MassBase.Ellipse) ? V(r, 0.6, 0.78) : 1.0);
                    // A bullet widens slightly at mid-height (MidScale 1.03 to 1.10) and then
                    // closes to 32–45 % at the top.
                    if (i % 10 == 2 || i % 10 == 7 || i % 10 == 9)  // bullet / diagrid bullet / capsule
                    {
                        p.Profile = MassProfile.Bullet;
                        p.MidScale = V(r, 1.03, 1.10);
                        p.TopScale = V(r, 0.32, 0.45);
                    }
                    else if (i % 10 == 3)                           // swelling cylinder
                    {
                        p.Profile = MassProfile.Bulge;
                        p.MidScale = V(r, 1.03, 1.07);
                        p.TopScale = V(r, 0.85, 0.95);
                    }
                    else if (i % 10 == 4)                           // tapered drum
                    {
                        p.Profile = MassProfile.Taper;
                        p.TopScale = V(r, 0.7, 0.88);
                    }
                    // The skins form one else-if chain, so a model takes at most one of them.
                    // Glass is only tried when recipes 5, 6 and 7 are all ruled out and i % 3 ==
                    // 0.
                    if (i % 10 == 5)                               // banded cylinder
                    {
                        p.Skin = MassSkin.HorizontalBands; p.Bands = 0;
                        p.MemberWidth = 0.35; p.MemberDepth = V(r, 0.8, 1.5);
                        p.SkinMaterial = "Pelvatra - White Composite";
                    }
                    else if (i % 10 == 6)                          // finned cylinder
                    {
                        p.Skin = MassSkin.VerticalFins;
                        p.Divisions = (int)V(r, 60, 110);
                        p.MemberWidth = 0.15; p.MemberDepth = V(r, 0.5, 0.9);
                    }
                    else if (i % 10 == 7)                          // diagrid bullet
                    {
                        p.Skin = MassSkin.Mullions; p.Pattern = "Diagrid";
                        // This line only runs for i % 10 == 7, so i is 7, 17, 27 and so on. Then i
                        // % 4 alternates 3, 1, 3, so Divisions alternates between 40 and 32 rather
                        // than spanning the full range.
                        p.Divisions = 28 + 4 * (i % 4);
                        // One band is made per 12 to 16 of height, truncated. A 240 tower gives 15
                        // to 20 bands.
                        p.Bands = (int)(p.Height / V(r, 12, 16));
                        p.MemberWidth = 0.45; p.MemberDepth = 0.6;
                        p.SkinMaterial = "Pelvatra - Charcoal Metal";
                    }
                    else if (i % 3 == 0) CurtainOn(p, r);
                }, towerOk, towerFinish);
            Lib("Towers — Triangular & faceted towers",
                new[] { "Rounded triangle tower", "Faceted pentagon", "Hexagonal tower",
                        "Heptagon tower", "Octagonal tower", "Faceted crystal tower",
                        "Tapered triangle", "Twisting triangle", "Chamfered triangle",
                        "Faceted prism" },
                50, 127, (p, i, r) =>
                {
                    // Triangular & faceted towers: rounded-corner triangles,
                    // faceted polygons pentagon → octagon, a star-plan crystal,
                    // a tapering and a twisting triangle — with a curtain-wall
                    // skin on many.
                    switch (i % 10)
                    {
                        case 0: // A rounded-corner triangle tower.
                            p.Base = MassBase.Triangle; p.Roundness = V(r, 0.45, 0.7);
                            break;
                        case 1: // A faceted pentagon (5-sided) tower with a small
                                // corner fillet.
                            p.Base = MassBase.Polygon; p.Sides = 5; p.Roundness = 0.05;
                            break;
                        case 2: // A faceted hexagon (6-sided) tower.
                            p.Base = MassBase.Polygon; p.Sides = 6; p.Roundness = 0.05;
                            break;
                        case 3: // A faceted heptagon (7-sided) tower.
                            p.Base = MassBase.Polygon; p.Sides = 7; p.Roundness = 0.04;
                            break;
                        case 4: // A faceted octagon (8-sided) tower.
                            p.Base = MassBase.Polygon; p.Sides = 8; p.Roundness = 0.04;
                            break;
                        case 5: // A faceted crystal tower: a 4-, 5- or 6-pointed
                                // star plan rather than a plain polygon.
                            p.Base = MassBase.Star;
                            p.Sides = Pick(r, 4, 5, 6);
                            p.StarDepth = V(r, 0.1, 0.16);
                            p.Roundness = 0.04;                    // soft, rounded crystal edges
                            break;
                        case 6: // A tapered triangle tower.
                            p.Base = MassBase.Triangle; p.Roundness = V(r, 0.45, 0.7);
                            break;
                        case 7: // A twisting triangle tower.
                            p.Base = MassBase.Triangle; p.Roundness = V(r, 0.45, 0.7);
                            break;
                        case 8: // A chamfered triangle tower — a 25–35 % corner rounding.
                            p.Base = MassBase.Triangle; p.Roundness = V(r, 0.25, 0.35);
                            break;
                        default: // A faceted prism: a six- or eight-sided polygon.
                            p.Base = MassBase.Polygon; p.Sides = Pick(r, 6, 8);
                            p.Roundness = 0.06;
                            break;
                    }
                    // Size runs after the plan switch, so the plan draws come first. Recipes 0 and
                    // 6 leave the switch identical. Recipe 6 becomes the tapered triangle and
                    // recipe 7 the twisting one only through the checks below.
                    Size(p, r, 150, 300, 5.0, 6.8, 1.0);
                    // Besides the crystal (5) and the tapered triangle (6), every index with i % 3
                    // == 0 also tapers, whatever its recipe. The two cycles only repeat together
                    // every 30 models.
                    if (i % 10 == 6 || i % 10 == 5 || i % 3 == 0)
                    {
                        p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.58, 0.85);
                    }
                    if (i % 10 == 7) { p.Twist = V(r, 40, 80); p.TwistCurve = MassTwist.Ease; }
                    if (i % 10 == 5) { p.Crown = MassCrown.Spire; p.CrownHeight = Math.Round(p.Height * V(r, 0.12, 0.2)); }
                    if (i % 2 == 1) CurtainOn(p, r);
                }, towerOk, towerFinish);
            Lib("Towers — Diagrid & exoskeleton towers",
                new[] { "Diagrid prism", "Diagrid cylinder", "Lamella tower", "Diamond grid tower",
                        "Triaxial tower", "Hexagrid tower", "Diagrid taper", "Exoskeleton tower",
                        "Diagrid hexagon", "Diagrid triangle" },
                50, 131, (p, i, r) =>
                {
                    // Exoskeleton & diagrid towers — diagonal facade lattices
                    // built as mullions on the mass faces (Skin = Mullions;
                    // Pattern picks the family): a diagrid prism, a diagrid
                    // cylinder, a lamella tower, a diamond-grid tower, triaxial
                    // & hexagrid towers, a diagrid-on-taper tower, an
                    // exoskeleton grid tower, and a diagrid hexagon & triangle.
                    int k = i % 10;
                    MassBase[] plan = { MassBase.Rectangle, MassBase.Circle, MassBase.Circle,
                        MassBase.RoundedRectangle, MassBase.Rectangle, MassBase.Circle,
                        MassBase.Rectangle, MassBase.Rectangle, MassBase.Polygon,
                        MassBase.Triangle };
                    // Sides is set for every plan, and the only Polygon plan in this list is the
                    // hexagon at k == 8.
                    p.Base = plan[k];                           // varied facade-grid plans
                    p.Sides = 6;
                    p.Roundness = p.Base == MassBase.RoundedRectangle ? 0.25
                        : p.Base == MassBase.Triangle ? 0.6
                        : p.Base == MassBase.Polygon ? 0.04 : 0;
                    Size(p, r, 140, 300, 5.0, 7.5, V(r, 0.82, 1.0));
                    string[] fam = { "Diagrid", "Diagrid", "Lamella", "Diamond", "Triaxial",
                                     "Hexagonal", "Diagrid", "Grid", "Diagrid", "Diagrid" };
                    p.Skin = MassSkin.Mullions;
                    p.Pattern = fam[k];
                    // Within one recipe i % 5 never changes, because i and i + 10 share the same
                    // remainder mod 5. Each recipe therefore gets a fixed Divisions value: k 0
                    // gives 16, 1 gives 20, 2 gives 24, 3 gives 28, 4 gives 32, 5 gives 16, 6
                    // gives 20, 8 gives 28 and 9 gives 32. Recipe 7 is pinned at 12.
                    p.Divisions = (k == 7) ? 12 : 16 + 4 * (i % 5);
                    // One band is made per 12 to 18 of height, truncated. A 270 tower gives 15 to
                    // 22 bands.
                    p.Bands = (int)(p.Height / V(r, 12, 18));
                    p.MemberWidth = V(r, 0.5, 0.9);
                    p.MemberDepth = V(r, 0.6, 1.0);
                    if (k == 6 || k == 9)                           // diagrid upon a taper / triangle
                    {
                        p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.62, 0.82);
                    }
                    p.SkinMaterial = Pick(r, "Pelvatra - White Composite", "Pelvatra - Charcoal Metal",
                        "Pelvatra - Stainless Steel");
                }, towerOk, towerFinish);
            Lib("Towers — Residential slab towers",
                new[] { "Residential slab", "Balcony slab", "Rounded slab",
                        "Elliptical slab", "Twin-core slab", "Stepped slab",
                        "Slim slab", "Terrace slab", "Courtyard-view slab",
                        "Garden slab" },
                50, 137, (p, i, r) =>
                {
                    // Residential slab towers — thin 15–21 m-deep slabs 42–72 m
                    // wide: storey bands on many, a rounded slab, an elliptical
                    // slab, a stepped tapering slab and a fin-clad slab.
                    p.Base = (i % 10 == 2) ? MassBase.RoundedRectangle
                           : (i % 10 == 3) ? MassBase.Ellipse : MassBase.Rectangle;
                    p.Roundness = (i % 10 == 2) ? V(r, 0.4, 0.6) : 0;
                    p.FloorHeight = 3.2;                           // ~11 ft storeys
                    // This group sets the dimensions directly instead of calling Size, with
                    // FloorHeight fixed first. Height, width and depth are left unrounded.
                    p.Height = V(r, 60, 170);
                    p.Width = V(r, 42, 72);
                    p.Depth = V(r, 15, 21);                        // thin slab
                    if (i % 10 == 5) { p.Blocks = Pick(r, 3, 4); p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.7, 0.82); }
                    // Every even index gets bands, as do recipes 1 and 7. Recipe 9 is odd, so it
                    // reaches the fin branch. Recipes 3 and 5 keep a plain skin.
                    if (i % 10 == 1 || i % 10 == 7 || i % 2 == 0)
                    {   // storey bands on the long facades
                        p.Skin = MassSkin.HorizontalBands; p.Bands = 0;
                        p.MemberWidth = 0.3; p.MemberDepth = V(r, 1.2, 2.0);
                        p.SkinMaterial = "Pelvatra - White Composite";
                    }
                    else if (i % 10 == 9)
                    {   // an apartment slab with vertical fins
                        p.Skin = MassSkin.VerticalFins;
                        p.Divisions = (int)V(r, 60, 100);
                        p.MemberWidth = 0.15; p.MemberDepth = 0.5;
                        p.SkinMaterial = "Pelvatra - Warm Timber";
                    }
                    // Glass takes two of the three entries in this list.
                    p.MassMaterial = Pick(r, "Pelvatra - Glass", "Pelvatra - White Composite", "Pelvatra - Glass");
                }, towerOk, towerFinish);
            Lib("Towers — Mixed-use towers on podiums",
                new[] { "Tower on a podium", "Office tower and mall", "Hotel tower on podium",
                        "Rounded tower, square podium", "Tower on an L podium",
                        "Tower on a U podium", "Tower on a T podium", "Stepped podium tower",
                        "Offset tower on podium", "Cylinder on podium" },
                50, 139, (p, i, r) =>
                {
                    // Mixed-use towers on PODIUMS — a slim tower rising from a
                    // broad, lower plate wider than the tower (Podium +
                    // PodiumHeight + PodiumScale): rectangular, rounded, L, U,
                    // T and circular podiums, a stepped two-tier podium and a
                    // tower shifted off its podium.
                    p.Base = (i % 10 == 3) ? MassBase.RoundedRectangle
                           : (i % 10 == 9) ? MassBase.Circle
                           : (i % 3 == 2) ? MassBase.Squircle : MassBase.Rectangle;
                    p.Roundness = p.Base == MassBase.RoundedRectangle ? V(r, 0.2, 0.35)
                        : p.Base == MassBase.Squircle ? 0.25 : 0;
                    Size(p, r, 120, 260, 5.5, 7.5, V(r, 0.75, 1.0));  // a slimmish tower
                    MassPodium[] podium = { MassPodium.Rectangle, MassPodium.Rectangle, MassPodium.Rounded,
                        MassPodium.Rectangle, MassPodium.LShape, MassPodium.UShape, MassPodium.TShape,
                        MassPodium.Rectangle, MassPodium.Rectangle, MassPodium.Circle };
                    p.Podium = podium[i % 10];
                    // The storey count is rounded before multiplying, so the podium is always a
                    // whole number of floors. For example, 5 storeys of a 4.0 FloorHeight gives
                    // 20. FloorHeight must already be set by Size.
                    p.PodiumHeight = Math.Round(V(r, 4, 7)) * p.FloorHeight;
                    p.PodiumScale = Math.Round(V(r, 2.0, 2.8), 2);    // podium far wider than the tower
                    if (i % 10 == 7) { p.PodiumTiers = 2; p.PodiumSetback = Math.Round(V(r, 5, 9)); } // stepped podium
                    if (i % 10 == 8)                                  // tower shifted off its podium
                    {
                        p.PodiumOffsetX = Math.Round(p.Width * V(r, 0.25, 0.4));
                        // Unlike the X shift, this offset can be negative, up to a fifth of Depth
                        // either way.
                        p.PodiumOffsetY = Math.Round(p.Depth * V(r, -0.2, 0.2));
                    }
                    if (i % 4 == 1) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.75, 0.9); }
                    if (i % 2 == 0) CurtainOn(p, r);
                }, towerOk, null);
            Lib("Towers — Twin & cluster towers",
                new[] { "Twin towers", "Twin towers with a skybridge", "Triple towers",
                        "Twin rounded towers", "Twin cylinders", "Twin slabs",
                        "Twin tapered towers", "Gateway towers", "Twin elliptical towers",
                        "Linked towers" },
                40, 149, (p, i, r) =>
                {
                    // Twin & cluster towers — two (or three) towers set apart
                    // along the long axis by a gap, optionally joined by a sky
                    // bridge at an upper level (Copies/CopyGap + Skybridge);
                    // the gap scales to the footprint, and some pairs share
                    // a podium.
                    p.Base = (i % 10 == 4) ? MassBase.Circle : (i % 10 == 3) ? MassBase.RoundedRectangle
                           : (i % 10 == 8) ? MassBase.Ellipse : MassBase.Rectangle;
                    p.Roundness = p.Base == MassBase.RoundedRectangle ? V(r, 0.25, 0.4) : 0;
                    if (i % 10 == 5)
                        Size(p, r, 120, 200, 3.2, 4.2, V(r, 0.45, 0.55)); // a slim slab tower
                    else
                        Size(p, r, 140, 300, 6.0, 8.5, (i % 10 == 8) ? 0.68 : V(r, 0.8, 1.0));
                    p.Copies = (i % 10 == 2) ? 3 : 2;               // triple towers; twins otherwise
                    // The gap scales with the larger plan side. A 40-wide tower gets a gap of 68
                    // to 104, rounded to whole units.
                    p.CopyGap = Math.Round(Math.Max(p.Width, p.Depth) * V(r, 1.7, 2.6));
                    // BridgeLevel is drawn even when there is no bridge, which keeps the number of
                    // draws from r the same either way.
                    p.Skybridge = (i % 10 == 1 || i % 10 == 9 || i % 3 == 0);
                    p.BridgeLevel = Math.Round(V(r, 0.55, 0.9), 2);
                    if (i % 10 == 6) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.62, 0.8); }
                    if (i % 2 == 0) CurtainOn(p, r);
                    // The indices with i % 4 == 1 are all odd, so the triple-tower recipe (i % 10
                    // == 2) never takes the shared podium. Copies is always 2 here.
                    if (i % 4 == 1)
                    {
                        p.Podium = MassPodium.Rectangle;         // a shared podium joins the towers
                        p.PodiumHeight = Math.Round(V(r, 3, 5)) * p.FloorHeight;
                        // CopyGap and Copies must already be set, because the podium is scaled to
                        // cover the whole run of towers, measured in tower widths, with 15 % to
                        // spare. For example, Width 40, gap 80 and two copies give (80 + 40) / 40
                        // × 1.15 = 3.45. A zero Width would make this ratio non-finite.
                        p.PodiumScale = Math.Round((p.CopyGap * (p.Copies - 1) + p.Width) / p.Width * 1.15, 2);
                    }
                }, towerOk, towerFinish);
            Lib("Towers — Faceted diamond towers",
                new[] { "Faceted diamond tower", "Zigzag crystal tower", "Faceted triangle tower",
                        "Diamond-cut tower", "Faceted hexagon tower", "Folded glass tower",
                        "Faceted twin towers", "Crystal prism tower", "Faceted tower on a drum",
                        "Faceted twins with a bridge" },
                50, 157, (p, i, r) =>
                {
                    // Faceted diamond & crystal towers — folded forms (zigzag
                    // twist with facets per level) over square, triangular and
                    // hexagonal plans: faceted twin towers (and twins with a
                    // bridge), a tapering crystal prism, and a faceted tower on
                    // a round drum podium.
                    p.Base = (i % 10 == 4) ? MassBase.Polygon
                           : (i % 10 == 2 || i % 10 == 8) ? MassBase.Triangle : MassBase.Rectangle;
                    p.Sides = 6;
                    p.Roundness = p.Base == MassBase.Triangle ? V(r, 0.04, 0.1) : 0;
                    Size(p, r, 180, 360, 7.0, 9.5, 1.0);     // near-square footprints
                    // Folded form as it rises: zigzag twist with facets per level.
                    p.Twist = p.Base == MassBase.Triangle ? V(r, 50, 60)
                            : p.Base == MassBase.Polygon ? 30 : V(r, 38, 45);
                    p.TwistCurve = MassTwist.Zigzag;
                    // Facets is fixed per recipe, since i % 5 equals (i % 10) % 5. Recipe 0 gets
                    // 3, recipe 4 gets 7, and recipes 5 to 9 repeat 3 to 7.
                    p.Facets = 3 + (i % 5);
                    if (i % 10 == 7) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.7, 0.85); }
                    // Only recipe 8 stands on the drum, and that recipe always has a triangular
                    // plan.
                    if (i % 10 == 8) { p.Podium = MassPodium.Circle; p.PodiumHeight = Math.Round(V(r, 2, 3)) * p.FloorHeight; p.PodiumScale = Math.Round(V(r, 1.5, 1.8), 2); }
                    if (i % 10 == 6 || i % 10 == 9)          // twin towers (with a bridge on 9)
                    {
                        p.Copies = 2; p.CopyGap = Math.Round(p.Width * V(r, 1.9, 2.4));
                        p.Skybridge = (i % 10 == 9); p.BridgeLevel = Math.Round(V(r, 0.55, 0.75), 2);
                    }
                    // Glass takes two of the three entries in this list.
                    p.MassMaterial = Pick(r, "Pelvatra - Glass", "Pelvatra - Tinted Glass", "Pelvatra - Glass");
                    if (i % 2 == 0) CurtainOn(p, r);
                }, towerOk, towerFinish);
            Lib("Towers — Pivoting & stacked blocks",
                new[] { "Pivoting boxes", "Rotating stack", "Shifted office blocks",
                        "Pivoting rounded boxes", "Stacked offices", "Swinging stack",
                        "Cantilevered blocks", "Turning blocks", "Sliding blocks tower",
                        "Pivot tower on a podium" },
                50, 163, (p, i, r) =>
                {
                    // Pivoting & stacked-block towers — stacks of five to eight
                    // boxes, each pivoting or shifting off the one below, some
                    // standing on a podium.
                    p.Base = (i % 10 == 3 || i % 10 == 7) ? MassBase.RoundedRectangle : MassBase.Rectangle;
                    p.Roundness = p.Base == MassBase.RoundedRectangle ? V(r, 0.1, 0.18) : 0;
                    Size(p, r, 140, 260, 4.5, 6.0, V(r, 0.8, 1.0));
                    // The cycle of 4 does not line up with the cycle of 10, so the same recipe
                    // gets different block counts on different passes. Recipe 0 gets 5 blocks at i
                    // = 0 and 7 at i = 10.
                    p.Blocks = 5 + (i % 4);
                    p.BlockGap = Math.Round(V(r, 1.0, 2.5), 1);
                    if (i % 10 == 2 || i % 10 == 6 || i % 10 == 8) // shifted stacks
                    {
                        // The shift is taken from the shorter plan side. A 30-deep block moves 4.5
                        // to 7.5, rounded to a whole unit.
                        p.BlockShift = Math.Round(Math.Min(p.Width, p.Depth) * V(r, 0.15, 0.25));
                    }
                    else                                          // rotating stacks
                    {
                        // This relies on Blocks being set above, so a rotating stack gets one
                        // facet per block, five to eight in all.
                        p.Twist = V(r, 10, 18); p.TwistCurve = MassTwist.Zigzag; p.Facets = p.Blocks;
                    }
                    if (i % 10 == 9 || i % 3 == 0)                // a podium base
                    {
                        p.Podium = Pick(r, MassPodium.Rectangle, MassPodium.Rounded);
                        p.PodiumHeight = Math.Round(V(r, 3, 4)) * p.FloorHeight;
                        p.PodiumScale = Math.Round(V(r, 1.6, 2.2), 2);
                    }
                    if (i % 2 == 0) { p.Skin = MassSkin.VerticalFins; p.Divisions = (int)V(r, 60, 100); p.MemberWidth = 0.15; p.MemberDepth = V(r, 0.4, 0.7); }
                    else CurtainOn(p, r);
                }, towerOk, null);
            Lib("Towers — Sky garden & notched towers",
                new[] { "Notched-corner tower", "Sky garden tower", "Carved corner tower",
                        "Sky lobby tower", "Notched twist", "Green-floor tower",
                        "Double sky garden", "Notched taper", "Open-floor tower",
                        "Corner-cut tower" },
                40, 151, (p, i, r) =>
                {
                    // Sky garden & notched towers — rounded towers with SKY
                    // GARDENS (open planted floors partway up), and towers on a
                    // notched-corner plan: a notched twist and a notched taper.
                    p.Base = (i % 10 == 1 || i % 10 == 3 || i % 10 == 5 || i % 10 == 6 || i % 10 == 8) ? MassBase.RoundedRectangle : MassBase.Notched;
                    // The notch depth is drawn for every model, including the rounded plans. This
                    // keeps the draw order the same across recipes.
                    p.Notch = V(r, 0.28, 0.42);              // a clear corner notch
                    p.Roundness = p.Base == MassBase.RoundedRectangle ? V(r, 0.15, 0.3) : 0;
                    Size(p, r, 160, 320, 6.0, 8.5, 1.0);      // tall narrow towers
                    // An odd i % 10 means i itself is odd. Recipes 1, 3 and 5 therefore always get
                    // two gardens, and recipe 8 always gets one.
                    if (i % 10 == 1 || i % 10 == 3 || i % 10 == 5 || i % 10 == 8) { p.SkyGardens = 1 + (i % 2); p.GardenFloors = Pick(r, 2, 3); } // sky gardens / sky lobbies
                    if (i % 10 == 6) { p.SkyGardens = 2; p.GardenFloors = 2; }       // double sky gardens
                    if (i % 10 == 4) { p.Twist = V(r, 30, 60); p.TwistCurve = MassTwist.Ease; } // notched twist
                    if (i % 10 == 7) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.7, 0.85); } // notched taper
                    if (i % 2 == 0) CurtainOn(p, r);
                }, towerOk, towerFinish);
        }
        private static bool OrgTallOk(MassFormParameters p)
        {
            return SaneOrganic(p);
        }
        private static bool SculptOk(MassFormParameters p)
        {
            // A sculpt that fails the organic check still passes when it has
            // a widening skirt and is at least 2.5 times as tall as it is wide.
            if (!SaneOrganic(p))
                if (!(p.SkirtX > 1.5 && p.Height / Math.Max(1.0, Math.Min(p.Width, p.Depth)) >= 2.5)) return false;
            // Skirt widening and shift stay bounded, and the plan stays
            // within a 4:1 aspect.
            if (p.SkirtX > 4.0 || p.SkirtY > 3.0 || Math.Abs(p.SkirtShift) > 3.0 * Math.Max(p.Width, p.Depth))
                return false;
            // The aspect test allows exactly 4:1. An 80 × 20 plan passes, and 81 × 20 fails.
            if (Math.Max(p.Width, p.Depth) / Math.Max(1.0, Math.Min(p.Width, p.Depth)) > 4.0) return false;
            return true;
        }
        private static bool OrgLowOk(MassFormParameters p)
        {
            // Low sculpts: a real volume that isn't a panel and isn't a tall
            // slab — short side at least 12, height at least 6, height over
            // short side between 0.12 and 1.6, plan within a 4:1 aspect.
            double span = Math.Min(p.Width, p.Depth), up = Math.Max(1.0, p.Height);
            // This rejection runs before the ratio test, so span is at least 12 by then and the
            // division below cannot blow up. Height is floored at 1 only for the ratios.
            if (span < 12 || up < 6) return false;
            // Height is compared against the short side of the plan. A 20 span passes from height
            // 6 up to 32. A height of 40 (ratio 2.0) reads as a tall slab and is refused.
            if (up / span < 0.12 || up / span > 1.6) return false;
            if (Math.Max(p.Width, p.Depth) / Math.Max(1.0, span) > 4.0) return false;
            return true;
        }
        private static void SizeLow(MassFormParameters p, System.Random r,
            double wMin, double wMax, double aMin, double aMax,
            double hMin, double hMax)
        {
            // Depth is taken from the already-rounded Width. Width 30 with a 0.6–0.9 proportion
            // gives a depth of 18 to 27. Height keeps one decimal, and the draws run in the order
            // width, proportion, height.
            p.Width = Math.Round(V(r, wMin, wMax));
            p.Depth = Math.Round(p.Width * V(r, aMin, aMax));
            p.Height = Math.Round(V(r, hMin, hMax), 1);
        }
    }
}
