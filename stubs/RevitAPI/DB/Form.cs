// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A mass form made from profiles of curve references.</summary>
    public partial class Form : GenericForm
    {
        /// <summary>A loft through the profiles in order.</summary>
        internal static Form Loft(ReferenceArrayArray profiles)
        {
            var loops = new List<CurveLoop>();
            foreach (ReferenceArray ra in profiles) loops.Add(LoopOf(ra));
            return new Form { Shape = GeometryCreationUtilities.CreateLoftGeometry(loops, null) };
        }

        /// <summary>The profile pushed along a vector (its length the depth).</summary>
        internal static Form Extrude(ReferenceArray profile, XYZ direction) =>
            new Form { Shape = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { LoopOf(profile) }, direction, direction.GetLength()) };
    }
}
