// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Text placed at a point of a view, in a text style.</summary>
    public partial class TextNote : Element
    {
        internal string text = "";
        internal XYZ coord;

        internal TextNote() { categoryId = new ElementId(BuiltInCategory.OST_TextNotes); }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            if (!(document.GetElement(viewId) is View)) throw new ArgumentException("The id is not a view.", "viewId");
            if (!(document.GetElement(typeId) is TextNoteType)) throw new ArgumentException("The id is not a text type.", "typeId");
            if (position == null) throw new ArgumentNullException("position");
            return document.AddElement(new TextNote { ownerViewId = viewId, typeId = typeId, coord = position, text = text ?? "", name = text ?? "" });
        }
    }
}
