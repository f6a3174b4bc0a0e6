namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The dome's section from drum to crown. The order follows DomeForm's Profiles list, which
    /// the dialog indexes by value.
    /// </summary>
    public enum DomeProfile
    {
        Hemisphere,
        Onion,
        PointedGothic,
        Elliptical,
        Parabolic,
        Bulb,
        Saucer,
        Catenary,
        PersianOgee,
        Stupa,
        Conical,
        Mughal,
        Lotus,
        Stepped,
        Concave,
        Crowned,
        Flared,
        Lens
    }
}
