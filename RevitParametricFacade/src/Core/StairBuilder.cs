using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>One extruded piece of a stair or furniture model: a plan polygon between two heights, with a material.</summary>
    public class FurniturePart
    {
        public List<Pt2> Poly;
        public double Z0, Z1;
        public string Mat;
    }
}
