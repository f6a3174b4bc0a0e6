namespace RevitParametricFacade.Core
{
    using System.Collections.Generic;

    public class PlanParameters
    {
        /// <summary>
        /// The level's id in text form. When it is empty or unreadable, LevelOf uses the view's
        /// level or the level nearest BaseZ.
        /// </summary>
        public string LevelId = "";
        /// <summary>
        /// In metres, as are the other lengths here; Build multiplies by Ft.
        /// </summary>
        public double BaseZ;
        public double Width = 18, Depth = 12;
        public int Scheme;             // the generated layout shown in the gallery (0..n)
        public int Seed;
        public double Corridor = 1.4;
        public double WallHeight = 3.0;
        /// <summary>
        /// An empty or unknown name falls back to the first type of that kind in the project.
        /// </summary>
        public string ExteriorType = "", InteriorType = "";
        public bool Doors = true, Windows = true, MakeRooms = true, Floor = true, Open3D = true;
        public bool OpenKitchen = true;        // a missing-wall kitchen with only a bar against the living
        public string FloorType = "";
        public bool EntranceTop = false;       // the main door on the top wall instead of the bottom
        public double DoorWidth = 0.9, EntranceWidth = 1.0, WindowWidth = 1.2, SillHeight = 0.9;
        public double WindowSpacing;           // metres between windows on an exterior wall
        public double MinRoomWidth;            // a bedroom is only carved off along the floor when this wide
        public bool OpenLiving = false;        // keep the living/dining open, with no wall between them

        /// <summary>The outline the plan is built to: one polygon of flat x, y pairs.</summary>
        public List<double[]> Boundary = new List<double[]>();

        public List<PlanRoom> Rooms = new List<PlanRoom>();
    }

    public class PlanRoom
    {
        public string Name = "Room";
        public double Area = 12;
        public PlanZone Zone = PlanZone.Private;
    }
}
