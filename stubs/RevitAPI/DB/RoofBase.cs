// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A roof.</summary>
    public partial class RoofBase : HostObject
    {
        internal RoofBase() { categoryId = new ElementId(BuiltInCategory.OST_Roofs); }

        public RoofType RoofType { get { return document == null ? null : document.GetElement(typeId) as RoofType; } }
    }
}
