/*
 * Builds the geometry for laser-cut screen motifs and registers the named screen presets. Small
 * outline generators (arcs, rounded rectangles, splines, leaves, capsules, spirals) return point
 * lists, while Branch and Hankin append strokes to a caller's MotifOut and Lines hands each line
 * to a callback. Voronoi turns sites into cells by repeated half-plane clipping, and ClipPlate
 * runs a Clipper2 boolean on a plate while keeping its attributes. No static state is shared;
 * Branch draws from the Random it is given, so a seeded tree repeats only if the order of its
 * calls stays the same. AddScreenPresets fills a caller's dictionary from one shared factory plus
 * per-preset overrides.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Laser-screen motif geometry: outline helpers, stroke generators,
    /// plate clipping and the named screen presets.
    /// </summary>
    public static partial class LayoutEngine
    {
        /// <summary>
        /// Rectangle as a Clipper path with corners in the order (x0,y0), (x1,y0), (x1,y1),
        /// (x0,y1), which turns counter-clockwise in a y-up frame when x1 &gt; x0 and y1 &gt; y0.
        /// </summary>
        static PathD RectP(double x0, double y0, double x1, double y1)
        {
            return new PathD { new PointD(x0, y0), new PointD(x1, y0), new PointD(x1, y1), new PointD(x0, y1) };
        }
        /// <summary>
        /// Samples n+1 points on a circular arc from angle a0 to a1 in radians, both ends included;
        /// n must be at least 1. For example, a0 = 0, a1 = π and n = 4 give points at 0, π/4, π/2,
        /// 3π/4 and π.
        /// </summary>
        static List<Pt2> Arc(double cx, double cy, double r, double a0, double a1, int n)
        {
            var o = new List<Pt2>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double t = a0 + (a1 - a0) * i / n;
                o.Add(new Pt2(cx + r * Math.Cos(t), cy + r * Math.Sin(t)));
            }
            return o;
        }
        /// <summary>
        /// Polyline with rounded corners, winding counter-clockwise.
        /// </summary>
        static List<Pt2> RRect(double x0, double y0, double x1, double y1, double r)
        {
            // Keeps the radius just under half the shorter side so the four corner arcs never
            // overlap. A 0.2 × 0.1 rectangle asked for r = 0.08 gets r = 0.05 − 0.0001 = 0.0499.
            r = Math.Min(r, Math.Min(x1 - x0, y1 - y0) / 2 - 1e-4);
            var o = new List<Pt2>();
            // Each row holds a corner-arc centre and its start angle in degrees: bottom-right from
            // −90, top-right from 0, top-left from 90, bottom-left from 180. The straight edges
            // come from joining the end of one arc to the start of the next.
            double[][] corners = {
                new[]{x1 - r, y0 + r, -90.0}, new[]{x1 - r, y1 - r, 0.0},
                new[]{x0 + r, y1 - r, 90.0},   new[]{x0 + r, y0 + r, 180.0}
            };
            // Six steps of 15° span exactly one 90° quarter arc, giving 7 points per corner and 28
            // in all. Changing segs also requires changing the 15 below.
            const int segs = 6;
            foreach (var c in corners)
                for (int i = 0; i <= segs; i++)
                {
                    double t = (c[2] + 15 * i) * Math.PI / 180.0;
                    o.Add(new Pt2(c[0] + r * Math.Cos(t), c[1] + r * Math.Sin(t)));
                }
            return o;
        }
        /// <summary>
        /// Open Catmull-Rom spline through the given points, clamped at both ends.
        /// </summary>
        static List<Pt2> CatmullRom(List<Pt2> c, int per)
        {
            // Output holds (n−1)·per + 1 points. An empty list fails at c[n−1], and a single point
            // comes back unchanged.
            var o = new List<Pt2>();
            int n = c.Count;
            for (int i = 0; i + 1 < n; i++)
            {
                // Clamping the neighbour indices repeats the first and last control points, so the
                // curve starts at c[0] and ends at c[n−1] instead of needing extra end points.
                Pt2 p0 = c[Math.Max(0, i - 1)], p1 = c[i], p2 = c[i + 1], p3 = c[Math.Min(n - 1, i + 2)];
                for (int s = 0; s < per; s++)
                {
                    // t runs from 0 to (per−1)/per. The segment's end point comes from the next
                    // segment's t = 0, and the final point is added after the loop.
                    double t = (double)s / per, t2 = t * t, t3 = t2 * t;
                    // Uniform Catmull-Rom in polynomial form. At t = 0 it gives exactly p1, and
                    // its tangent there is (p2 − p0)/2.
                    o.Add(new Pt2(0.5 * (2 * p1.X + (-p0.X + p2.X) * t + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2 + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3),
                                0.5 * (2 * p1.Y + (-p0.Y + p2.Y) * t + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2 + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3)));
                }
            }
            o.Add(c[n - 1]);
            return o;
        }
        /// <summary>
        /// Star-shaped maple leaf (5 lobes) outline for one leaf.
        /// </summary>
        static List<Pt2> Maple(double cx, double cy, double R, double a0)
        {
            // Sixty samples, 6° apart. The loop stops before 2π, so the first point is not
            // repeated at the end.
            const int p = 60;
            var o = new List<Pt2>();
            for (int i = 0; i < p; i++)
            {
                double a = 2 * Math.PI * i / p;
                // |cos(2.5a)| reaches 1 at every multiple of 72°, which makes five lobes. The
                // power 2.2 sharpens them, so the radius runs from 0.42R between lobes up to R at
                // each lobe tip.
                double d = Math.Pow(Math.Abs(Math.Cos(2.5 * a)), 2.2);
                // Adds up to 0.06R of fine serration: 12.5a gives 25 half-wave bumps around the
                // outline.
                double bump = 0.06 * Math.Abs(Math.Sin(12.5 * a));
                // Inside this angular window, measured before the a0 rotation, the radius is
                // multiplied by 0.55, pulling that stretch of the outline in.
                double r = R * (0.42 + 0.58 * d + bump) * (a > 4.084070449666731 && a < 5.340707511102648 ? 0.55 : 1.0);
                // a0 rotates the whole leaf about its centre. The lobe shape is computed in the
                // unrotated angle a.
                o.Add(new Pt2(cx + r * Math.Cos(a + a0), cy + r * Math.Sin(a + a0)));
            }
            return o;
        }
        /// <summary>
        /// Rounded capsule/slot between two points (closed loop).
        /// </summary>
        static List<Pt2> Capsule(double ax, double ay, double bx, double by, double r)
        {
            var o = new List<Pt2>();
            double dx = bx - ax, dy = by - ay;
            double ang = Math.Atan2(dy, dx);
            // Each end cap is a half circle of s + 1 = 11 points, 22 points in all. The straight
            // sides are the implicit closing edges between the two caps.
            const int s = 10;
            for (int i = 0; i <= s; i++)
            {
                // The cap at A sweeps from ang + 90° to ang + 270°, the half facing away from B.
                double t = ang + Math.PI / 2 + Math.PI * i / s;
                o.Add(new Pt2(ax + r * Math.Cos(t), ay + r * Math.Sin(t)));
            }
            for (int i = 0; i <= s; i++)
            {
                // The cap at B sweeps from ang − 90° to ang + 90°, the half facing away from A.
                // Angles keep increasing, so the loop turns the same way as the first cap.
                double t = ang - Math.PI / 2 + Math.PI * i / s;
                o.Add(new Pt2(bx + r * Math.Cos(t), by + r * Math.Sin(t)));
            }
            return o;
        }
        /// <summary>
        /// Leaf outline along direction a: a full-width sine curve on one side
        /// and a narrower one on the other.
        /// </summary>
        static List<Pt2> Leaf(double cx, double cy, double len, double wid, double a)
        {
            var o = new List<Pt2>();
            // (dx, dy) is the leaf axis. (−dy, dx), its left normal, carries the width offsets
            // below.
            double dx = Math.Cos(a), dy = Math.Sin(a);
            const int n = 12;
            for (int i = 0; i <= n; i++)
            {
                // t walks the axis from −len/2 (tail) to +len/2 (tip), and the sine envelope makes
                // the width zero at both ends and wid/2 at the middle.
                double t = -len / 2 + len * i / n;
                double w = (wid / 2) * Math.Sin(Math.PI * i / n);
                o.Add(new Pt2(cx + t * dx - w * dy, cy + t * dy + w * dx));
            }
            // The return side skips i = n and i = 0, so the tip and tail points are not
            // duplicated. That gives 13 + 11 = 24 points.
            for (int i = n - 1; i >= 1; i--)
            {
                double t = -len / 2 + len * i / n;
                // The negative sign puts this side on the opposite side of the axis, at 70% of the
                // full half-width.
                double w = -(wid / 2) * Math.Sin(Math.PI * i / n) * 0.7;
                o.Add(new Pt2(cx + t * dx - w * dy, cy + t * dy + w * dx));
            }
            return o;
        }

        /// <summary>
        /// Arabesque tendril: a spiral that starts at <paramref name="at"/> and
        /// curls inward around a centre offset by <paramref name="side"/> * R,
        /// below the start point when <paramref name="down"/> is set, otherwise
        /// beside it. <paramref name="turn"/> is +1 or -1 and sets the handedness.
        /// The radius shrinks along the spiral.
        /// </summary>
        static List<Pt2> Scroll(Pt2 at, double side, double turn, double R, bool down = false)
        {
            var o = new List<Pt2>();
            // The spiral starts at radius R, so it passes through at exactly only when |side| = 1.
            // Otherwise the first point lies on the same ray from the centre at distance R.
            double cx = at.X + (down ? 0 : side * R);
            double cy = at.Y + (down ? side * R : 0);
            const int steps = 40;
            const double turns = 1.6;
            // Start angle is the direction from the centre to at, so the spiral begins on the side
            // where at lies.
            double a0 = Math.Atan2(at.Y - cy, at.X - cx);
            for (int i = 0; i <= steps; i++)
            {
                double u = (double)i / steps;
                // Covers 1.6 full turns over 41 points. The sign of turn decides whether the angle
                // increases or decreases.
                double ang = a0 + turn * 2 * Math.PI * turns * u;
                // Radius shrinks linearly from R to 0.18R. With R = 0.1 the last point sits 0.018
                // from the centre.
                double r = R * (1.0 - 0.82 * u);
                o.Add(new Pt2(cx + r * Math.Cos(ang), cy + r * Math.Sin(ang)));
            }
            return o;
        }

        /// <summary>
        /// One fractal-tree twig generation, recursively branching off the parent.
        /// Each branch is a gently bent stroke through an offset middle point.
        /// Branch end points beyond <paramref name="max"/> depth are collected in
        /// <paramref name="tips"/>.
        /// </summary>
        static void Branch(MotifOut o, Random r, double x, double y, double a,
            double len, double w, int depth, int max, List<Pt2> tips = null)
        {
            // Recursion stops on depth, on a short branch or on a thin one. The stopping point,
            // not the last drawn segment, is recorded as a tip. With w = 0.02 and the 0.68 width
            // factor, w falls to about 0.00198 after six generations and stops there.
            if (depth > max || len < 0.02 || w < 0.002)
            {
                tips?.Add(new Pt2(x, y));
                return;
            }
            double ex = x + Math.Cos(a) * len;
            double ey = y + Math.Sin(a) * len;
            // bend lies in ±0.15. The middle point is pushed sideways by up to 0.03·len along the
            // left normal of the branch direction.
            double bend = (r.NextDouble() - 0.5) * 0.3;
            var cp = new Pt2((x + ex) / 2 - Math.Sin(a) * len * bend * 0.2,
                             (y + ey) / 2 + Math.Cos(a) * len * bend * 0.2);
            o.Strokes.Add(new Stroke
            {
                Pts = new List<Pt2> { new Pt2(x, y), cp, new Pt2(ex, ey) },
                W = w, Round = true
            });

            // Generations 0 and 1 always fork in two. Deeper ones fork in three with probability
            // 0.18. The order of NextDouble calls fixes which random values each branch gets.
            int kids = depth < 2 ? 2 : (r.NextDouble() < 0.82 ? 2 : 3);
            for (int i = 0; i < kids; i++)
            {
                // Children spread symmetrically around the parent angle: with two kids the base
                // offsets are ±0.5 times a factor in 0.45–0.8, so ±0.225 to ±0.4 rad, plus jitter
                // of ±0.125 rad.
                double off = (i - (kids - 1) / 2.0) * (0.45 + r.NextDouble() * 0.35)
                             + (r.NextDouble() - 0.5) * 0.25;
                // Each child is 62–82% of its parent's length and 68% of its width, so the len and
                // w thresholds eventually end every path.
                Branch(o, r, ex, ey, a + off, len * (0.62 + r.NextDouble() * 0.2),
                    w * 0.68, depth + 1, max, tips);
            }
        }

        /// <summary>
        /// Parallel straight lines covering the boundary rectangle at given
        /// angles (degrees), <paramref name="d"/> apart, each handed to <paramref name="S"/>.
        /// </summary>
        static void Lines(double x0, double y0, double x1, double y1, double d,
            double[] angles, Action<List<Pt2>, bool, bool> S)
        {
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            // Half the rectangle diagonal plus one spacing. A segment of length 2·rad centred on
            // the centre's projection therefore spans the whole rectangle at any angle.
            double rad = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)) / 2 + d;
            for (int k = 0; k < angles.Length; k++)
            {
                double a = angles[k] * Math.PI / 180.0;
                double cs = Math.Cos(a), sn = Math.Sin(a);
                double nx = -sn, ny = cs;               // normal direction
                // Offset of the rectangle centre measured along the line normal.
                double pmax = cx * nx + cy * ny;
                // Offsets are whole multiples of d counted from the origin, not from the
                // rectangle. Neighbouring rectangles with the same d and angle therefore get lines
                // that continue across their shared edges.
                int i0 = (int)Math.Floor((pmax - rad) / d);
                int i1 = (int)Math.Ceiling((pmax + rad) / d);
                // Position of the centre along the line direction. Each segment runs from tmid −
                // rad to tmid + rad.
                double tmid = cx * cs + cy * sn;
                for (int i = i0; i <= i1; i++)
                {
                    // Worked case: rectangle 0..1 × 0..2, angle 0, d = 0.1 gives pmax = 1 and rad
                    // ≈ 1.218, so i runs from −3 to 23. That is 27 horizontal lines from y = −0.3
                    // to 2.3, overhanging the rectangle on every side.
                    double o = i * d;
                    S(new List<Pt2> {
                        new Pt2(nx * o + cs * (tmid - rad), ny * o + sn * (tmid - rad)),
                        new Pt2(nx * o + cs * (tmid + rad), ny * o + sn * (tmid + rad))
                    }, false, false);
                }
            }
        }

        /// <summary>
        /// Hankin (strapwork) construction: from the midpoints of each pair of
        /// adjacent edges of every tiling polygon, rays leave at the contact angle
        /// and meet; each meeting gives a strap stroke whose width follows the
        /// field value at the meeting point.
        /// </summary>
        static void Hankin(FacadeParameters p, IslamicTiling tl,
            double x0, double y0, double x1, double y1, double unit,
            Func<double, double> W, Func<double, double, double> F, MotifOut o)
        {
            // Vertical repeat of the tiling: unit for the two square-based tilings, unit·√3 for
            // the others.
            double period = tl == IslamicTiling.EightFoldSquare || tl == IslamicTiling.OctagonSquare488
                ? unit
                : unit * Math.Sqrt(3.0);
            // Origin snapped down to a whole multiple of unit (and of period for y), at least two
            // repeats below the bounds. Every call then samples the same global lattice, and the
            // tiling extends two repeats beyond each side.
            double x40 = Math.Floor((x0 - 2 * unit) / unit) * unit;
            double y40 = Math.Floor((y0 - 2 * period) / period) * period;
            var polys = Tiling(tl, unit, x1 - x40 + 2 * unit, y1 - y40 + 2 * period);
            // Clamped to 20–85°, so presets with 60 or 67.5 pass through unchanged.
            double contact = Clamp(p.ContactAngle, 20, 85) * Math.PI / 180.0;
            // Half the gap goes to each strap end. On every edge the strap arriving from one
            // corner and the strap leaving toward the next end inset away from the midpoint on
            // opposite sides, so they are StrapGap apart.
            double inset = Math.Max(0, p.StrapGap) / 2;
            foreach (var q0 in polys)
            {
                var q = new List<Pt2>(q0.Count);
                foreach (var v in q0) q.Add(new Pt2(v.X + x40, v.Y + y40));
                int L = q.Count;
                // inc is the polygon's circumradius from its centroid. It limits the ray search
                // below to 2.5·inc.
                double inc = 0; var c = Centroid(q);
                // Only polygons whose centroid lies within a margin of the boundary.
                if (c.X < x0 - 2 * unit || c.X > x1 + 2 * unit || c.Y < y0 - 2 * unit || c.Y > y1 + 2 * unit) continue;
                foreach (var v in q)
                    inc = Math.Max(inc, Math.Sqrt((v.X - c.X) * (v.X - c.X) + (v.Y - c.Y) * (v.Y - c.Y)));
                for (int i = 0; i < L; i++)
                {
                    // Each step treats B as the corner between edges AB and BC.
                    var A = q[i]; var B = q[(i + 1) % L]; var C = q[(i + 2) % L];
                    var u = Unit(B.X - A.X, B.Y - A.Y);
                    var v = Unit(C.X - B.X, C.Y - B.Y);
                    var un = new Pt2(-u.Y, u.X);
                    var vn = new Pt2(-v.Y, v.X);
                    // S is AB's midpoint moved toward B by inset, and E is BC's midpoint moved
                    // back toward B by inset.
                    var S = new Pt2((A.X + B.X) / 2 + u.X * inset, (A.Y + B.Y) / 2 + u.Y * inset);
                    var E = new Pt2((B.X + C.X) / 2 - v.X * inset, (B.Y + C.Y) / 2 - v.Y * inset);
                    // du turns the edge direction u by the contact angle toward its left normal.
                    // dv does the same for the reversed BC direction, so both rays lean to the
                    // left of their edges, the interior of a counter-clockwise polygon.
                    var du = new Pt2(Math.Cos(contact) * u.X + Math.Sin(contact) * un.X,
                                     Math.Cos(contact) * u.Y + Math.Sin(contact) * un.Y);
                    var dv = new Pt2(-Math.Cos(contact) * v.X + Math.Sin(contact) * vn.X,
                                     -Math.Cos(contact) * v.Y + Math.Sin(contact) * vn.Y);
                    Pt2 M;
                    // Rays that do not meet within 2.5·inc, such as near-parallel ones, produce no
                    // strap for that corner.
                    if (!RayHit(S, du, E, dv, inc * 2.5, out M)) continue;
                    // Strap width is W applied to the field F sampled at the meeting point, so it
                    // follows the pattern across the screen.
                    double w = W(F(M.X, M.Y));
                    o.Strokes.Add(new Stroke { Pts = new List<Pt2> { S, M, E }, W = w });
                }
            }
        }

        /// <summary>
        /// Finite Voronoi cells clipped to the rectangle. Sites are sorted by x;
        /// for each site the neighbours are scanned outward and clipped in, first
        /// those within <paramref name="reach"/>, then those within twice the
        /// farthest cell vertex.
        /// </summary>
        static List<List<Pt2>> Voronoi(List<Pt2> pts, double x0, double y0,
            double x1, double y1, double reach)
        {
            var cells = new List<List<Pt2>>();
            var rect = new List<Pt2> { new Pt2(x0, y0), new Pt2(x1, y0), new Pt2(x1, y1), new Pt2(x0, y1) };
            var order = new List<int>();
            for (int i = 0; i < pts.Count; i++) order.Add(i);
            // Sorting by x lets each outward scan stop as soon as the x distance alone exceeds the
            // cutoff. Cells are returned in this x order, not in input order.
            order.Sort((a, b) => pts[a].X.CompareTo(pts[b].X));
            for (int n = 0; n < order.Count; n++)
            {
                var s = pts[order[n]];
                // Every cell starts as the full rectangle, so the result is always clipped to the
                // bounds.
                var cell = new List<Pt2>(rect);
                Func<List<Pt2>, double> far = cl =>
                {
                    double m = 0;
                    foreach (var v in cl)
                        m = Math.Max(m, (v.X - s.X) * (v.X - s.X) + (v.Y - s.Y) * (v.Y - s.Y));
                    return Math.Sqrt(m);
                };
                for (int phase = 0; phase < 2; phase++)
                {
                    if (cell.Count < 3) break;
                    // Phase 0 cuts with sites within reach to shrink the cell cheaply. Phase 1
                    // uses twice the farthest vertex distance: a site farther than that has its
                    // bisector beyond every vertex, so it cannot cut the cell. Example: far = 0.3
                    // gives cutoff 0.6, and a site 0.7 away is skipped.
                    double cutoff = phase == 0 ? reach : 2 * far(cell) + 1e-9;
                    for (int dir = -1; dir <= 1; dir += 2)
                    {
                        for (int n2 = n + dir; n2 >= 0 && n2 < order.Count; n2 += dir)
                        {
                            if (cell.Count < 3) break;
                            var t = pts[order[n2]];
                            // Past this point every later site in this direction is farther in x,
                            // so the scan stops.
                            if (Math.Abs(t.X - s.X) > cutoff) break;
                            if ((t.X - s.X) * (t.X - s.X) + (t.Y - s.Y) * (t.Y - s.Y) > cutoff * cutoff) continue;
                            // Clips by the perpendicular bisector of s and t. Its normal is t − s,
                            // and the constant equals (|t|² − |s|²)/2.
                            cell = ClipHalfPlane(cell, t.X - s.X, t.Y - s.Y,
                                ((s.X + t.X) * (t.X - s.X) + (s.Y + t.Y) * (t.Y - s.Y)) / 2);
                            // Each cut can only shrink the cell, so the phase-1 cutoff tightens as
                            // clipping proceeds and the scan ends sooner.
                            if (phase == 1) cutoff = Math.Min(cutoff, 2 * far(cell) + 1e-9);
                        }
                    }
                }
                // Drops cells that collapsed to fewer than three points or to near-zero area, so
                // the result can hold fewer cells than there are sites.
                if (cell.Count >= 3 && Math.Abs(SignedArea(cell)) > 1e-6) cells.Add(cell);
            }
            return cells;
        }

        /// <summary>
        /// Applies a boolean operation to a plate (outer plus its holes) and a
        /// clip shape. Pieces inherit the plate's depth, width, material and tag.
        /// </summary>
        static List<Piece> ClipPlate(Piece pc, PathsD clip, ClipType ct)
        {
            // Outer and holes go in as one subject set. Even-odd filling makes the holes subtract
            // whatever their winding.
            var ps = new PathsD { ToPath(pc.Outer) };
            if (pc.Holes != null)
                foreach (var h in pc.Holes) ps.Add(ToPath(h));
            // The 4 is Clipper2's decimal precision for double coordinates. Results are rounded at
            // that scale before the boolean is computed.
            var r = ToPieces(Clipper.BooleanOp(ct, ps, clip, FillRule.EvenOdd, 4), pc.F);
            foreach (var q in r)
            {
                // Depth, width, material and tag are copied onto every output piece. The F value
                // is handed through ToPieces.
                q.Depth = pc.Depth; q.W0 = pc.W0; q.Mat = pc.Mat; q.Tag = pc.Tag;
            }
            return r;
        }

        /// <summary>
        /// Laser-screen presets, keyed by display name.
        /// </summary>
        static void AddScreenPresets(Dictionary<string, FacadeParameters> d)
        {
            // Shared factory for every preset. Motif, outline, cell width and height, motif size,
            // bar width and frame width vary. The rest starts at the common defaults listed,
            // including a 67.5° contact angle, and each call returns a new object, so per-preset
            // tweaks never leak into other presets.
            Func<ScreenMotif, ScreenOutline, double, double, double, double, double,
                 FacadeParameters> Mk = (m, o, pw, ph, size, bar, frame) => new FacadeParameters
                 {
                     Type = FacadeType.LaserScreen, Motif = m, Outline = o,
                     CellWidth = pw, CellHeight = ph, GapX = 0.02, GapY = 0.02,
                     FitToWall = true, MotifSize = size, BarWidth = bar, FrameWidth = frame,
                     CornerRound = 0.006, PanelDepth = 0.006,
                     MinSize = 0.35, MaxSize = 1.0, ContactAngle = 67.5,
                     Pattern = PatternType.Uniform, Offset = 0
                 };
            d["Screen: Islamic 8-point mashrabiya"] = Mk(ScreenMotif.IslamicStar8, ScreenOutline.Rectangle, 1.2, 2.4, 0.42, 0.025, 0.05);
            var skipHole = Mk(ScreenMotif.IslamicStar6, ScreenOutline.RoundArch, 1.2, 2.6, 0.32, 0.022, 0.06);
            // The 6-point, 12-point, girih and rosette presets override the contact angle to 60°.
            // The 8-fold presets keep the factory's 67.5°.
            skipHole.ContactAngle = 60.0;
            d["Screen: arched Islamic window (6-point)"] = skipHole;
            var mo10 = Mk(ScreenMotif.IslamicRosette12, ScreenOutline.PointedArch, 1.2, 2.6, 0.55, 0.020, 0.06);
            mo10.ContactAngle = 60.0;
            d["Screen: pointed arch 12-point rosettes"] = mo10;
            var hex = d["Screen: octagons and 4-point stars"] = Mk(ScreenMotif.IslamicOctagon, ScreenOutline.Rectangle, 1.0, 2.0, 0.30, 0.022, 0.05);
            var arch = Mk(ScreenMotif.IslamicGirih, ScreenOutline.OgeeArch, 1.2, 2.8, 0.6, 0.02, 0.06);
            arch.ContactAngle = 60.0;
            d["Screen: ogee arch girih"] = arch;
            var medal = Mk(ScreenMotif.IslamicStar8, ScreenOutline.Quatrefoil, 1.6, 1.6, 0.36, 0.022, 0.06);
            // Wide gaps with FitToWall off leave each quatrefoil as a separate medallion instead
            // of stretching the cells to fill the wall.
            medal.GapX = 0.4; medal.GapY = 0.4; medal.FitToWall = false;
            d["Screen: quatrefoil medallions"] = medal;
            var middle = Mk(ScreenMotif.IslamicStar8, ScreenOutline.Rectangle, 1.2, 2.4, 0.42, 0.020, 0.05);
            // A non-zero StrapGap makes Hankin leave gaps where straps cross edge midpoints.
            middle.StrapGap = 0.03;
            d["Screen: interlaced Islamic straps"] = middle;
            d["Screen: stars and crosses"] = Mk(ScreenMotif.StarAndCross, ScreenOutline.RoundArch, 1.0, 2.2, 0.30, 0.025, 0.05);
            d["Screen: Moroccan circle lattice"] = Mk(ScreenMotif.CircleLattice, ScreenOutline.HorseshoeArch, 1.0, 2.2, 0.25, 0.020, 0.05);
            d["Screen: flower of life"] = Mk(ScreenMotif.FlowerOfLife, ScreenOutline.Rectangle, 1.2, 2.4, 0.25, 0.012, 0.04);
            d["Screen: Chinese fretwork"] = Mk(ScreenMotif.ChineseFret, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.030, 0.05);
            d["Screen: Greek key spirals"] = Mk(ScreenMotif.KeySpirals, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.020, 0.04);
            d["Screen: interlocking squares"] = Mk(ScreenMotif.InterlockingSquares, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.020, 0.04);
            d["Screen: basket weave"] = Mk(ScreenMotif.BasketWeave, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.025, 0.04);
            d["Screen: diagonal lattice"] = Mk(ScreenMotif.DiagonalLattice, ScreenOutline.Rectangle, 1.2, 2.4, 0.22, 0.030, 0.04);
            d["Screen: triangle grid"] = Mk(ScreenMotif.TriangleGrid, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.020, 0.04);
            d["Screen: honeycomb"] = Mk(ScreenMotif.Honeycomb, ScreenOutline.Rectangle, 1.2, 2.4, 0.22, 0.020, 0.04);
            d["Screen: tumbling cubes"] = Mk(ScreenMotif.TumblingCubes, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.020, 0.04);
            d["Screen: fish scales"] = Mk(ScreenMotif.FishScales, ScreenOutline.RoundArch, 1.0, 2.2, 0.24, 0.018, 0.05);
            d["Screen: art deco fans"] = Mk(ScreenMotif.ArtDecoFans, ScreenOutline.Rectangle, 1.2, 2.4, 0.40, 0.015, 0.04);
            d["Screen: waves"] = Mk(ScreenMotif.Waves, ScreenOutline.Rectangle, 1.2, 2.4, 0.18, 0.030, 0.04);
            d["Screen: brick slots"] = Mk(ScreenMotif.BrickSlots, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.030, 0.04);
            d["Screen: modern vertical bars"] = Mk(ScreenMotif.VerticalBars, ScreenOutline.Rectangle, 1.2, 2.6, 0.12, 0.025, 0.04);
            d["Screen: bent bars (parallel jogs)"] = Mk(ScreenMotif.BentBars, ScreenOutline.Rectangle, 1.2, 2.6, 0.14, 0.020, 0.04);
            d["Screen: bars with branches"] = Mk(ScreenMotif.BranchBars, ScreenOutline.Rectangle, 1.2, 2.6, 0.16, 0.015, 0.04);
            d["Screen: dash bars"] = Mk(ScreenMotif.DashBars, ScreenOutline.Rectangle, 1.2, 2.6, 0.12, 0.012, 0.04);
            d["Screen: art deco slots and diamonds"] = Mk(ScreenMotif.ArtDecoSlots, ScreenOutline.Rectangle, 1.2, 2.4, 0.20, 0.030, 0.04);
            var shatter = Mk(ScreenMotif.Shattered, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.022, 0.030);
            shatter.CornerRound = 0.012;
            d["Screen: shattered lines"] = shatter;
            d["Screen: Mondrian blocks"] = Mk(ScreenMotif.MondrianBlocks, ScreenOutline.Rectangle, 1.2, 2.6, 0.32, 0.030, 0.04);
            // Frame width 0 here and in the other OneScreen presets below. These presets also
            // replace the Uniform pattern with a varying one.
            var voro = Mk(ScreenMotif.VoronoiGradient, ScreenOutline.Rectangle, 1.2, 2.4, 0.16, 0.014, 0.0);
            voro.OneScreen = true; voro.Pattern = PatternType.Diagonal; voro.MinSize = 0.15; voro.CornerRound = 0.010;
            d["Screen: Voronoi gradient (organic)"] = voro;
            var peb = Mk(ScreenMotif.Pebbles, ScreenOutline.Rectangle, 1.2, 2.4, 0.22, 0.020, 0.04);
            peb.CornerRound = 0.020;
            d["Screen: pebbles"] = peb;
            var halftone = Mk(ScreenMotif.HalftoneDots, ScreenOutline.Rectangle, 1.2, 2.4, 0.12, 0.012, 0.0);
            halftone.OneScreen = true; halftone.Pattern = PatternType.Attractor;
            // Attractor position and radius are set only for this preset, which is the only one
            // using PatternType.Attractor.
            halftone.AttractorX = 0.7; halftone.AttractorY = 0.7; halftone.AttractorRadius = 0.8;
            halftone.MinSize = 0.05; halftone.CornerRound = 0;
            d["Screen: halftone dots"] = halftone;
            var tri = Mk(ScreenMotif.HalftoneTriangles, ScreenOutline.Rectangle, 1.2, 2.4, 0.16, 0.012, 0.0);
            tri.OneScreen = true; tri.Pattern = PatternType.FadeTopRight; tri.MinSize = 0.05; tri.CornerRound = 0;
            d["Screen: halftone triangles"] = tri;
            var leaves = Mk(ScreenMotif.Leaves, ScreenOutline.Rectangle, 1.2, 2.4, 0.20, 0.010, 0.04);
            leaves.CornerRound = 0.004;
            d["Screen: falling leaves"] = leaves;
            d["Screen: tree branches"] = Mk(ScreenMotif.TreeBranches, ScreenOutline.Rectangle, 1.2, 2.6, 0.30, 0.020, 0.04);
            d["Screen: arabesque vines (floral)"] = Mk(ScreenMotif.ArabesqueVines, ScreenOutline.OgeeArch, 1.2, 2.6, 0.32, 0.018, 0.05);
            d["Screen: swirls and scrolls"] = Mk(ScreenMotif.Swirls, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.018, 0.04);
            d["Screen: bamboo"] = Mk(ScreenMotif.Bamboo, ScreenOutline.Rectangle, 1.2, 2.6, 0.26, 0.012, 0.04);
            d["Screen: flowers"] = Mk(ScreenMotif.Flowers, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.020, 0.04);
            var vgrad = Mk(ScreenMotif.IslamicStar8, ScreenOutline.Rectangle, 1.2, 2.4, 0.42, 0.025, 0.05);
            vgrad.Pattern = PatternType.GradientVertical; vgrad.MinSize = 0.4;
            d["Screen: mashrabiya getting lighter upwards"] = vgrad;
            var cont = Mk(ScreenMotif.IslamicStar6, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.020, 0.0);
            cont.OneScreen = true; cont.Continuous = true;
            d["Screen: one continuous Islamic screen"] = cont;

            // Hexagon-triangle motif with a noise pattern, as one continuous
            // slatted screen and as framed panels.
            var slats = Mk(ScreenMotif.HexTriangles, ScreenOutline.Rectangle, 1.2, 2.6, 0.20, 0.012, 0.0);
            // The slatted version is one continuous screen with SlatWidth and SlatGap set. The
            // framed version below keeps the default frame and omits the slat settings.
            slats.OneScreen = true; slats.Continuous = true;
            slats.Pattern = PatternType.Noise; slats.Frequency = 2.5;
            slats.SlatWidth = 0.3; slats.SlatGap = 0.08; slats.CornerRound = 0.003;
            d["Screen: hexagon-triangle slats (open / half / closed)"] = slats;

            var hexTri = Mk(ScreenMotif.HexTriangles, ScreenOutline.Rectangle, 1.2, 2.4, 0.22, 0.014, 0.04);
            hexTri.Pattern = PatternType.Noise; hexTri.Frequency = 2.0; hexTri.CornerRound = 0.003;
            d["Screen: hexagons open / half / closed"] = hexTri;

            // Cube rhombi, coverage fading toward the middle.
            var cube = Mk(ScreenMotif.CubeRhombi, ScreenOutline.Rectangle, 1.2, 2.4, 0.20, 0.018, 0.08);
            // Invert is set only on this preset, together with FadeCenter and a raised MinSize.
            cube.Pattern = PatternType.FadeCenter; cube.Invert = true; cube.MinSize = 0.25; cube.CornerRound = 0.002;
            d["Screen: cube rhombi fading to the middle"] = cube;

            var curves = Mk(ScreenMotif.WovenCurves, ScreenOutline.Rectangle, 1.2, 2.4, 0.40, 0.030, 0.05);
            // Mirror is turned off for the organic motifs: woven curves, ribbons and maple
            // branches.
            curves.CornerRound = 0.020; curves.Mirror = false;
            d["Screen: woven curves (organic)"] = curves;

            var ribbons = Mk(ScreenMotif.FlowingRibbons, ScreenOutline.Rectangle, 1.2, 2.4, 0.35, 0.025, 0.06);
            ribbons.CornerRound = 0.015; ribbons.Mirror = false;
            d["Screen: flowing ribbons (Espressivo)"] = ribbons;

            d["Screen: peacock fans (Stellar)"] = Mk(ScreenMotif.PeacockFans, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.015, 0.06);

            d["Screen: interlocking crosses (Istanbul)"] = Mk(ScreenMotif.InterlockingCrosses, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.020, 0.06);

            var roset = Mk(ScreenMotif.RosettesCircles, ScreenOutline.Rectangle, 1.2, 2.4, 0.60, 0.015, 0.06);
            roset.ContactAngle = 60;
            d["Screen: rosettes with circles (Rome)"] = roset;

            d["Screen: asanoha hemp leaf (Christchurch)"] = Mk(ScreenMotif.Asanoha, ScreenOutline.Rectangle, 1.2, 2.4, 0.26, 0.012, 0.06);

            d["Screen: overlapping circles (Budapest)"] = Mk(ScreenMotif.OverlappingCircles, ScreenOutline.Rectangle, 1.2, 2.4, 0.28, 0.015, 0.06);

            var maple = Mk(ScreenMotif.BranchesLeaves, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.012, 0.06);
            maple.Mirror = false;
            d["Screen: maple branches"] = maple;

            d["Screen: linked rings"] = Mk(ScreenMotif.LinkedRings, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.020, 0.05);
            d["Screen: rhombus stars"] = Mk(ScreenMotif.RhombusStars, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.015, 0.05);
            d["Screen: sunburst rays"] = Mk(ScreenMotif.SunburstRays, ScreenOutline.Rectangle, 1.2, 2.4, 0.16, 0.015, 0.05);
            d["Screen: quatrefoils"] = Mk(ScreenMotif.Quatrefoils, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.020, 0.05);
            d["Screen: striped cubes"] = Mk(ScreenMotif.StripedCubes, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.012, 0.05);
            d["Screen: Moroccan trellis (lanterns)"] = Mk(ScreenMotif.MoroccanTrellis, ScreenOutline.Rectangle, 1.2, 2.4, 0.30, 0.020, 0.05);

            // Boundary and center-piece borders.
            var bord = Mk(ScreenMotif.IslamicStar8, ScreenOutline.Rectangle, 1.4, 2.6, 0.42, 0.018, 0.04);
            // BorderWidth and BorderMotif add a band in a second motif around the main field.
            bord.BorderWidth = 0.16; bord.BorderMotif = ScreenMotif.StarAndCross; bord.FitToWall = true;
            d["Screen: Moroccan panel with a star border"] = bord;
            var med = Mk(ScreenMotif.StarAndCross, ScreenOutline.Rectangle, 1.4, 2.6, 0.18, 0.012, 0.04);
            // The medallion uses a second motif, the 12-point rosette, at MedallionSize 0.70 over
            // the star-and-cross field.
            med.Medallion = true; med.MedallionMotif = ScreenMotif.IslamicRosette12; med.MedallionSize = 0.70;
            d["Screen: lattice with a 12-point medallion"] = med;
            var band = Mk(ScreenMotif.FlowerOfLife, ScreenOutline.Rectangle, 1.4, 2.6, 0.20, 0.01, 0.04);
            // Combines both features: a border band and a medallion, both in the 8-point star,
            // around a flower-of-life field.
            band.BorderWidth = 0.14; band.BorderMotif = ScreenMotif.IslamicStar8;
            band.Medallion = true; band.MedallionMotif = ScreenMotif.IslamicStar8;
            d["Screen: border and medallion (Arabic)"] = band;
        }
    }
}
