namespace RevitParametricFacade.Core
{
    /// <summary>How letters meet the wall, in the order of the dialog's mode list.</summary>
    public enum TextMode { Raised, Engraved, CutThrough }

    /// <summary>Line alignment, in the order of the dialog's list.</summary>
    public enum TextAlign { Left, Center, Right }
}
