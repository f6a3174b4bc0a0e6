// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A floor type: its thickness is the sum of its layers.</summary>
    public partial class FloorType : HostObjAttributes
    {
        internal FloorType(string name, double thickness)
        {
            this.name = name;
            familyName = "Floor";
            categoryId = new ElementId(BuiltInCategory.OST_Floors);
            DefineParameter(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM, StorageType.Double, thickness, true);
            SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, thickness, ElementId.InvalidElementId));
        }

        internal override void ThicknessChanged() { SetValue(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM, Thickness); }
    }
}
