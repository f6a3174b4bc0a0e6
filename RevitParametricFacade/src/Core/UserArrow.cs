using System;
using System.Collections.Generic;
using System.Drawing;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// An arrow the user drew on the morphology sketch, kept with the study. Its points are in
    /// model space, relative to the state it was drawn on; its style is what the arrow controls
    /// held when it was drawn. Public fields only, so SettingsStore keeps it with the settings.
    /// </summary>
    public class UserArrow
    {
        /// <summary>The state (step index) the arrow belongs to.</summary>
        public int Step;
        /// <summary>0 straight, 1 curved, 2 freehand, 3 S-curve, 4 elbow, 5 arch, 6 zigzag, 7 wave, 8 loop, 9 stairs.</summary>
        public int Shape;
        /// <summary>How curved, in percent of half the length; negative bends the other way.</summary>
        public double Bend = 35;
        /// <summary>ARGB.</summary>
        public int Color;
        public double Width = 1.2;
        /// <summary>0 at the end, 1 both ends, 2 at the start, 3 none.</summary>
        public int Head;
        /// <summary>0 triangle, 1 open arrow, 2 dot, 3 stub.</summary>
        public int HeadShape;
        /// <summary>0 solid, 1 dashed, 2 dotted, 3 solid band, 4 tapered band.</summary>
        public int Line;
        /// <summary>Percent, 25..100.</summary>
        public double Opacity = 100;
        public bool Halo = true;
        public string Text = "";
        /// <summary>The model direction that ran left to right across the screen when it was drawn.</summary>
        public double Hx = 1, Hy;
        /// <summary>The points, flat: x0, y0, z0, x1, y1, z1, ...</summary>
        public double[] Pts = new double[0];

        public UserArrow Copy()
        {
            UserArrow u = (UserArrow)MemberwiseClone();
            u.Pts = (double[])Pts.Clone();
            return u;
        }

        /// <summary>
        /// The arrow's path in model space: a freehand arrow as drawn, any other shape laid
        /// between its two ends in the upright plane it was drawn in. A head at the start (2)
        /// reverses the path, so the end head is drawn there.
        /// </summary>
        public List<double[]> Path()
        {
            var pts = new List<double[]>();
            for (int i = 0; i + 2 < Pts.Length; i += 3) pts.Add(new[] { Pts[i], Pts[i + 1], Pts[i + 2] });
            if (pts.Count >= 2 && Shape != 2)
            {
                double[] a = pts[0], b = pts[pts.Count - 1];
                double hl = Math.Sqrt(Hx * Hx + Hy * Hy);
                double hx = hl > 1e-9 ? Hx / hl : 1, hy = hl > 1e-9 ? Hy / hl : 0;
                double cx = b[0] - a[0], cy = b[1] - a[1], cz = b[2] - a[2];
                double du = cx * hx + cy * hy, dv = cz;
                // What the chord has across the drawing plane; it is carried along unchanged.
                double ex = cx - du * hx, ey = cy - du * hy;
                bool axes;
                double[][] local = Local(Shape, Bend, out axes);
                pts = new List<double[]>();
                foreach (double[] q in local)
                {
                    if (axes)
                        pts.Add(new[] { a[0] + q[0] * (du * hx + ex), a[1] + q[0] * (du * hy + ey), a[2] + q[1] * dv });
                    else
                        // The sideways direction is the chord turned a quarter left in the
                        // drawing plane, as long as the chord's share of that plane.
                        pts.Add(new[] { a[0] + q[0] * cx + q[1] * (-dv * hx), a[1] + q[0] * cy + q[1] * (-dv * hy), a[2] + q[0] * cz + q[1] * du });
                }
            }
            if (Head == 2) pts.Reverse();
            return pts;
        }

        /// <summary>The same shapes on the screen (y down), between the press and release points.</summary>
        public static PointF[] ScreenPath(int shape, double bend, PointF a, PointF b)
        {
            bool axes;
            double[][] local = Local(shape, bend, out axes);
            float dx = b.X - a.X, dy = b.Y - a.Y;
            var pts = new PointF[local.Length];
            for (int i = 0; i < local.Length; i++)
            {
                double[] q = local[i];
                pts[i] = axes
                    ? new PointF(a.X + (float)q[0] * dx, a.Y + (float)q[1] * dy)
                    : new PointF(a.X + (float)(q[0] * dx + q[1] * dy), a.Y + (float)(q[0] * dy - q[1] * dx));
            }
            return pts;
        }

        /// <summary>
        /// A shape as points between two ends at (0,0) and (1,0): along the chord and sideways in
        /// chord lengths (sideways is to the left of travel); or, with <paramref name="axes"/>,
        /// as shares of the horizontal and vertical runs.
        /// </summary>
        static double[][] Local(int shape, double bend, out bool axes)
        {
            axes = false;
            var l = new List<double[]>();
            // The patterns swing by half the bend, in chord lengths, and never by less than 5%.
            double amp = bend / 100.0 * 0.5;
            if (Math.Abs(amp) < 0.05) amp = amp < 0 ? -0.05 : 0.05;
            double side = bend < 0 ? -1 : 1;
            switch (shape)
            {
                case 1:   // a quadratic bow: the control point sits bend% of half the length off the middle
                    for (int i = 0; i <= 24; i++) { double t = i / 24.0; l.Add(new[] { t, t * (1 - t) * bend / 100.0 }); }
                    break;
                case 3:   // S-curve
                    for (int i = 0; i <= 32; i++) { double t = i / 32.0; l.Add(new[] { t, amp * Math.Sin(2 * Math.PI * t) }); }
                    break;
                case 4:   // elbow: across, then up or down
                    axes = true;
                    l.Add(new[] { 0.0, 0.0 }); l.Add(new[] { 1.0, 0.0 }); l.Add(new[] { 1.0, 1.0 });
                    break;
                case 5:   // arch
                    for (int i = 0; i <= 24; i++) { double t = i / 24.0; l.Add(new[] { t, 2 * amp * Math.Sin(Math.PI * t) }); }
                    break;
                case 6:   // zigzag
                    for (int i = 0; i <= 6; i++) l.Add(new[] { i / 6.0, i == 0 || i == 6 ? 0 : (i % 2 == 1 ? amp : -amp) });
                    break;
                case 7:   // wave: two whole waves
                    for (int i = 0; i <= 48; i++) { double t = i / 48.0; l.Add(new[] { t, amp * Math.Sin(4 * Math.PI * t) }); }
                    break;
                case 8:   // a loop in the middle: the path runs back on itself while it is lifted
                    for (int i = 0; i <= 40; i++)
                    {
                        double s = i / 40.0;
                        l.Add(new[] { s + 0.2 * Math.Sin(2 * Math.PI * s), side * 0.2 * (1 - Math.Cos(2 * Math.PI * s)) });
                    }
                    break;
                case 9:   // stairs: four steps, across then up
                    axes = true;
                    for (int i = 0; i < 4; i++)
                    {
                        l.Add(new[] { i / 4.0, i / 4.0 });
                        l.Add(new[] { (i + 1) / 4.0, i / 4.0 });
                    }
                    l.Add(new[] { 1.0, 1.0 });
                    break;
                default:  // straight
                    l.Add(new[] { 0.0, 0.0 }); l.Add(new[] { 1.0, 0.0 });
                    break;
            }
            return l.ToArray();
        }
    }
}
