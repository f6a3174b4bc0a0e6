namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The openings cut out of the dome shell. The order follows DomeForm's OpenNames list, which
    /// the dialog indexes by value.
    /// </summary>
    public enum DomeOpening
    {
        None,
        RadialSlits,
        SpiralSlits,
        Rings,
        RingBand,
        Petals,
        CrownFlower,
        Diamonds,
        Circles,
        Gradient,
        Triangles,
        Stars,
        Cellular,
        Branching,
        Checker,
        Scales,
        Skylight,
        OrganicCells
    }
}
