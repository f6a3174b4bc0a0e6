namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The canopy generator. The order follows OrganicModel.KindNames, which is indexed by value.
    /// </summary>
    public enum OrganicKind
    {
        TreeCanopy,
        FunnelUmbrellas,
        WaveCanopy,
        CellularShell,
        HyparUmbrellas,
        TensileSails,
        WaffleParasol,
        RibVault,
        FoldedPlate,
        CantileverWing,
        LotusPetals,
        EtfeCushions,
        HaloRing,
        Architectural
    }
}
