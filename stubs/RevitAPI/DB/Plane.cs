// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A plane by origin and unit normal.</summary>
    public partial class Plane : GeometryObject
    {
        private Plane(XYZ origin, XYZ normal) { Origin = origin; Normal = normal; }

        public XYZ Origin { get; }
        public XYZ Normal { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            if (n.GetLength() < 1e-9) throw new ArgumentException("The normal is a zero vector.");
            return new Plane(origin, n);
        }

        /// <summary>Signed distance of a point above the plane (along the normal).</summary>
        internal double SignedDistance(XYZ p) => p.Subtract(Origin).DotProduct(Normal);
    }
}
