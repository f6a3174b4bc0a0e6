// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A mullion profile: its widths either side of the grid line and its depth.</summary>
    public partial class MullionType : FamilySymbol
    {
        internal MullionType(string familyName, string name, double width, double depth) : base(familyName, name, BuiltInCategory.OST_CurtainWallMullions)
        {
            DefineParameter(BuiltInParameter.RECT_MULLION_WIDTH1, StorageType.Double, width / 2);
            DefineParameter(BuiltInParameter.RECT_MULLION_WIDTH2, StorageType.Double, width / 2);
            DefineParameter(BuiltInParameter.RECT_MULLION_THICK, StorageType.Double, depth);
        }
    }
}
