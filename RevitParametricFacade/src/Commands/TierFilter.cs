using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// Selection filter for the tiers a seat is arrayed on (stairs, stepped floors, generic models,
    /// in-place tiers...): any model element except the seat itself and other seat-like elements.
    /// </summary>
    public class TierFilter : ISelectionFilter
    {
        // Words in a family, type or element name that mark a seat.
        static readonly string[] SeatWords = { "chair", "seat", "sofa", "bench", "stool", "armchair", "couch", "كرسي", "مقعد" };

        private readonly Element seat;

        public TierFilter(Element seat) { this.seat = seat; }

        /// <summary>
        /// A seat: a family instance on the Furniture or Furniture Systems category, or one whose
        /// family, type or own name says chair, seat, sofa, bench or stool.
        /// </summary>
        public static bool SeatLike(Element e)
        {
            FamilyInstance fi = e as FamilyInstance;
            if (fi == null || e.Category == null) return false;
            if (RevitCompat.Same(e.Category.Id, new ElementId(BuiltInCategory.OST_Furniture))
                || RevitCompat.Same(e.Category.Id, new ElementId(BuiltInCategory.OST_FurnitureSystems))) return true;
            string n = e.Name ?? "";
            try { if (fi.Symbol != null) n += " " + fi.Symbol.FamilyName + " " + fi.Symbol.Name; } catch { }
            n = n.ToLowerInvariant();
            foreach (string w in SeatWords) if (n.Contains(w)) return true;
            return false;
        }

        public bool AllowElement(Element elem)
        {
            // Types, elements without a category and drawn lines are never tiers.
            if (elem == null || elem is ElementType || elem.Category == null || elem is CurveElement) return false;
            if (seat != null && RevitCompat.Same(elem.Id, seat.Id)) return false;
            return !SeatLike(elem);
        }

        /// <summary>Only whole elements can be picked, never faces or edges.</summary>
        public bool AllowReference(Reference reference, XYZ position) { return false; }
    }
}
