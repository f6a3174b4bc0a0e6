// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Selects elements of a document by the conditions chained on it, in id order. The
    /// conditions are checked when the collector is read, against what the document holds then.
    /// A collector for a view holds the elements seen there: model elements, levels and grids, and
    /// those the view owns, less the categories hidden in it.
    /// </summary>
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document document;
        readonly List<Func<Element, bool>> tests = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            if (document == null) throw new ArgumentNullException("document");
            this.document = document;
        }

        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            View view = document.GetElement(viewId) as View;
            if (view == null) throw new ArgumentException("The id is not a view of this document.", "viewId");
            long v = viewId.Value;
            tests.Add(e => !(e is ElementType) && !(e is View) && e.Category != null
                && (e.ownerViewId.Value == v || (e.ownerViewId.Value == -1 && e.Category.CategoryType != CategoryType.Internal))
                && !view.HidesCategory(e.categoryId));
        }

        FilteredElementCollector Where(Func<Element, bool> test) { tests.Add(test); return this; }

        public FilteredElementCollector OfClass(Type type) { return Where(e => type.IsInstanceOfType(e)); }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { return OfCategoryId(new ElementId(category)); }
        public FilteredElementCollector OfCategoryId(ElementId categoryId)
        {
            long c = categoryId == null ? long.MinValue : categoryId.Value;
            return Where(e => e.categoryId != null && e.categoryId.Value == c);
        }
        public FilteredElementCollector WhereElementIsElementType() { return Where(e => e is ElementType); }
        public FilteredElementCollector WhereElementIsNotElementType() { return Where(e => !(e is ElementType)); }
        public FilteredElementCollector WherePasses(ElementFilter filter) { return Where(filter.Passes); }
        public FilteredElementCollector OwnedByView(ElementId viewId)
        {
            long v = viewId == null ? long.MinValue : viewId.Value;
            return Where(e => e.ownerViewId.Value == v);
        }

        public IList<Element> ToElements()
        {
            List<Element> list = new List<Element>();
            foreach (Element e in new List<Element>(document.elements.Values))
                if (tests.TrueForAll(t => t(e))) list.Add(e);
            return list;
        }

        public ICollection<ElementId> ToElementIds() { return new List<Element>(ToElements()).ConvertAll(e => e.Id); }

        public Element FirstElement()
        {
            IList<Element> all = ToElements();
            return all.Count > 0 ? all[0] : null;
        }

        public IEnumerator<Element> GetEnumerator() { return ToElements().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
