/*
 * Works out where the front view and section cut the facade, and holds the display-name lists for
 * shapes, patterns, kinetic motifs and tilings. SectionCutAt collects each usable piece's and
 * plate's extent along the cut axis as a low/high pair. It then tests candidate cut positions with
 * SectionCutHits, which counts the pairs each cut passes through. The result is cached in the
 * secCut fields, keyed on the layout object, the cut direction and the span, so repeated calls for
 * an unchanged layout skip the scan.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    public partial class FacadeDialog : DialogBase
    {
        /// <summary>One closed region: its polygon and its kind.</summary>
        class MassPoly { public P3[] P; public int Kind; }
        private static readonly string[] BaseShapeNames = {
            "Rectangle", "Circle / Ellipse", "Hexagon", "Triangle", "Diamond", "Octagon", "Star",
            "Cross", "Arch", "Islamic Star", "Capsule Slot", "Leaf", "Morph: Circle to Square",
            "Morph: Polygon 3 to 10", "Morph: Star Points", "Morph: Bloom", "Pentagon", "Squircle",
            "Six-point Star", "12-point Rosette", "Flower", "Gear", "Quatrefoil", "Trefoil",
            "Pointed Gothic Arch", "Horseshoe Arch", "Ogee Arch", "Keyhole",
            "Fish Scale", "Chevron", "Wave Slot", "Parallelogram", "Kite", "Crescent" };
        static readonly string[] ShapeNames = AllShapeNames();

        static readonly string[] PatternNames = {
            "Uniform", "Gradient - Vertical", "Gradient - Horizontal", "Diagonal", "Radial",
            "Ripple", "Wave", "Random", "Attractor Point", "Noise (organic)", "Spiral", "Sunburst",
            "Stripes - Horizontal", "Stripes - Vertical", "Checker", "Diamond",
            "Fade from centre", "Fade from top-left", "Fade from top-right",
            "Fade from bottom-left", "Fade from bottom-right",
            "Geographic outlines (coasts, borders)", "Attractor + diagonal band",
            "Diagonal band", "Your picture (load an image)",
            "Concentric squares", "Cells (scattered points)", "Interference (two sources)",
            "Chevron stripes", "Contour lines (terrain)", "Honeycomb field", "Several peaks" };

        // Footprints of the kinetic/actuated motifs.
        static readonly string[] KineticNames = {
            "Al Bahar (triangular mashrabiya)", "Square pyramids", "Folded triangular pyramids",
            "Rotating rectangles", "Disc flip (circular)", "Hexagonal tiles", "Swing fins (Kiefer)",
            "Brick pixels (wavy)", "Folded diamonds", "Scale petals", "Folding triangles",
            "Star triangle pops", "Petal stars (rhombille)", "Flowing slits / lens beads",
            "Wave discs on rods", "Scooped tiles", "Floating Voronoi tiles",
            "Hexagon pop-outs + Y joints" };

        // The closed girih/star systems.
        static readonly string[] TilingNames = {
            "8-fold stars (square grid)", "6-fold stars (hexagons)", "Triangular weave",
            "Octagon rosettes (4.8.8)", "12-fold rosettes (3.12.12)", "12-fold girih (4.6.12)"
        };

        // Icons for the motif picker.
        static readonly Dictionary<int, Bitmap> motifIcons = new Dictionary<int, Bitmap>();
        static readonly List<int> iconQueue = new List<int>();
        static readonly List<WeakReference> iconWaiters = new List<WeakReference>();

        /// <summary>The plane to show in front view and section, chosen where the layout's filled regions give real cuts: the span's centre is kept unless an off-centre cut crosses clearly more regions.</summary>
        double SectionCutAt(FacadeLayout lay, FacadeParameters p, bool verticalCut)
        {
            // A vertical cut runs across the wall length and a horizontal one across the height,
            // so this is the axis the cut position is measured along.
            double span = verticalCut ? wallL : wallH;
            double mirror = span / 2.0;
            if (lay == null) return mirror;
            // The cache hit compares the layout by reference. It does not compare the parameters
            // p, so a call with the same layout object returns the stored value even when p
            // differs.
            if (lay == secCutOf && verticalCut == secCutVert && span == secCutSpan) return secCutVal;
            List<double> spans = new List<double>();
            foreach (Piece q in lay.Pieces)
            {
                // Outlines with fewer than three points enclose nothing, so they give no region to
                // cut.
                if (q.Outer == null || q.Outer.Count < 3) continue;
                // A piece counts only if it is solid or has a void polygon; pieces with neither
                // are skipped.
                if (!Core.LayoutEngine.IsSolid(p, q) && Core.LayoutEngine.VoidPolygon(p, q) == null) continue;
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (Pt2 w in q.Outer) { double v = verticalCut ? w.X : w.Y; lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
                // The list is flat: even indices hold a region's low edge and odd indices its high
                // edge, and SectionCutHits relies on this pairing.
                spans.Add(lo); spans.Add(hi);
            }
            foreach (Plate q in lay.Plates)
            {
                if (q.Pts == null || q.Pts.Count < 3) continue;
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (P3 w in q.Pts) { double v = verticalCut ? w.X : w.Y; lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
                spans.Add(lo); spans.Add(hi);
            }
            double chosen = mirror;
            if (spans.Count > 0)
            {
                int atMirror = SectionCutHits(spans, mirror);
                int best = atMirror;
                for (int k = 1; k <= 160; k++)
                    for (int s = -1; s <= 1; s += 2)
                    {
                        // The step is span/400 and k runs to 160, so candidates reach ±0.4 span
                        // around the centre. For a 4 m span that means cuts from 0.4 m to 3.6 m in
                        // 1 cm steps. Only a strictly higher count replaces the best, so ties keep
                        // the candidate nearer the centre.
                        double at = mirror + s * k * span / 400.0;
                        int h = SectionCutHits(spans, at);
                        if (h > best) { best = h; chosen = at; }
                    }
                // For example, if the best off-centre cut hits 8 regions, a centre count of 6 (≥
                // 6) keeps the centre and a count of 5 moves the cut.
                if (atMirror >= 0.75 * best) chosen = mirror; // off-centre only for real gains
            }
            secCutOf = lay; secCutVert = verticalCut; secCutSpan = span; secCutVal = chosen;
            return chosen;
        }
        static int SectionCutHits(List<double> spans, double at)
        {
            int n = 0;
            for (int i = 0; i + 1 < spans.Count; i += 2)
                if (spans[i] < at - 1e-6 && spans[i + 1] > at + 1e-6) n++;
            return n;
        }
        public class LinesBox { public List<ClosingLine> L = new List<ClosingLine>(); public int Cur; }
    }
}
