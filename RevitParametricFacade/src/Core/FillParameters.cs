/*
 * Plain settings for a fill, each a public field with its default; fields given no value, such as
 * SpacingY, EdgeMargin and RotFrom, start at zero.
 */
namespace RevitParametricFacade.Core {
public class FillParameters {
  public double Spacing = 100, SpacingY; public int Copies = 20; public double MinDistance = 50, EdgeMargin;
  public FillLayout Layout;
  public double Wander = .30; public int Seed = 1; public bool AllowOverlap;
  public bool Rotate = true; public double RotFrom, RotTo = 360, Angle;
  public bool Resize; public double ResizeMin = .9, ResizeMax = 1.1;
  public bool DirectShape = true; public string ScaleParam = ""; public int MaxCount = 2000;
}
}
