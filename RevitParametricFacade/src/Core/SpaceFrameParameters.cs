using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// State for a space truss on selected faces: the type (Pattern), the
    /// motif, the member profile and node sizes, the opening plates and the
    /// optional second layer.
    public class SpaceFrameParameters
    {
        public SpaceFramePattern Pattern;   // truss type
        /// <summary>
        /// With the defaults, a face holds 16 × 12 = 192 cells.
        /// </summary>
        public int U = 16, V = 12;           // cells along the face's U and V
        public int Motif;                    // per-pattern variant choice
        public MemberProfile Profile;
        public double MemberSize = 80;       // frame diameter
        public double Width = 120, Depth = 250;   // motif width / depth
        public double EdgeFactor = 1;
        public bool Nodes = true;            // spherical nodes at joints
        public double NodeRadius = 150;
        public double PanelThickness = 25;   // opening plate thickness
        public double Offset;
        public bool Panels;                  // cut openings in the faces
        public bool DoubleLayer = true;
        public int Drive;
        public double LayerDepth = 1300;     // layer separation
        public string FrameMaterial = "Pelvatra - White Composite";
        public string NodeMaterial = "Pelvatra - Charcoal Metal";
        public string PanelMaterial = "Pelvatra - Glass";
        public bool VaryDepth = true;
        /// <summary>
        /// The defaults sit 40 points either side of 100, so the range runs from 0.6 to 1.4 times
        /// the base value.
        /// </summary>
        public double LowPct = 60, HighPct = 140;   // lowest / highest extremes
        public bool VaryMembers, VaryNodes;
        public bool VaryPanels;
        public bool ShrinkPanels;
        public double PanelShare = 50;       // share of cells that become openings
        public double AttU = 50, AttV = 50, AttR = 60;   // attractor U, V and radius
        public double Freq = 2;
        public int Seed = 7;
        /// <summary>
        /// Both lists start empty rather than null, so a new instance can be added to or enumerated
        /// at once.
        /// </summary>
        public List<string> Faces = new List<string>();
        public List<ClosingLine> CloseLines = new List<ClosingLine>();
        public bool CloseOn;
        public double DriveAngle;
        public bool Invert;
    }
}
