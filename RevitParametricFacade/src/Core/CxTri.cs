/*
 * Stores one material-tagged triangle and derives its unit normal, area and centroid from its
 * three corners.
 */
namespace RevitParametricFacade.Core
{
    public class CxTri
    {
        public V3 A, B, C;
        public int Mat;
        public V3 N { get { V3 n = (B - A).Cross(C - A); return n.Unit; } }
        public double Area { get { V3 n = (B - A).Cross(C - A); return n.Len / 2.0; } }
        public V3 Center { get { return (A + B + C) * (1.0 / 3.0); } }
    }
}
