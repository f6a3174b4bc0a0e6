namespace RevitParametricFacade.Core
{
    /// <summary>The closed girih / star systems, in the order of the dialog's list.</summary>
    public enum IslamicTiling
    {
        EightFoldSquare,
        SixFoldHex,
        Triangular,
        OctagonSquare488,
        Dodecagon31212,
        Dodecagon4612
    }
}
