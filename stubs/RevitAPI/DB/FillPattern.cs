// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A hatch: a solid fill, or lines, for drafting or model surfaces.</summary>
    public partial class FillPattern
    {
        internal FillPattern(string name, FillPatternTarget target, bool solid) { Name = name; Target = target; IsSolidFill = solid; }

        internal string Name { get; }
        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
    }
}
