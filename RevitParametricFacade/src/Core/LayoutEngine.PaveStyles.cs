/*
 * Builds paving and perforation layouts for a facade panel of size L by H, with a base module w,
 * and adds each piece to the shared FacadeLayout through AddPave. Each Pave routine lays a lattice
 * or a sequence of rows, usually rotated about the panel centre. Most of them drop pieces that
 * fail Near, then sample Field at each piece to set its size, inset, role or whether it appears at
 * all. Several draw their geometry from a private Random seeded from p.Seed, while the rnd they
 * are given is passed only to Field. The picture path turns a thresholded image into pixel runs,
 * merges them with Clipper2, smooths them, fits them to the panel, clips them and collects them
 * into Piece outlines with holes.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
public static partial class LayoutEngine
{
    /// <summary>
    /// Lays rounded squares on a square lattice turned 45 degrees plus PatAngle, and adds a concave
    /// void (role 1) at every lattice corner where four squares meet.
    /// </summary>
    private static void PaveCabochon(FacadeParameters p, double L, double H, double w,
        FacadeLayout lay, Random rnd)
    {
        double ang = 45 + p.PatAngle;
        double g = Math.Max(0, p.GapX);
        // The large corner radius grows with Roundness, from 0.12w up to 0.42w. For example, w = 1
        // with Roundness 0.5 gives 0.12 + 0.15, so r = 0.27, and rSmall = max(g, 0.0432).
        double r = w * Clamp(0.12 + 0.30 * Clamp(p.Roundness, 0, 1), 0.05, 0.45);
        double rSmall = Math.Max(g, r * 0.16);
        var c = new Pt2(L / 2, H / 2);
        double ca = Math.Cos(ang * Math.PI / 180), sa = Math.Sin(ang * Math.PI / 180);
        // Enough cells on each side of the centre to cover half the panel diagonal after rotation,
        // plus a margin of two.
        int n = (int)Math.Ceiling(Math.Sqrt(L * L + H * H) / w / 2) + 2;
        // Radius chosen by the parity of a lattice corner's indices, so small and large corners
        // alternate in a checkerboard.
        Func<int, int, double> RA = (i, j) => (i + j) % 2 != 0 ? rSmall : r;

        for (int i = -n; i <= n; i++)
            for (int j = -n; j <= n; j++)
            {
                // Cell (i,j) spans lattice corners i..i+1 and j..j+1. Its radii are read from
                // those corners, so the four squares that share a corner all use the same radius
                // there and leave a symmetric void.
                var o = new Pt2(c.X + (i + 0.5) * w, c.Y + (j + 0.5) * w);
                // مربع اینست‌یافته با چهار گوشهٔ مدورِ متغیر
                var wall = RotPoly(RoundedSquare4(o, w - g, w - g,
                    new[] { RA(i + 1, j + 1), RA(i, j + 1), RA(i, j), RA(i + 1, j) }, 7), c, ang);
                if (!Near(wall, L, H, w)) continue;
                // Field is sampled at the rotated centre, which is where the rotated wall actually
                // lies.
                var fc = Rot(o, c, ca, sa);
                AddPave(lay, wall, null, Field(p, fc.X, fc.Y, L, H, rnd),
                        0, 0, 0);
                // خلل: مربع چرخیده (الماس) مرکزی — با لبهٔ مدوّرِ خالی
                double a = RA(i + 1, j + 1), ij = g / 2;
                // The void sits at this cell's (i+1, j+1) corner, so each interior lattice corner
                // is built by exactly one cell.
                var rc = new Pt2(c.X + (i + 1) * w, c.Y + (j + 1) * w);
                var voidPts = new List<Pt2>();
                foreach (var vs in new[] { new[] { -1.0, -1, 0.0 }, new[] { 1.0, -1, 90.0 },
                                            new[] { 1.0, 1, 180.0 }, new[] { -1.0, 1, 270.0 } })
                {
                    // Each quadrant's arc is centred a + g/2 away from the corner along both axes,
                    // matching the neighbouring square's rounded corner plus half the gap. Its 8
                    // points sweep 90 degrees from vs[2]+90 down to vs[2], facing the corner.
                    var vc = new Pt2(rc.X + vs[0] * (a + ij), rc.Y + vs[1] * (a + ij));
                    for (int k = 0; k <= 7; k++)
                    {
                        double ta = ((vs[2] + 90 - 90.0 * k / 7) * Math.PI / 180);
                        voidPts.Add(new Pt2(vc.X + a * Math.Cos(ta), vc.Y + a * Math.Sin(ta)));
                    }
                }
                var vp = RotPoly(voidPts, c, ang);
                if (Near(vp, L, H, w))
                {
                    // The arcs are normalised to positive signed area before Inset. Degenerate
                    // voids, such as those with a zero radius, are skipped.
                    if (SignedArea(vp) < 0) vp.Reverse();
                    if (Math.Abs(SignedArea(vp)) < 1e-5) continue;
                    var mid = Inset(vp, g / 2);
                    var fc2 = Centroid(vp);
                    // When the inset collapses below three points, the un-inset void is used
                    // instead.
                    AddPave(lay, mid.Count >= 3 ? mid : vp, null,
                            Field(p, fc2.X, fc2.Y, L, H, rnd), 1, 0, 0);
                }
            }
    }

    /// <summary>
    /// Cuts the rotated panel into wavy bands. Each band lies between two neighbouring sine curves
    /// and is shrunk by half the gap on both edges.
    /// </summary>
    private static void PaveBands(FacadeParameters p, double L, double H, double w,
        FacadeLayout lay, Random rnd)
    {
        double ang = p.PatAngle;
        double g = Math.Max(0, p.GapX);
        var c = new Pt2(L / 2, H / 2);
        double d = Math.Sqrt(L * L + H * H);
        int nBands = (int)Math.Ceiling(d / w) + 4;
        // The amplitude rises with Jitter, from 0.25w at 0 to 0.85w at 1. The base wavelength is
        // the diagonal divided by Frequency, but never less than 2w.
        double amp = w * Clamp(0.25 + 0.60 * Clamp(p.Jitter, 0, 1), 0.1, 1.2);
        double wl = Math.Max(w * 2, d / Math.Max(0.3, p.Frequency));
        // A fixed seed derived from p.Seed gives each band its own phase, an amplitude between 0.6
        // and 1.4 times amp, and a wavelength factor between 0.825 and 1.175, so the curves repeat
        // for the same seed.
        var rnd2 = new Random(p.Seed * 31 + 5);
        var ph = new double[nBands + 1]; var am = new double[nBands + 1]; var wf = new double[nBands + 1];
        for (int k = 0; k <= nBands; k++)
        {
            ph[k] = rnd2.NextDouble() * Math.PI * 2 * Clamp(p.Jitter, 0, 1) + k * 0.35;
            am[k] = amp * (0.6 + 0.8 * rnd2.NextDouble());
            wf[k] = 1.0 + 0.35 * (rnd2.NextDouble() - 0.5);
        }
        int steps = Math.Max(24, (int)(d / (w * 0.15)));
        // Curve k is a straight offset (k - nBands/2)*w plus a main sine and a second sine at 0.47
        // of the wavelength with 0.4 of the amplitude. Band k uses curves k and k+1, which is why
        // the arrays hold nBands+1 entries.
        Func<int, double, double> Y = (k, x) =>
        {
            double st = (k - nBands / 2.0) * w;
            return st + am[k] * Math.Sin(2 * Math.PI * x / (wl * wf[k]) + ph[k])
                      + 0.4 * am[k] * Math.Sin(2 * Math.PI * x / (wl * 0.47) + ph[k] * 1.7);
        };
        int sIdx = 0;
        for (int k = 0; k < nBands; k++)
        {
            var poly = new List<Pt2>();
            for (int s = 0; s <= steps; s++)
            {
                double x = -d / 2 + d * s / steps;
                poly.Add(new Pt2(c.X + x, c.Y + Y(k, x) + g / 2));
            }
            for (int s = steps; s >= 0; s--)
            {
                double x = -d / 2 + d * s / steps;
                // Where neighbouring curves cross, the upper edge is held 0.01 above the lower
                // one, so the outline never inverts.
                double yb = Math.Max(Y(k + 1, x) - g / 2, Y(k, x) + g / 2 + 0.01);
                poly.Add(new Pt2(c.X + x, c.Y + yb));
            }
            var wall = RotPoly(poly, c, ang);
            // sIdx is incremented on every iteration, including skipped ones, so it always equals
            // k and the roles stay tied to band positions.
            if (!Near(wall, L, H, w)) { sIdx++; continue; }
            var cn = Centroid(wall);
            double fd = Field(p, cn.X, cn.Y, L, H, rnd);
            // Roles follow a cycle of 0,1,2,1,0,2 over sIdx. Role 2 becomes 0 when JointFill is
            // off.
            int role = (sIdx % 3 == 2) ? 2 : (sIdx % 2);
            if (!p.JointFill && role == 2) role = 0;
            AddPave(lay, wall, null, fd, role, 0, 0);
            sIdx++;
        }
    }

    /// <summary>
    /// Adds one full-panel base piece, then annular rings on a staggered, rotated lattice.
    /// </summary>
    private static void PaveRings(FacadeParameters p, double L, double H, double w,
        FacadeLayout lay, Random rnd)
    {
        double ringW = Math.Max(0.02, p.BarWidth);
        double outerR = w * 0.62;
        // The backing rectangle spans the whole panel with a fixed field value of 0.5.
        AddPave(lay, PRect(0, 0, L, H), null, 0.5, 0, 0, 0); // بستر-سیمان
        double ang = p.PatAngle * Math.PI / 180;
        double ca = Math.Cos(ang), sa = Math.Sin(ang);
        var c = new Pt2(L / 2, H / 2);
        int n = (int)Math.Ceiling(Math.Sqrt(L * L + H * H) / w / 2) + 2;
        for (int i = -n; i <= n; i++)
            for (int j = -n; j <= n; j++)
            {
                // Rows are spaced 0.87w, close to sqrt(3)/2, and every odd row is shifted w/2,
                // which gives a near-hexagonal packing rotated by PatAngle.
                var o = Rot(new Pt2(c.X + i * w + (j % 2 == 0 ? 0 : w / 2), c.Y + j * w * 0.87), c, ca, sa);
                if (o.X < -outerR || o.X > L + outerR || o.Y < -outerR || o.Y > H + outerR) continue;
                double fd = Field(p, o.X, o.Y, L, H, rnd);
                // The mid radius grows with the field. With w = 1, outerR is 0.62, and at fd 0.5
                // rr = 0.62. A BarWidth of 0.05 then gives an outer radius of 0.645 and an inner
                // radius of 0.595.
                double rr = outerR * (0.85 + 0.3 * fd);
                AddPave(lay, PCircle(o, rr + ringW / 2, 48), PCircle(o, rr - ringW / 2, 48),
                        fd, 1, Math.Max(0.004, lay.Thickness * 0.1), lay.Thickness);
            }
    }

    /// <summary>
    /// Places rounded squares on an unrotated grid whose rows and columns drift along gentle sine
    /// waves. Each square is sized and turned by Field.
    /// </summary>
    private static void PaveGrassGrid(FacadeParameters p, double L, double H, double w,
        FacadeLayout lay, Random rnd)
    {
        double bend = w * 0.50 * Clamp(p.Roundness, 0, 1) * 0.35;
        double jit = w * 0.35 * Clamp(p.Jitter, 0, 1);
        int cols = (int)Math.Ceiling(L / w) + 1;
        int rows = (int)Math.Ceiling(H / w) + 1;
        for (int i = 0; i < cols; i++)
            for (int j = 0; j < rows; j++)
            {
                double bx = (i + 0.5) * w, by = (j + 0.5) * w;
                // موجِ ملایم به ردیف/ستون‌ها (بافت ارگانیک)
                double wx = jit * Math.Sin(2 * Math.PI * by / (w * 9) + i * 0.15);
                double wy = jit * Math.Sin(2 * Math.PI * bx / (w * 11));
                var cell = new Pt2(bx + wx, by + wy);
                double fd = Field(p, cell.X, cell.Y, L, H, rnd);
                // The side length is the clamped Lerp of MaxSize and MinSize at fd, times w, less
                // the gap. For example, a factor of 0.65 with w = 1 and gap 0.05 gives 0.6, which
                // is kept because it is at least 0.12w.
                double side = w * Clamp(Lerp(p.MaxSize, p.MinSize, fd), 0, 1) - Math.Max(0, p.GapX);
                if (side < w * 0.12) continue;
                // The rotation runs linearly from MinRotation at fd 0 to MaxRotation at fd 1. The
                // corner radius is capped at 0.3 of the side.
                double rot = (p.MaxRotation - p.MinRotation) * fd + p.MinRotation;
                var poly = RoundedSquare(cell, side, side, Math.Min(bend, side * 0.3), 3);
                if (Math.Abs(rot) > 0.01) poly = RotPoly(poly, cell, rot);
                AddPave(lay, poly, null, fd, 0, 0, 0);
            }
    }

    // ===== گل‌نگاره (هندسه‌محور): سلول‌های ورونوی =====
    private static void PaveBloom(FacadeParameters p, double L, double H, double w,
        FacadeLayout lay, Random rnd)
    {
        // A dedicated seed jitters the Voronoi sites. The grid runs one cell beyond each panel
        // edge so that border cells close properly.
        var rnd2 = new Random((p.Seed * 7919) + 13);
        var seeds = new List<Pt2>();
        var sFields = new List<double>();
        int cols = (int)Math.Ceiling(L / w) + 2;
        int rows = (int)Math.Ceiling(H / w) + 2;
        for (int i = -1; i < cols; i++)
            for (int j = -1; j < rows; j++)
            {
                double bx = (i + 0.5) * w, by = (j + 0.5) * w;
                double f = Field(p, bx, by, L, H, rnd);
                // Jitter is scaled by the local field, so sites stay regular where f is low and
                // scatter more where it is high.
                double jit = w * 0.45 * Clamp(p.Jitter, 0, 1) * f;
                seeds.Add(new Pt2(bx + (rnd2.NextDouble() - 0.5) * 2 * jit,
                                   by + (rnd2.NextDouble() - 0.5) * 2 * jit));
                sFields.Add(f);
            }
        double gap = Math.Max(0, p.GapX);
        // minInset widens as MinSize falls. Each cell is inset halfway between gap and minInset
        // according to its field.
        double minInset = gap + w * 0.34 * Clamp(1 - p.MinSize, 0, 1);
        var vor = Voronoi(seeds, -w, -w, L + w, H + w, w * 2.5);
        bool agora = p.Pattern == PatternType.Attractor;
        // Lists the attractor points: the main attractor has strength 1. Each MorePoints entry is
        // read as x, y and an optional strength, which defaults to 1 when missing or non-positive
        // and is clamped to 0.4..3.
        var tips = new List<Pt2> { new Pt2(Clamp(p.AttractorX, 0, 1) * L, Clamp(p.AttractorY, 0, 1) * H) };
        var strs = new List<double> { 1.0 };
        if (p.MorePoints != null)
            foreach (var mp in p.MorePoints)
            {
                tips.Add(new Pt2(Clamp(mp[0], 0, 1) * L, Clamp(mp[1], 0, 1) * H));
                strs.Add(Clamp(mp.Length > 2 && mp[2] > 0 ? mp[2] : 1.0, 0.4, 3.0));
            }
        double pr0 = w * Clamp(p.PlanterSize, 0.5, 6);
        double kerbW0 = Math.Max(0.08, p.TreeKerbWidth);
        // Strengths become radii here. For example, w = 1 with PlanterSize 2 gives pr0 = 2, and a
        // strength of 1 with kerb width 0.1 gives max(0.25, 2) = 2.
        for (int _i = 0; _i < strs.Count; _i++)
            strs[_i] = Math.Max(kerbW0 * 2.5, pr0 * strs[_i]);
        if (agora)
            for (int tk = 0; tk < tips.Count; tk++)
            {
                var ct = tips[tk]; double pr = strs[tk];
                // In attractor mode, each point gets an octagonal kerb ring: 8 vertices at
                // half-step angles, inner radius reduced by the kerb width.
                var ringO = new List<Pt2>(); var ringI = new List<Pt2>(); int kn = 8;
                for (int k = 0; k < kn; k++)
                {
                    double an = (k + 0.5) * 2 * Math.PI / kn;
                    ringO.Add(new Pt2(ct.X + pr * Math.Cos(an), ct.Y + pr * Math.Sin(an)));
                    ringI.Add(new Pt2(ct.X + (pr - kerbW0) * Math.Cos(an), ct.Y + (pr - kerbW0) * Math.Sin(an)));
                }
                AddPave(lay, ringO, ringI, 1.0, 0, lay.Thickness * 3, 0);
            }
        // Tests whether a cell centroid falls inside any planter radius plus minInset. Those cells
        // are left open around the kerb.
        bool inside(Pt2 c)
        {
            for (int ti = 0; ti < tips.Count; ti++)
            {
                var ct = tips[ti];
                if (Math.Sqrt((c.X - ct.X) * (c.X - ct.X) + (c.Y - ct.Y) * (c.Y - ct.Y)) < strs[ti] + minInset) return true;
            }
            return false;
        }
        foreach (var rc in vor)
        {
            if (rc == null || rc.Count < 3) continue;
            var cn = Centroid(rc);
            double f = Field(p, cn.X, cn.Y, L, H, rnd);
            // Without attractors, cells whose field is above 0.97 are left empty instead.
            if (agora && inside(cn)) continue;                   // open core
            if (!agora && f > 0.97) continue;                    // محفظهٔ خلوت → کف
            double ins = Lerp(gap, minInset, f);
            // The cell is oriented before Inset, and cells that collapse below three points are
            // dropped.
            var cell = Inset(Orient(rc, true), ins / 2);
            if (cell.Count < 3) continue;
            if (p.Roundness > 0.05 && f > 0.30 && minInset > 0.001) cell = Round(cell, 1);
            AddPave(lay, cell, null, f, 0, 0, 0);
        }
    }

    // ---- دال‌ها: ردیف‌هایی با طول تصادفی ----
    private static void PaveSlabs(FacadeParameters p, double L, double H, double w,
        FacadeLayout lay, Random rnd)
    {
        // Lays the rotated panel in rows of height w. Each row starts a random distance, up to 2w,
        // before the diagonal's left end.
        var rnd2 = new Random(p.Seed * 977 + 3);
        double gap = Math.Max(0, p.GapX);
        double ang = p.PatAngle;
        var c = new Pt2(L / 2, H / 2);
        double d = Math.Sqrt(L * L + H * H);
        int rows = (int)Math.Ceiling(d / w) + 2;
        for (int j = -rows / 2; j <= rows / 2; j++)
        {
            double yc = c.Y + j * w;
            double x = c.X - d / 2 - rnd2.NextDouble() * w * 2;
            while (x < c.X + d / 2)
            {
                // Floor of NextDouble times 3 is 0, 1 or 2, so tiles are w, 2w or 3w long.
                double wTile = w * (1 + Math.Floor(rnd2.NextDouble() * 3)); // 1..3 ناحیهٔ مبنا
                var poly = RotPoly(PRect(x + gap / 2, yc + gap / 2,
                                          x + wTile - gap / 2, yc + w - gap / 2), c, ang);
                // x advances before the Near test, so tiles off the panel still use up their
                // length and keep the row's joints in place.
                x += wTile;
                if (!Near(poly, L, H, w)) continue;
                var cn = Centroid(poly);
                double fd = Field(p, cn.X, cn.Y, L, H, rnd);
                // The drop chance rises with field and MixShare. For example, fd 0.8 with MixShare
                // 1 gives 0.06 + 0.4 = 0.46.
                if (rnd2.NextDouble() < 0.06 + 0.5 * fd * Clamp(p.MixShare, 0, 1)) continue;
                AddPave(lay, poly, null, fd, 0, 0, 0);
            }
        }
    }

    // ---- ستون‌های پیکسلی: نوارهای عمودی با طول تصادفی ----
    private static void PavePixelEdge(FacadeParameters p, double L, double H, double w,
        FacadeLayout lay, Random rnd)
    {
        // Fills columns of width w/2 with vertical bars of length w or 2w, since Next(2) returns 0
        // or 1. Each column starts at a random offset between -w and 0.
        var rnd2 = new Random(p.Seed * 419 + 11);
        double colW = w / 2;
        double gap = Math.Max(0, p.GapX);
        double thr = Clamp(p.VoidThreshold, 0.05, 0.95);
        int cols = (int)Math.Ceiling(L / colW) + 1;
        for (int i = 0; i < cols; i++)
        {
            double x = i * colW;
            double y = -rnd2.NextDouble() * w;
            while (y < H)
            {
                double len = w * (1 + rnd2.Next(2));
                double yMid = y + len / 2;
                double fd = Field(p, x + colW / 2, yMid, L, H, rnd);
                // A bar is placed only where the field at its centre is below the clamped
                // VoidThreshold. Otherwise the space is left empty but still advances y.
                if (fd < thr)
                    AddPave(lay, PRect(x + gap / 2, y + gap / 2, x + colW - gap / 2, y + len - gap / 2), null, fd,
                            rnd2.NextDouble() < Clamp(p.MixShare, 0, 1) ? 1 : 0, 0, 0);
                y += len;
            }
        }
    }

    /// <summary>
    /// Scans grid cells row by row. Each free cell becomes either a circular bead or a bone that
    /// joins it to a free neighbour on its right or the next row, with MixShare as the chance of
    /// each join.
    /// </summary>
    private static void PaveBones(FacadeParameters p, double L, double H, double w,
        FacadeLayout lay, Random rnd)
    {
        var rnd2 = new Random((p.Seed * 211) + 7);
        double beadR = w * 0.43;
        int cols = (int)Math.Ceiling(L / w) + 1, rows = (int)Math.Ceiling(H / w) + 1;
        // Cells are marked in taken when used, so a cell claimed by an earlier bone is never
        // placed twice.
        var taken = new bool[cols + 1, rows + 1];
        for (int j = 0; j < rows; j++)
            for (int i = 0; i < cols; i++)
            {
                if (taken[i, j]) continue;
                var o = new Pt2((i + 0.5) * w, (j + 0.5) * w);
                double fd = Field(p, o.X, o.Y, L, H, rnd);
                taken[i, j] = true;
                // When Pattern is not its default value, cells whose field is above the threshold
                // (clamped to 0.3..1) stay empty. They remain marked.
                if (p.Pattern != default(PatternType) && fd > Clamp(p.VoidThreshold, 0.3, 1)) continue;
                double conn = Clamp(p.MixShare, 0, 1);
                bool hz = i + 1 < cols && !taken[i + 1, j] && rnd2.NextDouble() < conn;
                // The vertical pair is tried only when the horizontal one was not chosen. A random
                // number is drawn only when the neighbour exists and is free.
                bool vt = !hz && j + 1 < rows && !taken[i, j + 1] && rnd2.NextDouble() < conn;
                if (hz || vt)
                {
                    var o2 = hz ? new Pt2(o.X + w, o.Y) : new Pt2(o.X, o.Y + w);
                    if (hz) taken[i + 1, j] = true; else taken[i, j + 1] = true;
                    AddPave(lay, Bone(o, o2, beadR), null, fd, 0, 0, 0);
                }
                else AddPave(lay, PCircle(o, beadR, 36), null, fd, 0, 0, 0);
            }
    }

    /// <summary>
    /// Builds the outline of two radius-r discs centred at a and b joined by a waisted neck. a and
    /// b must differ, because the direction is divided by their distance.
    /// </summary>
    private static List<Pt2> Bone(Pt2 a, Pt2 b, double r)
    {
        double L = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        double ux = (b.X - a.X) / L, uy = (b.Y - a.Y) / L;
        double nx = -uy, ny = ux;
        int n = 64;
        var U = new List<Pt2>();
        var LO = new List<Pt2>();
        for (int k = 0; k <= n; k++)
        {
            // Takes 65 samples along the axis, from r before a to r past b. The half-width there
            // is the largest of the two end circles and the neck profile.
            double t = -r + (L + 2 * r) * k / n;            // طول روی محور
            double hh = 0;
            if (Math.Abs(t) <= r) hh = Math.Max(hh, Math.Sqrt(r * r - t * t));
            if (Math.Abs(t - L) <= r) hh = Math.Max(hh, Math.Sqrt(r * r - (t - L) * (t - L)));
            if (t > 0 && t < L)
            {
                double z = t / L;
                // The neck is 0.62r wide at its middle and widens to r at the disc centres. For
                // example, with r = 0.43 and L = 1, the middle half-width is about 0.267.
                hh = Math.Max(hh, r * (0.62 + 0.38 * Math.Pow(Math.Abs(2 * z - 1), 2.2)));
            }
            U.Add(new Pt2(a.X + ux * t + nx * hh, a.Y + uy * t + ny * hh));
            LO.Add(new Pt2(a.X + ux * t - nx * hh, a.Y + uy * t - ny * hh));
        }
        // The upper side runs forward and the lower side backward, giving one closed loop. Where
        // the two sides meet at the far tip, the consecutive duplicate is removed.
        LO.Reverse();
        var res = new List<Pt2>(); res.AddRange(U); res.AddRange(LO);
        var clean = new List<Pt2>();
        foreach (var q in res)
            if (clean.Count == 0 || Math.Abs(clean[clean.Count - 1].X - q.X) + Math.Abs(clean[clean.Count - 1].Y - q.Y) > 1e-5)
                clean.Add(q);
        return clean;
    }

    // ---- جناغی: جفت مستطیل‌های چرخیده ----
    private static void PaveHerringbone(FacadeParameters p, double L, double H, double w,
        FacadeLayout lay, Random rnd)
    {
        // Pairs a horizontal 2s by s brick with a vertical s by 2s brick at each base point. The
        // base points step diagonally, and the whole set is turned 45 degrees plus PatAngle.
        double s = w / 2; // مستطیل = ۲s × ۱s
        double ang = 45 + p.PatAngle;
        double g = Math.Max(0.02, p.GapX);
        var c = new Pt2(L / 2, H / 2);
        int n = (int)Math.Ceiling(Math.Sqrt(L * L + H * H) / s) + 4;
        for (int i = -n; i <= n; i++)
            for (int k = -n / 2; k <= n / 2; k++)
            {
                // i moves the pair by (s, s) and k by (2s, -2s). Together they tile the plane with
                // interlocking L-shaped pairs.
                double bx = i * s + k * 2 * s, by = i * s - k * 2 * s;
                var rects = new List<List<Pt2>>
                { PRect(bx, by, bx + 2 * s, by + s),
                  PRect(bx + 2 * s, by - s, bx + 3 * s, by + s) };
                foreach (var rc0 in rects)
                {
                    var ww = RotPoly(rc0, c, ang);
                    if (!Near(ww, L, H, s)) continue;
                    var cn = Centroid(ww);
                    double fd = Field(p, cn.X, cn.Y, L, H, rnd);
                    // The inset grows with the field, from g/4 per side at fd 0 to 0.75g per side
                    // at fd 1, so joints open where the field is high.
                    var poly = Inset(Orient(ww, true), g * (0.5 + fd) / 2);
                    if (poly.Count >= 3) AddPave(lay, poly, null, fd, 0, 0, 0);
                }
            }
    }

    // ---- نوار چوبی: ردیف‌هایی با طول تصادفی ----
    private static void PavePlanks(FacadeParameters p, double L, double H, double w,
        FacadeLayout lay, Random rnd)
    {
        // Lays rows of narrow planks, w/4 high, across the rotated panel diagonal. Each row starts
        // with a random offset of up to w.
        var rnd2 = new Random((p.Seed * 389) + 17);
        double length = w / 4;
        double gap = Math.Max(0, p.GapX);
        double ang = p.PatAngle;
        var c = new Pt2(L / 2, H / 2);
        double d = Math.Sqrt(L * L + H * H);
        int rows = (int)Math.Ceiling(d / length) + 2;
        for (int j = -rows / 2; j <= rows / 2; j++)
        {
            double yc = c.Y + j * length;
            double x = c.X - d / 2 - rnd2.NextDouble() * w;
            bool prev = false;
            while (x < c.X + d / 2)
            {
                // Next(3) gives 0, 1 or 2, so planks are 0.5w, w or 1.5w long.
                double wPlank = w * (0.5 + rnd2.Next(3) * 0.5); // 0.5..1.5 w
                var poly = RotPoly(PRect(x + gap / 2, yc + gap / 2, x + wPlank - gap / 2,
                                          yc + length - gap / 2), c, ang);
                x += wPlank;
                if (!Near(poly, L, H, w)) continue;
                var cn = Centroid(poly);
                double fd = Field(p, cn.X, cn.Y, L, H, rnd);
                // Role 1 is more likely right after another role-1 plank, so accent planks form
                // runs. prev resets at each row and is unchanged by planks that fail Near.
                double chance = prev ? 0.35 + 0.6 * fd : 0.08 + 0.55 * fd;
                prev = rnd2.NextDouble() < chance;
                AddPave(lay, poly, null, fd, prev ? 1 : 0, 0, 0);
            }
        }
    }

    // ---- شکل‌های تصویر: ماسک رسترشده به چندضلعی‌های هموار با سوراخ ----
    public static List<Piece> PictureShapes(FacadeParameters p, double L, double H)
    {
        // Returns an empty list if the image cannot be decoded or the panel has no positive size.
        var res = new List<Piece>();
        var img = ImagePattern.Decode(p.PatternImage);
        if (img == null || L <= 0 || H <= 0) return res;
        // The threshold is mapped to 0..255. For example, 0.5 gives 128. A pixel that exactly
        // equals the threshold is never foreground.
        int thr = (int)Math.Round(Clamp(p.ImageThreshold, 0.02, 0.98) * 255);
        var sq = new PathsD();
        for (int yy = 0; yy < img.H; yy++)
        {
            int xx = 0;
            while (xx < img.W)
            {
                bool fg = p.Invert ? img.V[yy * img.W + xx] > thr : img.V[yy * img.W + xx] < thr;
                if (!fg) { xx++; continue; }
                int x0 = xx;
                while (xx < img.W && (p.Invert ? img.V[yy * img.W + xx] > thr : img.V[yy * img.W + xx] < thr)) xx++;
                // Each horizontal run of foreground pixels becomes one rectangle one pixel high,
                // in pixel coordinates. Adjacent runs share edges, so the union merges them into
                // whole regions.
                sq.Add(new PathD { new PointD(x0, yy), new PointD(xx, yy), new PointD(xx, yy + 1), new PointD(x0, yy + 1) });
            }
        }
        if (sq.Count == 0) return res;
        // یکی‌کردن هم‌مرزها در مختصاتِ پیکسل
        var merged = Clipper.Union(sq, null, FillRule.NonZero, 2);
        var simp = new PathsD(merged.Count);
        foreach (var pth in merged)
        {
            // Regions smaller than 2.5 square pixels are discarded before smoothing.
            if (pth.Count < 3 || Math.Abs(Clipper.Area(pth)) < 2.5) continue;
            var pts = new List<Pt2>(pth.Count);
            foreach (var q in pth) pts.Add(new Pt2(q.x, q.y));
            pts = PixelSmooth(pts);
            var sPth = new PathD(pts.Count);
            foreach (var q in pts) sPth.Add(new PointD(q.X, q.Y));
            simp.Add(sPth);
        }
        simp = Clipper.SimplifyPaths(simp, 0.35, true);
        double sx = (double)L / img.W, sy = (double)H / img.H;
        // ImageFit 0 scales the image to cover the panel, cropping the excess, and any other value
        // fits it inside. The offsets centre it. For example, a 100x100 image on a 4 by 2 panel in
        // cover mode has s = 0.04 and oy = -1, so the window keeps pixel rows 25 to 75.
        double s = p.ImageFit == 0 ? Math.Max(sx, sy) : Math.Min(sx, sy);
        double ox = (L - img.W * s) / 2, oy = (H - img.H * s) / 2;
        double u0 = (0 - ox) / s, u1 = (L - ox) / s;
        // The panel rectangle is mapped back into pixel space with y flipped, because image row 0
        // lies at the panel's top edge.
        double v0 = img.H - (H - oy) / s, v1 = img.H - (0 - oy) / s;
        var window = new PathsD { new PathD {
            new PointD(u0, v0), new PointD(u1, v0), new PointD(u1, v1), new PointD(u0, v1) } };
        var polyClip = new PolyTreeD();
        Clipper.BooleanOp(ClipType.Intersection, simp, window, polyClip, FillRule.NonZero, 3);
        Func<PathD, List<Pt2>> toWall = path =>
        {
            var w = new List<Pt2>(path.Count);
            foreach (var q in path) w.Add(new Pt2(ox + q.x * s,
                oy + (img.H - q.y) * s));
            return w;
        };
        // Pieces smaller than 1.5 pixels' worth of panel area are ignored.
        double minArea = Math.Max(1.5 * s * s, 1e-6);
        Collect(polyClip, toWall, minArea, res);
        // Beyond 1500 pieces, only the largest by outer area are kept.
        int guard = 1500;
        if (res.Count > guard)
        {
            res.Sort((a, b) => Math.Abs(Area(b.Outer)).CompareTo(Math.Abs(Area(a.Outer))));
            res.RemoveRange(guard, res.Count - guard);
        }
        return res;
    }

    /// <summary>
    /// Walks the clipped polygon tree. Each outer polygon that is large enough becomes one piece,
    /// with its large-enough direct children as holes, and recursion continues through those
    /// children to find islands nested inside holes.
    /// </summary>
    private static void Collect(PolyPathD node, Func<PathD, List<Pt2>> toWall, double minArea, List<Piece> res)
    {
        for (int i = 0; i < node.Count; i++)
        {
            var child = node[i];
            // Hole nodes are not emitted themselves; only their descendants are searched.
            if (child.IsHole)
            {
                Collect(child, toWall, minArea, res);
                continue;
            }
            var outer = toWall(child.Polygon);
            if (outer.Count >= 3 && Math.Abs(Area(outer)) >= minArea)
            {
                List<List<Pt2>> holes = null;
                for (int h = 0; h < child.Count; h++)
                {
                    var hole = toWall(child[h].Polygon);
                    if (hole.Count >= 3 && Math.Abs(Area(hole)) >= minArea)
                    {
                        if (holes == null) holes = new List<List<Pt2>>();
                        holes.Add(Orient(hole, false));
                    }
                }
                // Outers are oriented with true and holes with false, giving them opposite
                // windings. F is fixed at 1.0.
                res.Add(new Piece { Outer = Orient(outer, true), Holes = holes, F = 1.0 });
            }
            for (int k = 0; k < child.Count; k++)
                Collect(child[k], toWall, minArea, res);
        }
    }

    /// <summary>
    /// Sets the panel thickness from PanelDepth, at least 0.005, and appends the picture pieces.
    /// </summary>
    private static void BuildPictureExact(FacadeParameters p, double L, double H, FacadeLayout lay)
    {
        lay.Thickness = Math.Max(0.005, p.PanelDepth);
        lay.Pieces.AddRange(PictureShapes(p, L, H));
    }

    // همواسازی مرز پله‌ای پیکسل: حذف نقاط هم‌خط، تقسیم یال‌ها و دو گذر Chaikin
    private static List<Pt2> PixelSmooth(List<Pt2> q)
    {
        // Collinear vertices are removed first, so each staircase run becomes a single edge.
        q = Untwist(q);
        int n = q.Count;
        if (n < 3) return q;
        var dense = new List<Pt2>(n * 2);
        for (int i = 0; i < n; i++)
        {
            var a = q[i];
            var b = q[(i + 1) % n];
            double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            // Each edge is split into segments of at most one pixel. For example, an edge of
            // length 3.4 becomes 4 steps of 0.85. This way Chaikin rounds long edges evenly.
            int steps = Math.Max(1, (int)Math.Ceiling(len / 1.0));
            for (int k = 0; k < steps; k++)
                dense.Add(new Pt2(a.X + (b.X - a.X) * k / steps, a.Y + (b.Y - a.Y) * k / steps));
        }
        // Each Chaikin pass doubles the point count, so 20 dense points become 80.
        for (int pass = 0; pass < 2; pass++)
            dense = Chaikin(dense);
        return dense;
    }

    /// <summary>
    /// Cuts corners of a closed polygon by replacing each edge with its quarter and three-quarter
    /// points. For example, (0,0) to (4,0) gives (1,0) and (3,0). Inputs with fewer than four
    /// points are returned unchanged.
    /// </summary>
    private static List<Pt2> Chaikin(List<Pt2> q)
    {
        int n = q.Count;
        if (n < 4) return q;
        var res = new List<Pt2>(n * 2);
        for (int i = 0; i < n; i++)
        {
            var a = q[i];
            var b = q[(i + 1) % n];
            res.Add(new Pt2(0.75 * a.X + 0.25 * b.X, 0.75 * a.Y + 0.25 * b.Y));
            res.Add(new Pt2(0.25 * a.X + 0.75 * b.X, 0.25 * a.Y + 0.75 * b.Y));
        }
        return res;
    }

    /// <summary>
    /// Drops each vertex whose incoming and outgoing edges are collinear, judged against the
    /// original neighbours. Repeated points and back-tracking spikes are dropped as well. If fewer
    /// than three vertices would remain, the input is returned.
    /// </summary>
    private static List<Pt2> Untwist(List<Pt2> q)
    {
        var res = new List<Pt2>(q.Count);
        int n = q.Count;
        for (int i = 0; i < n; i++)
        {
            var prev = q[(i - 1 + n) % n];
            var cur = q[i];
            var next = q[(i + 1) % n];
            double cross = (cur.X - prev.X) * (next.Y - cur.Y) - (cur.Y - prev.Y) * (next.X - cur.X);
            if (Math.Abs(cross) < 1e-9) continue;
            res.Add(cur);
        }
        return res.Count < 3 ? q : res;
    }

    /// <summary>
    /// Shoelace signed area: positive for counterclockwise order with y up. The unit square
    /// (0,0),(1,0),(1,1),(0,1) gives 1.
    /// </summary>
    private static double Area(List<Pt2> q)
    {
        double a = 0;
        int n = q.Count;
        for (int i = 0; i < n; i++)
        {
            var p0 = q[i];
            var p1 = q[(i + 1) % n];
            a += p0.X * p1.Y - p1.X * p0.Y;
        }
        return a / 2;
    }

    /// <summary>
    /// True for enum members whose underlying value is 4 or less, and for RosettesCircles.
    /// </summary>
    public static bool IslamicMotif(ScreenMotif m)
    {
        return (int)m <= 4 || m == ScreenMotif.RosettesCircles;
    }

    /// <summary>
    /// True only for the nine motifs listed here.
    /// </summary>
    public static bool MirrorMotif(ScreenMotif m)
    {
        return m == ScreenMotif.ArabesqueVines || m == ScreenMotif.TreeBranches || m == ScreenMotif.Shattered
            || m == ScreenMotif.Leaves || m == ScreenMotif.Swirls || m == ScreenMotif.Bamboo
            || m == ScreenMotif.BranchesLeaves || m == ScreenMotif.WovenCurves || m == ScreenMotif.FlowingRibbons;
    }
}
}
