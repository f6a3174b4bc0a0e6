// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ModelCurveArray : IEnumerable
    {
        readonly List<ModelCurve> items = new List<ModelCurve>();

        public void Append(ModelCurve item) { items.Add(item); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }
}
