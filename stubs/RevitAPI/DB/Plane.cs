// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A plane by origin, unit normal and two in-plane unit axes.</summary>
    public partial class Plane : GeometryObject
    {
        internal Plane(XYZ origin, XYZ xVec, XYZ yVec, XYZ normal) { Origin = origin; XVec = xVec; YVec = yVec; Normal = normal; }

        public XYZ Origin { get; }
        public XYZ Normal { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            if (n.GetLength() < 1e-9) throw new ArgumentException("The normal is a zero vector.");
            XYZ x = Geo.AnyPerpendicular(n);
            return new Plane(origin, x, n.CrossProduct(x), n);
        }

        /// <summary>Signed distance of a point above the plane (along the normal).</summary>
        internal double SignedDistance(XYZ p) => p.Subtract(Origin).DotProduct(Normal);
    }
}
