/*
 * Numbers the sculpted forms from None upward. The last four names are aliases that reuse earlier
 * values instead of adding new forms.
 */
namespace RevitParametricFacade.Core
{
    /// <summary>The sculpted form a mass is made as; None builds it from the plan shape.</summary>
    public enum SculptKind
    {
        None,
        WaveHall,
        DuneShells,
        SwirlRibbon,
        BandedPebbles,
        TendrilBlade,
        LotusPetals,
        LayeredShell,
        FluidTower,
        MobiusLoop,
        FunnelCanopy,
        TreeCanopy,
        FusedPods,
        CloudStack,
        CrystalRocks,
        DuneRidge,
        SwoopBridge,
        SpiralRamp,
        GroundShell,
        PlanRibbon,
        WingsY,
        SweptRoof,
        FoldedPlates,
        SteppedFins,
        SailCluster,
        PetalShell,
        ShellLayers,
        /// <summary>
        /// Aliases share a value, so Pebbles or StackedBubbles parse to CloudStack. Turning such a
        /// value back into a name may give any of its names.
        /// </summary>
        Pebbles = CloudStack,
        StackedBubbles = CloudStack,
        Stack = BandedPebbles,
        NoisyPebbles = BandedPebbles
    }
}
