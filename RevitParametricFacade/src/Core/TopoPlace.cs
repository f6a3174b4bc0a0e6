namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Which ground level a building is set on. The order follows the dialog's list of places,
    /// whose index is cast straight to this value.
    /// </summary>
    public enum TopoPlace
    {
        Lowest = 0,     // the lowest ground point under it (more cut)
        Average = 1,    // the average ground (cut ≈ fill)
        Highest = 2,    // the highest ground point (more fill)
        Centre = 3,     // the ground at the centre of the biggest plot
        Keep = 4        // the elements stay where they are and the ground is graded to them
    }
}
