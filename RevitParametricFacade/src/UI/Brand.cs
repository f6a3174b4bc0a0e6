using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The product's own pictures: the lockup (mark and name, the embedded
    /// Pelvatra.header.png) and the mark alone, cut from the lockup's left square.
    /// </summary>
    public static class Brand
    {
        /// <summary>The lockup, or null when the resource is missing or unreadable.</summary>
        public static Image Lockup()
        {
            try
            {
                using (var s = typeof(Brand).Assembly.GetManifestResourceStream("Pelvatra.header.png"))
                    if (s != null) using (var img = Image.FromStream(s)) return new Bitmap(img);
            }
            catch { }
            return null;
        }

        /// <summary>The mark as a square picture of px pixels, or null without the lockup.</summary>
        public static Image Mark(int px)
        {
            using (Image l = Lockup())
            {
                if (l == null) return null;
                int side = Math.Min(l.Width, l.Height);
                var b = new Bitmap(Math.Max(1, px), Math.Max(1, px));
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(l, new Rectangle(0, 0, b.Width, b.Height),
                        new Rectangle(0, (l.Height - side) / 2, side, side), GraphicsUnit.Pixel);
                }
                return b;
            }
        }
    }
}
