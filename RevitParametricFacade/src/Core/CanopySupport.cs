namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The architectural canopy's structure. The order follows OrganicModel.SupportNames:
    /// Cables are the cable-stayed masts, Masts the flying masts.
    /// </summary>
    public enum CanopySupport
    {
        None,
        Posts,
        Cantilever,
        TieRods,
        Cables,
        Truss,
        SpaceFrame,
        Diagrid,
        Ribs,
        CentralColumn,
        TensionRing,
        Masts,
        Arches
    }
}
