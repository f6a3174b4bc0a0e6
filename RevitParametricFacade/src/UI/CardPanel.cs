using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// One card of a dialog's settings: a rounded panel with its heading on top and a grid of two
    /// columns below it (a label and its control, or one control across both).
    /// </summary>
    public class CardPanel : TableLayoutPanel
    {
        public readonly Label Head;

        public CardPanel(string title)
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            ColumnCount = 2;
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, HiDpi.P(DialogBase.LabelWidth)));
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, HiDpi.P(DialogBase.CardInner - DialogBase.LabelWidth)));
            GrowStyle = TableLayoutPanelGrowStyle.AddRows;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(HiDpi.P(12), HiDpi.P(10), HiDpi.P(12), HiDpi.P(10));
            Margin = new Padding(0, 0, 0, HiDpi.P(10));
            BackColor = Color.White;
            Head = new Label
            {
                Text = title ?? "", AutoSize = true, ForeColor = DialogBase.Ink,
                Font = new Font("Segoe UI Semibold", 9.5f), Margin = new Padding(0, 0, 0, HiDpi.P(6)),
                MaximumSize = new Size(HiDpi.P(DialogBase.CardInner), 0)
            };
            Controls.Add(Head);
            SetColumnSpan(Head, 2);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color edge = BackColor.GetBrightness() < 0.5f ? Theme.Line : DialogBase.LineC;
            using (GraphicsPath p = RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), HiDpi.P(10)))
            using (SolidBrush b = new SolidBrush(BackColor))
            using (Pen pen = new Pen(edge))
            {
                g.FillPath(b, p);
                g.DrawPath(pen, p);
            }
        }

        /// <summary>A rectangle with rounded corners; a radius of half the height gives a pill.</summary>
        public static GraphicsPath RoundRect(Rectangle r, int radius) { return Studio.Round(r, radius); }
    }
}
