using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    // Supplied by the host (UI): shapes, floor height, type choices and the site's base point.
    public class SketchParameters
    {
        public List<SketchShape> Shapes = new List<SketchShape>();
        public SketchOutput Output = SketchOutput.GenericModel;
        public double FloorHeight = 3.5;
        public string WallType = "";       // empty = first matching wall type
        public string FloorType = "";
        public bool RoofSlab = true;       // slab across the top of each closed shape
        public string MassMaterial = "Pelvatra - White Composite";
        public double GridStep = 1.0;
        public bool MassFloors;
        // Site origin in model coordinates: Revit's 0,0,0 may lie far from the site.
        public double BaseX, BaseY, BaseZ;

        /// <summary>
        /// Returns at least one floor, and a floor height under 1.5 counts as 1.5. Example: 10.5 /
        /// 3.5 gives 3, with the 1e-6 keeping an exact multiple from rounding down to 2.
        /// </summary>
        public static double Floors(SketchShape s, double floorHeight) { return Math.Max(1, Math.Floor(s.Height / Math.Max(1.5, floorHeight) + 1e-6)); }
    }
}
