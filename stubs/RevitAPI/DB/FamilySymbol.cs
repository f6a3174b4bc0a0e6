// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A type of a family; it must be active before instances are placed.</summary>
    public partial class FamilySymbol : ElementType
    {
        internal ElementId familyId;
        internal bool active;

        internal FamilySymbol(Family family, string name)
        {
            familyId = family.Id;
            this.name = name;
            categoryId = family.familyCategoryId;
        }

        /// <summary>A symbol of a system family (no family element), named by its family name.</summary>
        internal FamilySymbol(string familyName, string name, BuiltInCategory category)
        {
            familyId = ElementId.InvalidElementId;
            this.familyName = familyName;
            this.name = name;
            categoryId = new ElementId(category);
        }

        public Family Family { get { return document == null ? null : document.GetElement(familyId) as Family; } }
        public override string FamilyName { get { Family f = Family; return f == null ? familyName : f.Name; } }
        public bool IsActive { get { return active; } }
        public void Activate() { active = true; }

        internal override bool DependsOn(long elementId) { return familyId.Value == elementId; }
    }
}
