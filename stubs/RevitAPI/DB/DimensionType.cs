// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A dimension style.</summary>
    public partial class DimensionType : ElementType
    {
        internal DimensionType(string name, DimensionStyleType styleType)
        {
            this.name = name;
            StyleType = styleType;
            familyName = styleType == DimensionStyleType.Linear ? "Linear Dimension Style" : "Spot Elevations";
            categoryId = new ElementId(BuiltInCategory.OST_Dimensions);
        }

        public DimensionStyleType StyleType { get; }
    }
}
