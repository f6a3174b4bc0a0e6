namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The canopy's plan outline. The order follows OrganicModel.OutlineNames.
    /// </summary>
    public enum CanopyOutline
    {
        Blob,
        Circle,
        Rectangle,
        WaveBand,
        Petals
    }
}
