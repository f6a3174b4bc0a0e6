// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A fill pattern as an element of the document.</summary>
    public partial class FillPatternElement : Element
    {
        internal FillPattern pattern;

        internal FillPatternElement(FillPattern pattern) { this.pattern = pattern; name = pattern.Name; }

        public FillPattern GetFillPattern() { return pattern; }

        public static FillPatternElement GetFillPatternElementByName(Document doc, FillPatternTarget target, string name)
        {
            return doc.First<FillPatternElement>(f => f.name == name && f.pattern.Target == target);
        }
    }
}
