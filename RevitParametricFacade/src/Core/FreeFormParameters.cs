namespace RevitParametricFacade.Core {
public class FreeFormParameters {
  public FreeForm Form = FreeForm.FlowTower;
  public FreePattern Pattern = FreePattern.Diagrid;
  /// <summary>
  /// Width spans X and Depth spans Y of the base section. Height is the z at t = 1.
  /// </summary>
  public double Width = 28, Depth = 20, Height = 120;
  public double Roundness = 3.0;     // squircle exponent: 2 ellipse, 3 squircle, high = boxy corners
  public double Twist = 90;          // total degrees of twist base to crown
  public double Taper = 0.75;        // crown scale relative to base
  public double Bulge = 0.18;        // mid-height belly
  public double Sway = 6;            // how far the axis drifts
  /// <summary>
  /// Lobes counts ripples around a section. LobeDepth is their share of the radius, so 0.10 gives
  /// ±10%.
  /// </summary>
  public int Lobes = 3;
  public double LobeDepth = 0.10;
  public int Divisions = 36;         // around
  public int Bands = 30;             // up
  public double MullionWidth = 0.18, MullionDepth = 0.35;
  public bool ShowShell = true;
  public string ShellMaterial = "Pelvatra - Tinted Glass";
  public string MullionMaterial = "Pelvatra - White Composite";
  public int Seed = 7;
  public bool AsMass;
  public double BaseX, BaseY, BaseZ; // point the free form is built upon
  public double Length = 60, Waves = 1.5;     // pavilion: span along X, waviness
  public MullionShape Section;
}
}
