using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Draws one motion curve across the facade (0..1 left to right) between Min and Max, and
    /// edits it: drag a point, click to add one, right-click deletes, double-click types a value.
    /// A resting curve is shown dimmed and takes no edits.
    /// </summary>
    public class CurveEditor : Control
    {
        /// <summary>
        /// Points holds [t, value] pairs, with t from 0 to 1.
        /// </summary>
        public MotionCurve Curve;
        public double Min = 0, Max = 1;
        public string Unit = "";
        public bool Resting;
        /// <summary>The selected point, -1 for none.</summary>
        public int Selected = -1;
        /// <summary>Raised after every edit of the curve.</summary>
        public event EventHandler CurveChanged;

        /// <summary>
        /// Pad is the margin in pixels around the plot. Hit is the half-size of the square a click
        /// must land in to catch a point.
        /// </summary>
        const int Pad = 14, Hit = 7;
        int drag = -1;
        TextBox typing;

        public CurveEditor()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            TabStop = true;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 7.5f);
        }

        bool Editable { get { return Curve != null && !Resting; } }
        /// <summary>
        /// A zero range is taken as 1, so positions never divide by zero.
        /// </summary>
        double Span { get { return Math.Abs(Max - Min) > 1e-12 ? Max - Min : 1; } }

        /// <summary>
        /// With Height 128 the plot is 100 px tall: Min maps to y = 114 and Max to y = 14, so Max
        /// is at the top.
        /// </summary>
        PointF P(double t, double v)
        {
            float w = Math.Max(1, Width - 2 * Pad), h = Math.Max(1, Height - 2 * Pad);
            return new PointF(Pad + (float)(t * w), Pad + (float)((1 - (v - Min) / Span) * h));
        }

        /// <summary>
        /// The inverse of P, clamped to 0..1 and Min..Max.
        /// </summary>
        void Back(Point m, out double t, out double v)
        {
            float w = Math.Max(1, Width - 2 * Pad), h = Math.Max(1, Height - 2 * Pad);
            t = Math.Max(0, Math.Min(1, (m.X - Pad) / w));
            v = Math.Max(Min, Math.Min(Max, Min + (1 - (m.Y - Pad) / h) * Span));
        }

        /// <summary>
        /// When points overlap, the one with the lower index is caught.
        /// </summary>
        int PointAt(Point m)
        {
            if (Curve == null) return -1;
            for (int i = 0; i < Curve.Points.Count; i++)
            {
                PointF q = P(Curve.Points[i][0], Curve.Points[i][1]);
                if (Math.Abs(q.X - m.X) <= Hit && Math.Abs(q.Y - m.Y) <= Hit) return i;
            }
            return -1;
        }

        void Edited() { Invalidate(); if (CurveChanged != null) CurveChanged(this, EventArgs.Empty); }

        /// <summary>Deletes the selected point (a curve keeps at least two). True when one went.</summary>
        public bool DeleteSelectedPoint()
        {
            if (!Editable || Selected < 0 || Selected >= Curve.Points.Count || Curve.Points.Count <= 2) return false;
            Curve.Points.RemoveAt(Selected);
            Selected = -1;
            Edited();
            return true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus lets the Delete key reach OnKeyDown.
            Focus();
            if (!Editable) return;
            int i = PointAt(e.Location);
            if (e.Button == MouseButtons.Right)
            {
                if (i >= 0) { Selected = i; DeleteSelectedPoint(); }
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            if (i < 0)
            {
                double t, v; Back(e.Location, out t, out v);
                Curve.Points.Add(new[] { t, v });
                // Sorting can move the new point, so its index is looked up again. A click in the
                // padding clamps the point more than Hit away from the cursor, so no point is
                // found and no drag starts.
                Curve.Sort();
                i = PointAt(e.Location);
                Edited();
            }
            Selected = drag = i;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!Editable) return;
            if (drag < 0 || drag >= Curve.Points.Count) { Cursor = PointAt(e.Location) >= 0 ? Cursors.SizeAll : Cursors.Cross; return; }
            double t, v; Back(e.Location, out t, out v);
            // A point stays between its neighbours, so the curve keeps its order.
            double lo = drag > 0 ? Curve.Points[drag - 1][0] : 0, hi = drag + 1 < Curve.Points.Count ? Curve.Points[drag + 1][0] : 1;
            // Equal t with a neighbour is allowed; passing it is not.
            Curve.Points[drag][0] = Math.Max(lo, Math.Min(hi, t));
            Curve.Points[drag][1] = v;
            // CurveChanged is not raised while dragging, only once when the mouse is released.
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Release always ends the drag and raises CurveChanged, even when the pointer did not
            // move.
            if (drag >= 0) { drag = -1; Edited(); }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int i = PointAt(e.Location);
            if (!Editable || i < 0) return;
            Selected = i;
            if (typing == null)
            {
                // Created once and reused for every double-click.
                typing = new TextBox { Width = 64, Font = Font, Visible = false };
                typing.KeyDown += (o, k) =>
                {
                    // Escape hides the box without changing the point.
                    if (k.KeyCode == Keys.Escape) { typing.Visible = false; k.SuppressKeyPress = true; }
                    if (k.KeyCode != Keys.Enter) return;
                    k.SuppressKeyPress = true;
                    double v;
                    if (Selected >= 0 && Selected < Curve.Points.Count
                        && double.TryParse(typing.Text.Trim().TrimEnd('%', '°', '×', 'm').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    {
                        Curve.Points[Selected][1] = Math.Max(Min, Math.Min(Max, v));
                        Edited();
                    }
                    typing.Visible = false;
                };
                // Leaving the box drops the typed value.
                typing.LostFocus += (o, a) => typing.Visible = false;
                Controls.Add(typing);
            }
            PointF q = P(Curve.Points[i][0], Curve.Points[i][1]);
            typing.Text = Curve.Points[i][1].ToString("0.##", CultureInfo.InvariantCulture);
            // The box is kept inside the control's width and sits 24 px above the point.
            typing.Location = new Point((int)Math.Min(Width - typing.Width, Math.Max(0, q.X - typing.Width / 2)), (int)Math.Max(0, q.Y - 24));
            typing.Visible = true;
            typing.Focus();
            typing.SelectAll();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Delete && DeleteSelectedPoint()) e.Handled = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            using (Pen grid = new Pen(Color.FromArgb(228, 228, 228)))
                for (int k = 0; k <= 4; k++)
                {
                    PointF a = P(k / 4.0, Min), b = P(k / 4.0, Max);
                    g.DrawLine(grid, a, b);
                    PointF c = P(0, Min + Span * k / 4.0), d = P(1, Min + Span * k / 4.0);
                    g.DrawLine(grid, c, d);
                }
            using (Brush ink = new SolidBrush(Color.FromArgb(120, 120, 120)))
            {
                g.DrawString(Max.ToString("0.##", CultureInfo.InvariantCulture) + Unit, Font, ink, 2, 0);
                g.DrawString(Min.ToString("0.##", CultureInfo.InvariantCulture) + Unit, Font, ink, 2, Height - Pad);
            }
            if (Curve == null) return;
            // A curve that is not On is dimmed, but unlike a resting one its points are still
            // drawn.
            bool dim = Resting || !Curve.On;
            Color line = dim ? Color.FromArgb(190, 190, 190) : Color.FromArgb(150, 40, 60);
            // Roughly one sample every 3 px: Width 300 gives 100 segments.
            int n = Math.Max(2, Width / 3);
            var pts = new PointF[n + 1];
            for (int k = 0; k <= n; k++)
            {
                double t = (double)k / n;
                // An empty curve is drawn flat at Min.
                double v = Curve.Points.Count > 0 ? Curve.At(t, Min) : Min;
                pts[k] = P(t, Math.Max(Min, Math.Min(Max, v)));
            }
            using (Pen pen = new Pen(line, 2f)) g.DrawLines(pen, pts);
            if (Resting) return;
            for (int i = 0; i < Curve.Points.Count; i++)
            {
                PointF q = P(Curve.Points[i][0], Math.Max(Min, Math.Min(Max, Curve.Points[i][1])));
                using (Brush b = new SolidBrush(i == Selected ? line : Color.White))
                using (Pen pen = new Pen(line, 1.5f))
                {
                    g.FillEllipse(b, q.X - 4, q.Y - 4, 8, 8);
                    g.DrawEllipse(pen, q.X - 4, q.Y - 4, 8, 8);
                }
            }
        }
    }
}
