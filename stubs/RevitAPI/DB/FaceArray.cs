// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The faces of a solid.</summary>
    public partial class FaceArray : IEnumerable
    {
        private readonly List<Face> items = new List<Face>();

        public void Append(Face item) => items.Add(item);
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public Face get_Item(int index) => items[index];

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
