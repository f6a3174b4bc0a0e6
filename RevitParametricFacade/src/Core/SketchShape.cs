using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>What kind of shape a sketch shape is.</summary>
    public enum SketchKind
    {
        Line,
        Circle,
        Spline,
        Rectangle,
        Polygon,
        Star,
        Arc,
        Text,
        CarPark,
        Polyline = Line,
        Poly = Line,
        Smooth = Spline
    }

    /// <summary>One shape in the sketch. Points are stored in metres, on the drawing plane.</summary>
    public class SketchShape
    {
        public SketchKind Kind;
        public double[] P = new double[0];        // x0,y0,x1,y1,...
        public double[] Bulge = new double[0];    // bulge for arcs, per segment
        public double R;                          // radius for a circle
        public bool Closed = true;
        public string Name = "";
        public double Height = 12;                // extrusion height, metres
        public double Base;                       // sits this far above the base plane
        public double Peak = 1.5;
        public string Material = "";
        public int Profile;
        public int Use;
        public int Floors = 1;
        public int Color;
        public int Style;
        public int Level;
        public double Lift;
        public string Icon = "";
        public double Tall;
        public string Font = "";
        public int FontStyle;
        public double FontScale = 1;

        /// <summary>
        /// An odd trailing value in P is ignored.
        /// </summary>
        public int Count { get { return P.Length / 2; } }
        public Pt2 At(int i) { return new Pt2(P[2 * i], P[2 * i + 1]); }
        /// <summary>
        /// A missing bulge reads as 0, meaning a straight segment.
        /// </summary>
        public double BulgeAt(int i) { return Bulge == null || i >= Bulge.Length ? 0 : Bulge[i]; }

        public SketchShape Clone()
        {
            var c = (SketchShape)MemberwiseClone();
            // The arrays are copied so the clone can be edited without changing the source shape.
            c.P = (double[])P.Clone();
            c.Bulge = Bulge != null ? (double[])Bulge.Clone() : new double[0];
            return c;
        }

        public static SketchShape FromPoints(SketchKind k, List<Pt2> pts, bool closed)
        {
            var s = new SketchShape { Kind = k, Closed = closed };
            s.SetPoints(pts);
            return s;
        }

        public void SetPoints(List<Pt2> pts)
        {
            P = new double[pts.Count * 2];
            for (int i = 0; i < pts.Count; i++)
            {
                P[2 * i] = pts[i].X; P[2 * i + 1] = pts[i].Y;
            }
            // Existing bulges keep their indices. New segments get 0, and surplus ones are cut
            // off.
            if (Bulge == null || Bulge.Length != pts.Count)
            {
                var nb = new double[pts.Count];
                if (Bulge != null) Array.Copy(Bulge, nb, Math.Min(Bulge.Length, nb.Length));
                Bulge = nb;
            }
        }

        public List<Pt2> Points()
        {
            var l = new List<Pt2>();
            for (int i = 0; i < Count; i++) l.Add(At(i));
            return l;
        }

        /// <summary>Moves the whole shape.</summary>
        public void Move(double dx, double dy)
        {
            for (int i = 0; i < Count; i++) { P[2 * i] += dx; P[2 * i + 1] += dy; }
        }

        /// <summary>Centre of the shape.</summary>
        public Pt2 Centre()
        {
            double sx = 0, sy = 0;
            for (int i = 0; i < Count; i++) { sx += P[2 * i]; sy += P[2 * i + 1]; }
            // The plain mean of the points, not the area centroid; (0, 0) for an empty shape.
            return Count > 0 ? new Pt2(sx / Count, sy / Count) : new Pt2(0, 0);
        }

        /// <summary>Turns the shape about its centre, in radians. The radius of a circle is kept.</summary>
        public void Rotate(double a)
        {
            var c = Centre();
            double ca = Math.Cos(a), sa = Math.Sin(a);
            for (int i = 0; i < Count; i++)
            {
                double x = P[2 * i] - c.X, y = P[2 * i + 1] - c.Y;
                P[2 * i] = c.X + x * ca - y * sa;
                P[2 * i + 1] = c.Y + x * sa + y * ca;
            }
        }

        /// <summary>Mirrors the shape about a vertical line (left-right) or a horizontal one
        /// (top-bottom) through its centre.</summary>
        public void Mirror(bool leftRight)
        {
            var c = Centre();
            for (int i = 0; i < Count; i++)
            {
                if (leftRight) P[2 * i] = 2 * c.X - P[2 * i];
                else P[2 * i + 1] = 2 * c.Y - P[2 * i + 1];
            }
            // A mirror turns the outline the wrong way round; put it back the right way.
            if (Count > 2)
            {
                var old = (double[])P.Clone();
                // Point i takes the place of point Count - 1 - i.
                for (int i = 0; i < Count; i++)
                {
                    P[2 * i] = old[2 * (Count - 1 - i)];
                    P[2 * i + 1] = old[2 * (Count - 1 - i) + 1];
                }
                // Segment i now runs along the old segment Count - 2 - i (wrapping), in reverse.
                var nb = new double[Count];
                for (int i = 0; i < Count; i++) nb[i] = BulgeAt((2 * Count - 2 - i) % Count);
                Bulge = nb;
            }
        }

        /// <summary>Grows or shrinks the shape about its centre.</summary>
        public void Scale(double k)
        {
            var c = Centre();
            for (int i = 0; i < Count; i++)
            {
                P[2 * i] = c.X + (P[2 * i] - c.X) * k;
                P[2 * i + 1] = c.Y + (P[2 * i + 1] - c.Y) * k;
            }
            // The radius scales with the points.
            R *= k;
        }
    }

    /// <summary>A slab of outlines between two heights.</summary>
    public class SkinSlab
    {
        public List<List<Pt2>> Loops;
        public double Z0;
        public double Z1;
    }

    /// <summary>A grid of nodes with optional extra nodes, moved nodes and lifts, joined by
    /// edges and panels.</summary>
    public class SpaceFrameGraph
    {
        public int NU;
        public int NV;
        public List<int[]> Edges = new List<int[]>();
        public List<int[]> Panels = new List<int[]>();
        public List<double[]> Extra = new List<double[]>();
        public Dictionary<int, double[]> Moved;
        public Dictionary<int, double> Lift;

        public int GridCount { get { return (NU + 1) * (NV + 1); } }
        public int Count { get { return GridCount + Extra.Count; } }
        public bool Irregular { get { return Extra.Count > 0 || Moved != null || Lift != null; } }

        /// <summary>
        /// Grid nodes are numbered row by row. Example: with NU = 2 and NV = 3, GridCount is 12 and
        /// Node(1, 2) is 6.
        /// </summary>
        public int Node(int i, int j) { return i * (NV + 1) + j; }

        /// <summary>The grid indices of a node, or -1 for an extra node.</summary>
        public void I(int n, out int i, out int j)
        {
            if (n >= GridCount) { i = -1; j = -1; return; }
            i = n / (NV + 1);
            j = n % (NV + 1);
        }

        public int AddExtra(double u, double v)
        {
            Extra.Add(new[] { u, v });
            // Extra nodes are numbered after the grid, so with 12 grid nodes the first extra node
            // is 12.
            return GridCount + Extra.Count - 1;
        }

        public void Move(int n, double u, double v)
        {
            // Moved and Lift stay null until first used, so Irregular becomes true on the first
            // move or lift.
            if (Moved == null) Moved = new Dictionary<int, double[]>();
            Moved[n] = new[] { u, v };
        }

        public void SetLift(int n, double mm)
        {
            if (Lift == null) Lift = new Dictionary<int, double>();
            Lift[n] = mm;
        }

        public double LiftOf(int n)
        {
            double v;
            // Nodes without a lift read 0.
            return Lift == null || !Lift.TryGetValue(n, out v) ? 0 : v;
        }

        public double[] UV(int n)
        {
            double[] m;
            // A moved position overrides both grid and extra nodes.
            if (Moved != null && Moved.TryGetValue(n, out m)) return m;
            if (n >= GridCount) return Extra[n - GridCount];
            int i = n / (NV + 1);
            int j = n % (NV + 1);
            // Grid positions are normalised to 0..1, i / NU across and j / NV along.
            return new[] { (double)i / NU, (double)j / NV };
        }
    }
}
