namespace RevitParametricFacade.Core
{
    /// <summary>
    /// What a piece of a received scene becomes in Revit. Auto is the undecided first guess;
    /// Architecture is an object whose walls, slabs and openings are read from its geometry;
    /// Skip leaves the object out.
    /// </summary>
    public enum CxRole
    {
        Auto,
        Architecture,
        Wall,
        Floor,
        Roof,
        Ceiling,
        Column,
        Door,
        Window,
        Furniture,
        Planting,
        Generic,
        Skip
    }
}
