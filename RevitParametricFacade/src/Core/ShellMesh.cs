/*
 * A plain data holder with no logic: a P3 list, nested lists of int arrays, four counters, a bool
 * grid and two sizes.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public class ShellMesh
    {
        public List<P3> V = new List<P3>();
        public List<List<int[]>> Parts = new List<List<int[]>>();
        public int Cells, Open, Triangles, Dropped;
        public bool[,] Final;
        public int NU, NV;
        public ShellMesh() { }
    }
}
