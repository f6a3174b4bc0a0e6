namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The starting mass of a morphology. The order follows MorphologyModel.ShapeNames and ShapeKeys.
    /// </summary>
    public enum MorphShape
    {
        Box,
        RoundedBox,
        Cylinder,
        Ellipse,
        Triangle,
        Hexagon,
        Octagon,
        LShape,
        UShape,
        TShape,
        Cross,
        Courtyard,
        Arc,
        Trapezoid
    }
}
