namespace RevitParametricFacade.Core
{
    /// <summary>
    /// What a change arrow says. The order follows MorphologyService's arrow materials
    /// (Moved, Added, Cut), which are indexed by (int)ArrowKind.
    /// </summary>
    public enum ArrowKind
    {
        Move,
        Add,
        Cut
    }
}
