using System;
using System.Collections.Generic;
using System.Drawing;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>A drawn section/elevation — the tool's whole shape language on a wall, from the side. No plan snippet; whiteboard work.</summary>
    public class SectionSketch
    {
        public string Name = "";
        public int Scale = 100;
        public List<SketchItem> Items = new List<SketchItem>();
        public List<System.Collections.Generic.KeyValuePair<float, string>> Levels = new List<System.Collections.Generic.KeyValuePair<float, string>>(); // elevations (m, up is +) with tags, from the Revit model (read-only)
        public List<System.Collections.Generic.KeyValuePair<float, string>> Grids = new List<System.Collections.Generic.KeyValuePair<float, string>>(); // centrelines (m from the host's left end) with grid names, from the Revit model (read-only)
        public RectangleF Crop = RectangleF.Empty;   // manual cut-out, wall coords (x along, y up): only what's inside shows, and every band's reference is this crop's lower-left corner; empty = the whole wall
        public RectangleF Bounds = RectangleF.Empty; // x = along the wall (m), y = up above the wall line (m)
        public float DepthMin, DepthMax;             // wall-cut (0) to elevation (1), across all drawn items
        public string Note;                          // e.g. scope cuts

        /// <summary>
        /// Call after changing Items or Crop: it recomputes Bounds and the depth range, then
        /// reorders Items.
        /// </summary>
        public void Finish()
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            float dMin = float.MaxValue, dMax = float.MinValue;
            foreach (var it in Items)
            {
                // Pts is read as x,y pairs, and a trailing odd value is ignored.
                for (int i = 0; i + 1 < it.Pts.Length; i += 2)
                {
                    x0 = Math.Min(x0, it.Pts[i]); x1 = Math.Max(x1, it.Pts[i]);
                    y0 = Math.Min(y0, it.Pts[i + 1]); y1 = Math.Max(y1, it.Pts[i + 1]);
                }
                dMin = Math.Min(dMin, it.Depth); dMax = Math.Max(dMax, it.Depth);
            }
            // With no points at all, a 30 × 30 m area is used.
            if (x0 > x1) { x0 = y0 = 0; x1 = y1 = 30; }
            if (!Crop.IsEmpty) // the working area: everything after is measured from its corner
            {
                x0 = Math.Max(x0, Crop.Left); x1 = Math.Min(x1, Crop.Right);
                // In these y-up coordinates, RectangleF's Top is the crop's lower edge and Bottom
                // its upper edge.
                y0 = Math.Max(y0, Crop.Top); y1 = Math.Min(y1, Crop.Bottom);
                if (x0 >= x1 || y0 >= y1) { x0 = Crop.Left; x1 = Crop.Right; y0 = Crop.Top; y1 = Crop.Bottom; } // nothing drawn inside: keep the working area, never nothing
            }
            Bounds = RectangleF.FromLTRB(x0, y0, x1, y1);
            // With no items the range falls back to 0..1.
            DepthMin = dMin > dMax ? 0 : dMin; DepthMax = dMin > dMax ? 1 : dMax;
            // Items end up in ascending Depth. List.Sort is unstable, so items of equal depth may
            // swap.
            Items.Sort((a, b) => a.Depth.CompareTo(b.Depth));
        }
    }
}
