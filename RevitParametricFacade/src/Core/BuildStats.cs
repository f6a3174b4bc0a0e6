/*
 * Plain mutable holder of five counters, a family-use flag and error messages.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    public class BuildStats
    {
        public int Solids, Voids, Glass, Failed, Skipped;
        public bool UsedFamily;
        /// <summary>
        /// Starts as an empty list, so callers can add without a null check.
        /// </summary>
        public List<string> Errors = new List<string>();
    }
}
