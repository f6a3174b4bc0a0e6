/*
 * Holds the fixed lookup data of the mass-form model as static fields on a partial class. The
 * public arrays supply labels for choice lists: where an added part goes, crown skins, panel
 * cells, podiums and tube layouts, plus a facade pattern list with a label array in the same
 * order. The private arrays are pools of material names. The private hash sets mark items as
 * retired, dropped or repeated: world-organic forms, tower style groups, mullion patterns, and
 * full catalog entry names. The catalog keys follow a "Category — group · item · height" shape. A
 * set of strings matches only an exact, case-sensitive, character-for-character name, so a key
 * that differs by a dash, a dot, a space or a height will not match.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    public static partial class MassFormModel
    {
        /// <summary>
        /// Twenty-one WorldOrganic values marked retired. A HashSet makes a membership test a
        /// constant-time lookup and holds each value once. A repeated value in the initializer is
        /// silently ignored, because the collection initializer calls Add and Add returns false for
        /// an existing member. The set is private, so it can only be read inside this partial
        /// class. Adding a retired form means adding its enum value here. Removing a value here is
        /// enough to stop it being flagged.
        /// </summary>
        static readonly HashSet<WorldOrganic> Retired = new HashSet<WorldOrganic>
            { WorldOrganic.StadiumArena, WorldOrganic.TheSphere, WorldOrganic.EdenProject, WorldOrganic.JewelChangi,
              WorldOrganic.LouvreAbuDhabi, WorldOrganic.LotusTemple, WorldOrganic.OnionPavilion, WorldOrganic.RadialPetalHall,
              WorldOrganic.TrefoilShell, WorldOrganic.LayeredCluster, WorldOrganic.DuneShells,
              WorldOrganic.StudioShells, WorldOrganic.StudioPetals, WorldOrganic.StudioWaves, WorldOrganic.StudioLanterns,
              WorldOrganic.StudioTerraces, WorldOrganic.StudioSpiral, WorldOrganic.StudioRing, WorldOrganic.StudioDunes,
              WorldOrganic.StudioGateway, WorldOrganic.StudioCanyon };

        // Where to put an added part relative to the host (the "Add and ..." commands).
        public static readonly string[] AddPlaceNames =
            { "On top of it", "Next to it", "Underneath it (it stands on the new shape)" };

        /// <summary>
        /// Seven crown skin labels, read by position. Index 0 is the bare option with no skin, and
        /// index 1 reuses the tower's own skin. Indexes 2 to 6 name specific treatments: mullions,
        /// panels with openings, fins, bands, and fins with bands. Any code that turns a chosen
        /// index back into a skin depends on this order. Inserting or reordering a label therefore
        /// shifts the meaning of every later index.
        /// </summary>
        public static readonly string[] CrownSkinNames =
            { "Bare (no skin)", "Same as the tower", "Mullions (pattern)", "Panels with openings",
              "Vertical fins", "Horizontal bands", "Fins and bands" };

        /// <summary>
        /// The facade patterns offered, in display order: 25 PatternType values. Each value lines
        /// up by index with the label at the same position in FacadePatternNames. For example,
        /// index 0 is GradientHorizontal, labelled "Gradient around", and index 15 is WorldMap,
        /// labelled "Geographic outlines (coasts, borders)". Adding, removing or moving an entry
        /// here needs the same change at the same index there. Otherwise the two arrays fall out of
        /// step, and a label would describe a different pattern.
        /// </summary>
        public static readonly PatternType[] FacadePatterns =
        {
            PatternType.GradientHorizontal, PatternType.Diagonal, PatternType.Radial, PatternType.Ripple,
            PatternType.Wave, PatternType.Spiral, PatternType.Sunburst, PatternType.StripesHorizontal, PatternType.StripesVertical,
            PatternType.DiamondRadial, PatternType.FadeCenter, PatternType.FadeTopLeft, PatternType.FadeTopRight,
            PatternType.FadeBottomLeft, PatternType.FadeBottomRight, PatternType.WorldMap,
            PatternType.AttractorBand, PatternType.DiagonalBand, PatternType.Concentric, PatternType.Cellular,
            PatternType.Interference, PatternType.Chevron, PatternType.Contours, PatternType.Hexagons, PatternType.Peaks
        };
        /// <summary>
        /// Display labels for FacadePatterns, also 25 entries and kept in the same order. The
        /// wording does not always echo the enum name. DiamondRadial is shown as "Diamond",
        /// Hexagons as "Honeycomb field", Peaks as "Several peaks", and GradientHorizontal as
        /// "Gradient around". The position, not the text, is what ties a label to its pattern.
        /// Renaming a label is harmless, but reordering one is not. A label found by its index i
        /// should be read together with FacadePatterns[i].
        /// </summary>
        public static readonly string[] FacadePatternNames =
        {
            "Gradient around", "Diagonal", "Radial", "Ripple", "Wave", "Spiral", "Sunburst", "Stripes - horizontal",
            "Stripes - vertical", "Diamond", "Fade from centre", "Fade from top-left", "Fade from top-right",
            "Fade from bottom-left", "Fade from bottom-right", "Geographic outlines (coasts, borders)",
            "Attractor + diagonal band", "Diagonal band", "Concentric squares", "Cells (scattered points)",
            "Interference (two sources)", "Chevron stripes", "Contour lines (terrain)", "Honeycomb field", "Several peaks"
        };
        /// <summary>
        /// Two panel layouts, read by position: index 0 is a regular grid of panels and index 1 is
        /// organic cells. A choice outside 0–1 has no label here.
        /// </summary>
        public static readonly string[] PanelCellNames = { "Grid of panels", "Organic cells (bone skin)" };
        // A mix of finishes — mostly glazing with a few opaque panels.
        static readonly string[] Glassy = { "Pelvatra - Glass", "Pelvatra - Glass", "Pelvatra - Glass", "Pelvatra - Champagne Aluminium",
                                            "Pelvatra - White Composite", "Pelvatra - Stainless Steel", "Pelvatra - Charcoal Metal" };
        /// <summary>
        /// Five distinct material names for skin parts. Unlike Glassy above, no name repeats, so
        /// each finish is one entry of five in the pool. In Glassy, the glass name appears three
        /// times, so it fills 3 of 7 entries there. The strings are used as plain names, so each
        /// one only works if something with exactly that name, including the prefix and spacing, is
        /// found where it is looked up.
        /// </summary>
        static readonly string[] SkinMats = { "Pelvatra - Champagne Aluminium", "Pelvatra - White Composite",
                                              "Pelvatra - Charcoal Metal", "Pelvatra - Stainless Steel", "Pelvatra - Warm Timber" };

        // Earlier-generation tower styles retired from the list.
        static readonly HashSet<string> Dropped = new HashSet<string>
            { "Waisted towers", "Vase and flared towers", "Petal and fluted towers",
              "Leaning and bending towers", "Fluid towers", "Pebble towers", "Iconic-inspired towers" };

        // Retired mullion patterns.
        static readonly HashSet<MullionPattern> OddPatterns = new HashSet<MullionPattern>
            { MullionPattern.Voronoi, MullionPattern.Phyllotaxis, MullionPattern.FishScale, MullionPattern.WaveRibs,
              MullionPattern.Spiral, MullionPattern.Brick, MullionPattern.Herringbone, MullionPattern.IslamicStar,
              MullionPattern.RadialStar, MullionPattern.Schwedler, MullionPattern.Kiewitt, MullionPattern.Geodesic };
        // A podium under the tower: none, the tower's own profile, or one of the plain podium shapes.
        public static readonly string[] PodiumNames =
        {
            "No podium",
            "Podium in the tower's shape",
            "Rectangular podium",
            "Rounded podium",
            "Circular podium",
            "Elliptical podium",
            "Triangular podium",
            "Hexagonal podium",
            "Octagonal podium",
            "L-shaped podium",
            "U-shaped podium (court in front)",
            "T-shaped podium",
            "Cross podium",
            "Courtyard podium (ring)",
            "Crescent podium",
            "Wavy podium",
            "Trapezoid podium",
            "Star podium",
            "Organic podium"
        };
        /// <summary>
        /// Four layouts for a bundled-tube tower, read by position. Index 0 is the fixed nine-tube
        /// layout with four heights. Indexes 1 to 3 set the heights in other ways: as a spiral, as
        /// a pyramid with the centre highest, or at random. As with the other label arrays in this
        /// class, the array fixes only the order and the wording. Any code that maps a chosen index
        /// to a layout relies on these four positions staying where they are.
        /// </summary>
        public static readonly string[] TubeNames = { "Chicago classic (9 tubes, 4 heights)", "Spiral of heights", "Pyramid (centre highest)", "Random heights" };

        // Catalog entries dropped after the quality review.
        static readonly HashSet<string> Rejected = new HashSet<string>
        {
            "Organic — Form studio: shells, petals, waves, dunes · Stacked terraces · Height ↓ · Variation ↑ · 8 parts",
            "Organic — World icons (inspired) · Lotus petal hall · Openness of the petals ↑ · Petal thickness ↑",
            "Organic — World icons (inspired) · Lotus petal hall · Petal thickness ↑ · Petal width ↑",
            "Organic — World icons (inspired) · Lotus petal hall · Petal width ↓ · Rings of petals ↑ · 11 petals in each ring",
            "Organic — World icons (inspired) · Lotus petal hall · Rings of petals ↓ · Openness of the petals ↑",
            "Organic — World icons (inspired) · Lotus petal hall · Openness of the petals ↑ · Petal width ↓",
            "Organic — World icons (inspired) · Lotus petal hall · Petal thickness ↑ · Rings of petals ↓ · 7 petals in each ring",
            "Organic — World icons (inspired) · Lotus petal hall · Petal width ↓ · Openness of the petals ↓",
            "Organic — World icons (inspired) · Lotus petal hall · Rings of petals ↓ · Petal thickness ↓",
            "Organic — World icons (inspired) · Lotus petal hall · Openness of the petals ↑ · Rings of petals ↑ · 11 petals in each ring",
            "Organic — World icons (inspired) · Lotus petal hall · Petal thickness ↑ · Openness of the petals ↑",
            "Organic — World icons (inspired) · Lotus petal hall · Petal width ↓ · Petal thickness ↑",
            "Organic — World icons (inspired) · Lotus petal hall · Rings of petals ↓ · Petal width ↑ · 7 petals in each ring",
            "Organic — World icons (inspired) · Lotus petal hall · Petal thickness ↑ · Rings of petals ↓",
            "Organic — World icons (inspired) · Lotus petal hall · Petal width ↓ · Openness of the petals ↓ · 11 petals in each ring",
            "Organic — World icons (inspired) · Lotus petal hall · Petal thickness ↑ · Petal width ↑ · 7 petals in each ring",
            "Organic — World icons (inspired) · Lotus petal hall · Petal width ↓ · Rings of petals ↑",
            "Towers — Supertall studies · Lattice broadcast tower · 634 m",
            "Towers — Twisting towers · Twist and taper · 185 m",
            "Towers — Organic · Pebbles & clouds · Stacked pebbles · 208 m",
            "Towers — Organic · Pebbles & clouds · Balanced stones · 160 m",
            "Towers — Organic · Pebbles & clouds · Offset stones · 155 m",
            "Towers — Organic · Pebbles & clouds · Bubble tower · 112 m",
            "Towers — Organic · Pebbles & clouds · Drifting clouds · 148 m",
            "Towers — Organic · Pebbles & clouds · Cairn tower · 103 m",
            "Towers — Organic · Pebbles & clouds · Pebble column · 186 m",
            "Towers — Organic · Pebbles & clouds · Stacked pebbles · 144 m",
            "Towers — Organic · Pebbles & clouds · Balanced stones · 98 m",
            "Towers — Organic · Pebbles & clouds · Offset stones · 90 m",
            "Towers — Organic · Pebbles & clouds · Bubble tower · 175 m",
            "Towers — Organic · Pebbles & clouds · Drifting clouds · 212 m",
            "Towers — Organic · Pebbles & clouds · Cairn tower · 169 m",
            "Towers — Organic · Pebbles & clouds · Pebble column · 122 m",
            "Towers — Organic · Pebbles & clouds · Stacked pebbles · 207 m",
            "Towers — Organic · Pebbles & clouds · Balanced stones · 163 m",
            "Towers — Organic · Pebbles & clouds · Cloud stack · 118 m",
            "Towers — Organic · Pebbles & clouds · Offset stones · 156 m",
            "Towers — Organic · Pebbles & clouds · Bubble tower · 108 m",
            "Towers — Organic · Pebbles & clouds · Drifting clouds 2 · 148 m",
            "Towers — Organic · Pebbles & clouds · Stacked pebbles 2 · 144 m",
            "Towers — Organic · Pebbles & clouds · Balanced stones · 96 m",
            "Towers — Organic · Pebbles & clouds · Cloud stack · 181 m",
            "Towers — Organic · Pebbles & clouds · Offset stones · 91 m",
            "Towers — Organic · Pebbles & clouds · Bubble tower · 176 m",
            "Towers — Organic · Pebbles & clouds · Cairn tower · 168 m",
            "Towers — Organic · Pebbles & clouds · Pebble column · 123 m",
            "Towers — Organic · Pebbles & clouds · Stacked pebbles 2 · 207 m",
            "Towers — Organic · Pebbles & clouds · Balanced stones · 162 m",
            "Towers — Organic · Pebbles & clouds · Cloud stack 2 · 115 m",
            "Towers — Organic · Pebbles & clouds · Bubble tower · 110 m",
            "Towers — Organic · Pebbles & clouds · Drifting clouds 3 · 148 m",
            "Towers — Organic · Pebbles & clouds · Cairn tower 2 · 105 m",
            "Towers — Organic · Pebbles & clouds · Pebble column 2 · 187 m",
            "Towers — Organic · Leaf, crescent & kidney towers · Bending leaf · 152 m",
            "Towers — Organic · Leaf, crescent & kidney towers · Three-lobe bloom · 144 m",
            "Towers — Organic · Leaf, crescent & kidney towers · Crescent tower · 137 m",
            "Towers — Organic · Leaf, crescent & kidney towers · Bending leaf · 155 m",
            "Towers — Organic · Leaf, crescent & kidney towers · Three-lobe bloom 2 · 144 m",
            "Towers — Organic · Leaf, crescent & kidney towers · Crescent tower 2 · 137 m",
            "Towers — Organic · Leaf, crescent & kidney towers · Bending leaf 2 · 152 m",
            "Towers — Organic · Leaf, crescent & kidney towers · Three-lobe bloom 3 · 144 m",
            "Towers — Organic · Leaning & bending sails · Sail tower · 164 m",
            "Towers — Organic · Leaning & bending sails · Leaning leaf · 210 m",
            "Towers — Organic · Leaning & bending sails · Wind sail · 148 m",
            "Towers — Organic · Leaning & bending sails · Wind sail · 227 m",
            "Towers — Organic · Leaning & bending sails · Sail tower · 163 m",
            "Towers — Organic · Leaning & bending sails · Leaning leaf · 211 m",
            "Towers — Organic · Leaning & bending sails · Wind sail 2 · 148 m",
            "Towers — Organic · Leaning & bending sails · Sail tower · 165 m",
            "Towers — Organic · Leaning & bending sails · Leaning leaf · 212 m",
            "Towers — Organic · Leaning & bending sails · Wind sail 3 · 148 m",
            "Towers — Organic · Sculpted landmarks · Dune shell tower · 133 m",
            "Towers — Organic · Sculpted landmarks · Swirl ribbon tower · 84 m",
            "Towers — Organic · Sculpted landmarks · Fused pods tower · 125 m",
            "Towers — Organic · Sculpted landmarks · Wave tower · 168 m",
            "Towers — Organic · Sculpted landmarks · Lotus petal tower · 119 m",
            "Towers — Organic · Sculpted landmarks · Swirl ribbon tower · 158 m",
            "Towers — Organic · Sculpted landmarks · Crystal tower · 152 m",
            "Towers — Organic · Sculpted landmarks · Wave tower · 103 m",
            "Towers — Organic · Sculpted landmarks · Lotus petal tower · 194 m",
            "Towers — Organic · Sculpted landmarks · Dune shell tower · 144 m",
            "Towers — Organic · Sculpted landmarks · Swirl ribbon tower · 98 m",
            "Towers — Organic · Sculpted landmarks · Crystal tower · 90 m",
            "Towers — Organic · Sculpted landmarks · Lotus petal tower · 133 m",
            "Towers — Organic · Sculpted landmarks · Dune shell tower · 83 m",
            "Towers — Organic · Sculpted landmarks · Swirl ribbon tower · 174 m",
            "Towers — Organic · Sculpted landmarks · Crystal tower · 167 m",
            "Towers — Organic · Sculpted landmarks · Wave tower · 117 m",
            "Towers — Organic · Sculpted landmarks · Lotus petal tower · 211 m",
            "Towers — Organic · Sculpted landmarks · Swirl ribbon tower · 112 m",
            "Towers — Organic · Sculpted landmarks · Crystal tower · 104 m",
            "Towers — Organic · Sculpted landmarks · Lotus petal tower · 148 m",
            "Towers — Organic · Sculpted landmarks · Swirl ribbon tower · 189 m",
            "Towers — Organic · Sculpted landmarks · Fused pods tower · 91 m",
            "Towers — Organic · Sculpted landmarks · Lotus petal tower · 84 m",
            "Towers — Organic · Sculpted landmarks · Swirl ribbon tower · 123 m",
            "Towers — Organic · Sculpted landmarks · Crystal tower · 119 m",
            "Towers — Organic · Sculpted landmarks · Lotus petal tower · 159 m",
            "Towers — Organic · Sculpted landmarks · Dune shell tower · 110 m",
            "Towers — Organic · Twisting towers with ribbons · Ribboned spire · 209 m",
            "Towers — Organic · Twisting towers with ribbons · Ribboned spire · 208 m",
            "Towers — Organic · Twisting towers with ribbons · Ribboned spire 2 · 209 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Folded-plate pavilion · 18 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Stepped-fin station · 32 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Sail cluster · 68 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Folded-plate pavilion · 14 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Stepped-fin station 2 · 32 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Sail cluster · 54 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Folded-plate pavilion 2 · 14 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Stepped-fin station · 36 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Sail cluster · 59 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Folded-plate pavilion 2 · 18 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Stepped-fin station · 27 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Sail cluster · 63 m",
            "Organic — Low-rise landmarks: wings, sails & shells · X-wing building 2 · 27 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Folded-plate pavilion 3 · 18 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Stepped-fin station 3 · 32 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Sail cluster · 50 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Swept-roof museum · 14 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Folded-plate pavilion · 36 m",
            "Organic — Low-rise landmarks: wings, sails & shells · Stepped-fin station · 54 m",
            "Organic — Landmark free-forms · Lotus petal hall",
            "Organic — Landmark free-forms · Lotus petal hall · taller",
            "Organic — Landmark free-forms · Lotus petal hall · broader",
            "Organic — Landmark free-forms · Lotus petal hall · compact",
            "Organic — Landmark free-forms · Lattice dome over a village",
            "Organic — Landmark free-forms · Lattice dome over a village · taller",
            "Organic — Landmark free-forms · Lattice dome over a village · broader",
            "Organic — Landmark free-forms · Lattice dome over a village · compact",
            "Organic — Landmark free-forms · Dune shells",
            "Organic — Landmark free-forms · Dune shells · taller",
            "Organic — Landmark free-forms · Dune shells · compact",
            "Towers — Organic · Landmark towers · Exoskeleton tower",
            "Towers — Organic · Landmark towers · Exoskeleton tower · taller",
            "Towers — Organic · Landmark towers · Exoskeleton tower · compact",
            "Organic — Landmark free-forms · Petal · Onion petal pavilion",
            "Organic — Landmark free-forms · Petal · Onion petal pavilion · taller",
            "Organic — Landmark free-forms · Petal · Onion petal pavilion · compact",
            "Organic — Landmark free-forms · Sculptural pavilion · Rippled trefoil shell",
            "Organic — Landmark free-forms · Arena",
            "Organic — Landmark free-forms · Arena · compact",
            "Boxes — L, U & cross plans · Plus-plan tower · 104 m",
            "Boxes — L, U & cross plans · Plus-plan tower · 90 m",
            "Boxes — L, U & cross plans · Cross-plan tower · 112 m",
            "Boxes — Sky voids & floating blocks · Sky void tower · 95 m",
            "Boxes — Sky voids & floating blocks · Floating blocks · 93 m",
            "Boxes — Sky voids & floating blocks · Sky void tower · 159 m",
            "Boxes — Sky voids & floating blocks · Stilted block · 108 m",
            "Boxes — Sky voids & floating blocks · Void stack · 106 m",
            "Boxes — Sky voids & floating blocks · Floating blocks · 72 m",
            "Boxes — Sky voids & floating blocks · Lifted block · 104 m"
        };

        // Parametric duplicates dropped in the quality sweep, so each tab shows one solution per design idea.
        static readonly HashSet<string> Repeats = new HashSet<string>
        {
            "Boxes — Commercial & offices · Campus office bars 2 · 25 m",
            "Boxes — Commercial & offices · Campus office bars · 30 m",
            "Boxes — Commercial & offices · Corner office tower 2 · 76 m",
            "Boxes — Commercial & offices · Corner office tower · 104 m",
            "Boxes — Commercial & offices · Deep-plan office block 2 · 40 m",
            "Boxes — Commercial & offices · Deep-plan office block · 34 m",
            "Boxes — Commercial & offices · Headquarters L block 2 · 56 m",
            "Boxes — Commercial & offices · Headquarters L block · 56 m",
            "Boxes — Commercial & offices · Mall block 2 · 22 m",
            "Boxes — Commercial & offices · Mall block 3 · 17 m",
            "Boxes — Commercial & offices · Mall block · 22 m",
            "Boxes — Commercial & offices · Mixed-use block · 78 m",
            "Boxes — Commercial & offices · Mixed-use block · 94 m",
            "Boxes — Commercial & offices · Office slab 2 · 35 m",
            "Boxes — Commercial & offices · Office slab · 45 m",
            "Boxes — Commercial & offices · Office tower on a podium · 105 m",
            "Boxes — Commercial & offices · Office tower on a podium · 155 m",
            "Boxes — Commercial & offices · Stepped office tower · 92 m",
            "Boxes — Horizontal slabs · Linear slab · 32 m",
            "Boxes — Hospitals · Children's hospital 2 · 27 m",
            "Boxes — Hospitals · Children's hospital · 18 m",
            "Boxes — Hospitals · Children's hospital · 23 m",
            "Boxes — Hospitals · Children's hospital · 26 m",
            "Boxes — Hospitals · Clinic block 2 · 18 m",
            "Boxes — Hospitals · Clinic block · 22 m",
            "Boxes — Hospitals · Cross-plan hospital 2 · 36 m",
            "Boxes — Hospitals · Cross-plan hospital · 39 m",
            "Boxes — Hospitals · Cross-plan hospital · 43 m",
            "Boxes — Hospitals · Hospital campus bars 2 · 18 m",
            "Boxes — Hospitals · Hospital campus bars 2 · 22 m",
            "Boxes — Hospitals · Hospital campus bars · 27 m",
            "Boxes — Hospitals · Hospital campus bars · 30 m",
            "Boxes — Hospitals · L-plan hospital · 23 m",
            "Boxes — Hospitals · L-plan hospital · 26 m",
            "Boxes — Hospitals · L-plan hospital · 32 m",
            "Boxes — Hospitals · L-plan hospital · 35 m",
            "Boxes — Hospitals · L-plan hospital · 41 m",
            "Boxes — Hospitals · Racetrack ward block 2 · 34 m",
            "Boxes — Hospitals · Racetrack ward block 2 · 43 m",
            "Boxes — Hospitals · Racetrack ward block 3 · 34 m",
            "Boxes — Hospitals · Racetrack ward block · 36 m",
            "Boxes — Hospitals · Racetrack ward block · 41 m",
            "Boxes — Hospitals · Stepped hospital 2 · 48 m",
            "Boxes — Hospitals · Stepped hospital · 41 m",
            "Boxes — Hospitals · Twin ward wings 2 · 34 m",
            "Boxes — Hospitals · Twin ward wings 2 · 40 m",
            "Boxes — Hospitals · Twin ward wings · 34 m",
            "Boxes — Hospitals · Twin ward wings · 40 m",
            "Boxes — Hospitals · Twin ward wings · 46 m",
            "Boxes — Hospitals · Ward slab on a podium 2 · 31 m",
            "Boxes — Hospitals · Ward slab on a podium 2 · 40 m",
            "Boxes — L, U & cross plans · L-plan tower · 168 m",
            "Boxes — Low-rise cubes & pavilions · Courtyard house · 24 m",
            "Boxes — Low-rise cubes & pavilions · Stone cube 2 · 18 m",
            "Boxes — Notched & carved blocks · Cut-corner block · 203 m",
            "Boxes — Notched & carved blocks · Cut-corner block · 96 m",
            "Boxes — Plain blocks · Monolith · 43 m",
            "Boxes — Plain blocks · Slim square tower · 55 m",
            "Boxes — Residential · Apartment slab 2 · 25 m",
            "Boxes — Residential · Apartment slab · 25 m",
            "Boxes — Residential · Courtyard housing · 59 m",
            "Boxes — Residential · Courtyard housing · 93 m",
            "Boxes — Residential · Housing bar with balconies 2 · 29 m",
            "Boxes — Residential · Housing bar with balconies · 19 m",
            "Boxes — Residential · Housing bar with balconies · 25 m",
            "Boxes — Residential · Housing bar with balconies · 34 m",
            "Boxes — Residential · Housing over retail 2 · 63 m",
            "Boxes — Residential · Housing over retail · 43 m",
            "Boxes — Residential · Housing over retail · 46 m",
            "Boxes — Residential · L-plan housing 2 · 40 m",
            "Boxes — Residential · L-plan housing · 26 m",
            "Boxes — Residential · L-plan housing · 40 m",
            "Boxes — Residential · L-plan housing · 47 m",
            "Boxes — Residential · Linked slabs with a bridge 2 · 31 m",
            "Boxes — Residential · Linked slabs with a bridge · 23 m",
            "Boxes — Residential · Linked slabs with a bridge · 36 m",
            "Boxes — Residential · Point block 2 · 30 m",
            "Boxes — Residential · Point block 2 · 35 m",
            "Boxes — Residential · Point block · 26 m",
            "Boxes — Residential · Point block · 35 m",
            "Boxes — Residential · Twin housing slabs 3 · 29 m",
            "Boxes — Residential · Twin housing slabs · 22 m",
            "Boxes — Residential · U-court housing 2 · 32 m",
            "Boxes — Residential · U-court housing · 32 m",
            "Boxes — Residential · U-court housing · 39 m",
            "Boxes — Residential · U-court housing · 45 m",
            "Boxes — Schools · Classroom bar 3 · 16 m",
            "Boxes — Schools · Classroom bar · 15 m",
            "Boxes — Schools · Compact school block 2 · 15 m",
            "Boxes — Schools · Compact school block 3 · 11 m",
            "Boxes — Schools · Compact school block 3 · 14 m",
            "Boxes — Schools · Compact school block 3 · 15 m",
            "Boxes — Schools · Compact school block · 15 m",
            "Boxes — Schools · Courtyard school 2 · 11 m",
            "Boxes — Schools · Cross-plan school 2 · 12 m",
            "Boxes — Schools · Cross-plan school · 12 m",
            "Boxes — Schools · Double-bar school 4 · 12 m",
            "Boxes — Schools · Double-bar school · 12 m",
            "Boxes — Schools · Double-bar school · 7 m",
            "Boxes — Schools · Finger-plan school 2 · 11 m",
            "Boxes — Schools · Finger-plan school 2 · 12 m",
            "Boxes — Schools · Finger-plan school 2 · 8 m",
            "Boxes — Schools · Finger-plan school 3 · 11 m",
            "Boxes — Schools · L-plan school 2 · 12 m",
            "Boxes — Schools · L-plan school 2 · 15 m",
            "Boxes — Schools · L-plan school 3 · 11 m",
            "Boxes — Schools · School with a hall podium 2 · 11 m",
            "Boxes — Schools · School with a hall podium 3 · 15 m",
            "Boxes — Schools · Stepped school 2 · 11 m",
            "Boxes — Schools · Terraced school 2 · 15 m",
            "Boxes — Schools · Terraced school 2 · 16 m",
            "Boxes — Schools · Terraced school · 11 m",
            "Boxes — Setbacks & ziggurats · Stepped pyramid · 100 m",
            "Boxes — Setbacks & ziggurats · Telescoping block · 58 m",
            "Boxes — Setbacks & ziggurats · Terraced housing · 38 m",
            "Boxes — Setbacks & ziggurats · Three-step block · 218 m",
            "Boxes — Setbacks & ziggurats · Ziggurat · 160 m",
            "Boxes — Sky voids & floating blocks · Hovering boxes · 122 m",
            "Boxes — Sky voids & floating blocks · Hovering boxes · 141 m",
            "Boxes — Sky voids & floating blocks · Hovering boxes · 189 m",
            "Boxes — Sky voids & floating blocks · Sky garden block · 105 m",
            "Boxes — Sky voids & floating blocks · Sky void tower · 204 m",
            "Boxes — Twin & cluster blocks · Four-block cluster · 136 m",
            "Boxes — Twin & cluster blocks · Gateway blocks · 152 m",
            "Boxes — Twin & cluster blocks · Linked blocks · 152 m",
            "Boxes — Twin & cluster blocks · Linked slabs · 49 m",
            "Boxes — Twin & cluster blocks · Linked slabs · 67 m",
            "Boxes — Twin & cluster blocks · Triple blocks · 167 m",
            "Boxes — Twin & cluster blocks · Triple blocks · 89 m",
            "Boxes — Twin & cluster blocks · Twin blocks · 104 m",
            "Boxes — Twin & cluster blocks · Twin slabs · 53 m",
            "Boxes — Twin & cluster blocks · Twin towers with a bridge · 200 m",
            "Boxes — Twin & cluster blocks · Twin towers with a bridge · 78 m",
            "Boxes — Twin & cluster blocks · Twin towers · 106 m",
            "Boxes — Universities · Campus L block 2 · 25 m",
            "Boxes — Universities · Campus L block · 18 m",
            "Boxes — Universities · Campus L block · 21 m",
            "Boxes — Universities · Campus L block · 25 m",
            "Boxes — Universities · Faculty cross block 2 · 20 m",
            "Boxes — Universities · Faculty cross block · 17 m",
            "Boxes — Universities · Faculty quad 2 · 24 m",
            "Boxes — Universities · Faculty quad · 17 m",
            "Boxes — Universities · Great hall on a podium 2 · 27 m",
            "Boxes — Universities · Great hall on a podium · 25 m",
            "Boxes — Universities · Lecture block 2 · 18 m",
            "Boxes — Universities · Lecture block 2 · 21 m",
            "Boxes — Universities · Lecture block · 18 m",
            "Boxes — Universities · Lecture block · 21 m",
            "Boxes — Universities · Library cube 2 · 21 m",
            "Boxes — Universities · Library cube 2 · 25 m",
            "Boxes — Universities · Library cube · 21 m",
            "Boxes — Universities · Library cube · 29 m",
            "Boxes — Universities · Research bar 2 · 17 m",
            "Boxes — Universities · Research bar 2 · 20 m",
            "Boxes — Universities · Research bar 2 · 24 m",
            "Boxes — Universities · Research bar 3 · 20 m",
            "Boxes — Universities · Research bar · 17 m",
            "Boxes — Universities · Research bar · 24 m",
            "Boxes — Universities · Stepped teaching block 2 · 20 m",
            "Boxes — Universities · Stepped teaching block 2 · 24 m",
            "Boxes — Universities · Stepped teaching block · 20 m",
            "Boxes — Universities · Student housing slab 2 · 31 m",
            "Boxes — Universities · Student housing slab 2 · 37 m",
            "Boxes — Universities · Student housing slab · 22 m",
            "Boxes — Universities · Student housing slab · 31 m",
            "Boxes — Universities · Student housing slab · 37 m",
            "Boxes — Universities · Twin laboratory bars 2 · 21 m",
            "Boxes — Universities · Twin laboratory bars 2 · 22 m",
            "Boxes — Universities · Twin laboratory bars · 16 m",
            "Boxes — Universities · Twin laboratory bars · 18 m",
            "Boxes — Universities · Twin laboratory bars · 21 m",
            "Boxes — Universities · Twin laboratory bars · 22 m",
            "Towers — Cylindrical & elliptical towers · Banded cylinder · 144 m",
            "Towers — Cylindrical & elliptical towers · Banded cylinder · 260 m",
            "Towers — Cylindrical & elliptical towers · Finned cylinder · 144 m",
            "Towers — Diagrid & exoskeleton towers · Diagrid prism 2 · 144 m",
            "Towers — Diagrid & exoskeleton towers · Exoskeleton tower · 234 m",
            "Towers — Diagrid & exoskeleton towers · Hexagrid tower · 263 m",
            "Towers — Diagrid & exoskeleton towers · Triaxial tower · 240 m",
            "Towers — Faceted diamond towers · Faceted twins with a bridge · 274 m",
            "Towers — Faceted diamond towers · Faceted twins with a bridge · 338 m",
            "Towers — Faceted diamond towers · Folded glass tower · 220 m",
            "Towers — Faceted diamond towers · Folded glass tower · 336 m",
            "Towers — Faceted diamond towers · Zigzag crystal tower · 218 m",
            "Towers — Mixed-use towers on podiums · Tower on a T podium · 222 m",
            "Towers — Organic · Petal & lotus towers · Fluted bloom · 284 m",
            "Towers — Organic · Petal & lotus towers · Three-petal tower · 168 m",
            "Towers — Organic · Twisting towers with ribbons · Helix-wrapped cylinder · 183 m",
            "Towers — Prismatic office towers · Blade office tower · 209 m",
            "Towers — Prismatic office towers · Corporate tower · 184 m",
            "Towers — Prismatic office towers · Finned office tower 2 · 148 m",
            "Towers — Prismatic office towers · Slim office tower 2 · 154 m",
            "Towers — Twin & cluster towers · Gateway towers · 189 m",
            "Towers — Twin & cluster towers · Twin cylinders · 148 m",
            "Towers — Twin & cluster towers · Twin rounded towers · 148 m"
        };
    }
}
