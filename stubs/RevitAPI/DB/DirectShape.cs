// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>An element holding geometry it was given (solids, meshes, curves).</summary>
    public partial class DirectShape : Element
    {
        public string ApplicationId { get; set; }
        public string ApplicationDataId { get; set; }

        /// <summary>A new, empty shape of a model category, added to the document.</summary>
        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (!IsValidCategoryId(categoryId, document)) throw new ArgumentException("The category is not valid for a DirectShape.", "categoryId");
            return document.AddElement(new DirectShape { categoryId = categoryId });
        }

        /// <summary>Top-level model categories take direct shapes.</summary>
        public static bool IsValidCategoryId(ElementId categoryId, Document document)
        {
            Category c = document == null ? null : document.Settings.Categories.Find(categoryId);
            return c != null && c.Parent == null && c.CategoryType == CategoryType.Model;
        }

        /// <summary>Replaces the element's geometry.</summary>
        public void SetShape(IList<GeometryObject> shape)
        {
            if (shape == null) throw new ArgumentNullException("shape");
            var list = new List<GeometryObject>();
            foreach (GeometryObject o in shape)
            {
                if (o == null) throw new ArgumentException("The shape holds a null geometry object.", "shape");
                Geo.Own(o, this);
                list.Add(o);
            }
            this.shape = list;
        }
    }
}
