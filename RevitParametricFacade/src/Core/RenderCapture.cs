using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.Core
{
    public static class RenderCapture
    {
        public static string Folder
        {
            // CreateDirectory does nothing when the folder already exists, so every read is cheap
            // and leaves the folder in place.
            get { string p = Path.Combine(Path.GetTempPath(), "PelvatraRender"); Directory.CreateDirectory(p); return p; }
        }

        /// Export the view as an image and hand back the picture Revit actually wrote (the name gets
        /// a sequence suffix, so we look for the newest file instead of guessing one).
        /// `pixels` sets the exported pixel size.
        public static string Capture(Document doc, View view, int pixels)
        {
            string dir = Folder;
            // Old exports are removed so the newest-file search below finds this export; files
            // that cannot be deleted are skipped.
            foreach (string f in Directory.GetFiles(dir, "view*")) { try { File.Delete(f); } catch { } }

            // Option names differ between Revit releases, so set each property defensively and
            // skip the ones this release does not have.
            ImageExportOptions o = new ImageExportOptions();
            Opt(o, "ExportRange", "SetOfViews");
            o.SetViewsAndSheets(new List<ElementId> { view.Id });
            // No extension is given; Revit adds a suffix and the extension of the format it
            // writes.
            o.FilePath = Path.Combine(dir, "view");
            Opt(o, "ZoomType", "FitToPage");
            Opt(o, "PixelSize", pixels);
            Opt(o, "FitDirection", "Horizontal");
            Opt(o, "HLRandWFViewsFileType", "PNG");
            Opt(o, "ShadedViewsFileType", "PNG");
            Opt(o, "FileType", "PNG");                 // not every release defines this one
            Opt(o, "ImageFileType", "PNG");            // newer option name
            Opt(o, "ImageResolution", "DPI_150");
            doc.ExportImage(o);

            string newest = null; DateTime times = DateTime.MinValue;
            foreach (string f in Directory.GetFiles(dir, "view*")) {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                // Only picture files count, so any other file matching view* is never returned.
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".bmp" && ext != ".tif" && ext != ".tiff") continue;
                DateTime t = File.GetLastWriteTimeUtc(f);
                if (t > times) { times = t; newest = f; }
            }
            if (newest == null) throw new InvalidOperationException("Revit could not export this view as an image. Use a 3D view, a plan or an elevation.");

            // The caller always gets a png, so an export written in another format is converted.
            if (!newest.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) {
                string png = Path.ChangeExtension(newest, ".png");
                // The converted PNG is written beside the original, which stays until the next
                // Capture clears the folder.
                using (Image img = Image.FromFile(newest)) img.Save(png, ImageFormat.Png);
                newest = png;
            }
            return newest;
        }

        static void Opt(ImageExportOptions o, string name, object value)
        {
            try
            {
                PropertyInfo pi = o.GetType().GetProperty(name);
                if (pi == null || !pi.CanWrite) return;
                Type t = pi.PropertyType;
                // Enum values are parsed from their names ignoring case; other values such as the
                // pixel count are converted to the property's type. A value that fails is logged
                // and leaves the default.
                object v = value is string && t.IsEnum ? Enum.Parse(t, (string)value, true) : Convert.ChangeType(value, t);
                pi.SetValue(o, v, null);
            }
            catch (Exception ex) { Log.Write("image export option " + name + ": " + ex.Message); }
        }
    }
}
