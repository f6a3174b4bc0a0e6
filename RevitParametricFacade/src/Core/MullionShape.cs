namespace RevitParametricFacade.Core
{
    /// <summary>The cross-section of a mullion or rib.</summary>
    public enum MullionShape
    {
        Rectangular,
        Round
    }
}
