// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Curves joined end to start, in order.</summary>
    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();

        public void Append(Curve curve) => curves.Add(curve);

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform)
        {
            var r = new CurveLoop();
            foreach (Curve c in loop.curves) r.curves.Add(c.CreateTransformed(transform));
            return r;
        }

        /// <summary>Whether the last curve ends away from the first one's start (further than Revit's vertex tolerance).</summary>
        internal bool IsOpen() => curves.Count == 0 || curves[0].GetEndPoint(0).DistanceTo(curves[curves.Count - 1].GetEndPoint(1)) > 0.0005;

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
