/*
 * Holds the geometry types for imported model content: world-space vectors, materials, shared mesh
 * definitions, placed objects and openings. A CxObject either owns its triangles or points at a
 * shared CxDef, and Local chooses between the two. Its 3x4 matrix M maps those local vertices into
 * world space through Apply. UprightRigid and ZRotation read the same matrix to test whether a
 * placement is only a yaw plus a move, and to get that yaw.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>World-space point/vector.</summary>
    public struct V3
    {
        public double X, Y, Z;
        public V3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static V3 Zero = new V3(0, 0, 0);

        public double Len { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        /// <summary>
        /// The direction at length 1; a zero length gives Zero.
        /// </summary>
        public V3 Unit { get { double l = Len; return l > 1e-12 ? this * (1.0 / l) : Zero; } }
        public double Dot(V3 b) { return X * b.X + Y * b.Y + Z * b.Z; }
        public V3 Cross(V3 b) { return new V3(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X); }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator *(V3 a, double k) { return new V3(a.X * k, a.Y * k, a.Z * k); }
    }

    public class CxMat
    {
        public int Index;
        public string Name = "";
        public byte R = 200, G = 200, B = 200, A = 255;
        public string Tex;
        public double TexW = 3.2808;
        public double TexH = 3.2808;

        /// <summary>
        /// Translucent, or named like glazing. The word search is bilingual (English and Arabic).
        /// </summary>
        public bool Glass
        {
            get
            {
                // A runs from 0 to 255, so any alpha below 200 counts as glass whatever the name
                // is. Only the English word is matched ignoring case; the Arabic word is matched
                // ordinally.
                return A < 200
                    || Name.IndexOf("glass", StringComparison.OrdinalIgnoreCase) >= 0
                    || Name.IndexOf("زجاج", StringComparison.Ordinal) >= 0;
            }
        }
    }

    /// <summary>
    /// One mesh, shared by every instance that points at it. Vertices are in the definition's
    /// OWN frame.
    /// </summary>
    public class CxDef
    {
        public string Key;
        public string Name;
        public List<CxTri> Tris = new List<CxTri>();
        public int Uses;
    }

    public class CxObject
    {
        public string Id = "";
        public string Kind = "group";      // group | component
        public string Def = "";
        public string Name = "";
        public string Tag = "";
        /// <summary>
        /// Row-major 3x4: each row holds three rotation/scale terms and then a translation. The
        /// default is identity with no move. With M[3] set to 5, Apply sends (1,0,0) to (6,0,0).
        /// </summary>
        public double[] M = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };
        public List<CxTri> Own = new List<CxTri>();
        public CxDef DefRef;
        public bool Include = true;
        public CxRole Role;                // what it becomes
        public CxRole Detected;            // the heuristic's VERDICT, kept for the report
        public string Why = "";
        public List<CxTri> World = new List<CxTri>();
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        public double Long, Short, Height, Angle;
        public V3 Centre;

        /// <summary>
        /// When DefRef is set, this returns the definition's shared list, so an edit to it reaches
        /// every instance that uses that definition.
        /// </summary>
        public List<CxTri> Local { get { return DefRef != null ? DefRef.Tris : Own; } }

        public V3 Apply(V3 p)
        {
            return new V3(
                M[0] * p.X + M[1] * p.Y + M[2] * p.Z + M[3],
                M[4] * p.X + M[5] * p.Y + M[6] * p.Z + M[7],
                M[8] * p.X + M[9] * p.Y + M[10] * p.Z + M[11]);
        }

        /// <summary>
        /// Pure translation + yaw: no tilt, no scale, no mirror.
        /// </summary>
        public bool UprightRigid
        {
            get
            {
                // xrow and yrow are the lengths of the first two columns, which are where local X
                // and Y land. Each must be 1, so there is no scale.
                double xrow = System.Math.Sqrt(M[0] * M[0] + M[4] * M[4] + M[8] * M[8]);
                double yrow = System.Math.Sqrt(M[1] * M[1] + M[5] * M[5] + M[9] * M[9]);
                // This is the determinant of the plan part. A 90° yaw has M[0]=0, M[1]=-1, M[4]=1
                // and M[5]=0, which gives det 1, so it passes. A mirror gives a negative det.
                double det = M[0] * M[5] - M[1] * M[4];
                // Zero M[8] and M[9] keep local X and Y level. Zero M[2] and M[6], with M[10] at
                // 1, keep local Z vertical.
                return System.Math.Abs(M[8]) < 1e-4 && System.Math.Abs(M[9]) < 1e-4
                    && System.Math.Abs(M[2]) < 1e-4 && System.Math.Abs(M[6]) < 1e-4
                    && System.Math.Abs(M[10] - 1) < 1e-4 && System.Math.Abs(xrow - 1) < 1e-4
                    && System.Math.Abs(yrow - 1) < 1e-4 && det > 0;   // pure yaw: no mirror
            }
        }
        /// <summary>
        /// The angle comes from the image of local X in plan, in radians. For the 90° yaw above,
        /// Atan2(1, 0) gives π/2.
        /// </summary>
        public double ZRotation { get { return System.Math.Atan2(M[4], M[0]); } }
    }

    public class CxOpening
    {
        public double U0, U1, Z0, Z1;
        public bool Door;
        public string FromObject;   // which object's geometry marked it
        /// <summary>
        /// Width and Height are plain differences with no ordering check, so a U1 below U0 gives a
        /// negative width.
        /// </summary>
        public double Width { get { return U1 - U0; } }
        public double Height { get { return Z1 - Z0; } }
    }
}
