namespace RevitParametricFacade.Core
{
    // a rectangular section between two points
    public struct Beam3
    {
        /// <summary>
        /// A and B are the ends of the section's axis. Up fixes how the section turns about it.
        /// </summary>
        public P3 A, B, Up;
        public double W, D;
        public int Slot;          // which of the two profiles this block belongs to
        public Beam3(P3 a, P3 b, P3 up, double w, double d, int slot)
        { A = a; B = b; Up = up; W = w; D = d; Slot = slot; }
    }
}
