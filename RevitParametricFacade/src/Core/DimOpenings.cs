namespace RevitParametricFacade.Core
{
    /// <summary>
    /// How the doors and windows go into the outside strings. The order is the order of the
    /// dialog's "Doors and windows" list, whose index is cast straight to this enum.
    /// </summary>
    public enum DimOpenings
    {
        Edges,
        Centres,
        None
    }
}
