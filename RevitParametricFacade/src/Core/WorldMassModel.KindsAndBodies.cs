/*
 * Generates organic building masses. RibTunnel spaces arched ribs along a curved spine, can link
 * neighbouring ribs with members, can add a base loft, and adds all of these to the context's
 * mass. The kind arrays list which forms belong to each group. Helper bodies turn their parameters
 * into point rings or sections that generators loft: FlowBody is a swept body, RidgeField a height
 * field over a ridge line, and StudioBody a tapering super-ellipse tower. Ctx carries the
 * parameters, the scale factors, the detail level and the output mass to each generator.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// World-masterpieces library.
    /// </summary>
    public static partial class WorldMassModel
    {
        /// <summary>
        /// Reads options by index and scales them: Sz for plan sizes, Hz for heights. It places one
        /// arched rib at each of ribCount+1 stations along a TunnelSpine, then optionally adds
        /// linking members and a base loft, all in c.M.
        /// </summary>
        private static void RibTunnel(Ctx c)
        {
            MassFormParameters p = c.P;
            OrgSpec s = c.S;
            double Sz = c.Sz, Hz = c.Hz;
            double W = Opt(p, s, 0) * Sz;
            double B = Opt(p, s, 1) * Sz;
            double H = Opt(p, s, 2) * Hz;
            // Rib pitch is never below 0.4, which bounds ribCount for any span.
            double RibW = Math.Max(0.4, Opt(p, s, 3) * Sz);
            double Bend = Opt(p, s, 4), Twist = Opt(p, s, 5);
            // Wave and WEnd arrive as percentages and become fractions here.
            double Wave = Opt(p, s, 6) / 100.0;
            double WEnd = Opt(p, s, 7) / 100.0;
            double Rise = CountOpt(p, s) * Hz;
            // Example: W=31 and RibW=2 give floor(15.5)=15 ribs. A very wide pitch still yields 2.
            int ribCount = Math.Max(2, (int)Math.Floor(W / RibW));
            TunnelSpine sp = TunnelSpine.Of(W, Bend, Twist, Math.Max(60, ribCount));
            // The web thickness is 22% of the pitch, clamped to 0.18..0.6. For example, RibW=2
            // gives 0.44.
            double webTh = Math.Max(0.18, Math.Min(0.6, RibW * 0.22));
            // Rib depth is the smaller of 12% of height and 6% of width, but never under 0.5.
            double webD = Math.Max(0.5, Math.Min(H * 0.12, B * 0.06));
            // Half-width runs linearly from B/2 at station 0 to B/2*WEnd at station 1. For
            // example, B=20 and WEnd=0.6 give 10 down to 6.
            Func<double, double> bs = sv => B / 2.0 * (1 + (WEnd - 1) * sv);
            // Height carries a sine wave of amplitude 0.35*Wave*H plus a linear rise of Rise over
            // the length. It is floored at 2.5 so that no arch collapses.
            Func<double, double> hs = sv => Math.Max(2.5,
                H * (1 + Wave * 0.35 * Math.Sin(2 * Math.PI * sv * 1.2 + 0.4)) + Rise * sv);
            int N = Math.Max(18, c.N(28));
            // Profile point at angle phi (0..π) in a local plane. X is left at zero because only Y
            // (lateral) and Z (height) are used when the point is placed on the spine.
            Func<double, double, double, P3> upper = delegate(double phi, double a, double hh)
            { return new P3(0, -a * SPow(Math.Cos(phi), 0.8), hh * SPow(Math.Sin(phi), 0.8)); };
            List<double> st = new List<double>();
            // Stations are normalised spine parameters that centre the block of ribs. Example:
            // W=31, RibW=2, 15 ribs gives a start of (31-30)/2/31≈0.016, a step of 2/31≈0.0645 and
            // an end near 0.984.
            for (int i = 0; i <= ribCount; i++) st.Add((W - ribCount * RibW) / 2.0 / W + i * RibW / W);
            // One rib per station: the arch profile with an offset inner edge, lofted across the web thickness.
            foreach (double st0 in st)
            {
                P3 OK; double tx, ty, nX, nY;
                // The spine gives the station origin OK, the lateral direction (tx,ty) that scales
                // the profile's Y, and the direction (nX,nY) along which the web thickness is
                // laid.
                sp.At(st0, out OK, out tx, out ty, out nX, out nY);
                double A = bs(st0), Hp = hs(st0);
                List<P3> up = new List<P3>(N + 1);
                List<P3> lo = new List<P3>(N + 1);
                for (int ii = 0; ii <= N; ii++)
                {
                    double phi = Math.PI * ii / N;
                    P3 u = upper(phi, A, Hp);
                    // Half-step for a central difference of the profile. Both probes are clamped
                    // to 0..π, so the difference stays one-sided at the springings.
                    double sgn = 0.0001;
                    P3 a2 = upper(Math.Min(Math.PI, phi + sgn), A, Hp);
                    P3 b2 = upper(Math.Max(0, phi - sgn), A, Hp);
                    double ddY = a2.Y - b2.Y, ddZ = a2.Z - b2.Z;
                    double ln = Math.Sqrt(ddY * ddY + ddZ * ddZ);
                    // Rotating the tangent (ddY,ddZ) gives the profile normal. A zero-length
                    // tangent falls back to straight down.
                    double oy = ln > 1e-12 ? ddZ / ln : 0;
                    double oz = ln > 1e-12 ? -ddY / ln : -1;
                    // Flips the normal so it faces the point at mid-height on the arch axis, which
                    // keeps the inner edge inside the arch on both legs.
                    if (oy * -u.Y + oz * (-u.Z + Hp * 0.5) < 0) { oy = -oy; oz = -oz; }
                    // Depth is 1.5*webD at the springings (|cos|=1) and webD at the crown.
                    double awayD = webD * (1 + 0.5 * Math.Abs(Math.Cos(phi)));
                    up.Add(u);
                    // The inner edge is clamped at Z=0 so that offset points near the feet never
                    // dip below ground.
                    lo.Add(new P3(0, u.Y + oy * awayD, Math.Max(0, u.Z + oz * awayD)));
                }
                List<P3> outer = new List<P3>(up);
                // The outline is the outer arch forward plus the inner edge backward, giving one
                // closed loop of 2N+2 points.
                for (int ii = N; ii >= 0; ii--) outer.Add(lo[ii]);
                List<P3> gx = new List<P3>(outer.Count), ix = new List<P3>(outer.Count);
                foreach (P3 pph in outer)
                {
                    double lat = pph.Y;
                    // Each profile point goes to origin + lateral*Y. The two copies are shifted
                    // -webTh/2 (gx) and +webTh/2 (ix) along n, giving the rib's two faces.
                    gx.Add(V(OK.X + tx * lat - nX * webTh / 2.0, OK.Y + ty * lat - nY * webTh / 2.0, pph.Z));
                    ix.Add(V(OK.X + tx * lat + nX * webTh / 2.0, OK.Y + ty * lat + nY * webTh / 2.0, pph.Z));
                }
                OrgLoft hull = new OrgLoft { Mat = 0, Stage = 1 };
                // Lofting the two equal-count sections gives a solid slab of thickness webTh.
                hull.Secs.Add(Poly(gx)); hull.Secs.Add(Poly(ix));
                c.M.Lofts.Add(hull);
            }
            // Members linking adjacent ribs along the curving surface.
            if (p.OSkin)
            {
                // Arch positions per bay are H/2.5 clamped to 3..9. For example, H=15 gives 6, so
                // members sit at a=1..5 and the springings are skipped.
                int diag = Math.Max(3, Math.Min(9, (int)(H / 2.5)));
                for (int a = 1; a < diag; a++)
                {
                    double phi = Math.PI * a / diag;
                    for (int b = 0; b + 1 < st.Count; b++)
                    {
                        P3 A0, B0; double tx0, ty0, nx0, ny0, tx1, ty1, nx1, ny1;
                        sp.At(st[b], out A0, out tx0, out ty0, out nx0, out ny0);
                        sp.At(st[b + 1], out B0, out tx1, out ty1, out nx1, out ny1);
                        // Samples the arch shrunk by webD/2 in width and height, so member ends
                        // lie inside the rib's outer surface.
                        P3 e1 = upper(phi, bs(st[b]) - webD * 0.5, hs(st[b]) - webD * 0.5);
                        P3 e2 = upper(phi, bs(st[b + 1]) - webD * 0.5, hs(st[b + 1]) - webD * 0.5);
                        // f1 is on the +n face of the earlier rib, the same side as ix. f2 is on
                        // the -n face of the later rib, the same side as gx.
                        P3 f1 = V(A0.X + tx0 * e1.Y + nx0 * webTh / 2.0, A0.Y + ty0 * e1.Y + ny0 * webTh / 2.0, e1.Z);
                        P3 f2 = V(B0.X + tx1 * e2.Y - nx1 * webTh / 2.0, B0.Y + ty1 * e2.Y - ny1 * webTh / 2.0, e2.Z);
                        c.M.Members.Add(new Seg3(f1, f2, V(0, 0, 1)));
                    }
                }
            }
            // Base loft under the ribs, following the spine from the first to the last station.
            if (p.OBase)
            {
                OrgLoft baseCap = new OrgLoft { Mat = 1, Stage = 2 };
                // Base sections number twice the rib count, clamped to 24..140, which keeps the
                // loft smooth between ribs.
                int seg = Math.Max(24, Math.Min(140, ribCount * 2));
                int bn = Math.Max(12, c.N(18));
                for (int i = 0; i <= seg; i++)
                {
                    // The base only spans from the first to the last station, not the whole spine.
                    double sv = st[0] + (st[st.Count - 1] - st[0]) * i / seg;
                    P3 OK; double tx, ty, nx, ny;
                    sp.At(sv, out OK, out tx, out ty, out nx, out ny);
                    // Insetting by 0.75*webD tucks the base shell under the ribs' outer surface.
                    double A = bs(sv) - webD * 0.75, Hp = hs(sv) - webD * 0.75;
                    List<P3> pts = new List<P3>(bn + 1);
                    for (int j = 0; j <= bn; j++)
                    {
                        double phi = Math.PI * j / bn;
                        P3 lp = upper(phi, A, Hp);
                        // The two end points are forced to Z=0, and interior points stay at least
                        // 0.02 up, so every section meets the ground at both edges.
                        pts.Add(V(OK.X + tx * lp.Y, OK.Y + ty * lp.Y, j == 0 || j == bn ? 0 : Math.Max(0.02, lp.Z)));
                    }
                    baseCap.Secs.Add(Poly(pts));
                }
                c.M.Lofts.Add(baseCap);
            }
            // The Stage values set above (1 for ribs, 2 for the base) line up with the second and
            // third names here.
            c.M.StageNames = new[] { "SITE", "RIBS", "GLASS BODY" };
        }

        public partial class TunnelSpine { public double Len; }

        // ---------------- creative iconic forms -----------------------------------------------
        /// <summary>Residential silhouettes: recognizable American homes and European villas/palaces.</summary>
        public static readonly WorldOrganic[] HouseKinds =
        {
            WorldOrganic.HouseColonial, WorldOrganic.HouseCraftsman, WorldOrganic.HouseCapeCod,
            WorldOrganic.HouseRanch, WorldOrganic.HouseFarmhouse, WorldOrganic.HouseVictorian,
            WorldOrganic.HouseSplitLevel, WorldOrganic.HouseSuburban,
            WorldOrganic.VillaModern, WorldOrganic.VillaCantilever, WorldOrganic.VillaMediterranean,
            WorldOrganic.VillaCourtyard, WorldOrganic.VillaGlassPavilion, WorldOrganic.VillaHillside,
            WorldOrganic.VillaTropical, WorldOrganic.VillaDesert,
            WorldOrganic.PalaceClassical, WorldOrganic.PalaceChateau, WorldOrganic.PalaceBaroqueDome,
            WorldOrganic.PalaceArab, WorldOrganic.PalaceMughal, WorldOrganic.PalaceGulfModern
        };

        /// <summary>
        /// Every entry also appears in Kinds.
        /// </summary>
        public static readonly WorldOrganic[] IconKinds =
        {
            WorldOrganic.OperaRidges, WorldOrganic.FigureEightBlock, WorldOrganic.InvertedZiggurat,
            WorldOrganic.CutCourtyardBox, WorldOrganic.TerracedCampus
        };

        /// <summary>
        /// Full list. IconKinds and StudioKinds are subsets, and the house, villa and palace
        /// entries are spelled out again rather than taken from HouseKinds, so a new house kind
        /// must be added to both arrays.
        /// </summary>
        public static readonly WorldOrganic[] Kinds =
        {
            WorldOrganic.RibTunnel, WorldOrganic.FlowRibbonHall,
            WorldOrganic.OperaRidges, WorldOrganic.FigureEightBlock, WorldOrganic.InvertedZiggurat,
            WorldOrganic.CutCourtyardBox, WorldOrganic.TerracedCampus,
            WorldOrganic.StudioShells, WorldOrganic.StudioPetals, WorldOrganic.StudioWaves,
            WorldOrganic.StudioLanterns, WorldOrganic.StudioTerraces, WorldOrganic.StudioRing,
            WorldOrganic.StudioDunes, WorldOrganic.StudioGateway, WorldOrganic.StudioCanyon, WorldOrganic.StudioSpiral,
            WorldOrganic.RisingArmHall, WorldOrganic.StarWingRoof, WorldOrganic.RadialPetalHall,
            WorldOrganic.Guggenheim, WorldOrganic.LoopingRibbons, WorldOrganic.ZigzagRibbon,
            WorldOrganic.RiversideMuseum, WorldOrganic.LayeredCluster, WorldOrganic.TrefoilShell,
            WorldOrganic.OnionPavilion,
            WorldOrganic.RibbonPavilion, WorldOrganic.JewelChangi, WorldOrganic.LouvreAbuDhabi,
            WorldOrganic.EdenProject, WorldOrganic.BirdsNest, WorldOrganic.TheSphere,
            WorldOrganic.LotusTemple, WorldOrganic.DuneShells, WorldOrganic.LeezaSoho, WorldOrganic.WangjingSoho,
            WorldOrganic.PetalTowers, WorldOrganic.ExoTower,
            WorldOrganic.StadiumBowl, WorldOrganic.StadiumArena, WorldOrganic.StadiumPetals, WorldOrganic.StadiumIris,
            WorldOrganic.StadiumFacets, WorldOrganic.StadiumScallop, WorldOrganic.StadiumWings, WorldOrganic.StadiumPillows,
            WorldOrganic.StadiumRibbonLoop, WorldOrganic.StadiumLotus,
            WorldOrganic.RibbedWaveHall, WorldOrganic.SeashellPavilion, WorldOrganic.TriWingStar,
            WorldOrganic.TwistSquare, WorldOrganic.LeafSplitDome, WorldOrganic.FlowerHub,
            WorldOrganic.ContourStack, WorldOrganic.SailTowerRing,
            // Houses, villas and palaces.
            WorldOrganic.HouseColonial, WorldOrganic.HouseCraftsman, WorldOrganic.HouseCapeCod,
            WorldOrganic.HouseRanch, WorldOrganic.HouseFarmhouse, WorldOrganic.HouseVictorian,
            WorldOrganic.HouseSplitLevel, WorldOrganic.HouseSuburban,
            WorldOrganic.VillaModern, WorldOrganic.VillaCantilever, WorldOrganic.VillaMediterranean,
            WorldOrganic.VillaCourtyard, WorldOrganic.VillaGlassPavilion, WorldOrganic.VillaHillside,
            WorldOrganic.VillaTropical, WorldOrganic.VillaDesert,
            WorldOrganic.PalaceClassical, WorldOrganic.PalaceChateau, WorldOrganic.PalaceBaroqueDome,
            WorldOrganic.PalaceArab, WorldOrganic.PalaceMughal, WorldOrganic.PalaceGulfModern
        };

        /// <summary>Independent studio forms: each owns its geometry law (super-ellipse profile,
        /// per-level rotation, eased taper) instead of being a shrink-wrapped curtain sheet.</summary>
        public static readonly WorldOrganic[] StudioKinds =
        {
            WorldOrganic.StudioShells, WorldOrganic.StudioPetals, WorldOrganic.StudioWaves,
            WorldOrganic.StudioLanterns, WorldOrganic.StudioTerraces, WorldOrganic.StudioRing,
            WorldOrganic.StudioDunes, WorldOrganic.StudioGateway, WorldOrganic.StudioCanyon,
            WorldOrganic.StudioSpiral
        };

        // ---------------- bowled stadium: seat anatomy on a bowl surface ---------------------
        private sealed class Bowl
        {
            public double A, B, E, Back, Top, Tread;
            public int Rows;
        }

        // Swept body: a curved spine carrying a super-ellipse section whose width, height and lean
        // are modulated by three low harmonics at seed-chosen frequencies and phases.
        private class FlowBody
        {
            /// <summary>
            /// L is the spine length. W is the full width. Hn is the height at s=0 and Hp the
            /// height reached at PeakAt, according to Ht.
            /// </summary>
            public double L, W, Hp, Hn;
            /// <summary>
            /// Sweep scales the lateral S-curve of the spine. Curl drives the growing lean in Lean
            /// and the forward overhang in Over.
            /// </summary>
            public double Sweep, Curl;
            /// <summary>
            /// F scales every harmonic wobble and the spine arc. Bend sets the arc's sign and
            /// strength, and it stays 0 (straight spine) until Seed runs.
            /// </summary>
            public double PeakAt, F, Bend;
            public double Ph1, Ph2, Ph3;
            /// <summary>
            /// Exp is the super-ellipse exponent of each cross-section. Eave is the fraction of
            /// local height at which the section's floor is cut.
            /// </summary>
            public double Exp = 3.2, Eave = 0.8;
            public double Fq1 = 1.5, Fq2 = 2.2, Fq3 = 1.3;

            /// <summary>
            /// Deterministic: the same seed always gives the same phases (0..6.283), frequencies
            /// (Fq1 1–2.2, Fq2 1.6–3.2, Fq3 0.8–2.2) and a Bend of magnitude 0.3–1 with random
            /// sign. Call it before sampling the body.
            /// </summary>
            public void Seed(int seed)
            {
                Random rng = new Random(seed * 977 + 13);
                Ph1 = rng.NextDouble() * 6.283; Ph2 = rng.NextDouble() * 6.283; Ph3 = rng.NextDouble() * 6.283;
                Fq1 = 1.0 + rng.NextDouble() * 1.2; Fq2 = 1.6 + rng.NextDouble() * 1.6; Fq3 = 0.8 + rng.NextDouble() * 1.4;
                Bend = (rng.NextDouble() < 0.5 ? -1 : 1) * (0.3 + 0.7 * rng.NextDouble());
            }

            public double CX(double s)
            {
                // Arc curvature times length. Below 1e-4 the spine is a straight line from -L/2 to
                // L/2; otherwise it is a circular arc of radius L/r centred on s=0.5.
                double r = F * Bend * 1.6;
                if (Math.Abs(r) < 1e-4) return -L / 2.0 + L * s;
                return L / r * Math.Sin(r * (s - 0.5));
            }
            public double CY(double s)
            {
                // The first term is the seed-independent S-curve. The second is a wobble that
                // vanishes at both ends because of the sin(πs) factor.
                double v = Sweep * W * Math.Sin(Math.PI * (1.25 * s - 0.15))
                    + F * W * 0.55 * Math.Sin(2 * Math.PI * Fq1 * s + Ph1) * Math.Sin(Math.PI * s);
                double rr = F * Bend * 1.6;
                // Adds the arc's sagitta, then subtracts half its end value. This shifts the curve
                // so the middle and the ends sit at equal and opposite offsets.
                if (Math.Abs(rr) > 1e-4) { double R = L / rr; v += R * (1 - Math.Cos(rr * (s - 0.5))) - R * (1 - Math.Cos(rr * 0.5)) * 0.5; }
                return v;
            }
            public double HW(double s)
            {
                if (s <= 0 || s >= 1) return 0.0;
                const double e0 = 0.16, e1 = 0.07; double tip = 1.0;
                // The ends are rounded by a quarter-circle ramp over the first 16% and the last
                // 7%. For example, s=0.08 gives u=0.5 and tip=√0.75≈0.87.
                if (s < e0) { double u = 1.0 - s / e0; tip = Math.Sqrt(Math.Max(0, 1 - u * u)); }
                else if (s > 1 - e1) { double u = (s - (1 - e1)) / e1; tip = Math.Sqrt(Math.Max(0, 1 - u * u)); }
                // Base factor 0.78, swelling to 1.0 in a Gaussian of width 0.32 centred just
                // before PeakAt.
                double bump = 0.78 + 0.22 * Math.Exp(-Math.Pow((s - (PeakAt - 0.08)) / 0.32, 2));
                bump *= 1.0 + 0.32 * F * Math.Sin(2 * Math.PI * Fq2 * s + Ph2) * Math.Sin(Math.PI * s);
                return W / 2.0 * tip * bump;
            }
            public double Ht(double s)
            {
                if (s <= PeakAt)
                {
                    // PeakAt is a divisor here, so it is expected to be above zero.
                    double u = s / PeakAt;
                    // Warps the rise parameter with a harmonic that is zero at u=0 and u=1. The
                    // clamp keeps the eased rise monotone in range.
                    u += 0.7 * F * Math.Sin(2 * Math.PI * Fq3 * u + Ph3) * Math.Sin(Math.PI * u) / (2 * Math.PI * Fq3 + Math.PI);
                    u = Math.Max(0.0, Math.Min(1.0, u));
                    // Eases from Hn to Hp with sin^1.15, so the slope flattens into the peak.
                    return Hn + (Hp - Hn) * Math.Pow(Math.Sin(u * Math.PI / 2.0), 1.15);
                }
                double r = (s - PeakAt) / Math.Max(1e-6, 1 - PeakAt);
                // After the peak, height drops quadratically to 0.88*Hp at s=1.
                return Hp * (1 - 0.12 * r * r);
            }
            public double Lean(double s)
            {
                // Lean is zero up to s=0.45 and grows quadratically after it, with a harmonic sway
                // on top.
                double r = Math.Max(0.0, (s - 0.45) / 0.55);
                return Curl * r * r * W * 0.35
                    + F * W * 0.28 * Math.Sin(2 * Math.PI * Fq3 * s + Ph1 + 1.3) * Math.Sin(Math.PI * s);
            }
            public double Over(double s)
            {
                // The overhang starts 0.10 before PeakAt and is capped by the smaller of W and
                // 1.6*Hp.
                double r = Math.Max(0.0, (s - PeakAt + 0.10) / (1.10 - PeakAt));
                return Curl * r * r * Math.Min(W, Hp * 1.6) * 0.3;
            }
            public void Normal(double s, out double nx, out double ny)
            {
                double h = 1e-3;
                double tx = CX(Math.Min(1, s + h)) - CX(Math.Max(0, s - h));
                double ty = CY(Math.Min(1, s + h)) - CY(Math.Max(0, s - h));
                double d = Math.Sqrt(tx * tx + ty * ty);
                // The plan tangent rotated +90° gives the left-hand normal. Clamping to 0..1 keeps
                // the probes inside the spine at the ends.
                nx = -ty / d; ny = tx / d;
            }
            public List<P3> Crown(double s, int m)
            {
                double h = Ht(s); double w = Math.Max(0.05, HW(s));
                double hFloor = Eave * h;
                // Half-width at which the super-ellipse reaches eave height. For example, Eave=0.8
                // and Exp=3.2 give about 0.81*w, so the section stops at the eave, not the ground.
                double aFloor = w * Math.Pow(Math.Max(0, 1 - Math.Pow(Eave, Exp)), 1.0 / Exp);
                double nx, ny; Normal(s, out nx, out ny);
                double cx = CX(s), cy = CY(s); double lean = Lean(s);
                List<P3> pts = new List<P3>(m);
                for (int i = 0; i < m; i++)
                {
                    // Cosine spacing crowds points toward both eaves, where the curve is steepest.
                    // m must be at least 2, because m-1 is a divisor.
                    double u = -Math.Cos(Math.PI * i / (m - 1)) * aFloor;
                    double zz = h * Math.Pow(Math.Max(0, 1 - Math.Pow(Math.Abs(u) / w, Exp)), 1.0 / Exp);
                    zz = Math.Max(zz, hFloor);
                    double frac = zz / h;
                    // Lean is weighted by frac², so the crown shifts sideways while points near
                    // the eave barely move.
                    double ao = u + lean * frac * frac;
                    pts.Add(new P3(cx + nx * ao, cy + ny * ao, zz));
                }
                return pts;
            }
            public List<Pt2> Ring(double z, int n)
            {
                int steps = 600;
                List<Pt2> left = new List<Pt2>(), right = new List<Pt2>();
                // Samples 599 interior stations and skips any whose section is lower than z, so
                // the slice only covers the part of the body above z.
                for (int i = 1; i < steps; i++)
                {
                    double s = i / (double)steps;
                    double h = Ht(s), w = HW(s);
                    if (h <= z + 1e-6 || w <= 1e-6) continue;
                    double frac = z / h;
                    double a = w * Math.Pow(Math.Max(0, 1 - Math.Pow(frac, Exp)), 1.0 / Exp);
                    double ao = Lean(s) * frac * frac;
                    // The overhang pushes the slice forward along the tangent with weight frac³,
                    // so it only shows high up.
                    double over = Over(s) * frac * frac * frac;
                    double h2 = 1e-3;
                    double ddx = CX(s + h2) - CX(s - h2), ddy = CY(s + h2) - CY(s - h2);
                    double dd = Math.Sqrt(ddx * ddx + ddy * ddy);
                    double nx = -ddy / dd, ny = ddx / dd;
                    double ox = CX(s) + nx * ao + ddx / dd * over;
                    double oy = CY(s) + ny * ao + ddy / dd * over;
                    left.Add(new Pt2(ox - nx * a, oy - ny * a));
                    right.Add(new Pt2(ox + nx * a, oy + ny * a));
                }
                // Returns null when the slice hits fewer than 3 stations, so callers must handle a
                // missing ring.
                if (left.Count < 3) return null;
                List<Pt2> ringc = new List<Pt2>(left);
                // Left edge forward plus right edge reversed gives one closed outline.
                for (int i = right.Count - 1; i >= 0; i--) ringc.Add(right[i]);
                return Resample(ringc, n);
            }
            // chords should be short and even in LENGTH, not in parameter, or the long eaves
            // come out as dashes and the model looks stitched rather than engineered.
            private static List<Pt2> Resample(List<Pt2> ring, int n)
            {
                int start = 0;
                // Rotates the loop to start at its minimum-X point, giving every level the same
                // seam and a steady start point.
                for (int i = 1; i < ring.Count; i++) if (ring[i].X < ring[start].X) start = i;
                List<Pt2> r = new List<Pt2>(ring.Count + 1);
                for (int i = 0; i < ring.Count; i++) r.Add(ring[(start + i) % ring.Count]);
                r.Add(r[0]);
                double[] c = new double[r.Count];
                for (int i = 1; i < r.Count; i++)
                    c[i] = c[i - 1] + Math.Sqrt((r[i].X - r[i - 1].X) * (r[i].X - r[i - 1].X) + (r[i].Y - r[i - 1].Y) * (r[i].Y - r[i - 1].Y));
                double total = c[r.Count - 1];
                List<Pt2> outr = new List<Pt2>(n);
                int seg = 0;
                for (int i = 0; i < n; i++)
                {
                    // Targets are total*i/n, so the closing point equal to the start is not
                    // emitted twice.
                    double t = total * i / n;
                    while (seg < r.Count - 2 && c[seg + 1] < t) seg++;
                    double f = (t - c[seg]) / Math.Max(1e-12, c[seg + 1] - c[seg]);
                    outr.Add(new Pt2(r[seg].X + (r[seg + 1].X - r[seg].X) * f, r[seg].Y + (r[seg + 1].Y - r[seg].Y) * f));
                }
                return outr;
            }
            public static List<Pt2> Inset(List<Pt2> ring, double d)
            {
                int n = ring.Count; double a = 0;
                // The shoelace sum gives twice the signed area. Its sign makes a positive d move
                // inward for either winding.
                for (int i = 0; i < n; i++) { Pt2 p = ring[i], q = ring[(i + 1) % n]; a += p.X * q.Y - q.X * p.Y; }
                double sg = a >= 0 ? 1 : -1;
                List<Pt2> o = new List<Pt2>(n);
                for (int i = 0; i < n; i++)
                {
                    Pt2 p0 = ring[(i + n - 1) % n], p1 = ring[(i + 1) % n];
                    double ex = p1.X - p0.X, ey = p1.Y - p0.Y;
                    double L = Math.Sqrt(ex * ex + ey * ey);
                    if (L < 1e-9) { o.Add(ring[i]); continue; }
                    // Each vertex moves by d along the normal of the chord joining its two
                    // neighbours. A degenerate chord leaves the vertex in place.
                    o.Add(new Pt2(ring[i].X - sg * ey / L * d, ring[i].Y + sg * ex / L * d));
                }
                return o;
            }
        }

        // ---------------- creative compiler core ----------------------------------------------
        private sealed class RidgeField
        {
            /// <summary>
            /// Control points of the ridge line. Height, WidthL and WidthR take the normalised arc
            /// length 0..1 along the smoothed ridge.
            /// </summary>
            public List<Pt2> Ridge = new List<Pt2>();
            public Func<double, double> Height, WidthL, WidthR;
            /// <summary>
            /// ExpL and ExpR shape the cosine falloff on each side. Z0 is only added to the points
            /// RingAt returns, not to Z.
            /// </summary>
            public double ExpL = 1, ExpR = 1, Z0;
            private List<Pt2> pts = new List<Pt2>();
            private List<double> cum = new List<double>();
            private double total;
            /// <summary>
            /// Must run after Ridge is set and before Z, Peak or RingAt. It densifies the ridge and
            /// builds the cumulative lengths those methods rely on.
            /// </summary>
            public void Prepare() { pts = Spline(Ridge, 12); cum.Clear(); total = 0; cum.Add(0); for (int i = 1; i < pts.Count; i++) { total += Dist(pts[i - 1], pts[i]); cum.Add(total); } }
            public double Z(double x, double y) {
                // Height is a cosine falloff across the signed distance d from the nearest ridge
                // point. For example, u=0.5 and exponent 1 give about 0.71 of the ridge height,
                // and it is zero at the width edge.
                double s, d; Nearest(x, y, out s, out d);
                double hh = Height(s); if (hh <= 0.01) return 0;
                double w = d >= 0 ? WidthR(s) : WidthL(s); if (w <= 0.01) return 0;
                double u = Math.Abs(d) / w; if (u >= 1) return 0;
                double e = d >= 0 ? ExpR : ExpL;
                return hh * Math.Pow(Math.Cos(u * Math.PI / 2.0), e);
            }
            /// <summary>
            /// The peak is the densified ridge point with the greatest Height. Its Z is that height
            /// without Z0.
            /// </summary>
            public P3 Peak() { double best = -1; int bi = 0; for (int i = 0; i < pts.Count; i++) { double h = Height(cum[i] / total); if (h > best) { best = h; bi = i; } } return new P3(pts[bi].X, pts[bi].Y, best); }
            public List<P3> RingAt(double z, int n)
            {
                P3 pk = Peak();
                double cx = pk.X, cy = pk.Y;
                // The search radius is 1.5 times the ridge length plus 50, well beyond any width
                // measured along the ridge.
                double R = total * 1.5 + 50;
                List<P3> ring = null;
                for (int pass = 0; pass < 3; pass++)
                {
                    ring = new List<P3>(n);
                    double ax = 0, ay = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double a = 2 * Math.PI * i / n;
                        double dx = Math.Cos(a), dy = Math.Sin(a);
                        double lo = 0.0, hi = R; bool hit = false;
                        // Steps outward in ×1.35 increments until the height drops below z, then
                        // bisects 22 times. This finds where each ray crosses the contour,
                        // assuming the region is star-shaped from the centre.
                        for (double dd = 1.0; dd < R; dd *= 1.35)
                        { if (Z(cx + dx * dd, cy + dy * dd) < z) { hi = dd; hit = true; break; } lo = dd; }
                        if (!hit) hi = R;
                        for (int k = 0; k < 22; k++) { double m = (lo + hi) / 2.0; if (Z(cx + dx * m, cy + dy * m) >= z) lo = m; else hi = m; }
                        P3 hp = new P3(cx + dx * lo, cy + dy * lo, Z0 + z);
                        ring.Add(hp);
                        ax += hp.X; ay += hp.Y;
                    }
                    double ncx = ax / n, ncy = ay / n;
                    // Re-centres on the ring centroid for up to 3 passes. It stops once the shift
                    // is under 0.2, or when the centroid itself falls below z.
                    if (Math.Abs(ncx - cx) + Math.Abs(ncy - cy) < 0.2 || Z(ncx, ncy) < z) break;
                    cx = ncx; cy = ncy;
                }
                return ring;
            }
            /// <summary>
            /// Brute-force search over all segments. s is the arc-length fraction at the foot
            /// point. d is negative to the left of the ridge direction, which selects WidthL in Z.
            /// </summary>
            private void Nearest(double x, double y, out double s, out double d) { double best = double.MaxValue; s = 0; d = 0; for (int i = 0; i + 1 < pts.Count; i++) { Pt2 A = pts[i], B = pts[i + 1]; double dx = B.X - A.X, dy = B.Y - A.Y, l2 = dx * dx + dy * dy; if (l2 < 1e-9) continue; double t = Math.Max(0, Math.Min(1, ((x - A.X) * dx + (y - A.Y) * dy) / l2)); double qx = A.X + dx * t, qy = A.Y + dy * t; double dd = (x - qx) * (x - qx) + (y - qy) * (y - qy); if (dd < best) { best = dd; s = (cum[i] + Math.Sqrt(l2) * t) / total; double cross = dx * (y - qy) - dy * (x - qx); d = Math.Sqrt(dd) * (cross >= 0 ? -1 : 1); } } }
            private static double Dist(Pt2 a, Pt2 b) { return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)); }
            /// <summary>
            /// Catmull-Rom spline with end points repeated for clamping. Each span yields k points,
            /// plus the final control point: 4 points with k=12 give 37. Fewer than 2 points are
            /// returned as a copy.
            /// </summary>
            private static List<Pt2> Spline(List<Pt2> p, int k) { List<Pt2> o = new List<Pt2>(); if (p.Count < 2) return new List<Pt2>(p); for (int i = 0; i + 1 < p.Count; i++) { Pt2 p0 = p[Math.Max(0, i - 1)], p1 = p[i], p2 = p[i + 1], p3 = p[Math.Min(p.Count - 1, i + 2)]; for (int j = 0; j < k; j++) { double s = (double)j / k, s2 = s * s, s3 = s2 * s; double x = 0.5 * (2 * p1.X + (-p0.X + p2.X) * s + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * s2 + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * s3), y = 0.5 * (2 * p1.Y + (-p0.Y + p2.Y) * s + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * s2 + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * s3); o.Add(new Pt2(x, y)); } } o.Add(p[p.Count - 1]); return o; }
        }

        // compiler context: lets every generator ask "what budget do I have" in one place
        private class Ctx
        {
            public MassFormParameters P;
            public OrgSpec S;
            public double Sz, Hz; public int Det;
            public OrgMass M;
            /// <summary>
            /// Scales a base count by Det/2 with integer division, never below 3. Det=2 keeps 28,
            /// Det=4 gives 56, and Det=1 gives 14.
            /// </summary>
            public int N(int baseCount) { return Math.Max(3, baseCount * Det / 2); }
        }

        // ---------------- sailing shells ------------------------------------------------------
        private class ShellSpec
        {
            public double Ax, Yb, L, W, H;
            public int Dir, Stage;
        }

        // ---------------- sculptural shell: discrete petal carriers ----------------------------
        // Each band owns its radial start, center and tip, its heights, width, plan rotation and cup.
        private class PetalRing
        {
            public double R0, Rc, Zc, Rt, Zt, W, Rot, Cup;
        }


        // StudioBody: one profile, one rotation law, per-level twist.
        private sealed class StudioBody
        {
            /// <summary>
            /// A and B are the footprint's semi-axes, and E is its super-ellipse exponent (2 gives
            /// an ellipse). H and Z0 set the height range; Rot is the plan rotation at the base.
            /// </summary>
            public double Cx, Cy, E = 2.4, A, B, H, Z0, Rot, Lens;
            public double BulgeK = 3, Bulge, BulgePhase;   // plan scallop: lobe count, depth and phase
            /// <summary>
            /// Flat is the fraction of height before taper begins. P and Top shape the X taper; PB
            /// and TopB do the same for Y, and NaN means reuse P and Top. Lean offsets grow with
            /// t^1.4.
            /// </summary>
            public double Flat, P = 2.2, PB = double.NaN, Top = 0.03, TopB = double.NaN, LeanX, LeanY, Twist, Vase;
            public int Mat; public bool Roof;
            public double Crater;
            public double FootR(double th)
            {
                double ct = Math.Cos(th), st = Math.Sin(th);
                // Signed powers of 2/E give the super-ellipse point. Its distance from the centre
                // is used as the radius along direction th.
                double ea = Math.Sign(ct) * Math.Pow(Math.Abs(ct), 2.0 / E);
                double eb = Math.Sign(st) * Math.Pow(Math.Abs(st), 2.0 / E);
                // Lens narrows the B side toward th=π: the factor is 1 at th=0 and 0.3 at th=π.
                if (Lens > 0) eb *= 0.3 + 0.7 * Math.Pow((1 + ct) / 2.0, Lens);
                double R = Math.Sqrt((A * ea) * (A * ea) + (B * eb) * (B * eb));
                if (Bulge > 0) R *= 1.0 + Bulge * Math.Cos(BulgeK * th + BulgePhase);
                return R;
            }
            private double Rho(double t, double pp, double top)
            {
                // Below Flat the taper stays at 1. Above it, t is remapped so the taper still
                // reaches zero at t=1.
                double tt = Flat > 0 ? Math.Max(0, (t - Flat) / (1 - Flat)) : t;
                // For example, Flat=0, pp=2 and t=0.6 give sqrt(1-0.36)=0.8.
                double ss = Math.Pow(Math.Max(0, 1 - Math.Pow(tt, pp)), 1.0 / pp);
                double vz = 1 + Vase * Math.Sin(Math.PI * t);
                // Top floors the taper, so the summit keeps a minimum radius fraction instead of
                // closing to a point.
                return Math.Max(top, ss * vz);
            }
            public double Rho(double t) { return Rho(t, P, Top); }
            public List<P3> RingAt(double t, int n)
            {
                double PP = double.IsNaN(PB) ? P : PB, TP2 = double.IsNaN(TopB) ? Top : TopB;
                double z = Z0 + H * t;
                // The local X and Y axes taper separately before the ring is rotated, which allows
                // different side profiles.
                double rho = Rho(t, P, Top), rho2 = Rho(t, PP, TP2);
                double cx = Cx + LeanX * Math.Pow(t, 1.4), cy = Cy + LeanY * Math.Pow(t, 1.4);
                // Twist adds rotation linearly with level, giving the per-level turn.
                double rt = Rot + Twist * t;
                List<P3> ring = new List<P3>(n);
                for (int i = 0; i < n; i++)
                {
                    double th = 2 * Math.PI * i / n;
                    double fr = FootR(th);
                    double u = Math.Cos(th) * fr * rho, v = Math.Sin(th) * fr * rho2;
                    double x = cx + u * Math.Cos(rt) - v * Math.Sin(rt);
                    double y = cy + u * Math.Sin(rt) + v * Math.Cos(rt);
                    ring.Add(new P3(x, y, z));
                }
                return ring;
            }
            // Height of the highest level whose ring still contains the plan point; NaN if the
            // point lies outside the footprint. Found by bisection on the level parameter.
            public double RoofZ(double x, double y)
            {
                Pt2 q = new Pt2(x, y);
                List<Pt2> ring = new List<Pt2>();
                // Each probe rebuilds a 40-point plan ring of level t into one reused list.
                Func<double, bool> IsInside = delegate (double t) { ring.Clear(); foreach (P3 p in RingAt(t, 40)) ring.Add(new Pt2(p.X, p.Y)); return Inside(ring, q); };
                if (!IsInside(0.0)) return double.NaN;
                double lo = 0, hi = 1;
                // 24 halvings resolve the level to about H/16.7 million. This assumes a point
                // stays outside once it has left the ring going up.
                for (int i = 0; i < 24; i++) { double m = (lo + hi) / 2; if (IsInside(m)) lo = m; else hi = m; }
                return Z0 + H * lo;
            }
        }
    }
}
