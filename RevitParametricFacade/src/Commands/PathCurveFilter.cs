using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// Selection filter for an array's path: drawn lines, arcs and splines, and elements that run
    /// along a curve (the ones ArrayFillService.PathFrom reads).
    /// </summary>
    public class PathCurveFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) { return elem is CurveElement || (elem != null && elem.Location is LocationCurve); }

        /// <summary>Only whole elements can be picked, never faces or edges.</summary>
        public bool AllowReference(Reference reference, XYZ position) { return false; }
    }
}
