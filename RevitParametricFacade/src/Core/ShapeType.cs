namespace RevitParametricFacade.Core
{
    /// <summary>The outline of a panel. The first 34 follow the dialog's base shape names;
    /// values 34 and up are the ShapeLibrary shapes (value - 34); Custom is the traced motif,
    /// the entry after the library in the dialog.</summary>
    public enum ShapeType
    {
        Rectangle,
        CircleEllipse,
        Hexagon,
        Triangle,
        Diamond,
        Octagon,
        Star,
        Cross,
        Arch,
        IslamicStar,
        Capsule,
        Leaf,
        MorphCircleSquare,
        MorphPolygon,
        MorphStar,
        Bloom,
        Pentagon,
        Squircle,
        SixStar,
        Rosette12,
        Flower,
        Gear,
        Quatrefoil,
        Trefoil,
        PointedArch,
        HorseshoeArch,
        OgeeArch,
        Keyhole,
        FishScale,
        Chevron,
        WaveSlot,
        Parallelogram,
        Kite,
        Crescent,
        Custom = 134,
        Petal
    }
}
