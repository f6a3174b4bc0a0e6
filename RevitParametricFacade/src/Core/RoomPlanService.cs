/*
 * Holds room data for drawing. RoomShape carries a room's name, number, level, area, boundary
 * loops, door and window openings (each a point with a width) and an opaque Tag. SafeThreads makes
 * background threads whose exceptions are logged.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>A doorway or window opening of a room.</summary>
    public class RoomOpening
    {
        public Pt2 P;
        public double Width = 0.9;
        public RoomOpening() { }
        public RoomOpening(double x, double y, double w) { P = new Pt2(x, y); Width = w; }
    }

    /// <summary>One drawable Revit room.</summary>
    public class RoomShape
    {
        public string Name = "", Number = "", Level = "";
        public double Area;
        public List<List<Pt2>> Loops = new List<List<Pt2>>();
        public List<RoomOpening> Doors = new List<RoomOpening>();
        public List<RoomOpening> Windows = new List<RoomOpening>();
        public object Tag;

        public override string ToString()
        {
            // Example: Level "L1", Number "101", Name "Kitchen" and Area 12.345 give "L1  ·  101
            // Kitchen  ·  12.3 m²". With no number or name the id reads "Room", and with no level
            // the prefix is dropped.
            string id = (Number + " " + Name).Trim();
            return (string.IsNullOrEmpty(Level) ? "" : Level + "  ·  ")
                 + (id.Length > 0 ? id : "Room") + "  ·  " + Area.ToString("0.0") + " m²";
        }
    }

    public static class SafeThreads
    {
        /// <summary>A background thread whose failure is logged instead of taking
        /// the whole application down.</summary>
        public static System.Threading.Thread Make(Action body)
        {
            // IsBackground lets the process exit without waiting for this thread. A thread abort
            // ends quietly, and any other exception is logged.
            return new System.Threading.Thread(delegate()
            {
                try { body(); }
                catch (System.Threading.ThreadAbortException) { }
                catch (Exception e) { Log.Write("background error (Revit kept running): " + e); }
            }) { IsBackground = true };
        }
    }
}
