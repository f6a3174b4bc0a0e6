namespace RevitParametricFacade.Core
{
    /// <summary>Mullion (rib) patterns, in the order of Mullions.Names (the dialog's index is the
    /// value).</summary>
    public enum MullionPattern
    {
        None,
        Grid,
        Horizontal,
        Vertical,
        Diagrid,
        Lamella,
        Spiral,
        Geodesic,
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
        Diamond,
        Ribbons
    }
}
