/*
 * Builds the settings dialog for a free-form mass and turns its controls into a FreeFormParameters
 * object, both for the live preview and for the final result. The constructor lays out sections of
 * combos and numeric fields, then fills them from the starting parameters through LoadP. Picking a
 * preset runs LoadP again with that preset. Each change runs OnChanged to show only the fields
 * that matter for the current form and pattern. Draw re-reads every control to rebuild a wireframe
 * of mullion segments, cached by the serialized parameters, and Result is set only when OnAccept
 * stores a fresh Read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>Dialog for the free-form mass: form, shaping sliders,
    /// mullion pattern, materials — live wireframe preview.</summary>
    public class FreeFormDialog : DialogBase
    {
        /// <summary>
        /// Order matters here: a combo index is cast straight to the FreeForm enum and back, so
        /// entry positions must match the enum values. OnChanged also relies on index 4 being "Wave
        /// Pavilion" and index 9 being "Shell Pavilion".
        /// </summary>
        static readonly string[] Forms = { "Twisted Tower", "Flow Tower (Zaha)", "Vase", "Hourglass", "Wave Pavilion",
                                           "Hyperboloid (cooling-tower)", "Cocoon", "Petal Tower", "Twisted Triangle",
                                           "Shell Pavilion", "Cantilever Tower", "Stacked Twisting Boxes" };
        /// <summary>
        /// Positions map one-to-one onto FreePattern values through the combo index. OnChanged
        /// treats index 14, the Voronoi entry, as the only pattern that shows the seed field.
        /// </summary>
        static readonly string[] Patterns = { "Grid", "Horizontal bands", "Vertical", "Diagrid", "Twisted ribbons", "None",
                                              "Lamella", "Spiral", "Geodesic", "Triaxial (triangles)", "Hexagonal (honeycomb)",
                                              "Kagome", "Schwedler", "Phyllotaxis (sunflower)", "Voronoi (organic)", "Islamic stars",
                                              "Fish scales", "Brick bond", "Herringbone", "Wave ribs", "Radial stars", "Diamond net" };
        /// <summary>
        /// Index 0 and 1 are cast to MullionShape in Read and set from it in LoadP, so the order
        /// must match that enum.
        /// </summary>
        static readonly string[] Sections = { "Rectangular", "Round (tube)" };

        /// <summary>
        /// Stays null until the dialog is accepted, so callers should read it only after OnAccept
        /// has run.
        /// </summary>
        public FreeFormParameters Result;
        /// <summary>
        /// Holds the starting parameters so that Read can carry the base position across, since no
        /// control edits BaseX, BaseY or BaseZ.
        /// </summary>
        readonly FreeFormParameters basis;

        ComboBox cPreset, cForm, cPattern, cShell, cMull;
        NumericUpDown nW, nD, nH, nRound, nTwist, nTaper, nBulge, nSway, nLobes, nLobeD, nDiv, nBands, nLen, nWaves, nMW, nMD, nView, nSeed;
        CheckBox chkShell;
        ComboBox cSec;
        ComboBox cCat;
        /// <summary>
        /// Created lazily on the first Draw rather than in the constructor.
        /// </summary>
        LiveCache<List<Seg3>> segCache;

        /// <summary>
        /// A null title gives the new-mass caption. Only the exact title "Edit free-form" switches
        /// the accept button to "Update mass"; any other title keeps "Create mass".
        /// </summary>
        public FreeFormDialog(FreeFormParameters init, List<MaterialInfo> mats, string title)
            : base(title ?? "New free-form mass", "Zaha-inspired mass with parametric mullions · editable later",
                   title == "Edit free-form" ? "Update mass" : "Create mass", mats)
        {
            // A null init falls back to default parameters, so basis is never null when Read
            // copies the base position from it.
            basis = init ?? new FreeFormParameters();

            // "Custom" sits at index 0 so that indices above zero line up with preset names. The
            // preset handler skips index 0 and looks each preset up by its displayed name.
            var presetNames = new List<string> { "Custom" }; presetNames.AddRange(Presets.Keys);
            var start = Section("Start");
            cPreset = Combo(start, "Preset", presetNames.ToArray(), true);
            cForm = Combo(start, "Form", Forms, true);

            var basic = Section("Shape");
            nW = Num(basic, "Width (m)", 1, 500, 1, 1);
            nD = Num(basic, "Depth (m)", 1, 500, 1, 1);
            nH = Num(basic, "Height (m)", 1, 1000, 1, 1);
            nLen = Num(basic, "Length (m)", 5, 2000, 1, 1);

            var shaping = Section("Shaping");
            nRound = Num(shaping, "Roundness (2 = oval)", 2, 12, 1, 0.2m);
            nTwist = Num(shaping, "Twist (°)", -720, 720, 0, 5);
            nTaper = Num(shaping, "Top scale (%)", 10, 300, 0, 5);
            nBulge = Num(shaping, "Bulge (%)", 0, 60, 0, 1);
            nSway = Num(shaping, "Sway (m)", 0, 200, 1, 0.5m);
            nLobes = Num(shaping, "Lobes", 0, 12, 0, 1);
            nLobeD = Num(shaping, "Lobe depth (%)", 0, 40, 0, 1);
            nWaves = Num(shaping, "Waves", 0, 10, 1, 0.1m);

            var mull = Section("Mullions");
            cPattern = Combo(mull, "Mullion pattern", Patterns, true);
            nDiv = Num(mull, "Divisions around", 4, 200, 0, 1);
            nBands = Num(mull, "Bands / floors", 2, 300, 0, 1);
            nMW = Num(mull, "Mullion width (m)", 0.01m, 3, 2, 0.01m);
            nMD = Num(mull, "Mullion depth (m)", 0.01m, 3, 2, 0.01m);
            cSec = Combo(mull, "Mullion section", Sections, false);

            nSeed = Num(mull, "Variation (Voronoi seed)", 0, 99999, 0, 1);
            chkShell = Check(mull, "Show shell (glass / skin)");

            var mats2 = Section("Materials");
            cShell = MaterialCombo(mats2, "Shell material (type parameter)");
            cMull = MaterialCombo(mats2, "Mullion material (type parameter)");

            cCat = Combo(mats2, "Make in Revit as", new[] { "Generic Model (default)", "Mass (massing, mass floors)" }, true);

            var view = Section("View");
            nView = Num(view, "Preview angle (°)", -180, 180, 0, 5);

            // Ignores selection changes while Loading is set. Choosing index 0 ("Custom") loads
            // nothing and leaves the current values in place.
            cPreset.SelectedIndexChanged += (s, e) => { if (!Loading && cPreset.SelectedIndex > 0) LoadP(Presets[(string)cPreset.SelectedItem]); };
            // Runs only after every control exists, because LoadP writes to all of them and ends
            // with a Changed call.
            LoadP(basis);
        }

        /// <summary>
        /// Pushes one parameter set into every control. Loading is raised for the duration and then
        /// put back to its earlier value rather than cleared, so a call made inside another load
        /// leaves the outer flag intact. A single Changed call at the end then refreshes visibility
        /// and the preview once.
        /// </summary>
        void LoadP(FreeFormParameters p)
        {
            bool prev = Loading; Loading = true;
            cForm.SelectedIndex = (int)p.Form;
            cPattern.SelectedIndex = (int)p.Pattern;
            Set(nW, p.Width); Set(nD, p.Depth); Set(nH, p.Height); Set(nLen, p.Length); Set(nRound, p.Roundness);
            // Taper, Bulge and LobeDepth are stored as fractions but shown as percent. For
            // example, a Taper of 0.7 shows as 70, and Read divides 70 by 100 to get back 0.7.
            Set(nTwist, p.Twist); Set(nTaper, p.Taper * 100); Set(nBulge, p.Bulge * 100); Set(nSway, p.Sway);
            Set(nLobes, p.Lobes); Set(nLobeD, p.LobeDepth * 100); Set(nWaves, p.Waves);
            Set(nDiv, p.Divisions); Set(nBands, p.Bands); Set(nMW, p.MullionWidth); Set(nMD, p.MullionDepth);
            // The preview angle is not part of the parameters, so every load, a preset included,
            // resets it to 35 degrees.
            Set(nView, 35);
            chkShell.Checked = p.ShowShell; cSec.SelectedIndex = (int)p.Section; Set(nSeed, p.Seed);
            SelectMaterial(cShell, p.ShellMaterial); SelectMaterial(cMull, p.MullionMaterial);
            // Chooses the Mass entry (index 1) unless AsMass is false.
            cCat.SelectedIndex = p.AsMass != false ? 1 : 0;
            Loading = prev; Changed();
        }

        /// <summary>
        /// Builds a new parameter object from the controls on each call, so editing never changes
        /// the presets or basis, which LoadP only reads. Decimal field values become doubles, and
        /// counts such as Lobes, Divisions, Bands and Seed are cast to int. Math.Max maps an
        /// unselected section combo (index -1) to the first shape.
        /// </summary>
        FreeFormParameters Read()
        {
            return new FreeFormParameters
            {
                Form = (FreeForm)cForm.SelectedIndex, Pattern = (FreePattern)cPattern.SelectedIndex,
                Width = (double)nW.Value, Depth = (double)nD.Value, Height = (double)nH.Value, Length = (double)nLen.Value,
                Roundness = (double)nRound.Value, Twist = (double)nTwist.Value, Taper = (double)nTaper.Value / 100.0,
                Bulge = (double)nBulge.Value / 100.0, Sway = (double)nSway.Value, Lobes = (int)nLobes.Value,
                LobeDepth = (double)nLobeD.Value / 100.0, Waves = (double)nWaves.Value, Divisions = (int)nDiv.Value,
                Bands = (int)nBands.Value, MullionWidth = (double)nMW.Value, MullionDepth = (double)nMD.Value,
                ShowShell = chkShell.Checked, ShellMaterial = MatName(cShell), MullionMaterial = MatName(cMull),
                BaseX = basis.BaseX, BaseY = basis.BaseY, BaseZ = basis.BaseZ, Section = (MullionShape)Math.Max(0, cSec.SelectedIndex),
                Seed = (int)nSeed.Value,
                AsMass = cCat.SelectedIndex == 1,
            };
        }

        /// <summary>
        /// Hides fields that the chosen form or pattern does not use. Hidden controls keep their
        /// values, and Read still passes those values on.
        /// </summary>
        protected override void OnChanged()
        {
            // For example, choosing "Shell Pavilion" (index 9) sets len, which shows Length and
            // Waves and hides Depth, Taper, Twist, Lobes and Lobe depth.
            bool len = cForm.SelectedIndex == 4 || cForm.SelectedIndex == 9;   // wave pavilion / shell pavilion
            Vis(nSeed, cPattern.SelectedIndex == 14);                          // Voronoi only
            Vis(nD, !len); Vis(nLen, len); Vis(nWaves, len);
            Vis(nTaper, !len); Vis(nTwist, !len); Vis(nLobes, !len); Vis(nLobeD, !len);
            // Copies the field into ViewAngle on every change, so the preview angle follows the
            // field.
            ViewAngle = (float)nView.Value;
        }

        /// <summary>
        /// Result is assigned only here, on acceptance.
        /// </summary>
        protected override void OnAccept() { Result = Read(); }

        /// <summary>
        /// Reads the controls on each paint, so the preview reflects edits that have not been
        /// accepted yet.
        /// </summary>
        protected override void Draw(Graphics g, int w, int h)
        {
            var p = Read();
            // The cache is tied to this dialog and given Redraw. It is built once and then reused
            // across paints.
            if (segCache == null) segCache = new LiveCache<List<Seg3>>(this, Redraw);
            // The serialized parameters act as the cache key, so unchanged settings reuse the
            // earlier segment list instead of recomputing the mullions. The error text from
            // FreeMullions is discarded, and a null result draws as an empty list.
            var segs = segCache.Get(SettingsStore.Serialize(p),
                () => { string e = null; return RevitParametricFacade.Core.MassService.FreeMullions(p, ref e); },
                120, out var fresh) ?? new List<Seg3>();
            // a few cross-sections of the shell so the form reads even with no mullions drawn
            var rings = new List<List<P3>>();
            // Adds eleven shell sections at fractions 0, 0.1 and so on up to 1.0, each sampled at
            // 64 points, only when the shell is shown.
            if (p.ShowShell)
                for (int i = 0; i <= 10; i++) rings.Add(FreeFormModel.Section(p, i / 10.0, 64));
            // Colours come from the chosen materials, with gold for mullions and a grey-blue for
            // the shell passed as fallback colours.
            DrawWire(g, w, h, segs, rings, MatColor(cMull, Gold), MatColor(cShell, Color.FromArgb(150, 190, 200)));
            // When fresh is set, the text starts with an updating notice. Above 1500 members it
            // adds a warning that building may be slow, so 1501 segments triggers it and 1500 does
            // not.
            Info.Text = (fresh ? Loc.T("Updating the preview...") + "   ·   " : "") + segs.Count + " mullion members"
                        + (segs.Count > 1500 ? "   ·   large count, building may take a minute" : "");
        }

        // ---- presets ----
        internal static readonly Dictionary<string, FreeFormParameters> Presets = new Dictionary<string, FreeFormParameters>
        {
            { "Flowing diagrid tower", new FreeFormParameters { Form = FreeForm.FlowTower, Pattern = FreePattern.Diagrid,
                Height = 160, Width = 32, Depth = 24, Twist = 110, Bulge = 0.20, Sway = 8, Lobes = 3, LobeDepth = 0.12 } },
            { "Twisting ribbon tower", new FreeFormParameters { Form = FreeForm.TwistedTower, Pattern = FreePattern.TwistedRibbons,
                Height = 190, Width = 34, Depth = 34, Roundness = 4, Twist = 120, Taper = 0.7,
                ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Champagne Aluminium" } },
            { "Vase hotel", new FreeFormParameters { Form = FreeForm.Vase, Pattern = FreePattern.Grid,
                Height = 110, Width = 30, Depth = 26, Bulge = 0.16, Lobes = 4, LobeDepth = 0.08, Divisions = 40, Bands = 28 } },
            { "Hourglass icon", new FreeFormParameters { Form = FreeForm.Hourglass, Pattern = FreePattern.Diagrid,
                Height = 140, Width = 34, Depth = 34, Roundness = 2.4, Twist = 45, Bulge = 0.22 } },
            { "Wave cultural pavilion", new FreeFormParameters { Form = FreeForm.WavePavilion, Pattern = FreePattern.Grid,
                Height = 16, Width = 34, Length = 80, Waves = 1.5, Sway = 8, Roundness = 2.4, Divisions = 30, Bands = 40,
                ShellMaterial = "Pelvatra - White Composite", MullionMaterial = "Pelvatra - Charcoal Metal" } },
            { "Ribbon canopy", new FreeFormParameters { Form = FreeForm.WavePavilion, Pattern = FreePattern.TwistedRibbons,
                Height = 10, Width = 24, Length = 60, Waves = 2.2, Sway = 5, Roundness = 2.2, Divisions = 24, Bands = 46,
                ShowShell = false, MullionMaterial = "Pelvatra - Warm Timber" } },
            { "Parametricism · Hyperboloid tower", new FreeFormParameters { Form = FreeForm.Hyperboloid, Pattern = FreePattern.Diagrid,
                Height = 150, Width = 36, Depth = 36, Roundness = 2.0, Twist = 60, Bulge = 0.30, Section = MullionShape.Round } },
            { "Biomimicry · Cocoon (Voronoi)", new FreeFormParameters { Form = FreeForm.Cocoon, Pattern = FreePattern.Voronoi,
                Height = 40, Width = 26, Depth = 22, Roundness = 2.0, Bulge = 0.12, Divisions = 30, Bands = 24,
                Section = MullionShape.Round, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - White Composite" } },
            { "Organic · Petal tower (hexagons)", new FreeFormParameters { Form = FreeForm.PetalTower, Pattern = FreePattern.Hexagonal,
                Height = 120, Width = 30, Depth = 30, Lobes = 3, LobeDepth = 0.10, Divisions = 36, Bands = 30 } },
            { "High-Tech · Twisted triangle", new FreeFormParameters { Form = FreeForm.TwistedTriangle, Pattern = FreePattern.Triaxial,
                Height = 170, Width = 40, Depth = 40, Twist = 120, Taper = 0.7,
                ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Charcoal Metal" } },
            { "Parametricism · Shell pavilion (lamella)", new FreeFormParameters { Form = FreeForm.ShellPavilion, Pattern = FreePattern.Lamella,
                Height = 14, Width = 34, Length = 60, Divisions = 28, Bands = 34, Twist = 60,
                ShellMaterial = "Pelvatra - Tinted Glass", MullionMaterial = "Pelvatra - Warm Timber" } },
            { "Deconstructivism · Cantilever tower", new FreeFormParameters { Form = FreeForm.CantileverTower, Pattern = FreePattern.Grid,
                Height = 140, Width = 30, Depth = 26, Roundness = 8, Sway = 20, Twist = 30,
                ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Charcoal Metal" } },
            { "Futurism · Stacked twisting boxes", new FreeFormParameters { Form = FreeForm.Stacked, Pattern = FreePattern.HorizontalBands,
                Height = 130, Width = 34, Depth = 24, Roundness = 9, Twist = 150, Bands = 26,
                ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - White Composite" } },
            { "Islamic · Star-lattice tower", new FreeFormParameters { Form = FreeForm.Vase, Pattern = FreePattern.IslamicStar,
                Height = 110, Width = 28, Depth = 28, Roundness = 2.0, Bulge = 0.12, Divisions = 32, Bands = 26,
                ShellMaterial = "Pelvatra - Tinted Glass", MullionMaterial = "Pelvatra - Brass" } },
            { "Gothic · Herringbone spire", new FreeFormParameters { Form = FreeForm.TwistedTower, Pattern = FreePattern.Herringbone,
                Height = 160, Width = 26, Depth = 26, Roundness = 6, Twist = 0, Taper = 0.35,
                ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Bronze" } },
            { "Art Deco · Fluted tower", new FreeFormParameters { Form = FreeForm.TwistedTower, Pattern = FreePattern.Vertical,
                Height = 180, Width = 30, Depth = 30, Roundness = 10, Twist = 0, Taper = 0.6, Divisions = 60, Bands = 20,
                MullionWidth = 0.40, MullionDepth = 0.70,
                ShellMaterial = "Pelvatra - Champagne Aluminium", MullionMaterial = "Pelvatra - Brass" } },
        };
    }
}
