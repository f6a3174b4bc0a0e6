// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Lists of references (profiles).</summary>
    public partial class ReferenceArrayArray : IEnumerable
    {
        private readonly List<ReferenceArray> items = new List<ReferenceArray>();

        public void Append(ReferenceArray item) => items.Add(item);
        public int Size => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
