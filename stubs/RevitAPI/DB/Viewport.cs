// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A view placed on a sheet at a point.</summary>
    public partial class Viewport : Element
    {
        internal ElementId sheetId, viewId;
        internal XYZ center;

        internal Viewport() { categoryId = new ElementId(BuiltInCategory.OST_Viewports); }

        public ElementId SheetId { get { return sheetId; } }
        public ElementId ViewId { get { return viewId; } }
        public XYZ GetBoxCenter() { return center; }

        /// <summary>A view goes on one sheet only, and a sheet is not placed on a sheet.</summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            return document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View && !(document.GetElement(viewId) is ViewSheet)
                && document.First<Viewport>(p => p.viewId.Value == viewId.Value) == null;
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new ArgumentException("The view cannot be placed on this sheet.");
            return document.AddElement(new Viewport { sheetId = viewSheetId, viewId = viewId, center = point, ownerViewId = viewSheetId });
        }

        internal override bool DependsOn(long elementId) { return base.DependsOn(elementId) || viewId.Value == elementId; }
    }
}
