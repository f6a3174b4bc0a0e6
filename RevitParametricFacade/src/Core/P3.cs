/*
 * Three-component double vector with length, normalisation and componentwise add, subtract and
 * scale.
 */
using System;

namespace RevitParametricFacade.Core
{
    public struct P3
    {
        public double X, Y, Z;

        public P3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double Len { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        public P3 Unit
        {
            get
            {
                double l = Len;
                // The negated comparison sends a NaN length, like a zero or tiny one, to +Z
                // instead of dividing.
                if (!(l > 1e-12)) return new P3(0, 0, 1);
                return this * (1.0 / l);
            }
        }

        public static P3 operator +(P3 a, P3 b) { return new P3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static P3 operator -(P3 a, P3 b) { return new P3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static P3 operator *(P3 a, double k) { return new P3(a.X * k, a.Y * k, a.Z * k); }
    }
}
