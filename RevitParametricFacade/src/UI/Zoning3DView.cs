using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The zones on the project, turned.
    ///
    /// - a zone is pressed where it is,
    /// - a zone is dragged to move it,
    /// - its ▲ grip is its height,
    /// - its ▼ grip lifts it over or under the others.
    /// Dragging empty space turns the view.
    /// </summary>
    public class Zoning3DView : Control
    {
        public Func<ZoningParameters> Params;
        public Func<List<ZoneDraw>> Draws;      // the zones, as the page makes them
        public Func<int> Selected;              // which zone is clicked on the page
        public Func<int, double[]> HeightsOf;   // its height and how far it is lifted
        public Func<double> Snap;               // the step a zone is dropped at

        public event Action<double> Turned;     // yaw, in degrees
        public event Action<int> Picked;        // a zone was pressed
        public event Action<int, double, double> Dragged;   // height, z0 — live, while the grip is pulled
        public event Action<int> MoveStart;     // a zone's move is beginning
        public event Action<int, double, double> Moved;     // dx,dy moved — live, while being moved
        public event Action Done;               // a change is finished

        readonly IsoPick pick = new IsoPick();

        enum Mode { None, Turn, Height, Lift, Move }
        Mode mode = Mode.None;
        Point downAt;
        double yaw0, h0, l0;
        int shape = -1;

        // where the grips are drawn, for the click and the shape under them
        PointF gripTop = PointF.Empty, gripFoot = PointF.Empty;
        const float GripR = 9f;
        double hNow, lNow;          // what a drag from the press point has come to
        double dxNow, dyNow;        // how far the zone has been moved
        Point mouse;                // the cursor, to say the height where it is floating

        /// <summary>
        /// Selectable lets the control take focus, so the arrow keys reach OnKeyDown.
        /// </summary>
        public Zoning3DView()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            Cursor = Cursors.SizeWE;
        }

        // the grips stand above the shapes. A click on one is a drag
        // whatever is below it
        static bool Near(PointF a, Point b, float r)
        {
            // An empty point means no grip is drawn, so it is never hit. Squared distances are
            // compared, so no root is taken.
            return !a.IsEmpty && (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) <= r * r;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken so the arrow keys work after a click.
            Focus();
            downAt = e.Location;
            mouse = e.Location;
            var prm = Params != null ? Params() : null;
            yaw0 = prm != null ? prm.Yaw : 35;
            // Any button other than the left, or no HeightsOf, only turns the view.
            if (e.Button != MouseButtons.Left || HeightsOf == null)
            {
                mode = Mode.Turn; return;
            }

            var sel = Selected != null ? Selected() : -1;
            if (sel >= 0)
            {
                // Grips are tested before the shape pick, so a grip wins over whatever lies under
                // it. GripR + 3 = 12 matches the hover radius in OnMouseMove.
                if (Near(gripTop, e.Location, GripR + 3) || Near(gripFoot, e.Location, GripR + 3))
                {
                    var h = HeightsOf(sel);
                    if (h == null) { mode = Mode.Turn; return; }
                    shape = sel;
                    h0 = hNow = h[0]; l0 = lNow = h[1];
                    mode = Near(gripTop, e.Location, GripR + 3) ? Mode.Height : Mode.Lift;
                    pick.Freeze = true;   // hold the shape the grip was pressed on
                    Invalidate();
                    return;
                }
            }

            var hit = pick.At(e.Location);
            if (hit == null) { mode = Mode.Turn; return; }
            shape = hit.D.Shape;
            if (Picked != null) Picked(shape);
            // HeightsOf is non-null here because of the early return above. If it returns null, h0
            // and l0 keep their earlier values.
            var hh = HeightsOf(shape);
            if (hh != null) { h0 = hNow = hh[0]; l0 = lNow = hh[1]; }
            mode = Mode.Move;
            // Reset so a press without movement is not reported as a change on release.
            dxNow = dyNow = 0;
            if (MoveStart != null) MoveStart(shape);
            pick.Freeze = true;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            mouse = e.Location;
            if (mode == Mode.None)
            {
                var sel = Selected != null ? Selected() : -1;
                if (sel >= 0 && (Near(gripTop, e.Location, 12) || Near(gripFoot, e.Location, 12)))
                    Cursor = Cursors.SizeNS;
                else
                    Cursor = pick.At(e.Location) != null ? Cursors.SizeAll : Cursors.SizeWE;
                return;
            }
            if (mode == Mode.Turn)
            {
                if (Turned != null)
                {
                    // Half a degree per pixel, wrapped into −180..180 and rounded. yaw0 170
                    // dragged 40 px right gives 190, which becomes −170.
                    double y = yaw0 + (e.X - downAt.X) * 0.5;
                    while (y > 180) y -= 360;
                    while (y < -180) y += 360;
                    Turned(Math.Round(y));
                }
                return;
            }
            if (mode == Mode.Move)
            {
                // the drag follows the mouse across the plan, so the zone stays under the
                // cursor wherever it has been lifted to and whatever the view is turned at
                var dx = pick.PlanDelta(e.X - downAt.X, e.Y - downAt.Y);
                double snap = Snap != null ? Snap() : 0;
                // Ctrl forces a step of at least 1. For example, dx 2.37 with step 0.5 rounds 4.74
                // to 5, giving 2.50.
                if ((ModifierKeys & Keys.Control) != 0) snap = Math.Max(snap, 1);
                // without a snap step the move is kept to the centimetre
                dxNow = snap > 1e-6 ? Math.Round(dx.X / snap) * snap : Math.Round(dx.X, 2);
                dyNow = snap > 1e-6 ? Math.Round(dx.Y / snap) * snap : Math.Round(dx.Y, 2);
                if (Moved != null) Moved(shape, dxNow, dyNow);
                Invalidate();
                return;
            }
            // Screen Y grows downward, so an upward drag is positive. The floor of 0.5 px per
            // metre keeps a zero or tiny scale from blowing up the division.
            double m = (downAt.Y - e.Y) / Math.Max(0.5, pick.PxPerM);
            double snap2 = (ModifierKeys & Keys.Control) != 0 ? 0.5 : 0.1;
            if (mode == Mode.Height)
            {
                // Height never drops below 0.2. With h0 3.0, a 45 px upward drag at 30 px/m gives
                // m = 1.5 and a height of 4.5.
                hNow = Math.Max(0.2, Math.Round((h0 + m) / snap2) * snap2);
                lNow = l0;
            }
            else
            {
                // Lift never goes below 0. Only one of the two values changes per drag; the other
                // is held at its start.
                lNow = Math.Max(0, Math.Round((l0 + m) / snap2) * snap2);
                hNow = h0;
            }
            if (Dragged != null) Dragged(shape, hNow, lNow);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A height or lift press counts as a change even without movement. A move counts only
            // if it went somewhere.
            bool made = mode == Mode.Height || mode == Mode.Lift
                || (mode == Mode.Move && (Math.Abs(dxNow) > 1e-9 || Math.Abs(dyNow) > 1e-9));
            mode = Mode.None;
            pick.Freeze = false;
            // only a change that was made is taken through the dialog, not every
            // press that found its way onto this control
            if (made && Done != null) Done();
            Invalidate();
        }

        // the arrows pull a zone the same way the grips do
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            var sel = Selected != null ? Selected() : -1;
            // Keys report only through Dragged, so without a handler nothing is done.
            if (sel < 0 || HeightsOf == null || Dragged == null) return;
            if (e.KeyCode != Keys.Up && e.KeyCode != Keys.Down) return;
            var h = HeightsOf(sel);
            if (h == null) return;
            // Same steps and floors as the mouse: height at least 0.2, lift at least 0. Each press
            // ends with Done, so each is its own finished change.
            double step = e.Control ? 0.5 : 0.1;
            double d = step * (e.KeyCode == Keys.Up ? 1 : -1);
            // Shift lifts the block over what it stands on; plain Up makes it taller
            if (e.Shift) Dragged(sel, h[0], Math.Max(0, h[1] + d));
            else Dragged(sel, Math.Max(0.2, h[0] + d), h[1]);
            if (Done != null) Done();
            e.Handled = true;
            Invalidate();
        }

        protected override bool IsInputKey(Keys k)
        {
            // The mask takes the modifiers off, so Shift+Up and Ctrl+Down also reach OnKeyDown
            // instead of moving focus.
            return (k & Keys.KeyCode) == Keys.Up || (k & Keys.KeyCode) == Keys.Down || base.IsInputKey(k);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var p = Params != null ? Params() : null;
            if (p == null || Draws == null)
            {
                e.Graphics.Clear(Color.White);
                return;
            }
            var g = e.Graphics;
            bool dark = ZoningThemes.Get(p.Theme).Dark;
            try
            {
                // the picture of the wall or the photograph behind the page
                using (var pic = ZoningBack.Make(p, Math.Max(1, Width), Math.Max(1, Height), false))
                {
                    // The checkerboard goes down first so that it shows through the transparent
                    // parts of the picture.
                    if (ZoningBack.Transparent(p))
                        using (var chk = new HatchBrush(HatchStyle.LargeCheckerBoard,
                            Color.FromArgb(232, 232, 232), Color.White))
                            g.FillRectangle(chk, ClientRectangle);
                    g.DrawImage(pic, new Rectangle(0, 0, Width, Height),
                        new Rectangle(0, 0, pic.Width, pic.Height), GraphicsUnit.Pixel);
                    // For Kind 0 the theme decides darkness; for other kinds it is read from the
                    // picture.
                    dark = ZoningBack.Get(p.Back).Kind == 0 ? dark : ZoningBack.IsDark(pic);
                }
            }
            catch { g.Clear(ZoningDialog.BackOf(p.Theme)); }
            var hint = dark ? Color.FromArgb(170, 236, 232, 222) : Color.FromArgb(160, 40, 40, 40);
            float t;
            using (var f = new Font("Segoe UI", 9f))
            using (var b = new SolidBrush(hint))
                t = DialogBase.PaintFit(g, Loc.T("Drag a zone to move it  ·  ▲ grip: its height  ·  ▼ grip: lift it over or under the others  ·  drag empty space to turn"),
                    f, b, new RectangleF(10, 8, Width - 20, Height));
            // Zones start below the wrapped hint, whatever its height.
            float top = 8 + t + 10;

            var sel = Selected != null ? Selected() : -1;
            List<ZoneDraw> zones = null;
            try
            {
                zones = Draws();
                // A failure is logged so the paint carries on. zones may then be null, and no
                // grips are drawn.
                ZoningIso.Paint(g, p, zones, new RectangleF(20, top, Width - 40, Math.Max(40, Height - top - 16)),
                    1f, dark, null, pick, sel);
            }
            catch (Exception ex) { Log.Write("zoning 3D: " + ex.Message); }

            // a grip at the top and at the foot of the selected block
            gripTop = gripFoot = PointF.Empty;
            if (sel >= 0 && zones != null)
                foreach (var z in zones)
                    if (z.Shape == sel && (z.Role == ZoneRole.Zone || z.Role == ZoneRole.Bubble) && z.Fill.Count != 0)
                    {
                        var at = z.TextAt;
                        gripTop = pick.ToScreen(at.X, at.Y, ZoningIso.Top(p, z));
                        gripFoot = pick.ToScreen(at.X, at.Y, ZoningIso.Bottom(p, z));
                        // Grips closer than 24 px apart would overlap, with radius 9 each. The
                        // foot is pushed to 24 px below the top: 18 for the two radii plus a 6 px
                        // gap.
                        if (Math.Abs(gripTop.Y - gripFoot.Y) < 24)
                            gripFoot = new PointF(gripFoot.X, gripTop.Y + 18 + 6);
                        Grip(g, gripTop, true); Grip(g, gripFoot, false);
                        break;
                    }

            // while a zone's height, lift or place is being set, where it will come to stands next
            // to the cursor
            if (mode == Mode.Height || mode == Mode.Lift || mode == Mode.Move)
            {
                var say = mode == Mode.Move
                    ? Loc.T("Moved") + "  " + dxNow.ToString("+0.00;-0.00;0.00") + " m ,  "
                      + dyNow.ToString("+0.00;-0.00;0.00") + " m"
                    : Loc.T("Height") + " " + hNow.ToString("0.0#") + " m   ·   " + Loc.T("starts at")
                      + " " + lNow.ToString("0.0#") + " m   ·   " + Loc.T("top") + " "
                      + (hNow + lNow).ToString("0.0#") + " m";
                using (var f = new Font("Segoe UI Semibold", 9.5f))
                {
                    var s = g.MeasureString(say, f);
                    var tr = new RectangleF(
                        Math.Max(4, Math.Min(Width - s.Width - 16, mouse.X + 16)),
                        Math.Max(top, mouse.Y - s.Height - 14), s.Width + 12, s.Height + 6);
                    using (var b = new SolidBrush(Color.FromArgb(225, 24, 24, 26))) g.FillRectangle(b, tr);
                    using (var b = new SolidBrush(Color.FromArgb(240, 214, 176, 110)))
                        g.DrawString(say, f, b, tr.X + 6, tr.Y + 3);
                }
            }
        }

        static void Grip(Graphics g, PointF at, bool up)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(Color.FromArgb(240, 214, 160, 60)))
                g.FillEllipse(b, at.X - GripR, at.Y - GripR, GripR * 2, GripR * 2);
            using (var pen = new Pen(Color.FromArgb(255, 255, 255, 255), 1.6f))
                g.DrawEllipse(pen, at.X - GripR, at.Y - GripR, GripR * 2, GripR * 2);
            // the arrow points the way the pull goes
            float a = 4.5f;
            // The tip sits a above or below the centre, and the base 0.6·a on the other side.
            var arrow = up
                ? new[] { new PointF(at.X, at.Y - a), new PointF(at.X - a, at.Y + a * 0.6f), new PointF(at.X + a, at.Y + a * 0.6f) }
                : new[] { new PointF(at.X, at.Y + a), new PointF(at.X - a, at.Y - a * 0.6f), new PointF(at.X + a, at.Y - a * 0.6f) };
            using (var b = new SolidBrush(Color.FromArgb(30, 24, 18)))
                g.FillPolygon(b, arrow);
        }
    }
}
