/*
 * Two Revit selection filters. The first admits only categorised, non-type elements and no
 * sub-element references. The second admits every element and every reference, such as faces.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RevitParametricFacade.Commands
{
    public class AnyElementFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            return !(elem is ElementType) && elem.Category != null;
        }
        public bool AllowReference(Reference reference, XYZ position) { return false; }
    }

    public class AnyFaceFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) { return true; }
        public bool AllowReference(Reference reference, XYZ position) { return true; }
    }
}
