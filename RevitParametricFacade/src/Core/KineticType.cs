namespace RevitParametricFacade.Core
{
    /// <summary>Kinetic / actuated panel motifs, in the order of the dialog's list.</summary>
    public enum KineticType
    {
        AlBaharTriangles,
        Pyramids,
        TriangularPyramids,
        RotatingRectangles,
        DiscFlip,
        HexagonalTiles,
        SwingFins,
        BrickPixels,
        FoldedDiamonds,
        ScalePetals,
        FoldingTriangles,
        StarPops,
        PetalStars,
        FlowSlits,
        DiscShingles,
        ScoopTiles,
        VoronoiFloat,
        HexPops
    }
}
