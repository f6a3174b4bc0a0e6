// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.UI
{
    public partial class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }

        public string Name { get; }
        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        /// <summary>Revit takes a WPF ImageSource; the stand-in keeps whatever image it is given.</summary>
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }
}
