namespace RevitParametricFacade.Core
{
    /// <summary>
    /// What a plan is dimensioned for. The order is the order of the dialog's "Dimension" list,
    /// whose index is cast straight to this enum.
    /// </summary>
    public enum DimMode
    {
        Outside,
        Rooms,
        Both,
        Selected
    }
}
