/*
 * Data holders for map features: a node is one point, a way is a point list with heights, levels
 * and lanes.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public class OsmNode { public Pt2 P; public string Kind = "", Name = ""; }
    public class OsmWay
    {
        public bool Closed; public double Levels, Height, MinHeight;
        public string Kind = "", Sub = "", Name = ""; public int Lanes;
        public List<Pt2> Pts = new List<Pt2>();
        public string Group = "";
    }
}
