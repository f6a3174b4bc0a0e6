/*
 * Draws the zoning diagram as a turned, tilted 3D view with GDI+. Zone and Bubble pieces become
 * prisms from Bottom to Top, while every other piece lies flat just above its floor. Paint stores
 * the yaw and tilt cosines and sines on the pick, fits the projected bounds into the area unless
 * the pick is frozen, then draws the title, optional floor plates and the pieces in a sorted
 * order. While drawing it refills pick.Items with screen polygons for hit tests. The fit values
 * must be set before any pick.ToScreen call, so the fit step comes first. Base, Height, Bottom and
 * Top give the same stacking numbers used for the 3D massing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The zoning diagram in 3D: every zone and bubble a block standing on its floor, from its
    /// bottom to its top; arrows, lines and icons flat, floating a little over their floor.
    /// Heights are in metres; the same numbers build the 3D massing in Revit (ZoningService.Build3D).
    /// </summary>
    public static class ZoningIso
    {
        /// <summary>Where a floor starts: floors stack one floor height plus the gap apart.</summary>
        public static double Base(ZoningParameters p, int level)
        {
            // Negative levels count as 0, the floor height is at least 0.5 and a negative gap
            // counts as 0. For example, FloorHeight 3.5, Gap 0.5 and level 2 give 2 × 4.0 = 8 m.
            return Math.Max(0, level) * (Math.Max(0.5, p.FloorHeight) + Math.Max(0, p.Gap));
        }

        /// <summary>A block's height: its own when set, else its floors at the floor height.</summary>
        public static double Height(ZoningParameters p, ZoneDraw d)
        {
            // A positive Tall overrides the floor count. Otherwise Floors (at least 1) is
            // multiplied by the floor height, so Floors 3 at 3.5 gives 10.5 m.
            return d.Tall > 0 ? d.Tall : Math.Max(1, d.Floors) * Math.Max(0.5, p.FloorHeight);
        }

        /// <summary>The foot of a block: its floor, plus how far it is lifted.</summary>
        public static double Bottom(ZoningParameters p, ZoneDraw d) { return Base(p, d.Level) + Math.Max(0, d.Lift); }

        /// <summary>
        /// The top is the foot plus the height. A level-2 block with base 8, Lift 1 and height 10.5
        /// tops out at 19.5.
        /// </summary>
        public static double Top(ZoningParameters p, ZoneDraw d) { return Bottom(p, d) + Height(p, d); }

        /// <summary>
        /// Only these two roles are extruded; every other role is drawn flat at its floor.
        /// </summary>
        static bool Tall(ZoneDraw d) { return d.Role == ZoneRole.Zone || d.Role == ZoneRole.Bubble; }

        /// <summary>
        /// Paints the diagram into <paramref name="area"/>, turned by p.Yaw and tilted by p.Tilt,
        /// and registers each block's top and each flat piece with <paramref name="pick"/> for
        /// hit tests. While the pick is frozen (a drag is running) the fit is kept, so the
        /// picture does not jump under the mouse.
        /// </summary>
        public static void Paint(Graphics g, ZoningParameters p, List<ZoneDraw> zones, RectangleF area,
                                 float scale, bool dark, string title, IsoPick pick, int selected)
        {
            if (zones == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Tilt is clamped to 5–89 degrees, so both its sine and cosine stay above zero and the
            // view is never a pure plan or a pure elevation.
            double yaw = p.Yaw * Math.PI / 180, tilt = Math.Max(5, Math.Min(89, p.Tilt)) * Math.PI / 180;
            // Kept on the pick so Project and Depth use the same rotation as the drawing and the
            // hit tests.
            pick.Cy = Math.Cos(yaw); pick.Sy = Math.Sin(yaw);
            pick.Cp = Math.Cos(tilt); pick.Sp = Math.Sin(tilt);

            // When frozen, the fit stored by the previous paint is reused unchanged.
            if (!pick.Freeze)
            {
                double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
                foreach (var d in zones)
                {
                    // Tall pieces are measured at both foot and top so the whole prism fits. Flat
                    // pieces are measured only at their floor.
                    double lo = Tall(d) ? Bottom(p, d) : Base(p, d.Level), hi = Tall(d) ? Top(p, d) : lo;
                    foreach (var l in d.Fill) foreach (var q in l) foreach (double z in new[] { lo, hi })
                    {
                        double u, v; Project(pick, q.X, q.Y, z, out u, out v);
                        u0 = Math.Min(u0, u); u1 = Math.Max(u1, u); v0 = Math.Min(v0, v); v1 = Math.Max(v1, v);
                    }
                    foreach (var l in d.Lines) foreach (var q in l)
                    {
                        double u, v; Project(pick, q.X, q.Y, lo, out u, out v);
                        u0 = Math.Min(u0, u); u1 = Math.Max(u1, u); v0 = Math.Min(v0, v); v1 = Math.Max(v1, v);
                    }
                }
                // u0 is still MaxValue only when no piece had a single point, so a default 20 × 20
                // window is used.
                if (u0 > u1) { u0 = -10; u1 = 10; v0 = -10; v1 = 10; }
                // The smaller of the two axis ratios keeps both spans inside the area, 0.92 leaves
                // an 8% margin and 1e-6 avoids division by zero. A 920 × 500 area with spans 100 ×
                // 50 gives min(9.2, 10) × 0.92 = 8.464 at scale 1.
                double sc = Math.Min(area.Width / Math.Max(1e-6, u1 - u0), area.Height / Math.Max(1e-6, v1 - v0)) * 0.92 * scale;
                pick.FitSc = sc; pick.FitU0 = u0; pick.FitV0 = v0;
                // The offset is half the unused width, which centres the projected span
                // horizontally.
                pick.FitOx = (float)(area.X + (area.Width - (u1 - u0) * sc) / 2);
                // Measured from the area's bottom edge, half the unused height in.
                pick.FitOy = (float)(area.Bottom - (area.Height - (v1 - v0) * sc) / 2);
                // Project scales height by Cp, so one metre of height covers sc × Cp pixels on
                // screen.
                pick.PxPerM = sc * pick.Cp;
            }
            // Cleared on every paint, frozen or not, because the drawing below re-adds the current
            // polygons.
            pick.Items.Clear();

            Color text = dark ? Color.FromArgb(236, 232, 222) : Color.FromArgb(34, 34, 34);
            if (!string.IsNullOrEmpty(title))
                using (var f = new Font("Segoe UI Semibold", 11f * scale))
                using (var b = new SolidBrush(text))
                    g.DrawString(title, f, b, area.X, area.Y);

            // floor plates under each floor in use
            if (p.Plates)
            {
                var levels = new SortedSet<int>();
                // Only levels holding a piece with fill loops get a plate. The SortedSet drops
                // duplicate levels and yields them from low to high, so upper plates paint over
                // lower ones.
                foreach (var d in zones) if (d.Fill.Count > 0) levels.Add(d.Level);
                // All plates share one rectangle: the plan bounds of every fill point on any
                // level.
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (var d in zones) foreach (var l in d.Fill) foreach (var q in l)
                { x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X); y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y); }
                // x0 <= x1 holds only if at least one fill point exists.
                if (x0 <= x1)
                    using (var b = new SolidBrush(dark ? Color.FromArgb(40, 255, 255, 255) : Color.FromArgb(30, 0, 0, 0)))
                        foreach (int lv in levels)
                        {
                            // The margin is 6% of the larger plan extent. A 40 × 25 m footprint
                            // gets 2.4 m on each side.
                            double z = Base(p, lv), m = Math.Max(x1 - x0, y1 - y0) * 0.06;
                            g.FillPolygon(b, new[] { pick.ToScreen(x0 - m, y0 - m, z), pick.ToScreen(x1 + m, y0 - m, z),
                                                     pick.ToScreen(x1 + m, y1 + m, z), pick.ToScreen(x0 - m, y1 + m, z) });
                        }
            }

            // far to near, low to high: a plain painter's order is enough for a diagram
            var order = new List<ZoneDraw>(zones);
            // Lower feet are drawn first. At the same foot height, the larger turned depth counts
            // as farther and is drawn first, so nearer pieces cover it.
            order.Sort((a, b) =>
            {
                int c = (Tall(a) ? Bottom(p, a) : Base(p, a.Level)).CompareTo(Tall(b) ? Bottom(p, b) : Base(p, b.Level));
                return c != 0 ? c : Depth(pick, b).CompareTo(Depth(pick, a));
            });
            foreach (var d in order)
            {
                // The fill amount passed on is never below 55.
                Color fill = ZoningDialog.FillOf(d, Math.Max(p.Fill, 55));
                // The highlight edge colour goes only to the selected shape, and never when the
                // piece is a layer.
                Color edge = d.Shape == selected && !d.Layer ? Color.FromArgb(214, 160, 60) : ZoningDialog.InkOf(d.Color, d.Theme);
                if (Tall(d) && d.Fill.Count > 0)
                {
                    // With pattern "None" the block collapses to a 5 cm slab.
                    double lo = Bottom(p, d), hi = d.Pattern == "None" ? lo + 0.05 : Top(p, d);
                    foreach (var loop in d.Fill)
                    {
                        // A loop with fewer than three points cannot form a face and is skipped.
                        if (loop.Count < 3) continue;
                        // the sides, the far ones first
                        var sides = new List<PointF[]>();
                        var depth = new List<double>();
                        for (int i = 0; i < loop.Count; i++)
                        {
                            Pt2 a = loop[i], b = loop[(i + 1) % loop.Count];
                            sides.Add(new[] { pick.ToScreen(a.X, a.Y, lo), pick.ToScreen(b.X, b.Y, lo), pick.ToScreen(b.X, b.Y, hi), pick.ToScreen(a.X, a.Y, hi) });
                            // This is the sum of both end depths rather than their mean, which
                            // gives the same order at half the work.
                            depth.Add(pick.Sy * (a.X + b.X) + pick.Cy * (a.Y + b.Y));
                        }
                        var idx = new List<int>();
                        for (int i = 0; i < sides.Count; i++) idx.Add(i);
                        // Sorted by descending depth, so far sides are painted first and near
                        // sides over them. The top, drawn afterwards, covers all sides.
                        idx.Sort((i, j) => depth[j].CompareTo(depth[i]));
                        // Sides are drawn at 78% brightness so they read darker than the top.
                        using (var sb = new SolidBrush(Shade(fill, 0.78)))
                        using (var pen = new Pen(Color.FromArgb(120, edge), 1f))
                            foreach (int i in idx) { g.FillPolygon(sb, sides[i]); g.DrawPolygon(pen, sides[i]); }
                        var top = new PointF[loop.Count];
                        for (int i = 0; i < top.Length; i++) top[i] = pick.ToScreen(loop[i].X, loop[i].Y, hi);
                        using (var tb = new SolidBrush(fill)) g.FillPolygon(tb, top);
                        using (var pen = new Pen(edge, d.Shape == selected ? 2.2f : 1.2f)) g.DrawPolygon(pen, top);
                        // Only tops of non-layer pieces become hit-testable. Items added later lie
                        // over earlier ones on screen.
                        if (!d.Layer) pick.Items.Add(new IsoPick.Item { D = d, P = top, Top = true });
                    }
                    // The label sits on the top face, at height hi.
                    if (!string.IsNullOrEmpty(d.Text))
                        Label(g, d.Text, pick.ToScreen(d.TextAt.X, d.TextAt.Y, hi), text, scale);
                }
                else
                {
                    // a flat piece, a little over its floor
                    double z = Base(p, d.Level) + 0.3;
                    // Flat pieces sit 0.3 m above their floor's base.
                    foreach (var loop in d.Fill)
                    {
                        if (loop.Count < 3) continue;
                        var pts = new PointF[loop.Count];
                        for (int i = 0; i < pts.Length; i++) pts[i] = pick.ToScreen(loop[i].X, loop[i].Y, z);
                        using (var b = new SolidBrush(fill)) g.FillPolygon(b, pts);
                        // Layer pieces are drawn but never registered for picking.
                        if (!d.Layer) pick.Items.Add(new IsoPick.Item { D = d, P = pts, Top = false });
                    }
                    foreach (var line in d.Lines)
                    {
                        // A line needs at least two points for DrawLines.
                        if (line.Count < 2) continue;
                        var pts = new PointF[line.Count];
                        for (int i = 0; i < pts.Length; i++) pts[i] = pick.ToScreen(line[i].X, line[i].Y, z);
                        // When both flags are set, dashed wins over dotted.
                        using (var pen = new Pen(fill, d.Thick ? 2.6f : 1.5f) { DashStyle = d.Dashed ? DashStyle.Dash : d.Dotted ? DashStyle.Dot : DashStyle.Solid })
                            g.DrawLines(pen, pts);
                    }
                    if (!string.IsNullOrEmpty(d.Text))
                        Label(g, d.Text, pick.ToScreen(d.TextAt.X, d.TextAt.Y, z), text, scale);
                }
            }
        }

        /// <summary>
        /// Turns the plan by yaw, then mixes the turned depth and the height by the tilt. With yaw
        /// 0 and tilt 30°, the point (0, 10, 3) gives u = 0 and v = 10 × 0.5 + 3 × 0.866 ≈ 7.6.
        /// </summary>
        static void Project(IsoPick k, double x, double y, double z, out double u, out double v)
        {
            double x1 = x * k.Cy - y * k.Sy, y1 = x * k.Sy + y * k.Cy;
            u = x1; v = y1 * k.Sp + z * k.Cp;
        }

        // how far back a piece stands: its turned plan depth
        static double Depth(IsoPick k, ZoneDraw d)
        {
            // Averages the turned depth over every fill and line vertex. A piece with no vertices
            // gets 0.
            double s = 0; int n = 0;
            foreach (var l in d.Fill) foreach (var q in l) { s += q.X * k.Sy + q.Y * k.Cy; n++; }
            foreach (var l in d.Lines) foreach (var q in l) { s += q.X * k.Sy + q.Y * k.Cy; n++; }
            return n > 0 ? s / n : 0;
        }

        /// <summary>
        /// Alpha is kept and each channel is scaled. Since f ≤ 1 here, no channel overflows, so 200
        /// × 0.78 becomes 156.
        /// </summary>
        static Color Shade(Color c, double f)
        {
            return Color.FromArgb(c.A, (int)(c.R * f), (int)(c.G * f), (int)(c.B * f));
        }

        static void Label(Graphics g, string text, PointF at, Color ink, float scale)
        {
            // The text is centred horizontally with its bottom edge on the point. The font never
            // shrinks below half size.
            using (var f = new Font("Segoe UI", 8.5f * Math.Max(0.5f, scale)))
            using (var b = new SolidBrush(ink))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Far })
                g.DrawString(text, f, b, at, sf);
        }
    }
}
