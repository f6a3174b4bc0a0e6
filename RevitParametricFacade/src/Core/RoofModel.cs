/*
 * Turns a roof parameter set into geometry. The footprint is read from a flat coordinate array,
 * and each roof kind becomes a height function z(x,y). That function is sampled into a thickened
 * triangle mesh, and where the roof lifts above a wall, strips are added that raise the wall to
 * the roof underside. Surface does its costly setup once per call (rotated extents, distance
 * maxima, seeded peaks) and returns a closure, so RoofMesh and WallInfill each call it once and
 * then evaluate it many times. Named example parameter sets are kept in a static dictionary that
 * is built the first time Examples is read.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Stateless geometry helpers, apart from the example dictionary, which is created lazily.
    /// </summary>
    public static class RoofModel
    {
        /// <summary>
        /// Display labels for the 29 roof kinds, grouped as Revit roofs, sloped, faceted and
        /// organic.
        /// </summary>
        public static readonly string[] KindNames = new[]
        {
            "Hip roof (Revit roof)", "Gable roof (Revit roof)", "Shed / mono-pitch (Revit roof)", "Flat roof (Revit roof)",
            "Hip on any outline", "Mansard", "Gambrel (barn)", "Butterfly (V)", "Sawtooth (north light)", "Double gable (M)",
            "Curved shed", "Folded plate", "Diamond origami", "Crystal facets", "Pleated diamonds", "Diagrid folds",
            "Pyramid grid", "Barrel vault", "Wave", "Egg crate (double wave)", "Saddle", "Hypar (twisted plane)", "Dome",
            "Pillow / cushion", "Dune", "Curved spine ridge", "Ripples", "Cloud", "Shell (domed edges)"
        };

        /// <summary>
        /// Stays null until Init runs; Examples is the only reader that triggers Init.
        /// </summary>
        static Dictionary<string, RoofParameters> examples;
        public static Dictionary<string, RoofParameters> Examples
        {
            get { if (examples == null) Init(); return examples; }
        }

        /// <summary>
        /// The four kinds that the labels describe as Revit roofs.
        /// </summary>
        public static bool IsNative(RoofKind k) { return k == RoofKind.Hip || k == RoofKind.Gable || k == RoofKind.Shed || k == RoofKind.Flat; }
        /// <summary>
        /// Depends on enum order: every kind up to CurvedShed except Flat, CurvedShed and Sawtooth.
        /// </summary>
        public static bool UsesSlope(RoofKind k) { return k <= RoofKind.CurvedShed && k != RoofKind.Flat && k != RoofKind.CurvedShed && k != RoofKind.Sawtooth; }
        /// <summary>
        /// The FoldedPlate..PyramidGrid range depends on enum order and also takes in Diamond,
        /// Crystal, Pleated and Diagrid.
        /// </summary>
        public static bool UsesModule(RoofKind k) { return k == RoofKind.Sawtooth || (k >= RoofKind.FoldedPlate && k <= RoofKind.PyramidGrid) || k == RoofKind.Ripple || k == RoofKind.Cloud; }
        public static bool UsesWaves(RoofKind k) { return k == RoofKind.Wave || k == RoofKind.EggCrate || k == RoofKind.Spine || k == RoofKind.Dune; }

        public static string Group(RoofKind k)
        {
            if (IsNative(k)) return "Revit roofs";
            // Depends on enum order: kinds up to CurvedShed are "Sloped", kinds up to PyramidGrid
            // are "Faceted", and every later kind is "Organic".
            return k <= RoofKind.CurvedShed ? "Sloped" : (k <= RoofKind.PyramidGrid ? "Faceted" : "Organic");
        }

        public static List<Pt2> Outline(RoofParameters p)
        {
            var pts = new List<Pt2>();
            // Pairs consecutive values as (x, y). A trailing odd value is ignored, and an empty
            // array gives an empty list.
            for (int i = 0; i + 1 < p.Outline.Length; i += 2) pts.Add(new Pt2(p.Outline[i], p.Outline[i + 1]));
            // Reverses the points when the signed area is negative, so callers always receive a
            // counter-clockwise outline.
            if (SketchModel.SignedArea(pts) < 0) pts.Reverse(); // CCW
            return pts;
        }

        public static double Angle(RoofParameters p)
        {
            // Result is in radians: the outline's main direction plus Direction converted from
            // degrees. For example, Direction 90 adds π/2.
            return HeightField.MainDirection(Outline(p)) + p.Direction * Math.PI / 180.0;
        }

        /// <summary>
        /// Fractional part in [0,1), also for negatives: Frac(-0.25) = 0.75.
        /// </summary>
        static double Frac(double x) { return x - Math.Floor(x); }
        /// <summary>
        /// Triangle wave that is 0 at integers and 1 at halves: Tri(0.25) = 0.5 and Tri(0.5) = 1.
        /// </summary>
        static double Tri(double x) { return 1 - Math.Abs(2 * Frac(x) - 1); }
        /// <summary>
        /// Smoothstep: clamps to [0,1], then maps to 3x²-2x³.
        /// </summary>
        static double Smooth(double x) { x = Math.Max(0, Math.Min(1, x)); return x * x * (3 - 2 * x); }

        /// <summary>Returns the surface height function z(x,y) for a roof, in world coordinates.</summary>
        public static Func<double, double, double> Surface(RoofParameters p)
        {
            var ol = Outline(p);
            var loops = new List<List<Pt2>> { ol };
            double ang = Angle(p);
            double cs = Math.Cos(ang), sn = Math.Sin(ang);
            // Footprint extents in the rotated frame
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            foreach (var q in ol)
            {
                // u runs along the rotated roof axis and v across it. Their min/max give the
                // footprint's bounding box in that frame.
                double u = q.X * cs + q.Y * sn, v = -q.X * sn + q.Y * cs;
                u0 = Math.Min(u0, u); u1 = Math.Max(u1, u); v0 = Math.Min(v0, v); v1 = Math.Max(v1, v);
            }
            // Floors of 0.5 keep tu and tv below from dividing by zero on degenerate outlines.
            double L = Math.Max(0.5, u1 - u0), Wd = Math.Max(0.5, v1 - v0);
            // Distance-field range (max inward distance) and a smooth "soft" distance for some shapes
            double dmax = 0.5;
            // A 31×31 grid over the rotated box is mapped back to world coordinates to find the
            // largest inward distance. That value, floored at 0.5, normalises n01.
            for (int i = 0; i <= 30; i++) for (int j = 0; j <= 30; j++)
            {
                double x = u0 + L * i / 30.0, y = v0 + Wd * j / 30.0;
                double px = x * cs - y * sn, py = x * sn + y * cs;
                dmax = Math.Max(dmax, HeightField.SignedDistance(loops, px, py));
            }
            // Blend width for the soft distance: 30% of dmax, but never below 0.3.
            double ks = Math.Max(0.3, dmax * 0.30);
            Func<double, double, double> soft = (x, y) =>
            {
                double s = 0;
                Pt2 pt = new Pt2(x, y);
                // Log-sum-exp over the edges: -ks·ln(Σ exp(-dᵢ/ks)) never exceeds the nearest edge
                // distance and rounds contours at corners. With two edges equally distant at d,
                // the result is d - ks·ln 2.
                for (int i = 0, j = ol.Count - 1; i < ol.Count; j = i++) { double t; s += Math.Exp(-SketchModel.SegDist(pt, ol[j], ol[i], out t) / ks); }
                // The 1e-300 floor keeps Log finite when every term underflows. Negative results
                // clamp to 0.
                return Math.Max(0, -ks * Math.Log(Math.Max(1e-300, s)));
            };
            double smax = 0.3;
            // The largest soft distance at inside sample points, floored at 0.3. Rounded kinds
            // divide by it so their n01 reaches about 1 at the centre.
            for (int i = 0; i <= 24; i++) for (int j = 0; j <= 24; j++)
            {
                double x = u0 + L * i / 24.0, y = v0 + Wd * j / 24.0, px = x * cs - y * sn, py = x * sn + y * cs;
                if (HeightField.SignedDistance(loops, px, py) > 0) smax = Math.Max(smax, soft(px, py));
            }

            // Slope is clamped to 1..80 degrees before taking the tangent; 30° gives about 0.577.
            double tan = Math.Tan(Math.Max(1.0, Math.Min(80.0, p.Slope)) * Math.PI / 180.0);
            // Floors keep the rise, module and wave count positive, since they are later used as
            // divisors or scale factors.
            double R = Math.Max(0.05, p.Rise), mod = Math.Max(0.3, p.Module), W = Math.Max(0.25, p.Waves);
            // A fixed Seed reproduces the same peaks and phases, so the roof is stable between
            // rebuilds.
            var rnd = new Random(p.Seed);
            var peaks = new List<double[]>(); // [u,v,height fraction]
            // Peak count is the box area over module², clamped to 3..60. A 20×12 box with module 4
            // gives 240/16 = 15 peaks.
            int np = Math.Max(3, Math.Min(60, (int)(L * Wd / (mod * mod))));
            // Each peak stores a position inside the box and a height fraction in 0.55..1.
            for (int i = 0; i < np; i++) peaks.Add(new[] { u0 + rnd.NextDouble() * L, v0 + rnd.NextDouble() * Wd, 0.55 + 0.45 * rnd.NextDouble() });
            // Three random phases in [0, 6.28) that shift the Wave and Dune sines.
            double[] ph = { rnd.NextDouble() * 6.28, rnd.NextDouble() * 6.28, rnd.NextDouble() * 6.28 };
            double uc = (u0 + u1) / 2, vc = (v0 + v1) / 2;

            return (x, y) =>
            {
                double u = x * cs + y * sn, v = -x * sn + y * cs;
                // tu and tv run from 0 to 1 across the rotated bounding box, not across the
                // outline itself.
                double tu = (u - u0) / L, tv = (v - v0) / Wd;
                double d = HeightField.SignedDistance(loops, x, y);
                // Linear inward distance scaled to 0..1. The rounded kinds swap in the soft
                // distance over smax and force 0 outside the outline.
                double n01 = Math.Max(0, Math.Min(1, d / dmax));
                if (p.Kind == RoofKind.Dome || p.Kind == RoofKind.Pillow || p.Kind == RoofKind.Dune || p.Kind == RoofKind.Ripple || p.Kind == RoofKind.Cloud || p.Kind == RoofKind.Shell)
                    n01 = d <= 0 ? 0 : Math.Max(0, Math.Min(1, soft(x, y) / smax));
                switch (p.Kind)
                {
                    // Height rises from every edge at the slope: at d = 3 with 30°, z ≈ 1.73.
                    case RoofKind.Hip: case RoofKind.HipAnyOutline: return d * tan;
                    // Ridge runs along u at the middle of the v range, with both sides falling to
                    // the long edges.
                    case RoofKind.Gable: return Math.Min(v - v0, v1 - v) * tan;
                    // Highest at the v0 edge, dropping to zero at v1.
                    case RoofKind.Shed: return (v1 - v) * tan;
                    case RoofKind.Flat: return 0;
                    case RoofKind.Mansard:
                        {
                            // Steep 72° lower face up to a break height R·Break, with Break
                            // clamped to 0.1..0.95. For R 3.2 and Break 0.75, h1 = 2.4 and w1 ≈
                            // 0.78; beyond that the roof climbs at 35% of the slope tangent.
                            double tl = Math.Tan(72 * Math.PI / 180), h1 = R * Math.Max(0.1, Math.Min(0.95, p.Break)), w1 = h1 / tl;
                            return d < w1 ? d * tl : h1 + (d - w1) * tan * 0.35;
                        }
                    case RoofKind.Gambrel:
                        {
                            // Same break scheme as the mansard, but at 62°, only across v, and
                            // with the upper part at half the slope.
                            double tl = Math.Tan(62 * Math.PI / 180), h1 = R * Math.Max(0.1, Math.Min(0.95, p.Break)), w1 = h1 / tl;
                            double de = Math.Min(v - v0, v1 - v);
                            return de < w1 ? de * tl : h1 + (de - w1) * tan * 0.5;
                        }
                    // V shape with the valley on the centre line vc.
                    case RoofKind.Butterfly: return Math.Abs(v - vc) * tan;
                    case RoofKind.Sawtooth:
                        {
                            double a = Frac(u / mod);
                            // Each module rises linearly over its first 82% and drops over the
                            // last 18%. With module 5 at u = 2: a = 0.4 and z ≈ 0.488·R.
                            return a < 0.82 ? R * (a / 0.82) : R * (1 - (a - 0.82) / 0.18);
                        }
                    case RoofKind.DoubleGable:
                        {
                            // Two gables side by side, each half the width. The peak, where b =
                            // 0.5, reaches h/2·tan.
                            double h = Wd / 2.0, b = Frac((v - v0) / h);
                            return (0.5 - Math.Abs(b - 0.5)) * h * tan;
                        }
                    // R at the v0 side, falling to 0 at v1 along a curve with exponent 1.7.
                    case RoofKind.CurvedShed: return R * Math.Pow(Math.Max(0, Math.Min(1, 1 - tv)), 1.7);
                    // Parallel folds across u, repeating every module.
                    case RoofKind.FoldedPlate: return R * Tri(u / mod);
                    // Taking the minimum of two triangle waves produces a grid of square pyramids
                    // with creases on diagonals.
                    case RoofKind.Diamond: return R * Math.Min(Tri(u / mod), Tri(v / mod));
                    case RoofKind.Pleated: return R * Tri((u + v) / mod);
                    // Averaging two diagonal waves gives a crossing fold pattern with creases at
                    // both ±45°.
                    case RoofKind.Diagrid: return R * 0.5 * (Tri((u + v) / mod) + Tri((u - v) / mod));
                    case RoofKind.PyramidGrid:
                        {
                            double a = Tri(u / mod + 0.5), b = Tri(v / mod + 0.5);
                            // Grid is shifted half a module, and heights fade near the outline
                            // until d reaches mod/2.
                            return R * Math.Min(a, b) * Math.Min(1, Math.Max(0, d) / mod * 2.0);
                        }
                    case RoofKind.Crystal:
                        {
                            double best = 0;
                            for (int i = 0; i < peaks.Count; i++)
                            {
                                var pk = peaks[i];
                                // Each shard's orientation comes from its height fraction times
                                // 7.1 radians. The shard uses a weighted L1 distance in its own
                                // frame, with the cross axis weighted 0.8.
                                double an = pk[2] * 7.1, a = Math.Cos(an), b = Math.Sin(an);
                                double du = u - pk[0], dv = v - pk[1];
                                double ee = Math.Abs(du * a + dv * b) + Math.Abs(-du * b + dv * a) * 0.8;
                                // The upper envelope of all shards, starting from 0.
                                best = Math.Max(best, R * pk[2] - ee * tan * 0.8);
                            }
                            // Caps the shards with a 55° cone from the outline plus 8% of R, so
                            // they come down toward the eaves.
                            return Math.Min(best, Math.Max(0, d) * Math.Tan(55 * Math.PI / 180) + R * 0.08);
                        }
                    case RoofKind.Barrel:
                        {
                            // Half-ellipse over normalised v: z = R at tv = 0.5 and 0 at both
                            // sides.
                            double q = 2 * tv - 1; return R * Math.Sqrt(Math.Max(0, 1 - q * q));
                        }
                    // W full waves along the length, shifted by the first random phase.
                    case RoofKind.Wave: return R * (0.5 + 0.5 * Math.Sin(2 * Math.PI * W * tu + ph[0]));
                    // Scaling the v term by Wd/L gives both directions the same wavelength, L/W.
                    // Heights stay within 0..R.
                    case RoofKind.EggCrate: return R * (0.5 + 0.25 * Math.Sin(2 * Math.PI * W * tu) + 0.25 * Math.Sin(2 * Math.PI * W * tv * Wd / L));
                    // z = R/2 at the centre, R at the u-ends of the centre line, and 0 at the
                    // v-ends.
                    case RoofKind.Saddle: { double a = 2 * tu - 1, b = 2 * tv - 1; return R * 0.5 * (1 + a * a - b * b); }
                    // Bilinear: corners (0,0) and (1,1) reach R, while (0,1) and (1,0) sit at 0.
                    case RoofKind.Hypar: return R * 0.5 * (1 + (2 * tu - 1) * (2 * tv - 1));
                    // Quadratic rise that reaches R with a flat tangent at n01 = 1.
                    case RoofKind.Dome: return R * (1 - (1 - n01) * (1 - n01));
                    // The fourth-power term gives steeper edges and a flatter top than the dome.
                    case RoofKind.Pillow: { double q = 1 - n01; return R * Math.Sqrt(Math.Max(0, 1 - q * q * q * q)); }
                    case RoofKind.Dune:
                        {
                            // Three sines with weights 0.22, 0.16 and 0.12 around 0.5 keep g in
                            // [0,1]. Multiplying by √n01 pulls the edges down to the eave.
                            double g = 0.5 + 0.22 * Math.Sin(2 * Math.PI * W * tu + ph[0]) + 0.16 * Math.Sin(2 * Math.PI * (W * 0.6 * tv + 0.7 * tu) + ph[1]) + 0.12 * Math.Sin(2 * Math.PI * (1.7 * tu - 1.3 * tv) * W * 0.5 + ph[2]);
                            return R * g * Math.Sqrt(n01);
                        }
                    case RoofKind.Spine:
                        {
                            // The ridge line meanders ±22% of the width around vc, with W
                            // half-periods along the length.
                            double c = vc + 0.22 * Wd * Math.Sin(Math.PI * W * tu);
                            double dd = Math.Min(1, Math.Abs(v - c) / (Wd / 2.0));
                            // Cosine falloff from the ridge, reaching 0 half a width away.
                            return R * Math.Pow(Math.Cos(Math.PI / 2 * dd), 1.4);
                        }
                    case RoofKind.Ripple:
                        {
                            double md = Math.Sqrt((u - uc) * (u - uc) + (v - vc) * (v - vc));
                            // Rings around the box centre with one period per module, oscillating
                            // between 0.1 and 1 times R, then damped by √n01 toward the edges.
                            return R * (0.55 + 0.45 * Math.Cos(2 * Math.PI * md / mod)) * Math.Sqrt(n01);
                        }
                    case RoofKind.Cloud:
                        {
                            double s = 0;
                            foreach (var pk in peaks)
                            {
                                double md = ((u - pk[0]) * (u - pk[0]) + (v - pk[1]) * (v - pk[1])) / (mod * mod);
                                // Sum of Gaussian bumps one module wide, weighted by the height
                                // fraction. The sum is capped at 1 before scaling by R.
                                s += pk[2] * Math.Exp(-md);
                            }
                            return R * Math.Min(1, s) * Math.Sqrt(n01);
                        }
                    // Exponent 0.45 makes the edges rise steeply, then level off toward the
                    // centre.
                    case RoofKind.Shell: return R * Math.Pow(n01, 0.45);
                    default: return 0;
                }
            };
        }

        /// <summary>Triangulated roof mesh.</summary>
        public static Mesh3 RoofMesh(RoofParameters p, int maxCells = 2400)
        {
            var outline = Outline(p);
            // Fewer than three points cannot enclose an area, so the mesh is empty.
            if (outline.Count < 3) return new Mesh3();
            var f = Surface(p);
            // Footprint offset by the overhang; negative overhangs are treated as 0.
            var loops = HeightField.Offset(new List<List<Pt2>> { outline }, Math.Max(0, p.Overhang));
            // Resolution: protect the intended module/facet size
            double area = Math.Abs(SketchModel.SignedArea(outline));
            // For module kinds, the cell size divides the module evenly into at least 2 cells.
            // With area 240 and module 4: √0.21 ≈ 0.458, 4/0.458 ≈ 8.7, rounded to 9, giving cell
            // ≈ 0.444. Other kinds use √(area/900), which is about 0.516 for area 240.
            double cell = UsesModule(p.Kind) ? Math.Max(0.25, p.Module / Math.Max(2, Math.Round(p.Module / Math.Sqrt(area / 1200.0 + 0.01)))) : Math.Max(0.30, Math.Sqrt(area / 900.0));
            // Later assignments override earlier ones. The edge-distance kinds get a finer grid:
            // √(240/1600) ≈ 0.387.
            if (p.Kind == RoofKind.Hip || p.Kind == RoofKind.HipAnyOutline || p.Kind == RoofKind.Gable || p.Kind == RoofKind.Mansard || p.Kind == RoofKind.Gambrel) cell = Math.Max(0.25, Math.Sqrt(area / 1600.0));
            if (p.Kind == RoofKind.Sawtooth || p.Kind == RoofKind.FoldedPlate) cell = Math.Max(0.20, p.Module / Math.Max(2, Math.Round(p.Module / Math.Sqrt(area / 900.0 + 0.01))));
            bool facet = p.Kind == RoofKind.Pleated || p.Kind == RoofKind.Diagrid || p.Kind == RoofKind.Diamond || p.Kind == RoofKind.PyramidGrid;
            // Splits each half-module into a whole number of cells, so the creases at module and
            // half-module lines fall on grid lines. With area 240 and module 4: 2/0.594 ≈ 3.4,
            // rounded to 3, giving cell = 4/6 ≈ 0.667.
            if (facet) cell = Math.Max(0.2, p.Module / (2.0 * Math.Max(1, Math.Round(p.Module / 2.0 / Math.Sqrt(area / 700.0 + 0.01)))));
            // Thickness is floored at 0.05. The grid is aligned with Angle, and the cell count is
            // capped at maxCells.
            return HeightField.Shell(loops, f, null, Math.Max(0.05, p.Thickness), cell, Angle(p), maxCells, facet, 0.05);
        }

        /// <summary>Plinth-wall infill for an extruded roof: each wall is raised up to the roof underside where the roof lifts above it.</summary>
        public static Mesh3 WallInfill(RoofParameters p)
        {
            var m = new Mesh3();
            // When walls are not attached, an empty mesh is returned.
            if (!p.AttachWalls) return m;
            var f = Surface(p);
            foreach (var w in p.Walls)
            {
                double dx = w.X1 - w.X0, dy = w.Y1 - w.Y0, len = Math.Sqrt(dx * dx + dy * dy);
                // Walls shorter than 0.05 are skipped, so nx and ny never divide by a near-zero
                // length.
                if (len < 0.05) continue;
                // Perpendicular offset of half the wall thickness, pointing to one face.
                double nx = -dy / len * w.Thick / 2, ny = dx / len * w.Thick / 2;
                // Samples at most 0.5 apart; a 2.1-long wall gets 5 segments and 6 samples.
                int segs = Math.Max(1, (int)Math.Ceiling(len / 0.5));
                var h = new List<double>();
                for (int i = 0; i <= segs; i++)
                {
                    double x = w.X0 + dx * i / segs, y = w.Y0 + dy * i / segs;
                    // Roof underside over the lower of the two wall faces, so the infill never
                    // pokes through a sloping roof.
                    double hh = Math.Min(f(x + nx, y + ny), f(x - nx, y - ny)) - p.Thickness; // shed-lowest face position
                    h.Add(hh);
                }
                // Group into contiguous RAISED runs; flat stretches stay with the baseline plinth
                int start = -1;
                // Running one index past segs closes a run that reaches the wall's end.
                for (int i = 0; i <= segs + 1; i++)
                {
                    // A sample counts as raised only when it is more than 0.03 above the wall top.
                    bool raised = i <= segs && h[i] > w.Top + 0.03;
                    if (raised && start < 0) start = i;
                    if (!raised && start >= 0)
                    {
                        // The strip extends one sample before and after the run, so it ramps from
                        // the neighbouring lower samples. With segs 4 and samples 1–2 raised, a =
                        // 0 and b = 3.
                        int i0 = i - 1, a = Math.Max(0, start - 1), b = Math.Min(segs, i0 + 1);
                        AddStrip(m, w, a, b, segs, h, dx, dy, nx, ny);
                        start = -1;
                    }
                }
            }
            return m;
        }

        /// <summary>
        /// Builds a closed four-sided tube along samples a..b of a wall, with its bottom at the
        /// wall top and its top at the sampled heights.
        /// </summary>
        static void AddStrip(Mesh3 m, RoofWallSeg w, int a, int b, int n, List<double> h, double dx, double dy, double nx, double ny)
        {
            // Needs at least two samples to form a segment.
            if (b <= a) return;
            var ring = new List<int[]>();
            for (int i = a; i <= b; i++)
            {
                // Lifts the top at least 0.001 above the wall top, so the end samples never give
                // zero-height faces.
                double x = w.X0 + dx * i / n, y = w.Y0 + dy * i / n, top = Math.Max(w.Top + 0.001, h[i]);
                // outer-left, outer-right, inner-right, inner-left (outward normal = offset * n)
                var r = new int[4];
                r[0] = m.Add(new P3(x + nx, y + ny, w.Top));
                r[1] = m.Add(new P3(x - nx, y - ny, w.Top));
                r[2] = m.Add(new P3(x - nx, y - ny, top));
                r[3] = m.Add(new P3(x + nx, y + ny, top));
                ring.Add(r);
            }
            for (int i = 0; i + 1 < ring.Count; i++)
            {
                var c = ring[i]; var d = ring[i + 1];
                // Joins neighbouring rings edge by edge, covering the bottom, both faces and the
                // top.
                for (int k = 0; k < 4; k++)
                {
                    int k1 = (k + 1) % 4;
                    m.Quad(c[k], c[k1], d[k1], d[k]);
                }
            }
            var first = ring[0]; var last = ring[ring.Count - 1];
            // The two caps use opposite vertex orders, so their normals face away from the strip
            // at each end.
            m.Quad(first[0], first[3], first[2], first[1]); // start cap
            m.Quad(last[0], last[1], last[2], last[3]);     // end cap
        }

        #region Built-in examples

        /// <summary>
        /// Registers one example: creates a parameter set of the given kind, applies the optional
        /// setter, then stamps the name. A repeated name replaces the earlier entry.
        /// </summary>
        static void E(string name, RoofKind k, Action<RoofParameters> set)
        {
            var p = new RoofParameters { Kind = k };
            if (set != null) set(p);
            p.Example = name;
            examples[name] = p;
        }

        static void Init()
        {
            // Must be assigned before the E calls, because E writes into it.
            examples = new Dictionary<string, RoofParameters>();
            // ---- Revit roofs
            E("Revit · Hip 30°", RoofKind.Hip, p => { p.Slope = 30; p.Material = "Pelvatra - Terracotta"; });
            E("Revit · Hip 22° wide eaves", RoofKind.Hip, p => { p.Slope = 22; p.Overhang = 1.2; });
            E("Revit · Gable 35°", RoofKind.Gable, p => p.Slope = 35);
            E("Revit · Steep gable 50°", RoofKind.Gable, p => { p.Slope = 50; p.Overhang = 0.4; });
            E("Revit · Shed 10°", RoofKind.Shed, p => { p.Slope = 10; p.Overhang = 0.8; });
            E("Revit · Flat roof", RoofKind.Flat, p => p.Overhang = 0.3);
            // ---- Sloped / traditional
            E("Sloped · Hip on any outline", RoofKind.HipAnyOutline, p => p.Slope = 28);
            E("Sloped · Mansard (Paris)", RoofKind.Mansard, p => { p.Rise = 3.2; p.Slope = 25; p.Break = 0.75; p.Material = "Pelvatra - Charcoal Metal"; });
            E("Sloped · Gambrel barn", RoofKind.Gambrel, p => { p.Rise = 3.5; p.Slope = 25; p.Break = 0.6; });
            E("Sloped · Butterfly", RoofKind.Butterfly, p => { p.Slope = 12; p.Overhang = 1.0; });
            E("Sloped · Sawtooth factory", RoofKind.Sawtooth, p => { p.Rise = 2.5; p.Module = 5; });
            E("Sloped · Double gable M", RoofKind.DoubleGable, p => p.Slope = 32);
            E("Sloped · Curved mono-pitch", RoofKind.CurvedShed, p => { p.Rise = 4; p.Overhang = 1.2; });
            // ---- Faceted / performative
            E("Faceted · Folded plate", RoofKind.FoldedPlate, p => { p.Rise = 1.6; p.Module = 3.0; });
            E("Faceted · Deep folds", RoofKind.FoldedPlate, p => { p.Rise = 3.0; p.Module = 5.0; p.Direction = 90; });
            E("Faceted · Diamond origami", RoofKind.Diamond, p => { p.Rise = 1.8; p.Module = 4.0; });
            E("Faceted · Crystal", RoofKind.Crystal, p => { p.Rise = 6; p.Module = 7; p.Slope = 40; p.Seed = 4; });
            E("Faceted · Crystal shards", RoofKind.Crystal, p => { p.Rise = 9; p.Module = 5; p.Slope = 55; p.Seed = 11; });
            E("Faceted · Pleated diamonds", RoofKind.Pleated, p => { p.Rise = 1.4; p.Module = 3.5; });
            E("Faceted · Diagrid folds", RoofKind.Diagrid, p => { p.Rise = 1.6; p.Module = 4.0; });
            E("Faceted · Pyramid grid", RoofKind.PyramidGrid, p => { p.Rise = 2.4; p.Module = 4.0; });
            // ---- Organic / free-form
            E("Organic · Barrel vault", RoofKind.Barrel, p => p.Rise = 3.5);
            E("Organic · Low barrel", RoofKind.Barrel, p => { p.Rise = 1.6; p.Direction = 90; });
            E("Organic · Gentle wave", RoofKind.Wave, p => { p.Rise = 2.0; p.Waves = 2; });
            E("Organic · Rolling waves", RoofKind.Wave, p => { p.Rise = 3.0; p.Waves = 4; });
            E("Organic · Egg crate", RoofKind.EggCrate, p => { p.Rise = 2.2; p.Waves = 3; });
            E("Organic · Saddle", RoofKind.Saddle, p => p.Rise = 4);
            E("Organic · Hypar", RoofKind.Hypar, p => p.Rise = 5);
            E("Organic · Dome", RoofKind.Dome, p => p.Rise = 5);
            E("Organic · Pillow", RoofKind.Pillow, p => { p.Rise = 2.5; p.Material = "Pelvatra - White Composite"; });
            E("Organic · Dune", RoofKind.Dune, p => { p.Rise = 4; p.Waves = 1.5; p.Material = "Pelvatra - Sandstone"; });
            E("Organic · Curved spine", RoofKind.Spine, p => { p.Rise = 4.5; p.Waves = 1.0; });
            E("Organic · Ripples", RoofKind.Ripple, p => { p.Rise = 2.4; p.Module = 6; });
            E("Organic · Cloud", RoofKind.Cloud, p => { p.Rise = 3.5; p.Module = 6; p.Seed = 5; p.Material = "Pelvatra - White Composite"; });
            E("Organic · Shell", RoofKind.Shell, p => { p.Rise = 4; p.Material = "Pelvatra - White Composite"; });
        }
        #endregion
    }

    /// <summary>
    /// Inputs for every roof kind. Each kind reads only the fields its Surface branch and RoofMesh
    /// use.
    /// </summary>
    public class RoofParameters
    {
        public RoofKind Kind = RoofKind.Hip;
        public string Example = "";
        /// <summary>
        /// Slope is in degrees and is clamped to 1..80 in Surface; Break is clamped to 0.1..0.95
        /// there.
        /// </summary>
        public double Slope = 30, Rise = 4.0, Overhang = 0.6, Thickness = 0.3;
        public double Module = 4.0, Waves = 3.0, Break = 0.6, Direction = 0.0;
        public double BaseX = 0, BaseY = 0, EaveZ = 0;
        public int Seed = 7;
        public bool AttachWalls = true;
        public string RoofType = "", Material = "Pelvatra - Charcoal Metal", WallMaterial = "";
        /// <summary>
        /// Flat x0,y0,x1,y1,… footprint. The empty default produces an empty roof mesh.
        /// </summary>
        public double[] Outline = new double[0];
        public List<RoofWallSeg> Walls = new List<RoofWallSeg>();
        public List<string> WallIds = new List<string>();
    }

    /// <summary>Roof geometry as a planar panel with a material id.</summary>
    public class RoofPiece
    {
        public List<Pt2> Outer;
        public List<List<Pt2>> Holes;
        public double Z0, Gx, Gy, Cx, Cy;
        public double Thickness, Lift, F;
        public int Mat;
        /// <summary>
        /// Plane through (Cx, Cy, Z0) with gradients Gx and Gy. With Gx = 0.5, moving 1 in x raises
        /// z by 0.5.
        /// </summary>
        public double ZAt(double x, double y) { return Z0 + Gx * (x - Cx) + Gy * (y - Cy); }
        /// <summary>
        /// Unit normal of that plane, (-Gx, -Gy, 1) normalised, whose z part is always positive.
        /// </summary>
        public P3 Normal() { double h = Math.Sqrt(Gx * Gx + Gy * Gy + 1); return new P3(-Gx / h, -Gy / h, 1 / h); }
    }
}
