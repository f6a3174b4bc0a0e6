// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A project position: offsets and the angle to true north.</summary>
    public partial class ProjectPosition
    {
        public ProjectPosition(double ew, double ns, double elevation, double angle)
        {
            EastWest = ew; NorthSouth = ns; Elevation = elevation; Angle = angle;
        }

        public double EastWest { get; }
        public double NorthSouth { get; }
        public double Elevation { get; }
        public double Angle { get; }
    }
}
