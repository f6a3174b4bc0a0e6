namespace RevitParametricFacade.Core
{
    /// <summary>Position, rotation and scale of a placed element.</summary>
    public class Placement
    {
        public double X, Y, Z, Rot;
        /// <summary>
        /// Scale defaults to 1, so an unedited placement keeps its size.
        /// </summary>
        public double Scale = 1;
        public int Row = -1;
    }
}
