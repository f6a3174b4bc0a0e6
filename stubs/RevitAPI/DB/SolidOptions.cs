// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>The material and graphics style a created solid's faces take.</summary>
    public partial class SolidOptions : IDisposable
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }

        internal ElementId MaterialId { get; }
        internal ElementId GraphicsStyleId { get; }

        public void Dispose() { }
    }
}
