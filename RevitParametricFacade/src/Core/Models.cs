/*
 * Plain classes with public fields and no behaviour hold the dimensioning settings and geometry. A
 * DimScene gathers walls, references, rooms, items and arcs, while DimRow and DimRoom each own
 * their own list of DimRef. Every list and string field starts initialised, so a new object holds
 * empty or set values rather than null.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core;

/// <summary>
/// Bottom, Left, all three row kinds and most element filters start switched on. Top, Right and the
/// other bools without initialisers start false, and Mode and Openings take their type's default
/// value.
/// </summary>
public class DimParameters
{
    public DimMode Mode;
    public bool Bottom = true;
    public bool Top;
    public bool Left = true;
    public bool Right;
    public DimOpenings Openings;
    public bool RowOverall = true;
    public bool RowWalls = true;
    public bool RowGrids = true;
    public double FirstOffset = 8.0;
    public double RowGap = 7.0;
    public string DimType = "";
    public string Group = "";
    public bool Curtain = true;
    public bool Stairs = true;
    public bool Generic = true;
    public bool Inside = true;
    public bool WallOpenings = true;
    public bool Views = true;
    public string Walls = "";
    public bool Curves = true;
    public bool GridColumns = true;
    public bool SmartText = true;
    public bool InteriorWalls;
    public bool RoomChain;
    public bool AllPlans;
    public bool Treads;
    public bool Furniture;
    public bool OneString;
}

public class DimRef
{
    public int Axis;
    public double C;
    public double Lo;
    public double Hi;
    public string Key = "";
    public string Kind = "Face";
    /// <summary>
    /// Wall starts at -1, not 0, so an unset value differs from zero.
    /// </summary>
    public int Wall = -1;
}

public class DimRow
{
    public int Axis;
    public double Line;
    public double A;
    public double B;
    public List<DimRef> Refs = new();
    public string Name = "";
}

public class DimRoom
{
    public string Name = "";
    public List<Pt2> Loop = new();
    public List<DimRef> Faces = new();
}

public class DimScene
{
    public double Angle;
    public List<DimWall> Walls = new();
    public List<DimRef> Refs = new();
    public List<DimRoom> Rooms = new();
    public List<DimItem> Items = new();
    /// <summary>
    /// Scale starts at 100 while Angle starts at 0.
    /// </summary>
    public double Scale = 100;
    public List<double[]> Arcs = new();
}
