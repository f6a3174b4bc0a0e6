/*
 * Turns a list of parts, each a flat list of triangle corners with a colour and name, into the
 * bytes of a binary glTF (GLB) file. Each non-empty part is welded into indexed vertices with
 * crease-aware normals. Its positions, normals and indices go into one shared binary buffer,
 * described by buffer views and accessors. It also gets its own material and one primitive, and
 * all primitives sit in a single mesh under one node. The JSON text and the binary buffer are then
 * wrapped as two 4-byte-aligned chunks behind the GLB header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Minimal glTF 2.0 binary writer: one primitive per geometry part, PBR materials.
    /// </summary>
    public static class GlbWriter
    {
        // Faces meeting at a gentler angle than this share a smoothed normal;
        // anything sharper (a real edge, an embed ring) keeps its own.
        private const double SmoothCos = 0.766;

        /// <summary>
        /// Parts are handled in list order, and each non-empty part adds exactly three views, three
        /// accessors, one material and one primitive. The running counters therefore give matching
        /// indices, and the Nth primitive uses the Nth material.
        /// </summary>
        public static byte[] Write(List<GlbPart> parts)
        {
            // Invariant culture keeps '.' as the decimal separator in the JSON whatever the
            // machine locale is.
            var c = CultureInfo.InvariantCulture;

            // Every part's vertex data is appended here in turn; the result becomes buffer 0, the
            // file's only buffer.
            var bin = new MemoryStream();
            var views = new StringBuilder();
            var accessors = new StringBuilder();
            var meshes = new StringBuilder();
            var materials = new StringBuilder();
            int nView = 0, nAcc = 0, nMat = 0;

            foreach (var part in parts)
            {
                // Parts with no triangles get no accessors, no material and no primitive.
                if (part.Triangles == 0) continue;
                Weld(part.P, out var pos, out var nor, out var idx);

                // POSITION needs min/max - glTF viewers use these to fit the camera.
                var lo = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
                // float.MinValue is the most negative float, so the first coordinate always
                // replaces it.
                var hi = new[] { float.MinValue, float.MinValue, float.MinValue };
                for (int i = 0; i < pos.Length; i += 3)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        lo[k] = Math.Min(lo[k], pos[i + k]);
                        hi[k] = Math.Max(hi[k], pos[i + k]);
                    }
                }

                // 34962 and 34963 are the glTF buffer view targets for vertex attributes and for
                // indices.
                int vP = AddView(bin, views, ref nView, Bytes(pos), 34962);
                int vN = AddView(bin, views, ref nView, Bytes(nor), 34962);
                int vI = AddView(bin, views, ref nView, Bytes(idx), 34963);

                int count = pos.Length / 3;
                Sep(accessors, nAcc);
                // componentType 5126 is 32-bit float; min and max use round-trip formatting so
                // they match the stored floats exactly.
                accessors.AppendFormat(c, "{{\"bufferView\":{0},\"componentType\":5126,\"count\":{1},\"type\":\"VEC3\",\"min\":[{2},{3},{4}],\"max\":[{5},{6},{7}]}}",
                    vP, count, FF(lo[0]), FF(lo[1]), FF(lo[2]), FF(hi[0]), FF(hi[1]), FF(hi[2]));
                int aP = nAcc++;
                Sep(accessors, nAcc);
                accessors.AppendFormat(c, "{{\"bufferView\":{0},\"componentType\":5126,\"count\":{1},\"type\":\"VEC3\"}}", vN, count);
                int aN = nAcc++;
                Sep(accessors, nAcc);
                // componentType 5125 is 32-bit unsigned int; the count is three indices per
                // triangle, not the welded vertex count.
                accessors.AppendFormat(c, "{{\"bufferView\":{0},\"componentType\":5125,\"count\":{1},\"type\":\"SCALAR\"}}", vI, idx.Length);
                int aI = nAcc++;

                Sep(materials, nMat);
                // Only alpha below 0.99 turns on blending, so 0.995 still renders opaque.
                bool blend = part.A < 0.99f;
                // Colour channels are converted to linear with Lin, while alpha is written
                // unchanged.
                materials.AppendFormat(c, "{{\"name\":{0},\"pbrMetallicRoughness\":{{\"baseColorFactor\":[{1},{2},{3},{4}],\"metallicFactor\":0,\"roughnessFactor\":0.82}},\"doubleSided\":true{5}}}",
                    Str(part.Name), F(Lin(part.R)), F(Lin(part.G)), F(Lin(part.B)), F(part.A), blend ? ",\"alphaMode\":\"BLEND\"" : "");

                // nMat serves as both the separator counter and the material index because
                // primitives and materials are added one-for-one; mode 4 means triangle list.
                Sep(meshes, nMat);
                meshes.AppendFormat(c, "{{\"attributes\":{{\"POSITION\":{0},\"NORMAL\":{1}}},\"indices\":{2},\"material\":{3},\"mode\":4}}",
                    aP, aN, aI, nMat);
                nMat++;
            }

            // Reached when every part was empty, since nMat only grows for parts that were
            // written.
            if (nMat == 0) throw new InvalidOperationException("Nothing to export - the selection has no 3D geometry.");

            // The declared buffer byteLength is the unpadded binary length; the chunk length below
            // carries the padding.
            string json = "{\"asset\":{\"version\":\"2.0\",\"generator\":\"Pelvatra for Revit\"},"
                + "\"scene\":0,\"scenes\":[{\"nodes\":[0]}],"
                + "\"nodes\":[{\"mesh\":0,\"name\":\"Pelvatra\"}],"
                + "\"meshes\":[{\"primitives\":[" + meshes + "]}],"
                + "\"materials\":[" + materials + "],"
                + "\"accessors\":[" + accessors + "],"
                + "\"bufferViews\":[" + views + "],"
                + "\"buffers\":[{\"byteLength\":" + bin.Length + "}]}";

            var jsonBytes = Encoding.UTF8.GetBytes(json);
            // Rounds up to a multiple of 4, so 13 becomes 16 and 16 stays 16.
            int jsonPad = (jsonBytes.Length + 3) & ~3;
            int binPad = ((int)bin.Length + 3) & ~3;

            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(0x46546C67u); // "glTF"
            w.Write(2u);
            // Total length is the 12-byte file header plus the 8-byte JSON chunk header (20
            // together), the padded JSON, another 8-byte chunk header and the padded binary.
            w.Write((uint)(20 + jsonPad + 8 + binPad));
            w.Write((uint)jsonPad);
            w.Write(0x4E4F534Au); // "JSON"
            w.Write(jsonBytes);
            // JSON is padded with spaces so it stays valid text, while the binary chunk below is
            // padded with zeros.
            for (int i = jsonBytes.Length; i < jsonPad; i++) w.Write((byte)0x20);
            w.Write((uint)binPad);
            w.Write(0x004E4942u); // "BIN\0"
            w.Write(bin.ToArray());
            for (long i = bin.Length; i < binPad; i++) w.Write((byte)0);
            w.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// Writes a comma before every element except the first, where n is the count already
        /// written.
        /// </summary>
        private static void Sep(StringBuilder sb, int n) { if (n > 0) sb.Append(','); }

        /// <summary>
        /// Writes at most six decimals with trailing zeros dropped; NaN and infinity become 0
        /// because JSON cannot hold them.
        /// </summary>
        private static string F(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
            return v.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private static string FF(float v) => v.ToString("R", CultureInfo.InvariantCulture);

        // glTF material colours are linear; the picker and the project hold sRGB.
        private static double Lin(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

        /// <summary>
        /// Quotes the name, escapes quotes and backslashes, and replaces control characters with
        /// spaces; null yields "".
        /// </summary>
        private static string Str(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var ch in s ?? "")
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch < ' ') sb.Append(' ');
                else sb.Append(ch);
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Zero-pads the buffer to a 4-byte boundary first, so every byteOffset is a multiple of 4,
        /// then records the view and appends the data.
        /// </summary>
        private static int AddView(MemoryStream bin, StringBuilder views, ref int n, byte[] data, int target)
        {
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            Sep(views, n);
            views.AppendFormat(CultureInfo.InvariantCulture, "{{\"buffer\":0,\"byteOffset\":{0},\"byteLength\":{1},\"target\":{2}}}", bin.Length, data.Length, target);
            bin.Write(data, 0, data.Length);
            return n++;
        }

        /// <summary>
        /// BlockCopy takes the arrays' raw in-memory bytes, 4 per element.
        /// </summary>
        private static byte[] Bytes(float[] a) { var b = new byte[a.Length * 4]; System.Buffer.BlockCopy(a, 0, b, 0, b.Length); return b; }
        private static byte[] Bytes(uint[] a) { var b = new byte[a.Length * 4]; System.Buffer.BlockCopy(a, 0, b, 0, b.Length); return b; }

        /// <summary>
        /// Shares vertices where faces actually meet (gable ends, cassettes) and splits them
        /// where they meet at a crease (fins, a roof edge) - so the viewer can bend light
        /// across the flat shading and round corners, while shared edges stay seamless.
        /// </summary>
        private struct VKey : IEquatable<VKey>
        {
            /// <summary>
            /// x, y and z are the quantized position; a, b and c are the quantized normal, which
            /// stays zero in position-only keys.
            /// </summary>
            private readonly int x, y, z, a, b, c;
            public VKey(float px, float py, float pz)
            {
                // Scales by 1e4 and rounds, so 1.00004 and 1.00001 both become 10000 and count as
                // one point, while 1.00006 becomes 10001.
                x = (int)Math.Round(px * 1e4); y = (int)Math.Round(py * 1e4); z = (int)Math.Round(pz * 1e4);
                a = b = c = 0;
            }
            /// <summary>
            /// Copies a position key and adds a normal, so corners at the same spot stay distinct
            /// when their normals differ.
            /// </summary>
            public VKey(VKey p, int nx, int ny, int nz)
            {
                x = p.x; y = p.y; z = p.z; a = nx; b = ny; c = nz;
            }
            public bool Equals(VKey o) => x == o.x && y == o.y && z == o.z && a == o.a && b == o.b && c == o.c;
            public override bool Equals(object o) => o is VKey k && Equals(k);
            public override int GetHashCode() => ((((((x * 73856093) ^ y) * 19349663) ^ z) * 83492791 ^ a) * 31 ^ b) * 31 ^ c;
        }

        /// <summary>
        /// Takes a triangle soup, nine floats per triangle, and returns deduplicated positions and
        /// normals plus one index per input corner. A corner's normal is the sum of the faces
        /// around its position that fall within the SmoothCos threshold of its own face.
        /// </summary>
        private static void Weld(List<float> p, out float[] pos, out float[] nor, out uint[] idx)
        {
            int tri = p.Count / 9;
            var fn = new double[tri * 3];
            for (int t = 0; t < tri; t++)
            {
                int b0 = t * 9;
                double ux = p[b0 + 3] - p[b0], uy = p[b0 + 4] - p[b0 + 1], uz = p[b0 + 5] - p[b0 + 2];
                double vx = p[b0 + 6] - p[b0], vy = p[b0 + 7] - p[b0 + 1], vz = p[b0 + 8] - p[b0 + 2];
                // This is the cross product of two edges. Its length is twice the triangle's area,
                // and it is left unnormalized, so larger faces weigh more in the sums below.
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                fn[t * 3] = nx; fn[t * 3 + 1] = ny; fn[t * 3 + 2] = nz;
            }

            // Groups every corner index by quantized position, so all faces touching a point can
            // be found.
            var byPos = new Dictionary<VKey, List<int>>();
            var vkeys = new VKey[tri * 3];
            for (int v = 0; v < tri * 3; v++)
            {
                var k = new VKey(p[v * 3], p[v * 3 + 1], p[v * 3 + 2]);
                vkeys[v] = k;
                if (!byPos.TryGetValue(k, out var lst)) byPos[k] = lst = new List<int>(4);
                lst.Add(v);
            }

            var pOut = new List<float>(); var nOut = new List<float>();
            var seen = new Dictionary<VKey, uint>();
            idx = new uint[tri * 3];

            for (int i = 0; i < tri * 3; i++)
            {
                int f = i / 3;
                double ax = fn[f * 3], ay = fn[f * 3 + 1], az = fn[f * 3 + 2];
                double alen = Math.Sqrt(ax * ax + ay * ay + az * az);
                double nx = 0, ny = 0, nz = 0;
                // A degenerate face with a zero-length normal gathers nothing and drops to the
                // fallbacks below.
                if (alen > 1e-18)
                {
                    // The list includes the corner itself, whose cosine of 1 always passes, so a
                    // valid face always contributes its own normal.
                    foreach (int v in byPos[vkeys[i]])
                    {
                        int f2 = v / 3;
                        double bx = fn[f2 * 3], by = fn[f2 * 3 + 1], bz = fn[f2 * 3 + 2];
                        double blen = Math.Sqrt(bx * bx + by * by + bz * bz);
                        if (blen < 1e-18) continue;
                        // Neighbours past the threshold are left out. For example, two cube faces
                        // at 90° have cosine 0, which is below 0.766, so each keeps its flat
                        // normal.
                        if ((ax * bx + ay * by + az * bz) / (alen * blen) < SmoothCos) continue;
                        nx += bx; ny += by; nz += bz;
                    }
                }
                double rl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // If the neighbours cancel out, the face's own normal is used instead.
                if (rl < 1e-18) { nx = ax; ny = ay; nz = az; rl = Math.Max(1e-18, alen); }
                // Only a degenerate face, whose own normal is also near zero, lands here; it gets
                // +Y.
                if (rl < 1e-17) { nx = 0; ny = 1; nz = 0; rl = 1; }   // shares to nothing - pick something real
                float fnx = (float)(nx / rl), fny = (float)(ny / rl), fnz = (float)(nz / rl);

                // The normal is rounded to 1/1000 for the key. Corners with the same position and
                // the same smoothed normal merge into one vertex, while crease corners stay split.
                var key = new VKey(vkeys[i],
                    (int)Math.Round(fnx * 1000), (int)Math.Round(fny * 1000), (int)Math.Round(fnz * 1000));
                if (!seen.TryGetValue(key, out uint ix))
                {
                    ix = (uint)(pOut.Count / 3);
                    seen[key] = ix;
                    // A new vertex keeps the exact coordinates of the first corner that created
                    // it; later corners within rounding distance reuse it.
                    pOut.Add(p[i * 3]); pOut.Add(p[i * 3 + 1]); pOut.Add(p[i * 3 + 2]);
                    nOut.Add(fnx); nOut.Add(fny); nOut.Add(fnz);
                }
                idx[i] = ix;
            }

            pos = pOut.ToArray(); nor = nOut.ToArray();
        }
    }
}
