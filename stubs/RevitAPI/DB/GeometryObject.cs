// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>Any piece of geometry.</summary>
    public partial class GeometryObject
    {
        public ElementId GraphicsStyleId { get; internal set; }
    }
}
