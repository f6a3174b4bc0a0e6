using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The stamps that follow the designer's own (ZoningStamps.All): the service symbols and
    /// the site marks, appended in this order once ZoningStamps is first used.
    /// </summary>
    public static class ZoningExtras
    {
        public static void AddStamps(List<ZoningStamps.Stamp> all)
        {
            // ---- service ----
            all.Add(new ZoningStamps.Stamp { Group = "Service", Name = "Loading bay",
                Make = (c, k) => new List<SketchShape> {
                    ZoningStamps.Arrow(ZoningStamps.P(c, k, -1.2,0, 0.4,0, 0.4,0.6), false, 1, 12, "Loading") } });
            all.Add(new ZoningStamps.Stamp { Group = "Service", Name = "Refuse collection",
                Make = (c, k) => new List<SketchShape> {
                    ZoningStamps.Arrow(ZoningStamps.P(c, k, 0,0, 1.1,0), false, 3, 12, "Refuse") } });
            // ---- site ----
            all.Add(new ZoningStamps.Stamp { Group = "Site", Name = "North arrow",
                Make = (c, k) => new List<SketchShape> {
                    ZoningStamps.Arrow(ZoningStamps.P(c, k, 0,-0.8, 0,0.8), false, 6, 13, "N") } });
            all.Add(new ZoningStamps.Stamp { Group = "Site", Name = "Site boundary",
                Make = (c, k) => new List<SketchShape> {
                    ZoningStamps.LineOf(ZoningStamps.P(c, k, -1.5,-1, 1.5,-1, 1.5,1, -1.5,1, -1.5,-1), false, 8, 0, "Site boundary") } });
        }
    }
}
