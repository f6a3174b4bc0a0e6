/*
 * Declares the data types that plan reading and plan layout pass around: built pieces with an
 * outer boundary and holes, a plan read from an image with its walls, openings, rooms, furniture,
 * stairs and voids, and candidate layouts made of cells, walls, doors and windows. The only logic
 * is PlanBuild's pixel‑to‑metre conversion. Lists start empty and strings start empty or as fixed
 * labels.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>One constructed piece: an outer boundary, optional holes and the
    /// material index it is built from.</summary>
    public class Piece { public List<Pt2> Outer, Hole; public List<List<Pt2>> Holes; public double F, Depth, W0; public int Mat, Tag; }

    /// <summary>A plan read from an image: pixel‑to‑metre mapping and the elements found.</summary>
    public class PlanBuild
    {
        public double MetersPerPixel, OffX, OffY, Width, Depth;
        /// <summary>
        /// Scales a pixel column to metres and then shifts it by OffX; with 0.01 m per pixel and
        /// OffX 2, pixel 500 maps to 3 m.
        /// </summary>
        public double Mx(double px) => px * MetersPerPixel - OffX;
        /// <summary>
        /// Measures from the bottom row h, not the top, so image rows that grow downward become a
        /// plan axis that grows upward; with h 1000, py 200 and 0.01 m per pixel, the result is 8 m
        /// minus OffY.
        /// </summary>
        public double My(double py, int h) => (h - py) * MetersPerPixel - OffY;
        /// <summary>
        /// Every list starts empty, not null, so callers can add to it at once.
        /// </summary>
        public List<ReadWall> Walls = new List<ReadWall>();
        public List<PlanOpening> Openings = new List<PlanOpening>();
        public List<ReadRoom> Rooms = new List<ReadRoom>();
        public List<PlanFurniture> Furniture = new List<PlanFurniture>();
        public List<PlanStair> Stairs = new List<PlanStair>();
        public List<PlanVoid> Voids = new List<PlanVoid>();
        public List<PlanFurniture> FurnitureSource = new List<PlanFurniture>();
        public List<PlanStair> StairSource = new List<PlanStair>();
        public List<string> Notes = new List<string>();
    }

    public class PlanCell
    {
        public PlanZone Zone;
        public double Want, Area;
        public string Name = "";
        public List<List<Pt2>> Loops = new List<List<Pt2>>();
    }

    public class PlanDoor { public Pt2 At; public int A, B; public bool AlongU; }

    public class PlanFlight { public double X1, Y1, X2, Y2, Width; public int Treads; }

    public class PlanFurniture
    {
        public double X, Y, W, D, Facing;
        public int Seats;
        public bool Deleted, Checked;
        /// <summary>
        /// Type and Shape start as fixed labels, so an unclassified item still carries a value.
        /// </summary>
        public string Type = "other";
        public string Shape = "rect";
    }

    public class PlanLanding { public double X0, Y0, X1, Y1; }

    public class PlanLayout
    {
        public PlanScheme Scheme;
        public double Score;
        public string Name = "";
        public List<PlanCell> Cells = new List<PlanCell>();
        public List<PlanWall> Walls = new List<PlanWall>();
        public List<PlanDoor> Doors = new List<PlanDoor>();
        public List<PlanDoor> Windows = new List<PlanDoor>();
        public string Notes = "";
    }
}
