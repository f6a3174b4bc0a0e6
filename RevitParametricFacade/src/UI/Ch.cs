using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>The chat and notice palette: the dark surfaces and inks of Theme, the fonts, and rounded cards and wrapped text.</summary>
    public static class Ch
    {
        public static readonly Color Bg = Theme.Bg;
        public static readonly Color Card = Theme.Card;
        public static readonly Color Card2 = Theme.Card2;
        public static readonly Color Line = Theme.Line;
        public static readonly Color Text = Theme.Text;
        public static readonly Color Muted = Theme.Muted;
        public static readonly Color Dim = Theme.Dim;
        public static readonly Color Gold = Theme.Gold;
        public static readonly Color Green = Theme.Green;
        public static readonly Color Red = Theme.Red;

        public static readonly Font Body = new Font("Segoe UI", 10f);
        public static readonly Font Small = new Font("Segoe UI", 8.5f);
        public static readonly Font Semi = new Font("Segoe UI Semibold", 9f);

        /// <summary>A logical size in device pixels.</summary>
        public static int P(int v) { return HiDpi.P(v); }
        public static float P(float v) { return v * HiDpi.K; }

        /// <summary>A rounded card; an empty border colour draws none.</summary>
        public static void Fill(Graphics g, Rectangle r, float radius, Color fill, Color border)
        {
            SmoothingMode was = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = CardPanel.RoundRect(r, (int)Math.Round(radius)))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
                if (!border.IsEmpty) using (Pen pen = new Pen(border)) g.DrawPath(pen, p);
            }
            g.SmoothingMode = was;
        }

        private static TextFormatFlags Flags(bool rtl)
        {
            TextFormatFlags f = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
            return rtl ? f | TextFormatFlags.RightToLeft | TextFormatFlags.Right : f;
        }

        /// <summary>Wrapped text inside r, right-aligned and right to left when rtl.</summary>
        public static void Draw(Graphics g, string text, Font font, Rectangle r, Color color, bool rtl)
        {
            TextRenderer.DrawText(g, text ?? "", font, r, color, Flags(rtl));
        }

        /// <summary>The size the text takes wrapped to width.</summary>
        public static Size Measure(string text, Font font, int width, bool rtl)
        {
            return TextRenderer.MeasureText(string.IsNullOrEmpty(text) ? " " : text, font, new Size(Math.Max(1, width), int.MaxValue), Flags(rtl));
        }

        /// <summary>True when the first letter with a direction is Hebrew or Arabic.</summary>
        public static bool Rtl(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
            {
                if ((c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF')) return true;
                if (char.IsLetter(c)) return false;
            }
            return false;
        }
    }
}
