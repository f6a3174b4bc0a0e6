using System;
using System.Collections.Generic;
using UV = RevitParametricFacade.Core.Mullions.UV;

namespace RevitParametricFacade.Core {

// The surface itself: every shape is a horizontal section, a smooth radius
// (squircle exponent) times an outline factor, lifted and turned by height.
// s: angle around the outline in [0,1); t in [0,1] is height between the
// ground and the top. Plain doubles so it runs in either host and any test.
public static class FreeFormModel {
  public static bool IsPavilion(FreeFormParameters p) {
    return p.Form == FreeForm.WavePavilion || p.Form == FreeForm.ShellPavilion;
  }
  public static P3 Point(FreeFormParameters p, double s, double t) {
    if (IsPavilion(p)) {
      // Along a pavilion, t runs the length: x goes from -Length/2 at t = 0 to +Length/2 at t = 1.
      double x = (t - 0.5) * p.Length;
      double w, h, drift;
      if (p.Form == FreeForm.ShellPavilion) {
        // Max(0, ...) keeps Pow off a tiny negative sine near t = 1, where a fractional power
        // would give NaN.
        double arch = Math.Sin(Math.PI * t);              // grounded at both ends
        // Width at the ends is 45% of Width and reaches the full Width at mid-length.
        w = p.Width * (0.45 + 0.55 * Math.Pow(Math.Max(0, arch), 0.6));     // pinched ends
        h = p.Height * (0.35 + 0.65 * Math.Pow(Math.Max(0, arch), 0.8))
            * (1 + 0.12 * Math.Sin(2 * Math.PI * p.Waves * t));    // pinched waves
        drift = p.Sway * Math.Sin(2 * Math.PI * t * 0.5);
      } else {
        w = p.Width * (1 + 0.25 * Math.Sin(2 * Math.PI * p.Waves * t + 1.1));
        h = p.Height * (0.55 + 0.45 * Math.Sin(Math.PI * t) *
                             (0.75 + 0.25 * Math.Cos(2 * Math.PI * p.Waves * t)));
        drift = p.Sway * Math.Sin(2 * Math.PI * t);
      }
      // The exponent is at least 2, so 2/q is at most 1. A value of 2 gives an ellipse.
      double q = Math.Max(2, p.Roundness);
      // s sweeps half a turn. At s = 0, y = +w/2 and z = 0. At s = 0.5, z = h. At s = 1, y = -w/2.
      double a = Math.PI * s, c = Math.Cos(a), sn = Math.Sin(a);
      // Sign and Abs keep Pow off negative bases.
      double y = (w / 2) * Math.Sign(c) * Math.Pow(Math.Abs(c), 2.0 / q);
      double z2 = h * Math.Pow(Math.Abs(sn), 2.0 / q);
      return new P3(x, y + drift, z2);
    }
    double scale = 1, rot = p.Twist * Math.PI / 180.0 * t, dx = 0, dy = 0;
    int lobes = p.Lobes; double deep = 0, phase = 0;
    switch (p.Form) {
    case FreeForm.TwistedTower: scale = 1 + (p.Taper - 1) * t; break;
    case FreeForm.FlowTower:
      scale = (1 + p.Bulge * Math.Sin(Math.PI * t)) * (1 + (p.Taper - 1) * t);
      dx = p.Sway * Math.Sin(Math.PI * t * 1.5);
      // Smoothstep makes the twist start and end gently. At t = 0.5 it still gives half the twist.
      rot = p.Twist * Math.PI / 180.0 * (t * t * (3 - 2 * t));
      deep = p.LobeDepth; phase = 2 * Math.PI * t * 0.8; break;
    case FreeForm.Vase:                                // relief sits near the top
      scale = 1 + p.Bulge * Math.Sin(2 * Math.PI * t - Math.PI / 2) * 1.6 + (p.Taper - 1) * t;
      deep = p.LobeDepth; phase = 2 * Math.PI * t * 0.8; break;
    case FreeForm.Hourglass:                           // one continuous cinch
      scale = 1 - p.Bulge * 1.6 * Math.Sin(Math.PI * t) + (p.Taper - 1) * t; break;
    case FreeForm.Hyperboloid: {                       // the cooling tower: straight generators
      // The throat is held at 0.2 or more. The default Bulge of 0.18 gives 0.604.
      double mn = Math.Max(0.2, 1 - p.Bulge * 2.2);    // throat radius
      // u runs from -1.1 at the ground to 0.9 at the top, so the narrowest section is at t = 0.55.
      double u = (t - 0.55) * 2.0;
      scale = Math.Sqrt(mn * mn + (1 - mn * mn) * u * u / 1.2) * (1 + (p.Taper - 1) * t * 0.5);
      break; }
    case FreeForm.Cocoon: {                            // closes in at both ends
      // t is squeezed into 0.08..0.999 so the sine never reaches zero. The 0.06 floor keeps a
      // sliver of section at the ends.
      double pinch = Math.Pow(Math.Sin(Math.PI * Math.Min(0.999, 0.08 + 0.92 * t)), 0.55);
      scale = Math.Max(0.06, pinch) * (1 + p.Bulge * Math.Sin(2 * Math.PI * t));
      break; }
    case FreeForm.PetalTower:
      scale = (1 + (p.Taper - 1) * t) * (1 + p.Bulge * 0.6 * Math.Sin(Math.PI * t));
      deep = Math.Max(0.12, p.LobeDepth * 2.2);        // the relief IS the form
      lobes = Math.Max(3, p.Lobes + 2);
      break;
    case FreeForm.TwistedTriangle:
      scale = 1 + (p.Taper - 1) * t; lobes = 3; deep = 0.16; break;
    case FreeForm.CantileverTower:                     // the crown hangs over the base
      scale = 1 + (p.Taper - 1) * t;
      dx = p.Sway * 2.2 * Math.Pow(t, 2.2); break;
    case FreeForm.Stacked: {
      // six rigid boxes, each slightly turned and gently shifted
      int b = (int)Math.Floor(t * 6); double f = t * 6 - b;
      double a0 = 0.25 * Math.Sin(b * 2.1 + p.Seed), a1 = 0.25 * Math.Sin((b + 1) * 2.1 + p.Seed);
      // Over the top fifth of each box, rotation and shift blend smoothly into the next box.
      double s1 = f < 0.8 ? 0 : (f - 0.8) / 0.2; s1 = s1 * s1 * (3 - 2 * s1);
      rot = (a0 + (a1 - a0) * s1) * 2 + p.Twist * Math.PI / 180.0 * t;
      scale = 1 + (p.Taper - 1) * t;
      dx = p.Sway * (Math.Sin(b * 1.7) + (Math.Sin((b + 1) * 1.7) - Math.Sin(b * 1.7)) * s1) * 0.4;
      break; }
    }
    double q2 = Math.Max(2, p.Roundness);
    double z = t * p.Height;
    // Towers sweep a full turn in s, unlike the half turn used for pavilions.
    double an = 2 * Math.PI * s, c2 = Math.Cos(an), sn2 = Math.Sin(an);
    double bx = (p.Width / 2) * Math.Sign(c2) * Math.Pow(Math.Abs(c2), 2.0 / q2);
    double by = (p.Depth / 2) * Math.Sign(sn2) * Math.Pow(Math.Abs(sn2), 2.0 / q2);
    // With deep at 0 there is no relief. Otherwise lobes ripples each scale the radius by up to
    // ±deep.
    double mod = 1 + deep * Math.Sin(lobes * an + phase);   // relief rides the skin
    bx *= scale * mod; by *= scale * mod;
    // turn the section about the vertical axis
    double xx = bx * Math.Cos(rot) - by * Math.Sin(rot);
    double yy = bx * Math.Sin(rot) + by * Math.Cos(rot);
    return new P3(xx + dx, yy + dy, z);
  }

  // points along the outline at fixed height: a closed loop does not repeat
  // its first point, while a pavilion's open arch runs from end to end.
  public static List<P3> Section(FreeFormParameters p, double t, int n) {
    var pts = new List<P3>(n);
    bool pav = IsPavilion(p);
    for (int i = 0; i < n; i++)
      pts.Add(Point(p, pav ? i / (double)(n - 1) : i / (double)n, t));
    return pts;
  }

  // outward unit normal of the surface at (s, t), by the surface's own tangents
  public static P3 Normal(FreeFormParameters p, double s, double t) {
    // These are central differences with step 0.001. At t = 0 or 1 the t step is clamped into
    // range and becomes one-sided.
    double h = 1.0 / 1000;
    var du = Point(p, s + h, t) - Point(p, s - h, t);
    var dv = Point(p, s, Math.Min(1, t + h)) - Point(p, s, Math.Max(0, t - h));
    var n = new P3(du.Y * dv.Z - du.Z * dv.Y, du.Z * dv.X - du.X * dv.Z, du.X * dv.Y - du.Y * dv.X).Unit;
    // keep it pointing away from the axis
    var cen = Point(p, s, t);
    // For a pavilion, the reference point is the mid-arch y at the same x, on the ground.
    var c = IsPavilion(p) ? new P3(cen.X, Point(p, 0.5, t).Y, 0) : Centre(p, t);
    var outward = cen - c;
    if (n.X * outward.X + n.Y * outward.Y + n.Z * outward.Z < 0) n *= -1;
    return n;
  }
  static P3 Centre(FreeFormParameters p, double t) {
    var c = new P3(0, 0, 0); int n = 16;
    for (int i = 0; i < n; i++) c += Point(p, i / (double)n, t);
    return c * (1.0 / n);
  }

  // the chosen structure over the surface, pushed just off it
  public static List<Seg3> Mullions(FreeFormParameters p) {
    var pat = RevitParametricFacade.Core.Mullions.FromName(p.Pattern.ToString());
    if (pat == MullionPattern.None) return new List<Seg3>();
    bool pav = IsPavilion(p);
    // The offset is half the mullion depth plus 0.02 clearance, so mullions sit just off the
    // shell.
    double off = p.MullionDepth / 2 + 0.02;
    int divs = Math.Max(6, p.Divisions), rows = Math.Max(2, p.Bands);
    var segs = RevitParametricFacade.Core.Mullions.Generate(pat, divs, rows,
      p.Twist / 360.0, !pav, false, p.Seed);
    if (pav)
      for (int i = 0; i < segs.Count; i++)
        segs[i] = new UVSeg(new UV(segs[i].A.S, segs[i].A.T), new UV(segs[i].B.S, segs[i].B.T));
    return RevitParametricFacade.Core.Mullions.Map(segs,
      (s, t) => { var q = Point(p, s, t); var n = Normal(p, s, t); return q + n * off; },
      (s, t) => Normal(p, s, t),
      Math.Max(0.8, p.Height / 40.0));
  }
}
}
