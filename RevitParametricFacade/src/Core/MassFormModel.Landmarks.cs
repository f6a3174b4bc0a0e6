/*
 * Builds a list of tower studies. Landmarks passes each study to E as a group heading, a caption
 * and an anonymous method that writes its settings onto a MassFormParameters instance. The methods
 * only assign properties, so any property a study leaves alone keeps whatever value the instance
 * already held. Most studies first invoke the shared glass action and then assign their own
 * values. Because the later assignment wins, a study can override any of the three properties
 * glass sets. Every study uses the same heading, and all captions but the last end with a height
 * figure.
 */
using System;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    public static partial class MassFormModel
    {
        // ==================================================== tower studies

        /// <summary>
        /// Ready-to-build supertall studies, one per distinct form. Each names
        /// its tower and sets its parameters on the given form parameters.
        /// </summary>
        private static void Landmarks()
        {
            // Shared starting point for the glass studies: it sets the mass and skin materials and
            // turns MassFloors on. The anonymous methods below capture this local, so it stays
            // reachable through them after Landmarks returns.
            Action<MassFormParameters> glass = delegate(MassFormParameters p)
            {
                p.MassMaterial = "Pelvatra - Glass";
                p.SkinMaterial = "Pelvatra - Stainless Steel";
                p.MassFloors = true;
            };

            // The caption's 828 m is not Height (585.4), and this study has no crown height to add
            // to it.
            E("Towers — Supertall studies", "Y-plan spiral setbacks · 828 m", delegate(MassFormParameters p)
            {
                // glass must run first so the lines below can replace its values. Its MassFloors =
                // true is turned back off a few lines down.
                glass(p);
                p.Base = MassBase.BurjKhalifa;
                p.Width = 96; p.Depth = 96; p.Height = 585.4;
                p.FloorHeight = 3.8; p.Blocks = 27;
                p.Profile = MassProfile.Straight; p.Crown = MassCrown.None;
                p.Podium = MassPodium.None; p.CurtainWall = false;
                // This is the only glass study that sets MassFloors back to false.
                p.MassFloors = false; p.Skin = MassSkin.VerticalFins;
                // Divisions 180 with MemberWidth 0.12 is the densest fin layout in the list. The
                // other VerticalFins studies use between 40 and 60 divisions.
                p.Divisions = 180; p.MemberWidth = 0.12; p.MemberDepth = 0.35;
                p.SkinMaterial = "Pelvatra - Stainless Steel"; p.Twist = 0;
            });

            // The caption total matches Height plus CrownHeight: 900 + 100 = 1000.
            E("Towers — Supertall studies", "Three-wing tapering spire · 1000 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.YShape;
                p.Width = 110; p.Depth = 110; p.StarDepth = 0.40;
                p.Height = 900; p.FloorHeight = 4.0;
                // WingSetback is assigned only in this study.
                p.WingSetback = 0.90;
                p.Profile = MassProfile.Taper; p.TopScale = 0.35;
                p.Crown = MassCrown.Spire; p.CrownHeight = 100;
                p.Podium = MassPodium.Organic; p.PodiumHeight = 16; p.PodiumScale = 1.6;
            });

            // 632 in the caption equals Height 600 plus CrownHeight 32.
            E("Towers — Supertall studies", "Twisting triangle in glass · 632 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Triangle; p.Roundness = 0.7;
                p.Width = 84; p.Depth = 84;
                p.Height = 600; p.FloorHeight = 4.2;
                // Twist is given without a TwistCurve, so the curve is whatever p already holds.
                // Only two studies assign TwistCurve.
                p.Twist = 120;
                p.Profile = MassProfile.Taper; p.TopScale = 0.6;
                p.Crown = MassCrown.SlopedTop; p.CrownHeight = 32;
                p.Podium = MassPodium.Circle; p.PodiumHeight = 24; p.PodiumScale = 1.8;
                p.CurtainWall = true;
            });

            // 519 + 160 = 679, the figure in the caption.
            E("Towers — Supertall studies", "Faceted crystal spire · 679 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Star; p.Sides = 4; p.StarDepth = 0.12;
                p.Rotation = 45;
                p.Width = 82; p.Depth = 82;
                p.Height = 519; p.FloorHeight = 4.4;
                p.Profile = MassProfile.Taper; p.TopScale = 0.45;
                p.Crown = MassCrown.Spire; p.CrownHeight = 160;
                p.Podium = MassPodium.Rectangle; p.PodiumHeight = 20; p.PodiumScale = 2.2;
                p.CurtainWall = true;
            });

            // 500 + 55 = 555, matching the caption.
            E("Towers — Supertall studies", "Tapered cone with lantern · 555 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Squircle; p.Roundness = 0.55;
                p.Width = 70; p.Depth = 70;
                p.Height = 500; p.FloorHeight = 4.1;
                p.Profile = MassProfile.Taper; p.TopScale = 0.35;
                p.Crown = MassCrown.Lantern; p.CrownHeight = 55;
                p.Podium = MassPodium.Rounded; p.PodiumHeight = 30; p.PodiumScale = 2.6;
                p.CurtainWall = true;
            });

            // 417 + 124 = 541, matching the caption.
            E("Towers — Supertall studies", "Square to octagon taper · 541 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Rectangle;
                p.Width = 61; p.Depth = 61;
                p.Height = 417; p.FloorHeight = 4.0;
                p.Twist = 45;
                p.Profile = MassProfile.Taper; p.TopScale = 0.71;
                p.Crown = MassCrown.Spire; p.CrownHeight = 124;
                p.Podium = MassPodium.Rectangle; p.PodiumHeight = 56; p.PodiumScale = 1.0;
                // MullionSpacing is assigned only here and in the glass shard study, and both also
                // turn CurtainWall on.
                p.CurtainWall = true; p.MullionSpacing = 1.5;
            });

            // 555 + 44 = 599, matching the caption.
            E("Towers — Supertall studies", "Taper with corner piers · 599 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Polygon; p.Sides = 8; p.Roundness = 0.2;
                p.Width = 64; p.Depth = 64;
                p.Height = 555; p.FloorHeight = 4.5;
                p.Profile = MassProfile.Taper; p.TopScale = 0.62;
                p.Crown = MassCrown.Spire; p.CrownHeight = 44;
                // Only Divisions and MemberDepth are given for the fins. MemberWidth keeps the
                // incoming value.
                p.Skin = MassSkin.VerticalFins; p.Divisions = 48; p.MemberDepth = 0.6;
            });

            // 448 + 60 = 508, matching the caption.
            E("Towers — Supertall studies", "Stacked pagoda modules · 508 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Rectangle; p.Roundness = 0.06;
                p.Width = 54; p.Depth = 54;
                p.Height = 448; p.FloorHeight = 4.2;
                // BlockFlare is assigned only in this study.
                p.Blocks = 9; p.BlockFlare = 0.18;
                p.Profile = MassProfile.Taper; p.TopScale = 0.78;
                p.Crown = MassCrown.LanternAndSpire; p.CrownHeight = 60;
                p.Podium = MassPodium.Rectangle; p.PodiumHeight = 26; p.PodiumScale = 2.4;
                // PodiumTiers and PodiumSetback are paired here and in both Deco studies. The
                // arched void study sets tiers alone.
                p.PodiumTiers = 2; p.PodiumSetback = 10;
                // This runs after glass, so the tinted material replaces the one glass set.
                p.MassMaterial = "Pelvatra - Tinted Glass";
            });

            // 378 + 74 = 452, matching the caption.
            E("Towers — Supertall studies", "Twin eight-point stars · 452 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Star; p.Sides = 8; p.StarDepth = 0.24;
                p.Roundness = 0.12;
                p.Width = 46; p.Depth = 46;
                p.Height = 378; p.FloorHeight = 4.0;
                p.Blocks = 6;
                p.Profile = MassProfile.Taper; p.TopScale = 0.55;
                p.Crown = MassCrown.Spire; p.CrownHeight = 74;
                // Copies and CopyGap appear together in each multi-tower study, and each of those
                // also turns Skybridge on.
                p.Copies = 2; p.CopyGap = 58;
                // Across the list, BridgeLevel values stay between 0 and 1: 0.42, 0.50 and 0.97.
                p.Skybridge = true; p.BridgeLevel = 0.42;
                p.Podium = MassPodium.Rounded; p.PodiumHeight = 16; p.PodiumScale = 1.9;
                p.SkinMaterial = "Pelvatra - Stainless Steel";
                p.Skin = MassSkin.HorizontalBands; p.MemberDepth = 0.25;
            });

            // 442 + 85 = 527, matching the caption.
            E("Towers — Supertall studies", "Bundled square tubes · 527 m", delegate(MassFormParameters p)
            {
                glass(p);
                // TubeStyle 0 here and 1 in the spiral bundled-tube study are the only two values
                // the list uses.
                p.Base = MassBase.BundledTubes; p.TubeStyle = 0;
                p.Width = 68; p.Depth = 68;
                p.Height = 442; p.FloorHeight = 4.0;
                p.Crown = MassCrown.Spire; p.CrownHeight = 85;
                p.MassMaterial = "Pelvatra - Tinted Glass";
                p.CurtainWall = true;
            });

            // This study does not call glass. It sets MassFloors and the mass material itself, and
            // 320 + 123 = 443.
            E("Towers — Supertall studies", "Art Deco setback tower · 443 m", delegate(MassFormParameters p)
            {
                p.MassFloors = true;
                p.MassMaterial = "Pelvatra - Limestone";
                p.Base = MassBase.Rectangle;
                p.Width = 57; p.Depth = 40;
                p.Height = 320; p.FloorHeight = 3.8; p.Blocks = 5;
                p.Profile = MassProfile.Taper; p.TopScale = 0.50;
                p.Crown = MassCrown.LanternAndSpire; p.CrownHeight = 123;
                p.Podium = MassPodium.Rectangle; p.PodiumHeight = 24; p.PodiumScale = 1.9;
                p.PodiumTiers = 2; p.PodiumSetback = 8;
                p.Skin = MassSkin.VerticalFins; p.Divisions = 60; p.MemberDepth = 0.30;
                p.SkinMaterial = "Pelvatra - GRC Stone";
            });

            // This study does not call glass either. MassFloors is set explicitly, and 240 + 79 =
            // 319.
            E("Towers — Supertall studies", "Deco crown and spire · 319 m", delegate(MassFormParameters p)
            {
                p.MassFloors = true;
                p.MassMaterial = "Pelvatra - White Composite";
                p.Base = MassBase.Rectangle;
                p.Width = 40; p.Depth = 40;
                p.Height = 240; p.FloorHeight = 3.7; p.Blocks = 6;
                p.Profile = MassProfile.Taper; p.TopScale = 0.60;
                p.Crown = MassCrown.LanternAndSpire; p.CrownHeight = 79;
                p.Podium = MassPodium.Rectangle; p.PodiumHeight = 22; p.PodiumScale = 1.9;
                p.PodiumTiers = 2; p.PodiumSetback = 6;
                p.SkinMaterial = "Pelvatra - Stainless Steel";
            });

            // This study has no glass call and no MassFloors assignment, so floors come from the
            // incoming p. 495 + 139 = 634.
            E("Towers — Supertall studies", "Lattice broadcast tower · 634 m", delegate(MassFormParameters p)
            {
                p.MassMaterial = "Pelvatra - White Composite";
                p.Base = MassBase.Triangle; p.Roundness = 0.85;
                p.Width = 68; p.Depth = 68;
                p.Height = 495; p.FloorHeight = 5.0;
                p.Profile = MassProfile.Spire; p.TopScale = 0.20;
                p.Crown = MassCrown.Spire; p.CrownHeight = 139;
                // Pattern is a plain string, not an enum, so a misspelt value here would not be
                // caught at compile time.
                p.Skin = MassSkin.Mullions; p.Pattern = "Diagrid";
                p.Divisions = 24; p.Bands = 40;
                p.MemberWidth = 0.6; p.MemberDepth = 0.6;
            });

            // Only the material and the geometry are set, so the skin, floors and podium stay as
            // received. 447 + 106 = 553.
            E("Towers — Supertall studies", "Concrete needle with pod · 553 m", delegate(MassFormParameters p)
            {
                p.MassMaterial = "Pelvatra - Fair-faced Concrete";
                p.Base = MassBase.Trefoil;
                p.Width = 32; p.Depth = 32;
                p.Height = 447; p.FloorHeight = 5.0;
                p.Profile = MassProfile.Taper; p.TopScale = 0.35;
                p.Crown = MassCrown.Spire; p.CrownHeight = 106;
            });

            // The glass mass material is written directly instead of through glass, so MassFloors
            // is not touched. SkinMaterial is assigned lower down. 454 + 150 = 604.
            E("Towers — Supertall studies", "Twisted hyperboloid waist · 604 m", delegate(MassFormParameters p)
            {
                p.MassMaterial = "Pelvatra - Glass";
                p.Base = MassBase.Ellipse;
                // Width reuses BkWing rather than a literal. BkWing is shared with two other
                // studies, so changing it changes all three.
                p.Width = BkWing; p.Depth = 40;
                p.Height = 454; p.FloorHeight = 5.0;
                // Hourglass is given both MidScale and TopScale. Here the middle value (0.5) is
                // below the top value (0.6).
                p.Profile = MassProfile.Hourglass; p.MidScale = 0.5; p.TopScale = 0.6;
                p.Twist = 45;
                p.Crown = MassCrown.Spire; p.CrownHeight = 150;
                p.Skin = MassSkin.Mullions; p.Pattern = "Diagrid";
                p.Divisions = 24; p.Bands = 46;
                p.MemberWidth = 0.8; p.MemberDepth = 0.8;
                p.SkinMaterial = "Pelvatra - White Composite";
            });

            // No crown is assigned, and the caption's 462 equals Height.
            E("Towers — Supertall studies", "Twisting five-fin spire · 462 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Star; p.Sides = 5; p.StarDepth = 0.28;
                p.Roundness = 0.1;
                p.Width = 70; p.Depth = 70;
                p.Height = 462; p.FloorHeight = 4.2;
                p.Twist = 90;
                p.Profile = MassProfile.Spire; p.TopScale = 0.04;
                p.CurtainWall = true;
            });

            // Crown is set to None explicitly, rather than being left as received.
            E("Towers — Supertall studies", "Glass shard pyramid · 310 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Polygon; p.Sides = 7;
                p.Width = 64; p.Depth = 56;
                p.Height = 306; p.FloorHeight = 3.9;
                p.Profile = MassProfile.Taper; p.TopScale = 0.08;
                p.Crown = MassCrown.None;
                p.CurtainWall = true; p.MullionSpacing = 1.5;
            });

            // MidScale here is above 1 (1.16), unlike the hourglass study's 0.5.
            E("Towers — Supertall studies", "Bullet with a diagrid · 180 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Circle;
                p.Width = 49; p.Depth = 49;
                p.Height = 180; p.FloorHeight = 4.1;
                p.Profile = MassProfile.Bullet; p.MidScale = 1.16; p.TopScale = 0.18;
                p.Twist = 5;
                p.Skin = MassSkin.Mullions; p.Pattern = "Diagrid";
                p.Divisions = 36; p.Bands = 18;
                p.MemberWidth = 0.5; p.MemberDepth = 0.5;
                p.SkinMaterial = "Pelvatra - Charcoal Metal";
                // MassMaterial comes last, but it still follows the glass call, so the tinted
                // material wins.
                p.MassMaterial = "Pelvatra - Tinted Glass";
            });

            // This study does not call glass. LeanX is negative here and positive in the leaning
            // tower study, and 280 + 41 = 321.
            E("Towers — Supertall studies", "Sail-shaped tower · 321 m", delegate(MassFormParameters p)
            {
                p.MassMaterial = "Pelvatra - PTFE Membrane";
                p.Base = MassBase.Leaf;
                p.Width = 95; p.Depth = 46;
                p.Height = 280; p.FloorHeight = 4.5;
                p.Profile = MassProfile.Spire; p.TopScale = 0.20;
                p.LeanX = -20; p.LeanCurved = true;
                p.Crown = MassCrown.Spire; p.CrownHeight = 41;
                p.Skin = MassSkin.HorizontalBands; p.MemberDepth = 0.4;
                p.SkinMaterial = "Pelvatra - White Composite";
            });

            // This study does not call glass. Blocks and BlockGap together split the 190 height
            // into nine pieces with gaps.
            E("Towers — Supertall studies", "Twisting stacked cubes · 190 m", delegate(MassFormParameters p)
            {
                p.MassMaterial = "Pelvatra - White Composite";
                p.Base = MassBase.Polygon; p.Sides = 5; p.Roundness = 0.3;
                p.Width = 26; p.Depth = 26;
                p.Height = 190; p.FloorHeight = 3.6;
                p.Blocks = 9; p.BlockGap = 1.2;
                p.Twist = 90;
                p.Skin = MassSkin.Mullions; p.Pattern = "Vertical";
                p.Divisions = 20;
            });

            // No crown is set, and the caption's 306 equals Height.
            E("Towers — Supertall studies", "Ninety-degree twist · 306 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.RoundedRectangle; p.Roundness = 0.3;
                p.Width = 38; p.Depth = 32;
                p.Height = 306; p.FloorHeight = 3.8;
                p.Twist = 90;
                p.Skin = MassSkin.VerticalFins; p.Divisions = 40; p.MemberDepth = 0.5;
                p.SkinMaterial = "Pelvatra - White Composite";
            });

            // Notch is assigned only in this study. It is one of the two studies that choose
            // MassTwist.Ease.
            E("Towers — Supertall studies", "Carved wrap-around tower · 413 m", delegate(MassFormParameters p)
            {
                p.MassMaterial = "Pelvatra - Limestone";
                p.Base = MassBase.Notched; p.Notch = 0.4;
                p.Width = 54; p.Depth = 48;
                p.Height = 413; p.FloorHeight = 4.4;
                p.Twist = 60; p.TwistCurve = MassTwist.Ease;
                p.CurtainWall = true;
            });

            // LeanX 32 is paired with LeanCurved, as in the sail study.
            E("Towers — Supertall studies", "Leaning tower · 160 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.RoundedRectangle; p.Roundness = 0.5;
                p.Width = 40; p.Depth = 30;
                p.Height = 160; p.FloorHeight = 4.0;
                p.LeanX = 32; p.LeanCurved = true;
                p.Skin = MassSkin.Mullions; p.Pattern = "Diagrid";
                p.Divisions = 32; p.Bands = 18;
            });

            // This study pairs the largest Blocks count (50) with the largest Twist (209) and an
            // eased twist curve.
            E("Towers — Supertall studies", "Rotating curvy slabs · 170 m", delegate(MassFormParameters p)
            {
                p.MassMaterial = "Pelvatra - White Composite";
                p.Base = MassBase.Ellipse;
                p.Width = 40; p.Depth = 28;
                p.Height = 170; p.FloorHeight = 3.0; p.Blocks = 50; p.BlockGap = 0.5;
                p.Twist = 209; p.TwistCurve = MassTwist.Ease;
            });

            // Ripple, Lobes and Spiral are assigned only in this study, and nothing else beyond
            // the base geometry and material is set.
            E("Towers — Supertall studies", "Rippling balconies · 262 m", delegate(MassFormParameters p)
            {
                p.MassMaterial = "Pelvatra - White Composite";
                p.Base = MassBase.Rectangle;
                p.Width = 40; p.Depth = 30;
                p.Height = 262; p.FloorHeight = 3.2;
                p.Ripple = 0.08; p.Lobes = 7; p.Spiral = 1.5;
            });

            // 315 + 52 = 367, matching the caption.
            E("Towers — Supertall studies", "Triangular prism stack · 367 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Rectangle; p.Rotation = 45;
                p.Width = 52; p.Depth = 52;
                p.Height = 315; p.FloorHeight = 4.0; p.Blocks = 4;
                p.Profile = MassProfile.Taper; p.TopScale = 0.42;
                p.Crown = MassCrown.Spire; p.CrownHeight = 52;
                p.Skin = MassSkin.Mullions; p.Pattern = "Diagrid";
                p.Divisions = 16; p.Bands = 8;
                p.MemberWidth = 0.8; p.MemberDepth = 0.8;
                p.SkinMaterial = "Pelvatra - Stainless Steel";
            });

            // This study does not call glass. Only the material, footprint and bullet profile are
            // set.
            E("Towers — Supertall studies", "Rounded bullet tower · 144 m", delegate(MassFormParameters p)
            {
                p.MassMaterial = "Pelvatra - Copper Patina";
                p.Base = MassBase.Ellipse;
                p.Width = 40; p.Depth = 36;
                p.Height = 144; p.FloorHeight = 4.0;
                p.Profile = MassProfile.Bullet; p.MidScale = 1.0; p.TopScale = 0.25;
            });

            // Width reuses the shared BkWing value here as well.
            E("Towers — Supertall studies", "Triangular wedge block · 87 m", delegate(MassFormParameters p)
            {
                p.MassMaterial = "Pelvatra - Limestone";
                p.Base = MassBase.Triangle; p.Roundness = 0.05;
                p.Width = BkWing; p.Depth = 46;
                p.Height = 87; p.FloorHeight = 3.9;
                p.Skin = MassSkin.HorizontalBands; p.MemberDepth = 0.2;
                p.SkinMaterial = "Pelvatra - GRC Stone";
            });

            // This study sets Copies 2 with CopyGap 70 and Rotation 90, like the three-tower
            // study.
            E("Towers — Supertall studies", "Twin sails with bridges · 240 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Leaf;
                p.Width = BkWing; p.Depth = 30;
                p.Height = 240; p.FloorHeight = 4.0;
                p.Profile = MassProfile.Spire; p.TopScale = 0.25;
                p.Copies = 2; p.CopyGap = 70;
                p.Rotation = 90;
                p.Skybridge = true; p.BridgeLevel = 0.50;
                p.Podium = MassPodium.Wave; p.PodiumHeight = 20; p.PodiumScale = 2.6;
            });

            // Copies 3 with CopyGap 120 uses the widest gap in the list, and BridgeLevel 0.97 is
            // the highest.
            E("Towers — Supertall studies", "Three towers, one sky deck · 194 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Rectangle;
                p.Width = 70; p.Depth = 30;
                p.Height = 194; p.FloorHeight = 3.4;
                p.Copies = 3; p.CopyGap = 120;
                p.Rotation = 90;
                p.Skybridge = true; p.BridgeLevel = 0.97;
                p.Podium = MassPodium.Wave; p.PodiumHeight = 20; p.PodiumScale = 1.6;
            });

            // SkyGardens and GardenFloors are assigned only in this study. PodiumTiers is set
            // without a PodiumSetback.
            E("Towers — Supertall studies", "Tower with an arched void · 302 m", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.Ellipse;
                p.Width = 80; p.Depth = 40;
                p.Height = 302; p.FloorHeight = 4.5;
                p.Profile = MassProfile.Taper; p.TopScale = 0.55;
                p.SkyGardens = 1; p.GardenFloors = 6;
                p.Podium = MassPodium.Rectangle; p.PodiumHeight = 18;
                p.PodiumScale = 2.4; p.PodiumTiers = 2;
            });

            // This is the only caption that ends in a word instead of a height figure.
            E("Towers — Supertall studies", "Bundled tubes in a spiral · study", delegate(MassFormParameters p)
            {
                glass(p);
                p.Base = MassBase.BundledTubes;
                p.TubeStyle = 1; p.Width = 66; p.Depth = 66;
                p.Height = 360; p.FloorHeight = 4.0;
                p.CurtainWall = true;
            });
        }
    }
}
