namespace RevitParametricFacade.UI
{
    /// <summary>Placement mode for a plan/section instance (iteration 17).</summary>
    public class PlanSettings
    {
        /// <summary>
        /// Each new instance starts from the defaults below. Every optional element kind is
        /// switched on.
        /// </summary>
        public int    FloorMode;            // MassingEngine.FloorMode
        public int    ExtraStoreys;         // 0..8, iteration 23ba
        public string Level = "";           // empty = active view's level
        public string ExtWall = "";
        public string IntWall = "";         // iteration 23ut: house interior walls
        public string GlassWall = "";
        public string FloorType = "";
        public string DoorType = "";        // iteration 23bh
        public string WindowType = "";
        public string Material = "";
        /// <summary>
        /// With the defaults, a window head sits at 0.9 + 1.4 = 2.3, above the 2.1 door head and
        /// under the 3.0 wall.
        /// </summary>
        public double WallHeight    = 3.0;
        public double BoundaryHeight= 2.0;      // boundary walls, separate height
        public double ParapetHeight = 1.1;   // iteration 23s: all roof parapets
        public double DoorHeight    = 2.1;      // iteration 23au: door height everywhere
        public double WindowHeight  = 1.4;    // iteration 23au: window height everywhere
        public double Sill          = 0.9;            // iteration 23au: sill height everywhere
        public bool   Floor      = true;                                    // iteration 23ez: floor/roof slab too
        public bool   Rooms      = true;          // per-zone area schedule (iteration 23a)
        public bool   Furniture  = true;                        // iteration 23ab: room types + sofa tray
        public bool   SizeTypes  = true;      // iteration 23as
        public bool   Stairs     = true;         // linear stair pyramid (iteration 23aa)
        /// <summary>
        /// Both this and Stairs default to true. Which one applies when both are set is up to the
        /// code that reads them.
        /// </summary>
        public bool   RevitStairs= true;          // real Revit stair instead (iteration 23ab/ab4)
        public bool   FurnitureFamilies = true;         // iteration 23bl
        public bool   RevitTrees        = true;         // iteration 23bm
    }
}
