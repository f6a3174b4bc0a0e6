// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The categories of a document: the built-in ones (named after their enum names without
    /// "OST_"), made with the document, and the subcategories the add-in makes.
    /// </summary>
    public partial class Categories
    {
        readonly Document document;

        internal Categories(Document document) { this.document = document; }

        // Revit offers both the indexer and get_Item; the indexer takes another name here so both can be.
        [System.Runtime.CompilerServices.IndexerName("ItemOf")]
        public Category this[BuiltInCategory categoryId] { get { return get_Item(categoryId); } }
        public Category get_Item(BuiltInCategory categoryId) { return Find(new ElementId(categoryId)); }


        /// <summary>The category with this id: a built-in one or a subcategory.</summary>
        internal Category Find(ElementId id)
        {
            if (id == null) return null;
            Category c;
            if (document.categories.TryGetValue(id.Value, out c)) return c;
            if (id.Value >= 0 || id.Value < int.MinValue || id.Value == -1 || !Enum.IsDefined(typeof(BuiltInCategory), (int)id.Value)) return null;
            string n = ((BuiltInCategory)(int)id.Value).ToString();
            n = n.StartsWith("OST_") ? n.Substring(4) : n;
            // The two names the add-in compares with are spelled as Revit shows them.
            if (n == "GenericModel") n = "Generic Models";
            else if (n == "StructuralFoundation") n = "Structural Foundations";
            c = new Category(document, id, n, null);
            document.categories[id.Value] = c;
            return c;
        }

        public Category NewSubcategory(Category parentCategory, string name)
        {
            if (parentCategory == null || string.IsNullOrEmpty(name)) throw new ArgumentException("A parent and a name are needed.");
            if (parentCategory.subcategories.Exists(s => s.Name == name)) throw new ArgumentException("The subcategory already exists: " + name);
            // A subcategory takes an element id of its own, as a category element would.
            Category sub = new Category(document, new ElementId(document.NextId()), name, parentCategory);
            document.categories[sub.Id.Value] = sub;
            parentCategory.subcategories.Add(sub);
            return sub;
        }

        /// <summary>Makes every built-in category (a new document calls it).</summary>
        internal void MakeBuiltIn()
        {
            foreach (BuiltInCategory b in Enum.GetValues(typeof(BuiltInCategory)))
                if (b != BuiltInCategory.INVALID) Find(new ElementId(b));
        }
    }
}
