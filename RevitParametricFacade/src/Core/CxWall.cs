using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    // A wall as an oriented line with thickness and height
    public class CxWall
    {
        public V3 A, B;             // centreline endpoints (metres)
        public double Thick;
        public double Base, Top;

        public double Length { get { return (B - A).Len; } }
        public V3 Dir { get { return (B - A).Unit; } }
        /// <summary>
        /// Plan normal to the left of A to B: Dir turned a quarter counter-clockwise, Z ignored;
        /// Dir (1,0,0) gives (0,1,0).
        /// </summary>
        public V3 Nrm { get { V3 d = Dir; return new V3(-d.Y, d.X, 0d); } }
        public int Mat = -1;        // index into Model.Materials
        public List<CxOpening> Openings = new List<CxOpening>();
        public string Source = "";  // source string
    }
}
