/*
 * Two owner-drawn controls: a thin scroll bar and a slider with a dot. The scroll bar never moves
 * itself; a drag or a click beside the thumb raises Scrolled with a wanted position, and the thumb
 * moves only when the owner calls SetRange. Its context menu chooses the edge through the static
 * StablePanel.SetBarSide. The slider keeps a value between Min and Max and raises ValueChanged
 * only for mouse input.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>A hand-drawn scroll bar that can sit on either edge of a panel; a small menu picks
    /// the edge.</summary>
    public class SlimScrollBar : Control
    {
        /// <summary>
        /// total is the content size, page the visible size and value the offset; SetRange keeps
        /// total and page at least 1 and value at least 0.
        /// </summary>
        int total = 1, page = 1, value = 0;
        bool drag, hot;
        /// <summary>
        /// Mouse Y and value at the moment the thumb was pressed; drag moves are measured from
        /// these.
        /// </summary>
        int dragY, dragV;
        public event Action<int> Scrolled;

        public SlimScrollBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            Cursor = Cursors.Default;
            var cm = new ContextMenuStrip();
            var left = new ToolStripMenuItem("Scroll bar on the left");
            var right = new ToolStripMenuItem("Scroll bar on the right");
            left.Click += (a, b) => StablePanel.SetBarSide(true);
            right.Click += (a, b) => StablePanel.SetBarSide(false);
            cm.Items.Add(left);
            cm.Items.Add(right);
            // The check marks are refreshed from StablePanel.BarOnLeft each time the menu opens.
            cm.Opening += (a, b) => { left.Checked = StablePanel.BarOnLeft; right.Checked = !StablePanel.BarOnLeft; };
            ContextMenuStrip = cm;
        }

        /// <summary>
        /// value is not capped at total - page here; Thumb caps it when placing the thumb.
        /// </summary>
        public void SetRange(int total, int page, int value)
        {
            this.total = Math.Max(1, total);
            this.page = Math.Max(1, page);
            this.value = Math.Max(0, value);
            Invalidate();
        }

        Rectangle Thumb()
        {
            int h = Height;
            // The thumb height follows page / total with a 28 px minimum: height 200, page 100,
            // total 400 gives 50, and value 150 of max 300 puts its top at 150 * 150 / 300 = 75.
            // The long casts keep the products from overflowing int.
            int th = Math.Max(28, (int)((long)h * page / Math.Max(page, total)));
            int max = Math.Max(1, total - page);
            int ty = (int)((long)(h - th) * Math.Min(value, max) / max);
            return new Rectangle(1, ty, Width - 2, th);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Area);
            Rectangle t = Thumb();
            // The thumb widens by 2 px while hovered or dragged.
            int w = (hot || drag) ? Width - 2 : Width - 4;
            using (GraphicsPath p = CardPanel.RoundRect(new Rectangle(t.X + (t.Width - w) / 2, t.Y, w, t.Height), w / 2))
            using (var b = new SolidBrush(drag ? Theme.Gold
                          : hot ? Color.FromArgb(120, 118, 112) : Color.FromArgb(78, 77, 74)))
                g.FillPath(b, p);
        }

        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }
            Rectangle t = Thumb();
            if (t.Contains(e.Location))
            {
                drag = true;
                dragY = e.Y;
                dragV = value;
                Capture = true;
            }
            else if (Scrolled != null) Scrolled(value + (e.Y < t.Y ? -page : page) * 9 / 10);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (drag)
            {
                Rectangle t = Thumb();
                int max = Math.Max(1, total - page);
                int travel = Math.Max(1, Height - t.Height);
                // Pixels map to value by max / travel: max 300 over 150 px of travel is 2 per
                // pixel. The value is not clamped before Scrolled.
                int v = dragV + (int)((long)(e.Y - dragY) * max / travel);
                if (Scrolled != null) Scrolled(v);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e) { drag = false; Capture = false; Invalidate(); }
    }

    /// <summary>A slim slider · a hairline with a dot for its value.</summary>
    public class SlimSlider : Control
    {
        bool drag;
        double val;

        public SlimSlider()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
        }

        public double Min, Max = 1;

        public double Value
        {
            get { return val; }
            // Setting Value clamps it to Min..Max but raises no ValueChanged.
            set { double v2 = Math.Max(Min, Math.Min(Max, value)); val = v2; Invalidate(); }
        }

        public event EventHandler ValueChanged;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : Color.White);
            int cy = Height / 2;
            const int left = 7;
            int right = Width - 7;
            // When Max is not above Min the dot stays at the left end.
            double f = Max > Min ? (Math.Max(Min, Math.Min(Max, val)) - Min) / (Max - Min) : 0;
            int x = (int)(left + (right - left) * f);
            using (var rail = new Pen(Theme.Track, 4f)) { rail.StartCap = rail.EndCap = LineCap.Round; g.DrawLine(rail, left, cy, right, cy); }
            using (var fill = new Pen(Enabled ? Theme.Gold : Theme.Dim, 4f)) { fill.StartCap = fill.EndCap = LineCap.Round; g.DrawLine(fill, left, cy, x, cy); }
            using (var dot = new SolidBrush(Theme.Text)) g.FillEllipse(dot, x - 7, cy - 7, 14, 14);
            using (var ring = new Pen(Theme.Gold, 2f)) g.DrawEllipse(ring, x - 7, cy - 7, 14, 14);
        }

        void SetFromX(int x)
        {
            // The 7 px insets match the ones OnPaint uses, so a click at x = 57 on a 114 px slider
            // gives f = 0.5.
            double f = Math.Max(0, Math.Min(1, (x - 7.0) / Math.Max(1, Width - 14)));
            val = Min + (Max - Min) * f;
            Invalidate();
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { drag = true; Capture = true; SetFromX(e.X); } }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (drag) SetFromX(e.X); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); drag = false; Capture = false; }
    }
}
