// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;

namespace Autodesk.Revit.DB
{
    /// <summary>A picture brought into the project: it keeps the file's path; a PDF page is rendered (by PDFium) when asked for.</summary>
    public partial class ImageType : ElementType
    {
        internal string path;
        int page = 1;

        internal ImageType() { categoryId = new ElementId(BuiltInCategory.OST_RasterImages); }

        /// <summary>Dots per inch of the image (a PDF page: the resolution it is rendered at).</summary>
        public double Resolution { get; private set; } = 72;

        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            if (string.IsNullOrEmpty(options.Path) || !File.Exists(options.Path)) throw new ArgumentException("The picture file does not exist.", "options");
            return document.AddElement(new ImageType { path = options.Path, name = Path.GetFileName(options.Path), page = options.PageNumber, Resolution = options.Resolution });
        }

        /// <summary>The picture: the file itself, or the PDF page on white at the type's resolution.</summary>
        public Bitmap GetImage()
        {
            if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return new Bitmap(path);
            LoadPdfium();
            using (var doc = DocLib.Instance.GetDocReader(path, new PageDimensions(Resolution / 72)))
            using (var p = doc.GetPageReader(page - 1))
            {
                int w = p.GetPageWidth(), h = p.GetPageHeight();
                byte[] bgra = p.GetImage();
                var page32 = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                BitmapData data = page32.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < h; y++) Marshal.Copy(bgra, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
                page32.UnlockBits(data);
                var img = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                using (page32)
                using (Graphics g = Graphics.FromImage(img)) { g.Clear(System.Drawing.Color.White); g.DrawImage(page32, 0, 0, w, h); }
                img.SetResolution((float)Resolution, (float)Resolution);
                return img;
            }
        }

        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int mode);

        /// <summary>
        /// On Linux the package's PDFium (pdfium.so, soname libpdfium.so) is loaded from beside the
        /// package's assembly as built, also where a test runner runs a shadow copy of the assembly.
        /// </summary>
        static void LoadPdfium()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) return;
            try { dlopen(Path.Combine(Path.GetDirectoryName(new Uri(typeof(DocLib).Assembly.CodeBase).LocalPath), "pdfium.so"), 0x102); }   // RTLD_NOW | RTLD_GLOBAL
            catch (Exception) { }
        }
    }
}
