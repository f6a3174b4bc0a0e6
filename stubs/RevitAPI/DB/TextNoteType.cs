// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A text style: its size, font, weight and colour are parameters.</summary>
    public partial class TextNoteType : ElementType
    {
        internal TextNoteType(string name, double size)
        {
            this.name = name;
            familyName = "Text";
            categoryId = new ElementId(BuiltInCategory.OST_TextNotes);
            DefineParameter(BuiltInParameter.TEXT_SIZE, StorageType.Double, size);
            DefineParameter(BuiltInParameter.TEXT_FONT, StorageType.String, "Arial");
            DefineParameter(BuiltInParameter.TEXT_STYLE_BOLD, StorageType.Integer, 0);
            DefineParameter(BuiltInParameter.TEXT_STYLE_ITALIC, StorageType.Integer, 0);
            DefineParameter(BuiltInParameter.TEXT_BACKGROUND, StorageType.Integer, 1);
            DefineParameter(BuiltInParameter.LINE_COLOR, StorageType.Integer, 0);
            DefineParameter(BuiltInParameter.LEADER_OFFSET_SHEET, StorageType.Double, 0.0);
        }
    }
}
