using System;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// The element filler's element measure, which Smart Array shares.
    /// </summary>
    public static class FillCommand
    {
        /// <summary>
        /// An element's size in metres: the larger side of its box in plan; 1 when it has no box.
        /// </summary>
        public static double SizeOf(Element e)
        {
            BoundingBoxXYZ b = null;
            try { b = e.get_BoundingBox(null); } catch { }
            if (b == null) return 1;
            return Math.Max(b.Max.X - b.Min.X, b.Max.Y - b.Min.Y) * 0.3048;
        }
    }
}
