namespace RevitParametricFacade.Core
{
    /// <summary>One straight mullion segment on a surface's (s, t) parameter plane, from A to B.</summary>
    public struct UVSeg
    {
        public Mullions.UV A, B;
        public UVSeg(Mullions.UV a, Mullions.UV b) { A = a; B = b; }
    }

    public static partial class Mullions
    {
        /// <summary>A point on the parameter plane: S around the outline, T up the height, both
        /// 0..1 (S may leave that range on periodic surfaces, where it wraps). Plain doubles, so
        /// the patterns run without Revit.</summary>
        public struct UV
        {
            public double S, T;
            public UV(double s, double t) { S = s; T = t; }
        }
    }
}
