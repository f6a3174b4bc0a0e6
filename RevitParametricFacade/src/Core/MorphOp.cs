namespace RevitParametricFacade.Core
{
    /// <summary>
    /// One morphology step. The order follows MorphologyModel.OpNames, Keywords, AmountHint and
    /// CountHint, which are all indexed by (int)MorphOp.
    /// </summary>
    public enum MorphOp
    {
        Split, Shift, Stack, Twist, Taper,
        Terrace, Cantilever, Carve, Notch, Lift,
        Pixelate, Bridge, Interlock, PushPull, Rotate,
        Erode, Grid, RoundCorners, Chamfer, Bend, Hole,
        Slice, Extend, Scale, Mirror, ArrayCopy,
        RadialCopy, Shell, Ziggurat, Podium, Gate,
        Atrium, Bulge, WaveHeights, SkyGardens, Offset, Fuse, Jenga, Spiral, Lean
    }
}
