/*
 * Draws a top-view plan of a room into a target rectangle: the wall loops, windows, doors, the
 * placed furniture and a one-unit scale bar. Draw fits the room bounds to the area and keeps one
 * model-to-screen mapping, which it hands to Opening. The furniture is drawn piece by piece from
 * the parts that FurnitureModel builds. Each opening finds its nearest wall edge, and a door uses
 * InRoom to decide which side its swing goes on.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI {
  /// <summary>Draws the finished floor plan: the room, windows, doors and the placed furniture,
  /// drawn part by part in top view, with a scale bar.</summary>
  public static class FurniturePlan {
    /// <summary>
    /// Items are painted in order of height, and within each item its parts in order of their top,
    /// so later (higher) shapes cover lower ones.
    /// </summary>
    public static void Draw(Graphics g, RectangleF area, RoomShape room, List<FurnPlace> items, int palette, bool dark) {
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // bounds
      double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
      foreach (var lp in room.Loops) foreach (Pt2 pt in lp) { x0 = System.Math.Min(x0, pt.X); x1 = System.Math.Max(x1, pt.X); y0 = System.Math.Min(y0, pt.Y); y1 = System.Math.Max(y1, pt.Y); }
      // No loop points leave the bounds inverted, and nothing is drawn.
      if (x0 > x1) return;
      double pad = 0.6;
      // Pixels per model unit, fitted to the padded extents: a 5 by 4 room in a 400 by 300 area
      // gives min(400/6.2, 300/5.2), about 57.7.
      float scale = (float)System.Math.Min(area.Width / (x1 - x0 + 2 * pad), area.Height / (y1 - y0 + 2 * pad));
      // The offsets center the unpadded bounds; the y offset adds y0 because screen y runs down
      // while model y runs up.
      float ox = area.X + (float)(area.Width - (x1 - x0) * scale) / 2 - (float)x0 * scale;
      float oy = area.Y + (float)(area.Height + (y1 - y0) * scale) / 2 + (float)y0 * scale;
      // Maps model coordinates to screen points, flipping y; every other shape is placed through
      // this mapping.
      System.Func<double, double, PointF> P = (x, y) => new PointF(ox + (float)x * scale, oy - (float)y * scale);
      // walls (all loops, filled - courtyards show)
      using (var path = new GraphicsPath(FillMode.Alternate)) {
        // With the alternate fill mode, a loop inside another cuts a hole, so courtyards stay
        // unfilled.
        foreach (var lp in room.Loops) {
          PointF[] pts = new PointF[lp.Count];
          for (int i = 0; i < lp.Count; i++) pts[i] = P(lp[i].X, lp[i].Y);
          path.AddPolygon(pts);
        }
        // This fill color is also the color the door gap is painted with, so the two must stay the
        // same.
        using (var fill = new SolidBrush(Color.FromArgb(246, 243, 236))) g.FillPath(fill, path);
        using (var wp = new Pen(dark ? Color.FromArgb(214, 200, 170) : Color.FromArgb(40, 40, 40), System.Math.Max(3f, scale * 0.2f)) { LineJoin = LineJoin.Miter })
          g.DrawPath(wp, path);
      }
      // Openings come after the walls, so a door's erase stroke can cut through the wall line
      // already drawn.
      foreach (RoomOpening w in room.Windows) Opening(g, room, w, P, scale, false);
      foreach (RoomOpening d in room.Doors) Opening(g, room, d, P, scale, true);
      // furniture: low things first so tall ones are not hidden
      var order = new List<FurnPlace>(items);
      order.Sort((a, b) => a.H.CompareTo(b.H));
      foreach (FurnPlace f in order) {
        var parts = FurnitureModel.Parts(f.Key, f.W, f.D, f.H);
        // parts with the lowest top first, so higher parts stay visible
        parts.Sort((a, b) => Top(a).CompareTo(Top(b)));
        double ca = System.Math.Cos(f.Rot), sa = System.Math.Sin(f.Rot);
        // Rotates a part's local offset by the item's Rot (in radians) and moves it to the item's
        // position before mapping it to the screen.
        System.Func<double, double, PointF> W = (lx, ly) => P(f.X + lx * ca - ly * sa, f.Y + lx * sa + ly * ca);
        foreach (PartSpec part in parts) {
          MaterialInfo mi = FurnitureModel.Material(part.Material, palette);
          Color c = Color.FromArgb(mi.R, mi.G, mi.B);
          // The outline is the fill color darkened by 70 per channel, clamped at 0.
          Color edge = Color.FromArgb(System.Math.Max(0, mi.R - 70), System.Math.Max(0, mi.G - 70), System.Math.Max(0, mi.B - 70));
          using (var b = new SolidBrush(c)) using (var p = new Pen(edge, 1.0f)) {
            if (part.Type == "box") {
              PointF[] pts = {
                W(part.X - part.W / 2, part.Y - part.D / 2), W(part.X + part.W / 2, part.Y - part.D / 2),
                W(part.X + part.W / 2, part.Y + part.D / 2), W(part.X - part.W / 2, part.Y + part.D / 2) };
              g.FillPolygon(b, pts); g.DrawPolygon(p, pts);
            } else {
              PointF q = W(part.X, part.Y);
              float rr = (float)part.Radius * scale;
              // Any part that is not a box is drawn as a circle of its radius, and is skipped when
              // under 0.6 pixel.
              if (rr >= 0.6f) { g.FillEllipse(b, q.X - rr, q.Y - rr, 2 * rr, 2 * rr); g.DrawEllipse(p, q.X - rr, q.Y - rr, 2 * rr, 2 * rr); }
            }
          }
        }
      }
      // scale bar
      using (var pen = new Pen(dark ? Color.FromArgb(200, 190, 170) : Color.FromArgb(90, 90, 90), 2))
      using (var font = new Font("Segoe UI", 8f))
      using (var br = new SolidBrush(dark ? Color.FromArgb(200, 190, 170) : Color.FromArgb(90, 90, 90))) {
        float bx = area.X + 4, by = area.Bottom - 6;
        g.DrawLine(pen, bx, by, bx + scale, by);
        g.DrawLine(pen, bx, by - 4, bx, by + 2); g.DrawLine(pen, bx + scale, by - 4, bx + scale, by + 2);
        g.DrawString("1 m", font, br, bx + scale + 6, by - 9);
      }
    }
    static double Top(PartSpec p) {
      // Boxes are treated as centered on Z, so their top is half the height above it.
      if (p.Type == "box") return p.Z + p.H / 2;
      if (p.Type == "sphere") return p.Z + p.Radius;
      // Other parts are treated as standing on Z, so their top is Z plus their height.
      return p.Z + p.H;
    }
    // A window draws as a line along its nearest wall; a door clears the wall line and draws
    // its leaf and dashed swing arc on the side that lies inside the room.
    static void Opening(Graphics g, RoomShape room, RoomOpening o, System.Func<double, double, PointF> P, float k, bool door) {
      // The default direction is along x, which is kept when no wall edge has a nonzero length.
      double bestD = double.MaxValue; double dx = 1, dy = 0;
      foreach (var lp in room.Loops)
        for (int i = 0; i < lp.Count; i++) {
          Pt2 a = lp[i], b = lp[(i + 1) % lp.Count];
          double ex = b.X - a.X, ey = b.Y - a.Y, el2 = ex * ex + ey * ey;
          if (el2 < 1e-9) continue;
          // Projects the opening's point onto the edge, with t clamped to 0..1 so the distance is
          // measured to the segment rather than to the whole line.
          double t = System.Math.Max(0, System.Math.Min(1, ((o.P.X - a.X) * ex + (o.P.Y - a.Y) * ey) / el2));
          double pdx = a.X + ex * t - o.P.X, pdy = a.Y + ey * t - o.P.Y;
          double dd = pdx * pdx + pdy * pdy;
          // Keeps the unit direction of the nearest edge over all loops, so the opening lines up
          // with that wall.
          if (dd < bestD) { bestD = dd; double el = System.Math.Sqrt(el2); dx = ex / el; dy = ey / el; }
        }
      double hw = o.Width / 2;
      // The opening's two ends, half its width to each side of its point along the wall.
      PointF a2 = P(o.P.X - dx * hw, o.P.Y - dy * hw), b2 = P(o.P.X + dx * hw, o.P.Y + dy * hw);
      if (!door) {
        using (var pen = new Pen(Color.FromArgb(120, 170, 210), System.Math.Max(3f, k * 0.12f))) g.DrawLine(pen, a2, b2);
      } else {
        // a gap in the wall line
        using (var erase = new Pen(Color.FromArgb(246, 243, 236), System.Math.Max(4f, k * 0.24f))) g.DrawLine(erase, a2, b2);
        // hinge side: pick the side whose quarter circle stays in the room
        double nx = -dy, ny = dx;
        // Steps 0.3 units along the normal and flips the normal if that point lies outside, so the
        // swing falls inside the room.
        if (!InRoom(room, o.P.X + nx * 0.3, o.P.Y + ny * 0.3)) { nx = -nx; ny = -ny; }
        // The hinge is the first end, and the open leaf stands perpendicular to the wall with the
        // door's full width as its length.
        PointF h = a2, fr = P(o.P.X - dx * hw + nx * o.Width, o.P.Y - dy * hw + ny * o.Width);
        using (var pen = new Pen(Color.FromArgb(150, 120, 90), 1.4f)) {
          g.DrawLine(pen, h, fr);
          var arc = new List<PointF>();
          // Thirteen points trace the quarter circle around the hinge, from the closed position at
          // the far end (angle 0) to the open leaf (angle π/2).
          for (int i = 0; i <= 12; i++) {
            double th = i / 12.0 * System.Math.PI / 2;
            double ax = dx * System.Math.Cos(th) + nx * System.Math.Sin(th), ay = dy * System.Math.Cos(th) + ny * System.Math.Sin(th);
            arc.Add(P(o.P.X - dx * hw + ax * o.Width, o.P.Y - dy * hw + ay * o.Width));
          }
          pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
          g.DrawLines(pen, arc.ToArray());
        }
      }
    }
    static bool InRoom(RoomShape r, double x, double y) {
      bool inside = false;
      // Toggles for each loop that contains the point (even-odd), so a point inside a courtyard
      // loop counts as outside.
      foreach (var lp in r.Loops) if (MorphArrows.PointIn(lp, x, y)) inside = !inside;
      return inside;
    }
  }
}
