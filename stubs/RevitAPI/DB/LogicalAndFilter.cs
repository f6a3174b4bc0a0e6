// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Elements that pass all of the filters.</summary>
    public partial class LogicalAndFilter : ElementFilter
    {
        readonly List<ElementFilter> filters;

        public LogicalAndFilter(IList<ElementFilter> filters) { this.filters = new List<ElementFilter>(filters); }
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { filters = new List<ElementFilter> { filter1, filter2 }; }

        internal override bool Passes(Element element) { return filters.TrueForAll(f => f.Passes(element)); }
    }
}
