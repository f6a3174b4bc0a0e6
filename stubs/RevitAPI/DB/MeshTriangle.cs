// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>One triangle of a mesh.</summary>
    public partial class MeshTriangle
    {
        private readonly List<XYZ> vertices;
        private readonly List<int> corners;
        private readonly int index;

        internal MeshTriangle(List<XYZ> vertices, List<int> corners, int index) { this.vertices = vertices; this.corners = corners; this.index = index; }

        public XYZ get_Vertex(int idx) => vertices[corners[index * 3 + idx]];
    }
}
