/*
 * A tile: an outer P3 ring, one hole ring, N and T.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public class Tile3
    {
        public List<P3> Outer;
        public List<P3> Hole;
        public P3 N;
        public double T;
    }
}
