// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>How a view draws a category or an element instead of its usual look; each setter hands the settings back.</summary>
    public partial class OverrideGraphicSettings
    {
        internal Color projectionLineColor, cutLineColor, surfaceForegroundColor, surfaceBackgroundColor, cutForegroundColor;
        internal int projectionLineWeight = -1, cutLineWeight = -1, surfaceTransparency;
        internal ElementId surfaceForegroundPatternId = ElementId.InvalidElementId, surfaceBackgroundPatternId = ElementId.InvalidElementId, cutForegroundPatternId = ElementId.InvalidElementId;
        internal bool surfaceForegroundVisible = true, cutForegroundVisible = true;

        internal OverrideGraphicSettings Copy() { return (OverrideGraphicSettings)MemberwiseClone(); }

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { projectionLineColor = color; return this; }
        /// <summary>
        /// Any weight is stored here. Revit's setter throws unless the weight is a pen number from
        /// 1 to 16 or the invalid pen number.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { projectionLineWeight = weight; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { cutLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineWeight(int weight) { cutLineWeight = weight; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { surfaceForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { surfaceForegroundColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { surfaceForegroundVisible = visible; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId fillPatternId) { surfaceBackgroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) { surfaceBackgroundColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { cutForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { cutForegroundColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { cutForegroundVisible = visible; return this; }
        /// <summary>
        /// Any value is kept here. Revit's setter throws unless the transparency lies between 0 and
        /// 100.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { surfaceTransparency = transparency; return this; }
    }
}
