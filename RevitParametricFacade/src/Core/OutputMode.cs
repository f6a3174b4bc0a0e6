namespace RevitParametricFacade.Core
{
    /// <summary>What a facade makes: the order of the dialog's "Make" list, then floating
    /// panels (no frame).</summary>
    public enum OutputMode { Solid, Void, Mixed, FloatingPanels }
}
