// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>How a CAD file is imported.</summary>
    public partial class DWGImportOptions : IDisposable
    {
        public bool ThisViewOnly { get; set; }
        public ImportUnit Unit { get; set; }
        public ImportPlacement Placement { get; set; }
        public ImportColorMode ColorMode { get; set; }

        public void Dispose() { }
    }
}
