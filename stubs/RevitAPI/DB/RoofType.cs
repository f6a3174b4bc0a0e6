// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A roof type: its thickness is the sum of its layers.</summary>
    public partial class RoofType : HostObjAttributes
    {
        internal RoofType(string name, double thickness)
        {
            this.name = name;
            familyName = "Basic Roof";
            categoryId = new ElementId(BuiltInCategory.OST_Roofs);
            DefineParameter(BuiltInParameter.ROOF_ATTR_DEFAULT_THICKNESS_PARAM, StorageType.Double, thickness, true);
            SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, thickness, ElementId.InvalidElementId));
        }

        internal override void ThicknessChanged() { SetValue(BuiltInParameter.ROOF_ATTR_DEFAULT_THICKNESS_PARAM, Thickness); }
    }
}
