namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The space frame's lattice. The order follows SpaceFrameModel.PatternNames.
    /// </summary>
    public enum SpaceFramePattern
    {
        SquareGrid,
        DiamondGrid,
        Triangular,
        DiamondWithRings,
        CrossBraced,
        Hexagonal,
        Herringbone,
        Lamella,
        Kagome,
        Library
    }
}
