namespace RevitParametricFacade.Core
{
    /// <summary>The free-form mass shapes, in the order of FreeFormDialog's Forms.</summary>
    public enum FreeForm
    {
        TwistedTower,
        FlowTower,
        Vase,
        Hourglass,
        WavePavilion,
        Hyperboloid,
        Cocoon,
        PetalTower,
        TwistedTriangle,
        ShellPavilion,
        CantileverTower,
        Stacked
    }

    /// <summary>
    /// The free form's mullion patterns, in the order of FreeFormDialog's Patterns. The names are
    /// read by Mullions.FromName, so each is a MullionPattern name or one of its legacy names.
    /// </summary>
    public enum FreePattern
    {
        Grid,
        HorizontalBands,
        Vertical,
        Diagrid,
        TwistedRibbons,
        None,
        Lamella,
        Spiral,
        Geodesic,
        Triaxial,
        Hexagonal,
        Kagome,
        Schwedler,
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
