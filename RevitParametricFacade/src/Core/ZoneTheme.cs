namespace RevitParametricFacade.Core
{
    /// <summary>
    /// One whole-sheet theme (ZoningThemes.All): the back ground, the ink, the fill opacity and
    /// the 14 zone colours. A theme that leaves Back or Ink unset takes white paper and dark ink.
    /// </summary>
    public class ZoneTheme
    {
        public string Name = "";
        /// <summary>The 14 zone colours as {r, g, b}, in ZoningModel.ColorNames order.</summary>
        public int[][] Pal = ZoningModel.Palette;
        /// <summary>Fill opacity in percent, given to the diagram when the theme is chosen.</summary>
        public double Fill = 45;
        public int[] Back = { 255, 255, 255 };
        public int[] Ink = { 34, 34, 34 };
        public bool Dark, Wash;
    }
}
