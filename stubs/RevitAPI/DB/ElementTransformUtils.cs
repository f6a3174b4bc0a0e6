// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Moves, turns and copies elements: their location and the shape they store.</summary>
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            MoveElements(document, new List<ElementId> { elementToMove }, translation);
        }

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            Apply(document, elementsToMove, Transform.CreateTranslation(translation));
        }

        /// <summary>A copy of the element (and what it owns is not copied), moved by the translation.</summary>
        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation)
        {
            Element e = document.GetElement(elementToCopy);
            if (e == null) throw new ArgumentException("The id is not an element of this document.", "elementToCopy");
            Element c = e.CopyInto(document);
            c.Move(Transform.CreateTranslation(translation));
            return new List<ElementId> { c.Id };
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            RotateElements(document, new List<ElementId> { elementToRotate }, axis, angle);
        }

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            if (axis == null) throw new ArgumentNullException("axis");
            Apply(document, elementsToRotate, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        }

        static void Apply(Document document, ICollection<ElementId> ids, Transform t)
        {
            foreach (ElementId id in ids)
            {
                Element e = document.GetElement(id);
                if (e == null) throw new ArgumentException("The id is not an element of this document.", "elementsToMove");
                e.Move(t);
            }
        }
    }
}
