// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A symbol's geometry placed by a transform (a family instance's shape).</summary>
    public partial class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbolGeometry;

        internal GeometryInstance(GeometryElement symbolGeometry, Transform transform)
        {
            this.symbolGeometry = symbolGeometry; Transform = transform;
        }

        public Transform Transform { get; }

        /// <summary>The symbol's geometry in its own coordinates.</summary>
        public GeometryElement GetSymbolGeometry() => symbolGeometry;

        /// <summary>The symbol's geometry placed in the model.</summary>
        public GeometryElement GetInstanceGeometry() => symbolGeometry.Transformed(Transform);
    }
}
