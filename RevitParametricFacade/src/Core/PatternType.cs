namespace RevitParametricFacade.Core
{
    /// <summary>How the pattern value varies over the surface. The first 32 follow the facade
    /// dialog's pattern list position for position (the combo index is cast to this enum);
    /// None and FullPicture are set by code only.</summary>
    public enum PatternType
    {
        Uniform,
        GradientVertical,
        GradientHorizontal,
        Diagonal,
        Radial,
        Ripple,
        Wave,
        Random,
        Attractor,
        Noise,
        Spiral,
        Sunburst,
        StripesHorizontal,
        StripesVertical,
        Checker,
        DiamondRadial,
        FadeCenter,
        FadeTopLeft,
        FadeTopRight,
        FadeBottomLeft,
        FadeBottomRight,
        WorldMap,
        AttractorBand,
        DiagonalBand,
        Image,
        Concentric,
        Cellular,
        Interference,
        Chevron,
        Contours,
        Hexagons,
        Peaks,
        None,
        FullPicture
    }
}
