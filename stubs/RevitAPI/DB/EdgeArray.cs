// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The edges of one loop, in order.</summary>
    public partial class EdgeArray : IEnumerable
    {
        private readonly List<Edge> items = new List<Edge>();

        public void Append(Edge item) => items.Add(item);
        public int Size => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
