namespace RevitParametricFacade.Core
{
    // A floor/ceiling/roof as a closed outline (flat, horizontal)
    public class CxSlab
    {
        public Clipper2Lib.PathsD Outline = new Clipper2Lib.PathsD();
        public double Top;          // metres (top of slab)
        public double Bottom;       // metres (bottom of slab)
        public int Mat = -1;
        public CxRole Role = CxRole.Floor;
        public string Source = "";

        /// <summary>
        /// Absolute value of the summed signed area, so either winding reads positive; oppositely
        /// wound holes subtract.
        /// </summary>
        public double Area { get { return System.Math.Abs(Clipper2Lib.Clipper.Area(Outline)); } }
    }
}
