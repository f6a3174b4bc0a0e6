namespace RevitParametricFacade.Core
{
    /// <summary>What a sketch is built as in Revit.</summary>
    public enum SketchOutput
    {
        GenericModel,
        Mass,
        WallsAndFloors,
        FloorsEveryLevel
    }
}
