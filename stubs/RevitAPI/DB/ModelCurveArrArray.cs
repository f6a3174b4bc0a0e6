// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ModelCurveArrArray : IEnumerable
    {
        readonly List<ModelCurveArray> items = new List<ModelCurveArray>();

        public void Append(ModelCurveArray item) { items.Add(item); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }
}
