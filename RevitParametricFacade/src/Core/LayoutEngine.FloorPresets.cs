/*
 * Builds the table of named floor presets, mapping each display label to a freshly created
 * FacadeParameters object. Each object is filled by an object initializer and then passed through
 * one of two normalising delegates before it is stored. T zeroes Offset and caps PanelDepth for
 * the signature, tile, inlay, grating, plaza and garden entries. F forces the Paving type, a
 * paving style number, zero Offset and a bounded depth for the ground-floor paving entries. S
 * turns shape names into ShapeType values by their position in ShapeLibrary.Names, so those
 * entries depend on that list's order.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static partial class LayoutEngine
    {
        /// <summary>
        /// Each call builds a new dictionary and new parameter objects, so callers can change what
        /// they get without affecting later calls. Labels carry a category prefix before the middle
        /// dot, and that prefix is only text: the delegate chosen for an entry decides how it is
        /// normalised, not its label.
        /// </summary>
        static Dictionary<string, FacadeParameters> BuildFloorPresets()
        {
            // Entries are added through the indexer rather than Add, so a repeated label silently
            // replaces the earlier preset instead of throwing; each label must stay unique for
            // every preset to survive.
            var o = new Dictionary<string, FacadeParameters>();
            // Floor presets stay thin: no offset, panel depth clamped.
            Func<FacadeParameters, FacadeParameters> T = delegate(FacadeParameters q)
            {
                // PanelDepth is only replaced when it is strictly above 0.03, and then it becomes
                // 0.02, not 0.03. For example, 0.05 becomes 0.02, while 0.03, 0.02 and 0.01 pass
                // unchanged. Zero or negative depths are not touched here, unlike in F.
                q.Offset = 0; q.PanelDepth = q.PanelDepth > 0.03 ? 0.02 : q.PanelDepth;
                return q;
            };
            Func<string, ShapeType> S = delegate(string n)
            {
                // The first name in ShapeLibrary.Names that ends with the given text wins, so a
                // short suffix can match an earlier, longer name. The single-argument string
                // EndsWith compares using the current culture.
                var idx = Array.FindIndex(ShapeLibrary.Names.ToArray(),
                    delegate(string x) { return x.EndsWith(n); });
                // A found index is offset by 34 into the ShapeType enum. If "Pinwheel" were the
                // third name (index 2), the result would be the ShapeType with value 36. A name
                // with no match falls back to Hexagon without any error, so a renamed library
                // entry quietly changes the preset's shape.
                return idx < 0 ? ShapeType.Hexagon : (ShapeType)(34 + idx);
            };
            // The explicit PanelDepth of 0.02 is not above 0.03, so T leaves it as written. GapX
            // is set to zero here.
            o["Signature · Organic mashrabiya inlay (Voronoi)"] = T(new FacadeParameters { Type = FacadeType.VoronoiScreen, Pattern = PatternType.Noise,
                CellWidth = 0.6, CellHeight = 0.6, GapX = 0, Jitter = 0.9, MinSize = 0.35, MaxSize = 0.85, Frequency = 1.2,
                PanelDepth = 0.02, Material = "Pelvatra - Brass" });
            o["Signature · Iris apertures (bloom tiles)"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Bloom, Pattern = PatternType.Checker,
                CellWidth = 0.6, CellHeight = 0.6, GapX = 0.01, GapY = 0.01, MinSize = 0.35, MaxSize = 0.95,
                Material = "Pelvatra - Champagne Aluminium" });
            o["Signature · Disc mosaic"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.CircleEllipse, Pattern = PatternType.Noise, Stagger = true,
                CellWidth = 0.25, CellHeight = 0.25, GapX = 0.01, GapY = 0.01, MinSize = 0.75, MaxSize = 0.95, Frequency = 0.8,
                Material = "Pelvatra - White Marble" });
            o["Signature · Rain of light (star grating)"] = T(new FacadeParameters { Type = FacadeType.PerforatedScreen, Shape = ShapeType.SixStar, Pattern = PatternType.Radial,
                CellWidth = 0.3, CellHeight = 0.3, MinSize = 0.15, MaxSize = 0.9,
                PanelDepth = 0.02, Material = "Pelvatra - Bronze" });
            o["Signature · Coral inlay (Voronoi bones)"] = T(new FacadeParameters { Type = FacadeType.VoronoiScreen, Pattern = PatternType.Attractor,
                CellWidth = 0.7, CellHeight = 0.7, Jitter = 0.95, MinSize = 0.2, MaxSize = 0.9,
                AttractorX = 0.5, AttractorY = 0.4, AttractorRadius = 0.8,
                PanelDepth = 0.02, Material = "Pelvatra - White Marble" });
            // This preset supplies both Material and Material2 along with MixMode 2 and a MixShare
            // of 0.35. It passes through T with no depth set, so its depth is whatever the class
            // default becomes after the clamp.
            o["Signature · Bubble terrazzo (two tones)"] = T(new FacadeParameters { Type = FacadeType.VoronoiCells, Pattern = PatternType.Noise,
                CellWidth = 0.5, CellHeight = 0.5, GapX = 0.01, Jitter = 1, MinSize = 0.85, MaxSize = 0.98, Frequency = 0.6,
                MixMode = 2, MixShare = 0.35,
                Material = "Pelvatra - White Marble", Material2 = "Pelvatra - Grey Granite" });
            o["Signature · Dissolving pixel carpet"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle, Pattern = PatternType.FadeBottomRight,
                CellWidth = 0.3, CellHeight = 0.3, GapX = 0.005, GapY = 0.005, MinSize = 0.05, MaxSize = 1.0, Seed = 33,
                Material = "Pelvatra - Black Marble" });
            o["Signature · Dragon scale tiles"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.FishScale, Pattern = PatternType.GradientVertical, Stagger = true,
                CellWidth = 0.3, CellHeight = 0.3, GapX = 0.004, GapY = 0.004, MinSize = 0.6, MaxSize = 1.0,
                Material = "Pelvatra - Copper Patina" });
            // CellWidth and CellHeight differ here (2.0 by 2.6), and DiagridAngle is 62 rather
            // than 45. The depth of 0.01 is below T's threshold and is kept.
            o["Signature · Exoskeleton diagrid inlay"] = T(new FacadeParameters { Type = FacadeType.Diagrid,
                CellWidth = 2.0, CellHeight = 2.6, DiagridAngle = 62, BarWidth = 0.08, PanelDepth = 0.01,
                Material = "Pelvatra - Brass" });
            // The Rhombille entries set MinSize, MaxSize and Projection to zero. They name three
            // materials: Material, Material2 and JointMaterial.
            o["Signature · Optical cubes (op-art)"] = T(new FacadeParameters { Type = FacadeType.Rhombille, Pattern = PatternType.AttractorBand,
                CellWidth = 0.35, GapX = 0.004, MinSize = 0, MaxSize = 0, Projection = 0,
                BandWidth = 0.3, BandAngle = 30, AttractorX = 0.7, AttractorY = 0.3, MixMode = 3,
                Material = "Pelvatra - White Marble", Material2 = "Pelvatra - Grey Granite", JointMaterial = "Pelvatra - Black Marble" });
            o["Signature · Corten wave slots (grating)"] = T(new FacadeParameters { Type = FacadeType.PerforatedScreen, Shape = ShapeType.WaveSlot, Pattern = PatternType.Wave,
                CellWidth = 0.25, CellHeight = 0.6, MinSize = 0.2, MaxSize = 0.9, Frequency = 1.4,
                PanelDepth = 0.02, Material = "Pelvatra - Corten Steel" });
            // The shape is resolved through S at build time. If no library name ends with "Thorn
            // star", this preset becomes a hexagon mosaic.
            o["Signature · Thorn star mosaic"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = S("Thorn star"), Pattern = PatternType.Radial, Stagger = true,
                CellWidth = 0.35, CellHeight = 0.35, GapX = 0.01, GapY = 0.01, MinSize = 0.4, MaxSize = 1.0,
                Material = "Pelvatra - Travertine" });
            // This is the one signature preset with a rotation range, symmetric from -30 to 30.
            o["Signature · Pinwheel tiles"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = S("Pinwheel"), Pattern = PatternType.Wave,
                CellWidth = 0.4, CellHeight = 0.4, GapX = 0.01, GapY = 0.01, MinSize = 0.5, MaxSize = 1.0,
                MinRotation = -30, MaxRotation = 30,
                Material = "Pelvatra - White Marble" });
            // MinSize and MaxSize are both 0.9 here, and the cell is taller than it is wide.
            o["Signature · Onion dome inlay"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = S("Onion dome"), Stagger = true,
                CellWidth = 0.4, CellHeight = 0.55, GapX = 0.02, GapY = 0.02, MinSize = 0.9, MaxSize = 0.9,
                Material = "Pelvatra - Brass" });
            // Ground floor: paving mode with no offset and a thin depth.
            Func<int, FacadeParameters, FacadeParameters> F = delegate(int st, FacadeParameters q)
            {
                // F overwrites Type regardless of the initializer, which is why the paving
                // initializers below leave Type unset. The style number st is passed straight into
                // PaveStyle without any check.
                q.Type = FacadeType.Paving; q.PaveStyle = st; q.Offset = 0;
                // The depth is forced into a band. A missing or non-positive depth and any depth
                // above 0.05 both become 0.03, while values in the range greater than 0 and up to
                // 0.05 are kept. For example, 0 becomes 0.03, 0.04 stays 0.04, and 0.06 becomes
                // 0.03. None of the paving initializers below set PanelDepth, so their depth comes
                // from the class default filtered through this rule.
                if (q.PanelDepth <= 0 || q.PanelDepth > 0.05) q.PanelDepth = 0.03;
                return q;
            };
            // Style 0 pairs a white Material with a black Material2 and sets Roundness to 1.
            o["Paving · Marble cabochon (white tiles, black stars)"] = F(0, new FacadeParameters {
                Pattern = PatternType.Uniform, CellWidth = 0.6, GapX = 0.003, Roundness = 1,
                Material = "Pelvatra - White Marble", Material2 = "Pelvatra - Black Marble" });
            // CellWidth is 3 here, much larger than the other paving cells, and BarWidth is set to
            // 0.18.
            o["Paving · Ring joints (interlocking circles)"] = F(2, new FacadeParameters {
                Pattern = PatternType.Uniform, CellWidth = 3, BarWidth = 0.18,
                Material = "Pelvatra - Limestone", Material2 = "Pelvatra - Grey Granite" });
            // This entry and the next both use style 3 and differ in pattern and sizing. This one
            // is driven by a centred attractor with a radius of 0.45. TreePitSpacing is set
            // explicitly to zero.
            o["Paving · Grass grid opening to the tree"] = F(3, new FacadeParameters {
                Pattern = PatternType.Attractor, AttractorX = 0.5, AttractorY = 0.5, AttractorRadius = 0.45,
                CellWidth = 0.6, GapX = 0.04, MinSize = 0.45, MaxSize = 0.98, Roundness = 0.1,
                JointFill = true, TreePitSpacing = 0,
                Material = "Pelvatra - Limestone", JointMaterial = "Pelvatra - Grass" });
            // MinSize is 0.0, so the pattern's low end sets the smallest size to zero. Rotation
            // runs only one way, from 0 to 12.
            o["Paving · Waving grass grid (pavers dissolve in the lawn)"] = F(3, new FacadeParameters {
                Pattern = PatternType.Noise, Frequency = 1.1, CellWidth = 0.45, GapX = 0.05,
                MinSize = 0.0, MaxSize = 0.95, Jitter = 0.7, Roundness = 0.35,
                MinRotation = 0, MaxRotation = 12, JointFill = true,
                Material = "Pelvatra - Limestone", JointMaterial = "Pelvatra - Grass" });
            // Style 4 uses an attractor radius of 0.5 and full Jitter of 1. It sets a MinSize but
            // no MaxSize.
            o["Paving · Voronoi bloom around trees"] = F(4, new FacadeParameters {
                Pattern = PatternType.Attractor, AttractorX = 0.5, AttractorY = 0.5, AttractorRadius = 0.5,
                CellWidth = 0.6, GapX = 0.012, Jitter = 1, Roundness = 0, MinSize = 0.35, JointFill = true,
                Material = "Pelvatra - White Marble", JointMaterial = "Pelvatra - Grass" });
            // Style 5 is the only paving preset with a Random pattern. It has the widest GapX, at
            // 0.08.
            o["Paving · Slabs with grass strips and lawn squares"] = F(5, new FacadeParameters {
                Pattern = PatternType.Random, CellWidth = 1.5, GapX = 0.08, MixShare = 0.5,
                JointFill = true, Material = "Pelvatra - Limestone", JointMaterial = "Pelvatra - Grass" });
            // Style 6 sets VoidThreshold to 0.55 and MixShare to zero. It still supplies a second
            // material and a joint material.
            o["Paving · Pixel edge into the lawn"] = F(6, new FacadeParameters {
                Pattern = PatternType.Wave, Frequency = 1.2, CellWidth = 0.9, GapX = 0.008,
                VoidThreshold = 0.55, MixShare = 0, JointFill = true,
                Material = "Pelvatra - Limestone", Material2 = "Pelvatra - Sandstone", JointMaterial = "Pelvatra - Grass" });
            // Style 7 sets GapX to zero and uses a small CellWidth of 0.32.
            o["Paving · Circle and bone grass pavers"] = F(7, new FacadeParameters {
                Pattern = PatternType.Uniform, CellWidth = 0.32, GapX = 0, MixShare = 0.3, JointFill = true,
                Material = "Pelvatra - Limestone", JointMaterial = "Pelvatra - Grass" });
            // Style 9 is the only paving preset with a fixed Seed. It uses a horizontal gradient
            // between a light and a dark material.
            o["Paving · Plank gradient (light to dark drive)"] = F(9, new FacadeParameters {
                Pattern = PatternType.GradientHorizontal, CellWidth = 1.0, GapX = 0.006, Seed = 21,
                Material = "Pelvatra - Limestone", Material2 = "Pelvatra - Grey Granite" });
            // The tile, paver, inlay, grating and later presets return to T, so their Type comes
            // from the initializer and PaveStyle is not set by this method. MinSize and MaxSize
            // are both 1 in the plain tile entries.
            o["Tiles · Square 60×60"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                CellWidth = 0.6, CellHeight = 0.6, GapX = 0.004, GapY = 0.004, MinSize = 1, MaxSize = 1,
                Material = "Pelvatra - Travertine" });
            o["Tiles · Large format 120×60"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                CellWidth = 1.2, CellHeight = 0.6, GapX = 0.003, GapY = 0.003, MinSize = 1, MaxSize = 1,
                Material = "Pelvatra - White Marble" });
            o["Tiles · Running bond planks"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                CellWidth = 1.2, CellHeight = 0.2, GapX = 0.004, GapY = 0.004, Stagger = true, MinSize = 1, MaxSize = 1,
                Material = "Pelvatra - Warm Timber" });
            // A CellHeight of 0.346 against a CellWidth of 0.30 matches the point-to-point height
            // of a regular hexagon that is 0.30 across its flats (0.30 × 2/√3 ≈ 0.3464). No
            // Material is given, so the class default applies.
            o["Tiles · Hexagon"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Hexagon, Stagger = true,
                CellWidth = 0.30, CellHeight = 0.346, GapX = 0.004, GapY = 0.004, MinSize = 1, MaxSize = 1 });
            // GapY is negative and equals minus half of the 0.6 CellHeight, combined with Stagger.
            o["Tiles · Diamond (rotated squares)"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Diamond, Stagger = true,
                CellWidth = 0.6, CellHeight = 0.6, GapX = 0, GapY = -0.3, MinSize = 1, MaxSize = 1 });
            o["Tiles · Fish scale"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.FishScale, Stagger = true,
                CellWidth = 0.3, CellHeight = 0.3, GapX = 0.004, GapY = 0.004, MinSize = 1, MaxSize = 1,
                Material = "Pelvatra - Copper Patina" });
            o["Tiles · Gradient mosaic"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                Pattern = PatternType.GradientHorizontal, CellWidth = 0.2, CellHeight = 0.2, GapX = 0.005, GapY = 0.005,
                MinSize = 0.3, MaxSize = 1 });
            // Stepping stones use large gaps (0.15 by 0.25), a small rotation range of ±6, and a
            // fixed Seed of 9.
            o["Pavers · Stepping stones"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                Pattern = PatternType.Random, CellWidth = 0.9, CellHeight = 0.45, GapX = 0.15, GapY = 0.25,
                MinSize = 0.75, MaxSize = 1, MinRotation = -6, MaxRotation = 6, Seed = 9,
                Material = "Pelvatra - Sandstone" });
            o["Pavers · Circles in grass"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.CircleEllipse,
                Pattern = PatternType.Noise, CellWidth = 0.7, CellHeight = 0.7, GapX = 0.1, GapY = 0.1,
                MinSize = 0.4, MaxSize = 0.95, Stagger = true });
            // Despite the "Paving" label, this entry goes through T, not F. Its Type therefore
            // stays VoronoiCells, and its depth follows T's cap rather than F's band.
            o["Paving · Crazy paving (Voronoi)"] = T(new FacadeParameters { Type = FacadeType.VoronoiCells,
                CellWidth = 0.6, CellHeight = 0.6, GapX = 0.015, Jitter = 0.9, MinSize = 0.92, MaxSize = 0.97,
                Material = "Pelvatra - Sandstone" });
            o["Paving · Terrazzo chips (Voronoi)"] = T(new FacadeParameters { Type = FacadeType.VoronoiCells, Pattern = PatternType.Random,
                CellWidth = 0.18, CellHeight = 0.18, GapX = 0.02, Jitter = 1, MinSize = 0.4, MaxSize = 0.8,
                Material = "Pelvatra - White Marble" });
            // Both Islamic lattice presets use a depth of 0.01, which T keeps. They differ in
            // Tiling and ContactAngle: 67.5 for the eight-fold square tiling and 60 for the
            // six-fold hex tiling.
            o["Inlay · Islamic 8-point stars"] = T(new FacadeParameters { Type = FacadeType.IslamicLattice,
                Tiling = IslamicTiling.EightFoldSquare, CellWidth = 1.0, CellHeight = 1.0, StrapWidth = 0.03,
                ContactAngle = 67.5, PanelDepth = 0.01, Material = "Pelvatra - Brass" });
            o["Inlay · Islamic 6-point stars"] = T(new FacadeParameters { Type = FacadeType.IslamicLattice,
                Tiling = IslamicTiling.SixFoldHex, CellWidth = 1.0, CellHeight = 1.0, StrapWidth = 0.03,
                ContactAngle = 60, PanelDepth = 0.01, Material = "Pelvatra - Brass" });
            o["Inlay · Diagonal grid"] = T(new FacadeParameters { Type = FacadeType.Diagrid,
                CellWidth = 1.2, CellHeight = 1.2, DiagridAngle = 45, BarWidth = 0.04, PanelDepth = 0.01,
                Material = "Pelvatra - Brass" });
            // This is the only entry that sets Output to Solid explicitly. Its MinSize and MaxSize
            // are both 0.6.
            o["Grating · Perforated circles"] = T(new FacadeParameters { Type = FacadeType.PerforatedScreen,
                Shape = ShapeType.CircleEllipse, CellWidth = 0.15, CellHeight = 0.15, MaxSize = 0.6, MinSize = 0.6,
                PanelDepth = 0.02, Output = OutputMode.Solid, Material = "Pelvatra - Dark Steel" });
            o["Grating · Slots"] = T(new FacadeParameters { Type = FacadeType.PerforatedScreen,
                Shape = ShapeType.Capsule, CellWidth = 0.30, CellHeight = 0.08, MaxSize = 0.8, MinSize = 0.8,
                PanelDepth = 0.02, Material = "Pelvatra - Dark Steel" });
            // This preset combines Output Void with GlassInVoids and a fixed Seed of 4. GapX and
            // GapY are half of the 1.6 cell size.
            o["Void · Light wells (cut into the slab)"] = T(new FacadeParameters { Type = FacadeType.Panels,
                Shape = ShapeType.CircleEllipse, Output = OutputMode.Void, Pattern = PatternType.Random,
                CellWidth = 1.6, CellHeight = 1.6, GapX = 0.8, GapY = 0.8, MinSize = 0.4, MaxSize = 0.8,
                GlassInVoids = true, Seed = 4 });
            // The two pixel presets both use MixMode 2 with two materials. The first is
            // noise-driven with full-size cells; the second is a horizontal gradient with sizes
            // from 0.35 to 1.
            o["Pixel · Two-tone pixels (by pattern)"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                Pattern = PatternType.Noise, Frequency = 1.6, CellWidth = 0.3, CellHeight = 0.3,
                GapX = 0.004, GapY = 0.004, MinSize = 1, MaxSize = 1,
                MixMode = 2, MixShare = 0.45,
                Material = "Pelvatra - White Marble", Material2 = "Pelvatra - Black Marble" });
            o["Pixel · Gradient dissolve"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                Pattern = PatternType.GradientHorizontal, CellWidth = 0.25, CellHeight = 0.25,
                GapX = 0.004, GapY = 0.004, MinSize = 0.35, MaxSize = 1,
                MixMode = 2, MixShare = 0.4,
                Material = "Pelvatra - Travertine", Material2 = "Pelvatra - Dark Steel" });
            // This is the only preset with MixMode 1. It also fills joints with a third material.
            o["Marble · Gradient Voronoi mix"] = T(new FacadeParameters { Type = FacadeType.VoronoiCells, Pattern = PatternType.GradientHorizontal,
                CellWidth = 0.45, CellHeight = 0.45, GapX = 0.008, Jitter = 0.9, MinSize = 0.55, MaxSize = 0.97,
                MixMode = 1, MixShare = 0.35, JointFill = true, JointMaterial = "Pelvatra - Grey Granite",
                Material = "Pelvatra - White Marble", Material2 = "Pelvatra - Black Marble" });
            o["Pavers · Grass joints"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                CellWidth = 0.6, CellHeight = 0.6, GapX = 0.06, GapY = 0.06, MinSize = 1, MaxSize = 1,
                JointFill = true, JointMaterial = "Pelvatra - Grass",
                Material = "Pelvatra - Fair-faced Concrete" });
            // The four plaza and garden presets write a PanelDepth of 0.05, but T cuts anything
            // above 0.03 to 0.02, so they are stored with 0.02. Here the kerb's minimum and
            // maximum heights are equal at 0.45, and the seat height and width are set to match.
            o["Plaza · Flower planters with seat ledges"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                CellWidth = 0.6, CellHeight = 0.6, GapX = 0.01, GapY = 0.01, MinSize = 1, MaxSize = 1,
                PanelDepth = 0.05, Material = "Pelvatra - Limestone", JointMaterial = "Pelvatra - Grass",
                TreePitSpacing = 7, TreePitSize = 2.2, TreeLayout = 1, TreePitShape = 8,
                TreeKerbHeight = 0.45, TreeKerbHeightMax = 0.45, TreeSeat = true,
                TreeSeatHeight = 0.45, TreeSeatWidth = 0.45 });
            // Again the kerb minimum and maximum are equal (0.5). TreeSeat is on, but no seat
            // height or width is given.
            o["Plaza · Avenue of planter strips"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle, Stagger = true,
                CellWidth = 0.9, CellHeight = 0.3, GapX = 0.01, GapY = 0.01, MinSize = 1, MaxSize = 1,
                PanelDepth = 0.05, Material = "Pelvatra - Grey Granite", JointMaterial = "Pelvatra - Grass",
                TreePitSpacing = 9, TreePitSize = 1.6, TreeLayout = 2, TreePitShape = 7,
                TreeKerbHeight = 0.5, TreeKerbHeightMax = 0.5, TreeSeat = true });
            // The kerb height ranges from 0.30 to 1.2, together with TreeHeightBy 3, three tiers
            // and a tier step of 0.35. The written depth of 0.05 is stored as 0.02 after T.
            o["Plaza · Terraced planters rising to the centre"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                CellWidth = 0.75, CellHeight = 0.75, GapX = 0.01, GapY = 0.01, MinSize = 1, MaxSize = 1,
                PanelDepth = 0.05, Material = "Pelvatra - Sandstone", JointMaterial = "Pelvatra - Grass",
                TreePitSpacing = 8, TreePitSize = 2.0, TreeLayout = 7, TreePitShape = 3,
                TreeKerbHeight = 0.30, TreeKerbHeightMax = 1.2, TreeHeightBy = 3, TreeTiers = 3, TreeTierStep = 0.35 });
            // TreePitVary of 25 and a kerb range from 0.2 to 0.7 are combined with grass-filled
            // joints.
            o["Garden · Organic planters scattered"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                CellWidth = 0.5, CellHeight = 0.5, GapX = 0.02, GapY = 0.02, MinSize = 1, MaxSize = 1,
                PanelDepth = 0.05, Material = "Pelvatra - Travertine", JointFill = true, JointMaterial = "Pelvatra - Grass",
                TreePitSpacing = 6, TreePitSize = 2.4, TreeLayout = 4, TreePitShape = 5, TreePitVary = 25,
                TreeKerbHeight = 0.2, TreeKerbHeightMax = 0.7, TreeSeat = true, TreeSeatHeight = 0.42 });
            // These two paver presets set TreePitSpacing without a TreeLayout or TreePitShape, so
            // those come from the class defaults. The gradient entry also omits TreePitSize.
            o["Pavers · Grass joints + tree pits"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                Stagger = true, CellWidth = 0.9, CellHeight = 0.3, GapX = 0.05, GapY = 0.05, MinSize = 1, MaxSize = 1,
                JointFill = true, JointMaterial = "Pelvatra - Grass", TreePitSpacing = 6, TreePitSize = 1.8,
                Material = "Pelvatra - Limestone" });
            o["Pavers · Gradient grass (dissolve)"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                Pattern = PatternType.GradientHorizontal, CellWidth = 0.5, CellHeight = 0.5, GapX = 0.02, GapY = 0.02,
                MinSize = 0.3, MaxSize = 1, JointFill = true, JointMaterial = "Pelvatra - Grass", TreePitSpacing = 7,
                Material = "Pelvatra - Sandstone" });
            // Like the optical cubes preset, the rhombille tiles zero their size and projection
            // fields. The second rhombille entry switches to MixMode 2 with a share of 0.5.
            o["Tiles · Tumbling blocks (rhombille)"] = T(new FacadeParameters { Type = FacadeType.Rhombille,
                CellWidth = 0.25, GapX = 0.004, MinSize = 0, MaxSize = 0, Projection = 0, MixMode = 3,
                Material = "Pelvatra - White Marble", Material2 = "Pelvatra - Grey Granite", JointMaterial = "Pelvatra - Black Marble" });
            o["Tiles · Rhombille gradient"] = T(new FacadeParameters { Type = FacadeType.Rhombille, Pattern = PatternType.GradientHorizontal,
                CellWidth = 0.3, GapX = 0.006, MinSize = 0, MaxSize = 0, Projection = 0, MixMode = 2, MixShare = 0.5,
                Material = "Pelvatra - Travertine", Material2 = "Pelvatra - Black Marble" });
            // This is the only entry with Output set to Mixed. It pairs a VoidThreshold of 0.3
            // with a Random pattern and a fixed Seed of 13.
            o["Mixed · Pixel solid + void"] = T(new FacadeParameters { Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                Output = OutputMode.Mixed, Pattern = PatternType.Random, VoidThreshold = 0.3, CellWidth = 0.6, CellHeight = 0.6,
                GapX = 0.02, GapY = 0.02, MinSize = 0.9, MaxSize = 0.95, Seed = 13 });
            // The dictionary is returned with no further normalisation, so each entry's values are
            // exactly what its initializer and T or F left.
            return o;
        }
    }
}
