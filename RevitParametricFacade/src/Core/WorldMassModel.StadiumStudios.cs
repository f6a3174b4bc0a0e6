/*
 * Builds the massing for three curved buildings: a cornered shell with stepped flutes, an
 * elliptical football bowl, and a domed round arena. Each builder reads its numbered options from
 * the context and turns them into cross-sections swept around a plan. It adds the resulting lofts,
 * polylines, stage names and a note to the shared model c.M. The stadium sections are stepped
 * seating profiles placed at offsets outside a superellipse plan through SuperR. FacadeFoot pushes
 * the facade foot outward until it clears that profile, and Seats estimates capacity from the same
 * plan. StadiumSpecs declares the option lists that the builders read by position, and IsStudio
 * tells these kinds apart by enum range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitParametricFacade.Core
{
    public static partial class WorldMassModel
    {
        // ====================================================================== Trefoil shell

        private static void TrefoilShell(Ctx c)
        {
            var p = c.P;
            var s = c.S;
            double w = Opt(p, s, 0) * c.Sz / 2.0;               // outer radius
            double h = Opt(p, s, 1) * c.Hz;
            double depthF = Opt(p, s, 2) / 100.0;               // indentation depth of the corners
            // flutes is the number of steps in each vane section; the step arrays below index
            // flutes - 1, so the code relies on it being at least one.
            int flutes = (int)Math.Round(Opt(p, s, 3));
            double corneriness = Opt(p, s, 4) / 100.0;          // inner radius as a share of the outer
            double twist = Opt(p, s, 5);                        // height of the flare (m)
            double topW = Opt(p, s, 6) * c.Hz;
            double skewDeg = Opt(p, s, 7) * Math.PI / 180.0;

            int nl = Math.Max(2, CountOpt(p, s));               // corners (3..8)
            // Gives at least 16 plan sections per corner, so with 5 corners ns is never below 80,
            // whatever c.N(48) returns.
            int ns = Math.Max(c.N(48), 16 * nl);
            // innerR is the smaller of the requested inner share and 60 % of the indented outer
            // radius, but never under 2 m; for w = 50, depthF = 0.3 and corneriness = 0.4 that is
            // min(20, 21) = 20.
            double innerR = Math.Max(2.0, Math.Min(w * corneriness, w * (1 - depthF) * 0.6));
            double baseW = h * 0.32;                            // mouth of the shell
            double flareH = Math.Min(twist, h * 0.3);           // the flare, capped at 30 % of the height
            double sw = skewDeg;                                // local working skew

            // Radius of the plan at angle th, at fraction rho from the inner to the outer edge.
            Func<double, double, double> scale = (th, rho) =>
                1.0 - depthF * (0.5 - 0.5 * Math.Cos(nl * (th - sw * (1 - rho))));
            // scale is 1 where cos(nl·angle) is 1 and 1 - depthF midway between, so the outer edge
            // has nl corners. The skew term turns the inner part of the plan by up to sw radians,
            // fading to none at rho = 1. radius then blends linearly from innerR at rho = 0 to
            // w·scale at rho = 1.
            Func<double, double, double> radius = (th, rho) =>
                innerR + (w * scale(th, rho) - innerR) * rho;

            // The plan must grow outward at every angle; fold the skew back until it does.
            Func<bool> skewOk = () =>
            {
                // 0.02 is the 1/50 radial step of the scan, so limit is 30 % of the average
                // per-step growth along the most indented radius; with w = 50, depthF = 0.3 and
                // innerR = 20 it is 0.3·15·0.02 = 0.09 m.
                double limit = 0.3 * (w * (1 - depthF) - innerR) * 0.02;     // minimum radial growth per step
                // Scans 180 angles with 50 radial steps each and fails on the first step that
                // grows by less than limit, including any step that shrinks.
                for (int i = 0; i < 180; i++)
                {
                    double th = 2 * Math.PI * i / 180.0;
                    double prev = radius(th, 0);
                    for (int r = 1; r <= 50; r++)
                    {
                        double cur = radius(th, r / 50.0);
                        if (cur - prev < limit) return false;
                        prev = cur;
                    }
                }
                return true;
            };
            // When the full skew fails, a bisection over the fraction of skewDeg keeps lo at the
            // largest fraction seen to pass and hi at the smallest seen to fail. After 12 halvings
            // the gap is 1/4096. It treats the test as passing below one boundary and failing
            // above it.
            if (!skewOk())
            {
                double lo = 0, hi = 1;
                for (int i = 0; i < 12; i++)
                {
                    double mid = (lo + hi) / 2;
                    sw = skewDeg * mid;
                    if (skewOk()) lo = mid; else hi = mid;
                }
                // Uses the last passing fraction; if none passed, lo is still 0 and the plan has
                // no skew. sw is captured by the scale lambda, so every later radius call sees
                // this value.
                sw = skewDeg * lo;
            }

            // ---- The shell: a ruled surface between the corner profile at the top and the mouth.
            var shell = new OrgLoft { Mat = 0, Stage = 1, Wrap = true };
            var vaneTops = new List<List<P3>>();                // the glass boundary, twisted in plan
            for (int i = 0; i < flutes; i++) vaneTops.Add(new List<P3>());
            var corners = new List<double[]>();                 // where flutes/ribs stand

            // Turns a plan angle, radius and height into a model point, with the plan centred on
            // the origin.
            Func<double, double, double, P3> at = (th, r, z) =>
                V(Math.Cos(th) * r, Math.Sin(th) * r, z);
            // Each plan angle yields one closed section of the shell, so the loft gets ns sections
            // that wrap back to the first.
            for (int i = 0; i < ns; i++)
            {
                double th = 2 * Math.PI * i / ns;
                // sharp is 1 at a corner angle and 0 midway between corners, so the outer wall
                // stands taller at the corners.
                double sharp = 0.5 + 0.5 * Math.Cos(nl * th);
                double rTop = radius(th, 1.0);
                double rBase = radius(th, 0.62);                // where the flutes stand
                double rInner = radius(th, 0.7);
                // depth is the radial width between the outer edge and the foot of the flutes; it
                // places the curve points of the wait run.
                double depth = rTop - rBase;

                // baseZ is flareH plus the corner height (at least 0.4 m) but at most 80 % of h,
                // and topZ sits flareH below it. For h = 40, twist = 5 and topW = 6 at a corner:
                // baseZ = min(32, 11) = 11 and topZ = 6.
                double baseZ = Math.Min(h * 0.8, flareH + Math.Max(0.4, topW * sharp));
                double topZ = baseZ - flareH;

                // Radii and heights of the steps up the flute.
                var sz = new double[flutes + 1];
                var stepH = new double[flutes];
                // sz[k] runs the flute radii from the inner edge (rho 0) out to rho 0.62, the same
                // rBase where the wait run ends.
                for (int k = 0; k <= flutes; k++) sz[k] = radius(th, 0.62 * k / flutes);
                sz[0] = innerR;
                // Step heights rise from baseW towards h with exponent 0.85, so the last step
                // reaches exactly h and the others sit a little above an even split; for flutes =
                // 4 and h = 40 the first is 12.8 + 27.2·0.25^0.85 ≈ 21.2.
                for (int k = 0; k < flutes; k++) stepH[k] = baseW + (h - baseW) * Math.Pow((k + 1.0) / flutes, 0.85);

                // The glass vane: the floor out to the leading edge, the flaring part where the
                // outer wall turns out, the outer edge, and the steps back down to the inner edge.
                var inner = new List<P3>
                {
                    at(th, innerR, 0), at(th, rInner, 0)
                };
                var outline = new List<P3>
                {
                    at(th, rInner, 0), at(th, rInner + (rTop - rInner) * 0.55, topZ * 0.62),
                    at(th, rTop - depth * 0.04, topZ * 0.97), at(th, rTop, topZ)
                };
                var back = new List<P3>
                {
                    at(th, rTop, topZ), at(th, rTop, baseZ)
                };
                var wait = new List<P3>
                {
                    at(th, rTop, baseZ),                                            // outer edge
                    at(th, rTop - depth * 0.1, baseZ * 0.92 + 0.15), at(th, rBase + depth * 0.6, baseZ * 0.55 + h * 0.32),
                    at(th, rBase + depth * 0.25, h * 0.9), at(th, rBase, h)         // the flare
                };
                // stepEdge starts on top of the outermost flute, at the end point of wait. For
                // each step it adds the inner tread corner and then drops to the next lower step's
                // height at the same radius, giving flat treads and vertical risers.
                var stepEdge = new List<P3> { at(th, sz[flutes], stepH[flutes - 1]) };
                for (int k = flutes - 1; k >= 0; k--)
                {
                    stepEdge.Add(at(th, sz[k] + (k > 0 ? 0 : 0), stepH[k]));
                    if (k > 0) stepEdge.Add(at(th, sz[k], stepH[k - 1]));
                    // vaneTops[k] gathers, for each angle, a point 5 cm inside and 6 cm above the
                    // outer corner of step k, building one ring per step for the glass edges.
                    vaneTops[k].Add(at(th, sz[k + 1] - 0.05, stepH[k] + 0.06));
                }
                var floorEdge = new List<P3> { at(th, innerR, stepH[0]), at(th, innerR, 0) };

                // The runs are passed in loop order, each paired with a flag, and each run starts
                // where the previous one ends: floor out, up to the outer edge, up the back, over
                // the flare to rBase at h, down the steps, and down the inner edge to the start.
                shell.Secs.Add(Runs(inner, false, outline, true, back, false, wait, true, stepEdge, false, floorEdge, false));
                // Stores the angle, a radius 30 % of the way from rInner to rTop, and 42 % of
                // topZ; these are read later as the position and height of the base courses.
                corners.Add(new[] { th, rInner + (rTop - rInner) * 0.3, topZ * 0.42 });
            }

            c.M.Lofts.Add(shell);

            // ---- The floor of the base: the building's footprint standing on the ground.
            if (p.OBase)
            {
                // Builds one thin quad per plan angle, 0.25 m deep, standing from the ground to
                // the stored corner height.
                var baseCourses = new OrgLoft { Mat = 1, Stage = 2, Wrap = true };
                foreach (var cn in corners)
                    baseCourses.Secs.Add(Poly(new List<P3>
                    {
                        at(cn[0], cn[1] - 0.25, 0), at(cn[0], cn[1], 0),
                        at(cn[0], cn[1], cn[2]), at(cn[0], cn[1] - 0.25, cn[2])
                    }));
                c.M.Lofts.Add(baseCourses);

                // Builds one ring per inner step boundary k = 1..flutes - 1. z0 and z1 repeat the
                // stepH formula, giving step k - 1's height and step k's height.
                for (int k = 1; k < flutes; k++)
                {
                    double z0 = baseW + (h - baseW) * Math.Pow(k / (double)flutes, 0.85), z1 = baseW + (h - baseW) * Math.Pow((k + 1.0) / flutes, 0.85);
                    // Rises shorter than 0.6 m get no ring.
                    if (z1 - z0 < 0.6) continue;
                    var lift = new OrgLoft { Mat = 1, Stage = 2, Wrap = true };
                    for (int i = 0; i < ns; i++)
                    {
                        double th = 2 * Math.PI * i / ns;
                        // This equals sz[k] for this angle, so the ring sits just inside that
                        // step's riser, from 0.35 m to 0.05 m in, and stops 0.12 m below the next
                        // tread.
                        double rTop = radius(th, 0.62 * k / flutes);
                        double rs = baseW + (h - baseW) * Math.Pow(k / (double)flutes, 0.85);
                        double rb = baseW + (h - baseW) * Math.Pow((k + 1.0) / flutes, 0.85);
                        lift.Secs.Add(Poly(new List<P3>
                        {
                            at(th, rTop - 0.35, rs), at(th, rTop - 0.05, rs),
                            at(th, rTop - 0.05, rb - 0.12), at(th, rTop - 0.35, rb - 0.12)
                        }));
                    }
                    c.M.Lofts.Add(lift);
                }

                // A drum with a domed cap over the inner floor.
                var core = new List<List<P3>>();
                // Six circles: k = 0..2 form a vertical drum at 0.94·innerR rising to 0.51·baseW.
                // k = 3..5 sit at 0.85·baseW plus a quarter sine of up to 0.25·innerR, while the
                // radius shrinks by cos 30°, then cos 60°, then to 0.1·innerR.
                for (int k = 0; k <= 5; k++)
                {
                    double u = k / 5.0;
                    double cr = k == 5 ? innerR * 0.1 : innerR * 0.94 * (k >= 3 ? Math.Cos((k - 2) / 3.0 * Math.PI / 2.0) : 1.0);
                    double cz = baseW * 0.85 * (k <= 2 ? u * 1.5 : 1.0) + (k > 2 ? innerR * 0.25 * Math.Sin((k - 2) / 3.0 * Math.PI / 2.0) : 0.0);
                    // Radii below 0.3 m are raised to 0.3.
                    core.Add(Circle(0, 0, cz, Math.Max(0.3, cr), 36));
                }
                c.M.Lofts.Add(RingLoft(core, 1, 2));
            }

            // ---- The glass edges: a closed line along the top of each step.
            if (p.OSkin)
                foreach (var st in vaneTops)
                {
                    // Appending the first point closes each step's ring; this needs at least one
                    // point in the list.
                    var c2 = new List<P3>(st); c2.Add(st[0]);
                    Polyline(c.M, c2, V(0, 0, -50));
                }

            c.M.StageNames = new[] { "SITE", "THE SHELL", "GLASS" };
        }

        // ====================================================================== Stadium studios

        private static void StadiumSpecs(Action<OrgSpec> add)
        {
            // A football bowl: an elliptical pitch, two tiers of seating bowl around it, a
            // concourse between them, a roof ring cantilevering over the stands.
            add(new OrgSpec
            {
                Kind = WorldOrganic.StadiumBowl,
                Name = "Stadium · Football bowl with a roof ring",
                Width = 230, Depth = 190, Height = 48,
                About = "A bowl of two tiers of seating around the pitch, a concourse between them, a leaning facade and a roof ring cantilevered over the stands. The note gives the seats.",
                Opt = new[]
                {
                    O("Pitch length (m)", 60, 140, 105, 0, 1), O("Pitch width (m)", 40, 100, 68, 0, 1),
                    O("Lower tier rows", 8, 50, 26, 0, 1), O("Upper tier rows (0 = one tier)", 0, 50, 22, 0, 1),
                    O("Rake of the upper tier (°)", 25, 40, 34, 0, 1), O("Roof cantilever (m, 0 = no roof)", 0, 60, 36, 0, 1),
                    O("Facade lean (°)", -15, 30, 12, 0, 1), O("Bowl roundness (%)", 0, 100, 70, 0, 5),
                },
                Count = O("Roof ribs", 16, 120, 64, 0, 4),
                BaseLabel = "The pitch", SkinLabel = "Roof ribs and the ring",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - Galvanised Steel",
                BaseMaterial = "Pelvatra - Grass", MemberW = 0.5, MemberD = 0.8, Grid = 2,
            });
            // Each Opt list is read by position in its builder, for example here 0 floor, 1 rows,
            // 2 rake, 3 facade height, 4 dome rise, 5 oculus, 6 lean and 7 roundness. Reordering
            // an entry changes which value StadiumBowl or StadiumArena reads.
            add(new OrgSpec
            {
                Kind = WorldOrganic.StadiumArena,
                Name = "Stadium · Round arena under a dome",
                Width = 150, Depth = 130, Height = 44,
                About = "An indoor arena: one bowl of seating around the floor, a drum facade, and a thin dome with an oculus spanning it. The note gives the seats.",
                Opt = new[]
                {
                    O("Arena floor (m)", 30, 100, 60, 0, 1), O("Rows of seats", 10, 60, 32, 0, 1), O("Rake (°)", 20, 38, 30, 0, 1),
                    O("Facade above the top row (m)", 0, 20, 7, 0, 0.5), O("Dome rise (m, 0 = open)", 0, 40, 16, 0, 1),
                    O("Oculus (%)", 0, 60, 18, 0, 1), O("Facade lean (°)", -20, 25, -6, 0, 1), O("Round ↔ oval (%)", 60, 100, 86, 0, 1),
                },
                Count = O("Dome ribs", 12, 96, 40, 0, 4),
                BaseLabel = "The arena floor", SkinLabel = "Dome ribs",
                Material = "Pelvatra - Champagne Aluminium", SkinMaterial = "Pelvatra - Charcoal Metal",
                BaseMaterial = "Pelvatra - Grey Granite", MemberW = 0.4, MemberD = 0.6, Grid = 1,
            });
        }

        // --------------------------------------------------------------- helpers

        // The "longer" axes of the superellipse: a = semi-axis along x, b = semi-axis along y.
        private static double SuperR(double t, double a, double b, double e)
        {
            // A zero or negative semi-axis is replaced by 1e-6, so the division never divides by
            // zero.
            double ca = Math.Abs(Math.Cos(t)) / Math.Max(1e-6, a);
            double sb = Math.Abs(Math.Sin(t)) / Math.Max(1e-6, b);
            // Gives the radius of |x/a|^e + |y/b|^e = 1 along angle t: e = 2 is an ellipse, and a
            // larger e squares it off. At t = 0 it returns a; at 45° with a = b = 1 it gives 1 for
            // e = 2 and about 1.30 for e = 8.
            return 1.0 / Math.Pow(Math.Pow(ca, e) + Math.Pow(sb, e), 1.0 / e);
        }

        /// <summary>
        /// Estimates seats by walking each row's centreline. Row r sits (r + 0.5)·tread beyond d0,
        /// its length is summed over 72 chords, and every 0.5 m counts as one seat. Zero rows
        /// return 0.
        /// </summary>
        private static double Seats(double a, double b, double e, double d0, double tread, int rows)
        {
            double total = 0;
            for (int r = 0; r < rows; r++)
            {
                double off = d0 + (r + 0.5) * tread;
                double len = 0;
                P3 prev = V(0, 0, 0);
                for (int i = 0; i <= 72; i++)
                {
                    double t = 2 * Math.PI * i / 72.0;
                    // Offsetting both semi-axes keeps the same exponent, so rows further back
                    // follow a scaled-out superellipse rather than a true parallel curve.
                    double rr = SuperR(t, a + off, b + off, e);
                    var p = V(rr * Math.Cos(t), rr * Math.Sin(t), 0);
                    if (i > 0) len += (p - prev).Len;
                    prev = p;
                }
                total += len / 0.5;                      // a seat every 0.5 m
            }
            return total;
        }

        // The facade outline, in section: (foot in front of the eave for each profile point).
        private static double FacadeFoot(double want, double dTop, double hf, List<double[]> outline,
            double htop, double margin, double backMargin)
        {
            // The facade is a straight line from foot q at z = 0 to dTop at z = hf, so at height z
            // it lies at q·(1 - z/hf) + dTop·z/hf. Requiring that to reach ax[0] + m gives the
            // bound computed below, and q starts at 2.0.
            double q = 2.0;
            foreach (var ax in outline)
            {
                double dH = 1 - ax[1] / hf;
                if (dH < 1e-3) continue;                 // the roof carries its own ring of feet
                // Points at or above htop use backMargin; the others use margin.
                double m = ax[1] >= htop - 1e-6 ? backMargin : margin;
                // Example: hf = 20, dTop = 30, point (25, 10) and m = 1 give dH = 0.5 and q ≥ (26
                // - 15)/0.5 = 22; at z = 10 the line then lies at 26.
                q = Math.Max(q, (ax[0] + m - dTop * ax[1] / hf) / dH);
            }
            // The result is never inward of want.
            return Math.Max(want, q);
        }

        private static void StadiumBowl(Ctx c)
        {
            var p = c.P;
            var s = c.S;
            double sz = c.Sz, hz = c.Hz;

            // Plan lengths scale by sz and heights by hz throughout.
            double pitchL = Opt(p, s, 0) * sz, pitchW = Opt(p, s, 1) * sz;
            int rowsL = (int)Math.Round(Opt(p, s, 2));
            int rowsU = (int)Math.Round(Opt(p, s, 3));
            double rake = Opt(p, s, 4) * Math.PI / 180.0;
            double overhang = Opt(p, s, 5) * sz;
            double lean = Opt(p, s, 6) * Math.PI / 180.0;
            double round = Opt(p, s, 7) / 100.0;            // 0 = square bowl, 1 = ellipse
            // The size of the bowl is the pitch and its run-off.
            double ax = pitchL / 2.0 + 8 * sz, bx = pitchW / 2.0 + 8 * sz;
            // round = 1 gives e = 2, an ellipse; round = 0 gives e = 8, near a rounded rectangle;
            // the default 70 % gives 3.8.
            double e = 2.0 + 6.0 * (1 - round);               // exponent of the superellipse

            double step = 0.8 * sz, df = step * Math.Tan(0.4537856055185257) * hz;   // seat row: 0.8 m, 26°
            // The upper tier rises per row by the chosen rake, while the lower tier uses the fixed
            // angle in df.
            double dr = step * Math.Tan(rake) * hz;
            double eaveH = 1.2 * hz;
            // lowL is the lower tier's depth in plan and lowH the height of its back row; for 26
            // rows at sz = 1, lowL = 20.8 m.
            double lowL = rowsL * step, lowH = eaveH + rowsL * df;
            // With an upper tier, a 5 m concourse separates the tiers in plan, and the upper tier
            // starts 3.5 m above the lower tier's back row.
            double upShift = rowsU > 0 ? 5.0 * sz : 0;
            double upDrop = rowsU > 0 ? 3.5 * hz : 0;
            double upL = rowsU * step;
            double upRise = rowsU * dr;
            // With the defaults at sz = 1: topE = 20.8 + 5 + 17.6 + 2 = 45.4 m beyond the pitch
            // edge.
            double topE = lowL + upShift + upL + 2.0 * sz;     // the eave of the facade
            double ceil = lowH + upDrop + upRise;
            double pitch = 2.5 * hz;
            double top = ceil + pitch;
            // footE moves out by the roof pitch times tan(lean), and only for a positive lean.
            double footE = topE + 0.6 * sz + pitch * Math.Max(0, Math.Tan(lean));

            // The stepped section of the stands, from the pitch edge up to the eave.
            int tmpN = Math.Max(3, Math.Min(12, rowsL));
            // The drawn section uses 3 to 12 steps per tier whatever the row count, so with 26
            // rows each drawn step stands for about 2.2 rows.
            int tmpU = rowsU > 0 ? Math.Max(3, Math.Min(12, rowsU)) : 0;
            var profile = new List<double[]> { new[] { 0.0, eaveH } };
            {
                var lower = new List<double[]>();
                // Each drawn step adds two points at the same plan offset, one at the lower and
                // one at the upper height, giving risers and treads.
                for (int i = 1; i <= tmpN; i++) { double dd = lowL * i / tmpN; lower.Add(new[] { dd, eaveH + (lowH - eaveH) * (i - 1) / tmpN }); lower.Add(new[] { dd, eaveH + (lowH - eaveH) * i / tmpN }); }
                if (tmpU > 0)
                {
                    double mid = lowH + upDrop;
                    // The concourse is a flat run at lowH out to the upper tier's start, followed
                    // by a riser up by upDrop.
                    lower.Add(new[] { lowL + upShift, lowH }); lower.Add(new[] { lowL + upShift, mid });
                    for (int i = 1; i <= tmpU; i++) { double dd = lowL + upShift + upL * i / tmpU; lower.Add(new[] { dd, mid + (ceil - mid) * (i - 1) / tmpU }); lower.Add(new[] { dd, mid + (ceil - mid) * i / tmpU }); }
                }
                // The final point is the eave; the facade run drops it and back rebuilds it.
                lower.Add(new[] { topE, ceil });
                profile.AddRange(lower);
            }
            // Starts from footE pulled in by top·tan(lean). FacadeFoot then moves it out until the
            // line to footE clears every profile point by 1 m, or by 0.3 m at the ceiling height.
            var skirtH = FacadeFoot(footE - top * Math.Tan(lean), footE, top, profile, ceil, 1.0 * sz, 0.3 * sz);

            // Uses at least 48 plan sections; the roof ring reuses the same count.
            int plan = Math.Max(c.N(64), 48);
            var facade = new OrgLoft { Mat = 0, Stage = 1, Wrap = true };
            for (int i = 0; i < plan; i++)
            {
                double th = 2 * Math.PI * i / plan;
                double ct = Math.Cos(th), st = Math.Sin(th);
                // at places a profile point d metres out from the pitch edge by growing both
                // semi-axes, so every section follows the same superellipse family.
                Func<double, double, P3> at = (d, z) => { double rr = SuperR(th, ax + d, bx + d, e); return V(rr * ct, rr * st, z); };
                var bottom = new List<P3> { at(0, 0), at(0, eaveH) };
                var facadeRun = new List<P3>();
                {
                    foreach (var pp in profile.Take(profile.Count - 1)) facadeRun.Add(at(pp[0], pp[1]));
                }
                // back climbs from the last drawn step to the eave at ceil, rises to top, then
                // runs out to footE.
                var back = new List<P3> { facadeRun[facadeRun.Count - 1], at(topE, ceil), at(topE, top), at(footE, top) };
                var skirt = new List<P3>();
                for (int k = 0; k <= 6; k++)
                {
                    double u2 = k / 6.0;
                    double z = top * (1 - u2);
                    // The skirt descends from footE at top to skirtH at the ground, bowed outward
                    // by up to 1.2 m at mid-height by the sine term.
                    double d = footE + (skirtH - footE) * u2 + Math.Sin(Math.PI * u2) * 1.2 * sz;
                    skirt.Add(at(d, z));
                }
                var endLn = new List<P3> { at(skirtH, 0), at(0, 0) };
                // Each section is a closed loop: up the pitch edge, up the stands, over the eave,
                // down the skirt, and back along the ground.
                facade.Secs.Add(Runs(bottom, false, facadeRun, false, back, false, skirt, true, endLn, false));
            }
            c.M.Lofts.Add(facade);

            // ---- The roof ring
            if (overhang > 1.0)
            {
                // ro is the ring's inner edge, overhang inside the eave but never more than 70 %
                // of the smaller semi-axis inside the pitch edge; with the defaults at sz = 1 it
                // is 45.4 - 36 = 9.4 m.
                double ro = Math.Max(-Math.Min(ax, bx) * 0.7, topE - overhang);
                double ringD = 2.2 * hz, ringW = 0.5 * hz;
                double eaveZ = top + 1.0 * hz;
                // The inner edge rises by 6 % of the ring's span; for the default 36 m span that
                // is 2.16 m.
                double endZ = eaveZ + (topE - ro) * 0.06;
                var ring = new OrgLoft { Mat = 1, Stage = 2, Wrap = true, Roof = true };
                var ringOut = new List<P3>();
                for (int i = 0; i < plan; i++)
                {
                    double th = 2 * Math.PI * i / plan;
                    double ct = Math.Cos(th), st = Math.Sin(th);
                    Func<double, double, P3> atR = (d, z) => { double rr = SuperR(th, ax + d, bx + d, e); return V(rr * ct, rr * st, z); };
                    // One quad per plan angle, from the outer face at footE + 0.8 m and ringD
                    // deep, tapering to ringW at the inner edge.
                    ring.Secs.Add(Poly(new List<P3>
                    {
                        atR(footE + 0.8 * sz, eaveZ - ringD), atR(footE + 0.8 * sz, eaveZ), atR(ro, endZ), atR(ro, endZ - ringW)
                    }));
                    // Takes the midpoint of the inner edge's thickness for the inner ring line.
                    ringOut.Add(atR(ro, endZ - ringW / 2));
                }
                c.M.Lofts.Add(ring);
                if (p.OSkin)
                {
                    var rz = V(0, 0, 1);
                    {
                        // Draws at least eight roof ribs, each 0.3 m above the ring and running
                        // from its outer edge to its inner edge.
                        var g = Math.Max(8, CountOpt(p, s));
                        for (int i = 0; i < g; i++)
                        {
                            double th = 2 * Math.PI * i / g;
                            double ct = Math.Cos(th), st = Math.Sin(th);
                            Func<double, double, P3> atR = (d, z) => { double rr = SuperR(th, ax + d, bx + d, e); return V(rr * ct, rr * st, z); };
                            P3 inner = atR(footE + 0.8 * sz, eaveZ + 0.3), outer = atR(ro, endZ + 0.3);
                            Seg(c.M, inner, outer, rz);
                        }
                    }
                    var c3 = new List<P3>(ringOut); c3.Add(ringOut[0]);
                    Polyline(c.M, c3, V(0, 0, endZ - 20));
                }
            }

            // ---- The pitch
            if (p.OBase)
            {
                var surface = new List<Pt2>();
                for (int k = 0; k < 72; k++)
                {
                    double th = 2 * Math.PI * k / 72.0;
                    // Uses 72 points on the superellipse 0.3 m inside the pitch edge, extruded
                    // into a slab 0.15 thick.
                    double rr = SuperR(th, ax - 0.3 * sz, bx - 0.3 * sz, e);
                    surface.Add(new Pt2(rr * Math.Cos(th), rr * Math.Sin(th)));
                }
                c.M.Lofts.Add(Prism(surface, 0, 0.15, 2, 3));
            }

            // Lower-tier rows start at the pitch edge; upper-tier rows start lowL + upShift out.
            double seatsLow = Seats(ax, bx, e, 0, step, rowsL)
                + (rowsU > 0 ? Seats(ax, bx, e, (lowL + upShift), step, rowsU) : 0);
            // Rounds to the nearest 500 seats, with Math.Round taking exact halves to even; 43,260
            // seats gives 86.52 → 87 → 43,500.
            c.M.Note = "About " + (Math.Round(seatsLow / 500) * 500).ToString("#,0")
                + " seats (" + rowsL + (rowsU > 0 ? " + " + rowsU : "") + " rows, a seat every 0.5 m).";
            c.M.StageNames = new[] { "SITE", "THE BOWL", "THE ROOF RING", "THE PITCH" };
        }

        // =====================================================================
        // A round arena: one bowl of seats round the floor, a drum facade, and a thin dome with an
        // oculus spanning it.
        // =====================================================================
        private static void StadiumArena(Ctx c)
        {
            var p = c.P;
            var s = c.S;
            double sz = c.Sz, hz = c.Hz;

            double floorD = Opt(p, s, 0) * sz;
            int rows = (int)Math.Round(Opt(p, s, 1));
            double rake = Opt(p, s, 2) * Math.PI / 180.0;
            double drumUp = Opt(p, s, 3) * hz;
            double domeRise = Opt(p, s, 4) * hz;
            double oculus = Opt(p, s, 5) / 100.0;
            double lean = Opt(p, s, 6) * Math.PI / 180.0;
            double round = Opt(p, s, 7) / 100.0;
            // With the default 60 m floor at sz = 1 and round = 0.86, ax = 33 m and bx ≈ 28.4 m; e
            // stays 2, an ellipse.
            double ax = floorD / 2.0 + 3 * sz, bx = ax * round;      // round ↔ slightly oval
            double e = 2.0;

            // Unlike the bowl, the single tier here rises by the chosen rake.
            double step = 0.8 * sz, df = step * Math.Tan(rake) * hz;
            double eaveH = 1.1 * hz;
            double lowL = rows * step, lowH = eaveH + rows * df;
            // The drum rises at least 1.5 m above the last row, or higher if drumUp asks for it.
            double topE = lowL + 2.5 * sz, ceil = Math.Max(lowH + 1.5 * hz, lowH + drumUp);
            // Lean shifts the foot by the drum height above the last row, not by the full height.
            double footE = topE + 0.6 * sz + (ceil - lowH) * Math.Max(0, Math.Tan(lean));
            int tmpN = Math.Max(3, Math.Min(14, rows));
            var profile = new List<double[]> { new[] { 0.0, eaveH } };
            {
                var lower = new List<double[]>();
                for (int i = 1; i <= tmpN; i++) { double dd = lowL * i / tmpN; lower.Add(new[] { dd, eaveH + (lowH - eaveH) * (i - 1) / tmpN }); lower.Add(new[] { dd, eaveH + (lowH - eaveH) * i / tmpN }); }
                // The section ends on a flat run at lowH out to topE, which the facade run drops
                // and back rebuilds.
                lower.Add(new[] { topE, lowH });
                profile.AddRange(lower);
            }
            // Uses the same clearance rule as the bowl, with the line running up to ceil and the
            // back margin applied to points at lowH and above.
            var skirtH = FacadeFoot(footE - ceil * Math.Tan(lean), footE, ceil, profile, lowH, 1.0 * sz, 0.3 * sz);

            int plan = Math.Max(c.N(64), 48);
            var facade = new OrgLoft { Mat = 0, Stage = 1, Wrap = true };
            for (int i = 0; i < plan; i++)
            {
                double th = 2 * Math.PI * i / plan;
                double ct = Math.Cos(th), st = Math.Sin(th);
                Func<double, double, P3> at = (d, z) => { double rr = SuperR(th, ax + d, bx + d, e); return V(rr * ct, rr * st, z); };
                var bottom = new List<P3> { at(0, 0), at(0, eaveH) };
                var facadeRun = new List<P3>();
                foreach (var pp in profile.Take(profile.Count - 1)) facadeRun.Add(at(pp[0], pp[1]));
                var back = new List<P3> { facadeRun[facadeRun.Count - 1], at(topE, lowH), at(topE, ceil), at(footE, ceil) };
                var skirt = new List<P3>();
                for (int k = 0; k <= 6; k++)
                {
                    double u2 = k / 6.0;
                    var z = ceil * (1 - u2);
                    // The bulge here is 0.6 m, half the bowl's.
                    var d = footE + (skirtH - footE) * u2 + Math.Sin(Math.PI * u2) * 0.6 * sz;
                    skirt.Add(at(d, z));
                }
                facade.Secs.Add(Runs(bottom, false, facadeRun, false, back, false, skirt, true, new List<P3> { at(skirtH, 0), at(0, 0) }, false));
            }
            c.M.Lofts.Add(facade);
            // ---- A thin dome with an oculus
            if (domeRise > 0.5)
            {
                // topScale is the share of the base plan left at the crown; its 1.5 % floor keeps
                // the top ring from collapsing to a point when oculus is 0.
                double topScale = Math.Max(0.015, oculus);
                // The dome springs from the facade's outer edge, footE beyond the floor edge.
                double ax2 = ax + footE, bx2 = bx + footE;
                double bandD = Math.Max(0.4, 0.9 * hz);               // how thick the dome reads
                int domeN = 8;
                var dome = new OrgLoft { Mat = 1, Stage = 2, Wrap = true, Roof = true };
                var domeA = new List<List<P3>>();
                for (int i = 0; i < plan; i++)
                {
                    double th = 2 * Math.PI * i / plan;
                    double ct = Math.Cos(th), st = Math.Sin(th);
                    Func<double, double, P3> atD = (f, z) => { double rr = SuperR(th, ax2 * f, bx2 * f, e); return V(rr * ct, rr * st, z); };
                    var secA = new List<P3>();
                    var secB = new List<P3>();
                    for (int k = 0; k <= domeN; k++)
                    {
                        double u2 = (double)k / domeN;
                        // f shrinks linearly from 1 to topScale while z follows a quarter sine, so
                        // the dome rises steeply at the spring and flattens toward the oculus.
                        double f = 1 + (topScale - 1) * u2;
                        double z = ceil + domeRise * Math.Sin(Math.PI / 2 * u2);
                        secA.Add(atD(f, z));
                        // secB is the same curve lowered by bandD, and Band receives both curves.
                        secB.Add(atD(f, z - bandD));
                    }
                    dome.Secs.Add(Band(secA, secB));
                    domeA.Add(secA);
                }
                c.M.Lofts.Add(dome);
                if (p.OSkin)
                {
                    // Draws at least eight rib lines, each following the dome's upper curve 0.15 m
                    // above it at its own angle.
                    var g = Math.Max(8, CountOpt(p, s));
                    for (int i = 0; i < g; i++)
                    {
                        double th = 2 * Math.PI * i / g;
                        double ct = Math.Cos(th), st = Math.Sin(th);
                        var out2 = new List<P3>();
                        for (int k2 = 0; k2 <= domeN; k2++)
                        {
                            double u2 = (double)k2 / domeN;
                            double f = 1 + (topScale - 1) * u2;
                            double z = ceil + domeRise * Math.Sin(Math.PI / 2 * u2) + 0.15;
                            double rr = SuperR(th, ax2 * f, bx2 * f, e);
                            out2.Add(V(rr * ct, rr * st, z));
                        }
                        Polyline(c.M, out2, V(0, 0, -50));
                    }
                }
            }

            // ---- The floor
            if (p.OBase)
            {
                var floor2 = new List<Pt2>();
                for (int k = 0; k < 72; k++)
                {
                    double th = 2 * Math.PI * k / 72.0;
                    double rr = SuperR(th, ax - 0.3 * sz, bx - 0.3 * sz, e);
                    floor2.Add(new Pt2(rr * Math.Cos(th), rr * Math.Sin(th)));
                }
                // Extrudes a floor slab 0.12 thick, inset 0.3 m from the floor edge.
                c.M.Lofts.Add(Prism(floor2, 0, 0.12, 2, 3));
            }

            double seats = Seats(ax, bx, e, 0, step, rows);
            // Rounds to the nearest 100 seats.
            c.M.Note = "About " + (Math.Round(seats / 100) * 100).ToString("#,0") + " seats (" + rows + " rows, a seat every 0.5 m).";
            c.M.StageNames = new[] { "SITE", "THE BOWL", "THE DOME", "THE FLOOR" };
        }

        /// <summary>
        /// Counts every enum value between TrefoilShell and StadiumArena inclusive, so the result
        /// depends on the enum's declared order.
        /// </summary>
        public static bool IsStudio(WorldOrganic k) { return k >= WorldOrganic.TrefoilShell && k <= WorldOrganic.StadiumArena; }
    }
}
