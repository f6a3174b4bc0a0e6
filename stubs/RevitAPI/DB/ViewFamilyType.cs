// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A type of view (plan, section, 3D, drafting, ...).</summary>
    public partial class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(string name, ViewFamily viewFamily)
        {
            this.name = name;
            ViewFamily = viewFamily;
            // The family name is the enum member's name, such as ThreeDimensional or FloorPlan,
            // unlike Revit, which gives display names such as 3D View.
            familyName = viewFamily.ToString();
        }

        public ViewFamily ViewFamily { get; }

        /// <summary>The kind of view this type makes.</summary>
        internal ViewType Makes
        {
            get
            {
                switch (ViewFamily)
                {
                    case ViewFamily.CeilingPlan: return ViewType.CeilingPlan;
                    case ViewFamily.Elevation: return ViewType.Elevation;
                    case ViewFamily.Section: return ViewType.Section;
                    case ViewFamily.Drafting: return ViewType.DraftingView;
                    case ViewFamily.ThreeDimensional: return ViewType.ThreeD;
                    case ViewFamily.Sheet: return ViewType.DrawingSheet;
                    default: return ViewType.FloorPlan;
                }
            }
        }

        internal static ViewFamilyType Of(Document document, ElementId id, params ViewFamily[] families)
        {
            ViewFamilyType t = document == null ? null : document.GetElement(id) as ViewFamilyType;
            if (t == null || System.Array.IndexOf(families, t.ViewFamily) < 0)
                throw new System.ArgumentException("The id is not a view type of the right kind.", "viewFamilyTypeId");
            return t;
        }
    }
}
