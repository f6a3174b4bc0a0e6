/*
 * Supplies the catalogue of 22 parametric building types: eight houses, eight villas and six
 * palaces. Each entry is an OrgSpec that holds a kind value and a display name, plus default
 * overall width, depth and height. It also carries eight Opt entries and one Count option, labels
 * for the base and skin parts, three material names, member width and depth, and an About text
 * describing the form. HouseSpecs builds each spec and passes it straight to the caller's add
 * callback, one call per type in the order written, so the receiver decides where the specs are
 * kept and in what order they appear.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;


namespace RevitParametricFacade.Core
{
    public static partial class WorldMassModel
    {
        /// <summary>
        /// Keeps no state and returns nothing; all output goes through add, so a spec left out of
        /// these calls never reaches the receiver. In most entries the Width and Depth match the
        /// defaults of the first two Opt entries: for example, the Colonial's Width 16 and Depth 10
        /// equal its Length and Depth defaults. In the Mughal entry, Depth 60 matches neither of
        /// its first two Opt defaults, 58 and 90. The "Portico columns" option steps by 2 from 4 to
        /// 10 with a default of 6, and the largest palaces give lengths whole-number steps of 1.
        /// </summary>
        private static void HouseSpecs(Action<OrgSpec> add)
        {
            /* ---------------- Colonial two-storey ---------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.HouseColonial, Name = "Colonial two-storey",
                Width = 16.0, Depth = 10.0, Height = 9.5,
                Opt = new OrgOption[] {
                    O("Length (m)", 10, 26, 16, 1, 0.5), O("Depth (m)", 7, 14, 10, 1, 0.5),
                    O("Storey height (m)", 2.6, 3.6, 2.9, 1, 0.1), O("Roof pitch (°)", 20, 50, 38, 0, 1),
                    O("Roof overhang (m)", 0.0, 1.0, 0.4, 1, 0.1), O("Garage wing length (m)", 0, 10, 6.5, 1, 0.5),
                    O("Portico depth (m)", 0, 3, 1.6, 1, 0.1), O("Chimneys", 0, 2, 2, 0, 1) },
                Count = new OrgOption("Dormers", 0, 5, 3, 0, 1),
                BaseLabel = "Roofs (shingles)",
                SkinLabel = "Portico columns and railing",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - White Composite",
                BaseMaterial = "Pelvatra - Charcoal Metal", MemberW = 0.25, MemberD = 0.25,
                About = "The classic American Colonial: a symmetrical two-storey box under a side-gabled roof, "
                      + "a centred front door with a small portico on columns, three dormers in the roof, a brick "
                      + "chimney at each gable end, and a single-storey garage wing to one side."
            });

            /* ---------------- Craftsman bungalow ---------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.HouseCraftsman, Name = "Craftsman bungalow",
                Width = 13.0, Depth = 14.0, Height = 7.5,
                Opt = new OrgOption[] {
                    O("Width (m)", 9, 18, 13, 1, 0.5), O("Depth (m)", 10, 20, 14, 1, 0.5),
                    O("Storey height (m)", 2.6, 3.4, 2.8, 1, 0.1), O("Roof pitch (°)", 18, 35, 26, 0, 1),
                    O("Eave overhang (m)", 0.4, 1.5, 0.9, 1, 0.1), O("Porch depth (m)", 1.5, 4, 2.6, 1, 0.1),
                    O("Pier width (m)", 0.3, 1.0, 0.6, 1, 0.1), O("Dormer width (m)", 0, 8, 4.5, 1, 0.5) },
                Count = new OrgOption("Porch piers", 2, 6, 4, 0, 1),
                BaseLabel = "Roofs (shingles)",
                SkinLabel = "Tapered porch piers and beams",
                Material = "Pelvatra - Warm Timber", SkinMaterial = "Pelvatra - Sandstone",
                BaseMaterial = "Pelvatra - Charcoal Metal", MemberW = 0.5, MemberD = 0.5,
                About = "A Craftsman bungalow: one and a half storeys under a low front-gabled roof with deep eaves, "
                      + "a smaller gable over a full-width front porch that stands on tapered piers, a shed dormer in "
                      + "the roof, and a stone chimney on the side."
            });

            /* ---------------- Cape Cod cottage ---------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.HouseCapeCod, Name = "Cape Cod cottage",
                Width = 12.0, Depth = 8.0, Height = 7.5,
                Opt = new OrgOption[] {
                    O("Length (m)", 8, 18, 12, 1, 0.5), O("Depth (m)", 6, 11, 8, 1, 0.5),
                    O("Wall height (m)", 2.6, 4.0, 3.0, 1, 0.1), O("Roof pitch (°)", 35, 55, 45, 0, 1),
                    O("Roof overhang (m)", 0.0, 0.8, 0.3, 1, 0.1), O("Garage length (m)", 0, 8, 5, 1, 0.5),
                    O("Breezeway (m)", 0, 4, 2, 1, 0.5), O("Chimney size (m)", 0.5, 1.5, 1.0, 1, 0.1) },
                Count = new OrgOption("Dormers", 0, 4, 2, 0, 1),
                BaseLabel = "Roofs (shingles)",
                SkinLabel = "Door canopy posts",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - White Composite",
                BaseMaterial = "Pelvatra - Charcoal Metal", MemberW = 0.15, MemberD = 0.15,
                About = "A Cape Cod: a compact one-and-a-half-storey cottage under a steep side-gabled roof with "
                      + "two gabled dormers, a big central chimney, a centred door with a window either side, and a "
                      + "small breezeway to a one-car garage."
            });

            /* ---------------- Ranch house ---------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.HouseRanch, Name = "Ranch house",
                Width = 24.0, Depth = 11.0, Height = 5.5,
                Opt = new OrgOption[] {
                    O("Length (m)", 16, 36, 24, 1, 0.5), O("Depth (m)", 8, 15, 11, 1, 0.5),
                    O("Wall height (m)", 2.6, 3.6, 2.9, 1, 0.1), O("Roof pitch (°)", 12, 30, 20, 0, 1),
                    O("Eave overhang (m)", 0.3, 1.5, 0.8, 1, 0.1), O("Garage width (m)", 0, 9, 7, 1, 0.5),
                    O("Garage projection (m)", 0, 6, 3, 1, 0.5), O("Patio depth (m)", 0, 5, 3, 1, 0.5) },
                Count = new OrgOption("Patio posts", 0, 8, 4, 0, 1),
                BaseLabel = "Roofs (shingles)",
                SkinLabel = "Patio posts",
                Material = "Pelvatra - Sandstone", SkinMaterial = "Pelvatra - Warm Timber",
                BaseMaterial = "Pelvatra - Charcoal Metal", MemberW = 0.2, MemberD = 0.2,
                About = "A long low single-storey ranch under a low hipped roof, an attached two-car garage at one "
                      + "end turned forward, a covered entry recess, a wide rear patio under the roof, and a brick "
                      + "chimney through the ridge."
            });

            /* ---------------- Modern farmhouse ---------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.HouseFarmhouse, Name = "Modern farmhouse",
                Width = 20.0, Depth = 12.0, Height = 10.0,
                Opt = new OrgOption[] {
                    O("Length (m)", 14, 30, 20, 1, 0.5), O("Depth (m)", 9, 16, 12, 1, 0.5),
                    O("Storey height (m)", 2.7, 3.6, 3.0, 1, 0.1), O("Roof pitch (°)", 35, 55, 45, 0, 1),
                    O("Roof overhang (m)", 0.1, 0.8, 0.3, 1, 0.1), O("Porch depth (m)", 0, 4, 2.4, 1, 0.1),
                    O("Garage barn (m)", 0, 10, 7, 1, 0.5), O("Link length (m)", 0, 5, 2.5, 1, 0.5) },
                Count = new OrgOption("Porch posts per side", 2, 8, 4, 0, 1),
                BaseLabel = "Roofs (standing-seam metal)",
                SkinLabel = "Porch posts and rails",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - Charcoal Metal",
                BaseMaterial = "Pelvatra - Charcoal Metal", MemberW = 0.15, MemberD = 0.15,
                About = "The modern farmhouse: crisp white gabled volumes with steep roofs in black metal, a tall "
                      + "two-storey main gable crossed by a lower wing, a wraparound porch on slender posts, and a "
                      + "detached-looking garage barn joined by a glazed link."
            });

            /* ---------------- Queen Anne Victorian ---------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.HouseVictorian, Name = "Queen Anne Victorian",
                Width = 15.0, Depth = 14.0, Height = 14.0,
                Opt = new OrgOption[] {
                    O("Width (m)", 11, 20, 15, 1, 0.5), O("Depth (m)", 10, 20, 14, 1, 0.5),
                    O("Storey height (m)", 2.8, 3.8, 3.2, 1, 0.1), O("Roof pitch (°)", 35, 60, 48, 0, 1),
                    O("Tower diameter (m)", 2.5, 6, 3.8, 1, 0.1), O("Tower cap height (m)", 2, 8, 4.5, 1, 0.1),
                    O("Porch depth (m)", 1.5, 3.5, 2.4, 1, 0.1), O("Front gable width (m)", 3, 9, 5.5, 1, 0.5) },
                Count = new OrgOption("Porch posts per side", 3, 9, 5, 0, 1),
                BaseLabel = "Roofs (slate)",
                SkinLabel = "Turned porch posts and balustrade",
                Material = "Pelvatra - Warm Timber", SkinMaterial = "Pelvatra - White Composite",
                BaseMaterial = "Pelvatra - Dark Steel", MemberW = 0.18, MemberD = 0.18,
                About = "A Queen Anne Victorian: an asymmetric two-and-a-half-storey house with a steep hipped roof, "
                      + "a tall round corner tower under a conical cap, a projecting front gable, a wraparound porch "
                      + "on turned posts, and a bay window on the side."
            });

            /* ---------------- Split-level ---------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.HouseSplitLevel, Name = "Split-level house",
                Width = 20.0, Depth = 11.0, Height = 7.5,
                Opt = new OrgOption[] {
                    O("Length (m)", 14, 28, 20, 1, 0.5), O("Depth (m)", 8, 14, 11, 1, 0.5),
                    O("Storey height (m)", 2.5, 3.2, 2.7, 1, 0.1), O("Roof pitch (°)", 15, 35, 24, 0, 1),
                    O("Eave overhang (m)", 0.3, 1.2, 0.6, 1, 0.1), O("Two-storey wing share (%)", 35, 60, 45, 0, 1),
                    O("Garage width (m)", 3, 8, 6, 1, 0.5), O("Entry roof depth (m)", 0, 3, 1.5, 1, 0.1) },
                Count = new OrgOption("Entry posts", 0, 4, 2, 0, 1),
                BaseLabel = "Roofs (shingles)",
                SkinLabel = "Entry posts",
                Material = "Pelvatra - Sandstone", SkinMaterial = "Pelvatra - Warm Timber",
                BaseMaterial = "Pelvatra - Charcoal Metal", MemberW = 0.15, MemberD = 0.15,
                About = "A 1960s split-level: a single-storey living wing under a low gable to one side, and a "
                      + "two-storey bedroom wing half a level up and half a level down to the other, the garage tucked "
                      + "under it, with a low entry roof between the two."
            });

            /* ---------------- Suburban two-storey ---------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.HouseSuburban, Name = "Suburban two-storey",
                Width = 18.0, Depth = 13.0, Height = 10.0,
                Opt = new OrgOption[] {
                    O("Length (m)", 13, 26, 18, 1, 0.5), O("Depth (m)", 10, 18, 13, 1, 0.5),
                    O("Storey height (m)", 2.7, 3.4, 2.9, 1, 0.1), O("Roof pitch (°)", 22, 45, 32, 0, 1),
                    O("Roof overhang (m)", 0.2, 1.0, 0.45, 1, 0.1), O("Garage width (m)", 5, 10, 7, 1, 0.5),
                    O("Garage projection (m)", 1, 7, 4, 1, 0.5), O("Rear deck depth (m)", 0, 5, 3, 1, 0.5) },
                Count = new OrgOption("Deck posts", 0, 6, 3, 0, 1),
                BaseLabel = "Roofs (shingles)",
                SkinLabel = "Stoop and deck posts",
                Material = "Pelvatra - Limestone", SkinMaterial = "Pelvatra - White Composite",
                BaseMaterial = "Pelvatra - Charcoal Metal", MemberW = 0.2, MemberD = 0.2,
                About = "The typical new suburban house: a two-storey hipped main block, a forward two-car garage "
                      + "under its own front gable, a two-storey entry gable with a tall window over the door, a "
                      + "covered stoop, and a rear covered deck."
            });

            /* ------------------- Modern flat-roof villa ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.VillaModern,
                Name = "Modern flat-roof villa",
                Width = 30.0, Depth = 18.0, Height = 7.6,
                Opt = new OrgOption[] {
                    O("Length (m)", 20, 50, 30, 1, 0.5), O("Depth (m)", 12, 28, 18, 1, 0.5),
                    O("Storey height (m)", 3.0, 4.5, 3.6, 1, 0.1),
                    O("Upper box offset (m)", 0, 12, 6, 1, 0.5), O("Cantilever (m)", 0, 8, 4, 1, 0.5),
                    O("Pool length (m)", 0, 30, 16, 1, 0.5), O("Pool width (m)", 2, 8, 4.5, 1, 0.5),
                    O("Roof slab overhang (m)", 0.0, 4.0, 1.8, 1, 0.1) },
                Count = new OrgOption("Slender columns under the cantilever", 0, 6, 2, 0, 1),
                BaseLabel = "Terraces and pool deck",
                SkinLabel = "Slender steel columns and the terrace rail",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - Charcoal Metal",
                BaseMaterial = "Pelvatra - Travertine", MemberW = 0.2, MemberD = 0.2,
                About = "A contemporary villa of two flat-roofed volumes: a long glazed living pavilion on the ground "
                      + "floor, a solid bedroom box slid across it above and cantilevered over the terrace, a thin "
                      + "floating roof slab, an infinity pool along the garden side and a water court at the entry."
            });

            /* ------------------- Cantilevered hillside villa ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.VillaCantilever,
                Name = "Cantilevered hillside villa",
                Width = 26.0, Depth = 16.0, Height = 10.5,
                Opt = new OrgOption[] {
                    O("Bar length (m)", 16, 40, 26, 1, 0.5), O("Bar depth (m)", 9, 20, 16, 1, 0.5),
                    O("Storey height (m)", 3.0, 4.5, 3.4, 1, 0.1),
                    O("Slide per floor (m)", 0, 10, 5, 1, 0.5), O("Turn per floor (°)", 0, 20, 7, 0, 1),
                    O("Glass front share (%)", 20, 100, 70, 0, 5),
                    O("Pool length (m)", 0, 20, 10, 1, 0.5), O("Deck overhang (m)", 0, 3, 1.2, 1, 0.1) },
                Count = new OrgOption("Storeys", 2, 4, 3, 0, 1),
                BaseLabel = "Decks and pool",
                SkinLabel = "Terrace rails and props",
                Material = "Pelvatra - Fair-faced Concrete", SkinMaterial = "Pelvatra - Charcoal Metal",
                BaseMaterial = "Pelvatra - Warm Timber", MemberW = 0.15, MemberD = 0.15,
                About = "A villa of three stacked bars that slide past each other on a slope: each floor is a long "
                      + "box turned a little and pushed out over the one below, the top one reaching far out over the "
                      + "view with a glass front, terraces on every roof left free, and a pool on the lowest deck."
            });

            /* ------------------- Mediterranean villa ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.VillaMediterranean,
                Name = "Mediterranean villa",
                Width = 28.0, Depth = 20.0, Height = 10.0,
                Opt = new OrgOption[] {
                    O("Length (m)", 18, 44, 28, 1, 0.5), O("Depth (m)", 13, 30, 20, 1, 0.5),
                    O("Storey height (m)", 3.0, 4.4, 3.5, 1, 0.1), O("Roof pitch (°)", 15, 30, 22, 0, 1),
                    O("Eave overhang (m)", 0.4, 1.5, 0.8, 1, 0.1),
                    O("Wing length (m)", 0, 14, 8, 1, 0.5), O("Tower size (m)", 0, 7, 4.5, 1, 0.5),
                    O("Pool length (m)", 0, 25, 14, 1, 0.5) },
                Count = new OrgOption("Loggia arches", 3, 9, 5, 0, 1),
                BaseLabel = "Roofs (clay tiles)",
                SkinLabel = "Loggia columns and pergola beams",
                Material = "Pelvatra - Sandstone", SkinMaterial = "Pelvatra - Limestone",
                BaseMaterial = "Pelvatra - Terracotta", MemberW = 0.4, MemberD = 0.4,
                About = "A Mediterranean villa in stucco under low hipped clay-tile roofs: a two-storey main body "
                      + "with a loggia of arches along the garden, two lower wings embracing an entry court with a "
                      + "fountain, a square belvedere tower rising a storey higher, and a long pool on the terrace axis."
            });

            /* ------------------- Courtyard villa ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.VillaCourtyard,
                Name = "Courtyard villa",
                Width = 32.0, Depth = 26.0, Height = 7.6,
                Opt = new OrgOption[] {
                    O("Length (m)", 22, 50, 32, 1, 0.5), O("Depth (m)", 18, 40, 26, 1, 0.5),
                    O("Storey height (m)", 3.0, 4.5, 3.6, 1, 0.1),
                    O("Wing depth (m)", 5, 10, 7, 1, 0.5), O("Gallery width (m)", 1.5, 4, 2.5, 1, 0.1),
                    O("Reflecting pool length (m)", 0, 20, 10, 1, 0.5), O("Portal width (m)", 2, 8, 4, 1, 0.5),
                    O("Two-storey block size (m)", 6, 16, 10, 1, 0.5) },
                Count = new OrgOption("Gallery columns per side", 3, 12, 6, 0, 1),
                BaseLabel = "Court garden and reflecting pool",
                SkinLabel = "Gallery columns",
                Material = "Pelvatra - Limestone", SkinMaterial = "Pelvatra - Charcoal Metal",
                BaseMaterial = "Pelvatra - Grass", MemberW = 0.2, MemberD = 0.2,
                About = "An inward-looking villa: single-storey wings ring a planted central court with a reflecting "
                      + "pool, a taller two-storey family block anchors one corner, the street face is a blank stone "
                      + "wall with one deep entry portal, and a thin roof slab floats over the court-side gallery on "
                      + "slender columns."
            });

            /* ------------------- Glass pavilion villa ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.VillaGlassPavilion,
                Name = "Glass pavilion villa",
                Width = 34.0, Depth = 18.0, Height = 4.6,
                Opt = new OrgOption[] {
                    O("Roof length (m)", 20, 50, 34, 1, 0.5), O("Roof depth (m)", 10, 26, 18, 1, 0.5),
                    O("Clear height (m)", 3, 5, 3.6, 1, 0.1),
                    O("Roof overhang (m)", 1, 5, 2.5, 1, 0.1), O("Core length (m)", 4, 16, 9, 1, 0.5),
                    O("Podium height (m)", 0, 1.5, 0.6, 1, 0.1), O("Pool length (m)", 0, 30, 18, 1, 0.5),
                    O("Deck depth (m)", 0, 8, 4, 1, 0.5) },
                Count = new OrgOption("Columns per long side", 3, 10, 5, 0, 1),
                BaseLabel = "Podium, deck and pool",
                SkinLabel = "Slim steel columns",
                Material = "Pelvatra - Glass", SkinMaterial = "Pelvatra - Charcoal Metal",
                BaseMaterial = "Pelvatra - Travertine", MemberW = 0.18, MemberD = 0.18,
                About = "A single-storey glass pavilion in the manner of the great modern houses: a thin flat roof "
                      + "plane carried on slim steel columns set back from the glass, a solid stone service core "
                      + "inside, the whole raised a step on a travertine podium, with a long pool and a timber deck "
                      + "pulled out along the long side."
            });

            /* ------------------- Terraced hillside villa ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.VillaHillside,
                Name = "Terraced hillside villa",
                Width = 28.0, Depth = 24.0, Height = 11.0,
                Opt = new OrgOption[] {
                    O("Length (m)", 18, 44, 28, 1, 0.5), O("Floor depth (m)", 8, 16, 11, 1, 0.5),
                    O("Storey height (m)", 3.0, 4.5, 3.5, 1, 0.1),
                    O("Setback per terrace (m)", 3, 12, 6, 1, 0.5), O("Roof slab overhang (m)", 0, 3, 1.2, 1, 0.1),
                    O("Pool length (m)", 0, 25, 12, 1, 0.5), O("Side walls (m)", 0, 3, 0.6, 1, 0.1),
                    O("Glass share (%)", 30, 100, 80, 0, 5) },
                Count = new OrgOption("Terraces", 2, 5, 3, 0, 1),
                BaseLabel = "Roof gardens and pool",
                SkinLabel = "Terrace rails",
                Material = "Pelvatra - Limestone", SkinMaterial = "Pelvatra - Charcoal Metal",
                BaseMaterial = "Pelvatra - Grass", MemberW = 0.12, MemberD = 0.12,
                About = "A villa stepping down a hillside: three terraces, each a flat-roofed floor set back behind "
                      + "the one below so every roof is the garden of the floor above, stone retaining walls between "
                      + "them, a glass front to each level, and a pool on the lowest terrace."
            });

            /* ------------------- Tropical pavilion villa ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.VillaTropical,
                Name = "Tropical pavilion villa",
                Width = 36.0, Depth = 26.0, Height = 9.0,
                Opt = new OrgOption[] {
                    O("Site length (m)", 24, 56, 36, 1, 0.5), O("Site depth (m)", 16, 40, 26, 1, 0.5),
                    O("Storey height (m)", 3.0, 4.6, 3.6, 1, 0.1), O("Roof pitch (°)", 30, 50, 40, 0, 1),
                    O("Eave overhang (m)", 1, 3, 1.8, 1, 0.1),
                    O("Main pavilion (m)", 10, 20, 14, 1, 0.5), O("Bedroom pavilion (m)", 6, 12, 8, 1, 0.5),
                    O("Pool width (m)", 3, 10, 5, 1, 0.5) },
                Count = new OrgOption("Posts per pavilion side", 2, 6, 3, 0, 1),
                BaseLabel = "Roofs (thatch / shingle)",
                SkinLabel = "Timber posts",
                Material = "Pelvatra - Warm Timber", SkinMaterial = "Pelvatra - Warm Timber",
                BaseMaterial = "Pelvatra - Dark Steel", MemberW = 0.3, MemberD = 0.3,
                About = "A tropical resort villa: separate pavilions under big steep hipped roofs with wide eaves, "
                      + "open-sided on timber posts, set around a long pool with a deck; a two-storey main pavilion, "
                      + "two bedroom pavilions and a floating dining pavilion in the pool."
            });

            /* ------------------- Desert courtyard villa ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.VillaDesert,
                Name = "Desert courtyard villa",
                Width = 34.0, Depth = 24.0, Height = 8.0,
                Opt = new OrgOption[] {
                    O("Length (m)", 24, 50, 34, 1, 0.5), O("Depth (m)", 16, 36, 24, 1, 0.5),
                    O("Wall height (m)", 3.0, 4.6, 3.6, 1, 0.1), O("Wall thickness (m)", 0.4, 1.2, 0.7, 1, 0.1),
                    O("Court size (m)", 6, 16, 10, 1, 0.5), O("Canopy height (m)", 3.5, 6, 4.4, 1, 0.1),
                    O("Tower room height (m)", 0, 10, 7, 1, 0.5), O("Pool length (m)", 0, 25, 12, 1, 0.5) },
                Count = new OrgOption("Canopy columns per side", 2, 8, 4, 0, 1),
                BaseLabel = "Paved court and pool",
                SkinLabel = "Canopy columns and slats",
                Material = "Pelvatra - Sandstone", SkinMaterial = "Pelvatra - Corten Steel",
                BaseMaterial = "Pelvatra - Sand", MemberW = 0.3, MemberD = 0.3,
                About = "A desert villa of low rammed-earth volumes: thick walls, deep shaded recesses, a shaded "
                      + "central court under a slatted canopy on columns, a long low living bar with a glass wall to "
                      + "a pool, a taller tower room catching the breeze, and a sheltered entry forecourt."
            });

            /* ------------------- Classical palace with wings ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.PalaceClassical,
                Name = "Classical palace with wings",
                Width = 120.0, Depth = 70.0, Height = 24.0,
                Opt = new OrgOption[] {
                    O("Length (m)", 70, 200, 120, 0, 1), O("Depth (m)", 40, 120, 70, 0, 1),
                    O("Storey height (m)", 4, 7, 5.5, 1, 0.1), O("Wing depth (m)", 10, 24, 15, 1, 0.5),
                    O("Roof pitch (°)", 20, 45, 30, 0, 1), O("Dome diameter (m)", 0, 30, 16, 1, 0.5),
                    O("Portico columns", 4, 10, 6, 0, 2), O("Pavilion extra height (m)", 0, 8, 3, 1, 0.5) },
                Count = new OrgOption("Balustrade posts per bay", 1, 4, 2, 0, 1),
                BaseLabel = "Roofs (slate) and the dome",
                SkinLabel = "Columns, pilasters and balustrades",
                Material = "Pelvatra - Limestone", SkinMaterial = "Pelvatra - White Marble",
                BaseMaterial = "Pelvatra - Dark Steel", MemberW = 0.9, MemberD = 0.9,
                About = "A classical palace: a central corps de logis of three storeys with a projecting portico of "
                      + "columns under a pediment, a shallow dome over the centre, two long wings running forward to "
                      + "frame a cour d'honneur, pavilions at the wing ends under taller hipped roofs, a balustrade "
                      + "along every cornice, and a grand stair to the court."
            });

            /* ------------------- Château with towers ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.PalaceChateau,
                Name = "Château with towers",
                Width = 90.0, Depth = 22.0, Height = 26.0,
                Opt = new OrgOption[] {
                    O("Length (m)", 50, 160, 90, 0, 1), O("Depth (m)", 14, 40, 22, 1, 0.5),
                    O("Storey height (m)", 4, 7, 5, 1, 0.1), O("Roof pitch (°)", 40, 65, 50, 0, 1),
                    O("Tower diameter (m)", 5, 14, 8, 1, 0.5), O("Tower cap height (m)", 6, 20, 12, 1, 0.5),
                    O("Central pavilion width (m)", 10, 30, 18, 1, 0.5), O("Forecourt wing length (m)", 0, 40, 22, 1, 0.5) },
                Count = new OrgOption("Dormers per side", 0, 12, 6, 0, 1),
                BaseLabel = "Roofs (slate) and tower caps",
                SkinLabel = "Chimneys, finials and the forecourt balustrade",
                Material = "Pelvatra - Limestone", SkinMaterial = "Pelvatra - Limestone",
                BaseMaterial = "Pelvatra - Dark Steel", MemberW = 0.8, MemberD = 0.8,
                About = "A French château: a long main body of two storeys under a steep slate roof with dormers, "
                      + "round towers under tall conical caps at every corner, a taller central pavilion with a "
                      + "mansard roof and a lantern, a forecourt closed by low wings, and a moat terrace all round."
            });

            /* ------------------- Baroque domed palace ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.PalaceBaroqueDome,
                Name = "Baroque domed palace",
                Width = 110.0, Depth = 60.0, Height = 48.0,
                Opt = new OrgOption[] {
                    O("Length (m)", 60, 180, 110, 0, 1), O("Depth (m)", 30, 100, 60, 0, 1),
                    O("Storey height (m)", 5, 9, 7, 1, 0.1), O("Dome diameter (m)", 14, 40, 26, 1, 0.5),
                    O("Drum height (m)", 4, 16, 9, 1, 0.5), O("End domes diameter (m)", 0, 20, 10, 1, 0.5),
                    O("Colonnade length (m)", 0, 60, 30, 1, 0.5), O("Roof pitch (°)", 15, 40, 25, 0, 1) },
                Count = new OrgOption("Drum columns", 8, 32, 16, 0, 1),
                BaseLabel = "Roofs and domes (copper)",
                SkinLabel = "Drum columns, pilasters and the colonnade",
                Material = "Pelvatra - Travertine", SkinMaterial = "Pelvatra - White Marble",
                BaseMaterial = "Pelvatra - Copper Patina", MemberW = 1.0, MemberD = 1.0,
                About = "A Baroque palace around a great dome: a two-storey body with a giant order of pilasters, a "
                      + "central pavilion carrying a tall drum ringed by columns and a ribbed dome with a lantern, two "
                      + "smaller domes over the end pavilions, a colonnaded forecourt, and a cascade of steps to a "
                      + "formal garden."
            });

            /* ------------------- Arabian palace with domes ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.PalaceArab,
                Name = "Arabian palace with domes",
                Width = 100.0, Depth = 70.0, Height = 30.0,
                Opt = new OrgOption[] {
                    O("Length (m)", 60, 170, 100, 0, 1), O("Depth (m)", 40, 120, 70, 0, 1),
                    O("Storey height (m)", 4, 7, 5, 1, 0.1), O("Main dome diameter (m)", 10, 36, 22, 1, 0.5),
                    O("Drum height (m)", 2, 12, 6, 1, 0.5), O("Minaret height (m)", 0, 60, 34, 1, 0.5),
                    O("Iwan gate height (m)", 8, 30, 18, 1, 0.5), O("Arcade bay (m)", 3, 7, 4.5, 1, 0.1) },
                Count = new OrgOption("Side domes per wing", 0, 5, 2, 0, 1),
                BaseLabel = "Domes (gold) and the courtyard garden",
                SkinLabel = "Arcade columns and the parapet",
                Material = "Pelvatra - White Marble", SkinMaterial = "Pelvatra - Brass",
                BaseMaterial = "Pelvatra - Brass", MemberW = 0.6, MemberD = 0.6,
                About = "An Arabian palace: a great central hall under an onion dome on a drum, flanked by smaller "
                      + "domes, arcaded galleries of pointed arches around a wide courtyard with a fountain, four "
                      + "slender minaret towers at the corners, a monumental iwan gate on the axis and crenellated "
                      + "parapets throughout."
            });

            /* ------------------- Mughal palace ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.PalaceMughal,
                Name = "Mughal palace",
                Width = 90.0, Depth = 60.0, Height = 34.0,
                Opt = new OrgOption[] {
                    O("Block size (m)", 40, 100, 58, 0, 1), O("Plinth size (m)", 60, 160, 90, 0, 1),
                    O("Plinth height (m)", 2, 10, 6, 1, 0.5), O("Block height (m)", 14, 40, 22, 1, 0.5),
                    O("Dome diameter (m)", 10, 36, 20, 1, 0.5), O("Drum height (m)", 3, 12, 6, 1, 0.5),
                    O("Minaret height (m)", 0, 60, 36, 1, 0.5), O("Reflecting pool length (m)", 0, 120, 60, 0, 1) },
                Count = new OrgOption("Chhatri kiosks", 0, 4, 4, 0, 1),
                BaseLabel = "Domes (white marble) and the garden",
                SkinLabel = "Chhatri columns and the parapet",
                Material = "Pelvatra - White Marble", SkinMaterial = "Pelvatra - White Marble",
                BaseMaterial = "Pelvatra - White Marble", MemberW = 0.6, MemberD = 0.6,
                About = "A Mughal palace in the manner of the great tombs: a tall square plinth, a chamfered central "
                      + "block with a huge pointed iwan on each face, a bulbous dome on a high drum, four domed "
                      + "chhatri kiosks at the corners, four minarets at the plinth corners, and a long reflecting "
                      + "pool on the axis."
            });

            /* ------------------- Modern Gulf palace ------------------- */
            add(new OrgSpec
            {
                Kind = WorldOrganic.PalaceGulfModern,
                Name = "Modern Gulf palace",
                Width = 140.0, Depth = 90.0, Height = 26.0,
                Opt = new OrgOption[] {
                    O("Length (m)", 90, 240, 140, 0, 1), O("Depth (m)", 50, 150, 90, 0, 1),
                    O("Storey height (m)", 5, 9, 6.5, 1, 0.1), O("Majlis hall size (m)", 20, 60, 34, 1, 0.5),
                    O("Dome rise (m)", 0, 18, 8, 1, 0.5), O("Colonnade depth (m)", 3, 9, 5, 1, 0.5),
                    O("Porte-cochère depth (m)", 0, 30, 16, 1, 0.5), O("Wing length (m)", 20, 100, 50, 0, 1) },
                Count = new OrgOption("Colonnade bay (m)", 3, 8, 5, 0, 1),
                BaseLabel = "Dome (gold) and forecourt pools",
                SkinLabel = "Colonnade columns",
                Material = "Pelvatra - Limestone", SkinMaterial = "Pelvatra - White Marble",
                BaseMaterial = "Pelvatra - Brass", MemberW = 1.0, MemberD = 1.0,
                About = "A contemporary royal palace: a vast symmetrical composition of low stone pavilions around a "
                      + "central majlis hall under a shallow dome, deep colonnades on every face against the sun, a "
                      + "monumental porte-cochère on the axis, two long guest wings, reflecting pools in the forecourt "
                      + "and palm courts between the wings."
            });
        }
    }
}
