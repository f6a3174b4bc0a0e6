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

        /// <summary>Points along the loop, each curve's end left out as the next one starts there.</summary>
        internal List<XYZ> Points()
        {
            var pts = new List<XYZ>();
            foreach (Curve c in curves)
            {
                IList<XYZ> p = c.Tessellate();
                for (int i = 0; i < p.Count - 1; i++) pts.Add(p[i]);
            }
            if (IsOpen() && curves.Count > 0) pts.Add(curves[curves.Count - 1].GetEndPoint(1));
            return pts;
        }

        public bool IsOpen() => curves.Count == 0 || curves[0].GetEndPoint(0).DistanceTo(curves[curves.Count - 1].GetEndPoint(1)) > 1e-6;

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
