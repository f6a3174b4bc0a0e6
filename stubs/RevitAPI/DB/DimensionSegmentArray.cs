// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class DimensionSegmentArray : IEnumerable
    {
        readonly List<DimensionSegment> items = new List<DimensionSegment>();

        internal void Append(DimensionSegment item) { items.Add(item); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }
}
