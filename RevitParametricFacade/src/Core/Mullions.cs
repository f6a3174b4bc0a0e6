/*
 * Builds mullion layouts for a surface and keeps their size bounded. Generate turns a pattern
 * choice into straight UV segments in the unit square, and Map turns UV segments into short 3-D
 * pieces with a normal each. Fit repeatedly calls a caller-supplied make function through Try,
 * which sets the thread-static Coarse and uvLimit values and resets LastUv. Those values only
 * reach the Generate and Map calls that make runs on the same thread. Between attempts Fit either
 * coarsens the mapping or asks the caller's fewer function for a simpler layout. NetTls separately
 * widens the process's TLS protocol set once.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Procedural mullion (furring rib) patterns: a set of UV segments per panel, which we map onto
    /// the surface S(u,v) as 3-D rib segments for Revit to extrude. All built-in; one choice paints the
    /// entire skin.
    /// </summary>
    public static partial class Mullions
    {
        /// <summary>Thread-local coarseness multiplier set by the self-throttler: when above 1, <see cref="Map"/> widens its subdivision step by this factor, giving longer straight pieces.</summary>
        [ThreadStatic] public static double Coarse;

        /// <summary>Thread-local count of UV segments mapped during the current self-throttler attempt, incremented by <see cref="Map"/>.</summary>
        [ThreadStatic] public static int LastUv;

        /// <summary>Thread-local cap on the number of UV segments a pattern may generate - 0 = unlimited. <c>Generate</c>'s add helper aborts via a private exception once this cap is hit, which <see cref="Fit"/> catches to simplify without ever materialising the full rib set.</summary>
        [ThreadStatic] static int uvLimit;

        /// <summary>
        /// Alias names map to fixed patterns. Any other string goes to Enum.Parse, which is
        /// case-sensitive here. A null or unknown name throws inside the try, so the result falls
        /// back to Grid.
        /// </summary>
        public static MullionPattern FromName(string n)
        {
            switch (n)
            {
                case "RibsAndRings": return MullionPattern.Grid;
                case "RingsOnly":
                case "HorizontalBands": return MullionPattern.Horizontal;
                case "RibsOnly": return MullionPattern.Vertical;
                case "TwistedRibbons": return MullionPattern.Spiral;
                default:
                    try { return (MullionPattern)Enum.Parse(typeof(MullionPattern), n); }
                    catch { return MullionPattern.Grid; }
            }
        }

        /// <summary>One self-throttler attempt at a given coarseness/limit: returns the mapped ribs, or null if <see cref="Generate"/> hit the UV limit first.</summary>
        static List<Seg3> Try<T>(Func<T, List<Seg3>> make, T p, double coarse, int limit, out bool over)
        {
            // The previous Coarse and uvLimit are saved and restored in finally, even when make
            // throws. LastUv is reset but not restored, so after Try returns it still holds this
            // attempt's UV count, which Fit reads next.
            double oldC = Coarse; int oldL = uvLimit;
            Coarse = coarse; uvLimit = limit; LastUv = 0; over = false;
            // A null result counts as an empty list. Only TooMany is turned into over = true with
            // a null result; any other exception propagates after the restore.
            try { return make(p) ?? new List<Seg3>(); }
            catch (TooMany) { over = true; return null; }
            finally { Coarse = oldC; uvLimit = oldL; }
        }

        /// <summary>Runs a pattern with automatic throttling so a dense layout can never mean chewing millions of surface points: if the generator exceeds <c>max*20</c> UV segments mid-generation, the layout is simplified via <c>fewer</c>; if the mapped 3-D rib count exceeds <c>max</c> while the UV layout itself is small, the <see cref="Coarse"/> multiplier is raised (2, 4, 8, then 1000) for longer straight pieces; otherwise the layout is simplified again. A result still over <c>max</c> is thinned to exactly <c>max</c>. <paramref name="note"/> explains what was simplified.</summary>
        public static List<Seg3> Fit<T>(T p, Func<T, List<Seg3>> make, Func<T, double, T> fewer, int max, out string note)
        {
            note = null;
            T cur = p; List<Seg3> r = null; double coarse = 1; int firstCount = -1; bool simplified = false;
            for (int it = 0; it < 30; it++)
            {
                bool over;
                // The UV cap is twenty times the rib budget. For example, max = 500 lets Generate
                // emit up to 10000 UV segments before it aborts.
                r = Try(make, cur, coarse, max * 20, out over);
                if (over)
                {
                    // The pattern generator itself blew the UV cap - simplify hard now.
                    T f0 = fewer(cur, 0.45);
                    if (f0 == null) { r = Try(make, cur, 1000, 0, out over); break; } // cannot simplify further: run once without a cap
                    cur = f0; simplified = true; continue;
                }
                // firstCount is taken only from an attempt that was not capped, not simplified and
                // not coarsened, so the note can quote the unthrottled size.
                if (firstCount < 0 && !simplified && coarse <= 1) firstCount = r.Count;
                if (r.Count <= max) break;
                // Small UV layout but too many mapped pieces: use longer straight pieces instead of thinning the pattern.
                if (LastUv > 0 && LastUv <= max && r.Count > LastUv && coarse < 1000)
                {
                    coarse = coarse < 2 ? 2 : coarse < 4 ? 4 : coarse < 8 ? 8 : 1000;
                    continue;
                }
                // The simplify factor is the square root of the over-budget ratio times 0.97,
                // floored at 0.30. For example, max 500, 2000 ribs and 800 UV segments give
                // sqrt(500/2000) × 0.97 = 0.485. Any coarse value already set carries into later
                // attempts.
                T f = fewer(cur, Math.Max(0.30, Math.Sqrt((double)max / Math.Max(r.Count, LastUv)) * 0.97));
                if (f == null) break; // no further simplification possible
                cur = f; simplified = true;
            }
            // r can still be null if the 30th iteration hit the UV cap and then continued with a
            // simpler layout.
            if (r == null) r = new List<Seg3>();
            if (r.Count > max)
            {
                // Thin the result to exactly the cap by striding across it.
                var thinned = new List<Seg3>(max);
                // The stride picks evenly spaced members. For example, 1300 ribs and max 500 give
                // a step of 2.6, so indices 0, 2, 5, 7 and so on are kept. Math.Min keeps the last
                // pick in range.
                double stepCount = (double)r.Count / max;
                for (int i = 0; i < max; i++) thinned.Add(r[Math.Min(r.Count - 1, (int)(i * stepCount))]);
                r = thinned;
            }
            // For example, firstCount 1300 thinned to 500 gives "Mullions simplified from 1300 to
            // 500 members …". The parenthetical appears only when coarsening alone was used.
            if (simplified || coarse > 1 || (firstCount >= 0 && r.Count < firstCount))
                note = "Mullions simplified" + (firstCount > 0 ? " from " + firstCount : "") + " to " + r.Count + " members" + (coarse > 1 && !simplified ? " (longer straight pieces, the same pattern)" : "") + " so Revit stays fast and stable.";
            return r;
        }

        /// <summary>
        /// nu is the panel count in s and nv the panel count in t. periodic lets s wrap past 0..1,
        /// and apexTop marks a pole at t = 1. seed drives only the Voronoi seeds, and twist is read
        /// by the twisted families and WaveRibs. Patterns without a case return an empty list.
        /// </summary>
        public static List<UVSeg> Generate(MullionPattern pat, int nu, int nv, double twist, bool periodic, bool apexTop, int seed)
        {
            List<UVSeg> r = new List<UVSeg>();
            nu = Math.Max(3, nu); nv = Math.Max(1, nv);
            // With an apex at the top, keep every line just below the degenerate pole row.
            double tTop = apexTop ? 0.985 : 1;
            Action<double, double, double, double> add = (s0, t0, s1, t1) => {
                // Only s is range-checked, with 1e-9 slack; t is clamped on the next line instead
                // of rejected.
                if (!periodic && (s0 < -1e-9 || s1 < -1e-9 || s0 > 1 + 1e-9 || s1 > 1 + 1e-9)) return; // open surfaces: drop segments that leave the 0..1 range - periodic patterns wrap circumferentially
                t0 = Math.Max(0, Math.Min(t0, tTop)); t1 = Math.Max(0, Math.Min(t1, tTop));
                // Clamping can collapse a segment. For example, with an apex, a rib from t = 0.99
                // to 1 at one s becomes 0.985 to 0.985 and is dropped.
                if (Math.Abs(s0 - s1) < 1e-9 && Math.Abs(t0 - t1) < 1e-9) return;
                // The check runs before the add, so at most uvLimit segments are stored before
                // TooMany unwinds to Try.
                if (uvLimit > 0 && r.Count >= uvLimit) throw new TooMany();
                r.Add(new UVSeg(new UV(s0, t0), new UV(s1, t1)));
            };
            // rings emits nv + 1 rows of nu segments, each 1/nu wide. For example, nu = 4 and nv =
            // 2 give 12 segments, or 8 when the apex row is skipped.
            Action rings = () => { for (int j = 0; j <= nv; j++) { double t = (double)j / nv; if (apexTop && j == nv) continue; for (int i = 0; i < nu; i++) add((double)i / nu, t, (double)(i + 1) / nu, t); } };
            // On periodic surfaces the rib at s = 1 would coincide with s = 0, so only nu columns
            // are drawn. Open surfaces get nu + 1 columns, each split into nv segments.
            Action ribs = () => { for (int i = 0; i < (periodic ? nu : nu + 1); i++) for (int j = 0; j < nv; j++) add((double)i / nu, (double)j / nv, (double)i / nu, (double)(j + 1) / nv); };
            var rnd = new Random(seed);
            switch (pat)
            {
                case MullionPattern.Grid: rings(); ribs(); break;
                case MullionPattern.Horizontal: rings(); break;
                case MullionPattern.Vertical: ribs(); break;
                case MullionPattern.Lamella:
                case MullionPattern.Spiral:
                case MullionPattern.Ribbons:
                    {
                        double tw = twist;
                        // Each slanted line s + twist·t is cut into at least 12 steps. On open
                        // surfaces the add helper then drops only the steps that leave 0..1 rather
                        // than the whole line.
                        int steps = Math.Max(nv, 12);
                        for (int i = 0; i < nu; i++) for (int k = 0; k < steps; k++)
                        {
                            double t0 = (double)k / steps, t1 = (double)(k + 1) / steps, s = (double)i / nu;
                            add(s + tw * t0, t0, s + tw * t1, t1);
                            // Lamella adds the mirrored family so the two cross into a diamond lattice.
                            // Without twist it would lie on the first, so it is left out.
                            if (pat == MullionPattern.Lamella && Math.Abs(tw) > 1e-9) add(s - tw * t0, t0, s - tw * t1, t1);
                        }
                        // Spiral adds rings across the twisted lines. Open surfaces also get ribs,
                        // which frame the edges where the twisted lines are cut off.
                        if (pat == MullionPattern.Spiral) rings();
                        if (!periodic) ribs();
                    }
                    break;
                case MullionPattern.Diamond:
                    {
                        // The slant scales with the panel aspect. For example, nu = 8 and nv = 4
                        // give 0.25, so each line shifts a quarter of the way along s from bottom
                        // to top, with a mirrored twin.
                        double dtw = (double)nv / nu * 0.5;
                        int dsteps = Math.Max(nv, 12);
                        for (int i = 0; i < nu; i++) for (int k = 0; k < dsteps; k++)
                        {
                            double t0 = (double)k / dsteps, t1 = (double)(k + 1) / dsteps, s = (double)i / nu;
                            add(s + dtw * t0, t0, s + dtw * t1, t1);
                            add(s - dtw * t0, t0, s - dtw * t1, t1);
                        }
                        if (!periodic) ribs();
                    }
                    break;
                case MullionPattern.Diagrid: // X braces in alternating panels - true diagrid
                    {
                        for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++)
                        {
                            // X braces go only in panels where i + j is even, making a
                            // checkerboard.
                            if ((i + j) % 2 == 0)
                            {
                                double s0 = (double)i / nu, s1 = (double)(i + 1) / nu, t0 = (double)j / nv, t1 = (double)(j + 1) / nv;
                                add(s0, t0, s1, t1);
                                add(s1, t0, s0, t1);
                            }
                        }
                        // A horizontal ring is added on every fourth row starting at t = 0. For
                        // example, nv = 10 gives rows at t = 0, 0.4 and 0.8.
                        for (int j = 0; j <= nv; j += 4) for (int i = 0; i < nu; i++) add((double)i / nu, (double)j / nv, (double)(i + 1) / nu, (double)j / nv);
                    }
                    break;
                case MullionPattern.Geodesic:
                case MullionPattern.Triaxial: // alternating-direction triangles between rings
                    {
                        for (int j = 0; j <= nv; j++)
                        {
                            // Odd rows are shifted half a panel. Each node then links to the two
                            // nearest nodes of the next row: for even rows these sit at (i ±
                            // 0.5)/nu, and for odd rows at i/nu and (i + 1)/nu. Geodesic and
                            // Triaxial share this layout.
                            double t = (double)j / nv, off = (j % 2) * 0.5 / nu;
                            for (int i = 0; i < nu; i++)
                            {
                                double s = (double)i / nu + off;
                                if (!apexTop || j != nv)
                                {
                                    add(s, t, s + 1.0 / nu, t); // horizontal ring seg
                                }
                                if (j != nv)
                                {
                                    double tt = (double)(j + 1) / nv;
                                    if (j % 2 == 0)
                                    {
                                        add(s, t, (i - 0.5) / nu, tt);
                                        add(s, t, (i + 0.5) / nu, tt);
                                    }
                                    else
                                    {
                                        add(s, t, (double)i / nu, tt);
                                        add(s, t, (double)(i + 1) / nu, tt);
                                    }
                                }
                            }
                        }
                    }
                    break;
                case MullionPattern.Hexagonal:
                    {
                        // Each row has 2·nu nodes that alternate up and down by d/2, where d =
                        // 1/(3·nv), forming zigzags. Vertical links start only at up-shifted nodes
                        // and reach the down-shifted node above, which closes hexagons.
                        int n2 = nu * 2; double d = 1.0 / (3 * nv);
                        Func<int, int, UV> P = (i2, j) => new UV((double)i2 / n2, (double)j / nv + ((i2 + j) % 2 == 0 ? d / 2 : -d / 2));
                        for (int j = 0; j <= nv; j++) for (int i2 = 0; i2 < n2; i2++)
                        {
                            UV a = P(i2, j), b = P(i2 + 1, j); add(a.S, a.T, b.S, b.T);
                            if (j < nv && (i2 + j) % 2 == 0) { UV c = P(i2, j + 1); add(a.S, a.T, c.S, c.T); }
                        }
                    }
                    break;
                case MullionPattern.Kagome:
                    {
                        rings();
                        double du = 1.0 / nu, dv = 1.0 / nv;
                        // m runs far past both ends so that diagonal families starting outside the
                        // strip still cross it. In row j, one edge rises right by half a panel and
                        // a second rises left.
                        for (int m = -2 * nv - 2; m <= 2 * nu + 2; m++) for (int j = 0; j < nv; j++)
                        {
                            double u0 = (2 * m + j) * du * 0.5, u1 = (2 * m + j + 1) * du * 0.5;
                            add(u0, j * dv, u0 + du * 0.5, (j + 1) * dv);
                            add(u1 + 0.5 * du, j * dv, u1, (j + 1) * dv);
                        }
                    }
                    break;
                case MullionPattern.Schwedler:
                    {
                        rings(); ribs();
                        for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++)
                        {
                            double s0 = (double)i / nu, s1 = (double)(i + 1) / nu, t0 = (double)j / nv, t1 = (double)(j + 1) / nv;
                            // Besides rings and ribs, each panel gets one diagonal whose direction
                            // alternates in a checkerboard.
                            if ((i + j) % 2 == 0) add(s0, t0, s1, t1); else add(s1, t0, s0, t1);
                        }
                    }
                    break;
                case MullionPattern.Kiewitt:
                    {
                        // k is the sector count. For example, nu = 12 gives min(12, 8) = 8
                        // sectors, and nu = 5 gives 5.
                        int k = Math.Max(3, Math.Min(12, nu / 3 == 0 ? 6 : Math.Min(nu, 8)));
                        int levels = nv;
                        // Level j lies at t = 1 − j/levels, counted down from the top, and holds j
                        // divisions per sector, so node a sits at s = (q + a/j)/k.
                        Func<int, int, int, UV> P = (q, j, a) => new UV((q + (j == 0 ? 0 : (double)a / j)) / k, 1 - (double)j / levels);
                        for (int q = 0; q < k; q++) for (int j = 1; j <= levels; j++)
                        {
                            for (int a = 0; a < j; a++) { UV x = P(q, j, a), y = P(q, j, a + 1); add(x.S, x.T, y.S, y.T); }
                            // Each node on level j − 1 links to the two nodes below it on level j,
                            // which forms triangles fanning out from the top.
                            for (int a = 0; a <= j - 1; a++)
                            {
                                UV p1 = P(q, j - 1, Math.Min(a, j - 1)), p2 = P(q, j, a), p3 = P(q, j, a + 1);
                                add(p1.S, p1.T, p2.S, p2.T); add(p1.S, p1.T, p3.S, p3.T);
                            }
                        }
                    }
                    break;
                case MullionPattern.Phyllotaxis:
                    {
                        int[] fibs = { 5, 8, 13, 21, 34, 55 };
                        int fa = 8;
                        // fa is the largest listed Fibonacci number not above max(5, 0.6·nu), and
                        // fb is the next one, or 55 once fa reaches 34. For example, nu = 24 gives
                        // a limit of 14.4, so fa = 13 and fb = 21.
                        foreach (int f in fibs) if (f <= Math.Max(5, nu * 0.6)) fa = f;
                        int fb = fa == 21 ? 34 : fa == 13 ? 21 : fa == 8 ? 13 : fa == 5 ? 8 : 55;
                        int segs = Math.Max(16, nv * 3);
                        foreach (int fam in new[] { fa, -fb })
                        {
                            int spirals = Math.Abs(fam) == fa ? fa : fb;
                            double sign = Math.Sign(fam);
                            for (int spi = 0; spi < spirals; spi++)
                                for (int j = 0; j < segs; j++)
                                {
                                    double t0 = (double)j / segs, t1 = (double)(j + 1) / segs;
                                    // The spirals sweep logarithmically in s, measured from the
                                    // top and reversed when apexTop is set. The fb family runs the
                                    // other way with its sweep scaled by 0.62.
                                    Func<double, double> curve = t => 0.55 * Math.Log(1 + 2.5 * (apexTop ? 1 - t : t)) * (apexTop ? -1 : 1);
                                    AddWrap(add, new UV((double)spi / spirals + sign * curve(t0) * (spirals == fa ? 1.0 : 0.62), t0),
                                                  new UV((double)spi / spirals + sign * curve(t1) * (spirals == fa ? 1.0 : 0.62), t1));
                                }
                        }
                        // A ring at t = 0 closes the bottom edge of the spiral net.
                        if (!apexTop) for (int i = 0; i < nu; i++) add((double)i / nu, 0, (double)(i + 1) / nu, 0);
                        else for (int i = 0; i < nu; i++) add((double)i / nu, 0, (double)(i + 1) / nu, 0);
                    }
                    break;
                case MullionPattern.Voronoi:
                    {
                        // Cell count is half the panel count, clamped to 12..600; for example, nu
                        // = 20 and nv = 10 give 100 cells. Seeds live in a box aspect units wide,
                        // and x is divided by aspect on output to return to s.
                        int cells = Math.Max(12, Math.Min(600, nu * nv / 2));
                        double aspect = Math.Max(0.2, (double)nu / nv);
                        var S = new List<Pt2>();
                        for (int it = 0; it < cells; it++) S.Add(new Pt2(rnd.NextDouble() * aspect, rnd.NextDouble()));
                        // Periodic images so cells wrap in u
                        var P = new List<Pt2>(S);
                        // Copies of each seed shifted by ±aspect let cells on a periodic seam be
                        // clipped by neighbours across it.
                        if (periodic) foreach (var q in S) { P.Add(new Pt2(q.X - aspect, q.Y)); P.Add(new Pt2(q.X + aspect, q.Y)); }
                        var seen = new HashSet<string>();
                        var box = new List<Pt2> { new Pt2(-aspect, 0), new Pt2(2 * aspect, 0), new Pt2(2 * aspect, 1), new Pt2(-aspect, 1) };
                        foreach (var si in S)
                        {
                            List<Pt2> cell = new List<Pt2>(box);
                            foreach (var sj in P)
                            {
                                if (Math.Abs(si.X - sj.X) < 1e-12 && Math.Abs(si.Y - sj.Y) < 1e-12) continue;
                                if (Math.Abs(si.X - sj.X) > aspect * 0.6 || Math.Abs(si.Y - sj.Y) > 0.6) continue;
                                // The bisector between si and sj has normal sj − si and offset c =
                                // (|sj|² − |si|²)/2. Only seeds within 0.6 of the box in each axis
                                // are used as clippers.
                                double nx = sj.X - si.X, ny = sj.Y - si.Y, c = ((si.X + sj.X) * (sj.X - si.X) + (si.Y + sj.Y) * (sj.Y - si.Y)) / 2;
                                cell = LayoutEngine.ClipHalfPlane(cell, nx, ny, c);
                                if (cell.Count < 3) break;
                            }
                            for (int e = 0; e < cell.Count; e++)
                            {
                                var a = cell[e]; var b = cell[(e + 1) % cell.Count];
                                string key = Key(a, b);
                                // Neighbouring cells share edges, and the endpoint-order-free key
                                // emits each shared edge only once.
                                if (!seen.Add(key)) continue;
                                // Edges lying along the bottom or top boundary are skipped.
                                if ((a.Y <= 1e-9 && b.Y <= 1e-9)) continue;
                                if ((a.Y >= 1 - 1e-9 && b.Y >= 1 - 1e-9)) continue;
                                add(a.X / aspect, a.Y, b.X / aspect, b.Y);
                            }
                        }
                        if (!apexTop) for (int i = 0; i < nu; i++) add((double)i / nu, 0, (double)(i + 1) / nu, 0);
                    }
                    break;
                case MullionPattern.IslamicStar:
                    {
                        double aspectU = nu, aspectV = nv;
                        // Tiles are laid out in a space nu by nv units, so each panel is one unit
                        // square; ClipAdd later scales back to 0..1.
                        var tiles = LayoutEngine.Tiling(IslamicTiling.OctagonSquare488, 1.0, aspectU, aspectV);
                        double starAngle = Math.PI * 3 / 8; // 67.5° star point angle for 4.8.8
                        foreach (var tile in tiles)
                        {
                            for (int e = 0; e < tile.Count; e++)
                            {
                                var a = tile[e]; var b = tile[(e + 1) % tile.Count]; var c = tile[(e + 2) % tile.Count];
                                var mid1 = new Pt2((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                                var mid2 = new Pt2((b.X + c.X) / 2, (b.Y + c.Y) / 2);
                                // direction a->b rotated by starAngle names one arm of the 8-point star
                                double dx = b.X - a.X, dy = b.Y - a.Y, dl = Math.Sqrt(dx * dx + dy * dy); dx /= dl; dy /= dl;
                                double eax = c.X - b.X, eay = c.Y - b.Y, el2 = Math.Sqrt(eax * eax + eay * eay); eax /= el2; eay /= el2;
                                double rx = Math.Cos(starAngle) * dx - Math.Sin(starAngle) * dy, ry = Math.Cos(starAngle) * dy + Math.Sin(starAngle) * dx;
                                double qx = -Math.Cos(starAngle) * eax - Math.Sin(starAngle) * eay, qy = -Math.Cos(starAngle) * eay + Math.Sin(starAngle) * eax;
                                // The two rays, from mid1 along r and from mid2 along q, meet
                                // where a 2×2 system is solved by Cramer's rule. Near-parallel
                                // rays are skipped, as are meeting points outside 0..3 units along
                                // the first ray.
                                double det = rx * qy - ry * qx;
                                if (Math.Abs(det) < 1e-9) continue;
                                double t2 = ((mid2.X - mid1.X) * qy - (mid2.Y - mid1.Y) * qx) / det;
                                if (t2 < 0 || t2 > 3) continue;
                                var apex = new Pt2(mid1.X + rx * t2, mid1.Y + ry * t2);
                                // emit mid1->apex and apex->mid2: the classic star-polygon edges
                                ClipAdd(add, mid1, apex, aspectU, aspectV);
                                ClipAdd(add, apex, mid2, aspectU, aspectV);
                            }
                        }
                    }
                    break;
                case MullionPattern.FishScale:
                    {
                        for (int j = 0; j < nv; j++)
                        {
                            double off = (j % 2) * 0.5 / nu, v0 = (double)j / nv; double dv = 1.0 / nv;
                            for (int i = 0; i < nu; i++)
                            {
                                double cs = (double)i / nu + off, ds = 1.0 / nu;
                                var pts = new List<double[]>();
                                for (int k = 0; k <= 8; k++) // semicircular arc across the panel
                                {
                                    double ang = Math.PI * k / 8.0;
                                    pts.Add(new double[] { cs + ds / 2 - ds / 2 * Math.Cos(ang), v0 + dv * Math.Sin(ang) * 0.9 });
                                }
                                for (int k = 0; k < pts.Count - 1; k++) add(pts[k][0], pts[k][1], pts[k + 1][0], pts[k + 1][1]);
                            }
                        }
                        rings();
                    }
                    break;
                case MullionPattern.Brick:
                    {
                        rings();
                        for (int j = 0; j < nv; j++)
                        {
                            double off = (j % 2) * 0.5 / nu;
                            for (int i = 0; i < nu; i++)
                            {
                                double s = (double)i / nu + off;
                                add(s, (double)j / nv, s, (double)(j + 1) / nv);
                            }
                        }
                    }
                    break;
                case MullionPattern.Herringbone:
                    {
                        for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++)
                        {
                            double s0 = (double)i / nu, s1 = (double)(i + 1) / nu, t0 = (double)j / nv, t1 = (double)(j + 1) / nv;
                            if (i % 2 == 0) add(s0, t0, s1, t1); else add(s0, t1, s1, t0);
                        }
                        ribs();
                    }
                    break;
                case MullionPattern.WaveRibs:
                    {
                        int steps = Math.Max(16, nv * 2);
                        for (int r2 = 0; r2 < nu; r2++) for (int k = 0; k < steps; k++)
                        {
                            double v0 = (double)k / steps, v1 = (double)(k + 1) / steps, s0 = (double)r2 / nu;
                            double amp = 0.35 / nu;
                            add(s0 + amp * Math.Sin(2 * Math.PI * (v0 * 2 + twist)), v0, s0 + amp * Math.Sin(2 * Math.PI * (v1 * 2 + twist)), v1);
                        }
                        rings();
                    }
                    break;
                case MullionPattern.RadialStar:
                    {
                        ribs();
                        for (int j = 0; j <= nv; j++)
                        {
                            if (apexTop && j == nv) continue;
                            double t = (double)j / nv, offV = 0.45 / nv;
                            for (int i = 0; i < nu; i++)
                            {
                                double s0 = (double)i / nu, s1 = (double)(i + 1) / nu, sm = (i + 0.5) / nu;
                                add(s0, t, sm, Math.Min(1, t + offV));
                                add(sm, Math.Min(1, t + offV), s1, t);
                            }
                        }
                    }
                    break;
            }
            return r;
        }

        /// <summary>
        /// This is parametric (Liang–Barsky) clipping. The p/q pairs cover the left, right, bottom
        /// and top edges. A line parallel to an edge and outside it is rejected, and kept spans
        /// shorter than 1e-6 in parameter are dropped. The output is divided by ax and ay to give
        /// UV.
        /// </summary>
        static void ClipAdd(Action<double, double, double, double> add, Pt2 a, Pt2 b, double ax, double ay)
        {
            // clip segment a-b to [0,ax]x[0,ay] via parametric clipping; emit the kept piece
            double t0 = 0, t1 = 1; double dx = b.X - a.X, dy = b.Y - a.Y;
            double[] p = { -dx, dx, -dy, dy }; double[] q = { a.X, ax - a.X, a.Y, ay - a.Y };
            for (int i = 0; i < 4; i++)
            {
                if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return; continue; }
                double r = q[i] / p[i];
                if (p[i] < 0) t0 = Math.Max(t0, r); else t1 = Math.Min(t1, r);
            }
            if (t1 - t0 < 1e-6) return;
            add((a.X + dx * t0) / ax, (a.Y + dy * t0) / ay, (a.X + dx * t1) / ax, (a.Y + dy * t1) / ay);
        }

        /// <summary>
        /// The s step is taken the short way around. For example, a.S = 0.95 and b.S = 0.05 give du
        /// = −0.9 + 1 = 0.1, so the segment runs 0.95→1.05, which the add helper drops on open
        /// surfaces.
        /// </summary>
        static void AddWrap(Action<double, double, double, double> add, UV a, UV b)
        {
            double du = b.S - a.S; if (du > 0.5) du -= 1; else if (du < -0.5) du += 1;
            add(a.S, a.T, a.S + du, b.T);
        }

        /// <summary>
        /// Rounding to 5 decimals and ordering the endpoints ordinally make a→b and b→a give the
        /// same key.
        /// </summary>
        static string Key(Pt2 a, Pt2 b)
        {
            string ka = Math.Round(a.X, 5) + "," + Math.Round(a.Y, 5);
            string kb = Math.Round(b.X, 5) + "," + Math.Round(b.Y, 5);
            return string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka;
        }

        /// <summary>
        /// This walks 1, 2, 3, 5, 8… and returns the largest term below near, at least 3. For
        /// example, near 10 gives 8, and near 8 gives 5.
        /// </summary>
        static int Fib(double near)
        {
            int b = 1;
            for (int f = 2; f < near; )
            {
                int n = b + f;
                b = f; f = n;
            }
            return Math.Max(3, b);
        }

        /// <summary>
        /// This returns the smallest Fibonacci number strictly above f. For example, f = 8 gives
        /// 13.
        /// </summary>
        static int NextFib(int f)
        {
            int a = 1, b = 1;
            while (b <= f) { int n = a + b; a = b; b = n; }
            return b;
        }

        /// <summary>Maps UV segments to 3D rib segments via S(u,v), subdividing every maxStep using the
        /// surface point function; reports back the face normal at each piece's midpoint.</summary>
        public static List<Seg3> Map(List<UVSeg> segs, Func<double, double, P3> surf, Func<double, double, P3> normal, double maxStep)
        {
            var r = new List<Seg3>();
            // LastUv counts input UV segments, not output pieces, which Fit compares against the
            // mapped count.
            LastUv += segs.Count;
            if (Coarse > 1) maxStep *= Coarse;
            foreach (var seg in segs)
            {
                var a = seg.A; var b = seg.B;
                var pa = surf(a.S, a.T); var pb = surf(b.S, b.T);
                // The piece count is the chord between the endpoint images over the step, with the
                // step floored at 0.2 and the count clamped to 1..24. For example, a chord of 3.0
                // with step 0.5 gives 6 pieces; with Coarse 4 the step becomes 2, giving 2 pieces.
                int n = Math.Max(1, Math.Min(24, (int)Math.Ceiling((pb - pa).Len / Math.Max(0.2, maxStep))));
                UV pu = a; P3 pp = pa;
                for (int k = 1; k <= n; k++)
                {
                    double t = (double)k / n;
                    var cu = new UV(a.S + (b.S - a.S) * t, a.T + (b.T - a.T) * t);
                    var cp = surf(cu.S, cu.T);
                    // Pieces of 0.02 or less are not emitted, but the walk still advances past
                    // them. The normal is sampled at the piece's UV midpoint.
                    if ((cp - pp).Len > 0.02) r.Add(new Seg3(pp, cp, normal((pu.S + cu.S) / 2, (pu.T + cu.T) / 2)));
                    pu = cu; pp = cp;
                }
            }
            return r;
        }

        /// <summary>
        /// These are the display labels for the patterns, in menu order.
        /// </summary>
        public static readonly string[] Names = { "None", "Grid (ribs + rings)", "Horizontal rings / bands", "Vertical ribs",
            "Diagrid", "Lamella (diamond)", "Spiral", "Geodesic", "Triaxial (triangles)", "Hexagonal (honeycomb)", "Kagome (star of David)",
            "Schwedler", "Kiewitt", "Phyllotaxis (sunflower)", "Voronoi (organic)", "Islamic stars", "Fish scales",
            "Brick bond", "Herringbone", "Wave ribs", "Radial star rings", "Diamond net", "Helical ribbons (wrap the tower)" };

        /// <summary>
        /// This exception is private, so only Try catches it; it unwinds Generate as soon as the UV
        /// cap is reached.
        /// </summary>
        sealed class TooMany : Exception
        {
        }
    }

    /// <summary>Network TLS compatibility: on .NET Framework hosts, enables TLS 1.2 and TLS 1.3 on top of the current protocols; newer runtimes keep their defaults.</summary>
    public static class NetTls
    {
        /// <summary>
        /// The flag is set before any work, so Setup acts at most once even if it throws.
        /// </summary>
        static bool done;
        public static void Setup()
        {
            if (done) return;
            done = true;
            try
            {
                // .NET 5+ already has good defaults.
                if (Environment.Version.Major >= 5) return;
                // The current protocols are kept and TLS 1.2 is added to them. TLS 1.3 is added in
                // its own try, and if assigning both fails, the fallback adds only TLS 1.2. Every
                // failure is swallowed.
                var before = System.Net.ServicePointManager.SecurityProtocol;
                var want = before | System.Net.SecurityProtocolType.Tls12;
                try { want |= System.Net.SecurityProtocolType.Tls13; } catch { }
                try { System.Net.ServicePointManager.SecurityProtocol = want; }
                catch { System.Net.ServicePointManager.SecurityProtocol = before | System.Net.SecurityProtocolType.Tls12; }
            }
            catch { }
        }
    }
}
