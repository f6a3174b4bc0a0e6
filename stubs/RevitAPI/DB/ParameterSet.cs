// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The parameters of an element.</summary>
    public partial class ParameterSet : IEnumerable
    {
        readonly List<Parameter> items;

        internal ParameterSet(List<Parameter> items) { this.items = items; }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }
}
