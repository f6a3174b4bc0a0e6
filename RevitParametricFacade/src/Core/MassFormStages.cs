/*
 * Turns mass-form parameters into an ordered list of stages, each a list of extruded plan pieces,
 * plus a parallel list of stage names. Organic designs go to World, which slices lofts and
 * revolves into floor slabs and adds them up stage by stage. Other designs start from a clone with
 * every tool switched off, and Build copies one tool's settings into it at a time, so each stage
 * shows all the tools applied so far. Pieces turns one parameter set into pieces: sculpt slabs,
 * structured blocks or a morphing body, with per-copy extras and shared extras. Pieces may carry
 * morph stations, a complex factor and offset per height fraction, and Moved rewrites these
 * whenever a piece is shifted.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Generates the stage-by-stage mass model of the Mass Form tool. Each tool
    /// in use adds one stage, in this order: footprint &amp; height -> taper ->
    /// spiral setbacks -> ripple -> twist -> lean -> tiers -> sky gardens ->
    /// podium -> crown -> twin towers.
    /// </summary>
    public static class MassFormStages
    {
        /// <summary>
        /// names gets one entry per returned stage, in the same order.
        /// </summary>
        public static List<List<MassPiece>> Build(MassFormParameters p, out List<string> names)
        {
            names = new List<string>();
            List<List<MassPiece>> stages = new List<List<MassPiece>>();
            if (p.Organic != WorldOrganic.None)
                return World(p, names);
            // Working on a clone leaves the caller's parameters untouched while f is reset to a
            // neutral mass. Fields outside these resets, such as the base, sculpt and height,
            // carry into every stage.
            MassFormParameters f = Clone(p);
            f.Profile = MassProfile.Straight; f.TopScale = 1; f.MidScale = 1; f.WaveAmp = 0;
            f.Twist = 0; f.LeanX = 0; f.LeanY = 0;
            f.Ripple = 0; f.Lobes = 0; f.Spiral = 0; f.WingSetback = 0;
            f.Blocks = 0; f.BlockGap = 0; f.BlockShift = 0; f.BlockFlare = 0;
            f.SkyGardens = 0; f.Podium = MassPodium.None; f.Crown = MassCrown.None;
            f.Copies = 1; f.Skybridge = false;
            // These bases are built from blocks, so the first stage is the placed base outline
            // extruded straight to the full height (at least 1). The second stage then restores
            // the block count so the spiral or tube blocks appear. TIERS below skips these bases
            // because their blocks are already on.
            if (p.Base == MassBase.BurjKhalifa || p.Base == MassBase.BundledTubes)
            {
                List<Pt2> obase = new List<Pt2>();
                bool bd;
                foreach (Pt2 b in MassFormModel.BaseOutline(p, out bd))
                {
                    // Place is called at level 0 to put each outline point in plan position; only
                    // its X and Y are kept.
                    P3 wp = MassFormModel.Place(p, b, 0, 0);
                    obase.Add(new Pt2(wp.X, wp.Y));
                }
                MassPiece base0 = new MassPiece { Z = 0, H = Math.Max(1, p.Height) };
                base0.Loops.Add(Ccw(obase));
                stages.Add(new List<MassPiece> { base0 });
                names.Add("MASS");
                f.Blocks = p.Blocks;
                Add(stages, names, f, p.Base == MassBase.BurjKhalifa ? "SPIRAL SETBACKS" : "BUNDLED TUBES");
            }
            else Add(stages, names, f, "MASS");
            // Each Step tests the original p but writes into the shared f, so stages accumulate:
            // TWIST, for example, is built with any taper, setbacks and ripple in use already
            // applied. The taper stage is named after the profile, and TAPER covers a straight
            // profile that only changes scales or waves.
            Step(stages, names, p, f, "TAPER",
                x => x.Profile != MassProfile.Straight || Math.Abs(x.TopScale - 1) > 1e-3 || Math.Abs(x.MidScale - 1) > 1e-3 || x.WaveAmp > 1e-4,
                (d, s) => { d.Profile = s.Profile; d.TopScale = s.TopScale; d.MidScale = s.MidScale; d.WaveAmp = s.WaveAmp; d.WaveCount = s.WaveCount; },
                ProfileName(p.Profile));
            Step(stages, names, p, f, "SPIRAL SETBACKS", x => x.WingSetback > 1e-4,
                (d, s) => { d.WingSetback = s.WingSetback; }, null);
            Step(stages, names, p, f, "RIPPLE", x => x.Ripple > 1e-4 && x.Lobes > 0,
                (d, s) => { d.Ripple = s.Ripple; d.Lobes = s.Lobes; d.Spiral = s.Spiral; }, null);
            Step(stages, names, p, f, "TWIST", x => Math.Abs(x.Twist) > 0.5,
                (d, s) => { d.Twist = s.Twist; d.TwistCurve = s.TwistCurve; }, null);
            Step(stages, names, p, f, "LEAN", x => Math.Abs(x.LeanX) + Math.Abs(x.LeanY) > 0.01,
                (d, s) => { d.LeanX = s.LeanX; d.LeanY = s.LeanY; d.LeanCurved = s.LeanCurved; }, null);
            Step(stages, names, p, f, "TIERS", x => x.Blocks > 0 && x.Base != MassBase.BurjKhalifa && x.Base != MassBase.BundledTubes,
                (d, s) => { d.Blocks = s.Blocks; d.BlockGap = s.BlockGap; d.BlockShift = s.BlockShift; d.BlockFlare = s.BlockFlare; }, null);
            Step(stages, names, p, f, "SKY GARDENS", x => x.SkyGardens > 0,
                (d, s) => { d.SkyGardens = s.SkyGardens; d.GardenFloors = s.GardenFloors; }, null);
            Step(stages, names, p, f, "PODIUM", x => x.Podium != MassPodium.None,
                (d, s) => { d.Podium = s.Podium; d.PodiumHeight = s.PodiumHeight; d.PodiumScale = s.PodiumScale;
                    d.PodiumTiers = s.PodiumTiers; d.PodiumSetback = s.PodiumSetback;
                    d.PodiumOffsetX = s.PodiumOffsetX; d.PodiumOffsetY = s.PodiumOffsetY; d.PodiumRotation = s.PodiumRotation;
                    d.PodiumRound = s.PodiumRound; }, null);
            Step(stages, names, p, f, "CROWN", x => x.Crown != MassCrown.None && x.CrownHeight > 0.5,
                (d, s) => { d.Crown = s.Crown; d.CrownHeight = s.CrownHeight; }, null);
            // The name includes the skybridge only when p has it switched on.
            Step(stages, names, p, f, p.Skybridge ? "TWIN TOWERS AND SKYBRIDGE" : "TWIN TOWERS", x => x.Copies > 1,
                (d, s) => { d.Copies = s.Copies; d.CopyGap = s.CopyGap; d.Skybridge = s.Skybridge; d.BridgeLevel = s.BridgeLevel; }, null);
            // With no tool in use, only the plain mass stage exists, so the full parameters are
            // added again as FINAL MASS. If even the plain mass gave no pieces, the count is 0 and
            // nothing is added.
            if (stages.Count == 1)
            {
                stages.Add(Pieces(p));
                names.Add("FINAL MASS");
            }
            return stages;
        }

        static string ProfileName(MassProfile pr)
        {
            // Straight, and any profile not listed here, maps to TAPER.
            switch (pr)
            {
                case MassProfile.Bulge: return "BULGE";
                case MassProfile.Hourglass: return "HOURGLASS";
                case MassProfile.Vase: return "VASE";
                case MassProfile.Bullet: return "BULLET";
                case MassProfile.Spire: return "SPIRE";
                case MassProfile.Pebble: return "PEBBLE";
                case MassProfile.Waves: return "WAVES";
                default: return "TAPER";
            }
        }

        /// <summary>Adds a numbered stage only when its tool is in use.</summary>
        static void Step(List<List<MassPiece>> stages, List<string> names, MassFormParameters p,
        MassFormParameters q, string name, Func<MassFormParameters, bool> used,
        Action<MassFormParameters, MassFormParameters> apply, string altName)
        {
            // apply copies the tool's fields from p, its second argument, into q, its first, so
            // later steps keep them. A tool in use whose pieces come out empty adds no stage, but
            // its settings stay in q.
            if (!used(p)) return;
            apply(q, p);
            Add(stages, names, q, altName ?? name);
        }

        static void Add(List<List<MassPiece>> stages, List<string> names, MassFormParameters q, string name)
        {
            List<MassPiece> pieces = Pieces(q);
            // Empty results are dropped together with their name, so names and stages stay in
            // step.
            if (pieces.Count == 0) return;
            stages.Add(pieces);
            names.Add(name);
        }

        static MassFormParameters Clone(MassFormParameters p)
        {
            // A serialize/deserialize round trip gives an independent copy; if deserialization
            // returns null, a default parameter set is used.
            return SettingsStore.Deserialize<MassFormParameters>(SettingsStore.Serialize(p)) ?? new MassFormParameters();
        }

        /// <summary>
        /// The mass as outline-extruded pieces (feet): the sculpt slices, the
        /// structured blocks or the body per height range, plus extras (podiums,
        /// crowns), repeated per copy, and the shared extras (the bridge).
        /// </summary>
        public static List<MassPiece> Pieces(MassFormParameters p)
        {
            // Pieces are built around the origin and then shifted by each copy offset's X and Y;
            // the offset's Z is not used.
            List<P3> copies = MassFormModel.CopyOffsets(p);
            List<MassPiece> prims = new List<MassPiece>();
            foreach (P3 c in copies)
            {
                List<MassPiece> part = new List<MassPiece>();
                if (p.Sculpt != SculptKind.None)
                    part.AddRange(Slabs(SculptQuads(p), 16));
                else if (MassFormModel.UsesBlocks(p))
                {
                    // The structured solid: extruded tower branches / tubes / spiral blocks.
                    bool bd;
                    // Blocks that FromBlock rejects, such as flat or mismatched ones, are skipped.
                    foreach (MassBlock b in MassFormModel.BlocksOf(p, 48, out bd))
                    {
                        MassPiece pb = FromBlock(b);
                        if (pb != null)
                            part.Add(pb);
                    }
                }
                else part.AddRange(Body(p));
                // Per-copy extras are shifted together with the copy.
                foreach (MassBlock eb in MassFormModel.Extras(p))
                {
                    MassPiece pe = FromBlock(eb);
                    if (pe != null)
                        part.Add(pe);
                }
                foreach (MassPiece q in part)
                    prims.Add(Moved(q, c.X, c.Y));
            }
            // Shared extras are built once, outside the copy loop, and are not shifted, so they
            // appear a single time whatever the copy count.
            foreach (MassBlock sb in MassFormModel.SharedExtras(p))
                    {
                        MassPiece ps = FromBlock(sb);
                        if (ps != null)
                            prims.Add(ps);
                    }
            // Drops pieces with no loops, under 0.05 ft tall, or with net loop area under 0.05 sq
            // ft in magnitude.
            prims.RemoveAll(m => m.Loops.Count == 0 || m.H < 0.05 || Math.Abs(MorphologyModel.Area(m.Loops)) < 0.05);
            return prims;
        }

        /// <summary>The organic sculpt surface as flat faces (feet), for slicing into floors.</summary>
        static List<P3[]> SculptQuads(MassFormParameters p)
        {
            Mesh3 m = SculptModel.Build(p);
            List<P3[]> quads = new List<P3[]>();
            // Only the first three indices of each face are read, so every entry holds three
            // corner points.
            foreach (int[] f in m.F)
                quads.Add(new P3[] { m.V[f[0]], m.V[f[1]], m.V[f[2]] });
            return quads;
        }

        /// <summary>
        /// The body as extruded pieces. A plain outline with a linear morph is
        /// modelled as one piece per height range. A ripple or spiral setback is
        /// non-linear, so it is built from thin extruded sections.
        /// </summary>
        static List<MassPiece> Body(MassFormParameters p)
        {
            List<MassPiece> prims = new List<MassPiece>();
            double H = Math.Max(1, p.Height);
            // && binds tighter than ||, so this holds for a ripple with lobes, or for any wing
            // setback on its own.
            bool bend = p.Ripple > 1e-6 && p.Lobes > 0 || p.WingSetback > 1e-6;
            if (bend)
            {
                foreach (double[] rg in MassFormModel.SolidRanges(p))
                {
                    // About 16 sections per full height: a range 0–1 gives 16, while a range of
                    // 0.1 gives ceil(1.6) = 2, raised to the minimum of 3.
                    int n = Math.Max(3, (int)Math.Ceiling(16 * (rg[1] - rg[0])));
                    List<List<P3>> sec = MassFormModel.Sections(p, n, 64, out _, rg[0], rg[1]);
                    for (int j = 0; j + 1 < sec.Count; j++)
                    {
                        // Each slice is the point-by-point average of two neighbouring sections,
                        // so both need the same point count. It is extruded from the lower
                        // section's level to the upper one's, both read from their first points.
                        List<Pt2> mid = new List<Pt2>();
                        for (int i = 0; i < sec[j].Count; i++)
                            mid.Add(new Pt2((sec[j][i].X + sec[j + 1][i].X) / 2, (sec[j][i].Y + sec[j + 1][i].Y) / 2));
                        MassPiece pm = new MassPiece { Z = sec[j][0].Z, H = sec[j + 1][0].Z - sec[j][0].Z };
                        pm.Loops.Add(Ccw(mid));
                        prims.Add(pm);
                    }
                }
                return prims;
            }
            bool cu;
            // A body that does not bend uses one base outline for every range and expresses the
            // change over height through morph stations.
            List<Pt2> baseOut = MassFormModel.SectionBase(p, 64, out cu);
            foreach (double[] rg in MassFormModel.SolidRanges(p))
            {
                // Ranges are fractions of the height: with H = 100 and a range 0.2–0.5, the piece
                // starts at 20 ft and is 30 ft tall.
                MassPiece pc = new MassPiece { Z = rg[0] * H, H = (rg[1] - rg[0]) * H };
                pc.Loops.Add(Ccw(new List<Pt2>(baseOut)));
                bool twisting = Math.Abs(p.Twist) > 0.5 || p.Profile != MassProfile.Straight || p.WaveAmp > 1e-4
                              || Math.Abs(p.LeanX) + Math.Abs(p.LeanY) > 0.01;
                // A morphing range gets about 24 segments per full height and at least 2: a 0.5
                // range gives 12 segments and 13 stations. Otherwise a single segment gives just
                // the bottom and top stations.
                int segs = twisting ? Math.Max(2, (int)Math.Ceiling(24 * (rg[1] - rg[0]))) : 1;
                pc.Secs = new List<MorphSec>();
                for (int k = 0; k <= segs; k++)
                {
                    // t runs 0 to 1 within the piece, while fl is the matching fraction of the
                    // whole height passed to Place.
                    double t = (double)k / segs, fl = rg[0] + (rg[1] - rg[0]) * t;
                    P3 o = MassFormModel.Place(p, new Pt2(0, 0), fl, 0);
                    P3 a = MassFormModel.Place(p, new Pt2(1, 0), fl, 0);
                    // The station acts as the complex map z → A·z + B, as Moved's offset rule
                    // shows. B = Br + i·Bi is where Place sends the origin, and A = Ar + i·Ai is
                    // where it sends (1,0) minus that point.
                    pc.Secs.Add(new MorphSec { T = t, Ar = a.X - o.X, Ai = a.Y - o.Y, Br = o.X, Bi = o.Y });
                }
                if (pc.Secs.Count < 2)
                    pc.Secs = null;
                prims.Add(pc);
            }
            return prims;
        }

        /// <summary>An exact structured block (tower branch, spiral block, tube or core) as a lofted piece.</summary>
        static MassPiece FromBlock(MassBlock b)
        {
            // Top and bottom points are paired by index, so a block needs at least three bottom
            // points and a top with the same count.
            if (b.Bottom == null || b.Bottom.Count < 3 || b.Top == null || b.Top.Count != b.Bottom.Count)
                return null;
            // The bottom level is read from the first bottom point, and the top level is the mean
            // of all top points.
            double zb = b.Bottom[0].Z, zt = 0;
            foreach (P3 t in b.Top)
                zt += t.Z;
            zt /= b.Top.Count;
            if (zt - zb < 0.05)
                return null;
            List<Pt2> loop = new List<Pt2>();
            foreach (P3 p in b.Bottom)
                loop.Add(new Pt2(p.X, p.Y));
            // The bottom outline is stored counter-clockwise, with positive signed area.
            bool cw = MorphologyModel.Area(loop) < 0;
            MassPiece m = new MassPiece { Z = zb, H = zt - zb };
            m.Loops.Add(cw ? Rev(loop) : loop);
            // Taper about the centroid so the top edge meets the bottom's next level (no gaps).
            double ax = 0, ay = 0, bx = 0, by = 0;
            for (int i = 0; i < b.Bottom.Count; i++)
            {
                ax += b.Bottom[i].X;
                ay += b.Bottom[i].Y;
                bx += b.Top[i].X;
                by += b.Top[i].Y;
            }
            int n = b.Bottom.Count;
            ax /= n;
            ay /= n;
            bx /= n;
            by /= n;
            double rb = 0, rt = 0;
            for (int i = 0; i < n; i++)
            {
                rb += Math.Sqrt(Sq(b.Bottom[i].X - ax) + Sq(b.Bottom[i].Y - ay));
                rt += Math.Sqrt(Sq(b.Top[i].X - bx) + Sq(b.Top[i].Y - by));
            }
            // ratio compares the mean vertex distance from the vertex average at top and bottom; a
            // bottom of zero size falls back to 1.
            double ratio = rb > 1e-9 ? rt / rb : 1;
            // Stations are stored only when the top scales or shifts. The end station maps z to
            // ratio·z + B, so the bottom centroid lands on the top centroid: with bottom centroid
            // (10, 0), top centroid (12, 0) and ratio 0.5, Br = 12 − 5 = 7 and 0.5·10 + 7 = 12.
            // With Ai set to 0, no turn between bottom and top is represented.
            if (Math.Abs(ratio - 1) > 1e-3 || Math.Abs(bx - ax) + Math.Abs(by - ay) > 1e-3)
                m.Secs = new List<MorphSec> { new MorphSec { T = 0 },
                new MorphSec { T = 1, Ar = ratio, Ai = 0, Br = bx - ratio * ax, Bi = by - ratio * ay } };
            return m;
        }

        static double Sq(double v)
        {
            return v * v;
        }

        static List<Pt2> Rev(List<Pt2> l)
        {
            List<Pt2> r = new List<Pt2>(l);
            r.Reverse();
            return r;
        }

        static List<Pt2> Ccw(List<Pt2> l)
        {
            // Negative signed area marks a clockwise loop, which is returned reversed in a new
            // list; any other loop is returned as the same list.
            return MorphologyModel.Area(l) < 0 ? Rev(l) : l;
        }

        static MassPiece Moved(MassPiece m, double dx, double dy)
        {
            // A zero offset returns the original piece, not a clone.
            if (Math.Abs(dx) + Math.Abs(dy) < 1e-9)
                return m;
            MassPiece mm = m.Clone();
            for (int i = 0; i < mm.Loops.Count; i++)
            {
                List<Pt2> l = new List<Pt2>();
                foreach (Pt2 p in mm.Loops[i])
                    l.Add(new Pt2(p.X + dx, p.Y + dy));
                mm.Loops[i] = l;
            }
            // A morph station is anchored about the origin, so it is offset too.
            if (mm.Secs != null)
                foreach (MorphSec sm in mm.Secs)
                {
                    // For a shift d, the moved point z + d must map to A·z + B + d, so B gains
                    // d·(1 − A), expanded here with d = dx + i·dy. Example: A = 0.5, B = 0, dx =
                    // 10 gives Br = 5, and the moved origin 10 maps to 0.5·10 + 5 = 10.
                    sm.Br += dx * (1 - sm.Ar) + dy * sm.Ai;
                    sm.Bi += dy * (1 - sm.Ar) - dx * sm.Ai;
                }
            return mm;
        }

        /// <summary>
        /// Organic mass pieces: each stage's lofts and revolves are sliced into
        /// floor pieces, and every stage also holds the pieces of the stages
        /// before it. A single stage gets a footprint-and-height stage in front.
        /// </summary>
        static List<List<MassPiece>> World(MassFormParameters p, List<string> names)
        {
            OrgMass m = WorldMassModel.Build(p);
            List<List<MassPiece>> stages = new List<List<MassPiece>>();
            // last is the highest stage index used by any loft or revolve, and 0 when there are
            // none.
            int last = 0;
            foreach (OrgLoft lf in m.Lofts)
                last = Math.Max(last, lf.Stage);
            foreach (OrgRevolve r in m.Revolves)
                last = Math.Max(last, r.Stage);
            List<MassPiece> cum = new List<MassPiece>();
            // Stage numbers with no geometry or no slab pieces are skipped and add no name.
            for (int s = 0; s <= last; s++)
            {
                List<List<P3[]>> solids = new List<List<P3[]>>();
                foreach (OrgLoft lf in m.Lofts)
                    if (lf.Stage == s)
                    {
                        List<P3[]> q = new List<P3[]>();
                        WorldMassModel.LoftQuads(lf, q, true);
                        solids.Add(q);
                    }
                foreach (OrgRevolve r in m.Revolves)
                    if (r.Stage == s)
                    {
                        List<P3[]> q = new List<P3[]>();
                        WorldMassModel.RevolveQuads(r, q, 40);
                        solids.Add(q);
                    }
                if (solids.Count == 0)
                    continue;
                // All solids of one stage are sliced together into at most 18 floor pieces.
                List<MassPiece> ps = SlabsOf(solids, 18);
                if (ps.Count == 0)
                    continue;
                cum.AddRange(ps);
                // Each stage receives clones of every piece so far, so stages hold separate
                // objects even though they repeat earlier pieces.
                List<MassPiece> snap = new List<MassPiece>();
                foreach (MassPiece q in cum)
                    snap.Add(q.Clone());
                stages.Add(snap);
                // Unnamed stages are numbered by their position among produced stages, not by s:
                // if only stages 0 and 2 give pieces and neither has a name, they become STAGE 1
                // and STAGE 2.
                names.Add(s < m.StageNames.Length ? m.StageNames[s] : "STAGE " + (stages.Count));
            }
            if (stages.Count == 1)
            {
                // Base -> mass: the ground pieces extruded to the full height
                // come first, so the chain starts at the plan rather than
                // jumping straight to the finished volume.
                List<MassPiece> f = stages[0];
                double topZ = 0;
                foreach (MassPiece q in f)
                    topZ = Math.Max(topZ, q.Z + q.H);
                List<MassPiece> baseStep = new List<MassPiece>();
                foreach (MassPiece q in f)
                    if (q.Z < 0.01)
                    {
                        MassPiece fp = q.Clone();
                        fp.Z = 0;
                        fp.H = topZ;
                        fp.Secs = null;
                        baseStep.Add(fp);
                    }
                if (baseStep.Count > 0)
                {
                    stages.Insert(0, baseStep);
                    names.Insert(0, "FOOTPRINT AND HEIGHT");
                }
            }
            return stages;
        }

        static List<MassPiece> Slabs(List<P3[]> quads, int n)
        {
            return SlabsOf(new List<List<P3[]>> { quads }, n);
        }

        /// <summary>
        /// Slices solids into evenly spaced floor pieces between their lowest
        /// and highest points; every counter-clockwise loop on a cut plane
        /// becomes a piece holding the clockwise loops inside it as holes.
        /// </summary>
        static List<MassPiece> SlabsOf(List<List<P3[]>> solids, int n)
        {
            List<MassPiece> prims = new List<MassPiece>();
            double zmin = double.MaxValue, zmax = double.MinValue;
            foreach (List<P3[]> q in solids)
                foreach (P3[] t in q)
                    foreach (P3 v in t)
                    {
                        zmin = Math.Min(zmin, v.Z);
                        zmax = Math.Max(zmax, v.Z);
                    }
            // A height spread under 0.1 ft yields no pieces, as does empty input, where zmin stays
            // above zmax.
            if (zmax - zmin < 0.1)
                return prims;
            // Cells are about 1.5 ft tall, kept between 2 and n: a 6 ft span gives 4 cells, a 1 ft
            // span gives 2, and a 60 ft span gives 40, cut down to n.
            int cells = Math.Max(2, Math.Min(n, (int)Math.Ceiling((zmax - zmin) / 1.5)));
            for (int k = 0; k < cells; k++)
            {
                double z0 = zmin + (zmax - zmin) * k / cells, z1 = zmin + (zmax - zmin) * (k + 1) / cells;
                // Each cell is cut once at its mid-height, and that plan is extruded over the
                // whole cell.
                List<List<Pt2>> loops = WorldMassModel.PlanAt(solids, (z0 + z1) / 2);
                if (loops.Count == 0)
                    continue;
                List<List<Pt2>> pos = new List<List<Pt2>>(), neg = new List<List<Pt2>>();
                foreach (List<Pt2> l in loops)
                {
                    double a = MorphologyModel.Area(l);
                    if (Math.Abs(a) < 0.3)
                        continue; // skips slivers
                    // Positive signed area marks an outer loop, negative a hole.
                    if (a > 0) pos.Add(l); else neg.Add(l);
                }
                foreach (List<Pt2> outer in pos)
                {
                    // Level and height are rounded to three decimals.
                    MassPiece pc = new MassPiece { Z = Math.Round(z0, 3), H = Math.Round(z1 - z0, 3) };
                    pc.Loops.Add(outer);
                    foreach (List<Pt2> h in neg)
                        if (MorphArrows.PointIn(outer, h[0].X, h[0].Y))
                            pc.Loops.Add(h);
                    prims.Add(pc);
                }
            }
            return prims;
        }
    }
}
