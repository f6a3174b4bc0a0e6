// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>References in order.</summary>
    public partial class ReferenceArray : IEnumerable
    {
        private readonly List<Reference> items = new List<Reference>();

        public void Append(Reference item) => items.Add(item);
        public int Size => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
