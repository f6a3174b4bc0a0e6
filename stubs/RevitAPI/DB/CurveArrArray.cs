// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Lists of curves (profiles).</summary>
    public partial class CurveArrArray : IEnumerable
    {
        private readonly List<CurveArray> items = new List<CurveArray>();

        public void Append(CurveArray item) => items.Add(item);
        public int Size => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
