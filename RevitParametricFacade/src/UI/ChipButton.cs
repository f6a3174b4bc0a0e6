using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// A small painted button of the chat: a pill (or a circle) in Fill with an optional Border
    /// and the text centred in Fore; it lightens under the mouse.
    /// </summary>
    internal class ChipButton : Control
    {
        public Color Fill = Ch.Card2;
        /// <summary>Color.Empty draws no border.</summary>
        public Color Border = Ch.Line;
        public Color Fore = Ch.Text;
        public bool Circle;
        bool over;

        public ChipButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            Font = Ch.Small;
        }

        protected override void OnMouseEnter(EventArgs e) { over = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { over = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // the corners outside the pill show what the chip sits on
            g.Clear(Parent != null ? Parent.BackColor : Ch.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            // 10 % towards white under the mouse
            Color fill = over && Enabled
                ? Color.FromArgb(Fill.A, Fill.R + (255 - Fill.R) / 10, Fill.G + (255 - Fill.G) / 10, Fill.B + (255 - Fill.B) / 10)
                : Fill;
            if (Circle)
            {
                using (var b = new SolidBrush(fill)) g.FillEllipse(b, r);
                if (!Border.IsEmpty) using (var pen = new Pen(Border)) g.DrawEllipse(pen, r);
            }
            else Ch.Fill(g, r, Height / 2f, fill, Border);
            TextRenderer.DrawText(g, Text, Font, r, Enabled ? Fore : Ch.Dim,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
    }
}
