using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>One lofted block of a mass: its bottom ring and its top ring, point for point.</summary>
    public class MassBlock
    {
        public List<P3> Bottom;
        public List<P3> Top;
    }
}
