/*
 * Fills a dictionary passed in by the caller with named canopy parameter sets, each tagged
 * OrganicKind.Architectural. A local factory builds the perforated-shell presets from twelve
 * positional arguments and derives their Funnel from form and width. The fourteen perforated
 * entries come first. After them comes a long run of hand-written object initialisers, grouped by
 * the label prefix before the "·" (Form, Structure, Tensile, Pneumatic, Covering, Kinetic & smart,
 * Use, Advanced). Every entry is written through the indexer, so the method never reads from the
 * dictionary, and a key that repeats one already present replaces it instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Parametric model + preset library for organic structures and architectural
    /// canopies.
    /// </summary>
    public static partial class OrganicModel
    {
        /// <summary>
        /// Writes presets into d and returns nothing, so the caller owns the dictionary and decides
        /// when it is filled. A null d throws on the first assignment, not when the factory lambda
        /// is built. Every value stored is a separate OrganicParameters instance, because both Par
        /// and the initialisers call new each time. Fields that a preset leaves out keep whatever
        /// the type's own initialisers give. The Par presets leave out Open and LouverAngle. The
        /// hand-written presets leave out every Perf field.
        /// </summary>
        private static void ArchPresets(Dictionary<string, OrganicParameters> d)
        {
            // ---------- Parametric: perforated canopies ----------
            Func<CanopyForm, CanopySupport, double, double, double, int, int, int, double, double, double, string, OrganicParameters> Par =
                (form, sup, w, dd, h, tile, hole, drv, cell, mn, mx, mat) => new OrganicParameters
                {
                    Kind = OrganicKind.Architectural, Form = form, Support = sup,
                    Cover = CanopyCover.PerforatedShell,
                    Width = w, Depth = dd, Height = h,
                    Funnel = form == CanopyForm.Flat ? 0 : Math.Max(1.2, w * 0.12),
                    Waves = 1.5, Size = 4, Spacing = 1.5,
                    Columns = 6, ColumnRadius = 0.14, Thickness = 0.12,
                    PerfTile = tile, PerfHole = hole, PerfDriver = drv,
                    PerfCell = cell, PerfMin = mn, PerfMax = mx, PerfRim = 0.04,
                    PerfAttX = 0.5, PerfAttY = 0.45, PerfAttR = 0.7,
                    MainMaterial = mat, SecondMaterial = "Pelvatra - Glass",
                    StructureMaterial = "Pelvatra - Charcoal Metal"
                };

            // --- perforation styles (canopy tile pattern × hole rule) ---
            d["Parametric · Islamic star shade (opens to the centre)"] = Par(CanopyForm.Flat, CanopySupport.Posts, 14, 8, 3.6, 0, 0, 0, 1.0, 0.2, 0.9, "Pelvatra - White Composite");
            // Par takes form, support, width, depth, height, then three ints that go straight into
            // PerfTile, PerfHole and PerfDriver, then cell, min and max, then the main material.
            // Width and depth are both doubles, and so are the last three numbers, so swapping
            // them still compiles, and only the output shows the mistake. In every call here min
            // is below max (lowest min 0.1, highest max 0.9). Worked Funnel for this vault:
            // Max(1.2, 10 × 0.12 = 1.2) gives 1.2, right on the floor.
            d["Parametric · Mashrabiya vault (6-point stars, gradient)"] = Par(CanopyForm.BarrelVault, CanopySupport.Arches, 10, 16, 3.4, 1, 1, 1, 0.9, 0.15, 0.85, "Pelvatra - Brass");
            // Wave form with width 18 gives Funnel Max(1.2, 2.16) = 2.16, so at this width the
            // 0.12 factor wins over the 1.2 floor. The cell of 1.4 is the largest in the
            // perforated group and is shared only with the shell entry below.
            d["Parametric · Voronoi dune canopy (noise)"] = Par(CanopyForm.Wave, CanopySupport.Posts, 18, 10, 4.0, 4, 6, 3, 1.4, 0.25, 0.9, "Pelvatra - White Composite");
            // Dome on a CentralColumn support, with width equal to depth. Funnel is Max(1.2, 14 ×
            // 0.12 = 1.68) = 1.68. The attractor fields PerfAttX, PerfAttY and PerfAttR come from
            // Par's fixed 0.5, 0.45 and 0.7, so every perforated preset shares one attractor
            // position, whatever its label says.
            d["Parametric · Hex umbrella dome (attractor)"] = Par(CanopyForm.Dome, CanopySupport.CentralColumn, 14, 14, 3.4, 1, 3, 0, 1.1, 0.15, 0.85, "Pelvatra - Champagne Aluminium");
            // A Hypar form on Masts, with height 4.2, the tallest together with the other Hypar
            // and the Sun-shading wave. Funnel is 1.68 from width 14. The three ints (0, 5, 2) are
            // passed through unchanged. Their meaning is defined wherever the Perf fields are
            // consumed, not here.
            d["Parametric · Petal screen hypar (waves)"] = Par(CanopyForm.Hypar, CanopySupport.Masts, 14, 12, 4.2, 0, 5, 2, 1.0, 0.2, 0.9, "Pelvatra - Corten Steel");
            // Gable at width 12 gives Funnel 1.44. The min of 0.30 is the highest in the
            // perforated group, so the narrowest spread between PerfMin and PerfMax (0.55) belongs
            // to this entry.
            d["Parametric · Diamond lattice gable"] = Par(CanopyForm.Gable, CanopySupport.Posts, 12, 8, 3.2, 3, 4, 1, 0.8, 0.30, 0.85, "Pelvatra - Warm Timber");
            // Width 20 is the widest perforated preset, giving Funnel 2.4. The min of 0.1 is the
            // lowest in the group, and the driver value 12 is the largest PerfDriver passed to
            // Par.
            d["Parametric · Sun-shading wave"] = Par(CanopyForm.Wave, CanopySupport.Posts, 20, 10, 4.2, 1, 2, 12, 1.0, 0.1, 0.85, "Pelvatra - White Composite");
            // Form is Flat, so Par's conditional sets Funnel to exactly 0 and skips the Max rule.
            // Tile 7, hole 11 and driver 7 are passed as given.
            d["Parametric · Octagon rosettes"] = Par(CanopyForm.Flat, CanopySupport.Posts, 14, 10, 3.6, 7, 11, 7, 1.2, 0.2, 0.85, "Pelvatra - Brass");
            // The only perforated preset with Cantilever support. Its depth of 5 is the shallowest
            // in the group. Curved form at width 12 gives Funnel Max(1.2, 1.44) = 1.44.
            d["Parametric · Brick screen with slots (left to right)"] = Par(CanopyForm.Curved, CanopySupport.Cantilever, 12, 5, 3.4, 5, 15, 6, 1.2, 0.15, 0.80, "Pelvatra - Corten Steel");
            // The label mentions a dome, but the form argument is Flat, so Funnel comes out 0. The
            // shape is set by the CanopyForm value, not by the key text. Changing the form to Dome
            // would give Funnel 1.44 from width 12.
            d["Parametric · Radial rings dome (ripples)"] = Par(CanopyForm.Flat, CanopySupport.CentralColumn, 12, 12, 3.4, 8, 2, 10, 1.0, 0.20, 0.85, "Pelvatra - Champagne Aluminium");
            // Flat form again, so Funnel is 0 whatever the width. With tile 9, hole 16 and driver
            // 9, this is one of the larger index sets passed to Par.
            d["Parametric · Chevron leaves pergola (random)"] = Par(CanopyForm.Flat, CanopySupport.Posts, 12, 6, 3.2, 9, 16, 9, 1.1, 0.25, 0.80, "Pelvatra - Warm Timber");
            // Same form, support and size as the petal hypar above (14 × 12 × 4.2, Funnel 1.68).
            // Only the Perf ints, the min and max, and the material differ, so these two entries
            // differ only in their perforation inputs.
            d["Parametric · Five-point stars hypar (spiral)"] = Par(CanopyForm.Hypar, CanopySupport.Masts, 14, 12, 4.2, 1, 10, 11, 1.0, 0.2, 0.85, "Pelvatra - White Composite");
            // The only perforated preset with Support None, and its height is just 0.5, in line
            // with the other shell presets. Shell is not Flat, so Funnel = Max(1.2, 1.68) = 1.68.
            // Hole 17 is the highest PerfHole value passed.
            d["Parametric · Organic cells shell (edges closed)"] = Par(CanopyForm.Shell, CanopySupport.None, 14, 14, 0.5, 4, 17, 8, 1.4, 0.15, 0.9, "Pelvatra - White Composite");
            // Width 9 gives 9 × 0.12 = 1.08, which is below the floor, so Max returns 1.2. This is
            // the one Par call where the floor actually lifts Funnel above the width-scaled value.
            d["Parametric · Rhombus flower vault"] = Par(CanopyForm.BarrelVault, CanopySupport.Arches, 9, 16, 3.2, 6, 12, 1, 1.0, 0.2, 0.85, "Pelvatra - Brass");
            // From here the presets are written out in full. Most repeat one baseline: Waves 1,
            // Size 3, Spacing 1.5, Columns 4, ColumnRadius 0.1, Thickness 0.2, Open 0 and
            // LouverAngle 0. Each later comment notes where an entry departs from it. Cover values
            // here are explicit, unlike Par's fixed PerforatedShell.
            d["Form · Flat Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Solid,
                Width = 8, Depth = 4, Height = 3.0, Funnel = 0.0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Identical in size fields to the flat canopy except depth 3.5 and height 3.2. What
            // sets it apart is Cantilever support and a Metal cover with a steel main material.
            d["Form · Cantilevered Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Cantilever, Cover = CanopyCover.Metal,
                Width = 8, Depth = 3.5, Height = 3.2, Funnel = 0.0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Curved form with a nonzero Funnel (0.8) on a Cantilever support. Flat-form presets
            // keep Funnel at or near 0, and curved ones raise it.
            d["Form · Curved Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Curved, Support = CanopySupport.Cantilever, Cover = CanopyCover.Glass,
                Width = 8, Depth = 4, Height = 3.2, Funnel = 0.8,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Arched with a Polycarbonate cover. It switches the second material from Glass to
            // Polycarbonate, which the polycarbonate-cover presets below also do.
            d["Form · Arched Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Arched, Support = CanopySupport.Posts, Cover = CanopyCover.Polycarbonate,
                Width = 10, Depth = 5, Height = 3.0, Funnel = 1.5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Polycarbonate", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // The only preset with Height set to 0, while its Funnel is 4.0, and its depth (14) is
            // greater than its width (8). Any code that divides by Height or treats 0 as "unset"
            // will see this entry.
            d["Form · Barrel-Vault Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.BarrelVault, Support = CanopySupport.Arches, Cover = CanopyCover.Polycarbonate,
                Width = 8, Depth = 14, Height = 0, Funnel = 4.0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Polycarbonate", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Pitched form with a small Funnel of 0.8 and a height of 2.8, just under the 3.0
            // baseline height used by many form presets.
            d["Form · Pitched Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Posts, Cover = CanopyCover.Metal,
                Width = 8, Depth = 4, Height = 2.8, Funnel = 0.8,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Butterfly form, 10 × 5, with Funnel 1.2 and a Metal cover. Its size matches the
            // Arched canopy, so the two differ mainly in form, cover and materials.
            d["Form · Butterfly Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Butterfly, Support = CanopySupport.Posts, Cover = CanopyCover.Metal,
                Width = 10, Depth = 5, Height = 3.0, Funnel = 1.2,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Square plan (10 × 10) with Funnel 2.5, and a Glass cover on Posts. The dome and
            // conical presets are the square-plan entries in the Form group.
            d["Form · Dome Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Dome, Support = CanopySupport.Posts, Cover = CanopyCover.Glass,
                Width = 10, Depth = 10, Height = 3.5, Funnel = 2.5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Conical on an 8 × 8 square plan with the same Funnel (2.5) as the dome, so within
            // these two the form enum alone separates the shapes.
            d["Form · Conical Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Conical, Support = CanopySupport.Posts, Cover = CanopyCover.Metal,
                Width = 8, Depth = 8, Height = 3.0, Funnel = 2.5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Umbrella form on a CentralColumn support with a Fabric cover, and the membrane
            // string as main material. The Columns value stays at the baseline 4 even though the
            // support is central.
            d["Form · Umbrella Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Umbrella, Support = CanopySupport.CentralColumn, Cover = CanopyCover.Fabric,
                Width = 6, Depth = 6, Height = 3.0, Funnel = 1.2,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Starts the Structure group, where Support is the value that varies. Flat form, but
            // with a small nonzero Funnel of 0.3.
            d["Structure · Post-Supported Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Metal,
                Width = 12, Depth = 5, Height = 3.0, Funnel = 0.3,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Departs from the baseline only in Size, which is 4 instead of 3. The rest matches
            // the flat solid canopy scaled to 12 × 6.
            d["Structure · Beam-and-Column Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Solid,
                Width = 12, Depth = 6, Height = 3.2, Funnel = 0.0,
                Waves = 1, Size = 4, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Support None with Height 0.5 and Funnel 4.0. The support-free shell and pillow
            // presets all keep Height between 0.3 and 0.5. Thickness is 0.15, thinner than the 0.2
            // baseline.
            d["Structure · Self-Supporting Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Shell, Support = CanopySupport.None, Cover = CanopyCover.Solid,
                Width = 12, Depth = 12, Height = 0.5, Funnel = 4.0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.15,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // TieRods support on a flat glass canopy. Its depth of 3 is among the shallowest in
            // the Structure group.
            d["Structure · Suspended Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.TieRods, Cover = CanopyCover.Glass,
                Width = 8, Depth = 3, Height = 3.2, Funnel = 0.0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Same 8 × 3 plan and TieRods support as the suspended canopy, but Pitched with Funnel
            // 0.3 and a Metal cover.
            d["Structure · Tie-Rod Supported Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.TieRods, Cover = CanopyCover.Metal,
                Width = 8, Depth = 3, Height = 3.0, Funnel = 0.3,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Cables support, with Funnel 0 and a Glass cover. Height 3.5 is above the 3.0 to 3.2
            // used by most flat structure presets.
            d["Structure · Cable-Supported Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Cables, Cover = CanopyCover.Glass,
                Width = 12, Depth = 5, Height = 3.5, Funnel = 0.0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // SpaceFrame support with Spacing raised to 2.0. Spacing is the only baseline field
            // that changes, alongside the larger 14 × 10 plan and 4.0 height.
            d["Structure · Space-Frame Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.SpaceFrame, Cover = CanopyCover.Glass,
                Width = 14, Depth = 10, Height = 4.0, Funnel = 0.0,
                Waves = 1, Size = 3, Spacing = 2.0, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Truss support under a Pitched metal cover. The later Steel Canopy and Grandstand
            // presets reuse this Truss and Pitched pairing.
            d["Structure · Truss-Supported Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Truss, Cover = CanopyCover.Metal,
                Width = 14, Depth = 6, Height = 3.5, Funnel = 0.5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // ConicalTensile form on a TensionRing support, the only entry using that support. At
            // 16 × 16 it is the largest square plan in the Structure group.
            d["Structure · Tension-Ring Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.ConicalTensile, Support = CanopySupport.TensionRing, Cover = CanopyCover.Fabric,
                Width = 16, Depth = 16, Height = 4.0, Funnel = 3.0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Diagrid support with Spacing 2.0, matching the space-frame preset's spacing but on a
            // smaller 12 × 8 plan.
            d["Structure · Diagrid Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Diagrid, Cover = CanopyCover.Glass,
                Width = 12, Depth = 8, Height = 3.5, Funnel = 0.0,
                Waves = 1, Size = 3, Spacing = 2.0, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Ribs support with Spacing reduced to 1.2. Curved form with Funnel 1.0 and a Glass
            // cover.
            d["Structure · Ribbed Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Curved, Support = CanopySupport.Ribs, Cover = CanopyCover.Glass,
                Width = 10, Depth = 5, Height = 3.0, Funnel = 1.0,
                Waves = 1, Size = 3, Spacing = 1.2, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Support None with Height 0.5, like the self-supporting canopy, but Funnel rises to
            // 5.0 and Thickness drops to 0.12. The main material is concrete rather than
            // composite.
            d["Structure · Shell Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Shell, Support = CanopySupport.None, Cover = CanopyCover.Solid,
                Width = 14, Depth = 14, Height = 0.5, Funnel = 5.0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.12,
                Open = 0.0, LouverAngle = 0.0,
                MainMaterial = "Pelvatra - Fair-faced Concrete", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Starts the Tensile group. All its entries use a Fabric cover with the membrane main
            // material and a galvanised structure material. This one is a Hypar on Posts, with
            // Funnel 1.5 on an 8 × 8 plan.
            d["Tensile · Hypar Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Hypar, Support = CanopySupport.Posts, Cover = CanopyCover.Fabric,
                Width = 8, Depth = 8, Height = 3, Funnel = 1.5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Same Hypar form as the previous entry, but on Masts, and on a 10 × 10 plan with
            // Funnel 2.0.
            d["Tensile · Saddle-Shaped Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Hypar, Support = CanopySupport.Masts, Cover = CanopyCover.Fabric,
                Width = 10, Depth = 10, Height = 3, Funnel = 2.0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // A third Hypar on Masts. Funnel grows to 2.5 with the 12 × 12 plan, so across the
            // three hypars Funnel climbs 1.5, 2.0, 2.5 as the square side grows 8, 10, 12.
            d["Tensile · Multi-Point Tensile Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Hypar, Support = CanopySupport.Masts, Cover = CanopyCover.Fabric,
                Width = 12, Depth = 12, Height = 3, Funnel = 2.5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // ConicalTensile on Masts with Funnel 3.5. It matches the later Conical Tensile Canopy
            // except for width and depth (12 versus 10).
            d["Tensile · Flying-Mast Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.ConicalTensile, Support = CanopySupport.Masts, Cover = CanopyCover.Fabric,
                Width = 12, Depth = 12, Height = 3, Funnel = 3.5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // MultiPeak form with Waves 3, the first hand-written preset to raise Waves above 1.
            // Width 18 is the widest in the Tensile group.
            d["Tensile · Multi-Peak Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.MultiPeak, Support = CanopySupport.Masts, Cover = CanopyCover.Fabric,
                Width = 18, Depth = 12, Height = 3.5, Funnel = 3,
                Waves = 3, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // RidgeValley on Posts with Waves 4. The Market Canopy later repeats this form and
            // Waves value on a 20 × 10 plan.
            d["Tensile · Ridge-and-Valley Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.RidgeValley, Support = CanopySupport.Posts, Cover = CanopyCover.Fabric,
                Width = 16, Depth = 8, Height = 3.2, Funnel = 1.5,
                Waves = 4, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Same Masts support, Funnel 3.5, Fabric cover and materials as the flying-mast
            // preset. Only the 10 × 10 plan sets it apart.
            d["Tensile · Conical Tensile Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.ConicalTensile, Support = CanopySupport.Masts, Cover = CanopyCover.Fabric,
                Width = 10, Depth = 10, Height = 3, Funnel = 3.5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Pillow form on Posts with Waves 3 and a Polycarbonate cover. Here the membrane
            // string is the second material and composite is the main material, the reverse of the
            // fabric presets.
            d["Pneumatic · Pneumatic Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pillow, Support = CanopySupport.Posts, Cover = CanopyCover.Polycarbonate,
                Width = 12, Depth = 8, Height = 3.5, Funnel = .7,
                Waves = 3, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - PTFE Membrane", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Support None, with the smallest height of all presets (0.3) and Funnel 5. Like the
            // other unsupported entries, its height is far below the posted ones.
            d["Pneumatic · Air-Supported Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pillow, Support = CanopySupport.None, Cover = CanopyCover.Fabric,
                Width = 14, Depth = 10, Height = .3, Funnel = 5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Starts the Covering group, where Cover is the value that varies. A flat glass canopy
            // with a small Funnel of 0.15.
            d["Covering · Glass Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Glass,
                Width = 8, Depth = 4, Height = 3, Funnel = .15,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Laminated glass has no separate enum value, so this entry uses Cover Glass on
            // TieRods. Only its plan (6 × 2.5) and support separate it from the plain glass
            // preset.
            d["Covering · Laminated Glass Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.TieRods, Cover = CanopyCover.Glass,
                Width = 6, Depth = 2.5, Height = 3, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Curved Glass on Ribs support with Funnel 1, keeping the baseline Spacing of 1.5,
            // unlike the Structure ribbed preset's 1.2.
            d["Covering · Curved Glass Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Curved, Support = CanopySupport.Ribs, Cover = CanopyCover.Glass,
                Width = 8, Depth = 4, Height = 3, Funnel = 1,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Cables support with Spacing 2.0, the same spacing the space-frame and diagrid
            // structure presets use.
            d["Covering · Structural Glazing Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Cables, Cover = CanopyCover.Glass,
                Width = 10, Depth = 4, Height = 3.4, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 2.0, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Arched Polycarbonate with Funnel 0.8 and height 2.8. It pairs Polycarbonate as the
            // second material, like every Polycarbonate-cover preset except the Pneumatic and ETFE
            // ones, which use the membrane string there.
            d["Covering · Polycarbonate Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Arched, Support = CanopySupport.Posts, Cover = CanopyCover.Polycarbonate,
                Width = 8, Depth = 4, Height = 2.8, Funnel = .8,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Polycarbonate", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Curved Polycarbonate on a Cantilever support, on a small 6 × 2.5 plan with Funnel
            // 0.5.
            d["Covering · Solid Polycarbonate Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Curved, Support = CanopySupport.Cantilever, Cover = CanopyCover.Polycarbonate,
                Width = 6, Depth = 2.5, Height = 3, Funnel = .5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Polycarbonate", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Pitched Polycarbonate with Spacing 0.8, the tightest Spacing in the dictionary.
            d["Covering · Multiwall Polycarbonate Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Posts, Cover = CanopyCover.Polycarbonate,
                Width = 10, Depth = 5, Height = 2.8, Funnel = .6,
                Waves = 1, Size = 3, Spacing = .8, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Polycarbonate", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Flat Metal on Posts with Funnel 0.2. It is almost the same as the Covering glass
            // preset, differing in cover and materials.
            d["Covering · Metal Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Metal,
                Width = 8, Depth = 4, Height = 3, Funnel = .2,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Aluminium has no enum of its own, so this entry is Cover Metal with an aluminium
            // main material on a Cantilever support.
            d["Covering · Aluminum Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Cantilever, Cover = CanopyCover.Metal,
                Width = 8, Depth = 3, Height = 3, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Champagne Aluminium", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Truss with a Pitched Metal cover at 12 × 6, the same pairing as the truss-supported
            // structure preset at a smaller size.
            d["Covering · Steel Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Truss, Cover = CanopyCover.Metal,
                Width = 12, Depth = 6, Height = 3.5, Funnel = .4,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // A Perforated cover, which is not Par's PerforatedShell, with Wave form, Waves 1.5
            // and Spacing 1. It sets no Perf fields, so those keep the type's own initial values.
            d["Covering · Perforated Metal Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Wave, Support = CanopySupport.Posts, Cover = CanopyCover.Perforated,
                Width = 12, Depth = 6, Height = 3.5, Funnel = .8,
                Waves = 1.5, Size = 3, Spacing = 1, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Bronze", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // The first Louvers cover, with LouverAngle 30. In every preset here a nonzero
            // LouverAngle appears only together with Cover Louvers, and each Louvers preset sets
            // one.
            d["Covering · Metal-Louver Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Louvers,
                Width = 8, Depth = 5, Height = 3.0, Funnel = 0.0,
                Waves = 1.0, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 30.0,
                MainMaterial = "Pelvatra - Champagne Aluminium", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Flat Fabric on Posts with Funnel 0. It is the flat form of the fabric covers that
            // the tensile group builds on.
            d["Covering · Fabric Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Fabric,
                Width = 8, Depth = 5, Height = 3, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // PVC-coated fabric also maps to Cover Fabric with the membrane main material. Only
            // the Pitched form and Funnel 0.6 separate it from the plain fabric preset.
            d["Covering · PVC-Coated Fabric Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Posts, Cover = CanopyCover.Fabric,
                Width = 8, Depth = 5, Height = 3, Funnel = .6,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // MultiPeak on Masts with Waves 2, one fewer than the tensile multi-peak preset, on a
            // 16 × 10 plan.
            d["Covering · PTFE Membrane Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.MultiPeak, Support = CanopySupport.Masts, Cover = CanopyCover.Fabric,
                Width = 16, Depth = 10, Height = 3.5, Funnel = 3,
                Waves = 2, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // ETFE has no enum value, so this entry uses Cover Polycarbonate with the membrane
            // string as the second material, on Arched form with Ribs.
            d["Covering · ETFE Film Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Arched, Support = CanopySupport.Ribs, Cover = CanopyCover.Polycarbonate,
                Width = 10, Depth = 6, Height = 3.5, Funnel = 1.5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - PTFE Membrane", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Pitched Solid with Thickness 0.12. Timber is both main and structure material, a
            // pairing shared only with the timber-slat, terrace and gridshell structure choices.
            d["Covering · Timber Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Posts, Cover = CanopyCover.Solid,
                Width = 8, Depth = 4, Height = 2.8, Funnel = .5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .12,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Warm Timber", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Warm Timber"
            };
            // TimberSlats cover on Posts with Funnel 0, using timber for both the main and the
            // structure material.
            d["Covering · Timber-Slat Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.TimberSlats,
                Width = 8, Depth = 5, Height = 3, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Warm Timber", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Warm Timber"
            };
            // Cantilever Solid with Thickness 0.25, above the 0.2 baseline, and concrete as the
            // main material.
            d["Covering · Concrete Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Cantilever, Cover = CanopyCover.Solid,
                Width = 8, Depth = 3.5, Height = 3.2, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .25,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Fair-faced Concrete", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Curved Solid on Posts with Thickness 0.3, the second-thickest after the
            // porte-cochère's 0.4.
            d["Covering · Reinforced Concrete Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Curved, Support = CanopySupport.Posts, Cover = CanopyCover.Solid,
                Width = 10, Depth = 5, Height = 3.5, Funnel = .8,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .3,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Fair-faced Concrete", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Starts the Kinetic & smart group. This is the first hand-written preset with a
            // nonzero Open (0.4). Open is set in six presets, and it ranges from 0.2 to 0.5.
            d["Kinetic & smart · Retractable Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Cantilever, Cover = CanopyCover.Fabric,
                Width = 6, Depth = 4, Height = 3, Funnel = .3,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .4, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Open 0.5 is the largest Open value in the dictionary. It is a Flat Fabric canopy on
            // Posts.
            d["Kinetic & smart · Motorized Retractable Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Fabric,
                Width = 8, Depth = 5, Height = 3, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .5, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Open 0.35 on a Glass cover. It is the only preset that pairs a nonzero Open with
            // something other than Fabric.
            d["Kinetic & smart · Sliding Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Glass,
                Width = 8, Depth = 5, Height = 3, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .35, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Folded form with Waves 3 and Open 0.3. Funnel 0.5 is small compared with the origami
            // preset's 1.2.
            d["Kinetic & smart · Folding Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Folded, Support = CanopySupport.Posts, Cover = CanopyCover.Fabric,
                Width = 8, Depth = 5, Height = 3, Funnel = .5,
                Waves = 3, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .3, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Louvers at LouverAngle 45 on a small 6 × 4 flat plan.
            d["Kinetic & smart · Adjustable-Louver Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Louvers,
                Width = 6, Depth = 4, Height = 3, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = 45,
                MainMaterial = "Pelvatra - Champagne Aluminium", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // LouverAngle 70 is the largest louver angle among the presets.
            d["Kinetic & smart · Operable-Louver Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Louvers,
                Width = 8, Depth = 5, Height = 3, Funnel = 0.0,
                Waves = 1.0, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = 0.10, Thickness = 0.2,
                Open = 0.0, LouverAngle = 70.0,
                MainMaterial = "Pelvatra - Champagne Aluminium", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Louvers at LouverAngle 20, with the smallest plan of the louver presets (5 × 4) and
            // height 2.8.
            d["Kinetic & smart · Bioclimatic Pergola Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Louvers,
                Width = 5, Depth = 4, Height = 2.8, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = 20,
                MainMaterial = "Pelvatra - Champagne Aluminium", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Photovoltaic covers pair with "Pelvatra - Solar PV" as the second material. The
            // Photovoltaic Canopy and Solar Carport presets do the same. The other covers keep
            // Glass, Polycarbonate, PTFE Membrane or Media LED there.
            d["Kinetic & smart · Solar Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Posts, Cover = CanopyCover.Photovoltaic,
                Width = 10, Depth = 6, Height = 3, Funnel = .6,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Solar PV", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Same Photovoltaic cover and Solar PV second material as the solar canopy before it,
            // but with a Cantilever support, a 12 × 5 plan and Funnel 0.8.
            d["Kinetic & smart · Photovoltaic Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Cantilever, Cover = CanopyCover.Photovoltaic,
                Width = 12, Depth = 5, Height = 3, Funnel = .8,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Solar PV", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // LouverAngle -30 is the only negative louver angle in the dictionary. Code that reads
            // LouverAngle has to accept values below zero.
            d["Kinetic & smart · Smart Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Louvers,
                Width = 8, Depth = 5, Height = 3, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = -30,
                MainMaterial = "Pelvatra - Champagne Aluminium", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Butterfly form with Louvers at LouverAngle 15. It is the only Louvers preset with a
            // nonzero Funnel (0.6) apart from the Wave and Hypar louver presets in the Advanced
            // group.
            d["Kinetic & smart · Sensor-Controlled Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Butterfly, Support = CanopySupport.Posts, Cover = CanopyCover.Louvers,
                Width = 10, Depth = 5, Height = 3, Funnel = .6,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = 15,
                MainMaterial = "Pelvatra - Champagne Aluminium", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Starts the Use group, which is sized by application. Its values match the laminated
            // glass covering preset: flat, TieRods, 6 × 2.5, Glass.
            d["Use · Entrance Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.TieRods, Cover = CanopyCover.Glass,
                Width = 6, Depth = 2.5, Height = 3, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Thickness 0.4 is the largest in the dictionary, and height 4.5 is the tallest below
            // the stadium and grandstand entries.
            d["Use · Porte-Cochère Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Solid,
                Width = 12, Depth = 8, Height = 4.5, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .4,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Depth 20 against width 3 gives a long, narrow plan. It is Curved Polycarbonate with
            // Funnel 0.5.
            d["Use · Walkway Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Curved, Support = CanopySupport.Posts, Cover = CanopyCover.Polycarbonate,
                Width = 3, Depth = 20, Height = 2.8, Funnel = .5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Polycarbonate", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Another narrow plan (3.5 × 16), Arched with a Glass cover and Funnel 0.6.
            d["Use · Linkway Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Arched, Support = CanopySupport.Posts, Cover = CanopyCover.Glass,
                Width = 3.5, Depth = 16, Height = 3, Funnel = .6,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Bus stop: a Curved Cantilever glass roof on a 5 × 2 plan at height 2.6.
            d["Use · Bus Stop Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Curved, Support = CanopySupport.Cantilever, Cover = CanopyCover.Glass,
                Width = 5, Depth = 2, Height = 2.6, Funnel = .4,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Size rises to 5 on a 15 × 6 Pitched Metal canopy. The other car park and carport
            // entries use the same Size and plan.
            d["Use · Car Park Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Posts, Cover = CanopyCover.Metal,
                Width = 15, Depth = 6, Height = 2.6, Funnel = .4,
                Waves = 1, Size = 5, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Same as the car park canopy except for the Cantilever support, height 2.8 and Funnel
            // 0.5.
            d["Use · Cantilever Parking Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Cantilever, Cover = CanopyCover.Metal,
                Width = 15, Depth = 6, Height = 2.8, Funnel = .5,
                Waves = 1, Size = 5, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Matches the cantilever parking canopy in size, but with a Photovoltaic cover, Funnel
            // 0.8 and galvanised steel as the structure material.
            d["Use · Solar Carport"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Cantilever, Cover = CanopyCover.Photovoltaic,
                Width = 15, Depth = 6, Height = 2.8, Funnel = .8,
                Waves = 1, Size = 5, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Solar PV", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Flat Polycarbonate on Posts with a small 5 × 4 plan and Funnel 0.2.
            d["Use · Patio Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Polycarbonate,
                Width = 5, Depth = 4, Height = 2.6, Funnel = .2,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Polycarbonate", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // TimberSlats with timber as both main and structure material, like the timber-slat
            // covering preset but at 6 × 4 and height 2.8.
            d["Use · Terrace Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.TimberSlats,
                Width = 6, Depth = 4, Height = 2.8, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Warm Timber", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Warm Timber"
            };
            // Open 0.2 on a Fabric cover, the smallest nonzero Open in the dictionary.
            d["Use · Café Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Fabric,
                Width = 6, Depth = 3, Height = 2.6, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .2, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Gable form with Fabric cover. It is one of two hand-written Gable presets, the porch
            // canopy being the other.
            d["Use · Outdoor Dining Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Gable, Support = CanopySupport.Posts, Cover = CanopyCover.Fabric,
                Width = 10, Depth = 6, Height = 2.8, Funnel = 1.0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // The largest preset: width 40, depth 15, height 12 and Size 8, which is also the
            // largest Size value. It is a Curved Cantilever roof with a Fabric cover.
            d["Use · Stadium Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Curved, Support = CanopySupport.Cantilever, Cover = CanopyCover.Fabric,
                Width = 40, Depth = 15, Height = 12.0, Funnel = 3.0,
                Waves = 1, Size = 8, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // Height 8 and Size 7 on a 30 × 10 Pitched Truss, the second-largest after the stadium
            // canopy.
            d["Use · Grandstand Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.Truss, Cover = CanopyCover.Metal,
                Width = 30, Depth = 10, Height = 8.0, Funnel = 1.5,
                Waves = 1, Size = 7, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Depth 40 is the longest in the dictionary, with width 6, so the plan ratio is the
            // reverse of the stadium's. Butterfly form with Size 6.
            d["Use · Platform Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Butterfly, Support = CanopySupport.Posts, Cover = CanopyCover.Metal,
                Width = 6, Depth = 40, Height = 4.0, Funnel = 0.8,
                Waves = 1, Size = 6, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // RidgeValley with Waves 4, like the tensile ridge-and-valley preset, on a wider 20 ×
            // 10 plan.
            d["Use · Market Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.RidgeValley, Support = CanopySupport.Posts, Cover = CanopyCover.Fabric,
                Width = 20, Depth = 10, Height = 3.5, Funnel = 1.5,
                Waves = 4, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
            // The smallest plan (2 × 0.8), with Size 2 and height 2.4, the lowest height among the
            // posted and hung presets.
            d["Use · Window Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Curved, Support = CanopySupport.TieRods, Cover = CanopyCover.Metal,
                Width = 2, Depth = .8, Height = 2.4, Funnel = .15,
                Waves = 1, Size = 2, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Door canopy: 2 × 1.2, flat Glass on TieRods, with Size 2 like the window canopy.
            d["Use · Door Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.TieRods, Cover = CanopyCover.Glass,
                Width = 2, Depth = 1.2, Height = 2.6, Funnel = .0,
                Waves = 1, Size = 2, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Gable Solid with Thickness 0.1 and the terracotta main material, which no other
            // preset uses.
            d["Use · Porch Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Gable, Support = CanopySupport.Posts, Cover = CanopyCover.Solid,
                Width = 4, Depth = 2.5, Height = 2.8, Funnel = .8,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .1,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Terracotta", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Pitched Glass on TieRods with a shallow 1.5 depth and a small Funnel of 0.2.
            d["Use · Balcony Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Pitched, Support = CanopySupport.TieRods, Cover = CanopyCover.Glass,
                Width = 4, Depth = 1.5, Height = 2.6, Funnel = .2,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Starts the Advanced group. Wave form with Waves 2 on Ribs support with a TimberSlats
            // cover.
            d["Advanced · Parametric Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Wave, Support = CanopySupport.Ribs, Cover = CanopyCover.TimberSlats,
                Width = 14, Depth = 8, Height = 4, Funnel = 1.5,
                Waves = 2, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Warm Timber", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Freeform form with a Solid cover, Thickness 0.15 and Funnel 2.5 on a 16 × 12 plan.
            d["Advanced · Freeform Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Freeform, Support = CanopySupport.Posts, Cover = CanopyCover.Solid,
                Width = 16, Depth = 12, Height = 4, Funnel = 2.5,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .15,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Dome on a Diagrid support with Spacing 1.2, and Funnel 4.5, which is larger than its
            // height of 2.6.
            d["Advanced · Geodesic Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Dome, Support = CanopySupport.Diagrid, Cover = CanopyCover.Glass,
                Width = 12, Depth = 12, Height = 2.6, Funnel = 4.5,
                Waves = 1, Size = 3, Spacing = 1.2, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Freeform on Diagrid with Spacing 1.2, and timber as the structure material while the
            // main material stays metal.
            d["Advanced · Gridshell Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Freeform, Support = CanopySupport.Diagrid, Cover = CanopyCover.Glass,
                Width = 16, Depth = 12, Height = 3.5, Funnel = 3.0,
                Waves = 1, Size = 3, Spacing = 1.2, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Warm Timber"
            };
            // Arched on Diagrid with Funnel 2.0 and the baseline Spacing of 1.5, unlike the
            // geodesic and gridshell presets.
            d["Advanced · Diagrid Roof Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Arched, Support = CanopySupport.Diagrid, Cover = CanopyCover.Glass,
                Width = 14, Depth = 10, Height = 4.0, Funnel = 2.0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Origami form with Waves 3 and a Metal cover. The folded kinetic preset uses Waves 3
            // as well.
            d["Advanced · Origami Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Origami, Support = CanopySupport.Posts, Cover = CanopyCover.Metal,
                Width = 14, Depth = 8, Height = 3.5, Funnel = 1.2,
                Waves = 3, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Galvanised Steel", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Wave form with Waves 1.5 and Louvers at LouverAngle 35.
            d["Advanced · Kinetic Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Wave, Support = CanopySupport.Posts, Cover = CanopyCover.Louvers,
                Width = 12, Depth = 6, Height = 3.5, Funnel = 1.0,
                Waves = 1.5, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = 35,
                MainMaterial = "Pelvatra - Champagne Aluminium", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Hypar on Posts with Louvers at LouverAngle 25 and Funnel 1.2.
            d["Advanced · Adaptive Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Hypar, Support = CanopySupport.Posts, Cover = CanopyCover.Louvers,
                Width = 10, Depth = 8, Height = 3.5, Funnel = 1.2,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = 25,
                MainMaterial = "Pelvatra - Champagne Aluminium", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // The only Media cover. It pairs with the "Pelvatra - Media LED" second material.
            d["Advanced · Media Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Curved, Support = CanopySupport.Truss, Cover = CanopyCover.Media,
                Width = 14, Depth = 6, Height = 4.0, Funnel = 1.0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Charcoal Metal", SecondMaterial = "Pelvatra - Media LED", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // DoubleSkin cover, flat on Posts, with an aluminium main material and the Glass
            // second material.
            d["Advanced · Double-Skin Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.DoubleSkin,
                Width = 12, Depth = 6, Height = 3.5, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Champagne Aluminium", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // A Perforated cover with Spacing 1, the same cover, materials and spacing as the
            // perforated metal covering preset, but Flat with Funnel 0.
            d["Advanced · Lattice Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.Posts, Cover = CanopyCover.Perforated,
                Width = 10, Depth = 6, Height = 3.2, Funnel = .0,
                Waves = 1, Size = 3, Spacing = 1, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - Bronze", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // Support None, with the highest Funnel value in the dictionary (6), the thinnest
            // Thickness (0.1, shared with the porch) and an 18 × 18 plan.
            d["Advanced · Shell-Structure Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.Shell, Support = CanopySupport.None, Cover = CanopyCover.Solid,
                Width = 18, Depth = 18, Height = .5, Funnel = 6,
                Waves = 1, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .1,
                Open = .0, LouverAngle = .0,
                MainMaterial = "Pelvatra - White Composite", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Charcoal Metal"
            };
            // MultiPeak on Masts with Waves 2 and Open 0.3. It is the only preset that sets a
            // nonzero Open on a multi-peak form.
            d["Advanced · Retractable Tensile Canopy"] = new OrganicParameters
            {
                Kind = OrganicKind.Architectural, Form = CanopyForm.MultiPeak, Support = CanopySupport.Masts, Cover = CanopyCover.Fabric,
                Width = 14, Depth = 10, Height = 3.5, Funnel = 2.5,
                Waves = 2, Size = 3, Spacing = 1.5, Columns = 4, ColumnRadius = .1, Thickness = .2,
                Open = .3, LouverAngle = .0,
                MainMaterial = "Pelvatra - PTFE Membrane", SecondMaterial = "Pelvatra - Glass", StructureMaterial = "Pelvatra - Galvanised Steel"
            };
        }
    }
}
