// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.UI
{
    public partial class RibbonItem
    {
        protected RibbonItem(string name) { Name = name; }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }
}
