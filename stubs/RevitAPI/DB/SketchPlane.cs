// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A plane that model curves and extrusions are drawn on.</summary>
    public partial class SketchPlane : Element
    {
        internal Plane plane;

        internal SketchPlane() { }

        public static SketchPlane Create(Document document, Plane plane)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (plane == null) throw new ArgumentNullException("plane");
            return document.AddElement(new SketchPlane { plane = plane });
        }
    }
}
