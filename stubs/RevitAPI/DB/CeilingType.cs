// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A ceiling type: its thickness is the sum of its layers.</summary>
    public partial class CeilingType : HostObjAttributes
    {
        internal CeilingType(string name, double thickness)
        {
            this.name = name;
            familyName = "Compound Ceiling";
            categoryId = new ElementId(BuiltInCategory.OST_Ceilings);
            SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, thickness, ElementId.InvalidElementId));
        }
    }
}
