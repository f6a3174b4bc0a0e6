namespace RevitParametricFacade.Core
{
    // a round member between two points, tapering from R0 at A to R1 at B
    public struct Tube3
    {
        public P3 A, B;
        public double R0, R1;
        public Tube3(P3 a, P3 b, double r0, double r1)
        { A = a; B = b; R0 = r0; R1 = r1; }
    }
}
