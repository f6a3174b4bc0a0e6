/*
 * Plain mutable holder of nine double fields and one boolean flag, with no behavior.
 */
namespace RevitParametricFacade.Core
{
    public class FacadeBand
    {
        public double Z0, Z1, Qp, Suction, BracketWind, BracketDead,
                      AnchorTension, AnchorShear, MaxSpacing;
        public bool Ok;
    }
}
