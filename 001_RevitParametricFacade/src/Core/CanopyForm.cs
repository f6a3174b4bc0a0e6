namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The architectural canopy's roof form. The first twenty follow OrganicModel.FormNames; the
    /// rest are surface forms the generator knows but the list does not offer.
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
        Origami,
        Wing,
        Mound,
        Arch,
        Wave3D,
        Saddle,
        SwissRoll,
        OrigamiPlanes,
        HyperboloidCanopy,
        Catenary,
        DifferentialZ
    }
}
