using System.Drawing;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The chat's input carrier: a rounded card on the surface around it. Its BackColor is the
    /// card's, so the controls inside it paint on the card.
    /// </summary>
    internal class RoundBox : Panel
    {
        public RoundBox()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ch.Card;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent != null ? Parent.BackColor : Ch.Bg);
            Ch.Fill(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Ch.P(14f), Ch.Card, Ch.Line);
        }
    }
}
