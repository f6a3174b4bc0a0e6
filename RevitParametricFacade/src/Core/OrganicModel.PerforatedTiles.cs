/*
 * Builds the flat geometry of a perforated facade: cell outlines over a Lu × Lv face, the radial
 * profile of the hole cut into each cell, and the 3D prism mesh of a finished tile. PerfTiles lays
 * one of several lattices over the face and passes most cells through Fit, which keeps cells
 * already inside the face, clips border cells to the rectangle, or drops them. HoleShape returns a
 * radius factor for a hole at polar angle a around centre c. Many shapes scale it by distances
 * that RayHit measures from c to the cell edge, and some also read the rotNow angle. TileMesh
 * turns a Tile3 outline, with an optional matching hole ring, into lid, bottom and wall faces.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core;

public static partial class OrganicModel
{
    // ---- Directional hole masks: relative hole radius at point angle a. ----
    private static double HoleShape(int hole, double a, List<Pt2> tile, Pt2 c, double R)
    {
        // For kinds 7 and up, rel is the cell's inner radius over R, capped at 1: the shortest of
        // 16 rays cast every 22.5°. Because RayHit returns 0 on a miss, a single missing ray makes
        // rel 0. Cases 14–16 do not use rel, and case 18 falls back to it only when all its rays
        // miss.
        if (hole >= 7)
        {
            double rmax = 1e9;
            for (int k = 0; k < 16; k++) rmax = Math.Min(rmax, RayHit(tile, c, 2 * Math.PI * k / 16));
            double rel = Math.Min(1.0, rmax / Math.Max(1e-9, R));
            double cs = Math.Abs(Math.Cos(a)), sn = Math.Abs(Math.Sin(a));
            // poly(n, a0) gives the polar radius of a regular n-gon with circumradius 1 and
            // vertices at a0 + k·2π/n. For n = 3 and a0 = π/2 there is a vertex at 90° with radius
            // 1, and the edge midpoint at 150° has radius cos 60° = 0.5.
            Func<int, double, double> poly = (n, a0) =>
            {
                double gap = 2 * Math.PI / n, da = ((a - a0) % gap + gap) % gap - gap / 2;
                return Math.Cos(Math.PI / n) / Math.Cos(da);
            };
            switch (hole)
            {
                // This is an axis-aligned square with half-side 0.74·rel. At a = 0 the radius is
                // 0.74, and at 45° it is 0.74 / 0.707 ≈ 1.047.
                case 7:  return rel * 0.74 / Math.Max(cs, sn);                                   // square
                case 8:  return rel * poly(3, Math.PI / 2);                                      // triangle
                // Vertices sit at 22.5° + k·45°, so flat sides face the axes at radius cos(π/8) ≈
                // 0.924.
                case 9:  return rel * poly(8, Math.PI / 8);                                      // octagon
                // At a = π/2 the factor is 1.0. At a = 0 it is |cos(−1.25π)|³ ≈ 0.354, which gives
                // 0.42 + 0.205 ≈ 0.625.
                case 10: return rel * (0.42 + 0.58 * Math.Pow(Math.Abs(Math.Cos(2.5 * (a - Math.PI / 2))), 3));  // slot with rounded ends
                // |cos 6a| repeats every 30°, giving 12 bumps whose radius swings between 0.74 and
                // 1.0 times rel.
                case 11: return rel * (0.74 + 0.26 * Math.Pow(Math.Abs(Math.Cos(6 * a)), 2));    // gear / cog teeth
                // The radius runs from 0.3 to 1.0 times rel and peaks wherever 3a is a multiple of
                // π, that is every 60°.
                case 12: return rel * (0.3 + 0.7 * Math.Pow(Math.Abs(Math.Cos(3 * a)), 0.75));   // three clover lobes
                case 13:                                                                         // quatrefoil: a horizontal and a vertical bar crossed
                {
                    // h is the polar radius of a bar with half-height 0.34 and half-width 1, and v
                    // is the same bar turned 90°. Taking the larger of the two gives the outline
                    // of their union, a cross.
                    double h = Math.Min(0.34 / Math.Max(1e-9, sn), 1 / Math.Max(1e-9, cs)), v = Math.Min(0.34 / Math.Max(1e-9, cs), 1 / Math.Max(1e-9, sn));
                    return rel * 0.95 * Math.Max(h, v);
                }
                case 14: case 15: case 16:                                                       // Comfort / equal-width / tight ovals: superellipse aligned with the panel's principal axes
                {
                    // After the next four lines, rx and ry are each the shorter of the two
                    // opposite rays along the rotNow axis and the axis at right angles to it.
                    double rx = Math.Max(RayHit(tile, c, rotNow), RayHit(tile, c, rotNow + Math.PI));
                    double ry = Math.Max(RayHit(tile, c, rotNow + Math.PI / 2), RayHit(tile, c, rotNow - Math.PI / 2));
                    rx = Math.Min(rx, Math.Min(RayHit(tile, c, rotNow), RayHit(tile, c, rotNow + Math.PI)));
                    ry = Math.Min(ry, Math.Min(RayHit(tile, c, rotNow + Math.PI / 2), RayHit(tile, c, rotNow - Math.PI / 2)));
                    // Per kind, wa and wb scale the two semi-axes and ex is the superellipse
                    // exponent. Exponent 2 is an ellipse (14), 6 is nearly a rectangle (15), and
                    // 1.25 lies between a diamond and an ellipse (16).
                    double wa = hole == 14 ? 0.92 : hole == 15 ? 0.88 : 0.92;
                    double wb = hole == 14 ? 0.62 : hole == 15 ? 0.36 : 0.50;
                    double ex = hole == 14 ? 2.0 : hole == 15 ? 6.0 : 1.25;
                    if (Math.Abs(rx - ry) < 0.05 * Math.Max(rx, ry)) wb *= hole == 14 ? 1.0 : 1.0;
                    // The short semi-axis is capped at 1.6·rx. For rx = 1, ry = 2 and kind 14, ax2
                    // = 0.92 and ay2 = 0.62·1.6 = 0.992.
                    double ax2 = wa * rx, ay2 = wb * Math.Min(ry, rx * 1.6);
                    // This is the superellipse polar radius 1/((|cos a|/ax2)^ex + (|sin
                    // a|/ay2)^ex)^(1/ex) divided by R. Unlike the other kinds it is not capped at
                    // 1. At a = 0 it returns ax2 / R.
                    return 1.0 / Math.Pow(Math.Pow(cs / Math.Max(1e-9, ax2), ex) + Math.Pow(sn / Math.Max(1e-9, ay2), ex), 1.0 / ex) / Math.Max(1e-9, R);
                }
                case 18:                                                                         // Vault: averages the rays within rotNow ± 0.44 of the direction a
                {
                    // Nine rays at 0.11 rad steps span ±0.44 rad around a + rotNow. Misses return
                    // 0 and are left out of the average.
                    double th = a + rotNow; double rs = 0; int cnt = 0;
                    for (int k = -4; k <= 4; k++) { double rk = RayHit(tile, c, th + k * 0.11); if (rk > 1e-9) { rs += rk; cnt++; } }
                    // If every ray missed, the factor falls back to rel. Otherwise it is 97% of
                    // the mean ray length over R, capped at 1.
                    if (cnt == 0) return rel; return Math.Min(1.0, 0.97 * (rs / cnt) / Math.Max(1e-9, R));
                }
                default: // Spardo: irregular outline from two hashed sine waves
                {
                    // u and v come from the centre coordinates, scaled by different factors and
                    // rounded, and serve as phase offsets. Whatever their values, the factor stays
                    // between 0.56 and 1.0 times rel.
                    double u = Hash((int)Math.Round(c.X * 97), (int)Math.Round(c.Y * 89), 5);
                    double v = Hash((int)Math.Round(c.X * 53), (int)Math.Round(c.Y * 61), 9);
                    return rel * (0.78 + 0.12 * Math.Sin(2 * a + 6.3 * u) + 0.10 * Math.Sin(3 * a + 6.3 * v));
                }
            }
        }
        // Kinds below 7 are handled here. Kind 6 and negative values fall to the default and get a
        // constant radius factor of 1.0.
        switch (hole)
        {
            // |cos 4a| peaks every 45°, giving eight points. The radius runs from 0.58 to 1.0.
            case 0: { double ca = Math.Abs(Math.Cos(4 * a)); return 0.58 + 0.42 * Math.Pow(ca, 2.6); }   // 8-point star

            // Six points every 60°, with the radius between 0.6 and 1.0.
            case 1: { double ca = Math.Abs(Math.Cos(3 * a)); return 0.6 + 0.4 * Math.Pow(ca, 2.4); }     // 6-point star

            case 2:                                                                                       // Spiked Hole: limited by the panel's inner radius
            {
                double rmax = 1e9;
                for (int k = 0; k < 16; k++) rmax = Math.Min(rmax, RayHit(tile, c, 2 * Math.PI * k / 16));
                return Math.Min(1.0, rmax / R);
            }
            case 3:                                                                                       // Spiked Hexagon: hexagonal boundary
            {
                // Vertices fall at multiples of 60° with factor 1. At 30° the offset da is 0, so
                // the flat side lies at cos 30° ≈ 0.866.
                double gap = 2 * Math.PI / 6, da = (a % gap + gap) % gap - gap / 2;
                double rmax = 1e9;
                for (int k = 0; k < 16; k++) rmax = Math.Min(rmax, RayHit(tile, c, 2 * Math.PI * k / 16));
                return Math.Min(1.0, rmax / R) * Math.Cos(Math.PI / 6) / Math.Cos(da);
            }
            case 4:                                                                                       // Spiked Square: diamond boundary (|cos| + |sin|)
            {
                double cs = Math.Abs(Math.Cos(a)), sn = Math.Abs(Math.Sin(a));
                double rmax = 1e9;
                for (int k = 0; k < 16; k++) rmax = Math.Min(rmax, RayHit(tile, c, 2 * Math.PI * k / 16));
                // The diamond has vertices on the axes. At a = 0 the factor is 1 times the capped
                // inner-radius ratio, and at 45° it is 1/√2 ≈ 0.707 times it.
                return Math.Min(1.0, rmax / R) / Math.Max(1e-6, cs + sn);
            }
            case 5:                                                                                       // Split Hole: a full hole with a split in it
            {
                // The factor is 1.0 at multiples of 90° and drops to 0.25 at 45°, pinching the
                // hole at the diagonals.
                double ac = Math.Abs(Math.Cos(2 * a));
                return 0.25 + 0.75 * Math.Pow(ac, 0.7);
            }
            default: return 1.0;
        }
    }

    // Distance from c in the direction a to the polygon edge.
    // Generous tolerances + "no hit → 0": on panels meeting at the seam, a ray exiting straight through the vertex/edge must not self-exclude.
    private static double RayHit(List<Pt2> poly, Pt2 c, double a)
    {
        // Each edge AB is intersected with the ray c + t·(cos a, sin a) using cross products.
        // Because the direction is a unit vector, t is the distance from c, and u is the position
        // along AB from 0 to 1.
        double ca = Math.Cos(a), sa = Math.Sin(a), best = double.MaxValue;
        for (int i = 0; i < poly.Count; i++)
        {
            Pt2 A = poly[i], B = poly[(i + 1) % poly.Count];
            double ex = B.X - A.X, ey = B.Y - A.Y, den = ca * ey - sa * ex;
            // An edge parallel to the ray gives a near-zero determinant and is skipped.
            if (Math.Abs(den) < 1e-12) continue;
            double t = ((A.X - c.X) * ey - (A.Y - c.Y) * ex) / den, u = ((A.X - c.X) * sa - (A.Y - c.Y) * ca) / den;
            // Requiring t > 1e-9 ignores a hit at c itself. The u tolerance accepts hits exactly
            // on a shared vertex from either adjoining edge.
            if (t > 1e-9 && u >= -1e-9 && u <= 1 + 1e-9) best = Math.Min(best, t);
        }
        // The result is the nearest hit. A ray that hits no edge returns 0.
        return best == double.MaxValue ? 0 : best;
    }

    // ---- Perf tiling: a seamless subdivision of the shell face into ≈ s-sized cells (fit mode). Lattice-clip: each cell ∩ the face. ----
    private static IEnumerable<List<Pt2>> PerfTiles(int kind, double s, double Lu, double Lv, bool round, Random rnd)
    {
        // For example, Lu = 10 and s = 3 give n = 3 and s ≈ 3.333. n is never below 3.
        if (round)                                              // round layout → snap s so the lattice divides the face evenly; the radial layout drops to Chained
            { int n = Math.Max(3, (int)Math.Round(Lu / s)); s = Lu / n; }
        // Kind 0 has no case of its own, so it falls through to the Chained default.
        if (round && kind == 8) kind = 0;

        switch (kind)
        {
            case 5:                 // Running Bond: staggered rectangles, every 2nd course nudged by s/2
            {
                // Courses are s/2 tall and only whole courses are emitted, so the last strip may
                // stay empty. These rectangles are clipped here and do not pass through Fit, so
                // round does not filter them.
                double h = s * 0.5;
                int row = 0;
                for (double v = 0; v + h <= Lv + 1e-6; v += h, row++)
                {
                    double u0 = -(row % 2) * s / 2;
                    for (double u = u0; u < Lu; u += s)
                    {
                        double a = Math.Max(0, u), b = Math.Min(Lu, u + s);
                        // With s = 1, an end piece 0.2 wide is dropped, while a 0.5 half-brick is
                        // kept.
                        if (b - a < s * 0.3) continue;
                        yield return new List<Pt2> { new Pt2(a, v), new Pt2(b, v), new Pt2(b, v + h), new Pt2(a, v + h) };
                    }
                }
                yield break;
            }
            case 6:                 // Bonded Bricks: staggered parallelograms
            {
                double rowH = s * Math.Sqrt(3) / 2;
                int row = 0;
                for (double v = 0; v + rowH <= Lv + 1e-6; v += rowH, row++)
                {
                    // (row·s/2) % s alternates the start between 0 and s/2 on successive rows.
                    // Starting at −2s lets cells sheared by s/2 per row still reach across the
                    // left edge.
                    for (double j = 0 - s * 2 + (row * s / 2) % s; j < Lu; j += s)   // cover the panel from the left over-edge as well
                    {
                        var fit = Fit(new List<Pt2> { new Pt2(j, v), new Pt2(j + s, v), new Pt2(j + 1.5 * s, v + rowH), new Pt2(j + 0.5 * s, v + rowH) }, Lu, Lv, round);
                        if (fit != null) yield return fit;
                    }
                }
                yield break;
            }
            case 7:                 // Studs: octagon + square metal stud filling the gap between the octagons of the same lattice
            {
                // A regular octagon of width s has side a = s/(1+√2), and q is half that side.
                // Octagons on an s grid touch their neighbours along flat sides.
                double a = s / (1 + Math.Sqrt(2)), half = s / 2, q = a / 2;
                for (double cv = half; cv - half <= Lv + 1e-6; cv += s)
                    for (double cu = half; cu - half <= Lu + 1e-6; cu += s)
                    {
                        // octagon equal to the Stud panel
                        var o = Fit(new List<Pt2>
                        {
                            new Pt2(cu-q,cv-half), new Pt2(cu+q,cv-half), new Pt2(cu+half,cv-q), new Pt2(cu+half,cv+q),
                            new Pt2(cu+q,cv+half), new Pt2(cu-q,cv+half), new Pt2(cu-half,cv+q), new Pt2(cu-half,cv-q)
                        }, Lu, Lv, round);
                        if (o != null) yield return o;
                        // square metal stud: the region between 4 adjacent octagons, side a
                        double scu = cu + half, scv = cv + half, sa = a / Math.Sqrt(2);
                        var sq = Fit(new List<Pt2> { new Pt2(scu, scv - sa), new Pt2(scu + sa, scv), new Pt2(scu, scv + sa), new Pt2(scu - sa, scv) }, Lu, Lv, round);
                        if (sq != null) yield return sq;
                    }
                yield break;
            }
            case 8:                 // Moorish Radial: concentric rings of cells around the shell-face centre, a 12-gon in the middle
            {
                // Rings continue out to the half-diagonal so that the face corners are covered.
                double cx = Lu / 2, cy = Lv / 2, rMax = Math.Sqrt(cx * cx + cy * cy);
                for (double R = 0; R < rMax; R += s)
                {
                    double R2 = R + s;
                    // The first ring (R = 0) is one cell. Each later ring holds about its
                    // mid-circumference divided by s cells, at least 6. For example, s = 1 and R =
                    // 1 give round(2π·1.5) = 9.
                    int n = R < 1e-9 ? 1 : Math.Max(6, (int)Math.Round(2 * Math.PI * (R + R2) / 2 / s));
                    for (int k = 0; k < n; k++)
                    {
                        var raw = new List<Pt2>();
                        if (n == 1)                                                                   // innermost circle → a 12-gon
                        {
                            // The centre cell is a 12-gon inscribed in a circle of radius s.
                            for (int e = 0; e < 12; e++)
                            {
                                double aa = 2 * Math.PI * e / 12;
                                raw.Add(new Pt2(cx + R2 * Math.Cos(aa), cy + R2 * Math.Sin(aa)));
                            }
                        }
                        else
                        {
                            double a0 = 2 * Math.PI * k / n, a1 = 2 * Math.PI * (k + 1) / n;
                            // Each ring cell has four points along the inner arc and four back
                            // along the outer arc, approximating the annular sector. It is then
                            // reversed if needed so that its signed area is not negative.
                            for (int j = 0; j <= 3; j++) { double aa = a0 + (a1 - a0) * j / 3; raw.Add(new Pt2(cx + R * Math.Cos(aa), cy + R * Math.Sin(aa))); }
                            for (int j = 3; j >= 0; j--) { double aa = a0 + (a1 - a0) * j / 3; raw.Add(new Pt2(cx + R2 * Math.Cos(aa), cy + R2 * Math.Sin(aa))); }
                            if (SketchModel.SignedArea(raw) < 0) raw.Reverse();
                        }
                        var fit = Fit(raw, Lu, Lv, round);
                        if (fit != null) yield return fit;
                    }
                }
                yield break;
            }
            case 9:                 // Octavillos: rows of sheared cells, every 2nd row offset by half a cell
            {
                // Here cv runs along the first coordinate, bounded by Lu, and cu along the second,
                // bounded by Lv. Each cell is a parallelogram s/2 wide whose far side is shifted
                // by +s/2 on even rows and −s/2 on odd rows, so successive rows lean in opposite
                // directions.
                double hs = s / 2, cs = s, qd = s / 2;
                int row = 0;
                for (double cv = 0; cv + hs <= Lu + 1e-6; cv += hs, row++)
                {
                    double startU = (row % 2 == 0) ? qd : -qd;
                    for (double cu = -cs; cu < Lv + cs; cu += cs)
                    {
                        double ox = (row % 2 == 0) ? cu : cu + qd;
                        var raw = new List<Pt2> { new Pt2(cv, ox), new Pt2(cv + hs, ox + startU), new Pt2(cv + hs, ox + startU + cs), new Pt2(cv, ox + cs) };
                        if (SketchModel.SignedArea(raw) < 0) raw.Reverse();
                        var fit = Fit(raw, Lu, Lv, round);
                        if (fit != null) yield return fit;
                    }
                }
                yield break;
            }
            case 1:                 // Flowers: hexagonal edge-sharing packing with spacing s
            {
                // Hexagons with a vertex at 90° and circumradius s/√3 measure s across flats. Rows
                // are 1.5R apart and odd rows are offset by s/2, so the cells share edges. The
                // loops overshoot by R and s to cover the borders.
                double R = s / Math.Sqrt(3), rowH = 1.5 * R;
                int row = 0;
                for (double v = 0; v < Lv + R; v += rowH, row++)
                    for (double u = (row % 2) * s / 2; u < Lu + s; u += s)
                    {
                        var raw = new List<Pt2>();
                        for (int k = 0; k < 6; k++) { double ang = Math.PI / 6 + k * Math.PI / 3; raw.Add(new Pt2(u + R * Math.Cos(ang), v + R * Math.Sin(ang))); }
                        var fit = Fit(raw, Lu, Lv, round);
                        if (fit != null) yield return fit;
                    }
                yield break;
            }
            case 2:                 // Yanba: rows of equilateral triangles alternating apex up/down
            {
                double rowH = s * Math.Sqrt(3) / 2;
                int row = 0;
                for (double v = 0; v + rowH <= Lv + 1e-6; v += rowH, row++)
                    for (double u = -(row % 2) * s / 2; u < Lu; u += s)
                    {
                        // Each step emits an upward triangle and the downward one that fills the
                        // gap to the next upward triangle. Odd rows start at −s/2.
                        var up = Fit(new List<Pt2> { new Pt2(u, v), new Pt2(u + s, v), new Pt2(u + s / 2, v + rowH) }, Lu, Lv, round);
                        var dn = Fit(new List<Pt2> { new Pt2(u + s / 2, v + rowH), new Pt2(u + s, v), new Pt2(u + 1.5 * s, v + rowH) }, Lu, Lv, round);
                        if (up != null) yield return up;
                        if (dn != null) yield return dn;
                    }
                yield break;
            }
            case 3:                 // Spardo: diamonds (half-diagonal t = s/2), neighbours meet at corners
            {
                double t = s / 2;
                int row = 0;
                for (double v = 0; v <= Lv + t; v += t, row++)
                    for (double u = (row % 2) * t; u <= Lu + s; u += s)
                    {
                        // Rows are t apart and odd rows are offset by t. For instance, the diamond
                        // centred at (t, t) shares the edge from (t, 0) to (0, t) with the diamond
                        // at (0, 0).
                        var fit = Fit(new List<Pt2> { new Pt2(u, v - t), new Pt2(u + t, v), new Pt2(u, v + t), new Pt2(u - t, v) }, Lu, Lv, round);
                        if (fit != null) yield return fit;
                    }
                yield break;
            }
            case 4:                 // Voronoi cells from jittered grid seeds
            {
                int nU = Math.Max(2, (int)Math.Round(Lu / s)), nV = Math.Max(2, (int)Math.Round(Lv / s));
                // Past 6000 seeds the whole layout yields nothing at all. The grid has at least 2
                // × 2 seeds.
                if ((long)nU * nV > 6000) yield break;        // performance guard
                Pt2[,] cs = new Pt2[nU, nV];
                for (int i = 0; i < nU; i++) for (int j = 0; j < nV; j++)
                    cs[i, j] = new Pt2((i + 0.15 + 0.7 * rnd.NextDouble()) * Lu / nU, (j + 0.15 + 0.7 * rnd.NextDouble()) * Lv / nV);
                for (int i = 0; i < nU; i++) for (int j = 0; j < nV; j++)
                    {
                        Pt2 s0 = cs[i, j];
                        var cell = new List<Pt2> { new(0, 0), new(Lu, 0), new(Lu, Lv), new(0, Lv) };
                        // Each cell starts as the whole face and is cut by the bisector with every
                        // seed up to two grid steps away, which is at most 24 cuts. The loops stop
                        // early once fewer than 3 vertices remain.
                        for (int di = -2; di <= 2 && cell.Count >= 3; di++) for (int dj2 = -2; dj2 <= 2 && cell.Count >= 3; dj2++)
                            {
                                if (di == 0 && dj2 == 0) continue;
                                int ii = i + di, jj = j + dj2;
                                if (ii < 0 || jj < 0 || ii >= nU || jj >= nV) continue;
                                Pt2 o = cs[ii, jj];
                                // The half-plane is n·p ≤ d, with n = o − s0 and d = n·(s0 + o)/2,
                                // which keeps the side nearer s0. This is the same convention Fit
                                // relies on to keep 0 ≤ x ≤ Lu.
                                cell = LayoutEngine.ClipHalfPlane(cell, o.X - s0.X, o.Y - s0.Y, ((s0.X + o.X) * (o.X - s0.X) + (s0.Y + o.Y) * (o.Y - s0.Y)) / 2);
                            }
                        if (cell.Count >= 3) { if (SketchModel.SignedArea(cell) < 0) cell.Reverse(); yield return cell; }
                    }
                yield break;
            }
            default:                // Chained: axis-aligned target tiling
            {
                // Cell counts are rounded, at least 1, and the cells stretch to cover the face
                // exactly. For example, Lu = 10 and s = 3 give three cells 3.333 wide. round has
                // no effect on this case.
                int nU = Math.Max(1, (int)Math.Round(Lu / s)), nV = Math.Max(1, (int)Math.Round(Lv / s));
                double dU = Lu / nU, dV = Lv / nV;
                for (int i = 0; i < nU; i++)
                    for (int j = 0; j < nV; j++)
                    {
                        yield return new List<Pt2> {
                            new Pt2(i*dU,j*dV), new Pt2((i+1)*dU,j*dV), new Pt2((i+1)*dU,(j+1)*dV), new Pt2(i*dU,(j+1)*dV) };
                    }
                yield break;
            }
        }
    }

    /// <summary>
    /// A cell fully inside the face is returned as is. Otherwise it is clipped by four half-planes
    /// to 0 ≤ x ≤ Lu and 0 ≤ y ≤ Lv. A cell keeping less than a quarter of its area is dropped, so
    /// one that is 40% inside survives.
    /// </summary>
    private static List<Pt2> Fit(List<Pt2> t, double Lu, double Lv, bool round)
    {
        if (Inside(t, Lu, Lv)) return t;
        if (round) return null;                 // round layout: only the face-inside target cells
        double full = Math.Abs(SketchModel.SignedArea(t));
        var c = LayoutEngine.ClipHalfPlane(t, -1, 0, 0);
        if (c.Count >= 3) c = LayoutEngine.ClipHalfPlane(c, 1, 0, Lu);
        if (c.Count >= 3) c = LayoutEngine.ClipHalfPlane(c, 0, -1, 0);
        if (c.Count >= 3) c = LayoutEngine.ClipHalfPlane(c, 0, 1, Lv);
        if (c.Count < 3 || Math.Abs(SketchModel.SignedArea(c)) < full * 0.25) return null;
        var r = new List<Pt2>();
        // This removes consecutive points closer than 1e-6 left by the clipping, then a closing
        // point that repeats the first.
        foreach (var q in c) if (r.Count == 0 || SketchModel.Dist(r[r.Count - 1], q) > 1e-6) r.Add(q);
        if (r.Count > 2 && SketchModel.Dist(r[0], r[r.Count - 1]) < 1e-6) r.RemoveAt(r.Count - 1);
        // The returned polygon is oriented so that its signed area is not negative.
        if (SketchModel.SignedArea(r) < 0) r.Reverse();
        return r.Count >= 3 ? r : null;
    }

    private static bool Inside(List<Pt2> t, double Lu, double Lv)
    {
        // Points up to 1e-6 outside the face still count as inside.
        foreach (var q in t)
            if (q.X < -1e-6 || q.X > Lu + 1e-6 || q.Y < -1e-6 || q.Y > Lv + 1e-6) return false;
        return true;
    }

    // ---- Tile (prism) → Mesh3: lid, bottom and side walls. ----
    public static Mesh3 TileMesh(Tile3 t)
    {
        var m = new Mesh3();
        int n = t.Outer.Count;
        // dn shifts each vertex by −T along N, producing the bottom ring.
        P3 dn = t.N * (-t.T);
        int oT = m.V.Count;
        // Top-ring vertices take indices oT..oT+n−1 and bottom-ring vertices oT+n..oT+2n−1.
        foreach (var v in t.Outer) m.Add(v);
        foreach (var v in t.Outer) m.Add(v + dn);
        if (t.Hole == null)                                             // no hole: lid and bottom fanned from the centroid
        {
            var c = new P3(0, 0, 0);
            foreach (var v in t.Outer) c += v;
            c = c * (1.0 / n);
            // m.Add returns the new vertex index, which the triangles use.
            int cT = m.Add(c), cB = m.Add(c + dn);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // The bottom fan runs j→i, the reverse of the top fan i→j, so the two caps face
                // opposite ways. The quad forms the outer side wall.
                m.Tri(cT, oT + i, oT + j);
                m.Tri(cB, oT + n + j, oT + n + i);
                m.Quad(oT + i, oT + n + i, oT + n + j, oT + j);
            }
            return m;
        }
        int hT = m.V.Count;
        // Hole vertex i is paired with outer vertex i and indexed with the same n, so Hole must
        // have the same count as Outer.
        foreach (var v in t.Hole) m.Add(v);
        foreach (var v in t.Hole) m.Add(v + dn);
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            // The quads form the top annulus, then the bottom annulus with reversed order, then
            // the outer wall, then the inner wall wound opposite to the outer wall.
            m.Quad(oT + i, oT + j, hT + j, hT + i);
            m.Quad(oT + n + i, hT + n + i, hT + n + j, oT + n + j);
            m.Quad(oT + i, oT + n + i, oT + n + j, oT + j);
            m.Quad(hT + i, hT + j, hT + n + j, hT + n + i);
        }
        return m;
    }
}
