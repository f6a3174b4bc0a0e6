namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The shape of a landscape zone. The order follows LandscapeModel.ProfileNames, whose index
    /// is cast straight to this value.
    /// </summary>
    public enum LandProfile
    {
        Flat = 0,       // paving, lawn
        Mound = 1,      // soft hill
        Hill = 2,       // rounded
        Plateau = 3,    // flat top
        Ridge = 4,      // along the zone
        Ramp = 5,       // rises one way
        Terraces = 6,   // steps
        Bowl = 7,       // dips in the middle
        Waves = 8
    }
}
