namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The architectural canopy's covering. The order follows OrganicModel.CoverNames.
    /// </summary>
    public enum CanopyCover
    {
        Solid,
        Glass,
        Polycarbonate,
        Metal,
        Perforated,
        Louvers,
        TimberSlats,
        Fabric,
        Photovoltaic,
        Media,
        DoubleSkin,
        OpenFrame,
        PerforatedShell
    }
}
