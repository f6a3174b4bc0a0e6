using System;
using System.Collections.Generic;
using Clipper2Lib;
namespace RevitParametricFacade.Core {

public class Fin { public double Pos, Angle, Depth, A0, A1 = -1; }
public class Footprint {
  // loops per view, one height per view
  // silhouettes in model space: Plan loops in X,Y; Front loops in X,Z;
  // Side loops in Y,Z (before front mirroring)
  public List<List<Pt2>> Plan = new List<List<Pt2>>();
  public List<List<Pt2>> Front = new List<List<Pt2>>();
  public List<List<Pt2>> Side = new List<List<Pt2>>();
  public double FrontAngle = double.NaN;
  /// <summary>
  /// Defaults form a unit box centred on the origin, one unit tall, so a footprint with no measured
  /// geometry still has a size.
  /// </summary>
  public double MinX = -0.5, MaxX = 0.5, MinY = -0.5, MaxY = 0.5, MinZ, MaxZ = 1;
  public double Width { get { return MaxX - MinX; } }
  public double Depth { get { return MaxY - MinY; } }
  public double Height { get { return MaxZ - MinZ; } }
  public double CX { get { return (MinX + MaxX) / 2; } }
  public double CY { get { return (MinY + MaxY) / 2; } }
  public string Name = "";
  public bool Real;

  /// <summary>
  /// Height is held to at least 0.05 so Height never reaches zero. Each loop runs
  /// counter-clockwise.
  /// </summary>
  public static Footprint Box(double sx, double sy, double h) {
    var f = new Footprint { MinX = -sx / 2, MaxX = sx / 2, MinY = -sy / 2, MaxY = sy / 2,
                            MinZ = 0, MaxZ = Math.Max(0.05, h) };
    f.Plan.Add(new List<Pt2> { new Pt2(f.MinX, f.MinY), new Pt2(f.MaxX, f.MinY),
                               new Pt2(f.MaxX, f.MaxY), new Pt2(f.MinX, f.MaxY) });
    f.Front.Add(new List<Pt2> { new Pt2(f.MinX, f.MinZ), new Pt2(f.MaxX, f.MinZ),
                                new Pt2(f.MaxX, f.MaxZ), new Pt2(f.MinX, f.MaxZ) });
    f.Side.Add(new List<Pt2> { new Pt2(f.MinY, f.MinZ), new Pt2(f.MaxY, f.MinZ),
                               new Pt2(f.MaxY, f.MaxZ), new Pt2(f.MinY, f.MaxZ) });
    return f;
  }

  // how far the plan reaches toward a unit direction (front) and away from it (back)
  public void Along(double ang, out double front, out double back) {
    double cx = Math.Cos(ang), cy = Math.Sin(ang);
    // Both start at MinValue; if they are still MinValue after the loop, Plan holds no points and
    // the bounding-box corners are used instead.
    front = back = double.MinValue;
    foreach (var lp in Plan) foreach (var p in lp) {
      // Projection onto the direction. For a 2 by 1 box at ang 0 this gives front 1 and back 1.
      double d = p.X * cx + p.Y * cy;
      front = Math.Max(front, d);
      back = Math.Max(back, -d);
    }
    if (front == double.MinValue) {
      foreach (var c in new[] { new[] { MinX, MinY }, new[] { MaxX, MinY },
                                new[] { MaxX, MaxY }, new[] { MinX, MaxY } }) {
        double d = c[0] * cx + c[1] * cy;
        front = Math.Max(front, d); back = Math.Max(back, -d);
      }
    }
  }

  // distance across the footprint along the across-direction (rotated 90)
  public double Across(double ang) {
    double a, b;
    // This is the reach perpendicular to ang. For a 2 by 1 box at ang 0 it returns 1.
    Along(ang + Math.PI / 2, out a, out b);
    return a + b;
  }

  // the silhouette seen from that side, as upright loops from MinZ to MaxZ
  public List<List<Pt2>> Profile(double ang) {
    double cx = Math.Cos(ang), cy = Math.Sin(ang);
    var loops = new List<List<Pt2>>();
    // Side loops are used when the direction lies closer to the Y axis. A negative direction
    // mirrors the horizontal coordinate.
    bool sideN = Math.Abs(cy) >= Math.Abs(cx);
    var res = sideN ? Side : Front;
    double sgn = sideN ? Math.Sign(cy) : Math.Sign(cx);
    // With no stored silhouette, the result is a plain rectangle built from the plan's reach.
    if (res.Count == 0) {
      double front, back; Along(ang, out front, out back);
      loops.Add(new List<Pt2> { new Pt2(-back, MinZ), new Pt2(front, MinZ),
                                new Pt2(front, MaxZ), new Pt2(-back, MaxZ) });
      return loops;
    }
    foreach (var lp in res) {
      var q = new List<Pt2>();
      foreach (var p in lp) q.Add(new Pt2(p.X * sgn, p.Y));
      loops.Add(q);
    }
    return loops;
  }

  // extent of the plan after rotating and scaling about the origin
  public void Extent(double rot, double scale,
    out double x0, out double x1, out double y0, out double y1) {
    // With an empty Plan, the bounds are scaled but not rotated.
    x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
    double c = Math.Cos(rot) * scale, s = Math.Sin(rot) * scale;
    bool any = false;
    foreach (var lp in Plan) foreach (var p in lp) {
      double x = p.X * c - p.Y * s, y = p.X * s + p.Y * c;
      x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
      y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); any = true;
    }
    if (!any) { x0 = MinX * scale; x1 = MaxX * scale; y0 = MinY * scale; y1 = MaxY * scale; }
  }

  public List<List<Pt2>> Placed(Placement m) {
    var res = new List<List<Pt2>>();
    double c = Math.Cos(m.Rot) * m.Scale, s = Math.Sin(m.Rot) * m.Scale;
    foreach (var lp in Plan) {
      var q = new List<Pt2>(lp.Count);
      foreach (var p in lp)
        q.Add(new Pt2(m.X + p.X * c - p.Y * s, m.Y + p.X * s + p.Y * c));
      res.Add(q);
    }
    return res;
  }

  // real overlap area of two placed footprints, so square and narrow
  // objects are measured by what they show, not by their bounding boxes
  public bool PlanOverlap(Placement a, Placement b) {
    try {
      var A = Paths(Placed(a)); var B = Paths(Placed(b));
      // A footprint with no loop of three or more points counts as overlapping.
      if (A.Count == 0 || B.Count == 0) return true;
      // Clipper rounds to 4 decimals here.
      var I = Clipper.Intersect(A, B, FillRule.NonZero, 4);
      double p = 0;
      foreach (var pa in I) p += Math.Abs(Clipper.Area(pa));
      return p > 0.0001;                     // a tiny area is a touching edge
    } catch { return true; }
  }

  static PathsD Paths(List<List<Pt2>> loops) {
    var ps = new PathsD();
    foreach (var lp in loops) {
      if (lp.Count < 3) continue;
      var d = new PathD(lp.Count);
      foreach (var p in lp) d.Add(new PointD(p.X, p.Y));
      ps.Add(d);
    }
    return ps;
  }

  // Normalize arbitrary oriented triangular facets into outer polygon loops.
  public static List<List<Pt2>> Outline(List<double[]> tris, double tolerance) {
    var res = new List<List<Pt2>>();
    if (tris.Count == 0) return res;
    var paths = new PathsD(tris.Count);
    foreach (var t in tris) {
      // Each entry is x0,y0,x1,y1,x2,y2. The cross product's sign gives the winding, and near-zero
      // triangles are dropped.
      double cross = (t[2] - t[0]) * (t[5] - t[1]) - (t[4] - t[0]) * (t[3] - t[1]);
      if (Math.Abs(cross) < 1e-9) continue;
      var path = new PathD(3) {
        new PointD(t[0], t[1]), new PointD(t[2], t[3]), new PointD(t[4], t[5])
      };
      // Every triangle is turned counter-clockwise so the NonZero union fills all of them,
      // whatever their input winding.
      if (cross < 0) path.Reverse();
      paths.Add(path);
    }
    if (paths.Count == 0) return res;
    var union = Clipper.Union(paths, null, FillRule.NonZero, 4);
    var paved = Clipper.SimplifyPaths(union, tolerance, true);
    foreach (var path in paved) {
      // Loops smaller than tolerance squared are dropped. A tolerance of 0.01 drops anything under
      // 0.0001.
      if (path.Count < 3 || Math.Abs(Clipper.Area(path)) < tolerance * tolerance) continue;
      var loop = new List<Pt2>(path.Count);
      foreach (var pt in path) loop.Add(new Pt2(pt.x, pt.y));
      res.Add(loop);
    }
    return res;
  }

  // The facing direction of a seat: away from the centre of its highest
  // points (the backrest), snapped to the nearest axis when close to one.
  public static double FrontFromBackrest(List<double[]> pts,
      double x0, double x1, double y0, double y1, double z0, double z1) {
    // At least 8 points and a height span of 0.2 are needed, otherwise no facing direction is
    // returned.
    if (pts == null || pts.Count < 8 || z1 - z0 < 0.2) return double.NaN;
    // Points in the top 32% of the height count as the backrest. For z0 = 0 and z1 = 1, that means
    // z of 0.68 or more.
    double hot = z0 + (z1 - z0) * 0.68, sx = 0, sy = 0; int n = 0;
    foreach (var p in pts) if (p[2] >= hot) { sx += p[0]; sy += p[1]; n++; }
    if (n < 3) return double.NaN;
    double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
    double dx = sx / n - cx, dy = sy / n - cy;
    double span = Math.Max(x1 - x0, y1 - y0);
    // If the backrest centre sits within 12% of the larger span from the middle, there is no clear
    // back.
    if (Math.Sqrt(dx * dx + dy * dy) < span * 0.12) return double.NaN;
    double front = Math.Atan2(-dy, -dx);
    double axial = Math.Round(front / (Math.PI / 2)) * (Math.PI / 2);
    // Within 0.35 rad (about 20 degrees) of a quarter turn, the angle snaps to that axis.
    return Math.Abs(front - axial) < 0.35 ? axial : front;
  }

  public Footprint Rotated(double rot) {
    // Front and Side turn with the plan by the nearest quarter turn: a quarter turn shows the old
    // side from the front. Loops not mirrored are the same list objects as in the source, so
    // changing one footprint's lists changes the other's.
    int k = ((int)Math.Round(rot / (Math.PI / 2)) % 4 + 4) % 4;
    Func<List<List<Pt2>>, List<List<Pt2>>> mirror = ls => ls.ConvertAll(lp => lp.ConvertAll(p => new Pt2(-p.X, p.Y)));
    var f = new Footprint { MinX = MinX, MaxX = MaxX, MinY = MinY, MaxY = MaxY,
                            MinZ = MinZ, MaxZ = MaxZ, Real = Real, Name = Name,
                            Front = k == 0 ? Front : k == 1 ? mirror(Side) : k == 2 ? mirror(Front) : Side,
                            Side = k == 0 ? Side : k == 1 ? Front : k == 2 ? mirror(Side) : mirror(Front),
                            FrontAngle = double.IsNaN(FrontAngle) ? double.NaN : FrontAngle + rot };
    double c = Math.Cos(rot), s = Math.Sin(rot);
    foreach (var lp in Plan) {
      var q = new List<Pt2>();
      foreach (var p in lp) q.Add(new Pt2(p.X * c - p.Y * s, p.X * s + p.Y * c));
      f.Plan.Add(q);
    }
    double x0, x1, y0, y1; f.Extent(0, 1, out x0, out x1, out y0, out y1);
    // Bounds are replaced only when the rotated plan has loops.
    if (f.Plan.Count > 0) { f.MinX = x0; f.MaxX = x1; f.MinY = y0; f.MaxY = y1; }
    return f;
  }
}
}
