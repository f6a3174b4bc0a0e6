// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Elements that pass any of the filters.</summary>
    public partial class LogicalOrFilter : ElementFilter
    {
        readonly List<ElementFilter> filters;

        public LogicalOrFilter(IList<ElementFilter> filters) { this.filters = new List<ElementFilter>(filters); }
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { filters = new List<ElementFilter> { filter1, filter2 }; }

        internal override bool Passes(Element element) { return filters.Exists(f => f.Passes(element)); }
    }
}
