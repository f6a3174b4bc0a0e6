/*
 * Merges overlapping character outlines into clean glyphs by running a Clipper2 non-zero union
 * over all outers and holes, optionally growing them outward, and then simplifying. A final union
 * into a PolyTreeD recovers which contours are outers, holes, or islands inside holes, and Walk
 * rebuilds Glyphs from that tree. If nothing usable comes out, the input list is returned
 * unchanged.
 */
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// One character outline with its counters as holes.
    /// </summary>
    public class Glyph
    {
        /// <summary>
        /// Outer is the character's boundary; Holes holds the counters cut out of it.
        /// </summary>
        public List<Pt2> Outer;
        public List<List<Pt2>> Holes = new List<List<Pt2>>();
    }

    /// <summary>Non-zero union of overlapping glyph outlines, via Clipper2.</summary>
    public static class GlyphUnion
    {
        public static List<Glyph> Merge(List<Glyph> glyphs, double grow)
        {
            var paths = new PathsD();
            foreach (var g in glyphs)
            {
                // Outlines with fewer than three points are skipped, along with their holes.
                if (g.Outer == null || g.Outer.Count < 3) continue;
                // Outers are forced to positive area and holes to negative, so under the non-zero
                // rule a hole's opposite winding cancels its outer and leaves a gap.
                paths.Add(ToPath(g.Outer, true));
                foreach (var h in g.Holes)
                    if (h != null && h.Count >= 3) paths.Add(ToPath(h, false));
            }
            if (paths.Count == 0) return glyphs;

            // 5 is the number of decimal places Clipper keeps when rounding coordinates.
            var unioned = Clipper2Lib.Clipper.Union(paths, null, FillRule.NonZero, 5);

            // Grows the shapes by grow units with round joins, a miter limit of 2 and an arc
            // tolerance of 0.0002.
            if (grow > 0)
                unioned = Clipper2Lib.Clipper.InflatePaths(unioned, grow, JoinType.Round, EndType.Polygon,
                                                           2.0, 5, 0.0002);

            // Removes vertices that deviate from their neighbours by less than 0.0002, treating
            // the paths as closed.
            unioned = Clipper2Lib.Clipper.SimplifyPaths(unioned, 0.0002, true);

            // The union is run again into a tree only to recover outer and hole nesting.
            var tree = new PolyTreeD();
            Clipper2Lib.Clipper.BooleanOp(ClipType.Union, unioned, null, tree, FillRule.NonZero, 5);

            var result = new List<Glyph>();
            Walk(tree, result);
            return result.Count > 0 ? result : glyphs;
        }

        /// <summary>
        /// Top-level children are outers, their children are holes, and anything inside a hole is
        /// an island that becomes its own glyph through recursion.
        /// </summary>
        private static void Walk(PolyPathD node, List<Glyph> result)
        {
            for (int i = 0; i < node.Count; i++)
            {
                var child = node[i];
                if (child.IsHole) { Walk(child, result); continue; }

                var outer = ToPts(child.Polygon);
                // An outer with near-zero area is dropped, but its children are still walked so
                // that nested islands survive.
                if (outer.Count < 3 || System.Math.Abs(Clipper2Lib.Clipper.Area(child.Polygon)) < 1e-6) { Walk(child, result); continue; }

                var g = new Glyph { Outer = outer };
                for (int j = 0; j < child.Count; j++)
                {
                    var hole = child[j];
                    // Holes with area of 1e-7 or less are dropped, a smaller cut-off than the 1e-6
                    // used for outers.
                    if (hole.Polygon != null && hole.Polygon.Count >= 3 && System.Math.Abs(Clipper2Lib.Clipper.Area(hole.Polygon)) > 1e-7)
                        g.Holes.Add(ToPts(hole.Polygon));
                    Walk(hole, result);   // an island inside a counter
                }
                result.Add(g);
            }
        }

        private static PathD ToPath(List<Pt2> pts, bool positive)
        {
            var p = new PathD(pts.Count);
            foreach (var pt in pts) p.Add(new PointD(pt.X, pt.Y));
            if ((Clipper2Lib.Clipper.Area(p) > 0) != positive) p.Reverse();
            return p;
        }

        private static List<Pt2> ToPts(PathD p)
        {
            var list = new List<Pt2>(p?.Count ?? 0);
            if (p != null) foreach (var pt in p) list.Add(new Pt2(pt.x, pt.y));
            return list;
        }
    }
}
