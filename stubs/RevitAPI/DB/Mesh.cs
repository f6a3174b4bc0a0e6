// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Triangles over a list of vertices.</summary>
    public partial class Mesh : GeometryObject
    {
        private readonly List<XYZ> vertices;
        private readonly List<int> corners;
        private readonly ElementId material;

        /// <summary>Triangles by corner indexes (three a triangle); without indexes, every three vertices make one.</summary>
        internal Mesh(List<XYZ> vertices, List<int> corners, ElementId material)
        {
            this.vertices = vertices;
            if (corners == null) { corners = new List<int>(); for (int i = 0; i + 2 < vertices.Count; i += 3) { corners.Add(i); corners.Add(i + 1); corners.Add(i + 2); } }
            this.corners = corners;
            this.material = material;
        }

        internal IList<XYZ> Vertices => vertices;
        public int NumTriangles => corners.Count / 3;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(vertices, corners, index);
        public ElementId MaterialElementId => material ?? ElementId.InvalidElementId;

        internal Mesh Transformed(Transform t)
        {
            var v = vertices.ConvertAll(t.OfPoint);
            var c = new List<int>(corners);
            // a mirror turns the triangles round; swap two corners to keep their facing
            if (t.HasReflection) for (int i = 0; i + 2 < c.Count; i += 3) { int x = c[i + 1]; c[i + 1] = c[i + 2]; c[i + 2] = x; }
            return new Mesh(v, c, material) { GraphicsStyleId = GraphicsStyleId };
        }
    }
}
