// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Which picture file an image type is made from.</summary>
    public partial class ImageTypeOptions : IDisposable
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
        {
            Path = path;
        }

        internal string Path { get; }

        public void Dispose() { }
    }
}
