using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace RevitParametricFacade.Core
{
    // === everything read off the internet, with the place it came from ===
    public class SiteRaw
    {
        public string Place = "";
        public string Road  = "";
        public string City  = "";
        public string Country = "";
        public string TimeZone = "";
        /// <summary>
        /// Elevation starts as NaN so a height that was never read differs from one at sea level.
        /// </summary>
        public double Lat, Lon, Elevation = double.NaN, TrueNorth;
        /// <summary>
        /// Every series starts empty rather than null, so length checks such as HasClimate need no
        /// null test.
        /// </summary>
        public double[] TMax = new double[0];       // per day, celsius
        public double[] TMin = new double[0];
        public double[] TMean = new double[0];
        public double[] Rain = new double[0];       // mm per day
        public double[] Rad  = new double[0];       // MJ / m2 per day
        public double[] Sun  = new double[0];       // sunshine seconds per day
        public double[] WindMax = new double[0];    // km/h
        public string[] Days = new string[0];
        public int Year;
        public double[] WS = new double[0];         // wind speed, km/h
        public double[] WD = new double[0];         // wind direction, deg
        public double[] RH = new double[0];         // relative humidity, %
        public int GN;
        public double[] Grid = new double[0];       // elevation lattice
        public double GStep;
        /// <summary>
        /// Unlike the other arrays this stays null until set, so readers must test for null.
        /// </summary>
        public bool[] Studies;                      // which result panels were asked for
        public List<OsmWay> Ways = new List<OsmWay>();
        public List<OsmNode> Nodes = new List<OsmNode>();
        public List<Pt2> Site = new List<Pt2>();
        /// <summary>
        /// Matches the SiteSession default of 500 metres.
        /// </summary>
        public double Radius = 500;
        public List<string> Notes = new List<string>();
        /// <summary>What the person meant on the map - ribbons, boxes, areas, marks and words, drawn as themselves.
        ///  Each shape is one stroke or one placed thing; a reading (climate, wind, sun) is laid across all of them
        ///  as a wash rather than being one mark to itself.</summary>
        public List<SketchShape> MapNotes = new List<SketchShape>();

        /// <summary>True once close to a full year of daily climate has been read.</summary>
        public bool HasClimate { get { return TMean.Length > 300; } }
    }
}
