/*
 * Produces the plain geometry of the mass model: solid parts, preview faces and curtain-wall
 * division lines. Each generator first builds one form in the standard frame. It then repeats that
 * form at every offset from CopyOffsets, passing points through Turn when Flipped marks a copy as
 * mirrored. Items from SharedExtras (linking bridges, a podium box and skybridges between
 * neighbouring copies) are appended after the copy loop, so they are never offset or turned.
 * Organic and custom shapes skip this path and go to WorldMassModel or CustomShapes.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// 实体 / 预览 / 幕墙 的纯几何（无 Revit API）。
    /// 各体块在标准框内生成，再按副本偏移平移，镜像副本经 Turn 翻转。
    /// </summary>
    public static partial class MassFormModel
    {
        /// <summary>
        /// 共享扩展形体（连廊 / 裙房 / 天桥），只生成一次，不随副本复制。
        /// </summary>
        public static List<MassBlock> SharedExtras(MassFormParameters p)
        {
            var xs = new List<MassBlock>();
            // 连廊：两点之间的水平板，底标高 ~ 顶标高，给定宽度。
            if (p.CompBridges != null)
            {
                // CompBridges is read as flat records of seven values: start x,y, end x,y, bottom
                // z, top z and width. A trailing record with fewer than seven values is ignored.
                for (int i = 0; i + 6 < p.CompBridges.Length; i += 7)
                {
                    double faX = p.CompBridges[i], faY = p.CompBridges[i + 1];
                    double fbX = p.CompBridges[i + 2], fbY = p.CompBridges[i + 3];
                    double bz = p.CompBridges[i + 4], tz = p.CompBridges[i + 5];
                    double w = p.CompBridges[i + 6];
                    double dx = fbX - faX, dy = fbY - faY;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    // Endpoints closer than 0.5 give no usable direction, so that record is
                    // skipped, which also keeps len from being zero in the division below.
                    if (len < 0.5) continue;
                    // (nx, ny) is the left-hand normal of the axis scaled to half the width. For
                    // example, axis (0,0)->(10,0) with w=4 gives (0,2), so the slab spans y from
                    // -2 to 2.
                    double nx = -dy / len * w / 2, ny = dx / len * w / 2;
                    var pts = new List<P3>
                    {
                        new P3(faX - nx, faY - ny, bz), new P3(fbX - nx, fbY - ny, bz),
                        new P3(fbX + nx, fbY + ny, bz), new P3(faX + nx, faY + ny, bz)
                    };
                    var top = new List<P3>();
                    foreach (var q in pts) top.Add(new P3(q.X, q.Y, tz));
                    xs.Add(new MassBlock { Bottom = pts, Top = top });
                }
            }
            // 裙房：地面以下 h 至 0 的方箱。
            if (p.CompPodium != null && p.CompPodium.Length >= 5)
            {
                // Record layout: one corner x0,y0, the opposite corner x1,y1, then depth h. The
                // box runs from z=-h up to 0.
                double x0 = p.CompPodium[0], y0 = p.CompPodium[1], x1 = p.CompPodium[2], y1 = p.CompPodium[3], h = p.CompPodium[4];
                var pb = new List<P3> { new P3(x0, y0, -h), new P3(x1, y0, -h), new P3(x1, y1, -h), new P3(x0, y1, -h) };
                var pt = new List<P3>();
                foreach (var q in pb) pt.Add(new P3(q.X, q.Y, 0));
                xs.Add(new MassBlock { Bottom = pb, Top = pt });
            }

            var o = CopyOffsets(p);
            // Skybridges need at least two copies; otherwise only the bridges and podium are
            // returned.
            if (!p.Skybridge || o.Count < 2) return xs;
            double H = Math.Max(1, p.Height);
            // Deck height is BridgeLevel as a fraction of height, clamped to at most H-6 and at
            // least 3. For example, H=100 and BridgeLevel 0.5 give 50; for H below 9 the outer Max
            // wins and gives 3.
            double deck = Math.Max(3, Math.Min(H - 6, p.BridgeLevel * H));
            // The bridge is two storeys deep, and its width is 16% of the smaller plan dimension;
            // both are at least 3.
            double bh = Math.Max(3, 2 * p.FloorHeight);
            double rw = Math.Max(3, Math.Min(p.Width, p.Depth) * 0.16);
            // Only consecutive copies k and k+1 are linked, so n copies give at most n-1 bridges.
            for (int k = 0; k + 1 < o.Count; k++)
            {
                double u = deck / H;
                // Each end is where Place puts the section origin at deck height, turned with its
                // own copy's flag so the end stays with that copy's mirrored form.
                var end1 = Turn(Place(p, new Pt2(0, 0), u, deck), Flipped(p, k));
                var end2 = Turn(Place(p, new Pt2(0, 0), u, deck), Flipped(p, k + 1));
                var a = new P3(o[k].X + end1.X, o[k].Y + end1.Y, 0);
                var b = new P3(o[k + 1].X + end2.X, o[k + 1].Y + end2.Y, 0);
                double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1) continue;
                double ux = dx / len, vy = dy / len;
                double vx = -vy * rw / 2, vyv = ux * rw / 2;
                var pts = new List<P3>
                {
                    new P3(a.X - vx, a.Y - vyv, deck), new P3(b.X - vx, b.Y - vyv, deck),
                    new P3(b.X + vx, b.Y + vyv, deck), new P3(a.X + vx, a.Y + vyv, deck)
                };
                var top = new List<P3>();
                foreach (var q in pts) top.Add(new P3(q.X, q.Y, deck + bh));
                xs.Add(new MassBlock { Bottom = pts, Top = top });
            }
            return xs;
        }

        /// <summary>楼板边界实体（复用与挤出相同的截面 / 块）。</summary>
        public static List<List<P3[]>> FloorSolids(MassFormParameters p)
        {
            // Organic forms pass FloorParts through to WorldMassModel. All other forms reuse
            // SolidQuads unchanged.
            return p.Organic != WorldOrganic.None
                ? WorldMassModel.Solids(World(p), p.FloorParts)
                : SolidQuads(p);
        }

        /// <summary>实体部件：每个副本一份（镜像副本翻转），共享扩展形体追加一次。</summary>
        public static List<List<P3[]>> SolidQuads(MassFormParameters p)
        {
            if (p.Organic != WorldOrganic.None)
                return WorldMassModel.Solids(World(p));
            var raw = new List<List<P3[]>>();
            var parts = new List<List<P3[]>>();
            // The body comes from one of three exclusive sources: sculpt mesh triangles as a
            // single part, one prism per block, or lofted sections per height range.
            if (p.Sculpt != SculptKind.None)
            {
                Mesh3 m = SculptModel.Build(p);
                var body = new List<P3[]>();
                foreach (var t in m.F) body.Add(new[] { m.V[t[0]], m.V[t[1]], m.V[t[2]] });
                parts.Add(body);
            }
            else if (UsesBlocks(p))
            {
                bool uni;
                foreach (var b in BlocksOf(p, 48, out uni))
                {
                    var bq = new List<P3[]>();
                    AddPrism(bq, b.Bottom, b.Top);
                    parts.Add(bq);
                }
            }
            else
            {
                // 每个实体高度区段生成一个部件。
                foreach (var range in SolidRanges(p))
                {
                    bool u;
                    // Section count is Max(12, SectionCount) scaled by the range's share of the
                    // height, rounded up, and never below 2. For example, 20 over range 0..0.5
                    // gives 10, and a 0.05-wide range gives 2.
                    var secs = Sections(p, System.Math.Max(2, (int)System.Math.Ceiling(System.Math.Max(12, SectionCount(p)) * (range[1] - range[0]))), 48, out u, range[0], range[1]);
                    var mesh = new List<P3[]>();
                    for (int si = 0; si + 1 < secs.Count; si++)
                        for (int k = 0; k < secs[si].Count; k++)
                        {
                            // The modulo closes each ring. Every quad joins point k of one section
                            // to the same index on the next section, so all sections must have
                            // equal point counts.
                            int k2 = (k + 1) % secs[si].Count;
                            mesh.Add(new[] { secs[si][k], secs[si][k2], secs[si + 1][k2], secs[si + 1][k] });
                        }
                    parts.Add(mesh);
                }
            }
            // 扩展形体在标准框内作为额外部件追加。
            foreach (var b in Extras(p))
            {
                var ep = new List<P3[]>();
                AddPrism(ep, b.Bottom, b.Top);
                parts.Add(ep);
            }
            var offs = CopyOffsets(p);
            for (int pi = 0; pi < offs.Count; pi++)
            {
                P3 o = offs[pi];
                bool fl = Flipped(p, pi);
                foreach (var part in parts)
                {
                    var copy = new List<P3[]>(part.Count);
                    foreach (var s in part)
                    {
                        // New arrays are built per copy, so no point array is shared between
                        // copies.
                        var q = new P3[s.Length];
                        for (int k = 0; k < s.Length; k++)
                        {
                            P3 tqk = Turn(s[k], fl);
                            q[k] = new P3(tqk.X + o.X, tqk.Y + o.Y, tqk.Z);
                        }
                        copy.Add(q);
                    }
                    raw.Add(copy);
                }
            }
            // 共享扩展形体只生成一次。
            foreach (var b in SharedExtras(p))
            {
                var ep = new List<P3[]>();
                AddPrism(ep, b.Bottom, b.Top);
                raw.Add(ep);
            }
            return raw;
        }

        /// <summary>预览面缓冲：每个副本一份（镜像副本翻转）。</summary>
        public static List<P3[]> PreviewQuads(MassFormParameters p)
        {
            // A custom key takes precedence over organic and all parametric options.
            if (!string.IsNullOrEmpty(p.CustomKey))
                return CustomShapes.Quads(p, 9000);
            if (p.Organic != WorldOrganic.None)
                return WorldMassModel.Quads(World(p), 40);
            var raw = PreviewQuadsOne(p);
            var offs = CopyOffsets(p);
            var output = new List<P3[]>();
            for (int i = 0; i < offs.Count; i++)
            {
                P3 o = offs[i];
                bool fl = Flipped(p, i);
                foreach (var s in raw)
                {
                    var q = new P3[s.Length];
                    for (int k = 0; k < s.Length; k++)
                    {
                        P3 tk = Turn(s[k], fl);
                        q[k] = new P3(tk.X + o.X, tk.Y + o.Y, tk.Z);
                    }
                    output.Add(q);
                }
            }
            // 共享扩展形体只追加一次。
            foreach (var b in SharedExtras(p)) AddPrism(output, b.Bottom, b.Top);
            return output;
        }

        /// <summary>
        /// 幕墙分隔线段（竖梃 + 横档），位于形体外壁上。
        /// 线段过多时逐步放大间距；多副本时按偏移平移，镜像副本翻转。
        /// </summary>
        public static List<Seg3> CurtainLines(MassFormParameters p, int max = 5000)
        {
            var lines = new List<Seg3>();
            // Nothing is generated when the curtain wall is off or the form is sculpted or
            // organic. Spacings are floored at 0.5 and 0.8.
            if (!p.CurtainWall || p.Sculpt != SculptKind.None || p.Organic != WorldOrganic.None) return lines;
            double sp = Math.Max(0.5, p.MullionSpacing), ts = Math.Max(0.8, p.TransomSpacing);

            // 幕墙分隔块（体块 + 可选裙楼基座）。
            var blocks = new List<MassBlock>();
            if (UsesBlocks(p)) { bool u; blocks.AddRange(BlocksOf(p, 48, out u)); }
            if (p.MullionsOnPodium) blocks.AddRange(PodiumBlocks(p));

            // There are at most six attempts, each widening both spacings by 1.5 (1, 1.5, 2.25,
            // ...). The sixth result is kept even if it still exceeds max.
            for (int adapt = 0; adapt < 6; adapt++)
            {
                lines.Clear();
                foreach (var b in blocks) BlockGrid(b, sp, ts, lines);
                // The body grid applies only to section-based forms, while podium blocks can be
                // added in either case.
                if (!UsesBlocks(p)) BodyGrid(p, sp, ts, lines);
                if (lines.Count <= max) break;
                sp *= 1.5; ts *= 1.5;
            }

            var o = CopyOffsets(p);
            if (o.Count == 1) return lines;
            var outl = new List<Seg3>();
            for (int i = 0; i < o.Count; i++)
            {
                P3 off = o[i];
                bool fl = Flipped(p, i);
                foreach (var si in lines)
                {
                    var s = si;
                    P3 A = Turn(s.A, fl), B = Turn(s.B, fl);
                    // On flipped copies the up vector has X and Y negated and Z kept.
                    P3 up = fl ? new P3(-s.Up.X, -s.Up.Y, s.Up.Z) : s.Up;
                    outl.Add(new Seg3(new P3(A.X + off.X, A.Y + off.Y, A.Z), new P3(B.X + off.X, B.Y + off.Y, B.Z), up));
                }
            }
            return outl;
        }

        // 沿体块边的竖梃 + 横档（按横档间距）。
        private static void BlockGrid(MassBlock b, double sp, double ts, List<Seg3> l)
        {
            int n = b.Bottom.Count;
            // Heights come from the first vertex, which assumes a flat bottom and top. Top must
            // have as many points as Bottom.
            double z0 = b.Bottom[0].Z, z1 = b.Top[0].Z;
            for (int e = 0; e < n; e++)
            {
                P3 bi = b.Bottom[e], bj = b.Bottom[(e + 1) % n], ti = b.Top[e], tj = b.Top[(e + 1) % n];
                double len = Math.Sqrt((bj.X - bi.X) * (bj.X - bi.X) + (bj.Y - bi.Y) * (bj.Y - bi.Y));
                if (len < 0.001) continue;
                // Horizontal unit normal of the edge, rotated clockwise from its direction, stored
                // as the segment's up vector.
                P3 n2 = new P3((bj.Y - bi.Y) / len, -(bj.X - bi.X) / len, 0);
                // Mullion count is len/sp rounded, at least 1. For example, len 10 and sp 3 give 3
                // mullions at u=0, 1/3 and 2/3. u=1 is left out because the next edge's u=0 covers
                // that corner.
                int nm = Math.Max(1, (int)Math.Round(len / sp));
                for (int k = 0; k < nm; k++)
                {
                    double u = k / (double)nm;
                    l.Add(new Seg3(new P3(bi.X + (bj.X - bi.X) * u, bi.Y + (bj.Y - bi.Y) * u, z0), new P3(ti.X + (tj.X - ti.X) * u, ti.Y + (tj.Y - ti.Y) * u, z1), n2));
                }
                // Transoms run every ts from z0, and the 1e-6 tolerance includes z1. u
                // interpolates along both side edges, so tapered blocks get correct endpoints.
                for (double z = z0; z <= z1 + 1e-6; z += ts)
                {
                    // The Max guards zero-height blocks against division by zero.
                    double u = (z - z0) / Math.Max(1e-6, z1 - z0);
                    P3 A = new P3(bi.X + (ti.X - bi.X) * u, bi.Y + (ti.Y - bi.Y) * u, z);
                    P3 B = new P3(bj.X + (tj.X - bj.X) * u, bj.Y + (tj.Y - bj.Y) * u, z);
                    l.Add(new Seg3(A, B, n2));
                }
            }
        }

        // 体块格线：沿重采样截面的竖梃 + 各高度的横档。
        private static void BodyGrid(MassFormParameters p, double sp, double ts, List<Seg3> l)
        {
            bool unified;
            var outer = SectionBase(p, 96, out unified);
            double per = 0;
            // Perimeter of the closed base section, including the closing edge.
            for (int i = 0; i < outer.Count; i++) { Pt2 a = outer[i], b = outer[(i + 1) % outer.Count]; per += Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)); }
            // Point count is perimeter/sp clamped to 8..600. For example, a perimeter of 120 with
            // sp 1.5 gives 80 mullions.
            int pc = Math.Max(8, Math.Min(600, (int)Math.Round(per / sp)));
            var secs = Resample(outer, pc);
            double H = Math.Max(1, p.Height);
            // Each mullion is split into this many pieces per range, twice SectionCount clamped to
            // 2..60, so it follows however Place varies the form with height.
            int levels = Math.Max(2, Math.Min(60, SectionCount(p) * 2));
            foreach (var range in SolidRanges(p))
            {
                for (int k = 0; k < pc; k++)
                    for (int i = 0; i < levels; i++)
                    {
                        double a = range[0] + (range[1] - range[0]) * i / levels, b = range[0] + (range[1] - range[0]) * (i + 1) / levels;
                        P3 P = Place(p, secs[k], a, a * H), Q = Place(p, secs[k], b, b * H);
                        // Up is the horizontal unit direction from the z axis to P.
                        l.Add(new Seg3(P, Q, new P3(P.X, P.Y, 0).Unit));
                    }
                // Transoms start at the range bottom and repeat every ts. Each ring closes through
                // the modulo on k.
                for (double z = range[0] * H; z <= range[1] * H + 1e-6; z += ts)
                    for (int k = 0; k < pc; k++)
                    {
                        double u = z / H;
                        P3 P = Place(p, secs[k], u, z), Q = Place(p, secs[(k + 1) % pc], u, z);
                        l.Add(new Seg3(P, Q, new P3(P.X, P.Y, 0).Unit));
                    }
            }
        }
    }
}
