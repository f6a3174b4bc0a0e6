/*
 * Builds an architectural canopy into an OrganicResult in two passes over one parametric surface:
 * first the cover chosen by p.Cover (sheet meshes, module prisms or grids of members just under
 * the skin), then the structure chosen by p.Support (posts, trusses, cables, space frames and so
 * on). Two local helpers carry most of the geometry: beam adds one rectangular member through
 * AddMember, and g splits a surface curve into straight members hung a set depth below it. Between
 * the passes the surface delegate S is swapped for one lowered by the cover's seat depth, and the
 * shared drop under is reset to zero, so all later structure sits below the cover. Sheets go to
 * Main or Second, glazing modules to SecondPrisms, round members to Tubes and some of their centre
 * lines to Lines.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static partial class OrganicModel
    {
        private static void Architectural(OrganicParameters p, OrganicResult r)
        {
            bool round = Round(p.Form);
            // (u, v) -> surface point: the form's own surface, which round forms lay out in polar
            // coordinates round the centre
            Func<double, double, P3> S = (u, v) => ArchSurface(p, u, v);

            double W = p.Width, D = p.Depth;
            // topZ is the canopy's top level once Funnel lifts it; mast tops for Cables and
            // TensionRing are measured from it.
            double topZ = p.Height + Math.Max(0, p.Funnel);
            // Inputs are clamped: spacing no finer than 0.25, post spacing at least 1.5, and the
            // open fraction held to 0..0.9 so some band always stays covered.
            double spacing = Math.Max(0.25, p.Spacing);
            double post = Math.Max(1.5, p.Size);
            double open = Math.Max(0, Math.Min(0.9, p.Open));
            // v6 is where the covered band starts in v on non-round forms; round forms use the
            // whole v range. With Open = 0.3 the band runs from v = 0.3 to 1.
            double v6 = round ? 0.0 : open;

            // Round forms take a fixed 48 by 18 grid; others take about one division per 0.6 of
            // width or depth, clamped, so W = 12 gives nu = 20.
            int nu = round ? 48 : Math.Max(12, Math.Min(64, (int)(W / 0.6)));
            int nv = round ? 18 : Math.Max(8, Math.Min(48, (int)(D / 0.6)));
            // Wave-like forms get at least 16 divisions per wave so the folds are resolved; Waves
            // = 3 lifts nu to 48.
            if (p.Form == CanopyForm.Wave || p.Form == CanopyForm.Folded || p.Form == CanopyForm.RidgeValley || p.Form == CanopyForm.Origami)
            { nu = Math.Max(nu, (int)(p.Waves * 16)); }

            // structural (spine / rib) curve at parameter u, samples v
            Func<double, double, P3> Sc = (uu, vv) => S(uu, v6 + (1 - v6) * vv);

            int beams = 0;

            // cover seat just under the surface
            double cover = p.Cover == CanopyCover.OpenFrame ? 0 : (p.Cover == CanopyCover.Solid ? Math.Max(0.08, p.Thickness)
                         : p.Cover == CanopyCover.Fabric ? 0.015 : p.Cover == CanopyCover.Metal ? 0.03 : (p.Cover == CanopyCover.Glass || p.Cover == CanopyCover.Polycarbonate || p.Cover == CanopyCover.DoubleSkin) ? 0.025
                         : p.Cover == CanopyCover.Perforated ? 0.06 : p.Cover == CanopyCover.Louvers ? 0.13 : p.Cover == CanopyCover.TimberSlats ? 0.08
                         : p.Cover == CanopyCover.Photovoltaic || p.Cover == CanopyCover.Media ? 0.045 : p.Cover == CanopyCover.PerforatedShell ? Math.Max(0.03, p.Thickness) : 0);
            // under is the extra drop g adds below every curve it follows; it starts at the seat
            // depth and is set to 0 once S itself has been lowered.
            double under = cover;
            // role 0 is Main and role 2 is Structure in MemberRoles.
            Action<P3, P3, P3, double, double, int> beam = (a, b, up, th, pro, role) => AddMember(r, a, b, up, th, pro, (MemberRoles)role);
            // g cuts the curve at t = k/n into n straight members, each moved down by under + drop
            // with +Z as up. The lambda captures the variable under, so resetting it changes every
            // later call.
            Action<Func<double, P3>, int, double, double, double, int> g = (curve, n, th, pro, drop, role) =>
            {
                P3 down = new P3(0, 0, under + drop);
                for (int k = 1; k <= n; k++)
                {
                    beam(curve((double)(k - 1) / n) - down, curve((double)k / n) - down, new P3(0, 0, 1), th, pro, role);
                }
            };

            // The switch below has no case for PerforatedShell, so this call builds that skin and
            // only the structure pass adds to it.
            if (p.Cover == CanopyCover.PerforatedShell)
            {
                PerforatedShell(p, r, Sc, round, Math.Max(0.03, p.Thickness));
            }

            // ---- the canopy itself ----
            switch (p.Cover)
            {
                case CanopyCover.Solid:
                case CanopyCover.Glass:
                case CanopyCover.Polycarbonate:
                case CanopyCover.Metal:
                case CanopyCover.Fabric:
                case CanopyCover.DoubleSkin:
                    {
                        // Sheet thickness, matching the seat depth picked for the same cover
                        // above.
                        double T = p.Cover == CanopyCover.Solid ? Math.Max(0.08, p.Thickness) : p.Cover == CanopyCover.Fabric ? 0.015 : p.Cover == CanopyCover.Metal ? 0.03 : 0.025;
                        Func<double, double, P3> at = Sc;
                        // Fabric on non-round forms is lifted between bays by 2% of |Y| times
                        // |cos(u·bays·π)|, highest at u = k/bays and zero midway, and not at all
                        // where |v − 0.5|·2 > 0.99, so the edges stay on the surface. With W = 12
                        // and post 3, bays = 4, and at |Y| = 5 the peak lift is 0.1.
                        if (p.Cover == CanopyCover.Fabric && !round)
                        {
                            // stretch bays
                            int bays = Math.Max(1, (int)Math.Round(W / post));
                            at = (u, v) =>
                            {
                                P3 q = Sc(u, v);
                                return q + new P3(0, 0, Math.Abs(q.Y) * 0.02 * Math.Abs(Math.Cos(u * bays * Math.PI)) * (Math.Abs(v - 0.5) * 2 > 0.99 ? 0 : 1));
                            };
                        }
                        Mesh3 sheetMesh = Sheet(at, nu, nv, (u, v) => T, round, true);
                        // Glass, polycarbonate and double-skin sheets go to Second, the rest to
                        // Main.
                        if (p.Cover == CanopyCover.Glass || p.Cover == CanopyCover.Polycarbonate || p.Cover == CanopyCover.DoubleSkin)
                        {
                            r.Second.Add(sheetMesh);
                        }
                        else
                        {
                            r.Main.Add(sheetMesh);
                        }

                        if (p.Cover == CanopyCover.Glass || p.Cover == CanopyCover.DoubleSkin)
                        {
                            // Grid lengths: round forms use π(W + D)/2 round the rim and the
                            // larger half-size across; others the width and the covered band
                            // depth. uLen = 10 with spacing 1.5 gives su = 7.
                            double uLen = round ? Math.PI * (W + D) / 2 : W;
                            double vLen = round ? Math.Max(W, D) / 2 : D * (1 - v6);
                            int su = Math.Max(2, Math.Min(60, (int)Math.Round(uLen / spacing)));
                            int sv = Math.Max(1, Math.Min(40, (int)Math.Round(vLen / spacing)));
                            for (int i = 0; i <= su; i++)
                            {
                                double u = (double)i / su;
                                // On round forms u = 1 comes back round to u = 0, so this line
                                // would repeat the first one.
                                if (round && i == su) { break; }
                                g(t => Sc(u, t), 10, 0.05, 0.10, 0.060, 2);
                            }
                            // Round forms start at j = 1 because ring j = 0 would run round v = 0,
                            // which the structure code treats as the centre point.
                            for (int j = (round ? 1 : 0); j <= sv; j++)
                            {
                                double vv = (double)j / sv;
                                g(t => Sc(t, vv), round ? 32 : 12, 0.05, 0.10, 0.060, 2);
                            }
                        }

                        if (p.Cover == CanopyCover.Polycarbonate)
                        {
                            // Polycarbonate gets only purlins across u, spaced no closer than 0.6.
                            int segv = Math.Max(1, Math.Min(40, (int)Math.Round(D * (1 - v6) / Math.Max(0.6, spacing))));
                            for (int j = 0; j <= segv; j++)
                            {
                                double vv = (double)j / segv;
                                g(t => Sc(t, vv), 12, 0.06, 0.12, 0.08, 2);
                            }
                        }

                        if (p.Cover == CanopyCover.DoubleSkin)
                        {
                            // Double skin adds a second layer of Main-role ribs 0.6 below the
                            // seat, about one per 0.5 of width.
                            int suB = Math.Max(4, Math.Min(50, (int)(W / 0.5)));
                            for (int i = 0; i <= suB; i++)
                            {
                                double u = (double)i / suB;
                                g(t => Sc(u, t), 10, 0.03, 0.20, 0.6, 0);
                            }
                        }
                        break;
                    }

                case CanopyCover.Perforated:
                    {
                        // Perforated cover is a fine grid of thin Main members; the hole size is
                        // 35% of spacing but not under 0.25.
                        double hole = Math.Max(0.25, spacing * 0.35);
                        int suP = Math.Max(4, Math.Min(90, (int)((round ? Math.PI * (W + D) / 2 : W) / hole)));
                        int svP = Math.Max(3, Math.Min(60, (int)((round ? Math.Max(W, D) / 2 : D) / hole)));
                        for (int i = 0; i <= suP; i++)
                        {
                            double u = (double)i / suP;
                            if (round && i == suP) { break; }
                            g(t => Sc(u, t), 10, 0.03, 0.05, 0, 0);
                        }
                        for (int j = (round ? 1 : 0); j <= svP; j++)
                        {
                            double vv = (double)j / svP;
                            // The lines at fixed v drop 0.03 while those at fixed u drop 0, so the
                            // two directions lie in separate layers.
                            g(t => Sc(t, vv), round ? 24 : 10, 0.03, 0.05, 0.03, 0);
                        }
                        break;
                    }

                case CanopyCover.Louvers:
                case CanopyCover.TimberSlats:
                    {
                        bool timber = p.Cover == CanopyCover.TimberSlats;
                        // Blade pitch is a quarter of spacing for timber and 35% for louvers,
                        // never under 0.12; sv rows fill the covered band depth.
                        double glen = Math.Max(0.12, timber ? (spacing * 0.25) : (spacing * 0.35));
                        int sv = Math.Max(2, Math.Min(140, (int)(D * (1 - v6) / glen)));
                        // LouverAngle is given in degrees.
                        double pitch = p.LouverAngle * Math.PI / 180.0;
                        for (int j = 0; j <= sv; j++)
                        {
                            double vv = (double)j / sv;
                            // Each row is cut into seg straight blades: 24 round the rim, or nu/6
                            // clamped to 1..10.
                            int seg = round ? 24 : Math.Max(1, Math.Min(10, nu / 6));
                            for (int i = 0; i < seg; i++)
                            {
                                double ua = (double)i / seg;
                                double ub = (double)(i + 1) / seg;
                                P3 a = Sc(ua, vv);
                                P3 b = Sc(ub, vv);
                                // The normal is sampled at the blade's middle, with band vv
                                // converted back to surface v the same way Sc does it.
                                P3 nor = SurfaceNormal(p, (ua + ub) / 2, v6 + (1 - v6) * vv);
                                P3 edgeD = b - a;
                                // axis = edge × normal is perpendicular to both the blade and the
                                // normal; up then tilts the normal toward axis by pitch, so an
                                // angle of 0 stands the blade's profile along the normal and 90
                                // lays it along axis.
                                edgeD = Cross(edgeD.Unit, nor);
                                P3 axis = edgeD.Unit;
                                edgeD = nor * Math.Cos(pitch) + axis * Math.Sin(pitch);
                                P3 up = edgeD.Unit;
                                beam(a, b, up, timber ? 0.050 : 0.025, timber ? 0.10 : 0.22, 0);
                            }
                        }
                        // Carrier beams under the blades, one per post spacing plus one; the last
                        // is skipped on round forms because it would repeat u = 0.
                        int bays = Math.Max(2, (int)Math.Round(W / post) + 1);
                        for (int b = 0; b < bays; b++)
                        {
                            double uu = (double)b / (bays - 1);
                            if (round && b == bays - 1) { break; }
                            g(t => Sc(uu, t), 10, 0.10, 0.25, 0.16, 2);
                        }
                        break;
                    }

                case CanopyCover.Photovoltaic:
                case CanopyCover.Media:
                    {
                        double cellW = p.Cover == CanopyCover.Photovoltaic ? 1.70 : 1.0; // m, glass module width
                        double cellH = p.Cover == CanopyCover.Photovoltaic ? 1.05 : 1.0; // m, glass module height
                        double gap = 0.04;
                        double uLen = round ? Math.PI * (W + D) / 2 : W;
                        double vLen = round ? Math.Max(W, D) / 2 : D * (1 - v6);
                        // Only whole modules are counted: W = 10 with 1.70 + 0.04 per module gives
                        // su = 5.
                        int su = Math.Max(1, Math.Min(60, (int)(uLen / (cellW + gap))));
                        int sv = Math.Max(1, Math.Min(40, (int)(vLen / (cellH + gap))));
                        for (int a = 0; a < su; a++)
                        {
                            for (int b = 0; b < sv; b++)
                            {
                                // Each module is inset 2% of its cell in u and 3% in v, which
                                // leaves the gaps between neighbours.
                                double ua = (a + 0.02) / su, ub = (a + 0.98) / su;
                                double va = (b + 0.03) / sv, vb = (b + 0.97) / sv;
                                List<P3> quad = new List<P3> { Sc(ua, va), Sc(ub, va), Sc(ub, vb), Sc(ua, vb) };
                                P3 proj = quad[1] - quad[0];
                                // Cells with an edge shorter than 0.05 are skipped so no sliver
                                // prism is made.
                                if ((proj.Len < 0.05) || ((quad[3] - quad[0]).Len < 0.05)) { continue; }
                                List<P3> plate = new List<P3>();
                                // The prism runs from a copy 0.04 below up to the surface quad
                                // itself.
                                foreach (P3 t in quad) { plate.Add(t - new P3(0, 0, 0.04)); }
                                r.SecondPrisms.Add(new Prism3 { A = plate, B = quad });
                            }
                        }
                        // Purlins at every cell boundary, sv + 1 lines from v = 0 to 1.
                        int purlins = Math.Max(1, sv);
                        for (int pp = 0; pp <= purlins; pp++)
                        {
                            double vv = (double)pp / purlins;
                            g(t => Sc(t, vv), round ? 24 : 10, 0.06, 0.12, 0.06, 2);
                        }
                        break;
                    }
            }

            // Top keeps the original delegate; defining the new S through S itself would make it
            // call itself without end. Since Sc reaches S through the captured variable, Sc is
            // lowered by the cover too.
            Func<double, double, P3> Top = S; // primary top surface
            if (cover > 0) { S = (u, v) => Top(u, v) - new P3(0, 0, cover); } // plane used by supports
            // The cover drop now lives in S, so g must not add it a second time.
            under = 0;

            // ---- structure ----
            double colR = Math.Max(0.06, p.ColumnRadius);
            bool edgeBeams = p.Support != CanopySupport.None && p.Support != CanopySupport.TensionRing && (p.Cover != CanopyCover.Fabric || (p.Form != CanopyForm.Hypar && p.Form != CanopyForm.MultiPeak)) && !round;
            // A 0.062 offset divided by the span, so the perimeter beams sit just inside the
            // edges; W = 10 gives inU = 0.0062.
            double inU = 0.062 / Math.Max(0.5, W), inV = 0.062 / Math.Max(0.5, D * (1 - v6));
            // col drops a tube from q straight down to z = 0, its second radius widened by
            // min(0.06, rr/2); rr = 0.1 gives 0.15.
            Action<P3, double> col = (q, rr) => r.Tubes.Add(new Tube3(q, new P3(q.X, q.Y, 0), rr, rr + Math.Min(0.06, rr * 0.5)));
            // segs gives 36 on round forms, otherwise one per post spacing clamped to 2..24; W =
            // 12 with post 3 gives 4.
            Func<double, int> segs = len => round ? 36 : Math.Max(2, Math.Min(24, (int)(len / post)));
            // Fabric on Hypar or MultiPeak hangs from edge cables instead of perimeter beams.
            bool hypar = p.Cover == CanopyCover.Fabric && (p.Form == CanopyForm.Hypar || p.Form == CanopyForm.MultiPeak);
            bool want = p.Support != CanopySupport.None && p.Support != CanopySupport.TensionRing && !hypar;
            // A butterfly on posts that is deeper than 1.2 times its width gets a valley beam and
            // a central row of posts instead of edge posts.
            bool bfly = p.Form == CanopyForm.Butterfly && p.Support == CanopySupport.Posts && D > W * 1.2;
            if (want && !round)
            {
                // Perimeter beams along both band edges in v and both edges in u; the u-edge beams
                // take one member per 2 of depth, at least 6.
                g(t => Sc(t, inV), 14, 0.12, 0.30, 0.15, 2);
                g(t => Sc(t, 1 - inV), 14, 0.12, 0.30, 0.15, 2);
                g(t => Sc(inU, t), Math.Max(6, (int)(D / 2)), 0.12, 0.30, 0.15, 2);
                g(t => Sc(1 - inU, t), Math.Max(6, (int)(D / 2)), 0.12, 0.30, 0.15, 2);
                if (bfly)
                {
                    g(t => Sc(0.5, t), Math.Max(6, (int)(D / 2)), 0.16, 0.40, 0.20, 2);
                }
            }

            if (hypar)
            {
                // Each row is {u0, v0, u1, v1}: the v = 0, v = 1, u = 0 and u = 1 edges, each
                // traced in 20 segments as cable tubes plus their centre lines.
                double[][] rc = { new double[] { 0, 0, 1, 0 }, new double[] { 0, 1, 1, 1 }, new double[] { 0, 0, 0, 1 }, new double[] { 1, 0, 1, 1 } };
                foreach (double[] c0 in rc)
                {
                    P3 v0 = new P3(0, 0, 0);
                    for (int i = 0; i <= 20; i++)
                    {
                        double t = i / 20.0;
                        P3 v1 = S(c0[0] + (c0[2] - c0[0]) * t, c0[1] + (c0[3] - c0[1]) * t);
                        if (i > 0)
                        {
                            r.Tubes.Add(new Tube3(v0, v1, 0.018, 0.018));
                            r.Lines.Add(new List<P3> { v0, v1 });
                        }
                        v0 = v1;
                    }
                }
            }

            switch (p.Support)
            {
                case CanopySupport.Posts:
                    if (round)
                    {
                        // segs returns 36 on round forms, so 36 posts stand just inside the rim at
                        // v = 0.98, 0.2 lower, with a ring beam at mid radius.
                        int n = Math.Max(3, segs(Math.PI * (W + D) / 2));
                        for (int i = 0; i < n; i++) { col(S((double)i / n, 0.98) - new P3(0, 0, 0.2), colR); }
                        g(t => Sc(t, 0.5), 36, 0.12, 0.25, 0.15, 2);
                    }
                    else if (hypar && p.Form == CanopyForm.Hypar)
                    {
                        foreach (double[] cc in new[] { new double[] { 0, 0 }, new double[] { 1, 0 }, new double[] { 0, 1 }, new double[] { 1, 1 } })
                        {
                            P3 hp = S(cc[0], cc[1]);
                            // Corners above p.Height take thicker posts (1.3 × colR) than low
                            // corners (0.9 ×).
                            col(hp, colR * (hp.Z > p.Height ? 1.3 : 0.9));
                            // A tie runs from each corner to the ground, max(1, 0.45 × corner
                            // height) out in x and y by the corner's signs; a corner lying on an
                            // axis gets no offset in that direction.
                            P3 stub = new P3(hp.X + Math.Sign(hp.X) * Math.Max(1, hp.Z * 0.45), hp.Y + Math.Sign(hp.Y) * Math.Max(1, hp.Z * 0.45), 0);
                            r.Tubes.Add(new Tube3(hp, stub, 0.02, 0.02));
                            r.Lines.Add(new List<P3> { hp, stub });
                        }
                    }
                    else if (bfly)
                    {
                        // nd + 1 thick posts along u = 0.5 across the covered band.
                        int nd = segs(D * (1 - v6));
                        for (int i = 0; i <= nd; i++) { col(S(0.5, v6 + (1 - v6) * i / nd) - new P3(0, 0, 0.2), colR * 1.3); }
                    }
                    else
                    {
                        // Posts along both long edges; side posts between them only when the band
                        // is deeper than 1.5 post spacings, skipping j = 0 and j = nv2, which the
                        // edge rows already hold.
                        int nu2 = segs(W);
                        for (int i = 0; i <= nu2; i++)
                        {
                            double uu = (double)i / nu2;
                            col(S(uu, v6), colR);
                            col(S(uu, 1), colR);
                        }
                        int nv2 = segs(D * (1 - v6));
                        if (D * (1 - v6) > post * 1.5)
                        {
                            for (int j = 1; j < nv2; j++)
                            {
                                double vv = v6 + (1 - v6) * j / nv2;
                                col(S(0, vv), colR);
                                col(S(1, vv), colR);
                            }
                        }
                    }
                    break;

                case CanopySupport.Cantilever:
                    // a single row of cantilevered beams off the front fascia
                    for (int i = 0; i <= segs(W); i++)
                    {
                        double uu = (double)i / segs(W);
                        P3 foot = S(uu, 1.0);
                        col(foot, colR * 1.2);
                        // Each bay has a post at the front edge and a strut from 55% of that
                        // post's height to a point 45% into the band.
                        P3 b0 = new P3(foot.X, foot.Y, foot.Z * 0.55);
                        P3 b1 = S(uu, v6 + (1 - v6) * 0.45) - new P3(0, 0, 0.15);
                        beam(b0, b1, new P3(0, 0, 1), 0.12, 0.25, 2);
                        g(t => Sc(uu, t), 8, 0.10, 0.30, 0.15, 2);
                    }

                    break;
                case CanopySupport.TieRods:
                    for (int i = 0; i <= segs(W); i++)
                    {
                        double uu = (double)i / segs(W);
                        P3 top = S(uu, 1.0);
                        P3 low = S(uu, v6);
                        // Each rod hangs from a point above the front edge, raised by max(1.2,
                        // 0.45·D) and moved 0.05 in y, down to the back edge at v6; a 0.3-long
                        // plate beam caps its top.
                        P3 a = new P3(top.X, top.Y + 0.05, top.Z + Math.Max(1.2, D * 0.45));
                        r.Tubes.Add(new Tube3(a, low, 0.025, 0.025));
                        r.Lines.Add(new List<P3> { a, low });
                        beam(a - new P3(0.15, 0, 0), a + new P3(0.15, 0, 0), new P3(0, -1, 0), 0.20, 0.05, 2);
                        g(t => Sc(uu, t), 8, 0.08, 0.20, 0.12, 2);
                    }

                    break;
                case CanopySupport.Cables:
                    // Masts number half of segs(W), plus one; the divisor is held at 1, so there
                    // are at least two. W = 12 with post 3 gives 3 masts.
                    for (int i = 0; i <= Math.Max(1, segs(W) / 2); i++)
                    {
                        double uu = (double)i / Math.Max(1, segs(W) / 2);
                        P3 anchor = S(uu, 1.0);
                        // Masts stand 0.3 in y off the front edge and reach max(2, D/2) above
                        // topZ; each carries two stays, to the back edge and to mid band.
                        P3 mast = new P3(anchor.X, anchor.Y + 0.3, topZ + Math.Max(2, D * 0.5));
                        r.Tubes.Add(new Tube3(new P3(mast.X, mast.Y, 0), mast, colR * 1.3, colR));
                        r.Lines.Add(new List<P3> { new P3(mast.X, mast.Y, 0), mast });
                        foreach (double f in new[] { v6, v6 + (1 - v6) * 0.5 })
                        {
                            P3 t = S(uu, f);
                            r.Tubes.Add(new Tube3(mast, t, 0.02, 0.02));
                            r.Lines.Add(new List<P3> { mast, t });
                        }
                    }

                    break;
                case CanopySupport.Truss:
                    // Three trusses: at the back edge, the front edge and mid band.
                    foreach (double vv in new[] { v6, 1.0, (v6 + 1) / 2 })
                    {
                        int segs2 = Math.Max(4, Math.Min(40, (int)(W / 1.2)));
                        P3 prev1 = new P3(0, 0, 0);
                        P3 prev2 = new P3(0, 0, 0);
                        for (int i = 0; i <= segs2; i++)
                        {
                            double uu = (double)i / segs2;
                            P3 a = S(uu, vv) - new P3(0, 0, 0.1);
                            // The bottom chord lies max(0.5, W/18) below a top chord set 0.1 under
                            // the surface.
                            P3 c = a - new P3(0, 0, Math.Max(0.5, W / 18));
                            if (i > 0)
                            {
                                beam(prev1, a, new P3(0, 0, 1), 0.08, 0.12, 2);
                                beam(prev2, c, new P3(0, 0, 1), 0.08, 0.12, 2);
                                // The diagonal alternates: even i runs from the last top node to
                                // this bottom node, odd i from the last bottom node to this top
                                // node, which gives a zigzag web.
                                beam(i % 2 == 0 ? prev1 : prev2, i % 2 == 0 ? c : a, new P3(0, 1, 0), 0.05, 0.05, 2);
                            }
                            beam(a, c, new P3(0, 1, 0), 0.05, 0.05, 2);
                            prev1 = a; prev2 = c;
                        }
                        // Each truss rests on posts under its bottom chord at u = 0 and u = 1.
                        col(S(0, vv) - new P3(0, 0, Math.Max(0.5, W / 18)), colR);
                        col(S(1, vv) - new P3(0, 0, Math.Max(0.5, W / 18)), colR);
                    }

                    break;
                case CanopySupport.SpaceFrame:
                    // A gu by gv grid with cells at least 1.2 apart; the frame depth is min(W,
                    // D)/12 but not under 0.6.
                    int gu = Math.Max(2, Math.Min(30, (int)(W / Math.Max(1.2, spacing))));
                    int gv = Math.Max(2, Math.Min(20, (int)(D / Math.Max(1.2, spacing))));
                    double depth = Math.Max(0.6, Math.Min(W, D) / 12);
                    Func<int, int, P3> top2 = (i, j) => S((double)i / gu, v6 + (1 - v6) * j / gv);
                    // Each cell's bottom node sits under its (i, j) corner and is braced to all
                    // four top corners; bottom chords join it to the next cells' bottom nodes.
                    Func<int, int, P3> bot = (i, j) => top2(i, j) - new P3(0, 0, depth);
                    for (int i = 0; i <= gu; i++)
                    {
                        for (int j = 0; j <= gv; j++)
                        {
                            if (i < gu) { r.Tubes.Add(new Tube3(top2(i, j), top2(i + 1, j), 0.04, 0.04)); }
                            if (j < gv) { r.Tubes.Add(new Tube3(top2(i, j), top2(i, j + 1), 0.04, 0.04)); }
                            if (i < gu && j < gv)
                            {
                                P3 bm = bot(i, j);
                                foreach (P3 tt in new[] { top2(i, j), top2(i + 1, j), top2(i, j + 1), top2(i + 1, j + 1) })
                                {
                                    r.Tubes.Add(new Tube3(bm, tt, 0.035, 0.035));
                                }
                                if (i + 1 < gu) { r.Tubes.Add(new Tube3(bm, bot(i + 1, j), 0.04, 0.04)); }
                                if (j + 1 < gv) { r.Tubes.Add(new Tube3(bm, bot(i, j + 1), 0.04, 0.04)); }
                            }
                        }
                    }

                    // Columns stand under the bottom nodes of the four corner cells.
                    foreach (int[] cn in new[] { new[] { 0, 0 }, new[] { gu - 1, 0 }, new[] { 0, gv - 1 }, new[] { gu - 1, gv - 1 } })
                    {
                        col(bot(cn[0], cn[1]), colR * 1.3);
                    }

                    break;
                case CanopySupport.Diagrid:
                    if (round)
                    {
                        int rings = Math.Max(3, Math.Min(14, (int)(Math.Max(W, D) / 2 / Math.Max(0.8, spacing))));
                        // dd(ri, k) is node k of ring ri, at u = k/(6·ri) and v = ri/rings; ring
                        // ri holds 6·ri nodes and ring 0 is the single centre node.
                        Func<int, int, P3> dd = (ri, k) => S(ri == 0 ? 0 : k / (6.0 * ri), (double)ri / rings);
                        for (int ri = 1; ri <= rings; ri++)
                        {
                            int ngon = 6 * ri;
                            for (int k = 0; k < ngon; k++)
                            {
                                beam(dd(ri, k), dd(ri, k + 1), new P3(0, 0, 1), 0.08, 0.14, 2);
                                // inner is the node on ring ri − 1 at the same fraction of the way
                                // round; when the next node maps to a different inner node, a
                                // second diagonal closes the triangle. For ri = 3, k = 2 gives
                                // inner 1 and k + 1 gives 2, so node (3, 3) is also tied to (2,
                                // 1).
                                int inner = (int)Math.Round((double)k * (ri - 1) / ri);
                                beam(dd(ri, k), dd(ri - 1, ri == 1 ? 0 : inner), new P3(0, 0, 1), 0.08, 0.14, 2);
                                if (ri > 1 && (int)Math.Round((double)(k + 1) * (ri - 1) / ri) != inner)
                                {
                                    beam(dd(ri, k + 1), dd(ri - 1, inner), new P3(0, 0, 1), 0.08, 0.14, 2);
                                }
                            }
                        }
                        // segs gives 36 here, so 36 rim columns stand 0.1 below the edge.
                        int nn = Math.Max(6, segs(Math.PI * (W + D) / 2));
                        for (int k = 0; k < nn; k++) { col(S((double)k / nn, 1) - new P3(0, 0, 0.1), colR); }
                    }
                    else
                    {
                        // Two families of diagonals: dir = 1 runs u from u0 to u0 + 1 while v
                        // crosses the band, dir = −1 runs the other way, and u0 steps from −1 to 1
                        // so together they cover the band.
                        int strips = Math.Max(3, Math.Min(30, (int)(W / Math.Max(1, spacing))));
                        for (int k = -strips; k <= strips; k++)
                        {
                            double u0 = (double)k / strips;
                            foreach (int dir in new[] { 1, -1 })
                            {
                                List<P3> pts = new List<P3>();
                                for (int t = 0; t <= 16; t++)
                                {
                                    double f = t / 16.0;
                                    double uu = dir > 0 ? u0 + f : u0 + 1 - f;
                                    // Points outside 0..1 in u are dropped; uu moves one way only,
                                    // so the kept points stay contiguous. With strips = 5 and k =
                                    // −2, dir = 1 keeps t = 7 to 16.
                                    if (uu < 0 || uu > 1) { continue; }
                                    pts.Add(S(uu, v6 + (1 - v6) * f) - new P3(0, 0, 0.10));
                                }
                                for (int i = 1; i < pts.Count; i++) { beam(pts[i - 1], pts[i], new P3(0, 0, 1), 0.10, 0.20, 2); }
                            }
                        }
                        // Columns at the four corners of the covered band.
                        foreach (double[] cc in new[] { new[] { 0d, v6 }, new[] { 1d, v6 }, new[] { 0d, 1d }, new[] { 1d, 1d } })
                        {
                            col(S(cc[0], cc[1]), colR * 1.2);
                        }
                    }

                    break;
                case CanopySupport.Ribs:
                    // Rib count is W / max(0.6, spacing) clamped to 2..60, worked out again at
                    // each use; rib depth is min(W, D)/25 but at least 0.25.
                    for (int i = 0; i <= Math.Max(2, Math.Min(60, (int)(W / Math.Max(0.6, spacing)))); i++)
                    {
                        double uu = (double)i / Math.Max(2, Math.Min(60, (int)(W / Math.Max(0.6, spacing))));
                        if (round && i == Math.Max(2, Math.Min(60, (int)(W / Math.Max(0.6, spacing))))) { break; }
                        g(t => Sc(uu, t), 12, 0.12, Math.Max(0.25, Math.Min(W, D) / 25), 0.2, 2);
                        // On non-round forms every other rib lands on posts at both band edges;
                        // round forms get one thick centre post instead.
                        if (!round && i % 2 == 0)
                        {
                            col(S(uu, v6), colR);
                            col(S(uu, 1), colR);
                        }
                    }

                    if (round)
                    {
                        col(S(0, 0), colR * 1.6);
                    }

                    break;
                case CanopySupport.CentralColumn:
                    P3 apex = round ? S(0, 0) : S(0.5, 0.5);
                    col(apex, colR * 1.6);
                    int arms = Math.Max(4, p.Columns * 2);
                    // Arms spring from 72% of the column's height.
                    P3 c0 = new P3(apex.X, apex.Y, apex.Z * 0.72);
                    for (int a = 0; a < arms; a++)
                    {
                        double u = (double)a / arms;
                        // Non-round tips map the direction u·2π onto a square: dividing cos and
                        // sin by the larger of their sizes puts the tip on a square of half-side
                        // 0.48, so an arm at 45° reaches (0.98, 0.98) and one at 0° reaches (0.98,
                        // 0.5).
                        P3 tip = round ? S(u, 0.92) : S(0.5 + 0.48 * Math.Cos(Math.PI * 2 * u) / Math.Max(Math.Abs(Math.Cos(Math.PI * 2 * u)), Math.Abs(Math.Sin(Math.PI * 2 * u))),
                                                          0.5 + 0.48 * Math.Sin(Math.PI * 2 * u) / Math.Max(Math.Abs(Math.Cos(Math.PI * 2 * u)), Math.Abs(Math.Sin(Math.PI * 2 * u))));
                        beam(c0, tip - new P3(0, 0, 0.1), new P3(0, 0, 1), 0.10, 0.22, 2);
                    }

                    break;
                case CanopySupport.TensionRing:
                    {
                        // rim(t): t in [0, 1] once round the edge. Round forms run along v = 1;
                        // other forms take the four sides of the covered band in turn, a quarter
                        // of t each.
                        Func<double, P3> rim = t =>
                        {
                            // Example: t = 0.3 gives q = 1.2, so side 1 and f = 0.2, the point
                            // Sc(1, 0.2).
                            double q = 4 * (t - Math.Floor(t)), f = q - Math.Floor(q); int side = (int)q;
                            return round ? S(t, 1) : side == 0 ? Sc(f, 0) : side == 1 ? Sc(1, f) : side == 2 ? Sc(1 - f, 1) : Sc(0, 1 - f);
                        };
                        int seg = 36;
                        for (int i = 0; i < seg; i++)
                        {
                            P3 a = rim((double)i / seg) - new P3(0, 0, 0.1);
                            P3 c = rim((double)(i + 1) / seg) - new P3(0, 0, 0.1);
                            // The ring is 36 tubes running 0.1 below the rim.
                            r.Tubes.Add(new Tube3(a, c, 0.12, 0.12));
                        }

                        P3 crown = round ? S(0, 0) : S(0.5, 0.5);
                        // The mast stands over the crown, max(2, min(W, D)/4) above topZ; max(8, 4
                        // × Columns) stays fan out evenly round the rim.
                        P3 mast = new P3(crown.X, crown.Y, topZ + Math.Max(2, Math.Min(W, D) * 0.25));
                        r.Tubes.Add(new Tube3(new P3(crown.X, crown.Y, 0), mast, colR * 1.5, colR));
                        r.Lines.Add(new List<P3> { new P3(crown.X, crown.Y, 0), mast });
                        int rays = Math.Max(8, p.Columns * 4);
                        for (int i = 0; i < rays; i++)
                        {
                            P3 t = rim((double)i / rays);
                            r.Tubes.Add(new Tube3(mast, t, 0.02, 0.02));
                            r.Lines.Add(new List<P3> { mast, t });
                        }

                        // Round forms get 36 rim columns; others get segs of the perimeter
                        // estimate, at most 24.
                        int rn = Math.Max(4, segs(Math.PI * (W + D) / 2));
                        for (int i = 0; i < rn; i++) { col(rim((double)i / rn) - new P3(0, 0, 0.2), colR); }

                        break;
                    }
                case CanopySupport.Masts:
                    // Hypar corners above p.Height get a raked mast with a backstay, lower ones a
                    // short post with a tie 1.2 out; the break ends this case before the general
                    // mast code.
                    if (!round && p.Form == CanopyForm.Hypar)
                    {
                        foreach (double[] cm in new[] { new double[] { 0, 0 }, new double[] { 1, 0 }, new double[] { 0, 1 }, new double[] { 1, 1 } })
                        {
                            P3 hp = S(cm[0], cm[1]);
                            P3 outward = new P3(Math.Sign(hp.X), Math.Sign(hp.Y), 0);
                            if (hp.Z > p.Height)
                            {
                                // The mast foot sits 0.6 inward of the corner and its head 0.25
                                // outward and 0.6 above it; the backstay lands 0.8 × corner height
                                // out.
                                P3 mt = new P3(hp.X - outward.X * 0.6, hp.Y - outward.Y * 0.6, 0);
                                P3 mr = new P3(hp.X + outward.X * 0.25, hp.Y + outward.Y * 0.25, hp.Z + 0.6);
                                r.Tubes.Add(new Tube3(mt, mr, colR * 1.3, colR * 0.8));
                                r.Lines.Add(new List<P3> { mt, mr });
                                P3 far = new P3(hp.X + outward.X * hp.Z * 0.8, hp.Y + outward.Y * hp.Z * 0.8, 0);
                                r.Tubes.Add(new Tube3(mr, far, 0.022, 0.022));
                                r.Lines.Add(new List<P3> { mr, far });
                            }
                            else
                            {
                                col(hp, colR * 0.7);
                                P3 far = new P3(hp.X + outward.X * 1.2, hp.Y + outward.Y * 1.2, 0);
                                r.Tubes.Add(new Tube3(hp, far, 0.02, 0.02));
                            }
                        }

                        break;
                    }

                    List<P3> crowns = new List<P3>();
                    if (round)
                    {
                        crowns.Add(S(0, 0));
                    }
                    else if (p.Form == CanopyForm.MultiPeak)
                    {
                        // MultiPeak gets nu2 by nvm peaks, with nvm scaled by D/W; Waves = 3, W =
                        // 12 and D = 8 give 3 by 2, six masts.
                        int nu2 = Math.Max(1, (int)Math.Round(p.Waves));
                        int nvm = Math.Max(1, (int)Math.Round(p.Waves * D / Math.Max(1, W)));
                        for (int i = 0; i < nu2; i++)
                        {
                            for (int j = 0; j < nvm; j++)
                            {
                                crowns.Add(S((i + 0.5) / nu2, (j + 0.5) / nvm));
                            }
                        }
                    }
                    else
                    {
                        crowns.Add(S(0.5, 0.5));
                    }

                    foreach (P3 cw in crowns)
                    {
                        // Each mast runs from the ground to 1.5 above its crown.
                        P3 mast = new P3(cw.X, cw.Y, cw.Z + 1.5);
                        r.Tubes.Add(new Tube3(new P3(cw.X, cw.Y, 0), mast, colR * 1.2, colR * 0.8));
                        r.Lines.Add(new List<P3> { new P3(cw.X, cw.Y, 0), mast });
                    }

                    foreach (double[] c2 in new[] { new double[] { 0, 0 }, new double[] { 1, 0 }, new double[] { 0, 1 }, new double[] { 1, 1 } })
                    {
                        // This break only leaves the corner loop; round forms have no corners and
                        // get rim columns below instead.
                        if (round) { break; }
                        P3 edgeCol = S(c2[0], c2[1]);
                        col(edgeCol, colR * 0.8);
                        // The tie lands at 1.15 times the corner's x and y, outward from the
                        // origin.
                        P3 far = new P3(edgeCol.X * 1.15, edgeCol.Y * 1.15, 0);
                        r.Tubes.Add(new Tube3(edgeCol, far, 0.02, 0.02));
                    }

                    if (round)
                    {
                        int n2 = Math.Max(6, segs(Math.PI * (W + D) / 2));
                        for (int i = 0; i < n2; i++) { col(S((double)i / n2, 1) - new P3(0, 0, 0.1), colR * 0.7); }
                    }

                    break;
                case CanopySupport.Arches:
                    // Arch rows across the band: D / max(1.5, post), clamped to 2..30, worked out
                    // again at each use.
                    for (int row = 0; row <= Math.Max(2, Math.Min(30, (int)(D / Math.Max(1.5, post)))); row++)
                    {
                        double vv = v6 + (1 - v6) * row / Math.Max(2, Math.Min(30, (int)(D / Math.Max(1.5, post))));
                        List<P3> hinge = new List<P3>();
                        P3 left = S(0, vv);
                        P3 right = S(1, vv);
                        hinge.Add(new P3(left.X, left.Y, 0));
                        for (int i = 0; i <= 16; i++)
                        {
                            P3 hq = S((double)i / 16, vv) - new P3(0, 0, 0.12);
                            // Each arch rises from the ground under the u = 0 edge, follows the
                            // surface 0.12 below in 16 steps with any point under 0.175 raised to
                            // 0.175, and returns to the ground under the u = 1 edge.
                            hinge.Add(hq.Z < 0.175 ? new P3(hq.X, hq.Y, 0.175) : hq);
                        }

                        hinge.Add(new P3(right.X, right.Y, 0));
                        for (int i = 1; i < hinge.Count; i++) { beam(hinge[i - 1], hinge[i], new P3(0, 1, 0), 0.25, 0.35, 2); }
                    }

                    break;
            }
        }

        // Which material a member takes: the canopy's own, the glass / cushion one, or the
        // structure's. The value is the beam's Slot.
        private enum MemberRoles { Main, Second, Structure }

        // A straight rectangular member: th across it, pro along up.
        private static void AddMember(OrganicResult r, P3 a, P3 b, P3 up, double th, double pro, MemberRoles role)
        {
            // The role's int value becomes the beam's slot, so reordering MemberRoles changes
            // which material each member takes.
            r.Beams.Add(new Beam3(a, b, up, th, pro, (int)role));
        }
    }
}
