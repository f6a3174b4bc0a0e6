using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The geographic pattern: land of a chosen region as a 0..1 value over the facade. The
    /// coastline and border outlines are map data built into the add-in; this source carries
    /// none, so the map is blank: every point reads as open sea (0).
    /// </summary>
    public static class WorldMap
    {
        /// <summary>The map settings of one facade, as FacadeParameters carries them.</summary>
        public class FacadeLike
        {
            public string Region = "World";
            public double Others, Soft, Zoom = 1;
            public bool Borders, Fill;
        }

        /// <summary>The areas a facade can show (the whole globe, with or without Antarctica).</summary>
        public static List<string> RegionNames()
        {
            return new List<string> { "World", "World without Antarctica" };
        }

        /// <summary>Land value at facade point (u, v), both 0..1, on a facade of the given
        /// aspect: with no outline data every point is sea.</summary>
        public static double Value(FacadeLike m, double u, double v, double aspect) { return 0; }
    }
}
