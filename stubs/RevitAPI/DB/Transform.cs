// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>An affine map: p' = Origin + BasisX*p.X + BasisY*p.Y + BasisZ*p.Z.</summary>
    public partial class Transform
    {
        internal Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; BasisX = bx; BasisY = by; BasisZ = bz; }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateTranslation(XYZ v) => new Transform(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        /// <summary>Rotation by angle (radians, right hand) about an axis through a point.</summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            Func<XYZ, XYZ> rot = v => v.Multiply(Math.Cos(angle))
                .Add(k.CrossProduct(v).Multiply(Math.Sin(angle)))
                .Add(k.Multiply(k.DotProduct(v) * (1 - Math.Cos(angle))));
            XYZ bx = rot(XYZ.BasisX), by = rot(XYZ.BasisY), bz = rot(XYZ.BasisZ);
            // the point on the axis stays where it is
            XYZ o = origin.Subtract(rot(origin));
            return new Transform(o, bx, by, bz);
        }

        public XYZ OfVector(XYZ v) => BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));
        public XYZ OfPoint(XYZ p) => Origin.Add(OfVector(p));

        /// <summary>this * right: applies right first, then this.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        internal double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public bool HasReflection => Determinant < 0;

        public Transform Inverse
        {
            get
            {
                double d = Determinant;
                if (Math.Abs(d) < 1e-15) throw new InvalidOperationException("The transform is not invertible.");
                // rows of the inverse matrix are the cross products of the columns over the determinant
                XYZ r0 = BasisY.CrossProduct(BasisZ).Divide(d), r1 = BasisZ.CrossProduct(BasisX).Divide(d), r2 = BasisX.CrossProduct(BasisY).Divide(d);
                XYZ bx = new XYZ(r0.X, r1.X, r2.X), by = new XYZ(r0.Y, r1.Y, r2.Y), bz = new XYZ(r0.Z, r1.Z, r2.Z);
                var inv = new Transform(XYZ.Zero, bx, by, bz);
                inv.Origin = inv.OfVector(Origin).Negate();
                return inv;
            }
        }
    }
}
