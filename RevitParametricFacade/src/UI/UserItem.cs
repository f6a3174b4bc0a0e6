using System;
using System.Drawing;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The user's message: a bubble on the right, with the attached picture's thumbnail above the
    /// text when there is one.
    /// </summary>
    internal class UserItem : FeedItem
    {
        readonly string text;
        readonly Image thumb;
        readonly bool rtl;

        public UserItem(string text, Image thumb)
        {
            this.text = text ?? "";
            this.thumb = thumb;
            this.rtl = Ch.Rtl(this.text);
        }

        /// <summary>The thumbnail fitted into at most inner × 120 px, or empty without one.</summary>
        Size ThumbSize(int inner)
        {
            if (thumb == null) return Size.Empty;
            double s = Math.Min(1.0, Math.Min(inner / (double)thumb.Width, Ch.P(120) / (double)thumb.Height));
            return new Size(Math.Max(1, (int)(thumb.Width * s)), Math.Max(1, (int)(thumb.Height * s)));
        }

        /// <summary>The bubble: at most four fifths of the width, against the right edge.</summary>
        Rectangle Bubble(int width)
        {
            int max = Math.Max(Ch.P(120), width * 4 / 5);
            Size s = Ch.Measure(text, Ch.Body, max - Ch.P(28), rtl);
            Size t = ThumbSize(max - Ch.P(28));
            int w = Math.Min(max, Math.Max(s.Width, t.Width) + Ch.P(28));
            int h = s.Height + Ch.P(20) + (thumb != null ? t.Height + Ch.P(8) : 0);
            return new Rectangle(width - w, 0, w - 1, h);
        }

        public override int Measure(int width)
        {
            return Bubble(width).Height + 1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Ch.Bg);
            var b = Bubble(Width);
            Ch.Fill(g, b, Ch.P(14f), Ch.Card2, Color.Empty);
            int y = b.Y + Ch.P(10);
            if (thumb != null)
            {
                Size t = ThumbSize(b.Width - Ch.P(28));
                g.DrawImage(thumb, new Rectangle(b.Right - Ch.P(14) - t.Width, y, t.Width, t.Height));
                y += t.Height + Ch.P(8);
            }
            Ch.Draw(g, text, Ch.Body, new Rectangle(b.X + Ch.P(14), y, b.Width - Ch.P(28), b.Bottom - y), Ch.Text, rtl);
        }
    }
}
