// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>One layer of a compound structure: its width (feet), function and material.</summary>
    public partial class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width; Function = function; MaterialId = materialId ?? ElementId.InvalidElementId;
        }

        public double Width { get; internal set; }
        public MaterialFunctionAssignment Function { get; }
        public ElementId MaterialId { get; internal set; }
    }
}
