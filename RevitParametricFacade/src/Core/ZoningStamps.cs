/*
 * Builds a catalogue of named, grouped stamp recipes, each with a Make delegate that turns an
 * anchor point and a scale into new SketchShape objects. A recipe writes its geometry in local
 * units and converts it to world points with P (scaled offset pairs) or ArcPts (a sampled arc). It
 * then wraps the points with Arrow or LineOf, which set the shape kind, profile, style, colour and
 * name. The inline recipes fall under the groups Arrows, Access, Climate, Views and noise, and
 * Lines, and the static constructor passes the list to ZoningExtras to extend.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The designer's stamps — reusable vector marks (arrows both straight
    /// and curved, access and service symbols, climate glyphs, view and noise
    /// marks, landmarks, site lines). Pure data: a stamp places its local
    /// points about an anchor and scale and returns ordinary SketchShapes.
    /// Curved arrows are smooth shapes with an arrowhead at the end.
    /// </summary>
    public static class ZoningStamps
    {
        /// <summary>
        /// One catalogue entry with Name and Group as plain strings. Each inline Make builds a
        /// fresh list and fresh shapes on every call, so two placements of the same stamp never
        /// share a shape object.
        /// </summary>
        public class Stamp
        {
            public string Name;
            public string Group;
            /// <summary>centre point and world scale -> shapes</summary>
            public Func<Pt2, double, List<SketchShape>> Make;
        }

        /// <summary>
        /// Each inline recipe scales local coordinates by k about the anchor c, and all local
        /// values here lie within ±1.6, so no stamp spans more than about 3.2·k world units. For
        /// example, Straight arrow at c=(10,5) with k=2 runs from (8,5) to (12,5). The trailing int
        /// arguments of Arrow and LineOf are the style and colour values, and the colours used here
        /// stay within 0–13.
        /// </summary>
        public static readonly List<Stamp> All = new List<Stamp>
        {
            // ---- arrows ----
            new Stamp { Group = "Arrows", Name = "Straight arrow",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1,0, 1,0), false, 0, 13, null) } },
            new Stamp { Group = "Arrows", Name = "Bold arrow",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1,0, 1,0), false, 1, 0, null) } },
            new Stamp { Group = "Arrows", Name = "Tapered arrow",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1.2,0, 1,0), false, 4, 1, null) } },
            new Stamp { Group = "Arrows", Name = "Curved arrow",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1,-0.4, 0,0.35, 1,-0.4), true, 0, 13, null) } },
            new Stamp { Group = "Arrows", Name = "Bold curved arrow",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1,-0.5, -0.2,0.4, 1,0.1), true, 1, 0, null) } },
            new Stamp { Group = "Arrows", Name = "S-curve arrow",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1.2,0, -0.5,0.45, 0.4,-0.45, 1.2,0), true, 1, 8, null) } },
            new Stamp { Group = "Arrows", Name = "Double-headed arrow",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1,0, 1,0), false, 2, 13, null) } },
            new Stamp { Group = "Arrows", Name = "Right-angle turn",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1,-0.6, 0.3,-0.6, 0.3,0.8), false, 0, 13, null) } },
            new Stamp { Group = "Arrows", Name = "U-turn",
                Make = (c, k) => {
                    // Starts 0.8·k below the left end of the arc and sweeps a half circle of
                    // radius 0.5·k from 180° over the top to 0°. It then drops to 0.8·k below the
                    // right end, which gives 1 + 9 + 1 = 11 points, with the arrow ending at the
                    // lower right.
                    var pts = new List<Pt2> { new Pt2(c.X-0.5*k, c.Y-0.8*k) };
                    pts.AddRange(ArcPts(c, 0.5*k, 180, 0, 8));
                    pts.Add(new Pt2(c.X+0.5*k, c.Y-0.8*k));
                    return new List<SketchShape> { Arrow(pts, true, 0, 13, null) };
                } },
            new Stamp { Group = "Arrows", Name = "Turning (circular)",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(ArcPts(c, 0.7*k, 200, -70, 12), true, 0, 9, null) } },
            new Stamp { Group = "Arrows", Name = "Split (two ways)",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1,0, 0,0, 0.9,0.7), true, 0, 13, null),
                    Arrow(P(c, k, 0,0, 0.9,-0.7), true, 0, 13, null) } },
            new Stamp { Group = "Arrows", Name = "Dashed arrow",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1,0, 1,0), false, 3, 13, null) } },

            // ---- access / circulation ----
            new Stamp { Group = "Access", Name = "Main entrance",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, 0,-1.2, 0,0), false, 1, 0, "Main entrance") } },
            new Stamp { Group = "Access", Name = "Vehicle access",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1.3,0, 0.6,0), false, 1, 8, "Vehicles") } },
            new Stamp { Group = "Access", Name = "Pedestrian access",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1.2,-0.2, -0.3,0.2, 0.8,0), true, 5, 5, "Pedestrians") } },
            new Stamp { Group = "Access", Name = "Service access",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1.1,0, 0.6,0), false, 3, 12, "Service") } },
            new Stamp { Group = "Access", Name = "Emergency exit",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, 0,0, 0,1.1), false, 1, 5, "Exit") } },
            new Stamp { Group = "Access", Name = "Two-way traffic",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1.2,0.18, 1.2,0.18), false, 0, 8, null),
                    Arrow(P(c, k, 1.2,-0.18, -1.2,-0.18), false, 0, 8, null) } },
            new Stamp { Group = "Access", Name = "Parking flow",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1,-0.5, 0.6,-0.5, 0.6,0.5, -0.6,0.5), false, 3, 8, "Parking") } },

            // ---- climate ----
            new Stamp { Group = "Climate", Name = "Prevailing wind",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1.3,0.5, -0.4,0.75, 0.6,0.5), true, 0, 7, null),
                    Arrow(P(c, k, -1.4,0, -0.5,0.25, 0.7,0), true, 0, 7, "Wind"),
                    Arrow(P(c, k, -1.3,-0.5, -0.4,-0.25, 0.6,-0.5), true, 0, 7, null) } },
            new Stamp { Group = "Climate", Name = "Summer breeze",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1.2,0.3, 0,0.55, 1,0.3), true, 0, 6, null),
                    Arrow(P(c, k, -1.2,-0.3, 0,-0.05, 1,-0.3), true, 0, 6, "Summer breeze") } },
            new Stamp { Group = "Climate", Name = "Winter wind",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1.2,0.3, 1,0.3), false, 1, 9, null),
                    Arrow(P(c, k, -1.2,-0.3, 1,-0.3), false, 1, 9, "Winter wind") } },
            new Stamp { Group = "Climate", Name = "Sun path (east to west)",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(ArcPts(c, 1.1*k, -10, 190, 16), true, 0, 2, "Sun path") } },
            new Stamp { Group = "Climate", Name = "Morning sun",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, 1.6,0.6, -0.4,0), false, 1, 2, "Morning sun") } },
            new Stamp { Group = "Climate", Name = "Afternoon sun (hot)",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1.6,0.6, 0.4,0), false, 1, 1, "Hot afternoon sun") } },
            new Stamp { Group = "Climate", Name = "Rain water flow",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, 0,1, 0.2,0.3, -0.1,-0.4, 0.1,-1.0), true, 3, 8, "Drainage") } },

            // ---- views and noise ----
            new Stamp { Group = "Views and noise", Name = "Good view",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, 0,0, 1.3,0), false, 1, 5, "View"),
                    Arrow(P(c, k, 0,0, 1.1,0.6), false, 0, 5, null),
                    Arrow(P(c, k, 0,0, 1.1,-0.6), false, 0, 5, null) } },
            new Stamp { Group = "Views and noise", Name = "View to block",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, 0,0, 1.2,0), false, 3, 13, "Poor view") } },
            new Stamp { Group = "Views and noise", Name = "Noise source",
                Make = (c, k) => new List<SketchShape> {
                    Arrow(P(c, k, -1.2,0, -0.9,0.3, -0.6,-0.3, -0.3,0.3, 0,-0.3, 0.3,0.3, 0.8,0),
                        false, 0, 0, "Noise") } },
            new Stamp { Group = "Views and noise", Name = "Landmark",
                Make = (c, k) => {
                    // Unlike the other inline stamps, the landmark is built from the anchor alone,
                    // with true as the third FromPoints argument. Its radius is set afterwards to
                    // 0.45·k (0.9 world units at k=2), and its Profile of 1 differs from Arrow's 2
                    // and LineOf's 3.
                    var circle = SketchShape.FromPoints(SketchKind.Circle,
                        new List<Pt2> { c }, true);
                    circle.R = 0.45 * k; circle.Profile = 1; circle.Style = 3;
                    circle.Color = 10; circle.Name = "Landmark";
                    return new List<SketchShape> { circle };
                } },

            // ---- lines ----
            new Stamp { Group = "Lines", Name = "Axis line",
                Make = (c, k) => new List<SketchShape> {
                    LineOf(P(c, k, -1.5,0, 1.5,0), false, 4, 13, "Axis") } },
            new Stamp { Group = "Lines", Name = "Setback line",
                Make = (c, k) => new List<SketchShape> {
                    LineOf(P(c, k, -1.5,0, 1.5,0), false, 2, 0, "Setback") } },
            new Stamp { Group = "Lines", Name = "Green buffer",
                Make = (c, k) => new List<SketchShape> {
                    LineOf(P(c, k, -1.5,0, -0.5,0.2, 0.5,-0.2, 1.5,0), true, 5, 5,
                        "Green buffer") } },
            new Stamp { Group = "Lines", Name = "Edge / wall",
                Make = (c, k) => new List<SketchShape> {
                    LineOf(P(c, k, -1.5,0, 1.5,0), false, 1, 13, null) } },
        };

        /// <summary>
        /// Runs after the field initialiser has filled All with the inline stamps, so
        /// ZoningExtras.AddStamps receives the complete inline list. Anything it appends is in
        /// place before code outside the class can read All.
        /// </summary>
        static ZoningStamps()
        {
            ZoningExtras.AddStamps(All);
        }

        /// <summary>
        /// Picks SketchKind.Smooth when smooth is true and Poly otherwise, passing false as the
        /// third FromPoints argument just as LineOf does. It fixes Profile at 2 and turns a null
        /// name into an empty string, so a stamped shape's Name is never null.
        /// </summary>
        internal static SketchShape Arrow(List<Pt2> pts, bool smooth, int style,
                                          int color, string name)
        {
            var s = SketchShape.FromPoints(smooth ? SketchKind.Smooth : SketchKind.Poly,
                pts, false);
            s.Profile = 2;
            s.Style = style; s.Color = color; s.Name = name ?? "";
            return s;
        }
        /// <summary>
        /// Same as Arrow except Profile is 3. The inline stamps use it only for the Lines group:
        /// axis, setback, green buffer and edge.
        /// </summary>
        internal static SketchShape LineOf(List<Pt2> pts, bool smooth, int style,
                                           int color, string name)
        {
            var s = SketchShape.FromPoints(smooth ? SketchKind.Smooth : SketchKind.Poly,
                pts, false);
            s.Profile = 3; s.Style = style; s.Color = color; s.Name = name ?? "";
            return s;
        }
        // local (x,y) in stamp units -> world points about the anchor
        internal static List<Pt2> P(Pt2 c, double k, params double[] xy)
        {
            // Reads xy in (x, y) pairs. An empty array gives an empty list, and an odd trailing
            // value is ignored because the loop needs i+1 in range; for example, P((0,0), 2, 1, 2,
            // 3) returns only (2,4).
            var list = new List<Pt2>();
            for (int i = 0; i + 1 < xy.Length; i += 2)
                list.Add(new Pt2(c.X + xy[i] * k, c.Y + xy[i + 1] * k));
            return list;
        }
        /// <summary>
        /// Returns n+1 points from angle a0 to a1 in degrees with both ends included. The sweep
        /// runs counter-clockwise when a1 &gt; a0 and clockwise when a1 &lt; a0. For example,
        /// c=(0,0), r=1, 180→0, n=2 gives (−1,0), (0,1), (1,0); the inline stamps pass n of 8 to
        /// 16.
        /// </summary>
        internal static List<Pt2> ArcPts(Pt2 c, double r, double a0, double a1, int n)
        {
            var list = new List<Pt2>();
            for (int i = 0; i <= n; i++)
            {
                // Interpolates linearly in degrees, then converts to radians, so a sweep may
                // exceed 180°. Sun path covers −10→190 (200°), and Turning covers 200→−70 (270°
                // clockwise).
                double t = (a0 + (a1 - a0) * i / n) * Math.PI / 180.0;
                list.Add(new Pt2(c.X + r * Math.Cos(t), c.Y + r * Math.Sin(t)));
            }
            return list;
        }
    }
}
