namespace RevitParametricFacade.Core
{
    /// <summary>
    /// What a room of a plan is for. The order is that of PlanDialog's ZoneNames, which casts
    /// between the two.
    /// </summary>
    public enum PlanZone { Public, Private, Service, Wet, Circulation }
}
