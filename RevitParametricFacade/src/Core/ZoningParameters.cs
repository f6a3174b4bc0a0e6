/*
 * Holds a set of drawing and display settings as public mutable fields with defaults, and the
 * class itself does no validation, so the meaning and allowed ranges of its numeric codes are left
 * to the code that reads them.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public class ZoningParameters
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them straight away,
        /// though a caller can still assign null.
        /// </summary>
        public System.Collections.Generic.List<SketchShape> Shapes = new System.Collections.Generic.List<SketchShape>();
        public System.Collections.Generic.List<double[]> Site = new System.Collections.Generic.List<double[]>();
        public bool ClipToSite = true;
        public double TextSize = 0.0;
        public double Fill = 45.0;
        public bool ShowAreas = true;
        public double ArrowWidth = 1.2;
        public string Group = "";
        public string Study = "";
        public double FloorHeight = 4.0;
        public double Gap = 6.0;
        public double Yaw = 35.0;
        public bool Legend = true;
        public int ShowIn = 0;
        public int Theme = 0;
        public string Title = "";
        /// <summary>
        /// Starts at -1 rather than 0, and nothing here limits which values may be stored.
        /// </summary>
        public long PlanView = -1;
        public int View3D = 0;
        public int Back = 0;
        public int BackFit = 0;
        public int Style3D = 0;
        public int WorkFloor = 0;
        public bool OnlyWorkFloor = false;
        /// <summary>
        /// The default is written as a six-digit hex literal, so it fits in three bytes of the int.
        /// </summary>
        public int BackRgb = 0xF6F1E7;
        public string BackImage = "";
        public double BackShow = 70.0;
        public string Logo = "";
        public int LogoAt = 1;
        public string Subtitle = "";
        public string Footer = "";
        public double Size3D = 100.0;
        public double Round3D = 0.8;
        public bool Shadows3D = true;
        public double Tilt = 34.0;
        public bool Plates = true;
        public string FloorNames = "";
    }
}
