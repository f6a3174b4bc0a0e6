namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The architectural canopy's roof form. The order follows OrganicModel.FormNames.
    /// </summary>
    public enum CanopyForm
    {
        Flat,
        Pitched,
        Gable,
        Butterfly,
        Curved,
        Arched,
        BarrelVault,
        Wave,
        Folded,
        Dome,
        Conical,
        Umbrella,
        Hypar,
        MultiPeak,
        RidgeValley,
        ConicalTensile,
        Pillow,
        Freeform,
        Shell,
        Origami
    }
}
