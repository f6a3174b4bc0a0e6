/*
 * Builds and reads a catalogue of building specs, one per WorldOrganic kind, and turns a parameter
 * set into an OrgMass of lofts, revolves and structural members. Init gathers every spec into one
 * dictionary and stores it in specs. Defaults copies a spec's defaults into a MassFormParameters.
 * Build clamps the global scales, hands a shared Ctx to the generator for the chosen kind, then
 * rotates the finished mass and thins its members. The helpers below read options with clamping,
 * make sections and solids, and add members. The generators fill the Ctx's mass through these
 * helpers.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    // World buildings: organic shells, stadium skins, studios
    // with floors, residential types.
    public static partial class WorldMassModel
    {
        /// <summary>
        /// Fills the spec table from the grouped helper methods first, then from the twelve entries
        /// written out below.
        /// </summary>
        static void Init()
        {
            // Keyed by kind, so the table holds at most one spec per WorldOrganic value.
            var d = new Dictionary<WorldOrganic, OrgSpec>();
            // Assigning by key overwrites, so if two calls register the same Kind, the one made
            // later in Init wins.
            Action<OrgSpec> put = s => d[s.Kind] = s;
            // The order of these calls only matters for duplicate kinds, because each later put
            // replaces an earlier spec with the same Kind.
            InspiredSpecs(put);
            ReferenceSpecs(put);
            StadiumSpecs(put);
            ArenaSpecs(put);
            Form2Specs(put);
            StudioSpecs(put);
            IconSpecs(put);
            HouseSpecs(put);
            FlowSpecs(put);
            TunnelSpecs(put);
            // All four option slots are filled here and both labels are set, so Defaults turns on
            // the base and the skin for this kind.
            put(new OrgSpec {
                Kind = WorldOrganic.MuseumOfTheFuture, Name = "Museum of the Future",
                Place = "Dubai", Width = 116, Depth = 30, Height = 77,
                About = "A torus standing on a green hill: the ring is thicker at the base and its sides are almost flat (they carry the calligraphy windows).",
                Opt = new OrgOption[] { new OrgOption("Ring thickness (m)", 8, 32, 19, 1, .5),
                    new OrgOption("Ring width (m)", 12, 60, 30, 1, .5),
                    new OrgOption("Flat sides (%)", 0, 100, 65, 0, 5), new OrgOption("Thicker at the base (%)", 0, 60, 25, 0, 5) },
                Count = new OrgOption("Facade lines around the ring", 8, 120, 40, 0, 1),
                BaseLabel = "Green hill (podium) under the ring",
                SkinLabel = "Facade lines (window bands)",
                Material = "Pelvatra - Stainless Steel", SkinMaterial = "Pelvatra - Charcoal Metal", BaseMaterial = "Pelvatra - Grass",
                MemberW = .35, MemberD = .35 });
            // SkinLabel is null, so Defaults sets OSkin to false. SkinMaterial and the member
            // sizes are not set here, so Defaults copies whatever an OrgSpec holds when they are
            // left unset.
            put(new OrgSpec {
                Kind = WorldOrganic.LotusTemple, Name = "Lotus Temple",
                Place = "New Delhi", Width = 70, Depth = 70, Height = 34.3,
                About = "27 free-standing petals in three rings of nine: the entrance petals open outwards, the outer and inner petals rise to a closed bud.",
                Opt = new OrgOption[] { new OrgOption("Openness of the petals (%)", 0, 100, 50, 0, 5),
                    new OrgOption("Petal thickness (m)", .2, 2, .6, 2, .05),
                    new OrgOption("Petal width (%)", 60, 130, 100, 0, 5),
                    new OrgOption("Rings of petals", 1, 3, 3, 0, 1) },
                Count = new OrgOption("Petals in each ring", 5, 16, 9, 0, 1),
                BaseLabel = "Plinth, steps and the nine pools",
                SkinLabel = null,
                Material = "Pelvatra - White Marble", BaseMaterial = "Pelvatra - White Marble" });
            // The last two option slots are null, so Defaults writes 0 into O3 and O4, and Opt
            // returns 0 for them whatever the parameters hold.
            put(new OrgSpec {
                Kind = WorldOrganic.TheSphere, Name = "The Sphere",
                Place = "Las Vegas", Width = 157, Depth = 157, Height = 111.6,
                About = "A sphere 157 m across, 111.6 m high, cut by the ground; its skin carries a panel grid.",
                Opt = new OrgOption[] { new OrgOption("Panel rings (grid up the sphere)", 4, 80, 24, 0, 1),
                    new OrgOption("Entrance plaza (m)", 0, 40, 14, 0, 1), null, null },
                Count = new OrgOption("Panel meridians (grid around)", 8, 160, 48, 0, 2),
                BaseLabel = "Entrance plaza around the sphere",
                SkinLabel = "Panel grid",
                Material = "Pelvatra - Media LED", SkinMaterial = "Pelvatra - Dark Steel", BaseMaterial = "Pelvatra - Paving",
                MemberW = .3, MemberD = .5 });
            // The count's minimum is 0, so after CountOpt clamps it the generator can receive no
            // buildings at all.
            put(new OrgSpec {
                Kind = WorldOrganic.LouvreAbuDhabi, Name = "Louvre Abu Dhabi",
                Place = "Abu Dhabi", Width = 180, Depth = 180, Height = 40,
                About = "A shallow dome 180 m across floating over a cluster of white buildings, carried by four hidden piers.",
                Opt = new OrgOption[] { new OrgOption("Dome diameter (m)", 80, 260, 180, 0, 1),
                    new OrgOption("Dome rise (m)", 4, 40, 14, 1, .5), new OrgOption("Height of the dome edge (m)", 12, 40, 24, 1, .5),
                    new OrgOption("Dome thickness (m)", 1, 10, 5, 1, .5) },
                Count = new OrgOption("Buildings under the dome", 0, 90, 46, 0, 1),
                BaseLabel = "Piers and the sea basin",
                SkinLabel = "Star lattice of the dome", UsesSeed = true,
                Material = "Pelvatra - Stainless Steel", SkinMaterial = "Pelvatra - White Composite", BaseMaterial = "Pelvatra - White Composite",
                MemberW = .5, MemberD = .8 });
            // BaseLabel is null and only the skin label is set, so Defaults starts this kind with
            // the base off and the skin on.
            put(new OrgSpec {
                Kind = WorldOrganic.BirdsNest, Name = "Beijing National Stadium (Bird's Nest)",
                Place = "Beijing", Width = 333, Depth = 296, Height = 69.2,
                About = "An elliptical bowl with a saddle-shaped roof (68.5 m high on the long sides, 42.8 m at the ends) wrapped in a nest of steel members.",
                Opt = new OrgOption[] { new OrgOption("Roof opening (%)", 60, 140, 100, 0, 5),
                    new OrgOption("Saddle of the roof (m)", 0, 35, 25.7, 1, .5),
                    new OrgOption("Wall bulge (%)", 0, 15, 6, 0, 1), null },
                Count = new OrgOption("Steel members each way", 8, 80, 36, 0, 1),
                BaseLabel = null, SkinLabel = "The steel nest", UsesSeed = true,
                Material = "Pelvatra - Fair-faced Concrete", SkinMaterial = "Pelvatra - Charcoal Metal",
                MemberW = 1.2, MemberD = 1.2 });
            put(new OrgSpec {
                Kind = WorldOrganic.Guggenheim, Name = "Solomon R. Guggenheim Museum",
                Place = "New York", Width = 80, Depth = 50, Height = 28,
                About = "A rotunda whose spiral ramp makes bands that widen as they rise, with a small rotunda and a tower behind.",
                Opt = new OrgOption[] { new OrgOption("Widening per band (m)", 0, 2.5, .6, 2, .05),
                    new OrgOption("Window strip between bands (m)", .3, 3, 1.1, 1, .1),
                    new OrgOption("Radius at the base (m)", 6, 30, 13, 1, .5), null },
                Count = new OrgOption("Bands of the spiral ramp", 3, 10, 6, 0, 1),
                BaseLabel = "Small rotunda, tower and the base band", SkinLabel = null,
                Material = "Pelvatra - White Composite" });
            // Count is null, so Defaults sets OCount to 0 and CountOpt always returns 0 for this
            // kind. All three labels are null, which turns off both base and skin.
            put(new OrgSpec {
                Kind = WorldOrganic.HeydarAliyev, Name = "Heydar Aliyev Center",
                Place = "Baku", Width = 205, Depth = 110, Height = 74,
                About = "One continuous surface rising from the plaza into three volumes, curling over the main entrance as a canopy.",
                Opt = new OrgOption[] { new OrgOption("Main volume height (m)", 20, 110, 74, 0, 1),
                    new OrgOption("Second volume height (m)", 10, 90, 48, 0, 1),
                    new OrgOption("Third volume height (m)", 6, 80, 36, 0, 1),
                    new OrgOption("Entrance canopy (m)", 0, 40, 18, 0, 1) },
                Count = null, BaseLabel = null, SkinLabel = null,
                Material = "Pelvatra - White Composite" });
            put(new OrgSpec {
                Kind = WorldOrganic.EdenProject, Name = "Eden Project biomes",
                Place = "Cornwall", Width = 200, Depth = 100, Height = 55,
                About = "Chains of overlapping geodesic domes (the largest reaches 55 m) framed with hexagons.",
                Opt = new OrgOption[] { new OrgOption("Largest dome height (m)", 20, 90, 55, 0, 1),
                    new OrgOption("Hexagon size (m)", 4, 25, 11, 0, 1), null, null },
                Count = new OrgOption("Domes in the main biome", 2, 6, 4, 0, 1),
                BaseLabel = "Second chain of domes", SkinLabel = "Hexagon frame",
                Material = "Pelvatra - Glass", SkinMaterial = "Pelvatra - Stainless Steel", MemberW = .4, MemberD = .6 });
            put(new OrgSpec {
                Kind = WorldOrganic.JewelChangi, Name = "Jewel Changi Airport",
                Place = "Singapore", Width = 200, Depth = 156, Height = 40,
                About = "A glass doughnut: the roof rises from the edge and dips into a central oculus.",
                Opt = new OrgOption[] { new OrgOption("Oculus diameter (m)", 4, 40, 12, 0, 1),
                    new OrgOption("Fullness of the shoulder (%)", 0, 100, 55, 0, 5), null, null },
                Count = new OrgOption("Gridshell lines each way", 12, 120, 56, 0, 2),
                BaseLabel = null, SkinLabel = "Steel gridshell",
                Material = "Pelvatra - Glass", SkinMaterial = "Pelvatra - Charcoal Metal", MemberW = .35, MemberD = .6 });
            put(new OrgSpec {
                Kind = WorldOrganic.LeezaSoho, Name = "Leeza SOHO",
                Place = "Beijing", Width = 84, Depth = 50, Height = 207,
                About = "A tower split in two halves by a 194 m atrium, which turns 45 degrees from the ground to the top.",
                Opt = new OrgOption[] { new OrgOption("Atrium width (m)", 4, 24, 10, 1, .5),
                    new OrgOption("Turn of the atrium (°)", 0, 90, 45, 0, 1),
                    new OrgOption("Roundness of the plan (%)", 0, 100, 60, 0, 5), null },
                Count = new OrgOption("Floors", 10, 60, 45, 0, 1),
                BaseLabel = "Sky bridges across the atrium", SkinLabel = "Floor bands",
                Material = "Pelvatra - Glass", SkinMaterial = "Pelvatra - White Composite", MemberW = .5, MemberD = .9 });
            put(new OrgSpec {
                Kind = WorldOrganic.WangjingSoho, Name = "Wangjing SOHO",
                Place = "Beijing", Width = 220, Depth = 90, Height = 200,
                About = "Three towers (200, 127 and 118 m) like pebbles that sharpen into fins at the top, wrapped in flowing aluminium bands.",
                Opt = new OrgOption[] { new OrgOption("Tallest tower (m)", 80, 300, 200, 0, 1),
                    new OrgOption("Sharpness of the tops (%)", 0, 100, 70, 0, 5),
                    new OrgOption("Bend of the plans (%)", 0, 100, 45, 0, 5), null },
                Count = new OrgOption("Towers", 1, 3, 3, 0, 1),
                BaseLabel = "Retail pebbles at the base", SkinLabel = "Aluminium bands",
                Material = "Pelvatra - Tinted Glass", SkinMaterial = "Pelvatra - White Composite", MemberW = .6, MemberD = 1 });
            put(new OrgSpec {
                Kind = WorldOrganic.RiversideMuseum, Name = "Riverside Museum",
                Place = "Glasgow", Width = 170, Depth = 90, Height = 22,
                About = "A shed open at both ends, its pleated zig-zag roof following a path that bends twice between the city and the river.",
                Opt = new OrgOption[] { new OrgOption("Width of the shed (m)", 24, 80, 46, 0, 1),
                    new OrgOption("Ridge height (m)", 10, 40, 22, 1, .5),
                    new OrgOption("Bend of the path (°)", 0, 60, 38, 0, 1),
                    new OrgOption("Valley height (%)", 40, 95, 70, 0, 5) },
                Count = new OrgOption("Ridges of the roof", 2, 9, 5, 0, 1),
                BaseLabel = null, SkinLabel = "Glass gables at both ends",
                Material = "Pelvatra - Galvanised Steel", SkinMaterial = "Pelvatra - Glass" });
            // The table is stored only after every entry is in, so specs never points at a partly
            // filled dictionary.
            specs = d;
        }

        /// <summary>
        /// Resets a parameter set to the spec's defaults for kind k, including size, materials and
        /// footprint, so switching kinds starts from the spec's values.
        /// </summary>
        public static void Defaults(MassFormParameters p, WorldOrganic k)
        {
            var s = Spec(k);
            p.Organic = k;
            // When the kind has no spec, only Organic changes and every other field keeps its old
            // value.
            if (s == null) return;
            // The size and height multipliers go back to 1 and detail goes to 2, which are the
            // same fallbacks Build uses for out-of-range values.
            p.OSize = 1; p.OHeight = 1; p.ODetail = 2;
            p.OBase = s.BaseLabel != null; p.OSkin = s.SkinLabel != null;
            // These four slots are read by direct index, so each spec's Opt array needs at least
            // four entries. Null entries yield 0.
            p.O1 = s.Opt[0] != null ? s.Opt[0].Def : 0;
            p.O2 = s.Opt[1] != null ? s.Opt[1].Def : 0;
            p.O3 = s.Opt[2] != null ? s.Opt[2].Def : 0;
            p.O4 = s.Opt[3] != null ? s.Opt[3].Def : 0;
            // Slots 5 to 8 go through OptAt, which returns null past the array's end, so specs
            // with a four-entry array get 0 here.
            p.O5 = OptDef(s, 4); p.O6 = OptDef(s, 5); p.O7 = OptDef(s, 6); p.O8 = OptDef(s, 7);
            // The default count is cast to int, so a fractional default would be truncated toward
            // zero.
            p.OCount = s.Count != null ? ((int)s.Count.Def) : 0;
            p.MemberWidth = s.MemberW; p.MemberDepth = s.MemberD;
            p.MassMaterial = s.Material; p.SkinMaterial = s.SkinMaterial;
            p.Width = s.Width; p.Depth = s.Depth; p.Height = s.Height;
            p.GridKind = s.Grid;
        }
        /// <summary>
        /// The default of option i, or 0 when the slot is null or the index is outside the array.
        /// </summary>
        static double OptDef(OrgSpec s, int i) { var o = OptAt(s, i); return o == null ? 0 : o.Def; }

        /// <summary>
        /// Returns null for a null spec, a null Opt array, or an index outside it. Callers treat
        /// null as an unused option.
        /// </summary>
        public static OrgOption OptAt(OrgSpec s, int i)
        {
            return s == null || s.Opt == null || i < 0 || i >= s.Opt.Length ? null : s.Opt[i];
        }

        /// <summary>
        /// Maps an option index to the matching field O1 to O8. Index 7, a negative index, or
        /// anything past 7 all fall to the default case and read O8.
        /// </summary>
        public static double OptValue(MassFormParameters p, int i)
        {
            switch (i) { case 0: return p.O1; case 1: return p.O2; case 2: return p.O3; case 3: return p.O4;
                case 4: return p.O5; case 5: return p.O6; case 6: return p.O7; default: return p.O8; }
        }
        /// <summary>
        /// Reads option i for a generator. An unused slot gives 0, and a set value is forced into
        /// the option's range.
        /// </summary>
        static double Opt(MassFormParameters p, OrgSpec s, int i)
        {
            var o = OptAt(s, i);
            if (o == null) return 0;
            double v = OptValue(p, i);
            // A NaN or infinite value is replaced by the option's default before clamping, because
            // Min and Max alone would pass NaN through unchanged.
            if (double.IsNaN(v) || double.IsInfinity(v)) v = o.Def;
            // Example: an option with Min 8 and Max 32 turns a value of 40 into 32, and a value of
            // 3 into 8.
            return Math.Max(o.Min, Math.Min(o.Max, v));
        }
        /// <summary>
        /// The count, clamped to the spec's Count range and cast to int. It is 0 when the spec has
        /// no count option.
        /// </summary>
        static int CountOpt(MassFormParameters p, OrgSpec s)
        {
            if (s.Count == null) return 0;
            return (int)Math.Max(s.Count.Min, Math.Min(s.Count.Max, p.OCount));
        }

        /// <summary>
        /// Returns an empty OrgMass for a kind with no spec. Otherwise one generator fills b.M,
        /// then rotation and thinning are applied to the whole result.
        /// </summary>
        public static OrgMass Build(MassFormParameters p)
        {
            var s = Spec(p.Organic);
            if (s == null) return new OrgMass();
            // Size and height multipliers are clamped to 0.2 to 5. A value that is not positive,
            // is infinite or is NaN (NaN fails the > 0 test) becomes 1. Example: OSize 7 gives 5,
            // and OSize 0 gives 1. Detail is clamped to 1 to 3, and 0 or below becomes 2.
            var b = new Ctx {
                P = p, S = s,
                Sz = Math.Max(.2, Math.Min(5, p.OSize > 0 && !double.IsInfinity(p.OSize) ? p.OSize : 1)),
                Hz = Math.Max(.2, Math.Min(5, p.OHeight > 0 && !double.IsInfinity(p.OHeight) ? p.OHeight : 1)),
                Det = Math.Max(1, Math.Min(3, p.ODetail <= 0 ? 2 : p.ODetail)),
                M = new OrgMass()
            };
            // Exactly one generator runs for the kind. Each one reads its options through b and
            // adds its geometry to b.M.
            switch (p.Organic) {
                case WorldOrganic.MuseumOfTheFuture: MuseumOfTheFuture(b); break;
                case WorldOrganic.LotusTemple: Lotus(b); break;
                case WorldOrganic.TheSphere: Sphere(b); break;
                case WorldOrganic.LouvreAbuDhabi: Louvre(b); break;
                case WorldOrganic.BirdsNest: BirdsNest(b); break;
                case WorldOrganic.Guggenheim: Guggenheim(b); break;
                case WorldOrganic.HeydarAliyev: Heydar(b); break;
                case WorldOrganic.EdenProject: Eden(b); break;
                case WorldOrganic.JewelChangi: Jewel(b); break;
                case WorldOrganic.LeezaSoho: Leeza(b); break;
                case WorldOrganic.WangjingSoho: Wangjing(b); break;
                case WorldOrganic.RiversideMuseum: Riverside(b); break;
                case WorldOrganic.RibbonPavilion: RibbonPavilion(b); break;
                case WorldOrganic.DuneShells: DuneShells(b); break;
                case WorldOrganic.PetalTowers: PetalTowers(b); break;
                case WorldOrganic.ExoTower: ExoTower(b); break;
                case WorldOrganic.RisingArmHall: RisingArmHall(b); break;
                case WorldOrganic.StarWingRoof: StarWingRoof(b); break;
                case WorldOrganic.LoopingRibbons: LoopingRibbons(b); break;
                case WorldOrganic.RadialPetalHall: RadialPetalHall(b); break;
                case WorldOrganic.ZigzagRibbon: ZigzagRibbon(b); break;
                case WorldOrganic.LayeredCluster: LayeredCluster(b); break;
                case WorldOrganic.OnionPavilion: OnionPavilion(b); break;
                case WorldOrganic.TrefoilShell: TrefoilShell(b); break;
                case WorldOrganic.StadiumBowl: StadiumBowl(b); break;
                case WorldOrganic.StadiumArena: StadiumArena(b); break;
                case WorldOrganic.StadiumPetals: StadiumPetals(b); break;
                case WorldOrganic.StadiumIris: StadiumIris(b); break;
                case WorldOrganic.StadiumFacets: StadiumFacets(b); break;
                case WorldOrganic.StadiumScallop: StadiumScallop(b); break;
                case WorldOrganic.StadiumWings: StadiumWings(b); break;
                case WorldOrganic.StadiumPillows: StadiumPillows(b); break;
                case WorldOrganic.StadiumRibbonLoop: StadiumRibbonLoop(b); break;
                case WorldOrganic.StadiumLotus: StadiumLotus(b); break;
                case WorldOrganic.RibbedWaveHall: RibbedWaveHall(b); break;
                case WorldOrganic.SeashellPavilion: SeashellPavilion(b); break;
                case WorldOrganic.TriWingStar: TriWingStar(b); break;
                case WorldOrganic.TwistSquare: TwistSquare(b); break;
                case WorldOrganic.LeafSplitDome: LeafSplitDome(b); break;
                case WorldOrganic.FlowerHub: FlowerHub(b); break;
                case WorldOrganic.ContourStack: ContourStack(b); break;
                case WorldOrganic.SailTowerRing: SailTowerRing(b); break;
                case WorldOrganic.FlowRibbonHall: FlowRibbonHall(b); break;
                case WorldOrganic.RibTunnel: RibTunnel(b); break;
                case WorldOrganic.OperaRidges: OperaRidges(b); break;
                case WorldOrganic.FigureEightBlock: FigureEightBlock(b); break;
                case WorldOrganic.InvertedZiggurat: InvertedZiggurat(b); break;
                case WorldOrganic.CutCourtyardBox: CutCourtyardBox(b); break;
                case WorldOrganic.TerracedCampus: TerracedCampus(b); break;
                default:
                    // Kinds not listed above are sent to the studio or house generator by kind.
                    // Any other kind leaves the mass empty, but it is still returned.
                    if (IsStudio(p.Organic)) Studio(b); else if (IsHouse(p.Organic)) Houses(b); break;
            }
            // Rotation is given in degrees and turned about the vertical axis through the origin.
            // Tiny angles are skipped to avoid needless work.
            if (Math.Abs(p.Rotation) > 1e-6) Rotate(b.M, p.Rotation * Math.PI / 180.0);
            // Thinning runs after rotation, so the kept members are already in their final
            // position.
            if (b.M.Members.Count > MaxMembers) Thin(b.M, MaxMembers);
            return b.M;
        }

        static P3 V(double x, double y, double z) { return new P3(x, y, z); }
        static double Cl(double v, double a, double b) { return v < a ? a : (v > b ? b : v); }
        /// <summary>
        /// Square root that returns 0 for negative input and also for NaN, since !(v &gt; 0) is
        /// true for both.
        /// </summary>
        static double Sq(double v) { return !(v > 0) ? 0 : Math.Sqrt(v); }
        /// <summary>
        /// Power that keeps the sign of v. SuperRing needs this so points in every quadrant keep
        /// their direction. Example: SPow(-0.5, 2) is -0.25.
        /// </summary>
        static double SPow(double v, double e) { return Math.Sign(v) * Math.Pow(Math.Abs(v), e); }
        /// <summary>
        /// Smoothstep on t clamped to 0..1, with zero slope at both ends. Example: t = 0.25 gives
        /// 0.0625 × 2.5 = 0.15625, and t = 0.5 gives 0.5.
        /// </summary>
        static double Smooth01(double t) { t = Cl(t, 0, 1); return t * t * (3 - 2 * t); }

        // ---------- section builders ----------
        static OrgSection Ring(List<P3> pts)
        {
            // A single closed curve through all the points, marked as a closed section.
            var s = new OrgSection { Closed = true };
            s.Curves.Add(new OrgCurve(pts, true));
            return s;
        }
        /// <summary>
        /// Each edge becomes its own open two-point curve, and the last edge wraps back to the
        /// first point. An empty list gives a section with no curves.
        /// </summary>
        static OrgSection Poly(List<P3> pts)
        {
            var s = new OrgSection();
            for (int i = 0; i < pts.Count; i++)
                s.Curves.Add(new OrgCurve(new List<P3> { pts[i], pts[(i + 1) % pts.Count] }, false));
            return s;
        }
        // An annulus: the outer ring, the reversed inner ring and two straight joins.
        static OrgSection Band(List<P3> outer, List<P3> inner)
        {
            // The inner ring is copied before it is reversed, so the caller's list stays as it
            // was. Both lists must be non-empty.
            var s = new OrgSection();
            var rev = new List<P3>(inner); rev.Reverse();
            s.Curves.Add(new OrgCurve(outer, true));
            // The joins run from the outer ring's last point to the inner ring's last point, where
            // the reversed inner ring starts, and from the inner ring's first point back to the
            // outer ring's first point. Together they close the outline.
            s.Curves.Add(new OrgCurve(new List<P3> { outer[outer.Count - 1], inner[inner.Count - 1] }, false));
            s.Curves.Add(new OrgCurve(rev, true));
            s.Curves.Add(new OrgCurve(new List<P3> { inner[0], outer[0] }, false));
            return s;
        }
        // A section made of separate runs, each given as (points, closed).
        static OrgSection Runs(params object[] runs)
        {
            // Arguments are read in pairs. A trailing unpaired item is ignored, and a pair of the
            // wrong types throws on the cast.
            var s = new OrgSection();
            for (int i = 0; i + 1 < runs.Length; i += 2)
                s.Curves.Add(new OrgCurve((List<P3>)runs[i], (bool)runs[i + 1]));
            return s;
        }
        /// <summary>
        /// n points of a superellipse with half-axes a and b, evenly spaced in angle, rotated by
        /// rot radians about (cx, cy) at height z. No closing point is repeated.
        /// </summary>
        static List<P3> SuperRing(double cx, double cy, double z, double a, double b, double e, int n, double rot = 0)
        {
            var p = new List<P3>(n);
            double cs = Math.Cos(rot), sn = Math.Sin(rot);
            for (int i = 0; i < n; i++) {
                double t = 2 * Math.PI * i / n;
                // The exponent 2/e shapes the curve. e = 2 gives a plain ellipse, larger e squares
                // it toward a rectangle, and e below 2 pinches it toward a star.
                double lx = SPow(Math.Cos(t), 2.0 / e) * a, ly = SPow(Math.Sin(t), 2.0 / e) * b;
                p.Add(V(cx + lx * cs - ly * sn, cy + lx * sn + ly * cs, z));
            }
            return p;
        }
        static List<P3> Circle(double cx, double cy, double z, double r, int n)
        { return SuperRing(cx, cy, z, r, r, 2.0, n, 0); }

        /// <summary>
        /// An extrusion of a plan between two heights, with bottom and top given as edge-by-edge
        /// sections.
        /// </summary>
        static OrgLoft Prism(List<Pt2> plan, double z0, double z1, int mat, int stage)
        {
            var a = new List<P3>(); var b = new List<P3>();
            // Clockwise plans are reversed in a copy, so both sections run counterclockwise and
            // the caller's list is not changed.
            if (Area(plan) < 0) { plan = new List<Pt2>(plan); plan.Reverse(); }
            foreach (var q in plan) { a.Add(V(q.X, q.Y, z0)); b.Add(V(q.X, q.Y, z1)); }
            var l = new OrgLoft { Mat = mat, Stage = stage };
            l.Secs.Add(Poly(a)); l.Secs.Add(Poly(b));
            return l;
        }
        /// <summary>
        /// Corners of a w by d rectangle rotated by rot radians about (cx, cy). Example: w 4, d 2,
        /// rot 0 at the origin gives (-2,-1), (2,-1), (2,1), (-2,1), which is counterclockwise.
        /// </summary>
        static List<Pt2> Rect(double cx, double cy, double w, double d, double rot)
        {
            double cs = Math.Cos(rot), sn = Math.Sin(rot);
            var o = new List<Pt2>();
            foreach (var s in new[] { new[] { -.5, -.5 }, new[] { .5, -.5 }, new[] { .5, .5 }, new[] { -.5, .5 } }) {
                double x = s[0] * w, y = s[1] * d;
                o.Add(new Pt2(cx + x * cs - y * sn, cy + x * sn + y * cs));
            }
            return o;
        }
        /// <summary>
        /// Signed shoelace area, positive for counterclockwise order. Example: the unit square
        /// (0,0), (1,0), (1,1), (0,1) sums to 2 and returns 1.
        /// </summary>
        static double Area(List<Pt2> l)
        {
            double a = 0;
            for (int i = 0; i < l.Count; i++) {
                var p = l[i]; var q = l[(i + 1) % l.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }

        // A loft through a list of closed rings.
        static OrgLoft RingLoft(List<List<P3>> rings, int mat, int stage)
        {
            // Each ring becomes one closed section, in list order, so the rings must be given from
            // one end of the loft to the other.
            var l = new OrgLoft { Mat = mat, Stage = stage };
            foreach (var r in rings) l.Secs.Add(Ring(r));
            return l;
        }

        // ---------- solids ----------
        // Revolve an arc about a vertical axis through (cx, cy).
        static OrgRevolve SphereCap(double cx, double cy, double r, double zc, int n, int mat, int stage)
        {
            // Stop the upper arc where it meets the world-ground plane, so the
            // lower part of a sphere buried in the ground is not drawn.
            double startAng = Math.Asin(Cl(Math.Max(-r * 0.98, -zc) / r, -1, 1));
            // Example for the start angle above: zc = 0 gives 0, a hemisphere from the equator up.
            // zc = -r/2 gives asin(0.5), which is 30 degrees, so the arc starts at z = 0. A high
            // centre stops at -0.98r, just short of the bottom pole.
            double endAng = Math.PI / 2;
            var arc = new List<P3>();
            int seg = n;
            // n is the segment count, so the arc has n + 1 points, from the start angle up to the
            // pole.
            for (int i = 0; i <= seg; i++) {
                double ang = startAng + (endAng - startAng) * i / seg;
                arc.Add(V(Math.Cos(ang) * r, 0, zc + Math.Sin(ang) * r));
            }
            // Close the arc at the pole.
            arc[seg] = V(0, 0, zc + r);
            // The profile is the arc, then a line down the axis from the pole to the arc's start
            // height, then a line back out to the arc's first point. This closes it in the local
            // x-z plane for revolving about (Cx, Cy).
            double top = zc + r;
            double ax = arc[0].X, az = arc[0].Z;
            var prof = new OrgRevolve { Cx = cx, Cy = cy, Mat = mat, Stage = stage };
            prof.Profile.Add(new OrgCurve(arc, true));
            prof.Profile.Add(new OrgCurve(new List<P3> { V(0, 0, top), V(0, 0, az) }, false));
            prof.Profile.Add(new OrgCurve(new List<P3> { V(0, 0, az), V(ax, 0, az) }, false));
            return prof;
        }

        // ---------- members ----------
        // One member with its up direction; very short ones are skipped.
        static void Seg(OrgMass m, P3 a, P3 b, P3 up)
        {
            // Written as !(> 0.05) so that a NaN length is skipped as well as a short one.
            if (!((b - a).Len > 0.05)) return;
            m.Members.Add(new Seg3(a, b, up.Unit));
        }
        static void Polyline(OrgMass m, List<P3> pts, P3 centre)
        {
            // Open polyline with no closing segment. Each member's up direction points from centre
            // to that segment's midpoint.
            for (int i = 0; i + 1 < pts.Count; i++) {
                var mid = (pts[i] + pts[i + 1]) * .5;
                Seg(m, pts[i], pts[i + 1], mid - centre);
            }
        }

        // ---------- global rotation ----------
        static void Rotate(OrgMass m, double a)
        {
            // Turns everything about the z axis through the origin. Loft points change in place,
            // while members are rebuilt from rotated endpoints and up vectors.
            double cs = Math.Cos(a), sn = Math.Sin(a);
            Func<P3, P3> rot = q => V(q.X * cs - q.Y * sn, q.X * sn + q.Y * cs, q.Z);
            foreach (var l in m.Lofts)
                foreach (var s in l.Secs)
                    foreach (var c in s.Curves)
                        for (int i = 0; i < c.Pts.Count; i++) c.Pts[i] = rot(c.Pts[i]);
            // Only the axis position of each revolve moves. The profile is left as it is.
            foreach (var r in m.Revolves) {
                var c = rot(V(r.Cx, r.Cy, 0)); r.Cx = c.X; r.Cy = c.Y;
            }
            for (int i = 0; i < m.Members.Count; i++) {
                var mm = m.Members[i];
                m.Members[i] = new Seg3(rot(mm.A), rot(mm.B), rot(mm.Up));
            }
        }

        // Keep an even sample of the members when there are too many.
        static void Thin(OrgMass m, int max)
        {
            // Picks members at an even fractional step through the list, keeping their original
            // order.
            var kept = new System.Collections.Generic.List<Seg3>(max);
            double step = (double)m.Members.Count / max;
            // Example: 2500 members with max 1000 gives a step of 2.5 and indices 0, 2, 5, 7, 10
            // and so on. The kept.Count check caps the result at max.
            for (double i = 0; i < m.Members.Count && kept.Count < max; i += step)
                kept.Add(m.Members[(int)i]);
            m.Members = kept;
            // The thinning message is appended to any note already on the mass, not written over
            // it.
            m.Note = (m.Note == null ? "" : m.Note + " ") + "The facade structure was thinned to " + max + " members so Revit stays fast.";
        }
    }
}
