/*
 * Builds a 2D concept diagram of how a massing evolves, with MorphologyParameters holding the
 * settings. Study gets one list of mass pieces per stage from MorphologyModel.Evolve and shifts
 * each stage sideways by its StepOffsets value. It draws each stage's footprint loops, then adds a
 * labelled dot per stage and an arrow between neighbouring stages. All footprints are measured
 * first, because the dot row and arrow height depend on the Y extent of every drawn cell.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public class MorphologyParameters
    {
        public MorphShape Shape;
        public double Width = 30, Depth = 20, Height = 40;
        public List<MorphStep> Steps = new List<MorphStep>();
        public bool AllSteps = true;
        public double Gap = 0.6;
        public bool Arrows = false, Plans = false;
        public int PlansIn;
        public double BaseX, BaseY, BaseZ;
        public bool Labels = true, SourceStages = false;
        public List<UserArrow> UserArrows = new List<UserArrow>();
        public bool Drivers = true, StepMetrics = true;
        public int Seed = 3, Smooth = 2;
        public string MassMaterial = "Pelvatra - White Composite";
        public string AccentMaterial = "Pelvatra - Terracotta";
        public string Source = "", SourceName = "", StageNames = "";
        public int LabelPlace = 0, LabelAlign, NumberStyle;
        public int Marker = 0, MarkerPlace = 0, ArrowLine = 0;
        public string LabelFont = "Segoe UI";
        public bool LabelBold = true, LabelUpper = true;
        public double LabelSize = 1, LabelGap = 1;
        public double MarkerSize = 1, ArrowWidth = 1;
    }

    public static class MorphologyPlans
    {
        /// <summary>
        /// Makes a closed polygon with profile 0; a null name is stored as an empty string.
        /// </summary>
        private static SketchShape Zone(List<Pt2> pts, int color, int style, string name)
        {
            SketchShape s = SketchShape.FromPoints(SketchKind.Polygon, pts, true);
            s.Profile = 0; s.Color = color; s.Style = style; s.Name = name ?? "";
            return s;
        }

        /// <summary>
        /// If Evolve yields no stages, the result has no shapes. Arrow width scales with the larger
        /// plan side, e.g. Width 30 and Depth 20 give max(0.6, 30*0.04) = 1.2.
        /// </summary>
        public static ZoningParameters Study(MorphologyParameters p, int theme = 0)
        {
            ZoningParameters c = new ZoningParameters { Study = "Concept", ClipToSite = false,
                ShowAreas = false, Fill = 55, Theme = theme, Legend = false,
                ArrowWidth = Math.Max(0.6, Math.Max(p.Width, p.Depth) * 0.04) };
            List<List<MassPiece>> v = MorphologyModel.Evolve(p);
            if (v.Count == 0) return c;

            int from = p.AllSteps ? 0 : v.Count - 1;
            double[] off = MorphologyModel.StepOffsets(p, v);
            double outer = Math.Max(p.Width, p.Depth);

            // Per-cell bounding box, used to place the dot and arrow row.
            List<double[]> boxes = new List<double[]>();
            // top tracks the smallest Y and bottom the largest Y over all drawn cells.
            double top = double.MaxValue, bottom = double.MinValue;
            for (int t = from; t < v.Count; t++)
            {
                double d = p.AllSteps ? off[t] : 0;
                List<MassPiece> cell = new List<MassPiece>(v[t]);
                // Sorting by top elevation (Z + H) adds higher pieces later, so they come after
                // lower ones in the shape list.
                cell.Sort((a, b) => (a.Z + a.H).CompareTo(b.Z + b.H));
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (MassPiece pc in cell)
                {
                    // A Tag 1 piece counts as new only after the first drawn stage.
                    bool fresh = pc.Tag == 1 && t > from;
                    foreach (List<Pt2> loop in pc.Loops)
                    {
                        if (loop.Count < 3) continue;
                        List<Pt2> shifted = new List<Pt2>(loop.Count);
                        foreach (Pt2 q in loop)
                        {
                            Pt2 r = new Pt2(q.X + d, q.Y);
                            shifted.Add(r);
                            x0 = Math.Min(x0, r.X); x1 = Math.Max(x1, r.X);
                            y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y);
                        }
                        // Loops with negative signed area get colour 5. Tag 2 pieces get colour 13
                        // with style 1, new pieces colour 1 with style 1, and the rest colour 13
                        // with style 0.
                        if (MorphologyModel.Area(loop) < 0)
                            c.Shapes.Add(Zone(shifted, 5, 0, ""));
                        else if (pc.Tag == 2)
                            c.Shapes.Add(Zone(shifted, 13, 1, ""));
                        else
                            c.Shapes.Add(Zone(shifted, fresh ? 1 : 13, fresh ? 1 : 0, ""));
                    }
                }
                // A stage with no usable loop adds null, which keeps boxes aligned with stages for
                // the second loop's k index.
                if (x0 > x1) { boxes.Add(null); continue; }
                boxes.Add(new double[] { x0, y0, x1, y1 });
                top = Math.Min(top, y0); bottom = Math.Max(bottom, y1);
            }
            int k = 0;
            for (int t = from; t < v.Count && k < boxes.Count; t++, k++)
            {
                double[] bx = boxes[k];
                if (bx == null) continue;
                // The dot sits at the cell's centre X and 0.22 × outer past the smallest Y. For
                // outer 30 that is 6.6 beyond it, and the radius is max(0.1, 0.6) = 0.6.
                SketchShape dot = SketchShape.FromPoints(SketchKind.Circle,
                    new List<Pt2> { new Pt2((bx[0] + bx[2]) / 2, top - outer * 0.22) }, true);
                dot.R = Math.Max(0.1, outer * 0.02);
                dot.Profile = 4; dot.Color = 13;                       // dark
                dot.Name = MorphologyModel.StepLabel(p, t);
                c.Shapes.Add(dot);
                // Directional arrow between consecutive cells
                if (k + 1 >= boxes.Count) continue;
                double[] nx = boxes[k + 1];
                if (nx == null) continue;
                // The arrow is drawn only when the gap exceeds 0.15 × outer, for example 4.5 when
                // outer is 30. It runs at mid Y and is trimmed by a quarter of the gap at each
                // end, so a gap of 10 gives a line from bx[2]+2.5 to nx[0]-2.5.
                double gap = nx[0] - bx[2];
                double mid = (top + bottom) / 2;
                if (gap <= outer * 0.15) continue;
                SketchShape line = SketchShape.FromPoints(SketchKind.Polygon,
                    new List<Pt2> { new Pt2(bx[2] + gap * 0.25, mid), new Pt2(nx[0] - gap * 0.25, mid) }, false);
                line.Profile = 2; line.Color = 13; line.Style = 6; line.Name = "";
                c.Shapes.Add(line);
            }
            return c;
        }
    }
}
