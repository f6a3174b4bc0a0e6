// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A wall type: basic (layers) or curtain; its width is the sum of its layers.</summary>
    public partial class WallType : HostObjAttributes
    {
        internal WallType(string name, WallKind kind, double width)
        {
            this.name = name;
            Kind = kind;
            familyName = kind == WallKind.Curtain ? "Curtain Wall" : "Basic Wall";
            categoryId = new ElementId(BuiltInCategory.OST_Walls);
            DefineParameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, StorageType.Double, width, true);
            DefineParameter(BuiltInParameter.FUNCTION_PARAM, StorageType.Integer, 0);
            if (kind == WallKind.Basic)
                SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, width, ElementId.InvalidElementId));
        }

        public WallKind Kind { get; }
        public double Width { get { return DoubleOf(BuiltInParameter.WALL_ATTR_WIDTH_PARAM); } }

        internal override void ThicknessChanged() { SetValue(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, Thickness); }
    }
}
