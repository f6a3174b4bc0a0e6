// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A filled area drawn in one view, bounded by loops, with a line style for its edges.</summary>
    public partial class FilledRegion : Element
    {
        internal List<CurveLoop> boundaries = new List<CurveLoop>();
        internal ElementId lineStyleId = ElementId.InvalidElementId;

        internal FilledRegion() { categoryId = new ElementId(BuiltInCategory.OST_DetailComponents); }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            FilledRegionType t = document.GetElement(typeId) as FilledRegionType;
            if (t == null) throw new ArgumentException("The id is not a filled region type.", "typeId");
            if (!(document.GetElement(viewId) is View)) throw new ArgumentException("The id is not a view.", "viewId");
            if (boundaries == null || boundaries.Count == 0) throw new ArgumentException("A filled region needs a boundary.", "boundaries");
            return document.AddElement(new FilledRegion { typeId = typeId, ownerViewId = viewId, boundaries = new List<CurveLoop>(boundaries), name = t.Name });
        }

        public IList<CurveLoop> GetBoundaries() { return new List<CurveLoop>(boundaries); }
        public void SetLineStyleId(ElementId columnId) { lineStyleId = columnId; }

        internal override void CopiedFrom(Element original) { boundaries = new List<CurveLoop>(boundaries); }
    }
}
