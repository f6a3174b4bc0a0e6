namespace RevitParametricFacade.Core
{
    // Rectangular void in a floor's plan, e.g. a courtyard
    public class PlanVoid
    {
        /// <summary>
        /// Nothing here keeps X0 below X1 or Y0 below Y1.
        /// </summary>
        public double X0, Y0, X1, Y1;
        public string Kind = "courtyard";
    }

    // Wall segment of a floor's plan
    public class PlanWall
    {
        public Pt2 A, B;
        /// <summary>
        /// Defaults to false, so a wall counts as interior unless set.
        /// </summary>
        public bool Exterior;
    }
}
