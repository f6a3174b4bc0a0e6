/*
 * Holds a plate's outline as a point list, a value F, and T, which defaults to 0.02.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public class Plate
    {
        public List<P3> Pts = new List<P3>();
        public double F;
        public double T = 0.02;
    }
}
