// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.IO;

namespace Autodesk.Revit.DB
{
    /// <summary>A picture brought into the project: it keeps the file's path (the picture is not read).</summary>
    public partial class ImageType : ElementType
    {
        internal string path;

        internal ImageType() { categoryId = new ElementId(BuiltInCategory.OST_RasterImages); }

        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            if (string.IsNullOrEmpty(options.Path) || !File.Exists(options.Path)) throw new ArgumentException("The picture file does not exist.", "options");
            return document.AddElement(new ImageType { path = options.Path, name = Path.GetFileName(options.Path) });
        }
    }
}
