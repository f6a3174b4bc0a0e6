/*
 * Plain data holders for terrain settings: one class describes a single pad, and the other gathers
 * every option together with a list of those pads. Neither class has methods, so there is no call
 * order, and all state lives in public fields that callers read and write directly.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.IO.Compression;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RevitParametricFacade.Core {
    /// <summary>
    /// Name and ElementId start as empty strings and Loop as an empty array, so a new pad never
    /// holds null in these fields.
    /// </summary>
    public class TopoPad {
        public string Name = "";
        public string ElementId = "";
        public double Z, Base;
        public double[] Loop = new double [] { };
    }
    public class TopoParameters {
        public double Offset, PadDepth;
        public int Edge;
        /// <summary>
        /// A new instance starts with Place set to Average.
        /// </summary>
        public TopoPlace Place = TopoPlace.Average;
        public int Basements;
        /// <summary>
        /// These four fields, unlike most numeric fields here, have nonzero defaults.
        /// </summary>
        public double Margin = 1.0, Batter = 2.0, BatterCut = 1.5, Fall = 0.02;
        public bool MoveElements = true, MoveTo;
        public double TargetX, TargetY;
        public int Anchor;
        public double Rotate, X0, Y0;
        public int Nx, Ny;
        public string Group = "";
        public double TerraceH = 1.0;
        public bool Walls = true;
        public double RetainMin = 0.4, WallT = 0.3;
        /// <summary>
        /// Element ids are stored as strings rather than as Revit ElementId objects.
        /// </summary>
        public List<string> WallIds = new List<string> ();
        public bool OneBuilding = true;
        public double Join = 2.0;
        public double BasementH = 3.5, SlabT = 0.3;
        public bool BasementBuild = true;
        public double BasementWallT = 0.3;
        public List<string> BasementIds = new List<string> ();
        public double Step = 1.5;
        public double[] Z = new double[] { };
        public List<TopoPad> Pads = new List<TopoPad> ();
        /// <summary>
        /// Each entry is a double array whose length this type does not fix.
        /// </summary>
        public List<double[]> Boundary = new List<double[]> ();
        public string TopoKind = "", TypeId = "", LevelId = "";
        /// <summary>
        /// Both lists start empty, so callers can add to them without creating them first.
        /// </summary>
        public List<double[]> EditOrig = new List<double[]> (), EditAdded = new List<double[]> ();
    }
}
