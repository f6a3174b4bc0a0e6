// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>How a room's boundary is measured; Finish (the default, as in Revit) is the walls' faces inside the room, Center their location lines.</summary>
    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
    }
}
