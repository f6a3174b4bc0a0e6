/*
 * A plain 2-D point value with X and Y, set through its constructor.
 */
namespace RevitParametricFacade.Core
{
    public struct Pt2
    {
        public double X, Y;
        public Pt2(double x, double y) { X = x; Y = y; }
    }
}
