/*
 * Keyed record of a position, rotation and size, with a key that carries the size.
 */
using System;

namespace RevitParametricFacade.Core {
public class FurnPlace {
  public string Key, Name; public double X, Y, Rot, W, D, H;
  /// <summary>
  /// Each size is multiplied by 100 and rounded, so W 1.2, D 0.6 and H 0.75 give Key followed by "
  /// 120x60x75".
  /// </summary>
  public string FamilyKey {
    get { return Key + " " + Math.Round(W * 100) + "x" + Math.Round(D * 100) +
                 "x" + Math.Round(H * 100); }
  }
}
}
