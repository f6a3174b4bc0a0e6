// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A category of a document (a built-in one, or a subcategory the add-in made).</summary>
    public partial class Category
    {
        internal readonly Document document;
        readonly ElementId id;
        readonly string name;
        readonly Category parent;
        internal List<Category> subcategories = new List<Category>();
        internal Color lineColor;
        internal int lineWeight = 1;
        internal ElementId linePatternId = ElementId.InvalidElementId;
        internal ElementId materialId = ElementId.InvalidElementId;
        internal ElementId projectionStyleId = ElementId.InvalidElementId;
        internal ElementId cutStyleId = ElementId.InvalidElementId;

        internal Category(Document document, ElementId id, string name, Category parent)
        {
            this.document = document; this.id = id; this.name = name; this.parent = parent;
        }

        public ElementId Id { get { return id; } }
        public string Name { get { return name; } }
        public Category Parent { get { return parent; } }
        public CategoryNameMap SubCategories { get { return new CategoryNameMap(subcategories); } }

        public BuiltInCategory BuiltInCategory
        {
            get
            {
                Category top = parent ?? this;
                return System.Enum.IsDefined(typeof(BuiltInCategory), (int)top.id.Value) ? (BuiltInCategory)(int)top.id.Value : BuiltInCategory.INVALID;
            }
        }

        public CategoryType CategoryType
        {
            get
            {
                // Only the categories listed here are sorted out. Every other category reports
                // Model, including Revit annotation categories that are not named.
                switch (BuiltInCategory)
                {
                    case BuiltInCategory.OST_Dimensions: case BuiltInCategory.OST_TextNotes: case BuiltInCategory.OST_SpotElevations:
                    case BuiltInCategory.OST_DetailComponents: case BuiltInCategory.OST_TitleBlocks: case BuiltInCategory.OST_Viewers:
                    case BuiltInCategory.OST_Cameras: case BuiltInCategory.OST_Sections: case BuiltInCategory.OST_Elev:
                    case BuiltInCategory.OST_Grids: case BuiltInCategory.OST_Levels: case BuiltInCategory.OST_Viewports:
                    case BuiltInCategory.OST_Views: case BuiltInCategory.OST_Sheets:
                        return CategoryType.Annotation;
                    case BuiltInCategory.OST_Materials: case BuiltInCategory.OST_SectionBox: case BuiltInCategory.OST_RvtLinks:
                        return CategoryType.Internal;
                    default:
                        return CategoryType.Model;
                }
            }
        }

        public Color LineColor { get { return lineColor; } set { lineColor = value; } }

        public Material Material { get { return document.GetElement(materialId) as Material; } }

        /// <summary>
        /// Revit keeps projection and cut line weights and patterns separate. This stub ignores
        /// graphicsStyleType in both setters, so one value serves both styles and the last call
        /// wins.
        /// </summary>
        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) { this.lineWeight = lineWeight; }
        public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType) { this.linePatternId = linePatternId; }

        /// <summary>The category's projection or cut style (an element made the first time it is asked for).</summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
        {
            ElementId sid = graphicsStyleType == GraphicsStyleType.Cut ? cutStyleId : projectionStyleId;
            GraphicsStyle gs = document.GetElement(sid) as GraphicsStyle;
            if (gs != null) return gs;
            gs = document.AddElement(new GraphicsStyle(this, graphicsStyleType));
            if (graphicsStyleType == GraphicsStyleType.Cut) cutStyleId = gs.Id; else projectionStyleId = gs.Id;
            return gs;
        }
    }
}
