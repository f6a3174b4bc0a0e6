// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A view: its kind, its frame (origin, right, up and towards the viewer), its level for a
    /// plan, scale, crop box, hidden categories and graphic overrides. Nothing is drawn.
    /// </summary>
    public partial class View : Element
    {
        internal ViewType viewType;
        internal ElementId genLevelId = ElementId.InvalidElementId;
        internal ElementId sketchPlaneId = ElementId.InvalidElementId;
        internal int scale = 100;
        internal XYZ origin = XYZ.Zero, right = XYZ.BasisX, up = XYZ.BasisY, toward = XYZ.BasisZ;
        internal BoundingBoxXYZ cropBox;
        internal bool cropBoxActive;
        internal DisplayStyle displayStyle = DisplayStyle.Wireframe;
        internal ViewDisplayBackground background;
        internal List<long> hiddenCategories = new List<long>();
        internal Dictionary<long, OverrideGraphicSettings> categoryOverrides = new Dictionary<long, OverrideGraphicSettings>();
        internal Dictionary<long, OverrideGraphicSettings> elementOverrides = new Dictionary<long, OverrideGraphicSettings>();

        internal View()
        {
            categoryId = new ElementId(BuiltInCategory.OST_Views);
            DefineParameter(BuiltInParameter.VIEW_DETAIL_LEVEL, StorageType.Integer, (int)ViewDetailLevel.Coarse);
        }

        /// <summary>Names a new view after the first free "stem", "stem 1", "stem 2", ...</summary>
        internal void NameFree(string stem)
        {
            string n = stem;
            for (int i = 1; document.First<View>(v => v != this && v.name == n) != null; i++) n = stem + " " + i;
            name = n;
        }

        /// <summary>View names are unique in a document.</summary>
        public override string Name
        {
            get { return name; }
            set
            {
                if (string.IsNullOrEmpty(value)) throw new ArgumentException("A view needs a name.");
                if (document != null && document.First<View>(v => v != this && v.name == value) != null)
                    throw new ArgumentException("The name is already in use: " + value);
                name = value;
            }
        }

        public ViewType ViewType { get { return viewType; } }
        /// <summary>
        /// Always false in this stub, unlike Revit, where IsTemplate is true for a view template.
        /// </summary>
        public bool IsTemplate { get { return false; } }
        public Level GenLevel { get { return document == null ? null : document.GetElement(genLevelId) as Level; } }
        public int Scale { get { return scale; } set { if (value < 1) throw new ArgumentOutOfRangeException("value"); scale = value; } }
        public XYZ Origin { get { return origin; } }
        public XYZ RightDirection { get { return right; } }
        public XYZ UpDirection { get { return up; } }
        public XYZ ViewDirection { get { return toward; } }
        public bool CropBoxActive { get { return cropBoxActive; } }
        public BoundingBoxXYZ CropBox { get { return Copy(cropBox); } }
        public ViewDetailLevel DetailLevel { get { return (ViewDetailLevel)IntOf(BuiltInParameter.VIEW_DETAIL_LEVEL); } set { SetValue(BuiltInParameter.VIEW_DETAIL_LEVEL, (int)value); } }
        public DisplayStyle DisplayStyle { get { return displayStyle; } set { displayStyle = value; } }

        public SketchPlane SketchPlane
        {
            get { return document == null ? null : document.GetElement(sketchPlaneId) as SketchPlane; }
            set { sketchPlaneId = value == null ? ElementId.InvalidElementId : value.Id; }
        }

        internal static BoundingBoxXYZ Copy(BoundingBoxXYZ b)
        {
            if (b == null) return null;
            Transform t = b.Transform;
            Transform c = Transform.Identity;
            c.Origin = t.Origin; c.BasisX = t.BasisX; c.BasisY = t.BasisY; c.BasisZ = t.BasisZ;
            return new BoundingBoxXYZ { Min = b.Min, Max = b.Max, Transform = c };
        }

        internal bool HidesCategory(ElementId categoryId)
        {
            if (categoryId == null) return false;
            if (hiddenCategories.Contains(categoryId.Value)) return true;
            Category c = document.Settings.Categories.Find(categoryId);
            return c != null && c.Parent != null && hiddenCategories.Contains(c.Parent.Id.Value);
        }

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (categoryId == null || document.Settings.Categories.Find(categoryId) == null) throw new ArgumentException("The id is not a category.", "categoryId");
            hiddenCategories.Remove(categoryId.Value);
            if (hide) hiddenCategories.Add(categoryId.Value);
        }

        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (categoryId == null || document.Settings.Categories.Find(categoryId) == null) throw new ArgumentException("The id is not a category.", "categoryId");
            categoryOverrides[categoryId.Value] = overrideGraphicSettings.Copy();
        }

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (document.GetElement(elementId) == null) throw new ArgumentException("The id is not an element of this document.", "elementId");
            elementOverrides[elementId.Value] = overrideGraphicSettings.Copy();
        }

        public void SetBackground(ViewDisplayBackground background) { this.background = background; }

        /// <summary>A copy of the view (its settings, not the elements it owns).</summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            View v = (View)CopyInto(document);
            v.NameFree(name + " Copy");
            return v.Id;
        }

        internal override void CopiedFrom(Element original)
        {
            hiddenCategories = new List<long>(hiddenCategories);
            categoryOverrides = new Dictionary<long, OverrideGraphicSettings>(categoryOverrides);
            elementOverrides = new Dictionary<long, OverrideGraphicSettings>(elementOverrides);
        }

        internal void Frame(XYZ origin, XYZ right, XYZ up, XYZ toward)
        {
            this.origin = origin; this.right = right; this.up = up; this.toward = toward;
        }
    }
}
