using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The report logo. The file lives in the user profile, beside Pelvatra's other settings,
    /// never in the model. Nothing here writes the model.
    /// </summary>
    public static class BoqLogo
    {
        /// <summary>Where the logo is kept. A single PNG, scaled down on set.</summary>
        public static string FilePath
        {
            // Kept in the per-user roaming application data folder, under Pelvatra.
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelvatra", "boq-logo.png"); }
        }
        /// <summary>
        /// Any error while checking counts as no logo.
        /// </summary>
        public static bool Has { get { try { return File.Exists(FilePath); } catch { return false; } } }
        /// <summary>Accepts any image GDI+ can open and keeps it as a PNG, capped so the file stays small.</summary>
        public static void Set(string source)
        {
            // A source GDI+ cannot open throws to the caller; nothing is caught here.
            using (var img = Image.FromFile(source))
            {
                // Caps the longest side at 4096 px and never enlarges. An 8000 × 4000 image gets s
                // = 0.512 and becomes 4096 × 2048.
                double s = Math.Min(1.0, 4096.0 / Math.Max(img.Width, img.Height));
                int w = Math.Max(1, (int)(img.Width * s)), h = Math.Max(1, (int)(img.Height * s));
                using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.Clear(Color.Transparent); // keep a PNG's transparency instead of a white box
                        g.DrawImage(img, 0, 0, w, h);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    // Written to a temporary file first, so a failed encode leaves the previous
                    // logo untouched. The old file is deleted first because File.Move will not
                    // overwrite.
                    string tmp = FilePath + ".tmp";
                    bmp.Save(tmp, ImageFormat.Png);
                    if (File.Exists(FilePath)) File.Delete(FilePath);
                    File.Move(tmp, FilePath);
                }
            }
        }
        public static void Remove() { try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { } }
        /// <summary>A copy of the logo, or null when none is set.</summary>
        public static Image Load()
        {
            try
            {
                if (!Has) return null;
                byte[] b = File.ReadAllBytes(FilePath);
                // GDI+ needs its stream for the image's lifetime, so a copy is returned and the
                // stream and file are released.
                using (var ms = new MemoryStream(b))
                using (var img = Image.FromStream(ms)) return new Bitmap(img); // detach from the file
            }
            catch { return null; }
        }
        /// <summary>The PNG bytes, for the workbook.</summary>
        public static byte[] Png() { try { return Has ? File.ReadAllBytes(FilePath) : null; } catch { return null; } }
    }
}
