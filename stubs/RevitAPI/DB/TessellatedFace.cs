// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>One flat polygon for a TessellatedShapeBuilder, its corners in order.</summary>
    public partial class TessellatedFace
    {
        internal readonly List<XYZ> Points;
        internal readonly ElementId MaterialId;

        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
        {
            Points = new List<XYZ>(outerLoopVertices);
            MaterialId = materialId;
        }
    }
}
