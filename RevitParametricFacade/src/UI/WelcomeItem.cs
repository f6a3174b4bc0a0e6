using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The feed's greeting on an empty chat: what Pelvatra AI does and the example requests as
    /// cards; a click on a card hands its text to pick.
    /// </summary>
    internal class WelcomeItem : FeedItem
    {
        static readonly Font Title = new Font("Segoe UI Semibold", 13f);
        const string Head = "Pelvatra AI";
        const string Sub = "Describe what to build in Revit, attach a picture or a PDF, or start from one of these:";

        readonly string[] tips;
        readonly Action<string> pick;
        readonly List<Rectangle> cards = new List<Rectangle>();
        int over = -1;

        public WelcomeItem(string[] tips, Action<string> pick)
        {
            this.tips = tips;
            this.pick = pick;
        }

        /// <summary>The tip cards for a width; the height of the whole item comes back in height.</summary>
        List<Rectangle> Layout(int width, out int height)
        {
            var rs = new List<Rectangle>();
            int y = Ch.P(6) + Ch.Measure(Head, Title, width, false).Height + Ch.P(4)
                + Ch.Measure(Sub, Ch.Small, width, false).Height + Ch.P(12);
            foreach (string t in tips)
            {
                int h = Ch.Measure(t, Ch.Small, width - Ch.P(28), false).Height + Ch.P(18);
                rs.Add(new Rectangle(0, y, width - 1, h));
                y += h + Ch.P(8);
            }
            height = y;
            return rs;
        }

        public override int Measure(int width)
        {
            int h;
            Layout(width, out h);
            return h;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Ch.Bg);
            int h;
            cards.Clear();
            cards.AddRange(Layout(Width, out h));
            int th = Ch.Measure(Head, Title, Width, false).Height;
            Ch.Draw(g, Head, Title, new Rectangle(0, Ch.P(6), Width, th), Ch.Text, false);
            Ch.Draw(g, Sub, Ch.Small, new Rectangle(0, Ch.P(6) + th + Ch.P(4), Width, Height), Ch.Muted, false);
            for (int i = 0; i < cards.Count; i++)
            {
                var r = cards[i];
                Ch.Fill(g, r, Ch.P(10f), i == over ? Ch.Card2 : Ch.Card, Ch.Line);
                Ch.Draw(g, tips[i], Ch.Small, new Rectangle(r.X + Ch.P(14), r.Y + Ch.P(9), r.Width - Ch.P(28), r.Height), Ch.Text, false);
            }
        }

        int Hit(Point p)
        {
            for (int i = 0; i < cards.Count; i++) if (cards[i].Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = Hit(e.Location);
            if (i != over) { over = i; Invalidate(); }
            Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (over >= 0) { over = -1; Invalidate(); }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            int i = Hit(e.Location);
            if (i >= 0 && pick != null) pick(tips[i]);
            base.OnMouseClick(e);
        }
    }
}
