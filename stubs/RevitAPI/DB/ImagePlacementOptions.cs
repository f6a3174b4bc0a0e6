// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Where an image instance goes; by default centred on the view's origin.</summary>
    public partial class ImagePlacementOptions : IDisposable
    {
        public void Dispose() { }
    }
}
