using System.Collections.Generic;



namespace RevitParametricFacade.Core

{
    /// <summary>The shape language the building speaks.</summary>

    public class MassFormParameters

    {

        /// <summary>
        /// Every setting is a public field with no validation, so negative, zero or out-of-range
        /// values are stored as given. Core is a separate flag from Cores further down: Core
        /// defaults to true and Cores to false.
        /// </summary>
        public bool Core = true;            // reserves the service core

        public string MassMaterial = "Pelvatra - Mass";

        public string SkinMaterial = "Pelvatra - Champagne Aluminium";

        public bool Engineer = false;       // run and attach the structural check

        /// <summary>
        /// This is stored as a plain int, like WindCode, Terrain, CrownSkin, TubeStyle, GridKind
        /// and AddPlace, so nothing here limits it to the listed codes.
        /// </summary>
        public int StructSystem = 0;        // frame / shear wall / brace / outrigger

        /// <summary>
        /// This defaults to 0, as do SiteArea, TargetGfa, Lobes, Blocks and every other numeric
        /// field without an initializer.
        /// </summary>
        public int Occupancy;               // IBC group

        public int WindCode = 0;            // 0 auto, 1 ASCE7 120, 2 Eurocode

        public double WindSpeed = 30d;      // m/s

        public int Terrain = 3;             // which roughness the pressure uses

        public bool Subsystem;              // bracket and panel take their own

        public int AnchorSystem = 0;        // an approved anchor system instead

        public double BracketSpacing = 1.5;

        public double PanelWeight = 0.6;    // kN/m2

        public int AnchorsPerBracket = 2;

        public double AnchorTension = 20d;  // kN

        public double AnchorShear = 15d;

        public bool FacadeOpen = false;

        public int Use = 0;   // the building's program
        public double SiteArea;               // m2
        public double TargetGfa;              // m2, 0 leaves gfa alone
        public double MaxHeight = 0d;         // m, 0 = the form's own

        public double BaseX = 0d;             // where it sits
        public double BaseY = 0d;

        public double BaseZ = 0d;             // raised on a pedestal
        public bool CloseOn = false;          // the area's lines close the form

        /// <summary>
        /// This starts as an empty list rather than null, but it can still be replaced with null
        /// because the field is public.
        /// </summary>
        public List<ClosingLine> CloseLines = new List<ClosingLine>();

        public string Example = "";

        public bool RoofPattern;

        /// <summary>
        /// This is null until assigned, as is Base, so code reading either can meet null.
        /// </summary>
        public FacadeParameters Roof;

        public MassBase Base;

        public double Width = 32d, Depth = 24d, Height = 120d;

        public int Sides = 6, Seed = 7;

        public double StarDepth = 0.35;

        public double TopScale = 1, MidScale = 1;

        public double WaveAmp = 0;

        public double Twist = 0;

        public MassTwist TwistCurve = MassTwist.OneWay;

        public double LeanX = 0, LeanY = 0;

        public bool LeanCurved = false;

        public double WaveCount = 3;

        public double Ripple = 0;

        public int Lobes;

        public double Spiral = 0;

        public int Blocks;

        public double BlockGap;

        public double BlockShift = 0d;

        public int GardenFloors = 2;

        public int SkyGardens;

        public double Rotation = 0;

        public double Notch = 0.35;

        public double Roundness = 0;

        public double FloorHeight = 4;

        
        public MassProfile Profile = MassProfile.Regular;  // a shaped plan section

        public SculptKind Sculpt = SculptKind.None;        // drill/extrude cuts

        public int SBands;                                 // how many cuts

        public int SCount = 3;

        public double SFlow = 0.5;                         // how much they curl

        public double SThick = 2.5;                        // how thick they cut

        public double SLift = 0.5;                         // where the height sits

        public MassPodium Podium = MassPodium.None;        // a base under the form

        public double PodiumHeight = 16, PodiumScale = 1.7;

        public int PodiumTiers = 1;

        public double PodiumSetback = 4;                   // per tier

        public double PodiumOffsetX = 0, PodiumOffsetY = 0;// off-centre

        public double PodiumRotation = 0;                  // against the tower
        public double PodiumRound = 0;                     // a clipped corner
        public double WingSetback;                         // stepped wings
        public double BlockFlare = 0d;                     // grow stepping down

        public int TubeStyle;                       // 0 off, 1 grid, 2 diagrid, 3 auto

        public int Copies = 1;                    // massing studies at once

        public double CopyGap = 60d;                       // how far apart

        public bool MirrorCopies = false;         // unfold them

        public double SkirtX, SkirtY;                      // footprint outgrown

        public double SkirtH = 0.3;                         // rim height

        public double SkirtShift;                        // plan drift up height

        public int Family;

        public int Facets = 6;

        public bool CustomReplace;          // the shape replaces the form

        public int AddPlace;                // 0 centre, 1 its side, 2 desk
        public string AddExample = "";      // the attachment's own site
        public bool AddBridge = false;      // run a sky-bridge over

        public double AddBridgeLevel = 0.5;

        public double AddBridgeWidth = 6;

        public double AddBridgeFloors = 2;

        /// <summary>
        /// This is separate from Podium, which is an enum that defaults to None.
        /// </summary>
        public bool AddPodium = false;      // base it

        public double AddPodiumHeight = 8;

        public double AddPodiumMargin = 6;

        public double AddSize = 1;           // scaled with the generator

        public double AddX = 0, AddY = 0, AddRot = 0;       // where it sits

        // the option set, for a live study beside the model
        public double[] CompBridges;

        /// <summary>
        /// Like CompBridges, this is null until an array is assigned, and no length is fixed here.
        /// </summary>
        public double[] CompPodium;


        /// <summary>
        /// This is independent of AddBridge, and both BridgeLevel and AddBridgeLevel default to
        /// 0.5.
        /// </summary>
        public bool Skybridge = false;

        public double BridgeLevel = 0.5;

        public bool CurtainWall = false;

        public MassCrown Crown = MassCrown.Flat;

        public int CrownSkin = 0;             // 0 off, 1 glass, 2 curtainwall

        public double CrownHeight = 30;

        public MassSkin Skin = MassSkin.None;

        /// <summary>
        /// Pattern, PanelPattern and FacadePattern are three separate settings, and this one is a
        /// free string.
        /// </summary>
        public string Pattern = "Grid";

        public int Bands;

        public int Divisions = 36;           // panels across the diagrid

        public int PanelCells;

        public double MemberWidth = 0.2;     // the columns and spandrels

        public double MemberDepth = 0.35;

        public WorldOrganic Organic = WorldOrganic.Off;

        public double O1, O2, O3, O4, O5, O6, O7, O8;

        public int OCount;

        public MassPanelPattern PanelPattern = MassPanelPattern.GradientUp;

        /// <summary>
        /// The defaults keep MinOpen below MaxOpen, but nothing here enforces that order.
        /// </summary>
        public double MinOpen = 0.15;        // the most and least glass

        public double MaxOpen = 0.85;

        public double AttractorS = 0.3;      // where it opens, along

        public double AttractorT = 0.5;      // and around
        public int FacadePattern = -1;        // one of the real facade languages, -1 their own rule
        // the facade's own heights and sizes
        public double OSize = 1d;
        public double OHeight = 1d;
        public bool OBase = true;            // the floor's own sections
        public bool OSkin = true;            // the envelope of the skin
        public int ODetail = 2;               // the world caps their detail
        /// <summary>
        /// This shares the 1.5 default with BracketSpacing, but the two are stored apart.
        /// </summary>
        public double MullionSpacing = 1.5;

        public double TransomSpacing = 4d;

        public double MullionWidth = 0.06;

        public double MullionDepth = 0.15;

        public bool MullionsOnPodium = true;

        public bool Editable = true;     // build the form, not the result

        public bool AsGenericModel = true;   // one body per piece, not a wall

        public bool SmoothFaces = true;     // curves owe nothing to the facade

        public string CustomKey = "";

        public string CustomName = "";

  /// <summary>
  /// This starts at -1 until a source form is recorded.
  /// </summary>
  public long CustomSource = -1;   // the form this one was built from

        public bool FaceWalls = false;            // host the skin on walls

        public bool Slabs = false;                // cut floor plates

        public bool MassFloors = false;           // mass floors over the plates

        public bool Levels = false;               // a level at every slice

        public int FloorParts;                    // truss segments to a floor

        public double SlabSetback;                // the exterior sets in

        public double MinPlate = 3;              // no sliver below this area

        public bool Columns = false;              // a grid of columns

        public double GridSpacing = 8.4;

        public int GridKind = 0;                  // 0 grid, 1 radial, 2 both

        public double GridAngle = 0;              // rotate the radial lines

        public double ColumnEdge = 1.2;           // clear of the envelope

        public double ColumnSize = 0.6;

        public bool Cores = false;                // service cores

        public double CoreWidth = 9, CoreDepth = 6;

        /// <summary>
        /// The default of 30 equals the default Height divided by FloorHeight (120 / 4).
        /// </summary>
        public double CoreReach = 30;             // floors it stands for

        public double CoreOverRoof;               // pokes through the deck

        public bool CoreHoles = true;             // cut the floors a slot
        public bool CoreToRoof = true;            // climbs to the parapet
        public int ConcreteGrade = 2;            // the mix it is poured to

    }

}
