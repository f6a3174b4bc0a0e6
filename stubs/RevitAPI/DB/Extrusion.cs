// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A family extrusion: profile loops pushed along their plane's normal (solid or void as the factory marks it).</summary>
    public partial class Extrusion : GenericForm
    {
        internal Extrusion(bool isSolid, CurveArrArray profile, XYZ normal, double depth)
        {
            var loops = new List<CurveLoop>();
            foreach (CurveArray ca in profile)
            {
                var l = new CurveLoop();
                foreach (Curve c in ca) l.Append(c);
                loops.Add(l);
            }
            Shape = GeometryCreationUtilities.CreateExtrusionGeometry(loops, depth < 0 ? normal.Negate() : normal, System.Math.Abs(depth));
        }
    }
}
