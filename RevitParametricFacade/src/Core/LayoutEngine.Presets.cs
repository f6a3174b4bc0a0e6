/*
 * Builds the catalogue of named facade presets. Each entry is a FacadeParameters object set up
 * with an object initializer and stored in a string-keyed dictionary under its display name.
 * BuildPresets fills the first group itself, then passes the same dictionary to six helper methods
 * in a fixed order; four of them (signature, world-map, screen and picture groups) are defined
 * here. PictureScreen is public, so a caller can also get the default picture setup on its own.
 * Any property a preset leaves out keeps whatever default FacadeParameters gives it, so two
 * presets of the same type can differ in more than the lines here show.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitParametricFacade.Core
{
    public static partial class LayoutEngine
    {
        /// <summary>
        /// Creates a new dictionary, with new FacadeParameters objects in it, on every call.
        /// Editing an entry from one result therefore does not change what a later call returns.
        /// </summary>
        private static Dictionary<string, FacadeParameters> BuildPresets()
        {
            // Entries are written with the indexer, not Add. A key that is stored again replaces
            // the earlier preset instead of throwing. The default string comparer is
            // case-sensitive, so keys that differ only in case become separate entries.
            Dictionary<string, FacadeParameters> p =
                new Dictionary<string, FacadeParameters>();

            // Mashrabiya — traditional Arabian Middle Eastern perforated star screen
            p["Mashrabiya (Islamic star screen)"] = new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen,
                Shape = ShapeType.IslamicStar, Pattern = PatternType.Uniform,
                CellWidth = 0.6, CellHeight = 0.6,
                GapX = 0.0, GapY = 0.0, MaxSize = 0.8,
                PanelDepth = 0.05
            };

            // The hexagon cell is taller than it is wide (0.92 against 0.8) and Stagger is on.
            // GapX and GapY are small but non-zero (0.03), unlike the perforated screens above and
            // below, which use 0.0.
            p["Honeycomb gradient"] = new FacadeParameters
            {
                Type = FacadeType.Panels,
                Shape = ShapeType.Hexagon, Pattern = PatternType.GradientVertical,
                Stagger = true,
                CellWidth = 0.8, CellHeight = 0.92,
                GapX = 0.03, GapY = 0.03, MinSize = 0.45, MaxSize = 0.98
            };

            // Only a Uniform preset such as Mashrabiya can leave MinSize unset. Ripple varies
            // across the wall, so this preset gives both ends, 0.15 and 0.85, and sets Frequency
            // to 1.5.
            p["Ripple perforations"] = new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen,
                Shape = ShapeType.CircleEllipse, Pattern = PatternType.Ripple,
                CellWidth = 0.4, CellHeight = 0.4,
                GapX = 0.0, GapY = 0.0, MinSize = 0.15, MaxSize = 0.85,
                Frequency = 1.5
            };

            // FinMinDepth and FinMaxDepth are both 0.35, so the depth span is zero wide. The angle
            // span runs 90 degrees, from -45 to 45. Shape is not set because this type is driven
            // by the Fin* values.
            p["Twisting vertical fins"] = new FacadeParameters
            {
                Type = FacadeType.VerticalFins,
                Pattern = PatternType.Wave,
                FinSpacing = 0.45, FinThickness = 0.05,
                FinMinDepth = 0.35, FinMaxDepth = 0.35,
                FinMinAngle = -45.0, FinMaxAngle = 45.0,
                Frequency = 1.0
            };

            // Here both ranges are open: depth from 0.15 to 0.4 and angle from 0 to 35. Frequency
            // is left at its default because the pattern is GradientVertical, not Wave.
            p["Horizontal sun louvers"] = new FacadeParameters
            {
                Type = FacadeType.HorizontalLouvers,
                Pattern = PatternType.GradientVertical,
                FinSpacing = 0.3, FinThickness = 0.03,
                FinMinDepth = 0.15, FinMaxDepth = 0.4,
                FinMinAngle = 0.0, FinMaxAngle = 35.0
            };

            // Seed is fixed at 11. The other seeded presets use 21 and 33, so each of them starts
            // from a different fixed value rather than sharing one.
            p["Pixel random panels"] = new FacadeParameters
            {
                Type = FacadeType.Panels,
                Shape = ShapeType.Rectangle, Pattern = PatternType.Random,
                CellWidth = 0.5, CellHeight = 0.5,
                GapX = 0.04, GapY = 0.04,
                MinSize = 0.3, MaxSize = 1.0,
                Seed = 11
            };

            // GapY is -0.6, exactly half of the 1.2 CellHeight. It is the only negative gap among
            // these presets, and it is combined with Stagger.
            p["Diamond lattice (radial)"] = new FacadeParameters
            {
                Type = FacadeType.Panels,
                Shape = ShapeType.Diamond, Pattern = PatternType.Radial,
                Stagger = true,
                CellWidth = 0.8, CellHeight = 1.2,
                GapX = 0.0, GapY = -0.6, MinSize = 0.3, MaxSize = 0.95
            };

            // Uniform pattern with only MaxSize given (0.75). PanelDepth 0.2 is four times the
            // Mashrabiya screen's 0.05.
            p["Arched arcade"] = new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen,
                Shape = ShapeType.Arch, Pattern = PatternType.Uniform,
                CellWidth = 1.0, CellHeight = 2.0,
                GapX = 0.0, GapY = 0.0, MaxSize = 0.75,
                PanelDepth = 0.2
            };

            // CellHeight 0.87 against CellWidth 1.0 is close to √3/2 ≈ 0.866, the height of an
            // equilateral triangle with side 1.0.
            p["Triangle tessellation"] = new FacadeParameters
            {
                Type = FacadeType.Panels,
                Shape = ShapeType.Triangle, Pattern = PatternType.Diagonal,
                CellWidth = 1.0, CellHeight = 0.87,
                GapX = 0.04, GapY = 0.04, MinSize = 0.4, MaxSize = 0.95
            };

            // --- Openings (light control) ---
            p["Arched openings (void)"] = new FacadeParameters
            {
                Type = FacadeType.Panels,
                Shape = ShapeType.Arch, Pattern = PatternType.Uniform,
                Output = OutputMode.Void,
                CellWidth = 1.2, CellHeight = 2.4,
                GapX = 0.6, GapY = 0.8, MaxSize = 0.9
            };

            // Output Mixed adds VoidThreshold (0.35) to the Random sizing. MinSize is 0.55 here,
            // above that threshold.
            p["Pixel mix (solid + void)"] = new FacadeParameters
            {
                Type = FacadeType.Panels,
                Shape = ShapeType.Rectangle, Pattern = PatternType.Random,
                Output = OutputMode.Mixed, VoidThreshold = 0.35,
                CellWidth = 0.9, CellHeight = 0.9,
                GapX = 0.06, GapY = 0.06,
                MinSize = 0.55, MaxSize = 0.95, Seed = 21,
                Material = "Pelvatra - Champagne Aluminium"
            };

            // --- Voronoi (irregular organic cells) ---
            p["Voronoi cells (attractor)"] = new FacadeParameters
            {
                Type = FacadeType.VoronoiCells,
                Pattern = PatternType.Attractor,
                CellWidth = 0.9, CellHeight = 0.9, GapX = 0.05, Jitter = 0.85,
                MinSize = 0.45, MaxSize = 0.98, AttractorX = 0.3, AttractorY = 0.6, AttractorRadius = 0.7,
                Material = "Pelvatra - Bronze"
            };

            // Voronoi entries set only GapX and add Jitter (0.9 here, 0.85 above). Offset is
            // written out as 0.0 rather than left to the class default.
            p["Organic mashrabiya (Voronoi screen)"] = new FacadeParameters
            {
                Type = FacadeType.VoronoiScreen,
                Pattern = PatternType.Noise,
                CellWidth = 0.6, CellHeight = 0.6, GapX = 0.0, Jitter = 0.9,
                MinSize = 0.35, MaxSize = 0.85, Frequency = 1.2, PanelDepth = 0.06,
                Offset = 0.0,
                Material = "Pelvatra - White Composite"
            };

            // --- Sculpted (non-uniform flowing) ---
            p["Sculpted wave fins"] = new FacadeParameters
            {
                Type = FacadeType.SculptedFins,
                Pattern = PatternType.Uniform,
                FinSpacing = 0.35, FinThickness = 0.04,
                FinMinDepth = 0.08, FinMaxDepth = 0.6, Waves = 1.5, PhaseStep = 14.0,
                Material = "Pelvatra - Warm Timber"
            };

            // The sculpted types use Waves and PhaseStep instead of Frequency. This ribbon version
            // has tighter spacing (0.28 against 0.35), more waves (2.0 against 1.5) and a larger
            // step (20 against 14) than the fins above.
            p["Ribbon louvers (wave)"] = new FacadeParameters
            {
                Type = FacadeType.RibbonLouvers,
                Pattern = PatternType.Uniform,
                FinSpacing = 0.28, FinThickness = 0.03,
                FinMinDepth = 0.06, FinMaxDepth = 0.45, Waves = 2.0, PhaseStep = 20.0,
                Material = "Pelvatra - Champagne Aluminium"
            };

            // --- Blooming / morphing ---
            p["Blooming flowers (attractor)"] = new FacadeParameters
            {
                Type = FacadeType.Panels,
                Shape = ShapeType.Bloom, Pattern = PatternType.Attractor,
                CellWidth = 0.7, CellHeight = 0.7, GapX = 0.04, GapY = 0.04, Stagger = true,
                MinSize = 0.4, MaxSize = 0.98, AttractorX = 0.7, AttractorY = 0.45, AttractorRadius = 0.65,
                Material = "Pelvatra - Brass"
            };

            // The morph pattern runs left to right with GradientHorizontal. The size span is
            // narrow, 0.55 to 0.8, compared with the 0.15 to 0.85 of the ripple screen.
            p["Morph circle to square"] = new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen,
                Shape = ShapeType.MorphCircleSquare, Pattern = PatternType.GradientHorizontal,
                CellWidth = 0.5, CellHeight = 0.5, GapX = 0.0, GapY = 0.0,
                MinSize = 0.55, MaxSize = 0.8,
                Material = "Pelvatra - Corten Steel"
            };

            // --- Gothic / Moorish & nature dispersion ---
            p["Gothic arcade (void)"] = new FacadeParameters
            {
                Type = FacadeType.Panels,
                Shape = ShapeType.PointedArch, Pattern = PatternType.Uniform,
                Output = OutputMode.Void,
                CellWidth = 1.1, CellHeight = 2.6, GapX = 0.5, GapY = 0.7, MaxSize = 0.9
            };

            // Wave pattern on staggered scale panels, with Frequency 1.0 and a high size floor of
            // 0.55.
            p["Fish scales"] = new FacadeParameters
            {
                Type = FacadeType.Panels,
                Shape = ShapeType.FishScale, Pattern = PatternType.Wave,
                Stagger = true, CellWidth = 0.6, CellHeight = 0.6, GapX = 0.03, GapY = 0.03,
                MinSize = 0.55, MaxSize = 0.98, Frequency = 1.0,
                Material = "Pelvatra - Copper Patina"
            };

            // --- Morphing & cosmic screens ---
            p["Spiral stars screen"] = new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen,
                Shape = ShapeType.MorphStar, Pattern = PatternType.Spiral,
                CellWidth = 0.5, CellHeight = 0.5, GapX = 0.0, GapY = 0.0, MinSize = 0.4, MaxSize = 0.9,
                Frequency = 1.0,
                Material = "Pelvatra - Terracotta"
            };

            // Same Void output and Uniform pattern as the arched and Gothic openings. Only the
            // shape and the cell and gap sizes change.
            p["Moorish keyholes (void)"] = new FacadeParameters
            {
                Type = FacadeType.Panels,
                Shape = ShapeType.Keyhole, Pattern = PatternType.Uniform,
                Output = OutputMode.Void,
                CellWidth = 1.0, CellHeight = 1.8, GapX = 0.5, GapY = 0.6, MaxSize = 0.85
            };

            // The finest grid in this group: 0.3 cells whose sizes span 0.1 to 0.85 under the
            // Noise pattern.
            p["Noise perforation"] = new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen,
                Shape = ShapeType.CircleEllipse, Pattern = PatternType.Noise,
                CellWidth = 0.3, CellHeight = 0.3, GapX = 0.0, GapY = 0.0, MinSize = 0.1, MaxSize = 0.85, Frequency = 1.0,
                Material = "Pelvatra - Champagne Aluminium"
            };

            // Order matters. Because entries are written with the indexer, any helper that reuses
            // a key overwrites what an earlier step stored. The picture presets, added last, win
            // any such clash.
            AddNewPresets(p);
            AddBrickAndMorePresets(p);
            AddWorldMapPresets(p);
            AddScreenPresets(p);
            AddSignaturePresets(p);
            AddPicturePresets(p);

            // The dictionary's enumeration order is not part of its contract. Callers that need
            // the insertion order for a list should not rely on it.
            return p;
        }

        // -----------------------------------------------------------------
        // Pictures — the user's picture, projected onto the wall.
        // -----------------------------------------------------------------
        public static FacadeParameters PictureScreen()
        {
            // Every call returns a new object, so a caller can change the result without altering
            // the stored preset. ImageRepeat with Outline, MotifSize, BarWidth and FrameWidth
            // describes a repeated framed motif, and FitToWall is on.
            return new FacadeParameters
            {
                Type = FacadeType.Picture,
                ImageRepeat = true, Pattern = PatternType.Uniform,
                Outline = ScreenOutline.Rectangle,
                CellWidth = 1.2, CellHeight = 2.4, GapX = 0.02, GapY = 0.02,
                FitToWall = true, MotifSize = 0.6,
                BarWidth = 0.02, FrameWidth = 0.03, CornerRound = 0.0,
                PanelDepth = 0.006, MinSize = 0.35, MaxSize = 1.0,
                Material = "Pelvatra - Champagne Aluminium"
            };
        }

        /// <summary>
        /// All entries here use the Image pattern except the first, which reuses PictureScreen with
        /// a Uniform pattern and ImageRepeat.
        /// </summary>
        private static void AddPicturePresets(Dictionary<string, FacadeParameters> p)
        {
            // Stores the PictureScreen result from this one call. Later PictureScreen calls return
            // separate objects that are not linked to this entry.
            p["Your picture · Pattern (recognised and repeated)"] = PictureScreen();

            // The only preset here with ImageExact, ImageFit 1 and ImageThreshold 0.5. No cell
            // sizes or gaps are given, so those keep the class defaults.
            p["Your picture · Exact (traced as it is)"] = new FacadeParameters
            {
                Type = FacadeType.Picture, Shape = ShapeType.Rectangle,
                Pattern = PatternType.Image, ImageExact = true, ImageFit = 1,
                ImageThreshold = 0.5, ImageContrast = 1.0, PanelDepth = 0.03,
                Material = "Pelvatra - Champagne Aluminium"
            };

            // Z(x,y) = brightness — the picture is born as a real 3D surface.
            p["Your picture · As it is (3D relief)"] = new FacadeParameters
            {
                Type = FacadeType.Picture, Shape = ShapeType.Rectangle,
                Pattern = PatternType.Image, ImageFit = 0, ImageContrast = 1.2,
                CellWidth = 0.25, CellHeight = 0.25, GapX = 0.005, GapY = 0.005,
                MinSize = 0.98, MaxSize = 0.98, PanelDepth = 0.02, RaiseVary = 0.18,
                Material = "Pelvatra - Champagne Aluminium"
            };

            // Compared with the 3D relief above: smaller cells (0.2 against 0.25), higher contrast
            // (1.4 against 1.2) and RaiseVary 0.45 against 0.18. MinSize and MaxSize stay equal at
            // 0.98, so cell size does not vary.
            p["Your picture · Deep relief"] = new FacadeParameters
            {
                Type = FacadeType.Picture, Shape = ShapeType.Rectangle,
                Pattern = PatternType.Image, ImageFit = 0, ImageContrast = 1.4,
                CellWidth = 0.2, CellHeight = 0.2, GapX = 0.004, GapY = 0.004,
                MinSize = 0.98, MaxSize = 0.98, PanelDepth = 0.02, RaiseVary = 0.45,
                Material = "Pelvatra - White Composite"
            };

            // Uses the PerforatedScreen type rather than Picture, with the Image pattern driving
            // round holes on a 0.14 grid. Sizes span 0.08 to 0.95.
            p["Perforated portrait from your picture (load a picture)"] = new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen, Shape = ShapeType.CircleEllipse,
                Pattern = PatternType.Image, ImageFit = 0, ImageContrast = 1.3,
                CellWidth = 0.14, CellHeight = 0.14, GapX = 0.0, GapY = 0.0,
                MinSize = 0.08, MaxSize = 0.95, PanelDepth = 0.03,
                Material = "Pelvatra - Bronze"
            };

            // Unlike the relief presets, MinSize 0.10 and MaxSize 1.0 differ. This gives the Image
            // pattern a wide size range on 0.40 cells with 0.030 gaps.
            p["Your picture · Pixel mural"] = new FacadeParameters
            {
                Type = FacadeType.Picture, Shape = ShapeType.Rectangle,
                Pattern = PatternType.Image, ImageFit = 0, ImageContrast = 1.3,
                CellWidth = 0.40, CellHeight = 0.40, GapX = 0.030, GapY = 0.030,
                MinSize = 0.10, MaxSize = 1.0, PanelDepth = 0.05,
                Material = "Pelvatra - Corten Steel"
            };
        }

        /// <summary>
        /// Mixes every facade type used in this file. Kinetic entries choose a KineticType and a
        /// Projection, while sculpted and ribbon entries use Waves and PhaseStep.
        /// </summary>
        private static void AddSignaturePresets(Dictionary<string, FacadeParameters> p)
        {
            // Bloom shape on a Checker pattern. The sizes span 0.35 to 0.95.
            p["Signature · Iris diaphragms (light-controlling apertures)"] = new FacadeParameters
            {
                Type = FacadeType.Panels,
                Shape = ShapeType.Bloom, Pattern = PatternType.Checker,
                CellWidth = 0.9, CellHeight = 0.9, GapX = 0.05, GapY = 0.05,
                MinSize = 0.35, MaxSize = 0.95, PanelDepth = 0.06,
                Material = "Pelvatra - Champagne Aluminium"
            };

            p["Signature · Disc skin (thousands of aluminium discs)"] = new FacadeParameters
            {
                Type = FacadeType.Panels,
                Shape = ShapeType.CircleEllipse, Pattern = PatternType.Noise, Stagger = true,
                CellWidth = 0.45, CellHeight = 0.45, GapX = 0.02, GapY = 0.02,
                MinSize = 0.75, MaxSize = 0.95, PanelDepth = 0.12, Frequency = 0.8,
                Material = "Pelvatra - Champagne Aluminium"
            };

            // Kinetic presets set no MinSize or MaxSize. They give a KineticType, a pattern and
            // Projection (0.45 here) on large 2.2 × 1.9 cells.
            p["Signature · Desert mashrabiya (opening with the sun)"] = new FacadeParameters
            {
                Type = FacadeType.Kinetic, Kinetic = KineticType.AlBaharTriangles,
                Pattern = PatternType.Sunburst, CellWidth = 2.2, CellHeight = 1.9,
                Projection = 0.45,
                Material = "Pelvatra - White Composite"
            };

            p["Signature · Rain of light (layered star dome screen)"] = new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen, Shape = ShapeType.SixStar,
                Pattern = PatternType.Radial, CellWidth = 0.35, CellHeight = 0.35,
                GapX = 0.0, GapY = 0.0, MinSize = 0.15, MaxSize = 0.9, PanelDepth = 0.04,
                Material = "Pelvatra - Bronze"
            };

            // PanelDepth 0.25 is far deeper than the 0.06 of the other Voronoi screen. The
            // attractor sits at 0.5, 0.35 with radius 0.8.
            p["Signature · Coral exoskeleton (deep Voronoi bones)"] = new FacadeParameters
            {
                Type = FacadeType.VoronoiScreen, Pattern = PatternType.Attractor,
                CellWidth = 0.9, CellHeight = 0.9, Jitter = 0.95, MinSize = 0.2,
                MaxSize = 0.9, AttractorX = 0.5, AttractorY = 0.35, AttractorRadius = 0.8,
                PanelDepth = 0.25, Offset = 0.0,
                Material = "Pelvatra - White Composite"
            };

            // Jitter is 1.0, the highest value in this file. Mixed output with VoidThreshold 0.25
            // is paired with GlassInVoids, which only this preset sets.
            p["Signature · Bubble skin (ETFE cells + glass)"] = new FacadeParameters
            {
                Type = FacadeType.VoronoiCells, Pattern = PatternType.Noise,
                CellWidth = 1.4, CellHeight = 1.4, GapX = 0.08, Jitter = 1.0,
                MinSize = 0.85, MaxSize = 0.98, Frequency = 0.6,
                Output = OutputMode.Mixed, VoidThreshold = 0.25, GlassInVoids = true,
                Material = "Pelvatra - White Composite"
            };

            // MinSize 0.05 against MaxSize 0.98 gives the FadeBottomRight pattern almost the full
            // span, and Mixed output with VoidThreshold 0.3 is added on top. Seed is fixed at 33.
            p["Signature · Dissolving pixel cloud"] = new FacadeParameters
            {
                Type = FacadeType.Panels, Shape = ShapeType.Rectangle,
                Pattern = PatternType.FadeBottomRight,
                CellWidth = 0.6, CellHeight = 0.6, GapX = 0.02, GapY = 0.02,
                MinSize = 0.05, MaxSize = 0.98, Seed = 33,
                Output = OutputMode.Mixed, VoidThreshold = 0.3,
                Material = "Pelvatra - Black Marble"
            };

            // Surface picks the flowing form (Dunes here, Vortex next), and Pattern is left at its
            // default. FinMaxDepth 0.9 against FinMinDepth 0.05 gives an 18-to-1 depth ratio.
            p["Signature · Timber dunes (flowing contour fins)"] = new FacadeParameters
            {
                Type = FacadeType.SculptedFins, Surface = KineticSurface.Dunes,
                FinSpacing = 0.25, FinThickness = 0.03, FinMinDepth = 0.05,
                FinMaxDepth = 0.9, Waves = 1.2, PhaseStep = 10.0,
                Material = "Pelvatra - Warm Timber"
            };

            p["Signature · Vortex (swirling white fins)"] = new FacadeParameters
            {
                Type = FacadeType.SculptedFins, Surface = KineticSurface.Vortex,
                FinSpacing = 0.22, FinThickness = 0.03, FinMinDepth = 0.05,
                FinMaxDepth = 0.8, Waves = 1.6, PhaseStep = 12.0,
                Material = "Pelvatra - White Composite"
            };

            // Sets neither Pattern nor Surface, so both keep their defaults. Only the fin sizes,
            // Waves and PhaseStep are given.
            p["Signature · Fluid bands (sweeping horizontal ribbons)"] = new FacadeParameters
            {
                Type = FacadeType.RibbonLouvers, FinSpacing = 0.45,
                FinThickness = 0.04, FinMinDepth = 0.1, FinMaxDepth = 0.9,
                Waves = 1.0, PhaseStep = 9.0,
                Material = "Pelvatra - White Composite"
            };

            // The only preset here that gives MinRotation and MaxRotation, a ±12 span, on top of a
            // GradientVertical pattern and Stagger.
            p["Signature · Dragon scales (copper shingles)"] = new FacadeParameters
            {
                Type = FacadeType.Panels, Shape = ShapeType.FishScale,
                Pattern = PatternType.GradientVertical, Stagger = true,
                CellWidth = 0.45, CellHeight = 0.45, GapX = 0.01, GapY = 0.01,
                MinSize = 0.6, MaxSize = 1.0, MinRotation = -12, MaxRotation = 12,
                PanelDepth = 0.05,
                Material = "Pelvatra - Copper Patina"
            };

            // Folded diamonds driven by a Wave pattern with Frequency 1.2 and Projection 0.4.
            p["Signature · Origami gold (folded diamond skin)"] = new FacadeParameters
            {
                Type = FacadeType.Kinetic, Kinetic = KineticType.FoldedDiamonds,
                Pattern = PatternType.Wave, CellWidth = 1.2, CellHeight = 1.2,
                Projection = 0.4, Frequency = 1.2,
                Material = "Pelvatra - Brass"
            };

            // Attractor at 0.35, 0.6 with radius 0.7, close to the Voronoi attractor preset's 0.3,
            // 0.6 and 0.7.
            p["Signature · Breathing petals (attractor)"] = new FacadeParameters
            {
                Type = FacadeType.Kinetic, Kinetic = KineticType.ScalePetals,
                Pattern = PatternType.Attractor, CellWidth = 0.8, CellHeight = 0.8,
                Projection = 0.35, AttractorX = 0.35, AttractorY = 0.6, AttractorRadius = 0.7,
                Material = "Pelvatra - Champagne Aluminium"
            };

            // Very large cells (3.0 × 4.0) with DiagridAngle 62, BarWidth 0.3 and PanelDepth 0.35.
            p["Signature · Exoskeleton diagrid (bold white)"] = new FacadeParameters
            {
                Type = FacadeType.Diagrid, Pattern = PatternType.Uniform,
                CellWidth = 3.0, CellHeight = 4.0, DiagridAngle = 62.0,
                BarWidth = 0.3, PanelDepth = 0.35,
                Material = "Pelvatra - White Composite"
            };

            // AttractorBand uses BandWidth 0.3 and BandAngle 30 with an attractor point, but no
            // AttractorRadius is set, so that value keeps its default.
            p["Signature · Optical cubes (op-art relief)"] = new FacadeParameters
            {
                Type = FacadeType.Rhombille, Pattern = PatternType.AttractorBand,
                CellWidth = 0.9, CellHeight = 0.9, MinSize = 0.2, MaxSize = 0.95,
                BandWidth = 0.3, BandAngle = 30.0, AttractorX = 0.7, AttractorY = 0.3,
                PanelDepth = 0.15,
                Material = "Pelvatra - Bronze"
            };

            // Tall narrow cells (0.35 × 0.9) for the wave slot shape, with the Wave pattern at
            // Frequency 1.4.
            p["Signature · Corten wave slots"] = new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen, Shape = ShapeType.WaveSlot,
                Pattern = PatternType.Wave, CellWidth = 0.35, CellHeight = 0.9,
                GapX = 0.0, GapY = 0.0, MinSize = 0.2, MaxSize = 0.9, Frequency = 1.4,
                PanelDepth = 0.03,
                Material = "Pelvatra - Corten Steel"
            };

            // Falling cloth with folds (drapes)
            p["Signature · Liquid metal curtain"] = new FacadeParameters
            {
                Type = FacadeType.Drape, DrapeFolds = 11.0,
                Material = "Pelvatra - Brass"
            };
        }

        // -----------------------------------------------------------------
        // Geographic patterns — screen and panel shapes follow a world map
        // region; areas outside the region are weighted by MapOthers.
        // -----------------------------------------------------------------
        private static void AddWorldMapPresets(Dictionary<string, FacadeParameters> p)
        {
            // Every geographic preset starts from this base: the WorldMap pattern, a region name
            // and FitToWall on. The region is passed as a plain string, so a misspelt name is not
            // caught here.
            Func<FacadeType, ShapeType, string, FacadeParameters> mk =
                (t, sh, region) => new FacadeParameters
                {
                    Type = t, Shape = sh, Pattern = PatternType.WorldMap,
                    MapRegion = region, FitToWall = true
                };

            // x is reused as a variable, but each block gets a new object from mk, finishes
            // setting it, and only then stores it. No two entries are built from the same object.
            FacadeParameters x;
            // MapOthers 0.0 gives areas outside the region no weight. MapSoft 0.3 is set here but
            // not on the pixel globe below.
            x = mk(FacadeType.PerforatedScreen, ShapeType.CircleEllipse, "World without Antarctica");
            x.CellWidth = 0.16; x.CellHeight = 0.16; x.GapX = 0.0; x.GapY = 0.0;
            x.MinSize = 0.06; x.MaxSize = 0.90; x.MapOthers = 0.0; x.MapSoft = 0.3;
            x.Material = "Pelvatra - Champagne Aluminium";
            p["Geographic · The globe in perforations"] = x;

            // Same region and MapOthers as the perforated globe. Rectangular panels use a 0.22
            // grid with 0.03 gaps and no MapSoft.
            x = mk(FacadeType.Panels, ShapeType.Rectangle, "World without Antarctica");
            x.CellWidth = 0.22; x.CellHeight = 0.22; x.GapX = 0.03; x.GapY = 0.03;
            x.MinSize = 0.12; x.MaxSize = 1.0; x.MapOthers = 0.0;
            x.Material = "Pelvatra - Corten Steel";
            p["Geographic · Pixel globe (panels)"] = x;

            // The only world preset using the region "World" rather than "World without
            // Antarctica". It also adds MapBorders and Stagger.
            x = mk(FacadeType.Panels, ShapeType.CircleEllipse, "World");
            x.CellWidth = 0.20; x.CellHeight = 0.20; x.GapX = 0.02; x.GapY = 0.02;
            x.MinSize = 0.15; x.MaxSize = 0.95; x.MapOthers = 0.0; x.MapBorders = true;
            x.Stagger = true;
            x.Material = "Pelvatra - Brass";
            p["Geographic · Dot globe with borders"] = x;

            // MapOthers 0.4 is the highest in this group, giving the neighbouring areas the most
            // weight. The grid is a fine 0.14 hexagon grid with borders.
            x = mk(FacadeType.PerforatedScreen, ShapeType.Hexagon, "Middle East");
            x.CellWidth = 0.14; x.CellHeight = 0.14; x.GapX = 0.0; x.GapY = 0.0;
            x.MinSize = 0.05; x.MaxSize = 0.92; x.MapOthers = 0.4; x.MapBorders = true;
            x.Stagger = true;
            x.Material = "Pelvatra - Bronze";
            p["Geographic · Middle East (neighbours lighter)"] = x;

            x = mk(FacadeType.PerforatedScreen, ShapeType.IslamicStar, "Arab world");
            x.CellWidth = 0.18; x.CellHeight = 0.18; x.GapX = 0.0; x.GapY = 0.0;
            x.MinSize = 0.05; x.MaxSize = 0.90; x.MapOthers = 0.25;
            x.Material = "Pelvatra - Brass";
            p["Geographic · Arab region (star screen)"] = x;

            // Single-country region at MapOthers 0.30 with borders. Cells of 0.15 with 0.02 gaps.
            x = mk(FacadeType.Panels, ShapeType.Rectangle, "Jordan");
            x.CellWidth = 0.15; x.CellHeight = 0.15; x.GapX = 0.02; x.GapY = 0.02;
            x.MinSize = 0.1; x.MaxSize = 1.0; x.MapOthers = 0.30; x.MapBorders = true;
            x.Material = "Pelvatra - Sandstone";
            p["Geographic · One country with its neighbours (Jordan)"] = x;

            x = mk(FacadeType.Panels, ShapeType.CircleEllipse, "Europe");
            x.CellWidth = 0.16; x.CellHeight = 0.16; x.GapX = 0.02; x.GapY = 0.02;
            x.MinSize = 0.1; x.MaxSize = 0.95; x.MapOthers = 0.2; x.MapBorders = true;
            x.Material = "Pelvatra - Champagne Aluminium";
            p["Geographic · Europe in dots"] = x;

            // Fins ignore the Rectangle shape passed to mk. FinMinAngle and FinMaxAngle are both
            // 0, so the angle span is zero and only depth (0.05 to 0.45) is left to vary. MapSoft
            // is 0.6.
            x = mk(FacadeType.VerticalFins, ShapeType.Rectangle, "Africa");
            x.FinSpacing = 0.18; x.FinThickness = 0.03; x.FinMinDepth = 0.05; x.FinMaxDepth = 0.45;
            x.FinMinAngle = 0; x.FinMaxAngle = 0; x.MapOthers = 0.15; x.MapSoft = 0.6;
            x.Material = "Pelvatra - Terracotta";
            p["Geographic · Africa in fins (depth)"] = x;

            // MinSize 0.0 lets the lower end of the size range reach zero. Projection 0.25 sets
            // the pyramid height scale for this kinetic type.
            x = mk(FacadeType.Kinetic, ShapeType.Rectangle, "Asia");
            x.Kinetic = KineticType.Pyramids; x.CellWidth = 0.35; x.CellHeight = 0.35;
            x.MinSize = 0.0; x.MaxSize = 1.0; x.Projection = 0.25; x.MapOthers = 0.2; x.MapSoft = 0.4;
            x.Material = "Pelvatra - Copper Patina";
            p["Geographic · Asia in kinetic pyramids"] = x;

            // MapSoft 0.5 is used on a 0.14 circle grid with MapOthers 0.25.
            x = mk(FacadeType.PerforatedScreen, ShapeType.CircleEllipse, "South America");
            x.CellWidth = 0.14; x.CellHeight = 0.14; x.GapX = 0.0; x.GapY = 0.0;
            x.MinSize = 0.05; x.MaxSize = 0.9; x.MapOthers = 0.25; x.MapSoft = 0.5;
            x.Material = "Pelvatra - Champagne Aluminium";
            p["Geographic · South America (soft coasts)"] = x;
        }
    }
}
