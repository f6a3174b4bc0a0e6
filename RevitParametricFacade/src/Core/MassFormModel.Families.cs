/*
 * Builds the preset catalogue of organic and box mass forms, and computes facade skin geometry for
 * forms made of stacked blocks. OrganicFamily and BoxFamily each loop over an index. For every
 * index they seed a Random from the category name length and the index, fill shared defaults, and
 * let a per-family lambda shape the parameters. They then make a unique label and hand the
 * parameters to E only when SaneOrganic or SaneBox accepts them. BlockSkin maps a UV line pattern
 * onto each block's side faces as offset segments. BlockSkinSlabs extrudes fin and band outlines
 * with Clipper for upright blocks and takes BlockSkin segments as bars for leaning ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using UV = RevitParametricFacade.Core.Mullions.UV;

namespace RevitParametricFacade.Core
{
    /// <summary>Preset organic and box families, and the facade skin laid over block masses.</summary>
    public static partial class MassFormModel
    {
        /// Rejects organic templates with implausible proportions.
        static bool SaneOrganic(MassFormParameters p)
        {
            // r is the smaller plan dimension and h the height, floored at 1. For example, Width
            // 40, Depth 30 and Height 200 give r = 30 and h/r of about 6.7, which passes.
            double r = Math.Min(p.Width, p.Depth), h = Math.Max(1.0, p.Height);
            if (r <= 2 || h <= 6) return false;
            // With r = 30, any height above 480 or below 21 is rejected.
            if (h / r > 16 || h / r < 0.7) return false;                 // comfortable, not spike-like
            // The plan aspect ratio is capped. A 200 by 30 footprint gives 6.67, which is over 6.5
            // and so is rejected.
            if (Math.Max(p.Width, p.Depth) / Math.Max(1.0, r) > 6.5) return false;   // not a blade
            // The lean is measured as a plan-distance vector. At h = 200 the top may sit at most
            // 76 off the base.
            if (Math.Sqrt(p.LeanX * p.LeanX + p.LeanY * p.LeanY) > h * 0.38) return false;  // too far off plumb
            return true;
        }
        /// Box family: stacked, stepped boxes must not be spikes.
        static bool SaneBox(MassFormParameters p)
        {
            // The box family accepts only unsculpted forms, so a family lambda that sets Sculpt
            // produces no presets.
            if (p.Sculpt != SculptKind.None) return false;
            double r = Math.Min(p.Width, p.Depth), h = Math.Max(1.0, p.Height);
            if (r <= 4 || h <= 10) return false;
            if (h / r > 14 || h / r < 0.7) return false;
            if (Math.Max(p.Width, p.Depth) / Math.Max(1.0, r) > 6) return false;
            // The check uses the absolute value, so a twist beyond 280 in either direction is
            // rejected.
            if (Math.Abs(p.Twist) > 280) return false;   // not a corkscrew
            return true;
        }

        /// <summary>
        /// The make callback receives the prepared parameters, the preset index and the same
        /// Random, so it continues that random stream.
        /// </summary>
        static void OrganicFamily(string cat, string[] words, Action<MassFormParameters, int, Random> make, int count = 50)
        {
            var seen = new HashSet<string>();
            for (int i = 0; i < count; i++)
            {
                // The seed depends only on the category name length and the index, so the
                // catalogue is identical on every run. The constant 29 keeps these streams
                // distinct from BoxFamily's, which uses 43.
                var rnd = new Random(cat.Length * 7919 + i * 104729 + 29);
                // Seed runs 5, 16, 27 and so on, one value per index.
                var p = new MassFormParameters { Seed = 5 + i * 11 };
                p.FloorHeight = Math.Round(V(rnd, 3.4, 4.4), 1);
                p.MassFloors = true;
                p.MassMaterial = Pick(rnd, Glassy);
                p.SkinMaterial = Pick(rnd, SkinMats);
                // Podium and crown are cleared before make runs, so a preset has them only when
                // its lambda sets them, as the fluid family does for i % 3 == 1.
                p.Podium = MassPodium.None; p.Crown = MassCrown.None;   // let the templates speak for themselves
                make(p, i, rnd);
                // Names cycle through the word list. With 50 presets and 10 words, each name is
                // used five times.
                string nm = words[i % words.Length];
                string label = nm + " · " + Math.Round(p.Height).ToString("0") + " m";
                // On a label collision, a counter starting at 2 is inserted after the name. For
                // example, a second "Flowing tower · 200 m" becomes "Flowing tower 2 · 200 m".
                int k = 2; while (seen.Contains(label)) { label = nm + " " + k + " · " + Math.Round(p.Height).ToString("0") + " m"; k++; }
                // The label is recorded before the sanity check, so rejected presets still reserve
                // their labels.
                seen.Add(label);
                // Only parameter sets that pass SaneOrganic reach E. The lambda copies the
                // captured q into whatever target E supplies.
                if (SaneOrganic(p)) { var q = p; E(cat, label, x => Copy(q, x)); }
            }
        }

        /// <summary>
        /// Box presets follow the same flow as OrganicFamily but use their own seed offsets, a
        /// floor height capped at 4.2 and an automatic podium.
        /// </summary>
        static void BoxFamily(string cat, string[] words, Action<MassFormParameters, int, Random> make, int count = 50)
        {
            var seen = new HashSet<string>();
            for (int i = 0; i < count; i++)
            {
                var rnd = new Random(cat.Length * 7919 + i * 104729 + 43);
                var p = new MassFormParameters { Seed = 3 + i * 7 };
                p.FloorHeight = Math.Round(V(rnd, 3.4, 4.2), 1);
                p.MassFloors = true;
                p.MassMaterial = Pick(rnd, Glassy);
                p.SkinMaterial = Pick(rnd, SkinMats);
                p.Podium = MassPodium.None; p.Crown = MassCrown.None;
                make(p, i, rnd);
                // Odd indices whose lambda left Podium unset get a random podium.
                if (p.Podium == MassPodium.None && i % 2 == 1)   // occasional podium skirt
                { p.Podium = Pick(rnd, new[] { MassPodium.Rectangle, MassPodium.Rounded, MassPodium.SameShape });
                  // The podium height is a whole number of floors. For example, V rounding to 4
                  // with FloorHeight 3.8 gives 15.2.
                  p.PodiumHeight = Math.Round(V(rnd, 3, 6)) * p.FloorHeight; p.PodiumScale = V(rnd, 1.4, 2.1); }
                string nm = words[i % words.Length];
                // When a crown is set, its height is included in the displayed height.
                string label = nm + " · " + Math.Round(p.Height + (p.Crown != MassCrown.None ? p.CrownHeight : 0)).ToString("0") + " m";
                int k = 2; while (seen.Contains(label)) { label = nm + " " + k + " · " + Math.Round(p.Height).ToString("0") + " m"; k++; }
                seen.Add(label);
                if (SaneBox(p)) { var q = p; E(cat, label, x => Copy(q, x)); }
            }
        }

        /// <summary>
        /// Registers five organic families through OrganicFamily. Each keeps only the presets that
        /// SaneOrganic accepts.
        /// </summary>
        static void Organics()
        {   // ------------------------------------------------------------------ Fluid
            OrganicFamily("Organic — Fluid towers",
                new[] { "Flowing tower", "Dancing tower", "Swaying column", "Rippling tower", "Twisting fluid", "Lobed fluid", "Bulging flow", "Soft current", "River tower", "Liquid spire" },
                (p, i, r) =>
                {
                    p.Sculpt = SculptKind.FluidTower;
                    Size(p, r, 120, 320, 5, 7.5, V(r, 0.65, 1.0));
                    // Only indices ending in 2 or 8 get sculpt repetitions. i = 2 gives 5 and i =
                    // 8 gives 3.
                    p.SCount = i % 10 == 2 || i % 10 == 8 ? 3 + i % 4 : 0;
                    p.SFlow = V(r, 0.15, 1.0);
                    p.SLift = i % 10 == 3 ? V(r, 0.6, 1.0) : V(r, 0, 0.6);
                    // Strong twist is reserved for indices ending in 4. The other indices twist
                    // between 0 and 45.
                    p.Twist = i % 10 == 4 ? V(r, BkWing, 180) : V(r, 0, 45);
                    // Bands appear only for indices ending in 5, with the count derived from the
                    // height divided by a random spacing.
                    p.SBands = i % 10 == 5 ? (int)(p.Height / V(r, 4, 8)) : 0;
                    // Every third preset, starting at i = 1, gets a rounded podium four floors
                    // high. This overrides the cleared podium from OrganicFamily.
                    if (i % 3 == 1) { p.Podium = MassPodium.Rounded; p.PodiumHeight = 4 * p.FloorHeight; p.PodiumScale = V(r, 1.5, 2.2); }
                });

            // ------------------------------------------------------------------ Pebbles & clouds
            OrganicFamily("Organic — Pebbles & clouds",
                new[] { "Stacked pebbles", "Balanced stones", "Cloud stack", "Banded pebble", "Offset stones", "Bubble tower", "Smooth boulders", "Drifting clouds", "Cairn tower", "Pebble column" },
                (p, i, r) =>
                {
                    // Indices ending in 2, 3 or 6 become pebble stacks. The rest become stacked
                    // bubbles.
                    bool stones = i % 10 == 3 || i % 10 == 6 || i % 10 == 2;
                    p.Sculpt = stones ? SculptKind.Pebbles : SculptKind.StackedBubbles;
                    Size(p, r, 90, 230, stones ? 2.6 : 4, stones ? 4 : 6, V(r, 0.7, 1.0));
                    if (stones)
                    {
                        p.SCount = 1; p.SFlow = V(r, 0, 0.6);
                        p.SThick = V(r, 0.6, 1.4); p.SLift = 0;
                        // The band count comes from height over spacing. For example, a height of
                        // 180 over a spacing of 6 gives 30.
                        p.SBands = (int)(p.Height / V(r, 4.5, 8));
                    }
                    else
                    {
                        // The bubble count is at least 2, at roughly one bubble per 22 to 34 of
                        // height.
                        p.SCount = Math.Max(2, (int)(p.Height / V(r, 22, 34)));
                        p.SFlow = V(r, 0, 1.0); p.SLift = V(r, 0, 0.8);
                    }
                });

            // ------------------------------------------------------------------ Petals, vases & blooms
            OrganicFamily("Organic — Petals, vases & blooms",
                new[] { "Lotus tower", "Five-petal spiral", "Tulip tower", "Chalice tower", "Opening flower", "Fluted bloom", "Clover tower", "Star ripple", "Amphora tower", "Spiral petals" },
                (p, i, r) =>
                {
                    p.Base = MassBase.Circle;
                    Size(p, r, 110, 300, 4.5, 7, 1.0);
                    // The lobe count is taken from this table by the last digit of the index.
                    int[] lobes = { 3, 5, 6, 4, 8, 12, 3, 7, 16, 5 };
                    p.Lobes = lobes[i % 10];
                    // Lobe counts above 10 (12 and 16 here) get a shallower ripple range than the
                    // others.
                    p.Ripple = p.Lobes > 10 ? V(r, 0.03, 0.06) : V(r, 0.08, 0.2);
                    // Indices ending in 1, 5 or 9 spiral. The others have Spiral 0.
                    p.Spiral = i % 10 == 1 || i % 10 == 5 || i % 10 == 9 ? V(r, 0.4, 1.3) : 0;
                    // Even indices become vases. Because of the else, i = 6 is a vase, and only
                    // odd multiples of 3 take the taper branch.
                    if (i % 2 == 0) { p.Profile = MassProfile.Vase; p.MidScale = V(r, 1.08, 1.3); p.TopScale = V(r, 0.75, 1.1); }
                    else if (i % 3 == 0) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 1.1, 1.4); }
                    if (i % 4 == 2) p.Twist = V(r, 30, 90);
                });

            // ------------------------------------------------------------------ Blobs, leaves & crescents
            OrganicFamily("Organic — Blobs, leaves & crescents",
                new[] { "Organic blob", "Leaf tower", "Crescent tower", "Kidney tower", "Trefoil tower", "Pebble blob", "Bending leaf", "Curved crescent", "Soft kidney", "Three-lobe bloom" },
                (p, i, r) =>
                {
                    // Five base shapes are repeated twice so that i % 10 selects one of them.
                    MassBase[] bb = { MassBase.Blob, MassBase.Leaf, MassBase.Crescent, MassBase.Kidney, MassBase.Trefoil, MassBase.Blob, MassBase.Leaf, MassBase.Crescent, MassBase.Kidney, MassBase.Trefoil };
                    // The seed set in OrganicFamily is overridden, so blob shapes vary on a
                    // different step.
                    p.Base = bb[i % 10]; p.Seed = 3 + i * 13;
                    p.Roundness = V(r, 0.3, 0.6);
                    // Leaf and crescent bases receive a narrower final argument than the other
                    // shapes.
                    Size(p, r, 100, 300, 4.5, 8, p.Base == MassBase.Leaf || p.Base == MassBase.Crescent ? V(r, 0.5, 0.7) : V(r, 0.8, 1.0));
                    if (i % 3 == 0) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.3, 0.75); }
                    // This assignment comes after the taper, so an index that matches both, such
                    // as i = 21, ends as a spire.
                    if (i % 10 == 1 || i % 10 == 6) { p.Profile = MassProfile.Spire; p.TopScale = V(r, 0.12, 0.3); }
                    if (i % 4 == 1) { p.Twist = V(r, 30, 110); p.TwistCurve = MassTwist.Ease; }
                    // The lean sign alternates with parity. i = 2 leans +X and i = 7 leans −X,
                    // both along a curve.
                    if (i % 5 == 2) { p.LeanX = p.Height * V(r, 0.05, 0.14) * (i % 2 == 0 ? 1 : -1); p.LeanCurved = true; }
                });

            // ------------------------------------------------------------------ Sculpted
            OrganicFamily("Organic — Sculpted forms",
                new[] { "Dune shell", "Swirl ribbon", "Layered shell", "Fused pods", "Crystal rocks", "Tendril blade", "Wave hall", "Mobius loop", "Funnel canopy", "Lotus petals" },
                (p, i, r) =>
                {
                    SculptKind[] ss = { SculptKind.DuneShells, SculptKind.SwirlRibbon, SculptKind.LayeredShell, SculptKind.FusedPods,
                                        SculptKind.CrystalRocks, SculptKind.TendrilBlade, SculptKind.WaveHall, SculptKind.MobiusLoop,
                                        SculptKind.FunnelCanopy, SculptKind.LotusPetals };
                    // Each of the ten sculpt kinds is used once in every ten indices.
                    p.Sculpt = ss[i % 10];
                    Size(p, r, 80, 240, 3.5, 6.5, V(r, 0.7, 1.0));
                    // r.Next(5) returns 0 to 4, so SCount ranges from 2 to 6.
                    p.SCount = 2 + r.Next(5); p.SFlow = V(r, 0.2, 1.0); p.SLift = V(r, 0.1, 0.9);
                    p.SThick = V(r, 1.5, 3.5);
                    p.SBands = i % 3 == 0 ? (int)(p.Height / V(r, 5, 9)) : 0;
                    // This overrides the glassy MassMaterial that OrganicFamily picked.
                    p.MassMaterial = Pick(r, new[] { "Pelvatra - Glass", "Pelvatra - White Composite", "Pelvatra - Stainless Steel" });
                }, 50);
        }

        /// <summary>
        /// Registers five box families through BoxFamily. Each keeps only the presets that SaneBox
        /// accepts.
        /// </summary>
        static void Boxes()
        {   // ------------------------------------------------------------------ Stacked & shifted
            BoxFamily("Boxes — Stacked & shifted",
                new[] { "Jenga tower", "Shifted boxes", "Cantilever stack", "Offset slabs", "Zigzag stack", "Box cluster", "Sliding boxes", "Stacked villas", "Staggered tower", "Interlocking boxes" },
                (p, i, r) =>
                {
                    // Only indices ending in 6 use a squircle base.
                    p.Base = i % 10 == 6 ? MassBase.Squircle : MassBase.Rectangle; p.Roundness = 0.25;
                    Size(p, r, 100, 240, 4.5, 6.5, V(r, 0.6, 1.0));
                    // The block count cycles from 7 to 17 with the index.
                    p.Blocks = 7 + i % 11;
                    p.BlockShift = Math.Round(V(r, 4, 11));
                    // Every third preset separates its blocks with gaps.
                    p.BlockGap = i % 3 == 0 ? V(r, 0.6, 1.6) : 0;
                });

            // ------------------------------------------------------------------ Glazed setbacks
            BoxFamily("Boxes — Setbacks & ziggurats",
                new[] { "Wedding-cake setbacks", "Ziggurat tower", "Stepped tower", "Terraced box", "Telescoping tower", "Three-step tower", "Crown steps", "Deco setbacks", "Stepped octagon", "Pyramid stack" },
                (p, i, r) =>
                {
                    // Sides is always 8, and the base is a polygon only for indices ending in 9.
                    p.Base = i % 10 == 9 ? MassBase.Polygon : MassBase.Rectangle; p.Sides = 8; p.Roundness = 0.12;
                    Size(p, r, 120, 320, 4.5, 6.5, V(r, 0.8, 1.0));
                    // Indices ending in 7 get three blocks. The others cycle from 4 to 7.
                    p.Blocks = i % 10 == 7 ? 3 : 4 + i % 4;
                    p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.4, 0.7);
                    p.BlockFlare = i % 4 == 2 ? V(r, 0.05, 0.15) : 0;
                    // Every third preset gets a crown, which BoxFamily adds to the height in the
                    // label.
                    if (i % 3 == 0) { p.Crown = Pick(r, new[] { MassCrown.Pyramid, MassCrown.Lantern }); p.CrownHeight = V(r, 10, 36); }
                });

            // ------------------------------------------------------------------ Notched & carved
            BoxFamily("Boxes — Notched & carved",
                new[] { "Notched square", "Carved corner", "L-plan box", "U-plan court", "Cross-plan box", "Cut-corner tower", "Chamfered box", "Carved slab", "Courtyard box", "Twin-wing box" },
                (p, i, r) =>
                {
                    MassBase[] bb = { MassBase.Notched, MassBase.Notched, MassBase.LShape, MassBase.UShape, MassBase.Cross, MassBase.Notched, MassBase.Squircle, MassBase.Rectangle, MassBase.UShape, MassBase.LShape };
                    // Notch is always set, whatever base was picked.
                    p.Base = bb[i % 10]; p.Notch = V(r, 0.25, 0.5);
                    // The squircle entry at index 6 gets a fixed, stronger rounding.
                    p.Roundness = i % 10 == 6 ? 0.4 : V(r, 0.05, 0.25);
                    Size(p, r, 110, 300, 5, 7.5, V(r, 0.75, 1.0));
                    if (i % 3 == 0) { p.Twist = V(r, 40, 140); p.TwistCurve = MassTwist.Ease; }
                    if (i % 4 == 1) { p.Profile = MassProfile.Taper; p.TopScale = V(r, 0.65, 0.88); }
                    // A wing setback applies to indices 2, 7, 12 and so on.
                    if (i % 5 == 2) p.WingSetback = V(r, 0.2, 0.6);
                });

            // ------------------------------------------------------------------ Pixel & cantilever
            BoxFamily("Boxes — Pixel & cantilever",
                new[] { "Pixel tower", "Pixel stack", "Cantilever boxes", "Floating blocks", "Hanging boxes", "Notched pixels", "Bold cantilevers", "Reaching boxes", "Stacked trays", "Cliff tower" },
                (p, i, r) =>
                {
                    p.Base = MassBase.Rectangle; p.Roundness = 0.08;
                    Size(p, r, 100, 260, 4.5, 7, V(r, 0.65, 1.0));
                    // The block count cycles from 9 to 17.
                    p.Blocks = 9 + i % 9;
                    p.BlockShift = Math.Round(V(r, 6, 12));
                    // Every third preset leans, with the sign set by parity. The rest get a wave
                    // whose count scales with the number of blocks.
                    if (i % 3 == 0) p.LeanX = p.Height * V(r, 0.03, 0.09) * (i % 2 == 0 ? 1 : -1);
                    else { p.WaveAmp = V(r, 0.05, 0.14); p.WaveCount = p.Blocks / V(r, 1.5, 3.0); }
                });

            // ------------------------------------------------------------------ Twisting / rotating stacks
            BoxFamily("Boxes — Twisting stacks",
                new[] { "Twisting stack", "Rotating floors", "Corkscrew boxes", "Turning tower", "Spiral boxes", "Helix stack", "Twist-and-return boxes", "Dancing boxes", "Rotating slab", "Spiralling cubes" },
                (p, i, r) =>
                {
                    p.Base = i % 10 == 8 ? MassBase.Polygon : MassBase.Rectangle; p.Roundness = V(r, 0.1, 0.35);
                    Size(p, r, 120, 300, 5, 7.5, V(r, 0.7, 1.0));
                    // The block count cycles from 8 to 19.
                    p.Blocks = 8 + i % 12;
                    p.Twist = V(r, BkWing, 240);
                    // Every third preset follows an S-shaped twist curve. The others twist
                    // linearly.
                    p.TwistCurve = i % 3 == 0 ? MassTwist.CurveS : MassTwist.Linear;
                    if (i % 4 == 1) p.BlockGap = V(r, 0.6, 1.2);
                });
        }

        /// <summary>True when the form is built from stacked blocks rather than a sculpted or continuous mass.</summary>
        public static bool UsesBlocks(MassFormParameters p)
        {
            // Any sculpt kind rules out blocks. Without one, a positive block count or either of
            // the two listed bases qualifies.
            return p.Sculpt == SculptKind.None &&
                   (p.Blocks > 0 || p.Base == MassBase.BundledTubes || p.Base == MassBase.BurjKhalifa);
        }

        /// Skin members laid over the faces of each block, offset outwards and dropped where another block hides them.
        static List<Seg3> BlockSkin(MassFormParameters p)
        {
            // Returns offset skin segments for every block face. The result is empty when there
            // are no blocks, or when the mullion pattern name is not recognised.
            var segs = new List<Seg3>();
            bool stepped;
            List<MassBlock> blocks = BlocksOf(p, 24, out stepped);
            if (blocks.Count == 0) return segs;
            // Segments are pushed out by half the member depth plus 0.03, so they sit just outside
            // the face.
            double offset = p.MemberDepth / 2 + 0.03;
            double maxPerim = 0;
            foreach (MassBlock blk in blocks) maxPerim = Math.Max(maxPerim, Perim(blk.Bottom));
            // The column width comes from the largest block perimeter over Divisions, clamped to
            // 4..400, with a minimum of 0.6. For example, a perimeter of 160 and 80 divisions give
            // 2.0.
            double colW = Math.Max(0.6, maxPerim / Math.Max(4, Math.Min(400, p.Divisions)));
            // The row height is the total height over BandCount, with a minimum of 1, and is
            // shared by all blocks.
            double rowH = Math.Max(1.0, Math.Max(1.0, p.Height) / BandCount(p));
            MullionPattern pattern = p.Skin == MassSkin.Mullions ? Mullions.FromName(p.Pattern) : MullionPattern.None;
            // A mullion skin whose pattern name maps to None produces no segments.
            if (p.Skin == MassSkin.Mullions && pattern == MullionPattern.None) return segs;

            for (int m = 0; m < blocks.Count; m++)
            {
                MassBlock block = blocks[m];
                // Bottom and top rings are paired by index, so only their common vertex count is
                // used.
                int n = Math.Min(block.Bottom.Count, block.Top.Count);
                if (n < 3) continue;
                // The block's base and top heights are read from the first vertex of each ring.
                double z0 = block.Bottom[0].Z;
                double height = block.Top[0].Z - z0;
                if (height < 0.3) continue;
                double perim = Perim(block.Bottom);
                if (perim < 0.5) continue;

                // normalised arc length at each corner of the footprint
                var cum = new double[n + 1];
                for (int k = 0; k < n; k++) cum[k + 1] = cum[k] + Dist2(block.Bottom[k], block.Bottom[(k + 1) % n]);
                // After normalising, cum maps each corner to its share of the perimeter. A 10 by
                // 10 square gives 0, 0.25, 0.5, 0.75, 1.
                for (int k = 0; k <= n; k++) cum[k] /= Math.Max(1e-9, cum[n]);

                double area2 = 0;
                for (int k = 0; k < n; k++)
                    area2 += block.Bottom[k].X * block.Bottom[(k + 1) % n].Y - block.Bottom[(k + 1) % n].X * block.Bottom[k].Y;
                // The sign of the shoelace sum gives the winding. This lets normalAt flip the
                // right-hand normal so that it always points outward.
                double sign = area2 >= 0 ? 1 : -1;

                // Wraps s into [0,1) and finds the edge containing it. On a miss, ~e − 1 is the
                // last corner at or below f. For example, f = 0.3 on the square gives edge 1.
                Func<double, int> edgeOf = s0 =>
                {
                    double f = s0 - Math.Floor(s0);
                    int e = Array.BinarySearch(cum, f);
                    if (e < 0) e = ~e - 1;
                    return Math.Max(0, Math.Min(n - 1, e));
                };
                // Interpolates along matching bottom and top edges, then blends between them by t.
                // This follows leaning or twisted blocks whose top ring is offset.
                Func<double, double, P3> pointAt = (s0, t) =>
                {
                    double f = s0 - Math.Floor(s0);
                    int e0 = edgeOf(f), e1 = (e0 + 1) % n;
                    double u = (f - cum[e0]) / Math.Max(1e-12, cum[e0 + 1] - cum[e0]);
                    P3 lo = block.Bottom[e0] + (block.Bottom[e1] - block.Bottom[e0]) * u;
                    P3 hi = block.Top[e0] + (block.Top[e1] - block.Top[e0]) * u;
                    return lo + (hi - lo) * t;
                };
                // Returns the outward horizontal normal of the bottom edge and ignores t. A
                // zero-length edge falls back to straight up.
                Func<double, double, P3> normalAt = (s0, t) =>
                {
                    int e0 = edgeOf(s0), e1 = (e0 + 1) % n;
                    double dx = block.Bottom[e1].X - block.Bottom[e0].X;
                    double dy = block.Bottom[e1].Y - block.Bottom[e0].Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1e-9) return new P3(0, 0, 1);
                    return new P3(sign * dy / len, -sign * dx / len, 0);
                };

                // Each block gets its own column and row counts from the shared sizes, clamped to
                // 3..600 and 1..200. For example, a perimeter of 40 with colW 2 gives 20 columns.
                int cols = Math.Max(3, Math.Min(600, (int)Math.Round(perim / colW)));
                int rows = Math.Max(1, Math.Min(200, (int)Math.Round(height / rowH)));
                List<UVSeg> lines;
                if (pattern != MullionPattern.None)
                    lines = Mullions.Generate(pattern, cols, rows, 0, true, false, p.Seed);
                else
                {
                    lines = new List<UVSeg>();
                    // Fins sit at c/cols for c below cols, so s = 1 is not duplicated on top of s
                    // = 0.
                    if (p.Skin == MassSkin.VerticalFins || p.Skin == MassSkin.FinsAndBands)
                        for (int c = 0; c < cols; c++)
                            lines.Add(new UVSeg(new UV((double)c / cols, 0), new UV((double)c / cols, 1)));
                    // Bands run from rw = 0 to rows inclusive, so both the bottom and top edges
                    // get one.
                    if (p.Skin == MassSkin.HorizontalBands || p.Skin == MassSkin.FinsAndBands)
                        for (int rw = 0; rw <= rows; rw++)
                            lines.Add(new UVSeg(new UV(0, (double)rw / rows), new UV(1, (double)rw / rows)));
                }

                foreach (UVSeg seg in lines)
                {
                    // split each line where it crosses a footprint corner so pieces stay on one face
                    var cuts = new List<double> { 0, 1 };
                    double ds = seg.B.S - seg.A.S;
                    if (Math.Abs(ds) > 1e-9)
                    {
                        double sMin = Math.Min(seg.A.S, seg.B.S), sMax = Math.Max(seg.A.S, seg.B.S);
                        // The wrap loop shifts the corner positions by whole turns. This catches
                        // crossings for segments whose s runs below 0 or above 1.
                        for (int wrap = (int)Math.Floor(sMin); wrap <= (int)Math.Floor(sMax); wrap++)
                            for (int k = 0; k <= n; k++)
                            {
                                double sc = cum[k] + wrap;
                                // For example, a segment from s = 0.2 to s = 0.6 on the square
                                // crosses corners 0.25 and 0.5, giving cuts at 0.125 and 0.75.
                                if (sc > sMin + 1e-9 && sc < sMax - 1e-9) cuts.Add((sc - seg.A.S) / ds);
                            }
                    }
                    cuts.Sort();
                    for (int k = 0; k + 1 < cuts.Count; k++)
                    {
                        double t0 = cuts[k], t1 = cuts[k + 1];
                        // Duplicate cuts, such as a segment ending exactly on a corner, produce
                        // zero-length pieces, which are skipped.
                        if (t1 - t0 < 1e-9) continue;
                        double sa = seg.A.S + ds * t0, ta = seg.A.T + (seg.B.T - seg.A.T) * t0;
                        double sb = seg.A.S + ds * t1, tb = seg.A.T + (seg.B.T - seg.A.T) * t1;
                        double sm = (sa + sb) / 2, tm = (ta + tb) / 2;
                        // The normal is taken at the piece midpoint, so the whole piece uses its
                        // own face's normal.
                        P3 nrm = normalAt(sm, tm);
                        P3 p0 = pointAt(sa, ta) + nrm * offset;
                        P3 p1 = pointAt(sb, tb) + nrm * offset;
                        if ((p1 - p0).Len < 0.05) continue;
                        // The probe point lies 0.08 outside the face midpoint. The piece is kept
                        // only if Hidden does not report that point for this block.
                        P3 probe = pointAt(sm, tm) + nrm * 0.08;
                        if (!Hidden(blocks, m, probe)) segs.Add(new Seg3(p0, p1, nrm));
                    }
                }
            }
            // All surviving segments are passed through OutOfVoids before being returned.
            return OutOfVoids(p, segs);
        }

        /// <summary>Solid fin and band slabs for upright blocks; bars for leaning blocks, capped at 400.</summary>
        public static List<SkinSlab> BlockSkinSlabs(MassFormParameters p, out List<Seg3> bars)
        {
            // bars is always non-null. The return value is null when the skin does not apply, and
            // an empty list when there are no blocks.
            bars = new List<Seg3>();
            if (p.Sculpt != SculptKind.None || !UsesBlocks(p)) return null;
            MullionPattern pattern = p.Skin == MassSkin.Mullions ? Mullions.FromName(p.Pattern) : MullionPattern.None;
            // Grid patterns produce both fins and bands. Vertical patterns produce fins only, and
            // horizontal patterns bands only. Any other pattern produces neither, which returns
            // null.
            bool fins = p.Skin == MassSkin.VerticalFins || p.Skin == MassSkin.FinsAndBands || pattern == MullionPattern.Grid || pattern == MullionPattern.Vertical;
            bool bands = p.Skin == MassSkin.HorizontalBands || p.Skin == MassSkin.FinsAndBands || pattern == MullionPattern.Grid || pattern == MullionPattern.Horizontal;
            if (!fins && !bands) return null;

            bool stepped;
            List<MassBlock> blocks = BlocksOf(p, 24, out stepped);
            var slabs = new List<SkinSlab>();
            if (blocks.Count == 0) return slabs;
            double memberW = Math.Max(0.02, p.MemberWidth);
            double memberD = Math.Max(0.02, p.MemberDepth);
            double maxPerim = 0;
            foreach (MassBlock blk in blocks) maxPerim = Math.Max(maxPerim, Perim(blk.Bottom));
            // The fin pitch is at least 0.6 and at least 2.5 member widths. A member width of 0.3
            // therefore forces a pitch of at least 0.75, even when Divisions would ask for more
            // fins.
            double pitch = Math.Max(Math.Max(0.6, memberW * 2.5), maxPerim / Math.Max(4, Math.Min(600, p.Divisions)));
            double bandPitch = Math.Max(1.0, Math.Max(1.0, p.Height) / BandCount(p));
            var slanted = new List<double[]>();

            foreach (MassBlock block in blocks)
            {
                double z0 = block.Bottom[0].Z, z1 = block.Top[0].Z;
                if (z1 - z0 < 0.3 || block.Bottom.Count < 3) continue;

                bool leaning = false;
                // A block counts as leaning if any top vertex is displaced in plan from its bottom
                // partner.
                for (int k = 0; k < Math.Min(block.Bottom.Count, block.Top.Count); k++)
                {
                    if (Math.Abs(block.Top[k].X - block.Bottom[k].X) > 0.0001 || Math.Abs(block.Top[k].Y - block.Bottom[k].Y) > 0.0001)
                    { leaning = true; break; }
                }
                // Leaning blocks get no slabs. Their height range is recorded so that bar segments
                // can fill it later.
                if (leaning) { slanted.Add(new[] { z0, z1 }); continue; }

                var outline = new PathD();
                foreach (P3 v in block.Bottom) outline.Add(new PointD(v.X, v.Y));
                // The outline is forced to positive area, so the right-hand normal (uy, −ux) used
                // below points outward.
                if (Clipper.Area(outline) < 0) outline.Reverse();
                var shape = new PathsD { outline };

                if (fins)
                {
                    // The fin set starts from the outline grown by 0.03, and the fin rectangles
                    // are added to it before the union.
                    PathsD fin = Clipper.InflatePaths(shape, 0.03, JoinType.Miter, EndType.Polygon, 4, 4, 0);
                    int cnt = outline.Count;
                    double run = 0;
                    for (int k = 0; k < cnt; k++) run += Len(outline[k], outline[(k + 1) % cnt]);
                    // Fins are spread evenly with a half-step start. For example, a perimeter of
                    // 40 at pitch 2 gives 20 fins at 1, 3, 5 and so on.
                    int finCount = Math.Max(3, (int)Math.Round(run / pitch));
                    double step = run / finCount, walked = 0, next = step / 2;
                    for (int k = 0; k < cnt; k++)
                    {
                        PointD pa = outline[k], pb = outline[(k + 1) % cnt];
                        double len = Len(pa, pb);
                        if (len < 1e-6) continue;
                        double ux = (pb.x - pa.x) / len, uy = (pb.y - pa.y) / len;
                        double nx = uy, ny = -ux;
                        // walked is the perimeter distance up to this edge, so every fin position
                        // falling on this edge is placed here.
                        while (next <= walked + len)
                        {
                            double d = next - walked;
                            double cx = pa.x + ux * d, cy = pa.y + uy * d;
                            // A fin closer than half a width to a corner is skipped rather than
                            // bent around it. next still advances past it.
                            if (d >= memberW / 2 && len - d >= memberW / 2)
                                fin.Add(new PathD
                                {
                                    new PointD(cx - ux * memberW / 2 - nx * 0.05, cy - uy * memberW / 2 - ny * 0.05),
                                    new PointD(cx + ux * memberW / 2 - nx * 0.05, cy + uy * memberW / 2 - ny * 0.05),
                                    new PointD(cx + ux * memberW / 2 + nx * memberD, cy + uy * memberW / 2 + ny * memberD),
                                    new PointD(cx - ux * memberW / 2 + nx * memberD, cy - uy * memberW / 2 + ny * memberD)
                                });
                            next += step;
                        }
                        walked += len;
                    }
                    for (int k = 0; k < fin.Count; k++)
                        if (Clipper.Area(fin[k]) < 0) fin[k].Reverse();
                    // The united fins and the block outline go to Slabs. Each resulting loop set
                    // becomes a slab spanning the full block height.
                    foreach (var loops in Slabs(Clipper.BooleanOp(ClipType.Union, fin, (PathsD)null, FillRule.NonZero, 4), shape))
                        slabs.Add(new SkinSlab { Loops = loops, Z0 = z0, Z1 = z1 });
                }

                if (bands)
                {
                    // Bands project memberD, or 0.45 of it when fins are present, so bands stay
                    // shallower than the fins.
                    var ring = Slabs(Clipper.InflatePaths(shape, fins ? memberD * 0.45 : memberD, JoinType.Miter, EndType.Polygon, 4, 4, 0), shape);
                    double bandH = Math.Min(memberW, bandPitch * 0.5);
                    // Bands sit at global multiples of bandPitch within the block. For example, z0
                    // = 12 and z1 = 30 at pitch 8 give bands at 16 and 24, clipped to the block.
                    for (double z = Math.Ceiling(z0 / bandPitch - 1e-6) * bandPitch; z <= z1 + 1e-6; z += bandPitch)
                    {
                        double lo = Math.Max(z0, z - bandH / 2), hi = Math.Min(z1, z + bandH / 2);
                        if (hi - lo < 0.01) continue;
                        foreach (var loops in ring) slabs.Add(new SkinSlab { Loops = loops, Z0 = lo, Z1 = hi });
                    }
                }
            }

            if (slanted.Count > 0)
            {
                MassFormParameters q = p;
                for (int pass = 0; pass < 8; pass++)
                {
                    bars.Clear();
                    // BlockSkin runs on the whole form. Only segments whose mid-height lies
                    // strictly inside a leaning block's span are kept.
                    foreach (Seg3 s in BlockSkin(q))
                    {
                        double zm = (s.A.Z + s.B.Z) / 2;
                        foreach (double[] span in slanted)
                        {
                            if (zm > span[0] && zm < span[1]) { bars.Add(s); break; }
                        }
                    }
                    if (bars.Count <= 400) break;
                    // too many bars: coarsen the grid and try again
                    double shrink = Math.Max(0.4, Math.Sqrt(400.0 / bars.Count) * 0.95);
                    // The serialise and deserialise round trip gives a separate parameter object,
                    // so the caller's Divisions and Bands stay unchanged.
                    q = SettingsStore.Deserialize<MassFormParameters>(SettingsStore.Serialize(q));
                    q.Divisions = Math.Max(6, (int)(q.Divisions * shrink));
                    q.Bands = Math.Max(2, (int)(BandCount(q) * shrink));
                }
                // If eight passes still leave more than 400 bars, only the first 400 are kept.
                if (bars.Count > 400) bars = bars.GetRange(0, 400);
            }
            return slabs;
        }

        /// <summary>
        /// The plain Euclidean distance between two Clipper points, used for outline perimeters and
        /// edge lengths.
        /// </summary>
        static double Len(PointD a, PointD b)
        {
            double dx = b.x - a.x, dy = b.y - a.y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
