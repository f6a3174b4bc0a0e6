// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The edge loops of a face.</summary>
    public partial class EdgeArrayArray : IEnumerable
    {
        private readonly List<EdgeArray> items = new List<EdgeArray>();

        public void Append(EdgeArray item) => items.Add(item);
        public int Size => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
