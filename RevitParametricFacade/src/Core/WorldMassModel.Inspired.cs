/*
 * Builds four parametric organic massing schemes and the lookups around them. InspiredSpecs hands
 * one spec per kind to a callback. Each generator reads that spec's options by position through
 * Opt and CountOpt, adds lofts, bands, prisms and polylines to c.M.Lofts, and ends by writing
 * c.M.StageNames; the Stage values it sets on OrgLoft objects line up with positions in that
 * array. Random draws are seeded from p.Seed, so a given seed always yields the same form. Spec
 * fills the shared specs table on its first call and renames the kinds that fall outside the named
 * groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitParametricFacade.Core
{
    public static partial class WorldMassModel
    {
        /// <summary>
        /// The order of each Opt array matters, because the generators read options as Opt(p, s, 0)
        /// to Opt(p, s, 3); reordering entries here changes which slider drives which dimension.
        /// </summary>
        static void InspiredSpecs(Action<OrgSpec> add)
        {
            add(new OrgSpec
            {
                Kind = WorldOrganic.RibbonPavilion, Name = "Ribbon pavilion", Place = "",
                Width = 220, Depth = 150, Height = 38,
                About = "Glass lobes held by white ribbons that sweep around them, rise and land again on the plaza; the ribbons lean out and swirl away at their ends.",
                Opt = new[] { new OrgOption("Ribbon height (m)", 8, 80, 34, 0, 1), new OrgOption("Ribbons around the lobes", 1, 6, 4, 0, 1),
                    new OrgOption("Ribbon lean outwards (°)", 0, 35, 14, 0, 1), new OrgOption("Swirl of the ribbon ends (%)", 0, 100, 60, 0, 5) },
                Count = new OrgOption("Glass lobes", 1, 4, 2, 0, 1),
                BaseLabel = "Plaza with sunken rings", SkinLabel = "Diagrid on the glass lobes",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - Charcoal Metal", BaseMaterial = "Pelvatra - Grey Granite",
                MemberW = 0.30, MemberD = 0.45,
            });
            add(new OrgSpec
            {
                Kind = WorldOrganic.DuneShells, Name = "Dune shells", Place = "",
                Width = 200, Depth = 120, Height = 24,
                About = "Low shells that rise from the ground like dunes, overlap and open with glass at their ends - shaped for shade and wind.",
                Opt = new[] { new OrgOption("Highest shell (m)", 6, 50, 24, 0, 1), new OrgOption("Shell span (m)", 15, 90, 46, 0, 1),
                    new OrgOption("Shell thickness (m)", 0.4, 4, 1.2, 1, 0.1), new OrgOption("Sweep of the shells (°)", 0, 120, 55, 0, 5) },
                Count = new OrgOption("Shells", 2, 7, 4, 0, 1),
                BaseLabel = "Glass fronts at the open ends", SkinLabel = null, UsesSeed = true,
                Material = "Pelvatra - White Composite", BaseMaterial = "Pelvatra - Glass",
            });
            add(new OrgSpec
            {
                Kind = WorldOrganic.PetalTowers, Name = "Petal towers", Place = "",
                Width = 180, Depth = 120, Height = 150,
                About = "Towers with a petal plan on an arc, a white shell curving round the back of each, terraces on every floor and pools at their feet.",
                Opt = new[] { new OrgOption("Tallest tower (m)", 40, 400, 150, 0, 5), new OrgOption("Petal width (m)", 15, 70, 34, 0, 1),
                    new OrgOption("Terrace depth (m)", 0, 6, 2.4, 1, 0.1), new OrgOption("Fan of the towers (°)", 20, 180, 90, 0, 5) },
                Count = new OrgOption("Towers", 1, 7, 4, 0, 1),
                BaseLabel = "Podium and pools", SkinLabel = "Terraces on every floor",
                Material = "Pelvatra - White Composite", BaseMaterial = "Pelvatra - Water",
            });
            add(new OrgSpec
            {
                Kind = WorldOrganic.ExoTower, Name = "Exoskeleton tower", Place = "",
                Width = 50, Depth = 40, Height = 180,
                About = "A capsule of glass inside an organic exoskeleton: branching white members, denser where the loads are, opening to the views.",
                Opt = new[] { new OrgOption("Bulge in the middle (%)", 0, 60, 22, 0, 2), new OrgOption("Cells around", 4, 24, 9, 0, 1),
                    new OrgOption("Exoskeleton offset (m)", 0.5, 6, 2.2, 1, 0.1), new OrgOption("Denser at the base (%)", 0, 100, 45, 0, 5) },
                Count = new OrgOption("Cells up the height", 3, 30, 11, 0, 1),
                BaseLabel = null, SkinLabel = "The exoskeleton", UsesSeed = true,
                Material = "Pelvatra - Tinted Glass", SkinMaterial = "Pelvatra - White Composite",
                MemberW = 1.4, MemberD = 1.2,
            });
        }

        /// <summary>A swept ribbon over the plaza, wider as it goes higher with slow twists, and a
        /// low sweep at both ends; each ribbon opens by leaning out more as it rises.</summary>
        static void RibbonPavilion(Ctx c)
        {
            var p = c.P; var s = c.S; double S = c.Sz, Z = c.Hz;
            // Indices 0, 2 and 3 are the ribbon height, lean and swirl in the listed order; lean
            // becomes radians and swirl a 0 to 1 fraction, so 60 % gives 0.6.
            double Hm = Opt(p, s, 0) * Z, lean = Opt(p, s, 2) * Math.PI / 180, swirl = Opt(p, s, 3) / 100;
            int nRib = (int)Math.Round(Opt(p, s, 1));
            // At least one lobe is kept, which also stops the centroid division by lobes.Count
            // below from dividing by zero.
            int nGlass = Math.Max(1, CountOpt(p, s));
            var rng = new Random(p.Seed * 13 + 5);
            // the glass lobes under the ribbons
            var lobes = new List<double[]>(); // dx, dy, width(m), depth, height
            for (int k = 0; k < nGlass; k++)
            {
                // t spreads the lobes evenly from -0.5 to 0.5: two lobes get -0.5 and 0.5, three
                // get -0.5, 0 and 0.5, and a single lobe sits at 0.
                double t = nGlass == 1 ? 0 : k / (double)(nGlass - 1) - 0.5;
                // End lobes shrink by up to 9 %: with two lobes, |t| = 0.5 gives w = 42 x 0.91 =
                // 38.2 (times S), while a lone lobe gets 55; depth is always 72 % of width.
                double w = (nGlass == 1 ? 55 : 42) * S * (1 - 0.18 * Math.Abs(t)), dep = w * 0.72;
                // Each entry is {dx, dy, width, depth, height}. The outer lobes sit at dx = ±60 S,
                // and dy follows a sine, so the end lobes shift ±26 S sideways. Height drops from
                // 0.95 Hm at the centre to 0.85 Hm at the ends.
                lobes.Add(new[] { t * 120 * S, Math.Sin(t * Math.PI) * 26 * S, w, dep, Hm * (0.95 - 0.2 * Math.Abs(t)) });
            }
            int segR = c.N(16), segG = c.N(10);
            foreach (var l in lobes)
            {
                var rings = new List<List<P3>>();
                for (int r = 0; r <= segG; r++)
                {
                    // rz = sqrt(1 - f²) gives a quarter-circle dome profile; the 0.0004 floor
                    // keeps the scale at least 0.02, so no ring shrinks to a point.
                    double f = r / (double)segG, rz = Math.Sqrt(Math.Max(0.0004, 1 - f * f));
                    double zz = l[4] * f;
                    if (r == segG) { rz = 0.02; zz = l[4]; }   // close the top
                    rings.Add(SuperRing(l[0], l[1], zz, l[2] * rz, l[3] * rz, 2.3, segR, 0.3));
                }
                c.M.Lofts.Add(RingLoft(rings, 1, 1));
                if (p.OSkin)     // diagrid over the lobe
                {
                    int rp = Math.Max(6, segR);
                    // side = -1 and +1 twist in opposite senses, the angle shifting by ±1.4 rad
                    // from foot to top, so the two families of lines cross and form the diagrid.
                    for (int side = -1; side <= 1; side += 2)
                        for (int k = 0; k < rp; k++)
                        {
                            var pl = new List<P3>();
                            for (int r = 0; r < segG; r++)
                            {
                                double fr = r / (double)segG;
                                // This is the glass dome profile pushed 1 % plus 0.004 outwards,
                                // so the lines stand just off the glass; r stops one step below
                                // the top, where the rings meet.
                                double rr = Math.Sqrt(Math.Max(0.0004, 1 - fr * fr)) * 1.01 + 0.004;
                                double th = 2 * Math.PI * k / rp + side * fr * 1.4 + 0.3;
                                pl.Add(V(l[0] + SPow(Math.Cos(th), 1 / 1.15) * l[2] * rr, l[1] + SPow(Math.Sin(th), 1 / 1.15) * l[3] * rr, l[4] * fr));
                            }
                            Polyline(c.M, pl, V(l[0], l[1], -l[4]));
                        }
                }
            }
            // ellipse fit for the ribbon target
            double cx = 0, cy = 0;
            foreach (var l in lobes) { cx += l[0]; cy += l[1]; }
            cx /= lobes.Count; cy /= lobes.Count;
            double ae = 0, be = 0;
            // ae and be are the widest reach of any lobe from the centroid. The default two lobes
            // give ae = 60 + 38.2 = 98.2 S and be = 26 + 27.5 = 53.5 S.
            foreach (var l in lobes) { ae = Math.Max(ae, Math.Abs(l[0] - cx) + l[2]); be = Math.Max(be, Math.Abs(l[1] - cy) + l[3]); }
            double sz2 = Math.Max(1.0, 3.6 * S);
            int nt = c.N(48);
            for (int i = 0; i < nRib; i++)
            {
                // Each further ribbon runs 0.13 of the ellipse further out (1.08, 1.21, 1.34 …)
                // and starts from a random angle.
                double R = 1.08 + 0.13 * i, phase = rng.NextDouble() * 2 * Math.PI;
                // Each ribbon covers 62 % to 87 % of a full turn, about 223° to 313°, so its two
                // ends land apart on the plaza.
                double arc = 2 * Math.PI * (0.62 + 0.25 * rng.NextDouble());
                // Outer ribbons are lower: ribbon 0 reaches 1.05 Hm and ribbon 5, the most the
                // option allows, reaches 0.40 Hm, so Wmb stays positive.
                double Wmb = Hm * (1.05 - 0.13 * i);
                var rib = new OrgLoft { Mat = 0, Stage = 2 };
                for (int k = 0; k <= nt; k++)
                {
                    double f = k / (double)nt, th = phase + arc * f;
                    // The swirl acts only in the last 22.5 % at each end, where |f - 0.5| x 2
                    // exceeds 0.55. It grows quadratically to 1 + 0.55 x swirl at f = 0 and f = 1,
                    // which is 1.33 at the default 60 %.
                    double ew = 1.0 + swirl * 0.55 * Math.Pow(Math.Max(0, Math.Abs(f - 0.5) * 2 - 0.55) / 0.45, 2);
                    double Ra = R * ew;
                    double cr = Math.Cos(th), sr = Math.Sin(th);
                    double px = cx + SPow(cr, 1 / 1.2) * ae * Ra, py = cy + SPow(sr, 1 / 1.2) * be * Ra;
                    // The direction of travel comes from the derivative of (ae cos th, be sin th)
                    // and is normalised on the next line; a quarter turn of it gives the normal
                    // across the ribbon.
                    double tx = -SPow(sr, 1.0) * ae, ty = SPow(cr, 1.0) * be;
                    double tl = Math.Sqrt(tx * tx + ty * ty); tx /= tl; ty /= tl;
                    double nx = ty, ny = -tx;
                    // Flipping the normal to point away from the centroid makes the lean and the
                    // footprint open outwards, whichever way the ribbon runs.
                    if ((px - cx) * nx + (py - cy) * ny < 0) { nx = -nx; ny = -ny; }
                    // sin(πf)^0.7 brings the height to zero at both ends, but the floor of 0.4
                    // keeps the end sections a little tall. The cosine term ripples the height
                    // between 82 % and 100 % twice along the ribbon, with a different offset for
                    // each ribbon (i x 0.3).
                    double w = Math.Max(0.4, Wmb * Math.Pow(Math.Sin(Math.PI * f), 0.7) * (0.82 + 0.18 * Math.Cos(2 * Math.PI * (f * 2 + i * 0.3))));
                    // This is the outward offset of the top edge: the default 14° gives tan ≈
                    // 0.249, so a section 30 high leans about 7.5 out.
                    double lanOut = Math.Tan(lean) * w;          // tilt outward with height, per ribbon
                    // The ground footprint is 0.9 sz2 wide at the ends and 1.4 sz2 in the middle,
                    // while the top edge is only 0.42 sz2 wide; sz2 is never under 1.
                    double sweep = sz2 * (0.9 + 0.5 * Math.Sin(Math.PI * f));
                    double thick = sz2 * 0.42;
                    rib.Secs.Add(Poly(new List<P3>
                    {
                        V(px - nx * sweep / 2, py - ny * sweep / 2, 0),
                        V(px + nx * sweep / 2, py + ny * sweep / 2, 0),
                        V(px + nx * (thick / 2 + lanOut), py + ny * (thick / 2 + lanOut), w),
                        V(px + nx * (lanOut - thick / 2), py + ny * (lanOut - thick / 2), w),
                    }));
                }
                c.M.Lofts.Add(rib);
            }
            // the plaza (a broad low rim)
            if (p.OBase)
            {
                var rim = new List<Pt2>();
                // The plaza ellipse grows by 0.13 of ae and be per ribbon, the same step as the
                // ribbon radii.
                foreach (var pt in SuperRing(cx, cy, 0, ae * (1.3 + 0.13 * nRib), be * (1.45 + 0.13 * nRib), 2.4, 48, 0)) rim.Add(new Pt2(pt.X, pt.Y));
                c.M.Lofts.Add(Prism(rim, -0.6, 0.0, 2, 0));
            }
            c.M.StageNames = new[] { "PLAZA", "GLASS LOBES", "RIBBONS" };
        }

        /// <summary>Low dune shells in a row, each opening with glass at its end; the later ones
        /// are lower and shorter, so the row is shaped to deflect sun and wind along its axis.</summary>
        static void DuneShells(Ctx c)
        {
            var p = c.P; var s = c.S; double S = c.Sz, Z = c.Hz;
            double Hm = Opt(p, s, 0) * Z, span = Opt(p, s, 1) * S, th = Opt(p, s, 2), ang = Opt(p, s, 3);
            int n = Math.Max(1, CountOpt(p, s));
            var rng = new Random(p.Seed * 7 + 3);
            int segS = c.N(14), segP = c.N(16);
            for (int k = 0; k < n; k++)
            {
                // env steps linearly from 1 down to 0.55: four shells get 1, 0.85, 0.70 and 0.55,
                // and a single shell keeps 1.
                double env = n == 1 ? 1 : 1 - 0.45 * k / (n - 1);   // later ones lower & shorter
                double hk = Hm * env;
                // Length falls from 2.5 span for the first shell to 2.095 span for the last, and
                // width from 1.1 span to about 0.94 span.
                double len = span * (1.6 + 0.9 * env);
                double wid = span * (0.75 + 0.35 * env);
                // Axis angles fan evenly from -ang/2 to +ang/2: the default 55° gives -27.5° to
                // +27.5°, and a lone shell lies along 0°.
                double a = (-ang / 2 + ang * (n == 1 ? 0.5 : k / (double)(n - 1))) * Math.PI / 180;
                // Each shell is stepped sideways of its own axis in proportion to k, so the row
                // staggers; oy also moves every shell back by 0.3 span.
                double ox = Math.Cos(a + Math.PI / 2) * span * 0.55 * k * 0.9;
                double oy = Math.Sin(a + Math.PI / 2) * span * 0.35 * k - span * 0.3;
                double tx = Math.Cos(a), ty = Math.Sin(a), nx = -ty, ny = tx;
                // bow lies in [-0.25, 0.25), and the centre line is offset by bow x lo²/len. For
                // example, bow 0.2 and len 115 move the ends 5.75 sideways.
                double bow = (rng.NextDouble() - 0.5) * 0.5;
                var sh = new OrgLoft { Mat = 0, Stage = 1 + k };
                for (int i = 0; i <= segS; i++)
                {
                    double u = i / (double)segS;
                    double lo = (u - 0.5) * len;
                    // Along the shell, the profile is about 0.25 of hk at u = 0, peaks near 0.78
                    // around u ≈ 0.6, and falls to 0.26 at the open end u = 1.
                    double prof = Math.Pow(Math.Sin(Math.PI * (0.12 + 0.82 * u)), 0.8) * (0.55 + 0.45 * u);
                    // Height never drops under 1.2 plus the thickness, so the inner arch height hv
                    // - th is at least 1.2.
                    double hv = Math.Max(1.2 + th, hk * prof);
                    // Width never drops under four thicknesses, so the inner half-width spanv/2 -
                    // th is always at least one thickness.
                    double spanv = Math.Max(th * 4, wid * (0.55 + 0.45 * Math.Sin(Math.PI * (0.15 + 0.85 * u))));
                    double cx = ox + tx * lo + nx * bow * lo * lo / len, cy = oy + ty * lo + ny * bow * lo * lo / len;
                    var outer = new List<P3>(); var inner = new List<P3>();
                    for (int q = 0; q <= segP; q++)
                    {
                        double f = Math.PI * q / segP;
                        double hx = SPow(Math.Cos(f), 0.9) * spanv / 2, hz = SPow(Math.Sin(f), 0.75) * hv;
                        outer.Add(V(cx + nx * hx, cy + ny * hx, hz));
                        double hxi = SPow(Math.Cos(f), 0.9) * Math.Max(0.5, spanv / 2 - th), hzi = SPow(Math.Sin(f), 0.75) * Math.Max(0.4, hv - th);
                        inner.Add(V(cx + nx * hxi, cy + ny * hxi, hzi));
                    }
                    sh.Secs.Add(Band(outer, inner));
                }
                c.M.Lofts.Add(sh);
                // glass where each shell opens at its far end
                if (p.OBase)
                {
                    // The glass sits at the far end, at u = 1 where lo = len/2, with the same bow
                    // offset as the shell's last section.
                    double ulv = 0.5 * len, loE = ulv;
                    double cxv = ox + tx * loE + nx * bow * loE * loE / len, cyv = oy + ty * loE + ny * bow * loE * loE / len;
                    // These two values repeat the height and width of the shell's last section,
                    // using sin(0.94π) for the height and sin(π) ≈ 0 for the width, which leaves
                    // 0.55 wid. The thickness is then taken off so the glass fits inside the
                    // shell. A height of 24, a span of 46 and th 1.2 give hvv ≈ 5.1 and spanvv ≈
                    // 25.4.
                    double hvv = Math.Max(1.2 + th, hk * Math.Pow(Math.Sin(Math.PI * 0.94), 0.8)) - th;
                    double spanvv = Math.Max(th * 4, wid * (0.55 + 0.45 * Math.Sin(Math.PI))) - 2 * th;
                    var o = new List<P3>(); var i2 = new List<P3>();
                    for (int q = 0; q <= segP; q++)
                    {
                        double f = Math.PI * q / segP;
                        double hx = SPow(Math.Cos(f), 0.9) * spanvv / 2 * 0.98, hz = SPow(Math.Sin(f), 0.75) * Math.Max(0.4, hvv) * 0.97;
                        // The two arches sit 0.2 apart, set back th + 1.5 and th + 1.3 from the
                        // shell end along the axis, and are scaled by 0.98 and 0.97 to stay clear
                        // of the shell.
                        o.Add(V(cxv - tx * (th + 1.5) + nx * hx, cyv - ty * (th + 1.5) + ny * hx, hz));
                        i2.Add(V(cxv - tx * (th + 1.3) + nx * hx, cyv - ty * (th + 1.3) + ny * hx, hz));
                    }
                    // Glass is skipped when the opening is under 1 in width or height.
                    if (spanvv > 1.0 && hvv > 1.0)
                    {
                        var glass = new OrgLoft { Mat = 1, Stage = n + 1 };
                        glass.Secs.Add(Runs(o, true, new List<P3> { o[o.Count - 1], o[0] }, false));
                        glass.Secs.Add(Runs(i2, true, new List<P3> { i2[i2.Count - 1], i2[0] }, false));
                        c.M.Lofts.Add(glass);
                    }
                }
            }
            var names = new List<string> { "SITE" };
            for (int k = 0; k < n; k++) names.Add("SHELL " + (k + 1));
            names.Add("GLASS FRONTS");
            c.M.StageNames = names.ToArray();
        }

        /// <summary>
        /// Returns n points of a lobed plan around (cx, cy) at height z, with no repeated closing
        /// point; before the turn by rot, point i lies at 360° x i/n. The width factor is 1 toward
        /// +x (t = 0) and 0.62 toward -x (t = π). The |sin(t/2)|^0.15 term pinches the sides near t
        /// = 0 (0.64 at t = 0.1), which gives a pointed tip at +x.
        /// </summary>
        static List<P3> Petal(double cx, double cy, double z, double a, double b, double rot, int n)
        {
            var q = new List<P3>(n);
            double cr = Math.Cos(rot), sr = Math.Sin(rot);
            for (int i = 0; i < n; i++)
            {
                double t = 2 * Math.PI * i / n;
                double ex = Math.Cos(t) * a, ey = Math.Sin(t) * b * (0.62 + 0.38 * (1 + Math.Cos(t)) / 2)
                    * Math.Pow(Math.Abs(Math.Sin(t / 2)) + .0001, 0.15);
                q.Add(V(cx + ex * cr - ey * sr, cy + ex * sr + ey * cr, z));
            }
            return q;
        }

        /// <summary>Towers with a petal (lobed) plan on an arc, a white shell curving round the back
        /// of each, and terraces grown onto every floor.</summary>
        static void PetalTowers(Ctx c)
        {
            var p = c.P; var s = c.S; double S = c.Sz, Z = c.Hz;
            double hMax = Opt(p, s, 0) * Z, W = Opt(p, s, 1) * S, td = Opt(p, s, 2), fan = Opt(p, s, 3) * Math.PI / 180;
            int n = Math.Max(1, CountOpt(p, s));
            // The arc radius grows with the tower count so the towers keep their spacing: W 34 and
            // four towers give R = 34 x 2.18 ≈ 74.
            double R = W * (0.9 + 0.32 * n);
            int segP = c.N(36), segR = c.N(10);
            double fo = 3.5;        // floor to floor
            for (int k = 0; k < n; k++)
            {
                double tt = n == 1 ? 0 : k / (double)(n - 1) - 0.5;
                // Towers sit on a circle of radius R centred at (0, -R), so the middle tower (a =
                // 90°) lands on the origin. The default 90° fan spreads the towers from 45° to
                // 135°, and rot = a turns each petal tip away from the circle's centre.
                double a = Math.PI / 2 + tt * fan, tx = Math.Cos(a) * R, ty = Math.Sin(a) * R - R, rot = a + 0 * Math.PI * .5;
                // taller in the middle
                double H = Math.Max(30.0, hMax * (1 - 0.32 * Math.Abs(tt) * 2 * .6) * (k % 2 == 0 ? 1 : 0.86));
                // With hMax 150 and four towers, the height line above gives about 121, 121, 140
                // and 104. End towers lose up to 19 %, odd k loses a further 14 %, and no tower
                // goes under 30.
                double wLen = W * 0.62, wDep = W * 0.5;
                var rings = new List<List<P3>>();
                // The plan scale over the height is 0.94 at the foot, 1.0 at a third of H and 0.78
                // at the top.
                Func<double, double> envf = z => 0.78 + 0.22 * Math.Sin(Math.PI * (0.25 + 0.75 * z / H));
                for (int r = 0; r <= segR; r++)
                {
                    double z = H * r / segR;
                    rings.Add(Petal(tx, ty, z, wLen * envf(z) * 0.86, wDep * envf(z) * 0.86, rot, segP));
                }
                c.M.Lofts.Add(RingLoft(rings, 1, 1 + k));
                // the white shell round the back: a band over the back arc of the plan
                var ter = new OrgLoft { Mat = 0, Stage = 1 + k };
                double thk = Math.Max(0.8, W * 0.045);
                for (int r = 0; r <= segR; r++)
                {
                    // The shell rises 1.5 floors (5.25) above the roof. envf is held at its top
                    // value above H, so the shell stops narrowing past the roof.
                    double z = (H + fo * 1.5) * r / segR;
                    var outer = Petal(tx, ty, z, wLen * envf(Math.Min(H, z)) * 1.02, wDep * envf(Math.Min(H, z)) * 1.02, rot, segP);
                    var inner = Petal(tx, ty, z, wLen * envf(Math.Min(H, z)) * 1.02 - thk, wDep * envf(Math.Min(H, z)) * 1.02 - thk, rot, segP);
                    // keep only the back arc of the band
                    var oo = new List<P3>(); var ii = new List<P3>();
                    // Integer division picks the points between about 100° and 260° of the petal,
                    // the side opposite the tip; with 36 points these are indices 10 to 26.
                    int i0 = segP * 100 / 360, i1 = segP * 260 / 360;       // ~ the arc the slab follows
                    for (int q = i0; q <= i1; q++) { oo.Add(outer[q]); ii.Add(inner[q]); }
                    ter.Secs.Add(Band(oo, ii));
                }
                c.M.Lofts.Add(ter);
                // a terrace slab on every floor, deepest at mid height
                if (p.OSkin && td > 0.05)
                {
                    // Floors come every 3.5, and slabs go on floors 1 to nf - 1, skipping ground
                    // and roof; for example, H 121 gives nf 34 and 33 slabs.
                    int nf = (int)(H / (fo)); nf = Math.Max(0, nf);
                    for (int f = 1; f < nf; f++)
                    {
                        double z = f * fo; double envv = envf(z);
                        // Terrace depth is half of td at the foot and the roof and the full td at
                        // mid height, so the default 2.4 gives depths from 1.2 to 2.4.
                        double dep = td * (0.5 + 0.5 * Math.Sin(Math.PI * z / H));
                        var fs = new List<Pt2>();
                        foreach (var q in Petal(tx, ty, z, wLen * envv * .86 + dep, wDep * envv * .86 + dep, rot, 28))
                            fs.Add(new Pt2(q.X, q.Y));
                        var pl = Prism(fs, z - .3, z, 0, n + 1);
                        c.M.Lofts.Add(pl);
                    }
                }
            }
            // podium and a pool in front
            if (p.OBase)
            {
                var pod = new List<Pt2>();
                foreach (var pt in SuperRing(0, -R * .15, 0, R * 1.55, R * 0.95, 2.2, 48, 0)) pod.Add(new Pt2(pt.X, pt.Y));
                c.M.Lofts.Add(Prism(pod, 0, 0.9, 0, 0));
                var pool = new List<Pt2>();
                foreach (var pt in SuperRing(0, -R * .55, 0, R * .8, R * .32, 2.0, 40, 0)) pool.Add(new Pt2(pt.X, pt.Y));
                // The pool's height pair, 0.9 to 1.05, starts where the podium's pair, 0 to 0.9,
                // ends; the pool lies 0.55 R toward the arc's centre.
                c.M.Lofts.Add(Prism(pool, 0.9, 1.05, 3, 0));
            }
            var names = new List<string> { "PODIUM AND POOLS" };
            for (int k = 0; k < n; k++) names.Add("TOWER " + (k + 1));
            names.Add("TERRACES");
            c.M.StageNames = names.ToArray();
        }

        /// <summary>An inner capsule of glass inside an exoskeleton: white members drawn along the
        /// edges of cells grown around scattered root points on the skin.</summary>
        static void ExoTower(Ctx c)
        {
            // Height is fixed at 180 times c.Hz. Option 1 and the count give the number of root
            // points around and up.
            var p = c.P; var s = c.S; double S = c.Sz, H = 180 * c.Hz;
            double bulge = Opt(p, s, 0) / 100, off = Opt(p, s, 2), dens = Opt(p, s, 3) / 100;
            int cells = (int)Math.Round(Opt(p, s, 1));
            int nF = Math.Max(3, CountOpt(p, s));
            double rx = 25 * S, ry = 20 * S;       // the plan: an oval of glass
            int segR = c.N(28), segU = c.N(16);
            Func<double, double> rad = z =>
            {
                // Worked example at f = 0.25: |2f - 1| = 0.5, so the term is 0.475^4 ≈ 0.051 and q
                // ≈ 0.974. The bulge factor at the default 22 % is 1 - 0.11 + 0.11 sin(π/4) ≈
                // 0.968, so rad ≈ 0.94. q stays near 1 over most of the height and falls to 0.02
                // at the very ends.
                double f = z / H;
                // a capsule with a bulge along the height
                double q = Math.Sqrt(Math.Max(0.0004, 1 - Math.Pow(Math.Max(0, Math.Abs(2 * f - 1) * 1.05 - 0.05), 4)));
                return q * (1 - bulge * 0.5 + bulge * Math.Sin(Math.PI * f) * 0.5);
            };
            var rings = new List<List<P3>>();
            for (int r = 0; r <= segU; r++)
            {
                double z = H * r / segU, rr = Math.Max(0.05, rad(z));
                rings.Add(SuperRing(0, 0, z, rx * rr, ry * rr, 2.4, segR, 0));
            }
            c.M.Lofts.Add(RingLoft(rings, 0, 1));
            // Without the skin option, only the capsule's stage is named, and neither rng nor the
            // exoskeleton is built.
            if (!p.OSkin) { c.M.StageNames = new[] { "THE GLASS CAPSULE" }; return; }
            // root points: staggered along the height and around
            var rng = new Random(p.Seed * 17 + 1);
            var roots = new List<Pt2>();
            for (int f = 0; f < nF; f++)
                for (int k = 0; k < cells; k++)
                {
                    // Roots live on the unrolled skin, with X the fraction around and Y the
                    // fraction up. Raising a row's height to the power 1 + dens crowds rows toward
                    // the base: with 11 rows and 45 %, the first row moves from 0.045 to about
                    // 0.011 and the last from 0.955 to about 0.935.
                    double uu = (f + 0.5) / nF;
                    uu = Math.Pow(uu, 1 + dens);    // denser at the base
                    double ra = (k + 0.5 + f % 2 * 0.5) / cells;
                    roots.Add(new Pt2(ra + (rng.NextDouble() - .5) * 0.6 / cells, uu + (rng.NextDouble() - .5) * 0.5 / nF));
                }
            var done = new HashSet<string>();
            Func<double, double, P3> pos = (u, v) =>
            {
                // Maps a skin point (u, v) to 3D: v is clamped to 0..1 and scaled to height, and u
                // becomes a full turn. The radius is the capsule's radius at that height plus off,
                // and the 1/1.2 exponent equals 2/2.4, the 2.4 passed to SuperRing for the capsule
                // rings.
                double ZM = Cl(v, 0, 1) * H, rr = Math.Max(0.05, rad(ZM));
                double th = 2 * Math.PI * u;
                return V(SPow(Math.Cos(th), 1 / 1.2) * (rx * rr + off), SPow(Math.Sin(th), 1 / 1.2) * (ry * rr + off), ZM);
            };
            // each root's cell on the unrolled skin; its edges become the members
            for (int i = 0; i < roots.Count; i++)
            {
                var ro = roots[i];
                // its own cell wall: the bounding wrap, cut by the bisectors to the near kins
                var cell = new List<Pt2> { new Pt2(ro.X - .6, -.2), new Pt2(ro.X + .6, -.2), new Pt2(ro.X + .6, 1.2), new Pt2(ro.X - .6, 1.2) };
                for (int j = 0; j < roots.Count; j++)
                    if (j != i && cell.Count >= 3)
                        foreach (double k0 in new[] { -1.0, 0, 1 })
                        {
                            // Each neighbour is also tried one full turn to either side, so cells
                            // meet across the seam where X wraps.
                            var t = new Pt2(roots[j].X + k0, roots[j].Y);
                            double ax = t.X - ro.X, ay = t.Y - ro.Y;
                            // Only neighbours within 0.5 (squared distance 0.25) cut the cell.
                            // Each cut lies along the perpendicular bisector a·x = a·midpoint,
                            // where a is the offset to the neighbour. Once fewer than three
                            // corners remain, no further cuts are tried.
                            if (ax * ax + ay * ay <= 0.25)
                            { cell = LayoutEngine.ClipHalfPlane(cell, ax, ay, ((ro.X + t.X) * ax + (ro.Y + t.Y) * ay) / 2); if (cell.Count < 3) break; }
                        }
                for (int b = 0; b < cell.Count; b++)
                {
                    var e1 = cell[b]; var e2 = cell[(b + 1) % cell.Count];
                    // edges lying on the bottom or top of the skin stay out
                    if ((e1.Y <= 1e-3 && e2.Y <= 1e-3) || (e1.Y >= 0.999 && e2.Y >= 0.999)) continue;
                    double v1 = Cl(e1.Y, 0, 1), v2 = Cl(e2.Y, 0, 1);
                    // A wall reached from both neighbouring cells gives the same key, so it is
                    // drawn only once.
                    string key = Key(e1, e2);
                    if (!done.Add(key)) continue;
                    var lo = new List<P3>();
                    // The wall is sampled at five points in skin coordinates and mapped through
                    // pos, so the member follows the curved skin.
                    for (int k = 0; k <= 4; k++)
                    {
                        double vv = v1 + (v2 - v1) * k / 4;
                        lo.Add(pos(e1.X + (e2.X - e1.X) * k / 4, vv));
                    }
                    Polyline(c.M, lo, V(0, 0, (lo[0].Z + lo[4].Z) * 0.5));
                }
            }
            c.M.StageNames = new[] { "THE GLASS CAPSULE", "THE EXOSKELETON" };
        }

        /// <summary>
        /// Builds an order-independent key for an edge on the unrolled skin: each end's X is
        /// wrapped into [0, 1), both coordinates are rounded to steps of 1/2000, and the two ends
        /// are sorted ordinally.
        /// </summary>
        static string Key(Pt2 a, Pt2 b)
        {
            // C#'s % keeps the sign, so the double modulo handles negatives: X = -0.25 becomes
            // 0.75 and then 1500, and the point (1.1, 0.5) becomes "200:1000".
            string F(Pt2 q) => Math.Round(((q.X % 1 + 1) % 1) * 2000).ToString() + ":" + Math.Round(q.Y * 2000);
            var x = F(a); var y = F(b);
            return string.CompareOrdinal(x, y) < 0 ? x + "|" + y : y + "|" + x;
        }

        public static bool HasMembers(WorldOrganic k)
        {
            // Of the inspired kinds, RibbonPavilion and ExoTower are named directly; their
            // generators call Polyline for the diagrid and the exoskeleton.
            return IsIcon(k) || IsHouse(k) || IsFlow(k) || IsTunnel(k) || k == WorldOrganic.MuseumOfTheFuture || k == WorldOrganic.TheSphere || k == WorldOrganic.LouvreAbuDhabi || k == WorldOrganic.BirdsNest || k == WorldOrganic.EdenProject || k == WorldOrganic.JewelChangi || k == WorldOrganic.LeezaSoho || k == WorldOrganic.WangjingSoho || k == WorldOrganic.RibbonPavilion || k == WorldOrganic.ExoTower || k == WorldOrganic.RisingArmHall || k == WorldOrganic.StarWingRoof || k == WorldOrganic.LoopingRibbons || k == WorldOrganic.RadialPetalHall || k == WorldOrganic.ZigzagRibbon || k == WorldOrganic.TrefoilShell || IsStadium(k) || IsForm2(k);
        }

        /// <summary>Images of built architecture: the schemes drawn close to the building.</summary>
        public static bool IsReference(WorldOrganic k) => (k >= WorldOrganic.MuseumOfTheFuture && k <= WorldOrganic.ExoTower) || IsStadium(k) || IsForm2(k);

        /// <summary>Works of Zaha Hadid Architects.</summary>
        public static bool IsZaha(WorldOrganic k) => k == WorldOrganic.HeydarAliyev || k == WorldOrganic.LeezaSoho || k == WorldOrganic.WangjingSoho || k == WorldOrganic.RiversideMuseum;

        public static OrgSpec Spec(WorldOrganic k)
        {
            // On the first call only, Init runs, and every kind that is not a reference, studio,
            // icon or house is named "Mass n", with n its position in Kinds plus 1; its place is
            // cleared.
            if (specs is null)
            {
                Init();
                for (int i = 0; i < Kinds.Length; i++)
                    if (specs.TryGetValue(Kinds[i], out var sp) && !IsReference(Kinds[i]) && !IsStudio(Kinds[i]) && !IsIcon(Kinds[i]) && !IsHouse(Kinds[i]))
                        { sp.Name = "Mass " + (i + 1); sp.Place = ""; }
            }
            return specs.TryGetValue(k, out var s) ? s : null;
        }
    }
}
