using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    // design inputs for the landscape module. Angles are degrees.
    public class LandscapeParameters
    {
        /// <summary>
        /// Fields without an initializer start at false or 0, so a new instance neither closes the
        /// sketch nor becomes a mass.
        /// </summary>
        public bool CloseOn;          // have to close the sketch
        public bool AsMass;           // landscape becomes a mass
        /// <summary>
        /// The lists start empty rather than null, so a fresh instance can be filled with Add right
        /// away.
        /// </summary>
        public List<ClosingLine> CloseLines = new List<ClosingLine>();
        public List<SketchShape> Shapes = new List<SketchShape>();
        public List<LandZone> Zones = new List<LandZone>();
        public List<double[]> Floor = new List<double[]>();
        public string FloorId = "";
        /// <summary>
        /// FloorZ, BaseX, BaseY and Gap have no initializer and start at 0.
        /// </summary>
        public double FloorZ;
        public double BaseX;
        public double BaseY;
        public double Smooth = 1.0;
        public double Gap;

        // --- Tool: Cells ---
        public double CellSize = 1.4;     // average cell side
        public double CellGap = 0.05;      // distance between cells
        /// <summary>
        /// With a base height of 2, cell heights fall between 1.1 and 2.0 under these defaults.
        /// </summary>
        public double ScaleMin = 0.55;     // per-cell height scale, low end
        public double ScaleMax = 1.0;      // high end
        public int CellMode;              // 0 cells / 1 connected walls /
                                          // 2 void in cells
        public double CellMin = 0.15;      // wall modes: thinnest allowed
        /// <summary>
        /// The defaults keep each low bound below its high bound: walls from 0.15 to 1.6, holes
        /// from 0.3 to 1.2.
        /// </summary>
        public double CellMax = 1.6;       // widest allowed
        public double VoidMin = 0.3;       // void mode: smallest hole
        public double VoidMax = 1.2;       // largest hole
        /// <summary>
        /// At 0.5 the two halves meet in the middle of the range.
        /// </summary>
        public double MixThreshold = 0.5;   // where the two halves meet
        public double CellWall = 0.08;      // how thick a full wall is
        public int CellOutput = 0;        // 0 solids / 1 multilayer surface
        public int CellDriver = 0;        // where the pattern comes from:
                                          // 0 attractors / 1 guide curve /
                                          // 2 image / 3 attractors+frequency
        public double AttX = 0.5;          // attractor position (zone-local
        public double AttY = 0.5;          // fraction)
        public double AttR = 0.6;          // attractor influence radius
        public double Frequency = 1.5;     // pattern frequency (anchor 1.5)
        public double CellAngle = 0.0;     // base orientation of the cells
        public double DriverAngle = 0.0;   // gradient direction (cells +
                                          // frequency driver)
        public int CellSeed = 7;          // makes the arrangement repeatable
        public bool CellsOnFlat = true;
        public int PatternOn = 1;
        public bool CellInvert = false;   // flip the void side (Mix gradient)
        public double GuidePath = 0.0;     // index of the guide path / curve /
                                          // where-to-stop curve
        public bool GuideClear = false;    // remove the guide at the end
        /// <summary>
        /// Materials are given by their names as strings.
        /// </summary>
        public string CellMaterial = "Pelvatra - Fair-faced Concrete";
        public string VoidMaterial = "Pelvatra - Water";
        public double GuideReach = 4.0;    // how far cells reach to meet a guide

        // --- Pattern image ---
        public string PatternImage = "";   // greyscale image, also the
                                          // grayscale driver of each cell
        public double ImageTiles = 3.0;    // small images repeat; big ones fit
        public double ImageContrast = 1.2;  // how hard black vs white push

        // --- Shape recognition ---
        public int ImageFit = 0;          // 0 cover and crop / 1 whole picture / 2 tiles
        public bool ShapeLight = false;   // drawn on the light paper
        public string ShapeImage = "";
        public string ShapePts = "";
        public double ShapeThreshold = 0.5;

        // --- Tool: Garden and Trees ---
        public double TreeSpacing;         // spacing on the landscape grids
        public int TreeTiers = 1;          // tiered canopy
        public double TreeSize = 1.8;      // the tree's own scale multiplier
        public double TreeWall = 0.15;     // pot thickness
        public int TreeLayout = 0;        // 0 landscape grid / 1 picked points
        /// <summary>
        /// The low and high ends match by default, so the height range collapses to a single height
        /// of 0.45 ft.
        /// </summary>
        public double TreeHMin = 0.45;     // tree height range, feet
        public double TreeHMax = 0.45;
        public double TreeSoilDrop = 0.08; // soil sits below the rim, feet
        public double TreeTierStep = 0.35; // how much shorter each tier is
        public int TreeShape = 0;         // canopy variant (per-zone combo)
        /// <summary>
        /// TreeWhere has no initializer, so trees default to 0, the edge.
        /// </summary>
        public int TreeWhere;             // 0 edge / 1 inside / 2 transition
        public double TreeEdge = 0.5;      // edge pushed inward, zone-local
        public int TreeHeightBy = 0;      // 0 flat / 1 noise / 2 driver
        public double TreeVary = 0.0;      // 0-100, height variation
        public double TreeAngle = 0.0;     // driver direction, driver 2
        public bool TreeTurnRandom = false;// random facing
        public bool TreeSeat = false;      // add a bench people can sit on
        public double TreeSeatHeight = 0.45;// bench height, feet
        public double TreeSeatWidth = 0.4;  // bench depth
        public string TreeMaterial = "Pelvatra - Fair-faced Concrete";
        public string SoilMaterial = "Pelvatra - Soil";

        // --- Tool: Pavilion and Bench ---
        public int BenchLevels = 2;        // 2 = low + high, 3 = three shelves
        /// <summary>
        /// For a zone whose lower dimension is 20 ft, the default 70 to 100 band places the back
        /// row between 14 ft and 20 ft.
        /// </summary>
        public double BenchFrom = 70.0;    // % of the zone's lower dimension
        public double BenchTo = 100.0;     //   where the back row is placed
        public int BenchMode = 0;         // back height: 0 simple /
                                          // 1 noise / 2 direction
        public double BenchHeight = 0.45;  // seat height, feet
        public double BenchWidth = 0.55;   // seat depth
        public double BenchLength = 4.0;   // length along the bench's run
        public double BenchGap = 1.2;      // gap between each bench
        public double BenchRound = 60.0;   // rounded inner corner radius
        /// <summary>
        /// Angles are degrees, so 220 leaves a 140 degree opening in the circle.
        /// </summary>
        public double BenchArc = 220.0;    // the curved grid only covers this
                                          // much of the circle so benches
                                          // rotate evenly from the center
        public bool BenchBack = false;     // give the back row a backrest
        public double BenchBackHeight = 0.85;
        public string BenchMaterial = "Pelvatra - Warm Timber";

        // --- Tool: Pavement ---
        public int Pave = 0;              // 0 rectangles / 1 mosaic / 2 motif
        public int PaveWhere = 0;         // 0 emptiness / 1 planter / 2 both
        public int PaveDriver = 0;        // 0 gradient / 1 contour
        public int PaveSeed = 7;          // makes the mosaic repeatable
        public double PaveSize = 0.6;      // stone side, feet
        public double PaveJoint = 0.01;    // joint width
        public double PaveThickness = 0.03;// stone thickness
        /// <summary>
        /// The value is on a 0-100 scale, so 70 means fairly irregular stones.
        /// </summary>
        public double PaveVary = 70.0;     // 0-100, irregularity (mosaic)
        public double PaveAngle = 0.0;     // gradient direction
        public double PaveRot0 = 0.0;      // rotation, toward the start
        public double PaveRot1 = 0.0;      // rotation, toward the end
        public bool PaveInvert = false;
        public double PaveMix = 35.0;      // 0-100, how quickly it speeds up
        public double PaveAttX = 0.5;      // the focal point, zone-local
        public double PaveAttY = 0.5;
        public double PaveAttR = 0.5;      // the focal point's area of effect
        public double PaveFreq = 1.2;      // how quickly it repeats
        public double PavePlanter = 1.4;   // how far the planter reaches in
        public double PaveRound = 80.0;    // rounded inner corner radius
        public double PaveBar = 0.18;      // thickness of the patterned bands
        /// <summary>
        /// For a width of 2 ft, the defaults give motif bars from 0.7 ft to 1.8 ft.
        /// </summary>
        public double PaveMinSize = 35.0;  // motif bars, as % of the width
        public double PaveMaxSize = 90.0;
        public double PaveScale = 100.0;   // motif repeat, % (100 once)
        /// <summary>
        /// The threshold is on the same percent scale as the sizes above.
        /// </summary>
        public double PaveThreshold = 55.0;// motif: below it there is no bar
        public List<double[]> PavePoints = new List<double[]>();   // picked grid points
        public List<double[]> CellPoints = new List<double[]>();   // picked cell points
        /// <summary>
        /// PaveMaterial is the start of the pattern mix and PaveMaterial2 is the end.
        /// </summary>
        public string PaveMaterial = "Pelvatra - Limestone";  // pattern mix start
        public string PaveMaterial2 = "Pelvatra - Grey Granite"; // pattern mix end
        // joint fill: which material fills the joints between the pavers.
        public string PaveJointMaterial = "Pelvatra - Grass";

        // --- Tool: Terrace and Ramp ---
        public double RiseHeight = 0.45;   // seat height, feet
        public double RiseWidth = 0.5;     // band depth
        /// <summary>
        /// At 1.5, a 0.45 ft rise needs a 0.3 ft run.
        /// </summary>
        public double RiseRamp = 1.5;      // ramp slope as rise/run; <= 0 stairs
        /// <summary>
        /// The default of 0 gives level bands.
        /// </summary>
        public int RiseMode = 0;          // 0 level / 2 continuous slope
        public double RiseGap = 3.0;       // wide gap between bands
        public double RiseLength = 6.0;    // bench length
        public double RiseBack = 0.85;     // backrest height, 0 none
        public int LampType = 0;          // 0 upward / 1 side lantern /
                                          // 2 parabolic / 3 lantern
        public int LampWhere;             // 0 edge / 1 inside / 2 transition
        public double LampSpacing = 10.0;  // tighter spacing than trees
        public int RiseShape = 0;         // bench variant
        public double RiseOffset = 1.2;    // depth of the inset edge row
        public double LampHeight = 4.5;    // lamp height above the deck
        public double LampOffset = 1.5;    // how far the male pipe reaches in
        public double RiseEdge = 1.0;      // how far the base edge is driven in
        public string RiseMaterial = "Pelvatra - Fair-faced Concrete";
        public string LampMaterial = "Pelvatra - Charcoal Metal";
        public string LightMaterial = "Pelvatra - Polycarbonate";
    }
}
