// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>Where on earth the project is: latitude and longitude in radians.</summary>
    public partial class SiteLocation : Element
    {
        internal SiteLocation() { name = "Site"; }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string PlaceName { get; set; } = "";
    }
}
