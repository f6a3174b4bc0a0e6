using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// One shape of a zoning diagram as ZoningModel.Draw makes it: filled loops and open lines
    /// in metres, how they are painted, and the label. The same piece is drawn on screen
    /// (ZoningDialog.DrawItem), in a Revit plan (ZoningService.Build) and in 3D (Build3D).
    /// </summary>
    public class ZoneDraw
    {
        /// <summary>Index of the source shape in ZoningParameters.Shapes.</summary>
        public int Shape;
        public ZoneRole Role;
        /// <summary>Palette index or packed custom colour (ZoningModel.IsCustom).</summary>
        public int Color;
        public int Style;
        public int Theme;
        public int Level, Floors = 1;
        public double Lift, Tall;
        public string Font = "";
        public int FontStyle;
        public double FontScale = 1;

        /// <summary>Solid, None, Diagonal, Cross, Dots, Grid, Horizontal or DashDot.</summary>
        public string Pattern = "Solid";
        public bool Outline = true, Thick, Dashed, Dotted, Wash;
        /// <summary>A background piece of another shape (a glow, a gradient step): drawn, never picked.</summary>
        public bool Layer;
        /// <summary>Fill strength in percent; below zero the diagram's own fill is used.</summary>
        public double Strength = -1;

        public List<List<Pt2>> Fill = new List<List<Pt2>>();
        public List<List<Pt2>> Lines = new List<List<Pt2>>();
        public Pt2 TextAt;
        public string Name = "";
        public string Text;
    }
}
