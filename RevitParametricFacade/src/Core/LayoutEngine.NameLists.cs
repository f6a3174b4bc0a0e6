using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    public static partial class LayoutEngine
    {
        /// <summary>
        /// Built once, the first time the class is used. An exception in BuildPresets makes every
        /// later use of LayoutEngine fail, not just preset lookups.
        /// </summary>
        public static readonly Dictionary<string, FacadeParameters> Presets = BuildPresets();

        /// <summary>
        /// Anything that stores a position in this list depends on its order. Add new names at the
        /// end so earlier positions keep their meaning.
        /// </summary>
        public static readonly string[] CellStyleNames = {
            "Bone openings (organic Voronoi skin)", "Honeycomb (rounded hexagons)",
            "Halftone flow (ovals along a flow)", "Pebbles (raised rounded stones)",
            "Contour rings (ripples around each cell)"
        };

        /// <summary>
        /// Positional, like the other name lists. Inserting a name mid-list changes what every
        /// later stored index shows.
        /// </summary>
        public static readonly string[] SurfaceNames = {
            "Classic (wave per blade)", "Sine wave", "Double wave", "Ripple (from a point)",
            "Dunes", "Twist", "Bulge (attractor)", "Saddle", "Diagonal waves", "Terrain (noise)",
            "Vortex", "Pulse", "Mountains", "Cascade (deep at the bottom)", "Bloom (three bumps)", "Canyon"
        };

        /// <summary>
        /// Ways to choose each cell's depth in Brick pattern - the existing
        /// wave modes, plus values that follow the brick pattern itself.
        /// </summary>
        public static readonly string[] BrickWaveModes = {
            "Horizontal waves", "Vertical waves", "Diagonal waves",
            "Ripples from the point", "Random steps", "Follow the pattern"
        };

        // Floor panels (grid panels on the floor family) have no brick, no
        // undulation and no panel outline - a single advanced pattern. Each
        // style is a complete settings set.
        public static readonly Dictionary<string, FacadeParameters> FloorPresets = BuildFloorPresets();
        /// <summary>
        /// PaveOffered indexes into this list. Indices 1 (flowing bands) and 8 (herringbone) are
        /// absent from it, so those styles stay here only for projects that already use them.
        /// </summary>
        public static readonly string[] PaveStyleNames = {
            "Marble cabochon (rounded squares, dark stars)",
            "Flowing bands (terrazzo / Burle Marx curves)",
            "Ring joints (interlocking circles)",
            "Grass grid (pavers shrink towards the tree)",
            "Voronoi bloom (squares break into cells)",
            "Slabs and grass strips (with lawn squares)",
            "Pixel edge (planks stepping into the lawn)",
            "Circle and bone pavers (grass between)",
            "Herringbone grass pavers",
            "Plank gradient (light to dark)"
        };
        // Styles the app offers (a project may still carry the others;
        // their roles live on for the pattern library).
        public static readonly int[] PaveOffered = { 0, 2, 3, 4, 5, 6, 7, 9 };

        /// <summary>
        /// The comment line inside the initializer adds no entry. Positions run straight through
        /// from "Islamic 8-point stars" at 0.
        /// </summary>
        public static readonly string[] MotifNames = {
            "Islamic 8-point stars", "Islamic 6-point stars", "Islamic 12-point rosettes",
            "Islamic octagons and 4-point stars", "Islamic girih (4.6.12)", "Stars and crosses",
            "Circle lattice", "Flower of life (overlapping circles)", "Chinese fretwork", "Greek key spirals",
            "Interlocking squares", "Basket weave", "Diagonal lattice", "Triangle grid", "Honeycomb",
            "Tumbling cubes", "Fish scales", "Art deco fans", "Waves",
            "Brick slots", "Vertical bars", "Bent bars (parallel jogs)", "Bars with branches",
            "Dash bars (modern)", "Art deco slots and diamonds", "Shattered lines", "Mondrian blocks",
            "Voronoi gradient (organic)", "Pebbles", "Halftone dots",
            "Halftone triangles", "Falling leaves", "Tree branches", "Arabesque vines (floral)",
            "Swirls and scrolls", "Bamboo", "Flowers",
            // Grasshopper source designs (reconstructed from the definitions):
            "Hexagons: open / half / closed triangles", "Cube rhombi (gradient)",
            "Woven curves (organic)", "Flowing ribbons", "Peacock fans",
            "Interlocking crosses", "Rosettes with circles", "Asanoha (hemp leaf)",
            "Overlapping circles", "Branches with maple leaves", "Linked rings",
            "Rhombus stars", "Sunburst rays", "Quatrefoils", "Striped cubes",
            "Moroccan trellis (lanterns)"
        };

        /// <summary>
        /// Outline choices for a panel. Floor panels carry no outline, as noted above.
        /// </summary>
        public static readonly string[] OutlineNames =
        {
            "Rectangle", "Round arch", "Pointed arch", "Ogee (onion) arch",
            "Horseshoe arch", "Lobed (cusped) arch", "Quatrefoil", "Circle / oval", "Octagon"
        };

        // Screen motifs that traced as closed paths are holes laid right over
        // the surface: the mesh beneath them would show through. (The stars
        // and lattices are line work - they stay.)
        static readonly HashSet<ScreenMotif> HoleMotifs = new HashSet<ScreenMotif>
        {
            ScreenMotif.BasketWeave, ScreenMotif.BrickSlots, ScreenMotif.ArtDecoSlots,
            ScreenMotif.VoronoiGradient, ScreenMotif.Pebbles, ScreenMotif.HalftoneDots,
            ScreenMotif.HalftoneTriangles, ScreenMotif.Leaves, ScreenMotif.HexTriangles,
            ScreenMotif.CubeRhombi, ScreenMotif.RhombusStars, ScreenMotif.StripedCubes
        };

        /// <summary>
        /// Display names in the same positional form as the other lists.
        /// </summary>
        public static readonly string[] TreeLayoutNames =
        {
            "Grid", "Staggered grid", "Avenue (two rows along the length)", "One row along the middle",
            "Random scatter", "Groves (groups of trees)", "Around the edge",
            "Rings around the centre", "Where the pattern is lightest", "Diagonal grid"
        };

        // How each pit opening is shaped (TreePitShape enum order).
        public static readonly string[] TreePitShapeNames =
        {
            "Circle", "Square", "Rounded square", "Hexagon", "Octagon", "Organic",
            "Ellipse", "Long planter strip", "Flower (six petals)", "Star (five points)",
            "Rounded triangle", "Teardrop", "Kidney (bean)", "Squircle", "Lens (pointed oval)", "Cross (plus)"
        };

        // How each pit's height is chosen (TreeHeightBy enum order).
        public static readonly string[] TreeHeightByNames =
        {
            "Random", "The pattern", "Along the length (low to high)",
            "From the centre (tallest in the middle)", "All the same"
        };

        /// <summary>
        /// The class is static, so every section that locks on this object runs one at a time
        /// across the whole process, whichever caller enters it.
        /// </summary>
        static readonly object tileLock = new object();

        // A traced stroke: a path, its width, and whether it closes.
        class Stroke
        {
            /// <summary>
            /// In motif units, like the width.
            /// </summary>
            public System.Collections.Generic.List<Pt2> Pts;
            /// <summary>
            /// In the same motif units as Pts, so both scale together when placed.
            /// </summary>
            public double W;
            /// <summary>
            /// False means an open polyline. Its ends then take caps, which are half-circles when
            /// Round is set.
            /// </summary>
            public bool Closed;
            public bool Round;   // end caps as half-circles (blob edges)
        }

        // Motif output is carried in motif units: strokes with their width,
        // solid shapes on top, and hole paths to cut out of the surface.
        class MotifOut
        {
            public List<Stroke> Strokes = new List<Stroke>();
            /// <summary>
            /// Closed paths cut out of the surface, unlike strokes, which add material.
            /// </summary>
            public PathsD Holes = new PathsD();
            public PathsD Solids = new PathsD();
            /// <summary>
            /// Marks output whose closed paths are openings over the surface, as listed in
            /// HoleMotifs.
            /// </summary>
            public bool HoleMotif;
        }

        // One tree's pit: position, pit radii, rotation, an irregularity
        // strength and per-boundary-point wobbles (organic pits).
        class Pit
        {
            public double X, Y;
            /// <summary>
            /// Separate radii let a pit be oval. Equal values give a round pit.
            /// </summary>
            public double Rx, Ry;
            public double Rot;
            /// <summary>
            /// Irregularity strength. It scales the per-point wobbles in Ph.
            /// </summary>
            public double F;
            /// <summary>
            /// One wobble per boundary point, so its length sets how finely an organic pit is
            /// traced.
            /// </summary>
            public double[] Ph;
        }

        /// <summary>
        /// One repeating tile of a designed picture - its openings, plus the
        /// box it repeats in.
        /// </summary>
        public sealed class PictureTile
        {
            public PathsD Openings = new PathsD();
            public List<double[]> Box = new List<double[]>();
            /// <summary>
            /// Starts at 0 while By starts at 1. A new tile has no usable width until Bx is set.
            /// </summary>
            public double Bx;
            public double By = 1;
            public bool RepeatsAcross;
            public bool RepeatsUp;
            /// <summary>
            /// A value of 1 means a single copy across, with no extra repeats.
            /// </summary>
            public int CopiesAcross = 1;
            public int CopiesUp = 1;
            public bool DarkPlate;
            public double OpenShare;
            public double Pixels;
        }
    }
}
