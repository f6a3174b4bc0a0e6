namespace RevitParametricFacade.Core
{
    /// <summary>The kind of facade the layout engine builds. The dialog lists them in its own
    /// order (walls and floors differ), so only the names are stored, never the positions.</summary>
    public enum FacadeType
    {
        Panels,
        PerforatedScreen,
        BarcodeScreen,
        VerticalFins,
        HorizontalLouvers,
        VoronoiCells,
        VoronoiScreen,
        OrganicTriangles,
        OrganicCells,
        Diagrid,
        Rhombille,
        SculptedFins,
        RibbonLouvers,
        Kinetic,
        IslamicLattice,
        Drape,
        BrickWave,
        LaserScreen,
        Paving,
        Picture
    }
}
