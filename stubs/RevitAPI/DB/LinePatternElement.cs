// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A dash pattern for lines, as an element of the document.</summary>
    public partial class LinePatternElement : Element
    {
        internal LinePatternElement(string name) { this.name = name; }

        public static LinePatternElement GetLinePatternElementByName(Document document, string name)
        {
            return document.First<LinePatternElement>(l => l.name == name);
        }
    }
}
