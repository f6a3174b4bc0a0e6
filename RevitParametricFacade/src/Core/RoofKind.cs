namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The roof shapes, in RoofModel.KindNames order. Group, UsesSlope and UsesModule read ranges
    /// of this order: the Revit roofs, then sloped up to CurvedShed, faceted up to PyramidGrid,
    /// organic after.
    /// </summary>
    public enum RoofKind
    {
        Hip,
        Gable,
        Shed,
        Flat,
        HipAnyOutline,
        Mansard,
        Gambrel,
        Butterfly,
        Sawtooth,
        DoubleGable,
        CurvedShed,
        FoldedPlate,
        Diamond,
        Crystal,
        Pleated,
        Diagrid,
        PyramidGrid,
        Barrel,
        Wave,
        EggCrate,
        Saddle,
        Hypar,
        Dome,
        Pillow,
        Dune,
        Spine,
        Ripple,
        Cloud,
        Shell
    }
}
