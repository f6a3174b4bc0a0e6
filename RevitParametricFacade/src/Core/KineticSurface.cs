namespace RevitParametricFacade.Core
{
    /// <summary>The surface sculpted blades follow, in the order of LayoutEngine.SurfaceNames
    /// (Sinusoidal is the classic wave per blade).</summary>
    public enum KineticSurface
    {
        Sinusoidal,
        SineWave,
        DoubleWave,
        Ripple,
        Dunes,
        Twist,
        Bulge,
        Saddle,
        Diagonal,
        Terrain,
        Vortex,
        Pulse,
        Mountains,
        Cascade,
        Bloom,
        Canyon
    }
}
