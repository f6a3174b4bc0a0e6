/*
 * Builds landmark mass models into the shared model c.M. Each builder reads its options through
 * Opt and CountOpt, scales lengths by c.Sz and heights by c.Hz, and adds OrgLoft sections or
 * OrgRevolve profiles for the body. Optional podium, plaza or pool pieces are added when P.OBase
 * is set, and skin polylines when P.OSkin is set. Each builder sets StageNames last. Random
 * placement is seeded from P.Seed, so the same inputs rebuild the same model. The sphere helpers
 * share one local frame (x outward, u along the run, z up), which Place maps to world coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ARLine = Autodesk.Revit.DB.Line;
using ARPlane = Autodesk.Revit.DB.Plane;
using RFormWin = System.Windows.Forms.Form;
using RButton = System.Windows.Forms.Button;
using RLabel = System.Windows.Forms.Label;
using RPanel = System.Windows.Forms.Panel;
using RComboBox = System.Windows.Forms.ComboBox;
using RTextBox = System.Windows.Forms.TextBox;
using RNumeric = System.Windows.Forms.NumericUpDown;
using RCheck = System.Windows.Forms.CheckBox;
using RSlider = System.Windows.Forms.TrackBar;

namespace RevitParametricFacade.Core
{
    // World mass models: landmark-inspired silhouettes built from lofts of swept sections and
    // surfaces of revolution, scaled to the chosen size and height.

    public static partial class WorldMassModel
    {
        /// <summary>
        /// Sweeps a thick tube around an ellipse in the XZ plane, with semi-axes A = R/2 and B = (H
        /// - oH)/2 and centre height zc. At Sz = Hz = 1 with a podium: R = 116, pod = 12, oH = 9.5,
        /// A = 58, B = 33.75, zc = 43.25. The podium is an optional stepped superellipse loft, and
        /// the skin is a set of optional lines running along the tube.
        /// </summary>
        private static void MuseumOfTheFuture(Ctx c)
        {
            MassFormParameters P = c.P; OrgSpec s = c.S;
            double R = 116d * c.Sz, H = 77d * c.Hz;
            double pod = P.OBase ? 12d * c.Hz : 0d;
            double oH = Math.Max(0d, pod - 2.5 * c.Hz);
            double A = R / 2, B = (H - oH) / 2, zc = oH + B;
            // dR is the tube's radial thickness and scales with the geometric mean of the two
            // scale factors. tw is its depth along Y. pw is 2 + 0.06 × option 2, so 50 gives 5. lv
            // is an extra thickening fraction.
            double dR = Opt(P, s, 0) * Math.Sqrt(c.Sz * c.Hz), tw = Opt(P, s, 1) * c.Sz;
            double pw = 2 + 6 * Opt(P, s, 2) / 100, lv = Opt(P, s, 3) / 100;
            // The centreline is inset by half the thickness, so the outer face stays near the A/B
            // ellipse.
            double Aa = A - dR / 2, Bb = B - dR / 2;
            // Shrinks dR by 5% per pass, up to 20 passes. The loop stops once the thickest
            // half-section is under 85% of the ellipse's tightest curvature radius, or once dR
            // falls below 4. For example, Aa = 50 and Bb = 30 give span = min(18, 83.3) = 18, so
            // dR × (1 + lv) / 2 must drop below 15.3. Without this check the inner offset folds
            // over itself at the tight ends.
            for (int iter = 0; iter < 20; iter++)
            {
                double span = Math.Min(Bb * Bb / Math.Max(1, Aa), Aa * Aa / Math.Max(1, Bb));
                if (dR * (1 + lv) / 2 < span * 0.85 || dR < 4) break;
                dR *= 0.95; Aa = A - dR / 2; Bb = B - dR / 2;
            }
            // Keeps both centreline semi-axes at 2 or more, so the normal below never divides by
            // zero.
            if (Aa < 2 || Bb < 2) { Aa = Math.Max(2, Aa); Bb = Math.Max(2, Bb); }
            int S = c.N(48), Z = c.N(32);
            OrgLoft outer = new OrgLoft { Wrap = true, Stage = 1 };
            List<List<P3>> secsP = new List<List<P3>>();
            for (int sI = 0; sI < S; sI++)
            {
                double th = 2 * Math.PI * sI / S, ct = Math.Cos(th), st = Math.Sin(th);
                // The ellipse normal at parameter th is the gradient (cos/Aa, sin/Bb), normalised.
                double nx = ct / Aa, ny = st / Bb, nl = Math.Sqrt(nx * nx + ny * ny); nx /= nl; ny /= nl;
                // Only the lower half (sin < 0) is thickened, reaching dR × (1 + lv) at the
                // bottom.
                double thi = dR * (1 + lv * Math.Max(0, -st));
                List<P3> sec = new List<P3>(Z);
                for (int z = 0; z < Z; z++)
                {
                    double phi = 2 * Math.PI * z / Z;
                    // Each section point is pushed dr along the in-plane normal and dZ along world
                    // Y. The section therefore spans about thi across the ring and tw through its
                    // depth, with its shape set by the exponent 2/pw.
                    double dr = SPow(Math.Cos(phi), 2 / pw) * thi / 2;
                    double dZ = SPow(Math.Sin(phi), 2 / pw) * tw / 2;
                    sec.Add(V(Aa * ct + nx * dr, dZ, zc + Bb * st + ny * dr));
                }
                // The raw point lists are kept so the skin lines can reuse the same section
                // points.
                outer.Secs.Add(Ring(sec)); secsP.Add(sec);
            }
            c.M.Lofts.Add(outer);
            if (P.OBase && pod > 0.5)
            {
                // The podium's base footprint has radii R × 0.68 and max(1.5 × tw, R × 0.36). It
                // is narrowed by up to 42% at the top, following 1 - 0.42 t^1.7 over seven rings
                // from z = 0 to pod.
                double rmax = R * 0.68, xq = Math.Max(tw * 1.5, R * 0.36);
                List<List<P3>> ph = new List<List<P3>>();
                for (int k = 6, i = 0; i <= k; i++)
                {
                    double t = (double)i / k;
                    double sc = 1 - 0.42 * Math.Pow(t, 1.7);
                    ph.Add(SuperRing(0, 0, pod * t, rmax * sc, xq * sc, 2.4, c.N(48), 0));
                }
                c.M.Lofts.Add(RingLoft(ph, 2, 0));
            }
            if (P.OSkin)
            {
                int n = Math.Max(4, CountOpt(P, s));
                int Sn = secsP[0].Count;
                for (int j = 0; j < n; j++)
                {
                    // Picks n section-point indices spread evenly around each section. With Z = 32
                    // and n = 8 they are 0, 4, 8, … 28.
                    int si = (int)Math.Round(j * Sn / (double)n) % Sn;
                    // Follows one section index around the whole ring and repeats the first
                    // section, so the line closes.
                    List<P3> poly = new List<P3>(); foreach (var sc in secsP) poly.Add(sc[si]); poly.Add(secsP[0][si]);
                    for (int k = 0; k + 1 < poly.Count; k++)
                    {
                        P3 m = (poly[k] + poly[k + 1]) * 0.5;
                        // q is the centreline point halfway between sections k and k+1. m - q
                        // gives each segment's outward direction for Seg, and this also holds for
                        // the closing segment.
                        double th = 2 * Math.PI * (k + 0.5) / secsP.Count;
                        P3 q = V(Aa * Math.Cos(th), 0, zc + Bb * Math.Sin(th));
                        Seg(c.M, poly[k], poly[k + 1], m - q);
                    }
                }
            }
            c.M.StageNames = new[] { "GREEN HILL", "THE RING" };
        }

        // Centre of the sphere of radius R through three points, choosing the lower of the two
        // candidates. If R is too small it is widened slightly and false is returned.
        private static bool SphereThrough(P3 A, P3 B, P3 C, ref double R, out P3 O)
        {
            // Circumcentre of triangle ABC from the standard cross-product formula. dd is |ab ×
            // ac|², which is zero for collinear points. In that case the method returns false with
            // O at the origin and R unchanged.
            P3 ab = B - A, ac = C - A, abc = Cross(ab, ac);
            double dd = Dot(abc, abc);
            O = V(0, 0, 0);
            if (dd < 1e-9) return false;
            P3 c = A + (Cross(abc, ab) * Dot(ac, ac) + Cross(ac, abc) * Dot(ab, ab)) * (1.0 / (2.0 * dd));
            double rr = (c - A).Len;
            // R must exceed the circumradius by 0.1%. Otherwise R is set to 1.02 × the
            // circumradius, which gives a real centre offset hh.
            bool ok = R >= rr * 1.001; if (!ok) R = rr * 1.02;
            // By Pythagoras, the sphere centre lies hh along the triangle's normal from the
            // circumcentre, on either side.
            double hh = Math.Sqrt(Math.Max(0, R * R - rr * rr));
            P3 n = abc.Unit, c1 = c + n * hh, c2 = c - n * hh;
            O = c1.Z < c2.Z ? c1 : c2;
            return ok;
        }

        /// <summary>
        /// Right-handed cross product, used for the triangle normal and the circumcentre terms.
        /// </summary>
        private static P3 Cross(P3 a, P3 b) { return V(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }

        private static double Dot(P3 a, P3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        /// <summary>
        /// Builds a shell loft whose outer ("soft") face lies on the sphere through local points
        /// (0,0,0), (-W,L,0) and (0,L,H). Its inner ("hard") face is pushed th toward the sphere
        /// centre in the x–z plane. widened reports whether SphereThrough had to change R, which
        /// includes the collinear case. nSec and nPts need to be at least 2, otherwise k/(nSec-1)
        /// or j/(nPts-1) become 0/0 and give NaN points.
        /// </summary>
        private static OrgLoft SphereShell(ShellSpec sh, int side, double R0, double th, double z0, int nSec, int nPts, out bool widened)
        {
            double R = R0; P3 O; widened = false;
            P3 A = V(0, 0, 0), B = V(-sh.W, sh.L, 0.0), C = V(0, sh.L, sh.H);
            if (!SphereThrough(A, B, C, ref R, out O)) widened = true;
            // Zs gives the sphere's upper-surface height over the local point (x, u).
            Func<double, double, double> Zs = (x, u) => O.Z + Sq(R * R - (x - O.X) * (x - O.X) - (u - O.Y) * (u - O.Y));
            // Cx gives where the sphere meets the ground z = 0 at run position u, on the negative
            // x side, capped at 0. It returns 0 where the sphere does not reach the ground there.
            Func<double, double> Cx = u =>
            {
                double q = R * R - (u - O.Y) * (u - O.Y) - O.Z * O.Z;
                return q <= 0 ? 0.0 : Math.Min(0.0, O.X - Math.Sqrt(q));
            };
            OrgLoft L = new OrgLoft();
            for (int k = 0; k < nSec; k++)
            {
                // Sections run from 4% to 100% of L, so the first one is just off the shell's
                // origin point.
                double u = sh.L * (0.04 + 0.96 * k / (nSec - 1));
                double r = Cx(u);
                // Keeps a footprint of at least 0.30 and a crown of at least 0.30, so no section
                // collapses to a point.
                if (r > -0.30) r = -0.30;
                double top = Zs(0, u);
                if (top < 0.30) top = 0.30;
                List<P3> soft = new List<P3>(nPts), hard = new List<P3>(nPts);
                for (int j = 0; j < nPts; j++)
                {
                    double f = j / (double)(nPts - 1);
                    // Eases x from 0 toward r. At f = 0.5, x is 0.4125 r, so points bunch toward
                    // the crown at x = 0.
                    double x = r * (0.65 * f + 0.35 * f * f);
                    // The first point is pinned at the crown height and the last one at the
                    // ground.
                    double z = j == 0 ? top : (j == nPts - 1 ? 0.0 : Math.Max(0.0, Zs(x, u)));
                    double dx = x - O.X, dz = z - O.Z, len = Math.Sqrt(dx * dx + dz * dz);
                    // A point exactly at the centre has no radial direction, so straight up is
                    // used instead.
                    if (len < 1e-9) { dx = 0; dz = 1; len = 1; }
                    double xi = Math.Min(0.0, x - dx / len * th);
                    double zi = Math.Max(0.0, z - dz / len * th);
                    // The last inner point sits on the ground, th × 1.2 in from the outer foot,
                    // and never past x = 0.
                    if (j == nPts - 1) { xi = Math.Min(x + th * 1.2, 0.0); zi = 0.0; }
                    soft.Add(Place(sh, side, x, u, z + z0));
                    hard.Add(Place(sh, side, xi, u, zi + z0));
                }
                // Place mirrors x for side > 0, so the point order is reversed to keep the section
                // winding the same on both sides.
                if (side > 0) { soft.Reverse(); hard.Reverse(); }
                L.Secs.Add(Band(soft, hard));
            }
            return L;
        }

        // Map the local loft frame (x outward, u along the run, z up) to world: outward in +X/-X about
        // the building symmetry plane, and along the run in +Y or -Y.
        private static P3 Place(ShellSpec sh, int side, double x, double u, double z)
        {
            // side < 0 keeps local x as world offset from Ax; any other side mirrors it.
            double px = sh.Ax + (side < 0 ? x : -x);
            double py = sh.Dir > 0 ? sh.Yb + u : sh.Yb - u;
            return V(px, py, z);
        }

        /// <summary>
        /// Builds a two-section glass loft (Mat = 1) that closes the shell mouth at u = L - 1.8 and
        /// L - 2.15. Each section traces the sphere's half profile, scaled 0.97, and mirrors it
        /// about Ax. It returns null when the sphere does not reach the ground at either u.
        /// </summary>
        private static OrgLoft MouthGlass(ShellSpec sh, double R0, double z0, int n)
        {
            double R = R0; P3 O;
            SphereThrough(V(0, 0, 0), V(-sh.W, sh.L, 0.0), V(0, sh.L, sh.H), ref R, out O);
            OrgLoft L = new OrgLoft { Mat = 1 };
            for (int band = 0; band < 2; band++)
            {
                double u = sh.L - 1.8 - 0.35 * band;
                double q = R * R - (u - O.Y) * (u - O.Y) - O.Z * O.Z;
                if (q <= 0) return null;
                // Ground crossing on the negative side, held at -0.5 or less and pulled in by 3%.
                double xn = Math.Min(-0.5, O.X - Math.Sqrt(q)) * 0.97;
                List<P3> cen = new List<P3>(), ou = new List<P3>();
                for (int j = 0; j <= n; j++)
                {
                    // x runs from that ground crossing toward 0, the symmetry plane.
                    double x = xn * (1 - j / (double)n);
                    double z = Math.Max(0, O.Z + Sq(R * R - (x - O.X) * (x - O.X) - (u - O.Y) * (u - O.Y))) * 0.97;
                    if (j == 0) z = 0;
                    cen.Add(Place(sh, -1, x, u, z + z0));
                }
                // Mirrors cen about x = Ax in reverse order, so ou starts at the crown and runs to
                // the far ground point. ou[0] is then set to cen[n], so both runs share one exact
                // crown point.
                for (int j = 0; j <= n; j++) { P3 w = cen[n - j]; ou.Add(V(2 * sh.Ax - w.X, w.Y, w.Z)); }
                ou[0] = cen[n];
                // The two profile runs are joined by a ground segment from the far foot back to
                // the near foot.
                L.Secs.Add(Runs(cen, true, ou, true, new List<P3>() { ou[n], cen[0] }, false));
            }
            return L;
        }

        // Lotus: up to three concentric rings of petals, the middle ring offset by half a petal
        // interval; the innermost ring gets the highest stage.
        private static void Lotus(Ctx c)
        {
            MassFormParameters P = c.P; OrgSpec s = c.S;
            double Sz = c.Sz, Hz = c.Hz;
            // reach is passed to Petal as the petal thickness. taper scales the petal widths.
            double open = Opt(P, s, 0) / 100, reach = Opt(P, s, 1), taper = Opt(P, s, 2) / 100;
            // Petal rings come from hi: values below 2 give only the inner bud, 2 adds the outer
            // ring, and 3 or more add the entrance ring.
            int hi = (int)Math.Round(Opt(P, s, 3));
            int petals = Math.Max(3, CountOpt(P, s));
            double pod = P.OBase ? 3.2 * Hz : 0;
            List<PetalRing> rings = new List<PetalRing>();
            // Petal takes R0, Rc and Rt as radii and Zc and Zt as heights of a quadratic Bezier
            // profile, and adds pod to every height. Zt = 34.3 Hz - pod therefore keeps the bud
            // tip at 34.3 Hz whether or not the plinth exists. Cup = -1 on the entrance ring
            // reverses the petal's curl and its thickness direction.
            rings.Add(new PetalRing { R0 = 10.5 * Sz, Rc = 13 * Sz, Zc = 17 * Hz, Rt = (0.8 + 2.5 * open) * Sz, Zt = 34.3 * Hz - pod, W = 1.0, Rot = 0, Cup = 1 });
            if (hi >= 2) rings.Add(new PetalRing { R0 = 17.5 * Sz, Rc = 20 * Sz, Zc = 11 * Hz, Rt = (9.5 + 4.0 * open) * Sz, Zt = 24 * Hz - pod * 0.5, W = 1.0, Rot = Math.PI / petals, Cup = 1 });
            if (hi >= 3) rings.Add(new PetalRing { R0 = 24.5 * Sz, Rc = 25 * Sz, Zc = 8 * Hz, Rt = (29 + 7.0 * open) * Sz, Zt = 11.5 * Hz, W = 1.1, Rot = 0, Cup = -1 });
            int stg = 0;
            foreach (PetalRing pr in rings)
            {
                // Rings are listed innermost first, so three rings get stages 3, 2 and 1. These
                // match the name order built below, with the plinth at stage 0.
                int st = rings.Count - stg; stg++;
                // Half-width is half the arc each petal owns at R0, times W and taper, with a 2%
                // gap. For example, R0 = 10.5, 9 petals and taper 1 give about 3.59.
                double hw = Math.PI * pr.R0 / petals * pr.W * taper * 0.98;
                for (int i = 0; i < petals; i++)
                {
                    OrgLoft L = Petal(pr, 2 * Math.PI * i / petals + pr.Rot, hw, reach, pod, c.N(14), c.N(13));
                    L.Stage = st; c.M.Lofts.Add(L);
                }
            }
            if (P.OBase)
            {
                // The plinth is two nonagons: radius 40 up to 1.6 Hz, then radius 33 up to pod.
                c.M.Lofts.Add(Prism(Ngon(9, 40 * Sz, Math.PI / 9), 0, 1.6 * Hz, 2, 0));
                c.M.Lofts.Add(Prism(Ngon(9, 33 * Sz, Math.PI / 9), 1.6 * Hz, pod, 2, 0));
                // Nine shallow pools, 0.5 deep, are centred on a radius of 47 Sz at the nonagon's
                // vertex angles. Each is an egg-shaped oval 18 Sz long, laid tangentially. The (1
                // - 0.35 cos t) factor makes one end fuller than the other.
                for (int i = 0; i < 9; i++)
                {
                    double th = 2 * Math.PI * i / 9 + Math.PI / 9;
                    double cx = Math.Cos(th) * 47 * Sz, cy = Math.Sin(th) * 47 * Sz;
                    List<P3> b1 = new List<P3>(), b2 = new List<P3>();
                    int n = c.N(24);
                    for (int j = 0; j < n; j++)
                    {
                        double t = 2 * Math.PI * j / n;
                        double cr = Math.Cos(t) * 9 * Sz, zr = Math.Sin(t) * 4.2 * Sz * (1 - 0.35 * Math.Cos(t));
                        double px = cx + cr * Math.Cos(th + Math.PI / 2) - zr * Math.Sin(th + Math.PI / 2);
                        double py = cy + cr * Math.Sin(th + Math.PI / 2) + zr * Math.Cos(th + Math.PI / 2);
                        b1.Add(V(px, py, 0)); b2.Add(V(px, py, 0.5));
                    }
                    c.M.Lofts.Add(RingLoft(new List<List<P3>>() { b1, b2 }, 3, 0));
                }
            }
            var names = new List<string> { "PLINTH AND POOLS" };
            if (hi >= 3) names.Add("ENTRANCE PETALS");
            if (hi >= 2) names.Add("OUTER PETALS");
            names.Add("INNER PETALS (THE BUD)");
            c.M.StageNames = names.ToArray();
        }

        private static List<Pt2> Ngon(int k, double r, double rot)
        {
            List<Pt2> p = new List<Pt2>();
            // Vertices lie on a circle of radius r, starting at angle rot and stepping
            // counter-clockwise.
            for (int i = 0; i < k; i++) { double t = rot + 2 * Math.PI * i / k; p.Add(new Pt2(Math.Cos(t) * r, Math.Sin(t) * r)); }
            return p;
        }

        /// <summary>
        /// Builds one petal as nSec banded sections along a quadratic Bezier in (radius, height).
        /// The start point is (R0, 0), the control point (Rc, Zc) and the end point (Rt, Zt). The
        /// petal is rotated by ang about Z and lifted by z0. th is the band thickness.
        /// </summary>
        private static OrgLoft Petal(PetalRing pr, double ang, double hw, double th, double z0, int nSec, int nPts)
        {
            OrgLoft L = new OrgLoft();
            double ca = Math.Cos(ang), sa = Math.Sin(ang);
            for (int k = 0; k < nSec; k++)
            {
                // t stops at 0.97, so the last section sits just short of the tip, where the width
                // would vanish.
                double t = 0.97 * k / (nSec - 1), it = 1 - t;
                // At t = 0.5 the radius is 0.25 R0 + 0.5 Rc + 0.25 Rt.
                double r = it * it * pr.R0 + 2 * it * t * pr.Rc + t * t * pr.Rt;
                double z = 2 * it * t * pr.Zc + t * t * pr.Zt;
                // Width narrows as (1-t)^0.62 with a slight mid bulge. The +0.15 keeps it above
                // zero.
                double hwk = hw * Math.Pow(it, 0.62) * (0.86 + 0.14 * Math.Sin(Math.PI * t)) + 0.15;
                // Cupping depth is 32% of the local half-width, and its sign follows Cup.
                double curv = 0.32 * hwk * pr.Cup;
                List<P3> soft = new List<P3>(nPts), hard = new List<P3>(nPts);
                for (int j = 0; j < nPts; j++)
                {
                    double s = -1 + 2 * j / (double)(nPts - 1);
                    // Across s from -1 to 1, the petal's middle is set curv in from its edges; y
                    // is the lateral offset.
                    double x = r - curv * (1 - s * s), y = s * hwk;
                    // dfds is the slope dx/dy of the cupped section. The normal (1, -dx/dy) is
                    // normalised, and the inner face is offset th along it, with Cup = -1 sending
                    // it the other way.
                    double dfds = (0 - curv) * (-2 * s) / hwk, dxs = 1, dzs = 0 - dfds;
                    double L2 = Math.Sqrt(dxs * dxs + dzs * dzs); dxs /= L2; dzs /= L2;
                    double xi = x - dxs * th * pr.Cup, yi = y - dzs * th * pr.Cup;
                    // Rotates the local (x, y) by ang about Z. All points of one section share the
                    // height z + z0.
                    soft.Add(V(x * ca - y * sa, x * sa + y * ca, z + z0));
                    hard.Add(V(xi * ca - yi * sa, xi * sa + yi * ca, z + z0));
                }
                L.Secs.Add(Band(soft, hard));
            }
            return L;
        }

        // Sphere: a sphere of radius d cut by the ground so that its height is h, with an optional
        // plaza disc and meridian and parallel skin lines.
        private static void Sphere(Ctx c)
        {
            MassFormParameters P = c.P; OrgSpec s = c.S;
            // The height is held below 99.5% of the diameter, and drop is the centre height above
            // ground. For example, Sz = Hz = 1 gives d = 78.5, h = 111.6 and drop = 33.1.
            double d = 78.5 * c.Sz, h = Math.Min(111.6 * c.Hz, 2 * d * 0.995), drop = h - d;
            OrgRevolve sph = SphereCap(0, 0, d, drop, c.N(24), 0, 1);
            c.M.Revolves.Add(sph);
            // Radius of the circle where the sphere meets the ground, about 71.2 in that example.
            double sr = Sq(d * d - drop * drop);
            // The plaza is a 0.6-thick disc reaching plz past the sphere's foot, built only when
            // option 1 exceeds 0.5.
            if (P.OBase && Opt(P, s, 1) > 0.5)
            {
                double plz = Opt(P, s, 1) * c.Sz;
                List<P3> a = Circle(0, 0, 0, sr + plz, c.N(64)), b = Circle(0, 0, 0.6, sr + plz, c.N(64));
                c.M.Lofts.Add(RingLoft(new List<List<P3>>() { a, b }, 2, 0));
            }
            if (P.OSkin)
            {
                int lons = Math.Max(4, CountOpt(P, s)), lats = Math.Max(2, (int)Opt(P, s, 0));
                double off = 0.35;
                // aTop is the latitude angle of the ground circle, asin(-drop/d), about -24.9° in
                // the example.
                double aTop = Math.Asin(Cl((0 - drop) / d, -1, 1));
                P3 C = V(0, 0, drop);
                for (int i = 0; i < lons; i++)
                {
                    double th = 2 * Math.PI * i / lons;
                    List<P3> poly = new List<P3>(); int n = 20;
                    for (int j = 0; j <= n; j++)
                    {
                        // Meridians run from the ground to 98% of the way to the pole, so they
                        // never meet at one point. They sit off units outside the surface.
                        double a = aTop + (Math.PI / 2 - aTop) * j / n * 0.98;
                        poly.Add(V(Math.Cos(th) * Math.Cos(a) * (d + off), Math.Sin(th) * Math.Cos(a) * (d + off), drop + Math.Sin(a) * (d + off)));
                    }
                    Polyline(c.M, poly, C);
                }
                for (int i = 1; i <= lats; i++)
                {
                    // Latitude circles are spaced evenly strictly between the ground and the pole,
                    // then closed by repeating the first point.
                    double a = aTop + (Math.PI / 2 - aTop) * i / (lats + 1);
                    List<P3> poly = Circle(0, 0, drop + Math.Sin(a) * (d + off), Math.Cos(a) * (d + off), Math.Max(16, lons));
                    poly.Add(poly[0]); Polyline(c.M, poly, C);
                }
            }
            c.M.StageNames = new[] { "PLAZA", "THE SPHERE" };
        }

        // Louvre: a shallow domed disc raised on piers, its underside a flatter arc th below the
        // crown, over randomly placed non-overlapping blocks, with optional crossing skin lines.
        private static void Louvre(Ctx c)
        {
            MassFormParameters P = c.P; OrgSpec s = c.S;
            // Rb is half the diameter option, H is the dome's rise, d is the rim height above
            // ground, and th is the crown thickness, capped below.
            double Rb = Opt(P, s, 0) / 2 * c.Sz, H = Opt(P, s, 1) * c.Hz, d = Opt(P, s, 2) * c.Hz, th = Opt(P, s, 3);
            th = Math.Min(th, H + d * 0.5);
            double zt = d + H;
            // Radius of the circle through the rim and a crown H higher, (Rb² + H²)/(2H). For
            // example, Rb = 90 and H = 18 give 234.
            double Rd = (Rb * Rb + H * H) / (2 * H);
            int ns = c.N(28);
            List<P3> cur = new List<P3>(), drm = new List<P3>();
            for (int i = 0; i <= ns; i++)
            {
                double r = Rb * (1 - i / (double)ns);
                cur.Add(V(r, 0, zt - Rd + Sq(Rd * Rd - r * r)));
            }
            // The underside edge sits below the rim height d by the smaller of 0.35 th and 1.5.
            double edgeLow = d - Math.Min(th * 0.35, 1.5);
            double lowRise = zt - th - edgeLow;
            // An underside rise of 0.2 or less is treated as flat at edgeLow, and Rl is then only
            // a placeholder.
            double Rl = lowRise > 0.2 ? (Rb * Rb + lowRise * lowRise) / (2 * lowRise) : 1e6;
            for (int i = 0; i <= ns; i++)
            {
                double r = Rb * i / ns;
                drm.Add(lowRise > 0.2 ? V(r, 0, zt - th - Rl + Sq(Rl * Rl - r * r)) : V(r, 0, edgeLow));
            }
            // Endpoints are pinned exactly, so the joining segments meet the arcs. The profile
            // runs rim to crown, down th on the axis, underside centre to rim, then up the rim
            // edge. It is closed before it is revolved.
            cur[0] = V(Rb, 0, d); cur[ns] = V(0, 0, zt);
            drm[0] = V(0, 0, zt - th); drm[ns] = V(Rb, 0, edgeLow);
            OrgRevolve dome = new OrgRevolve { Stage = 3 };
            dome.Profile.Add(new OrgCurve(cur, true));
            dome.Profile.Add(new OrgCurve(new List<P3>() { cur[ns], drm[0] }, false));
            dome.Profile.Add(new OrgCurve(drm, true));
            dome.Profile.Add(new OrgCurve(new List<P3>() { drm[ns], cur[0] }, false));
            c.M.Revolves.Add(dome);
            // yv gives the underside height at radius r and is used to size the piers and blocks.
            Func<double, double> yv = r => (lowRise > 0.2 ? zt - th - Rl + Sq(Rl * Rl - r * r) : edgeLow);
            if (P.OBase)
            {
                for (int k = 0; k < 4; k++)
                {
                    double ang = Math.PI / 4 + k * Math.PI / 2, rr = Rb * 0.6;
                    // Four 6.5-square piers at 45° + k·90°, at 0.6 Rb, are rotated to their angle
                    // and run 0.3 into the underside.
                    c.M.Lofts.Add(Prism(Rect(Math.Cos(ang) * rr, Math.Sin(ang) * rr, 6.5, 6.5, ang), 0, yv(rr) + 0.3, 0, 2));
                }
                List<P3> a = Circle(0, 0, -0.6, Rb * 1.18, c.N(64)), b = Circle(0, 0, 0, Rb * 1.18, c.N(64));
                c.M.Lofts.Add(RingLoft(new List<List<P3>>() { a, b }, 3, 0));
            }
            int np = CountOpt(P, s);
            // Rejection sampling with a seed from P.Seed, so the layout repeats. It stops at np
            // blocks or after np × 60 tries.
            System.Random rng = new System.Random(P.Seed + 11);
            List<double[]> placed = new List<double[]>();
            int guard = 0;
            while (placed.Count < np && guard++ < np * 60)
            {
                double sx = (10 + rng.NextDouble() * 18) * c.Sz, sy = (10 + rng.NextDouble() * 18) * c.Sz;
                // The square root of a uniform draw spreads centres evenly by area, within 0.88
                // Rb.
                double px = rng.NextDouble() * Math.PI * 2, rr = Math.Sqrt(rng.NextDouble()) * Rb * 0.88;
                double ppx = Math.Cos(px) * rr, ppy = Math.Sin(px) * rr;
                // These two draws are discarded, but they still advance the sequence used by later
                // draws.
                rng.Next(4); rng.NextDouble();
                double r = Math.Sqrt(sx * sx + sy * sy) / 2;
                // Rejects a block whose bounding circle reaches past 1.02 Rb.
                if (rr + r > Rb * 1.02) continue;
                bool hit = false;
                foreach (double[] q in placed)
                    if (Math.Abs(ppx - q[0]) < (sx + q[2]) / 2 + 4 && Math.Abs(ppy - q[1]) < (sy + q[3]) / 2 + 4) { hit = true; break; }
                if (hit) continue;
                // The height is random between 8 and 22 Hz, but stays 2 below the underside at the
                // block's outer reach. Blocks shorter than 4 are dropped.
                double z = Math.Min(yv(Math.Min(Rb, rr + r)) - 2, (8 + rng.NextDouble() * 14) * c.Hz);
                if (z < 4) continue;
                placed.Add(new double[] { ppx, ppy, sx, sy });
                c.M.Lofts.Add(Prism(Rect(ppx, ppy, sx, sy, 0), 0, z, 2, 1));
            }
            if (P.OSkin)
            {
                double pw = 11 * c.Sz, sag = 0.4;
                for (int k = 0; k < 3; k++)
                {
                    // Three families of parallel chords at 15°, 75° and 135°, spaced 11 Sz apart,
                    // are draped 0.4 above the upper dome.
                    double ang = k * Math.PI / 3 + Math.PI / 12, ax = Math.Cos(ang), ay = Math.Sin(ang);
                    double fx = -ay, fy = ax;
                    for (double t = -Rb; t <= Rb; t += pw)
                    {
                        double half = Sq(Rb * Rb - t * t);
                        // Chords shorter than one spacing are skipped. The rest get a point about
                        // every 7 units.
                        if (half < pw * 0.5) continue;
                        int n = Math.Max(2, (int)(2 * half / 7));
                        List<P3> poly = new List<P3>();
                        for (int q = 0; q <= n; q++)
                        {
                            double l = -half + 2 * half * q / n;
                            double px = fx * t + ax * l, py = fy * t + ay * l, r = Math.Min(Rb, Math.Sqrt(px * px + py * py));
                            poly.Add(V(px, py, zt - Rd + Sq(Rd * Rd - r * r) + sag));
                        }
                        Polyline(c.M, poly, V(0, 0, zt - Rd));
                    }
                }
            }
            c.M.StageNames = new[] { "SEA AND PLAZA", "MUSEUM CITY", "PIERS", "THE DOME" };
        }

        // Bird's Nest: an elliptical bowl whose rim rises toward the long ends, swept as one closed
        // loft, with an optional lattice of crossing strands over its surface.
        private static void BirdsNest(Ctx c)
        {
            MassFormParameters P = c.P; OrgSpec s = c.S;
            double A = 166.5 * c.Sz, B = 148 * c.Sz, H = 69.2 * c.Hz;
            double fulness = Opt(P, s, 0) / 100, lift = Opt(P, s, 1) * c.Hz, out_ = Opt(P, s, 2) / 100;
            // The roof opening's semi-axes scale with fulness and are clamped between a floor and
            // 80% of the outer ones.
            double a2 = Cl(92.6 * fulness * c.Sz, 30, A * 0.8), b2 = Cl(63.7 * fulness * c.Sz, 20, B * 0.8);
            int S = c.N(56);
            // SR is the polar radius of an ellipse with semi-axes a and b: a at f = 0 and b at f =
            // π/2.
            Func<double, double, double, double> SR = (a, b, f) => a * b / Math.Sqrt(Math.Pow(b * Math.Cos(f), 2) + Math.Pow(a * Math.Sin(f), 2));
            OrgLoft bowl = new OrgLoft { Wrap = true, Stage = 1 };
            List<List<P3>> rings = new List<List<P3>>();
            for (int j = 0; j < S; j++)
            {
                double th = 2 * Math.PI * j / S, ct = Math.Cos(th), st = Math.Sin(th);
                double Ra = SR(A, B, th), Rb2 = SR(a2, b2, th);
                // The rim height is H - lift along X (th = 0 or π, outer radius A) and H along Y
                // (th = ±π/2, radius B).
                double zTop = H - lift + lift * (1 - Math.Cos(2 * th)) / 2;
                Func<double, double, P3> at = (rr, zz) => V(ct * rr, st * rr, zz);
                List<P3> outer = new List<P3>(), inner = new List<P3>();
                int n = c.N(10), ni = c.N(8);
                for (int k = 0; k <= n; k++)
                {
                    double f = k / (double)n;
                    double back = zTop * 0.86 * f;
                    // The outer wall rises to 86% of zTop and bulges outward by out_ near its
                    // middle.
                    double rOut = Ra * (0.955 + out_ * Math.Sin(Math.PI * f * 0.9) + 0.045 * f);
                    outer.Add(at(rOut, back));
                }
                P3 lip = outer[outer.Count - 1];
                double rIn = Ra * (1 + out_ * Math.Sin(Math.PI * 0.9) * 0.6);
                List<P3> front = new List<P3>() { lip };
                for (int k = 1; k <= ni; k++)
                {
                    double f = k / (double)ni;
                    double r = rIn + (Rb2 - rIn) * f;
                    // The roof climbs to zTop by f ≈ 0.45. From f = 0.45 onward it drops linearly
                    // by up to 3.5 Hz, reaching zTop - 3.5 Hz at the opening.
                    double zt2 = zTop * 0.86 + (zTop - zTop * 0.86) * Math.Sin(Math.PI / 2 * Math.Min(1, f * 2.2)) - 3.5 * c.Hz * Math.Max(0, f - 0.45) / 0.55;
                    front.Add(at(r, zt2));
                }
                // The wall and roof are joined without repeating the lip point.
                inner.AddRange(outer); inner.AddRange(front.GetRange(1, front.Count - 1));
                P3 bot = inner[inner.Count - 1];
                double gap = 11 * c.Hz;
                // Closes each section below the roof: down gap from the opening edge, out to a mid
                // radius at 62% of zTop, to feet at 0.55 Ra, then to ground and back to the wall's
                // foot.
                P3 b1 = at(Rb2, bot.Z - gap), b2p = at(Rb2 + (Ra - Rb2) * 0.5, zTop * 0.62), feet = at(Ra * 0.55, 4 * c.Hz), heel = at(Ra * 0.55, 0);
                bowl.Secs.Add(Runs(inner, true,
                    new List<P3>() { bot, b1 }, false,
                    new List<P3>() { b1, b2p }, false,
                    new List<P3>() { b2p, feet }, false,
                    new List<P3>() { feet, heel }, false,
                    new List<P3>() { heel, inner[0] }, false));
                rings.Add(inner);
            }
            c.M.Lofts.Add(bowl);
            if (P.OSkin)
            {
                int n = Math.Max(4, CountOpt(P, s));
                System.Random r = new System.Random(P.Seed + 5);
                int S2 = rings[0].Count;
                for (int dir = -1; dir <= 1; dir += 2)
                    for (int i = 0; i < n; i++)
                    {
                        // Each strand starts near fraction i/n of the loop with jitter, and twists
                        // 11–17% of the loop around its length. dir gives the two crossing
                        // families.
                        double f = (i + r.NextDouble() * 0.6) / n, off = dir * (0.11 + 0.06 * r.NextDouble());
                        List<P3> poly = new List<P3>();
                        for (int j = 0; j < S2; j++)
                        {
                            // pos is wrapped into [0, S), so strands may cross the seam between
                            // the last and first sections.
                            double pos = ((f + off * j / (S2 - 1)) % 1 + 1) % 1 * S;
                            int j0 = (int)Math.Floor(pos) % S, j1 = (j0 + 1) % S; double t = pos - Math.Floor(pos);
                            P3 p0 = rings[j0][j], p1 = rings[j1][j];
                            // Interpolates linearly between neighbouring sections at the same
                            // profile index.
                            P3 p = p0 + (p1 - p0) * t;
                            P3 o = V(p.X, p.Y, 0).Unit;
                            // Pushes each strand point 0.9 outward horizontally, so it stands off
                            // the bowl surface.
                            poly.Add(p + o * 0.9);
                        }
                        Polyline(c.M, poly, V(0, 0, H * 0.3));
                    }
            }
            c.M.StageNames = new[] { "BOWL", "BOWL AND ROOF" };
        }
    }
}
