namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The mullion grid laid over the dome. The order follows DomeForm's Patterns list; the names
    /// go to Mullions.FromName as they are spelt.
    /// </summary>
    public enum DomePattern
    {
        RibsAndRings,
        Lamella,
        Spiral,
        Geodesic,
        RibsOnly,
        RingsOnly,
        None,
        Diagrid,
        Triaxial,
        Hexagonal,
        Kagome,
        Schwedler,
        Kiewitt,
        Phyllotaxis,
        Voronoi,
        IslamicStar,
        FishScale,
        Brick,
        Herringbone,
        WaveRibs,
        RadialStar,
        Diamond
    }
}
