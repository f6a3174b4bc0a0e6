// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>An image type placed in a view.</summary>
    public partial class ImageInstance : Element
    {
        internal ImageInstance() { categoryId = new ElementId(BuiltInCategory.OST_RasterImages); }

        public static ImageInstance Create(Document document, View view, ElementId imageTypeId, ImagePlacementOptions placementOptions)
        {
            if (view == null) throw new ArgumentNullException("view");
            ImageType t = document.GetElement(imageTypeId) as ImageType;
            if (t == null) throw new ArgumentException("The id is not an image type.", "imageTypeId");
            return document.AddElement(new ImageInstance { typeId = t.Id, ownerViewId = view.Id, name = t.Name });
        }
    }
}
