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

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
