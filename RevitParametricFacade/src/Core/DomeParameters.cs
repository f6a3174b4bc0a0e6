namespace RevitParametricFacade.Core
{
    // Full parametric description of a dome. All lengths are in feet unless stated otherwise.
    public class DomeParameters
    {
        public DomePattern Pattern = DomePattern.Lamella;
        public double Radius = 8.0;          // span of the base circle
        public double Height = 8.0;          // crown height
        public double Shell = 0.2;           // shell thickness in feet
        public int Ribs = 24;
        public int Rings = 8;
        public double Twist = 70.0;
        public double Bulge = 0.25;
        public double MullionWidth = 0.15;   // mullion element width
        public double MullionDepth = 0.25;   // mullion element depth
        public bool ShowShell = true;        // whether to show shell
        /// <summary>
        /// Shell, glass and inner materials share one default name but are separate fields, so
        /// changing one default leaves the others.
        /// </summary>
        public string ShellMaterial = "Pelvatra - Glass";   // material name for the shell
        public string MullionMaterial = "Pelvatra - Bronze"; // material name for mullion members
        public bool BaseRing = true;         // whether to include a base ring
        public int Seed = 7;

        public bool CloseOn = false;
        /// <summary>
        /// Numeric and bool fields from here down with no initializer start at zero or false, so
        /// Drum, Oculus and BaseX to BaseZ begin at 0.0, and Sides, Lobes, Pleats, GridU and GridV
        /// at 0.
        /// </summary>
        public DomeProfile Profile;
        public double Drum;
        public double Oculus;
        public double MullionOffset;
        public double BaseX;
        public double BaseY;
        public double BaseZ;
        public MullionShape Section;
        public int Sides;
        public int Lobes;
        public double LobeDepth;
        public double ShellTwist;
        public double Lean;
        public int Pleats;
        public double PleatDepth;
        public int GridU;
        public int GridV;
        /// <summary>
        /// Starts as an empty list rather than null, so a new instance can take closing lines
        /// without creating one first.
        /// </summary>
        public System.Collections.Generic.List<ClosingLine> CloseLines = new System.Collections.Generic.List<ClosingLine>();
        public double Ellipse = 1.0;

        public int OpenCount = 12;
        public int OpenRows = 6;
        public double OpenSize = 0.5;
        /// <summary>
        /// With the defaults the opening band runs from 0.15 to 0.85, a span of 0.7.
        /// </summary>
        public double OpenFrom = 0.15;
        public double OpenTo = 0.85;
        public double OpenTurns = 0.5;
        public string GlassMaterial = "Pelvatra - Glass";
        public bool Glaze = false;
        public bool DoubleSkin;
        public double SkinGap = 0.6;
        public string InnerMaterial = "Pelvatra - Glass";
        public int Arches = 0;
        public double ArchHeight = 0.4;
        public double ArchWidth = 0.6;
        public double OpenMin = 0.25;
        public double OpenMax = 1.0;
        public double AttU = 0.75;
        public double AttT = 0.45;
        public double AttReach = 0.45;
        /// <summary>
        /// The integer literal widens to double, so the default is 3.0.
        /// </summary>
        public double OpenFreq = 3;
        public DomeOpening Openings;
        public int OpenDriver;
        public bool OpenInvert;
        public bool AsMass;
    }
}
