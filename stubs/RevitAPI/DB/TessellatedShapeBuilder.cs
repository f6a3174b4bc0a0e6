// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Collects face sets of flat polygons and builds them: a set declared closed whose every edge
    /// is shared by exactly two of its faces becomes a solid (when the target allows it);
    /// anything else falls back to a mesh, or to nothing when the fallback is Abort.
    /// </summary>
    public partial class TessellatedShapeBuilder
    {
        private sealed class FaceSet
        {
            public bool Closed;
            public List<TessellatedFace> Faces = new List<TessellatedFace>();
        }

        private readonly List<FaceSet> sets = new List<FaceSet>();
        private FaceSet open;
        private TessellatedShapeBuilderResult result;

        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.Solid;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;

        public void OpenConnectedFaceSet(bool isSolid)
        {
            if (open != null) throw new InvalidOperationException("A face set is already open.");
            open = new FaceSet { Closed = isSolid };
        }

        public void AddFace(TessellatedFace face)
        {
            if (open == null) throw new InvalidOperationException("No face set is open.");
            open.Faces.Add(face);
        }

        public void CloseConnectedFaceSet()
        {
            if (open == null) throw new InvalidOperationException("No face set is open.");
            sets.Add(open);
            open = null;
        }

        public void Build()
        {
            var objs = new List<GeometryObject>();
            foreach (FaceSet s in sets)
            {
                if (s.Faces.Count == 0) continue;
                if (Target != TessellatedShapeBuilderTarget.Mesh && s.Closed && Watertight(s))
                {
                    var faces = new List<Face>();
                    foreach (TessellatedFace tf in s.Faces)
                    {
                        List<XYZ> pts = Geo.Clean(tf.Points);
                        XYZ n = Geo.AreaVector(pts);
                        if (pts.Count < 3 || n.GetLength() < 1e-12) continue;
                        PlanarFace f = PlanarFace.Create(new List<List<XYZ>> { pts }, n, null);
                        f.MaterialId = tf.MaterialId;
                        faces.Add(f);
                    }
                    objs.Add(new Solid(faces));
                    continue;
                }
                if (Target != TessellatedShapeBuilderTarget.Mesh && Fallback == TessellatedShapeBuilderFallback.Abort) continue;
                // the mesh: each polygon as a fan of triangles
                var v = new List<XYZ>();
                foreach (TessellatedFace tf in s.Faces)
                    for (int i = 1; i + 1 < tf.Points.Count; i++) { v.Add(tf.Points[0]); v.Add(tf.Points[i]); v.Add(tf.Points[i + 1]); }
                if (v.Count > 0) objs.Add(new Mesh(v, null, s.Faces[0].MaterialId));
            }
            result = new TessellatedShapeBuilderResult(objs);
        }

        public TessellatedShapeBuilderResult GetBuildResult()
        {
            if (result == null) throw new InvalidOperationException("Build has not been called.");
            return result;
        }

        /// <summary>Every edge of the set shared by exactly two of its faces.</summary>
        private static bool Watertight(FaceSet s)
        {
            var count = new Dictionary<string, int>();
            Func<XYZ, string> key = p => Math.Round(p.X, 6) + "," + Math.Round(p.Y, 6) + "," + Math.Round(p.Z, 6);
            foreach (TessellatedFace f in s.Faces)
            {
                List<XYZ> pts = Geo.Clean(f.Points);
                for (int i = 0; i < pts.Count; i++)
                {
                    string a = key(pts[i]), b = key(pts[(i + 1) % pts.Count]);
                    string k = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
                    count.TryGetValue(k, out int c);
                    count[k] = c + 1;
                }
            }
            foreach (int c in count.Values) if (c != 2) return false;
            return count.Count > 0;
        }
    }
}
