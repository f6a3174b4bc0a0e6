using System; using System.Collections.Generic; using System.Globalization; using System.Text;
namespace RevitParametricFacade.Core
{
    /// <summary>Interprets a <see cref="ClosingLine"/>: its points, its sampled shape, its placement and the field
    /// built from the lines. A line with fewer than two points is ignored.</summary>
    public static class ClosingLines
    {
        /// <summary>
        /// Indexed by Kind. The order must match KindShort and the cases in Sampled.
        /// </summary>
        public static readonly string[] KindNames =
        {
            "Straight line",          // 0 Line — its first and last point
            "Polyline (straight pieces)", // 1 Polyline
            "Spline (smooth curve)",  // 2 Spline
            "Arc (3 points)",         // 3 Arc
            "Freehand",               // 4 Freehand
        };
        private static readonly string[] KindShort = { "straight", "polyline", "spline", "arc", "freehand" };

        /// <summary>The points of a stored string, ignoring any that do not parse.</summary>
        public static List<Pt2> Points(string pts)
        {
            var list = new List<Pt2>();
            if (string.IsNullOrEmpty(pts)) return list;
            foreach (string p in pts.Split(';'))
            {
                string[] xy = p.Split(',');
                double x, y;
                // The invariant culture keeps a decimal comma locale from misreading the stored
                // text. An entry without exactly two comma parts is dropped.
                if (xy.Length == 2 && double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                                    && double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    list.Add(new Pt2(x, y));
            }
            return list;
        }

        /// <summary>Points → a stored string, 5 dp.</summary>
        public static string Text(List<Pt2> pts)
        {
            var sb = new StringBuilder();
            foreach (Pt2 p in pts)
            {
                if (sb.Length > 0) sb.Append(';');
                // Up to 5 decimals, trailing zeros dropped: 1.5 gives "1.5" and 0.123456 gives
                // "0.12346". Same separators and culture as Points, so the text reads back.
                sb.Append(p.X.ToString("0.#####", CultureInfo.InvariantCulture)).Append(',')
                  .Append(p.Y.ToString("0.#####", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>The control points of a line of a given Kind turned into a polyline the field can be measured
        /// against: a straight line is its two ends; an arc, the circle through its first three points; a spline, a
        /// smooth curve through every point; a polyline and a freehand stroke, the points as drawn.</summary>
        public static List<Pt2> Sampled(int kind, List<Pt2> c)
        {
            var s = new List<Pt2>();
            if (c.Count < 2) return s;
            switch (kind)
            {
                case 0: s.Add(c[0]); s.Add(c[c.Count - 1]); break;   // a straight line: its two ends
                case 3:                                              // an arc: the circle through the three points
                    // An arc with only two points falls back to its points as drawn.
                    if (c.Count >= 3) ArcThrough(c[0], c[1], c[2], s);
                    else s.AddRange(c);
                    break;
                case 2: Smooth(c, s); break;                         // a spline: a smooth curve through every point
                // Any Kind outside 0 to 4 also lands here.
                default: s.AddRange(c); break;                       // a polyline and a freehand stroke: as drawn
            }
            return s;
        }

        /// <summary>World placement that keeps a line's shape: SCALE by <see cref="Length"/> about the centre of the
        /// drawn line, then TURN about that centre, then MOVE.</summary>
        public sealed class Placement
        {
            public double Cx, Cy;            // the centre of the line as drawn — held fixed by Length and Turn
            public double K, Ca, Sa;         // Length, and the turn (cos, sin)
            public double Dx, Dy;            // the move, metres
            public Pt2 Apply(Pt2 m)
            {
                double a = (m.X - Cx) * K, b = (m.Y - Cy) * K;                 // stretch about the centre …
                return new Pt2(Cx + a * Ca - b * Sa + Dx,                      // … then turn it by the angle,
                               Cy + a * Sa + b * Ca + Dy);                      // … then move it.
            }
            /// <summary>World → line space — the inverse of <see cref="Apply"/>.</summary>
            public Pt2 Back(Pt2 m)
            {
                double a = (m.X - Dx - Cx), b = (m.Y - Dy - Cy);                // un-move, un-centre,
                // The inverse of a rotation is its transpose, so the sin terms change sign.
                double u =  a * Ca + b * Sa, v = -a * Sa + b * Ca;              //  un-turn (a pure rotation),
                // Stays in step with the lower bound on K in PlacementOf. It only guards the
                // division.
                double k = System.Math.Abs(K) < 1e-9 ? 1e-9 : K;               //  un-stretch.
                return new Pt2(Cx + u / k, Cy + v / k);
            }
        }
        /// <summary>The <see cref="Placement"/> of a stored line — the centre of its drawn points' bounding box, its Length, Turn and move.</summary>
        public static Placement PlacementOf(ClosingLine c, List<Pt2> drawnMetres)
        {
            double lx = double.MaxValue, ly = double.MaxValue, hx = double.MinValue, hy = double.MinValue;
            foreach (Pt2 p in drawnMetres) { lx = Math.Min(lx, p.X); ly = Math.Min(ly, p.Y); hx = Math.Max(hx, p.X); hy = Math.Max(hy, p.Y); }
            // With no points the bounds keep their sentinels. This pins the centre to (0, 0).
            if (drawnMetres.Count == 0) { lx = hx = ly = hy = 0; }
            double t = c.Turn * Math.PI / 180;
            // Length is held at 0.02 or more, so a placed line never collapses to a point.
            return new Placement { Cx = (lx + hx) / 2, Cy = (ly + hy) / 2, K = Math.Max(0.02, c.Length),
                                   Ca = Math.Cos(t), Sa = Math.Sin(t), Dx = c.MoveX, Dy = c.MoveY };
        }

        /// <summary>Every point of a stored line → world metres, placed. When nothing is moved the sampled points are
        /// only scaled to metres and trimmed.</summary>
        public static List<Pt2> Placed(ClosingLine c, double lm, double hm)
        {
            List<Pt2> pts = Points(c.Pts);
            List<Pt2> path = Sampled(c.Kind, pts);
            if (path.Count < 2) return new List<Pt2>();
            var metres = new List<Pt2>(path.Count);
            // Convert to metres before trimming. lm and hm can differ, and a non-uniform scale
            // changes where a length fraction falls.
            foreach (Pt2 p in path) metres.Add(new Pt2(p.X * lm, p.Y * hm));
            // Keep only the span between Start and End (fractions of the drawn length).
            metres = Trim(metres, Clamp(Math.Min(c.Start, c.End), 0, 1), Clamp(Math.Max(c.Start, c.End), 0, 1));
            if (Moved(c))
            {
                // The pivot comes from the untrimmed control points in metres. Changing Start or
                // End therefore never shifts the centre that Length and Turn act about.
                var g = new List<Pt2>(pts.Count);
                foreach (Pt2 p in pts) g.Add(new Pt2(p.X * lm, p.Y * hm));
                Placement pl = PlacementOf(c, g);
                for (int j = 0; j < metres.Count; j++) metres[j] = pl.Apply(metres[j]);
            }
            return metres;
        }

        /// <summary>True when a line has been moved, turned or scaled off its drawn place — only then does anything
        /// need re-placing, so an undisturbed line keeps its real geometry exactly.</summary>
        public static bool Moved(ClosingLine c)
        {
            // Only the exact defaults, Length 1 and Turn and Move 0, count as undisturbed.
            return System.Math.Abs(c.Length - 1) > 1e-12 || System.Math.Abs(c.Turn) > 1e-12
                || System.Math.Abs(c.MoveX) > 1e-12 || System.Math.Abs(c.MoveY) > 1e-12;
        }
        /// <summary>The polyline clipped to the arc-length interval [<paramref name="a"/>, <paramref name="b"/>]
        /// (fractions of its drawn length), the kept ends interpolated. A span at least as long as the whole passes through.</summary>
        public static List<Pt2> Trim(List<Pt2> s, double a, double b)
        {
            // A span covering the whole line returns the same list, not a copy.
            if (a <= 1e-9 && b >= 0.999999999) return s;
            double tot = 0;
            for (int i = 1; i < s.Count; i++) tot += Dist(s[i - 1], s[i]);
            // A zero-length line, or a span shorter than 1e-6 of the length, yields no points.
            // Prepare then drops the line.
            if (tot < 1e-12 || b - a < 1e-6) return new List<Pt2>();
            double sa = a * tot, sb = b * tot, acc = 0;
            var r = new List<Pt2>();
            for (int i = 1; i < s.Count; i++)
            {
                double seg = Dist(s[i - 1], s[i]), lo = acc;
                // The add must stay in the first operand so that acc grows on every pass. After
                // that it is the distance at the end of this segment. Segments ending before the
                // kept span, starting after it, or of near-zero length are skipped, so the
                // divisions below never divide by zero.
                if ((acc += seg) < sa || lo > sb || seg < 1e-15) continue;
                // The kept part of this segment, as fractions of it. Example: tot 10, a 0.2, b 0.5
                // gives sa 2 and sb 5. A segment from 1 to 4 gives t0 = 1/3 and t1 = 1.
                double t0 = Math.Max(0, (sa - lo) / seg), t1 = Math.Min(1, (sb - lo) / seg);
                Pt2 p0 = Lerp(s[i - 1], s[i], t0), p1 = Lerp(s[i - 1], s[i], t1);
                // Only the first kept segment adds its start point. Every later segment starts
                // where the previous one ended.
                if (r.Count == 0) r.Add(p0);
                r.Add(p1);
            }
            return r;
        }
        private static double Dist(Pt2 a, Pt2 b) { double dx = b.X - a.X, dy = b.Y - a.Y; return Math.Sqrt(dx * dx + dy * dy); }
        private static Pt2 Lerp(Pt2 a, Pt2 b, double t) { return new Pt2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t); }
        private static double Clamp(double v, double a, double b) { return v < a ? a : (v > b ? b : v); }

        /// <summary>The circle through three points, as a polyline along the arc that actually carries the sweep —
        /// going from the first point to the third on the side the middle one lies on. Three collinear points
        /// have no circle; those are simply the chord.</summary>
        private static void ArcThrough(Pt2 p, Pt2 q, Pt2 r, List<Pt2> o)
        {
            double x1 = p.X, y1 = p.Y, x2 = q.X, y2 = q.Y, x3 = r.X, y3 = r.Y;
            // Twice the signed area of the triangle. It is zero exactly when the three points are
            // collinear, and it divides both centre coordinates.
            double d = 2 * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));
            if (Math.Abs(d) < 1e-9) { o.Add(p); o.Add(r); return; }          // collinear — no arc to make
            double n1 = x1 * x1 + y1 * y1, n2 = x2 * x2 + y2 * y2, n3 = x3 * x3 + y3 * y3;
            double cx = (n1 * (y2 - y3) + n2 * (y3 - y1) + n3 * (y1 - y2)) / d;
            double cy = (n1 * (x3 - x2) + n2 * (x1 - x3) + n3 * (x2 - x1)) / d;
            double rr = Math.Sqrt((x1 - cx) * (x1 - cx) + (y1 - cy) * (y1 - cy));
            double a0 = Math.Atan2(y1 - cy, x1 - cx), a1 = Math.Atan2(y2 - cy, x2 - cx), a2 = Math.Atan2(y3 - cy, x3 - cx);
            Func<double, double> wrap = a => { while (a < 0) a += Math.PI * 2; while (a >= Math.PI * 2) a -= Math.PI * 2; return a; };
            // For example, a0 0°, a2 90° and a1 180° give a sweep of 90°. The middle point is
            // beyond that, so the sweep becomes -270° and runs clockwise through it.
            double sweep = wrap(a2 - a0);                                    // counter-clockwise from the 1st to the 3rd
            if (wrap(a1 - a0) > sweep) sweep -= Math.PI * 2;                 // …unless the middle one puts it the other way
            const int steps = 96;
            // 96 steps give 97 points, the first and last on p and r. Any control points after the
            // third are ignored.
            for (int i = 0; i <= steps; i++) { double a = a0 + sweep * i / steps; o.Add(new Pt2(cx + rr * Math.Cos(a), cy + rr * Math.Sin(a))); }
        }

        /// <summary>A smooth curve through the points — a Catmull–Rom spline with the end points repeated as their
        /// own outer neighbours.</summary>
        private static void Smooth(List<Pt2> c, List<Pt2> o)
        {
            if (c.Count < 3) { o.AddRange(c); return; }
            for (int i = 0; i < c.Count - 1; i++)
            {
                Pt2 P0 = c[Math.Max(0, i - 1)], P1 = c[i], P2 = c[i + 1], P3 = c[Math.Min(c.Count - 1, i + 2)];
                const int steps = 16;
                for (int t = 0; t < steps; t++)
                {
                    // u runs from 0 to 15/16, so each span emits its start but not its end. At u =
                    // 0 the formula gives P1, so the curve passes through every control point.
                    // With n points there are 16(n-1)+1 samples.
                    double u = t / (double)steps, u2 = u * u, u3 = u2 * u;
                    double h = 0.5;
                    o.Add(new Pt2(
                        h * (2 * P1.X + (-P0.X + P2.X) * u + (2 * P0.X - 5 * P1.X + 4 * P2.X - P3.X) * u2 + (-P0.X + 3 * P1.X - 3 * P2.X + P3.X) * u3),
                        h * (2 * P1.Y + (-P0.Y + P2.Y) * u + (2 * P0.Y - 5 * P1.Y + 4 * P2.Y - P3.Y) * u2 + (-P0.Y + 3 * P1.Y - 3 * P2.Y + P3.Y) * u3)));
                }
            }
            // The last control point is never reached by the loop.
            o.Add(c[c.Count - 1]);
        }

        /// <summary>Snapshot of the usable lines (on, ≥ 2 points), as world/metre polylines plus their Width and Floor.</summary>
        public sealed class Field
        {
            public bool Empty { get { return segs.Count == 0; } }
            private readonly List<Seg> segs = new List<Seg>();
            private readonly double[] width, floor;
            private readonly System.Collections.Generic.List<int>[] grid; private readonly int nx, ny; private readonly double gx0, gy0, cell;

            public Field(List<List<Pt2>> lines, List<double> widths, List<double> floors)
            {
                // width and floor are indexed by Seg.Line, so they must run parallel to lines.
                width = widths.ToArray(); floor = floors.ToArray();
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue, wmax = 0.02;
                for (int l = 0; l < lines.Count; l++)
                {
                    List<Pt2> pl = lines[l];
                    wmax = System.Math.Max(wmax, width[l]);
                    for (int i = 1; i < pl.Count; i++) { var s = new Seg { Ax = pl[i - 1].X, Ay = pl[i - 1].Y, Bx = pl[i].X, By = pl[i].Y, Line = l }; s.Dx = s.Bx - s.Ax; s.Dy = s.By - s.Ay; s.L2 = s.Dx * s.Dx + s.Dy * s.Dy; segs.Add(s);
                        x0 = System.Math.Min(x0, System.Math.Min(s.Ax, s.Bx)); y0 = System.Math.Min(y0, System.Math.Min(s.Ay, s.By)); x1 = System.Math.Max(x1, System.Math.Max(s.Ax, s.Bx)); y1 = System.Math.Max(y1, System.Math.Max(s.Ay, s.By)); }
                }
                if (segs.Count == 0) return;
                // Each cell is at least the widest line. With span / 64, the grid stays at about
                // 67 cells per side however large the design is. Example: a span of 32 m and wmax
                // 0.3 give 0.5 m cells.
                cell = System.Math.Max(wmax, System.Math.Max(x1 - x0, y1 - y0) / 64.0);
                // The grid is padded by wmax on every side, so a point within a line's width of an
                // end segment still falls inside it.
                gx0 = x0 - wmax; gy0 = y0 - wmax;
                nx = System.Math.Max(1, (int)System.Math.Ceiling((x1 - x0 + 2 * wmax) / cell)); ny = System.Math.Max(1, (int)System.Math.Ceiling((y1 - y0 + 2 * wmax) / cell));
                grid = new System.Collections.Generic.List<int>[nx * ny];
                for (int s = 0; s < segs.Count; s++)
                {
                    Seg g = segs[s]; double w = width[g.Line];
                    // A segment is listed in every cell its bounding box, grown by its width,
                    // touches. Factor therefore only has to look at the query point's own cell.
                    int a0 = Cx(System.Math.Min(g.Ax, g.Bx) - w), a1 = Cx(System.Math.Max(g.Ax, g.Bx) + w), b0 = Cy(System.Math.Min(g.Ay, g.By) - w), b1 = Cy(System.Math.Max(g.Ay, g.By) + w);
                    for (int gy = b0; gy <= b1; gy++) for (int gx = a0; gx <= a1; gx++) { int k = gy * nx + gx; if (grid[k] == null) grid[k] = new System.Collections.Generic.List<int>(4); grid[k].Add(s); }
                }
            }
            private int Cx(double x) { int i = (int)System.Math.Floor((x - gx0) / cell); return i < 0 ? 0 : (i >= nx ? nx - 1 : i); }
            private int Cy(double y) { int i = (int)System.Math.Floor((y - gy0) / cell); return i < 0 ? 0 : (i >= ny ? ny - 1 : i); }

            /// <summary>Factor (1.0 far away .. Floor on a line) at world metre point (x, y): min over near lines of Floor + (1-Floor)*smoothstep(d/Width).</summary>
            public double Factor(double x, double y)
            {
                if (segs.Count == 0) return 1.0;
                int gx = (int)System.Math.Floor((x - gx0) / cell), gy = (int)System.Math.Floor((y - gy0) / cell);
                // Outside the padded grid no segment is within its width, so there is no
                // reduction.
                if (gx < 0 || gy < 0 || gx >= nx || gy >= ny) return 1.0;
                System.Collections.Generic.List<int> cand = grid[gy * nx + gx];
                if (cand == null) return 1.0;
                double best = 1.0;
                foreach (int si in cand)
                {
                    Seg s = segs[si];
                    double t = s.L2 < 1e-12 ? 0 : ((x - s.Ax) * s.Dx + (y - s.Ay) * s.Dy) / s.L2;
                    if (t < 0) t = 0; else if (t > 1) t = 1;
                    double px = s.Ax + s.Dx * t, py = s.Ay + s.Dy * t, d = System.Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));   // = this segment's own distance
                    double w = System.Math.Max(0.02, width[s.Line]);
                    if (d >= w) continue;
                    // Example: d 0.5, Width 1, Floor 0.2 gives u 0.5 and smooth 0.5, so f = 0.2 +
                    // 0.8 × 0.5 = 0.6.
                    double u = d / w, smooth = u * u * (3 - 2 * u), fl = Clamp(floor[s.Line], 0, 1), f = fl + (1 - fl) * smooth;   // d < w ⇒ u ∈ [0,1)
                    // Where lines overlap, the lowest factor wins. The factors are not multiplied.
                    if (f < best) best = f;
                }
                return best;
            }
            private sealed class Seg { public double Ax, Ay, Bx, By, Dx, Dy, L2; public int Line; }
        }

        public static Field Prepare(System.Collections.Generic.List<ClosingLine> lines, double lm, double hm)
        {
            // No usable line gives null rather than an empty Field. Callers must treat null as
            // "factor 1 everywhere".
            if (lines == null || lines.Count == 0) return null;
            var placed = new System.Collections.Generic.List<System.Collections.Generic.List<Pt2>>();
            var widths = new System.Collections.Generic.List<double>();
            var floors = new System.Collections.Generic.List<double>();
            foreach (var ln in lines)
            {
                if (ln == null || !ln.On) continue;
                System.Collections.Generic.List<Pt2> pl = Placed(ln, lm, hm);
                if (pl.Count < 2) continue;
                // The three lists stay parallel, one entry per kept line. Widths under 0.02 are
                // raised to it.
                placed.Add(pl); widths.Add(System.Math.Max(0.02, ln.Width)); floors.Add(ln.Floor);
            }
            if (placed.Count == 0) return null;
            var f = new Field(placed, widths, floors);
            return f.Empty ? null : f;
        }

        public static List<ClosingLine> Copy(List<ClosingLine> l)
        {
            var o = new List<ClosingLine>();
            // Null entries are dropped, so positions in the copy can differ from the source.
            if (l != null) foreach (var c in l) if (c != null) o.Add(c.Copy());
            return o;
        }

        /// <summary>The row label: its number and kind, <em>(not drawn yet)</em> with fewer than two points, and <em>(off)</em> when it is turned off.</summary>
        public static string Label(ClosingLine c, int i)
        {
            // A Kind out of range shows the nearest short name instead of throwing.
            int k = System.Math.Max(0, System.Math.Min(KindShort.Length - 1, c.Kind));
            int pts = Points(c.Pts).Count;
            // i is zero-based and shown one-based.
            return "Line " + (i + 1) + "  ·  " + KindShort[k]
                 + (pts < 2 ? "  (not drawn yet)" : "")
                 + (c.On ? "" : "  (off)");
        }
    }
}
