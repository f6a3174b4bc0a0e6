using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    // A triangle mesh: a vertex list and triangles as vertex indices; a quad is stored as
    // two triangles.
    public class Mesh3
    {
        public List<P3> V = new List<P3>();
        public List<int[]> F = new List<int[]>();

        /// <summary>
        /// Returns the index of the new vertex, for use in Tri and Quad.
        /// </summary>
        public int Add(P3 p) { V.Add(p); return V.Count - 1; }
        public void Tri(int a, int b, int c)  { F.Add(new int[] { a, b, c }); }
        public void Quad(int a, int b, int c, int d)
        {
            F.Add(new int[] { a, b, c });
            // The quad is split along the diagonal from a to c, and both halves keep the quad's
            // winding order.
            F.Add(new int[] { a, c, d });
        }
    }
}
