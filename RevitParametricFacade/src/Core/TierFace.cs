/*
 * Plain data record holding a face's Z, area, two untyped references and 2D outline loops.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public class TierFace
    {
        public double Z, Area;
        public object Host, Ref;
        public List<List<Pt2>> Loops = new List<List<Pt2>>();
    }
}
