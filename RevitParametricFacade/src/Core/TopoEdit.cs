using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// An edit of a toposolid's detail points. A base surface is never edited:
    /// the result is what remains once this edit is applied on top of it.
    /// </summary>
    public class TopoEdit
    {
        /// <summary>
        /// Indexes of the detail points in the base solid that are removed.
        /// </summary>
        public List<int> Delete = new List<int>();

        /// <summary>
        /// The detail points that are set to an elevation.
        /// </summary>
        public List<KeyValuePair<int, double>> Modify
            = new List<KeyValuePair<int, double>>();

        /// <summary>
        /// New detail points (x, y, z).
        /// </summary>
        public List<P3> Add = new List<P3>();
    }
}
