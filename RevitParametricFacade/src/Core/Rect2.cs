/*
 * Stores a rectangle as U and V ranges and tests whether another pair of ranges overlaps it.
 */
namespace RevitParametricFacade.Core
{
    public struct Rect2
    {
        public double U0, U1, V0, V1;
        public Rect2(double u0, double u1, double v0, double v1)
        {
            U0 = u0; U1 = u1; V0 = v0; V1 = v1;
        }

        /// <summary>
        /// With U0=0 and U1=2, a0=2 gives false because a0 &lt; U1 fails.
        /// </summary>
        public bool Overlaps(double a0, double a1, double b0, double b1)
        {
            // Open intervals: touching edges do not count.
            return a0 < U1 && a1 > U0 && b0 < V1 && b1 > V0;
        }
    }
}
