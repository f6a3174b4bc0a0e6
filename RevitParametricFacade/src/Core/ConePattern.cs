namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The landscape's cell patterns. The order follows LandscapeModel.CellNames, whose index is
    /// the pattern's number; Itinerary is the motif traced from a picture.
    /// </summary>
    public enum ConePattern
    {
        None = 0, Hexagons, Squares, Triangles, Voronoi, Diamonds, Circles, BrickBond, Stripes,
        WavyStripes, Rhombille, Herringbone, IslamicStars, ConcentricRings, RadialSectors,
        Phyllotaxis, FishScales, Basketweave,
        Itinerary = 18
    }
}
