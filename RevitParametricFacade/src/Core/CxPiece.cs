using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>One renderable piece of the model.</summary>
    public class CxPiece
    {
        /// <summary>
        /// A new piece starts with no triangles and empty, non-null name and source.
        /// </summary>
        public List<CxTri> Tris = new List<CxTri>();
        public CxRole Role;
        public string Name = "";
        public string Source = "";     // which object the piece came from
    }
}
