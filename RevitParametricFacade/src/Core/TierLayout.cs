/*
 * Plain data holders without behaviour: TierSeat groups coordinate doubles with Tier and Row
 * indices; TierLayout groups size doubles, Placement and Pt2 lists, per-row arrays and a Warning
 * string, all starting empty rather than null.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    public class TierSeat
    {
        public double X,Y,Z, CX,CY, Face,Rot;
        public int Tier, Row;
    }
    public class TierLayout
    {
        public double Depth, Pitch, SeatPos, SeatDepth, SeatWidth, SeatFront, SeatBack, FrontLocal;
        public List<Placement> Seats = new List<Placement>();
        public List<List<Pt2>> Edges = new List<List<Pt2>>();
        public double[] Levels = new double[0];
        public int[] PerRow = new int[0];
        public string Warning = "";
    }

}
