using System.Drawing;
using System.Drawing.Drawing2D;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The settings of the concept-morph video, gathered in one place. These
    /// defaults are used for any field that is not set.
    /// </summary>
    public class MorphVideoSettings
    {
        public int Width = 1920;
        public int Height = 1080;
        public int Fps = 30;
        /// <summary>
        /// Times are in seconds. At the default 30 fps, 2.6 s spans 78 frames and 3.2 s spans 96.
        /// </summary>
        public double StepSeconds = 2.6;
        public double EndSeconds = 3.2;
        public int Style = 0;
        /// <summary>
        /// Orbit and Dashes have no initialiser, so they start at zero.
        /// </summary>
        public double Orbit;
        public int TitlePlace = 0;
        public bool Site = true;
        public bool Arrows = true;
        public bool Titles = true;
        public bool Reveal = true;
        public bool Trees = true;
        public int Dashes;
        public int DashPlace = 0;
        public int Mode = 0;
        public double Angle = 35.0;
        public string Subtitle = "CONCEPT MORPHOLOGY";
        public string Project = "";
        public Color Material = Color.FromArgb(196, 124, 92);
    }
}
