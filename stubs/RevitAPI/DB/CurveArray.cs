// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Curves in order.</summary>
    public partial class CurveArray : IEnumerable
    {
        private readonly List<Curve> items = new List<Curve>();

        public void Append(Curve item) => items.Add(item);
        public int Size => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
