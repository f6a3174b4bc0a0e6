namespace RevitParametricFacade.Core
{
    /// <summary>The plan shape of a tower. The dialog's BaseNames follow this order.</summary>
    public enum MassBase
    {
        Rectangle,
        RoundedRectangle,
        Circle,
        Ellipse,
        Triangle,
        Polygon,
        Star,
        Squircle,
        Blob,
        LShape,
        UShape,
        Cross,
        Crescent,
        Leaf,
        Trapezoid,
        Kidney,
        Notched,
        YShape,
        Trefoil,
        BundledTubes,
        BurjKhalifa
    }

    /// <summary>How the plan scales up the height. The dialog's ProfileNames follow this order.</summary>
    public enum MassProfile
    {
        Straight,
        Taper,
        Bulge,
        Hourglass,
        Vase,
        Bullet,
        Spire,
        Pebble,
        Waves,
        Regular = Straight,
        None = Straight,
        SingleCell = Straight
    }

    /// <summary>A base under the tower. MassFormModel.PodiumNames follow this order.</summary>
    public enum MassPodium
    {
        None,
        SameShape,
        Rectangle,
        Rounded,
        Circle,
        Ellipse,
        Triangle,
        Hexagon,
        Octagon,
        LShape,
        UShape,
        TShape,
        Cross,
        Courtyard,
        Crescent,
        Wave,
        Trapezoid,
        Star,
        Organic
    }

    /// <summary>The top of the tower. The dialog's CrownNames follow this order.</summary>
    public enum MassCrown
    {
        Flat,
        Spire,
        Lantern,
        LanternAndSpire,
        SlopedTop,
        Pyramid,
        CrownRing,
        None = Flat
    }

    /// <summary>The skin on the tower. The dialog's SkinNames follow this order.</summary>
    public enum MassSkin
    {
        None,
        Mullions,
        Panels,
        VerticalFins,
        HorizontalBands,
        FinsAndBands,
        Stems = VerticalFins,
        GridX = FinsAndBands
    }

    /// <summary>How the twist runs up the height. The dialog's TwistNames follow this order.</summary>
    public enum MassTwist
    {
        Linear,
        Ease,
        Accelerating,
        Wave,
        Zigzag,
        Uniform = Linear,
        OneWay = Linear,
        Accel = Accelerating,
        Sine = Wave,
        CurveS = Ease
    }

    /// <summary>Where the skin's panels open. The dialog's PanelNames follow this order.</summary>
    public enum MassPanelPattern
    {
        Uniform,
        GradientUp,
        GradientDown,
        AroundWave,
        Attractor,
        Random,
        Noise,
        Stripes,
        Checker
    }
}
