// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>The material of what an export hands over next.</summary>
    public partial class MaterialNode
    {
        internal MaterialNode(ElementId materialId, Color color, double transparency)
        {
            MaterialId = materialId; Color = color; Transparency = transparency;
        }

        public ElementId MaterialId { get; }
        public Color Color { get; }
        /// <summary>0 opaque to 1 clear.</summary>
        public double Transparency { get; }
    }
}
