namespace RevitParametricFacade.Core
{
    /// <summary>
    /// What a section or elevation is dimensioned for. Kept on the dimensions it made (as
    /// name=value pairs), so Edit and the follow-up reopen the same settings. The defaults are
    /// those the window opens with.
    /// </summary>
    public class DimViewOptions
    {
        // heights
        public bool Levels = true;
        public bool Slabs = true;
        public bool Tops = true;
        public bool Overall = true;
        public bool Spots = true;
        public bool Openings = true;
        /// <summary>Left, Right or Both: where the height strings go.</summary>
        public string Side = "Left";
        // widths
        public bool Walls = true;
        public bool WidthOverall = true;
        public bool Grids = true;
        public bool GridOverall = true;
        public bool OpeningWidths = true;
        /// <summary>Top or Bottom: where the grid strings go.</summary>
        public string GridSide = "Top";
        // spacing on paper
        public double FirstMm = 10;
        public double GapMm = 7;
        /// <summary>The dimension type by name; empty for the project default.</summary>
        public string DimType = "";
        /// <summary>Delete the strings Pelvatra made in the view before.</summary>
        public bool Replace;
        public bool SmartText = true;
    }
}
