// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A plan of a level, looking down.</summary>
    public partial class ViewPlan : View
    {
        internal ViewPlan() { }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            ViewFamilyType t = ViewFamilyType.Of(document, viewFamilyTypeId, ViewFamily.FloorPlan, ViewFamily.CeilingPlan);
            Level l = document.GetElement(levelId) as Level;
            if (l == null) throw new ArgumentException("The id is not a level of this document.", "levelId");
            ViewPlan v = new ViewPlan { viewType = t.Makes, typeId = t.Id, genLevelId = l.Id, levelId = l.Id };
            v.Frame(new XYZ(0, 0, l.Elevation), XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
            document.AddElement(v);
            v.NameFree(l.Name);
            return v;
        }
    }
}
