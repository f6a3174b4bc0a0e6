// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>How a filled region is filled: its patterns, colour and masking.</summary>
    public partial class FilledRegionType : ElementType
    {
        internal ElementId foregroundPatternId = ElementId.InvalidElementId, backgroundPatternId = ElementId.InvalidElementId;
        internal Color foregroundPatternColor = new Color(0, 0, 0);
        internal bool isMasking;

        internal FilledRegionType(string name) { this.name = name; familyName = "Filled region"; categoryId = new ElementId(BuiltInCategory.OST_DetailComponents); }

        public ElementId ForegroundPatternId { get { return foregroundPatternId; } set { foregroundPatternId = value ?? ElementId.InvalidElementId; } }
        public ElementId BackgroundPatternId { get { return backgroundPatternId; } set { backgroundPatternId = value ?? ElementId.InvalidElementId; } }
        public Color ForegroundPatternColor { get { return foregroundPatternColor; } set { foregroundPatternColor = value; } }
        public bool IsMasking { get { return isMasking; } set { isMasking = value; } }
    }
}
