/*
 * Builds three parametric massing models into the shared model `c.M`. The first is a hall of
 * tapering egg-shaped rings with skylight lenses, a cantilevered arm and a pylon. The second is a
 * roof of radiating wings over a radial plan, and the third is ribbons looping over three nested
 * shells. Each builder reads its sizes from `Opt` by index, scales plan values by `c.Sz` and
 * heights by `c.Hz`, adds lofts, and ends by setting `StageNames`, whose order matches the stage
 * numbers given to the lofts. To place a lens, the builder finds the roof height by bisecting on
 * the ring parameter, testing the plan point against a footprint regenerated at each trial value.
 * `FitLens` and then `SnugLens` must both succeed before a lens is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// World + Mass operators, second family.
    ///   6. The Acceleration Hall — tapering stacked shells over a glazed base with skylight
    ///      lenses in the roof, a cantilevered arm and a pylon under its tip.
    ///   7. The Looping Ribbons — nested shells with banked ribbons looping around them
    ///      and optional glass halls below the ribbons.
    /// </summary>
    public static partial class WorldMassModel
    {
        /// <summary>True if a closed planar polygon has two non-adjacent edges that cross.</summary>
        static bool SelfCrosses(List<P3> r)
        {
            // Only X and Y are read. Edge i is paired with edges starting two or more later, so
            // edges that share a vertex are never compared. For example, the bow-tie
            // (0,0),(1,1),(1,0),(0,1) is caught by edges 0 and 2 crossing at (0.5,0.5).
            int n = r.Count;
            // Z component of (a−o)×(b−o): positive when b lies to the left of the line o→a.
            Func<P3, P3, P3, double> cross = (o, a, b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            for (int i = 0; i < n; i++)
            {
                var a = r[i]; var b = r[(i + 1) % n];
                double minx = Math.Min(a.X, b.X), maxx = Math.Max(a.X, b.X);
                double miny = Math.Min(a.Y, b.Y), maxy = Math.Max(a.Y, b.Y);
                for (int j = i + 2; j < n; j++)
                {
                    // Edge n−1 and edge 0 share vertex 0 through the wrap, so they count as
                    // adjacent.
                    if (i == 0 && j == n - 1) continue;
                    var c = r[j]; var d = r[(j + 1) % n];
                    // Cheap bounding-box rejection before the orientation tests.
                    if (Math.Max(c.X, d.X) < minx || Math.Min(c.X, d.X) > maxx ||
                        Math.Max(c.Y, d.Y) < miny || Math.Min(c.Y, d.Y) > maxy) continue;
                    double t1 = cross(c, d, a), t2 = cross(c, d, b), t3 = cross(a, b, c), t4 = cross(a, b, d);
                    // Each segment must strictly straddle the other's line with a 1e-9 margin, so
                    // touching endpoints and collinear overlaps are not reported as crossings.
                    if (((t1 > 1e-9 && t2 < -1e-9) || (t1 < -1e-9 && t2 > 1e-9)) &&
                        ((t3 > 1e-9 && t4 < -1e-9) || (t3 < -1e-9 && t4 > 1e-9))) return true;
                }
            }
            return false;
        }

        // ---------- shared glazed-lens extrusion helper ----------
        static void LensLattice(OrgMass m, P3 c, P3 u, P3 nrm, double a, double b, double rise, double cell)
        {
            // Removes the nrm component from u, so that u, v and nrm form an orthonormal frame
            // even when u is not perpendicular to the given normal.
            nrm = nrm.Unit; u = (u - nrm * Dot(u, nrm)).Unit;
            P3 v = Cross(nrm, u).Unit;
            // Maps plan coordinates onto an elliptical dome of height `rise` over the lens plane,
            // lifted 0.05. Outside the ellipse, e>1 clamps the dome term to 0.
            Func<double, double, P3> on = (x, y) =>
            {
                double e = x / a * (x / a) + y / b * (y / b);
                return c + u * x + v * y + nrm * (rise * Math.Sqrt(Math.Max(0, 1 - e)) + 0.05);
            };
            double ext = Math.Max(a, b);
            // Three line families at 0°, 60° and 120° together form a triangular grid.
            for (int q = 0; q < 3; q++)
            {
                double ang = q * Math.PI / 3, cu = Math.Cos(ang), su = Math.Sin(ang);
                // t offsets the parallel lines by one cell, and s samples along each line every
                // half cell.
                for (double t = -ext; t <= ext; t += cell)
                {
                    var seg = new List<P3>();
                    for (double s = -ext; s <= ext + 1e-9; s += cell / 2)
                    {
                        double ls = cu * s - su * t, lt = su * s + cu * t;
                        double e = ls / a * (ls / a) + lt / b * (lt / b);
                        // Samples with e>0.97 lie at or beyond the lens rim. They end the current
                        // run, which is drawn only if it has at least two points, so one grid line
                        // can yield several pieces.
                        if (e > 0.97) { if (seg.Count > 1) Polyline(m, seg, c - nrm * 50); seg = new List<P3>(); continue; }
                        seg.Add(on(ls, lt));
                    }
                    if (seg.Count > 1) Polyline(m, seg, c - nrm * 50);
                }
            }
        }

        /// <summary>Egg-shaped perimeter that narrows towards the negative X side.</summary>
        static List<P3> Lensing(double cx, double cy, double z, double a, double b, int n)
        {
            var r = new List<P3>(n);
            for (int i = 0; i < n; i++)
            {
                // The X coordinate is a plain ellipse. The Y half-width factor is 1 at t=0 (+X)
                // and falls to 0.3 near t=π (−X); at t=π/2 it is 0.3+0.7·0.5^0.7 ≈ 0.73.
                double t = 2 * Math.PI * i / n;
                double s = Math.Sin(t) * (0.3 + 0.7 * Math.Pow((1 + Math.Cos(t)) / 2, 0.7)); // narrow the -X side
                r.Add(V(cx + Math.Cos(t) * a, cy + s * b, z));
            }
            return r;
        }

        // =====================================================================
        // 6. THE ACCELERATION HALL
        // =====================================================================
        static void RisingArmHall(Ctx c)
        {
            var p = c.P; var s = c.S; double z = c.Sz, u = c.Hz;
            double diam = Opt(p, s, 0) * z, depth = Opt(p, s, 1) * z, H = Opt(p, s, 2) * u;
            // The roof end of the arm is at least 1.3·H high, and the arm section is capped at
            // 2.6·H.
            double span = Opt(p, s, 3) * z, cantH = Math.Max(Opt(p, s, 4) * u, H * 1.3);
            double reach = Math.Min(Opt(p, s, 5) * z, H * 2.6); // section size of the arm
            // Option 6 is a percentage; lensD ≤ 0.02 disables every skylight below.
            double lensD = Opt(p, s, 6) / 100;
            // The glazed base is limited to 35% of the hall height.
            double baseH = Math.Min(Opt(p, s, 7) * u, H * 0.35);
            int shells = CountOpt(p, s);
            double a = diam / 2, b = depth / 2;

            int perN = c.N(40), rings = c.N(14);
            // Full shells tapering & lifting from a glazed curved base to the cantilevered roof.
            Func<double, double> fOf = (t) => (0.955 + 0.06 * Smooth01(t / 0.14)) * Math.Pow(Math.Max(0, 1 - Math.Pow(t, 2.6)), 1.0 / 2.6);
            // Ring centres drift toward +X as rings rise, reaching 0.16·a at the top ring.
            Func<double, double> cxOf = (t) => a * 0.16 * Math.Pow(t, 1.4);
            Func<double, double> zOf = (t) => baseH + (H - baseH) * t;
            // fOf is a superellipse profile with a slight swell over the first 14% of height. Its
            // power term (1−t^2.6)^(1/2.6) is about 0.933 at t=0.5 and 0 at t=1.
            var prof = new List<List<P3>>();
            for (int i = 0; i <= rings; i++)
            {
                double t = (double)i / rings;
                // The top ring is forced to 3% of full size so the loft nearly closes, and every
                // other ring is floored at the same 3%.
                double f = i == rings ? 0.03 : Math.Max(0.03, fOf(t));
                prof.Add(Lensing(cxOf(t), 0, zOf(t), a * f, b * f, perN));
            }
            // The last argument matches the `StageNames` index: 1 is the hall, 0 is the base, 3 is
            // the arm, 4 is the pylon and 5 is the bridge.
            c.M.Lofts.Add(RingLoft(prof, 0, 1));
            // The plinth is inset by up to 3.5 (or 12% of b) from the outer footprint and rises
            // 0.4 above `baseH`. It is skipped for very low bases.
            if (baseH > 0.3)
            {
                double thick = Math.Min(3.5, b * 0.12);
                var plinth = new List<List<P3>> { Lensing(0, 0, 0, a - thick, b - thick, perN), Lensing(0, 0, baseH + 0.4, a - thick, b - thick, perN) };
                c.M.Lofts.Add(RingLoft(plinth, 1, 0));
            }

            // Inner (surviving) surface sampled by probing footprints for point inclusion.
            Func<double, double, double> hallZ = (x, y) =>
            {
                // Bisects the ring parameter for 30 steps. It assumes the point is inside the
                // footprint below some value of t and outside above it, and treats rings under 3%
                // size as outside. A point outside even the base footprint returns zOf(0), which
                // is `baseH`.
                double lo = 0, hi = 1;
                for (int it = 0; it < 30; it++)
                {
                    double m = (lo + hi) / 2, f = fOf(m);
                    if (f < 0.03) { hi = m; continue; }
                    var fp = new List<Pt2>();
                    // Footprints are rebuilt at 48 points with z=0, since only the plan matters
                    // for the inclusion test.
                    foreach (var pt in Lensing(cxOf(m), 0, 0, a * f, b * f, 48)) fp.Add(new Pt2(pt.X, pt.Y));
                    if (Inside(fp, new Pt2(x, y))) lo = m; else hi = m;
                }
                return zOf(lo);
            };

            // Skylight lenses set into the hall roof.
            for (int i = 0; i < shells; i++)
            {
                if (lensD <= 0.02) break;
                // One lens sits at 0.1·a. Several lenses spread from −0.12·a to 0.30·a; for
                // shells=3 they fall at −0.12a, 0.09a and 0.30a.
                double cxh = (shells == 1 ? 0.1 : -0.12 + 0.42 * i / Math.Max(1, shells - 1)) * a;
                // Later lenses are smaller. Any lens with a semi-axis under 2 is skipped, while
                // later ones may still be tried.
                double mA = a * (0.30 - 0.06 * i) * lensD, mB = b * (0.42 - 0.08 * i) * lensD;
                if (mA < 2 || mB < 2) continue;
                // innermost roof edge and its section slope at this station
                double zr = hallZ(cxh, 0);
                // Central difference over ±2 gives the roof's slope along X at the lens centre.
                double dz = (hallZ(cxh + 2, 0) - hallZ(cxh - 2, 0)) / 4;
                double dzy = (hallZ(cxh, mB * 0.5) - zr) / (mB * 0.5);
                var nHint = V(-dz, -dzy * 0, 1).Unit;
                // The lens centre is set 0.2 below the sampled roof height.
                var c2 = V(cxh, 0, zr - 0.2);
                // Both fitters may rewrite the normal and semi-axes through `ref`. The loft is
                // added only if both return true.
                if (FitLens(c2, V(1, 0, 0), ref nHint, ref mA, ref mB, 30, 0.5))
                if (SnugLens(hallZ, c2, V(1, 0, 0), nHint, ref mA, ref mB, 0.5))
                {
                    // The dome rise is at least 0.8, or 16% of the smaller semi-axis. The lattice
                    // reuses the same rise so it follows the lens dome, with cells no smaller than
                    // 2.5.
                    double r = Math.Max(0.8, Math.Min(mA, mB) * 0.16);
                    c.M.Lofts.Add(Lens(c2, V(1, 0, 0), nHint, mA, mB, r, 32, c.N(6), 2));
                    if (p.OSkin) LensLattice(c.M, c2, V(1, 0, 0), nHint, mA, mB, r, Math.Max(2.5, Math.Min(mA, mB) / 5));
                }
            }

            // Cantilevered propulsion arm: rounded-dart plan, tapering depth, upturned tip (asymmetric form).
            double rootX = -a * 0.02, zTip = -a - span;
            // Five control points run from under the hall roof at the root, through a drop, to the
            // upturned end at `cantH`.
            var underside = V(rootX, 0, hallZ(rootX, 0) - reach * 0.55);
            var mid = V(-a * 0.62, 0, hallZ(-a * 0.62, 0) - reach * 0.05);
            var drop = V(-a - span * 0.45, 0, H * 0.78 + (cantH - H) * 0.06);
            var tip = V(-a - span * 0.86, 0, H * 0.9 + (cantH - H) * 0.42);
            var upper = V(zTip, 0, cantH);
            // `aw` and `ah` are the section extents along the spine. Their linear factors shrink
            // them by 18% and 25% at t=1.
            Func<double, double> aw = (t) => reach * (1 + 0.30 * Math.Pow(1 - Smooth01(t / 0.25), 2)) * (1 - 0.18 * t);
            Func<double, double> ah = (t) => reach * (0.34 + 0.12 * Smooth01(t / 0.30)) * (1 - 0.25 * t);
            // keep the root stations at least half the arm depth above the ground,
            // then lift the whole spine smoothly wherever it still dips below that clearance.
            underside = V(underside.X, 0, Math.Max(underside.Z, ah(0) / 2 + 0.5));
            // The root stations sit at least half the local arm depth plus 0.5 above the ground.
            mid = V(mid.X, 0, Math.Max(mid.Z, ah(0.3) / 2 + 0.5));
            var spine0 = OpenCurve(new List<P3> { underside, mid, drop, tip, upper }, c.N(26));
            int m = spine0.Count; var off = new double[m];
            // `off` is how far each spine point sits below its clearance of ah(t)/2+0.5, or 0 if
            // it already clears.
            for (int i = 0; i < m; i++) off[i] = Math.Max(0, ah((double)i / (m - 1)) / 2 + 0.5 - spine0[i].Z);
            // Each point takes the largest neighbouring deficit within R stations, weighted by a
            // falloff, so a dip lifts a smooth stretch rather than one point. For m=30, R=5.
            var lift = new double[m]; int R = Math.Max(2, m / 6);
            for (int i = 0; i < m; i++)
                for (int j = Math.Max(0, i - R); j <= Math.Min(m - 1, i + R); j++)
                    lift[i] = Math.Max(lift[i], off[j] * Smooth01(1 - (double)Math.Abs(i - j) / R));
            var spine = new List<P3>(m);
            for (int i = 0; i < m; i++) spine.Add(V(spine0[i].X, spine0[i].Y, spine0[i].Z + lift[i]));
            var arm = new OrgLoft { Mat = 0, Stage = 3 };
            for (int i = 0; i < spine.Count; i++)
            {
                // The tangent uses a central difference, one-sided at both ends.
                var S = spine[i]; var tg = (spine[Math.Min(spine.Count - 1, i + 1)] - spine[Math.Max(0, i - 1)]).Unit;
                // `sideDir` is the tangent turned 90° in the XZ plane. `aw` is laid along Y and
                // `ah` along `sideDir`, which is near vertical where the spine is level.
                var sideDir = V(-tg.Z, 0, tg.X).Unit; var upDir = V(0, 1, 0);
                double t = (double)i / (spine.Count - 1);
                double am = aw(t), bm = ah(t);
                var sec = new List<P3>(24);
                for (int q2 = 0; q2 < 24; q2++)
                {
                    double ang = 2 * Math.PI * q2 / 24;
                    sec.Add(S + upDir * (SPow(Math.Cos(ang), 0.625) * am / 2) + sideDir * (SPow(Math.Sin(ang), 0.625) * bm / 2));
                }
                arm.Secs.Add(Ring(sec));
            }
            c.M.Lofts.Add(arm);

            // Pylon under the free tip, tapering as it leans back along the arm.
            double footX = zTip + 16 * z;
            var pyl = new List<List<P3>>();
            {
                int n2 = c.N(8);
                for (int i = 0; i <= n2; i++)
                {
                    double t = (double)i / n2;
                    // Rings climb from the ground to `cantH` while sliding from `footX` to `zTip`.
                    // The last ring is pushed reach·0.1 higher so it passes over the arm.
                    double h = cantH * t + (i == n2 ? reach * 0.1 : 0);               // up to & over the arm
                    double xx = footX + (zTip - footX) * t;                           // back along the dart
                    // The half-length along X shrinks from 8·z to 4.5·z, and the width from
                    // 0.5·reach to 0.4·reach.
                    double a2 = (16 - 7 * t) * z * 0.5;
                    double b2 = reach * (0.5 - 0.1 * t);
                    pyl.Add(SuperRing(xx, 0, h, a2, b2, 3.4, 24, 0));
                }
            }
            c.M.Lofts.Add(RingLoft(pyl, 0, 4));
            // Optional bridge between the hall and the pylon.
            if (p.OBase)
            {
                // The bridge runs from 4 inside the hall's −X edge to 4 past the pylon foot. It
                // sits at min(0.32·H, 9·u), is 5·u deep, and is added only when its length exceeds
                // 6.
                double x1 = -a + 4, x0 = footX - 4, t = Math.Min(H * 0.32, 9 * u);
                if (x1 - x0 > 6) c.M.Lofts.Add(Prism(Rect((x1 + x0) / 2, 0, x1 - x0, reach * 0.75, 0), t, t + 5 * u, 1, 5));
            }
            c.M.StageNames = new[] { "GLAZED BASE", "THE HALL", "SKYLIGHTS", "THE ARM", "THE PYLON", "THE BRIDGE" };
        }

        // =====================================================================
        // 7b. THE STAR-WING CANOPY — a roof of radiating wing-blades over a radial plan.
        // =====================================================================
        /// <summary>Closed plan ring of the star-wing roof at height z: around each ray the
        /// roof holds wide then tapers into a wing at the outer end while rising with radius;
        /// between rays the roof has already ended.</summary>
        static List<P3> StarRing(double t, double z, double Rb, double[] L, double[] phi,
                                 double curve, double round, double q, int perSeg, double wf = 0.4)
        {
            int n = L.Length;
            // `rMax` is the radius of the core ring at this height, following the same
            // superellipse taper as the hall.
            double rMax = Rb * Math.Pow(Math.Max(0, 1 - Math.Pow(t, 2.6)), 1.0 / 2.6);
            double root = Rb * 0.55;
            // The root half-width is tan(π/n) scaled, capped at 0.62·Rb. For n=8 it is 0.95·0.414
            // ≈ 0.39·Rb; for n=5 the cap applies.
            double wr0 = Rb * Math.Min(0.62, 0.95 * Math.Tan(Math.PI / n));
            var outline = new List<P3>();
            for (int i = 0; i < n; i++)
            {
                double span = Math.Max(1, L[i] - root);
                // `tipT` is 1 at t=0 and reaches 0 at t ≥ 0.8, so wings shorten with height. For
                // q=2 and t=0.4 it is 1−√0.5 ≈ 0.29.
                double tipT = 1 - Math.Pow(Cl(t / 0.80, 0, 1), 1.0 / q);
                double l = root + span * tipT;
                Func<double, double> hw = (d) =>
                {
                    // Half-width at radius d. It tapers linearly from wr0 at the root to a
                    // fraction 0.06+0.5·round at the wing end. The wing's wall height falls as
                    // 0.8(1−x)^q, and the width follows a quarter ellipse that closes to 0 once t
                    // reaches that wall height.
                    double x = Cl((d - root) / span, 0, 1);
                    double wall = 0.80 * Math.Pow(1 - x, q);
                    double wr = wr0 * (1 - x * (1 - (0.06 + 0.5 * round)));
                    double k = wall > 1e-9 ? Cl(t / wall, 0, 1) : 1;
                    return wr * Math.Sqrt(Math.Max(0, 1 - k * k));
                };
                // wing spine runs radially then gathers back to the ray along its length
                double ck = Math.Sign(curve) * Math.Min(Math.Abs(curve), 0.8 * span / Math.Max(1, L[i]));
                Func<double, double> psi = (d) => phi[i] + ck * Math.Pow(Cl((d - root) / span, 0, 1), 1.5);
                Func<double, double> dpsi = (d) =>
                {
                    double x = (d - root) / span;
                    // Returns the derivative of psi with respect to d, 1.5·ck·√x/span. It is 0
                    // before the root, and the end slope is held for x ≥ 1.
                    return x <= 0 || x >= 1 ? (x >= 1 ? ck * 1.5 / span : 0) : ck * 1.5 * Math.Sqrt(x) / span;
                };
                Func<double, double, double, P3> at = (d, side, w) =>
                {
                    double th = psi(d), cp = Math.Cos(th), sn = Math.Sin(th), kk = dpsi(d);
                    // Tangent of the polar spine (d·cosψ, d·sinψ) with respect to d. The offset is
                    // taken along its normal (ty, −tx).
                    double tx = cp - d * sn * kk, ty = sn + d * cp * kk, nn = Math.Sqrt(tx * tx + ty * ty);
                    tx /= nn; ty /= nn;
                    return V(d * cp + side * w * ty, d * sn - side * w * tx, z);
                };
                // angular half-widths to the neighbouring rays (no overlap at any wing station)
                double sp = phi[(i + 1) % n] - phi[i]; while (sp <= 0) sp += 2 * Math.PI;
                double sm = phi[i] - phi[(i - 1 + n) % n]; while (sm <= 0) sm += 2 * Math.PI;
                // Half-widths are capped at d·ht. This keeps each wing within the fraction wf of
                // the smaller gap (at most 1.2 rad), so neighbouring wings do not overlap.
                double ht = Math.Tan(Math.Min(1.2, wf * Math.Min(sp, sm)));
                // The wing outline starts 20% of the way from root to tip, capped at 0.92·rMax.
                // The next stations are placed at 50% and 86% of the rest.
                double m = Math.Min(rMax * 0.92, root + (l - root) * 0.20);
                double m2 = m + (l - m) * 0.5, mt = m + (l - m) * 0.86;
                double y0 = Math.Max(0.30, Math.Min(m * ht, Math.Max(hw(m), Math.Min(wr0, rMax * 0.7))));
                double y1 = Math.Max(0.25, Math.Min(m2 * ht, hw(m2)));
                double y2 = Math.Max(0.20, Math.Min(mt * ht, hw(mt) * 0.9));
                // A wing shorter than 0.5 gets fixed small spacings, and its widths are forced to
                // be non-increasing toward the tip.
                if (l - m < 0.5) { m2 = m + 0.2; mt = m + 0.35; l = m + 0.5; y1 = Math.Min(y1, y0); y2 = Math.Min(y2, y1); }
                // Seven points: three on one side, the tip on the spine, and three mirrored.
                var wing = new[] { at(m, 1, y0), at(m2, 1, y1), at(mt, 1, y2), at(l, 0, 0),
                                   at(mt, -1, y2), at(m2, -1, y1), at(m, -1, y0) };
                // The blend weight runs from 0 to 1. At 0 the seven points collapse onto a fan on
                // the core circle; at 1 they follow the wing. It needs both a remaining wing
                // length and a wing tip beyond rMax.
                double side = Smooth01(tipT / 0.12) * Smooth01((l - rMax) / Math.Max(0.5, rMax * 0.45));
                double rIn = Math.Max(0.30, rMax * 0.985);
                int k;
                for (k = 0; k < 7; k++)
                {
                    // f runs −1…1 over k=0…6, fanning the inner points across ±36% of the gaps on
                    // either side of the ray.
                    double f = ((k - 3) / 3.0), a = phi[i] + f * (f < 0 ? sm : sp) * 0.36;
                    var inner = V(rIn * Math.Cos(a), rIn * Math.Sin(a), z);
                    outline.Add(inner + (wing[k] - inner) * side);
                }
                // One extra point mid-gap, between 97% and 98.5% of rMax, separates consecutive
                // rays.
                double angA = phi[i] + sp / 2, rA = Math.Max(0.30, rMax * (0.97 + 0.015 * (1 - side)));
                outline.Add(V(rA * Math.Cos(angA), rA * Math.Sin(angA), z));
            }
            return ClosedCurve(outline, perSeg);
        }

        static void StarWingRoof(Ctx c)
        {
            var p = c.P; var s = c.S; double z = c.Sz, u = c.Hz;
            double H = Opt(p, s, 0) * u;
            double Rb = Opt(p, s, 3) * z / 2;
            // The wing reach and length are floored relative to the core radius, at 1.3·Rb and
            // 1.2·Rb.
            double rMax = Math.Max(Opt(p, s, 1) * z, Rb * 1.3);
            double reach = Math.Max(Opt(p, s, 2) * z, Rb * 1.2);
            double curve = Opt(p, s, 4) * Math.PI / 180;
            double round = Opt(p, s, 5) / 100;
            double lensD = Opt(p, s, 6) / 100;
            // The wing taper exponent runs from 0.8 to 2.4 as option 7 goes from 0 to 100.
            double pw = 0.8 + 1.6 * Opt(p, s, 7) / 100;
            int n = Math.Max(2, CountOpt(p, s));

            var L = new double[n]; var phi = new double[n];
            for (int q = 0; q < n; q++)
            {
                // Rays are evenly spaced starting at −130°. Ray 1 is nudged by 0.12 rad.
                phi[q] = -130 * Math.PI / 180 + 2 * Math.PI * q / n + (q == 1 ? 0.12 : 0);
                // Ray 0 reaches `rMax`. The others shrink by up to 28% from `reach`, floored at
                // 1.15·Rb; for n=4 they are 1, 0.907 and 0.813 of `reach`.
                L[q] = q == 0 ? rMax : Math.Max(Rb * 1.15, reach * (1 - 0.28 * (q - 1) / Math.Max(2, n - 1)));
            }
            int iters = c.N(18), perSeg = c.N(5);
            double tTop = 0.975;
            double wf = 0.4;
            var profiles = new List<List<P3>>();
            // An attempt stops at the first self-crossing ring and retries with a 30% smaller bend
            // and a 15% narrower wing cap. If all ten fail, the last attempt's rings, up to and
            // including the crossing one, are kept.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                profiles.Clear();
                bool crossed = false;
                for (int i = 0; i <= iters; i++)
                {
                    if (crossed) break;
                    // Rings bunch toward the top. For iters=18 and i=9, t = 0.975·(1−0.5^1.5) ≈
                    // 0.63.
                    double t = tTop * (1 - Math.Pow(1 - (double)i / iters, 1.5));
                    var r = StarRing(t, H * t, Rb, L, phi, curve, round, pw, perSeg, wf);
                    profiles.Add(r);
                    crossed = SelfCrosses(r);
                }
                if (!crossed) break;
                curve *= 0.7; wf *= 0.85;
            }
            // Centroid of the top ring's vertices, used as the centre for the closing cap.
            var top = profiles[profiles.Count - 1];
            double cx = 0, cy = 0;
            foreach (var o in top) { cx += o.X; cy += o.Y; }
            cx /= top.Count; cy /= top.Count;
            // close the roof with a copy of the top ring shrunk towards its centroid at full height
            double per = double.MaxValue;
            for (int i = 0; i < top.Count; i++) per = Math.Min(per, (top[(i + 1) % top.Count] - top[i]).Len);
            // frac = 0.006/(shortest edge), clamped to [0.18, 0.6]. Any edge longer than about
            // 0.033 gives 0.18.
            double frac = Math.Min(0.6, Math.Max(0.18, 0.006 / Math.Max(1e-6, per)));
            var roof = new List<P3>(); foreach (var o in top) roof.Add(V(cx + (o.X - cx) * frac, cy + (o.Y - cy) * frac, H));
            profiles.Add(roof);
            c.M.Lofts.Add(RingLoft(profiles, 0, 1));
            // glazed lenses set into the roof along the first two wings
            Func<double, double, double> hOf = (x, yy) =>
            {
                // Bisects t in [0, tTop] for 17 steps against footprints rebuilt with the final
                // curve and wf. H·lo matches the ring heights H·t used for the loft.
                double lo = 0, hi = tTop;
                for (int it = 0; it < 17; it++)
                {
                    double m = (lo + hi) / 2;
                    var fp = new List<Pt2>(); foreach (var o in StarRing(m, 0, Rb, L, phi, curve, round, pw, 4, wf)) fp.Add(new Pt2(o.X, o.Y));
                    if (Inside(fp, new Pt2(x, yy))) lo = m; else hi = m;
                }
                return H * lo;
            };
            for (int q = 0; q < Math.Min(2, n); q++)
            {
                if (lensD <= 0.02) break;
                // Lens 0 sits on ray 0 and lens 1 on ray 1, the two longest rays.
                int b = q == 0 ? 0 : 1;
                // The lens centre sits at a radial station along the ray, turned by 0.6 of the
                // bend implied by `curve` at that radius.
                double rc = Rb * 0.35 + (L[b] - Rb) * (q == 0 ? 0.28 : 0.42), ang = phi[b] + curve * Math.Pow(Cl((rc - Rb) / (L[b] - Rb), 0, 1), 1.5) * 0.6;
                double cxh = rc * Math.Cos(ang), cyh = rc * Math.Sin(ang);
                double mA = (q == 0 ? 0.24 : 0.12) * (L[b] + Rb) * lensD, mB = Rb * (q == 0 ? 0.42 : 0.24) * lensD;
                if (mA < 2 || mB < 2) continue;
                double zr = hOf(cxh, cyh), e = 2;
                // Central differences over ±2 in X and Y give the roof slope. Their negation forms
                // the starting normal.
                double dzx = (hOf(cxh + e, cyh) - hOf(cxh - e, cyh)) / (2 * e), dzy = (hOf(cxh, cyh + e) - hOf(cxh, cyh - e)) / (2 * e);
                var hint = V(-dzx, -dzy, 1).Unit;
                // The lens's first axis points radially along the wing.
                var sec = V(Math.Cos(ang), Math.Sin(ang), 0);
                var c2 = V(cxh, cyh, zr - 0.15);
                if (FitLens(c2, sec, ref hint, ref mA, ref mB, 35, 0.5))
                if (SnugLens(hOf, c2, sec, hint, ref mA, ref mB, 0.5))
                {
                    double r = Math.Max(0.6, Math.Min(mA, mB) * 0.10);
                    c.M.Lofts.Add(Lens(c2, sec, hint, mA, mB, r, 36, c.N(6), 2));
                    if (p.OSkin) LensLattice(c.M, c2, sec, hint, mA, mB, r, Math.Max(2.2, Math.Min(mA, mB) / 5));
                }
            }
            c.M.StageNames = new[] { "SITE", "THE ROOF AND ITS WINGS", "GLAZED OPENINGS" };
        }

        // =====================================================================
        // 7. THE LOOPING RIBBONS
        // =====================================================================
        static void LoopingRibbons(Ctx c)
        {
            var p = c.P; var s = c.S; double z = c.Sz, u = c.Hz;
            double length = Opt(p, s, 0) * z, depth = Opt(p, s, 1) * z, hr = Opt(p, s, 2) * u;
            double lift = Opt(p, s, 3) * u, gap = Opt(p, s, 4) * z, Hs = Opt(p, s, 5) * u;
            double lensD = Opt(p, s, 6) / 100;
            double twist = Opt(p, s, 7) * Math.PI / 180;
            // Values below 1 are raised to one ribbon.
            int n = Math.Max(1, CountOpt(p, s));
            // Ribbon width is 7.5·z with a 1.3·z gap between ribbons. Thickness is at least 0.9,
            // and each ribbon sits 0.6·u above the previous one.
            double Lb = 7.5 * z, gp = 1.3 * z, rt = Math.Max(0.9, 2.2 * Math.Min(z, u)), rise = 0.6 * u;
            // `half` is the half-width of the ribbon bundle. For n=3 and z=1, pitch is 8.8 and
            // half is (26.4−1.3)/2 = 12.55.
            double pitch = Lb + gp, half = (n * pitch - gp) / 2;
            // The loop is made at least as deep as the bundle plus 30·z.
            depth = Math.Max(depth, half * 2 + 30 * z);
            double cx = -length / 2;
            int k = 9, perRib = c.N(54);

            int sways = c.N(12);
            for (int band = 0; band < 3; band++)
            {
                // Shells scale 1, 0.79 and 0.58 in plan, but rise to 0.62, 0.81 and 1.0 of Hs.
                // Each shell also shifts 0.1·gap toward +X.
                double tg2 = 1 - 0.21 * band; double hub = Hs * (0.62 + 0.19 * band);
                double ccx = cx + gap * 0.10 * band;
                var bandLoft = new List<List<P3>>();
                for (int i = 0; i <= sways; i++)
                {
                    double t = (double)i / sways;
                    // Superellipse meridian. The top ring is kept at 4% so the shell nearly
                    // closes.
                    double wall = i == sways ? 0.04 : Math.Max(0.04, Math.Pow(1 - Math.Pow(t, 2.3), 1.0 / 2.3));   // barrel-vaulted meridian
                    // The ripple amplitude is scaled by lensD and fades to zero at the top.
                    double sway = lensD * 0.07 * Math.Pow(1 - t, 1.4);
                    var prof = new List<P3>(perRib);
                    for (int q2 = 0; q2 < perRib; q2++)
                    {
                        double ang = 2 * Math.PI * q2 / perRib;
                        // k=9 radial lobes, phase-shifted per shell.
                        double rs = 1 + sway * Math.Cos(k * ang + band * 0.6);
                        // The X half-axis is gap/2 and the Y half-axis is 0.86 of that.
                        prof.Add(V(ccx + Math.Cos(ang) * (gap / 2) * tg2 * wall * rs, Math.Sin(ang) * (gap / 2 * 0.86) * tg2 * wall * rs, hub * t));
                    }
                    bandLoft.Add(prof);
                }
                c.M.Lofts.Add(RingLoft(bandLoft, 0, 1 + band));                                 // structural shells
                // Seams are drawn only on the outer shell, and only when OSkin is set and lensD
                // exceeds 0.05.
                if (p.OSkin && band == 0 && lensD > 0.05)
                {
                    for (int q = 0; q < k; q++)                                                 // glazed meridian seams
                    {
                        double ang = 2 * Math.PI * q / k;
                        var mer = new List<P3>();
                        for (int i = 0; i <= 10; i++)
                        {
                            // At the seam angles, cos(9·ang) equals 1, so seams follow the ripple
                            // crests. The extra 0.004 and 0.1 lift them just off the shell.
                            double t = 0.02 + 0.9 * i / 10, wall = Math.Pow(1 - Math.Pow(t, 2.3), 1.0 / 2.3);
                            double rs = 1 + lensD * 0.07 * Math.Pow(1 - t, 1.4) + 0.004;
                            mer.Add(V(ccx + Math.Cos(ang) * (gap / 2) * tg2 * wall * rs, Math.Sin(ang) * (gap / 2 * 0.86) * tg2 * wall * rs, hub * t + 0.1));
                        }
                        Polyline(c.M, mer, V(ccx, 0, -Hs));
                    }
                }
            }

            // Ribbons: stadium sections swept along a looping plan guide and banked by the twist angle
            // about the guide.
            double half2 = Math.Min(gap * 0.22, depth * 0.18);
            // Guide control points trace a U from (cx, −half2) out to (cx+length, 0) and back to
            // (cx, half2).
            var yT = OpenCurve(new List<P3>
            {
                V(cx,                   -half2,                0),
                V(cx + length * 0.30,  -depth / 2,             0),
                V(cx + length * 0.70,  -depth / 2 * 0.94,      0),
                V(cx + length * 0.92,  -depth * 0.33,          0),
                V(cx + length,          0,                     0),
                V(cx + length * 0.92,  depth * 0.33,           0),
                V(cx + length * 0.70,  depth / 2 * 0.94,       0),
                V(cx + length * 0.30,  depth / 2,              0),
                V(cx,                   half2,                 0)
            }, c.N(56));
            int m = yT.Count;
            Func<double, double> hOf = (sp) =>
            {
                // hr is the base height. A bump of `lift` peaks near sp=0.56. Near both ends, up
                // to max(0, 0.8·Hs−hr) more is added so the ribbon meets the shells.
                double outwards = Smooth01(1 - Math.Abs(sp - 0.56) / 0.30);                 // arcs over, draws down to the hall
                double lowOthers = (1 - Smooth01(sp / 0.16)) + (1 - Smooth01((1 - sp) / 0.16));
                return hr + lift * outwards + Math.Max(0, Hs * 0.8 - hr) * Math.Min(1, lowOthers);
            };
            Func<double, double> psiT = (sp) =>
            {
                double a = twist * Math.Sin(2 * Math.PI * sp + 0.6);
                // Bank is capped so that tan(cap)·half equals h−rt−3, which keeps the bundle's
                // outer edge above the floor.
                double cap = Math.Atan(Math.Max(0, hOf(sp) - rt - 3) / Math.Max(1, half));  // never slant into the floor
                return Math.Sign(a) * Math.Min(Math.Abs(a), cap);
            };

            for (int q = 0; q < n; q++)
            {
                // Lateral offset of ribbon q within the bundle; for n=3 and z=1 the offsets are
                // −8.8, 0 and 8.8.
                double yy = -half + Lb / 2 + q * pitch;
                var rib = new OrgLoft { Mat = 0, Stage = 4 };
                for (int i = 0; i < m; i++)
                {
                    double sp = (double)i / (m - 1);
                    double tx, ty; SideOf(yT, i, out tx, out ty);
                    double psi = psiT(sp);
                    double cpsi = Math.Cos(psi), spsi = Math.Sin(psi);
                    double zb = hOf(sp) + q * rise;
                    var prof = new List<P3>(16);
                    for (int w = 0; w < 16; w++)
                    {
                        double ang = 2 * Math.PI * w / 16;
                        // stadium section: width runs across the guide, rotated by the bank angle
                        double lw = yy + SPow(Math.Cos(ang), 1.0 / 3) * Lb / 2, lv = SPow(Math.Sin(ang), 1.0 / 3) * rt / 2;
                        // Standard 2D rotation of (lw, lv) by the bank angle, with the result
                        // lifted to the ribbon height zb.
                        prof.Add(Across(yT[i], tx, ty, lw * cpsi - lv * spsi, zb + lw * spsi + lv * cpsi));
                    }
                    rib.Secs.Add(Ring(prof));
                }
                c.M.Lofts.Add(rib);
            }

            // Two halls sit under the guide stretches sp 0.13–0.33 and 0.67–0.87, rounded to
            // station indices.
            if (p.OBase)
                foreach (var span in new[] { new[] { 0.13, 0.33 }, new[] { 0.67, 0.87 } })
                {
                    var b = new OrgLoft { Mat = 1, Stage = 5 };
                    int i0 = (int)Math.Round(span[0] * (m - 1)), i1 = (int)Math.Round(span[1] * (m - 1));
                    for (int i = i0; i <= i1; i++)
                    {
                        double sp = (double)i / (m - 1);
                        double tx, ty; SideOf(yT, i, out tx, out ty);
                        double psi = psiT(sp), cpsi2 = Math.Cos(psi);
                        // hall section whose top follows the bank of the ribbons above it
                        double hy = (half - 1) * Math.Cos(psi), hz = hOf(sp) - rt * 0.6 - 0.4;
                        // The two top corners tilt by ±hy·tan(psi) to follow the bank, and neither
                        // goes below 2.5.
                        double zA = Math.Max(2.5, hz - hy * Math.Tan(psi)), zB = Math.Max(2.5, hz + hy * Math.Tan(psi));
                        b.Secs.Add(Poly(new List<P3> { Across(yT[i], tx, ty, -hy * cpsi2, -yT[i].Z),
                                                       Across(yT[i], tx, ty, hy * cpsi2, -yT[i].Z),
                                                       Across(yT[i], tx, ty, hy * cpsi2, zB),
                                                       Across(yT[i], tx, ty, -hy * cpsi2, zA) }));
                    }
                    c.M.Lofts.Add(b);
                }
            c.M.StageNames = new[] { "SITE", "OUTER SHELL", "MIDDLE SHELL", "INNER SHELL", "THE RIBBONS", "GLASS HALLS" };
        }
    }
}
