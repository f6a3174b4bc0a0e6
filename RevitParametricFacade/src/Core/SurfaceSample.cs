namespace RevitParametricFacade.Core
{
    // Bilinear lookup into a fine uv grid of surface points. Returns null where the nearest grid
    // node is outside the surface.
    public class SurfaceSample
    {
        public int N;
        public P3[,] P;
        public bool[,] In;

        /// <summary>
        /// u and v are clamped to [0,1]. P and In need N+1 nodes per side.
        /// </summary>
        public P3? At(double u, double v)
        {
            double x = System.Math.Max(0, System.Math.Min(N, u * N));
            double y = System.Math.Max(0, System.Math.Min(N, v * N));
            // At u = 1, x = N, so i0 = N-1 and fx = 1, which keeps i0+1 in range.
            int i0 = System.Math.Min(N - 1, (int)x), j0 = System.Math.Min(N - 1, (int)y);
            double fx = x - i0, fy = y - j0;
            // The inside test uses the nearest node. For example, fx = 0.6 checks node i0+1.
            int ni = fx < 0.5 ? i0 : i0 + 1, nj = fy < 0.5 ? j0 : j0 + 1;
            if (!In[ni, nj]) return null;
            var a = P[i0, j0] * (1 - fx) + P[i0 + 1, j0] * fx;
            var b = P[i0, j0 + 1] * (1 - fx) + P[i0 + 1, j0 + 1] * fx;
            return a * (1 - fy) + b * fy;
        }
    }
}
