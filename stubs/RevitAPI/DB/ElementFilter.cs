// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A test an element passes or not (collectors and updater triggers use them).</summary>
    public abstract partial class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }
}
