using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>A stair's built geometry: runs of steps and the landings between them, as plain data.</summary>
    public class StairLayout
    {
        /// <summary>A downward stair; its parts sit below the floor.</summary>
        public bool Down;
        /// <summary>
        /// Tread is the mean going clamped to 0.18..0.45 m; Rise is Height divided by Risers over
        /// all runs.
        /// </summary>
        public double Tread, Rise, Height;
        public int Risers;
        /// <summary>True when the landings were read from the plan; otherwise they are built
        /// from the ends of the runs they join.</summary>
        public bool ReadLandings;
        public List<StairRun> Runs = new List<StairRun>();
        public List<List<Pt2>> Landings = new List<List<Pt2>>();   // landing outlines at the run junctions
        /// <summary>
        /// One entry per Landings outline, measured up from the stair's base.
        /// </summary>
        public List<double> LandingZ = new List<double>();
    }

    public class StairRun
    {
        public Pt2 A, B;              // centerline endpoints, A = bottom
        public double Width, Base;    // base = the run's bottom face height
        /// <summary>
        /// One more than the run's step count.
        /// </summary>
        public int Risers;
        public List<Pt2[]> Steps = new List<Pt2[]>();     // plan polygon per step (walking surface)
        /// <summary>
        /// One entry per Steps polygon.
        /// </summary>
        public List<double> StepTop = new List<double>(); // absolute top height per step
    }

    /// <summary>One extruded piece of a stair or furniture model: a plan polygon between two heights, with a material.</summary>
    public class FurniturePart
    {
        public List<Pt2> Poly;
        public double Z0, Z1;
        public string Mat;
    }
}
