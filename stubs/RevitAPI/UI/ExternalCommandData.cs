// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.UI
{
    public partial class ExternalCommandData
    {
        /// <summary>The host hands the running application to each command it runs.</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }
}
