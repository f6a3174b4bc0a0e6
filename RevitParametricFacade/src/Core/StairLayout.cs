using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// A stair layout: its runs, landings and riser geometry.
    /// </summary>
    public class StairLayout
    {
        /// <summary>Stair runs.</summary>
        public List<StairRun> Runs = new List<StairRun>();
        /// <summary>Landing outlines.</summary>
        public List<List<Pt2>> Landings = new List<List<Pt2>>();
        /// <summary>Height of each landing.</summary>
        public List<double> LandingZ = new List<double>();
        /// <summary>Total height of the stair.</summary>
        public double Height;
        /// <summary>Rise per riser.</summary>
        public double Rise;
        /// <summary>Tread depth.</summary>
        public double Tread;
        /// <summary>Number of risers over all runs.</summary>
        public int Risers;
        /// <summary>Whether the stair goes down.</summary>
        public bool Down;
        /// <summary>Whether the landings were read rather than laid out.</summary>
        public bool ReadLandings;
    }

    /// <summary>A stair run.</summary>
    public class StairRun
    {
        /// <summary>End points of the run.</summary>
        public Pt2 A, B;
        /// <summary>Width of the run.</summary>
        public double Width;
        /// <summary>Base elevation.</summary>
        public double Base;
        /// <summary>Risers in the run.</summary>
        public int Risers;
        /// <summary>Tread outlines.</summary>
        public List<Pt2[]> Steps = new List<Pt2[]>();
        /// <summary>Top surface elevation per step.</summary>
        public List<double> StepTop = new List<double>();
    }
}
