// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A view's background: a gradient of sky, horizon and ground colours.</summary>
    public partial class ViewDisplayBackground
    {
        ViewDisplayBackground() { }

        public static ViewDisplayBackground CreateGradient(Color skyColor, Color horizonColor, Color groundColor)
        {
            return new ViewDisplayBackground();
        }
    }
}
