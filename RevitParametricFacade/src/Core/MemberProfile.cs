namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The section of a space frame member. The order follows SpaceFrameModel.ProfileNames, whose
    /// first entry is "Circular (pipe)": Pipe is the same section as Circular.
    /// </summary>
    public enum MemberProfile
    {
        Circular,
        Pipe = Circular,
        Box,
        Rectangular
    }
}
