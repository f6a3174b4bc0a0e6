using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    /// <summary>One profile cell: an exact region (outer minus the hole of its
    /// inset), its resting elevation, where in the 0..1 field it lives, and the
    /// surface material (0 grass, 1 gravel, 2 dark earth).</summary>
    public class LandCell
    {
        public List<Pt2> Outer, Inner; // Inner = null for a solid core
        public int Kind;               // 0 pit inset, 1 pit core, 2 level band, 3 hill band, 4 hill summit
        public double Z0, Z1, PitZ, F;
        public int Mat;                // 0 grass 1 gravel 2 dark earth 3 top pebbles
        public int Piece = -1;         // index of the owning piece
    }

    /// <summary>One part of the drape (slab or island) with its derived paths.</summary>
    public class LandPiece
    {
        public LandZone Zone;
        public List<List<Pt2>> Loops = new List<List<Pt2>>();
        public List<LandSculpt> Sculpt;
        public bool Island;
        public int Index;
    }

    /// <summary>A sculpt feature in absolute site coordinates: wide soft spines
    /// for visible hills (island back) and short keeled spines for the slab belt.</summary>
    public class LandSculpt
    {
        public bool Line, Closed;
        public List<Pt2> Pts;
        public double[] Along;
        public double Length;
        public double H0, H1, R;
        public int Style; // 0 parabola, 1 plateau, 2 double
        public double X0, Y0, X1, Y1;
        /// <summary>
        /// Never above 0, even when both heights are positive.
        /// </summary>
        public double Lowest { get { return Math.Min(0, Math.Min(H0, H1)); } }
        public double Inner = 1.0; // mask depth per piece (slab core recessed)
    }

    /// <summary>Exact-region ground that feeds the heightfield shell tile by tile.</summary>
    public class LandGround
    {
        public PathsD Region;
        public Func<double, double, double> Top, Bottom;
        public double Cell;
        public double Angle;
        public double U0, V0, U1, V1;
        public const int TileCells = 24; // micro tile side (cells)
        public int TileN = 24;

        /// <summary>Grid-aligned micro tiles covering the compound bounds.</summary>
        public List<double[]> Tiles() { return Tiles(TileN); }
        public List<double[]> Tiles(int cells)
        {
            var outs = new List<double[]>();
            // Tiles are at least 4 cells wide.
            double W = Cell * Math.Max(4, cells);
            // Snapping the origin to a multiple of W makes tiles from separate calls line up. The
            // last row and column may run past U1 and V1.
            double u0 = Math.Floor(U0 / W) * W, v0 = Math.Floor(V0 / W) * W;
            // Empty bounds (U1 ≤ U0 or V1 ≤ V0) yield no tiles.
            for (double x0 = u0; x0 < U1 - 1e-9; x0 += W)
                for (double y0 = v0; y0 < V1 - 1e-9; y0 += W)
                    outs.Add(new[] { x0, y0, x0 + W, y0 + W });
            return outs;
        }

        public Mesh3 Tile(double u0, double v0, double u1, double v1) { return Tile(u0, v0, u1, v1, true); }
        public Mesh3 Tile(double u0, double v0, double u1, double v1, bool clean)
        {
            double ca = Math.Cos(Angle), sa = Math.Sin(Angle);
            // Maps the tile's rotated (u,v) frame to site coordinates. Angle is in radians, as
            // Math.Cos expects.
            Func<double, double, PointD> rect = (u, v) => new PointD(u * ca - v * sa, u * sa + v * ca);
            var rg = new PathsD { new PathD { rect(u0, v0), rect(u1, v0), rect(u1, v1), rect(u0, v1) } };
            // shrink and regrow the clipped region to drop hair-thin bridges,
            // then simplify away degenerate boundary slivers
            PathsD clip = Clipper.Intersect(Region, rg, FillRule.NonZero, 4);
            // Opening of 0.006 removes parts narrower than about 0.012.
            PathsD opened = Clipper.InflatePaths(Clipper.InflatePaths(clip, -0.006, JoinType.Round, EndType.Polygon, 2.0, 4, 0), 0.006, JoinType.Round, EndType.Polygon, 2.0, 4);
            PathsD simp = Clipper.SimplifyPaths(opened, 0.002, true);
            var polys = new List<List<Pt2>>();
            foreach (var path in simp)
            {
                // Drops paths with fewer than three points and near-zero area.
                if (path.Count < 3 || Math.Abs(Clipper.Area(path)) < 1e-4) continue;
                var loop = new List<Pt2>(path.Count);
                foreach (var pt in path) loop.Add(new Pt2(pt.x, pt.y));
                polys.Add(loop);
            }
            // Null, not an empty mesh, when nothing of the region falls inside the tile.
            if (polys.Count == 0) return null;
            var tileMesh = HeightField.Shell(polys, Top, Bottom, 0.05, Cell, Angle, 536870911, false, 0.01);
            return clean ? MeshFix.Clean(tileMesh, 0.002) : tileMesh;
        }

        /// <summary>Horizontal area of a mesh (for measured micro-tile density).</summary>
        public static double Area(Mesh3 m)
        {
            double s = 0;
            // A null mesh counts as zero area.
            if (m == null) return 0;
            foreach (var f in m.F)
            {
                var a = m.V[f[0]]; var b = m.V[f[1]]; var c = m.V[f[2]];
                // Absolute value, so faces count whatever their winding.
                s += Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2.0;
            }
            return s / 2.0;
        }
    }

    /// <summary>
    /// Landscape zone: one editable profile plus its material, relief height
    /// and slope direction.
    /// </summary>

    public class LandZone
    {
        public LandProfile Profile;
        public double Peak, Edge; // feet: highest relief height; base edge for Variant 2
        public string Material = "Pelvatra - Grass";
        public double Direction; // slope plunge compass bearing, degrees (0 = +Y north)
        public int Pattern;      // 0 Dry Stream 1 Clustered Gravel 2 Rolling Dunes 3 Stepped Terraces 4 Beach Grid
    }
}
