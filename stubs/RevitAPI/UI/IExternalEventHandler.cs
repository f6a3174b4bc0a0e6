// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }
}
