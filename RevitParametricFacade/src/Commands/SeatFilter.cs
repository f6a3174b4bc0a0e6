using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// Selection filter for the element placed on tiers: only seat-like elements
    /// (<see cref="TierFilter.SeatLike"/>).
    /// </summary>
    public class SeatFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) { return elem != null && TierFilter.SeatLike(elem); }

        /// <summary>Only whole elements can be picked, never faces or edges.</summary>
        public bool AllowReference(Reference reference, XYZ position) { return false; }
    }
}
