// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>What a TessellatedShapeBuilder made.</summary>
    public partial class TessellatedShapeBuilderResult
    {
        private readonly List<GeometryObject> objects;

        internal TessellatedShapeBuilderResult(List<GeometryObject> objects) { this.objects = objects; }

        public IList<GeometryObject> GetGeometricalObjects() => objects;
    }
}
