using System;
using System.Collections.Generic;
using System.Globalization;

namespace RevitParametricFacade.Core
{
    /// <summary>Reads Wavefront OBJ text into a <see cref="Mesh3"/>: v (positions, Y-up flipped to Z-up), vt (texture
    ///  coordinates), f (1-based / negative indices, polygons are fanned into triangles).</summary>
    public static class ObjMesh
    {
        public static Mesh3 Parse(string obj)
        {
            // The parsed UVs are discarded, but faces still go through the same fanning and index
            // checks.
            List<double[]> uv;
            return Parse(obj, out uv);
        }

        /// <summary>Parses OBJ text + (optionally) the UV coordinates of each face. uv is exactly parallel to the returned Mesh3.F
        ///  — uv[i] = the UVs of Mesh3.F[i]; invalid faces are dropped from BOTH lists so they stay in step. uv == null when no
        ///  face carries texture coordinates.</summary>
        public static Mesh3 Parse(string obj, out List<double[]> uv)
        {
            var m = new Mesh3();
            uv = null;
            if (string.IsNullOrEmpty(obj)) return m;
            CultureInfo inv = CultureInfo.InvariantCulture;
            var vts = new List<double[]>();
            var faceUv = new List<double[]>();                  // one entry per Mesh3.F entry (null if that face had no UVs)
            bool textured = false;
            foreach (string raw in obj.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("v "))
                {
                    var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 4) continue;
                    // double.Parse throws on a malformed number, so one bad v line aborts the
                    // whole parse, while bad vt values below fall back to 0.
                    double x = double.Parse(p[1], inv), y = double.Parse(p[2], inv), z = double.Parse(p[3], inv);
                    // Example: OBJ (1, 2, 3) becomes (1, -3, 2). The mapping is a rotation about
                    // x, so handedness and face winding are kept.
                    m.Add(new P3(x, -z, y));           // OBJ is Y-up; the add-in world is Z-up
                }
                else if (line.StartsWith("vt "))       // a texture coordinate (u v [w])
                {
                    var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    double u = 0, v = 0;
                    if (p.Length >= 3) { double.TryParse(p[1], NumberStyles.Float, inv, out u); double.TryParse(p[2], NumberStyles.Float, inv, out v); }
                    vts.Add(new[] { u, v });          // kept raw, v is not flipped
                }
                else if (line.StartsWith("f "))
                {
                    var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    var idx = new List<int>(); var ti = new List<int>();
                    for (int k = 1; k < p.Length; k++)
                    {
                        var parts = p[k].Split('/');
                        int i;
                        // A corner whose vertex index isn't an integer is skipped before anything
                        // is added, so idx and ti stay the same length.
                        if (!int.TryParse(parts[0], NumberStyles.Integer, inv, out i)) continue;
                        // Negative indices count back from the vertices read so far: with 10
                        // vertices, -1 means 9. An index of 0 maps to Count and is dropped later
                        // as out of range.
                        idx.Add(i > 0 ? i - 1 : m.V.Count + i);
                        int j = -1, vt;
                        if (parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, inv, out vt)) j = vt > 0 ? vt - 1 : vts.Count + vt;
                        ti.Add(j);
                    }
                    // Fan from the first corner: a quad a b c d gives (a,b,c) and (a,c,d). Fewer
                    // than three corners add nothing.
                    for (int k = 1; k + 1 < idx.Count; k++)
                    {
                        m.Tri(idx[0], idx[k], idx[k + 1]);
                        var tri = new[] { ti[0], ti[k], ti[k + 1] };
                        // Each triangle adds exactly one faceUv entry, so position k pairs it with
                        // F[k] in the filter below.
                        if (tri[0] >= 0 && tri[1] >= 0 && tri[2] >= 0 && tri[0] < vts.Count && tri[1] < vts.Count && tri[2] < vts.Count)
                        { faceUv.Add(new[] { vts[tri[0]][0], vts[tri[0]][1], vts[tri[1]][0], vts[tri[1]][1], vts[tri[2]][0], vts[tri[2]][1] }); textured = true; }
                        else faceUv.Add(null);
                    }
                }
            }
            // Drop faces with out-of-range or repeated indices. Keep uv in step.
            var keepF = new List<int[]>(); var keepUv = new List<double[]>();
            for (int k = 0; k < m.F.Count; k++)
            {
                var f = m.F[k];
                // This is checked against the final vertex count, so a positive index to a vertex
                // listed later in the file still survives.
                if (f[0] < 0 || f[1] < 0 || f[2] < 0 || f[0] >= m.V.Count || f[1] >= m.V.Count || f[2] >= m.V.Count) continue;
                if (f[0] == f[1] || f[1] == f[2] || f[0] == f[2]) continue;
                keepF.Add(f); keepUv.Add(faceUv[k]);
            }
            m.F = keepF;
            // textured is set before the filter, so uv can be non-null even if every textured
            // triangle was dropped.
            if (textured) uv = keepUv;
            return m;
        }

        /// <summary>Scales the mesh uniformly to the first given size (height, then width, then depth), centres it in x/y
        ///  and sets it on z=0.</summary>
        public static void Fit(Mesh3 m, double w, double d, double h)
        {
            if (m.V.Count == 0) return;
            double minx = double.MaxValue, maxx = double.MinValue, miny = double.MaxValue, maxy = double.MinValue,
                   minz = double.MaxValue, maxz = double.MinValue;
            foreach (var v in m.V)
            {
                minx = Math.Min(minx, v.X); maxx = Math.Max(maxx, v.X);
                miny = Math.Min(miny, v.Y); maxy = Math.Max(maxy, v.Y);
                minz = Math.Min(minz, v.Z); maxz = Math.Max(maxz, v.Z);
            }
            double dx = maxx - minx, dy = maxy - miny, dz = maxz - minz;
            // uniform scale: prefer fitting height, then width, then depth (whichever dimensions are specified)
            double sc = h > 0 && dz > 1e-9 ? h / dz
                      : (w > 0 && dx > 1e-9 ? w / dx : (d > 0 && dy > 1e-9 ? d / dy : 0.8 / Math.Max(1e-9, dz)));
            double cx = (minx + maxx) / 2, cy = (miny + maxy) / 2;
            for (int i = 0; i < m.V.Count; i++)
            {
                var v = m.V[i];
                // x and y are centred on the bounding-box midpoint. z is measured from the lowest
                // vertex, so the base lands on z = 0.
                m.V[i] = new P3((v.X - cx) * sc, (v.Y - cy) * sc, (v.Z - minz) * sc);
            }
        }
    }
}
