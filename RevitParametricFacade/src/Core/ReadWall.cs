using System;

namespace RevitParametricFacade.Core
{
    // A wall read from plan: its kind, its ends, an optional mid point for
    // a curved wall, its thickness and height.
    public class ReadWall
    {
        public string Kind = "interior";
        /// <summary>
        /// NaN in MX marks a straight wall. NaN in Height means no height was read.
        /// </summary>
        public double X1, Y1, X2, Y2, MX = double.NaN, MY = double.NaN, Thick, Height = double.NaN;
        public bool Exterior { get { return Kind == "exterior" || Kind == "boundary"; } }

        /// <summary>
        /// Ranks wall kinds from 5 for exterior down to 1. Unknown kinds, glass among them, get 1.
        /// </summary>
        public static int Priority(string k)
        {
            switch (k)
            {
                case "exterior": return 5;
                case "boundary": return 4;
                case "interior": return 3;
                case "parapet": return 2;
                default: return 1;
            }
        }
        public bool Curved { get { return !double.IsNaN(MX); } }
        public bool Glass { get { return Kind == "glass"; } }
        /// <summary>
        /// A wall at exactly 45 degrees counts as not vertical.
        /// </summary>
        public bool Vertical { get { return Math.Abs(X2 - X1) < Math.Abs(Y2 - Y1); } }

        // The run's length along itself. On curved walls this is the length
        // of the curve's polyline, not the gap between its ends.
        public double Length
        {
            get
            {
                if (!Curved) return Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
                double len = 0;
                var pts = PlanTo3D.Polyline(this, 24);
                for (int i = 1; i < pts.Count; i++) len += SketchModel.Dist(pts[i - 1], pts[i]);
                return len;
            }
        }

        /// <summary>
        /// Shallow copy. The fields are numbers and an immutable string, so the copy shares nothing
        /// mutable.
        /// </summary>
        public ReadWall Copy() { return (ReadWall)MemberwiseClone(); }
    }
}
