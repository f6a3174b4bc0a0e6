// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Which picture file an image type is made from (for a PDF: which page, at what resolution).</summary>
    public partial class ImageTypeOptions : IDisposable
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
        {
            Path = path;
        }

        internal string Path { get; }

        /// <summary>The PDF page, from 1.</summary>
        public int PageNumber { get; set; } = 1;

        /// <summary>Dots per inch a PDF page is rendered at.</summary>
        public int Resolution { get; set; } = 72;

        public void Dispose() { }
    }
}
