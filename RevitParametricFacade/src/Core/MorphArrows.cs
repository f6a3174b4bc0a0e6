/*
 * Builds the short 3D arrow strokes that mark where a morph step changed the mass. For merges the
 * arrows inferred by Auto with the user's own arrows for that state. Auto compares state k with
 * state k-1 in stages. First it picks a mark from the step's operation. When nothing was drawn, or
 * the step still reads globally, it matches moved point pieces between the two states. Failing
 * that, it samples both states' heights on a grid and turns the clusters of changed cells into
 * grow or cut strokes (FieldArrows, Clusters, Top). Box supplies the plan extents and height that
 * scale every mark.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Change arrows: short 3D marks telling the user WHERE the morph acts — inward arrows pinching a
    /// tapered / eroded mass, outward ones swelling a bulge, a curl for twist / rotate / jenga, a sideways
    /// one for a lean, vertical ones for a lift. Plus the interpolation arrows in other pieces.
    /// </summary>
    public static class MorphArrows
    {
        /// <summary>Arrows for one state: the automatic inference (recipe steps) merged with the user's own.</summary>
        public static List<MorphArrow> For(MorphologyParameters p, List<List<MassPiece>> states, int k)
        {
            // Automatic arrows are inferred only when p.Arrows is set; user arrows are still added
            // when it is off.
            var list = p.Arrows ? Auto(p, states, k) : new List<MorphArrow>();
            // User arrows attach only for a valid state index, and only to the state whose Step
            // equals k, so each user arrow shows on one state.
            if (p.UserArrows != null && k >= 0 && k < states.Count)
                foreach (var a in p.UserArrows)
                    if (a != null && a.Step == k)
                    {
                        // Head code 1 draws heads at both ends and 3 draws none; any other value
                        // keeps the single default head. The kind comes from the arrow's color
                        // through Kind.
                        var ar = new MorphArrow(Kind(a.Color)) { User = a, BothEnds = a.Head == 1, NoHead = a.Head == 3 };
                        ar.Path = a.Path();
                        // A path of fewer than two points cannot form a stroke, so it is dropped
                        // without notice.
                        if (ar.Path.Count >= 2) list.Add(ar);
                    }
            return list;
        }

        /// <summary>Move / Add / Cut by the arrow's own color: a red-dominant one cuts, a green one grows, the rest move.</summary>
        public static ArrowKind Kind(int argb)
        {
            var c = System.Drawing.Color.FromArgb(argb);
            // Alpha is ignored and red is tested first. For example, (255,0,0) is Cut. (0,200,0)
            // fails the red test and passes the green one, giving Add. (128,128,128) is Move,
            // because its red is neither above 150 nor below 120.
            if (c.R > 150 && c.G < 120 && c.B < 120) return ArrowKind.Cut;
            if (c.G > 110 && c.R < 120 && c.B < 150) return ArrowKind.Add;
            return ArrowKind.Move;
        }

        /// <summary>
        /// Infers the arrows for state k from the change since state k-1. The global flag records
        /// whether the per-piece and grid comparisons below should still run after the operation's
        /// own mark.
        /// </summary>
        static List<MorphArrow> Auto(MorphologyParameters p, List<List<MassPiece>> states, int k)
        {
            var arrows = new List<MorphArrow>();
            if (k <= 0 || k >= states.Count) return arrows; // state 0 is the base
            var A = states[k - 1];
            var B = states[k];
            // With either state empty its box would collapse to the origin, so there is nothing to
            // compare.
            if (A.Count == 0 || B.Count == 0) return arrows;
            var ba = Box.Of(A);
            var bb = Box.Of(B);
            // size is the largest plan extent of either state, floored at 1 so every mark stays
            // visible for a degenerate plan.
            double size = Math.Max(1, Math.Max(Math.Max(bb.X1 - bb.X0, bb.Y1 - bb.Y0), Math.Max(ba.X1 - ba.X0, ba.Y1 - ba.Y0)));
            double top = Math.Max(1, Math.Max(ba.Top, bb.Top));
            // Worked example: size 40 and top 100 give max(8.8, min(25, 18)) = 18. Size 40 and top
            // 20 give max(8.8, 5) = 8.8.
            double len = Math.Max(size * 0.22, Math.Min(top * 0.25, size * 0.45));
            var st = MorphologyModel.StepOf(p, k);
            var op = st?.Op;
            double mx = (bb.X0 + bb.X1) / 2, my = (bb.Y0 + bb.Y1) / 2;
            // Because global starts true, a step with no op, or with an operation not listed
            // below, goes straight to the comparison stages.
            bool global = true;
            if (op != null)
            {
                switch (op.Value)
                {
                    case MorphOp.Twist:
                    case MorphOp.Rotate:
                    case MorphOp.Jenga:
                    case MorphOp.Spiral:
                        // The curl rings the mass at a little over half its larger plan extent,
                        // just above the top. A negative Amount reverses its direction.
                        arrows.Add(Curl(mx, my, Math.Max(bb.X1 - bb.X0, bb.Y1 - bb.Y0) * 0.55, bb.Top + size * 0.06, st.Amount < 0 ? -1 : 1));
                        // Only Rotate keeps global true here, so moved pieces or grid changes are
                        // drawn beside its curl.
                        global = op.Value == MorphOp.Rotate;
                        break;
                    case MorphOp.Stack:
                    case MorphOp.SkyGardens:
                    {
                        // A vertical double-headed stroke just beyond the +X side, spanning from
                        // the ground to the top.
                        double sx = bb.X1 + size * 0.14;
                        var a = new MorphArrow(ArrowKind.Move) { BothEnds = true };
                        a.Add(sx, my, 0).Add(sx, my, bb.Top);
                        arrows.Add(a);
                        // Stack returns at once and skips every later stage, including the
                        // fallback marks.
                        if (op.Value == MorphOp.Stack) return arrows;
                        global = op.Value == MorphOp.SkyGardens; // the sky garden also reshapes the floor
                        break;
                    }
                    case MorphOp.Taper:
                    case MorphOp.Terrace:
                    case MorphOp.Ziggurat:
                        // Cut marks at the four corners, at roof level, pointing in.
                        Inward(arrows, bb, bb.Top, size * 0.16, ArrowKind.Cut);
                        global = false;
                        break;
                    case MorphOp.Scale:
                    case MorphOp.Offset:
                        // Growth is judged by the sum of plan width and depth. If the new sum is
                        // larger, outward marks go at half the new height; otherwise inward cuts
                        // go around the previous, larger box.
                        if (bb.X1 - bb.X0 + (bb.Y1 - bb.Y0) > ba.X1 - ba.X0 + (ba.Y1 - ba.Y0)) Outward(arrows, bb, bb.Top * 0.5, size * 0.16);
                        else Inward(arrows, ba, ba.Top * 0.5, size * 0.16, ArrowKind.Cut);
                        global = false;
                        break;
                    case MorphOp.Bulge:
                        Outward(arrows, bb, bb.Top * 0.5, size * 0.14);
                        global = false;
                        break;
                    case MorphOp.Lean:
                    {
                        // A zero Amount leans toward the positive direction.
                        double sign = Math.Abs(st.Amount) > 0 ? Math.Sign(st.Amount) : 1;
                        // Axis 1 forces X; Axis 0 picks the previous box's longer side, with ties
                        // going to X; any other value means Y.
                        bool acrossX = st.Axis == 1 || (st.Axis == 0 && ba.X1 - ba.X0 >= ba.Y1 - ba.Y0);
                        var a = new MorphArrow(ArrowKind.Move);
                        double ha = bb.Top + size * 0.05;
                        // One stroke of length len, centred on the plan and lifted just above the
                        // top, points the way of the lean.
                        if (acrossX) a.Add(mx - sign * len * 0.5, my, ha).Add(mx + sign * len * 0.5, my, ha);
                        else a.Add(mx, my - sign * len * 0.5, ha).Add(mx, my + sign * len * 0.5, ha);
                        arrows.Add(a);
                        global = false;
                        break;
                    }
                    case MorphOp.Bend:
                        // The bend curl sits at half height, always turns the same way, and is
                        // slightly wider than the twist curl.
                        arrows.Add(Curl(mx, my, Math.Max(bb.X1 - bb.X0, bb.Y1 - bb.Y0) * 0.6, bb.Top * 0.5, 1));
                        global = false;
                        break;
                    case MorphOp.RoundCorners:
                    case MorphOp.Chamfer:
                        Inward(arrows, bb, bb.Top, size * 0.12, ArrowKind.Cut);
                        global = false;
                        break;
                    case MorphOp.Fuse:
                        // Fuse uses Move marks around the previous box at half its height, not
                        // cuts.
                        Inward(arrows, ba, ba.Top * 0.5, size * 0.14, ArrowKind.Move);
                        global = false;
                        break;
                    case MorphOp.Podium:
                    {
                        // Amount sets the height of the marks, clamped to 90% of the top and
                        // floored at 1. The floor wins when the top is tiny.
                        double tgt = Math.Max(1, Math.Min(bb.Top * 0.9, st.Amount));
                        Inward(arrows, bb, tgt, size * 0.14, ArrowKind.Cut);
                        global = false;
                        break;
                    }
                    case MorphOp.Lift:
                    {
                        // Two vertical strokes, one beyond each X side, rise from the ground to
                        // just past the lift height; the lift is taken as at least 1.
                        double dz = Math.Max(1, st.Amount);
                        arrows.Add(new MorphArrow(ArrowKind.Move).Add(bb.X1 + size * 0.12, my, 0).Add(bb.X1 + size * 0.12, my, dz + size * 0.02));
                        arrows.Add(new MorphArrow(ArrowKind.Move).Add(bb.X0 - size * 0.12, my, 0).Add(bb.X0 - size * 0.12, my, dz + size * 0.02));
                        global = false;
                        break;
                    }
                    case MorphOp.Gate:
                    {
                        // Count is clamped to 80% of the top and floored at 1, then halved. For
                        // example, top 50 and Count 12 put the cut at height 6.
                        double h = Math.Max(1, Math.Min(bb.Top * 0.8, st.Count)) * 0.5;
                        // The cut runs along Y when the previous plan is at least as wide in X as
                        // in Y, otherwise along X. It starts 0.35 size before the near side and
                        // ends 0.10 size past the far side.
                        if (ba.X1 - ba.X0 >= ba.Y1 - ba.Y0) arrows.Add(new MorphArrow(ArrowKind.Cut).Add(mx, bb.Y0 - size * 0.35, h).Add(mx, bb.Y1 + size * 0.10, h));
                        else arrows.Add(new MorphArrow(ArrowKind.Cut).Add(bb.X0 - size * 0.35, my, h).Add(bb.X1 + size * 0.10, my, h));
                        global = false;
                        break;
                    }
                    case MorphOp.Split:
                    case MorphOp.Grid:
                    {
                        // Grid always takes the X pair and, through the check below, the Y pair
                        // too.
                        bool acrossX = st.Axis == 1 || (st.Axis == 0 && ba.X1 - ba.X0 >= ba.Y1 - ba.Y0) || op.Value == MorphOp.Grid;
                        // Strokes sit at h + 0.62 top, which is 1.12 times the top, clear of the
                        // mass. Each starts 0.08 size from the centre and runs past the box side.
                        double h = bb.Top * 0.5;
                        if (acrossX)
                        {
                            arrows.Add(new MorphArrow(ArrowKind.Move).Add(mx - size * 0.08, my, h + bb.Top * 0.62).Add(bb.X0 - size * 0.10, my, h + bb.Top * 0.62));
                            arrows.Add(new MorphArrow(ArrowKind.Move).Add(mx + size * 0.08, my, h + bb.Top * 0.62).Add(bb.X1 + size * 0.10, my, h + bb.Top * 0.62));
                        }
                        // Split is a single cut, so a split about Y reads across Y; Grid has
                        // both sets of lines and gets an arrow along each.
                        if (!acrossX || op.Value == MorphOp.Grid)
                        {
                            arrows.Add(new MorphArrow(ArrowKind.Move).Add(mx, my - size * 0.08, h + bb.Top * 0.62).Add(mx, bb.Y0 - size * 0.10, h + bb.Top * 0.62));
                            arrows.Add(new MorphArrow(ArrowKind.Move).Add(mx, my + size * 0.08, h + bb.Top * 0.62).Add(mx, bb.Y1 + size * 0.10, h + bb.Top * 0.62));
                        }
                        global = false;
                        break;
                    }
                }
            }
            // Per-piece interpolation arrows — where no arrow was found yet or the step still reads globally.
            int picked = 0;
            // Reached when the operation drew nothing, or left global true: Rotate, SkyGardens, a
            // missing op, or an unlisted operation.
            if (arrows.Count == 0 || global)
            {
            // Pieces tagged as points are matched to the nearest piece of the previous state with the same
            // level, height and area; the offset between their centroids shows where the figure moved.
            foreach (var pb in B)
            {
                // At most four piece arrows are drawn.
                if (picked >= 4) break;
                if (pb.Tag != 1) continue;
                Centroid(pb, out double bx, out double by, out double barea);
                MassPiece pa = null;
                double best = double.MaxValue;
                double ax = 0, ay = 0;
                foreach (var cand in A)
                {
                    // A candidate must match level and height within 0.05, and area within the
                    // larger of 0.5 and 3%. For example, an area of 200 allows ±6.
                    if (Math.Abs(cand.Z - pb.Z) > 0.05 || Math.Abs(cand.H - pb.H) > 0.05) continue;
                    Centroid(cand, out double cx, out double cy, out double carea);
                    if (Math.Abs(carea - barea) > Math.Max(0.5, barea * 0.03)) continue;
                    double d2 = (cx - bx) * (cx - bx) + (cy - by) * (cy - by);
                    // The strictly smaller test keeps the first of equally near candidates.
                    if (d2 < best) { best = d2; pa = cand; ax = cx; ay = cy; }
                }
                if (pa == null) continue;
                double dist = Math.Sqrt(best);
                // Moves under 4% of size, or over 2.5 times size, are not drawn. Because size is
                // at least 1, dist is positive past this point.
                if (dist < size * 0.04 || dist > size * 2.5) continue;
                double z = pb.Z + pb.H + size * 0.04;
                // Short moves are stretched to at least 0.75 len, still ending at the new
                // centroid. Lead is the share of the stroke lying before the old centroid. For
                // example, dist 5 and len 18 give drawn 13.5 and Lead ≈ 0.63.
                double drawn = Math.Max(dist, len * 0.75);
                double ux = (bx - ax) / dist, uy = (by - ay) / dist;
                arrows.Add(new MorphArrow(ArrowKind.Move)
                {
                    Lead = (drawn - dist) / drawn
                }.Add(bx - ux * drawn, by - uy * drawn, z).Add(bx, by, z));
                picked++;
            }
            }
            // Any piece arrow drawn makes the grid stage unnecessary.
            if (picked > 0) global = false;
            // Otherwise compare the two states cell by cell: growth where the after state rises above the
            // before one, a trim where it falls below.
            if (global) FieldArrows(arrows, A, B, size, len);
            // Fallback when every stage drew nothing: corner marks, as cuts for Erode and
            // Pixelate, otherwise as moves.
            if (arrows.Count == 0 && op != null) Inward(arrows, bb, bb.Top, size * 0.12, op.Value == MorphOp.Erode || op.Value == MorphOp.Pixelate ? ArrowKind.Cut : ArrowKind.Move);
            return arrows;
        }

        /// <summary>Grow/trim arrows from a grid comparison: each connected run of cells grown or cut gets one
        /// stroke at its most central cell.  The largest clusters (by cell count) win, up to four arrows in all,
        /// so a detail consisting of a few scattered cells never becomes a forest of strokes.</summary>
        static void FieldArrows(List<MorphArrow> r, List<MassPiece> A, List<MassPiece> B, double size, double len)
        {
            var ba = Box.Of(A);
            var bb = Box.Of(B);
            // The grid covers the union of both plans, so mass that only one state has is still
            // sampled.
            double x0 = Math.Min(ba.X0, bb.X0), x1 = Math.Max(ba.X1, bb.X1);
            double y0 = Math.Min(ba.Y0, bb.Y0), y1 = Math.Max(ba.Y1, bb.Y1);
            if (x1 - x0 <= 0 || y1 - y0 <= 0) return;
            // Each state is sampled at the centres of a 26 by 26 grid of cells.
            const int n = 26;
            double[,] top1 = new double[n, n], top2 = new double[n, n];
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
            {
                double x = x0 + (i + 0.5) * (x1 - x0) / n, y = y0 + (j + 0.5) * (y1 - y0) / n;
                top1[i, j] = Top(A, x, y); top2[i, j] = Top(B, x, y);
            }
            // The change tolerance is 3% of the taller state, floored at 0.4. For example, top 100
            // gives 3 and top 10 gives 0.4.
            double eps = Math.Max(0.4, Math.Max(ba.Top, bb.Top) * 0.03);
            var flag = new int[n, n];
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
            {
                double a = top1[i, j], b2 = top2[i, j];
                if (a > 0 && b2 < a - eps) flag[i, j] = b2 <= 0.01 ? 1 : 4;       // trimmed to nothing or cut back
                else if (b2 > a + eps) flag[i, j] = a <= 0.01 ? 3 : 2;            // risen from nothing or grown
            }
            var clusters = Clusters(flag, n, top1, top2);
            // Largest clusters first, so the four-arrow limit keeps the broadest changes.
            clusters.Sort((p, q) => q.Cells.CompareTo(p.Cells));
            int done = 0;
            double cx = (ba.X0 + ba.X1) / 2, cy = (ba.Y0 + ba.Y1) / 2;
            foreach (var c in clusters)
            {
                if (done >= 4) break;
                // Skipped speckles do not count toward the four arrows.
                if (c.Cells < 2 && clusters.Count > 1 && clusters[0].Cells >= 2) continue; // lone speckles after a broad change
                // c.I and c.J hold whole cell indices, so x and y land on that cell's centre.
                double x = x0 + (c.I + 0.5) * (x1 - x0) / n, y = y0 + (c.J + 0.5) * (y1 - y0) / n;
                int ci = Math.Max(0, Math.Min(n - 1, (int)Math.Round(c.I))), cj = Math.Max(0, Math.Min(n - 1, (int)Math.Round(c.J)));
                double hA = top1[ci, cj], hB = top2[ci, cj];
                if (hA <= 0 && hB <= 0) { hA = c.MaxA; hB = c.MaxB; } // a thin edge cluster holding no whole cell
                switch (c.Flag)
                {
                    case 1: // trimmed to nothing: cut from above down through where it stood
                    case 4: // cut back
                    {
                        // Worked example: hA 30, hB 0 and len 18 give lower = min(2.7, 4.5) = 2.7.
                        // Flag 1 then raises it to min(15, 5.4) = 5.4, and the stroke falls from
                        // 48 to 5.4 when MaxA is 30.
                        double lower = Math.Max(hB, 0) + Math.Min(len * 0.15, Math.Max(0.5, (hA - hB) * 0.15));
                        if (c.Flag == 1) lower = Math.Max(lower, Math.Min(hA * 0.5, len * 0.3));
                        // The cut starts len above the higher of the cell and the cluster maximum,
                        // and points down.
                        r.Add(new MorphArrow(ArrowKind.Cut).Add(x, y, Math.Max(hA, c.MaxA) + len).Add(x, y, lower));
                        break;
                    }
                    case 2: // grown: an add rises up to the new top
                    {
                        double top = Math.Max(hB, c.MaxB) + size * 0.04;
                        // bot keeps the stroke at least 0.6 len long. Lead marks where the old top
                        // falls within it, capped at 0.9. For example, hA 28 and top 31.6 with len
                        // 18 give bot 20.8 and lead ≈ 0.67.
                        double bot = Math.Min(Math.Max(hA, 0), top - len * 0.6);
                        double lead = top - bot > 1e-6 ? Math.Max(0, Math.Min(0.9, (Math.Max(hA, 0) - bot) / (top - bot))) : 0.0;
                        r.Add(new MorphArrow(ArrowKind.Add) { Lead = lead }.Add(x, y, bot).Add(x, y, top));
                        break;
                    }
                    case 3: // a whole new mass: drawn from outside the figure toward it
                    {
                        var lift = Math.Max(1.0, c.MaxB * 0.55);
                        // The direction runs from the previous plan's centre toward the cell, so
                        // the stroke arrives from the figure's side.
                        double ox = x - cx, oy = y - cy;
                        double mag = Math.Sqrt(ox * ox + oy * oy);
                        if (mag < 1e-6)
                            r.Add(new MorphArrow(ArrowKind.Add).Add(x, y, c.MaxB + size * 0.03).Add(x, y, c.MaxB + size * 0.03 + len * 0.8));
                        else
                        {
                            ox /= mag; oy /= mag;
                            // Capping drawn at mag means the stroke never starts past the previous
                            // centre.
                            double drawn = Math.Min(mag, len * 0.9);
                            r.Add(new MorphArrow(ArrowKind.Add).Add(x - ox * drawn, y - oy * drawn, lift + c.MaxB * 0.6).Add(x, y, lift + c.MaxB * 0.6));
                        }
                        break;
                    }
                }
                // Only drawn arrows count toward the limit of four.
                done++;
            }
        }

        sealed class Cluster { public int Flag, Cells; public double I, J, MaxA, MaxB; }

        /// <summary>Flood-fill the cells that share the same flag.</summary>
        static List<Cluster> Clusters(int[,] f, int n, double[,] ta, double[,] tb)
        {
            var list = new List<Cluster>();
            // Cells are marked when pushed rather than when popped, so none enters the stack
            // twice.
            bool[,] done = new bool[n, n];
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
            {
                if (f[i, j] == 0 || done[i, j]) continue;
                int flag = f[i, j];
                var c = new Cluster { Flag = flag };
                var stack = new Stack<int[]>();
                stack.Push(new int[] { i, j }); done[i, j] = true;
                var cells = new List<int[]>();
                while (stack.Count > 0)
                {
                    var q = stack.Pop();
                    cells.Add(q);
                    // Only the four edge neighbours join a cluster; diagonal cells with the same
                    // flag form separate clusters.
                    foreach (var d in new[] { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 } })
                    {
                        int a = q[0] + d[0], b = q[1] + d[1];
                        if (a < 0 || b < 0 || a >= n || b >= n || done[a, b] || f[a, b] != flag) continue;
                        done[a, b] = true; stack.Push(new int[] { a, b });
                    }
                }
                c.Cells = cells.Count;
                foreach (var q in cells)
                {
                    // Only positive samples raise the maxima, which start at 0.
                    if (ta[q[0], q[1]] > 0) c.MaxA = Math.Max(c.MaxA, ta[q[0], q[1]]);
                    if (tb[q[0], q[1]] > 0) c.MaxB = Math.Max(c.MaxB, tb[q[0], q[1]]);
                }
                // Report the cell closest to the cluster's centre, so a ragged edge does not move the arrow.
                double cx = 0, cy = 0;
                foreach (var q in cells) { cx += q[0]; cy += q[1]; }
                cx /= cells.Count; cy /= cells.Count;
                // Ties go to the earliest cell in fill order.
                var pick = cells[0]; double best = double.MaxValue;
                foreach (var q in cells)
                {
                    double d2 = (q[0] - cx) * (q[0] - cx) + (q[1] - cy) * (q[1] - cy);
                    if (d2 < best) { best = d2; pick = q; }
                }
                c.I = pick[0]; c.J = pick[1];
                list.Add(c);
            }
            // Clusters come back in row-major discovery order; FieldArrows sorts them.
            return list;
        }

        /// <summary>Top height of a state at a plan point (0 where there is no mass), 2D point-in-polygon with
        /// holes honoured the way the builder makes them.</summary>
        static double Top(List<MassPiece> st, double x, double y)
        {
            double z = 0;
            foreach (var m in st)
            {
                double top = m.Z + m.H;
                // A piece whose top is not above the current best cannot change the result, so its
                // point test is skipped.
                if (top <= z) continue;
                if (InsidePiece(m, x, y)) z = top;
            }
            return z;
        }

        /// <summary>Point-in-polygon for a piece, honouring holes: counter-clockwise is solid, clockwise a hole.</summary>
        public static bool InsidePiece(MassPiece m, double x, double y)
        {
            bool solid = false, hole = false;
            foreach (var l in m.Loops)
            {
                if (!PointIn(l, x, y)) continue;
                // A loop with zero signed area counts as solid. Any enclosing hole loop excludes
                // the point, whatever solid loops also contain it.
                if (MorphologyModel.Area(l) >= 0) solid = true; else hole = true;
            }
            return solid && !hole;
        }

        /// <summary>Even-odd point-in-polygon.</summary>
        public static bool PointIn(List<Pt2> l, double x, double y)
        {
            bool inside = false;
            // j trails i and starts at the last vertex, so the closing edge is tested too. An
            // empty loop returns false.
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
            {
                var a = l[i]; var b = l[j];
                // Each edge that straddles the point's Y and crosses to its right toggles the
                // state. Horizontal edges never straddle, so they are skipped.
                if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y + 1e-300) + a.X) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Returns a plan centre for the piece and its net area. Each loop contributes its vertex
        /// mean, weighted by signed area, so clockwise holes pull the centre away from themselves.
        /// </summary>
        static void Centroid(MassPiece m, out double x, out double y, out double area)
        {
            x = y = area = 0;
            foreach (var l in m.Loops)
            {
                double a = MorphologyModel.Area(l);
                double cx = 0, cy = 0;
                foreach (var p in l) { cx += p.X; cy += p.Y; }
                if (l.Count > 0) { x += cx / l.Count * a; y += cy / l.Count * a; }
                area += a;
            }
            // With near-zero net area the weighted sums are returned undivided; the area is
            // reported as a magnitude.
            if (Math.Abs(area) > 1e-9) { x /= area; y /= area; }
            area = Math.Abs(area);
        }

        /// <summary>A circular arrow of a little over half a turn about (<paramref name="cx"/>,<paramref name="cy"/>).</summary>
        static MorphArrow Curl(double cx, double cy, double r, double z, int dir)
        {
            var a = new MorphArrow(ArrowKind.Move);
            int parts = 28;
            // 29 points run from -0.15π through 1.15π, about 207 degrees. A dir of -1 runs the
            // same arc clockwise.
            double start = -Math.PI * 0.15;
            double sweep = Math.PI * 1.15 * dir;
            for (int i = 0; i <= parts; i++)
            {
                double t = start + sweep * i / parts;
                a.Add(cx + r * Math.Cos(t), cy + r * Math.Sin(t), z);
            }
            return a;
        }

        /// <summary>Short marks at the four corners pointing at the centre — for a mass that has been pinched in.</summary>
        static void Inward(List<MorphArrow> r, Box b, double z, double l, ArrowKind kind)
        {
            double mx = (b.X0 + b.X1) / 2, my = (b.Y0 + b.Y1) / 2;
            foreach (var c in new[] { new[] { b.X0, b.Y0 }, new[] { b.X1, b.Y0 }, new[] { b.X1, b.Y1 }, new[] { b.X0, b.Y1 } })
            {
                double dx = mx - c[0], dy = my - c[1];
                double len = Math.Sqrt(dx * dx + dy * dy);
                // This skips a corner only when it coincides with the centre, which happens when
                // the box is a single point.
                if (len < 1e-6) continue;
                dx /= len; dy /= len;
                // Each mark starts l outside its corner along the diagonal, ends 0.25 l inside it,
                // and is raised 0.2 l.
                r.Add(new MorphArrow(kind)
                        .Add(c[0] - dx * l, c[1] - dy * l, z + l * 0.2)
                        .Add(c[0] + dx * l * 0.25, c[1] + dy * l * 0.25, z + l * 0.2));
            }
        }

        /// <summary>Short marks along each side pointing outward — for a mass that has been swelled.</summary>
        static void Outward(List<MorphArrow> r, Box b, double z, double l)
        {
            double mx = (b.X0 + b.X1) / 2, my = (b.Y0 + b.Y1) / 2;
            // Each entry is a side midpoint followed by its unit outward direction.
            var sides = new[] { new[] { b.X0, my, -1.0, 0.0 }, new[] { b.X1, my, 1.0, 0.0 }, new[] { mx, b.Y0, 0.0, -1.0 }, new[] { mx, b.Y1, 0.0, 1.0 } };
            foreach (var c in sides)
            {
                // Each mark runs from 0.15 l to 1.10 l outside its side, always as an Add.
                r.Add(new MorphArrow(ArrowKind.Add)
                        .Add(c[0] + c[2] * l * 0.15, c[1] + c[3] * l * 0.15, z)
                        .Add(c[0] + c[2] * l * 1.10, c[1] + c[3] * l * 1.10, z));
            }
        }

        /// <summary>
        /// Plan extents and top height of a state. Of spans every section of every piece, and
        /// collapses to a zero box at the origin when there are no points.
        /// </summary>
        public class Box
        {
            public static Box Of(List<MassPiece> st)
            {
                var b = new Box();
                foreach (var m in st)
                {
                    foreach (var sec in MorphologyModel.Sections(m, out var _))
                        foreach (var l in sec)
                            foreach (var p in l)
                            {
                                b.X0 = Math.Min(b.X0, p.X); b.X1 = Math.Max(b.X1, p.X);
                                b.Y0 = Math.Min(b.Y0, p.Y); b.Y1 = Math.Max(b.Y1, p.Y);
                            }
                    b.Top = Math.Max(b.Top, m.Z + m.H);
                }
                // Top is kept even when the plan extents collapse.
                if (b.X0 > b.X1) { b.X0 = b.X1 = b.Y0 = b.Y1 = 0; }
                return b;
            }
            /// <summary>
            /// The extents start inverted so the first point sets them; Top starts at 0, so it is
            /// never negative.
            /// </summary>
            public double X0 = double.MaxValue, X1 = double.MinValue, Y0 = double.MaxValue, Y1 = double.MinValue, Top;
        }
    }
}
