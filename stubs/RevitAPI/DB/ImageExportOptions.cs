// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>What to export as a picture, where and how large; the stand-in writes a plain image.</summary>
    public partial class ImageExportOptions
    {
        internal List<ElementId> views = new List<ElementId>();

        public string FilePath { get; set; }
        /// <summary>The picture's width in pixels (Revit's default is 512).</summary>
        public int PixelSize { get; set; } = 512;
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { views = new List<ElementId>(viewsAndSheets); }
    }
}
