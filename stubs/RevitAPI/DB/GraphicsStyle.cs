// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>How a category's lines are drawn, as an element that geometry and lines point to.</summary>
    public partial class GraphicsStyle : Element
    {
        readonly Category category;

        internal GraphicsStyle(Category category, GraphicsStyleType styleType)
        {
            this.category = category;
            GraphicsStyleType = styleType;
            name = category.Name;
        }

        public Category GraphicsStyleCategory { get { return category; } }
        public GraphicsStyleType GraphicsStyleType { get; }
    }
}
