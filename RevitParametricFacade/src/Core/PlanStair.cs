using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>One stair run on the plan: a type (straight/L/U) made
    /// of flights joined by optional landings.</summary>
    public class PlanStair
    {
        public string Kind = "straight";
        public List<PlanFlight> Flights = new List<PlanFlight>();
        public List<PlanLanding> Landings = new List<PlanLanding>();
        /// <summary>
        /// NaN until set, and any comparison with NaN is false.
        /// </summary>
        public double Height = double.NaN;
        public bool Down;
        public bool Reverse;
        /// <summary>
        /// Takes a zero-based index: index 0 with two flights gives "Stair 1 · straight · 2
        /// flights".
        /// </summary>
        public string Name(int i)
        {
            return "Stair " + (i + 1) + " · " + Kind.Replace('_', ' ')
                + (Down ? " · down" : "")
                + " · " + Flights.Count + (Flights.Count == 1 ? " flight" : " flights");
        }
        public bool Deleted;
    }
}
