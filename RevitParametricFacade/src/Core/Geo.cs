using System;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Latitude and longitude to local metres around an origin and back: x east, y north. A degree
    /// of latitude is about 111320 m and a degree of longitude shrinks with the cosine of the
    /// origin's latitude, the same figures the map reads use for their boxes.
    /// </summary>
    public static class Geo
    {
        const double M = 111320.0;

        /// <summary>
        /// The cosine is floored at 0.05 near the poles, so a metre of x never becomes infinite
        /// degrees.
        /// </summary>
        static double East(double lat0) { return M * Math.Max(0.05, Math.Cos(lat0 * Math.PI / 180.0)); }

        /// <summary>Metres east and north of (lat0, lon0) for the point (lat, lon).</summary>
        public static Pt2 ToLocal(double lat0, double lon0, double lat, double lon)
        {
            return new Pt2((lon - lon0) * East(lat0), (lat - lat0) * M);
        }

        /// <summary>Latitude and longitude, in that order, of the point x m east and y m north of
        /// (lat0, lon0).</summary>
        public static double[] ToLatLon(double lat0, double lon0, double x, double y)
        {
            return new[] { lat0 + y / M, lon0 + x / East(lat0) };
        }
    }
}
