using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// One material's triangles for the AR file: a name, an sRGB colour with alpha (0..1) and 9
    /// floats per triangle (three corners of x, y, z in metres, Y up).
    /// </summary>
    public class GlbPart
    {
        public string Name = "";
        public float R = 0.82f, G = 0.82f, B = 0.80f, A = 1f;
        public readonly List<float> P = new List<float>();

        public int Triangles { get { return P.Count / 9; } }

        public void Tri(float ax, float ay, float az, float bx, float by, float bz, float cx, float cy, float cz)
        {
            P.Add(ax); P.Add(ay); P.Add(az);
            P.Add(bx); P.Add(by); P.Add(bz);
            P.Add(cx); P.Add(cy); P.Add(cz);
        }
    }
}
