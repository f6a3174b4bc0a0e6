// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A section: its box's transform gives right (X), up (Y) and the view direction (Z).</summary>
    public partial class ViewSection : View
    {
        internal ViewSection() { }

        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            ViewFamilyType t = ViewFamilyType.Of(document, viewFamilyTypeId, ViewFamily.Section);
            if (sectionBox == null) throw new ArgumentNullException("sectionBox");
            Transform tr = sectionBox.Transform;
            ViewSection v = new ViewSection { viewType = ViewType.Section, typeId = t.Id, cropBox = Copy(sectionBox), cropBoxActive = true };
            v.Frame(tr.Origin, tr.BasisX, tr.BasisY, tr.BasisZ);
            document.AddElement(v);
            v.NameFree("Section");
            return v;
        }
    }
}
