// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>What to export as a picture and where; the stand-in draws nothing, so nothing is written.</summary>
    public partial class ImageExportOptions
    {
        internal List<ElementId> views = new List<ElementId>();

        public string FilePath { get; set; }
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { views = new List<ElementId>(viewsAndSheets); }
    }
}
