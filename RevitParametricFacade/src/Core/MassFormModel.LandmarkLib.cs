/*
 * Fills the mass-form catalogue with free-form landmark entries by walking every kind in
 * WorldMassModel.Kinds and registering each entry through E with a folder, a label and a lambda
 * that configures a MassFormParameters. For a regular kind, the code adds four scaled size
 * variants and then a run of parameter studies that push one or two option slots above or below
 * their defaults. Flow and tunnel kinds instead get fixed example tables. Every lambda calls
 * WorldMassModel.Defaults before its overrides, so later assignments win. BoxOk tests whether
 * parameters stay within the box engine's limits, and BoxBasics and BoxSkin set box massing and
 * skin choices from a Random.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace RevitParametricFacade.Core;

    public static partial class MassFormModel
    {
        /// <summary>
        /// Landmark study: size variants and parameter studies for every free-form kind, with flow and tunnel kinds handed to their own example sets.
        /// </summary>
        static void LandmarkLib()
        {
            // names, scales and heights are parallel arrays indexed by variant: variant 0 is the
            // unscaled base with an empty suffix, and "taller" shrinks the plan to 0.85 while
            // raising height to 1.25.
            string[] names = { "", " · taller", " · broader", " · compact" };
            double[] scales = { 1.0, 0.85, 1.25, 0.75 }, heights = { 1.0, 1.25, 0.9, 0.8 };
            foreach (var kind in WorldMassModel.Kinds)
            {
                var sp = WorldMassModel.Spec(kind);
                // Kinds with no spec, house kinds and retired kinds produce no entries at all.
                if (sp == null || WorldMassModel.IsHouse(kind) || Retired.Contains(kind)) continue;
                if (WorldMassModel.IsFlow(kind)) { FlowExamples(kind, sp); continue; }
                if (WorldMassModel.IsTunnel(kind)) { TunnelExamples(kind, sp); continue; }
                // The first matching category test picks the folder; a kind that matches none
                // lands in "World icons (inspired)".
                string f = OrganicPrefix + (WorldMassModel.IsStadium(kind) ? "Stadiums and arenas" : WorldMassModel.IsIcon(kind) ? "Landmark free-forms" : WorldMassModel.IsStudio(kind) ? "Form studio: shells, petals, waves, dunes" : WorldMassModel.IsReference(kind) ? "Reference forms: halls, roofs, ribbons" : "World icons (inspired)");
                string nm = FormName(kind, sp);
                for (int v = 0; v < names.Length; v++)
                {
                    // The lambda captures vv, not the shared loop variable v, so it reads this
                    // iteration's index even if it runs after the loop has finished.
                    int vv = v;
                    // A variant is filed under towers when its scaled height exceeds 1.8 times its
                    // scaled larger plan side; with spec 40×30×60, the taller variant gives 75 >
                    // 1.8·40·0.85 = 61.2 (tower), while the base gives 60 < 72 (regular folder).
                    E(WorldMassModel.IsHouse(kind) ? BoxesPrefix + WorldMassModel.HouseCategory(kind)
                         : WorldMassModel.IsIcon(kind) && WorldMassModel.IconFamily(kind) == 2 ? BoxesPrefix + "Landmark blocks"
                         : sp.Height * heights[vv] > 1.8 * Math.Max(sp.Width, sp.Depth) * scales[vv] ? "Towers — Organic · Landmark towers" : f, nm + names[v], p =>
                    {
                        WorldMassModel.Defaults(p, kind);
                        p.OSize = scales[vv]; p.OHeight = heights[vv];
                        p.Width = sp.Width * p.OSize; p.Depth = sp.Depth * p.OSize; p.Height = sp.Height * p.OHeight;
                        // Variant seeds step by 11, giving 7, 18, 29 and 40.
                        p.Seed = 7 + vv * 11;
                    });
                }
                // The number of studies depends on category: 40 for studio forms, 8 for icons and
                // 20 otherwise.
                int studyN = WorldMassModel.IsStudio(kind) ? 40 : WorldMassModel.IsHouse(kind) ? 6 : WorldMassModel.IsIcon(kind) ? 8 : 20;
                // Uses the same folder rule as the size variants, but tested on the unscaled spec
                // dimensions because studies keep them.
                string studyFolder = WorldMassModel.IsHouse(kind) ? BoxesPrefix + WorldMassModel.HouseCategory(kind)
                     : WorldMassModel.IsIcon(kind) && WorldMassModel.IconFamily(kind) == 2 ? BoxesPrefix + "Landmark blocks"
                     : sp.Height > 1.8 * Math.Max(sp.Width, sp.Depth) ? "Towers — Organic · Landmark towers" : f;
                var use = new List<int>();
                // Collects the option slots 0–7 that the spec actually defines; a spec with none
                // gets only the size variants.
                for (int u = 0; u < 8; u++) if (WorldMassModel.OptAt(sp, u) != null) use.Add(u);
                if (use.Count == 0) continue;
                var madeNames = new HashSet<string>();
                for (int i = 0; i < studyN; i++)
                {
                    // The seed depends only on the kind and the study index, so each study draws
                    // its own repeatable sequence.
                    var rnd = new Random(kind.GetHashCode() * 31 + i * 7919 + 101);
                    // ia cycles through the usable slots, and ib is offset from it; with three
                    // slots, i=0 pairs use[0] with use[1] and i=2 pairs use[2] with use[0].
                    int ia = use[i % use.Count], ib = use[(i / use.Count + i + 1) % use.Count];
                    // On a collision, the code falls back to the slot two ahead; with a single
                    // usable slot, ib still equals ia, and the study then varies only one option.
                    if (ib == ia) ib = use[(i + 2) % use.Count];
                    // ua flips every two studies and ub every four, so i=0–7 run up/up, up/up,
                    // down/up, down/up, up/down, up/down, down/down, down/down.
                    bool ua = i / 2 % 2 == 0, ub = i / 4 % 2 == 0;
                    var oa = WorldMassModel.OptAt(sp, ia); var ob = WorldMassModel.OptAt(sp, ib);
                    double va = Study(oa, ua, rnd);
                    // With only one slot, the second value is just that slot's default and never
                    // gets applied.
                    double vb = ib != ia ? Study(ob, ub, rnd) : ob.Def;
                    // Every third study (i%3==2) also shifts the count by at least 1, or by 20% of
                    // its range, clamped to Min..Max; with Min 2, Max 12 and Def 6, the step is 2,
                    // so i=2 gives 8 and i=5 gives 4.
                    int cnt = sp.Count != null && i % 3 == 2
                        ? (int)Math.Max(sp.Count.Min, Math.Min(sp.Count.Max, sp.Count.Def + (i % 2 == 0 ? 1 : -1) * Math.Max(1, Math.Round((sp.Count.Max - sp.Count.Min) * 0.2)))) : -1;
                    // The label lists each varied option with an up or down arrow, plus the count
                    // when it is shifted, so label text identifies the study.
                    var label = nm + " · " + Short(oa.Label) + (ua ? " ↑" : " ↓")
                        + (ib != ia ? " · " + Short(ob.Label) + (ub ? " ↑" : " ↓") : "")
                        + (cnt >= 0 ? " · " + cnt + " " + Short(sp.Count.Label).ToLowerInvariant() : "");
                    // Studies whose label repeats an earlier one are skipped, so a kind can end up
                    // with fewer than studyN entries.
                    if (!madeNames.Add(label)) continue;
                    int so1 = ia, so2 = ib; double sv1 = va, sv2 = vb; int scnt = cnt; int sst = i;
                    E(studyFolder, label, p =>
                    {
                        WorldMassModel.Defaults(p, kind);
                        // Studies keep the spec's own dimensions and change only the chosen
                        // options and count.
                        p.Width = sp.Width; p.Depth = sp.Depth; p.Height = sp.Height;
                        SetOpt(p, so1, sv1);
                        if (so2 != so1) SetOpt(p, so2, sv2);
                        if (scnt >= 0) p.OCount = scnt;
                        // Study seeds step by 13 from 7, so they differ from the size-variant
                        // seeds.
                        p.Seed = 7 + sst * 13;
                    });
                }
            }
        }

        /// <summary>
        /// Curated rib-tunnel examples, written into the landmark free-form folder.
        /// </summary>
        static void TunnelExamples(WorldOrganic kind, OrgSpec sp)
        {
            string f = OrganicPrefix + "Landmark free-forms";
            // Each row holds a name, option values O1–O8 and a count; width and depth come from O1
            // and O2, and height is O3 plus the count.
            var examples = new[]
            {
                new object[] { "Flowing rib tunnel", 120.0, 24.0, 16.0, 1.6, 0.0, 0.0, 25.0, 100.0, 0 },
                new object[] { "Rib tunnel · turning right", 140.0, 24.0, 16.0, 1.6, 90.0, 0.0, 20.0, 100.0, 0 },
                new object[] { "Rib tunnel · turning left", 140.0, 24.0, 16.0, 1.6, -90.0, 0.0, 20.0, 100.0, 0 },
                new object[] { "Rib tunnel · S-curve", 180.0, 22.0, BkHalfW, 1.5, 0.0, 70.0, 25.0, 100.0, 0 },
                new object[] { "Rib tunnel · rising horseshoe", 200.0, 26.0, BkHalfW, 1.6, 180.0, 0.0, 15.0, 90.0, 12 },
                new object[] { "Rib tunnel · flaring to the far end", 130.0, 16.0, 12.0, 1.4, 30.0, 0.0, 30.0, 220.0, 8 },
                new object[] { "Rib tunnel · narrowing tail", 150.0, 30.0, 18.0, 1.8, -40.0, 20.0, 20.0, 40.0, 0 },
                new object[] { "Rib tunnel · long waved gallery", 260.0, 20.0, 12.0, 1.4, 20.0, -45.0, BkWing, 100.0, 0 },
                new object[] { "Rib tunnel · great hall", 160.0, BkWing, 34.0, 2.6, 0.0, 0.0, 15.0, 100.0, 0 },
                new object[] { "Rib tunnel · spiral ramp", 240.0, 18.0, 10.0, 1.4, 270.0, 0.0, 0.0, 100.0, 40 },
            };
            foreach (var e in examples)
                E(f, (string)e[0], p =>
                {
                    WorldMassModel.Defaults(p, kind);
                    p.O1 = (double)e[1]; p.O2 = (double)e[2]; p.O3 = (double)e[3]; p.O4 = (double)e[4];
                    p.O5 = (double)e[5]; p.O6 = (double)e[6]; p.O7 = (double)e[7]; p.O8 = (double)e[8]; p.OCount = (int)e[9];
                    // Height adds the count to O3, so the spiral ramp is 10 + 40 = 50 tall.
                    p.Width = (double)e[1]; p.Depth = (double)e[2]; p.Height = (double)e[3] + (int)e[9];
                });
        }

        static void FlowExamples(WorldOrganic kind, OrgSpec sp)
        {
            string f = OrganicPrefix + "Landmark free-forms";
            // Each row holds a name, O1–O8, a count and a seed; width, depth and height mirror
            // O1–O3.
            var examples = new[]
            {
                new object[] { "Streamlined ribbon hall", 140.0, 42.0, 24.0, 10.0, 18.0, 40.0, 2.6, 40.0, 85, 7 },
                new object[] { "Free · Serpent gallery", 220.0, 38.0, 20.0, 85.0, 30.0, 30.0, 2.8, 42.0, 80, 3 },
                new object[] { "Free · Crescent wave terminal", 200.0, 56.0, 32.0, 70.0, 10.0, BkWing, 3.2, 38.0, 90, 12 },
                new object[] { "Free · Breaking-wave museum", 130.0, 46.0, 30.0, 55.0, 20.0, 90.0, 3.0, 32.0, 93, 21 },
                new object[] { "Free · River-meander cultural centre", 190.0, 40.0, 18.0, 100.0, 40.0, 25.0, 2.8, 44.0, 74, 5 },
                new object[] { "Free · Pebble-and-pinch library", 120.0, 54.0, BkHalfW, 80.0, 12.0, 20.0, 2.4, 48.0, 64, 17 },
                new object[] { "Free · Comet-tail headquarters", 160.0, 42.0, 40.0, BkWing, 15.0, 70.0, 3.4, 46.0, 95, 9 },
                new object[] { "Free · Eel ribbon promenade", 260.0, 30.0, 15.0, 95.0, 35.0, 20.0, 2.6, 40.0, 60, 28 },
                new object[] { "Free · Manta research centre", 140.0, 74.0, 20.0, 65.0, 5.0, 45.0, 3.0, 36.0, 58, 33 },
                new object[] { "Free · Tidal concert hall", 180.0, BkWing, 30.0, 75.0, 25.0, 65.0, 3.6, 34.0, 88, 41 },
                new object[] { "Free · Dune-crest pavilion", 150.0, 50.0, 22.0, 90.0, 20.0, 55.0, 2.8, 40.0, 70, 52 },
            };
            foreach (var e in examples)
                E(f, (string)e[0], p =>
                {
                    WorldMassModel.Defaults(p, kind);
                    p.O1 = (double)e[1]; p.O2 = (double)e[2]; p.O3 = (double)e[3]; p.O4 = (double)e[4];
                    p.O5 = (double)e[5]; p.O6 = (double)e[6]; p.O7 = (double)e[7]; p.O8 = (double)e[8]; p.OCount = (int)e[9];
                    p.Width = (double)e[1]; p.Depth = (double)e[2]; p.Height = (double)e[3]; p.Seed = (int)e[10];
                });
        }

        /// <summary>
        /// Moves an option 18–30% of its range away from its default, clamps it to Min..Max, snaps
        /// it to the increment and rounds it to Dec places; with range 0–100, default 50 and a draw
        /// of 0.5, the span is 24, the up value is 74, and an Inc of 5 gives 75.
        /// </summary>
        static double Study(OrgOption o, bool up, Random r)
        {
            double span = (o.Max - o.Min) * (0.18 + 0.12 * r.NextDouble());
            double v = up ? o.Def + span : o.Def - span;
            v = Math.Max(o.Min, Math.Min(o.Max, v));
            if (o.Inc > 0) v = Math.Round(v / o.Inc) * o.Inc;
            return Math.Round(v, Math.Max(0, o.Dec));
        }

        /// <summary>
        /// Slot indices 0–6 map to O1–O7, and any other index, including 7, writes O8.
        /// </summary>
        static void SetOpt(MassFormParameters p, int i, double v)
        {
            switch (i) { case 0: p.O1 = v; break; case 1: p.O2 = v; break; case 2: p.O3 = v; break; case 3: p.O4 = v; break; case 4: p.O5 = v; break; case 5: p.O6 = v; break; case 6: p.O7 = v; break; default: p.O8 = v; break; }
        }

        /// <summary>
        /// Trims an option label to its leading phrase by cutting at the first " (" or " / " found
        /// after position 0, then caps it at 26 characters; null or empty input yields "".
        /// </summary>
        static string Short(string label)
        {
            if (string.IsNullOrEmpty(label)) return "";
            int c = label.IndexOf(" (");
            if (c > 0) label = label.Substring(0, c);
            c = label.IndexOf(" / ");
            if (c > 0) label = label.Substring(0, c);
            return label.Length <= 26 ? label : label.Substring(0, 26).TrimEnd();
        }

        /// <summary>
        /// The listed kinds get fixed descriptive names; any other kind uses its spec name, or its
        /// enum name when the spec name is empty.
        /// </summary>
        static string FormName(WorldOrganic kind, OrgSpec sp)
        {
            return kind switch
            {
                WorldOrganic.LotusTemple => "Lotus petal hall",
                WorldOrganic.TheSphere => "Sphere venue",
                WorldOrganic.LouvreAbuDhabi => "Lattice dome over a village",
                WorldOrganic.BirdsNest => "Woven lattice stadium",
                WorldOrganic.Guggenheim => "Spiral ramp museum",
                WorldOrganic.EdenProject => "Linked geodesic biomes",
                WorldOrganic.JewelChangi => "Glass torus with a rain vortex",
                WorldOrganic.RibbonPavilion => "Ribbon pavilion",
                WorldOrganic.LeezaSoho => "Twisting atrium tower",
                WorldOrganic.WangjingSoho => "Three flowing peaks",
                WorldOrganic.RiversideMuseum => "Zigzag shed museum",
                WorldOrganic.DuneShells => "Dune shells",
                WorldOrganic.PetalTowers => "Petal towers",
                WorldOrganic.ExoTower => "Exoskeleton tower",
                WorldOrganic.StadiumBowl => "Stadium bowl",
                WorldOrganic.StadiumArena => "Arena",
                _ => string.IsNullOrEmpty(sp.Name) ? kind.ToString() : sp.Name,
            };
        }

        /// <summary>
        /// Whether the parameters describe a plain box the box engine draws faithfully: rectangular body, holed podium, lantern or none.
        /// </summary>
        static bool BoxOk(MassFormParameters p)
        {
            // Any sculpt or organic kind rules out the box engine immediately.
            if (p.Sculpt != SculptKind.None || p.Organic != WorldOrganic.None) return false;
            if (p.Base != MassBase.Rectangle && p.Base != MassBase.Notched && p.Base != MassBase.LShape && p.Base != MassBase.UShape && p.Base != MassBase.Cross) return false;
            // Rounded corners, twist, lean or ripple all move the form off plain boxes; the small
            // tolerances absorb floating-point residue.
            if (p.Roundness > 0.001 || Math.Abs(p.Twist) > 0.01 || Math.Abs(p.LeanX) > 0.01 || Math.Abs(p.LeanY) > 0.01 || p.Ripple > 0) return false;
            // A profile is accepted only when it is none, or a taper built from blocks.
            if (p.Profile != MassProfile.None && !(p.Profile == MassProfile.Taper && p.Blocks > 0)) return false;
            if (p.Rotation % 90 != 0) return false; // every box can exist at the four square orientations; anything else needs the free-form builder
            // Height is floored at 1 so the ratio tests below never divide by a near-zero value.
            double small = Math.Min(p.Width, p.Depth), big = Math.Max(1, p.Height);
            if (small < 6 || big < 3) return false;
            // Height over the smaller plan side must stay within 0.1–12; a 10×20×150 mass gives 15
            // and is rejected.
            if (big / small > 12 || big / small < 0.1) return false;
            // The plan itself may be at most 8 times longer than it is wide.
            if (Math.Max(p.Width, p.Depth) / Math.Max(1, small) > 8) return false; // the engine's own overhang cap
            if (p.Podium != MassPodium.None && p.Podium != MassPodium.Rectangle && p.Podium != MassPodium.SameShape && p.Podium != MassPodium.LShape && p.Podium != MassPodium.UShape && p.Podium != MassPodium.TShape && p.Podium != MassPodium.Courtyard && p.Podium != MassPodium.Cross) return false;
            if (p.Crown != MassCrown.None && p.Crown != MassCrown.Lantern) return false;
            // Tops scaled below 30% of the base are rejected.
            if (p.TopScale < 0.3) return false;
            return true;
        }

        // --- Category studies ---------------------------------------------------------------------------

        static void BoxBasics(MassFormParameters p, Random r)
        {
            // Resets the base to a plain unrotated rectangle before a material is drawn, so
            // earlier shape settings do not carry over.
            p.Base = MassBase.Rectangle; p.Roundness = 0; p.Rotation = 0;
            p.MassMaterial = Pick(r, "Pelvatra - Glass", "Pelvatra - Glass", "Pelvatra - White Composite", "Pelvatra - Fair-faced Concrete", "Pelvatra - Charcoal Metal", "Pelvatra - Limestone");
        }

        static void BoxSkin(MassFormParameters p, int i, Random r)
        {
            // The skin choice cycles on i%5, so consecutive studies alternate between curtain
            // wall, vertical fins, horizontal bands and mullion grids.
            switch (i % 5)
            {
                case 0: CurtainOn(p, r); break;
                case 1: p.Skin = MassSkin.VerticalFins; p.Divisions = (int)V(r, 40, 90); p.MemberWidth = V(r, 0.15, 0.3); p.MemberDepth = V(r, 0.4, 0.8); p.SkinMaterial = Pick(r, "Pelvatra - Warm Timber", "Pelvatra - Champagne Aluminium", "Pelvatra - White Composite"); break;
                case 4: p.Skin = MassSkin.Mullions; p.Pattern = "Grid"; p.Divisions = (int)V(r, 16, 40); p.Bands = 0; p.MemberWidth = V(r, 0.25, 0.45); p.MemberDepth = V(r, 0.3, 0.6); p.SkinMaterial = Pick(r, "Pelvatra - Charcoal Metal", "Pelvatra - White Composite", "Pelvatra - Stainless Steel"); break;
                // Horizontal bands use a fixed member width of 0.3 and a fixed white composite
                // material; only their depth is drawn from the Random.
                case 3: p.Skin = MassSkin.HorizontalBands; p.Bands = 0; p.MemberWidth = 0.3; p.MemberDepth = V(r, 0.5, 1.2); p.SkinMaterial = "Pelvatra - White Composite"; break;
            }
        }
    }
