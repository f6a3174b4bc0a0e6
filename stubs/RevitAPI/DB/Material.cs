// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A material: its colour, transparency and fill patterns.</summary>
    public partial class Material : Element
    {
        internal Color color = new Color(127, 127, 127);
        internal int transparency;
        internal ElementId surfaceForegroundPatternId = ElementId.InvalidElementId, surfaceBackgroundPatternId = ElementId.InvalidElementId, cutForegroundPatternId = ElementId.InvalidElementId;
        internal Color surfaceForegroundPatternColor = new Color(0, 0, 0), cutForegroundPatternColor = new Color(0, 0, 0);

        internal Material() { categoryId = new ElementId(BuiltInCategory.OST_Materials); }

        /// <summary>A new material; names are unique among materials.</summary>
        public static ElementId Create(Document document, string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A material needs a name.", "name");
            if (document.First<Material>(m => m.name == name) != null) throw new ArgumentException("The name is already in use: " + name, "name");
            return document.AddElement(new Material { name = name }).Id;
        }

        public Color Color { get { return color; } set { color = value; } }

        /// <summary>0 (opaque) to 100.</summary>
        public int Transparency
        {
            get { return transparency; }
            set { if (value < 0 || value > 100) throw new ArgumentOutOfRangeException("value"); transparency = value; }
        }

        /// <summary>
        /// These pattern ids and colours can only be read in this stub, while Revit's Material also
        /// lets them be set.
        /// </summary>
        public ElementId SurfaceForegroundPatternId { get { return surfaceForegroundPatternId; } }
        public Color SurfaceForegroundPatternColor { get { return surfaceForegroundPatternColor; } }
        public ElementId SurfaceBackgroundPatternId { get { return surfaceBackgroundPatternId; } }
        public ElementId CutForegroundPatternId { get { return cutForegroundPatternId; } }
        public Color CutForegroundPatternColor { get { return cutForegroundPatternColor; } }
    }
}
