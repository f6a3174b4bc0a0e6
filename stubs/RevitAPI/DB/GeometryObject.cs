// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>Any piece of geometry.</summary>
    public partial class GeometryObject
    {
        private ElementId graphicsStyleId;

        public ElementId GraphicsStyleId { get => graphicsStyleId ?? ElementId.InvalidElementId; internal set => graphicsStyleId = value; }

        /// <summary>The element the object belongs to, where it was given to one.</summary>
        internal Element Owner { get; set; }
    }
}
