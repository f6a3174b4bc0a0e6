namespace RevitParametricFacade.Core
{
    /// <summary>Fin cross-sections, in the order of KineticFinsModel.ShapeNames.</summary>
    public enum FinShape { Blade, RoundedBlade, Wedge, Airfoil, Tube, Cross, LAngle, TSection, VFin, Diamond, Hexagon, Ellipse }

    /// <summary>Fin direction, in the order of KineticFinsModel.DirectionNames.</summary>
    public enum FinDirection { Vertical, Horizontal }
}
