// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Reference points in order.</summary>
    public partial class ReferencePointArray : IEnumerable
    {
        private readonly List<ReferencePoint> items = new List<ReferencePoint>();

        public void Append(ReferencePoint item) => items.Add(item);
        public int Size => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
