/*
 * Builds house-style massing by appending lofts, revolves and members to c.M. Houses picks one
 * style builder from c.P.Organic; each builder reads sizes from Opt slots 0–7 and a count from
 * CountOpt, adds wall prisms, then adds roofs through the helpers. Gable, Hip, Shed and Mansard
 * each loft a footprint, enlarged by any overhang, from just below the eave up to a thin ridge
 * strip or smaller rectangle. Gable and Hip return the ridge height so chimneys can be sized to
 * clear it. Stages 0, 1 and 2 hold ground slabs, walls and roofs, and −Y is the front where
 * porches, dormers and drives go.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static partial class WorldMassModel
    {
        /// <summary>
        /// Makes a two-section loft between plan outlines held at heights za and zb. Each outline
        /// with negative Area is reversed on a fresh copy, so both sections share one winding and
        /// the caller's lists are left untouched.
        /// </summary>
        static OrgLoft Loft2(List<Pt2> a, double za, List<Pt2> b, double zb, int mat, int stage, bool roof)
        {
            if (Area(a) < 0) { a = new List<Pt2>(a); a.Reverse(); }
            if (Area(b) < 0) { b = new List<Pt2>(b); b.Reverse(); }
            var A = new List<P3>(); var B = new List<P3>();
            foreach (var p in a) A.Add(V(p.X, p.Y, za));
            foreach (var p in b) B.Add(V(p.X, p.Y, zb));
            return new OrgLoft { Mat = mat, Stage = stage, Roof = roof, Secs = { Poly(A), Poly(B) } };
        }
        /// <summary>
        /// Height a slope of pitchDeg gains over halfSpan, e.g. 30° over 4.5 gives about 2.60.
        /// </summary>
        static double Rise(double pitchDeg, double halfSpan) { return Math.Tan(pitchDeg * Math.PI / 180.0) * halfSpan; }

        /// <summary>
        /// Gable roof over a w×d rectangle: the footprint grows by o on every side and is lofted
        /// from 0.25 below the eave to a 0.3-wide ridge strip at ridgeZ, which is returned.
        /// </summary>
        static double Gable(Ctx c, double cx, double cy, double w, double d, double zEave, double pitch, double o, bool alongY, int stage, double rot = 0)
        {
            // alongY runs the ridge along Y, so the slopes span w; otherwise the ridge runs along
            // X over span d.
            double span = alongY ? w : d;
            // Rise covers half the span plus the overhang, e.g. d=8, o=0.5, pitch 30 gives
            // 4.5·tan30 ≈ 2.60.
            double rise = Rise(pitch, span / 2 + o);
            double ridgeZ = zEave + rise;
            var f1 = RectPts(cx, cy, w + 2 * o, d + 2 * o, rot);
            var rp = RectPts(cx, cy, alongY ? 0.3 : (w + 2 * o), alongY ? (d + 2 * o) : 0.3, rot);
            var l = Loft2(f1, zEave - 0.25, rp, ridgeZ, 2, stage, true);
            c.M.Lofts.Add(l);
            return ridgeZ;
        }
        /// <summary>
        /// Hip roof: lofts the enlarged footprint to a ridge strip along the longer side whose
        /// length is the difference of the sides, floored at 0.3, so a square plan rises to a near
        /// point.
        /// </summary>
        static double Hip(Ctx c, double cx, double cy, double w, double d, double zEave, double pitch, double o, int stage, double rot = 0)
        {
            double W = w + 2 * o, D = d + 2 * o;
            double half = Math.Min(W, D);
            // Rise uses half the shorter enlarged side, e.g. W=12, D=9 gives a 3×0.3 ridge along X
            // and rise tan(pitch)·4.5.
            double rise = Rise(pitch, half / 2);
            double rz = zEave + rise;
            double rw = Math.Max(0.3, Math.Abs(W - D));
            var rp = RectPts(cx, cy, W >= D ? rw : 0.3, W >= D ? 0.3 : rw, rot);
            var l = Loft2(RectPts(cx, cy, W, D, rot), zEave - 0.25, rp, rz, 2, stage, true);
            c.M.Lofts.Add(l);
            return rz;
        }
        /// <summary>
        /// Mono-pitch roof: the enlarged footprint is lofted from 0.2 below zLow to a 0.3 strip at
        /// zHigh hugging one edge: dir 0 the +X edge, 1 +Y, 2 −X, 3 −Y. Unlike Gable and Hip it
        /// takes no rotation.
        /// </summary>
        static void Shed(Ctx c, double cx, double cy, double w, double d, double zLow, double zHigh, double o, int dir, int stage)
        {
            double W = w + 2 * o, D = d + 2 * o;
            var foot = RectPts(cx, cy, W, D);
            var high = RectPts(dir == 0 ? cx + W / 2 - 0.15 : dir == 2 ? cx - W / 2 + 0.15 : cx,
                               dir == 1 ? cy + D / 2 - 0.15 : dir == 3 ? cy - D / 2 + 0.15 : cy,
                               dir % 2 == 0 ? 0.3 : W, dir % 2 == 0 ? D : 0.3);
            c.M.Lofts.Add(Loft2(foot, zLow - 0.2, high, zHigh, 2, stage, true));
        }
        /// <summary>
        /// Two stacked lofts: a steep slope from a footprint 0.3 wider each side at the eave, up
        /// steepH to a rectangle inset by inset per side (at least 1), then a 1.2-high cap, started
        /// 0.05 lower so they overlap, to one 1.25 further in (at least 0.3). Returns the cap top.
        /// </summary>
        static double Mansard(Ctx c, double cx, double cy, double w, double d, double zEave, double steepH, double inset, int stage)
        {
            double zb = zEave + steepH;
            c.M.Lofts.Add(Loft2(RectPts(cx, cy, w + 0.6, d + 0.6), zEave - 0.25,
                RectPts(cx, cy, Math.Max(1, w - 2 * inset), Math.Max(1, d - 2 * inset)), zb, 2, stage, true));
            c.M.Lofts.Add(Loft2(RectPts(cx, cy, Math.Max(1, w - 2 * inset), Math.Max(1, d - 2 * inset)), zb - 0.05,
                RectPts(cx, cy, Math.Max(0.3, w - 2 * inset - 2.5), Math.Max(0.3, d - 2 * inset - 2.5)), zb + 1.2, 2, stage, true));
            return zb + 1.2;
        }
        static void Dormer(Ctx c, double x, double yFace, double zSill, double w, double h, double depth, double pitch, bool facingMinusY, int stage)
        {
            // The box extends depth behind yFace, toward +Y when facingMinusY; its gable ridge
            // runs along Y, at right angles to the face, with a 0.15 overhang.
            double dy = facingMinusY ? yFace + depth / 2 : yFace - depth / 2;
            c.M.Lofts.Add(Prism(RectPts(x, dy, w, depth), zSill, zSill + h, 0, stage));
            Gable(c, x, dy, w, depth, zSill + h, pitch, 0.15, true, stage);
        }
        static void ConeTower(Ctx c, double cx, double cy, double r, double z0, double z1, double capH, int stage)
        {
            // A straight cylinder from z0 to z1, then a roof-material cone starting 0.1 below z1,
            // 0.3 wider than the wall at its base and 0.1 at its tip.
            c.M.Revolves.Add(Frustum(cx, cy, z0, z1, r, r, 0, stage));
            c.M.Revolves.Add(Frustum(cx, cy, z1 - 0.1, z1 + capH, r + 0.3, 0.1, 2, stage));
        }
        static void Dome(Ctx c, double cx, double cy, double r, double zBase, double rise, double bulge, int mat, int stage)
        {
            var rt = new OrgRevolve { Cx = cx, Cy = cy, Mat = mat, Stage = stage };
            // Eighteen segments give 19 profile points sweeping a from 0 to 90°, in the revolve's
            // local frame with x radial and the axis at x=0.
            var pts = new List<P3>(); int seg = 18;
            for (int i = 0; i <= seg; i++)
            {
                double tt = (double)i / seg, a = tt * Math.PI / 2;
                double rr, zz;
                // With bulge the radius is scaled by 1 + bulge·sin(π·min(1, 1.15t)), largest near
                // t≈0.43 and back to 1 from t≈0.87 up; sin^0.85 lifts the height faster low down.
                // Without bulge the profile is an ellipse quarter of radius r and height rise.
                if (bulge > 0)
                {
                    double ss = Math.Sin(a);
                    double mulF = 1.0 + bulge * Math.Sin(Math.PI * Math.Min(1.0, tt * 1.15));
                    rr = r * Math.Cos(a) * mulF;
                    zz = zBase + rise * Math.Pow(ss, 0.85);
                }
                else { rr = r * Math.Cos(a); zz = zBase + rise * Math.Sin(a); }
                pts.Add(V(Math.Max(0, rr), 0, zz));
            }
            // The last point is set exactly on the axis, since cos(90°) in floating point is not
            // exactly zero.
            pts[seg] = V(0, 0, zBase + rise);
            // The profile closes through the curve, the axis from top to base, then the base line
            // back to pts[0], which is (r, 0, zBase) because the bulge factor is 1 at t=0.
            rt.Profile.Add(new OrgCurve(pts, true));
            rt.Profile.Add(new OrgCurve(new List<P3> { V(0, 0, zBase + rise), V(0, 0, zBase) }, false));
            rt.Profile.Add(new OrgCurve(new List<P3> { V(0, 0, zBase), pts[0] }, false));
            c.M.Revolves.Add(rt);
        }
        /// <summary>
        /// Spaces n posts evenly including both ends, e.g. n=3 over x 0..4 gives 0, 2, 4; n=1 puts
        /// one post at the midpoint and n&lt;1 places none.
        /// </summary>
        static void Posts(Ctx c, double x0, double y0, double x1, double y1, int n, double z0, double z1)
        {
            if (n < 1) return;
            if (n == 1) { Post(c, (x0 + x1) / 2, (y0 + y1) / 2, z0, z1); return; }
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / (n - 1);
                Post(c, x0 + (x1 - x0) * t, y0 + (y1 - y0) * t, z0, z1);
            }
        }
        static void Rail(Ctx c, double x0, double y0, double x1, double y1, double z)
        {
            // A horizontal member at height z between the two plan points, with (0,0,1) as its
            // third vector.
            c.M.Members.Add(new Seg3(V(x0, y0, z), V(x1, y1, z), V(0, 0, 1)));
        }
        static void Pool(Ctx c, double cx, double cy, double L, double W, int stage)
        {
            // Pools under 1 in either direction are skipped; the material-2 surround is 0.6 wider
            // on every side and the material-3 inner prism sits from 0.03 to 0.1.
            if (L < 1 || W < 1) return;
            c.M.Lofts.Add(Prism(RectPts(cx, cy, L + 1.2, W + 1.2), -0.02, 0.08, 2, stage));
            c.M.Lofts.Add(Prism(RectPts(cx, cy, L, W), 0.03, 0.1, 3, stage));
        }
        static void Chimney(Ctx c, double x, double y, double size, double z0, double z1, int stage)
        {
            // Plan is size by 0.7·size; callers take z1 from a ridge height so the stack clears
            // the roof.
            c.M.Lofts.Add(Prism(RectPts(x, y, size, size * 0.7), z0, z1, 0, stage));
        }

        static void Houses(Ctx c)
        {
            // Values of c.P.Organic not listed add nothing to the model.
            switch (c.P.Organic)
            {
                case WorldOrganic.HouseColonial: Colonial(c); break;
                case WorldOrganic.HouseCraftsman: Craftsman(c); break;
                case WorldOrganic.HouseCapeCod: CapeCod(c); break;
                case WorldOrganic.HouseRanch: Ranch(c); break;
                case WorldOrganic.HouseFarmhouse: Farmhouse(c); break;
                case WorldOrganic.HouseVictorian: Victorian(c); break;
                case WorldOrganic.HouseSplitLevel: SplitLevel(c); break;
                case WorldOrganic.HouseSuburban: Suburban(c); break;
                case WorldOrganic.VillaModern: VillaModern(c); break;
                case WorldOrganic.VillaCantilever: VillaCantilever(c); break;
                case WorldOrganic.VillaMediterranean: VillaMediterranean(c); break;
                case WorldOrganic.VillaCourtyard: VillaCourtyard(c); break;
                case WorldOrganic.VillaGlassPavilion: VillaGlassPavilion(c); break;
                case WorldOrganic.VillaHillside: VillaHillside(c); break;
                case WorldOrganic.VillaTropical: VillaTropical(c); break;
                case WorldOrganic.VillaDesert: VillaDesert(c); break;
                case WorldOrganic.PalaceClassical: PalaceClassical(c); break;
                case WorldOrganic.PalaceChateau: PalaceChateau(c); break;
                case WorldOrganic.PalaceBaroqueDome: PalaceBaroque(c); break;
                case WorldOrganic.PalaceArab: PalaceArab(c); break;
                case WorldOrganic.PalaceMughal: PalaceMughal(c); break;
                case WorldOrganic.PalaceGulfModern: PalaceGulf(c); break;
            }
        }

        // ---------------------------------------------------------- U.S. houses
        // Period volumes: symmetric 2-story colonial, Craftsman
        // bungalow with front porch, simple Cape Cod, single-story Ranch,
        // plain Farmhouse with porch-roof, narrow 2-story Victorian,
        // Bi-level split foyer.

        static void Colonial(Ctx c)
        {
            var p = c.P; var s = c.S;
            // Plan sizes are Opt slots times c.Sz and the storey height times c.Hz; pitch,
            // overhang, wing depth and chimney count are used as read.
            double w = Opt(p, s, 0) * c.Sz, d = Opt(p, s, 1) * c.Sz, h = Opt(p, s, 2) * c.Hz;
            double pitch = Opt(p, s, 3), over = Opt(p, s, 4);
            double bay = Opt(p, s, 5) * c.Sz, wing = Opt(p, s, 6);
            int chim = (int)Opt(p, s, 7), nD = CountOpt(p, s);
            double zEave = 2 * h;
            // 2-story symmetric body
            c.M.Lofts.Add(Prism(RectPts(0, 0, w, d), 0, zEave, 0, 1));
            // Ridge along X, span d; its height sets the chimney tops.
            double ridgeZ = Gable(c, 0, 0, w, d, zEave, pitch, over, false, 2);
            // The first chimney goes 0.6 inside the −X end wall and every later one 0.6 inside the
            // +X end.
            for (int i = 0; i < chim; i++)
                Chimney(c, i == 0 ? -(w / 2 - 0.6) : w / 2 - 0.6, 0, 1.0, zEave - 0.5, ridgeZ + 0.9, 2);
            // dormers along the south slope
            if (nD > 0)
            {
                // Width is capped at 1.8 and shrinks so nD dormers fit; centres split w into equal
                // bays, e.g. w=12, nD=3 gives 1.8 and x = −4, 0, 4. Faces sit 0.6 in from the
                // front eave edge, which includes the overhang.
                double dw = Math.Min(1.8, w / (nD * 2.2));
                for (int i = 0; i < nD; i++)
                {
                    double x = -w / 2 + w * (i + 0.5) / nD;
                    Dormer(c, x, -d / 2 - over + 0.6, zEave + 0.3, dw, 1.6, 2.2, 38, true, 2);
                }
            }
            // 1-story entry wing on the front
            if (wing > 0.2)
            {
                // The wing is at least 2.4 wide; only a 0.25 deck at h+0.6 is built under its
                // gable, whose ridge runs out from the front wall along Y.
                double wf = Math.Max(2.4, wing * 1.6), wz = h + 0.6;
                c.M.Lofts.Add(Prism(RectPts(0, -d / 2 - wing / 2, wf, wing), wz - 0.25, wz, 0, 2));
                Gable(c, 0, -d / 2 - wing / 2, wf, wing, wz, pitch, 0.15, true, 2);
                // porch posts
                if (p.OSkin)
                {
                    // Posts stand 0.25 inside the wing's front corners and stop 0.2 under the
                    // deck; the rail runs between them 0.3 under the deck.
                    Post(c, -wf / 2 + 0.25, -d / 2 - wing + 0.25, 0, wz - 0.2);
                    Post(c, wf / 2 - 0.25, -d / 2 - wing + 0.25, 0, wz - 0.2);
                    Rail(c, -wf / 2 + 0.25, -d / 2 - wing + 0.25, wf / 2 - 0.25, -d / 2 - wing + 0.25, wz - 0.3);
                }
                // porch slab
                c.M.Lofts.Add(Prism(RectPts(0, -d / 2 - wing / 2 - 0.3, wf + 1.2, wing + 0.6), -0.05, 0.18, 2, 0));
            }
            // side 1-story ell (gable roof, lower eave)
            if (bay > 0.5)
            {
                // The ell abuts the +X end wall, is 0.75·d deep with its front 0.6 behind the main
                // front, has its eave at h+0.4 and a roof 6° flatter; a 7-deep slab runs forward
                // from the main front line.
                double ew = d * 0.75, ex = w / 2 + bay / 2;
                double ey = -d / 2 + ew / 2 + 0.6;
                double ez = h + 0.4;
                c.M.Lofts.Add(Prism(RectPts(ex, ey, bay, ew), 0, ez, 0, 1));
                Gable(c, ex, ey, bay, ew, ez, pitch - 6, over, false, 2);
                c.M.Lofts.Add(Prism(RectPts(ex, -d / 2 - 3.5, bay * 0.8, 7), -0.05, 0.1, 2, 0));
            }
            c.M.StageNames = new[] { "GROUND", "WALLS", "ROOFS" };
        }

        static void Craftsman(Ctx c)
        {
            var p = c.P; var s = c.S;
            double w = Opt(p, s, 0) * c.Sz, d = Opt(p, s, 1) * c.Sz, h = Opt(p, s, 2) * c.Hz;
            double pitch = Opt(p, s, 3), over = Opt(p, s, 4);
            double porch = Opt(p, s, 5), post = Opt(p, s, 6), ext = Opt(p, s, 7);
            int nP = CountOpt(p, s);
            // The eave sits at 1.25·h, and the ridge runs along Y, so the slopes span w.
            double zEave = h * 1.25;
            // 1-story body with gable
            c.M.Lofts.Add(Prism(RectPts(0, 0, w, d), 0, zEave, 0, 1));
            double ridgeZ = Gable(c, 0, 0, w, d, zEave, pitch, over, true, 2);
            // full-width front porch area
            double py = -d / 2 - porch / 2;
            // The porch slab spans the full width, from the front wall out by porch, with its top
            // at 0.45.
            c.M.Lofts.Add(Prism(RectPts(0, py, w, porch), -0.05, 0.45, 2, 0));
            // The porch roof deck is 0.3 thick under a Y-ridged gable 4° flatter, 0.2 wider each
            // side and 0.3 deeper than the slab.
            double pz = h + 0.3;
            c.M.Lofts.Add(Prism(RectPts(0, py, w + 0.4, porch + 0.3), pz - 0.3, pz, 0, 2));
            Gable(c, 0, py, w + 0.4, porch + 0.3, pz, pitch - 4, over, true, 2);
            // tapered square porch posts
            for (int i = 0; i < nP; i++)
            {
                // Piers run from 0.2+post/2 inside one end to the same inside the other, e.g.
                // w=10, post=0.5, nP=4 gives x ≈ −4.55, −1.52, 1.52, 4.55; with nP=1 the divisor
                // floors at 1 and the single pier sits at the −X end.
                double x = -w / 2 + post / 2 + 0.2 + (w - post - 0.4) * i / Math.Max(1, nP - 1);
                // Piers stand 0.2 in from the slab's front edge and run 0.4 to 1.2; with OSkin a
                // post continues from 1.2 to the deck underside.
                double y = -d / 2 - porch + post / 2 + 0.2;
                c.M.Lofts.Add(Prism(RectPts(x, y, post, post), 0.4, 1.2, 0, 2));
                if (p.OSkin) Post(c, x, y, 1.2, pz - 0.3);
            }
            // shed-roofed block above the eave
            if (ext > 0.5)
            {
                // The block fills the last 3.6 of width up to the +X wall, ext deep and 1.7 tall
                // from 0.4 above the eave; its dir-2 shed rises 0.9 toward −X.
                double ez = zEave + 0.4;
                c.M.Lofts.Add(Prism(RectPts(w / 2 - 1.8, 0, 3.6, ext), ez, ez + 1.7, 0, 2));
                Shed(c, w / 2 - 1.8, 0, 3.6, ext, ez + 1.7, ez + 1.7 + 0.9, 0.2, 2, 2);
            }
            // chimney
            Chimney(c, -w / 2 + 0.2, d * 0.1, 1.1, 0, ridgeZ + 0.8, 2);
            c.M.StageNames = new[] { "GROUND", "WALLS", "ROOFS" };
        }

        static void CapeCod(Ctx c)
        {
            var p = c.P; var s = c.S;
            double w = Opt(p, s, 0) * c.Sz, d = Opt(p, s, 1) * c.Sz, h = Opt(p, s, 2) * c.Hz;
            // Only w, d and the ell width extn are scaled by c.Sz; porch is the gap between body
            // and ell and chimD the chimney size.
            double pitch = Opt(p, s, 3), over = Opt(p, s, 4), extn = Opt(p, s, 5) * c.Sz;
            double porch = Opt(p, s, 6), chimD = Opt(p, s, 7);
            int nD = CountOpt(p, s);
            // The eave is one storey height; the steep roof carries the half storey.
            double zEave = h;
            // 1.5-story body
            c.M.Lofts.Add(Prism(RectPts(0, 0, w, d), 0, zEave, 0, 1));
            double ridgeZ = Gable(c, 0, 0, w, d, zEave, pitch, over, false, 2);
            // center chimney
            Chimney(c, 0, 0.3, chimD, zEave - 0.5, ridgeZ + 1.0, 2);
            // gable dormers along slope
            if (nD > 0)
            {
                // As in Colonial, but capped at 1.6 with w/(2.5·nD), set 0.9 in from the front
                // eave edge at a 50° pitch.
                double dw = Math.Min(1.6, w / (nD * 2.5));
                for (int i = 0; i < nD; i++)
                {
                    double x = -w / 2 + w * (i + 0.5) / nD;
                    Dormer(c, x, -d / 2 - over + 0.9, zEave + 0.6, dw, 1.5, 2.0, 50, true, 2);
                }
            }
            // porch canopy
            c.M.Lofts.Add(Prism(RectPts(0, -d / 2 - 0.6, 2.0, 1.2), zEave * 0.85, zEave * 0.85 + 0.15, 0, 2));
            // The posts stand 0.2 inside the 1.2-deep canopy's front edge, at x ±0.8 within its
            // 2.0 width.
            if (p.OSkin)
            {
                Post(c, -0.8, -d / 2 - 1.0, 0, zEave * 0.85);
                Post(c, 0.8, -d / 2 - 1.0, 0, zEave * 0.85);
            }
            // ell to the side
            if (extn > 0.5)
            {
                // The ell centre leaves a gap of width porch beside the +X wall; ell depth is
                // capped at 7.
                double ex = w / 2 + porch + extn / 2, ew = Math.Min(d, 7);
                if (porch > 0.3)
                {
                    // When the gap exceeds 0.3, a link overlapping 0.1 on each side fills it, 0.6
                    // of the ell depth, under a shed rising toward +Y.
                    c.M.Lofts.Add(Prism(RectPts(w / 2 + porch / 2, 0, porch + 0.2, ew * 0.6), 0, zEave * 0.8, 1, 2));
                    Shed(c, w / 2 + porch / 2, 0, porch + 0.2, ew * 0.6, zEave * 0.8, zEave * 0.8 + 0.6, 0.2, 1, 2);
                }
                // The ell eave is 0.9 of the main eave and its X ridge 5° flatter.
                c.M.Lofts.Add(Prism(RectPts(ex, 0, extn, ew), 0, zEave * 0.9, 0, 1));
                Gable(c, ex, 0, extn, ew, zEave * 0.9, pitch - 5, over, false, 2);
            }
            c.M.StageNames = new[] { "GROUND", "WALLS", "ROOFS" };
        }

        static void Ranch(Ctx c)
        {
            var p = c.P; var s = c.S;
            double w = Opt(p, s, 0) * c.Sz, d = Opt(p, s, 1) * c.Sz, h = Opt(p, s, 2) * c.Hz;
            double pitch = Opt(p, s, 3), over = Opt(p, s, 4);
            double ext = Opt(p, s, 5) * c.Sz, extD = Opt(p, s, 6), post = Opt(p, s, 7);
            int nPo = CountOpt(p, s);
            // The main body takes w minus ext and is centred at −ext/2, so its +X face lands at
            // w/2−ext, where the extension begins.
            double mainW = w - ext;
            // 1-story main body (hip — 3-4-way ranch profile)
            c.M.Lofts.Add(Prism(RectPts(-ext / 2, 0, mainW, d), 0, h, 0, 1));
            // The chimney stands 0.2·mainW east of the body centre and tops out 0.8 above this
            // ridge.
            double ridgeZ = Hip(c, -ext / 2, 0, mainW, d, h, pitch, over, 2);
            // internal chimney
            Chimney(c, -ext / 2 + mainW * 0.2, 0, 1.2, h - 0.5, ridgeZ + 0.8, 2);
            // side extension (hip ell) on one side
            if (ext > 0.5)
            {
                // The extension spans x from w/2−ext to w/2; depth d+extD centred at −extD/2 keeps
                // its back flush with the main back and projects extD past the front, where the
                // 7-deep slab starts.
                double ex = w / 2 - ext / 2;
                c.M.Lofts.Add(Prism(RectPts(ex, -extD / 2, ext, d + extD), 0, h, 0, 1));
                Hip(c, ex, -extD / 2, ext, d + extD, h, pitch, over, 2);
                // slab step
                c.M.Lofts.Add(Prism(RectPts(ex, -d / 2 - extD - 3.5, ext * 0.85, 7), -0.05, 0.1, 2, 0));
            }
            // small front entry porch + step
            c.M.Lofts.Add(Prism(RectPts(-ext / 2 + mainW * 0.15, -d / 2 + 0.9, 3.2, 1.8), 0, h - 0.2, 1, 2));
            // back porch shed
            if (post > 0.3)
            {
                // post serves as the back porch depth: the slab runs out post from the back wall,
                // 0.6·mainW wide, and the dir-3 shed is high on its −Y side against the wall.
                double ez = d / 2 + post / 2;
                c.M.Lofts.Add(Prism(RectPts(-ext / 2, ez, mainW * 0.6, post), -0.05, 0.15, 2, 0));
                Shed(c, -ext / 2, ez, mainW * 0.6, post, h - 0.5, h, 0.3, 3, 2);
                // The post row runs 0.3 inside the slab's ends and outer edge, from the slab top
                // at 0.15 to h−0.6.
                if (p.OSkin) Posts(c, -ext / 2 - mainW * 0.3 + 0.3, d / 2 + post - 0.3, -ext / 2 + mainW * 0.3 - 0.3, d / 2 + post - 0.3, nPo, 0.15, h - 0.6);
            }
            c.M.StageNames = new[] { "GROUND", "WALLS", "ROOFS" };
        }

        static void Farmhouse(Ctx c)
        {
            var p = c.P; var s = c.S;
            double w = Opt(p, s, 0) * c.Sz, d = Opt(p, s, 1) * c.Sz, h = Opt(p, s, 2) * c.Hz;
            double pitch = Opt(p, s, 3), over = Opt(p, s, 4);
            double porch = Opt(p, s, 5), porchD = Opt(p, s, 6) * c.Sz, post = Opt(p, s, 7);
            int nPo = CountOpt(p, s);
            double zEave = 2 * h;
            // 2-story main wing
            double mw = w * 0.62;
            // The two-storey main wing takes the −X 62% of the width, from −w/2 to −w/2+mw, with a
            // ridge along X.
            c.M.Lofts.Add(Prism(RectPts(-w / 2 + mw / 2, 0, mw, d), 0, zEave, 0, 1));
            Gable(c, -w / 2 + mw / 2, 0, mw, d, zEave, pitch, over, false, 2);
            // secondary rear wing (T-plan farmhouse) — extends back along -Y
            double rw = Math.Min(d * 0.75, 7);
            // The cross wing, at most 7 wide and centred 0.2·mw east of the main centre, spans y
            // from d/2 to −d/2−2.4, standing 2.4 proud of the −Y face; its Y ridge at the same
            // eave forms the T.
            c.M.Lofts.Add(Prism(RectPts(-w / 2 + mw / 2 + mw * 0.2, -1.2, rw, d + 2.4), 0, zEave, 0, 1));
            Gable(c, -w / 2 + mw / 2 + mw * 0.2, -1.2, rw, d + 2.4, zEave, pitch, over, true, 2);
            // 1-story side addition
            double aw = w - mw;
            // The addition fills the remaining 38% of width to +X, spans y from −0.32·d to 0.48·d
            // and has its eave at h+0.6.
            c.M.Lofts.Add(Prism(RectPts(-w / 2 + mw + aw / 2, d * 0.08, aw, d * 0.8), 0, h + 0.6, 0, 1));
            Gable(c, -w / 2 + mw + aw / 2, d * 0.08, aw, d * 0.8, h + 0.6, pitch, over, false, 2);
            // porches along the front of each
            if (porch > 0.3)
            {
                // The front slab runs along the −Y face from x=−w/2−porch to the main wing's +X
                // end, and the side slab covers the −X face, making an L round that corner; the
                // sheds rise 0.35·porch toward the house (dir 1 and 0).
                double pz = h + 0.25;
                c.M.Lofts.Add(Prism(RectPts(-w / 2 + mw / 2 - porch / 2, -d / 2 - porch / 2, mw + porch, porch), -0.05, 0.35, 2, 0));
                c.M.Lofts.Add(Prism(RectPts(-w / 2 - porch / 2, 0, porch, d), -0.05, 0.35, 2, 0));
                Shed(c, -w / 2 + mw / 2 - porch / 2, -d / 2 - porch / 2, mw + porch, porch, pz, pz + porch * 0.35, 0.2, 1, 2);
                Shed(c, -w / 2 - porch / 2, 0, porch, d, pz, pz + porch * 0.35, 0.2, 0, 2);
                // Both post rows start 0.2 in from the L's outer corner: nPo along the front and
                // at least 2 down the side to y=d/2, from the slab top at 0.35 to the shed eave;
                // the front rail is at 1.3.
                if (p.OSkin) Posts(c, -w / 2 - porch + 0.2, -d / 2 - porch + 0.2, -w / 2 + mw + 0.2, -d / 2 - porch + 0.2, nPo, 0.35, pz);
                if (p.OSkin) Posts(c, -w / 2 - porch + 0.2, -d / 2 - porch + 0.2, -w / 2 - porch + 0.2, d / 2, Math.Max(2, nPo - 1), 0.35, pz);
                if (p.OSkin) Rail(c, -w / 2 - porch + 0.2, -d / 2 - porch + 0.2, -w / 2 + mw + 0.2, -d / 2 - porch + 0.2, 1.3);
            }
            // separate detached barn
            if (porchD > 0.5)
            {
                // The barn sits past a gap of width post east of the house, porchD wide and at
                // most 8 deep; when post exceeds 0.3 a link bridges the gap with 0.1 overlap each
                // side.
                double bx = w / 2 + post + porchD / 2;
                double bL = Math.Min(d, 8);
                // low connecting link
                if (post > 0.3) c.M.Lofts.Add(Prism(RectPts(w / 2 + post / 2, 0, post + 0.2, 3.2), 0, h * 0.95, 1, 2));
                c.M.Lofts.Add(Prism(RectPts(bx, 0, porchD, bL), 0, h + 0.8, 0, 1));
                Gable(c, bx, 0, porchD, bL, h + 0.8, pitch, over, true, 2);
            }
            c.M.StageNames = new[] { "GROUND", "WALLS", "ROOFS" };
        }

        static void Victorian(Ctx c)
        {
            var p = c.P; var s = c.S;
            double w = Opt(p, s, 0) * c.Sz, d = Opt(p, s, 1) * c.Sz, h = Opt(p, s, 2) * c.Hz;
            double pitch = Opt(p, s, 3), turr = Opt(p, s, 4);
            double turrH = Opt(p, s, 5), verand = Opt(p, s, 6);
            double porch = Opt(p, s, 7);
            int nPo = CountOpt(p, s);
            // Two storeys plus 0.5; the hip roof uses a fixed 0.5 overhang.
            double zEave = 2 * h + 0.5;
            // Tall narrow 2-story body
            c.M.Lofts.Add(Prism(RectPts(0, 0, w, d), 0, zEave, 0, 1));
            double ridgeZ = Hip(c, 0, 0, w, d, zEave, pitch, 0.5, 2);
            // Front gabled projection
            c.M.Lofts.Add(Prism(RectPts(w * 0.12, -d / 2 - 1, porch, 2.4), 0, zEave, 0, 1));
            // Its roof starts flush with the projection's front wall and runs d / 8 + 0.8 back
            // into the main roof.
            Gable(c, w * 0.12, -d / 2 - 0.7 + d * 0.125 / 2, porch, 3 + d * 0.125, zEave, pitch + 4, 0.5, true, 2);
            // Tower (round) on front corner
            double turrR = turr / 2;
            // The tower centre is 0.6·r in from both faces at the front corner, so it bulges 0.4·r
            // past each; the wall rises to 0.6·h above the eave, and turrH is the cone height.
            double tx = -w / 2 + turrR * 0.6, ty = -d / 2 + turrR * 0.6;
            ConeTower(c, tx, ty, turrR, 0, zEave + h * 0.6, turrH, 2);
            // Bay window on side
            c.M.Lofts.Add(Prism(new List<Pt2> { new Pt2(w / 2, d * 0.05), new Pt2(w / 2 + 1.2, d * 0.05 + 0.8), new Pt2(w / 2 + 1.2, d * 0.05 + 2.6), new Pt2(w / 2, d * 0.05 + 3.4) }, 0, h, 0, 2));
            // Verandah side wrap
            double vz = h + 0.3;
            // The front verandah slab is 0.8·w wide, centred at 0.1·w, starting 1 in front of the
            // −Y face; the side slab spans x from w/2 to w/2+verand and y from −0.5·d to 0.2·d.
            // Both sheds rise 0.4·verand toward the house.
            c.M.Lofts.Add(Prism(RectPts(w * 0.1, -d / 2 - verand / 2 - 1, w * 0.8, verand), -0.05, 0.6, 2, 0));
            c.M.Lofts.Add(Prism(RectPts(w / 2 + verand / 2, -d * 0.15, verand, d * 0.7), -0.05, 0.6, 2, 0));
            Shed(c, w * 0.1, -d / 2 - verand / 2 - 1, w * 0.8, verand, vz, vz + verand * 0.4, 0.3, 1, 2);
            Shed(c, w / 2 + verand / 2, -d * 0.15, verand, d * 0.7, vz, vz + verand * 0.4, 0.3, 2, 2);
            if (p.OSkin)
            {
                // Front posts span the slab's full x extent, −0.3·w to 0.5·w, 0.25 in from its
                // outer edge; the side row has at least 2 posts, and the rail is at 1.5.
                Posts(c, -w * 0.3, -d / 2 - verand - 1 + 0.25, w * 0.5, -d / 2 - verand - 1 + 0.25, nPo, 0.6, vz);
                Posts(c, w / 2 + verand - 0.25, -d / 2, w / 2 + verand - 0.25, d * 0.2, Math.Max(2, nPo - 2), 0.6, vz);
                Rail(c, -w * 0.3, -d / 2 - verand - 1 + 0.25, w * 0.5, -d / 2 - verand - 1 + 0.25, 1.5);
            }
            // Chimneys
            Chimney(c, w * 0.3, d * 0.1, 1.0, zEave - 1.0, zEave + (ridgeZ - zEave) * 0.75 + 0.8, 2);
            c.M.StageNames = new[] { "GROUND", "WALLS", "ROOFS" };
        }

        static void SplitLevel(Ctx c)
        {
            var p = c.P; var s = c.S;
            double w = Opt(p, s, 0) * c.Sz, d = Opt(p, s, 1) * c.Sz, hu = Opt(p, s, 2) * c.Hz;
            double pitch = Opt(p, s, 3), over = Opt(p, s, 4);
            // Slot 5 is a percentage, e.g. 40 on w=15 gives upW=6 and loW=9.
            double ratio = Opt(p, s, 5) / 100.0, garW = Opt(p, s, 6);
            double porch = Opt(p, s, 7);
            int nV = CountOpt(p, s);
            double upW = w * ratio, loW = w - upW;
            // Sinking the upper block by this half storey sets its floors half a level off the
            // grade-level west block.
            double hlvl = hu / 2;
            // Upper east block
            double ux = w / 2 - upW / 2;
            // The upper block spans x from w/2−upW to w/2 and z from −hlvl to 2·hu, e.g. hu=2.8
            // gives −1.4 to 5.6; ridge along Y.
            c.M.Lofts.Add(Prism(RectPts(ux, 0, upW, d), -hlvl, 2 * hu, 0, 1));
            Gable(c, ux, 0, upW, d, 2 * hu, pitch, over, true, 2);
            // Stoop toward the lower garage
            c.M.Lofts.Add(Prism(RectPts(ux - upW / 2 + garW / 2 + 0.3, -d / 2 + 0.05, garW, 0.1), -hlvl, hu - hlvl - 0.3, 1, 2));
            // Lower west block (at grade, separate roof)
            double lx = -w / 2 + loW / 2;
            // The lower block spans x from −w/2 to the junction at w/2−upW, rises from grade to
            // hu+0.3, and its ridge runs along X.
            c.M.Lofts.Add(Prism(RectPts(lx, 0, loW, d), 0, hu + 0.3, 0, 1));
            Gable(c, lx, 0, loW, d, hu + 0.3, pitch, over, false, 2);
            // front porch over garage roof
            if (porch > 0.2)
            {
                // The 3.6-wide, 0.2-thick porch roof is centred on the junction of the blocks at
                // height hu; its posts span ±1.5 about it, 0.2 in from its front edge.
                c.M.Lofts.Add(Prism(RectPts(lx + loW / 2, -d / 2 - porch / 2, 3.6, porch), hu - 0.1, hu + 0.1, 0, 2));
                if (p.OSkin) Posts(c, lx + loW / 2 - 1.5, -d / 2 - porch + 0.2, lx + loW / 2 + 1.5, -d / 2 - porch + 0.2, nV, 0, hu - 0.1);
            }
            // Driveway slab in front of the garage
            c.M.Lofts.Add(Prism(RectPts(ux - upW / 2 + garW / 2 + 0.3, -d / 2 - 3.5, garW, 7), -hlvl - 0.05, -hlvl + 0.08, 2, 0));
            // The driveway and the 0.1-deep front panel share one x span, garW wide starting 0.3
            // in from the upper block's −X face, and both start at the sunken level −hlvl.
            c.M.StageNames = new[] { "GROUND", "WALLS", "ROOFS" };
        }
    }
}
