// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>Elements of one category.</summary>
    public partial class ElementCategoryFilter : ElementFilter
    {
        readonly long category;

        public ElementCategoryFilter(BuiltInCategory category) { this.category = (long)category; }
        public ElementCategoryFilter(ElementId categoryId) { category = categoryId.Value; }

        internal override bool Passes(Element element) { return element != null && element.categoryId != null && element.categoryId.Value == category; }
    }
}
