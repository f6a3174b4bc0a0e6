/*
 * Carries one dimension string: segment (X0,Y0)–(X1,Y1), the At value, kind, name, faces and
 * Along, default -1.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    // A dimension string to draw
    public class DimItem
    {
        public double X0, Y0, X1, Y1, At;
        public string Kind = "Generic";
        public string Name = "";
        public List<DimRef> Faces = new List<DimRef>();
        public int Along = -1;
    }
}
