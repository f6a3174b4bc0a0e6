using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    // a view cube drawn in a control's top right corner, and the orbit with it. A face is clicked,
    // an edge is clicked, a corner is clicked - and the view turns to it, smoothly. A drag turns
    // the view as well. The chips around the cube are Home and the two quarter turns.
    public class Orbit
    {
        public double Az = 35, El = 28;          // this session's view: looking towards it, and how high
        public bool Cube;                         // shown only where there is a model; nothing where there is not
        // Enabled off: no cube, no clicks and no drag.
        public bool Enabled = true;
        public double MinEl = 5, MaxEl = 85;     // how high `Up` may climb, and how low it may go
        public event System.Action Changed;      // the orbit moved
        public event System.Action Home;

        static readonly string[] FaceNames = { "FRONT", "RIGHT", "BACK", "LEFT", "TOP" };
        // each face, as its outward normal and its four corners (the two pairs belong up- and right)
        static readonly double[][] FaceDef = {
            new double[]{0,-1,0, -1,-1,1, 1,-1,1, -1,-1,-1},   // FRONT: -Y
            new double[]{1,0,0, 1,-1,1, 1,1,1, 1,-1,-1},       // RIGHT: +X
            new double[]{0,1,0, 1,1,1, -1,1,1, 1,1,-1},        // BACK: +Y
            new double[]{-1,0,0, -1,1,1, -1,-1,1, -1,1,-1},    // LEFT: -X
            new double[]{0,0,1, -1,1,1, 1,1,1, -1,-1,1}        // TOP: +Z
        };
        static readonly Color CubeTop = Color.FromArgb(236, 235, 230);
        static readonly Color CubeSide = Color.FromArgb(214, 213, 208);
        static readonly Color CubeEdge = Color.FromArgb(120, 120, 126);
        static readonly Color CubeText = Color.FromArgb(58, 58, 62);
        static readonly Color CubeHot = Color.FromArgb(212, 176, 110);
        static readonly Color Ink = Color.FromArgb(226, 224, 218);
        const int PartHome = 100, PartLeft = 101, PartRight = 102;
        const float Half = 30f;                   // half the cube's size, in pixels

        int hot = -1, pressed = -1;
        double homeAz = 35, homeEl = 28;          // what Home restores (the session's own start)
        public bool Turning { get { return down && moved; } }

        /// <summary>
        /// Below 300×240 the cube is neither drawn nor hit-tested, so PartAt returns -1 and no
        /// click acts.
        /// </summary>
        bool CubeShown { get { return Cube && Enabled && host != null && host.Width >= 300 && host.Height >= 240; } }
        PointF Mid { get { return new PointF(host.Width - 86f, 86f); } }   // the eye: not on the control's edge
        Rectangle HomeRect { get { PointF m = Mid; return new Rectangle((int)(m.X - 78f), (int)(m.Y - 74f), 26, 26); } }
        Rectangle LeftRect { get { PointF m = Mid; return new Rectangle((int)(m.X - 56f), (int)(m.Y + 56f), 26, 26); } }
        Rectangle RightRect { get { PointF m = Mid; return new Rectangle((int)(m.X + 30f), (int)(m.Y + 56f), 26, 26); } }

        public void Attach(Control c)
        {
            host = c;
            // Whatever Az and El hold at Attach becomes the Home view.
            homeAz = Az; homeEl = El;
            c.MouseDown += (s, e) =>
            {
                if (!Enabled) return;
                if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right) return;
                // A press takes over from a running turn, otherwise the timer keeps overwriting Az
                // and El under the drag.
                StopTurning();
                // a left press that began ON the cube is the click that turns it, unless it drags
                pressed = e.Button == MouseButtons.Left ? PartAt(e.Location) : -1;
                down = true; moved = false; button = e.Button;
                last = press = e.Location;
            };
            c.MouseUp += (s, e) =>
            {
                // Releasing a different button from the one pressed does not end the gesture.
                if (!down || e.Button != button) return;
                int p = pressed; down = false; pressed = -1;
                if (!moved && p >= 0 && Enabled) Act(p);
            };
            c.MouseMove += (s, e) =>
            {
                if (down)
                {
                    // a press on the cube that goes anywhere other than onto it is the orbit's:
                    if (!moved && pressed >= 0 && (System.Math.Abs(e.X - press.X) + System.Math.Abs(e.Y - press.Y)) < 4) return;
                    moved = true;
                    // a right drag turns the camera only with Ctrl held; without it, it is left alone
                    bool panning = button == MouseButtons.Right && (Control.ModifierKeys & Keys.Control) == 0;
                    // last still follows the pointer, so pressing Ctrl mid-drag does not jump the
                    // view by the whole distance moved.
                    if (panning) { last = e.Location; return; }
                    // 0.6° per pixel across and 0.4° down: a 100 px drag turns 60° and raises 40°.
                    Az = Norm(Az + (e.X - last.X) * 0.6);
                    El = Math.Max(MinEl, Math.Min(MaxEl, El + (e.Y - last.Y) * 0.4));
                    last = e.Location; Fire();
                    return;
                }
                Hover(PartAt(e.Location));        // moving over the cube lights what the click would turn
            };
            c.MouseLeave += (s, e) => Hover(-1);  // a cube lit with the pointer gone is a lie
            // An exception while drawing the cube is swallowed so the host's own painting still
            // completes.
            c.Paint += (s, e) => { try { DrawCube(e.Graphics); } catch { } };
            c.Disposed += (s, e) => { StopTurning(); try { tip?.Dispose(); } catch { } };  // the timer outlives the control otherwise
        }

        // the gesture ends without a click
        public void Cancel() { down = false; moved = false; pressed = -1; }

        public void GoHome() { TurnTo(homeAz, homeEl); }

        // turn the camera to this azimuth and elevation, the short way round
        public void TurnTo(double az, double el)
        {
            // TurnTo is public, so a NaN from a caller is dropped rather than animated.
            if (double.IsNaN(az) || double.IsNaN(el)) return;          // a part with no direction: not a turn at all
            el = Math.Max(MinEl, Math.Min(MaxEl, el));
            fromAz = Az;
            fromEl = El;
            // C#'s % keeps the dividend's sign, so +540 lifts it positive and the step lands in
            // [-180, 180). Az=350, az=10: (-340 % 360 + 540) % 360 - 180 = 20, so toAz=370, and
            // Step normalises it to 10 at the end.
            toAz = Az + ((az - Az) % 360 + 540) % 360 - 180;   // through the shortest arc of it
            toEl = el;
            // No timer starts for a turn of under 0.01°.
            if (Math.Abs(toAz - fromAz) < 0.01 && Math.Abs(toEl - fromEl) < 0.01) return;
            animStart = DateTime.UtcNow;
            // The timer and its Tick handler are created once and reused for every turn.
            if (anim == null) { anim = new Timer { Interval = 15 }; anim.Tick += (s, e) => Step(); }
            anim.Start();
        }
        void Step()
        {
            // Cubic ease-in-out over 380 ms: t=0.25 gives k=0.0625, and both branches give 0.5 at
            // t=0.5. At 15 ms ticks a turn takes about 25 steps.
            double t = Math.Min(1, (DateTime.UtcNow - animStart).TotalMilliseconds / 380), k = t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
            Az = fromAz + (toAz - fromAz) * k;
            El = fromEl + (toEl - fromEl) * k;
            // toAz may lie outside [0, 360), so the final value is normalised, not the raw target.
            if (t >= 1) { anim.Stop(); Az = Norm(toAz); El = toEl; }
            Fire();
        }
        void StopTurning() { try { if (anim != null) anim.Stop(); } catch { } }

        /// <summary>
        /// Changed fires even when the cube is hidden. Only the repaint depends on Cube.
        /// </summary>
        void Fire() { if (Changed != null) Changed(); if (host != null && Cube) host.Invalidate(); }
        /// <summary>
        /// -30 becomes 330 and 720 becomes 0.
        /// </summary>
        static double Norm(double a) { a %= 360; return a < 0 ? a + 360 : a; }

        // the picture, drawn the way the model appears in it - east at the bottom right, so the
        // cube comes out where the model is; and a click on it, mapped the same way backwards
        void Trig(out double ca, out double sa, out double ce, out double se)
        {
            double a = Az * Math.PI / 180, b = El * Math.PI / 180;
            ca = Math.Cos(a); sa = Math.Sin(a); ce = Math.Cos(b); se = Math.Sin(b);
        }
        PointF Proj(double x, double y, double z)
        {
            double ca, sa, ce, se;
            Trig(out ca, out sa, out ce, out se);
            PointF m = Mid;
            // Orthographic projection. Screen y grows downwards, so the height term is negated.
            return new PointF((float)(m.X + (x * ca - y * sa) * Half),
                (float)(m.Y + (-(z * ce + (x * sa + y * ca) * se) * Half)));
        }
        double Facing(int f)          // how much this face turns towards the eye
        {
            double ca, sa, ce, se;
            Trig(out ca, out sa, out ce, out se);
            double[] e = FaceDef[f];
            // Dot product of the face normal with the direction towards the eye, so 1 is head-on
            // and below 0 is turned away.
            return e[0] * (-sa * ce) + e[1] * (-ca * ce) + e[2] * se;
        }
        void Corners(int f, out PointF ul, out PointF ur, out PointF ll)
        {
            double[] d = FaceDef[f];
            ul = Proj(d[3], d[4], d[5]); ur = Proj(d[6], d[7], d[8]); ll = Proj(d[9], d[10], d[11]);
        }
        static PointF At(PointF ul, PointF ur, PointF ll, double u, double v)
        {
            return new PointF((float)(ul.X + (ur.X - ul.X) * u + (ll.X - ul.X) * v),
                (float)(ul.Y + (ur.Y - ul.Y) * u + (ll.Y - ul.Y) * v));
        }
        // the part of cube under this point (0-44: face 0-4, then the nine places of that face;
        // 100 Home, 101/102 the quarter turns), or -1 for where nothing is
        int PartAt(Point p)
        {
            if (!CubeShown) return -1;
            if (HomeRect.Contains(p)) return PartHome;
            if (LeftRect.Contains(p)) return PartLeft;
            if (RightRect.Contains(p)) return PartRight;
            for (int f = 0; f < FaceDef.Length; f++)
            {
                if (Facing(f) < 0.02) continue;                 // the face turned away is not there
                PointF ul, ur, ll;
                Corners(f, out ul, out ur, out ll);
                double vx = ur.X - ul.X, vy = ur.Y - ul.Y, wx = ll.X - ul.X, wy = ll.Y - ul.Y;
                // The determinant is near zero when a face projects to a line, and solving then
                // would divide by it.
                double d = vx * wy - vy * wx;
                if (Math.Abs(d) < 1e-6) continue;
                double rx = p.X - ul.X, ry = p.Y - ul.Y;
                // Cramer's rule for p - ul = u*(ur-ul) + v*(ll-ul). u and v are both 0..1 only
                // inside the face.
                double u = (rx * wy - ry * wx) / d, v = (vx * ry - vy * rx) / d;
                if (u < 0 || u > 1 || v < 0 || v > 1) continue;
                // The edge and corner bands are 22% wide and the middle 56%. DrawCube's cell
                // bounds repeat these numbers, so change both together. Face 1, col 2, row 0 gives
                // part 15.
                int col = u < .22 ? 0 : u > .78 ? 2 : 1, row = v < .22 ? 0 : v > .78 ? 2 : 1;
                return f * 9 + col * 3 + row;
            }
            return -1;
        }
        // the point the part stands for, on the unit cube (x east, y north, z up - Revit's own axes)
        static void Direction(int part, out double x, out double y, out double z)
        {
            int f = part / 9, col = (part % 9) / 3, row = part % 3;
            double[] d = FaceDef[f];
            double u = col == 0 ? -1 : col == 2 ? 1 : 0, v = row == 0 ? -1 : row == 2 ? 1 : 0;
            // u and v are -1, 0 or 1, and half of each corner-to-corner difference is a unit axis.
            // FRONT col 2, row 0 gives (1, -1, 1), the front-right-top corner. Row 0 is the top
            // row.
            x = d[0] + u * (d[6] - d[3]) / 2 + v * (d[9] - d[3]) / 2;
            y = d[1] + u * (d[7] - d[4]) / 2 + v * (d[10] - d[4]) / 2;
            z = d[2] + u * (d[8] - d[5]) / 2 + v * (d[11] - d[5]) / 2;
        }
        void Act(int part)
        {
            if (part == PartHome) { TurnTo(homeAz, homeEl); if (Home != null) Home(); return; }
            if (part == PartLeft) { TurnTo(Az + 90, El); return; }              // the face on your left comes to the front
            if (part == PartRight) { TurnTo(Az - 90, El); return; }
            double x, y, z;
            Direction(part, out x, out y, out z);
            double r = Math.Sqrt(x * x + y * y + z * z);
            if (r < 1e-9) return;
            // The corner (1, -1, 1) gives asin(1/√3) ≈ 35.3°. TOP's 90° is clamped to MaxEl by
            // TurnTo.
            double el = Math.Asin(z / r) * 180 / Math.PI;
            // straight up owns no direction of its own: it keeps the turn, snapped to a quarter
            double az = (Math.Abs(x) < 1e-9 && Math.Abs(y) < 1e-9)
                ? Math.Round(Az / 90) * 90 : Math.Atan2(-x, -y) * 180 / Math.PI;
            TurnTo(az, el);
        }
        static string PartTip(int part)
        {
            if (part == PartHome) return "Home: the first view, the whole model in the picture";
            if (part == PartLeft) return "Turn the model a quarter (90°): the side on the left comes to the front";
            if (part == PartRight) return "Turn the model a quarter (90°): the side on the right comes to the front";
            double x, y, z;
            Direction(part, out x, out y, out z);
            List<string> d = new List<string>();
            // The ±0.5 thresholds keep only the ±1 components, so 1, 2 or 3 names mean face, edge
            // or corner.
            if (y < -.5) d.Add("front"); if (y > .5) d.Add("back");
            if (x > .5) d.Add("right"); if (x < -.5) d.Add("left");
            if (z > .5) d.Add("top");
            if (d.Count == 0) return null;
            string r = string.Join(" + ", d.ToArray());
            return (d.Count == 1 ? "View from the " : d.Count == 2 ? "View from the edge: " : "View from the corner: ") + r;
        }
        void Hover(int part)
        {
            // Skips the cursor, tooltip and repaint work on every move within the same part.
            if (part == hot || host == null) return;
            hot = part;
            try
            {
                host.Cursor = part >= 0 ? Cursors.Hand : Cursors.Default;
                if (tip == null) tip = new ToolTip { InitialDelay = 350 };
                string s = part >= 0 ? PartTip(part) : null;
                tip.SetToolTip(host, s != null ? Loc.T(s) : "");
            }
            catch { }
            host.Invalidate();
        }
        void DrawCube(Graphics g)
        {
            if (!CubeShown) return;
            // The Graphics belongs to the host's Paint, so both settings are restored in the
            // finally.
            SmoothingMode s = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
            TextRenderingHint tr = g.TextRenderingHint; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            try
            {
                // a shadow of it, where the table is, to keep it off the canvas
                using (GraphicsPath sh = new GraphicsPath())
                {
                    PointF[] ring = new PointF[32];
                    for (int i = 0; i < ring.Length; i++)
                    {
                        double t = 2 * Math.PI * i / ring.Length;
                        // A ring of radius 1.55 just below the bottom face (z = -1).
                        ring[i] = Proj(1.55 * Math.Cos(t), 1.55 * Math.Sin(t), -1.02);
                    }
                    sh.AddPolygon(ring);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(60, 0, 0, 0))) g.FillPath(b, sh);
                    using (Pen p = new Pen(Color.FromArgb(70, Color.FromArgb(226, 224, 218)), 1f)) g.DrawPolygon(p, ring);
                }
                using (Font font = new Font("Segoe UI", 19f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (Pen edge = new Pen(CubeEdge, 1f) { LineJoin = LineJoin.Round })
                {
                    for (int f = 0; f < FaceDef.Length; f++)
                    {
                        double turned = Facing(f);
                        if (turned < 0.02) continue;
                        PointF ul, ur, ll;
                        Corners(f, out ul, out ur, out ll);
                        // The projection is affine, so the fourth corner completes the
                        // parallelogram: br = ur + ll - ul.
                        PointF br = new PointF(ur.X + ll.X - ul.X, ur.Y + ll.Y - ul.Y);
                        PointF[] quad = { ul, ur, br, ll };
                        Color c = f == 4 ? CubeTop : CubeSide;
                        // One shade per face, from 0.82 edge-on to 1.0 head-on; turned 0.5 gives
                        // 0.91.
                        double light = 0.82 + 0.18 * turned;        // one flat shade per face: the eye reads faces, not ramps
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(232, (int)(c.R * light), (int)(c.G * light), (int)(c.B * light))))
                            g.FillPolygon(b, quad);
                        // hot values of 100 and above are chips and never light a cell.
                        if (hot >= 0 && hot < PartHome && hot / 9 == f)
                        {
                            int col = (hot % 9) / 3, row = hot % 3;
                            double u, v, u1, v1;
                            u = col == 0 ? 0 : col == 1 ? .22 : .78; v = row == 0 ? 0 : row == 1 ? .22 : .78;
                            u1 = col == 0 ? .22 : col == 1 ? .78 : 1; v1 = row == 0 ? .22 : row == 1 ? .78 : 1;
                            PointF[] cell = { At(ul, ur, ll, u, v), At(ul, ur, ll, u1, v), At(ul, ur, ll, u1, v1), At(ul, ur, ll, u, v1) };
                            using (SolidBrush b = new SolidBrush(Color.FromArgb(205, CubeHot))) g.FillPolygon(b, cell);
                        }
                        if (turned > 0.3)                          // the words on the faces facing you, and not their own edge-on shadow
                        {
                            // Save and Restore undo the face transform even if DrawString throws.
                            GraphicsState st = g.Save();
                            try
                            {
                                // Maps a 100×100 square onto the face's parallelogram, so the
                                // label skews with the face.
                                using (Matrix m = new Matrix(new RectangleF(0, 0, 100, 100),
                                    new PointF[] { ul, ur, ll })) g.MultiplyTransform(m);
                                // Text fades in from alpha 0 at turned 0.3 to 255 at 0.6. At 0.45
                                // the alpha is 127.
                                using (SolidBrush tb = new SolidBrush(Color.FromArgb((int)(255 * Math.Min(1, (turned - 0.30) / 0.30)), CubeText))) g.DrawString(FaceNames[f], font, tb, new RectangleF(0, 0, 100, 100), fmt);
                            }
                            catch { }
                            finally { g.Restore(st); }
                        }
                        g.DrawPolygon(edge, quad);
                    }
                }
                Chip(g, HomeRect, PartHome);
                Chip(g, LeftRect, PartLeft);
                Chip(g, RightRect, PartRight);
            }
            finally { g.SmoothingMode = s; g.TextRenderingHint = tr; }
        }
        void Chip(Graphics g, Rectangle r, int part)
        {
            bool lit = hot == part;
            using (SolidBrush b = new SolidBrush(lit ? Color.FromArgb(90, CubeHot) : Color.FromArgb(150, 20, 20, 22))) g.FillEllipse(b, r);
            Color ink = lit ? Color.FromArgb(232, 201, 140) : Ink;
            float x = r.X + r.Width / 2f, y = r.Y + r.Height / 2f;    // every chip's glyph on a set centre
            using (Pen p = new Pen(ink, 1.6f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                if (part == PartHome)
                {   // a little house: a roof, four walls
                    g.DrawLines(p, new[] { new PointF(x - 6, y), new PointF(x, y - 6), new PointF(x + 6, y) });
                    g.DrawLines(p, new[] { new PointF(x - 4, y - 1.5f), new PointF(x - 4, y + 5.5f), new PointF(x + 4, y + 5.5f), new PointF(x + 4, y - 1.5f) });
                    return;
                }
                // a quarter turn: the glyph curves with its arrow, for the eye's sake (the two arcs are mirrors);
                // a: where the arc starts, and which way the turn goes
                bool left = part == PartLeft;
                g.DrawArc(p, x - 6, y - 5, 12, 10, left ? 200 : -20, left ? 220f : -220f);
                double a = (left ? 200 : -20) * Math.PI / 180;
                // The arrow sits where the arc starts, on the same 6 by 5 radii as the 12×10 arc.
                PointF tip = new PointF((float)(x + 6 * Math.Cos(a)), (float)(y + 5 * Math.Sin(a)));
                float d = left ? 1 : -1;
                g.DrawLines(p, new[] { new PointF(tip.X - 3.5f * d, tip.Y - 3.5f), tip, new PointF(tip.X + 3.5f * d, tip.Y - 2.5f) });
            }
        }
        Control host;
        Point last, press;
        bool down, moved;
        MouseButtons button;
        Timer anim;
        double fromAz, fromEl, toAz, toEl;
        DateTime animStart;
        ToolTip tip;
    }
}
