// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.UI
{
    /// <summary>A button on a panel, made from its PushButtonData; the host shows and presses it.</summary>
    public partial class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name)
        {
            ItemText = data.Text; ToolTip = data.ToolTip; LongDescription = data.LongDescription;
            AssemblyName = data.AssemblyName; ClassName = data.ClassName;
            LargeImage = data.LargeImage; Image = data.Image;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }
}
