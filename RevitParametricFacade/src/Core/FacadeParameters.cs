using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Plain mutable settings read by the engine; fields without an initializer start at their type
    /// default: 0, false, null or the first enum member.
    /// </summary>
    public class FacadeParameters
    {
        public FacadeType Type;
        public ShapeType Shape;
        public PatternType Pattern;
        public bool Stagger = false;
        /// <summary>
        /// MaxRotation has no initializer, so the range starts as 0 to 0 until it is set.
        /// </summary>
        public double MinRotation = 0, MaxRotation;
        public double FinMinAngle = 0;                // fins: rotation range, like panels
        public double FrameWidth;
        public KineticSurface Surface;
        public KineticType Kinetic;
        public bool Beads = false;
        public IslamicTiling Tiling;
        public double StrapGap = 0;
        public bool Backing = false;
        public int BrickWaveMode = 0;                 // 0 stacked, 1 half-bond, 2 basket weave
        public double PlanterRatio = 0;               // 0 uniform, else stacked end blocks are planters
        public int MixMode = 0;                       // 0 none, 1 blocks, 2 glass in blocks, 3 joints
        public bool JointFill = false;
        public double TreePitSpacing;
        public int TreeLayout = 0;                    // 0 through, 1 alternating, 2 facing, 3 echelon
        public int TreePitShape = 0;                  // 0 rectangle, 1 circle
        public double TreePitVary = 0;
        public double TreeAngle;
        public bool TreeTurnRandom = false;
        public double TreeKerbHeight = 0;             // >0 pits with a kerb wall
        public double TreeKerbHeightMax = 0;          // >0 varies the kerb wall height in the range
        public int TreeHeightBy = 0;                  // 0 countertop, 1 per bed, 2 per index (sloped sequences)
        public bool TreeSeat = false;                 // a seat ring around each tree pit
        /// <summary>
        /// Master switch: with this off ActiveLines returns an empty list even when Lines holds
        /// enabled entries.
        /// </summary>
        public bool CurveOn = false;                  // a paving curve cutting into the wall
        /// <summary>
        /// Passed on as Floor of the fallback line in ActiveLines.
        /// </summary>
        public double CurveFloor = 0;                 // 0 follows the wall
        /// <summary>
        /// Can be swapped for null or hold null entries; ActiveLines skips both.
        /// </summary>
        public List<ClosingLine> Lines = new List<ClosingLine>();
        public double PatAngle = 0;
        public int PatMirror = 0;                     // 0 all, 1 top, 2 bottom, 3 checker, 4 two types
        public int Blend = 0;                         // which mirror sides blend
        public double PatBias = 0;
        public double PatContrast;
        public int PatSteps;
        public double PatRough = 0;
        public bool ThickVary = false;
        public double RaiseVary = 0;
        public double JointDepth = 0;
        /// <summary>
        /// No initializer, so this is null until assigned, and Clone leaves the copy sharing the
        /// same list.
        /// </summary>
        public List<double[]> MorePoints;
        public double PatScale = 1;                    // global motif size
        public int PatRepeat = 1;                      // 1 twice, 2 four times, 3 nine
        /// <summary>
        /// -1 is a marker meaning reuse the main Pattern rather than naming a second one.
        /// </summary>
        public int Pattern2 = -1;                      // second pattern for Blend (-1 = same as main)
        public double Blend2 = 0.5;                   // tile share of the second pattern
        public double ThickMin = 0.01, ThickMax = 0.06; // Map-Thickness range, feet
        public double AttractorX = 0.5, AttractorY = 0.5;
        public double AttractorRadius = 0.6;
        public double Roundness = 0.8;
        public double Frequency = 1.5;
        public int Seed = 7;
        public double VoidThreshold = 0.5;
        public string Material = "";
        public int CellStyle = 0;                     // 0 free Voronoi, 1 honeycomb, 2 Moroccan, 3 square
        public int PaveStyle = 0;                     // 0 quads, 1 tris, 2 hex, 3 pentagons - draped grid type
        public bool DensityByField = false;            // panels shrink where the field wants less
        public double GlassRecess = 0.05;
        public bool FitToWall = true;
        public double MassCutDepth = 1;                // Hole Cut: how far the void goes through, feet
        public string GlassMaterial = "Pelvatra - Glass";
        public bool Invert = false;
        public OutputMode Output;
        public bool ReplaceExisting = true;
        public bool GlassInVoids = false;             // glass where the pattern has holes
        public bool AvoidText = true;                 // routines step around poché line-work
        public double Offset = 0;
        public string MapRegion = "World";
        public string PatternImage = "";
        public double ImageTiles = 3;
        public double ImageContrast = 1.2;
        public double ImageThreshold = 0.5;
        public int ImageFit = 0;                      // 0 cover and crop, 1 whole image, 2 tiles
        public bool ImageExact = false;                // keep the pixel lights and darks, no contrast pass
        public bool ImageSwap = false;                 // flip which value reads as the holes
        public bool ImageRepeat = false;               // tile the image instead of stretching it once
        public int Side = 0;                           // which wall face the engine generates on
        public string ShapePts = "";                  // a drawn shape for the shape control, feet
        public string ShapeImage = "";                // an image instead: black where the wall goes
        public double ShapeThreshold = 0.5;
        public bool ShapeLight = false;               // the light part is the shape, not the dark
        public double MapZoom = 1;                     // scale the whole image, below 1 shows less of it
        public bool MapFill = false;                   // fill the whole surface instead of just the outline
        public double MapSoft;                         // where in the value a pixel counts as light
        public double MapOthers = 0.35;                // water, ice, rock, desert, bare ground
        public bool MapBorders = false;                // country borders, and the squares around cities
        public double MotifSize = 0.3;                 // how big each motif is, fraction of a bay
        public ScreenMotif Motif;
        public ScreenOutline Outline;
        public double CornerRound = 0.006;             // rounded outline corners, feet
        public double MotifAngle = 0;                  // rotation in plan, degrees
        public bool Mirror = true;                     // alternate motifs mirrored or rotated
        public bool OneScreen = false;                 // one screen for the whole wall
        public bool Continuous = false;                // full 360 of Islamic work round one column
        public double BorderWidth = 0;                 // a plain border around the screen, feet
        public ScreenMotif BorderMotif;
        public bool Medallion = false;
        public ScreenMotif MedallionMotif = ScreenMotif.IslamicRosette12;
        public double MedallionSize = 0.6;             // bigger motif marking each tile, fraction of a bay
        public double SlatGap = 0.02;                 // film: a plain slat between cuts, 0 = cuts touching
        public double SlatWidth;                      // slat strip width, fraction of the bay height

        public FacadeParameters Clone()
        {
            // MemberwiseClone copies the fields as they stand, so reference members such as
            // MorePoints still point at the original's objects.
            FacadeParameters c = (FacadeParameters)MemberwiseClone();
            // Lines alone is handed to ClosingLines.Copy instead of keeping the shared reference
            // left by MemberwiseClone.
            c.Lines = ClosingLines.Copy(Lines);
            return c;
        }

        /// <summary>The enabled lines to pass along (new list; falls back to the single Curve* settings).</summary>
        public List<ClosingLine> ActiveLines()
        {
            // Always a fresh list, never null, so callers may add or remove entries without
            // touching Lines; empty whenever CurveOn is false.
            var a = new List<ClosingLine>();
            if (!CurveOn) return a;
            // A non-empty Lines wins outright: if every entry is off or null the result is empty,
            // and the single Curve* settings are used only when Lines is null or empty and
            // CurvePts holds text.
            if (Lines != null && Lines.Count > 0)
            {
                foreach (var l in Lines)
                    if (l != null && l.On) a.Add(l);
            }
            else if (!string.IsNullOrEmpty(CurvePts))
                a.Add(new ClosingLine { Kind = CurveKind, Pts = CurvePts, Width = CurveWidth, Floor = CurveFloor });
            return a;
        }

        /// <summary>
        /// Columns by Rows cells, e.g. 10 by 6 gives 60 panel positions.
        /// </summary>
        public int Columns = 10;                      // panel grid columns
        public int Rows = 6;                          // panel grid rows
        public double CellWidth = 1.0;                // max panel footprint, feet
        public double CellHeight = 1.0;               // max panel footprint, feet
        public double GapX = 0.1;
        public double GapY = 0.1;
        /// <summary>
        /// With the default 1.0 ft cells, 0.35 to 0.9 gives panels from 0.35 ft to 0.9 ft across.
        /// </summary>
        public double MinSize = 0.35;                 // panel size range, fraction of max footprint
        public double MaxSize = 0.9;
        public double PanelDepth = 0.08;              // panel thickness, feet
        public double FinSpacing = 0.5;
        public double FinThickness = 0.04;
        /// <summary>
        /// Both default to 0.3, so fins start at one depth until the two are set apart.
        /// </summary>
        public double FinMinDepth = 0.3;
        public double FinMaxDepth = 0.3;
        public double FinMaxAngle = 60;
        public double Jitter = 0.7;                   // scatter

        // Parametric structure
        public double DiagridAngle = 60;
        public double BarWidth = 0.12;
        public double Waves = 1.5;
        public double PhaseStep = 15;
        public double Projection = 0.35;              // petals
        public double KineticAngle = 75;
        public double ContactAngle = 67.5;            // keep both sides on the same line or they cross
        public double StrapWidth = 0.05;              // contact
        public double BackingDepth = 0.02;
        public double DrapeFolds = 7;                 // draped tiles
        public double PlanterLength = 3.0;
        public string Material2 = "Pelvatra - Black Marble";
        public double MixShare = 0.35;                // mixed facades
        public string JointMaterial = "Pelvatra - Grass";

        // Tree planter pits
        public double TreePitSize = 1.6;
        public double TreeKerbWidth = 0.12;
        public double PlanterSize = 1.4;
        public double TreeSoilDrop = 0.08;
        public int TreeTiers = 1;                     // a wall behind, filling the pit: depth with height
        public double TreeTierStep = 0.35;             // how high above the floor each wall row sits
        public double TreeSeatHeight = 0.45;          // the seat sits up to this fraction of the kerb
        public double TreeSeatWidth = 0.4;
        public double TreeEdge = 0.5;                 // keep-out band at the wall's top, bottom and each end

        // Parametric paving curves
        public double BandWidth = 0.25;
        public double BandAngle = 35;
        /// <summary>
        /// Also the Kind of the fallback line ActiveLines builds when Lines is empty.
        /// </summary>
        public int CurveKind = 2;                       // 0 trim, 1 ring, 2 wave, 3 band, 4 planter edge
        /// <summary>
        /// Read by ActiveLines only when Lines is null or empty; an empty string means no fallback
        /// line.
        /// </summary>
        public string CurvePts = "";                    // saved drawn shape, world points apart from any anchor
        /// <summary>
        /// Becomes Width of the fallback line in ActiveLines.
        /// </summary>
        public double CurveWidth = 0.9;                 // band / planter edge width, feet
    }
}
