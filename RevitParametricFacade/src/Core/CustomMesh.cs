using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>A welded triangle mesh with its base size and name.</summary>
    public class CustomMesh
    {
        public List<P3> V = new List<P3>();
        public List<int[]> F = new List<int[]>();
        /// <summary>
        /// Base sizes default to 1.0, so a fresh mesh never has a zero size.
        /// </summary>
        public double W0 = 1.0;
        public double D0 = 1.0;
        public double H0 = 1.0;
        public string Name = "";
    }
}
