// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Subcategories by name.</summary>
    public partial class CategoryNameMap : IEnumerable<Category>
    {
        readonly List<Category> items;

        internal CategoryNameMap(List<Category> items) { this.items = new List<Category>(items); }

        public bool Contains(string key) { return items.Exists(c => c.Name == key); }
        public Category this[string key] { get { return items.Find(c => c.Name == key); } }

        public IEnumerator<Category> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
