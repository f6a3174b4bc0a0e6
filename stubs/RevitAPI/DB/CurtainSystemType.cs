// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A curtain system type: its grid layouts and spacings and the mullions it puts on them.</summary>
    public partial class CurtainSystemType : ElementType
    {
        internal CurtainSystemType(string name)
        {
            this.name = name;
            familyName = "Curtain System";
            categoryId = new ElementId(BuiltInCategory.OST_CurtaSystem);
            foreach (BuiltInParameter p in new[] { BuiltInParameter.SPACING_LAYOUT_1, BuiltInParameter.SPACING_LAYOUT_2 })
                DefineParameter(p, StorageType.Integer, 0);
            foreach (BuiltInParameter p in new[] { BuiltInParameter.SPACING_LENGTH_1, BuiltInParameter.SPACING_LENGTH_2 })
                DefineParameter(p, StorageType.Double, 5.0);
            foreach (BuiltInParameter p in new[] { BuiltInParameter.AUTO_MULLION_INTERIOR_GRID1, BuiltInParameter.AUTO_MULLION_INTERIOR_GRID2,
                BuiltInParameter.AUTO_MULLION_BORDER1_GRID1, BuiltInParameter.AUTO_MULLION_BORDER2_GRID1,
                BuiltInParameter.AUTO_MULLION_BORDER1_GRID2, BuiltInParameter.AUTO_MULLION_BORDER2_GRID2 })
                DefineParameter(p, StorageType.ElementId, ElementId.InvalidElementId);
        }
    }
}
