// THE EVOLUTION ENGINE - program the mass, step by step.
//
// A mass is a stack of PRISMS (MassPiece rings and heights). Every step of
// the script works on the mass the previous steps left, so Stack then Twist
// then Taper gives the classic "evolving tower". Smooth steps (twist, taper,
// bulge, lean) give a prism SECTIONS along its height: between sections
// every plane interpolates linearly, so blocks deform instead of melting.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Static model that turns MorphologyParameters into a sequence of mass states and back into
    /// script text. Evolve runs the steps, Apply carries out one step on the selected pieces, and
    /// the geometry helpers cut, offset and map plans with Clipper2. The layout, label and script
    /// members serve the strip display and the text editor.
    /// </summary>
    public static class MorphologyModel
    {
        /// <summary>
        /// Cap on pieces per state. Apply also divides it by the number of chosen pieces to bound
        /// Count, so 300 chosen pieces allow at most 5 parts each.
        /// </summary>
        public const int MaxPieces = 1500;       // keep it smooth, and Revit-solvable
        /// <summary>
        /// Number of decimal places handed to every Clipper2 call as its precision, so clipped and
        /// offset coordinates are rounded to 0.0001. Changing it changes the result of every
        /// boolean and offset.
        /// </summary>
        private const int Prec = 4;

        // Problems the last Evolve hit (a step that threw), shown instead of
        // an alert, so a sketchy idea cannot open a modal.
        [ThreadStatic] public static List<string> Problems;

        /// <summary>
        /// Filled by Presets on its first call and reused after that. Unlike the caches below it is
        /// a plain static, shared by every thread.
        /// </summary>
        private static Dictionary<string, MorphologyParameters> presets;

        // the last decoded source text and its stages, cached per thread
        [ThreadStatic] private static string decodedText;
        /// <summary>
        /// Copies of the stages decoded from decodedText. DecodeStages hands out fresh copies of
        /// these and never the cached lists, so callers may edit what they receive.
        /// </summary>
        [ThreadStatic] private static List<List<MassPiece>> decoded;

        // ---------- geometry core ----------

        // Evolve FAILS SOFT: a step that throws keeps the previous state, and
        // the run continues, plus one Problems entry. A run is also capped
        // at MaxPieces pieces per state.
        public static List<List<MassPiece>> Evolve(MorphologyParameters p)
        {
            // A new list each run, so Problems only reports the latest Evolve on this thread.
            Problems = new List<string>();
            // State number used in problem messages. State 1 is the starting mass, so the first
            // script step reports as step 2, or as step 4 after three source stages.
            int stage = 1;
            List<List<MassPiece>> states = new List<List<MassPiece>>();

            // An empty or null Source decodes to an empty list, which selects the generated
            // starting shape below.
            List<List<MassPiece>> src = DecodeStages(p.Source);
            List<MassPiece> current;
            // Source stages become separate states only when SourceStages is set. Otherwise only
            // the first decoded stage is used as the start.
            if (src.Count > 0 && p.SourceStages)
            {
                // EVERY revit stage becomes its own state; instruction steps
                // then ride on the last one
                HashSet<string> prev = null;
                // The first stage has no predecessor, so all its pieces get Tag 0. In later
                // stages, a piece whose Key was absent from the stage before is tagged 1.
                foreach (List<MassPiece> stage0 in src)
                {
                    List<MassPiece> state = Copy(stage0);
                    HashSet<string> now = new HashSet<string>();
                    foreach (MassPiece q in state)
                    {
                        now.Add(q.Key);
                        q.Tag = (prev == null || prev.Contains(q.Key)) ? 0 : 1;
                    }
                    prev = now;
                    states.Add(state);
                }
                // Steps work on a copy of the last stage, so they never alter the state objects
                // already stored in states.
                current = Copy(src[src.Count - 1]);
                // Continues the numbering after the source stages; three stages leave stage at 3.
                stage = states.Count;
            }
            else
            {
                // Without stage mode a source still replaces the generated volume, but only its
                // first stage is used.
                current = src.Count > 0 ? Copy(src[0])
                    : new List<MassPiece> { Initial(p) };
                states.Add(Copy(current));
            }
            // Seeded from the parameters, so the same script gives the same random selections,
            // erosion and push/pull heights. Draws are consumed in step order, so editing one
            // random step changes the draws of every later step.
            Random rnd = new Random(p.Seed);

            foreach (MorphStep s in p.Steps)
            {
                // Snapshot with two uses: rollback if the step throws, and the Key set that
                // decides which pieces count as new.
                List<MassPiece> before = Copy(current);
                stage++;
                // Any exception from Apply, including one from a Clipper2 call, is caught here, so
                // one bad step never stops the script.
                try { current = Apply(current, s, p, rnd); }
                catch (Exception ex)
                {
                    current = before;                       // fail soft: skip the step
                    Problems.Add("step " + stage + " (" + s.Op + "): " + ex.Message);
                }
                // degenerate leftovers never reach the solid stage
                current.RemoveAll(q => q.Loops.Count == 0 || q.H < 0.05
                    || Math.Abs(Area(q.Loops)) < 0.01);
                // ONE run can never grow without bound
                if (current.Count > MaxPieces) current = current.GetRange(0, MaxPieces);

                // new geometry becomes selectable (Tag 1), the step's own
                // addenda (Tag 2) stay as they are, the rest stays plain
                HashSet<string> had = new HashSet<string>();
                // Comparison is by Key, so a piece that keeps its Key after a step stays Tag 0.
                // After a failed step every piece matches and nothing is marked new.
                foreach (MassPiece q in before) had.Add(q.Key);
                foreach (MassPiece q in current)
                    if (q.Tag != 2) q.Tag = had.Contains(q.Key) ? 0 : 1;
                // Each stored state is a copy, so later steps that change current cannot reach
                // back into it.
                states.Add(Copy(current));
            }
            // One state per source stage (or one starting state), plus exactly one per step,
            // failed steps included.
            return states;
        }

        /// <summary>
        /// Deep copy: a new list with each piece Clone()d, so edits to the list or to its pieces
        /// leave the input alone.
        /// </summary>
        private static List<MassPiece> Copy(List<MassPiece> l)
        {
            List<MassPiece> o = new List<MassPiece>(l.Count);
            foreach (MassPiece q in l) o.Add(q.Clone());
            return o;
        }

        // The object the designer starts from
        public static MassPiece Initial(MorphologyParameters p)
        {
            // Each dimension is clamped to at least 1, so zero or negative settings still yield a
            // solid.
            double W = Math.Max(1, p.Width), D = Math.Max(1, p.Depth);
            return new MassPiece { H = Math.Max(1, p.Height), Loops = ShapeLoops(p.Shape, W, D) };
        }

        /// <summary>
        /// Builds the plan loops of a starting shape, centred on the origin and spanning W by D.
        /// Outer rings wind counter-clockwise (positive Area) and the courtyard hole clockwise.
        /// </summary>
        public static List<List<Pt2>> ShapeLoops(MorphShape s, double W, double D)
        {
            List<List<Pt2>> r = new List<List<Pt2>>();
            double hw = W / 2, hd = D / 2;
            switch (s)
            {
                case MorphShape.RoundedBox:
                    // Corner radius is 18% of the shorter side, 3.6 for a 30 × 20 box. Round may
                    // settle on a smaller radius if the first one loses too much area.
                    r = Round(new List<List<Pt2>> { Rect(0, 0, W, D) }, Math.Min(W, D) * 0.18);
                    break;
                case MorphShape.Cylinder:
                    // A circle of diameter min(W, D) approximated by 72 points, so a 30 × 20
                    // setting gives a 20 m circle.
                    r.Add(Ellipse(0, 0, Math.Min(W, D) / 2, Math.Min(W, D) / 2, 72));
                    break;
                case MorphShape.Ellipse:
                    r.Add(Ellipse(0, 0, hw, hd, 72));
                    break;
                case MorphShape.Triangle:
                    r.Add(new List<Pt2> { new Pt2(-hw, -hd), new Pt2(hw, -hd), new Pt2(0, hd) });
                    break;
                case MorphShape.Hexagon:
                    // With no rotation a vertex sits on each end of the x axis, so the hexagon
                    // spans the full W but only about 0.87 D.
                    r.Add(Poly(6, hw, hd, 0)); break;
                case MorphShape.Octagon:
                    // Rotating by π/8 puts flat sides rather than vertices on the axes.
                    r.Add(Poly(8, hw, hd, Math.PI / 8)); break;
                case MorphShape.LShape:
                    // Both arms are 42% of the bounding size thick, running along the -y and -x
                    // edges.
                    r.Add(new List<Pt2> { new Pt2(-hw, -hd), new Pt2(hw, -hd), new Pt2(hw, -hd + D * 0.42), new Pt2(-hw + W * 0.42, -hd + D * 0.42), new Pt2(-hw + W * 0.42, hd), new Pt2(-hw, hd) });
                    break;
                case MorphShape.UShape:
                {
                    // Gives legs 0.3 W wide and a 0.4 W wide opening on the +y side that reaches
                    // down to 0.35 D above the -y edge. For 30 × 20 that is 9 m legs, a 12 m
                    // opening and a 7 m deep base.
                    double nx = W * 0.30, ny = D * 0.35;      // notch width/depth off the south edge
                    r.Add(new List<Pt2>
                    {
                        new Pt2(-hw, -hd), new Pt2(hw, -hd), new Pt2(hw, hd), new Pt2(hw - nx, hd),
                        new Pt2(hw - nx, -hd + ny), new Pt2(-hw + nx, -hd + ny), new Pt2(-hw + nx, hd), new Pt2(-hw, hd)
                    });
                    break;
                }
                case MorphShape.TShape:
                {
                    // The stem is 0.36 W wide and rises from the -y edge; the bar spans the full
                    // width along the +y edge.
                    double bw = W * 0.18, bh = D * 0.40;      // stem half width / bar depth
                    r.Add(new List<Pt2>
                    {
                        new Pt2(-bw, -hd), new Pt2(bw, -hd), new Pt2(bw, hd - bh), new Pt2(hw, hd - bh),
                        new Pt2(hw, hd), new Pt2(-hw, hd), new Pt2(-hw, hd - bh), new Pt2(-bw, hd - bh)
                    });
                    break;
                }
                case MorphShape.Cross:
                {
                    // Both arms are 0.36 of the bounding width and depth thick and cross at the
                    // centre.
                    double bw = W * 0.18, bd = D * 0.18;      // arm half widths
                    r.Add(new List<Pt2>
                    {
                        new Pt2(-bw, -hd), new Pt2(bw, -hd), new Pt2(bw, -bd), new Pt2(hw, -bd),
                        new Pt2(hw, bd), new Pt2(bw, bd), new Pt2(bw, hd), new Pt2(-bw, hd),
                        new Pt2(-bw, bd), new Pt2(-hw, bd), new Pt2(-hw, -bd), new Pt2(-bw, -bd)
                    });
                    break;
                }
                case MorphShape.Courtyard:
                {
                    // outer ring + an inner hole (wound opposite) - the
                    // classic courtyard block
                    r.Add(Rect(0, 0, W, D));
                    // The hole is half the outer size in each direction, so the plan area is 0.75
                    // W D, 450 m² for 30 × 20.
                    List<Pt2> hole = Rect(0, 0, W * 0.5, D * 0.5);
                    hole.Reverse();
                    r.Add(hole);
                    break;
                }
                case MorphShape.Arc:
                    // The bar is bent 110° along x; Bend shows how the offset across the bar maps
                    // to radius.
                    r.Add(Rect(0, 0, W, D * 0.45));           // a low bar, bent into an arc
                    r = Bend(r, 110 * Math.PI / 180.0, 1);
                    break;
                // The +y edge is 55% as long as the -y edge.
                case MorphShape.Trapezoid: r.Add(new List<Pt2> { new Pt2(-hw, -hd), new Pt2(hw, -hd), new Pt2(hw * 0.55, hd), new Pt2(-hw * 0.55, hd) }); break;
                // Box and any unlisted shape fall back to the full rectangle.
                default: r.Add(Rect(0, 0, W, D)); break;
            }
            return r;
        }

        // ---------- applying one step ----------

        private static List<MassPiece> Apply(List<MassPiece> pieces, MorphStep s, MorphologyParameters p, Random rnd)
        {
            // Indices into pieces. The set never holds Tag 2 pieces, and an empty or unmatched
            // selector falls back to every selectable piece.
            HashSet<int> sel = Select(pieces, s.On, rnd);
            List<MassPiece> next = new List<MassPiece>();
            List<MassPiece> chosen = new List<MassPiece>();
            for (int i = 0; i < pieces.Count; i++) if (sel.Contains(i)) chosen.Add(pieces[i]);
            // Only reached when every piece is Tag 2 or there are no pieces; the state then passes
            // through unchanged.
            if (chosen.Count == 0) return Copy(pieces);

            // Count is clamped between 1 and MaxPieces divided by the chosen pieces: Count 8 on
            // 300 pieces gives 5, and Count 0 gives 1.
            int n = Math.Max(1, Math.Min(s.Count, Math.Max(1, MaxPieces / Math.Max(1, chosen.Count))));
            double amt = s.Amount;
            // Vertical span of the selection. It is the reference for the smooth steps' height
            // fraction and for frac below.
            double z0 = double.MaxValue, z1 = double.MinValue;
            foreach (MassPiece q in chosen) { z0 = Math.Min(z0, q.Z); z1 = Math.Max(z1, q.Z + q.H); }

            // selection footprint: the smooth steps and some row steps read
            // the footprint THEY act on, not the whole mass
            double fx0, fx1, fy0, fy1;
            // Footprint of all chosen pieces, deformed sections included. C, the default axis and
            // the copy steps all work from it.
            Bounds(chosen, out fx0, out fx1, out fy0, out fy1);
            Pt2 C = new Pt2((fx0 + fx1) / 2, (fy0 + fy1) / 2);
            // Axis 1 is x and 2 is y. When unset, the longer side of the selection footprint is
            // used, x on a tie.
            int ax = s.Axis != 0 ? s.Axis : (fx1 - fx0 >= fy1 - fy0 ? 1 : 2);

            // "Section smooth" (settings): 1 taut, 2 classic, 3 dense
            int seg = p.Smooth <= 1 ? 10 : (p.Smooth >= 3 ? 40 : 22);

            // deform the selected pieces: volume morphing with sections
            System.Func<System.Func<double, MorphSec>, List<MassPiece>> deformAll = g =>
            {
                // Every piece is cloned, selected or not, so the result never shares pieces with
                // the input.
                List<MassPiece> r = new List<MassPiece>();
                for (int i = 0; i < pieces.Count; i++)
                {
                    MassPiece q = pieces[i].Clone();
                    // The shaping function receives the height fraction across the whole
                    // selection, not per piece, so a stack of floors twists as one tower.
                    if (sel.Contains(i) && q.Tag != 2) Deform(q, g, z0, z1, seg);
                    r.Add(q);
                }
                return r;
            };

            // The smooth ops return from this switch; every other op is handled per piece in the
            // loop below.
            switch (s.Op)
            {
                // Rotation about the selection centre, rising from 0 at the bottom to amt degrees
                // at the top; amt 60 turns mid height by 30°.
                case MorphOp.Twist: return deformAll(t => Rot(C, amt * Math.PI / 180.0 * t));
                // Scale goes from 1 at the bottom to amt at the top, with amt floored at 0.05; amt
                // 0.6 gives 0.8 at mid height.
                case MorphOp.Taper: return deformAll(t => ScaleAt(C, 1 + (Math.Max(0.05, amt) - 1) * t));
                // The sine is 0 at both ends and 1 at mid height, so the ends keep their size and
                // the middle scales by amt; 1.3 swells it by 30%.
                case MorphOp.Bulge: return deformAll(t => ScaleAt(C, 1 + (Math.Max(0.05, amt) - 1) * Math.Sin(Math.PI * t)));
                // Translation along the selection axis that grows to amt at the top, a shear with
                // the base fixed.
                case MorphOp.Lean: return deformAll(t => new MorphSec { Br = (ax == 1 ? amt : 0) * t, Bi = (ax == 2 ? amt : 0) * t });
            }

            // Each selected piece is replaced by zero or more pieces in next. Unselected and Tag 2
            // pieces are carried over as clones, so relative order is kept.
            for (int o = 0; o < pieces.Count; o++)
            {
                MassPiece q = pieces[o];
                if (!sel.Contains(o) || q.Tag == 2) { next.Add(q.Clone()); continue; }
                double x0, x1, y0, y1;
                // Bounds of the base plan only, ignoring sections, so cut rectangles are placed on
                // the undeformed outline.
                Bounds(q.Loops, out x0, out x1, out y0, out y1);
                double w = x1 - x0, dd = y1 - y0;
                double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
                // Per-piece axis, unlike ax, which comes from the whole selection; a tie picks x.
                int aax = s.Axis != 0 ? s.Axis : (w >= dd ? 1 : 2);
                double zMid = q.Z + q.H / 2;
                // Where the piece's mid-height sits in the selection span, from 0 at the bottom to
                // 1 at the top. A flat selection gives 0.
                double frac = z1 - z0 < 1e-6 ? 0 : (zMid - z0) / (z1 - z0);

                switch (s.Op)
                {
                        case MorphOp.Split: {
                            double axLen = aax == 1 ? w : dd;
                            // The gap is capped at 80% of an even share. With w 30, n 3 and amt 2
                            // the gap is 2 and each part is (30 − 4) / 3 ≈ 8.67 long; amt 20 would
                            // be cut to 8.
                            double gap = Math.Max(0, Math.Min(amt, axLen / n * 0.8));
                            double part = (axLen - gap * (n - 1)) / n;
                            for (int i = 0; i < n; i++) {
                                double a0 = (aax == 1 ? x0 : y0) + i * (part + gap), a1 = a0 + part;
                                // The cutter overshoots the piece by 1 across the axis, so the
                                // strip covers it fully.
                                List<Pt2> cuter = aax == 1 ? RectXY(a0, a1, y0 - 1, y1 + 1) : RectXY(x0 - 1, x1 + 1, a0, a1);
                                // A strip may yield several pieces when an L or U outline falls
                                // apart into disconnected regions.
                                AddCut(next, q, Clip(q.Loops, cuter, ClipType.Intersection));
                            }
                            continue;
                        }
                        case MorphOp.Shift: {
                            // Even and odd positions in the selection shift in opposite
                            // directions; a single selected piece shifts by +amt.
                            int k = IndexIn(sel, o);
                            double off = sel.Count <= 1 ? amt : (k % 2 == 0 ? amt : -amt);
                            // The default shift axis runs across the selection's longer side, so a
                            // row of blocks staggers sideways.
                            int shAx = s.Axis != 0 ? s.Axis : (ax == 1 ? 2 : 1);
                            next.Add(Moved(q, shAx == 1 ? off : 0, shAx == 2 ? off : 0));
                            continue;
                        }
                        case MorphOp.Stack: {
                            // Each of the n floors is H/n tall, with its top trimmed by a gap
                            // capped at 40% of that. H 40, n 8 and amt 0.4 give 5 m floors of 4.6
                            // m solid.
                            double hp = q.H / n, gpB = Math.Max(0, Math.Min(amt, hp * 0.4));
                            // Sub resamples any sections, so a twisted tower keeps its twist floor
                            // by floor.
                            for (int i = 0; i < n; i++) next.Add(Sub(q, i * hp, i * hp + hp - gpB));
                            continue;
                        }
                        case MorphOp.Terrace: {            // setbacks: each upper part pulls back
                            // Setbacks come off the +y edge by default, or off the +x edge with
                            // axis x.
                            int axn = s.Axis != 0 ? s.Axis : 2;
                            double span = axn == 1 ? w : dd;
                            for (int i = 0; i < n; i++) {
                                MassPiece part = Sub(q, q.H * i / n, q.H * (i + 1) / n);
                                // Tier i loses i × amt, capped at 85% of the span; amt 3 over 5
                                // tiers pulls back 0, 3, 6, 9 and 12.
                                double inset = Math.Min(span * 0.85, i * amt);
                                if (inset > 1e-6) part.Loops = Clip(part.Loops, axn == 1
                                    ? RectXY(x0 - 1, x1 - inset, y0 - 1, y1 + 1) : RectXY(x0 - 1, x1 + 1, y0 - 1, y1 - inset), ClipType.Intersection);
                                // Tiers clipped to nothing are dropped.
                                if (part.Loops.Count > 0) next.Add(part);
                            }
                            continue;
                        }
                        case MorphOp.Cantilever:
                            // Pieces whose mid-height lies in the upper half of the selection
                            // slide amt along the selection axis; the lower half stays put.
                            next.Add(frac >= 0.5 ? Moved(q, ax == 1 ? amt : 0, ax == 2 ? amt : 0) : q.Clone());
                            continue;
                        case MorphOp.Rotate:
                            // The upper half turns amt degrees about the selection centre. A lone
                            // piece has frac 0 and is left as it is.
                            next.Add(frac >= 0.5 ? Transformed(q, Rot(C, amt * Math.PI / 180.0)) : q.Clone());
                            continue;
                        case MorphOp.Carve:
                        case MorphOp.Atrium: {
                            // Pieces under 4 m in either direction are too small to carve and pass
                            // through unchanged.
                            if (w < 4 || dd < 4) { next.Add(q.Clone()); continue; }
                            // The void scale is clamped to 0.1–0.85 of the outer ring, scaled
                            // about the piece's bounds centre.
                            double k = Math.Max(0.1, Math.Min(0.85, amt));
                            // Only an atrium on a ground piece taller than 8 keeps a solid 4.5 m
                            // ground slice; anywhere else it cuts through like Carve.
                            if (s.Op == MorphOp.Atrium && q.Z < 0.01 && q.H > 8) {
                                next.Add(Sub(q, 0, 4.5));
                                MassPiece up = Sub(q, 4.5, q.H);
                                // The void is cut from the upper part only. If nothing remains,
                                // the upper part is dropped rather than kept empty.
                                up.Loops = Clip(up.Loops, ScaledOuter(q.Loops, k, cx, cy), ClipType.Difference);
                                if (up.Loops.Count > 0) next.Add(up);
                            } else AddCut(next, q, Clip(q.Loops, ScaledOuter(q.Loops, k, cx, cy), ClipType.Difference));
                            continue;
                        }
                        case MorphOp.Notch: {
                            // Notch size is clamped to 0.1–0.85 of each side; 0.3 on 30 × 20 cuts
                            // a 9 × 6 corner.
                            double k = Math.Max(0.1, Math.Min(0.85, amt));
                            double nx = w * k, ny = dd * k;
                            // Count picks the corner and wraps every 4: 1 is north-east, 2
                            // north-west, 3 south-west, 4 south-east, and 5 north-east again.
                            int corner = ((n - 1) % 4 + 4) % 4;
                            bool east = corner == 0 || corner == 3;
                            // The cut rectangle overshoots the outline by 1 on its outer sides, so
                            // the corner is removed to the edge.
                            double cxv0 = east ? x1 - nx : x0 - 1, cxv1 = east ? x1 + 1 : x0 + nx;
                            double cyv0 = corner < 2 ? y1 - ny : y0 - 1, cyv1 = corner < 2 ? y1 + 1 : y0 + ny;
                            AddCut(next, q, Clip(q.Loops, RectXY(cxv0, cxv1, cyv0, cyv1), ClipType.Difference));
                            continue;
                        }
                        case MorphOp.Lift: {
                            // A negative lift is treated as 0. The piece keeps its plan and
                            // sections; only its Z rises.
                            MassPiece up = q.Clone(); up.Z += Math.Max(0, amt); next.Add(up);
                            // Columns are added only under ground pieces lifted by more than 0.5.
                            if (q.Z < 0.01 && amt > 0.5) {
                                // a grid of round columns under the lifted mass
                                double r0 = Math.Max(0.25, Math.Min(w, dd) * 0.02);
                                // Roughly one column per 8 m, at least two per direction; w 30
                                // gives 4 columns, placed 2r in from the bounds edges.
                                int cols = Math.Max(2, (int)(w / 8) + 1);
                                int rows = Math.Max(2, (int)(dd / 8) + 1);
                                for (int i = 0; i < cols; i++) for (int j = 0; j < rows; j++) {
                                    Pt2 c = new Pt2(x0 + r0 * 2 + (w - r0 * 4) * i / (cols - 1),
                                        y0 + r0 * 2 + (dd - r0 * 4) * j / (rows - 1));
                                    // Centres outside the outline, such as in an L's missing
                                    // corner or a courtyard hole, get no column. Each column
                                    // stands from 0 up to the lifted base.
                                    if (Inside(q.Loops, c)) next.Add(new MassPiece
                                        { Loops = new List<List<Pt2>> { Ellipse(c.X, c.Y, r0, r0, 16) },
                                          Z = 0, H = amt, Tag = 2 });  // a column: drawn, but not selectable
                                }
                            }
                            continue;
                        }
                        case MorphOp.Pixelate:
                        case MorphOp.Erode: {
                            // Count is a removal percentage clamped to 0–90, so 25 becomes 0.25.
                            double strength = Math.Max(0, Math.Min(90, s.Count)) / 100.0;   // share removed
                            // with many pieces, whole pieces drop out instead of gridding each one
                            if (chosen.Count > 3 && (s.Op == MorphOp.Erode || chosen.Count > 120)) {
                                // Erode on more than 3 pieces, or Pixelate on more than 120,
                                // removes whole pieces instead of cutting voxels. The chance rises
                                // with height: Erode at strength 0.2 gives 0.08 at the bottom and
                                // 0.32 at the top, and Pixelate gets 80% of that.
                                double extra = strength * ((0.4 + 1.2 * frac) * (s.Op == MorphOp.Erode ? 1 : 0.8));
                                // Ground-level pieces are never removed, and they draw no random
                                // number.
                                if (q.Z > 0.01 && rnd.NextDouble() < extra) continue;
                                next.Add(q.Clone());
                                continue;
                            }
                            // Pixelate takes amt as the voxel size, at least 0.8. Erode uses a
                            // fifth of the shorter side, at least 1.
                            double cell = s.Op == MorphOp.Pixelate
                                ? Math.Max(0.8, amt)
                                : Math.Max(1, Math.Min(w, dd) / 5);
                            int nx = Math.Max(1, (int)Math.Round(w / cell)), ny = Math.Max(1, (int)Math.Round(dd / cell));
                            int nz = Math.Max(1, (int)Math.Round(q.H / cell));
                            // Cell budget per piece, shared across the selection but never under
                            // 60.
                            long cap = Math.Max(60, 1200 / Math.Max(1, chosen.Count));
                            // Shrinks all three counts by a quarter (integer division) until the
                            // product fits. With 8 × 5 × 10 and a budget of 120 it goes to 6 × 3 ×
                            // 7 = 126 and then 4 × 2 × 5 = 40.
                            while ((long)nx * ny * nz > cap) { nx = Math.Max(1, nx * 3 / 4); ny = Math.Max(1, ny * 3 / 4); nz = Math.Max(1, nz * 3 / 4); }
                            // Cells always divide the bounds exactly, so when the counts shrink
                            // the cells grow instead.
                            double ccx = w / nx, scy = dd / ny, dz = q.H / nz;
                            // Each unit is trimmed on its +x, +y and top faces by 3% of the
                            // smaller cell side, which leaves thin joints.
                            double rsz = Math.Min(ccx, scy) * 0.03;          // gap between units
                            for (int k = 0; k < nz; k++)
                                for (int i = 0; i < nx; i++)
                                    for (int j = 0; j < ny; j++) {
                                        // Cells on the outer ring of the grid get a higher factor
                                        // than inner ones, so erosion eats the edges first.
                                        double side = Math.Min(Math.Min(i, nx - 1 - i), Math.Min(j, ny - 1 - j)) == 0 ? 1.4 : 0.6;
                                        // Erode chance for layer k is strength × side × (0.4 + 1.2
                                        // k/(nz − 1)); strength 0.2 on an edge cell in the top
                                        // layer gives 0.2 × 1.4 × 1.6 = 0.448. Pixelate ignores
                                        // side and uses 0.5 to 1.5 times strength.
                                        double erodeChance = s.Op == MorphOp.Erode ? strength * side * (0.4 + 1.2 * k / Math.Max(1, nz - 1))
                                            : strength * (0.5 + (double)k / Math.Max(1, nz - 1));
                                        // The bottom layer is always kept and draws no random
                                        // number, so the number of draws depends on nz.
                                        if (k > 0 && rnd.NextDouble() < erodeChance) continue;
                                        MassPiece u = Sub(q, k * dz, (k + 1) * dz - rsz);
                                        // Units are cut from the piece outline, so cells outside
                                        // an L or inside a courtyard come out empty and are
                                        // dropped.
                                        u.Loops = Clip(u.Loops, RectXY(x0 + i * ccx, x0 + (i + 1) * ccx - rsz, y0 + j * scy, y0 + (j + 1) * scy - rsz), ClipType.Intersection);
                                        if (u.Loops.Count > 0) next.Add(u);
                                    }
                            continue;
                        }
                        case MorphOp.Bridge: {
                            double k = Math.Max(0.1, Math.Min(0.7, amt));
                            // The two ends keep (1 − k)/2 of the length each. Length 40 and k 0.35
                            // give two 13 m towers with a 14 m gap.
                            double axLen = aax == 1 ? w : dd, sp = axLen * (1 - k) / 2;
                            double org = aax == 1 ? x0 : y0;
                            foreach (double[] seg0 in new[] { new[] { org, org + sp }, new[] { org + axLen - sp, org + axLen } }) {
                                AddCut(next, q, Clip(q.Loops,
                                    aax == 1 ? RectXY(seg0[0], seg0[1], y0 - 1, y1 + 1) : RectXY(x0 - 1, x1 + 1, seg0[0], seg0[1]),
                                    ClipType.Intersection));
                            }
                            // The deck is 14% of the height thick, at least 3 m, and sits at 72%
                            // of the height. It reaches 0.5 into each tower, spans 60% of the
                            // cross dimension and is clipped to the outline.
                            double bh = Math.Max(3, q.H * 0.14);
                            MassPiece deck = new MassPiece { Z = q.Z + q.H * 0.72, H = bh, Tag = 1 };
                            deck.Loops = Clip(q.Loops, aax == 1
                                ? RectXY(org + sp - 0.5, org + axLen - sp + 0.5, cy - dd * 0.3, cy + dd * 0.3)
                                : RectXY(cx - w * 0.3, cx + w * 0.3, org + sp - 0.5, org + axLen - sp + 0.5), ClipType.Intersection);
                            if (deck.Loops.Count > 0) next.Add(deck);
                            continue;
                        }
                        case MorphOp.Interlock:
                            // two crossing bars, the upper one turned a quarter
                            next.Add(new MassPiece { Loops = new List<List<Pt2>> { Rect(cx, cy, w, dd * 0.45) }, Z = q.Z, H = q.H * 0.55 });
                            // The upper bar swaps the dimensions and starts at 45% of the height,
                            // so the two bars overlap by 10% of H.
                            next.Add(new MassPiece { Loops = new List<List<Pt2>> { Rect(cx, cy, dd * 0.45, w) }, Z = q.Z + q.H * 0.45, H = q.H * 0.55 });
                            continue;
                        case MorphOp.PushPull: {
                            MassPiece up = q.Clone();
                            // Height is scaled by a random factor in [1 − amt, 1 + amt], with at
                            // least 1 m kept; amt 0.4 on 40 m gives 24 to 56 m.
                            up.H = Math.Max(1, up.H * (1 + Math.Max(0, amt) * (rnd.NextDouble() * 2 - 1)));
                            next.Add(up);
                            continue;
                        }
                        case MorphOp.Grid: {
                            // Blocks per side are clamped to 2–16, so the grid has 4 to 256 cells.
                            int blocks = Math.Max(2, Math.Min(16, n));
                            double slab = Math.Max(0, amt);
                            // Cell size after the slab gaps: w 30, 3 blocks and slab 3 give (30 −
                            // 6) / 3 = 8.
                            double cw = (w - slab * (blocks - 1)) / blocks, cd = (dd - slab * (blocks - 1)) / blocks;
                            // Slabs so wide that cells would be 0.5 or smaller leave the piece
                            // whole.
                            if (cw <= 0.5 || cd <= 0.5) { next.Add(q.Clone()); continue; }
                            for (int a = 0; a < blocks; a++) for (int b = 0; b < blocks; b++)
                                AddCut(next, q, Clip(q.Loops, RectXY(x0 + a * (cw + slab), x0 + a * (cw + slab) + cw,
                                    y0 + b * (cd + slab), y0 + b * (cd + slab) + cd), ClipType.Intersection));
                            continue;
                        }
                        case MorphOp.RoundCorners: {
                            MassPiece r = q.Clone();
                            // Round retries with smaller radii and returns the input when none
                            // fits, so the fallback here is only reached for an empty result.
                            r.Loops = Round(q.Loops, Math.Max(0.05, amt));
                            if (r.Loops.Count > 0) next.Add(r); else next.Add(q.Clone());
                            continue;
                        }
                        case MorphOp.Chamfer: {
                            MassPiece r = q.Clone();
                            // Shrinks with mitred joins, then grows back with square joins.
                            // Straight edges return to place while convex corners come back cut
                            // off, a chamfer of about amt.
                            PathsD sh = Clipper.InflatePaths(ToPaths(q.Loops), -Math.Max(0.05, amt), JoinType.Miter, EndType.Polygon, 10, Prec);
                            r.Loops = FromPaths(Clipper.InflatePaths(sh, Math.Max(0.05, amt), JoinType.Square, EndType.Polygon, 2, Prec));
                            // If the shrink erased the outline, the original piece is kept.
                            next.Add(r.Loops.Count > 0 ? r : q.Clone());
                            continue;
                        }
                        case MorphOp.Bend: {
                            MassPiece r = q.Clone();
                            // Bend reshapes the base plan; existing sections are kept as they are.
                            r.Loops = Bend(q.Loops, amt * Math.PI / 180.0, aax);
                            next.Add(r);
                            continue;
                        }
                        case MorphOp.Hole: {
                            // amt is the hole diameter, and the radius is at least 0.2.
                            double d = Math.Max(0.2, amt / 2);
                            double axLen = aax == 1 ? w : dd;
                            List<List<Pt2>> holes = new List<List<Pt2>>();
                            for (int i = 0; i < n; i++) {
                                // Holes are centred on the centreline at (i + 0.5)/n of the
                                // length, so two holes sit 7.5 and 22.5 m along a 30 m piece.
                                double f = (i + 0.5) / n;
                                double sAx = (aax == 1 ? x0 : y0) + axLen * f;
                                holes.Add(aax == 1 ? Ellipse(sAx, cy, d, d, 48) : Ellipse(cx, sAx, d, d, 48));
                            }
                            AddCut(next, q, Clip(q.Loops, holes, ClipType.Difference));
                            continue;
                        }
                        case MorphOp.Slice: {
                            double a = amt * Math.PI / 180.0;
                            // Half-planes are rectangles reaching R = 2(w + dd) along and across
                            // the cut line, large enough to cover the piece at any angle.
                            double R = (w + dd) * 2;
                            Pt2 d = new Pt2(Math.Cos(a), Math.Sin(a));
                            // Unit normal to the cut line; sgn picks the side of the line on which
                            // the half-plane rectangle lies.
                            Pt2 nV = new Pt2(-d.Y, d.X);
                            System.Func<double, List<Pt2>> half = sgn => new List<Pt2> {
                                new Pt2(cx - d.X * R, cy - d.Y * R), new Pt2(cx + d.X * R, cy + d.Y * R),
                                new Pt2(cx + d.X * R + sgn * nV.X * R, cy + d.Y * R + sgn * nV.Y * R),
                                new Pt2(cx - d.X * R + sgn * nV.X * R, cy - d.Y * R + sgn * nV.Y * R) };
                            // Count 1 keeps the side the normal points to and 2 keeps the other
                            // side. 3 or more keeps both, with a gap of 6% of the shorter side (at
                            // least 0.5) between them, each half moved half the gap off the line.
                            if (n >= 3) {
                                double gap = Math.Max(0.5, Math.Min(w, dd) * 0.06);
                                AddCut(next, q, Clip(q.Loops, Shift(half(1), nV.X * gap / 2, nV.Y * gap / 2), ClipType.Intersection));
                                AddCut(next, q, Clip(q.Loops, Shift(half(-1), -nV.X * gap / 2, -nV.Y * gap / 2), ClipType.Intersection));
                            } else AddCut(next, q, Clip(q.Loops, half(n == 2 ? -1 : 1), ClipType.Intersection));
                            continue;
                        }
                        case MorphOp.Extend: {
                            // Adds height; a negative amt lowers the piece, down to 0.5 m.
                            MassPiece up = q.Clone(); up.H = Math.Max(0.5, up.H + amt); next.Add(up);
                            continue;
                        }
                        case MorphOp.Scale:
                            // Scales about the piece's own bounds centre, so each selected piece
                            // changes size in place.
                            next.Add(Transformed(q, ScaleAt(new Pt2(cx, cy), Math.Max(0.05, amt))));
                            continue;
                        case MorphOp.Mirror: {
                            next.Add(q.Clone());
                            // The mirror line sits half of amt past the far edge of the whole
                            // selection, so the copy starts amt away. A selection reaching x 15
                            // with amt 6 puts the line at 18 and the copy's near edge at 21.
                            double mir = ax == 1 ? fx1 + Math.Max(0, amt) / 2 : fy1 + Math.Max(0, amt) / 2;
                            next.Add(Mirrored(q, ax, mir));
                            continue;
                        }
                        case MorphOp.ArrayCopy: {
                            next.Add(q.Clone());
                            // each copy moves a whole selection width plus the gap
                            double pitch = (ax == 1 ? fx1 - fx0 : fy1 - fy0) + Math.Max(0, amt);
                            // The original plus n copies.
                            for (int i = 1; i <= n; i++) next.Add(Moved(q, ax == 1 ? pitch * i : 0, ax == 2 ? pitch * i : 0));
                            continue;
                        }
                        case MorphOp.RadialCopy: {
                            next.Add(q.Clone());
                            // copies turn about a hub west of the selection centre
                            Pt2 hub = new Pt2(C.X - Math.Max(0, amt), C.Y);
                            // Count is the total including the original, at least 2; 4 places
                            // copies at 90°, 180° and 270°.
                            int cnt = Math.Max(2, n);
                            for (int i = 1; i < cnt; i++) next.Add(Transformed(q, Rot(hub, 2 * Math.PI * i / cnt)));
                            continue;
                        }
                        case MorphOp.Shell: {
                            // Wall thickness is at least 0.2.
                            double k = Math.Max(0.2, amt);
                            // Pieces narrower than two walls plus 1 m stay solid.
                            if (Math.Min(w, dd) < 2 * k + 1) { next.Add(q.Clone()); continue; }
                            PathsD inner = Clipper.InflatePaths(ToPaths(q.Loops), -k, JoinType.Miter, EndType.Polygon, 10, Prec);
                            MassPiece hollow = q.Clone();
                            // The outline minus its inward offset leaves the wall band, with the
                            // offset as its hole.
                            hollow.Loops = FromPaths(Clipper.Difference(ToPaths(q.Loops), inner, FillRule.NonZero, Prec));
                            AddCut(next, q, hollow.Loops);
                            continue;
                        }
                        case MorphOp.Ziggurat: // every tier steps in by the amount
                            // Tier i spans H·i/n to H·(i+1)/n. Above the first tier it takes the
                            // whole original outline offset inward by i × amt, so amt 3 over 5
                            // tiers insets 0, 3, 6, 9 and 12. Tiers that vanish are dropped.
                            for (int i = 0; i < n; i++) { MassPiece part = Sub(q, q.H * i / n, q.H * (i + 1) / n);
                                if (i > 0) part.Loops = FromPaths(Clipper.InflatePaths(ToPaths(q.Loops), -i * Math.Max(0, amt), JoinType.Miter, EndType.Polygon, 10, Prec));
                                if (part.Loops.Count > 0) next.Add(part); }
                            continue;
                        case MorphOp.Podium: {
                            // Podium height is clamped from 1 up to 80% of the piece height.
                            double hp = Math.Max(1, Math.Min(q.H * 0.8, amt));
                            next.Add(Sub(q, 0, hp));
                            MassPiece tower = Sub(q, hp, q.H);
                            // Count is the tower's share of the plan area, 5–100%, so the linear
                            // factor is its square root; 40 gives 0.632.
                            double f = Math.Sqrt(Math.Max(5, Math.Min(100, s.Count)) / 100.0);
                            next.Add(Transformed(tower, ScaleAt(new Pt2(cx, cy), f)));
                            continue;
                        }
                        case MorphOp.Gate: {
                            // Count is the opening height, clamped to 1..H, and amt its width, at
                            // least 1.
                            double gh = Math.Max(1, Math.Min(q.H, s.Count));
                            double gw = Math.Max(1, amt);
                            MassPiece lower = Sub(q, 0, gh);
                            // The slot crosses the piece along its shorter direction through the
                            // centre. The lower part usually falls into two legs, which AddCut
                            // keeps as separate pieces.
                            lower.Loops = Clip(lower.Loops, aax == 1 ? RectXY(cx - gw / 2, cx + gw / 2, y0 - 1, y1 + 1)
                                : RectXY(x0 - 1, x1 + 1, cy - gw / 2, cy + gw / 2), ClipType.Difference);
                            AddCut(next, lower, lower.Loops);
                            // The part above the opening is added only when more than 0.1 of
                            // height remains.
                            if (gh < q.H - 0.1) next.Add(Sub(q, gh, q.H));
                            continue;
                        }
                        case MorphOp.WaveHeights: {
                            // Position of the piece centre across the selection footprint, from 0
                            // to 1; a footprint of zero width gives 0.
                            double inProg = ax == 1 ? (fx1 - fx0 < 1e-6 ? 0 : (cx - fx0) / (fx1 - fx0)) : (fy1 - fy0 < 1e-6 ? 0 : (cy - fy0) / (fy1 - fy0));
                            MassPiece v = q.Clone();
                            // Height plus amt times a sine with Count waves (at least a quarter)
                            // across the selection, kept at 1 or more. With amt 6 and one wave,
                            // pieces a quarter of the way along gain 6 and those at three quarters
                            // lose 6.
                            v.H = Math.Max(1, q.H + amt * Math.Sin(2 * Math.PI * Math.Max(0.25, s.Count) * inProg));
                            next.Add(v);
                            continue;
                        }
                        case MorphOp.Offset:
                            // grow or shrink the outline, keeping the height
                            {
                                MassPiece grown = q.Clone();
                                // A positive amt grows the outline and a negative one shrinks it,
                                // with a miter limit of 4. If shrinking removes the outline, the
                                // piece is dropped.
                                grown.Loops = FromPaths(Clipper.InflatePaths(ToPaths(q.Loops), amt, JoinType.Miter, EndType.Polygon, 4, Prec));
                                if (grown.Loops.Count > 0) next.Add(grown);
                                continue;
                            }
                        case MorphOp.Jenga: {
                            // Alternate pieces, by position in the selection, turn +amt and −amt
                            // about their own centres.
                            next.Add(Transformed(q, Rot(new Pt2(cx, cy), ((IndexIn(sel, o) % 2 == 0) ? 1 : -1) * amt * Math.PI / 180)));
                            continue;
                        }
                        case MorphOp.Spiral: {
                            // All pieces at one base level share a rank, so a floor stack turns
                            // level by level about the selection centre; amt 8 turns the fourth
                            // level 24°.
                            int rank = RankByZ(chosen, q);
                            next.Add(Transformed(q, Rot(C, rank * amt * Math.PI / 180)));
                            continue;
                        }
                        case MorphOp.SkyGardens:        // planted in a second pass
                        case MorphOp.Fuse:              // merged in a second pass
                            next.Add(q.Clone());
                            continue;
                }
                // Any op not matched above copies the piece unchanged.
                next.Add(q.Clone());
            }

            // These two ops rebuild from the original pieces and the selection rather than from
            // next.
            if (s.Op == MorphOp.SkyGardens) return SkyGardens(next, sel, pieces, n);
            if (s.Op == MorphOp.Fuse) return Fuse(pieces, sel);
            return next;
        }

        // every nth selected floor is shrunk to a small core, leaving open
        // floors where the gardens sit
        private static List<MassPiece> SkyGardens(List<MassPiece> o, HashSet<int> sel, List<MassPiece> pieces, int every)
        {
            // s collects the selected floors and rest everything else; rest later receives the
            // floors as well.
            List<MassPiece> s = new List<MassPiece>();
            List<MassPiece> rest = new List<MassPiece>();
            for (int k = 0; k < pieces.Count; k++)
                (sel.Contains(k) && pieces[k].Tag != 2 ? s : rest).Add(pieces[k].Clone());
            // a bare block is re-read as a floor stack, so the gardens have
            // floors to work on
            if (s.Count < 3) { List<MassPiece> f = new List<MassPiece>();
                foreach (MassPiece q in s) {
                    // When fewer than three pieces are selected, each is cut into floors of about
                    // 4 m (at least 2) with 0.3 m slabs between, so 40 m gives 10 floors.
                    int floors = Math.Max(2, (int)Math.Round(q.H / 4.0));
                    for (int i = 0; i < floors; i++) f.Add(Sub(q, q.H * i / floors, q.H * (i + 1) / floors - 0.3)); }
                s = f; }
            // Sorting by base height makes every nth count upward from the lowest floor.
            s.Sort((x, y) => x.Z.CompareTo(y.Z));
            // Intervals below 2 are raised to 2.
            int gap = Math.Max(2, every);
            for (int i = 0; i < s.Count; i++) {
                MassPiece q = s[i];
                // Floors at positions every, 2·every and so on shrink, except the topmost; with 10
                // floors and every 5, only the fifth shrinks.
                if ((i + 1) % gap == 0 && i < s.Count - 1) {
                    double qx0, qx1, qy0, qy1;
                    Bounds(q.Loops, out qx0, out qx1, out qy0, out qy1);
                    // Scaled to 0.32 about its bounds centre, about 10% of its area, leaving a
                    // small core with the garden around it.
                    MassPiece v = Transformed(q, ScaleAt(new Pt2((qx0 + qx1) / 2, (qy0 + qy1) / 2), 0.32));
                    rest.Add(v);
                } else rest.Add(q);
            }
            // Unselected pieces come first, then the floors in height order, so the original piece
            // order is not kept.
            return rest;
        }

        // flush, coplanar selected pieces join into ONE mass (their shared
        // walls are gone); sectioned and added pieces stay apart
        private static List<MassPiece> Fuse(List<MassPiece> pieces, HashSet<int> sel)
        {
            List<MassPiece> r = new List<MassPiece>();
            Dictionary<string, List<MassPiece>> groups = new Dictionary<string, List<MassPiece>>();
            for (int k = 0; k < pieces.Count; k++)
            {
                MassPiece q = pieces[k];
                // Unselected pieces, pieces with sections and Tag 2 pieces stay as they are.
                if (!sel.Contains(k) || q.Secs != null || q.Tag == 2) { r.Add(q.Clone()); continue; }
                // Grouped by base and height rounded to 2 decimals, so only pieces on the same
                // level with the same height merge.
                string key = Math.Round(q.Z, 2) + "/" + Math.Round(q.H, 2);
                List<MassPiece> list; if (!groups.TryGetValue(key, out list)) groups[key] = list = new List<MassPiece>();
                list.Add(q);
            }
            foreach (List<MassPiece> grp in groups.Values)
            {
                PathsD u = new PathsD();
                // GROW the outlines first, so walls that only TOUCH close
                // instead of surviving as two loops; the growth comes off
                // the union again, so the merge keeps the visible size
                foreach (MassPiece q in grp) u.AddRange(Clipper.InflatePaths(ToPaths(q.Loops), 0.05, JoinType.Miter, EndType.Polygon, 2, Prec));
                // NonZero union, so overlapping grown outlines count as filled.
                PathsD closed = Clipper.Union(u, null, FillRule.NonZero, Prec);
                // Each disconnected part of the union becomes its own piece. It is built fresh
                // with only Loops, Z and H set, so Secs is null and every other member takes its
                // default.
                foreach (List<List<Pt2>> part in Parts(Clipper.InflatePaths(closed, -0.05, JoinType.Miter, EndType.Polygon, 2, Prec)))
                    r.Add(new MassPiece { Loops = part, Z = grp[0].Z, H = grp[0].H });
            }
            // Unfused pieces come first, then one entry per merged part.
            return r;
        }

        // ---------- selection ----------

        private static HashSet<int> Select(List<MassPiece> pieces, string on, Random rnd)
        {
            HashSet<int> set = new HashSet<int>();
            // A null selector means all; matching is case-insensitive after trimming.
            on = (on ?? "all").Trim().ToLowerInvariant();
            int n = pieces.Count;
            double lo = double.MaxValue, hi = double.MinValue;
            // Height range over selectable pieces only; mid is the middle of that range.
            foreach (MassPiece q in pieces) if (q.Tag != 2) { lo = Math.Min(lo, q.Z); hi = Math.Max(hi, q.Z + q.H); }
            double mid = (lo + hi) / 2;
            // selectable pieces only (Tag 2 are an added step's decoration);
            // index lists keep the original indices for the step code
            List<int> order = new List<int>();
            for (int i = 0; i < n; i++) if (pieces[i].Tag != 2) order.Add(i);
            // If every piece is Tag 2, nothing can be selected.
            if (order.Count == 0) return set;
            int cnt = order.Count;
            // Plan area of the base times height, ignoring deformation. Ties in largest and
            // smallest keep the earliest piece.
            System.Func<int, double> area = i => Math.Abs(Area(pieces[i].Loops)) * pieces[i].H;
            switch (on)
            {
                case "all": foreach (int i in order) set.Add(i); break;
                case "lower":
                // A piece counts as lower if its mid-height is below the middle of the range. A
                // single piece spanning the range is not lower, so the empty-set fallback then
                // selects it.
                case "bottom": foreach (int i in order) if (pieces[i].Z + pieces[i].H / 2 < mid) set.Add(i); break;
                case "upper":
                // The 1e-6 tolerance makes a piece centred exactly on the middle count as upper.
                case "top": foreach (int i in order) if (pieces[i].Z + pieces[i].H / 2 >= mid - 1e-6) set.Add(i); break;
                // Selects every piece whose base lies within 0.05 of the lowest base.
                case "ground": foreach (int i in order) if (pieces[i].Z < lo + 0.05) set.Add(i); break;
                // parity by the position among the selectable pieces
                case "odd":
                    // Positions count from 0, so odd picks the 2nd, 4th and so on, and even
                    // includes the first.
                    for (int j = 0; j < cnt; j++) if (j % 2 == 1) set.Add(order[j]);
                    break;
                case "even":
                    for (int j = 0; j < cnt; j++) if (j % 2 == 0) set.Add(order[j]);
                    break;
                case "first": set.Add(order[0]); break;
                case "last": set.Add(order[cnt - 1]); break;
                case "largest":
                {
                    int bi = order[0]; foreach (int i in order) if (area(i) > area(bi)) bi = i;
                    set.Add(bi); break;
                }
                case "smallest":
                {
                    int bi = order[0]; foreach (int i in order) if (area(i) < area(bi)) bi = i;
                    set.Add(bi); break;
                }
                // Each selectable piece gets one draw at even odds. If none is picked, the first
                // is taken.
                case "random": foreach (int i in order) if (rnd.NextDouble() < 0.5) set.Add(i); if (set.Count == 0) set.Add(order[0]); break;
                default:
                    int k;
                    // A number is a 1-based position among selectable pieces, so on=3 picks the
                    // third. Out-of-range numbers and unknown words select everything.
                    if (int.TryParse(on, out k) && k >= 1 && k <= cnt) set.Add(order[k - 1]); else foreach (int i in order) set.Add(i);
                    break;
            }
            // Any rule that picked nothing falls back to the whole selectable set.
            if (set.Count == 0 && pieces.Count > 0) foreach (int i in order) set.Add(i);
            return set;
        }

        // position of piece i among the selected pieces
        private static int IndexIn(HashSet<int> sel, int i)
        {
            // Counts the members enumerated before i in the set's own order. When i is absent, the
            // result is the set size.
            int k = 0;
            foreach (int v in sel)
            {
                if (v == i) return k;
                k++;
            }
            return k;
        }

        // position of the piece's base height among the distinct selected
        // heights, so every block in one stack level gets the same rank
        private static int RankByZ(List<MassPiece> chosen, MassPiece b)
        {
            List<double> zs = new List<double>();
            foreach (MassPiece h in chosen) zs.Add(Math.Round(h.Z, 2));
            zs.Sort();
            List<double> distinct = new List<double>();
            foreach (double z in zs) if (distinct.Count == 0 || distinct[distinct.Count - 1] != z) distinct.Add(z);
            // Levels are compared after rounding to 2 decimals. A piece whose level is not among
            // them gets rank 0.
            return Math.Max(0, distinct.IndexOf(Math.Round(b.Z, 2)));
        }

        // ---------- section-morph deformation ----------

        // sections are similarity maps z |-> (Ar + Ai*i)z + (Br + Bi*i)
        private static MorphSec Rot(Pt2 c, double ang)
        {
            // A = cos + i·sin and B = c − A·c, so the centre maps to itself; 90° about (10, 0)
            // sends (20, 0) to (10, 10).
            double ca = Math.Cos(ang), sa = Math.Sin(ang);
            return new MorphSec { Ar = ca, Ai = sa, Br = c.X - (ca * c.X - sa * c.Y), Bi = c.Y - (sa * c.X + ca * c.Y) };
        }
        private static MorphSec ScaleAt(Pt2 c, double k)
        {
            // Uniform scale k about c, with B = c − k·c keeping c fixed; k 0.5 about (10, 10)
            // sends (20, 10) to (15, 10).
            return new MorphSec { Ar = k, Ai = 0, Br = c.X - k * c.X, Bi = c.Y - k * c.Y };
        }
        /// <summary>
        /// A = Af·Ag and B = Af·Bg + Bf. T is taken from g, so composing onto an existing section
        /// keeps that section's position.
        /// </summary>
        private static MorphSec Compose(MorphSec f, MorphSec g)   // f after g
        {
            return new MorphSec
            {
                T = g.T,
                Ar = f.Ar * g.Ar - f.Ai * g.Ai,
                Ai = f.Ar * g.Ai + f.Ai * g.Ar,
                Br = f.Ar * g.Br - f.Ai * g.Bi + f.Br,
                Bi = f.Ar * g.Bi + f.Ai * g.Br + f.Bi
            };
        }
        private static MorphSec Inverse(MorphSec f)
        {
            // The inverse of z ↦ Az + B is A⁻¹z − A⁻¹B, with A⁻¹ = conj(A)/|A|². |A|² is floored
            // at 1e-12 so a collapsed map does not divide by zero.
            double d = f.Ar * f.Ar + f.Ai * f.Ai; if (d < 1e-12) d = 1e-12;
            double inv_R = f.Ar / d, inv_I = -f.Ai / d;
            return new MorphSec
            {
                T = f.T, Ar = inv_R, Ai = inv_I,
                Br = -(inv_R * f.Br - inv_I * f.Bi), Bi = -(inv_R * f.Bi + inv_I * f.Br)
            };
        }
        public static MorphSec SecAt(MassPiece m, double t)
        {
            // Without sections the piece is an upright prism, and a default section carrying only
            // T is returned.
            if (m.Secs == null || m.Secs.Count == 0) return new MorphSec { T = t };
            List<MorphSec> s = m.Secs;
            // Below the first section the first one is held, and past the last the last one, so t
            // is clamped to the stored range.
            if (t <= s[0].T)
            {
                MorphSec a = s[0].Clone(); a.T = t;
                return a;
            }
            for (int i = 0; i < s.Count - 1; i++)
            {
                if (t <= s[i + 1].T + 1e-12)
                {
                    // All four coefficients are interpolated linearly between the bracketing
                    // sections, so Ar 1 at T 0 and 0.6 at T 1 gives 0.8 at t 0.5. Coincident T
                    // values take the lower section.
                    double f = s[i + 1].T - s[i].T < 1e-12 ? 0 : (t - s[i].T) / (s[i + 1].T - s[i].T);
                    return new MorphSec
                    {
                        T = t, Ar = s[i].Ar + (s[i + 1].Ar - s[i].Ar) * f, Ai = s[i].Ai + (s[i + 1].Ai - s[i].Ai) * f,
                        Br = s[i].Br + (s[i + 1].Br - s[i].Br) * f, Bi = s[i].Bi + (s[i + 1].Bi - s[i].Bi) * f
                    };
                }
            }
            MorphSec z = s[s.Count - 1].Clone();
            z.T = t;
            return z;
        }
        private static void Deform(MassPiece m, System.Func<double, MorphSec> g, double z0, double z1, int seg)
        {
            // Selection height, floored so the fraction below never divides by zero.
            double d = Math.Max(1e-6, z1 - z0);
            // Section count scales with the piece's share of the selection height, clamped to
            // 2–64. With seg 22 a full-height piece gets 23 sections and a floor of one eighth
            // gets 1 + ⌈2.75⌉ = 4.
            int segs = Math.Max(2, Math.Min(64, 1 + (int)Math.Ceiling(seg * m.H / d)));
            if (m.Secs != null) segs = Math.Max(segs, m.Secs.Count);   // never thins a deformed prism
            List<MorphSec> r = new List<MorphSec>(segs + 1);
            for (int i = 0; i < segs; i++)
            {
                double t = (double)i / (segs - 1);
                double z = m.Z + m.H * t;
                // The new shape is applied after the existing section, so successive smooth steps
                // stack; a taper after a twist tapers the twisted tower. The argument is the
                // section's height fraction within the selection.
                MorphSec a = Compose(g((z - z0) / d), SecAt(m, t));
                a.T = t;
                r.Add(a);
            }
            // Replaces the section list. The base Loops stay untouched, and the sections carry the
            // whole deformation.
            m.Secs = r;
        }

        private static MassPiece Sub(MassPiece b, double h0, double h1)
        {
            // The range is clamped to the piece, and height is at least 0.05, so even an empty
            // range gives a sliver.
            h0 = Math.Max(0, h0); h1 = Math.Min(b.H, h1);
            MassPiece s = b.Clone();
            s.Z = b.Z + h0; s.H = Math.Max(0.05, h1 - h0);
            if (b.Secs != null)
            {
                double t0 = h0 / b.H, t1 = h1 / b.H;
                // Samples in proportion to the slice's share of the sections, plus one, at least
                // 2; half of a 23-section piece gets ⌈11.5⌉ + 1 = 13.
                int k = Math.Max(2, (int)Math.Ceiling(b.Secs.Count * (t1 - t0)) + 1);
                s.Secs = new List<MorphSec>();
                for (int i = 0; i < k; i++)
                {
                    // Resampled sections are renumbered 0..1 over the sub-piece, each read from
                    // the parent at the matching height.
                    double t = (double)i / (k - 1);
                    MorphSec a = SecAt(b, t0 + (t1 - t0) * t);
                    a.T = t;
                    s.Secs.Add(a);
                }
            }
            return s;
        }

        private static MassPiece Transformed(MassPiece b, MorphSec M)
        {
            MassPiece o = b.Clone();
            for (int k = 0; k < o.Loops.Count; k++)
            {
                List<Pt2> l = new List<Pt2>();
                foreach (Pt2 p in o.Loops[k]) l.Add(M.Apply(p));
                o.Loops[k] = l;
            }
            if (o.Secs != null)
            {
                MorphSec inv = Inverse(M);
                for (int i = 0; i < o.Secs.Count; i++)
                {
                    // Each section becomes M ∘ S ∘ M⁻¹. Applied to the moved base point M p it
                    // gives M(S p), so the deformation travels with the piece; T is kept.
                    MorphSec a = Compose(Compose(M, o.Secs[i]), inv);
                    a.T = o.Secs[i].T;
                    o.Secs[i] = a;
                }
            }
            return o;
        }

        private static MassPiece Moved(MassPiece b, double dx, double dy)
        {
            // A translation expressed as a section with only B set and sent through Transformed,
            // so sections follow the move.
            return Transformed(b, new MorphSec { Br = dx, Bi = dy });
        }

        private static MassPiece Mirrored(MassPiece b, int ax, double m)
        {
            MassPiece o = b.Clone();
            for (int k = 0; k < o.Loops.Count; k++)
            {
                List<Pt2> l = new List<Pt2>();
                // Reflection across the line x = m (ax 1) or y = m.
                foreach (Pt2 p in o.Loops[k]) l.Add(ax == 1 ? new Pt2(2 * m - p.X, p.Y) : new Pt2(p.X, 2 * m - p.Y));
                // A reflection flips winding, so each loop is reversed to keep outer rings
                // counter-clockwise and holes clockwise.
                l.Reverse();
                o.Loops[k] = l;
            }
            if (o.Secs != null)
            {
                for (int i = 0; i < o.Secs.Count; i++)
                {
                    MorphSec a = o.Secs[i];
                    // conjugate by the mirror (handedness flips)
                    double ar = a.Ar, ai = -a.Ai, br = a.Br, bi = -a.Bi;
                    // The new section S' = R∘S∘R satisfies S'(R p) = R(S p), so the copy deforms
                    // as a true mirror image: a twist turning one way turns the other way on the
                    // copy.
                    if (ax == 1) o.Secs[i] = new MorphSec { T = a.T, Ar = ar, Ai = ai, Br = -2 * m * ar - br + 2 * m, Bi = -2 * m * ai - bi };
                    else o.Secs[i] = new MorphSec { T = a.T, Ar = ar, Ai = ai, Br = 2 * m * ai + br, Bi = -2 * m * ar + bi + 2 * m };
                }
            }
            return o;
        }

        // the plan of a piece at each of its sections, with their heights
        public static List<List<List<Pt2>>> Sections(MassPiece m, out double[] zs)
        {
            List<List<List<Pt2>>> r = new List<List<List<Pt2>>>();
            // Without at least two sections the piece is a plain prism, so its plan is returned at
            // the base and again at the top.
            if (m.Secs == null || m.Secs.Count < 2)
            {
                zs = new[] { m.Z, m.Z + m.H };
                r.Add(m.Loops);
                r.Add(m.Loops);
                return r;
            }
            zs = new double[m.Secs.Count];
            for (int i = 0; i < m.Secs.Count; i++)
            {
                // Each section sits at Z + H·T.
                zs[i] = m.Z + m.H * m.Secs[i].T;
                List<List<Pt2>> sec = new List<List<Pt2>>();
                foreach (List<Pt2> lp in m.Loops)
                {
                    List<Pt2> l = new List<Pt2>(lp.Count);
                    foreach (Pt2 p in lp) l.Add(m.Secs[i].Apply(p));
                    sec.Add(l);
                }
                r.Add(sec);
            }
            return r;
        }

        // ---------- clipping (Clipper2) ----------

        private static void AddCut(List<MassPiece> o, MassPiece b, List<List<Pt2>> loops)
        {
            // Parts unions the loops and splits them, so overlaps merge and disconnected regions
            // become separate pieces, each with its own holes.
            foreach (List<List<Pt2>> part in Parts(ToPaths(loops)))
            {
                MassPiece m = b.Clone();
                m.Loops = part;
                // Slivers of area 0.05 or less are dropped, so a cut can add no piece at all.
                if (Math.Abs(Area(part)) > 0.05) o.Add(m);
            }
        }

        private static List<List<Pt2>> Clip(List<List<Pt2>> loops, List<Pt2> cutter, ClipType op)
        {
            return Clip(loops, new List<List<Pt2>> { cutter }, op);
        }

        private static List<List<Pt2>> Clip(List<List<Pt2>> loops, List<List<Pt2>> cutters, ClipType op)
        {
            // NonZero fill, so overlapping loops in either operand count once.
            return FromPaths(Clipper.BooleanOp(op, ToPaths(loops), ToPaths(cutters), FillRule.NonZero, Prec));
        }

        // largest outer ring, shrunk or grown about the given centre
        private static List<Pt2> ScaledOuter(List<List<Pt2>> loops, double k, double cx, double cy)
        {
            // Starts from the first loop and switches to the largest counter-clockwise ring; if no
            // ring is counter-clockwise, the first loop is used.
            List<Pt2> big = loops[0]; double ba = -1;
            foreach (List<Pt2> l in loops) { double a = Math.Abs(Area(l)); if (a > ba && Area(l) > 0) { ba = a; big = l; } }
            List<Pt2> scl = new List<Pt2>();
            foreach (Pt2 p in big) scl.Add(new Pt2(cx + (p.X - cx) * k, cy + (p.Y - cy) * k));
            return scl;
        }

        public static List<List<Pt2>> Round(List<List<Pt2>> loops, double r)
        {
            // Reference area for the acceptance test below.
            double area1 = Math.Abs(Area(loops));
            // Up to six tries, each at 60% of the previous radius, stopping once r is 0.02 or
            // less; r 4 tries 4, 2.4, 1.44, 0.864, 0.518 and 0.311.
            for (int i = 0; i < 6 && r > 0.02; i++, r *= 0.6)
            {
                List<List<Pt2>> rr = RoundOnce(loops, r);
                // keep the radius only when every outer ring survived at near-full area
                if (rr.Count >= CountOuter(loops) && Math.Abs(Area(rr)) > area1 * 0.8) return rr;
            }
            // If no radius is acceptable, the outline is returned as it was.
            return loops;
        }

        private static int CountOuter(List<List<Pt2>> loops)
        {
            // Counts counter-clockwise rings only, so holes do not raise the number Round expects.
            int n = 0; foreach (List<Pt2> l in loops) if (Area(l) > 0) n++;
            return n;
        }

        private static List<List<Pt2>> RoundOnce(List<List<Pt2>> loops, double r)
        {
            PathsD paths = ToPaths(loops);
            // Arc tolerance scales with the radius, at least 0.002.
            double tol = Math.Max(0.002, r * 0.004);
            // Shrinking then growing by r rounds convex corners, and the following grow then
            // shrink rounds concave ones. Parts narrower than 2r vanish in the first pair, which
            // is what Round's area and ring tests catch.
            return FromPaths(Clipper.InflatePaths(Clipper.InflatePaths(Clipper.InflatePaths(Clipper.InflatePaths(paths,
                -r, JoinType.Round, EndType.Polygon, 2, Prec, tol), r, JoinType.Round, EndType.Polygon, 2, Prec, tol),
                r, JoinType.Round, EndType.Polygon, 2, Prec, tol), -r, JoinType.Round, EndType.Polygon, 2, Prec, tol));
        }

        // bend the plan round a circle: the length along the axis becomes
        // the arc, the offset across it the distance from the barrel
        private static List<List<Pt2>> Bend(List<List<Pt2>> loops, double ang, int axis)
        {
            // An angle below 0.001 rad leaves the plan unchanged, which also avoids a
            // near-infinite radius.
            if (Math.Abs(ang) < 1e-3) return loops;
            double x0, x1, y0, y1;
            Bounds(loops, out x0, out x1, out y0, out y1);
            double len = axis == 1 ? x1 - x0 : y1 - y0;
            double cu = axis == 1 ? (x0 + x1) / 2 : (y0 + y1) / 2;      // chord position
            double cf = axis == 1 ? (y0 + y1) / 2 : (x0 + x1) / 2;      // flat position
            // The radius is chosen so the full length wraps exactly the angle; length 40 at 90°
            // gives about 25.46. A negative angle gives a negative radius and bends the other way.
            double r = len / ang;                  // barrel radius
            // Edges are subdivided into pieces no longer than len/96, so straight edges become
            // smooth arcs.
            double step = len / 96;                // chord segments
            List<List<Pt2>> r0 = new List<List<Pt2>>();
            foreach (List<Pt2> lp in loops)
            {
                List<Pt2> l = new List<Pt2>();
                for (int k = 0; k < lp.Count; k++)
                {
                    Pt2 a = lp[k];
                    Pt2 b = lp[(k + 1) % lp.Count];
                    double segLen = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                    int subs = Math.Max(1, (int)Math.Ceiling(segLen / step));
                    for (int i = 0; i < subs; i++)
                    {
                        double f = (double)i / subs;
                        double x = a.X + (b.X - a.X) * f, y = a.Y + (b.Y - a.Y) * f;
                        double um = (axis == 1 ? x : y) - cu;      // chord offset
                        double flat = (axis == 1 ? y : x) - cf;    // flat offset
                        double th = um / r;
                        double l0 = r - flat;                      // this row's own barrel radius
                        // At th 0 a point keeps its place (zz = flat), so the cross line through
                        // the centre stays fixed. The rest wraps around a barrel centre r across
                        // on the flat axis; l0 is each point's distance from it.
                        double yy = l0 * Math.Sin(th), zz = r - l0 * Math.Cos(th);
                        l.Add(axis == 1 ? new Pt2(cu + yy, cf + zz) : new Pt2(cf + zz, cu + yy));
                    }
                }
                // The mapping can flip orientation, so the loop is reversed back to match the
                // input's winding.
                if (Area(l) * Area(lp) < 0) l.Reverse();
                r0.Add(l);
            }
            return r0;
        }

        // ---------- geometry conversions ----------

        private static PathsD ToPaths(List<List<Pt2>> loops)
        {
            PathsD ps = new PathsD();
            foreach (List<Pt2> l in loops)
            {
                // Loops with fewer than 3 points cannot form polygons and are skipped.
                if (l.Count < 3) continue;
                PathD p = new PathD(l.Count);
                foreach (Pt2 pt in l) p.Add(new PointD(pt.X, pt.Y));
                ps.Add(p);
            }
            return ps;
        }

        private static List<List<Pt2>> FromPaths(PathsD ps)
        {
            List<List<Pt2>> res = new List<List<Pt2>>();
            foreach (PathD p in ps)
            {
                if (p.Count < 3) continue;
                // Near-zero-area slivers are dropped along with degenerate paths.
                if (Math.Abs(Clipper.Area(p)) < 0.0001) continue;
                List<Pt2> l = new List<Pt2>(p.Count);
                foreach (PointD pt in p) l.Add(new Pt2(pt.x, pt.y));
                res.Add(l);
            }
            return res;
        }

        private static List<List<List<Pt2>>> Parts(PathsD ps)
        {
            List<List<List<Pt2>>> res = new List<List<List<Pt2>>>();
            PolyTreeD tree = new PolyTreeD();
            // A union into a tree gives the nesting: outer rings, their holes, and islands inside
            // holes.
            Clipper.BooleanOp(ClipType.Union, ps, null, tree, FillRule.NonZero, Prec);
            Walk(tree, res);
            return res;
        }

        private static void Walk(PolyPathD node, List<List<List<Pt2>>> res)
        {
            for (int i = 0; i < node.Count; i++)
            {
                PolyPathD child = node[i];
                // A hole reached directly is descended into, so islands inside it are still found.
                if (child.IsHole) { Walk(child, res); continue; }
                // Tiny outer rings are dropped, but their children are still visited.
                if (child.Polygon == null || child.Polygon.Count < 3 || Math.Abs(Clipper.Area(child.Polygon)) < 0.01) { Walk(child, res); continue; }
                List<List<Pt2>> part = new List<List<Pt2>> { Pts(child.Polygon, true) };
                for (int k = 0; k < child.Count; k++)
                {
                    PolyPathD hole = child[k];
                    // Holes of area 0.01 or less are not kept, yet any islands inside them are
                    // still walked into parts.
                    if (hole.Polygon != null && hole.Polygon.Count >= 3 && Math.Abs(Clipper.Area(hole.Polygon)) > 0.01)
                        part.Add(Pts(hole.Polygon, false));
                    Walk(hole, res);
                }
                // The part is appended after its nested islands, so islands come before the ring
                // that encloses them in res.
                res.Add(part);
            }
        }

        private static List<Pt2> Pts(PathD p, bool ccw)
        {
            List<Pt2> l = new List<Pt2>(p.Count);
            foreach (PointD pt in p) l.Add(new Pt2(pt.x, pt.y));
            // Forces outer rings counter-clockwise and holes clockwise, whatever orientation
            // Clipper2 returned.
            if ((Area(l) > 0) != ccw) l.Reverse();
            return l;
        }

        public static double Area(List<Pt2> l)
        {
            // Shoelace sum, positive for counter-clockwise loops; the rectangle 0..2 × 0..1 gives
            // +2.
            double s = 0;
            for (int i = 0; i < l.Count; i++)
            {
                Pt2 a = l[i], b = l[(i + 1) % l.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2;
        }

        // signed area of a prism (outer minus holes)
        public static double Area(List<List<Pt2>> loops)
        {
            // Holes wind clockwise and so subtract; a 30 × 20 courtyard with a 15 × 10 hole gives
            // 600 − 150 = 450.
            double s = 0;
            foreach (List<Pt2> l in loops) s += Area(l);
            return s;
        }

        private static bool Inside(List<List<Pt2>> loops, Pt2 p)
        {
            // Even–odd ray crossing over all loops together, so a point inside a hole counts as
            // outside.
            int c = 0;
            foreach (List<Pt2> l in loops)
                for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                    if (((l[i].Y > p.Y) != (l[j].Y > p.Y)) &&
                        (p.X < (l[j].X - l[i].X) * (p.Y - l[i].Y) / (l[j].Y - l[i].Y) + l[i].X)) c++;
            return c % 2 == 1;
        }

        public static void Bounds(List<List<Pt2>> loops, out double x0, out double x1, out double y0, out double y1)
        {
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            foreach (List<Pt2> l in loops)
                foreach (Pt2 p in l)
                {
                    x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X);
                    y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y);
                }
            // With no points the result is all zeros rather than infinities.
            if (x0 > x1) x0 = x1 = y0 = y1 = 0;
        }

        // bounds over every prism - sections included, because deformed
        // prisms change their plan along the height
        private static void Bounds(List<MassPiece> ms, out double x0, out double x1, out double y0, out double y1)
        {
            // Uses every section, so the corners of a twisted or leaning tower count.
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            foreach (MassPiece m in ms)
                foreach (List<List<Pt2>> sec in Sections(m, out _))
                    foreach (List<Pt2> l in sec)
                        foreach (Pt2 p in l)
                        {
                            x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X);
                            y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y);
                        }
            if (x0 > x1) x0 = x1 = y0 = y1 = 0;
        }

        // ---------- shapes ----------

        public static List<Pt2> Rect(double cx, double cy, double w, double d)
        {
            // Counter-clockwise, starting at the lower-left corner.
            return RectXY(cx - w / 2, cx + w / 2, cy - d / 2, cy + d / 2);
        }

        private static List<Pt2> RectXY(double x0, double x1, double y0, double y1)
        {
            return new List<Pt2> { new Pt2(x0, y0), new Pt2(x1, y0), new Pt2(x1, y1), new Pt2(x0, y1) };
        }

        private static List<Pt2> Ellipse(double cx, double cy, double rx, double ry, int n)
        {
            List<Pt2> l = new List<Pt2>();
            // n points from angle 0, counter-clockwise.
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * i / n;
                l.Add(new Pt2(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a)));
            }
            return l;
        }

        private static List<Pt2> Poly(int n, double rx, double ry, double rot)
        {
            List<Pt2> l = new List<Pt2>();
            for (int i = 0; i < n; i++)
            {
                // Vertices lie on the ellipse with radii rx and ry, starting at angle rot.
                double a = rot + 2 * Math.PI * i / n;
                l.Add(new Pt2(rx * Math.Cos(a), ry * Math.Sin(a)));
            }
            return l;
        }

        private static List<Pt2> Shift(List<Pt2> l, double dx, double dy)
        {
            List<Pt2> o = new List<Pt2>(l.Count);
            foreach (Pt2 p in l) o.Add(new Pt2(p.X + dx, p.Y + dy));
            return o;
        }

        // ---------- strip layout ----------

        // where state k sits when the steps are laid out side by side
        public static double StepOffset(MorphologyParameters p, int k)
        {
            // Fixed pitch of k × Spacing; StepOffsets widens the pitch for states wider than it.
            return k * Spacing(p);
        }

        // the printed label of state k, honouring the label rules
        public static string StepLabel(MorphologyParameters p, int k)
        {
            string name = StepName(p, k);
            // In mixed case a step's own caption is used as typed. Otherwise the upper-case name
            // is put in sentence case, so 'STACK FLOORS' becomes 'Stack floors'.
            if (!p.LabelUpper) {
                MorphStep own = StepOf(p, k);
                if (own != null && !string.IsNullOrEmpty(own.Caption)) name = own.Caption;
                else if (name.Length > 0) name = name.Substring(0, 1) + name.Substring(1).ToLowerInvariant();
            }
            string n;
            // Styles 0–5 follow NumberStyleNames. With upper-case labels, state 2 of a Stack
            // script reads '03  STACK FLOORS' in style 1.
            switch (p.NumberStyle) {
                case 1: n = (k + 1).ToString("00") + "  " + name; break;
                case 2: n = (p.LabelUpper ? "STEP " : "Step ") + (k + 1) + "  ·  " + name; break;
                case 3: n = (k + 1) + " — " + name; break;
                case 4: n = name; break;
                case 5: n = (k + 1).ToString(); break;
                // Style 0 and any unknown value use the plain number and name.
                default: n = (k + 1) + "  " + name; break;
            }
            return n;
        }

        public static void StateBounds(List<MassPiece> st, out double x0, out double x1, out double y0, out double y1)
        {
            Bounds(st, out x0, out x1, out y0, out y1);
        }

        // where a step label lands - in front of or behind the state's
        // footprint, centred or at its left edge
        public static void LabelSpot(MorphologyParameters p, List<List<MassPiece>> states, double[] offs, int k,
            double lineDepth, out double x, out double y)
        {
            // The reference size is the larger plan setting, not the state's bounds, so every
            // label in the strip keeps the same distance.
            double w = Math.Max(p.Width, p.Depth);
            double x0, x1, y0, y1;
            Bounds(states[k], out x0, out x1, out y0, out y1);
            // Distance from the footprint: 0.18 × size per unit of LabelGap, with negative gaps
            // counted as 0.
            double lift = w * 0.18 * Math.Max(0, p.LabelGap);
            // LabelAlign 1 uses the left edge and anything else the centre, in strip coordinates
            // via offs.
            x = offs[k] + (p.LabelAlign == 1 ? x0 : (x0 + x1) / 2);
            // Behind places the label past the state's back edge or half the size, whichever is
            // further. In front mirrors this and also moves down by lineDepth so the text line
            // clears the mass.
            if (p.LabelPlace == 1)           // behind the steps
                y = Math.Max(y1, w / 2) + lift;
            else                            // in front
                y = Math.Min(y0, -w / 2) - lift - lineDepth;
        }

        // one marker spot between every two neighbouring states
        public static List<double[]> MarkerSpots(MorphologyParameters p, List<List<MassPiece>> states,
            double[] offs, double lineDepth)
        {
            List<double[]> spots = new List<double[]>();
            // Marker 5 ('None' in MarkerNames) and above draw nothing.
            if (p.Marker >= 5) return spots;
            double w = Math.Max(p.Width, p.Depth);
            for (int k = 0; k + 1 < states.Count; k++)
            {
                double ax0, ax1, ay0, ay1, bx0, bx1, by0, by1;
                Bounds(states[k], out ax0, out ax1, out ay0, out ay1);
                Bounds(states[k + 1], out bx0, out bx1, out by0, out by1);
                // Midway between the right edge of state k and the left edge of state k+1 in strip
                // coordinates; offsets 0 and 50 with edges at 15 and −15 give 25.
                double x = (offs[k] + ax1 + offs[k + 1] + bx0) / 2;
                double y;
                // MarkerPlace follows MarkerPlaces: 1 is the ground, 2 behind, and any other value
                // the label line.
                if (p.MarkerPlace == 1) y = ((ay0 + ay1) / 2 + (by0 + by1) / 2) / 2;   // on the ground
                else if (p.MarkerPlace == 2)                       // behind the masses
                    y = Math.Max(Math.Max(ay1, by1), w / 2)
                        + w * 0.18 * Math.Max(0, p.LabelGap) + lineDepth / 2;
                else                                               // on the label line
                {
                    double lx, ly;
                    LabelSpot(p, states, offs, k, lineDepth, out lx, out ly);
                    // Centred on the depth of the label's text line.
                    y = ly + lineDepth / 2;
                }
                spots.Add(new[] { x, y });
            }
            return spots;
        }

        // the outline of one marker: `kind` 0 an arrow, 1 a dash, 2 three
        // dashes, 3 a chevron, 4 a dot
        public static List<List<Pt2>> MarkerShape(int kind, double cx, double cy, double s)
        {
            List<List<Pt2>> r = new List<List<Pt2>>();
            // A dash is a rectangle 0.24 s thick around its segment. A zero-length segment returns
            // null, which is removed below.
            Func<double, double, double, double, List<Pt2>> dash = (xa, ya, xb, yb) => {
                double dx = xb - xa, dy = yb - ya, l = Math.Sqrt(dx * dx + dy * dy);
                double th = s * 0.12;
                if (l < 1e-9) return null;
                double nx = -dy / l * th, ny = dx / l * th;
                return new List<Pt2> { new Pt2(xa + nx, ya + ny), new Pt2(xa - nx, ya - ny), new Pt2(xb - nx, yb - ny), new Pt2(xb + nx, yb + ny) };
            };
            switch (kind)
            {
                // A triangle pointing toward +x, 2 s long and 1.2 s tall.
                case 0: r.Add(new List<Pt2> { new Pt2(cx - s, cy - s * .6), new Pt2(cx + s, cy), new Pt2(cx - s, cy + s * .6) }); break;
                case 1: r.Add(dash(cx - s * 1.2, cy, cx + s * 1.2, cy)); break;
                case 2: for (int i = 0; i < 3; i++) { double xo = cx - s * 1.5 + i * s * 1.1; r.Add(dash(xo, cy, xo + s * .7, cy)); } break;
                case 3: r.Add(dash(cx - s * .6, cy - s * .7, cx + s * .5, cy)); r.Add(dash(cx + s * .5, cy, cx - s * .6, cy + s * .7)); break;
                case 4: r.Add(Ellipse(cx, cy, s * .35, s * .35, 16)); break;
            }
            // Unknown kinds leave r empty.
            r.RemoveAll(l => l == null);
            return r;
        }

        public static void LabelAnchor(List<MassPiece> state, out double cx, out double y0)
        {
            double x0, x1, y0b, y1b;
            Bounds(state, out x0, out x1, out y0b, out y1b);
            // Centre x of the state's footprint and its front, lowest-y edge.
            cx = (x0 + x1) / 2;
            y0 = y0b;
        }

        // states sit at least one spacing apart, and never closer than a
        // gap to the right edge of the previous state
        public static double[] StepOffsets(MorphologyParameters p, List<List<MassPiece>> states)
        {
            double[] r = new double[states.Count];
            // Smallest clear gap allowed between neighbouring footprints.
            double gap = Math.Max(p.Width, p.Depth) * (0.6 + p.Gap);
            double prevRight = 0;
            for (int i = 0; i < states.Count; i++)
            {
                double x0, x1, y0, y1;
                Bounds(states[i], out x0, out x1, out y0, out y1);
                // Each state lies at least one Spacing past the previous one, with its left edge
                // at least gap past the previous right edge. With a 20 m box and Gap 0, a state
                // spanning −10..40 after an array pushes the next box from 64 to 72 + 10 + 12 =
                // 94.
                r[i] = i == 0 ? 0 : Math.Max(r[i - 1] + Spacing(p), prevRight - x0 + gap);
                prevRight = r[i] + x1;
            }
            return r;
        }

        private static double Spacing(MorphologyParameters p)
        {
            // 1.6 + Gap times the larger plan setting; 32 for a 20 m box with Gap 0.
            return Math.Max(p.Width, p.Depth) * (1.6 + p.Gap);
        }

        // the first state that comes from a script step - states before it
        // are the imported source stages or the raw input
        public static int FirstStepState(MorphologyParameters p)
        {
            // State 0 is the starting mass, so steps begin at state 1; in stage mode they begin
            // after the decoded stages.
            if (p == null || string.IsNullOrEmpty(p.Source) || !p.SourceStages) return 1;
            // Counts only non-empty decoded stages, and reuses the decode cache.
            return Math.Max(1, StageCount(p.Source));
        }

        // the script step behind state k (null for the input/source stages)
        public static MorphStep StepOf(MorphologyParameters p, int k)
        {
            // With three source stages, state 3 maps to Steps[0].
            int s = k - FirstStepState(p);
            return p == null || s < 0 || s >= p.Steps.Count ? null : p.Steps[s];
        }

        public static string StepName(MorphologyParameters p, int k)
        {
            int src = FirstStepState(p);
            if (k < src)          // imported stages carry their own names
            {
                // StageNames is a '|'-separated list with one name per source stage, in order;
                // blank entries fall back below.
                string[] names = (p.StageNames ?? "").Split('|');
                if (p.SourceStages && k < names.Length && names[k].Trim().Length > 0)
                    return names[k].Trim().ToUpperInvariant();
                // Unnamed source stages read as the mass for the first and a 1-based stage number
                // after it.
                if (p.SourceStages && src > 1) return k == 0 ? "YOUR MASS" : "STAGE " + (k + 1);
                return !string.IsNullOrEmpty(p.Source) ? "YOUR MASS" : "VOLUME";
            }
            // A state beyond the script gets only its number.
            if (k - src >= p.Steps.Count) return "STEP " + (k + 1);
            MorphStep s = p.Steps[k - src];
            if (!string.IsNullOrEmpty(s.Caption)) return s.Caption.ToUpperInvariant();
            int idx = (int)s.Op;
            if (idx < 0 || idx >= OpNames.Length) return s.Op.ToString().ToUpperInvariant();
            // OpNames is indexed by MorphOp. The '(smooth)' marker is dropped, so Twist reads
            // TWIST.
            return OpNames[idx].Replace(" (smooth)", "").ToUpperInvariant();
        }

        // the sidebar line: volume, footprint on the ground, height
        public static void Metrics(List<MassPiece> st, out double volume, out double ground, out double height)
        {
            volume = 0; ground = 0; height = 0;
            foreach (MassPiece q in st)
            {
                double[] zs;
                List<List<List<Pt2>>> secs = Sections(q, out zs);
                double avg = 0;
                foreach (List<List<Pt2>> s in secs) avg += Area(s);
                // Mean of the section areas times the height. An undeformed prism gives plan area
                // × H, so a 30 × 20 × 40 box gives 24000.
                volume += Math.Abs(avg / secs.Count) * q.H;
                // Only ground-level pieces that are not Tag 2 count toward the footprint, using
                // their base plan.
                if (q.Z < 0.05 && q.Tag != 2) ground += Math.Abs(Area(q.Loops));
                height = Math.Max(height, q.Z + q.H);
            }
        }

        // ---------- amount defaults when a step is picked ----------

        public static void DefaultsFor(MorphStep s)
        {
            // Ops without a case keep their current Amount and Count. Parse calls this before
            // applying numbers, so omitted numbers take these values.
            switch (s.Op)
            {
                case MorphOp.Split: s.Amount = 2; s.Count = 3; break;
                case MorphOp.Shift: s.Amount = 4; break;
                case MorphOp.Stack: s.Amount = 0.4; s.Count = 8; break;
                case MorphOp.Twist: s.Amount = 60; break;
                case MorphOp.Taper: s.Amount = 0.6; break;
                case MorphOp.Terrace: s.Amount = 3; s.Count = 5; break;
                case MorphOp.Cantilever: s.Amount = 6; break;
                case MorphOp.Carve: s.Amount = 0.45; break;
                case MorphOp.Notch: s.Amount = 0.3; s.Count = 1; break;
                case MorphOp.Lift: s.Amount = 6; break;
                case MorphOp.Pixelate: s.Amount = 4; s.Count = 25; break;
                case MorphOp.Bridge: s.Amount = 0.35; break;
                case MorphOp.PushPull: s.Amount = 0.4; break;
                case MorphOp.Rotate: s.Amount = 45; break;
                case MorphOp.Erode: s.Amount = 1; s.Count = 20; break;
                case MorphOp.Grid: s.Amount = 3; s.Count = 3; break;
                case MorphOp.RoundCorners: s.Amount = 4; break;
                case MorphOp.Chamfer: s.Amount = 3; break;
                case MorphOp.Bend: s.Amount = 60; break;
                case MorphOp.Hole: s.Amount = 6; s.Count = 2; break;
                case MorphOp.Slice: s.Amount = 35; s.Count = 1; break;
                case MorphOp.Extend: s.Amount = 10; break;
                case MorphOp.Scale: s.Amount = 0.8; break;
                case MorphOp.Mirror: s.Amount = 6; break;
                case MorphOp.ArrayCopy: s.Amount = 6; s.Count = 2; break;
                case MorphOp.RadialCopy: s.Amount = 25; s.Count = 4; break;
                case MorphOp.Shell: s.Amount = 6; break;
                case MorphOp.Ziggurat: s.Amount = 3; s.Count = 5; break;
                case MorphOp.Podium: s.Amount = 10; s.Count = 40; break;
                case MorphOp.Gate: s.Amount = 10; s.Count = 8; break;
                case MorphOp.Atrium: s.Amount = 0.35; break;
                case MorphOp.Bulge: s.Amount = 1.3; break;
                case MorphOp.WaveHeights: s.Amount = 6; s.Count = 1; break;
                case MorphOp.SkyGardens: s.Count = 5; break;
                case MorphOp.Offset: s.Amount = 2; break;
                case MorphOp.Jenga: s.Amount = 12; break;
                case MorphOp.Spiral: s.Amount = 8; break;
                case MorphOp.Lean: s.Amount = 8; break;
                case MorphOp.Interlock:
                case MorphOp.Fuse: break;
            }
        }

        // ---------- script text <-> steps ----------

        private static Dictionary<string, MorphOp> BuildWords()
        {
            // Case-insensitive lookup from script word to op.
            Dictionary<string, MorphOp> d = new Dictionary<string, MorphOp>(StringComparer.OrdinalIgnoreCase);
            // The position in Keywords is taken as the MorphOp value, so Keywords must list the
            // ops in enum order.
            for (int i = 0; i < Keywords.Length; i++) d[Keywords[i]] = (MorphOp)i;
            // Aliases are separated by single spaces, with multi-word aliases joined by
            // underscores. A word assigned twice keeps the last op given.
            Action<MorphOp, string> alias = (op, words) => { foreach (string w in words.Split(' ')) d[w] = op; };
            alias(MorphOp.Split, "divide cut قسم تقسيم قص");
            alias(MorphOp.Shift, "move offsetparts ازاحة إزاحة حرك تحريك");
            alias(MorphOp.Stack, "floors levels طوابق تكديس ادوار أدوار");
            alias(MorphOp.Twist, "لف التواء فتل");
            alias(MorphOp.Taper, "تدبيب تضييق تصغير_علوي");
            alias(MorphOp.Terrace, "setback setbacks مدرجات تراجعات تراجع");
            alias(MorphOp.Cantilever, "overhang بروز كابولي");
            alias(MorphOp.Carve, "courtyard فناء حوش");
            alias(MorphOp.Notch, "corner شق قطع_زاوية");
            alias(MorphOp.Lift, "pilotis رفع أعمدة اعمدة");
            alias(MorphOp.Pixelate, "voxel بكسل تبكسل");
            alias(MorphOp.Bridge, "جسر");
            alias(MorphOp.Interlock, "تشابك تداخل");
            alias(MorphOp.PushPull, "push pull heights دفع سحب دفع_سحب");
            alias(MorphOp.Rotate, "turn تدوير دوران");
            alias(MorphOp.Erode, "تآكل تاكل");
            alias(MorphOp.Grid, "blocks شبكة كتل");
            alias(MorphOp.RoundCorners, "fillet rounded تدوير_زوايا تنعيم");
            alias(MorphOp.Chamfer, "شطف");
            alias(MorphOp.Bend, "curve arc انحناء ثني تقويس");
            alias(MorphOp.Hole, "holes void ثقب فتحة ثقوب");
            alias(MorphOp.Slice, "diagonal شطر قطع_مائل");
            alias(MorphOp.Extend, "raise higher تمديد ارتفاع تعلية");
            alias(MorphOp.Scale, "تحجيم تكبير");
            alias(MorphOp.Mirror, "مرآة عكس");
            alias(MorphOp.ArrayCopy, "copy copies نسخ تكرار");
            alias(MorphOp.RadialCopy, "circle دائري");
            alias(MorphOp.Shell, "hollow تفريغ قشرة");
            alias(MorphOp.Ziggurat, "زقورة هرمي");
            alias(MorphOp.Podium, "base منصة قاعدة");
            alias(MorphOp.Gate, "tunnel opening بوابة نفق");
            alias(MorphOp.Atrium, "ردهة فراغ_داخلي");
            alias(MorphOp.Bulge, "pinch انتفاخ خصر");
            alias(MorphOp.WaveHeights, "waves موجة امواج");
            alias(MorphOp.SkyGardens, "garden skygarden حدائق حديقة");
            alias(MorphOp.Offset, "grow shrink ازاحة_حواف توسيع");
            alias(MorphOp.Fuse, "merge union دمج");
            alias(MorphOp.Jenga, "جنغا");
            alias(MorphOp.Spiral, "حلزون لولبي");
            alias(MorphOp.Lean, "skew tilt ميل امالة إمالة");
            return d;
        }

        // one step per line: keyword, numbers, x/y, on=..., driver=key@from,
        // "caption"; # starts a comment; "volume" sets the starting shape
        public static MorphologyParameters Parse(string text, MorphologyParameters basis, List<string> errors)
        {
            // Serialising and deserialising basis gives an independent copy, so the caller's
            // parameters are never changed; a failed round trip falls back to defaults.
            MorphologyParameters p = SettingsStore.Deserialize<MorphologyParameters>(SettingsStore.Serialize(basis ?? new MorphologyParameters()))
                ?? new MorphologyParameters();
            // The script replaces all steps. Shape and size come from basis unless a volume line
            // sets them.
            p.Steps = new List<MorphStep>();
            // Carriage returns are dropped so both line-ending styles split alike. errors is only
            // appended to, with 1-based line numbers.
            string[] lines = (text ?? "").Replace("\r", "").Split('\n');
            for (int li = 0; li < lines.Length; li++)
            {
                string line = lines[li];
                int hash = line.IndexOf('#');
                // '#' starts a comment anywhere in the line, even inside a caption.
                if (hash >= 0) line = line.Substring(0, hash);
                line = line.Trim();
                if (line.Length == 0) continue;

                string caption = "";
                // A caption opens with a straight quote, a curly opening quote or «, and closes at
                // the next straight quote, curly closing quote or »; an unclosed caption runs to
                // the end of the line. The quoted text is removed before tokenising.
                int q0 = line.IndexOfAny(new[] { '"', '“', '«' });
                if (q0 >= 0)
                {
                    int q1 = line.IndexOfAny(new[] { '"', '”', '»' }, q0 + 1);
                    caption = q1 > q0 ? line.Substring(q0 + 1, q1 - q0 - 1) : line.Substring(q0 + 1);
                    line = (line.Substring(0, q0) + (q1 > q0 ? line.Substring(q1 + 1) : "")).Trim();
                }
                // Tokens are separated by spaces, tabs, commas and the Arabic comma.
                string[] tok = line.Split(new[] { ' ', '\t', ',', '،' }, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length == 0) continue;

                string word = tok[0].ToLowerInvariant();
                // Volume lines set the starting shape and size instead of adding a step.
                bool isVolume = word == "volume" || word == "كتلة" || word == "shape" || word == "start";
                List<double> nums = new List<double>();
                int axis = 0;
                string on = "all";
                string driver = null;
                for (int t = 1; t < tok.Length; t++)
                {
                    string raw = tok[t];
                    string low = raw.ToLowerInvariant();
                    double v;
                    // Numbers may use Arabic-Indic or Persian digits. The invariant culture makes
                    // the point the decimal separator.
                    if (double.TryParse(ToLatinDigits(raw), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) { nums.Add(v); continue; }
                    switch (low)
                    {
                        case "x": case "س": axis = 1; continue;
                        case "y": case "ص": axis = 2; continue;
                    }
                    // The driver value is kept in lower case, as typed after '='.
                    if (low.StartsWith("driver=") || low.StartsWith("سبب="))
                        driver = low.Substring(low.IndexOf('=') + 1);
                    else if (low.StartsWith("on=") || low.StartsWith("على="))
                    {
                        string val = low.Substring(low.IndexOf('=') + 1);
                        string mapped;
                        // Arabic selector words map to the English names. Anything else is stored
                        // as written, such as a position number.
                        on = OnWords.TryGetValue(val, out mapped) ? mapped : val;
                    }
                    else if (Array.IndexOf(OnNames, low) >= 0) on = low;
                    else if (OnWords.ContainsKey(low)) on = OnWords[low];
                    else if (!isVolume)
                        errors.Add("Line " + (li + 1) + ": \"" + raw + "\" not understood");
                }

                // On volume lines unknown tokens were not reported, because shape names are read
                // here instead.
                if (isVolume)
                {
                    MorphShape shape = p.Shape;
                    for (int t = 1; t < tok.Length; t++)
                    {
                        // Any token naming a shape sets it, and the last one wins; 'volume box 30
                        // 20 40' gives a 30 × 20 × 40 box.
                        int si = ShapeIndex(tok[t]);
                        if (si >= 0) shape = (MorphShape)si;
                    }
                    p.Shape = shape;
                    // Numbers in order are width, depth and height, each at least 1. Missing ones
                    // keep the values from basis.
                    if (nums.Count > 0) p.Width = Math.Max(1, nums[0]);
                    if (nums.Count > 1) p.Depth = Math.Max(1, nums[1]);
                    if (nums.Count > 2) p.Height = Math.Max(1, nums[2]);
                    continue;
                }

                MorphOp op;
                // Words holds the keywords and aliases. An unknown first word is reported and its
                // line skipped.
                if (!Words.TryGetValue(word, out op))
                {
                    errors.Add("Line " + (li + 1) + ": unknown step \"" + tok[0] + "\" - e.g. split, stack, twist, carve, round, bend...");
                    continue;
                }
                MorphStep step = new MorphStep { Op = op, Axis = axis, On = on, Caption = caption };
                if (driver != null)
                {
                    int at = driver.IndexOf('@');
                    // In 'key@from' the text before '@' goes through MorphDrivers.Key and the
                    // number after it becomes DriverFrom. Without '@' only the key is set.
                    step.Driver = MorphDrivers.Key(at >= 0 ? driver.Substring(0, at) : driver);
                    double from;
                    if (at >= 0 && double.TryParse(ToLatinDigits(driver.Substring(at + 1)), NumberStyles.Float, CultureInfo.InvariantCulture, out from))
                        step.DriverFrom = from;
                }
                // Defaults come first, so a line with fewer numbers keeps the op's defaults for
                // the rest.
                DefaultsFor(step);
                bool countFirst = CountFirst.Contains(op);
                // CountFirst ops read count then amount, so 'stack 8 0.4' gives 8 floors with a
                // 0.4 gap. Other ops read amount then count, so 'hole 6 2' gives 6 m holes, two of
                // them.
                if (nums.Count > 0) { if (countFirst) step.Count = (int)Math.Round(nums[0]); else step.Amount = nums[0]; }
                if (nums.Count > 1) { if (countFirst) step.Amount = nums[1]; else step.Count = (int)Math.Round(nums[1]); }
                // For Erode the first number is always the percentage removed.
                if (step.Op == MorphOp.Erode && nums.Count > 0) step.Count = (int)Math.Round(nums[0]);
                p.Steps.Add(step);
            }
            return p;
        }

        private static int ShapeIndex(string t)
        {
            string s = t.ToLowerInvariant();
            // ShapeKeys is in MorphShape order, so the index is cast straight to the enum.
            for (int i = 0; i < ShapeKeys.Length; i++) if (ShapeKeys[i] == s) return i;
            // Extra English and Arabic words mapped to MorphShape positions; -1 means no shape.
            switch (s)
            {
                case "square": case "صندوق": case "مكعب": return 0;
                case "round": case "circle": case "دائرة": case "اسطوانة": case "أسطوانة": return 2;
                case "بيضاوي": return 3;
                case "مثلث": return 4;
                case "سداسي": return 5;
                case "ثماني": return 6;
                case "حرف_l": return 7;
                case "حرف_u": return 8;
                case "حرف_t": return 9;
                case "صليب": return 10;
                case "ring": case "فناء": return 11;
                case "قوس": return 12;
                case "شبه_منحرف": return 13;
            }
            return -1;
        }

        // Arabic-Indic and Persian digits (and the Arabic decimal sign) to Latin
        private static string ToLatinDigits(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Other characters pass through unchanged, so TryParse still rejects words that
                // are not numbers.
                if (ch >= '\u0660' && ch <= '\u0669') sb.Append((char)('0' + (ch - '\u0660')));
                else if (ch >= '\u06F0' && ch <= '\u06F9') sb.Append((char)('0' + (ch - '\u06F0')));
                else if (ch == '\u066B') sb.Append('.');
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        // the script text of the parameters, as Parse reads it back
        public static string Script(MorphologyParameters p)
        {
            StringBuilder sb = new StringBuilder();
            // A model source is not written as data, only named in a comment line, so parsing this
            // text does not restore the source.
            if (!string.IsNullOrEmpty(p.Source))
                sb.Append(p.SourceStages ? "# your own stages from Revit: " : "# your mass from Revit: ")
                  .Append(string.IsNullOrEmpty(p.SourceName) ? "picked element" : p.SourceName).Append("\r\n");
            else
                sb.Append("volume ").Append(ShapeKeys[(int)p.Shape]).Append(' ').Append(F(p.Width))
                  .Append(' ').Append(F(p.Depth)).Append(' ').Append(F(p.Height)).Append("\r\n");
            foreach (MorphStep s in p.Steps)
            {
                int idx = (int)s.Op;
                // Ops past the keyword table fall back to the lower-case enum name.
                sb.Append(idx < Keywords.Length ? Keywords[idx] : s.Op.ToString().ToLowerInvariant());
                bool countFirst = CountFirst.Contains(s.Op);
                // A '-' hint means the op has no such value and nothing is written for it. This
                // keeps the numbers in the positions Parse reads them from.
                bool hasAmount = AmountHint[idx] != "-";
                bool hasCount = CountHint[idx] != "-";
                if (countFirst)
                {
                    if (hasCount) sb.Append(' ').Append(s.Count);
                    if (hasAmount) sb.Append(' ').Append(F(s.Amount));
                }
                else
                {
                    if (hasAmount) sb.Append(' ').Append(F(s.Amount));
                    if (hasCount) sb.Append(' ').Append(s.Count);
                }
                if (s.Axis == 1) sb.Append(" x");
                else if (s.Axis == 2) sb.Append(" y");
                // 'all' is the default and is left out.
                if (!string.IsNullOrEmpty(s.On) && s.On != "all") sb.Append(" on=").Append(s.On);
                if (!string.IsNullOrEmpty(s.Driver)) sb.Append(" driver=").Append(s.Driver).Append('@').Append(F(s.DriverFrom));
                // The caption is written in straight quotes so Parse reads it back as a caption.
                if (!string.IsNullOrEmpty(s.Caption)) sb.Append(" \"").Append(s.Caption).Append('"');
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        private static string F(double v)
        {
            // Rounded to 3 decimals in the invariant culture, so a locale with a decimal comma
            // cannot write '1,5', which Parse would split into two tokens.
            return Math.Round(v, 3).ToString(CultureInfo.InvariantCulture);
        }

        // the built-in examples ("name|step;step;..."), parsed once
        public static Dictionary<string, MorphologyParameters> Presets()
        {
            // Built once per process; the first caller on any thread fills it.
            if (presets != null) return presets;
            Dictionary<string, MorphologyParameters> r = new Dictionary<string, MorphologyParameters>();
            foreach (string ex in MorphologyExamples.All)
            {
                // Entries without '|' are skipped; the preset name is the text before it.
                int bar = ex.IndexOf('|');
                if (bar < 0) continue;
                List<string> errs = new List<string>();
                // Steps within an entry are separated by ';' and turned into lines. Parse errors
                // for presets are discarded.
                r[ex.Substring(0, bar).Trim()] = Parse(ex.Substring(bar + 1).Replace(";", "\n"), new MorphologyParameters(), errs);
            }
            presets = r;
            return r;
        }

        // ---------- source stages <-> text ----------

        // stages split by '#', pieces by ';': "z,h:x y x y.../hole...!sections"
        public static string EncodeStages(List<List<MassPiece>> stages)
        {
            // A 30 × 20 × 40 box on the ground encodes as '0,40:-15 -10 15 -10 15 10 -15 10'.
            // Stages are joined by '#' and pieces by ';'.
            StringBuilder sb = new StringBuilder();
            for (int s = 0; s < stages.Count; s++)
            {
                if (s > 0) sb.Append('#');
                for (int i = 0; i < stages[s].Count; i++)
                {
                    MassPiece q = stages[s][i];
                    if (i > 0) sb.Append(';');
                    // Lengths are rounded to 3 decimals, so a decode returns coordinates to the
                    // millimetre at best.
                    sb.Append(N(q.Z)).Append(',').Append(N(q.H)).Append(':');
                    for (int k = 0; k < q.Loops.Count; k++)
                    {
                        if (k > 0) sb.Append('/');
                        for (int j = 0; j < q.Loops[k].Count; j++)
                        {
                            if (j > 0) sb.Append(' ');
                            sb.Append(N(q.Loops[k][j].X)).Append(' ').Append(N(q.Loops[k][j].Y));
                        }
                    }
                    // Sections are written only for deformed pieces with at least two of them.
                    if (q.Secs != null && q.Secs.Count >= 2)
                    {
                        sb.Append('!');
                        for (int j = 0; j < q.Secs.Count; j++)
                        {
                            MorphSec a = q.Secs[j];
                            if (j > 0) sb.Append('&');
                            // T and the A coefficients get 6 decimals because they are fractions
                            // and factors. The B offsets are lengths and get 3.
                            sb.Append(N4(a.T)).Append(' ').Append(N4(a.Ar)).Append(' ').Append(N4(a.Ai))
                              .Append(' ').Append(N(a.Br)).Append(' ').Append(N(a.Bi));
                        }
                    }
                }
            }
            return sb.ToString();
        }

        private static string N(double v)
        {
            // '0.###' trims trailing zeros, so 2.500 is written 2.5.
            return Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string N4(double v)
        {
            return Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture);
        }

        public static List<List<MassPiece>> DecodeStages(string text)
        {
            List<List<MassPiece>> res = new List<List<MassPiece>>();
            if (string.IsNullOrEmpty(text)) return res;
            // The same text as last time on this thread reuses the parsed result, returned as
            // fresh copies.
            if (text == decodedText && decoded != null)
            {
                foreach (List<MassPiece> st in decoded) res.Add(Copy(st));
                return res;
            }
            foreach (string stageText in text.Split('#'))
            {
                List<MassPiece> stage = new List<MassPiece>();
                foreach (string pieceText in stageText.Split(';'))
                {
                    int colon = pieceText.IndexOf(':');
                    // Pieces missing ':' or the 'z,h' pair are skipped.
                    if (colon < 0) continue;
                    string[] zh = pieceText.Substring(0, colon).Split(',');
                    if (zh.Length < 2) continue;
                    // Unreadable numbers become 0 through D.
                    MassPiece q = new MassPiece { Z = D(zh[0]), H = D(zh[1]) };
                    string body = pieceText.Substring(colon + 1);
                    int bang = body.IndexOf('!');
                    if (bang >= 0)
                    {
                        List<MorphSec> secs = new List<MorphSec>();
                        foreach (string secText in body.Substring(bang + 1).Split('&'))
                        {
                            string[] t = secText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (t.Length >= 5)
                                secs.Add(new MorphSec { T = D(t[0]), Ar = D(t[1]), Ai = D(t[2]), Br = D(t[3]), Bi = D(t[4]) });
                        }
                        // Fewer than two readable sections leave the piece undeformed.
                        if (secs.Count >= 2) q.Secs = secs;
                        body = body.Substring(0, bang);
                    }
                    foreach (string loopText in body.Split('/'))
                    {
                        string[] v = loopText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        List<Pt2> l = new List<Pt2>();
                        // Coordinates are read as x y pairs; a trailing odd value is ignored.
                        for (int i = 0; i + 1 < v.Length; i += 2) l.Add(new Pt2(D(v[i]), D(v[i + 1])));
                        if (l.Count >= 3) q.Loops.Add(l);
                    }
                    // Pieces without loops, or with height 0.01 or less, are dropped. Empty stages
                    // are dropped as well, so the stage count can be smaller than the number of
                    // '#'-separated parts.
                    if (q.Loops.Count > 0 && q.H > 0.01) stage.Add(q);
                }
                if (stage.Count > 0) res.Add(stage);
            }
            // The cache holds its own copies, independent of the lists returned to the caller.
            decodedText = text;
            decoded = new List<List<MassPiece>>();
            foreach (List<MassPiece> st in res) decoded.Add(Copy(st));
            return res;
        }

        private static double D(string s)
        {
            double v;
            // Returns 0 for anything that is not a number in the invariant culture.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        public static int StageCount(string text)
        {
            // Decodes, or reuses the cache, so only non-empty stages are counted.
            return string.IsNullOrEmpty(text) ? 0 : DecodeStages(text).Count;
        }

        // take masses from the model as the starting point (or clear them)
        public static void SetSource(MorphologyParameters p, List<List<MassPiece>> stages, bool asStages, string name, string stageNames)
        {
            // A null or empty list clears every source field, returning to the generated volume.
            if (stages == null || stages.Count == 0)
            {
                p.Source = "";
                p.SourceStages = false;
                p.SourceName = "";
                p.StageNames = "";
                return;
            }
            p.Source = EncodeStages(stages);
            // Stage mode is kept only when there is more than one stage.
            p.SourceStages = asStages && stages.Count > 1;
            p.SourceName = name ?? "";
            p.StageNames = stageNames ?? "";
            double x0, x1, y0, y1;
            // The size fields follow the first stage's footprint and top, rounded to 2 decimals
            // and at least 1, so spacing, labels and suggestions scale with the picked mass. A
            // 30.004 × 19.996 footprint gives 30 × 20.
            Bounds(stages[0], out x0, out x1, out y0, out y1);
            double top = 0;
            // top starts at 0, so a stage lying entirely below ground still gets height 1.
            foreach (MassPiece q in stages[0]) top = Math.Max(top, q.Z + q.H);
            p.Width = Math.Max(1, Math.Round(x1 - x0, 2));
            p.Depth = Math.Max(1, Math.Round(y1 - y0, 2));
            p.Height = Math.Max(1, Math.Round(top, 2));
        }

        // ---------- suggestions per building type ----------

        // intent indexes Intents (negative: pick by the proportions);
        // variant walks through the candidate schemes
        public static List<MorphStep> Suggest(MorphologyParameters p, int intent, int variant)
        {
            double w = Math.Max(1, p.Width), dp = Math.Max(1, p.Depth), h = Math.Max(1, p.Height);
            double big = Math.Max(w, dp), small = Math.Min(w, dp);
            // A mass is tall if its height exceeds 1.6 × the longer side, and low if it is under
            // 0.6 ×. A 30 × 20 × 120 mass is tall and gets the tower schemes when intent is
            // negative.
            bool tall = h > big * 1.6, low = h < big * 0.6;
            // Floors of about 3.6 m, at least 2; 120 m gives 33.
            int floors = Math.Max(2, (int)Math.Round(h / 3.6));
            // Seeded from variant and intent, so the same choice returns the same numbers. Only
            // the first tower scheme draws from it, to pick a 60° or 90° twist.
            Random rnd = new Random(variant * 7919 + intent * 31 + 5);
            Func<double, double> r1 = v => Math.Round(v, 1);
            List<List<MorphStep>> schemes = new List<List<MorphStep>>();
            // Steps built here carry only op, amount, count and caption.
            Func<MorphOp, double, int, string, MorphStep> mk = (op, a, c, cap) => new MorphStep(op, a, c) { Caption = cap };

            // A negative intent chooses by proportions. Tall gets the tower schemes, neither tall
            // nor low gets office, and low falls through to the switch, where a negative intent
            // lands on the mixed-use default.
            if (intent == 0 || (intent < 0 && tall))
            {
                schemes.Add(new List<MorphStep> { mk(MorphOp.Stack, 0.4, floors, "Floors"), mk(MorphOp.Twist, 60 + 30 * rnd.Next(2), 1, "Twist for views"), mk(MorphOp.SkyGardens, 1, Math.Max(4, floors / 5), "Sky gardens"), mk(MorphOp.Taper, 0.75, 1, "Slender crown") });
                schemes.Add(new List<MorphStep> { mk(MorphOp.Podium, r1(Math.Min(14, h * 0.15)), 45, "Podium for the street"), mk(MorphOp.Rotate, 15, 1, "Turn to the view"), mk(MorphOp.Notch, 0.25, 2, "Carve the corners"), mk(MorphOp.Stack, 0.4, floors, "Floors") });
                schemes.Add(new List<MorphStep> { mk(MorphOp.Split, r1(small * 0.25), 2, "Twin towers"), mk(MorphOp.Bridge, 0.3, 1, "Sky bridge"), mk(MorphOp.Stack, 0.4, floors, "Floors"), mk(MorphOp.Chamfer, r1(small * 0.08), 1, "Soft edges") });
                schemes.Add(new List<MorphStep> { mk(MorphOp.Stack, 0.4, floors, "Floors"), mk(MorphOp.Spiral, 4, 1, "Spiral of floors"), mk(MorphOp.Gate, r1(small * 0.4), 8, "Open entrance") });
            }
            else if (intent == 1 || (intent < 0 && !low))
            {
                schemes.Add(new List<MorphStep> { mk(MorphOp.Carve, 0.4, 1, "Courtyard for daylight"), mk(MorphOp.Lift, r1(Math.Min(6, h * 0.2)), 1, "Lift for a public ground"), mk(MorphOp.Terrace, r1(small * 0.08), 3, "Green terraces"), mk(MorphOp.Stack, 0.4, floors, "Floors") });
                schemes.Add(new List<MorphStep> { mk(MorphOp.Split, r1(small * 0.15), 2, "Two wings"), mk(MorphOp.Shift, r1(small * 0.2), 1, "Shift for the entrance"), mk(MorphOp.Atrium, 0.3, 1, "Atrium"), mk(MorphOp.Stack, 0.4, floors, "Floors") });
                schemes.Add(new List<MorphStep> { mk(MorphOp.Interlock, 1, 1, "Interlocking bars"), mk(MorphOp.Cantilever, r1(small * 0.3), 1, "Cantilever to the view"), mk(MorphOp.Stack, 0.4, floors, "Floors") });
            }
            else
            {
                switch (intent)
                {
                    case 2:
                        schemes.Add(new List<MorphStep> { mk(MorphOp.Split, r1(small * 0.12), 3, "Break into blocks"), mk(MorphOp.Shift, r1(small * 0.18), 1, "Stagger for views"), mk(MorphOp.PushPull, 0.35, 1, "Vary the heights"), mk(MorphOp.Terrace, r1(small * 0.06), 2, "Roof terraces") });
                        schemes.Add(new List<MorphStep> { mk(MorphOp.Carve, 0.45, 1, "Shared courtyard"), mk(MorphOp.Notch, 0.3, 1, "Open to the street"), mk(MorphOp.WaveHeights, r1(h * 0.15), 1, "Skyline"), mk(MorphOp.Stack, 0.4, floors, "Floors") });
                        schemes.Add(new List<MorphStep> { mk(MorphOp.Pixelate, r1(Math.Max(3, small / 6)), 20, "Units"), mk(MorphOp.Erode, 1, 12, "Balconies and gaps"), mk(MorphOp.Stack, 0.4, floors, "Floors") });
                        break;
                    case 3:
                        // The gate height is min(10, 0.4 h) truncated to whole metres, so a 20 m
                        // block gets 8.
                        schemes.Add(new List<MorphStep> { mk(MorphOp.Slice, 30, 1, "Dynamic cut"), mk(MorphOp.Cantilever, r1(small * 0.35), 1, "Cantilever to the plaza"), mk(MorphOp.Gate, r1(small * 0.5), r1(Math.Min(10, h * 0.4)) > 0 ? (int)Math.Min(10, h * 0.4) : 6, "Open the ground"), mk(MorphOp.RoundCorners, r1(small * 0.12), 1, "Soft corners") });
                        schemes.Add(new List<MorphStep> { mk(MorphOp.Bend, 50, 1, "Curve along the site"), mk(MorphOp.Lift, r1(Math.Min(8, h * 0.3)), 1, "Lift for a shaded plaza"), mk(MorphOp.Hole, r1(small * 0.25), 3, "Light openings") });
                        schemes.Add(new List<MorphStep> { mk(MorphOp.Shell, r1(Math.Max(1, small * 0.08)), 1, "A shell around the hall"), mk(MorphOp.Lean, r1(h * 0.2), 1, "Lean to the city"), mk(MorphOp.Atrium, 0.35, 1, "Central void") });
                        break;
                    case 4:
                        schemes.Add(new List<MorphStep> { mk(MorphOp.Terrace, r1(small * 0.1), 4, "Terraces with views"), mk(MorphOp.Carve, 0.35, 1, "Pool courtyard"), mk(MorphOp.Stack, 0.4, floors, "Floors") });
                        schemes.Add(new List<MorphStep> { mk(MorphOp.Bend, 70, 1, "Embrace the sea"), mk(MorphOp.Ziggurat, r1(small * 0.08), 4, "Stepped balconies"), mk(MorphOp.Gate, r1(small * 0.4), (int)Math.Max(4, Math.Min(8, h * 0.3)), "Lobby opening") });
                        break;
                    case 5:
                        schemes.Add(new List<MorphStep> { mk(MorphOp.Grid, r1(small * 0.08), 2, "Classroom blocks"), mk(MorphOp.Fuse, 1, 1, "One campus"), mk(MorphOp.Carve, 0.3, 1, "Playground court"), mk(MorphOp.Stack, 0.4, Math.Max(2, floors), "Floors") });
                        schemes.Add(new List<MorphStep> { mk(MorphOp.Split, r1(small * 0.2), 3, "Learning wings"), mk(MorphOp.Shift, r1(small * 0.2), 1, "Shaded gaps"), mk(MorphOp.Lift, 4, 1, "Covered play area") });
                        break;
                    default:
                        schemes.Add(new List<MorphStep> { mk(MorphOp.Podium, r1(Math.Min(15, Math.Max(6, h * 0.2))), 40, "Retail podium"), mk(MorphOp.Carve, 0.3, 1, "Podium courtyard"), mk(MorphOp.Twist, 45, 1, "Tower turns to the view"), mk(MorphOp.Stack, 0.4, floors, "Floors") });
                        schemes.Add(new List<MorphStep> { mk(MorphOp.Podium, r1(Math.Min(15, Math.Max(6, h * 0.2))), 35, "Podium + tower"), mk(MorphOp.Terrace, r1(small * 0.06), 3, "Podium roof terraces"), mk(MorphOp.SkyGardens, 1, Math.Max(4, floors / 5), "Sky gardens") });
                        break;
                }
            }

            // The variant wraps in both directions, so −1 with four schemes picks the last one.
            List<MorphStep> pick = schemes[(variant % schemes.Count + schemes.Count) % schemes.Count];
            List<MorphStep> res = new List<MorphStep>();
            // Each suggested step is rebuilt from op, amount, count, caption, axis and selector,
            // so later edits to the returned steps leave the scheme lists untouched.
            foreach (MorphStep r in pick)
                res.Add(new MorphStep(r.Op, r.Amount, r.Count) { Caption = r.Caption, Axis = r.Axis, On = r.On });
            return res;
        }

        // ---------- names and hints ----------

        public static readonly string[] OpNames = new string[]
        {
            "Split", "Shift", "Stack floors", "Twist (smooth)", "Taper (smooth)",
            "Terrace (setbacks)", "Cantilever", "Carve courtyard", "Notch corner", "Lift on pilotis",
            "Pixelate", "Bridge (two towers)", "Interlock bars", "Push / pull heights", "Rotate upper part",
            "Erode", "Grid of blocks", "Round corners", "Chamfer corners", "Bend (curve the plan)", "Round holes",
            "Slice (diagonal cut)", "Extend height", "Scale plan", "Mirror copy", "Array copies",
            "Radial copies", "Shell (hollow)", "Ziggurat", "Podium + tower", "Gate (opening at ground)",
            "Atrium void", "Bulge / pinch (smooth)", "Wave heights", "Sky gardens", "Offset outline", "Fuse (merge)", "Jenga (alternate rotation)", "Spiral (rotate each)", "Lean (smooth)"
        };

        // script KEYWORD per op, in MorphOp order; BuildWords adds the
        // aliases (English and Arabic)
        public static readonly string[] Keywords = new string[]
        {
            "split", "shift", "stack", "twist", "taper", "terrace", "cantilever", "carve", "notch", "lift",
            "pixelate", "bridge", "interlock", "pushpull", "rotate", "erode", "grid", "round", "chamfer", "bend", "hole",
            "slice", "extend", "scale", "mirror", "array", "radial", "shell", "ziggurat", "podium", "gate",
            "atrium", "bulge", "wave", "gardens", "offset", "fuse", "jenga", "spiral", "lean"
        };

        // what each op's amount and count mean, right on the selector
        public static readonly string[] AmountHint = new string[]
        {
            "gap (m)", "offset (m)", "slab gap (m)", "total angle (°)", "top scale (×)",
            "setback per tier (m)", "overhang (m)", "court size (×)", "notch size (×)", "lift height (m)",
            "voxel size (m)", "gap (×)", "-", "variation (×)", "angle (°)",
            "-", "gap (m)", "radius (m)", "size (m)", "angle (°)",
            "diameter (m)", "angle (°)", "added height (m)", "factor (×)", "gap (m)",
            "gap (m)", "radius (m)", "wall thickness (m)", "setback per tier (m)", "podium height (m)",
            "width (m)", "void size (×)", "middle scale (×)", "amplitude (m)", "-",
            "distance (m, - shrinks)", "-", "angle (°)", "angle per volume (°)", "top shift (m)"
        };

        /// <summary>
        /// Same MorphOp order as AmountHint. '-' marks an op without a count, which Script then
        /// leaves out.
        /// </summary>
        public static readonly string[] CountHint = new string[]
        {
            "parts", "-", "floors", "-", "-",
            "tiers", "-", "-", "corner (1-4)", "-",
            "% removed", "-", "-", "-", "-",
            "% removed", "blocks per side", "-", "-", "-", "holes",
            "side (1, 2, 3 = both)", "-", "-", "-", "copies",
            "copies", "-", "tiers", "tower % of plan", "height (m)",
            "-", "-", "waves", "every n floors", "-",
            "-", "-", "-", "-", "-"
        };

        /// <summary>
        /// Ops whose first script number is the count rather than the amount. Parse and Script both
        /// read this set, so a change applies to reading and writing alike.
        /// </summary>
        private static readonly HashSet<MorphOp> CountFirst = new HashSet<MorphOp>() {
            MorphOp.Split, MorphOp.Stack, MorphOp.Terrace, MorphOp.Grid, MorphOp.ArrayCopy,
            MorphOp.RadialCopy, MorphOp.Ziggurat, MorphOp.SkyGardens, MorphOp.Erode
        };

        /// <summary>
        /// Same order as MorphShape and ShapeKeys.
        /// </summary>
        public static readonly string[] ShapeNames = new string[] {
            "Box", "Rounded box", "Cylinder", "Ellipse", "Triangle", "Hexagon", "Octagon",
            "L shape", "U shape", "T shape", "Cross", "Courtyard ring", "Arc (curved bar)", "Trapezoid"
        };
        /// <summary>
        /// Lower-case script words per MorphShape, used by ShapeIndex when reading and by Script
        /// when writing the volume line.
        /// </summary>
        private static readonly string[] ShapeKeys = new string[] { "box", "rounded", "cylinder", "ellipse", "triangle", "hexagon", "octagon", "l", "u", "t", "cross", "courtyard", "arc", "trapezoid" };

        // words the `on` selector accepts besides numbers
        public static readonly string[] OnNames = new string[] { "all", "top", "bottom", "upper", "ground", "odd", "even", "first", "last", "largest", "smallest", "random" };

        /// <summary>
        /// Indexed by NumberStyle, matching the cases in StepLabel.
        /// </summary>
        public static readonly string[] NumberStyleNames = new string[]
            { "1  NAME", "01  NAME", "STEP 1 · NAME", "1 — NAME", "Name only", "Number only" };

        /// <summary>
        /// Indexed by Marker and matching the kinds MarkerShape draws; the last entry is the value
        /// at which MarkerSpots returns no spots.
        /// </summary>
        public static readonly string[] MarkerNames = new string[]
            { "Arrow ▶", "Dash —", "Dashed line - - -", "Chevron ›", "Dot •", "None" };

        /// <summary>
        /// Indexed by LabelPlace; LabelSpot treats 1 as behind and any other value as in front.
        /// </summary>
        public static readonly string[] LabelPlaces = new string[] { "In front of the steps", "Behind the steps", "Hidden" };

        /// <summary>
        /// Indexed by MarkerPlace, in the order MarkerSpots tests it.
        /// </summary>
        public static readonly string[] MarkerPlaces = new string[]
            { "On the label line", "On the ground, between the masses", "Behind the masses" };
        public static readonly string[] LineStyles = new string[] { "Solid", "Dashed", "Dotted" };

        /// <summary>
        /// Static field initializers run in textual order, so Keywords above is already filled when
        /// BuildWords runs. Moving this field above Keywords would make BuildWords read a null
        /// array.
        /// </summary>
        private static readonly Dictionary<string, MorphOp> Words = BuildWords();

        // Arabic words for the `on` selector
        private static readonly Dictionary<string, string> OnWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "اعلى", "top" }, { "أعلى", "top" }, { "اسفل", "bottom" }, { "أسفل", "bottom" },
            { "الكل", "all" }, { "فردي", "odd" }, { "زوجي", "even" }, { "اول", "first" }, { "أول", "first" },
            { "اخير", "last" }, { "أخير", "last" }, { "اكبر", "largest" }, { "أكبر", "largest" },
            { "اصغر", "smallest" }, { "أصغر", "smallest" }, { "عشوائي", "random" }, { "ارضي", "ground" }, { "أرضي", "ground" }
        };

        /// <summary>The example groups: each example's title up to its " · ".</summary>
        public static readonly string[] Categories = BuildCategories();

        /// <summary>
        /// A category is the example title up to its first ' · ', taken only when that separator
        /// comes before the '|'. Duplicates are kept once, in first-seen order.
        /// </summary>
        static string[] BuildCategories()
        {
            List<string> cats = new List<string>();
            foreach (string ex in MorphologyExamples.All)
            {
                int dot = ex.IndexOf(" · ");
                int bar = ex.IndexOf('|');
                if (dot <= 0 || (bar >= 0 && dot > bar)) continue;
                string c = ex.Substring(0, dot).Trim();
                if (!cats.Contains(c)) cats.Add(c);
            }
            return cats.ToArray();
        }

        /// <summary>Smoothing 1, 2 and 3 (MorphologyParameters.Smooth), in that order.</summary>
        public static readonly string[] Smoothings = new string[] { "Stepped", "Smooth", "Very smooth" };

        /// <summary>The materials the main-mass and accent lists stand for, in their order.</summary>
        public static readonly string[] MassMaterials = new string[] {
            "Pelvatra - White Composite", "Pelvatra - Fair-faced Concrete", "Pelvatra - Glass",
            "Pelvatra - Tinted Glass", "Pelvatra - Bronze", "Pelvatra - Brushed Aluminium" };
        /// <summary>
        /// Same order as the accent list; the last entry also appears in MassMaterials.
        /// </summary>
        public static readonly string[] AccentMaterials = new string[] {
            "Pelvatra - Terracotta", "Pelvatra - Arrow Red", "Pelvatra - Charcoal Metal", "Pelvatra - Brass",
            "Pelvatra - Arrow Green", "Pelvatra - Water (blue)", "Pelvatra - Copper Patina", "Pelvatra - Corten Steel",
            "Pelvatra - White Composite" };

        /// <summary>
        /// Where a value stands in a list: an int is taken as the position itself, anything else is
        /// looked up by name. A position outside the list, or a name it does not hold, gives the
        /// fallback.
        /// </summary>
        public static int IndexOf(string[] list, object value, int fallback)
        {
            // An int is range-checked. Any other value is looked up as a string, and a value that
            // is not a string becomes null, which only matches a null entry.
            if (value is int) { int i = (int)value; return i >= 0 && i < list.Length ? i : fallback; }
            int k = Array.IndexOf(list, value as string);
            return k >= 0 ? k : fallback;
        }

        /// <summary>
        /// Indexed by Suggest's intent: 0 tower, 1 office, 2 housing, 3 cultural, 4 hotel, 5
        /// school, and 6 or higher mixed use.
        /// </summary>
        public static readonly string[] Intents = new string[]
        {
            "Tower", "Office building", "Housing", "Cultural landmark / museum",
            "Hotel / resort", "School / campus", "Mixed use (podium + tower)"
        };
    }
}
