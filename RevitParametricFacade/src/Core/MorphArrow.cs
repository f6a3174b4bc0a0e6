using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// One 3D arrow of a morphology state: a path of model points (x, y, z in metres, relative to
    /// the state) with its kind, heads and where it came from (a user's drawn arrow or a driver).
    /// </summary>
    public class MorphArrow
    {
        public ArrowKind Kind;
        /// <summary>The drawn arrow this one shows, or null for an inferred one.</summary>
        public UserArrow User;
        /// <summary>The driver key (MorphDrivers.Keys) for a driver arrow, or null.</summary>
        public string Driver;
        public bool BothEnds, NoHead;
        /// <summary>The share of the path that is already there when the arrow starts to draw.</summary>
        public double Lead;
        public List<double[]> Path = new List<double[]>();

        public MorphArrow(ArrowKind kind) { Kind = kind; }

        /// <summary>Adds a point to the path; returns the arrow, so points chain.</summary>
        public MorphArrow Add(double x, double y, double z)
        {
            Path.Add(new[] { x, y, z });
            return this;
        }

        /// <summary>Length of the path in 3D.</summary>
        public double Length
        {
            get
            {
                double t = 0;
                for (int i = 1; i < Path.Count; i++)
                {
                    double dx = Path[i][0] - Path[i - 1][0], dy = Path[i][1] - Path[i - 1][1], dz = Path[i][2] - Path[i - 1][2];
                    t += Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }
                return t;
            }
        }
    }
}
